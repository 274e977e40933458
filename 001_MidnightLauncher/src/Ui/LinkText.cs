/*
 * A TextBlock with clickable ranges: pointer positions are hit-tested against the text layout, and
 * a matching entry in Links sets the hand cursor on move or passes its URL to Files.Open on
 * left-button release.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System;
using System.Collections.Generic;

namespace MidnightLauncher.Ui;

public sealed class LinkText : TextBlock
{
    public List<(int Start, int Length, string Url)> Links { get; } = new();

    /// <summary>
    /// Reuses TextBlock styling for this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TextBlock);

    string? HitUrl(Avalonia.Point point)
    {
        if (Links.Count == 0)
            return null;

        // The layout's coordinates exclude padding, so with padding 4 a pointer at (5,5) is tested
        // as (1,1).
        var local = point - new Avalonia.Point(Padding.Left, Padding.Top);
        var hit = TextLayout.HitTestPoint(local);

        if (!hit.IsInside)
            return null;

        var index = hit.TextPosition;

        // Ranges are end-exclusive (Start 3, Length 4 covers 3–6), and overlapping ranges resolve
        // to the earliest entry.
        foreach (var (start, length, url) in Links)
            if (index >= start && index < start + length)
                return url;

        return null;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        if (Links.Count == 0)
            return;

        Cursor = HitUrl(e.GetPosition(this)) is null ? Cursor.Default : new Cursor(StandardCursorType.Hand);
    }

    protected override void OnPointerReleased(Avalonia.Input.PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        if (e.InitialPressMouseButton == MouseButton.Left)
        {
            var url = HitUrl(e.GetPosition(this));

            if (url is not null)
            {
                Files.Open(url);
                // Only clicks on a link are marked handled.
                e.Handled = true;
            }
        }
    }
}
