using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace MidnightLauncher.Ui;

/// <summary>
/// Wrapping text whose lines come out about equally long: it takes the narrowest width that still
/// needs no more lines than the width on offer, so a paragraph never ends in one stray word.
/// </summary>
public class BalancedText : TextBlock
{
    protected override System.Type StyleKeyOverride => typeof(TextBlock);

    protected override Size MeasureOverride(Size availableSize)
    {
        var full = base.MeasureOverride(availableSize);
        var lines = TextLayout.TextLines.Count;
        if (TextWrapping == TextWrapping.NoWrap || double.IsInfinity(availableSize.Width) || lines < 2) return full;
        double narrow = 0, wide = full.Width;
        while (wide - narrow > 1)
        {
            var middle = (narrow + wide) / 2;
            base.MeasureOverride(availableSize.WithWidth(middle));
            if (TextLayout.TextLines.Count > lines) narrow = middle; else wide = middle;
        }
        return base.MeasureOverride(availableSize.WithWidth(System.Math.Ceiling(wide)));
    }
}
