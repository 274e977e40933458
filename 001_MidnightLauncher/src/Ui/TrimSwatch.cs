using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Midnight.Launcher.Services;
using MidnightLauncher.Design;

namespace MidnightLauncher.Ui;

/// <summary>
/// A trim's look on an armor set seen from the front: the plates in a steady metal colour, their edges in the trim's
/// colours, moving as the trim does. Stands still with reduced motion.
/// </summary>
public sealed class TrimSwatch : Control
{
    /// <summary>Helmet, chestplate, its shoulders, leggings and boots, in the 16 by 32 cells of a figure.</summary>
    static readonly (int X, int Y, int W, int H)[] Plates = [(3, 0, 10, 9), (4, 9, 8, 11), (0, 9, 4, 4), (12, 9, 4, 4), (4, 20, 8, 8), (4, 28, 8, 4)];

    TrimSpec spec;
    DispatcherTimer? timer;

    public TrimSwatch(TrimSpec spec)
    {
        this.spec = spec;
        AttachedToVisualTree += (_, _) =>
        {
            if (App.ReduceMotion) return;
            timer = new DispatcherTimer(TimeSpan.FromMilliseconds(40), DispatcherPriority.Render, (_, _) => InvalidateVisual());
            timer.Start();
        };
        DetachedFromVisualTree += (_, _) => timer?.Stop();
    }

    public void SetSpec(TrimSpec spec)
    {
        this.spec = spec;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        double cell = Math.Min(Bounds.Width / 16, Bounds.Height / 32);
        if (cell <= 0) return;
        double left = (Bounds.Width - 16 * cell) / 2, top = (Bounds.Height - 32 * cell) / 2;
        double seconds = App.ReduceMotion ? 30 : Environment.TickCount64 / 1000.0;
        var metal = Tokens.RimStrong;
        foreach (var (x, y, w, h) in Plates)
            for (int j = y; j < y + h; j++)
                for (int i = x; i < x + w; i++)
                {
                    var color = metal;
                    // The trim runs round each plate's edge; its alpha is how strongly it shows over the metal.
                    if (i == x || j == y || i == x + w - 1 || j == y + h - 1)
                    {
                        uint glow = spec.ColorAt(j / 32.0, i / 16.0, seconds);
                        color = Tokens.Mix(metal, Color.FromUInt32(glow | 0xFF000000), (glow >> 24) / 255.0);
                    }
                    context.FillRectangle(new SolidColorBrush(color), new Rect(left + i * cell, top + j * cell, cell, cell));
                }
    }
}
