/*
 * Builds and runs the launcher's main window: a self-drawn title bar with page navigation and
 * action buttons, a host area that shows one cached page at a time, and a footer. Navigation goes
 * through NavigateCore, which creates pages lazily and keeps them. It asks the current page before
 * leaving, pushes a capped back history and fades in the new page. As the title bar gets narrower,
 * UpdateTier steps through a fixed order of compactions, and posted refreshes rebuild the affected
 * controls. Drop-down panels (notifications, accounts) share one drawer layer and are closed by
 * clicking away or pressing Escape. Window size and position are saved after changes settle and
 * restored on open, and closing can hide the window to the tray or stop running servers first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Midnight.Launcher;
using Midnight.Launcher.Net;
using MidnightLauncher.Design;
using MidnightLauncher.Pages;
using MidnightLauncher.Shell;
using MidnightLauncher.Ui;

namespace MidnightLauncher;

/// <summary>
/// Only one window is expected: the constructor stores itself in Instance, and the static helpers
/// read the window from there.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Set at the start of the constructor. Stays null until a window has been built, which is why
    /// IsViewing checks for null.
    /// </summary>
    public static MainWindow? Instance { get; private set; }

    public Control? TopRow { get; private set; }

    /// <summary>
    /// The five tier steps are applied in this order as the title bar runs out of room. _tier holds
    /// the highest step applied, and each step is active when _tier &gt;= step. For example, at
    /// tier 3 the nav labels are collapsed, the update button is compact and the brand shows its
    /// mark, but the account button is still full size.
    /// </summary>
    const int CollapseNavLabels = 1;
    const int CompactUpdate = 2;
    const int BrandMark = 3;
    const int AccountAvatar = 4;
    const int HideActiveLabel = 5;
    /// <summary>
    /// Window width at which labels on nav buttons that are not selected may be shown; it sets
    /// _navExpanded.
    /// </summary>
    const double LabeledMinWidth = 1440;
    /// <summary>
    /// Extra width counted for each visible label when UpdateTier estimates the space the labels
    /// need.
    /// </summary>
    const double LabelGap = 4;
    /// <summary>
    /// Minimum width of the middle drag column. It is also added to the needed width in UpdateTier,
    /// so compaction starts before the drag area would disappear.
    /// </summary>
    const double MinDragWidth = 18;

    readonly Shell.Background _background = new();
    readonly ContentControl _content = new();
    readonly Panel _pages = new();
    /// <summary>
    /// Both dictionaries are filled from _nav in BuildTitleBar under the same keys. SyncNav and
    /// UpdateTier index one with keys taken from the other.
    /// </summary>
    readonly Dictionary<string, Button> _navButtons = new();
    readonly Dictionary<string, Border> _navLabels = new();
    /// <summary>
    /// One page per key, created on first visit and reused afterwards. Leaving a page hides it and
    /// does not dispose it.
    /// </summary>
    readonly Dictionary<string, Page> _pageCache = new();
    /// <summary>
    /// Back stack of page keys that were left. Entries are pushed with a null argument, so going
    /// back reopens the page without one. NavigateCore caps it at 30 entries.
    /// </summary>
    readonly Stack<(string Key, object? Argument)> _history = new();
    readonly ContentControl _accountHost = new();
    Control? _accountChevron;
    /// <summary>
    /// Records which toggle opened the drawer. It is not cleared when the drawer empties, so the
    /// toggles check both the child count and the owner.
    /// </summary>
    string? _panelOwner;
    Panel? _noticeBadge;
    Button _controlButton = null!;
    readonly ContentControl _updateHost = new();
    Grid? _titleGrid;
    Control? _titleLeft;
    Control? _titleRight;
    Border? _brandHost;
    int _tier;
    /// <summary>
    /// True from the moment a tier change is posted until its refresh runs. While it is set,
    /// UpdateTier does nothing, so only one change is in flight at a time.
    /// </summary>
    bool _tierPending;
    /// <summary>
    /// Full-size widths remembered while their step is not applied. UpdateTier uses them to judge
    /// whether undoing a step would fit. 150 is the update width assumed before the button has been
    /// measured.
    /// </summary>
    double _updateWidth = 150;
    double _brandWidth;
    double _accountWidth;
    readonly Dictionary<string, double> _labelWidths = new();
    Panel? _friendBadge;
    readonly TextBlock _footerText = Ui.Ui.Text(K.Empty, K.Dim, K.Small);
    /// <summary>
    /// Set by ApplyLayoutMode from the window width. It is one of the conditions for showing the
    /// labels of buttons that are not selected.
    /// </summary>
    bool _navExpanded;
    readonly ContentControl _footerHost = new() { VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _versionText = Ui.Ui.Text(K.Empty, K.Dim, K.Small);
    readonly Button _maxButton;
    readonly Panel _drawerHost = new();
    readonly Border _shell;
    Page? _currentPage;
    string _current = K.Empty;
    TrayIcon? _tray;
    /// <summary>
    /// Set by Quit. It bypasses the unsaved-page check and the close-to-tray behavior in OnClosing.
    /// It is reset when the user declines to stop servers.
    /// </summary>
    bool _quitting;
    DispatcherTimer? _saveTimer;
    bool _trayToastShown;
    /// <summary>
    /// Set once StopAllAsync has finished, so the Close call that follows is not stopped by the
    /// running-servers check again.
    /// </summary>
    bool _serversStopped;

    /// <summary>
    /// Blurs only the page content, not the title bar or overlays. A radius of zero or less in
    /// Tokens disables it.
    /// </summary>
    public void SetDialogBlur(bool active)
    {
        var blur = Tokens.DialogBlur;
        _content.Effect = active && blur > 0 ? new BlurEffect { Radius = blur } : null;
    }

    /// <summary>
    /// One nav button is made per entry, in this order. Key drives navigation and the dictionaries,
    /// Icon and Label fill the button, and Tip becomes its tooltip.
    /// </summary>
    static readonly (string Key, string Icon, string Label, string Tip)[] _nav =
    [
        (K.Home, K.Home, TKeys.Home, TKeys.Home),
        (K.Instances, K.InstancesIcon, TKeys.Instances, TKeys.Instances),
        (K.Browse, K.Search, TKeys.Browse, TKeys.BrowseTip),
        (K.Skin, K.SkinIcon, TKeys.Skin, TKeys.Skin),
        (K.Giveaway, K.Ribbon, TKeys.Giveaway, TKeys.Giveaway),
        (K.Cosmetics, K.Wardrobe, TKeys.Cosmetics, TKeys.CosmeticsTip),
        (K.Season, K.Trophy, TKeys.Season, TKeys.SeasonTip),
        (K.Friends, K.People, TKeys.Friends, TKeys.FriendsTip),
        (K.Profiles, K.Users, TKeys.Profiles, TKeys.ProfilesTip),
        (K.Servers, K.ServersIcon, TKeys.Servers, TKeys.Servers),
        (K.Settings, K.SettingsIcon, TKeys.Settings, TKeys.Settings),
    ];

    public MainWindow()
    {
        Instance = this;
        Title = TKeys.AppName;
        Width = 1280;
        Height = 800;
        MinWidth = 1040;
        MinHeight = 680;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Bind(BackgroundProperty, this.GetResourceObservable(K.WindowBg));
        // The window draws its own chrome. Content extends into the title bar area, and
        // BuildTitleBar supplies the window buttons and the drag surfaces.
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaChromeHints = Avalonia.Platform.ExtendClientAreaChromeHints.NoChrome;
        ExtendClientAreaTitleBarHeightHint = -1;
        TransparencyLevelHint = [WindowTransparencyLevel.None];
        // If the logo asset cannot be loaded, the window simply has no icon.
        try { Icon = new WindowIcon(AssetLoader.Open(new Uri(K.LogoAsset))); } catch (Exception) { }

        _maxButton = WindowButton(K.Maximize, TKeys.Maximize, ToggleMaximize);
        var layer = new Panel();
        var toasts = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new(0, 0, 24, 40) };
        // The overlay layer and the toast stack are placed last in the shell panel below, so they
        // draw above the pages and the drawer.
        Overlay.Current = new Overlay(layer, toasts, null);
        var titleBar = BuildTitleBar();
        TopRow = titleBar;
        titleBar.Margin = new(24, 16, 20, 0);
        var (pageHost, footer) = BuildPageHost();
        // Row 0 holds the title bar (the default row), row 1 the page host and row 2 the footer.
        var scene = new Grid { RowDefinitions = RowDefinitions.Parse(K.ThreeTracks) };
        Grid.SetRow(pageHost, 1);
        Grid.SetRow(footer, 2);
        scene.Children.Add(titleBar);
        scene.Children.Add(pageHost);
        scene.Children.Add(footer);
        // The scene stays hidden until the background has rendered its first frame; the Opened
        // handler makes it visible.
        scene.IsVisible = false;

        _shell = new Border { BorderThickness = new(1), ClipToBounds = true };
        // Children of a Panel draw in order. The background is at the bottom, then the scene and
        // decorations, then drawer panels, toasts and the overlay layer on top.
        _shell.Child = new Panel { Children =
        {
            _background,
            scene,
            new HalloweenDecor(HalloweenDecor.Kind.Lights, null) { Height = 16, VerticalAlignment = VerticalAlignment.Top },
            _drawerHost, toasts, layer,
        } };
        _shell.Bind(Border.BackgroundProperty, _shell.GetResourceObservable(K.WindowBg));
        _shell.Bind(Border.BorderBrushProperty, _shell.GetResourceObservable(K.BorderColor));
        Content = _shell;

        // Wide mode needs both a maximized window and a width of at least 1450. It makes the title
        // bar 48 high and caps the content at 1680. Label expansion depends on width alone: a
        // normal window 1500 wide is not in wide mode but still shows labels.
        void ApplyLayoutMode()
        {
            var wide = WindowState == WindowState.Maximized && Bounds.Width >= 1450;
            Classes.Set(K.RoleWideHd, wide);
            titleBar.Height = wide ? 48 : 40;
            _content.MaxWidth = wide ? 1680 : double.PositiveInfinity;
            var expanded = Bounds.Width >= LabeledMinWidth;
            // SyncNav runs only when the expanded state actually changes. It is skipped before the
            // first navigation, while _current is still empty.
            if (expanded != _navExpanded)
            {
                _navExpanded = expanded;
                if (_current.Length > 0)
                    SyncNav(_current);
            }
        }

        // PropertyChanged has two handlers. OnWindowStateChanged updates the chrome, and the
        // lambda below reapplies the layout mode for the same WindowState changes.
        PropertyChanged += OnWindowStateChanged;
        PositionChanged += OnBoundsChanged;
        SizeChanged += (_, _) => { ScheduleSaveBounds(); ApplyLayoutMode(); };
        PropertyChanged += (_, e) => { if (e.Property == WindowStateProperty) ApplyLayoutMode(); };
        App.State.AccountsChanged += RefreshAccount;
        App.State.AccountSwitched += RefreshAccount;
        // The server control button follows CanManageServices, both on an account switch and
        // whenever services change.
        App.State.AccountSwitched += () => _controlButton.IsVisible = App.State.CanManageServices;
        App.State.ServicesChanged += () => _controlButton.IsVisible = App.State.CanManageServices;
        App.State.GiveawayChanged += UpdateNav; App.State.GiveawayGone += OnGiveawayGone;
        App.State.ServicesChanged += () => App.State.LoadGiveawayAsync(false);
        App.State.ServicesChanged += () => _ = App.State.LoadPartyAsync();
        UpdateNav();
        App.State.ServicesChanged += () => { RefreshStatus(); Notices.LoadServicesAsync(); };
        App.State.ConversationsChanged += RefreshBadges; App.State.FriendsChanged += RefreshBadges;
        App.State.Toasted += (message, actionLabel, open) =>
            Overlay.Current.Toast(message, actionLabel, open);
        Notices.Changed += () => { RefreshBadges(); RefreshUpdateButton(); };
        Appearance.Changed += OnAppearanceChanged;
        App.State.AccountSwitched += OnAppearanceChanged;
        App.State.ServicesChanged += OnAppearanceChanged;
        App.State.ServicesChanged += () => _ = CosmeticsPage.PrefetchAsync();
        // Called once directly so the background matches the current settings before any change
        // event arrives.
        OnAppearanceChanged();
        App.State.Core.AppearanceAdopted += () => AppState.Post(() => Appearance.Apply(App.State.Core.Settings));
        // Polls every two seconds at background priority. The poll may raise AppearanceAdopted,
        // which is handled just above.
        var appearanceClock = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background,
            (_, _) => App.State.Core.PollAppearance());
        appearanceClock.Start();
        RefreshAccount();
        RefreshStatus();
        RefreshUpdateButton();
        UpdateFooter();
        // Opens Home before the window is shown. _currentPage is still null, so nothing is pushed
        // onto the history.
        Navigate(K.Home);
        var opened = false;
        Opened += async (_, _) =>
        {
            // Startup work runs only on the first Opened, even if the event is raised again later.
            if (opened)
                return;
            opened = true;
            await _background.FirstFrame;
            scene.IsVisible = true;
            // Bounds are restored first, and FitWindowToScreen then shrinks the result if it is
            // larger than the current screen allows.
            RestoreWindowBounds();
            FitWindowToScreen();
            App.State.ConnectAsync();
            Notices.Start();
            App.State.Core.Instances.Changed += () => AppState.Post(Play.InstallMissing);
            Play.InstallMissing();
            Discord.Start();
            // Startup checks are deferred by 1.2 seconds and are not awaited.
            DispatcherTimer.RunOnce(() => _ = StartupChecksAsync(), TimeSpan.FromSeconds(1.2));
        };
        Closing += OnClosing;
        KeyDown += OnKeyDown;
        // The account chevron is refreshed on every drawer change, so it also turns back when the
        // panel is closed by other means.
        _drawerHost.Children.CollectionChanged += (_, _) => UpdateAccountChevron();
        // Registered as a tunnel handler so ClickAway sees each press before the control under the
        // pointer handles it.
        AddHandler(PointerPressedEvent, ClickAway, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    void OnAppearanceChanged()
    {
        _background.Apply(App.State.Core.Settings, App.Paths.Cache, App.State.CanUseCustomBackground);
    }

    /// <summary>
    /// Builds a 40×40 title bar button with the Nav class and any extra classes, a tooltip and a
    /// click that calls onClick.
    /// </summary>
    static Button IconButton(string icon, string tip, Action onClick, params string[] classes)
    {
        var button = Ui.Ui.Tip(Ui.Ui.Classes(new Button
        {
            Content = Icons.Styled(icon, 16, 2),
            Width = 40,
            Height = 40,
        }, K.Nav), tip);
        foreach (var cls in classes)
            button.Classes.Add(cls);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Same pattern as IconButton for the minimize, maximize and close buttons, with a slightly
    /// smaller icon and no fixed size.
    /// </summary>
    static Button WindowButton(string icon, string tip, Action onClick, params string[] classes)
    {
        var button = Ui.Ui.Tip(Ui.Ui.Classes(new Button { Content = Icons.Styled(icon, 15, 2) }, K.WindowButton), tip);
        foreach (var cls in classes)
            button.Classes.Add(cls);
        button.Click += (_, _) => onClick();
        return button;
    }

    public Task RefreshCapeIconAsync() => Task.CompletedTask;

    /// <summary>
    /// Builds a three-column grid: brand and nav on the left, a drag surface in the middle, actions
    /// and window buttons on the right. Every nav label starts at width 0 and opacity 0; SyncNav
    /// later sets their width and opacity, and the transitions animate the change unless motion is
    /// reduced.
    /// </summary>
    Control BuildTitleBar()
    {
        var nav = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var (key, icon, label, tip) in _nav)
        {
            var text = new TextBlock { Text = label, Margin = new(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            _navLabels[key] = new Border
            {
                Child = text,
                Width = 0,
                Opacity = 0,
                ClipToBounds = true,
                VerticalAlignment = VerticalAlignment.Center,
                Transitions = App.ReduceMotion ? null : new Transitions
                {
                    new DoubleTransition { Property = Layoutable.WidthProperty, Duration = TimeSpan.FromMilliseconds(220), Easing = new CubicEaseInOut() },
                    new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(180) },
                },
            };
            var item = new StackPanel { Orientation = Orientation.Horizontal };
            item.Children.Add(Icons.Styled(icon, 16, 2));
            item.Children.Add(_navLabels[key]);
            item.Margin = new(10, 0);
            // The glass decoration sits behind the icon and label and is shown only while the
            // button is selected.
            var btn = Ui.Ui.Tip(Ui.Ui.Classes(new Button
            {
                Content = new Panel
                {
                    Children =
                    {
                        new PixelGlassDecor { OnlyWhenSelected = true },
                        item,
                    },
                },
                MinWidth = 38,
                VerticalAlignment = VerticalAlignment.Center,
            }, K.Nav), tip);
            btn.Click += (_, _) => Navigate(key);
            _navButtons[key] = btn;
            // The Friends button is wrapped in a badge container, and the container, not the
            // button itself, is what goes into the nav row.
            if (key == K.Friends)
            {
                _friendBadge = Ui.Ui.WithBadge(btn, 0, false);
                nav.Children.Add(_friendBadge);
            }
            else nav.Children.Add(btn);
        }

        _controlButton = IconButton(K.Server, TKeys.ControlWindowTip, ControlWindow.Open);
        _controlButton.IsVisible = App.State.CanManageServices;
        // _noticeBadge serves as the anchor for the notifications panel and is excluded from
        // click-away closing.
        var notices = Ui.Ui.WithBadge(IconButton(K.Notice, TKeys.Notifications, ToggleNotifications), 0, false);
        _noticeBadge = notices;

        var brand = new Border { Background = Brushes.Transparent, Height = 40, VerticalAlignment = VerticalAlignment.Center };
        _brandHost = brand;
        // _tier is still 0 here, so the brand starts as the full wordmark.
        UpdateBrand();
        Ui.Ui.Tip(brand, TKeys.TitleBarTip + Http.Version);
        brand.PointerPressed += Drag;

        var windowButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new(10, 0, 0, 0),
            Children =
            {
                WindowButton(K.Minimize, TKeys.Minimize, () => WindowState = WindowState.Minimized),
                _maxButton,
                WindowButton(K.Close, TKeys.Close, Close, K.CloseButton),
            }
        };
        // The update host is hidden while it is empty, so it takes no space and UpdateTier counts
        // its width as 0.
        _updateHost.IsVisible = _updateHost.Content != null;
        _updateHost.PropertyChanged += (_, e) =>
        {
            if (e.Property == ContentControl.ContentProperty)
                _updateHost.IsVisible = _updateHost.Content != null;
        };
        var titleRight = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                _controlButton,
                _updateHost,
                notices,
                _accountHost,
                windowButtons,
            }
        };
        var drag = new Border { Background = Brushes.Transparent };
        drag.PointerPressed += Drag;
        nav.Margin = new(26, 0, 0, 0);
        var titleLeft = new StackPanel { Orientation = Orientation.Horizontal, Children = { brand, nav } };

        // titleLeft stays in the default column 0. The drag border fills column 1, whose MinWidth
        // keeps a grabbable strip.
        var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse(K.ThreeTracks), Height = 40 };
        grid.ColumnDefinitions[1].MinWidth = MinDragWidth;
        Grid.SetColumn(drag, 1);
        Grid.SetColumn(titleRight, 2);
        grid.Children.Add(drag);
        grid.Children.Add(titleLeft);
        grid.Children.Add(titleRight);
        _titleGrid = grid;
        _titleLeft = titleLeft;
        _titleRight = titleRight;
        // The tier is re-evaluated after every layout pass of the title grid.
        grid.LayoutUpdated += (_, _) => UpdateTier();
        return grid;
    }

    /// <summary>
    /// Shows the small mark from tier BrandMark upward and the wordmark below it. It does nothing
    /// until BuildTitleBar has created the host.
    /// </summary>
    void UpdateBrand()
    {
        if (_brandHost == null)
            return;
        var compact = _tier >= BrandMark;
        _brandHost.Child = compact ? Brand.Mark(22, null) : Brand.Wordmark(TKeys.Wordmark, null, 22);
    }

    (Control PageHost, Control Footer) BuildPageHost()
    {
        _content.Margin = new(24, 20, 24, 0);
        _content.Content = _pages;
        SmoothScroll.Install();
        // The footer host and the version text are placed side by side, 16 apart.
        var row = Ui.Ui.Cols(K.FillAuto, _footerHost, _versionText);
        row.ColumnSpacing = 16;
        var footer = new Border { Height = 28, Child = row, Margin = new(24, 4, 24, 2) };
        return (_content, footer);
    }

    /// <summary>
    /// A double click toggles maximize. A left-button press otherwise starts the platform's window
    /// move.
    /// </summary>
    void Drag(object? sender, PointerPressedEventArgs e)
    {
        if (e.ClickCount == 2)
        {
            ToggleMaximize();
            return;
        }
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    /// <summary>
    /// Walks up the visual parents from visual. Returns true only when container is a strict
    /// ancestor; a visual is not inside itself.
    /// </summary>
    static bool IsInside(Visual visual, Visual container)
    {
        for (var current = visual; current != null; current = current.GetVisualParent())
        {
            if (current == container && visual != container)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Only one panel is shown at a time, because the drawer is cleared first. Without an anchor,
    /// or when TranslatePoint gives no point, the panel sits 140 from the right and 62 from the
    /// top. With an anchor, its right edge lines up with the anchor's right edge, 8 below it: a
    /// host 1280 wide and an anchor at X 1100 with width 40 give right = 140.
    /// </summary>
    void ShowPanel(Control widget, double width, string ownerKey, Control? anchor = null, bool alignLeft = false)
    {
        _drawerHost.Children.Clear();
        _panelOwner = ownerKey;
        double right = 140;
        double top = 62;
        double? left = null;
        var origin = anchor?.TranslatePoint(default, _drawerHost);
        if (origin is { } point)
        {
            right = Math.Max(8, _drawerHost.Bounds.Width - (point.X + anchor!.Bounds.Width));
            top = point.Y + anchor.Bounds.Height + 8;
            // Left alignment clamps the anchor's X so the panel keeps 8 clear on both sides. With
            // host 1280, width 390 and X 1100, left = min(1100, 882) = 882.
            if (alignLeft)
                left = Math.Max(8, Math.Min(point.X, _drawerHost.Bounds.Width - 8 - width));
        }
        var panel = Ui.Ui.Classes(new Border
        {
            Child = widget,
            Width = width,
            Padding = new(8),
            HorizontalAlignment = left.HasValue ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = left is { } x ? new Thickness(x, top, 0, 0) : new Thickness(0, top, right, 0),
        }, K.Drawer);
        _drawerHost.Children.Add(panel);
        Ui.Ui.FadeIn(panel, -6, 180);
    }

    /// <summary>
    /// Clears the drawer but leaves _panelOwner as it was.
    /// </summary>
    public void ClosePanels()
    {
        _drawerHost.Children.Clear();
    }

    /// <summary>
    /// A second press while its own panel is open closes the panel. Otherwise the notifications
    /// panel replaces any open panel, aligned left under the bell, and every notice is marked read.
    /// </summary>
    public void ToggleNotifications()
    {
        if (_drawerHost.Children.Count > 0 && _panelOwner == K.NotificationsPanel)
        {
            _drawerHost.Children.Clear();
            return;
        }
        ShowPanel(BuildNotices(), 390, K.NotificationsPanel, _noticeBadge, true);
        if (Notices.Unread > 0)
            Notices.MarkAllRead();
    }

    /// <summary>
    /// Builds a snapshot of Notices.All at the time of opening. Later changes to the notices do not
    /// update an open panel.
    /// </summary>
    Control BuildNotices()
    {
        var list = Ui.Ui.Col(6);

        void ResetEmptyState()
        {
            list.Children.Clear();
            list.Children.Add(BuildEmptyNotices());
        }

        // When this is the last notice row, it fades away and the empty state takes its place.
        // Otherwise the row collapses and is removed, with the empty state shown if nothing is
        // left.
        void RemoveNoticeRow(Control row)
        {
            if (list.Children.OfType<Border>().Count(b => b.Classes.Contains(K.NoticeRow)) <= 1)
            {
                Ui.Ui.FadeAway(row, ResetEmptyState, 160);
                return;
            }
            Ui.Ui.Collapse(row, () =>
            {
                list.Children.Remove(row);
                if (list.Children.Count == 0)
                    ResetEmptyState();
            }, 160);
        }

        // Fades all rows at once, and a countdown shows the empty state after the last fade
        // finishes. With no rows, no callback runs and the list stays as it is. The store is
        // cleared while the fades run.
        async Task ClearNoticesAsync()
        {
            var rows = list.Children.OfType<Border>().Where(b => b.Classes.Contains(K.NoticeRow)).ToList();
            var remaining = rows.Count;
            foreach (var row in rows)
                Ui.Ui.FadeAway(row, () => { if (--remaining == 0) ResetEmptyState(); }, 160);
            await Notices.ClearAsync();
        }

        foreach (var notice in Notices.All)
        {
            // Declared before the row exists so the dismiss handler's closure can remove it once
            // it has been assigned further down.
            Border? row = null;
            var icon = Ui.Ui.Classes(new Border
            {
                Width = 34,
                Height = 34,
                Child = Icons.Duo(notice.Icon, 16, K.Accent, 2),
            }, K.Search);
            var body = Ui.Ui.Col(2,
                Ui.Ui.Paragraph(notice.Title),
                notice.Text.Length > 0 ? Ui.Ui.Paragraph(notice.Text, K.Secondary, K.Small) : null,
                Ui.Ui.Text(Ui.Ui.Ago(notice.Time), K.Dim, K.Small));
            Control? action = null;
            // An action button appears only when the notice has both a label and an action.
            if (notice.ActionLabel != null && notice.Action != null)
            {
                // Declared first so the click lambda can refer to the button it belongs to.
                Button? button = null;
                button = Ui.Ui.BtnAsync(notice.ActionLabel, notice.Important ? K.Update : null, async () =>
                {
                    // The button stays disabled and shows a spinner while the action runs. Success
                    // closes the panel. A LauncherException or IOException shows a toast and
                    // restores the button; other exceptions are not caught here.
                    button!.IsEnabled = false;
                    button.Content = Ui.Ui.Row(6, Ui.Ui.Spinner(12), Ui.Ui.Text(TKeys.Working));
                    try
                    {
                        await notice.Action();
                        ClosePanels();
                    }
                    catch (Exception ex) when (ex is LauncherException || ex is IOException)
                    {
                        App.State.Toast(ex.Message, K.Error, null);
                        button.IsEnabled = true;
                        button.Content = Ui.Ui.Text(notice.ActionLabel);
                    }
                }, K.Small, K.Compact);
                button.VerticalAlignment = VerticalAlignment.Top;
                action = button;
            }
            var more = Ui.Ui.IconBtn(K.More, TKeys.More, null, K.Small, K.Ghost);
            var dismiss = new MenuItem { Header = TKeys.Dismiss, Icon = Icons.Make(K.Clear, 14, null, 2) };
            // The notice is dismissed in the store first, and the row is removed afterwards.
            dismiss.Click += async (_, _) =>
            {
                await Notices.DismissAsync(notice);
                if (row != null)
                    RemoveNoticeRow(row);
            };
            more.Flyout = new MenuFlyout { Items = { dismiss } };
            var grid = Ui.Ui.Cols(K.ThreeTracks, icon, body, Ui.Ui.Col(6, more, action));
            grid.ColumnSpacing = 12;
            row = Ui.Ui.Classes(new Border { Child = grid, Padding = new(10) }, K.NoticeRow);
            if (!notice.Read)
                row.Classes.Add(K.Unread);
            // Rows whose notice can be opened act as links. Presses that end on any button inside
            // the row (the menu or the action) are ignored, because the lookup includes the source
            // itself.
            if (notice.Open != null)
            {
                row.Cursor = new Cursor(StandardCursorType.Hand);
                row.PointerReleased += (_, e) =>
                {
                    if (e.Source is Visual source && source.FindAncestorOfType<Button>(true) != null)
                        return;
                    // The notice is marked read and the panel closed before Open runs; the badges
                    // are refreshed afterwards.
                    notice.Read = true;
                    ClosePanels();
                    notice.Open();
                    RefreshBadges();
                };
            }
            list.Children.Add(row);
        }
        if (list.Children.Count == 0)
            list.Children.Add(BuildEmptyNotices());

        var header = Ui.Ui.Cols(K.FillAuto,
            Ui.Ui.Text(TKeys.Notifications, K.Heading),
            Ui.Ui.BtnAsync(TKeys.ClearAll, K.Clear, ClearNoticesAsync, K.Small, K.Ghost));
        header.Margin = new(6, 4, 2, 6);
        return Ui.Ui.Col(6, header, new ScrollViewer { Content = list, MaxHeight = 470 });
    }

    /// <summary>
    /// Public navigation always records history; GoBack uses NavigateCore directly without it.
    /// </summary>
    public void Navigate(string key, object? argument = null) => NavigateCore(key, argument, true);

    void NavigateCore(string key, object? argument, bool pushHistory)
    {
        ClosePanels();
        // The Cosmetics page opened on the Skin tab is redirected to the separate Skin page, and
        // the argument is dropped.
        if (key == K.Cosmetics && argument is string tab && tab == K.Skin)
        {
            key = K.Skin;
            argument = null;
        }
        // An instance's own view and the Bedrock tab are parts of the Instances page, which opens
        // them from the argument it is handed.
        if (key == Nav.InstanceView || key == global::Resources.StringTable.BedrockPage())
            key = K.Instances;
        // Keys that match no case get a new HomePage cached under that same key, separate from the
        // Home page instance.
        if (!_pageCache.TryGetValue(key, out var page))
        {
            page = key switch
            {
                _ when key == K.Home => new HomePage(),
                _ when key == K.Skin => new CosmeticsPage(true),
                _ when key == K.Instances => new InstancesPage(),
                _ when key == K.Cosmetics => new CosmeticsPage(false),
                _ when key == K.Servers => new ServersPage(),
                _ when key == K.Friends => new FriendsPage(),
                _ when key == K.Browse => new BrowsePage(),
                _ when key == K.Season => new SeasonPage(),
                _ when key == K.Giveaway => new GiveawayPage(),
                _ when key == K.Profiles => new ProfilesPage(),
                _ when key == K.Settings => new SettingsPage(),
                _ => new HomePage(),
            };
            _pageCache[key] = page;
        }

        var previous = _currentPage;
        // A page that refuses to be left gets an async confirmation. If the user agrees, the
        // page's changes are discarded and this call is repeated with the same arguments.
        if (previous != null && previous != page && !previous.CanLeave())
        {
            _ = ConfirmLeaveAsync(previous, key, argument, pushHistory);
            return;
        }
        // Fresh is called only for forward navigation to a different page, so going back keeps the
        // page's state.
        if (pushHistory && page != _currentPage)
            page.Fresh();
        // The argument is passed even when the target is already the current page.
        if (page is IArgumentPage argumentPage && argument != null)
            argumentPage.Open(argument);
        // Revisiting the current page only re-syncs the nav, calls Shown again and refreshes the
        // footer; nothing is pushed onto the history.
        if (_currentPage == page)
        {
            if (App.ReduceMotion)
                page.Opacity = 1;
            SyncNav(key);
            page.Shown();
            UpdateFooter();
            return;
        }
        if (pushHistory && _currentPage != null)
        {
            _history.Push((_current, null));
            // Stack enumeration starts at the top, so Reverse lists the oldest entry first and
            // Skip(1) drops it. Pushing the rest back in that order restores the stack. With 31
            // entries, the oldest goes and 30 remain.
            while (_history.Count > 30)
            {
                var kept = _history.Reverse().Skip(1).ToList();
                _history.Clear();
                foreach (var entry in kept)
                    _history.Push(entry);
            }
        }
        _currentPage?.Hidden();
        _currentPage = page;
        _current = key;
        RefreshBadges();
        // Each page is added to the host once and stays there. Switching pages only changes which
        // child is visible.
        if (!_pages.Children.Contains(page))
            _pages.Children.Add(page);
        foreach (var child in _pages.Children)
            child.IsVisible = child == page;
        page.Shown();
        UpdateFooter();
        if (App.ReduceMotion)
        {
            page.Opacity = 1;
            SyncNav(key);
            return;
        }
        // The page starts transparent and fades in two animation frames later, after it has been
        // laid out. The callback gives up if another page has become current in the meantime.
        page.Opacity = 0;
        Motion.Hold(400);
        RequestAnimationFrame(frame => RequestAnimationFrame(next =>
        {
            if (_currentPage != page)
                return;
            Motion.Hold(240);
            SyncNav(key);
            Ui.Ui.FadeIn(page, 6, 180);
            foreach (var preview in page.GetVisualDescendants().OfType<SkinPreview>())
                preview.HoldDuring(180);
        }));
    }

    /// <summary>
    /// Measures each label's text at unlimited size, records the natural width for UpdateTier, then
    /// shows or hides the label. The selected label shows unless the tier has reached
    /// HideActiveLabel; the other labels show only at tier 0 when the window is expanded.
    /// </summary>
    void SyncNav(string key)
    {
        foreach (var (navKey, button) in _navButtons)
        {
            var selected = navKey == key;
            button.Classes.Set(K.Selected, selected);
            var label = _navLabels[navKey];
            label.Child!.Measure(Size.Infinity);
            _labelWidths[navKey] = label.Child.DesiredSize.Width;
            var show = selected ? _tier < HideActiveLabel : _navExpanded && _tier < CollapseNavLabels;
            ((StackPanel)label.Parent!).Margin = show ? new Thickness(11, 0, 13, 0) : new Thickness(10, 0);
            label.Width = show ? _labelWidths[navKey] : 0;
            label.Opacity = show ? 1 : 0;
        }
    }

    /// <summary>
    /// Continues the navigation only if the page confirms. The page's changes are discarded first
    /// so the repeated NavigateCore call passes the leave check.
    /// </summary>
    async Task ConfirmLeaveAsync(Page page, string key, object? argument, bool pushHistory)
    {
        if (await page.ConfirmLeaveAsync())
        {
            page.DiscardChanges();
            NavigateCore(key, argument, pushHistory);
        }
    }

    /// <summary>
    /// The current page gets the first chance to handle back internally. After that, the last
    /// history entry is reopened without being pushed again. An empty history does nothing.
    /// </summary>
    public void GoBack()
    {
        if (_currentPage is IBackPage backPage && backPage.GoBack())
            return;
        if (_history.Count > 0)
        {
            var (key, argument) = _history.Pop();
            NavigateCore(key, argument, false);
        }
    }

    public string CurrentPage => _current;

    public double PageWidth => _content.Bounds.Width;

    public Page? PageOf(string key) => _pageCache.GetValueOrDefault(key);

    /// <summary>
    /// True only while the Friends page is current, the window is active, and the given
    /// conversation is the one open.
    /// </summary>
    public static bool IsViewing(string conversationId) =>
        Instance?._currentPage is FriendsPage friends && Instance.IsActive && friends.OpenConversationId == conversationId;

    /// <summary>
    /// A null text restores the current page's default footer.
    /// </summary>
    public void SetFooter(string? text)
    {
        if (text == null)
        {
            ResetFooter();
            return;
        }
        _footerText.Text = text;
        _footerHost.Content = _footerText;
    }

    /// <summary>
    /// The page's footer control takes precedence over its hint text; with neither, the text is
    /// empty.
    /// </summary>
    void ResetFooter()
    {
        _footerText.Text = _currentPage?.FooterHint ?? K.Empty;
        _footerHost.Content = _currentPage?.FooterControl() ?? _footerText;
    }

    void UpdateFooter()
    {
        ResetFooter();
        var version = Http.Version;
        var bundled = Midnight.Launcher.Midnight.ClientMod.BundledVersion;
        // The bundled mod version is appended only when it differs from the app version and is not
        // the dev marker.
        _versionText.Text = bundled == version || bundled == K.DevVersion
            ? TKeys.VersionPrefix + version
            : TKeys.VersionPrefix + version + TKeys.ModSeparator + bundled;
        if (global::AccountSwitching.Program.Portable)
            _versionText.Text += TKeys.PortableSuffix;
    }

    /// <summary>
    /// Escape is handled only when a panel is open; otherwise it passes on. The browser back key
    /// goes back.
    /// </summary>
    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _drawerHost.Children.Count > 0)
        {
            ClosePanels();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.BrowserBack)
        {
            GoBack();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Works like ToggleNotifications. Here the panel is right-aligned under the account button,
    /// and the menu's width is cleared so it fills the 330-wide border.
    /// </summary>
    public void ToggleAccounts()
    {
        if (_drawerHost.Children.Count > 0 && _panelOwner == K.AccountsPanel)
        {
            _drawerHost.Children.Clear();
            return;
        }
        var menu = AccountMenu.Build(ClosePanels);
        menu.Width = double.NaN;
        ShowPanel(menu, 330, K.AccountsPanel, _accountHost, false);
    }

    /// <summary>
    /// Rotates the chevron to match whether the accounts panel is open. It does nothing at
    /// avatar-only tiers, where there is no chevron.
    /// </summary>
    void UpdateAccountChevron()
    {
        if (_accountChevron == null)
            return;
        var open = _drawerHost.Children.Count > 0 && _panelOwner == K.AccountsPanel;
        _accountChevron.RenderTransform = TransformOperations.Parse(open ? K.ChevronOpen : K.ChevronClosed);
    }

    /// <summary>
    /// Rebuilds the account button on every call, so click handlers never pile up on one button.
    /// From tier AccountAvatar up it shows only the head. Below that it shows the head, the name
    /// (capped at 150 and trimmed with an ellipsis) and a chevron.
    /// </summary>
    void RefreshAccount()
    {
        var account = App.State.Account;
        var head = Avatars.Head(account?.Uuid, 24, 5);
        Button button;
        if (_tier >= AccountAvatar)
        {
            _accountChevron = null;
            button = Ui.Ui.Classes(new Button
            {
                Content = head,
                Padding = new(0),
                MinWidth = 38,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
            }, K.Account);
        }
        else
        {
            var name = new TextBlock
            {
                Text = account?.Name ?? TKeys.NoAccount,
                MaxWidth = 150,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontWeight = FontWeight.SemiBold,
            };
            var chevron = Icons.Themed(K.ChevronDown, K.IconTint, 14, 2);
            _accountChevron = chevron;
            // The chevron's starting rotation is set before its transition exists, so it appears
            // without animating.
            UpdateAccountChevron();
            chevron.Transitions = new Transitions
            {
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(App.ReduceMotion ? 0 : 180),
                    Easing = new CubicEaseOut(),
                },
            };
            button = Ui.Ui.Classes(new Button
            {
                Content = Ui.Ui.Row(9, head, name, chevron),
                Padding = new(8, 0, 12, 0),
            }, K.Account);
        }
        Ui.Ui.Tip(button, account == null ? TKeys.AddAccount : account.Name + TKeys.AccountTipSuffix);
        button.Click += (_, _) => ToggleAccounts();
        _accountHost.Content = button;
    }

    /// <summary>
    /// Compares the width the title bar needs with the grid's width. If too little room remains,
    /// the tier rises one step, skipping steps that would save nothing. If there is room, steps are
    /// undone from the highest down for as long as their full width still fits. Changes are applied
    /// in a posted callback, and _tierPending blocks further evaluation until then.
    /// </summary>
    void UpdateTier()
    {
        if (_titleGrid == null || _titleLeft == null || _titleRight == null || _brandHost == null || _tierPending || _titleGrid.Bounds.Width <= 0)
            return;

        // Extra margin a shown label adds beyond the 20 of the hidden state. Shown is 11 + 13 =
        // 24, so 4; hidden is 0. Buttons that are hidden count 0.
        double LabelMargin(KeyValuePair<string, Border> pair) =>
            _navButtons[pair.Key].IsVisible && pair.Value.Parent is Control parent
                ? parent.Margin.Left + parent.Margin.Right - 20
                : 0;

        var labels = _navLabels.Values.Sum(label => label.DesiredSize.Width) + _navLabels.Sum(LabelMargin);
        var visibleWidths = _labelWidths.Where(pair => _navButtons[pair.Key].IsVisible).Select(pair => pair.Value).ToList();
        // The widest visible label is reserved for the active one, because any of them may be the
        // selected label.
        var activeWidth = visibleWidths.DefaultIfEmpty(0).Max();
        activeWidth += activeWidth > 0 ? LabelGap : 0;
        // With visible labels of 50, 60 and 70, activeWidth is 74 and inactiveWidth is 180 + 12 −
        // 74 = 118. It is 0 when the window is not expanded.
        var inactiveWidth = _navExpanded ? visibleWidths.Sum() + LabelGap * visibleWidths.Count - activeWidth : 0;

        // Full widths are refreshed only while their step is not applied, so a compacted control
        // does not overwrite the width it had at full size.
        if (_tier < CompactUpdate && _updateHost.IsVisible && _updateHost.DesiredSize.Width > 0)
            _updateWidth = _updateHost.DesiredSize.Width;
        if (_tier < BrandMark)
            _brandWidth = _brandHost.DesiredSize.Width;
        if (_tier < AccountAvatar)
            _accountWidth = _accountHost.DesiredSize.Width;

        // The width a step's control takes at present. The default branch covers HideActiveLabel.
        double CurrentWidth(int step) => step switch
        {
            CollapseNavLabels => _tier < CollapseNavLabels ? inactiveWidth : 0,
            CompactUpdate => _updateHost.IsVisible ? _updateHost.DesiredSize.Width : 0,
            BrandMark => _brandHost!.DesiredSize.Width,
            AccountAvatar => _accountHost.DesiredSize.Width,
            _ => _tier < HideActiveLabel ? activeWidth : 0,
        };

        // The width a step's control would take if the step were undone.
        double FullWidth(int step) => step switch
        {
            CollapseNavLabels => inactiveWidth,
            CompactUpdate => _updateHost.IsVisible ? _updateWidth : 0,
            BrandMark => _brandWidth,
            AccountAvatar => _accountWidth,
            _ => activeWidth,
        };

        // The extra 0.5 absorbs rounding, so an exact fit does not count as overflow.
        var available = _titleGrid.Bounds.Width + 0.5;
        var needed = _titleLeft.DesiredSize.Width - labels + CurrentWidth(HideActiveLabel) + CurrentWidth(CollapseNavLabels)
            + _titleRight.DesiredSize.Width + MinDragWidth;
        var tier = _tier;
        if (needed > available)
        {
            do tier++;
            while (tier < HideActiveLabel && FullWidth(tier) <= 0);
            tier = Math.Min(tier, HideActiveLabel);
        }
        else
        {
            // Example: at tier 3 with needed 1000 and available 1100, the brand mark takes 30 and
            // the wordmark 120, and 1000 − 30 + 120 = 1090 fits. Tier drops to 2 with needed at
            // 1090. Undoing the compact update (40 to 150) would give 1200, so the loop stops
            // there.
            while (tier > 0 && needed - CurrentWidth(tier) + FullWidth(tier) <= available)
            {
                needed += FullWidth(tier) - CurrentWidth(tier);
                tier--;
            }
        }
        if (tier == _tier)
            return;

        var previous = _tier;
        _tier = tier;
        _tierPending = true;
        // True when the step was active on one side of the change and not on the other.
        bool Crossed(int step) => previous >= step != tier >= step;
        // The rebuilds are posted so that they run after the current layout pass instead of inside
        // it.
        Dispatcher.UIThread.Post(() =>
        {
            _tierPending = false;
            if (Crossed(CompactUpdate))
                RefreshUpdateButton();
            if (Crossed(BrandMark))
                UpdateBrand();
            if (Crossed(AccountAvatar))
                RefreshAccount();
            if (Crossed(HideActiveLabel) || Crossed(CollapseNavLabels))
                SyncNav(_current);
        });
    }

    /// <summary>
    /// Install progress takes precedence over a pending update, and with neither the host is
    /// emptied. In the progress label, texts with zero opacity still take layout space, so the Grid
    /// keeps the width of its widest text while only the last one shows. Progress 0.426 shows as
    /// 42.
    /// </summary>
    void RefreshUpdateButton()
    {
        var compact = _tier >= CompactUpdate;
        if (Notices.Installing is { } progress)
        {
            Grid label;
            if (!compact)
            {
                label = new Grid();
                label.Children.Add(MakeHintText(TKeys.Updating, false));
                label.Children.Add(MakeHintText(TKeys.UpdateReady, false));
                label.Children.Add(MakeHintText(progress >= 1
                    ? TKeys.UpdateReady
                    : $"{TKeys.UpdatingPrefix}{(int)(progress * 100)}{TKeys.Percent}", true));
            }
            else
            {
                label = new Grid();
                label.Children.Add(MakeHintText(TKeys.UpdateReadyShort, false));
                label.Children.Add(MakeHintText(progress >= 1
                    ? TKeys.UpdateReadyShort
                    : $"{(int)(progress * 100)}{TKeys.Percent}", true));
            }
            var installing = new Button
            {
                Content = Ui.Ui.Row(8, Icons.Styled(K.Update, 16, 2), label),
                Padding = new(13, 0),
                Height = 40,
                IsHitTestVisible = false,
            };
            _updateHost.Content = Ui.Ui.Classes(installing, K.Nav, K.UpdateButton);
            return;
        }

        var pending = Notices.PendingUpdate;
        if (pending == null)
        {
            _updateHost.Content = null;
            return;
        }
        var button = new Button
        {
            Content = compact
                ? Icons.Styled(K.Update, 16, 2)
                : Ui.Ui.Row(8, Icons.Styled(K.Update, 16, 2), new TextBlock { Text = TKeys.Update }),
            Padding = new(compact ? 0 : 13, 0),
            MinWidth = 40,
            Height = 40,
        };
        Ui.Ui.Tip(Ui.Ui.Classes(button, K.Nav, K.UpdateButton), pending.Title);
        // The click runs the pending notice's action directly; the button is rebuilt when the
        // notices change.
        button.Click += (_, _) => pending.Action();
        _updateHost.Content = button;
    }

    /// <summary>
    /// Only the Home page's footer is refreshed here.
    /// </summary>
    void RefreshStatus()
    {
        RefreshBadges();
        if (_currentPage is HomePage)
            UpdateFooter();
    }

    /// <summary>
    /// The friends count adds unread messages and incoming requests. The badge shows 0 while the
    /// Friends page is open, but the tooltip still shows the count.
    /// </summary>
    void RefreshBadges()
    {
        var unread = App.State.UnreadMessages + App.State.Friends.Incoming.Count;
        if (_friendBadge != null)
            Ui.Ui.SetBadge(_friendBadge, _current != K.Friends ? unread : 0, false);
        Ui.Ui.Tip(_navButtons[K.Friends], unread <= 0
            ? TKeys.FriendsTip
            : $"{TKeys.FriendsTipPrefix}{unread}{TKeys.FriendsTipSuffix}");
        if (_noticeBadge != null)
            Ui.Ui.SetBadge(_noticeBadge, Notices.Unread, false);
    }

    void ToggleMaximize()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    /// <summary>
    /// Also used from the tray: the window is shown if hidden and restored if minimized, background
    /// animation resumes, and the window is activated.
    /// </summary>
    public void BringToFront()
    {
        if (!IsVisible)
            Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Appearance.SetPaused(false);
        Shell.Background.Paused = false;
        Activate();
    }

    /// <summary>
    /// Saved sizes are in pixels. The restore is skipped unless a strip of the saved title bar
    /// (inset 40 on each side, 40 high) overlaps some screen's working area. Sizes are divided by
    /// that screen's scaling: 2560×1600 at scaling 2 gives 1280×800. The position is used as saved.
    /// </summary>
    void RestoreWindowBounds()
    {
        var saved = App.State.Core.Settings.Window;
        if (saved == null || saved.Width < MinWidth || saved.Height < MinHeight)
            return;
        var titleStrip = new PixelRect(saved.X + 40, saved.Y + 8, Math.Max(1, saved.Width - 80), 40);
        if (!Screens.All.Any(screen => screen.WorkingArea.Intersects(titleStrip)))
            return;
        var scaling = Screens.ScreenFromPoint(new PixelPoint(saved.X + 40, saved.Y + 8))?.Scaling ?? 1;
        Width = Math.Max(MinWidth, saved.Width / scaling);
        Height = Math.Max(MinHeight, saved.Height / scaling);
        Position = new PixelPoint(saved.X, saved.Y);
        if (saved.Maximized)
            WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// The scale comes from mapping the window corners to screen pixels. A window larger than 94%
    /// of the working area is shrunk and centered, lowering the minimums if needed. On a 1366×728
    /// area at scale 1 with an 800-high window, the height becomes 684.32, the width stays 1280,
    /// and the position is (43, 21).
    /// </summary>
    void FitWindowToScreen()
    {
        if (WindowState != WindowState.Normal)
            return;
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen == null || Bounds.Width < 1 || Bounds.Height < 1)
            return;
        var topLeft = this.PointToScreen(new Point(0, 0));
        var bottomRight = this.PointToScreen(new Point(Bounds.Width, Bounds.Height));
        var scale = Math.Max(0.001, (bottomRight.X - topLeft.X) / Bounds.Width);
        var area = screen.WorkingArea;
        var maxWidth = area.Width / scale * 0.94;
        var maxHeight = area.Height / scale * 0.94;
        if (Bounds.Width <= maxWidth && Bounds.Height <= maxHeight)
            return;
        MinWidth = Math.Min(MinWidth, maxWidth);
        MinHeight = Math.Min(MinHeight, maxHeight);
        Width = Math.Min(Bounds.Width, maxWidth);
        Height = Math.Min(Bounds.Height, maxHeight);
        Position = new PixelPoint(
            area.X + (int)((area.Width - Width * scale) / 2),
            area.Y + (int)((area.Height - Height * scale) / 2));
    }

    /// <summary>
    /// Debounces saving: each size, position or state change restarts a single 600 ms timer.
    /// Changes are ignored while the window is not visible.
    /// </summary>
    void ScheduleSaveBounds()
    {
        if (!IsVisible)
            return;
        _saveTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(600), DispatcherPriority.Background, (_, _) =>
        {
            _saveTimer!.Stop();
            SaveWindowBounds();
        });
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>
    /// Nothing is saved while minimized. When maximized, only the flag is updated, so the last
    /// normal rectangle is kept. Sizes are stored in pixels: 1280 wide at scaling 1.25 is stored as
    /// 1600.
    /// </summary>
    void SaveWindowBounds()
    {
        if (WindowState == WindowState.Minimized)
            return;
        var settings = App.State.Core.Settings;
        var maximized = WindowState == WindowState.Maximized;
        var scaling = RenderScaling;
        var bounds = settings.Window ?? new WindowBounds();
        if (!maximized)
        {
            bounds.X = Position.X;
            bounds.Y = Position.Y;
            bounds.Width = (int)Math.Round(Bounds.Width * scaling);
            bounds.Height = (int)Math.Round(Bounds.Height * scaling);
        }
        bounds.Maximized = maximized;
        settings.Window = bounds;
        App.State.Core.SaveSettings();
    }

    /// <summary>
    /// Marks the close as a real quit before closing, so OnClosing skips the tray and the
    /// unsaved-page check.
    /// </summary>
    public void Quit()
    {
        _quitting = true;
        Close();
    }

    /// <summary>
    /// Checks run in order: unsaved page (unless quitting), running servers (unless going to the
    /// tray or already stopped), then tray. Each of these cancels the close, and its async path may
    /// call Close again later. Otherwise the bounds are saved and Discord and the tray icon are
    /// shut down.
    /// </summary>
    void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_currentPage != null && !_currentPage.CanLeave() && !_quitting)
        {
            e.Cancel = true;
            _ = ConfirmCloseAsync();
            return;
        }
        var toTray = !_quitting && App.State.Core.Settings.CloseBehavior == CloseBehavior.Tray;
        if (!toTray && !_serversStopped && App.State.Core.Servers.Running().Any())
        {
            e.Cancel = true;
            _ = ConfirmStopServersAsync();
            return;
        }
        if (toTray)
        {
            // Going to the tray hides the window, pauses background animation, and shows the
            // explanatory toast only the first time.
            e.Cancel = true;
            SaveWindowBounds();
            ShowTray();
            Hide();
            Appearance.SetPaused(true);
            Shell.Background.Paused = true;
            if (!_trayToastShown)
            {
                _trayToastShown = true;
                App.State.Toast(TKeys.MinimizedToTray, K.Info, null);
            }
            return;
        }
        SaveWindowBounds();
        Discord.Stop();
        _tray?.Dispose();
    }

    /// <summary>
    /// Lists the running servers by name with a singular or plural wording. Declining clears
    /// _quitting so later closes use the normal rules. Confirming stops every server, sets
    /// _serversStopped and closes again.
    /// </summary>
    async Task ConfirmStopServersAsync()
    {
        var running = App.State.Core.Servers.Running().ToList();
        var names = Ui.Ui.List(running.Select(runner => runner.Server.Name).ToList());
        var confirmed = await Overlay.Current.Confirm(TKeys.StopServersTitle,
            $"{TKeys.StopServersLead}{names}{TKeys.StopServersMiddle}{(running.Count == 1 ? TKeys.ServerSingular : TKeys.ServerPlural)}{TKeys.StopServersTail}",
            TKeys.StopAndQuit, false);
        if (!confirmed)
        {
            _quitting = false;
            return;
        }
        App.State.Toast(TKeys.StoppingPrefix + names + TKeys.StoppingSuffix, K.Info, null);
        await App.State.Core.Servers.StopAllAsync();
        _serversStopped = true;
        Close();
    }

    async Task ConfirmCloseAsync()
    {
        if (_currentPage != null && await _currentPage.ConfirmLeaveAsync())
        {
            _currentPage.DiscardChanges();
            Close();
        }
    }

    /// <summary>
    /// The tray icon and its menu are built once; later calls only make the existing icon visible
    /// again.
    /// </summary>
    public void ShowTray()
    {
        if (_tray != null)
        {
            _tray.IsVisible = true;
            return;
        }
        var menu = new NativeMenu();
        var open = new NativeMenuItem(TKeys.Open);
        open.Click += (_, _) => BringToFront();
        var quit = new NativeMenuItem(TKeys.Quit);
        quit.Click += (_, _) => Quit();
        menu.Items.Add(open);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(quit);
        _tray = new TrayIcon { ToolTipText = TKeys.AppName, Menu = menu, IsVisible = true };
        try { _tray.Icon = new WindowIcon(AssetLoader.Open(new Uri(K.LogoAsset))); } catch (Exception) { }
        _tray.Clicked += (_, _) => BringToFront();
    }

    /// <summary>
    /// Swaps the maximize icon and tooltip. Sets the shell padding (7 when maximized on Windows)
    /// and border (none when maximized). Pauses animation while minimized and schedules a bounds
    /// save.
    /// </summary>
    void OnWindowStateChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == WindowStateProperty)
        {
            var maximized = WindowState == WindowState.Maximized;
            _maxButton.Content = Icons.Styled(maximized ? K.Restore : K.Maximize, 15, 2);
            ToolTip.SetTip(_maxButton, maximized ? TKeys.Restore : TKeys.Maximize);
            _shell.Padding = maximized && OperatingSystem.IsWindows() ? new Thickness(7) : new Thickness(0);
            _shell.BorderThickness = maximized ? new Thickness(0) : new Thickness(1);
            Appearance.SetPaused(WindowState == WindowState.Minimized);
            Shell.Background.Paused = WindowState == WindowState.Minimized;
            ScheduleSaveBounds();
        }
    }

    void OnBoundsChanged(object? sender, PixelPointEventArgs e)
    {
        ScheduleSaveBounds();
    }

    /// <summary>
    /// The giveaway button shows while a giveaway is live, and also while its page is open so it
    /// does not vanish under the user.
    /// </summary>
    void UpdateNav()
    {
        if (_navButtons.TryGetValue(K.Giveaway, out var button))
            button.IsVisible = App.State.GiveawayLive || _current == K.Giveaway;
    }

    void OnGiveawayGone()
    {
        // Navigating home first changes _current, so the UpdateNav call below can hide the button.
        if (_current == K.Giveaway)
            Navigate(K.Home);
        UpdateNav();
    }

    /// <summary>
    /// The checks run one after another, each awaited before the next. The two offers and Wrapped
    /// run only when their ByItself check passes.
    /// </summary>
    internal static async Task StartupChecksAsync()
    {
        if (NightSkyOffer.ByItself())
            await NightSkyOffer.ShowIfWaitingAsync();
        if (LyricsOfferSheet.ByItself())
            await LyricsOfferSheet.ShowIfWaitingAsync();
        await WhatsNew.ShowIfNewAsync();
        if (Wrapped.ByItself())
            Wrapped.Watch();
    }

    /// <summary>
    /// The mouse back button (XButton1) goes back. Otherwise a press outside an open panel closes
    /// it. Presses on the account, notification and update controls are excluded, so their own
    /// handlers can toggle the panel instead of it closing and reopening.
    /// </summary>
    void ClickAway(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsXButton1Pressed)
        {
            GoBack();
            e.Handled = true;
            return;
        }
        if (_drawerHost.Children.Count > 0
            && e.Source is Visual source
            && !IsInside(source, _drawerHost)
            && !IsInside(source, _accountHost)
            && (_noticeBadge == null || !IsInside(source, _noticeBadge))
            && !IsInside(source, _updateHost))
        {
            _drawerHost.Children.Clear();
        }
    }

    internal static Control BuildEmptyNotices() =>
        Ui.Ui.Margin(Ui.Ui.State(K.Notice, TKeys.NoNotices, TKeys.NoNoticesText, null, false), 0, 20);

    /// <summary>
    /// Tabular figures give every digit the same width, so progress text does not shift as the
    /// numbers change.
    /// </summary>
    internal static TextBlock MakeHintText(string text, bool visible)
    {
        var block = new TextBlock
        {
            Text = text,
            Opacity = visible ? 1 : 0,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        block.FontFeatures = new FontFeatureCollection { FontFeature.Parse(K.TabularNumbers) };
        return block;
    }
}
