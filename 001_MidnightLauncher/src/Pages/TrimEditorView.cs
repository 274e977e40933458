/*
 * Hosts an editor that builds one mutable TrimSpec from the controls and shows it in a TrimSwatch
 * preview, then creates or updates a trim through the services. Style chips, colour presets,
 * colour pickers, the second-colour switch and three sliders all write into that one spec and then
 * call Refresh, which repaints the swatch buttons and hands the preview a Copy(). Refresh(true)
 * marks the editor dirty and forgets the chosen colour preset, except while ApplyPreset holds
 * bulkSwitching. Save checks the name and the shop price, calls the create or update service, then
 * changes the price only when it differs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Midnight.Launcher.Services;
using MidnightLauncher.Design;
using MidnightLauncher.Ui;
using Resources;
using static MidnightLauncher.Ui.Ui;

namespace MidnightLauncher.Pages;

/// <summary>Custom trim editor: pick a style, colours, strength, speed and size, with a live preview.</summary>
public sealed class TrimEditorView : UserControl
{
    // Style presets.
    private static readonly (string Name, TrimSpec Spec)[] Presets =
    [
        ("Aurora", new TrimSpec { Style = "shimmer", Color = "#7a5cff", Color2 = "#2de0ff", Strength = 0.9, Speed = 1.2, Size = 0.35 }),
        ("Eclipse", new TrimSpec { Style = "radiant", Color = "#ffd34d", Strength = 0.9, Speed = 1, Size = 0.4 }),
        ("Ocean", new TrimSpec { Style = "waves", Color = "#3d8cff", Color2 = "#ff7a1a", Strength = 0.85, Speed = 1.4, Size = 0.5 }),
        ("Ember", new TrimSpec { Style = "flame", Color = "#ff7a1a", Strength = 0.9, Speed = 1, Size = 0.5 }),
        ("Storm", new TrimSpec { Style = "lightning", Color = "#b8314f", Color2 = "#ff7b91", Strength = 0.85, Speed = 1, Size = 0.4 }),
        ("Nebula", new TrimSpec { Style = "stars", Color = "#ffffff", Strength = 0.8, Speed = 1, Size = 0.4 })
    ];

    private readonly CosmeticsPage page;
    private readonly Cosmetic? editing;   // null = creating
    private readonly Action close;
    /// <summary>
    /// The single working spec that every control writes into; it begins as a Copy(), so edits go
    /// into that value rather than into editing.Trim itself.
    /// </summary>
    private readonly TrimSpec spec;

    private readonly TextBox nameBox = new TextBox { MaxLength = 32, Width = 220, Watermark = Tr.Say("trim_editor.fd168195") };
    private readonly RadioButton shopRadio = new RadioButton { Content = Tr.Say("trim_editor.d1233db0"), GroupName = Tr.Say("trim_editor.8413408f") };
    private readonly RadioButton notForSaleRadio = new RadioButton { Content = Tr.Say("trim_editor.c211539a"), GroupName = Tr.Say("trim_editor.8413408f") };
    private readonly ShopChoice shop;
    private bool bulkSwitching;  // suppress customName clearing while a whole spec is swapped in
    private bool saving;         // reentrancy guard for Save

    /// <summary>
    /// Set by name, radio and spec edits and cleared only by a successful save or an allowed close;
    /// CloseOrConfirmAsync reads it to decide whether to ask before leaving.
    /// </summary>
    public bool Dirty { get; private set; }

    public TrimEditorView(CosmeticsPage page, Cosmetic? editing, Action close)
    {
        this.page = page; this.editing = editing; this.close = close;
        // With no trim to edit, the editor starts from the first preset's values (Aurora).
        spec = (editing?.Trim?.Copy()) ?? Presets[0].Spec.Copy();
        swatch = new TrimSwatch(spec) { Width = 160, Height = 290 };
        nameBox.Text = editing?.Name ?? Tr.Say("trim_editor.9138a4ba");

        shop = new ShopChoice(editing?.Price);
        shop.TurnedOn += () => notForSaleRadio.IsChecked = true;
        // The shop radio starts on when creating, or when the stored availability equals
        // StringTable.pC(), which is the value Save writes back for that choice.
        shopRadio.IsChecked = editing is null || editing.Availability == StringTable.pC();  // on by default when creating
        notForSaleRadio.IsChecked = shopRadio.IsChecked != true;
        // These starting values are set before the change handlers are attached, so building the
        // view neither marks it dirty nor runs Refresh.
        addTwoToggle.IsChecked = spec.Color2 is not null;
        nameBox.TextChanged += (_, _) => Dirty = true;
        shopRadio.IsCheckedChanged += (_, _) => Dirty = true;

        colourSwatch.Click += EditColour;
        removeRow.Click += AddTwo;
        addTwoToggle.IsCheckedChanged += AddTwoChanged;

        // Cancel goes through the unsaved-changes check; its task is discarded because the button
        // handler is synchronous.
        var cancel = Btn(Tr.Say("trim_editor.b1401d85"), null, () => _ = CloseOrConfirmAsync(), "Ghost");
        var saveButton = BtnAsync(editing is null ? Tr.Say("trim_editor.61fb832f") : Tr.Say("trim_editor.c23e1d4b"), null, Save, Primary);

        var titleBox = Col(2, Text(editing is null ? Tr.Say("trim_editor.3bf89f13") : Tr.Say("trim_editor.b1578a48") + editing.Name, "H2"), Text(Tr.Say("trim_editor.3ce3e20d"), "Muted"));
        var header = Cols("*,Auto", titleBox, Row(8, cancel, saveButton));
        header.ColumnSpacing = 12;

        var info = Col(2, Text(Tr.Say("trim_editor.90b6c201")), presetLabel);
        info.VerticalAlignment = VerticalAlignment.Center;
        presetRow.HorizontalAlignment = HorizontalAlignment.Right;
        presetRow.VerticalAlignment = VerticalAlignment.Center;
        var presetBar = Cols("*,Auto", info, presetRow);
        presetBar.ColumnSpacing = 16;
        presetBar.MinHeight = 34;

        // The colour presets row only appears when creating; when editing, an empty Control takes
        // its slot so the column keeps the same shape.
        var details = Col(8,
            editing is null
                ? MidnightLauncher.Ui.Ui.Margin(Col(8,
                    Col(2,
                        Text(Tr.Say("trim_editor.a2bbc617")),
                        Text(Tr.Say("trim_editor.8630af2a"), "Small", "Muted")),
                    colourRow), 0, 0, 0, 8)
                : new Control(),  // presets (shown only when creating)
            SettingRow(Tr.Say("trim_editor.fd168195"), null, nameBox),
            SettingRow(Tr.Say("trim_editor.e76dfd63"), null, Col(4, shopRadio, notForSaleRadio)),
            shop.Row(),
            presetBar,
            SettingRow(Tr.Say("trim_editor.8ed908e7"), null, colourSwatch),
            SettingRow(Tr.Say("trim_editor.8a4871eb"), Tr.Say("trim_editor.66ec4b38"), Row(10, removeRow, addTwoToggle)),
            Slider(Tr.Say("trim_editor.b52639aa"), Tr.Say("trim_editor.d2d8fd9c"), 0.1, 1, 0.05,
                () => spec.Strength, v => spec.Strength = v, "0.00"),
            Slider(Tr.Say("trim_editor.90904a85"), Tr.Say("trim_editor.ea74198d"), 0, 4, 0.1,
                () => spec.Speed, v => spec.Speed = v, "0.0"),
            Slider(Tr.Say("trim_editor.c634da08"), Tr.Say("trim_editor.3e4e13b7"), 0.1, 1, 0.05,
                () => spec.Size, v => spec.Size = v, "0.00"));

        var previewCard = MidnightLauncher.Ui.Ui.Classes(new Border { Child = swatch, Padding = new Thickness(12), VerticalAlignment = VerticalAlignment.Top }, "Card");
        previewCard.CornerRadius = Tokens.Radius(10);

        var bottom = Cols("*,Auto",
            new ScrollViewer { Content = details },
            previewCard);
        bottom.ColumnSpacing = 16;

        var grid = new Grid { RowDefinitions = RowDefinitions.Parse("Auto,*"), RowSpacing = 16 };
        Grid.SetRow(bottom, 1);
        grid.Children.Add(header);
        grid.Children.Add(bottom);
        Content = grid;

        // Refresh(false) paints the swatch buttons and preview without marking the editor dirty or
        // clearing the preset.
        RebuildPresets();
        RebuildColours();
        Refresh(false);
    }

    /// <summary>
    /// Field initializers run before the constructor body, so these controls already exist when the
    /// constructor lays them out; swatch alone is set there because it needs spec.
    /// </summary>
    private readonly WrapPanel presetRow = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
    private readonly WrapPanel colourRow = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
    private readonly TextBlock presetLabel = Paragraph(Tr.Say("trim_editor.9138a4ba"), "Small", "Muted");
    private readonly Button colourSwatch = ColorSwatch();
    private readonly Switch addTwoToggle = new Switch();
    private readonly Button removeRow = ColorSwatch();
    private readonly TrimSwatch swatch;

    private static Button ColorSwatch()
    {
        var s = new Button { Width = 46, Height = 26, MinHeight = 0, Padding = new Thickness(0) };
        s.CornerRadius = Tokens.Radius(6);
        return s;
    }

    /// <summary>A labelled slider row bound to a spec property.</summary>
    private Control Slider(string title, string sub, double min, double max, double tick,
        Func<double> get, Action<double> set, string valueFormat)
    {
        var valueText = Text(get().ToString(valueFormat, CultureInfo.InvariantCulture), "Small");
        valueText.MinWidth = 34;
        valueText.TextAlignment = TextAlignment.Right;

        // Value is set in the initializer before the PropertyChanged handler is attached, so
        // building a slider triggers no Refresh.
        var slider = new Slider { Minimum = min, Maximum = max, Value = get(), Width = 200, TickFrequency = tick, IsSnapToTickEnabled = true };
        void Reflect() { slider.Value = get(); valueText.Text = get().ToString(valueFormat, CultureInfo.InvariantCulture); }
        // ApplyPreset calls these to pull new spec values into the sliders; setting slider.Value
        // there fires the handler below, which writes the value back and calls Refresh(true), so
        // bulkSwitching is what keeps the preset from being cleared.
        sliderRefreshers.Add(Reflect);
        slider.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            set(Math.Round(slider.Value, 3));
            valueText.Text = get().ToString(valueFormat, CultureInfo.InvariantCulture);
            Refresh(true);
        };
        return SettingRow(title, sub, Row(8, slider, valueText));
    }

    private readonly List<Action> sliderRefreshers = [];
    /// <summary>
    /// Name of the colour preset the spec currently matches; any manual customisation through
    /// Refresh(true) resets it.
    /// </summary>
    private string selectedPreset = Tr.Say("trim_editor.9138a4ba");

    private void RebuildPresets()
    {
        presetRow.Children.Clear();
        foreach (var style in TrimSpec.Styles)
        {
            var s = style;
            // A chip is shown as selected when its style equals spec.Style; the whole row is
            // rebuilt on each change so exactly the current style stays highlighted.
            var chip = Chip(TrimSpec.Label(s), s == spec.Style, null).Tip(PresetTip(s));
            // A style change counts as a customisation, so Refresh(true) also drops the selected
            // colour preset.
            chip.Click += (_, _) => { spec.Style = s; RebuildPresets(); Refresh(true); };
            presetRow.Children.Add(chip);
        }
        presetLabel.Text = PresetTip(spec.Style);
    }

    private static string PresetTip(string style) => style switch
    {
        "shimmer" => Tr.Say("trim_editor.64250f3e"),
        "radiant" => Tr.Say("trim_editor.2baabedc"),
        "waves" => Tr.Say("trim_editor.8842c4d3"),
        "flame" => Tr.Say("trim_editor.1369c27f"),
        "lightning" => Tr.Say("trim_editor.ed58e3fd"),
        "stars" => Tr.Say("trim_editor.dfe4c34c"),
        _ => Tr.Say("trim_editor.9138a4ba"),
    };

    private void RebuildColours()
    {
        colourRow.Children.Clear();
        foreach (var (name, p) in Presets)
        {
            var n = name; var p2 = p;
            colourRow.Children.Add(Chip(n, n == selectedPreset, () => ApplyPreset(n, p2)));
        }
    }

    private void ApplyPreset(string name, TrimSpec preset)
    {
        // If the name box is empty or still holds the last preset's name, it takes the new one:
        // after "Aurora", picking "Ember" renames it "Ember", but a typed "My trim" stays.
        var typed = nameBox.Text?.Trim() ?? Tr.Say("trim_editor.9138a4ba");
        // Held across the slider updates, rebuilds and Refresh so those nested Refresh(true) calls
        // don't undo the preset just chosen.
        bulkSwitching = true;
        if (typed.Length == 0 || typed == selectedPreset) nameBox.Text = name;  // take the preset's name, else keep the user's
        selectedPreset = name;
        spec.Style = preset.Style;
        spec.Color = preset.Color; spec.Color2 = preset.Color2;
        spec.Strength = preset.Strength; spec.Speed = preset.Speed; spec.Size = preset.Size;
        // Flipping the switch runs AddTwoChanged: turned off it sets Color2 to null, turned on it
        // keeps the preset's Color2, so either way the spec matches the preset.
        addTwoToggle.IsChecked = spec.Color2 is not null;
        foreach (var r in sliderRefreshers) r();
        RebuildPresets();
        RebuildColours();
        Refresh(true);
        bulkSwitching = false;
    }

    private void Refresh(bool customises = true)
    {
        if (customises) Dirty = true;
        // Any manual edit drops the preset: after picking "Ocean", moving the speed slider resets
        // the name box if it still reads "Ocean" and rebuilds the chips with none selected.
        if (customises && !bulkSwitching && selectedPreset.Length > 0)
        {
            if ((nameBox.Text?.Trim() ?? Tr.Say("trim_editor.9138a4ba")) == selectedPreset) nameBox.Text = Tr.Say("trim_editor.9138a4ba");
            selectedPreset = Tr.Say("trim_editor.9138a4ba");
            RebuildColours();
        }
        // The secondary button shows "#ff7a1a" when there is no second colour, but is disabled
        // then.
        colourSwatch.Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(spec.Color), 1);
        removeRow.Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(spec.Color2 ?? "#ff7a1a"), 1);
        removeRow.IsEnabled = spec.Color2 is not null;
        swatch.SetSpec(spec.Copy());
    }

    private async Task Save()
    {
        // The guard is only set after validation passes, so an empty name or a bad price lets the
        // user press Save again after correcting it.
        if (saving) return;
        var name = nameBox.Text?.Trim() ?? Tr.Say("trim_editor.9138a4ba");
        if (name.Length == 0) { Overlay.Current.Message(Tr.Say("trim_editor.43dab3f1"), Tr.Say("trim_editor.e2371be3")); return; }
        if (App.State.Services is not { } services) return;
        // shop.Read gives either a price or an error message; an error stops the save before any
        // service call.
        var (price, error) = shop.Read();
        if (error is not null) { Overlay.Current.Message(Tr.Say("trim_editor.28405de6"), error); return; }

        saving = true;
        try
        {
            // Listed availability (pC) is written only when the shop radio is on and shop.On is
            // false; every other case writes aFd.
            var availability = !shop.On && shopRadio.IsChecked == true ? StringTable.pC() : StringTable.aFd();
            Cosmetic saved;
            if (editing is null)
                saved = await services.StudioCreateTrimAsync(name, availability, spec);
            else
            {
                // On update the edited Cosmetic is reused as the result, so the price check
                // compares against the price it was opened with.
                await services.StudioUpdateTrimAsync(editing.Id, name, availability, spec);
                saved = editing;
            }
            // Update the shop price only when it changed.
            if (price != saved.Price)
                await services.StudioSetPriceAsync(saved.Id, price);

            // Only reached after every service call succeeds: the editor is marked clean,
            // cosmetics are reported changed, and the editor closes.
            Dirty = false;
            App.State.Toast(editing is null ? Tr.Say("trim_editor.ad866e56") : Tr.Say("trim_editor.c985f41e"), Tr.Say("trim_editor.a23c19c7"));
            App.State.CosmeticsChangedNow();
            close();
        }
        catch (ServicesException ex)
        {
            // Only ServicesException is handled: the message is shown, the editor stays open and
            // Dirty stays set so the work isn't lost.
            Overlay.Current.Message(Tr.Say("trim_editor.3e38eb49"), ex.Message);
        }
        finally { saving = false; }
    }

    /// <summary>Closes the editor, asking first when there are unsaved changes.</summary>
    private async Task CloseOrConfirmAsync()
    {
        // The page is only asked to confirm when there are unsaved changes; a refusal leaves the
        // editor open and still dirty.
        if (!Dirty || await page.ConfirmLeaveAsync())
        {
            Dirty = false;
            close();
        }
    }

    /// <summary>
    /// The picker's result goes through SetColour, whose Refresh() counts as a customisation and
    /// clears any selected preset.
    /// </summary>
    private void EditColour(object? _, RoutedEventArgs __) =>
        ColorPicker.Show(spec.Color, c => SetColour(c), Tr.Say("trim_editor.37a52ee5"));
    private void SetColour(string c) { spec.Color = c; Refresh(); }

    /// <summary>
    /// The removeRow button opens the picker for the second colour, starting from "#ff7a1a" when
    /// none is set.
    /// </summary>
    private void AddTwo(object? _, RoutedEventArgs __) =>
        ColorPicker.Show(spec.Color2 ?? "#ff7a1a", c => SetSecondary(c), Tr.Say("trim_editor.8a4871eb"));
    private void SetSecondary(string c) { spec.Color2 = c; Refresh(); }

    private void AddTwoChanged(object? _, RoutedEventArgs __)
    {
        // Turning the switch on keeps an existing Color2 or falls back to "#ff7a1a"; turning it
        // off sets null, which Refresh uses to disable the second swatch button.
        spec.Color2 = addTwoToggle.IsChecked == true ? spec.Color2 ?? "#ff7a1a" : null;
        Refresh();
    }
}
