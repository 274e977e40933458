using System.Net.Http;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using MidnightLauncher.Ui;
using Resources;

namespace MidnightLauncher;

public sealed partial class ControlWindow : Window
{
    // The first commit holds this table blanked; it is rebuilt from the page builders that exist: the key each page
    // reads its data by (the overview's, the claims', the history's and the server's paths; the players', crystals'
    // and codes' overview cards; the tags' reload; the notes' header title), the icon of the overview card that opens
    // it or of its own rows, and its header title.
    private static readonly (string, string, string)[] navItems =
    [
        (StringTable.aY(), Ui.Icons.Home, StringTable.cJ()), (StringTable.BL(), StringTable.cL(), StringTable.cl()),
        (StringTable.BJ(), StringTable.cj(), StringTable.ck()), (StringTable.cM(), StringTable.cQ(), StringTable.xl()),
        (StringTable.cs(), StringTable.Cn(), StringTable.Co()), (StringTable.cO(), StringTable.co(), StringTable.cP()),
        (StringTable.cu(), Ui.Icons.Clock, StringTable.cv()), (StringTable.z(), StringTable.JX(), StringTable.cW()),
        (StringTable.cH(), Ui.Icons.Edit, StringTable.cH()),
    ];

#if BLANKED // Left out: blanked copies whose pages (the tag editor and its swatches) are missing; the seven pairs
            // stand in full as the claims page's types (ControlWindow.ClaimsPage).
    private static readonly (string, string)[] ToggleDefinitions =
    [
        ("", ""), ("", ""),
    ];

    private static readonly (string, string)[] pairSetB =
    [
        ("", ""), ("", ""), ("", ""), ("", ""), ("", ""),
        ("", ""), ("", ""), ("", ""), ("", ""),
    ];

    private static readonly (string, string)[] pairSetC =
    [
        ("", ""), ("", ""), ("", ""), ("", ""),
        ("", ""), ("", ""), ("", ""),
    ];
#endif

    private void MinimizeWindow() => WindowState = WindowState.Minimized;
    private void OnTitleBarPressed(object? s, PointerPressedEventArgs e)
    {
        // Only a left-button press counts, and only within 16px below the header grid's bottom
        // edge; presses lower down stay with the content so its own controls keep working.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || e.GetPosition(this).Y > headerGrid.Bounds.Bottom + 16) return;
        // A double-click toggles maximize and returns before BeginMoveDrag, so the second click
        // never starts a drag.
        if (e.ClickCount == 2) { ToggleMaximize(); return; }
        BeginMoveDrag(e);
    }

    private void OnWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == WindowStateProperty)
        {
            var maximized = WindowState == WindowState.Maximized;
            // The button shows the action it will perform next: a restore icon while maximized, a
            // maximize icon otherwise, with the tooltip kept in step.
            maximizeButton.Content = Ui.Icons.Make(maximized ? "restore" : "maximize", 15, null, 2);
            Ui.Ui.Tip(maximizeButton, maximized ? Tr.Say("Restore") : Tr.Say("Maximize"));
            return;
        }
        // Copying OffScreenMargin into Padding keeps content out of the region the platform pushes
        // off-screen when maximized.
        if (e.Property == OffScreenMarginProperty)
            Padding = OffScreenMargin;
    }

    private void OnAccountSwitched(object? sender, EventArgs e)
        => App.State.AccountSwitched -= CloseIfUnauthorized;

    private void ResetStatusText()
    {
        statusText.Text = Tr.Say("Midnight Control");
    }

#if BLANKED // Left out: a blanked copy (its keys are empty) that nothing calls.
    internal static string FormatCountLabel(JsonNode? node)
    {
        // Whichever field is present decides the form: a numeric value is shown with thousands
        // separators, otherwise the node's string is passed through as it stands.
        if (ReadString(node, "") != "")
            return ReadLong(node, "").ToString(StringTable.BP()) + "";
        return ReadString(node, "");
    }
#endif

    /// <summary>True when the box is still empty or showing its own placeholder.</summary>
    internal static bool IsBlankOrPlaceholder(TextBox box, string filled)
        => string.IsNullOrWhiteSpace(box.Text) || box.Text == filled;

    private void ApplySearch(string label)
    {
        accountLabel = label;
        // The reload is not awaited, so ApplySearch returns before new content arrives.
        ReloadContentAsync();
    }

    /// <summary>A positive number from a text box; null when empty or not positive.</summary>
    internal static int? ParsePositiveInt(TextBox box)
        => int.TryParse(box.Text?.Trim(), out var p) && p > 0 ? p : null;

    /// <summary>A grid row — a fixed 96px dim label beside <paramref name="right"/>.</summary>
    internal static Control CreateLabeledRow(string left, Control right)
    {
        var label = Ui.Ui.Text(left, Ui.Ui.Sm, Ui.Ui.Dim);
        label.Width = 96;
        label.VerticalAlignment = VerticalAlignment.Center;
        right.VerticalAlignment = VerticalAlignment.Center;
        right.HorizontalAlignment = HorizontalAlignment.Left;
        return Ui.Ui.Cols("140,*", label, right);
    }

    /// <summary>An input box followed by its dim label.</summary>
    internal static Control CreateFieldRow(string label, TextBox inset)
    {
        var row = Ui.Ui.Row(6, inset, Ui.Ui.Text(label, Ui.Ui.Sm, Ui.Ui.Dim));
        foreach (var c in row.Children) c.VerticalAlignment = VerticalAlignment.Center;
        return row;
    }

    /// <summary>Input box followed by its prefixed dim label.</summary>
    internal static Control CreateInputRow(string label, TextBox box)
    {
        var row = Ui.Ui.Row(6, box, Ui.Ui.Text("" + label, Ui.Ui.Sm, Ui.Ui.Dim));
        foreach (var c in row.Children) c.VerticalAlignment = VerticalAlignment.Center;
        return row;
    }

#if BLANKED // Left out: a blanked copy (path and prompt empty) of the server's stop action, ItemActions.ConfirmAndRefreshAsync.
    private async Task RefreshAsync()
    {
        // The owner's session is deleted on the server first; content reloads only when that
        // action reports success, so a failed delete leaves the current view in place.
        if (await RunActionAsync(() => Client.OwnerSendAsync(HttpMethod.Delete, "", null, default), ""))
            ReloadContentAsync();
    }
#endif
}
