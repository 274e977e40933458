using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Midnight.Launcher;

namespace MidnightLauncher.Shell;

/// <summary>The winter season: December and January, when the player may turn on the winter look.</summary>
public static class Winter
{
    public static bool On => DateTime.Now.Month is 12 or 1;

    /// <summary>The winter look is showing: it is the season and the player has it on.</summary>
    public static bool Themed(LauncherSettings s) => On && s.WinterTheme;
}

/// <summary>
/// Particles drifting over the background, redrawn on a timer while visible and moving. A fixed seed places them,
/// so a repaint only advances time.
/// </summary>
public abstract class DriftingSky : Control
{
    private readonly DispatcherTimer timer;
    private double seconds;

    protected DriftingSky()
    {
        IsHitTestVisible = false;
        timer = new DispatcherTimer(TimeSpan.FromMilliseconds(50), DispatcherPriority.Background, (_, _) =>
        {
            seconds += 0.05;
            InvalidateVisual();
        });
        PropertyChanged += (_, e) => { if (e.Property == IsVisibleProperty) Run(); };
        AttachedToVisualTree += (_, _) => Run();
        DetachedFromVisualTree += (_, _) => timer.Stop();
    }

    /// <summary>Whether the particles move; still, they are drawn once where they stand.</summary>
    public bool Moving
    {
        get => moving;
        set { moving = value; Run(); }
    }

    private bool moving = true;

    private void Run()
    {
        if (moving && IsVisible && this.GetVisualRoot() is not null) timer.Start();
        else timer.Stop();
        InvalidateVisual();
    }

    protected abstract int Count { get; }

    /// <summary>Draws particle <paramref name="i"/> (with its own random numbers <paramref name="r"/>) at time <paramref name="t"/>.</summary>
    protected abstract void Draw(DrawingContext context, Size size, int i, Random r, double t);

    public override void Render(DrawingContext context)
    {
        var size = Bounds.Size;
        if (size.Width <= 0 || size.Height <= 0) return;
        var random = new Random(20261218);
        for (var i = 0; i < Count; i++) Draw(context, size, i, random, seconds);
    }
}

/// <summary>Snow falling over the winter scene.</summary>
public sealed class WinterSky : DriftingSky
{
    protected override int Count => 90;

    protected override void Draw(DrawingContext context, Size size, int i, Random r, double t)
    {
        double x = r.NextDouble() * size.Width, speed = 18 + r.NextDouble() * 30, radius = 1 + r.NextDouble() * 2.2;
        var y = (r.NextDouble() * size.Height + t * speed) % (size.Height + 10) - 5;
        x += Math.Sin(t * 0.8 + i) * 6;
        context.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(120 + r.Next(120)), 255, 255, 255)), null, new Point(x, y), radius, radius);
    }
}

/// <summary>Embers drifting up over the Halloween scene.</summary>
public sealed class HalloweenSky : DriftingSky
{
    protected override int Count => 40;

    protected override void Draw(DrawingContext context, Size size, int i, Random r, double t)
    {
        double x = r.NextDouble() * size.Width, speed = 8 + r.NextDouble() * 16, radius = 1 + r.NextDouble() * 1.8;
        var y = size.Height - (r.NextDouble() * size.Height + t * speed) % (size.Height + 10);
        x += Math.Sin(t * 0.5 + i * 1.7) * 10;
        context.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(90 + r.Next(140)), 255, 138, 31)), null, new Point(x, y), radius, radius);
    }
}

/// <summary>The product name beside the brand mark, in the window's frame.</summary>
public sealed class WordmarkText : TextBlock
{
    public WordmarkText(string text)
    {
        Text = text;
        FontWeight = FontWeight.SemiBold;
        FontSize = 15;
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        Classes.Add("wordmark");
    }
}
