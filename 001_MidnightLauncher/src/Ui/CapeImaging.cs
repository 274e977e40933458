/*
 * Converts PNG bytes to and from CapeDocument pixel grids for capes and elytra, and composes
 * pictures onto their texture layouts with SkiaSharp. Each pixel is a 32-bit ARGB uint with alpha
 * in the top byte and blue in the low byte. Load and the placing methods unpack SKColor values
 * into that form, and Encode copies the same words out as Bgra8888 bytes. Layout positions are
 * counted in cells of a 64-wide texture and multiplied by the document's Scale to get pixels.
 * Place builds a new cape and feathers its edges, PlaceOn paints onto an existing document and
 * hands split-wing elytra to PlaceElytra, and CapeOnWings copies cape faces onto the wing layout.
 */
using System;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace MidnightLauncher.Ui;

public static class CapeImaging
{
    /// <summary>
    /// Accepted cape widths in pixels; IsCapeTexture checks against this list and expects a height
    /// of half the width.
    /// </summary>
    public static readonly int[] Widths = { 64, 128, 256, 512, 1024 };
    public const int MaxUploadBytes = 1 << 20;

    public static CapeDocument? Load(byte[] png, PaintKind kind = PaintKind.Cape)
    {
        using var source = SKBitmap.Decode(png);
        if (source is null) return null;
        int iw = source.Width, ih = source.Height;
        // A 22×17 image is a cape cropped to its faces; it is put in a 64-wide document at the
        // top-left corner, and the rest stays as Blank made it.
        bool byGeometry = kind == PaintKind.Cape && iw == 22 && ih == 17;
        bool each = kind == PaintKind.Elytra && iw == ih;
        int width;
        if (byGeometry) width = 64;
        else
        {
            // Height must be width × Rows / 64, so Rows is the height in cells of a 64-wide
            // layout. For example, with 32 rows a 128-wide image must be 64 tall.
            if (ih * 64 != iw * PaintKinds.Rows(kind, each)) return null;
            if (!Array.Exists(PaintKinds.Widths(kind, each), w => w == iw)) return null;
            width = iw;
        }
        var doc = CapeDocument.Blank(width, kind, each);
        for (int y = 0; y < ih; y++)
            for (int x = 0; x < iw; x++)
            {
                var p = source.GetPixel(x, y);
                // Packs ARGB into one word, so the rows land at y × width even when the 22-wide
                // image is narrower than the 64-wide document.
                doc.Pixels[y * width + x] = ((uint)p.Alpha << 24) | ((uint)p.Red << 16) | ((uint)p.Green << 8) | p.Blue;
            }
        return doc;
    }

    /// <summary>
    /// Decides whether a document is still a bare template. Template pixels are ignored, and the
    /// result is true when at most one fiftieth of the other pixels have any alpha.
    /// </summary>
    public static bool IsLayout(CapeDocument doc)
    {
        int s = doc.Scale;
        int isLayout = 0, art = 0;
        for (int y = 0; y < doc.Height; y++)
            for (int x = 0; x < doc.Width; x++)
            {
                // Cell coordinates: pixel position divided by Scale, so the template regions below
                // are given in 64-wide units.
                int cx = x / s, cy = y / s;
                bool mast = doc.Kind == PaintKind.Elytra
                    ? cx >= 22 && cx < 46 && (cy < 22 || (doc.EachWing && cy >= 32 && cy < 54))
                    : (cx < 26 && cy < 23) || (cx >= 26 && cx < 42 && cy < 12);
                if (mast) isLayout++;
                else if (doc.Pixels[y * doc.Width + x] >> 24 != 0) art++;
            }
        // Integer division, so with 4000 non-template pixels up to 80 visible art pixels still
        // count as a layout.
        return art <= (doc.Width * doc.Height - isLayout) / 50;
    }

    public static bool IsCapeTexture(int w, int h) =>
        (w == 22 && h == 17) || (h * 2 == w && Array.Exists(Widths, v => v == w));

