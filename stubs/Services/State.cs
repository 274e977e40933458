// Stand-in for the launcher's own web services, the part that keeps the players: accounts and sessions (from a
// Minecraft game token checked against the sign-in services, or a link code confirmed through the stand-in route
// link/confirm), presence, friends, requests and blocks, conversations and messages, the party, notifications,
// vouch invites and the live event stream. Everything is held in memory and every answer is worked out from it.
// Keys and event names the app reads through its hidden string table are taken from that same table (S).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Services;
using S = Resources.StringTable;

/// <summary>A refusal the services answer with: a non-2xx status and <c>{code, message}</c>, with Retry-After when given.</summary>
public sealed class Refused(int status, string code, string message, int? retry = null) : Exception(message)
{
    public int Status => status;
    public string Code => code;
    public int? Retry => retry;
}

/// <summary>One player as the services know them.</summary>
public sealed class User(string uuid, string name)
{
    public string Uuid = uuid, Name = name, About = "";
    public bool Studio, Pass;
    public long Crystals, Xp;
    public int Streak, GiftsUsed, Sent, Level, FreeInvites = 3;
    public DateOnly? Claimed;
    public DateOnly GiftDay;
    public DateTime Joined = DateTime.UtcNow, Here;
    public DateTime? Muted, Banned, PlayingSince;
    public string? Discord, VouchedBy;
    public PlayerTag? Tag;
    public Presence Presence = new();
    public Equipped Equipped = new();
    public PrivacySettings Privacy = new();
    public HashSet<string> Owned = [], Friends = [], Blocked = [], Rewarded = [];
    public Dictionary<string, DateTime> Incoming = [], Unlocked = [];
    public Dictionary<DateOnly, double> Played = [];
    public Dictionary<string, double> ServerMinutes = [];
    public List<Notification> Notes = [];
    public List<CrystalChange> Ledger = [];
    public Queue<DateTime> Recent = new();
}

public sealed partial class State
{
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    /// <summary>The privacy value that keeps messages and profiles to friends (PrivacySettings' default for messages).</summary>
    const string FriendsOnly = "friends";
    /// <summary>One request at a time changes the state.</summary>
    public readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>The address the current request came to, for the absolute addresses in answers.</summary>
    public string Base = "";
    readonly DateTime started = DateTime.UtcNow;
    readonly string ownerName;
    readonly Dictionary<string, User> users = [];
    readonly Dictionary<string, (string Uuid, DateTime Expires)> sessions = [];
    readonly Dictionary<string, Link> links = [];
    readonly Dictionary<string, List<Channel<string>>> streams = [];
    readonly List<Chat> chats = [];
    readonly List<Party> parties = [];
    readonly List<(string Id, string Party, string From, string To)> partyInvites = [];
    readonly List<(long Id, string From, string To, DateTime At)> vouches = [];
    readonly List<JsonObject> reports = [];
    long next = 1000;

    sealed class Link { public string Poll = "", Code = ""; public DateTime Expires; public string? Uuid, Token; }
    sealed class Chat { public string Id = "", Kind = ""; public string? Name; public List<Member> Members = []; public List<Message> Messages = []; public Dictionary<string, long> Read = []; public DateTime Updated = DateTime.UtcNow; }
    sealed class Party { public string Id = "", Leader = ""; public List<string> Members = []; }

    string NextId() => (++next).ToString();
    static string Random(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
    static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow);
    static DateTime Tomorrow => DateTime.UtcNow.Date.AddDays(1);

