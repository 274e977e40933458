using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MidnightLauncher.Design;

namespace MidnightLauncher.Ui;

/// <summary>Composites shared by the modal dialogs: a cover next to a title, a status line of
/// icon+text chips, a label pill, a heading, two-column fact rows, an inline notice and a footer.</summary>
public static class DialogParts
{
    /// <summary>A cover next to a two-line title stack (+ an optional trailing control). Pass
    /// <c>null</c> as the picture for a text-only header.</summary>
    public static Control Header(Control? picture, string title, string? subtitle, Control? more = null)
    {
        var text = Ui.Col(5,
            Ui.Text(title, "title"),
            subtitle is null ? null : Ui.Paragraph(subtitle, "muted"),
            more);
        text.VerticalAlignment = VerticalAlignment.Center;
        if (picture is null) return text;
        picture.VerticalAlignment = VerticalAlignment.Center;
        var header = Ui.Cols("Auto,*", picture, text);
        header.ColumnSpacing = 16;
        return header;
    }

    /// <summary>A status-line chip: a centred faint icon + its text, the line's own vocabulary.</summary>
    public static Control Stat(string icon, string text)
    {
        var glyph = Icons.Themed(icon, Tokens.TextFaint, 13, 2);
        glyph.VerticalAlignment = VerticalAlignment.Center;
        var label = Ui.Text(text, "small", "strong");
        return Ui.Row(5, glyph, label);
    }

    /// <summary>A label pill, kinds <c>"good"/"warn"/"bad"/"accent"/null</c> (the tag vocabulary).</summary>
    public static Border Pill(string text, string? kind = null)
    {
        // Text that is all one case is lowercased, so "NEW" becomes "new". Mixed-case text such as
        // "iOS" is kept unchanged.
        return Ui.Tag(Ui.Title(text.ToLowerInvariant() == text || text.ToUpperInvariant() == text
            ? text.ToLowerInvariant() : text), kind);
    }

    /// <summary>A section heading for a stack of fact sheets: the caption type with a little air above it.</summary>
    public static Control Section(string title)
        => Ui.Margin(Ui.Text(title, "caption", "muted"), 0, 4, 0, 0);

    /// <summary>Fact rows, two columns each: a key to the left, its value to the right. An empty
    /// key reclaims the column for the value (a note that spans the whole sheet).</summary>
    public static Control Facts(IEnumerable<(string Key, Control Value)> rows)
    {
        var column = new StackPanel { Spacing = 2 };
        foreach ((string key, Control value) in rows)
        {
            var k = Ui.Text(key, "small");
            k.VerticalAlignment = VerticalAlignment.Center;
            value.VerticalAlignment = VerticalAlignment.Center;
            // An empty key drops the key column entirely, so the value spans the full width
            // instead of sitting beside an empty label.
            var line = key.Length == 0
                ? Ui.Cols("*", value)
                : Ui.Cols("Auto,*", k, value);
            line.ColumnSpacing = 10;
            // Keeps rows an even height whether the value is short text or a taller control.
            line.MinHeight = 26;
            column.Children.Add(line);
        }
        return Ui.Classes(new Border { Child = column, Padding = new Thickness(16, 10) },
            "card", "rule");
    }

    /// <summary>A wrapping, semibold value for a fact column.</summary>
    public static TextBlock Value(string text)
    {
        var t = Ui.Text(text);
        t.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        t.TextTrimming = Avalonia.Media.TextTrimming.None;
        t.FontWeight = FontWeight.SemiBold;
        return t;
    }

    /// <summary>An inline notice block (warning by default, bad by kind), for a condition that
    /// blocks the dialog's main action in its own surrounding.</summary>
    public static Control Notice(string text, string kind = "warn")
    {
        // Only "bad" gets the bad colour. Every other kind, including unknown ones, uses the
        // warning colour for the icon and tint, while the label still receives the kind as its
        // class.
        Control glyph = Icons.Themed(Icons.AlertTriangle, kind == "bad" ? Tokens.Bad : Tokens.Warn, 14, 2);
        glyph.VerticalAlignment = VerticalAlignment.Top;
        // The small top offset lines the icon up with the first line of text when the paragraph
        // wraps.
        glyph.Margin = new Thickness(0, 2, 0, 0);
        var label = Ui.Paragraph(text, kind, "strong");
        var row = Ui.Cols("Auto,*", glyph, label);
        row.ColumnSpacing = 9;
        var c = kind == "bad" ? Tokens.Bad : Tokens.Warn;
        return new Border
        {
            Child = row,
            Padding = new Thickness(12, 9),
            CornerRadius = Tokens.Radius(10),
            Background = new SolidColorBrush(Tokens.Mix(Tokens.Surface, c, 0.14)),
            BorderBrush = new SolidColorBrush(Tokens.Mix(Tokens.Surface, c, 0.4)),
            BorderThickness = new Thickness(1)
        };
    }

    /// <summary>A two-column footer: a status caption on the left, the buttons pinned right.</summary>
    public static Control Footer(Control left, params Control[] right)
    {
        var buttons = Ui.Row(8, right);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        // The star column takes the leftover width, and right alignment pushes the buttons to the
        // far edge however wide the left caption is.
        var row = Ui.Cols("Auto,*", left, buttons);
        row.ColumnSpacing = 8;
        return row;
    }
}
