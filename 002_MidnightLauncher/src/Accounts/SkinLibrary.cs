using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Midnight.Launcher.Crypto;

namespace Midnight.Launcher.Accounts;

/// <summary>One skin kept on this machine: the texture in `skins/{Id}.png`, the rest in the
/// index. Hash is the texture's SHA-256.</summary>
public sealed class SavedSkin
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Slim { get; set; }
    public string Hash { get; set; } = "";
    public DateTime AddedAt { get; set; }
}

/// <summary>The skins kept on this machine, per launcher profile: a folder of PNGs beside an
/// index.</summary>
public sealed class SkinLibrary
{
    /// <summary>The most a skin file may be: the texture itself is 64x64, so this is generous.</summary>
    public const int MaxBytes = 1 << 20;

    private string Dir;
    public const string KeptName = "My Skin";
    private readonly object Sync = new();

    public SkinLibrary(MidnightPaths paths) => Dir = Path.Combine(paths.Root, "skins");

    private string IndexPath => Path.Combine(Dir, "index.json");
    private string PngPath(string id) => Path.Combine(Dir, $"{id}.png");

    public List<SavedSkin> List()
    {
        lock (Sync)
        {
            var skins = Json.Read<List<SavedSkin>>(IndexPath) ?? [];
            var changed = false;
            // Names made only of lowercase hex words, one to three of them, are replaced by free
            // "Skin", "Skin_2"... names, oldest first, so the earliest skin gets the plain name.
            foreach (var s in skins.Where(s => BareName.IsMatch(s.Name)).OrderBy(s => s.AddedAt))
            {
                s.Name = FreeName(skins, "Skin");
                changed = true;
            }
            // The index is rewritten only when a name changed, so a plain listing leaves the file
            // untouched.
            if (changed) Json.Write(IndexPath, skins);
            // Entries whose PNG is gone stay in the index but are hidden, newest first.
            return skins.Where(PngExists).OrderByDescending(s => s.AddedAt).ToList();
        }
    }

    /// <summary>A name no skin here wears: `name`, else `name_2`, `name_3`...</summary>
    public string FreeName(string name) { lock (Sync) return FreeName(Json.Read<List<SavedSkin>>(IndexPath) ?? [], name); }

