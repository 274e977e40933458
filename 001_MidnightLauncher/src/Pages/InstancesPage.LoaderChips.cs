/*
 * Builds the mod loader and loader build choice shown for a game version, both in a section for a
 * new instance and in an editor that changes an existing instance's version or loader. For each
 * loader the state is read from shared dictionaries: a non-empty build list, an empty list (no
 * builds for that version), a stored error, or nothing yet (still loading). The editor's
 * EnsureVersionLoaded must run for a version before RebuildLoaderChips reads that version's
 * dictionaries. Small context classes hold the state that import, export and checkbox callbacks
 * need, and a Navigate callback switches pages.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Midnight.Launcher;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Minecraft;
using Midnight.Launcher.Midnight;
using Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MidnightLauncher.Pages;

using MidnightLauncher.Ui;

public sealed partial class InstancesPage : Page, IArgumentPage
{
    private sealed partial class LoaderSection
    {
        /// <summary>
        /// Rebuilds the title, search watermark, loader chips, build picker and note text entirely
        /// from Model. Clicking a chip stores the choice and calls Model.RefreshLoaders, which is
        /// how this method gets to run again with the new selection.
        /// </summary>
        internal void Refresh()
        {
            // SearchToggle is detached first because it is placed again further down, and an
            // Avalonia control cannot be added to a second parent while it still has one.
            RemoveFromParent(Model.SearchToggle);
            // True only when the selected loader is the one from StringTable.aeB() and ClientMod
            // supports GameVersion. This one flag changes the title, the watermark, the default
            // build and whether submitting is allowed after a load error.
            bool flag = Model.SelectedLoader == StringTable.aeB() && ClientMod.Supports(GameVersion);
            string line = ModLoaders.Name(Model.SelectedLoader);
            Title.Text = StringTable.Rl() + GameVersion + (flag ? StringTable.aqu() : ((Model.SelectedLoader != null) ? StringTable.aqU() + line : StringTable.O()));
            Model.SearchBox.Watermark = (flag ? StringTable.EL() : ((Model.SelectedLoader != null) ? (line + StringTable.S() + GameVersion) : (StringTable.Rl() + GameVersion)));
            LoaderChips.Children.Clear();
            // One chip for each known loader, plus a trailing null entry whose chip clears the
            // loader choice.
            var vals = from A_2 in ModLoaders.All.Append<string>(null)
                       select new
                       {
                           // Each chip's delegate captures its own A_2, so clicking a chip selects
                           // that chip's loader and not the last one enumerated.
                           loader = A_2,
                           chip = Ui.Chip(ModLoaders.Name(A_2), A_2 == Model.SelectedLoader, delegate
                           {
                               Model.SelectedLoader = A_2;
                               // Both values are set before RefreshLoaders is invoked, so the
                               // refresh runs with the new choice already in the model.
                               Model.KeepLoaderSelection = true;
                               Model.RefreshLoaders.Invoke();
                           }, null)
                       };
            // The query is deferred, so each chip is created only when the enumerator reaches its
            // entry.
            using var enumerator = vals.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var a = enumerator.Current;
                List<LoaderBuild> list;
                // A chip is disabled only when its loader's list is present and empty. A missing
                // key, meaning still loading or failed, leaves the chip enabled, and the null chip
                // is never disabled.
                if (a.loader != null && Model.LoaderBuildsByLoader.TryGetValue(a.loader, out list) && list.Count == 0)
                {
                    a.chip.IsEnabled = false;
                    ToolTip.SetTip(a.chip, ModLoaders.Name(a.loader) + StringTable.aqV() + GameVersion + StringTable.fj());
                    // Without this, a disabled chip would not show the tooltip that explains why
                    // it is unavailable.
                    ToolTip.SetShowOnDisabled(a.chip, true);
                }
                LoaderChips.Children.Add(a.chip);
            }
            // key receives a control row and key2 receives paragraph text. Each stays null when
            // the branches below have nothing of that kind to show.
            Control key = null;
            string key2 = null;
            // Submitting starts as allowed and is turned off only in the "no builds" case, or in
            // the error case when flag is false. The final value also sets ActionButton.
            Model.SubmitOnEnter = true;
            if (Model.SelectedLoader != null)
            {
                string kind = Model.SelectedLoader;
                Func<LoaderBuild, string> value = (LoaderBuild b) => ModLoaders.Short(kind, GameVersion, b.Version);
                List<LoaderBuild> value2;
                if (Model.LoaderBuildsByLoader.TryGetValue(kind, out value2) && value2.Count > 0)
                {
                    string b = flag ? ClientMod.TargetFor(GameVersion)?.Loader : null;
                    // The default build is the client target's loader version when the list
                    // contains it, otherwise the first build marked Recommended. Example: with
                    // builds 0.16 and 0.15 (Recommended) and a target of 0.14, the default is
                    // 0.15.
                    string forLoader = (value2.Any((LoaderBuild aq) => aq.Version == b) ? b : value2.First(build => build.Recommended).Version);
                    // An earlier choice saved for this loader takes priority over the default.
                    // Writing it back means the next Refresh starts from the same value.
                    string key3 = (Model.LoaderNotes.GetValueOrDefault(kind) ?? forLoader);
                    Model.LoaderNotes[kind] = key3;
                    ComboBox control = new ComboBox
                    {
                        ItemsSource = value2.Select(value).ToList(),
                        SelectedIndex = value2.FindIndex((LoaderBuild aq) => aq.Version == key3),
                        MaxDropDownHeight = 260.0,
                        Width = 160.0
                    };
                    control.SelectionChanged += delegate
                    {
                        // The range check skips a SelectionChanged that reports no selection (-1),
                        // so the saved choice is kept.
                        if (control.SelectedIndex >= 0 && control.SelectedIndex < value2.Count)
                        {
                            Model.LoaderNotes[kind] = value2[control.SelectedIndex].Version;
                        }
                    };
                    // The row's subtitle names the computed default (forLoader), which can differ
                    // from the saved choice shown in the box.
                    key = Ui.SettingRow(line + StringTable.aqv(), StringTable.aqW() + ModLoaders.Short(kind, GameVersion, forLoader), control);
                }
                else if (Model.LoaderBuildsByLoader.ContainsKey(kind))
                {
                    key2 = (line + StringTable.aqV() + GameVersion + StringTable.aqw());
                    Model.SubmitOnEnter = false;
                }
                else
                {
                    string value3;
                    // The key is absent: either the load failed with error text, or it is still
                    // running, in which case a spinner row is shown.
                    if (Model.LoaderErrors.TryGetValue(kind, out value3))
                    {
                        key2 = value3;
                        // After a load error, submitting stays possible only in the flag case.
                        Model.SubmitOnEnter = flag;
                    }
                    else
                    {
                        key = Ui.SettingRow(line + StringTable.aqv(), StringTable.yI(), Ui.Spinner(16.0));
                    }
                }
                // This note fills key2 only when nothing else has, the version is supported by
                // ClientMod, and the flag case does not apply.
                if (!flag && ClientMod.Supports(GameVersion) && key2 == null)
                {
                    key2 = StringTable.aqX();
                }
            }
            else
            {
                key2 = StringTable.aqx();
            }
            // The search toggle row depends only on the aeB loader being selected, not on version
            // support.
            Control control2 = ((Model.SelectedLoader == StringTable.aeB()) ? Ui.SettingRow(StringTable.QN(), StringTable.aqY(), Model.SearchToggle) : null);
            // Content is cleared when all three pieces are empty. Otherwise the missing pieces are
            // passed to Ui.Col as null entries.
            BuildContent.Content = ((key == null && control2 == null && key2 == null) ? null : Ui.Col(14.0, new Control[3]
            {
                key,
                control2,
                (key2 == null) ? null : Ui.Paragraph(key2, new string[] { StringTable.K(), StringTable.F() })
            }));
            ActionButton.IsEnabled = Model.SubmitOnEnter;
        }
    }

    /// <summary>
    /// Holds state shared by the import and export dialogs. SelectedSources is filled by
    /// ImportSourceRow checkboxes, and Navigate receives a page key, or null to clear navigation.
    /// </summary>
    private sealed class ImportContext
    {
        public OtherLaunchers.Places Places;
        public Action<string> Navigate;
        public Button ImportButton;
        public HashSet<ImportSource> SelectedSources;
        public InstanceTransfer Transfer;

        internal (List<ImportSource>, List<OtherLauncher>) LoadImportSources()
        {
            // Returns two lists together: instances found under a folder in AppData, and the other
            // launchers OtherLaunchers reports as importable.
            return (InstanceTransfer.FindOldLauncherInstances(Path.Combine(Places.AppData, StringTable.EL())), OtherLaunchers.Importable(Places));
        }

        internal void OpenImportPage()
        {
            Navigate.Invoke(StringTable.dG());
        }

        internal void UpdateImportButton()
        {
            // The button's caption is found as its first TextBlock among logical descendants. If
            // there is none, only the enabled state is updated.
            TextBlock label = ImportButton.GetLogicalDescendants().OfType<TextBlock>().FirstOrDefault();
            if (label != null)
            {
                // The caption includes the count and a suffix for singular or plural: a count of 1
                // appends O(), a count of 3 appends il(). An empty set uses the aqz() text.
                label.Text = SelectedSources.Count != 0
                    ? $"{StringTable.aqy()}{SelectedSources.Count}{StringTable.aqZ()}{(SelectedSources.Count == 1 ? StringTable.O() : StringTable.il())}"
                    : StringTable.aqz();
            }
            ImportButton.IsEnabled = SelectedSources.Count > 0;
        }

        internal void OpenExportPage()
        {
            Navigate.Invoke(StringTable.dH());
        }

        internal void OpenSettingsPage()
        {
            Navigate.Invoke(StringTable.aRA());
        }

        internal void ClearNavigation()
        {
            Navigate.Invoke(null);
        }

        internal void SetNavigate(Action<string> navigate)
        {
            Navigate = navigate;
        }
    }

    /// <summary>
    /// Links one checkbox to one import source. Toggling keeps the shared HashSet in step, so a
    /// repeated add or a remove of a missing item changes nothing.
    /// </summary>
    private sealed class ImportSourceRow
    {
        public ImportSource Source;
        public CheckBox SelectBox;
        public ImportContext Dialog;

        internal void OnToggled(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) IsChecked counts as unchecked, so the source is removed.
            if (SelectBox.IsChecked.GetValueOrDefault())
            {
                Dialog.SelectedSources.Add(Source);
            }
            else
            {
                Dialog.SelectedSources.Remove(Source);
            }
            // The button is refreshed after every toggle, so its count and enabled state match the
            // set.
            Dialog.UpdateImportButton();
        }
    }

    private sealed class FileImportContext
    {
        public string ZipPath;
        public ImportContext Dialog;

        internal Task<Instance> ImportZip()
        {
            // Called with a null third argument and CancellationToken.None, so this import cannot
            // be cancelled from here.
            return Dialog.Transfer.ImportZipAsync(ZipPath, null, CancellationToken.None);
        }
    }

    private sealed class ClientModImportContext
    {
        public InstanceTransfer Transfer;
        public ImportSource Source;
        public string SourcePath;
        public bool KeepCopy;

        internal Task<Instance> ImportSource()
        {
            // Called with a null fourth argument and CancellationToken.None, so it cannot be
            // cancelled. KeepCopy is passed through unchanged.
            return Transfer.ImportAsync(Source, SourcePath, KeepCopy, null, CancellationToken.None);
        }
    }

    private sealed class InstanceImportContext
    {
        public string LauncherPath;
        public string InstallRoot;

        /// <summary>
        /// Returns null when no listed instance matches. A game folder A/B matches a LauncherPath
        /// of A/B, or of A as its parent directory.
        /// </summary>
        internal OtherInstance DescribeLauncher()
        {
            // The chosen folder is matched against the installations the other launchers list.
            return OtherLaunchers.Find(OtherLaunchers.Here(App.State.Core.Paths.Root)).SelectMany(launcher => launcher.Instances)
                .FirstOrDefault(found => found.GameFolder is { } game && (Same(game, LauncherPath) || Same(Path.GetDirectoryName(game), LauncherPath)));
        }

        internal string ReadLoader()
        {
            // Reads the loader from a path under InstallRoot joined with Qi(), using
            // OtherLaunchers.LoaderOf.
            return OtherLaunchers.LoaderOf(Path.Combine(InstallRoot, StringTable.Qi()));
        }

        internal bool HasVersionFolder(string name)
        {
            return Directory.Exists(Path.Combine(InstallRoot, name));
        }
    }

    private sealed class ExportContext
    {
        public Instance Instance;
        public string Destination;
        public bool IncludeAll;

        internal Task ExportTask()
        {
            // Called with a null fourth argument and CancellationToken.None, so the export cannot
            // be cancelled from here. IncludeAll is passed as given.
            return InstanceTransfer.ExportAsync(Instance, Destination, IncludeAll, null, CancellationToken.None);
        }
    }

    private sealed partial class InstanceEditor
    {
        public Instance EditedInstance;
        public ComboBox VersionBox;
        public List<string> VersionIds;
        public string SelectedLoader;
        public TextBlock SummaryText;
        public TextBlock ModsSummaryText;
        public CheckBox AllPartsCheck;
        public Dictionary<MovePart, CheckBox> MovePartCheckBoxes;
        public Action<string> Navigate;
        public Button ContinueButton;
        public bool LoaderChangeAllowed;
        public bool ForceEnabled;
        public CheckBox ConfirmCheck;
        /// <summary>
        /// Maps each game version to a map from loader to build list. A version key exists as soon
        /// as loading for it has started.
        /// </summary>
        public Dictionary<string, Dictionary<string, List<LoaderBuild>>> BuildsByVersion;
        /// <summary>
        /// Despite its name, this maps each game version to a map from loader to load error text,
        /// as filled by EnsureVersionLoaded and read by RebuildLoaderChips.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> SavedBuildsByVersion;
        public WrapPanel LoaderChipPanel;
        /// <summary>
        /// Keyed by JoinPath(version, loader), so each pair of version and loader remembers its own
        /// chosen build.
        /// </summary>
        public Dictionary<string, string> SavedLoaderVersions;
        public bool ShowCompatWarnings;
        public ContentControl BuildHost;
        public TextBlock WarningText;
        public LauncherCore Core;
        public int PendingLoads;
        public bool Loading;
        public TextBlock StatusText2;
        public Dictionary<string, ModLookup> ModLookups;
        public List<string> GameVersions;
        public TextBlock HintText;
        public Action<string> ClearedCallback;
        public TextBlock ErrorText;
        public EventHandler<RoutedEventArgs> ToggleHandler;

        internal bool MatchesVersionFilter(GameVersionEntry entry)
        {
            // Keeps entries of the aA() type, plus the instance's current version whatever its
            // type.
            return entry.Type == StringTable.aA() || entry.Id == EditedInstance.GameVersion;
        }

        internal string DecorateVersion(string version)
        {
            if (version != EditedInstance.GameVersion)
            {
                return version;
            }
            // Only the instance's current version gets the suffix, so it stands out in the list.
            return version + StringTable.aRa();
        }

        internal bool IsNotCurrentVersion(string version)
        {
            return version != EditedInstance.GameVersion;
        }

        internal string SelectedVersion()
        {
            // Returns null when nothing is selected (-1) or the index falls outside VersionIds.
            if (VersionBox.SelectedIndex < 0 || VersionBox.SelectedIndex >= VersionIds.Count)
            {
                return null;
            }
            return VersionIds[VersionBox.SelectedIndex];
        }

        internal bool SupportsClient(string version, string loader)
        {
            // Supported only for the aeB loader on a version ClientMod supports, and only if the
            // instance has no Fabric or is already MidnightClient.
            return loader == StringTable.aeB() && ClientMod.Supports(version) && (!EditedInstance.HasFabric || EditedInstance.MidnightClient);
        }

        internal void RefreshTitle()
        {
            // Uses GameVersion when the loader is unchanged and VersionLabel otherwise, and
            // repeats that value twice in the summary.
            string version = SelectedLoader == EditedInstance.LoaderKind ? EditedInstance.GameVersion : EditedInstance.VersionLabel;
            SummaryText.Text = $"{StringTable.aRB()}{version}{StringTable.aRb()}{EditedInstance.Name}{StringTable.TH()}{version}{StringTable.qw()}";
        }

        internal void RefreshModSummary()
        {
            string text;
            if (!AllPartsCheck.IsChecked.GetValueOrDefault())
            {
                // A part whose checkbox is missing counts as moved. Both mods and mod settings
                // must be moved to drop the aRc() suffix.
                bool allMoved = (!MovePartCheckBoxes.TryGetValue(MovePart.Mods, out CheckBox mods) || mods.IsChecked.GetValueOrDefault())
                    && (!MovePartCheckBoxes.TryGetValue(MovePart.ModSettings, out CheckBox config) || config.IsChecked.GetValueOrDefault());
                text = StringTable.aRC() + (allMoved ? StringTable.O() : StringTable.aRc());
            }
            else
            {
                // When all parts are moved, the text is empty, so the line below hides the
                // summary.
                text = StringTable.O();
            }
            ModsSummaryText.Text = text;
            ModsSummaryText.IsVisible = ModsSummaryText.Text.Length > 0;
        }

        internal void OnModsToggled(object sender, RoutedEventArgs e)
        {
            RefreshModSummary();
        }

        internal void OnPartToggled(object sender, RoutedEventArgs e)
        {
            RefreshModSummary();
        }

        internal void ShowLocalStatus()
        {
            Navigate.Invoke(StringTable.ActionMove());
        }

        internal void UpdateContinueButton()
        {
            string version = SelectedVersion();
            // Continue needs a selected version that differs from the instance in version or
            // loader, plus LoaderChangeAllowed. It also needs ForceEnabled, or the confirm box to
            // be absent or unchecked.
            bool changed = version != null && (version != EditedInstance.GameVersion || SelectedLoader != EditedInstance.LoaderKind);
            ContinueButton.IsEnabled = changed && LoaderChangeAllowed && (ForceEnabled || ConfirmCheck == null || !ConfirmCheck.IsChecked.GetValueOrDefault());
        }

        internal void OnContinueChanged(object sender, RoutedEventArgs e)
        {
            UpdateContinueButton();
        }

        internal bool HasAllBuilds(string version)
        {
            BuildVersionFilter filter = new BuildVersionFilter();
            filter.State = this;
            filter.LoaderName = version;
            // TryGetValue writes the version's loader map straight into the filter, and every
            // known loader must then pass HasBuildsFor. A version that has not been loaded yet
            // returns false.
            return BuildsByVersion.TryGetValue(filter.LoaderName, out filter.BuildsByVersion) && ModLoaders.All.All(filter.HasBuildsFor);
        }

        internal void RebuildLoaderChips()
        {
            LoaderSelection selection = new LoaderSelection();
            selection.State = this;
            // Here LoaderName holds the selected game version, not a loader.
            selection.LoaderName = SelectedVersion();
            if (selection.LoaderName == null)
            {
                // With no version selected, this returns before touching any part of the panel.
                return;
            }
            LoaderChipPanel.Children.Clear();
            // These indexers expect EnsureVersionLoaded to have already created both entries for
            // the version.
            Dictionary<string, List<LoaderBuild>> builds = BuildsByVersion[selection.LoaderName];
            Dictionary<string, string> errors = SavedBuildsByVersion[selection.LoaderName];
            // Until HasAllBuilds passes, a spinner row stands in for the chips.
            if (!HasAllBuilds(selection.LoaderName))
            {
                Control spinner = Ui.Spinner(14.0);
                spinner.VerticalAlignment = VerticalAlignment.Center;
                TextBlock label = Ui.Text(StringTable.yI(), new string[] { StringTable.K(), StringTable.F() });
                label.VerticalAlignment = VerticalAlignment.Center;
                StackPanel row = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8.0,
                    Height = 28.0
                };
                row.Children.Add(spinner);
                row.Children.Add(label);
                LoaderChipPanel.Children.Add(row);
            }
            else
            {
                foreach (string loader in ModLoaders.All.Append<string>(null))
                {
                    LoaderChoiceEntry entry = new LoaderChoiceEntry();
                    entry.Context = selection;
                    List<LoaderBuild> loaderBuilds;
                    // A chip is left out only for a loader known to have an empty build list.
                    // Loaders still loading or failed still get chips, and the null chip is always
                    // added.
                    if (loader == null || !builds.TryGetValue(loader, out loaderBuilds) || loaderBuilds.Count != 0)
                    {
                        entry.VersionName = loader;
                        LoaderChipPanel.Children.Add(Ui.Chip(ModLoaders.Name(loader), loader == SelectedLoader, entry.Apply, null));
                    }
                }
            }
            Control buildRow = null;
            List<string> notes = new List<string>();
            // Choosing the instance's current version and loader blocks Continue and adds the
            // aRD() note.
            bool unchanged = selection.LoaderName == EditedInstance.GameVersion && SelectedLoader == EditedInstance.LoaderKind;
            LoaderChangeAllowed = !unchanged;
            if (unchanged)
            {
                notes.Add(StringTable.aRD());
            }
            else
            {
                LoaderBuildLabeler labeler = new LoaderBuildLabeler();
                labeler.Context = selection;
                if (SelectedLoader != null)
                {
                    labeler.LoaderId = SelectedLoader;
                    GameVersionPicker picker = new GameVersionPicker();
                    picker.LabelFormatter = labeler;
                    string version = picker.LabelFormatter.Context.LoaderName;
                    string loaderId = picker.LabelFormatter.LoaderId;
                    string name = ModLoaders.Name(loaderId);
                    if (builds.TryGetValue(loaderId, out picker.Builds) && picker.Builds.Count > 0)
                    {
                        // The preferred build is the client target's loader version, used only
                        // when SupportsClient holds.
                        picker.SelectedVersion = SupportsClient(version, loaderId) ? ClientMod.TargetFor(version)?.Loader : null;
                        // Uses the preferred build if the list contains it, otherwise the first
                        // Recommended build, otherwise the first build. Example: with no target
                        // and no Recommended build among [1.2, 1.1], the fallback is 1.2.
                        string fallback = picker.Builds.Any(picker.MatchesSelected)
                            ? picker.SelectedVersion
                            : (picker.Builds.FirstOrDefault(build => build.Recommended) ?? picker.Builds[0]).Version;
                        picker.GameVersion = JoinPath(version, loaderId);
                        // A build saved earlier for this pair wins over the fallback, and the
                        // result is stored back so it persists across rebuilds.
                        picker.InitialVersion = SavedLoaderVersions.GetValueOrDefault(picker.GameVersion) ?? fallback;
                        SavedLoaderVersions[picker.GameVersion] = picker.InitialVersion;
                        picker.BuildComboBox = new ComboBox
                        {
                            ItemsSource = picker.Builds.Select(labeler.FormatBuildLabel).ToList(),
                            SelectedIndex = picker.Builds.FindIndex(picker.MatchesInitial),
                            MaxDropDownHeight = 260.0,
                            Width = 180.0
                        };
                        picker.BuildComboBox.SelectionChanged += picker.OnBuildSelectionChanged;
                        buildRow = Ui.SettingRow(name + StringTable.aqv(), StringTable.aqW() + ModLoaders.Short(loaderId, version, fallback), picker.BuildComboBox);
                    }
                    else if (builds.ContainsKey(loaderId))
                    {
                        notes.Add(name + StringTable.aqV() + version + StringTable.aRd());
                        LoaderChangeAllowed = false;
                    }
                    else
                    {
                        string error;
                        if (errors.TryGetValue(loaderId, out error))
                        {
                            notes.Add(error);
                            // After a load error, the change is still allowed in the
                            // client-supported case.
                            LoaderChangeAllowed = SupportsClient(version, loaderId);
                        }
                        else
                        {
                            // No builds and no error yet means the load is still running, so a
                            // spinner is shown and the change is blocked.
                            buildRow = Ui.SettingRow(name + StringTable.aqv(), StringTable.yI(), Ui.Spinner(16.0));
                            LoaderChangeAllowed = false;
                        }
                    }
                }
            }
            // At most one of these three notes is added, checked in this order. The Boost note
            // below is added independently.
            if (ShowCompatWarnings && SelectedLoader != StringTable.aeB())
            {
                notes.Add(StringTable.aRE());
            }
            else if (ShowCompatWarnings && !ClientMod.Supports(selection.LoaderName))
            {
                notes.Add($"{StringTable.aRe()}{ClientMod.SupportedRange}{StringTable.aRF()}{selection.LoaderName}{StringTable.aRf()}");
            }
            else if (!EditedInstance.HasFabric && SupportsClient(selection.LoaderName, SelectedLoader))
            {
                notes.Add(StringTable.aRG() + selection.LoaderName + StringTable.fj());
            }
            if (EditedInstance.Boost && EditedInstance.HasFabric && SelectedLoader != StringTable.aeB())
            {
                notes.Add(StringTable.aRg());
            }
            BuildHost.Content = buildRow;
            BuildHost.IsVisible = buildRow != null;
            // All notes are joined into one text with S(), and the text is hidden when there are
            // none.
            WarningText.Text = string.Join(StringTable.S(), notes);
            WarningText.IsVisible = notes.Count > 0;
            RefreshTitle();
            // This runs last so the button reads the LoaderChangeAllowed value just set above.
            UpdateContinueButton();
        }

        internal void EnsureVersionLoaded(string version)
        {
            LoaderLoadContext load = new LoaderLoadContext();
            load.State = this;
            load.GameVersion = version;
            // Calling again for a version that has already started loading does nothing, so loads
            // are not repeated.
            if (BuildsByVersion.ContainsKey(load.GameVersion))
            {
                return;
            }
            // Empty maps are stored before any task starts. The key's presence then means loading
            // has begun, and RebuildLoaderChips can index both maps.
            load.LoadedBuilds = BuildsByVersion[load.GameVersion] = new Dictionary<string, List<LoaderBuild>>();
            load.LoadErrors = SavedBuildsByVersion[load.GameVersion] = new Dictionary<string, string>();
            foreach (string loader in ModLoaders.All)
            {
                LoaderBuildLoader builder = new LoaderBuildLoader();
                builder.Context = load;
                builder.LoaderName = loader;
                // Starts one background task per loader without awaiting it, so this method
                // returns before any builds arrive.
                Task.Run(builder.LoadBuildsAsync);
            }
        }

        internal string BuildModStatus(ModLookup lookup, string version, string loader)
        {
            bool otherLoader = loader != EditedInstance.LoaderKind;
            // Example: 3 Found, 1 NotYet and 1 Unknown give a total of 5. The first line then
            // reads 3 of 5 with the plural word, because the total is not 1.
            int total = lookup.Found.Count + lookup.NotYet.Count + lookup.Unknown.Count;
            List<string> lines = new List<string>();
            lines.Add($"{lookup.Found.Count}{StringTable.hg()}{total}{StringTable.S()}{(total == 1 ? StringTable.aRh() : StringTable.aRH())}{StringTable.aRI()}"
                + (otherLoader ? ModLoaders.Name(loader) + StringTable.aRi() + version : StringTable.Rl() + version));
            if (lookup.NotYet.Count > 0)
            {
                // The wording names the target loader when it differs from the instance's own
                // loader.
                lines.Add((otherLoader ? StringTable.aov() + ModLoaders.Name(loader) + StringTable.aRj() : StringTable.aRJ()) + DescribeEntries(lookup.NotYet));
            }
            if (lookup.Unknown.Count > 0)
            {
                lines.Add(StringTable.aRK() + DescribeEntries(lookup.Unknown));
            }
            // The lines are joined with CT(). Lines for empty NotYet or Unknown lists are left
            // out.
            return string.Join(StringTable.CT(), lines);
        }
    }
}
