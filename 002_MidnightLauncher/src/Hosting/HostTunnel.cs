/*
 * Keeps a local TCP port reachable from the backend by holding one WebSocket open and relaying
 * many streams over it. Start runs a reconnect loop that connects with the current token and hands
 * the socket to Run, which reads messages and sends each frame to a per-stream channel, while
 * SendLoop drains a shared bounded outbox onto the socket. Each Open frame starts StartStream,
 * which connects to the loopback port, writes inbound chunks to it and frames local reads back
 * into the outbox. Connection state, the problem text and the live stream count are shared across
 * these tasks, and Changed is raised when they move. StopAsync cancels the single token source
 * that all of them observe.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;

using Midnight.Launcher.Net;

namespace Midnight.Launcher.Hosting;

/// <summary>
/// The host's end of a reverse TCP tunnel through the services backend. A single WebSocket to
/// the backend carries every message: 1-byte type (open = 1, data = 2, close = 3), 4-byte
/// big-endian stream id and the payload for data frames. Each open stream gets its own inbound
/// channel, so streams are interleaved without head-of-line blocking, and reads from the local
/// port pace against the bounded outbound queue. Frames travel as binary messages and the token
/// is sent in the Authorization header, not in the URL.
/// </summary>
public sealed class HostTunnel
{
    /// <summary>
    /// Values of the first frame byte, written by Frame and switched on in Run, which ignores any
    /// other type byte.
    /// </summary>
    public const byte Open = 1;
    public const byte Data = 2;
    public const byte Close = 3;

    private readonly string _servicesUrl;
    /// <summary>
    /// Read again on every connection attempt, so a replaced token is used after the next
    /// reconnect; null means not signed in.
    /// </summary>
    private readonly Func<string?> _token;
    private readonly string _name;
    private readonly int _port;
    private readonly CancellationTokenSource _cancel = new();
    private Task? _task;
    private bool _connected;
    private string? _problem;
    private Action? _changed;
    /// <summary>
    /// Changed only through Interlocked in StartStream; volatile so Streams sees the latest count
    /// from any thread.
    /// </summary>
    private volatile int _streams;

    public HostTunnel(string servicesUrl, Func<string?> token, string name, int port)
    {
        // Trailing slashes are removed here because Address appends TunnelApi.Path directly to
        // this string.
        _servicesUrl = servicesUrl.TrimEnd('/');
        _token = token;
        _name = name;
        _port = port;
    }

    public bool Connected
    {
        get => _connected;
        private set => _connected = value;
    }

    public string? Problem
    {
        get => _problem;
        private set => _problem = value;
    }

    public int Streams => _streams;

    public event Action? Changed
    {
        add
        {
            // Lock-free add: combine with the value last read and publish it with CompareExchange;
            // if another thread swapped the delegate in between, retry with the value it left.
            Action? changed = _changed;
            Action? newChanged;
            do
            {
                newChanged = changed;
                Action? combined = (Action?)Delegate.Combine(newChanged, value);

                changed = Interlocked.CompareExchange(ref _changed, combined, newChanged);
            }
            while (changed != newChanged);
        }
        remove
        {
            // Same retry loop as add, with Delegate.Remove instead of Combine.
            Action? changed = _changed;
            Action? newChanged;
            do
            {
                newChanged = changed;
                Action? removed = (Action?)Delegate.Remove(newChanged, value);

                changed = Interlocked.CompareExchange(ref _changed, removed, newChanged);
            }
            while (changed != newChanged);
        }
    }

    public void Start()
    {
        // A second call keeps the existing task instead of starting another loop.
        _task ??= Task.Run(ReconnectLoop);
    }

    public async Task StopAsync()
    {
        // Cancellation ends the backoff delay, a pending connect and Run. The wait is capped at 3
        // s and any error is swallowed. Since _task is kept, Start does nothing afterwards, so the
        // tunnel cannot be restarted.
        _cancel.Cancel();

        if (_task is not null)
        {
            try
            {
                await _task.WaitAsync(TimeSpan.FromSeconds(3));
            }
            catch (Exception)
            {
            }
        }
    }

    public Uri Address()
    {
        UriBuilder builder = new(_servicesUrl + TunnelApi.Path);
        builder.Scheme = builder.Scheme == Uri.UriSchemeHttps ? Uri.UriSchemeWss : Uri.UriSchemeWs;
        builder.Port = builder.Uri.IsDefaultPort ? -1 : builder.Port;
        builder.Query = TunnelApi.Query + Uri.EscapeDataString(_name);

        return builder.Uri;
    }

    private void SetState(bool connected, string? problem)
    {
        // Notifies only on a real change, so repeated failures with the same message raise Changed
        // once.
        if (Connected == connected && Problem == problem)
        {
            return;
        }

        Connected = connected;
        Problem = problem;
        _changed?.Invoke();
    }

    private async Task ReconnectLoop()
    {
        int failures = 0;

        while (!_cancel.IsCancellationRequested)
        {
            // A new ClientWebSocket for each attempt, since one instance connects only once; it is
            // disposed in finally.
            ClientWebSocket socket = new();

            try
            {
                string? key = _token();

                // No connection is tried; the loop still falls through to the backoff delay and
                // retries later.
                if (key is null)
                {
                    SetState(false, Messages.NotSignedIn);
                }
                else
                {
                    socket.Options.SetRequestHeader(HttpHeaders.UserAgent, Http.UserAgent);
                    socket.Options.SetRequestHeader("Authorization", "Bearer " + key);
                    // Keeps the handshake's HTTP status so the catch below can tell 401 and 403
                    // apart from other failures.
                    socket.Options.CollectHttpResponseDetails = true;
                    socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);

                    using (CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token))
                    {
                        // The 15 s limit covers only the handshake; Run is given _cancel.Token
                        // without a timeout.
                        attempt.CancelAfter(TimeSpan.FromSeconds(15));

                        await socket.ConnectAsync(Address(), attempt.Token);
                    }

                    // Failures reset only after a successful connect, so the first retry after a
                    // dropped session waits 1 s.
                    failures = 0;
                    SetState(true, null);

                    await Run(socket, _cancel.Token);
                }
            }
            catch (Exception) when (_cancel.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                // Exceptions thrown after a completed handshake have no 401 or 403 status, so they
                // fall to CouldNotReachBackend.
                switch (socket.HttpStatusCode)
                {
                    case HttpStatusCode.Unauthorized:
                        SetState(false, Messages.BackendSessionInvalid);
                        break;
                    case HttpStatusCode.Forbidden:
                        SetState(false, Messages.BackendHostingPermissionMissing);
                        break;
                    default:
                        SetState(false, Messages.CouldNotReachBackend);
                        break;
                }
            }
            finally
            {
                socket.Dispose();
            }

            if (_cancel.IsCancellationRequested)
            {
                break;
            }

            // Still true only when Run returned normally (a close message or a socket no longer
            // open); a thrown error has already cleared it above.
            if (Connected)
            {
                SetState(false, Messages.BackendConnectionLost);
            }

            int attempts = failures++;
            // Delay is min(30, 2^min(attempts, 5)) seconds: attempts 0, 1, 2, 3 and 4 give 1, 2,
            // 4, 8 and 16 s, and 5 or more gives 32, capped to 30.
            TimeSpan delay = TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, Math.Min(attempts, 5))));

            try
            {
                await Task.Delay(delay, _cancel.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        // Reached only on cancellation, so both the flag and the problem are cleared.
        SetState(false, null);
    }

    private async Task Run(ClientWebSocket socket, CancellationToken cancel)
    {
        using CancellationTokenSource link = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // Cancelled by SendLoop when a send fails and by the finally below, which stops receiving
        // and every stream task that shares this token.
        CancellationToken token = link.Token;

        // At most 1024 queued frames, and Wait mode makes stream readers block on WriteAsync when
        // the socket falls behind; SendLoop is the only reader.
        Channel<byte[]> outbox = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(1024)
        {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.Wait
        });

        ConcurrentDictionary<int, Channel<byte[]>> streams = new();
        Task sender = Task.Run(() => SendLoop(socket, outbox, link, token));
        // Messages larger than 64 KiB are put together from several ReceiveAsync calls in the loop
        // below.
        byte[] buffer = new byte[64 * 1024];

        try
        {
            while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
            {
                using MemoryStream message = new();

                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return;
                    }

                    message.Write(buffer, 0, result.Count);

                    if (result.EndOfMessage)
                    {
                        break;
                    }
                }

                // Messages shorter than the 5-byte header are dropped.
                if (message.Length >= 5)
                {
                    // GetBuffer returns the backing array, which can be longer than the message,
                    // so payload length comes from message.Length.
                    byte[] raw = message.GetBuffer();
                    // Big-endian stream id: bytes 00 00 01 02 give 258.
                    int id = raw[1] << 24 | raw[2] << 16 | raw[3] << 8 | raw[4];

                    switch (raw[0])
                    {
                        case Open:
                            // Unbounded, so dispatch in this loop never waits on a slow local
                            // connection.
                            Channel<byte[]> replies = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });

                            // A repeated Open for a live id is ignored; StartStream runs without
                            // being awaited and catches its own errors.
                            if (streams.TryAdd(id, replies))
                            {
                                _ = StartStream(id, replies, outbox.Writer, streams, token);
                            }

                            break;
                        case Data:
                            if (streams.TryGetValue(id, out Channel<byte[]>? destination))
                            {
                                // Copied because buffer is reused by the next receive; Data for an
                                // unknown id is dropped.
                                destination.Writer.TryWrite(raw.AsSpan(5, (int)message.Length - 5).ToArray());
                            }

                            break;
                        case Close:
                            if (streams.TryRemove(id, out Channel<byte[]>? closed))
                            {
                                // Completing the channel ends that stream's writer task, which
                                // shuts its local socket. Because the id is already removed,
                                // StartStream sends no Close back.
                                closed.Writer.TryComplete();
                            }

                            break;
                    }
                }
            }
        }
        finally
        {
            // Cancel first so stream tasks and the sender stop, then complete every channel, then
            // give the sender up to 1 s.
            link.Cancel();

            foreach (Channel<byte[]> stream in streams.Values)
            {
                stream.Writer.TryComplete();
            }

            outbox.Writer.TryComplete();

            try
            {
                await sender.WaitAsync(TimeSpan.FromSeconds(1));
            }
            catch (Exception)
            {
            }
        }
    }

    private async Task SendLoop(ClientWebSocket socket, Channel<byte[]> outbox, CancellationTokenSource link, CancellationToken cancel)
    {
        try
        {
            await foreach (byte[] frame in outbox.Reader.ReadAllAsync(cancel))
            {
                // Each frame goes out as one complete binary message.
                await socket.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary, true, cancel);
            }
        }
        catch (Exception)
        {
            // Any send failure or cancellation cancels the link, which aborts Run's pending
            // receive and leads to a reconnect.
            link.Cancel();
        }
    }

    private async Task StartStream(int id, Channel<byte[]> replies, ChannelWriter<byte[]> outbox, ConcurrentDictionary<int, Channel<byte[]>> streams, CancellationToken cancel)
    {
        // Counted before the local connect, so Streams includes streams still connecting.
        Interlocked.Increment(ref _streams);
        _changed?.Invoke();

        using TcpClient client = new() { NoDelay = true };

        try
        {
            // If the local port refuses, the catch swallows it and finally still removes the id
            // and sends Close to the remote side.
            await client.ConnectAsync(IPAddress.Loopback, _port, cancel);

            NetworkStream socket = client.GetStream();

            // Copies inbound chunks to the local socket. When the channel completes or the token
            // is cancelled, it shuts the socket both ways, which also ends the read loop below.
            Task reader = Task.Run(async () =>
            {
                try
                {
                    await foreach (byte[] chunk in replies.Reader.ReadAllAsync(cancel))
                    {
                        await socket.WriteAsync(chunk, cancel);
                    }
                }
                finally
                {
                    try
                    {
                        client.Client.Shutdown(SocketShutdown.Both);
                    }
                    catch (Exception)
                    {
                    }
                }
            }, cancel);

            byte[] buffer = new byte[32768];

            while (true)
            {
                // Zero bytes means the local side closed its end.
                int received = await socket.ReadAsync(buffer, cancel);

                if (received <= 0)
                {
                    break;
                }

                // Waits while the outbox is full, pacing local reads against the WebSocket.
                await outbox.WriteAsync(Frame(Data, id, buffer.AsSpan(0, received)), cancel);
            }

            // After local EOF, chunks already queued are still written before the reader finishes;
            // the wait for it is capped at 1 s.
            replies.Writer.TryComplete();

            await Task.WhenAny(reader, Task.Delay(1000, cancel));
        }
        catch (Exception)
        {
        }
        finally
        {
            Interlocked.Decrement(ref _streams);

            // Succeeds only when Run has not already removed the id for a remote Close, so Close
            // is sent only for streams the remote side has not closed.
            if (streams.TryRemove(id, out _))
            {
                // Waits for room in the outbox; the Close frame is lost only when the connection
                // itself is ending and the outbox is cancelled or completed.
                try
                {
                    await outbox.WriteAsync(Frame(Close, id, ReadOnlySpan<byte>.Empty), cancel);
                }
                catch (Exception)
                {
                }
            }

            // Raised after the decrement so listeners see the reduced count.
            _changed?.Invoke();
        }
    }

    public static byte[] Frame(byte type, int id, ReadOnlySpan<byte> payload)
    {
        // Header is 5 bytes: Frame(Data, 258, [0xAA]) gives 02 00 00 01 02 AA, and Close frames
        // carry an empty payload.
        byte[] frame = new byte[5 + payload.Length];

        frame[0] = type;
        frame[1] = (byte)(id >> 24);
        frame[2] = (byte)(id >> 16);
        frame[3] = (byte)(id >> 8);
        frame[4] = (byte)id;

        payload.CopyTo(frame.AsSpan(5));

        return frame;
    }
}
