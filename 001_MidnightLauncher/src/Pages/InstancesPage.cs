using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Midnight.Launcher;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Content;
using MidnightLauncher.Design;
using MidnightLauncher.Ui;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Loc = MidnightLauncher.Pages.InstancesText;

namespace MidnightLauncher.Pages
{
    public sealed partial class InstancesPage : Page, IArgumentPage
    {
        private void RebuildInstanceList(Panel host)
        {
            host.Children.Clear();
            pictureCards.Clear();
            // Each rebuild clears the card map first, so it only holds cards that are currently on
            // screen and RefreshCard cannot reach stale ones.
            List<Instance> entries = DescribeEntries(State.Core.Instances.List()).Where(Matches).ToList();
            bool plain = searchText.Length == 0;
            List<string> folders = GetGroupNames();
            // With no matching entries, the empty state shows when a search is active or there are
            // no folders; otherwise the loop below still draws each folder as an empty section.
            if (entries.Count == 0 && (!plain || folders.Count == 0))
            {
                host.Children.Add(searchText.Length > 0
                    ? Ui.Ui.State(Icons.Filter, Loc.NoInstancesFound, Loc.NoInstancesMatchPrefix + searchText + Loc.NoInstancesMatchSuffix)
                    : Ui.Ui.State(Icons.Home, Loc.NoInstances, Loc.CreateFirstInstance));
                return;
            }
            List<Instance> unpinned = entries.Where(instance => !instance.Pinned).ToList();
            List<Instance> pinned = entries.Where(instance => instance.Pinned).ToList();
            // Pinned instances go into their own section ahead of the folders and are excluded
            // from folder grouping, even when they carry a folder name.
            if (pinned.Count > 0) host.Children.Add(Ui.Ui.Col(12, BuildSectionHeader(Icons.Check, Loc.UserInstances), BuildInstanceGrid(pinned)));
            List<Instance> leftover;
            foreach (string folder in folders)
            {
                List<Instance> items = unpinned.Where(instance => Same(instance.Folder, folder)).ToList();
                // During a search, folders with no matches are hidden; without a search every
                // folder appears so it can still be renamed or dissolved.
                if (items.Count > 0 || plain) host.Children.Add(BuildFolderSection(folder, items));
            }
            // Unpinned instances whose folder matches none of the known names, including those
            // with no folder, fall through to the ungrouped section.
            leftover = unpinned.Where(instance => !folders.Exists(owned => Same(instance.Folder, owned))).ToList();
            // The ungrouped header is only added when something was drawn above it; if this is the
            // only content, the bare grid is shown without a heading.
            if (leftover.Count > 0) host.Children.Add(host.Children.Count > 0 ? Ui.Ui.Col(12, BuildSectionHeader(Icons.Help, Loc.Ungrouped), BuildInstanceGrid(leftover)) : BuildInstanceGrid(leftover));
        }

        private static StackPanel BuildSectionHeader(string icon, string title, params Control[] after)
        {
            Control glyph = Icons.Themed(icon, Theme.TextMuted, 15, 2);
            glyph.VerticalAlignment = VerticalAlignment.Center;
            TextBlock label = Ui.Ui.Text(title, Theme.TextDim);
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
            bool closed = settings.FoldedInstanceFolders.Contains(folder, StringComparer.OrdinalIgnoreCase);
            Border toggle = Ui.Ui.Tip(new Border
            {
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = BuildSectionHeader(Icons.Folder, folder, Icons.Themed(closed ? Icons.Chevron : Icons.Expand, Theme.TextMuted, 14, 2))
            }, closed ? Loc.ExpandFolder : Loc.CollapseFolder);
            void flip(object? sender, PointerReleasedEventArgs args)
            {
                // Only a left-button release toggles, so right-clicks used for the context menu
                // leave the folder state alone.
                if (args.InitialPressMouseButton != MouseButton.Left) return;
                // Toggles the folded state: removing any case-insensitive match unfolds the
                // folder, and only when nothing was removed is the name added, so it is never
                // stored twice.
                if (settings.FoldedInstanceFolders.RemoveAll(owned => Same(owned, folder)) == 0) settings.FoldedInstanceFolders.Add(folder);
                State.Core.SaveSettings();
                // The handler does not redraw this section itself; it saves the setting and relies
                // on the change notification to rebuild the list with the new state.
                State.NotifyChanged();
            }
            toggle.PointerReleased += flip;
            Button rename = Ui.Ui.IconBtn(Icons.Edit, Loc.RenameFolder, null, Tokens.FocusBtn, Theme.TextMuted);
            rename.Width = rename.Height = 24;
            rename.Click += (_, _) => RenameFolder(folder, toggle);
            void onMenu(object? sender, ContextRequestedEventArgs args) => ShowContextMenu(folder, toggle);
            toggle.ContextRequested += onMenu;
            StackPanel head = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children = { toggle, rename }
            };
            // A folded folder shows only its header row, with no grid and no empty-folder hint.
            if (closed) return head;
            Control body = items.Count > 0 ? BuildInstanceGrid(items) : Ui.Ui.Text(Loc.NoInstancesInFolderHint, Theme.TextDim, Theme.TextMuted);
            return Ui.Ui.Col(12, head, body);
        }

