// Stand-in for the Discord desktop client's Rich Presence connection (Shell/App.Discord.cs): the Unix socket
// discord-ipc-0 in the folder the launcher looks in ($XDG_RUNTIME_DIR, else $TMPDIR, else /tmp). It reads the frames
// the launcher writes (opcode and length as little-endian int32s, then JSON), answers the handshake with READY and each
// command with its nonce, and prints every activity it is handed ("null" when cleared) as one line.
// Start: dotnet run --project stubs/Discord   (with XDG_RUNTIME_DIR as the launcher has it)
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

var folder = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") ?? Environment.GetEnvironmentVariable("TMPDIR") ?? "/tmp";
await DiscordStandIn.ListenAsync(Path.Combine(folder, "discord-ipc-0"), Console.WriteLine, CancellationToken.None);

public static class DiscordStandIn
{
    /// <summary>Serves the socket at <paramref name="path"/> until cancelled, handing each activity set to <paramref name="seen"/>.</summary>
    public static async Task ListenAsync(string path, Action<string> seen, CancellationToken ct)
    {
        File.Delete(path);
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen();
        try
        {
            while (true) _ = ServeAsync(new NetworkStream(await listener.AcceptAsync(ct), true), seen);
        }
        catch (OperationCanceledException) { }
        finally { File.Delete(path); }
    }

    static async Task ServeAsync(NetworkStream stream, Action<string> seen)
    {
        using var _ = stream;
        var header = new byte[8];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
                await stream.ReadExactlyAsync(body);
                var frame = JsonNode.Parse(body)!;
                var activity = frame["args"]?["activity"];
                if (frame["cmd"]?.GetValue<string>() == "SET_ACTIVITY") seen(activity?.ToJsonString() ?? "null");
                var answer = BinaryPrimitives.ReadInt32LittleEndian(header) == 0
                    ? new JsonObject { ["cmd"] = "DISPATCH", ["evt"] = "READY", ["data"] = new JsonObject { ["v"] = 1 } }
                    : new JsonObject { ["cmd"] = frame["cmd"]?.DeepClone(), ["nonce"] = frame["nonce"]?.DeepClone(), ["data"] = activity?.DeepClone() };
                var reply = Encoding.UTF8.GetBytes(answer.ToJsonString());
                BinaryPrimitives.WriteInt32LittleEndian(header, 1);
                BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), reply.Length);
                await stream.WriteAsync(header);
                await stream.WriteAsync(reply);
            }
        }
        catch (Exception e) when (e is IOException or EndOfStreamException or SocketException or System.Text.Json.JsonException) { }
    }
}
