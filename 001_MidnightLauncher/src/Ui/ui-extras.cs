/*
 * Loads banner artwork for each version, and a set of tintable wearable templates from bundled
 * assets. VersionArtwork fetches a JSON manifest once and caches it on disk, falling back to the
 * cached copy when the fetch fails. It shares one pending task between calls. WearableStarter
 * reads JSON descriptors and their matching images from an asset folder once and keeps the raw
 * RGBA bytes. Paint turns those bytes into a PNG in which each pixel's red byte picks a colour
 * layer and its green byte sets the brightness.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Resources;
using SkiaSharp;

namespace MidnightLauncher.Ui;
public static class VersionArtwork
{
    /// <summary>
    /// Every caller awaits this one shared task. Any failure in Apply resets it to null, so the
    /// next call fetches again.
    /// </summary>
    static Task<JsonNode?>? manifestTask;
    /// <summary>
    /// The network is tried first, and a successful result overwrites the cache file. On any
    /// failure the method rethrows only when no cached copy exists.
    /// </summary>
    static async Task<JsonNode?> LoadManifest()
    {
        var cache = Path.Combine(App.Paths.Cache, StringTable.acH());
        try
        {
            var remote = await Midnight.Launcher.Net.Http.GetJsonAsync(StringTable.ach(), StringTable.acI(), CancellationToken.None);
            Directory.CreateDirectory(App.Paths.Cache);
            await File.WriteAllTextAsync(cache, remote.ToJsonString());
            return remote;
        }
        catch (Exception)
        {
            if (!File.Exists(cache)) throw;
            return JsonNode.Parse(await File.ReadAllTextAsync(cache));
        }
    }

    /// <summary>Sets the version's banner; a banner wider than 1200 decodes its picture at its own width, in steps of 400.</summary>
    public static async void Apply(Border banner, string version, double width = 0)
    {
        // The bundled banner goes up first, so the border is never empty while the manifest or
        // image loads, or if either fails. Without the bundled picture the border stays as it is.
        try
        {
            banner.Background = new ImageBrush(new Bitmap(AssetLoader.Open(new Uri(StringTable.acF()))))
                { Stretch = Stretch.UniformToFill };
        }
        catch (IOException) { }
        try
        {
            // The first caller starts the load, and later callers await the same task.
            var index = await (manifestTask ??= LoadManifest());
            // The first entry whose version field equals the requested version is used. A null
            // manifest makes the indexer throw, which the catch below handles.
            var entry = index![StringTable.XO()]?.AsArray().FirstOrDefault(b =>
                b?[StringTable.ace()]?.GetValue<string>() == version);
            var url = entry?[StringTable.gf()]?[StringTable.acf()]?.GetValue<string>();
            if (url is null) return;
            // A relative url is resolved against the base address. The host check then rejects any
            // url that resolves to another host.
            var source = new Uri(new Uri(StringTable.acG()), url);
            if (source.Host != StringTable.acg()) return;
            // The decode width is never below 1200, and wider banners are rounded up to a multiple
            // of 400. Width 1300 gives ceil(3.25) * 400 = 1600, and width 0 gives 1200.
            var bitmap = await WebImages.GetAsync(source.AbsoluteUri, (int)Math.Max(1200, Math.Ceiling(width / 400) * 400));
            if (bitmap is not null)
                banner.Background = new ImageBrush(bitmap)
                    { Stretch = Stretch.UniformToFill };
        }
        catch { manifestTask = null; }
    }
}

public sealed class WearableStarter
{
    /// <summary>
    /// Built on first access to All and then kept for the process.
    /// </summary>
    static IReadOnlyList<WearableStarter>? all;
    /// <summary>
    /// Four bytes per pixel; Paint reads only the red byte (layer index), the green byte
    /// (brightness) and the alpha byte.
    /// </summary>
    byte[] pixels = [];
    int width, height;

    public string Id { get; private init; } = StringTable.O();
    public string Name { get; private init; } = StringTable.O();
    public string Group { get; private init; } = StringTable.O();
    public IReadOnlyList<(string Name, string Color)> Colors { get; private init; } = [];
    public JsonObject Model { get; private init; } = new();

    /// <summary>
    /// A model without a slot field falls back to the first slot in the sort order.
    /// </summary>
    public string Slot => Model[StringTable.Lz()]?.ToString() ?? StringTable.lA();

    public static IReadOnlyList<WearableStarter> All => all ??= Load();

    static IReadOnlyList<WearableStarter> Load()
    {
        var wearables = new List<WearableStarter>();
        var folder = new Uri(StringTable.mh());
        foreach (var asset in AssetLoader.GetAssets(folder, null)
            .Where(b => b.AbsolutePath.EndsWith(StringTable.Sq(), StringComparison.Ordinal)))
            try
            {
                using var reader = new StreamReader(AssetLoader.Open(asset));
                // A descriptor without a model object is skipped.
                if (JsonNode.Parse(reader.ReadToEnd()) is not JsonObject root ||
                    root[StringTable.mI()] is not JsonObject model) continue;
                var id = root[StringTable.r()]?.ToString() ?? StringTable.O();
                // The image sits in the same folder, named by the id plus a fixed suffix.
                using var stream = AssetLoader.Open(new Uri(folder, id + StringTable.GV()));
                using var raw = SKBitmap.Decode(stream);
                if (raw is null) continue;
                // Row-major layout: pixel (x, y) starts at (y * width + x) * 4. For x = 2, y = 1
                // and width 16, that is 72.
                var pixels = new byte[raw.Width * raw.Height * 4];
                for (var y = 0; y < raw.Height; y++)
                    for (var x = 0; x < raw.Width; x++)
                    {
                        var pixel = raw.GetPixel(x, y);
                        var i = (y * raw.Width + x) * 4;
                        pixels[i] = pixel.Red; pixels[i + 1] = pixel.Green;
                        pixels[i + 3] = pixel.Alpha;
                    }
                // A missing colours array gives no layers, and Paint then leaves every pixel
                // transparent.
                var colors = (root[StringTable.mi()] as JsonArray ?? new JsonArray()).Select(static b => (
                    b?[StringTable.aN()]?.ToString() ?? StringTable.O(),
                    b?[StringTable.Mq()]?.ToString() ?? StringTable.MR())).ToList();
                wearables.Add(new()
                {
                    Id = id, Name = root[StringTable.aN()]?.ToString() ?? id,
                    Group = root[StringTable.eV()]?.ToString() ?? StringTable.O(), Colors = colors, Model = model,
                    pixels = pixels, width = raw.Width, height = raw.Height
                });
            }
            catch (Exception e) when (e is IOException or JsonException or ArgumentException) { }
        var slotOrder = new[] { StringTable.lA(), StringTable.lB(), StringTable.la(), StringTable.li(), StringTable.lJ(), StringTable.mJ() };
        // The matching group sorts first, then entries follow slot order, then name. A slot
        // missing from the list gets index -1 and sorts ahead of known slots.
        return wearables.OrderBy(static b => b.Group == StringTable.TE() ? 0 : 1).ThenBy(w => Array.IndexOf(slotOrder, w.Slot))
            .ThenBy(static b => b.Name).ToList();
    }

    /// <summary>The layers tinted by one RGB colour each, encoded as PNG.</summary>
    public unsafe byte[] Paint(IReadOnlyList<string>? colors = null)
    {
        // Each layer takes the caller's colour at its index when one is given, and otherwise its
        // own default. Extra caller colours are ignored.
        var tints = Colors.Select((b, i) => Tint(colors is not null && i < colors.Count ? colors[i] : b.Color)).ToArray();
        using var image = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        var painted = new byte[pixels.Length];
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // Fully transparent pixels, and every pixel when there are no layers, stay all zero.
            if (pixels[i + 3] == 0 || tints.Length == 0) continue;
            // Red values past the last layer clamp to it: red 9 with three layers uses layer 2.
            var tint = tints[Math.Min(tints.Length - 1, pixels[i])];
            var light = pixels[i + 1];                        // above 128 → toward white
            for (var c = 0; c < 3; c++)
            {
                // c = 0, 1 and 2 shift by 16, 8 and 0, extracting red, green and blue from the
                // 0xRRGGBB tint.
                var channel = tint >> (16 - 8 * c) & 255;
                // Worked values for channel 200: light 64 gives 200 * 64 / 128 = 100. Light 192
                // gives 200 + 55 * 64 / 127 = 227. Light 255 gives 255.
                var lit = light <= 128 ? channel * light / 128
                    : channel + (255 - channel) * (light - 128) / 127;
                painted[i + c] = (byte)Math.Min(255, lit);
            }
            painted[i + 3] = pixels[i + 3];
        }
        // The finished bytes are copied straight into the bitmap's pixel memory in Rgba8888 order.
        painted.CopyTo(new Span<byte>((void*)image.GetPixels(), painted.Length));
        using var surface = SKImage.FromBitmap(image);
        using var data = surface.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// The hex is parsed after stripping any leading '#', and the low 24 bits are kept, so
    /// "#ff8800" gives 0xff8800. Unparseable text gives white.
    /// </summary>
    static int Tint(string hex) => int.TryParse(hex.TrimStart('#'),
        System.Globalization.NumberStyles.HexNumber, null, out var rgb) ? rgb & 0xffffff : 0xffffff;
}
