using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace MidnightLauncher.Ui;

/// <summary>Reusable container building blocks: page header, tab chips, mod cards, icon buttons and HUD chips.</summary>
public static class Cards
{
    /// <summary>Title row with an optional subtitle (two-line identity block) and right-aligned actions.</summary>
    public static Control Header(string title, string? subtitle, params Control?[] right)
    {
        // The subtitle line is left out entirely when there is no subtitle, so a title-only header
        // has no empty second line.
        var text = Ui.Col(4, Ui.Classes(new TextBlock { Text = title, TextTrimming = TextTrimming.CharacterEllipsis }, Resources.StringTable.b()), subtitle is not null ? Ui.Paragraph(subtitle, "muted") : null);
        text.VerticalAlignment = VerticalAlignment.Center;
        var actions = Ui.Row(8, right);
        actions.VerticalAlignment = VerticalAlignment.Center;
        // The star column gives the title block the leftover width, so a long title trims with an
        // ellipsis instead of pushing the actions out of view.
        var grid = Ui.Cols("*,Auto", text, actions);
        grid.ColumnSpacing = 16;
        return grid;
    }

    /// <summary>Tab chips (Mods: Installed / Explore / Updates). Delegates to the shared <see cref="Ui.Chips"/>.</summary>
    public static Control Tabs(IReadOnlyList<(string Key, string Label, int? Count)> tabs, string selected, Action<string> select)
    {
        return Ui.Chips(tabs, selected, select);
    }

    /// <summary>A mod card: a content block (title / subtitle / top-right control) over a picture area
    /// (<paramref name="icon"/>, centred) with a bottom row holding <paramref name="bottomLeft"/> and the action.</summary>
    public static Border ModCard(string title, string? subtitle, Control icon, Control? topRight, Control? bottomLeft, Control? action, bool on)
    {
        // Without a subtitle the title stands alone, with no column wrapper, so it keeps the same
        // weight and size either way.
        Control head = subtitle is null
            ? new TextBlock { Text = title, TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = FontWeight.SemiBold, FontSize = 13.5 }
            : Ui.Col(1, new TextBlock { Text = title, TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = FontWeight.SemiBold, FontSize = 13.5 },
                Ui.Classes(new TextBlock { Text = subtitle, TextTrimming = TextTrimming.CharacterEllipsis }, "badge", "muted"));
        var content = Ui.Cols("*,Auto", head, topRight);
        content.ColumnSpacing = 8;
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        var bottom = Ui.Cols("*,Auto", bottomLeft, action);
        bottom.ColumnSpacing = 7;
        // The action is stretched to fill its column of the bottom row.
        if (action is not null) action.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The middle row is Star, so the centred picture takes whatever height the header and
        // bottom rows leave over.
        var grid = new Grid
        {
            RowDefinitions = RowDefinitions.Parse("Auto,Star,Auto"),
            Margin = new Avalonia.Thickness(12),
        };
        Grid.SetRow(icon, 1);
        Grid.SetRow(bottom, 2);
        grid.Children.Add(content);
        grid.Children.Add(icon);
        grid.Children.Add(bottom);
        // The minimum height keeps cards with little content from shrinking, and clipping keeps an
        // oversized picture inside the card.
        var card = new Border { Child = grid, MinHeight = 176, ClipToBounds = true };
        var classed = Ui.Classes(card, "mod-card");
        // The "on" class is only added, never removed, so a card that changes state has to be
        // rebuilt.
        if (on) classed.Classes.Add("on");
        return classed;
    }

    /// <summary>A uniform square icon-only button; <paramref name="tip"/> becomes its tooltip.</summary>
    public static Button Box(string icon, string tip, Action? click)
    {
        var button = Ui.Tip(Ui.Classes(new Button { Content = Icons.Styled(icon) }, "iconbtn", "muted"), tip);
        // With a null click the button gets no handler and only shows its tooltip.
        if (click is not null) button.Click += (_, _) => click();
        return button;
    }

    /// <summary>A HUD chip: a value over a muted label.
    /// Reuses the shared <see cref="Ui.Fact"/> block, then clamps the value so a long location/version name can
    /// never widen the row or push its neighbours off.</summary>
    public static Control Hud(string value, string label, string? tip = null)
    {
        var block = Ui.Fact(label, value);
        // This clamp only applies when the block is a StackPanel whose last child is a TextBlock.
        // With any other shape the text is left unclamped, without an error.
        if (block.Child is StackPanel sp && sp.Children.LastOrDefault() is TextBlock text)
        {
            text.MaxWidth = 220;
            text.TextTrimming = TextTrimming.CharacterEllipsis;
        }
        if (tip is not null) Ui.Tip(block, tip);
        return block;
    }
}
