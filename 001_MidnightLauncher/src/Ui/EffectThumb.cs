using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Midnight.Launcher.Services;
using StringTable = Resources.StringTable;

namespace MidnightLauncher.Ui;

/// <summary>A preview of a couple of seconds of a screen effect (see EffectSpec). Pauses with reduced motion.</summary>
public sealed class EffectThumb : Control
{
    readonly EffectSpec _effect; DispatcherTimer? _timer;
    (double X0, double X1, double Y0, double Y1)? _extent;

    private const double ClimbRate = .0125, SwirlRate = .012, SpeedBias = .5;
    internal const double ArcRadius = .45, BaseDepth = .2;

    // Particle sprite names of the shipped sheet
    private static readonly string[] Fx =
        [StringTable.hs(), StringTable.fV(), StringTable.hQ(), StringTable.hT(), StringTable.hP(), StringTable.ge(), StringTable.hn(), StringTable.ht(), StringTable.hU(), StringTable.hu(), StringTable.g(), StringTable.hV()];
    private static readonly Dictionary<(int, uint, bool), WriteableBitmap?> Cc = [];

    // the heights of the two arcs of the skull shape
    internal static readonly double[] ArcOffsets = [.68, .55];

    public EffectThumb(EffectSpec effect)
    { _effect = effect; ClipToBounds = true; AttachedToVisualTree += OnAttached; DetachedFromVisualTree += OnDetached; EffectiveViewportChanged += OnViewport; }

