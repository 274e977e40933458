using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Midnight.Launcher.Minecraft;

namespace Midnight.Launcher.Hosting;

/// <summary>
/// Runs a player's own servers. Each one is a folder under <c>servers/</c>: the server
/// software and its worlds side by side.
///
/// <para>Every server gets its own port, picked from 25600 up, so no two servers ever
/// fight over a socket.</para>
/// </summary>
public sealed partial class ServerHost
{
    public const int MaxServers = 2;
    private const int PortBase = 25600;

    private readonly MidnightPaths paths;
    private readonly VersionStore versions;
    private readonly Dictionary<string, HostedServer> servers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ServerRunner> runners = new(StringComparer.OrdinalIgnoreCase);

    public Func<(string BaseUrl, Func<string> Token)?>? Relay { get; set; }

    public Func<CancellationToken, Task<byte[]>>? Icon { get; set; }

    /// <summary>The parts of the join address around the server's name: the prefix goes in
    /// front of it, the suffix after the marker that follows it.</summary>
    public string Suffix { get; set; } = MidnightApi.ConnectSuffix;
    public string Prefix { get; set; } = MidnightApi.ConnectPrefix;

    public string AddressOf(string name) => Prefix + name + MidnightApi.ConnectMarker + Suffix;

    /// <summary>Fires when a server is created or deleted.</summary>
    public event Action? ListChanged;

    /// <summary>Fires whenever a runner reports a change.</summary>
    public event Action<ServerRunner>? RunnerChanged;

    public ServerHost(MidnightPaths paths, VersionStore versions)
    {
        this.paths = paths;
        this.versions = versions;
    }

    public MidnightPaths Paths => paths;
    public VersionStore Versions => versions;
    public string Folder => Path.Combine(paths.Root, "servers");

    /// <summary>Lowercase letters, digits and hyphens: the name is the folder and part of
    /// the join address, so it has to be safe to use as either.</summary>
    [GeneratedRegex("^[a-z0-9](?:[a-z0-9-]{1,18}[a-z0-9])$")]
    private static partial Regex NamePattern();

    public static string? NameProblem(string name)
    {
        // The length checks run first so that short or long names get a clearer message. The
        // pattern alone also rejects anything outside 3 to 20 characters.
        if (name.Length < 3) return "Give it at least three characters.";
        if (name.Length > 20) return "Twenty characters at most.";
        return NamePattern().IsMatch(name) ? null
            : "Lowercase letters, digits and hyphens. No spaces, and it can't start or end with a hyphen.";
    }

    public IReadOnlyList<HostedServer> List()
    {
        Load();
        return servers.Values.OrderBy(c => c.Created).ToList();
    }

    public HostedServer? Get(string name)
    {
        Load();
        return servers.GetValueOrDefault(name);
    }

    private bool loaded;

    private void Load()
    {
        // The flag is set before scanning, so a failure partway through leaves whatever loaded so
        // far. Later calls never rescan, and folders added by hand after that only show up after a
        // restart.
        if (loaded) return;
        loaded = true;
        if (!Directory.Exists(Folder)) return;

        foreach (var dir in Directory.EnumerateDirectories(Folder))
        {
            var c = Json.Read<HostedServer>(Path.Combine(dir, "server.json"));
            // Folders with no readable file or with an empty name are skipped and stay out of the
            // list.
            if (c is null || string.IsNullOrEmpty(c.Name)) continue;
            // The folder wins over what the file says about itself: move or rename one by
            // hand and it still shows up and still runs.
            c.Home = dir;
            // Hand-edited memory values are pulled back into range on load as well as on create.
            c.MemoryMb = HostedServer.ClampMemory(c.MemoryMb);
            // The map ignores case, so two folders holding the same name in different case
            // collapse into one entry, and the last one read wins.
            servers[c.Name] = c;
        }
    }

    /// <summary>The server is written to disk now, world folder included, so it exists
    /// before the first start.</summary>
    public HostedServer Create(string name, ServerKind kind, string gameVersion, int memoryMb, bool eula)
    {
        Load();
        var home = Path.Combine(Folder, name);
        Directory.CreateDirectory(Path.Combine(home, "world"));

        var c = new HostedServer
        {
            Name = name,
            Kind = kind,
            GameVersion = gameVersion,
            MemoryMb = HostedServer.ClampMemory(memoryMb),
            EulaAccepted = eula,
            Created = DateTime.UtcNow,
            Home = home,
        };
        // The port is picked before the server is added to the map and is passed as the exception,
        // so its own default port of zero never counts as a clash.
        c.Port = FreePort(c);
        servers[name] = c;
        Save(c);
        ListChanged?.Invoke();
        return c;
    }

    public void Save(HostedServer server) =>
        Json.Write(Path.Combine(server.Home, "server.json"), server);

    /// <summary>A server only gets a runner once someone asks about it.</summary>
    public ServerRunner RunnerOf(HostedServer server)
    {
        if (!runners.TryGetValue(server.Name, out var runner))
        {
            runner = new ServerRunner(this, server);
            // The lambda captures the runner, so subscribers are told which runner changed.
            runner.Changed += () => RunnerChanged?.Invoke(runner);
            runners[server.Name] = runner;
        }
        return runner;
    }

