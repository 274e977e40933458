/*
 * Shows a price box and a switch in a right-aligned row, with the box visible only while the
 * switch is on. Switching on raises TurnedOn and focuses the box; switching off raises nothing.
 * Read turns the state into a price, an error message, or neither. Row wraps the control in a
 * setting row with label and note.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Strings = Resources.StringTable;

namespace MidnightLauncher.Ui;
public sealed class ShopChoice : UserControl
{
    private readonly Switch on;
    private readonly TextBox price;
    private Action? turned;
    public event Action TurnedOn
    {
        add => turned += value;
        remove => turned -= value;
    }
    public ShopChoice(long? price = null)
    {
        on = new Switch { VerticalAlignment = VerticalAlignment.Center };
        this.price = new TextBox { Watermark = Strings.PricePlaceholder, Width = 110, MaxLength = 9, VerticalAlignment = VerticalAlignment.Center };
        // The initial state is set before the change handler is attached, so building the control
        // raises no TurnedOn and takes no focus.
        on.IsChecked = price != null;
        this.price.Text = price?.ToString() ?? Strings.OffPlaceholder;
        this.price.IsVisible = price != null;
        on.IsCheckedChanged += (_, _) =>
        {
            this.price.IsVisible = on.IsChecked == true;
            if (on.IsChecked == true)
            {
                turned?.Invoke();
                this.price.Focus();
            }
        };
        var row = Ui.Row(8, new Control[] { this.price, on });
        row.HorizontalAlignment = HorizontalAlignment.Right;
        Content = row;
    }
    public bool On => on.IsChecked == true;
    /// <summary>
    /// Returns (null, null) when off, the range message when the text fails to parse or lies
    /// outside 1 through 1,000,000, otherwise the value: "0" is an error, "1000000" passes.
    /// </summary>
    public (int? price, string? error) Read()
    {
        if (!On)
        {
            return (null, null);
        }
        // A null Text fails the parse and yields the range message.
        if (!int.TryParse(price.Text?.Replace(Strings.PriceSeparator, Strings.OffPlaceholder).Trim(), out var value) || value is < 1 or > 1000000)
        {
            return (null, Strings.PriceRange);
        }
        return (value, null);
    }
    public Control Row() => Ui.SettingRow(Strings.SaleButton, Strings.SaleNote, this);
}
