using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using MidnightLauncher.Design;

namespace MidnightLauncher.Ui;

/// <summary>
/// Seasonal decoration drawn over the shell while the Halloween scene is on: a string of lights
/// sagging between hooks along the top edge. Draws nothing the rest of the year.
/// </summary>
public sealed class HalloweenDecor : Control
{
    public enum Kind { Lights }

    private const double Span = 56;

    private readonly Kind kind;
    private readonly Color bulb;

    /// <summary>The bulbs glow in the given colour, or the Halloween accent.</summary>
    public HalloweenDecor(Kind kind, Color? tint)
    {
        this.kind = kind;
        bulb = tint ?? Color.Parse(Tokens.HalloweenAccent);
        IsHitTestVisible = false;
        Tokens.StyleApplied += InvalidateVisual;
    }

    public override void Render(DrawingContext context)
    {
        if (kind != Kind.Lights || App.State is not { } state || !Shell.Background.Halloween(state.Core.Settings)) return;
        var wire = new Pen(new SolidColorBrush(Tokens.Night), 1.2);
        var glow = new SolidColorBrush(bulb, 0.35);
        var light = new SolidColorBrush(bulb);
        var sag = Bounds.Height * 0.45;
        for (var x = 0.0; x < Bounds.Width; x += Span)
        {
            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                g.BeginFigure(new Point(x, 1), false);
                g.QuadraticBezierTo(new Point(x + Span / 2, 1 + sag * 2), new Point(x + Span, 1));
            }
            context.DrawGeometry(null, wire, geometry);
            var at = new Point(x + Span / 2, 1 + sag);
            context.DrawEllipse(glow, null, at, 5, 5);
            context.DrawEllipse(light, null, at + new Point(0, 1), 2.5, 3.5);
        }
    }
}
