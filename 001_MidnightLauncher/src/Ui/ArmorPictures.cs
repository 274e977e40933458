using System;
using System.Collections.Generic;
using Midnight.Launcher.Services;

namespace MidnightLauncher.Ui;

/// <summary>
/// Builds the pictures of an armor set: its model and trim textures, plus the
/// shared gear pictures drawn with them. Each set is built once.
/// </summary>
public static class ArmorPictures
{
    public const string Default = "Netherite";

    const uint TintColor = 0xA06540;

    static readonly Dictionary<string, ArmorLook> Cache = [];

    public static readonly string[] Armors =
    [
        Resources.StringTable.GW(), Resources.StringTable.Gy(), Resources.StringTable.GZ(), Resources.StringTable.Gz(),
        Resources.StringTable.Gt(), Resources.StringTable.gA(), Resources.StringTable.ga(),
    ];

    public static ArmorLook Of(string armor)
    {
        // A cached null means the textures were missing, so a set that failed to load is never
        // retried.
        if (Cache.TryGetValue(armor, out var hit)) return hit;

        var lower = armor == Resources.StringTable.Gt() ? Resources.StringTable.GU() : armor.ToLowerInvariant();
        var visor = PixelImage.Decode(GamePictures.ReadAny(Resources.StringTable.Gu() + lower + Resources.StringTable.GV()));
        var trim  = PixelImage.Decode(GamePictures.ReadAny(Resources.StringTable.Gv() + lower + Resources.StringTable.GV()));
        // Both textures must decode; without either the set has no look, and the null is cached
        // under the name as given.
        if (visor == null || trim == null) return Cache[armor] = null;

        // Only this set is tinted and then has an overlay laid on each texture.
        if (armor == Resources.StringTable.GW())
        {
            visor = Over(Tint(visor, TintColor), PixelImage.Decode(GamePictures.ReadAny(Resources.StringTable.Gw())));
            trim  = Over(Tint(trim, TintColor),  PixelImage.Decode(GamePictures.ReadAny(Resources.StringTable.GX())));
        }

        return Cache[armor] = new ArmorLook(visor, trim,
            PixelImage.Decode(GamePictures.ReadAny(Resources.StringTable.Gx())),
            PixelImage.Decode(GamePictures.ReadAny(Resources.StringTable.GY())));
    }

    static PixelImage Tint(PixelImage tex, uint rgb)
    {
        // Each channel is scaled by the tint's channel over 255, so a full channel keeps the pixel
        // and zero clears it. Alpha is kept as it is.
        uint r = rgb >> 16 & 0xFF, g = rgb >> 8 & 0xFF, b = rgb & 0xFF;
        var px = new uint[tex.Px.Length];
        for (int i = 0; i < px.Length; i++)
        {
            var p = tex.Px[i];
            px[i] = (p & 0xFF000000) | ((p >> 16 & 0xFF) * r / 255) << 16
                                     | ((p >> 8 & 0xFF) * g / 255) << 8
                                     | ((p & 0xFF) * b / 255);
        }
        return new PixelImage(px, tex.W, tex.H);
    }

    /// <summary>
    /// Lays one texture over another of the same size; any other top is ignored.
    /// </summary>
    static PixelImage Over(PixelImage bottom, PixelImage top)
    {
        if (top == null || top.W != bottom.W || top.H != bottom.H) return bottom;
        var px = new uint[bottom.Px.Length];
        for (int i = 0; i < px.Length; i++)
        {
            var b = bottom.Px[i]; var t = top.Px[i];
            // The top is taken as premultiplied: its channels are added as they are and the bottom
            // is weighted by one minus the top alpha. Min keeps sums from passing 255.
            uint a = t >> 24, ia = 255 - a;
            uint Ch(int s) => Math.Min(255, (t >> s & 0xFF) + (b >> s & 0xFF) * ia / 255);
            px[i] = Ch(24) << 24 | Ch(16) << 16 | Ch(8) << 8 | Ch(0);
        }
        return new PixelImage(px, bottom.W, bottom.H);
    }

    /// <summary>
    /// The trim lit by the glow's colour at the given time, blended in by the
    /// glow's own alpha.
    /// </summary>
    public static PixelImage Lit(PixelImage trim, TrimSpec glow, double seconds)
    {
        var px = new uint[trim.Px.Length];
        // u and v are mapped onto a 64 by 32 grid, so the glow's position is the same at any
        // texture size.
        float su = 64f / trim.W, sv = 32f / trim.H;
        for (int v = 0; v < trim.H; v++)
        {
            float wv = v * sv;
            for (int u = 0; u < trim.W; u++)
            {
                var a = trim.Px[v * trim.W + u];
                uint alpha = a >> 24;
                // Fully clear pixels stay zero, so the lit trim keeps the trim's shape.
                if (alpha == 0) continue;
                float wu = u * su;
                // The glow's first argument comes from the row and, below row 16, from the column
                // too. For example, wv 4 gives 24 + 8 = 32, so 1 after clamping.
                double a64 = wv < 16 ? 24 + Math.Min(8, 16 - wv) : wu < 16 ? 32 - wv : 12 + (32 - wv);
                uint rgb = glow.ColorAt(Math.Clamp(a64 / 32, 0, 1), wu / 64f, seconds);
                // s is the glow's own alpha; 0 keeps the trim pixel and 1 gives the glow colour
                // weighted by the trim's alpha.
                double s = (rgb >> 24) / 255d;
                px[v * trim.W + u] = alpha << 24 | C(16, ref a, ref rgb, ref alpha, ref s) << 16
                                                | C(8, ref a, ref rgb, ref alpha, ref s) << 8
                                                | C(0, ref a, ref rgb, ref alpha, ref s);
            }
        }
        return new PixelImage(px, trim.W, trim.H);
    }

    static uint C(int shift, ref uint a, ref uint rgb, ref uint alpha, ref double s)
    {
        double x = a >> shift & 0xFF, y = (rgb >> shift & 0xFF) * alpha / 255d;
        // At s = 0.5 with x 100 and y 200 this gives 150.
        return (uint)Math.Clamp(Math.Round(x + (y - x) * s), 0, 255);
    }
}

/// <summary>
/// An armor set's look: the outer layer (helmet, chestplate and boots), the leggings layer, and the trim pattern
/// drawn over each, which a trim's colours light.
/// </summary>
public sealed record ArmorLook(PixelImage Outer, PixelImage Legs, PixelImage? Trim, PixelImage? TrimLegs);
