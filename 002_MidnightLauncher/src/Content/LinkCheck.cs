/*
 * Compares the classes a mod archive calls into against the classes a second archive provides, and
 * reports each reference that is missing there or whose interface flag differs. Misfits walks the
 * mod archive, opening nested archives and parsing class files with ParseClass, which reads the
 * class-file constant pool for the class name, interface flag and method-reference owners.
 * LoadApiClasses builds the name-to-interface map from the second archive through CollectClasses
 * and caches it in a shared concurrent dictionary. I/O, access and invalid-archive errors yield an
 * empty list.
 */
using System.Collections.Concurrent;
using System.IO.Compression;

namespace Midnight.Launcher.Content;

public static class LinkCheck
{

    private const string ApiPackagePrefix = "net/fabricmc/fabric/api/";

    /// <summary>
    /// Keyed by the path, size and time string from LoadApiClasses, so repeat calls on an unchanged
    /// file reuse the parsed map across threads.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Dictionary<string, bool>> ApiClassCache =
        new(StringComparer.OrdinalIgnoreCase);

    public static List<string> Misfits(string modJar, string fabricApiJar)
    {
        // The ordinal sorted set deduplicates messages, so a class referenced from many methods is
        // reported once, and the result comes back in stable order.
        SortedSet<string> problems = new(StringComparer.Ordinal);
        try
        {
            Dictionary<string, bool> apiClasses = LoadApiClasses(fabricApiJar);
            // With no classes loaded there is nothing to compare against, so no reports are made.
            if (apiClasses.Count == 0) return [];
            using var modArchive = ZipFile.OpenRead(modJar);
            var bundled = new HashSet<string>(StringComparer.Ordinal);
            var references = new List<(string Ref, bool Iface)>();
            foreach (var entry in modArchive.Entries)
            {
                // Entries matching this prefix and suffix are read as archives of their own. Their
                // classes only mark names as bundled and are not parsed for references.
                if (entry.FullName.StartsWith(ya.aeh.qJ(), StringComparison.Ordinal)
                    && entry.FullName.EndsWith(ya.aeh.aa(), StringComparison.OrdinalIgnoreCase))
                {
                    using var nested = new ZipArchive(BufferEntry(entry), ZipArchiveMode.Read);
                    // [..^6] drops the last six characters to form the key that reference names
                    // are checked against.
                    foreach (var inner in nested.Entries.Where(e => e.FullName.StartsWith(ya.aeh.qK(), StringComparison.Ordinal) && e.FullName.EndsWith(ya.aeh.hj())))
                        bundled.Add(inner.FullName[..^6]);
                }
                else if (entry.FullName.EndsWith(ya.aeh.hj(), StringComparison.Ordinal)
                    && !entry.FullName.StartsWith(ya.aeh.qj(), StringComparison.Ordinal))
                {
                    // Top-level classes under the prefix count as bundled but are still parsed,
                    // since they can reference other classes.
                    if (entry.FullName.StartsWith(ya.aeh.qK(), StringComparison.Ordinal))
                        bundled.Add(entry.FullName[..^6]);
                    using var classStream = entry.Open();
                    var info = ParseClass(classStream);
                    if (info is not null) references.AddRange(info.Refs);
                }
            }
            foreach (var (name, isInterface) in references)
            {
                // References satisfied by the mod's own classes are never reported.
                if (bundled.Contains(name)) continue;
                // Keeps the part after the last slash and turns nested-class separators into dots.
                // For example, a/b/Outer$Inner becomes Outer.Inner.
                var simpleName = name[(name.LastIndexOf('/') + 1)..].Replace('$', '.');
                // A name absent from the map gives a missing report. A present name with a
                // different interface flag gives a mismatch report naming the map's kind.
                if (!apiClasses.TryGetValue(name, out var apiIsInterface))
                    problems.Add(simpleName + ya.aeh.qk());
                else if (apiIsInterface != isInterface)
                    problems.Add(simpleName + ya.aeh.BZ() + (apiIsInterface ? ya.aeh.ql() : ya.aeh.qL()) + ya.aeh.qM());
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return [];
        }
        return problems.ToList();
    }

    private static Dictionary<string, bool> LoadApiClasses(string path)
    {
        var file = new FileInfo(path);
        // Path, size and last-write ticks are joined by a separator, so a rewritten file misses
        // the cache and is parsed again.
        var key = $"{file.FullName}{ya.aeh.fS()}{file.Length}{ya.aeh.fS()}{file.LastWriteTimeUtc.Ticks}";
        return ApiClassCache.GetOrAdd(key, _ =>
        {
            var classes = new Dictionary<string, bool>(StringComparer.Ordinal);
            using var archive = ZipFile.OpenRead(path);
            CollectClasses(archive, ref classes);
            return classes;
        });
    }

    private static MemoryStream BufferEntry(ZipArchiveEntry entry)
    {
        var buffer = new MemoryStream();
        using (var source = entry.Open()) source.CopyTo(buffer);
        // Rewound so the nested ZipArchive reads from the first byte.
        buffer.Position = 0;
        return buffer;
    }

    /// <summary>
    /// Recurses into nested archives by the same prefix and suffix rule as Misfits, so classes at
    /// any depth land in one map. A later duplicate name overwrites the earlier flag.
    /// </summary>
    private static void CollectClasses(ZipArchive archive, ref Dictionary<string, bool> classes)
    {
        foreach (var entry in archive.Entries)
        {
            if (entry.FullName.EndsWith(ya.aeh.aa(), StringComparison.OrdinalIgnoreCase)
                && entry.FullName.StartsWith(ya.aeh.qJ(), StringComparison.Ordinal))
            {
                using var nested = new ZipArchive(BufferEntry(entry), ZipArchiveMode.Read);
                CollectClasses(nested, ref classes);
            }
            else if (entry.FullName.StartsWith(ya.aeh.qK(), StringComparison.Ordinal)
                && entry.FullName.EndsWith(ya.aeh.hj(), StringComparison.Ordinal))
            {
                using var classStream = entry.Open();
                var info = ParseClass(classStream);
                if (info is not null) classes[info.Name] = info.IsInterface;
            }
        }
    }

    /// <summary>
    /// Parses a Java class file. After the CAFEBABE magic and two version words it walks the
    /// constant pool, keeping UTF-8 strings, class-name indexes and method-ref owner indexes, then
    /// reads the access flags and this_class. It returns null on bad magic, an unknown tag, an
    /// overrun or an unresolved name.
    /// </summary>
    private static ClassInfo? ParseClass(Stream stream)
    {
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        // GetBuffer avoids a copy, but its array can be longer than the data, so length holds the
        // real size.
        var data = buffer.GetBuffer();
        int length = (int)buffer.Length, pos = 0;
        if (length < 10 || data[0] != 0xCA || data[1] != 0xFE || data[2] != 0xBA || data[3] != 0xBE)
            return null;
        pos = 8;
        int poolCount = ReadU2(data, ref pos);
        var utf8 = new string[poolCount];
        var classNameIndex = new int[poolCount];
        var memberRefs = new List<(int NameIdx, bool Iface)>();
        // Pool indexes start at 1 in the class-file format.
        for (int q = 1; q < poolCount; q++)
        {
            int tag = ReadU1(data, ref pos);
            switch (tag)
            {
                case 1: { int n = ReadU2(data, ref pos); utf8[q] = System.Text.Encoding.UTF8.GetString(data, pos, n); pos += n; break; }
                case 7: classNameIndex[q] = ReadU2(data, ref pos); break;
                case 10: case 11:
                    // Method refs (10) and interface-method refs (11) keep their class index. The
                    // following name-and-type index is skipped.
                    memberRefs.Add((ReadU2(data, ref pos), tag == 11)); pos += 2; break;
                case 3: case 4: case 9: case 12: case 17: case 18: pos += 4; break;
                // Long and double entries take two pool slots, so the next index is skipped.
                case 5: case 6: pos += 8; q++; break;
                case 8: case 16: case 19: case 20: pos += 2; break;
                case 15: pos += 3; break;
                default: return null;
            }
            if (pos > length) return null;
        }
        int accessFlags = ReadU2(data, ref pos), thisClass = ReadU2(data, ref pos);
        string? className = thisClass > 0 && thisClass < poolCount && classNameIndex[thisClass] > 0
            ? utf8[classNameIndex[thisClass]] : null;
        if (className is null) return null;
        var refs = new List<(string, bool)>();
        foreach (var (idx, iface) in memberRefs)
        {
            // Skips owner indexes that are out of range or don't point at a class entry.
            if (idx <= 0 || idx >= poolCount || classNameIndex[idx] <= 0) continue;
            var refName = utf8[classNameIndex[idx]];
            if (refName is not null && refName.StartsWith(ya.aeh.qK(), StringComparison.Ordinal))
                refs.Add((refName, iface));
        }
        // 0x200 is the interface access flag.
        return new(className, (accessFlags & 0x200) != 0, refs);
    }

    private sealed record ClassInfo(string Name, bool IsInterface, List<(string, bool)> Refs);

    private static int ReadU1(byte[] data, ref int pos)
    {
        var current = pos;
        pos = current + 1;
        return data[current];
    }

    private static int ReadU2(byte[] data, ref int pos)
    {
        // Big-endian, as class files store multi-byte values.
        int value = (data[pos] << 8) | data[pos + 1];
        pos = pos + 2;
        return value;
    }
}
