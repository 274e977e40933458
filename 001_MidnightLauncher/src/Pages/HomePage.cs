/*
 * Lays out the launcher's home page by hand. The main column holds an optional giveaway banner, a
 * hero header with the skin preview and the instance backdrop, a links label and grid, and a
 * servers row. A side column holds the daily, friends and news sections. The constructor builds
 * the fixed controls, subscribes to state events and starts a 30-second refresh timer. Shown
 * reloads worn items only when the account changed or a refresh was forced, then rebuilds the
 * cards and starts the async loads. ComputeLayout turns the available size into one rectangle per
 * section, and ApplySize caches the last hero size so unchanged sizes are not reapplied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Services;
using MidnightLauncher.Design;
using MidnightLauncher.Ui;
using Resources;

namespace MidnightLauncher.Pages;

public sealed partial class HomePage : Page
{
    /// <summary>
    /// Horizontal gap between the main column and the side column: the side column starts at
    /// mainWidth + edgePadding.
    /// </summary>
    private const double edgePadding = 20;
    private const double rowGap = 16;
    /// <summary>
    /// Height of each section label row and of each link-style button.
    /// </summary>
    private const double rowHeight = 24;
    /// <summary>
    /// Vertical step from a label row's top to the content under it, which leaves 12 px below each
    /// 24 px label.
    /// </summary>
    private const double headerHeight = 36;
    private const double columnGap = 16;
    private readonly Panel rootPanel = new();
    private readonly InstanceBackdrop headerBackdrop = new() { Placement = BackdropPlacement.Home };
    private readonly ContentControl heroHost = new() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
    private TextBlock? instanceNameText;
    private readonly Grid linksGrid = new() { ColumnDefinitions = ColumnDefinitions.Parse(StringTable.ahJ()), ColumnSpacing = columnGap };
    private readonly ContentControl linksHeader = new();
    private readonly Grid serversGrid = new() { ColumnSpacing = columnGap };
    /// <summary>
    /// Starts hidden, so ComputeLayout gives it zero height and reserves no gap for it until it
    /// becomes visible.
    /// </summary>
    private readonly ContentControl dailySlot = new() { IsVisible = false };
    private readonly ContentControl friendsSlot = new();
    private readonly ContentControl newsLabel = new();
    private readonly ContentControl newsBody = new();
    private readonly ContentControl contentHost = new();
    private readonly GiveawayBanner giveawayPanel = new();
    private const double sectionGap = 16;
    private readonly Control linksSection, newsSection;
    private Daily? dailyInfo;
    /// <summary>
    /// Initial size only: ApplySize resizes the preview to the hero height once layout runs.
    /// </summary>
    private readonly SkinPreview skinPreview = new() { Width = 155, Height = 240, Headroom = 0.84, Animate = true };
    private string? headline;
    private readonly Panel skinHost;
    private readonly InstanceBackdrop secondaryBackdrop = new() { Placement = BackdropPlacement.Thumb, Still = true, Width = 52, Height = 30 };
    private readonly Button menuButton, auxButton;
    private const double noInset = 0;
    private string? accountUuid;
    private string defaultTitle = StringTable.O();
    private bool forceRefresh;
    private ServicesClient? lastServices;
    private const double tileHeight = 48, sideColumnWidth = 184;
    /// <summary>
    /// The (-1, -1) sentinel matches no real size, so the first ApplySize call always applies
    /// margins and visibility.
    /// </summary>
    private (double W, double H) lastLayoutSize = (-1, -1);
    private double headerWidth;
    private readonly Dictionary<string, CardEntry> cardStates = new();
    private double lastContentHeight = -1;
    private int columnCount = 3;
    private double footerHeight = 84;
    private readonly List<Control> friendRows = new();
    private double lastFriendWidth = -1;
    private JsonArray? newsItems;
    private string? pendingNewsId;
    private readonly List<Control> layoutControls = new();
    private StackPanel? linksRow;
    private double lastAvailableHeight = -1;
    private bool isLoaded;
    private string? appliedUuid;

    public HomePage()
    {
        // The frame takes no hit tests, so pointer input reaches the controls stacked above it.
        var backdropFrame = new Border { IsHitTestVisible = false };
        backdropFrame.Bind(Border.BackgroundProperty, backdropFrame.GetResourceObservable(StringTable.GH()));
        backdropFrame.Bind(Border.BoxShadowProperty, backdropFrame.GetResourceObservable(StringTable.Go()));
        backdropFrame.Bind(Border.CornerRadiusProperty, backdropFrame.GetResourceObservable(StringTable.GO()));
        headerBackdrop.Bind(InstanceBackdrop.CornerRadiusProperty, headerBackdrop.GetResourceObservable(StringTable.GO()));

        var rim = new RimBorder { BorderThickness = new Thickness(1), IsHitTestVisible = false };
        rim.Bind(Border.BorderBrushProperty, rim.GetResourceObservable(StringTable.TU()));
        rim.Bind(Border.CornerRadiusProperty, rim.GetResourceObservable(StringTable.GO()));

        skinPreview.FloorGlow = Tokens.Scrim;
        skinPreview.SetYaw(0);
        skinPreview.Moves = PlayerMoves.Pick(Path.Combine(State.Core.Paths.Cache, StringTable.ahj()));
        skinPreview.HorizontalAlignment = HorizontalAlignment.Left;
        skinPreview.VerticalAlignment = VerticalAlignment.Bottom;
        skinHost = new Panel
        {
            Children = { skinPreview },
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
        };

        // Children are added in drawing order, so the rim draws over the backdrops and the hero
        // text draws on top.
        rootPanel.Children.Add(backdropFrame);
        rootPanel.Children.Add(headerBackdrop);
        rootPanel.Children.Add(rim);
        rootPanel.Children.Add(skinHost);
        rootPanel.Children.Add(heroHost);

        // ── instance tile ────────────────────────────────────────────────────
        var thumbFrame = new Border { Width = 52, Height = 30, Child = secondaryBackdrop };
        secondaryBackdrop.Bind(InstanceBackdrop.CornerRadiusProperty, secondaryBackdrop.GetResourceObservable(StringTable.ur()));

        // The tile shows a 52x30 instance thumbnail beside an icon at the 48 px tile height,
        // matching the 48x48 gear button.
        var tile = new Button
        {
            Content = Ui.Ui.Row(10, new Control[] { thumbFrame, Icons.Styled(StringTable.eA(), 16, 2) }),
            Height = 48,
            Padding = new Thickness(9, 0, 12, 0),
        };
        menuButton = Ui.Ui.Tip(Ui.Ui.Classes(tile, new[] { StringTable.gN() }), StringTable.ahK());
        menuButton.Bind(TemplatedControl.CornerRadiusProperty, menuButton.GetResourceObservable(StringTable.uR()));
        menuButton.Click += OnProfileClick;

        var gear = new Button
        {
            Content = Icons.Styled(StringTable.eo(), 18, 2),
            Width = 48,
            Height = 48,
            Padding = new Thickness(0),
        };
        auxButton = Ui.Ui.Tip(Ui.Ui.Classes(gear, new[] { StringTable.gN() }), StringTable.Ea());
        auxButton.Bind(TemplatedControl.CornerRadiusProperty, auxButton.GetResourceObservable(StringTable.uR()));
        auxButton.Click += OnNavigateClick;

        // The links label row carries one action button that navigates to the instances page,
        // while the news row is built with a label only.
        linksSection = BuildLinkRow(StringTable.ahk(), BuildActionButton(StringTable.ahL(), StringTable.Gl(), () => Nav.Go(K.Instances), false));
        newsSection = BuildLinkRow(StringTable.ahl());

        // The content panel receives the page itself, and its children are exactly the controls
        // that ComputeLayout positions.
        Content = new HomeContentPanel(this)
        {
            Children =
            {
                giveawayPanel, rootPanel, linksSection, linksGrid, linksHeader, serversGrid,
                dailySlot, friendsSlot, newsLabel, newsBody, newsSection, contentHost,
            },
        };

        // State.ServicesChanged is subscribed twice, so both RefreshAllSections and
        // OnServicesChanged run on each raise.
        Shell.Appearance.Changed += RefreshVisibleSections;
        Play.Changed += OnStatusChanged;
        State.FriendsChanged += OnLayoutChanged;
        State.ServicesChanged += RefreshAllSections;
        State.DiscordLinked += ShowSignedOutBar;

        // The timer starts at construction rather than in Shown, so OnRefreshTimerTick fires every
        // 30 seconds from then on.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        timer.Tick += OnRefreshTimerTick;
        timer.Start();

        State.AccountSwitched += OnAccountSwitched;
        State.CosmeticsChanged += OnForceRefresh;
        State.ServicesChanged += OnServicesChanged;
        State.AccountsChanged += OnSkinChanged;
    }

    public override Control FooterControl()
    {
        // The WhatsNew task is discarded, so the click handler returns without awaiting the
        // dialog.
        var button = Ui.Ui.Btn(StringTable.ahM(), StringTable.cN(), () => _ = WhatsNew.ShowAsync(), new[] { StringTable.F(), StringTable.uq() });
        button.Height = 22;
        button.MinHeight = 0;
        button.Padding = new Thickness(6, 0);
        button.VerticalAlignment = VerticalAlignment.Center;
        button.HorizontalAlignment = HorizontalAlignment.Left;
        return button;
    }

    /// <summary>
    /// Falls back to EnsureDefault when the saved selection does not resolve to an instance.
    /// </summary>
    private Instance GetSelectedInstance()
    {
        var core = State.Core;
        return core.Instances.Get(core.Settings.SelectedInstance) ?? core.Instances.EnsureDefault();
    }

    public override void Shown()
    {
        skinPreview.StartView(0);

        // The force flag is read before it is cleared so ReloadWornAsync still sees it.
        // accountUuid is stored first, so a later Shown with the same account and no force skips
        // the worn reload.
        if (forceRefresh || accountUuid != State.Account?.Uuid)
        {
            bool force = forceRefresh;
            forceRefresh = false;
            accountUuid = State.Account?.Uuid;
            LoadWorn(accountUuid);
            ReloadWornAsync(force);
        }

        // These rebuilds and loads run on every show, whether or not the account changed.
        RebuildPlayCard();
        RebuildRecentInstances();
        RebuildServers();
        RefreshServersAsync();
        BuildFriendsPanel();
        LoadDailyAsync();
        ReloadAsync();
    }

    /// <summary>
    /// Example: 1300x800 with no banner gives fullHeight 912, side 320, main 960, cellWidth 309.33,
    /// server row 84 and hero 320, so the grid starts at 800-320-72-84-40 = 284. That exceeds
    /// maxGrid 204, so the grid becomes 204, the gap grows to 28, and the hero takes the remaining
    /// 384.
    /// </summary>
    private List<(Control, Rect)> ComputeLayout(Size available)
    {
        double width = available.Width;
        double height = available.Height;
        // The size thresholds below are based on height + 112, not the raw available height.
        double fullHeight = height + 112;
        // The banner reserves 74 px but its rectangle is 58 tall, which leaves 16 px above the
        // hero.
        double bannerHeight = giveawayPanel.IsVisible ? 74 : 0;
        height -= bannerHeight;

        double sideWidth = width >= 1452 ? 360 : width >= 1202 ? 320 : 300;
        double mainWidth = Math.Max(360, width - edgePadding - sideWidth);
        // Three server cells share the main width, minus two 16 px column gaps.
        double cellWidth = (mainWidth - 32) / 3;
        double serverHeight = fullHeight >= 850 ? 84 : 72;
        double gap = 20;
        double heroHeight = Math.Clamp(260 + (fullHeight - 740) * 0.375, 250, 320);

        // The 72 is two headerHeight steps, one for the links label and one for the servers label,
        // plus the two gaps between sections.
        double gridHeight = height - heroHeight - 72 - serverHeight - 2 * gap;
        double minGrid = Math.Round(cellWidth * 0.58);
        double maxGrid = Math.Round(cellWidth * 0.66);
        if (gridHeight > maxGrid)
        {
            double extra = gridHeight - maxGrid;
            gridHeight = maxGrid;
            gap += Math.Min(extra, 16) / 2;
        }
        else if (gridHeight < minGrid)
        {
            // When the grid is short, the hero shrinks, but not below 250, to make room. The grid
            // then gets at least half a cell width, even if the column overflows.
            heroHeight = Math.Max(250, heroHeight - (minGrid - gridHeight));
            gridHeight = Math.Max(Math.Round(cellWidth * 0.5), height - heroHeight - 72 - serverHeight - 2 * gap);
        }
        gridHeight = Math.Round(gridHeight);
        gap = Math.Round(gap);
        // The hero is recomputed as the remainder, so the stacked heights sum to height unless the
        // 180 floor applies.
        heroHeight = Math.Max(180, height - 72 - serverHeight - 2 * gap - gridHeight);

        ApplySize(mainWidth, heroHeight);
        SetRowWidth(gridHeight);
        // Server cards use three columns when a cell is at least 270 wide, otherwise two.
        SetServerLayout(cellWidth >= 270 ? 3 : 2, serverHeight);

        double dailyHeight = 0;
        if (dailySlot.IsVisible)
        {
            // Measured at the side width with unbounded height to get its natural height.
            dailySlot.Measure(new Size(sideWidth, double.PositiveInfinity));
            dailyHeight = Math.Ceiling(dailySlot.DesiredSize.Height);
        }
        double dailyBlock = dailyHeight > 0 ? dailyHeight + sectionGap : 0;
        // Friends fill the hero's height minus the daily block.
        double friendsHeight = Math.Max(0, heroHeight - dailyBlock);
        LayoutFriendRows(friendsHeight);
        LayoutServerCards(gridHeight);

        newsBody.Measure(new Size(sideWidth, double.PositiveInfinity));
        // News is capped at the grid height, so the rows below keep their positions.
        double newsHeight = Math.Min(gridHeight, Math.Ceiling(newsBody.DesiredSize.Height));

        double linksTop = bannerHeight + heroHeight + gap;
        double gridTop = linksTop + headerHeight;
        double serversLabelTop = gridTop + gridHeight + gap;
        double serversTop = serversLabelTop + headerHeight;
        double sideLeft = mainWidth + edgePadding;

        return new List<(Control, Rect)>
        {
            (giveawayPanel, new Rect(0, 0, width, bannerHeight > 0 ? 58 : 0)),
            (rootPanel, new Rect(0, bannerHeight, mainWidth, heroHeight)),
            (linksSection, new Rect(0, linksTop, mainWidth, rowHeight)),
            (linksGrid, new Rect(0, gridTop, mainWidth, gridHeight)),
            (linksHeader, new Rect(0, serversLabelTop, mainWidth, rowHeight)),
            (serversGrid, new Rect(0, serversTop, mainWidth, serverHeight)),
            (dailySlot, new Rect(sideLeft, bannerHeight, sideWidth, dailyHeight)),
            (friendsSlot, new Rect(sideLeft, bannerHeight + dailyBlock, sideWidth, friendsHeight)),
            (newsLabel, new Rect(sideLeft, linksTop, sideWidth, rowHeight)),
            (newsBody, new Rect(sideLeft, gridTop, sideWidth, newsHeight)),
            (newsSection, new Rect(sideLeft, serversLabelTop, sideWidth, rowHeight)),
            (contentHost, new Rect(sideLeft, serversTop, sideWidth, serverHeight)),
        };
    }

    /// <summary>
    /// Builds a fixed-height row with the title in one column and the links, 16 px apart, in the
    /// next.
    /// </summary>
    private static Control BuildLinkRow(string title, params Control[] links)
    {
        var label = Ui.Ui.Text(title, new[] { StringTable.Ba() });
        var row = Ui.Ui.Row(16, links);
        row.VerticalAlignment = VerticalAlignment.Center;
        var grid = Ui.Ui.Cols(StringTable.Br(), new Control[] { label, row });
        grid.ColumnSpacing = 12;
        grid.Height = rowHeight;
        return grid;
    }

    /// <summary>
    /// The label and icons share one brush, so each hover color change recolors them together. A
    /// null icon adds only the label, and iconFirst decides which side the icon goes on.
    /// </summary>
    private static Button BuildActionButton(string text, string icon, Action onClick, bool iconFirst = false)
    {
        var handler = new HoverBrushHandler
        {
            ClickAction = onClick,
            TextBrush = new SolidColorBrush(Tokens.TextDim, 1),
        };
        var label = new TextBlock { Text = text, FontSize = 12.5, FontWeight = FontWeight.SemiBold, Foreground = handler.TextBrush };
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        if (icon != null && iconFirst)
            content.Children.Add(Icons.Make(icon, 14, handler.TextBrush, 2));
        content.Children.Add(label);
        if (icon != null && !iconFirst)
            content.Children.Add(Icons.Make(icon, 14, handler.TextBrush, 2));

        var button = Ui.Ui.Classes(new Button { Content = content, Height = rowHeight, Padding = new Thickness(0) }, new[] { StringTable.uq() });
        button.PointerEntered += handler.OnPointerEntered;
        button.PointerExited += handler.OnPointerExited;
        button.Click += handler.OnClicked;
        return button;
    }

    private static Control BuildCenteredText(string text)
    {
        var block = Ui.Ui.Paragraph(text, new[] { StringTable.E(), StringTable.F() });
        block.TextAlignment = TextAlignment.Center;
        block.HorizontalAlignment = HorizontalAlignment.Center;
        block.VerticalAlignment = VerticalAlignment.Center;
        return block;
    }

    /// <summary>
    /// HomeTransparent is read once, when the card is built, so changing it affects only cards
    /// built afterwards.
    /// </summary>
    private static Border WrapInCard(Control content, Thickness padding)
    {
        var card = Ui.Ui.Classes(new Border { Child = content, Padding = padding }, new[] { StringTable.BG() });
        if (App.State.Core.Settings.HomeTransparent)
            card.Background = Brushes.Transparent;
        return card;
    }

    /// <summary>
    /// Example: a hero 384 tall gives previewHeight min(364, 440) = 364 and previewWidth
    /// round(364*220/340) = 236. On a width of at least 720, the text starts at 20+236+14 = 270.
    /// Narrower widths hide the preview and start the text at 32.
    /// </summary>
    private void ApplySize(double width, double height)
    {
        headerWidth = width;
        bool wide = width >= 720;
        double previewHeight = Math.Min(height - 20, 440);
        double previewWidth = Math.Round(previewHeight * 220 / 340);
        double textLeft = wide ? 20 + previewWidth + 14 : 32;

        // Sizes, margins and visibility are reapplied only when the width or height differs from
        // the last call.
        if (lastLayoutSize.W != width || lastLayoutSize.H != height)
        {
            lastLayoutSize = (width, height);
            skinHost.IsVisible = wide;
            // The 0.5 tolerance keeps tiny height changes from resizing the preview.
            if (Math.Abs(skinPreview.Height - previewHeight) >= 0.5)
            {
                skinPreview.Height = previewHeight;
                skinPreview.Width = previewWidth;
            }
            skinHost.Margin = new Thickness(20, 0, 0, 4);
            heroHost.Margin = new Thickness(textLeft, 0, 28, 0);
            if (instanceNameText != null)
                instanceNameText.MaxWidth = Math.Max(200, width * 0.45);
        }

        // Measured on every call, even at an unchanged size, because the hero content can change
        // between layouts.
        heroHost.Measure(new Size(Math.Max(0, width - textLeft - 28), height));
        double textEdge = textLeft + heroHost.DesiredSize.Width;
        // NaN covers an edge never set. Otherwise a move of 1 px or more updates TextEdge and
        // shows the current picture again.
        if (Math.Abs(headerBackdrop.TextEdge - textEdge) >= 1 || double.IsNaN(headerBackdrop.TextEdge))
        {
            headerBackdrop.TextEdge = textEdge;
            var picture = headerBackdrop.Picture;
            if (picture != null)
                headerBackdrop.Show(picture);
        }
    }

    /// <summary>The text and icon brush of a link-style button: brighter while the pointer is over it.</summary>
    private sealed class HoverBrushHandler
    {
        /// <summary>
        /// Both fields are set by the initializer in BuildActionButton before any event handler is
        /// attached.
        /// </summary>
        public Action ClickAction = null!;
        public SolidColorBrush TextBrush = null!;

        internal void OnPointerEntered(object? sender, PointerEventArgs e) => TextBrush.Color = Tokens.Text;

        internal void OnPointerExited(object? sender, PointerEventArgs e) => TextBrush.Color = Tokens.TextDim;

        internal void OnClicked(object? sender, RoutedEventArgs e) => ClickAction();
    }
}
