/*
 * Sends Rich Presence activity to the local Discord client over a named pipe on Windows or a Unix
 * domain socket elsewhere, framing each JSON message with an 8-byte little-endian header of opcode
 * and body length. Start turns syncing on and adds a 20-second timer, SetPlaying records the
 * activity and the process id to report, and Update queues SyncAsync on the thread pool. SyncAsync
 * holds a one-slot semaphore shared with Stop, connects lazily through ConnectAsync and its
 * handshake, then sends SET_ACTIVITY, or a cleared activity when presence is turned off in
 * settings. While the game process named in running.json is alive, it drops the connection
 * instead. A failed exchange discards the stream, so a later sync reconnects.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Midnight.Launcher.Instances;

namespace MidnightLauncher.Shell;

/// <summary>
/// Discord Rich Presence over the local Discord IPC pipe or socket.
/// </summary>
public static class Discord
{
    /// <summary>The names Discord's local connection uses: its pipe or socket, and where Unix keeps it.</summary>
    private static class Text
    {
        public static string IpcPipePrefix() => "discord-ipc-";
        public static string XdgRuntimeDir() => "XDG_RUNTIME_DIR";
        public static string Tmpdir() => "TMPDIR";
        public static string TmpFallback() => "/tmp";
        public static string InvalidDiscordFrame() => "The Discord connection sent a frame that is too large.";
    }

    public const string ApplicationId = "YOUR_DISCORD_APPLICATION_ID";

    /// <summary>
    /// Serializes every use of _pipe, so only one frame exchange is in flight at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static Stream? _pipe;
    private static Timer? Heartbeat;

    private static (string Details, string? State, DateTime Start)? _activity;
    private static bool _started;
    private static Instance? _playing;
    private static int? _gamePid;

    public static void Start()
    {
        // Must be set before Update, which returns early while _started is false.
        _started = true;
        Update();
        // The ??= keeps repeated Start calls from adding a second timer. Each tick resends the
        // current activity, which also reconnects after a dropped connection.
        Heartbeat ??= new Timer(_ => Update(), null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20));
    }

    public static void SetPlaying(Instance? instance, int? gamePid = null)
    {
        var settings = App.State.Core.Settings;
        _playing = instance;
        // A game PID is kept only alongside an instance. When it is null, Payload reports the
        // launcher's own process id.
        _gamePid = instance is null ? null : gamePid;
        // With DiscordShowInstance set, State is a localized prefix plus the instance name.
        // Otherwise it is the Midnight client label for Midnight client instances, or null. Start
        // is reset on every call, so the elapsed timer restarts.
        _activity = instance is null
            ? (App.T("hub.home"), null, DateTime.UtcNow)
            : ("Playing Minecraft " + instance.GameVersion,
                settings.DiscordShowInstance
                    ? (instance.MidnightClient ? App.T("loc:hub.playing_midnight") : App.T("loc:hub.playing_in"))
                        + instance.Name
                    : instance.MidnightClient ? App.T("loc:client.midnight") : null,
                DateTime.UtcNow);
        Update();
    }

    public static void Update()
    {
        if (!_started) return;
        _ = Task.Run(SyncAsync);
    }

    public static void Stop()
    {
        _started = false;
        Heartbeat?.Dispose();
        Heartbeat = null;
        // Blocks until any running sync releases the gate, so the stream is not disposed
        // mid-exchange.
        Gate.Wait();
        try
        {
            if (_pipe is not null)
            {
                // A null activity clears the presence. The send and its reply are waited on for at
                // most 500 ms.
                Send(_pipe, 1, Payload(null)).Wait(500);
                _pipe.Dispose();
            }
        }
        catch { }
        finally
        {
            _pipe = null;
            Gate.Release();
        }
    }

    private static async Task SyncAsync()
    {
        // A zero timeout drops this sync rather than queueing it when another holds the gate. The
        // next Update or timer tick catches up.
        if (!await Gate.WaitAsync(0)) return;
        try
        {
            // Rechecked under the gate because Stop may have run after Update queued this call.
            if (!_started) return;
            if (!App.State.Core.Settings.DiscordPresence)
            {
                // Clears the shown activity but keeps the connection open.
                if (_pipe is not null)
                    await Send(_pipe, 1, Payload(null));
                return;
            }

            // While the game itself is running it reports its own presence,
            // so the launcher drops its connection and leaves it alone.
            if (StillRunning())
            {
                _pipe?.Dispose();
                _pipe = null;
                return;
            }

            // A null result, for example when no Discord endpoint answers, means nothing is sent
            // this round.
            _pipe ??= await ConnectAsync();
            if (_pipe is null) return;
            // Falls back to the home activity when SetPlaying has not yet been called.
            _activity ??= (App.T("hub.home"), null, DateTime.UtcNow);
            await Send(_pipe, 1, Payload(_activity));
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException
            or SocketException or TimeoutException or OperationCanceledException)
        {
            // Discarding the stream makes the next sync run ConnectAsync again.
            _pipe?.Dispose();
            _pipe = null;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Whether the playing instance's game process is still alive, per the
    /// PID in the instance's `running.json`.
    /// </summary>
    private static bool StillRunning()
    {
        var instance = _playing;
        if (instance is null) return false;
        try
        {
            var path = Path.Combine(instance.MidnightDir, "running.json");
            if (!File.Exists(path)) return false;

            using var json = JsonDocument.Parse(File.ReadAllText(path));
            if (!json.RootElement.TryGetProperty("pid", out var pidProp) || !pidProp.TryGetInt32(out var pid))
                return false;

            // An id with no live process throws ArgumentException. This is caught below and
            // counted as not running.
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException
            or JsonException
            or ArgumentException
            or InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    private static async Task<Stream?> ConnectAsync()
    {
        // Tries discord-ipc-0 through discord-ipc-9 and returns the first endpoint that connects
        // and answers the handshake.
        for (var index = 0; index < 10; index++)
        {
            IDisposable? opened = null;
            try
            {
                Stream stream;
                if (OperatingSystem.IsWindows())
                {
                    var pipe = new NamedPipeClientStream(".", $@"{Text.IpcPipePrefix()}{index}",
                        PipeDirection.InOut, PipeOptions.Asynchronous);
                    opened = pipe;
                    // Each pipe gets 150 ms, so a miss on all ten costs about 1.5 s.
                    await pipe.ConnectAsync(150);
                    stream = pipe;
                }
                else
                {
                    // Looks for the socket in XDG_RUNTIME_DIR first, then TMPDIR, then /tmp.
                    var directory = Environment.GetEnvironmentVariable(Text.XdgRuntimeDir())
                        ?? Environment.GetEnvironmentVariable(Text.Tmpdir()) ?? Text.TmpFallback();
                    var path = Path.Combine(directory, $"{Text.IpcPipePrefix()}{index}");
                    if (!File.Exists(path)) continue;
                    var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                    opened = socket;
                    await socket.ConnectAsync(new UnixDomainSocketEndPoint(path));
                    stream = new NetworkStream(socket, ownsSocket: true);
                    // The NetworkStream now owns the socket, so disposing the stream also closes
                    // the socket.
                    opened = stream;
                }
                // Opcode 0 is the handshake frame; Send reads its one reply before frames with
                // opcode 1 are sent.
                await Send(stream, 0, JsonSerializer.Serialize(new { v = 1, client_id = ApplicationId }));
                return stream;
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or SocketException
                or UnauthorizedAccessException or OperationCanceledException) { opened?.Dispose(); }
        }
        return null;
    }

    private static string Payload((string Details, string? State, DateTime Start)? value)
    {
        object? activity = value is { } current
            ? new
            {
                details = current.Details,
                state = current.State,
                timestamps = new { start = new DateTimeOffset(current.Start).ToUnixTimeSeconds() },
                assets = new { large_image = "midnight_logo", large_text = App.T("loc:client.midnight") }
            }
            : null;
        // DefaultIgnoreCondition.Never keeps null members, so a cleared presence goes out as
        // "activity": null. Each message gets a fresh GUID nonce.
        return JsonSerializer.Serialize(new
        {
            cmd = "SET_ACTIVITY",
            args = new { pid = _gamePid ?? Environment.ProcessId, activity },
            nonce = Guid.NewGuid().ToString()
        }, new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.Never });
    }

    private static async Task Send(Stream stream, int operation, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        // For example, opcode 1 with a 300-byte body gives the header bytes 01 00 00 00 2C 01 00
        // 00.
        var header = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(header, operation);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), body.Length);
        // One 2-second budget covers the header write, the body write and the flush together.
        using var cancelWrite = new CancellationTokenSource(2000);
        await stream.WriteAsync(header, cancelWrite.Token);
        await stream.WriteAsync(body, cancelWrite.Token);
        await stream.FlushAsync(cancelWrite.Token);
        // Every sent frame waits for exactly one reply frame, which keeps each request paired with
        // its response.
        await Read(stream);
    }

    private static async Task Read(Stream stream)
    {
        using var cancelRead = new CancellationTokenSource(2000);
        var header = new byte[8];
        await stream.ReadExactlyAsync(header, cancelRead.Token);
        var next = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
        // Negative lengths and lengths above 1 MiB are rejected. The IOException ends up in the
        // catch filter of SyncAsync or ConnectAsync.
        if (next < 0 || next > 1024 * 1024) throw new IOException(Text.InvalidDiscordFrame());
        // The reply body is read only to consume it from the stream, then discarded.
        await stream.ReadExactlyAsync(new byte[next], cancelRead.Token);
    }
}
