using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using MidnightLauncher.Design;
using Localization = Resources.StringTable;

namespace MidnightLauncher.Ui;

/// <summary>Inline accent/color picker: preset swatches + HSV plane, hue strip, RGB sliders and a
/// checked #hex field. Lives in a popover overlay; reports each change live.</summary>
public static class ColorPicker
{
    /// <summary>Open an overlay bound to <paramref name="initial"/> (any color string Avalonia parses);
    /// calls <paramref name="changed"/> with "#RRGGBB" as the user picks. When the overlay closes with any
    /// result other than the cancel result, <paramref name="cancelled"/> runs, or, if none was given,
    /// <paramref name="changed"/> gets the initial color back.</summary>
    public static async void Show(string initial, Action<string> changed, string? name = null, string? reset = null, Action? cancelled = null, Visual? from = null)
    {
        // Parse, falling back to the default accent; alpha is dropped.
        var parsed = Color.TryParse(initial, out var c) ? c : Color.Parse(Theme.DefaultAccent);
        // Alpha is stripped so the original, the hex text and every reported value are all opaque
        // #RRGGBB.
        var original = Color.FromRgb(parsed.R, parsed.G, parsed.B);
        var currentColor = original;
        var suppressUpdates = false;

        // HSV plane + hue strip — the real picker surface. The RGB sliders and hex field stay mirrored beside them.
        var wheel = new SaturationValuePicker { Width = 224, Height = 168 };
        var hueBar = new HuePicker { Width = 224, Height = 14 };
        var hexBox = new TextBox { Width = 124, MaxLength = 7 };
        var originalSwatch = Swatch(original);
        var previewSwatch = Swatch(original);

        var channelSliders = Enumerable.Range(0, 3).Select(_ => new Slider { Maximum = 255, TickFrequency = 1, IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center }).ToArray();

        var swatchPanel = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };

