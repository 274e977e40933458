using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace MidnightLauncher.Ui;

/// <summary>A label that shows its full text where it fits and its short form where it does not.</summary>
public class ShortText : TextBlock
{
    private string full, brief;

    public ShortText(string full, string brief)
    {
        this.full = full;
        this.brief = brief;
        Text = full;
    }

    protected override System.Type StyleKeyOverride => typeof(TextBlock);

    public void Set(string full, string brief)
    {
        this.full = full;
        this.brief = brief;
        InvalidateMeasure();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var width = new TextLayout(full, new Typeface(FontFamily, FontStyle, FontWeight), FontSize, null).WidthIncludingTrailingWhitespace
            + Padding.Left + Padding.Right;
        var text = width > availableSize.Width ? brief : full;
        if (Text != text) SetCurrentValue(TextProperty, text);
        return base.MeasureOverride(availableSize);
    }
}
