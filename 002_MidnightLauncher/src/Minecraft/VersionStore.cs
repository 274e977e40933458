/*
 * Loads the game version manifest, per-version game json files and mod loader metadata, keeping
 * them cached on disk under the launcher's paths or in memory for the life of the store.
 * GetManifestAsync feeds GetGameJsonAsync, which ResolveAsync combines with a Fabric, Quilt or
 * Forge-style loader json into a VersionInfo. GetLoaderBuildsAsync lists one kind's loader builds
 * newest first with exactly one marked stable, and MatchLoaderAsync resolves loosely written
 * loader versions against that list. Downloaded game and loader jsons are checked before being
 * written, so a failed check leaves nothing on disk.
 */
namespace Midnight.Launcher.Minecraft;


using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using global::Midnight.Launcher.Instances;
using global::Midnight.Launcher.Net;

/// <summary>
/// Mojang's version manifest, the per-version game json downloads and the mod loaders'
/// metadata, cached on disk or in memory.
/// </summary>
public sealed class VersionStore
{
    public const string ManifestUrl = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";
    public const string FabricMeta = "https://meta.fabricmc.net/v2";
    public const string QuiltMeta = "https://meta.quiltmc.org/v3";
    public const string ForgeFiles = "https://files.minecraftforge.net/net/minecraftforge/forge";
    public const string NeoForgeVersions =
        "https://maven.neoforged.net/api/maven/versions/releases/net/neoforged";

    /// <summary>
    /// Launcher directories; supplies the cache file location and the versions folder that every
    /// version json path is built under.
    /// </summary>
    private readonly MidnightPaths paths;
    /// <summary>
    /// Manifest parsed once and reused by later calls until a refresh is asked for; null until the
    /// first successful load.
    /// </summary>
    private List<GameVersionEntry>? manifest;
    /// <summary>
    /// In-memory cache of parsed loader index documents keyed by URL, shared by concurrent callers
    /// and so only touched under its own lock.
    /// </summary>
    private readonly Dictionary<string, JsonNode> parsed = new();

    public VersionStore(MidnightPaths paths) => this.paths = paths;

    /// <summary>
    /// Returns the memoized manifest unless refresh is set, otherwise downloads it or falls back to
    /// the cached file, then rebuilds the entry list.
    /// </summary>
    public async Task<IReadOnlyList<GameVersionEntry>> GetManifestAsync(CancellationToken ct, bool refresh = false)
    {
        if (manifest != null && !refresh)
            return manifest;
        var cache = Path.Combine(paths.Cache, ya.aeh.Ud());
        JsonNode? doc = null;
        // Downloads when the cache file is missing, older than one hour, or refresh is set; e.g. a
        // file written 30 minutes ago is reused, one written 90 minutes ago is refetched.
        if (!(File.Exists(cache) && DateTime.UtcNow - File.GetLastWriteTimeUtc(cache) < TimeSpan.FromHours(1)) | refresh)
        {
            try
            {
                // A LauncherException is swallowed only when a cache file exists, so an offline
                // start reuses the stale copy, while with no cache the error reaches the caller.
                var text = await Http.GetStringAsync(ya.aeh.UE(), ya.aeh.Ue(), ct, attempts: 3);
                doc = JsonNode.Parse(text);
                // Written after parsing succeeds, so text that is not valid json never replaces
                // the cached copy.
                Json.WriteAtomically(cache, text);
            }
            catch (LauncherException) when (File.Exists(cache))
            {
            }
        }
        // Reached both when the cache was fresh and when the download failed over an existing
        // cache file.
        if (doc == null)
            doc = JsonNode.Parse(File.ReadAllText(cache));
        // Non-object array items are skipped; a missing field in any object throws, so one bad
        // entry fails the whole load.
        manifest = doc![ya.aeh.BA()]!.AsArray().OfType<JsonObject>().Select(
            v => new GameVersionEntry(
                v[ya.aeh.I()]!.GetValue<string>(), v[ya.aeh.bq()]!.GetValue<string>(), v[ya.aeh.tQ()]!.GetValue<DateTime>(),
                v[ya.aeh.ab()]!.GetValue<string>(), v[ya.aeh.FI()]!.GetValue<string>())).ToList();
        return manifest;
    }

