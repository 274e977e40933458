/*
 * Nested helpers for the instances page that tie per-instance rows and menus to shared launcher
 * state, and that run the two-step dialog for creating an instance. Row and menu helpers each hold
 * one Instance and forward clicks to page or static methods, saving changes through the instance
 * store. CreateDialogContext loads the version manifest and draws a version picker into
 * ContentHost. It then switches to a loader panel, which starts one background lookup per mod
 * loader and posts each result back to the UI thread. Cancel and finish both go out through
 * SelectionCallback: null cancels, and Strings.aCl() submits.
 */
namespace MidnightLauncher.Pages;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Midnight.Bedrock;
using Midnight.Launcher;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Midnight;
using Midnight.Launcher.Minecraft;
using Ui;
using Resources;
using Strings = Resources.StringTable;

public sealed partial class InstancesPage : Page, IArgumentPage
{
    /// <summary>
    /// Handler for one folder menu entry. On click it passes its stored InstanceId string to the
    /// owner's SetGroup, which stores that string as the instance's group.
    /// </summary>
    private sealed class GroupItemContext
    {
        public string InstanceId = null!;
        public GroupEditor Owner = null!;

        internal void OnClick(object? sender, RoutedEventArgs e)
        {
            Owner.SetGroup(InstanceId);
        }
    }

    /// <summary>The folder submenu of one instance: moving it into a folder, out of one, or into a new one.</summary>
    private sealed class GroupEditor
    {
        public Instance Instance = null!;
        public Action OnChanged = null!;

        /// <summary>
        /// Saves before calling OnChanged, so anything OnChanged rebuilds already reads the stored
        /// group.
        /// </summary>
        internal void SetGroup(string group)
        {
            Instance.Group = group;
            App.State.Core.Instances.Save(Instance);
            OnChanged();
        }

        /// <summary>
        /// An empty group string takes the instance out of any folder.
        /// </summary>
        internal void OnResetGroup(object? sender, RoutedEventArgs e) => SetGroup("");

        /// <summary>
        /// This is async void because it is an event handler. When TruncateName returns null,
        /// nothing is saved and OnChanged is not called.
        /// </summary>
        internal async void OnPromptGroupAsync(object? sender, RoutedEventArgs e)
        {
            if (TruncateName(await Overlay.Current.Prompt(StringTable.NewFolder(), StringTable.FolderName(), "", StringTable.Ok(), 30)) is { } name)
                SetGroup(name);
        }
    }

    private sealed class GroupChoice
    {
        public string SearchText = null!;

