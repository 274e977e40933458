using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using Midnight.Launcher;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Launch;
using Midnight.Launcher.Midnight;
using Midnight.Launcher.Minecraft;
using Midnight.Launcher.Services;
using Ui = MidnightLauncher.Ui.Ui;

namespace MidnightLauncher;

/// <summary>
/// In-app notices — the card panel and the jewel's count: launcher and client updates found by
/// the periodic check, and the account's notifications from the services.
/// <para>
/// The <see cref="Changed"/> event is the one doorbell: the notices panel and the jewel both
/// listen, and the notices page reads the lists below directly.
/// </para>
/// </summary>
public static class Notices
{
    /// <summary>Toast kinds of the notices, as the overlay tells them apart.</summary>
    private static class Text
    {
        public static readonly string Warning = Resources.StringTable.Bl();
        public static readonly string Default = Resources.StringTable.ao();
        public static readonly string Data = Resources.StringTable.ao();
    }

    private static readonly List<Notice> server = new();
    private static readonly Dictionary<string, string> dismissed = Json.Read<Dictionary<string, string>>(
        Path.Combine(App.Paths.Root, "notices-dismissed.json")) ?? new();
    private static readonly Dictionary<string, Notice> updates = new();
    private static DispatcherTimer? timer;
    private static bool updating;
    private static bool updatingClients;
    private static bool refreshing;

    /// <summary>
    /// A notice's identity for the purposes of "don't show me this again": server notices are
    /// prefixed with the account's id, so one file serves every account.
    /// </summary>
    private static string DismissedKey(Notice notice) => notice.Id.StartsWith("srv:")
        ? App.State.Account?.Uuid + ":" + notice.Id
        : notice.Id;

    /// <summary>
    /// Dismiss a notice for good: a server notification is deleted there too, and the dismissal
    /// is remembered across restarts.
    /// </summary>
    public static async Task DismissAsync(Notice notice)
    {
        try
        {
            // The server copy is removed first; if that throws, the dismissal is neither saved nor
            // taken out of the panel, and the toast shows why.
            if (notice.Id.StartsWith("srv:")) await DeleteRemoteAsync(notice.Id[4..]);
            lock (server)
            {
                // Saved under the lock that guards the lists, so a concurrent Put cannot read the
                // dictionary half-updated; the title is kept so a notice re-offered with a new
                // title shows again.
                dismissed[DismissedKey(notice)] = notice.Title;
                Json.Write(Path.Combine(App.Paths.Root, "notices-dismissed.json"), dismissed);
            }
            Drop(notice.Id);
        }
        catch (Exception ex)
        {
            App.State.Toast(ex.Message, Text.Warning);
        }
    }

    /// <summary>Dismiss every notice in the panel for good, the same way one is dismissed.</summary>
    public static async Task ClearAsync()
    {
        foreach (var notice in All) await DismissAsync(notice);
    }

    /// <summary>
    /// Delete a notification on the server; one the service cannot delete is marked read instead.
    /// </summary>
    private static async Task DeleteRemoteAsync(string id)
    {
        var services = App.State.Services;
        if (services == null) return;
        try
        {
            await services.DeleteNotificationsAsync(new[] { id });
        }
        catch (ServicesException ex) when ((int)ex.Status is 404 or 405)
        {
            // A service that cannot delete it can still mark it read.
            try { await services.MarkNotificationsReadAsync(new[] { id }); }
            catch (Exception) { }
        }
    }

    public static event Action? Changed;

    /// <summary>Notices in display order — attention-worthy first, then newest first.</summary>
    public static IReadOnlyList<Notice> All
    {
        get
        {
            // Returns a copy, so callers can enumerate without holding the lock while Put or
            // Remove change the list.
            lock (server) return server.OrderByDescending(n => n.Important).ThenByDescending(n => n.Time).ToList();
        }
    }

