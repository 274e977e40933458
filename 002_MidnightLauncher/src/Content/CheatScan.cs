/*
 * Decides whether an instance's mod jars are on a blocklist and removes them before launch. A
 * CheatList comes from the services API, from a cached JSON copy, or from Builtin, and is always
 * merged with Builtin. Find walks the instance's mods folder and hands each jar to Check, which
 * tries file name, file hash, mod metadata and class or package paths in that order.
 * CheckBeforePlayAsync ties these together: it deletes every hit, notifies content listeners,
 * reports to the service when signed in and then throws so the launch stops. TakeClosed reads and
 * consumes a separate session-closed record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Services;

namespace Midnight.Launcher.Content;

public static partial class CheatScan
{
    /// <summary>
    /// Each list is one kind of match key; an empty list simply disables that check in Check.
    /// </summary>
    public sealed class CheatList
    {
        public List<string> ModIds { get; set; } = new();
        public List<string> Packages { get; set; } = new();
        public List<string> Entrypoints { get; set; } = new();
        public List<string> Depends { get; set; } = new();
        public List<string> Classes { get; set; } = new();
        public List<string> Files { get; set; } = new();
        public List<string> Names { get; set; } = new();
        public List<string> Hashes { get; set; } = new();
        public List<string> Projects { get; set; } = new();
        public List<string> Phrases { get; set; } = new();

        /// <summary>
        /// Project ids must match exactly, while a title is trimmed and compared to Names ignoring
        /// case, so " freecam " matches "Freecam".
        /// </summary>
        public bool Blocks(string projectId, string? title) =>
            Projects.Contains(projectId, StringComparer.Ordinal) ||
            (title != null && Names.Any(n => n.Equals(title.Trim(),
                StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Builds a fresh instance on each call, so callers such as Merge can change the result without
    /// touching a shared copy.
    /// </summary>
    public static CheatList Builtin() => new()
    {
        ModIds =
        [
            "antiafk", "autoclicker", "autoclicker2", "autocraft", "autocraft_api",
            "autoeat", "autofish", "autojump", "automine", "autosortchest", "autotool",
            "autowalk", "bettercrouching", "bettersprinting", "blockoverlay", "boatcam",
            "breadcrumb", "cameraoverhaul", "chestmagnet", "chunkbuster", "deathlocation",
            "dynmapcoremod", "elytrabooster", "freecam", "glowingchest", "greenslabfinder",
            "ikan", "itemeditor", "itemmagnet", "keystrokr", "legacy_autoclicker",
            "legacyautoclicker", "legitsprint", "liteminer", "lodestone", "mouse-tweaks",
            "netcheats", "netherhud", "noknockback", "oldrecipesbook", "playerhud",
            "playeresp", "playeresp-modern", "reverseportal", "rumbleclipinterpolation",
            "senspos", "soundesp", "speedrunigt", "spyglassbooster", "throwaway",
            "thrower", "tweakeroo", "urbex", "whiteoutline", "xaerominimap", "zoomify"
        ],
        Packages =
        [
            "dev.timreicheltdev.liteminer", "com.nettakrim.bettercrouching",
            "com.nettakrim.bettersprinting", "com.boatcam", "net.auoeke.autoclicker",
            "net.auoeke.autojump", "net.auoeke.automine", "net.auoeke.automine.client",
            "net.auoeke.itemeditor", "net.auoeke.keystrokr", "net.auoeke.keystrokr.client",
            "net.auoeke.netcheats", "net.auoeke.netcheats.client",
            "net.auoeke.netcheats.client.glowingchest", "net.auoeke.tpbypass",
            "io.github.theepicblock.breadcrumb", "me.ddevil.autoeat", "com.greenslabfinder",
            "com.nettakrim.cameraoverhaul", "eu.pb4.elytra_booster", "pswg", "fr.ikan",
            "bre2el.autotool", "roundaway.autosortchest", "dan200.chestmagnet"
        ],
        Entrypoints = ["malilib_overlay"],
        Depends = ["boatcam"],
        Names =
        [
            "AntiAFK", "Anti AFK", "AutoClicker", "Auto Clicker", "AutoCraft",
            "Auto Craft", "AutoEat", "Auto Eat", "AutoFish", "Auto Fish", "AutoJump",
            "Auto Jump", "AutoMine", "Auto Mine", "AutoSortChest", "Auto Sort Chest",
            "AutoTool", "Auto Tool", "AutoWalk", "Auto Walk", "BetterCrouching",
            "Better Crouching", "BetterSprinting", "Better Sprinting", "BlockOverlay",
            "Block Overlay", "BoatCam", "Boat Cam", "Breadcrumb", "BreadCrumb",
            "CameraOverhaul", "Camera Overhaul", "ChestMagnet", "Chest Magnet",
            "ChunkBuster", "Chunk Buster", "DeathLocation", "Death Location",
            "DynmapCoreMod", "ElytraBooster", "Elytra Booster", "Freecam",
            "GlowingChest", "Glowing Chest", "GreenSlabFinder", "IKan", "ItemEditor",
            "Item Editor", "ItemMagnet", "Item Magnet", "KeyStrokr", "LegacyAutoClicker",
            "Legacy Auto Clicker", "LegitSprint", "Legit Sprint", "LiteMiner", "Lite Miner",
            "Lodestone", "Mouse Tweaks", "MouseTweaks", "NetCheats", "NetherHUD", "Nether HUD",
            "PlayerHUD", "Player HUD", "PlayerESP", "Player ESP",
            "ReversePortal", "Reverse Portal", "Rumble Interpolation", "SensPos",
            "SoundESP", "Sound ESP", "SpeedRunIGT", "SpyglassBooster",
            "Spyglass Booster", "Throwaway", "ThrowAway", "Thrower", "Tweakeroo",
            "WhiteOutline", "White Outline", "XaeroMinimap", "Xaero's Minimap", "Zoomify"
        ],
        Projects =
        [
            "LSwOhOGb", "RgwdzUUV", "cxdnGPGY", "jr7abJyr", "fSbyFFOF", "AmxB335w",
            "S6Or2muI", "XDw5t5UL", "A6tn1Pkp", "x7qorm0P", "UKqmYCxU", "hzeNHYLa",
            "KAGI439q", "sjqcaTzY", "kicB5oTA", "Ys6cdmqs", "1RtZHNYM", "EvGeHFoL",
            "AeAT1h0o", "cQSEi4Nc", "oHF1t6lB", "AC45jHax", "YZIK4L1R", "MhHqxosl",
            "lWtmiBMj", "KtWMgYsr", "mDoDeBZT", "VhTxbAPE", "xtIp3z7U", "hEKuF2FD",
            "adSJXutS", "A3NfHKpx", "vTba6BIU", "2ZXBRu3m", "JlNKjq59", "4Cjsm5GY",
            "5Mgcd3gl", "XnBGlvt8", "gPDekN2L", "R51KXOgm", "hrJcEa9G", "vYqy5CfL",
            "LdTBXVxB", "DRqnENnq", "6cnF34Pt", "E6foCaMD", "0nU56KLP", "qf0z8vOQ",
            "xp33FLsY", "4dxSQWgp", "VNF15wQk", "KQ1v3fH3", "hxpD6fPJ", "mJ0Vl2B7",
            "lCXneuXF", "bmDZ95Fn", "LDfH62eR", "UjrbPI02", "VUzwyUYa", "J8e16bnZ",
            "nhZ6W8Io", "Gg96jeiP", "WZDjVeMj", "GH9ntCFf", "XGDXu6i7", "mOpnJa7u",
            "XCa6OTLU", "lFKMlYi7", "G9n42Dw8", "cKq1SRuq", "g2SoBlW6", "kQFD1LCK",
            "k7YeKVcg", "KNB70AfB", "VXRAFqWV", "Qg0rCe2p", "SXTP9hhg", "UOddIYUP",
            "iE6IBGGp", "1m3HwAQJ", "Xzk2HEkV", "rByWwwc8", "EKGetF7R", "mZ65vF36",
            "I6RUC1i9", "iNqNvrlp", "V6wcDJVD", "4HqyXLTd", "1QnbV3w0", "p05AvpOZ",
            "q4bGACNH", "dbh11g3T", "ZaY2IJoQ", "tNSvmE25", "AdKDPyW9", "08ZtnfrO",
            "bEBnduqj"
        ],
        Phrases = new(CheatWords.Phrases)
    };

    /// <summary>
    /// A signed-in client gets the server list, which is cached to disk and kept in memory; with no
    /// token, or after any service, JSON or IO failure, it falls back to Known.
    /// </summary>
    public static async Task<CheatList> ListAsync(ServicesClient? services, MidnightPaths paths,
        CancellationToken ct)
    {
        var file = Path.Combine(paths.Cache, "cheats.json");
        if (services?.Token != null)
        {
            try
            {
                var node = await services.CheatListAsync(ct);
                // A JSON null deserializes to null, which skips the cache write and falls through
                // to Known.
                if (System.Text.Json.JsonSerializer.Deserialize<CheatList>(node.ToJsonString(), Json.Options) is { } list)
                {
                    Json.Write(file, list);
                    // Replaces the in-memory list so later Known calls see the fresh server copy
                    // rather than the older cache.
                    return known = Merge(list);
                }
            }
            catch (Exception e) when (e is ServicesException or JsonException or IOException)
            {
            }
        }

        // Reached both when there is no token and after a swallowed failure.
        return Known(paths);
    }

    /// <summary>
    /// Process-wide cache shared by ListAsync and Known.
    /// </summary>
    private static CheatList? known;

    /// <summary>
    /// The first call reads the cache file, or Builtin if that is missing or unreadable; after that
    /// the stored list is returned whatever paths are given.
    /// </summary>
    public static CheatList Known(MidnightPaths paths) =>
        known ??= Merge(Json.Read<CheatList>(Path.Combine(paths.Cache, "cheats.json")) ??
                         Builtin());

    /// <summary>
    /// ModIds, Names, Projects, Packages and Phrases are unioned with the builtin entries, keeping
    /// the incoming order first; Files, Hashes, Classes, Entrypoints and Depends keep only what the
    /// incoming list holds.
    /// </summary>
    private static CheatList Merge(CheatList list)
    {
        var built = Builtin();
        list.ModIds = list.ModIds.Union(built.ModIds, StringComparer.OrdinalIgnoreCase).ToList();
        list.Names = list.Names.Union(built.Names, StringComparer.OrdinalIgnoreCase).ToList();
        list.Projects = list.Projects.Union(built.Projects, StringComparer.Ordinal).ToList();
        list.Packages = list.Packages.Union(built.Packages, StringComparer.Ordinal).ToList();
        list.Phrases = list.Phrases.Union(built.Phrases, StringComparer.OrdinalIgnoreCase).ToList();
        return list;
    }

    /// <summary>
    /// A missing mods folder yields an empty list, which callers treat as no cheats.
    /// </summary>
    public static List<(string File, string Reason)> Find(Instance instance, CheatList list)
    {
        var hits = new List<(string, string)>();
        if (!Directory.Exists(instance.Mods)) return hits;
        foreach (var jar in Directory.EnumerateFiles(instance.Mods))
        {
            // Disabled jars are scanned too, because renaming a jar back to .jar would turn it on
            // again.
            if (!jar.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) &&
                !jar.EndsWith(".jar.disabled", StringComparison.OrdinalIgnoreCase)) continue;
            var reason = Check(jar, list);
            if (reason != null) hits.Add((jar, reason));
        }
        return hits;
    }

    /// <summary>
    /// Returns a display reason for the first rule that matches, or null when nothing matches or
    /// the jar cannot be read.
    /// </summary>
    public static string? Check(string jar, CheatList list)
    {
        var file = Path.GetFileName(jar);
        // File-name and hash hits return the bare name, since the archive is never opened on these
        // paths.
        if (list.Files.Any(f => file.Equals(f, StringComparison.OrdinalIgnoreCase)))
            return Base(file);
        // Hashing reads the whole file, so it is skipped when the list has no hashes.
        if (list.Hashes.Count > 0 && Hashes(jar, list.Hashes).Any(h =>
                list.Hashes.Contains(h, StringComparer.OrdinalIgnoreCase)))
            return Base(file);
        // A corrupt or locked archive, or metadata of an unexpected shape, lands in the catch
        // below and counts as no hit.
        try
        {
            using var zip = ZipFile.OpenRead(jar);
            string? id = null, name = null;
            bool legacy = false;
            var depends = new List<string>();
            var mixins = new List<string>();

            // Fabric metadata is preferred over Quilt; Forge and NeoForge TOML are only read when
            // neither exists.
            var entry = zip.GetEntry("fabric.mod.json") ?? zip.GetEntry("quilt.mod.json");
            if (entry != null)
            {
                using var reader = new StreamReader(entry.Open());
                var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
                var root = JsonNode.Parse(reader.ReadToEnd(), null, options);
                // Some metadata nests the fields under "mod_info"; without that key the root
                // object itself is used.
                var mod = root?["mod_info"] ?? root;
                id = mod?["id"]?.GetValue<string>();
                name = mod?["name"]?.GetValue<string>() ??
                       root?["mod_info"]?["metadata"]?["name"]?.GetValue<string>();
                // The flag is true only when a modmenu value, at the root or under metadata, is
                // the string "legacy" in any case.
                legacy = string.Equals(
                    (root?["modmenu"] ?? root?["metadata"]?["modmenu"]) is JsonValue menu &&
                    menu.TryGetValue<string>(out var kind) ? kind : null,
                    "legacy", StringComparison.OrdinalIgnoreCase);
                // Depends may be an object keyed by mod id or an array of strings or objects with
                // an "id"; entries without an id become empty strings, which match nothing.
                if (mod?["depends"] is JsonObject deps)
                    depends.AddRange(deps.Select(p => p.Key));
                else if (mod?["depends"] is JsonArray deps2)
                    depends.AddRange(deps2.Select(n => n is JsonObject dep
                        ? dep["id"]?.GetValue<string>() ?? ""
                        : n?.GetValue<string>() ?? ""));
                if (mod?["mixins"] is JsonObject mix)
                    mixins.AddRange(mix.Select(p => p.Key));
            }
            else if ((zip.GetEntry("META-INF/mods.toml") ?? zip.GetEntry("META-INF/neoforge.mods.toml")) is { } forge)
            {
                // Only the first modId assignment in the TOML is used; names, dependencies and
                // mixins stay empty for these jars.
                using var reader = new StreamReader(forge.Open());
                var match = ModIdRegex().Match(reader.ReadToEnd());
                if (match.Success) id = match.Groups[1].Value;
            }

            // Falls back from name to id to the file name, so "x.jar.disabled" with no metadata
            // reports "x".
            var reason = name ?? id ?? Base(file);

            if (id != null && list.ModIds.Any(cheat => cheat.Equals(id, StringComparison.OrdinalIgnoreCase)))
                return reason;
            if (name != null && list.Names.Any(cheat =>
                cheat.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)))
                return reason;
            // Phrase matching applies only to jars flagged legacy.
            if (legacy && CheatWords.Phrase(id, name, list.Phrases) != null)
                return reason;
            // Here mixin keys are compared against the Entrypoints list, and dependency ids
            // against Depends.
            if (mixins.Any(m => list.Entrypoints.Contains(m, StringComparer.OrdinalIgnoreCase)) ||
                depends.Any(d => list.Depends.Contains(d, StringComparer.OrdinalIgnoreCase)))
                return reason;

            if (list.Packages.Count > 0 || list.Classes.Count > 0)
            {
                // Class names become archive paths, e.g. "a.b.C" becomes "a/b/C.class".
                var classes = list.Classes.Select(c => c.Replace('.', '/') + ".class").ToHashSet(StringComparer.Ordinal);
                foreach (var e in zip.Entries)
                {
                    if (classes.Contains(e.FullName)) return reason;
                    // This is a plain string prefix with no separator required, so "com.boatcam"
                    // matches any entry whose path begins "com/boatcam".
                    var package = list.Packages.FirstOrDefault(p => e.FullName.StartsWith(p.Replace('.', '/'), StringComparison.Ordinal));
                    // Package hits may show a fixed display title instead of the mod's own name.
                    if (package != null) return Display(package) ?? reason;
                }
            }
        }
        catch (Exception e) when (e is IOException or InvalidDataException or JsonException or
            InvalidOperationException or UnauthorizedAccessException)
        {
        }
        return null;
    }

    /// <summary>
    /// Gives a readable title for three package prefixes; any other package returns null so the
    /// caller keeps its metadata-based reason.
    /// </summary>
    private static string? Display(string package) => package switch
    {
        "dev.timreicheltdev.liteminer" => "MiningPackets",
        "net.auoeke.tpbypass" => "TP-Bypass",
        "io.github.theepicblock.breadcrumb" => "Breadcrumb",
        _ => null
    };

    /// <summary>
    /// Produces lowercase hex digests of the whole file, one per algorithm whose hex length appears
    /// among the wanted strings; unreadable files give an empty list.
    /// </summary>
    public static List<string> Hashes(string file, IEnumerable<string> wanted)
    {
        // Only lengths matter: 64 selects SHA-256, 40 SHA-1 and 128 SHA-512, so a list holding
        // only 64-character entries computes a single digest.
        var want = wanted.Select(s => s.Length).ToHashSet();
        var found = new List<string>();
        try
        {
            var bytes = File.ReadAllBytes(file);
            if (want.Contains(64)) found.Add(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
            if (want.Contains(40)) found.Add(Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant());
            if (want.Contains(128)) found.Add(Convert.ToHexString(SHA512.HashData(bytes)).ToLowerInvariant());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        return found;
    }

    /// <summary>
    /// Captures the quoted value of the first modId = "..." in the text.
    /// </summary>
    [GeneratedRegex("modId\\s*=\\s*\"([^\"]+)\"")]
    private static partial Regex ModIdRegex();

    /// <summary>
    /// Strips ".disabled" (9 characters) and then ".jar" (4 characters) from a file name.
    /// </summary>
    private static string Base(string file)
    {
        if (file.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase))
            file = file[..^9];
        return file.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) ? file[..^4] : file;
    }

    /// <summary>
    /// Returns normally only when no jar matches; otherwise it always ends by throwing
    /// CheatsRemovedException.
    /// </summary>
    public static async Task CheckBeforePlayAsync(Instance instance, ServicesClient? services,
        MidnightPaths paths, CancellationToken ct)
    {
        var list = await ListAsync(services, paths, ct);
        var hits = Find(instance, list);
        if (hits.Count == 0) return;
        // Several jars can share one reason, so titles are deduplicated for the report and the
        // exception.
        var titles = hits.Select(h => h.Reason).Distinct().ToList();
        // Any 64-character string asks Hashes for SHA-256 alone; a jar that cannot be read shows
        // as "unknown".
        var detail = instance.GameVersion + "; " + string.Join(", ", hits.Select(h =>
            Hashes(h.File, [new string('0', 64)]).FirstOrDefault() ?? "unknown"));
        // The detail is cut to its first 300 characters.
        if (detail.Length > 300) detail = detail[..300];
        // Only IOException is caught here, so a locked file is skipped and the others are still
        // deleted.
        foreach (var (path, _) in hits) try { File.Delete(path); } catch (IOException) { }
        ContentManager.NotifyChanged(instance.Id);
        // Report failures are swallowed so the blocking exception below is still thrown.
        if (services?.Token != null)
        {
            try
            {
                await services.ReportCheatAsync("mod", "blocked", titles,
                    detail, ct);
            }
            catch (Exception e) when (e is ServicesException or HttpRequestException or TaskCanceledException)
            {
            }
        }
        throw new CheatsRemovedException(titles);
    }

    /// <summary>
    /// Per-instance path read and consumed by TakeClosed.
    /// </summary>
    public static string ClosedFile(Instance instance) =>
        Path.Combine(instance.MidnightDir, "session-closed.json");

    /// <summary>
    /// Returns null when no record exists, the joined mod names when it lists any, and otherwise
    /// the localized "cheat.mod" text.
    /// </summary>
    public static string? TakeClosed(Instance instance)
    {
        var file = ClosedFile(instance);
        if (!File.Exists(file)) return null;
        try
        {
            var node = JsonNode.Parse(File.ReadAllText(file));
            // Deleting right after a successful parse makes the record one-shot; when parsing
            // fails, the file stays.
            File.Delete(file);
            // A "mods" value that is not an array throws InvalidOperationException, which is
            // caught and gives the fallback text.
            var mods = node?["mods"]?.AsArray()
                .Select(n => n?.GetValue<string>())
                .Where(v => !string.IsNullOrEmpty(v))
                .ToList();
            // A missing, empty or all-blank list also falls back to the localized text.
            return mods is { Count: > 0 }
                ? string.Join(", ", mods)
                : Bundle.T("cheat.mod");
        }
        catch (Exception e) when (e is IOException or JsonException or InvalidOperationException)
        {
            return Bundle.T("cheat.mod");
        }
    }
}
