// Stand-in for the launcher's own web services, the shared side: the owner console, community posts and profiles,
// the giveaway and its chat, Discord linking (confirmed through the stand-in route discord/link/confirm, standing in
// for the bot), hosting name reservations and shared-world descriptors, the Bedrock add-on catalogue with the
// .mcpack files it builds, the cheat list and its reports, and the release (launcher program, piece list, client mod
// jar) with real sizes and hashes. All held in memory; each answer is worked out from it.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Midnight.Launcher;
using Midnight.Launcher.Content;
using Midnight.Launcher.Hosting;
using Midnight.Launcher.Midnight;
using S = Resources.StringTable;

/// <summary>A reserved hosting name, and where its relay exposes the hosted server while the host is connected.</summary>
public sealed class Hosted(string name, string owner)
{
    public string Name = name, Owner = owner;
    public int? Port;
    public JsonObject World = [];
}

public sealed partial class State
{
    sealed class Post { public string Id = "", Author = "", Title = "", Content = "", Category = ""; public bool Pinned, Comments = true; public List<string> Images = []; public DateTime Created = DateTime.UtcNow; public DateTime? Edited; public List<(string Id, string Author, string Content, bool Approved)> Notes = []; }
    sealed class Giveaway { public string Title = "", By = ""; public long Total, Period, Crystals, Awarded; public string? CosmeticId; public DateTime Next; public HashSet<string> Joined = []; public List<(string Uuid, DateTime At)> Winners = []; public List<JsonObject> Chat = []; }

    readonly List<JsonObject> audit = [];
    readonly List<Post> posts = [];
    readonly Dictionary<string, string> discordCodes = [];
    readonly Dictionary<string, Hosted> hosts = [];
    readonly Dictionary<string, List<string>> cheats = [];
    readonly List<JsonObject> cheatReports = [];
    readonly Dictionary<string, JsonNode?> lists = [];
    /// <summary>The tags the owner console hands out (their editor is not in the app).</summary>
    readonly List<Midnight.Launcher.Services.PlayerTag> tags = [new() { Name = "Helper", Color = "#55FF55" }, new() { Name = "Builder", Color = "#FFAA00" }];
    readonly List<JsonObject> addons = [];
    readonly Dictionary<string, byte[]> files = [];
    readonly Dictionary<string, ReleaseFile> release = [];
    Giveaway? giveaway;
    string releaseVersion = "0.0.0", releaseNotes = "";
    /// <summary>The owner console's server card: set up, its list installed, running.</summary>
    bool serverSetUp = true, serverInstalled = true, serverRunning = true;

    /// <summary>The cheat-list kinds the owner console names, and the list each fills.</summary>
    static readonly (Func<string> Key, Func<CheatScan.CheatList, List<string>> List)[] CheatKinds =
    [
        (S.Wn, l => l.ModIds), (S.Wo, l => l.Packages), (S.Wp, l => l.Names), (S.Wq, l => l.Files),
        (S.RX, l => l.Hashes), (S.WS, l => l.Projects), (S.WT, l => l.Classes),
    ];

    void SeedWorld(IConfiguration config)
    {
        var owner = Player(ownerName);
        posts.Add(new Post { Id = NextId(), Author = owner.Uuid, Title = "Welcome", Content = "The services stand-in is up.", Category = S.eE(), Pinned = true });
        cheats[S.Wn()] = ["examplecheat"];

        // Add-ons: their files (.mcpack packs, .mcworld maps) are on MCPEDL's file host (the outside stand-in builds each from its address).
        var types = new[] { (1, "Add-ons", "addon"), (2, "Texture packs", "downloads"), (3, "Maps", "map") };
        foreach (var (title, type, downloads) in new[] { ("Night sky", 2, 1200L), ("Pocket pets", 1, 800L), ("Sky island", 3, 450L), ("Soft leaves", 2, 300L) })
        {
            var id = NextId();
            var icon = Png(64, 64, (uint)title.GetHashCode() & 0xffffff);
            var file = title.Replace(' ', '-').ToLowerInvariant() + (type == 3 ? ".mcworld" : ".mcpack");
            files["addons/icons/" + id + ".png"] = icon;
            addons.Add(J(("id", id), ("name", title), ("typeId", type), ("type", types[type - 1].Item2), ("kind", types[type - 1].Item3), ("downloads", downloads),
                ("summary", title + ", made by the stand-in."), ("file", file), ("module", type switch { 2 => "resources", 3 => "world", _ => "data" })));
        }

        // The release: the launcher program for this platform with its piece list, and the client mod for its game.
        releaseVersion = config["Release:Version"] ?? releaseVersion;
        releaseNotes = config["Release:Notes"] ?? "Release " + releaseVersion;
        var program = config["Release:Program"] is { } path ? File.ReadAllBytes(path) : System.Text.Encoding.UTF8.GetBytes($"#!/bin/sh\necho 'launcher {releaseVersion}'\n");
        var programName = "midnight-launcher-" + LauncherUpdater.PlatformKey;
        var pieces = new PieceList(programName, program.Length, Convert.ToHexStringLower(SHA256.HashData(program)), [], Pieces.Split(new MemoryStream(program)));
        var jar = Zip(("fabric.mod.json", JsonSerializer.SerializeToUtf8Bytes(J(("schemaVersion", 1), ("id", "midnight"), ("version", releaseVersion)))));
        foreach (var (name, data) in new[] { (programName, program), (programName + ".pieces", System.Text.Encoding.UTF8.GetBytes(pieces.Write())), ($"midnight-client-{releaseVersion}.jar", jar) })
        {
            files["releases/files/" + name] = data;
            release[name] = new ReleaseFile("releases/files/" + name, data.Length, Convert.ToHexStringLower(SHA256.HashData(data)));
        }
    }

