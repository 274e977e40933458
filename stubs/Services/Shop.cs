// Stand-in for the launcher's own web services, the part that sells and dresses: the cosmetics catalogue and
// textures, each player's library and what they wear, the shop with crystal balances, bundles, gifts and redeem
// codes, the daily reward, the season (levels, tasks, rewards, achievements, the recap, the pass) and the studio
// that makes and prices the cosmetics. Paying by card or web checkout is billing: its pages never complete and
// grant nothing. Crystals come only from this state: the daily reward, season rewards, codes and studio grants.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Midnight.Launcher.Services;
using S = Resources.StringTable;

public sealed partial class State
{
    const string SeasonName = "Season 1";
    const int XpPerLevel = 500, MaxLevel = 30, PassCrystals = 950, PlayXpMax = 600;
    static readonly int[] DailyRewards = [10, 15, 20, 25, 30, 40, 60];

    readonly Dictionary<string, Cosmetic> catalogue = [];
    readonly Dictionary<string, byte[]> textures = [];
    readonly Dictionary<string, (string Name, long Price, List<string> Ids)> bundles = [];
    readonly Dictionary<string, (StudioCode Code, HashSet<string> Users)> codes = new(StringComparer.OrdinalIgnoreCase);
    readonly List<string> checkouts = [];
    readonly List<string> seasonCosmetics = [];

    void SeedShop()
    {
        string Add(string name, string type, long? price, uint colour)
        {
            var id = Create(new JsonObject { ["name"] = name, ["type"] = type, ["png"] = Convert.ToBase64String(Png(64, 32, colour)) }).Id;
            catalogue[id].Price = price;
            return id;
        }
        var cape = Add("Dusk", S.ek(), 300, 0x3050a0);
        Add("Ember", S.ek(), 500, 0xc04020);
        Add("Aurora", S.ek(), 800, 0x20a080);
        var elytra = Add("Night wings", S.gv(), 600, 0x202040);
        Add("Oak guard", S.Be(), 250, 0x806030);
        bundles[NextId()] = ("Night set", 700, [cape, elytra]);
        seasonCosmetics.Add(Add("Season star", S.ek(), null, 0xe0c040));
        seasonCosmetics.Add(Add("Season moon", S.ek(), null, 0x8080e0));
        codes["WELCOME"] = (new StudioCode { Code = "WELCOME", Crystals = 250, UsesLeft = 5, CreatedAt = DateTime.UtcNow }, []);
    }

    // ── files ──────────────────────────────────────────────────────────────

