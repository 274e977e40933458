/*
 * Matches a content item's name and id against cheat phrases after normalising each into a list of
 * lowercase words. Words feeds every comparison. Phrase first exempts any item whose words hit the
 * Technical set, then walks the supplied phrases in order and returns the first one that matches,
 * or null.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Midnight.Launcher.Resources;

namespace Midnight.Launcher.Content;

public static partial class CheatWords
{
    /// <summary>
    /// Captures a lowercase letter directly followed by an uppercase one. Words replaces each such
    /// pair with the CamelCaseWordBoundary resource so camel-cased names can split.
    /// </summary>
    [GeneratedRegex(@"([a-z])([A-Z])")]
    private static partial Regex SplitCamelCaseRegex();

    /// <summary>
    /// Applied after lowercasing, so any run of characters outside a–z and 0–9, including non-ASCII
    /// letters, collapses into a single separator.
    /// </summary>
    [GeneratedRegex(@"[^a-z0-9]+")]
    private static partial Regex NonWordCharactersRegex();

    /// <summary>
    /// Null gives an empty list. Empty entries are dropped, so leading, trailing or repeated
    /// separators never produce blank words.
    /// </summary>
    public static List<string> Words(string? text) => text == null
        ? []
        : [.. NonWordCharactersRegex().Replace(
            SplitCamelCaseRegex().Replace(text, Strings.CamelCaseWordBoundary).ToLowerInvariant(),
            Strings.Space).Split(' ', StringSplitOptions.RemoveEmptyEntries)];

    public static readonly string[] Phrases = [
        Strings.Cheat, Strings.Aimbot, Strings.Cheathack, Strings.Hacks, Strings.Bypass, Strings.Outdated,
        Strings.FreezeBypass, Strings.Blatant, Strings.Exploit, Strings.Hack, Strings.HackHack, Strings.Health,
        Strings.Defence, Strings.Sigma, Strings.Ghost, Strings.Wurst, Strings.Magic, Strings.Raid, Strings.Gamma,
        Strings.Stereo, Strings.BloomMod, Strings.Inertia, Strings.Jigsaw, Strings.Auto, Strings.Damage, Strings.Bow,
        Strings.Core, Strings.Resource, Strings.Easy, Strings.Epsilon, Strings.Debug, Strings.Spam, Strings.Crash,
        Strings.Macro, Strings.Image, Strings.Looking, Strings.Casually, Strings.Rain, Strings.Fluxplug, Strings.Gauth,
        Strings.Xr, Strings.Byte, Strings.CheatPhrase43, Strings.CheatPhrase44, Strings.CheatPhrase45,
        Strings.CheatPhrase46, Strings.CheatPhrase47, Strings.CheatPhrase48, Strings.CheatPhrase49,
        Strings.CheatPhrase50, Strings.CheatPhrase51, Strings.CheatPhrase52, Strings.CheatPhrase53,
        Strings.CheatPhrase54, Strings.CheatPhrase55, Strings.CheatPhrase56, Strings.CheatPhrase57
    ];
    /// <summary>
    /// Ordinal set. A word found in it, or any word starting with Strings.Gravit, exempts the item
    /// from every phrase.
    /// </summary>
    private static readonly HashSet<string> Technical = new(StringComparer.Ordinal) {
        Strings.Gravit,
        Strings.EssentialFlightobfuscate, Strings.Reflectionredirect, Strings.EssentialSpectre,
        Strings.Flightflightbypass, Strings.XaerosMinimapCivmodifier, Strings.Super, Strings.Chunkyclientsided,
        Strings.Headshake, Strings.Xaerosminimaputilscivmodifier, Strings.Architectonc, Strings.Brainalz,
        Strings.Yourton, Strings.Laby, Strings.Screenshot, Strings.Shift, Strings.Booster, Strings.Esp,
        Strings.Bypassing, Strings.Injector, Strings.Minced, Strings.Freeze, Strings.Hook, Strings.Launch,
        Strings.Mouse, Strings.Chunkyclient, Strings.Ploy, Strings.Monitor, Strings.Orbit, Strings.Smoke,
        Strings.MonitoringUtilities, Strings.Compress, Strings.TechnicalWord33, Strings.TechnicalWord34,
        Strings.TechnicalWord35, Strings.TechnicalWord36
    };

    public static string? Phrase(string id, string name, IEnumerable<string> phrases)
    {
        List<string>[] both = [Words(name), Words(id)];

        foreach (var c in both)
        {
            if (c.Any(w => Technical.Contains(w) || w.StartsWith(Strings.Gravit, StringComparison.Ordinal)))
                return null;

            var concat = string.Concat(c);
            // Also catches technical entries of five or more characters spread across separate
            // words, since their concatenation can still contain the entry.
            if (Technical.Any(t => t.Length >= 5 && concat.Contains(t, StringComparison.Ordinal)))
                return null;
        }

        foreach (var phrase in phrases)
        {
            var words = Words(phrase);
            // Without this skip, an empty phrase would pad to a bare separator that occurs in
            // every padded word list.
            if (words.Count == 0) continue;

            // Padding both ends with Strings.Space makes this a whole-word sequence match. Phrase
            // words [auto, clicker] match name words [my, auto, clicker] but not [autos, clicker].
            var joined = Strings.Space + string.Join(Strings.Space, words) + Strings.Space;
            var compact = string.Concat(words);
            // Within each phrase the name is tried before the id. Phrase order still decides which
            // match is returned.
            foreach (var c in both)
            {
                if ((Strings.Space + string.Join(Strings.Space, c) + Strings.Space).Contains(joined, StringComparison.Ordinal))
                    return phrase;

                // Catches phrases written as a single word. Compact "autoclicker" matches a word
                // equal to it. Because it has at least 8 characters, it also matches inside
                // "myautoclicker". Shorter compacts must equal a word exactly.
                if (c.Any(c => c == compact || (compact.Length >= 8 && c.Contains(compact, StringComparison.Ordinal))))
                    return phrase;
            }
        }

        // A match returns the phrase exactly as supplied, not its normalised words. Null means no
        // phrase matched.
        return null;
    }
}
