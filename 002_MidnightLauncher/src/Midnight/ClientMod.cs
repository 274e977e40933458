using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using global::Midnight.Launcher.Instances;
using global::Midnight.Launcher.Minecraft;
using global::Midnight.Launcher.Net;

namespace Midnight.Launcher.Midnight;

/// <summary>
/// The midnight client, together with the Fabric API build it will not start without.
///
/// Finds the best build on hand – bundled, cached or on the release server – and fits it,
/// with the Fabric API build the game needs, into an instance's mods folder.
/// </summary>
public sealed class ClientMod(MidnightPaths paths)
{
    public const string GameVersion = "1.21.11";
    public const string LoaderVersion = "0.18.2";
    public const string FabricApiVersion = $"0.141.6+{GameVersion}";
    public const string FileName = "midnight-client.jar";

    private static IReadOnlyList<ClientTarget>? targets;

    /// <summary>
    /// The targets the bundled table describes, with the neutral target added when the table
    /// does not name it.
    /// </summary>
    public static IReadOnlyList<ClientTarget> Targets =>
        targets ??= ParseTargets(ReadText(BundledTargetsResource));

    /// <summary>
    /// Which games the table covers, tolerating every way it can be malformed.
    ///
    /// <para>
    /// A neutral target is always present, and the list runs from the newest game down.
    /// </para>
    /// </summary>
    public static IReadOnlyList<ClientTarget> ParseTargets(string? json)
    {
        var result = new List<ClientTarget>();
        try
        {
            if (json is not null && JsonNode.Parse(json) is { } root)
            {
                JsonArray? entries = root as JsonArray ?? root["targets"]?.AsArray();
                foreach (JsonObject entry in entries?.OfType<JsonObject>() ?? [])
                {
                    string? client = entry["client"]?.GetValue<string>();
                    string? fabricApi = entry["fabricApi"]?.GetValue<string>();
                    if (string.IsNullOrWhiteSpace(client) || string.IsNullOrWhiteSpace(fabricApi)) continue;
                    // The first entry for a client wins; later duplicates with the same client are
                    // ignored.
                    if (result.Any(target => target.Game == client)) continue;

                    var games = (entry["games"] as JsonArray)?.Select(node => node?.GetValue<string>())
                                                              .OfType<string>()
                                                              .ToList()
                             ?? [];
                    // A target always lists its own game, so TargetFor finds it through Games as
                    // well as by name.
                    if (!games.Contains(client)) games.Insert(0, client);

                    result.Add(new ClientTarget(client, fabricApi,
                                                entry["launcher"]?.GetValue<string>() ?? Platform.Tag,
                                                games));
                }
            }
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            // Any malformed value throws away everything parsed so far, so a bad table leaves only
            // the neutral target rather than a partial list.
            result.Clear();
        }

        // Added after parsing so the neutral target exists even when the table is missing, empty
        // or unreadable.
        if (result.All(target => target.Game != Platform.Neutral))
            result.Add(new ClientTarget(Platform.Neutral, FabricApiVersion, Platform.Tag));
        // Sorting by Game with the arguments swapped puts the newest first, so Targets[0] is the
        // newest and Targets[^1] the oldest, which SupportedRange relies on.
        result.Sort((a, b) => Versions.Compare(b.Game, a.Game));
        return result;
    }

    /// <summary>Whether a game is supported at all, directly or through a bridge.</summary>
    public static bool Supports(string game) => TargetFor(game) is not null;

    /// <summary>
    /// The target that carries a game – the one named for it when there is one, otherwise the
    /// first that lists it among its games.
    /// </summary>
    public static ClientTarget? TargetFor(string game) =>
        game is null
            ? null
            : Targets.FirstOrDefault(target => target.Game == game)
           ?? Targets.FirstOrDefault(target => target.Games.Contains(game));

    /// <summary>A human-readable account of what the build can launch.</summary>
    public static string SupportedRange => Targets.Count == 1
        ? Targets[0].Game
        : $"{Targets[^1].Game}–{Targets[0].Game}";

    /// <summary>
    /// The version of the build bundled with this launcher, as the entry assembly declares it.
    /// </summary>
    public static string BundledVersion =>
        Assembly.GetEntryAssembly()?.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(attribute => attribute.Key == "Midnight.ClientMod")?.Value
     ?? GameVersion;

    private const string BundledTargetsResource = "midnight-targets.json";

    /// <summary>
    /// The first copy of a resource found, looking in the entry assembly's manifest first and
    /// then in ours.
    /// </summary>
    private static byte[]? ReadResource(string name)
    {
        foreach (Assembly? assembly in new[] { Assembly.GetEntryAssembly(), typeof(ClientMod).Assembly })
        {
            using Stream? stream = assembly?.GetManifestResourceStream(name);
            if (stream is null) continue;
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }
        return null;
    }

