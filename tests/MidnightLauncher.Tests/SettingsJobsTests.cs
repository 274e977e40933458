/*
 * Exercises the settings jobs against real files in throwaway folders: the menu style and
 * background choice through the headless main window, a launcher update refused on its hash,
 * picking and installing the newest cached client build, writing offer answers into client
 * instances, and reading an appearance file the game wrote. Each test builds its own MidnightPaths
 * through NewPaths, so no test sees another's files. The first test also replaces the static
 * App.Paths and App.State before it opens a window.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Midnight.Launcher;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Midnight;

namespace MidnightLauncher.Tests;

/// <summary>The settings jobs: the settings page, the launcher's and the client mod's updates, snapshots, the offers' answers.</summary>
public sealed class SettingsJobsTests
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder under the system temp path on each
    /// call, so every test starts from an empty launcher root.
    /// </summary>
    private static MidnightPaths NewPaths() => new(Directory.CreateTempSubdirectory("midnight-settings-").FullName);

    [AvaloniaFact]
    public void MenuStylePickedInSettingsSurvivesARestart()
    {
        App.Paths = NewPaths();
        App.CreateState();
        var paths = App.State!.Core.Paths;
        // CreateState is expected to write exactly one recovery snapshot at start, and that file
        // then serves below as an existing picture path.
        Assert.Single(Directory.GetFiles(RecoverySnapshots.Folder(paths)));   // the start's recovery snapshot
        // A picture of one's own shows only while it is allowed; with no owner signed in, the sky stands instead.
        var picture = new LauncherSettings { Background = BackgroundMode.Custom, BackgroundImage = Directory.GetFiles(RecoverySnapshots.Folder(paths))[0] };
        // Here the state's CanUseCustomBackground is false, and Effective falls back to Off;
        // passing true shows that the same settings give Custom.
        Assert.Equal(BackgroundMode.Off, Shell.Background.Effective(picture, App.State.CanUseCustomBackground));
        Assert.Equal(BackgroundMode.Custom, Shell.Background.Effective(picture, true));
        var window = new MainWindow();
        window.Show();
        window.Navigate(K.Settings);
        // RunJobs drains the dispatcher queue, so the settings page is built before its visual
        // tree is searched.
        Dispatcher.UIThread.RunJobs();

        // The appearance tab's two style buttons: the one labelled with a style's name, and the default beside it.
        var nightSky = Assert.Single(window.GetVisualDescendants().OfType<Button>(), b => b.Content is TextBlock t && Enum.TryParse<MenuStyle>(t.Text, out _));
        // Single passes only if exactly one button's text parses as a MenuStyle name, so the
        // default button beside it must carry other text.
        nightSky.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The click saves at once: settings reloaded from disk already read NightSky.
        Assert.Equal(MenuStyle.NightSky, LauncherSettings.Load(paths).MenuStyle);
        ((Panel)nightSky.Parent!).Children.OfType<Button>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The first button in the same panel is the default, and after clicking it the file reads
        // Classic again.
        Assert.Equal(MenuStyle.Classic, LauncherSettings.Load(paths).MenuStyle);
        window.Close();
    }

    [Fact]
    public async Task UpdateThatFailsItsHashIsNotInstalled()
    {
        var client = await ServicesJobsTests.SignIn(await ServicesJobsTests.StandIn.Value);
        var paths = NewPaths();
        var update = new LauncherUpdate("9.9.9", client.BaseUrl + "releases/files/midnight-launcher-" + LauncherUpdater.PlatformKey, 0, new string('0', 64), "", client.Token);
        // InstallAsync is expected to refuse the download on its hash and throw LauncherException.
        await Assert.ThrowsAsync<LauncherException>(() => LauncherUpdater.InstallAsync(update, paths, new Progress<double>()));
        Assert.False(LauncherUpdater.FailedBefore(paths, "9.9.9"));   // nothing was swapped, so nothing counts as tried
        // No file with OldSuffix beside the running executable means the current executable was
        // never moved aside.
        Assert.False(File.Exists(Environment.ProcessPath + PieceUpdate.OldSuffix));
    }

    [Fact]
    public async Task NewestClientBuildIsInstalledWithFabricApiAndOldCopiesGo()
    {
        var paths = NewPaths();
        var mod = new ClientMod(paths);
        var cache = Path.Combine(paths.Meta, Platform.CacheFolder, ClientMod.GameVersion);
        Directory.CreateDirectory(cache);
        // Each cached jar holds its own version as text, which lets the last assertion tell which
        // one was copied. Compared as text, "9.5.0" sorts last, but compared as versions, 10.0.0
        // is highest.
        foreach (var v in new[] { "2.1.0", "10.0.0", "9.5.0" }) File.WriteAllText(Path.Combine(cache, $"midnight-client-{v}.jar"), v);
        File.WriteAllText(mod.FabricApiCachePath(ClientMod.GameVersion), "api");
        var instance = new InstanceManager(paths).Create("Client", ClientMod.GameVersion, LoaderIds.Vanilla, midnight: true, icon: Instance.DefaultIcon);
        Directory.CreateDirectory(instance.Mods);
        // The old client jar, the .previous leftover and the old fabric-api jar are expected to go
        // on install, while other.jar, which matches none of those names, is kept.
        foreach (var old in new[] { "midnight-client-1.0.0.jar", "midnight-client-0.9.jar.previous", "fabric-api-0.1.0.jar", "other.jar" })
            File.WriteAllText(Path.Combine(instance.Mods, old), "old");

        var build = await mod.GetBestAsync(ClientMod.GameVersion, false, null, CancellationToken.None);
        Assert.Equal("10.0.0", build.Version);   // by version, not by name
        await mod.InstallAsync(instance, build, null, CancellationToken.None);
        // After the install the folder holds only the cached Fabric API under its current
        // version's name, the client under the fixed FileName, and other.jar.
        Assert.Equal([$"fabric-api-{ClientMod.FabricApiVersion}.jar", ClientMod.FileName, "other.jar"],
            Directory.GetFiles(instance.Mods).Select(f => Path.GetFileName(f)).Order());
        Assert.Equal("10.0.0", File.ReadAllText(Path.Combine(instance.Mods, ClientMod.FileName)));
    }

    [Fact]
    public void OfferAnswersArePublishedToClientInstancesOnly()
    {
        var instances = new InstanceManager(NewPaths());
        var client = instances.Create("Client", ClientMod.GameVersion, LoaderIds.Vanilla, midnight: true, icon: Instance.DefaultIcon);
        var plain = instances.Create("Plain", "1.21.1", LoaderIds.Vanilla, midnight: false, icon: Instance.DefaultIcon);
        var settings = new LauncherSettings { LyricsOffer = OfferAnswer.Waiting, LookOffer = LookOffer.Waiting };
        GameOffers.Publish(settings, [client, plain]);
        GameMenuStyle.Publish(settings, [client, plain]);
        // While both answers are Waiting, Publish writes nothing for either instance.
        Assert.False(File.Exists(GameOffers.PathOf(client)) || File.Exists(GameMenuStyle.PathOf(client)));   // no answer given yet

        settings.LyricsOffer = OfferAnswer.Yes;
        settings.LookOffer = LookOffer.Kept;
        GameOffers.Publish(settings, [client, plain]);
        GameMenuStyle.Publish(settings, [client, plain]);
        var yes = File.ReadAllText(GameOffers.PathOf(client));
        Assert.True(File.Exists(GameMenuStyle.PathOf(client)));
        // The plain instance, created with midnight set to false, gets neither file even though it
        // was passed in.
        Assert.False(File.Exists(GameOffers.PathOf(plain)) || File.Exists(GameMenuStyle.PathOf(plain)));
        settings.LyricsOffer = OfferAnswer.No;
        GameOffers.Publish(settings, [client]);
        // Publishing again with No overwrites the client's file with different content.
        Assert.NotEqual(yes, File.ReadAllText(GameOffers.PathOf(client)));
    }

    [Fact]
    public void AppearanceEditedInTheGameIsTakenAtLaunchDespiteAWronglyTypedValue()
    {
        var instances = new InstanceManager(NewPaths());
        var client = instances.Create("Client", ClientMod.GameVersion, LoaderIds.Vanilla, midnight: true, icon: Instance.DefaultIcon);
        Directory.CreateDirectory(client.MidnightDir);
        // roundness is a string where a number is expected, yet PrepareForLaunch still returns
        // true and takes rainbow from the file.
        File.WriteAllText(AppearanceSync.PathOf(client), """{"revision":5,"rainbow":true,"roundness":"1.2"}""");
        var settings = new LauncherSettings();
        Assert.True(AppearanceSync.PrepareForLaunch(settings, client));
        Assert.True(settings.Rainbow);
    }
}
