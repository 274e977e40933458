using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace MidnightLauncher.Ui;

/// <summary>Pictures shown on tiles: margins of clear pixels cut away, and whether any clear pixel is left.</summary>
public static class TilePicture
{
    /// <summary>The picture cropped to its non-transparent pixels, so it fills its tile; itself when nothing is clear.</summary>
    public static Bitmap Fill(Bitmap bitmap)
    {
        if (Pixels(bitmap) is not { } px) return bitmap;
        int w = bitmap.PixelSize.Width, h = bitmap.PixelSize.Height, left = w, top = h, right = -1, bottom = -1;
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                if (px[(y * w + x) * 4 + 3] != 0)
                {
                    left = Math.Min(left, x); right = Math.Max(right, x);
                    top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                }
        // Wholly clear pictures and ones without a clear margin stay as they are.
        if (right < 0 || left == 0 && top == 0 && right == w - 1 && bottom == h - 1) return bitmap;
        var handle = GCHandle.Alloc(px, GCHandleType.Pinned);
        try
        {
            return new Bitmap(bitmap.Format ?? PixelFormat.Bgra8888, bitmap.AlphaFormat ?? AlphaFormat.Premul,
                handle.AddrOfPinnedObject() + (top * w + left) * 4, new PixelSize(right - left + 1, bottom - top + 1), bitmap.Dpi, w * 4);
        }
        finally { handle.Free(); }
    }

    /// <summary>True when the picture has no transparent pixel at all.</summary>
    public static bool IsSolid(Bitmap bitmap)
    {
        if (Pixels(bitmap) is not { } px) return true;
        for (var i = 3; i < px.Length; i += 4)
            if (px[i] != 255) return false;
        return true;
    }

    // The pixels of a 32-bit picture with alpha in the fourth byte; null for formats without alpha.
    private static byte[]? Pixels(Bitmap bitmap)
    {
        if (bitmap.Format is not { } format || format != PixelFormat.Bgra8888 && format != PixelFormat.Rgba8888) return null;
        var size = bitmap.PixelSize;
        var px = new byte[size.Width * size.Height * 4];
        var handle = GCHandle.Alloc(px, GCHandleType.Pinned);
        try { bitmap.CopyPixels(new PixelRect(size), handle.AddrOfPinnedObject(), px.Length, size.Width * 4); }
        finally { handle.Free(); }
        return px;
    }
}