    public byte[]? Served(string path, bool counted)
    {
        if (counted && addons.FirstOrDefault(a => "addons/files/" + Str(a, "file") == path) is { } addon) addon["downloads"] = Num(addon, "downloads") + 1;
        return files.GetValueOrDefault(path);
    }

    void Audit(string type, string subject, string detail, User? by) =>
        audit.Add(J((S.XP(), type), (S.bM(), J((S.aN(), subject))), (S.wA(), detail), (S.xF(), by?.Name ?? "stand-in"), (S.bT(), DateTime.UtcNow.ToString("O"))));

    // ── release ────────────────────────────────────────────────────────────

    public JsonObject Release(string token)
    {
        var platform = new JsonObject { [LauncherUpdater.PlatformKey] = J(("program", release.Keys.First()), ("pieces", release.Keys.ElementAt(1))) };
        var game = ClientMod.GameVersion;
        return J(("version", releaseVersion),
            ("release", J(("targets", new JsonArray(J(("client", game), ("games", new JsonArray([.. (ClientMod.TargetFor(game)?.Games ?? [game]).Select(g => (JsonNode)g)])),
                ("path", release.Keys.Last())))), ("minLauncher", "0"), ("launcher", platform), ("notes", releaseNotes))),
            ("files", new JsonObject(release.Select(f => KeyValuePair.Create(f.Key, (JsonNode?)J(("url", Base + f.Value.Url), ("size", f.Value.Size), ("sha256", f.Value.Sha256), ("bearer", token)))))));
    }

    // ── cheats ─────────────────────────────────────────────────────────────

    public CheatScan.CheatList CheatList()
    {
        var list = new CheatScan.CheatList();
        foreach (var (key, pick) in CheatKinds) pick(list).AddRange(cheats.GetValueOrDefault(key()) ?? []);
        return list;
    }

    public void CheatReport(User u, JsonObject b)
    {
        b["id"] = NextId();
        b[S.aK()] = u.Uuid;
        b[S.aN()] = u.Name;
        b[S.bT()] = DateTime.UtcNow.ToString("O");
        cheatReports.Add(b);
    }

    // ── owner console ──────────────────────────────────────────────────────

    public void Owner(User u)
    {
        if (!IsOwner(u)) throw new Refused(403, "owner", "This is for the owners.");
    }

