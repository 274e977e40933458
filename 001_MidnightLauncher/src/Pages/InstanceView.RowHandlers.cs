/*
 * Holds the small state objects behind the instance view's content rows, version list and copy
 * dialog, with the event handlers and callbacks that buttons, toggles, checkboxes, context menus
 * and background tasks are wired to. Each object keeps the view, content manager or installed item
 * its handler needs and calls back into InstanceView methods such as ShowContextMenu,
 * LoadDetailsAsync, RemoveContentAsync and ShowTab. Background lookups finish by posting work back
 * through AppState.Post, and that work is dropped if the user has since moved to another tab.
 * Update reviews always stage content first and then review the same set. The enable toggle
 * changes state at once and redraws the tab after a short timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Midnight.Launcher;
using Midnight.Launcher.Content;
using Midnight.Launcher.Instances;
using MidnightLauncher.Ui;
using Resources;
using static AccountSwitching.ActionExtensions;
using static MidnightLauncher.Ui.Ui;

namespace MidnightLauncher.Pages;

public sealed partial class InstanceView : UserControl
{
    private sealed partial class ReviewUpdatesContext
    {
        /// <summary>
        /// Awaits staging of the Installed set before requesting the review, so the two calls never
        /// overlap on the same set.
        /// </summary>
        internal async Task<ContentManager.UpdateReview> ReviewAsync()
        {
            await Owner.Owner.Contents.StageAsync(Installed, CancellationToken.None);
            return await Owner.Owner.Contents.ReviewUpdatesAsync(Installed, CancellationToken.None);
        }
    }

    /// <summary>
    /// Refreshes one content sub-tab's list after a remote lookup, keeping the sub-tab it was
    /// started for in SubTab.
    /// </summary>
    private sealed class ContentUpdater
    {
        public string SubTab;
        public ContentListBuilder Builder;

        /// <summary>
        /// Runs the lookup for the builder's content types, then posts ApplyLoadedContent to the
        /// UI. A LauncherException is swallowed, so nothing is posted and the list keeps its old
        /// contents.
        /// </summary>
        internal async Task LoadAsync()
        {
            try
            {
                await Builder.Contents.LookUpAsync(Builder.ContentTypes, true, CancellationToken.None);
                AppState.Post(ApplyLoadedContent);
            }
            catch (LauncherException)
            {
            }
        }

        internal void ApplyLoadedContent()
        {
            // Results are applied only if the view is still on the tab matched by StringTable.QI()
            // and on this updater's sub-tab. A lookup that finishes after the user navigated away
            // changes nothing.
            if (Builder.View.CurrentTab == StringTable.QI() && Builder.View.CurrentSubTab == SubTab)
            {
                // Every per-type list is replaced before CollectInstalled and RebuildList run, so
                // both see the fresh data.
                foreach (ContentType type in Builder.ContentTypes)
                {
                    Builder.ContentsByType[type] = Builder.Contents.List(type);
                }
                Builder.Installed = Builder.CollectInstalled();
                Builder.RebuildList();
            }
        }
    }

    private sealed class EnableOperation
    {
        public bool Enable;

        internal bool MatchesTypeAndState(InstalledContent content)
        {
            // Matches only mods whose state differs from the target. With Enable true it selects
            // disabled mods, and with Enable false enabled ones. Other content types never match.
            return content.Type == ContentType.Mod && content.Enabled != Enable;
        }
    }

    /// <summary>
    /// Shared state for copying from another launcher's instance. Report receives status text, and
    /// ReportNullResult sends null through it.
    /// </summary>
    private sealed class CopyContext
    {
        public OtherInstance Selected;
        public Action<string> Report;
        public OtherInstance Source;
        public InstanceView View;
        public bool CopyAll;

        internal void ReportNullResult()
        {
            Report(null);
        }

        internal void SetCallback(Action<string> callback)
        {
            Report = callback;
        }

        internal OtherCopy CopyInstance()
        {
            // Copies Source into the view's own instance, passing CopyAll through, with no
            // cancellation.
            return OtherLaunchers.Copy(Source, View.instance, CopyAll, null, CancellationToken.None);
        }
    }

    private sealed class CopyResultHandler
    {
        public OtherInstance Found;
        public CopyContext Context;

        internal void Complete()
        {
            // Selected is set before Report runs, so the callback already sees the found instance.
            Context.Selected = Found;
            Context.Report(StringTable.dG());
        }
    }

    private sealed class DependencyReviewer
    {
        public ContentManager Manager;
        public InstalledContent Content;

        internal async Task<ContentManager.UpdateReview> ReviewAsync()
        {
            // Same stage-then-review order as ReviewAsync, for a single item wrapped in a
            // one-element array.
            await Manager.StageAsync(new[] { Content }, CancellationToken.None);
            return await Manager.ReviewUpdatesAsync(new[] { Content }, CancellationToken.None);
        }
    }

    private sealed class BreakReport
    {
        public ContentManager.UpdateReview Review;

        internal bool HasBreaks(InstalledContent content)
        {
            // Breaks is keyed by content path, so items are matched by file path and not by title.
            return Review.Breaks.ContainsKey(content.Path);
        }

        internal string DescribeBreaks(InstalledContent content)
        {
            // Builds the title, a separator and the joined break entries. It indexes Breaks
            // directly, so it suits only items that HasBreaks accepts.
            return content.Title + StringTable.Bz() + string.Join(StringTable.S(), Review.Breaks[content.Path]);
        }

        internal bool HasNoBreaks(InstalledContent content)
        {
            return !Review.Breaks.ContainsKey(content.Path);
        }
    }

    /// <summary>
    /// Per-row state. Labels and Controls are filled in step by AddColumn.
    /// </summary>
    private sealed class ContentRowContext
    {
        public InstalledContent Content;
        public InstanceView View;
        public Action Refresh;
        public ContentManager Manager;
        public Button ActionButton;
        public ModrinthVersion Version;
        public List<string> Labels;
        public List<Control> Controls;
        public Button HeaderButton;

        internal bool IsSameContent(InstalledContent content)
        {
            return content.Path == Content.Path;
        }

        internal void OnRemoveClicked(object? sender, RoutedEventArgs e)
        {
            View.ReinstallContentAsync(Manager, Content);
        }

        internal void ResetEnabledAndRefresh()
        {
            View.IsMenuOpen = false;
            View.ShowTab(View.CurrentTab, false);
        }

        internal void OnInstallClicked(object? sender, RoutedEventArgs e)
        {
            View.ShowContextMenu(Manager, Content, ActionButton, Version);
        }

        internal void AddColumn(string width, Control control)
        {
            control.VerticalAlignment = VerticalAlignment.Center;
            // The column index is Labels.Count before the add: the first call lands in column 0,
            // the second in 1, and so on. Labels[i] is therefore the width of the control in
            // column i.
            Grid.SetColumn(control, Labels.Count);
            Labels.Add(width);
            Controls.Add(control);
        }

        internal void OnRowClicked(object? sender, RoutedEventArgs e)
        {
            // A click inside any button other than the header is left to that button's handler.
            // FindAncestorOfType with true also tests the source itself.
            if (e.Source is Visual source && source != HeaderButton)
            {
                Button? button = source.FindAncestorOfType<Button>(true);
                if (button != null && button != HeaderButton)
                {
                    return;
                }
            }
            // Clicks on toggles or checkboxes change state in place and must not also open
            // details.
            if (e.Source is Visual visual && (visual.FindAncestorOfType<ToggleButton>(true) != null || visual.FindAncestorOfType<CheckBox>(true) != null))
            {
                return;
            }
            // The details task is started without waiting for it.
            _ = View.LoadDetailsAsync(Manager, Content);
        }

        internal void OnContextRequested(object? sender, ContextRequestedEventArgs e)
        {
            // The event is marked handled so ancestors do not process it too. The same menu the
            // action button opens is anchored to ActionButton.
            e.Handled = true;
            View.ShowContextMenu(Manager, Content, ActionButton, Version);
        }
    }

    private sealed class CheckBoxContext
    {
        public CheckBox CheckBox;
        public ContentRowContext Row;

        internal void OnCheckChanged(object? sender, RoutedEventArgs e)
        {
            // Checking adds the row's path to the view's ChangedNames, and unchecking removes it.
            // Refresh then runs in both cases.
            if (CheckBox.IsChecked == true)
            {
                Row.View.ChangedNames.Add(Row.Content.Path);
            }
            else
            {
                Row.View.ChangedNames.Remove(Row.Content.Path);
            }
            Row.Refresh();
        }
    }

    private sealed class IconHoverContext
    {
        public Avalonia.Controls.Shapes.Path Icon;

        internal void OnPointerEntered(object? sender, PointerEventArgs e)
        {
            // Each hover rebinds Stroke to a theme resource, replacing the previous binding, so
            // the colour keeps following the resource.
            Icon.Bind(Shape.StrokeProperty, Icon.GetResourceObservable(StringTable.h()));
        }

        internal void OnPointerLeft(object? sender, PointerEventArgs e)
        {
            Icon.Bind(Shape.StrokeProperty, Icon.GetResourceObservable(StringTable.BW()));
        }
    }

    private sealed class ActionHandler
    {
        public Button TargetButton;
        public ContentRowContext Row;

        internal async void OnActionClickedAsync(object? sender, RoutedEventArgs e)
        {
            // The button is disabled before removal starts, so repeated clicks cannot begin a
            // second removal. It is not re-enabled here.
            TargetButton.IsEnabled = false;
            await Row.View.RemoveContentAsync(Row.Manager, Row.Content);
        }
    }

    private sealed class SwitchContext
    {
        public Switch Toggle;
        public ContentRowContext Row;

        internal void OnToggleChanged(object? sender, RoutedEventArgs e)
        {
            // Returns when the toggle already matches the content. This also stops re-entry when
            // the catch below resets IsChecked.
            if (Toggle.IsChecked == Row.Content.Enabled)
            {
                return;
            }
            // IsMenuOpen stays true until the failure path or ResetEnabledAndRefresh clears it.
            Row.View.IsMenuOpen = true;
            try
            {
                // A null IsChecked is treated as false.
                Row.Manager.SetEnabled(Row.Content, Toggle.IsChecked.GetValueOrDefault(), null);
            }
            catch (IOException)
            {
                Row.View.IsMenuOpen = false;
                App.State.Toast(StringTable.Qw(), StringTable.Bl(), null);
                // Reverting the toggle fires this handler again, which then returns at the
                // equality check.
                Toggle.IsChecked = Row.Content.Enabled;
                return;
            }
            // Hit testing is turned off for the delay, and the scroll offset is saved for the
            // redraw. The offset is null when there is no ScrollViewer ancestor.
            Toggle.IsHitTestVisible = false;
            Row.View.PendingScroll = Toggle.FindAncestorOfType<ScrollViewer>()?.Offset;
            // After 180 ms, ResetEnabledAndRefresh clears IsMenuOpen and re-shows the current tab
            // with false.
            DispatcherTimer.RunOnce(Row.ResetEnabledAndRefresh, TimeSpan.FromMilliseconds(180));
        }
    }

    private sealed class ContentFilter
    {
        public InstalledContent Content;

        internal bool IsSameAsContent(InstalledContent content)
        {
            return content.Path == Content.Path;
        }
    }

    /// <summary>
    /// Command targets for one item's menu, each forwarding to the view or manager.
    /// </summary>
    private sealed class ContentActions
    {
        public InstanceView View;
        public ContentManager Manager;
        public InstalledContent Content;
        public string RelativePath;

        internal void OnPrimaryAction()
        {
            View.ReinstallContentAsync(Manager, Content);
        }

        internal void OnSecondaryAction()
        {
            View.RemoveContentAsync(Manager, Content);
        }

        internal void RollBack()
        {
            try
            {
                // The toast is built only after GoBack returns, reading
                // Info.Previous.VersionNumber for the message.
                Manager.GoBack(Content);
                App.State.Toast(Content.Title + StringTable.ED() + Content.Info.Previous.VersionNumber + StringTable.fj(), StringTable.aQ(), null);
            }
            catch (Exception ex) when (ex is LauncherException || ex is IOException || ex is UnauthorizedAccessException)
            {
                // LauncherException shows its own message, while IO and access errors show a fixed
                // string. Any other exception propagates.
                App.State.Toast(ex is LauncherException ? ex.Message : StringTable.aJL(), StringTable.Bl(), null);
            }
        }

        internal void OpenFolder()
        {
            RevealInExplorer(Content.Path);
        }

        internal void OnRemoveRequested()
        {
            View.LoadDetailsAsync(Manager, Content);
        }

        internal void OpenFile()
        {
            // The path is the fixed prefix concatenated directly with RelativePath; no separator
            // is inserted.
            Files.Open(StringTable.aJl() + RelativePath);
        }

        internal void OnRefreshRequested()
        {
            View.ExportContentAsync(Manager, Content);
        }
    }

    private sealed partial class VersionListContext
    {
        /// <summary>
        /// Receives selection status text; ReportCleared sends a fixed string through it.
        /// </summary>
        public Action<string> SelectionChanged;
        public ContentControl DetailsHost;
        public ModrinthVersion Selected;
        public string CurrentVersionId;
        public Button InstallButton;
        public ContentControl Header;
        public string VersionLabel;
        public StackPanel Panel;
        public TextBox SearchBox;
        public List<ModrinthVersion> Versions;

        internal void ReportCleared()
        {
            SelectionChanged(StringTable.KC());
        }

        internal void BuildDetails(ModrinthVersion version)
        {
            // Reverses the game versions and takes four, so the last four appear newest-first.
            // From five versions a through e this yields e, d, c, b, joined with the separator.
            string gameVersions = string.Join(StringTable.kK(), version.GameVersions.AsEnumerable().Reverse().Take(4));
            WrapPanel facts = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
            facts.Children.Add(CreateFact(gameVersions, StringTable.Qf()));
            facts.Children.Add(CreateFact(string.Join(StringTable.kK(), version.Loaders.Select(Title)), StringTable.QS()));
            facts.Children.Add(CreateFact(Count(version.Downloads), StringTable.adr()));

            // The title falls back to VersionNumber when Name is empty and sits beside the
            // release-type badge, 10 apart.
            Grid heading = AccountSwitching.ActionExtensions.Apply(
                Cols(StringTable.Br(), new Control[]
                {
                    MidnightLauncher.Ui.Ui.Classes(new TextBlock { Text = version.Name.Length > 0 ? version.Name : version.VersionNumber, TextWrapping = TextWrapping.Wrap }, new[] { StringTable.b() }),
                    BuildLabelBadge(version.VersionType)
                }),
                grid => grid.ColumnSpacing = 10);
            // The publish time is converted to local time before formatting.
            string published = StringTable.aJM() + version.Published.ToLocalTime().ToString(StringTable.aiX());
            StackPanel summary = Col(10, new Control[]
            {
                heading,
                Text(published, new[] { StringTable.K(), StringTable.F() }),
                facts
            });
            // An empty or whitespace changelog shows a fixed paragraph instead of the markdown
            // panel.
            Control changelog = string.IsNullOrWhiteSpace(version.Changelog)
                ? Paragraph(StringTable.aJm(), new[] { StringTable.E(), StringTable.F() })
                : BuildMarkdownPanel(version.Changelog);

            // The host's content is replaced on every call, so only the latest version's details
            // remain.
            DetailsHost.Content = new ScrollViewer
            {
                Content = MidnightLauncher.Ui.Ui.Margin(Col(14, new Control[]
                {
                    summary,
                    Col(8, new Control[] { Text(StringTable.aJN(), new[] { StringTable.b() }), changelog })
                }), 16, 14, 16, 14),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
        }

        internal void ShowVersion(ModrinthVersion version)
        {
            Selected = version;
            // Install is disabled when the chosen version is the installed one. The header then
            // shows only the current label; otherwise it shows the current label, an arrow icon
            // and the chosen number.
            bool isCurrent = version.Id == CurrentVersionId;
            InstallButton.IsEnabled = !isCurrent;
            Header.Content = isCurrent
                ? CreateFact(VersionLabel, StringTable.aJn())
                : Row(8, new Control[]
                {
                    CreateFact(VersionLabel, StringTable.aJn()),
                    Icons.Themed(StringTable.Gl(), StringTable.BW(), 14, 2),
                    CreateFact(version.VersionNumber, StringTable.aJO())
                });
            // Details are rebuilt before Refresh runs, after Selected has been updated.
            BuildDetails(version);
            Refresh();
        }
    }
}
