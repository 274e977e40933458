using System.Security.Cryptography;

namespace Midnight.Launcher;

/// <summary>One chunk of a piece-indexed file, and where it lives in that file.</summary>
public readonly record struct Piece(long Offset, int Length, string Hash);

/// <summary>Another file the host is expected to have, listed so the client knows
/// exactly what to keep in step with it.</summary>
public sealed record PieceFile(string Path, long Size, string Sha256);

/// <summary>
/// What a server publishes to describe its game folder in terms the launcher's own
/// machinery understands: pieces with offsets and hashes.
///
/// The wire format:
///
///     midnight-pieces 1
///     HEAD SIZE SHA256 PROGRAM
///     FILE SIZE SHA256 PATH
///     LENGTH HASH
///
/// Pieces are relative to PROGRAM, which is listed first. The client already knows
/// how to resume such a file chunk by chunk.
/// </summary>
public sealed record PieceList(
    string Program,
    long Size,
    string Sha256,
    IReadOnlyList<PieceFile> Also,
    IReadOnlyList<Piece> Items)
{
    const string Magic = "midnight-pieces 1";

    public string Write()
    {
        var s = new System.Text.StringBuilder();
        s.Append(Magic).Append('\n');
        s.Append(Strings.PieceHeadPrefix).Append(Size).Append(' ').Append(Sha256).Append(' ').Append(Program).Append('\n');
        foreach (var f in Also)
            s.Append(Strings.PieceFilePrefix).Append(f.Size).Append(' ').Append(f.Sha256).Append(' ').Append(f.Path).Append('\n');
        foreach (var p in Items)
            s.Append(p.Length).Append(' ').Append(p.Hash).Append('\n');
        return s.ToString();
    }

    public static PieceList Parse(string text)
    {
        // Line breaks are normalised before splitting, and blank lines are dropped.
        var lines = text.Replace(Strings.PieceLineBreakFrom, Strings.PieceLineBreakTo).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 2 || lines[0] != Magic)
            throw new FormatException(Strings.PieceBadMagic);
        // The program name is the fourth field, kept whole, so it may contain spaces; FILE paths
        // likewise.
        var head = lines[1].Split(' ', 4);
        if (head.Length != 4 || head[0] != Strings.PieceHeadTag)
            throw new FormatException(Strings.PieceBadHead);

        var size = long.Parse(head[1], System.Globalization.CultureInfo.InvariantCulture);
        var also = new List<PieceFile>();
        var items = new List<Piece>();
        // Offsets are not sent; they are rebuilt by summing lengths, so piece order is
        // significant.
        long at = 0;
        foreach (var line in lines.Skip(2))
        {
            if (line.StartsWith(Strings.PieceFilePrefix, StringComparison.Ordinal))
            {
                var f = line.Split(' ', 4);
                if (f.Length != 4) throw new FormatException(Strings.PieceBadFile);
                also.Add(new PieceFile(f[3], long.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture), f[2]));
                continue;
            }
            var p = line.Split(' ');
            if (p.Length != 2 || p[1].Length != 32) throw new FormatException(Strings.PieceBadLine);
            var length = int.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture);
            // Lengths above Max cannot come from Cut and are refused.
            if (length <= 0 || length > Pieces.Max) throw new FormatException(Strings.PieceBadLength);
            items.Add(new Piece(at, length, p[1]));
            at += length;
        }
        // Piece lengths must sum exactly to the declared program size, e.g. 40000 + 25000 requires
        // size 65000.
        if (at != size) throw new FormatException(Strings.PieceBadSize);
        return new PieceList(head[3], size, head[2], also, items);
    }
}

/// <summary>
/// Content-defined chunking, so that the same physical block produces the same chunks
/// no matter what is around it.
///
/// Offset-based splitting is fragile for exactly the Minecraft situation we have:
/// level.dat is rewritten every time a player joins, with a uuid in it, and shifts
/// every region file that follows. With fixed offsets those files would all be
/// "changed" from every client's point of view. With boundaries chosen by content,
/// a shift moves a few chunks and stops.
/// </summary>
public static class Pieces
{
    // FastCDC-style, blake-free here: a gear hash picks boundaries.
    public const int Min = 8 * 1024;
    public const int Avg = 32 * 1024;
    public const int Max = 128 * 1024;

    // Masks: an expected chunk of 32 KiB needs 15 bits of matching; below the natural
    // average we require more bits (harder to cut), above it we require fewer.
    const ulong MaskStrict = 0xFFFF_8000_0000_0000UL;
    const ulong MaskLoose  = 0xFFF8_0000_0000_0000UL;