    /// <summary>The owner console's routes; <paramref name="path"/> is what follows "owner/".</summary>
    public object OwnerCall(User u, string method, string path, JsonNode? b)
    {
        (string Suffix, User Target)? player = null;
        foreach (var suffix in new[] { S.ang(), S.anH(), S.vR(), S.vr(), S.vo(), S.vP() })
            if (path.StartsWith(S.vO()) && path.EndsWith(suffix) && path.Length > S.vO().Length + suffix.Length)
            {
                var name = Uri.UnescapeDataString(path[S.vO().Length..^suffix.Length]);
                player = (suffix, Found(name));
                break;
            }
        var ban = player?.Suffix == S.vP();
        switch (method, path)
        {
            case ("GET", var p) when p == S.aY():
                return Overview();
            case ("GET", var p) when p == S.cu():
                return J((S.XO(), new JsonArray([.. Enumerable.Reverse(audit).Take(200).Select(e => e.DeepClone())])));
            case ("GET", var p) when p == S.WN():
                return J((S.BJ(), new JsonArray([.. cheatReports.Select(r => J((S.r(), r["id"]!.DeepClone()), (S.aK(), r[S.aK()]!.DeepClone()), (S.aN(), r[S.aN()]!.DeepClone()),
                        (S.bT(), r[S.bT()]!.DeepClone()), (S.Ww(), Str(r, "kind") == "mod" ? S.WX() : Str(r, "kind")), (S.Wy(), Str(r, "action") == "blocked" ? S.WZ() : Str(r, "action")),
                        (S.Wn(), r["titles"]?.DeepClone()), (S.wA(), r["detail"]?.DeepClone())))])),
                    (S.aL(), new JsonArray([.. cheats.SelectMany(k => k.Value.Select(v => J((S.al(), k.Key), (S.Wu(), v))))])), (S.Wv(), new JsonArray()));
            case ("GET", var p) when p == S.z():
                return J((S.WH(), serverSetUp), (S.VQ(), serverRunning), (S.wQ(), "services stand-in"), (S.wS(), serverInstalled), (S.en(), releaseVersion), (S.ww(), 0), (S.wx(), false));
            case ("POST", var p) when p.StartsWith(S.z() + "/") && p[(S.z().Length + 1)..] is var action && action is "setup" or "install" or "rescan" or "reset":
                // Setting up and installing bring the server up; a reset takes its list away.
                (serverSetUp, serverInstalled, serverRunning) = action == "reset" ? (true, false, false) : action == "rescan" ? (true, serverInstalled, serverRunning) : (true, true, true);
                Audit("server", action, "", u);
                return J((S.WH(), serverSetUp), (S.wS(), serverInstalled));
            case ("DELETE", var p) when p == S.z():
                serverRunning = false;
                Audit("server", "stop", "", u);
                return Results.NoContent();
            case ("POST", var p) when p == S.cH():
                Audit("note", Str(b, "name") ?? "", Str(b, "description") ?? "", u);
                return J(("name", Str(b, "name")));
            case ("GET", var p) when p == S.BL():
                return J((S.xK(), new JsonArray([.. Enumerable.Reverse(reports).Select(r => J((S.r(), Str(r, "id")), (S.aK(), Str(r, "uuid")), (S.aN(), users.GetValueOrDefault(Str(r, "uuid") ?? "")?.Name),
                    (S.bt(), Str(r, "reason")), (S.XP(), Str(r, "status")), (S.bT(), r["at"]?.DeepClone())))])));
            case ("GET", var p) when p.StartsWith(S.vO()) && player is null:
                var shown = Account(Found(Uri.UnescapeDataString(p[S.vO().Length..])));
                shown[S.aL()] = Priced();
                return shown;
            case ("GET", var p) when p == S.cs():
                return J((S.aL(), new JsonArray([.. tags.Select(t => { var o = N(t)!; o[S.r()] = t.Name; return o; })])));
            case ("GET", var p) when p == S.cM():
                return J((S.BJ(), new JsonArray([.. catalogue.Values.Where(c => c.LimitedUntil is not null).Select(c => J((S.r(), c.Id), (S.aN(), c.Name), (S.CR(), c.LimitedLabel),
                        (S.bq(), c.LimitedUntil!.Value.ToString("O")), (S.Cq(), c.LimitedUntil < DateTime.UtcNow)))])),
                    (S.aL(), Priced()), (S.xn(), giveaway is { } g ? J((S.bd(), g.Title), (S.BO(), g.Total), (S.Bq(), g.Period)) : null));
            case ("POST" or "DELETE", var p) when p.StartsWith(S.cM() + "/"):
                // The shop's limited collection: a label and an end, or neither.
                var limited = Item(Uri.UnescapeDataString(p[(S.cM().Length + 1)..]));
                (limited.LimitedLabel, limited.LimitedUntil) = method == "POST" ? (Str(b, "name") is { Length: > 0 } label ? label : null, (DateTime?)DateTime.Parse(Str(b, "value") ?? "").ToUniversalTime()) : (null, null);
                Audit("limited", limited.Name, limited.LimitedLabel ?? "", u);
                return J((S.aN(), limited.Name));
            case ("GET", var p) when p.StartsWith(S.anb()):
                var query = Uri.UnescapeDataString(p[S.anb().Length..]);
                return J((S.BL(), new JsonArray([.. users.Values.Where(o => o.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).Take(50).Select(Account)])));
            case ("GET", var p) when p.StartsWith(S.vn()) && p.EndsWith(S.anA()):
                var report = reports.FirstOrDefault(r => Str(r, "id") == p[S.vn().Length..^S.anA().Length]) ?? throw new Refused(404, "not_found", "No such report.");
                var target = Str(report, "uuid") ?? "";
                return J((S.xq(), new JsonArray([.. chats.Where(c => c.Members.Any(m => m.Uuid == target) && c.Members.Any(m => m.Uuid == Str(report, "from")))
                    .SelectMany(c => c.Messages).TakeLast(50).Select(m => J((S.aN(), m.Sender.Name), (S.bt(), m.Body), (S.aNz(), m.Sender.Uuid == target)))])));
            case ("POST", var p) when p.StartsWith(S.vn()):
                var handled = reports.FirstOrDefault(r => Str(r, "id") == p[S.vn().Length..]) ?? throw new Refused(404, "not_found", "No such report.");
                (handled["status"], handled["note"]) = (Str(b, "name"), Str(b, "value"));
                Audit("report", Str(handled, "id")!, Str(b, "value") ?? "", u);
                return handled;
            case ("POST", var p) when p == S.aNy():
                var kind = cheats.TryGetValue(Str(b, "key") ?? "", out var entries) ? entries : cheats[Str(b, "key") ?? ""] = [];
                kind.Remove(Str(b, "label") ?? "");
                if (Flag(b, "enabled") == true) kind.Add(Str(b, "label") ?? "");
                Audit("cheat_list", Str(b, "label") ?? "", Str(b, "key") ?? "", u);
                return J((S.aL(), kind.Count));
            case ("DELETE", var p) when p.StartsWith(S.aNZ()):
                return cheatReports.RemoveAll(r => Str(r, "id") == p[S.aNZ().Length..]) > 0 ? Results.NoContent() : throw new Refused(404, "not_found", "No such report.");
            case ("DELETE", ""):
                return Results.NoContent();
            case ("POST" or "DELETE", _) when player is { } pl && (pl.Suffix == S.vo() || ban):
                var until = Num(b, "minutes") is { } minutes ? DateTime.UtcNow.AddMinutes(minutes) : DateTime.MaxValue;
                if (ban) pl.Target.Banned = method == "POST" ? until : null;
                else pl.Target.Muted = method == "POST" ? until : null;
                if (!ban) Notify(pl.Target, method == "POST" ? "muted" : "unmuted", J(("until", until.ToString("O"))));
                Push(pl.Target.Uuid, S.Y());
                Audit(ban ? S.bw() : S.bQ(), pl.Target.Name, method == "POST" ? until.ToString("O") : "lifted", u);
                return Account(pl.Target);
            case ("POST", _) when player?.Suffix == S.ang() || player?.Suffix == S.anH():
                // The picked cosmetics, or every one they lack.
                var ids = player.Value.Suffix == S.ang() ? (First(b) as JsonArray ?? []).Select(i => i?.ToString() ?? "") : catalogue.Keys;
                var granted = ids.Where(i => catalogue.ContainsKey(i) && player.Value.Target.Owned.Add(i)).ToList();
                foreach (var id in granted) Audit(S.XQ(), player.Value.Target.Name, catalogue[id].Name, u);
                if (granted.Count > 0) Push(player.Value.Target.Uuid, S.aG());
                return J((S.CI(), granted.Count), (S.aN(), player.Value.Target.Name), (S.aK(), player.Value.Target.Uuid));
            case ("PUT", _) when player?.Suffix == S.vR():
                var who = player.Value.Target;
                if (b?["tag"] is JsonObject tag) who.Tag = tag.Deserialize<Midnight.Launcher.Services.PlayerTag>(Web);
                else who.Tag = First(b) is JsonValue value ? tags.FirstOrDefault(t => t.Name == value.ToString()) ?? new() { Name = value.ToString() } : null;
                Audit("tag", who.Name, who.Tag?.Name ?? "", u);
                var given = N(who.Tag);
                if (given is JsonObject named) named[S.aN()] = who.Tag!.Name;
                return J((S.aN(), who.Name), (S.Cn(), given));
            case ("PUT", _) when player?.Suffix == S.vr():
                // Their whole collection: what is added is granted, what is left out revoked.
                var wanted = (First(b) as JsonArray ?? []).Select(i => i?.ToString() ?? "").Where(catalogue.ContainsKey).ToHashSet();
                var holder = player.Value.Target;
                foreach (var id in wanted.Except(holder.Owned)) Audit(S.XQ(), holder.Name, catalogue[id].Name, u);
                foreach (var id in holder.Owned.Except(wanted).Where(catalogue.ContainsKey)) Audit(S.XR(), holder.Name, catalogue[id].Name, u);
                holder.Owned = wanted;
                Push(holder.Uuid, S.aG());
                return Results.NoContent();
            default:
                throw new Refused(404, "not_found", "No such owner route.");
        }
    }

