using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Midnight.Launcher.Content;
using MidnightLauncher.Ui;
using Resources;

namespace MidnightLauncher.Pages;

using Ui = MidnightLauncher.Ui.Ui;

public sealed partial class InstanceView : UserControl
{
    private sealed partial class VersionListContext
    {
        /// <summary>
        /// Rebuilds the whole list from scratch on every call, so selection styling and the
        /// current-version marker always reflect the latest state.
        /// </summary>
        internal void Refresh()
        {
            Panel.Children.Clear();
            // A null search box is replaced so the Contains checks below never receive null.
            string search = SearchBox.Text ?? StringTable.O();
            // The filter matches either the version number or the display name,
            // case-insensitively.
            foreach (ModrinthVersion version in Versions.Where(v =>
                v.VersionNumber.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                v.Name.Contains(search, StringComparison.OrdinalIgnoreCase)))
            {
                bool isCurrent = version.Id == CurrentVersionId;
                var title = new TextBlock
                {
                    Text = version.VersionNumber,
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 12.5,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // The installed version shows a fixed label in place of its publish date, which is
                // shown in local time for every other version.
                string when = isCurrent
                    ? StringTable.aJn()
                    : version.Published.ToLocalTime().ToString(StringTable.Bu());
                StackPanel meta = Ui.Row(7d, new Control[]
                {
                    BuildLabelBadge(version.VersionType),
                    Ui.Text(when, new[] { isCurrent ? StringTable.bF() : StringTable.E(), StringTable.F() })
                });
                // The trailing icon cell is null for non-current versions, leaving the column
                // empty.
                Grid layout = Ui.Cols(StringTable.Br(), new Control[]
                {
                    Ui.Col(4d, new Control[] { title, meta }),
                    isCurrent ? Icons.Themed(StringTable.H(), StringTable.h(), 14d, 2d) : null
                });
                layout.ColumnSpacing = 8d;
                layout.Margin = new Thickness(12d, 8d);
                Button item = Ui.Classes(new Button { Content = layout, Padding = new Thickness(0d) }, new[] { StringTable.BX() });
                // Selection is compared by reference, so it holds only while Selected is the same
                // instance taken from Versions.
                if (ReferenceEquals(version, Selected))
                {
                    item.Classes.Add(StringTable.J());
                }
                // The lambda captures this loop iteration's version, so each button opens its own
                // entry.
                item.Click += (_, _) => ShowVersion(version);
                Panel.Children.Add(item);
            }
            // Shows a placeholder when the filter leaves nothing, so an empty search result is not
            // a blank panel.
            if (Panel.Children.Count == 0)
            {
                Panel.Children.Add(Ui.Margin(Ui.Text(StringTable.aJo(), new[] { StringTable.E(), StringTable.F() }), 4d, 8d, 0d, 0d));
            }
        }

        internal void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            Refresh();
        }

        internal void ClearSelection()
        {
            // Passing null signals that no version is selected; this throws if no callback has
            // been set.
            SelectionChanged.Invoke(null);
        }

        internal void SetSelectionCallback(Action<string> callback)
        {
            SelectionChanged = callback;
        }

        /// <summary>
        /// Versions are compared by Id, not by reference, unlike the selection check in Refresh.
        /// </summary>
        internal bool IsOtherVersion(ModrinthVersion version)
        {
            return version.Id != CurrentVersionId;
        }

        internal bool IsSelectedVersion(ModrinthVersion version)
        {
            return version.Id == CurrentVersionId;
        }
    }

    private sealed class ContentActionContext2
    {
        public InstalledContent Content;
        public Action<string> Callback;
        public List<(string, Control)> Entries;
        public string FilePath;

        internal bool MatchesContent(InstalledContent content)
        {
            return content.Path == Content.Path;
        }

        internal void SetCallback(Action<string> callback)
        {
            Callback = callback;
        }

        internal void AddEntry(string label, string value)
        {
            Entries.Add((label, DialogParts.Value(value)));
        }

        internal void OpenFile()
        {
            Files.Open(FilePath);
        }

        internal void ShowInFolder()
        {
            RevealInExplorer(Content.Path);
        }

        internal void NotifyCallback()
        {
            Callback?.Invoke(StringTable.FQ());
        }
    }

    private sealed class DependencyMatcher
    {
        public ModrinthDependency Dependency;

        internal bool MatchesProject(ModrinthProject project)
        {
            return project.Id == Dependency.ProjectId;
        }
    }

    private sealed class FileOpener
    {
        public string FilePath;

        internal void OpenFile()
        {
            Files.Open(FilePath);
        }
    }

