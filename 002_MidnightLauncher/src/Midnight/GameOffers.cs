using System.Text.Json.Nodes;
using Midnight.Launcher.Instances;

namespace Midnight.Launcher.Midnight;

/// <summary>
/// Describes, to the game, what the launcher currently offers, through a file in the instance's folder.
/// The file is left untouched when its content would not change.
/// </summary>
public static class GameOffers
{
    public const string FileName = "offers.json";

    /// <summary>The path the game is pointed at.</summary>
    public static string PathOf(Instance instance) => Path.Combine(instance.MidnightDir, FileName);

    /// <summary>Writes the file for every client instance.</summary>
    public static void Publish(LauncherSettings s, IEnumerable<Instance> instances)
    {
        foreach (var icon in instances.Where(static i => i.MidnightClient)) Write(icon, s);
    }

    public static void Write(Instance instance, LauncherSettings s)
    {
        var lyrics = s.LyricsOffer;
        // An unanswered offer writes nothing, so the game never sees a "no" the player did not
        // give.
        if (!instance.MidnightClient || lyrics is OfferAnswer.Waiting) return;

        var body = new JsonObject
        { [Keys.LyricsApi] = lyrics == OfferAnswer.Yes ? FileEndpoints.True : FileEndpoints.False }
            .ToJsonString();
        try
        {
            var path = PathOf(instance);
            // The write is skipped when the content is already identical, which keeps the file
            // from being touched on every publish.
            if (File.Exists(path) && File.ReadAllText(path) == body) return;
            Json.WriteAtomically(path, body);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
