namespace AccountSwitching;

using System;
using System.IO;
using System.Threading;

using Midnight.Launcher;
using Midnight.Launcher.Net;
using Translation = Resources.StringTable;

using MidnightLauncher;

using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Logging;
using Avalonia.Media;

// The launcher entry point.
internal static class Program
{
    internal static bool Portable { get; private set; }

    /// <summary>
    /// Windows UI and COM-based pieces, such as the WebView2 sign-in browser, expect the main
    /// thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] avaloniaArgs)
    {
        // `--hud` wanders straight to the overlay and never comes back; the launcher below never runs.
        if (Midnight.Bedrock.HudProcess.Wanted(avaloniaArgs))
        {
            Midnight.Bedrock.HudProcess.Overlay = MidnightLauncher.Shell.HudWindow.Show;
            return Midnight.Bedrock.HudProcess.Run(avaloniaArgs);
        }

        // A marker file beside the binary turns on portable mode before anything else reads a path.
        if (File.Exists(Path.Combine(AppContext.BaseDirectory, Names.Portable)))
        {
            // These flags must be set before SingleInstance.TryAcquire, which picks its mutex and
            // event names from Program.Portable.
            Portable = true;
            LauncherUpdater.Portable = true;
            App.Paths = new MidnightPaths(Path.Combine(AppContext.BaseDirectory, Names.PortableData));
        }

        // An explicit data-dir argument is read after the portable marker, so it wins over the
        // portable data folder. A flag given as the last argument, with no value after it, is
        // ignored.
        var dir = Array.IndexOf(avaloniaArgs, Names.DataDir);
        if (dir >= 0 && dir + 1 < avaloniaArgs.Length) App.Paths = new MidnightPaths(avaloniaArgs[dir + 1]);

        // Registered only after the paths are settled, so crash files land in whichever data
        // folder was chosen.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Best-effort fatal-error sink.
            try { Directory.CreateDirectory(App.Paths.LauncherLogs); File.WriteAllText(Path.Combine(App.Paths.LauncherLogs, "crash_" + DateTime.UtcNow.ToString(Translation.FileTime) + Translation.TxtExt), Sanitizer.Clean(e.ExceptionObject.ToString() ?? Translation.NullCrash)); }
            catch { }
        };

        // A replacement waits until the process that spawned it is gone before touching the bundle.
        var previous = PieceUpdate.WaitForPrevious(avaloniaArgs);
        // A previous instance might still be closing: the mutex frees the moment its process exits, the
        // windows a moment after. Brief wait before giving up on the new one.
        var mine = SingleInstance.TryAcquire();
        // The retry only runs when a previous process was waited for: up to 40 tries of 250 ms
        // each, about 10 s, for its mutex to be freed.
        for (var waits = 0; !mine && previous is not null && waits < 40; mine = SingleInstance.TryAcquire(), waits++)
            Thread.Sleep(250);
        if (previous is not null)
            PieceUpdate.WriteRestartLog(App.Paths.LauncherLogs, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] new instance pid={Environment.ProcessId} waited for={previous} acquired=" + (mine ? Translation.Acquired : Translation.NotAcquired) + Environment.NewLine);
        // A second plain start wakes the holder and exits with 0 before any UI or cleanup runs.
        if (!mine)
        {
            SingleInstance.SignalExisting();
            return 0;
        }

        // This runs only in the process that holds the single-instance name.
        if (OperatingSystem.IsLinux()) LauncherInstaller.Install();

        // Drop the previous version's leftovers once only one instance remains, before the game needs them.
        if (!Portable) PieceUpdate.CleanLeftovers();

        // The finally releases the name even if Avalonia throws, so a relaunch is not locked out.
        try { _ = BuildAvaloniaApp().StartWithClassicDesktopLifetime(avaloniaArgs); }
        finally { SingleInstance.Release(); }
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        // `LogToTrace` keeps anything Avalonia complains about on the warn+ level in the console and log file.
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new Win32PlatformOptions { CompositionMode = [Win32CompositionMode.WinUIComposition, Win32CompositionMode.RedirectionSurface], OverlayPopups = true })
            .With(new X11PlatformOptions { OverlayPopups = true })
            .With(new AvaloniaNativePlatformOptions { OverlayPopups = true })
            .With(App.FontOptions())
            .LogToTrace(LogEventLevel.Warning);
    }
}
