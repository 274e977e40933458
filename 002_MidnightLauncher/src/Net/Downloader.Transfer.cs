using System.Net;
using System.Net.Http.Headers;
using Microsoft.Win32.SafeHandles;

namespace Midnight.Launcher.Net;

public sealed partial class Downloader
{
    private static HttpRequestMessage Request(DownloadItem item)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, item.Url);
        if (item.Accept is not null) request.Headers.Accept.ParseAdd(item.Accept);
        if (item.Bearer is not null) request.Headers.Authorization = Http.Bearer(item.Bearer);
        return request;
    }

    /// <summary>
    /// Fetches one file into a side file, checks its hash and moves it into place; large files of known size go
    /// through ranges. A failed transfer is tried three times in all before it is reported.
    /// </summary>
    private static async Task DownloadOneAsync(DownloadItem item, Action<long> onBytes, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(item.Path))!);
        for (int attempt = 1; ; attempt++)
        {
            long written = 0;
            try
            {
                if (item.Size >= SplitFrom)
                {
                    await DownloadSplitAsync(item, n => { written += n; onBytes(n); }, ct);
                    return;
                }
                string path = item.Path + global::ya.aeh.Tg();
                try
                {
                    using (var request = Request(item))
                    using (var response = await Http.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct))
                    {
                        response.EnsureSuccessStatusCode();
                        await using var input = await response.Content.ReadAsStreamAsync(ct);
                        await using var output = File.Create(path);
                        var buffer = new byte[81920];
                        int read;
                        while ((read = await input.ReadAsync(buffer, ct)) > 0)
                        {
                            await output.WriteAsync(buffer.AsMemory(0, read), ct);
                            written += read;
                            onBytes(read);
                        }
                    }
                    if ((item.Sha1 is not null || item.Sha512 is not null || item.Sha256 is not null) && !HashMatches(path, item))
                        throw new InvalidDataException(global::ya.aeh.Te());
                    File.Move(path, item.Path, true);
                    return;
                }
                finally { try { if (File.Exists(path)) File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
            }
            catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException
                                      || e is TaskCanceledException && !ct.IsCancellationRequested)
            {
                // Bytes of a failed attempt are taken back, so the progress total stays true.
                onBytes(-written);
                if (attempt >= 3)
                    throw new LauncherException($"Couldn't download {Path.GetFileName(item.Path)}.", e);
                await Task.Delay(TimeSpan.FromMilliseconds(400 * attempt), ct);
            }
        }
    }

    /// <summary>
    /// Writes one byte range at its offset. The first answer tells whether the server serves ranges: when it
    /// sends the whole file instead, the range that saw it first writes it all and the others stop.
    /// </summary>
    private static async ValueTask DownloadRangeAsync(DownloadItem item, Action<long> onBytes, SafeFileHandle file,
        (long from, long to) range, TaskCompletionSource<bool> rangeProbe, CancellationToken ct)
    {
        using var request = Request(item);
        request.Headers.Range = new RangeHeaderValue(range.from, range.to);
        using var response = await Http.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        long offset = range.from;
        if (response.StatusCode != HttpStatusCode.PartialContent)
        {
            // A whole-file answer: only the first range to see one writes it, from the start.
            if (!rangeProbe.TrySetResult(false)) return;
            offset = 0;
        }
        else rangeProbe.TrySetResult(true);
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[81920];
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            await RandomAccess.WriteAsync(file, buffer.AsMemory(0, read), offset, ct);
            offset += read;
            onBytes(read);
        }
    }
}
