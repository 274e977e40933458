/*
 * Draws a front view of a skin texture as a figure 16 units wide and 32 tall, scaled evenly,
 * centred and sampled without smoothing. Render cuts rectangles from the texture and places each
 * at a unit position through the local Part function. Textures at least 64 pixels tall use
 * separate regions for the left columns plus overlay regions drawn over their base. Shorter ones
 * reuse the right columns mirrored. slim narrows the side columns from 4 units to 3.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace MidnightLauncher.Ui;
public sealed class SkinFront : Control
{
    /// <summary>
    /// Null when decoding failed; Render then draws nothing.
    /// </summary>
    private readonly Bitmap? texture;
    private readonly bool slim;
    private readonly bool outer;
    public SkinFront(byte[] png, bool slim)
    {
        this.slim = slim;
        try
        {
            using var stream = new MemoryStream(png);
            texture = new Bitmap(stream);
            outer = texture.PixelSize.Height >= 64;
        }
        catch (Exception)
        {
            texture = null;
        }
        // Nearest-neighbour sampling keeps texel edges sharp when scaled up.
        RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.None);
    }
    public override void Render(DrawingContext context)
    {
        if (texture == null || Bounds.Width < 4 || Bounds.Height < 4)
        {
            return;
        }
        // Units to pixels: bounds 100 by 240 give min(6.25, 7.5) = 6.25, a 100 by 200 figure, left
        // 0 and top 20.
        var scale = Math.Min(Bounds.Width / 16, Bounds.Height / 32);
        var left = (Bounds.Width - scale * 16) / 2;
        var top = (Bounds.Height - scale * 32) / 2;
        var arm = slim ? 3 : 4;
        void Part(int u, int v, int w, int h, double x, double y, bool mirror = false)
        {
            var target = new Rect(left + x * scale, top + y * scale, w * scale, h * scale);
            var source = new Rect(u, v, w, h);
            if (!mirror)
            {
                context.DrawImage(texture, source, target);
                return;
            }
            // Moves the rect centre to the origin, flips X, then moves it back, so the image
            // mirrors about its own vertical centre line.
            using (context.PushTransform(Matrix.CreateTranslation(-target.X - target.Width / 2, 0) * Matrix.CreateScale(-1, 1) * Matrix.CreateTranslation(target.X + target.Width / 2, 0)))
            {
                context.DrawImage(texture, source, target);
            }
        }
        // Order matters: later parts paint over earlier ones, so each overlay follows its base,
        // and the top square comes last.
        Part(4, 20, 4, 12, 4, 20);
        if (outer)
        {
            Part(20, 52, 4, 12, 8, 20);
            Part(4, 36, 4, 12, 4, 20);
            Part(4, 52, 4, 12, 8, 20);
        }
        else
        {
            Part(4, 20, 4, 12, 8, 20, true);
        }
        Part(20, 20, 8, 12, 4, 8);
        if (outer)
        {
            Part(20, 36, 8, 12, 4, 8);
        }
        // The left column ends at unit 4 for both widths: 0 to 4 when wide, 1 to 4 when slim; the
        // right one starts at 12, so slim leaves unit 15 empty.
        Part(44, 20, arm, 12, 4 - arm, 8);
        if (outer)
        {
            Part(36, 52, arm, 12, 12, 8);
            Part(44, 36, arm, 12, 4 - arm, 8);
            Part(52, 52, arm, 12, 12, 8);
        }
        else
        {
            Part(44, 20, arm, 12, 12, 8, true);
        }
        Part(8, 8, 8, 8, 4, 0);
        Part(40, 8, 8, 8, 4, 0);
    }
}
