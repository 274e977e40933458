using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MidnightLauncher.Ui;
using Midnight.Launcher;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Content;
using Midnight.Launcher.Hosting;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Launch;
using Midnight.Launcher.Minecraft;
using Midnight.Launcher.Net;
using Midnight.Launcher.Services;
using Resources;

namespace MidnightLauncher;

/// <summary>
/// Starting, installing and tracking play for each instance, kept apart from <see cref="MainWindow"/>
/// so that what is running survives the window being hidden or closed.
/// </summary>
public static class Play
{
    public enum Phase
    {
        /// <summary>Installed, idle — the button reads Play.</summary>
        Ready,
        /// <summary>Not installed yet — the button installs first.</summary>
        NeedsInstall,
        /// <summary>A newer client mod is known than the one on disk — the button updates first.</summary>
        NeedsUpdate,
        /// <summary>Getting ready to launch.</summary>
        Preparing,
        /// <summary>Downloading files.</summary>
        Downloading,
        /// <summary>Minecraft is starting.</summary>
        Launching,
        /// <summary>Running right now.</summary>
        Running
    }

    /// <summary>The play phase of an instance changed — re-read it.</summary>
    public static event System.Action<string>? Changed;

    /// <summary>The install/download numbers moved — a much busier signal, kept apart from <see cref="Changed"/>.</summary>
    public static event System.Action<string>? ProgressChanged;

    /// <summary>What is going on for one instance right now.</summary>
    public sealed class State
    {
        public string Status = StringTable.O();

        /// <summary>0–1 while downloading, null while indeterminate.</summary>
        public double? Fraction;

        /// <summary>Non-null while a preparation is running — that's what the button cancels.
        /// It's the same token the core watches.</summary>
        public System.Threading.CancellationTokenSource? Cancel;
        public Phase Step;
        public bool PlayedThisSession;
        public bool MidnightConfirmed;

        /// <summary>The Minecraft version the Midnight build loaded, once the log shows it.</summary>
        public string? LoadedVersion;

        public bool Busy => Cancel != null;
    }

    /// <summary>Instance id → what it's doing.</summary>
    static readonly System.Collections.Generic.Dictionary<string, State> states = new();

    /// <summary>Whether installing missing instances is done automatically.</summary>
    public static bool AutoInstall = true;

    /// <summary>Instances (by <see cref="InstallKey"/>) already tried once by the automatic install.</summary>
    static readonly HashSet<string> attempted = new();

    /// <summary>Set while a shared world is being joined from a running game, so its exit doesn't quit the app.</summary>
    static bool switchingWorld;

    /// <summary>Set while the automatic install runs.</summary>
    static bool installing;

    public static State StateOf(Instance instance)
    {
        // States are created on first use and kept for the life of the app. They are never
        // removed, even when an instance goes away.
        if (!states.TryGetValue(instance.Id, out var state)) states[instance.Id] = state = new State();
        return state;
    }

    public static bool Running(Instance instance) => App.State.Core.IsRunning(instance);

    public static Phase PhaseOf(Instance instance)
    {
        var state = StateOf(instance);
        if (state.Busy) return state.Step;
        // A game stays in Launching after the process is up, until WatchLaunch confirms it. Only
        // then does it read as Running.
        if (Running(instance)) return state.Step == Phase.Launching ? Phase.Launching : Phase.Running;
        if (!App.State.Core.IsInstalled(instance)) return Phase.NeedsInstall;

        // A Midnight client instance needs an update when a newer client mod is known than the installed one.
        if (instance.MidnightClient
            && Notices.ClientUpdate is { } latest
            && Midnight.Launcher.Midnight.Versions.Compare(
                latest, Midnight.Launcher.Midnight.ClientMod.InstalledVersion(instance) ?? StringTable.FG()) > 0)
            return Phase.NeedsUpdate;

        return Phase.Ready;
    }

