/*
 * Shows a season summary as a run of timed slides followed by a closing card that can be copied or
 * saved as a PNG. The constructor builds the layout: a starfield, a top bar with brand, title,
 * optional countdown and close button, a centred row with back and forward buttons around a
 * Viewbox stage, and a bottom-right holder for toasts. Show swaps the mounted page and sets its
 * design size, and Design scales the stage to fit the middle grid. A 16 ms timer drives Progress,
 * which fills the current segment bar and advances once a slide's time runs out.
 */
using MidnightLauncher.Design;
using AccountSwitching;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Midnight.Launcher.Services;
using MidnightLauncher.Shell;
using MidnightLauncher.Ui;
using System.IO;
using static MidnightLauncher.Design.Tokens;
using static MidnightLauncher.Ui.Ui;

namespace MidnightLauncher;

public sealed class WrappedView : Panel {
    public const double SlideWidth = 320, SlideHeight = 568;
    /// <summary>
    /// Pad is the inner margin of slide content. SlideSeconds is the time each slide stays before
    /// auto-advance. MaxScale caps the fit scale in Design and also feeds the wallpaper decode
    /// width.
    /// </summary>
    const double Pad = 22, SlideSeconds = 5, MaxScale = 1.2;

    readonly SeasonWrapped wrapped;
    /// <summary>
    /// Each entry pairs a key used to look up a built-in backdrop with a factory that builds the
    /// page content anew each time the slide is shown.
    /// </summary>
    readonly List<(string made, Func<Control> page)> pages;
    readonly Viewbox stage;
    readonly Button left, right;
    /// <summary>
    /// Holds the middle grid assigned in the constructor, not the segment bar; Design reads its
    /// bounds as the space available to the stage.
    /// </summary>
    readonly Grid progress;
    readonly Overlay overlay;
    readonly DispatcherTimer clock;
    /// <summary>
    /// Wall-clock time of the last tick. It is reset on attach so that time spent detached is not
    /// counted.
    /// </summary>
    DateTime clocked = DateTime.UtcNow;
    public int Count => pages.Count;
    /// <summary>
    /// Ranges from 0 to Count inclusive; the value Count stands for the closing card, not a slide.
    /// </summary>
    public int At { get; private set; }
    /// <summary>
    /// While set, Progress still advances its clock but adds nothing to the slide's elapsed time.
    /// </summary>
    public bool Paused { get; set; }
    public Action<string?>? Close { get; set; }
    /// <summary>
    /// Set only while the closing card is shown and cleared by every Show, so CardPng returns null
    /// on any other page.
    /// </summary>
    public Border? Card { get; private set; }

    readonly ContentControl mount = new();
    /// <summary>
    /// Size at which mount is laid out before the Viewbox scales it. It is left at default in the
    /// empty state, and Design then does nothing.
    /// </summary>
    Size design;

