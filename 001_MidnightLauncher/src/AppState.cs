/*
 * Keeps the launcher's session with the services backend and the social state that screens read.
 * ConnectAsync tears down the previous session, builds a client for the selected account, opens an
 * event stream and loads friends and conversations. OnServicesEvent turns each stream event into
 * state changes and events, mostly posted to the UI thread. Work that finishes late is dropped by
 * comparing the services instance it started with against the current Services, by the connect
 * cancellation token, and by a social load counter. Skins are cached as shared tasks per uuid, and
 * failed loads are evicted after a growing delay so they are fetched again.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Midnight.Launcher;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Services;
using Resources;

namespace MidnightLauncher;

/// Shared state that the launcher's screens read from. It owns the services connection and
/// the event stream, and it holds the friends/conversation snapshot.
public sealed class AppState
{
    /// <summary>
    /// The first entry alone decides IsOwner, while CanPublishNews accepts any entry; both compare
    /// against Norm output, so entries only match if they are already in that normalized form.
    /// </summary>
    public static readonly string[] OwnerUuids = [StringTable.av(), StringTable.aW()];

    public const string BannedWhat = "Until then you can't use friends, chat, clans, parties, voice groups, cosmetics, the Shop or the Season. Minecraft and your servers work as always.";

    /// <summary>
    /// Applies one replacement and then lower-cases, so every owner and account comparison in this
    /// class goes through the same normalization.
    /// </summary>
    private static string Norm(string uuid) => uuid.Replace(StringTable.R(), StringTable.O()).ToLowerInvariant();

    /// <summary>Whether two uuids name the same player, whatever their dashes and case.</summary>
    public bool SameAccount(string a, string b) => Norm(a) == Norm(b);

    /// <summary>
    /// True only when the selected account's normalized uuid equals the first owner uuid and either
    /// the account is a Microsoft account or the services user has exactly the same uuid string,
    /// without normalizing.
    /// </summary>
    public bool IsOwner
    {
        get
        {
            var account = Account;
            return account is not null && Norm(account.Uuid) == OwnerUuids[0] && (account.Kind == Midnight.Launcher.Accounts.AccountKind.Microsoft || ServicesUser?.Uuid == account.Uuid);
        }
    }

    public bool CanUseCustomBackground => IsOwner;

    public bool CanManageServices => CanPublishNews;

    /// <summary>
    /// A missing account becomes an empty string before Norm, so with no account this is false
    /// rather than throwing; the second condition is the same Microsoft-or-matching-services-user
    /// check as IsOwner.
    /// </summary>
    public bool CanPublishNews =>
        ((IList<string>)OwnerUuids).Contains(Norm(Account?.Uuid ?? "")) &&
        (Account?.Kind == Midnight.Launcher.Accounts.AccountKind.Microsoft || ServicesUser?.Uuid == Account?.Uuid);
    /// Skins of the people we're showing, by uuid. A task rather than the bytes, so whoever asked
    /// first and whoever asked since are waiting on the same fetch.
    private readonly Dictionary<string, Task<(byte[]? Png, bool Slim)>> skin = new();
    /// The ones set by hand this run, which a retry or a refresh leaves alone.
    private readonly HashSet<string> skinsForced = new();
    /// How many times each skin has come back empty, for backing off.
    private readonly Dictionary<string, int> skinTries = new();
    /// <summary>
    /// Replaced on every ConnectAsync; the old stream is detached first and then disposed.
    /// </summary>
    private EventStream? eventStream;
    private readonly LauncherCore core;
    /// <summary>
    /// Cancelled and swapped at the start of each ConnectAsync, so an earlier connect that is still
    /// awaiting stops at its next token check.
    /// </summary>
    private CancellationTokenSource cancel = new();
    /// <summary>
    /// Incremented by each RefreshSocialAsync so that only the most recently started load may
    /// publish its results.
    /// </summary>
    private int socialLoads;

    /// <summary>
    /// The reconnect timer is a DispatcherTimer, so its ticks run on the UI thread. The core hooks
    /// are given callbacks that read Services when they are called, not when they are registered.
    /// </summary>
    public AppState(LauncherCore core)
    {
        this.core = core;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        timer.Tick += OnReconnectTick;
        timer.Start();
        Core.Accounts.Changed += OnAccountsChanged;
        Core.GameSwitchedAccount += OnGameSwitchedAccount;
        // The game's request to add an account can arrive off the UI thread, so window and menu
        // work is posted.
        Core.GameAskedToAddAccount += () => Post(() =>
        {
            MainWindow.Instance.BringToFront();
            AccountMenu.AddMicrosoftAsync();
        });
        ReleaseSource.Services = ReleaseServices;
        Core.Servers.Relay = RelayEndpoint;
        Core.Servers.Icon = ServerIconAsync;
    }

    public LauncherCore Core => core;
    public Account? Account => Core.SelectedAccount;
    public ServicesClient? Services { get; private set; }
    public ServicesUser? ServicesUser { get; private set; }
    public FriendsList Friends { get; private set; } = new();
    public List<Conversation> Conversations { get; private set; } = new();

    public event Action? AccountsChanged;
    public event Action? GiveawayChanged;
    public event Action? GiveawayGone;
    public event Action<JsonNode>? GiveawayChat;
    public JsonNode? Party { get; private set; }
    public List<JsonNode> PartyInvites { get; } = [];
    public event Action? PartyChanged;

    /// <summary>
    /// Needs a client that holds a token. A ServicesException leaves Party unchanged.
    /// </summary>
    public async Task LoadPartyAsync()
    {
        if (Services is not { Token: not null } services) return;
        try
        {
            var query = await services.PartyAsync();
            Post(() =>
            {
                Party = query["party"];
                PartyChanged?.Invoke();
            });
        }
        catch (ServicesException) { }
    }

    /// <summary>
    /// Invites for the party just joined are dropped. A null party, or one without an id, leaves
    /// the invite list as it is. Callers run this on the UI thread.
    /// </summary>
    public void PartyIs(JsonNode? party)
    {
        Party = party;
        if (party?["id"]?.GetValue<string>() is { } id)
            PartyInvites.RemoveAll(invite => invite["party"]?["id"]?.GetValue<string>() == id);
        PartyChanged?.Invoke();
    }

    public bool GiveawayLive { get; private set; }
    /// The giveaway exactly as services sends it.
    public JsonNode? Giveaway { get; private set; }
    public event Action? GiveawayRead;

    /// <summary>
    /// With no signed-in client, Giveaway is cleared once, and GiveawayRead fires only if something
    /// was there. Otherwise the response is published, a goal toast may be shown, GiveawayLive is
    /// recomputed, and a reload is scheduled for just after the end time.
    /// </summary>
    public async Task LoadGiveawayAsync(bool goalReached = false)
    {
        if (Services is not { Token: not null } services)
        {
            Post(() =>
            {
                if (Giveaway is null) return;
                Giveaway = null;
                GiveawayRead?.Invoke();
            });
            return;
        }
        try
        {
            var query = await services.GiveawayAsync();
            Post(() =>
            {
                Giveaway = query;
                GiveawayRead?.Invoke();

                // The toast appears only when the caller signalled that the goal was reached and
                // the ending object says playing is true.
                if (goalReached && query["ending"] is JsonObject end && end["playing"] is JsonValue made && made.TryGetValue<bool>(out var doPlaying) && doPlaying)
                {
                    // A missing or non-numeric quantity or wait reads as 0. A wait of 0 picks the
                    // message without a waiting time.
                    long quantity = end["quantity"] is JsonValue numberQuantity && numberQuantity.TryGetValue<long>(out var q) ? q : 0;
                    long wait = end[StringTable.bi()] is JsonValue waitValue && waitValue.TryGetValue<long>(out var w) ? w : 0;
                    Toast(wait > 0
                        ? StringTable.VX() + quantity.ToString("N0") + StringTable.Vx() + GiveawayWait(wait)
                        : StringTable.VX() + quantity.ToString("N0") + StringTable.VY(), "success");
                }
            });

            // Counts as live when that key is present and not JSON null, since System.Text.Json
            // returns null for a JSON null value.
            var live = query[StringTable.aC()];
            var playing = live is not null;
            var endsAt = live?[StringTable.vA()]?.GetValue<string>();
            // RoundtripKind keeps the offset or Z, so ToUniversalTime gives the real end. An
            // unparseable or missing time schedules no reload.
            if (endsAt != null && DateTime.TryParse(endsAt, null, DateTimeStyles.RoundtripKind, out var endTime))
            {
                // Example: an end 10 seconds from now gives an 11-second wait. An end already past
                // gives a delay of zero or less, which falls back to 1 second.
                var delay = endTime.ToUniversalTime() - DateTime.UtcNow + TimeSpan.FromSeconds(1);
                // The reload runs without goalReached, and every reload that sees an end time
                // schedules the next one.
                _ = Task.Delay(delay > TimeSpan.Zero ? delay : TimeSpan.FromSeconds(1)).ContinueWith(_ => LoadGiveawayAsync());
            }

            Post(() =>
            {
                // Events fire only on a change. GiveawayGone also fires when the giveaway turns
                // off.
                if (playing == GiveawayLive) return;
                GiveawayLive = playing;
                GiveawayChanged?.Invoke();
                if (!GiveawayLive) GiveawayGone?.Invoke();
            });
        }
        catch (ServicesException) { }
    }

    /// <summary>
    /// Days are only split out from 2880 minutes up, so anything under two days shows as hours. For
    /// example, 2000 gives "33 hours 20 minutes", 3000 gives "2 days 2 hours", and 0 gives "less
    /// than a minute".
    /// </summary>
    public static string GiveawayWait(long minutes)
    {
        long days   = minutes >= 2880 ? minutes / 1440 : 0;
        long hours  = (minutes - days * 1440) / 60;
        long remains = minutes % 60;

        var parts = new List<string>();
        if (days > 0) parts.Add($"{days} day{(days == 1 ? "" : "s")}");
        if (hours > 0) parts.Add($"{hours} hour{(hours == 1 ? "" : "s")}");
        if (remains > 0) parts.Add($"{remains} minute{(remains == 1 ? "" : "s")}");
        return parts.Count > 0 ? string.Join(' ', parts) : "less than a minute";
    }

    public event Action? AccountSwitched;

    public ServicesStatus Status { get; private set; }
    public string? StatusDetail { get; private set; }

    public event Action? ServicesChanged;
    public event Action? FriendsChanged;
    public event Action? ConversationsChanged;
    public event Action<Message>? MessageReceived;

    public event Action<string, string, string?>? MessageStateChanged;

    public event Action<string, string, Action?>? Toasted;

    public event Action? CosmeticsChanged;

    public event Action? SeasonChanged;

    public event Action? DiscordLinked;

    public event Action<long>? CrystalsAdded;
    public event Action<string>? SkinChanged;

    public int UnreadMessages => Conversations.Sum(conversation => conversation.Unread);

    /// <summary>
    /// Runs the action immediately when already on the UI thread, and otherwise queues it, so
    /// callers off the UI thread see its effects only later.
    /// </summary>
    public static void Post(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }

    public void Toast(string text, string kind = "info", Action? open = null) =>
        Post(() => Toasted?.Invoke(text, kind, open));


    public void CosmeticsChangedNow() => Post(() => CosmeticsChanged?.Invoke());

    /// <summary>
    /// ConnectAsync clears Services, friends and conversations before its first await, so
    /// AccountSwitched listeners already see an empty session while the new connect is still
    /// running.
    /// </summary>
    public void SwitchAccount(string uuid)
    {
        Core.Settings.SelectedAccount = uuid;
        Core.SaveSettings();
        _ = ConnectAsync();
        AccountSwitched?.Invoke();
    }

    /// <summary>
    /// The lock on skin also guards skinsForced and skinTries. Every caller for a uuid gets the
    /// same task. An urgent ask for a skin still loading only asks the skin service to hurry it.
    /// </summary>
    public Task<(byte[]? Png, bool Slim)> SkinAsync(string uuid, bool urgent = true)
    {
        lock (skin)
        {
            if (!skin.TryGetValue(uuid, out var task))
            {
                task = LoadSkinAsync(uuid, urgent);
                skin[uuid] = task;
            }
            else if (urgent && !task.IsCompleted)
            {
                Core.Skins.Hurry(uuid);
            }
            return task;
        }
    }

    /// <summary>
    /// Stores a completed task and marks the uuid as forced, so later retries and background
    /// refreshes leave this skin in place until ForgetSkin.
    /// </summary>
    public void SetSkin(string uuid, byte[] png, bool slim)
    {
        lock (skin)
        {
            skin[uuid] = Task.FromResult<(byte[]? Png, bool Slim)>((png, slim));
            skinsForced.Add(uuid);
        }
        Post(() => SkinChanged?.Invoke(uuid));
    }

    /// <summary>
    /// Clears both the cached task and the forced mark, so the next SkinAsync loads the skin again.
    /// Its retry count is kept.
    /// </summary>
    public void ForgetSkin(string uuid)
    {
        lock (skin)
        {
            skin.Remove(uuid);
            skinsForced.Remove(uuid);
        }
        Post(() => SkinChanged?.Invoke(uuid));
    }

    /// <summary>
    /// Tries the sources in order: the stored account's skin url, from cache or download; then a
    /// remembered entry; then asking the skin service. The returned result is cached by SkinAsync
    /// even when it is null, so failures are evicted through RetrySkinLater rather than returned as
    /// errors.
    /// </summary>
    private async Task<(byte[]? Png, bool Slim)> LoadSkinAsync(string uuid, bool urgent)
    {
        try
        {
            var account = Core.Accounts.Get(uuid);
            var url = account?.SkinUrl;
            if (url is not null)
            {
                var png = Core.Skins.Cached(url) ?? await Core.Skins.GetTextureAsync(url, CancellationToken.None);
                return (png, account!.SlimSkin);
            }

            var known = Core.Skins.Remembered(uuid);
            if (known is not null)
            {
                var cached = Core.Skins.Cached(known.Url);
                // A remembered entry is used when its texture is cached or when it records no skin
                // at all. Entries older than a day are returned now and refreshed in the
                // background.
                if (cached is not null || known.Url is null)
                {
                    if (DateTime.UtcNow - known.At > TimeSpan.FromDays(1)) _ = RefreshSkinAsync(uuid, known.Url);
                    return (cached, known.Slim);
                }
            }

            var (askedUrl, slim) = await Core.Skins.AskAsync(uuid, urgent);
            var texture = await Core.Skins.GetTextureAsync(askedUrl, CancellationToken.None);
            // A null texture despite a url counts as a failure and is retried. Success, or a
            // player with no skin, resets the retry count.
            if (texture is null && askedUrl is not null)
            {
                RetrySkinLater(uuid);
            }
            else
            {
                lock (skin) skinTries.Remove(uuid);
            }
            return (texture, slim);
        }
        catch (Exception)
        {
            RetrySkinLater(uuid);
            return (null, false);
        }
    }

    private void RetrySkinLater(string uuid)
    {
        int tries;
        lock (skin)
        {
            tries = skinTries.TryGetValue(uuid, out var before) ? before + 1 : 1;
            skinTries[uuid] = tries;
        }
        // The wait doubles from 15 seconds per failure, giving 15, 30, 60, 120 and 240 seconds.
        // From the sixth try it would be 480 but is capped at 300.
        Task.Delay(TimeSpan.FromSeconds(Math.Min(300, 15 * (1 << Math.Min(tries - 1, 5))))).ContinueWith(_ =>
        {
            lock (skin)
            {
                // A skin set by hand during the wait is kept. Otherwise the entry is removed and
                // SkinChanged makes listeners ask again, which starts a fresh load.
                if (skinsForced.Contains(uuid)) return;
                skin.Remove(uuid);
            }
            Post(() => SkinChanged?.Invoke(uuid));
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Does nothing when the url is unchanged, or when a new url fails to download. A null url
    /// stores no texture with the new slim flag. All errors are ignored, and the previous skin
    /// stays.
    /// </summary>
    private async Task RefreshSkinAsync(string uuid, string? was)
    {
        try
        {
            var (url, slim) = await Core.Skins.AskAsync(uuid, false);
            if (url == was) return;
            var png = await Core.Skins.GetTextureAsync(url, CancellationToken.None);
            if (png is null && url is not null) return;
            lock (skin)
            {
                if (skinsForced.Contains(uuid)) return;
                skin[uuid] = Task.FromResult<(byte[]? Png, bool Slim)>((png, slim));
            }
            Post(() => SkinChanged?.Invoke(uuid));
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Starts non-urgent loads for friends so their avatars are usually cached before screens ask
    /// for them. Empty uuids are skipped.
    /// </summary>
    private void PrefetchSkins(IEnumerable<string> uuids)
    {
        foreach (var uuid in uuids)
        {
            if (!string.IsNullOrEmpty(uuid)) SkinAsync(uuid, false);
        }
    }

    /// <summary>
    /// Status and detail change together on the UI thread, before ServicesChanged fires.
    /// </summary>
    private void SetStatus(ServicesStatus status, string? detail = null) =>
        Post(() =>
        {
            Status = status;
            StatusDetail = detail;
            ServicesChanged?.Invoke();
        });

    /// <summary>
    /// Everything up to the first await runs synchronously. It cancels the previous connect,
    /// detaches the stream and clears the session state, so readers never see the old account's
    /// data. Only then is the old stream disposed.
    /// </summary>
    public async Task ConnectAsync()
    {
        cancel.Cancel();
        cancel = new CancellationTokenSource();
        var token = cancel.Token;
        var stream = eventStream;
        eventStream = null;
        Services = null;
        ServicesUser = null;
        SocialLoaded = false;
        Friends = new FriendsList();
        Conversations = new List<Conversation>();
        Post(() =>
        {
            FriendsChanged?.Invoke();
            ConversationsChanged?.Invoke();
        });
        if (stream is not null) await stream.DisposeAsync();

        // Another ConnectAsync may have started while the old stream was being disposed.
        if (token.IsCancellationRequested) return;
        if (!Core.ServicesConfigured)
        {
            SetStatus(ServicesStatus.NotConfigured);
            return;
        }
        var account = Account;
        if (account is null)
        {
            SetStatus(ServicesStatus.SignedOut);
            return;
        }
        SetStatus(ServicesStatus.Connecting);

        try
        {
            var services = await Core.ServicesForAsync(account, token);
            if (services is null)
            {
                // The extra detail is given only for Linked accounts.
                SetStatus(ServicesStatus.SignedOut, account.Kind == Midnight.Launcher.Accounts.AccountKind.Linked ? StringTable.Vy() : null);
                return;
            }
            var me = await services.MeAsync(token);
            // If a newer connect started during MeAsync, this session is dropped without being
            // published.
            if (token.IsCancellationRequested) return;

            Services = services;
            ServicesUser = me;
            eventStream = new EventStream(services);
            // Both handlers capture this client and token, so events from a superseded stream are
            // ignored.
            eventStream.Event += (type, data) =>
            {
                if (!token.IsCancellationRequested && Services == services) OnServicesEvent(type, data);
            };
            eventStream.ConnectionChanged += connected =>
            {
                if (token.IsCancellationRequested || Services != services) return;
                SetStatus(connected ? ServicesStatus.Online : ServicesStatus.Offline);
                // Each (re)connection reloads social data and sets presence. The presence call is
                // not awaited, and the empty continuation absorbs its failure.
                if (connected)
                {
                    RefreshSocialAsync();
                    services.SetPresenceAsync(StringTable.VQ(), null, CancellationToken.None).ContinueWith(_ => { });
                }
            };
            eventStream.Start();
            // Stays Connecting until the stream reports a connection.
            SetStatus(ServicesStatus.Connecting);
            await RefreshSocialAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (ServicesException e) when (e.Status == 401)
        {
            if (token.IsCancellationRequested) return;
            account.ServicesToken = null;
            Core.Accounts.Put(account);
            SetStatus(account.CanLaunch ? ServicesStatus.Offline : ServicesStatus.SignedOut, account.CanLaunch ? StringTable.Vz() : StringTable.VZ());
        }
        catch (ServicesException e) when (IsBan(e))
        {
            SetStatus(ServicesStatus.Banned, e.Message);
        }
        catch (ServicesException e)
        {
            SetStatus(ServicesStatus.Offline, e.Message);
        }
        catch (LauncherException e)
        {
            SetStatus(ServicesStatus.Offline, e.Message);
        }
        catch (SessionExpiredException e)
        {
            SetStatus(ServicesStatus.SignedOut, e.Message);
        }
        // Services out of reach: Offline, which the reconnect timer tries again.
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            SetStatus(ServicesStatus.Offline);
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so either the error code matches, or it is a 403 whose
    /// message starts with the ban prefix.
    /// </summary>
    public static bool IsBan(ServicesException e) =>
        e.Code == StringTable.W() || e.Status == 403 && e.Message.StartsWith(StringTable.w(), StringComparison.Ordinal);

    /// <summary>
    /// A null detail falls back to default text, and the suffix is always appended.
    /// </summary>
    public static string BannedText(string? detail) => (detail ?? StringTable.X()) + StringTable.x();

    public bool SocialLoaded { get; private set; }

    /// <summary>
    /// Takes its load number before the first await. Results are applied only if Services is still
    /// the same client and no newer load has started since. Other ServicesExceptions leave the
    /// previous lists in place.
    /// </summary>
    public async Task RefreshSocialAsync()
    {
        var services = Services;
        if (services is null) return;
        try
        {
            var load = ++socialLoads;
            var friends = await services.FriendsAsync(CancellationToken.None);
            PrefetchSkins(friends.Friends.Select(person => person.Uuid));
            var conversations = await services.ConversationsAsync(CancellationToken.None);
            await services.NotificationsAsync(CancellationToken.None);
            Post(() =>
            {
                if (services != Services) return;
                if (load != socialLoads) return;
                SocialLoaded = true;
                Friends = friends;
                Conversations = conversations;
                FriendsChanged?.Invoke();
                ConversationsChanged?.Invoke();
            });
        }
        catch (ServicesException e) when (e.Status == 401)
        {
            // A 401 that arrives after the session has already changed is ignored. Otherwise it
            // marks the session Offline with a detail and reconnects.
            if (services == Services)
                Post(() =>
                {
                    SetStatus(ServicesStatus.Offline, StringTable.Vq());
                    ConnectAsync();
                });
        }
        catch (ServicesException) { }
    }

    /// <summary>
    /// Without a stream there is nothing to acknowledge, and a completed task is returned.
    /// </summary>
    public Task AcknowledgeAsync(Message m) =>
        eventStream?.AcknowledgeAsync(m.ConversationId, m.Id) ?? Task.CompletedTask;

    /// <summary>
    /// Called from the event stream. Run posts to the UI thread and drops the action if Services
    /// has changed since the event arrived. Some branches call Toast, RefreshSocialAsync,
    /// LoadGiveawayAsync or CosmeticsChangedNow directly, without that check. The catch only covers
    /// work done here, not actions that run later on the UI thread.
    /// </summary>
    private void OnServicesEvent(string? type, JsonNode? data)
    {
        var services = Services;
        void Run(Action action) => Post(() =>
        {
            if (services == Services) action();
        });

        try
        {
            if (type is null) return;

            if (type == StringTable.Y())
            {
                // This event type forces a full reconnect.
                Run(() => ConnectAsync());
            }
            else if (type == StringTable.y())
            {
                // Deserialized on the stream's thread, and applied on the UI thread.
                var message = JsonSerializer.Deserialize<Message>(data, Midnight.Launcher.Json.Options);
                Run(() =>
                {
                    var conversation = Conversations.FirstOrDefault(c => c.Id == message!.ConversationId);
                    var mine = message!.Sender.Uuid == ServicesUser?.Uuid;
                    // A known conversation is updated in place and its unread count rises unless
                    // the message is the user's own, then the list is re-sorted newest first. An
                    // unknown conversation triggers a full social reload instead.
                    if (conversation is not null)
                    {
                        conversation.LastMessage = message;
                        conversation.UpdatedAt = message.CreatedAt;
                        if (!mine) conversation.Unread++;
                        Conversations = Conversations.OrderByDescending(c => c.UpdatedAt).ToList();
                    }
                    else
                    {
                        RefreshSocialAsync();
                    }
                    MessageReceived?.Invoke(message);
                    ConversationsChanged?.Invoke();
                    // Toasts only for other people's messages, when message notifications are on,
                    // and when that conversation is not already open.
                    if (!mine && Core.Settings.NotifyMessages && !MainWindow.IsViewing(message.ConversationId))
                        Toast(string.Concat(message.Sender.Name, StringTable.Bz(), message.Kind == StringTable.eS() ? StringTable.VW() : message.Body),
                            StringTable.ao(), Notices.Where(StringTable.y(), null, message.ConversationId));
                });
            }
            else if (type == StringTable.aa())
            {
                // Missing fields fall back to the same StringTable value, so listeners always
                // receive strings.
                var conversationId = data?[StringTable.ai()]?.GetValue<string>() ?? StringTable.O();
                var messageId = data?[StringTable.aJ()]?.GetValue<string>() ?? StringTable.O();
                var body = data?[StringTable.aj()]?.GetValue<string>() ?? StringTable.O();
                Run(() => MessageStateChanged?.Invoke(conversationId, messageId, body));
            }
            else if (type == StringTable.ab())
            {
                var uuid = data?[StringTable.aK()]?.GetValue<string>() ?? StringTable.O();
                // Presence is applied only to a friend already in the list. Unknown uuids and
                // missing presence are ignored.
                var presence = data is null ? null : JsonSerializer.Deserialize<Presence>(data[StringTable.ab()], Midnight.Launcher.Json.Options);
                Run(() =>
                {
                    var friend = Friends.Friends.FirstOrDefault(person => person.Uuid == uuid);
                    if (friend is not null && presence is not null)
                    {
                        friend.Presence = presence;
                        FriendsChanged?.Invoke();
                    }
                });
            }
            else if (type == StringTable.Z() || type == StringTable.aD() || type == StringTable.aF() || type == StringTable.af())
            {
                RefreshSocialAsync();
            }
            else if (type == StringTable.aG())
            {
                Run(() => ServicesChanged?.Invoke());
                CosmeticsChangedNow();
            }
            else if (type == StringTable.ag())
            {
                Run(() => SeasonChanged?.Invoke());
            }
            else if (type == StringTable.aC())
            {
                Run(() => GiveawayChanged?.Invoke());
                // The reached flag comes from data's playing value and selects the goal toast in
                // LoadGiveawayAsync.
                LoadGiveawayAsync(data?["playing"] is JsonValue ended && ended.TryGetValue<bool>(out var reached) && reached);
            }
            else if (type == StringTable.aB())
            {
                if (data is not null) Run(() => GiveawayChat?.Invoke(data));
            }
            else if (type == "party")
            {
                Run(() => PartyIs(data));
            }
            else if (type == StringTable.ah())
            {
                // Leaving and being removed both clear the party; the flag only chooses the toast
                // text.
                Run(() =>
                {
                    var removed = data?[StringTable.VR()]?.GetValue<bool>() ?? false;
                    Party = null;
                    PartyChanged?.Invoke();
                    Toast(removed ? StringTable.VS() : StringTable.Vr(), StringTable.ao());
                });
            }
            else if (type == StringTable.ad())
            {
                // An invite replaces any earlier one for the same party id, and a deep copy is
                // stored rather than the event's own node.
                if (data is not null)
                    Run(() =>
                    {
                        var partyId = data["party"]?["id"]?.GetValue<string>() ?? StringTable.O();
                        PartyInvites.RemoveAll(invite => invite["party"]?["id"]?.GetValue<string>() == partyId);
                        PartyInvites.Add(data.DeepClone());
                        PartyChanged?.Invoke();
                        var from = data[StringTable.lH()]?[StringTable.aN()]?.GetValue<string>() ?? StringTable.Vs();
                        Toast((data["party"]?[StringTable.VT()]?.GetValue<bool>() ?? false) ? from + StringTable.VU() : from + StringTable.Vt(), StringTable.ao());
                    });
            }
            else if (type == StringTable.aI())
            {
                Run(() => Toast(string.Concat(data?[StringTable.aN()]?.GetValue<string>() ?? StringTable.Vu(), StringTable.S(),
                    (data?[StringTable.VT()]?.GetValue<bool>() ?? false) ? StringTable.Vv() : StringTable.VV()), StringTable.ao()));
                // The toast is followed by a fresh party load, so Party reflects the change.
                LoadPartyAsync();
            }
            else if (type == StringTable.aE())
            {
                Run(() =>
                {
                    // Changes one field of the current party node in place. With no party, only
                    // PartyChanged fires.
                    if (Party is { } party) party[StringTable.en()] = data?[StringTable.en()]?.GetValue<string>();
                    PartyChanged?.Invoke();
                });
            }
            else if (type == StringTable.z())
            {
                Run(() => DiscordLinked?.Invoke());
            }
            else if (type == StringTable.ac())
            {
                // A missing amount reads as 0. The toast needs a positive amount, but
                // CrystalsAdded and ServicesChanged always fire.
                var crystals = data?[StringTable.aL()]?.GetValue<long>() ?? 0;
                Run(() =>
                {
                    if (crystals > 0) Toast(crystals.ToString("N0") + StringTable.Vw(), "success");
                    CrystalsAdded?.Invoke(crystals);
                    ServicesChanged?.Invoke();
                });
            }
            else if (type == StringTable.aA())
            {
                Run(() => Notices.CheckAsync());
            }
            else if (type == StringTable.ae())
            {
                // Each notification kind picks a toast text and kind, and only the friend request
                // kinds honour NotifyFriendRequests. Every notification ends with a social reload,
                // whatever its kind.
                var kind = data?[StringTable.al()]?.GetValue<string>() ?? StringTable.O();
                var payload = data?[StringTable.aM()];
                Run(() => ServicesChanged?.Invoke());
                if (kind == StringTable.am() && Core.Settings.NotifyFriendRequests)
                {
                    Toast((payload?[StringTable.aN()]?.GetValue<string>() ?? StringTable.an()) + StringTable.aO(), StringTable.ao(), Notices.Where(kind, payload, null));
                }
                else if (kind == StringTable.aP() && Core.Settings.NotifyFriendRequests)
                {
                    Toast((payload?[StringTable.aN()]?.GetValue<string>() ?? StringTable.an()) + StringTable.ap(), "success", Notices.Where(kind, payload, null));
                }
                else if (kind == StringTable.aq())
                {
                    Toast(StringTable.aR() + (payload?[StringTable.aN()]?.GetValue<string>() ?? StringTable.ar()), StringTable.ao(), Notices.Where(kind, payload, null));
                }
                else if (kind == StringTable.aS() || kind == StringTable.@as() || kind == StringTable.aT())
                {
                    Toast(Notices.Describe(kind, payload).Item2, StringTable.ao());
                }
                else if (kind == StringTable.at() || kind == StringTable.aU() || kind == StringTable.au())
                {
                    Toast(Notices.Describe(kind, payload).Item2, "success", Notices.Where(kind, payload, null));
                    Run(() => SeasonChanged?.Invoke());
                }
                else if (kind == StringTable.aV())
                {
                    Toast(Notices.Describe(kind, payload).Item2, "success", Notices.Where(kind, payload, null));
                    CosmeticsChangedNow();
                }
                RefreshSocialAsync();
            }
        }
        catch (JsonException) { }
    }

    /// <summary>
    /// Clears the count locally at once and fires ConversationsChanged directly on the caller's
    /// thread. The server call is not awaited, and its failure is absorbed by the empty
    /// continuation.
    /// </summary>
    public void MarkConversationRead(Conversation conversation, Message last)
    {
        conversation.Unread = 0;
        ConversationsChanged?.Invoke();
        Services?.MarkReadAsync(conversation.Id, last.Id, CancellationToken.None).ContinueWith(_ => { });
    }

    /// <summary>
    /// Only Offline is retried. SignedOut, NotConfigured and Banned wait for an explicit connect.
    /// </summary>
    private void OnReconnectTick(object? sender, EventArgs e)
    {
        if (Status == ServicesStatus.Offline) ConnectAsync();
    }

    private void OnAccountsChanged() => Post(() => AccountsChanged?.Invoke());

    /// <summary>
    /// Switches only when the game picked a different account, which avoids a needless reconnect.
    /// </summary>
    private void OnGameSwitchedAccount(Account account) =>
        Post(() =>
        {
            if (Core.Settings.SelectedAccount != account.Uuid) SwitchAccount(account.Uuid);
        });

    /// <summary>
    /// Returns the base url and token only while the current client holds a token.
    /// </summary>
    private (string, string)? ReleaseServices()
    {
        var services = Services;
        if (services?.Token is { } token) return (services.BaseUrl, token);
        return null;
    }

    private (string, Func<string>)? RelayEndpoint()
    {
        var services = Services;
        if (services is null) return null;
        // The token is read when the function is called, so the relay always uses the current
        // session's token.
        return (services.BaseUrl, () => Services?.Token!);
    }

    /// <summary>
    /// Builds the icon from the selected account's skin, falling back to the default skin for that
    /// uuid. With no account, or no usable image, it returns null.
    /// </summary>
    private async Task<byte[]?> ServerIconAsync(CancellationToken cancellation)
    {
        var account = Account;
        if (account is null) return null;
        var (png, _) = await SkinAsync(account.Uuid);
        var icon = png is null ? null : Ui.Avatars.ServerIcon(png);
        if (icon is null)
        {
            var fallback = DefaultSkins.Read(Core.Paths, account.Uuid);
            if (fallback is not null) icon = Ui.Avatars.ServerIcon(fallback);
        }
        return icon;
    }
}

/// <summary>
/// Where the services session stands. Connecting comes first, so a status not yet set reads as connecting.
/// </summary>
public enum ServicesStatus { Connecting, NotConfigured, SignedOut, Online, Offline, Banned }
