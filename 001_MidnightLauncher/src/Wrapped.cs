/*
 * Decides when a season recap appears on its own, fetches recaps from the services, and builds the
 * recap's slides and a fixed-size summary card that can be rendered to PNG bytes. Watch hooks
 * service and account change events to CheckAsync. CheckAsync picks an unseen previous season, or
 * else the current season if it is ending soon, records its id in the saved settings, then passes
 * it to ShowAsync. OpenAsync takes the same path on demand and turns failures into messages.
 * Slides returns lazy builders only for sections with data, while Card layers its parts on one
 * Panel at fixed top offsets. The watcher's flags are static, so one set is shared by the whole
 * process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using MidnightLauncher.Design;
using Midnight.Launcher.Services;
using MidnightLauncher.Shell;
using MidnightLauncher.Ui;
using S = Resources.StringTable;

namespace MidnightLauncher;

/* -------------------------------------------------------------------------------------------- */
/* Season recap — when it is shown automatically, its slides, and its summary card.               */
/* -------------------------------------------------------------------------------------------- */
/* Shown by itself once per season: the previous season if it has not been seen yet, otherwise the
   current one once it is ending soon. The card can be rendered to PNG bytes. */
public static class Wrapped
{
    /* The card's size in device independent units. */
    public const double CardWidth = 480, CardHeight = 600;

    /// <summary>
    /// Settable predicate for whether recaps may open on their own; by default it is true only
    /// under a classic desktop lifetime, and CheckAsync does nothing while it returns false.
    /// </summary>
    public static Func<bool> ByItself { get; set; } =
        () => Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;

    /// <summary>
    /// Invariant culture for clock times, month names and rank numbers, so these read the same
    /// under any user culture; hours and counts use the current culture instead.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    /* Checked on start and again whenever the services or the signed-in account change. */
    private static bool watching;

    /// <summary>
    /// True while a check is in flight, so events arriving meanwhile do not start a second fetch;
    /// cleared in the finally block.
    /// </summary>
    private static bool checking;

    /// <summary>
    /// Account id (empty when signed out) whose check got past the fetch or got a 404; an event for
    /// the same id returns at once, so a failed fetch leaves it unchanged and the next event
    /// retries.
    /// </summary>
    private static string? lastAccount;

    /// <summary>
    /// Repeat calls are ignored through the flag, so the handlers are attached once; the first
    /// check runs right away rather than waiting for an event.
    /// </summary>
    public static void Watch()
    {
        if (watching) return;
        watching = true;
        // The returned task is discarded; CheckAsync catches the network and parsing errors it
        // expects itself.
        App.State.ServicesChanged += delegate { _ = CheckAsync(); };
        App.State.AccountSwitched += delegate { _ = CheckAsync(); };
        _ = CheckAsync();
    }

    private static async Task CheckAsync()
    {
        // Runs only in automatic mode, with no other check running, with the services online and a
        // services instance present.
        if (ByItself() && !checking && App.State.Status == ServicesStatus.Online && App.State.Services is { } services)
        {
            // A signed-out state maps to an empty id so it compares like any other account.
            string id = App.State.Account?.Uuid ?? "";
            if (id == lastAccount) return;
            checking = true;
            try
            {
                SeasonWrapped? w = null;
                // Called without a season, so it returns the current season's recap, which also
                // carries a reference to the previous season.
                SeasonWrapped current = await services.WrappedAsync();
                // Recorded only after the fetch succeeded; if it throws, the catch leaves the old
                // value and a later event tries again.
                lastAccount = id;

                // The list of season ids already shown, kept in settings; it is changed in place
                // and saved below.
                List<long> shown = App.State.Core.Settings.WrappedShown;

                // An unseen previous season wins and is fetched by its id; the current season is
                // considered only when there is no previous one or it was already shown, and only
                // while it is ending soon. Example: shown holds 7, Previous is 7 and season 8 is
                // ending soon, so w is the current recap.
                WrappedPrevious? last = current.Previous;
                if (last is not null && !shown.Contains(last.Id))
                    w = await services.WrappedAsync(last.Id);
                else if (current.Season.EndingSoon && !shown.Contains(current.Season.Id))
                    w = current;

                // A recap with nothing in it is not shown and its id is not added to the shown
                // list.
                if (w is null || Wrapped.Empty(w)) return;

                /* Waits up to ten minutes for an open dialog to close. */
                for (int i = 0; i < 600 && Overlay.Current!.HasDialog; i++) await Task.Delay(1000);

                // After the wait, gives up if a dialog is still open or a different account is now
                // signed in; the season then stays unmarked.
                if (Overlay.Current!.HasDialog || (App.State.Account?.Uuid ?? "") != id) return;

                // Marked and saved before the view opens, so it counts as seen even if the view is
                // closed at once.
                shown.Add(w.Season.Id);
                App.State.Core.SaveSettings();
                await ShowAsync(w);
            }
            catch (ServicesException e) when (e.Status == 404) { lastAccount = id; }
            catch (Exception e) when (e is ServicesException or HttpRequestException or IOException or TaskCanceledException or JsonException) { }
            finally { checking = false; }
        }
    }

