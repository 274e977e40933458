/*
 * Shows the current giveaway as a banner with a countdown, a ring of dots that drains toward the
 * next award, a winners board, a rules card and a live chat. Shown starts a fetch and a
 * once-per-second refresh loop tied to the generation counter. LoadAsync stores the JSON payload
 * in data, and RenderView rebuilds the controls and keeps references to the countdown, claiming
 * text and wheel, which RefreshView and the 40 ms drumroll timer then update from data without
 * refetching. Chat pushes and shared-state events feed AddChat or trigger reloads. A Spectacle
 * flag in the payload, or a specific error code on join or send, turns on SetSpectacle, which
 * blurs the layout and shows the sign-in gate over it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AccountSwitching;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using Midnight.Launcher.Services;
using MidnightLauncher.Ui;
using Resources;
using static MidnightLauncher.Ui.Ui;

namespace MidnightLauncher.Pages;

public sealed class GiveawayPage : Page
{
    private readonly ContentControl body = new();
    private readonly StackPanel chat = new() { Spacing = 2 };
    private readonly ScrollViewer chatScroll;
    private readonly TextBox chatInput = new() { Watermark = "Write a message...", MaxLength = 300 };
    /// <summary>
    /// Bumped by Shown and Hidden. Each AfterDelay loop keeps the value it started with and stops
    /// once they differ, so only the loop from the latest Shown keeps running.
    /// </summary>
    private int generation;
    /// <summary>
    /// The last giveaway payload. LoadAsync and JoinAsync replace it, and RenderView, RefreshView
    /// and RefreshWheel read it.
    /// </summary>
    private JsonObject? data;
    /// <summary>
    /// Counts RefreshView calls, roughly one per second. It throttles side work: every 4th tick
    /// polls the Discord link while the gate is up, every 20th sends presence, and every 3rd
    /// reloads once the end time has passed.
    /// </summary>
    private int tick;
    /// <summary>
    /// Blocks overlapping sends, for example when Enter is pressed again while a send is still
    /// awaiting.
    /// </summary>
    private bool sending;

    /// <summary>
    /// RenderView sets these and clears them to null first, so RefreshView skips them when no
    /// giveaway is rendered.
    /// </summary>
    private TextBlock? countdownText, claimingText;
    private Canvas? wheel;
    /// <summary>
    /// Only the bright overlay dot of each ring position, in clockwise order from the top.
    /// RefreshWheel sets their opacity by index.
    /// </summary>
    private readonly List<Ellipse> wheelDots = new();
    /// <summary>
    /// Animates the ring smoothly between the once-per-second RefreshView calls.
    /// </summary>
    private readonly DispatcherTimer drumroll = new() { Interval = TimeSpan.FromMilliseconds(40) };
    private readonly Grid layoutGrid;
    private readonly Control details;
    /// <summary>
    /// True while the gate overlay is shown and the main layout is blurred and disabled.
    /// </summary>
    private bool spectacle;
    private const int dotCount = 40;
    /// <summary>
    /// The end time the current ring window was measured for. The window is recomputed only when
    /// the payload's end time changes.
    /// </summary>
    private DateTime? wheelWindow;
    /// <summary>
    /// How many seconds a full ring represents. It starts at 1 so RefreshWheel never divides by
    /// zero before the first window is set.
    /// </summary>
    private double wheelWindowSeconds = 1;

    public GiveawayPage()
    {
        chatScroll = new ScrollViewer { Content = chat, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        drumroll.Tick += (_, _) => RefreshWheel();
        EmojiNames.Attach(chatInput);
        chatInput.KeyDown += Chat_KeyDown;

        // Enter in chatInput reaches the same SendAsync through Chat_KeyDown, and the sending flag
        // keeps the two paths from overlapping.
        var chatSubmit = BtnAsync("Send", StringTable.cg(), SendAsync, StringTable.ge());
        var chatRow = Cols(StringTable.Br(), chatInput, chatSubmit);
        chatRow.ColumnSpacing = 8;

        var chatHeader = Text("Chat", StringTable.Ba());
        chatHeader.MinHeight = 24;
        var chatGrid = new Grid
        {
            RowDefinitions = RowDefinitions.Parse("Auto,*,Auto"),
            RowSpacing = 12,
        };
        Grid.SetRow(chatScroll, 1);
        Grid.SetRow(chatRow, 2);
        chatGrid.Children.Add(chatHeader);
        chatGrid.Children.Add(chatScroll);
        chatGrid.Children.Add(chatRow);
        var chatCard = Card(chatGrid, 16, StringTable.BG());

        var detailsScroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        detailsScroll.ScrollChanged += (_, _) =>
        {
            // Adds a 12 px right margin only while the content is taller than the viewport,
            // leaving room for the scrollbar. The 0.5 px tolerance ignores rounding noise.
            double pad = detailsScroll.Extent.Height > detailsScroll.Viewport.Height + 0.5 ? 12 : 0;
            // Assigns only on a real change, so ordinary scroll events don't cause a new layout
            // pass.
            if (Math.Abs(body.Margin.Right - pad) > 0.1)
                body.Margin = new Thickness(0, 0, pad, 0);
        };
        layoutGrid = Cols(StringTable.na(),
            detailsScroll, chatCard);
        layoutGrid.ColumnSpacing = 20;
        layoutGrid.SizeChanged += (_, e) =>
        {
            // Picks the chat column width from the window width: 1400 or more gives 360, 1180 or
            // more gives 320, anything else 300. A width of 1250, for example, gives 320.
            double width = e.NewSize.Width >= 1400 ? 360 : e.NewSize.Width >= 1180 ? 320 : 300;
            if (Math.Abs(layoutGrid.ColumnDefinitions[1].Width.Value - width) > 0.5)
                layoutGrid.ColumnDefinitions[1].Width = new GridLength(width);
        };
        // The gate goes into the same Panel after layoutGrid, so it draws on top of it. It stays
        // hidden until SetSpectacle(true).
        details = DetailsGate();
        var root = new Panel();
        root.Children.Add(layoutGrid);
        root.Children.Add(details);
        Content = root;
        Page.State.GiveawayChanged += GiveawayChanged;
        FollowAccount();
        Page.State.GiveawayChat += OnChatPush;
        Page.State.DiscordLinked += OnLinkUpdate;
    }

    private Control DetailsGate()
    {
        // Builds the centered sign-in card shown over the blurred page. It starts hidden, and its
        // button runs LinkAsync.
        var frame = HomePage.CreateAvatarFrame(48);
        var title = Text("Linked accounts only", StringTable.dU());
        var sub = Paragraph(
           "prizes, and drops only go where you're signed in with a Discord, Xbox, or Microsoft account.",
            StringTable.K());
        sub.TextAlignment = TextAlignment.Center;
        var signIn = BtnAsync("Sign in", StringTable.iL(), LinkAsync, StringTable.bF());
        var panel = Col(12, frame, title, sub, Ui.Ui.Margin<Button>(signIn, 0, 8, 0, 0));
        // StackPanel children stretch across by default, so each one is centered by hand.
        foreach (var child in panel.Children) child.HorizontalAlignment = HorizontalAlignment.Center;
        return Ui.Ui.Classes<Border>(new Border
        {
            Child = panel, Padding = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
        }, StringTable.gD());
    }

    private async Task LinkAsync()
    {
        // After the linking dialog closes, the page reloads only if it is still on screen. The
        // fresh payload's Spectacle flag decides whether the gate stays.
        await MidnightLauncher.Ui.DiscordLinking.ShowAsync(this);
        if (IsVisible) await LoadAsync();
    }

    private void SetSpectacle(bool mode)
    {
        spectacle = mode;
        details.IsVisible = mode;
        // Gate on means a 14 px blur, no hit testing, no chat input and no ring animation. Gate
        // off restarts the animation only while the page is visible, so a hidden page doesn't
        // animate.
        layoutGrid.Effect = mode ? new BlurEffect { Radius = 14 } : null;
        layoutGrid.IsHitTestVisible = !mode;
        chatInput.IsEnabled = !mode;
        if (mode) drumroll.Stop();
        else if (IsVisible) drumroll.Start();
    }

    public override string FooterHint { get; } =
        "Giveaways are per Discord account · Twitch drops can be earned on one Discord account at a time";

    public override void Shown()
    {
        // The fetch runs without being awaited. The refresh loop starts at once and draws nothing
        // until data arrives.
        _ = LoadAsync();
        // A new generation ends any loop left over from an earlier Shown.
        var gen = ++generation;
        _ = AfterDelay(gen);
        if (!spectacle) drumroll.Start();
    }

    public override void Hidden()
    {
        // Ends the running AfterDelay loop at its next check.
        generation++;
        drumroll.Stop();
    }

    private async Task AfterDelay(int generation)
    {
        // The parameter shadows the field, so this.generation is the live counter.
        while (generation == this.generation)
        {
            await Task.Delay(1000);
            // Checked again after the delay, so a Hidden during the wait prevents one last
            // refresh.
            if (generation != this.generation) break;
            RefreshView();
        }
    }

    // ---------- backend ----------
    private async Task LoadAsync()
    {
        // A banned status shows the ban card and never calls the service.
        if (Page.State.Status == ServicesStatus.Banned)
        {
            body.Content = StateCard(FriendsPage.Banned());
            SetSpectacle(false);
            return;
        }
        var services = Page.State.Services;
        // Without a token there is nothing to fetch, so the page shows a state card and lifts the
        // gate.
        if (services?.Token == null)
        {
            body.Content = StateCard(Ui.Ui.State(StringTable.aV(), StringTable.aqc(), StringTable.aqD(), null, false));
            SetSpectacle(false);
            return;
        }
        try
        {
            var result = await services.GiveawayAsync();
            // If the shared services object changed during the await, for example after an account
            // switch, the result is dropped so another account's data is never shown.
            if (Page.State.Services != services) return;
            data = result as JsonObject;
        }
        catch (Exception ex) when (ex is ServicesException or HttpRequestException or IOException or TaskCanceledException)
        {
            // Only service, HTTP, IO and cancellation errors show the retry card. Any other
            // exception escapes into the unawaited task.
            if (Page.State.Services != services) return;
            // The Try again button calls LoadAsync again with the same checks.
            body.Content = StateCard(Ui.Ui.State(StringTable.dv(), "Can't reach the prize service", ex.Message,
                BtnAsync("Try again", StringTable.bz(), LoadAsync), true));
            SetSpectacle(false);
            return;
        }
        RenderView();
        // The gate turns on only for a JSON boolean true. A missing or non-boolean value leaves it
        // off.
        SetSpectacle(data["Spectacle"] is JsonValue spectacleValue && spectacleValue.TryGetValue<bool>(out var on) && on);
        // Chat is rebuilt from the payload without scrolling per line. AddChat also skips any
        // sequence number already present.
        chat.Children.Clear();
        foreach (var msg in data["Chat"] as JsonArray ?? new JsonArray())
            AddChat(msg, scroll: false);
        // Posted at Background priority so the scroll runs after layout has measured the new
        // lines.
        Dispatcher.UIThread.Post(chatScroll.ScrollToEnd, DispatcherPriority.Background);
    }

    private static DateTime? Time(JsonNode? node, string key)
    {
        // Expects a string value. With RoundtripKind a Z suffix stays UTC, an offset is converted,
        // and a time with no zone counts as local time when it goes through ToUniversalTime.
        var text = node?[key]?.GetValue<string>();
        if (text == null || !DateTime.TryParse(text, null, DateTimeStyles.RoundtripKind, out var value))
            return null;
        return value.ToUniversalTime();
    }

    /// <summary>
    /// A missing key, JSON null, a string or a number that doesn't fit a long yields 0.
    /// </summary>
    private static long Num(JsonNode? node, string key) =>
        node?[key] is JsonValue value && value.TryGetValue<long>(out var result) ? result : 0L;

    /// <summary>
    /// A missing key or a non-string value yields the empty string.
    /// </summary>
    private static string Str(JsonNode? node, string key) =>
        node?[key] is JsonValue value && value.TryGetValue<string>(out var result) ? result : "";

    private static string PrizeText(JsonNode? prize, long count = 1)
    {
        // The count prefix appears only when count is above 1, so 0 and 1 both print no count.
        var prefix = count <= 1 ? "" : $"{count}{StringTable.bf()}";
        // One branch formats the prize's numeric amount. The other prints the User string from the
        // nested object under the same marker key.
        if (Str(prize, StringTable.al()) != StringTable.bb())
            return prefix + Num(prize, StringTable.ac()).ToString(StringTable.BP()) + StringTable.bC();
        return prefix + Str(prize?[StringTable.bb()], "User");
    }

    private void RenderView()
    {
        var ga = data?["Ga"];
        // Cleared before the early return so RefreshView never updates controls from an older
        // render.
        countdownText = null;
        claimingText = null;
        wheel = null;
        if (ga == null)
        {
            body.Content = StateCard(Ui.Ui.State(StringTable.aV(), "No giveaway running",
                "A designated Twitch streamer starts one with /cid giveaway start", null, false));
            return;
        }
        // A missing flag counts as false.
        var active = ga["Active"]?.GetValue<bool>() ?? false;
        var youJoined = ga["YouJoined"]?.GetValue<bool>() ?? false;
        var youWon = ga["YouWon"]?.GetValue<bool>() ?? false;
        var theyGot = ga[StringTable.bB()];
        var have = Num(ga, StringTable.BO());
        var need = Num(ga, StringTable.ic());

        var status = Ui.Ui.Tag(active ? "LIVE" : "ENDED", active ? StringTable.bF() : StringTable.gN());
        countdownText = Text(""); countdownText.FontFeatures = new FontFeatureCollection { FontFeature.Parse("tnum") };
        var clockIcon = Icons.Themed(StringTable.cV(), StringTable.fx(), 12, 2);
        countdownText.VerticalAlignment = clockIcon.VerticalAlignment = VerticalAlignment.Center;
        var countdown = Ui.Ui.Classes<Border>(new Border { Child = Row(6, clockIcon, countdownText) }, StringTable.GJ(), StringTable.gN());
        var progressIcon = Icons.Themed(StringTable.cL(), StringTable.fx(), 12, 2);
        var progressText = Text(Num(ga, "Messages").ToString(StringTable.BP()) + StringTable.iF());
        progressText.VerticalAlignment = progressIcon.VerticalAlignment = VerticalAlignment.Center;
        var progress = Ui.Ui.Classes<Border>(new Border { Child = Row(6, progressIcon, progressText) }, StringTable.GJ(), StringTable.gN());
        Control action;
        // Active and not joined shows a join button. Active and joined shows a disabled button
        // whose label reflects youWon. An ended round shows plain text.
        if (active)
            action = !youJoined ? BtnAsync("I'm in", StringTable.aV(), JoinAsync, StringTable.bF(), StringTable.GL())
            : ActionExtensions.Apply(Btn(youWon ? "Joined · you won!" : "Joined", StringTable.H(), null, StringTable.gN()), b => b.IsEnabled = false);
        else action = Text(youWon ? "You won this one" : "This round has ended", StringTable.gN());
        action.HorizontalAlignment = HorizontalAlignment.Left;

        var heroText = Ui.Ui.Classes<TextBlock>(new TextBlock { Text = Str(ga, StringTable.bd()), TextWrapping = TextWrapping.Wrap }, StringTable.nc());
        // The prize line passes the same count that PrizeText uses for its prefix.
        var hero = Col(12, status, Col(2, heroText, Text("Prize: " + PrizeText(theyGot, have), StringTable.gN())),
            Row(8, countdown, progress), Ui.Ui.Margin<Control>(action, 0, 4, 0, 0));
        hero.VerticalAlignment = VerticalAlignment.Center;

        // The canvas must exist before BuildWheel, which adds its dots to it.
        wheel = new Canvas { Width = 180, Height = 180 };
        BuildWheel();
        StackPanel face;
        // Same test as in PrizeText: an item face with an icon picked by its kind, or a numeric
        // face with the amount.
        if (Str(theyGot, StringTable.al()) == StringTable.bb())
        {
            var kind = Str(theyGot?[StringTable.bb()], StringTable.io());
            var icon = kind == StringTable.ek() ? StringTable.ek()
                : kind == StringTable.gv() ? StringTable.iP()
                : kind == StringTable.Be() ? StringTable.Be()
                : StringTable.cN();
            face = Col(6, Icons.Themed(icon, StringTable.EJ(), 34, 2),
                Text(Str(theyGot?[StringTable.bb()], "User"), StringTable.b()));
        }
        else
        {
            face = Col(4, Icons.Themed(StringTable.cQ(), StringTable.EJ(), 32, 2),
                new TextBlock
                {
                    Text = Num(theyGot, StringTable.ac()).ToString(StringTable.BP()),
                    FontSize = 22,
                    FontWeight = FontWeight.Bold,
                },
                Text(StringTable.Mj(), StringTable.K(), StringTable.F()));
        }
        face.HorizontalAlignment = HorizontalAlignment.Center;
        face.VerticalAlignment = VerticalAlignment.Center;
        foreach (var child in face.Children) child.HorizontalAlignment = HorizontalAlignment.Center;
        // The 132 px knob sits centered in the 180 px ring, and its 66 px radius stays inside the
        // dot radius of 82.
        var knob = new Border
        {
            Width = 132, Height = 132, Child = face,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1),
            [!Border.CornerRadiusProperty] = new DynamicResourceExtension(StringTable.fz()),
            [!Border.BackgroundProperty] = new DynamicResourceExtension(StringTable.GH()),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension(StringTable.EM()),
        };
        claimingText = Text(""); claimingText.FontFeatures = new FontFeatureCollection { FontFeature.Parse("tnum") };
        var claiming = Ui.Ui.Classes<Border>(new Border { Child = claimingText, HorizontalAlignment = HorizontalAlignment.Center },
            StringTable.GJ(), StringTable.gN());

        var prizeVisual = Col(8, new Panel
        {
            Width = 180, Height = 180,
            Children = { wheel, knob },
        }, claiming);
        prizeVisual.HorizontalAlignment = HorizontalAlignment.Center;
        prizeVisual.VerticalAlignment = VerticalAlignment.Center;

        var heroGrid = Cols(StringTable.Br(), hero, prizeVisual);
        heroGrid.ColumnSpacing = 24;
        heroGrid.Margin = new Thickness(24);
        var heroBackdrop = new InstanceBackdrop
        {
            Placement = BackdropPlacement.Hero,
            [!InstanceBackdrop.CornerRadiusProperty] = new DynamicResourceExtension(StringTable.GO()),
        };
        if (InstanceBackgrounds.BuiltIn(StringTable.fo()) is { } heroBuiltIn)
            heroBackdrop.Show(InstanceBackgrounds.Picture(heroBuiltIn));
        var panel = new Panel { Children = { heroBackdrop, heroGrid } };
        // Keeps text clear of the wheel column: width minus 180 minus 70, with a floor of 300. A
        // width of 900 gives 650, and 500 gives 300.
        panel.SizeChanged += (_, e) => heroBackdrop.TextEdge = Math.Max(300, e.NewSize.Width - 180 - 70);
        var backdrop = new Border { Child = panel, ClipToBounds = true, BorderThickness = new Thickness(1),
            [!Border.CornerRadiusProperty] = new DynamicResourceExtension(StringTable.GO()),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension(StringTable.EM()),
            [!Border.BoxShadowProperty] = new DynamicResourceExtension(StringTable.Go()) };

        var board = new UniformGrid { Columns = 2, ColumnSpacing = 8, RowSpacing = 8 };
        var shown = 0;
        foreach (var w in data?["Leaderboard"] as JsonArray ?? new JsonArray())
        {
            // Shows at most 200 entries in two columns. Each row carries the round's prize label
            // with a count of 1.
            if (shown >= 200) break;
            var name = Text(Str(w, "User"));
            name.FontWeight = FontWeight.SemiBold; name.VerticalAlignment = VerticalAlignment.Center;
            var prizeIcon = Icons.Themed(Str(theyGot, StringTable.al()) == StringTable.bb()
                ? StringTable.aV() : StringTable.cQ(), StringTable.fx(), 13, 2);
            var prizeLabel = Text(PrizeText(theyGot, 1), StringTable.K(), StringTable.F());
            prizeLabel.VerticalAlignment = prizeIcon.VerticalAlignment = VerticalAlignment.Center;
            var row = Cols("Auto,*,Auto",
                ActionExtensions.Apply(Avatars.Head(Str(w, StringTable.aK()), 28, 6), a => a.VerticalAlignment = VerticalAlignment.Center),
                name,
                Row(6, prizeIcon, prizeLabel));
            row.ColumnSpacing = 12;
            board.Children.Add(Ui.Ui.Classes<Border>(new Border { Child = row, Padding = new Thickness(12, 8) }, StringTable.bU()));
            shown++;
        }
        var boardHeader = Cols(StringTable.Br(),
            Text(StringTable.iK(), StringTable.Ba()),
            Text(need.ToString(StringTable.BP()) + StringTable.hg() + have.ToString(StringTable.BP()), StringTable.E(), StringTable.F()));
        boardHeader.Children[1].VerticalAlignment = VerticalAlignment.Center;

        // The same per-round figure RefreshView uses, derived from the same payload field.
        var perRound = PageCount(have);
        var perRoundText = perRound <= 1
            ? StringTable.ahE()
            : perRound.ToString(StringTable.BP()) + StringTable.ahe();
        var rules = Paragraph(StringTable.ahF() + perRoundText + StringTable.BQ()
            + Duration(Num(ga, StringTable.Bq())) + StringTable.ahf(), StringTable.K());

        var content = Col(24, backdrop,
            Card(Col(12, boardHeader, shown > 0 ? (Control)board : Text("Be the first to chat.", StringTable.E())), 16, StringTable.BG()),
            Card(Col(8, Text(StringTable.ahg(), StringTable.Ba()), rules), 16, StringTable.BG()));
        content.Margin = new Thickness(0, 0, 0, 12);
        body.Content = content;
        RefreshView();
    }

    internal static long PageCount(long total)
    {
        // Rounds up to blocks of 100, with a minimum of 1. For example, 0 or 100 gives 1, 101
        // gives 2 and 250 gives 3.
        if (total <= 100) return 1;
        return (total + 99) / 100;
    }

    private static string Duration(long seconds)
    {
        // Uses the largest unit that divides evenly. 7200 becomes 2 in the hour unit, 120 becomes
        // 2 in the minute unit, and 90 stays 90 in the second unit. Zero divides by 3600, so it
        // takes the hour branch.
        if (seconds % 3600 == 0) return Plural(seconds / 3600, StringTable.ahH(), StringTable.ahh());
        if (seconds % 60 == 0) return Plural(seconds / 60, StringTable.dM(), StringTable.dm());
        return Plural(seconds, StringTable.dN(), StringTable.dn());
    }

    /// <summary>Keeps the banner's countdown and progress current between polls.</summary>
    private void RefreshView()
    {
        // Does nothing while hidden or before any giveaway is loaded.
        if (data?["Ga"] is not { } ga || !IsVisible) return;
        tick++;
        if (spectacle && tick % 4 == 0) _ = PollDiscordAsync();

        var active = ga["Active"]?.GetValue<bool>() ?? false;
        var total = Num(ga, StringTable.BO());
        var awarded = Num(ga, StringTable.ic());
        // Floored at 1 so the wheel window and countdowns never use a zero or negative period.
        var period = Math.Max(1L, Num(ga, StringTable.Bq()));
        var end = Time(ga, StringTable.iD());
        // Seconds until the current end time, clamped at 0. It is also 0 when there is no end
        // time.
        var remindIn = end is { } endsAt ? Math.Max(0.0, (endsAt - DateTime.UtcNow).TotalSeconds) : 0;
        var perRound = PageCount(total);
        // A ceiling division of the remaining amount by perRound. With 250 and 100 the remainder
        // is 150, and with perRound 3 that gives (150+2)/3 = 50.
        var remainingRounds = (Math.Max(0L, total - awarded) + perRound - 1) / perRound;

        if (countdownText != null)
        {
            if (IsPaused(ga))
            {
                // While paused, the countdown shows every remaining round at full period. For
                // example, 50 rounds of 60 s is 3000 s, shown as minutes and seconds because it is
                // under an hour.
                var wait = TimeSpan.FromSeconds((double)(remainingRounds * period));
                countdownText.Text = wait.TotalHours >= 1
                    ? $"{(int)wait.TotalHours}{StringTable.di()}{wait.Minutes.ToString(StringTable.im())}{StringTable.di()}{wait.Seconds.ToString(StringTable.im())}"
                    : $"{wait.Minutes}{StringTable.di()}{wait.Seconds.ToString(StringTable.im())}";
            }
            else if (!active || end == null)
                countdownText.Text = "ENDED";
            else
            {
                // While running, the countdown is the time to the current end plus full periods
                // for the rounds after it. With 20 s left, 3 rounds and a 60 s period, that is 20
                // + 2×60 = 140 s.
                var spun = TimeSpan.FromSeconds(remindIn + Math.Max(0L, remainingRounds - 1) * period);
                countdownText.Text = spun.TotalHours >= 1
                    ? $"{(int)spun.TotalHours}{StringTable.di()}{spun.Minutes.ToString(StringTable.im())}{StringTable.di()}{spun.Seconds.ToString(StringTable.im())}"
                    : $"{spun.Minutes}{StringTable.di()}{spun.Seconds.ToString(StringTable.im())}";
            }
        }

        // Paused shows Ready!. Ended shows the awarded count with a singular or plural label.
        // Running shows a label chosen by perRound and the time to the next end, rounded up, so
        // 59.2 s reads as 1 minute 00.
        if (claimingText != null)
            claimingText.Text = IsPaused(ga)
                ? "Ready!"
                : !active || end == null
                ? awarded.ToString(StringTable.BP()) + StringTable.S() + (awarded == 1 ? StringTable.ij() : StringTable.iK())
                : $"{(perRound > 1 ? StringTable.ahi() : StringTable.ahI())}{StringTable.hG()}{(int)Math.Ceiling(remindIn) / 60}{StringTable.di()}{((int)Math.Ceiling(remindIn) % 60).ToString(StringTable.im())}";

        RefreshWheel();

        // About every 20 seconds while joined to a live round, sends presence. The result is
        // discarded.
        if (active && (ga["YouJoined"]?.GetValue<bool>() ?? false) && tick % 20 == 0)
            _ = Page.State.Services?.GiveawayHereAsync().ContinueWith(_ => { });

        // Once the end time has passed, reloads every third tick until the payload brings a new
        // end time.
        if (active && end != null && remindIn <= 0 && tick % 3 == 0)
            _ = LoadAsync();
    }

    private static bool IsPaused(JsonNode? ga)
    {
        // A null node or a missing flag counts as not paused.
        if (ga == null) return false;
        return ga[StringTable.ib()]?.GetValue<bool>() ?? false;
    }

    private void BuildWheel()
    {
        // Only the overlay list is cleared here. The canvas is new on each render, so the old dots
        // leave with it.
        wheelDots.Clear();
        for (var i = 0; i < dotCount; i++)
        {
            // Starts at -π/2, the top, and steps 9° per dot. Y grows downward on screen, so the
            // steps run clockwise.
            var angle = -Math.PI / 2 + i * 2 * Math.PI / dotCount;
            // A point on the radius-82 circle around the center (90, 90), shifted by 3 to center
            // the 6 px dot. Dot 0 lands at (87, 5).
            var (x, y) = (90 + 82 * Math.Cos(angle) - 3, 90 + 82 * Math.Sin(angle) - 3);
            var dot = new Ellipse
            {
                Width = 6, Height = 6,
                Opacity = 0.18,
            };
            // Binding to the resource observable keeps the fill in step with theme changes.
            dot.Bind(Shape.FillProperty, dot.GetResourceObservable(StringTable.EJ()));
            var spot = new Ellipse { Width = 6, Height = 6 };
            spot.Bind(Shape.FillProperty, spot.GetResourceObservable(StringTable.h()));
            // The dim dot is added first so the bright spot draws above it at the same point.
            foreach (var d in new[] { dot, spot })
            {
                Canvas.SetLeft(d, x); Canvas.SetTop(d, y);
                wheel!.Children.Add(d);
            }
            wheelDots.Add(spot);
        }
    }

    private void RefreshWheel()
    {
        // Returns until a render has built dots and a giveaway is loaded.
        if (wheelDots.Count == 0 || data?["Ga"] is not { } ga) return;
        var active = ga["Active"]?.GetValue<bool>() ?? false;
        double period = Math.Max(1L, Num(ga, StringTable.Bq()));
        var next = Time(ga, StringTable.iD());
        // Measured once per new end time, so the ring's scale stays fixed for the whole countdown.
        if (active && next is { } remind && next != wheelWindow)
        {
            wheelWindow = next;
            var left = (remind - DateTime.UtcNow).TotalSeconds;
            // Measures the ring against the time left only when under 3 s of the period had
            // passed, with a floor of 0.5 s. Otherwise it uses the full period. For example, with
            // a 60 s period and 58.5 s left the window is 58.5 s, and with 30 s left it is 60, so
            // the ring starts half full.
            wheelWindowSeconds = period - left < 3 ? Math.Max(0.5, left) : period;
        }
        // Paused fills the ring completely. Ended, or no end time, leaves it empty.
        var fill = IsPaused(ga)
            ? 1.0
            : active && next is { } end
            ? Math.Clamp((end - DateTime.UtcNow).TotalSeconds / wheelWindowSeconds, 0, 1)
            : 0;
        // The first hot spots go dark and the one at the edge fades partway. With fill 0.75, hot
        // is 10: spots 0–9 get 0 and spot 10 gets 1. With hot at 10.4, spot 10 gets 0.6.
        var hot = (1 - fill) * dotCount;
        for (var i = 0; i < dotCount; i++)
            wheelDots[i].Opacity = Math.Clamp(i + 1 - hot, 0, 1);
    }

    private async Task PollDiscordAsync()
    {
        var services = Page.State.Services;
        // Runs only with a token. It reloads only if the link reports success while the gate is
        // still up and the page is visible.
        if (services?.Token == null) return;
        try
        {
            var result = await services.DiscordLinkAsync();
            if ((result[StringTable.abB()]?.GetValue<bool>() ?? false) && spectacle && IsVisible)
                await LoadAsync();
        }
        catch (Exception ex) when (ex is ServicesException or HttpRequestException or IOException or TaskCanceledException)
        {
        }
    }

    // ---------- actions ----------
    private async Task JoinAsync()
    {
        if (Page.State.Services is not { } services) return;
        try
        {
            // The join response replaces the whole payload and is rendered at once.
            data = await services.GiveawayJoinAsync() as JsonObject;
            RenderView();
        }
        catch (ServicesException ex) when (ex.Code == StringTable.aqC())
        {
            SetSpectacle(true);
        }
        catch (ServicesException ex)
        {
            App.State.Toast(ex.Message, StringTable.Bl(), null);
        }
    }

    private async Task SendAsync()
    {
        var text = (chatInput.Text ?? "").Trim();
        // Whitespace-only input is ignored, as is any call made while a send is in flight or with
        // no services.
        if (sending || text.Length == 0 || Page.State.Services is not { } services) return;
        sending = true;
        try
        {
            await services.GiveawayChatAsync(text);
            // Cleared only on success, so the text stays in the box after a failure.
            chatInput.Text = "";
        }
        catch (ServicesException ex) when (ex.Code == StringTable.aqC())
        {
            SetSpectacle(true);
        }
        catch (ServicesException ex)
        {
            App.State.Toast(ex.Message, StringTable.Bl(), null);
        }
        finally
        {
            // Resets even on an uncaught exception, so the input never stays locked.
            sending = false;
        }
    }

    private void AddChat(JsonNode? view, bool scroll)
    {
        // The sequence number is stored in each line's Tag to spot duplicates. A line without one
        // counts as 0, so later lines without one are dropped.
        var sequence = Num(view, "Seq");
        if (chat.Children.Any(c => c.Tag is long s && s == sequence)) return;
        // Read before adding the line. Being within 30 px of the bottom counts as following the
        // chat.
        var atBottom = chatScroll.Offset.Y >= chatScroll.Extent.Height - chatScroll.Viewport.Height - 30;
        var name = Text(Str(view, "User"), StringTable.F());
        name.FontWeight = FontWeight.SemiBold;
        var time = Text(Ago(Time(view, StringTable.bT())), StringTable.E(), StringTable.F());
        time.HorizontalAlignment = HorizontalAlignment.Right;
        var header = Cols(StringTable.Br(), name, time);
        header.ColumnSpacing = 6;
        var chatText = Paragraph(Str(view, "Text"), StringTable.K());
        var labels = Cols(StringTable.BH(),
            ActionExtensions.Apply(Avatars.Head(Str(view, StringTable.aK()), 26, 6), a => a.VerticalAlignment = VerticalAlignment.Top),
            Col(2, header, chatText));
        labels.ColumnSpacing = 12;
        var line = new Border { Child = labels, Padding = new Thickness(0, 7), Tag = sequence };
        chat.Children.Add(line);
        while (chat.Children.Count > 120) chat.Children.RemoveAt(0);
        // Follows new pushed lines only if the reader was already near the bottom.
        if (scroll && atBottom) Dispatcher.UIThread.Post(chatScroll.ScrollToEnd, DispatcherPriority.Background);
    }

    private void Chat_KeyDown(object? sender, KeyEventArgs e)
    {
        // Marking the event handled stops the TextBox from also handling Enter.
        if (e.Key == Key.Enter) { _ = SendAsync(); e.Handled = true; }
    }

    private void GiveawayChanged()
    {
        // Events that arrive while the page is hidden are covered by the load in Shown.
        if (IsVisible) _ = LoadAsync();
    }

    private void OnChatPush(JsonNode view) => AddChat(view, true);

    private void OnLinkUpdate()
    {
        // Link updates matter only while the gate is up.
        if (IsVisible && spectacle) _ = LoadAsync();
    }
}
