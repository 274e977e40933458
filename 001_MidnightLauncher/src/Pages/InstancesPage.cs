/*
 * Builds the instances page as a tabbed list of Java instances and Bedrock setups and swaps the
 * content of `body` between that list and one open instance or setup view. The constructor layers
 * `body` under a pointer-transparent overlay canvas and subscribes to play, instance and account
 * events. `Shown` rebuilds the list unless a Java view is open, and `Rebuild` draws the tabs, the
 * search box and the current tab's list. On the Java tab, `RebuildInstanceList` lays out the
 * pinned instances, then each folder, then the ungrouped ones, as grids of `PictureCard`, and
 * records each card in `pictureCards`. Selecting a card stores the id in the settings and refills
 * the single shared `detailsHost` through `SelectDefaultInstance`.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Midnight.Bedrock;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Midnight.Launcher;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Content;
using MidnightLauncher.Design;
using Resources;
using MidnightLauncher.Ui;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Loc = MidnightLauncher.Pages.InstancesText;

namespace MidnightLauncher.Pages
{
    /// <summary>
    /// The instances: a grid of Java instances (pinned, folders, the rest) with a details panel beside it,
    /// the Bedrock setups on their own tab, and an instance's or a setup's own view opened over the list.
    /// </summary>
    public sealed partial class InstancesPage : Page, IArgumentPage, IBackPage
    {
        /// <summary>
        /// The Java cards by instance id. Each `RebuildInstanceList` clears and refills it, so
        /// `RefreshCard` and `SelectInstance` only reach the cards that are currently built.
        /// </summary>
        private readonly Dictionary<string, PictureCard> pictureCards = new();
        /// <summary>The Bedrock cards by picture id.</summary>
        private readonly Dictionary<string, PictureCard> ivi = new();
        /// <summary>The Bedrock list's scroller, kept so a rebuild can return to its offset.</summary>
        private ScrollViewer? ivj;
        /// <summary>The setup the Bedrock details panel shows.</summary>
        private string? ivo;
        /// <summary>The setup last picked or played, kept across pages.</summary>
        private static string? ivv;
        /// <summary>
        /// Static, so one value is shared by every `InstancesPage` object.
        /// </summary>
        private static InstanceSorting ivh;
        /// <summary>
        /// One long-lived panel host that `BuildContentArea` moves into each new grid. Top
        /// alignment keeps it from stretching to the full height of the grid row.
        /// </summary>
        private readonly ContentControl detailsHost = new() { VerticalAlignment = VerticalAlignment.Top };
        /// <summary>
        /// Holds either the list page or an open view. Every switch between them writes its
        /// `Content`.
        /// </summary>
        private readonly ContentControl body = new();
        /// <summary>The layer the background picker is anchored on; <see cref="anchorBorder"/> marks where.</summary>
        private readonly Canvas overlayCanvas = new() { IsHitTestVisible = false };
        private readonly Border anchorBorder = new() { Width = 1, Height = 1 };
        /// <summary>
        /// The trimmed search text, "" when empty. A rebuild seeds the new search box from it, so
        /// the query survives tab switches and rebuilds.
        /// </summary>
        private string searchText = "";
        /// <summary>
        /// Starts as the all-folders label. `RefreshCard` does nothing while this equals the
        /// recent-search label.
        /// </summary>
        private string selectedGroup = StringTable.AllFolders();
        /// <summary>
        /// The id of the instance the details panel shows, or null. `SelectInstance` and
        /// `RefreshCard` compare against it to decide whether the panel must be rebuilt.
        /// </summary>
        private string? detailsSetupId;
        /// <summary>
        /// Only one of these two views is set at a time, because `OpenView` and `OpenSetup` both
        /// call `Fresh` before assigning one.
        /// </summary>
        private InstanceView? instanceView;
        private BedrockAddonsView? bedrockInstanceView;
        /// <summary>
        /// Which tab `Rebuild` draws. The tab strip's callback sets it and rebuilds the page.
        /// </summary>
        private bool bedrockTab;
        /// <summary>How far the details panel is tucked away (0 shown, 1 gone), and its width when shown.</summary>
        private double listScale, detailsWidth = 340;
        /// <summary>
        /// Stamped with the UTC time by `Launch`. Being static, it is shared across page objects.
        /// </summary>
        private static DateTime lastClickTime;

        private enum InstanceSorting { Recent, Az, Created }

        /// <summary>Whether an instance's or a setup's view is open over the list.</summary>
        private bool Opened => instanceView != null || bedrockInstanceView != null;
        /// <summary>Whether the details panel sits beside the list.</summary>
        private bool Beside => State.Core.Settings.ShowInstanceDetails;
        /// <summary>The Bedrock list's details panel is the same host as the Java one.</summary>
        private ContentControl ivn => detailsHost;
        /// <summary>The Bedrock list's filter is the page's search.</summary>
        private string ivf => searchText;

        /// <summary>
        /// The constructor wires the layout and the subscriptions. Play and instance changes reach
        /// this page through `OnSearchChanged` and `QueueRefresh`.
        /// </summary>
        public InstancesPage()
        {
            // Matches the range of `ApplyPanelProgress`: 0 when the panel sits beside the list, 1
            // when it is tucked away.
            listScale = Beside ? 0 : 1;
            overlayCanvas.Children.Add(anchorBorder);
            // `overlayCanvas` is added after `body`, so it draws on top. Because it ignores hit
            // testing, pointers still reach `body` underneath.
            Content = new Panel { Children = { body, overlayCanvas } };
            SizeChanged += OnSizeChanged;
            // Tunnel routing means this handler sees every press inside the page before the
            // control under the pointer does.
            AddHandler(PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel);
            global::MidnightLauncher.Play.Changed += OnSearchChanged;
            State.Core.Instances.Changed += QueueRefresh;
            // Forwarded only while a Java view is open. With no view open, the null-conditional
            // call makes it a no-op.
            State.AccountSwitched += () => instanceView?.AccountChanged();
        }

        /// <summary>
        /// Empty unless a Java instance view is open.
        /// </summary>
        public override string FooterHint => instanceView?.Hint ?? "";

        /// <summary>A forward visit starts at the list, not at a view left open earlier.</summary>
        public override void Fresh()
        {
            // Each view is told it is hidden before its reference is dropped.
            instanceView?.Hidden();
            bedrockInstanceView?.Hidden();
            instanceView = null;
            bedrockInstanceView = null;
        }

        public override void Shown()
        {
            // An open Java view is only told it is visible again. Otherwise `Rebuild` runs, and it
            // returns early while a Bedrock view is open, so that view also stays in place.
            if (instanceView != null) instanceView.Shown();
            else Rebuild();
        }

        /// <summary>
        /// Only the Java view is notified. The Bedrock view gets no hidden call here.
        /// </summary>
        public override void Hidden() => instanceView?.Hidden();

        /// <summary>An instance (or an OpenInstance naming its tab) opens its view; a Bedrock setup (or an OpenBedrock) opens its own.</summary>
        public void Open(object argument)
        {
            // An argument of any other type matches no case, and nothing happens.
            switch (argument)
            {
                case Instance instance: OpenView(instance, null); break;
                case OpenInstance open: OpenView(open.Instance, open.Tab); break;
                case BedrockSetup setup: OpenSetup(setup); break;
                case OpenBedrock open: OpenSetup(open.Setup); break;
            }
        }

        /// <summary>Back from an open view returns to the list.</summary>
        public bool GoBack()
        {
            // Returns true only when it closed a view. At the list it returns false.
            if (instanceView != null) ResetJavaView();
            else if (bedrockInstanceView != null) ResetBedrockView();
            else return false;
            return true;
        }

        private void OpenView(Instance instance, string? tab)
        {
            // Clears any previous view first, so only the new Java view is set.
            Fresh();
            // `ResetJavaView` is handed to the view as its way back to the list.
            instanceView = new InstanceView(instance, ResetJavaView, tab);
            body.Content = instanceView;
        }

        /// <summary>A setup's view: its hero over the add-on catalogue, whose installed resource packs join the setup.</summary>
        private void OpenSetup(BedrockSetup setup)
        {
            Fresh();
            // The callback receives the packs the catalogue installed. Only the ids of
            // resource-kind packs are appended to the setup, and the setup is then saved through
            // the Bedrock store.
            bedrockInstanceView = new BedrockAddonsView(packs =>
            {
                setup.ResourcePacks.AddRange(packs.Where(pack => pack.Kind == PackKind.Resource).Select(pack => pack.Id));
                BedrockInstances.Store.Save(setup);
            });
            Button back = Ui.Ui.Btn(Loc.Back, null, ResetBedrockView, K.Small);
            back.HorizontalAlignment = HorizontalAlignment.Left;
            // The back button, the setup's picker and the add-on view are stacked in one column
            // inside a scroll viewer, so they scroll together.
            body.Content = new ScrollViewer { Content = Ui.Ui.Col(20, back, PickerFor(setup), bedrockInstanceView) };
        }

        /// <summary>The list page: the Java/Bedrock tabs with the search and that tab's actions, over the tab's list.</summary>
        private void Rebuild()
        {
            // Bails out while a view is open, so change events or callbacks that call `Rebuild`
            // cannot replace the open view with the list.
            if (Opened) return;
            TextBox search = new TextBox { Text = searchText, Watermark = Loc.Search, Width = 220 }.WithSearchIcon();
            // This handler is added before the Java list's handler below, so `searchText` already
            // holds the trimmed new text when the list is rebuilt.
            search.TextChanged += (_, _) => searchText = search.Text?.Trim() ?? "";
            // Picking a tab rebuilds the whole page, including a fresh search box seeded from
            // `searchText`.
            Control tabs = Ui.Ui.Tabs([(Loc.Java, Loc.Java, Glyphs.Game), (Loc.Bedrock, Loc.Bedrock, Glyphs.Bedrock)],
                bedrockTab ? Loc.Bedrock : Loc.Java, tab => { bedrockTab = tab == Loc.Bedrock; Rebuild(); });
            StackPanel actions;
            Control list;
            if (bedrockTab)
            {
                actions = Ui.Ui.Row(8, search, Ui.Ui.BtnAsync(Loc.Settings, Glyphs.Options, ShowSettingsOverlay),
                    Ui.Ui.BtnAsync(Loc.NewSetup, StringTable.Cv(), BedrockInstances.CreateAsync, StringTable.bF()));
                // The Bedrock tab's list comes from `Cards`, which is handed the same search box.
                list = Cards(search);
            }
            else
            {
                // The eye button's click goes to `OnRefreshRequested`.
                Button details = Ui.Ui.IconBtn(Glyphs.Eye, Loc.DetailsToggle, null);
                details.Click += OnRefreshRequested;
                actions = Ui.Ui.Row(8, search, Ui.Ui.BtnAsync(Loc.NewFolder, StringTable.dH(), NewFolder), Ui.Ui.BtnAsync(Loc.Import, StringTable.EQ(), ImportExisting),
                    details, Ui.Ui.BtnAsync(Loc.Create, StringTable.Cv(), CreateAsync, StringTable.bF()));
                // This panel is reused on every keystroke: `RebuildInstanceList` clears it and
                // fills it again.
                StackPanel items = new() { Spacing = 20, Margin = new Thickness(0, 0, 0, 24) };
                search.TextChanged += (_, _) => RebuildInstanceList(items);
                RebuildInstanceList(items);
                // With the horizontal scroll bar disabled, the viewer passes its own width down to
                // the list instead of unbounded width.
                list = BuildContentArea(new ScrollViewer { Content = items, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }, SelectDefaultInstance);
            }
            // Two rows: the header takes its natural height, and the list takes the rest.
            Grid page = new() { RowDefinitions = RowDefinitions.Parse("Auto,*"), RowSpacing = 16 };
            Grid head = Ui.Ui.Cols(K.FillAuto, tabs, actions);
            Grid.SetRow(list, 1);
            page.Children.Add(head);
            page.Children.Add(list);
            body.Content = page;
        }

        /// <summary>A list with the details panel beside it when the panel is on; <paramref name="fill"/> fills the panel.</summary>
        private Control BuildContentArea(Control list, Action fill)
        {
            // Avalonia lets a control have only one parent, so the shared host is detached from
            // the previous grid before this new grid can take it.
            RemoveFromParent(detailsHost);
            Grid area = new() { ColumnDefinitions = ColumnDefinitions.Parse(K.FillAuto), ColumnSpacing = 20 };
            area.Children.Add(list);
            // When the panel is off, the host is not added and `fill` is not called, so its
            // content is left as it was.
            if (Beside)
            {
                Grid.SetColumn(detailsHost, 1);
                area.Children.Add(detailsHost);
                fill();
            }
            // Reapplies the current progress so a freshly built area has the host's width and
            // opacity in step with `listScale`.
            ApplyPanelProgress(listScale);
            return area;
        }

        /// <summary>Tucks the details panel away by <paramref name="progress"/>: 0 shows it whole, 1 leaves the list all the room.</summary>
        private void ApplyPanelProgress(double progress)
        {
            listScale = progress;
            // For example, with a width of 340 and progress 0.25, the panel becomes 255 wide at
            // 0.75 opacity. At progress 1 it becomes 0 wide and transparent.
            detailsHost.Width = Math.Round(detailsWidth * (1 - progress));
            detailsHost.Opacity = 1 - progress;
        }

        /// <summary>Shows or hides the details panel, and remembers the choice.</summary>
        private void ToggleDetails()
        {
            // Flips the stored setting and saves it. Then `listScale` is snapped to 0 if the panel
            // is now beside the list, or to 1 if not, and the page is rebuilt.
            State.Core.Settings.ShowInstanceDetails = !Beside;
            State.Core.SaveSettings();
            listScale = Beside ? 0 : 1;
            Rebuild();
        }

        /// <summary>
        /// Binds the radius to a resource observable rather than reading it once, so the radius
        /// follows later changes to that resource.
        /// </summary>
        private static void BindCornerRadius(TemplatedControl control, string key) =>
            control.Bind(TemplatedControl.CornerRadiusProperty, control.GetResourceObservable(key));

        /// <summary>An empty search matches everything; otherwise the name or the version label, ignoring case.</summary>
        private bool Matches(Instance instance) => searchText.Length == 0
            || instance.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase)
            || instance.VersionLabel.Contains(searchText, StringComparison.OrdinalIgnoreCase);

        /// <summary>Folder names compare ignoring case, with no folder the same as an empty one.</summary>
        private static bool Same(string? a, string? b) => string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);

        /// <summary>The order instances are shown in: by name, ignoring case.</summary>
        private static IEnumerable<Instance> DescribeEntries(IReadOnlyList<Instance> instances) =>
            instances.OrderBy(instance => instance.Name, StringComparer.CurrentCultureIgnoreCase);

        /// <summary>Reads the instance again from disk and selects it, refreshing its card.</summary>
        private async Task SelectInstanceIdAsync(string id)
        {
            // The lookup runs on the thread pool. A null result ends the method without any
            // selection. The await resumes on the calling context, so the UI updates below run
            // where the call started.
            if (await Task.Run(() => State.Core.Instances.Get(id)) is not { } instance) return;
            // Selects the instance first, then rebuilds its card from the current instance list.
            SelectInstance(instance);
            RefreshCard(id);
        }

        /// <summary>Fills the details panel's first value with what the instance holds, read off the UI thread.</summary>
        private static async Task RefreshLabelAsync(TextBlock label, Instance instance) =>
            label.Text = await Task.Run(() => DescribeContents(instance));

        /// <summary>Starts the instance; a double click within the next 700 ms is not taken as another.</summary>
        private static void Launch(Instance instance)
        {
            // The time is stamped before the run starts. The returned task is discarded, so its
            // outcome is not observed here.
            lastClickTime = DateTime.UtcNow;
            _ = global::MidnightLauncher.Play.RunAsync(instance);
        }

        /// <summary>Picks the background picture of an instance's card.</summary>
        private void Edit(string id) => _ = OpenBackgroundPickerAsync(id);

        /// <summary>Brings the shown Bedrock setup's card up to date with its play state.</summary>
        private void RefreshOne()
        {
            // Returns quietly if no setup is shown, if the store no longer has it, or if no card
            // was built for its picture id.
            if (ivo is null || BedrockInstances.Store.Get(ivo) is not { } setup || !ivi.TryGetValue(BedrockInstances.PictureId(setup), out var card)) return;
            card.SetMeta(BedrockInstances.GetDetailRows(setup));
            card.SetAction(BedrockInstances.CreateStatusBadge(setup));
        }

        private void RebuildInstanceList(Panel host)
        {
            // Clears the panel and the dictionary together, so `pictureCards` only ever holds the
            // cards this pass builds.
            host.Children.Clear();
            pictureCards.Clear();
            // Sorted by name first, then filtered, so every section below keeps name order.
            List<Instance> entries = DescribeEntries(State.Core.Instances.List()).Where(Matches).ToList();
            // Without a search, every folder is shown even when empty. With a search, empty
            // folders are hidden.
            bool plain = searchText.Length == 0;
            List<string> folders = GetGroupNames();
            // The empty state appears only when nothing matches and there is either a search or no
            // folder. For example, with no instances, one folder "A" and no search, execution
            // falls through and "A" is drawn with its empty-folder hint.
            if (entries.Count == 0 && (!plain || folders.Count == 0))
            {
                // A search that matched nothing gets the filter message with the query spliced in.
                // Otherwise the prompt to create a first instance is shown.
                host.Children.Add(searchText.Length > 0
                    ? Ui.Ui.State(Icons.Filter, Loc.NoInstancesFound, Loc.NoInstancesMatchPrefix + searchText + Loc.NoInstancesMatchSuffix)
                    : Ui.Ui.State(Icons.Home, Loc.NoInstances, Loc.CreateFirstInstance));
                return;
            }
            // Pinned instances get their own section first and are left out of the folders, so a
            // pinned instance that also has a folder appears once, under the pinned header.
            List<Instance> unpinned = entries.Where(instance => !instance.Pinned).ToList();
            List<Instance> pinned = entries.Where(instance => instance.Pinned).ToList();
            if (pinned.Count > 0) host.Children.Add(Ui.Ui.Col(12, BuildSectionHeader(Icons.Check, Loc.UserInstances), BuildInstanceGrid(pinned)));
            List<Instance> leftover;
            foreach (string folder in folders)
            {
                List<Instance> items = unpinned.Where(instance => Same(instance.Group, folder)).ToList();
                // For example, with the search "x", a folder with no matching instance is skipped,
                // while with no search it is drawn with its hint.
                if (items.Count > 0 || plain) host.Children.Add(BuildFolderSection(folder, items));
            }
            // The leftovers are the unpinned instances whose group matches none of the folder
            // names, which includes instances with no group.
            leftover = unpinned.Where(instance => !folders.Exists(owned => Same(instance.Group, owned))).ToList();
            // The "Ungrouped" header is added only if a section was already placed above. On its
            // own, the grid appears with no header.
            if (leftover.Count > 0) host.Children.Add(host.Children.Count > 0 ? Ui.Ui.Col(12, BuildSectionHeader(Icons.Help, Loc.Ungrouped), BuildInstanceGrid(leftover)) : BuildInstanceGrid(leftover));
        }

        /// <summary>
        /// Builds a fixed-height row of an icon and a title. Any extra controls are appended after
        /// them and centred vertically.
        /// </summary>
        private static StackPanel BuildSectionHeader(string icon, string title, params Control[] after)
        {
            Control glyph = Icons.Themed(icon, MidnightLauncher.Theme.TextMuted, 15, 2);
            glyph.VerticalAlignment = VerticalAlignment.Center;
            TextBlock label = Ui.Ui.Text(title, MidnightLauncher.Theme.TextDim);
            label.VerticalAlignment = VerticalAlignment.Center;
            StackPanel row = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Height = 24,
                Children = { glyph, label }
            };
            foreach (Control extra in after)
            {
                extra.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(extra);
            }
            return row;
        }

        private Control BuildFolderSection(string folder, IReadOnlyList<Instance> items)
        {
            LauncherSettings settings = State.Core.Settings;
            // The folded state is looked up by folder name, ignoring case.
            bool closed = settings.FoldedInstanceFolders.Contains(folder, StringComparer.OrdinalIgnoreCase);
            Border toggle = Ui.Ui.Tip(new Border
            {
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = BuildSectionHeader(Icons.Folder, folder, Icons.Themed(closed ? Icons.Chevron : Icons.Expand, MidnightLauncher.Theme.TextMuted, 14, 2))
            }, closed ? Loc.ExpandFolder : Loc.CollapseFolder);
            // Only a left-button release toggles. `RemoveAll` returning 0 means the folder was not
            // folded, so it is added, and otherwise the removal unfolds it. The change is saved
            // and the whole page rebuilt.
            void flip(object? sender, PointerReleasedEventArgs args)
            {
                if (args.InitialPressMouseButton != MouseButton.Left) return;
                if (settings.FoldedInstanceFolders.RemoveAll(owned => Same(owned, folder)) == 0) settings.FoldedInstanceFolders.Add(folder);
                State.Core.SaveSettings();
                Rebuild();
            }
            toggle.PointerReleased += flip;
            Button rename = Ui.Ui.IconBtn(Icons.Edit, Loc.RenameFolder, null, Tokens.FocusBtn, MidnightLauncher.Theme.TextMuted);
            // Forced to 24 by 24 to match the header row's height.
            rename.Width = rename.Height = 24;
            rename.Click += (_, _) => _ = RenameGroup(folder);
            // A context request on the folder header opens the folder menu anchored there.
            void onMenu(object? sender, ContextRequestedEventArgs args) => ShowContextMenu(folder, toggle);
            toggle.ContextRequested += onMenu;
            StackPanel head = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children = { toggle, rename }
            };
            // A folded folder shows only its header.
            if (closed) return head;
            // An empty folder that is shown gets a hint text instead of a grid.
            Control body = items.Count > 0 ? BuildInstanceGrid(items) : Ui.Ui.Text(Loc.NoInstancesInFolderHint, MidnightLauncher.Theme.TextDim, MidnightLauncher.Theme.TextMuted);
            return Ui.Ui.Col(12, head, body);
        }

        private void ShowContextMenu(string folder, Control anchor)
        {
            MenuFlyout flyout = new() { Placement = PlacementMode.BottomEdgeAlignedLeft };
            // The last argument differs between the two items: false for rename, true for
            // dissolve.
            AddFlyoutItem(flyout, Loc.RenameFolder, Icons.Edit, () => _ = RenameGroup(folder), false);
            AddFlyoutItem(flyout, Loc.DissolveFolder, Icons.Folder, () => _ = RemoveFolderAsync(folder), true);
            flyout.ShowAt(anchor);
        }

        private Control BuildInstanceGrid(IReadOnlyList<Instance> items)
        {
            // The grid is told whether the details panel sits beside the list.
            InstanceGrid host = new() { Beside = Beside };
            foreach (Instance instance in items) host.Children.Add(BuildInstanceCard(instance));
            return host;
        }

        private Control BuildInstanceCard(Instance instance)
        {
            // The card starts selected if its id is the one stored in the settings.
            PictureCard card = new(instance.Id, Loc.NewInstance)
            {
                Selected = State.Core.Settings.SelectedInstance == instance.Id
            };
            // Menu requests, single picks and opens (launch) are routed back to this page.
            card.MenuAsked += anchor => ShowInstanceMenu(instance, anchor);
            card.Picked += () => SelectInstance(instance);
            card.Opened += () => Launch(instance);
            ConfigureCard(card, instance);
            // The card follows its instance's progress only while it is in the visual tree.
            Action<string> progress = id => { if (id == instance.Id && card.Tag is ButtonProgress bar) bar.Fraction = global::MidnightLauncher.Play.StateOf(instance).Fraction; };
            // Subscribing only while attached stops a card that has left the visual tree from
            // receiving progress updates.
            card.AttachedToVisualTree += (_, _) => global::MidnightLauncher.Play.ProgressChanged += progress;
            card.DetachedFromVisualTree += (_, _) => global::MidnightLauncher.Play.ProgressChanged -= progress;
            // A later card with the same id replaces the earlier entry.
            pictureCards[instance.Id] = card;
            return card;
        }

        /// <summary>
        /// Also used by `RefreshCard` to rebuild an existing card. Each call replaces the action
        /// and stores the new bar, or null, in `Tag`.
        /// </summary>
        private static void ConfigureCard(PictureCard card, Instance instance)
        {
            card.SetName(instance.Name);
            ApplyCardMeta(card, instance);
            (Control action, ButtonProgress? bar) = BuildActionButton(instance);
            card.Tag = bar;
            card.SetAction(action);
        }

        private static void ApplyCardMeta(PictureCard card, Instance instance)
        {
            // The runtime line is the loader name, a space, then the game version.
            string runtime = instance.LoaderName + Loc.Space + instance.GameVersion;
            // The phase decides which two meta lines appear. Busy phases lead with the action
            // label from `Play.ActionOf`.
            switch (Play.PhaseOf(instance))
            {
                case Play.Phase.Running:
                    card.SetMeta((Loc.Playing, MidnightLauncher.Theme.AccentText), (runtime, null));
                    break;
                case Play.Phase.Preparing:
                case Play.Phase.Downloading:
                case Play.Phase.Launching:
                    card.SetMeta((Play.ActionOf(instance).Item1, MidnightLauncher.Theme.AccentWarm), (runtime, null));
                    break;
                case Play.Phase.NeedsUpdate:
                    card.SetMeta((runtime, null), (Loc.GameUpdateAvailable, MidnightLauncher.Theme.AccentWarm));
                    break;
                default:
                    card.SetMeta((runtime, null),
                        (instance.LastPlayed == null ? Loc.NotPlayedYet : InstanceParts.When(instance.LastPlayed), null));
                    break;
            }
        }

        private static (Control, ButtonProgress?) BuildActionButton(Instance instance)
        {
            (string label, string icon, bool enabled) = Play.ActionOf(instance);
            double corner = Tokens.Round(10);
            // A disabled action becomes a plain tile with a tooltip: a play glyph when running, a
            // lock otherwise. It has no click handler and no bar.
            if (!enabled)
            {
                bool playing = Play.PhaseOf(instance) == Play.Phase.Running;
                Border tile = new()
                {
                    Width = 40,
                    Height = 40,
                    CornerRadius = new CornerRadius(corner),
                    BorderThickness = new Thickness(1),
                    Child = Icons.Themed(playing ? Icons.Play : Icons.Lock, playing ? MidnightLauncher.Theme.AccentText : MidnightLauncher.Theme.TextMuted, 16, 2)
                };
                Border disabled = Ui.Ui.Tip(tile, label);
                // Background and border follow resource keys, so they track resource changes.
                disabled.Bind(Border.BackgroundProperty, disabled.GetResourceObservable(Tokens.BgTile));
                disabled.Bind(Border.BorderBrushProperty, disabled.GetResourceObservable(Tokens.BrushBorder));
                return (disabled, null);
            }
            Control glyph = Icons.Styled(icon, 16, 2);
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            glyph.VerticalAlignment = VerticalAlignment.Center;
            ButtonProgress? bar = null;
            Control overlay = glyph;
            // A busy instance gets a progress bar layered under the glyph. The bar is returned so
            // the card's progress handler can update it later.
            if (Play.StateOf(instance).Busy)
            {
                bar = new ButtonProgress { Fraction = Play.StateOf(instance).Fraction };
                Panel layers = new();
                layers.Children.Add(bar);
                layers.Children.Add(glyph);
                overlay = layers;
            }
            Button action = new()
            {
                Width = 40,
                Height = 40,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(corner),
                Content = overlay,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch
            };
            // The tooltip says a play is in progress while busy. Otherwise it reads the action
            // label followed by the instance name.
            Button button = Ui.Ui.Tip(Ui.Ui.Classes(action, "primary"), Play.StateOf(instance).Busy ? Loc.PlayInProgress : label + Loc.Space + instance.Name);
            button.Click += (_, _) => Launch(instance);
            return (button, bar);
        }

        private void RefreshCard(string id)
        {
            if (selectedGroup == Loc.SearchRecent) return;
            // Looks the instance up again by exact id. If it is gone, nothing is refreshed.
            Instance? instance = State.Core.Instances.List().FirstOrDefault(owned => string.Equals(owned.Id, id, StringComparison.Ordinal));
            if (instance == null) return;
            // Only a card that is currently built is reconfigured.
            if (pictureCards.TryGetValue(id, out PictureCard? card)) ConfigureCard(card, instance);
            // The details panel is rebuilt only when it shows this same instance.
            if (detailsSetupId == id) SelectDefaultInstance();
        }

        private void SelectInstance(Instance instance)
        {
            // Ignored while a Java view is open.
            if (instanceView != null) return;
            LauncherSettings settings = State.Core.Settings;
            // Settings are saved only when the selection actually changes, so repeated clicks on
            // the same card write nothing.
            if (settings.SelectedInstance != instance.Id)
            {
                settings.SelectedInstance = instance.Id;
                State.Core.SaveSettings();
            }
            // Every built card is marked, so exactly the one with the matching id shows as
            // selected.
            foreach ((string id, PictureCard card) in pictureCards) card.Selected = id == instance.Id;
            // The panel is rebuilt only when it sits beside the list and shows a different
            // instance.
            if (Beside && detailsSetupId != instance.Id) SelectDefaultInstance();
        }

        private void OpenInstance(Instance instance)
        {
            SelectInstance(instance);
            // Selects the instance, then asks the main window to navigate to the instance view
            // with it as the argument.
            MainWindow.Instance.Navigate(Nav.InstanceView, instance);
        }

        private Task SelectInstanceAsync(Instance instance) => SelectInstanceIdAsync(instance.Id);

        private void SelectDefaultInstance()
        {
            IReadOnlyList<Instance> instances = State.Core.Instances.List();
            // Falls back to the first instance by name when the stored id is missing or stale.
            // With no instances at all, the panel is emptied.
            Instance? instance = instances.FirstOrDefault(owned => owned.Id == State.Core.Settings.SelectedInstance)
                ?? DescribeEntries(instances).FirstOrDefault();
            detailsSetupId = instance?.Id;
            detailsHost.Content = instance == null ? null : BuildDetailsPanel(instance);
        }

        private Control BuildDetailsPanel(Instance instance)
        {
            // This label shows the draft text until `RefreshLabelAsync` replaces it with the
            // content summary.
            TextBlock label = InstanceParts.Value(Loc.Draft);
            // An instance's own memory setting overrides the global one.
            int memory = instance.MemoryMb ?? State.Core.Settings.MemoryMb;
            // Playtime of 0 shows "none", 1 to 59 seconds shows "less", and longer times are
            // formatted. For example, 45 gives "less" and 3600 goes to `Duration`.
            Grid spec = InstanceParts.Details(100,
                (Loc.DetailName, (Control)label),
                (Loc.LastPlayedTitle, (Control)InstanceParts.Value(InstanceParts.When(instance.LastPlayed))),
                (Loc.PlaytimeTitle, (Control)InstanceParts.Value(instance.PlaySeconds > 0 ? instance.PlaySeconds < 60 ? Loc.PlaytimeLess : Ui.Ui.Duration(instance.PlaySeconds) : Loc.PlaytimeNone)),
                (Loc.MemoryAllocation, (Control)InstanceParts.Value(InstanceParts.Gb(memory))));
            _ = RefreshLabelAsync(label, instance);
            return Hero(
                instance.Id,
                instance.Name,
                InstanceParts.Pills(instance, true),
                CreatePlayButton(instance, true, 14),
                () => SelectInstanceAsync(instance),
                () => Launch(instance),
                anchor => ShowInstanceMenu(instance, anchor),
                spec,
                () => Edit(instance.Id));
        }

        /// <summary>
        /// Counts mods, resource packs and shaders, and joins only the non-zero ones. For example,
        /// 3 mods, 0 packs and 2 shaders give two parts. With no content at all it returns the
        /// no-content text.
        /// </summary>
        internal static string DescribeContents(Instance instance)
        {
            try
            {
                ContentManager content = new(instance);
                int mods = content.List(ContentType.Mod).Count;
                int packs = content.List(ContentType.ResourcePack).Count;
                int shaders = content.List(ContentType.Shader).Count;
                List<string> parts = new();
                if (mods > 0) parts.Add(Ui.Ui.Plural(mods, Loc.Mod, Loc.Mods));
                if (packs > 0) parts.Add(Ui.Ui.Plural(packs, Loc.ResourcePack, Loc.ResourcePacks));
                if (shaders > 0) parts.Add(Ui.Ui.Plural(shaders, Loc.Shader, Loc.Shaders));
                return parts.Count == 0 ? Loc.NoContent : string.Join(Loc.Separator, parts);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or LauncherException)
            {
                // Only I/O, access and launcher exceptions become the unreadable text. Any other
                // exception propagates to the caller.
                return Loc.ContentUnreadable;
            }
        }
    }
}