    private static string? ReadText(string name) => ReadResource(name) is { } bytes ? Encoding.UTF8.GetString(bytes) : null;

    /// <summary>The client build shipped beside the launcher for a game, or <c>null</c> when there is none.</summary>
    private static byte[]? ReadBundledJar(string game)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "bundled", $"midnight-client-{game}.jar");
        try
        {
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The client, trying what is on disk
    /// first – the bundled one when nothing else is there, since that is what makes the
    /// very first launch possible without the network – then checking the release server
    /// when asked to or when nothing newer than the bundled build is cached.
    /// </summary>
    public async Task<ClientBuild> GetBestAsync(string game, bool checkOnline, IProgress<Step>? progress,
                                                CancellationToken ct)
    {
        if (!Supports(game))
        {
            throw new LauncherException(
                $"Minecraft {game} is not one the client goes with – it is compiled against " +
                $"{SupportedRange} and would not so much as start.");
        }
        // From here on the game is the target's own name, so a bridged game reads and caches under
        // its host's folders.
        game = TargetFor(game)!.Game;                         // one build under its host's name serves it

        byte[]? bundledBytes = ReadBundledJar(game);
        ClientBuild? best = null;
        if (bundledBytes is not null) best = new ClientBuild(BundledVersion, _ => Task.FromResult(bundledBytes));

        string game_folder = Game(game);
        // Only the neutral game also scans the root of the shared cache.
        string[] folders = game == Platform.Neutral ? [game_folder, CacheRoot] : [game_folder];
        foreach (string folder in folders.Where(Directory.Exists))
            foreach (string file in Directory.GetFiles(folder, "midnight-client-*.jar"))
            {
                // The text after the prefix is taken as the version, e.g.
                // "midnight-client-2.3.1.jar" gives "2.3.1".
                string version = Path.GetFileNameWithoutExtension(file)["midnight-client-".Length..];
                // A cached build replaces the bundled one only when strictly newer; an equal
                // version keeps the bundled bytes.
                if (best is null || Versions.Compare(version, best.Version) > 0)
                    best = new ClientBuild(version, _ => File.ReadAllBytesAsync(file, _));
            }

        // Without an explicit check, the server is only asked when nothing at least as new as the
        // bundled version is on hand.
        if (!checkOnline && best is not null && Versions.Compare(best.Version, BundledVersion) >= 0)
            return best;

        try
        {
            ClientRelease? release = await LatestReleaseAsync(game, ct);
            // Reset on every successful query, so a skip noted earlier does not linger once the
            // server has answered.
            SkippedRelease = null;
            // A release needing a newer launcher is recorded in SkippedRelease and never
            // downloaded, even when nothing else is on hand.
            if (release?.MinLauncher is { } floor && Versions.Compare(floor, global::Midnight.Launcher.Net.Http.Version) > 0)
                // The release needs a newer launcher than this one; it is noted, not fetched.
                SkippedRelease = (release.Version, floor);
            else if (release is not null && (best is null || Versions.Compare(release.Version, best.Version) > 0))
            {
                progress?.Report(new Step($"Fetching the midnight client {release.Version}", null));
                string file = Path.Combine(game_folder, $"midnight-client-{release.Version}.jar");
                await new Downloader().RunAsync(
                [
                    new DownloadItem(release.Url, file, release.Size)
                    {
                        Sha256 = release.Sha256,
                        Accept = release.Bearer is null ? "application/octet-stream" : null,
                        Bearer = release.Bearer,
                    },
                ], null, ct);
                // The file is read again only when the build is loaded, not at this point.
                best = new ClientBuild(release.Version, _ => File.ReadAllBytesAsync(file, _));
            }
        }
        catch (LauncherException) when (best is not null)
        {
        }

        // Reached with null only when nothing was found locally and the server gave no usable
        // release, or the check failed with no fallback.
        return best ?? throw new LauncherException(
            $"No midnight client for {game} is on hand and the release server could not be reached to fetch one.");
    }

    /// <summary>
    /// The release the last check skipped for requiring a newer launcher, with the version it
    /// asked for.
    /// </summary>
    public static (string Version, string Floor)? SkippedRelease { get; private set; }

    /// <summary>
    /// What the release server is serving right now for a game – the version, and the record
    /// describing the file the launcher would take.  Absent when the release carries no file
    /// for that game.
    /// </summary>
    public static async Task<ClientRelease?> LatestReleaseAsync(string game, CancellationToken ct)
    {
        ServicesRelease? release = await ReleaseSource.LatestAsync(ct);
        if (release is null) return null;
        string? name = FileFor(release.Release, game);
        // A missing path, or a path absent from the release's file list, both count as no release
        // for this game.
        return name is not null && release.Files.TryGetValue(name, out ReleaseFile? file)
            ? new ClientRelease(release.Version, game, file.Url, file.Size, file.Sha256,
                                release.Release["minLauncher"]?.GetValue<string>(), file.Bearer)
            : null;
    }

    /// <summary>
    /// The file a release carries for a game – the entry named for that client when there is
    /// one, otherwise the first entry that lists the game among its games.
    /// </summary>
    public static string? FileFor(System.Text.Json.Nodes.JsonNode? release, string game)
    {
        List<System.Text.Json.Nodes.JsonObject> files =
            release?["targets"]?.AsArray().OfType<System.Text.Json.Nodes.JsonObject>().ToList() ?? [];
        // A file named for the client is preferred over one that merely lists the game, as
        // TargetFor does for targets.
        System.Text.Json.Nodes.JsonObject? entry =
            files.FirstOrDefault(e => e["client"]?.GetValue<string>() == game)
         ?? files.FirstOrDefault(e => e["games"] is System.Text.Json.Nodes.JsonArray p &&
                                     p.Any(n => n?.GetValue<string>() == game));
        return entry?["path"]?.GetValue<string>();
    }

    /// <summary>
    /// Put the client in an instance's mods folder, with the pinned Fabric API beside it,
    /// clearing out any earlier build – including the copies renamed aside.
    /// </summary>
    public async Task InstallAsync(Instance instance, ClientBuild build, IProgress<Step>? progress,
                                   CancellationToken ct)
    {
        if (!Supports(instance.GameVersion))
        {
            throw new LauncherException(
                $"Minecraft {instance.GameVersion} is not one the client goes with – it is compiled against " +
                $"{SupportedRange} and would not so much as start.");
        }

        Directory.CreateDirectory(instance.Mods);
        progress?.Report(new Step("Fetching the Fabric API release this Minecraft needs", null));
        // Fabric API is set in place before the client bytes are loaded, so a failed fetch there
        // leaves the client files untouched.
        await EnsureFabricApiAsync(instance, ct);

        progress?.Report(new Step($"Fitting the midnight client {build.Version}", null));
        byte[] bytes = await build.Load(ct);

        string client = Path.Combine(instance.Mods, FileName);
        // Earlier builds, and the copies renamed aside, go first.
        foreach (string old in Directory.GetFiles(instance.Mods, "midnight-client-*.jar")
                                        .Concat(Directory.GetFiles(instance.Mods, "midnight-client-*.jar.previous")))
            File.Delete(old);
        // Matching files are moved into the Platform.Server subfolder, overwriting any file of the
        // same name already there.
        foreach (string platform in Directory.GetFiles(instance.Mods, Platform.ModPattern)
                                             .Where(file => Platform.ModPrefixes.Any(prefix =>
                                                 Path.GetFileName(file).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))))
        {
            // A file the player put there, not one of ours to clean up.
            string parked = Path.Combine(instance.Mods, Platform.Server);
            Directory.CreateDirectory(parked);
            File.Move(platform, Path.Combine(parked, Path.GetFileName(platform)!), overwrite: true);
        }
        // An identical jar already in place is not rewritten; length is compared first so a
        // mismatch skips hashing.
        if (!Matches(client, bytes)) Json.WriteAtomically(client, bytes);
    }

    /// <summary>
    /// Sweep instance folders for build leftovers: old client jars and the <c>.previous</c>
    /// copies they were renamed aside to.
    /// </summary>
    /// <remarks>
    /// Files written in the last five minutes are left alone.
    /// </remarks>
    public static int CleanLeftovers(Instance instance)
    {
        int removed = 0;
        foreach (string folder in new[] { instance.Mods, instance.MidnightDir })
        {
            if (!Directory.Exists(folder)) continue;

            // The regex requires a digit right after the prefix, so only versioned copies and
            // their ".previous" copies match.
            foreach (string file in Directory.EnumerateFiles(folder, $"{Prefix}*")
                                             .Where(file => ClientFile.IsMatch(Path.GetFileName(file))))
            {
                // A file modified just now may still be in use.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < TimeSpan.FromMinutes(5)) continue;
                // A file that cannot be deleted is skipped and not counted; the return value
                // counts only actual deletions.
                try { File.Delete(file); removed++; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
        return removed;
    }

    /// <summary>
    /// The version the instance's client jar declares, or <c>null</c> if there is no client
    /// installed or it cannot be read.
    /// </summary>
    public static string? InstalledVersion(Instance instance)
    {
        string client = Path.Combine(instance.Mods, FileName);
        if (!File.Exists(client)) return null;
        try
        {
            using ZipArchive archive = ZipFile.OpenRead(client);
            ZipArchiveEntry? entry = archive.GetEntry("fabric.mod.json");
            if (entry is null) return null;
            using var reader = new StreamReader(entry.Open());
            // Any exception outside these three types still propagates to the caller.
            return JsonNode.Parse(reader.ReadToEnd())?["version"]?.GetValue<string>();
        }
        catch (Exception e) when (e is IOException or InvalidDataException or JsonException) { return null; }
    }

    /// <summary>The cached copy of a Fabric API build – under the game's own folder when the game is carried by another target, otherwise named for the pinned build.</summary>
    public string FabricApiCachePath(string game)
    {
        ClientTarget? target = TargetFor(game);
        // An unknown game falls through to the pinned default build name, the same name the
        // neutral target gets.
        return target is not null && target.Game != game
            ? Path.Combine(CacheRoot, game, "fabric-api.jar")
            : Path.Combine(CacheRoot, $"fabric-api-{target?.FabricApi ?? FabricApiVersion}.jar");
    }

    private const string Prefix = Platform.ClientPrefix;
    private static readonly Regex ClientFile = new($@"^{Prefix}\d.*\.jar(\.previous)?$");

    /// <summary>The shared cache of clients and Fabric API builds.</summary>
    private string CacheRoot => Path.Combine(paths.Meta, Platform.CacheFolder);

    /// <summary>The cache folder of a single game's client builds.</summary>
    private string Game(string game) => Path.Combine(CacheRoot, game);

    private async Task EnsureFabricApiAsync(Instance instance, CancellationToken ct)
    {
        ClientTarget? target = TargetFor(instance.GameVersion);
        // Null means the game is only bridged, so the first meta entry is taken instead of a
        // pinned build.
        string? pinned = target is null ? FabricApiVersion
                       : target.Game == instance.GameVersion ? target.FabricApi
                       : null;
        string cache = FabricApiCachePath(instance.GameVersion);
        // Once the cache file exists it is reused as it stands; nothing here checks it again.
        if (!File.Exists(cache))
        {
            // Fabric API's builds for this game, newest first, as its Modrinth project lists them.
            JsonNode versions = (await global::Midnight.Launcher.Net.Http.GetJsonAsync(
                $"{Content.Modrinth.Api}/project/fabric-api/version?loaders=%5B%22fabric%22%5D&game_versions=%5B%22{Uri.EscapeDataString(instance.GameVersion)}%22%5D",
                "Fabric API versions", ct))!;

            var entries = versions.AsArray().OfType<JsonObject>().ToList();
            JsonObject entry = (pinned is null ? entries.FirstOrDefault()
                                               : entries.FirstOrDefault(e => e["version_number"]?.GetValue<string>() == pinned))
                            ?? throw new LauncherException(
                                   $"Fabric API {pinned ?? $"for {instance.GameVersion}"} " +
                                   $"is not among Fabric API's published builds.");
            // The primary file is preferred; otherwise the first listed is taken, which throws
            // when the list is empty.
            JsonObject artifacts = entry["files"]!
                                         .AsArray().OfType<JsonObject>()
                                         .FirstOrDefault(a => a["primary"]?.GetValue<bool>() ?? false)
                                ?? entry["files"]!.AsArray().OfType<JsonObject>().First();

            Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
            await new Downloader().RunAsync(
            [
                new DownloadItem(
                    artifacts["url"]!.GetValue<string>(),
                    cache,
                    artifacts["size"]?.GetValue<long>() ?? 0,
                    Sha1: artifacts["hashes"]?["sha1"]?.GetValue<string>()),
            ], null, ct);
        }

        string expected = pinned is not null ? $"fabric-api-{pinned}.jar" : $"fabric-api-{instance.GameVersion}.jar";
        string installed = Path.Combine(instance.Mods, expected);
        // Every other Fabric API jar is removed so only one copy sits in the mods folder; the
        // comparison ignores case.
        foreach (string file in Directory.GetFiles(instance.Mods, "fabric-api-*.jar"))
            if (!Path.GetFileName(file).Equals(expected, StringComparison.OrdinalIgnoreCase)) File.Delete(file);
        // Files are compared only by length, so a different jar of the same size would be kept.
        if (!File.Exists(installed) || new FileInfo(installed).Length != new FileInfo(cache).Length)
            File.Copy(cache, installed, overwrite: true);
    }

    private static bool Matches(string path, byte[] expected) =>
        File.Exists(path)
     && new FileInfo(path).Length == expected.Length
     && SHA256.HashData(File.ReadAllBytes(path)).AsSpan().SequenceEqual(SHA256.HashData(expected));
}
