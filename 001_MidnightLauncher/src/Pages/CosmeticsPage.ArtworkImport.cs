/*
 * Builds the skin preview's model list, loads the equipped elytra and shield into it, and runs the
 * dialog that turns an imported image into a cape-editor document. InitializeAsync merges equipped
 * library models with locally supplied ones. ReloadAsync restarts that merge and then loads elytra
 * and shield bytes and animations. Between awaits it drops results if the library changed, a cape
 * editor opened or a newer reload began. ImportCosmeticAsync configures a CapeEditor, shows an
 * overlay, and either opens the editor with the result or restores the earlier preview.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using MidnightLauncher.Ui;
using Midnight.Launcher.Services;
using Resources;

namespace MidnightLauncher.Pages;

public sealed partial class CosmeticsPage : Page, IArgumentPage, IBackPage
{
    /// <summary>
    /// The preview list is ordered as equipped library models first, then the pending model, then
    /// the moved files, bracketed by RefreshLift and ApplyLiftRange.
    /// </summary>
    async Task InitializeAsync()
    {
        RefreshLift();
        var list = new List<(JsonObject, byte[])>();
        var extra = pendingModel;
        var moved = modelFiles;
        // Collects the key read from each moved file's JSON and from the pending model, where a
        // missing pending model adds null, so equipped slots already supplied locally are skipped
        // below.
        var hats = moved.Select(t => t.Item1[StringTable.Lz()]?.ToString()).Append(extra?.Item1[StringTable.Lz()]?.ToString()).ToHashSet();
        if (library != null)
            foreach (var (kind, id) in library.Equipped.Models.ToList())
            {
                if (id == null || hats.Contains(kind)) continue;
                var known = library.Cosmetics.FirstOrDefault(c => c.Id == id);
                if (known == null) continue;
                var bytes = await LoadSkinBytesAsync(known);
                // Cosmetics whose bytes fail to load (null) are left out rather than added empty.
                if (bytes != null) list.Add((known.Model, bytes));
            }
        if (extra is { } t) list.Add(t);
        list.AddRange(moved);
        skinPreview.SetModels(list);
        ApplyLiftRange();
    }
    async Task ReloadAsync()
    {
        var profile = library;
        if (profile == null) return;
        // Each reload takes a new generation number, and the later check against loadVersion stops
        // an older reload from applying animations after a newer one started.
        var gen = ++loadVersion;
        // InitializeAsync is started without being awaited, so model loading runs alongside the
        // elytra and shield loading below.
        InitializeAsync();

        // The preview shows the elytra and shield the library has equipped.
        var worn = new CosmeticPreviewContext { Library = profile };
        // When a hide setting is on, the item stays null, which passes null bytes to the preview
        // and skips its animation.
        var elytra = Page.State.Core.Settings.HideElytraInPreview ? null : profile.Cosmetics.FirstOrDefault(worn.IsEquippedElytra);
        var shield = Page.State.Core.Settings.HideShieldInPreview ? null : profile.Cosmetics.FirstOrDefault(worn.IsEquippedShield);
        var el = elytra == null ? null : await LoadSkinBytesAsync(elytra);
        var sh = shield == null ? null : await LoadSkinBytesAsync(shield);
        // The awaits above can let the library be swapped or a cape editor open, and either one
        // abandons this reload.
        if (!ReferenceEquals(library, profile) || capeEditor != null) return;

        skinPreview.SetElytra(el);
        skinPreview.SetShield(sh);

        var elUp = await LoadAnimationAsync(elytra?.AnimationUrl);
        var shUp = await LoadAnimationAsync(shield?.AnimationUrl);
        if (gen != loadVersion || !ReferenceEquals(library, profile) || capeEditor != null) return;

        if (elUp != null)
            skinPreview.SetElytraAnimation(elUp);
        if (shUp != null)
            skinPreview.SetShieldAnimation(shUp);
    }
    internal async Task<bool> ImportCosmeticAsync(string bytePath, Cosmetic? cosmetic, string? selectedUrl, CapeDocument? document)
    {
        var editor = new CapeEditor()
        {
            SourceDocument = document,
            Owner = this
        };
        // Without a source document the kind is Cape, and capes skip the resize choice.
        editor.Kind = editor.SourceDocument?.Kind ?? PaintKind.Cape;
        editor.SkipResize = editor.Kind == PaintKind.Cape;
        editor.IsSlimModel = editor.SourceDocument?.EachWing ?? false;
        var kindName = PaintKinds.Noun(editor.Kind);
        var kindLabel = kindName.ToLowerInvariant();
        var (cropRect, _, faceName, previousUrl) = PaintKinds.Faces(editor.Kind);
        // Two-wing documents replace the kind's face, crop and label values; the crop is 36,2 with
        // a 20 by 20 size.
        if (editor.IsSlimModel)
        {
            previousUrl = StringTable.aPV();
            faceName = StringTable.aPv();
            cropRect = (36, 2, 20, 20);
        }
        // Unsaved edits in an open editor need confirmation, and declining returns false before
        // the file is read.
        if ((capeEditor?.Dirty ?? false) && !await Page.Overlay.Confirm(StringTable.aPW(), editor.SkipResize ? StringTable.aPY() : StringTable.aPw() + faceName + StringTable.aPX() + kindLabel + StringTable.aPx(), StringTable.aFg(), true)) return false;

        var imageBytes = await File.ReadAllBytesAsync(bytePath);
        editor.SkinBytes = imageBytes;
        // Falls back to 640 by 1024 when the image size cannot be read.
        var capeSize = CapeImaging.SizeOf(editor.SkinBytes) ?? (640, 1024);
        editor.Indices = PaintKinds.Widths(editor.Kind, editor.IsSlimModel);
        editor.MaxIndex = CapeImaging.SuggestWidth(capeSize.Item1, capeSize.Item2, editor.Kind);
        // An unlisted suggestion is replaced by the last width that passes IsAtOrBelow, or by the
        // largest listed width when none does.
        if (!editor.Indices.Contains(editor.MaxIndex))
        {
            editor.MaxIndex = editor.Indices.LastOrDefault(editor.IsAtOrBelow, editor.Indices[^1]);
        }
        // When resizing an existing document, a source width later in the list than the suggestion
        // wins. For example, source at list position 3 against a suggestion at position 1 keeps
        // the source width.
        if (editor.SourceDocument != null && !editor.SkipResize && Array.IndexOf(editor.Indices, editor.SourceDocument.Width) > Array.IndexOf(editor.Indices, editor.MaxIndex))
        {
            editor.MaxIndex = editor.SourceDocument.Width;
        }
        editor.ItemCombo = new ComboBox()
        {
            ItemsSource = editor.Indices.Select(editor.DescribeSize).ToList(),
            SelectedIndex = Math.Max(0, Array.IndexOf(editor.Indices, editor.MaxIndex)),
            Width = 270,
        };
        var capeRadio = new RadioButton { Content = StringTable.aPy() + faceName + StringTable.aPZ(), GroupName = StringTable.aPz(), IsChecked = true };
        editor.FitRadio = new RadioButton { Content = StringTable.apA(), GroupName = StringTable.aPz() };
        editor.ScaleSlider = new Slider { Minimum = -1, Maximum = 1, Value = 0, Width = 200 };
        editor.MirrorCheck = new CheckBox { Content = StringTable.apa() + previousUrl + StringTable.apB(), IsChecked = false };
        // The preview is square for shields and two-wing documents, otherwise twice as wide as
        // tall.
        editor.PreviewImage = new Image { Width = 256, Height = editor.Kind == PaintKind.Shield | editor.IsSlimModel ? 256 : 128, Stretch = Stretch.Uniform };
        RenderOptions.SetBitmapInterpolationMode(editor.PreviewImage, BitmapInterpolationMode.None);
        editor.ResultDocument = null;
        editor.ItemCombo.SelectionChanged += editor.OnSelectionChanged;

        capeRadio.IsCheckedChanged += editor.OnButtonClick;

        editor.MirrorCheck.IsCheckedChanged += editor.OnToggleChanged;

        editor.ScaleSlider.PropertyChanged += editor.OnValueChanged;
        // Runs once with the initial control values before the dialog is shown.
        await editor.ApplyCapeAsync();
        var previewBorder = Ui.Ui.Classes(new Border { Child = editor.PreviewImage, Padding = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Center }, StringTable.BF());
        string description;
        // Three descriptions: capes that skip resizing only state the image size, while two-wing
        // and normal kinds also name the face and crop size.
        if (!editor.SkipResize)
        {
            if (!editor.IsSlimModel)
            {
                description = StringTable.apb() + capeSize.Item1 + StringTable.f() + capeSize.Item2 + StringTable.apC() + faceName + StringTable.apc() + kindLabel + StringTable.TH() + cropRect.Item3 + StringTable.f() + cropRect.Item4 + StringTable.S() + kindLabel + StringTable.apD() + kindLabel + StringTable.apd();
            }
            else
            {
                description = StringTable.apb() + capeSize.Item1 + StringTable.f() + capeSize.Item2 + StringTable.apE() + faceName + StringTable.TH() + cropRect.Item3 + StringTable.f() + cropRect.Item4 + StringTable.S() + kindLabel + StringTable.ape() + kindLabel + StringTable.apd();
            }
        }
        else
        {
            description = StringTable.apb() + capeSize.Item1 + StringTable.f() + capeSize.Item2 + StringTable.apF();
        }
        var col = Ui.Ui.Col(12,
            Ui.Ui.Paragraph(description, StringTable.K(), StringTable.F()),
            previewBorder,
            Ui.Ui.SettingRow(StringTable.agb(), null, editor.ItemCombo),
            Ui.Ui.Col(4, capeRadio, editor.FitRadio),
            Ui.Ui.SettingRow(StringTable.apf(), StringTable.apG(), editor.ScaleSlider),
            editor.MirrorCheck);
        col.Tag = 520.0;
        // Any result other than the confirm button's key, or a missing ResultDocument, is treated
        // as a cancel.
        if (await Page.Overlay.Show(StringTable.aPW(), col, new[] { (StringTable.pM(), StringTable.zI(), StringTable.O()), (StringTable.pN() + kindName, StringTable.aCl(), StringTable.bF()) }) != StringTable.aCl() || editor.ResultDocument == null)
        {
            // On cancel the source document's encoded paint is reapplied, or, with no source and
            // no open editor, the cosmetic preview is cleared.
            if (editor.SourceDocument != null)
            {
                await ApplyPaint(editor.Kind, CapeImaging.Encode(editor.SourceDocument), false);
            }
            else if (capeEditor == null)
            {
                await ApplyCosmeticAsync(null, null, false);
            }
            return false;
        }
        // Marked dirty so the unsaved-changes prompt at the start of this method guards the new
        // document against a later import.
        editor.ResultDocument.Dirty = true;
        OpenCapeEditor(editor.ResultDocument, cosmetic, bytePath, selectedUrl);
        return true;
    }
}
