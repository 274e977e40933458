/*
 * Builds the season screen and refreshes it whenever season data changes or the page is shown.
 * Load checks the connection state, fetches season, achievements and recap data, and hands them to
 * Build, which stacks the hero, tasks, rewards, level track, earning ways and achievements into
 * one scroller. The `body` field is the single host whose content is swapped between loading,
 * error and finished views. The `shown` and `poller` fields record which client a load is running
 * for and which client the current view came from. Cosmetic thumbnails start as icons and are
 * replaced asynchronously, using static caches shared by every instance of the page.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Midnight.Launcher;
using Midnight.Launcher.Services;
using MidnightLauncher.Design;
using MidnightLauncher.Ui;

namespace MidnightLauncher.Pages;

// The season page: progress and pass, playtime goals, rewards by level, ways to earn XP
// and achievements.
public sealed partial class SeasonPage : Page
{
    /// <summary>
    /// Width of one level column on the track. Together with the track's 6-pixel spacing it gives
    /// the 78-pixel step used when scrolling to the current level.
    /// </summary>
    private const double ColumnWidth = 72;
    /// <summary>
    /// Default thickness for Bar. The hero uses 8, the goals 5, and the way and achievement rows 4.
    /// </summary>
    private const double BarHeight = 6;
    /// <summary>
    /// Height of every reward slot on the level track, and of the free and premium row labels, so
    /// each label lines up with its row of slots.
    /// </summary>
    private const double RowHeight = 64;

    /// <summary>
    /// The client whose view or error card `body` currently shows. It is cleared when the user is
    /// banned or there is no client, so a later load shows the loading card again instead of
    /// keeping stale content.
    /// </summary>
    private ServicesClient? poller;
    // The client a load is running for, so overlapping calls do not fetch twice.
    private ServicesClient? shown;
    /// <summary>
    /// Holds whichever view Load last produced; the page's Content is set to it once and never
    /// replaced.
    /// </summary>
    private readonly ContentControl body = new();

    // Texture bytes and animation data, cached across renders.
    private static readonly Dictionary<string, byte[]> Textures = [];
    /// <summary>
    /// Static and shared by all instances; the shown code never evicts entries. Textures are keyed
    /// by a cosmetic's TextureHash, and animation data by its animation URL.
    /// </summary>
    private static readonly Dictionary<string, CapeAnimation> Metas = [];

    // Joining words that stay lower case inside a title-cased way name.
    private static readonly HashSet<string> SmallWords = new(StringComparer.OrdinalIgnoreCase) { "swords", "sword", "breeze", "wind", "trophy", "cup", "medal", "award", "shield", "star", "sparkles", "spark", "bolt" };

    public SeasonPage()
    {
        Content = body;
        // The handler stays subscribed for the page's lifetime; nothing here removes it.
        State.SeasonChanged += OnSeasonChanged;
        FollowAccount();
    }

    /// <summary>
    /// The returned task is discarded. Load catches the network and service exceptions it expects
    /// and turns them into an error card.
    /// </summary>
    public override void Shown() => _ = Load();

    // Season data changed elsewhere: reload if the page is on screen.
    private void OnSeasonChanged() => AppState.Post(() => { if (IsVisible) _ = Load(); });

    /// <summary>
    /// Ends in one of four states: a banned card, a loading or connect card when there is no
    /// client, the finished view, or an offline card with a retry button. A second call for the
    /// same client while one is in flight returns at once. Results are dropped if the active client
    /// changed during the awaits, so a switched account never gets another account's view.
    /// </summary>
    private async Task Load()
    {
        // Clearing `poller` means that after an unban the next load starts from the loading card.
        if (State.Status == ServicesStatus.Banned) { body.Content = Ui.Ui.StateCard(FriendsPage.Banned()); poller = null; return; }

        var s = State.Services;
        if (s == null)
        {
            body.Content = State.Status == ServicesStatus.Connecting
                ? Ui.Ui.StateCard(Ui.Ui.Loading(Strings.Season_Loading))
                : Ui.Ui.StateCard(Ui.Ui.State(Icons.Trophy, Strings.Season_Title, Strings.Season_NoServer, Ui.Ui.Btn(Strings.Shell_Connect, Strings.Season_Open, () => AccountMenu.AddMicrosoftAsync(), "btn-primary"), false));
            poller = null; return;
        }
        // `shown` is set before the first await, so a SeasonChanged event or Shown call that
        // arrives mid-fetch returns here instead of fetching a second time.
        if (ReferenceEquals(shown, s)) return;
        shown = s;
        // A reload for the client already on screen keeps the old view, or the old error card,
        // visible until the new one is ready. Only a first load or a client switch shows the
        // spinner.
        if (body.Content == null || !ReferenceEquals(poller, s)) body.Content = Ui.Ui.StateCard(Ui.Ui.Loading(Strings.Season_Loading));

        try
        {
            await Motion.SettledAsync();
            // Started before the other awaits so it runs alongside them. FetchWrappedAsync returns
            // null on failure, so a missing recap never fails the page.
            var wrapping = FetchWrappedAsync(s);
            var season = await s.SeasonAsync();
            var achievements = await s.AchievementsAsync();
            var wrapped = await wrapping;
            var view = Build(season, achievements, wrapped);
            // The account may have changed while the requests were awaited; in that case the
            // result belongs to a client that is no longer active.
            if (!ReferenceEquals(State.Services, s)) return;
            body.Content = view;
            poller = s;
        }
        catch (Exception ex) when (ex is ServicesException or HttpRequestException or IOException or TaskCanceledException)
        {
            if (!ReferenceEquals(State.Services, s)) return;
            // A ServicesException carries a server message worth showing; transport failures get
            // the generic text. Setting `poller` lets a retry keep this card up instead of
            // flashing the spinner.
            body.Content = Ui.Ui.StateCard(Ui.Ui.State(Icons.Warning, Strings.Shell_Offline, ex is ServicesException se ? se.Message : Strings.Season_LoadFailed, Ui.Ui.Btn(Strings.Shell_Retry, null, () => _ = Load()).Tip(Strings.Season_RetryTooltip), false));
            poller = s;
        }
        finally { if (ReferenceEquals(shown, s)) shown = null; }
    }

    /// <summary>
    /// Sections appear in a fixed order. Rewards is skipped when no level carries a cosmetic. The
    /// 12-pixel right and bottom margin keeps the content clear of the scrollbar edge.
    /// </summary>
    private Control Build(SeasonInfo g, List<AchievementInfo> achievements, SeasonWrapped? wrapped)
    {
        var col = Ui.Ui.Col(24, Hero(g, wrapped));
        col.Children.Add(Tasks(g.Tasks));
        var rewards = Rewards(g);
        if (rewards != null) col.Children.Add(rewards);
        col.Children.Add(Levels(g));
        col.Children.Add(Ways(g));
        col.Children.Add(Achievements(achievements));
        return new ScrollViewer { Content = Ui.Ui.Margin(col, 0, 0, 12, 12), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    // Thin 0..1 progress bar with pill corners.
    private static Control Bar(double share, double height = BarHeight)
    {
        // Out-of-range shares are clamped, so callers may pass done/of without bounding it. For
        // example, 7/5 fills the bar and a negative value empties it.
        var bar = new ProgressBar { Minimum = 0, Maximum = 1, Value = Math.Clamp(share, 0, 1), Height = height, MinHeight = height };
        // Bound as a dynamic resource so the pill radius follows theme changes.
        bar[!TemplatedControl.CornerRadiusProperty] = new DynamicResourceExtension(Tokens.Pill);
        return bar;
    }

    // Time left in the season, in whole days.
    private static string Duration(DateTime endsAtUtc)
    {
        // Whole days are floored, but never below one while time remains. So 3.9 days shows three
        // days, while both 1.5 and 0.3 days show the "tomorrow" text.
        var left = endsAtUtc - DateTime.UtcNow;
        if (left <= TimeSpan.Zero) return Strings.Season_TaskEnded;
        var days = Math.Max(1, (int)Math.Floor(left.TotalDays));
        return days == 1 ? Strings.Season_TaskEndsTomorrow : string.Format(Strings.Season_TaskEndsInDays, days);
    }

    // Accent colour to fall back on when the theme has no accent brush.
    private static Color AccentColor()
    {
        // Only a Color resource is accepted; a brush under that key falls through to the fixed
        // colour.
        var res = Application.Current?.FindResource("Success");
        return (res is Color c) ? c : Color.Parse("#3DDC84");
    }

    // Section heading with an optional note on the right.
    private static Control SectionHead(string title, string? right = null)
    {
        var label = Ui.Ui.T(title, "price-title");
        label.VerticalAlignment = VerticalAlignment.Center;
        if (right == null) return label;
        var amount = Ui.Ui.T(right, "muted", "sm");
        amount.VerticalAlignment = VerticalAlignment.Center;
        // The title takes the stretching first column and the note sits at its natural width on
        // the right.
        var row = Ui.Ui.Cols(Cols.Star, label, amount);
        row.ColumnSpacing = 12;
        return row;
    }

    // Small icon-and-text chip; `strong` marks it with the accent.
    private static Control Tag(string icon, string text, bool strong = false)
    {
        // The glyph is drawn at 12 pixels with the icon brush. The chip's look comes from the
        // "tag" style class, plus "accent" when strong.
        var glyph = Icons.Themed(icon, Tokens.BrushIcon, 12, 2);
        var label = Ui.Ui.T(text);
        glyph.VerticalAlignment = label.VerticalAlignment = VerticalAlignment.Center;
        var tag = Ui.Ui.Classes(new Border { Child = Ui.Ui.Row(6, glyph, label), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left }, "tag");
        if (strong) tag.Classes.Add("accent");
        return tag;
    }

    /// <summary>
    /// Binds the corner radius to the theme's pill token rather than a fixed value.
    /// </summary>
    private static void Pill(Border border) => border[!Border.CornerRadiusProperty] = new DynamicResourceExtension(Tokens.Pill);

    /// <summary>
    /// A level ring beside the name, end-date chip, XP bar and recap buttons, with the buy card on
    /// the right, all over the hero backdrop. At or above MaxLevel the ring and bar are full.
    /// Otherwise the share is LevelXp / XpPerLevel, with a divisor of at least one: 250 of 1000 XP
    /// gives 0.25 to both the ring and the bar.
    /// </summary>
    private Control Hero(SeasonInfo g, SeasonWrapped? wrapped)
    {
        var done = g.Level >= g.MaxLevel;
        var share = done ? 1 : (double)g.LevelXp / Math.Max(1, g.XpPerLevel);

        // Negative levels display as 0. The invariant culture keeps the digits plain whatever the
        // UI locale.
        var level = new TextBlock { Text = Math.Max(0, g.Level).ToString(System.Globalization.CultureInfo.InvariantCulture), FontSize = 30, FontWeight = FontWeight.Bold, LineHeight = 32 };
        var max = Ui.Ui.T(string.Format(Strings.Season_Of, g.MaxLevel), "accent", "sm");
        level.HorizontalAlignment = max.HorizontalAlignment = HorizontalAlignment.Center;
        var levelRow = Ui.Ui.Col(0, level, max);
        levelRow.HorizontalAlignment = HorizontalAlignment.Center;
        levelRow.VerticalAlignment = VerticalAlignment.Center;
        var ring = new Panel { Width = 104, Height = 104, VerticalAlignment = VerticalAlignment.Center };
        ring.Children.Add(new ProgressRing { Share = share });
        ring.Children.Add(levelRow);

        var name = Ui.Ui.T(g.Name, "heading-white");
        name.VerticalAlignment = VerticalAlignment.Center;
        var title = Ui.Ui.Row(12, name, Tag(Strings.Season_Ends, Duration(g.EndsAt), true));
        // Three cases: the maxed text; "x/y XP to n+1" from level 1 upward; and at level 0 the
        // same count without naming a target level.
        var progress = done
            ? Strings.Season_Maxed
            : g.Level > 0
                ? $"{g.LevelXp.ToString(Strings.Season_NumberFormat)}/{g.XpPerLevel.ToString(Strings.Season_NumberFormat)} XP to {g.Level + 1}"
                : $"{g.LevelXp.ToString(Strings.Season_NumberFormat)}/{g.XpPerLevel.ToString(Strings.Season_NumberFormat)} XP";
        var progressTag = Ui.Ui.T(progress, "sm");
        progressTag.FontWeight = FontWeight.SemiBold;
        // Total season XP, separate from the progress within the current level shown on the left.
        var xpTag = Ui.Ui.T($"{g.Xp.ToString(Strings.Season_NumberFormat)} XP", "accent", "sm");
        var xpRow = Ui.Ui.Cols(Cols.Star, progressTag, xpTag);
        xpRow.ColumnSpacing = 12;

        var col = Ui.Ui.Col(12, title, Bar(share, 8), xpRow);
        // Only present when the recap fetch succeeded.
        var prompt = WrappedPrompt(wrapped);
        if (prompt != null) col.Children.Add(Ui.Ui.Margin(prompt, 0, 4, 0, 0));
        col.VerticalAlignment = VerticalAlignment.Center;
        col.MaxWidth = 560;
        col.HorizontalAlignment = HorizontalAlignment.Left;

        var buy = BuyButton(g);
        var grid = Ui.Ui.Cols(Cols.Hero, ring, col, buy);
        grid.ColumnSpacing = 24;
        grid.Margin = new Avalonia.Thickness(24, 24);
        grid.VerticalAlignment = VerticalAlignment.Center;
        var backdrop = new InstanceBackdrop { Placement = BackdropPlacement.Hero };
        backdrop[!InstanceBackdrop.CornerRadiusProperty] = new DynamicResourceExtension(Radius.HeroShell);
        // The built-in scene is used only when one is found; otherwise the backdrop keeps its
        // default look.
        if (InstanceBackgrounds.BuiltIn(global::Resources.StringTable.fo()) is { } scene) backdrop.Show(InstanceBackgrounds.Picture(scene));
        // The backdrop keeps its art to the right of the text, clear of the buy card.
        var stage = new Panel { MinHeight = 196, Children = { backdrop, grid } };
        // Keeps at least 320 pixels for text. At a width of 1000 the edge sits at 670; at 500 it
        // is held at 320.
        stage.SizeChanged += (_, e) => backdrop.TextEdge = Math.Max(320, e.NewSize.Width - 330);
        var shell = new Border { Child = stage, ClipToBounds = true, BorderThickness = new Avalonia.Thickness(1) };
        shell[!Border.CornerRadiusProperty] = new DynamicResourceExtension(Radius.HeroShell);
        shell[!Border.BorderBrushProperty] = new DynamicResourceExtension(Tokens.BrushBorder);
        shell.BoxShadow = Tokens.ShadowHero;
        return shell;
    }

    /// <summary>
    /// Any expected failure, including malformed JSON, becomes null, and the hero then omits the
    /// recap buttons.
    /// </summary>
    private static async Task<SeasonWrapped?> FetchWrappedAsync(ServicesClient s)
    {
        try { return await s.WrappedAsync(); }
        catch (Exception ex) when (ex is ServicesException or HttpRequestException or IOException or TaskCanceledException or JsonException) { return null; }
    }

    // A button to this season's recap, and one to the previous season's when there is one.
    private static Control? WrappedPrompt(SeasonWrapped? wrapped)
    {
        if (wrapped == null) return null;
        // Passing null opens the current season's recap.
        var row = Ui.Ui.Row(8, Ui.Ui.BtnAsync(Wrapped.ButtonLabel(wrapped), null, () => Wrapped.OpenAsync(null), "accent", "sm").Tip(Strings.Wrapped_Tooltip));
        if (wrapped.Previous is { } anterior)
            row.Children.Add(Ui.Ui.BtnAsync($"{anterior.Name}{Strings.Wrapped_ButtonSuffix}", null, () => Wrapped.OpenAsync(anterior.Id), "accent", "sm").Tip(Strings.Wrapped_Tooltip));
        row.HorizontalAlignment = HorizontalAlignment.Left;
        return row;
    }

    /// <summary>
    /// With the pass owned, the card shows the owned headline and a note. Otherwise it shows a
    /// crystal purchase button, paired with a dollar checkout button when PayOpen is set.
    /// </summary>
    private Control BuyButton(SeasonInfo g)
    {
        var pass = g.Pass != null;
        var way = new Border { Width = 38, Height = 38, CornerRadius = Tokens.Radius(10), Child = Icons.Themed(Icons.Trophy, pass ? Tokens.BrushSuccess : Tokens.BrushIcon, 19, 2) };
        // The accent brush is bound by resource so the owned tile follows theme changes. The
        // unowned tile uses the "tile" class instead.
        if (pass) way.Bind(Border.BackgroundProperty, way.GetResourceObservable("AccentBrush"));
        else way.Classes.Add("tile");
        way.VerticalAlignment = VerticalAlignment.Center;
        var headline = Ui.Ui.T(pass ? Strings.Season_PassOwned : g.Name + Strings.Season_PassTitleSuffix, "price-title");
        var detail = Ui.Ui.T(Perks(g), "muted-strong", "sm");
        detail.TextWrapping = TextWrapping.Wrap;
        var row = Ui.Ui.Cols(Cols.Auto, way, Ui.Ui.Col(2, headline, detail));
        row.ColumnSpacing = 12;
        // Index 1 is the headline and detail column; centring it keeps short text level with the
        // 38-pixel icon.
        row.Children[1].VerticalAlignment = VerticalAlignment.Center;

        var stack = Ui.Ui.Col(12, row);
        if (pass)
        {
            var done = Ui.Ui.P(Strings.Season_PassShown, "muted", "sm");
            stack.Children.Add(done);
        }
        else
        {
            var buy = Ui.Ui.BtnAsync($"{g.Price.Crystals.ToString(Strings.Season_NumberFormat)}{Strings.Season_Crystals_Symbol}", null, () => BuyPassAsync(g), "btn-primary").Tip(Strings.Season_BuyPassTooltipPrefix);
            buy.HorizontalAlignment = HorizontalAlignment.Stretch;
            buy.HorizontalContentAlignment = HorizontalAlignment.Center;
            if (g.PayOpen)
            {
                var dollars = Ui.Ui.BtnAsync($"{Strings.Season_PayIn}{g.Price.Dollars}", null, () => PassCheckoutAsync(g)).Tip(Strings.Season_PayInTooltip);
                var pair = Ui.Ui.Cols(Cols.Star, buy, dollars);
                pair.ColumnSpacing = 8;
                stack.Children.Add(pair);
            }
            else
            {
                stack.Children.Add(buy);
            }
        }

        var stub = new Border { Child = stack, Padding = new Avalonia.Thickness(16), Width = 290, VerticalAlignment = VerticalAlignment.Center };
        return Ui.Ui.Classes(stub, "card");
    }

    // What the premium track holds: its cosmetics and its crystals.
    private static string Perks(SeasonInfo g)
    {
        // Counts only the premium track. For example, three premium cosmetics plus 500 premium
        // crystals gives a cosmetics phrase and a crystal amount joined by Ui.List. With neither,
        // the no-perks text is returned.
        var premium = g.Levels.Sum(lv => lv.Premium?.Crystals ?? 0);
        var named = g.Levels.Count(lv => lv.Premium?.Cosmetic != null);
        var parts = new List<string>();
        if (named > 0) parts.Add(named == 1 ? Strings.Season_PerkCosmetic : string.Format(Strings.Season_PerkCosmetics, named));
        if (premium > 0) parts.Add($"{premium.ToString(Strings.Season_NumberFormat)}{Strings.Season_Crystals_Symbol}");
        return parts.Count == 0 ? Strings.Season_NoPerks : Ui.Ui.List(parts);
    }

    /// <summary>
    /// Runs only after the confirm dialog is accepted. On success it shows a toast, signals that
    /// cosmetics changed and reloads the page. Server errors show the server's message, transport
    /// errors show a generic one, and other exceptions are not caught here.
    /// </summary>
    private async Task BuyPassAsync(SeasonInfo g)
    {
        if (State.Services is not { } s) return;
        if (!await Page.Overlay.Confirm(
                $"{g.Name}{Strings.Season_PassTitleSuffix}",
                $"Open changeable shell overlay callers (comma separated):\n\n{g.Name}<{g.Price.Crystals.ToString(Strings.Season_NumberFormat)} crystals; active ones stay forever>",
                Strings.Season_Buy,
                false))
            return;
        try
        {
            await s.BuyPassAsync();
            State.Toast(Strings.Season_BoughtPrefix + g.Name + Strings.Season_BoughtSuffix, Strings.Season_PassTitle, null);
            State.CosmeticsChangedNow();
            // The reload replaces the buy card with the owned state. `poller` already matches, so
            // the old view stays up while it fetches.
            await Load();
        }
        catch (ServicesException ex) { Page.Overlay.Message(g.Name + Strings.Season_PassTitleSuffix, ex.Message); }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException) { Page.Overlay.Message(g.Name + Strings.Season_PassTitleSuffix, Strings.Season_PayTransportFailure); }
    }

    /// <summary>
    /// Asks the server for a checkout address and opens it externally. Failures are reported with
    /// the same messages as BuyPassAsync.
    /// </summary>
    private async Task PassCheckoutAsync(SeasonInfo g)
    {
        if (State.Services is not { } s) return;
        string url;
        try
        {
            url = await s.PassCheckoutAsync();
        }
        catch (ServicesException ex) { Page.Overlay.Message(g.Name + Strings.Season_PassTitleSuffix, ex.Message); return; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException) { Page.Overlay.Message(g.Name + Strings.Season_PassTitleSuffix, Strings.Season_PayTransportFailure); return; }
        // Only a value beginning with "http" (which covers https) is opened; anything else is
        // dropped without a message.
        if (!url.StartsWith("http", StringComparison.Ordinal)) return;
        Files.Open(url);
        Page.Overlay.Message(g.Name + Strings.Season_PassTitleSuffix, Strings.Season_PayOpened);
    }

    // Every cosmetic the season hands out, free and premium, as a grid of cards.
    private static Control? Rewards(SeasonInfo g)
    {
        // Each level yields a free entry and a premium entry, kept only when a cosmetic is
        // attached. Order follows g.Levels, with free before premium within a level.
        var rewards = g.Levels
            .SelectMany(lv => new[] { (Level: lv.Level, Premium: false, Reward: lv.Free), (Level: lv.Level, Premium: true, Reward: lv.Premium) })
            .Where(x => x.Reward?.Cosmetic != null)
            .ToList();
        if (rewards.Count == 0) return null;
        // At least four and at most five columns. Two rewards leave two empty cells in a
        // four-column row, and seven rewards wrap onto a second row of five.
        var grid = new UniformGrid { Columns = Math.Clamp(rewards.Count, 4, 5), ColumnSpacing = 12, RowSpacing = 12 };
        foreach (var (level, premium, reward) in rewards)
        {
            // The Where above already removed entries without a reward, so the null-forgiving
            // operator reflects that filter.
            grid.Children.Add(Cell(g, level, premium, reward!));
        }
        return Ui.Ui.Col(12, SectionHead(Strings.Season_Rewards), grid);
    }

    // A reward card: artwork with its level tag and badge, then name, kind and what it adds.
    private static Control Cell(SeasonInfo g, int lv, bool premium, SeasonReward r)
    {
        var c = r.Cosmetic;
        // `owned` means the level has been reached. `locked` applies only to premium rewards while
        // no pass is held.
        var owned = g.Level >= lv;
        var locked = premium && g.Pass == null;

        var art = Thumb(c);
        var thumb = Ui.Ui.Classes(new Border { Height = 150, CornerRadius = Tokens.Radius(10), ClipToBounds = true, Child = art }, "well");
        var floor = new Panel();
        floor.Children.Add(thumb);
        var tag = Tag(premium ? Icons.Trophy : Icons.Edit, $"{Strings.Season_LevelShort}{lv}", false);
        tag.HorizontalAlignment = HorizontalAlignment.Left;
        tag.VerticalAlignment = VerticalAlignment.Top;
        tag.Margin = new Avalonia.Thickness(8);
        floor.Children.Add(tag);
        var glyph = Badge(r.Given, locked, 18);
        if (glyph != null)
        {
            glyph.Margin = new Avalonia.Thickness(8);
            floor.Children.Add(glyph);
        }

        var headline = Ui.Ui.T(c.Name);
        headline.FontWeight = FontWeight.SemiBold;
        headline.TextTrimming = TextTrimming.CharacterEllipsis;
        // Types not listed here fall through to the cape label.
        var kind = c.Type == CosmeticType.Skin ? Strings.Caravan_KindSkin : c.Type == CosmeticType.Trim ? Strings.Season_Trim : c.Type == CosmeticType.Head ? Strings.Cosmetics_Head : c.Type == CosmeticType.Elytra ? Strings.Cosmetics_Elytra : c.Type == CosmeticType.Shield ? Strings.Season_Shield : Strings.Cosmetics_Cape;
        var track = premium ? Strings.Cosmetics_Pass : Strings.Cosmetics_Free;
        // A reward with no crystals appends Season_None_Neutral; otherwise a separator and the
        // amount are added after the track name.
        var crystals = r.Crystals <= 0 ? Strings.Season_None_Neutral : $"{Strings.Season_Separator}{r.Crystals.ToString(Strings.Season_NumberFormat)}{Strings.Season_Crystals_Symbol}";
        var detail = Ui.Ui.T(kind + Strings.Season_Separator + track + crystals, "muted", "sm");
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        var card = Ui.Ui.Card(Ui.Ui.Col(12, floor, Ui.Ui.Col(2, headline, detail)), 12, "card");

        // Precedence is given, then locked behind the pass, then a level not yet reached, and
        // otherwise the neutral text.
        var note = r.Given ? Strings.Season_GivenNow : locked ? Strings.Season_IncludedInPass : !owned ? $"Level {lv}" : Strings.Season_None_Neutral;
        Ui.Ui.Tip(card, c.Name + note);
        return card;
    }

    // Corner badge: a check once given, a pass mark while the reward waits on the pass.
    private static Control? Badge(bool given, bool locked, double size = 18)
    {
        // Returns null when the reward is neither given nor locked, and callers then add no badge.
        // Given wins over locked for the icon and colour.
        if (!given && !locked) return null;
        var badge = new Border { Width = size, Height = size, Child = Icons.Themed(given ? Icons.Check : Icons.Trophy, given ? Tokens.BrushOnAccent : Tokens.BrushIcon, size * 0.6, 2), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
        Pill(badge);
        if (given) badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("AccentBrush"));
        else badge.Classes.Add("tile");
        return badge;
    }

    // The level track: row labels beside a horizontal scroller that opens on the current level.
    private static Control Levels(SeasonInfo g)
    {
        // One fixed-width column per entry, in the order g.Levels supplies.
        var track = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var lv in g.Levels)
        {
            track.Children.Add(LevelColumn(g, lv));
        }

        var heading = Ui.Ui.T(Strings.Cosmetics_Free, "muted-strong", "sm");
        heading.FontWeight = FontWeight.SemiBold;
        var star = Icons.Themed(Icons.Trophy, Tokens.BrushIcon, 12, 2);
        var one = Ui.Ui.T(Strings.Season_Premium, "muted-strong", "sm");
        one.FontWeight = FontWeight.SemiBold;
        one.VerticalAlignment = heading.VerticalAlignment = star.VerticalAlignment = VerticalAlignment.Center;
        // Each label box is RowHeight tall with 8 pixels between them, matching the two reward
        // slots stacked in every column.
        var labels = Ui.Ui.Col(8, new Border { Height = RowHeight, Child = heading }, new Border { Height = RowHeight, Child = Ui.Ui.Row(4, star, one) });
        labels.Margin = new Avalonia.Thickness(0, 36, 0, 0);

        var scroller = new ScrollViewer { Content = track, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        scroller.Padding = new Avalonia.Thickness(0, 0, 0, 12);
        var grid = Ui.Ui.Cols(Cols.Auto, labels, scroller);
        grid.ColumnSpacing = 12;
        // Opens scrolled so the current level sits second from the left.
        scroller.AttachedToVisualTree += (_, _) => AppState.Post(Center);
        // Each column advances ColumnWidth 72 + spacing 6 = 78 pixels. At level 10 the offset is 8
        // × 78 = 624, so level 9 is leftmost and level 10 second. Levels 0 and 1 clamp to 0.
        void Center() => scroller.Offset = new Avalonia.Vector(Math.Max(0, (Math.Max(1, g.Level) - 2) * 78), 0);
        return Ui.Ui.Col(12, SectionHead(Strings.Season_Levels, $"{Strings.Season_LevelShort}{Math.Max(0, g.Level)} of {g.MaxLevel}"), Ui.Ui.Card(grid, 16, "card"));
    }

    // One level on the track: connector and number dot, then its free and premium rewards.
    private static Control LevelColumn(SeasonInfo g, SeasonLevel lv)
    {
        // Level 0 or below has nothing reached, so the first dot is marked current instead.
        var reached = g.Level >= lv.Level;
        var current = g.Level == lv.Level || g.Level <= 0 && lv.Level == 1;
        var line = new Grid { ColumnDefinitions = ColumnDefinitions.Parse(Cols.Halves), Height = 3, VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(-3, 0) };
        // The first level has no left half and the last has no right half. The right half lights
        // only once the next level is reached, so it shows as a completed link.
        if (lv.Level > 1) line.Children.Add(Segment(reached, 0));
        if (lv.Level < g.MaxLevel) line.Children.Add(Segment(g.Level >= lv.Level + 1, 1));

        var number = Ui.Ui.T(lv.Level.ToString(System.Globalization.CultureInfo.InvariantCulture), "sm");
        number.FontWeight = FontWeight.SemiBold;
        number.HorizontalAlignment = HorizontalAlignment.Center;
        number.VerticalAlignment = VerticalAlignment.Center;
        var dot = new Border { Width = 26, Height = 26, Child = number, HorizontalAlignment = HorizontalAlignment.Center };
        Pill(dot);
        if (reached)
        {
            dot.Bind(Border.BackgroundProperty, dot.GetResourceObservable("AccentBrush"));
            // Text colour is switched with the background so the number stays legible on the
            // accent fill.
            number.Bind(TextBlock.ForegroundProperty, number.GetResourceObservable(Tokens.BrushOnAccent));
        }
        else
        {
            dot.Classes.Add("tile");
            number.Classes.Add("muted");
        }
        if (current)
        {
            dot.BorderThickness = new Avalonia.Thickness(2);
            dot.Bind(Border.BorderBrushProperty, dot.GetResourceObservable(Tokens.BrushRing));
            // The current level's dot grows from 26 to 30 pixels to make room for its 2-pixel
            // ring.
            dot.Width = dot.Height = 30;
        }

        var stage = new Panel { Height = 30, Children = { line, dot } };
        // Free rewards are never locked. Premium ones are locked whenever the pass is missing,
        // even on reached levels.
        var col = Ui.Ui.Col(10, stage, Ui.Ui.Col(8, Reward(lv.Free, reached, false), Reward(lv.Premium, reached, g.Pass == null)));
        col.Width = ColumnWidth;
        return col;
    }

    private static Border Segment(bool lit, int column)
    {
        var segment = new Border();
        Grid.SetColumn(segment, column);
        // Lit halves use the accent brush; unlit ones use the theme track brush.
        segment.Bind(Border.BackgroundProperty, segment.GetResourceObservable(lit ? "AccentBrush" : Tokens.BrushTrack));
        return segment;
    }

    // One reward slot on the track: the cosmetic's thumbnail or a crystal amount, faded until earned.
    private static Control Reward(SeasonReward? r, bool reached, bool locked)
    {
        // A level with no reward in this row still gets an empty, dimmed slot so both rows keep
        // their alignment.
        var cell = Ui.Ui.Classes(new Border { Height = RowHeight, CornerRadius = Tokens.Radius(8), ClipToBounds = true }, "well");
        if (r == null)
        {
            cell.Opacity = 0.4;
            return cell;
        }

        Control art;
        string tip;
        if (r.Cosmetic is { } c)
        {
            art = Thumb(c);
            tip = c.Name + (r.Crystals <= 0 ? Strings.Season_None_Neutral : $"{Strings.Season_AndCrystals}{r.Crystals.ToString(Strings.Season_NumberFormat)}{Strings.Season_Crystals_Symbol}");
            cell.BorderThickness = new Avalonia.Thickness(1);
            // A highlight border marks cosmetic slots apart from crystal-only ones.
            cell[!Border.BorderBrushProperty] = new DynamicResourceExtension(Tokens.BrushHighlight);
        }
        else
        {
            var gem = Icons.Themed(Icons.Crystal, Tokens.BrushIcon, 18, 2);
            gem.HorizontalAlignment = HorizontalAlignment.Center;
            var amount = Ui.Ui.T(r.Crystals.ToString(Strings.Season_NumberFormat));
            amount.FontWeight = FontWeight.SemiBold;
            amount.HorizontalAlignment = HorizontalAlignment.Center;
            art = Ui.Ui.Col(3, gem, amount);
            art.VerticalAlignment = VerticalAlignment.Center;
            tip = $"{r.Crystals.ToString(Strings.Season_NumberFormat)}{Strings.Season_Crystals_Symbol}";
        }

        var stage = new Panel();
        stage.Children.Add(art);
        // A given reward is never shown as locked, even without the pass.
        var badge = Badge(r.Given, locked && !r.Given, 15);
        if (badge != null)
        {
            badge.Margin = new Avalonia.Thickness(0, 4, 4, 0);
            stage.Children.Add(badge);
            tip += r.Given ? Strings.Season_GivenNow : Strings.Season_IncludedInPass;
        }
        cell.Child = stage;
        // Full opacity only when given, or reached and not locked; everything else is drawn at
        // 0.75.
        cell.Opacity = r.Given || reached && !locked ? 1 : 0.75;
        Ui.Ui.Tip(cell, tip);
        return cell;
    }

    /// <summary>
    /// Starts with the type's fallback icon. Skins with an effect and trims with a trim swap in a
    /// local preview at once. Every other type is filled in later by the async Load overload, which
    /// replaces the Border's child.
    /// </summary>
    private static Control Thumb(Cosmetic c)
    {
        var thumb = new Border { ClipToBounds = true, Child = Fallback(c) };
        if (c.Type == CosmeticType.Skin)
        {
            if (c.Effect != null) thumb.Child = new EffectThumb(c.Effect);
        }
        else if (c.Type == CosmeticType.Trim)
        {
            if (c.Trim != null) thumb.Child = new TrimSwatch(c.Trim) { Margin = new Avalonia.Thickness(3) };
        }
        else
        {
            // Fire-and-forget. The border is returned immediately and its child changes when the
            // texture arrives.
            _ = Load(thumb, c);
        }
        return thumb;
    }

    /// <summary>
    /// Returns early, leaving the fallback, when there is no texture URL or no client. The texture
    /// is cached by hash, then rendered by type: heads need a model or keep the fallback, elytra
    /// and shields have their own views, and everything else is drawn as a cape. Animation is
    /// skipped for heads and under reduced motion. Expected failures are swallowed, leaving
    /// whatever child was last set.
    /// </summary>
    private static async Task Load(Border thumb, Cosmetic c)
    {
        if (c.TextureUrl.Length == 0 || App.State.Services is not { } s) return;
        try
        {
            // Cached by TextureHash rather than URL, so cosmetics sharing a hash reuse one
            // download.
            if (!Textures.TryGetValue(c.TextureHash, out var png)) Textures[c.TextureHash] = png = await s.TextureAsync(c.TextureUrl);
            thumb.Child = c.Type switch
            {
                _ when c.Type == CosmeticType.Head => c.Model != null ? new ModelThumb(c.Model, png) : Fallback(c),
                _ when c.Type == CosmeticType.Elytra => CosmeticsPage.ElytraOnBody(png),
                _ when c.Type == CosmeticType.Shield => CosmeticsPage.ShieldFront(png),
                _ => CosmeticsPage.CapeOnBody(png),
            };
            if (App.ReduceMotion || c.Type == CosmeticType.Head) return;
            if (c.AnimationUrl is not { } url) return;
            // Animation data is fetched through the same byte download and deserialised. The
            // result is stored even if null, and a null result is then skipped.
            if (!Metas.TryGetValue(url, out var meta)) Metas[url] = meta = JsonSerializer.Deserialize<CapeAnimation>(await s.TextureAsync(url), Json.Options);
            if (meta != null) CosmeticsPage.Spin(thumb.Child, c.Type, meta);
        }
        catch (Exception ex) when (ex is ServicesException or HttpRequestException or IOException or TaskCanceledException or JsonException) { }
    }

    /// <summary>
    /// Chooses a glyph by cosmetic type and centres it in the thumbnail, drawn with the text brush
    /// at 18 pixels.
    /// </summary>
    private static Control Fallback(Cosmetic c)
    {
        var g = c.Type switch
        {
            _ when c.Type == CosmeticType.Skin => Icons.Sparks,
            _ when c.Type == CosmeticType.Trim => Icons.Sparkle,
            _ when c.Type == CosmeticType.Head => Icons.Profiles,
            _ when c.Type == CosmeticType.Elytra => Icons.Feather,
            _ when c.Type == CosmeticType.Shield => CosmeticType.Shield,
            _ => Icons.Edit,
        };
        var icon = Icons.Themed(g, Tokens.BrushText, 18, 2);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        return icon;
    }

    // The daily reward banner beside the daily and weekly playtime goals.
    private Control Tasks(SeasonTasks? t)
    {
        var reward = new DailyReward(false, true);
        // Claiming the daily reward reloads the season data.
        reward.Claimed += _ => Load();
        var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse(Cols.Halves), ColumnSpacing = 12 };
        grid.Children.Add(reward);
        var reset = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
        if (t != null)
        {
            // The daily goal measures minutes against its target; the weekly goal below measures
            // days, with its own minutes figure in the name.
            var daily = Quota(Strings.Season_Daily, string.Format(Strings.Season_QuotaResets, t.Daily.Of), t.Daily.Minutes, t.Daily.Of, $"{t.Daily.Minutes}/{t.Daily.Of} min", t.Daily.Xp, t.Daily.Done, Strings.Season_TaskAllDone, Icons.Bolt);
            // Without an end time the weekly detail is Season_None_Neutral.
            var weeklyDetail = t.Weekly.EndsAt is { } ends ? At(ends) : Strings.Season_None_Neutral;
            var weekly = Quota(Strings.Season_Weekly, string.Format(Strings.Season_WeeklyGoal, t.Weekly.Minutes, t.Weekly.Of), t.Weekly.Days, t.Weekly.Of, $"{t.Weekly.Days}/{t.Weekly.Of} days", t.Weekly.Xp, t.Weekly.Done, weeklyDetail, Icons.Calendar);
            reset.Children.Add(daily);
            reset.Children.Add(weekly);
            grid.Children.Add(reset);
        }
        var col = Ui.Ui.Col(12, SectionHead(Strings.Season_Tasks), grid);

        // With the banner visible, the goals stack as two rows in column 1. When it hides, they
        // sit side by side across both columns.
        void Fit()
        {
            var narrow = reward.IsVisible; // with the banner showing, the goals stack in its second column
            // The section disappears only when the banner is hidden and there are no tasks.
            col.IsVisible = narrow || t != null; // nothing to show hides the section
            reset.ColumnDefinitions.Clear();
            reset.RowDefinitions.Clear();
            if (narrow)
            {
                reset.RowDefinitions = RowDefinitions.Parse(Cols.Halves);
                for (var i = 0; i < reset.Children.Count; i++) { Grid.SetRow(reset.Children[i], i); Grid.SetColumn(reset.Children[i], 0); }
                Grid.SetColumn(reset, 1);
                Grid.SetColumnSpan(reset, 1);
                return;
            }
            reset.ColumnDefinitions = ColumnDefinitions.Parse(Cols.Halves);
            for (var i = 0; i < reset.Children.Count; i++) { Grid.SetRow(reset.Children[i], 0); Grid.SetColumn(reset.Children[i], i); }
            Grid.SetColumn(reset, 0);
            Grid.SetColumnSpan(reset, 2);
        }
        // Fit runs once now and again whenever the banner's IsVisible changes.
        reward.PropertyChanged += (_, e) => { if (e.Property == Visual.IsVisibleProperty) Fit(); };
        Fit();
        return col;
    }

    // Time to the weekly reset in whole days, or one phrase within the last day.
    private static string At(DateTime endsAt)
    {
        // Days are rounded up: 2.1 days shows three days, while anything up to one day (0.9 or
        // exactly 1.0) gives the hours phrase. A reset in the past gives Season_None_Neutral.
        var left = endsAt - DateTime.UtcNow;
        if (left <= TimeSpan.Zero) return Strings.Season_None_Neutral;
        var days = (int)Math.Ceiling(left.TotalDays);
        return days > 1 ? string.Format(Strings.Season_FreeGoalNextInDays, days) : Strings.Season_FreeGoalNextInHours;
    }

    // Icon tile, label and goal with its XP tag, then a progress bar, the progress and a detail line.
    private static Control Quota(string label, string name, long done, long of, string progress, long xp, bool finished, string detail, string icon)
    {
        var tile = new Border { Width = 40, Height = 40, CornerRadius = Tokens.Radius(10), Child = Icons.Themed(finished ? Icons.Check : icon, finished ? Tokens.BrushSuccess : Tokens.BrushIcon, 18, 2) };
        tile.VerticalAlignment = VerticalAlignment.Center;
        if (finished) tile.Bind(Border.BackgroundProperty, tile.GetResourceObservable("AccentBrush"));
        else tile.Classes.Add("tile");
        var head = Ui.Ui.T(label, "muted", "sm");
        var title = Ui.Ui.T(name);
        title.FontWeight = FontWeight.SemiBold;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        var tag = finished ? Ui.Ui.Tag(Strings.Season_Done, Strings.Season_Earned) : Ui.Ui.Tag($"+{xp} XP", null);
        tag.VerticalAlignment = VerticalAlignment.Center;
        var levels = Ui.Ui.Cols(Cols.Star, Ui.Ui.Col(2, head, title), tag);
        levels.ColumnSpacing = 8;
        // A target of zero or less draws an empty bar rather than dividing by zero; overshoot is
        // clamped by Bar.
        var bar = Bar(of <= 0 ? 0 : (double)done / of, 5);
        bar.VerticalAlignment = VerticalAlignment.Center;
        var @goal = Ui.Ui.T(progress, "muted", "sm");
        var xpLine = Ui.Ui.T(detail, "muted", "sm");
        var bottom = Ui.Ui.Cols(Cols.BarRow, bar, @goal, xpLine);
        bottom.ColumnSpacing = 10;
        var col = Ui.Ui.Col(8, levels, bottom);
        col.VerticalAlignment = VerticalAlignment.Center;
        var grid = Ui.Ui.Cols(Cols.Auto, tile, col);
        grid.ColumnSpacing = 12;
        grid.VerticalAlignment = VerticalAlignment.Center;
        return Ui.Ui.Card(grid, 16, "card");
    }

    // Capitalises each word of a way's text; joining words after the first stay lower case.
    private static string TitleCase(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < words.Length; i++)
        {
            var word = words[i];
            words[i] = i <= 0 || !SmallWords.Contains(word)
                ? char.ToUpperInvariant(word[0]) + word.Substring(1)
                : word.ToLowerInvariant();
        }
        return string.Join(' ', words);
    }

    private static Control Ways(SeasonInfo g)
    {
        // One column per way; the minimum of one keeps an empty list from producing a zero-column
        // grid.
        var grid = new UniformGrid { Columns = Math.Max(1, g.Ways.Count), ColumnSpacing = 12 };
        foreach (var w in g.Ways)
        {
            var play = w.What.StartsWith(Strings.Season_WayPlaytimeMatch, StringComparison.OrdinalIgnoreCase);
            // Tests run in order and the first match wins: playtime prefix, then wins, then
            // speedrun, and otherwise the edit icon.
            var icon = play ? Icons.Bolt : (w.What.Contains(Strings.Season_WayWinMatch_Wins, StringComparison.OrdinalIgnoreCase) ? Strings.Profile_Icon_StatWins : (w.What.Contains(Strings.Season_Way_SpeedrunMatch, StringComparison.OrdinalIgnoreCase) ? Strings.Speedrun_Title : Icons.Edit));
            var tile = Ui.Ui.Classes(new Border { Width = 36, Height = 36, CornerRadius = Tokens.Radius(8), Child = Icons.Themed(icon, Tokens.BrushIcon, 17, 2), VerticalAlignment = VerticalAlignment.Center }, "tile");
            var name = Ui.Ui.T(TitleCase(w.What));
            name.FontWeight = FontWeight.SemiBold;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            var detail = Ui.Ui.T(w.Xp, "muted-strong", "sm");
            detail.TextTrimming = TextTrimming.CharacterEllipsis;
            var text = Ui.Ui.Col(3, name, detail);

            // Today's playtime XP against its daily cap.
            if (play && g.Today.PlayXpMax > 0)
            {
                // The check above on PlayXpMax > 0 avoids a zero divisor. For example, 120 of 300
                // XP today fills 0.4 of the bar.
                Control bar = Bar((double)g.Today.PlayXp / g.Today.PlayXpMax, 4);
                bar.VerticalAlignment = VerticalAlignment.Center;
                var cap = Ui.Ui.T($"{g.Today.PlayXp}/{g.Today.PlayXpMax}{Strings.Season_XpOfCap}", "muted", "sm");
                var row = Ui.Ui.Cols(Cols.Star, bar, cap);
                row.ColumnSpacing = 8;
                text.Children.Add(Ui.Ui.Margin(row, 0, 3, 0, 0));
            }

            text.VerticalAlignment = VerticalAlignment.Center;
            var item = Ui.Ui.Cols(Cols.Auto, tile, text);
            item.ColumnSpacing = 12;
            grid.Children.Add(Ui.Ui.Card(item, 16, "card"));
        }
        return Ui.Ui.Col(12, SectionHead(Strings.Season_HowToEarn), grid);
    }

    // Earned first, then by XP; the heading counts what is unlocked.
    private static Control Achievements(List<AchievementInfo> achievements)
    {
        // Unlocked entries come first because false sorts before true, then ascending XP. The sort
        // is stable, so ties keep their input order.
        var done = achievements.Count(a => a.UnlockedAt != null);
        // Always three columns, however many achievements there are.
        var grid = new UniformGrid { Columns = 3, ColumnSpacing = 12, RowSpacing = 12 };
        foreach (var a in achievements.OrderBy(a => a.UnlockedAt == null).ThenBy(a => a.Xp))
        {
            grid.Children.Add(Achievement(a));
        }

        const double gap = 12;
        return Ui.Ui.Col(gap, SectionHead(Strings.Season_Achievements, $"{done} of {achievements.Count} unlocked"), grid);
    }

    private static Control Achievement(AchievementInfo a)
    {
        var earned = a.UnlockedAt != null;
        // Earned achievements colour the icon with the earned brush; locked ones use the text
        // brush.
        var tile = new Border { Width = 34, Height = 34, CornerRadius = Tokens.Radius(8), Child = Icons.Themed(a.Icon, earned ? Tokens.BrushEarned : Tokens.BrushText, 16, 2) };
        tile.Classes.Add("tile");
        tile.VerticalAlignment = VerticalAlignment.Top;
        var name = Ui.Ui.T(a.Name);
        name.FontWeight = FontWeight.SemiBold;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        var xp = Ui.Ui.T($"+{a.Xp} XP", earned ? "muted-strong" : "muted", "sm");
        xp.VerticalAlignment = VerticalAlignment.Center;
        var what = Ui.Ui.P(a.What, "muted-strong", "sm");

        // Locked achievements with a goal show how far along they are.
        var col = Ui.Ui.Col(3, Ui.Ui.Cols(Cols.Star, name, xp), what);
        if (earned)
        {
            // Converted to local time and formatted as day and short month in the current culture.
            col.Children.Add(Ui.Ui.T($"Unlocked {a.UnlockedAt!.Value.ToLocalTime():d MMM}", "muted", "sm"));
        }
        else if (a.Progress is { Of: > 0 } progress)
        {
            // The pattern requires Of above zero, so the division is defined; Bar clamps any
            // overshoot.
            Control bar = Bar((double)progress.Done / progress.Of, 4);
            bar.VerticalAlignment = VerticalAlignment.Center;
            var row = Ui.Ui.Cols(Cols.Star, bar, Ui.Ui.T($"{progress.Done}/{progress.Of}", "muted", "sm"));
            row.ColumnSpacing = 8;
            col.Children.Add(row);
        }

        var grid = Ui.Ui.Cols(Cols.Auto, tile, col);
        grid.ColumnSpacing = 12;
        return Ui.Ui.Card(grid, 16, "card");
    }

    // Circular progress around the hero's level number: themed track, accent arc from the top.
    private sealed class ProgressRing : Control
    {
        /// <summary>
        /// Set once at creation by Hero. Render clamps it, so any value is accepted.
        /// </summary>
        public double Share { get; init; }

        /// <summary>
        /// Half the 7-pixel pen is taken off the radius so the stroke stays inside the bounds; at
        /// 104 pixels the radius is 48.5. The track circle is always drawn. A share of 0.999 or
        /// more draws a full circle, because an arc ending at its start point would draw nothing.
        /// Otherwise a clockwise arc runs from the top to angle -π/2 + share·2π; 0.25 ends at three
        /// o'clock. It uses the large-arc flag past one half and round caps.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            var size = Math.Min(Bounds.Width, Bounds.Height);
            var center = new Avalonia.Point(Bounds.Width / 2, Bounds.Height / 2);
            var radius = size / 2 - 3.5;
            // When the theme lacks the brush resources, fixed colours are used instead.
            var track = this.FindResource(Tokens.BrushTrack) as IBrush ?? new SolidColorBrush(Tokens.Track);
            var fill = this.FindResource("AccentBrush") as IBrush ?? new SolidColorBrush(AccentColor());
            context.DrawEllipse(null, new Pen(track, 7), center, radius, radius);

            var share = Math.Clamp(Share, 0, 1);
            if (share <= 0) return;
            if (share >= 0.999)
            {
                context.DrawEllipse(null, new Pen(fill, 7), center, radius, radius);
                return;
            }

            var angle = -Math.PI / 2 + share * 2 * Math.PI;
            var arc = new StreamGeometry();
            using (var ctx = arc.Open())
            {
                ctx.BeginFigure(new Avalonia.Point(center.X, center.Y - radius), false);
                ctx.ArcTo(new Avalonia.Point(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle)), new Avalonia.Size(radius, radius), 0, share > 0.5, SweepDirection.Clockwise);
                ctx.EndFigure(false);
            }
            context.DrawGeometry(null, new Pen(fill, 7, lineCap: PenLineCap.Round), arc);
        }
    }
}