    public WrappedView(SeasonWrapped w) {
        wrapped = w;
        pages = Wrapped.Slides(w);

        Children.Add(new StarfieldBackground());

        var mark = Brand.Mark(20, null);
        var title = Wrapped.CreateText(Wrapped.Title(w), 17, FontWeight.SemiBold, "Text");
        title.VerticalAlignment = VerticalAlignment.Center;
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        brand.Children.Add(mark);
        brand.Children.Add(title);
        var ends = Wrapped.EndsIn(w.Season);
        if (ends != null) {
            var icon = Icons.Themed(Flag.CalendarLine, "#fbbf24", 12, 2);
            var until = MidnightLauncher.Ui.Ui.Text(ends);
            until.VerticalAlignment = icon.VerticalAlignment = VerticalAlignment.Center;
            brand.Children.Add(MidnightLauncher.Ui.Ui.Classes(new Border {
                Child = Row(6, icon, until),
                VerticalAlignment = VerticalAlignment.Center,
            }, "wrapped-timer"));
        }

        var closeBtn = IconBtn(Flag.CloseLine, "Экран итогов",
            () => Close?.Invoke(null), "wrapped-close");
        closeBtn.VerticalAlignment = VerticalAlignment.Center;
        var top = Cols("1*,40", brand, closeBtn);
        top.Height = 34;
        top.Margin = new Thickness(24, 16, 20, 0);

        left = IconBtn(Flag.ArrowLeftSLine, "Предыдущий экран", Back, "wrapped-close", "wrapped-nav");
        right = IconBtn(Flag.ArrowRightSLine, "Следующий экран", Next, "wrapped-close", "wrapped-nav");
        left.VerticalAlignment = right.VerticalAlignment = VerticalAlignment.Center;

        stage = new Viewbox { Stretch = Stretch.Uniform, Child = mount };
        stage.VerticalAlignment = VerticalAlignment.Center;
        var row = Cols("Auto,*,Auto", left, stage, right);
        row.ColumnSpacing = 24;
        row.HorizontalAlignment = HorizontalAlignment.Center;
        row.VerticalAlignment = VerticalAlignment.Center;
        var mid = new Grid();
        mid.Children.Add(row);
        mid.Margin = new Thickness(24, 16, 24, 24);
        this.progress = mid;
        // Re-running Design on every resize keeps the stage fitted to the window.
        mid.SizeChanged += (_, _) => Design();
        var mainRows = new Grid { RowDefinitions = RowDefinitions.Parse("Auto,*") };
        Grid.SetRow(mid, 1);
        mainRows.Children.Add(top);
        mainRows.Children.Add(mid);
        Children.Add(mainRows);

        var holder = new StackPanel { Spacing = 8 };
        holder.HorizontalAlignment = HorizontalAlignment.Right;
        holder.VerticalAlignment = VerticalAlignment.Bottom;
        holder.Margin = new Thickness(0, 0, 24, 24);
        Children.Add(holder);
        overlay = new(new Panel(), holder, null);

        // Progress measures real time between ticks rather than counting them, so the slide length
        // stays five seconds even if ticks arrive late.
        clock = new(TimeSpan.FromMilliseconds(16), DispatcherPriority.Normal, (_, _) => Progress());
        AttachedToVisualTree += (_, _) => { clocked = DateTime.UtcNow; clock.Start(); };
        DetachedFromVisualTree += (_, _) => clock.Stop();
        // Left goes back; Right or Space goes forward. Marking the event handled stops it from
        // routing further.
        KeyDown += (_, e) => {
            if (e.Key == Key.Left) { Back(); e.Handled = true; }
            else if (e.Key is Key.Right or Key.Space) { Next(); e.Handled = true; }
        };

        Show(0);
    }

    /// <summary>
    /// Next may reach Count, which opens the closing card; Back stops at the first slide.
    /// </summary>
    public void Next() { if (At < pages.Count) Show(At + 1); }
    public void Back() { if (At > 0) Show(At - 1); }

    public void Show(int at) {
        // Clamps the index to [0, Count] and clears the timer, the active fill bar and the card,
        // so the new page starts empty. Segments sets fill again when a slide is built.
        At = Math.Clamp(at, 0, pages.Count);
        elapsed = 0; fill = null; Card = null;
        Control page;
        // With nothing to show, a placeholder is mounted without a design size. DownOnly with NaN
        // sizes lets the Viewbox take the content's own size and only shrink it, and both arrows
        // are hidden.
        if (Wrapped.Empty(wrapped) || pages.Count == 0) {
            var none = State(Flag.CalendarLine, "По " + wrapped.Season.Name + " будет история.", null, null, false);
            var holder = new Border { Child = none, Padding = new Thickness(40, 28) };
            page = MidnightLauncher.Ui.Ui.Classes(holder, "wrapped");
            design = default;
            left.IsVisible = right.IsVisible = false;
            stage.StretchDirection = StretchDirection.DownOnly;
            stage.Width = stage.Height = mount.Width = mount.Height = double.NaN;
            mount.Content = page;
            FadeIn(page, 4, 180);
            return;
        }

        if (At < pages.Count) {
            page = Page(At);
            design = new(SlideWidth, SlideHeight);
        } else {
            page = Closing();
            // The closing page is laid out at 480×660, enough for the 600-high card plus the
            // button row below it.
            design = new(480, 660);
        }
        mount.Width = design.Width;
        mount.Height = design.Height;
        mount.Content = page;
        FadeIn(page, 4, 180);
        // Hiding by opacity and hit testing keeps the Auto columns at their width, so the stage
        // does not shift on the first slide or the closing card.
        left.Opacity = At > 0 ? 1 : 0; left.IsHitTestVisible = At > 0;
        right.Opacity = At < pages.Count ? 1 : 0; right.IsHitTestVisible = At < pages.Count;
        // If the grid has not been measured yet, Design returns early and the next SizeChanged
        // does the fit.
        Design();
    }