    /// <summary>The first value of a body whose one field's name the console's callers leave open.</summary>
    static JsonNode? First(JsonNode? b) => (b as JsonObject)?.FirstOrDefault().Value;

    JsonObject Account(User o) => J((S.aK(), o.Uuid), (S.aN(), o.Name), (S.r(), o.Name), (S.CI(), o.Owned.Count), ("studio", o.Studio), (S.ac(), o.Crystals),
        (S.@as(), o.Muted?.ToString("O")), (S.W(), o.Banned?.ToString("O")), (S.VQ(), Online(o.Uuid)), (S.Cn(), N(o.Tag)), (S.aG(), new JsonArray([.. o.Owned.Select(i => (JsonNode)i)])));

    /// <summary>A player the console names, by name or uuid.</summary>
    User Found(string name) => Named(name) ?? users.GetValueOrDefault(name) ?? throw new Refused(404, "not_found", "No such player.");

    /// <summary>Every cosmetic with its crystal price, for the console's lists.</summary>
    JsonArray Priced() => new([.. catalogue.Values.Select(c => J((S.r(), c.Id), (S.aN(), c.Name), (S.Cw(), c.Price ?? 0)))]);

    JsonObject Overview()
    {
        var days = Enumerable.Range(0, 7).Select(i => DateTime.UtcNow.Date.AddDays(i - 6)).ToList();
        var messages = chats.SelectMany(c => c.Messages).ToList();
        return J((S.xn(), giveaway is null ? null : J(("Page", 1), (S.ak(), new JsonArray([.. giveaway.Winners.Select((w, i) => J(
                (S.Bs(), J((S.aN(), Get(w.Uuid).Name), (S.aK(), w.Uuid), (S.BU(), w.At.ToString("O")))), (S.BS(), i + 1)))])))),
            (S.CG(), reports.Count(r => r["status"] is null)), (S.BL(), users.Count), (S.xH(), sessions.Count), (S.xI(), messages.Count),
            (S.VQ(), users.Keys.Count(Online)), (S.xK(), reports.Count), (S.@as(), users.Values.Count(o => o.Muted > DateTime.UtcNow)),
            (S.W(), users.Values.Count(o => o.Banned > DateTime.UtcNow)), (S.xL(), chats.Count), (S.ac(), users.Values.Sum(o => o.Crystals)), (S.aG(), catalogue.Count),
            (S.cO(), codes.Count), (S.xN(), users.Values.Count(o => o.Studio)), (S.xr(), releaseVersion), (S.xs(), started.ToString("O")),
            (S.xO(), new JsonArray([.. days.Select(d => J((S.By(), d.ToString("O")), (S.xP(), users.Values.Count(o => o.Joined.Date == d)),
                (S.iC(), messages.Count(m => m.CreatedAt.Date == d)), (S.xq(), -users.Values.SelectMany(o => o.Ledger).Where(c => c.At.Date == d && c.Delta < 0).Sum(c => c.Delta))))])));
    }

