using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Resources;
using static MidnightLauncher.Ui.Ui;
using MidnightLauncher.Ui;
using MidnightLauncher.Design;

namespace MidnightLauncher.Pages;

/// <summary>One card: a picture with its name and details laid over it.</summary>
public sealed class PictureCard : RimBorder {
    private StackPanel Text { get; }
    private TextBlock Name { get; }
    private TextBlock Meta { get; }
    private (string Segment, string? Brush)[] Parts = [];
    private int Shown = -1;

    /// <summary>The control on the right.</summary>
    private ContentControl Actions { get; }

    private bool Chosen;
    private bool Held;
    private IDisposable? Edge;

    private readonly string PictureId;
    /// <summary>The picture behind the text.</summary>
    public InstanceBackdrop Picture { get; }

    /// <summary>Raised once each time the card is picked.</summary>
    public event Action? Picked;
    /// <summary>Raised once each time the card is double-clicked.</summary>
    public event Action? Opened;
    /// <summary>Raised when the card is asked for its menu.</summary>
    public event Action<Control>? MenuAsked;

    /// <summary>How much of the card the outline is drawn inside of.</summary>
    public const double Rim = 1;
    /// <summary>The size the card's picture is rendered at.</summary>
    public static Size PictureShape => new(298, InstanceGrid.CardHeight(300) - Rim * 2);

    public PictureCard(string pictureId, string? menuName) {
        PictureId = pictureId;

        var outer = Tokens.Round(14);
        // Inner corners are shrunk by the rim so the picture and cover sit flush inside the
        // outline; clamped at zero for small radii.
        var inner = new CornerRadius(Math.Max(0, outer - Rim));
        CornerRadius = new(outer);
        BorderThickness = new(Rim);
        BoxShadow = Tokens.ShadowCard;
        Cursor = new(StandardCursorType.Hand);
        Bind(BackgroundProperty, this.GetResourceObservable(StringTable.Fz()));
        Transitions = [new BrushTransition { Property = BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(120) }];

        Picture = new InstanceBackdrop { Placement = BackdropPlacement.Card, CornerRadius = inner, Still = true };
        Picture.InstanceId = pictureId;
        // The cover repeats the accent outline just inside the card's own border, drawn over the
        // picture and ignoring hits so clicks reach the card.
        Cover = new RimBorder { BorderThickness = new(Rim), CornerRadius = inner, IsHitTestVisible = false, IsVisible = false };
        Cover.Bind(BorderBrushProperty, Cover.GetResourceObservable(StringTable.BY()));

        Name = new TextBlock {
            FontSize = 14.5,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Name.Bind(TextBlock.ForegroundProperty, Name.GetResourceObservable(StringTable.EJ()));

        Meta = new TextBlock {
            FontSize = 12,
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new(0, 6, 0, 0),
        };
        Meta.Bind(TextBlock.ForegroundProperty, Meta.GetResourceObservable(StringTable.fw()));

        Text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Text.Children.Add(Name);
        Text.Children.Add(Meta);
        // Width changes refit the details, dropping or restoring trailing parts.
        Text.SizeChanged += Fit;

        Actions = new ContentControl { VerticalAlignment = VerticalAlignment.Center };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(StringTable.Br()), ColumnSpacing = 12, VerticalAlignment = VerticalAlignment.Bottom, Margin = new(14) };
        Grid.SetColumn(Actions, 1);
        grid.Children.Add(Text);
        grid.Children.Add(Actions);

        var stack = new Panel();
        stack.Children.Add(Picture);
        stack.Children.Add(Cover);
        stack.Children.Add(grid);

        if (menuName is not null) {
            Menued = IconBtn(StringTable.Eq(), menuName, null, [StringTable.gN(), StringTable.F()]);
            Menued.Width = Menued.Height = 28;
            Menued.HorizontalAlignment = HorizontalAlignment.Right;
            Menued.VerticalAlignment = VerticalAlignment.Top;
            Menued.Margin = new(0, 10, 10, 0);
            Menued.Transitions = [new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(120) }];
            Menued.Click += (_, _) => MenuAsked?.Invoke(Menued);
            stack.Children.Add(Menued);
        }
        Child = stack;

