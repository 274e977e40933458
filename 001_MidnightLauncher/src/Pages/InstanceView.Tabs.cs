using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Midnight.Launcher;
using Midnight.Launcher.Content;
using Midnight.Launcher.Instances;
using MidnightLauncher.Ui;
using Resources;
using Loc = MidnightLauncher.Pages.InstancesText;

namespace MidnightLauncher.Pages;

public sealed partial class InstanceView : UserControl
{
    /// <summary>The tab bar: the instance's content and its settings.</summary>
    void BuildTabs() => HeaderLeadSlot.Content = Ui.Ui.Tabs(
        [(StringTable.QI(), Loc.ContentTab, Glyphs.Game), (StringTable.EV(), Loc.SettingsTab, Glyphs.Options)],
        CurrentTab, SelectTab);

    /// <summary>Opens a tab, or a kind of content by its sub-tab name.</summary>
    void SelectTab(string tab)
    {
        (CurrentTab, CurrentSubTab) = SplitTab(tab);
        ShowTab(CurrentTab, true);
    }

    /// <summary>
    /// Fills the body with a tab: the settings, or the content library. A fresh show forgets the kept
    /// scroll place; the footer takes the tab's hint.
    /// </summary>
    void ShowTab(string tab, bool fresh)
    {
        CurrentTab = tab;
        StopFolderWatch();
        if (fresh) PendingScroll = null;
        BuildTabs();
        HeaderTrailSlot.Content = null;
        DetailTextBox = null;
        BodyHost.Content = tab == StringTable.EV() ? BuildContent() : BuildLibrary();
        MainWindow.Instance?.SetFooter(Hint);
    }

    /// <summary>
    /// The content library: chips for the kinds, the listed items under the search, the selection and
    /// update footer; the items are looked up in the background and the folders watched for changes.
    /// </summary>
    Control BuildLibrary()
    {
        ContentType? type = ParseContentType(CurrentSubTab);
        ContentListBuilder builder = new()
        {
            View = this,
            Contents = Manager,
            SelectedType = type,
            ContentTypes = type is { } one ? [one] : AllContentTypes,
            ButtonPanel = new StackPanel { Spacing = 4 },
            ActionHost = new ContentControl { VerticalAlignment = VerticalAlignment.Center },
            DetailHost = new ContentControl(),
            EmptyPanel = new StackPanel(),
            SearchBox = new TextBox { Text = SearchText, Watermark = Loc.Search, Width = SearchWidth }.WithSearchIcon(),
        };
        builder.ContentsByType = builder.ContentTypes.ToDictionary(kind => kind, builder.ListContents);
        builder.Installed = builder.CollectInstalled();
        builder.SearchBox.TextChanged += builder.OnSearchChanged;
        HeaderTrailSlot.Content = DetailTextBox = builder.SearchBox;
        builder.Scroller = new ScrollViewer { Content = builder.ButtonPanel };
        ContentScroll = builder.Scroller;
        // A kept place is put back once the rebuilt list is tall enough to have it.
        if (PendingScroll is { } offset)
        {
            builder.SavedOffset = offset;
            PendingScrollOffset = offset;
            PendingScroll = null;
            builder.Scroller.ScrollChanged += builder.OnScrollChanged;
        }
        RowFit fit = new() { Child = builder.Scroller };
        fit.PitchChanged += builder.ApplyButtonHeight;
        builder.RebuildList();
        _ = new ContentUpdater { SubTab = CurrentSubTab, Builder = builder }.LoadAsync();
        ContentFolder = BuildContentSignature();
        FolderWatcher = new FolderWatch(AllContentTypes.Select(Manager.FolderOf), RefreshIfVisible);

        WrapPanel chips = new() { ItemSpacing = 6, LineSpacing = 6 };
        foreach (string sub in new[] { StringTable.PL(), StringTable.Qi(), StringTable.NZ(), StringTable.QJ() })
        {
            ChipScope scope = new() { Query = sub, Parent = builder };
            chips.Children.Add(Ui.Ui.Chip(ParseContentType(sub) is { } kind ? Ui.Ui.Title(GetTabLabel(kind, true)) : Loc.AllContent, sub == CurrentSubTab, scope.ClearSearch));
        }
        Grid footer = Ui.Ui.Cols(K.FillAuto, builder.ActionHost, builder.DetailHost);
        Grid library = new() { RowDefinitions = RowDefinitions.Parse("Auto,*,Auto"), RowSpacing = 10 };
        Grid.SetRow(fit, 1);
        Grid.SetRow(footer, 2);
        library.Children.Add(chips);
        library.Children.Add(fit);
        library.Children.Add(footer);
        return library;
    }

    /// <summary>
    /// The side column: the newest screenshots in a card that fits as many rows as it has room for, the
    /// saves and logs folders and the latest log, and the Java the game version asks for.
    /// </summary>
    void BuildOverview()
    {
        InstanceScope shots = new()
        {
            TargetInstance = instance,
            Screenshots = InstanceBackgrounds.Screenshots(instance.Id),
            TileGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 8, RowSpacing = 8 },
        };
        Grid head = Ui.Ui.Cols(K.FillAuto, Ui.Ui.Text(Loc.Shots, StringTable.b()), InstanceParts.Link(Loc.AllShots, shots.OpenScreenshots));
        head.Height = 24;
        Border card = Ui.Ui.Card(Ui.Ui.Col(14, head, shots.TileGrid));
        card.SizeChanged += shots.OnSizeChanged;

