/*
 * Backs the instance page's repair, rename and folder actions, each of which starts from an
 * overlay dialog. Repair confirms first, then shows a progress dialog, runs the install on the
 * thread pool, and cancels it if the dialog closes before the install finishes.
 * ConfirmProgressContext carries the dialog's controls, cancel source and status callback between
 * these steps. Renaming a folder rewrites the folder list, the folded list and each matching
 * instance's Group, saving settings before the instances.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Midnight.Launcher;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Minecraft;
using MidnightLauncher.Ui;
using Resources;

namespace MidnightLauncher.Pages
{
    public sealed partial class InstancesPage : Page, IArgumentPage
    {
        internal static async Task RepairAsync(Instance instance)
        {
            var context = new ConfirmProgressContext { TargetInstance = instance };
            if (!await Overlay.Current.Confirm(StringTable.LaunchFailed(), StringTable.PlayConfirmStart() + context.TargetInstance.Name + StringTable.PlayConfirmEnd(), StringTable.Continue(), false)) return;
            context.ProgressBar = new ProgressBar { Minimum = 0, Maximum = 1, IsIndeterminate = true, HorizontalAlignment = HorizontalAlignment.Stretch };
            context.StatusText3 = Ui.Ui.Text(StringTable.Preparing(), new[] { StringTable.MutedStyle(), StringTable.SmallStyle() });
            var column = Ui.Ui.Col(10, context.ProgressBar, context.StatusText3);
            // Starts as a no-op so the OnStatus calls below have something to invoke until
            // SetStatusCallback stores the dialog's callback.
            context.OnStatus = _ => { };
            // The await on launch sits inside this block, so Cancel and the token are never used
            // after the source is disposed.
            using (context.CancelSource = new CancellationTokenSource())
            {
                var dialog = Overlay.Current.ShowCore(StringTable.Launching() + context.TargetInstance.Name, column, context.SetStatusCallback, (StringTable.RunInBackground(), StringTable.BackToLauncher(), ""));
                // Progress<T> captures the current synchronization context here, before Task.Run,
                // so ReportStep runs there rather than on the pool thread.
                context.Progress = new Progress<Step>(context.ReportStep);
                var launch = Task.Run(context.RunRepair);
                if (await Task.WhenAny(launch, dialog) == dialog) context.CancelSource.Cancel(); // the dialog closed first — a cancel
                // Awaiting launch rethrows its failure: a cancel gives a warning toast, while
                // launcher, file-access, HTTP or JSON errors give a message; OnStatus gets null on
                // each failure, and any other exception propagates.
                try { await launch; context.OnStatus(StringTable.Done()); App.State.Toast(context.TargetInstance.Name + StringTable.WasClosed(), StringTable.SuccessKind(), null); }
                catch (OperationCanceledException) { context.OnStatus(null); App.State.Toast(StringTable.LaunchCanceled(), "warning", null); }
                catch (LauncherException ex) { context.OnStatus(null); Overlay.Current.Message(StringTable.LaunchFailed(), ex.Message); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { context.OnStatus(null); Overlay.Current.Message(StringTable.LaunchFailed(), StringTable.FilesInUse()); }
                catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or System.Text.Json.JsonException) { context.OnStatus(null); Overlay.Current.Message(StringTable.LaunchFailed(), ex.Message); }
            }
        }
        internal static async Task RenameAsync(Instance instance)
        {
            var name = await Overlay.Current.Prompt(StringTable.RenameInstance(), StringTable.InstanceName(), instance.Name, StringTable.Ok(), 40);
            // A null answer leaves the instance unchanged.
            if (name is not null) App.State.Core.Instances.Rename(instance, name);
        }

        /// <summary>Rename a folder of the instance tree and move its instances along.</summary>
        private async Task RenameGroup(string group)
        {
            var filter = new GroupNameFilter { GroupName = group };
            // The == check below is ordinal, so "modded" for "Modded" still goes ahead, while the
            // same text returns early.
            filter.NewName = TruncateName(await Overlay.Current.Prompt(StringTable.RenameFolder(), StringTable.FolderName(), filter.GroupName, StringTable.Ok(), 30));
            if (filter.NewName == null || filter.NewName == filter.GroupName) return;
            var core = State.Core;
            // Distinct keeps the first of any names that now clash, merging folders: ["A","B"]
            // renamed "A"→"b" gives ["b","B"], then ["b"].
            core.Settings.InstanceFolders = GetGroupNames().Select(filter.RenameIfMatch).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A folded old folder stays folded under its new name, added once even if several
            // entries matched.
            if (core.Settings.FoldedInstanceFolders.RemoveAll(filter.IsGroup) > 0) core.Settings.FoldedInstanceFolders.Add(filter.NewName);
            core.SaveSettings();
            // Each instance in the old folder is moved and saved one by one, after the settings
            // are already written.
            foreach (var instance in core.Instances.List().Where(filter.IsInGroup))
            {
                instance.Group = filter.NewName;
                core.Instances.Save(instance);
            }
            Rebuild();
        }

        /// <summary>The repair dialog's progress and its cancel: the game's files are checked and fetched again.</summary>
        private sealed class ConfirmProgressContext
        {
            public Instance TargetInstance = null!;
            public ProgressBar ProgressBar = null!;
            public TextBlock StatusText3 = null!;
            public Action<string?> OnStatus = null!;
            public CancellationTokenSource CancelSource = null!;
            public Progress<Step> Progress = null!;

            /// <summary>
            /// The stored callback later gets Done on success or null on failure.
            /// </summary>
            internal void SetStatusCallback(Action<string> close) => OnStatus = close!;

            internal void ReportStep(Step step)
            {
                StatusText3.Text = step.Status;
                // A null Fraction shows an indeterminate bar at 0; otherwise Fraction fills the
                // 0–1 range, so 0.25 shows a quarter.
                ProgressBar.IsIndeterminate = step.Fraction is null;
                ProgressBar.Value = step.Fraction ?? 0;
            }

            /// <summary>
            /// The token lets the dialog's close stop the install; the Progress object routes its
            /// steps to ReportStep.
            /// </summary>
            internal Task RunRepair() => App.State.Core.InstallAsync(TargetInstance, Progress, CancelSource.Token);
        }

        /// <summary>A folder being renamed: the old name, the new one, and which names and instances it covers.</summary>
        private sealed class GroupNameFilter
        {
            public string GroupName = null!;
            public string? NewName;

            /// <summary>
            /// NewName is only read after RenameGroup has returned on a null name.
            /// </summary>
            internal string RenameIfMatch(string name) => Same(name, GroupName) ? NewName! : name;

            internal bool IsGroup(string name) => Same(name, GroupName);

            internal bool IsInGroup(Instance instance) => Same(instance.Group, GroupName);
        }

        /// <summary>Add a folder to the instance tree.</summary>
        private async Task NewFolder()
        {
            var name = TruncateName(await Overlay.Current.Prompt(StringTable.NewFolder(), StringTable.FolderName(), "", StringTable.Ok(), 30));
            if (name is null) return;
            var settings = State.Core.Settings;
            // A name matching an existing folder in any case is not added and nothing is saved;
            // either way the view resets to all folders.
            if (!GetGroupNames().Contains(name, StringComparer.OrdinalIgnoreCase)) { settings.InstanceFolders = GetGroupNames().Append(name).ToList(); State.Core.SaveSettings(); }
            selectedGroup = StringTable.AllFolders();
            Rebuild();
        }
    }
}
