using System;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MidnightLauncher.Design;
using MidnightLauncher.Ui;
using Midnight.Launcher.Accounts;
using AccountSwitching;
using Resources;

using UiKit = MidnightLauncher.Ui.Ui;

namespace MidnightLauncher;

/// <summary>Signs in to Microsoft inside the launcher itself, so nobody has to copy a code from a browser.</summary>
public sealed class SignInWindow : Window
{
    private readonly MicrosoftAuth.SignInRequest _request;
    private readonly TaskCompletionSource<string> _result = new();
    private readonly TextBlock _status = UiKit.Text(StringTable.SignInWaiting, PieceClass.Small, PieceClass.Muted);
    // The task resolves to null for both cancel and failure — Failed separates the failure.
    public bool Failed { get; private set; }

    public SignInWindow(MicrosoftAuth.SignInRequest request)
    {
        _request = request;
        Title = StringTable.SignIn;
        Width = 500;
        Height = 680;
        MinWidth = 420;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // One surface with the browser inside it, the same as the real window, instead of a handful of floating cards.
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaChromeHints = Avalonia.Platform.ExtendClientAreaChromeHints.NoChrome;
        // -1 lets the platform choose its default title bar height while the custom chrome row
        // draws the visible bar.
        ExtendClientAreaTitleBarHeightHint = -1;
        Bind(BackgroundProperty, this.GetResourceObservable("Surface.Window"));
        CanResize = true;
        try { Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://Midnight.Launcher/Assets/app-icon.ico"))); }
        catch (Exception) { /* The taskbar falls back to the executable's own icon. */ }

        // The modal's own title bar carries its only window control, so the system frame around it can go.
        var close = UiKit.IconBtn(Icons.Close, StringTable.Close, CloseModal, PieceClass.ISquare, Variant.Ghost);
        // The middle column is empty (null) so the star column pushes the close button to the
        // right edge.
        var chrome = UiKit.Cols("Auto,*,Auto", ActionExtensions.Apply(UiKit.Row(8, Shell.Brand.Mark(16, null), UiKit.Text(StringTable.SignIn, PieceClass.Body)), row =>
        {
            foreach (var shown in row.Children) shown.VerticalAlignment = VerticalAlignment.Center;
            row.VerticalAlignment = VerticalAlignment.Center;
        }), null, close);
        ((Layoutable)chrome).Margin = new Thickness(16, 8, 8, 8);
        chrome.Background = Brushes.Transparent;
        chrome.PointerPressed += OnChrome;

#pragma warning disable CA1416 // each browser host is only created behind its own OS check
        // On platforms with neither host, only a static message is shown, and the task resolves to
        // null only when the window closes.
        Control view = OperatingSystem.IsWindows() ? new WebViewHost(request.Url, Accepts, ShowFailure, Abandon)
                     : OperatingSystem.IsMacOS() ? new PollingNativeHost(request.Url, Accepts, ShowFailure, Abandon)
                     : UiKit.State(Glyph.Globe, StringTable.SignInPromptTitle, StringTable.BrowserGone, null, false);
#pragma warning restore CA1416

        var card = new Border { Child = view, CornerRadius = Design.Tokens.Radius(14), ClipToBounds = true, Margin = new Thickness(12, 0, 12, 8), BorderThickness = new Thickness(1) };
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("Surface.Card2"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("Stroke.Card"));

        var status = UiKit.Row(8, UiKit.Spinner(12), _status);
        foreach (var shown in status.Children) shown.VerticalAlignment = VerticalAlignment.Center;
        status.Margin = new Thickness(16, 2, 16, 12);

        var grid = new Grid { RowDefinitions = Avalonia.Controls.RowDefinitions.Parse("Auto,*,Auto") };
        Grid.SetRow(card, 1);
        Grid.SetRow(status, 2);
        grid.Children.Add(chrome);
        grid.Children.Add(card);
        grid.Children.Add(status);
        var frame = new Border { Child = grid, BorderThickness = new Thickness(1) };
        frame.Bind(Border.BorderBrushProperty, frame.GetResourceObservable("Stroke.Card"));
        Content = frame;

        // Any close resolves the task with null. TrySetResult keeps a code or failure that was set
        // earlier.
        Closed += (_, _) => _result.TrySetResult(null);
        KeyDown += (_, e) => { if (e.Key == Key.Escape) CloseModal(); };
    }

    public Task<string> Result => _result.Task;

    /// <summary>True for navigation to cancel, false to let it load.</summary>
    private bool Accepts(string url)
    {
        try
        {
            // A null code means the URL is not the sign-in redirect, so that page is allowed to
            // load.
            var code = MicrosoftAuth.CodeFrom(_request, url);
            if (code is null) return false;
            _result.TrySetResult(code);
        }
        catch (OperationCanceledException) { _result.TrySetResult(null); }
        // Close is posted so it runs on the UI thread after the browser's navigation callback has
        // returned.
        Dispatcher.UIThread.Post(Close);
        return true;
    }

    private void ShowFailure()
    {
        // Stop the spinner standing for a sign-in that will never arrive and say how it failed.
        if (_status.Parent is StackPanel chrome && chrome.Children.Count > 0) chrome.Children[0].IsVisible = false;
        _status.Text = StringTable.EmbeddedBrowserFailed;
    }

    private void Abandon()
    {
        // Failed is set before the result completes, so an awaiting caller already sees it.
        Failed = true;
        _result.TrySetResult(null);
        Dispatcher.UIThread.Post(Close);
    }

    private void CloseModal() => Close();

    private void OnChrome(object _, PointerPressedEventArgs e)
    {
        // Presses on buttons are skipped so the close button still gets its click instead of
        // starting a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && e.Source is not Button) BeginMoveDrag(e);
    }
}