    // ── community ──────────────────────────────────────────────────────────

    JsonObject PostJson(Post p, User u, bool full)
    {
        var author = Get(p.Author);
        var o = J(("id", p.Id), (S.r(), p.Id), ("title", p.Title), (S.bd(), p.Title), ("author", author.Name), (S.aK(), p.Author), ("category", p.Category), (S.al(), p.Category),
            ("pinned", p.Pinned), (S.aBx(), p.Pinned), ("content", p.Content), (S.bt(), p.Content), (S.aOJ(), p.Comments),
            ("createdAt", new DateTimeOffset(p.Created).ToUnixTimeMilliseconds()), (S.aBX(), new DateTimeOffset(p.Created).ToUnixTimeMilliseconds()),
            ("editedAt", p.Edited is { } e ? new DateTimeOffset(e).ToUnixTimeMilliseconds() : null), (S.aIB(), p.Images.FirstOrDefault()), (S.aIb(), p.Images.Count == 0 ? true : null));
        if (full)
        {
            o[S.mg()] = new JsonArray([.. p.Images.Select(i => (JsonNode)i)]);
            o[S.aBR()] = new JsonArray([.. p.Notes.Where(n => n.Approved || n.Author == u.Uuid || IsOwner(u))
                .Select(n => J(("id", n.Id), ("author", Get(n.Author).Name), (S.aK(), n.Author), ("content", n.Content), (S.aBr(), n.Approved)))]);
        }
        return o;
    }

    Post PostOf(JsonNode? b) => posts.FirstOrDefault(p => p.Id == Str(b, "id")) ?? throw new Refused(404, "not_found", "No such post.");

    static List<string> Images(JsonNode? b) => (b?["images"] as JsonArray)?.Select(i => i?.ToString() ?? "").ToList() ?? [];

