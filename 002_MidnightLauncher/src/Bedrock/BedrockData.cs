using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Midnight.Launcher;

namespace Midnight.Bedrock;

public enum PackKind { Resource, Behavior, World }

/// <summary>A resource or behaviour pack (named by its manifest.json) or a world (a folder with a level.dat).</summary>
public sealed record BedrockPack(PackKind Kind, string Id, string Name, int[] Version, string Folder)
{
    private static readonly JsonDocumentOptions Lenient = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// <summary>The pack in this folder; null when it is none the game takes.</summary>
    internal static BedrockPack? Read(string folder)
    {
        try
        {
            if (File.Exists(Path.Combine(folder, "level.dat")))
            {
                var id = Path.GetFileName(folder);
                var name = Path.Combine(folder, "levelname.txt");
                return new(PackKind.World, id, File.Exists(name) ? File.ReadAllText(name).Trim() : id, [], folder);
            }
            var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json")), null, Lenient);
            var header = manifest?["header"];
            // A resource pack's module is "resources"; a behaviour pack's "data", or "script" when it only runs scripts.
            PackKind? kind = manifest?["modules"]?[0]?["type"]?.GetValue<string>() switch
            {
                "resources" => PackKind.Resource,
                "data" or "script" => PackKind.Behavior,
                _ => null,
            };
            if (kind is null || !Guid.TryParse(header?["uuid"]?.GetValue<string>(), out var uuid)) return null;
            int[] version = header?["version"] is JsonArray parts ? [.. parts.Select(part => part?.GetValue<int>() ?? 0)] : [];
            return new(kind.Value, uuid.ToString(), header?["name"]?.GetValue<string>() ?? uuid.ToString(), version, folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }
}

/// <summary>
/// The game's data on this PC: Users\Shared\games\com.mojang holds the packs every account shares, and each account has
/// its own profile root Users\&lt;xuid&gt;\games\com.mojang with its worlds and options.
/// </summary>
public sealed class BedrockData(string root)
{
    public sealed record ImportResult(List<BedrockPack> Added, List<string> Skipped);

    private sealed record GlobalPack([property: JsonPropertyName("pack_id")] string Id, [property: JsonPropertyName("version")] int[] Version);

    /// <summary>The game's data folder, or null when Bedrock has none here (not installed, or not Windows).</summary>
    public static BedrockData? OnThisPc()
    {
        var root = Outside.Data ?? (OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Minecraft Bedrock") : null);
        return root is not null && Directory.Exists(root) ? new(root) : null;
    }

    private string Users => Path.Combine(root, "Users");

    private static string Games(string user) => Path.Combine(user, "games", "com.mojang");

    public string PackRoot => Games(Path.Combine(Users, "Shared"));

    public IReadOnlyList<string> ProfileRoots => Directory.Exists(Users)
        ? [.. Directory.GetDirectories(Users).Where(user => Path.GetFileName(user) != "Shared").Select(Games).Where(Directory.Exists).Order()]
        : [];

    private static string Folder(PackKind kind) => kind == PackKind.Resource ? "resource_packs" : "behavior_packs";

    /// <summary>The resource and behaviour packs installed for every account.</summary>
    public IEnumerable<BedrockPack> Packs() =>
        from kind in new[] { PackKind.Resource, PackKind.Behavior }
        let folder = Path.Combine(PackRoot, Folder(kind))
        where Directory.Exists(folder)
        from dir in Directory.GetDirectories(folder)
        let pack = BedrockPack.Read(dir)
        where pack?.Kind == kind
        select pack!;

    /// <summary>
    /// Unpacks .mcpack, .mcaddon and .mcworld files (zip archives) the way the game imports them: packs into the shared
    /// pack folders (replacing the same pack), worlds into the profile given. A file that yields nothing is skipped,
    /// as is a world when no profile is given.
    /// </summary>
    public ImportResult Import(IEnumerable<string> files, string? profile)
    {
        ImportResult result = new([], []);
        foreach (var file in files)
        {
            var added = new List<BedrockPack>();
            try { Unpack(file, profile, added); }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) { }
            if (added.Count == 0) result.Skipped.Add(Path.GetFileName(file));
            result.Added.AddRange(added);
        }
        return result;
    }

    private void Unpack(string archive, string? profile, List<BedrockPack> added)
    {
        // Unpacked beside the game's folders first, so each pack then moves into place on the same drive.
        var temp = Path.Combine(root, ".import-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            ZipFile.ExtractToDirectory(archive, temp);
            var inner = Directory.GetFiles(temp, "*.mc*", SearchOption.AllDirectories)
                .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".mcpack" or ".mcaddon" or ".mcworld").ToList();
            foreach (var folder in Roots(temp))
                if (Place(folder, profile) is { } pack) added.Add(pack);
            // An .mcaddon may hold packs as archives of their own.
            foreach (var file in inner.Where(File.Exists)) Unpack(file, profile, added);
        }
        finally
        {
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
        }
    }

    /// <summary>The outermost folders holding a manifest.json or level.dat: the packs within a world stay with it.</summary>
    private static IEnumerable<string> Roots(string dir) =>
        File.Exists(Path.Combine(dir, "manifest.json")) || File.Exists(Path.Combine(dir, "level.dat"))
            ? [dir] : Directory.GetDirectories(dir).SelectMany(Roots).ToList();

    private BedrockPack? Place(string folder, string? profile)
    {
        if (BedrockPack.Read(folder) is not { } pack) return null;
        var target = pack.Kind == PackKind.World
            ? profile is null ? null : Path.Combine(profile, "minecraftWorlds", Guid.NewGuid().ToString("N")[..12])
            : Path.Combine(PackRoot, Folder(pack.Kind), pack.Id);
        if (target is null) return null;
        if (Directory.Exists(target)) Directory.Delete(target, true);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        Directory.Move(folder, target);
        return BedrockPack.Read(target);
    }

    private static string GlobalFile(string profile) => Path.Combine(profile, "minecraftpe", "global_resource_packs.json");

    /// <summary>The ids of the resource packs the game applies everywhere, as the first profile that has any lists them.</summary>
    internal List<string> GlobalPacks() =>
        ProfileRoots.Select(profile => Json.Read<List<GlobalPack>>(GlobalFile(profile))?.Select(p => p.Id).ToList() ?? [])
            .FirstOrDefault(ids => ids.Count > 0) ?? [];

    /// <summary>Makes these installed resource packs, in this order, the ones applied everywhere in every profile.</summary>
    internal void SetGlobalPacks(IEnumerable<string> ids)
    {
        var installed = Packs().Where(p => p.Kind == PackKind.Resource).DistinctBy(p => p.Id).ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
        List<GlobalPack> list = [.. ids.Where(installed.ContainsKey).Select(id => new GlobalPack(installed[id].Id, installed[id].Version))];
        foreach (var profile in ProfileRoots) Json.Write(GlobalFile(profile), list);
    }
}
