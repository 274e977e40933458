// Stand-in for the launcher's own web services (setting ServicesUrl): the HTTP routes of ServicesClient.Routes as
// JSON with a bearer token, refusals as non-2xx {code, message} with Retry-After, the live event stream at
// ws?token= and the hosting relay at TunnelApi.Path, which exposes each connected host's server on a local TCP port.
// Start: dotnet run --project stubs/Services -- --urls http://127.0.0.1:5080
// Sign-in by game token asks the sign-in stand-in, so start it with MIDNIGHT_OUTSIDE set as for the launcher.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Midnight.Launcher.Hosting;
using Midnight.Launcher.Services;
using R = Midnight.Launcher.Services.ServicesClient.Routes;

ServicesStandIn.Build(args).Run();

public static class ServicesStandIn
{
    /// <summary>The stand-in as a web app on the addresses given with --urls; a state handed in carries over, as across a restart.</summary>
    public static WebApplication Build(string[] args, State? state = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var s = state ?? new State(app.Configuration);
        var stopping = app.Lifetime.ApplicationStopping;
        app.UseWebSockets();
        app.Use(async (c, next) =>
        {
            var socket = c.WebSockets.IsWebSocketRequest;
            if (!socket) await s.Gate.WaitAsync();
            try
            {
                s.Base = $"{c.Request.Scheme}://{c.Request.Host}/";
                await next();
            }
            catch (Refused r)
            {
                c.Response.StatusCode = r.Status;
                if (r.Retry is { } retry) c.Response.Headers.RetryAfter = retry.ToString();
                await c.Response.WriteAsJsonAsync(new { code = r.Code, message = r.Message });
            }
            finally
            {
                if (!socket) s.Gate.Release();
            }
        });
        Map(app, s);
        app.Map("/ws", (Delegate)((HttpContext c) => EventsAsync(c, s, stopping)));
        app.Map(TunnelApi.Path, (Delegate)((HttpContext c) => RelayAsync(c, s, stopping)));
        return app;
    }