    /// <summary>
    /// Installing servers count too, so stopping everything also waits on them.
    /// </summary>
    public IEnumerable<ServerRunner> Running() => runners.Values.Where(c => c.Running || c.State == ServerState.Installing).ToList();

    public Task StopAllAsync() => Task.WhenAll(Running().Select(c => c.StopAsync(TimeSpan.FromSeconds(30))));

    /// <summary>Stops the server and removes its folder. With <paramref name="keepWorlds"/>
    /// its worlds are moved to a backup folder first, whose path is returned.</summary>
    public async Task<string?> DeleteAsync(HostedServer server, bool keepWorlds)
    {
        // The server is stopped before its folder is touched, because a running server holds its
        // world files open.
        await RunnerOf(server).StopAsync();

        string? kept = null;
        if (keepWorlds)
        {
            var worlds = WorldsOf(server);
            if (worlds.Count > 0)
            {
                // Local time to the second keeps the folder name readable. Two deletes of the same
                // name within one second would share a folder.
                kept = Path.Combine(Folder, ".backups", $"{server.Name}-{DateTime.Now:yyyyMMdd-HHmmss}");
                Directory.CreateDirectory(kept);
                // Worlds are moved, not copied, so they survive the recursive delete below.
                foreach (var w in worlds) Directory.Move(w, Path.Combine(kept, Path.GetFileName(w)));
            }
        }

        // The maps are cleaned up only after the delete succeeds. If it throws, the entry is still
        // listed.
        Directory.Delete(server.Home, true);
        servers.Remove(server.Name);
        runners.Remove(server.Name);
        ListChanged?.Invoke();
        return kept;
    }

    /// <summary>A world is any folder in there with a <c>level.dat</c> -- which is what
    /// keeps the jars and the configs out of the backup.</summary>
    public static List<string> WorldsOf(HostedServer server) =>
        !Directory.Exists(server.Folder) ? [] :
        Directory.EnumerateDirectories(server.Folder).Where(c => File.Exists(Path.Combine(c, "level.dat"))).ToList();

    /// <summary>The Java a server's component wants; on Windows the windowless one beside it.</summary>
    public string JavaFor(HostedServer server)
    {
        var exe = new JavaRuntimes(paths).ExecutableOf(server.JavaComponent);
        // This assumes javaw.exe sits in the same folder as the executable the component reports.
        return OperatingSystem.IsWindows() ? Path.Combine(Path.GetDirectoryName(exe)!, "javaw.exe") : exe;
    }

    /// <summary>A port is free when no other server claims it and it can be bound on
    /// loopback right now.</summary>
    public bool PortFree(int port, HostedServer except)
    {
        Load();
        // Reference equality skips only the server being placed. A loaded copy of the same name
        // still counts, and so does a port saved in another server's file even while that server
        // is stopped.
        if (servers.Values.Any(c => !ReferenceEquals(c, except) && c.Port == port)) return false;
        try
        {
            // Binding on loopback and releasing right away only shows the port is free at this
            // moment. Another program can take it before the server starts.
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            l.Stop();
            return true;
        }
        catch (SocketException) { return false; }
    }

    public int FreePort(HostedServer server)
    {
        // This tries 25600 through 25799. If all 200 are taken, it throws instead of handing back
        // a port that is already in use.
        for (var p = PortBase; p < PortBase + 200; p++)
            if (PortFree(p, server)) return p;
        throw new LauncherException("Couldn't find a free port for the server.");
    }

    // A server that outlives the launcher (closed it without stopping anything) is still
    // running, bound to its port. It is remembered by pid & start time so the next launcher
    // can find it again.
    private static string RunningFile(HostedServer c) => Path.Combine(c.Home, ".running.json");

    internal void MarkRunning(HostedServer c, Process? process)
    {
        try
        {
            // A null process means stopped, and the marker is removed.
            if (process is null) File.Delete(RunningFile(c));
            else Json.Write(RunningFile(c), new RunningMarker { Pid = process.Id, Started = process.StartTime.ToUniversalTime() });
        }
        catch (Exception) { /* the marker is a convenience, not a result */ }
    }

    /// <summary>A server that's still up from a launcher that's gone. Judged by pid *and*
    /// start time, because pids get reused -- a marker from last night mustn't be taken for
    /// a server that's running now.</summary>
    public Process? Leftover(HostedServer server)
    {
        var marker = Json.Read<RunningMarker>(RunningFile(server));
        if (marker is null) return null;
        Process? p = null;
        try
        {
            p = Process.GetProcessById(marker.Pid);
            // Pids get reused, so a live process only counts when its start time is within two
            // seconds of the recorded one. The gap allows for rounding when the time is written
            // and read back.
            if (!p.HasExited && Math.Abs((p.StartTime.ToUniversalTime() - marker.Started).TotalSeconds) < 2)
                return p;
            p.Dispose();
        }
        catch (Exception) { p?.Dispose(); /* gone, or not ours to read now */ }
        // When there's no marker match, the process has exited or can't be read, and the marker is
        // deleted so the next check starts clean.
        MarkRunning(server, null);
        return null;
    }

    private sealed class RunningMarker
    {
        public int Pid { get; set; }
        public DateTime Started { get; set; }
    }
}