        /// <summary>
        /// Compares whole names, ignoring case: "Modded" matches "modded" but not "Mod".
        /// </summary>
        internal bool Matches(string name)
        {
            return string.Equals(name, SearchText, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class InstanceRow
    {
        public bool UseCustomFont;
        public double FontSizeValue;
        public Instance Instance = null!;
        public Button ActionButton = null!;
        public Panel ContentPanel = null!;
        public ShortText NameText = null!;
        public ButtonProgress ProgressBar = null!;

        /// <summary>
        /// Text that starts with Strings.FK() (ordinal comparison) becomes a ShortText that trims
        /// with an ellipsis. Other text becomes a plain label. The font size and weight override
        /// applies only when UseCustomFont is set.
        /// </summary>
        internal TextBlock CreateLabel(string text)
        {
            TextBlock label;
            if (!text.StartsWith(Strings.FK(), StringComparison.Ordinal))
            {
                label = Ui.Text(text);
            }
            else
            {
                label = new ShortText(text, Strings.Fk())
                {
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
            }
            if (UseCustomFont)
            {
                label.FontSize = FontSizeValue;
                label.FontWeight = FontWeight.SemiBold;
            }
            return label;
        }

        internal void OnPlayClicked(object? sender, RoutedEventArgs e)
        {
            Play.RunAsync(Instance);
        }

        /// <summary>
        /// Ignores events for other instances and for instances that are not busy. The button
        /// content is swapped to ContentPanel only when it differs, so repeated progress ticks do
        /// not reassign it. The label and the fraction are updated on every tick.
        /// </summary>
        internal void OnProgressChanged(string id)
        {
            if (id != Instance.Id || !Play.StateOf(Instance).Busy)
            {
                return;
            }
            var state = Play.StateOf(Instance);
            if (ActionButton.Content != ContentPanel)
            {
                ActionButton.Content = ContentPanel;
            }
            var action = Play.ActionOf(Instance).Item1;
            NameText.Set(action, TrimProgressLabel(action));
            ProgressBar.Fraction = state.Fraction;
        }

        /// <summary>
        /// The subscription lives as long as the row is in the visual tree. The immediate call
        /// picks up a run that was already in progress when the row appeared. OnDetached removes
        /// the handler so a removed row stops receiving updates.
        /// </summary>
        internal void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            Play.ProgressChanged += OnProgressChanged;
            OnProgressChanged(Instance.Id);
        }

        internal void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            Play.ProgressChanged -= OnProgressChanged;
        }
    }

    /// <summary>
    /// Adapts a parameterless Action to a routed click handler.
    /// </summary>
    private sealed class ActionRelay
    {
        public Action Action = null!;

        internal void OnClick(object? sender, RoutedEventArgs e)
        {
            Action();
        }
    }

    /// <summary>
    /// Menu commands for one instance. The async operations are started without being awaited, so
    /// each command returns at once.
    /// </summary>
    private sealed class InstanceActions
    {
        public InstancesPage Page = null!;
        public Instance Instance = null!;

        internal void OpenDetails()
        {
            Page.OpenInstance(Instance);
        }

        internal void OpenInstance()
        {
            MainWindow.Instance.Navigate(Nav.InstanceView, new OpenInstance(Instance, Strings.EV()));
        }

        internal void Rename()
        {
            RenameAsync(Instance);
        }

        internal void Duplicate()
        {
            DuplicateAsync(Instance);
        }

        /// <summary>
        /// Saves the flipped flag right away but raises no refresh itself.
        /// </summary>
        internal void TogglePinned()
        {
            Instance.Pinned = !Instance.Pinned;
            InstancesPage.State.Core.Instances.Save(Instance);
        }

        internal void ReloadInstance()
        {
            Page.SelectInstanceAsync(Instance);
        }

        internal void Export()
        {
            ExportAsync(Instance);
        }

        internal void ChangeVersion()
        {
            ChangeVersionAsync(Instance);
        }

        internal void Repair()
        {
            RepairAsync(Instance);
        }

        internal void OpenFolder()
        {
            Files.Open(Instance.GameDir);
        }

        internal void Delete()
        {
            DeleteAsync(Instance);
        }
    }

    /// <summary>
    /// Shared by the version panel and the loader panel. SelectedVersionId, ShowSnapshots and the
    /// loader caches survive switching between the panels, so going back and forth keeps the user's
    /// choices.
    /// </summary>
    private sealed class CreateDialogContext
    {
        public IReadOnlyList<GameVersionEntry>? GameVersions;
        public ContentControl ContentHost = null!;
        public string? SelectedVersionId;
        public bool ShowSnapshots;
        public Action<string?> SelectionCallback = null!;
        public string? SearchQuery;
        public Dictionary<string, List<LoaderBuild>> LoaderBuildsByLoader = null!;
        public Dictionary<string, string?> LoaderErrors = null!;
        public Dictionary<string, string> LoaderNotes = null!;
        public bool KeepLoaderSelection;
        public string? SelectedLoader;
        public LauncherCore Core = null!;
        public Action RefreshLoaders = null!;
        public TextBox SearchBox = null!;
        public Switch SearchToggle = null!;
        public bool SubmitOnEnter;

        internal void BuildVersionPanel()
        {
            // Shows a loading view until the manifest arrives. LoadVersionsAsync calls this method
            // again once GameVersions is set.
            if (GameVersions == null)
            {
                ContentHost.Content = Ui.Col(12,
                    Ui.Text(Strings.aqp(), Strings.dU()),
                    Ui.Loading(Strings.aqQ()));
                return;
            }
            // When nothing is selected yet, the first entry whose Type equals Strings.aA() becomes
            // the default.
            var latest = GameVersions.Where(entry => entry.Type == Strings.aA()).ToList().First();
            if (SelectedVersionId == null)
            {
                SelectedVersionId = latest.Id;
            }
            // The combo's indexes refer to this filtered list, not to GameVersions, so
            // SelectedIndex must be mapped through filtered.
            var filtered = GameVersions.Where(MatchesFilter).ToList();
            var combo = new ComboBox
            {
                ItemsSource = filtered.Select(entry => entry.Id).ToList(),
                PlaceholderText = Strings.aqq(),
                MaxDropDownHeight = 260,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // If the selection is hidden by the filter, FindIndex returns -1 and the combo shows
            // its placeholder. For example, this happens when a snapshot is selected and snapshots
            // are then hidden.
            var index = filtered.FindIndex(IsSelectedVersion);
            combo.SelectedIndex = index;
            combo.SelectionChanged += (_, _) =>
            {
                // The bounds check skips the -1 index the combo reports when it has no valid
                // selection.
                if (combo.SelectedIndex >= 0 && combo.SelectedIndex < filtered.Count)
                {
                    SelectedVersionId = filtered[combo.SelectedIndex].Id;
                    combo.IsDropDownOpen = false;
                    // Post defers the rebuild until this handler returns, because the rebuild
                    // replaces the combo that raised the event.
                    Dispatcher.UIThread.Post(BuildVersionPanel);
                }
            };
            var snapshots = new CheckBox
            {
                Content = Strings.adL(),
                IsChecked = ShowSnapshots
            };
            snapshots.IsCheckedChanged += (_, _) =>
            {
                ShowSnapshots = snapshots.IsChecked.GetValueOrDefault();
                // Rebuilds at once so the combo's items follow the new filter.
                BuildVersionPanel();
            };
            var row = Ui.Cols(Strings.Br(), combo, snapshots);
            row.ColumnSpacing = 12;
            // Looked up in the full GameVersions, so the card still shows a selection that the
            // filter hides from the combo.
            var selected = GameVersions.First(IsDefaultVersion);
            // The note names the selected id only when ClientMod.Supports accepts it; otherwise a
            // fixed text is shown.
            var note = Ui.Paragraph(
                ClientMod.Supports(selected.Id) ? Strings.aqr() + selected.Id + Strings.RE() : Strings.aqR(),
                Strings.K(), Strings.F());
            var next = Ui.Btn(Strings.GM(), null, BuildLoaderPanel, Strings.bF());
            ContentHost.Content = Ui.Col(14,
                Ui.Text(Strings.aqp(), Strings.dU()),
                BuildVersionCard(selected, Strings.aqS()),
                row,
                note,
                CreateButtonRow(new Control[] { Ui.Btn(Strings.pM(), null, ClearSelection), next }));
        }

        internal bool MatchesFilter(GameVersionEntry entry)
        {
            return ShowSnapshots || entry.Type == Strings.aA();
        }

        internal bool IsSelectedVersion(GameVersionEntry entry)
        {
            return entry.Id == SelectedVersionId;
        }

        internal bool IsDefaultVersion(GameVersionEntry entry)
        {
            return entry.Id == SelectedVersionId;
        }

        internal void ClearSelection()
        {
            SelectionCallback(null);
        }

        /// <summary>
        /// Returns early for an unchanged version, so revisiting the loader panel keeps the cached
        /// builds and errors instead of fetching again. A new version clears all three caches and
        /// resets SelectedLoader to Strings.aeB() unless KeepLoaderSelection is set.
        /// </summary>
        internal void ApplySearch(string gameVersion)
        {
            if (SearchQuery == gameVersion)
            {
                return;
            }
            SearchQuery = gameVersion;
            LoaderBuildsByLoader.Clear();
            LoaderErrors.Clear();
            LoaderNotes.Clear();
            if (!KeepLoaderSelection)
            {
                SelectedLoader = Strings.aeB();
            }
            foreach (var loader in ModLoaders.All)
            {
                // Starts one independent lookup per entry in ModLoaders.All. The lookups run in
                // parallel and can finish in any order.
                Task.Run(async () =>
                {
                    List<LoaderBuild>? builds = null;
                    string? error = null;
                    try
                    {
                        var found = await Core.Versions.GetLoaderBuildsAsync(loader, gameVersion, CancellationToken.None);
                        builds = found.ToList();
                    }
                    catch (Exception ex)
                    {
                        // A LauncherException message is shown as it is. Any other exception
                        // becomes a generic message that includes the loader's name.
                        error = ex is LauncherException
                            ? ex.Message
                            : Strings.cB() + ModLoaders.Name(loader) + Strings.GetString4676();
                    }
                    // Applies the result on the UI thread. The SearchQuery check discards stale
                    // results: a lookup for version A that finishes after the user switches to
                    // version B is dropped.
                    AppState.Post(() =>
                    {
                        if (SearchQuery != gameVersion)
                        {
                            return;
                        }
                        if (builds != null)
                        {
                            LoaderBuildsByLoader[loader] = builds;
                        }
                        else
                        {
                            LoaderErrors[loader] = error;
                        }
                        // When the Strings.aeB() loader has zero builds for this version, the
                        // selection is cleared unless KeepLoaderSelection is set.
                        if (loader == Strings.aeB() && builds != null && builds.Count == 0 && !KeepLoaderSelection)
                        {
                            SelectedLoader = null;
                        }
                        RefreshLoaders();
                    });
                });
            }
        }

        /// <summary>
        /// Builds a new LoaderSection on every visit but reuses the one SearchBox. The SearchBox is
        /// detached first because an Avalonia control can have only one visual parent.
        /// RefreshLoaders is pointed at this section before ApplySearch, so posted results redraw
        /// the visible section. The direct RefreshLoaders() call draws whatever is already cached.
        /// </summary>
        internal void BuildLoaderPanel()
        {
            var section = new LoaderSection { Model = this };
            RemoveFromParent(SearchBox);
            section.GameVersion = SelectedVersionId;
            section.Title = Ui.Text(Strings.O(), Strings.K());
            section.LoaderChips = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
            section.BuildContent = new ContentControl();
            section.ActionButton = Ui.Btn(Strings.aqs(), null, SelectDefault, Strings.bF());
            RefreshLoaders = section.Refresh;
            ApplySearch(section.GameVersion!);
            RefreshLoaders();
            ContentHost.Content = Ui.Col(14,
                Ui.Col(3,
                    Ui.Text(Strings.aqT(), Strings.dU()),
                    section.Title),
                Ui.Col(6,
                    Ui.Text(Strings.Cx(), Strings.K(), Strings.F()),
                    SearchBox),
                Ui.Col(6,
                    Ui.Text(Strings.aqt(), Strings.K(), Strings.F()),
                    section.LoaderChips),
                section.BuildContent,
                CreateButtonRow(new Control[] { Ui.Btn(Strings.Gk(), null, BuildVersionPanel), section.ActionButton }));
            // Focus is posted so it runs after the new content is attached.
            Dispatcher.UIThread.Post(FocusSearch);
        }

        internal void SelectDefault()
        {
            SelectionCallback(Strings.aCl());
        }

        internal void FocusSearch()
        {
            SearchBox.Focus();
        }

        /// <summary>
        /// Enter submits only when SubmitOnEnter is set. Other keys are ignored.
        /// </summary>
        internal void OnSearchKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && SubmitOnEnter)
            {
                SelectionCallback(Strings.aCl());
            }
        }

        /// <summary>
        /// Only LauncherException is caught and turned into an error view with a button that calls
        /// ResetSelection. Other exceptions fault the returned Task. Both outcomes are applied on
        /// the UI thread through AppState.Post.
        /// </summary>
        internal async Task LoadVersionsAsync()
        {
            try
            {
                var versions = await Core.Versions.GetManifestAsync(CancellationToken.None, false);
                AppState.Post(() =>
                {
                    GameVersions = versions;
                    BuildVersionPanel();
                });
            }
            catch (LauncherException ex)
            {
                AppState.Post(() =>
                {
                    ContentHost.Content = Ui.Col(12,
                        Ui.Text(Strings.aqp(), Strings.dU()),
                        Ui.State(Strings.JX(), Strings.ajZ(), ex.Message, null, false),
                        CreateButtonRow(new Control[] { Ui.Btn(Strings.Bd(), null, ResetSelection) }));
                });
            }
        }

        internal void ResetSelection()
        {
            SelectionCallback(null);
        }

        internal void SetSelectionCallback(Action<string?> callback)
        {
            SelectionCallback = callback;
        }
    }

    private sealed class ClipHost
    {
        public Border ClipBorder = null!;

        /// <summary>
        /// The rounded clip geometry (radius 14) is built for a fixed size, so it is recreated
        /// whenever the border's size changes.
        /// </summary>
        internal void OnSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            ClipBorder.Clip = new RectangleGeometry(new Rect(ClipBorder.Bounds.Size), 14, 14);
        }
    }

    private sealed partial class LoaderSection
    {
        /// <summary>
        /// The state of one loader panel. Model points back to the dialog context that owns the
        /// caches and the selection.
        /// </summary>
        public string? GameVersion;
        public TextBlock Title = null!;
        public WrapPanel LoaderChips = null!;
        public ContentControl BuildContent = null!;
        public Button ActionButton = null!;
        public CreateDialogContext Model = null!;
    }
}