    static void Map(WebApplication app, State s)
    {
        User U(HttpContext c) => s.Auth(c);
        User Studio(HttpContext c) { var u = U(c); s.Studio(u); return u; }
        IResult Done() => Results.NoContent();
        string Str(JsonObject b, string k) => State.Str(b, k) ?? "";

        app.MapGet("/" + R.Ping, () => new { time = DateTime.UtcNow });
        app.MapPost("/" + R.Session, (JsonObject b) => s.SessionAsync(State.Str(b, "minecraftToken")));
        app.MapPost("/" + R.Logout, (HttpContext c) => { U(c); s.Logout(c); return Done(); });
        app.MapGet("/" + R.Me, (HttpContext c) => s.Me(U(c)));
        app.MapPost("/" + R.LinkStart, () => s.StartLink());
        app.MapPost("/" + R.LinkPoll, (JsonObject b) => s.PollLink(State.Str(b, "pollToken")));
        app.MapPost("/link/confirm", (JsonObject b) => s.ConfirmLink(State.Str(b, "code"), State.Str(b, "name")));

        app.MapPost("/" + R.Presence, (HttpContext c, JsonObject b) => { s.SetPresence(U(c), State.Str(b, "status"), State.Str(b, "server")); return Done(); });
        app.MapGet("/" + R.Privacy, (HttpContext c) => U(c).Privacy);
        app.MapPut("/" + R.Privacy, (HttpContext c, PrivacySettings b) => { U(c).Privacy = b; return Done(); });
        app.MapGet("/" + R.Profiles + "{uuid}", (HttpContext c, string uuid) => s.Profile(U(c), uuid));
        app.MapGet("/users", (HttpContext c, string? query) => s.Search(U(c), query));
        app.MapGet("/" + R.Friends, (HttpContext c) => s.Friends(U(c)));
        app.MapDelete("/" + R.Friends + "/{uuid}", (HttpContext c, string uuid) => { s.Unfriend(U(c), uuid); return Done(); });
        app.MapPost("/" + R.FriendRequests + "{uuid}", (HttpContext c, string uuid) => { s.Request(U(c), uuid); return Done(); });
        app.MapPost("/" + R.FriendRequests + "{uuid}/accept", (HttpContext c, string uuid) => { s.Accept(U(c), uuid); return Done(); });
        app.MapPost("/" + R.FriendRequests + "{uuid}/decline", (HttpContext c, string uuid) => { s.Decline(U(c), uuid); return Done(); });
        app.MapDelete("/" + R.FriendRequests + "{uuid}", (HttpContext c, string uuid) => { s.Cancel(U(c), uuid); return Done(); });
        app.MapPost("/" + R.Blocks + "{uuid}", (HttpContext c, string uuid) => { s.Block(U(c), uuid, true); return Done(); });
        app.MapDelete("/" + R.Blocks + "{uuid}", (HttpContext c, string uuid) => { s.Block(U(c), uuid, false); return Done(); });
        app.MapPost("/" + R.Reports, (HttpContext c, JsonObject b) => { s.Report(U(c), b); return Done(); });
        app.MapGet("/" + R.Notifications, (HttpContext c) => s.Notifications(U(c)));
        app.MapPost("/" + R.NotificationsRead, (HttpContext c, JsonObject b) => { s.ReadNotes(U(c), b["ids"]); return Done(); });
        app.MapPost("/" + R.NotificationsDelete, (HttpContext c, JsonObject b) => { s.DeleteNotes(U(c), b["ids"]); return Done(); });

        const string chat = "/" + R.Conversations + "/{id}";
        app.MapGet("/" + R.Conversations, (HttpContext c) => s.Conversations(U(c)));
        app.MapPost("/" + R.Conversations, (HttpContext c, JsonObject b) => s.Group(U(c), State.Str(b, "name"), b["members"]));
        app.MapPost("/" + R.Direct + "{uuid}", (HttpContext c, string uuid) => s.Direct(U(c), uuid));
        app.MapMethods(chat, ["PATCH"], (HttpContext c, string id, JsonObject b) => s.Rename(U(c), id, State.Str(b, "name")));
        app.MapPost(chat + "/members", (HttpContext c, string id, JsonObject b) => s.AddMember(U(c), id, State.Str(b, "uuid")));
        app.MapPost(chat + "/invites", (HttpContext c, string id, JsonObject b) => s.AddMember(U(c), id, State.Str(b, "uuid")));
        app.MapPut(chat + "/members/{uuid}", (HttpContext c, string id, string uuid, JsonObject b) => s.SetRole(U(c), id, uuid, State.Str(b, "role")));
        app.MapDelete(chat + "/members/{uuid}", (HttpContext c, string id, string uuid) => { s.RemoveMember(U(c), id, uuid); return Done(); });
        app.MapPost(chat + "/leave", (HttpContext c, string id) => { s.Leave(U(c), id); return Done(); });
        app.MapGet(chat + "/messages", (HttpContext c, string id, string? before, string? after, int? limit) => s.Messages(U(c), id, before, after, limit));
        app.MapPost(chat + "/messages", (HttpContext c, string id, JsonObject b) => s.Send(U(c), id, State.Str(b, "clientId"), State.Str(b, "body"), State.Str(b, "inviteServer")));
        app.MapPost(chat + "/read", (HttpContext c, string id, JsonObject b) => { s.Seen(U(c), id, State.Str(b, "message"), true); return Done(); });
        app.MapGet("/" + R.Invites, (HttpContext c) => s.Invites(U(c)));
        app.MapPost("/" + R.Invites + "/{name}", (HttpContext c, string name) => { s.Vouch(U(c), name); return Done(); });

        app.MapGet("/" + R.Party, (HttpContext c) => s.PartyNow(U(c)));
        app.MapPost("/" + R.PartyInvite, (HttpContext c, JsonObject b) => s.PartyInvite(U(c), Str(b, "uuid"), b["accept"]?.GetValue<bool>() ?? true));
        app.MapPost("/" + R.PartyLeave, (HttpContext c) => { s.LeaveParty(U(c)); return Done(); });
        app.MapPost("/" + R.Party + "/leader", (HttpContext c, JsonObject b) => s.Lead(U(c), State.Str(b, "uuid"), false));
        app.MapPost("/" + R.Party + "/kick", (HttpContext c, JsonObject b) => s.Lead(U(c), State.Str(b, "uuid"), true));

        app.MapGet("/" + R.Library, (HttpContext c) => s.Library(U(c)));
        app.MapPost("/" + R.Equip + "{slot}", (HttpContext c, string slot, JsonObject b) => { s.Equip(U(c), slot, b); return Done(); });
        app.MapPost("/" + R.Adjust, (HttpContext c, JsonObject b) => { s.Adjust(U(c), b); return Done(); });
        app.MapGet("/textures/{hash}", (string hash) => s.Texture(hash) is { } png ? Results.File(png, "image/png") : Results.NotFound());
        app.MapGet("/" + R.Shop, (HttpContext c) => s.Shop(U(c)));
        app.MapPost("/" + R.Buy, (HttpContext c, JsonObject b) => s.Buy(U(c), State.Str(b, "cosmeticId")));
        app.MapPost("/" + R.Gift, (HttpContext c, JsonObject b) => s.Gift(U(c), State.Str(b, "cosmeticId"), State.Str(b, "uuid")));
        app.MapPost("/" + R.Redeem, (HttpContext c, JsonObject b) => s.Redeem(U(c), State.Str(b, "code")));
        app.MapPost("/" + R.Bundles + "{id}/purchase", (HttpContext c, string id) => s.BuyBundle(U(c), id));
        app.MapGet("/" + R.Daily, (HttpContext c) => s.Daily(U(c)));
        app.MapPost("/" + R.DailyClaim, (HttpContext c) => s.ClaimDaily(U(c)));
        app.MapGet("/" + R.CrystalPacks, (HttpContext c) => { U(c); return s.CrystalPacks(); });
        app.MapPost("/" + R.CrystalCheckout, (HttpContext c, JsonObject b) => { U(c); return s.Checkout(State.Str(b, "pack"), State.Num(b, "amount")); });
        app.MapPost("/" + R.PassCheckout, (HttpContext c) => { U(c); return s.Checkout("medium", null); });
        app.MapGet("/checkout/{id}", (string id) => s.CheckoutPage(id) is { } page ? Results.Content(page, "text/html") : Results.NotFound());
        app.MapGet("/" + R.Season, (HttpContext c) => s.Season(U(c)));
        app.MapGet("/" + R.Achievements, (HttpContext c) => s.Achievements(U(c)));
        app.MapGet("/" + R.Wrapped, (HttpContext c) => s.Wrapped(U(c)));
        app.MapPost("/" + R.PassBuy, (HttpContext c) => { s.BuyPass(U(c)); return Done(); });

        const string item = "/" + R.Studio + "/{id}";
        app.MapGet("/" + R.Studio, (HttpContext c) => { Studio(c); return s.StudioList(); });
        app.MapPost("/" + R.Studio, (HttpContext c, JsonObject b) => { var u = Studio(c); var made = s.Create(b); u.Owned.Add(made.Id); return made; });
        app.MapMethods(item, ["PATCH"], (HttpContext c, string id, JsonObject b) => { Studio(c); return s.StudioUpdate(id, b); });
        app.MapPut(item + "/texture", (HttpContext c, string id, JsonObject b) => { Studio(c); return s.StudioTexture(id, b); });
        app.MapPut(item + "/price", (HttpContext c, string id, JsonObject b) => { Studio(c); return s.StudioPrice(id, b); });
        app.MapDelete(item, (HttpContext c, string id) => { Studio(c); s.StudioDelete(id); return Done(); });
        app.MapGet(item + "/grants", (HttpContext c, string id) => { Studio(c); return s.Grants(id); });
        app.MapPost(item + "/grants", (HttpContext c, string id, JsonObject b) => s.Grant(Studio(c), id, State.Str(b, "player")));
        app.MapDelete(item + "/grants/{uuid}", (HttpContext c, string id, string uuid) => { s.Revoke(Studio(c), id, uuid); return Done(); });
        app.MapGet("/" + R.StudioCodes, (HttpContext c) => { Studio(c); return s.Codes(); });
        app.MapPost("/" + R.StudioCodes, (HttpContext c, JsonObject b) => s.CreateCode(Studio(c), b));
        app.MapDelete("/" + R.StudioCodes + "/{code}", (HttpContext c, string code) => { Studio(c); s.DeleteCode(code); return Done(); });
        app.MapPost("/" + R.StudioCrystals, (HttpContext c, JsonObject b) => s.GiveCrystals(Studio(c), b));
        app.MapGet("/" + R.StudioBundles, (HttpContext c) => s.StudioBundles(Studio(c)));
        app.MapPost("/" + R.StudioBundles, (HttpContext c, JsonObject b) => s.CreateBundle(Studio(c), b));
        app.MapDelete("/" + R.StudioBundles + "/{id}", (HttpContext c, string id) => { Studio(c); s.DeleteBundle(id); return Done(); });

        app.MapMethods("/" + R.Owner + "{**path}", ["GET", "POST", "PUT", "DELETE"], async (HttpContext c, string? path) =>
        {
            var u = U(c);
            s.Owner(u);
            var text = await new StreamReader(c.Request.Body).ReadToEndAsync();
            var body = text.Length > 0 ? JsonNode.Parse(text) : null;
            return s.OwnerCall(u, c.Request.Method, path ?? "", body);
        });
        app.MapPost("/" + R.Community + "{action}", (HttpContext c, string action, JsonObject b) => s.Community(U(c), action, b));
        app.MapGet("/community/images/{id}/{index:int}", (string id, int index) => s.PostImage(id, index) is { } image ? Results.File(image, "image/png") : Results.NotFound());
        app.MapGet("/" + R.Discord, (HttpContext c) => s.DiscordLink(U(c)));
        app.MapPost("/" + R.DiscordCode, (HttpContext c) => s.DiscordCode(U(c)));
        app.MapPost("/discord/link/confirm", (JsonObject b) => s.ConfirmDiscord(State.Str(b, "code"), State.Str(b, "name")));
        app.MapGet("/" + R.Giveaway, (HttpContext c) => s.GiveawayJson(U(c)));
        app.MapPost("/giveaway/start", (HttpContext c, JsonObject b) => s.StartGiveaway(U(c), b));
        app.MapPost("/" + R.GiveawayJoin, (HttpContext c) => s.JoinGiveaway(U(c)));
        app.MapPost("/" + R.GiveawayHere, (HttpContext c) => { s.Here(U(c)); return Done(); });
        app.MapPost("/" + R.GiveawayChat, (HttpContext c, JsonObject b) => { s.GiveawayChat(U(c), State.Str(b, "text")); return Done(); });

        app.MapGet("/" + R.Hosting, (HttpContext c) => s.Hosting(U(c)));
        app.MapPost("/" + R.Hosting, (HttpContext c, JsonObject b) => s.Reserve(U(c), State.Str(b, "name")));
        app.MapGet("/hosting/name", (HttpContext c, string? name) => s.NameFree(U(c), name));
        app.MapDelete("/" + R.Hosting + "/{name}", (HttpContext c, string name) => { s.Unreserve(U(c), name); return Done(); });
        app.MapGet("/" + R.Worlds + "{name}", (HttpContext c, string name) => { U(c); return s.World(name); });
        app.MapPost("/" + R.Worlds + "{name}", (HttpContext c, string name, JsonObject b) => s.Publish(U(c), name, b));
        app.MapGet("/" + R.Addons, (HttpContext c) => { U(c); return s.Addons(c.Request.Query); });
        app.MapGet("/addons/{**path}", (HttpContext c, string path) =>
            s.Served("addons/" + path, path.StartsWith("files/")) is { } data ? Results.File(data, path.EndsWith(".png") ? "image/png" : "application/octet-stream") : Results.NotFound());
        app.MapGet("/" + R.Cheats, (HttpContext c) => { U(c); return s.CheatList(); });
        app.MapPost("/" + R.CheatReports, (HttpContext c, JsonObject b) => { s.CheatReport(U(c), b); return Done(); });
        app.MapGet("/" + Midnight.Launcher.ReleaseSource.Route, (HttpContext c) => { U(c); return s.Release(State.Bearer(c)!); });
        app.MapGet("/releases/files/{name}", (HttpContext c, string name) =>
        {
            U(c);
            return s.Served("releases/files/" + name, false) is { } data ? Results.File(data, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound();
        });
    }

    /// <summary>The live event stream: frames {type, body} out, pong for ping, acknowledgements in.</summary>
    static async Task<IResult> EventsAsync(HttpContext c, State s, CancellationToken stopping)
    {
        User u;
        try { u = State.Admit(await s.Locked(() => s.ByToken(c.Request.Query["token"]))); }
        catch (Refused r) { return Results.StatusCode(r.Status); }
        if (!c.WebSockets.IsWebSocketRequest) return Results.BadRequest();
        using var ws = await c.WebSockets.AcceptWebSocketAsync();
        using var end = CancellationTokenSource.CreateLinkedTokenSource(stopping, c.RequestAborted);
        var outbox = Channel.CreateUnbounded<string>();
        await s.Locked(() => s.Attach(u, outbox));
        var sending = Task.Run(async () =>
        {
            await foreach (var frame in outbox.Reader.ReadAllAsync(end.Token))
                await ws.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, end.Token);
        });
        try
        {
            var buffer = new byte[64 * 1024];
            while (ws.State == WebSocketState.Open)
            {
                var got = await ws.ReceiveAsync(buffer, end.Token);
                if (got.MessageType == WebSocketMessageType.Close) break;
                var frame = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, got.Count));
                if (State.Str(frame, "type") == "ping") outbox.Writer.TryWrite("""{"type":"pong"}""");
                else if (State.Str(frame, "type") == "acknowledge")
                    await s.Locked(() => s.Seen(u, State.Str(frame?["body"], "conversationId"), State.Str(frame?["body"], "messageId"), false));
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or System.Text.Json.JsonException) { }
        finally
        {
            ws.Abort();
            outbox.Writer.TryComplete();
            await s.Locked(() => s.Detach(u, outbox));
        }
        await sending.ContinueWith(_ => { });
        return Results.Empty;
    }

    /// <summary>
    /// The hosting relay: takes the host's socket for a name it holds and listens on a local TCP port for the players;
    /// each player's connection becomes a stream of frames [1 open|2 data|3 close][4-byte big-endian id][payload].
    /// </summary>
    static async Task<IResult> RelayAsync(HttpContext c, State s, CancellationToken stopping)
    {
        Hosted? host;
        try { host = await s.Locked(() => s.HostFor(State.Admit(s.ByToken(State.Bearer(c))), c.Request.Query[TunnelApi.Query.TrimEnd('=')].ToString())); }
        catch (Refused r) { return Results.StatusCode(r.Status); }
        if (host is null) return Results.StatusCode(403);
        if (!c.WebSockets.IsWebSocketRequest) return Results.BadRequest();
        using var ws = await c.WebSockets.AcceptWebSocketAsync();
        using var end = CancellationTokenSource.CreateLinkedTokenSource(stopping, c.RequestAborted);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var players = new ConcurrentDictionary<int, TcpClient>();
        var writing = new SemaphoreSlim(1, 1);
        var ids = 0;
        async Task Send(byte type, int id, ReadOnlyMemory<byte> payload)
        {
            await writing.WaitAsync(end.Token);
            try { await ws.SendAsync(HostTunnel.Frame(type, id, payload.Span), WebSocketMessageType.Binary, true, end.Token); }
            finally { writing.Release(); }
        }
        async Task Carry(int id, TcpClient player)
        {
            var buffer = new byte[32 * 1024];
            try
            {
                for (int n; (n = await player.GetStream().ReadAsync(buffer, end.Token)) > 0;)
                    await Send(HostTunnel.Data, id, buffer.AsMemory(0, n));
                if (players.TryRemove(id, out _)) await Send(HostTunnel.Close, id, default);
            }
            catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or WebSocketException or ObjectDisposedException) { }
            player.Dispose();
        }
        await s.Locked(() => host.Port = ((IPEndPoint)listener.LocalEndpoint).Port);
        var accepting = Task.Run(async () =>
        {
            while (!end.IsCancellationRequested)
            {
                var player = await listener.AcceptTcpClientAsync(end.Token);
                var id = Interlocked.Increment(ref ids);
                players[id] = player;
                await Send(HostTunnel.Open, id, default);
                _ = Carry(id, player);
            }
        });
        try
        {
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            while (ws.State == WebSocketState.Open)
            {
                message.SetLength(0);
                WebSocketReceiveResult got;
                do
                {
                    got = await ws.ReceiveAsync(buffer, end.Token);
                    if (got.MessageType == WebSocketMessageType.Close) return Results.Empty;
                    message.Write(buffer, 0, got.Count);
                } while (!got.EndOfMessage);
                var frame = message.ToArray();
                if (frame.Length < 5 || !players.TryGetValue(BinaryPrimitives.ReadInt32BigEndian(frame.AsSpan(1)), out var player)) continue;
                if (frame[0] == HostTunnel.Data) await player.GetStream().WriteAsync(frame.AsMemory(5), end.Token);
                else if (frame[0] == HostTunnel.Close && players.TryRemove(BinaryPrimitives.ReadInt32BigEndian(frame.AsSpan(1)), out _)) player.Client.Shutdown(SocketShutdown.Both);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException or SocketException) { }
        finally
        {
            end.Cancel();
            listener.Stop();
            ws.Abort();
            foreach (var player in players.Values) player.Dispose();
            await s.Locked(() => host.Port = null);
            await accepting.ContinueWith(_ => { });
        }
        return Results.Empty;
    }
}

public sealed partial class State
{
    /// <summary>Runs a change under the gate, for the sockets, which the per-request gate doesn't cover.</summary>
    public async Task<T> Locked<T>(Func<T> change)
    {
        await Gate.WaitAsync();
        try { return change(); }
        finally { Gate.Release(); }
    }

    public Task Locked(Action change) => Locked(() => { change(); return 0; });
}
