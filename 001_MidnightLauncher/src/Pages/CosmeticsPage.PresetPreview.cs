/*
 * Previews a saved preset and single cosmetics in the skin preview. PreviewPresetAsync records the
 * preset as selected, highlights its button, applies the preset skin or falls back to the account
 * skin, then loads the cape, effect, models, elytra and shield. After each run of awaits it checks
 * that SelectedPresetId still holds its key, so a newer preview wins over a slower older one.
 * loadVersion is shared with ApplyCosmeticAsync, which drops an animation that finishes after a
 * newer load.
 */
using Avalonia.Controls;
using Midnight.Launcher.Accounts;
using MidnightLauncher.Ui;
using Midnight.Launcher.Services;
using Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
namespace MidnightLauncher.Pages
{
    public sealed partial class CosmeticsPage : Page, IArgumentPage, IBackPage
    {
        private async Task PreviewPresetAsync(Preset preset)
        {
            // The prefixed key, not the raw Id, is stored in SelectedPresetId and compared after
            // the awaits below; a later call overwrites it, and this call then stops applying
            // results.
            string presetKey = string.Concat(StringTable.aGe(), preset.Id);
            this.SelectedPresetId = presetKey;
            foreach ((string id, Button button, _) in this.presetButtons)
            {
                // The class is set only on the button whose id matches and that lacks the other
                // class; every other button has it cleared.
                button.Classes.Set(StringTable.si(), id == preset.Id && !button.Classes.Contains(StringTable.J()));
            }
            bool skinApplied = false;
            if (preset.HasSkin)
            {
                // A null result counts as no skin, which leads to the account fallback below.
                byte[] array = Page.State.Core.Presets.Skin(preset);
                if (array != null)
                {
                    this.draftName = preset.SkinHash;
                    this.skinPreview.SetSkin(array, preset.Slim);
                    skinApplied = true;
                }
            }
            // A skin from an earlier preview is reverted only when draftName is still set; the
            // account load is not awaited, so the preview goes on at once.
            if (!skinApplied && this.draftName != null)
            {
                this.draftName = null;
                _ = this.LoadAccountAsync(Page.State.Account);
            }
            Equipped equipped = preset.Cosmetics;
            if (equipped != null)
            {
                // The same context is passed by ref to every FindCosmetic call; without a library
                // the whole cosmetics section is skipped.
                CapeMatchContext context = default(CapeMatchContext);
                context.Library = this.library;
                if (context.Library != null)
                {
                    MinecraftCapeHolder capeHolder = new MinecraftCapeHolder();
                    this.ClearArmorPreview();
                    Cosmetic cape = CosmeticsPage.FindCosmetic(equipped.Cape, ref context);
                    byte[] array = ((cape != null) ? await this.LoadSkinBytesAsync(cape) : null);
                    // If the library cape is missing or has no bytes, the account's official cape
                    // whose id matches preset.MinecraftCape is used instead; a null or empty id
                    // skips this step.
                    if (array == null)
                    {
                        capeHolder.CapeId = preset.MinecraftCape;
                        if (capeHolder.CapeId != null && capeHolder.CapeId.Length != 0)
                        {
                            Account account = Page.State.Account;
                            OfficialCape officialCape = ((account != null) ? account.Capes.FirstOrDefault(new Func<OfficialCape, bool>(capeHolder.MatchesCapeId)) : null);
                            if (officialCape != null)
                            {
                                array = await Page.State.Core.Skins.GetTextureAsync(officialCape.Url, CancellationToken.None);
                            }
                        }
                    }
                    // Drops the result if another preset was selected while the cape was loading.
                    if (!(this.SelectedPresetId != presetKey))
                    {
                        // The bytes may come from either source, or be null when neither is found.
                        await this.ApplyCosmeticAsync(cape, array, true);
                        this.skinPreview.SetEffect(CosmeticsPage.FindCosmetic(equipped.Effect, ref context)?.Effect);
                        List<ValueTuple<JsonObject, byte[]>> list = new List<ValueTuple<JsonObject, byte[]>>();
                        // Only cosmetics that have a Model and whose bytes load are kept; other
                        // ids are skipped silently.
                        foreach (string text in equipped.Models.Values)
                        {
                            Cosmetic cosmetic = CosmeticsPage.FindCosmetic(text, ref context);
                            if (((cosmetic != null) ? cosmetic.Model : null) != null)
                            {
                                byte[] array3 = await this.LoadSkinBytesAsync(cosmetic);
                                if (array3 != null)
                                {
                                    list.Add(new ValueTuple<JsonObject, byte[]>(cosmetic.Model, array3));
                                }
                            }
                        }
                        Cosmetic elytraCosmetic = CosmeticsPage.FindCosmetic(equipped.Elytra, ref context);
                        Cosmetic shieldCosmetic = CosmeticsPage.FindCosmetic(equipped.Shield, ref context);
                        byte[] elytra = ((elytraCosmetic != null) ? await this.LoadSkinBytesAsync(elytraCosmetic) : null);
                        byte[] shield = ((shieldCosmetic != null) ? await this.LoadSkinBytesAsync(shieldCosmetic) : null);
                        // The model, elytra and shield loads awaited again, so the selection is
                        // checked a second time.
                        if (!(this.SelectedPresetId != presetKey))
                        {
                            this.pendingModel = default(ValueTuple<JsonObject, byte[]>?);
                            this.modelFiles = list;
                            this.skinPreview.SetModels(list);
                            // The bump makes any animation still loading in ApplyCosmeticAsync see
                            // a changed version and discard itself.
                            this.loadVersion++;
                            this.skinPreview.SetElytra(elytra);
                            this.skinPreview.SetShield(shield);
                        }
                    }
                }
            }
            // Runs even when the preset has no cosmetics, as long as it is still selected.
            if (this.SelectedPresetId == presetKey)
            {
                this.footerLabel.Text = string.Concat(StringTable.afb(), preset.Name);
            }
        }