    /// <summary>A PNG of the given size, shaded from a colour.</summary>
    internal static byte[] Png(int w, int h, uint colour)
    {
        var raw = new byte[h * (w * 4 + 1)];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var i = y * (w * 4 + 1) + 1 + x * 4;
                var shade = 0.6 + 0.4 * ((x / 4 + y / 4) % 2);
                (raw[i], raw[i + 1], raw[i + 2], raw[i + 3]) = ((byte)((colour >> 16 & 255) * shade), (byte)((colour >> 8 & 255) * shade), (byte)((colour & 255) * shade), 255);
            }
        using var packed = new MemoryStream();
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) z.Write(raw);
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        void Chunk(string type, byte[] data)
        {
            var head = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
            png.Write(head);
            byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data];
            png.Write(body);
            var crc = ~0u;
            foreach (var b in body)
            {
                crc ^= b;
                for (var bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
            }
            BinaryPrimitives.WriteUInt32BigEndian(head, ~crc);
            png.Write(head);
        }
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, w);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), h);
        (header[8], header[9]) = (8, 6);
        Chunk("IHDR", header);
        Chunk("IDAT", packed.ToArray());
        Chunk("IEND", []);
        return png.ToArray();
    }

    internal static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var (name, data) in entries)
                using (var s = zip.CreateEntry(name).Open()) s.Write(data);
        return memory.ToArray();
    }

    public byte[]? Texture(string hash) => textures.GetValueOrDefault(hash);

    // ── library ────────────────────────────────────────────────────────────

    Cosmetic Item(string id) => catalogue.GetValueOrDefault(id) ?? throw new Refused(404, "not_found", "No such cosmetic.");

    /// <summary>A cosmetic as this player sees it: owned, worn, today's sale, the texture's full address.</summary>
    Cosmetic View(User? u, Cosmetic c)
    {
        var v = JsonSerializer.Deserialize<Cosmetic>(JsonSerializer.SerializeToUtf8Bytes(c, Web), Web)!;
        var e = u?.Equipped;
        v.Owned = u?.Owned.Contains(c.Id) ?? false;
        v.Equipped = e is not null && (new[] { e.Cape, e.Effect, e.Trim, e.Elytra, e.Shield }.Contains(c.Id) || e.Models.ContainsValue(c.Id));
        v.TextureUrl = c.TextureUrl.Length > 0 ? Base + c.TextureUrl : "";
        v.Sale = Sale(c.Id);
        v.Grants = users.Values.Count(o => o.Owned.Contains(c.Id));
        return v;
    }

    public Library Library(User u) => new() { Cosmetics = [.. u.Owned.Where(catalogue.ContainsKey).Select(id => View(u, catalogue[id]))], Equipped = u.Equipped };

    public void Equip(User u, string slot, JsonObject b)
    {
        var id = Str(b, "id");
        if (id is not null && !u.Owned.Contains(id)) throw new Refused(403, "not_owned", "You don't own that.");
        var e = u.Equipped;
        if (slot == "cape") e.Cape = id;
        else if (slot == "effect") e.Effect = id;
        else if (slot == "trim") e.Trim = id;
        else if (slot == S.gv()) e.Elytra = id;
        else if (slot == S.Be()) e.Shield = id;
        else if (slot == "model" && Str(b, "slot") is { } place)
        {
            if (id is null) e.Models.Remove(place);
            else e.Models[place] = id;
        }
        else throw new Refused(404, "not_found", "No such slot.");
        Push(u.Uuid, S.aG());
    }

    public void Adjust(User u, JsonObject b)
    {
        u.Equipped.Lifts[Str(b, "slot") ?? ""] = b["lift"]?.GetValue<double>() ?? 0;
        Push(u.Uuid, S.aG());
    }

    // ── shop ───────────────────────────────────────────────────────────────

    /// <summary>Items on sale, picked afresh each day (two at 20% off) and each week (two at 10% off).</summary>
    (List<string> Ids, int Discount, DateTime Ends) Featured(bool weekly)
    {
        var day = DateTime.UtcNow.Date;
        var ends = weekly ? day.AddDays(7 - ((int)day.DayOfWeek + 6) % 7) : day.AddDays(1);
        var ids = catalogue.Values.Where(c => c.Price is not null).Select(c => c.Id)
            .OrderBy(id => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(ends.ToString("O") + id)))).Take(2).ToList();
        return (ids, weekly ? 10 : 20, ends);
    }

    long? Sale(string id) => Featured(false).Ids.Contains(id) ? 20 : Featured(true).Ids.Contains(id) ? 10 : null;

    long Cost(Cosmetic c) => (c.Price ?? throw new Refused(403, "not_for_sale", "That isn't for sale.")) * (100 - (Sale(c.Id) ?? 0)) / 100;

    GiftsLeft Gifts(User u)
    {
        if (u.GiftDay != Today) (u.GiftDay, u.GiftsUsed) = (Today, 0);
        return new GiftsLeft { Left = 3 - u.GiftsUsed, PerDay = 3, NextAt = Tomorrow };
    }

    Bundle BundleView(User u, string id)
    {
        var (name, price, ids) = bundles[id];
        var items = ids.Where(catalogue.ContainsKey).Select(i => catalogue[i]).ToList();
        return new Bundle { Id = id, Name = name, Price = price, Worth = items.Sum(c => c.Price ?? 0), Owned = items.Count(c => u.Owned.Contains(c.Id)), Items = [.. items.Select(c => View(u, c))] };
    }

    public Shop Shop(User u)
    {
        FeaturedItems F(bool weekly) { var (ids, off, ends) = Featured(weekly); return new() { Items = ids, Discount = off, EndsAt = ends }; }
        return new Shop
        {
            Balance = u.Crystals, Items = [.. catalogue.Values.Where(c => c.Price is not null).Select(c => View(u, c))],
            Bundles = [.. bundles.Keys.Select(id => BundleView(u, id))], Featured = new() { Daily = F(false), Weekly = F(true) }, Gifts = Gifts(u),
        };
    }

    public Purchase Buy(User u, string? id)
    {
        var c = Item(id ?? "");
        var cost = Cost(c);
        if (u.Owned.Contains(c.Id)) throw new Refused(409, "owned", "You own that already.");
        Charge(u, -cost, "bought " + c.Name);
        u.Owned.Add(c.Id);
        Push(u.Uuid, S.aG());
        return new Purchase { Balance = u.Crystals, Cosmetic = View(u, c) };
    }

    public BundleBought BuyBundle(User u, string id)
    {
        if (!bundles.TryGetValue(id, out var b)) throw new Refused(404, "not_found", "No such bundle.");
        var missing = b.Ids.Where(i => catalogue.ContainsKey(i) && !u.Owned.Contains(i)).ToList();
        if (missing.Count == 0) throw new Refused(409, "owned", "You own all of it already.");
        Charge(u, -b.Price, "bought " + b.Name);
        u.Owned.UnionWith(missing);
        Push(u.Uuid, S.aG());
        return new BundleBought { Balance = u.Crystals, Bundle = BundleView(u, id) };
    }

    public GiftGiven Gift(User u, string? id, string? uuid)
    {
        var c = Item(id ?? "");
        var to = Get(uuid ?? "");
        if (!u.Friends.Contains(to.Uuid)) throw new Refused(403, "friends", "Gifts go to friends.");
        if (to.Owned.Contains(c.Id)) throw new Refused(409, "owned", "They own that already.");
        if (Gifts(u).Left <= 0) throw new Refused(429, "gift_limit", "No gifts left today.", (int)(Tomorrow - DateTime.UtcNow).TotalSeconds);
        var cost = Cost(c);
        Charge(u, -cost, "gift for " + to.Name);
        u.GiftsUsed++;
        to.Owned.Add(c.Id);
        var note = Who(u);
        note["item"] = c.Name;
        Notify(to, "gift", note);
        Push(to.Uuid, S.aG());
        return new GiftGiven { Price = cost, Balance = u.Crystals, Gifts = Gifts(u) };
    }

    public Redeemed Redeem(User u, string? code)
    {
        if (code is null || !codes.TryGetValue(code.Trim(), out var entry)) throw new Refused(404, "not_found", "No such code.");
        var (c, used) = entry;
        if (c.ExpiresAt < DateTime.UtcNow) throw new Refused(410, "expired", "That code has expired.");
        if (c.UsesLeft <= 0) throw new Refused(410, "used_up", "That code has been used up.");
        if (!used.Add(u.Uuid)) throw new Refused(409, "redeemed", "You have redeemed that code already.");
        c.UsesLeft--;
        c.Redeemed++;
        if (c.Crystals > 0) Charge(u, c.Crystals, "code " + c.Code);
        var cosmetic = c.CosmeticId is { } cid && catalogue.TryGetValue(cid, out var item) && u.Owned.Add(cid) ? item : null;
        if (cosmetic is not null) Push(u.Uuid, S.aG());
        return new Redeemed { Crystals = c.Crystals, Cosmetic = cosmetic is null ? null : View(u, cosmetic), Balance = u.Crystals };
    }

    public Daily Daily(User u)
    {
        var going = u.Claimed >= Today.AddDays(-1) ? u.Streak : 0;
        return new Daily { Ready = u.Claimed != Today, Streak = going, Day = u.Claimed == Today ? (going - 1) % 7 + 1 : going % 7 + 1, Rewards = [.. DailyRewards],
            NextAt = u.Claimed == Today ? Tomorrow : null };
    }

    public DailyClaimed ClaimDaily(User u)
    {
        if (u.Claimed == Today) throw new Refused(409, "claimed", "Today's reward is claimed; come back tomorrow.", (int)(Tomorrow - DateTime.UtcNow).TotalSeconds);
        u.Streak = u.Claimed == Today.AddDays(-1) ? u.Streak + 1 : 1;
        u.Claimed = Today;
        var day = (u.Streak - 1) % 7 + 1;
        Charge(u, DailyRewards[day - 1], "daily reward");
        u.Xp += 50;
        Push(u.Uuid, S.ag());
        return new DailyClaimed { Crystals = DailyRewards[day - 1], Day = day, Streak = u.Streak, Balance = u.Crystals, NextAt = Tomorrow };
    }

    public JsonObject CrystalPacks() => J((S.ay(), true), (S.aMv(), J((S.aMW(), 100), (S.aMw(), 10000))),
        (S.aDU(), new JsonArray([.. new[] { ("small", 500, "4.99"), ("medium", 1200, "9.99"), ("large", 2600, "19.99") }.Select(p => J((S.r(), p.Item1), (S.ac(), p.Item2), (S.Cw(), p.Item3)))])));

    /// <summary>Billing: a checkout page that waits for a payment that never comes.</summary>
    public JsonObject Checkout(string? pack, long? cents)
    {
        if (pack is not ("small" or "medium" or "large") && cents is not (>= 100 and <= 10000)) throw new Refused(400, "amount", "Pick a pack or an amount from 1 to 100.");
        var id = Random(8);
        checkouts.Add(id);
        return J((S.acf(), S.aSh() + "/checkout/" + id), ("url", Base + "checkout/" + id));
    }

    public string? CheckoutPage(string id) => checkouts.Contains(id)
        ? "<!doctype html><html><body style=\"font-family:sans-serif;margin:3em\"><h2>Waiting for payment</h2><p>No payment has been made. This stand-in takes none.</p></body></html>"
        : null;

    // ── season ─────────────────────────────────────────────────────────────

    double Minutes(User u, DateOnly? day = null) =>
        (day is { } d ? u.Played.GetValueOrDefault(d) : u.Played.Values.Sum())
        + (u.PlayingSince is { } since && (day is null || day == Today) ? (DateTime.UtcNow - since).TotalMinutes : 0);

    int DaysPlayed(User u) => Enumerable.Range(0, 7).Count(i => Minutes(u, Today.AddDays(-i)) >= 30);

    /// <summary>Claims and achievements, play time (2 XP a minute, 600 a day) and the tasks done.</summary>
    long SeasonXp(User u) => u.Xp + u.Played.Keys.Append(Today).Distinct().Sum(d => Math.Min(PlayXpMax, (long)(2 * Minutes(u, d))))
        + (Minutes(u, Today) >= 30 ? 100 : 0) + (DaysPlayed(u) >= 5 ? 300 : 0);

    /// <summary>Crystals at every level (more every fifth, more on the pass); on the pass every tenth level gives a season cosmetic.</summary>
    SeasonReward RewardAt(int level, bool premium) =>
        premium && level % 10 == 0 && seasonCosmetics.Where(catalogue.ContainsKey).ToList() is { Count: > 0 } prizes
            ? new() { Cosmetic = View(null, catalogue[prizes[(level / 10 - 1) % prizes.Count]]) }
            : new() { Crystals = premium ? 50 : level % 5 == 0 ? 100 : 25 };

    /// <summary>Grants what the levels reached give; a new level is told to the player.</summary>
    void Rewards(User u)
    {
        Achievements(u);
        var level = (int)Math.Min(MaxLevel, SeasonXp(u) / XpPerLevel);
        for (var l = 1; l <= level; l++)
            foreach (var premium in u.Pass ? new[] { false, true } : [false])
                if (u.Rewarded.Add((premium ? "p" : "f") + l) && RewardAt(l, premium) is var r)
                {
                    if (r.Crystals > 0) Charge(u, r.Crystals, "season level " + l);
                    if (r.Cosmetic is { } c) u.Owned.Add(c.Id);
                }
        if (level <= u.Level) return;
        u.Level = level;
        Notify(u, "season_level", J(("season", SeasonName), ("level", level), ("coins", RewardAt(level, false).Crystals)));
    }

    public SeasonInfo Season(User u)
    {
        Rewards(u);
        var xp = SeasonXp(u);
        var today = Minutes(u, Today);
        return new SeasonInfo
        {
            Id = 1, Name = SeasonName, StartsAt = started.Date.AddDays(-10), EndsAt = started.Date.AddDays(50), Running = true, Xp = xp, Level = u.Level,
            LevelXp = u.Level >= MaxLevel ? XpPerLevel : xp % XpPerLevel, XpPerLevel = XpPerLevel, MaxLevel = MaxLevel, Pass = u.Pass ? "premium" : null, PayOpen = true,
            Price = new() { Crystals = PassCrystals, Cents = 999, Dollars = "9.99" },
            Today = new() { PlayXp = Math.Min(PlayXpMax, (long)(2 * today)), PlayXpMax = PlayXpMax },
            Tasks = new()
            {
                Daily = new() { Minutes = (long)today, Of = 30, Xp = 100, Done = today >= 30, EndsAt = Tomorrow },
                Weekly = new() { Days = DaysPlayed(u), Of = 5, Xp = 300, Done = DaysPlayed(u) >= 5 },
            },
            Ways = [new() { What = "Play on any server", Xp = "2 per minute" }, new() { What = "Claim the daily reward", Xp = "50" }],
            Levels = [.. Enumerable.Range(1, MaxLevel).Select(l => new SeasonLevel
            {
                Level = l,
                Free = Given(RewardAt(l, false), u.Rewarded.Contains("f" + l)),
                Premium = Given(RewardAt(l, true), u.Rewarded.Contains("p" + l)),
            })],
        };
    }

    static SeasonReward Given(SeasonReward r, bool given) { r.Given = given; return r; }

    public void BuyPass(User u)
    {
        if (u.Pass) throw new Refused(409, "owned", "You have the pass already.");
        Charge(u, -PassCrystals, "season pass");
        u.Pass = true;
        Rewards(u);
        Push(u.Uuid, S.ag());
    }

    static readonly (string Id, string Name, string What, int Xp, Func<User, long> Done, long Of)[] AchievementList =
    [
        ("first-friend", "First friend", "Become friends with someone", 100, u => u.Friends.Count, 1),
        ("collector", "Collector", "Own five cosmetics", 200, u => u.Owned.Count, 5),
        ("regular", "Regular", "Claim the daily reward three days running", 150, u => u.Streak, 3),
        ("chatty", "Chatty", "Send ten messages", 100, u => u.Sent, 10),
    ];

    /// <summary>Each achievement, unlocked (once, for its XP) as soon as its count is reached.</summary>
    public List<AchievementInfo> Achievements(User u) => [.. AchievementList.Select(a =>
    {
        var done = a.Done(u);
        if (done >= a.Of && !u.Unlocked.ContainsKey(a.Id))
        {
            u.Unlocked[a.Id] = DateTime.UtcNow;
            u.Xp += a.Xp;
            Notify(u, "achievement", J(("username", a.Name)));
        }
        return new AchievementInfo { Id = a.Id, Name = a.Name, What = a.What, Xp = a.Xp, UnlockedAt = u.Unlocked.TryGetValue(a.Id, out var at) ? at : null,
            Progress = new() { Done = Math.Min(done, a.Of), Of = a.Of } };
    })];

    public SeasonWrapped Wrapped(User u)
    {
        Rewards(u);
        var hours = Minutes(u) / 60;
        var longest = u.Played.OrderByDescending(p => p.Value).FirstOrDefault();
        var ahead = users.Values.Count(o => Minutes(o) > Minutes(u));
        return new SeasonWrapped
        {
            Season = new() { Id = 1, Name = SeasonName, StartsAt = started.Date.AddDays(-10), EndsAt = started.Date.AddDays(50), Running = true },
            Player = new() { Uuid = u.Uuid, Name = u.Name, Level = u.Level }, Hours = Math.Round(hours, 1),
            TopPercent = hours > 0 ? Math.Max(1, 100 * (ahead + 1) / users.Count) : null,
            LongestDay = longest.Value > 0 ? new() { Date = longest.Key.ToString("O"), Hours = Math.Round(longest.Value / 60, 1) } : null,
            Servers = [.. u.ServerMinutes.OrderByDescending(s => s.Value).Take(5).Select(s => new WrappedServer { Name = s.Key, Hours = Math.Round(s.Value / 60, 1) })],
            ServerCount = u.ServerMinutes.Count, Crystals = u.Ledger.Where(c => c.Delta > 0).Sum(c => c.Delta), Achievements = u.Unlocked.Count,
        };
    }

    // ── studio ─────────────────────────────────────────────────────────────

    public void Studio(User u)
    {
        if (!u.Studio && !IsOwner(u)) throw new Refused(403, "studio", "This is for studio accounts.");
    }

    public List<Cosmetic> StudioList() => [.. catalogue.Values.OrderByDescending(c => c.CreatedAt).Select(c => View(null, c))];

    /// <summary>Reads a PNG from base64 (at most 1 MiB) into the texture store.</summary>
    void SetTexture(Cosmetic c, string? base64)
    {
        byte[] png;
        try { png = Convert.FromBase64String(base64 ?? ""); }
        catch (FormatException) { throw new Refused(400, "png", "The picture is not base64."); }
        if (png.Length is < 24 or > 1 << 20 || png[1] != 'P' || png[2] != 'N' || png[3] != 'G') throw new Refused(400, "png", "The picture must be a PNG of at most 1 MiB.");
        var hash = Convert.ToHexStringLower(SHA256.HashData(png));
        textures[hash] = png;
        (c.TextureUrl, c.TextureHash, c.Width, c.Height) = ("textures/" + hash, hash, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }

    public Cosmetic Create(JsonObject b)
    {
        var name = Str(b, "name")?.Trim();
        if (string.IsNullOrEmpty(name) || name.Length > 40) throw new Refused(400, "name", "A name holds 1 to 40 characters.");
        // An effect, trim or model spec makes the item of that kind; a picture takes the type sent.
        var type = b["effect"] is not null ? S.Hu() : b["trim"] is not null ? S.HV() : b["model"] is not null ? S.mI() : Str(b, "type") ?? S.ek();
        var c = new Cosmetic { Id = NextId(), Name = name, Type = type, Availability = Str(b, "availability") ?? "online", CreatedAt = DateTime.UtcNow };
        if (b["png"] is not null) SetTexture(c, Str(b, "png"));
        Update(c, b);
        catalogue[c.Id] = c;
        return View(null, c);
    }

    Cosmetic Update(Cosmetic c, JsonObject b)
    {
        if (Str(b, "name") is { Length: > 0 } name) c.Name = name.Trim();
        if (Str(b, "availability") is { } availability) c.Availability = availability;
        if (b["effect"] is JsonObject effect) c.Effect = effect.Deserialize<EffectSpec>(Web);
        if (b["trim"] is JsonObject trim) c.Trim = trim.Deserialize<TrimSpec>(Web);
        if (Str(b, "model") is { } model)
            try { c.Model = JsonNode.Parse(model) as JsonObject; c.Slot = Str(c.Model, "slot"); }
            catch (JsonException) { throw new Refused(400, "model", "The model is not JSON."); }
        return View(null, c);
    }

    public Cosmetic StudioUpdate(string id, JsonObject b) => Update(Item(id), b);

    public Cosmetic StudioTexture(string id, JsonObject b)
    {
        var c = Item(id);
        SetTexture(c, Str(b, "png"));
        return View(null, c);
    }

    public Cosmetic StudioPrice(string id, JsonObject b)
    {
        var c = Item(id);
        var price = Num(b, "price");
        if (price is < 1 or > 1_000_000) throw new Refused(400, "price", "A price runs from 1 to 1,000,000 crystals.");
        c.Price = price;
        return View(null, c);
    }

    public void StudioDelete(string id)
    {
        var c = Item(id);
        catalogue.Remove(id);
        foreach (var u in users.Values.Where(u => u.Owned.Remove(id)))
        {
            var e = u.Equipped;
            (e.Cape, e.Effect, e.Trim, e.Elytra, e.Shield) = (e.Cape == id ? null : e.Cape, e.Effect == id ? null : e.Effect, e.Trim == id ? null : e.Trim,
                e.Elytra == id ? null : e.Elytra, e.Shield == id ? null : e.Shield);
            foreach (var slot in e.Models.Where(m => m.Value == id).Select(m => m.Key).ToList()) e.Models.Remove(slot);
            Push(u.Uuid, S.aG());
        }
        foreach (var b in bundles.Values) b.Ids.Remove(id);
        Audit("cosmetic_deleted", c.Name, "", null);
    }

    public List<UserRef> Grants(string id) => [.. users.Values.Where(u => u.Owned.Contains(Item(id).Id)).Select(Ref)];

    public UserRef Grant(User by, string id, string? player)
    {
        var c = Item(id);
        var to = Player(string.IsNullOrWhiteSpace(player) ? throw new Refused(400, "player", "Name a player.") : player.Trim());
        if (!to.Owned.Add(id)) throw new Refused(409, "owned", "They own it already.");
        var note = Who(by);
        note["item"] = c.Name;
        Notify(to, "gift", note);
        Push(to.Uuid, S.aG());
        Audit(S.XQ(), to.Name, c.Name, by);
        return Ref(to);
    }

    public void Revoke(User by, string id, string player)
    {
        var from = Found(player);
        if (!from.Owned.Remove(Item(id).Id)) throw new Refused(404, "not_found", "They don't own it.");
        Audit(S.XR(), from.Name, catalogue[id].Name, by);
        Push(from.Uuid, S.aG());
    }

    StudioCode CodeView(StudioCode c)
    {
        c.CosmeticName = c.CosmeticId is { } id && catalogue.TryGetValue(id, out var item) ? item.Name : null;
        return c;
    }

    public List<StudioCode> Codes() => [.. codes.Values.Select(c => CodeView(c.Code))];

    public StudioCode CreateCode(User by, JsonObject b)
    {
        var code = (Str(b, "code") ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(4))).Trim();
        var crystals = Num(b, "crystals") ?? 0;
        if (code.Length is < 3 or > 32 || codes.ContainsKey(code)) throw new Refused(409, "code", "That code is taken or not 3 to 32 characters.");
        if (crystals is < 0 or > 1_000_000) throw new Refused(400, "crystals", "Crystals run from 0 to 1,000,000.");
        if (Str(b, "cosmeticId") is { } id) Item(id);
        var c = new StudioCode { Code = code, Crystals = crystals, CosmeticId = Str(b, "cosmeticId"), UsesLeft = Num(b, "uses"), CreatedAt = DateTime.UtcNow,
            ExpiresAt = Num(b, "expiryDays") is { } days ? DateTime.UtcNow.AddDays(days) : null };
        codes[code] = (c, []);
        Audit("code_created", code, crystals.ToString(), by);
        return CodeView(c);
    }

    public void DeleteCode(string code)
    {
        if (!codes.Remove(code)) throw new Refused(404, "not_found", "No such code.");
    }

    public CrystalsGiven GiveCrystals(User by, JsonObject b)
    {
        var crystals = Num(b, "crystals") ?? 0;
        if (Math.Abs(crystals) is < 1 or > 1_000_000) throw new Refused(400, "crystals", "Give or take 1 to 1,000,000 crystals.");
        var to = Found(Str(b, "player")?.Trim() is { Length: > 0 } name ? name : throw new Refused(400, "player", "Name a player."));
        Charge(to, crystals, Str(b, "note") ?? "from " + by.Name);
        if (crystals > 0)
        {
            Push(to.Uuid, S.ac(), J((S.aL(), crystals)));
            var note = Who(by);
            note["coins"] = crystals;
            Notify(to, "coins_gifted", note);
        }
        Audit(S.ac(), to.Name, crystals.ToString("+0;-0"), by);
        return new CrystalsGiven { Uuid = to.Uuid, Name = to.Name, Balance = to.Crystals };
    }

    public List<Bundle> StudioBundles(User u) => [.. bundles.Keys.Select(id => BundleView(u, id))];

    public Bundle CreateBundle(User u, JsonObject b)
    {
        var ids = (b["cosmeticIds"] as JsonArray)?.Select(i => i?.ToString() ?? "").Distinct().ToList() ?? [];
        var price = Num(b, "price") ?? 0;
        if (ids.Count == 0 || ids.Any(i => !catalogue.ContainsKey(i))) throw new Refused(400, "items", "A bundle holds existing cosmetics.");
        if (price is < 1 or > 1_000_000 || string.IsNullOrWhiteSpace(Str(b, "name"))) throw new Refused(400, "price", "A bundle needs a name and a price of 1 to 1,000,000.");
        var id = NextId();
        bundles[id] = (Str(b, "name")!.Trim(), price, ids);
        return BundleView(u, id);
    }

    public void DeleteBundle(string id)
    {
        if (!bundles.Remove(id)) throw new Refused(404, "not_found", "No such bundle.");
    }
}
