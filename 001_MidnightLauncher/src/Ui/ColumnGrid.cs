using Avalonia;
using Avalonia.Controls;

namespace MidnightLauncher.Ui;

/// <summary>A content grid with equal-width columns. Rows share a height (the tallest card per row) and columns
/// a width. The column count is a hard maximum, and the width floor decides how many columns fit — so the page
/// stays inside its tray with no horizontal scroll.</summary>
public sealed class ColumnGrid : Panel
{
    /// <summary>The floor a column is allowed to shrink to before the row drops a column.</summary>
    public double MinItemWidth { get; set; } = 240;

    public double Spacing { get; set; } = 20;

    /// <summary>The hard column cap (the panel's column count on a wide window).</summary>
    public int MaxColumns { get; set; } = 6;

    /// <summary>
    /// An unbounded width falls back to 3 columns. Otherwise, for example, 1000 wide gives
    /// (1000+20)/(240+20) = 3.9, so 3 columns, clamped to 1..MaxColumns.
    /// </summary>
    private int Columns(double width) =>
        double.IsInfinity(width) ? 3 : Math.Clamp((int)((width + Spacing) / (MinItemWidth + Spacing)), 1, MaxColumns);

    /// <summary>
    /// For example, 1000 wide in 3 columns gives (1000 - 2*20)/3 = 320 per cell.
    /// </summary>
    private double CellWidth(double width, int columns) => (width - Spacing * (columns - 1)) / columns;

    protected override Size MeasureOverride(Size available)
    {
        var columns = Columns(available.Width);
        // When the width is unbounded, each cell is measured at the floor width.
        var cell = double.IsInfinity(available.Width) ? MinItemWidth : CellWidth(available.Width, columns);
        double height = 0, rowHeight = 0;
        int index = 0;
        foreach (var child in Children)
        {
            child.Measure(new Size(cell, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            // Every completed row adds its tallest child plus one spacing gap.
            if (++index % columns == 0) { height += rowHeight + Spacing; rowHeight = 0; }
        }
        // A partial last row adds its height. If the last row was full, the extra trailing gap is
        // taken back off, and an empty panel stays at 0.
        height += rowHeight > 0 ? rowHeight : Children.Count > 0 ? -Spacing : 0;
        return new Size(double.IsInfinity(available.Width) ? cell * columns + Spacing * (columns - 1) : available.Width, Math.Max(0, height));
    }

    protected override Size ArrangeOverride(Size final)
    {
        var columns = Columns(final.Width);
        var cell = CellWidth(final.Width, columns);
        double y = 0;
        for (int start = 0; start < Children.Count; start += columns)
        {
            var row = Children.Skip(start).Take(columns).ToList();
            // Each row is as tall as its tallest child's DesiredSize from the last measure, so
            // every card in a row shares that height.
            var rowHeight = row.Max(c => c.DesiredSize.Height);
            for (int i = 0; i < row.Count; i++)
                row[i].Arrange(new Rect(i * (cell + Spacing), y, cell, rowHeight));
            y += rowHeight + Spacing;
        }
        return final;
    }
}
