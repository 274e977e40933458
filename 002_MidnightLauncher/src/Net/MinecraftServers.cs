using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Midnight.Launcher.Net;

/// <summary>
/// The game's server-list ping: a status handshake over TCP that answers with the player count, the
/// message of the day, the version and the icon, then a ping packet timed for the latency.
/// </summary>
public static class MinecraftServers
{
    /// <summary>The server's status, or null when it can't be reached or answers with something else.</summary>
    public static async Task<ServerStatus?> PingAsync(string address, CancellationToken ct)
    {
        var colon = address.LastIndexOf(':');
        var host = colon > 0 ? address[..colon] : address;
        var port = colon > 0 && ushort.TryParse(address[(colon + 1)..], out var p) ? p : (ushort)25565;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, timeout.Token);
            var stream = tcp.GetStream();
            // Handshake (protocol -1 = "any", next state 1 = status), then the empty status request.
            var hello = new List<byte>();
            VarInt(hello, 0); VarInt(hello, -1);
            var name = Encoding.UTF8.GetBytes(host);
            VarInt(hello, name.Length); hello.AddRange(name);
            hello.Add((byte)(port >> 8)); hello.Add((byte)port);
            VarInt(hello, 1);
            await SendAsync(stream, hello, timeout.Token);
            await SendAsync(stream, [0], timeout.Token);

            await ReadVarIntAsync(stream, timeout.Token);
            if (await ReadVarIntAsync(stream, timeout.Token) != 0) return null;
            var json = Encoding.UTF8.GetString(await ReadExactAsync(stream, await ReadVarIntAsync(stream, timeout.Token), timeout.Token));

            var clock = Stopwatch.StartNew();
            await SendAsync(stream, [1, 0, 0, 0, 0, 0, 0, 0, 0], timeout.Token);
            await ReadVarIntAsync(stream, timeout.Token);
            await ReadExactAsync(stream, 9, timeout.Token);
            return Parse(json, (int)clock.ElapsedMilliseconds);
        }
        catch (Exception e) when (e is SocketException or IOException or OperationCanceledException or FormatException
                                  or System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>The status JSON: the description is a string or a text component with "extra" parts.</summary>
    internal static ServerStatus? Parse(string json, int pingMs)
    {
        if (JsonNode.Parse(json) is not JsonObject root) return null;
        var favicon = (string?)root["favicon"];
        var comma = favicon?.IndexOf(',') ?? -1;
        return new ServerStatus(
            (int?)root["players"]?["online"] ?? 0,
            (int?)root["players"]?["max"] ?? 0,
            Text(root["description"]),
            (string?)root["version"]?["name"] ?? "",
            comma < 0 ? null! : Convert.FromBase64String(favicon![(comma + 1)..]),
            pingMs);
    }

    static string Text(JsonNode? node) => node switch
    {
        JsonValue v => v.ToString(),
        JsonObject o => Text(o["text"]) + string.Concat(o["extra"]?.AsArray().Select(Text) ?? []),
        JsonArray a => string.Concat(a.Select(Text)),
        _ => "",
    };

    static void VarInt(List<byte> to, int value)
    {
        var v = (uint)value;
        do
        {
            var b = (byte)(v & 0x7F);
            v >>= 7;
            to.Add(v != 0 ? (byte)(b | 0x80) : b);
        } while (v != 0);
    }

    static async Task SendAsync(Stream stream, List<byte> body, CancellationToken ct)
    {
        var packet = new List<byte>();
        VarInt(packet, body.Count);
        packet.AddRange(body);
        await stream.WriteAsync(packet.ToArray(), ct);
    }

    static async Task<int> ReadVarIntAsync(Stream stream, CancellationToken ct)
    {
        int value = 0;
        for (int shift = 0; shift < 35; shift += 7)
        {
            var b = (await ReadExactAsync(stream, 1, ct))[0];
            value |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0) return value;
        }
        throw new FormatException("VarInt too long");
    }

    static async Task<byte[]> ReadExactAsync(Stream stream, int count, CancellationToken ct)
    {
        var buffer = new byte[count];
        await stream.ReadExactlyAsync(buffer, ct);
        return buffer;
    }
}
