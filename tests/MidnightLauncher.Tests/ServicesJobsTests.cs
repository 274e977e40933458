/*
 * Exercises the launcher's own services client classes against a local services app: account
 * linking, sessions from a game token, the live event socket, friends and messages, crystals and
 * codes, news, the hosting relay and release updates. StandIn starts one shared app on a free
 * port, configured with release 9.9.9, and returns its base address with a trailing slash, to
 * which the tests append route names. Every SignIn call links a new player: it starts a link,
 * confirms the code through the app's link/confirm route, then polls for the token. The
 * event-stream test runs its own app on a fixed port so that it can stop and restart it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Configuration;
using Midnight.Launcher;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Hosting;
using Midnight.Launcher.Midnight;
using Midnight.Launcher.Net;
using Midnight.Launcher.Services;

namespace MidnightLauncher.Tests;

/// <summary>The launcher's own services jobs, through the core's classes, against the stand-in (stubs/Services).</summary>
public sealed class ServicesJobsTests
{
    /// <summary>One stand-in for these tests, offering a release newer than any launcher.</summary>
    internal static readonly Lazy<Task<string>> StandIn = new(async () =>
    {
        // The last argument sets the Release:Version configuration key from the command line.
        var app = ServicesStandIn.Build(["--urls", "http://127.0.0.1:0", "--Release:Version=9.9.9"]);
        await app.StartAsync();
        // The trailing slash lets callers append routes such as link/confirm directly.
        return app.Urls.First() + "/";
    });

    /// <summary>
    /// "p" plus the first eight hex digits of a new Guid, so players made across tests in the
    /// shared app get distinct names.
    /// </summary>
    private static string Name() => "p" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>A signed-in client for a new player, through a link code confirmed on the stand-in's route.</summary>
    internal static async Task<ServicesClient> SignIn(string url, string? name = null)
    {
        var start = await new ServicesClient(url).StartLinkAsync();
        (await Http.Client.PostAsJsonAsync(url + "link/confirm", new { code = start.Code, name = name ?? Name() })).EnsureSuccessStatusCode();
        // Polls with a fresh anonymous client, then builds the signed-in client from the token
        // that the poll returns.
        return new ServicesClient(url, (await new ServicesClient(url).PollLinkAsync(start.PollToken)).Token);
    }

    /// <summary>
    /// Waits up to 15 seconds for the next item; WaitAsync throws a TimeoutException if none
    /// arrives.
    /// </summary>
    private static Task<T> Soon<T>(ChannelReader<T> reader) => reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(15));

    [Fact]
    public async Task LinkCodeTurnsLinkedOnceConfirmed()
    {
        var url = await StandIn.Value;
        var anonymous = new ServicesClient(url);
        var start = await anonymous.StartLinkAsync();
        // Before the code is confirmed, the poll reports pending.
        Assert.Equal("pending", (await anonymous.PollLinkAsync(start.PollToken)).Status);
        await Http.Client.PostAsJsonAsync(url + "link/confirm", new { code = start.Code, name = "Quill" });
        var poll = await anonymous.PollLinkAsync(start.PollToken);
        Assert.Equal(("linked", "Quill"), (poll.Status, poll.User!.Name));
        // The token from the poll must identify the same user through MeAsync.
        Assert.Equal(poll.User.Uuid, (await new ServicesClient(url, poll.Token).MeAsync()).Uuid);
    }

    [JavaFact]
    public async Task SessionFromTheGameToken()
    {
        await OutsideJobsTests.StandIn.Value;
        var url = await StandIn.Value;
        var auth = new MicrosoftAuth(new LauncherSettings(), null!);
        var account = await auth.RedeemAsync(auth.CreateRequest(auth.EmbeddedRedirect), "Ember", new Progress<string>(), CancellationToken.None);
        // Trades the game token from the outside sign-in for a services session.
        var session = await new ServicesClient(url).SessionAsync(account.MinecraftToken!);
        Assert.Equal((account.Uuid, "Ember"), (session.User.Uuid, session.User.Name));
        // A token the outside app never issued is refused with a ServicesException.
        await Assert.ThrowsAsync<ServicesException>(() => new ServicesClient(url).SessionAsync("mc-forged"));
    }

    [Fact]
    public async Task EventStreamAnswersPingAndRedialsAfterARestart()
    {
        var state = new State(new ConfigurationBuilder().Build());
        // The probe grabs a free port and releases it at once, so the app can be built again later
        // on the same address.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string[] args = ["--urls", $"http://127.0.0.1:{port}"];
        // The same State is passed again at the rebuild below.
        var app = ServicesStandIn.Build(args, state);
        await app.StartAsync();
        var url = $"http://127.0.0.1:{port}/";
        var (ann, ben, cy) = (await SignIn(url), await SignIn(url), await SignIn(url));

        using (var raw = new ClientWebSocket())
        {
            // A raw socket, authenticated by the token in the query string, checks the ping and
            // pong exchange directly.
            await raw.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/ws?token={ann.Token}"), CancellationToken.None);
            await raw.SendAsync("""{"type":"ping"}"""u8.ToArray(), WebSocketMessageType.Text, true, CancellationToken.None);
            // 64 bytes are enough to hold the pong message.
            var buffer = new byte[64];
            var got = await raw.ReceiveAsync(buffer, CancellationToken.None);
            Assert.Equal("""{"type":"pong"}""", Encoding.UTF8.GetString(buffer, 0, got.Count));
        }

        // Unbounded channels, so TryWrite from the event handlers is never refused while the
        // channels are open.
        var connected = Channel.CreateUnbounded<bool>();
        var events = Channel.CreateUnbounded<string>();
        await using var stream = new EventStream(ann);
        stream.ConnectionChanged += up => connected.Writer.TryWrite(up);
        stream.Event += (type, _) => events.Writer.TryWrite(type);
        // A listener that throws costs only its own call: the next event still arrives.
        stream.Event += (_, _) => throw new InvalidOperationException("a listener's fault");
        stream.Start();
        // The first connection change must report the stream as up.
        Assert.True(await Soon(connected.Reader));
        await ben.SendFriendRequestAsync((await ann.MeAsync()).Uuid);
        Assert.NotNull(await Soon(events.Reader));
        // A second event after the throwing listener has run shows that the stream kept
        // delivering.
        await cy.SendFriendRequestAsync((await ann.MeAsync()).Uuid);
        Assert.NotNull(await Soon(events.Reader));

        await app.StopAsync();
        // Stopping the app must make the stream report down.
        Assert.False(await Soon(connected.Reader));
        app = ServicesStandIn.Build(args, state);
        await app.StartAsync();
        // After a restart on the same args and State, the stream must come back up by itself.
        Assert.True(await Soon(connected.Reader));
        await app.StopAsync();
    }

    [Fact]
    public async Task FriendsMessageAndABlockStopsMessages()
    {
        var url = await StandIn.Value;
        var (ann, ben) = (await SignIn(url), await SignIn(url));
        var (annId, benId) = ((await ann.MeAsync()).Uuid, (await ben.MeAsync()).Uuid);
        // Messages reach friends only (the default privacy), so a stranger's chat is refused.
        var chat = await ann.OpenDirectAsync(benId);
        Assert.Equal(403, (await Assert.ThrowsAsync<ServicesException>(() => ann.SendMessageAsync(chat.Id, "c1", "hi", null))).Status);

        await ann.SendFriendRequestAsync(benId);
        // The request shows up in Ben's incoming list with Ann's id.
        Assert.Equal(annId, Assert.Single((await ben.FriendsAsync()).Incoming).Uuid);
        await ben.AcceptAsync(annId);
        var sent = await ann.SendMessageAsync(chat.Id, "c2", "hello", null);
        Assert.Equal("hello", Assert.Single(await ben.MessagesAsync(chat.Id, null, null, 50)).Body);
        // The unread count is 1 after one message.
        Assert.Equal(1, Assert.Single(await ben.ConversationsAsync()).Unread);
        // Passing the sent message's id as the second argument returns no messages.
        Assert.Empty(await ben.MessagesAsync(chat.Id, sent.Id, null, 50));

        await ben.BlockAsync(annId);
        // Blocking also ends the friendship from Ann's side.
        Assert.Empty((await ann.FriendsAsync()).Friends);
        // The refusal carries the error code blocked.
        Assert.Equal("blocked", (await Assert.ThrowsAsync<ServicesException>(() => ann.SendMessageAsync(chat.Id, "c3", "still there?", null))).Code);
    }


    [Fact]
    public async Task CrystalsComeFromTheStudioCodesAndDailyReward()
    {
        var url = await StandIn.Value;
        var (buyer, other, studio) = (await SignIn(url), await SignIn(url), await SignIn(url, "Nova"));
        // Picks the first priced item; a new player cannot pay for it, which gives status 402.
        var item = (await buyer.ShopAsync()).Items.First(i => i.Price > 0);
        Assert.Equal(402, (await Assert.ThrowsAsync<ServicesException>(() => buyer.BuyAsync(item.Id))).Status);

        var claimed = await buyer.ClaimDailyAsync();
        // The first daily claim makes up the whole balance, since a new player starts with no
        // crystals.
        Assert.Equal(claimed.Crystals, claimed.Balance);
        var again = await Assert.ThrowsAsync<ServicesException>(() => buyer.ClaimDailyAsync());
        // A second claim right away is refused with a positive RetryAfter.
        Assert.True(again.RetryAfter > 0);

        // Only studio accounts make codes; a code's uses run out.
        await Assert.ThrowsAsync<ServicesException>(() => buyer.StudioCreateCodeAsync(null, 5000, null, 1, null));
        // The account named Nova is allowed to create codes.
        var code = await studio.StudioCreateCodeAsync(null, 5000, null, 1, null);
        // Redeeming adds the code's 5000 crystals to the balance from the daily claim.
        Assert.Equal(claimed.Balance + 5000, (await buyer.RedeemAsync(code.Code)).Balance);
        // Another player redeeming the spent code gets status 410.
        Assert.Equal(410, (await Assert.ThrowsAsync<ServicesException>(() => other.RedeemAsync(code.Code))).Status);

        var bought = await buyer.BuyAsync(item.Id);
        Assert.True(bought.Cosmetic!.Owned);
        Assert.Contains((await buyer.LibraryAsync()).Cosmetics, c => c.Id == item.Id);
    }

    [Fact]
    public async Task OnlyTheOwnerPublishesNews()
    {
        var url = await StandIn.Value;
        var (owner, player) = (await SignIn(url, "Owner"), await SignIn(url));
        var post = new { title = "Patch", content = "Notes", images = Array.Empty<string>(), category = "news", pinned = false, comments = true, notify = true };
        // A player who is not the owner gets status 403.
        Assert.Equal(403, (await Assert.ThrowsAsync<ServicesException>(() => player.CommunityAsync("postNews", post))).Status);
        // The account named Owner may post; its reply carries the new post's id.
        var id = (await owner.CommunityAsync("postNews", post))["id"]!.GetValue<string>();
        Assert.Equal("Patch", (await player.CommunityAsync("getPost", new { id }))["title"]!.GetValue<string>());
        // Publishing with notify on puts an announcement notification in other players' lists.
        Assert.Contains((await player.NotificationsAsync()).Notifications, n => n.Kind == "announcement");
    }

    [Fact]
    public async Task HostingRelayCarriesBytesBothWays()
    {
        var url = await StandIn.Value;
        var host = await SignIn(url);
        // A unique world name, so reruns against the shared app do not clash.
        var name = "w" + Guid.NewGuid().ToString("N")[..8];
        await host.HostCreateAsync(name);
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        // The token is passed as a delegate, so the tunnel reads it each time it calls.
        var tunnel = new HostTunnel(url, () => host.Token, name, ((IPEndPoint)server.LocalEndpoint).Port);
        tunnel.Start();
        SharedWorldSetup.World world;
        // Polls up to 100 times, 100 ms apart, until the world reports Online and carries the
        // relay's address.
        for (var i = 0; !(world = SharedWorldSetup.Read(await host.WorldAsync(name))).Online; i++)
        {
            Assert.True(i < 100, "the relay never came up");
            await Task.Delay(100);
        }

        using var player = new TcpClient();
        await player.ConnectAsync(IPEndPoint.Parse(world.Address));
        // The local server accepts the relay's connection only after the player has connected
        // through it.
        using var hosted = await server.AcceptTcpClientAsync();
        var buffer = new byte[5];
        await player.GetStream().WriteAsync("hello"u8.ToArray());
        await hosted.GetStream().ReadExactlyAsync(buffer);
        Assert.Equal("hello", Encoding.ASCII.GetString(buffer));
        await hosted.GetStream().WriteAsync("world"u8.ToArray());
        // Bytes cross in both directions: the player's bytes reach the hosted side, and the hosted
        // side's answer comes back.
        await player.GetStream().ReadExactlyAsync(buffer);
        Assert.Equal("world", Encoding.ASCII.GetString(buffer));
        await tunnel.StopAsync();
        server.Stop();
    }

    [Fact]
    public async Task ReleaseOffersAnUpdateWhoseFilesMatchTheirHashes()
    {
        var client = await SignIn(await StandIn.Value);
        // ReleaseSource is static, so this points every later release check in the process at this
        // client's address and token.
        ReleaseSource.Services = () => (client.BaseUrl, client.Token!);
        // 0.0.1 is older than the app's 9.9.9, so an update is offered; checking from 9.9.9 itself
        // gives null.
        var update = await LauncherUpdater.CheckAsync("0.0.1");
        Assert.Equal("9.9.9", update!.Version);
        Assert.Null(await LauncherUpdater.CheckAsync("9.9.9"));

        var folder = Directory.CreateTempSubdirectory("midnight-release-").FullName;
        var program = Path.Combine(folder, "program");
        var pieces = update.PieceListFile!;
        // Both files are downloaded with their expected SHA-256 values and bearer tokens.
        await new Downloader().RunAsync([
            new DownloadItem(update.Url, program, update.Size) { Sha256 = update.Sha256, Bearer = update.Bearer },
            new DownloadItem(pieces.Url, program + ".pieces", pieces.Size) { Sha256 = pieces.Sha256, Bearer = pieces.Bearer }], null, CancellationToken.None);
        // The downloaded piece list must name the same hash as the program file.
        Assert.Equal(update.Sha256, PieceList.Parse(File.ReadAllText(program + ".pieces")).Sha256);
        // The client mod's latest release comes from the same source and reports 9.9.9 as well.
        Assert.Equal("9.9.9", (await ClientMod.LatestReleaseAsync(ClientMod.GameVersion, CancellationToken.None))!.Version);
        Directory.Delete(folder, true);
    }
}
