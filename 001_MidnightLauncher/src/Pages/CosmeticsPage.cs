/*
 * Builds a page that shows a skin preview card beside a switchable content panel, in either a
 * tabbed library mode or a shop mode chosen at construction. The constructor lays out the preview,
 * its view buttons and a toolbar of tabs plus a search box, and subscribes to state events. Each
 * time the page is shown, Shown resets state, restores a cached library for the same account,
 * rebuilds the tab strip and either reattaches an open editor or calls ShowContent. ShowContent
 * picks the view for activeTab and swaps it into editorHost, keeping the scroll position when the
 * same view is rebuilt. Helpers snapshot a library as a string, filter and sort cosmetics, and
 * wait for a control's first layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using MidnightLauncher.Design;
using MidnightLauncher.Ui;
using Midnight.Launcher;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Services;
using T = Resources.StringTable;

namespace MidnightLauncher.Pages;

public sealed partial class CosmeticsPage : Page, IArgumentPage, IBackPage
{
    private readonly bool isShop;
    private readonly SkinPreview skinPreview = new()
    {
        MinHeight = 300,
        MaxFigureView = 300,
    };
    private readonly ContentControl editorHost = new();
    private readonly StackPanel mainPanel = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    private readonly TextBox searchBox = Ui.Ui.WithSearchIcon(new TextBox { Text = "", Watermark = T.mZ(), Width = 200, MaxLength = 40 });
    private readonly TextBlock headerLabel = Ui.Ui.Text(T.O(), T.K(), T.F());
    private readonly TextBlock footerLabel = Ui.Ui.Text(T.O(), T.E(), T.F());
    private readonly Border focusBorder = new() { Focusable = true, IsVisible = false };
    private readonly TextBlock liftText = Ui.Ui.Text(T.FG(), T.F());
    private readonly List<(string Id, Button Button)> chipButtons = [];
    private DispatcherTimer liftTimer;
    /// <summary>
    /// Holds the key of the current tab; Fresh, Open and ShowContent can all overwrite it, and
    /// ShowContent replaces keys the current user or mode may not open.
    /// </summary>
    private string activeTab = T.gc();
    /// <summary>
    /// Joined with activeTab in ShowContent to identify the current view, so changing either one
    /// counts as a different view.
    /// </summary>
    private string keyPrefix = T.PL();
    private CapeEditorView capeEditor;
    private EffectEditorView effectEditor;
    private TrimEditorView trimEditor;
    private WearableEditorView wearableEditor;
    private List<(JsonObject Parsed, byte[] Bytes)> modelFiles = [];
    private (JsonObject Parsed, byte[] Bytes)? pendingModel;
    private string SelectedPresetId;
    private Library library;
    private string lastStatus;
    private ServicesClient clientHandle;
    private bool isLoading;
    /// <summary>
    /// Static, so it outlives this page instance; Shown reuses its library only when the stored
    /// Name equals the account's Uuid.
    /// </summary>
    private static (string Name, Library Library, string Equipped)? cachedSession;
    private static ServicesClient sharedClient;
    internal const int PageSize = 25;
    private readonly Dictionary<string, int> tabIndexes = [];
    private string lastSearchKey;
    private ServicesClient activeClient;
    private readonly ComboBox armorPicker = new() { ItemsSource = ArmorPictures.Armors, SelectedItem = armorSelection, Width = 130 };
    private readonly StackPanel armorPanel;
    private Cosmetic selectedCosmetic;
    private string equippedSnapshot;
    private bool refreshPending;
    private Button liftUpButton;
    private Button liftDownButton;
    private readonly Button cancelButton;
    private readonly Button confirmButton;
    private readonly Button bodyElytraButton;
    private readonly Button backButton;
    private readonly Button bothElytraButton;
    private readonly Button backIconButton;
    private readonly Dictionary<string, WeakReference<CapeAnimation>> capeCache = [];
    private readonly Dictionary<string, Task<CapeAnimation>> capeLoads = [];
    private int loadVersion;
    private readonly TextBox searchBox2 = new() { Watermark = T.Zw(), Width = 180, MaxLength = 16 };
    private (string Path, byte[] Bytes, bool Arms)? loadedSkin;
    private string errorMessage;
    private bool isLoading2;
    private IDisposable refreshSubscription;
    private int requestId;
    private bool isEquipping;
    private string draftName;
    private readonly List<(string Id, Button Publish, Button Delete)> capeTiles = [];
    private readonly List<(string Id, Button Publish, Button Delete)> presetButtons = [];
    private bool hasPendingChanges;

    /// <summary>
    /// Passing shop as true fixes the page in shop mode: the starting tab changes, the tab toolbar
    /// is hidden and the root grid drops its row spacing.
    /// </summary>
    public CosmeticsPage(bool shop = false)
    {
        isShop = shop;
        if (shop) activeTab = T.cp();
        cancelButton = Ui.Ui.IconBtn(T.iP(), T.O(), ToggleElytraPreview, T.F());
        confirmButton = Ui.Ui.IconBtn(T.Be(), T.O(), ToggleShieldPreview, T.F());
        bodyElytraButton = Ui.Ui.Btn(T.HB(), T.Cb(), skinPreview.ShowFront, T.F());
        backButton = Ui.Ui.Btn(T.Gk(), T.ek(), skinPreview.ShowBack, T.F());
        bothElytraButton = Ui.Ui.IconBtn(T.Cb(), T.HB(), skinPreview.ShowFront, T.F());
        backIconButton = Ui.Ui.IconBtn(T.ek(), T.Gk(), skinPreview.ShowBack, T.F());
        // These two alternate buttons start hidden, so only the text variants of the front and
        // back buttons show at first.
        bothElytraButton.IsVisible = backIconButton.IsVisible = false;
        var actions = Ui.Ui.Row(6, bodyElytraButton, bothElytraButton, backButton, backIconButton,
            Ui.Ui.IconBtn(T.jz(), T.Oz(), ZoomIn, T.F()),
            Ui.Ui.IconBtn(T.Ka(), T.OZ(), ZoomOut, T.F()),
            Ui.Ui.IconBtn(T.bz(), T.aFI(), ResetPreviewView, T.F()),
            cancelButton, confirmButton);
        cancelButton.IsVisible = confirmButton.IsVisible = false;
        actions.HorizontalAlignment = HorizontalAlignment.Center;

        var grid = new Grid
        {
            RowDefinitions = RowDefinitions.Parse(T.aFi()),
            RowSpacing = 12,
        };
        var card = new Border
        {
            Child = skinPreview,
            ClipToBounds = true,
            BorderThickness = new Thickness(1),
            Background = Tokens.TopLight(Tokens.Mix(Tokens.Field, Tokens.SurfaceHover, 0.75), Tokens.Field, 0.85),
        };
        // Assigning through the binding indexer ties corner radius and border brush to dynamic
        // resources, so they follow resource changes instead of being read once.
        card[!Border.CornerRadiusProperty] = new DynamicResourceExtension(T.Gh());
        card[!Border.BorderBrushProperty] = new DynamicResourceExtension(T.EM());
        armorPicker.SelectionChanged += OnFilterChanged;
        armorPanel = Ui.Ui.Row(8, Ui.Ui.Text(T.aFJ(), T.F(), T.K()), armorPicker);
        foreach (var child in armorPanel.Children)
            child.VerticalAlignment = VerticalAlignment.Center;
        armorPanel.HorizontalAlignment = HorizontalAlignment.Center;
        armorPanel.IsVisible = false;
        Grid.SetRow(card, 1);
        Grid.SetRow(actions, 2);
        Grid.SetRow(focusBorder, 3);
        Grid.SetRow(armorPanel, 4);
        Grid.SetRow(footerLabel, 5);
        footerLabel.HorizontalAlignment = HorizontalAlignment.Center;
        BuildHeader();

        var label = Ui.Ui.Text(T.aFj(), T.Ba());
        headerLabel.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        grid.Children.Add(Ui.Ui.Col(2, label, headerLabel));
        grid.Children.Add(card);
        grid.Children.Add(actions);
        grid.Children.Add(focusBorder);
        grid.Children.Add(armorPanel);
        grid.Children.Add(footerLabel);
        searchBox.VerticalAlignment = VerticalAlignment.Center;
        searchBox.Width = 220;
        searchBox.TextChanged += OnSearchTextChanged;
        mainPanel.VerticalAlignment = VerticalAlignment.Center;
        var toolbar = Ui.Ui.Cols(T.Br(), mainPanel, searchBox);
        toolbar.ColumnSpacing = 12;
        toolbar.MinHeight = 38;
        toolbar.IsVisible = !shop;

        var body = Ui.Ui.Cols(T.yW(), Ui.Ui.Card(grid, 16, T.BG()), Ui.Ui.Card(editorHost, 16, T.BG()));
        body.ColumnSpacing = 20;
        // Below a width of 980, the column definitions switch and the editor moves to row 1,
        // column 0, below the preview card; at 980 or wider it sits beside the card in row 0,
        // column 1.
        body.SizeChanged += (_, e) =>
        {
            body.ColumnDefinitions = e.NewSize.Width < 980 ? ColumnDefinitions.Parse(T.BA()) : ColumnDefinitions.Parse(T.yW());
            Grid.SetRow(editorHost, e.NewSize.Width < 980 ? 1 : 0);
            Grid.SetColumn(editorHost, e.NewSize.Width < 980 ? 0 : 1);
        };
        var root = new Grid
        {
            RowDefinitions = RowDefinitions.Parse(T.BH()),
            RowSpacing = shop ? 0 : 16,
        };
        Grid.SetRow(body, 1);
        root.Children.Add(toolbar);
        root.Children.Add(body);
        Content = root;

        // Both handlers are attached once, per instance, in the constructor.
        State.AccountSwitched += HandleShown;
        State.ServicesChanged += RefreshOnActivate;
    }

    double StartYaw => 0;

    /// <summary>
    /// Puts tab and prefix back to their starting values, using the shop tab when the page was
    /// built in shop mode.
    /// </summary>
    public override void Fresh()
    {
        activeTab = isShop ? T.cp() : T.gc();
        keyPrefix = T.PL();
    }

    /// <summary>
    /// Ignored in shop mode and for any argument that is not a string. Five specific keys are
    /// treated as a prefix for the fallback tab; any other string becomes the tab itself, and
    /// ShowContent later falls back if that tab is not allowed.
    /// </summary>
    public void Open(object argument)
    {
        if (isShop || argument is not string key)
            return;
        if (key == T.aFK() || key == T.aFk() || key == T.aFL() || key == T.aFl() || key == T.aFM())
        {
            activeTab = T.gc();
            keyPrefix = key;
            return;
        }
        activeTab = key;
    }

    public override void Shown()
    {
        ResetMintForm();
        var account = State.Account;
        headerLabel.Text = account == null ? T.aFN() : account.Name + T.aFm();
        skinPreview.Animate = !App.ReduceMotion;
        skinPreview.StartView(StartYaw);
        LoadAccountAsync(account);
        // The cached library is used only when none is loaded yet, so a library already held by
        // this instance wins.
        if (library == null && cachedSession is { } session && session.Name == account?.Uuid)
            library = session.Library;
        RebuildSkinState();
        // Clearing the last key makes the next ShowContent treat its view as new, so it fades in
        // and no old scroll offset is restored.
        lastSearchKey = null;
        tabIndexes.Clear();
        RebuildTabs();
        // An open editor is put back as-is, so the list view is rebuilt only when no editor is
        // open.
        if (OpenEditorView is { } editor)
            editorHost.Content = editor;
        else
            ShowContent(true);
        ReloadLibraryAsync();
    }

    /// <summary>
    /// Returns the first non-null editor in the order cape, effect, trim, wearable, or null when
    /// none is open.
    /// </summary>
    Control OpenEditorView => capeEditor ?? effectEditor ?? trimEditor ?? (Control)wearableEditor;

    /// <summary>
    /// True only on the fallback tab and only when the search text is non-blank after trimming.
    /// </summary>
    bool Searching => activeTab == T.gc() && (searchBox.Text?.Trim() ?? T.O()).Length > 0;

    /// <summary>
    /// Returns a task that completes once the control reports a viewport with positive width and
    /// height, or after two seconds, whichever comes first.
    /// </summary>
    internal static Task WaitForLayout(Control control)
    {
        var completion = new TaskCompletionSource();
        bool ready = false;
        control.EffectiveViewportChanged += OnViewportChanged;
        DispatcherTimer.RunOnce(OnTimeout, TimeSpan.FromSeconds(2));
        return completion.Task;

        void OnViewportChanged(object sender, EffectiveViewportChangedEventArgs e)
        {
            // The ready flag and the unsubscribe stop a second event from acting after completion.
            if (ready || e.EffectiveViewport.Width <= 0 || e.EffectiveViewport.Height <= 0)
                return;
            ready = true;
            control.EffectiveViewportChanged -= OnViewportChanged;
            completion.TrySetResult();
        }

        // Also fires when the viewport event already completed the task; TrySetResult then does
        // nothing, so completing twice is harmless.
        void OnTimeout()
        {
            control.EffectiveViewportChanged -= OnViewportChanged;
            completion.TrySetResult();
        }
    }

    /// <summary>
    /// Produces the equipped state as JSON, then one line per cosmetic with its fields joined by
    /// '|'. Libraries with equal field values give equal strings, which lets ShowContent store a
    /// snapshot in equippedSnapshot.
    /// </summary>
    static string SerializeLibrary(Library library)
    {
        var builder = new StringBuilder(JsonSerializer.Serialize(library.Equipped, Json.Options));
        foreach (var cosmetic in library.Cosmetics)
        {
            builder.Append('\n').Append(cosmetic.Id).Append('|')
                .Append(cosmetic.Type).Append('|')
                .Append(cosmetic.Name).Append('|')
                .Append(cosmetic.TextureHash).Append('|')
                .Append(cosmetic.TextureUrl).Append('|')
                .Append(cosmetic.AnimationUrl).Append('|')
                .Append(cosmetic.Availability).Append('|')
                .Append(cosmetic.Slot).Append('|')
                .Append(cosmetic.ModelUrl).Append('|')
                .Append((object)cosmetic.Price).Append('|')
                .Append((object)cosmetic.Sale).Append('|')
                .Append(cosmetic.Owned).Append('|')
                .Append(cosmetic.Equipped).Append('|')
                .Append((object)cosmetic.LimitedUntil?.Ticks).Append('|')
                .Append(cosmetic.LimitedLabel);
            // Effect and Trim add a field only when present, so lines for the same library can
            // differ in field count.
            if (cosmetic.Effect != null)
                builder.Append('|').Append(JsonSerializer.Serialize(cosmetic.Effect, Json.Options));
            if (cosmetic.Trim != null)
                builder.Append('|').Append(JsonSerializer.Serialize(cosmetic.Trim, Json.Options));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Clears and refills the tab strip; in shop mode the strip is hidden and no tabs are built.
    /// </summary>
    private void RebuildTabs()
    {
        mainPanel.Children.Clear();
        searchBox.IsVisible = !isShop && activeTab == T.gc();
        if (isShop)
        {
            mainPanel.IsVisible = false;
            return;
        }
        var tabs = new List<(string Key, string Label)>
        {
            (T.gc(), T.CL()),
            (T.aFn(), T.aFO()),
            (T.aFo(), T.aFP()),
        };
        // A fourth tab appears only when the services user is marked Studio; a null user counts as
        // not Studio.
        if (State.ServicesUser?.Studio ?? false)
            tabs.Add((T.oY(), T.Pn()));
        foreach (var (key, label) in tabs)
        {
            // Picks an icon per tab key; the fallback tab and any unlisted key get the last icon.
            string icon = key == T.aFn() ? T.iv()
                : key == T.aFo() ? T.cX()
                : key == T.oY() ? T.Jr()
                : T.cN();
            // A tab click goes through LoadContentAsync, which asks before an open editor's unsaved
            // work is dropped.
            mainPanel.Children.Add(Ui.Ui.Tab(label, icon, key == activeTab, () => _ = LoadContentAsync(key), false));
        }
    }

    /// <summary>
    /// Records the active services client and a snapshot of the library, then builds the view for
    /// activeTab. Scroll position is carried over only when the tab-and-prefix key matches the last
    /// one shown.
    /// </summary>
    private void ShowContent(bool animate = true)
    {
        activeClient = State.Services;
        equippedSnapshot = library == null ? null : SerializeLibrary(library);
        chipButtons.Clear();
        // Because && binds tighter than ||, this reads as Studio tab without a Studio user, or
        // shop tab outside shop mode; either case drops back to the fallback tab.
        if (activeTab == T.oY() && State.ServicesUser?.Studio != true || activeTab == T.cp() && !isShop)
            activeTab = T.gc();
        string key = activeTab + T.di() + keyPrefix;
        bool sameView = key == lastSearchKey;
        Vector? offset = null;
        if (sameView && editorHost.Content is Control previous && FindScrollViewer(previous) is { } previousScroll)
            offset = previousScroll.Offset;
        lastSearchKey = key;

        Control view;
        if (activeTab == T.oY())
            view = new StudioView(this);
        else if (activeTab == T.cp())
            view = new ShopView(this);
        else if (activeTab == T.aFn())
            view = SkinsPanel();
        else if (activeTab == T.aFo())
            view = BuildPresetsView();
        else
            view = BuildCategoryLayout();
        editorHost.Content = view;

        // The saved offset is applied after the new view's first layout pass, since setting it
        // earlier could be clamped before the content has a size. A zero offset is not restored.
        if (offset is { Y: > 0 } saved && editorHost.Content is Control content && FindScrollViewer(content) is { } scroll)
        {
            scroll.LayoutUpdated += OnLayoutUpdated;

            void OnLayoutUpdated(object sender, EventArgs e)
            {
                scroll.LayoutUpdated -= OnLayoutUpdated;
                scroll.Offset = saved;
            }
        }
        // Rebuilding the same view skips the fade so in-place refreshes do not flicker.
        if (animate && !sameView)
            Ui.Ui.FadeIn(editorHost, 4, 150);
    }

    private bool IsFavorite(Cosmetic cosmetic) =>
        State.Core.Settings.FavoriteCosmetics.Contains(cosmetic.Id);

    private List<Cosmetic> SortCosmetics(IEnumerable<Cosmetic> cosmetics) =>
        cosmetics.Where(MatchesNameFilter).OrderBy(SortRank).ToList();

    /// <summary>
    /// The query only applies on the fallback tab; a query that trims to nothing matches every
    /// text, otherwise the match is a case-insensitive substring test.
    /// </summary>
    private bool MatchesSearch(string text)
    {
        string query = activeTab == T.gc() ? searchBox.Text?.Trim() ?? T.O() : T.O();
        return query.Length == 0 || (text ?? T.O()).Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null unless a search is active and found zero items; then it returns a state control
    /// that quotes the trimmed search text.
    /// </summary>
    private Control CreateSearchState(int count)
    {
        if (count != 0 || !Searching)
            return null;
        return Ui.Ui.State(T.iT(), T.wL(), T.pA() + searchBox.Text.Trim() + T.pa(), null, false);
    }

    /// <summary>
    /// For the filled variant, the first path's fill is bound to a resource observable at
    /// local-value priority, so it follows theme changes. This happens only if the icon is a
    /// Viewbox holding a Canvas whose first child is a Path.
    /// </summary>
    private static Control CreateThemedIcon(bool filled)
    {
        var icon = Icons.Themed(T.fV(), filled ? T.h() : T.BW(), 14, 2);
        if (filled && icon is Viewbox { Child: Canvas canvas } && canvas.Children[0] is Avalonia.Controls.Shapes.Path path)
            path.Bind(Shape.FillProperty, path.GetResourceObservable(T.h()), BindingPriority.LocalValue);
        return icon;
    }

    /// <summary>
    /// Returns the control itself when it is a ScrollViewer, else the first ScrollViewer among its
    /// logical descendants, else null.
    /// </summary>
    private static ScrollViewer FindScrollViewer(Control control) =>
        control as ScrollViewer ?? control.GetLogicalDescendants().OfType<ScrollViewer>().FirstOrDefault();
}