        private void ShowContextMenu(string folder, Control anchor)
        {
            MenuFlyout flyout = new() { Placement = PlacementMode.BottomEdgeAlignedLeft };
            AddFlyoutItem(flyout, Loc.RenameFolder, Icons.Edit, () => RenameFolder(folder, anchor), false);
            AddFlyoutItem(flyout, Loc.DissolveFolder, Icons.Folder, () => Dissolve(folder), true);
            flyout.ShowAt(anchor);
        }

        private Control BuildInstanceGrid(IReadOnlyList<Instance> items)
        {
            InstanceGrid host = new() { Beside = Beside };
            foreach (Instance instance in items) host.Children.Add(BuildInstanceCard(instance));
            return host;
        }

        private Control BuildInstanceCard(Instance instance)
        {
            PictureCard card = new(instance.Id, Loc.NewInstance)
            {
                Selected = State.Core.Settings.SelectedInstance == instance.Id
            };
            card.MenuAsked += anchor => ShowInstanceMenu(instance, anchor);
            card.Picked += () => OpenInstance(instance);
            card.Opened += () => Launch(instance);
            ConfigureCard(card, instance);
            card.AttachedToVisualTree += Watch;
            // Each card detaches from progress tracking under its instance id when it leaves the
            // visual tree, matching the Watch handler attached above.
            card.DetachedFromVisualTree += (_, _) => Dev.Progress.Detach(instance.Id, card);
            pictureCards[instance.Id] = card;
            return card;
        }

        private static void ConfigureCard(PictureCard card, Instance instance)
        {
            card.SetName(instance.Name);
            ApplyCardMeta(card, instance);
            (Control action, ButtonProgress? bar) = BuildActionButton(instance);
            // The progress bar is kept in Tag so progress updates can reach it later; it is null
            // when the button is disabled or no work is busy.
            card.Tag = bar;
            card.SetAction(action);
        }

