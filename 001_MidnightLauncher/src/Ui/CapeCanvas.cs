using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using MidnightLauncher.Design;
using Resources;

namespace MidnightLauncher.Ui;

/// <summary>
/// The cape painting canvas. It paints, erases, fills and picks colours on the document. The wheel zooms, and the middle button or
/// Space pans. A cell grid and the region labels can be drawn over it. A drag stamps every pixel between two samples, so a fast
/// stroke leaves no gaps. The bitmap is updated straight from the document buffer
/// </summary>
public sealed class CapeCanvas : Control
{
    /// <summary>
    /// The region being drawn on, null when there isn't one. Every tool acts on the current document
    /// </summary>
    public CapeDocument? Document
    {
        get => document;
        set
        {
            // The old document's handler comes off before the swap, so a document left behind
            // can't repaint this canvas.
            if (document is not null) document.Changed -= Repaint;

            bitmap?.Dispose();
            bitmap = null;
            document = value;

            // The copy kept for the eraser is taken when the document arrives, not lazily on the first erase
            if (document is not null)
            {
                // The document is handed over before the bitmap is built, so the eraser's copy
                // holds the pixels as they were on arrival.
                document.KeepOriginal();
                document.Changed += Repaint;

                // One bitmap pixel per document pixel; the view scales it without filtering
                this.bitmap = new WriteableBitmap(
                    new PixelSize(document.Width, document.Height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Unpremul);

                // With no layout yet, FitRegion falls back to zoom 1 and OnSizeChanged fits again
                // once the control has a real width.
                FitView();
            }

            // Runs with a null document too, so clearing it still redraws the empty backdrop.
            Repaint();
        }
    }

    /// <summary>
    /// Which tool the pointer acts with
    /// </summary>
    public CapeTool Tool { get; set; }

    /// <summary>
    /// The stamped square's side in paint pixels. Zero or less stamps the whole cell under the pointer
    /// </summary>
    public int BrushSize { get; set; }

    /// <summary>
    /// The colour stamped by the paint tool
    /// </summary>
    public Color Color { get; set; } = Color.Parse(StringTable.Bg0());

    /// <summary>
    /// Whether the cell grid is drawn over the paint
    /// </summary>
    public bool ShowGrid { get; set; } = true;

    public double Zoom => zoom;

    /// <summary>
    /// Whether the paint regions get their labels and outlines
    /// </summary>
    public bool ShowLayout { get; set; } = true;

    /// <summary>
    /// Raised with the colour under the eyedropper, after it's put into <see cref="Color"/>
    /// </summary>
    public event Action<Color>? Picked;

    /// <summary>
    /// Raised when a drag ends, so the shell can refresh its palette and the wearer's swatch
    /// </summary>
    public event Action? StrokeEnded;

    CapeDocument? document;
    WriteableBitmap? bitmap;
    double zoom = 1;
    Vector pan;
    int hover = -1;
    bool dragging;
    bool erasing;
    (int x, int y)? last;
    bool spacePan;
    Point? panAnchor;

    // A bitmap inside a Canvas can't be stretched, so it's drawn here
    const double Margin = 16;

    public CapeCanvas()
    {
        ClipToBounds = true;
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Cross);
    }

    /// <summary>
    /// Reset the view to show the document
    /// </summary>
    public void FitView()
    {
        (int x, int y, int w, int h) = PaintKinds.Focus(Document?.Kind ?? PaintKind.Cape, Document?.EachWing == true);

        FitRegion(x, y, w, h);
    }

    /// <summary>
    /// Frame the whole document rather than the focused region
    /// </summary>
    public void FitWhole() => FitRegion(0, 0, 64, Document?.Rows ?? 32);

    /// <summary>
    /// Zooms and pans so region (x, y, w, h), in cells, fills the view and sits in its centre
    /// </summary>
    void FitRegion(int x, int y, int w, int h)
    {
        if (Document is null || Bounds.Width < 1)
        {
            zoom = 1;
            pan = default;

            return;
        }

        // The zoom that fits the region, floored so the whole document can still shrink to fit the
        // margin. For a 10×16 region at Scale 4 in a 432×332 view: min(400/40, 300/64) = 4.6875.
        zoom = Math.Max(MinZoom(), Math.Min((Bounds.Width - Margin * 2) / (w * Document.Scale), (Bounds.Height - Margin * 2) / (h * Document.Scale)));

        // Centres the region's scaled box, then shifts it left and up by the region's own offset.
        pan = new Vector((Bounds.Width - w * Document.Scale * zoom) / 2 - x * Document.Scale * zoom, (Bounds.Height - h * Document.Scale * zoom) / 2 - y * Document.Scale * zoom);

        ClampPan();
        InvalidateVisual();
    }

