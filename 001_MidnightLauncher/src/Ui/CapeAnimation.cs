using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using SkiaSharp;

namespace MidnightLauncher.Ui;

/// <summary>
/// A cape, elytra or shield texture that changes over time, as the services serve it: every frame is a whole
/// texture (a base64 PNG) shown for its duration in milliseconds.
/// </summary>
public sealed class CapeAnimation
{
    public string[] Frames { get; set; } = [];

    public double[] Durations { get; set; } = [];

    /// <summary>The frames decoded by <see cref="SkinPreview.Prepare"/>; a frame that doesn't decode is null.</summary>
    [JsonIgnore]
    internal PixelImage?[]? Pictures;

    /// <summary>The frames of a GIF, each composed over the frames it builds on; no frames when it doesn't decode.</summary>
    public static CapeAnimation FromGif(byte[] gif)
    {
        var animation = new CapeAnimation();
        using var codec = SKCodec.Create(new SKMemoryStream(gif));
        if (codec is null) return animation;
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        var done = new List<SKBitmap>();
        var durations = new List<double>();
        var frames = new List<string>();
        try
        {
            // A still picture reports no frames and is read as one.
            for (int i = 0; i < Math.Max(1, codec.FrameCount); i++)
            {
                int prior = i < codec.FrameInfo.Length ? codec.FrameInfo[i].RequiredFrame : -1;
                var bitmap = prior >= 0 ? done[prior].Copy() : new SKBitmap(info);
                if (prior < 0) bitmap.Erase(SKColors.Transparent);
                codec.GetPixels(info, bitmap.GetPixels(), new SKCodecOptions(i, prior));
                done.Add(bitmap);
                using var image = SKImage.FromBitmap(bitmap);
                using var png = image.Encode(SKEncodedImageFormat.Png, 100);
                frames.Add(Convert.ToBase64String(png.ToArray()));
                durations.Add(i < codec.FrameInfo.Length ? codec.FrameInfo[i].Duration : 100);
            }
        }
        finally
        {
            done.ForEach(b => b.Dispose());
        }
        animation.Frames = [.. frames];
        animation.Durations = [.. durations];
        return animation;
    }

    /// <summary>The GIF's frames each put on the document's main face, so every frame is a whole texture.</summary>
    public static CapeAnimation FromGifOn(byte[] gif, CapeDocument document)
    {
        var animation = FromGif(gif);
        animation.Frames = animation.Frames.Select(frame =>
            CapeImaging.PlaceOn(document, Convert.FromBase64String(frame), CapeFit.Cover, 0, false, 0) is { } placed
                ? Convert.ToBase64String(CapeImaging.Encode(placed))
                : frame).ToArray();
        return animation;
    }
}