        PointerEntered += Hover;
        PointerExited += Unhover;
        PointerPressed += OnPress;
        PointerReleased += OnClick;
        ContextRequested += OnMenu;
        UpdateEdge();
    }

    /// <summary>Whether the card is the picked one; outlined in the accent while it is.</summary>
    public bool Selected {
        get => Chosen;
        set {
            if (Chosen == value) return;
            Chosen = value;
            UpdateEdge();
        }
    }

    /// <summary>The title above the info.</summary>
    public void SetName(string name) => Name.Text = name;

    /// <summary>The words under them, in the order they should fall if there isn't room for all of them. Never shortened and never made smaller either—one of the words goes instead.</summary>
    public void SetMeta(params (string Segment, string? Brush)[] parts) {
        Parts = parts;
        // Reset to -1 so the next fit always rebuilds the inlines, even if the part count is
        // unchanged.
        Shown = -1;
        Fit();
    }

    private void Fit(object? s, SizeChangedEventArgs e) => Fit();

    private void Fit() {
        var n = Parts.Length;
        var room = Text.Bounds.Width;
        // Parts are dropped from the end until the rest fit, but at least one always stays,
        // however narrow. Before the first layout the width is zero and all parts are shown.
        if (room > 0) while (n > 1 && Width(n) > room) n--;
        // Skips rebuilding the inlines when the count is unchanged; rebuilding can resize the text
        // and refire SizeChanged.
        if (n == Shown) return;
        Shown = n;
        Meta.Inlines = Words(n);
    }

    private double Width(int n) {
        // Measured on a detached block with the same font settings, so trying a width never
        // changes the shown text.
        var m = new TextBlock { FontSize = Meta.FontSize, FontWeight = Meta.FontWeight, FontFamily = Meta.FontFamily, Inlines = Words(n) };
        m.Measure(Avalonia.Size.Infinity);
        return m.DesiredSize.Width;
    }

    private InlineCollection Words(int n) {
        var words = new InlineCollection();
        for (var i = 0; i < n && i < Parts.Length; i++) {
            // Separators go only between parts, so n parts give n-1 separators.
            if (i > 0) words.Add(new Run(StringTable.CT()) { Foreground = InstanceParts.Separator });
            var run = new Run(Parts[i].Segment);
            if (Parts[i].Brush is { } brush) run.Foreground = InstanceParts.Res(brush);
            words.Add(run);
        }
        return words;
    }

    /// <summary>What sits right of the text.</summary>
    public void SetAction(Control action) => Actions.Content = action;

    private void UpdateEdge() {
        Cover.IsVisible = Chosen;
        // The previous border brush binding is disposed before a new one is made, so only one
        // resource binding drives the brush.
        Edge?.Dispose();
        // Selection wins over hover: a selected card keeps the accent outline even under the
        // pointer.
        Edge = Bind(BorderBrushProperty, this.GetResourceObservable(Chosen ? StringTable.BY() : Held ? StringTable.Ts() : StringTable.EM()));
        if (Menued is { } b) b.Opacity = Held ? 1 : 0;
        Tick(Held);
    }

    /// <summary>Animates the shot only while the card is under the pointer.</summary>
    private void Tick(bool on) {
        if (Picture.Picture is not { Animated: true } shot || App.ReduceMotion) return;
        // The key is suffixed so the animated shot is not taken from the cache entry of the still
        // one.
        if (on && Picture.Still) { Picture.Still = false; Picture.Show(shot with { Key = shot.Key + StringTable.Kw() }); }
        else if (!on && !Picture.Still) { Picture.Still = true; Picture.Show(InstanceBackgrounds.Resolve(PictureId)); }
    }

    private void Hover(object? s, PointerEventArgs e) { Held = true; UpdateEdge(); }
    private void Unhover(object? s, PointerEventArgs e) { Held = false; UpdateEdge(); }

    /// <summary>Faded in while the card is under the pointer.</summary>
    private Button? Menued;

    /// <summary>The accent outline shown while the card is selected.</summary>
    private RimBorder Cover { get; }

    /// <summary>A double click is one selection and one action, not a selection, an action, and another action.</summary>
    private bool DoubleMown;

    private void OnClick(object? s, PointerReleasedEventArgs e) {
        // The release that ends a double click is swallowed so it does not also pick the card
        // after it was opened.
        if (DoubleMown) { DoubleMown = false; return; }
        // Only left clicks pick, and clicks on a button inside the card belong to that button.
        if (e.InitialPressMouseButton is not MouseButton.Left || (e.Source is Visual source && InstancesPage.IsAncestorOfType<Button>(source, this))) return;
        var p = e.GetPosition(this);
        // A release outside the card's bounds after pressing inside it is not a pick.
        if (p.X < 0 || p.Y < 0 || p.X > Bounds.Width || p.Y > Bounds.Height) return;
        Picked?.Invoke();
    }

    private void OnPress(object? s, PointerPressedEventArgs e) {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && e.ClickCount >= 2) {
            DoubleMown = true;
            // Handled so the second press of a double click goes no further.
            e.Handled = true;
            Opened?.Invoke();
        }
    }

    private void OnMenu(object? s, ContextRequestedEventArgs e) {
        e.Handled = true;
        // The menu anchors to the menu button when there is one, otherwise to the card.
        MenuAsked?.Invoke((Control?)Menued ?? this);
    }
}
