using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Midnight.Launcher.Net;

namespace Midnight.Launcher.Accounts;

/// Looks up player skins through Mojang's session server.
/// Remembers each player's last known skin URL on disk and caches the downloaded textures.
public sealed partial class Skins
{
    private const int AskConcurrency = 10;
    
    private readonly string _dir;
    private readonly string _file;
    private readonly object _sync = new();
    private Dictionary<string, Known>? _known;

    private readonly LinkedList<Ask> _queue = new();
    private readonly Dictionary<string, Ask> _by = [];
    private int _flushQueued, _running;

    public Skins(MidnightPaths paths)
    {
        _dir = Path.Combine(paths.Cache, "skins");
        _file = Path.Combine(_dir, "known_skins.json");
    }

    /// <summary>
    /// Drops dashes and lowercases, so "AB-cd" and "abcd" share one key in both the remembered map
    /// and the queue.
    /// </summary>
    private static string Normalize(string d) => d.Replace("-", "").ToLowerInvariant();
    
    /// Returns the last known skin of this player from disk, or null when none is remembered.
    public Known? Remembered(string uuid)
    {
        lock (_sync)
        {
            // Loads the file lazily on first use. A null result from the read starts an empty map.
            _known ??= Json.Read<Dictionary<string, Known>>(_file) ?? [];
            return _known.TryGetValue(Normalize(uuid), out Known? k) ? k : null;
        }
    }

    private void Remember(string d, string? url, bool e)
    {
        lock (_sync) (_known ??= Json.Read<Dictionary<string, Known>>(_file) ?? [])[Normalize(d)] = new(url!, e, DateTime.UtcNow);
        // Only the first Remember since the flag was last cleared schedules a Flush 1.5 s later.
        // Later calls in that window ride on the same write.
        if (Interlocked.Exchange(ref _flushQueued, 1) == 0) Task.Delay(1500).ContinueWith(Flush, TaskScheduler.Default);
    }

    /// Queues a skin lookup for a player. An urgent request goes to the front of the queue.
    /// Requests for a player who is already queued share the same task, which returns the skin URL and whether the model is slim.
    public Task<(string? Url, bool Slim)> AskAsync(string uuid, bool urgent)
    {
        string d = Normalize(uuid);
        lock (_queue)
        {
            if (_by.TryGetValue(d, out Ask? q)) { 
                // Only a request still waiting can be moved. Once Pump dequeues it, Node.List is
                // null and the caller just shares the running task.
                if (urgent && q.Node?.List != null) { _queue.Remove(q.Node); _queue.AddFirst(q.Node); } 
                return q.Done.Task; 
            }
            q = new(d);
            _by[d] = q;
            q.Node = urgent ? _queue.AddFirst(q) : _queue.AddLast(q);
            Pump();
            return q.Done.Task;
        }
    }

    /// Moves a lookup that is still waiting in the queue to its front.
    public void Hurry(string uuid)
    {
        lock (_queue)
            if (_by.TryGetValue(Normalize(uuid), out Ask? q) && q.Node?.List != null) { _queue.Remove(q.Node); _queue.AddFirst(q.Node); }
    }

    private void Pump()
    {
        // Callers must hold the _queue lock. No more than AskConcurrency (10) lookups run at once,
        // and the rest wait in queue order.
        while (_running < AskConcurrency && _queue.First is { } n)
        {
            var e = new { Ask = n.Value };
            _queue.RemoveFirst();
            _running++;
            _ = Task.Run(async () =>
            {
                try
                {
                    (string? url, bool slim, _) = await LookupAsync(e.Ask.Uuid, CancellationToken.None);
                    Remember(e.Ask.Uuid, url, slim);
                    e.Ask.Done.SetResult((url, slim));
                }
                catch (Exception ex) { e.Ask.Done.SetException(ex); }
                finally { lock (_queue) { _by.Remove(e.Ask.Uuid); _running--; Pump(); } }
            });
        }
    }

    /// Looks up a player's skin URL, whether the skin uses the slim model, and the cape URL.
    /// Returns (null, false, null) when the profile has no textures.
    public static async Task<(string? Url, bool Slim, string? Cape)> LookupAsync(string uuid, CancellationToken ct)
    {
        var o = await Http.GetJsonAsync(
            "https://sessionserver.mojang.com/session/minecraft/profile/" + uuid.Replace("-", ""),
            "skin profile", ct);
        string? encoded = o["properties"]?.AsArray().OfType<JsonObject>()
            .FirstOrDefault(p => p["name"]?.GetValue<string>() == "textures")?["value"]?.GetValue<string>();
        if (encoded == null) return (null, false, null);
        // The property value is Base64-encoded JSON holding the textures object.
        var t = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(encoded)))?["textures"];
        return (t?["SKIN"]?["url"]?.GetValue<string>(), t?["SKIN"]?["metadata"]?["model"]?.GetValue<string>() == "slim", t?["CAPE"]?["url"]?.GetValue<string>());
    }

    /// <summary>
    /// The file name is the lowercase hex SHA-1 of the URL, 40 characters plus ".png", so any URL
    /// maps to a valid, fixed-length name.
    /// </summary>
    private string PathFor(string d) => Path.Combine(_dir, Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(d))).ToLowerInvariant() + ".png");

    /// Returns the cached texture for this URL, or null when it is not on disk.
    public byte[]? Cached(string? url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        try { 
            string p = PathFor(url); 
            return File.Exists(p) ? File.ReadAllBytes(p) : null; 
        }
        catch (IOException) { 
            return null; 
        }
    }

    /// Returns the texture for this URL from the cache, or downloads and caches it. Returns null when the download fails.
    public async Task<byte[]?> GetTextureAsync(string? url, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(url)) return null;
        string file = PathFor(url);
        // A cache hit is returned without any network access.
        if (File.Exists(file)) return await File.ReadAllBytesAsync(file, ct);
        try
        {
            // Plain http texture addresses are fetched over https. Only HTTP failures are turned
            // into null.
            byte[] b = await Http.Client.GetByteArrayAsync(url.Replace("http://", "https://"), ct);
            Json.WriteAtomically(file, b);
            return b;
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    public sealed record Known(string Url, bool Slim, DateTime At);

    private sealed class Ask
    {
        public Ask(string uuid)
        {
            Uuid = uuid;
        }

        public string Uuid { get; }

        /// <summary>
        /// Continuations of awaiting callers run asynchronously rather than inline on the worker
        /// that completes the lookup.
        /// </summary>
        public TaskCompletionSource<(string? Url, bool Slim)> Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public LinkedListNode<Ask>? Node { get; set; }
    }
}
