/*
 * Loads web images in the background, caches them on disk and turns them into avatar or thumbnail
 * controls. Box asks GetAsync for a decoded bitmap. GetAsync keeps one Load task per URL and
 * decode width. Load gets its bytes through GetBytesAsync, which merges concurrent requests for
 * the same URL into one LoadBytes call. The bytes come from a local file, the disk cache or the
 * shared HTTP client, in that order. Init must run before the first load for disk caching to
 * happen; until then every download goes to the network and nothing is saved.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Midnight.Launcher.Content;
using static Midnight.Launcher.Net.Http;
using SkiaSharp;

namespace MidnightLauncher.Ui;

// Лениво подтягивает картинки из сети (аватар, иконки мод-проекта) с дисковым кэшем: Page создаётся
// с пустой картинкой, а декод+загрузка идут в фоне – так карточки отображаются мгновенно и без скачков.
public static class WebImages
{
    private static string cacheFolder;

    /// <summary>
    /// Stores the cache in a WebImages subfolder of the given path. Any load that starts before
    /// this call skips the disk cache.
    /// </summary>
    public static void Init(string cacheFolder)
    {
        WebImages.cacheFolder = Path.Combine(cacheFolder, nameof(WebImages));
    }

    public static Task<Bitmap?> GetAsync(string url, int decodeWidth)
    {
        // The key includes the width, so one URL decoded at 80 and at 96 pixels gets two separate
        // cache entries. A finished task stays in the map, so later calls with the same key return
        // its bitmap at once.
        string key = url + "@" + decodeWidth;
        lock (Img)
        {
            if (!Img.TryGetValue(key, out var t))
                Img[key] = t = Load(url, decodeWidth);
            return t;
        }
    }

    public static Task<byte[]?> GetBytesAsync(string url)
    {
        lock (Bytes)
        {
            if (!Bytes.TryGetValue(url, out var task))
            {
                Bytes[url] = task = LoadBytes(url);
                // Removing the entry once the task finishes means this map only merges requests
                // that overlap in time. Later requests read the disk cache again.
                task.ContinueWith(_ => { lock (Bytes) Bytes.Remove(url); }, TaskScheduler.Default);
            }

            return task;
        }
    }

    private static async Task<byte[]?> LoadBytes(string url)
    {
        try
        {
            // The cache file name is the hex SHA-1 of the URL's UTF-8 bytes, so any URL becomes a
            // valid file name of fixed length.
            string? file = cacheFolder == null ? null : Path.Combine(cacheFolder, Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))));
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile)
                return await File.ReadAllBytesAsync(uri.LocalPath);

            if (file != null && File.Exists(file))
                return await File.ReadAllBytesAsync(file);

            byte[] bytes = await Client.GetByteArrayAsync(url);

            if (file != null)
            {
                Directory.CreateDirectory(cacheFolder!);
                await File.WriteAllBytesAsync(file, bytes);
            }

            return bytes;
        }
        catch
        {
            // Any failure, whether a bad URL, a network error or an I/O error, gives null, and
            // callers show the fallback for null.
            return null;
        }
    }

    private static async Task<Bitmap?> Load(string url, int decodeWidth)
    {
        try
        {
            byte[]? bytes = await GetBytesAsync(url);

            if (bytes == null)
                return null;

            var result = await Task.Run(() =>
            {
                // Only data whose first byte is 'G' or 'R' is probed for frames, as GIF and RIFF
                // files begin with those letters. The URL is marked animated before the bitmap
                // task finishes, so WithImage already sees the flag.
                if (bytes.Length > 6 && (bytes[0] == (byte)'G' || bytes[0] == (byte)'R'))
                {
                    try
                    {
                        using var codec = SKCodec.Create(SKData.CreateCopy(bytes));
                        if (codec?.FrameCount > 1)
                            Animated[url] = true;
                    }
                    catch (Exception)
                    {
                        // не распарсился – рисуем статикой.
                    }
                }

                using var ms = new MemoryStream(bytes);
                try
                {
                    return Bitmap.DecodeToWidth(ms, decodeWidth);
                }
                catch (Exception)
                {
                    // If decoding at the target width throws, the stream is rewound and decoded at
                    // full size.
                    ms.Position = 0;
                    return new Bitmap(ms);
                }
            });
            return result;
        }
        catch
        {
            return null;
        }
    }

    public static Control Box(string url, double size, double radius, string fallbackIcon)
    {
        var border = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(radius),
            ClipToBounds = true
        }.Classes(StyleClass.CardThumb);

        // The clip geometry is rebuilt on every size change, so the rounded corners follow the
        // border's actual bounds.
        border.SizeChanged += (_, _) => border.Clip = new RectangleGeometry(new Rect(border.Bounds.Size), radius, radius);

        if (string.IsNullOrEmpty(url))
        {
            border.Child = Fallback();
        }
        else
        {
            // Images are decoded at twice the display size for sharpness on high-density screens,
            // so size 48 decodes at 96 pixels. A bitmap already in memory is placed right away,
            // with no async hop.
            var task = GetAsync(url, (int)(size * 2));
            if (task.IsCompletedSuccessfully)
            {
                border.Child = task.Result is { } bitmap ? WithImage(url, bitmap, (int)(size * 2)) : Fallback();
            }
            else
            {
                Resolve(border, task, Fallback, url, (int)(size * 2));
            }
        }

        return border;

        Control Fallback() => Icons.Themed(fallbackIcon, StyleClass.IconSoft, size * 0.45);
    }

    public static Control ProjectBox(string? url, string? projectId, string title, double size, double radius, string fallbackIcon)
    {
        if (!string.IsNullOrEmpty(url))
            return Box(url, size, radius, fallbackIcon);

        var placeholder = new ContentControl { Content = Letter(title, size, radius), Width = size, Height = size };
        // The first letter of the title stays on screen until the project icon lookup returns a
        // URL. If it returns null, the letter stays.
        Resolve(placeholder, projectId, size, radius, fallbackIcon);
        return placeholder;
    }

    private static async Task Resolve(ContentControl holder, string? projectId, double size, double radius, string fallbackIcon)
    {
        string? url = await JarIcons.ForProjectAsync(projectId, App.Paths.Cache);
        if (url != null)
            holder.Content = Box(new Uri(url).AbsoluteUri, size, radius, fallbackIcon);
    }

    private static Control Letter(string title, double size, double radius)
    {
        var text = new TextBlock
        {
            Text = title.Trim().Length > 0 ? char.ToUpperInvariant(title.Trim()[0]).ToString() : "·",
            FontSize = size * 0.42,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Binding to the theme resource keeps the letter colour in step when the theme changes.
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable(Theme.IconSoft));

        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(radius),
            Child = text
        }.Classes(StyleClass.CardThumb);
    }

    private static async Task Resolve(Border border, Task<Bitmap?> task, Func<Control> fallback, string url, int decodeWidth)
    {
        long start = Environment.TickCount64;
        Bitmap? bitmap = await task;

        if (bitmap == null)
        {
            border.Child = fallback();
            return;
        }

        border.Child = WithImage(url, bitmap, decodeWidth);

        // быстрое уже в памяти – без лишней мигалки.
        if (Environment.TickCount64 - start > 250)
            Ui.FadeIn(border.Child);
    }

    private static Control WithImage(string url, Bitmap bitmap, int decodeWidth)
    {
        if (!Animated.ContainsKey(url))
            return new Image { Source = bitmap, Stretch = Stretch.UniformToFill };

        // The static bitmap is shown as the first frame while WrapAnimated loads the full
        // animation from the raw bytes.
        var image = new AnimatedImage { Source = bitmap, Stretch = Stretch.UniformToFill, StretchDirection = StretchDirection.Both };
        WrapAnimated(image, url, decodeWidth);
        return image;
    }

    private static async Task WrapAnimated(AnimatedImage image, string url, int decodeWidth)
    {
        byte[]? bytes = await GetBytesAsync(url);
        if (bytes == null)
            return;

        await image.LoadAsync(bytes, decodeWidth);
    }

    private static readonly Dictionary<string, Task<Bitmap?>> Img = new();
    private static readonly Dictionary<string, Task<byte[]?>> Bytes = new();
    private static readonly ConcurrentDictionary<string, bool> Animated = new();
}