    /// <summary>The number shown on the jewel — the unread notifications, as reading them counts.</summary>
    public static int Unread => All.Count(n => !n.Read);

    /// <summary>The launcher release found by the last check, while it is waiting to be installed.</summary>
    public static LauncherUpdate? LauncherUpdate { get; private set; }
    public static string? ClientUpdate { get; private set; }

    /// <summary>
    /// The notice that bears the progress bar: of the pending updates, the launcher's own comes
    /// first, else the first of the others.
    /// </summary>
    public static Notice? PendingUpdate
    {
        // The launcher's own update sorts first; any other pending update follows in the
        // dictionary's order.
        get { lock (server) return updates.Values.OrderBy(n => n.Id == "updater" ? 0 : 1).FirstOrDefault(); }
    }

    /// <summary>
    /// Add or replace a notice — an important one with an action is also kept as a pending update —
    /// and <see cref="Changed"/> doorbells the panel and jewel.
    /// </summary>
    public static void Put(Notice notice)
    {
        lock (server)
        {
            // Recorded as a pending update before the dismissal check, so a dismissed card can
            // still drive the progress bar through PendingUpdate.
            if (notice.Important && notice.Action != null) updates[notice.Id] = notice;
            // Re-offered on every check: one dismissed with this same title stays dismissed.
            if (dismissed.TryGetValue(DismissedKey(notice), out var title) && title == notice.Title)
            {
                // The panel is still rung even when the notice is suppressed, because a pending
                // update may have just been recorded above.
                AppState.Post(() => Changed?.Invoke());
                return;
            }
            var their = server.FirstOrDefault(n => n.Id == notice.Id);
            if (their != null)
            {
                // A replaced notice keeps the read flag of the one it replaces, so re-offering the
                // same card on each check does not raise the jewel's count again.
                notice.Read = their.Read;
                server.Remove(their);
            }
            server.Add(notice);
        }
        AppState.Post(() => Changed?.Invoke());
    }

    public static void Remove(string id)
    {
        lock (server)
        {
            server.RemoveAll(n => n.Id == id);
            updates.Remove(id);
        }
        AppState.Post(() => Changed?.Invoke());
    }

    /// <summary>Take a dismissed notice out of the panel.</summary>
    private static void Drop(string id)
    {
        lock (server)
            server.RemoveAll(n => n.Id == id);
        AppState.Post(() => Changed?.Invoke());
    }


    /// <summary>
    /// Read everything — clicking the jewel, or opening the notices.
    /// </summary>
    public static void MarkAllRead()
    {
        lock (server)
            foreach (var notice in server)
                notice.Read = true;
        // Rung directly rather than posted, so callers are expected to be on the UI thread.
        Changed?.Invoke();
        // Reading tells the server too, so the jewel does not count the same notifications back up
        // on the next refresh. Best-effort.
        App.State.Services?.MarkNotificationsReadAsync(null).ContinueWith(_ => { });
    }

    /// <summary>0..1 while an update is being downloaded, until it completes or fails.</summary>
    public static double? Installing { get; private set; }

