/*
 * Handlers for an instance's page. InstanceEditState copies each settings-control change (memory,
 * Java path, resolution, fullscreen, JVM arguments, client toggle, after-launch action) into
 * EditedInstance and calls SaveInstance right away, and it hands version change, export, repair
 * and delete to InstancesPage. The small scope classes hold the fields that header, menu,
 * screenshot and content-list callbacks need. InstanceScope recomputes a two-column screenshot
 * grid whenever its host resizes. ContentListBuilder holds shared state for the content tab and
 * flattens the per-type content lists into one sorted list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Midnight.Launcher;
using Midnight.Launcher.Content;
using Midnight.Launcher.Instances;
using MidnightLauncher.Design;
using MidnightLauncher.Ui;
using Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TextBlock = Avalonia.Controls.TextBlock;

namespace MidnightLauncher.Pages;

/// <summary>Bagian konten instans: daftar konten, manajemen mod, pengaturan spesifik, dan kartu screenshot.</summary>
public sealed partial class InstanceView : UserControl
{
    private sealed partial class InstanceEditState
    {
        /// <summary>
        /// A checked switch means manual memory: text box and slider are enabled and the slider
        /// value is stored. Unchecked stores null and resets the slider to the global setting
        /// clamped to 1024..MaxMemoryMb, so a global 512 shows as 1024.
        /// </summary>
        internal void OnMemoryToggled(object sender, RoutedEventArgs e)
        {
            Slider slider = MemorySlider;
            bool isManual;
            MemoryText.IsEnabled = (isManual = MemoryAutoSwitch.IsChecked.GetValueOrDefault());
            slider.IsEnabled = isManual;
            Instance edited = EditedInstance;
            int? memory;
            if (!MemoryAutoSwitch.IsChecked.GetValueOrDefault())
            {
                memory = null;
            }
            else
            {
                memory = (int)MemorySlider.Value;
            }
            edited.MemoryMb = memory;
            if (!EditedInstance.MemoryMb.HasValue)
            {
                // IsUpdatingMemory is raised only while the slider is moved from code here, and is
                // lowered again before the text is refreshed.
                IsUpdatingMemory = true;
                MemorySlider.Value = Math.Clamp(Core.Settings.MemoryMb, 1024, MaxMemoryMb);
                IsUpdatingMemory = false;
                MemoryText.Text = $"{(int)MemorySlider.Value}";
            }
            SaveInstance();
        }

        internal void OnJavaPathChanged(object sender, RoutedEventArgs e)
        {
            // Blank or whitespace-only input clears the override to null; anything else is stored
            // trimmed.
            EditedInstance.JavaPath = (string.IsNullOrWhiteSpace(JavaPathBox.Text) ? null : JavaPathBox.Text.Trim());
            SaveInstance();
        }

        /// <summary>
        /// If there is no TopLevel, or the picker returns nothing or a file with no local path,
        /// path stays null and nothing is saved. Only the first picked file is used.
        /// </summary>
        internal async Task PickJavaPathAsync()
        {
            IReadOnlyList<IStorageFile> files = null;
            TopLevel topLevel = TopLevel.GetTopLevel(Owner);
            if (topLevel != null)
            {
                IStorageProvider storageProvider = topLevel.StorageProvider;
                FilePickerOpenOptions options = new FilePickerOpenOptions();
                // The picker title depends on whether the OS is Windows.
                options.Title = (OperatingSystem.IsWindows() ? StringTable.aSb() : StringTable.aSB());
                files = await storageProvider.OpenFilePickerAsync(options);
            }

            string path = files?.FirstOrDefault()?.TryGetLocalPath();
            if (path != null)
            {
                JavaPathBox.Text = path;
                EditedInstance.JavaPath = path;
                SaveInstance();
            }
        }

        /// <summary>
        /// Each dimension is stored only if it parses and meets a minimum (width 320, height 240);
        /// otherwise it becomes null. "300" by "720" stores width null and height 720. Both values
        /// are written before one save.
        /// </summary>
        internal void ApplyResolution()
        {
            Instance edited = EditedInstance;
            int? width;
            if (!int.TryParse(WidthBox.Text, out int parsedWidth) || parsedWidth < 320)
            {
                width = null;
            }
            else
            {
                width = parsedWidth;
            }
            edited.Width = width;
            int? height;
            if (!int.TryParse(HeightBox.Text, out int parsedHeight) || parsedHeight < 240)
            {
                height = null;
            }
            else
            {
                height = parsedHeight;
            }
            edited.Height = height;
            SaveInstance();
        }

        internal void OnApplyResolution(object sender, RoutedEventArgs e)
        {
            ApplyResolution();
        }

        internal void OnResolutionChanged(object sender, RoutedEventArgs e)
        {
            ApplyResolution();
        }

        internal void SetFullscreen(bool fullscreen)
        {
            EditedInstance.Fullscreen = fullscreen;
            SaveInstance();
        }

        internal void OnJvmArgumentsChanged(object sender, RoutedEventArgs e)
        {
            EditedInstance.JvmArguments = (string.IsNullOrWhiteSpace(JvmArgsBox.Text) ? null : JvmArgsBox.Text.Trim());
            SaveInstance();
        }

        /// <summary>
        /// Disabling renames a fixed file in the instance's Mods folder by appending a suffix,
        /// overwriting any earlier renamed copy. Enabling only sets the flag. The header is rebuilt
        /// after saving in both cases.
        /// </summary>
        internal void SetMidnightClient(bool enabled)
        {
            EditedInstance.MidnightClient = enabled;
            if (!enabled)
            {
                string modPath = Path.Combine(EditedInstance.Mods, StringTable.aJd());
                if (File.Exists(modPath))
                {
                    File.Move(modPath, $"{modPath}{StringTable.aJD()}", overwrite: true);
                }
            }
            SaveInstance();
            Owner.BuildHeader();
        }

        internal void OnAfterLaunchChanged(object sender, SelectionChangedEventArgs e)
        {
            // The index is cast straight to AfterLaunch, so the combo box items must be in the
            // same order as the enum's numeric values.
            EditedInstance.AfterLaunch = ((AfterLaunch)AfterLaunchBox.SelectedIndex);
            SaveInstance();
        }

        /// <summary>
        /// The header is rebuilt only when InstancesPage.ChangeVersionAsync returns false.
        /// </summary>
        internal async Task ChangeVersionAsync()
        {
            if (!await InstancesPage.ChangeVersionAsync(EditedInstance))
            {
                Owner.BuildHeader();
            }
        }

        internal void ExportInstance()
        {
            InstancesPage.ExportAsync(EditedInstance);
        }

        internal void OpenGameFolder()
        {
            Files.Open(EditedInstance.GameDir);
        }

        internal void RepairInstance()
        {
            InstancesPage.RepairAsync(EditedInstance);
        }

        /// <summary>
        /// Navigates back only when InstancesPage.DeleteAsync returns true.
        /// </summary>
        internal async Task DeleteAsync()
        {
            if (await InstancesPage.DeleteAsync(EditedInstance))
            {
                Owner.BackAction();
            }
        }
    }

    private sealed class BoostEnsureHandler
    {
        public Instance TargetInstance;

        internal Task<Boost.Result> EnsureBoostAsync()
        {
            // Calls Boost.EnsureAsync with both flags false, a null fourth argument and no
            // cancellation.
            return Boost.EnsureAsync(TargetInstance, false, false, null, CancellationToken.None);
        }
    }

    private sealed class ContentRefreshHandler
    {
        public string InstanceId;
        public InstanceView View;

        /// <summary>
        /// Does nothing if the view has since switched to another instance or is hidden. The tab is
        /// re-shown only for one specific tab, and only while refresh isn't suspended and no menu
        /// is open. The saved scroll offset goes into PendingScroll before ShowTab.
        /// </summary>
        internal void RefreshContent()
        {
            if (!(InstanceId != View.instance.Id) && View.IsVisible)
            {
                View.BuildHeader();
                if (View.CurrentTab == StringTable.QI() && !View.IsRefreshSuspended && !View.IsMenuOpen)
                {
                    View.PendingScroll = View.GetSavedScrollOffset();
                    View.ShowTab(View.CurrentTab, false);
                }
            }
        }
    }

    private sealed class ContentSnapshotProvider
    {
        public ContentManager Contents;

        internal string GetSnapshot(ContentType type)
        {
            // Names ending in .part or .tmp are excluded, so those files never change the snapshot
            // of the type's folder.
            return FolderWatch.Snapshot(Contents.FolderOf(type), info => !info.Name.EndsWith(".part") && !info.Name.EndsWith(".tmp"));
        }
    }

    private sealed class HeaderScope
    {
        public InstanceView View;
        public Instance TargetInstance;
        public Button ActionButton;

        internal void OnBoostToggled(object sender, RoutedEventArgs e)
        {
            // Passes the opposite of the instance's current Boost flag, with BuildHeader as the
            // callback.
            View.SetBoost(!TargetInstance.Boost, new Action(View.BuildHeader));
        }

        internal void OpenFolder()
        {
            Files.Open(TargetInstance.GameDir);
        }

        internal void OnButtonClicked(object sender, RoutedEventArgs e)
        {
            View.ShowContextMenu(ActionButton);
        }
    }

    private sealed class InstanceMenuActions
    {
        public MenuFlyout Menu;
        public InstanceView View;

        internal void AddMenuItem(string label, string icon, Action action, bool danger = false)
        {
            InstancesPage.AddFlyoutItem(Menu, label, icon, action, danger);
        }

        internal void RefreshInstance()
        {
            View.SelectTab(StringTable.EV());
        }

        /// <summary>
        /// async void: the header is rebuilt only after the rename completes, and exceptions are
        /// not returned to the caller.
        /// </summary>
        internal async void RenameAsync()
        {
            await InstancesPage.RenameAsync(View.instance);
            View.BuildHeader();
        }

        internal void DuplicateInstanceAsync()
        {
            InstancesPage.DuplicateAsync(View.instance);
        }

        /// <summary>
        /// The flipped flag is saved through the shared instance store before the header is
        /// rebuilt.
        /// </summary>
        internal void TogglePinned()
        {
            View.instance.Pinned = !View.instance.Pinned;
            App.State.Core.Instances.Save(View.instance);
            View.BuildHeader();
        }

        internal void RefreshDetails()
        {
            View.LoadContentAsync();
        }

        internal void ReloadSummary()
        {
            View.ReloadAsync();
        }

        internal void ExportInstance()
        {
            InstancesPage.ExportAsync(View.instance);
        }

        /// <summary>
        /// As in the edit state, the header is rebuilt only when ChangeVersionAsync returns false.
        /// </summary>
        internal async void ChangeVersionMenuAsync()
        {
            if (!await InstancesPage.ChangeVersionAsync(View.instance))
            {
                View.BuildHeader();
            }
        }

        internal void RepairInstance()
        {
            InstancesPage.RepairAsync(View.instance);
        }

        internal void OpenGameFolderFromMenu()
        {
            Files.Open(View.instance.GameDir);
        }

        internal async void DeleteMenuAsync()
        {
            if (await InstancesPage.DeleteAsync(View.instance))
            {
                View.BackAction();
            }
        }
    }

    /// <summary>
    /// ColumnCount, TileWidth and TileHeight record the last layout built, so resizes that produce
    /// the same grid are skipped.
    /// </summary>
    private sealed class InstanceScope
    {
        public Instance TargetInstance;
        public IReadOnlyList<BackgroundFile> Screenshots;
        public int ColumnCount;
        public double TileWidth;
        public double TileHeight;
        public Grid TileGrid;

        internal void OpenScreenshots()
        {
            Files.Open(TargetInstance.Screenshots);
        }

        /// <summary>
        /// Worked example, 500×400 with 10 screenshots: available space is 466×328 and tileWidth is
        /// floor(458/2)=229. The row estimate is round(336/149.98)=2, so rows=min(2,3)=2.
        /// tileHeight=min(floor(320/2)=160, round(183.2)=183)=160, which is above 229×0.45, so 4
        /// tiles are placed.
        /// </summary>
        internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Fixed amounts are subtracted from both dimensions before sizing. With no positive
            // width left, the current grid is kept as is.
            double availableWidth = e.NewSize.Width - 2.0 - 32.0;
            double availableHeight = e.NewSize.Height - 2.0 - 32.0 - 24.0 - 14.0;
            if (availableWidth <= 0.0)
            {
                return;
            }

            double tileWidth = Math.Floor((availableWidth - 8.0) / 2.0);
            // Rows are estimated from a tile aspect of 0.62 plus an 8 px gap, capped at 3 and at
            // the rows needed to hold every screenshot two per row, so no screenshot gives no row.
            int rows = Math.Min(Math.Max((int)Math.Round((availableHeight + 8.0) / (tileWidth * 0.62 + 8.0)), 1), Math.Min(3, (Screenshots.Count + 1) / 2));
            // Tile height shares the height left after 8 px row gaps and is capped at 0.8 of the
            // width.
            double tileHeight = Math.Min(Math.Floor((availableHeight - (rows - 1) * 8) / rows), Math.Round(tileWidth * 0.8));
            if (tileHeight < tileWidth * 0.45)
            {
                // Tiles flatter than 0.45 of their width hide the grid: zero rows means everything
                // is cleared and nothing is added.
                rows = 0;
            }

            // Changes under half a pixel with the same row count return early, so the grid isn't
            // rebuilt for tiny resizes.
            if (rows == ColumnCount && Math.Abs(tileWidth - TileWidth) < 0.5 && Math.Abs(tileHeight - TileHeight) < 0.5)
            {
                return;
            }

            ColumnCount = rows;
            TileWidth = tileWidth;
            TileHeight = tileHeight;
            TileGrid.Children.Clear();
            TileGrid.RowDefinitions.Clear();
            for (int row = 0; row < rows; row++)
            {
                TileGrid.RowDefinitions.Add(new RowDefinition(tileHeight, GridUnitType.Pixel));
            }

            // Tiles fill left to right, two per row: index 3 goes to row 1, column 1. Screenshots
            // beyond rows×2 are not shown.
            for (int index = 0; index < Math.Min(Screenshots.Count, rows * 2); index++)
            {
                Control tile = InstanceParts.ShotTile(TargetInstance, Screenshots[index], tileWidth, Tokens.Round(10.0));
                Grid.SetRow(tile, index / 2);
                Grid.SetColumn(tile, index % 2);
                TileGrid.Children.Add(tile);
            }
        }
    }

    private sealed class InstanceJsonReader
    {
        public string FilePath;

        /// <summary>
        /// Returns null when the file is missing, the nested property path is absent, the value
        /// isn't an Int32, or reading or parsing fails with an IO, access or JSON error. Other
        /// exceptions propagate.
        /// </summary>
        internal int? ReadVersionNumber()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return null;
                }

                JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(FilePath));
                try
                {
                    if (!document.RootElement.TryGetProperty(StringTable.aJE(), out JsonElement section) || !section.TryGetProperty(StringTable.aJe(), out JsonElement value) || !value.TryGetInt32(out int number))
                    {
                        return null;
                    }

                    return number;
                }
                finally
                {
                    // The JsonDocument is disposed in the finally block on both return paths.
                    if (document != null)
                    {
                        document.Dispose();
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                return null;
            }
        }
    }

    private sealed class PathOpenHandler
    {
        public string Path;
        public InstanceView View;

        internal void OpenPath()
        {
            View.SelectTab(Path);
        }
    }

    private sealed partial class ContentListBuilder
    {
        public ContentManager Contents;
        public ContentType[] ContentTypes;
        public Dictionary<ContentType, IReadOnlyList<InstalledContent>> ContentsByType;
        public InstanceView View;
        public StackPanel ButtonPanel;
        public List<InstalledContent> Installed;
        public ContentType? SelectedType;
        public ContentControl ActionHost;
        public ContentControl DetailHost;
        public StackPanel EmptyPanel;
        public TextBox SearchBox;
        public ScrollViewer Scroller;
        public Vector SavedOffset;
        public Func<Task<List<InstalledContent>>> LoadContent;
        public Action OnRefresh;
        public Action OnClose;

        internal IReadOnlyList<InstalledContent> ListContents(ContentType type)
        {
            return Contents.List(type);
        }

        internal List<InstalledContent> CollectInstalled()
        {
            // Flattens every type listed in ContentTypes and sorts by title, case-insensitive in
            // the current culture. Each type in ContentTypes must be a key of ContentsByType, or
            // the dictionary lookup throws.
            return ContentTypes.SelectMany(GetInstalledFor).OrderBy(content => content.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        internal IEnumerable<InstalledContent> GetInstalledFor(ContentType type)
        {
            return ContentsByType[type];
        }

        internal void ApplyButtonHeight(double height)
        {
            // The height is stored on the view before being applied. Only Button children of
            // ButtonPanel get it, and other children keep their size.
            View.DefaultRowHeight = height;
            foreach (Button item in ButtonPanel.Children.OfType<Button>())
            {
                item.Height = height;
            }
        }
    }
}
