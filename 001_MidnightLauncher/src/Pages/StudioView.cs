/*
 * A scrolling studio console that lists cosmetics fetched through ServicesClient, filtered by a
 * type tab and a name search, and opens dialogs for crystal gifts, codes and bundles. RefreshAsync
 * fetches the list into the cosmetics field, and Render rebuilds listPanel from that field,
 * selectedTab and the search text on every call. Cards pass editing and previewing to the owning
 * CosmeticsPage. Price, edit, texture, delete and grant actions call a ServicesClient studio
 * method and then RefreshAsync, so the list shows the server's state rather than a local copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Midnight.Launcher.Services;
using MidnightLauncher.Design;
using Resources;

namespace MidnightLauncher.Pages;

// Studio console for wardrobe cosmetics, with codes, bundles, grants and crystal gifts.
public sealed class StudioView : UserControl {
    /// <summary>
    /// The hosting page receives every editor, preview and thumbnail request, so this view never
    /// opens an editor itself.
    /// </summary>
    private readonly CosmeticsPage owner;
    /// <summary>
    /// Render clears and refills this panel on every call, so nothing added to it survives a
    /// re-render.
    /// </summary>
    private readonly StackPanel listPanel = new() { Spacing = 10 };
    /// <summary>
    /// Holds the tab strip, which Render replaces on every call so the highlighted tab follows
    /// selectedTab.
    /// </summary>
    private readonly ContentControl tabHost = new();
    private readonly TextBox searchBox = Ui.Ui.WithSearchIcon(new TextBox {
        Text = "",
        Watermark = StringTable.mZ(),
        Width = 200,
        MaxLength = 40
    });
    /// <summary>
    /// Always sorted newest first by RefreshAsync. Render filters it in memory, so typing in the
    /// search box never contacts the server.
    /// </summary>
    private List<Cosmetic> cosmetics = [];
    /// <summary>
    /// While this holds its starting value, Render applies no type filter, shows section headings
    /// and uses a first page of 12 cards instead of 25.
    /// </summary>
    private string selectedTab = StringTable.PL();

    // Wardrobe type and the label of its section.
    private static readonly (string Type, string Label)[] Types = [
        (StringTable.ek(), StringTable.pH()), (StringTable.gv(), StringTable.ph()),
        (StringTable.Be(), StringTable.pI()), (StringTable.Hu(), StringTable.pi()),
        (StringTable.HV(), StringTable.pJ()), (StringTable.mI(), StringTable.pj())];

    public StudioView(CosmeticsPage page) {
        owner = page;

        // Wrapping is turned on and trimming off, so a long subtitle breaks across lines instead
        // of being cut short.
        TextBlock subtitle = Ui.Ui.Text(StringTable.Pl(), StringTable.E(), StringTable.F());
        subtitle.TextTrimming = TextTrimming.None;
        subtitle.TextWrapping = TextWrapping.Wrap;
        StackPanel actions = Ui.Ui.Row(6,
            Ui.Ui.BtnAsync(StringTable.PM(), StringTable.cQ(), GiveCrystalsAsync, StringTable.F()),
            Ui.Ui.BtnAsync(StringTable.cP(), StringTable.co(), CodesAsync, StringTable.F()),
            Ui.Ui.BtnAsync(StringTable.Pm(), StringTable.BF(), BundlesAsync, StringTable.F()),
            Ui.Ui.Btn(StringTable.PN(), StringTable.ao(), static () => {
                // This button only shows a static message and needs no instance state, which is
                // why the lambda can be static.
                Ui.Overlay.Current.Message(StringTable.PN(), StringTable.PV());
            }, StringTable.F(), StringTable.g()));
        actions.VerticalAlignment = VerticalAlignment.Center;
        Grid header = Ui.Ui.Cols(StringTable.Br(),
            Ui.Ui.Col(2, Ui.Ui.Text(StringTable.Pn(), StringTable.Ba()), subtitle),
            actions);
        header.ColumnSpacing = 12;

        Grid tools = new Grid {
            ColumnDefinitions = ColumnDefinitions.Parse(StringTable.PO()),
            RowDefinitions = RowDefinitions.Parse(StringTable.Po()),
            ColumnSpacing = 8,
            RowSpacing = 8
        };
        // The order of this array sets the tile layout: the loop below places items in reading
        // order, three to a row.
        Button[] buttons = [
            Btn(StringTable.ek(), StringTable.PP(), StringTable.Pp(), () => NewPaintAsync(Ui.PaintKind.Cape)),
            Btn(StringTable.iP(), StringTable.PQ(), StringTable.Pq(), () => NewPaintAsync(Ui.PaintKind.Elytra)),
            Btn(StringTable.Be(), StringTable.PR(), StringTable.Pr(), () => NewPaintAsync(Ui.PaintKind.Shield)),
            Btn(StringTable.cN(), StringTable.PS(), StringTable.Ps(), () => owner.OpenEffectEditor(null)),
            Btn(StringTable.Hv(), StringTable.PT(), StringTable.Pt(), () => owner.OpenTrimEditor(null)),
            Btn(StringTable.Fa(), StringTable.PU(), StringTable.Pu(), owner.OpenWearableEditor)
        ];
        // Each tile spans two columns. Index num goes to column num % 3 * 2 and row num / 3, so
        // indices 0..5 land at columns 0, 2, 4 on rows 0 and 1. For example, index 4 goes to
        // column 2 on row 1.
        for (int num = 0; num < buttons.Length; num++) {
            Grid.SetColumn(buttons[num], num % 3 * 2);
            Grid.SetColumnSpan(buttons[num], 2);
            Grid.SetRow(buttons[num], num / 3);
            tools.Children.Add(buttons[num]);
        }

        // Each keystroke triggers a full Render, which filters only the cosmetics already loaded.
        searchBox.TextChanged += delegate { Render(); };
        Grid filters = Ui.Ui.Cols(StringTable.Br(), tabHost, searchBox);
        filters.ColumnSpacing = 10;
        searchBox.VerticalAlignment = VerticalAlignment.Center;

        StackPanel body = new StackPanel { Spacing = 16 };
        body.Children.Add(header);
        body.Children.Add(tools);
        body.Children.Add(filters);
        body.Children.Add(listPanel);
        Content = new ScrollViewer {
            Content = body
        };
        // The view appears at once with a loading placeholder, and the first fetch runs without
        // being awaited. RefreshAsync catches only ServicesException.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Builds a tool tile: a fixed 34-pixel icon badge beside a bold title and a wrapping
    /// description. The whole tile is a stretched button that runs the action when clicked.
    /// </summary>
    private static Button Btn(string icon, string title, string text, Action action) {
        TextBlock heading = Ui.Ui.Text(title);
        heading.FontWeight = FontWeight.SemiBold;
        TextBlock detail = Ui.Ui.Text(text, StringTable.E(), StringTable.F());
        detail.TextWrapping = TextWrapping.Wrap;
        Border badge = new Border {
            Width = 34,
            Height = 34,
            CornerRadius = Tokens.Radius(8),
            Child = Ui.Icons.Themed(icon, StringTable.fx(), 17, 2)
        };
        badge.VerticalAlignment = VerticalAlignment.Center;
        Grid grid = Ui.Ui.Cols(StringTable.BH(), Ui.Ui.Classes(badge, StringTable.BF()),
            Ui.Ui.Col(1, heading, detail));
        grid.ColumnSpacing = 10;
        // Children[1] is the title and description column, centred beside the badge.
        grid.Children[1].VerticalAlignment = VerticalAlignment.Center;
        Button button = Ui.Ui.Classes(new Button {
            Content = grid,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 9)
        }, StringTable.BX());
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Reads App.State on each access, so a replaced services client is picked up by the next call.
    /// </summary>
    private ServicesClient Client => App.State.Services;

    // ─── paint ─────────────────────────────────────────────────────

    // Fresh blank canvas or one from the picture library.
    private async Task NewPaintAsync(Ui.PaintKind kind) {
        // The starting size list ignores the wing option. The wing box handler swaps it later, and
        // the confirm step reads this widths variable after any such change.
        int[] widths = Ui.PaintKinds.Widths(kind, false);
        string noun = Ui.PaintKinds.Noun(kind);
        // Preselects the fourth size, or the last size when fewer than four exist.
        ComboBox sizeBox = new ComboBox {
            ItemsSource = widths.Select(width => Ui.PaintKinds.Size(kind, width, false)).ToList(),
            SelectedIndex = Math.Min(3, widths.Length - 1),
            Width = 160
        };
        // Only non-cape kinds try to load an existing game picture, and this runs on a worker
        // thread. When the read returns null, picture stays null and the source choice is not
        // offered.
        Ui.CapeDocument? picture = kind == Ui.PaintKind.Cape
            ? null
            : await Task.Run(() => {
                byte[]? bytes = Ui.GamePictures.Read(kind);
                return bytes == null ? null : Ui.CapeImaging.Load(bytes, kind);
            });
        ComboBox sourceBox = new ComboBox {
            ItemsSource = new[] { StringTable.aGZ() + noun, StringTable.aGz() },
            SelectedIndex = 0,
            Width = 160
        };
        ComboBox wingBox = new ComboBox {
            ItemsSource = new[] { StringTable.oh(), StringTable.oI() },
            SelectedIndex = 0,
            Width = 160
        };
        // Changing the wing mode rebuilds the size list for that mode and keeps the same position,
        // clamped. For example, index 3 with a new list of two widths becomes index 1.
        wingBox.SelectionChanged += delegate {
            int selected = sizeBox.SelectedIndex;
            widths = Ui.PaintKinds.Widths(kind, wingBox.SelectedIndex == 1);
            sizeBox.ItemsSource = widths.Select(width => Ui.PaintKinds.Size(kind, width, wingBox.SelectedIndex == 1)).ToList();
            sizeBox.SelectedIndex = Math.Clamp(selected, 0, widths.Length - 1);
        };

        StackPanel form = Ui.Ui.Col(10,
            Ui.Ui.Paragraph(StringTable.agA() + noun + StringTable.aga() + Ui.PaintKinds.Size(kind, 64, false) +
                StringTable.agB(), StringTable.K(), StringTable.F()),
            Ui.Ui.SettingRow(StringTable.agb(), null, sizeBox));
        // The wing choice is shown only for elytra. For other kinds it stays at index 0, so
        // eachWing below is false.
        if (kind == Ui.PaintKind.Elytra) {
            form.Children.Add(Ui.Ui.SettingRow(StringTable.oa(), null, wingBox));
        }
        if (picture != null) {
            form.Children.Add(Ui.Ui.SettingRow(StringTable.pp(), null, sourceBox));
        }
        // Any result other than the confirm button's value, including dismissing the overlay, ends
        // the method without opening the editor.
        if (await Ui.Overlay.Current.Show(StringTable.oS() + noun, form, [
                (StringTable.pM(), StringTable.zI(), StringTable.O()),
                (StringTable.acy(), StringTable.aCl(), StringTable.bF())]) != StringTable.aCl()) {
            return;
        }

        bool eachWing = kind == Ui.PaintKind.Elytra && wingBox.SelectedIndex == 1;
        // The clamp guards against the size box having no valid selection after its items were
        // replaced.
        int size = widths[Math.Clamp(sizeBox.SelectedIndex, 0, widths.Length - 1)];
        // Source index 0 with a loaded picture means the existing game picture is resized to the
        // chosen width. Otherwise a blank document of that size is made.
        Ui.CapeDocument capeDocument = picture != null && sourceBox.SelectedIndex == 0
            ? Ui.CapeImaging.Resize(picture, size)
            : Ui.CapeDocument.New(kind, size, false);
        if (eachWing) {
            capeDocument = capeDocument.WithEachWing();
        }

        // Marked clean because nothing has been painted yet. Resuming a draft in Render sets Dirty
        // to true instead.
        capeDocument.Dirty = false;
        owner.OpenCapeEditor(capeDocument, null, null, null);
    }

    private async Task EditCapeAsync(Cosmetic cosmetic) {
        // Loads the stored image through the owner and reads it as the paint kind that matches the
        // cosmetic's type. When the download fails or the bytes won't load, the user gets a
        // message and no editor opens.
        byte[]? bytes = await owner.LoadSkinBytesAsync(cosmetic);
        Ui.CapeDocument? document = bytes == null
            ? null
            : Ui.CapeImaging.Load(bytes, Ui.PaintKinds.Of(cosmetic.Type));
        if (document == null) {
            Ui.Overlay.Current.Message(StringTable.pN() + cosmetic.Name, StringTable.aGr());
            return;
        }
        // Passing the cosmetic and its file mapping lets the editor know it is editing an existing
        // item rather than a new one.
        owner.OpenCapeEditor(document, cosmetic, CosmeticsPage.LookupFileMapping(cosmetic.Id), cosmetic.Name);
    }

    // ─── list ──────────────────────────────────────────────────────

    private async Task RefreshAsync() {
        // Replaces the list with a loading indicator. Render or the error branch clears it again
        // once the request settles.
        listPanel.Children.Clear();
        listPanel.Children.Add(Ui.Ui.Margin<Control>(Ui.Ui.Loading(StringTable.aGx()), 0, 30));
        try {
            // The property is read on the calling thread, and only the request itself runs on the
            // thread pool.
            ServicesClient client = Client;
            List<Cosmetic> all = await Task.Run(() => client.StudioListAsync(CancellationToken.None));
            // Newest items come first. Render keeps this order inside each section.
            cosmetics = all.OrderByDescending(cosmetic => cosmetic.CreatedAt).ToList();
            Render();
        } catch (ServicesException ex) {
            // On failure the list is emptied, so any later Render shows the empty state instead of
            // stale cards. A 403 status picks a different headline from other failures.
            cosmetics = [];
            listPanel.Children.Clear();
            listPanel.Children.Add(Ui.Ui.Margin<Control>(Ui.Ui.State(StringTable.dv(),
                ex.Status == 403 ? StringTable.aGy() : StringTable.aGY(), ex.Message, null, true), 0, 30));
        }
    }

    /// <summary>
    /// Rebuilds everything below the filters from current state. The order is: tab strip, an
    /// optional saved-draft row, then an empty state, a no-match state, or one card grid per type
    /// section.
    /// </summary>
    private void Render() {
        tabHost.Content = Ui.Cards.Tabs(
            new (string, string, int?)[] { (StringTable.PL(), StringTable.oC(), null) }
                .Concat(Types.Select(type => (type.Type, type.Label, (int?)null))).ToArray(),
            selectedTab, selected => {
                selectedTab = selected;
                Render();
            });
        listPanel.Children.Clear();

        (CapeEditorView.Draft Item, byte[] Item2)? saved = CapeEditorView.LoadDraft();
        if (saved.HasValue) {
            (CapeEditorView.Draft draft, byte[] png) = saved.GetValueOrDefault();
            Ui.PaintKind kind = Ui.PaintKinds.Of(draft.Kind);
            Button resume = Ui.Ui.Btn(StringTable.Pv(), StringTable.Jr(), () => {
                // The draft image is decoded only when Resume is clicked. When it fails to load,
                // the click does nothing.
                Ui.CapeDocument? capeDocument = Ui.CapeImaging.Load(png, kind);
                if (capeDocument != null) {
                    // The document is marked dirty so the editor treats the resumed work as
                    // unsaved. It is opened as a new item, with only the draft's source and name
                    // carried over.
                    capeDocument.Dirty = true;
                    owner.OpenCapeEditor(capeDocument, null, draft.Source, draft.Name);
                }
            }, StringTable.F(), StringTable.ge());
            Button discard = Ui.Ui.Btn(StringTable.PW(), null, () => {
                // Forgetting the draft and re-rendering removes this row straight away.
                CapeEditorView.ForgetDraft();
                Render();
            }, StringTable.F(), StringTable.g());
            // Kinds other than elytra and shield use the cape icon.
            string icon = kind switch {
                Ui.PaintKind.Elytra => StringTable.iP(),
                Ui.PaintKind.Shield => StringTable.Be(),
                _ => StringTable.ek()
            };
            Grid row = Ui.Ui.Cols(StringTable.Bi(),
                Ui.Icons.Duo(icon, 18, StringTable.EJ(), 2),
                Ui.Ui.Col(1,
                    Ui.Ui.Text(StringTable.Pw() + Ui.PaintKinds.Noun(kind).ToLowerInvariant() + StringTable.PX()),
                    Ui.Ui.Text(string.IsNullOrWhiteSpace(draft.Name) ? StringTable.Px() : draft.Name,
                        StringTable.E(), StringTable.F())),
                Ui.Ui.Row(6, discard, resume));
            row.ColumnSpacing = 10;
            listPanel.Children.Add(Ui.Ui.Classes(new Border {
                Child = row,
                Padding = new Thickness(12, 10)
            }, StringTable.BF()));
        }

        // This case ends Render before the search and tab filters run, so an empty library shows
        // one state however the filters are set.
        if (cosmetics.Count == 0) {
            listPanel.Children.Add(Ui.Ui.Margin<Control>(
                Ui.Ui.State(StringTable.ek(), StringTable.PY(), StringTable.Py(), null, false), 0, 30));
            return;
        }

        // A null text box value falls back to StringTable.O(). Surrounding spaces are ignored, so
        // "  cape " searches for "cape".
        string query = searchBox.Text?.Trim() ?? StringTable.O();
        // A cosmetic passes when the tab is the unfiltered starting value or equals its Type, and
        // when its name contains the query, ignoring case.
        List<Cosmetic> matches = cosmetics.Where(cosmetic =>
            (selectedTab == StringTable.PL() || cosmetic.Type == selectedTab) &&
            (query.Length == 0 || cosmetic.Name.Contains(query, StringComparison.OrdinalIgnoreCase))).ToList();
        // The message names the query only when a query was typed. Otherwise the tab alone
        // explains the missing results.
        if (matches.Count == 0) {
            listPanel.Children.Add(Ui.Ui.Margin<Control>(Ui.Ui.State(StringTable.iT(), StringTable.PZ(),
                query.Length > 0 ? StringTable.pA() + query + StringTable.pa() : StringTable.Pz(), null, false), 0, 30));
            return;
        }

        // The unfiltered view shows several sections, so each one starts smaller, at 12, than a
        // single-type view, at 25.
        int pageSize = selectedTab == StringTable.PL() ? 12 : 25;
        // Sections follow the order of Types. A matching cosmetic whose Type equals no entry in
        // Types is never shown.
        foreach ((string type, string label) in Types) {
            List<Cosmetic> ofType = matches.Where(cosmetic => cosmetic.Type == type).ToList();
            if (ofType.Count == 0) {
                continue;
            }

            Ui.ColumnGrid grid = new Ui.ColumnGrid {
                MinItemWidth = 156,
                Spacing = 10,
                MaxColumns = 8,
                Margin = new Thickness(0, 0, 12, 0)
            };
            // Headings are added only in the unfiltered view. A single-type view shows its grid
            // with no label.
            if (selectedTab == StringTable.PL()) {
                listPanel.Children.Add(Ui.Ui.Section(label));
            }
            listPanel.Children.Add(grid);

            // Each section keeps its own shown count and "more" button, captured by ShowNext
            // below.
            int shown = 0;
            Button? more = null;

            // Adds the next count cards and replaces the "more" button right after this section's
            // grid. For example, 30 items with a page of 12 show 12 and a button for 18. Clicking
            // it adds the remaining 18 and removes the button. With 40 items the first button
            // offers 25, because the offer is capped at 25.
            void ShowNext(int count) {
                foreach (Cosmetic cosmetic in ofType.Skip(shown).Take(count)) {
                    grid.Children.Add(CreateCard(cosmetic));
                }
                // Min stops shown from going past the item count when the final page is short.
                shown = Math.Min(ofType.Count, shown + count);
                int left = ofType.Count - shown;
                if (more != null) {
                    listPanel.Children.Remove(more);
                }
                more = null;
                if (left <= 0) {
                    return;
                }
                more = Ui.Ui.Btn(StringTable.aGG() + Math.Min(25, left) + StringTable.aGg(), null,
                    () => ShowNext(25), StringTable.F());
                more.HorizontalAlignment = HorizontalAlignment.Center;
                // The button is placed right after this section's grid, not at the end of the
                // list, so it stays under the section it expands.
                listPanel.Children.Insert(listPanel.Children.IndexOf(grid) + 1, more);
            }

            ShowNext(pageSize);
        }
    }

    /// <summary>
    /// Builds one cosmetic tile: a preview sized by type, name, a meta line, a price line, a
    /// type-specific primary button and a menu button. Clicking the tile itself previews or applies
    /// the cosmetic.
    /// </summary>
    private Button CreateCard(Cosmetic cosmetic) {
        Control preview;
        // Effects use a live thumbnail when the cosmetic has an effect and an icon when it
        // doesn't. Trims use the page's swatch. All other types start with a spinner that an owner
        // loader fills in the background.
        if (cosmetic.Type == StringTable.Hu()) {
            preview = Ui.Ui.Classes(new Border {
                Width = 70,
                Height = 108,
                CornerRadius = Tokens.Radius(6),
                ClipToBounds = true,
                Child = cosmetic.Effect != null
                    ? new Ui.EffectThumb(cosmetic.Effect)
                    : Ui.Icons.Themed(StringTable.cN(), StringTable.BW(), 16, 2)
            }, StringTable.bU());
        } else if (cosmetic.Type == StringTable.HV()) {
            preview = CosmeticsPage.Swatch(cosmetic, 70, 108);
        } else {
            Border frame = Ui.Ui.Classes(new Border {
                Width = cosmetic.Type == StringTable.mI() ? 96 : 70,
                Height = cosmetic.Type == StringTable.mI() ? 96 : 108,
                CornerRadius = Tokens.Radius(6),
                ClipToBounds = true,
                Child = Ui.Ui.Spinner(14)
            }, StringTable.bU());
            if (cosmetic.Type == StringTable.mI()) {
                _ = owner.LoadModelThumbnailAsync(frame, cosmetic);
            } else {
                _ = owner.LoadCapeThumbnailAsync(frame, cosmetic);
            }

            preview = frame;
        }

        // The fixed 108-pixel holder keeps name rows level across cards, whatever the preview's
        // own height.
        Border holder = new Border {
            Height = 108,
            Child = preview
        };
        preview.HorizontalAlignment = HorizontalAlignment.Center;
        preview.VerticalAlignment = VerticalAlignment.Center;

        TextBlock name = Ui.Ui.Text(cosmetic.Name);
        name.FontWeight = FontWeight.SemiBold;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.HorizontalAlignment = HorizontalAlignment.Center;
        name.MaxWidth = 140;
        Ui.Ui.Tip(name, cosmetic.Name);

        string kind = cosmetic.Type switch {
            _ when cosmetic.Type == StringTable.Hu() => StringTable.pB(),
            _ when cosmetic.Type == StringTable.HV() => StringTable.pb(),
            _ when cosmetic.Type == StringTable.mI() => Wearables.SlotLabel(cosmetic.Slot),
            _ when cosmetic.Type == StringTable.gv() => StringTable.gW(),
            _ when cosmetic.Type == StringTable.Be() => StringTable.gw(),
            _ => StringTable.gX()
        };
        // Items whose Availability equals StringTable.pC() show a fixed label. Others show a
        // pluralised count of their grants.
        string reach = cosmetic.Availability == StringTable.pC() ? StringTable.pD() :
            Ui.Ui.Plural(cosmetic.Grants, StringTable.DK(), StringTable.pc());
        TextBlock meta = Ui.Ui.Text(kind + StringTable.CT() + reach, StringTable.E(), StringTable.F());
        meta.HorizontalAlignment = HorizontalAlignment.Center;
        meta.TextTrimming = TextTrimming.CharacterEllipsis;
        meta.MaxWidth = 140;

        // A missing price shows a fallback text in a different style, so unpriced items stand out.
        string price = cosmetic.Price is long crystals ? ShopView.Crystals(crystals) : StringTable.pd();
        TextBlock cost = Ui.Ui.Text(price, cosmetic.Price.HasValue ? StringTable.K() : StringTable.E(), StringTable.F());
        cost.HorizontalAlignment = HorizontalAlignment.Center;

        // The primary button opens the matching editor: effect or trim editor, the name and
        // availability dialog for StringTable.mI() items, and the cape paint editor for every
        // other type.
        Button primary = cosmetic.Type switch {
            _ when cosmetic.Type == StringTable.Hu() => Ui.Ui.Btn(StringTable.pE(), StringTable.Jr(),
                () => owner.OpenEffectEditor(cosmetic), StringTable.F(), StringTable.ge()),
            _ when cosmetic.Type == StringTable.HV() => Ui.Ui.Btn(StringTable.pE(), StringTable.Jr(),
                () => owner.OpenTrimEditor(cosmetic), StringTable.F(), StringTable.ge()),
            _ when cosmetic.Type == StringTable.mI() => Ui.Ui.Btn(StringTable.pe(), StringTable.EB(),
                () => EditCosmeticAsync(cosmetic), StringTable.F(), StringTable.ge()),
            _ => Ui.Ui.Btn(StringTable.pE(), StringTable.Jr(),
                () => EditCapeAsync(cosmetic), StringTable.F(), StringTable.ge())
        };

        Button menuButton = Ui.Ui.IconBtn(StringTable.Eq(), StringTable.nZ(), null, StringTable.F());
        // A new menu is built on each click, so its entries match the cosmetic's current price and
        // type.
        menuButton.Click += (_, e) => {
            MenuFlyout menu = new MenuFlyout();

            void AddItem(string header, Action action) {
                MenuItem item = new MenuItem { Header = header };
                item.Click += (_, _) => action();
                menu.Items.Add(item);
            }

            AddItem(StringTable.pc(), () => GrantsAsync(cosmetic));
            // The price entry's label depends on whether the item already has a price. Both labels
            // open the same dialog.
            AddItem(cosmetic.Price.HasValue ? StringTable.aGh() : StringTable.aGH(), () => SetPriceAsync(cosmetic));
            // Renaming and availability changes from the menu are offered only for these three
            // types. Items of the StringTable.mI() type reach the same dialog through their
            // primary button.
            if (cosmetic.Type == StringTable.ek() || cosmetic.Type == StringTable.gv() || cosmetic.Type == StringTable.Be()) {
                AddItem(StringTable.aGI(), () => EditCosmeticAsync(cosmetic));
            }
            if (cosmetic.Type == StringTable.ek()) {
                AddItem(StringTable.aGi(), () => ReplaceTextureAsync(cosmetic));
            }
            menu.Items.Add(new Separator());
            AddItem(StringTable.Nu(), () => DeleteAsync(cosmetic));
            menu.ShowAt(menuButton);
            // The menu button sits inside the card button. Marking the click handled keeps it from
            // also firing the card's Click.
            e.Handled = true;
        };

        StackPanel buttons = Ui.Ui.Row(6, primary, menuButton);
        buttons.HorizontalAlignment = HorizontalAlignment.Center;
        StackPanel content = Ui.Ui.Col(6, holder, Ui.Ui.Col(1, name, meta, cost), buttons);
        content.Margin = new Thickness(10);
        Button card = Ui.Ui.Classes(new Button {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        }, StringTable.BX());
        // The card click only previews or applies locally and never calls the server directly.
        // Trims are the exception: their click opens the trim editor.
        card.Click += (_, _) => {
            if (cosmetic.Type == StringTable.Hu()) {
                owner.PreviewEffectSpec(cosmetic.Effect);
            } else if (cosmetic.Type == StringTable.HV()) {
                owner.OpenTrimEditor(cosmetic);
            } else if (cosmetic.Type == StringTable.mI()) {
                _ = PreviewWearableAsync(cosmetic);
            } else {
                owner.ApplyCosmeticAsync(cosmetic);
            }
        };
        return card;
    }

    // ─── wardrobe ──────────────────────────────────────────────────

    private async Task PreviewWearableAsync(Cosmetic cosmetic) {
        // Applies the model only when both the skin bytes and a model are present. Otherwise the
        // click has no visible effect.
        byte[]? skin = await owner.LoadSkinBytesAsync(cosmetic);
        if (skin != null && cosmetic.Model != null) {
            owner.ApplySkinData(cosmetic.Model, skin);
        }
    }

    private async Task SetPriceAsync(Cosmetic cosmetic) {
        // The switch starts on when the item has a price, and the amount box is prefilled with
        // that price.
        Ui.Switch forSale = new Ui.Switch {
            IsChecked = cosmetic.Price.HasValue
        };
        TextBox amountBox = new TextBox {
            Watermark = StringTable.Mj(),
            Width = 140,
            Text = cosmetic.Price?.ToString() ?? StringTable.O()
        };
        StackPanel form = Ui.Ui.Col(10,
            Ui.Ui.Paragraph(StringTable.agF(), StringTable.K(), StringTable.F()),
            Ui.Ui.SettingRow(StringTable.Mk(), null, forSale),
            Ui.Ui.SettingRow(StringTable.aFD(), null, amountBox));
        if (await Ui.Overlay.Current.Show(StringTable.agf() + cosmetic.Name, form, [
                (StringTable.pM(), StringTable.zI(), StringTable.O()),
                (StringTable.Cy(), StringTable.aCl(), StringTable.bF())]) != StringTable.aCl()) {
            return;
        }

        // Turning the switch off leaves price null, which is sent as-is, so the server gets no
        // price.
        int? price = null;
        if (forSale.IsChecked.GetValueOrDefault()) {
            // StringTable.bl() is stripped before parsing, and the amount must lie between 1 and
            // 1,000,000. For example, 0 or 2,000,000 shows the error and nothing is sent.
            if (!int.TryParse(amountBox.Text?.Replace(StringTable.bl(), StringTable.O()).Trim(), out int value) ||
                value < 1 || value > 1000000) {
                Ui.Overlay.Current.Message(StringTable.agf() + cosmetic.Name, StringTable.MK());
                return;
            }
            price = value;
        }

        try {
            await Client.StudioSetPriceAsync(cosmetic.Id, price, CancellationToken.None);
            // The toast fires only when a price was set on an item whose Availability equals
            // StringTable.pC().
            if (price.HasValue && cosmetic.Availability == StringTable.pC()) {
                App.State.Toast(cosmetic.Name + StringTable.agG(), StringTable.e(), null);
            }
            await RefreshAsync();
        } catch (ServicesException ex) {
            Ui.Overlay.Current.Message(StringTable.aFe(), ex.Message);
        }
    }

    private async Task EditCosmeticAsync(Cosmetic cosmetic) {
        TextBox nameBox = new TextBox {
            Text = cosmetic.Name,
            MaxLength = 32
        };
        // The two options share one group name, so exactly one stays checked. Each starts from the
        // cosmetic's current Availability.
        RadioButton publicOption = new RadioButton {
            Content = StringTable.pK(),
            GroupName = StringTable.aGR(),
            IsChecked = cosmetic.Availability == StringTable.pC()
        };
        RadioButton grantedOption = new RadioButton {
            Content = StringTable.pL(),
            GroupName = StringTable.aGR(),
            IsChecked = cosmetic.Availability != StringTable.pC()
        };
        StackPanel form = Ui.Ui.Col(10,
            Ui.Ui.Col(6, Ui.Ui.Text(StringTable.Cx(), StringTable.K(), StringTable.F()), nameBox),
            Ui.Ui.Col(4, Ui.Ui.Text(StringTable.pc(), StringTable.K(), StringTable.F()), grantedOption, publicOption));
        if (await Ui.Overlay.Current.Show(StringTable.pN() + cosmetic.Name, form, [
                (StringTable.pM(), StringTable.zI(), StringTable.O()),
                (StringTable.Cy(), StringTable.aCl(), StringTable.bF())]) != StringTable.aCl()) {
            return;
        }

        try {
            // The name is trimmed and may be null when the box is empty. Availability is sent as
            // StringTable.pC() for the public option and StringTable.aFd() otherwise.
            await Client.StudioUpdateAsync(cosmetic.Id, nameBox.Text?.Trim(),
                publicOption.IsChecked.GetValueOrDefault() ? StringTable.pC() : StringTable.aFd(),
                CancellationToken.None);
            // The owner's library is reset before re-fetching, so other views built from it pick
            // up the change too.
            owner.ResetLibrary();
            await RefreshAsync();
        } catch (ServicesException ex) {
            Ui.Overlay.Current.Message(StringTable.aFe(), ex.Message);
        }
    }

    private async Task CreateCapeAsync() {
        // Returns when the pick was cancelled or the picture failed validation.
        byte[]? png = await PickPictureAsync();
        if (png == null) {
            return;
        }
        // The padded picture is applied as a local preview before any naming dialog. The upload
        // further down sends png as it was picked.
        await owner.ApplyCosmeticAsync(null, PadLegacyCape(png), false);

        TextBox nameBox = new TextBox {
            Watermark = StringTable.aGV(),
            MaxLength = 32
        };
        RadioButton publicOption = new RadioButton {
            Content = StringTable.pK(),
            GroupName = StringTable.aFb(),
            IsChecked = false
        };
        // New items start with the granted option checked, so they are not public unless the user
        // chooses that.
        RadioButton grantedOption = new RadioButton {
            Content = StringTable.pL(),
            GroupName = StringTable.aFb(),
            IsChecked = true
        };
        StackPanel form = Ui.Ui.Col(10,
            Ui.Ui.Paragraph(StringTable.aGv(), StringTable.K()),
            Ui.Ui.Col(6, Ui.Ui.Text(StringTable.Cx(), StringTable.K(), StringTable.F()), nameBox),
            Ui.Ui.Col(4, Ui.Ui.Text(StringTable.pc(), StringTable.K(), StringTable.F()), grantedOption, publicOption));
        if (await Ui.Overlay.Current.Show(StringTable.aGW(), form, [
                (StringTable.pM(), StringTable.zI(), StringTable.O()),
                (StringTable.Cy(), StringTable.aCl(), StringTable.bF())]) != StringTable.aCl()) {
            return;
        }
        // A blank name is refused only after the dialog is confirmed. The user must start over.
        if (string.IsNullOrWhiteSpace(nameBox.Text)) {
            Ui.Overlay.Current.Message(StringTable.aGW(), StringTable.aGw());
            return;
        }

        try {
            // The type argument is the cape type, so uploads through this path always create
            // capes.
            Cosmetic created = await Client.StudioCreateAsync(nameBox.Text.Trim(),
                publicOption.IsChecked.GetValueOrDefault() ? StringTable.pC() : StringTable.aFd(),
                png, CancellationToken.None, StringTable.ek());
            App.State.Toast(created.Name + StringTable.aGX(), StringTable.aQ(), null);
            owner.ResetLibrary();
            await RefreshAsync();
        } catch (ServicesException ex) {
            Ui.Overlay.Current.Message(StringTable.aFe(), ex.Message);
        }
    }

    private async Task ReplaceTextureAsync(Cosmetic cosmetic) {
        byte[]? png = await PickPictureAsync();
        if (png == null) {
            return;
        }
        // The new texture is previewed before the user confirms. Declining at the prompt below
        // skips only the upload.
        await owner.ApplyCosmeticAsync(null, png, false);
        if (!await Ui.Overlay.Current.Confirm(StringTable.aGi(),
                StringTable.agg() + cosmetic.Name + StringTable.agH(), StringTable.agh(), false)) {
            return;
        }

        try {
            await Client.StudioReplaceTextureAsync(cosmetic.Id, png, CancellationToken.None);
            // The app-wide change notice is sent before the library reset and re-fetch.
            App.State.CosmeticsChangedNow();
            owner.ResetLibrary();
            await RefreshAsync();
        } catch (ServicesException ex) {
            Ui.Overlay.Current.Message(StringTable.agI(), ex.Message);
        }
    }

    private async Task DeleteAsync(Cosmetic cosmetic) {
        // The confirmation title follows the item's type, matching the labels used on the cards.
        string title = cosmetic.Type switch {
            _ when cosmetic.Type == StringTable.Hu() => StringTable.aGN(),
            _ when cosmetic.Type == StringTable.HV() => StringTable.aGn(),
            _ when cosmetic.Type == StringTable.mI() => StringTable.aGO(),
            _ when cosmetic.Type == StringTable.gv() => StringTable.aGo(),
            _ when cosmetic.Type == StringTable.Be() => StringTable.aGP(),
            _ => StringTable.aGp()
        };
        if (!await Ui.Overlay.Current.Confirm(title,
                StringTable.acZ() + cosmetic.Name + StringTable.aGQ(), StringTable.Nu(), true)) {
            return;
        }

        try {
            // Deletion is by id. On failure the list is not refreshed and an error message is
            // shown instead.
            await Client.StudioDeleteAsync(cosmetic.Id, CancellationToken.None);
            owner.ResetLibrary();
            await RefreshAsync();
        } catch (ServicesException ex) {
            Ui.Overlay.Current.Message(StringTable.aGq(), ex.Message);
        }
    }

    private async Task GrantsAsync(Cosmetic cosmetic) {
        // This panel lives as long as the dialog. LoadGrantsAsync clears and refills it after
        // every grant or revoke.
        StackPanel grantsPanel = Ui.Ui.Col(4);
        TextBox userBox = new TextBox {
            Watermark = StringTable.aGS(),
            Width = 220
        };

        // Fetches the current grants and builds one row per user with a revoke button. When none
        // exist, it explains why, and the text depends on whether the item's Availability equals
        // StringTable.pC().
        async Task LoadGrantsAsync() {
            grantsPanel.Children.Clear();
            try {
                List<UserRef> users = await Client.StudioGrantsAsync(cosmetic.Id, CancellationToken.None);
                foreach (UserRef user in users) {
                    Button revoke = Ui.Ui.IconBtn(StringTable.f(), StringTable.apR(), null, StringTable.F(), StringTable.g());
                    // Revoke errors only produce a toast. The list reloads either way, so it shows
                    // what the server now holds.
                    revoke.Click += async (_, _) => {
                        try {
                            await Client.StudioRevokeAsync(cosmetic.Id, user.Uuid, CancellationToken.None);
                        } catch (ServicesException ex) {
                            App.State.Toast(ex.Message, StringTable.Bl(), null);
                        }
                        await LoadGrantsAsync();
                    };
                    Grid row = Ui.Ui.Cols(StringTable.Bi(), Ui.Avatars.Head(user.Uuid, 22, 4), Ui.Ui.Text(user.Name), revoke);
                    row.ColumnSpacing = 8;
                    grantsPanel.Children.Add(row);
                }
                if (users.Count == 0) {
                    grantsPanel.Children.Add(Ui.Ui.Text(
                        cosmetic.Availability == StringTable.pC() ? StringTable.apS() : StringTable.apr(),
                        StringTable.E(), StringTable.F()));
                }
            } catch (ServicesException ex) {
                grantsPanel.Children.Add(Ui.Ui.Text(ex.Message, StringTable.Bl()));
            }
        }

        async Task GrantAsync() {
            // An empty or blank user box does nothing and triggers no reload.
            if (string.IsNullOrWhiteSpace(userBox.Text)) {
                return;
            }
            try {
                UserRef user = await Client.StudioGrantAsync(cosmetic.Id, userBox.Text.Trim(), CancellationToken.None);
                App.State.Toast(user.Name + StringTable.apq() + cosmetic.Name + StringTable.fj(), StringTable.aQ(), null);
                // The box is cleared only on success, so a failed name stays there to be
                // corrected.
                userBox.Text = StringTable.O();
            } catch (ServicesException ex) {
                App.State.Toast(ex.Message, StringTable.Bl(), null);
            }
            await LoadGrantsAsync();
        }

        Button grant = Ui.Ui.BtnAsync(StringTable.Cp(), StringTable.Cv(), GrantAsync, StringTable.bF());
        // The first load is awaited before the dialog opens, so it never appears empty while
        // loading.
        await LoadGrantsAsync();
        StackPanel body = Ui.Ui.Col(10,
            Ui.Ui.Paragraph(StringTable.agC(), StringTable.E(), StringTable.F()),
            Ui.Ui.Row(8, userBox, grant),
            new ScrollViewer { Content = grantsPanel, MaxHeight = 260 });
        await Ui.Overlay.Current.Show(StringTable.agc() + cosmetic.Name, body, [
            (StringTable.gj(), StringTable.FQ(), StringTable.bF())]);
        // Refreshing after the dialog closes updates the grant counts shown on the cards.
        await RefreshAsync();
    }

    // ─── crystals, codes and bundles ───────────────────────────────

    private async Task GiveCrystalsAsync() {
        TextBox userBox = new TextBox {
            Watermark = StringTable.aGS(),
            Width = 220
        };
        TextBox amountBox = new TextBox {
            Watermark = StringTable.Mj(),
            Width = 140
        };
        TextBox noteBox = new TextBox {
            Watermark = StringTable.XD(),
            Width = 260,
            MaxLength = 80
        };
        StackPanel form = Ui.Ui.Col(10,
            Ui.Ui.Paragraph(StringTable.aGs(), StringTable.K(), StringTable.F()),
            Ui.Ui.SettingRow(StringTable.Zw(), null, userBox),
            Ui.Ui.SettingRow(StringTable.Mj(), null, amountBox),
            Ui.Ui.SettingRow(StringTable.XD(), StringTable.aGT(), noteBox));
        if (await Ui.Overlay.Current.Show(StringTable.PM(), form, [
                (StringTable.pM(), StringTable.zI(), StringTable.O()),
                (StringTable.Cp(), StringTable.aCl(), StringTable.bF())]) != StringTable.aCl()) {
            return;
        }
        // A blank user name ends the method silently after the dialog was confirmed.
        if (string.IsNullOrWhiteSpace(userBox.Text)) {
            return;
        }
        // StringTable.bl() is stripped before parsing. The amount must be nonzero with a magnitude
        // of at most 1,000,000, so -500 passes as a negative amount and 0 is refused.
        if (!int.TryParse(amountBox.Text?.Replace(StringTable.bl(), StringTable.O()).Trim(), out int crystals) ||
            crystals == 0 || Math.Abs(crystals) > 1000000) {
            Ui.Overlay.Current.Message(StringTable.PM(), StringTable.aGt());
            return;
        }

        try {
            // A blank note is sent as null instead of an empty text. The toast reports the balance
            // the server returns.
            CrystalsGiven given = await Client.StudioGiveCrystalsAsync(userBox.Text.Trim(), crystals,
                string.IsNullOrWhiteSpace(noteBox.Text) ? null : noteBox.Text.Trim(), CancellationToken.None);
            App.State.Toast(given.Name + StringTable.CJ() + ShopView.Crystals(given.Balance) + StringTable.aGU(),
                StringTable.aQ(), null);
        } catch (ServicesException ex) {
            Ui.Overlay.Current.Message(StringTable.aGu(), ex.Message);
        }
    }

    private async Task CodesAsync() {
        StackPanel codesPanel = Ui.Ui.Col(6);
        // When the list request fails the error is swallowed, and the cosmetic picker offers only
        // its first fixed entry.
        List<Cosmetic> all = [];
        try {
            all = await Client.StudioListAsync(CancellationToken.None);
        } catch (ServicesException) {
        }

        TextBox codeBox = new TextBox {
            Watermark = StringTable.wd(),
            MaxLength = 32
        };
        TextBox crystalsBox = new TextBox {
            Watermark = StringTable.Mj()
        };
        // Entry 0 is a fixed first choice and the rest follow the order of all, so picker index i
        // matches all[i - 1].
        ComboBox cosmeticBox = new ComboBox {
            Height = 30,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = new[] { StringTable.we() }.Concat(all.Select(cosmetic => cosmetic.Name)).ToList(),
            SelectedIndex = 0
        };
        TextBox usesBox = new TextBox {
            Watermark = StringTable.wE()
        };
        TextBox expiryBox = new TextBox {
            Watermark = StringTable.s()
        };

        // Rebuilds the code rows from the server. Each row shows rewards, redemptions, remaining
        // uses and expiry, with copy and remove buttons. The remove button reloads the list after
        // its request, even if it failed.
        async Task LoadCodesAsync() {
            codesPanel.Children.Clear();
            try {
                List<StudioCode> codes = await Client.StudioCodesAsync(CancellationToken.None);
                foreach (StudioCode code in codes) {
                    List<string> rewards = [];
                    // Crystals are listed only when positive, and the cosmetic only when named. A
                    // code with neither shows an empty reward part.
                    if (code.Crystals > 0) {
                        rewards.Add(ShopView.Crystals(code.Crystals));
                    }
                    if (code.CosmeticName != null) {
                        rewards.Add(code.CosmeticName);
                    }
                    string uses = code.UsesLeft is long left
                        ? left.ToString(StringTable.BP()) + StringTable.apO()
                        : StringTable.apn();
                    // Expiry is converted to local time before formatting. A code without one gets
                    // a fixed text.
                    string expiry = code.ExpiresAt is DateTime expiresAt
                        ? StringTable.Xo() + expiresAt.ToLocalTime().ToString(StringTable.apP())
                        : StringTable.apo();

                    Button copy = Ui.Ui.IconBtn(StringTable.dG(), StringTable.df(), null, StringTable.F(), StringTable.g());
                    copy.Click += async (_, _) => {
                        // When no clipboard is available the copy is skipped, but the confirmation
                        // toast still appears.
                        IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                        if (clipboard != null) {
                            await clipboard.SetTextAsync(code.Code);
                        }
                        App.State.Toast(StringTable.apQ(), StringTable.aQ(), null);
                    };
                    Button remove = Ui.Ui.IconBtn(StringTable.Er(), StringTable.Nu(), null,
                        StringTable.F(), StringTable.g(), StringTable.bD());
                    remove.Click += async (_, _) => {
                        try {
                            await Client.StudioDeleteCodeAsync(code.Code, CancellationToken.None);
                        } catch (ServicesException ex) {
                            App.State.Toast(ex.Message, StringTable.Bl(), null);
                        }
                        await LoadCodesAsync();
                    };

                    StackPanel info = Ui.Ui.Col(1,
                        Ui.Ui.Text(code.Code),
                        Ui.Ui.Text(string.Join(StringTable.lT(), rewards) + StringTable.CT() +
                            code.Redeemed.ToString(StringTable.BP()) + StringTable.app() + uses +
                            StringTable.CT() + expiry, StringTable.E(), StringTable.F()));
                    Grid row = Ui.Ui.Cols(StringTable.Br(), info, Ui.Ui.Row(4, copy, remove));
                    row.ColumnSpacing = 8;
                    codesPanel.Children.Add(row);
                }
                if (codes.Count == 0) {
                    codesPanel.Children.Add(Ui.Ui.Text(StringTable.wJ(), StringTable.E(), StringTable.F()));
                }
            } catch (ServicesException ex) {
                codesPanel.Children.Add(Ui.Ui.Text(ex.Message, StringTable.Bl()));
            }
        }

        async Task CreateCodeAsync() {
            // Text that won't parse gives 0 crystals, because TryParse leaves its out value at
            // zero. Uses and expiry become null instead.
            int.TryParse(crystalsBox.Text?.Replace(StringTable.bl(), StringTable.O()).Trim(), out int crystals);
            int? uses = int.TryParse(usesBox.Text?.Trim(), out int usesValue) ? usesValue : null;
            int? expiry = int.TryParse(expiryBox.Text?.Trim(), out int expiryValue) ? expiryValue : null;
            // Index 0 means no cosmetic. Otherwise the index is shifted by one to skip the fixed
            // first entry, so index 3 picks all[2].
            string? cosmeticId = cosmeticBox.SelectedIndex > 0 ? all[cosmeticBox.SelectedIndex - 1].Id : null;
            try {
                // The code text is sent as typed, even when empty. Only the code box is cleared
                // after success, so the other fields can be reused for the next code.
                StudioCode code = await Client.StudioCreateCodeAsync(codeBox.Text, crystals, cosmeticId, uses, expiry,
                    CancellationToken.None);
                App.State.Toast(StringTable.apm() + code.Code + StringTable.apN(), StringTable.aQ(), null);
                codeBox.Text = StringTable.O();
                await LoadCodesAsync();
            } catch (ServicesException ex) {
                App.State.Toast(ex.Message, StringTable.Bl(), null);
            }
        }

        Button create = Ui.Ui.BtnAsync(StringTable.wF(), StringTable.Cv(), CreateCodeAsync, StringTable.bF());
        // The code list loads before the dialog opens. The dialog's only button closes it.
        await LoadCodesAsync();
        Grid first = Ui.Ui.Cols(StringTable.aGl(), codeBox, crystalsBox);
        first.ColumnSpacing = 8;
        Grid second = Ui.Ui.Cols(StringTable.aGM(), cosmeticBox, usesBox, expiryBox);
        second.ColumnSpacing = 8;
        create.HorizontalAlignment = HorizontalAlignment.Left;
        StackPanel form = Ui.Ui.Col(8,
            Ui.Ui.Text(StringTable.wg(), StringTable.K()),
            first,
            second,
            Ui.Ui.Paragraph(StringTable.aGm(), StringTable.E(), StringTable.F()),
            create);
        StackPanel body = Ui.Ui.Col(12, form, new ScrollViewer { Content = codesPanel, MaxHeight = 280 });
        await Ui.Overlay.Current.Show(StringTable.cP(), body, [
            (StringTable.gj(), StringTable.FQ(), StringTable.bF())]);
    }

    private async Task BundlesAsync() {
        StackPanel bundlesPanel = Ui.Ui.Col(6);
        List<Cosmetic> all = [];
        try {
            // A failed fetch leaves all empty, and the picker is replaced by a paragraph further
            // down.
            all = await Client.StudioListAsync(CancellationToken.None);
        } catch (ServicesException) {
        }

        TextBox nameBox = new TextBox {
            Watermark = StringTable.Cx(),
            MaxLength = 32
        };
        TextBox priceBox = new TextBox {
            Watermark = StringTable.Mj()
        };
        WrapPanel picks = new WrapPanel {
            ItemSpacing = 10,
            LineSpacing = 2
        };
        // A set of ids that the checkboxes keep in step as they are ticked and unticked. A HashSet
        // absorbs repeated adds.
        HashSet<string> selectedIds = [];
        foreach (Cosmetic cosmetic in all) {
            CheckBox box = new CheckBox {
                Content = cosmetic.Name
            };
            box.IsCheckedChanged += delegate {
                if (box.IsChecked.GetValueOrDefault()) {
                    selectedIds.Add(cosmetic.Id);
                } else {
                    selectedIds.Remove(cosmetic.Id);
                }
            };
            picks.Children.Add(box);
        }

        // Rebuilds the bundle rows. Each row shows the price, an optional worth, the item names
        // and a remove button that reloads the list after its request.
        async Task LoadBundlesAsync() {
            bundlesPanel.Children.Clear();
            try {
                List<Bundle> bundles = await Client.StudioBundlesAsync(CancellationToken.None);
                foreach (Bundle bundle in bundles) {
                    Button remove = Ui.Ui.IconBtn(StringTable.Er(), StringTable.Nu(), null,
                        StringTable.F(), StringTable.g(), StringTable.bD());
                    remove.Click += async (_, _) => {
                        try {
                            await Client.StudioDeleteBundleAsync(bundle.Id, CancellationToken.None);
                        } catch (ServicesException ex) {
                            App.State.Toast(ex.Message, StringTable.Bl(), null);
                        }
                        await LoadBundlesAsync();
                    };
                    string worth = bundle.Worth is long value
                        ? StringTable.apl() + ShopView.Crystals(value)
                        : StringTable.O();
                    StackPanel info = Ui.Ui.Col(1,
                        Ui.Ui.Text(bundle.Name),
                        Ui.Ui.Text(ShopView.Crystals(bundle.Price) + worth + StringTable.CT() +
                            string.Join(StringTable.kK(), bundle.Items.Select(item => item.Name)),
                            StringTable.E(), StringTable.F()));
                    Grid row = Ui.Ui.Cols(StringTable.Br(), info, remove);
                    row.ColumnSpacing = 8;
                    bundlesPanel.Children.Add(row);
                }
                if (bundles.Count == 0) {
                    bundlesPanel.Children.Add(Ui.Ui.Text(StringTable.apM(), StringTable.E(), StringTable.F()));
                }
            } catch (ServicesException ex) {
                bundlesPanel.Children.Add(Ui.Ui.Text(ex.Message, StringTable.Bl()));
            }
        }

        async Task CreateBundleAsync() {
            // Needs a non-blank name and a whole price of at least 1, after stripping
            // StringTable.bl(). Any failure shows one toast and sends nothing.
            if (string.IsNullOrWhiteSpace(nameBox.Text) ||
                !int.TryParse(priceBox.Text?.Replace(StringTable.bl(), StringTable.O()).Trim(), out int price) ||
                price < 1) {
                App.State.Toast(StringTable.apk(), StringTable.Bl(), null);
                return;
            }
            try {
                // Only the name is cleared after success. The ticked boxes and selectedIds stay,
                // so the same items can go into another bundle.
                Bundle bundle = await Client.StudioCreateBundleAsync(nameBox.Text.Trim(), price, selectedIds,
                    CancellationToken.None);
                App.State.Toast(bundle.Name + StringTable.apL(), StringTable.aQ(), null);
                nameBox.Text = StringTable.O();
                await LoadBundlesAsync();
            } catch (ServicesException ex) {
                App.State.Toast(ex.Message, StringTable.Bl(), null);
            }
        }

        Button create = Ui.Ui.BtnAsync(StringTable.aGJ(), StringTable.Cv(), CreateBundleAsync, StringTable.bF());
        await LoadBundlesAsync();
        Grid inputs = Ui.Ui.Cols(StringTable.aGj(), nameBox, priceBox, create);
        inputs.ColumnSpacing = 8;
        // With no cosmetics loaded, a paragraph replaces the empty checkbox area.
        Control choices = all.Count <= 0
            ? Ui.Ui.Paragraph(StringTable.aGK(), StringTable.E(), StringTable.F())
            : new ScrollViewer { Content = picks, MaxHeight = 150 };
        StackPanel form = Ui.Ui.Col(8,
            Ui.Ui.Text(StringTable.aGk(), StringTable.K()),
            inputs,
            Ui.Ui.Text(StringTable.aGL(), StringTable.E(), StringTable.F()),
            choices);
        StackPanel body = Ui.Ui.Col(12, form, Ui.Ui.Divider(),
            new ScrollViewer { Content = bundlesPanel, MaxHeight = 220 });
        await Ui.Overlay.Current.Show(StringTable.Pm(), body, [
            (StringTable.gj(), StringTable.FQ(), StringTable.bF())]);
    }

    // ─── pictures ──────────────────────────────────────────────────

    public static string? Validate(byte[] png) {
        // Returns null when the bytes pass and a message otherwise. Files over 1,048,576 bytes are
        // refused before the header is read.
        if (png.Length > 1048576) {
            return StringTable.pF();
        }
        // At least 24 bytes are needed so the dimension fields at offsets 16 to 23 can be read,
        // and the first four bytes must match the expected signature values.
        if (png.Length < 24 || png[0] != 137 || png[1] != 80 || png[2] != 78 || png[3] != 71) {
            return StringTable.pf();
        }
        // Width and height are read as big-endian 32-bit integers from offsets 16 and 20.
        int width = png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19];
        int height = png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23];
        // A 22 by 17 picture is accepted as is. PadLegacyCape later moves it onto a larger canvas.
        if (width == 22 && height == 17) {
            return null;
        }
        // Otherwise the width must be twice the height and one of 64 to 1024 in powers of two. So
        // 128 by 64 passes, while 128 by 128 and 2048 by 1024 are refused.
        if (width != height * 2 || width is not (64 or 128 or 256 or 512 or 1024)) {
            return StringTable.pG() + width + StringTable.f() + height + StringTable.pg();
        }
        return null;
    }

    /// <summary>
    /// Returns the picture bytes, or null when there is no top-level window, the pick is cancelled,
    /// reading fails or validation fails. The last two cases show a message.
    /// </summary>
    private async Task<byte[]?> PickPictureAsync() {
        TopLevel? topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) {
            return null;
        }
        string? path = await Ui.PastePicture.ChooseAsync(topLevel, StringTable.agD(), StringTable.agd(),
            [StringTable.aBI()]);
        if (path == null) {
            return null;
        }

        byte[] png;
        try {
            png = await File.ReadAllBytesAsync(path);
        } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
            Ui.Overlay.Current.Message(StringTable.agE(), StringTable.age());
            return null;
        }

        // Validation runs on every picked file, so callers get only bytes that passed Validate.
        string? problem = Validate(png);
        if (problem != null) {
            Ui.Overlay.Current.Message(StringTable.agE(), problem);
            return null;
        }
        return png;
    }

    // Puts a 22x17 legacy cape into the top-left corner of a 64x32 canvas.
    private static unsafe byte[] PadLegacyCape(byte[] png) {
        // Only the low bytes of width and height are checked, which relies on Validate having run
        // first. Any other picture is returned unchanged.
        if (png[19] != 22 || png[23] != 17) {
            return png;
        }
        using MemoryStream input = new MemoryStream(png);
        using Bitmap source = new Bitmap(input);
        // Buffers of one 32-bit value per pixel: 374 for the source and 2,048 for the padded
        // canvas. Canvas pixels not copied into stay zero.
        uint[] legacy = new uint[22 * 17];
        uint[] padded = new uint[64 * 32];
        fixed (uint* pixels = legacy) {
            // Copies the 22 by 17 source into the managed array with a stride of 88 bytes. The
            // fixed block pins the array while the native copy runs.
            source.CopyPixels(new PixelRect(0, 0, 22, 17), (nint)pixels, legacy.Length * 4, 22 * 4);
        }
        // Each source row goes to the start of the matching canvas row. Row 16 copies
        // legacy[352..373] to padded[1024..1045], leaving columns 22 to 63 and rows 17 to 31
        // empty.
        for (int row = 0; row < 17; row++) {
            Array.Copy(legacy, row * 22, padded, row * 64, 22);
        }

        using WriteableBitmap target = new WriteableBitmap(new PixelSize(64, 32), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (ILockedFramebuffer frame = target.Lock()) {
            fixed (uint* pixels = padded) {
                // Copies the whole canvas, 64 times 32 times 4 bytes or 8,192 bytes, into the
                // locked framebuffer as one contiguous block.
                Buffer.MemoryCopy(pixels, (void*)frame.Address, frame.RowBytes * 32L, padded.Length * 4L);
            }
        }
        using MemoryStream output = new MemoryStream();
        // Saves the canvas to a stream. The caller then passes these bytes to ApplyCosmeticAsync.
        target.Save(output);
        return output.ToArray();
    }
}