    /// <summary>
    /// Download and apply an update, reporting progress on the notice itself.
    /// On success the launcher closes and restarts as the new version.
    /// </summary>
    public static async Task InstallLauncherAsync(LauncherUpdate update)
    {
        // Either the card's own button or the automatic install — two hands on one
        // download would overwrite each other.
        if (Installing != null) return;
        // Set before the first await so a second call made meanwhile returns at the guard above.
        Installing = 0;
        Changed?.Invoke();
        var shown = 0;
        Progress<double> report = new(p =>
        {
            Installing = p;
            // Progress is reported as 0..1; the panel is only rung when the whole percentage
            // changes, e.g. 0.412 and 0.418 both give 41 and ring once.
            var whole = (int)(p * 100);
            if (whole == shown) return;
            shown = whole;
            Changed?.Invoke();
        });
        try
        {
            // A false result means the update could not be applied here: the card is withdrawn and
            // the website is offered instead, with no failure toast.
            if (!await LauncherUpdater.InstallAsync(update, App.State.Core.Paths, report))
            {
                Installing = null;
                LauncherUpdate = null;
                Remove("updater");
                Changed?.Invoke();
                App.State.Toast("Version " + update.Version + " is available \u2014 download it from the website", Text.Default);
                return;
            }

            Installing = 1;
            Changed?.Invoke();
            // Outside Windows the process is killed after three seconds in case quitting does not
            // end it; on Windows only the normal quit runs.
            if (!OperatingSystem.IsWindows())
                _ = Task.Delay(TimeSpan.FromSeconds(3)).ContinueWith(_ => Process.GetCurrentProcess().Kill());
            MainWindow.Instance.Quit();
        }
        catch (Exception ex)
        {
            Installing = null;
            // Clearing this lets a later check start the automatic install again.
            updating = false;
            Changed?.Invoke();
            // Keep the reason on disk as well — the toast does not last.
            try
            {
                Directory.CreateDirectory(App.Paths.LauncherLogs);
                File.WriteAllText(
                    Path.Combine(App.Paths.LauncherLogs, "update-" + DateTime.UtcNow.ToString(Files.Stamp) + ".txt"),
                    "Could not install launcher " + update.Version + "." + Environment.NewLine + Midnight.Launcher.Net.Sanitizer.Clean(ex.ToString()));
            }
            catch (Exception) { }
            // A LauncherException message is shown as it is; any other exception only points at
            // the log written above.
            App.State.Toast(ex is LauncherException ? ex.Message : "The update could not be installed \u2014 see the log", Text.Warning);
        }
    }

    /// <summary>
    /// Install the newest client into every supporting instance that is neither running nor busy —
    /// the automatic update. One instance's failure does not hold up the others, and the next
    /// check tries it again.
    /// </summary>
    private static async Task UpdateClientsAsync(IReadOnlyList<Instance> instances)
    {
        // Only one automatic client update runs at a time; a check arriving meanwhile skips it,
        // and the next check retries.
        if (updatingClients) return;
        updatingClients = true;
        var core = App.State.Core;
        try
        {
            var installed = new Dictionary<string, ClientBuild>();
            foreach (var instance in instances.Where(i => ClientMod.Supports(i.GameVersion)))
            {
                if (core.IsRunning(instance) || Play.StateOf(instance).Busy)
                    continue;
                try
                {
                    // One build is fetched per game version and reused for every instance on that
                    // version.
                    if (!installed.TryGetValue(instance.GameVersion, out var build))
                        installed[instance.GameVersion] = build = await core.Client.GetBestAsync(instance.GameVersion, true, null, CancellationToken.None);
                    await core.Client.InstallAsync(instance, build, new Progress<Step>(), CancellationToken.None);
                }
                catch (Exception ex) when (ex is LauncherException or IOException or HttpRequestException or UnauthorizedAccessException
                    or TaskCanceledException or InvalidOperationException or JsonException)
                {
                    // One instance's failure must not bar the others the update.
                }
            }
        }
        finally
        {
            updatingClients = false;
            AppState.Post(() => Changed?.Invoke());
        }
    }

