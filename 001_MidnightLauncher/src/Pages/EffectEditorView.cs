using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Midnight.Launcher.Services;
using MidnightLauncher.Design;
using MidnightLauncher.Ui;
using Resources;

namespace MidnightLauncher.Pages;

/// <summary>
/// Builds a custom trail / landing effect. Starts from the picked effect (or a starter), keeps the
/// shared preview in step with every change, and on Add / Save creates or updates the effect.
/// </summary>
public sealed class EffectEditorView : UserControl
{
  // Named starters the player can adopt as a base for their own effect.
  private static readonly (string Name, EffectSpec Spec)[] Starters =
  {
    ("Trail", new EffectSpec { Shape = "ring", Particle = "soulfire_flame", Color = "#38E6E0", Color2 = "#5E2BD9", Size = 1.2, Radius = 1.1, Count = 3, Speed = 2 }),
    ("Ground ring", new EffectSpec { Shape = "groundRing", Particle = "soulfire_flame", Color = "#7DF9F2", Color2 = "#22D3EE", Size = 1, Radius = 0.6, Count = 2, Speed = 0.6 }),
    ("Soul burst", new EffectSpec { Shape = "burst", Particle = "end_rod", Color = "#FFE7A6", Color2 = "#FF9933", Size = 1, Radius = 1, Count = 2, Speed = 0.8 }),
    ("Aura rune", new EffectSpec { Shape = "rune", Particle = "enchant", Color = "#FFD977", Color2 = "#8B5CF6", Size = 1, Radius = 0.8, Count = 2, Speed = 0.6 }),
    ("Shield", new EffectSpec { Shape = "groundRing", Particle = "crit", Color = "#B0F7FF", Color2 = "#8B5CF6", Size = 0.8, Radius = 0.36, Count = 2, Speed = 1 }),
  };

  private readonly CosmeticsPage _page;
  /// <summary>
  /// When null, Save creates a new effect instead of updating one.
  /// </summary>
  private readonly Cosmetic? _editing;        // set when saving over an existing one (else create)
  private readonly Action _goBack;            // return to the previous view

  // The model the preview + fields edit.
  private readonly EffectSpec _spec;
  private readonly TextBox _name;
  private readonly RadioButton _premium, _public;
  private readonly ShopChoice _saleControls;
  private readonly StackPanel _shapes;
  private readonly ComboBox _particle;
  private readonly Button _swatch, _swatch2;
  private readonly Switch _gradientToggle;
  private readonly StackPanel _secondRow;
  private readonly WrapPanel _starters;
  private string _startMatch;   // the starter currently adopted (and kept in lockstep w/ the name)
  private bool _suppressName;   // we're setting the name programmatically from a starter
  private bool _saving;

  public bool Dirty { get; private set; }

