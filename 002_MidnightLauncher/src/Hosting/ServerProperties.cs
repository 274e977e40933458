/*
 * Reads, edits and rewrites a server.properties file held as its raw lines, so untouched lines,
 * comments and order are written back as they were read. Read loads the lines, or starts empty
 * when there is no file. The getters and Set find a key's line by the text before its first '='.
 * Save writes the list back, creating the folder first.
 */
namespace Midnight.Launcher.Hosting;

/// <summary>A server.properties file: key=value lines, comments and order kept as they were.</summary>
public sealed class ServerProperties
{
    private const string FileName = "server.properties";
    private readonly List<string> lines;

    private ServerProperties(List<string> lines) => this.lines = lines;

    public static string PathIn(string folder) => Path.Combine(folder, FileName);

    /// <summary>The file in a folder, or an empty one when there is none yet.</summary>
    public static ServerProperties Read(string folder)
    {
        var path = PathIn(folder);
        return new ServerProperties(File.Exists(path) ? File.ReadAllLines(path).ToList() : []);
    }

    /// <summary>
    /// Matches a non-comment line whose text before the first '=' trims to the key. The first match
    /// wins, and -1 means absent.
    /// </summary>
    private int IndexOf(string key) => lines.FindIndex(l => !l.TrimStart().StartsWith('#') && l.Split('=', 2)[0].Trim() == key);

    /// <summary>
    /// An absent key gives null, and a key line with no '=' gives "". For example, "pvp=true" gives
    /// "true", while "motd" alone gives "".
    /// </summary>
    public string? Get(string key) => IndexOf(key) is >= 0 and var i ? lines[i].Split('=', 2) is { Length: 2 } p ? p[1] : "" : null;

    public string Text(string key, string fallback) => Get(key) ?? fallback;

    public int Int(string key, int fallback) => int.TryParse(Get(key), out var value) ? value : fallback;

    public bool Bool(string key, bool fallback) => bool.TryParse(Get(key), out var value) ? value : fallback;

    public void Set(string key, string value)
    {
        // Newlines become spaces so one value cannot spill onto a second line. An existing key is
        // overwritten in place, and a new key is appended at the end.
        var line = key + "=" + value.Replace("\n", " ");
        if (IndexOf(key) is >= 0 and var i) lines[i] = line;
        else lines.Add(line);
    }

    /// <summary>
    /// Invariant culture keeps the number free of locale formatting.
    /// </summary>
    public void Set(string key, int value) => Set(key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));

    public void Set(string key, bool value) => Set(key, value ? "true" : "false");

    public void Save(string folder)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllLines(PathIn(folder), lines);
    }
}
