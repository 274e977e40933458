/*
 * Applies a saved preset to the signed-in account and captures the current look as preset data.
 * ApplyPresetAsync turns the preset's cosmetics into ordered equip steps, sends each step to the
 * services client and mirrors each success into the local library. It then switches the official
 * Microsoft cape and uploads the preset skin. A shared hasPendingChanges flag keeps a second apply
 * from starting while one is running. ReadPresetEditorAsync produces the equipped copy, official
 * cape id and skin that a preset holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Midnight.Launcher;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Services;
using Resources;
using HttpRequestException = System.Net.Http.HttpRequestException;

namespace MidnightLauncher.Pages;

public sealed partial class CosmeticsPage : Page, IArgumentPage, IBackPage
{
    // Applies a saved preset: equips its cosmetics step by step, sets the official cape and uploads its skin.
    private async Task ApplyPresetAsync(Preset preset)
    {
        // A second call during an apply returns silently, because the flag stays set until the
        // finally block clears it.
        if (hasPendingChanges)
        {
            return;
        }

        Account account = State.Account;
        hasPendingChanges = true;
        int skipped = 0;
        bool changed = false;
        string error = null;
        // No token is ever cancelled, so each awaited call runs until it completes or throws.
        CancellationToken ct = CancellationToken.None;
        try
        {
            Equipped cosmetics = preset.Cosmetics;
            if (cosmetics != null)
            {
                ServicesClient services = State.Services;
                Library lib = library;
                if (services == null || lib == null)
                {
                    // Without a services client or loaded library, nothing is equipped, and the
                    // cape and skin stages are skipped as well because error is no longer null.
                    error = StringTable.api();
                }
                else
                {
                    // PresetLibrary.Steps compares the live equipped state with the preset, using
                    // only owned ids, and reports how many wanted items could not be applied.
                    HashSet<string> owned = lib.Cosmetics.Where(c => c.Owned).Select(c => c.Id).ToHashSet();
                    (List<PresetStep> steps, int missing) = PresetLibrary.Steps(lib.Equipped, cosmetics, owned.Contains);
                    skipped = missing;
                    // Steps run one at a time, and the local library is updated only after its
                    // server call returns. If a later step throws, the earlier changes are still
                    // reflected locally.
                    foreach (PresetStep step in steps)
                    {
                        string kind = step.Kind;
                        if (kind == StringTable.ek())
                        {
                            await services.EquipAsync(step.Id, ct);
                            lib.Equipped.Cape = step.Id;
                        }
                        else if (kind == StringTable.Hu())
                        {
                            await services.EquipEffectAsync(step.Id, ct);
                            lib.Equipped.Effect = step.Id;
                        }
                        else if (kind == StringTable.HV())
                        {
                            await services.EquipTrimAsync(step.Id, ct);
                            lib.Equipped.Trim = step.Id;
                        }
                        else if (kind == StringTable.gv())
                        {
                            // Elytra and shield share one endpoint, so the kind value itself is
                            // sent as the gear type.
                            await services.EquipGearAsync(StringTable.gv(), step.Id, ct);
                            lib.Equipped.Elytra = step.Id;
                        }
                        else if (kind == StringTable.Be())
                        {
                            await services.EquipGearAsync(StringTable.Be(), step.Id, ct);
                            lib.Equipped.Shield = step.Id;
                        }
                        else if (kind == StringTable.mI())
                        {
                            await services.EquipModelAsync(step.Slot, step.Id, ct);
                            lib.Equipped.Models[step.Slot] = step.Id;
                        }
                        else if (kind == StringTable.apJ())
                        {
                            await services.AdjustWearableAsync(step.Slot, step.Lift, ct);
                            lib.Equipped.Lifts[step.Slot] = step.Lift;
                        }
                        changed = true;
                    }
                }

                if (error == null)
                {
                    string capeId = preset.MinecraftCape;
                    if (capeId != null && account != null && account.Kind == AccountKind.Microsoft)
                    {
                        List<OfficialCape> capes = account.Capes;
                        // The cape is switched only when the account has capes, the target differs
                        // from the active one and the target is owned or empty. For example, with
                        // capes A (active) and B, a target of B is applied and a target of A is
                        // skipped. An empty id is sent as null.
                        if (capes != null && capes.Count > 0
                            && (account.Capes.FirstOrDefault(cape => cape.Active)?.Id ?? StringTable.O()) != capeId
                            && (capeId.Length == 0 || account.Capes.Any(cape => cape.Id == capeId)))
                        {
                            // The token is refreshed before the call, and the refreshed account
                            // replaces the stored one.
                            Account fresh = await State.Core.Microsoft.EnsureFreshAsync(account, ct);
                            await MicrosoftAuth.SetOfficialCapeAsync(fresh, capeId.Length == 0 ? null : capeId, ct);
                            State.Core.Accounts.Put(fresh);
                            changed = true;
                        }
                    }
                }
            }

            // This also runs when the preset has no cosmetics, since error is still null then.
            if (error == null && preset.HasSkin)
            {
                byte[] skin = State.Core.Presets.Skin(preset);
                if (skin != null)
                {
                    await UploadSkinAsync(skin, preset.Slim, false);
                }
            }
        }
        catch (Exception ex) when (ex is ServicesException || ex is LauncherException || ex is IOException || ex is HttpRequestException)
        {
            error = ex.Message;
        }
        finally
        {
            hasPendingChanges = false;
        }

        // Changes made before a failure still trigger the cosmetics refresh, because changed is
        // set step by step.
        if (changed)
        {
            State.CosmeticsChangedNow();
            MainWindow.Instance.RefreshCapeIconAsync();
        }
        RebuildSkinState();
        LoadAccountAsync(State.Account);
        if (error != null)
        {
            State.Toast(error, StringTable.Bl(), null);
        }
        else
        {
            // For skipped = 1 the singular variant is picked. Any larger count uses the plural
            // text from Ui.Plural and the other variant.
            string suffix = skipped <= 0
                ? StringTable.O()
                : $"{StringTable.S()}{Ui.Ui.Plural(skipped, StringTable.bb(), StringTable.aG())}{StringTable.apj()}{(skipped == 1 ? StringTable.aKd() : StringTable.aKD())}{StringTable.apK()}";
            State.Toast(StringTable.aPM() + preset.Name + StringTable.fj() + suffix, StringTable.aQ(), null);
        }
        if (IsVisible && activeTab == StringTable.aFo())
        {
            ShowContent(true);
        }
    }

    internal async Task<byte[]> GetDefaultSkinAsync()
    {
        Library lib = library;
        // Returns null when the library is not loaded or the equipped cape is not owned or has no
        // animation URL.
        Cosmetic cape = lib?.Cosmetics.FirstOrDefault(item => item.Owned && item.Id == lib.Equipped.Cape && item.AnimationUrl != null);
        if (cape == null)
        {
            return null;
        }
        return await LoadSkinBytesAsync(cape);
    }

    // Snapshot of what is worn now: equipped cosmetics, the active official cape and the account's skin.
    private async Task<(Equipped, string, byte[], bool)> ReadPresetEditorAsync()
    {
        Account account = State.Account;
        // A copy, so later equips do not alter the snapshot.
        Equipped equipped = library == null ? null : PresetLibrary.Copy(library.Equipped);
        string officialCape = null;
        if (account != null && account.Kind == AccountKind.Microsoft && account.Capes != null && account.Capes.Count > 0)
        {
            // Uses the same fallback as the comparison in ApplyPresetAsync, so a preset saved with
            // no active cape matches that state later.
            officialCape = account.Capes.FirstOrDefault(cape => cape.Active)?.Id ?? StringTable.O();
        }
        byte[] skin = null;
        bool slim = false;
        if (account != null)
        {
            (skin, slim) = await State.SkinAsync(account.Uuid, true);
        }
        return (equipped, officialCape, skin, slim);
    }
}
