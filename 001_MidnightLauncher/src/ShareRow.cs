using Avalonia;
using Avalonia.Controls;
using System;
using System.Linq;

namespace MidnightLauncher;

/// <summary>
/// Siblings that take exactly the width they need while they fit, and only shrink when they don't. On overflow
/// the available width is handed out smallest child first, each getting at most an equal share of what is left;
/// nothing grows beyond its natural width.
/// </summary>
public sealed class ShareRow : Panel
{
    private double[] _shares = Array.Empty<double>();

    /// <summary>
    /// The gap between consecutive children.
    /// </summary>
    public double Spacing { get; set; }

    /// <summary>
    /// Measures every child unconstrained, then, if the row overflows, shares out the width and re-measures each
    /// shrunk child at its share.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var children = Children.ToList();
        var natural = new double[children.Count];
        for (var i = 0; i < children.Count; i++)
        {
            children[i].Measure(Size.Infinity);
            natural[i] = children[i].DesiredSize.Width;
        }
        // Spacing comes out first; the share only divides what the children themselves can use.
        var usable = availableSize.Width - Spacing * Math.Max(0, children.Count - 1);
        _shares = (double[])natural.Clone();
        if (!double.IsInfinity(availableSize.Width) && natural.Sum() > usable)
        {
            // Natural width ascending, so a small child is settled before any share is spent on a bigger one.
            var left = usable;
            var n = children.Count;
            foreach (var i in Enumerable.Range(0, children.Count).OrderBy(i => natural[i]))
            {
                // Each child gets at most an even split of what remains. Usable 300 over naturals
                // 50, 200, 200 gives 50 (under 100), then 125 and 125.
                var share = Math.Max(0, left / n);
                _shares[i] = Math.Min(natural[i], share);
                // What a small child does not use goes back to the larger children that come after
                // it.
                left -= _shares[i];
                n--;
            }
            // A shrunk child is re-measured at its granted width, on the full height.
            for (var i = 0; i < children.Count; i++)
                if (_shares[i] < natural[i])
                    children[i].Measure(new Size(_shares[i], availableSize.Height));
        }
        var height = children.Count == 0 ? 0 : children.Max(c => c.DesiredSize.Height);
        // The reported width is the sum of shares, so an overflowing row asks for exactly the
        // width it was given.
        return new Size(_shares.Sum() + Spacing * Math.Max(0, children.Count - 1), height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0;
        // Arrange uses the shares from the last measure; the length check guards against children
        // added since then.
        for (var i = 0; i < Children.Count && i < _shares.Length; i++)
        {
            Children[i].Arrange(new Rect(x, 0, _shares[i], finalSize.Height));
            x += _shares[i] + Spacing;
        }
        return finalSize;
    }
}
