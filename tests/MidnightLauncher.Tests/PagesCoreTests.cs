/*
 * Checks three core pieces directly, without a window: moving an instance to another game version,
 * the server list ping, and reading saved servers. The ping test runs a one-connection TCP server
 * that speaks length-prefixed packets built with VarInt, SendAsync and ReadPacketAsync. The
 * servers.dat test builds NBT bytes by hand using Name. Each test works under its own temporary
 * folder, removed on Dispose.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Midnight.Launcher;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Net;

namespace MidnightLauncher.Tests;

/// <summary>The core pieces the pages call: moving an instance to another version, the server list ping, servers.dat.</summary>
public sealed class PagesCoreTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("midnight-test-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public async Task MoveCarriesPickedPartsAndPutsTheRestAside()
    {
        var manager = new InstanceManager(new MidnightPaths(root));
        var old = manager.Create("Pack", "1.20.1", null, false, "grass");
        Directory.CreateDirectory(Path.Combine(old.Saves, "World"));
        File.WriteAllText(Path.Combine(old.Saves, "World", "level.dat"), "w");
        File.WriteAllText(Path.Combine(old.GameDir, "options.txt"), "o");
        Directory.CreateDirectory(old.Screenshots);
        File.WriteAllText(Path.Combine(old.Screenshots, "a.png"), "p");
        Directory.CreateDirectory(Path.Combine(old.GameDir, "logs"));
        File.WriteAllText(Path.Combine(old.GameDir, "logs", "latest.log"), "l");

        // Parts lists only what the old instance has worth moving, in this order; the logs are not
        // offered.
        var parts = VersionMove.Parts(old);
        Assert.Equal([MovePart.Worlds, MovePart.MinecraftSettings, MovePart.Screenshots], parts.Select(p => p.Part));

        // Carries Worlds and MinecraftSettings but not Screenshots.
        var result = await VersionMove.MoveAsync(manager, old, "1.21", null, null, false,
            [MovePart.Worlds, MovePart.MinecraftSettings], null, false, null, CancellationToken.None);

        // Old is null and the old folder is gone, so the move replaced the instance instead of
        // copying it; only one instance remains.
        Assert.Null(result.Old);
        Assert.Equal("1.21", result.Moved.GameVersion);
        Assert.True(File.Exists(Path.Combine(result.Moved.Saves, "World", "level.dat")));
        Assert.True(File.Exists(Path.Combine(result.Moved.GameDir, "options.txt")));
        // Logs are never carried over.
        Assert.False(Directory.Exists(Path.Combine(result.Moved.GameDir, "logs")));
        Assert.False(Directory.Exists(old.Folder));
        // The screenshots were not carried, so they are put aside rather than deleted.
        Assert.True(File.Exists(Path.Combine(result.KeptTo, "screenshots", "a.png")));
        Assert.Single(manager.List());
    }

    [Fact]
    public async Task PingReadsStatusTextComponentsAndTimesThePong()
    {
        // Port 0 makes the listener take a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            // The first two packets are only read, not checked.
            await ReadPacketAsync(stream); // handshake
            await ReadPacketAsync(stream); // status request
            var json = Encoding.UTF8.GetBytes("""{"version":{"name":"1.21"},"players":{"max":20,"online":3},"description":{"text":"Hi ","extra":[{"text":"there"}]},"favicon":"data:image/png;base64,AQID"}""");
            // The status body is packet id 0, then the JSON length as a VarInt, then the JSON;
            // SendAsync prefixes the length of the whole body.
            await SendAsync(stream, [0, .. VarInt(json.Length), .. json]);
            var ping = await ReadPacketAsync(stream);
            // Echoes the ping packet unchanged, which the client times as the pong.
            await SendAsync(stream, ping);
        });

        var status = await MinecraftServers.PingAsync("127.0.0.1:" + port, CancellationToken.None);
        await server;
        listener.Stop();

        Assert.NotNull(status);
        // Motd "Hi there" shows the description's text and its extra parts joined in order.
        Assert.Equal((3, 20, "Hi there", "1.21"), (status.Online, status.Max, status.Motd, status.Version));
        // The favicon's base64 data must decode to the bytes listed here.
        Assert.Equal([1, 2, 3], status.Icon);
        // The listener is stopped, so this ping gets no connection and must yield null instead of
        // throwing.
        Assert.Null(await MinecraftServers.PingAsync("127.0.0.1:" + port, CancellationToken.None));
    }

    [Fact]
    public void SavedServersReadsTheListAndSkipsEntriesWithoutAddress()
    {
        // The root is a compound tag (10) with an empty name, that is, a zero length in two bytes.
        var nbt = new List<byte> { 10, 0, 0 };
        // A list tag (9) named servers, whose elements are compounds (10), followed by a four-byte
        // big-endian count of 2.
        nbt.AddRange([9, .. Name("servers"), 10, 0, 0, 0, 2]);
        // The first entry has string tags (8) for name, ip and icon, a byte tag (1) hidden with
        // value 0, then the end tag 0.
        nbt.AddRange([8, .. Name("name"), .. Name("Home"), 8, .. Name("ip"), .. Name("mc.example:25566"), 8, .. Name("icon"), .. Name("AQID"), 1, .. Name("hidden"), 0, 0]);
        // The second entry has only a name before its end tag, so it has no ip and must be
        // skipped.
        nbt.AddRange([8, .. Name("name"), .. Name("Broken"), 0]);
        // Closes the root compound.
        nbt.Add(0);
        File.WriteAllBytes(Path.Combine(root, "servers.dat"), nbt.ToArray());

        var servers = SavedServers.Read(root);

        var only = Assert.Single(servers);
        Assert.Equal(("Home", "mc.example:25566"), (only.Name, only.Address));
        Assert.Equal([1, 2, 3], only.Icon);
        // A folder with no servers.dat gives an empty list.
        Assert.Empty(SavedServers.Read(Path.Combine(root, "missing")));
    }

    /// <summary>
    /// Writes a two-byte big-endian length, then the UTF-8 bytes, the string form NBT uses for
    /// names and values; "Home" becomes 0, 4 and then its four bytes. Lengths above 65535 lose
    /// their high bits.
    /// </summary>
    private static byte[] Name(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        return [(byte)(bytes.Length >> 8), (byte)bytes.Length, .. bytes];
    }

    /// <summary>
    /// Seven bits per byte, lowest first, with the top bit set while more bytes follow: 300 becomes
    /// 0xAC, 0x02. The value must be non-negative, because on an int the arithmetic shift never
    /// reaches zero for a negative one.
    /// </summary>
    private static byte[] VarInt(int value)
    {
        var bytes = new List<byte>();
        do
        {
            var b = (byte)(value & 0x7F);
            value >>= 7;
            bytes.Add(value != 0 ? (byte)(b | 0x80) : b);
        } while (value != 0);
        return bytes.ToArray();
    }

    private static async Task SendAsync(Stream stream, byte[] body) => await stream.WriteAsync(VarInt(body.Length).Concat(body).ToArray());

    /// <summary>
    /// Reads the VarInt length one byte at a time and then exactly that many body bytes;
    /// ReadExactlyAsync throws if the stream ends first.
    /// </summary>
    private static async Task<byte[]> ReadPacketAsync(Stream stream)
    {
        int length = 0, shift = 0, b;
        do
        {
            b = stream.ReadByte();
            length |= (b & 0x7F) << shift;
            shift += 7;
        } while ((b & 0x80) != 0);
        var body = new byte[length];
        await stream.ReadExactlyAsync(body);
        return body;
    }
}
