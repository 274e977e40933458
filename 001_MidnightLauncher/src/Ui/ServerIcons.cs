/*
 * Removes a soft halo from a PNG icon by clearing partly transparent pixels connected to the image
 * edge. The image is changed only when its four corners are nearly clear and at least 6% of pixels
 * are partly transparent. A fill starting from every edge pixel spreads through pixels below alpha
 * 230 and stops at more opaque ones. Reached pixels become fully transparent, so see-through areas
 * enclosed by solid pixels are kept. Small or undecodable images, and any exception, return the
 * input bytes unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace MidnightLauncher.Ui;
public static class ServerIcons
{
    private const byte THRESHOLD = 230;
    public static byte[] WithoutGlow(byte[] png)
    {
        try
        {
            using var input = SKBitmap.Decode(png);
            if (input == null || input.Width < 8 || input.Height < 8)
            {
                return png;
            }
            var width = input.Width;
            var height = input.Height;
            // Pixels are row-major: index y * width + x.
            var pixels = input.Pixels;
            // Only strip when the corners are transparent and a noticeable share of pixels is semi-transparent.
            var border = new[] { 0, width - 1, (height - 1) * width, height * width - 1 };
            // The four indices are the corners; on 16 by 16 they are 0, 15, 240 and 255.
            var clean = border.All(i => pixels[i].Alpha < 16);
            var covered = pixels.Count(p => p.Alpha > 8 && p.Alpha < THRESHOLD);
            // Integer math: 32 by 32 gives 1024 * 6 / 100 = 61 pixels needed.
            if (!clean || covered < width * height * 6 / 100)
            {
                return png;
            }
            var outside = new bool[width * height];
            // An explicit stack avoids deep recursion on large images; a pixel may be pushed more
            // than once, and the check below skips repeats.
            var stack = new Stack<int>();
            for (var x = 0; x < width; x++)
            {
                stack.Push(x);
                stack.Push((height - 1) * width + x);
            }
            for (var y = 0; y < height; y++)
            {
                stack.Push(y * width);
                stack.Push(y * width + width - 1);
            }
            while (stack.Count > 0)
            {
                var index = stack.Pop();
                if (outside[index] || pixels[index].Alpha >= THRESHOLD)
                {
                    continue;
                }
                outside[index] = true;
                // Neighbours are the four edge-adjacent pixels; diagonal steps are not followed.
                var x = index % width;
                var y = index / width;
                if (x > 0) stack.Push(index - 1);
                if (x < width - 1) stack.Push(index + 1);
                if (y > 0) stack.Push(index - width);
                if (y < height - 1) stack.Push(index + width);
            }
            for (var i = 0; i < pixels.Length; i++)
            {
                if (outside[i])
                {
                    pixels[i] = SKColors.Transparent;
                }
            }
            // Writes the edited array back to the bitmap before encoding.
            input.Pixels = pixels;
            using var image = SKImage.FromBitmap(input);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }
        catch (Exception)
        {
            return png;
        }
    }
}
