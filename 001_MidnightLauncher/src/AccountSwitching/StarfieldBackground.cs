/*
 * Paints a night-sky backdrop: a solid fill, a radial gradient centred on the top edge, then small
 * translucent stars at pseudo-random spots. A resize invalidates the visual so everything is
 * redrawn at the new size.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Collections;
using System;

namespace AccountSwitching;

/// <summary>
/// The night sky behind the content: a radial gradient and a fixed scatter of stars.
/// </summary>
internal sealed class StarfieldBackground : Control
{
    public StarfieldBackground()
    {
        // Excluded from hit testing so pointer input reaches the content drawn above it.
        IsHitTestVisible = false;
        SizeChanged += OnSizeChanged;
    }

    public override void Render(DrawingContext context)
    {
        var size = Bounds.Size;
        if (size.Width <= 0 || size.Height <= 0)
            return;
        var bounds = new Rect(size);
        context.FillRectangle(new SolidColorBrush(MidnightLauncher.Design.Tokens.Night), bounds);
        // The gradient centre sits 70% across the top edge, in absolute pixels.
        var center = new RelativePoint(size.Width * 0.7, 0, RelativeUnit.Absolute);
        context.FillRectangle(new RadialGradientBrush
        {
            Center = center, GradientOrigin = center,
            RadiusX = new RelativeScalar(size.Width * 0.7, RelativeUnit.Absolute),
            RadiusY = new RelativeScalar(size.Height * 0.6, RelativeUnit.Absolute),
            GradientStops =
            {
                new GradientStop(MidnightLauncher.Design.Tokens.Sky0, 0),
                new GradientStop(MidnightLauncher.Design.Tokens.Sky1, 0.55),
                new GradientStop(MidnightLauncher.Design.Tokens.Night, 1)
            }
        }, bounds);
        // A fixed seed gives the same sequence on every render, so repaints at one size don't
        // reshuffle the stars.
        var random = new Random(20261113);
        // Star count scales with area: an 1100×500 control gets 550000 / 5500 = 100 stars.
        for (var idx = (int)(size.Width * size.Height / 5500); idx-- > 0;)
        {
            var x = random.NextDouble() * size.Width;
            var y = random.NextDouble() * size.Height;
            // Radius falls between 0.5 and 1.2, and opacity between 0.2 and 0.7.
            var radius = 0.5 + random.NextDouble() * 0.7;
            var alpha = 0.2 + random.NextDouble() * 0.5;
            context.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(alpha * 255), 220, 232, 255)), null,
                new Point(x, y), radius, radius);
        }
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e) => InvalidateVisual();
}
