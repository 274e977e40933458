/*
 * Holds the home page's event-handler state and two dialogs. Each small nested class keeps what
 * one control's handlers need (the page, a server, an instance id or a button), and its methods
 * are wired as the handlers. LoadServersAsync gathers the servers saved across every instance,
 * lets the user add them or a typed address to the favorites, and rebuilds the home list when the
 * dialog closes. LoadStateAsync lists the news items in a dialog whose cards can close it and
 * reload the news.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Midnight.Launcher;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Net;
using Midnight.Launcher.Services;
using Resources;

namespace MidnightLauncher.Pages;

using MidnightLauncher.Ui;

public sealed partial class HomePage : Page
{
    private sealed partial class InstanceTileBinder
    {
        public HomePage Owner = null!;

        /// <summary>
        /// Subscribing on attach and unsubscribing on detach keeps the page's progress handler
        /// registered only while the tile is in the visual tree.
        /// </summary>
        internal void OnAttached(object sender, VisualTreeAttachmentEventArgs e)
        {
            Play.ProgressChanged += Owner.OnStatusChanged;
        }

        internal void OnDetached(object sender, VisualTreeAttachmentEventArgs e)
        {
            Play.ProgressChanged -= Owner.OnStatusChanged;
        }
    }

    private sealed class FlyoutContext
    {
        public Flyout FlyoutControl;
        public HomePage OwnerPage;
    }

    private sealed class InstanceSwitchHandler
    {
        public string InstanceId;
        public FlyoutContext Context;

        internal void OnInstanceSelected(object sender, RoutedEventArgs e)
        {
            // The flyout hides even when the chosen instance is already selected; the setting is
            // saved and the page re-shown only on a real change.
            Context.FlyoutControl.Hide();
            if (InstanceId == Context.OwnerPage.GetSelectedInstance().Id) return;
            State.Core.Settings.SelectedInstance = InstanceId;
            State.Core.SaveSettings();
            Context.OwnerPage.Shown();
        }
    }

    private sealed class OtherInstanceFilter
    {
        public string ExcludedId;

        internal bool IsNotExcluded(Instance instance) => instance.Id != ExcludedId;
    }

    private sealed class ServerPinger
    {
        public string Address;
        public HomePage OwnerPage;

        /// <summary>
        /// The ping is awaited here, but its result is applied through the UI dispatcher, where the
        /// shared status cache and the page's controls are touched.
        /// </summary>
        internal async Task StartPing()
        {
            var applier = new PingResultApplier { Pinger = this };
            applier.Status = await MinecraftServers.PingAsync(Address, CancellationToken.None);
            Dispatcher.UIThread.Post(applier.ApplyStatus);
        }
    }

    private sealed class PingResultApplier
    {
        public ServerStatus Status;
        public ServerPinger Pinger;

        internal void ApplyStatus()
        {
            // The address leaves the pending set and its status is cached with a UTC timestamp;
            // the list is rebuilt only while the page is visible.
            pendingPings.Remove(Pinger.Address);
            serverStatusCache[Pinger.Address] = (Status, DateTime.UtcNow);
            if (Pinger.OwnerPage.IsVisible) Pinger.OwnerPage.RebuildServers();
        }
    }

    private sealed class FavoriteServerHandlers
    {
        public FavoriteServer Server;
        public HomePage OwnerPage;
        public Button JoinButton;

        internal void JoinServer()
        {
            Play.JoinAsync(Server.Address, false);
        }

        internal void OnJoinClicked(object sender, RoutedEventArgs e)
        {
            OwnerPage.ShowFavoriteMenu(Server, JoinButton);
        }

        /// <summary>
        /// The join button is shown and hidden by opacity, not IsVisible, so it keeps its place in
        /// the row's layout.
        /// </summary>
        internal void OnPointerEntered(object sender, PointerEventArgs e)
        {
            JoinButton.Opacity = 1;
        }

        internal void OnPointerExited(object sender, PointerEventArgs e)
        {
            JoinButton.Opacity = 0;
        }

        internal void OnContextRequested(object sender, ContextRequestedEventArgs e)
        {
            // Marking the request handled keeps any other context menu from opening, so only the
            // favorite menu shows.
            e.Handled = true;
            OwnerPage.ShowFavoriteMenu(Server, JoinButton);
        }
    }

    private sealed class FavoriteMenuHandlers
    {
        public HomePage OwnerPage;
        public FavoriteServer Server;

        internal void OnServerSelected(object sender, RoutedEventArgs e)
        {
            Play.JoinAsync(Server.Address, false);
        }

        internal async void OnCopyAddressClicked(object sender, RoutedEventArgs e)
        {
            // With no top-level clipboard, the copy is skipped.
            var clipboard = TopLevel.GetTopLevel(OwnerPage)?.Clipboard;
            if (clipboard != null) await clipboard.SetTextAsync(Server.Address);
            State.Toast(StringTable.GetString4675(), StringTable.aQ(), null);
        }

        internal void OnRemoveClicked(object sender, RoutedEventArgs e)
        {
            // Removed, saved and rebuilt in that order, so the home list drops the server at once
            // and the change persists.
            State.Core.Settings.FavoriteServers.Remove(Server);
            State.Core.SaveSettings();
            OwnerPage.RebuildServers();
        }
    }

    private sealed class FavoriteJoinContext
    {
        public FavoriteServer Server;
        public HomePage OwnerPage;

        internal void JoinServer()
        {
            Play.JoinAsync(Server.Address, false);
        }
    }

    private sealed class FavoriteJoinButtonHandler
    {
        public Button JoinButton;
        public FavoriteJoinContext Context;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            Context.OwnerPage.ShowFavoriteMenu(Context.Server, JoinButton);
        }
    }

    private sealed class FavoriteActionContext
    {
        public TextBox SearchBox;
        public Action<string> SubmitHandler;
        public Action FocusAction;

        internal void OnAttached(object sender, VisualTreeAttachmentEventArgs e)
        {
            // The focus is posted rather than run at once, so it happens after attaching
            // completes; ??= creates the delegate once and reuses it on later attaches.
            Dispatcher.UIThread.Post(FocusAction ??= FocusAndSelect);
        }

        internal void FocusAndSelect()
        {
            SearchBox.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
            SearchBox.SelectAll();
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // Enter is marked handled and submits a fixed string, not the box's text.
                SubmitHandler?.Invoke(StringTable.aqf());
            }
        }

        internal void SetSubmitHandler(Action<string> handler)
        {
            SubmitHandler = handler;
        }
    }

    private sealed class PersonRowContext
    {
        public string Address;
        public Button DetailsButton;
        public Ellipse StatusRing;
        public Person Person;

        internal void JoinAddress()
        {
            Play.JoinAsync(Address, true);
        }

        internal void OnPointerEntered(object sender, PointerEventArgs e)
        {
            // DetailsButton is null for friends with no joinable server, so each hover handler
            // checks before showing or hiding it.
            if (DetailsButton != null) DetailsButton.IsVisible = true;
            StatusRing.Bind(Shape.StrokeProperty, StatusRing.GetResourceObservable(StringTable.Ge()));
        }

        internal void OnPointerExited(object sender, PointerEventArgs e)
        {
            if (DetailsButton != null) DetailsButton.IsVisible = false;
            StatusRing.Bind(Shape.StrokeProperty, StatusRing.GetResourceObservable(StringTable.GH()));
        }

        internal void OnClicked(object sender, RoutedEventArgs e)
        {
            // A click whose source lies inside the join button returns early, so joining a friend
            // doesn't also open their page.
            if (DetailsButton != null && e.Source is Visual source && IsDescendantOf(source, DetailsButton)) return;
            Main.Navigate(Nav.Friends, Person.Name);
        }
    }

    private sealed class CardContext
    {
        public string PostId;
        public Action OnPostClosed;

        internal void OnClicked(object sender, RoutedEventArgs e)
        {
            CommunityView.OpenPost(PostId, OnPostClosed);
        }
    }

    /// <summary>The news list dialog's callbacks: closing it, and reloading the news after a post changed.</summary>
    private sealed class RefreshClosure
    {
        public HomePage Owner = null!;
        public Action<string>? ResultCallback;
        public Action? RefreshCallback;

        internal void SetCallback(Action<string> close) => ResultCallback = close;

        /// <summary>A post opened from the list may have changed or gone, so the list closes and the news reload.</summary>
        internal void ReportEmpty()
        {
            ResultCallback?.Invoke(null!);
            Refresh();
        }

        /// <summary>
        /// The reload is started and not awaited; the discard drops its task.
        /// </summary>
        internal void Refresh() => _ = Owner.RefreshServersAsync();
    }

    private sealed class AvatarLookup
    {
        public string Address;

        /// <summary>
        /// Runs on the calling thread, which is why FetchPictureAsync wraps it in Task.Run; Address
        /// must be set first.
        /// </summary>
        internal Bitmap LoadIcon() => DecodePicture(Address);
    }

    private async Task LoadServersAsync()
    {
        // The settings list itself is used, so favorites added in this dialog are seen at once by
        // HasFavorite and by the home list after it closes.
        var favorites = State.Core.Settings.FavoriteServers;

        // Addresses are compared ignoring case, the same rule used to merge saved servers below.
        bool HasFavorite(string address) =>
            favorites.Any(x => string.Equals(x.Address, address, StringComparison.OrdinalIgnoreCase));

        void AddFavorite(string name, string address)
        {
            favorites.Add(new FavoriteServer { Name = name, Address = address });
            // Settings are saved after each addition, not once when the dialog closes.
            State.Core.SaveSettings();
        }

        // Saved servers from every instance are merged by address ignoring case, keeping the first
        // in instance order; two instances that list one address in different case give a single
        // row.
        var saved = State.Core.Instances.List()
            .SelectMany(instance => SavedServers.Read(instance.GameDir))
            .GroupBy(server => server.Address, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();

        var panel = Ui.Col(14);
        panel.Tag = 540d;
        // The saved-servers section is added only when some instance has a saved server; the
        // manual entry below always shows.
        if (saved.Count > 0)
        {
            var rows = Ui.Col(10);
            foreach (var server in saved)
            {
                var icon = CreateIconFrame(server.Icon, 32);
                var title = Ui.Text(server.Name);
                title.TextTrimming = TextTrimming.CharacterEllipsis;
                var info = Ui.Text(server.Address, StringTable.E(), StringTable.F());
                info.TextTrimming = TextTrimming.CharacterEllipsis;
                var labels = Ui.Col(1, title, info);
                labels.VerticalAlignment = VerticalAlignment.Center;

                var listed = HasFavorite(server.Address);
                // A server already in the favorites gets a disabled button with the added label
                // and icon.
                var add = Ui.Btn(listed ? StringTable.aqh() : StringTable.WU(), listed ? StringTable.H() : StringTable.Cv(), null, StringTable.F());
                add.IsEnabled = !listed;
                add.VerticalAlignment = VerticalAlignment.Center;
                add.Click += (_, _) =>
                {
                    // Checked again on click, since the same address may have been added through
                    // the manual entry after the row was built.
                    if (HasFavorite(server.Address)) return;
                    AddFavorite(server.Name, server.Address);
                    add.Content = Ui.IconLabel(6, Icons.Themed(StringTable.H(), StringTable.EJ(), 12, 2), Ui.Text(StringTable.aqh()));
                    add.IsEnabled = false;
                };

                var row = Ui.Cols(StringTable.Bi(), icon, labels, add);
                row.ColumnSpacing = 10;
                rows.Children.Add(row);
            }
            panel.Children.Add(Ui.Col(8,
                Ui.Text(StringTable.aqI(), StringTable.K()),
                new ScrollViewer { Content = rows, MaxHeight = 250 }));
        }

        var nameBox = new TextBox { Watermark = StringTable.Cx(), Width = 160, MaxLength = 40 };
        var addressBox = new TextBox { Watermark = StringTable.RY(), MaxLength = 260 };
        var error = Ui.Text(StringTable.O(), StringTable.Bl(), StringTable.F());
        error.IsVisible = false;
        var submit = Ui.Btn(StringTable.WU(), StringTable.Cv(), null, StringTable.F());
        submit.Click += (_, _) =>
        {
            // The address is trimmed; the name falls back to the address when left blank or all
            // spaces.
            var address = addressBox.Text?.Trim() ?? StringTable.O();
            var name = nameBox.Text?.Trim() is { Length: > 0 } typed ? typed : address;
            // The error line is shown before the checks, so either failure only has to set its
            // text; it is hidden again after a successful add.
            error.IsVisible = true;
            // The format is checked before duplicates, so a malformed address reports that error
            // even if it matches a favorite.
            if (!ServerAddress.IsValid(address)) { error.Text = StringTable.aqG(); return; }
            if (HasFavorite(address)) { error.Text = StringTable.aqg(); return; }
            AddFavorite(name, address);
            error.IsVisible = false;
            // Both boxes are cleared after a successful add, ready for the next entry.
            nameBox.Text = addressBox.Text = StringTable.O();
            State.Toast(name + StringTable.aqH(), StringTable.aQ(), null);
        };
        foreach (var control in new Control[] { nameBox, addressBox, submit }) control.VerticalAlignment = VerticalAlignment.Center;
        var entry = Ui.Cols(StringTable.Bi(), nameBox, addressBox, submit);
        entry.ColumnSpacing = 8;
        panel.Children.Add(Ui.Col(8,
            Ui.Text(StringTable.aqi(), StringTable.K()),
            entry,
            error));

        await Overlay.Current.Show(StringTable.ahS(), panel, new[] { (StringTable.gj(), StringTable.gS(), StringTable.bF()) });
        // The home list is rebuilt after the dialog closes so it shows any favorites added.
        RebuildServers();
    }

    private async Task LoadStateAsync()
    {
        var refresh = new RefreshClosure { Owner = this };
        var list = Ui.Col(2);
        // ResultCallback is filled by ShowCore through SetCallback, which lets a card's
        // ReportEmpty close this dialog.
        refresh.ResultCallback = null;
        // Null news is treated as an empty array and non-object items are skipped; every card
        // shares the one ReportEmpty delegate created by ??=.
        foreach (var item in (newsItems ?? new JsonArray()).OfType<JsonObject>())
            list.Children.Add(BuildCosmeticCard(item, 52, refresh.RefreshCallback ??= refresh.ReportEmpty, false));
        // With no cards, a centered placeholder text fills the list.
        if (list.Children.Count == 0) list.Children.Add(BuildCenteredText(StringTable.aIA()));

        var scroller = new ScrollViewer
        {
            Content = list,
            MaxHeight = 460,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        scroller.Tag = 520d;

        // The compose action is offered only to users who can publish news; the close action is
        // always present.
        var buttons = State.CanPublishNews
            ? new[] { (StringTable.aBV(), StringTable.Nh(), StringTable.O()), (StringTable.gj(), StringTable.gS(), StringTable.bF()) }
            : new[] { (StringTable.gj(), StringTable.gS(), StringTable.bF()) };

        // Only the compose key starts composing; the news reload on completion through the same
        // closure.
        if (await Overlay.Current.ShowCore(StringTable.Hy(), scroller, refresh.SetCallback, buttons) == StringTable.Nh())
            await CommunityView.Compose(refresh.Refresh);
    }
}
