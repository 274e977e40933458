using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Launch;

namespace Midnight.Launcher.Content;

// Lets a mod-fix entry pull its fix mod straight from the Modrinth catalogue: the newest version of the project that
// supports the instance's loader and Minecraft version and satisfies the entry's requirement, installed into the instance.
public static class ModFix
{
    // Installs the version a fix entry needs: of the versions its requirement accepts, the newest release, else the newest
    // beta/alpha. Unmanaged copies of the same mod already in the instance are switched off once it is in place.
    // Returns the project's title with the installed version.
    public static async Task<string> InstallNeededAsync(Instance instance, string modId, string? requirement,
        IProgress<string> status, CancellationToken ct)
    {
        // A missing project fails here, before any version lookup or change to the instance.
        var project = await ResolveAsync(instance, modId, ct)
            ?? throw new LauncherException(Pretty(modId) + " is not on Modrinth.");
        // Only versions already filtered to the instance's loaders and game version are kept, then
        // narrowed by the requirement, so an empty list means nothing here fits.
        var versions = (await Modrinth.GetVersionsAsync(project.Id, Modrinth.LoadersFor(ContentType.Mod, instance), instance.GameVersion, ct))
            .Where(v => Fits(v.VersionNumber, requirement, instance.GameVersion)).ToList();
        // The first match in list order is taken, so the newest-first claim rests on the order the
        // catalogue returns versions in.
        var needed = versions.FirstOrDefault(v => v.VersionType == ContentVariant.Release)
            ?? versions.FirstOrDefault() // nothing release is out yet — follow the newest beta/alpha rather than fail outright
            ?? throw new LauncherException(string.IsNullOrWhiteSpace(requirement) || requirement == "*"
                ? project.Title + " has no version for this instance (" + instance.GameVersion + ")."
                : project.Title + " has no version that satisfies " + requirement + " (" + instance.GameVersion + ").");

        // The unmanaged mods already installed whose jar carries the fix's id.
        var modsDir = new ContentManager(instance);
        // Collected before installing, so the file about to be added can't be among the copies
        // switched off below.
        var existing = modsDir.List(ContentType.Mod)
            .Where(c => !c.Managed
                && CrashAnalysis.ReadMod(c)?.Id.Equals(modId, System.StringComparison.OrdinalIgnoreCase) == true).ToList();

        // The install runs before anything is disabled, so a failed download leaves the old copies
        // enabled.
        await modsDir.InstallAsync(project.Id, ContentType.Mod, needed, status, ct);

        // Those older copies are disabled, not deleted; the file just installed stays on.
        var fresh = needed.PrimaryFile?.FileName;
        // Skipping the new file's name keeps an unmanaged copy under that name from being switched
        // off; missing or already disabled files are left alone.
        foreach (var c in existing.Where(c => c.Enabled && System.IO.File.Exists(c.Path) && c.FileName != fresh))
            modsDir.SetEnabled(c, false);
        // Falls back to the raw version number when no leading version can be read from it.
        return project.Title + ' ' + (OwnVersion(needed.VersionNumber, instance.GameVersion) ?? needed.VersionNumber);
    }

    // The release's own version, stripped of anything naming the game: modern tags carry the Minecraft version that
    // built them ("0.130.0+26.1.1") and classic ones append it ("lithium-fabric-0.12.8-mc1.21.8"). Null when no
    // version number leads what is left, after any leading mod name. Requirements are matched against this.
    public static string? OwnVersion(string versionNumber, string gameVersion)
    {
        // The game version has to follow a separator or a letter, so "0.130.0+26.1.1" with game
        // "26.1.1" loses "+26.1.1" and becomes "0.130.0".
        var stripped = Regex.Replace(versionNumber,
            @"([-+.]|(?<=[a-zA-Z]))" + Regex.Escape(gameVersion) + @"[-+]?",
            "", RegexOptions.IgnoreCase);
        // A leading mod name is skipped and only the first dotted number is kept, so any suffix after it is dropped.
        var match = Regex.Match(stripped, @"^(?:[^0-9]*[-_ ])?(?<v>v?[0-9]+(\.[0-9]+)*)");
        return match.Success ? match.Groups["v"].Value : null;
    }