    private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // No timer is made under reduced motion, so the tile draws once and stays still.
        if (App.ReduceMotion) return;
        // A 40 ms tick asks for about 25 redraws a second; time in Render comes from the clock, so
        // late ticks do not slow the motion.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(40), DispatcherPriority.Render, OnTick);
        _timer.Start();
    }

    private void OnTick(object? sender, EventArgs e) => InvalidateVisual();

    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _timer?.Stop();
        // The timer is cleared so that a later attach makes a new one and viewport changes after
        // detach do nothing.
        _timer = null;
    }

    // only animate while the tile is on screen
    private void OnViewport(object? sender, EffectiveViewportChangedEventArgs e)
    {
        var vp = e.EffectiveViewport;
        // The own rectangle is at least 1 by 1, so a tile not yet measured still counts as visible
        // when its viewport overlaps the origin.
        bool visible = vp.Width > 0 && vp.Height > 0 && vp.Intersects(new Rect(0, 0, Math.Max(1, Bounds.Width), Math.Max(1, Bounds.Height)));
        // With no timer (reduced motion or detached), visibility changes never start the
        // animation.
        if (_timer is null) return;
        if (visible && !_timer.IsEnabled) _timer.Start();
        else if (!visible && _timer.IsEnabled) _timer.Stop();
    }

    public override void Render(DrawingContext context)
    {
        var w = Bounds.Width; var h = Bounds.Height; if (w < 4 || h < 4) return;
        // With reduced motion the time is fixed at 30, so the render always shows the same frame.
        double t = App.ReduceMotion ? 30 : Environment.TickCount64 / 50.0;
        var parts = Draw(_effect, t);
        // The extent is computed once per tile and kept, since sampling 160 frames on every render
        // would be costly.
        var (x0, x1, y0, y1) = _extent ??= Ext(_effect); // where the draw really goes
        // The 8 pixel margin and the extra .3 units leave room for particle size; for a 100 by 100
        // tile and an extent of width .9 and height 1.9, scale is min(92/1.2, 92/2.2), about 41.8.
        double scale = Math.Min((w - 8) / (x1 - x0 + .3), (h - 8) / (y1 - y0 + .3));
        double ox = w / 2 - (x0 + x1) / 2 * scale;
        // Y is added here because scene heights grow upward while screen y grows downward; Part
        // subtracts OffsetY for the same reason.
        double oy = h / 2 + (y0 + y1) / 2 * scale;
        double rad = Math.Clamp(scale * .09, 1, 3.5);
        var fg = this.FindResource(StringTable.hJ()) as IBrush ?? Brushes.Gray; var busts = Busts(ox, oy, scale);
        var shape = new GeometryGroup { FillRule = FillRule.EvenOdd }; // particles behind the figure are cut out by its silhouette
        shape.Children.Add(new RectangleGeometry(new Rect(0, 0, w, h)));
        // The silhouette rectangles must not overlap each other, since an overlap under even-odd
        // would count twice and reopen a hole.
        foreach (var b in Busts2(ox, oy, scale)) shape.Children.Add(new RectangleGeometry(b));
        // Particles with negative depth are behind the figure: the even-odd clip of the whole tile
        // plus the silhouette rectangles leaves holes where the figure stands, so these are hidden
        // there.
        using (context.PushGeometryClip(shape)) foreach (var p in parts.Where(p => p.Depth < 0)) Part(context, p, ox, oy, scale, rad);
        foreach (var b in busts) context.FillRectangle(fg, b);
        // Particles at depth zero or more are drawn after the figure so they pass in front of it.
        foreach (var p in parts.Where(p => p.Depth >= 0)) Part(context, p, ox, oy, scale, rad);
    }

    // Where the draw goes, in scale units, over many phases, so a moving effect is covered.
    private static (double X0, double X1, double Y0, double Y1) Ext(EffectSpec effect)
    {
        // The range starts from the arc width and the figure height (0 to 1.9) so the figure
        // always fits even when the effect is small.
        double x0 = -ArcRadius, x1 = ArcRadius, y0 = 0, y1 = 1.9;
        for (double t = 0; t < 400; t += 2.5)
            foreach (var p in Draw(effect, t))
            { x0 = Math.Min(x0, p.OffsetX); x1 = Math.Max(x1, p.OffsetX); y0 = Math.Min(y0, p.OffsetY - p.Depth * .3); y1 = Math.Max(y1, p.OffsetY - p.Depth * .3); }
        return (x0, x1, y0, y1);
    }

    private void Part(DrawingContext c, Particle p, double ox, double oy, double sc, double rad)
    {
        double s = Math.Max(1, rad * p.Size * (1 + p.Depth * .08)), cx = ox + p.OffsetX * sc, cy = oy - p.OffsetY * sc + p.Depth * sc * .3;
        int pi = HuSpr(_effect.Particle);
        if (pi >= 0) // a sprite from the shipped sheet, tinted with the particle's colour
        {
            var img0 = HuPart(pi, p.Color, false);
            if (img0 is not null)
            {
                s = Math.Max(6, s * 1.9); var r0 = new Rect(cx - s / 2, cy - s / 2, s, s);
                c.DrawImage(img0, r0);
                // The second layer is keyed with the colour forced to white but the alpha kept, so
                // it is drawn untinted at the particle's opacity over the tinted sprite.
                if (HuPart(pi, p.Color | 0xFFFFFFu, true) is { } vimg) c.DrawImage(vimg, r0);
                return;
            }
        }
        c.FillRectangle(new SolidColorBrush(Color.FromUInt32(p.Color)), new Rect(cx - s / 2, cy - s / 2, s, s));
    }

    // the shipped particle sheet's index for a built in particle; -1 for any other
    internal static int HuSpr(string p) => p.StartsWith(StringTable.hj(), StringComparison.Ordinal) ? Array.IndexOf(Fx, p.Substring(StringTable.hj().Length)) : -1;

    // sprite N of the shipped sheet (or its own layer), multiplied by the colour, cached
    private static WriteableBitmap? HuPart(int p, uint color, bool ground)
    {
        var key = (p, color, ground);
        if (Cc.TryGetValue(key, out var hit)) return hit;
        // The cache is dropped whole once it passes 512 entries rather than evicting single keys,
        // so memory stays bounded when many colours are tried.
        if (Cc.Count > 512) Cc.Clear();
        var t = ground ? ParticleSheet.Own(p) : ParticleSheet.Sprite(p);
        WriteableBitmap? bmp = null;
        if (t is not null)
        {
            uint a = color >> 24, rc = color >> 16 & 255, g = color >> 8 & 255, b = color & 255;
            var px = new int[t.Px.Length];
            for (int i = 0; i < px.Length; i++) // multiply, then premultiply by alpha
            {
                uint o = t.Px[i], aa = (o >> 24) * a / 255, rr = (o >> 16 & 255) * rc / 255, gg = (o >> 8 & 255) * g / 255, bb = (o & 255) * b / 255;
                // Colour channels are scaled by the tint's alpha again because the bitmap is
                // created as premultiplied; straight values would look too bright at the edges.
                rr = rr * a / 255; gg = gg * a / 255; bb = bb * a / 255;
                px[i] = (int)aa << 24 | (int)rr << 16 | (int)gg << 8 | (int)bb;
            }
            bmp = new WriteableBitmap(new PixelSize(t.W, t.H), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            using ILockedFramebuffer l = bmp.Lock();
            // The framebuffer rows can be wider than the bitmap (RowBytes), so each row is copied
            // on its own at its own address instead of one block copy.
            for (int row = 0; row < t.H; row++) System.Runtime.InteropServices.Marshal.Copy(px, row * t.W, l.Address + row * l.RowBytes, t.W);
        }
        return Cc[key] = bmp;
    }

    // the figure that is drawn: legs, body, arms and head
    private static Rect[] Busts(double xc, double yc, double sc)
    {
        return
        [
            new (xc - .25 * sc, yc - .72 * sc, .5 * sc, .72 * sc),
            new (xc - .25 * sc, yc - 1.42 * sc, .5 * sc, .7 * sc),
            new (xc - .5 * sc, yc - 1.42 * sc, .22 * sc, .7 * sc),
            new (xc + .28 * sc, yc - 1.42 * sc, .22 * sc, .7 * sc),
            new (xc - .24 * sc, yc - 1.9 * sc, .48 * sc, .46 * sc),
        ];
    }

    // the figure's silhouette that hides the particles behind it
    private static Rect[] Busts2(double xc, double yc, double sc)
    {
        return
        [
            new (xc - .25 * sc, yc - .72 * sc, .5 * sc, .72 * sc),
            new (xc - .5 * sc, yc - 1.42 * sc, 1 * sc, .7 * sc),
            new (xc - .24 * sc, yc - 1.9 * sc, .48 * sc, .48 * sc),
        ];
    }

    // position and direction of particle i of n on its crossed orbit at angle a
    internal static (double X, double Y, double Z, double Dx, double Dy, double Dz) ComputeSpiralPose(double a, int i, int n, double rd, double sz)
    {
        if (n <= 1) // a single orbit: the circle alone
        {
            double h = a * 1.3;
            return (Math.Cos(h) * rd, Math.Sin(a * .6 + i * 1.7) * sz * .35, Math.Sin(h) * rd, -Math.Sin(h), 0, Math.Cos(h));
        }
        // Orbits come in pairs that turn in opposite directions; with an odd count the last one
        // (pend) runs flat at t = 0 with a quarter turn head start.
        int rows = (n + 1) / 2;
        bool podd = i % 2 == 1, pend = !podd && i == n - 1;
        double sg = podd ? -1 : 1, t = pend ? 0 : podd ? -.5 : .5;
        // Integer division i / 2 gives both orbits of a pair the same base angle, so pairs are
        // spread by PI / rows.
        double n0 = Math.PI / 2 + i / 2 * Math.PI / rows, hnx = Math.Cos(n0), hnz = Math.Sin(n0);
        double xa = Math.Cos(t), ya = Math.Sin(t), nnx = -hnz * xa, nnz = hnx * xa;
        double al = sg * a * 1.3 + (pend ? Math.PI / 2 : 0), ho = Math.Cos(al), so = Math.Sin(al);
        return ((hnx * ho + nnx * so) * rd, ya * so * rd, (hnz * ho + nnz * so) * rd, sg * (-hnx * so + nnx * ho), sg * ya * ho, sg * (-hnz * so + nnz * ho));
    }

    // the two rows of rings of the skull shape: lateral offset, height and size factor
    internal static List<(double, double, double)> BuildSpreadPoints(int count, double spread, double height)
    {
        int n = Math.Max(1, count); var s = height * .53; var o = new List<(double, double, double)>();
        for (int v = -1; v <= 1; v += 2)
            for (int i = 0; i < n; i++)
            {
                // With one ring per row x is 1, so it takes the full spread; otherwise x runs from
                // 0 to 1 over the rings.
                double x = n == 1 ? 1 : (double)i / (n - 1), y = v * (.14 + x * (spread - .14));
                o.Add((y, s + .06 + x * .42 * spread, 1));       // the upper ring
                o.Add((y, s - .07 - x * .46 * spread, 1 - .45 * x)); // the lower ring
            }
        return o;
    }

    // the particles of one frame at time t
    internal static List<Particle> Draw(EffectSpec e, double t)
    {
        var o = new List<Particle>();
        double rd = e.Radius, s = t * (.04 + .11 * e.Speed), sz = e.Colored ? e.Size : 1;
        string shape = e.Shape;
        if (shape == StringTable.hK())
        {
            for (int i = 0; i < 16; i++) { double a = s + i * Math.PI * 2 / 16, y = Math.Sin(a) * rd; o.Add(new(Math.Cos(a) * rd, 1.92 + .45 * y + e.Height, y, sz, ResolveParticleColor(e, i / 16.0))); }
        }
        else if (shape == StringTable.hk())
        {
            int n = Math.Max(1, e.Count); for (int i = 0; i < n; i++) for (int j = 0; j < 10; j++) { var (x, y, z, _, _, _) = ComputeSpiralPose(s - j * .16, i, n, rd, 1.8); o.Add(new(x, .95 + e.Height + y, z, sz * (1 - j * .06), ResolveParticleColor(e, j / 10.0))); }
        }
        else if (shape == StringTable.hL()) // particles that climb from the floor in a narrowing spiral
        {
            // Each particle's progress p wraps from 1 back to 0, so climbers restart at the floor;
            // the span is at least .6 even for a strongly negative height.
            double span = Math.Max(.6, 2.1 + e.Height); for (int i = 0; i < 22; i++) { double p = (t * ClimbRate + i / 22.0) % 1, a = p * Math.PI * 4 + t * SwirlRate, rx = rd * (1 - .3 * p); o.Add(new(Math.Cos(a) * rx, p * span, Math.Sin(a) * rx, sz, ResolveParticleColor(e, p))); }
        }
        else if (shape == StringTable.hl()) // a trail that moves along, shrinking toward its end
        {
            // Particle positions add i to the wrapping phase, so the trail slides forward one step
            // and then restarts without a jump.
            double p0 = t * .05 * (SpeedBias + e.Speed) % 1; for (int i = 0; i < 10; i++) { double p = i + p0, y = .1 + Math.Max(0, e.Height) + Math.Sin(p * 1.3) * .04 * (1 + rd); o.Add(new(.35 + p * .16 * (1 + rd * .4), y, -.1, sz * (1 - p / 11), ResolveParticleColor(e, p / 10))); }
        }
        else if (shape == StringTable.hM()) // rings in the first colour, then two arcs in the second
        {
            uint dk = ResolveParticleColor(e, 0), gn = e.Colored && e.Color2 is not null ? 0xFF000000 | ArgbPart(e.Color2) : 0xFFFFFFFF;
            foreach (var (x, y, sk) in BuildSpreadPoints(e.Count, rd, 1.8)) o.Add(new(x, y + e.Height, BaseDepth, sz * sk * 1.3, dk));
            // The two arcs turn in opposite directions, chosen by comparing with the first offset.
            foreach (double end in ArcOffsets) { double sg = (end == ArcOffsets[0] ? 1 : -1) * s * .5; for (int k = 0; k < 24; k++) { double a = sg + k * Math.PI / 12; o.Add(new(Math.Cos(a) * ArcRadius, 1.8 * end + e.Height, Math.Sin(a) * ArcRadius, sz * .7, gn)); } }
        }
        else // two wings that beat at the effect's speed
        {
            double q = .35 + Math.Sin(t * (.08 + .06 * e.Speed)) * .3, gc = 1.3 + e.Height;
            for (int sgn = -1; sgn <= 1; sgn += 2)
                for (int k = 0; k <= 12; k++)
                {
                    double p = k / 12.0, mx = .5 * rd * Math.Sin(Math.PI * p * .9), span = mx - (1.6 * rd * (p * (1 - p)) + .08);
                    double lane = sgn * (.2 + p * rd * Math.Cos(q)), th = -(.25 + p * rd * Math.Sin(q));
                    o.Add(new(lane, gc + mx, th, sz, ResolveParticleColor(e, p)));
                    // Only the even inner points get a lower edge, giving five extra particles per
                    // wing.
                    if (k % 2 == 0 && k > 0 && k < 12) o.Add(new(lane, gc + span, th, sz, ResolveParticleColor(e, p))); // the lower edge
                }
        }
        return o;
    }

    // "#rrggbb" or "#aarrggbb" (alpha dropped) as 0xRRGGBB, or the fallback blue
    private static uint ArgbPart(string? hex) =>
        hex is null || hex.Length is not (7 or 9) || !uint.TryParse(hex.AsSpan(hex.Length - 6), NumberStyles.HexNumber, null, out var v) ? 0x57D9FFu : v;

    // the particle's colour at position t (0..1) along the effect: a two colour effect blends
    // from the first to the second; an uncoloured one uses the particle's own colour
    internal static uint ResolveParticleColor(EffectSpec effect, double t)
    {
        if (effect.Colored)
        {
            uint a = ArgbPart(effect.Color), b; if (effect.Color2 is null) return 0xFF000000u | a;
            b = ArgbPart(effect.Color2);
            // t is clamped to 0..1, so positions past either end keep the end colours.
            uint lerp(int sh) => (uint)Math.Round((a >> sh & 255) + ((double)(b >> sh & 255) - (a >> sh & 255)) * Math.Clamp(t, 0, 1));
            return 0xFF000000u | lerp(16) << 16 | lerp(8) << 8 | lerp(0);
        }
        string? p = effect.Particle;
        uint rgb = p == StringTable.hm() || p == StringTable.hn() ? 0xF2F6FFu
            : p == StringTable.hO() ? 0x5ADCE8u
            : p == StringTable.ho() ? 0xFFA03Cu
            : p == StringTable.hP() ? 0xFF4F6Au
            : p == StringTable.by() ? Rainbow(ArgbPart(effect.Color))
            : p == StringTable.hN() ? 0xC7B8FFu
            : p == StringTable.hq() ? 0xFFF07Au
            : p == StringTable.hQ() ? 0x8FF5D0u
            : p == StringTable.hp() ? 0xB85CFFu
            : p == StringTable.hr() ? 0x9A4DFFu
            : p == StringTable.hS() ? 0xE8D24Au
            : p == StringTable.hR() ? 0x6BE36Bu
            : 0xFFB6D2u;
        return 0xFF000000u | rgb;
    }

    // a pastel colour with the hue of the given colour
    private static uint Rainbow(uint c)
    {
        // Hue is the usual RGB to HSV hue in sixths; a grey input (no spread) gets hue 0.
        double r = (c >> 16 & 255) / 255.0, g = (c >> 8 & 255) / 255.0, b = (c & 255) / 255.0, mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b)), dl = mx - mn, h = dl < 1e-6 ? 0 : mx == r ? (g - b) / dl % 6 : mx == g ? (b - r) / dl + 2 : (r - g) / dl + 4;
        h /= 6; if (h < 0) h += 1;
        // Each channel is a sine shifted by a third of a turn, lifted by .35 and floored at 0,
        // which keeps the result light.
        uint m(double d) => (uint)Math.Round(255 * Math.Max(0, Math.Sin((h + d) * Math.PI * 2) * .65 + .35));
        return m(0) << 16 | m(1.0 / 3) << 8 | m(2.0 / 3);
    }

    internal readonly record struct Particle(double OffsetX, double OffsetY, double Depth, double Size, uint Color);
}
