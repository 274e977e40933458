/*
 * Marks the cosmetic and preset tiles that match what the current account wears, switches tabs
 * with an unsaved-changes check, prefetches the account's cosmetic library and its equipped
 * textures, and puts bundles and capes on the 3D preview. Tile marking swaps style classes and
 * disables the action button. The prefetch stores the client it used in the shared sharedClient
 * field and caches its results in the static cachedSession and skinCache. Bundle application
 * reuses the single-cape path, then replaces the model list before reinitialising the preview.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Midnight.Launcher;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Services;
using MidnightLauncher.Ui;
using Resources;

namespace MidnightLauncher.Pages;

public sealed partial class CosmeticsPage : Page, IArgumentPage, IBackPage
{
    /// <summary>Marks the tile of the account's current skin as in use.</summary>
    private async Task ApplyAccountAsync(Account account)
    {
        var bytes = (await State.SkinAsync(account.Uuid, urgent: true)).Item1;
        // Stops when no skin came back or the account changed during the await, so tiles of
        // another account are never marked.
        if (bytes == null || State.Account?.Uuid != account.Uuid) return;
        string hash = SkinLibrary.Hash(bytes);
        // Every tile whose recorded name equals the skin hash is marked, not only the first.
        foreach ((string name, Button card, Button action) in capeTiles)
        {
            if (name != hash) continue;
            // The button is disabled so the item already in use cannot be applied again.
            card.Classes.Add(Tc.S1); card.Classes.Remove(Tc.S2);
            action.Content = Ui.Ui.Row(6, Icons.Themed(Ic.C, Color.Parse(Tc.L7), 12, 2), Ui.Ui.Text(Tr.Say("Using")));
            action.Classes.Remove(Tc.B3); action.IsEnabled = false;
        }
    }

    /// <summary>Marks every preset that matches what is currently worn.</summary>
    private async Task RefreshLibraryAsync()
    {
        var (_, cape, bytes, _) = await ReadPresetEditorAsync();
        // With no skin bytes the hash stays null, and PresetLibrary.Wearing receives null for the
        // skin.
        string? hash = bytes == null ? null : SkinLibrary.Hash(bytes);
        // The buttons are recorded under the preset's id, so the store is keyed by id as well.
        Dictionary<string, Preset> presets = State.Core.Presets.List().ToDictionary(preset => preset.Id);
        foreach ((string name, Button card, Button action) in presetButtons)
        {
            // Buttons whose id is no longer in the store are skipped and stay unmarked.
            if (presets.TryGetValue(name, out Preset? preset) && PresetLibrary.Wearing(preset, library?.Equipped, cape, hash))
            {
                card.Classes.Add(Tc.S1); card.Classes.Remove(Tc.S2);
                action.Content = Ui.Ui.Row(6, Icons.Themed(Ic.C, Color.Parse(Tc.L7), 12, 2), Ui.Ui.Text(Tr.Say("Wearing")));
                action.Classes.Remove(Tc.B3); action.IsEnabled = false;
            }
        }
    }

    /// <summary>Switches to another tab, asking first when the open editor has unsaved changes.</summary>
    private async Task LoadContentAsync(string key)
    {
        if (OpenEditorView is not null)
        {
            // If the user declines to leave, RebuildTabs redraws the tabs around the still-active
            // tab and nothing else changes.
            if (!CanLeave() && !await ConfirmLeaveAsync())
            {
                RebuildTabs();
                return;
            }
            DiscardChanges();
        }
        // LeaveSkinsTab runs only when moving off the skins tab, not when the skins tab is chosen
        // again.
        if (activeTab == SkinsTab && key != SkinsTab) LeaveSkinsTab();
        activeTab = key;
        RebuildSkinState();
        RebuildTabs();
        ShowContent(true);
    }

    /// <summary>Fetches the account's cosmetic library and the textures of the equipped items.</summary>
    internal static async Task PrefetchAsync()
    {
        var client = App.State.Services;
        // Returns when there is no client, when this client was already used for a prefetch, or
        // when services are offline. sharedClient is set before the await, so a second call with
        // the same client returns at once.
        if (client == null || ReferenceEquals(client, sharedClient) || App.State.Status != ServicesStatus.Online) return;
        sharedClient = client;
        try
        {
            var collection = await Task.Run(() => client.CosmeticsAsync());
            // A result fetched by a client that has since been replaced is dropped.
            if (!ReferenceEquals(client, App.State.Services)) return;
            cachedSession = (App.State.Account?.Uuid, collection, SerializeLibrary(collection));
            var equipped = new[] { collection.Equipped.Cape, collection.Equipped.Elytra, collection.Equipped.Shield }
                .Concat(collection.Equipped.Models.Values).Where(id => id != null).ToHashSet();
            foreach (var cosmetic in collection.Cosmetics.Where(cosmetic => cosmetic.TextureHash != null && equipped.Contains(cosmetic.Id)))
            {
                // Each texture fails on its own, so one missing texture does not stop the others.
                try { skinCache[cosmetic.TextureHash!] = await client.TextureAsync(cosmetic.TextureUrl!, CancellationToken.None); }
                catch (ServicesException) { }
            }
        }
        catch (Exception error) when (error is ServicesException or IOException or HttpRequestException or OperationCanceledException) { sharedClient = null; }
    }

    /// <summary>Shows a bundle on the preview: its cape, its effect and the textures of its models.</summary>
    internal async Task ApplyBundleAsync(Bundle bundle)
    {
        Cosmetic? cape = bundle.Items.FirstOrDefault(item => item.Type == StringTable.ek());
        Cosmetic? effect = bundle.Items.FirstOrDefault(item => item.Effect != null);
        // keepElytra is true here, so the elytra is kept and the view is chosen below instead.
        if (cape != null) await ApplyCosmeticAsync(cape, null, true);
        if (effect != null) skinPreview.SetEffect(effect.Effect);
        var models = new List<(JsonObject, byte[])>();
        foreach (Cosmetic item in bundle.Items.Where(item => item.Model != null))
        {
            byte[]? body = await LoadSkinBytesAsync(item);
            // Items whose texture cannot be loaded are left out of the model list.
            if (body != null) models.Add((item.Model, body));
        }
        // The model list is replaced as a whole, with pendingModel cleared before the new one is
        // set.
        pendingModel = null;
        modelFiles = models;
        footerLabel.Text = Tr.Say("Stock") + bundle.Name;
        if (cape != null) skinPreview.ShowBack();
        else skinPreview.ShowFront();
        await InitializeAsync();
    }

    /// <summary>Puts a cape on the preview, loading its texture when none is given.</summary>
    internal async Task ApplyCosmeticAsync(Cosmetic? cosmetic, byte[]? cape, bool keepElytra)
    {
        // Given bytes take precedence. With neither bytes nor a cosmetic, null is passed and the
        // cape is cleared.
        if (cape == null) cape = cosmetic == null ? null : await LoadSkinBytesAsync(cosmetic);
        skinPreview.SetCape(cape);
        if (!keepElytra && cape != null) skinPreview.SetElytra(null);
        var animation = await LoadAnimationAsync(cosmetic?.AnimationUrl);
        if (animation != null) skinPreview.SetAnimation(animation);
        // Example: raw bytes with no cosmetic and no open cape editor give "Stock" followed by
        // "Cape only".
        footerLabel.Text = cosmetic == null && cape == null ? Tr.Say("Plain") : capeEditor != null ? Tr.Say("Custom") : Tr.Say("Stock") + (cosmetic?.Name ?? Tr.Say("Cape only"));
        if (cape != null && !keepElytra) skinPreview.ShowBack();
    }

    /// <summary>Style classes and the icon of the "in use" marks (README "Stand-ins": names stand for their values).</summary>
    private static class Tc
    {
        public const string S1 = "S1", S2 = "S2", B3 = "B3", L7 = "#2BABBD";
    }

    private static class Ic
    {
        public const string C = "C";
    }
}