    static readonly ulong[] Gear = MakeGear();

    static ulong[] MakeGear()
    {
        // Deterministic table so every tool agrees on a file's boundaries.
        var t = new ulong[256];
        // Fixed seed and SplitMix64-style steps give the same 256 gear values on every run and
        // machine; changing any constant moves every boundary.
        ulong s = 5578100038852634740UL;
        for (int i = 0; i < t.Length; i++)
        {
            s += 0x9e3779b97f4a7c15UL;
            var z = s;
            z = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9UL;
            z = (z ^ (z >> 27)) * 0x94d049bb133111ebUL;
            t[i] = z ^ (z >> 31);
        }
        return t;
    }

    /// <summary>Length of the next chunk at the start of <paramref name="data"/>.</summary>
    public static int Cut(ReadOnlySpan<byte> data)
    {
        int n = data.Length;
        // Input of Min bytes or fewer becomes one whole chunk, so only the final chunk of a stream
        // can be shorter than Min.
        if (n <= Min) return n;
        int cap = Math.Min(n, Max);
        int natsize = Math.Min(cap, Avg);
        ulong h = 0;
        // Start hashing a little before the minimum so the window is warm.
        int i = Min - 64;
        // Warm-up covers the 64 bytes before Min; with one shift per byte, each byte's gear value
        // leaves the 64-bit hash after 64 more bytes, so no boundary is possible before Min.
        for (; i < Min; i++) h = (h << 1) + Gear[data[i]];
        for (; i < natsize; i++)
        {
            h = (h << 1) + Gear[data[i]];
            // Before the average the strict mask needs the top 17 bits clear; a cut returns the
            // length including the current byte.
            if ((h & MaskStrict) == 0) return i + 1;
        }
        for (; i < cap; i++)
        {
            h = (h << 1) + Gear[data[i]];
            // Past the average only the top 13 bits must be clear, so a cut gets likelier the
            // longer the chunk runs.
            if ((h & MaskLoose) == 0) return i + 1;
        }
        // With no boundary found the chunk is cut at Max, or at the end of the data if that comes
        // first.
        return cap;
    }

    public static string Hash(ReadOnlySpan<byte> bytes)
    {
        Span<byte> h = stackalloc byte[32];
        SHA256.HashData(bytes, h);
        // Only the first 16 bytes of the SHA-256 are kept, giving 32 lowercase hex characters, the
        // length Parse demands for a piece hash.
        return Convert.ToHexString(h[..16]).ToLowerInvariant();
    }

    public static List<Piece> Split(Stream stream)
    {
        var pieces = new List<Piece>();
        // The buffer holds 32 maximum chunks (4 MiB), so refills and the compaction copy happen
        // rarely.
        var buffer = new byte[Max * 32];
        int start = 0;
        int have = 0;
        long at = 0;
        bool eof = false;
        while (true)
        {
            // Keep at least one full maximum chunk buffered where there is one.
            if (!eof && have - start < Max)
            {
                System.Buffer.BlockCopy(buffer, start, buffer, 0, have - start);
                have -= start;
                start = 0;
                int got = 0;
                while (have < buffer.Length && (got = stream.Read(buffer, have, buffer.Length - have)) > 0)
                    have += got;
                // Reading stops either when the buffer is full or when Read returns 0; only the
                // second marks end of stream.
                eof = got == 0;
            }
            // An empty stream yields an empty list.
            if (start >= have) break;
            var span = buffer.AsSpan(start, have - start);
            int len = Cut(span);
            pieces.Add(new Piece(at, len, Hash(span[..len])));
            at += len;
            start += len;
        }
        return pieces;
    }

    public static string FileSha256(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
            1024 * 1024);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>Describes a game folder as the server wants it offered.</summary>
    public static PieceList Describe(string folder, string program)
    {
        var target = Path.Combine(folder, program);
        List<Piece> pieces;
        using (var fs = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
            pieces = Split(fs);
        var also = Directory.EnumerateFiles(folder, Strings.PieceSearchPattern, SearchOption.AllDirectories)
            .Where(f => !Path.GetFileName(f).Equals(program, StringComparison.OrdinalIgnoreCase)
                && !f.EndsWith(Strings.PieceExcludedSuffix, StringComparison.OrdinalIgnoreCase))
            .Select(f => new PieceFile(
                Path.GetRelativePath(folder, f).Replace('\\', '/'),
                new FileInfo(f).Length,
                FileSha256(f)))
            .OrderBy(f => f.Path, StringComparer.Ordinal)
            .ToList();
        return new PieceList(program, new FileInfo(target).Length, FileSha256(target), also, pieces);
    }
}