    public static void Start()
    {
        _ = CheckAsync();
        // The health probe and the sign-in can land a few seconds after boot — check again once
        // the services come up.
        App.State.ServicesChanged += () =>
        {
            var up = App.State.Status == ServicesStatus.Online;
            // Checks only on a change from offline to online, not on every services event.
            if (up == lastOnline) return;
            lastOnline = up;
            if (up) _ = CheckAsync();
        };
        timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        timer.Tick += (_, _) => _ = CheckAsync();
        timer.Start();
        // Coming back to the window triggers a check only if the last one started more than two
        // minutes ago.
        MainWindow.Instance.Activated += (_, _) => { if (DateTime.UtcNow - lastCheck > TimeSpan.FromMinutes(2)) _ = CheckAsync(); };

        // A game ending frees its instance for a client update — wait out the game's own
        // shutdown first.
        App.State.Core.SessionEnded += (session, _) => AppState.Post(async () =>
        {
            try
            {
                // Gives the game's own shutdown time to finish; if the instance is still running
                // after the delay, no check runs.
                await Task.Delay(TimeSpan.FromSeconds(3));
                if (App.State.Core.IsRunning(session.Instance)) return;
                await CheckAsync();
            }
            catch (Exception ex) when (ex is IOException or HttpRequestException or UnauthorizedAccessException or LauncherException)
            {
            }
        });
    }

    /// <summary>
    /// A check that finds one already running asks for one more pass after it and leaves — two
    /// checks must not run at once, since each removes the cards the other adds.
    /// </summary>
    private static DateTime lastCheck;
    private static bool refreshPending;
    private static bool lastOnline;

    /// <summary>
    /// Run a check, plus one more if another was asked for while it ran — unless an update is
    /// being installed by then.
    /// </summary>
    public static async Task CheckAsync()
    {
        // Guarded by a plain flag, which holds only while every caller runs on the UI thread.
        if (refreshing)
        {
            refreshPending = true;
            return;
        }
        refreshing = true;
        try
        {
            do
            {
                refreshPending = false;
                lastCheck = DateTime.UtcNow;
                await CheckOnceAsync();
            }
            while (refreshPending && Installing == null);
        }
        finally { refreshing = false; }
    }