    /// <summary>
    /// Each version lives in a folder named by its id holding a file named by the same id plus a
    /// fixed suffix.
    /// </summary>
    public string VersionJsonPath(string id) => Path.Combine(paths.Versions, id, id + ya.aeh.bl());

    /// <summary>Get a version's game json: from its own folder while it still matches the
    /// manifest's hash, else freshly downloaded from Mojang and verified.</summary>
    public async Task<JsonObject> GetGameJsonAsync(string id, CancellationToken ct)
    {
        var path = VersionJsonPath(id);
        // A local copy is kept if it parses to an object and either is absent from the manifest or
        // its bytes hash to the manifest's SHA-1; otherwise the code falls through to a download.
        if (File.Exists(path))
        {
            try
            {
                if (JsonNode.Parse(File.ReadAllText(path)) is JsonObject onDisk)
                {
                    try
                    {
                        var entry = (await GetManifestAsync(ct)).FirstOrDefault(v => v.Id == id);
                        // Comparing lowercase hex on both sides keeps an uppercase manifest hash
                        // from forcing a redownload; a version unknown to the manifest is trusted
                        // as it stands.
                        if (entry == null || Sha1Hex(File.ReadAllBytes(path)) == entry.Sha1.ToLowerInvariant())
                            return onDisk;
                    }
                    catch (LauncherException)
                    {
                        // When the manifest cannot be fetched the parsed local copy is used
                        // unchecked.
                        return onDisk;
                    }
                }
            }
            catch (JsonException)
            {
            }
        }
        // Usually answered from the memoized list loaded just above; an id missing from the
        // manifest cannot be downloaded and throws.
        var manifest2 = await GetManifestAsync(ct);
        var fresh = manifest2.FirstOrDefault(v => v.Id == id)
            ?? throw new LauncherException(ya.aeh.tV() + id + ya.aeh.tv());
        var body = await Http.GetStringAsync(fresh.Url, ya.aeh.tV() + id, ct, attempts: 3);
        // The hash covers the UTF-8 bytes of the downloaded text, the same bytes the on-disk check
        // reads back later.
        if (Sha1Hex(System.Text.Encoding.UTF8.GetBytes(body)) != fresh.Sha1.ToLowerInvariant())
            throw new LauncherException(ya.aeh.tW() + id + ya.aeh.tw());
        // Only reached after the hash matches, so a bad download never overwrites the stored file.
        Json.WriteAtomically(path, body);
        return (JsonObject)JsonNode.Parse(body)!;
    }

    public async Task<IReadOnlyList<string>> GetFabricLoadersAsync(string gameVersion, CancellationToken ct)
    {
        var arr = (await Http.GetJsonAsync(ya.aeh.tu() + Uri.EscapeDataString(gameVersion), ya.aeh.tr(), ct)).AsArray();
        // Entries lacking the nested version value are dropped instead of failing.
        return arr.OfType<JsonObject>().Select(o => o[ya.aeh.Gs()]?[ya.aeh.eV()]?.GetValue<string>())
            .Where(v => v != null).Select(v => v!).ToList();
    }

    /// <summary>Every game version Fabric supports.</summary>
    public async Task<IReadOnlySet<string>> GetFabricGameVersionsAsync(CancellationToken ct)
    {
        // Collected into a set, so duplicate game versions in the response collapse to one.
        var versions = await Http.GetJsonAsync(ya.aeh.tR(), ya.aeh.tr(), ct);
        return versions.AsArray().OfType<JsonObject>()
            .Select(o => o[ya.aeh.eV()]!.GetValue<string>()).ToHashSet();
    }

    /// <summary>
    /// Also serves as the id the meta response must carry and as the folder name under the versions
    /// directory.
    /// </summary>
    public static string FabricId(string gameVersion, string loader) => ya.aeh.Gc() + loader + ya.aeh.fb() + gameVersion;

    /// <summary>A fabric instance's game json: cached on disk, else fetched from the meta
    /// service and checked to be for this loader and game version.</summary>
    public async Task<JsonObject> GetFabricJsonAsync(string gameVersion, string loader, CancellationToken ct)
    {
        var id = FabricId(gameVersion, loader);
        var path = VersionJsonPath(id);
        // A cached file is returned as is, with no hash or id check.
        if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject cached)
            return cached;

