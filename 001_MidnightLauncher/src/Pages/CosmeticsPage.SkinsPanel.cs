/*
 * Builds the cosmetics page's tiles and tabs: trim swatches, wearable and cape tiles with
 * thumbnails loaded in the background, the official capes tab, and the skins panel with a
 * player-name lookup. Every tile goes through BuildCosmeticButton, which gets a key, a picture, a
 * name, a selected flag and two handlers from a small actions or loader object. The lookup shares
 * state across several methods: searchBox2, requestId, isLoading2, loadedSkin, errorMessage and
 * refreshSubscription. Typing schedules a delayed lookup, pressing Enter runs one at once, and
 * each result redraws the panel through RefreshMintFormUi.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Midnight.Launcher;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Services;
using MidnightLauncher.Design;
using MidnightLauncher.Ui;
using Resources;

namespace MidnightLauncher.Pages;

public sealed partial class CosmeticsPage : Page, IArgumentPage, IBackPage
{
    // A trim shows its own swatch, anything else the chip icon.
    internal static Control Swatch(Cosmetic c, double width = 70, double height = 108)
    {
        // The card is 70 by 108 unless the caller passes other sizes, and it clips its child to
        // the rounded corners.
        var card = Ui.Ui.Classes(new Border
        {
            Width = width, Height = height, CornerRadius = Tokens.Radius(6), ClipToBounds = true,
        }, StringTable.Card);
        Control child;
        if (c.Trim != null) child = new TrimSwatch(c.Trim) { Margin = new Thickness(4) };
        else child = Icons.Themed(StringTable.Chip, StringTable.ChipPath, 18, 2);
        card.Child = child;
        return card;
    }

    Control MakeTrimTile(Cosmetic c, bool selected)
    {
        // The actions object holds the cosmetic and whether it is selected, and its Select and
        // ApplySelectionAsync become the button's two handlers. The tile key is the trim prefix
        // followed by the cosmetic id.
        var actions = new CosmeticSelectionActions { Owner = this, Cosmetic = c, Remove2 = selected };
        return BuildCosmeticButton(StringTable.TrimKeyPrefix + c.Id, Swatch(c), c.Name, selected,
            actions.Select, actions.ApplySelectionAsync);
    }

    Control BuildModelTab()
    {
        var note = Ui.Ui.Paragraph(StringTable.CosmeticsNote, StringTable.Bodies, StringTable.Muted);
        // A non-null status view replaces the whole tab, so the cosmetics list is only built when
        // this returns null.
        var limited = BuildStatusView(StringTable.Cosmetics, StringTable.CosmeticsUnavailable);
        if (limited != null) return limited;
        return new ScrollViewer { Content = CosmeticsPanel(library!, note) };
    }

    StackPanel CosmeticsPanel(Library lib, Control? note, int toplevel = 25)
    {
        // Only cosmetics passing IsModelExtra are shown; an empty result shows a placeholder and
        // skips the search state entirely.
        var items = lib.Cosmetics.Where(CosmeticFilters.Instance.IsModelExtra).ToList();
        var col = Ui.Ui.Col(12);
        if (note != null) col.Children.Add(note);
        if (items.Count == 0)
        {
            col.Children.Add(Ui.Ui.Paragraph(StringTable.NoCosmeticsYet, StringTable.Faint));
            return col;
        }
        // The search state gets the count of matching items, and a non-null result replaces every
        // slot gallery.
        var noMatches = CreateSearchState(items.Count(MatchesSearch));
        if (noMatches != null)
        {
            col.Children.Add(noMatches);
            return col;
        }
        // Each slot gets its own filter closure, and a slot with no matching items gets no
        // heading. The factory learns the equipped id for the slot, which is the default value
        // when nothing is equipped there.
        foreach (string slot in Wearables.Slots)
        {
            var inSlot = new SlotClosure { Owner = this, SlotName = slot };
            var factory = new SlotItemFactory { Filter = inSlot };
            var owned = SortCosmetics(items.Where(inSlot.IsInSlot));
            if (owned.Count == 0) continue;
            factory.Id = lib.Equipped.Models.GetValueOrDefault(slot);
            // Gallery keys combine keyPrefix and the slot, for example a slot "head" gives
            // keyPrefix_head.
            var row = BuildGallery($"{keyPrefix}_{slot}", owned, factory.BuildSlotItem, toplevel);
            col.Children.Add(Ui.Ui.Col(8, Ui.Ui.Text(Wearables.SlotLabel(slot), StringTable.Label), row));
        }
        return col;
    }

    Control WearableTile(string slot, Cosmetic c, bool equipped)
    {
        var actions = new CosmeticToggleActions { Owner = this, Cosmetic = c, Type = slot, Clear4 = equipped };
        var host = Ui.Ui.Classes(new Border
        {
            Width = 70, Height = 70, CornerRadius = Tokens.Radius(6), ClipToBounds = true,
            Child = Ui.Ui.Spinner(14),
        }, StringTable.Card);
        // The thumbnail load is not awaited, so the tile comes back at once with the spinner as
        // the host's content.
        _ = LoadModelThumbnailAsync(host, c);
        return BuildCosmeticButton(StringTable.WearableKeyPrefix + c.Id, host, c.Name, equipped,
            actions.RefreshCosmetic, actions.SetTypeAsync);
    }

    Control LibraryCapeTile(Cosmetic c, bool equipped)
    {
        var actions = new CosmeticRemoveActions { Owner = this, Cosmetic = c, Clear5 = equipped };
        var host = Ui.Ui.Classes(new Border
        {
            Width = 70, Height = 108, CornerRadius = Tokens.Radius(6), ClipToBounds = true,
            Child = Ui.Ui.Spinner(14),
        }, StringTable.Card);
        // Cape tiles use the taller 70 by 108 card, matching Swatch's default size, and start
        // their load the same way without awaiting.
        _ = LoadCapeThumbnailAsync(host, c);
        return BuildCosmeticButton(StringTable.CapeKeyPrefix + c.Id, host, c.Name, equipped,
            actions.HideCosmetic, actions.ApplyCosmeticAsync);
    }

    internal static void Spin(Control picture, string portrait, CapeAnimation motion)
    {
        switch (picture)
        {
            case SkinPreview preview:
                // Only a SkinPreview or an Image is handled: the portrait key is the cosmetic type,
                // elytra animate their wings and anything else the cape. The Image is the shield's
                // flat face; any other control leaves the picture unchanged.
                if (portrait == StringTable.gv()) preview.SetElytraAnimation(motion); else preview.SetAnimation(motion);
                break;
            // An Image is only animated when the portrait key equals the value of
            // StringTable.Be(); otherwise the switch does nothing.
            case Image image when portrait == StringTable.Be(): CapeFramesOf(image, motion); break;
        }
    }

    // The cape gif's frames, each decoded from base64; a frame that fails to
    // decode leaves the image without animation.
    static void CapeFramesOf(Image image, CapeAnimation motion)
    {
        // Animation needs at least two frames and exactly one duration per frame; otherwise the
        // image is left as it was.
        if (motion.Frames.Length < 2 || motion.Frames.Length != motion.Durations.Length) return;
        var frames = new List<IImage>();
        try
        {
            foreach (string frame in motion.Frames)
            {
                using var ms = new MemoryStream(Convert.FromBase64String(frame));
                var bitmap = new Bitmap(ms);
                // The scale follows the frame width: 64 pixels gives 1, 128 gives 2, and 32 gives
                // Max(1, 0) = 1. At scale 2 the crop starts at (2, 2) and is 24 by 44 pixels.
                int scale = Math.Max(1, bitmap.PixelSize.Width / 64);
                frames.Add(new CroppedBitmap(bitmap, new PixelRect(scale, scale, 12 * scale, 22 * scale)));
            }
        }
        catch (Exception) { return; }
        int at = 0;
        // Runs only while the image is in the visual tree.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(40, motion.Durations[0])) };
        timer.Tick += (_, _) =>
        {
            // The index wraps, so with three frames it runs 0, 1, 2, 0.
            at = (at + 1) % frames.Count;
            image.Source = frames[at];
            // The next wait uses the duration of the frame just shown.
            timer.Interval = TimeSpan.FromMilliseconds(Math.Max(40, motion.Durations[at]));
        };
        image.Source = frames[0];
        // The timer starts now only if the image is already on screen; the attach and detach
        // handlers then restart and stop it each time the image enters or leaves the tree.
        if (image.IsAttachedToVisualTree()) timer.Start();
        image.AttachedToVisualTree += (_, _) => timer.Start();
        image.DetachedFromVisualTree += (_, _) => timer.Stop();
    }

    public static Control CapeOnBody(byte[] png)
    {
        // Animation follows the app's reduce-motion setting, and hit testing is off so pointer
        // input goes to the tile rather than the preview.
        var m = new SkinPreview { Animate = !App.ReduceMotion, IsHitTestVisible = false };
        m.SetPlain(ModelThumb.FigureColor(null));
        m.SetCape(png);
        m.StartView(180);
        m.ZoomBy(1.15);
        return m;
    }

    public static Control CapeFront(byte[] png)
    {
        try
        {
            using var ms = new MemoryStream(png);
            var cape = new Bitmap(ms);
            // Worked example: a 128-pixel-wide cape gives scale 2, so the crop is the 20 by 32
            // area starting at (2, 2).
            int scale = Math.Max(1, cape.PixelSize.Width / 64);
            // The cape card: only the outward face, flat.
            var front = new CroppedBitmap(cape, new PixelRect(scale, scale, 10 * scale, 16 * scale));
            var img = new Image { Source = front, Stretch = Stretch.Uniform };
            // With no interpolation, each pixel is drawn as a hard-edged block when the small crop
            // is scaled up.
            RenderOptions.SetBitmapInterpolationMode(img, BitmapInterpolationMode.None);
            return img;
        }
        catch (Exception) { return Icons.Themed("cape", StringTable.CapePath, 16, 2); }
    }

    Control BuildOfficialTab()
    {
        Account? account = State.Account;
        var note = Ui.Ui.Paragraph(StringTable.CosmeticsOwnSection, StringTable.Bodies, StringTable.Muted);
        // The checks run in order: no account, then a non-Microsoft account, then no capes. The
        // last two keep the explanatory note above their state.
        if (account == null)
            return Ui.Ui.State(StringTable.Shirt, StringTable.CosmeticsNoAccountTitle, StringTable.CosmeticsSignIn);
        if (account.Kind != AccountKind.Microsoft)
            return Ui.Ui.Col(12, note, Ui.Ui.State(StringTable.CapeGlyph, StringTable.OfficialCapesMicrosoftOnlyTitle, StringTable.OfficialCapesMicrosoftOnly));
        if (account.Capes.Count == 0)
            return Ui.Ui.Col(12, note, Ui.Ui.State(StringTable.CapeGlyph, StringTable.NoOfficialCapesTitle, StringTable.NoOfficialCapes));
        var wrap = new WrapPanel { ItemSpacing = 10, LineSpacing = 10 };
        // Capes are filtered by the current search before counting, so the search state can
        // replace the wrap even when the account owns capes.
        var capes = account.Capes.Where(MatchesOfficialCape).ToList();
        foreach (OfficialCape cape in capes)
            wrap.Children.Add(OfficialCapeTile(account, cape));
        return new ScrollViewer { Content = Ui.Ui.Col(12, note, CreateSearchState(capes.Count) ?? wrap) };
    }

    Control OfficialCapeTile(Account account, OfficialCape cape)
    {
        // The loader keeps the tile's border so the background load and the button's handlers work
        // on the same tile.
        var loader = new CapeThumbnailLoader { Cape = cape, Owner = this, Account = account };
        loader.Border = Ui.Ui.Classes(new Border
        {
            Width = 70, Height = 108, CornerRadius = Tokens.Radius(6), ClipToBounds = true,
            Child = Ui.Ui.Spinner(14),
        }, StringTable.Card);
        // The load runs on the thread pool, while the border itself was made on the calling
        // thread.
        _ = Task.Run(loader.LoadThumbnailAsync);
        // The button shows as selected when the account reports this cape as active.
        return BuildCosmeticButton(StringTable.OfficialCapeKeyPrefix + cape.Id, loader.Border, cape.Alias, cape.Active,
            loader.StartThumbnailLoad, loader.ActivateCapeAsync);
    }

    internal void ResetLibrary()
    {
        // The cached library is dropped before the reload, which is not awaited.
        library = null;
        ReloadLibraryAsync();
    }

    Control SkinsPanel()
    {
        Account? account = State.Account;
        if (account == null)
            return Ui.Ui.State(StringTable.Shirt, StringTable.CosmeticsNoAccountTitle, StringTable.SkinsSignIn);
        // Removing each handler before adding it keeps a single subscription however often the
        // panel is rebuilt; removing a handler that was never added does nothing.
        searchBox2.KeyDown -= OnSearchKeyDown;
        searchBox2.KeyDown += OnSearchKeyDown;
        searchBox2.TextChanged -= OnMintNameChanged;
        searchBox2.TextChanged += OnMintNameChanged;
        var lookUp = Ui.Ui.BtnAsync(StringTable.LookUp, StringTable.LookUpIcon, ReloadCosmeticsAsync, StringTable.Muted);
        var searchRow = Ui.Ui.Cols(StringTable.SearchColumns, searchBox2, new Control(), lookUp);
        searchRow.ColumnSpacing = 8;
        var note = Ui.Ui.Paragraph(StringTable.SkinsNote, StringTable.Bodies, StringTable.Muted);
        // capeTiles is emptied on every rebuild of this panel.
        capeTiles.Clear();
        var col = Ui.Ui.Col(12, searchRow, note);
        if (account.Kind != AccountKind.Microsoft)
            col.Children.Add(Ui.Ui.Paragraph(StringTable.SkinsMicrosoftOnly, StringTable.Faint, StringTable.Muted));
        // Only one lookup result shows: loading wins over an error, and an error wins over a found
        // skin.
        if (isLoading2)
            col.Children.Add(Ui.Ui.Loading(StringTable.LookingUp));
        else if (errorMessage != null)
            col.Children.Add(Ui.Ui.Paragraph(errorMessage, StringTable.Faint));
        else if (loadedSkin is { } found)
            col.Children.Add(BuildSavedSkinTile(found.Item1, found.Item2, found.Item3));
        col.Children.Add(Ui.Ui.Margin<Control>(Ui.Ui.SectionHead(StringTable.SavedSkinsHead), 0, 4, 0, 0));
        // A saved skin whose PNG cannot be read is skipped, so there can be fewer tiles than saved
        // skins.
        var saved = State.Core.SkinLibrary.List();
        if (saved.Count == 0)
            col.Children.Add(Ui.Ui.Paragraph(StringTable.NoSavedSkins, StringTable.Faint, StringTable.Muted));
        else
        {
            var wrap = new WrapPanel { ItemSpacing = 10, LineSpacing = 10 };
            foreach (SavedSkin skin in saved)
            {
                // The closure binds this skin so the rename and delete items act on the right
                // entry.
                var menu = new SkinMenuClosure { Owner = this, Skin = skin };
                byte[]? png = State.Core.SkinLibrary.Png(skin);
                if (png == null) continue;
                var rename = new MenuItem { Header = StringTable.Rename() };
                rename.Click += menu.OnRename;
                var delete = new MenuItem { Header = StringTable.Delete() };
                delete.Click += menu.OnDelete;
                wrap.Children.Add(BuildSkinTile(skin.Name, png, skin.Slim, new[] { rename, delete }));
            }
            col.Children.Add(wrap);
        }
        // The account is applied on every build and is not awaited.
        ApplyAccountAsync(account);
        return new ScrollViewer { Content = col };
    }

    void ResetMintForm()
    {
        searchBox2.Text = StringTable.Default();
        loadedSkin = default;
        errorMessage = null;
        isLoading2 = false;
    }

    /// <summary>The tab key of the skins panel.</summary>
    static string SkinsTab => StringTable.aFn();

    /// <summary>Leaving the skins tab drops the looked-up skin and puts the account's own skin back on the preview.</summary>
    void LeaveSkinsTab()
    {
        ResetMintForm();
        // The account's skin reload is started without awaiting.
        _ = LoadAccountAsync(State.Account);
    }

    /// <summary>
    /// Looks the typed player name up and shows that player's skin as a tile. Each lookup takes a new
    /// request number, so an answer for older text never replaces a newer one.
    /// </summary>
    async Task ReloadCosmeticsAsync()
    {
        // Blank or whitespace-only text returns before any state changes.
        string name = searchBox2.Text?.Trim() ?? StringTable.Default();
        if (name.Length == 0) return;
        // Worked example: typing "abc" takes request 1 and "abcd" takes request 2. When request 1
        // finishes later, 1 != 2, so its answer is dropped.
        int request = ++requestId;
        isLoading2 = true; loadedSkin = null; errorMessage = null;
        RefreshMintFormUi();
        (string, byte[], bool)? found = null;
        try
        {
            // Both the player search and the texture fetch must give a result; a missing player or
            // texture leaves found null.
            if (await SkinLibrary.FindPlayerAsync(name, CancellationToken.None) is { } player
                && await State.Core.Skins.GetTextureAsync(player.url, CancellationToken.None) is { } png)
                found = (player.name, png, player.slim);
        }
        catch (LauncherException) { }
        if (request != requestId) return;
        isLoading2 = false;
        loadedSkin = found;
        // The error text appears only when no skin was found.
        errorMessage = found == null ? Tr.Say("cosm.skin.notFound") : null;
        RefreshMintFormUi();
    }

    void OnMintNameChanged(object? sender, TextChangedEventArgs e)
    {
        refreshSubscription?.Dispose(); refreshSubscription = null;
        string name = searchBox2.Text?.Trim() ?? StringTable.Default();
        // Each change cancels the pending timer. Three or more characters schedule a lookup 400 ms
        // later, one or two characters only cancel, and empty text clears any shown result.
        if (name.Length >= 3) refreshSubscription = DispatcherTimer.RunOnce(ReloadCosmetics, TimeSpan.FromMilliseconds(400));
        else if (name.Length == 0 && (isLoading2 || loadedSkin != null || errorMessage != null))
        {
            // Cancel any lookup still in flight too (or its response would
            // repaint the preview we just cleared).
            requestId++;
            isLoading2 = false; loadedSkin = null; errorMessage = null;
            RefreshMintFormUi();
        }
    }

    void RefreshMintFormUi()
    {
        // Focus is read before ShowContent runs and restored through a posted call, so typing
        // continues in the box after the redraw.
        bool focus = searchBox2.IsFocused;
        ShowContent(true);
        if (focus) Dispatcher.UIThread.Post(FocusSearchBox);
    }

    void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter is marked handled, the pending delayed lookup is cancelled, and the lookup
            // runs at once without awaiting. Here any non-blank text is enough, not three
            // characters.
            e.Handled = true;
            refreshSubscription?.Dispose();
            refreshSubscription = null;
            ReloadCosmeticsAsync();
        }
    }
}
