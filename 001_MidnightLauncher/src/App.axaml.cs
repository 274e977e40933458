using System;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using MidnightLauncher.Design;
using MidnightLauncher.Shell;
using MidnightLauncher.Ui;
using Midnight.Launcher;

namespace MidnightLauncher;

public partial class App : Application
{
    public static MidnightPaths Paths { get; set; } = new(MidnightPaths.DefaultRoot);

    public static AppState? State { get; private set; }

    /// <summary>Low graphics, honoured from settings.</summary>
    public static bool ReduceMotion => State?.Core.Settings.ReduceMotion ?? false;

    public override void Initialize()
    {
        // Bundled emoji fonts; failing to register them is not fatal.
        try { FontManager.Current.AddFontCollection(new Ui.EmojiFonts()); }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { }
        // XAML resources load first so the theme tokens and installers below act on them.
        AvaloniaXamlLoader.Load(this);
        Tokens.ApplyBase(this);
        Tokens.ApplyAccent(this, Avalonia.Media.Color.Parse(global::Resources.StringTable.n()));
        Ui.TypingLine.Install();
        Ui.TextMenus.Install();
        Ui.ScrollBars.Install();
    }

    /// <summary>Opens the local data store and the core. Called at startup before the window exists.</summary>
    public static void CreateState()
    {
        // A snapshot of the data store as it stood this start; failing to write it is ignored.
        try { RecoverySnapshots.Capture(Paths); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        var core = new LauncherCore(Paths);
        // The build's services address fills in a blank setting.
        if (string.IsNullOrEmpty(core.Settings.ServicesUrl) && DefaultServicesUrl.Length > 0)
        {
            // Saved at once so later starts find the address already filled in.
            core.Settings.ServicesUrl = DefaultServicesUrl;
            core.SaveSettings();
        }
        State = new AppState(core);
        Ui.WebImages.Init(Paths.Cache);
        Dropdowns.Start();
        Appearance.Apply(core.Settings);
    }

    /// <summary>
    /// Empty when the build carries no ZalraViaUrl metadata, so the check below then leaves
    /// the setting alone.
    /// </summary>
    public static string DefaultServicesUrl =>
        typeof(App).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .OfType<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "ZalraViaUrl")?.Value ?? "";

    /// <summary>Applies an accent colour given as text; ignored when it does not parse.</summary>
    public static void ApplyAccent(string hex)
    {
        // Before the application exists there is nothing to apply to, so the call does nothing.
        if (Current is not null && Avalonia.Media.Color.TryParse(hex, out var c))
            Tokens.ApplyAccent(Current, c);
    }

    /// <summary>Font options with the bundled emoji family as fallback.</summary>
    public static FontManagerOptions FontOptions() => new()
    {
        FontFallbacks = [new FontFallback
        {
            // Avalonia's "source#family" form picks one family out of the bundled collection.
            FontFamily = new FontFamily(Ui.EmojiFonts.Source + "#" + EmojiFamily)
        }]
    };

    /// <summary>Text for a key, through the one lookup (<see cref="Tr.Say"/>).</summary>
    public static string T(string key) => Tr.Say(key);

    /// <summary>Puts text on the clipboard of the main window.</summary>
    public static void Copy(string text) => _ = Avalonia.Controls.TopLevel.GetTopLevel(MainWindow.Instance)?.Clipboard?.SetTextAsync(text);

    /// <summary>Per-platform colour emoji family name.</summary>
    public static string EmojiFamily => OperatingSystem.IsWindows() ? "Segoe UI Emoji"
        : OperatingSystem.IsMacOS() ? "Apple Color Emoji" : "Noto Color Emoji";

    /// <summary>Straight linear mix of two colours, fully opaque.</summary>
    public static Color Mix(Color a, Color b, double t) =>
        Color.FromArgb(255, (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life)
        {
            // State must exist before MainWindow is built, since the window and ReduceMotion read
            // it.
            CreateState();
            var window = new MainWindow();
            life.MainWindow = window;
            // Closing the main window ends the process even if other windows are open.
            life.ShutdownMode = ShutdownMode.OnMainWindowClose;

            // A second start brings this window to front.
            global::AccountSwitching.SingleInstance.Activated += () => Avalonia.Threading.Dispatcher.UIThread.Post(window.BringToFront);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
