using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Midnight.Launcher.Content;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Minecraft;

namespace Midnight.Launcher.Hosting;

// A shared world carries the host's mod list. What a world needs has to be on disk
// before it starts.
public static class SharedWorldSetup
{
    public sealed record Mod(
        string Id, string Name, string Version, string File, string Sha1,
        long Size, bool OnModrinth = true);

    // The world exactly as the host had it: its Minecraft, its loader, its mods.
    public sealed record World(
        string Name, string Address, bool Online,
        string OwnerUuid, string OwnerName, string WorldName,
        string Version, string? LoaderVersion, IReadOnlyList<Mod> Mods);

    // What `missing` is for: some mods aren't on Modrinth, and a world that needs one of
    // them can't be set up, only joined and watched fail.
    public sealed record Result(Instance Instance, IReadOnlyList<Mod> Missing);

    public const string ListFile = ".midnight-shared-world.json";

    private static readonly HttpClient Http = global::Midnight.Launcher.Net.Http.Client;

    public static World Read(JsonObject o)
    {
        var host = o["host"] as JsonObject;
        var mods = new List<Mod>();
        var list = o["mods"] as JsonArray ?? new JsonArray();
        foreach (JsonNode? item in list)
        {
            if (item is not JsonObject jo) continue;
            // Mods with a hash that isn't 40 characters or a file that isn't a .jar are dropped
            // here, so they are neither downloaded nor reported as missing.
            string sha1 = jo["sha1"]?.GetValue<string>() ?? "";
            // Only the file name is kept, so a path in the listing can't place a jar outside
            // mods/.
            string file = Path.GetFileName(jo["jar"]?.GetValue<string>() ?? "");
            if (sha1.Length != 40 || file.Length == 0
                || !file.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)) continue;
            mods.Add(new(
                jo["id"]?.GetValue<string>() ?? "",
                jo["name"]?.GetValue<string>() ?? "",
                jo["version"]?.GetValue<string>() ?? "",
                file, sha1.ToLowerInvariant(), jo["size"]?.GetValue<long>() ?? 0,
                jo["modrinth"]?.GetValue<bool>() ?? true));
        }
        string? loader = o["loader_version"]?.GetValue<string>();
        // A world that doesn't say whether it's online reads as offline.
        return new(
            o["name"]?.GetValue<string>() ?? "",
            o["address"]?.GetValue<string>() ?? "",
            o["online"]?.GetValue<bool>() ?? false,
            host?["uuid"]?.GetValue<string>() ?? "",
            host?["name"]?.GetValue<string>() ?? "Player",
            o["world_name"]?.GetValue<string>() ?? "",
            o["version"]?.GetValue<string>() ?? "",
            string.IsNullOrWhiteSpace(loader) ? null : loader, mods);
    }

    // Desktop's naming: the owner's name in the possessive, then "World".
    public static string InstanceName(string owner) =>
        owner.EndsWith('s') ? owner + "' World" : owner + "'s World";

    // The world's instance, on the right version. Kept rather than made new each time: its
    // saves travel with it, so joining twice doesn't leave two copies to choose between.
    public static Instance InstanceFor(InstanceManager instances, World world)
    {
        // A host with an empty uuid never matches, so such worlds always get a fresh instance.
        Instance? i = instances.List().FirstOrDefault(x => x.SharedWorldHost == world.OwnerUuid
            && world.OwnerUuid.Length > 0);
        i ??= instances.Create(InstanceName(world.OwnerName), world.Version,
            world.LoaderVersion, true, "shared-world", null);
        i.SharedWorldHost = world.OwnerUuid;
        i.GameVersion = world.Version;
        // A world without a loader leaves the instance's existing loader as it was.
        if (world.LoaderVersion != null) i.Loader = world.LoaderVersion;
        instances.Save(i);
        return i;
    }

    // Gets the world's mods installed into its instance. `mine` is the host's own instance,
    // where what's already there stays; for somebody else's world, jars an earlier join put
    // there that this world no longer needs are taken out.
    public static async Task<Result> PrepareAsync(InstanceManager instances, Instance instance,
        World world, bool mine, IProgress<Step>? progress, CancellationToken ct)
    {
        // The loader itself is installed by the launch that follows (LauncherCore.PlayAsync).
        string modsDir = Path.Combine(instance.GameDir, "mods");
        Directory.CreateDirectory(modsDir);
        string listPath = Path.Combine(instance.GameDir, ListFile);
        // Case-insensitive so that a jar listed as Foo.jar protects an earlier foo.jar from
        // removal.
        HashSet<string> needed = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> installed = new(StringComparer.OrdinalIgnoreCase);
        List<Mod> add = [];
        List<Mod> missing = [];
        foreach (Mod m in world.Mods)
        {
            needed.Add(m.File);
            string target = Path.Combine(modsDir, m.File);
            // A jar already present with the expected hash is kept, so a second join downloads
            // only what changed or was never fetched.
            if (File.Exists(target) && Sha1Of(target) == m.Sha1) continue;
            if (!m.OnModrinth)
            {
                missing.Add(m); // nothing to fetch
                continue;
            }
            add.Add(m);
        }

        // The list only ever names files this code put there, so jars the player added by hand are
        // never deleted. Names still needed stay listed, in the host's own instance too.
        if (File.Exists(listPath))
        {
            JsonArray? earlier = null;
            // An unreadable list is ignored rather than failing the join; nothing is removed in
            // that case.
            try { earlier = JsonNode.Parse(File.ReadAllText(listPath)) as JsonArray; }
            catch (JsonException) { }
            if (earlier != null)
            {
                foreach (JsonNode? n in earlier)
                {
                    string name = n is JsonValue v && v.TryGetValue(out string? s)
                        ? Path.GetFileName(s) : "";
                    // Names still needed stay listed even if their hash was wrong, since they are
                    // about to be replaced.
                    if (name.Length == 0) continue;
                    if (needed.Contains(name))
                    {
                        installed.Add(name);
                        continue;
                    }
                    string old = Path.Combine(modsDir, name);
                    if (!mine && File.Exists(old)) File.Delete(old);
                }
            }
        }

        if (add.Count > 0)
        {
            // The mods are named by sha1, so each file is found by its hash, not its name.
            Dictionary<string, ModrinthVersion> versions = await Modrinth.IdentifyAsync(
                [.. add.Select(m => m.Sha1)], ct).ConfigureAwait(false);
            int done = 0;
            foreach (Mod m in add)
            {
                // The version may hold several files; only the one whose sha1 matches the listing
                // is the jar the host had.
                ModrinthFile? file = versions.TryGetValue(m.Sha1, out ModrinthVersion? version)
                    ? version.Files.FirstOrDefault(f => f.Hashes.TryGetValue("sha1", out string? h)
                        && h.Equals(m.Sha1, StringComparison.OrdinalIgnoreCase))
                    : null;
                // The fraction is reported before the download, so a run of 4 mods shows 0, 0.25,
                // 0.5 and 0.75 and never reaches 1.
                progress?.Report(new Step(
                    $"Downloading {world.OwnerName}'s mods ({done + 1}/{add.Count})",
                    (double)done / add.Count));
                done++;
                if (file == null)
                {
                    missing.Add(m);
                    continue;
                }
                string target = Path.Combine(modsDir, m.File);
                // Downloads go to a .part file first, so a cancelled or failed transfer never
                // leaves a half-written jar under its real name.
                string part = target + ".part";
                using (HttpResponseMessage response = await Http.GetAsync(file.Url,
                    HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        missing.Add(m);
                        continue;
                    }
                    await using (FileStream fs = File.Create(part))
                        await response.Content.CopyToAsync(fs, ct).ConfigureAwait(false);
                }
                // A file that doesn't hash to the listed sha1 is discarded and counted as missing
                // rather than installed.
                if (Sha1Of(part) != m.Sha1)
                {
                    File.Delete(part);
                    missing.Add(m);
                    continue;
                }
                // Overwrite replaces a stale jar of the same name that failed the hash check
                // earlier.
                File.Move(part, target, overwrite: true);
                installed.Add(m.File);
            }
        }

        // Written after every mod is handled, so a cancelled run keeps the previous list and its
        // removals still apply next time.
        var list = new JsonArray(installed.Select(s => (JsonNode?)s).ToArray());
        await File.WriteAllTextAsync(listPath, list.ToJsonString(), ct).ConfigureAwait(false);
        return new Result(instance, missing);
    }

    private static string Sha1Of(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(SHA1.HashData(stream)).ToLowerInvariant();
    }
}