    // A project's slug for a display name, e.g. "better-foliage" -> "Better Foliage".
    public static string Pretty(string modId) =>
        string.Join(' ', modId.Split('-', '_', '.').Where(s => s.Length > 0)
            .Select(s => char.ToUpperInvariant(s[0]) + s[1..]));

    // Whether a release satisfies a fix's requirement: "*" or empty always does, "1.2.*" or "1.2.x" any patch of that
    // line, ">=1.2.3" a release at least that new, "<1.2.3" a release up to that one, a plain "1.2.3" that release or any
    // of its line; a requirement of none of these forms accepts every release.
    // Measured on its own version, the Minecraft numbers stripped off. An unreadable version matches only "*".
    public static bool Fits(string versionNumber, string? requirement, string gameVersion)
    {
        // A null requirement is treated like an empty one and accepted.
        var bound = (requirement ?? "").Trim();
        if (bound.Length == 0 || bound == "*") return true;
        var own = OwnVersion(versionNumber, gameVersion);
        if (own is null) return false;
        // "1.2.*" or "1.2.x" — any patch of that line, i.e. `own` starts with "1.2.".
        var wildcard = Regex.Match(bound, @"^(?<v>[0-9]+(\.[0-9]+)*)\.[*x]\s*$");
        // The appended '.' stops "1.2.*" from matching "1.20.0" while still matching "1.2" and
        // "1.2.5".
        if (wildcard.Success) return own == wildcard.Groups["v"].Value || own.StartsWith(wildcard.Groups["v"].Value + '.', System.StringComparison.Ordinal);
        // ">=1.2.3" — a release at least that new.
        var floor = Regex.Match(bound, @"^>=\s*(?<v>[0-9]+(\.[0-9]+)*)\s*$");
        // Compared as versions, not text, so "1.10" sorts above "1.9".
        if (floor.Success) return Midnight.Versions.Compare(own, floor.Groups["v"].Value) >= 0;
        // "<1.2.3" — a release no newer than that one.
        var ceiling = Regex.Match(bound, @"^<\s*(?<v>[0-9]+(\.[0-9]+)*)\s*$");
        if (ceiling is not null && ceiling.Success) return Midnight.Versions.Compare(own, ceiling.Groups["v"].Value) <= 0;
        // Leading '=' or 'v' and trailing letters or digits on the bound are ignored.
        var classic = Regex.Match(bound, @"^[=v]*\s*(?<v>[0-9]+(\.[0-9]+)*)[a-z0-9]*\s*$");
        return classic is null || !classic.Success || own == classic.Groups["v"].Value || own.StartsWith(classic.Groups["v"].Value + '.', System.StringComparison.Ordinal);
    }

    // A match key for a project name: lowercased with the separators between words dropped, so a fix's mod-id lines
    // up with a catalogue slug or title whichever spelling either uses.
    internal static string MatchKey(string c) => Regex.Replace(c.ToLowerInvariant(), @"[-_.\s]+", "");

    // The Modrinth project a fix's mod-id names — its exact slug when the catalogue has a mod under it, else the
    // first search hit whose slug or title matches it.
    private static async Task<ModrinthProject?> ResolveAsync(Instance instance, string modId, CancellationToken ct)
    {
        // A failed exact lookup is swallowed so the search below can still find the project.
        try
        {
            var exact = await Modrinth.GetProjectAsync(modId, ct);
            // A slug can name a non-mod project, such as a resource pack, so it only counts when
            // its type is "mod".
            if (exact.ProjectType == ContentType.Mod.ToString().ToLowerInvariant()) return exact;
        }
        catch (LauncherException) { }
        // Only the first ten release hits for this game version and loader are searched.
        var hit = (await Modrinth.SearchAsync(modId, ContentType.Mod, instance.GameVersion, instance.LoaderKind, "relevance", 0, 10, null, ct))
            .Hits.FirstOrDefault(h => MatchKey(h.Slug) == MatchKey(modId) || MatchKey(h.Title) == MatchKey(modId));
        return hit is null ? null : await Modrinth.GetProjectAsync(hit.ProjectId, ct);
    }

}
