using System.IO;
using System.IO.Compression;
using System.Linq;

namespace MidnightLauncher.Ui;

/// <summary>
/// Vanilla textures, read from the client jar of a game version installed under the launcher's versions folder, the
/// most recently changed version first; null when no installed jar holds the file.
/// </summary>
public static class GamePictures
{
    static readonly Dictionary<string, byte[]> Found = [];

    /// <summary>The kind's vanilla texture: the elytra, or the shield without a pattern; null for a cape, which has none.</summary>
    public static byte[]? Read(PaintKind kind) => kind switch
    {
        PaintKind.Elytra => ReadAny("assets/minecraft/textures/entity/elytra.png"),
        PaintKind.Shield => ReadAny("assets/minecraft/textures/entity/shield_base_nopattern.png"),
        _ => null,
    };

    /// <summary>The file at that path inside the jar; a miss is not kept, so a version installed later is found.</summary>
    public static byte[]? ReadAny(string assetPath)
    {
        lock (Found)
            if (Found.TryGetValue(assetPath, out var hit)) return hit;
        if (!Directory.Exists(App.Paths.Versions)) return null;
        foreach (var folder in new DirectoryInfo(App.Paths.Versions).EnumerateDirectories().OrderByDescending(d => d.LastWriteTimeUtc))
        {
            var jar = Path.Combine(folder.FullName, folder.Name + ".jar");
            try
            {
                if (!File.Exists(jar)) continue;
                using var zip = ZipFile.OpenRead(jar);
                if (zip.GetEntry(assetPath) is not { } entry) continue;
                using var stream = entry.Open();
                using var bytes = new MemoryStream();
                stream.CopyTo(bytes);
                lock (Found) return Found[assetPath] = bytes.ToArray();
            }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) { }
        }
        return null;
    }
}
