/*
 * Builds the rows of an instance's installed-content list, along with their context menus, folder
 * reveal, badges, a reduced markdown view and drag-and-drop import. BuildRow puts together a
 * clickable card whose grid columns depend on selection mode, a pending update and the content
 * kind. It sends clicks to details, reinstall, enable/disable or the context menu. Dropped files
 * go through FilterFilesByType, which maps each path to a content kind from its extension and the
 * current sub-tab. CreateDropOffer describes that result to the drop zone, and ImportDroppedFiles
 * passes it to AddFiles, which copies each kind and then redraws the current tab.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using MidnightLauncher.Ui;
using Midnight.Launcher;
using Midnight.Launcher.Content;
using Midnight.Launcher.Instances;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MidnightLauncher.Pages
{
    public sealed partial class InstanceView : UserControl
    {
        /// <summary>
        /// Builds one row for an installed item. The refresh callback runs after the selection
        /// check box changes, and showType decides whether the metadata line gets a label for the
        /// content kind.
        /// </summary>
        private Control BuildRow(ContentManager manager, InstalledContent content, Action refresh, bool showType)
        {
            string fallbackIcon = content.Type == ContentType.Mod ? "en.lang.mod" : content.Type == ContentType.Shader ? "en.lang.boost" : "en.lang.resourcePack";
            // Managed content whose info title equals this fixed key counts as the client. Its row
            // draws the brand mark instead of a web icon, and its version text falls back to the
            // client mod's installed or bundled version.
            bool isClient = content.Managed && content.Info?.Title == "en.client";
            double iconRadius = Design.Tokens.Round(9d);
            Control icon = !isClient
                ? (Control)WebImages.Box(content.Info?.IconUrl, 36d, iconRadius, fallbackIcon)
                : Ui.Ui.Classes(new Border { Width = 36d, Height = 36d, CornerRadius = new CornerRadius(iconRadius), Child = Shell.Brand.Mark(18d, null) }, "en.iconTile");
            // The pending update is looked up in the InstalledContent list by matching Path, not
            // read from the content argument. It is null when that list is null or has no matching
            // entry.
            ModrinthVersion update = InstalledContent?.FirstOrDefault(installed => installed.Path == content.Path)?.Update;

            Control selector = null;
            // The selector column exists only once content has loaded. Managed entries get a
            // 20-wide empty border instead of a check box, so their other columns line up with
            // selectable rows.
            if (ContentLoaded)
            {
                if (content.Managed)
                {
                    selector = new Border { Width = 20d };
                }
                else
                {
                    // The check state starts from ChangedNames, so a rebuilt row keeps the
                    // selection it had before.
                    CheckBox checkBox = new CheckBox { IsChecked = ChangedNames.Contains(content.Path), MinWidth = 0d, Padding = new Thickness(0d), VerticalAlignment = VerticalAlignment.Center };
                    checkBox.IsCheckedChanged += delegate
                    {
                        if (checkBox.IsChecked == true)
                        {
                            ChangedNames.Add(content.Path);
                        }
                        else
                        {
                            ChangedNames.Remove(content.Path);
                        }
                        // The callback runs after every toggle, in either direction, so the caller
                        // can react to the new selection.
                        refresh?.Invoke();
                    };
                    selector = checkBox;
                }
            }

            TextBlock title = new TextBlock { Text = content.Title, FontSize = 13.5, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            // The colour is bound to a resource observable rather than set once, so a theme change
            // recolours the title. Enabled and disabled items use different keys.
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable(content.Enabled ? "en.foreground4" : "en.foreground3"));

            // The provider key is chosen in priority order: managed first, then Boost.IsBoosts,
            // then any content with a project id, and otherwise the manual key.
            string provider = content.Managed ? "en.metadata.provider.managed" : Boost.IsBoosts(content) ? "en.metadata.provider.modrinth" : content.Info?.ProjectId != null ? "en.metadata.provider.curseforge" : "en.metadata.provider.manual";
            string publisher;
            if (!content.Managed)
            {
                string authors = content.Info?.Authors;
                // For unmanaged content, non-empty authors win. Otherwise the file name is shown
                // when there is no project id, and the fixed key when there is one. For example,
                // Authors null with ProjectId null yields content.FileName.
                publisher = authors is { Length: > 0 } ? "en.upstream" + authors : content.Info?.ProjectId == null ? content.FileName : "en.noPublisher";
            }
            else
            {
                publisher = "en.noPublisher";
            }
            string typeLabel = showType ? Ui.Ui.Title(GetTabLabel(content.Type, false)) : "en.noPublisher";
            // Blank or whitespace parts are dropped before joining, so an empty publisher or type
            // label never leaves a doubled separator.
            TextBlock metadata = Ui.Ui.Text(string.Join("en.separator", new[] { publisher, provider, typeLabel }.Where(part => !string.IsNullOrWhiteSpace(part))), "en.metadata", "en.metadata.small");
            metadata.TextTrimming = TextTrimming.CharacterEllipsis;
            // Whenever BuildOffStatus returns a control, that control replaces the whole metadata
            // line under the title.
            Control status = BuildOffStatus(content) ?? metadata;
            StackPanel details = Ui.Ui.Col(5d, title, status);
            details.VerticalAlignment = VerticalAlignment.Center;

            // The version text is the info's non-empty version number. Failing that, client rows
            // use the installed client version or the bundled one, and all other rows use the
            // unknown key.
            string versionText = content.Info?.VersionNumber is { Length: > 0 } ? content.Info.VersionNumber : (isClient ? Midnight.Launcher.Midnight.ClientMod.InstalledVersion(instance) ?? Midnight.Launcher.Midnight.ClientMod.BundledVersion : "en.unknown");
            TextBlock version = new TextBlock { Text = versionText, FontSize = 12.5, FontWeight = FontWeight.Medium, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            Control versionControl;
            // Orphaned content shows its version inside a chip that reinstalls the item. All other
            // content shows plain right-aligned text.
            if (IsOrphaned(content))
            {
                Control arrow = Ui.Icons.Themed("en.assets/arrow-curve.svg", "en.foreground3", 12d, 2d);
                Button chip = Ui.Ui.Tip(Ui.Ui.Classes(new Button { Content = Ui.Ui.IconLabel(6d, arrow, version), Height = 26d, Padding = new Thickness(9d, 0d), MaxWidth = 150d, HorizontalAlignment = HorizontalAlignment.Right }, "en.chip"), "en.update");
                chip.Bind(Button.CornerRadiusProperty, chip.GetResourceObservable("en.cornerRadiusInput"));
                // This cast chain requires Themed to return a Viewbox holding a Canvas whose first
                // child is a Path; any other shape throws here. The path is then re-bound on hover
                // so the arrow switches between the accent and foreground3 fills.
                Avalonia.Controls.Shapes.Path arrowPath = (Avalonia.Controls.Shapes.Path)((Canvas)((Viewbox)arrow).Child).Children[0];
                chip.PointerEntered += (sender, e) => arrowPath.Bind(Shape.FillProperty, chip.GetResourceObservable("en.accent"));
                chip.PointerExited += (sender, e) => arrowPath.Bind(Shape.FillProperty, chip.GetResourceObservable("en.foreground3"));
                chip.Click += async (sender, e) => await ReinstallContentAsync(manager, content);
                versionControl = chip;
            }
            else
            {
                version.Classes.Add("en.versionText");
                version.MinWidth = 64d;
                version.MaxWidth = 150d;
                version.TextAlignment = TextAlignment.Right;
                version.HorizontalAlignment = HorizontalAlignment.Right;
                versionControl = version;
            }

            Control updateButton = null;
            if (update != null)
            {
                // The label shows the target version number, and the tooltip below appends the
                // same number to the prefix key.
                TextBlock updateLabel = new TextBlock { Text = update.VersionNumber, FontSize = 12d, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 110d };
                updateLabel.Bind(TextBlock.ForegroundProperty, updateLabel.GetResourceObservable("en.foreground2"));
                StackPanel updateContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5d };
                updateContent.Children.Add(Ui.Icons.Themed("en.assets/upload-02.svg", "en.foreground2", 13d, 2d));
                updateContent.Children.Add(updateLabel);
                Button updateTarget = Ui.Ui.Tip(Ui.Ui.Classes(new Button { Content = updateContent }, "en.upToDate"), "en.updatePrefix" + update.VersionNumber);
                updateTarget.Click += async (sender, e) => await ReinstallContentAsync(manager, content);
                updateButton = updateTarget;
            }

            Control enableToggle = null;
            // The enable switch appears only on unmanaged mods. A change passes a one-item list to
            // SetContentsEnabled along with the new checked state.
            if (content.Type == ContentType.Mod && !content.Managed)
            {
                Ui.Switch toggle = Ui.Ui.Tip(new Ui.Switch { IsChecked = content.Enabled }, content.Enabled ? "en.disableMod" : "en.enableMod");
                toggle.IsCheckedChanged += (sender, e) => SetContentsEnabled(manager, new List<InstalledContent> { content }, toggle.IsChecked == true);
                enableToggle = toggle;
            }

            Button menuButton = Ui.Ui.IconBtn("en.assets/menu.svg", "en.actions", null, new[] { "en.btn", "en.BrowseButton" });
            menuButton.Width = menuButton.Height = 28d;
            menuButton.Click += (sender, e) => ShowContextMenu(manager, content, menuButton, update);

            // Disabled items dim their icon, status and version to 0.55. The title is marked
            // through its colour instead, while the switch and menu button stay fully opaque.
            foreach (Control dimmed in new[] { icon, status, versionControl })
            {
                dimmed.Opacity = content.Enabled ? 1d : 0.55;
            }

            List<string> widths = new();
            List<Control> cells = new();
            // Each cell's column index equals the count of cells added before it, which keeps
            // widths and cells parallel. For a selectable row without an update, the widths are
            // Auto,Auto,*,Auto,Auto,Auto, and details lands in column 2.
            void AddColumn(string width, Control cell)
            {
                Grid.SetColumn(cell, cells.Count);
                widths.Add(width);
                cells.Add(cell);
            }
            if (selector != null) AddColumn("Auto", selector);
            AddColumn("Auto", icon);
            AddColumn("*", details);
            if (updateButton != null) AddColumn("Auto", updateButton);
            AddColumn("Auto", versionControl);
            // An empty border holds the switch's slot, so rows without a switch still reserve that
            // column and its spacing.
            AddColumn("Auto", enableToggle ?? new Border());
            AddColumn("Auto", menuButton);
            Grid grid = new Grid { ColumnDefinitions = new ColumnDefinitions(string.Join(",", widths)), ColumnSpacing = 14d, Margin = new Thickness(10d, 0d) };
            foreach (Control cell in cells)
            {
                grid.Children.Add(cell);
            }

            Button row = Ui.Ui.Tip(Ui.Ui.Classes(new Button { Content = grid, Height = DefaultRowHeight, CornerRadius = new CornerRadius(Design.Tokens.Round(10d)) }, "en.card", "en.link"), "en.details");
            // Clicks of the switch, check box and buttons inside the row bubble up to it; only the row's own opens the details.
            row.Click += (sender, e) => { if (e.Source == row) _ = LoadDetailsAsync(manager, content); };
            // Right-click or the keyboard context gesture opens the same menu as the menu button.
            // Marking the event handled stops it from going further.
            row.ContextRequested += (sender, e) =>
            {
                ShowContextMenu(manager, content, (Control)sender, update);
                e.Handled = true;
            };
            return row;
        }

        /// <summary>
        /// Builds the menu from scratch on each call. Items are added in a fixed order, and each
        /// optional one appears only when its condition holds for this content.
        /// </summary>
        private void ShowContextMenu(ContentManager manager, InstalledContent content, Control target, ModrinthVersion update)
        {
            MenuFlyout menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
            if (IsOrphaned(content))
            {
                InstancesPage.AddFlyoutItem(menu, "en.update", "en.assets/arrow-curve.svg", delegate { _ = ReinstallContentAsync(manager, content); }, false);
            }
            if (update != null)
            {
                InstancesPage.AddFlyoutItem(menu, "en.updatePrefix" + update.VersionNumber, "en.assets/upload-02.svg", delegate { ReinstallContentAsync(manager, content); }, false);
            }
            if (manager.CanGoBack(content))
            {
                // The rollback label appends the previous version number from the content's info.
                // The action itself runs through a ContentActions object that carries this view,
                // the manager and the content.
                InstancesPage.AddFlyoutItem(menu, "instancePage_content.menu.rollback" + content.Info.Previous.VersionNumber, "en.assets/std.file.d.svg", new ContentActions { View = this, Manager = manager, Content = content }.RollBack, false);
            }
            InstancesPage.AddFlyoutItem(menu, "btn.changeVersion", "en.assets/repeat.svg", delegate { LoadDetailsAsync(manager, content); }, false);
            InstancesPage.AddFlyoutItem(menu, "btn.delete", "en.assets/trash2.svg", delegate { RemoveContentAsync(manager, content); }, false);
            string projectId = content.Info?.ProjectId;
            if (projectId != null)
            {
                // The copied text is a string-table prefix followed by the project id, and the
                // item is offered only when a project id exists.
                InstancesPage.AddFlyoutItem(menu, "instancePage_content.menu.copyUrl", "en.assets/copy.svg", delegate { Ui.Ui.Clipboard(global::Resources.StringTable.aJl() + projectId); }, false);
            }
            if (!content.Managed)
            {
                menu.Items.Add(new Separator());
                InstancesPage.AddFlyoutItem(menu, "instances.menu.folder", "en.assets/folder-open.svg", delegate { RevealInExplorer(content.Path); }, true);
            }
            menu.ShowAt(target);
        }

        /// <summary>
        /// On Windows, an existing file is opened in Explorer with /select so the file itself is
        /// highlighted. Start failures of the two caught types fall through to the generic opener.
        /// Everywhere else, a directory path opens directly, and any other path opens its parent
        /// directory.
        /// </summary>
        private static void RevealInExplorer(string path)
        {
            if (OperatingSystem.IsWindows() && File.Exists(path))
            {
                try
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = false });
                    return;
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
                {
                }
            }
            Files.Open(Directory.Exists(path) ? path : System.IO.Path.GetDirectoryName(path));
        }

        private static Control BuildLabelBadge(string label)
        {
            Border badge = new Border { Child = Ui.Ui.Text(Ui.Ui.Title(label)), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            // The style class is picked by comparing the label with two fixed keys. Any other
            // label gets the loaders class.
            return Ui.Ui.Classes(badge, "en.chip", label == "en.tag.minecraft" ? "en.game" : label == "en.tag.env" ? "en.environment" : "en.loaders");
        }

        /// <summary>
        /// Renders markdown as a flat column of paragraphs, one per line. Lines that are empty,
        /// start with '[', or contain a closing tag, a parenthesis or an http(s) URL are skipped
        /// entirely. A leading '#' marks a heading.
        /// </summary>
        private static Control BuildMarkdownPanel(string markdown)
        {
            StackPanel panel = Ui.Ui.Col(5d);
            foreach (string rawLine in markdown.Replace("en.sbL", "en.sbO").Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith('[') || Regex.IsMatch(line, "</.*\\>|\\(|https?://"))
                {
                    continue;
                }
                bool heading = line.StartsWith('#');
                line = line.TrimStart('#').Trim();
                if (Regex.IsMatch(line, "%|!\\[.*\\]"))
                {
                    line = "en.sbO" + line.Substring(1).Trim();
                }
                // Remaining lines go through these regex rewrites and then HTML entity decoding.
                // Any line left empty afterwards is not added to the panel.
                line = Regex.Replace(line, @"!|#|\*(\*(?<x>.+)\*|(?<x>.+))\*|(.+) \(([^)]+)\)", "");
                line = Regex.Replace(line, @"!(?:(.+)|(?<x>.+))|#(.+)|(?<x>.+)", "en.$1$3");
                line = Regex.Replace(line, @"_(.+)_", "");
                line = Regex.Replace(line, @"\[([^\]]*)\]\([^)]*\)", "$1");
                line = System.Net.WebUtility.HtmlDecode(line).Trim();
                if (line.Length > 0)
                {
                    panel.Children.Add(heading ? Ui.Ui.Paragraph(line, "en.heading", "en.metadata") : Ui.Ui.Paragraph(line, "en.tag", "en.metadata"));
                }
            }
            return panel;
        }

        private void BrowseContentType(ContentType type)
        {
            // Opens the browse page, filtered to this content kind and aimed at this instance.
            MainWindow.Instance.Navigate(K.Browse, new BrowseRequest(type, instance));
        }

        private MidnightLauncher.Ui.DropZone.Offer CreateDropOffer(IReadOnlyList<string> files)
        {
            ContentType? tabType = ParseContentType(CurrentSubTab);
            // The kinds are de-duplicated and sorted by enum value, so the title and folder list
            // keep a stable order no matter what order the files were dropped in.
            List<ContentType> types = FilterFilesByType(tabType, files).Select(file => file.kind).Distinct().OrderBy(type => type).ToList();
            if (types.Count > 0)
            {
                List<string> folders = types.Select(GetFolderName).ToList();
                string title = "instancePage_drop.title.install" + JoinWithAnd(types.Select(type => GetTabLabel(type, true)).ToList());
                // The singular or plural key follows the number of distinct folders, not the
                // number of files.
                string description = $"instancePage_drop.offer.installing{JoinWithAnd(folders)}en.space{(folders.Count == 1 ? "explorePage_menu.qty.single" : "explorePage_menu.qty.plural")}en.period";
                return new MidnightLauncher.Ui.DropZone.Offer(title, description, true, "en.assets/upload-02.svg");
            }
            // When nothing matches, a rejecting offer is chosen: the mods tab, any other tab, no
            // tab with a loader, and no tab without one. For example, dropping only .jar files on
            // the resource pack tab filters to nothing and reaches the wrong-type message.
            MidnightLauncher.Ui.DropZone.Offer offer;
            if (tabType.HasValue)
            {
                ContentType type = tabType.Value;
                if (type == ContentType.Mod)
                {
                    offer = new MidnightLauncher.Ui.DropZone.Offer("instancePage_drop.offer.loader", "instancePage_drop.offer.unsupported", false, "en.assets/upload-02.svg");
                }
                else
                {
                    string label = GetTabLabel(type, true);
                    // The first character is capitalised by indexing label[0], so GetTabLabel must
                    // return a non-empty string here.
                    offer = new MidnightLauncher.Ui.DropZone.Offer("instancePage_drop.title.upload", $"{char.ToUpperInvariant(label[0])}{label.Substring(1)}instancePage_drop.upload.offer.wrongType", false, "en.assets/upload-02.svg");
                }
            }
            else if (instance.Loader != null)
            {
                offer = new MidnightLauncher.Ui.DropZone.Offer("instancePage_drop.offer.instance", "instancePage_drop.offer.modloader", false, "en.assets/upload-02.svg");
            }
            else
            {
                offer = new MidnightLauncher.Ui.DropZone.Offer("instancePage_drop.title.upload", "instancePage_drop.offer.unsupportedItem", false, "en.assets/upload-02.svg");
            }
            return offer;
        }

        /// <summary>
        /// With three items a, b and c, this yields "a, b" plus the and-key plus "c". A single item
        /// is returned as is, and an empty list gives an empty string.
        /// </summary>
        private static string JoinWithAnd(IReadOnlyList<string> items)
        {
            if (items.Count > 1)
            {
                return string.Join(", ", items.Take(items.Count - 1)) + "en.and" + items[items.Count - 1];
            }
            return string.Join("en.separator2", items);
        }

        /// <summary>
        /// Uses the same sub-tab filter as CreateDropOffer, so the files imported are the ones the
        /// offer described.
        /// </summary>
        private void ImportDroppedFiles(List<string> files)
        {
            AddFiles(FilterFilesByType(ParseContentType(CurrentSubTab), files));
        }

        /// <summary>Copies chosen or dropped files into the folders of their kinds, then lists them.</summary>
        private void AddFiles(List<(string Path, ContentType kind)> files)
        {
            ContentManager manager = Manager;
            try
            {
                // Files are copied one kind at a time. If one group throws a caught exception,
                // later groups are not attempted, and the toast is shown once.
                foreach (IGrouping<ContentType, (string Path, ContentType kind)> kind in files.GroupBy(file => file.kind))
                    manager.AddFiles(kind.Key, kind.Select(file => file.Path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                App.State.Toast(global::Resources.StringTable.Qw(), global::Resources.StringTable.Bl(), null);
            }
            // The current tab is redrawn whether or not the copy succeeded, so files that did land
            // are listed.
            ShowTab(CurrentTab, false);
        }

        /// <summary>
        /// Maps paths to content kinds by extension, ignoring case; files of any other extension
        /// are dropped. A .jar counts as a mod only on the mods tab, or with no tab when the
        /// instance has a loader.
        /// </summary>
        private List<(string Path, ContentType kind)> FilterFilesByType(ContentType? tabType, IEnumerable<string> files)
        {
            List<(string Path, ContentType kind)> result = new();
            foreach (string file in files)
            {
                if (file.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
                {
                    if (tabType == ContentType.Mod || (tabType == null && instance.Loader != null))
                    {
                        result.Add((file, ContentType.Mod));
                    }
                }
                else if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    if (tabType != ContentType.Mod)
                    {
                        // A .zip is refused on the mods tab. Elsewhere its kind comes from
                        // DetectContentType, then the tab, then ResourcePack. With no tab and no
                        // detected kind, it becomes a resource pack.
                        result.Add((file, DetectContentType(file) ?? tabType ?? ContentType.ResourcePack));
                    }
                }
            }
            return result;
        }
    }
}
