using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Resources;
using MidnightLauncher.Design;
using MidnightLauncher.Ui;
using Midnight.Launcher;
using Midnight.Launcher.Services;
using SkiaSharp;
using Key = Avalonia.Input.Key;
using Path = System.IO.Path;
using UiIcons = MidnightLauncher.Ui.Icons;

namespace MidnightLauncher.Pages;

using Ui = MidnightLauncher.Ui.Ui;

public sealed partial class CosmeticsPage : Page, IArgumentPage, IBackPage
{
    void BuildHeader()
    {
        var label = Ui.Text(Tr.Say("cosm.lift"), "Muted", "Small");
        label.VerticalAlignment = VerticalAlignment.Center;
        liftText.VerticalAlignment = VerticalAlignment.Center;
        liftText.TextAlignment = TextAlignment.Center;
        liftText.Width = 34;
        // Tabular figures keep every digit the same width, so the fixed 34-wide label does not
        // shift as the value changes.
        liftText.FontFeatures = new FontFeatureCollection { FontFeature.Parse("tnum") };
        var lower = Ui.IconBtn(UiIcons.Glyph.Minus, Tr.Say("cosm.lift.lower"), RotateLeft, "Small");
        var raise = Ui.IconBtn(UiIcons.Glyph.Plus, Tr.Say("cosm.lift.raise"), RotateRight, "Small");
        liftUpButton = lower;
        liftDownButton = raise;
        var row = Ui.Row(6, label, lower, liftText, raise);
        foreach (var child in row.Children) child.VerticalAlignment = VerticalAlignment.Center;
        row.HorizontalAlignment = HorizontalAlignment.Center;
        focusBorder.Child = row;
        focusBorder.Padding = new Thickness(10, 5);
        focusBorder.HorizontalAlignment = HorizontalAlignment.Center;
        focusBorder.CornerRadius = Tokens.Radius(8);
        focusBorder.Classes.Add("DimSurface");
        // The key handler is a tunnel handler, so the border sees key presses before its child
        // buttons do.
        focusBorder.AddHandler(InputElement.KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        focusBorder.PointerPressed += OnPreviewPressed;
    }

    void RefreshLift()
    {
        // The lift box appears only while glasses are worn. Otherwise the preview lift is reset to
        // 0.
        var wearing = library?.Equipped.Models.GetValueOrDefault(StringTable.lB()) != null;
        focusBorder.IsVisible = wearing;
        skinPreview.GlassesLift = wearing ? library!.Equipped.Lifts.GetValueOrDefault(StringTable.lB()) : 0;
        ApplyLiftRange();
    }

    (double, double) GetLiftRange() => skinPreview.GlassesRange() ?? (-2d, 2d);

    void ApplyLiftRange()
    {
        var (min, max) = GetLiftRange();
        // The range comes from the preview model and falls back to -2..2, so the shown lift is
        // clamped each time the range is applied.
        var lift = Math.Clamp(skinPreview.GlassesLift, min, max);
        // The preview is only written when clamping changed the value, which avoids resetting it
        // to the same number.
        if (lift != skinPreview.GlassesLift) skinPreview.GlassesLift = lift;
        liftText.Text = FormatLift(lift);
        // At the lower limit the button that calls RotateLeft is disabled, and at the upper limit
        // the one that calls RotateRight.
        if (liftUpButton != null) liftUpButton.IsEnabled = lift > min;
        if (liftDownButton != null) liftDownButton.IsEnabled = lift < max;
    }

    /// <summary>
    /// Zero has no sign, and negatives are written with an explicit minus on the absolute value:
    /// 1.25 gives "+1.25", -0.5 gives "-0.5", 0.333 gives "+0.33".
    /// </summary>
    static string FormatLift(double lift) =>
        lift == 0 ? "0" : lift > 0 ? $"+{lift:0.##}" : $"-{-lift:0.##}";

    void NudgeLift(double step)
    {
        if (library?.Equipped.Models.GetValueOrDefault(StringTable.lB()) == null) return;
        var (min, max) = GetLiftRange();
        // The stored lift is clamped before stepping, so a value saved under a wider range moves
        // back inside the current one instead of being stuck beyond it.
        var current = Math.Clamp(library.Equipped.Lifts.GetValueOrDefault(StringTable.lB()), min, max);
        var lift = Math.Clamp(current + step, min, max);
        // At either end of the range the step changes nothing, so no preview update and no save
        // are scheduled.
        if (lift == current) return;
        library.Equipped.Lifts[StringTable.lB()] = lift;
        skinPreview.GlassesLift = lift;
        ApplyLiftRange();
        liftTimer?.Stop();
        // Each nudge replaces the timer, so a run of clicks saves once, 500 ms after the last one,
        // with the value from that last click.
        liftTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // The handler stops the timer before it sends, so it cannot tick again while the save is
        // still running.
        liftTimer.Tick += new DelayedScrollHandler { Page = this, DelayMs = lift }.OnDelayedLayout;
        liftTimer.Start();
    }

    /// <summary>False while an editor holds unsaved edits.</summary>
    public override bool CanLeave() =>
        capeEditor?.Dirty != true && effectEditor?.Dirty != true && trimEditor?.Dirty != true && wearableEditor?.Dirty != true;

    public override void DiscardChanges()
    {
        // Only the innermost open editor closes, in this order: wearable, effect, trim. The cape
        // editor's edits are discarded only when none of these is open.
        if (wearableEditor != null) { CloseWearableEditor(); return; }
        if (effectEditor != null) { CloseEffectEditor(); return; }
        if (trimEditor != null) { CloseTrimEditor(); return; }
        capeEditor?.Discard();
        CloseCapeEditor();
    }

    /// <summary>Escape or the back button; confirms before leaving an editor that has unsaved edits.</summary>
    public bool GoBack()
    {
        // While any editor is open, back is consumed (true) and never leaves the page. Dirty
        // editors ask first, and clean ones close at once.
        if (wearableEditor != null) { if (wearableEditor.Dirty) ConfirmLeaveAndDiscardAsync(); else CloseWearableEditor(); return true; }
        if (effectEditor != null) { if (effectEditor.Dirty) ConfirmLeaveAndDiscardAsync(); else CloseEffectEditor(); return true; }
        if (trimEditor != null) { if (trimEditor.Dirty) ConfirmLeaveAndDiscardAsync(); else CloseTrimEditor(); return true; }
        // With no editor open, false lets the caller handle back itself.
        if (capeEditor == null) return false;
        if (capeEditor.Dirty) ConfirmLeaveAndDiscardAsync(); else CloseCapeEditor();
        return true;
    }

#if REPEAT // Left out: the same job as ConfirmLeaveAndDiscardAsync (CosmeticsPage.Equipping), written against a dialog layer that exists nowhere.
    async Task PromptUnsavedAsync()
    {
        var dlg = new ContentDialog
        {
            Title = Tr.Say("cosm.saveQ"), Content = Tr.Say("cosm.saveBody"),
            PrimaryButtonText = Tr.Say("cosm.saveExit"), SecondaryButtonText = Tr.Say("cosm.noSave"),
            CloseButtonText = Tr.Say("g.cancel"), DefaultButton = ContentDialogButton.Primary
        };
        Loader.MarkHandled();
        // A dismissed dialog counts as None, which neither saves nor discards.
        var r = (await dlg.ShowAsync()) ?? ContentDialogResult.None;
        // The page is left only after a save that reports success. A failed save keeps the user on
        // the page with the edits.
        if (r == ContentDialogResult.Primary && (await Save())) Loader.ExitPage();
        else if (r == ContentDialogResult.Secondary) DiscardChanges();
    }
#endif

    /// <summary>Headless review hook behind <c>--show skin-preview &lt;png&gt;</c>: imports a local file.</summary>
    public Task OpenArtworkForTest(string path, string name) => ImportCosmeticAsync(path, null, name, null);

    const string CapeMap = "cape-artwork.json";
    static string StudioFolder => Path.Combine(App.Paths.Root, "studio");

    /// <summary>
    /// The mapping is read, updated and rewritten as a whole. A later call for the same cape id
    /// replaces its path.
    /// </summary>
    internal static void SaveFileMapping(string capeId, string path)
    {
        try
        {
            // A missing or unreadable map starts a new empty one.
            var map = Json.Read<Dictionary<string, string>>(Path.Combine(StudioFolder, CapeMap)) ?? new();
            map[capeId] = path;
            Json.Write(Path.Combine(StudioFolder, CapeMap), map);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // The raw art behind a cape, so its editor re-opens with your own strokes instead of a flat paint.
    internal static string? LookupFileMapping(string capeId)
    {
        var map = Json.Read<Dictionary<string, string>>(Path.Combine(StudioFolder, CapeMap));
        // A mapping whose file has since been deleted gives null.
        return map != null && map.TryGetValue(capeId, out var p) && File.Exists(p) ? p : null;
    }

#if REPEAT // Left out: the import job is ImportCosmeticAsync in CosmeticsPage.ArtworkImport; this copy leans on a drawing layer that exists nowhere.
    /// <summary>Imports or replaces a cape by redrawing it from a source file: same generator, exact colours.</summary>
    internal async Task<bool> ImportCosmeticAsync(string source, Cosmetic? editing, string? artName, CapeDocument? doc = null)
    {
        try
        {
            var drawn = await Task.Run(() => CapeFoil.Reskin(File.ReadAllBytes(source)));
            var png = await UiMotion.OverlayResult(doc?.Foil(drawn) ?? drawn);
            // New capes get "cape-" plus the first 8 hex digits of a new GUID. An edit keeps the
            // cape's existing id, so its drawing and mapping are overwritten in place.
            var id = editing?.Id ?? "cape-" + Guid.NewGuid().ToString("N")[..8];
            await State.Session.Library.Cosmetics.RecordDrawing(id, artName ?? Tr.Say("cosm.savedCape"), png);
            // Keep the drawing editable.
            SaveFileMapping(id, source);
            Loader.TaggedTestShot(ref App.DemoShot, "cape-saved");
            Loader.TestMarker("cape-saved");
            Toast(Tr.Say("cosm.editingElytra"));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            // Unreadable or invalid source art gives false instead of throwing. Other exception
            // types still propagate.
            return false;
        }
    }
#endif

    Control BuildCapeTab()
    {
        var header = Ui.Paragraph(Tr.Say("cosm.yours.h"), "caption", "Small");
        // When the status view returns a control (for example while loading), it replaces the
        // whole tab.
        if (BuildStatusView("cape", "capes") is { } gate) return gate;
        var mine = SortCosmetics(library.Cosmetics.Where(c => c.Type == StringTable.ek()));
        var halls = BuildGallery("capes", mine, BuildCapeTile, 25);
        var left = Ui.Col(12, header, CreateSearchState(mine.Count) ?? halls);
        // The empty hint checks the whole library, not the filtered list.
        if (!library.Cosmetics.Any(c => c.Type == StringTable.ek())) left.Children.Add(Ui.Paragraph(Tr.Say("cosm.browseEmpty"), "Muted"));
        var scroll = new ScrollViewer { Content = left };
        return scroll;
    }

    Control BuildSlotTab(string type)
    {
        var elytra = type == StringTable.gv();
        if (BuildStatusView(elytra ? "elytra" : "shield", elytra ? "elytras" : "shields") is { } gate) return gate;
        var header = Ui.Paragraph(elytra ? Tr.Say("cosm.elytra.h") : Tr.Say("cosm.shield.h"), "caption", "Small");
        var list = SortCosmetics(library.Cosmetics.Where(c => c.Type == type));
        // The equipped tile is marked, and its equip action passes null, so clicking it unequips.
        var gallery = BuildGallery(type, list, c => MakeCapeTile(c, c.Id == EquippedIdFor(type)), 25);
        var left = Ui.Col(12, header, CreateSearchState(list.Count) ?? gallery);
        // The empty hint is skipped during a search, where an empty list only means no matches.
        if (list.Count == 0 && !Searching)
            left.Children.Add(Ui.Paragraph(elytra ? Tr.Say("cosm.elytra.empty") : Tr.Say("cosm.shield.empty"), "Muted"));
        var scroll = new ScrollViewer { Content = left };
        return scroll;
    }

    string? EquippedIdFor(string type) =>
        type == StringTable.gv() ? library?.Equipped.Elytra : library?.Equipped.Shield;

    Control MakeCapeTile(Cosmetic cosmetic, bool current)
    {
        var body = Ui.Classes<Border>(new Border
        {
            Width = 70, Height = 108, CornerRadius = Tokens.Radius(6), ClipToBounds = true,
            Child = Ui.Spinner(14)
        }, "DimSurface");
        _ = LoadCapeThumbnailAsync(body, cosmetic);
        // Clicking the tile puts the elytra or shield on the preview; the button equips it, or
        // takes it off when it is the one worn.
        var actions = new CapeTileContext { Owner = this, Cosmetic = cosmetic, Clear2 = current };
        return BuildCosmeticButton(cosmetic.Type + ":" + cosmetic.Id, body, cosmetic.Name, current,
            actions.SelectItem, actions.ApplyTypeAsync);
    }

    void UpdateEquipButtons()
    {
        var hasElytra = library?.Equipped.Elytra != null && capeEditor == null;
        var hideElytra = State.Core.Settings.HideElytraInPreview;
        cancelButton.IsVisible = hasElytra;
        Ui.Tip(cancelButton, hideElytra ? Tr.Say("cosm.showElytra") : Tr.Say("cosm.hideElytra"));
        cancelButton.Opacity = hideElytra ? 0.55 : 1;

        var hasShield = library?.Equipped.Shield != null && capeEditor == null;
        var hideShield = State.Core.Settings.HideShieldInPreview;
        confirmButton.IsVisible = hasShield;
        Ui.Tip(confirmButton, hideShield ? Tr.Say("cosm.showShield") : Tr.Say("cosm.hideShield"));
        confirmButton.Opacity = hideShield ? 0.55 : 1;

        // With both an elytra and a shield worn, the alternate pair of buttons is shown instead of
        // the single ones.
        var editor = hasElytra && hasShield;
        bodyElytraButton.IsVisible = backButton.IsVisible = !editor;
        bothElytraButton.IsVisible = backIconButton.IsVisible = editor;
    }

#if REPEAT // Left out: the animation load is LoadAnimationAsync (CosmeticsPage.Equipping) with FetchAnimationAsync (CosmeticsPage.PresetPreview) through the page's services client.
    async Task<MidnightLauncher.Ui.CapeAnimation> LoadAnimationAsync(string kind)
    {
        // Without keys, no request is made and the animation is None.
        if (!AppKeys.TryOpen(out var open)) return MidnightLauncher.Ui.CapeAnimation.None;
        // The MIDNIGHT_HUB environment variable overrides the default hub address.
        var client = new ServicesClient(Environment.GetEnvironmentVariable("MIDNIGHT_HUB") ?? Configuration.ConnectConfig.DefaultHubUrl, open);
        try { return await FetchAnimationAsync(client, kind); }
        finally { client.Dispose(); }
    }

    static async Task<MidnightLauncher.Ui.CapeAnimation> FetchAnimationAsync(ServicesClient client, string kind)
    {
        // "vanilla:" kinds load locally from the text after the prefix, with no network call.
        if (kind.StartsWith("vanilla:", StringComparison.Ordinal))
            return MidnightLauncher.Ui.CapeAnimation.Load(kind["vanilla:".Length..]);
        var result = await client.Assets.Details(kind);
        // A failed request or a missing "animation" entry gives None.
        return result is ApiResult.Success<LibraryAssetDetail> { Value: { } detail } && detail.Extra.TryGetValue("animation", out var animation)
            ? MidnightLauncher.Ui.CapeAnimation.Load(animation)
            : MidnightLauncher.Ui.CapeAnimation.None;
    }
#endif

    internal Task ApplyPaint(PaintKind kind, byte[] png, bool showIt = false)
    {
        // Bumping loadVersion marks any load already in flight as out of date.
        loadVersion++;
        switch (kind)
        {
            case PaintKind.Elytra: skinPreview.SetElytra(png); if (showIt) skinPreview.ShowBack(); break;
            case PaintKind.Shield: skinPreview.SetShield(png); if (showIt) skinPreview.ShowShield(); break;
            // Any kind other than elytra or shield is applied as a cape.
            default: return ApplyCosmeticAsync(null, png, true);
        }
        if (capeEditor != null) footerLabel.Text = Tr.Say("cosm.editingArt") + PaintKinds.Noun(kind).ToLowerInvariant() + ")";
        return Task.CompletedTask;
    }

    public static Control ElytraOnBody(byte[] png)
    {
        var skin = new MidnightLauncher.Ui.SkinPreview { Animate = !App.ReduceMotion, IsHitTestVisible = false };
        // No skin to match yet, so the body shows a plain figure.
        skin.SetPlain(ModelThumb.FigureColor(null));
        skin.SetElytra(png);
        skin.StartView(180);
        skin.ZoomBy(1.15);
        return skin;
    }

    public static Control ShieldFront(byte[] png)
    {
        try
        {
            using var ms = new MemoryStream(png);
            var bmp = new Bitmap(ms);
            // For example, a 128-wide texture gives px = 2, so the crop starts at (2, 2) and is
            // 24×44. The Max keeps px at 1 or more for textures under 64 wide.
            var px = Math.Max(1, bmp.PixelSize.Width / 64);              // pixels per texel
            var crop = new CroppedBitmap(bmp, new PixelRect(px, px, 12 * px, 22 * px));
            var cloth = new Image { Source = crop, Stretch = Stretch.Uniform, Margin = new Thickness(10) };
            // Nearest-neighbour scaling keeps the texels sharp instead of blurred.
            RenderOptions.SetBitmapInterpolationMode(cloth, BitmapInterpolationMode.None);
            return cloth;
        }
        catch (Exception) { return UiIcons.Themed(UiIcons.Glyph.Shield, UiIcons.GlyphKey.Shield, 16, 2); }
    }

    Control BuildWearableTab()
    {
        var header = Ui.Paragraph(Tr.Say("cosm.effect.browse"), "caption", "Small");
        if (BuildStatusView("effect", "effects") is { } gate) return gate;
        var list = SortCosmetics(library.Cosmetics.Where(c => c.Type == StringTable.Hu()));
        var gallery = BuildGallery("effects", list, BuildEffectTile, 25);
        var left = Ui.Col(12, header, CreateSearchState(list.Count) ?? gallery);
        if (!library.Cosmetics.Any(c => c.Type == StringTable.Hu())) left.Children.Add(Ui.Paragraph(Tr.Say("cosm.effect.empty"), "Muted"));
        var scroll = new ScrollViewer { Content = left };
        return scroll;
    }

    Control MakeEffectTile(Cosmetic it, bool cur)
    {
        var body = Ui.Classes<Border>(new Border
        {
            Width = 70, Height = 108, CornerRadius = Tokens.Radius(6), ClipToBounds = true
        }, "DimSurface");
        body.Child = it.Effect == null ? UiIcons.Themed(UiIcons.Glyph.Palette, UiIcons.GlyphKey.Palette, 20, 2) : new EffectThumb(it.Effect);
        var actions = new EffectPreviewActions { Owner = this, Cosmetic = it, Clear3 = cur };
        return BuildCosmeticButton("effect:" + it.Id, body, it.Name, cur,
            actions.ShowEffectPreview, actions.ApplyEffectAsync);
    }

#if REPEAT // Left out: deleting a made effect is StudioView's job (StudioDeleteAsync); this copy leans on a dialog and library layer that exists nowhere.
    async Task ApplyEffectAsync(Cosmetic effect)
    {
        var r = await Loader.ContentHost.ShowAsync();
        // The effect is removed only when the dialog ends with the primary button.
        if (r != ContentDialogResult.Primary) return;
        await State.Session.Library.Cosmetics.Remove(effect.Id);
        ShowPanel(BuildWearableTab());
    }
#endif

    Control BuildTrimTab()
    {
        var header = Ui.Paragraph(Tr.Say("cosm.trim.browse"), "caption", "Small");
        if (BuildStatusView("trim", "trims") is { } gate) return gate;
        var list = SortCosmetics(library.Cosmetics.Where(c => c.Type == StringTable.HV()));
        // Trims are laid out directly in a wrap panel rather than a gallery, so this tab has no
        // page size.
        var grid = new WrapPanel { ItemSpacing = 10, LineSpacing = 10 };
        foreach (var it in list) grid.Children.Add(MakeTrimTile(it, it.Id == library.Equipped.Trim));
        var left = Ui.Col(12, header, CreateSearchState(list.Count) ?? grid);
        if (!library.Cosmetics.Any(c => c.Type == StringTable.HV())) left.Children.Add(Ui.Paragraph(Tr.Say("cosm.trim.empty"), "Muted"));
        var scroll = new ScrollViewer { Content = left };
        return scroll;
    }
}