    void Design() {
        var bounds = progress.Bounds.Size;
        if (bounds.Width <= 0 || bounds.Height <= 0 || design.Width <= 0) return;
        // Reserves 136 px of the grid width for the side columns.
        var side = 68.0 * 2;
        // Takes the smaller of the width and height ratios. For example, a 1000×700 grid with a
        // 320×568 slide gives min(2.7, 1.232) = 1.232; the clamp below cuts this to 1.2, and the
        // floors give a 384×681 stage.
        var fit = Math.Min((bounds.Width - side) / design.Width, bounds.Height / design.Height);
        fit = Math.Clamp(fit, 0.4, Wrapped.Empty(wrapped) ? 1 : MaxScale);
        stage.Width = Math.Floor(design.Width * fit);
        stage.Height = Math.Floor(design.Height * fit);
    }

    double elapsed = 0;
    Border? fill;

    void Progress() {
        var now = DateTime.UtcNow;
        var dt = (now - clocked).TotalSeconds;
        clocked = now;
        // The clock is updated before this return, so resuming after a pause does not count the
        // paused time. No timing runs on the closing card or in the empty state.
        if (Paused || At >= pages.Count || Wrapped.Empty(wrapped)) return;
        // Each step is capped at 0.25 s, so one long stall cannot skip most of a slide.
        elapsed += Math.Min(dt, 0.25);
        // The fill's parent is its pill track, and the fill width is set only once that track has
        // a laid-out width.
        if (fill?.Parent is Border track && track.Bounds.Width > 0)
            fill.Width = track.Bounds.Width * Math.Min(1, elapsed / SlideSeconds);
        // Next calls Show, which resets elapsed and rebuilds the bar for the following slide.
        if (elapsed >= SlideSeconds) Next();
    }

