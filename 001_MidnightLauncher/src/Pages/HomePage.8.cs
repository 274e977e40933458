using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Midnight.Launcher;
using Midnight.Launcher.Services;
using MidnightLauncher.Ui;
using Resources;
using static MidnightLauncher.Ui.Ui;

namespace MidnightLauncher.Pages;

/// <summary>The landing page.</summary>
public sealed partial class HomePage : Page {
    /// <summary>Renames a server. An empty name falls back to its address.</summary>
    private async Task ConnectToFavoriteAsync(FavoriteServer s) {
        var box = new TextBox { Text = s.Name, Watermark = StringTable.Cx(), MaxLength = 40 };
        // Focus and select-all are posted at Loaded priority so they run after the box is laid
        // out; calling them on attach alone can be lost.
        box.AttachedToVisualTree += (_, _) => { void Focus() { box.Focus(); box.SelectAll(); } Dispatcher.UIThread.InvokeAsync(Focus, DispatcherPriority.Loaded); };
        var form = Col(8, Text(s.Address, [StringTable.E(), StringTable.F()]), box);
        form.Tag = (double?)360;
        Action<string>? close = null;
        // The key handler needs the overlay's close callback, which only exists once ShowCore
        // hands it over, so it starts null and is captured by reference.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) close?.Invoke(StringTable.aqf()); else if (e.Key == Key.Escape) close?.Invoke(StringTable.Vg()); };
        var choice = await Overlay.Current.ShowCore(StringTable.aqL(), form, c => close = c, [(StringTable.pM(), StringTable.Vg(), StringTable.O()), (StringTable.Cy(), StringTable.aqf(), StringTable.bF())]);
        if (choice != StringTable.aqf()) return;
        // A cleared box gives null; trimming means a name of only spaces also counts as blank and
        // falls back to the address.
        var name = box.Text?.Trim() ?? StringTable.O();
        s.Name = name.Length > 0 ? name : s.Address;
        State.Core.SaveSettings();
        RebuildServers();
    }

    private static async Task ApplyPictureAsync(Border border, Task<Bitmap?> source) {
        // A null bitmap leaves the border as it was, keeping its placeholder background.
        var bitmap = await source;
        if (bitmap is null) return;
        border.Child = new Image { Source = bitmap, Stretch = Stretch.UniformToFill };
        // A solid picture fills the border itself, so the background underneath is dropped.
        if (TilePicture.IsSolid(bitmap)) border.Background = null;
    }

    private static async Task<CapeAnimation?> FetchCapeAnimationAsync(ServicesClient s, string url) {
        try {
            // Any fetch, cancel or parse failure yields null instead of throwing, so a broken
            // animation only means no animation.
            return JsonSerializer.Deserialize<CapeAnimation>(await s.TextureAsync(url, CancellationToken.None), Json.Options);
        } catch (Exception x) when (x is ServicesException or IOException or HttpRequestException or OperationCanceledException or JsonException) { return null; }
    }

    private static async Task<byte[]?> FetchCosmeticBytesAsync(ServicesClient s, Cosmetic cosmetic) {
        // Keyed by texture hash, so cosmetics sharing a texture download it once; failures are not
        // cached and are retried next time.
        if (rawCache.TryGetValue(cosmetic.TextureHash, out var cached)) return cached;
        try {
            var bytes = await s.TextureAsync(cosmetic.TextureUrl, CancellationToken.None);
            rawCache[cosmetic.TextureHash] = bytes;
            return bytes;
        } catch (Exception x) when (x is ServicesException or IOException or HttpRequestException or OperationCanceledException) { return null; }
    }
}
