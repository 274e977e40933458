using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MidnightLauncher.Design;

namespace MidnightLauncher.Ui;

/// <summary>
/// Mouse-wheel scrolling that glides to its target instead of jumping. Each notch adds to the
/// target of a glide still running. Under reduced motion the wheel scrolls as the theme does.
/// </summary>
public static class SmoothScroll
{
    private const double Notch = 90;

    private sealed class Glide { public double From, To; public DateTime Start; public bool Running; }

    private static readonly ConditionalWeakTable<ScrollViewer, Glide> Glides = new();

    public static void Install() =>
        InputElement.PointerWheelChangedEvent.AddClassHandler<ScrollViewer>(Wheel, RoutingStrategies.Tunnel);

    private static void Wheel(ScrollViewer viewer, PointerWheelEventArgs e)
    {
        if (App.ReduceMotion || e.Delta.Y == 0 || e.Handled) return;
        // The innermost viewer under the pointer that can still move this way takes the wheel; the
        // tunnel reaches outer viewers first, so they stand aside for it.
        var down = e.Delta.Y < 0;
        for (var v = (e.Source as Visual)?.FindAncestorOfType<ScrollViewer>(true); v != null; v = v.FindAncestorOfType<ScrollViewer>())
        {
            var room = down ? v.Extent.Height - v.Viewport.Height - v.Offset.Y : v.Offset.Y;
            if (room < 0.5) continue;
            if (v != viewer) return;
            break;
        }
        var max = Math.Max(0, viewer.Extent.Height - viewer.Viewport.Height);
        if (max <= 0) return;
        e.Handled = true;
        var glide = Glides.GetValue(viewer, _ => new Glide());
                glide.From = viewer.Offset.Y;
        glide.To = Math.Clamp((glide.Running ? glide.To : viewer.Offset.Y) - e.Delta.Y * Notch, 0, max);
        glide.Start = DateTime.UtcNow;
        if (glide.Running) return;
        glide.Running = true;
        DispatcherTimer.Run(() =>
        {
            var t = (DateTime.UtcNow - glide.Start).TotalMilliseconds / Tokens.BaseMs;
            viewer.Offset = viewer.Offset.WithY(glide.From + (glide.To - glide.From) * Tokens.EaseOut(t));
            return glide.Running = t < 1;
        }, TimeSpan.FromMilliseconds(12));
    }
}
