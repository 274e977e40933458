/*
 * Shows one hosted server as a header card above a tab strip. There is a console tab, a files tab,
 * a settings tab and, for software that takes plugins or mods, an add-ons tab. Runner events only
 * raise flags. A 250 ms ticker turns those flags into redraws of the header and of whatever
 * refresh delegates the active tab's builder registered. Show clears those delegates and the
 * folder watch before each tab is built. The open file's editor state lives in fields that
 * FlushEdit writes back on tab switch, hide, file switch, a drop, or a pause in typing.
 * Drag-and-drop goes to the files tab or to the add-ons folder, depending on the selected tab.
 */
using System.Net.Http;
using System.Text.Json;
using AccountSwitching;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Midnight.Launcher;
using Midnight.Launcher.Content;
using Midnight.Launcher.Hosting;
using Midnight.Launcher.Services;
using MidnightLauncher.Ui;
using Button = Avalonia.Controls.Button;
using TextBox = Avalonia.Controls.TextBox;
using L = MidnightLauncher.Pages.ServerText;

namespace MidnightLauncher.Pages;

using Ui = MidnightLauncher.Ui.Ui;

/// One hosted server: its overview and console, its files, its add-ons and its settings, each on a tab.
public sealed class ServerView : UserControl
{
    private static readonly FontFamily MonoFont = new("Cascadia Mono, Consolas, DejaVu Sans Mono, monospace");