    /// <summary>One community action; writing and moderating posts is for the owners (the app's own publisher rule).</summary>
    public JsonObject Community(User u, string action, JsonObject b)
    {
        Post p;
        if (action == "getPost") return PostJson(PostOf(b), u, true);
        if (action == S.aBW()) return J((S.aBw(), new JsonArray([.. posts.OrderByDescending(p => p.Pinned).ThenByDescending(p => p.Created).Select(p => PostJson(p, u, false))])));
        if (action == S.Eu())
            return J((S.Eu(), new JsonArray([.. users.Values.Where(o => o.Name.Contains(Str(b, "query") ?? "", StringComparison.OrdinalIgnoreCase)).Take(30).Select(o => J((S.aK(), o.Uuid), ("name", o.Name)))])));
        if (action == "getUserProfile")
        {
            if (!users.TryGetValue(Str(b, "uuid") ?? "", out var o)) return J((S.aOz(), true), (S.iC(), 0), (S.aG(), new JsonArray()));
            var e = o.Equipped;
            return J(("name", o.Name), (S.Cn(), N(o.Tag)), (S.iC(), new DateTimeOffset(o.Joined).ToUnixTimeMilliseconds()), (S.aOz(), false),
                (S.aOZ(), J(("content", o.About), (S.aBr(), posts.Any(x => x.Author == o.Uuid)))),
                (S.aG(), new JsonArray([.. new[] { e.Cape, e.Effect, e.Trim, e.Elytra, e.Shield }.Concat(e.Models.Values).OfType<string>().Where(catalogue.ContainsKey).Select(id => N(View(o, catalogue[id])))])));
        }
        if (action == S.aOZ())
        {
            if ((Str(b, "status") ?? "").Length > 280) throw new Refused(400, "about", "At most 280 characters.");
            u.About = Str(b, "status") ?? "";
            return J((S.aOx(), true));
        }
        if (action == S.aOX())
        {
            p = PostOf(b);
            if (!p.Comments) throw new Refused(403, "closed", "Comments are closed.");
            if (Str(b, "content") is not { Length: > 0 and <= 1000 } text) throw new Refused(400, "content", "A comment holds 1 to 1000 characters.");
            Throttle(u);
            p.Notes.Add((NextId(), u.Uuid, text, IsOwner(u)));
            return J((S.aOx(), !IsOwner(u)));
        }
        if (action == S.aOr()) return J((S.mg(), new JsonArray([.. (posts.FirstOrDefault(x => x.Id == First(b)?.ToString())?.Images ?? []).Select((_, i) => (JsonNode)$"{Base}community/images/{First(b)}/{i}")])));
        Owner(u);
        if (action == "postNews")
        {
            posts.Add(p = new Post { Id = NextId(), Author = u.Uuid });
            Edit(p, b);
            if (Flag(b, "notify") == true)
                foreach (var o in users.Values.Where(o => o != u)) Notify(o, "announcement", J(("title", p.Title), ("body", p.Content)));
            return J(("id", p.Id), (S.z(), Flag(b, "notify") == true));
        }
        p = PostOf(b);
        if (action == S.Jr()) { Edit(p, b); p.Edited = DateTime.UtcNow; }
        else if (action == S.Ho()) p.Pinned = Flag(b, "pinned") ?? !p.Pinned;
        else if (action == S.aOv()) posts.Remove(p);
        else if (action == S.aOw())
        {
            var i = p.Notes.FindIndex(n => n.Id == Str(b, "commentId"));
            if (i < 0) throw new Refused(404, "not_found", "No such comment.");
            if (Flag(b, "helpful") == true) p.Notes[i] = p.Notes[i] with { Approved = true };
            else p.Notes.RemoveAt(i);
        }
        else if (action == S.aof()) lists["follow/" + Str(b, "uuid")] = Flag(b, "follow");
        else throw new Refused(404, "not_found", "No such community action.");
        return PostJson(p, u, true);
    }

    static void Edit(Post p, JsonObject b)
    {
        if (Str(b, "title") is not { Length: > 0 } title || Str(b, "content") is not { Length: > 0 } content) throw new Refused(400, "post", "A post needs a title and a body.");
        (p.Title, p.Content, p.Category, p.Images) = (title, content, Str(b, "category") ?? S.eE(), Images(b));
        p.Pinned = Flag(b, "pinned") ?? p.Pinned;
        p.Comments = Flag(b, "comments") ?? p.Comments;
    }

    public byte[]? PostImage(string id, int index) =>
        posts.FirstOrDefault(p => p.Id == id)?.Images.ElementAtOrDefault(index) is { } image ? Convert.FromBase64String(image) : null;

    // ── Discord ────────────────────────────────────────────────────────────

    public JsonObject DiscordLink(User u) =>
        J(("linked", u.Discord is not null), ("enabled", true), (S.ReplyLinked(), u.Discord is not null), (S.abB(), u.Discord is not null), (S.ReplyUser(), J((S.ReplyName(), u.Discord))), (S.ReplyCanLink(), u.Discord is null));

    public JsonObject DiscordCode(User u)
    {
        var code = RandomNumberGenerator.GetInt32(10_000_000, 100_000_000).ToString();
        discordCodes[code] = u.Uuid;
        return J(("code", code), ("url", null));
    }

    /// <summary>Stand-in route for the bot: the code sent to it in a direct message links that Discord name.</summary>
    public JsonObject ConfirmDiscord(string? code, string? name)
    {
        if (code is null || !discordCodes.Remove(code, out var uuid)) throw new Refused(404, "not_found", "No such code.");
        var u = Get(uuid);
        u.Discord = string.IsNullOrWhiteSpace(name) ? u.Name : name.Trim();
        Push(uuid, S.z());
        return DiscordLink(u);
    }

    // ── giveaway ───────────────────────────────────────────────────────────

    static long PerRound(long total) => total <= 100 ? 1 : (total + 99) / 100;

