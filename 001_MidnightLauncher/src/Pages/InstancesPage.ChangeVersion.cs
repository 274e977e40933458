/*
 * Runs the whole flow for moving an instance to another game version or loader. It refuses while
 * the instance is running, loads the version manifest, and builds a sheet with a version picker,
 * loader chips and one checkbox per movable part. All dialog state lives on one InstanceEditor,
 * whose fields are filled before its handlers are wired and Refresh is called. After the Move
 * action, it resolves a loader build and shows a progress overlay while VersionMove.MoveAsync
 * runs. Finally it updates the selected instance, toasts a summary and opens the moved instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Midnight.Launcher;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Midnight;
using Midnight.Launcher.Minecraft;
using MidnightLauncher.Ui;
using Resources;

namespace MidnightLauncher.Pages;

using Ui = MidnightLauncher.Ui.Ui;

public sealed partial class InstancesPage : Page, IArgumentPage {
    /// <summary>Moves an instance to another game version or loader; false when cancelled or when the move failed.</summary>
    internal static async Task<bool> ChangeVersionAsync(Instance instance)
    {
        var editor = new InstanceEditor();
        editor.EditedInstance = instance;
        editor.Core = App.State.Core;
        // The running check comes before any network call, so a running instance costs no manifest
        // fetch.
        if (editor.Core.IsRunning(editor.EditedInstance)) {
            Overlay.Current.Message(StringTable.InstanceMove(), StringTable.InstanceRunning() + editor.EditedInstance.Name + StringTable.StopItFirst());
            return false;
        }

        IReadOnlyList<GameVersionEntry> manifest;
        // Only LauncherException becomes a message here; any other exception propagates to the
        // caller.
        try { manifest = await editor.Core.Versions.GetManifestAsync(CancellationToken.None, false); }
        catch (LauncherException ex) { Overlay.Current.Message(StringTable.InstanceMove(), ex.Message); return false; }
        // GameVersions keeps every manifest id, while VersionIds keeps only the entries that pass
        // the editor's filter, and only VersionIds feeds the combo box.
        editor.GameVersions = manifest.Select(e => e.Id).ToList();
        editor.VersionIds = manifest.Where(editor.MatchesVersionFilter).Select(e => e.Id).ToList();

        // FindIndex returns -1 when every listed version counts as current, and Math.Max turns
        // that into 0. For ids [1.21, 1.20] with current 1.21, index 1 is preselected; for [1.21]
        // alone, index 0 is.
        editor.VersionBox = new ComboBox { ItemsSource = editor.VersionIds.Select(editor.DecorateVersion).ToList(), SelectedIndex = Math.Max(0, editor.VersionIds.FindIndex(editor.IsNotCurrentVersion)), Width = 180, MaxDropDownHeight = 260 };
        editor.SelectedLoader = editor.EditedInstance.LoaderKind;
        // These caches start empty for each dialog; lookups further down key them with
        // JoinPath(gameVersion, loader).
        editor.BuildsByVersion = new Dictionary<string, Dictionary<string, List<LoaderBuild>>>();
        editor.SavedBuildsByVersion = new Dictionary<string, Dictionary<string, string>>();
        editor.SavedLoaderVersions = new Dictionary<string, string>();
        editor.ModLookups = new Dictionary<string, ModLookup>();
        // Compatibility warnings apply only to instances that have both the Midnight client and
        // Fabric.
        editor.ShowCompatWarnings = editor.EditedInstance.MidnightClient && editor.EditedInstance.HasFabric;

        List<MoveItem> parts = VersionMove.Parts(editor.EditedInstance);
        editor.MovePartCheckBoxes = new Dictionary<MovePart, CheckBox>();
        editor.StatusText2 = Ui.Paragraph(StringTable.Blank(), StringTable.ClassFaint(), StringTable.ClassSmall());
        StackPanel rows = Ui.Col(8);
        foreach (MoveItem part in parts) {
            var box = new CheckBox { Content = part.Label, IsChecked = true };
            editor.MovePartCheckBoxes[part.Part] = box;
            // Counted parts show a singular or plural count, and every other part shows its byte
            // size.
            string note2 = part.Part switch {
                MovePart.Mods => Ui.Plural(part.Count, StringTable.CountMod(), StringTable.CountMods()),
                MovePart.Worlds => Ui.Plural(part.Count, StringTable.CountWorld(), StringTable.CountWorlds()),
                MovePart.ResourcePacks => Ui.Plural(part.Count, StringTable.CountPack(), StringTable.CountPacks()),
                MovePart.Screenshots => Ui.Plural(part.Count, StringTable.CountScreenshot(), StringTable.CountScreenshots()),
                MovePart.Replays => Ui.Plural(part.Count, StringTable.CountBackup(), StringTable.CountBackups()),
                MovePart.MidnightSettings => Ui.Plural(part.Count, StringTable.CountSetting(), StringTable.CountSettings()),
                _ => Ui.Size(part.Bytes)
            };
            TextBlock count = Ui.Text(note2, StringTable.ClassFaint(), StringTable.ClassSmall());
            count.VerticalAlignment = VerticalAlignment.Center;
            Grid inner = Ui.Cols(StringTable.PartRowColumns(), box, count);
            inner.ColumnSpacing = 12;
            // Only the Mods row gets StatusText2, indented 28 under its checkbox.
            rows.Children.Add(part.Part != MovePart.Mods ? inner : Ui.Col(2, inner, Ui.Margin(editor.StatusText2, 28, 0, 0, 0)));
        }
        // With no parts, a placeholder line keeps the library section from being blank.
        if (parts.Count == 0) rows.Children.Add(Ui.Paragraph(StringTable.NothingToMove(), StringTable.ClassFaint(), StringTable.ClassSmall()));
        // ConfirmCheck is the Mods checkbox, or null when the instance has no Mods part, hence the
        // null check before wiring it.
        editor.ConfirmCheck = editor.MovePartCheckBoxes.GetValueOrDefault(MovePart.Mods);
        editor.SummaryText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // SummaryText is the label of this checkbox, and its checked state is later passed to
        // MoveAsync.
        editor.AllPartsCheck = new CheckBox { Content = editor.SummaryText, IsChecked = true };
        editor.ModsSummaryText = Ui.Paragraph(StringTable.Blank(), StringTable.ClassFaint(), StringTable.ClassSmall());

        // Handlers are attached before RefreshModSummary, so the first summary is computed with
        // every box already wired.
        editor.AllPartsCheck.IsCheckedChanged += editor.OnModsToggled;
        foreach (CheckBox box in editor.MovePartCheckBoxes.Values) box.IsCheckedChanged += editor.OnPartToggled;
        editor.RefreshModSummary();

        editor.HintText = Ui.Paragraph(StringTable.Blank(), StringTable.ClassHint(), StringTable.ClassSmall());
        editor.Navigate = _ => { };
        editor.ContinueButton = Ui.Btn(StringTable.InstanceMove(), StringTable.MoveIcon(), editor.ShowLocalStatus, StringTable.ClassAccent());
        editor.LoaderChipPanel = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
        editor.BuildHost = new ContentControl();
        editor.WarningText = Ui.Paragraph(StringTable.Blank(), StringTable.ClassMuted(), StringTable.ClassSmall());
        editor.LoaderChangeAllowed = false;
        editor.ForceEnabled = true;
        editor.Loading = false;
        editor.PendingLoads = 0;

        if (editor.ConfirmCheck is not null) editor.ConfirmCheck.IsCheckedChanged += editor.OnContinueChanged;
        editor.VersionBox.SelectionChanged += editor.HandleSelectionChanged;

        // Refresh runs only after every field and handler above is set, because it reads them to
        // fill the loader chips and build area.
        editor.Refresh();
        StackPanel facts = Ui.Row(8, Ui.Btn(StringTable.Cancel(), null, editor.RaiseSelected), editor.ContinueButton);
        facts.HorizontalAlignment = HorizontalAlignment.Right;
        TextBlock header = Ui.Text(StringTable.InstanceMove(), StringTable.ClassTitle());
        header.VerticalAlignment = VerticalAlignment.Center;
        var metadata = new Grid { MinHeight = 30 };
        metadata.Children.Add(header);
        StackPanel heading = Ui.Col(3, metadata, Ui.Paragraph(editor.EditedInstance.Name + StringTable.MoveSubtitleSeparator() + editor.EditedInstance.VersionLabel + StringTable.MoveSubtitleEnd(), StringTable.ClassMuted()));

        StackPanel options = Ui.Col(14, Ui.SettingRow(StringTable.GameVersionLabel(), null, editor.VersionBox),
            Ui.Col(6, Ui.Text(StringTable.LoaderLabel(), StringTable.ClassMuted(), StringTable.ClassSmall()), editor.LoaderChipPanel), editor.BuildHost, editor.WarningText, Ui.Col(8, Ui.Text(StringTable.MoveLibraryLabel(), StringTable.ClassLabel(), StringTable.ClassFaint()), rows), editor.HintText, Ui.Col(4, editor.AllPartsCheck, editor.ModsSummaryText));
        // Any result other than the Move action, including null, is treated as a cancel.
        string? choice = await Overlay.Current.Sheet(heading, options, facts, 560, editor.SetSelectedCallback);
        if (choice != StringTable.ActionMove()) return false;

        string? gameVersion = editor.SelectedVersion();
        if (gameVersion is null) return false;
        // IsChecked == true skips both unchecked and indeterminate boxes.
        HashSet<MovePart> movePicks = editor.MovePartCheckBoxes.Where(p => p.Value.IsChecked == true).Select(p => p.Key).ToHashSet();
        string? wanted = editor.SelectedLoader;
        // A null loader means the target is vanilla.
        bool loaderChanged = wanted != editor.EditedInstance.LoaderKind;
        string? loaderVersion = null;

        if (wanted is not null) {
            // The loader build comes first from a build saved for this version and loader pair.
            // Next comes the client mod's target loader when the client supports that pair, and
            // last the server's recommended build.
            loaderVersion = editor.SavedLoaderVersions.GetValueOrDefault(JoinPath(gameVersion, wanted))
                ?? (editor.SupportsClient(gameVersion, wanted) ? ClientMod.TargetFor(gameVersion)?.Loader : null);
            if (loaderVersion is null) {
                // A LauncherException is swallowed so the null check below reports the missing
                // build instead.
                try { loaderVersion = (await editor.Core.Versions.GetLoaderBuildsAsync(wanted, gameVersion, CancellationToken.None)).FirstOrDefault(v => v.Recommended)?.Version; }
                catch (LauncherException) { }
            }
            if (loaderVersion is null) {
                Overlay.Current.Message(StringTable.InstanceMove(), ModLoaders.Name(wanted) + StringTable.LoaderVersionNotFound() + gameVersion + StringTable.LoaderNotOffered());
                return false;
            }
        }

        // This is computed even for vanilla targets and passed to MoveAsync as is.
        bool modsSupported = editor.SupportsClient(gameVersion, wanted);
        // A mod lookup is used only when a loader is chosen and Mods is ticked; otherwise
        // MoveAsync gets null.
        ModLookup? lookup = wanted is not null && movePicks.Contains(MovePart.Mods) ? editor.ModLookups.GetValueOrDefault(JoinPath(gameVersion, wanted)) : null;
        string from = editor.EditedInstance.Name;
        // The name and the selection state are captured before the move, because the moved
        // instance can carry a different id.
        bool wasSelected = editor.Core.Settings.SelectedInstance == editor.EditedInstance.Id;
        // For example, moving a Fabric instance to vanilla 1.20.1 yields VanillaGamePrefix plus
        // "1.20.1". A move with the loader unchanged yields just GamePrefix plus the version.
        string gameLabel = !loaderChanged ? StringTable.GamePrefix() + gameVersion : wanted is null ? StringTable.VanillaGamePrefix() + gameVersion : StringTable.GamePrefix() + gameVersion + StringTable.WithLoader() + ModLoaders.Name(wanted);

        ProgressBar indicator = new() { IsIndeterminate = true, HorizontalAlignment = HorizontalAlignment.Stretch };
        editor.ErrorText = Ui.Text(StringTable.CopyingFiles(), StringTable.ClassMuted(), StringTable.ClassSmall());
        // A no-op is assigned before ShowCore, so ClearedCallback is never null when it is invoked
        // below.
        editor.ClearedCallback = _ => { };
        Overlay.Current.ShowCore(StringTable.MovingPrefix() + from + StringTable.MovingTo() + gameLabel, Ui.Col(10, indicator, editor.ErrorText), editor.SetClearedCallback, []);

        MoveResult result;
        try {
            // Progress strings from the move are routed to editor.ShowError, which feeds the
            // overlay text.
            result = await VersionMove.MoveAsync(editor.Core.Instances, editor.EditedInstance, gameVersion, wanted, loaderVersion, modsSupported, movePicks, lookup, editor.AllPartsCheck.IsChecked.GetValueOrDefault(), new Progress<string>(editor.ShowError), CancellationToken.None);
        }
        catch (Exception ex) when (ex is LauncherException or IOException or UnauthorizedAccessException) {
            // The progress overlay is closed with a null result before the failure message
            // appears.
            editor.ClearedCallback(null);
            Overlay.Current.Message(StringTable.InstanceMove(), StringTable.MoveFailed() + ex.Message);
            return false;
        }
        editor.ClearedCallback(StringTable.Done());

        // The moved instance becomes selected if the old one was selected, or if the move left no
        // old instance behind.
        if (wasSelected || result.Old is null) {
            editor.Core.Settings.SelectedInstance = result.Moved.Id;
            editor.Core.SaveSettings();
        }

        string summary = from + StringTable.MovedTo() + gameLabel + StringTable.SentenceEnd();
        // The summary grows piece by piece: the base sentence, then the count of carried-over
        // mods, then the left-behind mods, then a note on kept files.
        if (result.ModsIn.Count > 0)
            summary = summary + StringTable.Space() + Ui.Plural(result.ModsIn.Count, StringTable.ModCopied(), StringTable.ModsCopied()) + StringTable.CarriedOver();
        // Left-behind mods are attributed to the game version when the loader is unchanged, and to
        // the new loader otherwise.
        if (result.ModsLeft.Count > 0)
            summary += !loaderChanged
                ? $"{StringTable.ModsLeftPrefix()}{gameVersion}{StringTable.ModsLeftNoVersion()}{DescribeEntries(result.ModsLeft)}{StringTable.ClosingParen()}"
                : $"{StringTable.ModsLeftPrefix()}{ModLoaders.Name(wanted)}{StringTable.ModsLeftNoLoader()}{DescribeEntries(result.ModsLeft)}{StringTable.ClosingParen()}";
        if (result.KeptTo is not null) summary += StringTable.OldFilesKept();

        App.State.Toast(summary, StringTable.ToastSuccess(), null);
        // After a successful move, the view navigates to the moved instance rather than staying on
        // the list.
        MainWindow.Instance.Navigate(Nav.InstanceView, result.Moved);
        return true;
    }
}
