/*
 * Drives the instance lifecycle from the instances page: creating, deleting, duplicating and
 * exporting instances, and dissolving a folder. Each flow shows an overlay dialog, returns early
 * when the user cancels, then calls the launcher core and reports the outcome with a toast or a
 * message. Small helper classes hold each dialog's state, so event handlers and predicates can be
 * passed as method groups. Settings changes are saved through the core right after they are made,
 * and folder removal rebuilds the page at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Midnight.Launcher;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Launch;
using Midnight.Launcher.Minecraft;
using Midnight.Launcher.Midnight;
using MidnightLauncher.Ui;
using static MidnightLauncher.Ui.Ui;
using Msg = MidnightLauncher.Pages.InstancesText.Msg;
using Pack = MidnightLauncher.Pages.InstancesText.Pack;
using Miss = MidnightLauncher.Pages.InstancesText.Miss;
using Frame = MidnightLauncher.Pages.InstancesText.Frame;
using Active = MidnightLauncher.Pages.InstancesText.Active;
using Format = MidnightLauncher.Pages.InstancesText.Format;

namespace MidnightLauncher.Pages;

public sealed partial class InstancesPage : Page, IArgumentPage
{
    public static async Task CreateAsync()
    {
        // The context carries every control and loader table the create dialog uses, and its
        // fields are filled in before the panel is built or versions are loaded.
        var context = new CreateDialogContext { Core = App.State.Core };
        context.ContentHost = new ContentControl();
        var form = Col(0, context.ContentHost);
        form.Tag = 560d;

        // Starts as a no-op. The overlay later receives SetSelectionCallback, which can replace
        // it.
        context.SelectionCallback = _ => { };
        context.SelectedVersionId = null;
        context.GameVersions = null;
        context.ShowSnapshots = false;

        context.SearchBox = new TextBox { Text = Msg.Default(), MaxLength = 40 };
        context.SearchToggle = Toggle(false, _ => { });

        context.SelectedLoader = LoaderIds.Fabric;
        context.KeepLoaderSelection = false;
        context.SearchQuery = null;
        context.LoaderBuildsByLoader = new Dictionary<string, List<LoaderBuild>>();
        context.LoaderErrors = new Dictionary<string, string>();
        context.LoaderNotes = new Dictionary<string, string>();
        context.SubmitOnEnter = true;

        context.RefreshLoaders = () => { };

        context.SearchBox.KeyDown += context.OnSearchKeyDown;
        context.BuildVersionPanel();
        // Versions load on the thread pool and are not awaited, so the dialog opens at once and
        // fills in when loading finishes.
        _ = Task.Run(context.LoadVersionsAsync);

        var label = await Overlay.Current.ShowCore(Msg.Default(), form, context.SetSelectionCallback);
        // Nothing is created unless OK was chosen and a version was picked.
        if (label != Msg.Ok() || context.SelectedVersionId == null) return;

        var b = context.SelectedLoader;
        // Boost is only set for Fabric on versions that ClientMod reports as supported.
        var boost = b == LoaderIds.Fabric && ClientMod.Supports(context.SelectedVersionId);
        // Blank text falls back to the watermark, then to Msg.New(). For example, "  Survival "
        // becomes "Survival".
        var n = !string.IsNullOrWhiteSpace(context.SearchBox.Text) ? context.SearchBox.Text.Trim() : context.SearchBox.Watermark ?? Msg.New();
        string? build = null;
        // A null loader skips build resolution, so the instance is created with a null build.
        if (b != null)
        {
            // The build is taken first from LoaderNotes for this loader, then from ClientMod's
            // target when boosting.
            build = context.LoaderNotes.GetValueOrDefault(b) ?? (boost ? ClientMod.TargetFor(context.SelectedVersionId).Loader : null);
            if (build == null)
            {
                // As a last resort, the first build flagged Recommended is used. A
                // LauncherException here leaves the build null, which is handled below.
                try { build = (await context.Core.Versions.GetLoaderBuildsAsync(b, context.SelectedVersionId, CancellationToken.None)).FirstOrDefault(build => build.Recommended)?.Version; }
                catch (LauncherException) { }
            }
            // With no build found, a message is shown and nothing is created.
            if (build == null)
            {
                Overlay.Current.Message(Msg.Setup(), $"{ModLoaders.Name(b)} setup for Minecraft {context.SelectedVersionId}.");
                return;
            }
        }
        var item = context.Core.Instances.Create(n, context.SelectedVersionId, build, boost, Msg.Blocks(), b);
        // The dialog toggle can turn Boost on even when ClientMod support did not, so the instance
        // is saved a second time to persist it.
        if (b == LoaderIds.Fabric && context.SearchToggle.IsChecked.GetValueOrDefault())
        {
            item.Boost = true;
            context.Core.Instances.Save(item);
        }
        // The new instance becomes the selection and the settings are saved before navigating to
        // it.
        context.Core.Settings.SelectedInstance = item.Id;
        context.Core.SaveSettings();
        App.State.Toast(Play.AutoInstall ? $"{item.Name} added—getting the setup ready" : $"{item.Name} added", Msg.Done());
        MainWindow.Instance.Navigate(Names.Instances, item);
    }

    internal static async Task<bool> DeleteAsync(Instance item)
    {
        var dialog = new DeleteDialog { TargetInstance = item, LauncherCore = App.State.Core };
        // A running instance is never removed; the method returns false without showing the
        // dialog.
        if (dialog.LauncherCore.IsRunning(dialog.TargetInstance))
        {
            Overlay.Current.Message(Msg.Remove(), $"□{dialog.TargetInstance.Name}□ is open—close it before removing it.");
            return false;
        }
        // With a game-dir override the files are not inspected. Both checkboxes stay hidden, and
        // the recycle-bin toast is skipped.
        dialog.CanInspectFiles = dialog.TargetInstance.GameDirOverride == null;
        // Both boxes start checked. Each is visible only if its folder exists and has at least one
        // entry.
        dialog.KeepFilesCheck = new CheckBox { Content = Msg.Saves(), IsChecked = true, IsVisible = dialog.DirectoryHasContent("saves") };
        dialog.KeepDataCheck = new CheckBox { Content = Pack.Shots, IsChecked = true, IsVisible = dialog.DirectoryHasContent("screenshots") };
        dialog.ListGrid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse(Frame.Table), ColumnSpacing = 12, RowSpacing = 2 };
        // Both handlers only call RefreshPlan, so toggling either box rebuilds the removal list.
        dialog.KeepFilesCheck.IsCheckedChanged += dialog.HandleConfirm;
        dialog.KeepDataCheck.IsCheckedChanged += dialog.HandleCancel;
        // The first refresh needs both checkboxes and ListGrid assigned, which is why it follows
        // their creation.
        dialog.RefreshPlan();
        var list = Row(16, dialog.KeepFilesCheck, dialog.KeepDataCheck);
        // The row of checkboxes is hidden when neither box is shown.
        list.IsVisible = dialog.KeepFilesCheck.IsVisible || dialog.KeepDataCheck.IsVisible;
        var combo = Col(12, P($"□{dialog.TargetInstance.Name}□ will be removed. A copy goes to the recycle bin, so it can be brought back later.", Miss.Subtle), list, new Border { Child = dialog.ListGrid, Padding = new(12, 4) }.Classes(Active.Box));
        combo.Tag = 460d;
        var label = await Overlay.Current.Show(Msg.Remove(), combo, ("Cancel", Msg.Fix(), Msg.Default()), ("Remove", Msg.Ok(), Msg.Off()));
        if (label != Msg.Ok()) return false;
        try
        {
            var result = new DeleteResult();
            // The plan is computed again from the boxes' state at the moment Remove is chosen,
            // rather than reused from the preview.
            var plan = dialog.LauncherCore.Instances.PlanDelete(dialog.TargetInstance, dialog.KeepFilesCheck.IsChecked.GetValueOrDefault(), dialog.KeepDataCheck.IsChecked.GetValueOrDefault());
            await dialog.LauncherCore.Instances.DeleteAsync(plan);
            OfficialLauncher.RemoveProfile(dialog.TargetInstance);
            // The saved selection is cleared only when it pointed at the removed instance.
            if (dialog.LauncherCore.Settings.SelectedInstance == dialog.TargetInstance.Id) { dialog.LauncherCore.Settings.SelectedInstance = null; dialog.LauncherCore.SaveSettings(); }
            if (dialog.CanInspectFiles)
            {
                result.Path = plan.KeptTo;
                // The richer toast, with an open action, needs a KeptTo path and a non-empty
                // description of the kept entries.
                if (result.Path != null && DescribeEntries(plan.Kept) is { Length: > 0 } count)
                {
                    App.State.Toast($"{dialog.TargetInstance.Name} removed; {count.ToLowerInvariant()} were stored in your recycle bin, just in case.", Msg.Done(), result.OpenPath);
                    return true;
                }
            }
            App.State.Toast($"{dialog.TargetInstance.Name} removed", Msg.Done());
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or LauncherException) { Overlay.Current.Message(Msg.Remove(), "Couldn't remove this instance completely. Close anything using its files and try again."); return false; }
    }

    async Task RemoveFolderAsync(string group)
    {
        var context = new FolderContext { GroupName = group };
        var core = Page.State.Core;
        // Matching instances are collected first so the prompt can count them and the loop below
        // can reset them.
        var all = core.Instances.List().Where(context.IsInGroup).ToList();
        if (all.Count > 0)
        {
            // Confirmation is only asked when the folder holds instances; an empty folder is
            // removed without a prompt.
            if (!await Overlay.Current.Confirm(Files.Folder(), $"Remove □{context.GroupName}□ from {Plural(all.Count, Names.Instance, Names.Instances)}?\nThey keep{(all.Count == 1 ? Msg.One() : Msg.Default())} their own settings and saves.", Files.Folder(), true)) return;
        }
        // The folder name is dropped from both the folder list and the folded list before the
        // settings are saved.
        core.Settings.InstanceFolders = GetGroupNames().Where(context.IsNotGroup).ToList();
        core.Settings.FoldedInstanceFolders.RemoveAll(context.IsGroup);
        core.SaveSettings();
        // Each former member is moved to the Msg.Default() group and saved one at a time.
        foreach (var item in all) { item.Group = Msg.Default(); core.Instances.Save(item); }
        Rebuild();
    }

    internal static async Task DuplicateAsync(Instance item)
    {
        // The suggested name is the original plus "-copy". A null result means the prompt was
        // cancelled.
        var name = await Overlay.Current.Prompt(Pack.Name, "Choose a new name.", $"{item.Name}-copy", "duplicate", 40);
        if (name == null) return;
        // One toast is shown before the copy and another after it. IO and access errors become a
        // message.
        try { App.State.Toast($"Duplicating {item.Name}…", Msg.Note()); var copy = await App.State.Core.Instances.DuplicateAsync(item, name, null, CancellationToken.None); App.State.Toast($"{copy.Name} made.", Msg.Done()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Overlay.Current.Message(Pack.Name, "Couldn't duplicate this instance. Close anything using its files and try again."); }
    }

    internal static async Task ExportAsync(Instance item)
    {
        var context = new ExportContext { Instance = item };
        var include = new CheckBox { Content = "Include saves, screenshots, and logs", IsChecked = false };
        var combo = Col(10, P($"Share □{context.Instance.Name}□?", Miss.Subtle), include);
        combo.Tag = 460d;
        if (await Overlay.Current.Show(Msg.Share(), combo, ("Cancel", Msg.Fix(), Msg.Default()), ("Create file", Msg.Ok(), Msg.Early())) != Msg.Ok()) return;
        // The suggested file name is the instance name plus the Format.Share extension.
        var save = new FilePickerSaveOptions { Title = Msg.Share(), SuggestedFileName = $"{context.Instance.Name}.{Format.Share}", FileTypeChoices = [new("Launcher instance") { Patterns = ["*.instance.zip"] }] };
        var file = await MainWindow.Instance.StorageProvider.SaveFilePickerAsync(save);
        // A cancelled picker, or a file with no local path, gives a null destination and ends the
        // export.
        context.Destination = file?.TryGetLocalPath();
        if (context.Destination == null) return;
        try
        {
            App.State.Toast($"{Msg.Exporting()}{context.Instance.Name}…", Msg.Note());
            // The checkbox state is copied into the context before ExportTask runs on the thread
            // pool.
            context.IncludeAll = include.IsChecked.GetValueOrDefault();
            await Task.Run(context.ExportTask);
            App.State.Toast($"{context.Instance.Name} archive saved", Msg.Done());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Overlay.Current.Message(Msg.Share(), "Check that the destination is still available."); }
    }

    /// <summary>The delete dialog: what to keep, and the list of what goes, by kind, with its size.</summary>
    private sealed class DeleteDialog
    {
        /// <summary>
        /// These fields are assigned in DeleteAsync before any method of this class is used.
        /// </summary>
        public Instance TargetInstance = null!;
        public LauncherCore LauncherCore = null!;
        public bool CanInspectFiles;
        public CheckBox KeepFilesCheck = null!, KeepDataCheck = null!;
        public Grid ListGrid = null!;

        internal void HandleConfirm(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => RefreshPlan();

        internal void HandleCancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => RefreshPlan();

        internal bool DirectoryHasContent(string folder)
        {
            var path = Path.Combine(TargetInstance.GameDir, folder);
            // CanInspectFiles is checked first, so overridden directories are never read from
            // disk.
            return CanInspectFiles && Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any();
        }

        internal void RefreshPlan()
        {
            // An unchecked or indeterminate box counts as not keeping.
            var plan = LauncherCore.Instances.PlanDelete(TargetInstance, KeepFilesCheck.IsChecked == true, KeepDataCheck.IsChecked == true);
            ListGrid.Children.Clear();
            ListGrid.RowDefinitions.Clear();
            // Removed entries, minus ignored files, are grouped by the category of their file
            // name. Each group becomes one grid row.
            foreach (var kind in plan.Removed.Where(entry => !IsIgnoredFile(entry)).GroupBy(entry => GetFileCategory(Path.GetFileName(entry.Path))))
            {
                var name = Text(kind.Key);
                var size = BuildFileSizeText(kind);
                // The row index is the row count before the new row is added, so the first group
                // goes to row 0 and the second to row 1. The name sits in column 0 and its size in
                // column 1.
                Grid.SetRow(name, ListGrid.RowDefinitions.Count);
                Grid.SetRow(size, ListGrid.RowDefinitions.Count);
                Grid.SetColumn(size, 1);
                ListGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                ListGrid.Children.Add(name);
                ListGrid.Children.Add(size);
            }
        }
    }

    /// <summary>Where a deleted instance's kept files went, to open from its toast.</summary>
    private sealed class DeleteResult
    {
        public string? Path;

        /// <summary>
        /// This is only handed to the toast after Path was checked as non-null.
        /// </summary>
        internal void OpenPath() => Files.Open(Path!);
    }

    /// <summary>A folder being dissolved, and which names and instances it covers.</summary>
    private sealed class FolderContext
    {
        public string GroupName = null!;

        /// <summary>
        /// Group matching is done by Same in all three predicates. IsGroup and IsNotGroup filter
        /// the name lists in settings, and IsInGroup filters instances.
        /// </summary>
        internal bool IsInGroup(Instance instance) => Same(instance.Group, GroupName);

        internal bool IsGroup(string name) => Same(name, GroupName);

        internal bool IsNotGroup(string name) => !Same(name, GroupName);
    }
}
