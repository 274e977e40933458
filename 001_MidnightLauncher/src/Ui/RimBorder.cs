/*
 * Draws a rounded background with optional shadow, then a frame painted as a ring, and lays out
 * the single child inside the padding plus the frame thickness. Render paints the background first
 * and then hands the frame to the static Draw. Draw builds one geometry from two figures traced by
 * Corners: the outer rounded rect and the same rect deflated by the thickness. Even-odd filling
 * then paints only the band between them. A change to any of the five properties triggers a
 * repaint, and a thickness change also triggers a new layout pass.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace MidnightLauncher.Ui;

/// <summary>
/// Border that draws its frame as an even-odd filled ring between the outer rounded rect and the
/// rounded rect inset by the border thickness.
/// Reuses the same AvaloniaProperty keys as Border so styles setting those properties also apply to it.
/// </summary>
public class RimBorder : Decorator
{
    public static readonly StyledProperty<IBrush?> BackgroundProperty = Border.BackgroundProperty.AddOwner<RimBorder>();
    public static readonly StyledProperty<IBrush?> BorderBrushProperty = Border.BorderBrushProperty.AddOwner<RimBorder>();
    public static readonly StyledProperty<Thickness> BorderThicknessProperty = Border.BorderThicknessProperty.AddOwner<RimBorder>();
    public static readonly StyledProperty<CornerRadius> CornerRadiusProperty = Border.CornerRadiusProperty.AddOwner<RimBorder>();
    public static readonly StyledProperty<BoxShadows> BoxShadowProperty = Border.BoxShadowProperty.AddOwner<RimBorder>();

    public IBrush? Background { get => GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
    public IBrush? BorderBrush { get => GetValue(BorderBrushProperty); set => SetValue(BorderBrushProperty, value); }
    public Thickness BorderThickness { get => GetValue(BorderThicknessProperty); set => SetValue(BorderThicknessProperty, value); }
    public CornerRadius CornerRadius { get => GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    public BoxShadows BoxShadow { get => GetValue(BoxShadowProperty); set => SetValue(BoxShadowProperty, value); }

    static RimBorder()
    {
        // Brush, radius and shadow changes only alter pixels, while thickness also changes the
        // space layout reserves, so only it triggers remeasure.
        AffectsRender<RimBorder>(BackgroundProperty, BorderBrushProperty, BorderThicknessProperty, CornerRadiusProperty, BoxShadowProperty);
        AffectsMeasure<RimBorder>(BorderThicknessProperty);
    }

    /// <summary>
    /// Padding and thickness add per side: with padding 4 and thickness 2 on every side, the child
    /// is offered 12 less width and height, and 12 is added back to the desired size.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => LayoutHelper.MeasureChild(Child, availableSize, Padding + BorderThickness);

    protected override Size ArrangeOverride(Size finalSize)
        => LayoutHelper.ArrangeChild(Child, finalSize, Padding + BorderThickness);

    public override void Render(DrawingContext context)
    {
        // Drawing uses local coordinates, so the rect starts at the origin rather than at
        // Bounds.Position.
        var bounds = new Rect(Bounds.Size);
        // The pen is null, so this call only fills; the frame is never stroked here.
        if (Background != null || BoxShadow.Count > 0)
        {
            context.DrawRectangle(Background, null, new RoundedRect(bounds, CornerRadius), BoxShadow);
        }
        // Each side of BorderThickness is drawn at its own width, matching what layout reserves.
        Draw(context, bounds, CornerRadius, BorderThickness, BorderBrush);
    }

    /// <summary>
    /// Draws nothing when the brush is null, no side is thicker than zero, or the inset would
    /// leave no inner rect; a 10-wide box with thickness 5 is skipped.
    /// </summary>
    public static void Draw(DrawingContext context, Rect box, CornerRadius radius, Thickness thickness, IBrush? brush)
    {
        if (brush is null || thickness is { Left: <= 0, Top: <= 0, Right: <= 0, Bottom: <= 0 }
            || box.Width <= thickness.Left + thickness.Right || box.Height <= thickness.Top + thickness.Bottom)
        {
            return;
        }
        var geometry = new StreamGeometry();
        using (var geometryContext = geometry.Open())
        {
            // Both figures are traced clockwise, so a nonzero rule would fill the inner rect too;
            // even-odd leaves points inside both figures unfilled, which makes the inner rect a
            // hole.
            geometryContext.SetFillRule(FillRule.EvenOdd);
            Corners(geometryContext, box, radius);
            // The inner figure reuses the outer radii rather than shrinking them by the thickness,
            // and Corners clamps them against the smaller inner rect.
            Corners(geometryContext, box.Deflate(thickness), radius);
        }
        context.DrawGeometry(brush, null, geometry);
    }

    private static void Corners(StreamGeometryContext geometry, Rect box, CornerRadius radius)
    {
        // Radii are clamped to 0 through half the shorter side so opposite arcs never overlap; a
        // 40 by 20 box with radius 15 gets radius 10, and the right edge between its arcs has zero
        // length, giving semicircular ends.
        var half = Math.Min(box.Width, box.Height) / 2;
        var tl = Math.Clamp(radius.TopLeft, 0, half);
        var tr = Math.Clamp(radius.TopRight, 0, half);
        var br = Math.Clamp(radius.BottomRight, 0, half);
        var bl = Math.Clamp(radius.BottomLeft, 0, half);
        // The figure starts just after the top-left corner and runs clockwise through each edge
        // and arc; a zero radius skips its ArcTo, leaving a square corner.
        geometry.BeginFigure(new Point(box.Left + tl, box.Top), true);
        geometry.LineTo(new Point(box.Right - tr, box.Top));
        if (tr > 0) geometry.ArcTo(new Point(box.Right, box.Top + tr), new Size(tr, tr), 0, false, SweepDirection.Clockwise);
        geometry.LineTo(new Point(box.Right, box.Bottom - br));
        if (br > 0) geometry.ArcTo(new Point(box.Right - br, box.Bottom), new Size(br, br), 0, false, SweepDirection.Clockwise);
        geometry.LineTo(new Point(box.Left + bl, box.Bottom));
        if (bl > 0) geometry.ArcTo(new Point(box.Left, box.Bottom - bl), new Size(bl, bl), 0, false, SweepDirection.Clockwise);
        geometry.LineTo(new Point(box.Left, box.Top + tl));
        if (tl > 0) geometry.ArcTo(new Point(box.Left + tl, box.Top), new Size(tl, tl), 0, false, SweepDirection.Clockwise);
        // Closing the figure joins the last point back to the start, so the final top-left arc
        // meets the first edge.
        geometry.EndFigure(true);
    }
}