  public EffectEditorView(CosmeticsPage page, Cosmetic? editing, string type, EffectSpec? initial, Action goBack)
  {
    _page = page;
    _editing = editing;
    _goBack = goBack;
    // Work on a copy so that edits never change the starter table or the spec passed in.
    _spec = initial?.Copy() ?? Starters[0].Spec.Copy();

    var content = new StackPanel { Spacing = 22 };

    // ----- what it is -----
    content.Children.Add(Ui.Ui.Header(
      "Build your own", "Tweak a starter or start fresh, then watch it on a 3D preview as you go."));

    _starters = new WrapPanel { Orientation = Orientation.Horizontal, ItemWidth = 120, ItemHeight = 38 };
    content.Children.Add(_starters);

    _name = Ui.Ui.Input("An epic title");
    _name.Text = editing?.Name ?? Starters[0].Name;
    content.Children.Add(Ui.Ui.SettingRow("Name", "What your players see in the shop.", _name));

    // The first starter is marked as adopted before its chips are built, so its chip is drawn
    // selected.
    _startMatch = Starters[0].Name;
    RebuildStarters();

    // ----- shape -----
    content.Children.Add(Ui.Ui.LabelWith("The look"));
    _shapes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
    content.Children.Add(_shapes);
    RebuildShapes();

    // ----- particle -----
    _particle = new ComboBox { Width = 260, ItemsSource = EffectSpec.Particles, HorizontalAlignment = HorizontalAlignment.Left };
    // A particle not in the list falls back to the first entry.
    _particle.SelectedIndex = Math.Max(0, Array.IndexOf(EffectSpec.Particles, _spec.Particle));
    content.Children.Add(Ui.Ui.SettingRow("Particle", "What the sparkles are made of.", _particle));

    // ----- colours -----
    _swatch = Swatch();
    _swatch2 = Swatch();

    // Blending is on exactly when a second colour is set.
    _gradientToggle = new Switch { IsChecked = _spec.Color2 != null };
    _secondRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
    _secondRow.Children.Add(Ui.Ui.SettingRow("Second colour", null, _swatch2));
    content.Children.Add(Ui.Ui.SettingRow(
      "Blend two colours", "Shift from one to the other along the effect.", _gradientToggle));

    // ----- numbers -----
    foreach (var row in new Control[]
    {
      NumberRow("Size", null, 0.2, 3.0, 0.05, () => _spec.Size, v => _spec.Size = v, "0.00"),
      NumberRow("Width", null, 0.2, 3.0, 0.05, () => _spec.Radius, v => _spec.Radius = v, "0.00"),
      NumberRow("Height", null, 0.2, 3.0, 0.05, () => _spec.Height, v => _spec.Height = v, "0.00"),
      NumberRow("Details", null, 1, 8, 1, () => _spec.Count, v => _spec.Count = (int)Math.Round(v), "0"),
      NumberRow("Speed", null, 0.1, 3.0, 0.05, () => _spec.Speed, v => _spec.Speed = v, "0.00"),
    })
      content.Children.Add(row);

    // ----- who can use it -----
    _public = new RadioButton { Content = "Everyone", GroupName = "effect-access", IsChecked = true };
    _premium = new RadioButton { Content = "Premium", GroupName = "effect-access" };
    _public.Click += (_, _) => Dirty = true;
    _premium.Click += (_, _) => Dirty = true;
    content.Children.Add(Ui.Ui.SettingRow("Who can use it", null, Ui.Ui.Row(10, _public, _premium)));

    // ----- sale settings (creators only) -----
    _saleControls = new ShopChoice(_editing?.Price);
    // The sale card is shown only for an existing effect of this type; the studio lists only the
    // player's own items. Save reads _saleControls either way.
    if (type == StringTable.Hu() && _editing != null)
    {
      content.Children.Add(Ui.Ui.Card("How people get it", _saleControls.Row()));
    }

    content.Children.Add(Ui.Ui.SpacerH(4));

    // ----- save / cancel -----
    var save = Ui.Ui.Btn(_editing == null ? Tr.Say("cosmetics.editor.add") : Tr.Say("cosmetics.editor.save"), null, null, Ui.Ui.Primary);
    save.Click += async (_, _) => await SaveAsync();
    var cancel = Ui.Ui.Btn(Tr.Say("common.cancel"), null, null, Ui.Ui.Ghost);
    cancel.Click += (_, _) => LeaveAsync();
    content.Children.Add(Ui.Ui.Row(10, save, cancel));

    Content = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };

    // Typing marks the effect as changed but does not release the adopted starter. Only spec edits
    // through Refresh do that.
    _name.TextChanged += (_, _) => Dirty = true;
    // SelectedIndex is -1 when nothing is selected, and that reads as the first particle.
    _particle.SelectionChanged += (_, _) => { _spec.Particle = EffectSpec.Particles[Math.Max(0, _particle.SelectedIndex)]; Refresh(); };
    _swatch.Click += (_, _) => ColorPicker.Show(_spec.Color, SetColor, "Colour");
    _swatch2.Click += (_, _) => ColorPicker.Show(_spec.Color2 ?? "#8B5CF6", SetColor2, "Second colour");
    // Turning the blend back on reuses the earlier second colour if one is still set, otherwise
    // the default one.
    _gradientToggle.Click += (_, _) => { _spec.Color2 = _gradientToggle.IsChecked == true ? _spec.Color2 ?? "#8B5CF6" : null; Refresh(); };

