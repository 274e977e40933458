/*
 * Edits a pixel image held in a shared CapeDocument and offers several ways to use it. The canvas
 * paints into the document, and finished strokes, undo and redo feed three helpers: queuePreview
 * pushes a PNG to the page 120 ms after the last change, SaveDraft autosaves a PNG and JSON pair,
 * and refreshHistory enables or disables the undo and redo buttons. The left column holds tools,
 * brush size, colours, history and view controls, and the bottom row holds the name box and the
 * save actions. Saving either writes a local PNG through the storage picker or uploads through the
 * services client, updating the loaded cosmetic or listing a new one. Leaving with unsaved strokes
 * needs a confirm, and a successful upload or a discard clears the dirty flag and deletes the
 * draft.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Midnight.Launcher;
using Midnight.Launcher.Services;
using MidnightLauncher.Design;
using MidnightLauncher.Ui;
using Resources;

// The cape editor: a pixel-art tool with brush sizes, a palette, grid/zoom, undo/redo and an autosaved draft;
// it saves as a picture file or straight to the service.
namespace MidnightLauncher.Pages
{
  using Ui = MidnightLauncher.Ui.Ui;

  /// <summary>
  /// Each instance serves one document; changing the wing mode does not convert in place but asks
  /// the page to open a new editor with a converted document.
  /// </summary>
  public sealed class CapeEditorView : UserControl
  {
    /// <summary>
    /// Holds 24 hex entries, and the constructor appends the transparent entry to make 25 swatches;
    /// each entry must be accepted by Color.Parse, since the swatch loop parses them without a
    /// fallback.
    /// </summary>
    private static readonly string[] palette =
    [
      T.Black, "#5A5A6A", "#979BAA", T.White, T.RimHover, T.RimActive,
      "#1D4ED8", "#34579F", "#6BB0F5", "#06B6D4", "#22C55E", "#99C63A",
      T.Amber, "#FF8A3C", T.Red, "#D63221", "#821E1C", "#A855F7",
      "#EC4899", "#FF6FA8", "#A36A42", "#FF9F43", "#E1B12C", "#C5CDDD",
    ];
    /// <summary>
    /// The host page is used for uploads, source reloads, the live preview (ApplyPaint), reopening
    /// the editor, skin lookup and the library refresh after a save.
    /// </summary>
    private readonly CosmeticsPage page;
    private readonly CapeCanvas canvas = new CapeCanvas();
    /// <summary>
    /// The canvas writes strokes into this same instance, and applySkin copies pixels straight into
    /// its Pixels array, so both editing paths share one undo history.
    /// </summary>
    private readonly CapeDocument doc;
    /// <summary>
    /// Null means a new cosmetic is being made. When it is set, the Send button appears, the update
    /// flow in SaveToGame becomes reachable, and its Name seeds the name box.
    /// </summary>
    private readonly Cosmetic? editing;
    /// <summary>
    /// The file the drawing came from. A reload button is offered only if the file still exists
    /// when the view is built, and after a successful upload the new cosmetic id is mapped to this
    /// path.
    /// </summary>
    private readonly string? sourcePath;
    // the live swatch and its hex box
    private readonly Border swatch = new Border { Width = 26, Height = 26, CornerRadius = Tokens.Radius(6), BorderThickness = new(1) };
    /// <summary>
    /// Shows the current colour as six hex digits, or eight when the colour is not fully opaque;
    /// applyHex reads it back.
    /// </summary>
    private readonly TextBox hexBox = new TextBox { Width = 92 };
    private readonly StackPanel toolPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
    /// <summary>
    /// Both are assigned in the constructor before the first refreshHistory call, which reads them.
    /// </summary>
    private readonly Button undoBtn, redoBtn;
    /// <summary>
    /// Holds the zoom readout that updateInfo rewrites after every zoom or fit action.
    /// </summary>
    private readonly TextBlock info = Ui.Classes(new BalancedText { TextWrapping = TextWrapping.Wrap, LineHeight = 18, HorizontalAlignment = HorizontalAlignment.Left }, Cod.Dim, Cod.Small);
    private readonly TextBox nameBox;
    /// <summary>
    /// Dismisses the editor. It is called after a confirmed or clean leave, after an update with
    /// nothing to send, and after a successful upload.
    /// </summary>
    private readonly Action close;
    /// <summary>
    /// Created lazily by the first queuePreview call and reused as a restartable one-shot timer.
    /// </summary>
    private DispatcherTimer? previewTimer;
    // the heading / preview / size legend all speak the document's kind
    private PaintKind Kind => doc.Kind;
    /// <summary>
    /// The display noun used in labels; Lower is the same word lowercased with the invariant
    /// culture for use inside sentences.
    /// </summary>
    private string Noun => PaintKinds.Noun(doc.Kind);
    private string Lower => Noun.ToLowerInvariant();

    /// <summary>
    /// Builds the whole UI tree. Canvas events are wired first, and the undo and redo buttons exist
    /// before refreshHistory runs at the end.
    /// </summary>
    public CapeEditorView(CosmeticsPage page, CapeDocument doc, Cosmetic? editing,
      string? sourcePath, string? name, Action close)
    {
      this.page = page; this.doc = doc; this.editing = editing; this.sourcePath = sourcePath; this.close = close;
      canvas.Document = doc;
      canvas.Color = Avalonia.Media.Color.Parse(T.Black);
      // After the picker samples a colour, the tool drops back to the brush so the next click
      // paints with it.
      canvas.Picked += c => { Pick(c); setTool(CapeTool.Brush); };
      // Every finished stroke refreshes the preview, rewrites the autosave and updates the undo
      // and redo buttons.
      canvas.StrokeEnded += () => { queuePreview(); SaveDraft(); refreshHistory(); };
      doc.Changed += refreshHistory;

      // --- tools & history ---
      undoBtn = Ui.IconBtn(Icons.Redo, Strings.T.Undo, () => { doc.Undo(); queuePreview(); }, Cod.Small);
      undoBtn.RenderTransform = new ScaleTransform(-1, 1);
      redoBtn = Ui.IconBtn(Icons.Redo, Strings.T.Redo, () => { doc.Redo(); queuePreview(); }, Cod.Small);
      refreshTools();
      // The combo index maps to a brush size: 0→0, 1→1, 2→2, 3→4, 4→8. For example, picking the
      // third size entry (index 3) sets BrushSize to 4.
      var sizeBox = Ui.Tip(new ComboBox { ItemsSource = new[] { Noun + " 64 × 64", Strings.T.CapeHd, Strings.T.PaintSize128, Strings.T.PaintSize256, Strings.T.PaintSize512 }, SelectedIndex = 0, Width = 150 },
        Strings.T.PaintSizeHint(Lower, PaintKinds.Size(Kind, 64, doc.EachWing), Lower));
      sizeBox.SelectionChanged += (_, _) => canvas.BrushSize = sizeBox.SelectedIndex switch { 1 => 1, 2 => 2, 3 => 4, 4 => 8, _ => 0 };

      hexBox.Text = T.Black;
      // A hex value is applied either when the box loses focus or when Enter is pressed; both
      // paths go through applyHex.
      hexBox.LostFocus += (_, _) => applyHex();
      hexBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) applyHex(); };
      swatch.Background = new SolidColorBrush(canvas.Color);
      // The border is bound as a dynamic resource keyed by T.Stroke, so it follows theme changes
      // instead of being read once.
      swatch[!Border.BorderBrushProperty] = new DynamicResourceExtension(T.Stroke);
      var clutch = new WrapPanel { ItemSpacing = 4, LineSpacing = 4, MaxWidth = 152 };
      // The transparent entry gets a checkerboard brush and its own tooltip instead of a solid
      // fill, which would be invisible.
      foreach (var col in palette.Append(Defaults.CtxKillsBg))
      {
        var btn = Ui.Tip(new Button { Width = 22, Height = 22, Padding = new Thickness(0), Background = col == Defaults.CtxKillsBg ? transparent() : new SolidColorBrush(Avalonia.Media.Color.Parse(col)), CornerRadius = Tokens.Radius(5) },
          col == Defaults.CtxKillsBg ? Strings.T.PaintTransparent : col);
        btn[!Button.BorderBrushProperty] = new DynamicResourceExtension(T.Stroke);
        // Choosing a swatch while erasing or picking switches back to the brush; the brush and
        // fill tools are kept.
        btn.Click += (_, _) => { Pick(Avalonia.Media.Color.Parse(col)); if (canvas.Tool == CapeTool.Eraser || canvas.Tool == CapeTool.Picker) setTool(CapeTool.Brush); };
        clutch.Children.Add(btn);
      }
      // These flags only affect drawing, so the canvas is invalidated by hand to repaint.
      var gridToggle = Ui.Toggle(canvas.ShowGrid, v => { canvas.ShowGrid = v; canvas.InvalidateVisual(); });
      var layoutToggle = Ui.Toggle(canvas.ShowLayout, v => { canvas.ShowLayout = v; canvas.InvalidateVisual(); });
      var viewRow = Ui.Row(4, Ui.IconBtn(Icons.Out, Strings.T.PaintZoomOut, () =>
      {
        // The factors 0.8 and 1.25 are reciprocals, so zooming out once and then in once returns
        // to the same zoom (0.8 × 1.25 = 1.0).
        canvas.ZoomBy(0.8);
        updateInfo();
      }, Cod.Small), Ui.IconBtn(Icons.Zoom, Strings.T.PaintZoomIn, () =>
      {
        canvas.ZoomBy(1.25);
        updateInfo();
      }, Cod.Small), Ui.Tip(Ui.Btn(doc.EachWing ? Strings.T.PaintWingBottom : Kind == PaintKind.Elytra ? Strings.T.PaintWingBottomInner : Noun, null, () =>
      {
        canvas.FitView();
        updateInfo();
      }, Cod.Small), Strings.T.PaintFitHint + (doc.EachWing ? Strings.T.PaintFitWing : Kind == PaintKind.Elytra ? Strings.T.PaintFitHintElytra : Lower) + Strings.T.PaintFitHintTail),
      Ui.Tip(Ui.Btn(Strings.T.PaintFullImage, null, () =>
      {
        canvas.FitWhole();
        updateInfo();
      }, Cod.Small), Kind == PaintKind.Cape ? Strings.T.PaintFullImageShield : Strings.T.PaintFullImageDefault));

      // --- use the drawing ---
      var use = Ui.Col(8, Heading(Strings.T.PaintUse),
        Ui.Tip(Ui.Btn(Strings.T.PaintUseOnCape, Icons.Cape, () => page.SaveCapeAsync(doc, editing, nameBox?.Text), Cod.Small),
          Kind switch
          {
            PaintKind.Elytra => Strings.T.PaintUseOnCapeElytraHint,
            PaintKind.Shield => Strings.T.PaintUseOnCapeShieldHint,
            _ => Strings.T.PaintUseOnCapeHint,
          }));
      // The kind is checked here: a cape reload passes no document to the import, while other
      // kinds pass the current one.
      if (sourcePath != null && File.Exists(sourcePath))
        use.Children.Add(Ui.Btn(Strings.T.PaintReloadSource, Icons.Cape, () => page.ImportCosmeticAsync(sourcePath, editing, nameBox?.Text, Kind == PaintKind.Cape ? null : doc), Cod.Small));
      Control? wings = null;
      if (Kind == PaintKind.Elytra)
      {
        use.Children.Add(Ui.Tip(Ui.Btn(Strings.T.PaintApplySkin, Icons.Skin, () => applySkin(), Cod.Small), Strings.T.PaintApplySkinHint));
        // Index 0 means one shared wing and index 1 means each wing separately, matching the check
        // in changeWings.
        var wingMode = Ui.Tip(new ComboBox { ItemsSource = new[] { Strings.T.PaintN, Strings.T.PaintEachWing }, SelectedIndex = doc.EachWing ? 1 : 0, Width = 176 }, Strings.T.PaintWingModeHint);
        wingMode.SelectionChanged += (_, _) => changeWings(wingMode);
        wings = Ui.Col(8, Heading(Strings.T.PaintWingBottom), wingMode);
      }

      var left = Ui.Col(20,
        Ui.Col(8, Heading(Strings.T.Tools), toolPanel, sizeBox),
        wings,
        use,
        Ui.Col(8, Heading(Strings.T.Colour), Ui.Row(8, colorButton(), hexBox), clutch),
        Ui.Col(8, Heading(Strings.T.PaintHistory), Ui.Row(4, undoBtn, redoBtn)),
        Ui.Col(8, Heading(Strings.T.View), viewRow, info,
          Ui.SettingRow(Strings.T.PaintGrid, Strings.T.PaintWingLimits(Noun), gridToggle),
          Ui.SettingRow(Strings.T.PaintMirror, Strings.T.PaintMirrorFor(Lower), layoutToggle)));
      left.Width = 176;
      // The name parameter wins, then the edited cosmetic's name, then BlankTitle; input is capped
      // at 32 characters.
      nameBox = new TextBox { Text = name ?? editing?.Name ?? Strings.T.BlankTitle, Watermark = Strings.T.Optional, MaxLength = 32, Width = 200 };

      // Shows width × height, then the scale, with the HD marker added only when the scale is not
      // 1.
      var sizeInfo = Ui.Text($"{doc.Width}{Strings.T.Times}{doc.Height}\n{doc.Scale}{Strings.T.PaintScaleMark}{(doc.Scale == 1 ? Strings.T.BlankTitle : Strings.T.PaintScaleHd)}{Strings.T.PaintSizeFor}{Lower}{Strings.T.PaintSizeTail}", Cod.Dim, Cod.Small);
      Ui.Tip(sizeInfo, Kind switch
      {
        PaintKind.Elytra => doc.EachWing ? Strings.T.PaintSizeEachWingHint : Strings.T.PaintSizeElytraHint,
        PaintKind.Shield => Strings.T.PaintSizeShieldHint,
        _ => Strings.T.PaintSizeDefaultHint,
      });

      // --- actions ---
      var saveAsCape = Ui.Btn(Strings.T.PaintSaveFile, Strings.T.PaintToFile, () => ExportFile(), Cod.Small);
      // When creating, this is the highlighted action; when editing, Send takes the highlight and
      // this one turns plain.
      var saveCape = Ui.Btn(Strings.T.SaveAsCape, Strings.T.SaveCapeHint, () => SaveToGame(false),
        editing == null ? Cod.ButtonActive : Cod.Button);
      // Updates the loaded cape in place
      var send = editing == null ? null : Ui.Btn(Strings.T.Send + editing.Name, Strings.T.PaintSendHint,
        () => SaveToGame(true), Cod.ButtonActive);
      var leave = Ui.Btn(Strings.T.PaintLeaveYes, null, () => TryLeave(), Cod.Plain);
      var done = new WrapPanel { ItemSpacing = 8, LineSpacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
      // Buttons appear in this order: file export, leave, save, send. The null Send slot is
      // skipped when nothing is being edited.
      foreach (var b in new Control?[] { saveAsCape, leave, saveCape, send }) if (b != null) done.Children.Add(b);

      nameBox.VerticalAlignment = VerticalAlignment.Center;
      var actions = Ui.Cols("*,Auto", nameBox, done);
      actions.ColumnSpacing = 12;

      // Clipping keeps a zoomed or panned canvas inside the rounded viewport.
      var viewport = Ui.Classes(new Border { Child = canvas, ClipToBounds = true }, "cape-viewport");
      viewport.CornerRadius = Tokens.Radius(10);
      var area = Ui.Cols("176,*", new ScrollViewer { Content = left, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto }, viewport);
      area.ColumnSpacing = 16;
      // The three rows hold the legend, the editor area and the actions; the legend stays in row 0
      // by default.
      var root = new Grid { RowDefinitions = Avalonia.Controls.RowDefinitions.Parse("Auto,*,Auto"), RowSpacing = 16 };
      var explain = new WrapPanel { ItemSpacing = 16, LineSpacing = 2 };
      // Each legend line becomes its own text item, so the wrap panel can break between lines.
      foreach (var line in PaintKinds.Legend(Kind, doc.EachWing).Split('\n')) explain.Children.Add(Ui.Text(line, Cod.Dim, Cod.Small));
      var legend = Ui.Cols("Auto,*", Ui.Col(2,
        Ui.Text(editing == null ? Strings.T.PaintMakeNotice(Noun) : Strings.T.PaintEditSource(editing.Name), Cod.FieldHint),
        Ui.Classes(new BalancedText { Text = Strings.T.PaintExplainer, TextWrapping = TextWrapping.Wrap, LineHeight = 18, HorizontalAlignment = HorizontalAlignment.Left }, Cod.Dim, Cod.Small),
        explain), sizeInfo);
      Grid.SetRow(area, 1); Grid.SetRow(actions, 2);
      root.Children.Add(legend); root.Children.Add(area); root.Children.Add(actions);
      Content = root;
      KeyDown += editorKeys;
      refreshHistory();
      // On attach, the preview is pushed once, and the zoom readout is posted at Background
      // priority so it runs after pending higher-priority dispatcher work.
      AttachedToVisualTree += (_, _) => { queuePreview(); Dispatcher.UIThread.Post(updateInfo, DispatcherPriority.Background); };
    }

    // lose unsaved strokes only with a confirm, never a silent wipe.
    public bool Dirty => doc.Dirty;
    /// <summary>
    /// Discarding only clears the flag and deletes the autosave; the pixels stay as they are.
    /// </summary>
    public void Discard() { doc.Dirty = false; DeleteDraft(); }
    private async Task TryLeave()
    {
      // A clean document closes at once; a dirty one closes only after the confirm returns true.
      if (!doc.Dirty || await Overlay.Current.Confirm(Strings.T.PaintLeaveTitle, Strings.T.PaintLeaveBody(Lower), Strings.T.PaintLeaveYes, true)) { Discard(); close(); }
    }

    // switching between one shared wing and two separate wings reopens the editor with the converted document
    private async Task changeWings(ComboBox modeCombo)
    {
      bool eachWing = modeCombo.SelectedIndex == 1;
      if (eachWing == doc.EachWing) return;
      // Only the merge to one shared wing can lose work, and only when the right wing has been
      // painted.
      bool paintedRight = !eachWing && doc.RightWingPainted();
      if (paintedRight && !await Overlay.Current.Confirm(Strings.T.PaintN, Strings.T.WoundFrayedRight, Strings.T.WoundOneWing, true)) { modeCombo.SelectedIndex = 1; return; }
      // Before splitting into each-wing mode, documents wider than 512 are first resized to 512
      // wide; merging uses the document as it is.
      var updated = eachWing ? (doc.Width > 512 ? CapeImaging.Resize(doc, 512) : doc).WithEachWing() : doc.WithSameWings();
      // The current document is left unchanged; the page opens a new editor for the converted copy
      // and keeps the typed name.
      page.OpenCapeEditor(updated, editing, sourcePath, nameBox.Text);
    }

    // paints the wings from the current skin
    private async Task applySkin()
    {
      // If there is no skin, or the skin gives no usable result, a message is shown and the
      // document is not touched.
      var skin = await page.GetDefaultSkinAsync();
      if (skin == null) { Overlay.Current.Message(Strings.T.PaintApplySkin, Strings.T.PaintNoSkin); return; }
      var painted = CapeImaging.CapeOnWings(doc, skin);
      if (painted == null) { Overlay.Current.Message(Strings.T.PaintApplySkin, Strings.T.PaintSkinUnusable); return; }
      // The checkpoint comes before the copy so one undo restores the pre-skin pixels.
      doc.Checkpoint();
      // Copies exactly doc.Pixels.Length entries, so the painted result must have at least that
      // many pixels.
      Array.Copy(painted.Pixels, doc.Pixels, doc.Pixels.Length);
      // The pixels were written directly, so change listeners are notified by hand; a skin fill
      // then follows the same preview, autosave and history steps as a stroke.
      doc.NotifyChanged();
      queuePreview();
      SaveDraft();
      refreshHistory();
    }

    // active tool styling lives on the button chrome, not on Avalonia Button.IsChecked
    private void refreshTools()
    {
      // All four tool buttons are rebuilt on every tool change, and the active one is marked by
      // the ItemSelected class.
      toolPanel.Children.Clear();
      foreach (var (t, icon, tip) in new[] { (CapeTool.Brush, Icons.Brush, Strings.T.PaintBrushHint), (CapeTool.Eraser, Icons.Eraser, Strings.T.PaintEraserHint), (CapeTool.Fill, Icons.Bucket, Strings.T.PaintFillHint), (CapeTool.Picker, Icons.Pipette, Strings.T.PaintPickerHint) })
      {
        var on = canvas.Tool == t;
        var b = Ui.Tip(Ui.Classes(new Button { Content = PixelGlassDecor.Behind(Icons.Styled(icon, 14, 2)), Width = 34, Padding = new(0), HorizontalContentAlignment = HorizontalAlignment.Center }, Cod.TreeButton), tip);
        if (on) b.Classes.Add(Cod.ItemSelected);
        b.Click += (_, _) => setTool(t);
        toolPanel.Children.Add(b);
      }
    }

    private void setTool(CapeTool tool)
    {
      canvas.Tool = tool;
      refreshTools();
    }

    private void Pick(Avalonia.Media.Color c)
    {
      canvas.Color = c;
      swatch.Background = new SolidColorBrush(c);
      // Opaque colours are written as #RRGGBB and translucent ones as #AARRGGBB. For example, the
      // transparent palette entry has alpha 0 and shows all eight digits.
      hexBox.Text = c.A < 255 ? $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}" : $"#{c.R:X2}{c.G:X2}{c.B:X2}";
      // A successful pick also clears any error state left by applyHex.
      hexBox.Classes.Remove(Cod.OnError);
    }

    // the swatch opens the app's colour picker
    private Button colorButton()
    {
      var b = Ui.Tip(Ui.Classes(new Button { Content = swatch, Padding = new Thickness(0), Width = 26, Height = 26, MinHeight = 0 }, Cod.Plain), Strings.T.Picker);
      b.Click += (_, _) => OnPickColor();
      return b;
    }

    private void applyHex()
    {
      var t = (hexBox.Text ?? Strings.T.BlankTitle).Trim();
      // A missing # is added, so typing 1d4ed8 is parsed as #1d4ed8.
      if (!t.StartsWith('#')) t = "#" + t;
      if (Avalonia.Media.Color.TryParse(t, out var c)) { Pick(c); return; }
      // On a parse failure the brush colour is kept, and the box is marked as an error with a hint
      // tooltip.
      hexBox.Classes.Add(Cod.OnError);
      Ui.Tip(hexBox, Strings.T.PaintHexInvalid);
    }

    private void OnPickColor()
    {
      var c = canvas.Color;
      // Only RGB is handed to the picker, so the current colour's alpha is not passed in; the
      // returned hex is parsed with Color.Parse.
      ColorPicker.Show($"#{c.R:X2}{c.G:X2}{c.B:X2}", h => Pick(Avalonia.Media.Color.Parse(h)), T.Hick600, null, null, null);
    }

    private static TextBlock Heading(string t) { var l = Ui.Text(t, Cod.SettingName, Cod.Small); l.FontWeight = FontWeight.SemiBold; return l; }

    private void updateInfo()
    {
      // The readout multiplies canvas zoom by the document scale. For example, zoom 4 on a scale-2
      // document reports 8.
      info.Text = Strings.T.PaintZoomInfo(Lower, canvas.Zoom * doc.Scale);
    }

    // A tiled backdrop for the transparent swatch
    private static IBrush transparent()
    {
      // Builds a 10×10 tile filled with the field colour, with 5×5 squares in the top-left and
      // bottom-right corners, repeated at absolute size to form a checkerboard.
      var a = new SolidColorBrush(Tokens.RimHover);
      var b = new SolidColorBrush(Tokens.Field);
      var tiles = new DrawingGroup();
      tiles.Children.Add(new GeometryDrawing { Brush = b, Geometry = new RectangleGeometry(new(0, 0, 10, 10)) });
      tiles.Children.Add(new GeometryDrawing { Brush = a, Geometry = new RectangleGeometry(new(0, 0, 5, 5)) });
      tiles.Children.Add(new GeometryDrawing { Brush = a, Geometry = new RectangleGeometry(new(5, 5, 5, 5)) });
      return new DrawingBrush(tiles) { TileMode = TileMode.Tile, DestinationRect = new(0, 0, 10, 10, RelativeUnit.Absolute) };
    }

    private void refreshHistory() { undoBtn.IsEnabled = doc.CanUndo; redoBtn.IsEnabled = doc.CanRedo; }

    private void editorKeys(object? sender, KeyEventArgs e)
    {
      // Modifiers are compared exactly, so Ctrl+Shift+Z skips this branch and reaches redo below.
      if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.Z)
      {
        doc.Undo();
        queuePreview();
        // Marking the key handled stops Ctrl+Z from bubbling to parent controls.
        e.Handled = true;
        return;
      }
      if ((e.KeyModifiers == KeyModifiers.Control && e.Key == Key.Y) || (e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift) && e.Key == Key.Z))
      {
        doc.Redo();
        queuePreview();
        e.Handled = true;
      }
    }

    // ---------- Save the file ----------
    private async Task ExportFile()
    {
      // The suggested name is the trimmed name box text, or the lowercase noun when the box is
      // blank, with .png appended.
      var f = await TopLevel.GetTopLevel(this)!.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
      {
        Title = Strings.T.SavePngTitle(Noun),
        SuggestedFileName = (string.IsNullOrWhiteSpace(nameBox.Text) ? Lower : nameBox.Text!.Trim()) + ".png",
        FileTypeChoices = new[] { new FilePickerFileType(Strings.T.Picture) { Patterns = ["*.png"] } },
      });
      // A cancelled picker, or a location with no local path, returns without writing anything.
      if (f?.TryGetLocalPath() is not { } path) return;
      try
      {
        // Only IO and permission errors are caught and turned into a failure toast.
        await File.WriteAllBytesAsync(path, CapeImaging.Encode(doc));
        App.State.Toast(Strings.T.PaintSavedFile(Path.GetFileName(path), doc.Width, doc.Height), StringTable.aQ(), null);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { App.State.Toast(Strings.T.PaintSaveFail, StringTable.Bl(), null); }
    }

    // ---------- Save to the game ----------
    private async Task SaveToGame(bool update)
    {
      var name = nameBox.Text?.Trim() ?? Strings.T.BlankTitle;
      if (!update && name.Length == 0)
      {
        nameBox.Classes.Add(Cod.OnError);
        Ui.Tip(nameBox, Strings.T.PaintNamePrompt(Lower));
        nameBox.Focus();
        return;
      }
      nameBox.Classes.Remove(Cod.OnError);
      var document = doc;
      var png = CapeImaging.Encode(document);
      // While the PNG is over 1 MiB (1,048,576 bytes) and wider than 64, each round asks before
      // halving the width. For example, a 512-wide image at 1.5 MiB becomes 256 wide and is
      // re-encoded, and it may be halved again. At 64 wide the loop stops even if the file is
      // still too large.
      while (png.Length > 1048576 && document.Width > 64)
      {
        // The message gives the size in KB (png.Length / 1024) and the halved dimensions;
        // declining cancels the whole save.
        if (!await Overlay.Current.Confirm(Noun + Strings.T.PaintTooLargeTitle, Strings.T.PaintTooLargeBody(document.Width, document.Height, Lower, png.Length / 1024, document.Width / 2, document.Height / 2), Strings.T.PaintResizeSave, false))
          return;
        document = CapeImaging.Resize(document, document.Width / 2);
        png = CapeImaging.Encode(document);
      }
      ServicesClient? svc = App.State.Services;
      // Without a services client nothing is sent, and both the dirty flag and the draft are kept.
      if (svc == null) { Overlay.Current.Message(Strings.T.Cosmetics, Strings.T.PaintOnline(Lower)); return; }
      try
      {
        Cosmetic result;
        if (update && editing != null)
        {
          // The art counts as changed if there are unsaved strokes, or if the loop above replaced
          // the document with a resized copy.
          bool art = doc.Dirty || document != doc;
          bool rename = name.Length > 0 && name != editing.Name;
          // With nothing to send, the editor closes with a toast and no confirm.
          if (!art && !rename) { App.State.Toast(editing.Name + Strings.T.PaintNoChanges, Icons.Info, null); close(); return; }
          if (!await Overlay.Current.Confirm(Strings.T.PaintSendTitle(editing.Name), Strings.T.PaintSendBody(editing.Name, art ? Strings.T.PaintSendBodyArt : Strings.T.BlankTitle), Strings.T.Send, false)) return;
          result = editing;
          // The texture is replaced before the rename, and result holds the reply from the last
          // call made.
          if (art) { result = await svc.StudioReplaceTextureAsync(editing.Id, png, CancellationToken.None); App.State.CosmeticsChangedNow(); }
          if (rename) result = await svc.StudioUpdateAsync(editing.Id, name, null, CancellationToken.None);
        }
        else
        {
          // The two radios share a GroupName, which makes them exclusive; the free option is
          // checked by default.
          var priced = new RadioButton { Content = Strings.T.FreeCosmetic, GroupName = Strings.T.PaintListWhat, IsChecked = false };
          var free = new RadioButton { Content = Strings.T.FreeCapeOption, GroupName = Strings.T.PaintListWhat, IsChecked = true };
          var shared = new ShopChoice(null);
          // Turning on the shared shop choice forces the free option back on.
          shared.TurnedOn += () => free.IsChecked = true;
          // one form again — a price typo loops back instead of erasing the name you typed
          while (true)
          {
            var choice = await Overlay.Current.Show(Strings.T.PaintListing(name),
              Ui.Col(10, Ui.Col(6, Ui.Text(Strings.T.PaintNotMyCosmetic, Cod.SettingName, Cod.Small), free, priced), shared.Row()),
              (Strings.T.PaintStay, Strings.T.CancelAction, Cod.Button), (Strings.T.Save, Strings.T.PaintList, Cod.ButtonActive));
            // Any answer other than the list button cancels the dialog and returns.
            if (choice != Strings.T.PaintList) return;
            var (price, err) = shared.Read();
            if (err != null)
            {
              Overlay.Current.Message(Strings.T.PaintNotListedTitle, err);
              continue;
            }
            // The public availability is sent only when the priced option is picked and the shared
            // shop choice is off; every other combination lists it for granted players only.
            result = await svc.StudioCreateAsync(name, !shared.On && priced.IsChecked == true ? StringTable.pC() : StringTable.aFd(), png, CancellationToken.None, PaintKinds.Type(Kind));
            // A price is set in a second call only when Read returned one, and that reply replaces
            // result.
            if (price.HasValue) result = await svc.StudioSetPriceAsync(result.Id, price, CancellationToken.None);
            break;
          }
        }
        if (sourcePath != null) CosmeticsPage.SaveFileMapping(result.Id, sourcePath);
        // The dirty flag and the draft are cleared only after a successful upload; a
        // ServicesException skips this, so the draft survives.
        doc.Dirty = false; DeleteDraft();
        App.State.Toast(result.Name + Strings.T.PaintSendDoneTail, StringTable.aQ(), null);
        page.ResetLibrary();
        close();
      }
      catch (ServicesException ex) { Overlay.Current.Message(Strings.T.Send, ex.Message + Strings.T.PaintSendFailTail(Lower)); }
    }

    // a paint session autosaves so a crash / stray close doesn't eat it.
    private static string DraftFolder => Path.Combine(App.Paths.Root, "studio");
    /// <summary>
    /// There is only one draft slot: fixed file names under the studio folder, overwritten on every
    /// stroke. The PNG is written before the JSON, and LoadDraft needs both files.
    /// </summary>
    private void SaveDraft()
    {
      try
      {
        Directory.CreateDirectory(DraftFolder);
        var document = doc;
        var png = CapeImaging.Encode(document);
        Json.WriteAtomically(Path.Combine(DraftFolder, "studio.png"), png);
        // The metadata records the cosmetic id, typed name, source path and kind string, enough to
        // reopen the same session.
        Json.WriteAtomically(Path.Combine(DraftFolder, "studio.json"), JsonSerializer.Serialize(new Draft(editing?.Id, nameBox.Text, sourcePath, PaintKinds.Type(Kind))));
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* a lost autosave, never a lost session */ }
    }
    /// <summary>
    /// Static so that ForgetDraft can call it without an editor. A missing folder raises
    /// DirectoryNotFoundException, an IOException, which is swallowed.
    /// </summary>
    private static void DeleteDraft()
    {
      try { File.Delete(Path.Combine(DraftFolder, "studio.png")); File.Delete(Path.Combine(DraftFolder, "studio.json")); }
      catch (IOException) { }
    }
    /// <summary>
    /// Returns null if either file is missing, if the JSON deserializes to null, or on IO or JSON
    /// errors; otherwise it returns the metadata with the PNG bytes.
    /// </summary>
    public static (Draft meta, byte[] png)? LoadDraft()
    {
      try
      {
        var png = Path.Combine(DraftFolder, "studio.png"); var json = Path.Combine(DraftFolder, "studio.json");
        if (!File.Exists(png) || !File.Exists(json)) return null;
        var meta = JsonSerializer.Deserialize<Draft>(File.ReadAllText(json));
        return meta == null ? null : (meta, File.ReadAllBytes(png));
      }
      catch (Exception ex) when (ex is IOException or JsonException) { return null; }
    }
    public static void ForgetDraft() => DeleteDraft();
    // strokes-so-far, throttled — the live preview follows shortly after the last change
    private void queuePreview()
    {
      // Each call restarts the timer, so a burst of changes produces one push 120 ms after the
      // last of them.
      previewTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(120), DispatcherPriority.Background, pushPreview);
      previewTimer.Stop();
      previewTimer.Start();
    }
    private void pushPreview(object? s, EventArgs e)
    {
      // The timer is stopped first, so it fires only once per burst; the current document is then
      // encoded and sent to the page.
      previewTimer!.Stop();
      var png = CapeImaging.Encode(doc);
      page.ApplyPaint(Kind, png, false);
    }
    /// <summary>
    /// Kind has a default, so JSON without a Kind property deserializes with a null kind.
    /// </summary>
    public sealed record Draft(string? CosmeticId, string? Name, string? Source, string? Kind = null);

    /// <summary>
    /// The editor's words, colours and style classes, which the first commit names but does not ship. As the README's
    /// "Stand-ins" says, each holds what its name states: a label its words (a formatted one its words and its
    /// values), a colour the colour it names or one made from its name, a style class or resource key its name.
    /// </summary>
    private static class Strings
    {
      internal static class T
      {
        public const string BlankTitle = "";
        public const string CancelAction = "Cancel action";
        public const string CapeHd = "Cape hd";
        public const string Colour = "Colour";
        public const string Cosmetics = "Cosmetics";
        public const string FreeCapeOption = "Free cape option";
        public const string FreeCosmetic = "Free cosmetic";
        public const string Optional = "Optional";
        public const string PaintApplySkin = "Paint apply skin";
        public const string PaintApplySkinHint = "Paint apply skin hint";
        public const string PaintBrushHint = "Paint brush hint";
        public const string PaintEachWing = "Paint each wing";
        public const string PaintEraserHint = "Paint eraser hint";
        public const string PaintExplainer = "Paint explainer";
        public const string PaintFillHint = "Paint fill hint";
        public const string PaintFitHint = "Paint fit hint";
        public const string PaintFitHintElytra = "Paint fit hint elytra";
        public const string PaintFitHintTail = "Paint fit hint tail";
        public const string PaintFitWing = "Paint fit wing";
        public const string PaintFullImage = "Paint full image";
        public const string PaintFullImageDefault = "Paint full image default";
        public const string PaintFullImageShield = "Paint full image shield";
        public const string PaintGrid = "Paint grid";
        public const string PaintHexInvalid = "Paint hex invalid";
        public const string PaintHistory = "Paint history";
        public const string PaintLeaveTitle = "Paint leave title";
        public const string PaintLeaveYes = "Paint leave yes";
        public const string PaintList = "Paint list";
        public const string PaintListWhat = "Paint list what";
        public const string PaintMirror = "Paint mirror";
        public const string PaintN = "Paint n";
        public const string PaintNoChanges = "Paint no changes";
        public const string PaintNoSkin = "Paint no skin";
        public const string PaintNotListedTitle = "Paint not listed title";
        public const string PaintNotMyCosmetic = "Paint not my cosmetic";
        public const string PaintPickerHint = "Paint picker hint";
        public const string PaintReloadSource = "Paint reload source";
        public const string PaintResizeSave = "Paint resize save";
        public const string PaintSaveFail = "Paint save fail";
        public const string PaintSaveFile = "Paint save file";
        public const string PaintScaleHd = "Paint scale hd";
        public const string PaintScaleMark = "Paint scale mark";
        public const string PaintSendBodyArt = "Paint send body art";
        public const string PaintSendDoneTail = "Paint send done tail";
        public const string PaintSendHint = "Paint send hint";
        public const string PaintSize128 = "Paint size128";
        public const string PaintSize256 = "Paint size256";
        public const string PaintSize512 = "Paint size512";
        public const string PaintSizeDefaultHint = "Paint size default hint";
        public const string PaintSizeEachWingHint = "Paint size each wing hint";
        public const string PaintSizeElytraHint = "Paint size elytra hint";
        public const string PaintSizeFor = "Paint size for";
        public const string PaintSizeShieldHint = "Paint size shield hint";
        public const string PaintSizeTail = "Paint size tail";
        public const string PaintSkinUnusable = "Paint skin unusable";
        public const string PaintStay = "Paint stay";
        public const string PaintToFile = "Paint to file";
        public const string PaintTooLargeTitle = "Paint too large title";
        public const string PaintTransparent = "Paint transparent";
        public const string PaintUse = "Paint use";
        public const string PaintUseOnCape = "Paint use on cape";
        public const string PaintUseOnCapeElytraHint = "Paint use on cape elytra hint";
        public const string PaintUseOnCapeHint = "Paint use on cape hint";
        public const string PaintUseOnCapeShieldHint = "Paint use on cape shield hint";
        public const string PaintWingBottom = "Paint wing bottom";
        public const string PaintWingBottomInner = "Paint wing bottom inner";
        public const string PaintWingModeHint = "Paint wing mode hint";
        public const string PaintZoomIn = "Paint zoom in";
        public const string PaintZoomOut = "Paint zoom out";
        public const string Picker = "Picker";
        public const string Picture = "Picture";
        public const string Redo = "Redo";
        public const string Save = "Save";
        public const string SaveAsCape = "Save as cape";
        public const string SaveCapeHint = "Save cape hint";
        public const string Send = "Send";
        public const string Times = "×";
        public const string Tools = "Tools";
        public const string Undo = "Undo";
        public const string View = "View";
        public const string WoundFrayedRight = "Wound frayed right";
        public const string WoundOneWing = "Wound one wing";
        public static string PaintEditSource(string a) => Say("Paint edit source", a);
        public static string PaintLeaveBody(string a) => Say("Paint leave body", a);
        public static string PaintListing(string a) => Say("Paint listing", a);
        public static string PaintMakeNotice(string a) => Say("Paint make notice", a);
        public static string PaintMirrorFor(string a) => Say("Paint mirror for", a);
        public static string PaintNamePrompt(string a) => Say("Paint name prompt", a);
        public static string PaintOnline(string a) => Say("Paint online", a);
        public static string PaintSavedFile(string a, int b, int c) => Say("Paint saved file", a, b, c);
        public static string PaintSendBody(string a, string b) => Say("Paint send body", a, b);
        public static string PaintSendFailTail(string a) => Say("Paint send fail tail", a);
        public static string PaintSendTitle(string a) => Say("Paint send title", a);
        public static string PaintSizeHint(string a, string b, string c) => Say("Paint size hint", a, b, c);
        public static string PaintTooLargeBody(int a, int b, string c, int d, int e, int f) => Say("Paint too large body", a, b, c, d, e, f);
        public static string PaintWingLimits(string a) => Say("Paint wing limits", a);
        public static string PaintZoomInfo(string a, double b) => Say("Paint zoom info", a, b);
        public static string SavePngTitle(string a) => Say("Save png title", a);
        /// <summary>
        /// Joins the words and each value's text with single spaces. For example,
        /// PaintSavedFile("cape.png", 64, 32) gives "Paint saved file cape.png 64 32".
        /// </summary>
        static string Say(string words, params object[] values) => string.Join(" ", [words, .. values]);
      }
    }

    /// <summary>
    /// Mixes hex colours with resource keys: Stroke is used as a dynamic resource key, and Hick600
    /// is passed to ColorPicker.Show.
    /// </summary>
    private static class T
    {
      public const string Black = "#000000", White = "#FFFFFF", Red = "#FF0000", Amber = "#FFBF00";
      public const string RimHover = "#D30D3F", RimActive = "#D39BB6", Stroke = "Stroke", Hick600 = "Hick600";
    }

    /// <summary>
    /// Style class names that are added through Ui.Classes or Classes.Add and removed again for the
    /// error state.
    /// </summary>
    private static class Cod
    {
      public const string Button = "Button", ButtonActive = "ButtonActive", Dim = "Dim", FieldHint = "FieldHint", ItemSelected = "ItemSelected",
        OnError = "OnError", Plain = "Plain", SettingName = "SettingName", Small = "Small", TreeButton = "TreeButton";
    }

    /// <summary>
    /// The palette loop matches this value by string equality to give it the checkerboard and its
    /// own tooltip; picking it sets a colour with alpha 0.
    /// </summary>
    private static class Defaults
    {
      /// <summary>The transparent entry of the palette.</summary>
      public const string CtxKillsBg = "#00000000";
    }
  }
}
