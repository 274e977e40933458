using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using MidnightLauncher.Design;
using Midnight.Launcher;
using Resources;
using SkiaSharp;

namespace MidnightLauncher.Shell;

/// <summary>
/// The launcher's decorative background. It must never stall or crash window
/// start-up, so it decodes off the UI thread. The user can use their own image,
/// pick a plain colour or the night sky.
/// </summary>
public sealed class Background : Panel
{
    // Ceiling on a custom wallpaper file.
    public const long MaxFileBytes = 40 * 1024 * 1024;

    private const int BlurTargetWidth = 1600;

    private readonly Image _image;
    private readonly Border _dim;
    private readonly Border _grain;
    private readonly HalloweenSky _sky;
    private readonly WinterSky _snow;
    private readonly AccountSwitching.StarfieldBackground _stars;
    private string _renderKey = "";
    private readonly TaskCompletionSource<bool> _firstFrame = new();
    private CancellationTokenSource? _animation;

    // Resolves once the first frame is in place.
    public Task FirstFrame => _firstFrame.Task;

    public Background()
    {
        _image = new Image
        {
            Stretch = Stretch.UniformToFill,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _dim = new Border { Background = Brushes.Black, IsHitTestVisible = false };
        _grain = new Border { IsHitTestVisible = false };
        _sky = new HalloweenSky { IsVisible = false };
        _snow = new WinterSky { IsVisible = false };
        _stars = new AccountSwitching.StarfieldBackground();
        ClipToBounds = true;
        IsHitTestVisible = false;
        base.Background = new SolidColorBrush(Tokens.Night);
        _grain.Background = Grain();
        Children.Add(_stars);
        Children.Add(_image);
        Children.Add(_grain);
        Children.Add(_sky);
        Children.Add(_snow);
        Children.Add(_dim);
    }

    private static IBrush Grain()
    {
        Avalonia.Media.Color c = Tokens.Night;
        return new LinearGradientBrush
        {
            StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative),
            EndPoint = new Avalonia.RelativePoint(0, 1, Avalonia.RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Tokens.WithAlpha(c, 0.32), 0.0),
                new GradientStop(Tokens.WithAlpha(c, 0.0), 0.22),
                new GradientStop(Tokens.WithAlpha(c, 0.0), 0.72),
                new GradientStop(Tokens.WithAlpha(c, 0.40), 1.0),
            },
        };
    }

    /// <summary>
    /// Playback state. While it is set the animation loop waits instead of
    /// decoding frames.
    /// </summary>
    public static bool Paused { get; set; }

    /// <summary>
    /// The mode that actually renders: an Image background that is not allowed or
    /// fails to resolve degrades to the sky rather than a flat void.
    /// </summary>
    public static BackgroundMode Effective(LauncherSettings s, bool allowed)
        => (s.Background == BackgroundMode.Custom &&
            (!allowed || s.BackgroundImage == null || !File.Exists(s.BackgroundImage)))
            ? BackgroundMode.Off
            : s.Background;

    public static bool Halloween(LauncherSettings s) => false;

    public void Apply(LauncherSettings s, string? cacheFolder, bool customAllowed)
    {
        BackgroundMode mode = Effective(s, customAllowed);
        bool halloween = Halloween(s) && mode == BackgroundMode.Scene;
        bool winter = !halloween && Winter.Themed(s) &&
                      mode is BackgroundMode.Scene or BackgroundMode.Off;
        if (winter)
        {
            // Winter uses the bundled winter scene, so a Sky choice is turned into Default here.
            mode = BackgroundMode.Scene;
        }
        string scene = halloween ? StringTable.mo() : winter ? StringTable.mO() : StringTable.mn();
        _sky.IsVisible = halloween;
        _sky.Moving = !s.ReduceMotion;
        _snow.IsVisible = winter;
        _snow.Moving = !s.ReduceMotion;
        // The key holds every input that changes the rendered picture; the theme style is included
        // so that a theme change causes a re-render.
        string key = $"{mode}|{s.BackgroundImage}|{s.BackgroundColor}|{s.BackgroundBlur:0.###}|{s.ReduceMotion}|{scene}|{Tokens.Style}";

        _dim.Opacity = mode is BackgroundMode.Scene or BackgroundMode.Custom
            ? Math.Clamp(s.BackgroundDim, 0, 0.85)
            : 0;
        _stars.IsVisible = mode == BackgroundMode.Off && Tokens.DrawSky;
        // Dim, star and sky-overlay settings are applied before this check, so they update every
        // call, even when nothing else has changed.
        if (key == _renderKey)
        {
            return;
        }
        _renderKey = key;
        // Re-tinted with the rest.
        _grain.Background = Grain();
        // Any running animation stops before the new mode is applied, so two loops never write to
        // the same Image.
        _animation?.Cancel();
        _animation = null;

        switch (mode)
        {
            case BackgroundMode.Solid:
                _image.Source = null;
                _grain.IsVisible = false;
                _firstFrame.TrySetResult(true);
                base.Background = Avalonia.Media.Color.TryParse(s.BackgroundColor, out var c)
                    ? new SolidColorBrush(c)
                    : new SolidColorBrush(Tokens.Sidebar);
                break;

            case BackgroundMode.Off:
                _image.Source = null;
                _grain.IsVisible = false;
                _firstFrame.TrySetResult(true);
                base.Background = new SolidColorBrush(Tokens.Night);
                break;

            default:
                _grain.IsVisible = true;
                base.Background = new SolidColorBrush(Tokens.Night);
                string? path = mode == BackgroundMode.Custom ? s.BackgroundImage : null;
                double blur = s.BackgroundBlur;

                // An image with more than one frame plays as an animation.
                if (path != null && IsAnimated(path))
                {
                    var cts = new CancellationTokenSource();
                    _animation = cts;
                    _ = Task.Run(() => AnimateAsync(path, blur, !s.ReduceMotion, cts.Token));
                    break;
                }

                string rk = key;
                // ContinueWith reads t.Result, so it relies on Decode handling its own failures;
                // the continuation runs on the UI thread because it is scheduled on the captured
                // synchronization context.
                _ = Task.Run(() => Decode(path, blur, cacheFolder, scene))
                    .ContinueWith(t =>
                    {
                        // Comparing against the render key captured at start drops results from a
                        // decode that an Apply call has since made stale.
                        if (t.Result != null && _renderKey == rk)
                        {
                            _image.Source = t.Result;
                        }
                        // The first frame resolves even when decoding failed or was superseded, so
                        // anything waiting on FirstFrame is never left hanging.
                        _firstFrame.TrySetResult(true);
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                break;
        }
    }

    /// <summary>
    /// Checks a custom wallpaper file. Returns null when it can be used, else the
    /// message that says why not.
    /// </summary>
    public static string? Validate(string path)
    {
        var file = new FileInfo(path);
        if (!file.Exists)
        {
            return StringTable.mp();
        }
        if (file.Length > MaxFileBytes)
        {
            return StringTable.mQ();
        }

        using var codec = SKCodec.Create(path);
        if (codec == null || codec.EncodedFormat is not (SKEncodedImageFormat.Gif or SKEncodedImageFormat.Jpeg
                or SKEncodedImageFormat.Png or SKEncodedImageFormat.Webp))
        {
            return StringTable.mq();
        }
        if (codec.Info.Width < 320 || codec.Info.Height < 180)
        {
            return StringTable.mR();
        }
        // The pixel count is worked out in long, so huge dimensions cannot overflow int; over 64
        // Mi pixels is refused.
        if ((long)codec.Info.Width * codec.Info.Height > 64L * 1024 * 1024)
        {
            return StringTable.mr();
        }
        return null;
    }

    /// <summary>
    /// True when the image has more than one frame.
    /// </summary>
    private static bool IsAnimated(string path)
    {
        try
        {
            using var codec = SKCodec.Create(path);
            return codec is { FrameCount: > 1 };
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Decodes the frames one at a time and shows them at their own cadence,
    /// looping. Cancelled when the mode or image changes.
    ///
    /// Every frame is COMPOSITED onto the one before it: GIFs routinely record
    /// each frame as a delta against the previous one.
    /// </summary>
    private void AnimateAsync(string path, double blur, bool play, CancellationToken ct)
    {
        try
        {
            using var codec = SKCodec.Create(path);
            if (codec == null)
            {
                Dispatcher.UIThread.Post(() => _firstFrame.TrySetResult(true));
                return;
            }

            var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var bitmap = new SKBitmap(info);
            var frames = codec.FrameInfo;

            int target = Math.Min(1280, info.Width);
            // Height follows the width's scale factor, floored at 1 so a very wide, thin image
            // never gives a zero-height target; e.g. 2000x1000 gives 1280x640.
            int targetH = Math.Max(1, (int)Math.Round(info.Height * (target / (double)info.Width)));
            // Two back buffers, alternated, so the buffer on screen is not the
            // one being written.
            WriteableBitmap[] targets =
            {
                NewTarget(target, targetH),
                NewTarget(target, targetH),
            };
            int index = 0, next = 0;

            while (!ct.IsCancellationRequested)
            {
                // Wait rather than stop while paused — the loop is the whole
                // playback, so stopping would need a restart path.
                if (Paused)
                {
                    Thread.Sleep(250);
                    continue;
                }
                var t0 = DateTime.UtcNow;
                // The prior-frame argument makes the codec draw this frame over the pixels already
                // in the bitmap; frame 0 has no predecessor, so it passes -1.
                var opts = new SKCodecOptions(index, index == 0 ? -1 : index - 1);
                if (index == 0)
                {
                    // Frame 0 starts each loop, so the bitmap is cleared to stop the last frame of
                    // the previous pass showing through.
                    bitmap.Erase(SKColors.Transparent);
                }
                codec.GetPixels(info, bitmap.GetPixels(), opts);

                using SKImage image = Blurred(bitmap, target, blur);

                var wb = targets[next];
                using (var fb = wb.Lock())
                {
                    image.ReadPixels(new SKImageInfo(target, targetH, SKColorType.Bgra8888, SKAlphaType.Premul),
                        fb.Address, fb.RowBytes, 0, 0);
                }

                var toShow = wb;
                Dispatcher.UIThread.Post(() =>
                {
                    // The post runs later on the UI thread, so the token is checked again to stop
                    // a cancelled loop overwriting a newer background.
                    if (!ct.IsCancellationRequested)
                    {
                        // Clearing the source first makes the Image pick up a new bitmap even when
                        // the same WriteableBitmap object comes round again.
                        _image.Source = null;
                        _image.Source = toShow;
                        _firstFrame.TrySetResult(true);
                    }
                });

                next = 1 - next;
                // Without playback only the first frame is shown.
                if (!play || frames.Length <= 1)
                {
                    return;
                }

                // Honour the frame's own delay, but never run away.
                int delay = Math.Max(20, frames[index].Duration <= 0 ? 100 : frames[index].Duration);
                index = (index + 1) % frames.Length;

                // Decode and blur time is subtracted from the delay, so frames keep their recorded
                // cadence; a frame that took longer than its delay is shown with no wait.
                int wait = delay - (int)(DateTime.UtcNow - t0).TotalMilliseconds;
                if (wait > 0)
                {
                    // Waiting on the token's handle lets a cancel end the pause at once instead of
                    // at the end of the delay.
                    ct.WaitHandle.WaitOne(wait);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            Dispatcher.UIThread.Post(() => _firstFrame.TrySetResult(true));
        }
    }

    private static WriteableBitmap NewTarget(int w, int h) =>
        new(new PixelSize(w, h), new Vector(96, 96),
            Avalonia.Platform.PixelFormat.Bgra8888,
            Avalonia.Platform.AlphaFormat.Premul);

    // ---- Pipeline -------------------------------------------------------------

    /// <summary>
    /// Decodes the chosen image, or the shipped scene when customPath is null.
    /// Without blur it decodes straight to width; a blurred result is cached as a
    /// PNG under the cache folder.
    /// </summary>
    private static Bitmap? Decode(string? customPath, double blur, string? cacheFolder,
        string scene = "scene")
    {
        try
        {
            if (blur < 0.01)
            {
                using var stream = OpenSource(customPath, scene);
                // With no blur the image skips the cache and is decoded to 2400 px wide.
                return Bitmap.DecodeToWidth(stream, 2400);
            }

            // Include the modified time: a same-name replacement must produce a
            // different cache key. The version keeps cached blur from disagreeing
            // with the current downscaling implementation.
            string identity;
            if (customPath is null)
            {
                string sceneKey = scene == StringTable.mo() ? StringTable.mS()
                    : scene == StringTable.mO() ? StringTable.ms()
                    : StringTable.mn();
                identity = $"{sceneKey}|{typeof(Background).Assembly.GetName().Version}";
            }
            else
            {
                // The file's last-write ticks are part of the identity, so a replaced file with
                // the same name gets a new cache entry.
                identity = customPath + "|" + File.GetLastWriteTimeUtc(customPath).Ticks;
            }
            // The blur value is rounded to three decimals, as in the render key, so settings that
            // round alike share one cache file.
            string key = Convert.ToHexString(SHA1.HashData(
                System.Text.Encoding.UTF8.GetBytes(identity + "|" + blur.ToString("0.###")))).Substring(0, 16);
            // The cache folder must not be null here; a null would throw ArgumentNullException,
            // which the filter below catches, so the result is null.
            string path = Path.Combine(cacheFolder!, StringTable.mT(), key + StringTable.GV());

            if (File.Exists(path))
            {
                return new Bitmap(path);
            }

            using var src = OpenSource(customPath, scene);
            using var bitmap = SKBitmap.Decode(src);
            if (bitmap == null)
            {
                return null;
            }
            using SKImage blurred = Blurred(bitmap, BlurTargetWidth, blur);
            using var data = blurred.Encode(SKEncodedImageFormat.Png, 90);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var file = File.Create(path))
            {
                data.SaveTo(file);
            }
            return new Bitmap(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    private static Stream OpenSource(string? customPath, string scene = "scene") =>
        customPath == null
            ? AssetLoader.Open(new Uri(StringTable.Ml() + scene + StringTable.GV()))
            : File.OpenRead(customPath);

    /// <summary>
    /// Downscale then blur, in one draw. The sigma is 22px at the 1600px target
    /// width, scaled to the actual width so the apparent blur stays the same.
    /// </summary>
    private static SKImage Blurred(SKBitmap source, int targetWidth, double blur01)
    {
        // The image is only ever shrunk, never enlarged, toward the target width.
        int w = Math.Min(targetWidth, source.Width);
        int h = Math.Max(1, (int)Math.Round(source.Height * (w / (double)source.Width)));

        using var surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
        // Sigma scales with the output width; e.g. blur 0.5 at 800 px wide gives 0.5 * 22 * 800 /
        // 1600 = 5.5.
        float sigma = (float)(blur01 * 22.0 * w / (double)BlurTargetWidth);
        using var paint = new SKPaint
        {
            FilterQuality = SKFilterQuality.Medium,
            IsAntialias = true,
        };
        // A sigma of 0.3 or less makes no visible difference, so no filter is used.
        if (sigma > 0.3f)
        {
            paint.ImageFilter = SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Clamp);
        }

        surface.Canvas.DrawBitmap(source, new SKRect(0, 0, w, h), paint);
        return surface.Snapshot();
    }
}