        private static void ApplyCardMeta(PictureCard card, Instance instance)
        {
            string runtime = instance.LoaderName + Loc.Space + instance.GameVersion;
            // The running and busy phases put the status first in accent colours and move the
            // runtime second; the idle phase shows the runtime and then when it was last played.
            switch (Play.PhaseOf(instance))
            {
                case Play.Phase.Running:
                    card.SetMeta((Loc.Playing, Theme.AccentText), (runtime, null));
                    break;
                case Play.Phase.Preparing:
                case Play.Phase.Downloading:
                case Play.Phase.Launching:
                    card.SetMeta((Play.ActionOf(instance).Item1, Theme.AccentWarm), (runtime, null));
                    break;
                case Play.Phase.NeedsUpdate:
                    card.SetMeta((runtime, null), (Loc.GameUpdateAvailable, Theme.AccentWarm));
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
            // A disabled action becomes a non-clickable tile: it shows a play icon while the game
            // is running and a lock otherwise, and keeps the label as a tooltip.
            if (!enabled)
            {
                bool playing = Play.PhaseOf(instance) == Play.Phase.Running;
                Border tile = new()
                {
                    Width = 40,
                    Height = 40,
                    CornerRadius = new CornerRadius(corner),
                    BorderThickness = new Thickness(1),
                    Child = Icons.Themed(playing ? Icons.Play : Icons.Lock, playing ? Theme.AccentText : Theme.TextMuted, 16, 2)
                };
                Border disabled = Ui.Ui.Tip(tile, label);
                // The colours are bound to resource observables rather than set once, so the tile
                // follows theme changes.
                disabled.Bind(Border.BackgroundProperty, disabled.GetResourceObservable(Tokens.BgTile));
                disabled.Bind(Border.BorderBrushProperty, disabled.GetResourceObservable(Tokens.Border));
                return (disabled, null);
            }
            Control glyph = Icons.Styled(icon, 16, 2);
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            glyph.VerticalAlignment = VerticalAlignment.Center;
            ButtonProgress? bar = null;
            Control overlay = glyph;
            // While busy, the progress bar is layered beneath the glyph in one panel, so the icon
            // stays visible over the fill.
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
            Button button = Ui.Ui.Tip(Ui.Ui.Classes(action, "primary"), Play.StateOf(instance).Busy ? Loc.PlayInProgress : label + Loc.Space + instance.Name);
            button.Click += (_, _) => Launch(instance);
            return (button, bar);
        }

        private void RefreshCard(string id)
        {
            // The recent-search view is skipped, so cards there are not reconfigured from this
            // path.
            if (selectedGroup == Loc.SearchRecent) return;
            Instance? instance = State.Core.Instances.List().FirstOrDefault(owned => string.Equals(owned.Id, id, StringComparison.Ordinal));
            if (instance == null) return;
            // The card is rebuilt in place, which replaces its action button; if the details panel
            // shows this instance it is rebuilt as well so both stay in step.
            if (pictureCards.TryGetValue(id, out PictureCard? card)) ConfigureCard(card, instance);
            if (detailsSetupId == id) SelectDefaultInstance();
        }

        private void SelectInstance(Instance instance)
        {
            // Selection is ignored while an instance view is open.
            if (instanceView != null) return;
            LauncherSettings settings = State.Core.Settings;
            // Settings are saved only when the selection actually changes, so repeated clicks do
            // not rewrite the file.
            if (settings.SelectedInstance != instance.Id)
            {
                settings.SelectedInstance = instance.Id;
                State.Core.SaveSettings();
            }
            foreach ((string id, PictureCard card) in pictureCards) card.Selected = id == instance.Id;
            // The details panel is rebuilt only in side-by-side layout and only when it shows a
            // different instance.
            if (Beside && detailsSetupId != instance.Id) SelectDefaultInstance();
        }

        private void OpenInstance(Instance instance)
        {
            SelectInstance(instance);
            MainWindow.Instance.Navigate(Nav.InstanceView, instance);
        }

        private Task SelectInstanceAsync(Instance instance) => SelectInstanceIdAsync(instance.Id);

        private void SelectDefaultInstance()
        {
            IReadOnlyList<Instance> instances = State.Core.Instances.List();
            // Falls back to the first described entry when the saved selection no longer exists;
            // with no instances at all the details area is cleared.
            Instance? instance = instances.FirstOrDefault(owned => owned.Id == State.Core.Settings.SelectedInstance)
                ?? DescribeEntries(instances).FirstOrDefault();
            detailsSetupId = instance?.Id;
            detailsHost.Content = instance == null ? null : BuildDetailsPanel(instance);
        }

        private Control BuildDetailsPanel(Instance instance)
        {
            TextBlock label = InstanceParts.Value(Loc.Draft);
            // A per-instance memory value overrides the global default; for example, a null
            // MemoryMb with a global 4096 shows the global 4096.
            int memory = instance.MemoryMb ?? State.Core.Settings.MemoryMb;
            Grid spec = InstanceParts.Details(100,
                (Loc.DetailName, (Control)label),
                (Loc.LastPlayedTitle, (Control)InstanceParts.Value(InstanceParts.When(instance.LastPlayed))),
                (Loc.PlaytimeTitle, (Control)InstanceParts.Value(instance.PlaySeconds > 0 ? instance.PlaySeconds < 60 ? Loc.PlaytimeLess : Ui.Ui.Duration(instance.PlaySeconds) : Loc.PlaytimeNone)),
                (Loc.MemoryAllocation, (Control)InstanceParts.Value(InstanceParts.Gb(memory))));
            // The name label starts as a draft and is filled in asynchronously; the task is
            // discarded, so the panel appears at once.
            _ = RefreshLabelAsync(label, instance);
            return BuildInstanceCard(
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
                // Content types with a count of zero are left out, and if all three are zero the
                // no-content text is returned instead of an empty string.
                return parts.Count == 0 ? Loc.NoContent : string.Join(Loc.Separator, parts);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or LauncherException)
            {
                return Loc.ContentUnreadable;
            }
        }
    }
}
