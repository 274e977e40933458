/*
 * Keeps one WebSocket open to an address built from the client's base URL and token, and turns
 * each complete JSON text frame into a type and body for Event subscribers. Start runs a
 * background loop that dials, runs a heartbeat beside the receive pump, and redials after every
 * ending until disposal. The heartbeat and AcknowledgeAsync both send through Write, whose
 * semaphore lets only one SendAsync run at a time. DisposeAsync cancels the shared stopping token,
 * aborts the socket and waits for the loop.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Midnight.Launcher.Services;

// Live events from the Services server on one WebSocket. A ping goes out every
// 25 seconds, and a receive that hears nothing for 75 seconds ends the
// connection. A lost connection is redialled after a jittered backoff that
// doubles per attempt and is capped at 30 seconds.
public sealed class EventStream : IAsyncDisposable
{
    private readonly CancellationTokenSource _stopping = new();
    private readonly ServicesClient _client;
    private readonly SemaphoreSlim _writing = new(1, 1);
    private ClientWebSocket? _socket;
    private Task? _loop;
    private Action<string, JsonNode?>? _onEvent;
    private Action<bool>? _onConnection;
    private bool _connected;

    public EventStream(ServicesClient client)
    {
        _client = client;
    }

    // Event: the frame's type and its body, on the receive thread.
    // ConnectionChanged: true once a socket is open, false when it ends.
    public event Action<string, JsonNode?>? Event
    {
        add => _onEvent += value;
        remove => _onEvent -= value;
    }

    public event Action<bool>? ConnectionChanged
    {
        add => _onConnection += value;
        remove => _onConnection -= value;
    }

    public bool Connected
    {
        get => _connected;
        private set => _connected = value;
    }

    public void Start()
    {
        // A second call finds _loop already set and starts nothing.
        _loop ??= Task.Run(RunAsync);
    }

    /// <summary>
    /// When no socket is open, Write returns without sending, so the acknowledgement is dropped.
    /// </summary>
    public Task AcknowledgeAsync(string conversationId, string messageId) =>
        Write(new JsonObject
        {
            ["type"] = "acknowledge",
            ["body"] = new JsonObject { ["conversationId"] = conversationId, ["messageId"] = messageId },
        }, _stopping.Token);

    private Uri Dialed()
    {
        UriBuilder builder = new(_client.BaseUrl + "ws");
        builder.Scheme = builder.Scheme == "https" ? "wss" : "ws";
        builder.Port = builder.Uri.IsDefaultPort ? -1 : builder.Port;
        builder.Query = "token=" + Uri.EscapeDataString(_client.Token ?? "");
        return builder.Uri;
    }

    private void SetConnected(bool connected)
    {
        // Raises ConnectionChanged only on a real change, so the false after a failed dial is not
        // reported.
        if (Connected != connected)
        {
            Connected = connected;
            _onConnection?.Invoke(connected);
        }
    }

    private async Task RunAsync()
    {
        // Counts failures since the last successful connect and is reset once a dial succeeds.
        int attempt = 0;
        while (!_stopping.IsCancellationRequested)
        {
            try
            {
                try
                {
                    _socket = new ClientWebSocket();
                    _socket.Options.SetRequestHeader("User-Agent", global::Midnight.Launcher.Net.Http.UserAgent);
                    using (CancellationTokenSource dial = CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token))
                    {
                        // The dial ends after 15 seconds or on disposal, whichever comes first.
                        dial.CancelAfter(TimeSpan.FromSeconds(15));
                        await _socket.ConnectAsync(Dialed(), dial.Token);
                    }
                    attempt = 0;
                    SetConnected(true);

                    using CancellationTokenSource attempted = CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token);
                    Task heartbeat = Heartbeat(attempted.Token);
                    try
                    {
                        await Pump(_socket, _stopping.Token);
                    }
                    finally
                    {
                        attempted.Cancel();
                        // The heartbeat has finished, with its cancellation swallowed, before the
                        // socket is disposed below.
                        await heartbeat.ContinueWith(static _ => { });
                    }
                }
                catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException)
                {
                }
            }
            finally
            {
                // Runs after every attempt, whether the dial failed or the connection later ended.
                SetConnected(false);
                _socket?.Dispose();
                _socket = null;
            }

            if (_stopping.IsCancellationRequested) break;
            ++attempt;
            // Attempts 1, 2 and 3 give bases of 1, 2 and 4 seconds, and from attempt 6 the base is
            // min(30, 32) = 30; the factor of 0.75 to 1.25 then gives 0.75–1.25 s first and
            // 22.5–37.5 s at the cap.
            double delay = Math.Min(30, Math.Pow(2, Math.Min(attempt - 1, 5))) * (0.75 + Random.Shared.NextDouble() * 0.5);
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(delay), _stopping.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    // Pings every 25 seconds until the attempt ends.
    private async Task Heartbeat(CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            // The delay comes first, so the first ping goes out 25 seconds after connecting;
            // cancellation throws out of the loop.
            await Task.Delay(TimeSpan.FromSeconds(25), stopping);
            await Write(new JsonObject { ["type"] = "ping" }, stopping);
        }
    }

    private async Task Pump(ClientWebSocket socket, CancellationToken stopping)
    {
        // Frames arrive in chunks of up to 16 KB and gather in message until EndOfMessage.
        byte[] buffer = new byte[16 * 1024];
        using MemoryStream message = new();
        while (socket.State == WebSocketState.Open)
        {
            // Each receive gives up after 75 seconds without a frame, which ends
            // the connection.
            using CancellationTokenSource receiving = CancellationTokenSource.CreateLinkedTokenSource(stopping);
            receiving.CancelAfter(TimeSpan.FromSeconds(75));
            WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, receiving.Token);
            // A close frame ends the pump, after which RunAsync disposes the socket and redials.
            if (result.MessageType == WebSocketMessageType.Close) break;
            message.Write(buffer, 0, result.Count);
            // Bounds memory against an endless fragmented message.
            if (message.Length > 1 << 20) break;
            if (!result.EndOfMessage) continue;
            // GetBuffer avoids a copy, and the length limits decoding to the written bytes.
            string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            message.SetLength(0);
            // A parse failure or an exception from an Event handler is swallowed, so one bad frame
            // or subscriber does not end the connection.
            try
            {
                JsonNode? parsed = JsonNode.Parse(text);
                string? type = parsed?["type"]?.GetValue<string>();
                // Frames without a type, and pong replies, are not passed on.
                if (type is null || type == "pong") continue;
                _onEvent?.Invoke(type, parsed!["body"]);
            }
            catch (Exception)
            {
            }
        }
    }

    private async Task Write(JsonObject frame, CancellationToken stopping)
    {
        // Reads _socket once so a redial replacing the field mid-call does not change which socket
        // is used.
        ClientWebSocket? socket = _socket;
        if (socket?.State != WebSocketState.Open) return;
        await _writing.WaitAsync(stopping);
        try
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, stopping);
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException)
        {
        }
        finally
        {
            _writing.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the loop from redialling; Abort unblocks a pending receive.
        _stopping.Cancel();
        try
        {
            _socket?.Abort();
        }
        catch (ObjectDisposedException)
        {
        }
        // Waits for the loop to finish, ignoring how it ended.
        if (_loop is not null) await _loop.ContinueWith(static _ => { });
    }
}
