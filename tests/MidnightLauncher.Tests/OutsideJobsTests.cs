/*
 * Runs the launcher's jobs that reach outside hosts against a local web app that StandIn starts
 * once per test run. StandIn publishes that app's address in Http.OutsideVariable, and the core's
 * requests follow it. Every test awaits StandIn.Value before calling out, and the window and
 * services test classes await the same Lazy. Each test works in its own temporary folder, which
 * Dispose deletes. The tests sign in and play, search and install Modrinth content, and run a
 * Paper server. They sit in the Servers collection, so xUnit does not run them in parallel with
 * other tests in that collection.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Midnight.Launcher;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Content;
using Midnight.Launcher.Hosting;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Launch;
using Midnight.Launcher.Minecraft;
using Midnight.Launcher.Net;

namespace MidnightLauncher.Tests;

/// <summary>The jobs that reach outside hosts, run through the core's redirect against the stand-in (stubs/Outside).</summary>
[Collection("Servers")]
public sealed class OutsideJobsTests : IDisposable
{
    /// <summary>One stand-in for the test run, on a free loopback port that the redirect variable names.</summary>
    internal static readonly Lazy<Task> StandIn = new(async () =>
    {
        // Port 0 lets the operating system pick a free port; app.Urls reports the bound address
        // once StartAsync has run.
        var app = OutsideStandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        // Set only after start, so the variable carries the real port; being process-wide, it is
        // seen by every later test in the run.
        Environment.SetEnvironmentVariable(Http.OutsideVariable, app.Urls.First());
    });

    private readonly string root = Directory.CreateTempSubdirectory("midnight-outside-").FullName;
    private MidnightPaths Paths => new(root);

    /// <summary>
    /// Recursive delete removes everything the test installed under root.
    /// </summary>
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Fails after 300 rounds of 100 ms, about 30 seconds.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; !done(); i++)
        {
            Assert.True(i < 300, "timed out");
            await Task.Delay(100);
        }
    }

    [JavaFact]
    public async Task SignInThenInstallAndPlay()
    {
        await StandIn.Value;
        var core = new LauncherCore(Paths);
        // The sign-in stand-in takes the name typed on its page as the code: one profile per code.
        var request = core.Microsoft.CreateRequest(core.Microsoft.EmbeddedRedirect);
        var account = await core.Microsoft.RedeemAsync(request, "Nova", new Progress<string>(), CancellationToken.None);
        Assert.Equal(("Nova", AccountKind.Microsoft, true), (account.Name, account.Kind, account.CanLaunch));
        core.Accounts.Put(account);
        core.Settings.SelectedAccount = account.Uuid;
        // The account is sealed through the keyring and opens again in a new store.
        Assert.Equal(account.MicrosoftRefreshToken, new AccountStore(Paths).Get(account.Uuid)!.MicrosoftRefreshToken);

        var instance = core.Instances.Create("Plain", "1.21.1", LoaderIds.Vanilla, midnight: false, icon: Instance.DefaultIcon);
        instance.JvmArguments = "-Dstandin.seconds=0";
        // Created before PlayAsync, so a session that ends quickly still reports its exit code;
        // TrySetResult ignores any later end.
        var ended = new TaskCompletionSource<int>();
        core.SessionEnded += (_, code) => ended.TrySetResult(code);
        // Session is read from the result and must be set once the game has launched.
        var session = (await core.PlayAsync(instance, new Progress<Step>(), CancellationToken.None, false)).Session!;
        Assert.True(core.IsInstalled(instance));
        // A clean run must exit with code 0 within 60 seconds.
        Assert.Equal(0, await ended.Task.WaitAsync(TimeSpan.FromSeconds(60)));
        Assert.Contains("Setting user: Nova", File.ReadAllText(session.LogPath));
        // The session also reports which game version it loaded.
        Assert.Equal("1.21.1", session.LoadedVersion());
        Assert.NotNull(core.Instances.Get(instance.Id)!.LastPlayed);

        // A crash leaves the report the crash help reads.
        File.WriteAllText(Path.Combine(instance.GameDir, "crash.flag"), "");
        // The handler captures the variable ended, not its current value, so replacing it here
        // sends the second session's exit into the new source.
        ended = new TaskCompletionSource<int>();
        session = (await core.PlayAsync(instance, new Progress<Step>(), CancellationToken.None, false)).Session!;
        // With the crash flag file present, the exit code must be nonzero.
        Assert.NotEqual(0, await ended.Task.WaitAsync(TimeSpan.FromSeconds(60)));
        // Looks only at reports that are newer than this session's start time.
        Assert.NotNull(CrashAnalysis.NewestCrashReportPath(instance, session.Started));
    }

    [JavaFact]
    public async Task ModrinthSearchInstallAndIdentify()
    {
        await StandIn.Value;
        var instance = new InstanceManager(Paths).Create("Modded", "1.21.1", "0.16.10", midnight: false, icon: Instance.DefaultIcon);
        var found = await Modrinth.SearchAsync("quick map", ContentType.Mod, instance.GameVersion, instance.LoaderKind, "downloads", 0, 10, null, CancellationToken.None);
        // The query must match exactly one project.
        var hit = Assert.Single(found.Hits);

        var content = new ContentManager(instance);
        // InstallAsync returns the names of what it installed: here Fabric API, then Quick Map.
        Assert.Equal(["Fabric API", "Quick Map"], await content.InstallAsync(hit.ProjectId, ContentType.Mod, null, null, CancellationToken.None));

        // A copy under another name is known by its hash alone, with its authors.
        var quickMap = content.List(ContentType.Mod).Single(m => m.Info?.ProjectId == hit.ProjectId);
        File.Copy(quickMap.Path, Path.Combine(instance.Mods, "renamed.jar"));
        // The lookup reads every mod file again, so the renamed copy is identified from its
        // content hash, not from its file name.
        await content.LookUpAsync([ContentType.Mod], true, CancellationToken.None);
        var renamed = content.List(ContentType.Mod).Single(m => m.FileName == "renamed.jar");
        Assert.Equal(hit.ProjectId, renamed.Info!.ProjectId);
        Assert.Equal("nova", renamed.Info.Authors);
    }

    [JavaFact]
    public async Task ServerInstallsStartsAndStops()
    {
        await StandIn.Value;
        var host = new ServerHost(Paths, new VersionStore(Paths));
        // A Paper 1.21.1 server with the EULA accepted.
        var server = host.Create("stand-in", ServerKind.Paper, "1.21.1", 1024, eula: true);
        var runner = host.RunnerOf(server);
        await runner.StartAsync();
        // Problem stays null when the start succeeded.
        Assert.Null(runner.Problem);
        await Until(() => runner.State == ServerState.Running);

        using (var player = new TcpClient())
        {
            await player.ConnectAsync(IPAddress.Loopback, server.Port);
            // The player sends only a name and a newline; the runner must then list that name
            // among its players.
            await player.GetStream().WriteAsync("Nova\n"u8.ToArray());
            await Until(() => runner.Players.Contains("Nova"));
        }
        // Stopping must leave the runner Off and without a problem.
        await runner.StopAsync();
        Assert.Equal(ServerState.Off, runner.State);
        Assert.Null(runner.Problem);
    }
}

/// <summary>A test that needs the machine's java and javac (the stand-in builds the game from source); skipped without them.</summary>
public sealed class JavaFactAttribute : FactAttribute
{
    public JavaFactAttribute()
    {
        // A tool counts as present only when a file of exactly that name, with no extension added,
        // is in one of the PATH folders. Both tools must be found, or else the test is skipped.
        if (!new[] { "java", "javac" }.All(tool => Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator).Any(d => File.Exists(Path.Combine(d, tool)))))
            Skip = "java and javac are needed";
    }
}
