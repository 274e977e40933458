/*
 * Downloads a list of files concurrently, skipping any whose existing copy already passes the size
 * and hash checks. RunAsync removes items that share a full path, filters them with IsValid, then
 * starts every remaining download behind a semaphore. Byte counts flow back through one shared
 * callback into Report, which sends progress only when a file completes or more than 80 ms have
 * passed. DownloadSplitAsync writes up to Splits byte ranges at once into one preallocated
 * temporary file, checks its hash after the handle closes, and moves it over the target.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace Midnight.Launcher.Net;

/// <summary>Parallel, verifying downloader. Large files are fetched as N positional HTTP range writes into one handle; the temporary file is SHA-verified and moved into place.</summary>
public sealed partial class Downloader
{
    public const long SplitFrom = 8 * 1024 * 1024;
    public const int Splits = 4;

    private readonly int _parallel;
    public Downloader(int parallel = 8) => _parallel = parallel;

    public async Task RunAsync(IReadOnlyList<DownloadItem> items, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        // Paths are compared by full path and ignoring case, and the first item for each path is
        // kept.
        var all = items.GroupBy(d => Path.GetFullPath(d.Path), StringComparer.OrdinalIgnoreCase).Select(d => d.First()).ToList();
        var todo = new List<DownloadItem>();
        foreach (var d in all)
        {
            ct.ThrowIfCancellationRequested();
            if (!IsValid(d)) todo.Add(d);
        }
        long total = todo.Sum(d => d.Size), doneBytes = 0; int doneFiles = 0;
        DateTime lastReport = DateTime.MinValue; object gate = new();
        // The counters are updated with Interlocked, so concurrent downloads add safely; the lock
        // only guards the throttling timestamp.
        void Report(long add = 0, bool fileDone = false)
        {
            long bytes = Interlocked.Add(ref doneBytes, add);
            int files = fileDone ? Interlocked.Increment(ref doneFiles) : Volatile.Read(ref doneFiles);
            lock (gate)
                if (fileDone || (DateTime.UtcNow - lastReport).TotalMilliseconds > 80)
                {
                    lastReport = DateTime.UtcNow;
                    progress?.Report(new(bytes, total, files, todo.Count));
                }
        }
        // An initial report is sent even when nothing needs downloading.
        progress?.Report(new(0, total, 0, todo.Count));
        if (todo.Count == 0) return;
        var semaphore = new SemaphoreSlim(_parallel);
        Action<long>? onBytes = null;

        async Task DownloadAsync(DownloadItem d)
        {
            await semaphore.WaitAsync(ct);
            try
            {
                await DownloadOneAsync(d, onBytes ??= n => Report(n), ct);
                Report(0, true);
            }
            finally { semaphore.Release(); }
        }
        // ToList starts every task before WhenAll awaits them. The semaphore is disposed only
        // after all of them finish or fail.
        try { await Task.WhenAll(todo.Select(DownloadAsync).ToList()); } finally { semaphore.Dispose(); }
    }

    public static bool IsValid(DownloadItem item)
    {
        var f = new FileInfo(item.Path);
        if (!f.Exists || item.Size > 0 && f.Length != item.Size) return false;
        // When no hash is given, a file is accepted if its size is known and matched, or if it is
        // not empty.
        if (item.Sha1 is null && item.Sha512 is null && item.Sha256 is null) return item.Size > 0 || f.Length > 0;
        return HashMatches(item.Path, item);
    }

    private static bool HashMatches(string path, DownloadItem item)
    {
        using var f = File.OpenRead(path);
        // Only one hash is checked, in this order of preference: SHA1, then SHA512, then SHA256.
        // The hex comparison ignores case.
        return (item.Sha1 is not null ? Convert.ToHexString(SHA1.HashData(f)).Equals(item.Sha1, StringComparison.OrdinalIgnoreCase)
            : item.Sha512 is not null ? Convert.ToHexString(SHA512.HashData(f)).Equals(item.Sha512, StringComparison.OrdinalIgnoreCase)
            : Convert.ToHexString(SHA256.HashData(f)).Equals(item.Sha256!, StringComparison.OrdinalIgnoreCase));
    }

    private static async Task DownloadSplitAsync(DownloadItem item, Action<long> onBytes, CancellationToken ct)
    {
        string path = item.Path + global::ya.aeh.Tg();
        try
        {
            using (var fh = File.OpenHandle(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None, FileOptions.Asynchronous, item.Size))
            {
                long chunk = (item.Size + Splits - 1) / Splits;
                // For example, with Size 10 the chunk is 3, giving the ranges 0–2, 3–5, 6–8 and
                // 9–9. With Size 2, the last two ranges have from > to and are dropped.
                var ranges = Enumerable.Range(0, Splits).Select(i => (from: i * chunk, to: Math.Min(item.Size, (i + 1) * chunk) - 1)).Where(r => r.from <= r.to).ToList();
                var rangeProbe = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                await Parallel.ForEachAsync(ranges, new ParallelOptions { MaxDegreeOfParallelism = Splits, CancellationToken = ct },
                    (range, token) => DownloadRangeAsync(item, onBytes, fh, range, rangeProbe, token));
            }
            // The hash is read only after the using block closes the write handle.
            if (item.Sha1 is not null || item.Sha512 is not null || item.Sha256 is not null)
                if (!HashMatches(path, item))
                    throw new InvalidDataException(global::ya.aeh.Te());
            File.Move(path, item.Path, true);
        }
        finally { try { if (File.Exists(path)) File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
    }
}