    public State(IConfiguration config)
    {
        ownerName = config["Owner"] ?? "Owner";
        Player(ownerName);
        foreach (var name in (config["Studio"] ?? "Nova").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            Player(name).Studio = true;
        SeedShop();
        SeedWorld(config);
    }

    // ── helpers ────────────────────────────────────────────────────────────

    /// <summary>
    /// A JSON object of these keys. ServicesClient reads answers case-insensitively, so of two placeholder keys that
    /// differ only in case (aBx, aBX) the first is written and stands for both.
    /// </summary>
    static JsonObject J(params (string K, JsonNode? V)[] kv)
    {
        var o = new JsonObject();
        foreach (var (k, v) in kv)
            if (!o.Any(p => p.Key.Equals(k, StringComparison.OrdinalIgnoreCase))) o[k] = v;
        return o;
    }

    static JsonNode? N(object? o) => JsonSerializer.SerializeToNode(o, Web);
    public static string? Str(JsonNode? b, string k) => b?[k] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    public static long? Num(JsonNode? b, string k) => b?[k] is JsonValue v && v.TryGetValue(out long n) ? n : null;
    static bool? Flag(JsonNode? b, string k) => b?[k] is JsonValue v && v.TryGetValue(out bool f) ? f : null;
    static UserRef Ref(User u) => new() { Uuid = u.Uuid, Name = u.Name };
    static JsonObject Who(User u) => J((S.aN(), u.Name), (S.aK(), u.Uuid), ("username", u.Name));

    /// <summary>The uuid a player name has here: the sign-in stand-in's (an MD5 of the name), the configured owner's being the app's first owner uuid.</summary>
    string UuidOf(string name) => name.Equals(ownerName, StringComparison.OrdinalIgnoreCase) ? S.av()
        : Midnight.Launcher.Accounts.Account.Dashed(Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(name.ToLowerInvariant()))));

    /// <summary>The player of this name, known from now on if new.</summary>
    User Player(string name) => User(UuidOf(name), name);

    User User(string uuid, string name)
    {
        if (!users.TryGetValue(uuid, out var u)) users[uuid] = u = new User(uuid, name);
        return u;
    }

    User Get(string uuid) => users.TryGetValue(uuid, out var u) ? u : throw new Refused(404, "not_found", "No such player.");
    User? Named(string name) => users.Values.FirstOrDefault(u => u.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    static bool IsOwner(User u) => u.Uuid == S.av() || u.Uuid == S.aW();

    void Charge(User u, long delta, string reason)
    {
        if (u.Crystals + delta < 0) throw new Refused(402, "balance", "Not enough crystals.");
        u.Crystals += delta;
        u.Ledger.Add(new CrystalChange { Delta = delta, Reason = reason, At = DateTime.UtcNow });
    }

    /// <summary>At most ten sends in ten seconds.</summary>
    static void Throttle(User u)
    {
        var now = DateTime.UtcNow;
        while (u.Recent.Count > 0 && now - u.Recent.Peek() > TimeSpan.FromSeconds(10)) u.Recent.Dequeue();
        if (u.Recent.Count >= 10) throw new Refused(429, "slow_down", "Slow down a little.", (int)Math.Ceiling(10 - (now - u.Recent.Peek()).TotalSeconds));
        u.Recent.Enqueue(now);
    }

    // ── sessions ───────────────────────────────────────────────────────────

    string Session(User u)
    {
        var token = Random(24);
        sessions[token] = (u.Uuid, DateTime.UtcNow.AddDays(30));
        return token;
    }

    public User? ByToken(string? token) =>
        token is not null && sessions.TryGetValue(token, out var s) && s.Expires > DateTime.UtcNow ? users[s.Uuid] : null;

    /// <summary>The holder of the request's bearer token; 401 without one, 403 while banned.</summary>
    public User Auth(HttpContext c) => Admit(ByToken(Bearer(c)));

    /// <summary>The request's token: after "Bearer", or after the core downloader's own word for it (Http.Bearer).</summary>
    public static string? Bearer(HttpContext c) =>
        c.Request.Headers.Authorization.ToString().Split(' ', 2) is [var scheme, var token] && (scheme == "Bearer" || scheme == ya.aeh.eL()) ? token : null;

    public static User Admit(User? u)
    {
        if (u is null) throw new Refused(401, "unauthorized", "Sign in again.");
        if (u.Banned > DateTime.UtcNow) throw new Refused(403, S.W(), S.w() + u.Banned.Value.ToString("O"));
        return u;
    }

    SessionResponse Answer(User u, string token) => new() { Token = token, ExpiresAt = sessions[token].Expires, User = Me(u) };
    public ServicesUser Me(User u) => new() { Uuid = u.Uuid, Name = u.Name, Studio = u.Studio || IsOwner(u) };

    /// <summary>A session for the holder of a Minecraft token: the token is checked the way the real services do, by asking the game's profile service (sent to the sign-in stand-in by the MIDNIGHT_OUTSIDE redirect).</summary>
    public async Task<SessionResponse> SessionAsync(string? minecraftToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, MicrosoftAuth.Minecraft + "minecraft/profile");
        request.Headers.Authorization = new("Bearer", minecraftToken ?? "");
        JsonNode? profile = null;
        try
        {
            using var response = await Midnight.Launcher.Net.Http.Client.SendAsync(request);
            if (response.IsSuccessStatusCode) profile = JsonNode.Parse(await response.Content.ReadAsStringAsync());
        }
        catch (HttpRequestException) { }
        if (Str(profile, "id") is not { } id || Str(profile, "name") is not { } name)
            throw new Refused(401, "invalid_token", "The game token was not accepted.");
        var u = User(Midnight.Launcher.Accounts.Account.Dashed(id), name);
        u.Name = name;
        return Answer(u, Session(u));
    }

    public void Logout(HttpContext c) => sessions.Remove(Bearer(c) ?? "");

    public LinkStart StartLink()
    {
        var link = new Link { Poll = Random(16), Code = Convert.ToHexString(RandomNumberGenerator.GetBytes(3)), Expires = DateTime.UtcNow.AddMinutes(10) };
        links[link.Code] = link;
        return new() { Code = link.Code, PollToken = link.Poll, ExpiresAt = link.Expires };
    }

    public LinkPoll PollLink(string? poll)
    {
        var link = links.Values.FirstOrDefault(l => l.Poll == poll) ?? throw new Refused(404, "not_found", "No such link.");
        return link.Token is { } token ? new() { Status = "linked", Token = token, ExpiresAt = sessions[token].Expires, User = Me(users[link.Uuid!]) }
            : new() { Status = link.Expires < DateTime.UtcNow ? "expired" : "pending" };
    }

    /// <summary>Stand-in route for the game's side of linking: the code shown to the player is confirmed as that player.</summary>
    public JsonObject ConfirmLink(string? code, string? name)
    {
        if (code is null || !links.TryGetValue(code.ToUpperInvariant(), out var link) || link.Expires < DateTime.UtcNow || link.Token is not null)
            throw new Refused(404, "not_found", "No such code, or it has expired or been used.");
        if (string.IsNullOrWhiteSpace(name)) throw new Refused(400, "name", "Give the player's name.");
        var u = Player(name.Trim());
        (link.Uuid, link.Token) = (u.Uuid, Session(u));
        return J(("status", "linked"), ("uuid", u.Uuid), ("name", u.Name));
    }

    // ── events ─────────────────────────────────────────────────────────────

    public void Attach(User u, Channel<string> outbox)
    {
        lock (streams) (streams.TryGetValue(u.Uuid, out var list) ? list : streams[u.Uuid] = []).Add(outbox);
    }

    /// <summary>Drops a closed stream; the last one going takes the player offline.</summary>
    public void Detach(User u, Channel<string> outbox)
    {
        lock (streams)
            if (!streams.TryGetValue(u.Uuid, out var list) || !list.Remove(outbox) || list.Count > 0) return;
        SetPresence(u, "offline", null);
    }

    bool Online(string uuid) { lock (streams) return streams.TryGetValue(uuid, out var l) && l.Count > 0; }

    void Push(string uuid, string type, JsonNode? body = null)
    {
        var frame = J(("type", type), ("body", body)).ToJsonString();
        lock (streams)
            if (streams.TryGetValue(uuid, out var list))
                foreach (var outbox in list) outbox.Writer.TryWrite(frame);
    }

    void PushAll(string type, JsonNode? body = null)
    {
        string[] online;
        lock (streams) online = [.. streams.Keys];
        foreach (var uuid in online) Push(uuid, type, body?.DeepClone());
    }

    /// <summary>The app's word for a notification kind in the live event (its panel reads the plain kinds).</summary>
    static string Hidden(string kind) => kind switch
    {
        "friend_request" => S.am(), "friend_accepted" => S.aP(), "gift" => S.aV(), "season_level" => S.at(), _ => kind,
    };

    void Notify(User to, string kind, JsonObject data)
    {
        var note = new Notification { Id = NextId(), Kind = kind, Data = data, CreatedAt = DateTime.UtcNow };
        to.Notes.Add(note);
        Push(to.Uuid, S.ae(), J((S.al(), Hidden(kind)), (S.aM(), data.DeepClone())));
    }

    // ── presence ───────────────────────────────────────────────────────────

    public void SetPresence(User u, string? status, string? server)
    {
        var now = DateTime.UtcNow;
        if (u.PlayingSince is { } since)
        {
            var minutes = (now - since).TotalMinutes;
            u.Played[Today] = u.Played.GetValueOrDefault(Today) + minutes;
            if (u.Presence.Server is { } was) u.ServerMinutes[was] = u.ServerMinutes.GetValueOrDefault(was) + minutes;
        }
        var playing = status == S.ags();
        u.PlayingSince = playing ? now : null;
        var moved = u.Presence.Server != server;
        u.Presence = new Presence { Status = status ?? "offline", Server = server, Since = now };
        foreach (var f in u.Friends)
            Push(f, S.ab(), J((S.aK(), u.Uuid), (S.ab(), N(Shown(u)))));
        if (moved && PartyOf(u) is { } p && p.Leader == u.Uuid)
            foreach (var m in p.Members) Push(m, S.aE(), J((S.en(), server)));
    }

    /// <summary>The presence others see: the server only where the player shares it.</summary>
    static Presence Shown(User u) => u.Privacy.ShareServer ? u.Presence : new() { Status = u.Presence.Status, Since = u.Presence.Since };

    // ── friends ────────────────────────────────────────────────────────────

    public FriendsList Friends(User u) => new()
    {
        Friends = [.. u.Friends.Select(Get).Select(f => new Person { Uuid = f.Uuid, Name = f.Name, Presence = Shown(f), Tag = f.Tag })],
        Incoming = [.. u.Incoming.Select(r => new FriendRequest { Uuid = r.Key, Name = Get(r.Key).Name, CreatedAt = r.Value })],
        Outgoing = [.. users.Values.Where(o => o.Incoming.ContainsKey(u.Uuid)).Select(o => new FriendRequest { Uuid = o.Uuid, Name = o.Name, CreatedAt = o.Incoming[u.Uuid] })],
        Blocked = [.. u.Blocked.Select(b => Ref(Get(b)))],
    };

    static void NotBlocked(User a, User b)
    {
        if (a.Blocked.Contains(b.Uuid) || b.Blocked.Contains(a.Uuid)) throw new Refused(403, "blocked", "One of you has blocked the other.");
    }

    public void Request(User u, string uuid)
    {
        var to = Get(uuid);
        if (to == u) throw new Refused(400, "self", "That's you.");
        NotBlocked(u, to);
        if (u.Friends.Contains(uuid)) throw new Refused(409, "friends", "You are friends already.");
        if (u.Incoming.ContainsKey(uuid)) { Accept(u, uuid); return; }
        to.Incoming[u.Uuid] = DateTime.UtcNow;
        Notify(to, "friend_request", Who(u));
        Push(to.Uuid, S.Z());
    }

    public void Accept(User u, string uuid)
    {
        if (!u.Incoming.Remove(uuid)) throw new Refused(404, "not_found", "No such request.");
        var from = Get(uuid);
        u.Friends.Add(uuid);
        from.Friends.Add(u.Uuid);
        Notify(from, "friend_accepted", Who(u));
        Push(uuid, S.Z());
        Push(u.Uuid, S.Z());
    }

    public void Decline(User u, string uuid)
    {
        if (!u.Incoming.Remove(uuid)) throw new Refused(404, "not_found", "No such request.");
        Push(uuid, S.Z());
    }

    public void Cancel(User u, string uuid)
    {
        if (!Get(uuid).Incoming.Remove(u.Uuid)) throw new Refused(404, "not_found", "No such request.");
        Push(uuid, S.Z());
    }

    public void Unfriend(User u, string uuid)
    {
        var other = Get(uuid);
        if (!u.Friends.Remove(uuid)) throw new Refused(404, "not_found", "You are not friends.");
        other.Friends.Remove(u.Uuid);
        Push(uuid, S.Z());
    }

    public void Block(User u, string uuid, bool block)
    {
        var other = Get(uuid);
        if (!block) { u.Blocked.Remove(uuid); return; }
        u.Blocked.Add(uuid);
        u.Friends.Remove(uuid);
        other.Friends.Remove(u.Uuid);
        u.Incoming.Remove(uuid);
        other.Incoming.Remove(u.Uuid);
        Push(uuid, S.Z());
    }

    public List<UserRef> Search(User u, string? query) =>
        [.. users.Values.Where(o => o != u && o.Name.Contains(query ?? "", StringComparison.OrdinalIgnoreCase)).OrderBy(o => o.Name).Take(20).Select(Ref)];

    public void Report(User u, JsonObject body)
    {
        body["id"] = NextId();
        body["from"] = u.Uuid;
        body["at"] = DateTime.UtcNow;
        reports.Add(body);
    }

    public PlayerProfile Profile(User u, string uuid)
    {
        var p = Get(uuid);
        if (p != u && p.Privacy.Profile == FriendsOnly && !p.Friends.Contains(u.Uuid)) throw new Refused(403, "privacy", "Only their friends see this profile.");
        var achievements = Achievements(p);
        return new PlayerProfile
        {
            Uuid = p.Uuid, Name = p.Name, JoinedAt = p.Joined, PlayedHours = Math.Round(Minutes(p) / 60, 1), Visibility = p.Privacy.Profile,
            Achievements = [.. achievements.Where(a => a.UnlockedAt is not null)], AchievementCount = p.Unlocked.Count, AchievementTotal = achievements.Count,
            Season = new ProfileSeason { Name = SeasonName, Level = p.Level, Pass = p.Pass },
        };
    }

    public NotificationList Notifications(User u) => new() { Notifications = [.. u.Notes.OrderByDescending(n => n.CreatedAt)], Unread = u.Notes.Count(n => !n.Read) };

    public void ReadNotes(User u, JsonNode? ids)
    {
        var wanted = (ids as JsonArray)?.Select(i => i?.ToString()).ToHashSet();
        foreach (var n in u.Notes.Where(n => wanted is null || wanted.Contains(n.Id))) n.Read = true;
    }

    public void DeleteNotes(User u, JsonNode? ids)
    {
        var wanted = (ids as JsonArray)?.Select(i => i?.ToString()).ToHashSet() ?? [];
        u.Notes.RemoveAll(n => wanted.Contains(n.Id));
    }

    // ── conversations ──────────────────────────────────────────────────────

    Conversation View(User u, Chat c) => new()
    {
        // A direct chat goes by the other player's name, which is how the app finds it from a name.
        Id = c.Id, Kind = c.Kind, Name = c.Name ?? (c.Kind == S.agW() ? c.Members.Where(m => m.Uuid != u.Uuid).Select(m => Get(m.Uuid).Name).FirstOrDefault() : null),
        UpdatedAt = c.Updated, LastMessage = c.Messages.LastOrDefault(),
        Members = [.. c.Members.Select(m => new Member { Uuid = m.Uuid, Name = Get(m.Uuid).Name, Role = m.Role })],
        Unread = c.Messages.Count(m => m.Sender.Uuid != u.Uuid && m.Number > c.Read.GetValueOrDefault(u.Uuid)),
    };

    public List<Conversation> Conversations(User u) => [.. chats.Where(c => c.Members.Any(m => m.Uuid == u.Uuid)).OrderByDescending(c => c.Updated).Select(c => View(u, c))];

    Chat ChatOf(User u, string id) => chats.FirstOrDefault(c => c.Id == id && c.Members.Any(m => m.Uuid == u.Uuid))
        ?? throw new Refused(404, "not_found", "No such conversation.");

    string RoleIn(User u, Chat c) => c.Members.First(m => m.Uuid == u.Uuid).Role;

    void Manager(User u, Chat c)
    {
        if (c.Kind != S.eV()) throw new Refused(400, "direct", "Direct chats have no members to manage.");
        if (RoleIn(u, c) == S.RoleMember()) throw new Refused(403, "role", "Only the owner and admins can do that.");
    }

    void Changed(Chat c)
    {
        foreach (var m in c.Members) Push(m.Uuid, S.aD());
    }

    public Conversation Direct(User u, string uuid)
    {
        var other = Get(uuid);
        NotBlocked(u, other);
        var chat = chats.FirstOrDefault(c => c.Kind == S.agW() && c.Members.Any(m => m.Uuid == u.Uuid) && c.Members.Any(m => m.Uuid == uuid));
        if (chat is null)
        {
            chats.Add(chat = new Chat { Id = NextId(), Kind = S.agW(), Members = [new() { Uuid = u.Uuid }, new() { Uuid = uuid }] });
            Changed(chat);
        }
        return View(u, chat);
    }

    public Conversation Group(User u, string? name, JsonNode? members)
    {
        var uuids = (members as JsonArray)?.Select(m => m?.ToString() ?? "").Distinct().Where(m => m != u.Uuid).ToList() ?? [];
        if (uuids.Any(m => !u.Friends.Contains(m))) throw new Refused(403, "friends", "Only friends can be added.");
        var chat = new Chat { Id = NextId(), Kind = S.eV(), Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim(),
            Members = [new() { Uuid = u.Uuid, Role = S.RoleOwner() }, .. uuids.Select(m => new Member { Uuid = m })] };
        chats.Add(chat);
        Changed(chat);
        return View(u, chat);
    }

    public Conversation Rename(User u, string id, string? name)
    {
        var c = ChatOf(u, id);
        Manager(u, c);
        c.Name = name;
        Changed(c);
        return View(u, c);
    }

    public Conversation AddMember(User u, string id, string? uuid)
    {
        var c = ChatOf(u, id);
        Manager(u, c);
        if (!u.Friends.Contains(uuid ?? "")) throw new Refused(403, "friends", "Only friends can be added.");
        if (c.Members.Any(m => m.Uuid == uuid)) throw new Refused(409, "member", "Already in this group.");
        c.Members.Add(new Member { Uuid = uuid! });
        Changed(c);
        return View(u, c);
    }

    public Conversation SetRole(User u, string id, string uuid, string? role)
    {
        var c = ChatOf(u, id);
        if (RoleIn(u, c) != S.RoleOwner()) throw new Refused(403, "role", "Only the owner sets roles.");
        if (role != S.RoleAdmin() && role != S.RoleMember()) throw new Refused(400, "role", "No such role.");
        (c.Members.FirstOrDefault(m => m.Uuid == uuid && uuid != u.Uuid) ?? throw new Refused(404, "not_found", "Not a member.")).Role = role;
        Changed(c);
        return View(u, c);
    }

    public void RemoveMember(User u, string id, string uuid)
    {
        var c = ChatOf(u, id);
        Manager(u, c);
        var m = c.Members.FirstOrDefault(m => m.Uuid == uuid) ?? throw new Refused(404, "not_found", "Not a member.");
        if (m.Role == S.RoleOwner() || m.Role == S.RoleAdmin() && RoleIn(u, c) != S.RoleOwner()) throw new Refused(403, "role", "You can't remove them.");
        Changed(c);
        c.Members.Remove(m);
    }

    public void Leave(User u, string id)
    {
        var c = ChatOf(u, id);
        Changed(c);
        var me = c.Members.First(m => m.Uuid == u.Uuid);
        c.Members.Remove(me);
        if (c.Members.Count == 0) chats.Remove(c);
        else if (me.Role == S.RoleOwner()) c.Members[0].Role = S.RoleOwner();
    }

    public List<Message> Messages(User u, string id, string? before, string? after, int? limit)
    {
        var all = ChatOf(u, id).Messages;
        var take = Math.Clamp(limit ?? 50, 1, 100);
        return after is not null ? [.. all.Where(m => m.Number > (long.TryParse(after, out var a) ? a : 0)).Take(take)]
            : [.. all.Where(m => before is null || m.Number < (long.TryParse(before, out var b) ? b : 0)).TakeLast(take)];
    }

    public Message Send(User u, string id, string? clientId, string? body, string? inviteServer)
    {
        var c = ChatOf(u, id);
        if (u.Muted > DateTime.UtcNow) throw new Refused(403, "muted", "You are muted until " + u.Muted.Value.ToString("O"));
        if (clientId is not null && c.Messages.FirstOrDefault(m => m.ClientId == clientId && m.Sender.Uuid == u.Uuid) is { } again) return again;
        if (c.Kind == S.agW() && c.Members.FirstOrDefault(m => m.Uuid != u.Uuid) is { } other)
        {
            var to = Get(other.Uuid);
            NotBlocked(u, to);
            if (to.Privacy.Messages == FriendsOnly && !to.Friends.Contains(u.Uuid)) throw new Refused(403, "privacy", "They take messages only from friends.");
        }
        // An invite to a server may come without words.
        if (inviteServer is null && string.IsNullOrWhiteSpace(body) || body?.Length > 2000) throw new Refused(422, "body", "A message holds 1 to 2000 characters.");
        Throttle(u);
        var message = new Message
        {
            Id = NextId(), ConversationId = c.Id, Sender = Ref(u), Body = body ?? "", ClientId = clientId ?? Random(8), CreatedAt = DateTime.UtcNow,
            Kind = inviteServer is null ? S.bt() : S.eS(), Invite = inviteServer is null ? null : new Invite { Server = inviteServer },
        };
        c.Messages.Add(message);
        c.Updated = message.CreatedAt;
        c.Read[u.Uuid] = message.Number;
        u.Sent++;
        foreach (var m in c.Members) Push(m.Uuid, S.y(), N(message));
        return message;
    }

    /// <summary>Messages up to this one are read (marked read) or reached the reader's screen (acknowledged); their senders hear of it.</summary>
    public void Seen(User u, string? id, string? messageId, bool read)
    {
        var c = chats.FirstOrDefault(c => c.Id == id && c.Members.Any(m => m.Uuid == u.Uuid));
        if (c is null || !long.TryParse(messageId, out var upTo)) return;
        var state = read ? S.af() : S.aHX();
        if (read) c.Read[u.Uuid] = Math.Max(c.Read.GetValueOrDefault(u.Uuid), upTo);
        foreach (var sender in c.Messages.Where(m => m.Number <= upTo && m.Sender.Uuid != u.Uuid && m.State != S.af() && (read || m.State == "sent"))
                     .Select(m => { m.State = state; return m.Sender.Uuid; }).Distinct().ToList())
            Push(sender, S.aa(), J((S.ai(), c.Id), (S.aJ(), messageId), (S.aj(), state)));
    }

    // ── vouch invites ──────────────────────────────────────────────────────

    public JsonObject Invites(User u)
    {
        var mine = vouches.Where(v => v.From == u.Uuid || v.To == u.Uuid).ToList();
        var from = vouches.FirstOrDefault(v => v.To == u.Uuid);
        JsonNode? inviteFrom = from.From is null ? null : J(("name", Get(from.From).Name), ("me", false));
        JsonNode? until = u.FreeInvites > 0 ? DateTime.UtcNow.ToString("O") : null;
        return J(("freeInvitesLeft", u.FreeInvites), ("friendsCount", mine.Count(v => v.From == u.Uuid)), ("inviterCount", mine.Count(v => v.To == u.Uuid)),
            ("inviter", new JsonArray([.. mine.Select(v => J(("id", v.Id), ("name", Get(v.From == u.Uuid ? v.To : v.From).Name), ("me", v.From == u.Uuid)))])),
            ("inviteFrom", inviteFrom), ("inviterUntil", until), (S.aQl(), until?.DeepClone()), (S.aQK(), inviteFrom?.DeepClone()), (S.aQe(), u.FreeInvites));
    }

    public void Vouch(User u, string name)
    {
        var to = Named(name) ?? throw new Refused(404, "not_found", "No player of that name.");
        if (to == u) throw new Refused(400, "self", "That's you.");
        if (to.VouchedBy is not null) throw new Refused(409, "vouched", "Someone has vouched for them already.");
        if (u.FreeInvites <= 0) throw new Refused(403, "no_invites", "You have no invites left.");
        u.FreeInvites--;
        to.VouchedBy = u.Uuid;
        vouches.Add((++next, u.Uuid, to.Uuid, DateTime.UtcNow));
    }

    // ── party ──────────────────────────────────────────────────────────────

    Party? PartyOf(User u) => parties.FirstOrDefault(p => p.Members.Contains(u.Uuid));

    JsonObject PartyJson(Party p)
    {
        var leader = Get(p.Leader);
        var server = leader.Presence.Status == S.ags() ? leader.Presence.Server : null;
        return J(("id", p.Id), (S.IdKey(), p.Id), (S.LeaderKey(), p.Leader), (S.StartedKey(), server is not null), (S.VT(), server is not null),
            (S.Server(), server), (S.en(), server),
            (S.MembersKey(), new JsonArray([.. p.Members.Select(m => J((S.aK(), m), (S.aN(), Get(m).Name)))])));
    }

    void PartyChanged(Party p)
    {
        foreach (var m in p.Members) Push(m, "party", PartyJson(p));
    }

    public JsonObject PartyNow(User u) => J(("party", PartyOf(u) is { } p ? PartyJson(p) : null));

    /// <summary>Invites a friend to the player's party, or answers that friend's invite.</summary>
    public JsonObject PartyInvite(User u, string uuid, bool accept)
    {
        var invite = partyInvites.FirstOrDefault(i => i.To == u.Uuid && i.From == uuid);
        if (invite.Id is not null)
        {
            partyInvites.Remove(invite);
            if (!accept) return PartyOf(u) is { } mine ? PartyJson(mine) : [];
            var party = parties.FirstOrDefault(p => p.Id == invite.Party) ?? throw new Refused(410, "gone", "That party has ended.");
            if (PartyOf(u) is not null) LeaveParty(u);
            party.Members.Add(u.Uuid);
            foreach (var m in party.Members.Where(m => m != u.Uuid)) Push(m, S.aI(), J((S.aN(), u.Name), (S.VT(), true)));
            PartyChanged(party);
            return PartyJson(party);
        }
        if (!accept) throw new Refused(404, "not_found", "No such invite.");
        var to = Get(uuid);
        if (!u.Friends.Contains(uuid)) throw new Refused(403, "friends", "You can invite only friends.");
        var p = PartyOf(u);
        if (p is null) parties.Add(p = new Party { Id = NextId(), Leader = u.Uuid, Members = [u.Uuid] });
        if (p.Members.Contains(uuid)) throw new Refused(409, "member", "They are in your party already.");
        partyInvites.RemoveAll(i => i.To == uuid && i.Party == p.Id);
        var id = NextId();
        partyInvites.Add((id, p.Id, u.Uuid, uuid));
        var json = PartyJson(p);
        Push(uuid, S.ad(), J(("id", id), (S.IdKey(), u.Uuid), ("party", J(("id", p.Id), (S.StartedKey(), json[S.StartedKey()]!.DeepClone()), (S.VT(), json[S.VT()]!.DeepClone()))),
            (S.lH(), J((S.aN(), u.Name), (S.aK(), u.Uuid))), (S.FromUserKey(), J((S.NameKey(), u.Name), (S.UuidKey(), u.Uuid)))));
        PartyChanged(p);
        return json;
    }

    public void LeaveParty(User u)
    {
        var p = PartyOf(u) ?? throw new Refused(404, "not_found", "You are not in a party.");
        p.Members.Remove(u.Uuid);
        if (p.Members.Count == 0) { parties.Remove(p); return; }
        if (p.Leader == u.Uuid) p.Leader = p.Members[0];
        foreach (var m in p.Members) Push(m, S.aI(), J((S.aN(), u.Name), (S.VT(), false)));
        PartyChanged(p);
    }

    /// <summary>The leader alone promotes and removes members.</summary>
    public JsonObject Lead(User u, string? uuid, bool kick)
    {
        var p = PartyOf(u) ?? throw new Refused(404, "not_found", "You are not in a party.");
        if (p.Leader != u.Uuid) throw new Refused(403, "not_leader", "Only the party leader can do that.");
        if (uuid == u.Uuid || !p.Members.Contains(uuid ?? "")) throw new Refused(404, "not_found", "Not in your party.");
        if (kick)
        {
            p.Members.Remove(uuid!);
            Push(uuid!, S.ah(), J((S.VR(), true)));
        }
        else p.Leader = uuid!;
        PartyChanged(p);
        return PartyJson(p);
    }
}
