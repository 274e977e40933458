using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Midnight.Launcher.Services;

/// <summary>
/// The launcher's own web services: JSON over HTTP with the player's bearer token. Every call throws
/// <see cref="ServicesException"/> when the server answers outside 2xx; network failures stay
/// <see cref="HttpRequestException"/> or <see cref="TaskCanceledException"/>.
/// </summary>
public sealed class ServicesClient
{
    /// <summary>Every route the client uses, relative to <see cref="BaseUrl"/>.</summary>
    public static class Routes
    {
        public const string Ping = "ping", Session = "session", Logout = "session/logout", Me = "me";
        public const string LinkStart = "link/start", LinkPoll = "link/poll";
        public const string Presence = "presence", Privacy = "privacy", Profiles = "profiles/", Users = "users?query=";
        public const string Friends = "friends", FriendRequests = "friends/requests/", Blocks = "blocks/", Reports = "reports";
        public const string Notifications = "notifications", NotificationsRead = "notifications/read", NotificationsDelete = "notifications/delete";
        public const string Conversations = "conversations", Direct = "conversations/direct/", Invites = "invites";
        public const string Party = "party", PartyInvite = "party/invite", PartyLeave = "party/leave";
        public const string Library = "cosmetics", Equip = "cosmetics/equip/", Adjust = "cosmetics/adjust";
        public const string Shop = "shop", Buy = "shop/buy", Gift = "shop/gift", Redeem = "shop/redeem", Bundles = "bundles/";
        public const string Daily = "daily", DailyClaim = "daily/claim", CrystalPacks = "crystals/packs", CrystalCheckout = "crystals/checkout";
        public const string Season = "season", Achievements = "season/achievements", Wrapped = "season/wrapped", PassCheckout = "season/pass/checkout", PassBuy = "season/pass/buy";
        public const string Studio = "studio/cosmetics", StudioCodes = "studio/codes", StudioCrystals = "studio/crystals", StudioBundles = "studio/bundles";
        public const string Owner = "owner/", Community = "community/", Discord = "discord/link", DiscordCode = "discord/link/code";
        public const string Giveaway = "giveaway", GiveawayJoin = "giveaway/join", GiveawayHere = "giveaway/here", GiveawayChat = "giveaway/chat";
        public const string Hosting = "hosting/servers", HostingName = "hosting/name?name=", Worlds = "worlds/", Addons = "addons";
        public const string Cheats = "cheats", CheatReports = "cheats/reports";
    }

    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);

    public ServicesClient(string baseUrl, string? token = null)
    {
        BaseUrl = baseUrl.TrimEnd('/') + "/";
        Token = token;
    }

    /// <summary>The services address, always ending in '/'.</summary>
    public string BaseUrl { get; }
    public string? Token { get; }

    public static bool IsValidUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    private static string Id(string value) => Uri.EscapeDataString(value);

    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path.StartsWith("http", StringComparison.Ordinal) ? path : BaseUrl + path);
        if (Token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Wire);
        var response = await Net.Http.Client.SendAsync(request, ct);
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            string code = "", message = $"The services answered {(int)response.StatusCode}.";
            try
            {
                if (JsonNode.Parse(await response.Content.ReadAsStringAsync(ct)) is JsonObject error)
                {
                    code = error["code"]?.GetValue<string>() ?? code;
                    message = error["message"]?.GetValue<string>() ?? message;
                }
            }
            catch (JsonException) { }
            int? retry = response.Headers.RetryAfter?.Delta is { } delta ? (int)delta.TotalSeconds : null;
            throw new ServicesException((int)response.StatusCode, code, message, retry);
        }
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var response = await SendRawAsync(method, path, body, ct);
        return await response.Content.ReadFromJsonAsync<T>(Wire, ct)
               ?? throw new ServicesException((int)response.StatusCode, "empty", "The services sent an empty answer.");
    }

    private async Task SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var _ = await SendRawAsync(method, path, body, ct);
    }

    private Task<T> GetAsync<T>(string path, CancellationToken ct) => SendAsync<T>(HttpMethod.Get, path, null, ct);
    private Task<T> PostAsync<T>(string path, object body, CancellationToken ct) => SendAsync<T>(HttpMethod.Post, path, body, ct);
    private Task PostAsync(string path, object body, CancellationToken ct) => SendAsync(HttpMethod.Post, path, body, ct);
    private Task DeleteAsync(string path, CancellationToken ct) => SendAsync(HttpMethod.Delete, path, null, ct);

    // ── session ────────────────────────────────────────────────────────────

    /// <summary>True when the services answer at this address.</summary>
    public async Task<bool> PingAsync(CancellationToken ct = default)
    {
        try { await SendAsync(HttpMethod.Get, Routes.Ping, null, ct); return true; }
        catch (Exception e) when (e is ServicesException or HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested) { return false; }
    }

    /// <summary>A services session for the holder of a Minecraft game token.</summary>
    public Task<SessionResponse> SessionAsync(string minecraftToken, CancellationToken ct = default) =>
        PostAsync<SessionResponse>(Routes.Session, new { minecraftToken }, ct);

    public Task LogoutAsync(CancellationToken ct = default) => PostAsync(Routes.Logout, new { }, ct);
    public Task<ServicesUser> MeAsync(CancellationToken ct = default) => GetAsync<ServicesUser>(Routes.Me, ct);
    public Task<LinkStart> StartLinkAsync(CancellationToken ct = default) => PostAsync<LinkStart>(Routes.LinkStart, new { }, ct);
    public Task<LinkPoll> PollLinkAsync(string pollToken, CancellationToken ct = default) =>
        PostAsync<LinkPoll>(Routes.LinkPoll, new { pollToken }, ct);

    // ── social ─────────────────────────────────────────────────────────────

    public Task SetPresenceAsync(string status, string? server, CancellationToken ct = default) =>
        PostAsync(Routes.Presence, new { status, server }, ct);
    public Task<FriendsList> FriendsAsync(CancellationToken ct = default) => GetAsync<FriendsList>(Routes.Friends, ct);
    public Task SendFriendRequestAsync(string uuid, CancellationToken ct = default) => PostAsync(Routes.FriendRequests + Id(uuid), new { }, ct);
    public Task AcceptAsync(string uuid, CancellationToken ct = default) => PostAsync(Routes.FriendRequests + Id(uuid) + "/accept", new { }, ct);
    public Task DeclineAsync(string uuid, CancellationToken ct = default) => PostAsync(Routes.FriendRequests + Id(uuid) + "/decline", new { }, ct);
    public Task CancelRequestAsync(string uuid, CancellationToken ct = default) => DeleteAsync(Routes.FriendRequests + Id(uuid), ct);
    public Task RemoveFriendAsync(string uuid, CancellationToken ct = default) => DeleteAsync(Routes.Friends + "/" + Id(uuid), ct);
    public Task BlockAsync(string uuid, CancellationToken ct = default) => PostAsync(Routes.Blocks + Id(uuid), new { }, ct);
    public Task UnblockAsync(string uuid, CancellationToken ct = default) => DeleteAsync(Routes.Blocks + Id(uuid), ct);
    public Task<List<UserRef>> SearchUsersAsync(string query, CancellationToken ct = default) => GetAsync<List<UserRef>>(Routes.Users + Id(query), ct);
    public Task ReportAsync(string uuid, string category, string reason, string? details, CancellationToken ct = default) =>
        PostAsync(Routes.Reports, new { uuid, category, reason, details }, ct);
    public Task<PlayerProfile> ProfileAsync(string uuid, CancellationToken ct = default) => GetAsync<PlayerProfile>(Routes.Profiles + Id(uuid), ct);
    public Task<PrivacySettings> PrivacyAsync(CancellationToken ct = default) => GetAsync<PrivacySettings>(Routes.Privacy, ct);
    public Task SavePrivacyAsync(PrivacySettings settings, CancellationToken ct = default) => SendAsync(HttpMethod.Put, Routes.Privacy, settings, ct);

    public Task<NotificationList> NotificationsAsync(CancellationToken ct = default) => GetAsync<NotificationList>(Routes.Notifications, ct);
    /// <summary>Marks the given notifications read, or all of them when <paramref name="ids"/> is null.</summary>
    public Task MarkNotificationsReadAsync(IEnumerable<string>? ids, CancellationToken ct = default) =>
        PostAsync(Routes.NotificationsRead, new { ids = ids?.ToList() }, ct);
    public Task DeleteNotificationsAsync(IEnumerable<string> ids, CancellationToken ct = default) =>
        PostAsync(Routes.NotificationsDelete, new { ids = ids.ToList() }, ct);

    public Task<List<Conversation>> ConversationsAsync(CancellationToken ct = default) => GetAsync<List<Conversation>>(Routes.Conversations, ct);
    public Task<Conversation> OpenDirectAsync(string uuid, CancellationToken ct = default) => PostAsync<Conversation>(Routes.Direct + Id(uuid), new { }, ct);
    public Task<Conversation> CreateGroupAsync(string name, IEnumerable<string> members, CancellationToken ct = default) =>
        PostAsync<Conversation>(Routes.Conversations, new { name, members = members.ToList() }, ct);
    private string Conversation(string id) => Routes.Conversations + "/" + Id(id);
    public Task<Conversation> RenameGroupAsync(string conversation, string name, CancellationToken ct = default) =>
        SendAsync<Conversation>(HttpMethod.Patch, Conversation(conversation), new { name }, ct);
    public Task<Conversation> AddMemberAsync(string conversation, string uuid, CancellationToken ct = default) =>
        PostAsync<Conversation>(Conversation(conversation) + "/members", new { uuid }, ct);
    public Task<Conversation> InviteAsync(string conversation, string uuid, CancellationToken ct = default) =>
        PostAsync<Conversation>(Conversation(conversation) + "/invites", new { uuid }, ct);
    public Task<Conversation> SetRoleAsync(string conversation, string uuid, string role, CancellationToken ct = default) =>
        SendAsync<Conversation>(HttpMethod.Put, Conversation(conversation) + "/members/" + Id(uuid), new { role }, ct);
    public Task RemoveMemberAsync(string conversation, string uuid, CancellationToken ct = default) =>
        DeleteAsync(Conversation(conversation) + "/members/" + Id(uuid), ct);
    public Task LeaveConversationAsync(string conversation, CancellationToken ct = default) =>
        PostAsync(Conversation(conversation) + "/leave", new { }, ct);
    public Task<List<Message>> MessagesAsync(string conversation, string? before, string? after, int limit, CancellationToken ct = default) =>
        GetAsync<List<Message>>(Conversation(conversation) + $"/messages?limit={limit}"
            + (before is null ? "" : "&before=" + Id(before)) + (after is null ? "" : "&after=" + Id(after)), ct);
    public Task<Message> SendMessageAsync(string conversation, string clientId, string body, string? inviteServer, CancellationToken ct = default) =>
        PostAsync<Message>(Conversation(conversation) + "/messages", new { clientId, body, inviteServer }, ct);
    public Task MarkReadAsync(string conversation, string message, CancellationToken ct = default) =>
        PostAsync(Conversation(conversation) + "/read", new { message }, ct);
    public Task<JsonObject> InvitesAsync(CancellationToken ct = default) => GetAsync<JsonObject>(Routes.Invites, ct);
    public Task UseInviteAsync(string target, CancellationToken ct = default) => PostAsync(Routes.Invites + "/" + Id(target), new { }, ct);

    public Task<JsonNode> PartyAsync(CancellationToken ct = default) => GetAsync<JsonNode>(Routes.Party, ct);
    /// <summary>Invites a player to the party, or answers that player's invite (accept or decline).</summary>
    public Task<JsonObject> PartyInviteAsync(string uuid, bool accept, CancellationToken ct = default) =>
        PostAsync<JsonObject>(Routes.PartyInvite, new { uuid, accept }, ct);
    public Task PartyLeaveAsync(CancellationToken ct = default) => PostAsync(Routes.PartyLeave, new { }, ct);
    public Task<JsonNode> PartyLeaderAsync(string uuid, CancellationToken ct = default) =>
        PostAsync<JsonNode>(Routes.Party + "/leader", new { uuid }, ct);
    public Task<JsonNode> PartyKickAsync(string uuid, CancellationToken ct = default) =>
        PostAsync<JsonNode>(Routes.Party + "/kick", new { uuid }, ct);

    // ── cosmetics and shop ─────────────────────────────────────────────────

    public Task<Library> LibraryAsync(CancellationToken ct = default) => GetAsync<Library>(Routes.Library, ct);
    public Task<Library> CosmeticsAsync(CancellationToken ct = default) => LibraryAsync(ct);

    /// <summary>A texture or animation file, from an absolute address or one under the services.</summary>
    public async Task<byte[]> TextureAsync(string url, CancellationToken ct = default)
    {
        using var response = await SendRawAsync(HttpMethod.Get, url, null, ct);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    public Task EquipAsync(string? capeId, CancellationToken ct = default) => PostAsync(Routes.Equip + "cape", new { id = capeId }, ct);
    public Task EquipEffectAsync(string? id, CancellationToken ct = default) => PostAsync(Routes.Equip + "effect", new { id }, ct);
    public Task EquipTrimAsync(string? id, CancellationToken ct = default) => PostAsync(Routes.Equip + "trim", new { id }, ct);
    public Task EquipGearAsync(string gear, string? id, CancellationToken ct = default) => PostAsync(Routes.Equip + Id(gear), new { id }, ct);
    public Task EquipModelAsync(string slot, string? id, CancellationToken ct = default) => PostAsync(Routes.Equip + "model", new { slot, id }, ct);
    public Task AdjustWearableAsync(string slot, double lift, CancellationToken ct = default) => PostAsync(Routes.Adjust, new { slot, lift }, ct);

    public Task<Shop> ShopAsync(CancellationToken ct = default) => GetAsync<Shop>(Routes.Shop, ct);
    public Task<Purchase> BuyAsync(string cosmeticId, CancellationToken ct = default) => PostAsync<Purchase>(Routes.Buy, new { cosmeticId }, ct);
    public Task<BundleBought> BuyBundleAsync(string bundleId, CancellationToken ct = default) =>
        PostAsync<BundleBought>(Routes.Bundles + Id(bundleId) + "/purchase", new { }, ct);
    public Task<GiftGiven> GiftAsync(string cosmeticId, string uuid, CancellationToken ct = default) =>
        PostAsync<GiftGiven>(Routes.Gift, new { cosmeticId, uuid }, ct);
    public Task<Redeemed> RedeemAsync(string code, CancellationToken ct = default) => PostAsync<Redeemed>(Routes.Redeem, new { code }, ct);
    public Task<Daily> DailyAsync(CancellationToken ct = default) => GetAsync<Daily>(Routes.Daily, ct);
    public Task<DailyClaimed> ClaimDailyAsync(CancellationToken ct = default) => PostAsync<DailyClaimed>(Routes.DailyClaim, new { }, ct);
    public Task<JsonNode> CrystalPacksAsync(CancellationToken ct = default) => GetAsync<JsonNode>(Routes.CrystalPacks, ct);
    /// <summary>Starts a web checkout for a crystal pack or a custom amount; the answer carries its address.</summary>
    public Task<JsonObject> CrystalCheckoutAsync(string? pack, int? amount, CancellationToken ct = default) =>
        PostAsync<JsonObject>(Routes.CrystalCheckout, new { pack, amount }, ct);

    public Task<SeasonInfo> SeasonAsync(CancellationToken ct = default) => GetAsync<SeasonInfo>(Routes.Season, ct);
    public Task<List<AchievementInfo>> AchievementsAsync(CancellationToken ct = default) => GetAsync<List<AchievementInfo>>(Routes.Achievements, ct);
    public Task<SeasonWrapped> WrappedAsync(long? season = null, CancellationToken ct = default) =>
        GetAsync<SeasonWrapped>(Routes.Wrapped + (season is { } id ? "?season=" + id : ""), ct);
    /// <summary>The address of a web checkout for the season pass.</summary>
    public async Task<string> PassCheckoutAsync(CancellationToken ct = default) =>
        (await PostAsync<JsonObject>(Routes.PassCheckout, new { }, ct))["url"]?.GetValue<string>() ?? "";
    public Task BuyPassAsync(CancellationToken ct = default) => PostAsync(Routes.PassBuy, new { }, ct);

    // ── studio ─────────────────────────────────────────────────────────────

    private static string Studio(string id) => Routes.Studio + "/" + Id(id);
    public Task<List<Cosmetic>> StudioListAsync(CancellationToken ct = default) => GetAsync<List<Cosmetic>>(Routes.Studio, ct);
    public Task<Cosmetic> StudioCreateAsync(string name, string availability, byte[] png, CancellationToken ct = default, string type = "CAPE") =>
        PostAsync<Cosmetic>(Routes.Studio, new { name, availability, type, png = Convert.ToBase64String(png) }, ct);
    public Task<Cosmetic> StudioCreateEffectAsync(string name, string availability, EffectSpec effect, CancellationToken ct = default) =>
        PostAsync<Cosmetic>(Routes.Studio, new { name, availability, type = "PARTICLE", effect }, ct);
    public Task<Cosmetic> StudioCreateTrimAsync(string name, string availability, TrimSpec trim, CancellationToken ct = default) =>
        PostAsync<Cosmetic>(Routes.Studio, new { name, availability, type = "ARMOR_TRIM", trim }, ct);
    public Task<Cosmetic> StudioCreateModelAsync(string name, string availability, string model, byte[] png, CancellationToken ct = default) =>
        PostAsync<Cosmetic>(Routes.Studio, new { name, availability, type = "MODEL", model, png = Convert.ToBase64String(png) }, ct);
    public Task<Cosmetic> StudioUpdateEffectAsync(string id, string name, string availability, EffectSpec effect, CancellationToken ct = default) =>
        SendAsync<Cosmetic>(HttpMethod.Patch, Studio(id), new { name, availability, effect }, ct);
    public Task<Cosmetic> StudioUpdateTrimAsync(string id, string name, string availability, TrimSpec trim, CancellationToken ct = default) =>
        SendAsync<Cosmetic>(HttpMethod.Patch, Studio(id), new { name, availability, trim }, ct);
    public Task<Cosmetic> StudioUpdateAsync(string id, string? name, string? availability, CancellationToken ct = default) =>
        SendAsync<Cosmetic>(HttpMethod.Patch, Studio(id), new { name, availability }, ct);
    public Task<Cosmetic> StudioReplaceTextureAsync(string id, byte[] png, CancellationToken ct = default) =>
        SendAsync<Cosmetic>(HttpMethod.Put, Studio(id) + "/texture", new { png = Convert.ToBase64String(png) }, ct);
    public Task<Cosmetic> StudioSetPriceAsync(string id, long? price, CancellationToken ct = default) =>
        SendAsync<Cosmetic>(HttpMethod.Put, Studio(id) + "/price", new { price }, ct);
    public Task StudioDeleteAsync(string id, CancellationToken ct = default) => DeleteAsync(Studio(id), ct);
    public Task<List<UserRef>> StudioGrantsAsync(string id, CancellationToken ct = default) => GetAsync<List<UserRef>>(Studio(id) + "/grants", ct);
    public Task<UserRef> StudioGrantAsync(string id, string player, CancellationToken ct = default) =>
        PostAsync<UserRef>(Studio(id) + "/grants", new { player }, ct);
    public Task StudioRevokeAsync(string id, string uuid, CancellationToken ct = default) => DeleteAsync(Studio(id) + "/grants/" + Id(uuid), ct);
    public Task<List<StudioCode>> StudioCodesAsync(CancellationToken ct = default) => GetAsync<List<StudioCode>>(Routes.StudioCodes, ct);
    public Task<StudioCode> StudioCreateCodeAsync(string? code, long crystals, string? cosmeticId, int? uses, int? expiryDays, CancellationToken ct = default) =>
        PostAsync<StudioCode>(Routes.StudioCodes, new { code, crystals, cosmeticId, uses, expiryDays }, ct);
    public Task StudioDeleteCodeAsync(string code, CancellationToken ct = default) => DeleteAsync(Routes.StudioCodes + "/" + Id(code), ct);
    public Task<CrystalsGiven> StudioGiveCrystalsAsync(string player, long crystals, string? note, CancellationToken ct = default) =>
        PostAsync<CrystalsGiven>(Routes.StudioCrystals, new { player, crystals, note }, ct);
    public Task<List<Bundle>> StudioBundlesAsync(CancellationToken ct = default) => GetAsync<List<Bundle>>(Routes.StudioBundles, ct);
    public Task<Bundle> StudioCreateBundleAsync(string name, long price, IEnumerable<string> cosmeticIds, CancellationToken ct = default) =>
        PostAsync<Bundle>(Routes.StudioBundles, new { name, price, cosmeticIds = cosmeticIds.ToList() }, ct);
    public Task StudioDeleteBundleAsync(string id, CancellationToken ct = default) => DeleteAsync(Routes.StudioBundles + "/" + Id(id), ct);

    // ── owner console, community, giveaway ─────────────────────────────────

    public Task<JsonNode> OwnerGetAsync(string path, CancellationToken ct = default) => GetAsync<JsonNode>(Routes.Owner + path.TrimStart('/'), ct);
    public Task<JsonNode> OwnerPostAsync(string path, object body, CancellationToken ct = default) =>
        PostAsync<JsonNode>(Routes.Owner + path.TrimStart('/'), body, ct);
    public Task<JsonNode> OwnerCallAsync(HttpMethod method, string path, object? body, CancellationToken ct = default) =>
        SendAsync<JsonNode>(method, Routes.Owner + path.TrimStart('/'), body, ct);
    public Task OwnerSendAsync(HttpMethod method, string path, object? body, CancellationToken ct = default) =>
        SendAsync(method, Routes.Owner + path.TrimStart('/'), body, ct);

    public Task<JsonNode> CommunityAsync(string action, object body, CancellationToken ct = default) =>
        PostAsync<JsonNode>(Routes.Community + Id(action), body, ct);
    public Task<JsonNode> DiscordLinkAsync(CancellationToken ct = default) => GetAsync<JsonNode>(Routes.Discord, ct);
    /// <summary>A fresh code for linking Discord, with the address to send it to: <c>{code, url}</c>.</summary>
    public Task<JsonObject> DiscordLinkCodeAsync(CancellationToken ct = default) => PostAsync<JsonObject>(Routes.DiscordCode, new { }, ct);
    public Task<JsonNode> GiveawayAsync(CancellationToken ct = default) => GetAsync<JsonNode>(Routes.Giveaway, ct);
    public Task<JsonNode> GiveawayJoinAsync(CancellationToken ct = default) => PostAsync<JsonNode>(Routes.GiveawayJoin, new { }, ct);
    public Task GiveawayHereAsync(CancellationToken ct = default) => PostAsync(Routes.GiveawayHere, new { }, ct);
    public Task GiveawayChatAsync(string text, CancellationToken ct = default) => PostAsync(Routes.GiveawayChat, new { text }, ct);

    // ── hosting, worlds, add-ons, cheats ───────────────────────────────────

    public Task<JsonNode> HostServersAsync(CancellationToken ct = default) => GetAsync<JsonNode>(Routes.Hosting, ct);
    public Task<JsonNode> HostCreateAsync(string name, CancellationToken ct = default) => PostAsync<JsonNode>(Routes.Hosting, new { name }, ct);
    public Task<JsonNode> HostNameAsync(string wanted, CancellationToken ct = default) => GetAsync<JsonNode>(Routes.HostingName + Id(wanted), ct);
    public Task HostDeleteAsync(string name, CancellationToken ct = default) => DeleteAsync(Routes.Hosting + "/" + Id(name), ct);
    public Task<JsonObject> WorldAsync(string name, CancellationToken ct = default) => GetAsync<JsonObject>(Routes.Worlds + Id(name), ct);
    public Task<JsonNode> AddonsAsync(CancellationToken ct = default) => GetAsync<JsonNode>(Routes.Addons, ct);
    public Task<JsonNode> AddonsAsync(int page, string type, string? kind, string? search, string gen, CancellationToken ct = default) =>
        GetAsync<JsonNode>(Routes.Addons + $"?page={page}&type={Id(type)}&gen={Id(gen)}"
            + (kind is null ? "" : "&kind=" + Id(kind)) + (string.IsNullOrEmpty(search) ? "" : "&search=" + Id(search)), ct);
    public Task<JsonNode> CheatListAsync(CancellationToken ct = default) => GetAsync<JsonNode>(Routes.Cheats, ct);
    public Task ReportCheatAsync(string kind, string action, IEnumerable<string> titles, string detail, CancellationToken ct = default) =>
        PostAsync(Routes.CheatReports, new { kind, action, titles = titles.ToList(), detail }, ct);
}
