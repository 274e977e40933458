using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Midnight.Launcher.Content;

/// <summary>Identity of a jar from the metadata files mod loaders and plugin platforms embed in
/// the file itself, read without network requests.</summary>
public static partial class JarInfo
{
    public sealed record Details(string? Name, string? Version, string? Description, string? Authors, string? IconFile);

    /// <summary>Largest icon entry worth extracting.</summary>
    private const long MaxEntryBytes = 2L * 1024 * 1024;

    /// <summary>
    /// Case-insensitive, so jar paths differing only in letter case share one entry.
    /// </summary>
    private static readonly Dictionary<string, Details?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The mod loaders the jar was made for, by which of their metadata files it
    /// holds.</summary>
    public static HashSet<string> MadeFor(string jar)
    {
        // A jar may carry several loaders' metadata files, so more than one loader can be
        // reported.
        var loaders = new HashSet<string>();
        try
        {
            using var zip = ZipFile.OpenRead(jar);
            if (zip.GetEntry(Mods.FabricInfoFile) is not null || zip.GetEntry(Mods.FabricInfoFileAlt) is not null)
            {
                loaders.Add(Mods.Fabric);
            }

            if (zip.GetEntry(Mods.NeoForgeInfoFile) is not null)
            {
                loaders.Add(Mods.NeoForge);
            }

            if (zip.GetEntry(Mods.QuiltInfoFile) is not null)
            {
                loaders.Add(Mods.Quilt);
            }

            if (zip.GetEntry(Mods.ForgeInfoFile) is not null)
            {
                loaders.Add(Mods.Forge);
            }

            if (zip.GetEntry(Mods.LegacyForgeInfoFile) is not null || zip.GetEntry(Mods.LegacyForgeInfoFileAlt) is not null)
            {
                loaders.Add(Mods.LegacyForge);
            }
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Unreadable: nothing to derive.
        }

        return loaders;
    }

    /// <summary>Reads one entry of a jar as text, or null when missing or too large to be a
    /// metadata file. The caller owns the archive.</summary>
    private static string? Entry(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name);
        // Entries over 1 MiB are skipped, so an oversized entry is never read into memory.
        if (entry is null || entry.Length > 1024 * 1024)
        {
            return null;
        }

