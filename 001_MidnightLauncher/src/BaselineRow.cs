using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using System;
using System.Linq;

namespace MidnightLauncher;

/// <summary>
/// A row whose visible children share one baseline. A text block sits on its text baseline; any other child
/// uses its full height as its baseline, so it stands on the line.
///
/// <see cref="Shrink" /> is the one child that takes whatever width the other children left — a line that is
/// too wide truncates inside that child instead of pushing the row past its edge.
/// </summary>
public sealed class BaselineRow : Panel
{
    /// <summary>
    /// The gap between consecutive visible children.
    /// </summary>
    public double Spacing { get; set; }

    /// <summary>
    /// The child that is measured against the leftover width instead of measuring free.
    /// </summary>
    public Control? Shrink { get; set; }

    /// <summary>
    /// Text blocks measure down from their top margin and padding to the first baseline; other
    /// controls sit with their bottom edge on the line.
    /// </summary>
    private static double Baseline(Control c) => c is TextBlock t
        ? t.Margin.Top + t.Padding.Top + t.TextLayout.Baseline
        : c.DesiredSize.Height;

    protected override Size MeasureOverride(Size availableSize)
    {
        var visible = Children.Where(c => c.IsVisible).ToList();
        // Spacing counts in the width handed to the shrink child.
        var width = Spacing * Math.Max(0, visible.Count - 1);
        foreach (var child in visible)
        {
            if (child == Shrink) continue;
            // Every child except the shrink child measures at its natural size, so only the shrink
            // child gives way when the row is too wide.
            child.Measure(Size.Infinity);
            width += child.DesiredSize.Width;
        }
        var fill = Shrink;
        if (fill != null && fill.IsVisible)
        {
            // The shrink child gets only what is left, never below zero. With 300 available, 200
            // of other children and 10 of spacing, it gets 90.
            fill.Measure(new Size(Math.Max(0, availableSize.Width - width), double.PositiveInfinity));
            width += fill.DesiredSize.Width;
        }
        // The height is the deepest ascent plus the deepest descent, so a child that is tall above
        // or below the line does not get clipped.
        double ascent = 0, descent = 0;
        foreach (var child in visible)
        {
            var ba = Baseline(child);
            ascent = Math.Max(ascent, ba);
            descent = Math.Max(descent, child.DesiredSize.Height - ba);
        }
        // The row never reports wider than it was offered, even when the fixed children alone
        // overflow.
        return new Size(double.IsInfinity(availableSize.Width)
            ? width : Math.Min(width, availableSize.Width), ascent + descent);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var children = Children.Where(c => c.IsVisible).ToList();
        // Every child is placed so its baseline lands at the highest baseline in the row.
        var ascent = children.Count == 0 ? 0 : children.Max(Baseline);
        double x = 0;
        foreach (var child in children)
        {
            var d = child.DesiredSize;
            // Children keep their desired width; a right-aligned child moves to the right edge, but never left
            // of where the previous child ended.
            var left = child.HorizontalAlignment == HorizontalAlignment.Right
                ? Math.Max(x, finalSize.Width - d.Width) : x;
            child.Arrange(new Rect(left, ascent - Baseline(child), d.Width, d.Height));
            // Spacing follows the child's actual position, so children after a right-aligned one
            // continue from where it ended.
            x = left + d.Width + Spacing;
        }
        return finalSize;
    }
}