    private static string FreeName(List<SavedSkin> skins, string name)
    {
        // Names compare case-insensitively, so "skin" and "Skin" count as taken by each other.
        var taken = skins.Select(s => s.Name).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(name)) return name;
        // Always ends, since the taken set is finite; with "Skin" and "Skin_2" taken this returns
        // "Skin_3".
        for (var i = 2; ; i++)
            if (!taken.Contains($"{name}_{i}")) return $"{name}_{i}";
    }

    /// <summary>The stored PNG itself, null when the index names a file that is gone.</summary>
    public byte[]? Png(SavedSkin skin)
    {
        var file = PngPath(skin.Id);
        return File.Exists(file) ? File.ReadAllBytes(file) : null;
    }

    /// <summary>
    /// Lowercase hex of the SHA-256, 64 characters; stored in SavedSkin.Hash and compared by exact
    /// string match.
    /// </summary>
    public static string Hash(byte[] png) => Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant();

    /// <summary>The skin already kept under this texture, or null.</summary>
    public SavedSkin? Find(byte[] png)
    {
        var hash = Hash(png);
        return List().FirstOrDefault(s => s.Hash == hash);
    }

    /// <summary>Kept under `name`, replacing the skin already kept under the same texture.</summary>
    public SavedSkin Add(string name, byte[] png, bool slim)
    {
        // Validated before taking the lock, so a bad file never touches the folder or the index.
        if (Check(png) is { } error) throw new LauncherException(error);
        lock (Sync)
        {
            Directory.CreateDirectory(Dir);
            var skins = Json.Read<List<SavedSkin>>(IndexPath) ?? [];
            var hash = Hash(png);
            // A match only counts when its PNG is still on disk; an entry whose file is gone gets
            // a fresh skin instead.
            var kept = skins.FirstOrDefault(s => s.Hash == hash && File.Exists(PngPath(s.Id)));
            name = Tidy(name);
            if (kept is not null)
            {
                // The same skin again: the newest telling of it wins.
                kept.Name = name;
                kept.Slim = slim;
                Json.Write(IndexPath, skins);
                return kept;
            }

            // Six random bytes give a 12-character hex id that also names the PNG file.
            var skin = new SavedSkin
            {
                Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant(),
                Name = name, Slim = slim, Hash = hash, AddedAt = DateTime.UtcNow,
            };
            // The PNG is written before the index names it, so the index never points at a file
            // not yet written.
            Json.WriteAtomically(PngPath(skin.Id), png);
            skins.Add(skin);
            Json.Write(IndexPath, skins);
            return skin;
        }
    }

    public void Rename(string id, string name)
    {
        lock (Sync)
        {
            var skins = Json.Read<List<SavedSkin>>(IndexPath) ?? [];
            if (skins.FirstOrDefault(s => s.Id == id) is not { } skin) return;
            skin.Name = Tidy(name);
            Json.Write(IndexPath, skins);
        }
    }

    public void Remove(string id)
    {
        lock (Sync)
        {
            var skins = Json.Read<List<SavedSkin>>(IndexPath) ?? [];
            skins.RemoveAll(s => s.Id == id);
            Json.Write(IndexPath, skins);
            // The index entry is removed first; a file that cannot be deleted is left behind and
            // never listed again.
            try { File.Delete(PngPath(id)); } catch (IOException) { }
        }
    }

    // A name as this library keeps it: never blank, at most 32 characters.
    private static string Tidy(string? name)
    {
        var n = (name ?? "").Trim();
        // Blank or null becomes "My Skin"; longer names are cut to their first 32 characters.
        return (n.Length == 0 ? "My Skin" : n)[..Math.Min(32, (n.Length == 0 ? "My Skin" : n).Length)];
    }

    /// <summary>What is wrong with a file being kept as a skin, or null when nothing is:
    /// a PNG of at most MaxBytes, 64 wide and 64 or 32 high.</summary>
    public static string? Check(byte[] png)
    {
        if (png.Length > MaxBytes) return Text.Skins.TooLarge;
        // Needs 24 bytes to reach the width and height; the first four bytes are checked against
        // the PNG signature.
        if (png.Length < 24 || png[0] != 0x89 || png[1] != 0x50 || png[2] != 0x4E || png[3] != 0x47)
            return Text.Skins.NotPng;
        // Reads a big-endian 32-bit integer; offsets 16 and 20 are the IHDR width and height
        // fields.
        int u32(int o) => (png[o] << 24) | (png[o + 1] << 16) | (png[o + 2] << 8) | png[o + 3];
        var w = u32(16); var h = u32(20);
        return w == 64 && (h == 64 || h == 32) ? null : string.Format(Text.Skins.NotTexture, w, h);
    }

    private static readonly Regex BareName = new("^[0-9a-f]+(?: [0-9a-f]+){0,2}$");
    private bool PngExists(SavedSkin skin) => File.Exists(PngPath(skin.Id));

    /// <summary>What a player name resolves to: the profile's own spelling of the name, its id,
    /// the texture's URL and whether the skin is slim. Null when the name is not a valid player
    /// name, there is no such player, or the lookup failed.</summary>
    public static async Task<(string name, string id, string url, bool slim)?> FindPlayerAsync(string name, CancellationToken ct)
    {
        name = name.Trim();
        // Only 1 to 16 ASCII letters, digits or underscores are looked up; anything else returns
        // null without a request.
        if (name is not { Length: >= 1 and <= 16 }
            || name.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_'))
            return null;
        JsonNode? profile;
        try { profile = await global::Midnight.Launcher.Net.Http.GetJsonAsync(LauncherApi.SkinServer + Uri.EscapeDataString(name), "player lookup", ct); }
        catch (LauncherException) { return null; } // no such player, or the lookup failed
        if (profile?["id"]?.GetValue<string>() is not { } id) return null;
        var (url, slim, version) = await Skins.LookupAsync(id, ct);
        // The service's spelling of the name is preferred, falling back to the trimmed input.
        return (profile?["name"]?.GetValue<string>() ?? name, id, url, slim);
    }
}
