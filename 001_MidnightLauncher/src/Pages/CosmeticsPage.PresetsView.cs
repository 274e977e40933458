/*
 * Builds the cosmetics page's presets view, the skin tiles used in its skin lists, and small
 * handlers for the 3D preview, search box and armor filter. Each tile is a button tagged with the
 * hash of its skin bytes or its preset id, and it is recorded in capeTiles or presetButtons so
 * that ShowSkinPreview and other page code can later repaint the selection outline on every card.
 * Each tile's clicks and menu entries go to a small helper object (SkinSaveActions,
 * SavedSkinContext or PresetActions) that holds the owning page and that tile's data. The preview
 * toggles flip a setting, save the settings, refresh the equip buttons and start a reload.
 * skinCache, downloadLimiter and armorSelection are static, so every instance of the page shares
 * them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using MidnightLauncher.Design;
using MidnightLauncher.Ui;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Services;
using Resources;

namespace MidnightLauncher.Pages;

public sealed partial class CosmeticsPage : Page, IArgumentPage, IBackPage
{
    /// <summary>
    /// Static, so its entries outlive any single page and are shared by all instances; it maps a
    /// string key to raw bytes.
    /// </summary>
    private static readonly Dictionary<string, byte[]> skinCache = [];
    /// <summary>Bounds concurrent cosmetic downloads.</summary>
    private static readonly SemaphoreSlim downloadLimiter = new(4);

    /// <summary>
    /// Static, so the armor choice made in OnFilterChanged carries over to later page instances; it
    /// starts from StringTable.ga().
    /// </summary>
    private static string armorSelection = StringTable.ga();

    /// <summary>
    /// Builds the large skin card. When menu items are given, the card is wrapped in a Grid with a
    /// corner "more" button that opens the same flyout as the right-click menu; otherwise the bare
    /// card is returned.
    /// </summary>
    private Control BuildSkinTile(string title, byte[] bytes, bool slim, params MenuItem[] menu) {
        var actions = new SkinSaveActions();
        actions.Owner = this;
        actions.Bytes = bytes;
        actions.Overwrite = slim;
        actions.Name = title;
        // Equal bytes give an equal hash, so this key lets ShowSkinPreview match the card to the
        // skin being previewed. The key is used as the Tag, in the draftName check and in the
        // capeTiles entry.
        string key = Midnight.Launcher.Accounts.SkinLibrary.Hash(actions.Bytes);
        var skin = Ui.Ui.Classes<Border>(new Border {
            Width = 70,
            Height = 108,
            CornerRadius = Tokens.Radius(6),
            ClipToBounds = true,
            Padding = new Thickness(8),
        }, new[] { StringTable.bU() });
        skin.Child = new SkinFront(actions.Bytes, actions.Overwrite);
        skin.HorizontalAlignment = HorizontalAlignment.Center;
        var name = Ui.Ui.Text(actions.Name);
        name.HorizontalAlignment = HorizontalAlignment.Center;
        name.MaxWidth = 116;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        var chip = Ui.Ui.BtnAsync(StringTable.aFz(), null, actions.SaveSkinAsync, new[] { StringTable.F(), StringTable.ge() });
        chip.HorizontalAlignment = HorizontalAlignment.Center;
        var grid = Ui.Ui.Col(8, skin, name, chip);
        grid.Margin = new Thickness(10);
        var card = Ui.Ui.Classes<Button>(new Button { Content = grid, Width = 136, Tag = key }, new[] { StringTable.BX() });
        // Highlights a freshly built card when its skin is already the one being previewed, so a
        // rebuilt list keeps the outline.
        if (key == draftName) {
            card.Classes.Add(StringTable.si());
        }
        card.Click += actions.OnSave;
        // Registering the card here is what lets ShowSkinPreview find it; the tuple holds (hash,
        // card, save chip).
        capeTiles.Add((key, card, chip));
        if (menu.Length != 0) {
            var flyout = new MenuFlyout();
            foreach (var item in menu) {
                flyout.Items.Add(item);
            }
            card.ContextFlyout = flyout;
            var more = Ui.Ui.IconBtn(StringTable.Eq(), StringTable.afx(), null, new[] { StringTable.F(), StringTable.g() });
            more.Flyout = flyout;
            more.HorizontalAlignment = HorizontalAlignment.Right;
            more.VerticalAlignment = VerticalAlignment.Top;
            more.Margin = new Thickness(0, 4, 4, 0);
            // Both children share the Grid's single cell; the button is added second, so it is
            // drawn above the card's top-right corner.
            var overlay = new Grid();
            overlay.Children.Add(card);
            overlay.Children.Add(more);
            return overlay;
        }
        return card;
    }

    /// <summary>Shows <paramref name="bytes"/> in the preview, repainting every skin card's active outline.</summary>
    private void ShowSkinPreview(string title, byte[] bytes, bool slim) {
        string hash = Midnight.Launcher.Accounts.SkinLibrary.Hash(bytes);
        // draftName is set before the repaint, so cards built later also start out highlighted.
        draftName = hash;
        skinPreview.SetSkin(bytes, slim);
        footerLabel.Text = StringTable.afb() + title;
        foreach (var e in capeTiles) {
            // Classes.Set adds or removes the class. A card is outlined only if its hash matches
            // and it does not carry StringTable.J(). Every card with the same bytes matches, so
            // two tiles showing one skin are both outlined.
            e.Item2.Classes.Set(StringTable.si(), e.Item1 == hash && !e.Item2.Classes.Contains(StringTable.J()));
        }
    }

    /// <summary>
    /// Builds the compact row form of a skin tile. Clicking the row calls OnUploadClick. The row
    /// also goes into capeTiles, so ShowSkinPreview outlines it as well.
    /// </summary>
    private Control BuildSavedSkinTile(string title, byte[] bytes, bool slim) {
        var context = new SavedSkinContext();
        context.ModelPrefix = title;
        context.Bytes = bytes;
        context.Overwrite = slim;
        context.Owner = this;
        string key = Midnight.Launcher.Accounts.SkinLibrary.Hash(context.Bytes);
        var skin = Ui.Ui.Classes<Border>(new Border {
            Width = 26,
            Height = 40,
            Padding = new Thickness(3),
            CornerRadius = Tokens.Radius(4),
            ClipToBounds = true,
            Child = new SkinFront(context.Bytes, context.Overwrite),
        }, new[] { StringTable.bU() });
        var nm = Ui.Ui.Text(context.ModelPrefix + StringTable.afY());
        nm.VerticalAlignment = VerticalAlignment.Center;
        nm.TextTrimming = TextTrimming.CharacterEllipsis;
        nm.MaxWidth = 220;
        Button act;
        // The add button's state is fixed when the row is built: a skin already found in the
        // library gets a disabled button, any other skin gets one wired to AddSkin.
        if (Page.State.Core.SkinLibrary.Find(context.Bytes) != null) {
            act = Ui.Ui.Btn(StringTable.afy(), StringTable.H(), null, new[] { StringTable.F() });
            act.IsEnabled = false;
        } else {
            act = Ui.Ui.Btn(StringTable.afZ(), StringTable.Cv(), context.AddSkin, new[] { StringTable.F() });
        }
        var chip = Ui.Ui.BtnAsync(StringTable.aFz(), null, context.UploadAsync, new[] { StringTable.F(), StringTable.ge() });
        var grid = Ui.Ui.Cols(StringTable.afz(), skin, nm, act, chip);
        grid.ColumnSpacing = 10;
        grid.Margin = new Thickness(8, 6, 10, 6);
        var card = Ui.Ui.Classes<Button>(new Button { Content = grid, Tag = key, HorizontalAlignment = HorizontalAlignment.Left }, new[] { StringTable.BX() });
        if (key == draftName) {
            card.Classes.Add(StringTable.si());
        }
        card.Click += context.OnUploadClick;
        capeTiles.Add((key, card, chip));
        return card;
    }

    /// <summary>
    /// presetButtons is cleared first, and BuildPresetTile adds the tiles back, so the list never
    /// keeps cards from an earlier build. An empty preset list shows a placeholder state instead of
    /// the wrap panel.
    /// </summary>
    private Control BuildPresetsView() {
        Button create = Ui.Ui.BtnAsync(StringTable.aGA(), StringTable.Cv(), CreatePresetAsync, new[] { StringTable.F(), StringTable.bF() });
        create.VerticalAlignment = VerticalAlignment.Center;
        TextBlock intro = Ui.Ui.Paragraph(StringTable.aGa(), StringTable.E(), StringTable.F());
        intro.VerticalAlignment = VerticalAlignment.Center;
        Grid header = Ui.Ui.Cols(StringTable.Br(), intro, create);
        header.ColumnSpacing = 12;
        presetButtons.Clear();
        List<Midnight.Launcher.Accounts.Preset> presets = Page.State.Core.Presets.List();
        StackPanel column = Ui.Ui.Col(12, header);
        if (presets.Count == 0) {
            column.Children.Add(Ui.Ui.State(StringTable.cX(), StringTable.aGB(), StringTable.aGb(), null, false));
        } else {
            var wrap = new WrapPanel { ItemSpacing = 10, LineSpacing = 10 };
            foreach (var preset in presets) {
                wrap.Children.Add(BuildPresetTile(preset));
            }
            column.Children.Add(wrap);
        }
        // This call is not awaited, so the view is returned at once while the library refresh
        // runs.
        RefreshLibraryAsync();
        var scroll = new ScrollViewer();
        scroll.Content = column;
        return scroll;
    }

    /// <summary>
    /// The corner radius is 9 for badges of size 40 or more, otherwise 6. The icon is size × 0.46,
    /// rounded: for 42 that is 19.32, which rounds to 19.
    /// </summary>
    private static Border BuildIconBadge(string color, string icon, double size) {
        return new Border {
            Width = size,
            Height = size,
            CornerRadius = Tokens.Radius(size >= 40 ? 9 : 6),
            Background = new SolidColorBrush(Color.Parse(color)),
            Child = Icons.Themed(icon, StringTable.Nm(), Math.Round(size * .46), 2)
        };
    }

    /// <summary>Summarises what a preset puts on: skin, cape, effect, trim, elytra, shield and models.</summary>
    private static string DescribeCosmetics(Midnight.Launcher.Accounts.Preset preset) {
        var list = new List<string>();
        if (preset.HasSkin) {
            list.Add(StringTable.aGC());
        }
        if (preset.Cosmetics is { } a) {
            // A cape counts whether it comes from the cosmetics set or from a non-empty
            // MinecraftCape.
            if (a.Cape != null || !string.IsNullOrEmpty(preset.MinecraftCape)) {
                list.Add(StringTable.gX());
            }
            if (a.Effect != null) {
                list.Add(StringTable.pB());
            }
            if (a.Trim != null) {
                list.Add(StringTable.pb());
            }
            if (a.Elytra != null) {
                list.Add(StringTable.gW());
            }
            if (a.Shield != null) {
                list.Add(StringTable.gw());
            }
            // Only model slots with a non-null value are counted. A count of 1 uses the singular
            // text, and a count of 3 becomes "3" followed by StringTable.aGc().
            int num = a.Models.Count((KeyValuePair<string, string> x) => x.Value != null);
            if (num > 0) {
                list.Add(num == 1 ? StringTable.aGD() : $"{num}{StringTable.aGc()}");
            }
            // Adds the fallback text when nothing beyond the skin entry was added. For example, a
            // preset with only a skin has a list count of 1, which matches and adds it. This check
            // runs only when Cosmetics is non-null, so a preset with no cosmetics and no skin
            // yields an empty string.
            if (list.Count == (preset.HasSkin ? 1 : 0)) {
                list.Add(StringTable.aGd());
            }
        }
        // The parts are joined with the StringTable.CT() separator; an empty list gives an empty
        // string.
        return string.Join(StringTable.CT(), list);
    }

    /// <summary>
    /// Builds a 232-wide preset card with an icon badge, name, cosmetics summary and an async
    /// button wired to ActivateAsync. Its three menu entries go to OnPresetClick, OnSaveClick and
    /// OnDeleteClick on the same PresetActions. The ! operators only silence null warnings; Name,
    /// Color and Icon are used as if present.
    /// </summary>
    private Control BuildPresetTile(Midnight.Launcher.Accounts.Preset preset) {
        var v = new PresetActions();
        v.Owner = this;
        v.Preset = preset;
        TextBlock name = Ui.Ui.Text(v.Preset.Name!, StringTable.b());
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        TextBlock summary = Ui.Ui.Text(DescribeCosmetics(v.Preset), StringTable.E(), StringTable.F());
        summary.TextTrimming = TextTrimming.CharacterEllipsis;
        StackPanel text = Ui.Ui.Col(2, name, summary);
        text.VerticalAlignment = VerticalAlignment.Center;
        Grid grid = Ui.Ui.Cols(StringTable.BH(), new Control[2] {
            BuildIconBadge(v.Preset.Color!, v.Preset.Icon!, 42.0),
            text
        });
        grid.ColumnSpacing = 10;
        Button edit = Ui.Ui.BtnAsync(StringTable.aGE(), null, v.ActivateAsync, new[] { StringTable.F(), StringTable.ge() });
        edit.HorizontalAlignment = HorizontalAlignment.Left;
        StackPanel content = Ui.Ui.Col(10, grid, edit);
        content.Margin = new Thickness(10, 10, 10, 10);
        Button card = Ui.Ui.Classes<Button>(new Button {
            Content = content,
            Width = 232
        }, new[] { StringTable.BX() });
        // The selection id is the StringTable.aGe() prefix plus the preset id, so comparing
        // against the bare Id would never match.
        if (SelectedPresetId == StringTable.aGe() + v.Preset.Id) {
            card.Classes.Add(StringTable.si());
        }
        card.Click += v.OnEquipClick;
        // The tuple holds (preset id, card, activate button) for later updates to the selection
        // and buttons.
        presetButtons.Add((v.Preset.Id, card, edit));
        MenuItem item = new MenuItem { Header = StringTable.pE() };
        item.Click += v.OnPresetClick;
        MenuItem item2 = new MenuItem { Header = StringTable.aGF() };
        item2.Click += v.OnSaveClick;
        MenuItem item3 = new MenuItem { Header = StringTable.Nu() };
        item3.Click += v.OnDeleteClick;
        MenuFlyout menuFlyout = new MenuFlyout();
        menuFlyout.Items.Add(item);
        menuFlyout.Items.Add(item2);
        menuFlyout.Items.Add(item3);
        card.ContextFlyout = menuFlyout;
        // The same flyout is reachable from the right-click menu and from this button placed at
        // the card's bottom right.
        Button more = Ui.Ui.IconBtn(StringTable.Eq(), StringTable.aGf(), null, new[] { StringTable.F(), StringTable.g() });
        more.Flyout = menuFlyout;
        more.HorizontalAlignment = HorizontalAlignment.Right;
        more.VerticalAlignment = VerticalAlignment.Bottom;
        more.Margin = new Thickness(0.0, 0.0, 8, 8);
        Grid result = new Grid();
        result.Children.Add(card);
        result.Children.Add(more);
        return result;
    }

    /// <summary>
    /// Flips and saves the setting before refreshing the buttons and starting an unawaited reload.
    /// When the elytra is shown again, the preview is also sent to skinPreview.ShowBack().
    /// </summary>
    private void ToggleElytraPreview() {
        Page.State.Core.Settings.HideElytraInPreview = !Page.State.Core.Settings.HideElytraInPreview;
        Page.State.Core.SaveSettings();
        UpdateEquipButtons();
        ReloadAsync();
        if (!Page.State.Core.Settings.HideElytraInPreview) {
            skinPreview.ShowBack();
        }
    }

    /// <summary>
    /// Mirrors ToggleElytraPreview for the shield, calling ShowShield when the shield is shown
    /// again.
    /// </summary>
    private void ToggleShieldPreview() {
        Page.State.Core.Settings.HideShieldInPreview = !Page.State.Core.Settings.HideShieldInPreview;
        Page.State.Core.SaveSettings();
        UpdateEquipButtons();
        ReloadAsync();
        if (!Page.State.Core.Settings.HideShieldInPreview) {
            skinPreview.ShowShield();
        }
    }

    /// <summary>
    /// The factors 1.15 and 1/1.15 are reciprocals, so one zoom in followed by one zoom out returns
    /// to the starting scale (1.15 × 0.8696 ≈ 1).
    /// </summary>
    private void ZoomIn() {
        skinPreview.ZoomBy(1.15);
    }

    private void ZoomOut() {
        skinPreview.ZoomBy(1.0 / 1.15);
    }

    private void ResetPreviewView() {
        skinPreview.ResetView(StartYaw);
    }

    /// <summary>
    /// Ignores a null pick or an unchanged one. Otherwise it stores the choice and re-previews the
    /// selected cosmetic, if there is one, so the new armor choice is applied.
    /// </summary>
    private void OnFilterChanged(object sender, SelectionChangedEventArgs e) {
        var val = armorPicker.SelectedItem as string;
        if (val == null || val == armorSelection) {
            return;
        }
        armorSelection = val;
        var cosmetic = selectedCosmetic;
        if (cosmetic != null) {
            PreviewCosmetic(cosmetic);
        }
    }

    /// <summary>
    /// Typing refreshes the content only while the active tab equals StringTable.gc().
    /// </summary>
    private void OnSearchTextChanged(object sender, TextChangedEventArgs e) {
        if (activeTab == StringTable.gc()) {
            ShowContent(false);
        }
    }

    /// <summary>
    /// library is reset to null before Shown runs, and Shown runs only while the page is visible.
    /// </summary>
    private void HandleShown() {
        library = null;
        if (IsVisible) {
            Shown();
        }
    }

    /// <summary>
    /// Does nothing while the page is hidden or has no Services. After reloading and rebuilding the
    /// tabs, the content is refreshed only on the StringTable.cp() or StringTable.oY() tabs, with
    /// no editor open, and when activeClient differs from the current Services.
    /// </summary>
    private void RefreshOnActivate() {
        if (!IsVisible || Page.State.Services == null) {
            return;
        }
        ReloadLibraryAsync();
        RebuildTabs();
        var a = activeTab;
        bool flag;
        if (a == StringTable.cp() || a == StringTable.oY()) {
            flag = true;
        } else {
            flag = false;
        }
        if (flag && OpenEditorView == null && activeClient != Page.State.Services) {
            ShowContent(false);
        }
    }

    private bool MatchesNameFilter(Cosmetic cosmetic) {
        return MatchesSearch(cosmetic.Name!);
    }

    /// <summary>
    /// Favorites rank 0 and all others rank 1, so an ascending sort puts favorites first.
    /// </summary>
    private int SortRank(Cosmetic cosmetic) {
        return (!IsFavorite(cosmetic) ? 1 : 0);
    }

    private void RebuildLists() {
        ReloadLibraryAsync();
    }

    /// <summary>
    /// Assumes library and its Equipped data are loaded; the ! operators perform no checks.
    /// </summary>
    private bool IsEquippedCape(Cosmetic cosmetic) {
        return cosmetic.Id == library!.Equipped!.Cape;
    }

    private bool IsCapeSelected(Cosmetic cosmetic) {
        return cosmetic.Id == library!.Equipped!.Cape;
    }

    /// <summary>
    /// Requires both the type StringTable.Hu() and a matching equipped effect id.
    /// </summary>
    private bool IsEquippedEffect(Cosmetic cosmetic) {
        return cosmetic.Type == StringTable.Hu() && cosmetic.Id == library!.Equipped!.Effect;
    }

    private bool IsCapeActive(Cosmetic cosmetic) {
        return cosmetic.Id == library!.Equipped!.Cape;
    }

    private void RotateLeft() {
        NudgeLift(-0.5);
    }

    private void RotateRight() {
        NudgeLift(0.5);
    }

    /// <summary>
    /// Up and Down nudge the lift by +0.5 and -0.5 and mark the event handled; all other keys pass
    /// through untouched.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e) {
        var key = e.Key;
        bool flag;
        if (key == Avalonia.Input.Key.Up || key == Avalonia.Input.Key.Down) {
            flag = true;
        } else {
            flag = false;
        }
        if (flag) {
            NudgeLift((e.Key == Avalonia.Input.Key.Up) ? 0.5 : (-0.5));
            e.Handled = true;
        }
    }

    /// <summary>
    /// Moves focus to focusBorder, so key presses that follow go to it.
    /// </summary>
    private void OnPreviewPressed(object sender, PointerPressedEventArgs e) {
        focusBorder.Focus();
    }

    private Control BuildCapeTile(Cosmetic cosmetic) {
        return LibraryCapeTile(cosmetic, cosmetic.Id == library!.Equipped!.Cape);
    }

    private Control BuildEffectTile(Cosmetic cosmetic) {
        return MakeEffectTile(cosmetic, cosmetic.Id == library!.Equipped!.Effect);
    }

    private bool MatchesSearch(Cosmetic cosmetic) {
        return MatchesSearch(cosmetic.Name!);
    }

    private bool MatchesOfficialCape(OfficialCape cape) {
        return MatchesSearch(cape.Alias);
    }

    private void ReloadCosmetics() {
        ReloadCosmeticsAsync();
    }

    /// <summary>
    /// Places the caret after the existing text, or at 0 when the text is null.
    /// </summary>
    private void FocusSearchBox() {
        searchBox2.Focus();
        searchBox2.CaretIndex = searchBox2.Text?.Length ?? 0;
    }

    /// <summary>
    /// Passing null opens the preset editor with no existing preset.
    /// </summary>
    private Task CreatePresetAsync() {
        return OpenPresetEditorAsync(null);
    }

    /// <summary>
    /// A null id returns null without scanning. Otherwise the result is the first library cosmetic
    /// accepted by MatchesCosmeticId, or null; the context is only read here.
    /// </summary>
    private static Cosmetic? FindCosmetic(string? id, ref CapeMatchContext context) {
        var matcher = new CosmeticIdMatcher();
        matcher.CosmeticId = id;
        if (matcher.CosmeticId != null) {
            return context.Library.Cosmetics.FirstOrDefault(matcher.MatchesCosmeticId);
        }
        return null;
    }
}
