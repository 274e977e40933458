using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Resources;

namespace MidnightLauncher.Ui;

/// <summary>
/// The progress fill behind a button's label: the soft accent wash across Fraction of its width,
/// nothing while Fraction is null. The brush is read when the fill is made; Refresh reads it again.
/// </summary>
public sealed class ButtonProgress : Control
{
    private double? fraction;
    private IBrush? brush;

    public ButtonProgress()
    {
        IsHitTestVisible = false;
        AttachedToVisualTree += (_, _) => Refresh();
    }

    public double? Fraction
    {
        get => fraction;
        set { fraction = value; InvalidateVisual(); }
    }

    public void Refresh()
    {
        brush = this.TryFindResource(StringTable.hd(), out var found) ? found as IBrush : null;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        if (fraction is not { } f || brush == null) return;
        context.FillRectangle(brush, new Rect(0, 0, Bounds.Width * System.Math.Clamp(f, 0, 1), Bounds.Height));
    }
}
