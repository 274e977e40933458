/*
 * Runs the content-list actions of an instance view: removing one or several items, installing a
 * different Modrinth version of an item, ensuring performance mods and applying a staged update.
 * Each action does its work through the given ContentManager or a request object, reports the
 * outcome in a toast and then redraws the current tab with ShowTab. The removal and version
 * actions ask the user first, and the version action opens its dialog before the versions arrive.
 * An IOException from file work becomes an error toast instead of escaping, and the view is
 * refreshed either way.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Midnight.Launcher;
using Midnight.Launcher.Content;
using static Midnight.Launcher.Content.Boost;
using Midnight.Launcher.Instances;
using MidnightLauncher;
using MidnightLauncher.Ui;
using static MidnightLauncher.Ui.Ui;

namespace MidnightLauncher.Pages;

public sealed partial class InstanceView : UserControl
{
    /// <summary>
    /// The dialog names at most six titles. With nine items it lists six and appends " and 3 more".
    /// </summary>
    private async Task SetContentsEnabledAsync(ContentManager manager, List<InstalledContent> contents)
    {
        string names = List(contents.Select(content => content.Title).Take(6).ToList());
        string others = contents.Count <= 6 ? "" : $" and {contents.Count - 6} more";
        if (!await Overlay.Current.Confirm("Remove " + Plural(contents.Count, "item", "items"),
                $"Permanently remove {names}{others} from {instance.Name}?", "Remove", true))
        {
            return;
        }
        // The try wraps the whole loop, so an IOException stops at the failing entry and leaves
        // the later entries in place before the refresh below.
        try
        {
            foreach (InstalledContent entry in contents)
            {
                manager.Remove(entry);
            }
        }
        catch (IOException)
        {
            App.State.Toast("Could not remove some files. Close the game and try again.", "error");
        }
        // After a bulk removal, all changed-name marks are cleared and ContentLoaded is reset
        // before the redraw.
        ChangedNames.Clear();
        ContentLoaded = false;
        // The scroll offset is captured before ShowTab rebuilds the tab, so it can be put back
        // afterwards.
        PendingScroll = GetSavedScrollOffset();
        ShowTab(CurrentTab, false);
    }

    private async Task RemoveContentAsync(ContentManager manager, InstalledContent content)
    {
        if (!await Overlay.Current.Confirm("Remove " + Title(GetTabLabel(content.Type, false)),
                $"Permanently remove {content.Title} ({content.FileName}) from {instance.Name}?", "Remove", true))
        {
            return;
        }
        try
        {
            manager.Remove(content);
        }
        catch (IOException)
        {
            App.State.Toast("Could not remove the file. Close the game and try again.", "error");
        }
        // Only this item's path leaves ChangedNames here, and ContentLoaded is left unchanged,
        // unlike the bulk path.
        ChangedNames.Remove(content.Path);
        PendingScroll = GetSavedScrollOffset();
        ShowTab(CurrentTab, false);
    }

    private async Task ReinstallContentAsync(ContentManager manager, InstalledContent content)
    {
        VersionListContext picker = new();
        string projectId = content.Info.ProjectId;
        picker.CurrentVersionId = content.Info.VersionId;
        picker.VersionLabel = content.Info.VersionNumber ?? "?";

        string targetLoader;
        // Only mods take the instance's loader name, and only when the instance has a loader.
        // Every other case shows "Fabric". The value is used only in the dialog title.
        switch (content.Type)
        {
            case ContentType.Mod:
                targetLoader = instance.Loader != null ? instance.LoaderName : "Fabric";
                break;
            default:
                targetLoader = "Fabric";
                break;
        }

        picker.SelectionChanged = _ => { };
        picker.Panel = Col(6);
        picker.DetailsHost = new ContentControl();
        picker.Header = new ContentControl { VerticalAlignment = VerticalAlignment.Center };
        picker.InstallButton = Btn("Install", "@Install", picker.ReportCleared, "accent");
        // Install starts disabled while no version is selected.
        picker.InstallButton.IsEnabled = false;
        (Control searchRow, TextBox search) = Search("Search versions", double.NaN);
        picker.SearchBox = search;
        searchRow.HorizontalAlignment = HorizontalAlignment.Stretch;
        picker.Versions = new List<ModrinthVersion>();
        picker.Selected = null;
        picker.SearchBox.TextChanged += picker.OnSearchChanged;

        Grid pane = new() { RowDefinitions = RowDefinitions.Parse("Auto,*"), RowSpacing = 10 };
        ScrollViewer list = new() { Content = Ui.Ui.Margin(picker.Panel, 0, 0, 10, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(list, 1);
        pane.Children.Add(searchRow);
        pane.Children.Add(list);
        Border details = Ui.Ui.Classes(new Border { Child = picker.DetailsHost, ClipToBounds = true }, "details");
        Grid split = Cols("0.9*,1.1*", pane, details);
        split.ColumnSpacing = 14;
        split.Height = 340;
        picker.DetailsHost.Content = Loading("Loading versions...");

        Grid footer = Cols("Auto,1*,Auto", picker.Header, Btn("Prefs", null, picker.ClearSelection), picker.InstallButton);
        footer.ColumnSpacing = 8;

        StackPanel body = Col(14,
            Text($"{content.Title} · {targetLoader} · Game {instance.GameVersion}", "title"),
            split,
            footer);
        body.Tag = 780d;
        // The dialog is started but not awaited, so it is already visible with the loading text
        // while the versions are fetched below. Its result is awaited later.
        Task<string?> shownTask = Overlay.Current.ShowCore("Install", body, picker.SetSelectionCallback);

        try
        {
            string[] loaders = Modrinth.LoadersFor(content.Type, instance);
            picker.Versions = await Modrinth.GetVersionsAsync(projectId, loaders, instance.GameVersion, CancellationToken.None);
            // If every fetched version differs from the installed one, the installed version is
            // fetched on its own and put first so it still appears. All is true on an empty list,
            // so zero results plus a known current id gives a list of one.
            if (picker.CurrentVersionId != null && picker.Versions.All(picker.IsOtherVersion))
            {
                picker.Versions.Insert(0, await Modrinth.GetVersionAsync(picker.CurrentVersionId, CancellationToken.None));
            }
            if (picker.Versions.Count == 0)
            {
                picker.DetailsHost.Content = State("No versions", "Nothing to install.",
                    $"No compatible versions of {content.Title} for Minecraft {instance.GameVersion}.", null, false);
            }
            else
            {
                // The version matching the selection test is shown if there is one, otherwise the
                // first entry.
                picker.ShowVersion(picker.Versions.FirstOrDefault(picker.IsSelectedVersion) ?? picker.Versions[0]);
            }
        }
        catch (LauncherException error)
        {
            // A load failure only replaces the details pane, and the dialog stays open.
            picker.DetailsHost.Content = State("Error", "Could not load versions.", error.Message, null, true);
        }

        // The action goes on only when the dialog result equals the string-table value and a
        // version was picked.
        if (await shownTask != global::Resources.StringTable.KC() || picker.Selected == null)
        {
            return;
        }
        ModrinthVersion selected = picker.Selected;
        // Picking the version that is already installed changes nothing.
        if (selected.Id == picker.CurrentVersionId)
        {
            return;
        }

        // Update holds the chosen version while CanRemoveAsync runs. It is cleared again on the
        // abort path and after the swap.
        content.Update = selected;
        if (!await CanRemoveAsync(manager, content))
        {
            content.Update = null;
            return;
        }

        App.State.Toast($"Installing {content.Title} {selected.VersionNumber}...", "info");
        try
        {
            await manager.SwapAsync(content, selected, null, CancellationToken.None);
            App.State.Toast(content.Title + " " + selected.VersionNumber + " installed.", "success");
        }
        catch (LauncherException error)
        {
            App.State.Toast(error.Message, "error");
        }
        catch (IOException)
        {
            App.State.Toast("Could not replace the file. Close the game and try again.", "error");
        }
        content.Update = null;
        // Clearing InstalledContent and calling ShowTab with true comes after every outcome of the
        // swap, success or failure.
        InstalledContent = null;
        ShowTab(CurrentTab, true);
    }

    private async Task ReloadAsync()
    {
        BoostEnsureHandler request = new() { TargetInstance = instance };
        App.State.Toast("Checking performance mods...", "info");
        try
        {
            // EnsureBoostAsync runs on the thread pool, and its result lists installed names and
            // names not yet available.
            Result result = await Task.Run<Result>(request.EnsureBoostAsync);
            string message = result.Installed.Count > 0
                ? "Installed " + List(result.Installed) + "."
                : "Performance mods are up to date.";
            if (result.NotYet.Count > 0)
            {
                // One pending name takes "is", several take "are".
                message += $" {List(result.NotYet)} {(result.NotYet.Count == 1 ? "is" : "are")} not yet available for Minecraft {request.TargetInstance.GameVersion}.";
            }
            App.State.Toast(message, "success");
        }
        catch (LauncherException error)
        {
            App.State.Toast("Could not install performance mods: " + error.Message + ".", "error");
        }
        catch (IOException)
        {
            App.State.Toast("Could not write to the mods folder. Close the game and try again.", "error");
        }
        // The header is always rebuilt, but the tab is redrawn only when it equals the
        // string-table value.
        BuildHeader();
        if (CurrentTab == global::Resources.StringTable.QI())
        {
            ShowTab(CurrentTab, true);
        }
    }

    private async Task ApplyStagedUpdateAsync(ContentManager manager, InstalledContent content)
    {
        // The filter wraps the passed content so First can find the matching entry in the
        // InstalledContent list.
        ContentFilter filter = new() { Content = content };
        try
        {
            InstalledContent match = InstalledContent.First(filter.IsSameAsContent);
            if (!await CanRemoveAsync(manager, match))
            {
                // When removal is declined, the staged update is discarded and the tab is redrawn
                // without updating.
                manager.DiscardStaged();
                ShowTab(CurrentTab, false);
                return;
            }
            await manager.UpdateAsync(match, null, CancellationToken.None);
            // The updated entry is dropped from the InstalledContent list after UpdateAsync
            // succeeds.
            InstalledContent.Remove(match);
            App.State.Toast(filter.Content.Title + " updated.", "success");
        }
        catch (LauncherException error)
        {
            App.State.Toast(error.Message, "error");
        }
        // The staged update is discarded after success and after a LauncherException alike.
        manager.DiscardStaged();
        ShowTab(CurrentTab, false);
    }
}