    /// <summary>One pass: tidy leftovers, then look for launcher and client updates.</summary>
    private static async Task CheckOnceAsync()
    {
        var core = App.State.Core;
        // Cleanup runs in the background and is not awaited; its failures do not affect the check.
        _ = Task.Run(() =>
        {
            LauncherUpdater.CleanOldDownloads(core.Paths, Midnight.Launcher.Net.Http.Version);
            foreach (var instance in core.Instances.List()) ClientMod.CleanLeftovers(instance);
        });
        if (core.Settings.CheckLauncherUpdates && (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsLinux()))
        {
            try
            {
                var update = LauncherUpdate = await LauncherUpdater.CheckAsync(Midnight.Launcher.Net.Http.Version);
                // A self-update that already failed on this machine would only fail again —
                // point at the website instead.
                if (update != null && !OperatingSystem.IsWindows() && LauncherUpdater.FailedBefore(core.Paths, update.Version))
                {
                    Put(new Notice
                    {
                        Id = "updater",
                        Icon = Glyphs.Update,
                        Title = "Version " + update.Version + " is available",
                        Text = OperatingSystem.IsMacOS()
                            ? "Your launcher can't update itself \u2014 download the new version from the website and replace this one in your Applications folder. Your accounts, settings and instances carry over."
                            : "This version's self-update failed on your machine \u2014 download the new one from the website. Your accounts, settings and instances carry over.",
                        ActionLabel = "Open website",
                        Important = true,
                        Action = static () => { Files.Open(Midnight.Launcher.Net.Http.Release); return Task.CompletedTask; }
                    });
                    update = null;
                }
                // The automatic install never starts while any instance's game is running; the
                // flag stops later checks from starting a second one.
                if (update != null && core.Settings.AutoInstallLauncherUpdates && !updating && !core.Instances.List().Any(core.IsRunning))
                {
                    updating = true;
                    App.State.Toast("Launcher " + update.Version + " is installing \u2014 the launcher restarts in a moment", Text.Default);
                    await InstallLauncherAsync(update);
                    // Still installing, or withdrawn: nothing more to offer on this pass.
                    if (Installing != null || LauncherUpdate == null) return;
                }
                if (update != null)
                {
                    Put(new Notice
                    {
                        Id = "updater",
                        Icon = Glyphs.Update,
                        Title = "Version " + update.Version + " is available",
                        Text = "Installing restarts the launcher \u2014 running games are not affected.",
                        ActionLabel = "Install",
                        Important = true,
                        Action = () => InstallLauncherAsync(update)
                    });
                }
            }
            catch (LauncherException) { }
        }

        try
        {
            var version = await ClientMod.LatestReleaseAsync(ClientMod.GameVersion, CancellationToken.None);

            // Instances that carry the client, and the oldest build any of them runs — the
            // bundled one when none has it installed.
            var instances = core.Instances.List().Where(i => i.MidnightClient).ToList();
            // Oldest installed client version across the carrying instances; when none reports
            // one, DefaultIfEmpty makes it the bundled version, so Aggregate never sees an empty
            // sequence. Example: installed 1.4 and 1.2 give 1.2, and a latest release of 1.3 still
            // counts as newer.
            var applied = instances
                .Select(i => ClientMod.InstalledVersion(i))
                .Where(v => v != null)
                .Select(v => v!)
                .DefaultIfEmpty(ClientMod.BundledVersion)
                .Aggregate((a, b) => Versions.Compare(a, b) > 0 ? b : a);
            // With automatic client updates on, any offered card is withdrawn and the install runs
            // unattended, but only if this launcher meets the release's minimum version.
            if (version != null && Versions.Compare(version.Version, applied) > 0 && core.Settings.AutoUpdateClient)
            {
                // Cleared so the updates page stops offering a manual update while the automatic
                // one runs.
                ClientUpdate = null;
                Remove("client");
                // A release this launcher is too old to verify is left for a newer launcher.
                if (version.MinLauncher == null || Versions.Compare(version.MinLauncher, Midnight.Launcher.Net.Http.Version) <= 0)
                    _ = UpdateClientsAsync(instances);
            }
            else if (version != null && Versions.Compare(version.Version, applied) > 0)
            {
                // This build cannot offer the update safely, and says how the user gets one.
                if (version.MinLauncher is { } needed && Versions.Compare(needed, Midnight.Launcher.Net.Http.Version) > 0)
                {
                    ClientUpdate = null;
                    Put(new Notice
                    {
                        Id = "client",
                        Icon = Glyphs.Star,
                        Title = "Version " + version.Version + " needs a newer launcher",
                        Text = $"This update needs launcher {needed} \u2014 your instances stay on {applied}. Download the latest launcher from the website; your accounts, settings and instances all carry over.",
                        Important = true
                    });
                }
                else
                {
                    ClientUpdate = version.Version;
                    Put(new Notice
                    {
                        Id = "client",
                        Icon = Glyphs.Star,
                        Title = "Version " + version.Version + " is available",
                        Text = instances.Count == 0 ? "To apply it: open the updates page and click Update now."
                            : "Update now to bring " + Ui.Ui.Plural(instances.Count, "instance", "instances") + " up to date.",
                        ActionLabel = instances.Count == 0 ? null : "Update now",
                        Important = true,
                        Action = async () =>
                        {
                            var builds = new Dictionary<string, ClientBuild>();
                            var updated = 0;
                            var skipped = 0;
                            // Unlike the automatic path, busy instances are not skipped and one
                            // failure stops the loop, so the card stays and later instances are
                            // left as they were.
                            foreach (var instance in instances.Where(i => ClientMod.Supports(i.GameVersion)))
                            {
                                if (core.IsRunning(instance))
                                {
                                    skipped++;
                                    continue;
                                }
                                if (!builds.TryGetValue(instance.GameVersion, out var build))
                                    builds[instance.GameVersion] = build = await core.Client.GetBestAsync(instance.GameVersion, true, null, CancellationToken.None);
                                await core.Client.InstallAsync(instance, build, new Progress<Step>(), CancellationToken.None);
                                updated++;
                            }
                            Remove("client");
                            ClientUpdate = null;
                            // Example: two updated and one running gives "quit instances will
                            // follow"; none updated gives "up to date".
                            App.State.Toast(updated > 0 && skipped == 0 ? "Game mod updated" : updated > 0 ? "Game mod updated \u2014 quit instances will follow" : "Game mod is up to date",
                                Text.Data);
                        }
                    });
                }
            }
            else
            {
                ClientUpdate = null;
                Remove("client");
            }
        }
        catch (LauncherException) { }

        // Posted rather than invoked, because the continuation may not be running on the UI
        // thread.
        AppState.Post(() => Changed?.Invoke());
    }

