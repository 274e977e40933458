/*
 * Downloads and caches skin textures, uploads a new skin to a Microsoft account, reloads the page
 * after an account change and sets or clears the account's official cape. Texture downloads share
 * skinCache, keyed by texture hash, and downloadLimiter bounds how many run at once. Failed or
 * impossible downloads set refreshPending instead of throwing. isEquipping stops a second skin
 * upload from starting while one is in progress.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Midnight.Launcher;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Services;
using Resources;

namespace MidnightLauncher.Pages;

public sealed partial class CosmeticsPage : Page, IArgumentPage, IBackPage
{
    internal async Task<byte[]?> LoadSkinBytesAsync(Cosmetic cosmetic)
    {
        // A cache hit returns at once without waiting on the limiter.
        if (skinCache.TryGetValue(cosmetic.TextureHash, out byte[]? cached))
            return cached;
        try
        {
            ServicesClient? services = State.Services;
            // With no services client the result is null and refreshPending is set.
            if (services is null) { refreshPending = true; return null; }
            await downloadLimiter.WaitAsync();
            try
            {
                // Checked again after the wait, because another caller holding the limiter may
                // have stored this hash meanwhile.
                if (skinCache.TryGetValue(cosmetic.TextureHash, out cached))
                    return cached;
                byte[] texture = await services.TextureAsync(cosmetic.TextureUrl);
                skinCache[cosmetic.TextureHash] = texture;
                return texture;
            }
            finally
            {
                downloadLimiter.Release();
            }
        }
        catch (Exception ex) when (ex is ServicesException or IOException or System.Net.Http.HttpRequestException or OperationCanceledException)
        {
            // Only these exception types become a null result with refreshPending set; any other
            // exception reaches the caller.
            refreshPending = true;
            return null;
        }
    }

    async Task UploadSkinAsync(byte[] skinBytes, bool slim, bool showSuccess)
    {
        Account? account = State.Account;
        // A null account or an upload already in progress makes this call return without doing
        // anything.
        if (account is null || isEquipping) return;
        if (account.Kind != AccountKind.Microsoft)
        {
            State.Toast(StringTable.Cosmetics_DirectLoginReadOnly(), StringTable.Bl());
            return;
        }
        isEquipping = true;
        try
        {
            (byte[]? currentSkin, bool currentSlim) = await State.SkinAsync(account.Uuid, urgent: true);
            // Equal hashes mean the account already wears this skin, so the upload is skipped.
            if (currentSkin is not null &&
                SkinLibrary.Hash(currentSkin) == SkinLibrary.Hash(skinBytes))
                return;
            // Before the current skin is replaced, it is added to the library under a free name
            // unless the library already holds it.
            if (currentSkin is not null && State.Core.SkinLibrary.Find(currentSkin) is null)
                State.Core.SkinLibrary.Add(State.Core.SkinLibrary.FreeName(StringTable.Cosmetics_SkinCaptured()), currentSkin, currentSlim);
            // The refreshed account is used for the upload and then stored with Put.
            Account freshAccount = await State.Core.Microsoft.EnsureFreshAsync(account);
            await MicrosoftAuth.SetSkinAsync(freshAccount, skinBytes, slim);
            State.Core.Accounts.Put(freshAccount);
            State.SetSkin(account.Uuid, skinBytes, slim);
            State.CosmeticsChangedNow();
            if (showSuccess)
                State.Toast(StringTable.Cosmetics_SkinApplied(), StringTable.aQ());
        }
        catch (LauncherException ex)
        {
            State.Toast(ex.Message, StringTable.Bl());
            LoadAccountAsync(account);
        }
        finally { isEquipping = false; }
        // Runs after isEquipping is cleared, on success and on a handled failure, but only while
        // the skins tab is visible.
        if (IsVisible && activeTab == SkinsTab)
            ShowContent(true);
    }

    async Task ReloadAccountAsync()
    {
        if (library is null) return;
        // The selected cape is read before InitializeAsync and reapplied on the last line with the
        // elytra kept.
        Cosmetic? selectedCape = library.Cosmetics.FirstOrDefault(IsCapeSelected);
        if (effectEditor == null)
            skinPreview.SetEffect(SelectedEffectSpec());
        InitializeAsync();
        // The elytra and shield toggles follow what the loaded library has equipped.
        UpdateEquipButtons();
        if (capeEditor == null)
            ReloadAsync();
        await ApplyCosmeticAsync(selectedCape, null, keepElytra: true);
    }

    async Task SetOfficialCapeAsync(Account account, OfficialCape? cape)
    {
        try
        {
            Account freshAccount = await State.Core.Microsoft.EnsureFreshAsync(account);
            await MicrosoftAuth.SetOfficialCapeAsync(freshAccount, cape?.Id);
            State.Core.Accounts.Put(freshAccount);
            State.CosmeticsChangedNow();
            byte[]? capeTexture = cape is null ? null : await State.Core.Skins.GetTextureAsync(cape.Url, CancellationToken.None);
            // The server change is already made; if the active account changed during the awaits,
            // the preview and footer stay as they are.
            if (State.Account?.Uuid != account.Uuid) return;
            SelectedPresetId = null;
            skinPreview.SetCape(capeTexture);
            skinPreview.ShowBack();
            footerLabel.Text = cape is null ? StringTable.Cosmetics_CapeRemoved() : StringTable.Cosmetics_CapeActive() + cape.Alias;
            ShowContent(true);
        }
        catch (Exception ex) { State.Toast(ex.Message, StringTable.Bl()); }
    }
}
