using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using MidnightLauncher.Design;

namespace MidnightLauncher.Ui;

/// <summary>
/// A place files can be dropped onto, with the drop itself offering what it
/// would do before you let go. `offer` looks at what's being carried and says
/// what (if anything) it takes it to mean: null means it means nothing, so the
/// file is refused rather than guessed.
///
/// It wraps the content rather than being the content, so dropping works
/// wherever you are on the page instead of only on one small patch of it.
/// </summary>
public sealed class DropZone : Panel
{
    /// <summary>What a drop would do, shown over the zone while something hovers it</summary>
    public sealed record Offer(string Title, string Text, bool Takes, string Icon = "download");

    private readonly Func<IReadOnlyList<string>, Offer?> offer;
    private readonly Action<List<string>> dropped;

    private readonly Decorator content;
    private readonly Panel veil;
    private Offer? current;
    private bool hidden;

    public DropZone(Control content, Func<IReadOnlyList<string>, Offer?> offer, Action<List<string>> dropped)
    {
        this.offer = offer;
        this.dropped = dropped;

        this.content = new Decorator { Child = content };
        veil = new Panel { IsVisible = false };
        Children.Add(this.content);
        Children.Add(veil);
        Background = Brushes.Transparent;

        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragEnterEvent, Track, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        AddHandler(DragDrop.DragOverEvent, Track, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        // Leave also fires when the pointer crosses into a child, immediately followed by Enter or
        // Over there. Clearing is deferred to Background priority and cancelled if Track resets
        // the flag first, so the veil doesn't flicker.
        AddHandler(DragDrop.DragLeaveEvent, (_, _) => { hidden = true; Dispatcher.UIThread.Post(() => { if (hidden) { hidden = false; Arm(null); } }, DispatcherPriority.Background); }, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        AddHandler(DragDrop.DropEvent, Drop, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
    }

    /// <summary>Local paths out of a drag. Anything without one is ignored.</summary>
    private static List<string> PathsOf(DragEventArgs e) =>
        e.DataTransfer?.TryGetFiles()?.Select(f => f.TryGetLocalPath()).Where(p => p is not null).Select(p => p!).ToList() ?? [];

    /// <summary>
    /// An empty drag is refused outright; offer is never called with no paths.
    /// </summary>
    private Offer? OfferOf(List<string> paths) => paths.Count == 0 ? null : offer(paths);

    private void Track(object? sender, DragEventArgs e)
    {
        hidden = false;
        var o = OfferOf(PathsOf(e));
        // Copy only when the offer takes the files; a refusal still shows its veil but with no
        // drop effect.
        e.DragEffects = o?.Takes == true ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
        Arm(o);
    }

    private void Drop(object? sender, DragEventArgs e)
    {
        // Paths are read again at drop time rather than trusting the last hover, so the decision
        // matches what was actually dropped.
        var paths = PathsOf(e);
        var o = OfferOf(paths);
        // The veil is cleared before the callback runs, so content is visible again whatever
        // dropped does.
        Arm(null);
        e.Handled = true;
        if (o is null || !o.Takes) { e.DragEffects = DragDropEffects.None; return; }
        e.DragEffects = DragDropEffects.Copy;
        dropped(paths);
    }

    /// <summary>
    /// The offer appears while something is over the zone, hiding the content
    /// underneath, and goes again when it leaves.
    /// </summary>
    private void Arm(Offer? o)
    {
        // Track fires on every move; equal records skip rebuilding the veil. Records compare by
        // value, so an equal new offer counts as unchanged.
        if (o == current) return;
        // The fade runs only when going from hidden to shown, not when switching between offers.
        var first = current is null;
        current = o;

        veil.Children.Clear();
        veil.IsVisible = o is not null;
        // Content is hidden rather than removed so layout and its state stay as they were.
        content.Opacity = o is null ? 1 : 0;
        if (o is null) return;

        var line = (Application.Current?.Resources["DropAccent"] as Color?) ?? Color.Parse("#7C83FF");
        var color = o.Takes ? line : Tokens.Bad;
        var r = Tokens.Round(11);

        veil.Children.Add(new Border { Background = new SolidColorBrush(Tokens.Mix(Tokens.Panel, color, .08), 1), CornerRadius = new CornerRadius(r) });
        veil.Children.Add(new Avalonia.Controls.Shapes.Rectangle { Stroke = new SolidColorBrush(color, 1), StrokeThickness = 1.5, StrokeDashArray = [4, 3], RadiusX = r, RadiusY = r });
        veil.Children.Add(Ui.State(o.Icon, o.Title, o.Text, null, !o.Takes));
        if (first) Ui.FadeIn(veil, 0, 120);
    }
}