        FolderOpener logs = new() { Owner = this, FolderPath = Path.Combine(instance.GameDir, "logs") };
        LogOpener latest = new() { Owner = logs, LogPath = Path.Combine(logs.FolderPath, "latest.log") };
        TextBlock java = Ui.Ui.Text(Loc.JavaVersion, StringTable.E());
        _ = SetJavaVersionAsync(java);
        StackPanel links = Ui.Ui.Col(6,
            InstanceParts.Link(Loc.Saves, OpenSavesFolder), InstanceParts.Link(Loc.Logs, logs.CreateAndOpen),
            InstanceParts.Link(Loc.LatestLog, latest.ShowLog), java);

        Grid side = new() { RowDefinitions = RowDefinitions.Parse("*,Auto"), RowSpacing = 12 };
        Grid.SetRow(links, 1);
        side.Children.Add(card);
        side.Children.Add(links);
        RootHost.Content = side;
    }

    /// <summary>Reads the instance's content again, looking its items up anew, and redraws the tab.</summary>
    async Task LoadContentAsync()
    {
        try
        {
            await Manager.LookUpAsync(AllContentTypes, true, CancellationToken.None);
        }
        catch (LauncherException ex)
        {
            App.State.Toast(ex.Message, StringTable.Bl(), null);
        }
        InstalledContent = null;
        ShowTab(CurrentTab, true);
    }

    /// <summary>Switches the performance mods on (installing what is missing) or off (taking them out); then <paramref name="done"/>.</summary>
    async void SetBoost(bool on, Action done)
    {
        instance.Boost = on;
        App.State.Core.Instances.Save(instance);
        if (on) await ReloadAsync();
        else
        {
            try { Boost.TurnOff(instance); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { App.State.Toast(StringTable.Qw(), StringTable.Bl(), null); }
            ShowTab(CurrentTab, false);
        }
        done();
    }

    /// <summary>The settings tab's switch for the performance mods; it shows the outcome once the switch is done.</summary>
    Control BuildBoostToggle()
    {
        BoostToggle toggle = new() { Owner = this };
        toggle.BoostSwitch = Ui.Ui.Toggle(instance.Boost, toggle.SetBoost);
        toggle.BoostSwitch.IsEnabled = instance.HasFabric;
        return toggle.BoostSwitch;
    }

    /// <summary>The items the search lets through.</summary>
    List<InstalledContent> FilterInstalled(List<InstalledContent> items) =>
        SearchText.Length == 0 ? items : items.Where(MatchesSearch).ToList();

    /// <summary>The kind a content sub-tab lists, or null for all of them.</summary>
    static ContentType? ParseContentType(string sub) =>
        sub == StringTable.Qi() ? ContentType.Mod : sub == StringTable.NZ() ? ContentType.ResourcePack : sub == StringTable.QJ() ? ContentType.Shader : null;

    static string GetTabLabel(ContentType type, bool plural) => type switch
    {
        ContentType.Mod => plural ? Loc.Mods : Loc.Mod,
        ContentType.ResourcePack => plural ? Loc.ResourcePacks : Loc.ResourcePack,
        _ => plural ? Loc.Shaders : Loc.Shader,
    };

    /// <summary>What a dropped zip holds: a shader pack (a shaders folder) or a resource pack (pack.mcmeta); null when neither or unreadable.</summary>
    static ContentType? DetectContentType(string file)
    {
        try
        {
            using ZipArchive zip = ZipFile.OpenRead(file);
            if (zip.Entries.Any(entry => entry.FullName.StartsWith("shaders/", StringComparison.OrdinalIgnoreCase))) return ContentType.Shader;
            if (zip.GetEntry("pack.mcmeta") != null) return ContentType.ResourcePack;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>An item the launcher switched off, with a reason, that a version from its project may bring back.</summary>
    static bool IsOrphaned(InstalledContent content) =>
        !content.Enabled && content.Info is { OffBecause: not null, ProjectId: not null };

    /// <summary>Why and when the launcher switched an item off; null for anything else.</summary>
    static Control? BuildOffStatus(InstalledContent content)
    {
        if (content.Enabled || content.Info?.OffBecause is not { } because) return null;
        TextBlock text = Ui.Ui.Text(because + StringTable.CT() + InstanceParts.When(content.Info.OffAt), StringTable.K(), StringTable.F());
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        return text;
    }

    /// <summary>Switches the mods among the items on or off, then redraws the list where it was.</summary>
    void SetContentsEnabled(ContentManager manager, List<InstalledContent> contents, bool enabled)
    {
        EnableOperation operation = new() { Enable = enabled };
        try
        {
            foreach (InstalledContent content in contents.Where(operation.MatchesTypeAndState))
                manager.SetEnabled(content, enabled, null);
        }
        catch (IOException)
        {
            App.State.Toast(StringTable.Qw(), StringTable.Bl(), null);
        }
        PendingScroll = GetSavedScrollOffset();
        ShowTab(CurrentTab, false);
    }

    static void SetButtonText(Button button, string text)
    {
        if (InstancesPage.FindLabel(button) is { } label) label.Text = text;
    }

    /// <summary>Saves a copy of an item's file where the player picks.</summary>
    async Task ExportContentAsync(ContentManager manager, InstalledContent content)
    {
        if (TopLevel.GetTopLevel(this) is not { } top || !File.Exists(content.Path)) return;
        IStorageFile? file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { SuggestedFileName = content.FileName });
        if (file?.TryGetLocalPath() is { } path) File.Copy(content.Path, path, true);
    }
}