    /// <summary>
    /// What the Play button should read right now: its words, its style classes, and whether
    /// clicking it does anything.
    /// </summary>
    public static (string Label, string Classes, bool Enabled) ActionOf(Instance instance)
    {
        var state = StateOf(instance);

        switch (PhaseOf(instance))
        {
            case Phase.NeedsInstall:
                return (StringTable.Fg(), StringTable.EQ(), true);

            case Phase.NeedsUpdate:
                return (StringTable.FH(), StringTable.EQ(), true);

            case Phase.Preparing:
                return (StringTable.Fh(), StringTable.f(), true);

            case Phase.Downloading:
                var label = state.Fraction is { } fraction
                    ? StringTable.Fi() + (fraction * 100).ToString(StringTable.FG()) + StringTable.eD()
                    : StringTable.FI();
                return (label, StringTable.f(), true);

            case Phase.Launching:
                return (StringTable.FJ(), StringTable.Fj(), false);

            case Phase.Running:
                // A second copy can be started with the selected account when the core allows it.
                return App.State.Core.CanPlayAnother(instance)
                       && App.State.Account is { } account
                    ? (StringTable.FK() + account.Name, StringTable.Fj(), true)
                    : (StringTable.dO(), StringTable.H(), false);

            default:
                return (StringTable.Fk(), StringTable.Fj(), true);
        }
    }

    /// <summary>Whether the Play button can be clicked.</summary>
    public static bool MainAction(Instance instance) =>
        PhaseOf(instance) switch
        {
            Phase.Launching => false,
            // Enabled only when starting another copy is what the click would do.
            Phase.Running => ActionOf(instance).Enabled,
            _ => true
        };

    /// <summary>
    /// Join a server with the selected instance, after asking.
    ///
    /// <para>While any instance is busy or running, the address is put on the clipboard instead,
    /// so it can be pasted into the running game.</para>
    /// </summary>
    public static async Task JoinAsync(string server, bool confirm = true)
    {
        if (!ServerAddress.IsValid(server)) { App.State.Toast(StringTable.aAV(), StringTable.Bl()); return; }

        var core = App.State.Core;
        var instance = core.Instances.Get(core.Settings.SelectedInstance) ?? core.Instances.EnsureDefault();

        // Busy, running or launching on any instance blocks the join, not just on the selected
        // one.
        if (core.Instances.List().Any(i => Running(i) || StateOf(i).Busy || StateOf(i).Step == Phase.Launching))
        {
            if (Avalonia.Controls.TopLevel.GetTopLevel(MainWindow.Instance)?.Clipboard is { } clipboard)
                await clipboard.SetTextAsync(server);

            App.State.Toast(StringTable.aAv(), StringTable.ao());
            return;
        }

        var who = core.SelectedAccount is { } chosen ? StringTable.@do() + chosen.Name : StringTable.O();
        if (confirm)
        {
            if (!await MidnightLauncher.Ui.Overlay.Current.Confirm(StringTable.aAW() + server,
                    $"{StringTable.aAw()}{instance.Name}{StringTable.TH()}{instance.VersionLabel}{StringTable.aAX()}{server}{who}{StringTable.mH()}",
                    StringTable.@if())) return;
        }

        await RunAsync(instance, server);
    }