    private sealed class ButtonActionHandler
    {
        public Action Action;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            Action.Invoke();
        }
    }

    private sealed class FolderOpener
    {
        public string FolderPath;
        public InstanceView Owner;

        /// <summary>
        /// The folder is created first so opening it works even before the instance has written
        /// anything there.
        /// </summary>
        internal void CreateAndOpen()
        {
            Directory.CreateDirectory(FolderPath);
            Files.Open(FolderPath);
        }
    }

    private sealed class LogOpener
    {
        public string LogPath;
        public FolderOpener Owner;

        internal void ShowLog()
        {
            LogWindow.ShowFile(Owner.Owner.instance, LogPath);
        }
    }

    /// <summary>
    /// Decides which installed items an update batch applies to. Returns the list unchanged when
    /// nothing breaks, when nothing must move together, or when the user keeps all of them; returns
    /// only the non-breaking subset on the partial choice; returns null when the dialog is
    /// dismissed or cancelled.
    /// </summary>
    private static async Task<List<InstalledContent>> ApplyUpdateReviewAsync(List<InstalledContent> installed, ContentManager.UpdateReview review)
    {
        var report = new BreakReport();
        report.Review = review;
        if (report.Review.Breaks.Count == 0 && report.Review.Together.Count == 0)
        {
            return installed;
        }

        // Each entry here is one installed item that would break dependents, already turned into
        // text for the dialog.
        List<string> breaking = installed.Where(report.HasBreaks).Select(report.DescribeBreaks).ToList();
        string message = breaking.Count > 0
            ? StringTable.aJp() + string.Join(StringTable.Dy(), breaking.Select(line => "• " + line))
            : StringTable.aJP() + string.Join(StringTable.Dy(), report.Review.Together.Select(line => "• " + line));
        if (report.Review.Unchecked.Count > 0)
        {
            message = message + StringTable.aJQ() + string.Join(StringTable.kK(), report.Review.Unchecked) + StringTable.fj();
        }

        (string, string, string)[] choices = breaking.Count > 0 && breaking.Count < installed.Count
            ? new (string, string, string)[]
            {
                (StringTable.pM(), StringTable.zI(), StringTable.O()),
                (StringTable.aJq(), StringTable.PL(), StringTable.bD()),
                (StringTable.aJR(), StringTable.aJr(), StringTable.bF())
            }
            : new (string, string, string)[]
            {
                (StringTable.pM(), StringTable.zI(), StringTable.O()),
                (StringTable.aJq(), StringTable.PL(), StringTable.bD())
            };

        string choice = await Overlay.Current.Show(StringTable.aJS(), Ui.Paragraph(message, new[] { StringTable.K() }), choices);
        // Choices are matched by their key string, the second tuple element, so these keys must
        // match those built into the choices array.
        if (choice == StringTable.PL())
        {
            return installed;
        }
        if (choice == StringTable.aJr())
        {
            return installed.Where(report.HasNoBreaks).ToList();
        }
        return null;
    }

    /// <summary>
    /// Non-mod content is removed without review, since only mods are checked for dependents here.
    /// </summary>
    private static async Task<bool> CanRemoveAsync(ContentManager manager, InstalledContent content)
    {
        var reviewer = new DependencyReviewer();
        reviewer.Manager = manager;
        reviewer.Content = content;
        if (reviewer.Content.Type != ContentType.Mod)
        {
            return true;
        }

        // The review runs on the thread pool so the dependency walk does not block the UI thread
        // while the dialog is pending.
        ContentManager.UpdateReview review = await Task.Run(() => reviewer.ReviewAsync());
        // Dependents listed under this item's own path take priority; otherwise everything that
        // must be removed together is shown instead.
        List<string> dependents = review.Breaks.TryGetValue(reviewer.Content.Path, out List<string> names)
            ? names
            : review.Together.ToList();
        // With no dependents, removal goes ahead without asking.
        if (dependents.Count == 0)
        {
            return true;
        }
        return await Overlay.Current.Confirm(StringTable.aJs(), string.Join(StringTable.Dy(), dependents) + StringTable.aJT(), StringTable.aJt(), true);
    }

#if DECOMPILER_LEFTOVER // Left out: the decompiler's state of the async details load, fields only; the load is LoadDetailsAsync (InstanceView.DetailsSheet), written from these fields.
    [StructLayout(LayoutKind.Auto)]
    private partial struct LoadDetailsMachine : IAsyncStateMachine
    {
        public int State;
        public AsyncTaskMethodBuilder Builder;
        public InstalledContent Content;
        public ContentManager Manager;
        private ContentActionContext2 Context;
        public InstanceView Owner;
        private StackPanel Body;
        private ContentControl Header;
        private ContentControl Footer;
        private Task<string> Sheet;
        private List<(string, Control)> Facts;
        private string Description;
        private string Authors;
        private Control Notice;
        private string Error;
        private TaskAwaiter SettledAwaiter;
        private ModrinthVersion Version;
        private HashSet<string> InstalledIds;
        private TaskAwaiter<ModrinthVersion> VersionAwaiter;
        private TaskAwaiter<ModrinthProject> ProjectAwaiter;
        private TaskAwaiter<List<ModrinthProject>> DependencyAwaiter;
        private TaskAwaiter<string> SheetAwaiter;
    }
#endif
}
