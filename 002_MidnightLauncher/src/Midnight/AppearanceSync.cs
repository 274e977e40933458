using System.Text.Json;
using System.Text.Json.Nodes;

using Midnight.Launcher.Instances;

namespace Midnight.Launcher.Midnight;

/// Publishes the launcher's appearance settings into each client instance's `appearance.json`, where the in-game mod picks them up.
public static class AppearanceSync
{
    public const string FileName = "appearance.json";

    public static string PathOf(Instance instance) => Path.Combine(instance.MidnightDir, FileName);

    /// Stamps a fresh revision and writes the file for every client instance.
    public static void Publish(LauncherSettings s, IEnumerable<Instance> instances)
    {
        // Bumped once per publish, before any file is written, so every instance receives the same
        // revision and an in-game edit must exceed it to be adopted.
        s.AppearanceRevision++;
        // Non-client instances are skipped here, and Write repeats the check for callers that
        // reach it directly.
        foreach (var i in instances.Where(i => i.MidnightClient))
            Write(i, s);
    }

    /// Called immediately before every launch. Adopts a newer file first, then publishes the settings actually used.
    public static bool PrepareForLaunch(LauncherSettings s, Instance instance)
    {
        // Adopt must run first; writing first would overwrite the newer in-game values with the
        // launcher's older ones.
        var adopted = Adopt(s, instance);
        Write(instance, s);
        GameMenuStyle.Write(instance, s);
        GameOffers.Write(instance, s);
        return adopted;
    }

    /// Takes the file's values only when its revision is newer than the launcher's, so an old file never overrides a newer choice.
    public static bool Adopt(LauncherSettings s, Instance instance)
    {
        var root = Read(instance);
        if (root == null)
            return false;
        // A file without a revision counts as 0, so it is never adopted over any revision of 0 or
        // more.
        var revision = Value<long>(root, "revision") ?? 0;
        if (revision <= s.AppearanceRevision)
            return false;
        s.AppearanceRevision = revision;
        var accent = Text(root, "accent");
        // Only a seven-character value starting with '#' is taken, such as "#a1b2c3", which is
        // stored as "#A1B2C3"; anything else keeps the current accent.
        if (accent is { Length: 7 } && accent[0] == '#')
            s.Accent = accent.ToUpperInvariant();
        s.Rainbow = Value<bool>(root, "rainbow") ?? s.Rainbow;
        s.WinterTheme = Value<bool>(root, "winterTheme") ?? s.WinterTheme;
        s.Rounded = Value<bool>(root, "rounded") ?? s.Rounded;
        // Out-of-range values are pulled into range: a roundness of 3 becomes 2 and 0.1 becomes
        // 0.4.
        s.Roundness = Math.Clamp(Value<double>(root, "roundness") ?? s.Roundness, .4, 2);
        s.PanelOpacity = Math.Clamp(Value<double>(root, "panelOpacity") ?? s.PanelOpacity, 0, 1);
        s.PixelGlass = Value<bool>(root, "pixelGlass") ?? s.PixelGlass;
        // The glass key, when present, decides the glass style and turns the Halloween buttons off.
        if (Text(root, "glass") is {} state)
        {
            // Any glass value other than "pixel" or "pixelated", including "halloween", turns
            // pixel glass off.
            s.PixelGlass = state == "pixel" || state == "pixelated";
            s.HalloweenButtons = false;
        }
        return true;
    }

    /// Reads the instance's appearance file, or null when it is missing or unreadable.
    private static JsonObject? Read(Instance a)
    {
        try
        {
            var f = PathOf(a);
            return File.Exists(f) ? JsonNode.Parse(File.ReadAllText(f)) as JsonObject : null;
        }
        catch (Exception e) when (e is IOException or JsonException or InvalidOperationException or FormatException)
        {
            // A value of the wrong type is skipped in Adopt instead, since values are read after
            // Read returns.
            return null; // A locked/malformed optional file must not prevent launch.
        }
    }

    private static T? Value<T>(JsonObject root, string key) where T : struct =>
        root[key] is JsonValue v && v.TryGetValue(out T x) ? x : null;

    private static string? Text(JsonObject root, string key) =>
        root[key] is JsonValue v && v.TryGetValue(out string? x) ? x : null;

    /// Writes the current appearance settings into a client instance's file.
    public static void Write(Instance instance, LauncherSettings s)
    {
        if (!instance.MidnightClient) return;
        var json = new JsonObject
        {
            ["revision"] = s.AppearanceRevision,
            ["schemaVersion"] = 1,
            ["accent"] = s.Accent.ToUpperInvariant(),
            ["rainbow"] = s.Rainbow,
            ["winterTheme"] = s.WinterTheme,
            ["rounded"] = s.Rounded,
            ["roundness"] = Math.Round(s.Roundness, 2),
            ["panelOpacity"] = Math.Round(s.PanelOpacity, 2),
            ["pixelGlass"] = s.PixelGlass,
            ["glass"] = s.PixelGlass ? "pixel" : "halloween",
        };
        // Atomic replace: the reader must never observe a half-written file.
        try { Json.WriteAtomically(PathOf(instance), json.ToJsonString()); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
