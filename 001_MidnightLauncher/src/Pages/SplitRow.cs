/*
 * Places two controls on one line, the left one at the left edge and the right one at the right
 * edge, both centred vertically. When their natural widths plus Gap do not fit, it stacks them
 * instead. MeasureOverride stores that decision in stacked and ArrangeOverride relies on it, so an
 * arrange must follow a measure. It expects exactly the two children added by the constructor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace MidnightLauncher.Pages;

/// <summary>Пара слева-направо; если в ширину не влезает — друг под другом.</summary>
public sealed class SplitRow : Panel
{
    private bool stacked;
    public double Gap { get; set; } = 12;
    public double LineGap { get; set; } = 10;
    public SplitRow(Control left, Control right) { Children.Add(left); Children.Add(right); }

    protected override Size MeasureOverride(Size available)
    {
        Control left = Children[0], right = Children[1];
        // Both children are first measured with unlimited width to get their natural widths.
        left.Measure(new Size(double.PositiveInfinity, available.Height));
        right.Measure(new Size(double.PositiveInfinity, available.Height));
        double need = left.DesiredSize.Width + Gap + right.DesiredSize.Width;
        double width = double.IsInfinity(available.Width) ? need : available.Width;
        // Allows half a pixel of slack. For example, widths 200 and 150 need 362, so a row 361.6
        // wide stays side by side while one 361 wide stacks.
        stacked = need > width + 0.5;
        // When stacked, only the left child is measured again at the real width. The right child
        // keeps its natural size.
        if (stacked) left.Measure(new Size(width, available.Height));
        double height = stacked ? left.DesiredSize.Height + LineGap + right.DesiredSize.Height
                                : System.Math.Max(left.DesiredSize.Height, right.DesiredSize.Height);
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        Control left = Children[0], right = Children[1];
        // Clamps both widths to the row so neither child is arranged wider than the panel.
        double leftWidth = System.Math.Min(left.DesiredSize.Width, final.Width), leftHeight = left.DesiredSize.Height;
        double rightWidth = System.Math.Min(right.DesiredSize.Width, final.Width), rightHeight = right.DesiredSize.Height;
        if (!stacked)
        {
            left.Arrange(new Rect(0, (final.Height - leftHeight) / 2, leftWidth, leftHeight));
            right.Arrange(new Rect(final.Width - rightWidth, (final.Height - rightHeight) / 2, rightWidth, rightHeight));
        }
        else
        {
            left.Arrange(new Rect(0, 0, leftWidth, leftHeight));
            // When stacked, the right child goes under the left one, still right-aligned,
            // separated by LineGap.
            right.Arrange(new Rect(final.Width - rightWidth, leftHeight + LineGap, rightWidth, rightHeight));
        }
        return final;
    }
}
