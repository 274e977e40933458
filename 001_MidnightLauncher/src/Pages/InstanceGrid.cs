/*
 * Lays its children out as a grid of equal cards, each half as tall as it is wide. Geometry turns
 * a width into a column count and a card size. MeasureOverride and ArrangeOverride both call it,
 * so the measured and arranged layouts agree.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace MidnightLauncher.Pages;

/// <summary>Равномерная сетка карточек — сама считает колонки; высота карточки — половина её ширины.</summary>
public sealed class InstanceGrid : Panel
{
    public const double Gap = 16;
    public const double MinCard = 240;
    public const double Ideal = 300;
    public bool Beside { get; init; }

    public static double CardHeight(double width) => Math.Round(width * 0.5);

    /// <summary>Для Beside — три колонки, если каждая не уже MinCard, иначе две.</summary>
    private (int columns, double cardW, double cardH) Geometry(double width)
    {
        if (Beside)
        {
            // With Beside, three columns need (width − 32) / 3 ≥ 240, which means a width of at
            // least 752. Any narrower width gets two columns, with card width floored at zero.
            int columns = (width - 2 * Gap) / 3 >= MinCard ? 3 : 2;
            double cardWidth = Math.Max(0, (width - Gap * (columns - 1)) / columns);
            return (columns, cardWidth, CardHeight(cardWidth));
        }
        // Starts from the column count that gives cards closest to Ideal, then drops columns while
        // a card would be narrower than MinCard, never going below two. For example, width 1000
        // gives round(1016 / 316) = 3 columns of 322.67 × 161.
        int cols = Math.Max(2, (int)Math.Round((width + Gap) / (Ideal + Gap)));
        while (cols > 2 && (width - Gap * (cols - 1)) / cols < MinCard) cols--;
        double w = Math.Max(0, (width - Gap * (cols - 1)) / cols);
        return (cols, w, CardHeight(w));
    }

    protected override Size MeasureOverride(Size available)
    {
        // An unbounded width falls back to 752, the width of three minimum cards plus their two
        // gaps.
        double width = double.IsInfinity(available.Width) ? 3 * MinCard + 2 * Gap : available.Width;
        var (columns, cardWidth, cardHeight) = Geometry(width);
        foreach (Control child in Children) child.Measure(new Size(cardWidth, cardHeight));
        // Ceiling division, so 7 children in 3 columns take 3 rows.
        int rows = (Children.Count + columns - 1) / columns;
        return new Size(width, rows == 0 ? 0 : rows * cardHeight + (rows - 1) * Gap);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var (columns, cardWidth, cardHeight) = Geometry(final.Width);
        for (int i = 0; i < Children.Count; i++)
            Children[i].Arrange(new Rect(i % columns * (cardWidth + Gap), i / columns * (cardHeight + Gap), cardWidth, cardHeight));
        return final;
    }
}
