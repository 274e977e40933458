using System.IO.Compression;

namespace Midnight.Launcher.Content;

public static partial class JarInfo
{
    /// <summary>
    /// What a jar says about itself, from whichever loader's or platform's metadata it holds, with its icon copied
    /// into <paramref name="iconCache"/>. Null when the jar holds no metadata or cannot be read. Remembered per
    /// path, size and write time.
    /// </summary>
    public static Details? Read(string jar, string iconCache)
    {
        var file = new FileInfo(jar);
        if (!file.Exists) return null;
        var key = $"{jar}|{file.Length}|{file.LastWriteTimeUtc.Ticks}";
        lock (Cache)
            if (Cache.TryGetValue(key, out var known)) return known;

        Details? details = null;
        try
        {
            using var zip = ZipFile.OpenRead(jar);
            details = (zip.GetEntry(Mods.FabricInfoFile) is not null ? FromFabric(zip, Mods.FabricInfoFile) : null)
                      ?? (zip.GetEntry(Mods.QuiltInfoFile) is not null ? FromQuilt(zip) : null)
                      ?? FromToml(zip, Mods.NeoForgeInfoFile)
                      ?? FromToml(zip, Mods.ForgeInfoFile)
                      ?? FromCauldron(zip, Mods.PaperPluginInfoFile)
                      ?? FromCauldron(zip, Mods.PluginInfoFile);
            if (details is not null)
                details = details with { IconFile = Extracted(zip, details.IconFile, jar, iconCache) };
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            details = null;
        }
        lock (Cache) Cache[key] = details;
        return details;
    }
}