    /// <summary>
    /// The uint ARGB words are copied byte for byte into a Bgra8888 bitmap. On a little-endian
    /// machine each word is stored as B, G, R, A, which matches that format. Unpremul keeps the
    /// stored colour values as they are before PNG encoding.
    /// </summary>
    public static unsafe byte[] Encode(CapeDocument doc)
    {
        using var bmp = new SKBitmap(new SKImageInfo(doc.Width, doc.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        var bytes = MemoryMarshal.AsBytes(doc.Pixels.AsSpan());
        bytes.CopyTo(new Span<byte>((void*)bmp.GetPixels(), bytes.Length));
        using var image = SKImage.FromBitmap(bmp);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Nearest-neighbour resize by integer division. From 128 to 64 wide, target column 5 reads
    /// source column 5 × 128 / 64 = 10.
    /// </summary>
    public static CapeDocument Resize(CapeDocument doc, int width)
    {
        var result = CapeDocument.Blank(width, doc.Kind, doc.EachWing);
        for (int y = 0; y < result.Height; y++)
        {
            int source = y * doc.Height / result.Height;
            for (int x = 0; x < width; x++)
                result.Pixels[y * width + x] = doc.Pixels[source * doc.Width + x * doc.Width / width];
        }
        return result;
    }

    /// <summary>
    /// Keeps the last width in list order whose main face, at that width's scale, is no more than
    /// 1.25 times the picture in both directions. If none fits, it falls back to the first width.
    /// For a 10×16-cell face and a 40×64 picture, scale 4 gives 40×64, which fits within 50×80.
    /// </summary>
    public static int SuggestWidth(int pictureWidth, int pictureHeight, PaintKind kind = PaintKind.Cape)
    {
        (int X, int Y, int W, int H) = PaintKinds.Faces(kind).Item1;
        var widths = PaintKinds.Widths(kind, false);
        int best = widths[0];
        foreach (int width in widths)
        {
            int scale = width / 64;
            if (W * scale <= pictureWidth * 1.25 && H * scale <= pictureHeight * 1.25) best = width;
        }
        return best;
    }

    /// <summary>
    /// Paints the decoded picture into the main face of an existing document, and into the mirror
    /// face when alsoOther is set. Returns null only when the picture can't be decoded. background
    /// is an ARGB word in the same layout as the pixels.
    /// </summary>
    public static unsafe CapeDocument? PlaceOn(CapeDocument onto, byte[] artwork, CapeFit fit, double offset,
                                               bool alsoOther, uint background)
    {
        using var pictureData = SKBitmap.Decode(artwork);
        if (pictureData is null) return null;
        int scale = onto.Scale;
        var faces = PaintKinds.Faces(onto.Kind);
        (int x, int y, int w, int h) main = faces.Item1, mirror = faces.Item2;
        // Documents with separate wings need the two-wing layout, so they leave before any surface
        // is built here.
        if (onto.EachWing) return PlaceElytra(onto, pictureData, fit, offset, alsoOther, background);
        using var background_ = new SKBitmap(new SKImageInfo(onto.Width, onto.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        var mine = MemoryMarshal.AsBytes(onto.Pixels.AsSpan());
        mine.CopyTo(new Span<byte>((void*)background_.GetPixels(), mine.Length));

        using var surface = SKSurface.Create(new SKImageInfo(onto.Width, onto.Height,
            SKColorType.Bgra8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        // Src blending writes the existing pixels exactly, alpha included, instead of blending
        // them over the cleared canvas.
        using (var backdrop = new SKPaint { BlendMode = SKBlendMode.Src })
            canvas.DrawBitmap(background_, 0, 0, backdrop);

        // Face rectangles in pixels. For a main face at cell (1,1) sized 10×16 with scale 2, slot
        // spans 2,2 to 22,34.
        var slot = new SKRect(main.x * scale, main.y * scale, (main.x + main.w) * scale, (main.y + main.h) * scale);
        var mirrorSlot = new SKRect(mirror.x * scale, mirror.y * scale,
            (mirror.x + mirror.w) * scale, (mirror.y + mirror.h) * scale);
        using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
        var backgroundColor = new SKColor((byte)(background >> 16), (byte)(background >> 8), (byte)background, (byte)(background >> 24));
        float ratio = slot.Width / slot.Height;

        SKRect source, destination;
        // Cover fills the slot by cropping the picture to the slot's aspect ratio. The offset,
        // clamped to −1..1, slides the crop from the start (−1) through the centre (0) to the far
        // end (1). With a 300×160 picture and a ratio of 0.625, crop is 100 and x0 is 0, 100 or
        // 200.
        if (fit == CapeFit.Cover)
        {
            float pw = pictureData.Width, ph = pictureData.Height;
            if (pw / ph > ratio)
            {
                float crop = ph * ratio;
                float x0 = (float)((pw - crop) / 2 * (1 + Math.Clamp(offset, -1, 1)));
                source = new SKRect(x0, 0, x0 + crop, ph);
            }
            else
            {
                float crop = pw / ratio;
                float y0 = (float)((ph - crop) / 2 * (1 + Math.Clamp(offset, -1, 1)));
                source = new SKRect(0, y0, pw, y0 + crop);
            }
            destination = slot;
        }
        else
        {
            source = new SKRect(0, 0, pictureData.Width, pictureData.Height);
            // Contain scales the whole picture to fit inside the slot and centres it, leaving
            // bands at the sides or top and bottom.
            float scaleFit = Math.Min(slot.Width / pictureData.Width, slot.Height / pictureData.Height);
            float dw = pictureData.Width * scaleFit, dh = pictureData.Height * scaleFit;
            destination = SKRect.Create(slot.MidX - dw / 2, slot.MidY - dh / 2, dw, dh);
            // Src makes the background colour replace the old face pixels, including their alpha,
            // so no old art shows through the bands.
            using var fillPaint = new SKPaint { Color = backgroundColor, BlendMode = SKBlendMode.Src };
            canvas.DrawRect(slot, fillPaint);
            if (alsoOther) canvas.DrawRect(mirrorSlot, fillPaint);
        }
        canvas.Save();
        // The clip keeps antialiased or cropped edges from spilling onto neighbouring template
        // cells.
        canvas.ClipRect(slot);
        canvas.DrawBitmap(pictureData, source, destination, paint);
        canvas.Restore();
        if (alsoOther)
        {
            canvas.Save();
            canvas.ClipRect(mirrorSlot);
            // A horizontal flip about the mirror slot's centre. The destination keeps the same
            // offset from the slot's left edge, so the copy lands mirrored within the mirror face.
            canvas.Scale(-1, 1, mirrorSlot.MidX, 0);
            canvas.DrawBitmap(pictureData, source,
                new SKRect(mirrorSlot.Left + (destination.Left - slot.Left), destination.Top,
                           mirrorSlot.Left + (destination.Right - slot.Left), destination.Bottom), paint);
            canvas.Restore();
        }
        using var image = surface.Snapshot();
        using var bitmap = SKBitmap.FromImage(image);
        // Reads the surface back through GetPixel, which yields unpremultiplied colours, and
        // repacks them as ARGB words.
        var result = CapeDocument.Blank(onto.Width, onto.Kind, false);
        for (int y = 0; y < result.Height; y++)
            for (int x = 0; x < onto.Width; x++)
            {
                var p = bitmap.GetPixel(x, y);
                result.Pixels[y * onto.Width + x] = ((uint)p.Alpha << 24) | ((uint)p.Red << 16) | ((uint)p.Green << 8) | p.Blue;
            }
        return result;
    }

    /// <summary>
    /// Spreads one picture over a canvas two wings wide (20×20 cells), then copies the left half
    /// onto the wing at cell row 2 and the right half onto the wing at cell row 34. Both go to cell
    /// column 36, and with alsoOther a horizontally flipped copy goes to column 24.
    /// </summary>
    static CapeDocument? PlaceElytra(CapeDocument onto, SKBitmap source, CapeFit fit, double offset,
                                     bool alsoOther, uint background)
    {
        int scale = onto.Scale;
        int wingWidth = 10 * scale, height = 20 * scale;
        var bgColor = new SKColor((byte)(background >> 16), (byte)(background >> 8), (byte)background, (byte)(background >> 24));
        using var backdropSurface = SKSurface.Create(new SKImageInfo(2 * wingWidth, height,
            SKColorType.Bgra8888, SKAlphaType.Premul));
        // In Contain mode the whole backdrop starts as the background colour. In Cover mode it starts
        // transparent, so the blending in Paste keeps the underlying art where the picture is
        // absent.
        backdropSurface.Canvas.Clear(fit == CapeFit.Contain ? bgColor : SKColors.Transparent);
        using (var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true })
        {
            float ratio = 2f * wingWidth / height;
            float sw = source.Width, sh = source.Height;
            SKRect picture, slot = new(0, 0, 2 * wingWidth, height);
            if (fit == CapeFit.Cover)
            {
                if (sw / sh > ratio)
                {
                    float crop = sh * ratio;
                    float x0 = (float)((sw - crop) / 2 * (1 + Math.Clamp(offset, -1, 1)));
                    picture = new SKRect(x0, 0, x0 + crop, sh);
                }
                else
                {
                    float crop = sw / ratio;
                    float y0 = (float)((sh - crop) / 2 * (1 + Math.Clamp(offset, -1, 1)));
                    picture = new SKRect(0, y0, sw, y0 + crop);
                }
            }
            else
            {
                picture = new SKRect(0, 0, sw, sh);
                // Contain fits the picture into the whole two-wing canvas and centres it on the
                // seam between the wings, at x = wingWidth.
                float s = Math.Min(2 * wingWidth / sw, height / sh);
                slot = SKRect.Create(wingWidth - sw * s / 2f, height / 2f - sh * s / 2f,
                                     sw * s, sh * s);
            }
            backdropSurface.Canvas.DrawBitmap(source, picture, slot, paint);
        }
        using var imageD = backdropSurface.Snapshot();
        using var backdrop = SKBitmap.FromImage(imageD);
        var result = CapeDocument.Blank(onto.Width, onto.Kind, true);
        // Starts from a copy of the existing pixels, because Paste blends over whatever is already
        // there.
        Array.Copy(onto.Pixels, result.Pixels, onto.Pixels.Length);
        foreach (var (wing, guideY) in new[] { (0, 0), (1, 32) })
        {
            int originX = wing * wingWidth;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < wingWidth; x++)
                {
                    uint pixel = At(originX + x, y);
                    Paste(36 * scale + x, (guideY + 2) * scale + y, pixel);
                    if (alsoOther)
                        Paste(24 * scale + (wingWidth - 1 - x), (guideY + 2) * scale + y, pixel);
                }
        }
        return result;

        uint At(int x, int y) { var p = backdrop.GetPixel(x, y); return ((uint)p.Alpha << 24) | ((uint)p.Red << 16) | ((uint)p.Green << 8) | p.Blue; }
        void Paste(int x, int y, uint add)
        {
            int i = y * result.Width + x;
            uint b = result.Pixels[i], a = add >> 24;
            // In Contain mode, or when the new pixel is opaque or the target is empty, the new pixel
            // replaces the target. A transparent new pixel over an empty target leaves it as it
            // is.
            if (fit == CapeFit.Contain || a == 255 || (b >> 24) == 0)
            {
                result.Pixels[i] = fit == CapeFit.Contain || a > 0 ? add : b;
                return;
            }
            if (a == 0) return;
            // In Cover mode a partly transparent pixel over existing art is alpha-blended and the
            // result is opaque. For example, alpha 128 with red 255 over red 0 gives about 128.
            result.Pixels[i] = 0xFF000000u | C(16) << 16 | C(8) << 8 | C(0);
            uint C(int shift) => (uint)Math.Round(((add >> shift) & 0xFF) * (a / 255d)
                                                  + ((b >> shift) & 0xFF) * (1 - a / 255d));
        }
    }

    /// <summary>
    /// Copies the faces of a cape PNG onto a copy of the wing document, stretching each cape face
    /// to its wing face. Returns null if the PNG doesn't load as a cape.
    /// </summary>
    public static CapeDocument? CapeOnWings(CapeDocument wings, byte[] capePng)
    {
        var cape = Load(capePng, PaintKind.Cape);
        if (cape is null) return null;
        var result = CapeDocument.Blank(wings.Width, wings.Kind, wings.EachWing);
        Array.Copy(wings.Pixels, result.Pixels, wings.Pixels.Length);
        int sw = cape.Scale, sr = result.Scale;
        // (srcX, srcY, srcW, srcH, dstX, dstY, dstW, dstH)
        (int sx, int sy, int sw_, int sh, int dx, int dy, int dw, int dh)[] mappings =
        {
            (1, 0, 10, 1, 24, 0, 10, 2),
            (11, 0, 10, 1, 34, 0, 10, 2),
            (0, 1, 1, 16, 22, 2, 2, 20),
            (11, 1, 1, 16, 34, 2, 2, 20),
            (1, 1, 10, 16, 36, 2, 10, 20),
            (12, 1, 10, 16, 24, 2, 10, 20),
        };
        // Split-wing documents get the same faces at both the top layout and the layout 32 cells
        // lower.
        foreach (int oy in result.EachWing ? new[] { 0, 32 } : new[] { 0 })
            foreach (var m in mappings)
                for (int y = 0; y < m.dh * sr; y++)
                {
                    // Nearest-neighbour sampling across scales. For a 64-wide cape (scale 1) onto
                    // a 128-wide wing (scale 2), the first mapping has 4 target rows that all read
                    // source row 0, and each source column is used twice.
                    int sourceY = m.sy * sw + y * m.sh * sw / (m.dh * sr);
                    for (int x = 0; x < m.dw * sr; x++)
                    {
                        int sourceX = m.sx * sw + x * m.sw_ * sw / (m.dw * sr);
                        result.Pixels[((m.dy + oy) * sr + y) * result.Width + (m.dx * sr + x)] =
                            cape.Pixels[sourceY * cape.Width + sourceX];
                    }
                }
        // Marks the result as changed, since it differs from the wings it was copied from.
        result.Dirty = true;
        return result;
    }

    /// <summary>
    /// Builds a new cape of the given width, half as tall, with the picture on the front face
    /// (cells 1,1 to 11,17). With alsoInside a flipped copy goes on the face at cells 12,1 to
    /// 22,17. Edges are then filled in by Feather. Returns null if the picture can't be decoded.
    /// </summary>
    public static CapeDocument? Place(byte[] artwork, int width, CapeFit fit, double offset,
                                      bool alsoInside, uint background)
    {
        using var pictureData = SKBitmap.Decode(artwork);
        if (pictureData is null) return null;
        // Cell size in pixels: a 256-wide cape has scale 4.
        int scale = width / 64;

        using var surface = SKSurface.Create(new SKImageInfo(width, width / 2,
            SKColorType.Bgra8888, SKAlphaType.Unpremul));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        var slot = new SKRect(scale, scale, 11 * scale, 17 * scale);
        var mirrorSlot = new SKRect(12 * scale, scale, 22 * scale, 17 * scale);
        using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
        var backgroundColor = new SKColor((byte)(background >> 16), (byte)(background >> 8), (byte)background, (byte)(background >> 24));
        float ratio = slot.Width / slot.Height;

        SKRect source, destination;
        if (fit == CapeFit.Cover)
        {
            float pw = pictureData.Width, ph = pictureData.Height;
            if (pw / ph > ratio)
            {
                float crop = ph * ratio;
                float x0 = (float)((pw - crop) / 2 * (1 + Math.Clamp(offset, -1, 1)));
                source = new SKRect(x0, 0, x0 + crop, ph);
            }
            else
            {
                float crop = pw / ratio;
                float y0 = (float)((ph - crop) / 2 * (1 + Math.Clamp(offset, -1, 1)));
                source = new SKRect(0, y0, pw, y0 + crop);
            }
            destination = slot;
        }
        else
        {
            source = new SKRect(0, 0, pictureData.Width, pictureData.Height);
            float scaleFit = Math.Min(slot.Width / pictureData.Width, slot.Height / pictureData.Height);
            float dw = pictureData.Width * scaleFit, dh = pictureData.Height * scaleFit;
            destination = SKRect.Create(slot.MidX - dw / 2, slot.MidY - dh / 2, dw, dh);
            // The surface was cleared to transparent, so the default blend here just lays the
            // background colour into the slots.
            using var fillPaint = new SKPaint { Color = backgroundColor };
            canvas.DrawRect(slot, fillPaint);
            if (alsoInside) canvas.DrawRect(mirrorSlot, fillPaint);
        }
        canvas.DrawBitmap(pictureData, source, destination, paint);
        if (alsoInside)
        {
            canvas.Save();
            canvas.Scale(-1, 1, mirrorSlot.MidX, 0);
            canvas.DrawBitmap(pictureData, source,
                new SKRect(mirrorSlot.Left + (destination.Left - slot.Left), destination.Top,
                           mirrorSlot.Left + (destination.Right - slot.Left), destination.Bottom), paint);
            canvas.Restore();
        }

        using var image = surface.Snapshot();
        using var bitmap = SKBitmap.FromImage(image);
        var result = CapeDocument.Blank(width, PaintKind.Cape, false);
        for (int y = 0; y < result.Height; y++)
            for (int x = 0; x < width; x++)
            {
                var p = bitmap.GetPixel(x, y);
                result.Pixels[y * width + x] = ((uint)p.Alpha << 24) | ((uint)p.Red << 16) | ((uint)p.Green << 8) | p.Blue;
            }

        // Must run after the pixels are read back, because Feather works on the document's array
        // and not on the surface.
        Feather(result, alsoInside);
        return result;
    }

    /// <summary>
    /// Fills the border around the front face by repeating the face's edge pixels outward. Unless
    /// the inside face was painted, it also fills the inside face's transparent pixels with a
    /// darkened average of the front face.
    /// </summary>
    static void Feather(CapeDocument doc, bool interior)
    {
        int s = doc.Scale, W = doc.Width;
        for (int x = 0; x < 10 * s; x++)
            for (int d = 0; d < s; d++)
            {
                // The strip above the front face repeats the face's first row. The strip at
                // columns 11s to 21s repeats the face's last row.
                Paste(s + x, d, At(s + x, s));
                Paste((11 * s) + x, d, At(s + x, 17 * s - 1));
            }
        for (int y = 0; y < 16 * s; y++)
            for (int d = 0; d < s; d++)
            {
                // The columns left and right of the front face repeat its first and last columns,
                // one cell wide.
                Paste(d, s + y, At(s, s + y));
                Paste((11 * s) + d, s + y, At(11 * s - 1, s + y));
            }
        if (interior)
            return;

        long sum_r = 0, sum_g = 0, sum_b = 0, n = 0;
        // Samples every s/2 pixels, at least every pixel, and skips fully transparent ones, so the
        // average reflects only visible art.
        for (int y = s; y < 17 * s; y += Math.Max(1, s / 2))
            for (int x = s; x < 11 * s; x += Math.Max(1, s / 2))
            {
                uint pixel = At(x, y);
                if ((pixel >> 24) == 0)
                    continue;
                sum_r += (pixel >> 16) & 0xFF;
                sum_g += (pixel >> 8) & 0xFF;
                sum_b += pixel & 0xFF;
                n++;
            }
        if (n > 0)
        {
            // The average is taken at 45% brightness and made opaque. An average red of 200
            // becomes 90.
            uint dim = 0xFF000000u
                     | (uint)(sum_r / n * 0.45) << 16
                     | (uint)(sum_g / n * 0.45) << 8
                     | (uint)(sum_b / n * 0.45);
            // Only transparent pixels of the inside face are filled, so any art already there is
            // kept.
            for (int y = s; y < 17 * s; y++)
                for (int x = 12 * s; x < 22 * s; x++)
                    if ((At(x, y) >> 24) == 0)
                        Paste(x, y, dim);
        }

        uint At(int x, int y) => doc.Pixels[y * W + x];
        void Paste(int x, int y, uint value) => doc.Pixels[y * W + x] = value;
    }

    /// <summary>The picture's own pixel size, from its header alone (no full decode).</summary>
    public static (int Width, int Height)? SizeOf(byte[] picture)
    {
        // Returns null when SkiaSharp finds no codec for the bytes.
        using var codec = SKCodec.Create(new SKMemoryStream(picture));
        return codec is null ? null : (codec.Info.Width, codec.Info.Height);
    }
}
