/*
 * Handles three jobs on the home page: a dialog that edits a favorite server's name, a helper that
 * places a loaded picture into a border, and a reload of the account's worn cosmetics. The reload
 * reads the library from the services connection and looks up each equipped id among its
 * cosmetics. It fetches texture bytes (cached by texture hash) and animation JSON for each item,
 * builds a Worn set, then saves and loads it. Fetch failures become nulls rather than exceptions,
 * so a missing piece leaves that slot empty.
 */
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
        // Focus and select-all wait until Loaded priority after attachment, so the current name is
        // ready to be typed over when the dialog opens.
        box.AttachedToVisualTree += (_, _) => { void Focus() { box.Focus(); box.SelectAll(); } Dispatcher.UIThread.InvokeAsync(Focus, DispatcherPriority.Loaded); };
        var form = Col(8, Text(s.Address, [StringTable.E(), StringTable.F()]), box);
        form.Tag = (double?)360;
        Action<string>? close = null;
        // close stays null until ShowCore hands over its callback; Enter then closes with the same
        // result as the second button and Escape with the first button's result.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) close?.Invoke(StringTable.aqf()); else if (e.Key == Key.Escape) close?.Invoke(StringTable.Vg()); };
        var choice = await Overlay.Current.ShowCore(StringTable.aqL(), form, c => close = c, [(StringTable.pM(), StringTable.Vg(), StringTable.O()), (StringTable.Cy(), StringTable.aqf(), StringTable.bF())]);
        // Only the result shared by Enter and the second button saves; any other result discards
        // the edit.
        if (choice != StringTable.aqf()) return;
        var name = box.Text?.Trim() ?? StringTable.O();
        // A name that trims to nothing, such as "   ", falls back to the server's address.
        s.Name = name.Length > 0 ? name : s.Address;
        State.Core.SaveSettings();
        RebuildServers();
    }

    private static async Task ApplyPictureAsync(Border border, Task<Bitmap?> source) {
        var bitmap = await source;
        if (bitmap is null) return;
        border.Child = new Image { Source = bitmap, Stretch = Stretch.UniformToFill };
        // The background is dropped only when TilePicture.IsSolid accepts the bitmap.
        if (TilePicture.IsSolid(bitmap)) border.Background = null;
    }

    /// <summary>
    /// The account's worn cosmetics from the services (cape or its animation, effect, models, elytra and
    /// shield, with their pictures), kept in the cache file and shown. Without force, a set already shown
    /// for this account from the same services connection is kept.
    /// </summary>
    private async Task ReloadWornAsync(bool force) {
        var uuid = accountUuid;
        if (uuid is null || State.Services is not { } services) return;
        // lastServices is recorded before the library call, so it is updated even when that call
        // fails and the method returns.
        if (!force && ReferenceEquals(services, lastServices) && appliedUuid == uuid) return;
        lastServices = services;
        Library library;
        // These failures end the reload quietly, leaving whatever set was shown before.
        try { library = await services.LibraryAsync(); }
        catch (Exception x) when (x is ServicesException or HttpRequestException or OperationCanceledException) { return; }
        Cosmetic? Find(string? id) => library.Cosmetics.FirstOrDefault(c => c.Id == id);
        // Gives base64 of the texture bytes, or null when there is no cosmetic or the fetch
        // failed.
        async Task<string?> Picture(Cosmetic? c) => c is not null && await FetchCosmeticBytesAsync(services, c) is { } png ? Convert.ToBase64String(png) : null;
        async Task<CapeAnimation?> Moving(Cosmetic? c) => c?.AnimationUrl is { } url ? await FetchCapeAnimationAsync(services, url) : null;

        Cosmetic? cape = Find(library.Equipped.Cape), elytra = Find(library.Equipped.Elytra), shield = Find(library.Equipped.Shield);
        var worn = new Worn {
            Uuid = uuid, Cape = await Picture(cape), Animation = await Moving(cape), Effect = Find(library.Equipped.Effect)?.Effect,
            Elytra = await Picture(elytra), ElytraAnimation = await Moving(elytra), Shield = await Picture(shield), ShieldAnimation = await Moving(shield),
            Models = [], Lift = library.Equipped.Lifts.Values.FirstOrDefault(),
        };
        // A model is added only when its cosmetic has a Model and its picture was fetched; others
        // are skipped.
        foreach (var id in library.Equipped.Models.Values)
            if (Find(id) is { Model: { } model } item && await Picture(item) is { } png) worn.Models.Add(new WornModel { Model = model, Png = png });
        // The account may have switched while the pictures came in; that set is not for it.
        if (accountUuid != uuid) return;
        SaveWorn(worn);
        LoadWorn(uuid);
    }

    private static async Task<CapeAnimation?> FetchCapeAnimationAsync(ServicesClient s, string url) {
        try {
            // Malformed JSON is caught like a network failure, so the slot's animation is just
            // left null.
            return JsonSerializer.Deserialize<CapeAnimation>(await s.TextureAsync(url, CancellationToken.None), Json.Options);
        } catch (Exception x) when (x is ServicesException or IOException or HttpRequestException or OperationCanceledException or JsonException) { return null; }
    }

    private static async Task<byte[]?> FetchCosmeticBytesAsync(ServicesClient s, Cosmetic cosmetic) {
        // Only successful downloads are stored, so a failed texture is requested again next time;
        // cosmetics sharing a hash share the bytes.
        if (rawCache.TryGetValue(cosmetic.TextureHash, out var cached)) return cached;
        try {
            var bytes = await s.TextureAsync(cosmetic.TextureUrl, CancellationToken.None);
            rawCache[cosmetic.TextureHash] = bytes;
            return bytes;
        } catch (Exception x) when (x is ServicesException or IOException or HttpRequestException or OperationCanceledException) { return null; }
    }
}