    /// <summary>
    /// Smallest the zoom is allowed to get: the whole document fits inside the margin
    /// </summary>
    double MinZoom() => Document is null
        ? 1
        : Math.Max(0.01, Math.Min((Bounds.Width - Margin * 2) / Document.Width, (Bounds.Height - Margin * 2) / Document.Height));

    /// <summary>
    /// Pull the pan offset back inside the margin, so a drag can't lose the image off-screen
    /// </summary>
    void ClampPan()
    {
        if (Document is null) return;

        pan = new Vector(ClampOffsetAxis(pan.X, Document.Width * zoom, Bounds.Width), ClampOffsetAxis(pan.Y, Document.Height * zoom, Bounds.Height));
    }

    /// <summary>
    /// Keeps an image that fits inside the margin, and lets a larger one move only as far as its edges reach the margin
    /// </summary>
    internal static double ClampOffsetAxis(double offset, double extent, double viewport)
    {
        // An image larger than the view minus margins may slide until its far edge meets the
        // margin; a smaller one stays between the margins. The negated test sends a NaN extent
        // down the larger path.
        if (!(extent + Margin * 2 <= viewport)) return Math.Clamp(offset, viewport - Margin - extent, Margin);

        return Math.Clamp(offset, Margin, viewport - Margin - extent);
    }

    /// <summary>
    /// Zoom about the viewport centre, for the keyboard path that doesn't have a cursor position
    /// </summary>
    public void ZoomBy(double factor) =>
        ZoomToward(new Point(Bounds.Width / 2, Bounds.Height / 2), factor);

