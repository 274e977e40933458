/*
 * Drives the instance editor's game-version move and folder import. Picking a version refreshes
 * the move hint, asks for the loader builds of that version and starts a cached mod look-up. Each
 * loader's builds are fetched by a small request object whose result or error is posted back
 * through `AppState.Post` into shared dictionaries, after which the loader chips are rebuilt. The
 * continue button stays disabled while a look-up is pending, and only the newest look-up may
 * change the status or re-enable it. Importing describes the chosen folder, checks it, shows a
 * settings popup, confirms the loader exists for the chosen version and then imports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Midnight.Launcher;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Midnight;
using Midnight.Launcher.Minecraft;
using MidnightLauncher.Ui;
using Resources;

namespace MidnightLauncher.Pages;

public sealed partial class InstancesPage : Page, IArgumentPage
{
    /// <summary>Game-version move controls: the hint for the picked version and the mod look-up behind it.</summary>
    private sealed partial class InstanceEditor
    {
        /// <summary>The terms of a swap for the picked version, then the loaders and mods behind it.</summary>
        internal void Refresh()
        {
            var target = SelectedVersion();
            if (target == null) return;

            // Order comes from positions in `GameVersions`; with the target at index 3 and the
            // current version at 1, `later` is true and the later-move wording is used.
            var later = GameVersions.IndexOf(target) > GameVersions.IndexOf(EditedInstance.GameVersion);
            // A hint is built only when the version actually changes and the editor offers a mods
            // move part.
            HintText.Text = target != EditedInstance.GameVersion && MovePartCheckBoxes.ContainsKey(MovePart.Mods)
                ? later
                    ? $"{StringTable.LaterMoveStart()}{target}{StringTable.LaterMoveMiddle()}{EditedInstance.GameVersion}{StringTable.LaterMoveEnd()}"
                    : $"{StringTable.EarlierMoveStart()}{target}{StringTable.EarlierMoveMiddle()}{EditedInstance.GameVersion}{StringTable.EarlierMoveEnd()}"
                : StringTable.Blank();
            HintText.IsVisible = HintText.Text.Length > 0;

            // The version's data is ensured before the chips are rebuilt, and the mod look-up runs
            // last, after the chips reflect the picked version.
            EnsureVersionLoaded(target);
            RebuildLoaderChips();
            LoadAsync();
        }

        internal void HandleSelectionChanged(object sender, SelectionChangedEventArgs e) => Refresh();

        internal void RaiseSelected() => Navigate(null);

        internal void SetSelectedCallback(Action<string> callback) => Navigate = callback;

        internal void SetClearedCallback(Action<string> callback) => ClearedCallback = callback;

        internal void ShowError(string message) => ErrorText.Text = message;

        /// <summary>Looks up the mods for the picked version and loader off the UI thread; answers are cached
        /// per version and loader, and only the latest request updates the status.</summary>
        internal async void LoadAsync()
        {
            // The request object carries the version, loader and editor into the background call
            // and into the status text.
            var request = new ModLookupRequest { State = this };
            if (ConfirmCheck == null) return;

            request.GameVersion = SelectedVersion();
            if (request.GameVersion == null) return;

            // Every call that gets past the version check takes a new id; the later `requestId !=
            // PendingLoads` checks let only the newest call write the status or re-enable
            // continuing.
            var requestId = ++PendingLoads;

            if (SelectedLoader != null)
            {
                request.LoaderName = SelectedLoader;
            }
            else
            {
                // With no loader picked, a ticked confirm box is unticked and `Loading` remembers
                // it, so it can be ticked again once a loader is chosen.
                if (ConfirmCheck.IsChecked.GetValueOrDefault())
                {
                    ConfirmCheck.IsChecked = false;
                    Loading = true;
                }
                ConfirmCheck.IsEnabled = false;
                StatusText2.Text = StringTable.GetString4677();
                // Continuing is allowed here even though no look-up ran.
                ForceEnabled = true;
                UpdateContinueButton();
                return;
            }

            ConfirmCheck.IsEnabled = true;
            if (Loading)
            {
                Loading = false;
                ConfirmCheck.IsChecked = true;
            }

            // Results are cached under the version and loader joined by `JoinPath`, so going back
            // to an earlier pair shows its status at once without a new look-up.
            if (ModLookups.TryGetValue(JoinPath(request.GameVersion, request.LoaderName), out var cached))
            {
                StatusText2.Text = BuildModStatus(cached, request.GameVersion, request.LoaderName);
                ForceEnabled = true;
                UpdateContinueButton();
                return;
            }

            // Continuing is blocked until this look-up finishes or is superseded.
            ForceEnabled = false;
            UpdateContinueButton();
            // The wording names the loader only when it differs from the instance's current
            // loader.
            StatusText2.Text = request.LoaderName == EditedInstance.LoaderKind
                ? StringTable.GetString4678() + request.GameVersion + StringTable.LookupStatusEnd()
                : $"{StringTable.GetString4679()}{ModLoaders.Name(request.LoaderName)}{StringTable.LookupStatusMiddle()}{request.GameVersion}{StringTable.LookupStatusEnd()}";

            try
            {
                try
                {
                    // The look-up runs on the thread pool, and the await resumes on the captured
                    // context before the UI is touched.
                    var lookup = await Task.Run(request.LookUpMods);
                    // The result is cached even when a newer request has taken over, so the work
                    // is not lost.
                    ModLookups[JoinPath(request.GameVersion, request.LoaderName)] = lookup;
                    if (requestId != PendingLoads) return;

                    StatusText2.Text = BuildModStatus(lookup, request.GameVersion, request.LoaderName);
                }
                catch (LauncherException)
                {
                    // Only `LauncherException` is handled here; a stale failure changes nothing,
                    // and the newest one shows an error and unticks the confirm box.
                    if (requestId != PendingLoads) return;

                    StatusText2.Text = StringTable.GetString4680();
                    ConfirmCheck.IsChecked = false;
                }
            }
            finally
            {
                // Whatever the outcome, only the newest request re-enables continuing, so an older
                // request finishing late cannot enable it during a newer pending look-up.
                if (requestId == PendingLoads)
                {
                    ForceEnabled = true;
                    UpdateContinueButton();
                }
            }
        }
    }

    private sealed class BuildVersionFilter
    {
        public Dictionary<string, List<LoaderBuild>> BuildsByVersion;
        public string LoaderName;
        public InstanceEditor State;

        /// <summary>
        /// A version counts as having builds if they were loaded this session or saved earlier for
        /// this loader.
        /// </summary>
        internal bool HasBuildsFor(string version) =>
            BuildsByVersion.ContainsKey(version) || State.SavedBuildsByVersion[LoaderName].ContainsKey(version);
    }

    private sealed class LoaderSelection
    {
        public string LoaderName;
        public InstanceEditor State;
    }

    private sealed class LoaderChoiceEntry
    {
        public string VersionName;
        public LoaderSelection Context;

        internal void Apply()
        {
            // Picking the loader that is already selected does nothing, which avoids a redundant
            // rebuild and look-up.
            if (Context.State.SelectedLoader == VersionName) return;

            Context.State.SelectedLoader = VersionName;
            Context.State.RebuildLoaderChips();
            Context.State.LoadAsync();
        }
    }

    private sealed class LoaderBuildLabeler
    {
        public string LoaderId;
        public LoaderSelection Context;

        internal string FormatBuildLabel(LoaderBuild build) => ModLoaders.Short(LoaderId, Context.LoaderName, build.Version);
    }

    private sealed class GameVersionPicker
    {
        public List<LoaderBuild> Builds;
        public string SelectedVersion;
        public string InitialVersion;
        public ComboBox BuildComboBox;
        public string GameVersion;
        public LoaderBuildLabeler LabelFormatter;

        internal bool MatchesSelected(LoaderBuild build) => build.Version == SelectedVersion;

        internal bool MatchesInitial(LoaderBuild build) => build.Version == InitialVersion;

        internal void OnBuildSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The bounds check skips a cleared selection (index -1) and any index past `Builds`; a
            // valid pick records that build's version as the saved choice for `GameVersion`.
            if (BuildComboBox.SelectedIndex >= 0 && BuildComboBox.SelectedIndex < Builds.Count)
                LabelFormatter.Context.State.SavedLoaderVersions[GameVersion] = Builds[BuildComboBox.SelectedIndex].Version;
        }
    }

    private sealed class LoaderLoadContext
    {
        public string GameVersion;
        public Dictionary<string, List<LoaderBuild>> LoadedBuilds;
        public Dictionary<string, string> LoadErrors;
        public InstanceEditor State;
    }

    private sealed class LoaderBuildLoader
    {
        public string LoaderName;
        public LoaderLoadContext Context;

        /// <summary>The loader versions behind a loader for the game version; the answer or the error is
        /// handed back on the UI thread.</summary>
        internal async Task LoadBuildsAsync()
        {
            // The handler starts with both `Builds` and `ErrorMessage` null, and exactly one of
            // them is filled before it is posted.
            var completion = new LoadCompletionHandler { Request = this, Builds = null, ErrorMessage = null };

            try
            {
                var builds = await Context.State.Core.Versions.GetLoaderBuildsAsync(LoaderName, Context.GameVersion, CancellationToken.None);
                completion.Builds = builds.ToList();
            }
            catch (Exception exception)
            {
                // A `LauncherException` keeps its own message; any other failure gets generic text
                // naming the loader.
                completion.ErrorMessage = exception is LauncherException
                    ? exception.Message
                    : StringTable.LoaderBuildsErrorStart() + ModLoaders.Name(LoaderName) + StringTable.GetString4676();
            }

            AppState.Post(completion.Apply);
        }
    }

    private sealed class LoadCompletionHandler
    {
        public List<LoaderBuild>? Builds;
        public string? ErrorMessage;
        public LoaderBuildLoader Request;

        internal void Apply()
        {
            // A success stores the builds and a failure stores the error, both keyed by loader
            // name.
            if (Builds != null)
                Request.Context.LoadedBuilds[Request.LoaderName] = Builds;
            else
                Request.Context.LoadErrors[Request.LoaderName] = ErrorMessage;

            // The chips are rebuilt only if the user is still on the version these builds were
            // fetched for; otherwise the data is just stored.
            if (Request.Context.State.SelectedVersion() == Request.Context.GameVersion)
                Request.Context.State.RebuildLoaderChips();
        }
    }

    private sealed class ModLookupRequest
    {
        public string GameVersion;
        public string LoaderName;
        public InstanceEditor State;

        internal Task<ModLookup> LookUpMods() =>
            VersionMove.LookUpModsAsync(State.EditedInstance, GameVersion, LoaderName, CancellationToken.None);
    }

    /// <summary>Bringing a game in from another launcher's folder: a popup of its settings first, the import after.</summary>
    private static async Task ImportFromFileAsync(InstanceTransfer transfer, string folder)
    {
        // The folder is first read as another launcher's layout off the UI thread; if it is
        // recognised, its game folder becomes the install root.
        var context = new InstanceImportContext { LauncherPath = folder };
        var other = await Task.Run(context.DescribeLauncher);
        context.InstallRoot = other?.GameFolder ?? context.LauncherPath;

        // With no recognised launcher, the loader is read from the folder itself.
        var origin = other != null ? other.Loader : await Task.Run(context.ReadLoader);

        // The folder is rejected unless it has at least one known content folder or the options
        // file.
        if (!InstanceTransfer.ContentFolders.Any(context.HasVersionFolder) &&
            !File.Exists(Path.Combine(context.InstallRoot, StringTable.OptionsFileName())))
        {
            Overlay.Current.Message(StringTable.ImportErrorTitle(), StringTable.NotAGameFolder());
            return;
        }

        // Importing the launcher's own root is skipped silently; both paths are made full, the
        // trailing separator is trimmed and they are compared without regard to case.
        if (string.Equals(
                Path.GetFullPath(context.InstallRoot).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(App.State.Core.Paths.Root).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
            return;

        IReadOnlyList<GameVersionEntry> manifest;
        try
        {
            manifest = await App.State.Core.Versions.GetManifestAsync(CancellationToken.None, false);
        }
        catch (LauncherException exception)
        {
            Overlay.Current.Message(StringTable.ImportErrorTitle(), exception.Message);
            return;
        }

        // Only manifest entries of one type are offered as game versions.
        var versions = manifest.Where(entry => entry.Type == StringTable.aA()).Select(entry => entry.Id).ToList();

        var name = new TextBox { Text = other?.Name ?? Path.GetFileName(context.LauncherPath.TrimEnd(Path.DirectorySeparatorChar)), MaxLength = 40 };

        // The detected version is used only if the manifest lists it; if the default is missing as
        // well, `IndexOf` gives -1 and `Math.Max` picks the first entry.
        var gameVersion = other != null && versions.Contains(other.GameVersion) ? other.GameVersion : StringTable.DefaultGameVersion();
        var version = new ComboBox { ItemsSource = versions, SelectedIndex = Math.Max(0, versions.IndexOf(gameVersion)), Width = 200, MaxDropDownHeight = 260 };
        // A trailing null stands for "no loader", and it is the default when the detected loader
        // is unknown or not in the list.
        var loaders = ModLoaders.All.Cast<string>().Append(null).ToList();
        var selected = origin != null && loaders.Contains(origin) ? loaders.IndexOf(origin) : loaders.Count - 1;
        var loader = new ComboBox { ItemsSource = loaders.Select(ModLoaders.Name).ToList(), SelectedIndex = selected, Width = 200 };
        var detail = other is null
            ? origin != null
                ? StringTable.LoaderNoteStart() + ModLoaders.Name(origin) + StringTable.NoteEnd()
                : StringTable.NoLoaderNote()
            : other.Loader != StringTable.VanillaLoaderName()
                ? $"{StringTable.LauncherNoteStart()}{other.Launcher}{StringTable.LauncherNoteMiddle()}{DescribeImportSource(other.ToImport())}{StringTable.NoteEnd()}"
                : StringTable.LauncherNoteStart() + other.Launcher + StringTable.VanillaLauncherNoteEnd();

        var form = Ui.Ui.Col(12,
        [
            Ui.Ui.Col(6, [Ui.Ui.Text(StringTable.NameLabel(), [StringTable.TextClass(), StringTable.MediumClass()]), name]),
            Ui.Ui.SettingRow(StringTable.GameVersionLabel(), StringTable.GameVersionHint(), version),
            Ui.Ui.SettingRow(StringTable.LoaderLabel(), detail, loader)
        ]);

        form.Tag = 460d;

        string? choice = await Overlay.Current.Show(StringTable.ImportTitle(), form,
            [
                (StringTable.CancelText(), StringTable.CancelId(), StringTable.Blank()),
                (StringTable.ImportText(), StringTable.ImportId(), StringTable.PrimaryButtonClass())
            ]);
        // Any button other than import, or closing the popup, abandons the import.
        if (choice != StringTable.ImportId()) return;

        if (version.SelectedItem is not string chosen) return;
        // `Math.Max` maps a cleared selection (-1) to the first loader.
        var choices = loaders[Math.Max(0, loader.SelectedIndex)];

        // The detected loader version is kept only when both the loader and the game version are
        // unchanged, so a mismatched build is never requested.
        var match = other?.Loader == choices && other?.GameVersion == chosen ? other?.LoaderVersion : null;

        // No loader needs no check, and the Midnight loader on a version `ClientMod` supports
        // skips the lookup; every other case asks `MatchLoaderAsync`, and a null answer means no
        // build exists.
        var unavailable = choices != null && (choices != StringTable.MidnightLoaderId() || !ClientMod.Supports(chosen));
        if (unavailable)
            unavailable = await App.State.Core.Versions.MatchLoaderAsync(choices, chosen, match, CancellationToken.None) == null;

        if (unavailable)
        {
            Overlay.Current.Message(StringTable.ImportTitle(), ModLoaders.Name(choices) + StringTable.LoaderUnavailableMiddle() + chosen + StringTable.NoteEnd());
            return;
        }

        // A blank name falls back to the default name, and "no loader" is stored as the vanilla
        // loader name.
        var source = new ImportSource(
            string.IsNullOrWhiteSpace(name.Text) ? StringTable.DefaultImportName() : name.Text.Trim(),
            context.InstallRoot, chosen, choices ?? StringTable.VanillaLoaderName(), match,
            StringTable.ImportedFromFolder());

        await ImportInstanceAsync(transfer, source);
    }
}