    // The first paint does not count as a change, so just opening the editor neither asks before
    // leaving nor drops the adopted starter.
    Refresh(markDirty: false);
  }

  // One chip per starter; clicking one adopts it.
  private void RebuildStarters()
  {
    _starters.Children.Clear();
    foreach (var (name, spec) in Starters)
    {
      var chip = Ui.Ui.Chip(name, name == _startMatch, () => AdoptStarter(name, spec));
      _starters.Children.Add(chip);
    }
  }

  // Re-reads each number row's slider and readout after a programmatic change to _spec.
  private readonly List<Action> numberSetters = new();

  // Take over a starter's look. The name follows it only while the player hasn't typed their own.
  private void AdoptStarter(string name, EffectSpec spec)
  {
    var typed = _name.Text?.Trim() ?? "";
    // Suppress the release of the adopted starter while its values are being copied in. Setting
    // the particle index and the sliders below triggers Refresh, and Refresh would otherwise drop
    // the starter just adopted.
    _suppressName = true;
    // The name follows the starter only if it is empty or still equals the previous starter's
    // name, so a title the player typed is kept.
    if (typed.Length == 0 || typed == _startMatch) _name.Text = name;
    _startMatch = name;
    _spec.Shape = spec.Shape;
    _spec.Particle = spec.Particle;
    _spec.Color = spec.Color;
    _spec.Color2 = spec.Color2;
    _spec.Size = spec.Size;
    _spec.Radius = spec.Radius;
    _spec.Height = spec.Height;
    _spec.Count = spec.Count;
    _spec.Speed = spec.Speed;
    // An unknown particle maps to index -1, which Math.Max turns into the first entry. Changing
    // the index also triggers SelectionChanged, which refreshes the preview.
    _particle.SelectedIndex = Math.Max(0, Array.IndexOf(EffectSpec.Particles, _spec.Particle));
    _gradientToggle.IsChecked = _spec.Color2 != null;
    // Each slider's Value is reset from _spec. That raises its PropertyChanged, which writes the
    // same value back and refreshes.
    foreach (var setter in numberSetters) setter();
    RebuildShapes();
    RebuildStarters();
    Refresh();
    // This must stay after Refresh, so later edits by the player do release the starter.
    _suppressName = false;
    // The spin shape is shown from behind in the preview.
    if (_spec.Shape == StringTable.iP()) _page.ShowBackPreview();
  }

  private void RebuildShapes()
  {
    _shapes.Children.Clear();
    foreach (var shape in EffectSpec.Shapes)
    {
      var chip = Ui.Ui.Chip(EffectSpec.Label(shape), shape == _spec.Shape);
      chip.Click += (_, _) =>
      {
        _spec.Shape = shape;
        RebuildShapes();
        Refresh();
        // The spin shape is shown from behind in the preview, the same as when a starter is
        // adopted.
        if (shape == StringTable.iP()) _page.ShowBackPreview();
      };
      _shapes.Children.Add(chip);
    }
  }

  // A labelled numeric stepper (slider + live readout).
  private Control NumberRow(string label, string? hint, double min, double max, double tick, Func<double> get, Action<double> set, string format)
  {
    var slider = new Slider { Minimum = min, Maximum = max, Value = get(), Width = 200, TickFrequency = tick, IsSnapToTickEnabled = true };
    var readout = Ui.Ui.Text(get().ToString(format, System.Globalization.CultureInfo.InvariantCulture), new[] { MidnightLauncher.Theme.MonoFont });
    readout.MinWidth = 34;
    readout.TextAlignment = Avalonia.Media.TextAlignment.Right;
    void refresh()
    {
      slider.Value = get();
      readout.Text = get().ToString(format, System.Globalization.CultureInfo.InvariantCulture);
    }
    // Kept so that AdoptStarter can push new spec values back into this row.
    numberSetters.Add(refresh);
    slider.PropertyChanged += (_, e) =>
    {
      if (e.Property != RangeBase.ValueProperty) return;
      set(Math.Round(slider.Value, 3));
      readout.Text = get().ToString(format, System.Globalization.CultureInfo.InvariantCulture);
      Refresh();
    };
    return Ui.Ui.SettingRow(label, hint, Ui.Ui.Row(8, slider, readout));
  }

  private static Button Swatch()
  {
    var b = new Button
    {
      Width = 46,
      Height = 26,
      MinHeight = 0,
      Padding = new Thickness(0),
      CornerRadius = Tokens.Radius(6),
    };
    return b;
  }

  private void PaintSwatches()
  {
    _swatch.Background = new SolidColorBrush(Color.Parse(_spec.Color));
    // With no second colour, the swatch still shows the default colour but is disabled.
    _swatch2.Background = new SolidColorBrush(Color.Parse(_spec.Color2 ?? "#8B5CF6"));
    _swatch2.IsEnabled = _spec.Color2 != null;
    _secondRow.IsVisible = _spec.Colored;
  }

  private void SetColor(string c) { _spec.Color = c; Refresh(); }
  private void SetColor2(string c) { _spec.Color2 = c; Refresh(); }

  // An edit of the player's own lets go of the adopted starter; a name still equal to it is
  // cleared along with it.
  private void AdoptRename()
  {
    // With no starter adopted, or while a starter is being applied, there is nothing to let go of.
    if (_suppressName || _startMatch.Length == 0) return;
    var typed = _name.Text?.Trim() ?? "";
    // A name still equal to the starter is cleared, because that name no longer describes the
    // edited look.
    if (typed == _startMatch) _name.Text = "";
    _startMatch = "";
    RebuildStarters();
  }

  private void Refresh(bool markDirty = true)
  {
    if (markDirty)
    {
      Dirty = true;
      AdoptRename();
    }
    PaintSwatches();
    // Push the live spec into the shared preview.
    _page.SetEffectPreview(_spec.Copy());
  }

  private async Task SaveAsync()
  {
    // This stops a second save from starting while one is in progress. The finally block
    // re-enables saving.
    if (_saving) return;
    var name = _name.Text?.Trim() ?? "";
    if (name.Length == 0) { Overlay.Current.Message("One thing first", "Give it a name."); return; }
    // With no services available, nothing is saved and no message is shown.
    if (App.State.Services is not { } svc) return;
    var (price, offerError) = _saleControls.Read();
    if (offerError != null) { Overlay.Current.Message(Tr.Say("cosmetics.wizard.price.title"), offerError); return; }
    _saving = true;
    try
    {
      // The premium availability is used only when the effect is not offered for sale. A sale
      // offer overrides the premium choice.
      var type = !_saleControls.On && _premium.IsChecked == true ? StringTable.pC() : StringTable.aFd();
      Cosmetic cosmetic;
      if (_editing == null)
        cosmetic = await svc.StudioCreateEffectAsync(name, type, _spec);
      else
      {
        await svc.StudioUpdateEffectAsync(_editing.Id, name, type, _spec);
        // An update keeps the existing cosmetic, so the price comparison below uses its old price.
        cosmetic = _editing;
      }
      // A price call is made only when the price differs. For a new effect, the comparison is
      // against the price the create call returned.
      if (cosmetic.Price != price)
        await svc.StudioSetPriceAsync(cosmetic.Id, price);
      // Cleared before going back so that leaving does not ask about changes that were just saved.
      Dirty = false;
      App.State.Toast(_editing == null ? Tr.Say("bespoke.toast.added") : Tr.Say("bespoke.toast.saved"));
      App.State.CosmeticsChangedNow();
      _goBack();
    }
    catch (ServicesException ex) { Overlay.Current.Message(Tr.Say("cosmetics.couldnt.edit"), ex.Message); }
    finally { _saving = false; }
  }

  // Leave the editor back to the cosmetics view, honouring unsaved changes.
  private async Task LeaveAsync()
  {
    // The player is asked only when there are unsaved changes. Declining keeps the editor open and
    // leaves Dirty as it was.
    if (Dirty && !await _page.ConfirmLeaveAsync()) return;
    Dirty = false;
    _goBack();
  }
}
