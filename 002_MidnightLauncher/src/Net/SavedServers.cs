using System.Buffers.Binary;
using System.Text;

namespace Midnight.Launcher.Net;

/// <summary>
/// The game's own server list, servers.dat in a game folder: uncompressed NBT, a root compound with a
/// "servers" list of compounds holding "name", "ip" and an optional base64 "icon".
/// </summary>
public static class SavedServers
{
    /// <summary>The servers saved in the game folder; none when the file is missing or unreadable.</summary>
    public static List<SavedServer> Read(string gameDir)
    {
        try
        {
            var data = File.ReadAllBytes(Path.Combine(gameDir, "servers.dat"));
            int at = 0;
            // The root is a named compound (type 10).
            if (data[at++] != 10) return [];
            Name(data, ref at);
            var root = (Dictionary<string, object?>)Value(data, ref at, 10)!;
            return root.GetValueOrDefault("servers") is List<object?> list
                ? [.. list.OfType<Dictionary<string, object?>>()
                    .Where(s => s.GetValueOrDefault("ip") is string { Length: > 0 })
                    .Select(s => new SavedServer(
                        s.GetValueOrDefault("name") as string ?? (string)s["ip"]!,
                        (string)s["ip"]!,
                        s.GetValueOrDefault("icon") is string icon ? Convert.FromBase64String(icon) : null!))]
                : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or IndexOutOfRangeException
                                  or ArgumentOutOfRangeException or InvalidCastException or FormatException)
        {
            return [];
        }
    }

    static string Name(byte[] d, ref int at)
    {
        int length = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(at));
        var name = Encoding.UTF8.GetString(d, at + 2, length);
        at += 2 + length;
        return name;
    }

    /// <summary>One tag's payload: strings and compounds and lists are kept, numbers and arrays are skipped over.</summary>
    static object? Value(byte[] d, ref int at, byte type)
    {
        switch (type)
        {
            case 1: at += 1; return null;
            case 2: at += 2; return null;
            case 3: case 5: at += 4; return null;
            case 4: case 6: at += 8; return null;
            case 7: at += 4 + BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(at)); return null;
            case 8: return Name(d, ref at);
            case 9:
                var of = d[at];
                var count = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(at + 1));
                at += 5;
                var list = new List<object?>();
                for (int i = 0; i < count; i++) list.Add(Value(d, ref at, of));
                return list;
            case 10:
                var compound = new Dictionary<string, object?>();
                for (byte inner; (inner = d[at++]) != 0;)
                {
                    var key = Name(d, ref at);
                    compound[key] = Value(d, ref at, inner);
                }
                return compound;
            case 11: at += 4 + 4 * BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(at)); return null;
            case 12: at += 4 + 8 * BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(at)); return null;
            default: throw new FormatException("Unknown NBT tag " + type);
        }
    }
}