    /// <summary>Stand-in route for starting a giveaway (an owner or studio account): a prize of crystals or a cosmetic, so many winners, a draw every period.</summary>
    public JsonObject StartGiveaway(User u, JsonObject b)
    {
        Studio(u);
        if (giveaway is { } running && running.Awarded < running.Total) throw new Refused(409, "running", "A giveaway is running.");
        var cosmetic = Str(b, "cosmeticId");
        if (cosmetic is not null) Item(cosmetic);
        giveaway = new Giveaway { Title = Str(b, "title") ?? "Giveaway", By = u.Uuid, Total = Math.Max(1, Num(b, "total") ?? 1), Period = Math.Max(5, Num(b, "period") ?? 60),
            Crystals = cosmetic is null ? Math.Max(1, Num(b, "crystals") ?? 100) : 0, CosmeticId = cosmetic };
        giveaway.Next = DateTime.UtcNow.AddSeconds(giveaway.Period);
        PushAll(S.aC(), J(("playing", false)));
        return GiveawayJson(u);
    }

    /// <summary>Runs the draws that are due: each round picks winners among joined players seen in the last minute.</summary>
    void Draw()
    {
        if (giveaway is not { } g) return;
        var changed = false;
        while (g.Awarded < g.Total && DateTime.UtcNow >= g.Next)
        {
            var eligible = g.Joined.Where(id => DateTime.UtcNow - Get(id).Here < TimeSpan.FromMinutes(1) && g.Winners.All(w => w.Uuid != id)).OrderBy(_ => System.Random.Shared.Next()).ToList();
            foreach (var id in eligible.Take((int)Math.Min(PerRound(g.Total), g.Total - g.Awarded)))
            {
                var w = Get(id);
                g.Winners.Add((id, g.Next));
                g.Awarded++;
                if (g.CosmeticId is { } c && catalogue.ContainsKey(c)) { w.Owned.Add(c); Push(id, S.aG()); }
                else { Charge(w, g.Crystals, "giveaway"); Push(id, S.ac(), J((S.aL(), g.Crystals))); }
            }
            g.Next = g.Next.AddSeconds(g.Period);
            changed = true;
        }
        if (changed) PushAll(S.aC(), J(("playing", g.Awarded >= g.Total)));
    }

    public JsonObject GiveawayJson(User u)
    {
        Draw();
        if (giveaway is not { } g) return J(("Ga", null), (S.aC(), null), ("Chat", new JsonArray()), ("Leaderboard", new JsonArray()), ("Spectacle", u.Discord is null));
        var active = g.Awarded < g.Total;
        var item = g.CosmeticId is { } id && catalogue.TryGetValue(id, out var c) ? c : null;
        var prize = item is null ? J((S.al(), S.ac()), (S.ac(), g.Crystals)) : J((S.al(), S.bb()), (S.bb(), J((S.io(), item.Type), ("User", item.Name))));
        var won = g.Winners.Any(w => w.Uuid == u.Uuid);
        var ga = J(("Active", active), ("YouJoined", g.Joined.Contains(u.Uuid)), ("YouWon", won), (S.bB(), prize), (S.BO(), g.Total), (S.ic(), g.Awarded),
            ("Messages", g.Chat.Count), (S.bd(), g.Title), (S.ib(), false), (S.Bq(), g.Period), (S.iD(), active ? g.Next.ToString("O") : null), (S.vA(), active ? g.Next.ToString("O") : null));
        // The home banner's keys (MidnightLauncher.Ui.GiveawaySlot, each its own name).
        var banner = J(("canClaim", active && g.Joined.Contains(u.Uuid)), ("Claimed", won), ("ActiveSlotNumber", g.Total), ("CreatorGiveawaySlot", g.Awarded),
            ("ClaimStart", active ? g.Next.ToString("O") : null), ("Prize1", prize.DeepClone()), ("ActiveRemaining", g.Total - g.Awarded), ("NotificationTitle", g.Title));
        return J(("Ga", ga), (S.aC(), active ? ga.DeepClone() : null), ("Active", active ? banner : null), ("Chat", new JsonArray([.. g.Chat.TakeLast(120).Select(m => m.DeepClone())])),
            ("Leaderboard", new JsonArray([.. g.Winners.Select(w => J(("User", Get(w.Uuid).Name), (S.aK(), w.Uuid)))])), ("Spectacle", u.Discord is null),
            ("ending", active ? null : J(("playing", true), ("quantity", g.Total), (S.bi(), 0))));
    }

    void Linked(User u)
    {
        if (u.Discord is null) throw new Refused(403, S.aqC(), "Link a Discord account first.");
    }

    public JsonObject JoinGiveaway(User u)
    {
        Linked(u);
        Draw();
        if (giveaway is not { } g || g.Awarded >= g.Total) throw new Refused(410, "ended", "No giveaway is running.");
        g.Joined.Add(u.Uuid);
        u.Here = DateTime.UtcNow;
        return GiveawayJson(u);
    }

    public void Here(User u) => u.Here = DateTime.UtcNow;

    public void GiveawayChat(User u, string? text)
    {
        Linked(u);
        if (giveaway is not { } g) throw new Refused(410, "ended", "No giveaway is running.");
        if (text is not { Length: > 0 and <= 200 }) throw new Refused(400, "text", "A line holds 1 to 200 characters.");
        Throttle(u);
        var line = J(("Seq", g.Chat.Count + 1), ("User", u.Name), (S.aK(), u.Uuid), (S.bT(), DateTime.UtcNow.ToString("O")), ("Text", text));
        g.Chat.Add(line);
        PushAll(S.aB(), line);
    }

