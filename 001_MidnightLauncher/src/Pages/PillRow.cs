/*
 * Shows a list of fact pills in a single line and gives way when space runs short. The constructor
 * adds one pill per item plus a trailing "···" pill that carries the first item's tip.
 * MeasureOverride decides from the desired widths whether that "···" pill replaces the first one
 * (split) and how many leading slots stay shown. ArrangeOverride places exactly those slots and
 * collapses the rest to zero size. items must not be empty.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using MidnightLauncher.Ui;

namespace MidnightLauncher.Pages;

/// <summary>Факты в строку под заголовком карточки; если не влезают — первый заменяется на «···» с его подсказкой,
/// а последние прячутся.</summary>
public sealed class PillRow : Panel
{
    private const double Gap = 6;
    private readonly int fits;
    private bool split;
    private int shown;

    public PillRow(IReadOnlyList<(string? text, string tip)> items, bool onPic)
    {
        foreach (var (text, tip) in items) Children.Add(Ui.Ui.Fact(text, tip, onPic));
        // This extra pill sits at index fits, just after the real facts.
        Children.Add(Ui.Ui.Fact(null, items[0].tip, onPic)); // «···» с подсказкой первого факта
        fits = items.Count;
        shown = fits;
    }

    private double Row(bool sel, int n)
    {
        double width = 0;
        // Sums the widths of the first n slots plus the gaps between them. With sel, slot 0 is
        // measured using the "···" pill instead of the first fact.
        for (int i = 0; i < n; i++) width += (i == 0 & sel ? Children[fits] : Children[i]).DesiredSize.Width;
        return width + Gap * Math.Max(0, n - 1);
    }

    protected override Size MeasureOverride(Size available)
    {
        double height = 0;
        foreach (Control child in Children) { child.Measure(Size.Infinity); height = Math.Max(height, child.DesiredSize.Height); }
        split = false; shown = fits;
        // Only when the full row overflows does slot 0 switch to "···", then pills are dropped
        // from the end while the row is still too wide, keeping at least one.
        if (Row(false, fits) > available.Width) { split = true; while (shown > 1 && Row(true, shown) > available.Width) shown--; }
        // The reported width never exceeds the available width, even when one remaining pill is
        // wider than that.
        return new Size(Math.Min(available.Width, Row(split, shown)), height);
    }

    // показанные — в ряд, по центру высоты; остальные прячутся
    protected override Size ArrangeOverride(Size final)
    {
        double x = 0;
        List<int> sel = new List<int> { split ? fits : 0 };
        for (int i = 1; i < shown; i++) sel.Add(i);
        for (int i = 0; i < Children.Count; i++)
        {
            Control child = Children[i];
            // Hidden pills get zero opacity and an empty rectangle, so they take no space.
            if (!sel.Contains(i)) { child.Opacity = 0; child.Arrange(new Rect(0, 0, 0, 0)); }
        }
        foreach (int i in sel)
        {
            Control child = Children[i];
            child.Opacity = 1;
            child.Arrange(new Rect(x, (final.Height - child.DesiredSize.Height) / 2, child.DesiredSize.Width, child.DesiredSize.Height));
            x += child.DesiredSize.Width + Gap;
        }
        return final;
    }
}
