/*
 * Builds a single-instance control window in code with Avalonia. It draws its own header with
 * window buttons, a sidebar of navigation buttons and a content host, plus a toast overlay.
 * Choosing a nav item updates selectedPage, rebuilds the sidebar from selectedPage and
 * unreadCount, and starts ReloadContentAsync without awaiting it. Static helpers read typed fields
 * from JsonNode data with fallbacks for missing or mistyped values, format dates and ordinals, and
 * build small chart and winner-grid cards. The window closes itself when an account switch leaves
 * App.State without CanManageServices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Midnight.Launcher.Services;
using MidnightLauncher.Design;
using MidnightLauncher.Pages;
using MidnightLauncher.Ui;
using Resources;
using Grid = Avalonia.Controls.Grid;

namespace MidnightLauncher;

public sealed partial class ControlWindow : Window
{
    /// <summary>
    /// Open reuses this instance, and the Closed handler clears it so a later Open builds a new
    /// window.
    /// </summary>
    private static ControlWindow? openWindow;

    private readonly ContentControl contentHost = new();
    /// <summary>
    /// RebuildNavigation clears and refills this panel on every page change.
    /// </summary>
    private readonly StackPanel navPanel = new() { Spacing = 2 };
    /// <summary>
    /// ShowStatus sets this text; it sits in the header's star column, so long messages are trimmed
    /// rather than pushing the window buttons aside.
    /// </summary>
    private readonly TextBlock statusText = Ui.Ui.T("", "Faint");
    private readonly Button maximizeButton;
    private readonly Grid headerGrid;
    private readonly Overlay overlay;
    /// <summary>
    /// Each nav item key is compared with this to decide which button gets the Active class.
    /// </summary>
    private string selectedPage = StringTable.aY();
    private string accountLabel = StringTable.ay();
    /// <summary>
    /// The nav item whose key equals StringTable.BJ() gets a count badge only while this is above
    /// zero, and a change shows only after RebuildNavigation runs.
    /// </summary>
    private long unreadCount;
    /// <summary>
    /// Set only through SelectPage, and only when the key is StringTable.BL().
    /// </summary>
    private string? selectedPlayer;
    private string footerNote = "";
    private List<Cosmetic>? cosmetics;
    /// <summary>
    /// Pending reset of the status text; ShowStatus replaces it on each call.
    /// </summary>
    private IDisposable? statusTimer;
    private int retryCount;
    private string fallbackText = "";
    private (string?, string) selectedEntry = (null, "");
    private string? lastError;

    public static void Open()
    {
        // A second Open restores a minimized window and focuses it instead of creating another.
        if (openWindow != null) { if (openWindow.WindowState == WindowState.Minimized) openWindow.WindowState = WindowState.Normal; openWindow.Activate(); return; }
        openWindow = new ControlWindow();
        openWindow.Closed += (_, _) => openWindow = null;
        // Runs before Show so the clamped size and manual position apply from the first frame.
        CenterOnScreen(openWindow);
        openWindow.Show();
    }

    private static void CenterOnScreen(Window w)
    {
        var main = MainWindow.Instance;
        // Uses the main window's screen, then the primary one; with neither, centering is left to
        // the platform.
        var screen = main.Screens.ScreenFromWindow(main) ?? main.Screens.Primary;
        if (screen == null) { w.WindowStartupLocation = WindowStartupLocation.CenterScreen; return; }
        // WorkingArea is in physical pixels and Width/Height in scaled units, so dividing by
        // Scaling converts them, and 32 leaves a margin. For example, a 2560-pixel-wide area at
        // scaling 2 allows 1280 - 32 = 1248, so the default 1120 width stays, and X becomes (2560
        // - 1120*2) / 2 = 160.
        var a = screen.WorkingArea; double s = screen.Scaling;
        w.Width = Math.Min(w.Width, a.Width / s - 32);
        w.Height = Math.Min(w.Height, a.Height / s - 32);
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        // Center on the dime's own screen, not whichever monitor happens to be primary.
        w.Position = new PixelPoint(a.X + (int)((a.Width - w.Width * s) / 2),
                                    a.Y + (int)((a.Height - w.Height * s) / 2));
    }

    private ControlWindow()
    {
        Title = "Control";
        Width = 1120; Height = 720; MinWidth = 860; MinHeight = 520;
        // With the client area extended and no system chrome, the header grid built below takes
        // the title bar's place, including its own minimize, maximize and close buttons.
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
        ExtendClientAreaTitleBarHeightHint = -1;
        // Binding to the resource observable rather than reading the resource once lets the
        // background follow theme resource changes.
        Bind(BackgroundProperty, this.GetResourceObservable("SurfaceSunken"));
        // If the icon asset fails with an IO or invalid-operation error, the window opens without
        // an icon.
        try { Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://MidnightLauncher/Assets/icon.png"))); }
        catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException) { }

        var brand = Ui.Ui.T("Control", "Strong");
        var name = Ui.Ui.T(App.State.Account?.Name ?? "", "Small", "Faint");
        statusText.TextTrimming = TextTrimming.CharacterEllipsis;
        statusText.HorizontalAlignment = HorizontalAlignment.Right;
        statusText.VerticalAlignment = VerticalAlignment.Center;
        maximizeButton = Ui.Ui.IconBtn("fa-regular fa-square", "Maximize", ToggleMaximize, "WindowButton");
        var controls = Ui.Ui.Row(6,
            Ui.Ui.IconBtn("fa-solid fa-minus", "Minimize", MinimizeWindow, "WindowButton"),
            maximizeButton,
            Ui.Ui.IconBtn("fa-solid fa-xmark", "Close", Close, "WindowButton", "WindowClose"));
        var mark = new Border { Width = 36, Height = 36, CornerRadius = Tokens.Radius(8), Child = Ui.Icons.Themed(StringTable.Be(), "Accent", 18, 2), VerticalAlignment = VerticalAlignment.Center };
        Ui.Ui.Classes<Border>(mark, "Hero");
        // A null or empty account name makes the comparison false and hides the line.
        name.IsVisible = name.Text?.Length > 0;
        var titleStack = Ui.Ui.Col(1, brand, name);
        titleStack.VerticalAlignment = VerticalAlignment.Center;
        // The 38-wide mark, auto-sized title and auto-sized window controls are fixed, so the star
        // column holding statusText absorbs any width change.
        headerGrid = Ui.Ui.Cols("38,Auto,*,Auto", mark, titleStack, statusText, controls);
        headerGrid.ColumnSpacing = 12;
        var sidebar = Ui.Ui.Card(navPanel, 8, StringTable.BG());
        sidebar.VerticalAlignment = VerticalAlignment.Top;
        var body = Ui.Ui.Cols("236,*", sidebar, contentHost);
        body.ColumnSpacing = 20;
        // Header gets the 52-high first row; headerGrid stays in row 0 by default while body is
        // moved to row 1.
        var frame = new Grid { RowDefinitions = RowDefinitions.Parse("52,*"), RowSpacing = 12, Margin = new Thickness(16) };
        Grid.SetRow(body, 1);
        frame.Children.Add(headerGrid);
        frame.Children.Add(body);

        var toasts = new Panel();
        var toastHost = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 28, 28) };
        overlay = new Overlay(toasts, toastHost, this);

        // Panel children are drawn in order, so toastHost is drawn over the frame as well.
        Content = new Panel { Children = { frame, toastHost, toasts } };  // toasts sit above the shell
        PointerPressed += OnTitleBarPressed;
        PropertyChanged += OnWindowPropertyChanged;
        // App.State is shared, so each account switch calls CloseIfUnauthorized on this window.
        App.State.AccountSwitched += CloseIfUnauthorized;
        Closed += OnAccountSwitched;
        // The sidebar is built first; content loading starts unawaited, so the constructor returns
        // before the page content is ready.
        RebuildNavigation();
        _ = ReloadContentAsync();
    }

    // Signing out or switching account ends the control session.
    private void CloseIfUnauthorized()
    {
        // The window stays open if the new account can still manage services.
        if (!App.State.CanManageServices) Close();
    }

    private void ToggleMaximize()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    /// <summary>
    /// Each access reads App.State.Services afresh and throws a ServicesException with code 0 when
    /// there is no session, so callers must expect that exception.
    /// </summary>
    private static ServicesClient Client => App.State.Services
        ?? throw new ServicesException(0, StringTable.Bh(), "A Midnight session is required");

    private void RebuildNavigation()
    {
        // Rebuilding from scratch recomputes both the badge and the Active class from current
        // state instead of patching existing buttons.
        navPanel.Children.Clear();
        foreach (var (key, glyph, label) in navItems)
        {
            var badge = key == StringTable.BJ() && unreadCount > 0
                ? Ui.Ui.Classes<Border>(new Border { Child = Ui.Ui.T(unreadCount.ToString()) }, StringTable.Bj())
                : null;
            // A null badge leaves the third column empty.
            var row = Ui.Ui.Cols("24,2*,Auto", Ui.Icons.Styled(glyph, 15, 2), Ui.Ui.T(label), badge);
            row.ColumnSpacing = 10;
            var btn = Ui.Ui.Classes<Button>(new Button { Content = row, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center }, "Nav");
            if (key == selectedPage) btn.Classes.Add("Active");
            // foreach gives each iteration its own key, so every button's lambda selects its own
            // page.
            btn.Click += (_, _) => SelectPage(key);
            navPanel.Children.Add(btn);
        }
    }

    /// <summary>
    /// The player is stored only for the player page's key, the one its callers pass. Any other key
    /// leaves the previous selectedPlayer in place.
    /// </summary>
    private void SelectPage(string key, string? player = null) { selectedPage = key; if (key == StringTable.BL()) selectedPlayer = player; RebuildNavigation(); _ = ReloadContentAsync(); }

    private static List<Vector> GetScrollOffsets(Control? page)
    {
        // A null page yields an empty list rather than throwing.
        if (page == null) return new List<Vector>();
        // Offsets come in FindScrollViewers order, root first and then visual descendants, so
        // matching them by position assumes the same tree shape.
        return FindScrollViewers(page).Select(sv => sv.Offset).ToList();
    }

    private static List<ScrollViewer> FindScrollViewers(Control root)
    {
        var self = root as ScrollViewer;
        // GetVisualDescendants does not include the root, so the root is added here only when it
        // is itself a ScrollViewer.
        var own = self != null ? new[] { self } : Array.Empty<ScrollViewer>();
        return own.Concat(root.GetVisualDescendants().OfType<ScrollViewer>()).ToList();
    }

    private void ShowStatus(string text, bool error = false)
    {
        statusText.Text = text;
        // Danger and Muted are set as opposites, so exactly one styles the text.
        statusText.Classes.Set("Danger", error);
        statusText.Classes.Set("Muted", !error);
        // Disposing the earlier timer keeps an older reset from clearing newer text, giving each
        // message a full five seconds.
        statusTimer?.Dispose();
        statusTimer = DispatcherTimer.RunOnce(ResetStatusText, TimeSpan.FromSeconds(5));
    }

    private static string ReadString(JsonNode? n, string key)
    {
        // Returns "" when the node is null, the key is missing, or the value is not a JSON string
        // (a number also gives "").
        if (n?[key] is JsonValue v && v.TryGetValue<string>(out var s)) return s;
        return "";
    }

    private static string? ReadOptionalString(JsonNode? n, string key)
    {
        // Same as ReadString but returns null, letting callers tell a missing value from an empty
        // one.
        if (n?[key] is JsonValue v && v.TryGetValue<string>(out var s)) return s;
        return null;
    }

    private static string FormatOrdinal(long n)
    {
        // The 11–13 check comes first, so 112 takes StringTable.BM(); otherwise the last digit
        // decides: 101 takes Bm, 22 takes BN, 23 takes Bn. Negative inputs give negative
        // remainders and fall to the default.
        long lastTwo = n % 100, lastDigit = n % 10;
        var suffix = lastTwo is >= 11 and <= 13
            ? StringTable.BM()
            : lastDigit switch { 1 => StringTable.Bm(), 2 => StringTable.BN(), 3 => StringTable.Bn(), _ => StringTable.BM() };
        return n.ToString() + suffix;
    }

    private static string FormatGiveawayLabel(JsonNode? g)
    {
        // With a page count of one or less only the Bo prefix is used; otherwise the formatted
        // count is followed by Bp.
        long pages = GiveawayPage.PageCount(ReadLong(g, StringTable.BO()));
        var prefix = pages <= 1 ? StringTable.Bo() : pages.ToString(StringTable.BP()) + StringTable.Bp();
        // A missing count field reads as 0 through ReadLong.
        return prefix + StringTable.BQ() + ReadLong(g, StringTable.Bq()) + StringTable.BR();
    }

    private static long ReadLong(JsonNode? n, string key)
    {
        if (n?[key] is JsonValue v && v.TryGetValue<long>(out var l)) return l;
        return 0;
    }

    private static bool ReadBool(JsonNode? n, string key)
    {
        // True only for an actual JSON boolean true; a missing value, null or the string "true"
        // all give false.
        return n?[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    }

    private static DateTime? ReadDate(JsonNode? n, string key)
    {
        // TryParse fails on null, so a missing field gives null; RoundtripKind keeps "Z" values as
        // Utc so ToLocalTime converts them correctly.
        if (DateTime.TryParse(ReadOptionalString(n, key), null, DateTimeStyles.RoundtripKind, out var d)) return d;
        return null;
    }

    private static string FormatDate(DateTime? value, string format = "MMM d, h:mm tt")
    {
        // A null date yields ""; formatting uses the current culture.
        return value?.ToLocalTime().ToString(format) ?? "";
    }

    private static Control CreateHeaderRow(string title, string subtitle, Control? right = null)
    {
        var row = Ui.Ui.Cols(StringTable.Br(),
            Ui.Ui.Col(2, Ui.Ui.T(title, "Strong"), Ui.Ui.T(subtitle, "Small", "Faint")),
            right);
        row.ColumnSpacing = 12;
        return row;
    }

    private static Border CreateTag(string text, string kind = "")
    {
        // An empty kind is passed on as null.
        return Ui.Ui.Tag(text, kind.Length > 0 ? kind : null);
    }

    internal static Border CreateTagPill(string text, string kind)
    {
        return TagPill.Make(text, kind);
    }

    private static TextBox CreateTextBox(string watermark, double width, int maxLength = 64)
    {
        // Left alignment lets the fixed Width take effect instead of stretching.
        return new TextBox { Watermark = watermark, Width = width, MaxLength = maxLength, HorizontalAlignment = HorizontalAlignment.Left };
    }

    private Control? BuildListSection(JsonNode? node)
    {
        // Returns null when there is no array under the ak key, so callers can leave the section
        // out.
        if (node?[StringTable.ak()] is not JsonArray entries) return null;
        long page = ReadLong(node, "Page");
        // One column per entry puts every entry in a single row; an empty array gives zero columns
        // and an empty grid.
        var grid = new UniformGrid { Columns = entries.Count, ColumnSpacing = 10 };
        foreach (var entry in entries)
        {
            // A fresh handler per entry lets each button carry its own Argument.
            var handler = new ActionClickHandler { Owner = this };
            long place = ReadLong(entry, StringTable.BS());
            // Same ordinal rule as FormatOrdinal.
            long lastTwo = place % 100, lastDigit = place % 10;
            var suffix = lastTwo is >= 11 and <= 13
                ? StringTable.BM()
                : lastDigit switch { 1 => StringTable.Bm(), 2 => StringTable.BN(), 3 => StringTable.Bn(), _ => StringTable.BM() };
            var placeLabel = place.ToString(StringTable.BP()) + suffix;

            // Entries without a winner become a plain card showing the page count; entries with
            // one become a clickable button showing a date.
            var winner = entry?[StringTable.Bs()];
            var winnerName = Ui.Ui.T(winner == null ? StringTable.BT() : ReadString(winner, StringTable.aN()),
                winner == null ? "Small" : StringTable.b());
            var detail = winner != null
                ? StringTable.Bt() + FormatDate(ReadDate(winner, StringTable.BU()), StringTable.Bu())
                : page.ToString(StringTable.BP()) + StringTable.BV();
            var detailText = Ui.Ui.T(detail, StringTable.E(), "Faint");
            winnerName.TextTrimming = TextTrimming.CharacterEllipsis;

            var content = Ui.Ui.Col(4,
                Ui.Ui.Row(7,
                    Ui.Icons.Themed(StringTable.Bv(), winner == null ? StringTable.BW() : "Accent", 14, 2),
                    Ui.Ui.T(placeLabel + StringTable.Bw(), "Small", "Faint")),
                winnerName, detailText);
            content.Margin = new Thickness(14, 12);

            if (winner == null)
            {
                grid.Children.Add(Ui.Ui.Card(content, 0, StringTable.BG()));
            }
            else
            {
                // The handler gets the winner's aK string as its argument; it is attached only in
                // this branch.
                handler.Argument = ReadString(winner, StringTable.aK());
                var button = Ui.Ui.Classes<Button>(new Button { Content = content, HorizontalContentAlignment = HorizontalAlignment.Stretch }, StringTable.BX());
                button.Click += handler.OnActionClick;
                grid.Children.Add(button);
            }
        }
        return Ui.Ui.Col(8, Ui.Ui.T(StringTable.Bx(), StringTable.b()), grid);
    }

    private static Border BuildChart(string title, JsonArray points, string field)
    {
        // Missing or non-integer fields read as 0.
        var values = points.Select(p => ReadLong(p, field)).ToList();
        // Flooring max at 1 avoids division by zero when the list is empty or all zero. With
        // values 5, 20 and 10, max is 20 and bar heights are 16, 64 and 32.
        long max = Math.Max(1L, values.DefaultIfEmpty(0L).Max());
        var bars = new Grid { Height = 64, ColumnSpacing = 3 };
        for (int i = 0; i < values.Count; i++)
        {
            bars.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // The 2-pixel minimum keeps zero-value bars visible.
            var bar = new Border
            {
                Height = Math.Max(2d, 64d * values[i] / max),
                VerticalAlignment = VerticalAlignment.Bottom,
                CornerRadius = Tokens.Radius(2),
            };
            // Only the last bar uses Accent, marking the newest point.
            bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable(i == values.Count - 1 ? "Accent" : StringTable.BY()));
            Ui.Ui.Tip(bar, FormatDate(ReadDate(points[i], StringTable.By()), StringTable.BZ()) + StringTable.Bz() + values[i].ToString(StringTable.BP()));
            Grid.SetColumn(bar, i);
            bars.Children.Add(bar);
        }
        var header = Ui.Ui.Cols(StringTable.Br(),
            Ui.Ui.T(title, "Small", "Faint"),
            Ui.Ui.T(values.Count > 0 ? values[values.Count - 1].ToString(StringTable.BP()) + StringTable.bA() : "", "Faint"));
        var footer = Ui.Ui.Cols(StringTable.Br(),
            Ui.Ui.T(values.Count > 0 ? FormatDate(ReadDate(points[0], StringTable.By()), StringTable.BZ()) : "", StringTable.E(), "Faint"),
            Ui.Ui.T(StringTable.ba(), StringTable.E(), "Faint"));
        return Ui.Ui.Card(Ui.Ui.Col(8, header, bars, footer), 12, StringTable.BG());
    }
}
