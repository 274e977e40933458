using Avalonia.Controls;
using Avalonia.Platform;
using Microsoft.Web.WebView2.Core;
using Resources;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace AccountSwitching;

/// <summary>
/// Avalonia control that hosts a WebView2 controller in a native child window of the
/// main HWND. Failures while the WebView2 starts up are caught and reported through the
/// closed callback given to the constructor.
/// </summary>
internal sealed class WebViewHost : NativeControlHost
{
    // ── Static WndProc infrastructure ────────────────────────────────────────

    /// <summary>
    /// Kept alive for the process lifetime; prevents GC from collecting the delegate
    /// while Win32 still holds a pointer to it.
    /// </summary>
    private static readonly WindowProc wndProcDelegate = DefWindowProcW;

    /// <summary>
    /// The class is registered once, on first use, and only for Transparent hosts. A second
    /// RegisterClassW with the same name would fail, and the Lazy keeps that from happening.
    /// </summary>
    private static readonly System.Lazy<string> wndClass = new(() =>
    {
        // The background brush paints the window before the WebView draws. Its colour matches
        // DefaultBackgroundColor set later, so no other colour shows while the page loads.
        WindowClass wc = new()
        {
            WndProc     = Marshal.GetFunctionPointerForDelegate(wndProcDelegate),
            Instance    = GetModuleHandle(null),
            Background  = CreateSolidBrush(0x00_1E_19_15),   // COLORREF = 0x00BBGGRR; 0x1E1915 = RGB(0x15,0x19,0x1E)
            ClassName   = StringTable.aao(),
        };

        // RegisterClassW returns an atom, and zero means failure. The exception is cached by the
        // Lazy, so later reads of Value throw it again.
        if (RegisterClassW(ref wc) == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error());

        return wc.ClassName;
    });

    // ── Init-only properties ─────────────────────────────────────────────────

    /// <summary>
    /// When true the host window uses its own class with a dark background, and the
    /// WebView stays hidden until its first navigation completes.
    /// </summary>
    internal bool Transparent { get; init; }

    /// <summary>Runs when the native control is destroyed.</summary>
    internal Action? Closed { get; init; }

    /// <summary>Runs JavaScript in the WebView once it's ready; null until then.</summary>
    internal Task<string?>? RunScriptAsync(string j)
    {
        return webView?.CoreWebView2.ExecuteScriptAsync(j);
    }

    /// <summary>Host name whose requests are answered from <see cref="Files"/>.</summary>
    internal string? Host { get; init; }

    internal Func<string, (byte[] Data, string MimeType)?>? Files { get; init; }

    /// <summary>Captures the page as PNG, or null if the WebView isn't there.</summary>
    internal async Task<byte[]?> CapturePreviewAsync()
    {
        if (webView == null) return null;
        using MemoryStream stream = new();
        await webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        return stream.ToArray();
    }

    // ── Private state ─────────────────────────────────────────────────────────

    private const uint WS_CHILD        = 0x40000000;
    private const uint WS_VISIBLE      = 0x10000000;
    private const uint WS_CLIPCHILDREN = 0x02000000;

    private readonly string url;
    private readonly Func<string, bool> onnewurl;
    private readonly Action onshown;
    private readonly Action onclosed;

    private CoreWebView2Controller? webView;
    private IntPtr hwnd = IntPtr.Zero;

    // ── Constructor ──────────────────────────────────────────────────────────

    public WebViewHost(string startUrl, Func<string, bool> onNewUrl, Action onShown, Action onClosed)
    {
        url       = startUrl;
        onnewurl       = onNewUrl;
        onshown      = onShown;
        onclosed       = onClosed;
    }

    // ── NativeControlHost lifecycle ───────────────────────────────────────────

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
#pragma warning disable CA1416
        if (!OperatingSystem.IsWindows())
            return base.CreateNativeControlCore(parent);

        // Initial size 1x1 until Avalonia lays out the control.
        hwnd = CreateWindowExW(
            0,
            Transparent ? wndClass.Value : StringTable.fB(),
            StringTable.O(),
            WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN,
            0, 0, 1, 1,
            parent.Handle,
            IntPtr.Zero,
            IntPtr.Zero,
            IntPtr.Zero);

        // This call is not awaited, so the native handle is returned at once. The WebView2 is
        // attached later, and InitWebView2 compares its hwnd with the field to notice when the
        // window has been destroyed in the meantime.
        _ = InitWebView2(hwnd);

