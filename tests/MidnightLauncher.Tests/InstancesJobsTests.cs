/*
 * Drives the launcher's main window headlessly through the instance jobs: creating through the
 * dialog, choosing card backgrounds from screenshots, selecting a card by click, importing another
 * launcher's copy, playing, reading logs and fixing a crash. Every window test calls Open first.
 * Open points App.Paths at this test's own temporary folder and rebuilds App.State, so Core reads
 * the state made for that test. Until pumps the UI dispatcher and lays out the windows between
 * polls, because headless Avalonia runs queued jobs only when asked. The play and create tests
 * await OutsideJobsTests.StandIn before any request leaves the process.
 */
using System.Collections;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Midnight.Launcher;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Minecraft;
using MidnightLauncher.Pages;
using MidnightLauncher.Ui;
using Y = ya.aeh;

namespace MidnightLauncher.Tests;

/// <summary>The instance jobs as the window runs them: create, background, import, play, the log window and crash help.</summary>
public sealed class InstancesJobsTests
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own folder here.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("midnight-instances-").FullName;
    /// <summary>
    /// Read through App.State on every access, so it always follows the state that the latest Open
    /// call built.
    /// </summary>
    private static LauncherCore Core => App.State!.Core;

    /// <summary>The app's state and main window on a fresh data folder, with nothing installed behind the test's back.</summary>
    private MainWindow Open()
    {
        App.Paths = new MidnightPaths(root);
        App.CreateState();
        Play.AutoInstall = false;
        var window = new MainWindow();
        window.Show();
        // Drains the dispatcher queue, so the window's startup work has run before the test looks
        // at it.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Polls done, and between checks runs queued UI jobs and lays out every open log window and
    /// the main window, so the controls a condition searches for exist and have bounds. The loop
    /// fails after 600 rounds, at least 30 seconds of delay.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; !done(); i++)
        {
            Assert.True(i < 600, "timed out");
            Dispatcher.UIThread.RunJobs();
            foreach (var window in LogWindow.Windows.Append<Window>(MainWindow.Instance!)) window.UpdateLayout();
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Raises Button.ClickEvent directly on the control, bypassing pointer input and hit testing.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>A player signed in through the sign-in stand-in, selected for play.</summary>
    private static async Task SignInAsync(string name)
    {
        // Redeeming goes out through the core's HTTP redirect, so the shared outside app must be
        // running first; the Lazy starts it once for the whole run.
        await OutsideJobsTests.StandIn.Value;
        var request = Core.Microsoft.CreateRequest(Core.Microsoft.EmbeddedRedirect);
        var account = await Core.Microsoft.RedeemAsync(request, name, new Progress<string>(), CancellationToken.None);
        Core.Accounts.Put(account);
        Core.Settings.SelectedAccount = account.Uuid;
    }

    [AvaloniaFact]
    public async Task CreateDialogMakesAnInstanceWithTheRecommendedFabricBuild()
    {
        var window = Open();
        await OutsideJobsTests.StandIn.Value;
        // Started but not awaited yet: it can finish only after the two dialog clicks below.
        var created = InstancesPage.CreateAsync();
        // The dialog's form, and the last button of its current panel: "next", then "create".
        Control? Form() => window.GetVisualDescendants().OfType<StackPanel>().FirstOrDefault(p => p.Tag is 560d);
        // A panel counts as loaded once any of its ComboBoxes has a selection. The test waits
        // again after the first click so the second panel's lists have filled in too.
        bool Loaded() => Form()?.GetVisualDescendants().OfType<ComboBox>().Any(c => c.SelectedIndex >= 0) == true;
        await Until(Loaded);
        Click(Form()!.GetVisualDescendants().OfType<Button>().Last());
        await Until(Loaded);
        Click(Form()!.GetVisualDescendants().OfType<Button>().Last());
        await created;
        window.UpdateLayout();

        // The new instance is read back as the selected one, which is how the test finds it
        // without knowing its id.
        var instance = Core.Instances.Get(Core.Settings.SelectedInstance!)!;
        Assert.Equal(("1.21.1", "0.16.10", true), (instance.GameVersion, instance.Loader, instance.HasFabric));
    }

    [AvaloniaFact]
    public void ScreenshotsOfferedAsCardBackgroundsAreItsPicturesOnly()
    {
        Open();
        var instance = Core.Instances.Create("Shots", "1.21.1", null, false, Instance.DefaultIcon);
        Directory.CreateDirectory(instance.Screenshots);
        File.WriteAllText(Path.Combine(instance.Screenshots, "notes.txt"), "not a picture");
        // The file name is "a" plus the first accepted extension in upper case, so the picture
        // filter has to ignore case, while the text file next to it must be left out.
        File.WriteAllBytes(Path.Combine(instance.Screenshots, "a" + InstanceBackgrounds.Extensions[0].ToUpperInvariant()), [1]);

        // Assert.Single proves that only the picture is offered.
        var shot = Assert.Single(InstanceBackgrounds.Screenshots(instance.Id));
        // Stores a screenshot choice by file name and reads it back for the same instance id.
        InstanceBackgrounds.Set(instance.Id, new InstanceBackgroundChoice { Kind = InstanceBackgroundChoice.KindScreenshot, File = shot.Name });
        Assert.Equal(shot.Name, InstanceBackgrounds.Get(instance.Id).File);
    }

    [AvaloniaFact]
    public async Task OneClickOnAnInstanceCardSelectsItAndKeepsTheList()
    {
        var window = Open();
        Core.Instances.Create("First", "1.21.1", null, false, Instance.DefaultIcon);
        var second = Core.Instances.Create("Second", "1.21.1", null, false, Instance.DefaultIcon);
        window.Navigate(K.Instances);
        PictureCard? card = null;
        // Waits for the card showing "Second" that has a nonzero width, so the point below lands
        // on a laid-out card.
        await Until(() => (card = window.GetVisualDescendants().OfType<PictureCard>().FirstOrDefault(c => c.Bounds.Width > 0
            && c.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Second"))) != null);

        // The point (12, 12) lies inside the card near its top-left corner and is translated into
        // window coordinates for the headless mouse.
        var at = card!.TranslatePoint(new Point(12, 12), window)!.Value;
        // A single press and release, not a double click.
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        Assert.Equal(second.Id, Core.Settings.SelectedInstance);
        // The card is still visible and still attached to the window, which shows the click kept
        // the list in place.
        Assert.True(card.IsEffectivelyVisible && card.GetVisualRoot() == window);
    }

    [Fact]
    public async Task OtherLauncherCopyImportsWithItsLoaderAndTakesTheSharedOptions()
    {
        var home = Path.Combine(root, "home");
        // The folder path is built from Y's parts under a home folder inside root.
        var pack = Directory.CreateDirectory(Path.Combine(home, Y.jw(), Y.bG(), Y.jX(), "pack")).FullName;
        // The launcher names its loader in its own case, which is read in lower case.
        File.WriteAllText(Path.Combine(pack, Y.jY()), new JsonObject
        {
            [Y.i()] = "Pack", [Y.jy()] = "1.21.1", [Y.jZ()] = new JsonObject { [Y.i()] = ModLoaders.All[0].ToUpperInvariant() + "-0.16.10" },
        }.ToJsonString());
        // Puts one mod jar into the pack, so the import has content to carry over.
        CoreJobsTests.MakeModJar(Path.Combine(pack, "mods", "a.jar"), "a", "1");

        // Places gets home for its first two paths, a separate mc folder and root; exactly one
        // launcher with exactly one instance must be found.
        var found = Assert.Single(OtherLaunchers.Importable(new OtherLaunchers.Places(home, home, Path.Combine(home, "mc"), root)));
        var source = Assert.Single(found.Instances).ToImport();
        Assert.Equal(ModLoaders.All[0], source.Kind);
        // Imports with a bare InstanceManager on the same root and loader version 0.16.10.
        var instance = await new InstanceTransfer(new InstanceManager(new MidnightPaths(root)))
            .ImportAsync(source, "0.16.10", false, null!, CancellationToken.None);
        Assert.True(instance.HasFabric);
        Assert.True(File.Exists(Path.Combine(instance.Mods, "a.jar")));

        var shared = Path.Combine(home, "options.txt");
        // A shared options.txt in the home folder, with a version line and a fov line.
        File.WriteAllLines(shared, ["version:3955", "fov:0.5"]);
        // Apply must report true, and afterwards the instance's own options.txt must hold the fov
        // line.
        Assert.True(MinecraftOptions.Apply(instance, shared));
        Assert.Contains("fov:0.5", File.ReadAllLines(Path.Combine(instance.GameDir, "options.txt")));
    }

    [JavaAvaloniaFact]
    public async Task PlayShowsLaunchingWhileTheGameStartsAndItsLiveOutput()
    {
        Open();
        await SignInAsync("Nova");
        var instance = Core.Instances.Create("Plain", "1.21.1", null, false, Instance.DefaultIcon);
        // Passed to the game's JVM as a system property; saved together with KeepOpen so that Play
        // reads both settings.
        instance.JvmArguments = "-Dstandin.seconds=3";
        instance.AfterLaunch = AfterLaunch.KeepOpen;
        Core.Instances.Save(instance);

        // The second argument is a server address, which the live output below must show being
        // used.
        await Play.RunAsync(instance, "mc.example.net:25566");
        // Progress reports still queued when the game starts do not move it on from Launching.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(Play.Phase.Launching, Play.PhaseOf(instance));
        // Waits until the game process has ended.
        await Until(() => !Core.IsRunning(instance));
        // The log window is found by a title that starts with the instance name.
        var log = LogWindow.Windows.Single(w => w.Title!.StartsWith(instance.Name));
        // Rows are read from the ListBox's ItemsSource, so they are checked as data rather than as
        // rendered items.
        var rows = (IEnumerable)log.GetVisualDescendants().OfType<ListBox>().Single().ItemsSource!;
        Assert.Contains(rows.Cast<object>(), row => row.ToString()!.Contains("Connecting to mc.example.net:25566"));
        // After the game exits, the phase returns to Ready.
        Assert.Equal(Play.Phase.Ready, Play.PhaseOf(instance));
    }

    [JavaAvaloniaFact]
    public async Task PlayWithABrokenLoaderFileSaysSoAndStopsBeingBusy()
    {
        Open();
        await SignInAsync("Nova");
        var instance = Core.Instances.Create("Broken", "1.21.1", "0.16.10", false, Instance.DefaultIcon);
        // Writes invalid JSON where VersionStore keeps the Fabric 1.21.1 / 0.16.10 version file,
        // so the launch fails while it reads the loader.
        var loaderFile = new VersionStore(App.Paths).VersionJsonPath(VersionStore.FabricId("1.21.1", "0.16.10"));
        Directory.CreateDirectory(Path.GetDirectoryName(loaderFile)!);
        File.WriteAllText(loaderFile, "{ not json");

        await Play.RunAsync(instance, null);
        // RunAsync returns instead of throwing. The instance must not stay busy, and a dialog must
        // be up to explain the failure.
        Assert.False(Play.StateOf(instance).Busy);
        Assert.True(Overlay.Current.HasDialog);
    }

    [AvaloniaFact]
    public async Task LogWindowShowsAFileAndCopiesItsRows()
    {
        Open();
        var instance = Core.Instances.Create("Logs", "1.21.1", null, false, Instance.DefaultIcon);
        var file = Path.Combine(root, "latest.log");
        File.WriteAllLines(file, ["[10:00:00] [main/INFO]: Setting user: Nova", "[10:00:01] [main/WARN]: Slow"]);

        LogWindow.ShowFile(instance, file);
        var log = LogWindow.Windows.Single(w => w.Title!.StartsWith(instance.Name));
        log.UpdateLayout();
        // Takes the first plain button, skipping toggle buttons, as the copy action.
        Click(log.GetVisualDescendants().OfType<Button>().First(b => b is not ToggleButton));
        Dispatcher.UIThread.RunJobs();
        // The rows are copied joined by the platform newline, so the clipboard text must match the
        // file's lines exactly.
        Assert.Equal(string.Join(Environment.NewLine, File.ReadAllLines(file)), await log.Clipboard!.TryGetTextAsync());
    }

    [JavaAvaloniaFact]
    public async Task CrashDialogsFixButtonInstallsTheMissingMod()
    {
        var window = Open();
        await SignInAsync("Ann");
        var instance = Core.Instances.Create("Crashy", "1.21.1", "0.16.10", false, Instance.DefaultIcon);
        instance.AfterLaunch = AfterLaunch.KeepOpen;
        Core.Instances.Save(instance);
        // The game prints the flag's lines as it fails, the way the loader names what a mod misses.
        File.WriteAllText(Path.Combine(instance.GameDir, "crash.flag"), "Mod 'Maps' (maps) 1.0.0 requires any version of mod 'Lumen' (lumen), which is missing!");

        // Played with no server address.
        await Play.RunAsync(instance);
        // The crash dialog's buttons: the log, then the actions last to first, so the fix comes last.
        Control? pane = null;
        // Waits for the StackPanel tagged 580d to appear in the window.
        await Until(() => (pane = window.GetVisualDescendants().OfType<StackPanel>().FirstOrDefault(p => p.Tag is 580d)) is not null);
        // Climbs from the panel to its ScrollViewer and then to the enclosing Grid, so the search
        // also covers the buttons outside the scrolled content.
        Click(pane!.FindAncestorOfType<ScrollViewer>()!.FindAncestorOfType<Grid>()!.GetVisualDescendants().OfType<Button>().Last());
        // Done once a file whose name starts with lumen shows up in the mods folder.
        await Until(() => Directory.Exists(instance.Mods) && Directory.EnumerateFiles(instance.Mods, "lumen*").Any());
    }
}

/// <summary>A window test (run as <see cref="AvaloniaFactAttribute"/> runs it) that needs the machine's java and javac; skipped without them.</summary>
[Xunit.Sdk.XunitTestCaseDiscoverer("Avalonia.Headless.XUnit.AvaloniaUIFactDiscoverer", "Avalonia.Headless.XUnit")]
public sealed class JavaAvaloniaFactAttribute : FactAttribute
{
    /// <summary>
    /// Borrows the skip reason from a new JavaFactAttribute, whose constructor checks PATH for java
    /// and javac.
    /// </summary>
    public JavaAvaloniaFactAttribute() => Skip = new JavaFactAttribute().Skip;
}
