/*
 * Builds player head pictures from skin PNGs and keeps every frame on screen up to date with them.
 * Head returns a frame showing a themed icon, and Load records that frame under its uuid, then
 * swaps in the bitmap from Cached. Cached hands out one shared fetch Task per uuid. FetchHead
 * decodes the skin through SkinHead and Write, and drops its cache entry when no head comes out.
 * The first Load subscribes Refresh to skin changes; Refresh evicts the entry and redraws the
 * frames still alive. ServerIcon reuses SkinHead to make a 64 by 64 PNG.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace MidnightLauncher.Ui;

/// <summary>
/// Pictures of players: the head taken out of their skin, cached per uuid.
/// </summary>
public static class Avatars
{
    /// <summary>
    /// Caching the Task rather than the bitmap lets requests for a uuid that is still loading share
    /// one fetch; every access goes through lock (Cache).
    /// </summary>
    static readonly Dictionary<string, Task<Bitmap>> Cache = [];

    /// <summary>
    /// Every frame showing a uuid's head, so a changed skin reaches them all.
    /// </summary>
    static readonly Dictionary<string, List<WeakReference<Border>>> Shown = [];
    /// <summary>
    /// Set on the first Load and never cleared, so Refresh is attached to SkinChanged only once.
    /// </summary>
    static bool Watching;

    /// <summary>
    /// A player's head, taken from their skin once it loads; a themed icon
    /// until then.
    /// </summary>
    public static Control Head(string uuid, double size, double radius = 5)
    {
        var steve = Icons.Themed(Resources.StringTable.Cb(), Resources.StringTable.BW(), size * 0.55, 2);
        var fallback = new Border { Width = size, Height = size, CornerRadius = new(radius),
                                    ClipToBounds = true, Child = steve };
        var frame = Ui.Classes(fallback, Resources.StringTable.bU());
        frame.CornerRadius = new(radius);

        // Load runs without being awaited; a null or empty uuid keeps the themed icon for good.
        if (!string.IsNullOrEmpty(uuid)) _ = Load(frame, uuid);
        return frame;
    }

    static async Task Load(Border frame, string uuid)
    {
        if (!Watching)
        {
            Watching = true;
            App.State.SkinChanged += Refresh;
        }

        if (!Shown.TryGetValue(uuid, out var views)) Shown[uuid] = views = [];
        // Frames that have been collected are pruned here, so the list doesn't grow with every
        // Head call.
        views.RemoveAll(reference => !reference.TryGetTarget(out _));
        views.Add(new(frame));
        Apply(frame, await Cached(uuid));
    }

    /// <summary>
    /// A player's skin changed: drop the cached head and redraw every frame
    /// still showing it.
    /// </summary>
    static async void Refresh(string uuid)
    {
        // Evicting first makes the Cached call below start a fresh FetchHead instead of returning
        // the stale task.
        lock (Cache) Cache.Remove(uuid);
        if (!Shown.TryGetValue(uuid, out var views)) return;
        views.RemoveAll(reference => !reference.TryGetTarget(out _));
        if (views.Count == 0)
        {
            Shown.Remove(uuid);
            return;
        }
        var bitmap = await Cached(uuid);
        foreach (var view in views.ToList())
            if (view.TryGetTarget(out var frame)) Apply(frame, bitmap);
    }

    static Task<Bitmap> Cached(string uuid)
    {
        lock (Cache)
        {
            if (!Cache.TryGetValue(uuid, out var cached))
            {
                cached = FetchHead(uuid);
                // A task that already finished with null is not stored, so the next request tries
                // again. The async case is covered by FetchHead removing its own entry.
                if (!cached.IsCompletedSuccessfully || cached.Result != null) Cache[uuid] = cached;
            }
            return cached;
        }
    }

    static void Apply(Border frame, Bitmap bitmap)
    {
        if (bitmap == null) return;
        var picture = new Image { Source = bitmap, Stretch = Stretch.Fill };
        RenderOptions.SetBitmapInterpolationMode(picture, BitmapInterpolationMode.None);
        frame.Child = picture;
    }

    static async Task<Bitmap> FetchHead(string uuid)
    {
        var (png, _) = await App.State.SkinAsync(uuid, true);
        var head = png == null ? null : HeadFromSkin(png);
        if (head == null) lock (Cache) Cache.Remove(uuid);
        return head;
    }

    public static Bitmap HeadFromSkin(byte[] png)
    {
        try
        {
            var head = SkinHead(png, out int n);
            return head == null ? null : Write(head, n);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The server-list row's icon: a 64 by 64 head, nearest-neighbour
    /// downsampled from the skin's, hat and all.
    /// </summary>
    public static byte[] ServerIcon(byte[] png)
    {
        try
        {
            var head = SkinHead(png, out int n);
            if (head == null) return null;

            var icon = new uint[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                    icon[y * 64 + x] = head[y * n / 64 * n + x * n / 64];

            using var bitmap = Write(icon, 64);
            using var stream = new MemoryStream();
            bitmap.Save(stream);
            return stream.ToArray();
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// HeadFromSkin's pixels at the skin's own size, without its bitmap.
    /// </summary>
    static unsafe uint[] SkinHead(byte[] png, out int n)
    {
        using var stream = new MemoryStream(png);
        using var bitmap = new Bitmap(stream);

        int w = bitmap.PixelSize.Width;
        // A 64-wide skin gives scale 1 and an 8-pixel head; a 128-wide one gives scale 2 and 16.
        // Widths under 64 give scale 0 and return null.
        int scale = w / 64;
        n = 8 * scale;
        if (scale < 1 || bitmap.PixelSize.Height < 16 * scale) return null;

        var px = new uint[w * bitmap.PixelSize.Height];
        fixed (uint* p = px) bitmap.CopyPixels(new(bitmap.PixelSize), (IntPtr)p, px.Length * 4, w * 4);

        // On legacy skins (height 32 per scale) where SkinPreview.RegionOpaque reports that area
        // opaque, the hat layer is ignored and only the face is drawn.
        bool opaqueLegacy = bitmap.PixelSize.Height == 32 * scale
                            && SkinPreview.RegionOpaque(px, w, 32 * scale, 0, 64 * scale, 16 * scale);

        var head = new uint[n * n];
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                // The face sits at (8,8) and the hat layer at (40,8), both in 64-wide skin units.
                // A hat pixel replaces the face only when its alpha is above 128.
                uint face  = px[(8 * scale + y) * w + 8 * scale + x] | 0xFF000000;
                uint layer = px[(8 * scale + y) * w + 40 * scale + x];
                head[y * n + x] = !opaqueLegacy && (layer >> 24) > 128 ? layer | 0xFF000000 : face;
            }
        }

        return head;
    }

    static unsafe WriteableBitmap Write(uint[] head, int n)
    {
        // Every pixel SkinHead yields has full alpha, so storing it as premultiplied BGRA shows
        // its colour unchanged.
        var bitmap = new WriteableBitmap(new(n, n), new(96, 96),
                                         Avalonia.Platform.PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (var frame = bitmap.Lock())
        fixed (uint* p = head)
            Buffer.MemoryCopy(p, (void*)frame.Address, (long)frame.RowBytes * n, head.Length * 4);
        return bitmap;
    }
}