    void ZoomToward(Point at, double factor)
    {
        if (Document is null) return;

        double floor = MinZoom();
        // The ceiling is 48 divided by Scale or 24, whichever is larger, but never under the
        // floor. At Scale 4 that's 24, at Scale 1 it's 48.
        double next = Math.Clamp(zoom * factor, floor, Math.Max(floor, Math.Max(48d / Document.Scale, 24)));

        // Keeps the point under the cursor fixed: its distance from the pan scales by the same
        // ratio as the zoom.
        pan = (at - (at - pan) * (next / zoom));
        zoom = next;

        ClampPan();
        InvalidateVisual();
    }

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);

        // The first real layout of a doc
        if (e.PreviousSize.Width < 1) FitView();
    }

    void Repaint()
    {
        if (Document is null || bitmap is null)
        {
            InvalidateVisual();

            return;
        }

        // The framebuffer's rows may be padded, so the pixels go in row by row at its stride
        unsafe
        {
            using ILockedFramebuffer frame = bitmap.Lock();

            var target = (uint*)frame.Address;
            // RowBytes counts bytes, so dividing by four turns it into a stride in pixels.
            int stride = frame.RowBytes / sizeof(uint);

            for (int y = 0; y < Document.Height; y++)
            {
                for (int x = 0; x < Document.Width; x++)
                    target[y * stride + x] = Document.Pixels[y * Document.Width + x];
            }
        }

        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        context.FillRectangle(new SolidColorBrush(Color.Parse(StringTable.Surface2()), 1), new Rect(Bounds.Size));

        if (Document is null || bitmap is null) return;

        var view = new Rect(pan.X, pan.Y, Document.Width * zoom, Document.Height * zoom);
        // The checker square is a cell on screen, but never under 4 pixels, so a zoomed-out view
        // doesn't turn into noise.
        double cell = Math.Max(4, Document.Scale * zoom);

        // A checkerboard under the paint shows through its transparent pixels, each row shifted by one square
        using (context.PushClip(view))
        {
            var light = new SolidColorBrush(Color.Parse(StringTable.Surface3()), 1);
            var dark = new SolidColorBrush(Color.Parse(StringTable.Surface()), 1);

            context.FillRectangle(dark, view);

            for (double y = view.Y; y < view.Bottom; y += cell)
            {
                // An odd row starts one square later, which makes the checker.
                double rowShift = (int)((y - view.Y) / cell) % 2 * cell;

                for (double x = view.X + rowShift; x < view.Right; x += cell * 2)
                    context.FillRectangle(light, new Rect(x, y, cell, cell));
            }

            // No interpolation, so each document pixel stays a sharp block when zoomed.
            RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.None);
            context.DrawImage(bitmap, new Rect(0, 0, Document.Width, Document.Height), view);
        }

        double scale = Document.Scale * zoom;

        // The grid earns its keep at real zoom; under a few pixels it's just mud
        if (ShowGrid && cell >= 6)
        {
            var line = new Pen(new SolidColorBrush(Color.Parse(StringTable.Grid()), 1), 1, lineCap: PenLineCap.Flat) { MiterLimit = 10};

            // 64 columns are drawn however wide the document is, matching the 64 cells that
            // FitWhole frames.
            for (int x = 1; x < 64; x++)
            {
                // Whole-pixel lines off-grid blur across both cells, the half-pixel keeps each 1px line dead on
                double column = Math.Round(view.X + x * cell) + 0.5;

                context.DrawLine(line, new Point(column, view.Y), new Point(column, view.Bottom));
            }

            for (int y = 1; y < Document.Rows; y++)
            {
                double row = Math.Round(view.Y + y * cell) + 0.5;

                context.DrawLine(line, new Point(view.X, row), new Point(view.Right, row));
            }
        }

        if (ShowLayout)
        {
            var outline = Application.Current?.FindResource("Accent") as IBrush ?? Brushes.Cyan;
            var regions = PaintKinds.Regions(Document.Kind, Document.EachWing);
            bool inside = false;

            for (int i = 0; i < regions.Length; i++)
            {
                (int rx, int ry, int rw, int rh, string name) = regions[i];

                // Screen rect: region cells → screen, applying the current zoom and the canvas's own pan offset
                var box = new Rect(view.X + rx * scale, view.Y + ry * scale, rw * scale, rh * scale);

                // The front and back faces, two further regions and the hovered one get the 1.5px line, the rest 1px;
                // the wings are dashed
                bool heavy = name.EndsWith(StringTable.Front()) || name.EndsWith(StringTable.Back()) || name == StringTable.Lining() || name == StringTable.Trim();
                // Hover highlighting is dropped while painting or panning.
                bool hovered = i == hover && !dragging && panAnchor is null;
                var dash = name == StringTable.Wings() ? new DashStyle([3, 3], 0) : null;

                context.DrawRectangle(null, new Pen(outline, heavy | hovered ? 1.5 : 1, dashStyle: dash), box);

                var label = new FormattedText(name, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal), 11, outline);
                var scrim = new SolidColorBrush(Color.Parse(StringTable.Surface2Alpha()), 1);
                // Labels are placed within the part of the box that's on screen, so a region
                // partly scrolled off still gets its tag.
                var bounds = box.Intersect(new Rect(Bounds.Size));

                // A tag that doesn't fit across the visible part of the region but fits along it is turned on its side
                if (label.Width + 16 <= bounds.Width && label.Height + 10 <= bounds.Height)
                {
                    context.FillRectangle(scrim, new Rect(bounds.X + 4, bounds.Y + 4, label.Width + 8, label.Height + 2));
                    context.DrawText(label, new Point(bounds.X + 8, bounds.Y + 5));

                    // Records whether the hovered region already showed its own tag, so it needs
                    // no callout.
                    inside |= hovered;
                }
                else if (label.Height + 10 <= bounds.Width && label.Width + 16 <= bounds.Height)
                {
                    context.FillRectangle(scrim, new Rect(bounds.X + 4, bounds.Y + 4, label.Height + 2, label.Width + 8));

                    using (context.PushTransform(
                        Matrix.CreateRotation(-Math.PI / 2) * Matrix.CreateTranslation(bounds.X + 5, bounds.Y + 8 + label.Width)))
                    {
                        context.DrawText(label, new Point(0, 0));
                    }

                    inside |= hovered;
                }
            }

            // A hovered region whose tag didn't fit gets a callout above its box, or below it when there's no room above
            if (hover >= 0 && hover < regions.Length && !inside && !dragging && panAnchor is null)
            {
                (int rx, int ry, int rw, int rh, string name) = regions[hover];

                var box = new Rect(view.X + rx * scale, view.Y + ry * scale, rw * scale, rh * scale);
                var label = new FormattedText(name, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold, FontStretch.Normal), 11, outline);

                double width = label.Width + 12, height = label.Height + 6;
                double y = box.Y - height - 4 >= 4 ? box.Y - height - 4 : box.Bottom + 4;

                // The callout is centred over the box and kept 4 pixels inside the view; Math.Max
                // stops the clamp's upper bound from dropping under 4 in a tiny view.
                var callout = new Rect(Math.Clamp(box.Center.X - width / 2, 4, Math.Max(4, Bounds.Width - width - 4)), Math.Clamp(y, 4, Math.Max(4, Bounds.Height - height - 4)), width, height);
                double radius = Tokens.Radius(5).TopLeft;

                context.DrawRectangle(new SolidColorBrush(Color.Parse(StringTable.Surface3Alpha()), 1), new Pen(outline, 1), callout, radius, radius);
                context.DrawText(label, new Point(callout.X + 6, callout.Y + 3));
            }
        }

        // Framed whether or not the grid is drawn
        context.DrawRectangle(null, new Pen(new SolidColorBrush(Color.Parse(StringTable.Border()), 1), 1), view, 0, 0);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        if (e.Key == Key.Space)
        {
            spacePan = true;
            Cursor = new Cursor(StandardCursorType.Hand);
            e.Handled = true;
        }
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);

        if (e.Key == Key.Space)
        {
            spacePan = false;
            Cursor = new Cursor(StandardCursorType.Cross);
        }
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);

        // The wheel zooms about the cursor, with no modifier
        ZoomToward(e.GetPosition(this), e.Delta.Y > 0 ? 1.15 : 1 / 1.15);
        e.Handled = true;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        // Focus is taken so the Space key reaches this control.
        Focus();

        PointerPointProperties pointer = e.GetCurrentPoint(this).Properties;

        // The middle button, or the left one with Space held, pans instead of painting
        if (pointer.IsMiddleButtonPressed || (spacePan && pointer.IsLeftButtonPressed))
        {
            panAnchor = e.GetPosition(this);
            e.Pointer.Capture(this);

            return;
        }

        if (Document is null) return;

        // Only the left and right buttons paint
        if (pointer is not { IsLeftButtonPressed: true } and not { IsRightButtonPressed: true }) return;

        // A click off the image has still taken focus, but paints nothing
        (int x, int y)? start = Point(e.GetPosition(this));
        if (start is null) return;

        if (Tool == CapeTool.Picker)
        {
            // Document pixels are ARGB, the layout Color.FromUInt32 reads
            Color sampled = Color.FromUInt32(Document.Pixels[start.Value.y * Document.Width + start.Value.x]);

            Color = sampled;
            Picked?.Invoke(sampled);

            return;
        }

        // The checkpoint comes before any change, so the whole stroke or fill becomes one step.
        Document.Checkpoint();

        switch (Tool)
        {
            case CapeTool.Fill:
                // The right button fills with the original pixels instead of the colour.
                Fill(start.Value.x, start.Value.y, pointer.IsRightButtonPressed ? null : Argb(Color));
                Document.NotifyChanged();
                // A fill is finished in one click, so it's announced at once; a drag waits for the
                // release.
                StrokeEnded?.Invoke();

                break;

            default:
                dragging = true;
                // Either the eraser tool or the right button with any painting tool restores
                // originals.
                erasing = Tool == CapeTool.Eraser || pointer.IsRightButtonPressed;
                last = start;

                Stroke(start.Value.x, start.Value.y);
                Document.NotifyChanged();

                e.Pointer.Capture(this);

                break;
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        Point at = e.GetPosition(this);

        UpdateHover(at);

        if (panAnchor is { } anchor)
        {
            pan += at - anchor;
            panAnchor = at;

            ClampPan();
            InvalidateVisual();

            return;
        }

        if (!dragging || Document is null) return;

        // The cursor leaving the image holds the stroke at the nearest edge pixel, so a drag can reach the border without lifting.
        // Every pixel on the line from the last sample is stamped, so a pointer that outruns its own motion events leaves no gap
        (int x, int y)? end = Point(at, clamp: true);
        // A pointer still on the same pixel stamps nothing more.
        if (end is null || end == last) return;

        var from = last ?? end.Value;
        var to = end.Value;

        // Bresenham's line: dy is kept negative, so error = dx + dy balances the two axes. From
        // (0,0) to (3,1) it stamps (0,0), (1,0), (2,1), (3,1).
        int dx = Math.Abs(to.x - from.x), dy = -Math.Abs(to.y - from.y);
        int xStep = from.x < to.x ? 1 : -1, yStep = from.y < to.y ? 1 : -1;
        int error = dx + dy;

        for (int x = from.x, y = from.y; ;)
        {
            Stroke(x, y);

            if (x == to.x && y == to.y) break;

            int twice = 2 * error;

            if (twice >= dy)
            {
                error += dy;
                x += xStep;
            }

            if (twice <= dx)
            {
                error += dx;
                y += yStep;
            }
        }

        last = end;

        Document.NotifyChanged();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        // A pan ends without announcing a stroke.
        if (panAnchor is not null)
        {
            panAnchor = null;
            e.Pointer.Capture(null);

            return;
        }

        if (!dragging) return;

        dragging = false;
        last = null;

        e.Pointer.Capture(null);
        StrokeEnded?.Invoke();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);

        UpdateHover(null);
    }

    /// <summary>
    /// The region under the cursor; where regions overlap, the smallest one wins
    /// </summary>
    void UpdateHover(Point? at)
    {
        int next = -1;

        if (at is { } point && Document is not null && ShowLayout)
        {
            var scale = Document.Scale * zoom;

            // Regions are in cells
            double x = (point.X - pan.X) / scale, y = (point.Y - pan.Y) / scale;

            var regions = PaintKinds.Regions(Document.Kind, Document.EachWing);

            for (int i = 0; i < regions.Length; i++)
            {
                (int rx, int ry, int rw, int rh, _) = regions[i];

                if (x >= rx && x < rx + rw && y >= ry && y < ry + rh)
                {
                    // Equal areas keep the earlier region.
                    if (next < 0 || rw * rh < regions[next].w * regions[next].h) next = i;
                }
            }
        }

        if (next == hover) return;

        hover = next;
        InvalidateVisual();
    }

    /// <summary>
    /// The document pixel under the pointer, null off the image unless it's clamped to the nearest edge pixel
    /// </summary>
    (int x, int y)? Point(Point at, bool clamp = false)
    {
        if (Document is null) return null;

        // Divided by zoom, not by Scale times zoom, because this gives a document pixel rather
        // than a cell.
        int x = (int)Math.Floor((at.X - pan.X) / zoom);
        int y = (int)Math.Floor((at.Y - pan.Y) / zoom);

        if (clamp)
        {
            x = Math.Clamp(x, 0, Document.Width - 1);
            y = Math.Clamp(y, 0, Document.Height - 1);
        }

        // With clamp set, the result is always a pixel on the image.
        return x >= 0 && y >= 0 && x < Document.Width && y < Document.Height ? (x, y) : null;
    }

    /// <summary>
    /// Stamp the brush centred on one pixel, or the whole cell under it when there's no brush size.
    /// Erasing puts the original pixels back
    /// </summary>
    void Stroke(int cx, int cy)
    {
        CapeDocument target = document!;
        uint paint = Argb(Color);
        int size, left, top;

        if (BrushSize <= 0)
        {
            size = target.Scale;
            // Integer division snaps to the cell's corner: with Scale 4, pixel 7 gives 4.
            left = cx / size * size;
            top = cy / size * size;
        }
        else
        {
            size = BrushSize;
            // An even size leans toward the top left: size 4 on pixel 10 covers 9 to 12.
            left = cx - (size - 1) / 2;
            top = cy - (size - 1) / 2;
        }

        // The square is cut at the document's edges.
        for (int y = Math.Max(0, top); y < Math.Min(target.Height, top + size); y++)
        {
            for (int x = Math.Max(0, left); x < Math.Min(target.Width, left + size); x++)
            {
                int at = y * target.Width + x;

                target.Pixels[at] = erasing ? target.Original(at) : paint;
            }
        }
    }

    /// <summary>
    /// Four-connected flood fill over the document; without a colour the filled pixels get their original values back
    /// </summary>
    void Fill(int sx, int sy, uint? color)
    {
        var pixels = Document!.Pixels;
        uint target = pixels[sy * Document.Width + sx];

        // Filling with the colour already there would reach nothing new.
        if (color == target) return;

        // Restoring originals can leave a pixel equal to target, so visited pixels are tracked
        // rather than judged by colour.
        bool[] reached = new bool[pixels.Length];
        // An explicit stack instead of recursion, so a large area can't overflow the call stack.
        var pending = new Stack<(int x, int y)>();

        pending.Push((sx, sy));

        while (pending.Count > 0)
        {
            var (x, y) = pending.Pop();

            if (x < 0 || y < 0 || x >= Document.Width || y >= Document.Height) continue;

            int at = y * Document.Width + x;

            if (reached[at] || pixels[at] != target) continue;

            reached[at] = true;
            pixels[at] = color ?? Document.Original(at);

            pending.Push((x + 1, y));
            pending.Push((x - 1, y));
            pending.Push((x, y + 1));
            pending.Push((x, y - 1));
        }
    }

    /// <summary>
    /// Packs A, R, G, B from high byte to low, the layout the document pixels use.
    /// </summary>
    public static uint Argb(Color color) => (uint)color.A << 24 | (uint)color.R << 16 | (uint)color.G << 8 | color.B;
}
