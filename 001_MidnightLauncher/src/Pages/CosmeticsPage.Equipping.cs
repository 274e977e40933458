/*
 * Equips cosmetics on the cosmetics page. Each Equip method sends the choice to the services
 * client, writes it into the local library's equipped record, clears the selected preset, signals
 * a cosmetics change, refreshes the preview and then shows the content again. Cape animations are
 * fetched once per id: concurrent requests share one pending task, and results go into a weak
 * cache. The preset editor builds an overlay form and, on confirmation, either restyles an
 * existing preset or adds a new one from what is currently equipped. Service failures end in a
 * toast instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Midnight.Launcher;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Services;
using MidnightLauncher.Ui;
using static MidnightLauncher.Ui.Ui;
using Json = System.Text.Json.Nodes;
using StringTable = Resources.StringTable;

namespace MidnightLauncher.Pages {
    public sealed partial class CosmeticsPage : Page, IArgumentPage, IBackPage {
        private sealed partial class DelayedScrollHandler {
            /// <summary>
            /// Stops the lift timer before anything else, then returns quietly when there is no
            /// services client. Only services, HTTP, IO and cancellation failures are turned into a
            /// toast, and the state is notified only after the call succeeds.
            /// </summary>
            internal async void OnDelayedLayout(object sender, EventArgs e) {
                Page.liftTimer?.Stop();
                ServicesClient services = State.Services;
                if (services == null) {
                    return;
                }
                try {
                    // No cancellation token is passed, so the call runs to completion even if the
                    // page moves on.
                    await services.AdjustWearableAsync(StringTable.lB(), DelayMs, CancellationToken.None);
                    State.CosmeticsChangedNow();
                } catch (Exception ex) when (ex is ServicesException || ex is HttpRequestException || ex is IOException || ex is TaskCanceledException) {
                    State.Toast(StringTable.GetString4664(), StringTable.Bl(), null);
                }
            }
        }

        /// <summary>
        /// MatchesCosmetic needs both the same id and a non-null model, so a cosmetic with the
        /// right id but no model does not match.
        /// </summary>
        private sealed class EquippedModelContext {
            public string CosmeticId;

            internal bool MatchesCosmetic(Midnight.Launcher.Services.Cosmetic cosmetic) {
                return cosmetic.Id == CosmeticId && cosmetic.Model != null;
            }
        }

        /// <summary>
        /// Returns null at once when the cape id or the services client is null. Otherwise it
        /// checks, in order, for a live weak-cache entry, then a pending fetch for the same id, and
        /// only then starts a new fetch.
        /// </summary>
        private async Task<CapeAnimation> LoadAnimationAsync(string capeId) {
            ServicesClient services;
            if (capeId == null || (services = State.Services) == null) {
                return null;
            }
            // The cache holds weak references, so an animation that nothing else still references
            // can be collected and will be fetched again.
            if (capeCache.TryGetValue(capeId, out var cachedRef) && cachedRef.TryGetTarget(out var cached)) {
                return cached;
            }
            // The task is stored before it is awaited, so a second call for the same id joins the
            // running fetch instead of starting another.
            if (!capeLoads.TryGetValue(capeId, out var load)) {
                capeLoads[capeId] = load = FetchAnimationAsync(services, capeId);
            }
            CapeAnimation animation = await load;
            // Removes the pending entry only if it is still this same task, so a newer fetch
            // stored under the id is not dropped.
            if (capeLoads.TryGetValue(capeId, out var current) && current == load) {
                capeLoads.Remove(capeId);
            }
            // A null result is not cached, so a later call retries the fetch.
            if (animation != null) {
                capeCache[capeId] = new WeakReference<CapeAnimation>(animation);
            }
            return animation;
        }

        private async Task ConfirmLeaveAndDiscardAsync() {
            if (await ConfirmLeaveAsync()) {
                DiscardChanges();
            }
        }

        /// <summary>
        /// A null preset means create, otherwise edit. Premium follows whether a library is loaded,
        /// and limited follows whether an account exists. Creating with neither flag shows a
        /// message and returns before any form is built, but editing is always allowed.
        /// </summary>
        private async Task OpenPresetEditorAsync(Preset preset) {
            AppearanceEditor editor = new AppearanceEditor();
            Account account = State.Account;
            editor.IsPremium = library != null;
            editor.IsLimited = account != null;
            if (preset == null && !editor.IsPremium && !editor.IsLimited) {
                Overlay.Message(StringTable.aGA(), StringTable.aPK());
                return;
            }
            // New presets default to the Item2 of the first color entry and to the first icon.
            editor.SelectedColor = preset?.Color ?? PresetLibrary.Colors[0].Item2;
            editor.SelectedIcon = preset?.Icon ?? PresetLibrary.Icons[0];
            // Both flags give Mz, only premium gives aG, and anything else gives nS. For example,
            // an account without a library gives nS.
            editor.SelectedCategory = editor.IsPremium & editor.IsLimited ? StringTable.Mz() : editor.IsPremium ? StringTable.aG() : StringTable.nS();
            // The name box starts with the preset's name, or with a free name from the preset
            // store when creating, and is capped at 32 characters.
            editor.SearchBox = new TextBox {
                Text = preset?.Name ?? State.Core.Presets.FreeName(),
                MaxLength = 32,
                Watermark = StringTable.Cx()
            };
            editor.PreviewHost = new ContentControl();
            editor.CategoryPanel = new WrapPanel {
                ItemSpacing = 6,
                LineSpacing = 6
            };
            editor.ColorPanel = new WrapPanel {
                ItemSpacing = 4,
                LineSpacing = 4
            };
            editor.IconPanel = new WrapPanel {
                ItemSpacing = 6,
                LineSpacing = 6
            };
            editor.Rebuild();
            Grid header = Cols(StringTable.BH(), editor.PreviewHost, editor.SearchBox);
            header.ColumnSpacing = 10;
            editor.SearchBox.VerticalAlignment = VerticalAlignment.Center;
            StackPanel body = Col(14,
                Col(6, Text(StringTable.Cx(), StringTable.K(), StringTable.F()), header)
            );
            // The category picker appears only when creating, because editing passes only name,
            // color and icon to Restyle.
            if (preset == null) {
                body.Children.Add(Col(6, Text(StringTable.Cy(), StringTable.K(), StringTable.F()), editor.CategoryPanel));
            }
            body.Children.Add(Col(6, Text(StringTable.oj(), StringTable.K(), StringTable.F()), editor.ColorPanel));
            body.Children.Add(Col(6, Text(StringTable.ZT(), StringTable.K(), StringTable.F()), editor.IconPanel));
            // The focus call is queued on the UI thread instead of run now, so it happens after
            // this method reaches the awaited overlay.
            Dispatcher.UIThread.Post(editor.FocusSearch);
            string choice = await MidnightLauncher.Ui.Overlay.Current!.Show(preset == null ? StringTable.aGA() : StringTable.aPk(), body,
                (StringTable.pM(), StringTable.zI(), StringTable.O()),
                (StringTable.Cy(), StringTable.aCl(), StringTable.bF())
            );
            // Any choice other than the confirm label returns without saving and without calling
            // ShowContent.
            if (choice != StringTable.aCl()) {
                return;
            }
            // A null text falls back to StringTable.O().
            string name = editor.SearchBox.Text ?? StringTable.O();
            try {
                if (preset != null) {
                    State.Core.Presets.Restyle(preset.Id, name, editor.SelectedColor, editor.SelectedIcon);
                } else {
                    // The category decides what is stored. nS drops the cosmetics, aG drops the
                    // skin, and Mz keeps both. For example, aG saves equipped items and cape but a
                    // null skin.
                    var (equipped, capeId, skin, slim) = await ReadPresetEditorAsync();
                    bool withCosmetics = editor.SelectedCategory != StringTable.nS();
                    bool withSkin = editor.SelectedCategory != StringTable.aG();
                    // A new preset that needs a skin but has none ends with a toast and returns
                    // before ShowContent.
                    if (withSkin && skin == null) {
                        State.Toast(StringTable.aPL(), StringTable.Bl(), null);
                        return;
                    }
                    // slim is passed even when the skin is left out.
                    Preset added = State.Core.Presets.Add(name, editor.SelectedColor, editor.SelectedIcon, withCosmetics ? equipped : null, withCosmetics ? capeId : null, withSkin ? skin : null, slim);
                    State.Toast(StringTable.aPl() + added.Name + StringTable.fj(), StringTable.aQ(), null);
                }
            } catch (LauncherException ex) {
                State.Toast(ex.Message, StringTable.Bl(), null);
            }
            ShowContent(true);
        }

        /// <summary>
        /// A null cosmetic sends a null id, which unequips. The library is updated only after the
        /// service call succeeds, so a failure leaves the local state unchanged.
        /// </summary>
        private async Task EquipCapeAsync(Midnight.Launcher.Services.Cosmetic cosmetic) {
            try {
                await State.Services.EquipAsync(cosmetic?.Id, CancellationToken.None);
                library!.Equipped.Cape = cosmetic?.Id;
                SelectedPresetId = null;
                // The icon refresh is started but not awaited.
                MainWindow.Instance!.RefreshCapeIconAsync();
                State.CosmeticsChangedNow();
                await ApplyCosmeticAsync(cosmetic, (byte[])null, false);
                // The preview turns to the back only when something is being equipped, not when it
                // is removed.
                if (cosmetic != null) {
                    skinPreview.ShowBack();
                }
            } catch (ServicesException ex) {
                App.State!.Toast(ex.Message, StringTable.Bl(), null);
            }
            ShowContent(true);
        }

        private async Task EquipEffectAsync(Midnight.Launcher.Services.Cosmetic cosmetic) {
            try {
                await State.Services.EquipEffectAsync(cosmetic?.Id, CancellationToken.None);
                library!.Equipped.Effect = cosmetic?.Id;
                SelectedPresetId = null;
                // The footer shows aPm on removal, otherwise aPM followed by the effect's name.
                footerLabel.Text = cosmetic == null ? StringTable.aPm() : StringTable.aPM() + cosmetic.Name;
                skinPreview.SetEffect(cosmetic?.Effect);
                State.CosmeticsChangedNow();
                if (cosmetic != null) {
                    skinPreview.ShowFront();
                }
            } catch (ServicesException ex) {
                App.State!.Toast(ex.Message, StringTable.Bl(), null);
            }
            ShowContent(true);
        }

        private async Task EquipGearAsync(string gear, Midnight.Launcher.Services.Cosmetic cosmetic) {
            try {
                await State.Services.EquipGearAsync(gear, cosmetic?.Id, CancellationToken.None);
                // StringTable.gv() selects the Elytra field, and any other gear string writes to
                // Shield.
                if (gear == StringTable.gv()) {
                    library!.Equipped.Elytra = cosmetic?.Id;
                } else {
                    library!.Equipped.Shield = cosmetic?.Id;
                }
                // Equipping clears the matching hide-in-preview flag so the new item is visible.
                // Settings are saved only when a flag actually changes.
                if (gear == StringTable.gv() && cosmetic != null && State.Core.Settings.HideElytraInPreview) {
                    State.Core.Settings.HideElytraInPreview = false;
                    State.Core.SaveSettings();
                }
                // This flag is cleared only when the gear equals StringTable.Be().
                if (gear == StringTable.Be() && cosmetic != null && State.Core.Settings.HideShieldInPreview) {
                    State.Core.Settings.HideShieldInPreview = false;
                    State.Core.SaveSettings();
                }
                SelectedPresetId = null;
                State.CosmeticsChangedNow();
                // Reloads only after the library and settings are updated, so the reload sees the
                // new state.
                await ReloadAsync();
                if (cosmetic != null) {
                    if (gear == StringTable.gv()) {
                        skinPreview.ShowBack();
                    } else {
                        skinPreview.ShowShield();
                    }
                }
            } catch (ServicesException ex) {
                App.State!.Toast(ex.Message, StringTable.Bl(), null);
            }
            ShowContent(true);
        }

        /// <summary>
        /// Models are keyed by slot, and a null cosmetic stores a null id for that slot.
        /// pendingModel is cleared once the service accepts the change, and then InitializeAsync
        /// runs again.
        /// </summary>
        private async Task EquipModelAsync(string slot, Midnight.Launcher.Services.Cosmetic cosmetic) {
            try {
                await State.Services.EquipModelAsync(slot, cosmetic?.Id, CancellationToken.None);
                library!.Equipped.Models[slot] = cosmetic?.Id;
                SelectedPresetId = null;
                pendingModel = null;
                footerLabel.Text = cosmetic == null ? StringTable.aPN() : StringTable.aPM() + cosmetic.Name;
                State.CosmeticsChangedNow();
                if (cosmetic != null) {
                    skinPreview.ShowFront();
                }
                await InitializeAsync();
            } catch (ServicesException ex) {
                App.State!.Toast(ex.Message, StringTable.Bl(), null);
            }
            ShowContent(true);
        }
    }
}
