/*
 * Builds the detail page for one game instance: a hero card with a backdrop, title, status line
 * and action buttons, and below it a library area (a search header over a drop-zone body) with a
 * side column to its right. The constructor creates the whole control tree once and subscribes to
 * play-state and content-change events. The host must call Shown to fill the header, tabs and
 * overview and then display the current tab. Sizes are recomputed from the page and window size,
 * and content refreshes compare a snapshot signature first and keep the scroll position across
 * rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using MidnightLauncher.Design;
using MidnightLauncher.Ui;
using Midnight.Launcher.Content;
using Midnight.Launcher.Instances;
using Resources;

namespace MidnightLauncher.Pages;

public sealed partial class InstanceView : UserControl
{
    readonly Instance instance;
    readonly Action BackAction;
    readonly ContentControl BodyHost = new();
    readonly ContentControl HeaderLeadSlot = new();
    readonly ContentControl HeaderTrailSlot = new();
    readonly Border HeroBorder;
    readonly InstanceBackdrop Backdrop;
    readonly ContentControl TitleSlot = new();
    readonly ContentControl StatusSlot = new();
    readonly StackPanel ActionStack;
    readonly ContentControl ActionsSlot = new();
    readonly Button MenuButton;
    readonly ContentControl RootHost = new();
    readonly Border HiddenProbe;
    readonly Grid BottomRow;
    TextBox? DetailTextBox;
    /// <summary>
    /// Width for DetailTextBox. ApplyLayoutMetrics sets it to 220 or 272 and stores it so a text
    /// box created later can use the current value.
    /// </summary>
    double SearchWidth = 220;
    double DefaultRowHeight = 56;
    string CurrentTab = StringTable.QI();
    string CurrentSubTab = StringTable.PL();
    string SearchText = StringTable.O();
    List<InstalledContent>? InstalledContent;
    /// <summary>
    /// Names are compared case-insensitively, so two entries that differ only in letter case count
    /// as one.
    /// </summary>
    readonly HashSet<string> ChangedNames = new(StringComparer.OrdinalIgnoreCase);
    bool IsRefreshSuspended;
    bool ContentLoaded;
    Vector? PendingScroll;
    bool IsMenuOpen;
    bool IsDragActive;
    /// <summary>
    /// Holds the content signature that RefreshIfVisible compares against BuildContentSignature.
    /// While the two are equal, no refresh happens.
    /// </summary>
    string ContentFolder = StringTable.O();
    public const double HeroRim = 1;
    FolderWatch? FolderWatcher;
    ScrollViewer? ContentScroll;
    /// <summary>
    /// Takes priority over the live ScrollViewer offset in GetSavedScrollOffset.
    /// </summary>
    Vector? PendingScrollOffset;

    public InstanceView(Instance instance, Action back, string? tab = null)
    {
        this.instance = instance;
        BackAction = back;
        (CurrentTab, CurrentSubTab) = SplitTab(tab ?? StringTable.QI());
        var rounded = Tokens.Round(18);
        // The radius is reduced by the 1-unit rim so the backdrop's curve sits inside the border's
        // stroke. It is clamped at 0 so a very small token value cannot give a negative radius.
        Backdrop = new InstanceBackdrop { Placement = BackdropPlacement.Hero, CornerRadius = new CornerRadius(Math.Max(0, rounded - HeroRim)), InstanceId = instance.Id };

        Button play = Ui.Ui.Tip(Ui.Ui.Btn(StringTable.ei(), StringTable.JL(), InvokeRefresh, new[] { StringTable.F(), StringTable.gN() }), StringTable.nA());
        play.HorizontalAlignment = HorizontalAlignment.Left;
        play.VerticalAlignment = VerticalAlignment.Top;
        MenuButton = Ui.Ui.Tip(Ui.Ui.Btn(StringTable.Nt(), StringTable.gf(), null, new[] { StringTable.F(), StringTable.gN() }), StringTable.Nt());
        MenuButton.HorizontalAlignment = HorizontalAlignment.Right;
        MenuButton.VerticalAlignment = VerticalAlignment.Top;
        MenuButton.Click += OnRequestSave;

        ActionStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Children = { TitleSlot, StatusSlot } };
        ActionsSlot.HorizontalAlignment = HorizontalAlignment.Right;
        ActionsSlot.VerticalAlignment = VerticalAlignment.Bottom;

        Grid hero = new()
        {
            Margin = new Thickness(24),
            Children =
            {
                play,
                MenuButton,
                ActionStack,
                ActionsSlot,
            }
        };

        // An invisible 1x1 element pinned bottom-right, 24 units in from the right edge. Opacity 0
        // and no hit testing keep it out of sight and out of input.
        HiddenProbe = new Border { Width = HeroRim, Height = HeroRim, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 24, 0), Opacity = 0, IsHitTestVisible = false };
        HeroBorder = new Border
        {
            Child = new Panel { Children = { Backdrop, hero, HiddenProbe } },
            CornerRadius = new CornerRadius(rounded),
            BorderThickness = new Thickness(1),
            Height = 260,
        };
        // Binding through resource observables, rather than reading the values once, lets shadow,
        // background and border follow later resource changes.
        HeroBorder.Bind(Border.BoxShadowProperty, HeroBorder.GetResourceObservable(StringTable.Go()));
        HeroBorder.Bind(Border.BackgroundProperty, HeroBorder.GetResourceObservable(StringTable.Fz()));
        HeroBorder.Bind(Border.BorderBrushProperty, HeroBorder.GetResourceObservable(StringTable.fA()));

        HeaderTrailSlot.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(HeaderTrailSlot, 1);
        Grid search = new()
        {
            Height = 38,
            ColumnDefinitions = ColumnDefinitions.Parse(StringTable.Br()),
            ColumnSpacing = 12,
            Children = { HeaderLeadSlot, HeaderTrailSlot }
        };
        DropZone drop = new(BodyHost, CreateDropOffer, ImportDroppedFiles);
        Border content = Ui.Ui.Classes(new Border { Child = drop, Padding = new Thickness(10, 16) }, new[] { StringTable.BG() });
        Grid library = new()
        {
            RowDefinitions = RowDefinitions.Parse(StringTable.BH()),
            RowSpacing = 12,
            Children =
            {
                search,
                content
            }
        };
        // The library grid's second row holds the drop-zone content, under the search header.
        Grid.SetRow(content, 1);

        RootHost.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        RootHost.VerticalContentAlignment = VerticalAlignment.Stretch;
        BottomRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(StringTable.na()),
            ColumnSpacing = 20,
            Children = { library, RootHost }
        };
        // ApplyLayoutMetrics indexes ColumnDefinitions[1], so the parsed column string must yield
        // at least two columns.
        Grid.SetColumn(RootHost, 1);

        Grid layout = new()
        {
            RowDefinitions = RowDefinitions.Parse(StringTable.BH()),
            RowSpacing = 16,
            Children =
            {
                HeroBorder,
                BottomRow
            }
        };
        Grid.SetRow(BottomRow, 1);
        layout.SizeChanged += OnSizeChanged;
        Content = layout;

        // These are static events, and they keep a reference to this view for as long as the
        // handlers stay attached.
        Play.Changed += OnInstanceUpdated;
        AttachedToVisualTree += OnAttached;
        DetachedFromVisualTree += OnDetached;
        ContentManager.Changed += PostToUi;
    }

    void ApplyLayoutMetrics(Size size)
    {
        // Adds 48 to the measured width before it is compared with the breakpoints.
        var Width = size.Width + 48;
        // Prefers the top-level window height. Before the view is attached, or while that height
        // is 0, it falls back to the layout height plus 104.
        var viewHeight = TopLevel.GetTopLevel(this)?.Bounds.Height > 0 ? TopLevel.GetTopLevel(this)!.Bounds.Height : size.Height + 104;
        var targetHeight = HeroHeight(viewHeight);
        // The 0.5 tolerance skips assignments that would only repeat a nearly equal value, so each
        // size change does not trigger a new layout pass.
        if (Math.Abs(HeroBorder.Height - targetHeight) > 0.5)
            HeroBorder.Height = targetHeight;
        // Example: a layout width of 1400 gives 1448, which is at least 1250 but below 1500, so
        // the side column becomes 320 and SearchWidth stays 220.
        var targetWidth = Width >= 1500 ? 360 : Width >= 1250 ? 320 : 300;
        if (Math.Abs(BottomRow.ColumnDefinitions[1].Width.Value - targetWidth) > 0.5)
            BottomRow.ColumnDefinitions[1].Width = new GridLength(targetWidth);
        SearchWidth = Width >= 1500 ? 272 : 220;
        if (DetailTextBox is not null && Math.Abs(DetailTextBox.Width - SearchWidth) > 0.5)
            DetailTextBox.Width = SearchWidth;
        // Example: a width of 1400 gives floor(1352 * 0.45) = floor(608.4) = 608. Narrow layouts
        // never go below 260.
        var heroWidth = Math.Max(260, Math.Floor((size.Width - 48) * 0.45));
        if (Math.Abs(ActionStack.MaxWidth - heroWidth) > 0.5)
            ActionStack.MaxWidth = heroWidth;
    }

    /// <summary>
    /// Grows by 1 unit for every 4 units of window height above 740, then clamps and rounds.
    /// Example: 740 gives 260, 900 gives 300, and 600 gives 225, which clamps to 250.
    /// </summary>
    public static double HeroHeight(double windowHeight) => Math.Round(Math.Clamp(260 + (windowHeight - 740) / 4, 250, 300));

    /// <summary>
    /// Gives the picture area inside the hero rim. Without a window it uses 1132 x 740, which
    /// yields (1130, 258) because HeroHeight(740) is 260 and the rim is removed on both sides.
    /// </summary>
    public static Size HeroPictureSize()
    {
        var Window = MainWindow.Instance;
        var Width = Window?.PageWidth is > 0 ? Window.PageWidth : 1132;
        var viewHeight = Window?.Bounds.Height is > 0 ? Window.Bounds.Height : 740;
        var Height = HeroHeight(viewHeight);
        return new Size(Width - HeroRim * 2, Height - HeroRim * 2);
    }

    static (string tab, string category) SplitTab(string tab)
    {
        // These three values are sub-categories of the default tab, so they select that tab and
        // keep the value as the category.
        if (tab == StringTable.Qi() || tab == StringTable.NZ() || tab == StringTable.QJ())
            return (StringTable.QI(), tab);
        // These three values are top-level tabs and get the default category. Any other input gets
        // both defaults.
        if (tab == StringTable.Nz() || tab == StringTable.Qj() || tab == StringTable.EV())
            return (tab, StringTable.PL());
        return (StringTable.QI(), StringTable.PL());
    }

    /// <summary>
    /// The order matters: header and tabs are built before the overview, and ShowTab(…, true) then
    /// fills the body for the current tab.
    /// </summary>
    public void Shown()
    {
        BuildHeader();
        BuildTabs();
        BuildOverview();
        ShowTab(CurrentTab, true);
    }

    /// <summary>
    /// Stops the folder watcher, so no refresh work runs while the page is not displayed.
    /// </summary>
    public void Hidden() => StopFolderWatch();

    public string Hint
    {
        get
        {
            if (CurrentTab == StringTable.QI())
            {
                // A sub-tab that parses as a content type picks the hint by type. Mods get their
                // own text, and every other type shares one.
                ContentType? type = ParseContentType(CurrentSubTab);
                if (type.HasValue)
                    return type.Value == ContentType.Mod ? StringTable.QK() : StringTable.QL();
                // With no parseable type, whether the instance has a loader decides the hint.
                return instance.Loader != null ? StringTable.Qk() : StringTable.QL();
            }
            if (CurrentTab == StringTable.Nz()) return StringTable.Ql();
            if (CurrentTab == StringTable.Qj()) return StringTable.QM();
            if (CurrentTab == StringTable.EV()) return StringTable.nC();
            // Tabs that are not listed fall back to this value.
            return StringTable.O();
        }
    }

    public void AccountChanged()
    {
        BuildHeader();
    }

    /// <summary>
    /// A pending offset that has not yet been applied wins over the live offset, so two quick
    /// rebuilds in a row do not lose the original scroll position.
    /// </summary>
    Vector? GetSavedScrollOffset() => PendingScrollOffset ?? ContentScroll?.Offset;

    void StopFolderWatch()
    {
        FolderWatcher?.Dispose();
        FolderWatcher = null;
    }

    /// <summary>
    /// Each access constructs a new ContentManager for this instance; nothing is cached.
    /// </summary>
    ContentManager Manager => new(instance);

    string BuildContentSignature()
    {
        ContentSnapshotProvider snapshot = new() { Contents = Manager };
        // Concatenates one snapshot string per content type, in the order of AllContentTypes, into
        // a single comparable signature.
        return string.Concat(AllContentTypes.Select(snapshot.GetSnapshot));
    }

    void RefreshIfVisible()
    {
        // Bails out when the view is off the default tab, refresh is suspended, the menu is open,
        // a drag is in progress, the view is hidden, or the signature matches the stored one. Only
        // the signature check requires building snapshots.
        if (CurrentTab != StringTable.QI() || IsRefreshSuspended || IsMenuOpen || IsDragActive || !IsEffectivelyVisible || BuildContentSignature() == ContentFolder) return;
        // The scroll offset is captured before ShowTab replaces the body.
        PendingScroll = GetSavedScrollOffset();
        ShowTab(CurrentTab, false);
    }

    void BuildHeader()
    {
        // The scope object carries the view and instance into the click handlers created below.
        HeaderScope scope = new() { View = this, TargetInstance = instance };
        TextBlock title = Ui.Ui.Classes(new TextBlock { Text = scope.TargetInstance.Name, TextTrimming = TextTrimming.CharacterEllipsis }, new[] { StringTable.nc() });
        PillRow pills = InstanceParts.Pills(scope.TargetInstance, true);
        pills.HorizontalAlignment = HorizontalAlignment.Left;
        pills.Margin = new Thickness(0, 12, 0, 0);
        TitleSlot.Content = new StackPanel { Children = { title, pills } };
        BuildStatusLine();
        double tokenValue = Tokens.Round(12);
        Control? boost = null;
        // The boost toggle exists only for Fabric instances. Otherwise boost stays null inside the
        // row's nullable control array.
        if (scope.TargetInstance.HasFabric)
        {
            Button boostButton = Ui.Ui.Tip(Ui.Ui.Btn(StringTable.Qm(), StringTable.fP(), null, new[] { scope.TargetInstance.Boost ? StringTable.ge() : StringTable.gN() }), StringTable.QN());
            boostButton.Height = 48;
            boostButton.Padding = new Thickness(16, 0);
            boostButton.CornerRadius = new CornerRadius(tokenValue);
            boostButton.Click += scope.OnBoostToggled;
            boost = boostButton;
        }
        Button add = Ui.Ui.IconBtn(StringTable.dH(), StringTable.Qn(), scope.OpenFolder, new[] { StringTable.gN() });
        scope.ActionButton = Ui.Ui.IconBtn(StringTable.Eq(), StringTable.nF(), null, new[] { StringTable.gN() });
        scope.ActionButton.Click += scope.OnButtonClicked;
        foreach (Button button in new[] { add, scope.ActionButton })
        {
            // The folder and action buttons are made 48x48 squares so they match the 48-unit
            // height of the boost and play buttons.
            button.Width = button.Height = 48;
            button.CornerRadius = new CornerRadius(tokenValue);
        }
        Button start = InstancesPage.CreatePlayButton(scope.TargetInstance, true, 15);
        start.Classes.Add(StringTable.Fj());
        start.MinWidth = 168;
        start.Height = 48;
        // Slot order is boost, folder, action, play.
        ActionsSlot.Content = Ui.Ui.Row(8, new Control?[] { boost, add, scope.ActionButton, start });
    }

    void BuildStatusLine()
    {
        Instance target = instance;
        (string title, string dot) = Play.PhaseOf(target) switch
        {
            Play.Phase.Running => (StringTable.dO(), StringTable.ll()),
            Play.Phase.Preparing or Play.Phase.Downloading or Play.Phase.Launching => (Play.ActionOf(target).Item1, StringTable.h()),
            Play.Phase.NeedsInstall => (StringTable.QO(), StringTable.BW()),
            Play.Phase.NeedsUpdate => (StringTable.Qo(), StringTable.h()),
            _ => (StringTable.nH(), StringTable.ll()),
        };
        InlineCollection inlines = new() { new Run(title) { Foreground = InstanceParts.Res(StringTable.EJ()) } };
        // A missing LastPlayed gets its own text. Otherwise a prefix is joined with
        // InstanceParts.When.
        AppendSeparatedRun(target.LastPlayed is null ? StringTable.NQ() : StringTable.nh() + InstanceParts.When(target.LastPlayed), ref inlines);
        // Play time is shown only from 60 seconds on. For example, 45 seconds adds no duration
        // run.
        if (target.PlaySeconds >= 60) AppendSeparatedRun(Ui.Ui.Duration(target.PlaySeconds) + StringTable.QP(), ref inlines);
        TextBlock status = new() { VerticalAlignment = VerticalAlignment.Center, FontSize = 13, FontWeight = FontWeight.Medium, Inlines = inlines, TextTrimming = TextTrimming.CharacterEllipsis };
        status.Bind(TextBlock.ForegroundProperty, status.GetResourceObservable(StringTable.fw()));
        Grid row = Ui.Ui.Cols(StringTable.BH(), new Control[] { Ui.Ui.Dot(dot, 7), status });
        row.ColumnSpacing = 8;
        row.Margin = new Thickness(0, 14, 0, 0);
        StatusSlot.Content = row;
    }

    void OnInstanceStateChanged(string id)
    {
        // Events for other instances are ignored, and the status line is rebuilt only while this
        // instance's state reports Busy.
        if (id == instance.Id && Play.StateOf(instance).Busy)
            BuildStatusLine();
    }

    /// <summary>
    /// Fact takes its arguments in value, label order, the reverse of this method's parameters.
    /// </summary>
    static Control CreateFact(string label, string value) => Ui.Ui.Fact(value, label, false);

    void ShowContextMenu(Control anchor)
    {
        InstanceMenuActions actions = new() { View = this };
        // The menu opens below the anchor, with its right edge aligned to the anchor.
        actions.Menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        actions.AddMenuItem(StringTable.eP(), StringTable.eo(), actions.RefreshInstance, false);
        actions.AddMenuItem(StringTable.Nr(), StringTable.Jr(), actions.RenameAsync, false);
        actions.AddMenuItem(StringTable.NS(), StringTable.dG(), actions.DuplicateInstanceAsync, false);
        actions.AddMenuItem(instance.Pinned ? StringTable.NT() : StringTable.Ns(), StringTable.Ho(), actions.TogglePinned, false);
        // The group submenu is given an empty callback, so nothing on this page reacts after a
        // group is chosen.
        actions.Menu.Items.Add(InstancesPage.CreateGroupMenuItem(instance, () => { }));
        actions.AddMenuItem(StringTable.Nt(), StringTable.gf(), actions.RefreshDetails, false);
        // As in the header, the Fabric-only entry appears only when HasFabric is true.
        if (instance.HasFabric) actions.AddMenuItem(StringTable.Qp(), StringTable.EQ(), actions.ReloadSummary, false);
        actions.AddMenuItem(StringTable.QQ(), StringTable.gg(), actions.ExportInstance, false);
        actions.AddMenuItem(StringTable.Qq(), StringTable.bz(), actions.ChangeVersionMenuAsync, false);
        actions.AddMenuItem(StringTable.Eb(), StringTable.dX(), actions.RepairInstance, false);
        actions.AddMenuItem(StringTable.dg(), StringTable.dH(), actions.OpenGameFolderFromMenu, false);
        actions.Menu.Items.Add(new Separator());
        // A separator is placed before the delete entry, and this is the only entry that passes
        // true as the last argument.
        actions.AddMenuItem(StringTable.Nu(), StringTable.Er(), actions.DeleteMenuAsync, true);
        actions.Menu.ShowAt(anchor);
    }
}