    /// <summary>
    /// Join the shared world someone else is running.
    ///
    /// <para>The instance it lands in is the given one when its game version matches the world's,
    /// otherwise one prepared for the world (see <see cref="SharedWorldSetup"/>). A game that is
    /// still closing gets up to a minute to let go before the new one starts.</para>
    /// </summary>
    public static async Task JoinWorldAsync(string name, Instance? mine, GameSession? closing)
    {
        if (App.State.Services is not { } services)
        {
            App.State.Toast(StringTable.aAx(), StringTable.Bl());
            return;
        }

        SharedWorldSetup.World found;
        try
        {
            found = SharedWorldSetup.Read(await services.WorldAsync(name));
        }
        catch (ServicesException ex)
        {
            App.State.Toast(ex.Message, StringTable.Bl());
            return;
        }

        if (!found.Online) { App.State.Toast(found.OwnerName + StringTable.aAY(), StringTable.Bl()); return; }

        var core = App.State.Core;
        if (mine is not null && mine.GameVersion != found.Version)
        {
            App.State.Toast(
                found.OwnerName + StringTable.aAy() + found.Version
                + StringTable.lT() + mine.Name + StringTable.fL()
                + mine.GameVersion + StringTable.aAZ(),
                StringTable.ao());
            // Dropping the caller's instance makes InstanceFor choose or prepare one whose version
            // matches the world.
            mine = null;
        }

        var instance = mine ?? SharedWorldSetup.InstanceFor(core.Instances, found);

        // Give the last game a moment to let go of the account and the instance
        // before a second one claims both.
        for (var polls = 0; closing is { Running: true } && polls < 120; polls++)
            await Task.Delay(500);

        var state = StateOf(instance);
        // This is checked after the wait above, since the closing game may have been using this
        // very instance.
        if (state.Busy || Running(instance))
        {
            App.State.Toast(instance.Name + StringTable.aAz(), StringTable.ao());
            return;
        }

        state.Cancel = new System.Threading.CancellationTokenSource();
        state.Status = StringTable.aaA() + found.OwnerName + StringTable.aaa();
        state.Step = Phase.Preparing;
        Changed?.Invoke(instance.Id);
        App.State.Toast(mine is null
            ? StringTable.ze() + found.OwnerName + StringTable.aaB() + found.WorldName + StringTable.fj()
            : StringTable.aab() + found.OwnerName + StringTable.aaC() + instance.Name + StringTable.fj(), StringTable.ao());

        SharedWorldSetup.Result prepared;
        try
        {
            prepared = await SharedWorldSetup.PrepareAsync(
                core.Instances, instance, found, mine is not null,
                Progress(instance, state), state.Cancel.Token);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException
            or System.Net.Http.HttpRequestException or LauncherException or System.Text.Json.JsonException)
        { App.State.Toast(found.OwnerName + StringTable.aac() + ex.Message, StringTable.Bl()); return; }
        finally
        {
            // The state is cleared here, before RunAsync below. Otherwise RunAsync would still see
            // Busy, treat the call as a cancel click, and return without launching.
            state.Step = Phase.Ready;
            state.Cancel = null;
            state.Fraction = null;
            Changed?.Invoke(instance.Id);
        }

        if (prepared.Missing.Count > 0)
        {
            var names = string.Join(
                StringTable.kK(), prepared.Missing.Take(4).Select(mod => mod.Name is { Length: > 0 } n ? n : mod.Id));
            var more = prepared.Missing.Count > 4
                ? StringTable.lT() + (prepared.Missing.Count - 4) + StringTable.aaD() : StringTable.O();
            App.State.Toast(StringTable.aad() + names + more + StringTable.fj(), StringTable.ao());
        }

        await RunAsync(instance, found.Address);
    }

    /// <summary>Join a shared world from a running game; its exit meanwhile doesn't quit the app.</summary>
    static async Task JoinWorldGuardedAsync(string name, Instance? mine, GameSession closing)
    {
        // This flag keeps the Close-after-launch handler from quitting the app while the old game
        // exits and the new one starts.
        switchingWorld = true;
        try
        {
            await JoinWorldAsync(name, mine, closing);
        }
        finally
        {
            switchingWorld = false;
        }
    }

