using System.Globalization;
using System.IO.Compression;

namespace Midnight.Launcher.Accounts;

// Which of the game's default skins a UUID shows when it has no skin of its own: the two
// halves of the UUID are folded together and taken modulo the eighteen wide and slim variants.
public static class DefaultSkins
{
    private static readonly string[] classic = [ "alex", "ari", "efe", "kai", "makena", "noor", "steve", "sunny", "zuri" ];

    public static string? FileFor(string uuid)
    {
        var hex = uuid.Replace("-", "");
        // A wrong length or any non-hex character gives null rather than a skin.
        if (hex.Length != 32 || !ulong.TryParse(hex[..16], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var hi) || !ulong.TryParse(hex[16..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var lo))
            return null;

        // Folds 128 bits to 64, then the next line folds 64 to 32: the high and low words of hi ^
        // lo are XORed.
        var mixed = (long)(hi ^ lo);
        // C# % keeps the sign of a negative left side, so adding 18 and taking % 18 again keeps
        // the index in 0..17. For example, -5 % 18 is -5, which becomes 13.
        var index = (((int)(mixed >> 32) ^ (int)mixed) % 18 + 18) % 18;
        // Indexes 0–8 are the slim variants and 9–17 the wide ones, with the same name order in
        // each half.
        return $"assets/minecraft/textures/entity/player/{(index < 9 ? "slim" : "wide")}/{classic[index % 9]}.png";
    }

    // Reads the skin out of the most recently changed version jar in the library that
    // carries it.
    public static byte[]? Read(MidnightPaths paths, string uuid)
    {
        var entry = FileFor(uuid);
        if (entry == null || !Directory.Exists(paths.Versions))
            return null;

        // The newest directory is tried first. A directory without a jar of its own name is
        // skipped.
        foreach (var dir in new DirectoryInfo(paths.Versions).EnumerateDirectories().OrderByDescending(d => d.LastWriteTimeUtc))
        {
            var jar = Path.Combine(dir.FullName, dir.Name + ".jar");
            if (!File.Exists(jar))
                continue;
            try
            {
                using var zip = ZipFile.OpenRead(jar);
                if (zip.GetEntry(entry) is { } e)
                {
                    using var s = e.Open();
                    using var m = new MemoryStream();
                    s.CopyTo(m);
                    return m.ToArray();
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                // One unreadable jar (a 0-byte download, say) must not stop the rest.
            }
        }
        return null;
    }
}