        return new PlatformHandle(hwnd, StringTable.fb());
#pragma warning restore CA1416
    }

    private async Task InitWebView2(IntPtr hwnd)
    {
        try
        {
            string userDataFolder = Program.Portable
                ? Path.Combine(MidnightLauncher.App.Paths.Root, StringTable.aaQ())
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.EL(), StringTable.aaQ());

            // This has to be set before CreateAsync below, because the environment reads it when
            // it is created.
            Environment.SetEnvironmentVariable(StringTable.aaq(), StringTable.aaR());

            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: userDataFolder,
                options: null);

            // The HWND may have been destroyed while the environment was created.
            if (hwnd == IntPtr.Zero || this.hwnd != hwnd)
                return;

            // The HWND is checked again after the second await, since the control can be destroyed
            // while the controller is being created. A controller made for a window that is gone
            // is closed here, because nothing else holds it.
            CoreWebView2Controller controller = await env.CreateCoreWebView2ControllerAsync(hwnd);

            // Destroyed meanwhile: webView is not assigned, so close the controller here.
            if (this.hwnd != hwnd)
            {
                controller.Close();
                return;
            }

            webView = controller;

            if (Transparent)
                webView.IsVisible = false;

            if (Transparent)
                webView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(0xFF, 0x15, 0x19, 0x1E);

            CoreWebView2 coreWebView2 = webView.CoreWebView2;

            if (Host != null && Files != null)
            {
                string pattern = StringTable.Lu() + Host + StringTable.aar();
                coreWebView2.AddWebResourceRequestedFilter(pattern, CoreWebView2WebResourceContext.All);

                coreWebView2.WebResourceRequested += (_, args) =>
                {
                    string path = Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out Uri? uri)
                        ? uri.AbsolutePath.TrimStart('/')
                        : StringTable.O();

                    // Paths are taken without the leading slash, so a request for the host root
                    // looks up Files with the path left after trimming. A null result from Files
                    // gives a 404 with an empty stream.
                    if (Files!(path) is var resource && resource != null)
                        args.Response = env.CreateWebResourceResponse(
                            new MemoryStream(resource.Value.Data), 200, StringTable.Fp(), StringTable.aap() + resource.Value.MimeType);
                    else
                        args.Response = env.CreateWebResourceResponse(Stream.Null, 404, StringTable.aaP(), StringTable.O());
                };
            }

            coreWebView2.Settings.AreDevToolsEnabled            = false;
            coreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            coreWebView2.Settings.IsStatusBarEnabled            = false;

            coreWebView2.NavigationStarting += (_, args) =>
            {
                // When onNewUrl returns true, this navigation is cancelled in the WebView. The
                // caller is expected to handle that URL itself.
                if (onnewurl(args.Uri))
                    args.Cancel = true;
            };

            // This handler runs for every navigation, so the page is shown again after each load
            // completes. The guard stops a WebView2 that was replaced or closed from raising
            // onShown for the current one.
            coreWebView2.NavigationCompleted += (_, _) =>
            {
                // Ignore a WebView2 that was closed or replaced in the meantime.
                if (this.webView != controller || this.hwnd != hwnd)
                    return;

                // Show regardless of success or failure.
                controller.IsVisible = true;
                onshown();
            };

            // Pop-ups open in the external browser instead.
            coreWebView2.NewWindowRequested += (_, args) =>
            {
                // Setting Handled stops WebView2 from opening its own pop-up window.
                args.Handled = true;

                Midnight.Launcher.Accounts.MicrosoftAuth.OpenInBrowser(args.Uri);
            };

            SyncBounds();
            coreWebView2.Navigate(url);
        }
        catch (Exception)
        {
            // The closed callback fires only when the window that failed is still the current one.
            // A failure after destruction is dropped, because DestroyNativeControlCore has already
            // run Closed.
            if (hwnd == this.hwnd)
                onclosed();
        }
    }

    protected override Avalonia.Size ArrangeOverride(Avalonia.Size finalSize)
    {
        Avalonia.Size result = base.ArrangeOverride(finalSize);
        // Each layout pass resizes the WebView to fit. Before the WebView exists, SyncBounds
        // returns early, and InitWebView2 calls it once the WebView is ready.
        SyncBounds(result);
        return result;
    }

    private void SyncBounds() => SyncBounds(Bounds.Size);

    private void SyncBounds(Avalonia.Size size)
    {
        if (webView == null)
            return;

        double renderScaling = (VisualRoot as Avalonia.Controls.TopLevel)?.RenderScaling ?? 1.0;

        // Update the CoreWebView2 composition surface bounds so WebView2 renders at the
        // correct physical pixel size for the current DPI.
        webView.Bounds = new System.Drawing.Rectangle(
            0, 0,
            (int)(size.Width  * renderScaling),
            (int)(size.Height * renderScaling));

        // The child HWND is resized to the same pixel size, so the WebView surface and its window
        // stay the same size.
        if (hwnd != IntPtr.Zero)
            _ = MoveWindow(hwnd, 0, 0,
                (int)(size.Width  * renderScaling),
                (int)(size.Height * renderScaling),
                true);
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        // The controller is closed and cleared before hwnd is reset. A pending InitWebView2 then
        // sees the mismatch and doesn't use the old window.
        webView?.Close();
        webView = null;

        Closed?.Invoke();

#pragma warning disable CA1416
        if (OperatingSystem.IsWindows() && hwnd != IntPtr.Zero)
        {
            // hwnd is set to zero after destruction, so later checks in InitWebView2 treat this
            // window as gone.
            _ = DestroyWindow(hwnd);
            hwnd = IntPtr.Zero;
        }
        else
        {
            base.DestroyNativeControlCore(control);
        }
#pragma warning restore CA1416
    }

    // ── Win32 interop ─────────────────────────────────────────────────────────

    [DllImport("user32.dll", EntryPoint = "RegisterClassW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassW(ref WindowClass windowClass);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW", CharSet = CharSet.Unicode)]
    private static extern IntPtr DefWindowProcW(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? moduleName);

    [DllImport("gdi32.dll", EntryPoint = "CreateSolidBrush")]
    private static extern IntPtr CreateSolidBrush(uint color);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowExW(
        uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height,
        IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll", EntryPoint = "DestroyWindow")]
    private static extern bool DestroyWindow(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "MoveWindow")]
    private static extern bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint);

    private delegate IntPtr WindowProc(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClass
    {
        public uint     Style;
        public IntPtr   WndProc;
        public int      ClsExtra;
        public int      WndExtra;
        public IntPtr   Instance;
        public IntPtr   Icon;
        public IntPtr   Cursor;
        public IntPtr   Background;
        public string?  MenuName;
        public string   ClassName;
    }
}
