using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Resources;

namespace MidnightLauncher.Shell;

// The brand mark: a crescent moon — a disc cut by an offset circle — with a
// small accent dot. Drawn in code so the fills follow the theme's resources.
public static class Brand
{
    public static Control Mark(double size, IBrush? background = null)
    {
        double r = size / 2;
        double cut = r * 0.82;
        var disc = new EllipseGeometry(new Rect(0, 0, size, size));
        // The bite circle has radius 0.82r and its centre sits 0.42r right of and 0.34r above the
        // disc's centre, which leaves a crescent on the lower left.
        var bite = new EllipseGeometry(new Rect(r + r * 0.42 - cut, r - r * 0.34 - cut, cut * 2, cut * 2));
        var moon = new Avalonia.Controls.Shapes.Path { Data = new CombinedGeometry(GeometryCombineMode.Exclude, disc, bite) };
        // The fill is bound to a resource so it follows theme changes at runtime.
        moon.Bind(Shape.FillProperty, moon.GetResourceObservable(StringTable.h()));

        var dot = new Ellipse { Width = r * 0.3, Height = r * 0.3 };
        dot.Bind(Shape.FillProperty, dot.GetResourceObservable(StringTable.fX()));
        // The dot has radius 0.15r and its centre sits 0.52r right of and 0.4r above the disc's
        // centre, inside the cut-away part.
        Canvas.SetLeft(dot, r + r * 0.52 - r * 0.15);
        Canvas.SetTop(dot, r - r * 0.4 - r * 0.15);

        return new Canvas
        {
            Width = size,
            Height = size,
            Children = { moon, dot },
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// The mark and a one-line product name, for the window frame.
    /// </summary>
    public static Control Wordmark(string tag, IBrush? background = null, double mark = 22) =>
        Ui.Ui.Row(9, Mark(mark, background), new WordmarkText(tag));
}
