/*
 * Handles cosmetic actions on the page: equipping a trim through the services client, building
 * model and cape thumbnails from loaded skin bytes, importing a skin file into the local library
 * through a dialog, and reloading the cosmetics library. ReloadLibraryAsync uses clientHandle to
 * mark a load in flight for one services client, and isLoading to ask for one more pass when a
 * call arrives during that load. After a load it compares a serialized snapshot with
 * equippedSnapshot to decide whether to reload the account and redraw. Several methods check
 * State.Account or State.Services again after awaiting and drop results that belong to an account
 * or client that has since been replaced.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Midnight.Launcher;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Services;
using MidnightLauncher.Ui;
using Resources;

namespace MidnightLauncher.Pages;

public sealed partial class CosmeticsPage : Page, IArgumentPage, IBackPage
{
    /// <summary>
    /// The service call runs first, so local equipped state, preset selection and footer change
    /// only if it succeeds. A null cosmetic sends a null id and clears the trim. On
    /// ServicesException a toast is shown and local state is left as it was, but ShowContent(true)
    /// still runs.
    /// </summary>
    private async Task ApplyTrimAsync(Cosmetic? cosmetic)
    {
        try
        {
            await State.Services.EquipTrimAsync(cosmetic?.Id, CancellationToken.None);
            library.Equipped.Trim = cosmetic?.Id;
            SelectedPresetId = null;
            footerLabel.Text = cosmetic is null ? StringTable.aPn() : StringTable.aPM() + cosmetic.Name;
            State.CosmeticsChangedNow();
        }
        catch (ServicesException ex)
        {
            App.State.Toast(ex.Message, StringTable.Bl(), null);
        }

        ShowContent(true);
    }

    internal async Task LoadModelThumbnailAsync(Border host, Cosmetic cosmetic)
    {
        // Waits for the host's layout before loading. The themed icon is the fallback when either
        // the bytes or the model is missing.
        await WaitForLayout(host);
        var bytes = await LoadSkinBytesAsync(cosmetic);
        host.Child = bytes is null || cosmetic.Model is null
            ? Icons.Themed(StringTable.dv(), StringTable.dW(), 16d, 2d)
            : new ModelThumb(cosmetic.Model, bytes);
    }

    internal async Task LoadCapeThumbnailAsync(Border host, Cosmetic cosmetic)
    {
        await WaitForLayout(host);
        var bytes = await LoadSkinBytesAsync(cosmetic);
        if (bytes is null)
        {
            host.Child = Icons.Themed(StringTable.dv(), StringTable.dW(), 16d, 2d);
            return;
        }

        // Picks the static view by cosmetic type, with CapeOnBody for any type not matched.
        var type = cosmetic.Type;
        if (type == StringTable.gv())
        {
            host.Child = ElytraOnBody(bytes);
        }
        else if (type == StringTable.Be())
        {
            host.Child = ShieldFront(bytes);
        }
        else
        {
            host.Child = CapeOnBody(bytes);
        }

        if (App.ReduceMotion)
        {
            return;
        }

        // The static thumbnail is already shown, so a null animation simply leaves it unanimated.
        var animation = await LoadAnimationAsync(cosmetic.AnimationUrl);
        if (animation is not null)
        {
            Spin(host.Child, cosmetic.Type, animation);
        }
    }

    private async Task ImportSkinAsync()
    {
        var context = new SkinImportContext();
        context.Owner = this;
        var path = await PastePicture.ChooseAsync(TopLevel.GetTopLevel(this), StringTable.aPp(), StringTable.aFO(), new[] { StringTable.aBI() });
        // A null path means the picker was dismissed, so nothing changes.
        if (path is null)
        {
            return;
        }

        try
        {
            context.SkinBytes = await File.ReadAllBytesAsync(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Overlay.Message(StringTable.afu(), StringTable.age());
            return;
        }

        // Check returns null for acceptable bytes, otherwise the message text shown to the user.
        var problem = SkinLibrary.Check(context.SkinBytes);
        if (problem is not null)
        {
            Overlay.Message(StringTable.afu(), problem);
            return;
        }

        var nameBox = new TextBox
        {
            Text = Path.GetFileNameWithoutExtension(path),
            MaxLength = 32,
            Watermark = StringTable.Cx()
        };
        var classicButton = new RadioButton
        {
            Content = StringTable.aPQ(),
            GroupName = StringTable.aPq(),
            IsChecked = true
        };
        context.Radio = new RadioButton
        {
            Content = StringTable.aPR(),
            GroupName = StringTable.aPq()
        };

        var body = Ui.Ui.Col(10d, new Control[]
        {
            Ui.Ui.Col(6d, new Control[]
            {
                Ui.Ui.Text(StringTable.Cx(), new[] { StringTable.K(), StringTable.F() }),
                nameBox
            }),
            Ui.Ui.Col(4d, new Control[]
            {
                Ui.Ui.Text(StringTable.aPr(), new[] { StringTable.K(), StringTable.F() }),
                classicButton,
                context.Radio
            })
        });

        // The preview shows the imported skin before confirmation, and OnSkinToggled is wired to
        // the second radio so toggling it can update that preview.
        skinPreview.SetSkin(context.SkinBytes, false);
        context.Radio.IsCheckedChanged += context.OnSkinToggled;

        var choice = await Ui.Overlay.Current.Show(StringTable.afu(), body, new[]
        {
            (StringTable.pM(), StringTable.zI(), StringTable.O()),
            (StringTable.aPS(), StringTable.aCl(), StringTable.bF())
        });
        // Any other result, including dismissal, restores the current account's skin in the
        // preview without awaiting it.
        if (choice != StringTable.aCl())
        {
            _ = LoadAccountAsync(State.Account);
            return;
        }

        try
        {
            // A null IsChecked counts as false. A null name falls back to a default string.
            State.Core.SkinLibrary.Add(nameBox.Text ?? StringTable.aGC(), context.SkinBytes, context.Radio.IsChecked.GetValueOrDefault());
            ShowContent(true);
        }
        catch (LauncherException ex)
        {
            Overlay.Message(StringTable.afu(), ex.Message);
        }
    }

    private async Task ReloadLibraryAsync()
    {
        var fetcher = new LibraryFetcher();
        fetcher.Client = State.Services;
        // A load for this same client is already running: setting isLoading makes that call start
        // one more pass when it finishes.
        if (clientHandle == fetcher.Client && fetcher.Client is not null)
        {
            isLoading = true;
            return;
        }

        if (fetcher.Client is null)
        {
            return;
        }

        clientHandle = fetcher.Client;
        try
        {
            try
            {
                var loaded = await Task.Run(() => fetcher.LoadLibraryAsync());
                await Motion.SettledAsync();
                // If the services client changed while loading or waiting for motion to settle,
                // the result is discarded. The finally block still releases the handle.
                if (fetcher.Client != State.Services)
                {
                    return;
                }

                var snapshot = SerializeLibrary(loaded);
                cachedSession = (State.Account?.Uuid, loaded, snapshot);
                lastStatus = null;
                // If nothing differs from what is shown and no refresh is pending, the new library
                // is stored without reloading the account or redrawing; a follow-up pass asked for
                // meanwhile still runs below.
                bool unchanged = library is not null && snapshot == equippedSnapshot && !refreshPending;
                library = loaded;
                if (!unchanged)
                {
                    refreshPending = false;
                    await ReloadAccountAsync();
                }
            }
            catch (Exception ex) when (ex is ServicesException or IOException or HttpRequestException or OperationCanceledException)
            {
                // Errors are recorded only for the client that is still current.
                if (fetcher.Client == State.Services)
                {
                    lastStatus = ex.Message;
                }
            }
        }
        finally
        {
            // The marker is cleared only if it is still this call's client, so a newer client's
            // in-flight load keeps its own marker.
            if (clientHandle == fetcher.Client)
            {
                clientHandle = null;
            }
        }

        if (fetcher.Client != State.Services)
        {
            return;
        }

        if (isLoading)
        {
            isLoading = false;
            // Started without awaiting. clientHandle is already cleared, so the new call performs
            // a full load instead of returning early.
            _ = ReloadLibraryAsync();
        }

        var current = library is null ? null : SerializeLibrary(library);
        // Redraws only when the page is visible on that tab with no editor open and the library
        // differs from what is shown. It passes true when nothing has been shown yet.
        if (IsVisible
            && activeTab == StringTable.gc()
            && capeEditor is null
            && effectEditor is null
            && trimEditor is null
            && wearableEditor is null
            && current != equippedSnapshot)
        {
            ShowContent(equippedSnapshot is null);
        }
    }

    private async Task LoadAccountAsync(Account? account)
    {
        if (account is null)
        {
            skinPreview.SetSkin(null, false);
            return;
        }

        var (skin, slim) = await State.SkinAsync(account.Uuid, true);
        await Motion.SettledAsync();
        // The skin is applied only if the same account is still selected after both awaits.
        if (State.Account?.Uuid == account.Uuid)
        {
            skinPreview.SetSkin(skin, slim);
            ApplyLiftRange();
        }
    }

    private async Task PreviewModelAsync(Cosmetic cosmetic)
    {
        var bytes = await LoadSkinBytesAsync(cosmetic);
        // Also skips applying when the selected preset changed during loading, so a slow load
        // cannot overwrite a newer selection.
        if (bytes is null || cosmetic.Model is null || SelectedPresetId != StringTable.WearableKeyPrefix + cosmetic.Id)
        {
            return;
        }

        ApplySkinData(cosmetic.Model, bytes);
        footerLabel.Text = StringTable.afb() + cosmetic.Name;
    }
}
