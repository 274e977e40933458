/*
 * Tests server hosting and shared worlds: ServerHost creating, installing, starting and finding
 * servers; plugin search, install and toggling; the relay that lets players reach a running
 * server; shared-world instance preparation; and the ServerView's drop zone, driven headless.
 * NewHost builds a fresh ServerHost and VersionStore over the per-test root. Two hosts over the
 * same root therefore see the same servers. Waits go through Until, which polls every 100 ms for
 * at most 300 checks. The Servers collection makes these tests run one after another with the
 * other classes that start servers.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Midnight.Launcher;
using Midnight.Launcher.Content;
using Midnight.Launcher.Hosting;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Minecraft;
using Midnight.Launcher.Net;
using Midnight.Launcher.Services;
using MidnightLauncher.Pages;
using MidnightLauncher.Ui;

namespace MidnightLauncher.Tests;

/// <summary>Server hosting and shared worlds: the core's hosting classes and the server view, against the stand-ins.</summary>
// Servers take ports from one range, so the classes that start servers run one after another.
[Collection("Servers")]
public sealed class HostingJobsTests : IDisposable
{
    /// <summary>
    /// Lazy means the app is started once and shared by every test in the class. Port 0 lets the OS
    /// choose, and the trailing slash lets route paths be appended.
    /// </summary>
    private static readonly Lazy<Task<string>> Services = new(async () =>
    {
        var app = ServicesStandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return app.Urls.First() + "/";
    });

    private readonly string root = Directory.CreateTempSubdirectory("midnight-hosting-").FullName;
    private MidnightPaths Paths => new(root);
    /// <summary>
    /// Each call builds a new host over the same data root, which lets a test play a later launcher
    /// that finds servers an earlier one left behind.
    /// </summary>
    private ServerHost NewHost() => new(Paths, new VersionStore(Paths));

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// "h" plus eight hex digits gives short, unique names for players and servers on the shared
    /// app.
    /// </summary>
    private static string Name() => "h" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>A signed-in client for a new player, through a link code confirmed on the stand-in's route.</summary>
    private static async Task<ServicesClient> SignIn()
    {
        var url = await Services.Value;
        var start = await new ServicesClient(url).StartLinkAsync();
        (await Http.Client.PostAsJsonAsync(url + "link/confirm", new { code = start.Code, name = Name() })).EnsureSuccessStatusCode();
        return new ServicesClient(url, (await new ServicesClient(url).PollLinkAsync(start.PollToken)).Token);
    }

    private static async Task Until(Func<bool> done)
    {
        // The loop fails after 300 checks 100 ms apart, which is about 30 seconds.
        for (var i = 0; !done(); i++)
        {
            Assert.True(i < 300, "timed out");
            await Task.Delay(100);
        }
    }

    [JavaFact]
    public async Task NameReservedServerInstalledAndReservationGivenBack()
    {
        await OutsideJobsTests.StandIn.Value;
        var (ann, bob, name) = (await SignIn(), await SignIn(), Name());
        await ann.HostCreateAsync(name);
        // A second player asking for a name the first one holds gets a 409. Once the first player
        // deletes it, the second player can take it.
        Assert.Equal(409, (await Assert.ThrowsAsync<ServicesException>(() => bob.HostCreateAsync(name))).Status);

        var host = NewHost();
        var server = host.Create(name, ServerKind.Vanilla, "1.21.1", 1024, eula: true);
        // InstallAsync returns true on success, and the server's launch file then exists in its
        // folder.
        Assert.True(await host.RunnerOf(server).InstallAsync(false, CancellationToken.None));
        Assert.True(File.Exists(Path.Combine(server.Folder, server.Launch)));
        // Create registers the server, so List returns the very same object.
        Assert.Same(server, Assert.Single(host.List()));

        await ann.HostDeleteAsync(name);
        await bob.HostCreateAsync(name);
    }

    [JavaFact]
    public async Task PluginFoundInstalledAndSwitchedOffStaysListed()
    {
        await OutsideJobsTests.StandIn.Value;
        var server = NewHost().Create("plugged", ServerKind.Paper, "1.21.1", 1024, eula: true);
        // Searching "sleep" from offset 0 is expected to find exactly one plugin.
        var hit = Assert.Single((await ServerAddons.SearchAsync(server, "sleep", 0, CancellationToken.None)).Hits);
        await ServerAddons.InstallAsync(server, hit.ProjectId, CancellationToken.None);
        var addon = Assert.Single(ServerAddons.List(server));
        Assert.Equal("Sleep Vote", addon.Title);
        // Disabling a plugin keeps it in List with Enabled false instead of removing it.
        ServerAddons.SetEnabled(addon, false);
        Assert.False(Assert.Single(ServerAddons.List(server)).Enabled);
    }

    /// <summary>Drag and drop can't be driven under Xvfb here (the X11 backend takes no drops), so it runs headless.</summary>
    [AvaloniaFact]
    public async Task PluginDroppedOnTheServerViewLandsInItsFolder()
    {
        // App holds its paths and state statically, so both are pointed at this test's root before
        // the view is built.
        App.Paths = Paths;
        App.CreateState();
        var server = App.State.Core.Servers.Create("dropped", ServerKind.Paper, "1.21.1", 1024, eula: true);
        var file = Path.Combine(root, "vote" + ServerText.AddonFileSuffix);
        File.WriteAllText(file, "plugin");
        var view = new ServerView(server, () => { });
        var window = new Window { Width = 1200, Height = 800, Content = view };
        window.Show();
        view.Shown();
        // RunJobs runs the queued UI work, so layout has sized the drop zone before its center is
        // measured.
        Dispatcher.UIThread.RunJobs();

        var zone = view.GetVisualDescendants().OfType<DropZone>().Single();
        // The zone's center is converted to window coordinates, which is where DragDrop takes its
        // point.
        var at = zone.TranslatePoint(new Point(zone.Bounds.Width / 2, zone.Bounds.Height / 2), window)!.Value;
        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateFile((await window.StorageProvider.TryGetFileFromPathAsync(file))!));
        window.DragDrop(at, RawDragEventType.DragEnter, data, DragDropEffects.Copy, RawInputModifiers.None);
        // The enter event and the drop event are sent in order, as a real drag would send them.
        window.DragDrop(at, RawDragEventType.Drop, data, DragDropEffects.Copy, RawInputModifiers.None);
        // The copy finishes asynchronously, so the test polls for the file instead of checking it
        // at once.
        await Until(() => File.Exists(Path.Combine(ServerAddons.FolderOf(server), Path.GetFileName(file))));
        // One copied in from outside is listed through the folder's watch.
        File.WriteAllText(Path.Combine(ServerAddons.FolderOf(server), "extra" + ServerText.AddonFileSuffix), "plugin");
        await Until(() => view.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "extra" + ServerText.AddonFileSuffix));
    }

    [JavaFact]
    public async Task ServerLeftByAnEarlierLauncherIsFoundUntilStopAllEndsIt()
    {
        await OutsideJobsTests.StandIn.Value;
        var earlier = NewHost();
        var runner = earlier.RunnerOf(earlier.Create("left", ServerKind.Purpur, "1.21.1", 1024, eula: true));
        await runner.StartAsync();
        await Until(() => runner.State == ServerState.Running);

        var later = NewHost();
        // Leftover returns the process still running from the other host's start, and the using
        // block disposes that handle.
        using (var leftover = later.Leftover(later.Get("left")!)) Assert.False(leftover!.HasExited);
        // Stopping through the host that started the server ends the process, and the later host
        // then finds nothing.
        await earlier.StopAllAsync();
        Assert.Null(later.Leftover(later.Get("left")!));
    }

    [Fact]
    public void MarkerWhosePidNowBelongsToAnotherProcessIsDropped()
    {
        var host = NewHost();
        var server = host.Create("reused", ServerKind.Paper, "1.21.1", 1024, eula: true);
        var marker = Path.Combine(server.Home, ".running.json");
        // The marker holds this test process's own pid, which is alive, with a start time that
        // differs from this process's. Leftover therefore returns null and deletes the marker.
        File.WriteAllText(marker, $"{{\"Pid\":{Environment.ProcessId},\"Started\":\"2001-01-01T00:00:00Z\"}}");
        Assert.Null(host.Leftover(server));
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public async Task StartWithoutTheEulaIsRefusedBeforeAnyInstall()
    {
        var host = NewHost();
        // Without the EULA, StartAsync ends with the state Off, the no-EULA problem text, and
        // nothing installed.
        var runner = host.RunnerOf(host.Create("no-eula", ServerKind.Paper, "1.21.1", 1024, eula: false));
        await runner.StartAsync();
        Assert.Equal((ServerState.Off, Midnight.Launcher.Resources.Strings.StartNoEulaProblem, false), (runner.State, runner.Problem, runner.Server.Installed));
    }

    [Fact]
    public void EachServerGetsItsOwnFreePortInTheRange()
    {
        var host = NewHost();
        var first = host.Create("first", ServerKind.Paper, "1.21.1", 1024, eula: true);
        // FreePort on a blank server returns a free port in the range, and holding a listener on
        // it keeps that port busy while the second server is created.
        var busy = new TcpListener(IPAddress.Loopback, host.FreePort(new HostedServer()));
        busy.Start();
        var second = host.Create("second", ServerKind.Paper, "1.21.1", 1024, eula: true);
        busy.Stop();
        // The second server must avoid both the first server's port and the busy one, and every
        // port must stay within 25600 to 25799.
        Assert.DoesNotContain(second.Port, new[] { first.Port, ((IPEndPoint)busy.LocalEndpoint).Port });
        Assert.All(new[] { first.Port, second.Port }, port => Assert.InRange(port, 25600, 25799));
    }

    [JavaFact]
    public async Task RunningServerIsReachedThroughTheRelay()
    {
        await OutsideJobsTests.StandIn.Value;
        var (owner, name) = (await SignIn(), Name());
        await owner.HostCreateAsync(name);
        var host = NewHost();
        // Relay supplies the services base url and a token getter, which the runner uses once the
        // server is running.
        host.Relay = () => (owner.BaseUrl, () => owner.Token!);
        var runner = host.RunnerOf(host.Create(name, ServerKind.Paper, "1.21.1", 1024, eula: true));
        await runner.StartAsync();
        SharedWorldSetup.World world;
        // The loop polls the world record until it reports Online, and its Address is the relay
        // endpoint that players connect to.
        for (var i = 0; !(world = SharedWorldSetup.Read(await owner.WorldAsync(name))).Online; i++)
        {
            Assert.True(i < 300, "the relay never came up");
            await Task.Delay(100);
        }

        using (var player = new TcpClient())
        {
            await player.ConnectAsync(IPEndPoint.Parse(world.Address));
            await player.GetStream().WriteAsync("Quill\n"u8.ToArray());
            // After a name line is written through the relay, the runner is expected to list that
            // name among its players.
            await Until(() => runner.Players.Contains("Quill"));
        }
        await runner.StopAsync();
    }

    [JavaFact]
    public async Task SharedWorldInstancePreparedWithTheHostsModsByHash()
    {
        await OutsideJobsTests.StandIn.Value;
        var (owner, name) = (await SignIn(), Name());
        await owner.HostCreateAsync(name);
        // [^1] takes the last version returned, and its file name, sha1 and size are published as
        // the world's single mod.
        var file = (await Modrinth.GetVersionsAsync("lumen", [ModLoaders.Fabric], "1.21.1", CancellationToken.None))[^1].PrimaryFile!;
        using var publish = new HttpRequestMessage(HttpMethod.Post, owner.BaseUrl + "worlds/" + name)
        {
            Content = JsonContent.Create(new { version = "1.21.1", loader_version = "0.16.10", world_name = "Base",
                mods = new[] { new { id = "lumen", name = "Lumen", version = "1.0.0", jar = file.FileName, sha1 = file.Hashes["sha1"], size = file.Size } } }),
        };
        // Publishing a world needs the owner's bearer token.
        publish.Headers.Authorization = new("Bearer", owner.Token);
        (await Http.Client.SendAsync(publish)).EnsureSuccessStatusCode();

        // The world is read by a different signed-in player, as a joining client would read it.
        var world = SharedWorldSetup.Read(await (await SignIn()).WorldAsync(name));
        var instances = new InstanceManager(Paths);
        var instance = SharedWorldSetup.InstanceFor(instances, world);
        Assert.Empty((await SharedWorldSetup.PrepareAsync(instances, instance, world, false, null, CancellationToken.None)).Missing);
        Assert.True(File.Exists(Path.Combine(instance.GameDir, "mods", file.FileName)));
        // The instance takes both the game version and the loader version from the published
        // world.
        Assert.Equal(("1.21.1", "0.16.10"), (instance.GameVersion, instance.Loader));

        // A jar the player put there is not the launcher's to take out: a later world without it leaves it, and takes the launcher's own jar out.
        var mods = Path.Combine(instance.GameDir, "mods");
        File.Copy(Path.Combine(mods, file.FileName), Path.Combine(mods, "own.jar"));
        // The with expression adds a second mod entry that differs only in its file name. The
        // prepare after it names no mods at all.
        await SharedWorldSetup.PrepareAsync(instances, instance, world with { Mods = [.. world.Mods, world.Mods[0] with { File = "own.jar" }] }, false, null, CancellationToken.None);
        await SharedWorldSetup.PrepareAsync(instances, instance, world with { Mods = [] }, false, null, CancellationToken.None);
        Assert.False(File.Exists(Path.Combine(mods, file.FileName)));
        Assert.True(File.Exists(Path.Combine(mods, "own.jar")));
    }
}