    /// File types the editor treats as text; small files of other types are sniffed, the rest shown as binary.
    private static readonly HashSet<string> TextFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".log", ".cfg", ".conf", ".ini", ".properties", ".json", ".yml", ".yaml", ".toml",
        ".xml", ".md", ".csv", ".sh", ".bat", ".cmd", ".mcmeta", ".json5", ".lang", ".snbt",
    };

    /// Search responses shared across views, keyed by software, game version and query.
    private static readonly Dictionary<string, Task<SearchResult>> SearchCache = [];

    /// <summary>
    /// The hosted server record; settings such as MemoryMb are written back into it and saved
    /// through the server host.
    /// </summary>
    private readonly HostedServer Server;
    /// <summary>
    /// The runner for this server, looked up once from the host. All state, console lines, players
    /// and tunnel status are read from it.
    /// </summary>
    private readonly ServerRunner Runner;
    /// <summary>
    /// Callback that leaves this view; GoBack and a completed delete both call it.
    /// </summary>
    private readonly Action Back;
    private readonly ContentControl Header = new();
    private readonly ContentControl Tabs = new();
    /// <summary>
    /// Holds the active tab's content and is wrapped in the drop zone, so drops land on whatever
    /// tab is shown.
    /// </summary>
    private readonly ContentControl TabHost = new();
    private readonly DispatcherTimer Ticker;
    /// <summary>
    /// True between Shown and Hidden. Pulse and the folder-watch callbacks do nothing while it is
    /// false.
    /// </summary>
    private bool Alive;
    /// <summary>
    /// Set by runner state changes and cleared by the next Pulse, which redraws the header and
    /// overview once however many changes arrived.
    /// </summary>
    private bool Dirty;
    /// <summary>
    /// Set for each console line and cleared when the console tab reprints, so a burst of lines
    /// costs one redraw per tick.
    /// </summary>
    private bool LinesDirty;
    /// <summary>
    /// The single active folder watch, for the files or add-ons tab; it is disposed before any
    /// other tab is built or a folder is relisted.
    /// </summary>
    private FolderWatch? Watch;
    /// <summary>
    /// Counts 250 ms ticks; Tick % 4 == 0 marks roughly once a second.
    /// </summary>
    private int Tick;
    /// <summary>
    /// Fingerprint of what the header last showed; a matching key skips the rebuild.
    /// </summary>
    private string? HeaderKey;
    /// While the menu is open the header is not redrawn, so the menu's anchor stays put.
    private bool HeaderStuck;
    /// <summary>
    /// The selected tab. It survives Hidden and Shown, and falls back to the console tab when the
    /// tab it names is not offered.
    /// </summary>
    private string Key = L.TabConsole;
    private MenuFlyout? ActiveMenu;
    /// <summary>
    /// Set by the console builder and cleared by Show, so the ticker never updates controls of a
    /// tab that is gone.
    /// </summary>
    private Action? RefreshOverview;
    private Action? RefreshConsole;
    /// <summary>
    /// Set by the add-ons builder so a drop that added files can refresh the list in place.
    /// </summary>
    private Action? RefreshAddons;
    /// <summary>
    /// 2L &lt;&lt; 20 is 2,097,152 bytes (2 MiB); text files above this are offered for an external
    /// editor instead of loading.
    /// </summary>
    private const long EditLimit = 2L << 20;
    /// <summary>
    /// Full path of the file in the editor. FlushEdit writes the editor's text here, so it must
    /// change only after the previous file was flushed.
    /// </summary>
    private string? OpenedFile;
    /// <summary>
    /// The live editor box, or null when the preview is not editable. Text events from any other
    /// box are ignored.
    /// </summary>
    private TextBox? Editor;
    /// <summary>
    /// Bumped on each unsaved keystroke; a delayed save only runs if no newer keystroke has bumped
    /// it since.
    /// </summary>
    private int EditToken;
    private TextBlock? EditStatus;
    /// <summary>
    /// Folder shown in the file browser, relative to the server folder; empty means the server
    /// folder itself.
    /// </summary>
    private string FolderPath = "";
    /// <summary>
    /// Text as last read from or written to disk; editor text equal to it counts as saved.
    /// </summary>
    private string SavedText = "";
    /// <summary>
    /// Sent console commands, oldest first and without duplicates; it lives on the view so it
    /// outlives console tab rebuilds.
    /// </summary>
    private readonly List<string> History = [];
    /// <summary>
    /// Add-on search text kept on the view, so the query is restored when the add-ons tab is
    /// rebuilt.
    /// </summary>
    private string AddonSearch = "";

    public ServerView(HostedServer server, Action back)
    {
        Server = server;
        // The host hands back the runner for this server, so state and console output carry over
        // between views.
        Runner = App.State.Core.Servers.RunnerOf(server);
        Back = back;

        Button toList = Ui.Tip(Ui.Btn(L.ServerTabBack, "ChevronLeft", GoBack, "Small"), L.ServerBackTip);
        toList.HorizontalAlignment = HorizontalAlignment.Left;

        Grid root = new()
        {
            RowDefinitions = RowDefinitions.Parse("Auto,Auto,Auto,*"),
            RowSpacing = 16,
        };
        // The drop zone asks OfferDrop what a drag would do and hands the dropped paths to
        // AcceptDrop.
        DropZone drop = new(TabHost, OfferDrop, AcceptDrop);
        Grid.SetRow(Header, 1);
        Grid.SetRow(Tabs, 2);
        Grid.SetRow(drop, 3);
        root.Children.Add(toList);
        root.Children.Add(Header);
        root.Children.Add(Tabs);
        root.Children.Add(drop);
        Content = root;

        // Created here but started only in Shown. Background priority keeps redraws behind input
        // handling.
        Ticker = new(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, Pulse);
    }

    // Anything that could change what is shown is only noted here; the next tick redraws,
    // so however chatty the process is, the UI work is throttled.
    private void OnRunnerChanged() => Dirty = true;

    /// <summary>
    /// The line text itself is not used; PrintLog rereads the runner's whole line list.
    /// </summary>
    private void OnRunnerLine(string _) => LinesDirty = true;

    /// Redraws only while on screen; the runner keeps the console lines meanwhile.
    public void Shown()
    {
        Alive = true;
        // Unsubscribing before subscribing keeps a second Shown call without a Hidden from
        // attaching each handler twice.
        Runner.Changed -= OnRunnerChanged;
        Runner.Line -= OnRunnerLine;
        Runner.Changed += OnRunnerChanged;
        Runner.Line += OnRunnerLine;
        UpdateHeader();
        UpdateTabs();
        Show(Key);
        Ticker.Start();
    }

    public void Hidden()
    {
        Alive = false;
        Runner.Changed -= OnRunnerChanged;
        Runner.Line -= OnRunnerLine;
        Ticker.Stop();
        // Unsaved editor text is written out before the view goes away, since nothing else would
        // save it once hidden.
        FlushEdit();
        CloseWatch();
    }

    private void CloseWatch()
    {
        Watch?.Dispose();
        Watch = null;
    }

    private void Pulse(object? _, EventArgs __)
    {
        if (!Alive) return;
        // A state change redraws at once; while running, every fourth tick refreshes uptime and memory.
        Tick++;
        // && binds tighter than ||, so a pending change always redraws, and a running server also
        // redraws about once a second for uptime and memory.
        if (Dirty || Runner.Running && Tick % 4 == 0)
        {
            Dirty = false;
            UpdateHeader();
            // The overview numbers belong to the console tab; other tabs registered no overview
            // delegate anyway.
            if (Key == L.TabConsole) RefreshOverview?.Invoke();
        }
        if (LinesDirty && Key == L.TabConsole)
        {
            LinesDirty = false;
            RefreshConsole?.Invoke();
        }
    }

    /// Escape leaves the server menu just like it leaves any other popup.
    public void CloseMenu() => ActiveMenu?.Hide();

    private void GoBack() => Back();

    private void UpdateHeader()
    {
        // Item1 of the state tuple is the label; it goes into the key so a label change alone
        // forces a redraw.
        string label = ServersPage.StateOf(Runner).Item1;
        // Install progress enters as whole percent, with -1 standing for none. A fraction of 0.456
        // gives 45, and no install gives -100. Uptime enters in whole minutes, so the header card
        // is rebuilt at most once a minute from uptime alone.
        string key = $"{label}|{Runner.State}|{(int)((Runner.Install?.Fraction ?? -1) * 100)}|" +
                     $"{Runner.Install?.Status}|{Server.RunSeconds / 60}|{Server.MemoryMb}";
        // While the menu is open the header is never replaced. Otherwise an unchanged key skips
        // the rebuild unless there is no content yet.
        if (HeaderStuck || key == HeaderKey && Header.Content != null) return;
        HeaderKey = key;

        TextBlock title = Ui.T(Server.Name, "Title");
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        StackPanel info = Ui.Col(5,
            title,
            ServersPage.StatusLine(Runner, $"{ServerSoftware.Title(Server.Kind)} {Server.GameVersion} · " +
                $"{ServersPage.FormatMemory(Server.MemoryMb)} · " + (Server.RunSeconds > 0 ? Ui.Duration(Server.RunSeconds) + " online" : "")));
        info.VerticalAlignment = VerticalAlignment.Center;

        // Installing shows progress, indeterminate when no fraction is known. Starting and Running
        // offer Stop. Stopping shows a disabled button. Every other state offers Start.
        Control action = Runner.State switch
        {
            ServerState.Installing => Ui.Tip(new ProgressBar
            {
                Width = 160,
                Minimum = 0,
                Maximum = 1,
                Value = Runner.Install?.Fraction ?? 0,
                IsIndeterminate = Runner.Install?.Fraction == null,
            }, Runner.Install?.Status ?? L.ServerInstalling),
            ServerState.Running or ServerState.Starting => Ui.BtnAsync(L.ServerStop, "Stop", () => Runner.StopAsync(), "Primary"),
            ServerState.Stopping => ActionExtensions.Apply(Ui.Btn(L.ServerStopping, "Stop", null, "Primary"), button => button.IsEnabled = false),
            _ => Ui.BtnAsync(L.ServerStart, "Run", () => ServersPage.StartAsync(Runner), "Primary"),
        };
        if (action is Button main) main.MinWidth = 96;
        Button restart = Ui.IconBtnAsync("Refresh", L.ServerRestart, Runner.RestartAsync);
        // Restart is offered only while fully running, not while starting or stopping.
        restart.IsEnabled = Runner.State == ServerState.Running;
        Button more = Ui.IconBtn("Play", L.ServerLaunchHere, null);
        // The menu is built on each click, so its items reflect the runner's state at that moment.
        more.Click += (_, _) => OpenMenu(more);
        StackPanel buttons = Ui.Row(6,
            Ui.IconBtn("Folder", L.ServersOpen, () => Files.Open(Server.Folder)),
            more,
            restart,
            action);
        foreach (Control child in buttons.Children) child.VerticalAlignment = VerticalAlignment.Center;
        buttons.VerticalAlignment = VerticalAlignment.Center;

        Grid row = Ui.Cols("Auto,*,Auto", ServersPage.ServerIcon(48), info, buttons);
        row.ColumnSpacing = 14;

        Header.Content = Ui.Card(row, 16, "Surface2");
    }

    private void OpenMenu(Control anchor)
    {
        MenuFlyout menu = new() { Placement = PlacementMode.BottomEdgeAlignedRight };
        // Adds one menu item; danger items get the danger icon tint and class.
        void Add(string header, string icon, Action run, bool enabled = true, bool danger = false)
        {
            MenuItem item = new()
            {
                Header = header,
                Icon = danger ? Icons.Themed(icon, "Danger", 14, 2) : Icons.Make(icon, 14, null, 2),
                IsEnabled = enabled,
            };
            if (danger) item.Classes.Add("Danger");
            item.Click += (_, _) => run();
            menu.Items.Add(item);
        }

        Add(L.ServerCopyAddress, "Copy", () => _ = CopyAddressAsync(), true);
        // Reinstalling is disabled while the server runs or the runner is busy.
        Add(L.ServerReinstall, "Install", () => _ = ReinstallAsync(),
            !Runner.Running && !Runner.Busy);
        // Kill appears only while the process is running.
        if (Runner.Running) Add(L.ServerKill, "Power", () => _ = KillAsync());
        menu.Items.Add(new Separator());
        Add(L.ConfirmDelete, "Delete", () => _ = DeleteAsync(), danger: true);
        ActiveMenu = menu;
        // Freezing the header keeps the anchor button from being replaced under the open menu.
        // Closing unfreezes it and redraws once to catch anything skipped meanwhile.
        menu.Opened += (_, _) => HeaderStuck = true;
        menu.Closed += (_, _) => { HeaderStuck = false; UpdateHeader(); };
        menu.ShowAt(anchor);
    }

    private async Task CopyAddressAsync()
    {
        global::Avalonia.Input.Platform.IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        // Without a top-level clipboard the copy silently does nothing and no toast is shown.
        if (clipboard != null)
        {
            await clipboard.SetTextAsync(App.State.Core.Servers.AddressOf(Server.Name));
            App.State.Toast(L.ServerAddressCopied, L.Copied, null);
        }
    }

    private async Task ReinstallAsync()
    {
        bool installed = await Runner.InstallAsync(true, CancellationToken.None);
        if (installed)
        {
            App.State.Toast(ServerSoftware.Title(Server.Kind) + " " + Server.GameVersion + " ready to run", L.Copied, null);
        }
        else if (Runner.Problem != null)
        {
            App.State.Toast(Runner.Problem, L.BackupWarnTitle, null);
        }
    }

    private async Task KillAsync()
    {
        // Kill runs only after the user confirms in the overlay.
        if (await Overlay.Current.Confirm(L.ServerKill, L.ServerKillConfirm + Server.Name + L.ServerKillConfirmEnd, L.ServerKill, true))
            Runner.Kill();
    }

    private async Task DeleteAsync()
    {
        ServerHost servers = App.State.Core.Servers;
        // Moving to the trash is preselected; the checkbox value is passed to the host's delete.
        CheckBox toTrash = new() { Content = L.ServerDeleteToTrash, IsChecked = true };
        StackPanel body = Ui.Col(10,
            Ui.P($"{L.ServerDeleteBody}{Server.Name}{L.ServerDeleteBodyAddress}{servers.AddressOf(Server.Name)}{L.ServerDeleteBodyEnd}", "Muted"),
            toTrash);
        body.Tag = 440d;
        string choice = await Overlay.Current.Show(L.ServerDeleteTitle, body,
        [
            (L.Cancel, L.ChoiceCancel, ""),
            (L.ConfirmDelete, L.ChoiceDelete, "Danger"),
        ]);
        // Cancel, or closing the dialog any other way, returns something other than the delete
        // choice and leaves everything untouched.
        if (choice != L.ChoiceDelete) return;

        string? trash;
        try
        {
            // Returns the trash folder when the server was moved there, or null when it was
            // deleted outright; the toast wording depends on which.
            trash = await servers.DeleteAsync(Server, toTrash.IsChecked ?? false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Overlay.Current.Message(L.ServerDeleteTitle, "Could not remove the server folder.");
            return;
        }

        try
        {
            // Removal from the online services is attempted only with a signed-in token. A
            // ServicesException there is swallowed, so the local delete is still reported and the
            // view still closes.
            ServicesClient? services = App.State.Services;
            if (services?.Token != null)
                await services.HostDeleteAsync(Server.Name, default);
        }
        catch (ServicesException)
        {
        }

        App.State.Toast(trash != null ? Server.Name + " moved to the trash — folder: " + trash + "."
                                      : Server.Name + " deleted",
            L.Copied, null);
        Back();
    }

    /// <summary>
    /// Console and files are always offered and settings always last. The add-ons tab appears only
    /// when the software takes plugins or mods, with plugins checked first.
    /// </summary>
    private void UpdateTabs()
    {
        List<(string, string, string)> items =
        [
            (L.TabConsole, L.ConsoleTitle, "Code"),
            (L.TabFiles, L.ServerTabFilesHint, "Folder"),
        ];
        if (ServerSoftware.TakesPlugins(Server.Kind))
            items.Add((L.TabAddons, L.ServerAddonsHintPlugins, "Download"));
        else if (ServerSoftware.TakesMods(Server.Kind))
            items.Add((L.TabAddons, L.ServerAddonsHintMods, "Box"));
        items.Add((L.TabSettings, L.ServerTabSettingsHint, "Settings"));

        // If the remembered tab is not offered for this software, the view falls back to the
        // console.
        if (!items.Any(i => i.Item1 == Key)) Key = L.TabConsole;
        Tabs.Content = Ui.Tabs(items, Key, SwitchTab);
    }

    private void SwitchTab(string key)
    {
        if (key == Key) return;
        // Saved before the content is swapped out, so switching tabs never loses an edit.
        FlushEdit();
        Key = key;
        UpdateTabs();
        // UpdateTabs rebuilds the strip first so the selection highlight matches the content Show
        // builds.
        Show(key);
    }

    private void Show(string key)
    {
        // Dropping the old tab's delegates and watch before building means only the new tab's
        // callbacks are ever live.
        RefreshOverview = null;
        RefreshConsole = null;
        RefreshAddons = null;
        CloseWatch();

        TabHost.Content = key == L.TabFiles ? BuildFiles()
            : key == L.TabAddons ? BuildAddons()
            : key == L.TabSettings ? BuildSettings()
            : BuildConsole();
        // Fades the tab host in after its content is swapped.
        Ui.FadeIn(TabHost, 4, 150);
    }

    #region console

    private Control BuildConsole()
    {
        ServerHost servers = App.State.Core.Servers;
        ContentControl problemSlot = new() { IsVisible = false };
        // Problem text last rendered; the problem card is rebuilt only when this string changes.
        string lastProblem = "";

        SelectableTextBlock address = new()
        {
            Text = servers.AddressOf(Server.Name),
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        TextBlock statusText = Ui.T("", "Muted", "Small");
        Button copy = Ui.BtnAsync(L.ServerCopy, "Copy", CopyAddressAsync, "Small");
        copy.VerticalAlignment = VerticalAlignment.Center;
        Grid addressRow = Ui.Cols("*,Auto", Ui.Col(4, Ui.T(L.ServerAddress, "Caption", "Small"), address, statusText), copy);
        addressRow.ColumnSpacing = 12;

        UniformGrid statsGrid = new() { Columns = 4, ColumnSpacing = 16 };
        // Adds a caption and value pair to the stats grid and returns the value block, which
        // UpdateOverview writes into.
        TextBlock Stat(string label)
        {
            TextBlock value = Ui.T("—", "Heading");
            value.TextTrimming = TextTrimming.CharacterEllipsis;
            statsGrid.Children.Add(Ui.Col(3, Ui.T(label, "Caption", "Small"), value));
            return value;
        }
        TextBlock stateText = Stat(L.ServerResStatus);
        TextBlock playersText = Stat(L.ServerResPlayers);
        TextBlock memoryText = Stat(L.ServerResMemory);
        TextBlock uptimeText = Stat(L.ServerResUptime);
        WrapPanel playerWrap = new() { ItemSpacing = 6, LineSpacing = 6 };
        StackPanel playersCard = Ui.Col(8, Ui.T(L.ServerPlayersList, "Caption", "Small"), playerWrap);
        playersCard.IsVisible = false;
        // Player names last rendered, joined with '|'; the chips are rebuilt only when this
        // changes.
        string lastPlayers = "";

        // Content is updated in place; rebuilding it would throw away its own scrollback.
        SelectableTextBlock logText = new()
        {
            FontFamily = MonoFont,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        };
        logText.Classes.Add("Muted");
        ScrollViewer logScroller = new()
        {
            Content = logText,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        Border terminal = Ui.Classes(new Border { Child = logScroller, Padding = new(12, 10) }, "Terminal");
        // Follows the tail only while the view sits at the bottom; scrolling up to read pauses it.
        bool autoScroll = true;
        // Within 24 pixels of the bottom counts as at the bottom. Scrolling up turns following
        // off, and scrolling back down turns it on again.
        logScroller.ScrollChanged += (_, _) =>
            autoScroll = logScroller.Offset.Y >= logScroller.Extent.Height - logScroller.Viewport.Height - 24;

        TextBox commandInput = new() { Watermark = "Type a command and press Enter", FontFamily = MonoFont };
        int historyIndex = 0;

        void Submit()
        {
            string text = commandInput.Text ?? "";
            // Send reports whether the command went out. Only then is it recorded and the box
            // cleared, so a refused command stays in the box to retry.
            if (Runner.Send(text))
            {
                // Removing and appending moves a repeated command to the newest slot instead of
                // storing it twice.
                History.Remove(text);
                History.Add(text);
                // Resetting to 0 puts the next Up press on the newest command again.
                historyIndex = 0;
                commandInput.Text = "";
                autoScroll = true;
            }
        }

        // Up and down walk the typed history the way a shell's prompt does.
        commandInput.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                Submit();
                e.Handled = true;
                return;
            }
            // The pattern reads as (Up or Down) && History.Count > 0, so with no history the arrow
            // keys move the caret as usual.
            if (e.Key is Avalonia.Input.Key.Up or Avalonia.Input.Key.Down && History.Count > 0)
            {
                // 0 means a blank line and n means the n-th newest command. With history [a, b,
                // c], Up, Up gives 2 and shows b. Up twice more stops at 3 on a. Down back to 0
                // clears the box.
                historyIndex = Math.Clamp(historyIndex + (e.Key == Avalonia.Input.Key.Up ? 1 : -1), 0, History.Count);
                commandInput.Text = historyIndex != 0 ? History[History.Count - historyIndex] : "";
                // Puts the caret at the end of the recalled text so typing continues from there.
                commandInput.CaretIndex = commandInput.Text.Length;
                e.Handled = true;
            }
        };
        Button sendButton = Ui.Btn(L.ConsoleSend, "Send", Submit, "Accent");
        Grid commandRow = Ui.Cols("*,Auto", commandInput, sendButton);
        commandRow.ColumnSpacing = 8;

        void PrintLog()
        {
            IReadOnlyList<string> lines = Runner.Lines;
            logText.Text = lines.Count == 0
                ? "This server has not been started yet."
                : string.Join(Environment.NewLine, lines.Skip(Math.Max(0, lines.Count - 600)));
            // Scrolling is posted so it runs after the new text has been laid out and the extent
            // has grown.
            if (autoScroll) Dispatcher.UIThread.Post(logScroller.ScrollToEnd, DispatcherPriority.Background);
        }

        void UpdateOverview()
        {
            // Blank when the current state has nothing worth saying, so a healthy server spends no space on it.
            string problem = Runner.State != ServerState.Installing
                ? Runner.Problem != null && !Runner.Running ? "server refused to start: " + Runner.Problem : ""
                : $"Preparing the server — {Runner.Install?.Status}|{(int)((Runner.Install?.Fraction ?? -1) * 100)}";
            if (problem != lastProblem)
            {
                lastProblem = problem;
                problemSlot.IsVisible = problem.Length > 0;
                // Installing shows the status over a progress bar. Otherwise a non-empty problem
                // shows an error card with the runner's problem text, and an empty one clears the
                // slot.
                problemSlot.Content = Runner.State != ServerState.Installing
                    ? problem.Length <= 0
                        ? null
                        : Ui.Card(ActionExtensions.Apply(Ui.Cols("Auto,*", Icons.Themed("Error", "Danger", 15, 2),
                            Ui.P(Runner.Problem, "Muted")), row =>
                            {
                                row.ColumnSpacing = 10;
                                row.Children[0].VerticalAlignment = VerticalAlignment.Top;
                                row.Children[0].Margin = new(0, 2, 0, 0);
                            }), 16, "Surface2")
                    : Ui.Card(Ui.Col(10,
                        Ui.T(Runner.Install?.Status ?? L.ServerInstalling, "Muted"),
                        new ProgressBar
                        {
                            Minimum = 0,
                            Maximum = 1,
                            Value = Runner.Install?.Fraction ?? 0,
                            IsIndeterminate = Runner.Install?.Fraction == null,
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                        }), 16, "Surface2");
            }

            HostTunnel? tunnel = Runner.Tunnel;
            // While running, a connected tunnel says players can join. Otherwise the tunnel's own
            // problem is shown, or a message that a link is still being obtained.
            statusText.Text = Runner.State switch
            {
                ServerState.Starting => L.ServerConnectWaitsStart,
                ServerState.Running => tunnel is { Connected: true }
                    ? L.ServerConnectJoins
                    : Runner.Tunnel?.Problem
                    ?? L.ServerConnectGettingLink,
                _ => L.ServerConnectAfterStart,
            };

            IReadOnlyList<string> players = Runner.Players;
            long mem = Runner.MemoryInUse;
            stateText.Text = ServersPage.StateOf(Runner).Item1;
            // The player count is shown against a fixed 15, the same ceiling the max-players
            // slider allows.
            playersText.Text = Runner.Running ? $"{players.Count} / 15" : "—";
            // Memory in use is in bytes and the limit in megabytes. For example, 1,610,612,736
            // bytes against 2048 MB reads "1.5 / 2 GB".
            memoryText.Text = mem > 0
                ? $"{mem / 1024.0 / 1024 / 1024:0.0} / {Server.MemoryMb / 1024.0:0.#} GB"
                : "—";
            uptimeText.Text = Runner.StartedAt is { } at
                ? Ui.Duration((long)(DateTime.UtcNow - at).TotalSeconds)
                : "—";

            string line = string.Join("|", players);
            if (line != lastPlayers)
            {
                lastPlayers = line;
                playerWrap.Children.Clear();
                foreach (string name in players)
                {
                    Border tag = Ui.Tag(name, null);
                    // The name chip is rebuilt with a player icon beside its text; a chip whose
                    // child is not a text block keeps its plain form.
                    if (tag.Child is TextBlock text)
                    {
                        StackPanel content = Ui.Row(5, Icons.Themed("Users", "Success", 12, 2), text);
                        foreach (Control child in content.Children) child.VerticalAlignment = VerticalAlignment.Center;
                        tag.Child = content;
                    }
                    playerWrap.Children.Add(tag);
                }
                playersCard.IsVisible = players.Count > 0;
            }

            // Commands can be typed only while starting or running.
            bool typing = Runner.State is ServerState.Starting or ServerState.Running;
            commandInput.IsEnabled = typing;
            sendButton.IsEnabled = typing;
            commandInput.Watermark = "Type a command and press Enter";
        }

        Border statsCard = Ui.Card(Ui.Col(16, addressRow, statsGrid, playersCard), 16, "Surface2");
        StackPanel top = Ui.Col(16, problemSlot, statsCard);

        Grid consoleGrid = new() { RowDefinitions = RowDefinitions.Parse("Auto,*,Auto"), RowSpacing = 10 };
        TextBlock consoleTitle = Ui.T(L.ServerConsoleHeading, "Heading");
        Grid.SetRow(terminal, 1);
        Grid.SetRow(commandRow, 2);
        consoleGrid.Children.Add(consoleTitle);
        consoleGrid.Children.Add(terminal);
        consoleGrid.Children.Add(commandRow);
        Border consoleCard = Ui.Card(consoleGrid, 16, "Surface2");

        Grid root = new() { RowDefinitions = RowDefinitions.Parse("Auto,*"), RowSpacing = 16 };
        Grid.SetRow(consoleCard, 1);
        root.Children.Add(top);
        root.Children.Add(consoleCard);

        RefreshOverview = UpdateOverview;
        RefreshConsole = PrintLog;
        // Filling both parts once here means the tab shows current data before the first tick.
        UpdateOverview();
        PrintLog();
        return root;
    }

    #endregion

    #region files

    private string Root => Server.Folder;

    private Control BuildFiles()
    {
        // Creating the server folder first means listing never starts from a missing root.
        Directory.CreateDirectory(Root);
        StackPanel itemsPanel = Ui.Col(2);
        TextBlock pathText = Ui.T("", "Caption", "Small");
        pathText.TextTrimming = TextTrimming.CharacterEllipsis;
        ContentControl previewSlot = new();

        void ListFolder()
        {
            itemsPanel.Children.Clear();
            string folder = Path.Combine(Root, FolderPath);
            // If the remembered folder was removed, browsing falls back to the server folder.
            if (!Directory.Exists(folder))
            {
                FolderPath = "";
                folder = Root;
            }
            // The snapshot taken at listing time lets the watch callback ignore events that leave
            // the folder's contents as they were.
            string snapshot = FolderWatch.Snapshot(folder, _ => true);
            CloseWatch();
            Watch = new FolderWatch([folder], () =>
            {
                // Relists only while this view is shown on the files tab and the contents differ
                // from the snapshot. The relist then replaces this watch with a new one.
                if (Alive && Key == L.TabFiles && FolderWatch.Snapshot(folder, _ => true) != snapshot)
                    ListFolder();
            });
            pathText.Text = FolderLabel();

            if (FolderPath.Length > 0)
            {
                itemsPanel.Children.Add(FileRow("ChevronLeft", L.ServerFilesUp, null, () =>
                {
                    // Going up strips the last segment; from a top-level folder this yields an
                    // empty string, which is the server folder.
                    FolderPath = Path.GetDirectoryName(FolderPath) ?? "";
                    ListFolder();
                }, false));
            }

            List<string> folders, files;
            try
            {
                folders = Directory.EnumerateDirectories(folder)
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                files = Directory.EnumerateFiles(folder)
                    .OrderBy(path => Path.GetFileName(path) == L.PinnedFileName ? 0 : 1)
                    .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // When the folder cannot be read the list stays empty apart from the up row; the
                // watch is already in place and retries on change.
                return;
            }

            foreach (string directory in folders)
            {
                string relative = Path.GetRelativePath(Root, directory);
                itemsPanel.Children.Add(FileRow("Folder", Path.GetFileName(directory), null, () =>
                {
                    FolderPath = relative;
                    ListFolder();
                }, false));
            }
            foreach (string file in files)
            {
                long size = new FileInfo(file).Length;
                itemsPanel.Children.Add(FileRow("File", Path.GetFileName(file), Ui.Size(size), () =>
                {
                    // The previous file is flushed before OpenedFile moves, because FlushEdit
                    // writes to whatever OpenedFile names.
                    FlushEdit();
                    OpenedFile = file;
                    previewSlot.Content = BuildEditor(file);
                    // Relisting moves the selected highlight to the newly opened file.
                    ListFolder();
                }, file == OpenedFile));
            }
            if (folders.Count == 0 && files.Count == 0)
                itemsPanel.Children.Add(Ui.Margin(Ui.T(L.ServerFilesEmpty, "Caption", "Small"), 8, 6));
        }

        ListFolder();
        // With nothing opened yet, the server properties file is opened by default when it exists.
        if (OpenedFile == null && File.Exists(ServerProperties.PathIn(Root)))
            OpenedFile = ServerProperties.PathIn(Root);
        previewSlot.Content = OpenedFile != null && File.Exists(OpenedFile)
            ? BuildEditor(OpenedFile)
            : Ui.State("File", L.ServerFilesPickTitle, L.ServerFilesPickHint, null, false);
        // Listed a second time so the highlight covers the file opened by default, which was not
        // yet chosen during the first listing.
        ListFolder();

        Grid browser = new() { RowDefinitions = RowDefinitions.Parse("Auto,*"), RowSpacing = 8 };
        ScrollViewer scroller = new() { Content = itemsPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroller, 1);
        pathText.Margin = new(8, 2, 8, 0);
        browser.Children.Add(pathText);
        browser.Children.Add(scroller);

        Grid layout = Ui.Cols("300,*", Ui.Card(browser, 8, "Surface2"), Ui.Card(previewSlot, 16, "Surface2"));
        layout.ColumnSpacing = 16;
        return layout;
    }

    private string FolderLabel()
    {
        // Separators become " / " for display; a folder of world\region reads as the root prefix
        // followed by "world / region".
        if (FolderPath.Length != 0)
            return L.ServerFilesRootPrefix + FolderPath.Replace(Path.DirectorySeparatorChar, '/').Replace("/", " / ");
        return L.ServerFilesRoot;
    }

    private static Control FileRow(string icon, string name, string? detail, Action action, bool selected)
    {
        TextBlock label = Ui.T(name, "Small");
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid row = Ui.Cols("Auto,*,Auto",
            Icons.Make(icon, 13, null, 2),
            label,
            detail != null ? Ui.T(detail, "Caption", "Small") : null);
        row.ColumnSpacing = 8;
        Button button = Ui.Classes(new Button
        {
            Content = row,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new(8, 5),
        }, "ListItem");
        if (selected) button.Classes.Add("Selected");
        button.Click += (_, _) => action();
        return button;
    }

    private Control BuildEditor(string path)
    {
        // Cleared first so a non-editable preview never leaves the old box where FlushEdit would
        // write its text into the new file.
        Editor = null;
        string name = Path.GetFileName(path);
        FileInfo info = new(path);
        // Known text extensions always qualify. Other files qualify only when under 64 KiB and
        // showing no zero byte in their first block.
        if (!(TextFiles.Contains(Path.GetExtension(path)) || info.Length < 65536 && LooksLikeText(path)))
        {
            return Ui.State("File", name, L.ServerFilesBinary,
                Ui.Btn(L.ServersOpen, "Folder", () => Files.Open(Path.GetDirectoryName(path))), false);
        }
        // The size limit is checked after the type test, so an oversized text file is offered for
        // external opening.
        if (info.Length > EditLimit)
        {
            return Ui.State("File", name, L.ServerFilesTooLarge + Ui.Size(info.Length) + L.ServerFilesTooLargeEnd,
                Ui.Btn(L.ServerFilesOpenExternal, "External", () => Files.Open(path)), false);
        }

        string text;
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using StreamReader reader = new(stream);
            text = reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Ui.State("File", name, L.ServerFilesUnreadable, null, false);
        }
        SavedText = text;

        TextBox box = new()
        {
            Text = text,
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = MonoFont,
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top,
            Padding = new(12, 10),
            Height = double.NaN,
            MaxHeight = double.PositiveInfinity,
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(box, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Auto);
        // Files ending in either read-only suffix open locked; FlushEdit skips read-only editors.
        bool readOnly = path.EndsWith(L.ReadOnlySuffix, StringComparison.OrdinalIgnoreCase)
                        || path.EndsWith(L.ReadOnlySuffix2, StringComparison.OrdinalIgnoreCase);
        box.IsReadOnly = readOnly;
        EditStatus = Ui.T(readOnly ? L.ServerFilesReadOnly : L.ServerFilesSaved, "Caption", "Small");
        Editor = box;
        // Saved as you type, once the typing has paused for a moment.
        box.TextChanged += (_, _) =>
        {
            // Events from an editor that has been replaced are ignored; edits that bring the text
            // back to the saved version mark it saved again.
            if (box != Editor) return;
            // Typing back to the saved text marks it saved without scheduling a write.
            if (box.Text == SavedText)
            {
                EditStatus!.Text = L.ServerFilesSaved;
                return;
            }
            EditStatus!.Text = L.ServerFilesUnsaved;
            // Debounces saves: keystrokes at 0, 200 and 400 ms take tokens 1, 2 and 3. Only the
            // check firing at about 1,000 ms still holds the current token, so a single write
            // happens.
            int token = ++EditToken;
            Task.Delay(600).ContinueWith(_ => Dispatcher.UIThread.Post(() =>
            {
                if (token == EditToken && box == Editor) FlushEdit();
            }));
        };

        // While the server runs, edits to writable files note that a restart is needed to apply
        // them.
        string? warning = Runner.Running && !readOnly ? L.ServerRestartToApply : null;
        Grid header = Ui.Cols("*,Auto",
            Ui.Col(2, Ui.T(name, "Heading"), warning != null ? Ui.T(warning, "Caption", "Small") : null),
            EditStatus);
        header.ColumnSpacing = 10;
        EditStatus.VerticalAlignment = VerticalAlignment.Center;

        Grid layout = new() { RowDefinitions = RowDefinitions.Parse("Auto,*"), RowSpacing = 10 };
        Grid.SetRow(box, 1);
        layout.Children.Add(header);
        layout.Children.Add(box);
        return layout;
    }

    /// A file counts as text when its first block holds no zero byte.
    private static bool LooksLikeText(string path)
    {
        try
        {
            // One 4,096-byte block is enough to decide; an empty file reads 0 bytes and counts as
            // binary.
            byte[] buffer = new byte[4096];
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            int read = stream.Read(buffer);
            return read > 0 && Array.IndexOf(buffer, (byte)0, 0, read) < 0;
        }
        catch (IOException)
        {
            return false;
        }
    }

    private void FlushEdit()
    {
        if (Editor == null || OpenedFile == null || Editor.IsReadOnly) return;
        string text = Editor.Text ?? "";
        // Unchanged text is never rewritten, so flushing on every tab switch and hide costs
        // nothing.
        if (text == SavedText) return;
        try
        {
            // Written beside the file and moved over it, so a failed write never leaves it half saved.
            string temp = OpenedFile + L.SaveTempSuffix;
            File.WriteAllText(temp, text);
            // The move overwrites the target in one step. If the write fails, SavedText stays old,
            // the status reads failed, and the next flush tries again.
            File.Move(temp, OpenedFile, true);
            SavedText = text;
            if (EditStatus != null) EditStatus.Text = L.ServerFilesSaved;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (EditStatus != null) EditStatus.Text = L.ServerFilesSaveFailed;
        }
    }

    #endregion

    #region addons

    private Control BuildAddons()
    {
        bool plugins = ServerSoftware.TakesPlugins(Server.Kind);
        string kindLabel = plugins ? L.ServerAddonsHintPlugins : L.ServerAddonsHintMods;
        StackPanel addonList = Ui.Col(6);
        StackPanel resultsPanel = Ui.Col(6);
        (Control search, TextBox searchBox) = Ui.Search(L.SearchPrefix + kindLabel, 260);
        searchBox.Text = AddonSearch;
        ContentControl restartSlot = new();
        // Snapshot of the add-on folder, filtered to add-on files, taken at the last rebuild.
        string lastSnapshot = "";
        // Stamp of the latest rebuild; background identification results from older rebuilds are
        // dropped.
        int refreshCount = 0;
        // Stamp of the latest search; answers arriving for older searches are ignored.
        int searchCount = 0;
        // Stamp of the latest keystroke in the search box, for the 350 ms debounce.
        int searchVersion = 0;

        void ShowRestartHint()
        {
            // Shown only while running, since installed or removed add-ons take effect after a
            // restart.
            restartSlot.Content = Runner.Running
                ? Ui.Card(ActionExtensions.Apply(Ui.Cols("*,Auto",
                    ActionExtensions.Apply(Ui.P(kindLabel + L.ServerAddonsRestartHint, "Muted", "Small"),
                        text => text.VerticalAlignment = VerticalAlignment.Center),
                    Ui.BtnAsync(L.ServerRestart, "Refresh", Runner.RestartAsync, "Small")),
                    row => row.ColumnSpacing = 10), 12, "Surface2")
                : null;
        }

        void RebuildAddonList()
        {
            // The snapshot is taken before listing, so the watcher can tell later changes from
            // this rebuild's own view.
            lastSnapshot = FolderWatch.Snapshot(ServerAddons.FolderOf(Server), IsAddonFile);
            int version = ++refreshCount;
            addonList.Children.Clear();
            List<ServerAddon> addons = ServerAddons.List(Server);
            if (addons.Count == 0)
            {
                addonList.Children.Add(Ui.P(L.ServerAddonsNone + kindLabel.ToLowerInvariant() + L.ServerAddonsNoneInstalled, "Muted", "Small"));
                return;
            }
            foreach (ServerAddon addon in addons)
                addonList.Children.Add(AddonRow(addon, RebuildAddonList, ShowRestartHint));

            // Identifying the files is slow, so it runs in the background and replaces rows as it finishes.
            _ = Task.Run(async () =>
            {
                List<ServerAddon> identified;
                try
                {
                    identified = await ServerAddons.IdentifyAsync(addons, CancellationToken.None);
                }
                catch
                {
                    return;
                }
                if (identified.Count == 0) return;
                AppState.Post(() =>
                {
                    // Applies results only if no newer rebuild has run and the list is still
                    // attached to a window.
                    if (version != refreshCount || addonList.GetVisualRoot() == null) return;
                    foreach (ServerAddon addon in identified)
                    {
                        // Each identified add-on replaces the row at its position in the listed
                        // add-ons; add-ons not found there, or past the row count, are skipped.
                        int index = addons.IndexOf(addon);
                        if (index >= 0 && index < addonList.Children.Count)
                            addonList.Children[index] = AddonRow(addon, RebuildAddonList, ShowRestartHint);
                    }
                });
            });
        }

        void RefreshAll()
        {
            RebuildAddonList();
            ShowRestartHint();
        }

        async Task SearchAddonsAsync()
        {
            int version = ++searchCount;
            string query = AddonSearch;
            // The key trims the query, so "abc" and " abc " share one cache entry and one request.
            string key = $"{Server.Kind}|{Server.GameVersion}|{query.Trim()}";
            // One request in flight for the same query answers every view asking it.
            if (!SearchCache.TryGetValue(key, out Task<SearchResult>? task) || task.IsFaulted || task.IsCanceled)
            {
                // At 64 entries the whole cache is dropped rather than evicting single entries.
                if (SearchCache.Count >= 64) SearchCache.Clear();
                // A faulted or canceled entry is replaced, so a failed search can be retried with
                // the same query.
                SearchCache[key] = task = Task.Run(() => ServerAddons.SearchAsync(Server, query, 0, CancellationToken.None));
            }
            // An answer already finished is shown without flashing the loading indicator.
            if (!task.IsCompletedSuccessfully)
            {
                resultsPanel.Children.Clear();
                resultsPanel.Children.Add(Ui.Loading(L.ServerAddonsSearching));
            }

            try
            {
                SearchResult result = await task;
                // A newer search has started in the meantime, so this result is dropped and the
                // panel keeps the newer one's state.
                if (version != searchCount) return;
                resultsPanel.Children.Clear();
                if (result.Hits.Count == 0)
                {
                    resultsPanel.Children.Add(Ui.P(
                        $"{L.ServerAddonsNone}{kindLabel.ToLowerInvariant()}{L.ServerAddonsNoneFor}{ServerSoftware.Title(Server.Kind)} {Server.GameVersion}.",
                        "Muted", "Small"));
                }
                foreach (SearchHit hit in result.Hits)
                    resultsPanel.Children.Add(HitRow(hit, RefreshAll));
            }
            catch (Exception ex) when (ex is LauncherException or HttpRequestException or JsonException)
            {
                if (version != searchCount) return;
                resultsPanel.Children.Clear();
                resultsPanel.Children.Add(Ui.State("Warning", L.ServerAddonsSearchFailed, L.ServerAddonsSearchFailedHint, null, false));
            }
        }

        void OnFolderChanged()
        {
            // The addon-file filter keeps unrelated files in the folder from rebuilding the list.
            if (Alive && Key == L.TabAddons
                && FolderWatch.Snapshot(ServerAddons.FolderOf(Server), IsAddonFile) != lastSnapshot)
            {
                RebuildAddonList();
                ShowRestartHint();
            }
        }

        searchBox.TextChanged += (_, _) =>
        {
            string text = searchBox.Text ?? "";
            // Ignores text events that leave the query unchanged.
            if (text == AddonSearch) return;
            AddonSearch = text;
            int version = ++searchVersion;
            // Debounce: a search runs only if no other keystroke arrived within 350 ms.
            Task.Delay(350).ContinueWith(_ => Dispatcher.UIThread.Post(() =>
            {
                if (version == searchVersion) _ = SearchAddonsAsync();
            }));
        };
        RebuildAddonList();
        ShowRestartHint();
        RefreshAddons = RefreshAll;
        // Set after Show has closed the previous watch, so this is the only one live.
        Watch = new FolderWatch([ServerAddons.FolderOf(Server)], OnFolderChanged);
        // The first search runs at once with the remembered query, which may be empty.
        _ = SearchAddonsAsync();

        Grid searchHeader = Ui.Cols("*,Auto",
            Ui.Col(2,
                Ui.T(L.ServerAddonsFind + kindLabel, "Heading"),
                Ui.T($"{L.ServerAddonsFindHint}{ServerSoftware.Title(Server.Kind)} {Server.GameVersion}.", "Caption", "Small")),
            search);
        searchHeader.ColumnSpacing = 12;
        StackPanel body = Ui.Col(16,
            restartSlot,
            Ui.Card(Ui.Col(12, Ui.T(L.ServerAddonsInstalled, "Heading"), addonList), 16, "Surface2"),
            Ui.Card(Ui.Col(12, searchHeader, resultsPanel), 16, "Surface2"));
        return new ScrollViewer
        {
            Content = Ui.Margin(body, 0, 0, 0, 12),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
    }

    private DropZone.Offer OfferDrop(IReadOnlyList<string> paths)
    {
        // On the files tab every drop is accepted as a copy into the current folder.
        if (Key == L.TabFiles)
            return new DropZone.Offer(L.DropCopyTitle, L.DropCopyInto + FolderLabel() + ".", true, "Download");
        bool plugins = ServerSoftware.TakesPlugins(Server.Kind);
        // The other tabs route drops to add-ons, refused when the software takes neither plugins
        // nor mods.
        if (!plugins && !ServerSoftware.TakesMods(Server.Kind))
            return new DropZone.Offer(L.DropNoAddonsTitle, L.DropNoAddonsHint, false, "Download");
        string kind = plugins ? L.ServerAddonsHintPlugins : L.ServerAddonsHintMods;
        string folder = ServerSoftware.AddonFolder(Server.Kind);
        // At least one path must carry the add-on suffix for the drop to be accepted.
        if (!paths.Any(path => path.EndsWith(L.AddonFileSuffix, StringComparison.OrdinalIgnoreCase)))
            return new DropZone.Offer(L.DropNotAddonsTitle, kind + L.DropNotAddonsHint, false, "Download");
        return new DropZone.Offer(L.DropAddTitle + kind, L.DropAddInto + folder + L.DropAddIntoEnd, true, "Download");
    }

    private void AcceptDrop(List<string> paths)
    {
        // The target follows the selected tab, matching what OfferDrop promised.
        if (Key == L.TabFiles)
        {
            _ = ImportFilesAsync(paths);
            return;
        }
        _ = DropAddonsAsync(paths);
    }

    private async Task DropAddonsAsync(List<string> paths)
    {
        // Copying the files runs off the UI thread; the result lists added names and left-out
        // names with reasons.
        ServerAddons.Dropped dropped = await Task.Run(() => ServerAddons.AddFiles(Server, paths));
        if (dropped.Added.Count > 0)
            App.State.Toast(L.AddonsAdded + Ui.List(dropped.Added) + ".", L.Copied, null);
        if (dropped.LeftOut.Count > 0)
        {
            // One left-out file gets a single-line toast; several get a header with one line per
            // file.
            App.State.Toast(dropped.LeftOut.Count != 1
                    ? L.AddonsLeftOut + string.Concat(dropped.LeftOut.Select(left => $"\n{left.Item1}: {left.Item2}."))
                    : $"{L.AddonLeftOut}{dropped.LeftOut[0].Item1}: {dropped.LeftOut[0].Item2}.",
                L.BackupWarnTitle, null);
        }
        if (dropped.Added.Count == 0) return;

        // On the add-ons tab the list refreshes in place. Elsewhere the view switches there,
        // flushing any edit first.
        if (Key == L.TabAddons)
        {
            RefreshAddons?.Invoke();
        }
        else
        {
            FlushEdit();
            Key = L.TabAddons;
            UpdateTabs();
            Show(Key);
        }
    }

    private async Task ImportFilesAsync(List<string> paths)
    {
        FlushEdit();
        // The target is resolved once, before the copy, so changing folders meanwhile does not
        // redirect it.
        string target = Path.GetFullPath(Path.Combine(Root, FolderPath));
        string where = FolderPath.Length == 0 ? L.ServerFilesRootName : FolderPath.Replace(Path.DirectorySeparatorChar, '/');
        List<string> copied = [];
        List<string> skipped = [];
        await Task.Run(() =>
        {
            foreach (string source in paths)
            {
                // The trailing separator is trimmed so GetFileName yields the folder's name
                // instead of an empty string.
                string full = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
                string name = Path.GetFileName(full);
                string destination = Path.Combine(target, name);
                try
                {
                    // A file dropped onto its own location is skipped and counted neither as
                    // copied nor as skipped.
                    if (string.Equals(full, destination, StringComparison.OrdinalIgnoreCase)) continue;
                    if (Directory.Exists(full))
                    {
                        // A folder is never copied into itself.
                        if ((target + Path.DirectorySeparatorChar).StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            continue;
                        CopyFolder(full, destination);
                    }
                    else
                    {
                        // An existing file of the same name is overwritten.
                        File.Copy(full, destination, true);
                    }
                    copied.Add(name);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Each failing item is reported by name without stopping the rest.
                    skipped.Add(name);
                }
            }
        });

        if (copied.Count > 0)
        {
            App.State.Toast($"{L.ServerFilesCopied}{(copied.Count == 1 ? copied[0] : Ui.Plural(copied.Count, L.ServerFilesItem, L.ServerFilesItems))}{L.ServerFilesCopiedInto}{where}.",
                L.Copied, null);
        }
        if (skipped.Count > 0)
            App.State.Toast(L.ServerFilesSkipped + Ui.List(skipped) + L.ServerFilesSkippedEnd, L.BackupWarnTitle, null);
        // Rebuilding the files tab relists the folder to show the copied items.
        if (Key == L.TabFiles) Show(L.TabFiles);
    }

    private static void CopyFolder(string source, string target)
    {
        // Recurses depth first, creating each folder and overwriting files that already exist at
        // the target.
        Directory.CreateDirectory(target);
        foreach (string file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
        foreach (string directory in Directory.EnumerateDirectories(source))
            CopyFolder(directory, Path.Combine(target, Path.GetFileName(directory)));
    }

    /// <summary>
    /// Only files count, and only those ending in one of the two add-on suffixes.
    /// </summary>
    private static bool IsAddonFile(FileSystemInfo info) =>
        info is FileInfo
        && (info.Name.EndsWith(L.AddonFileSuffix, StringComparison.OrdinalIgnoreCase)
            || info.Name.EndsWith(L.AddonFileSuffix2, StringComparison.OrdinalIgnoreCase));

    private Control AddonRow(ServerAddon addon, Action onChanged, Action onDone)
    {
        TextBlock title = Ui.T(addon.Title);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        StackPanel text = Ui.Col(1,
            title,
            ActionExtensions.Apply(Ui.T(addon.Version != null ? addon.Version + " · " + addon.FileName : addon.FileName, "Caption", "Small"),
                line => line.TextTrimming = TextTrimming.CharacterEllipsis));
        text.VerticalAlignment = VerticalAlignment.Center;
        // onChanged rebuilds the list only on success, while onDone refreshes the restart hint
        // even after a failure.
        Switch toggle = Ui.Toggle(addon.Enabled, enabled =>
        {
            try
            {
                ServerAddons.SetEnabled(addon, enabled);
                onChanged();
            }
            catch (IOException)
            {
                App.State.Toast(L.AddonToggleFailed, L.BackupWarnTitle, null);
            }
            onDone();
        });
        Button remove = Ui.IconBtn("Delete", L.ServerAddonRemove, () =>
        {
            try
            {
                ServerAddons.Remove(addon);
                onChanged();
            }
            catch (IOException)
            {
                App.State.Toast(L.AddonRemoveFailed, L.BackupWarnTitle, null);
            }
            onDone();
        }, "Small");
        Grid row = Ui.Cols("Auto,*,Auto,Auto", WebImages.Box(addon.IconUrl, 34, 8, "Download"), text, toggle, remove);
        row.ColumnSpacing = 12;
        toggle.VerticalAlignment = remove.VerticalAlignment = VerticalAlignment.Center;
        return Ui.Classes(new Border { Child = row, Padding = new(10) }, "Box");
    }

    private Control HitRow(SearchHit hit, Action onInstalled)
    {
        TextBlock title = Ui.T(hit.Title);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        TextBlock description = Ui.T(hit.Description.ReplaceLineEndings(" "), "Muted", "Small");
        description.TextTrimming = TextTrimming.CharacterEllipsis;
        description.MaxLines = 1;
        TextBlock meta = Ui.T(L.AddonBy + hit.Author + " · " + Ui.Count(hit.Downloads) + L.AddonDownloads, "Caption", "Small");
        meta.VerticalAlignment = title.VerticalAlignment = VerticalAlignment.Center;
        title.FontWeight = FontWeight.SemiBold;
        StackPanel text = Ui.Col(2, Ui.Row(8, title, meta), description);
        text.VerticalAlignment = VerticalAlignment.Center;

        // Declared first so the click handler can disable and re-enable its own button.
        Button install = null!;
        install = Ui.BtnAsync(L.AddonInstall, "Download", async () =>
        {
            // Disabled while installing. It is re-enabled only on failure; after success the
            // result row stays disabled until the search results are rebuilt.
            install.IsEnabled = false;
            try
            {
                List<string> files = await Task.Run(() => ServerAddons.InstallAsync(Server, hit.ProjectId, CancellationToken.None));
                App.State.Toast(files.Count > 1
                        ? hit.Title + L.AddonInstalledWith + Ui.Plural(files.Count - 1, "File", L.TabFiles) + L.AddonInstalledWithEnd
                        : hit.Title + L.AddonInstalled,
                    L.Copied, null);
                onInstalled();
            }
            catch (Exception ex) when (ex is LauncherException or HttpRequestException)
            {
                install.IsEnabled = true;
                App.State.Toast(hit.Title + ": " + ex.Message, L.BackupWarnTitle, null);
            }
        }, "Small", "Accent");
        Grid row = Ui.Cols("Auto,*,Auto",
            WebImages.ProjectBox(hit.IconUrl, hit.ProjectId, hit.Title, 38, 8, "Download"),
            text,
            install);
        row.ColumnSpacing = 12;
        install.VerticalAlignment = VerticalAlignment.Center;
        return Ui.Classes(new Border { Child = row, Padding = new(10) }, "Box");
    }

    #endregion

    #region settings

    private Control BuildSettings()
    {
        ServerHost servers = App.State.Core.Servers;
        // Properties are read once per build. Every control edits this one copy and saves the
        // whole file on each change.
        ServerProperties properties = ServerProperties.Read(Root);
        long systemMb = InstanceView.SystemMemoryMb();
        // Half the system memory, rounded down to 512 MB and held within 1024 to 4096. 16,384 MB
        // gives 8,192 and clamps to 4,096; 5,000 MB gives 2,048; 3,000 MB gives 1,024.
        int suggestedMb = (int)Math.Clamp(systemMb / 2 / 512 * 512, 1024, 4096);

        void Save() => properties.Save(Root);

        Slider memorySlider = new()
        {
            Minimum = 1024,
            Maximum = Math.Max(suggestedMb, Server.MemoryMb),
            TickFrequency = 512,
            IsSnapToTickEnabled = true,
            Width = 200,
            Value = Server.MemoryMb,
        };
        TextBlock memoryLabel = Ui.T(ServersPage.FormatMemory(memorySlider.Value), "Muted");
        memoryLabel.Width = 48;
        memoryLabel.TextAlignment = TextAlignment.Right;
        memorySlider.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            memoryLabel.Text = ServersPage.FormatMemory(memorySlider.Value);
            // The server's memory is clamped by the record's own rule, then saved through the
            // host.
            Server.MemoryMb = HostedServer.ClampMemory((int)memorySlider.Value);
            servers.Save(Server);
        };

        TextBox motdBox = new()
        {
            Text = properties.Text(L.PropMotd, ""),
            Watermark = L.ServerMotd,
            Width = 260,
            MaxLength = 59,
        };
        motdBox.TextChanged += (_, _) =>
        {
            properties.Set(L.PropMotd, motdBox.Text ?? "");
            Save();
        };

        Control NumberSlider(string key, int fallback, int min, int max, string unit)
        {
            Slider slider = new()
            {
                Minimum = min,
                Maximum = max,
                TickFrequency = 1,
                IsSnapToTickEnabled = true,
                Width = 200,
                Value = Math.Clamp(properties.Int(key, fallback), min, max),
            };
            TextBlock label = Ui.T($"{(int)slider.Value}{unit}", "Muted");
            label.Width = 48;
            label.TextAlignment = TextAlignment.Right;
            slider.PropertyChanged += (_, e) =>
            {
                if (e.Property != RangeBase.ValueProperty) return;
                label.Text = $"{(int)slider.Value}{unit}";
                properties.Set(key, (int)slider.Value);
                Save();
            };
            return Ui.Row(10, slider, label);
        }

        Control Toggle(string key, bool fallback) =>
            Ui.Toggle(properties.Bool(key, fallback), value =>
            {
                properties.Set(key, value);
                Save();
            });

        Control Choice(string key, string fallback, params (string, string)[] options)
        {
            // The stored value is trimmed and lower-cased before matching option keys.
            string currentValue = properties.Text(key, fallback).Trim().ToLowerInvariant();
            ComboBox combo = new()
            {
                ItemsSource = options.Select(option => option.Item2).ToList(),
                Width = 180,
            };
            // An unknown value matches no option, and FindIndex's -1 becomes 0, so the first
            // option is shown without being written.
            combo.SelectedIndex = Math.Max(0, Array.FindIndex(options, option => option.Item1 == currentValue));
            combo.SelectionChanged += (_, _) =>
            {
                // A cleared selection writes nothing.
                if (combo.SelectedIndex < 0) return;
                properties.Set(key, options[combo.SelectedIndex].Item1);
                Save();
            };
            return combo;
        }

        // Decided once when the tab is built; starting or stopping the server does not add or
        // remove it until the tab is rebuilt.
        Control? restartHint = Runner.Running
            ? Ui.Card(ActionExtensions.Apply(Ui.Cols("*,Auto",
                ActionExtensions.Apply(Ui.P(L.ServerRestartToApply, "Muted", "Small"),
                    text => text.VerticalAlignment = VerticalAlignment.Center),
                Ui.BtnAsync(L.ServerRestart, "Refresh", Runner.RestartAsync, "Small")),
                row => row.ColumnSpacing = 10), 12, "Surface2")
            : null;

        StackPanel body = Ui.Col(16,
            restartHint,
            CardSection(L.SettingsGeneral,
                Ui.SettingRow(L.ServerMotd, L.ServerMotdHint, motdBox),
                Ui.SettingRow(L.ServerMaxPlayers, $"{L.ServerMaxPlayersHint}{15}.", NumberSlider(L.PropMaxPlayers, 15, 1, 15, "")),
                Ui.SettingRow(L.ServerResMemory, L.ServerMemoryHint + ServersPage.FormatMemory(systemMb) + L.ServerMemoryHintEnd,
                    Ui.Row(10, memorySlider, memoryLabel))),
            CardSection(L.SettingsWorld,
                Ui.SettingRow(L.ServerGameMode, null, Choice(L.PropGameMode, L.GameModeA,
                    (L.GameModeA, L.GameModeALabel),
                    (L.GameModeB, L.GameModeBLabel),
                    (L.GameModeC, L.GameModeCLabel),
                    (L.GameModeD, L.GameModeDLabel))),
                Ui.SettingRow(L.ServerDifficulty, null, Choice(L.PropDifficulty, L.DifficultyB,
                    (L.DifficultyA, L.DifficultyALabel),
                    (L.DifficultyB, L.DifficultyBLabel),
                    (L.DifficultyC, L.DifficultyCLabel),
                    (L.DifficultyD, L.DifficultyDLabel))),
                Ui.SettingRow(L.WorldOption1, L.WorldOption1Hint, Toggle(L.PropWorldOption1, false)),
                Ui.SettingRow(L.WorldOption2, L.WorldOption2Hint, Toggle(L.PropWorldOption2, true)),
                Ui.SettingRow(L.WorldOption3, L.WorldOption3Hint, Toggle(L.PropWorldOption3, false)),
                Ui.SettingRow(L.WorldOption4, null, Toggle(L.PropWorldOption4, true)),
                Ui.SettingRow(L.WorldOption5, null, Toggle(L.PropWorldOption5, false)),
                Ui.SettingRow(L.WorldRange, L.WorldRangeHint, NumberSlider(L.PropWorldRange, 0, 0, 32, ""))),
            CardSection(L.ServerResPlayers,
                Ui.SettingRow(L.PlayersOption, L.PlayersOptionHint, Toggle(L.PropPlayersOption, false))),
            CardSection(L.SettingsPerformance,
                Ui.SettingRow(L.ViewRange, L.ViewRangeHint, NumberSlider(L.PropViewRange, 8, 3, 16, "")),
                Ui.SettingRow(L.SimulationRange, L.SimulationRangeHint, NumberSlider(L.PropSimulationRange, 6, 3, 12, ""))));
        return new ScrollViewer
        {
            Content = Ui.Margin(body, 0, 0, 0, 12),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
    }

    /// <summary>
    /// Puts a heading above the given rows inside one card; null rows from callers are not
    /// filtered.
    /// </summary>
    internal static Control CardSection(string title, params Control[] rows)
    {
        StackPanel panel = Ui.Col(8, Ui.Margin(Ui.T(title, "Heading"), 0, 0, 0, 4));
        foreach (Control row in rows) panel.Children.Add(row);
        return Ui.Card(panel, 16, "Surface2");
    }

    #endregion
}
