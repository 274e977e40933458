/*
 * Shows a game's output lines in a custom-chrome window, either live from a running session or
 * read from a log file on disk. Each line is classified into a level and coloured. Session output
 * arrives through OnLine into a locked queue. A background timer drains that queue every 120 ms
 * into the observable list, which is capped at MaxLines. A static registry lets Started, ShowFile
 * and Ended find, reuse or create windows, and closing a window removes every registry key that
 * points to it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Launch;
using MidnightLauncher.Ui;
using Resources;

namespace MidnightLauncher;

public sealed class LogWindow : Window
{
    /// <summary>
    /// Keyed by SessionKey for session windows and by the file-key prefix plus path for file
    /// windows; a window whose session has ended stays under its key until Started reclaims it or
    /// the window closes.
    /// </summary>
    private static readonly Dictionary<string, LogWindow> OpenWindows = [];
    /// <summary>
    /// Upper bound on displayed lines: LoadFile keeps only the last MaxLines of a file (a 6500-line
    /// file skips its first 500), and Drain removes the oldest entries once the list grows past it.
    /// </summary>
    private const int MaxLines = 6000;

    private readonly ObservableCollection<LogEntry> _lines;
    /// <summary>
    /// Raw lines not yet shown; OnLine fills it and Drain empties it, both under a lock on the
    /// queue itself.
    /// </summary>
    private readonly Queue<string> _incoming = [];
    private readonly ListBox _list;
    private readonly Instance _instance;
    private readonly Button _maxButton;
    private readonly Grid _toolbar;

    private GameSession? _session;
    private string? _file;
    /// <summary>
    /// Auto-scroll flag set by the toolbar toggle; Drain scrolls only while it is true, whereas
    /// LoadFile always scrolls.
    /// </summary>
    private bool _follow = true;
    /// <summary>
    /// Row 1 of the root grid, hidden until OfferFix fills it with a crash card; Attach hides and
    /// empties it again.
    /// </summary>
    private readonly Avalonia.Controls.ContentControl _cause = new();
    private readonly global::Avalonia.Controls.TextBlock _meta = Ui.Ui.Text("", StringTable.ClsT1(), StringTable.ClsB());
    private readonly Avalonia.Threading.DispatcherTimer _pump;

    /// <summary>
    /// Level ranges 0 to 3 as returned by Classify; the item template maps 3, 2 and 1 to the error,
    /// warn and info classes and anything else to the plain text class.
    /// </summary>
    private sealed record LogEntry(string Text, int Level);

    private LogWindow(Instance instance, string file)
    {
        _instance = instance;
        _file = file;
        _lines = [];

        Title = instance.Name + StringTable.GameOutput();
        Width = 920;
        Height = 560;
        MinWidth = 680;
        MinHeight = 300;
        // A window opened because a session started does not take focus on show; ShowFile turns
        // this on for windows the user asked for.
        ShowActivated = false;
        // The client area covers the title bar with no system chrome, so the toolbar supplies
        // minimize, maximize and close, and the PointerPressed handler supplies dragging.
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
        ExtendClientAreaTitleBarHeightHint = -1;
        Bind(BackgroundProperty, this.GetResourceObservable(StringTable.Ivory0()));
        // A missing or unloadable icon asset is ignored for IO and invalid-operation errors only;
        // the window then has no custom icon.
        try { Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri(StringTable.AppIconAsset()))); }
        catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException) { }

        _list = new ListBox { Classes = { StringTable.ClsLog() }, ItemsSource = _lines, SelectionMode = SelectionMode.Multiple };
        _list.ItemTemplate = new FuncDataTemplate<LogEntry>((entry, _) => new TextBlock
        {
            Text = entry?.Text ?? "",
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily(StringTable.LogMono()),
            FontSize = 12,
            FontWeight = FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Top,
            Classes = { entry?.Level switch { 3 => StringTable.ClsError(), 2 => StringTable.ClsWarn(), 1 => StringTable.ClsInfo(), _ => StringTable.ClsT1() } }
        }, false);

        _list.KeyDown += (_, e) =>
        {
            if (e.Key == Key.C && e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                // Ctrl+C copies the selected entries, or every line when nothing is selected; the
                // copy task is not awaited.
                _ = CopyAsync(_list.SelectedItems?.OfType<LogEntry>().ToList() is { Count: > 0 } selected ? selected : _lines);
                e.Handled = true;
            }
        };

        // Turning auto-scroll back on jumps to the last line at once instead of waiting for new
        // output.
        var follow = Ui.Ui.Toggle(true, active =>
        {
            _follow = active;
            if (active)
                ScrollToEnd();
        });

        var name = Ui.Ui.Text(instance.Name, StringTable.ClsT3());
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        _meta.TextTrimming = TextTrimming.CharacterEllipsis;
        var context = Ui.Ui.Col(1, name, _meta);

        _maxButton = Ui.Ui.IconBtn(StringTable.IMax(), StringTable.HMax(), ToggleMaximize, StringTable.ClsGhost());
        var chrome = Ui.Ui.Row(6,
            Ui.Ui.IconBtn(StringTable.IMin(), StringTable.HMin(), () => WindowState = WindowState.Minimized, StringTable.ClsGhost()),
            _maxButton,
            Ui.Ui.IconBtn(StringTable.IClose(), StringTable.HClose(), Close, StringTable.ClsGhost(), StringTable.ClsDanger()));
        chrome.Margin = new Thickness(10, 0, 0, 0);

        var autoScroll = Ui.Ui.Row(7, Ui.Ui.Text(StringTable.AutoScroll(), StringTable.ClsT1(), StringTable.ClsB()), follow);
        foreach (var child in autoScroll.Children.OfType<Control>())
            child.VerticalAlignment = VerticalAlignment.Center;

        var actions = Ui.Ui.Row(8,
            autoScroll,
            Ui.Ui.BtnAsync(StringTable.GCopy(), StringTable.HCopy(), () => CopyAsync(_lines), StringTable.ClsB()),
            Ui.Ui.Btn(StringTable.GFolder(), StringTable.HFolder(), OpenFolder, StringTable.ClsB()),
            chrome);
        foreach (var child in actions.Children.OfType<Control>())
            child.VerticalAlignment = VerticalAlignment.Center;

        context.VerticalAlignment = VerticalAlignment.Center;
        _toolbar = Ui.Ui.Cols(StringTable.ToolbarCols(), context, actions);
        _toolbar.ColumnSpacing = 12;

        var viewport = new Border { Child = _list, Padding = new Thickness(4, 6) };
        Ui.Ui.Classes(viewport, StringTable.ClsBlock());

        var root = new Grid { RowDefinitions = RowDefinitions.Parse(StringTable.LogRows()), RowSpacing = 12, Margin = new Thickness(16) };
        Grid.SetRow(_cause, 1);
        Grid.SetRow(viewport, 2);
        root.Children.Add(_toolbar);
        root.Children.Add(_cause);
        root.Children.Add(viewport);
        _cause.IsVisible = false;
        Content = root;
        // Only a left press no lower than 22 px below the toolbar's bottom edge counts as
        // title-bar input: a double click toggles maximize and a single press starts a window
        // drag.
        PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
                || e.GetPosition(this).Y > _toolbar.Bounds.Bottom + 22)
                return;
            if (e.ClickCount == 2)
                ToggleMaximize();
            else
                BeginMoveDrag(e);
        };
        // Keeps the maximize button's icon and tooltip in step with the window state, and applies
        // OffScreenMargin as padding so the content stays inside the visible area.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == WindowStateProperty)
            {
                var maximized = WindowState == WindowState.Maximized;
                _maxButton.Content = Ui.Icons.Make(maximized ? StringTable.IRestore() : StringTable.IMax(), 15, null, 2);
                Ui.Ui.Tip(_maxButton, maximized ? StringTable.HRestore() : StringTable.HMax());
            }
            else if (e.Property == OffScreenMarginProperty)
                Padding = OffScreenMargin;
        };
        // Created stopped: Attach starts it, so a window opened only for a file never polls, and
        // for such windows Drain runs only when Ended calls it.
        _pump = new DispatcherTimer(TimeSpan.FromMilliseconds(120), DispatcherPriority.Background, (_, _) => Drain());
        // The key list is materialised with ToList before removal, because the dictionary cannot
        // be changed while it is being enumerated.
        Closed += (_, _) =>
        {
            _pump.Stop();
            Detach();
            foreach (var item in OpenWindows.Where(pair => pair.Value == this).Select(pair => pair.Key).ToList())
                OpenWindows.Remove(item);
        };
    }

    private void ToggleMaximize() =>
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    /// <summary>
    /// Opens the folder holding the current log; when GetDirectoryName yields null, it falls back
    /// to the instance's MidnightDir.
    /// </summary>
    private void OpenFolder() =>
        Files.Open(System.IO.Path.GetDirectoryName(_file) ?? _instance.MidnightDir);

    public static IReadOnlyCollection<LogWindow> Windows => OpenWindows.Values;

    /// <summary>
    /// Checked only when Started must create a new window; existing windows are reattached and
    /// ShowFile opens regardless of this setting.
    /// </summary>
    public static bool Wanted => App.State.Core.Settings.ShowGameLog;

    /// <summary>
    /// Gives the bare instance id for a normal session, and the id, separator and player UUID for
    /// an Extra session, so that extra players get separate windows.
    /// </summary>
    private static string SessionKey(GameSession session) =>
        session.Instance.Id + (session.Extra ? StringTable.KeySeparator() + session.PlayerUuid : "");

    public static void Started(GameSession session)
    {
        var key = SessionKey(session);
        if (!OpenWindows.TryGetValue(key, out var window))
        {
            // An orphan is a window for the same instance with no session that was not opened by
            // ShowFile; it is moved under the new key so the previous game's window is reused
            // instead of a new one being opened.
            var orphan = OpenWindows.FirstOrDefault(pair => pair.Value._session is null && pair.Value._instance.Id == session.Instance.Id
                && !pair.Key.StartsWith(StringTable.FileKeyPrefix(), StringComparison.Ordinal));
            if (orphan.Value is not null)
            {
                OpenWindows.Remove(orphan.Key);
                window = orphan.Value;
                OpenWindows[key] = window;
            }
        }

        if (window is null)
        {
            // With the setting off, no window is created, but a window found above is still
            // attached.
            if (!Wanted)
                return;
            // The new window is registered before Cascade runs, so the count Cascade reads already
            // includes it.
            window = new LogWindow(session.Instance, session.LogPath);
            OpenWindows[key] = window;
            Cascade(window);
            window.Show();
        }
        window.Attach(session);
    }

    /// <summary>
    /// Opens a read-only view of a log file, or brings the existing window for that exact path to
    /// the front; a file window never attaches to a session.
    /// </summary>
    public static void ShowFile(Instance instance, string file)
    {
        var key = StringTable.FileKeyPrefix() + file;
        if (!OpenWindows.TryGetValue(key, out var window))
        {
            window = new LogWindow(instance, file);
            OpenWindows[key] = window;
            Cascade(window);
            window.ShowActivated = true;
            window.Show();
            window.LoadFile(file);
            // The status line shows the file's last write time, formatted with the invariant
            // culture.
            window._meta.Text = StringTable.ModifiedPrefix() + System.IO.File.GetLastWriteTime(file).ToString(StringTable.DateFormat(), CultureInfo.InvariantCulture);
        }
        window.Activate();
    }

    public static void Ended(GameSession session, int code, CrashCause? cause)
    {
        // Does nothing if this session's window has since been attached to a different session.
        if (!OpenWindows.TryGetValue(SessionKey(session), out var window) || window._session != session)
            return;
        // Draining before Detach shows any lines still queued when the game ended.
        window.Drain();
        window.Detach();
        window._meta.Text = (cause is null ? StringTable.GameStopped() : StringTable.GameCrashed()) + Elapsed(session.Elapsed);
        if (cause is not null)
        {
            // A crash cause adds the crash card and activates the window, even though session
            // windows open without focus.
            window.OfferFix(cause, session);
            window.Activate();
        }
    }

    /// <summary>
    /// Whole units, truncated: 45 s gives the plural form for 45 seconds, 90 s gives 1 minute, and
    /// 3 h 5 min gives "3", the hour unit, "5" and the minute unit.
    /// </summary>
    private static string Elapsed(TimeSpan elapsed) => elapsed.TotalMinutes < 1 ? Ui.Ui.Plural((long)elapsed.TotalSeconds, StringTable.SecondOne(), StringTable.SecondOther())
        : elapsed.TotalHours < 1 ? Ui.Ui.Plural((long)elapsed.TotalMinutes, StringTable.MinuteOne(), StringTable.MinuteOther())
        : $"{(int)elapsed.TotalHours}{StringTable.HourUnit()}{elapsed.Minutes}{StringTable.MinuteUnit()}";

    /// <summary>
    /// Offsets each window 48 px plus 24 px per registered window from the main window, clamped at
    /// 0; the first window, already counted, lands 72 px right and down.
    /// </summary>
    private static void Cascade(LogWindow window)
    {
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        var position = MainWindow.Instance.Position;
        window.Position = new PixelPoint(
            Math.Max(0, position.X + 48 + OpenWindows.Count * 24),
            Math.Max(0, position.Y + 48 + OpenWindows.Count * 24));
    }

    /// <summary>
    /// Detach runs first so that an earlier session's OnLine handler is removed before the list is
    /// cleared and filled with the new session's log file.
    /// </summary>
    private void Attach(GameSession session)
    {
        Detach();
        _session = session;
        _file = session.LogPath;
        _lines.Clear();
        _cause.IsVisible = false;
        _cause.Content = null;
        // The player name is appended only when it is non-empty.
        _meta.Text = StringTable.GameRunning() + (session.PlayerName.Length > 0 ? StringTable.PlayerSeparator() + session.PlayerName : "");
        LoadFile(session.LogPath);
        session.Output += OnLine;
        _pump.Start();
    }

    private void Detach()
    {
        if (_session is not null)
        {
            _session.Output -= OnLine;
            _session = null;
        }
    }

    /// <summary>
    /// Only queues the line; the observable list is touched solely in Drain, on the timer's
    /// dispatcher tick.
    /// </summary>
    private void OnLine(string line)
    {
        lock (_incoming)
        {
            _incoming.Enqueue(line);
        }
    }

    /// <summary>
    /// FileShare.ReadWrite and Delete let the file be read while the game still writes it or while
    /// it is being replaced. The whole file is read before the last MaxLines are kept. A read
    /// failure adds one warning-level line instead of throwing.
    /// </summary>
    private void LoadFile(string file)
    {
        try
        {
            using var stream = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
            using var reader = new System.IO.StreamReader(stream);
            var all = new List<string>();
            string? row;
            while ((row = reader.ReadLine()) is not null)
                all.Add(row);
            foreach (var line in all.Skip(Math.Max(0, all.Count - MaxLines)))
            {
                _lines.Add(new LogEntry(line, Classify(line)));
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            _lines.Add(new LogEntry(StringTable.CannotReadLog(), 2));
        }
        ScrollToEnd();
    }

    /// <summary>
    /// Copies and clears the queue under the lock, then builds entries outside it so that OnLine is
    /// not held up by UI work; an empty queue returns without scrolling.
    /// </summary>
    private void Drain()
    {
        List<string> batch;
        lock (_incoming)
        {
            if (_incoming.Count == 0)
                return;
            batch = _incoming.ToList();
            _incoming.Clear();
        }
        foreach (var line in batch)
        {
            _lines.Add(new LogEntry(line, Classify(line)));
        }
        while (_lines.Count > MaxLines)
            _lines.RemoveAt(0);
        if (_follow)
            ScrollToEnd();
    }

    private void ScrollToEnd()
    {
        if (_lines.Count > 0)
            _list.ScrollIntoView(_lines.Count - 1);
    }

    /// <summary>
    /// Order matters: the error tests come first, so a line matching both an error marker and the
    /// warning text is level 3; warning is tested before the info prefixes.
    /// </summary>
    private static int Classify(string line)
    {
        if (line.Contains(StringTable.LogThrown()) || line.Contains(StringTable.LogFatal()) || line.Contains(StringTable.LogException())
            || line.StartsWith(StringTable.ErrorStart(), StringComparison.Ordinal) || line.StartsWith(StringTable.ErrorStartAlt(), StringComparison.Ordinal) || line.Contains(StringTable.ErrorMarker()))
            return 3;
        if (line.Contains(StringTable.LogWarn()))
            return 2;
        if (line.StartsWith(StringTable.InfoStart(), StringComparison.Ordinal) || line.StartsWith(StringTable.InfoStartAlt(), StringComparison.Ordinal))
            return 1;
        return 0;
    }

    /// <summary>
    /// Joins the entry texts with the platform newline; when no clipboard is available, nothing is
    /// copied and the status text stays as it was.
    /// </summary>
    private async Task CopyAsync(IEnumerable<LogEntry> source)
    {
        if (Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(string.Join(Environment.NewLine, source.Select(e => e.Text)));
            _meta.Text = StringTable.RowsCopied();
        }
    }

    private void OfferFix(CrashCause cause, GameSession session)
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Each action button runs its action and then raises the main window; a non-empty icon
        // string is split on spaces into the button's trailing style arguments.
        foreach (var (text, help, icon, action) in CrashHelp.Actions(_instance, cause, session))
            actions.Children.Add(Ui.Ui.Btn(text, help, () =>
            {
                action();
                MainWindow.Instance.BringToFront();
            }, icon.Length > 0 ? icon.Split(' ') : []));

        var body = Ui.Ui.Col(4, Ui.Ui.Text(cause.Title, StringTable.ClsT2()), Ui.Ui.Paragraph(cause.Explanation, StringTable.ClsT1()));
        var evidence = cause.Evidence;
        // Evidence longer than 320 characters is cut to its first 320 and followed by the ellipsis
        // string.
        if (evidence is { Length: > 0 })
        {
            var extract = Ui.Ui.Classes(new TextBlock
            {
                Text = evidence.Length > 320 ? evidence[..320] + StringTable.Ellipsis() : evidence,
                FontFamily = new FontFamily(StringTable.LogMono()),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            }, StringTable.ClsT1());
            body.Children.Add(Ui.Ui.Classes(new Border { Child = extract, Padding = new Thickness(10, 8), Margin = new Thickness(0, 6, 0, 0) }, StringTable.ClsBlock()));
        }
        var icon_border = new Border
        {
            Width = 36, Height = 36,
            Child = Ui.Icons.Themed(StringTable.IAlert(), StringTable.AlertTone(), 18, 2),
            VerticalAlignment = VerticalAlignment.Top
        };
        var tile = Ui.Ui.Classes(icon_border, StringTable.ClsTile());
        var row = Ui.Ui.Cols(StringTable.CauseCols(), tile, Ui.Ui.Col(12, body, actions));
        row.ColumnSpacing = 14;
        _cause.Content = Ui.Ui.Classes(new Border { Child = row, Padding = new Thickness(16) }, StringTable.ClsCard());
        _cause.IsVisible = true;
    }
}