        using var reader = new StreamReader(entry.Open());
        return reader.ReadToEnd();
    }

    /// <summary>The JSON value as a name, handling the shapes the formats use: a plain string, or an
    /// array of persons joined as written.</summary>
    private static string? Text(JsonNode? node)
    {
        if (node is not JsonArray array)
        {
            return ScalarText(node);
        }

        // Entries that yield no name are dropped; an array of only such entries gives null, not an
        // empty string.
        var parts = array.Select(Person).OfType<string>().ToList();
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }

    /// <summary>A person as a name: a plain string, or the name member of an object.</summary>
    private static string? Person(JsonNode? node) => ScalarText(node) ?? ScalarText(node?["name"]);

    /// <summary>The JSON value as a non-empty name when it is a scalar, else nothing.</summary>
    private static string? ScalarText(JsonNode? node)
    {
        // Whitespace-only strings count as absent, so callers can fall back with ??.
        if (node is not JsonValue value || !value.TryGetValue<string>(out var text) || text.Trim().Length <= 0)
        {
            return null;
        }

        return text.Trim();
    }

    /// <summary>An icon as metadata gives it: a plain path, or from a mapping of sizes to paths the
    /// path of the highest-numbered size.</summary>
    private static string? FabricName(JsonNode? node)
    {
        var plain = ScalarText(node);
        if (plain is not null)
        {
            return plain;
        }

        if (node is not JsonObject map)
        {
            return null;
        }

        // Keys that are not integers rank as 0, so {"16":"a.png","128":"b.png"} gives b.png and
        // any numeric key beats a non-numeric one.
        return map.Select(p => (Rank: int.TryParse(p.Key, out var r) ? r : 0, Name: ScalarText(p.Value)))
            .Where(p => p.Name is not null)
            .OrderByDescending(p => p.Rank)
            .Select(p => p.Name)
            .FirstOrDefault();
    }

    private static Details? FromFabric(ZipArchive zip, string name)
    {
        var root = Parse(Entry(zip, name));
        if (root is null)
        {
            return null;
        }

        // The id stands in when the metadata has no usable name.
        var details = new Details(
            Name: ScalarText(root["name"]) ?? ScalarText(root["id"]),
            Version: ScalarText(root["version"]),
            Description: ScalarText(root["description"]),
            Authors: Text(root["authors"]),
            IconFile: FabricName(root["icon"]));

        return details;
    }

    private static Details? FromQuilt(ZipArchive zip)
    {
        var meta = Parse(Entry(zip, Mods.QuiltInfoFile))?["quilt_loader"];
        if (meta is null)
        {
            return null;
        }

        var metadata = meta["metadata"];
        // Contributors are an object keyed by person, so only the keys are joined and their values
        // are ignored.
        var authors = metadata?["contributors"] is JsonObject contributors
            ? string.Join(", ", contributors.Select(p => p.Key))
            : null;
        return new Details(
            Name: ScalarText(metadata?["name"]) ?? ScalarText(meta["id"]),
            Version: ScalarText(meta["version"]),
            Description: ScalarText(metadata?["description"]),
            Authors: authors,
            IconFile: FabricName(metadata?["icon"]));
    }

    private static Details? FromToml(ZipArchive zip, string name)
    {
        var toml = Entry(zip, name);
        if (toml is null)
        {
            return null;
        }

        // Only the first [[mods]] block is read, together with the top-level lines before it; 8 is
        // the length of "[[mods]]".
        var start = toml.IndexOf("[[mods]]", StringComparison.Ordinal);
        var header = start < 0 ? string.Empty : toml[..start];
        var section = start < 0 ? toml : toml[(start + 8)..];
        // The block ends at the next line starting with '[', so keys of later tables are not taken
        // as mod fields.
        var next = section.IndexOf("\n[", StringComparison.Ordinal);
        if (next >= 0)
        {
            section = section[..next];
        }

        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var sourceText in new[] { header, section })
        {
            foreach (Match match in Assignment().Matches(sourceText))
            {
                // The alternatives in Assignment capture triple-quoted, double-quoted and
                // single-quoted values; bare values never match.
                var value = match.Groups["long"].Success ? match.Groups["long"].Value
                    : match.Groups["plain"].Success ? match.Groups["plain"].Value
                    : match.Groups["single"].Value;
                // Later matches overwrite earlier ones, so a key in the mods block wins over the
                // same key in the header.
                fields[match.Groups[1].Value] = value.Trim();
            }
        }

        string? Field(string key)
        {
            // Values starting with "${" are build placeholders left unexpanded, and count as
            // absent.
            return fields.TryGetValue(key, out var value) && value.Length > 0 && !value.StartsWith("${", StringComparison.Ordinal) ? value : null;
        }

        return new Details(
            Name: Field("displayName") ?? Field("display_name"),
            Version: Field("version"),
            Description: Field("description"),
            Authors: Field("authors"),
            IconFile: Field("logoFile"));
    }

    /// <summary>Top-level keys of a YAML plugin descriptor: name, version, description and
    /// authors.</summary>
    private static Details? FromCauldron(ZipArchive zip, string name)
    {
        var yml = Entry(zip, name);
        if (yml is null)
        {
            return null;
        }

        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in yml.Split('\n'))
        {
            var value = line.TrimEnd('\r');
            // Indented lines are skipped, so only top-level keys are read and nested mappings do
            // not overwrite them.
            if (value.Length == 0 || char.IsWhiteSpace(value[0]) || value.StartsWith('#'))
            {
                continue;
            }

            var colon = value.IndexOf(':');
            // A colon at index 0 gives an empty key, so such lines are skipped.
            if (colon <= 0)
            {
                continue;
            }

            var text = value[(colon + 1)..].Trim();
            // Only one matching pair of enclosing quotes is removed; inner quotes stay.
            if (text.Length >= 2 && ((text[0] == '"' && text[^1] == '"') || (text[0] == '\'' && text[^1] == '\'')))
            {
                text = text[1..^1];
            }

            fields[value[..colon].Trim()] = text;
        }

        var version = Field("version");
        var authors = Field("authors");
        // A YAML list such as [a, b] becomes "a, b" by dropping the brackets; authors takes
        // precedence over author.
        var author = authors is null ? Field("author") : string.Join(", ", authors.Trim('[', ']').Replace("\\\"", string.Empty).Replace("\\'", string.Empty).Split(',').Select(a => a.Trim().Trim('"', '\'')));
        // Without a name the descriptor counts as absent; this format never yields an icon.
        return Field("name") is null
            ? null
            : new Details(Field("name"), version, Field("description"), author, null);

        string? Field(string key)
        {
            return fields.TryGetValue(key, out var text) && text.Length > 0 ? text : null;
        }
    }

    /// <summary>Copies the icon entry, or else the first usual icon the jar holds, into the cache
    /// under a name hashed from the jar's path, and returns its path.</summary>
    private static string? Extracted(ZipArchive zip, string? path, string jar, string cache)
    {
        // A leading slash is dropped because zip entry names are relative; if the named entry is
        // missing the usual icon names are tried in order.
        var entry = (path is null ? null : zip.GetEntry(path.TrimStart('/')))
            ?? new[] { Mods.PackPNG, Mods.ModPNG, Mods.PluginPNG }.Select(zip.GetEntry).FirstOrDefault(e => e is not null);
        if (entry is null || entry.Length <= 0 || entry.Length > MaxEntryBytes)
        {
            return null;
        }

        var extension = Path.GetExtension(entry.FullName).ToLowerInvariant();
        // Animated formats are stored as .gif and everything else as .png, whatever the entry's
        // own extension.
        var isGif = extension is Mods.GIF or Mods.APNG;
        var ext = isGif ? Mods.GIF : Mods.PNG;
        // The name is the first 16 hex digits of the SHA-1 of the jar path, so each jar path maps
        // to one cache file regardless of its contents.
        var file = Path.Combine(cache, Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(jar))).Substring(0, 16) + ext);
        if (!File.Exists(file))
        {
            Directory.CreateDirectory(cache);
            // Copying to a partial file then moving means the final name only ever holds a
            // complete copy.
            var pending = file + Mods.PartialSuffix;
            using (var source = entry.Open())
            using (var target = File.Create(pending))
            {
                source.CopyTo(target);
            }

            File.Move(pending, file, true);
        }

        return file;
    }

    /// <summary>
    /// Multiline makes ^ match at each line start; group 1 is the key, which may hold only ASCII
    /// letters and underscores.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^\\s*([A-Za-z_]+)\\s*=\\s*(?:\"\"\"(?<long>[\\s\\S]*?)\"\"\"|'''(?<long>[\\s\\S]*?)'''|\"(?<plain>(?:[^\"\\\\]|\\\\.)*)\"|'(?<single>[^']*)')", RegexOptions.Multiline)]
    private static partial System.Text.RegularExpressions.Regex Assignment();

    /// <summary>The text parsed as JSON, allowing trailing commas and comments, or null when there
    /// is no text.</summary>
    private static JsonNode? Parse(string? content) =>
        content is null ? null : JsonNode.Parse(content, documentOptions: new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
}
