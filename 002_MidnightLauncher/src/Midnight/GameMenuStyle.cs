using System.Text.Json.Nodes;
using Midnight.Launcher.Instances;

namespace Midnight.Launcher.Midnight;

/// <summary>
/// What the launcher tells the game about menu styling.
///
/// The launcher keeps these keys in a file of its own in the instance's folder, and leaves the file
/// untouched when its content would not change.
/// </summary>
public static class GameMenuStyle
{
    public const string FileName = "menu-style.json";

    /// <summary>The path the client is pointed at.</summary>
    public static string PathOf(Instance instance) => Path.Combine(instance.MidnightDir, FileName);

    /// <summary>The answer this setting gives, or null while it has none to give.</summary>
    public static string? Answer(LauncherSettings s) => s.LookOffer switch
    {
        LookOffer.Switched => FileEndpoints.True,
        LookOffer.Kept => FileEndpoints.False,
        _ => null,
    };

    /// <summary>Writes the file for every client instance.</summary>
    public static void Publish(LauncherSettings s, IEnumerable<Instance> instances)
    {
        foreach (var icon in instances.Where(static i => i.MidnightClient)) Write(icon, s);
    }

    public static void Write(Instance instance, LauncherSettings s)
    {
        // While the setting has no answer, nothing is written and any existing file is left in
        // place.
        if (!instance.MidnightClient || Answer(s) is not { } answer) return;

        var body = new JsonObject
        {
            [Keys.MidnightMenu] = answer,
            [Keys.DisableTeamSkins] = s.LookOffer == LookOffer.Switched ? Tokens.False : Tokens.True,
        }
            .ToJsonString();
        try
        {
            var path = PathOf(instance);
            // Identical content is not rewritten, so the file's timestamp only changes when the
            // answer does.
            if (File.Exists(path) && File.ReadAllText(path) == body) return;
            Json.WriteAtomically(path, body);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
