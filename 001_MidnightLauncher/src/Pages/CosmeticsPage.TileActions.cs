/*
 * Holds the helper objects that CosmeticsPage's tile, editor and menu code attaches to UI events
 * and background tasks. Each one carries the page and the item a tile was built for, and forwards
 * to page methods such as EquipCapeAsync, ApplyTrimAsync or SetOfficialCapeAsync. In the cape
 * editor, CapeEditor reads its controls into a CapePlacement, renders on a worker thread, encodes
 * the result, shows it and then applies it through the page. Official cape textures are fetched
 * asynchronously and passed to AppState.Post, where ThumbnailUpdater or PreviewUpdater writes them
 * into a tile border or the skin preview. Skin rename, delete and save handlers change the skin
 * library and then call ShowContent(true) to rebuild the page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Midnight.Launcher;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Services;
using MidnightLauncher.Ui;
using Resources;

namespace MidnightLauncher.Pages;

public sealed partial class CosmeticsPage : Page, IArgumentPage, IBackPage
{
    /// <summary>
    /// A single shared Instance carries the predicates and selectors below, and static delegate
    /// fields of matching shapes sit beside them. Most predicates compare Cosmetic.Type with a
    /// StringTable value. Some also require the matching payload (Effect, Trim or Model) to be
    /// non-null, so a cosmetic of the right type without that payload fails those tests.
    /// </summary>
    [Serializable]
    private sealed class CosmeticFilters
    {
        public static Func<string, bool> IsNotNullText;
        public static Func<Cosmetic, bool> IsPrimaryType;
        public static Func<Cosmetic, bool> HasEffectType;
        public static Func<Cosmetic, bool> HasTrimType;
        public static Func<(JsonObject, byte[]), string> ReadJsonText;
        public static Func<Cosmetic, bool> IsPrimaryTypeAlt;
        public static Func<Cosmetic, bool> IsHuType;
        public static Func<Cosmetic, bool> HasModelOfType;
        public static Func<Cosmetic, bool> IsPrimaryTypeMatch;
        public static Func<Cosmetic, bool> IsPrimaryTypeCheck;
        public static Func<Cosmetic, bool> HasEffectTypeAlt;
        public static Func<Cosmetic, bool> IsHuTypeMatch;
        public static Func<Cosmetic, bool> HasTrimTypeAlt;
        public static Func<Cosmetic, bool> IsHvType;
        public static Func<Cosmetic, bool> HasModelTypeAlt;
        public static Func<KeyValuePair<string, string>, bool> HasNonNullValue;
        public static Func<OfficialCape, bool> IsActiveCape;
        public static Func<Cosmetic, bool> IsOwnedCosmetic;
        public static Func<Cosmetic, string> CosmeticId;
        public static Func<OfficialCape, bool> IsActiveOfficialCape;
        public static Func<Preset, string> PresetId;

        public static readonly CosmeticFilters Instance = new CosmeticFilters();

        internal bool HasText(string text) => text != null;

        internal bool IsPrimary(Cosmetic cosmetic) => cosmetic.Type == StringTable.ek();

        internal bool IsEffectType(Cosmetic cosmetic) => cosmetic.Type == StringTable.Hu() && cosmetic.Effect is not null;

        internal bool IsTrimType(Cosmetic cosmetic) => cosmetic.Type == StringTable.HV() && cosmetic.Trim is not null;

        /// <summary>
        /// Reads the name property from the JSON half of the pair and ignores the byte array. It
        /// yields null when the property is absent, because of the ?. before ToString.
        /// </summary>
        internal string ReadJsonTextValue((JsonObject, byte[]) entry) => entry.Item1[StringTable.NameProperty()]?.ToString();

        internal bool IsPrimaryAlt(Cosmetic cosmetic) => cosmetic.Type == StringTable.ek();

        internal bool IsHuCosmetic(Cosmetic cosmetic) => cosmetic.Type == StringTable.Hu();

        internal bool IsModelCosmetic(Cosmetic cosmetic) => cosmetic.Type == StringTable.mI() && cosmetic.Model != null;

        internal bool IsPrimaryBackup(Cosmetic cosmetic) => cosmetic.Type == StringTable.ek();

        internal bool IsPrimaryExtra(Cosmetic cosmetic) => cosmetic.Type == StringTable.ek();

        internal bool IsEffectExtra(Cosmetic cosmetic) => cosmetic.Type == StringTable.Hu() && cosmetic.Effect is not null;

        internal bool IsHuExtra(Cosmetic cosmetic) => cosmetic.Type == StringTable.Hu();

        internal bool IsTrimExtra(Cosmetic cosmetic) => cosmetic.Type == StringTable.HV() && cosmetic.Trim is not null;

        internal bool IsHvCosmetic(Cosmetic cosmetic) => cosmetic.Type == StringTable.HV();

        internal bool IsModelExtra(Cosmetic cosmetic) => cosmetic.Type == StringTable.mI() && cosmetic.Model != null;

        internal bool HasValue(KeyValuePair<string, string> pair) => pair.Value != null;

        internal bool IsActive(OfficialCape cape) => cape.Active;

        internal bool IsOwned(Cosmetic cosmetic) => cosmetic.Owned;

        internal string GetCosmeticId(Cosmetic cosmetic) => cosmetic.Id;

        internal bool IsActiveAlt(OfficialCape cape) => cape.Active;

        internal string GetPresetId(Preset preset) => preset.Id;
    }

    /// <summary>
    /// Keeps the GIF bytes and an optional target document so either FromGif or FromGifOn can run
    /// later, for example inside Task.Run.
    /// </summary>
    private sealed class CapeAnimationLoader
    {
        public byte[] GifBytes;
        public CapeDocument Document;

        internal CapeAnimation LoadFromGif() => CapeAnimation.FromGif(GifBytes);

        internal CapeAnimation LoadFromGifOn() => CapeAnimation.FromGifOn(GifBytes, Document);
    }

    /// <summary>
    /// Shared state for one cape or paint editor. The controls supply the placement settings,
    /// SourceDocument and SkinBytes supply the pixels, and ResultDocument keeps the latest render.
    /// SkipResize picks both how Render builds the image and which page method receives the encoded
    /// bytes.
    /// </summary>
    private sealed class CapeEditor
    {
        public int MaxIndex;
        public PaintKind Kind;
        public bool IsSlimModel;
        public int[] Indices;
        public ComboBox ItemCombo;
        public RadioButton FitRadio;
        public Slider ScaleSlider;
        public CheckBox MirrorCheck;
        public bool SkipResize;
        public CapeDocument SourceDocument;
        public byte[] SkinBytes;
        public CapeDocument ResultDocument;
        public Image PreviewImage;
        public CosmeticsPage Owner;

        /// <summary>
        /// MaxIndex is the upper bound for selectable size indices, so indices above it fail this
        /// test.
        /// </summary>
        internal bool IsAtOrBelow(int index) => index <= MaxIndex;

        internal string DescribeSize(int index)
        {
            // Appends the current-size marker only to the entry whose index equals MaxIndex. For
            // MaxIndex 2, entries 0 and 1 get EmptyText and entry 2 gets the marker.
            return PaintKinds.Size(Kind, index, IsSlimModel) + (index == MaxIndex ? StringTable.CurrentSizeMarker() : StringTable.EmptyText());
        }

        internal async Task ApplyCapeAsync()
        {
            var placement = new CapePlacement();
            placement.Owner = this;
            // SelectedIndex is -1 when nothing is selected, and Math.Max clamps that to 0, so the
            // first entry of Indices is used as the width.
            placement.Width = Indices[Math.Max(0, ItemCombo.SelectedIndex)];
            // IsChecked is a nullable bool, and GetValueOrDefault turns null (indeterminate) into
            // false. An unchecked or indeterminate radio therefore gives Contain.
            placement.Fit = FitRadio.IsChecked.GetValueOrDefault() ? CapeFit.Cover : CapeFit.Contain;
            placement.Scale = ScaleSlider.Value;
            placement.Mirror = MirrorCheck.IsChecked.GetValueOrDefault();

            // Rendering runs through Task.Run so the image work stays off the calling thread. A
            // null result ends the update, leaving the preview and applied cosmetic unchanged.
            ResultDocument = await Task.Run(() => placement.Render());
            if (ResultDocument == null)
                return;

            // The same encoded bytes feed the preview bitmap and the apply call, so what is shown
            // matches what is sent.
            byte[] bytes = CapeImaging.Encode(ResultDocument);
            using (var stream = new MemoryStream(bytes))
            {
                PreviewImage.Source = new Bitmap(stream);
                // With SkipResize set, the bytes go to ApplyCosmeticAsync with a null cosmetic.
                // Otherwise they go to ApplyPaint under the editor's Kind.
                if (SkipResize)
                    await Owner.ApplyCosmeticAsync(null, bytes, true);
                else
                    await Owner.ApplyPaint(Kind, bytes, false);
            }
        }

        /// <summary>
        /// Each control event below starts a fresh render without awaiting it, so quick changes can
        /// leave several renders running at once. Each one writes ResultDocument and the preview
        /// when it finishes.
        /// </summary>
        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _ = ApplyCapeAsync();
        }

        internal void OnButtonClick(object sender, RoutedEventArgs e)
        {
            _ = ApplyCapeAsync();
        }

        internal void OnToggleChanged(object sender, RoutedEventArgs e)
        {
            _ = ApplyCapeAsync();
        }

        internal void OnValueChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            // A property-changed event fires for every property of the slider, so only Value
            // changes trigger a re-render.
            if (e.Property == RangeBase.ValueProperty)
                _ = ApplyCapeAsync();
        }
    }

    private sealed class CapePlacement
    {
        public int Width;
        public CapeFit Fit;
        public double Scale;
        public bool Mirror;
        public CapeEditor Owner;

        /// <summary>
        /// When resizing is allowed and a source document exists, the source is resized only if its
        /// width differs from Width, and the skin is placed onto it. Otherwise the skin is placed
        /// on a new image Width wide. Both paths pass the same fixed colour value.
        /// </summary>
        internal CapeDocument Render()
        {
            if (!Owner.SkipResize && Owner.SourceDocument != null)
            {
                var target = Owner.SourceDocument.Width == Width ? Owner.SourceDocument : CapeImaging.Resize(Owner.SourceDocument, Width);
                return CapeImaging.PlaceOn(target, Owner.SkinBytes, Fit, Scale, Mirror, 0xFF0E1116u);
            }
            return CapeImaging.Place(Owner.SkinBytes, Width, Fit, Scale, Mirror, 0xFF0E1116u);
        }
    }

    private sealed class CosmeticButtonFactory
    {
        public string CosmeticType;
        public CosmeticsPage Owner;

        /// <summary>
        /// Used to filter the library down to the single type this factory builds tiles for.
        /// </summary>
        internal bool IsOfType(Cosmetic cosmetic) => cosmetic.Type == CosmeticType;

        internal Control BuildItem(Cosmetic cosmetic)
        {
            // A tile is marked equipped when its id matches what the page reports as equipped for
            // CosmeticType.
            return Owner.MakeCapeTile(cosmetic, cosmetic.Id == Owner.EquippedIdFor(CosmeticType));
        }
    }

    private sealed class CapeTileContext
    {
        public CosmeticsPage Owner;
        public Cosmetic Cosmetic;
        public bool Clear2;

        internal void SelectItem()
        {
            Owner.ApplyCosmeticAsync(Cosmetic);
        }

        /// <summary>
        /// Clear2 decides whether EquipGearAsync receives this cosmetic or null for its type.
        /// </summary>
        internal Task ApplyTypeAsync()
        {
            return Owner.EquipGearAsync(Cosmetic.Type, Clear2 ? null : Cosmetic);
        }
    }

    private sealed class CapeAnimationDeserializer
    {
        public byte[] JsonBytes;

        /// <summary>
        /// JsonSerializer returns null for a JSON null literal. Prepare runs only on a real object,
        /// and the null is passed back to the caller.
        /// </summary>
        internal CapeAnimation DeserializeAnimation()
        {
            CapeAnimation animation = JsonSerializer.Deserialize<CapeAnimation>(JsonBytes, Midnight.Launcher.Json.Options);
            if (animation != null)
                SkinPreview.Prepare(animation);
            return animation;
        }
    }

    private sealed class CosmeticPreviewContext
    {
        public Library Library;

        /// <summary>
        /// Both checks need the type and the id to match, so a cosmetic of another type never
        /// counts as equipped, even if its id matches Library.Equipped.Elytra.
        /// </summary>
        internal bool IsEquippedElytra(Cosmetic cosmetic)
        {
            return cosmetic.Type == StringTable.gv() && cosmetic.Id == Library.Equipped.Elytra;
        }

        internal bool IsEquippedShield(Cosmetic cosmetic)
        {
            return cosmetic.Type == StringTable.Be() && cosmetic.Id == Library.Equipped.Shield;
        }
    }

    private sealed class EffectPreviewActions
    {
        public CosmeticsPage Owner;
        public Cosmetic Cosmetic;
        public bool Clear3;

        /// <summary>
        /// Sets the effect and the footer text before turning the preview to the front, so the
        /// effect is visible once it faces the viewer.
        /// </summary>
        internal void ShowEffectPreview()
        {
            Owner.skinPreview.SetEffect(Cosmetic.Effect);
            Owner.footerLabel.Text = StringTable.PreviewLabelPrefix() + Cosmetic.Name;
            Owner.skinPreview.ShowFront();
        }

        internal Task ApplyEffectAsync()
        {
            return Owner.EquipEffectAsync(Clear3 ? null : Cosmetic);
        }
    }

    private sealed class CosmeticSelectionActions
    {
        public CosmeticsPage Owner;
        public Cosmetic Cosmetic;
        public bool Remove2;

        internal void Select()
        {
            Owner.PreviewCosmetic(Cosmetic);
        }

        internal Task ApplySelectionAsync()
        {
            return Owner.ApplyTrimAsync(Remove2 ? null : Cosmetic);
        }
    }

    /// <summary>
    /// Stores a slot name so a cosmetic list can be filtered down to one slot. SlotItemFactory
    /// reads the same closure to get the slot and the page.
    /// </summary>
    private sealed class SlotClosure
    {
        public string SlotName;
        public CosmeticsPage Owner;

        internal bool IsInSlot(Cosmetic cosmetic) => cosmetic.Slot == SlotName;
    }

    private sealed class SlotItemFactory
    {
        public string Id;
        public SlotClosure Filter;

        internal Control BuildSlotItem(Cosmetic cosmetic)
        {
            // Only the cosmetic whose id equals Id is built as the selected tile for the slot.
            return Filter.Owner.WearableTile(Filter.SlotName, cosmetic, cosmetic.Id == Id);
        }
    }

    private sealed class CosmeticToggleActions
    {
        public CosmeticsPage Owner;
        public Cosmetic Cosmetic;
        public string Type;
        public bool Clear4;

        internal void RefreshCosmetic()
        {
            // The preview task is started but not awaited, so this handler returns at once.
            _ = Owner.PreviewModelAsync(Cosmetic);
        }

        internal Task SetTypeAsync()
        {
            return Owner.EquipModelAsync(Type, Clear4 ? null : Cosmetic);
        }
    }

    private sealed class CosmeticRemoveActions
    {
        public CosmeticsPage Owner;
        public Cosmetic Cosmetic;
        public bool Clear5;

        internal void HideCosmetic()
        {
            // Passes no bytes and false, unlike CapeEditor, which passes encoded bytes and true.
            Owner.ApplyCosmeticAsync(Cosmetic, null, false);
        }

        internal Task ApplyCosmeticAsync()
        {
            return Owner.EquipCapeAsync(Clear5 ? null : Cosmetic);
        }
    }

    /// <summary>
    /// Cycles a list of frames on one Image, with Timer pacing each frame by its own duration.
    /// Frames must hold at least one entry, because the index is taken modulo Frames.Count.
    /// </summary>
    private sealed class CapeAnimationClosure
    {
        public int FrameIndex;
        public List<IImage> Frames;
        public Image Image;
        public DispatcherTimer Timer;
        public CapeAnimation Animation;

        internal void OnTick(object sender, EventArgs e)
        {
            // The modulo wraps the index. With 3 frames, index 2 moves to 0.
            FrameIndex = (FrameIndex + 1) % Frames.Count;
            Image.Source = Frames[FrameIndex];
            // The interval is set for the frame just shown, so each frame stays up for its own
            // duration, at least 40 ms. A duration of 20 becomes 40, and a duration of 100 stays
            // 100.
            Timer.Interval = TimeSpan.FromMilliseconds(Math.Max(40, Animation.Durations[FrameIndex]));
        }

        /// <summary>
        /// Starting and stopping the timer with visual-tree attachment keeps the animation running
        /// only while the image is part of a visual tree.
        /// </summary>
        internal void OnAttached(object sender, VisualTreeAttachmentEventArgs e)
        {
            Timer.Start();
        }

        internal void OnDetached(object sender, VisualTreeAttachmentEventArgs e)
        {
            Timer.Stop();
        }
    }

    private sealed class CapeThumbnailLoader
    {
        public OfficialCape Cape;
        public Border Border;
        public CosmeticsPage Owner;
        public Account Account;

        internal async Task LoadThumbnailAsync()
        {
            var updater = new ThumbnailUpdater();
            updater.Owner = this;
            // The texture is fetched without cancellation. The Border is then updated through
            // AppState.Post, not directly from this method.
            updater.Bytes = await Page.State.Core.Skins.GetTextureAsync(Cape.Url, CancellationToken.None);
            AppState.Post(updater.ApplyThumbnail);
        }

        internal void StartThumbnailLoad()
        {
            // Starts the preview download through Task.Run and does not await or keep the returned
            // task.
            Task.Run(LoadPreviewTextureAsync);
        }

        internal async Task LoadPreviewTextureAsync()
        {
            var updater = new PreviewUpdater();
            updater.Owner = this;
            updater.Bytes = await Page.State.Core.Skins.GetTextureAsync(Cape.Url, CancellationToken.None);
            AppState.Post(updater.ApplyPreview);
        }

        internal Task ActivateCapeAsync()
        {
            // Choosing an already active cape passes null, and choosing an inactive one passes the
            // cape, so the same tile action toggles it.
            return Owner.SetOfficialCapeAsync(Account, Cape.Active ? null : Cape);
        }
    }

    private sealed class ThumbnailUpdater
    {
        public byte[] Bytes;
        public CapeThumbnailLoader Owner;

        internal void ApplyThumbnail()
        {
            // When the download gave no bytes, the tile falls back to a themed cape icon instead
            // of a body render.
            Owner.Border.Child = Bytes == null
                ? Icons.Themed(StringTable.CapeIconName(), StringTable.CapeIconTone(), 16, 2)
                : CapeOnBody(Bytes);
        }
    }

    private sealed class PreviewUpdater
    {
        public byte[] Bytes;
        public CapeThumbnailLoader Owner;

        internal void ApplyPreview()
        {
            // The download may finish after the user has picked another entry. The preview is
            // updated only if the selected preset key is still this cape's key, so a late result
            // cannot overwrite a newer selection.
            if (Owner.Owner.SelectedPresetId != StringTable.OfficialCapeKeyPrefix + Owner.Cape.Id)
                return;
            // The cape is set before ShowBack turns the model around, so the back view shows the
            // new texture.
            Owner.Owner.skinPreview.SetCape(Bytes);
            Owner.Owner.skinPreview.ShowBack();
            Owner.Owner.footerLabel.Text = StringTable.PreviewLabelPrefix() + Owner.Cape.Alias;
        }
    }

    private sealed class SkinMenuClosure
    {
        public SavedSkin Skin;
        public CosmeticsPage Owner;

        /// <summary>
        /// Event handlers are async void, so any exception escaping here is not passed back to the
        /// event source.
        /// </summary>
        internal async void OnRename(object sender, RoutedEventArgs e)
        {
            string name = await Overlay.Current.Prompt(StringTable.GetString4657(), StringTable.RenameSkinLabel(), Skin.Name, StringTable.RenameSkinHint(), 32);
            // A null answer from the prompt means no name was given, and the library is left
            // unchanged.
            if (name == null)
                return;
            Page.State.Core.SkinLibrary.Rename(Skin.Id, name);
            // ShowContent(true) rebuilds the page so the list shows the renamed skin.
            Owner.ShowContent(true);
        }

        internal async void OnDelete(object sender, RoutedEventArgs e)
        {
            bool confirmed = await Overlay.Current.Confirm(StringTable.GetString4658(), StringTable.GetString4659() + Skin.Name + StringTable.GetString4660(), StringTable.DeleteButtonText(), true);
            // Removal happens only after the user confirms. The name is built into the confirm
            // text from the Skin.Name value.
            if (!confirmed)
                return;
            Page.State.Core.SkinLibrary.Remove(Skin.Id);
            Owner.ShowContent(true);
        }
    }

    private sealed class SkinSaveActions
    {
        public CosmeticsPage Owner;
        public byte[] Bytes;
        public bool Overwrite;
        public string Name;

        internal Task SaveSkinAsync()
        {
            return Owner.UploadSkinAsync(Bytes, Overwrite, true);
        }

        /// <summary>
        /// Opens the preview with the same name, bytes and overwrite flag this object holds.
        /// </summary>
        internal void OnSave(object sender, RoutedEventArgs e)
        {
            Owner.ShowSkinPreview(Name, Bytes, Overwrite);
        }
    }

    private sealed partial class SavedSkinContext
    {
        public string ModelPrefix;
        public byte[] Bytes;
        public bool Overwrite;
        public CosmeticsPage Owner;

        internal void AddSkin()
        {
            // Only LauncherException is caught and shown as an error toast. Other exceptions from
            // Add, Toast or ShowContent pass to the caller.
            try
            {
                Page.State.Core.SkinLibrary.Add(ModelPrefix, Bytes, Overwrite);
                // ModelPrefix is the value passed to Add and also starts the success toast text,
                // and the view is rebuilt only after Add succeeds.
                Page.State.Toast(ModelPrefix + StringTable.SkinSavedSuffix(), StringTable.SuccessToastTitle(), null);
                Owner.ShowContent(true);
            }
            catch (LauncherException ex)
            {
                Page.State.Toast(ex.Message, StringTable.ErrorToastTitle(), null);
            }
        }
    }
}