    public static async Task LoadServicesAsync()
    {
        var services = App.State.Services;
        if (services == null) return;
        try
        {
            var response = await services.NotificationsAsync();
            // A sign-out or account switch while the request was in flight replaces the services
            // object; the stale answer is dropped so one account's notifications never land in
            // another's panel.
            if (services != App.State.Services) return;
            var dismissedDead = new List<string>();
            var account = App.State.Account?.Uuid ?? "";
            lock (server)
            {
                // The panel holds the most recent notifications only; older ones stay readable
                // through the API and the website.
                server.RemoveAll(x => x.Id.StartsWith("srv:"));
                // Replaces every server notice wholesale, keeping only the newest thirty; launcher
                // notices ("updater", "client") are left untouched. Read state comes from the
                // server's copy, not from the one removed.
                foreach (var n in response.Notifications.OrderByDescending(x => x.CreatedAt).Take(30))
                {
                    // A notification the user already dismissed stays dismissed — and the server
                    // is asked to forget it too.
                    if (dismissed.ContainsKey(account + ":srv:" + n.Id))
                    {
                        dismissedDead.Add(n.Id);
                        continue;
                    }
                    var (icon, title) = Describe(n.Kind, n.Data);
                    // Copied into a local so the Open closure captures the plain id rather than
                    // the whole notification.
                    var id = n.Id;
                    server.Add(new Notice
                    {
                        Id = "srv:" + n.Id,
                        Icon = icon,
                        Title = title,
                        Time = n.CreatedAt,
                        Read = n.Read,
                        Open = () =>
                        {
                            (Where(n.Kind, n.Data) ?? (() => MainWindow.Instance.Navigate(Nav.Friends, null))).Invoke();
                            // Clicking only marks this notification read on the server; any fault
                            // is swallowed.
                            services.MarkNotificationsReadAsync(new[] { id }).ContinueWith(_ => { });
                        }
                    });
                }
            }
            AppState.Post(() => Changed?.Invoke());
            if (dismissedDead.Count > 0)
            try { await services.DeleteNotificationsAsync(dismissedDead); }
            catch (Exception) { }
        }
        catch (ServicesException) { }
    }

