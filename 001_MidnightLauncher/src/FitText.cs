using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using System;
using System.Linq;

namespace MidnightLauncher;

/// <summary>
/// Text that shrinks to its container — the point size is measured with the layout Avalonia paints with,
/// stepping from max down to min. Below min the text is ellipsized.
///
/// <see cref="TextBlock.MaxLines" /> 1 is a single line that shrinks on its own; with more lines the text wraps
/// and all lines shrink together.
/// </summary>
public sealed class FitText : TextBlock
{
    private readonly double _max, _min;
    private string _source;

    public FitText(double max, double min, int lines = 1)
    {
        _source = ""; _max = max; _min = min;
        FontSize = max;
        MaxLines = Math.Max(1, lines);
        TextTrimming = TextTrimming.CharacterEllipsis;
        // Picking the size needs the wrap to match the line count, so the constructor that knows the count sets it.
        TextWrapping = lines > 1 ? TextWrapping.Wrap : TextWrapping.NoWrap;
    }

    /// <summary>
    /// The unabridged text to fit. When empty, <c>Text</c> is measured instead.
    /// </summary>
    public string Plain { get => _source; set => _source = value; }

    /// <summary>
    /// Styles written for TextBlock also apply to this control.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TextBlock);

    /// <summary>
    /// Picks the largest size that fits before the base measure runs.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        // Plain wins over Text, so a shortened Text can still be fitted against the full string.
        var text = Plain.Length > 0 ? Plain : Text ?? "";
        // An unbounded width gives nothing to fit, so the size stays as it is.
        if (!double.IsInfinity(availableSize.Width) && text.Length > 0)
        {
            var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
            var width = availableSize.Width - Padding.Left - Padding.Right;
            var size = _max;
            // Steps down one point at a time and stops at min even if the text still does not fit;
            // trimming then ellipsizes it. Max 20 and min 14 tries at most 20, 19, ... 14.
            while (size > _min && !Fits(text, typeface, size, width))
                size = Math.Max(_min, size - 1);
            // Only a real change is written back, so setting the size does not keep invalidating
            // the measure.
            if (Math.Abs(FontSize - size) > 0.01)
                SetCurrentValue(FontSizeProperty, size);
        }
        return base.MeasureOverride(availableSize);
    }

    /// <summary>
    /// Whether the text fits the width at this size. A single line must not be wider than the width; with more
    /// lines no single word may be wider than the width, and the wrapped layout must stay within
    /// <see cref="TextBlock.MaxLines" /> lines that each fit.
    /// </summary>
    private bool Fits(string text, Typeface typeface, double size, double width)
    {
        // The advance of the string on one unwrapped line, trailing whitespace included.
        double Advance(string value)
        {
            using var probe = new TextLayout(value, typeface, size, null, TextAlignment.Left, TextWrapping.NoWrap,
                null, null, FlowDirection.LeftToRight, double.PositiveInfinity, double.PositiveInfinity, double.NaN,
                LetterSpacing, 0, null);
            return probe.WidthIncludingTrailingWhitespace;
        }
        if (MaxLines <= 1)
            return Advance(text) <= width;
        // A word too wide to break has to shrink too, or the row still overflows.
        if (text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(w => Advance(w) > width))
            return false;
        // Wrapping at the real width counts the lines Avalonia would paint at this size.
        using var layout = new TextLayout(text, typeface, size, null, TextAlignment.Left,
            TextWrapping.Wrap, null, null, FlowDirection.LeftToRight, width,
            double.PositiveInfinity, double.NaN, LetterSpacing, 0, null);
        // Lines may exceed the width by half a unit, so rounding in line widths does not reject a
        // size that fits.
        return layout.TextLines.Count <= MaxLines && layout.TextLines.All(line => line.Width <= width + 0.5);
    }
}
