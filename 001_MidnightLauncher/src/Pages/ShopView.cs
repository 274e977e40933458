/*
 * Builds an account store page. The page has a header (crystal balance, redeem button, a top-up
 * button that starts hidden) and a scrolling list that is cleared and refilled by each load.
 * LoadAsync fetches the shop through App.State.Services. ShowShop then lays it out in sections,
 * and a shared set of ids places each item only in the first section that claims it. Every item
 * and bundle button is recorded in entries so a click can move the preview highlight; clicks
 * preview through the CosmeticsPage. Buy, Gift, Redeem and the top-up dialog each call the
 * service, then run LoadAsync again so the balance and owned flags match the server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Midnight.Launcher.Services;
using Resources;

namespace MidnightLauncher.Pages;

using MidnightLauncher.Ui;

/// <summary>The in-account store page: crystal balance, daily reward, the shop's items and bundles, and crystal top-ups.</summary>
public sealed class ShopView : UserControl
{
    /// <summary>
    /// The scrolling body of the page; LoadAsync and ShowShop clear it before refilling, so it only
    /// ever shows one load's result.
    /// </summary>
    private readonly StackPanel list = new() { Spacing = 22 };
    /// <summary>
    /// The header balance text, rewritten from the loaded shop, from buy and gift results, and from
    /// daily reward claims.
    /// </summary>
    private readonly TextBlock balance = Ui.T(StringTable.O(), StringTable.F());
    private readonly CosmeticsPage page;
    /// <summary>
    /// The crystal top-up button; it stays hidden until CrystalCashback finds the enabling flag in
    /// the pack configuration.
    /// </summary>
    private readonly Button cartBtn;
    /// <summary>
    /// Every entry button with its key, used to move the preview highlight; bundle keys carry the
    /// StringTable.sl() prefix so they never equal an item id. Cleared on each rebuild, so it holds
    /// only the buttons now on screen.
    /// </summary>
    private readonly List<(string Id, Button Btn)> entries = new();
    /// <summary>
    /// A single daily reward control kept for the page's lifetime and re-added at the top of the
    /// list on every rebuild.
    /// </summary>
    private readonly DailyReward daily = new(true, false);
    /// <summary>
    /// Compared with ids in ItemButton to restore the highlight after a rebuild, and in Select to
    /// drop a skin load that finished after another entry was clicked.
    /// </summary>
    private string? navPreview;             // the entry last clicked for preview
    /// <summary>
    /// The last loaded shop; null until a load succeeds, and Buy and Gift do nothing while it is
    /// null.
    /// </summary>
    private Shop? shop;
    private JsonObject? cfg;                // the crystal pack configuration
    /// <summary>
    /// Cosmetic types in preview order, oldest first; Sample keeps at most MaxSamples of them.
    /// </summary>
    private readonly List<string> sampled = new();
    private const int MaxSamples = 2;       // how many cosmetic types stay previewed at once

    /// <summary>
    /// Builds the header, wires the daily claim handler, then starts the first load without
    /// awaiting it, since a constructor cannot await.
    /// </summary>
    public ShopView(CosmeticsPage page)
    {
        this.page = page;
        cartBtn = Ui.BtnAsync(StringTable.sB(), StringTable.Cv(), Checkout,
            StringTable.F(), StringTable.bF());
        balance.FontWeight = FontWeight.SemiBold;
        balance.VerticalAlignment = VerticalAlignment.Center;

        // Header: the crystal balance on a tray, beside the redeem and top-up buttons.
        var gem = Icons.Themed(StringTable.cQ(), StringTable.fx(), 13, 2);
        gem.VerticalAlignment = VerticalAlignment.Center;
        var crystals = new Border
        {
            Child = Ui.Row(6, gem, balance),
            VerticalAlignment = VerticalAlignment.Center,
        }.Classes(StringTable.GJ());

        var redeemBtn = Ui.BtnAsync(StringTable.sb(), StringTable.co(), Redeem, StringTable.F());
        // CrystalCashback shows it later if the configuration enables top-ups.
        cartBtn.IsVisible = false;
        var note = Ui.Row(6, Icons.Themed(StringTable.ao(), StringTable.BW(), 12, 2),
            Ui.T(StringTable.sC(), StringTable.E(), StringTable.F()));
        foreach (var child in note.Children) child.VerticalAlignment = VerticalAlignment.Center;
        var balanceBox = Ui.Col(3,
            Ui.T(StringTable.cq(), StringTable.Ba()),
            Ui.T(StringTable.sc(), StringTable.K(), StringTable.F()),
            note);
        balanceBox.VerticalAlignment = VerticalAlignment.Center;
        var buttons = Ui.Row(8, crystals, redeemBtn, cartBtn);
        buttons.VerticalAlignment = VerticalAlignment.Top;

        var haul = Ui.Cols(StringTable.Br(), balanceBox, buttons);
        haul.ColumnSpacing = 12;

        daily.Claimed += OnClaimed;

        // The header sits in the grid's default row 0 and the scroller is placed in row 1; both
        // row sizes come from the string table.
        var root = new Grid { RowDefinitions = RowDefinitions.Parse(StringTable.BH()), RowSpacing = 16 };
        var scroller = new ScrollViewer { Content = list };
        Grid.SetRow(scroller, 1);
        root.Children.Add(haul);
        root.Children.Add(scroller);
        Content = root;

        // The task is discarded; LoadAsync shows its own error state for the network and service
        // failures it catches.
        _ = LoadAsync();
    }

    /// <summary>Loads the store's inventory from the API; a note instead when the services aren't available.</summary>
    private async Task LoadAsync()
    {
        // entries is cleared with the list so highlight updates never touch buttons from an
        // earlier load.
        list.Children.Clear();
        entries.Clear();
        // Without services there is no fetch at all: a fixed balance text and a notice replace the
        // page, and shop is left as it was.
        if (App.State.Services is not { } services)
        {
            balance.Text = StringTable.HS();
            list.Children.Add(Ui.State(StringTable.cQ(), StringTable.amf(), StringTable.amG(), null, false).Margin(0, 30));
            return;
        }

        // This loading placeholder stays until ShowShop or the error branch clears the list.
        list.Children.Add(Ui.Loading(StringTable.amg()).Margin(0, 30));
        // The pack configuration and the daily reward load alongside the shop and are not awaited;
        // each updates its own controls whenever it finishes.
        _ = CrystalCashback(services);
        _ = daily.LoadAsync();
        try
        {
            var loaded = await services.ShopAsync(CancellationToken.None);
            shop = loaded;
            // The layout is only built after Motion.SettledAsync completes, so the fetch finishes
            // first, then this wait, then ShowShop.
            await Motion.SettledAsync();
        }
        catch (Exception ex) when (ex is ServicesException or HttpRequestException or IOException or TaskCanceledException)
        {
            list.Children.Clear();
            list.Children.Add(Ui.State(StringTable.dv(), StringTable.amH(), ex.Message,
                Ui.Btn(StringTable.yJ(), StringTable.bz(), () => _ = LoadAsync()), true).Margin(0, 30));
            return;
        }
        ShowShop(shop);
    }

    /// <summary>Lays out the shop: limited collections, the featured picks, bundles, then everything else by type.</summary>
    internal void ShowShop(Shop loaded)
    {
        // Setting shop here means a shop passed in directly also becomes the one later balance
        // checks use.
        shop = loaded;
        list.Children.Clear();
        entries.Clear();
        balance.Text = Crystals(loaded.Balance);

        // The daily reward goes first on the shelf.
        if (daily.Parent is Panel live) live.Children.Remove(daily);
        list.Children.Add(daily);

        // With no items, only the daily reward and a note are shown; featured picks and bundles
        // are skipped even if the shop has them.
        if (loaded.Items.Count == 0)
        {
            list.Children.Add(Ui.P(StringTable.sD(), StringTable.K()));
            return;
        }

        // Limited collections first, the one ending soonest on top.
        var seen = new HashSet<string>();
        // Items with an end time are grouped by label, with a missing label grouped under
        // StringTable.O(). Groups are ordered by their earliest end, so a group ending in one day
        // comes above one ending in three.
        var collections = loaded.Items.Where(x => x.LimitedUntil is not null)
            .GroupBy(x => x.LimitedLabel ?? StringTable.O())
            .OrderBy(g => g.Min(c => c.LimitedUntil));
        foreach (var group in collections)
        {
            var all = group.ToList();
            seen.UnionWith(all.Select(c => c.Id));
            var free = new WrapPanel { ItemSpacing = 10, LineSpacing = 10 };
            foreach (var cosmetic in all) free.Children.Add(ItemButton(cosmetic, wide: true));
            // An empty group key gives the StringTable.CW() heading instead of a title built from
            // the label, and the aside drops its leading text.
            var heading = group.Key.Length > 0 ? Ui.Title(group.Key) : StringTable.CW();
            var aside = (group.Key.Length > 0 ? StringTable.sd() : StringTable.O())
                + StringTable.sE() + Remains(all.Min(c => c.LimitedUntil!.Value));
            list.Children.Add(Ui.Col(12, Rule(heading, aside), free));
        }

        // Then the daily and weekly picks, each with its discount and time left.
        foreach (var (heading, picked) in new[] { (StringTable.se(), loaded.Featured?.Daily), (StringTable.sF(), loaded.Featured?.Weekly) })
        {
            if (picked is null) continue;
            // Pick ids are looked up among the shop's items; unknown ids come back null and are
            // dropped by OfType, and ids already shown in a collection are filtered out.
            var drawn = picked.Items.Select(id => loaded.Items.FirstOrDefault(c => c.Id == id))
                .OfType<Cosmetic>().Where(c => !seen.Contains(c.Id)).ToList();
            // A pick whose items were all dropped or already shown gets no section.
            if (drawn.Count == 0) continue;

            var shelf = new WrapPanel { ItemSpacing = 10, LineSpacing = 10 };
            seen.UnionWith(drawn.Select(c => c.Id));
            foreach (var cosmetic in drawn) shelf.Children.Add(ItemButton(cosmetic, wide: true));
            list.Children.Add(Ui.Col(12, Rule(heading,
                picked.Discount + StringTable.sf() + Remains(picked.EndsAt)), shelf));
        }

        // Bundles are not checked against seen, so a bundle's pieces can still appear as single
        // items in the sections below.
        if (loaded.Bundles.Count > 0)
        {
            var bundles = new WrapPanel { ItemSpacing = 10, LineSpacing = 10 };
            foreach (var bundle in loaded.Bundles) bundles.Children.Add(BundleButton(bundle));
            list.Children.Add(Ui.Col(12, Rule(StringTable.Pm(), null), bundles));
        }

        // Then everything else, a section per cosmetic type.
        foreach (var (type, heading) in new[] { (StringTable.ek(), StringTable.pH()),
            (StringTable.gv(), StringTable.ph()), (StringTable.Be(), StringTable.pI()),
            (StringTable.Hu(), StringTable.pi()), (StringTable.HV(), StringTable.pJ()), (StringTable.mI(), StringTable.pj()) })
        {
            var items = loaded.Items.Where(c => c.Type == type && !seen.Contains(c.Id)).ToList();
            if (items.Count == 0) continue;
            var free = new WrapPanel { ItemSpacing = 10, LineSpacing = 10 };
            // No wide flag here, yet ItemButton still makes every type except StringTable.mI()
            // tall.
            foreach (var cosmetic in items) free.Children.Add(ItemButton(cosmetic));
            list.Children.Add(Ui.Col(12, Rule(heading, null), free));
        }
    }

    /// <summary>Section title, with an optional note on the right.</summary>
    private static Control Rule(string title, string? note)
    {
        var bold = Ui.T(title, StringTable.Ba());
        bold.VerticalAlignment = VerticalAlignment.Center;
        // Without a note the bold title is returned alone rather than inside a two-column row.
        if (note is null) return bold;
        var small = Ui.T(note, StringTable.E(), StringTable.F());
        small.VerticalAlignment = VerticalAlignment.Center;
        var row = Ui.Cols(StringTable.Br(), bold, small);
        row.ColumnSpacing = 12;
        return row;
    }

    /// <summary>A crystal amount as text, singular for exactly one.</summary>
    public static string Crystals(long n) =>
        n != 1 ? $"{n.ToString(StringTable.BP())}{StringTable.bC()}" : StringTable.sG();

    /// <summary>Loads the crystal pack configuration; the top-up button shows only when it's enabled there.</summary>
    private async Task CrystalCashback(ServicesClient client)
    {
        try
        {
            // If the call throws, the assignment never runs, so cfg keeps whatever an earlier call
            // stored.
            cfg = await client.CrystalPacksAsync() as JsonObject;
            // A missing flag counts as false, so the top-up button stays hidden.
            cartBtn.IsVisible = cfg[StringTable.ay()]?.GetValue<bool>() ?? false;
        }
        catch (Exception ex) when (ex is ServicesException or HttpRequestException or IOException or TaskCanceledException)
        { cartBtn.IsVisible = false; }
    }

    /// <summary>The crystal top-up dialog: fixed packs or a custom amount, paid on a web checkout page.</summary>
    private async Task Checkout()
    {
        // Requires services and a loaded pack configuration; otherwise the dialog never opens.
        if (App.State.Services is not { } client || cfg is null) return;
        // Filled in when ShowCore calls SetResultHandler; OnCrystalsAdded invokes it with
        // StringTable.aL() once crystals arrive while the dialog is open.
        Action<string>? resultHandler = null;
        var container = Ui.Col(14);
        container.Tag = 470d;
        var grid = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse(StringTable.ahJ()),
            ColumnSpacing = 8,
        };
        // Each pack tile takes the next grid column, in the order the packs appear in the
        // configuration.
        var column = 0;
        // A missing or non-array packs entry gives an empty array, so only the custom amount row
        // is offered.
        var packs = (cfg[StringTable.aDU()] as JsonArray) ?? new JsonArray();
        foreach (var item in packs)
        {
            // Missing pack fields fall back to an empty slug, 0 crystals and an empty price.
            var slug = item?[StringTable.r()]?.GetValue<string>() ?? StringTable.O();
            var crystals = item?[StringTable.ac()]?.GetValue<long>() ?? 0;
            var price = item?[StringTable.Cw()]?.GetValue<string>() ?? StringTable.O();
            var amount = Ui.T(crystals.ToString(StringTable.BP()));
            amount.FontWeight = FontWeight.SemiBold;
            amount.HorizontalAlignment = HorizontalAlignment.Center;
            var unit = Ui.T(StringTable.Mj(), StringTable.E(), StringTable.F());
            unit.HorizontalAlignment = HorizontalAlignment.Center;
            var cost = Ui.T(price);
            cost.FontWeight = FontWeight.SemiBold;
            cost.HorizontalAlignment = HorizontalAlignment.Center;
            var icon = Icons.Themed(StringTable.cQ(), StringTable.fx(), 22, 2);
            icon.HorizontalAlignment = HorizontalAlignment.Center;

            var tile = new Button
            {
                Content = Ui.Col(4, icon, amount, unit, cost),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(10, 12),
            }.Classes(StringTable.BX());
            // Each tile captures its own slug and starts a checkout for that pack with no custom
            // amount.
            tile.Click += (_, _) => _ = CheckoutAsync(slug, null);
            Grid.SetColumn(tile, column++);
            grid.Children.Add(tile);
        }

        // Custom-amount bounds in cents from the configuration; when absent they default to 100
        // and 10000, that is 1.00 to 100.00. The casts to int? let ?? supply the default.
        var minCents = (int?)cfg[StringTable.aMv()]?[StringTable.aMW()]?.GetValue<int>() ?? 100;
        var maxCents = (int?)cfg[StringTable.aMv()]?[StringTable.aMw()]?.GetValue<int>() ?? 10000;
        var amountBox = new TextBox
        {
            Watermark = StringTable.aMX(),
            Width = 90,
            MaxLength = 7,
        };
        var hintText = Ui.T(StringTable.O(), StringTable.K(), StringTable.F());
        var submitButton = Ui.BtnAsync(StringTable.sh(), StringTable.cQ(), CheckoutValidatedAsync,
            StringTable.F(), StringTable.bF());

        // Starts a checkout for either a pack slug or a custom amount in cents. Service errors
        // show the server's message and network errors a fixed one; in both cases the dialog stays
        // as it was.
        async Task CheckoutAsync(string? pack, int? amount)
        {
            JsonObject pay;
            try
            {
                pay = await client.CrystalCheckoutAsync(pack, amount);
            }
            catch (ServicesException ex)
            {
                Overlay.Current.Message(StringTable.sB(), ex.Message);
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
            {
                Overlay.Current.Message(StringTable.sB(), StringTable.aBA());
                return;
            }
            var url = pay[StringTable.acf()]?.GetValue<string>() ?? StringTable.O();
            // The returned link is opened only if it starts with the StringTable.aSh() prefix
            // (ordinal match); otherwise the method returns with the dialog unchanged.
            if (!url.StartsWith(StringTable.aSh(), StringComparison.Ordinal)) return;
            Files.Open(url);
            var open = Ui.Btn(StringTable.GetString4650(), StringTable.jE(), () => Files.Open(url), StringTable.F());
            // Once the checkout page has opened, the dialog's content is replaced by a waiting
            // state with a button that reopens the same link.
            container.Children.Clear();
            container.Children.Add(Ui.Col(10,
                Ui.Row(10, Ui.Spinner(14), Ui.T(StringTable.GetString4651())),
                Ui.P(StringTable.GetString4652(), StringTable.K(), StringTable.F()),
                open));
        }

        async Task CheckoutValidatedAsync()
        {
            // The text is parsed again at click time, so an edit made after the last hint update
            // is still validated.
            var cents = ParseCents(amountBox.Text);
            if (cents is null) return;
            await CheckoutAsync(null, cents.Value);
        }

        // Trims, strips leading '$' signs, and parses with the invariant culture. "$12.50" gives
        // 12.50 and so 1250 cents. "12.345" gives 1234.5, which Math.Round (to even) makes 1234;
        // that differs from 1234.5, so it returns null. Anything with more than two decimal
        // places, or outside the bounds, is rejected.
        int? ParseCents(string? text)
        {
            if (!decimal.TryParse((text ?? StringTable.O()).Trim().TrimStart('$').Trim(),
                    NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
                return null;
            var cents = (int)Math.Round(value * 100);
            if (cents < minCents || cents > maxCents || value * 100 != cents) return null;
            return cents;
        }

        // Enables submit only for a valid amount. The hint shows the crystal amount when valid, a
        // prompt when the box is blank, and otherwise the range in whole units: a 150-cent minimum
        // prints as 1, because the division is integer division.
        void UpdateHint()
        {
            var cents = ParseCents(amountBox.Text);
            submitButton.IsEnabled = cents is not null;
            hintText.Text = cents is not null ? $"{StringTable.aMp()}{cents.Value.ToString(StringTable.BP())}{StringTable.bC()}"
                : string.IsNullOrWhiteSpace(amountBox.Text) ? StringTable.aMP()
                : $"{StringTable.aMO()}{minCents / 100}{StringTable.aMo()}{maxCents / 100}";
        }

        void OnAmountChanged(object? sender, TextChangedEventArgs e) => UpdateHint();

        void OnCrystalsAdded(long added)
        {
            // Only a positive addition resolves the dialog; zero or negative amounts are ignored.
            if (added > 0) resultHandler?.Invoke(StringTable.aL());
        }

        void SetResultHandler(Action<string> handler) => resultHandler = handler;

        amountBox.TextChanged += OnAmountChanged;
        // Run once up front so submit starts disabled for the empty box.
        UpdateHint();
        var currency = Ui.T(StringTable.Dw(), StringTable.K());
        foreach (var extra in new Control[] { currency, amountBox, hintText, submitButton })
            extra.VerticalAlignment = VerticalAlignment.Center;

        var controls = Ui.Cols(StringTable.Bf(), currency, amountBox, hintText, submitButton);
        controls.ColumnSpacing = 8;
        container.Children.Add(grid);
        container.Children.Add(Ui.Col(6,
            Ui.T(StringTable.aMx(), StringTable.K(), StringTable.F()), controls));

        // Opens a fixed link from the string table, separate from any checkout link.
        var done = Ui.Btn(StringTable.aMY(), StringTable.jE(), () => Files.Open(StringTable.aMn()),
            StringTable.F(), StringTable.g());
        var hint = Ui.P(StringTable.aMy(), StringTable.E(), StringTable.F());
        hint.VerticalAlignment = done.VerticalAlignment = VerticalAlignment.Center;
        var finished = Ui.Cols(StringTable.Br(), hint, done);
        finished.ColumnSpacing = 8;
        container.Children.Add(finished);

        // Subscribed only while the dialog is shown; the finally block unsubscribes even if
        // ShowCore throws, so the handler never outlives the dialog.
        App.State.CrystalsAdded += OnCrystalsAdded;
        try
        {
            await Overlay.Current.ShowCore(StringTable.sB(), container, SetResultHandler,
                Array.Empty<(string, string, string)>());
        }
        finally
        {
            App.State.CrystalsAdded -= OnCrystalsAdded;
        }

        // Reloads after the dialog closes, so a completed top-up shows up in the balance.
        await LoadAsync();
    }

    /// <summary>Buys one cosmetic with crystals, after a balance check and a confirm.</summary>
    private async Task Buy(Cosmetic cosmetic)
    {
        if (App.State.Services is not { } api || shop is null) return;
        // Sale is percent off the list price. An item without a price costs 0.
        long cost = Cost(cosmetic);
        // The check uses the locally loaded balance; the server can still refuse, which arrives as
        // a ServicesException below.
        if (shop.Balance < cost)
        {
            Overlay.Current.Message(StringTable.aMQ(),
                $"{cosmetic.Name}{StringTable.aMq()}{Crystals(cost)}{StringTable.aMR()}{Crystals(shop.Balance)}{StringTable.fj()}");
            return;
        }

        // Nothing is bought unless the confirm returns true.
        if (await Overlay.Current.Confirm(StringTable.aMr() + cosmetic.Name,
            $"{StringTable.aMr()}{cosmetic.Name}{StringTable.zF()}{Crystals(cost)}{StringTable.aMS()}{Crystals(shop.Balance)}{StringTable.fj()}",
            StringTable.sh(), false))
        {
            try
            {
                var got = await api.BuyAsync(cosmetic.Id, CancellationToken.None);
                App.State.Toast(cosmetic.Name + StringTable.aMs(), StringTable.aQ(), null);
                App.State.CosmeticsChangedNow();
                page.ResetLibrary();
                // The header takes the balance returned by the purchase at once, before the reload
                // below finishes.
                balance.Text = Crystals(got.Balance);
            }
            catch (ServicesException ex) { Overlay.Current.Message(StringTable.aMT(), ex.Message); }

            // Reloads after both success and a service error, but not when the confirm is
            // declined.
            await LoadAsync();
        }
    }

    /// <summary>"2d" or "3h 12m" - the time left until `at`.</summary>
    private static string Remains(DateTime at)
    {
        // ToUniversalTime treats a DateTime whose Kind is Unspecified as local time.
        TimeSpan left = at.ToUniversalTime() - DateTime.UtcNow;
        // Two days or more shows whole days rounded up: 2.1 days shows 3.
        if (left.TotalDays >= 2) return $"{StringTable.sg()}{(int)Math.Ceiling(left.TotalDays)}{StringTable.fm()}";
        // Below two days, minutes are rounded up with a floor of 1, so a past time shows 1. 75
        // minutes shows 1 and 15; hours can reach 47 because days take over only from 48 hours.
        long minutes = Math.Max(1, (long)Math.Ceiling(left.TotalMinutes));
        return minutes < 60 ? $"{StringTable.sg()}{minutes}{StringTable.hb()}" : $"{StringTable.sg()}{minutes / 60}{StringTable.hC()}{minutes % 60}{StringTable.hb()}";
    }

    /// <summary>What an item costs now: its list price less the sale's percent off.</summary>
    private static long Cost(Cosmetic cosmetic) => (cosmetic.Price ?? 0) * (100 - (cosmetic.Sale ?? 0)) / 100;

    /// <summary>The price with a crystal icon; on sale, the sale price in bold with the old price struck through.</summary>
    private static Control PriceTag(Cosmetic cosmetic)
    {
        var now = Ui.T(Cost(cosmetic).ToString(StringTable.BP()), StringTable.F());
        // Any non-null Sale, even 0, adds the struck-through list price.
        if (cosmetic.Sale is null)
            return Ui.Row(4, Icons.Themed(StringTable.cQ(), StringTable.fx(), 12, 2), now);
        now.FontWeight = FontWeight.SemiBold;
        var was = Ui.T((cosmetic.Price ?? 0).ToString(StringTable.BP()), StringTable.E(), StringTable.F());
        was.TextDecorations = TextDecorations.Strikethrough;
        return Ui.Row(4, Icons.Themed(StringTable.cQ(), StringTable.fx(), 12, 2), now, was);
    }

    /// <summary>One item's entry: a thumb, its name, its price, and a buy (and gift) button. Clicking it previews the item.</summary>
    private Control ItemButton(Cosmetic cosmetic, bool wide = false)
    {
        // Every type except StringTable.mI() is forced wide, so the parameter only matters for
        // that type; wide gives a 108-high thumb instead of 70.
        wide |= cosmetic.Type != StringTable.mI();

        // The spinner stays until a thumbnail replaces it, either just below or later from the
        // page's async loaders.
        var thumb = new Border
        {
            Width = 70,
            Height = wide ? 108 : 70,
            CornerRadius = MidnightLauncher.Design.Tokens.Radius(6),
            ClipToBounds = true,
            Child = Ui.Spinner(14),
        }.Classes(StringTable.bU());
        thumb.HorizontalAlignment = HorizontalAlignment.Center;

        // Effect and trim thumbs are built here at once; the other types are loaded by the page
        // into this border, and those tasks are not awaited.
        if (cosmetic.Type == StringTable.Hu())
            thumb.Child = cosmetic.Effect is { } particle
                ? new EffectThumb(particle)
                : Icons.Themed(StringTable.f(), StringTable.BW(), 20, 2);
        else if (cosmetic.Type == StringTable.HV())
            thumb.Child = cosmetic.Trim is { } trim
                ? new TrimSwatch(trim) { Margin = new Thickness(4) }
                : Icons.Themed(StringTable.f(), StringTable.BW(), 20, 2);
        else if (cosmetic.Type == StringTable.mI())
            _ = page.LoadModelThumbnailAsync(thumb, cosmetic);
        else
            _ = page.LoadCapeThumbnailAsync(thumb, cosmetic);
        var tag = Ui.T(cosmetic.Name, System.Array.Empty<string>());
        tag.HorizontalAlignment = HorizontalAlignment.Center;
        tag.TextTrimming = TextTrimming.CharacterEllipsis;
        tag.MaxWidth = 116;
        var rate = PriceTag(cosmetic);
        rate.HorizontalAlignment = HorizontalAlignment.Center;
        Control action;
        // Owned items get a disabled button, so Buy is never offered for them.
        if (cosmetic.Owned)
        {
            action = Ui.Btn(StringTable.sH(), StringTable.H(), null, StringTable.F());
            action.IsEnabled = false;
        }
        else
        {
            action = Ui.BtnAsync(StringTable.sh(),
                null, () => Buy(cosmetic), StringTable.F(), StringTable.ge());
        }
        // A gift button beside the buy button, when gifting is available.
        if (shop?.Gifts is not null)
        {
            var card = Ui.IconBtnAsync(StringTable.aV(), StringTable.sI(),
                () => Gift(cosmetic), StringTable.F());
            action = Ui.Row(6, action, card);
        }
        action.HorizontalAlignment = HorizontalAlignment.Center;
        var content = Ui.Col(6, thumb, tag, rate, action);
        content.Margin = new Thickness(10);

        var button = new Button { Content = content, Width = 136 }.Classes(StringTable.BX());
        if (cosmetic.Owned) button.Classes.Add(StringTable.J());
        // Restores the highlight after a rebuild if this item was the last one previewed.
        if (cosmetic.Id == navPreview) button.Classes.Add(StringTable.si());
        // A click records the preview and highlights only this item's button, and only if it isn't
        // owned; owned items can still be previewed. Select's task is not awaited.
        button.Click += (_, _) =>
        {
            navPreview = cosmetic.Id;
            foreach (var (id, b) in entries)
                b.Classes.Set(StringTable.si(), id == cosmetic.Id && !b.Classes.Contains(StringTable.J()));
            Select(cosmetic);
        };
        entries.Add((cosmetic.Id, button));
        return button;
    }

    /// <summary>One bundle's entry: its first pieces as thumbs (owned ones badged), name, summary, price and buy button.
    /// Clicking it previews the whole bundle.</summary>
    private Control BundleButton(Bundle bundle)
    {
        var spread = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // At most the first four pieces are shown as thumbs, whatever the bundle's size.
        foreach (var cosmetic in bundle.Items.Take(4))
        {
            var thumb = new Border
            {
                Width = 62, Height = 76,
                CornerRadius = MidnightLauncher.Design.Tokens.Radius(6),
                ClipToBounds = true,
                Child = Ui.Spinner(12),
            }.Classes(StringTable.bU());
            if (cosmetic.Type == StringTable.Hu())
                thumb.Child = cosmetic.Effect is { } particle
                    ? new EffectThumb(particle)
                    : Icons.Themed(StringTable.f(), StringTable.BW(), 16, 2);
            else if (cosmetic.Type == StringTable.HV())
                thumb.Child = cosmetic.Trim is { } trim
                    ? new TrimSwatch(trim) { Margin = new Thickness(3) }
                    : Icons.Themed(StringTable.f(), StringTable.BW(), 16, 2);
            else if (cosmetic.Type == StringTable.mI())
                _ = page.LoadModelThumbnailAsync(thumb, cosmetic);
            else
                _ = page.LoadCapeThumbnailAsync(thumb, cosmetic);
            // Which piece it is, and a badge over the ones already owned.
            Ui.Tip(thumb, cosmetic.Owned ? cosmetic.Name + StringTable.sJ() : cosmetic.Name);
            // Unowned pieces go in directly; owned ones are wrapped in a panel so a badge can sit
            // over the thumb's top-right corner.
            if (!cosmetic.Owned) { spread.Children.Add(thumb); continue; }
            var dot = Icons.Themed(StringTable.H(), StringTable.gn(), 9, 3);
            dot.HorizontalAlignment = HorizontalAlignment.Center;
            dot.VerticalAlignment = VerticalAlignment.Center;
            var badge = new Border { Width = 16, Height = 16, Child = dot };
            badge.HorizontalAlignment = HorizontalAlignment.Right;
            badge.VerticalAlignment = VerticalAlignment.Top;
            badge.Margin = new Thickness(0, 4, 4, 0);
            // Corner radius and background are bound as dynamic resources, so they follow theme
            // changes.
            badge[!Border.CornerRadiusProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(StringTable.fz());
            badge[!Border.BackgroundProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(StringTable.h());
            var held = new Panel();
            held.Children.Add(thumb);
            held.Children.Add(badge);
            spread.Children.Add(held);
        }

        var tag = Ui.T(bundle.Name, System.Array.Empty<string>());
        tag.HorizontalAlignment = HorizontalAlignment.Center;
        tag.TextTrimming = TextTrimming.CharacterEllipsis;
        tag.MaxWidth = 266;
        // A count line (singular text for one piece), then the owned count if any, then the saving
        // when Worth exceeds Price: a worth of 1200 at a price of 900 adds 300.
        string summary = bundle.Items.Count != 1 ? $"{bundle.Items.Count}{StringTable.sj()}" : StringTable.sK();
        if (bundle.Owned > 0) summary += $"{StringTable.kK()}{bundle.Owned}{StringTable.sk()}";
        if (bundle.Worth is { } worth && worth > bundle.Price)
            summary += $"{StringTable.sL()}{(worth - bundle.Price).ToString(StringTable.BP())}";
        var rate = Ui.T(summary, StringTable.E(), StringTable.F());
        rate.HorizontalAlignment = HorizontalAlignment.Center;
        var price = Ui.Row(4, Icons.Themed(StringTable.cQ(), StringTable.fx(), 12, 2),
            Ui.T(bundle.Price.ToString(StringTable.BP()), StringTable.F()));
        price.HorizontalAlignment = HorizontalAlignment.Center;
        // Owned means Owned is at least the piece count; a bundle with no items and Owned 0
        // therefore counts as owned.
        bool owned = bundle.Owned >= bundle.Items.Count;
        Control action;
        if (owned)
        {
            action = Ui.Btn(StringTable.sH(), StringTable.H(), null, StringTable.F());
            action.IsEnabled = false;
        }
        else
        {
            action = Ui.BtnAsync(StringTable.sh(), null, () => Buy(bundle), StringTable.F(), StringTable.ge());
        }
        action.HorizontalAlignment = HorizontalAlignment.Center;
        var content = Ui.Col(6, spread, tag, rate, price, action);
        content.Margin = new Thickness(10);
        var button = new Button { Content = content, MinWidth = 136 }.Classes(StringTable.BX());
        if (owned) button.Classes.Add(StringTable.J());

        button.Click += (_, _) =>
        {
            // The preview key carries the bundle prefix, so the highlight loop lights this bundle
            // and clears every item button.
            navPreview = StringTable.sl() + bundle.Id;
            foreach (var (id, b) in entries)
                b.Classes.Set(StringTable.si(), id == navPreview && !b.Classes.Contains(StringTable.J()));
            // The whole-bundle preview replaces single previews, so the sample list starts empty
            // again; ApplyBundleAsync is not awaited.
            sampled.Clear();
            page.ApplyBundleAsync(bundle);
        };
        entries.Add((StringTable.sl() + bundle.Id, button));
        return button;
    }

    /// <summary>Buys a bundle's missing pieces in one go, after a balance check and a confirm.</summary>
    private async Task Buy(Bundle bundle)
    {
        if (App.State.Services is not { } api || shop is null) return;
        // The check is against the full bundle price and the locally loaded balance.
        if (shop.Balance < bundle.Price)
        {
            Overlay.Current.Message(StringTable.aMQ(),
                $"{bundle.Name}{StringTable.aMq()}{Crystals(bundle.Price)}{StringTable.aMR()}{Crystals(shop.Balance)}{StringTable.fj()}");
            return;
        }

        // When some pieces are already owned, a note with the owned count and total is added to
        // the confirm text.
        string have = bundle.Owned > 0
            ? $"{StringTable.aMt()}{bundle.Owned}{StringTable.aMU()}{bundle.Items.Count}{StringTable.aMu()}" : StringTable.O();
        if (await Overlay.Current.Confirm(StringTable.aMr() + bundle.Name,
            $"{StringTable.aMr()}{bundle.Name}{StringTable.zF()}{Crystals(bundle.Price)}{StringTable.aMS()}{Crystals(shop.Balance)}{StringTable.fj()}{have}",
            StringTable.sh(), false))
        {
            try
            {
                // The result is not read; the header is refreshed by the reload below.
                await api.BuyBundleAsync(bundle.Id, CancellationToken.None);
                App.State.Toast(bundle.Name + StringTable.aMV(), StringTable.aQ(), null);
                App.State.CosmeticsChangedNow();
                page.ResetLibrary();
            }
            catch (ServicesException ex) { Overlay.Current.Message(StringTable.aMT(), ex.Message); }

            await LoadAsync();
        }
    }

    /// <summary>Remembers a previewed cosmetic type; the oldest beyond the limit is handed back to the page.</summary>
    private void Sample(string type)
    {
        // Removing and re-adding moves the type to the newest end. With MaxSamples 2 and [A, B],
        // previewing C gives [A, B, C]; A is then removed and handed to page.HandleSkinAction,
        // leaving [B, C]. Previewing A again instead gives [B, A] with nothing evicted.
        sampled.Remove(type);
        sampled.Add(type);
        while (sampled.Count > MaxSamples)
        {
            string oldest = sampled[0];
            sampled.RemoveAt(0);
            page.HandleSkinAction(oldest);
        }
    }

    /// <summary>Previews a cosmetic on the page, in the way its type calls for.</summary>
    private async Task Select(Cosmetic cosmetic)
    {
        // Sampling runs first, so any eviction reaches the page before the new preview is applied.
        Sample(cosmetic.Type);
        if (cosmetic.Type == StringTable.Hu())
        {
            page.PreviewEffectSpec(cosmetic.Effect);
        }
        else if (cosmetic.Type == StringTable.HV())
        {
            page.PreviewCosmetic(cosmetic);
        }
        else if (cosmetic.Type == StringTable.mI())
        {
            var bytes = await page.LoadSkinBytesAsync(cosmetic);
            // The skin is applied only if it loaded, the item has a model, and this item is still
            // the last one clicked; a slow load for an earlier click is dropped.
            if (bytes is not null && cosmetic.Model is not null && navPreview == cosmetic.Id)
                page.ApplySkinData(cosmetic.Model, bytes);
        }
        else
        {
            await page.ApplyCosmeticAsync(cosmetic);
        }
    }

    /// <summary>Sends a cosmetic to a friend picked from a list, within the daily gift limit.</summary>
    private async Task Gift(Cosmetic cosmetic)
    {
        if (App.State.Services is not { } api || shop is null) return;
        // Without gift data the method returns silently.
        if (shop.Gifts is not { } left) return;
        long cost = Cost(cosmetic);
        // When no gifts are left, the message includes the reset countdown if NextAt is known.
        if (left.Left <= 0)
        {
            Overlay.Current.Message(StringTable.aMZ(),
                left.NextAt is { } when
                    ? $"{StringTable.aMz()}{left.PerDay}{StringTable.ama()}{Remains(when)}{StringTable.fj()}"
                    : $"{StringTable.aMz()}{left.PerDay}{StringTable.amA()}");
            return;
        }

        // Friends are sorted by name, ignoring case.
        var friends = App.State.Friends.Friends
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
        if (friends.Count == 0)
        {
            Overlay.Current.Message(StringTable.amB() + cosmetic.Name, StringTable.amb());
            return;
        }

        var list = Ui.Col(2);
        foreach (var friend in friends)
        {
            // Their head and their name on a line.
            var card = Ui.Row(8, Avatars.Head(friend.Uuid, 22, 4), Ui.T(friend.Name));
            foreach (var el in card.Children) el.VerticalAlignment = VerticalAlignment.Center;
            // The group name is per cosmetic so the radios are mutually exclusive; Tag carries the
            // friend for the lookup after the dialog.
            list.Children.Add(new RadioButton { Content = card, Tag = friend,
                GroupName = StringTable.aV() + cosmetic.Id, Padding = new Thickness(6, 3) });
        }
        ((RadioButton)list.Children[0]).IsChecked = true;

        // One gift left uses the fixed singular text; otherwise the count is printed.
        var left2 = left.Left == 1 ? StringTable.amc() : $"{left.Left}{StringTable.amC()}";
        var body = Ui.Col(10, Ui.P($"{StringTable.amD()}{Crystals(cost)}{StringTable.amd()}{Crystals(shop.Balance)}{StringTable.lT()}{left2}{StringTable.amE()}", StringTable.K(), StringTable.F()),
            new ScrollViewer { Content = list, MaxHeight = 260 });
        var pick = await Overlay.Current.Show(StringTable.amB() + cosmetic.Name,
            body, (StringTable.pM(), StringTable.zI(), StringTable.O()), (StringTable.Cp(), StringTable.aCl(), StringTable.bF()));
        // Any result other than the StringTable.aCl() key, such as cancel, ends the gift.
        if (pick != StringTable.aCl()) return;
        var target = list.Children.OfType<RadioButton>()
            .FirstOrDefault(button => button.IsChecked ?? false)?.Tag as Person;
        if (target is null) return;
        // The balance is checked after the friend is picked, using shop.Balance as it stands then,
        // which a daily claim may have raised while the dialog was open.
        if (shop.Balance < cost)
        {
            Overlay.Current.Message(StringTable.aMQ(),
                $"{cosmetic.Name}{StringTable.aMq()}{Crystals(cost)}{StringTable.aMR()}{Crystals(shop.Balance)}{StringTable.fj()}");
            return;
        }

        try
        {
            var outcome = await api.GiftAsync(cosmetic.Id, target.Uuid, CancellationToken.None);
            App.State.Toast($"{StringTable.ame()}{cosmetic.Name}{StringTable.Cl()}{target.Name}{StringTable.fj()}", StringTable.aQ(), null);
            // The header takes the balance returned by the gift, then the reload refreshes the
            // rest.
            balance.Text = Crystals(outcome.Balance);
        }
        catch (ServicesException ex)
        {
            Overlay.Current.Message(StringTable.amF(), ex.Message);
        }

        await LoadAsync();
    }

    /// <summary>Redeems a code for a cosmetic and/or crystals.</summary>
    private async Task Redeem()
    {
        if (App.State.Services is not { } api) return;
        // Codes are capped at 40 characters by the box.
        var field = new TextBox { Watermark = StringTable.wd(), MaxLength = 40, Width = 260 };
        var body = Ui.Col(10,
            Ui.P(StringTable.amh(), StringTable.K(), StringTable.F()),
            field);
        string pick = await Overlay.Current.Show(StringTable.sb(), body,
            (StringTable.pM(), StringTable.zI(), StringTable.O()), (StringTable.amI(), StringTable.aCl(), StringTable.bF()));
        if (pick != StringTable.aCl()) return;
        // Surrounding whitespace is trimmed; a blank code ends the flow without a request.
        string code = field.Text?.Trim() ?? StringTable.O();
        if (code.Length == 0) return;

        try
        {
            var outcome = await api.RedeemAsync(code, CancellationToken.None);
            var bits = new List<string>();
            // The result lists crystals and the cosmetic name when present; with neither, a
            // separate fixed message is shown.
            if (outcome.Crystals > 0) bits.Add(Crystals(outcome.Crystals));
            if (outcome.Cosmetic is not null) bits.Add(outcome.Cosmetic.Name);
            Overlay.Current.Message(StringTable.ami(),
                bits.Count == 0 ? StringTable.amj() : $"{StringTable.amJ()}{string.Join(StringTable.lT(), bits)}{StringTable.fj()}");
            // The cosmetics-changed notice and library reset run even when only crystals were
            // granted.
            App.State.CosmeticsChangedNow();
            page.ResetLibrary();
        }
        catch (ServicesException ex)
        {
            Overlay.Current.Message(StringTable.amK(), ex.Message);
        }

        // Reloads after both success and a service error.
        await LoadAsync();
    }

    /// <summary>The daily reward was claimed: show the new balance and keep the loaded shop in step.</summary>
    private void OnClaimed(DailyClaimed claimed)
    {
        // Takes the balance from the claim result rather than waiting for a reload.
        balance.Text = Crystals(claimed.Balance);
        if (shop is not null) shop.Balance = claimed.Balance;   // so a buy right after reckons right
    }
}