    // ── hosting and shared worlds ──────────────────────────────────────────

    public JsonObject Hosting(User u) => J((S.aSp(), MidnightApi.ConnectPrefix), (S.aSP(), MidnightApi.ConnectSuffix),
        (S.Et(), new JsonArray([.. hosts.Values.Where(h => h.Owner == u.Uuid).Select(h => J((S.aN(), h.Name), (S.VQ(), h.Port is not null), ("port", h.Port),
            ("address", h.Port is { } port ? "127.0.0.1:" + port : null)))])));

    public JsonObject NameFree(User u, string? name) =>
        (ServerHost.NameProblem(name ?? "") ?? (hosts.TryGetValue(name!, out var h) && h.Owner != u.Uuid ? "That name is taken." : null)) is { } problem
            ? J((S.Xb(), false), (S.GetString4685(), problem)) : J((S.Xb(), true));

    public JsonObject Reserve(User u, string? name)
    {
        if (ServerHost.NameProblem(name ?? "") is { } problem) throw new Refused(400, "name", problem);
        if (hosts.TryGetValue(name!, out var h))
            return h.Owner == u.Uuid ? J((S.aN(), name)) : throw new Refused(409, "taken", "That name is taken.");
        if (hosts.Values.Count(x => x.Owner == u.Uuid) >= 3) throw new Refused(403, "limit", "Three names at most.");
        hosts[name!] = new Hosted(name!, u.Uuid);
        return J((S.aN(), name));
    }

    public void Unreserve(User u, string name)
    {
        if (!hosts.TryGetValue(name, out var h) || h.Owner != u.Uuid) throw new Refused(404, "not_found", "You hold no such name.");
        hosts.Remove(name);
    }

    /// <summary>The reservation a relay may carry: only its holder's.</summary>
    public Hosted? HostFor(User u, string name) => hosts.TryGetValue(name, out var h) && h.Owner == u.Uuid ? h : null;

    /// <summary>The world as the joining launcher reads it (SharedWorldSetup.Read): what the host published, plus where and whether it is up.</summary>
    public JsonObject World(string name)
    {
        var h = hosts.GetValueOrDefault(name) ?? throw new Refused(404, "not_found", "No such world.");
        var w = (JsonObject)h.World.DeepClone();
        (w["name"], w["online"], w["address"], w["host"]) = (h.Name, h.Port is not null, h.Port is { } port ? "127.0.0.1:" + port : "", J(("uuid", h.Owner), ("name", Get(h.Owner).Name)));
        return w;
    }

    /// <summary>Stand-in route for the host's game publishing its world (version, loader_version, world_name, mods).</summary>
    public JsonObject Publish(User u, string name, JsonObject b)
    {
        var h = HostFor(u, name) ?? throw new Refused(404, "not_found", "You hold no such name.");
        foreach (var key in new[] { "version", "loader_version", "world_name", "mods" }) h.World[key] = b[key]?.DeepClone();
        return World(name);
    }

    // ── add-ons ────────────────────────────────────────────────────────────

    JsonObject Addon(JsonObject a) => J(("id", a["id"]!.DeepClone()), ("name", a["name"]!.DeepClone()), ("type", a["type"]!.DeepClone()), ("downloads", a["downloads"]!.DeepClone()),
        ("summary", a["summary"]!.DeepClone()), ("link", Base + "addons/" + a["id"]), ("thumbIcon", $"{Base}addons/icons/{a["id"]}.png"),
        ("latestFile", J(("name", a["file"]!.DeepClone()), ("url", $"https://mcpedl.com/files/{a["module"]}/{a["file"]}"))));

    public JsonObject Addons(IQueryCollection q)
    {
        if (!q.ContainsKey("page"))
            return J(("available", addons.Count > 0), ("types", new JsonArray([.. addons.DistinctBy(a => a["typeId"]!.ToString()).OrderBy(a => a["typeId"]!.ToString())
                .Select(a => J(("id", a["typeId"]!.DeepClone()), ("name", a["type"]!.DeepClone())))])));
        var found = addons.Where(a => (string.IsNullOrEmpty(q["type"]) || q["type"] == a["typeId"]!.ToString())
                                   && (string.IsNullOrEmpty(q["kind"]) || q["kind"] == "all" || q["kind"] == Str(a, "kind"))
                                   && (Str(a, "name") ?? "").Contains(q["search"].ToString(), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(a => Num(a, "downloads")).ToList();
        var page = int.TryParse(q["page"], out var n) ? Math.Max(0, n) : 0;
        return J(("total", found.Count), ("pageSize", 12), ("packs", new JsonArray([.. found.Skip(page * 12).Take(12).Select(Addon)])));
    }
}
