/*
 * Makes a press on any scrollbar's track jump the value to the pointer and keep following it until
 * release. Install registers class handlers for every ScrollBar; no handler runs until it is
 * called. Press records the bar in the shared static field, captures the pointer and seeks. Drag
 * and Release act only on the recorded bar. Finish, reached on release or on capture loss, clears
 * the field and the "dragging" style class.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
namespace MidnightLauncher.Ui;

public static class ScrollBars
{
    /// <summary>
    /// Only one bar can be in a drag at a time across the whole app.
    /// </summary>
    private static ScrollBar? dragging;

    public static void Install()
    {
        // Tunnel routing runs the bar's handler before its descendants see the press, so marking
        // it handled keeps the track's own press handling from running.
        InputElement.PointerPressedEvent.AddClassHandler<ScrollBar>(Press, RoutingStrategies.Tunnel);
        InputElement.PointerMovedEvent.AddClassHandler<ScrollBar>(Drag, RoutingStrategies.Tunnel);
        InputElement.PointerReleasedEvent.AddClassHandler<ScrollBar>(Release, RoutingStrategies.Tunnel);
        // Capture loss ends the drag even when no release reaches the bar.
        InputElement.PointerCaptureLostEvent.AddClassHandler<ScrollBar>((bar, _) => Finish(bar), RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private static Track? TrackOf(ScrollBar bar)
        => bar.GetVisualDescendants().OfType<Track>().FirstOrDefault();

    private static void Press(ScrollBar bar, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(bar).Properties.IsLeftButtonPressed)
        {
            return;
        }
        // Presses on the thumb or anything inside it are left to the thumb's own dragging.
        if (e.Source is Visual source && (source is Thumb || source.FindAncestorOfType<Thumb>() != null))
        {
            return;
        }
        var track = TrackOf(bar);
        if (track == null)
        {
            return;
        }
        dragging = bar;
        bar.Classes.Set("dragging", true);
        // Capture keeps move and release events arriving at this bar after the pointer leaves it.
        e.Pointer.Capture(bar);
        Seek(bar, track, e.GetPosition(track));
        e.Handled = true;
    }

    private static void Drag(ScrollBar bar, PointerEventArgs e)
    {
        if (dragging != bar || TrackOf(bar) is not { } track)
        {
            return;
        }
        Seek(bar, track, e.GetPosition(track));
        e.Handled = true;
    }

    private static void Release(ScrollBar bar, PointerReleasedEventArgs e)
    {
        if (dragging != bar)
        {
            return;
        }
        // Dropping capture may already raise capture loss and finish the drag; Finish checks the
        // field, so calling it again does nothing.
        e.Pointer.Capture(null);
        Finish(bar);
        e.Handled = true;
    }

    private static void Finish(ScrollBar bar)
    {
        if (dragging != bar)
        {
            return;
        }
        dragging = null;
        bar.Classes.Set("dragging", false);
    }

    private static void Seek(ScrollBar bar, Track track, Avalonia.Point point)
    {
        var vertical = bar.Orientation == Avalonia.Layout.Orientation.Vertical;
        var trackLength = vertical ? track.Bounds.Height : track.Bounds.Width;
        var thumbLength = track.Thumb is { } thumb ? (vertical ? thumb.Bounds.Height : thumb.Bounds.Width) : 0;
        // The distance the thumb can travel; zero or less means there is nothing to seek.
        var scrollable = trackLength - thumbLength;
        if (scrollable <= 0 || bar.Maximum <= bar.Minimum)
        {
            return;
        }
        // The thumb centre follows the pointer: track 200, thumb 40, pointer at 100 gives (100 -
        // 20) / 160 = 0.5; pointers before 20 clamp to 0.
        var fraction = Math.Clamp(((vertical ? point.Y : point.X) - thumbLength / 2) / scrollable, 0, 1);
        var value = bar.Minimum + fraction * (bar.Maximum - bar.Minimum);
        // Inside a ScrollViewer template the viewer's offset is set on this bar's axis only,
        // keeping the other axis.
        if (bar.TemplatedParent is ScrollViewer viewer)
        {
            viewer.Offset = vertical
                ? new Avalonia.Vector(viewer.Offset.X, value)
                : new Avalonia.Vector(value, viewer.Offset.Y);
        }
        else
        {
            bar.Value = value;
        }
    }
}
