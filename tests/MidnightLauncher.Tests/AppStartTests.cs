/*
 * Starts the program headless under xUnit. The assembly attribute makes this class's
 * BuildAvaloniaApp the app builder for every Avalonia test, and parallel runs are off because
 * App's paths, state and window are shared by the whole process. One test holds the
 * single-instance name itself and checks that Program.Main then returns 0 while still taking the
 * data folder from --data-dir. The other builds the state and main window, reads the private
 * nav-button map by reflection and clicks each button in turn. After each click it checks the
 * page, its visibility, the back step and that the UI thread raised no exception.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Midnight.Launcher;

[assembly: AvaloniaTestApplication(typeof(MidnightLauncher.Tests.AppStartTests))]
// The app's state (App.Paths, App.State, the main window) is one per process, as in the program: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MidnightLauncher.Tests;

/// <summary>The program's start: the single-instance rule, the state and the main window with every nav page.</summary>
public sealed class AppStartTests
{
    /// <summary>
    /// The assembly attribute above finds this builder; the headless platform with the app's own
    /// font options lets windows be built and rendered without a display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).With(App.FontOptions());

    [Fact]
    public void SecondStartExitsWhileTheFirstHoldsTheName()
    {
        var data = Directory.CreateTempSubdirectory("midnight-start-").FullName;
        // Taking the name here makes the Main call below a second start; the finally releases it
        // so later tests can take it again.
        Assert.True(global::AccountSwitching.SingleInstance.TryAcquire());
        try
        {
            // The second start returns before any window or data folder is made.
            Assert.Equal(0, global::AccountSwitching.Program.Main(["--data-dir", data]));
            // Main still points App.Paths at the passed folder before giving up; full paths are
            // compared so a relative form or a trailing separator doesn't matter.
            Assert.Equal(Path.GetFullPath(data), Path.GetFullPath(App.Paths.Root));
        }
        finally { global::AccountSwitching.SingleInstance.Release(); }
    }

    [AvaloniaFact]
    public void EveryNavButtonOpensItsPageAndBackReturns()
    {
        var errors = new List<Exception>();
        // UI-thread exceptions are marked handled and collected, so a failing click shows up as a
        // failed assertion instead of stopping the dispatcher.
        Dispatcher.UIThread.UnhandledException += (_, e) => { errors.Add(e.Exception); e.Handled = true; };
        App.Paths = new MidnightPaths(Directory.CreateTempSubdirectory("midnight-app-").FullName);
        App.CreateState();
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();

        // The map from page key to button is private and read by reflection; if the field is
        // renamed, GetField returns null and the ! makes this line throw.
        var buttons = (Dictionary<string, Button>)typeof(MainWindow)
            .GetField("_navButtons", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(window)!;
        // The count of nav pages; adding or removing a page means changing this number.
        Assert.Equal(11, buttons.Count);
        // before holds the page shown prior to each click, starting from the window's first page.
        var before = window.CurrentPage;
        foreach (var (key, button) in buttons)
        {
            try { button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); } catch (Exception e) { errors.Add(e); }
            Dispatcher.UIThread.RunJobs();
            // A forced render tick runs work waiting on the render timer before the page is
            // checked.
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Assert.Equal(key, window.CurrentPage);
            Assert.True(window.PageOf(key)!.IsVisible);
            Assert.Empty(errors);
            // A button for the page already shown has no back step to test. For any other page,
            // GoBack must return to the previous page, and the button is clicked again so the next
            // round starts from this page.
            if (key != before)
            {
                window.GoBack();
                Dispatcher.UIThread.RunJobs();
                Assert.Equal(before, window.CurrentPage);
                button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Dispatcher.UIThread.RunJobs();
            }
            before = key;
        }
        Assert.Empty(errors);
    }
}