        var meta = await Http.GetStringAsync(
            $"{ya.aeh.tS()}{ya.aeh.ts()}{Uri.EscapeDataString(gameVersion)}{ya.aeh.FS()}{Uri.EscapeDataString(loader)}{ya.aeh.tT()}",
            ya.aeh.tt(), ct, attempts: 3);
        // The response must name this exact loader id and game version; any mismatch throws before
        // the file is written.
        if (JsonNode.Parse(meta) is not JsonObject json || json[ya.aeh.I()]?.GetValue<string>() != id
            || json[ya.aeh.jm()]?.GetValue<string>() != gameVersion)
            throw new LauncherException(ya.aeh.tU());
        Json.WriteAtomically(path, meta);
        return json;
    }

    /// <summary>
    /// Everything an instance needs to start, whatever its loader: the game json,
    /// merged with a Fabric or Quilt loader's json or a Forge/NeoForge install's.
    /// </summary>
    public Task<VersionInfo> ResolveAsync(Instances.Instance instance, CancellationToken ct) =>
        ResolveAsync(instance.GameVersion, instance.LoaderKind, instance.Loader, ct);

    /// <summary>Resolve a profile explicitly by its fields.</summary>
    public async Task<VersionInfo> ResolveAsync(string gameVersion, string kind, string? loader, CancellationToken ct)
    {
        // The base game json is needed in every case, as the whole result for vanilla and as the
        // parent for loader jsons.
        var gameJson = await GetGameJsonAsync(gameVersion, ct);
        // A null or empty loader means vanilla, whatever the kind says.
        if (string.IsNullOrEmpty(loader))
            return VersionInfo.FromJson(gameJson, null);
        switch (kind)
        {
            case var k when k == ya.aeh.fE():
                return VersionInfo.FromJson(await GetQuiltJsonAsync(gameVersion, loader, ct), gameJson);
            // Both installer-based kinds go through ForgeInstall, which also returns the installer
            // recorded on the result.
            case var k when k == ya.aeh.ez() || k == ya.aeh.fd():
            {
                var (forgeJson, installer) = await ForgeInstall.VersionJsonAsync(
                    paths, kind, gameVersion, loader, LoaderId(kind, gameVersion, loader), ct);
                var info = VersionInfo.FromJson(forgeJson, gameJson);
                info.Installer = installer;
                // The jar is named after the merged version's own id rather than the game version.
                info.JarId = info.Id;
                return info;
            }
            // Any kind not matched above is treated as Fabric.
            default:
                return VersionInfo.FromJson(await GetFabricJsonAsync(gameVersion, loader, ct), gameJson);
        }
    }

    /// <summary>An instance's loader as a version id, whatever its kind.</summary>
    public static string LoaderId(string kind, string gameVersion, string loader) => kind switch
    {
        var k when k == ya.aeh.fE() => QuiltId(gameVersion, loader),
        var k when k == ya.aeh.ez() => ya.aeh.GD() + loader,
        var k when k == ya.aeh.fd() => ya.aeh.Gd() + loader,
        _ => FabricId(gameVersion, loader),
    };

    /// <summary>True when the loader's version dir is present and a Forge/NeoForge
    /// install, being an installer, also finished its one-time processing.</summary>
    public bool LoaderInstalled(string kind, string gameVersion, string loader)
    {
        var id = LoaderId(kind, gameVersion, loader);
        // Installer-based kinds also need ForgeInstall.Finished; for the others the version json
        // existing is enough.
        return File.Exists(VersionJsonPath(id))
            && (!ModLoaders.UsesInstaller(kind) || ForgeInstall.Finished(paths, id));
    }

    /// <summary>
    /// Built like FabricId, with a different prefix.
    /// </summary>
    public static string QuiltId(string gameVersion, string loader) => ya.aeh.GE() + loader + ya.aeh.fb() + gameVersion;

    /// <summary>A quilt instance's game json, cached and verified like the fabric one.</summary>
    public async Task<JsonObject> GetQuiltJsonAsync(string gameVersion, string loader, CancellationToken ct)
    {
        var id = QuiltId(gameVersion, loader);
        var path = VersionJsonPath(id);
        // Same flow as GetFabricJsonAsync: an existing file is returned unchecked, a download must
        // match id and game version before it is stored.
        if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject cached)
            return cached;

        var meta = await Http.GetStringAsync(
            $"{ya.aeh.UF()}{ya.aeh.ts()}{Uri.EscapeDataString(gameVersion)}{ya.aeh.FS()}{Uri.EscapeDataString(loader)}{ya.aeh.tT()}",
            ya.aeh.Uf(), ct, attempts: 3);
        if (JsonNode.Parse(meta) is not JsonObject json || json[ya.aeh.I()]?.GetValue<string>() != id
            || json[ya.aeh.jm()]?.GetValue<string>() != gameVersion)
            throw new LauncherException(ya.aeh.UG());
        Json.WriteAtomically(path, meta);
        return json;
    }

    /// <summary>
    /// Builds (version, stable flag) pairs per kind, then marks exactly one build as the stable
    /// pick; unknown kinds give an empty list.
    /// </summary>
    public async Task<IReadOnlyList<LoaderBuild>> GetLoaderBuildsAsync(string kind, string gameVersion, CancellationToken ct)
    {
        List<(string, bool)> sorted;
        switch (kind)
        {
            case var k when k == ya.aeh.fD():
            {
                // Fabric's index is the set of game versions it supports...
                var versions = await GetJsonCachedAsync(ya.aeh.tR(), ya.aeh.tr(), ct);
                // The game version index is cached for the store's lifetime, but the per-version
                // loader list is fetched fresh every time.
                if (!versions.AsArray().Any(o => o?[ya.aeh.eV()]?.GetValue<string>() == gameVersion))
                    return Array.Empty<LoaderBuild>();
                // ...and the loaders for one version its build components.
                var loaders = await Http.GetJsonAsync(
                    ya.aeh.tu() + Uri.EscapeDataString(gameVersion), ya.aeh.tr(), ct);
                // Kept in the order the service returns; builds with a zero-length version are
                // dropped.
                sorted = loaders.AsArray().OfType<JsonObject>()
                    .Select(o => (o[ya.aeh.Gs()]?[ya.aeh.eV()]?.GetValue<string>() ?? ya.aeh.BK(),
                        o[ya.aeh.Gs()]?[ya.aeh.tq()]?.GetValue<bool>() ?? false))
                    .Where(b => b.Item1.Length > 0)
                    .ToList();
                break;
            }
            // Quilt mirrors fabric's index shape; its releases carry no stable flag, so "stable"
            // reads as beta-free (a "-beta" build is routinely the only build of a new game version).
            case var k when k == ya.aeh.fE():
            {
                var versions = await GetJsonCachedAsync(ya.aeh.tX(), ya.aeh.tx(), ct);
                if (!versions.AsArray().Any(o => o?[ya.aeh.eV()]?.GetValue<string>() == gameVersion))
                    return Array.Empty<LoaderBuild>();
                var loaders = await Http.GetJsonAsync(
                    ya.aeh.tY() + Uri.EscapeDataString(gameVersion), ya.aeh.tx(), ct);
                // Sorted newest first with ModLoaders.Compare; any hyphen marks a build unstable,
                // e.g. 0.27.0-beta.1 is flagged false.
                sorted = loaders.AsArray().OfType<JsonObject>()
                    .Select(o => o[ya.aeh.Gs()]?[ya.aeh.eV()]?.GetValue<string>() ?? ya.aeh.BK())
                    .Where(v => v.Length > 0)
                    .OrderByDescending(v => v, Comparer<string>.Create(ModLoaders.Compare))
                    .Select(v => (v, !v.Contains('-')))
                    .ToList();
                break;
            }
            case var k when k == ya.aeh.ez():
            {
                // Game versions comparing below a fixed minimum have no Forge builds listed.
                if (ModLoaders.Compare(gameVersion, ya.aeh.ty()) < 0)
                    return Array.Empty<LoaderBuild>();
                var index = await GetJsonCachedAsync(ya.aeh.tZ(), ya.aeh.tz(), ct);
                var promos = (await GetJsonCachedAsync(ya.aeh.UA(), ya.aeh.tz(), ct))[ya.aeh.Ua()];
                // Two promotion keys are tried in order; if neither exists no build is flagged and
                // the fallback below picks the first.
                var recommended = promos?[gameVersion + ya.aeh.UB()]?.GetValue<string>()
                    ?? promos?[gameVersion + ya.aeh.Ub()]?.GetValue<string>();
                // A game version missing from the index yields an empty array and so an empty
                // result.
                var all = index[gameVersion] as JsonArray ?? new JsonArray();
                // The index order is reversed so its last entries come first.
                sorted = all.Select(v => v!.GetValue<string>()).Reverse()
                    .Select(v => (v, recommended != null && ModLoaders.Short(kind, gameVersion, v) == recommended))
                    .ToList();
                break;
            }
            case var k when k == ya.aeh.fd():
            {
                IEnumerable<string> candidates;
                // One particular game version is served from a separate list and matched by
                // prefix; all others are matched through ModLoaders.NeoForgeGame.
                if (gameVersion == ya.aeh.qT())
                {
                    var versions = await GetJsonCachedAsync(ya.aeh.UC(), ya.aeh.Uc(), ct);
                    candidates = versions[ya.aeh.BA()]!.AsArray().Select(v => v!.GetValue<string>())
                        .Where(v => v.StartsWith(ya.aeh.FA(), StringComparison.Ordinal));
                }
                else
                {
                    var versions = await GetJsonCachedAsync(ya.aeh.UD(), ya.aeh.Uc(), ct);
                    candidates = versions[ya.aeh.BA()]!.AsArray().Select(v => v!.GetValue<string>())
                        .Where(v => ModLoaders.NeoForgeGame(v) == gameVersion);
                }
                // Ordered by the short form of each version, newest first; builds ending in a
                // given suffix are flagged unstable.
                sorted = candidates
                    .OrderByDescending(v => ModLoaders.Short(kind, gameVersion, v), Comparer<string>.Create(ModLoaders.Compare))
                    .Select(v => (v, !v.EndsWith(ya.aeh.fH(), StringComparison.Ordinal))).ToList();
                break;
            }
            default:
                return Array.Empty<LoaderBuild>();
        }
        // FindIndex gives -1 when nothing is flagged, clamped to 0; e.g. flags [false, true, true]
        // mark only index 1, all false marks index 0, and an empty list stays empty.
        var stable = Math.Max(0, sorted.FindIndex(b => b.Item2));
        return sorted.Select((b, i) => new LoaderBuild(b.Item1, i == stable)).ToList();
    }

    /// <summary>A loader version written loosely resolves to the full version through the
    /// loader's known builds. When a Fabric or Quilt lookup fails, the text is kept as
    /// written.</summary>
    public async Task<string> MatchLoaderAsync(string kind, string gameVersion, string version, CancellationToken ct)
    {
        try
        {
            // Resolution itself is left to ModLoaders.Match over the listed builds.
            return ModLoaders.Match(kind, gameVersion, version, await GetLoaderBuildsAsync(kind, gameVersion, ct));
        }
        catch (LauncherException) when ((kind == ya.aeh.fD() || kind == ya.aeh.fE()) && !string.IsNullOrEmpty(version))
        {
            // Only Fabric and Quilt with a non-empty version keep the text on a lookup failure;
            // other kinds or an empty version let the exception propagate.
            return version;
        }
    }

    /// <summary>
    /// The lock is released across the await, so two callers missing together may both download;
    /// the later write wins.
    /// </summary>
    private async Task<JsonNode> GetJsonCachedAsync(string url, string what, CancellationToken ct)
    {
        lock (parsed)
        {
            if (parsed.TryGetValue(url, out var hit))
                return hit;
        }
        // A failed request throws before storing, so errors are never cached and the next call
        // retries.
        var node = await Http.GetJsonAsync(url, what, ct);
        lock (parsed)
        {
            parsed[url] = node;
        }
        return node;
    }

    /// <summary>
    /// Forty lowercase hex characters, the form both hash comparisons above expect.
    /// </summary>
    private static string Sha1Hex(byte[] data) =>
        Convert.ToHexString(SHA1.HashData(data)).ToLowerInvariant();
}