    /// <summary>Watches the instance's Midnight folder for a request, written by the running game,
    /// to join a shared world.</summary>
    static void WatchJoinRequests(Instance instance, GameSession session)
    {
        var requestPath = System.IO.Path.Combine(instance.MidnightDir, StringTable.FL());
        var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            if (!session.Running)
            {
                timer.Stop();
                return;
            }
            if (!System.IO.File.Exists(requestPath)) return;

            string? world;
            string? target;
            try
            {
                var request = System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(requestPath));
                world = request?[StringTable.aN()]?.GetValue<string>();
                target = request?[StringTable.aAo()]?.GetValue<string>();
                // The request file is deleted after a successful read, so each request is acted on
                // once.
                System.IO.File.Delete(requestPath);
            }
            catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException
                or System.Text.Json.JsonException or InvalidOperationException)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(world))
            {
                MainWindow.Instance.BringToFront();
                // Only this value of the target field asks to reuse the running instance. Anything
                // else, including a missing field, lets JoinWorldAsync pick one for the world.
                _ = JoinWorldGuardedAsync(world, target == StringTable.aAP() ? instance : null, session);
            }
        };
        timer.Start();
    }

    public static Task RunAsync(Instance instance) => RunAsync(instance, null);

    /// <summary>
    /// What the Play button does: cancels a running preparation, offers another copy of a running
    /// game, or installs as needed and launches — joining <paramref name="joinServer"/> if given.
    /// </summary>
    public static async Task RunAsync(Instance instance, string? joinServer)
    {
        var state = StateOf(instance);
        if (state.Busy)
        {
            // While a preparation runs, the same button means cancel. Cancel is non-null exactly
            // when Busy is true.
            state.Cancel!.Cancel();
            return;
        }

        var core = App.State.Core;
        // Launching is checked apart from Running so that a second click during startup never
        // starts another copy. Launching can also outlast the moment the process is first reported
        // running.
        if (Running(instance) || state.Step == Phase.Launching)
        {
            if (state.Step != Phase.Launching && core.CanPlayAnother(instance))
                await PlayAnotherAsync(instance);
            else
                App.State.Toast(instance.Name + StringTable.aaJ(), StringTable.ao());
            return;
        }

        // Outside Windows, at least one account is required before playing.
        if (core.Accounts.All.Count == 0 && !OperatingSystem.IsWindows())
        {
            MidnightLauncher.Ui.Overlay.Current.Message(StringTable.aaj(), StringTable.aaK());
            return;
        }

        state.Cancel = new System.Threading.CancellationTokenSource();
        state.Status = StringTable.aAt();
        state.Fraction = null;
        state.Step = Phase.Preparing;
        state.MidnightConfirmed = false;
        Changed?.Invoke(instance.Id);
        var progress = Progress(instance, state);

        try
        {
            var result = await core.PlayAsync(instance, progress, state.Cancel.Token, false, joinServer);
            state.PlayedThisSession = true;
            AccountMenu.LinkOnPlay(instance);

            var session = result.Session;
            if (session != null)
            {
                state.Step = Phase.Launching;
                state.Status = instance.MidnightClient ? StringTable.aaL() : StringTable.aak();
                Shell.Discord.SetPlaying(instance, session.ProcessId);
                WatchLaunch(instance, session);
                if (instance.MidnightClient) WatchJoinRequests(instance, session);
                LogWindow.Started(session);
                // Exited may be raised off the UI thread, so the state change and the UI work are
                // posted to it.
                session.Exited += code => AppState.Post(() =>
                {
                    state.Step = Phase.Ready;
                    Shell.Discord.SetPlaying(null, null);
                    Changed?.Invoke(instance.Id);
                    MainWindow.Instance.BringToFront();
                    _ = ReportExitAsync(instance, session, code);
                });

                // An instance with no choice set behaves as Minimize.
                switch (instance.AfterLaunch ?? AfterLaunch.Minimize)
                {
                    case AfterLaunch.Minimize:
                        MainWindow.Instance.WindowState = Avalonia.Controls.WindowState.Minimized;
                        break;
                    case AfterLaunch.Close:
                        MainWindow.Instance.Hide();
                        session.Exited += code => AppState.Post(() =>
                        {
                            // The app quits only after a clean exit or a user stop, and never
                            // during a world switch. A crash keeps the app alive so the crash can
                            // be shown.
                            if ((code == 0 || session.Stopped) && !switchingWorld)
                                MainWindow.Instance.Quit();
                        });
                        break;
                }
            }
            else
            {
                // PlayAsync can finish without a session. The finally block still clears Cancel
                // and Fraction.
                state.Step = Phase.Ready;
                App.State.Toast(StringTable.aal() + instance.Name + StringTable.aaM(), StringTable.aQ());
            }
        }
        catch (OperationCanceledException)
        {
            state.Step = Phase.Ready;
            App.State.Toast(StringTable.aam(), StringTable.ao());
        }
        catch (SessionExpiredException ex)
        {
            state.Step = Phase.Ready;
            if (await MidnightLauncher.Ui.Overlay.Current.Confirm(StringTable.aai(), ex.Message, StringTable.VN()))
                await AccountMenu.AddMicrosoftAsync();
        }
        catch (CheatsRemovedException ex)
        {
            state.Step = Phase.Ready;
            MidnightLauncher.Ui.Overlay.Current.Message(StringTable.aAR(), ex.Message);
        }
        catch (LauncherException ex)
        {
            state.Step = Phase.Ready;
            MidnightLauncher.Ui.Overlay.Current.Message(StringTable.aah() + instance.Name, ex.Message);
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException
            or System.Net.Http.HttpRequestException or System.Text.Json.JsonException)
        {
            state.Step = Phase.Ready;
            MidnightLauncher.Ui.Overlay.Current.Message(StringTable.aah() + instance.Name, StringTable.aaN());
        }
        finally
        {
            state.Cancel = null;
            state.Fraction = null;
            Changed?.Invoke(instance.Id);
        }
    }

    /// <summary>Feeds the core's progress into the instance's state.</summary>
    static System.Progress<Step> Progress(Instance instance, State state) =>
        new(step =>
        {
            // A report that arrives once the preparation is over (the downloader's come late) is stale.
            if (!state.Busy) return;
            state.Status = step.Status;
            // The phase is inferred from how the core's status text begins. Only download statuses
            // carry a fraction; every other status resets it to indeterminate.
            var downloading = step.Status.StartsWith(StringTable.FI(), StringComparison.Ordinal)
                              || step.Status.StartsWith(StringTable.eC(), StringComparison.Ordinal);
            var before = state.Step;
            state.Step = step.Status.StartsWith(StringTable.Nk(), StringComparison.Ordinal)
                ? Phase.Launching
                : downloading ? Phase.Downloading : Phase.Preparing;
            state.Fraction = downloading ? step.Fraction : null;
            // Changed fires only when the phase actually moves. ProgressChanged fires on every
            // report.
            if (before != state.Step) Changed?.Invoke(instance.Id);
            ProgressChanged?.Invoke(instance.Id);
        });

    /// <summary>Installs, one after another, the instances that need it — each only tried once.</summary>
    public static void InstallMissing()
    {
        // The installing flag makes a second call while the loop runs return at once, instead of
        // starting a parallel loop.
        if (!AutoInstall || installing) return;
        _ = InstallMissingAsync();
    }

    static async Task InstallMissingAsync()
    {
        installing = true;
        try
        {
            // The list is re-read after each install, because installing changes which instances
            // still need it. AutoInstall is checked per pass so that turning it off stops the loop
            // between installs.
            while (App.State.Core.Instances.List().FirstOrDefault(i => AutoInstall && NeedsAutoInstall(i)) is { } next)
            {
                // The key is recorded before installing, so a failed or cancelled install is not
                // retried in a loop. Because the key includes version, loader and client flag,
                // changing any of them makes the instance eligible again.
                attempted.Add(InstallKey(next));
                await InstallAsync(next);
            }
        }
        finally
        {
            installing = false;
        }
    }

    /// <summary>
    /// A Midnight client instance is only auto-installed when the client mod supports its game
    /// version and Fabric is present.
    /// </summary>
    static bool NeedsAutoInstall(Instance instance) =>
        PhaseOf(instance) == Phase.NeedsInstall
        && !attempted.Contains(InstallKey(instance))
        && (!instance.MidnightClient
            || Midnight.Launcher.Midnight.ClientMod.Supports(instance.GameVersion) && instance.HasFabric);

    /// <summary>
    /// Any change to these fields gives a new key, so the automatic install tries again after the
    /// instance is edited.
    /// </summary>
    static string InstallKey(Instance instance) =>
        $"{instance.Id}{StringTable.Fl()}{instance.GameVersion}{StringTable.Fl()}{instance.LoaderKind}{StringTable.Fl()}{instance.Loader}{StringTable.Fl()}{instance.MidnightClient}";

    static async Task InstallAsync(Instance instance)
    {
        var state = StateOf(instance);
        // An instance that is busy or running when its turn comes is skipped, but it was already
        // marked as attempted.
        if (state.Busy || Running(instance)) return;

        state.Cancel = new System.Threading.CancellationTokenSource();
        state.Status = StringTable.aAt();
        state.Fraction = null;
        state.Step = Phase.Preparing;
        Changed?.Invoke(instance.Id);

        try
        {
            await App.State.Core.InstallAsync(instance, Progress(instance, state), state.Cancel.Token);
        }
        catch (OperationCanceledException) { }
        catch (LauncherException ex)
        {
            App.State.Toast(instance.Name + StringTable.aAU() + ex.Message, StringTable.Bl());
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException
            or System.Net.Http.HttpRequestException or System.Text.Json.JsonException)
        {
            App.State.Toast(instance.Name + StringTable.aAu(), StringTable.Bl());
        }
        finally
        {
            state.Step = Phase.Ready;
            state.Cancel = null;
            state.Fraction = null;
            Changed?.Invoke(instance.Id);
        }
    }

    /// <summary>Moves a launching game to Running once it is known to be up: the Midnight client
    /// when it reports loaded, any other after 20 seconds. A Midnight client that never reports
    /// loaded is given up on with a message.</summary>
    static void WatchLaunch(Instance instance, GameSession session)
    {
        var state = StateOf(instance);
        var markerSeen = false;
        session.Output += line =>
        {
            // Once this line has appeared in the output, the game is still loading. That widens
            // the give-up limit below from 150 to 600 seconds.
            if (!markerSeen && line.Contains(StringTable.aAp(), StringComparison.Ordinal)) markerSeen = true;
        };

        var timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            if (!session.Running)
            {
                timer.Stop();
                return;
            }

            if (instance.MidnightClient && session.MidnightLoaded())
            {
                state.MidnightConfirmed = true;
                state.LoadedVersion = session.LoadedVersion();
                state.Step = Phase.Running;
                timer.Stop();
                Changed?.Invoke(instance.Id);
                return;
            }

            // Without a client to report in, any other instance is treated as up after 20 seconds.
            if (!instance.MidnightClient && session.Elapsed > TimeSpan.FromSeconds(20))
            {
                state.Step = Phase.Running;
                timer.Stop();
                Changed?.Invoke(instance.Id);
                return;
            }

            // A Midnight client that never reports loaded is shown as Running anyway, with a
            // message, so the button does not stay stuck on Launching.
            if (instance.MidnightClient && session.Elapsed > TimeSpan.FromSeconds(markerSeen ? 600 : 150))
            {
                state.Step = Phase.Running;
                timer.Stop();
                Changed?.Invoke(instance.Id);
                MidnightLauncher.Ui.Overlay.Current.Message(StringTable.aAQ(), instance.Name + StringTable.aAq());
            }
        };
        timer.Start();
    }

    /// <summary>Starts a second copy of a running instance with the selected account, after asking,
    /// showing its progress in an overlay that can cancel it.</summary>
    static async Task PlayAnotherAsync(Instance instance)
    {
        var core = App.State.Core;
        if (core.SelectedAccount is not { } account) return;

        // Sessions with an empty player name are left out of the list. If none remain, the players
        // part of the message is omitted.
        var players = string.Join(StringTable.kK(),
            core.SessionsOf(instance).Select(session => session.PlayerName).Where(player => player.Length > 0));
        if (!await MidnightLauncher.Ui.Overlay.Current.Confirm(
                StringTable.FK() + account.Name + StringTable.aaE(),
                $"{instance.Name}{StringTable.aae()}{(players.Length > 0 ? StringTable.@do() + players : StringTable.O())}{StringTable.aaF()}{account.Name}{StringTable.aaf()}"
                + StringTable.aaG(),
                StringTable.Fk())) return;

        var status = Ui.Ui.Text(StringTable.aAt(), StringTable.K(), StringTable.F());
        var bar = new Avalonia.Controls.ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            IsIndeterminate = true,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
        };
        // This is a no-op until ShowCore hands over the real closer. Every path after the launch
        // calls it once: with a result on success, and null on failure.
        System.Action<string?> close = _ => { };

        using var cancel = new System.Threading.CancellationTokenSource();
        var dialog = MidnightLauncher.Ui.Overlay.Current.ShowCore(
            StringTable.aag() + instance.Name + StringTable.@do() + account.Name,
            MidnightLauncher.Ui.Ui.Col(10, bar, status),
            closer => close = closer,
            (StringTable.RU(), StringTable.Ja(), StringTable.O()));
        var progress = new System.Progress<Step>(step =>
        {
            status.Text = step.Status;
            bar.IsIndeterminate = !step.Fraction.HasValue;
            bar.Value = step.Fraction.GetValueOrDefault();
        });
        var play = core.PlayAsync(instance, progress, cancel.Token, true);
        // If the dialog closes first, the user cancelled it, so the launch is cancelled. Awaiting
        // play below then either throws OperationCanceledException or still returns a session that
        // finished in time.
        if (await Task.WhenAny(play, dialog) == dialog) cancel.Cancel();

        try
        {
            var result = await play;
            close(StringTable.gS());
            var session = result.Session;
            if (session != null)
            {
                LogWindow.Started(session);
                session.Exited += code => AppState.Post(() =>
                {
                    Changed?.Invoke(instance.Id);
                    _ = ReportExitAsync(instance, session, code);
                });
                Changed?.Invoke(instance.Id);
                App.State.Toast(instance.Name + StringTable.aaH() + account.Name + StringTable.fj(), StringTable.aQ());
            }
        }
        catch (OperationCanceledException)
        {
            close(null);
        }
        catch (SessionExpiredException ex)
        {
            close(null);
            if (await MidnightLauncher.Ui.Overlay.Current.Confirm(StringTable.aai(), ex.Message, StringTable.VN()))
                await AccountMenu.AddMicrosoftAsync();
        }
        catch (LauncherException ex)
        {
            close(null);
            MidnightLauncher.Ui.Overlay.Current.Message(StringTable.aah() + instance.Name, ex.Message);
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException
            or System.Net.Http.HttpRequestException or System.Text.Json.JsonException)
        {
            close(null);
            MidnightLauncher.Ui.Overlay.Current.Message(StringTable.aah() + instance.Name, StringTable.aaI());
        }
    }

    /// <summary>After a game exits: say so if cheats were removed from it, otherwise either just
    /// close its log or, for a crash, explain it.</summary>
    static async Task ReportExitAsync(Instance instance, GameSession session, int exitCode)
    {
        // A cheat-removal notice takes the place of any crash report for this exit.
        if (CheatScan.TakeClosed(instance) is { } removed)
        {
            MidnightLauncher.Ui.Overlay.Current.Message(StringTable.aAR(), StringTable.aAr() + removed + StringTable.aAS());
            return;
        }

        // A non-zero exit is still treated as normal when the user stopped the game or the log
        // shows a clean shutdown.
        if (exitCode == 0 || session.Stopped || EndedCleanly(session.LogPath))
        {
            LogWindow.Ended(session, exitCode, null);
            return;
        }

        CrashCause cause;
        try
        {
            cause = await Task.Run(() => CrashAnalysis.For(instance, session.LogPath, session.Started));
        }
        catch (Exception ex) when (ex is System.IO.IOException
            or System.UnauthorizedAccessException or System.InvalidOperationException)
        {
            // If the log cannot be analysed, a generic cause is shown so the user still gets an
            // explanation.
            cause = new CrashCause(default, StringTable.aAs(), StringTable.aAT(), "", null);
        }

        LogWindow.Ended(session, exitCode, cause);
        ShowCrash(instance, session, cause);
    }

    /// <summary>What a crash is about, in plain language, with a button for the log and the
    /// actions <see cref="CrashHelp"/> offers for it.</summary>
    public static void ShowCrash(Instance instance, GameSession session, CrashCause cause)
    {
        var children = new List<Avalonia.Controls.Control>
        {
            Ui.Ui.Paragraph(cause.Explanation, StringTable.K())
        };

        if (cause.Evidence is { Length: > 0 } evidence)
        {
            var text = Ui.Ui.Classes(new Avalonia.Controls.TextBlock
            {
                Text = evidence.Length > 3000 ? evidence[..3000] + StringTable.du() : evidence,
                FontFamily = new Avalonia.Media.FontFamily(StringTable.Fn()),
                FontSize = 11,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            }, StringTable.K());

            children.Add(MidnightLauncher.Ui.Ui.Col(5,
                Ui.Ui.Text(StringTable.FO(), StringTable.E(), StringTable.F()),
                Ui.Ui.Classes(
                    new Avalonia.Controls.Border
                    {
                        // Scrolls: the line that names the culprit can be long.
                        Child = new Avalonia.Controls.ScrollViewer
                        {
                            Content = text,
                            MaxHeight = 120
                        },
                        Padding = new Avalonia.Thickness(10)
                    }, StringTable.bU())));
        }

        var pane = MidnightLauncher.Ui.Ui.Col(12, children.ToArray());
        pane.Tag = 580.0;

        var actions = CrashHelp.Actions(instance, cause, session);
        var buttons = new List<(string, string, string)> { (StringTable.Fo(), StringTable.de(), StringTable.O()) };
        // Help actions are added from last to first, after the log button. Each is tagged with the
        // prefix plus its index, so the reply maps back to actions[i] whatever order the buttons
        // show in.
        for (var i = actions.Count - 1; i >= 0; i--)
            buttons.Add((actions[i].Item1, StringTable.FP() + i, actions[i].Item3));
        // With no specific help for the cause, a single general action is offered instead.
        if (actions.Count == 0)
            buttons.Add((StringTable.Fp(), StringTable.FQ(), StringTable.bF()));

        MidnightLauncher.Ui.Overlay.Current.Show(cause.Title, pane, buttons.ToArray())
            .ContinueWith(task => AppState.Post(() =>
            {
                // The index is read from the fourth character on, so the prefix must stay exactly
                // three characters long. The bounds check drops any tag that names no action.
                if (task.Result == StringTable.de()) LogWindow.ShowFile(instance, session.LogPath);
                else if (task.Result?.StartsWith(StringTable.FP(), System.StringComparison.Ordinal) == true
                         && int.TryParse(task.Result[3..], out var i) && i < actions.Count) actions[i].Item4();
            }));
    }

    /// <summary>A non-zero exit is only a crash when the tail of the log shows no normal shutdown.</summary>
    static bool EndedCleanly(string path)
    {
        try
        {
            var tail = new System.Collections.Generic.Queue<string>();
            foreach (var line in System.IO.File.ReadLines(path))
            {
                tail.Enqueue(line);
                // Only the last 400 lines are kept, so memory stays bounded for long logs.
                if (tail.Count > 400) tail.Dequeue();
            }

            var shutdown = false;
            foreach (var line in tail)
            {
                if (line.Contains(StringTable.FM()) || line.Contains(StringTable.Fm())) shutdown = true;
                // A shutdown line followed later by this line counts as a crash, not a clean end.
                // With no shutdown line at all the result is false.
                if (shutdown && line.Contains(StringTable.FN())) return false;
            }
            return shutdown;
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        { return false; }
    }
}
