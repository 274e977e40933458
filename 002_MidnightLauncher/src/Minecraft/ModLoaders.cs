namespace Midnight.Launcher.Minecraft;

/// <summary>One loader version, and whether the metadata service singled it out as the one worth defaulting to.</summary>
public sealed record LoaderBuild(string Version, bool Recommended);

/// <summary>The four mod loaders this launcher can install, and which of them use the same installer machinery as Forge.</summary>
public static class ModLoaders
{
    public const string Fabric = "fabric";
    public const string Forge = "forge";
    public const string NeoForge = "neoforge";
    public const string Quilt = "quilt";
    public const string Vanilla = "vanilla";

    /// <summary>The order the launcher offers them in.</summary>
    public static readonly string[] All = [ya.aeh.fD(), ya.aeh.ez(), ya.aeh.fd(), ya.aeh.fE()];
    public static bool UsesInstaller(string kind) => kind == ya.aeh.ez() || kind == ya.aeh.fd();

    /// <summary>The name the user sees for a loader of this kind.</summary>
    public static string Name(string kind) => kind switch
    {
        _ when kind == ya.aeh.fD() => ya.aeh.fe(),
        _ when kind == ya.aeh.ez() => ya.aeh.fF(),
        _ when kind == ya.aeh.fd() => ya.aeh.ff(),
        _ when kind == ya.aeh.fE() => ya.aeh.fG(),
        _ => ya.aeh.fg(),
    };

    /// <summary>The loader with the Minecraft version the profile belongs to stripped off.</summary>
    public static string Short(string kind, string gameVersion, string loader)
    {
        if (!UsesInstaller(kind)) return loader;
        var version = loader;
        // Installer-based loaders may carry the game version before or after their own, joined by
        // a dash; both are stripped.
        if (version.StartsWith(gameVersion + ya.aeh.fb(), StringComparison.Ordinal)) version = version[(gameVersion.Length + 1)..];
        if (version.EndsWith(ya.aeh.fb() + gameVersion, StringComparison.Ordinal)) version = version[..^(gameVersion.Length + 1)];
        return version;
    }

    /// <summary>Which of the builds a loader publishes matches what a profile recorded, falling back to the recommended one.</summary>
    public static string? Match(string kind, string gameVersion, string? version, IReadOnlyList<LoaderBuild> builds)
    {
        if (version is { Length: > 0 })
        {
            var wanted = Short(kind, gameVersion, version);
            // A build matches either by its exact string or by its shortened form, so profiles
            // saved in either style still resolve.
            if (builds.FirstOrDefault(c => c.Version == version || Short(kind, gameVersion, c.Version) == wanted) is { } found) return found.Version;
        }
        // Without a recommended build the first one listed is used, and an empty list gives null.
        var fallback = builds.FirstOrDefault(c => c.Recommended) ?? builds.FirstOrDefault();
        return fallback?.Version;
    }

    /// <summary>The version a NeoForge build was made for, since 26.1 put the game version first instead of after the minor number.</summary>
    public static string? NeoForgeGame(string build)
    {
        // The suffix removed here is five characters long, and the slice depends on that length.
        var version = build.EndsWith(ya.aeh.fH(), StringComparison.Ordinal) ? build[..^5] : build;
        // Anything but digits and dots cannot be mapped to a game version, so it yields null.
        if (!version.All(c => char.IsDigit(c) || c == '.')) return null;
        var parts = version.Split('.');
        if (parts.Length < 3 || !int.TryParse(parts[0], out var first) || !int.TryParse(parts[1], out var second)) return null;
        // From 26 on the game version leads the build, and a third part other than the skipped one
        // becomes the game's patch number.
        if (first >= 26) return parts.Length >= 4 && parts[2] != ya.aeh.C() ? $"{first}{ya.aeh.X()}{second}{ya.aeh.X()}{parts[2]}" : $"{first}{ya.aeh.X()}{second}";
        // Older builds drop the game's leading number, so a second part of 0 means the plain
        // release with no minor number.
        if (first >= 20) return second != 0 ? $"{ya.aeh.fh()}{first}{ya.aeh.X()}{second}" : $"{ya.aeh.fh()}{first}";
        return null;
    }

    /// <summary>Compares two dotted versions segment by segment, then the digits after a dash, where a version without a dash ranks higher.</summary>
    public static int Compare(string a, string b)
    {
        var ab = a.Split('-', 2); var bb = b.Split('-', 2);
        var x = ab[0].Split('.'); var y = bb[0].Split('.');
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            // A missing or non-numeric segment counts as 0, so 1.2 equals 1.2.0.
            int left = i < x.Length && int.TryParse(x[i], out var l) ? l : 0, right = i < y.Length && int.TryParse(y[i], out var r) ? r : 0;
            if (left != right) return left.CompareTo(right);
        }
        // Of two equal dotted parts, the one without a dash ranks higher, so 1.0 beats 1.0-beta1.
        if (ab.Length != bb.Length) return ab.Length == 1 ? 1 : -1;
        // Only digits and dots of the suffix are compared, so beta2 and rc2 rank the same.
        return ab.Length == 1 ? 0 : Compare(new string(ab[1].Where(c => char.IsDigit(c) || c == '.').ToArray()), new string(bb[1].Where(c => char.IsDigit(c) || c == '.').ToArray()));
    }
}
