/*
 * Builds a wearable cosmetic either from a built-in starter, whose colors can be changed, or from
 * an imported Blockbench model file, whose slot and per-group motion and glow can be set. Every
 * edit ends in Recompute, which rebuilds the JSON model and PNG from the current source and passes
 * them to the owning CosmeticsPage for preview. An imported model takes precedence over the picked
 * starter. Starter cards sit in uniform grids whose column count Layout derives from the widest
 * card label and the panel width. Saving uploads name, kind, JSON and PNG through the services,
 * optionally sets a price, then closes; Dirty lets the back button ask before discarding edits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Midnight.Launcher.Services;
using MidnightLauncher.Ui;
using MidnightLauncher.Design;
using static Resources.StringTable;
namespace MidnightLauncher.Pages;

public sealed class WearableEditorView : UserControl
{
    /// <summary>
    /// Host page: receives every preview through ApplySkinData and answers the leave confirmation.
    /// </summary>
    readonly CosmeticsPage page;
    readonly Action close;
    readonly TextBox name = new() { MaxLength = 32, Width = 220, Watermark = Cx() };
    readonly RadioButton premOn = new() { Content = pK(), GroupName = Tb(), IsChecked = true };
    readonly RadioButton premOff = new() { Content = pL(), GroupName = Tb() };
    /// <summary>
    /// Price input; its Read result decides whether a price is set after creation, and when On is
    /// true the model kind is always aFd() regardless of the premOn radio.
    /// </summary>
    readonly ShopChoice choice = new(default(long?));
    readonly StackPanel starters;
    /// <summary>
    /// Labels of the cards currently shown, measured by Layout; cleared and refilled together with
    /// the cards in FillStarters.
    /// </summary>
    readonly List<TextBlock> startLabels = new();
    /// <summary>
    /// Column count shared by all starter grids; FillStarters seeds new grids with it so rebuilt
    /// cards keep the last computed layout.
    /// </summary>
    int perRow = 7;
    const double gap = 6;
    const double textPad = 5;
    readonly StackPanel fields;
    readonly TextBlock warn;
    /// <summary>
    /// Stays set after an import, so its card still shows the edited colors, but it loses the
    /// selected class while model is non-null.
    /// </summary>
    WearableStarter? starter;
    /// <summary>
    /// One color string per starter.Colors entry, in the same order; the color buttons in Built
    /// index into it.
    /// </summary>
    readonly List<string> colors = new();
    BlockbenchModel? model;
    string imgName = O();
    /// <summary>
    /// Last name filled in automatically, compared by Label to tell whether the user has typed
    /// their own name.
    /// </summary>
    string autoName = O();
    public bool Dirty { get; private set; }
    /// <summary>
    /// Latest build output; SaveAsync refuses to save unless both result and png are non-null.
    /// </summary>
    JsonObject? result;
    byte[]? png;
    /// <summary>
    /// Guards SaveAsync against a second save while one is still awaiting the services.
    /// </summary>
    bool busy;

    public WearableEditorView(CosmeticsPage page, Action close)
    {
        this.page = page;
        this.close = close;
        premOff.IsChecked = false;
        name.TextChanged += (_, _) => Dirty = true;
        premOn.IsCheckedChanged += (_, _) => Dirty = true;

        starters = new() { Spacing = 8 };
        // Relayout only when the width changes by more than half a pixel, because the column count
        // depends on width alone; height-only changes do not trigger it.
        starters.SizeChanged += (_, e) =>
        {
            if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > .5) Layout();
        };
        warn = Ui.Ui.Text(O(), Bl(), F());
        warn.TextWrapping = TextWrapping.Wrap;
        warn.IsVisible = false;
        fields = new StackPanel { Spacing = 6 };

        var back = Ui.Ui.Btn(pM(), null, () => _ = ConfirmCloseAsync(), g());
        var save = Ui.Ui.BtnAsync(TC(), H(), SaveAsync, bF());
        var colsTop = Ui.Ui.Cols(Br(), Ui.Ui.Col(2,
                Ui.Ui.Text(PU(), Ba()),
                Ui.Ui.Text(Tc(), E(), F())), Ui.Ui.Row(8, back, save));
        colsTop.ColumnSpacing = 12;
        var pick = Ui.Ui.Btn(TD(), gg(), () => _ = ImportAsync(), F());
        pick.VerticalAlignment = VerticalAlignment.Center;
        var hint = Ui.Ui.Text(Td(), K(), F());
        hint.TextWrapping = TextWrapping.Wrap;
        hint.TextTrimming = TextTrimming.None;
        var bottomBar = Ui.Ui.Cols(Br(), Ui.Ui.Col(2, Ui.Ui.Text(pp()), hint), pick);
        bottomBar.ColumnSpacing = 12;
        bottomBar.Margin = new(0, 8, 0, 0);
        var body = Ui.Ui.Col(8,
            Ui.Ui.SettingRow(Cx(), null, name),
            Ui.Ui.SettingRow(pc(), null, Ui.Ui.Col(4, premOn, premOff)),
            choice.Row(), bottomBar, starters, warn, fields);
        var grid = new Avalonia.Controls.Grid { RowDefinitions = RowDefinitions.Parse(BH()), RowSpacing = 16 };
        var scroll = new ScrollViewer { Content = body };
        Avalonia.Controls.Grid.SetRow(scroll, 1);
        grid.Children.Add(colsTop);
        grid.Children.Add(scroll);
        Content = grid;
        // Starts with the first starter without marking the editor dirty, so opening and leaving
        // at once asks no question.
        FillStarters();
        if (WearableStarter.All.Count > 0) Pick(WearableStarter.All[0], false);

        async Task ImportAsync()
        {
            var top = TopLevel.GetTopLevel(this);
            if (top == null)
                return;
            var files = await top.StorageProvider.OpenFilePickerAsync(new()
            {
                Title = amM(),
                FileTypeFilter = new FilePickerFileType[]
                    {
                        new(amm()) { Patterns = new[] { amN() } }
                    }
            });
            if (files.FirstOrDefault() is not { } file)
                return;
            try
            {
                var size = (await file.GetBasicPropertiesAsync()).Size;
                // 8UL << 20 is 8,388,608 bytes; a larger file is rejected before any of it is
                // read.
                if (size > 8UL << 20)
                {
                    Overlay.Current.Message(amn(), amO());
                    return;
                }
                await using var open = await file.OpenReadAsync();
                using var reader = new StreamReader(open);
                // Read can throw FormatException; model, imgName and the name field change only
                // after it succeeds, so a failed import leaves the previous source in place.
                var parsed = BlockbenchModel.Read(await reader.ReadToEndAsync(), file.Name);
                model = parsed;
                imgName = file.Name;
                Label(string.IsNullOrWhiteSpace(parsed.Name) ? aKN() : parsed.Name);
                // Cards are rebuilt so the picked starter drops its selected class now that an
                // imported model is the source.
                FillStarters();
                Built();
                Recompute();
            }
            catch (FormatException ex)
            { Overlay.Current.Message(amn(), ex.Message); }
            catch (IOException ex)
            { Overlay.Current.Message(amn(), ex.Message); }
        }

        async Task SaveAsync()
        {
            if (busy) return;
            var appName = name.Text?.Trim() ?? O();
            if (appName.Length == 0) { Overlay.Current.Message(agi(), amo()); return; }
            // Both values are null when nothing has been built yet or the last build threw; the
            // visible warning text is then shown as the reason.
            if (result == null || png == null) { Overlay.Current.Message(amP(), warn.IsVisible ? warn.Text ?? O() : amp()); return; }
            if (App.State.Services is not { } services) return;
            // A price error aborts before busy is set, so nothing is sent.
            var (price, priceErr) = choice.Read();
            if (priceErr != null) { Overlay.Current.Message(aFD(), priceErr); return; }
            busy = true;
            try
            {
                var c = await services.StudioCreateModelAsync(appName,
                    !choice.On && premOn.IsChecked == true ? pC() : aFd(),
                    result.ToJsonString(), png);
                // The price uses the id returned by the create call; if it throws, the error is
                // shown, the editor stays open and Dirty stays true.
                if (price != null) await services.StudioSetPriceAsync(c.Id, price);
                Dirty = false;
                App.State.Toast(amQ(), aQ());
                App.State.CosmeticsChangedNow();
                close();
            }
            catch (ServicesException ex)
            { Overlay.Current.Message(aFe(), ex.Message); }
            finally { busy = false; }
        }

        async Task ConfirmCloseAsync()
        {
            // Only asks when there are unsaved edits; a declined confirmation keeps the editor
            // open.
            if (Dirty && !await page.ConfirmLeaveAsync()) return;
            Dirty = false;
            close();
        }
    }

    void FillStarters()
    {
        starters.Children.Clear();
        startLabels.Clear();
        // One pass per group key, each with its own title; a group with no starters adds neither
        // title nor grid.
        foreach (var (group, title) in new[] { (TE(), Te()), (O(), TF()) })
        {
            var grid = new UniformGrid
            {
                Columns = perRow,
                ColumnSpacing = 6,
                RowSpacing = 6
            };
            foreach (var s in WearableStarter.All.Where(f => f.Group == group))
                grid.Children.Add(Card(s));
            if (grid.Children.Count == 0) continue;
            var groupLabel = Ui.Ui.Text(title, K(), F());
            groupLabel.FontWeight = FontWeight.SemiBold;
            starters.Children.Add(groupLabel);
            starters.Children.Add(grid);
        }
        // Column count is recalculated from the freshly created labels.
        Layout();
    }

    void Layout()
    {
        double width = starters.Bounds.Width;
        // Before the panel is first arranged the width is 0, so perRow is kept and the SizeChanged
        // handler will call this again.
        if (width <= 0)
            return;
        double labelW = 0;
        foreach (var block in startLabels)
        {
            var one = new FormattedText(block.Text ?? O(),
                System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(block.FontFamily, block.FontStyle,
                    block.FontWeight, FontStretch.Normal), block.FontSize, null);
            labelW = Math.Max(labelW, one.WidthIncludingTrailingWhitespace);
        }
        // Cell width is the widest label plus padding on both sides plus gap, at least 90; for a
        // widest label of 70.2, ceil gives 71 and 71 + 5 + 5 + 6 = 87, so 90 is used.
        double cell = Math.Max(90.0, Math.Ceiling(labelW) + textPad + textPad + gap);
        // n cells with 6 spacing fit when n·cell + (n−1)·6 ≤ width, so n ≤ (width + 6) / (cell +
        // 6); width 700 and cell 90 give 706 / 96 = 7.35, so 7 columns, never fewer than 1.
        perRow = Math.Max(1, (int)((width + 6d) / (cell + 6d)));
        foreach (var grid in starters.Children.OfType<UniformGrid>())
            grid.Columns = perRow;
    }

    Button Card(WearableStarter s)
    {
        var picture = new Border
        {
            Width = 58, Height = 58,
            CornerRadius = Tokens.Radius(6),
            ClipToBounds = true
        };
        var swatch = Ui.Ui.Classes(picture, bU());
        // Only the picked starter's thumbnail is painted with the edited colors; the others
        // receive null.
        swatch.Child = new ModelThumb(s.Model, s.Paint(s == starter ? colors : null));
        var label = Ui.Ui.Text(s.Name, F());
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        startLabels.Add(label);
        var column = Ui.Ui.Col(4, swatch, label);
        swatch.HorizontalAlignment = HorizontalAlignment.Center;
        column.Margin = new(textPad);
        var button = new Button
        {
            Content = column,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        var box = Ui.Ui.Classes(button, BX());
        // The selected class marks the picked starter only while it is the active source.
        if (s == starter && model == null) box.Classes.Add(J());
        box.Click += (_, _) => Pick(s);
        Ui.Ui.Tip(box, s.Name + kK() + Wearables.SlotLabel(s.Slot));
        return box;
    }

    void Pick(WearableStarter s, bool applyDirty = true)
    {
        starter = s;
        // Picking drops any imported model and resets colors to the starter's defaults, discarding
        // earlier recoloring.
        model = null;
        colors.Clear();
        colors.AddRange(s.Colors.Select(c => c.Item2));
        Label(s.Name);
        FillStarters();
        Built();
        Recompute(applyDirty);
    }

    void Label(string t)
    {
        string now = name.Text?.Trim() ?? O();
        bool before = Dirty;
        // Overwrite only an empty name or the previous automatic one; if "Hat" was filled in and
        // the user typed "My Hat", picking "Scarf" keeps "My Hat". Dirty is restored so automatic
        // naming is not an edit.
        if (now.Length == 0 || now == autoName)
            name.Text = t;
        Dirty = before;
        autoName = t;
    }

    void Built()
    {
        fields.Children.Clear();
        if (model is { } m)
        {
            var slotRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            foreach (var slot in Wearables.Slots)
            {
                var b = Ui.Ui.Chip(Wearables.SlotLabel(slot), slot == m.Slot);
                // The whole fields panel is rebuilt so the chip selection reflects the new slot.
                b.Click += (_, _) => { m.Slot = slot; Built(); Recompute(); };
                slotRow.Children.Add(b);
            }
            // Mesh and face counts appear only when the model has meshes.
            var stats = m.MeshCount <= 0
                ? Ui.Ui.Plural(m.BoxCount, BF(), Tf())
                : $"{Ui.Ui.Plural(m.BoxCount, BF(), Tf())}{lT()}{Ui.Ui.Plural(m.MeshCount, TG(), Tg())}{TH()}{Ui.Ui.Plural(m.FaceCount, lB(), lI())}{qw()}";
            var detail = $"{imgName}{Bz()}{stats}{Th()}{m.Width}{f()}{m.Height}"
                + (m.LeftOut > 0 ? TI() + Ui.Ui.Plural(m.LeftOut, Ti(), TJ()) + Tj() : fj());
            fields.Children.Add(Ui.Ui.SettingRow(TK(), detail, slotRow));
            foreach (var g in m.MovingGroups())
            {
                // IndexOf gives -1 for a motion not in Motions, which Math.Max turns into the
                // first entry.
                var combo = new ComboBox { Width = 170, ItemsSource = Wearables.Motions.Select(Wearables.MotionLabel).ToList(), SelectedIndex = Math.Max(0, Array.IndexOf(Wearables.Motions, g.Motion)) };
                combo.SelectionChanged += (_, _) => { g.Motion = Wearables.Motions[Math.Max(0, combo.SelectedIndex)]; Recompute(); };
                var glow = new Switch { IsChecked = g.Glow };
                glow.IsCheckedChanged += (_, _) => { g.Glow = glow.IsChecked == true; Recompute(); };
                Ui.Ui.Tip(glow, Tk());
                fields.Children.Add(Ui.Ui.SettingRow(g.Name, TL(), Ui.Ui.Row(10, combo, Ui.Ui.Text(Tl(), K(), F()), glow)));
            }
        }
        else if (starter != null)
        {
            for (int i = 0; i < starter.Colors.Count; i++)
            {
                // Each click handler must capture its own index; capturing i would leave every
                // button on the final value.
                int idx = i;
                var fill = new Button
                {
                    Width = 46, Height = 26, MinHeight = 0, Padding = new(0),
                    CornerRadius = Tokens.Radius(6),
                    Background = new SolidColorBrush(Color.Parse(colors[idx]))
                };
                // The picker opens on the current color; its callback updates colors, repaints the
                // button, rebuilds the cards so the thumbnail follows, and recomputes.
                fill.Click += (_, _) => ColorPicker.Show(colors[idx], val =>
                {
                    colors[idx] = val;
                    fill.Background = new SolidColorBrush(Color.Parse(val));
                    FillStarters();
                    Recompute();
                }, starter!.Colors[idx].Item1);
                fields.Children.Add(Ui.Ui.SettingRow(starter.Colors[idx].Item1, null, fill));
            }
        }
    }

    void Recompute(bool markDirty = true)
    {
        if (markDirty) Dirty = true;
        warn.IsVisible = false;
        try
        {
            if (model != null)
            {
                result = model.Build();
                png = model.Png;
            }
            else if (starter != null)
            {
                // The starter's stored model is cloned so the JsonObject handed out is never the
                // shared starter instance.
                result = (JsonObject)starter.Model.DeepClone();
                png = starter.Paint(colors);
            }
        }
        catch (FormatException ex)
        {
            // Clearing result makes SaveAsync refuse; png may keep an older value, but the save
            // check requires both.
            result = null;
            warn.Text = ex.Message;
            warn.IsVisible = true;
        }
        // The page is updated after every attempt, including with a null result after a failed
        // build.
        page.ApplySkinData(result, png);
    }
}
