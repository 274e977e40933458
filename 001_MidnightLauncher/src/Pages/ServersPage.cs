/*
 * Shows the servers the user hosts as a page of cards, and swaps in a single server's view when
 * one is opened. The menu merges two sources. One is the locally installed servers from
 * State.Core.Servers. The other is the list of names the hosting service has reserved, fetched by
 * RefreshSharedAsync into the shared field. List, runner and service events from the constructor's
 * subscriptions all come back to the UI thread and rebuild the menu through ShowMenu, but only
 * while the page is visible and no server view is open. HostAsync runs the new-server sheet, which
 * reserves a name, creates and seeds the server, opens its view and starts its install.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Midnight.Launcher;
using Midnight.Launcher.Hosting;
using Midnight.Launcher.Services;
using Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MidnightLauncher.Pages;

/// <summary>
///   Every server you host from here, as cards.  Open one to run it, or host another.
/// </summary>
public sealed class ServersPage : Page, IArgumentPage
{
    /// <summary>
    /// Single slot whose content is either the menu grid built by ShowMenu or the open ServerView.
    /// </summary>
    private readonly ContentControl viewHost = new();
    /// <summary>
    /// Set while a delayed rebuild from QueueRefresh is pending, so a burst of runner events
    /// schedules only one.
    /// </summary>
    private bool refreshQueued;

    /// <summary>The open server, or null while the list is showing.</summary>
    private ServerView? view;

    public ServersPage()
    {
        // The page's content never changes; only viewHost's content is swapped between menu and
        // server view.
        Content = viewHost;

        var host = State.Core.Servers;
        host.ListChanged += OnListChanged;
        host.RunnerChanged += OnRunnerChanged;
        State.ServicesChanged += OnServicesChanged;
    }

    public override string FooterHint => StringTable.aka();

    /// <summary>
    /// Dropping the open view makes the next Shown call build the menu instead of restoring that
    /// server.
    /// </summary>
    public override void Fresh() => view = null;

    public void Open(object? argument)
    {
        // Arguments of any other type are ignored and the page keeps whatever it was showing.
        if (argument is HostedServer server) OpenView(server);
    }

    public override void Shown()
    {
        // A server view kept from an earlier visit is reattached and told it is shown again,
        // without rebuilding the menu or querying the service.
        if (view is not null)
        {
            viewHost.Content = view;
            view.Shown();
            return;
        }

        // The menu is drawn at once from local data and cached shared names, then redrawn when the
        // service answers.
        ShowMenu();
        _ = RefreshSharedAsync();
    }

    public override void Hidden() => view?.Hidden();

    private void OpenView(HostedServer server)
    {
        // The previous view is notified before it is replaced so it can release whatever Shown set
        // up.
        view?.Hidden();

        view = new ServerView(server, BackToMenu);

        // While hidden, the view is only stored; Shown attaches it later when the page appears.
        if (IsVisible)
        {
            viewHost.Content = view;
            view.Shown();
        }
    }

    /// <summary>
    ///   The servers the hosting service has reserved for you, and whether each is in use.
    /// </summary>
    private List<(string Name, bool InUse)>? shared;

    /// <summary>The last error from the hosting service, if any.</summary>
    private string? sharedError;

    /// <summary>
    /// Fetches the reserved names and address parts from the hosting service, stores them in
    /// shared, and redraws the menu if it is showing. When signed out, both cached values are
    /// cleared without a request.
    /// </summary>
    private async Task RefreshSharedAsync()
    {
        var client = State.Services;

        if (client?.Token is null)
        {
            shared = null;
            sharedError = null;
            return;
        }
        try
        {
            var info = await client.HostServersAsync();

            // Prefix and Suffix are only replaced when the reply carries a non-empty suffix.
            // Otherwise a non-empty problem text from the reply is stored as the Suffix and the
            // Prefix is left alone.
            var suffix = info[StringTable.aSP()]?.GetValue<string>();

            if (suffix is { Length: > 0 })
            {
                State.Core.Servers.Prefix = info[StringTable.aSp()]?.GetValue<string>() ?? StringTable.O();
                State.Core.Servers.Suffix = suffix;
            }
            else
            {
                var problem = info[StringTable.aSQ()]?.GetValue<string>();

                if (problem is { Length: > 0 })
                    State.Core.Servers.Suffix = problem;
            }

            // Each array entry must have a name, or the null-forgiving access throws. A missing
            // in-use flag counts as false.
            shared = [.. info[StringTable.Et()]!.AsArray().Select(n => (Name: n![StringTable.aN()]!.GetValue<string>(),
                                                                       InUse: n[StringTable.VQ()]?.GetValue<bool>() ?? false))];

            sharedError = null;
        }
        catch (ServicesException ex)
        {
            // Only ServicesException is caught here, and it leaves the previous shared list in
            // place.
            sharedError = ex.Message;
        }

        // The redraw is skipped if a server view was opened while the request was in flight.
        if (IsVisible && view is null) ShowMenu();
    }

    private static bool SignedIn => State.Services?.Token is not null;

    private void ShowMenu()
    {
        var servers = State.Core.Servers;
        var hosted  = servers.List();

        // Reserved names that already have a local server are shown only once, as that server's
        // card.
        var uninstalled = (shared ?? []).Where(n => servers.Get(n.Name) is null).ToList();

        // The larger of the two counts is used because a server can be both reserved and
        // installed. For example, 1 local and 2 reserved gives 2, which disables the host button.
        var used = Math.Max(hosted.Count, shared?.Count ?? 0);

        var host = Ui.Ui.BtnAsync(StringTable.akB(), StringTable.Cv(), HostAsync, StringTable.bF());
        // Hosting needs a signed-in user and fewer than 2 servers. The tooltip explains whichever
        // condition fails.
        host.IsEnabled = SignedIn && used < 2;

        if (!SignedIn)
            Ui.Ui.Tip(host, StringTable.akb());
        else if (used >= 2)
            Ui.Ui.Tip(host, $"{StringTable.akC()}{2}{StringTable.akc()}");

        var title = Ui.Ui.Text(StringTable.akD(), StringTable.Ba());
        title.VerticalAlignment = VerticalAlignment.Center;

        // The host button is left out of the header entirely when signed out.
        var header = Ui.Ui.Cols(StringTable.Br(), title, SignedIn ? host : null);
        header.ColumnSpacing = 10;
        header.MinHeight     = 34;

        var cards = new List<Control>();
        foreach (var server in hosted)
            cards.Add(ServerCard(server));
        foreach (var (name, _) in uninstalled)
            cards.Add(HostCard(name));

        Control body;
        // With no cards, a state panel is shown instead. Signed out, it has no button. Signed in,
        // it offers the same host action as the header.
        if (hosted.Count == 0 && uninstalled.Count == 0)
        {
            Control empty;
            if (!SignedIn)
            {
                empty = Ui.Ui.State(StringTable.en(), StringTable.akd(), StringTable.akE(), null, false);
            }
            else
            {
                empty = Ui.Ui.State(StringTable.en(), StringTable.ake(),
                    $"{StringTable.akF()}{servers.AddressOf(StringTable.akf())}{StringTable.akG()}{15}{StringTable.akg()}",
                    Ui.Ui.BtnAsync(StringTable.akB(), StringTable.Cv(), HostAsync, StringTable.bF()), false);
            }
            body = Ui.Ui.StateCard(empty);
        }
        else
        {
            body = new ScrollViewer
            {
                Content                     = Ui.Ui.Margin<Control>(CardGrid(cards), 0, 0, 0, 12),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
        }

        // The header sits in row 0 by default and the body is put in row 1 of the grid.
        var grid = new Grid { RowDefinitions = RowDefinitions.Parse(StringTable.BH()), RowSpacing = 20 };
        Grid.SetRow(body, 1);
        grid.Children.Add(header);
        grid.Children.Add(body);

        viewHost.Content = grid;
    }

    /// <summary>Lays the cards out in one to three columns, by the width available.</summary>
    private static Control CardGrid(IReadOnlyList<Control> cards)
    {
        // Starts at 2 columns until the first size change sets the real count.
        var grid = new UniformGrid
        {
            Columns           = 2,
            ColumnSpacing     = 12,
            RowSpacing        = 12,
            VerticalAlignment = VerticalAlignment.Top,
        };

        foreach (var card in cards)
            grid.Children.Add(card);

        grid.SizeChanged += (_, e) =>
        {
            // Columns are floor((width + 12) / 432) clamped to 1..3. A width of 900 gives
            // floor(912 / 432) = 2. A width of 400 gives 0, clamped to 1. A width of 1400 gives 3.
            var columns = (int)Math.Clamp(Math.Floor((e.NewSize.Width + 12) / 432), 1, 3);
            // Setting Columns only when it differs avoids relayout on every resize.
            if (grid.Columns != columns)
                grid.Columns = columns;
        };

        return grid;
    }

    /// <summary>
    /// Maps a runner's state to display text and a style kind. The kind is the key shared by Pill
    /// and DotColor, and an empty kind means no style. Starting, Installing and Stopping share one
    /// kind.
    /// </summary>
    public static (string Text, string Kind) StateOf(ServerRunner runner)
    {
        switch (runner.State)
        {
            case ServerState.Installing:
                return (StringTable.eC(), StringTable.e());
            case ServerState.Starting:
                return (StringTable.Nk(), StringTable.e());
            case ServerState.Stopping:
                return (StringTable.Ru(), StringTable.e());
            case ServerState.Running:
                // A running server is shown differently depending on whether its tunnel exists and
                // reports connected.
                return runner.Tunnel is { Connected: true }
                    ? (StringTable.wp(), StringTable.aQ())
                    : (StringTable.dO(), StringTable.bF());
            default:
                // Any other state counts as stopped, marked with the error kind when the runner
                // holds a problem message.
                return runner.Problem is not null
                    ? (StringTable.akH(), StringTable.Bl())
                    : (StringTable.nE(), StringTable.O());
        }
    }

    /// <summary>
    /// An empty kind is passed as null, so the tag gets no extra style.
    /// </summary>
    public static Border Pill(string text, string kind) => Ui.Ui.Tag(text, kind.Length > 0 ? kind : null);

    /// <summary>
    /// Turns a kind from StateOf into a colour for the status dot. Any kind not matched here,
    /// including the empty one, gets the fallback colour.
    /// </summary>
    public static string DotColor(string kind)
    {
        if (kind == StringTable.aQ()) return StringTable.ll();
        if (kind == StringTable.e())  return StringTable.hi();
        if (kind == StringTable.Bl()) return StringTable.dW();
        if (kind == StringTable.bF()) return StringTable.h();
        return StringTable.BW();
    }

    /// <summary>
    /// Builds a dot plus status text. When more is given it is appended after a separator, as
    /// ServerCard does with players or software and version.
    /// </summary>
    public static Control StatusLine(ServerRunner runner, string? more = null)
    {
        var (text, kind) = StateOf(runner);

        var row = Ui.Ui.Row(6,
            Ui.Ui.Dot(DotColor(kind), 7),
            Ui.Ui.Text(more != null ? text + StringTable.CT() + more : text, StringTable.K(), StringTable.F()));

        foreach (var child in row.Children)
            child.VerticalAlignment = VerticalAlignment.Center;

        return row;
    }

    /// <summary>
    /// Builds a square themed icon tile. Its glyph is 44% of size, rounded, so a 48 tile gets a 21
    /// glyph.
    /// </summary>
    public static Control ServerIcon(double size)
    {
        var icon = new Border
        {
            Width             = size,
            Height            = size,
            Child             = Ui.Icons.Themed(StringTable.en(), StringTable.fx(), Math.Round(size * 0.44), 2),
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Binding to resource observables rather than reading values once lets the tile follow
        // theme changes. Tiles of 48 or more use a different corner-radius resource.
        icon.Bind(Border.CornerRadiusProperty, icon.GetResourceObservable(size >= 48 ? StringTable.IZ() : StringTable.Gh()));
        icon.Bind(Border.BackgroundProperty, icon.GetResourceObservable(StringTable.Ge()));

        return icon;
    }

    /// <summary>
    /// Stacks a trimmed heading above the given lines at 5 spacing, centred vertically within the
    /// card row.
    /// </summary>
    private static Control CardSection(string title, params Control[] lines)
    {
        var heading = new TextBlock
        {
            Text         = title,
            FontSize     = 14,
            FontWeight   = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        var column = Ui.Ui.Col(5, heading);
        foreach (var line in lines)
            column.Children.Add(line);

        column.VerticalAlignment = VerticalAlignment.Center;
        return column;
    }

    private static TextBlock AddressLine(string address)
    {
        var text = Ui.Ui.Text(address, StringTable.E(), StringTable.F());
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        return text;
    }

    /// <summary>A card for a server installed on this computer.</summary>
    private Control ServerCard(HostedServer server)
    {
        var runner = State.Core.Servers.RunnerOf(server);

        // A running server shows its player count against 15. A stopped one shows software title
        // and game version.
        var detail = runner.Running
            ? $"{runner.Players.Count}{StringTable.Ht()}{15}{StringTable.ih()}"
            : ServerSoftware.Title(server.Kind) + StringTable.S() + server.GameVersion;

        var info = CardSection(server.Name, StatusLine(runner, detail), AddressLine(State.Core.Servers.AddressOf(server.Name)));

        Control action;
        switch (runner.State)
        {
            case ServerState.Installing:
                var step = runner.Install;
                // An install with no known fraction shows an indeterminate bar. Otherwise the
                // value runs from 0 to 1.
                action = new ProgressBar
                {
                    Width           = 96,
                    Minimum         = 0,
                    Maximum         = 1,
                    Value           = step?.Fraction ?? 0,
                    IsIndeterminate = step?.Fraction is null,
                };
                break;
            case ServerState.Starting:
            case ServerState.Running:
                // Stop is offered while starting too, so a start can be cancelled. Null is passed
                // through as StopAsync's argument.
                action = Ui.Ui.BtnAsync(StringTable.RU(), StringTable.Ja(), () => runner.StopAsync(null), StringTable.F());
                break;
            case ServerState.Stopping:
                // A stopping server gets a disabled button showing the stopping text, so the row
                // keeps its layout but nothing can be pressed.
                action = AccountSwitching.ActionExtensions.Apply(
                    Ui.Ui.Btn(StringTable.Ru(), StringTable.Ja(), null, StringTable.F()),
                    b => b.IsEnabled = false);
                break;
            default:
                action = Ui.Ui.BtnAsync(StringTable.RV(), StringTable.Fj(), () => StartAsync(runner), StringTable.F(), StringTable.ge());
                break;
        }

        action.VerticalAlignment = VerticalAlignment.Center;

        var row = Ui.Ui.Cols(StringTable.Bi(), ServerIcon(48), info, action);
        row.ColumnSpacing = 14;

        var card = Ui.Ui.Card(row, 16, StringTable.BG());
        card.MinHeight = 84;
        card.Cursor    = new Cursor(StandardCursorType.Hand);

        // Only a left-button release opens the server. A release on or inside any Button, such as
        // the card's action, is excluded so that pressing Start or Stop does not also open the
        // view.
        card.PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Left) return;

            if ((e.Source as Visual)?.FindAncestorOfType<Button>(true) is null)
                OpenView(server);
        };

        return card;
    }

    /// <summary>A card for a server reserved at the hosting service but not installed here.</summary>
    private Control HostCard(string name)
    {
        var status = Ui.Ui.Row(6,
            Ui.Ui.Dot(StringTable.BW(), 7),
            Ui.Ui.Text(StringTable.akh(), StringTable.K(), StringTable.F()));

        foreach (var child in status.Children)
            child.VerticalAlignment = VerticalAlignment.Center;

        var info = CardSection(name, status, AddressLine(State.Core.Servers.AddressOf(name)));

        var install = Ui.Ui.BtnAsync(StringTable.akI(), StringTable.EQ(), () => HostAsync(name), StringTable.F(), StringTable.ge());
        // Deleting asks for confirmation first. It then removes the reservation at the service and
        // refetches the shared list, which redraws the menu without this card.
        var delete  = Ui.Ui.IconBtnAsync(StringTable.Er(), StringTable.aki(), async () =>
        {
            var sure = await Overlay.Confirm(StringTable.aki(),
                $"{StringTable.GetString4681()}{name}{StringTable.GetString4682()}{name}{StringTable.GetString4683()}",
                StringTable.GetString4684(), true);

            if (!sure) return;

            await State.Services!.HostDeleteAsync(name);
            await RefreshSharedAsync();
        }, StringTable.F(), StringTable.bD());

        install.VerticalAlignment = delete.VerticalAlignment = VerticalAlignment.Center;

        var row = Ui.Ui.Cols(StringTable.I(), ServerIcon(48), info, delete, install);
        row.ColumnSpacing = 14;
        // The negative right margin pulls the icon button toward the install button.
        delete.Margin = new Thickness(0, 0, -6, 0);

        var card = Ui.Ui.Card(row, 16, StringTable.BG());
        card.MinHeight = 84;
        return card;
    }

    /// <summary>Starts a server, first offering to stop a copy of it left running from before.</summary>
    public static async Task StartAsync(ServerRunner runner)
    {
        var servers  = App.State.Core.Servers;
        var leftover = servers.Leftover(runner.Server);

        // A leftover process from an earlier run is stopped only if the user agrees. Declining
        // cancels the start altogether.
        if (leftover is not null)
        {
            var stop = await Ui.Overlay.Current.Confirm(StringTable.aSq(), runner.Server.Name + StringTable.aSR(), StringTable.aSr(), true);

            if (!stop) return;

            try
            {
                // Kill(true) ends the whole process tree. The wait is capped at 10 seconds, and
                // WaitAsync throws TimeoutException past that, which the catch below absorbs.
                leftover.Kill(true);
                await leftover.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
            }
            catch (Exception)
            {
                // The old process may already be gone; start ours regardless.
            }
        }

        await runner.StartAsync();

        // A problem is toasted only when the start left the server not running, so a warning on a
        // successful start stays silent.
        if (runner.Problem is not null && !runner.Running)
            App.State.Toast(runner.Problem, StringTable.Bl(), null);
    }

    private Task HostAsync() => HostAsync(null);

    /// <summary>
    ///   The New server sheet.  <paramref name="kept"/> is a name already reserved at the service, which
    ///   is then installed here instead of reserving a new one.
    /// </summary>
    private async Task HostAsync(string? kept)
    {
        var core     = State.Core;
        var services = State.Services;

        if (services?.Token is null)
        {
            Overlay.Message(StringTable.akB(), StringTable.akb());
            return;
        }

        // Placeholder until Overlay.Sheet supplies its closing action through the callback. Create
        // and Cancel call onDone, so they only close the sheet after that assignment.
        Action<string?> onDone = _ => { };
        var kind               = ServerKind.Vanilla;
        string? selectedVersion = null;
        // A kept name was already reserved, so it counts as valid without a check, and the name
        // box is disabled.
        var nameValid          = kept != null;
        var versionCache       = new Dictionary<ServerKind, List<string>>();
        // Incremented by each validation so older, slower checks can tell they are stale and drop
        // their results.
        var nameCheckId        = 0;

        var nameBox = new TextBox
        {
            Text      = kept ?? StringTable.O(),
            MaxLength = 20,
            Watermark = StringTable.Cx(),
            IsEnabled = kept is null,
        };

        var addressLabel = Ui.Ui.Text(StringTable.O(), StringTable.K(), StringTable.F());
        var nameStatus   = Ui.Ui.Text(StringTable.O(), StringTable.E(), StringTable.F());
        var kindPanel    = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
        var kindChips    = new List<Button>();
        var kindAbout    = Ui.Ui.Text(StringTable.O(), StringTable.E(), StringTable.F());

        var versionBox = new ComboBox
        {
            PlaceholderText     = StringTable.aSL(),
            MaxDropDownHeight   = 260,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsEnabled           = false,
        };

        var ram   = InstanceView.SystemMemoryMb();
        // Half of system memory, rounded down to a multiple of 512 and clamped to 1024..4096. For
        // example, 6000 MB gives 3000 → 2560. 16384 gives 8192 → 4096. 3000 gives 1500 → 1024,
        // leaving the slider with no range.
        var limit = (int)Math.Clamp(ram / 2 / 512 * 512, 1024L, 4096L);

        var memorySlider = new Slider
        {
            Minimum             = 1024,
            Maximum             = limit,
            TickFrequency       = 512,
            IsSnapToTickEnabled = true,
            Width               = 200,
            Value               = Math.Min(2048, limit),
        };

        var memoryLabel = Ui.Ui.Text(FormatMemory(memorySlider.Value), StringTable.K());
        memoryLabel.Width         = 48;
        memoryLabel.TextAlignment = TextAlignment.Right;

        memorySlider.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty)
                memoryLabel.Text = FormatMemory(memorySlider.Value);
        };

        var eulaCheck = new CheckBox { Content = StringTable.aSl() };
        var eulaLink  = Ui.Ui.Btn(StringTable.aSM(), StringTable.jE(), () => Files.Open(StringTable.aSk()), StringTable.F(), StringTable.g());

        // The sheet's reply is this fixed marker for Create and null for Cancel. The code after
        // the await checks for the marker.
        var createButton = Ui.Ui.Btn(StringTable.aSm(), StringTable.H(), () => onDone(StringTable.aCl()), StringTable.bF());

        nameBox.TextChanged += (_, _) =>
        {
            var text = nameBox.Text ?? StringTable.O();
            // Lowercases, turns spaces into hyphens and drops every other character outside a-z,
            // 0-9 and '-'. For example, "My Server!" becomes "my-server".
            var slug = new string(text.ToLowerInvariant().Replace(' ', '-')
                                      .Where(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-')
                                      .ToArray());

            // Writing the cleaned text raises TextChanged again, so address update and validation
            // run on that second pass with the clean text. The caret is clamped because the text
            // may have shrunk.
            if (slug != text)
            {
                var caret = Math.Min(slug.Length, nameBox.CaretIndex);
                nameBox.Text       = slug;
                nameBox.CaretIndex = caret;
                return;
            }

            UpdateAddress();
            _ = ValidateNameAsync();
        };
        versionBox.SelectionChanged += (_, _) =>
        {
            selectedVersion = versionBox.SelectedItem as string;
            UpdateCreateButton();
        };
        eulaCheck.IsCheckedChanged += (_, _) => UpdateCreateButton();

        // Initial state: chips drawn for Vanilla, the address preview filled, and Vanilla's
        // versions loading in the background.
        RebuildKinds();
        UpdateAddress();
        _ = LoadVersions(kind);

        if (kept != null)
            nameStatus.Text = StringTable.aSN();

        var cancel = Ui.Ui.Btn(StringTable.pM(), null, () => onDone(null));

        var addressRow = Ui.Ui.Cols(StringTable.Br(), addressLabel, nameStatus);
        addressRow.ColumnSpacing  = 10;
        addressLabel.TextTrimming = TextTrimming.CharacterEllipsis;

        var memoryRow = Ui.Ui.Cols(StringTable.Br(), memorySlider, memoryLabel);
        memoryRow.ColumnSpacing       = 10;
        // NaN clears the fixed 200 width so the slider stretches in its column.
        memorySlider.Width            = double.NaN;
        memoryLabel.VerticalAlignment = VerticalAlignment.Center;

        var eulaRow = Ui.Ui.Row(4, eulaCheck, eulaLink);
        foreach (var child in eulaRow.Children)
            child.VerticalAlignment = VerticalAlignment.Center;

        var body = Ui.Ui.Col(16,
            Ui.Ui.Text($"{StringTable.aSn()}{15}{StringTable.akg()}", StringTable.K()),
            Ui.Ui.Col(6, Ui.Ui.Text(StringTable.Cx(), StringTable.K(), StringTable.F()), nameBox, addressRow),
            Ui.Ui.Col(6, Ui.Ui.Text(StringTable.rP(), StringTable.K(), StringTable.F()), kindPanel, kindAbout),
            Ui.Ui.Col(6, Ui.Ui.Text(StringTable.nI(), StringTable.K(), StringTable.F()), versionBox),
            Ui.Ui.Col(6, Ui.Ui.Text(StringTable.Qs(), StringTable.K(), StringTable.F()), memoryRow,
                      Ui.Ui.Text(StringTable.Rg() + FormatMemory(ram) + StringTable.fj(), StringTable.E(), StringTable.F())),
            eulaRow);
        body.Tag = 520d;

        UpdateCreateButton();

        // Focus is posted so it runs after the sheet's controls are in the visual tree.
        if (kept == null)
            Dispatcher.UIThread.Post(() => nameBox.Focus());

        var title = Ui.Ui.Text(kept != null ? StringTable.aSO() + kept : StringTable.akB(), StringTable.dU());
        title.VerticalAlignment = VerticalAlignment.Center;
        title.MinHeight         = 30;

        var actions = Ui.Ui.Row(8, cancel, createButton);
        actions.HorizontalAlignment = HorizontalAlignment.Right;

        var reply = await Overlay.Sheet(title, body, actions, 520, set => onDone = set);

        // Cancel, or a sheet closed with no version chosen, ends here with nothing created.
        if (reply != StringTable.aCl() || selectedVersion == null) return;

        var name = nameBox.Text ?? StringTable.O();

        HostedServer server;
        try
        {
            // A fresh name is reserved at the service first. The service's returned name is used
            // if present, otherwise the typed one.
            if (kept == null)
            {
                var created = await services.HostCreateAsync(name);
                name = created[StringTable.aN()]?.GetValue<string>() ?? name;
            }

            // Creation is limited to these three exception types, which show a message. Other
            // exceptions propagate to the caller.
            server = core.Servers.Create(name, kind, selectedVersion, (int)memorySlider.Value, eulaCheck.IsChecked == true);
        }
        catch (Exception ex) when (ex is ServicesException or LauncherException or System.IO.IOException)
        {
            Overlay.Message(StringTable.akB(), ex.Message);
            return;
        }

        // After local creation: the operator list is seeded, the shared list refetched, and the
        // server opened before its install begins, so the view can show install progress.
        SeedOperators(server);
        _ = RefreshSharedAsync();
        OpenView(server);

        var runner = core.Servers.RunnerOf(server);
        // The install uses no cancellation token. A failure is toasted only if the runner recorded
        // a problem.
        if (await runner.InstallAsync(false, CancellationToken.None))
            App.State.Toast(server.Name + StringTable.aSo(), StringTable.aQ(), null);
        else if (runner.Problem is not null)
            App.State.Toast(runner.Problem, StringTable.Bl(), null);

        // Create needs all three: a name confirmed by the service (or kept), a chosen version, and
        // the checkbox ticked.
        void UpdateCreateButton() =>
            createButton.IsEnabled = nameValid && selectedVersion != null && eulaCheck.IsChecked == true;

        void UpdateAddress()
        {
            var text = nameBox.Text ?? StringTable.O();
            // An empty name previews the address with a fixed placeholder name instead.
            addressLabel.Text = core.Servers.AddressOf(text.Length > 0 ? text : StringTable.aN());
        }

        // Checks the name locally at once, then asks the service after a 350 ms pause. Typing
        // again within the pause raises nameCheckId, so the earlier call returns without
        // contacting the service.
        async Task ValidateNameAsync()
        {
            var id   = ++nameCheckId;
            var wanted = nameBox.Text ?? StringTable.O();

            // The button is disabled for the whole check, so Create cannot use a name that has not
            // been confirmed yet.
            nameValid = false;
            UpdateCreateButton();

            var problem = ServerHost.NameProblem(wanted);
            if (problem != null)
            {
                // An empty name clears the message without marking it as an error. Any other local
                // problem is shown in error style.
                nameStatus.Text = wanted.Length == 0 ? StringTable.O() : problem;
                nameStatus.Classes.Set(StringTable.Bl(), wanted.Length > 0);
                nameStatus.Classes.Set(StringTable.aQ(), false);
                return;
            }

            nameStatus.Text = StringTable.ahU();
            nameStatus.Classes.Set(StringTable.Bl(), false);
            nameStatus.Classes.Set(StringTable.aQ(), false);

            await Task.Delay(350);
            // Both this check and the one after the service call drop results for text that has
            // since changed.
            if (id != nameCheckId) return;

            try
            {
                var answer = await services.HostNameAsync(wanted);
                if (id != nameCheckId) return;

                // A missing availability flag counts as unavailable, and the service's reason is
                // shown, or a default text.
                nameValid = answer[StringTable.Xb()]?.GetValue<bool>() ?? false;
                nameStatus.Text = nameValid
                    ? StringTable.Xc()
                    : answer[StringTable.GetString4685()]?.GetValue<string>() ?? StringTable.GetString4686();
                nameStatus.Classes.Set(StringTable.Bl(), !nameValid);
                nameStatus.Classes.Set(StringTable.aQ(), nameValid);
            }
            catch (ServicesException ex)
            {
                // A stale failure is ignored. A current one shows in error style and leaves
                // nameValid false.
                if (id == nameCheckId)
                {
                    nameStatus.Text = ex.Message;
                    nameStatus.Classes.Set(StringTable.Bl(), true);
                }
            }

            UpdateCreateButton();
        }

        // Clears the version list and selection first, so Create is disabled while loading.
        // Results are cached per kind, so switching back to a kind reuses its list.
        async Task LoadVersions(ServerKind wanted)
        {
            versionBox.IsEnabled       = false;
            versionBox.ItemsSource     = null;
            versionBox.PlaceholderText = StringTable.aSL();
            selectedVersion = null;
            UpdateCreateButton();

            if (!versionCache.TryGetValue(wanted, out var versions))
            {
                try
                {
                    // Run on the thread pool. A failed fetch is not cached, so choosing the kind
                    // again retries.
                    versions = await Task.Run(() => ServerSoftware.GameVersionsAsync(wanted, core.Versions, CancellationToken.None));
                    versionCache[wanted] = versions;
                }
                catch (Exception ex) when (ex is LauncherException or HttpRequestException or JsonException)
                {
                    versionBox.PlaceholderText = StringTable.GetString4687();
                    return;
                }
            }

            // If the user picked another kind during the fetch, the result is cached but not
            // shown, so it cannot overwrite the newer kind's list.
            if (wanted != kind) return;

            versionBox.ItemsSource     = versions;
            versionBox.PlaceholderText = StringTable.aqq();
            versionBox.IsEnabled       = versions.Count > 0;
            // The first version is preselected. The SelectionChanged handler then sets
            // selectedVersion and re-evaluates Create.
            versionBox.SelectedIndex   = versions.Count > 0 ? 0 : -1;
        }

        // Redraws every chip so only the current kind appears selected. Clicking the selected chip
        // does nothing; clicking another switches kind and reloads versions.
        void RebuildKinds()
        {
            kindPanel.Children.Clear();
            kindChips.Clear();

            foreach (var each in ServerSoftware.All)
            {
                var chip = Ui.Ui.Chip(ServerSoftware.Title(each), each == kind, () =>
                {
                    if (each == kind) return;

                    kind = each;
                    RebuildKinds();
                    _ = LoadVersions(each);
                }, null);

                kindChips.Add(chip);
                kindPanel.Children.Add(chip);
            }

            kindAbout.Text = ServerSoftware.About(kind);
        }
    }

    /// <summary>
    ///   Makes the signed-in player an operator of a new server, unless it already has an operator list.
    /// </summary>
    private static void SeedOperators(HostedServer server)
    {
        var account = App.State.Account;
        // Nothing is written without an account or when its Uuid does not parse as a Guid.
        if (account is null || !Guid.TryParse(account.Uuid, out var uuid)) return;

        var path = System.IO.Path.Combine(server.Folder, StringTable.akJ());
        // An existing file is never overwritten, so a server that already has operators keeps
        // them.
        if (System.IO.File.Exists(path)) return;

        // One entry holding the account's formatted id, its name, the number 4 and true, written
        // as indented JSON.
        var operators = new JsonArray
        {
            new JsonObject
            {
                [StringTable.aK()]   = uuid.ToString(StringTable.akj()),
                [StringTable.aN()]   = account.Name,
                [StringTable.FE()]   = 4,
                [StringTable.akK()]  = true,
            },
        };

        // The folder may not exist yet, since the install has not run, so it is created before
        // writing.
        System.IO.Directory.CreateDirectory(server.Folder);
        System.IO.File.WriteAllText(path, operators.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Values of 1024 MB or more are shown in the larger unit, so 2560 becomes 2.5 of it before
    /// formatting; smaller values keep MB.
    /// </summary>
    public static string FormatMemory(double mb) => mb >= 1024
        ? (mb / 1024).ToString(StringTable.fG()) + StringTable.lU()
        : mb.ToString(StringTable.FG()) + StringTable.lu();

    /// <summary>
    /// List events can arrive off the UI thread, so the rebuild is posted through AppState.
    /// </summary>
    private void OnListChanged() => AppState.Post(Refresh);

    /// <summary>Rebuilds the menu if it is the one showing.</summary>
    private void Refresh()
    {
        if (IsVisible && view is null)
            ShowMenu();
    }

    private void OnRunnerChanged(ServerRunner? _) => AppState.Post(QueueRefresh);

    /// <summary>Runner changes come in bursts, so the menu is rebuilt once, a moment later.</summary>
    private void QueueRefresh()
    {
        // Nothing is scheduled while hidden, while a server view is open, or when a rebuild is
        // already pending. Every event in the following 250 ms shares one rebuild.
        if (!IsVisible || view is not null || refreshQueued) return;

        refreshQueued = true;
        // The delay continuation runs on the thread pool, so the rebuild is posted back to the UI
        // thread.
        _ = Task.Delay(250).ContinueWith(_ => Dispatcher.UIThread.Post(RunQueuedRefresh));
    }

    private void RunQueuedRefresh()
    {
        // The flag is cleared before the visibility check, so a rebuild skipped here does not
        // block later ones.
        refreshQueued = false;
        if (IsVisible && view is null)
            ShowMenu();
    }

    private void OnServicesChanged()
    {
        // A hidden page does not refetch now. Shown fetches when the page next appears.
        if (IsVisible) _ = RefreshSharedAsync();
    }

    /// <summary>
    /// Passed to each ServerView as its back action. It closes the view and redraws the menu at
    /// once, then again when fresh shared data arrives.
    /// </summary>
    private void BackToMenu()
    {
        view?.Hidden();
        view = null;
        ShowMenu();
        _ = RefreshSharedAsync();
    }
}
