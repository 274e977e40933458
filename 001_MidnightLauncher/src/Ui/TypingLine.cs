using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Resources;

namespace MidnightLauncher.Ui;

/// <summary>The typing line (caret) of every text field, drawn in the accent colour and following it.</summary>
public static class TypingLine
{
    public static void Install() => Avalonia.Application.Current?.Styles.Add(new Style(x => x.OfType<TextBox>())
    {
        Setters = { new Setter(TextBox.CaretBrushProperty, new DynamicResourceExtension(StringTable.h())) },
    });
}