        // suppressUpdates guards the slider/hex handlers so refreshing them from here doesn't feed back into SetColor.
        void SetColor(Color col, bool syncHsv = true)
        {
            // This is a reentrancy guard. Writing the sliders and hex box below raises their
            // change handlers, and those must not call back into SetColor while this call is
            // running.
            if (suppressUpdates) return; suppressUpdates = true;
            currentColor = col;
            hexBox.Text = ToHexString(currentColor);
            previewSwatch.Background = new SolidColorBrush(currentColor);
            channelSliders[0].Value = currentColor.R; channelSliders[1].Value = currentColor.G; channelSliders[2].Value = currentColor.B;
            if (syncHsv)
            {
                var h = currentColor.ToHsv();
                // keep the hue across grayscale picks
                if (h.S > 0.001 && h.V > 0.001) wheel.Hue = hueBar.HueDegrees = h.H;
                wheel.Saturation = h.S; wheel.Value = h.V;
            }
            wheel.MarkerColor = currentColor; wheel.InvalidateVisual(); hueBar.InvalidateVisual();
            foreach (var b in swatchPanel.Children.OfType<Button>())
            {
                if (b.Content is not Border border || border.Tag is not Color tag) continue;
                // A preset gets a white ring only when it matches the current colour exactly in
                // all RGB bytes.
                border.BorderBrush = tag == currentColor ? Brushes.White : Brushes.Transparent;
            }
            suppressUpdates = false;
            // This runs after the guard is released, so every accepted change reaches the caller
            // exactly once per SetColor call.
            changed(ToHexString(currentColor));
        }
        foreach (var slider in channelSliders)
            slider.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty && !suppressUpdates) SetColor(Color.FromRgb((byte)channelSliders[0].Value, (byte)channelSliders[1].Value, (byte)channelSliders[2].Value)); };
        // Passing syncHsv false keeps the plane's saturation and value exactly as dragged.
        // Recomputing them from the byte-rounded RGB would make the marker jitter.
        hueBar.Changed += () => { wheel.Hue = hueBar.HueDegrees; SetColor(wheel.Selected, false); };
        // The same rule applies here. The plane is the source of truth while dragging, so HSV is
        // not rebuilt from RGB.
        wheel.Changed += () => SetColor(wheel.Selected, false);
        hexBox.TextChanged += (_, _) =>
        {
            if (suppressUpdates) return;
            // Input is accepted with or without a leading '#'.
            var t = (hexBox.Text ?? "").Trim(); if (!t.StartsWith('#')) t = "#" + t;
            // Only full six-digit input commits. Partial or three-digit text while typing leaves
            // the colour unchanged.
            if (t.Length == 7 && Color.TryParse(t, out var col)) SetColor(col);
        };
        // On blur the field is rewritten in canonical form. That raises TextChanged, which parses
        // back to the same colour and reports it again.
        hexBox.LostFocus += (_, _) => hexBox.Text = ToHexString(currentColor);
        hexBox.GotFocus += (_, _) => hexBox.SelectAll();

        foreach (var (tip, hex) in Tokens.AccentPresets)
        {
            var col = Color.Parse(hex);
            var sw = new Border { Width = 24, Height = 24, CornerRadius = Tokens.Radius(6), Background = new SolidColorBrush(col), BorderThickness = new Thickness(2), Tag = col };
            var swatchButton = Ui.Tip(Ui.Classes(new Button { Content = sw, Padding = new Thickness(0), Width = 26, Height = 26, MinHeight = 0 }, "btn"), tip);
            swatchButton.Click += (_, _) => SetColor(col, true);
            swatchPanel.Children.Add(swatchButton);
        }

        // Right column, top → bottom: RGB channels, the #hex field, then original vs. current swatch.
        var hashLabel = Ui.Text("#", "fw-600");
        hashLabel.VerticalAlignment = VerticalAlignment.Center;
        var compareRow = Ui.Row(10,
            Ui.Col(4, Ui.Text(Localization.Original, "fs-sm", "muted"), originalSwatch),
            Ui.Col(4, Ui.Text("Ополучено", "fs-sm", "muted"), previewSwatch));
        var rightCol = Ui.Col(6,
            CreateSliderRow("R", channelSliders[0]),
            CreateSliderRow("G", channelSliders[1]),
            CreateSliderRow("B", channelSliders[2]),
            Ui.Row(6, hashLabel, hexBox),
            compareRow);
        rightCol.Margin = new Thickness(0, -4, 0, 0);

        var planeCol = Ui.Col(10, wheel, hueBar);
        var grid = Ui.Cols("Auto,*", planeCol, rightCol);
        grid.ColumnSpacing = 24;

        // Factory reset — back to the passed default, or the built-in accent when none was given.
        Action<string>? onResult = null;
        // Reset syncs HSV too, so the plane and strip jump to the reset colour.
        var resetBtn = Ui.Btn(Localization.Reset(), null, () => SetColor(Color.Parse(reset ?? Theme.DefaultAccent), true), "muted", "btn");
        // Both buttons close the overlay through the handler ShowCore supplies. The result string
        // decides what happens after the await.
        var currentBtn = Ui.Btn(Localization.Current, null, () => onResult?.Invoke(Localization.Save()), "muted", "btn");
        var cancelBtn = Ui.Btn(Localization.Cancel(), null, () => onResult?.Invoke(Localization.Cancel()), "muted", "btn-primary primary-sm");
        var bottom = Ui.Cols("*,Auto",
            resetBtn,
            Ui.Row(6, currentBtn, cancelBtn));
        resetBtn.HorizontalAlignment = HorizontalAlignment.Left; // factory reset anchors left, apart from the other two buttons

        var root = Ui.Col(14, grid, swatchPanel, bottom);
        root.Tag = 520d; // card width
        // This primes every control from the starting colour. It also reports the initial colour
        // to the caller once, before the overlay opens.
        SetColor(currentColor, true);
        var result = await Overlay.Of(from).ShowCore(Localization.EditColor, name, root, handler => onResult = handler, Array.Empty<(string, string, string)>());
        // Any result except the cancel string, including the one from the current button, runs the
        // cancelled callback. If no callback was given, it restores the original colour.
        if (result != Localization.Cancel())
        {
            if (cancelled is not null) cancelled(); else changed(ToHexString(original));
        }
    }

    private static Border Swatch(Color color) => new()
    {
        Width = 48, Height = 24, CornerRadius = Tokens.Radius(6),
        Background = new SolidColorBrush(color),
        [!Border.BorderBrushProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(Tokens.InputBorder),
        BorderThickness = new Thickness(1)
    };

    /// <summary>Round marker shared by the plane thumb and the hue thumb, filled with the color it points at;
    /// a white ring plus a muted outer ring keep it visible over any color.</summary>
    private static void Dot(DrawingContext ctx, Point center, double r, Color fill)
    {
        ctx.DrawEllipse(new SolidColorBrush(fill), new Pen(Brushes.White, 2.5), center, r, r);
        ctx.DrawEllipse(null, new Pen(new SolidColorBrush(Color.Parse(Tokens.TextMuted)), 1.2), center, r + 2, r + 2);
    }

    internal static string ToHexString(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    internal static Control CreateSliderRow(string label, Slider slider)
    {
        var text = Ui.Text(label);
        text.FontWeight = FontWeight.SemiBold;
        text.VerticalAlignment = VerticalAlignment.Center;
        text.Width = 14;
        var row = Ui.Cols("Auto,*", text, slider);
        row.ColumnSpacing = 8;
        row.Height = 30;
        return row;
    }

    /// <summary>Saturation/value plane for the current hue: saturation grows left → right, value falls top → bottom.</summary>
    private sealed class SaturationValuePicker : Control
    {
        public double Hue, Saturation, Value;
        public Color MarkerColor = Colors.White;
        public event Action? Changed;

        /// <summary>
        /// Alpha is fixed at 1, so the selected colour is always opaque.
        /// </summary>
        public Color Selected => new HsvColor(1, Hue, Saturation, Value).ToRgb();

        // The marker center stays Inset px away from every edge, so the pointer math uses the same inset.
        private const double Inset = 9.7;

        public override void Render(DrawingContext ctx)
        {
            var rect = new Rect(Bounds.Size);
            var radii = new RoundedRect(rect, 8);
            // The clip keeps the square gradients inside the rounded corners. The border is drawn
            // after the clip is popped so that it is not cut off.
            using (ctx.PushClip(radii))
            {
                // The layers are drawn in order: pure hue, then a white-to-clear gradient for
                // saturation, then a clear-to-black gradient for value. Changing the order changes
                // the colours shown.
                ctx.DrawRectangle(new SolidColorBrush(new HsvColor(1, Hue, 1, 1).ToRgb()), null, rect);
                var saturation = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative) };
                saturation.GradientStops.Add(new GradientStop(Colors.White, 0));
                saturation.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 1));
                ctx.DrawRectangle(saturation, null, rect);
                var value = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative) };
                value.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0));
                value.GradientStops.Add(new GradientStop(Colors.Black, 1));
                ctx.DrawRectangle(value, null, rect);
            }
            ctx.DrawRectangle(null, new Pen(new SolidColorBrush(Color.Parse(Tokens.RowBorder)), 1), radii);
            // Saturation maps across the inset span. With a width of 224, Avail is 204.6, so S =
            // 0.5 puts the marker at x = 9.7 + 102.3 = 112.
            Dot(ctx, new Point(Inset + Saturation * Avail(Bounds.Width), Inset + (1 - Value) * Avail(Bounds.Height)), 6.5, MarkerColor);
        }
        /// <summary>
        /// The floor of 1 prevents division by zero, or a negative span, before layout gives the
        /// control a real size.
        /// </summary>
        private static double Avail(double s) => Math.Max(1, s - 2 * Inset);
        private void At(PointerEventArgs e)
        {
            var p = e.GetPosition(this);
            // The inset is subtracted before dividing so that clicking exactly on the marker
            // centre reproduces the same saturation. Clamping keeps pointer positions outside the
            // plane within 0..1.
            Saturation = Math.Clamp((p.X - Inset) / Avail(Bounds.Width), 0, 1);
            // Y grows downward while value falls, hence the 1 minus.
            Value = 1 - Math.Clamp((p.Y - Inset) / Avail(Bounds.Height), 0, 1);
            InvalidateVisual();
            Changed?.Invoke();
        }
        /// <summary>
        /// Capturing the pointer lets a drag continue to update even when the pointer leaves the
        /// control.
        /// </summary>
        protected override void OnPointerPressed(PointerPressedEventArgs e) { e.Pointer.Capture(this); At(e); }
        /// <summary>
        /// Moves without a capture are ignored, so merely hovering never changes the colour.
        /// </summary>
        protected override void OnPointerMoved(PointerEventArgs e) { if (e.Pointer.Captured == this) At(e); }
        protected override void OnPointerReleased(PointerReleasedEventArgs e) => e.Pointer.Capture(null);
    }

    /// <summary>Horizontal hue strip (0..360°).</summary>
    private sealed class HuePicker : Control
    {
        public double HueDegrees;
        public event Action? Changed;

        public HuePicker() { Cursor = new Cursor(StandardCursorType.Hand); }

        public override void Render(DrawingContext ctx)
        {
            var rect = new Rect(Bounds.Size);
            var r = Bounds.Height / 2;
            var grad = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative) };
            // The 360 % 360 on the last stop makes the strip end on the same red it starts with.
            // That gives seven stops at 60° steps.
            for (var i = 0; i <= 6; i++) grad.GradientStops.Add(new GradientStop(new HsvColor(1, i * 60 % 360, 1, 1).ToRgb(), i / 6.0));
            var rr = new RoundedRect(rect, r);
            ctx.DrawRectangle(grad, new Pen(new SolidColorBrush(Color.Parse(Tokens.RowBorder)), 1), rr);
            // Pill-shaped strip, so the marker is kept inside the rounded ends and filled with the hue it points at.
            var px = Math.Clamp(HueDegrees / 360, 0, 1) * Bounds.Width;
            // The centre is clamped to about one radius from each end, so the marker stays inside
            // the pill's rounded ends. It is drawn one pixel smaller than the strip's half-height.
            Dot(ctx, new Point(Math.Clamp(px, r - 1, Bounds.Width - r + 1), r), r - 1, new HsvColor(1, HueDegrees, 1, 1).ToRgb());
        }
        private void At(PointerEventArgs e)
        {
            var x = e.GetPosition(this).X;
            // Clamping to 0.9999 keeps the hue below 360, which would wrap to 0. A click at the
            // far right of a 224 px strip gives about 359.96°, so the marker stays at the right
            // end.
            HueDegrees = Math.Clamp(x / Bounds.Width, 0, 0.9999) * 360;
            InvalidateVisual();
            Changed?.Invoke();
        }
        protected override void OnPointerPressed(PointerPressedEventArgs e) { e.Pointer.Capture(this); At(e); }
        protected override void OnPointerMoved(PointerEventArgs e) { if (e.Pointer.Captured == this) At(e); }
        protected override void OnPointerReleased(PointerReleasedEventArgs e) => e.Pointer.Capture(null);
    }
}
