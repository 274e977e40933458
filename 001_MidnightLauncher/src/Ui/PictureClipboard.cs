using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace MidnightLauncher.Ui;

/// <summary>Puts a picture on the clipboard, laid over a solid colour so apps that drop alpha don't show black.</summary>
public static class PictureClipboard
{
    /// <summary>False when there is no clipboard, the bytes are no picture, or the clipboard refuses it.</summary>
    public static async Task<bool> CopyAsync(TopLevel? top, byte[] png, Color background)
    {
        if (top?.Clipboard is not { } clipboard) return false;
        try
        {
            using var picture = SKBitmap.Decode(png);
            if (picture == null) return false;
            using var flat = new SKBitmap(picture.Width, picture.Height);
            using (var canvas = new SKCanvas(flat))
            {
                canvas.Clear(new SKColor(background.R, background.G, background.B));
                canvas.DrawBitmap(picture, 0, 0);
            }
            using var data = flat.Encode(SKEncodedImageFormat.Png, 100);
            using var stream = new MemoryStream(data.ToArray());
            await clipboard.SetBitmapAsync(new Bitmap(stream));
            return true;
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or IOException)
        {
            return false;
        }
    }
}