    /// <summary>The icon and the line a notification shows in the panel.</summary>
    public static (string Icon, string Title) Describe(string? kind, JsonNode? data)
    {
        // The name comes from the top-level username field first, then a nested sender object's,
        // then Ui.Name.
        var name = Read(data, Names.Username) ?? Sender(data) ?? Ui.Ui.Name;
        return kind switch
        {
            "friend_request" => (Glyphs.Friends, name + " wants to be friends"),
            "friend_accepted" => (Glyphs.Check, name + " accepted your friend request"),
            "invite" => ("party", name + " invited you to " + (Read(data, "party") ?? "a party")),
            "game_invite" => (Glyphs.Party, "Invite to " + (Read(data, Names.Party) ?? Read(data, Names.Username) ?? "a game")),
            "message" => ("message", "New message from " + name),
            "clan_invite" => (Glyphs.Party, "Clan invite from " + name),
            "announcement" => (Glyphs.Update, string.IsNullOrEmpty(Read(data, "body"))
                ? Read(data, "title") ?? "Announcement"
                : Read(data, "title") + ": " + Read(data, "body")),
            "muted" => (Glyphs.Lock, DateTime.TryParse(Read(data, "until"), null, DateTimeStyles.RoundtripKind, out var until)
                ? $"You're muted until {until.ToLocalTime():MMM d, HH:mm}"
                : "You're muted"),
            "unmuted" => (Glyphs.Check, "You're no longer muted"),
            "gift" => ("gift", name + " sent you " + (Read(data, "item") ?? "a gift")),
            "achievement" => (Glyphs.Star, "Achievement unlocked: " + (Read(data, Names.Username) ?? "an achievement")),
            "season_level" => (Glyphs.Star, SeasonSummary(data)),
            "season_ends" => (Glyphs.Crown, "The " + (Read(data, "season") ?? "season") + " is ending soon"),
            "coins_gifted" => (Glyphs.Friends, name + " sent you " + Number(data, "coins") + " coins"),
            "transfer" => (Glyphs.Game, data?["outgoing"] as JsonValue is { } outgoing && outgoing.TryGetValue<bool>(out var sent) && sent
                ? name + " received " + Number(data, "coins") + " coins from you"
                : Number(data, "coins") + " coins from " + name),
            _ => (Glyphs.Update, Ui.Ui.Title(kind))
        };
    }

    /// <summary>
    /// Where a notification takes its reader — its page or its chat channel — or null when it
    /// points at nothing.
    /// </summary>
    public static Action? Where(string? kind, JsonNode? data, string? conversation = null) => kind switch
    {
        "message" => () => MainWindow.Instance.Navigate(Nav.Friends,
            conversation ?? Read(data, Names.Username)),
        "friend_request" => () => MainWindow.Instance.Navigate(Nav.Friends, "requests"),
        "friend_accepted" or "coins_gifted" or "transfer"
            => () => MainWindow.Instance.Navigate(Nav.Friends, Read(data, Names.Username)),
        "game_invite" => () => MainWindow.Instance.Navigate(Nav.Friends, Read(data, Names.Party) ?? Read(data, Names.Username)),
        "invite" => () => MainWindow.Instance.Navigate(Nav.Friends, Read(data, Names.Username)),
        "achievement" or "season_ends" or "season_level" => () => MainWindow.Instance.Navigate("season", null),
        "gift" => () => MainWindow.Instance.Navigate("cosmetics", null),
        _ => null
    };

    /// <summary>The season, level and rewards a level-up notification carries, as one line.</summary>
    private static string SeasonSummary(JsonNode? data)
    {
        // GetValue throws when the field has the wrong JSON type, unlike the TryGetValue helpers
        // below.
        var season = data?["season"]?.GetValue<string>() ?? "Season";
        var level = data?["level"]?.GetValue<long>() ?? 0;
        var rewards = new List<string>();
        var coins = data?["coins"]?.GetValue<long>() ?? 0;
        // A zero or missing coin reward is left out, and with no rewards at all the colon is
        // omitted, e.g. "Summer level 5".
        if (coins > 0) rewards.Add($"{coins:0.#} coins");
        foreach (var item in data?["cosmetics"] as JsonArray ?? new JsonArray())
        {
            var reward = item?.GetValue<string>();
            if (reward != null) rewards.Add(reward);
        }
        return $"{season} level {level}" + (rewards.Count > 0 ? ": " + Ui.Ui.List(rewards) : "");
    }

    /// <summary>The sender's name when it comes as a nested object, or null when missing or blank.</summary>
    private static string? Sender(JsonNode? data) =>
        data?["sender"]?[Names.Username] as JsonValue is { } v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

    /// <summary>A string field of a notification's data, or null.</summary>
    private static string? Read(JsonNode? data, string name) => data?[name] as JsonValue is { } v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>A whole-number field of a notification's data, formatted for display.</summary>
    private static string? Number(JsonNode? data, string name) => data?[name] as JsonValue is { } v && v.TryGetValue<long>(out var n) ? n.ToString("0.#") : null;
}