    /// <summary>
    /// Fetches a season's recap (the current season when none is given) and shows it; a failure ends in a message.
    /// </summary>
    public static async Task OpenAsync(long? season)
    {
        // Without a services instance this returns silently, with no message.
        if (App.State.Services is not { } services) return;
        SeasonWrapped w;
        // A null season asks for the current season; a server error shows its own message, while a
        // network or parsing failure shows a generic one.
        try { w = await services.WrappedAsync(season); }
        catch (ServicesException e) { Overlay.Current!.Message(S.WrappedTitle, e.Message); return; }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException or JsonException)
        { Overlay.Current!.Message(S.WrappedTitle, S.WrappedNotReachedServer); return; }
        // Reached only when the fetch succeeded.
        await ShowAsync(w);
    }

    /* -------------------------------------------------------------------------------------------- */
    /* Derived values                                                                                  */
    /* -------------------------------------------------------------------------------------------- */
    public static bool Final(SeasonWrapped w) => !w.Season.Running || w.Season.EndingSoon;

    /// <summary>
    /// Season name plus the year wording when Final holds, otherwise the so-far wording.
    /// </summary>
    public static string Title(SeasonWrapped w) => w.Season.Name + " " + (Final(w) ? S.WrappedYourYear : S.WrappedSoFar);

    /// <summary>
    /// The recap's title once the season is final; before that, a generic label.
    /// </summary>
    public static string ButtonLabel(SeasonWrapped w) => Final(w) ? Title(w) : S.WrappedBar;

    /// <summary>
    /// Only hours, servers, duo, kills, totems and modules are checked, so a recap with nothing but
    /// a streak, crystals, achievements or a level still counts as empty.
    /// </summary>
    public static bool Empty(SeasonWrapped w) => w.Hours <= 0 && w.Servers.Count == 0 && w.Duo is null
        && w.Kills == 0 && w.Totems == 0 && w.Modules.Count == 0;

    /// <summary>
    /// Ten hours or more are rounded to whole hours with no decimals; less keeps one decimal.
    /// Math.Round rounds halves to even, so 12.5 gives "12", 12.6 gives "13" and 3.46 gives "3.5";
    /// separators follow the current culture.
    /// </summary>
    public static string Hours(double h) => (h >= 10 ? Math.Round(h) : Math.Round(h, 1)).ToString(h >= 10 ? "N0" : "N1", CultureInfo.CurrentCulture);
    /// <summary>
    /// The word is chosen from the formatted text, so it matches the number as shown rather than
    /// the raw value.
    /// </summary>
    public static string HoursWords(double h) => Hours(h) + (Hours(h) == "1" ? S.LibTimeHour : S.LibTimeHours);
    /// <summary>
    /// Group separators follow the current culture, e.g. 12345 becomes "12,345" under en-US.
    /// </summary>
    public static string Count(long n) => n.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>When the player mostly played and their longest day; empty when neither is known.</summary>
    public static string PlayedLine(SeasonWrapped w)
    {
        // Holds up to two sentences, joined by one space.
        List<string> parts = [];
        // A peak hour outside 0 to 23 is ignored.
        if (w.PeakHour is { } h and >= 0 and < 24)
        {
            // The hour is added to today's midnight only to format it; "htt" in the invariant
            // culture turns 21 into "9PM".
            string t = DateTime.Today.AddHours(h).ToString("htt", Culture);
            // Hours from 18 through 4 use the "after" wording and the rest "most at", so 21 reads
            // as after 9PM and 14 as most at 2PM.
            parts.Add((h >= 18 || h < 5 ? S.WrappedAfter : S.WrappedMostAt) + t + S.WrappedMostMostly);
        }
        // Used only when the day has positive hours and its date parses as yyyy-MM-dd; a date that
        // fails to parse drops the sentence.
        if (w.LongestDay is { Hours: > 0 } d && DateTime.TryParseExact(d.Date, "yyyy-MM-dd", Culture, DateTimeStyles.None, out var when))
            parts.Add(S.WrappedALong + HoursWords(d.Hours) + S.WrappedDayOn + when.ToString("MMMM d", Culture) + S.WrappedMostMostly);
        // Empty when neither part applies; the time slide then leaves out its paragraph.
        return string.Join(" ", parts);
    }

    /// <summary>The season's start to its end, or to today while it is running, in local time.</summary>
    public static string Range(WrappedSeason s)
    {
        DateTime start = s.StartsAt.ToLocalTime();
        // A running season ends at now; a finished one ends a second before EndsAt, so an end at
        // midnight shows the previous day.
        DateTime to = s.Running ? DateTime.Now : s.EndsAt.ToLocalTime().AddSeconds(-1);
        // Clamped so the range never runs backwards, for example when the season's start is later
        // than now.
        if (to < start) to = start;
        // The year appears on both ends only when they fall in different years; otherwise only the
        // end carries it.
        string span = start.Year != to.Year ? start.ToString("MMM d, yyyy", Culture) + S.WrappedDash + to.ToString("MMM d, yyyy", Culture) : start.ToString("MMM d", Culture) + S.WrappedDash + to.ToString("MMM d, yyyy", Culture);
        return span;
    }

    /// <summary>"Ends in 8 days" while the season is still running.</summary>
    public static string? EndsIn(WrappedSeason s)
    {
        // Null for a finished season and for one whose end has already passed.
        if (!s.Running) return null;
        TimeSpan left = s.EndsAt.ToUniversalTime() - DateTime.UtcNow;
        if (left <= TimeSpan.Zero) return null;
        // Whole days are floored with a floor of one: 8.9 days shows 8, and 0.3 days shows 1 with
        // the singular wording.
        int days = Math.Max(1, (int)Math.Floor(left.TotalDays));
        return days != 1 ? S.WrappedEndsIn + days + S.WrappedEndsInDays : S.WrappedEndsInDay;
    }

    /* -------------------------------------------------------------------------------------------- */
    /* Window                                                                                          */
    /* -------------------------------------------------------------------------------------------- */
    public static Task ShowAsync(SeasonWrapped w)
    {
        // Without an overlay nothing is shown and the task is already complete.
        if (Overlay.Current is null) return Task.CompletedTask;
        WrappedView content = new(w);
        // The overlay hands the view its close action through the callback, so the view can
        // dismiss itself.
        return Overlay.Current.Stage(content, close => content.Close = close);
    }

    /* -------------------------------------------------------------------------------------------- */
    /* Rendering                                                                                       */
    /* -------------------------------------------------------------------------------------------- */

    /// <summary>
    /// The card as PNG bytes at twice its size; null while it has not been laid out.
    /// </summary>
    public static byte[]? RenderPng(Control card)
    {
        // A control that has not been laid out has zero bounds, so null is returned.
        if (card.Bounds.Width < 1 || card.Bounds.Height < 1) return null;
        using RenderTargetBitmap target = new(new Avalonia.PixelSize((int)Math.Round(card.Bounds.Width * 2), (int)Math.Round(card.Bounds.Height * 2)), new Vector(192, 192));
        // The target is twice the bounds in pixels at 192 DPI, twice the usual 96, so a 480 by 600
        // card becomes 960 by 1200 pixels.
        target.Render(card);
        byte[] bytes;
        MemoryStream stream = new();
        try
        {
            // The bytes are copied out of the stream before the finally block disposes it.
            target.Save(stream);
            bytes = stream.ToArray();
        }
        finally
        {
            stream.Dispose();
        }

        return bytes;
    }

    public static string FileName(SeasonWrapped w)
    {
        // A prefix, the season name, and the so-far suffix only while the season is not final; no
        // extension is added here.
        string n = S.WrappedFileWrapped + w.Season.Name + (Final(w) ? "" : S.WrappedFileSoFar);
        // Each character the platform forbids in file names becomes a space, and the ends are
        // trimmed.
        foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, ' ');
        return n.Trim();
    }

    /// <summary>
    /// Binds the property to a resource key instead of a fixed value, so it follows theme changes;
    /// returns the target so calls can be chained.
    /// </summary>
    internal static TC WithDynamicResource<TC>(this TC target, AvaloniaProperty property, string key) where TC : AvaloniaObject
    { target[!property] = new DynamicResourceExtension(key); return target; }

    /// <summary>
    /// Single-line text, cut with an ellipsis when it is too wide, coloured from the given resource
    /// key.
    /// </summary>
    internal static TextBlock CreateText(string text, double size, FontWeight weight, string brush) =>
        new TextBlock
    { Text = text, FontSize = size, FontWeight = weight, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap }.WithDynamicResource(TextBlock.ForegroundProperty, brush);

    /// <summary>
    /// Each slide that has something to show: its label and a factory that builds it.
    /// </summary>
    public static List<(string Label, Func<Control> Build)> Slides(SeasonWrapped w)
    {
        // Slides come in a fixed order, each added only when its data is present.
        List<(string Label, Func<Control> Build)> s = [];
        // Each builder captures the recap and makes its controls only when called.
        if (w.Hours > 0) s.Add((S.WrappedTimeTogether, () =>
        {
            string played = PlayedLine(w);
            // The paragraph is passed as null when PlayedLine is empty, and Section skips it.
            return Section(S.WrappedClocked, Figure(Hours(w.Hours), Hours(w.Hours) == "1" ? S.VrUnitHour : S.VrUnitHours, true),
                played.Length > 0 ? Paragraph(played) : null);
        }));
        // The count check guarantees an entry at index zero; the first server is the headline, and
        // up to three are ranked below.
        if (w.Servers.Count > 0) s.Add((S.WrappedConstant, () => Section(S.LibWhereYouWereOnline, Headline(w.Servers[0].Name, 34, 2),
            RankedList(w.Servers.Take(3).Select(d => (d.Name, Hours(d.Hours) + S.SettingsHours))))));
        if (w.Duo is { } duo) s.Add((S.WrappedSlideTwo, () =>
        {
            /* The player's face and the duo's, overlapping. */
            StackPanel faces = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            // Both faces are 56 units across; the second is pulled 12 units left so they overlap.
            faces.Children.Add(Face(w.Player.Uuid, 56, 2, S.TokenBg3));
            Border mate = Face(duo.Uuid, 56, 2, S.TokenBg3);
            mate.Margin = new Thickness(-12, 0, 0, 0);
            faces.Children.Add(mate);
            FitText name = Headline(duo.Name, 30);
            name.Margin = new Thickness(0, 12, 0, 0);
            // Exactly one server uses the singular phrase; any other count is formatted with
            // separators.
            string servers = duo.Servers == 1 ? S.WrappedOneServer : Count(duo.Servers) + S.WrappedPlainServers;
            return Section(S.WrappedYouAndYourDuo, faces, name,
                Paragraph(Capitalize(HoursWords(duo.Hours)) + " · " + servers + S.WrappedMostMostly));
        }));
        // Each entry is an icon, a list label, the unit for the big figure, and the count.
        List<(string, string, string, long)> bits = [];
        if (w.Kills > 0) bits.Add((S.WrappedKillsIcon, S.WrappedPlainKills, w.Kills == 1 ? S.WrappedKill : S.WrappedPlainKills, w.Kills));
        if (w.BestStreak > 0) bits.Add((S.WrappedStreakIcon, S.WrappedPlainStreak, S.WrappedNoDeaths, w.BestStreak));
        if (w.Totems > 0) bits.Add((S.WrappedTotemsIcon, S.WrappedPlainTotems, w.Totems == 1 ? S.WrappedTotem : S.WrappedPlainTotems, w.Totems));
        // The first stat present becomes the big figure and the rest are listed with icons.
        // Example: no kills, a streak of 5 and 2 totems gives a figure of 5 with the no-deaths
        // unit and a single totems row.
        if (bits.Count > 0) s.Add((S.WrappedPartOfMilestone, () => Section(S.WrappedCombat, Figure(Count(bits[0].Item4), bits[0].Item3, true),
            bits.Count > 1 ? IconList(bits.Skip(1).Select(b => (b.Item1, b.Item2, Count(b.Item4)))) : null)));
        // Same pattern as servers: the top module as a headline, and up to three ranked by use
        // count with singular or plural wording.
        if (w.Modules.Count > 0) s.Add((S.WrappedSlideSix, () => Section(S.WrappedMostUsedModules, Headline(w.Modules[0].Name, 34, 2),
            RankedList(w.Modules.Take(3).Select(d => (d.Name, Count(d.Uses) + (d.Uses == 1 ? S.ModuleUse : S.ModuleUses)))))));
        // Level, crystals and achievements in that order; the first one present becomes the
        // figure.
        List<(string Icon, string Label, long Count)> levels = [];
        if (w.Player.Level > 0) levels.Add((S.WrappedLevelIcon, S.WrappedLevelLabel, w.Player.Level));
        if (w.Crystals > 0) levels.Add((S.WrappedCrystalsIcon, S.WrappedCrystalsLabel, w.Crystals));
        if (w.Achievements > 0) levels.Add((S.WrappedAchievementsIcon, S.WrappedAchievementsLabel, w.Achievements));
        if (levels.Count > 0) s.Add((S.WrappedSlideSeven, () => { var (_, label, n) = levels[0];
            // The kind is found by comparing labels; a level puts its unit before the number,
            // while the others put the number first and choose singular or plural.
            FitText number = label == S.WrappedLevelLabel ? Figure(Count(n), S.WrappedLevel, false)
                : label == S.WrappedCrystalsLabel ? Figure(Count(n), n == 1 ? S.WrappedCrystal : S.WrappedCrystals, true) : Figure(Count(n), n == 1 ? S.WrappedAchievement : S.WrappedAchievements, true);
            return Section(S.WrappedProgress, number,
                levels.Count > 1 ? IconList(levels.Skip(1).Select(l => (l.Icon, l.Label, Count(l.Count)))) : null); }));

        return s;
    }

    /// <summary>
    /// Upper-cases only the first character; an empty string is returned unchanged.
    /// </summary>
    private static string Capitalize(string text) => text.Length < 1 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// The title is followed by the content and then every non-null extra, so callers can pass
    /// optional children as null.
    /// </summary>
    private static StackPanel Section(string title, Control content, params Control?[] more)
    {
        StackPanel s = new();
        s.Children.Add(CreateText(title, 14, FontWeight.SemiBold, S.WrappedSectionFg));
        // A FitText main content gets an 8-unit top gap in place of any margin it had; extras keep
        // their own margins.
        if (content is FitText) content.Margin = new Thickness(0, 8, 0, 0);
        s.Children.Add(content);
        foreach (Control? c in more) if (c is not null) s.Children.Add(c);
        return s;
    }

    /* A big number with its unit; the number itself in its own colour. */
    /// <param name="numberFirst">Whether the number comes before the unit.</param>
    private static FitText Figure(string number, string unit, bool numberFirst = true)
    {
        FitText mode = new(46, 24, 1) { FontWeight = FontWeight.ExtraBold, LetterSpacing = -0.8 };
        mode.WithDynamicResource(TextBlock.ForegroundProperty, S.TokenFg);
        // Only the number takes the secondary colour; the unit run inherits the block's
        // foreground.
        Run value = new Run(number).WithDynamicResource(TextElement.ForegroundProperty, S.TokenFgSecondary);
        mode.Inlines = numberFirst ? [value, new Run(" " + unit)] : [new Run(unit + " "), value];
        // Holds the same words in the same order as the runs, as one string.
        mode.Plain = numberFirst ? number + " " + unit : unit + " " + number;
        return mode;
    }

    private static FitText Headline(string text, double size, int lines = 1) => new FitText(size, 20, lines)
    { Text = text, FontWeight = FontWeight.ExtraBold, LetterSpacing = -0.6 }.WithDynamicResource(TextBlock.ForegroundProperty, S.TokenFg);

    private static TextBlock Paragraph(string text) => new TextBlock
    { Text = text, FontSize = 13.5, LineHeight = 20, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) }.WithDynamicResource(TextBlock.ForegroundProperty, S.TokenFg2);

    /* A ranked list — position, name, value. */
    private static StackPanel RankedList(IEnumerable<(string Name, string Value)> rows)
    {
        StackPanel s = new() { Spacing = 8, Margin = new Thickness(0, 14, 0, 0) };
        // Ranks start at 1 and rise by one per row.
        int n = 1;
        foreach ((string name, string value) in rows)
        {
            Grid row = Ui.Ui.Cols(S.WrappedColAuto, CreateText(n++.ToString(Culture), 12.5, FontWeight.SemiBold, S.TokenFg3),
                CreateText(name, 13.5, FontWeight.SemiBold, S.TokenFg), CreateText(value, 13, FontWeight.Medium, S.TokenFg2));
            row.ColumnSpacing = 8;
            s.Children.Add(row);
        }
        return s;
    }

    /* A list with an icon on each row — icon, name, value. */
    private static StackPanel IconList(IEnumerable<(string Icon, string Name, string Value)> rows)
    {
        StackPanel s = new() { Spacing = 8, Margin = new Thickness(0, 14, 0, 0) };
        foreach ((string icon, string name, string value) in rows)
        {
            Grid row = Ui.Ui.Cols(S.WrappedColStar, Icons.Themed(icon, S.TokenFg2, 16, 2),
                CreateText(name, 13.5, FontWeight.SemiBold, S.TokenFg), CreateText(value, 13.5, FontWeight.SemiBold, S.TokenFg2));
            row.ColumnSpacing = 10;
            s.Children.Add(row);
        }
        return s;
    }

    /// <summary>A player's head in a bordered frame, its corners rounded to a fifth of its size.</summary>
    private static Border Face(string uuid, double size, double border, string brush)
    {
        // 56 times 0.2 is 11.2, rounded to 11 before Tokens.Round; the frame's corner adds the
        // border, 11 plus 2 gives 13, so the outer curve follows the head's.
        double r = Tokens.Round(Math.Round(size * 0.2));
        return new Border { Child = Avatars.Head(uuid, size, r), BorderThickness = new Thickness(border), CornerRadius = new CornerRadius(r + border), HorizontalAlignment = HorizontalAlignment.Left }
            .WithDynamicResource(Border.BorderBrushProperty, brush);
    }

    /// <summary>
    /// Every layer sits in one Panel and is placed by its own top margin: backdrop 168 high at the
    /// top, bar at 22, player at 104, hero at 190, tiles at 268, modules at 488, and the footer
    /// pinned 20 above the bottom.
    /// </summary>
    public static Border Card(SeasonWrapped w)
    {
        Panel body = new();

        /* A background image across the top, darkened by a gradient. */
        Panel backdrop = new() { Height = 168, VerticalAlignment = VerticalAlignment.Top, ClipToBounds = true, IsHitTestVisible = false };
        // Not awaited: the card is returned at once, and the image is inserted later, so a render
        // made before that has only the gradient.
        _ = LoadBackdropAsync(backdrop);
        backdrop.Children.Add(new Border
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops = [new(Tokens.WithAlpha(Tokens.NightGlass, 0.15), 0), new(Tokens.WithAlpha(Tokens.NightGlass, 0.55), 0.55), new(Tokens.NightGlass, 1)]
            }
        });
        // The gradient goes from 15 percent through 55 percent to full opacity, so the image fades
        // into the card's colour at the bottom of the band.
        body.Children.Add(backdrop);

        /* Top bar: wordmark on the left, the season's title on the right. */
        Border chip = new Border
        { Child = CreateText(Title(w), 12, FontWeight.SemiBold, S.TokenFg), Height = 26, Padding = new Thickness(11, 0), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center }
            .WithDynamicResource(Border.BackgroundProperty, S.CardFootBorder).WithDynamicResource(Border.BorderBrushProperty, S.DivBorder).WithDynamicResource(Border.CornerRadiusProperty, S.BtnCornerRadius);
        Control wordmark = Brand.Wordmark(S.WrappedWordmark, null, 22);
        wordmark.VerticalAlignment = VerticalAlignment.Center;
        // The middle column is left empty, which pushes the title chip to the right.
        Grid top = Ui.Ui.Cols(S.WrappedColStar, wordmark, null, chip);
        top.Margin = new Thickness(24, 22, 24, 0);
        top.VerticalAlignment = VerticalAlignment.Top;
        body.Children.Add(top);

        FitText name = new FitText(20, 14, 1) { Text = w.Player.Name, FontWeight = FontWeight.Bold }.WithDynamicResource(TextBlock.ForegroundProperty, S.TokenFg);
        List<string> tags = [];
        // Level only when positive, clan in brackets only when its name is non-empty; both are
        // joined by two spaces.
        if (w.Player.Level > 0) tags.Add("Lv " + Count(w.Player.Level));
        if (w.Player.Clan is { Name: { Length: > 0 } } clan) tags.Add("[" + clan.Name + "]");
        StackPanel who = new() { VerticalAlignment = VerticalAlignment.Center };
        who.Children.Add(name);
        if (tags.Count > 0)
        {
            TextBlock line = CreateText(string.Join("  ", tags), 12.5, FontWeight.Medium, S.TokenFg2);
            line.Margin = new Thickness(0, 7, 0, 0);
            who.Children.Add(line);
        }
        Grid player = Ui.Ui.Cols(
            S.VrAuto,
            Face(w.Player.Uuid, 56, 2, "CardHairline"),
            who
        );
        player.ColumnSpacing = 14;

        player.Margin = new Thickness(24, 104, 24, 0);
        player.VerticalAlignment = VerticalAlignment.Top;
        body.Children.Add(player);

        TextBlock hero = new TextBlock { Text = Hours(w.Hours), FontSize = 56, FontWeight = FontWeight.ExtraBold, LetterSpacing = -1.4 }
            .WithDynamicResource(TextBlock.ForegroundProperty, S.TokenFgSecondary);
        TextBlock unit = CreateText(Hours(w.Hours) == "1" ? S.WrappedHour : S.WrappedHours, 17, FontWeight.SemiBold, S.TokenFg);
        BaselineRow heroRow = new() { Spacing = 10, Margin = new Thickness(24, 190, 24, 0), VerticalAlignment = VerticalAlignment.Top };
        heroRow.Children.Add(hero);
        heroRow.Children.Add(unit);
        // The percentile appears only when present, right-aligned on the hero row.
        if (w.TopPercent is { } p)
        {
            TextBlock rank = CreateText(S.WrappedTop + p + S.WrappedPercent, 12.5, FontWeight.Medium, S.TokenFg3);
            rank.HorizontalAlignment = HorizontalAlignment.Right;
            heroRow.Children.Add(rank);
        }
        heroRow.Shrink = unit;
        body.Children.Add(heroRow);

        /* Six tiles in two columns. */
        UniformGrid pair = new() { Columns = 2, ColumnSpacing = 8, RowSpacing = 8, Margin = new Thickness(24, 268, 24, 0), VerticalAlignment = VerticalAlignment.Top };
        // All six tiles are added even without data: a missing server or duo shows the
        // placeholder, and counts show even when zero.
        WrappedServer? top2 = w.Servers.FirstOrDefault();
        pair.Children.Add(StatTile(Icons.Themed(S.WrappedServerIcon, S.TokenFg2, 16, 2), S.WrappedFavoriteServer, top2?.Name, top2 is null ? null : Hours(top2.Hours) + S.SettingsHours));
        // The duo's head replaces the icon when there is a duo.
        pair.Children.Add(StatTile(w.Duo is not null ? Avatars.Head(w.Duo.Uuid, 24, Tokens.Round(6))
            : Icons.Themed(S.WrappedDuoIcon, S.TokenFg2, 16, 2), S.WrappedYourDuo, w.Duo?.Name,
            w.Duo is null ? null : Hours(w.Duo.Hours) + S.SettingsHours));
        pair.Children.Add(StatTile(Icons.Themed(S.WrappedKillsIcon, S.TokenFg2, 16, 2), S.WrappedPlainKills, Count(w.Kills), null));
        pair.Children.Add(StatTile(Icons.Themed(S.WrappedStreakIcon, S.TokenFg2, 16, 2), S.WrappedPlainStreak, Count(w.BestStreak), null));
        pair.Children.Add(StatTile(Icons.Themed(S.WrappedTotemsIcon, S.TokenFg2, 16, 2), S.WrappedPlainTotems, Count(w.Totems), null));
        pair.Children.Add(StatTile(Icons.Themed(S.WrappedCrystalsIcon, S.TokenFg2, 16, 2), S.WrappedCrystalsLabel, Count(w.Crystals), null));
        body.Children.Add(pair);

        /* The three most used modules as pills. */
        if (w.Modules.Count > 0)
        {
            // Up to three modules, each a pill with its name and use count.
            ShareRow modules = new() { Spacing = 6 };
            foreach (WrappedModule m in w.Modules.Take(3))
            {
                TextBlock mn = CreateText(m.Name, 12, FontWeight.SemiBold, S.TokenFg);
                BaselineRow mc = new() { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
                mc.Children.Add(mn);
                mc.Children.Add(CreateText(Count(m.Uses), 12, FontWeight.Medium, S.TokenFg3));
                mc.Shrink = mn;
                modules.Children.Add(new Border { Child = mc, Height = 28, Padding = new Thickness(10, 0), BorderThickness = new Thickness(1) }
                    .WithDynamicResource(Border.BackgroundProperty, S.AvatarGhostBg).WithDynamicResource(Border.BorderBrushProperty, S.CubeStroke).WithDynamicResource(Border.CornerRadiusProperty, S.BtnCornerRadius));
            }
            // The band is added only when there are modules, so the space at offset 488 otherwise
            // stays blank.
            StackPanel band = new() { Spacing = 8, Margin = new Thickness(24, 488, 24, 0), VerticalAlignment = VerticalAlignment.Top };
            band.Children.Add(CreateText(S.WrappedModulesTop, 11.5, FontWeight.Medium, S.TokenFg3));
            band.Children.Add(modules);
            body.Children.Add(band);
        }

        Grid footer = Ui.Ui.Cols(S.WrappedColFooter, CreateText(S.WrappedServicesCaption, 11.5, FontWeight.Medium, S.TokenFg3),
            CreateText(Range(w.Season), 11.5, FontWeight.Medium, S.TokenFg3));
        footer.ColumnSpacing = 12;
        footer.Margin = new Thickness(24, 0, 24, 20);
        footer.VerticalAlignment = VerticalAlignment.Bottom;
        body.Children.Add(footer);

        // The card's size is fixed at the class constants, whatever the content.
        Border edge = new Border { Width = CardWidth, Height = CardHeight, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(Tokens.Round(22)), Child = body }
            .WithDynamicResource(Border.BackgroundProperty, S.CardBg).WithDynamicResource(Border.BorderBrushProperty, "CardHairline");
        Overlay.ClipToCorner(edge, body);
        return edge;
    }

    /// <summary>Puts a built-in background image, scaled to the card's width, behind the backdrop's gradient.</summary>
    private static async Task LoadBackdropAsync(Panel panel)
    {
        // Looks up a built-in background by a string-table key; if it or its bytes are missing,
        // the backdrop keeps only its gradient.
        BuiltInBackground? background = Ui.InstanceBackgrounds.BuiltIn(S.WrappedSlideTwo);
        byte[]? data = background is null ? null : await Ui.InstanceBackgrounds.BuiltInBytesAsync(background);

        if (data is null) return;
        Bitmap bitmap;
        // Decoding runs off the UI thread at 1440 pixels wide, three times the card's width; a
        // decode failure leaves the gradient alone.
        try { bitmap = await Task.Run(() => Bitmap.DecodeToWidth(new MemoryStream(data), 1440, BitmapInterpolationMode.HighQuality)); }
        catch (Exception) { return; }

        // Keeps the aspect ratio at the card's width, and the Max guards against a zero width.
        // Example: a 1440 by 810 image gives 480 times 810 over 1440, which is 270.
        double height = CardWidth * bitmap.Size.Height / Math.Max(1, bitmap.Size.Width);

        Image image = new() { Source = bitmap, Stretch = Avalonia.Media.Stretch.Fill, Width = CardWidth, Height = height, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        // Shifts the image up by 38 percent of its overflow, so the band shows a crop a little
        // above the middle: 270 minus 168 is 102, giving a margin of about -38.8. A shorter image
        // is not shifted.
        image.Margin = new Thickness(0, -Math.Max(0, height - panel.Height) * 0.38, 0, 0);
        // Inserted at index zero so it sits under the gradient added earlier.
        panel.Children.Insert(0, image);
    }

    /// <summary>A tile with an icon, a label, a value (a placeholder when there is none) and an optional note.</summary>
    private static Border StatTile(Control icon, string label, string? value, string? note)
    {
        Border iconBox = new Border { Width = 32, Height = 32, CornerRadius = Tokens.Radius(8), Child = icon, VerticalAlignment = VerticalAlignment.Center }
            .WithDynamicResource(Border.BackgroundProperty, S.AvatarGhostBg);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        TextBlock caption = CreateText(label, 11.5, FontWeight.Medium, S.TokenFg3);
        // A null value shows the placeholder text in the dimmer colour; a real value gets a
        // FitText in the main colour.
        TextBlock shown = value == null ? CreateText(S.WrappedNone, 15, FontWeight.Bold, S.TokenFg3)
            : new FitText(15, 12.5, 1) { Text = value, FontWeight = FontWeight.Bold }.WithDynamicResource(TextBlock.ForegroundProperty, S.TokenFg);
        BaselineRow line = new() { Spacing = 4 };
        line.Children.Add(shown);
        // The note, such as a server's hours, follows the value on the same line only when given.
        if (note != null) line.Children.Add(CreateText(note, 12, FontWeight.SemiBold, S.TokenFg2));
        line.Shrink = shown;
        StackPanel text = new() { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(caption);
        text.Children.Add(line);
        Grid grid = Ui.Ui.Cols(S.VrAuto, iconBox, text);
        grid.ColumnSpacing = 11;
        grid.VerticalAlignment = VerticalAlignment.Center;
        return new Border { Height = 62, Padding = new Thickness(12, 0), BorderThickness = new Thickness(1), Child = grid }
            .WithDynamicResource(Border.BackgroundProperty, S.TokenBg3).WithDynamicResource(Border.BorderBrushProperty, S.CubeStroke).WithDynamicResource(Border.CornerRadiusProperty, S.WrappedTileCornerRadius);
    }
}
