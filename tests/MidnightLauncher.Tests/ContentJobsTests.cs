/*
 * Covers the Java content features end to end: Modrinth browsing and search facets, an instance's
 * content tab with its switches and drag-and-drop, Boost's managed mods, the cheat scan before
 * play, crash fixes, dependency checks, and reviewed updates with a one-step rollback. Tests that
 * search or download first wait on OutsideJobsTests.StandIn, and the cheat test signs players in
 * through ServicesJobsTests.StandIn. Each test owns a temp root and Fabric() makes a Fabric 1.21.1
 * instance in it. UI tests build App state and a MainWindow over the same root and poll with
 * Until, which runs UI jobs and a render tick every round.
 */
extern alias services;
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Midnight.Launcher;
using Midnight.Launcher.Content;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Launch;
using Midnight.Launcher.Minecraft;
using MidnightLauncher.Pages;
using MidnightLauncher.Ui;

namespace MidnightLauncher.Tests;

/// <summary>The content jobs: browse and install, an instance's content, Boost, the cheat scan, crash fixes.</summary>
public sealed class ContentJobsTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("midnight-content-").FullName;
    private static readonly CancellationToken None = CancellationToken.None;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Built on a fresh InstanceManager over the root rather than App.State, so tests without a
    /// window can make an instance.
    /// </summary>
    private Instance Fabric() => new InstanceManager(new MidnightPaths(root)).Create("Fab", "1.21.1", "0.16.10", false, Instance.DefaultIcon);

    /// <summary>
    /// Returns the project id of the top hit of a mod search sorted by downloads; it throws if
    /// nothing matches.
    /// </summary>
    private static async Task<string> IdOf(string query) =>
        (await Modrinth.SearchAsync(query, ContentType.Mod, [], null, "downloads", 0, 10, null, None)).Hits[0].ProjectId;

    /// <summary>The window's state and main window on this test's data folder.</summary>
    private MainWindow Window()
    {
        App.Paths = new MidnightPaths(root);
        App.CreateState();
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>
    /// Waits up to about ten seconds (200 rounds of 50 ms), running UI jobs and a render tick after
    /// each delay.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; !done(); i++)
        {
            Assert.True(i < 200, "timed out");
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        }
    }

    [AvaloniaFact]
    public async Task BrowseShowsVersionsFiltersByCategoryAndAShaderBringsItsMod()
    {
        await OutsideJobsTests.StandIn.Value;
        var window = Window();
        var instance = App.State.Core.Instances.Create("Fab", "1.21.1", "0.16.10", false, Instance.DefaultIcon);
        window.Navigate(K.Browse);
        // The details task is discarded; the test polls instead for the combo box that lists the
        // versions.
        _ = ((BrowsePage)window.PageOf(K.Browse)!).DetailsForTest("quickmap");
        await Until(() => window.GetVisualDescendants().OfType<ComboBox>().Any(c => c.ItemsSource is List<ModrinthVersion>));
        // Six versions are listed for quickmap.
        Assert.Equal(6, window.GetVisualDescendants().OfType<ComboBox>().Select(c => c.ItemsSource).OfType<List<ModrinthVersion>>().Single().Count);

        // Each category is a facet group of its own: a hit has to carry every one asked for.
        var quickMap = (await Modrinth.SearchAsync("quick map", ContentType.Mod, "1.21.1", instance.LoaderKind, "downloads", 0, 10, null, None)).Hits.Single();
        // With only the first category two mods match; with all of them only quick map does.
        Assert.Equal(2, (await Modrinth.SearchAsync("", ContentType.Mod, [], null, "downloads", 0, 50, quickMap.Categories.Take(1), None)).Total);
        Assert.Single((await Modrinth.SearchAsync("", ContentType.Mod, [], null, "downloads", 0, 50, quickMap.Categories, None)).Hits);

        // The one shader for 1.21.1 installs Sodium along with it; the names come back in that
        // order.
        var dusk = (await Modrinth.SearchAsync("", ContentType.Shader, "1.21.1", null, "downloads", 0, 10, null, None)).Hits.Single();
        Assert.Equal(["Sodium", "Dusk"], await new ContentManager(instance).InstallAsync(dusk.ProjectId, ContentType.Shader, null, null, None));
        // For the second loader in ModLoaders.All, Iris is the one shader mod.
        Assert.Equal("Iris", ContentManager.ShaderModsFor(ModLoaders.All[1]).Single().Name);
    }

    [AvaloniaFact]
    public async Task ContentTabSwitchOnlySwitchesAndDroppedFilesAreAdded()
    {
        var window = Window();
        // Named apart from the other tests' instance: the view keeps listening to content changes after the test.
        var instance = App.State.Core.Instances.Create("Shown", "1.21.1", "0.16.10", false, Instance.DefaultIcon);
        var lamp = Path.Combine(instance.Mods, "lamp.jar");
        // A real mod jar, so the tab lists it with a switch.
        CoreJobsTests.MakeModJar(lamp, "lamp", "1.0");
        window.Navigate(K.Instances, instance);
        // The mod's switch sits in its row (a card button); other switches on the page are not the mod's.
        Switch? toggle = null;
        await Until(() => (toggle = window.GetVisualDescendants().OfType<Switch>().FirstOrDefault(s => s.IsEffectivelyVisible && s.Bounds.Width > 0
            && s.FindAncestorOfType<Button>()?.Classes.Contains("en.card") == true)) != null);

        // A click on the mod's switch turns it off; the click bubbling to the row opens no details sheet.
        var at = toggle!.TranslatePoint(new Point(toggle.Bounds.Width / 2, toggle.Bounds.Height / 2), window)!.Value;
        // A pointer press and release at the switch's centre, so the click bubbles the way a
        // user's would.
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        // Switching the mod off renames its jar with a .disabled ending.
        await Until(() => File.Exists(lamp + ".disabled"));
        Assert.False(Overlay.Current.HasDialog);

        // A dropped pack lands in the instance's resource packs.
        var pack = Path.Combine(root, "pack.zip");
        using (var zip = ZipFile.Open(pack, ZipArchiveMode.Create)) zip.CreateEntry("pack.mcmeta");
        // The drop carries the pack as a storage file.
        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateFile((await window.StorageProvider.TryGetFileFromPathAsync(new Uri(pack)))!));
        var zone = window.GetVisualDescendants().OfType<DropZone>().Single();
        at = zone.TranslatePoint(new Point(20, 20), window)!.Value;
        // DragEnter comes before Drop, at a point inside the zone.
        window.DragDrop(at, RawDragEventType.DragEnter, data, DragDropEffects.Copy);
        window.DragDrop(at, RawDragEventType.Drop, data, DragDropEffects.Copy);
        await Until(() => File.Exists(Path.Combine(instance.ResourcePacks, "pack.zip")));
    }

    [JavaFact]
    public async Task BoostInstallsItsModsOnceAndTakesThemOff()
    {
        await OutsideJobsTests.StandIn.Value;
        var instance = Fabric();
        instance.Boost = true;
        // Boost installs five mods on its first run.
        Assert.Equal(5, (await Boost.EnsureAsync(instance, false, false, null!, None)).Installed.Count);
        // The parts named by slug are found again by their projects' ids, so none counts as removed by the player.
        await Boost.EnsureAsync(instance, false, false, null!, None);
        Assert.Empty(Boost.Read(instance).Removed);
        // TurnOff removes all five and leaves no mods.
        Assert.Equal(5, Boost.TurnOff(instance).Count);
        Assert.Empty(new ContentManager(instance).List(ContentType.Mod));
    }

    [Fact]
    public async Task CheatListedJarIsRemovedReportedAndThePlayerTold()
    {
        var url = await ServicesJobsTests.StandIn.Value;
        var instance = Fabric();
        // examplecheat is found by its mod id; tools.jar is found through the package path added
        // among its classes.
        CoreJobsTests.MakeModJar(Path.Combine(instance.Mods, "helper.jar"), "examplecheat", "1");
        CoreJobsTests.MakeModJar(Path.Combine(instance.Mods, "lamp.jar"), "lamp", "1");
        // A jar is also known by a listed package among its classes.
        CoreJobsTests.MakeModJar(Path.Combine(instance.Mods, "tools.jar"), "tools", "1");
        using (var zip = ZipFile.Open(Path.Combine(instance.Mods, "tools.jar"), ZipArchiveMode.Update))
            zip.CreateEntry("net/auoeke/tpbypass/Main.class");

        var player = await ServicesJobsTests.SignIn(url);
        // The scan deletes the listed jars and throws with their names; only lamp.jar is left.
        var told = await Assert.ThrowsAsync<CheatsRemovedException>(() => CheatScan.CheckBeforePlayAsync(instance, player, new MidnightPaths(root), None));
        Assert.Equal(["TP-Bypass", "examplecheat mod"], told.Names.Order(StringComparer.Ordinal));
        Assert.Equal(["lamp.jar"], Directory.GetFiles(instance.Mods).Select(Path.GetFileName));
        var owner = await ServicesJobsTests.SignIn(url, "Owner");
        // The owner's report lists the removed cheat.
        Assert.Contains("examplecheat mod", (await owner.OwnerGetAsync(services::Resources.StringTable.WN())).ToJsonString());
    }

    [JavaFact]
    public async Task CrashFixesFetchANewerLoaderAndTheMissingMod()
    {
        await OutsideJobsTests.StandIn.Value;
        var instance = Fabric();
        await new ContentManager(instance).InstallAsync(await IdOf("new lights"), ContentType.Mod, null, null, None);
        // The installed mod needs a newer loader than 0.16.10, so the beta loader is returned.
        Assert.Equal("0.17.0-beta.1", await FabricNeeds.BetterLoaderAsync(instance, new VersionStore(new MidnightPaths(root)), None));
        // Fabric API at any version (*) installs, and its name and version come back.
        Assert.Equal("Fabric API 1.1.0", await ModFix.InstallNeededAsync(instance, "fabric_api", "*", null!, None));
    }

    [Fact]
    public void CompatibilityFlagsAMissingRequirementAndAPresentIncompatibility()
    {
        var instance = new Instance { GameVersion = "1.21.1", Loader = "0.16.10" };
        // Builds a Fabric 1.21.1 version with at most one dependency, of the given type.
        ModrinthVersion Of(string project, string? needs = null, string type = "required") => new()
        {
            Id = project, ProjectId = project, Name = project, GameVersions = ["1.21.1"], Loaders = [LoaderIds.Fabric],
            Dependencies = needs is null ? [] : [new ModrinthDependency { ProjectId = needs, Type = type }],
        };
        // A required mod that is present gives no issue, a missing one gives one, and a present
        // incompatible one gives one.
        Assert.Empty(Compatibility.Evaluate(instance, [Of("map", "api"), Of("api")]));
        Assert.Single(Compatibility.Evaluate(instance, [Of("map", "api")]));
        Assert.Single(Compatibility.Evaluate(instance, [Of("shade", "api", "incompatible"), Of("api")]));
    }

    [JavaFact]
    public async Task UpdateIsReviewedStagedAppliedAndGoesBackOneStep()
    {
        await OutsideJobsTests.StandIn.Value;
        var instance = Fabric();
        var content = new ContentManager(instance);
        var lumen = await IdOf("lumen");
        var versions = await Modrinth.GetVersionsAsync(lumen, Modrinth.LoadersFor(ContentType.Mod, instance), "1.21.1", None);
        await content.InstallAsync(await IdOf("sodium"), ContentType.Mod, null, null, None);
        // Lumen 1.0.0 is installed so that an update is offered.
        await content.InstallAsync(lumen, ContentType.Mod, versions.Single(v => v.VersionNumber == "1.0.0"), null, None);
        // A switched-off second copy of a mod shares its record: the check still runs, and offers the update to the copy in use.
        var jar = content.List(ContentType.Mod).Single(m => m.Info?.ProjectId == lumen).Path;
        File.Copy(jar, jar + ".disabled");
        var item = Assert.Single(await content.CheckUpdatesAsync([ContentType.Mod], None));
        Assert.True(item.Enabled);
        // The copy is deleted before staging, so only the jar in use is updated.
        File.Delete(jar + ".disabled");
        Assert.Equal("1.1.0", item.Update!.VersionNumber);

        // The check before a version is swapped in: Lumen's beta does not work with the Sodium already there.
        var update = item.Update;
        item.Update = versions.Single(v => v.VersionType == "beta");
        // Breaks is keyed by the item's path.
        Assert.NotEmpty((await content.ReviewUpdatesAsync([item], None)).Breaks[item.Path]);
        item.Update = update;
        Assert.Empty((await content.ReviewUpdatesAsync([item], None)).Breaks);

        await content.StageAsync([item], None);
        // After staging, UpdateManyAsync must return an empty collection.
        Assert.Empty(await content.UpdateManyAsync([item], null, None));
        ContentInfo Lumen() => content.List(ContentType.Mod).Single(m => m.Info?.ProjectId == lumen).Info!;
        Assert.Equal("1.1.0", Lumen().VersionNumber);
        // GoBack returns to the version before the last update, 1.0.0.
        content.GoBack(content.List(ContentType.Mod).Single(m => m.Info?.ProjectId == lumen));
        Assert.Equal("1.0.0", Lumen().VersionNumber);
    }
}
