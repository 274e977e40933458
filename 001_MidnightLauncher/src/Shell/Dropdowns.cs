using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace MidnightLauncher.Shell;

/// <summary>Sizes each combo box's dropdown when it opens so it shows at most
/// <see cref="MaxRows"/> whole rows within the window's room below the box.</summary>
public static class Dropdowns
{
    public const int MaxRows = 5;
    private const double PopupPadding = 12;
    private const double WindowMargin = 10;
    private static bool _ready;

    public static void Start()
    {
        // Guards against registering the class handler twice, which would run it twice per open.
        if (_ready) return;
        _ready = true;
        ComboBox.IsDropDownOpenProperty.Changed.AddClassHandler<ComboBox>((box, args) =>
        {
            if (args.NewValue is true) box.MaxDropDownHeight = HeightFor(box);
        });
    }

    /// <summary>Tallest popup height that shows whole rows and stays inside
    /// the window: between 2 and MaxRows rows of the measured row height
    /// (falling back to 40 in a compact window, else 32).</summary>
    public static double HeightFor(ComboBox box)
    {
        var window = TopLevel.GetTopLevel(box);
        var row = RowHeight(box);
        // The 6 px offset measures from just below the box, where the popup starts.
        var below = window is not null ? box.TranslatePoint(new Avalonia.Point(0,
            box.Bounds.Height + 6), window) : null;
        var room = below is { } point
            ? window!.Bounds.Height - point.Y - WindowMargin : double.PositiveInfinity;
        return Rows(room, row) * row + PopupPadding;
    }

    public static int Rows(double room, double row)
    {
        // With no window or unmeasurable room the full five rows are used.
        if (double.IsInfinity(room) || double.IsNaN(room)) return MaxRows;
        // Example: 150 px room, 32 px rows gives floor((150 - 12) / 32) = 4 rows; at least 2 rows
        // are kept even if they overflow.
        return Math.Clamp((int)Math.Floor((room - PopupPadding) / row), 2, MaxRows);
    }

    private static double RowHeight(ComboBox box)
    {
        var container = box.ContainerFromIndex(0);
        // Before the first open no container exists, so a fixed height stands in for the row.
        if (container is not null && container.Bounds.Height > 0) return container.Bounds.Height;
        return TopLevel.GetTopLevel(box) is Window window
            && window.Classes.Contains(Theme.Compact) ? 40 : 32;
    }
}
