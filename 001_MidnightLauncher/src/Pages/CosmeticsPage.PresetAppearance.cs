/*
 * Small nested helper classes for the cosmetics page each capture one item's state, such as a
 * preset, colour, icon, cosmetic id or tab. Their methods are wired to button and layout events
 * and route the action back to the owning page or editor. The appearance editor's chip, swatch and
 * icon handlers each set one selection field on the editor and call Rebuild, which clears and
 * regenerates every picker panel from those fields. Other helpers wait for a control to enter the
 * viewport with a timeout fallback, restore a scroll offset once content has height, add list
 * items in batches of 25, toggle favourites in saved settings and resize a column by window width.
 * Several of them write shared page state such as tabIndexes, keyPrefix and SelectedPresetId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Midnight.Launcher;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Services;
using MidnightLauncher.Design;
using MidnightLauncher.Ui;
using Resources;

namespace MidnightLauncher.Pages
{
    public sealed partial class CosmeticsPage : Page, IArgumentPage, IBackPage
    {
        private sealed partial class SavedSkinContext
        {
            /// <summary>
            /// Returns the page's upload task without awaiting it, passing the stored bytes and
            /// overwrite choice, so the caller decides when to await.
            /// </summary>
            internal Task UploadAsync() => Owner.UploadSkinAsync(Bytes, Overwrite, true);

            internal void OnUploadClick(object sender, RoutedEventArgs e)
            {
                // The click itself does not upload; it opens the preview with a title made from
                // ModelPrefix plus a table string, and the same bytes and overwrite flag.
                Owner.ShowSkinPreview(ModelPrefix + StringTable.aPC(), Bytes, Overwrite);
            }
        }

        /// <summary>
        /// Captures one imported skin together with its radio button, so a single shared handler
        /// knows which bytes to preview.
        /// </summary>
        private sealed class SkinImportContext
        {
            public CosmeticsPage Owner;

            public byte[] SkinBytes;

            public RadioButton Radio;

            internal void OnSkinToggled(object sender, RoutedEventArgs e)
            {
                // IsChecked is a nullable bool; GetValueOrDefault maps null to false, so the flag
                // is true only when the radio is actually checked.
                Owner.skinPreview.SetSkin(SkinBytes, Radio.IsChecked.GetValueOrDefault());
            }
        }

        /// <summary>
        /// Binds one Preset to the page so every button created for that preset gets handlers that
        /// act on it.
        /// </summary>
        private sealed class PresetActions
        {
            public CosmeticsPage Owner;

            public Preset Preset;

            internal Task ActivateAsync() => Owner.ApplyPresetAsync(Preset);

            internal void OnEquipClick(object sender, RoutedEventArgs e)
            {
                // The returned task is discarded, so the click returns before the preview
                // finishes.
                Owner.PreviewPresetAsync(Preset);
            }

            internal void OnPresetClick(object sender, RoutedEventArgs e)
            {
                Owner.OpenPresetEditorAsync(Preset);
            }

            internal async void OnSaveClick(object sender, RoutedEventArgs e)
            {
                // The editor values are read before the try block, so only exceptions thrown by
                // Update are turned into a toast here.
                var (equipped, skin, skinBytes, slim) = await Owner.ReadPresetEditorAsync();
                try
                {
                    // The stored preset is looked up by Id and replaced with the editor's equipped
                    // set, skin, skin bytes and slim flag.
                    State.Core.Presets.Update(Preset.Id, equipped, skin, skinBytes, slim);
                    State.Toast(Preset.Name + StringTable.GetString4661(), StringTable.aQ(), null);
                }
                catch (LauncherException ex)
                {
                    // A LauncherException is shown as a toast using its own message instead of the
                    // success text.
                    State.Toast(ex.Message, StringTable.Bl(), null);
                }

                // Runs on both success and failure, so the view always returns to the content list
                // after a save attempt.
                Owner.ShowContent(true);
            }

            internal async void OnDeleteClick(object sender, RoutedEventArgs e)
            {
                // The prompt text puts the preset name between two table strings; if the user
                // declines, nothing is removed and the view is not refreshed.
                if (!await Overlay.Current.Confirm(StringTable.GetString4662(), StringTable.acZ() + Preset.Name + StringTable.GetString4663(), StringTable.Nu(), true))
                {
                    return;
                }

                // Removal happens first so that the following ShowContent redraws a list without
                // this preset.
                State.Core.Presets.Remove(Preset.Id);
                Owner.ShowContent(true);
            }
        }

        /// <summary>
        /// Holds the current colour, icon and category selection together with the panels that
        /// display them. All panels, PreviewHost and SearchBox must be assigned before Rebuild or
        /// FocusSearch is called.
        /// </summary>
        private sealed class AppearanceEditor
        {
            public ContentControl PreviewHost;

            public string SelectedColor;

            public string SelectedIcon;

            public WrapPanel CategoryPanel;

            public bool IsPremium;

            public bool IsLimited;

            public string SelectedCategory;

            public WrapPanel ColorPanel;

            public WrapPanel IconPanel;

            public TextBox SearchBox;

            public Action<string> ColorChangedHandler;

            internal void Rebuild()
            {
                // One context is created per rebuild and shared by every chip, swatch and icon
                // handler made below, all of which point back to this editor.
                var picker = new ColorPickerContext { Editor = this };
                PreviewHost.Content = BuildIconBadge(SelectedColor, SelectedIcon, 34);
                CategoryPanel.Children.Clear();
                // Each tuple is category key, label and enabled flag. The first chip needs both
                // IsPremium and IsLimited, the second needs only IsPremium and the third only
                // IsLimited; with IsPremium true and IsLimited false, only the second chip is
                // enabled.
                foreach (var (category, label, enabled) in new[]
                {
                    (StringTable.Mz(), StringTable.aPc(), IsPremium & IsLimited),
                    (StringTable.aG(), StringTable.CL(), IsPremium),
                    (StringTable.nS(), StringTable.aGC(), IsLimited)
                })
                {
                    var filter = new CategoryFilter { Context = picker };
                    var chip = MidnightLauncher.Ui.Ui.Classes(new Button
                    {
                        Content = PixelGlassDecor.Behind(MidnightLauncher.Ui.Ui.Text(label)),
                        IsEnabled = enabled
                    }, StringTable.lP());
                    // The selected chip gets an extra class; the same class marks the active icon
                    // further down.
                    if (category == SelectedCategory)
                    {
                        chip.Classes.Add(StringTable.lp());
                    }

                    filter.Category = category;
                    chip.Click += filter.OnCategoryClick;
                    CategoryPanel.Children.Add(chip);
                }

                ColorPanel.Children.Clear();
                foreach (var (name, color) in PresetLibrary.Colors)
                {
                    var swatch = new ColorSwatch { Context = picker };
                    var border = new Border
                    {
                        Width = 20,
                        Height = 20,
                        CornerRadius = Tokens.Radius(5),
                        Background = new SolidColorBrush(Color.Parse(color)),
                        BorderThickness = new Thickness(2),
                        BorderBrush = string.Equals(color, SelectedColor, StringComparison.OrdinalIgnoreCase) ? Brushes.White : Brushes.Transparent
                    };
                    var button = MidnightLauncher.Ui.Ui.Tip(MidnightLauncher.Ui.Ui.Classes(new Button
                    {
                        Content = border,
                        Padding = new Thickness(0),
                        Width = 24,
                        Height = 24,
                        MinHeight = 0
                    }, StringTable.g()), name);
                    swatch.Color = color;
                    button.Click += swatch.OnSwatchClick;
                    ColorPanel.Children.Add(button);
                }

                Control custom;
                // When SelectedColor is one of the library colours, the custom button shows an
                // icon. Otherwise it shows the custom colour with a white border, marking it as
                // the selection, so SelectedColor must then be a string Color.Parse accepts.
                if (PresetLibrary.Colors.Any(IsSelectedColor))
                {
                    custom = Icons.Themed(StringTable.jl(), StringTable.fx(), 13, 2);
                }
                else
                {
                    custom = new Border
                    {
                        Width = 20,
                        Height = 20,
                        CornerRadius = Tokens.Radius(5),
                        Background = new SolidColorBrush(Color.Parse(SelectedColor)),
                        BorderThickness = new Thickness(2),
                        BorderBrush = Brushes.White
                    };
                }

                picker.Button = MidnightLauncher.Ui.Ui.Tip(MidnightLauncher.Ui.Ui.Classes(new Button
                {
                    Content = custom,
                    Padding = new Thickness(0),
                    Width = 24,
                    Height = 24,
                    MinHeight = 0
                }, StringTable.g()), StringTable.ov());
                // Captures the colour as of this rebuild; it is the picker's starting value and
                // the value OnColorPicked puts back.
                picker.Color = SelectedColor;
                picker.Button.Click += picker.OnPickColorClick;
                // The custom-colour button is always appended after all library swatches.
                ColorPanel.Children.Add(picker.Button);
                IconPanel.Children.Clear();
                foreach (var icon in PresetLibrary.Icons)
                {
                    var choice = new IconChoice { Context = picker };
                    // Icons are matched with exact string equality, unlike colours, which ignore
                    // case.
                    bool active = icon == SelectedIcon;
                    var button = new Button
                    {
                        Content = PixelGlassDecor.Behind(active ? Icons.Themed(icon, StringTable.Nm(), 16, 2) : Icons.Make(icon, 16, null, 2)),
                        Width = 34,
                        Height = 34,
                        Padding = new Thickness(0)
                    };
                    if (active)
                    {
                        button.Classes.Add(StringTable.lp());
                    }

                    choice.Icon = icon;
                    button.Click += choice.OnIconClick;
                    IconPanel.Children.Add(button);
                }
            }

            /// <summary>
            /// Serves as the predicate over (name, colour) pairs, comparing only the colour part,
            /// Item2, and ignoring case.
            /// </summary>
            internal bool IsSelectedColor((string, string) entry)
            {
                return string.Equals(entry.Item2, SelectedColor, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Also serves as the picker's colour-changed handler, so each colour reported by the
            /// picker rebuilds every panel.
            /// </summary>
            internal void SetSelectedColor(string color)
            {
                SelectedColor = color;
                Rebuild();
            }

            internal void FocusSearch()
            {
                SearchBox.Focus();
            }
        }

        /// <summary>
        /// Per-rebuild state for the custom-colour button, plus the Editor link that the chip,
        /// swatch and icon handlers reach through.
        /// </summary>
        private sealed class ColorPickerContext
        {
            public string Color;

            public Button Button;

            public AppearanceEditor Editor;

            public Action Callback;

            internal void OnPickColorClick(object sender, RoutedEventArgs e)
            {
                // The ??= operators create each delegate only once and then reuse it.
                // ColorChangedHandler defaults to the editor's SetSelectedColor and Callback to
                // OnColorPicked, and the dialog is anchored to Button.
                MidnightLauncher.Ui.ColorPicker.Show(Color, Editor.ColorChangedHandler ??= Editor.SetSelectedColor, StringTable.aPD(), null, Callback ??= OnColorPicked, Button);
            }

            internal void OnColorPicked()
            {
                // Restores the colour captured when this button was built and rebuilds; when the
                // picker calls this callback is decided by ColorPicker.Show.
                Editor.SelectedColor = Color;
                Editor.Rebuild();
            }
        }

        /// <summary>
        /// Selecting a category only changes SelectedCategory; Rebuild then moves the highlight to
        /// that chip.
        /// </summary>
        private sealed class CategoryFilter
        {
            public string Category;

            public ColorPickerContext Context;

            internal void OnCategoryClick(object sender, RoutedEventArgs e)
            {
                Context.Editor.SelectedCategory = Category;
                Context.Editor.Rebuild();
            }
        }

        private sealed class ColorSwatch
        {
            public string Color;

            public ColorPickerContext Context;

            /// <summary>
            /// Picking a library swatch replaces SelectedColor outright, and Rebuild moves the
            /// white border to it.
            /// </summary>
            internal void OnSwatchClick(object sender, RoutedEventArgs e)
            {
                Context.Editor.SelectedColor = Color;
                Context.Editor.Rebuild();
            }
        }

        private sealed class IconChoice
        {
            public string Icon;

            public ColorPickerContext Context;

            internal void OnIconClick(object sender, RoutedEventArgs e)
            {
                Context.Editor.SelectedIcon = Icon;
                Context.Editor.Rebuild();
            }
        }

        /// <summary>
        /// Captures a cape id so MatchesCapeId can be passed as a predicate; the match is exact and
        /// case-sensitive.
        /// </summary>
        private sealed class MinecraftCapeHolder
        {
            public string CapeId;

            internal bool MatchesCapeId(OfficialCape cape)
            {
                return cape.Id == CapeId;
            }
        }

        /// <summary>The library a preset's ids are looked up in.</summary>
        private struct CapeMatchContext
        {
            public Library Library;
        }

        /// <summary>
        /// Captures a cosmetic id so MatchesCosmeticId can be passed as a predicate, using exact
        /// string equality.
        /// </summary>
        private sealed class CosmeticIdMatcher
        {
            public string CosmeticId;

            internal bool MatchesCosmeticId(Cosmetic cosmetic)
            {
                return cosmetic.Id == CosmeticId;
            }
        }

        /// <summary>
        /// Same exact id match as the cape holder above, kept as its own capture object.
        /// </summary>
        private sealed class CapeState
        {
            public string CapeId;

            internal bool MatchesCapeId(OfficialCape cape)
            {
                return cape.Id == CapeId;
            }
        }

        /// <summary>
        /// Completes Completion once Control lies inside a non-empty effective viewport. If
        /// OnTimeout runs before any viewport change has been seen, it completes the task anyway.
        /// </summary>
        private sealed class ViewportReadyWaiter
        {
            public bool Ready;

            public Control Control;

            public TaskCompletionSource Completion;

            internal void OnViewportChanged(object sender, EffectiveViewportChangedEventArgs e)
            {
                // Ready is set on any viewport change, even one that does not show the control, so
                // after it the timeout no longer completes the task.
                Ready = true;
                // Bounds are clamped to at least 1×1, so a control not yet measured (0×0) still
                // has an area that can intersect the viewport.
                var bounds = new Rect(0, 0, Math.Max(1, Control.Bounds.Width), Math.Max(1, Control.Bounds.Height));
                if (e.EffectiveViewport.Width > 0 && e.EffectiveViewport.Height > 0 && e.EffectiveViewport.Intersects(bounds))
                {
                    // Unsubscribing before completing stops further viewport events from
                    // re-running this check; TrySetResult does not throw if the task is already
                    // complete.
                    Control.EffectiveViewportChanged -= OnViewportChanged;
                    Completion.TrySetResult();
                }
            }

            internal void OnTimeout()
            {
                // Only acts if no viewport change has arrived yet; otherwise completion is left to
                // OnViewportChanged.
                if (!Ready)
                {
                    Control.EffectiveViewportChanged -= OnViewportChanged;
                    Completion.TrySetResult();
                }
            }
        }

        private sealed class LibraryLoader
        {
            public ServicesClient Client;

            /// <summary>
            /// Wraps the client so library loading can be passed around as a delegate; it always
            /// runs without cancellation.
            /// </summary>
            internal Task<Library> LoadLibraryAsync() => Client.LibraryAsync(CancellationToken.None);
        }

        private sealed class LibraryFilterState
        {
            public HashSet<string> OwnedIds;

            public Func<Cosmetic, bool> Predicate;

            internal bool IsDownloadable(Cosmetic cosmetic)
            {
                // A cosmetic counts only if it is owned, has a non-empty TextureUrl and its
                // TextureHash is not yet in the page's static skinCache.
                return OwnedIds.Contains(cosmetic.Id) && cosmetic.TextureUrl.Length > 0 && !skinCache.ContainsKey(cosmetic.TextureHash);
            }
        }

        private sealed class ColumnWidthResizer
        {
            public Grid ColumnGrid;

            internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
            {
                // Breakpoints: a width of 1400 or more gives 360, 1180 or more gives 320, anything
                // smaller gives 300; for example, 1250 gives 320.
                double width = e.NewSize.Width >= 1400 ? 360 : e.NewSize.Width >= 1180 ? 320 : 300;
                // The width is reassigned only when it differs by more than 0.5, so repeated size
                // events with the same result don't change the column again.
                if (Math.Abs(ColumnGrid.ColumnDefinitions[0].Width.Value - width) > 0.5)
                {
                    ColumnGrid.ColumnDefinitions[0].Width = new GridLength(width);
                }
            }
        }

        private sealed class ReloadAction
        {
            public string Key;

            public CosmeticsPage Page;

            internal void ReloadCosmetics()
            {
                // The load task is discarded, so ReloadCosmetics returns immediately.
                Page.LoadContentAsync(Key);
            }
        }

        private sealed class ScrollRestorer
        {
            public ScrollViewer Scroll;

            public Vector SavedOffset;

            internal void OnLayoutUpdated(object sender, EventArgs e)
            {
                // Until a layout pass gives the content some height, the handler keeps waiting and
                // stays subscribed.
                if (Scroll.Extent.Height <= 0)
                {
                    return;
                }

                Scroll.LayoutUpdated -= OnLayoutUpdated;
                // Runs once: Y is clamped to the range 0 to extent minus viewport, and X is
                // restored unchanged. A saved Y of 900 with extent 1000 and viewport 400 becomes
                // 600.
                Scroll.Offset = new Vector(SavedOffset.X, Math.Min(SavedOffset.Y, Math.Max(0, Scroll.Extent.Height - Scroll.Viewport.Height)));
            }
        }

        /// <summary>
        /// Adds Items to ItemPanel in batches and keeps at most one "more" button in Host that
        /// loads the next 25.
        /// </summary>
        private sealed class LazyItemLoader<T>
        {
            public IReadOnlyList<T> Items;

            public int LoadedCount;

            public WrapPanel ItemPanel;

            public Func<T, Control> ItemFactory;

            public CosmeticsPage Page;

            public string PageKey;

            public Button MoreButton;

            public StackPanel Host;

            internal void LoadBatch(int count)
            {
                foreach (var item in Items.Skip(LoadedCount).Take(count))
                {
                    ItemPanel.Children.Add(ItemFactory(item));
                }

                // Capped at Items.Count; with 60 items, LoadedCount 50 and count 25, ten items are
                // added and LoadedCount becomes 60.
                LoadedCount = Math.Min(Items.Count, LoadedCount + count);
                // The loaded count is stored in the page's tabIndexes under PageKey.
                Page.tabIndexes[PageKey] = LoadedCount;
                if (MoreButton != null)
                {
                    // Any previous button is removed before deciding whether another is needed, so
                    // Host never holds two.
                    Host.Children.Remove(MoreButton);
                }

                MoreButton = null;
                int remaining = Items.Count - LoadedCount;
                if (remaining <= 0)
                {
                    return;
                }

                // The label shows min(25, remaining), which matches the batch size LoadNextBatch
                // requests; 10 remaining shows 10.
                MoreButton = MidnightLauncher.Ui.Ui.Btn($"{StringTable.aGG()}{Math.Min(25, remaining)}{StringTable.aGg()}", null, LoadNextBatch, StringTable.F());
                MoreButton.HorizontalAlignment = HorizontalAlignment.Left;
                Host.Children.Add(MoreButton);
            }

            internal void LoadNextBatch()
            {
                LoadBatch(25);
            }
        }

        private sealed class ChipContext
        {
            public string Tab;

            public CosmeticsPage Page;

            internal void SelectTab()
            {
                // Re-selecting the current tab returns early and skips the rebuild.
                if (Page.keyPrefix == Tab)
                {
                    return;
                }

                // keyPrefix must change before RebuildSkinState and ShowContent so both work from
                // the new tab.
                Page.keyPrefix = Tab;
                Page.RebuildSkinState();
                Page.ShowContent(true);
            }
        }

        private sealed class LayoutContext
        {
            public StackPanel Panel;

            public CosmeticsPage Page;

            public Library Library;

            internal void AddSection(string title, Control content)
            {
                // Each section is a heading and its content stacked in a column with spacing 12.
                Panel.Children.Add(MidnightLauncher.Ui.Ui.Col(12, MidnightLauncher.Ui.Ui.SectionHead(title, null, null), content));
            }

            internal Control BuildCapeItem(Cosmetic cosmetic)
            {
                return Page.LibraryCapeTile(cosmetic, cosmetic.Id == Library.Equipped.Cape);
            }

            internal Control BuildEffectItem(Cosmetic cosmetic)
            {
                return Page.MakeEffectTile(cosmetic, cosmetic.Id == Library.Equipped.Effect);
            }

            internal bool IsModelCosmetic(Cosmetic cosmetic)
            {
                // A model cosmetic must have the matching type string, a non-null Model and a name
                // that passes the page's search filter.
                return cosmetic.Type == StringTable.mI() && cosmetic.Model != null && Page.MatchesSearch(cosmetic.Name);
            }

            internal bool MatchesAlias(OfficialCape cape)
            {
                return Page.MatchesSearch(cape.Alias);
            }
        }

        private sealed class CategoryContext
        {
            public string Type;

            public LayoutContext Parent;

            internal bool MatchesType(Cosmetic cosmetic)
            {
                return cosmetic.Type == Type;
            }

            internal Control BuildTypeItem(Cosmetic cosmetic)
            {
                // The equipped id is looked up for this context's Type, so each category compares
                // against its own slot.
                return Parent.Page.MakeCapeTile(cosmetic, cosmetic.Id == Parent.Page.EquippedIdFor(Type));
            }
        }

        private sealed class SlotContext
        {
            public string CosmeticId;

            public CosmeticsPage Page;

            public string Tab;

            public Action Callback;

            internal void OnTabClick(object sender, RoutedEventArgs e)
            {
                // Stores the clicked tab in SelectedPresetId, then updates every chip button in
                // the page's chipButtons.
                Page.SelectedPresetId = Tab;
                foreach (var (tab, button) in Page.chipButtons)
                {
                    // The class is set only on the clicked tab's button, and only if that button
                    // does not carry the other class; it is cleared on all the rest.
                    button.Classes.Set(StringTable.si(), tab == Tab && !button.Classes.Contains(StringTable.J()));
                }

                // Callback must be assigned before any click, since it is invoked without a null
                // check.
                Callback();
            }
        }

        private sealed class FavoriteToggle
        {
            public Button Button;

            public SlotContext Owner;

            internal void Refresh(bool hovered)
            {
                // Favourite state is read from the saved settings on each refresh rather than
                // stored in this object.
                bool favorite = State.Core.Settings.FavoriteCosmetics.Contains(Owner.CosmeticId);
                Button.Content = CreateThemedIcon(favorite);
                // Favourites are fully opaque, a hovered non-favourite shows at 0.7, and otherwise
                // the button is invisible at 0.
                Button.Opacity = favorite ? 1 : hovered ? 0.7 : 0;
                MidnightLauncher.Ui.Ui.Tip(Button, favorite ? StringTable.aPE() : StringTable.aPd());
            }

            internal void OnFavoriteClick(object sender, RoutedEventArgs e)
            {
                var favorites = State.Core.Settings.FavoriteCosmetics;
                // Remove returns false when the id is absent, so the click adds it instead; this
                // toggles the favourite.
                if (!favorites.Remove(Owner.CosmeticId))
                {
                    favorites.Add(Owner.CosmeticId);
                }

                // Settings are saved before the refresh, so the icon reflects what was persisted.
                State.Core.SaveSettings();
                Refresh(true);
                // Marks the routed click handled, so handlers on ancestors along the bubbling
                // route don't also react to it.
                e.Handled = true;
            }

            internal void OnFavoritePointerEnter(object sender, PointerEventArgs e)
            {
                Refresh(true);
            }

            internal void OnFavoritePointerLeave(object sender, PointerEventArgs e)
            {
                Refresh(false);
            }
        }

        private sealed class LibraryFetcher
        {
            public ServicesClient Client;

            internal Task<Library> LoadLibraryAsync() => Client.LibraryAsync(CancellationToken.None);
        }

        private sealed class CosmeticLookup
        {
            public Library Library;

            /// <summary>
            /// A cosmetic matches only if it is the equipped cape and has a non-empty TextureUrl.
            /// </summary>
            internal bool IsEquippedCape(Cosmetic cosmetic)
            {
                return cosmetic.Id == Library.Equipped.Cape && cosmetic.TextureUrl.Length > 0;
            }
        }

        private sealed partial class DelayedScrollHandler
        {
            public CosmeticsPage Page;

            public double DelayMs;
        }
    }
}
