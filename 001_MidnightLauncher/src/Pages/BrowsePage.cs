/*
 * Searches Modrinth for mods, resource packs and shaders, lists the hits page by page, opens a
 * detail dialog per project and installs a project into one or more chosen instances. Shown picks
 * the target instance, loads the game-version list and builds the tabs and filter column, then
 * calls Load(0). Every filter change also calls Load(0), and typing does so after a 300 ms pause.
 * Load cancels any earlier search through cts and rebuilds the result cards and pager. Each
 * install button registers a rebuild callback in rebuilders, and after an install or a closed
 * detail dialog RefreshInstalled re-reads installed projects and every callback redraws its
 * button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Midnight.Launcher;
using Midnight.Launcher.Content;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Minecraft;
using Resources;

namespace MidnightLauncher.Pages;

using MidnightLauncher.Design;
using MidnightLauncher.Ui;
using Ui = MidnightLauncher.Ui.Ui;

/// <summary>
/// Der Inhaltsbrowser: Mods, Resourcepacks und Shader von Modrinth, mit Detailansicht und
/// Installation in ausgewählte Instanzen.
/// </summary>
public sealed class BrowsePage : Page, IArgumentPage
{
    /// <summary>Höhe der Suchleiste in Pixeln.</summary>
    private const double BarHeight = 38;
    /// <summary>Breite der Filterspalte in Pixeln.</summary>
    private const double FilterWidth = 244;
    /// <summary>Abstand zwischen den Hauptbereichen in Pixeln.</summary>
    private const double Gap = 16;
    /// <summary>Höhe einer Eintragszeile in Pixeln.</summary>
    private const double ResultRowHeight = 90;
    /// <summary>Breite der Seitenspalte der Detailansicht in Pixeln.</summary>
    private const double DetailSideWidth = 352;
    /// <summary>Maximale Breite des Detaildialogs in Pixeln.</summary>
    private const double DetailMaxWidth = 1200;
    /// <summary>Breite des Instanzauswahl-Dialogs in Pixeln.</summary>
    private const double SheetWidth = 460;

    /// <summary>
    /// Game-version manifest, loaded once by LoadVersions; an empty list means it has not loaded
    /// yet, so a later Shown tries again.
    /// </summary>
    private List<GameVersionEntry> versions = [];
    /// <summary>
    /// When true, the version dropdown also lists manifest entries of a second type; toggled by a
    /// checkbox in the filter column.
    /// </summary>
    private bool snapshots;
    private ContentType type;
    /// <summary>
    /// Instance the result cards check and install against; Open sets it, but Shown replaces it
    /// every time the page appears.
    /// </summary>
    private Instance instance;
    /// <summary>
    /// Key from Sortings passed to the search; Fresh resets it to the first key.
    /// </summary>
    private string sorting = StringTable.adI();
    /// <summary>
    /// Selected category values for the current content type; the search gets null instead of an
    /// empty list.
    /// </summary>
    private readonly HashSet<string> categories = [];
    /// <summary>
    /// Selected game versions; the dropdown keeps at most one, but Open can seed it from an
    /// instance.
    /// </summary>
    private readonly HashSet<string> gameVersions = [];
    /// <summary>
    /// Loader id filter, null for any loader; the search only uses it while the type is Mod.
    /// </summary>
    private string loader;
    /// <summary>
    /// Zero-based page index; the search offset is page * PageSize.
    /// </summary>
    private int page;
    private const int PageSize = 50;
    /// <summary>
    /// Hit count of the last successful search, read by BuildPager.
    /// </summary>
    private int total;
    private readonly ContentControl tabsContent = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly ContentControl filtersContent = new();
    private readonly StackPanel results = new();
    private readonly ContentControl pagerContent = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Grid footer;
    private readonly TextBox search;
    private readonly ComboBox sortBox;
    private readonly TextBlock count = Ui.Text(StringTable.O(), StringTable.E(), StringTable.F());
    private readonly ScrollViewer resultsScroll;
    /// <summary>
    /// True while code sets the search box or sort box itself, so Debounce and SortChanged don't
    /// start a search.
    /// </summary>
    private bool filling;
    /// <summary>
    /// Pending one-shot timer of the debounce; each keystroke disposes it and starts a new one.
    /// </summary>
    private IDisposable debounce;
    /// <summary>
    /// Token source of the running Load; a newer Load cancels it, and Load clears it only if no
    /// newer Load replaced it.
    /// </summary>
    private CancellationTokenSource cts;
    /// <summary>
    /// Snapshot of every instance with its installed project ids, refreshed by RefreshInstalled and
    /// read by InstalledEverywhere.
    /// </summary>
    private List<(Instance Instance, HashSet<string> Projects)> instances = [];
    // Projekte, deren Installation gerade läuft.
    private readonly HashSet<string> installing = [];
    /// <summary>
    /// Callbacks that redraw each visible install button; Load empties the list because the cards
    /// they belong to are thrown away.
    /// </summary>
    private readonly List<Action> rebuilders = [];

    /// <summary>
    /// Sort keys with display names; the sort box shows the names in this order, so its
    /// SelectedIndex maps straight back to a key.
    /// </summary>
    private static readonly (string Key, string Name)[] Sortings =
    [
        (StringTable.adI(), StringTable.adR()),
        (StringTable.NB(), StringTable.adr()),
        (StringTable.adS(), StringTable.ads()),
        (StringTable.adT(), StringTable.NI()),
        (StringTable.Ng(), StringTable.adt())
    ];

    /// <summary>
    /// Category filter values per content type, each with a display title; Tab clears the selection
    /// because the lists differ by type.
    /// </summary>
    private static readonly Dictionary<ContentType, (string Value, string Title)[]> Categories = new()
    {
        [ContentType.Mod] =
        [
            (StringTable.adU(), StringTable.Sl()), (StringTable.adu(), StringTable.adV()), (StringTable.adv(), StringTable.adW()),
            (StringTable.rv(), StringTable.rW()), (StringTable.adw(), StringTable.adX()), (StringTable.adx(), StringTable.adY()),
            (StringTable.ady(), StringTable.adZ()), (StringTable.adz(), StringTable.aEA()), (StringTable.aEa(), StringTable.aEB()),
            (StringTable.aEb(), StringTable.aEC()), (StringTable.aEc(), StringTable.aED()), (StringTable.aEd(), StringTable.aEE()),
            (StringTable.aEe(), StringTable.aEF()), (StringTable.aEf(), StringTable.aEG()), (StringTable.aEg(), StringTable.aEH()),
            (StringTable.aEh(), StringTable.aEI())
        ],
        [ContentType.ResourcePack] =
        [
            (StringTable.aEi(), StringTable.aEi()), (StringTable.aEJ(), StringTable.aEJ()), (StringTable.aEj(), StringTable.aEj()),
            (StringTable.aEK(), StringTable.aEK()), (StringTable.TE(), StringTable.Te()), (StringTable.aEk(), StringTable.aEL()),
            (StringTable.aEl(), StringTable.Sd()), (StringTable.aEM(), StringTable.aEm()), (StringTable.adv(), StringTable.adW()),
            (StringTable.aEN(), StringTable.aEn()), (StringTable.aEO(), StringTable.aEo()), (StringTable.aEP(), StringTable.aEp())
        ],
        [ContentType.Shader] =
        [
            (StringTable.TE(), StringTable.Te()), (StringTable.aEQ(), StringTable.aEq()), (StringTable.aER(), StringTable.aEr()),
            (StringTable.aES(), StringTable.aEs()), (StringTable.aET(), StringTable.aEt()), (StringTable.aEU(), StringTable.aEu()),
            (StringTable.aEV(), StringTable.aEv()), (StringTable.aEW(), StringTable.aEw()), (StringTable.aEX(), StringTable.aEx()),
            (StringTable.aEY(), StringTable.aEy()), (StringTable.aEZ(), StringTable.aEz()), (StringTable.aeA(), StringTable.aea())
        ]
    };

    /// <summary>Modrinth-Kategorien, die einen Loader bezeichnen, mit ihrer Anzeige.</summary>
    private static readonly Dictionary<string, string> LoaderCategories = new()
    {
        [StringTable.aeB()] = StringTable.aeb(), [StringTable.aeC()] = StringTable.aec(), [StringTable.aeD()] = StringTable.aed(),
        [StringTable.aeE()] = StringTable.aee(), [StringTable.aeF()] = StringTable.aef(), [StringTable.aeG()] = StringTable.aeg(),
        [StringTable.aeH()] = StringTable.aeh(), [StringTable.aeI()] = StringTable.aei(), [StringTable.aeJ()] = StringTable.QG(),
        [StringTable.aej()] = StringTable.Qf(), [StringTable.aeK()] = StringTable.aek(), [StringTable.aeL()] = StringTable.ael(),
        [StringTable.aeM()] = StringTable.aem(), [StringTable.aeN()] = StringTable.aen()
    };

    /// <summary>
    /// What the install checks need about a project. Version null means any version, checked
    /// against the hit's GameVersions and Loaders; a set Version pins one release chosen in the
    /// detail dialog.
    /// </summary>
    private sealed record BrowseQuery(string ProjectId, string Title, ContentType Type, IReadOnlyCollection<string> GameVersions,
        ModrinthVersion Version, string IconUrl, IReadOnlyCollection<string> Loaders = null);

    /// <summary>
    /// Builds the fixed layout: a top bar with tabs, search box (column 2) and sort box (column 3),
    /// then a body with the fixed-width filter column and the result list, whose footer row holds
    /// the count and pager.
    /// </summary>
    public BrowsePage()
    {
        // Ui.Search returns a pair; only its second item, the text box, is kept.
        search = Ui.Search(StringTable.adi(), 300).Item2;
        search.Height = search.MinHeight = BarHeight;
        Round(search, StringTable.Gh());
        search.TextChanged += Requery;

        // Its SelectionBoxItemTemplate shows a label in front of the selected sort name; a null
        // name falls back to StringTable.O().
        sortBox = new ComboBox
        {
            ItemsSource = Sortings.Select(s => s.Name).ToList(),
            SelectedIndex = 0,
            Height = BarHeight,
            MinWidth = 154,
            MaxDropDownHeight = 220,
            VerticalAlignment = VerticalAlignment.Center,
            SelectionBoxItemTemplate = new FuncDataTemplate<string>((s, _) =>
            {
                var label = Ui.Text(StringTable.aIJ(), StringTable.E());
                label.FontWeight = FontWeight.Medium;
                return Ui.Row(7, label, Ui.Text(s ?? StringTable.O()));
            })
        };
        Round(sortBox, StringTable.Gh());
        sortBox.SelectionChanged += SortChanged;

        var bar = new Grid { ColumnDefinitions = ColumnDefinitions.Parse(StringTable.I()), ColumnSpacing = 6, Height = BarHeight };
        bar.Children.Add(tabsContent);
        Grid.SetColumn(search, 2);
        Grid.SetColumn(sortBox, 3);
        bar.Children.Add(search);
        bar.Children.Add(sortBox);

        var filterScroll = new ScrollViewer
        {
            Content = filtersContent, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        var filters = Ui.Classes(new Border { Child = filterScroll, Padding = new Thickness(16) }, StringTable.BG());

        resultsScroll = new ScrollViewer
        {
            Content = results, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        count.VerticalAlignment = VerticalAlignment.Center;
        // The footer stays hidden until a search returns at least one hit.
        footer = Ui.Cols(StringTable.Br(), count, pagerContent);
        footer.ColumnSpacing = 12;
        footer.Height = 30;
        footer.Margin = new Thickness(12, 8, 0, 4);
        footer.IsVisible = false;
        var list = new Grid { RowDefinitions = RowDefinitions.Parse(StringTable.Br()) };
        Grid.SetRow(footer, 1);
        list.Children.Add(resultsScroll);
        list.Children.Add(footer);
        var top = Ui.Classes(new Border { Child = list, Padding = new Thickness(8) }, StringTable.BG());

        // The column definition string is FilterWidth followed by the text of StringTable.QF(),
        // giving the filter column its fixed width.
        var body = Ui.Cols($"{FilterWidth}" + StringTable.QF(), filters, top);
        body.ColumnSpacing = Gap;
        var root = new Grid { RowDefinitions = RowDefinitions.Parse(StringTable.BH()), RowSpacing = Gap };
        Grid.SetRow(body, 1);
        root.Children.Add(bar);
        root.Children.Add(body);
        Content = root;
    }

    /// <summary>
    /// Resets type, sort and filters to their defaults without searching. filling is set around the
    /// search-text and sort-index assignments so their change handlers don't start a Load. instance
    /// and snapshots are kept.
    /// </summary>
    public override void Fresh()
    {
        type = ContentType.Mod;
        sorting = StringTable.adI();
        categories.Clear();
        gameVersions.Clear();
        loader = null;
        page = 0;
        filling = true;
        search.Text = StringTable.O();
        sortBox.SelectedIndex = 0;
        filling = false;
    }

    /// <summary>
    /// Applies a BrowseRequest and ignores any other argument. It replaces all category, version
    /// and loader filters, and with an instance it seeds the version filter with that instance's
    /// game version and the loader with its loader kind.
    /// </summary>
    public void Open(object argument)
    {
        if (argument is not BrowseRequest request) return;
        type = request.Type;
        instance = request.Instance;
        categories.Clear();
        gameVersions.Clear();
        loader = null;
        if (request.Instance != null)
        {
            gameVersions.Add(request.Instance.GameVersion);
            loader = request.Instance.LoaderKind;
        }
    }

    /// <summary>
    /// Picks the target instance: the one whose id matches the current instance, else the instance
    /// selected in settings, else the first one. The version list loads in the background while
    /// tabs are built and the first page is requested.
    /// </summary>
    public override void Shown()
    {
        var all = State.Core.Instances.List();
        instance = all.FirstOrDefault(IsCurrent) ?? State.Core.Instances.Get(State.Core.Settings.SelectedInstance) ?? all.FirstOrDefault();
        _ = LoadVersions();
        BuildTabs();
        _ = Load(0);
    }

    /// <summary>
    /// Returns at once once versions is filled. On failure the error goes to a toast and versions
    /// stays empty. It waits for Motion.SettledAsync before rebuilding the filter column.
    /// </summary>
    private async Task LoadVersions()
    {
        if (versions.Count > 0) return;
        try
        {
            versions = (await State.Core.Versions.GetManifestAsync(CancellationToken.None, false)).ToList();
            await Motion.SettledAsync();
            FillFilters();
        }
        catch (Exception e) { State.Toast(e.Message, StringTable.Bl(), null); }
    }

    /// <summary>
    /// Display text for a content type; any type other than Mod or Shader gets the resource pack
    /// text.
    /// </summary>
    private static string Kind(ContentType t) => t switch
    {
        ContentType.Mod => StringTable.EF(),
        ContentType.Shader => StringTable.EG(),
        _ => StringTable.Ef()
    };

    private static string KindIcon(ContentType t) => t switch
    {
        ContentType.Mod => StringTable.BF(),
        ContentType.Shader => StringTable.Ib(),
        _ => StringTable.gf()
    };

    // --- Aufbau --------------------------------------------------------------------------------

    private void BuildTabs()
    {
        var tabs = new (string, string, string)[]
        {
            (StringTable.Qu(), StringTable.EF(), StringTable.BF()),
            (StringTable.aDt(), StringTable.Ef(), StringTable.gf()),
            (StringTable.QV(), StringTable.EG(), StringTable.Ib())
        };
        var selected = type switch
        {
            ContentType.Mod => StringTable.Qu(),
            ContentType.Shader => StringTable.QV(),
            _ => StringTable.aDt()
        };
        tabsContent.Content = Ui.Tabs(tabs, selected, Tab);
        search.Watermark = StringTable.QW() + Kind(type);
        FillFilters();
    }

    /// <summary>
    /// Rebuilds the whole filter column from the current fields. Handlers change a field and then
    /// call this again rather than updating single controls, so the controls always match the
    /// state.
    /// </summary>
    private void FillFilters()
    {
        var col = new StackPanel();
        var title = Ui.Text(StringTable.adJ());
        title.FontSize = 14;
        title.FontWeight = FontWeight.SemiBold;
        var clearText = Ui.Text(StringTable.wk());
        clearText.FontSize = 12;
        // The clear button is shown only while a filter is set; the loader counts only for mods,
        // since only mods show a loader box.
        var clear = Ui.Tip(Ui.Classes(new Button
        {
            Content = clearText,
            Height = 24,
            IsVisible = gameVersions.Count > 0 || categories.Count > 0 || loader != null && type == ContentType.Mod
        }, StringTable.uq()), StringTable.adj());
        clear.Click += (_, _) =>
        {
            gameVersions.Clear();
            categories.Clear();
            loader = null;
            FillFilters();
            _ = Load(0);
        };
        var head = Ui.Cols(StringTable.Br(), title, clear);
        head.Height = 24;
        col.Children.Add(head);
        col.Children.Add(Heading(StringTable.adK()));

        // Offers version ids of the first manifest type, plus the second type while snapshots is
        // on. A selected version missing from that list is put in front so it stays shown.
        // Example: gameVersions {X} with X not listed gives [X, ...].
        var known = versions.Where(v => v.Type == StringTable.aA() || snapshots && v.Type == StringTable.aou()).Select(v => v.Id).ToList();
        foreach (var v in gameVersions.Where(v => !known.Contains(v)).ToList())
            known.Insert(0, v);
        // Index 0 is the any-version entry. SelectedIndex is the first selected version's
        // position, or that entry when none is set, and Max(0, …) turns a miss (-1) into 0.
        var items = new[] { StringTable.adk() }.Concat(known).ToList();
        var version = new ComboBox
        {
            ItemsSource = items,
            SelectedIndex = Math.Max(0, items.IndexOf(gameVersions.FirstOrDefault() ?? StringTable.adk())),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MaxDropDownHeight = 320
        };
        // Choosing index 0 leaves gameVersions empty, which removes the version filter.
        version.SelectionChanged += (_, _) =>
        {
            gameVersions.Clear();
            if (version.SelectedIndex > 0)
                gameVersions.Add(items[version.SelectedIndex]);
            clear.IsVisible = gameVersions.Count > 0 || categories.Count > 0 || loader != null && type == ContentType.Mod;
            _ = Load(0);
        };
        col.Children.Add(version);
        // The snapshot toggle only rebuilds the column to change the offered versions; it does not
        // search, because the selection is unchanged.
        col.Children.Add(Ui.Margin(Check(StringTable.adL(), snapshots, on =>
        {
            snapshots = on;
            FillFilters();
        }), 0, 6, 0, 0));

        // Nur Mods werden nach Loader gefiltert.
        if (type == ContentType.Mod)
        {
            col.Children.Add(Heading(StringTable.QS()));
            // The first loader entry has a null id for any loader, so FindIndex with loader null
            // selects it.
            var loaders = new List<(string Id, string Name)> { (null, StringTable.adl()) };
            loaders.AddRange(ModLoaders.All.Select(l => (l, ModLoaders.Name(l))));
            var box = new ComboBox
            {
                ItemsSource = loaders.Select(l => l.Name).ToList(),
                SelectedIndex = Math.Max(0, loaders.FindIndex(l => l.Id == loader)),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            box.SelectionChanged += (_, _) =>
            {
                // Max(0, …) guards against SelectedIndex -1; this handler skips the type check
                // because the box exists only for mods.
                loader = loaders[Math.Max(0, box.SelectedIndex)].Id;
                clear.IsVisible = gameVersions.Count > 0 || categories.Count > 0 || loader != null;
                _ = Load(0);
            };
            col.Children.Add(box);
        }

        col.Children.Add(Heading(StringTable.adM()));
        // One checkbox per category of the current type, checked when its value is selected;
        // toggling updates the set, redraws the column and searches again.
        foreach (var (value, name) in Categories[type])
        {
            col.Children.Add(Check(name, categories.Contains(value), on =>
            {
                if (on) categories.Add(value);
                else categories.Remove(value);
                FillFilters();
                _ = Load(0);
            }));
        }

        filtersContent.Content = col;
    }

    /// <summary>
    /// Small section heading in the filter column, with fixed size, weight and margins.
    /// </summary>
    private static Control Heading(string text)
    {
        var t = Ui.Text(text, StringTable.E());
        t.FontSize = 12;
        t.FontWeight = FontWeight.SemiBold;
        t.Margin = new Thickness(0, 18, 0, 10);
        return t;
    }

    /// <summary>Ein Filtereintrag als Knopf mit Häkchen; ein Klick meldet den umgekehrten Zustand.</summary>
    private static Button Check(string text, bool on, Action<bool> set)
    {
        // The label uses an extra text style while the entry is off.
        var box = Mark(on);
        var label = on ? Ui.Text(text) : Ui.Text(text, StringTable.K());
        var row = Ui.Row(10, box, label);
        row.VerticalAlignment = VerticalAlignment.Center;
        var button = Ui.Classes(new Button
        {
            Content = row,
            Height = 30,
            Padding = new Thickness(6, 0),
            Margin = new Thickness(-6, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center
        }, StringTable.i());
        // on is captured at build time, so the button keeps reporting the same value until its
        // caller rebuilds it; both callers here rebuild the filter column.
        button.Click += (_, _) => set(!on);
        return button;
    }

    /// <summary>
    /// 18 × 18 checkbox square whose look is set by SetMark.
    /// </summary>
    private static Border Mark(bool on)
    {
        var b = new Border { Width = 18, Height = 18, BorderThickness = new Thickness(1.5),
            VerticalAlignment = VerticalAlignment.Center };
        Round(b, StringTable.uw());
        SetMark(b, on);
        return b;
    }

    /// <summary>
    /// Binds background and border brush to one of two theme resources, which replaces the earlier
    /// binding, and shows a check icon only when on.
    /// </summary>
    private static void SetMark(Border b, bool on)
    {
        b.Bind(Border.BackgroundProperty, b.GetResourceObservable(on ? StringTable.gO() : StringTable.Fz()));
        b.Bind(Border.BorderBrushProperty, b.GetResourceObservable(on ? StringTable.fX() : StringTable.Tz()));
        b.Child = on ? Icons.Themed(StringTable.H(), StringTable.tk(), 12, 3.2) : null;
    }

    /// <summary>Bindet den Eckenradius an eine Theme-Ressource.</summary>
    private static void Round(TemplatedControl c, string key) =>
        c.Bind(TemplatedControl.CornerRadiusProperty, c.GetResourceObservable(key));

    /// <summary>Bindet den Eckenradius eines Rahmens an eine Theme-Ressource.</summary>
    private static void Round(Border c, string key) =>
        c.Bind(Border.CornerRadiusProperty, c.GetResourceObservable(key));

    /// <summary>
    /// Finds a display title in order: the type's category list, then the loader categories, then
    /// Ui.Title of the raw value. A miss in the first list yields a default tuple whose Title is
    /// null, which falls through.
    /// </summary>
    private static string CategoryTitle(string value, ContentType kind)
    {
        if (Categories.TryGetValue(kind, out var list))
        {
            var match = list.FirstOrDefault(c => c.Value == value);
            if (match.Title != null) return match.Title;
        }
        return LoaderCategories.TryGetValue(value, out var name) ? name : Ui.Title(value);
    }

    /// <summary>
    /// Loader display name from LoaderCategories, or Ui.Title of the raw id when unknown.
    /// </summary>
    private static string LoaderTitle(string id) =>
        LoaderCategories.TryGetValue(id, out var name) ? name : Ui.Title(id);

    // --- Suche ---------------------------------------------------------------------------------

    private void Requery(object sender, TextChangedEventArgs e) => Debounce();

    /// <summary>
    /// Max(0, …) maps a cleared selection (-1) to the first key. While Fresh sets the index,
    /// filling stops the search.
    /// </summary>
    private void SortChanged(object sender, SelectionChangedEventArgs e)
    {
        sorting = Sortings[Math.Max(0, sortBox.SelectedIndex)].Key;
        if (!filling) _ = Load(0);
    }

    /// <summary>
    /// Compares by id with the current target; with no target, instance?.Id is null.
    /// </summary>
    private bool IsCurrent(Instance i) => i.Id == instance?.Id;

    /// <summary>
    /// Maps a tab key to a type, and any other key means resource packs. Categories are cleared
    /// because each type has its own list; version and loader filters stay.
    /// </summary>
    private void Tab(string value)
    {
        if (value == StringTable.Qu()) type = ContentType.Mod;
        else if (value == StringTable.QV()) type = ContentType.Shader;
        else type = ContentType.ResourcePack;
        categories.Clear();
        BuildTabs();
        _ = Load(0);
    }

    /// <summary>Zwischen den Tastenanschlägen bleibt die Anzeige stehen; erst die Pause löst die Suche aus.</summary>
    private void Debounce()
    {
        if (filling) return;
        debounce?.Dispose();
        debounce = DispatcherTimer.RunOnce(Reload, TimeSpan.FromMilliseconds(300));
    }

    private void Reload() => _ = Load(0);

    /// <summary>
    /// No lower bound check here; BuildPager disables the previous button on the first page.
    /// </summary>
    private void PreviousPage() => _ = Load(page - 1);

    /// <summary>
    /// BuildPager disables the next button on the last page.
    /// </summary>
    private void NextPage() => _ = Load(page + 1);

    /// <summary>
    /// Runs one search for page index and replaces the result list. Any earlier search is
    /// cancelled, and every await is followed by a cancellation check so a superseded run never
    /// writes to the list.
    /// </summary>
    private async Task Load(int index)
    {
        cts?.Cancel();
        var mine = cts = new CancellationTokenSource();
        var target = instance;
        // Without a target instance nothing is shown or searched; the early return happens before
        // the try, so cts keeps this new source.
        if (target == null) return;
        page = index;
        results.Children.Clear();
        // Six placeholder rows, varied by index, fill the list while the request runs.
        for (var i = 0; i < 6; i++) results.Children.Add(SkeletonRow(i));
        footer.IsVisible = false;
        pagerContent.Content = null;
        // The old cards are gone, so their rebuild callbacks must not run any more.
        rebuilders.Clear();

        try
        {
            // Offset is index * PageSize, e.g. page 2 starts at hit 100. The loader goes only with
            // mods, and an empty category set is sent as null.
            var result = await Modrinth.SearchAsync(search.Text ?? StringTable.O(), type, gameVersions.ToList(),
                type == ContentType.Mod ? loader : null, sorting, index * PageSize, PageSize,
                categories.Count == 0 ? null : categories.ToList(), mine.Token);
            await Motion.SettledAsync();
            if (mine.IsCancellationRequested) return;
            // Installed projects are re-read before any card is built, so each InstalledEverywhere
            // check sees current data.
            RefreshInstalled();
            results.Children.Clear();

            var shown = 0;
            foreach (var hit in result.Hits)
            {
                results.Children.Add(ResultCard(hit, target));
                // After every fifth card the loop yields to the UI thread at Background priority
                // so the list can render and input is handled; 50 hits mean 10 yields, and each
                // yield is followed by a cancellation check.
                if (++shown % 5 != 0) continue;
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
                if (mine.IsCancellationRequested) return;
            }

            // Count and pager are updated only after every card was added.
            total = result.Total;
            count.Text = Ui.Plural(result.Total, StringTable.acv(), StringTable.acW());
            if (result.Hits.Count == 0)
                results.Children.Add(Ui.Margin(Ui.State(StringTable.iT(), StringTable.wL(), StringTable.aoZ(), null, false), 0, 60, 0, 0));
            BuildPager();
            footer.IsVisible = result.Total > 0;
            // Resets scrolling to the top for the new page.
            resultsScroll.Offset = default;
        }
        catch (OperationCanceledException) { }
        catch (LauncherException e)
        {
            // Only the newest search shows its error; the retry button reloads the same page
            // index.
            if (!mine.IsCancellationRequested)
            {
                results.Children.Clear();
                results.Children.Add(Ui.Margin(Ui.State(StringTable.JX(), StringTable.aoz(), e.Message,
                    Ui.Btn(StringTable.yJ(), StringTable.bz(), () => _ = Load(index)), true), 0, 60, 0, 0));
            }
        }
        finally
        {
            // A newer Load has already put its own source in cts; clearing it then would stop the
            // next Load from cancelling that one.
            if (cts == mine) cts = null;
        }
    }

    /// <summary>
    /// Placeholder row with an icon and three bars whose widths vary by i: the first bar is 150 +
    /// 37·(i mod 3), so 150, 187, 224; the second is 380 − 41·(i mod 4).
    /// </summary>
    private static Control SkeletonRow(int i)
    {
        var icon = Ui.Skeleton(56, 56, 12);
        var lines = Ui.Col(10, Ui.Skeleton(150 + 37 * (i % 3), 13, 4), Ui.Skeleton(380 - 41 * (i % 4), 10, 4), Ui.Skeleton(210, 10, 4));
        lines.VerticalAlignment = VerticalAlignment.Center;
        var row = Ui.Cols(StringTable.BH(), icon, lines);
        row.ColumnSpacing = 16;
        row.Height = ResultRowHeight;
        row.Margin = new Thickness(12, 0);
        return row;
    }

    /// <summary>
    /// Page count is ceil(min(total, 10000) / 50), at most 200; e.g. total 120 gives ceil(2.4) = 3.
    /// With one page or none the pager is removed.
    /// </summary>
    private void BuildPager()
    {
        var pages = (int)Math.Ceiling(Math.Min(total, 10000) / (double)PageSize);
        if (pages <= 1)
        {
            pagerContent.Content = null;
            return;
        }

        var row = Ui.Row(4);
        var previous = Ui.IconBtn(StringTable.GK(), StringTable.mz(), PreviousPage, StringTable.F());
        previous.IsEnabled = page > 0;
        row.Children.Add(previous);

        // Shows the first page, the last page and up to two pages each side of the current one;
        // SortedSet orders them and drops duplicates. Example: 20 pages, page 9 gives {0, 7, 8, 9,
        // 10, 11, 19}, shown as 1 … 8 9 10 11 12 … 20.
        var shown = new SortedSet<int> { 0, pages - 1 };
        for (var i = Math.Max(0, page - 2); i <= Math.Min(pages - 1, page + 2); i++)
            shown.Add(i);
        var last = -1;
        foreach (var index in shown)
        {
            // A gap marker goes in wherever two shown indices are not neighbours.
            if (index > last + 1)
                row.Children.Add(Ui.Margin(Ui.Text(StringTable.du(), StringTable.E()), 4, 0));
            // Buttons show one-based numbers while index stays zero-based.
            var number = Ui.Text((index + 1).ToString(StringTable.BP()));
            number.FontSize = 12.5;
            var button = Ui.Classes(new Button
            {
                Content = PixelGlassDecor.Behind(number),
                MinWidth = 30,
                Height = 30,
                Padding = new Thickness(9, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center
            }, StringTable.F());
            // The current page's button gets an extra style class.
            if (index == page) button.Classes.Add(StringTable.lp());
            button.Click += (_, _) => _ = Load(index);
            row.Children.Add(button);
            last = index;
        }

        var next = Ui.IconBtn(StringTable.Gl(), StringTable.NA(), NextPage, StringTable.F());
        next.IsEnabled = page < pages - 1;
        row.Children.Add(next);
        pagerContent.Content = row;
    }

    /// <summary>
    /// Builds one clickable result row: icon, title with author, description, tags and stats, and
    /// an install area on the right. kind is copied now so a later tab change does not alter this
    /// card.
    /// </summary>
    private Control ResultCard(SearchHit hit, Instance target)
    {
        var kind = type;
        var icon = WebImages.ProjectBox(hit.IconUrl, hit.ProjectId, hit.Title, 56, Tokens.Round(12), KindIcon(kind));
        icon.VerticalAlignment = VerticalAlignment.Center;

        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
        title.Inlines.Add(new Run(hit.Title) { FontSize = 15, FontWeight = FontWeight.SemiBold });
        title.Inlines.Add(new Run(StringTable.S()) { FontSize = 15 });
        var author = new Run(StringTable.bx() + hit.Author) { FontSize = 12, FontWeight = FontWeight.Medium };
        author.Bind(TextElement.ForegroundProperty, title.GetResourceObservable(StringTable.BW()));
        title.Inlines.Add(author);

        var description = Ui.Text(hit.Description, StringTable.K());
        description.TextWrapping = TextWrapping.NoWrap;
        description.Margin = new Thickness(0, 5, 0, 0);

        var meta = new FlowPanel { Spacing = 6, Margin = new Thickness(0, 8, 0, 0), Height = 20 };
        // Up to three non-loader categories become tags; FlowPanel hides the ones that don't fit.
        foreach (var category in hit.Categories.Where(c => !LoaderCategories.ContainsKey(c)).Take(3))
            meta.Children.Add(Ui.Tag(CategoryTitle(category, kind), null));
        foreach (var (name, value) in new[]
                 {
                     (StringTable.EQ(), Ui.Count(hit.Downloads)),
                     (StringTable.hP(), Ui.Count(hit.Follows)),
                     (StringTable.cV(), Ui.Title(Ui.Ago(hit.Modified)))
                 })
            meta.Children.Add(Ui.Margin(DialogParts.Stat(name, value), meta.Children.Count == 0 ? 0 : 8, 0, 0, 0));

        var body = Ui.Col(0, title, description, meta);
        body.VerticalAlignment = VerticalAlignment.Center;

        // A hit whose slug equals StringTable.adm() gets an info pill instead of an install area
        // when the target's MidnightClient is set.
        Control action = hit.Slug == StringTable.adm() && target.MidnightClient
            ? Ui.Tip(DialogParts.Pill(StringTable.adN(), null), StringTable.adn())
            : InstallArea(new BrowseQuery(hit.ProjectId, hit.Title, kind, hit.Versions, null, hit.IconUrl,
                hit.Categories.Where(LoaderCategories.ContainsKey).ToList()), target, false);
        action.HorizontalAlignment = HorizontalAlignment.Right;
        action.VerticalAlignment = VerticalAlignment.Center;

        var row = Ui.Cols(StringTable.adO(), icon, body, action);
        row.ColumnSpacing = 16;
        var card = Ui.Classes(new Button
        {
            Content = row,
            Height = ResultRowHeight,
            Padding = new Thickness(12, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center
        }, StringTable.i(), StringTable.ado());
        Round(card, StringTable.uR());
        // A click on the card opens the detail dialog.
        card.Click += (_, e) =>
        {
            // Klicks auf einen inneren Knopf öffnen keine Detailansicht.
            if (e.Source is Visual source && HasButtonBetween(source, card)) return;
            _ = ShowDetail(hit, target);
        };
        return card;
    }

    /// <summary>
    /// Walks visual parents from the click source up to stop, excluding stop itself, and reports
    /// whether any of them is a Button; the card, itself a Button, therefore doesn't count. A
    /// source outside stop is walked to the root.
    /// </summary>
    private static bool HasButtonBetween(Visual from, Visual stop)
    {
        for (var v = from; v != null && v != stop; v = v.GetVisualParent())
        {
            if (v is Button) return true;
        }
        return false;
    }

    // --- Installation --------------------------------------------------------------------------

    private Control InstallArea(BrowseQuery item, Instance target, bool large)
    {
        if (item.Type == ContentType.Mod && CheatScan.Known(App.Paths).Blocks(item.ProjectId, item.Title))
        {
            if (!large)
                return Ui.Tip(DialogParts.Pill(StringTable.adP(), null), StringTable.adp());
            return DialogParts.Notice(StringTable.adQ(), StringTable.Bl());
        }

        var host = new ContentControl();
        // Fill passes itself as refresh, so the button can redraw its own host when an install
        // starts.
        void Fill() => host.Content = InstallButton(item, target, large, Fill);
        Fill();
        rebuilders.Add(Fill);
        return host;
    }

    /// <summary>
    /// Returns one of three buttons: a non-clickable busy button while this project is installing,
    /// an installed-style button when every fitting instance has it, or the install button. The
    /// installed-style one still opens the instance picker.
    /// </summary>
    private Button InstallButton(BrowseQuery item, Instance target, bool large, Action refresh)
    {
        var size = large ? StringTable.GL() : StringTable.F();
        if (installing.Contains(item.ProjectId))
        {
            var busy = Ui.Btn(StringTable.eC(), null, null, size);
            busy.Content = BusyLabel(large);
            busy.IsHitTestVisible = false;
            return Sized(busy, large);
        }

        var done = InstalledEverywhere(item);
        var style = done ? StringTable.O() : large ? StringTable.bF() : StringTable.ge();
        return Sized(Ui.BtnAsync(done ? StringTable.nQ() : StringTable.Fg(), done ? StringTable.H() : StringTable.EQ(), async () =>
        {
            var started = false;
            try
            {
                await AskInstance(item, target, () =>
                {
                    started = true;
                    // Marks the project busy and redraws this host right away, before the
                    // downloads begin.
                    installing.Add(item.ProjectId);
                    refresh();
                });
            }
            finally
            {
                // After the install, every registered button is redrawn from fresh data; the copy
                // with ToList guards against rebuilders changing meanwhile.
                if (started)
                {
                    installing.Remove(item.ProjectId);
                    RefreshInstalled();
                    foreach (var rebuild in rebuilders.ToList()) rebuild();
                }
            }
        }, style.Length > 0 ? new[] { style, size } : new[] { size }), large);
    }

    /// <summary>
    /// Opens a ContentManager for every instance to list its installed project ids; runs before
    /// each result list and after installs.
    /// </summary>
    private void RefreshInstalled() =>
        instances = State.Core.Instances.List().Select(i => (i, new ContentManager(i).InstalledProjects())).ToList();

    /// <summary>Wahr, wenn jede passende Instanz das Projekt schon hat.</summary>
    private bool InstalledEverywhere(BrowseQuery item)
    {
        var fitting = instances.Where(x => Fits(item, x.Instance)).ToList();
        return fitting.Count > 0 && fitting.All(x => x.Projects.Contains(item.ProjectId));
    }

    /// <summary>
    /// Instances without a loader fit only resource packs. A fixed version must list the instance's
    /// game version and share a loader with Modrinth.LoadersFor. Without one, empty or null game
    /// versions or loaders count as matching; e.g. hit versions [a, b] and instance version c don't
    /// fit.
    /// </summary>
    private static bool Fits(BrowseQuery item, Instance target)
    {
        if (item.Type != ContentType.ResourcePack && target.Loader == null) return false;
        var loaders = Modrinth.LoadersFor(item.Type, target);
        if (item.Version != null)
            return item.Version.GameVersions.Contains(target.GameVersion) && item.Version.Loaders.Intersect(loaders).Any();
        if (item.GameVersions is { Count: > 0 } && !item.GameVersions.Contains(target.GameVersion)) return false;
        return item.Loaders is not { Count: > 0 } || item.Loaders.Intersect(loaders).Any();
    }

    /// <summary>
    /// Large buttons, used in the detail dialog, are 46 px high and span the column; small ones are
    /// returned unchanged.
    /// </summary>
    private static Button Sized(Button button, bool large)
    {
        if (!large) return button;
        button.Height = 46;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        return button;
    }

    private static Control BusyLabel(bool large)
    {
        var text = Ui.Text(StringTable.eC());
        text.FontSize = large ? 14 : 12.5;
        text.FontWeight = FontWeight.SemiBold;
        return Ui.Row(large ? 8 : 7, Ui.Spinner(large ? 15 : 12), text);
    }

    /// <summary>
    /// Sets the text while filling is set so no debounce starts, disposes a pending timer, and
    /// returns the Load task so the caller can await the results.
    /// </summary>
    public Task SearchForTest(string text)
    {
        filling = true;
        search.Text = text;
        filling = false;
        debounce?.Dispose();
        return Load(0);
    }

    /// <summary>
    /// Builds a query without game versions, loaders or fixed version, aimed at the current
    /// instance or else the first one.
    /// </summary>
    public Task<int> AskInstanceForTest(string projectId, string title) =>
        AskInstance(new BrowseQuery(projectId, title, type, null, null, null), instance ?? State.Core.Instances.List().First(), null);

    public Task DetailsForTest(string slug) => ShowBySlug(slug);

    /// <summary>
    /// Searches with the slug as text, current version filter, no loader or categories, first sort
    /// key and five hits; it prefers an exact slug match and otherwise takes the first hit.
    /// </summary>
    private async Task ShowBySlug(string slug)
    {
        var found = await Modrinth.SearchAsync(slug, type, gameVersions.ToList(), null, StringTable.adI(), 0, 5, null, CancellationToken.None);
        var hit = found.Hits.FirstOrDefault(h => h.Slug == slug) ?? found.Hits.First();
        await ShowDetail(hit, instance ?? State.Core.Instances.List().First());
    }

    /// <summary>
    /// Fragt nach den Zielinstanzen und installiert dort; liefert die Zahl der erfolgreichen Installationen.
    /// </summary>
    private async Task<int> AskInstance(BrowseQuery item, Instance preferred, Action started = null)
    {
        var all = State.Core.Instances.List();
        var kind = item.Type;
        var fixedVersion = item.Version;
        var candidates = fixedVersion != null
            ? new List<ModrinthVersion> { fixedVersion }
            : await Modrinth.GetVersionListAsync(item.ProjectId, CancellationToken.None);

        // Checks in order: missing loader (except resource packs), wrong game version, project
        // already installed; returns the reason text, or null when none applies.
        string Blocker(Instance i)
        {
            if (kind != ContentType.ResourcePack && i.Loader == null) return StringTable.aoV();
            var wrongVersion = fixedVersion == null
                ? item.GameVersions is { Count: > 0 } && !item.GameVersions.Contains(i.GameVersion)
                : !fixedVersion.GameVersions.Contains(i.GameVersion);
            if (wrongVersion) return StringTable.aov() + i.GameVersion;
            return new ContentManager(i).InstalledProjects().Contains(item.ProjectId) ? StringTable.nQ() : null;
        }

        // An instance with no blocker must still have a candidate version for its game version
        // sharing one of its loaders, otherwise it gets the StringTable.aoW() reason.
        var rows = all.Select(i => (Instance: i, Reason: Blocker(i) ?? (candidates.Any(v =>
            v.GameVersions.Contains(i.GameVersion) && v.Loaders.Intersect(Modrinth.LoadersFor(kind, i)).Any()) ? null : StringTable.aoW()))).ToList();

        // Set by the sheet's callback; invoking it closes the sheet with the given result, which
        // 922 compares.
        Action<string> close = null;
        var chosen = new HashSet<string>();
        var installLabel = Ui.Text(StringTable.Fg());
        installLabel.FontSize = 13;
        installLabel.FontWeight = FontWeight.SemiBold;
        var install = Ui.Classes(new Button
        {
            Content = PixelGlassDecor.Behind(Ui.Row(8, Icons.Styled(StringTable.EQ(), 15, 2), installLabel))
        }, StringTable.bF());
        install.Click += (_, _) =>
        {
            // StringTable.aow() is the result that 922 treats as confirmation.
            if (chosen.Count > 0) close?.Invoke(StringTable.aow());
        };

        void UpdateInstall()
        {
            install.IsEnabled = chosen.Count > 0;
            // With a selection the label shows the StringTable.aoX() text followed by the count.
            installLabel.Text = chosen.Count <= 0 ? StringTable.Fg() : $"{StringTable.aoX()}{chosen.Count}";
        }

        var list = new StackPanel { Spacing = 4 };
        Button firstFree = null;
        // Sorting by a bool in descending order puts the preferred instance first; ThenBy then
        // puts rows without a reason before blocked ones.
        foreach (var (inst, reason) in rows.OrderByDescending(r => r.Instance.Id == preferred.Id).ThenBy(r => r.Reason != null))
        {
            // Installed rows are found by their reason text and get a checked but faded mark.
            var installedHere = reason == StringTable.nQ();
            var free = reason == null;
            var mark = Mark(installedHere);
            if (!free) mark.Opacity = 0.4;

            var name = Ui.Text(inst.Name);
            name.FontWeight = FontWeight.SemiBold;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            var meta = Ui.Text(inst.LoaderName + StringTable.S() + inst.GameVersion, StringTable.E());
            meta.FontSize = 11.5;
            meta.Margin = new Thickness(0, 3, 0, 0);
            meta.TextTrimming = TextTrimming.CharacterEllipsis;

            // Rows blocked for a reason other than being installed also get faded text and
            // thumbnail.
            if (!free && !installedHere)
            {
                var faded = new SolidColorBrush(Tokens.Mix(Tokens.TextFaint, Tokens.Menu, 0.25), 1);
                name.Foreground = faded;
                meta.Foreground = faded;
            }

            var text = Ui.Col(0, name, meta);
            text.VerticalAlignment = VerticalAlignment.Center;
            var badge = reason == null ? null : Ui.Tag(reason, null);
            var row = Ui.Cols(StringTable.Bf(), mark, Thumbnail(inst, !free && !installedHere), text, badge);
            row.ColumnSpacing = 12;

            // Blocked rows can be neither clicked nor focused, so only free rows can be chosen.
            var card = Ui.Classes(new Button
            {
                Content = row,
                Height = 52,
                Padding = new Thickness(12, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                IsHitTestVisible = free,
                Focusable = free
            }, StringTable.i());

            // Keeps chosen, the mark and the card's selection class in step.
            void Pick(bool on)
            {
                if (on) chosen.Add(inst.Id);
                else chosen.Remove(inst.Id);
                SetMark(mark, on);
                card.Classes.Set(StringTable.J(), on);
            }

            card.Click += (_, _) =>
            {
                Pick(!chosen.Contains(inst.Id));
                UpdateInstall();
            };
            // The preferred instance is chosen in advance when it is free.
            if (free && inst.Id == preferred.Id) Pick(true);
            if (free && firstFree == null) firstFree = card;
            list.Children.Add(card);
        }

        Control note = null;
        // When every instance is blocked an explanatory paragraph goes above the list.
        if (rows.All(r => r.Reason != null))
            note = Ui.Paragraph(StringTable.aoy(), StringTable.K());

        var body = Ui.Col(12, note, list);
        // Handled on the tunnel phase, so it runs before the focused row sees the Enter key; Enter
        // confirms only with a selection.
        body.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter && chosen.Count > 0)
            {
                close?.Invoke(StringTable.aow());
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        // Padding can only be synced once the body sits inside its frame and scroll viewer.
        body.AttachedToVisualTree += (_, _) => SyncPadding(body);

        var icon = WebImages.ProjectBox(item.IconUrl, item.ProjectId, item.Title, 30, Tokens.Round(8), KindIcon(kind));
        icon.VerticalAlignment = VerticalAlignment.Center;
        var heading = Ui.Text(StringTable.acO() + item.Title, StringTable.dU());
        heading.TextTrimming = TextTrimming.CharacterEllipsis;
        heading.TextWrapping = TextWrapping.NoWrap;
        heading.VerticalAlignment = VerticalAlignment.Center;
        var header = Ui.Cols(StringTable.BH(), icon, heading);
        header.ColumnSpacing = 12;
        header.MinHeight = 30;

        // Closes with a result other than confirmation, so AskInstance returns 0, then starts
        // instance creation.
        var create = Ui.Btn(StringTable.aIk(), StringTable.Cv(), () =>
        {
            close?.Invoke(StringTable.Nh());
            InstancesPage.CreateAsync();
        });
        var cancel = Ui.Btn(StringTable.pM(), null, () => close?.Invoke(null));
        UpdateInstall();
        var buttons = Ui.Cols(StringTable.I(), create, null, cancel, install);
        buttons.ColumnSpacing = 8;

        // After the sheet opens, focus is posted to the UI thread and goes to the install button
        // if enabled, else the first free row, else cancel.
        var choice = await Overlay.Of(this).Sheet(header, body, buttons, SheetWidth, c =>
        {
            close = c;
            Dispatcher.UIThread.Post(() =>
            {
                if (install.IsEnabled)
                {
                    install.Focus();
                    return;
                }
                if (firstFree != null)
                {
                    firstFree.Focus();
                    return;
                }
                cancel.Focus();
            });
        });
        if (choice != StringTable.aow() || chosen.Count == 0) return 0;
        started?.Invoke();

        // Installs into one instance and toasts the outcome. A single file gives a short message;
        // more files list the names other than the title. LauncherException and IOException become
        // an error toast and false, while other exceptions leave this method.
        async Task<bool> InstallInto(Instance target)
        {
            try
            {
                var files = await new ContentManager(target).InstallAsync(item.ProjectId, kind, fixedVersion, null, CancellationToken.None);
                var message = files.Count <= 1
                    ? $"{StringTable.GetString4653()}{item.Title}{StringTable.hG()}{target.Name}{StringTable.fj()}"
                    : $"{StringTable.GetString4653()}{item.Title}{StringTable.hG()}{target.Name}{StringTable.GetString4654()}{string.Join(StringTable.kK(), files.Where(f => f != item.Title))}{StringTable.fj()}";
                App.State.Toast(message, StringTable.aQ(), null);
                return true;
            }
            catch (Exception e) when (e is LauncherException or IOException)
            {
                App.State.Toast(e is IOException ? item.Title + StringTable.GetString4655() + target.Name + StringTable.GetString4656() : e.Message,
                    StringTable.Bl(), null);
                return false;
            }
        }

        // All chosen instances install concurrently, in the order of the instance list; the result
        // counts successes, e.g. three chosen with one failure gives 2.
        var done = await Task.WhenAll(all.Where(i => chosen.Contains(i.Id)).ToList().Select(InstallInto));
        return done.Count(ok => ok);
    }

    /// <summary>Hält den rechten Innenabstand um die Breite der Bildlaufleiste schmaler, solange sie sichtbar ist.</summary>
    private static void SyncPadding(Control body)
    {
        if (body.Parent is not Border frame) return;
        var scroll = body.FindAncestorOfType<ScrollViewer>();
        if (scroll == null) return;
        var left = frame.Padding.Left;

        void Apply()
        {
            var bar = scroll.Extent.Height > scroll.Viewport.Height + 0.5 ? Math.Max(0, scroll.Bounds.Width - scroll.Viewport.Width) : 0;
            var right = Math.Max(0, left - bar);
            // Padding is reassigned only on a real change, so the layout pass it triggers does not
            // loop.
            if (Math.Abs(frame.Padding.Right - right) > 0.1)
                frame.Padding = new Thickness(left, frame.Padding.Top, right, frame.Padding.Bottom);
        }

        scroll.PropertyChanged += (_, e) =>
        {
            if (e.Property == ScrollViewer.ExtentProperty || e.Property == ScrollViewer.ViewportProperty || e.Property == Visual.BoundsProperty)
                Apply();
        };
        Apply();
    }

    /// <summary>
    /// 52 × 30 still backdrop of the instance with a rim, faded to 0.45 opacity for blocked rows.
    /// </summary>
    private static Control Thumbnail(Instance target, bool faded)
    {
        var backdrop = new InstanceBackdrop { Placement = BackdropPlacement.Thumb, Still = true, Width = 52, Height = 30, IsHitTestVisible = false };
        backdrop.CornerRadius = Tokens.Radius(6);
        backdrop.InstanceId = target.Id;
        var rim = new RimBorder { BorderThickness = new Thickness(1), IsHitTestVisible = false, CornerRadius = Tokens.Radius(6) };
        rim.Bind(Border.BorderBrushProperty, rim.GetResourceObservable(StringTable.fA()));
        var panel = new Panel { Width = 52, Height = 30, VerticalAlignment = VerticalAlignment.Center, Opacity = faded ? 0.45 : 1 };
        panel.Children.Add(backdrop);
        panel.Children.Add(rim);
        return panel;
    }

    // --- Detailansicht -------------------------------------------------------------------------

    private async Task ShowDetail(SearchHit hit, Instance target)
    {
        var kind = type;
        Action<string> close = null;

        var icon = WebImages.ProjectBox(hit.IconUrl, hit.ProjectId, hit.Title, 60, Tokens.Round(14), KindIcon(kind));
        icon.VerticalAlignment = VerticalAlignment.Center;
        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, LetterSpacing = -0.2 };
        title.Inlines.Add(new Run(hit.Title) { FontSize = 22, FontWeight = FontWeight.SemiBold });
        title.Inlines.Add(new Run(StringTable.Ls()) { FontSize = 13 });
        var author = new Run(StringTable.nt() + hit.Author) { FontSize = 13, FontWeight = FontWeight.Medium };
        author.Bind(TextElement.ForegroundProperty, title.GetResourceObservable(StringTable.BW()));
        title.Inlines.Add(author);

        var tags = new FlowPanel { Spacing = 6, Height = 20, Margin = new Thickness(0, 10, 0, 0) };
        // Up to eight categories other than StringTable.aej() become tags; with none the tag row
        // is omitted.
        foreach (var category in hit.Categories.Where(c => c != StringTable.aej()).Take(8))
            tags.Children.Add(Ui.Tag(CategoryTitle(category, kind), null));

        var heading = Ui.Col(0, title, tags.Children.Count > 0 ? tags : null);
        heading.VerticalAlignment = VerticalAlignment.Center;
        // The link is built from StringTable.aox(), the project type, StringTable.rd() and the
        // slug.
        var web = Ui.Btn(StringTable.ajp(), StringTable.jE(),
            () => Files.Open(StringTable.aox() + Modrinth.ProjectTypeOf(kind) + StringTable.rd() + hit.Slug), StringTable.F());
        var closeButton = Ui.IconBtn(StringTable.f(), StringTable.Bd(), () => close?.Invoke(null), StringTable.F());
        var actions = Ui.Row(8, web, closeButton);
        actions.VerticalAlignment = VerticalAlignment.Center;
        var top = Ui.Cols(StringTable.Bi(), icon, heading, actions);
        top.ColumnSpacing = 16;
        top.Height = 96;
        top.Margin = new Thickness(28, 0);

        var description = new StackPanel { Spacing = 16 };
        description.Children.Add(DetailSkeleton());
        var scroll = new ScrollViewer
        {
            Content = new Border { Child = description, Padding = new Thickness(0, 0, 3, 8) },
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        var versionHost = new ContentControl { Content = Skeleton(52) };
        var installHost = new ContentControl { Content = Skeleton(46), Margin = new Thickness(0, 10, 0, 0) };
        // Display names of the hit's loader categories, without StringTable.aej(); shown as a fact
        // only when not empty.
        var loaderNames = hit.Categories.Where(c => LoaderCategories.ContainsKey(c) && c != StringTable.aej()).Select(c => LoaderCategories[c]).ToList();

        (string, string)[] Facts(ModrinthProject project)
        {
            var facts = new List<(string, string)>();
            if (loaderNames.Count > 0)
                facts.Add((StringTable.ajH(), string.Join(StringTable.kK(), loaderNames)));
            facts.Add((StringTable.adr(), Ui.Count(project?.Downloads ?? hit.Downloads)));
            facts.Add((StringTable.ads(), Ui.Count(project?.Followers ?? hit.Follows)));
            facts.Add((StringTable.adt(), Ui.Title(Ui.Ago(project?.Updated ?? hit.Modified))));
            facts.Add((StringTable.aoY(), StringTable.Qz()));
            return facts.ToArray();
        }

        var details = new ContentControl { Margin = new Thickness(0, 20, 0, 0) };
        details.Content = Ui.Details(Facts(null));
        var side = Ui.Col(0, versionHost, installHost, details);
        var columns = Ui.Cols($"{StringTable.aIM()}{DetailSideWidth}", scroll, side);
        columns.ColumnSpacing = 28;
        columns.Margin = new Thickness(28, 4, 28, 24);
        var layout = new Grid { RowDefinitions = RowDefinitions.Parse(StringTable.BH()) };
        Grid.SetRow(columns, 1);
        layout.Children.Add(top);
        layout.Children.Add(columns);
        var card = Ui.Classes(new Border { Child = layout }, StringTable.gD());
        Overlay.ClipToCorner(card, layout);
        var frame = new Border { Child = card };

        // Sizes the dialog from the top-level window, or from the page bounds plus margins when
        // there is none. Width is window − 96 clamped to 560…1200, height is window − 40 but at
        // least 320. The top margin is the page offset − 16 clamped to 0…height − 300; a 1400 ×
        // 900 window with the page at y 76 gives 1200 × 860 and margin 60.
        void Place()
        {
            var topLevel = TopLevel.GetTopLevel(this);
            var width = topLevel != null ? topLevel.Bounds.Width : Bounds.Width + 48;
            var height = topLevel != null ? topLevel.Bounds.Height : Bounds.Height + 110;
            var offset = topLevel != null && this.TranslatePoint(default(Point), topLevel) is { } origin ? origin.Y : 76;
            frame.Width = Math.Max(560, Math.Min(DetailMaxWidth, width - 96));
            frame.Height = Math.Max(320, height - 40);
            card.Margin = new Thickness(0, Math.Clamp(offset - 16, 0, frame.Height - 300), 0, 0);
        }

        Place();
        EventHandler<SizeChangedEventArgs> resized = (_, _) => Place();
        // Keeps the dialog sized with the page; the handler is removed once the dialog closes.
        SizeChanged += resized;
        // The returned task ends when the overlay closes; close is handed over for the close
        // button.
        var closed = Overlay.Of(this).Anchored(frame, null, null, c => close = c);

        try
        {
            // The version request starts before the project is awaited, so both run concurrently.
            var versionsTask = Modrinth.GetVersionListAsync(hit.ProjectId, CancellationToken.None);
            var project = await Modrinth.GetProjectAsync(hit.ProjectId, CancellationToken.None);
            await Motion.SettledAsync();
            description.Children.Clear();
            if (!string.IsNullOrWhiteSpace(project.Description))
            {
                var summary = Ui.Paragraph(project.Description);
                summary.FontSize = 14;
                summary.LineHeight = 22;
                description.Children.Add(summary);
            }

            // Featured images sort first; with no gallery entries no picture is shown.
            var image = project.Gallery.OrderByDescending(g => g.Featured).FirstOrDefault();
            if (image != null)
            {
                var picture = GalleryPicture(image.Url, image.RawUrl);
                if (!string.IsNullOrWhiteSpace(image.Title))
                {
                    var caption = Ui.Text(image.Title.Trim(), StringTable.E());
                    caption.FontSize = 12;
                    description.Children.Add(Ui.Col(10, picture, caption));
                }
                else
                {
                    description.Children.Add(picture);
                }
            }
            description.Children.Add(MarkdownView.Render(project.Body));
            Ui.FadeIn(description, 4, 160);
            details.Content = Ui.Details(Facts(project));

            // fitting stays null when the version list failed, and the notice set in the catch
            // remains.
            List<ModrinthVersion> fitting = null;
            try
            {
                var all = await versionsTask;
                // Keeps versions sharing a selected game version, or all versions when none is
                // selected.
                fitting = all.Where(v => gameVersions.Count == 0 || v.GameVersions.Any(gameVersions.Contains)).ToList();
            }
            catch (LauncherException e)
            {
                versionHost.Content = DialogParts.Notice(e.Message, StringTable.Bl());
                installHost.Content = null;
            }

            if (fitting != null && fitting.Count == 0)
            {
                // Names the one selected game version, or the target's version when there are zero
                // or several.
                versionHost.Content = DialogParts.Notice(StringTable.aPA() + (gameVersions.Count == 1 ? gameVersions.First() : target.GameVersion) + StringTable.ajy(),
                    StringTable.e());
                installHost.Content = null;
            }
            else if (fitting != null)
            {
                var picker = new ComboBox
                {
                    ItemsSource = fitting,
                    SelectedIndex = Math.Max(0, fitting.FindIndex(v =>
                        v.GameVersions.Contains(target.GameVersion) && v.Loaders.Intersect(Modrinth.LoadersFor(kind, target)).Any())),
                    Height = 52,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    MaxDropDownHeight = 330,
                    ItemTemplate = new FuncDataTemplate<ModrinthVersion>((v, _) => v != null ? VersionRow(v, target) : new Panel()),
                    SelectionBoxItemTemplate = new FuncDataTemplate<ModrinthVersion>((v, _) => v != null ? VersionRow(v, target) : new Panel())
                };
                Round(picker, StringTable.Gh());

                // Shows an install button pinned to the selected version; a missing selection
                // removes it.
                void ShowInstall()
                {
                    var version = fitting.ElementAtOrDefault(picker.SelectedIndex);
                    installHost.Content = version == null
                        ? null
                        : InstallArea(new BrowseQuery(project.Id, project.Title, kind, null, version, project.IconUrl), target, true);
                }

                picker.SelectionChanged += (_, _) => ShowInstall();
                ShowInstall();
                versionHost.Content = picker;
            }
        }
        catch (LauncherException e)
        {
            description.Children.Clear();
            description.Children.Add(Ui.Margin(Ui.State(StringTable.JX(), StringTable.aPa(), e.Message, null, true), 0, 40));
            versionHost.Content = null;
            installHost.Content = null;
        }

        // After closing, install state is re-read and buttons redrawn only while the page is
        // visible.
        await closed;
        SizeChanged -= resized;
        if (IsVisible)
        {
            RefreshInstalled();
            foreach (var rebuild in rebuilders.ToList()) rebuild();
        }
    }

    /// <summary>
    /// Two-line picker row. The game version shown is the target's if the release supports it, else
    /// the release's last listed one; only non-empty parts are joined.
    /// </summary>
    private static Control VersionRow(ModrinthVersion version, Instance target)
    {
        var name = Ui.Text(version.VersionNumber);
        name.FontSize = 14;
        name.FontWeight = FontWeight.SemiBold;
        var game = version.GameVersions.Contains(target.GameVersion)
            ? target.GameVersion
            : version.GameVersions.LastOrDefault() ?? StringTable.O();
        var parts = new List<string>();
        if (game.Length > 0) parts.Add(StringTable.adq() + game);
        if (version.Loaders.Count > 0) parts.Add(string.Join(StringTable.kK(), version.Loaders.Select(LoaderTitle)));
        if (version.VersionType.Length > 0) parts.Add(Ui.Title(version.VersionType));
        var meta = Ui.Text(string.Join(StringTable.CT(), parts), StringTable.E(), StringTable.F());
        meta.Margin = new Thickness(0, 4, 0, 0);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        meta.TextTrimming = TextTrimming.CharacterEllipsis;
        var col = Ui.Col(0, name, meta);
        col.Margin = new Thickness(0, 5);
        col.VerticalAlignment = VerticalAlignment.Center;
        return col;
    }

    /// <summary>
    /// Placeholder for description lines and a 220 px picture while the project loads.
    /// </summary>
    private static Control DetailSkeleton()
    {
        var col = Ui.Col(10, Ui.Skeleton(360, 14, 4), Ui.Skeleton(520, 11, 4), Ui.Skeleton(470, 11, 4), Ui.Skeleton(300, 11, 4));
        var picture = Ui.Classes(new Border { Height = 220, Margin = new Thickness(0, 10, 0, 0) }, StringTable.lS());
        Round(picture, StringTable.uR());
        col.Children.Add(picture);
        return col;
    }

    /// <summary>
    /// NaN width lets the placeholder stretch across the column.
    /// </summary>
    private static Control Skeleton(double h)
    {
        var spinner = Ui.Skeleton(double.NaN, h, 10);
        spinner.HorizontalAlignment = HorizontalAlignment.Stretch;
        return spinner;
    }

    /// <summary>Bildrahmen der Galerie; lädt das Bild nach und blendet sich aus, wenn keine Adresse lädt.</summary>
    private static Control GalleryPicture(string url, string rawUrl)
    {
        var radius = Tokens.Round(12);
        var frame = Ui.Classes(new Border { Height = 220, ClipToBounds = true }, StringTable.lS());
        frame.CornerRadius = new CornerRadius(radius);
        var rim = new RimBorder { BorderThickness = new Thickness(1), IsHitTestVisible = false, CornerRadius = new CornerRadius(radius) };
        rim.Bind(Border.BorderBrushProperty, rim.GetResourceObservable(StringTable.EM()));
        var host = new Panel();
        host.Children.Add(frame);
        host.Children.Add(rim);
        frame.SizeChanged += (_, _) => frame.Clip = new RectangleGeometry(new Rect(frame.Bounds.Size), radius, radius);
        _ = LoadGallery(frame, url, rawUrl, host);
        return host;
    }

    /// <summary>
    /// Tries url, then rawUrl when it is set and differs; a later success replaces the earlier
    /// image. The whole host is hidden only when both fail.
    /// </summary>
    private static async Task LoadGallery(Border frame, string url, string rawUrl, Control host)
    {
        var shown = false;

        async Task<bool> Show(string source)
        {
            var bytes = await WebImages.GetBytesAsync(source);
            var image = new AnimatedImage { Stretch = Stretch.UniformToFill, StretchDirection = StretchDirection.Both };
            if (bytes == null || !await image.LoadAsync(bytes, 1400)) return false;
            // Height follows the image's aspect ratio within 120…320; a 600 px wide frame with a
            // 1600 × 900 image gives 337.5, clamped to 320.
            if (image.Source is { } loaded && frame.Bounds.Width > 0)
                frame.Height = Math.Clamp(frame.Bounds.Width * loaded.Size.Height / Math.Max(1, loaded.Size.Width), 120, 320);
            frame.Classes.Remove(StringTable.lS());
            frame.Background = null;
            frame.Child = image;
            // Fades in only the first image, so a replacement appears without a second fade.
            if (!shown) Ui.FadeIn(image, 0, 160);
            shown = true;
            return true;
        }

        var first = await Show(url);
        if (!string.IsNullOrEmpty(rawUrl) && rawUrl != url)
            await Show(rawUrl);
        if (!first && !shown) host.IsVisible = false;
    }

    /// <summary>Einzeilige Reihe, die überzählige Kinder ausblendet statt umzubrechen.</summary>
    private sealed class FlowPanel : Panel
    {
        public double Spacing { get; set; } = 6;

        public FlowPanel()
        {
            ClipToBounds = true;
        }

        protected override Size MeasureOverride(Size available)
        {
            double width = 0;
            double height = 0;
            var first = true;
            foreach (var child in Children)
                child.Measure(Size.Infinity);
            foreach (var child in Children)
            {
                var step = (first ? 0 : Spacing) + child.DesiredSize.Width;
                if (width + step > available.Width + 0.5) break;
                width += step;
                height = Math.Max(height, child.DesiredSize.Height);
                first = false;
            }
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size final)
        {
            double x = 0;
            var fits = true;
            var first = true;
            foreach (var child in Children)
            {
                var step = (first ? 0 : Spacing) + child.DesiredSize.Width;
                if (!fits || x + step > final.Width + 0.5)
                {
                    fits = false;
                    // Every child from the first misfit on is arranged 4000 px past the right
                    // edge, where ClipToBounds hides it; fitting children are centred vertically.
                    child.Arrange(new Rect(final.Width + 4000, 0, child.DesiredSize.Width, child.DesiredSize.Height));
                }
                else
                {
                    x += first ? 0 : Spacing;
                    child.Arrange(new Rect(x, Math.Max(0, (final.Height - child.DesiredSize.Height) / 2), child.DesiredSize.Width, child.DesiredSize.Height));
                    x += child.DesiredSize.Width;
                    first = false;
                }
            }
            return final;
        }
    }
}
