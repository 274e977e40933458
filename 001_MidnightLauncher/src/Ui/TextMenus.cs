using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MidnightLauncher.Ui;

/// <summary>Copying text: the menu on chat messages, and whole-text copy from selectable text.</summary>
public static class TextMenus
{
    /// <summary>
    /// Right-clicking selectable text with nothing selected selects all of it first, so the theme's
    /// Copy takes the whole text rather than nothing.
    /// </summary>
    public static void Install() =>
        Control.ContextRequestedEvent.AddClassHandler<SelectableTextBlock>((block, _) =>
        {
            if (block.SelectionStart == block.SelectionEnd) block.SelectAll();
        }, RoutingStrategies.Tunnel);

    /// <summary>A message bubble's menu: one item that copies the selected part of the text, else the message.</summary>
    public static void Message(Control bubble, SelectableTextBlock? text, Func<string> copied, string label)
    {
        var item = new MenuItem { Header = label };
        item.Click += (_, _) => Copy(bubble, text is { SelectedText.Length: > 0 } ? text.SelectedText : copied());
        bubble.ContextFlyout = new MenuFlyout { Items = { item } };
        // The bubble's own menu replaces the one the text would open.
        if (text != null) text.ContextFlyout = null;
    }

    public static void Copy(Control from, string text) => _ = TopLevel.GetTopLevel(from)?.Clipboard?.SetTextAsync(text);
}