    /// <summary>
    /// Adds one equal-width column per page. Pills before done are fully filled, and the others
    /// start at zero width, aligned left. The pill at done becomes the field fill that Progress
    /// grows.
    /// </summary>
    Grid Segments(int done) {
        var track = new Grid { ColumnSpacing = 4, Height = 3, Margin = new Thickness(12, 12, 12, 0), VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
        // This local brush is the dim track background at 22% alpha; it is separate from the field
        // of the same name.
        var fill = new SolidColorBrush(WithAlpha(Tokens.Text, 0.22), 1);
        for (var i = 0; i < pages.Count; i++) {
            track.ColumnDefinitions.Add(new(GridLength.Star));
            var inner = Wrapped.WithDynamicResource(
                Wrapped.WithDynamicResource(new Border {
                    Height = 3,
                    HorizontalAlignment = i < done ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
                    Width = i < done ? double.NaN : 0,
                }, Border.BackgroundProperty, "Text"),
                Border.CornerRadiusProperty, "Pill");
            var pill = Wrapped.WithDynamicResource(
                new Border { Height = 3, Background = fill, Child = inner },
                Border.CornerRadiusProperty, "Pill");
            Grid.SetColumn(pill, i);
            track.Children.Add(pill);
            if (i == done) this.fill = inner;
        }
        return track;
    }

    Control Page(int i) {
        var (made, build) = pages[i];
        var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        // Decodes wide enough for a 16:9 image at the slide height, maximum scale and screen
        // scaling: 568 × 16 / 9 × 1.2 ≈ 1212 px at scale 1, and about 2424 px at scale 2.
        var wallpaper = new InstanceBackdrop { Placement = BackdropPlacement.Thumb, DecodeWidth = SlideHeight * 16 / 9 * MaxScale * scale };
        // Only a built-in background is shown; for any other key the backdrop is left without a
        // picture.
        if (InstanceBackgrounds.BuiltIn(made) is { } built) wallpaper.Show(InstanceBackgrounds.Picture(built));

        var wash = new Border { IsHitTestVisible = false };
        // The scrim darkens from 25% at the top to 94% from 72% down, so the content aligned to
        // the bottom sits on the darkest part.
        wash.Background = new LinearGradientBrush {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops = new GradientStops {
                new(WithAlpha(Scrim, 0.25), 0),
                new(WithAlpha(Scrim, 0.55), 0.42),
                new(WithAlpha(Scrim, 0.94), 0.72),
                new(WithAlpha(Scrim, 0.94), 1),
            },
        };
        var page = build();
        page.VerticalAlignment = VerticalAlignment.Bottom;
        page.Margin = new Thickness(Pad, 0, Pad, Pad + 2);
        var stage = new Panel();
        stage.Children.Add(wallpaper);
        stage.Children.Add(wash);
        // Layer order matters: wallpaper, then scrim, then progress bar, then content on top.
        stage.Children.Add(Segments(i));
        stage.Children.Add(page);
        var shot = stage;
        var slide = Wrapped.WithDynamicResource(
            Wrapped.WithDynamicResource(
                Wrapped.WithDynamicResource(new Border {
                    Child = shot,
                    BorderThickness = new Thickness(1),
                    Width = SlideWidth,
                    Height = SlideHeight,
                    Cursor = new(StandardCursorType.Hand),
                }, Border.BackgroundProperty, "WrappedPage"),
                Border.BorderBrushProperty, "Border"),
            Border.CornerRadiusProperty, "R10");
        Overlay.ClipToCorner(slide, shot);
        // A left click in the left third goes back and anywhere else goes forward; on a 320-wide
        // slide that split falls at x ≈ 106.7.
        slide.PointerReleased += (_, e) => {
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            if (e.GetPosition(slide).X < slide.Bounds.Width / 3) Back();
            else Next();
        };
        return slide;
    }

    Control Closing() {
        var card = Wrapped.Card(wrapped);
        Card = card;
        // The shadow is 480×600 with the card's corner radius and sits behind the card in the same
        // panel.
        var shadow = Wrapped.WithDynamicResource(
            Wrapped.WithDynamicResource(new Border {
                Width = 480, Height = 600,
                CornerRadius = card.CornerRadius,
                IsHitTestVisible = false,
            }, Border.BackgroundProperty, "WrappedPage"),
            Border.BoxShadowProperty, "Shadow");

        var share = BtnAsync(Flag.FileImageLine, "Скопировать картинку", () => CopyCard(), "accent", "wrapped-nav");
        var save = BtnAsync(Flag.DownloadLine, "Сохранить PNG", () => SaveCard(), "wrapped-nav");
        foreach (var b in new[] { share, save }) {
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.HorizontalContentAlignment = HorizontalAlignment.Center;
        }
        var rail = Cols("Auto,Auto", share, save);
        rail.ColumnSpacing = 8;

        var stack = new StackPanel { Spacing = 16 };
        stack.Children.Add(new Panel { Children = { shadow, card } });
        stack.Children.Add(rail);
        return stack;
    }

    /// <summary>
    /// Renders the card currently shown; returns null on every page except the closing one.
    /// </summary>
    public byte[]? CardPng() => Card is null ? null : Wrapped.RenderPng(Card);

    async Task CopyCard() {
        if (CardPng() is not { } png) return;
        // The toast depends on the boolean the clipboard helper returns.
        if (await PictureClipboard.CopyAsync(TopLevel.GetTopLevel(this), png, Night))
            overlay.Toast("Картинка скопирована.", "check-line", null);
        else overlay.Toast("Не удалось скопировать. Попробуйте сохранить файл.", "warning-line", null);
    }

    async Task SaveCard() {
        if (CardPng() is not { } png) return;
        try {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            // Falls back to a Pictures folder under the user profile when the system gives no
            // pictures path.
            if (string.IsNullOrEmpty(folder)) folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Pictures");
            var to = Path.Combine(folder, Files.AppName);
            Directory.CreateDirectory(to);
            var name = Wrapped.FileName(wrapped);
            var file = Path.Combine(to, name + ".png");
            // Never overwrites an existing file: it tries name.png, then name-2.png, name-3.png
            // and so on until a free name is found.
            for (var n = 2; File.Exists(file); n++) file = Path.Combine(to, $"{name}-{n}.png");
            await File.WriteAllBytesAsync(file, png);
            // The toast shows only the file name, and its action opens the containing folder.
            overlay.Toast($"Сохранено: …{Path.DirectorySeparatorChar}{Path.GetFileName(file)}",
                "check-line", () => Files.Open(to));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { overlay.Toast("Не удалось сохранить. Проверьте доступ к папке изображений.", "warning-line", null); }
    }
}