        internal async Task ApplyCosmeticAsync(Cosmetic cosmetic)
        {
            // Only these two types go through ApplyPaint with an animation; every other type goes
            // to the three-argument overload with no bytes.
            if (cosmetic.Type == StringTable.gv() || cosmetic.Type == StringTable.Be())
            {
                byte[] array = await this.LoadSkinBytesAsync(cosmetic);
                if (array != null)
                {
                    await this.ApplyPaint(PaintKinds.Of(cosmetic.Type), array, true);
                    this.footerLabel.Text = string.Concat(StringTable.afb(), cosmetic.Name);
                    // If version 3 is captured here and a preset preview raises loadVersion to 4,
                    // the animation that arrives afterwards is not applied.
                    int version = this.loadVersion;
                    string animationUrl = cosmetic.AnimationUrl;
                    CapeAnimation capeAnimation = await this.LoadAnimationAsync(animationUrl);
                    if (capeAnimation != null && version == this.loadVersion)
                    {
                        if (cosmetic.Type == StringTable.gv())
                        {
                            this.skinPreview.SetElytraAnimation(capeAnimation);
                        }
                        else
                        {
                            this.skinPreview.SetShieldAnimation(capeAnimation);
                        }
                    }
                }
            }
            else
            {
                await this.ApplyCosmeticAsync(cosmetic, null, false);
            }
        }

        /// <summary>
        /// Downloads the animation JSON and deserializes it on the thread pool; any exception
        /// yields null, which callers treat as having no animation.
        /// </summary>
        private static async Task<CapeAnimation> FetchAnimationAsync(ServicesClient services, string textureUrl)
        {
            CapeAnimation result;
            try
            {
                CapeAnimationDeserializer deserializer = new CapeAnimationDeserializer();
                deserializer.JsonBytes = await services.TextureAsync(textureUrl, CancellationToken.None);
                result = await Task.Run<CapeAnimation>(new Func<CapeAnimation>(deserializer.DeserializeAnimation));
            }
            catch (Exception)
            {
                result = null;
            }
            return result;
        }
    }
}
