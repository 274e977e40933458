using System.Diagnostics;
using System.Text.RegularExpressions;
using Midnight.Launcher.Minecraft;

namespace Midnight.Launcher.Hosting;

/// <summary>
/// One server's Java child process, held by the launcher: installing its software when it has none, starting,
/// stopping, or restarting it, and the console lines it has printed.
/// </summary>
public sealed partial class ServerRunner
{
    private const int MaxLines = 2000;

    private readonly ServerHost host;
    private readonly List<string> lines = [];
    private readonly HashSet<string> players = new(StringComparer.OrdinalIgnoreCase);
    private Process? process;
    private HostTunnel? tunnel;
    private bool stopping;
    private string? problem;
    private TaskCompletionSource? exited;
    private Action? changed;
    private Action<string>? line;

    internal ServerRunner(ServerHost host, HostedServer server)
    {
        this.host = host;
        Server = server;
    }

    public HostedServer Server { get; }
    public ServerState State { get; private set; } = ServerState.Off;

    /// <summary>The step under way while the software installs; null when it is running or off.</summary>
    public Step? Install { get; private set; }

    /// <summary>Set when the last start failed or the server stopped on its own; cleared when the next start begins.</summary>
    public string? Problem { get; private set; }

    /// <summary>When the current process started, while it is running.</summary>
    public DateTime? StartedAt { get; private set; }

    /// <summary>The tunnel carrying the server to the Internet, while it is up.</summary>
    public HostTunnel? Tunnel => tunnel;

    /// <summary>The names in the server's own console right now, sorted.</summary>
    public IReadOnlyList<string> Players
    {
        get
        {
            lock (players)
            {
                return players.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
            }
        }
    }

    /// <summary>The console kept so far, oldest first; the console page reads it when it opens and then follows
    /// line, so one still open when the server starts sees it start.</summary>
    public IReadOnlyList<string> Lines
    {
        get
        {
            lock (lines)
            {
                return lines.ToList();
            }
        }
    }

    /// <summary>Raised when the state, the players, or the install step changes; anything off the server's threads
    /// marshals first (the console page does).</summary>
    public event Action? Changed
    {
        add => changed += value;
        remove => changed -= value;
    }

    /// <summary>Raised with each finished console line; the same threading as Changed.</summary>
    public event Action<string>? Line
    {
        add => line += value;
        remove => line -= value;
    }

    public bool Busy => State is ServerState.Starting or ServerState.Installing or ServerState.Stopping;
    public bool Running => State is ServerState.Starting or ServerState.Running or ServerState.Stopping;

    /// <summary>The memory the process is holding now, in bytes, or 0 when it is not running — read when called,
    /// so a meter slow to refresh costs nothing here.</summary>
    public long MemoryInUse
    {
        get
        {
            try
            {
                var current = process;
                if (current is null || current.HasExited)
                {
                    return 0;
                }

                current.Refresh();
                return current.WorkingSet64;
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }

    private void SetState(ServerState state)
    {
        State = state;
        changed?.Invoke();
    }

    /// <summary>
    /// Installs the server's software when it has none yet — or, when <paramref name="again"/> is set (the
    /// reinstall action), whatever it has now. Returns whether the software is there at the end.
    /// </summary>
    public async Task<bool> InstallAsync(bool again, CancellationToken ct)
    {
        if (Running || State == ServerState.Installing)
        {
            return false;
        }

        if (Server.Installed && !again)
        {
            return true;
        }

        Problem = null;
        SetState(ServerState.Installing);
        try
        {
            var steps = new Progress<Step>(FireStep);
            await ServerSoftware.InstallAsync(Server, host.Paths, host.Versions, steps, ct);
            host.Save(Server);
            return true;
        }
        catch (OperationCanceledException)
        {
            Problem = Strings.InstallCancelled;
            return false;
        }
        catch (Exception e)
        {
            Problem = e is LauncherException ? e.Message : Strings.InstallFailureGeneric;
            return false;
        }
        finally
        {
            // Whether the install succeeded, failed or was cancelled, the state always returns to
            // Off and the step is cleared.
            Install = null;
            SetState(ServerState.Off);
        }
    }

    /// <summary>
    /// Starts the server: installs first when it has none, sets up the eula, the icon and the properties,
    /// takes a free port, and launches the right Java with its own console redirected.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        if (Running || State == ServerState.Installing)
        {
            return;
        }

        if (!Server.EulaAccepted)
        {
            Problem = Strings.StartNoEulaProblem;
            changed?.Invoke();
            return;
        }

        // An install flag is not trusted on its own: if the launch file is missing, the software
        // is installed again.
        if (Server.Installed && !Missing())
        {
            // the software is there
        }
        else if (!await InstallAsync(true, ct))
        {
            return;
        }

        Problem = null;

        var icon = await FetchIconAsync(ct);

        try
        {
            WriteServerFiles(icon);
        }
        catch (IOException)
        {
            Problem = Strings.StartFilesLocked;
            changed?.Invoke();
            return;
        }

        // A missing Java runtime is handled by reinstalling, since the install step also provides
        // the runtime this server needs.
        var java = host.JavaFor(Server);
        if (!File.Exists(java))
        {
            if (!await InstallAsync(true, ct))
            {
                return;
            }
        }

        var psi = new ProcessStartInfo(java)
        {
            WorkingDirectory = Server.Folder,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
            StandardInputEncoding = new System.Text.UTF8Encoding(false),
        };
        foreach (var argument in Arguments(Server))
        {
            psi.ArgumentList.Add(argument);
        }

        // Names left over from a run that ended without a clean exit are cleared, so the player
        // list starts empty.
        lock (players)
        {
            players.Clear();
        }

        // These are reset before Process.Start because console lines can arrive, and be checked,
        // as soon as the reading begins.
        stopping = false;
        problem = null;
        // A new completion source is made for each start, so StopAsync waits on the exit of this
        // process only. Asynchronous continuations keep the waiter from running inside the Exited
        // handler.
        exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Keep($"Java {ServerSoftware.Title(Server.Kind)} {Server.GameVersion} — {Server.MemoryMb / 1024.0:0.#} GB");

        Process p;
        try
        {
            p = Process.Start(psi) ?? throw new InvalidOperationException();
        }
        catch (Exception)
        {
            Problem = Strings.StartJavaFailed;
            changed?.Invoke();
            return;
        }

        process = p;
        p.EnableRaisingEvents = true;
        p.OutputDataReceived += (_, e) => OnLine(e.Data);
        p.ErrorDataReceived += (_, e) => OnLine(e.Data);
        p.Exited += (_, _) => OnExited(p);
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // Below normal keeps the launcher's own pages and the rest of the machine responsive.
        try
        {
            p.PriorityClass = ProcessPriorityClass.BelowNormal;
        }
        catch (Exception)
        {
        }

        StartedAt = DateTime.UtcNow;
        Server.LastStarted = StartedAt;
        host.Save(Server);
        host.FireStateChanged(Server, p);
        SetState(ServerState.Starting);
    }

    /// <summary>
    /// A launch value beginning with '@' is a Java argument file, so the file checked is the name
    /// without the '@'.
    /// </summary>
    private bool Missing() => Server.Launch.StartsWith('@')
        ? !File.Exists(Path.Combine(Server.Folder, Server.Launch[1..]))
        : !File.Exists(Path.Combine(Server.Folder, Server.Launch));

    /// <summary>The java arguments that launch the server with its own console; <c>nogui</c> keeps it a plain
    /// console even on a computer with a desktop.</summary>
    public static List<string> Arguments(HostedServer server)
    {
        var megabytes = HostedServer.ClampMemory(server.MemoryMb);
        var list = new List<string>
        {
            "-Xms" + Math.Min(512, megabytes) + "M",
            "-Xmx" + megabytes + "M",
            "-Duser.language=en", "-Duser.country=US", "-Dfile.encoding=UTF-8",
            "-Dlog4j2.formatMsgNoLookups=true",
        };
        // An '@' value is passed to java as it is, as an argument file; any other value names the
        // jar to run.
        if (server.Launch.StartsWith('@'))
        {
            list.Add(server.Launch);
        }
        else
        {
            list.Add("-jar");
            list.Add(server.Launch);
        }

        list.Add("nogui");
        return list;
    }

    private async Task<byte[]?> FetchIconAsync(CancellationToken cancel)
    {
        if (host.Icon is not { } source)
        {
            return null;
        }

        try
        {
            using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // WaitAsync, because a source may not honour its token promptly.
            bounded.CancelAfter(TimeSpan.FromSeconds(10));
            return await source(bounded.Token).WaitAsync(bounded.Token);
        }
        catch (Exception)
        {
            // The icon is optional; without one, none is written.
            return null;
        }
    }

    /// <summary>Writes the server's own files: the eula, the icon when there is one, and the properties the
    /// launcher relies on.</summary>
    private void WriteServerFiles(byte[]? icon)
    {
        Directory.CreateDirectory(Server.Folder);
        File.WriteAllText(Path.Combine(Server.Folder, "eula.txt"), "eula=true\n");

        if (icon is not null)
        {
            var source = Path.Combine(Server.Folder, "server-icon.png");
            var copy = Path.Combine(Server.Folder, "server-icon-03.png");
            // An icon that was there before the first write is backed up once, so the original is not lost.
            if (File.Exists(source) && !File.Exists(copy))
            {
                var backup = Path.Combine(Server.Folder, "server-icon-vanilla.png");
                if (!File.Exists(backup))
                {
                    File.Copy(source, backup);
                }
            }

            Json.WriteAtomically(source, icon);
            File.WriteAllText(copy, "");
        }

        var properties = ServerProperties.Read(Server.Folder);
        // Whether server-port is missing decides if this is a first run, so the defaults below are
        // applied only once and later edits are kept.
        var firstRun = properties.Get("server-port") is null;
        // The port is chosen once and kept, so the address a player has keeps pointing here; it moves only when
        // it is no longer free.
        if (Server.Port <= 0 || !host.PortFree(Server.Port, Server))
        {
            Server.Port = host.FreePort(Server);
            host.Save(Server);
        }

        properties.Set("server-port", Server.Port);
        properties.Set("level-type", "minecraft:normal");
        // Whatever value is stored, it ends up between 1 and 15; for example, 100 becomes 15, and
        // 0 or below becomes 1.
        var range = properties.Int("entity-broadcast-range-percentage", 15);
        properties.Set("entity-broadcast-range-percentage", Math.Clamp(range, 1, 15));
        properties.Set("enable-command-block", false);
        properties.Set("enable-rcon", false);
        properties.Set("enforce-secure-profile", false);
        if (firstRun)
        {
            properties.Set("motd", Server.Name + Strings.HostedMotdSuffix);
            properties.Set("max-players", 8);
            properties.Set("view-distance", 6);
            properties.Set("online-mode", true);
            properties.Set("difficulty", 0);
        }

        properties.Save(Server.Folder);
    }

    [GeneratedRegex(@"\x1B\[[0-9;?]*[A-Za-z]")]
    private static partial Regex Escapes();

    [GeneratedRegex(@"\]: (?:\[[^\]]*\] )?([A-Za-z0-9_]{1,16}) joined the game")]
    private static partial Regex JoinedRx();

    [GeneratedRegex(@"\]: (?:\[[^\]]*\] )?([A-Za-z0-9_]{1,16}) left the game")]
    private static partial Regex LeftRx();

    private void OnLine(string? text)
    {
        if (text is null)
        {
            return;
        }

        // ANSI colour and cursor codes are removed first, so the line kept and the patterns
        // matched see plain text.
        var clean = Escapes().Replace(text, "");
        Keep(clean);

        var changedNow = false;
        // Failure text is only looked for while starting, and only the first match counts, so a
        // later line cannot replace the reason already found.
        if (State == ServerState.Starting && problem is null)
        {
            if (clean.Contains("FAILED TO BIND", StringComparison.Ordinal)
                || clean.Contains("already in use", StringComparison.Ordinal))
            {
                problem = Strings.StartProblemBind;
            }
            else if (clean.Contains("You need to agree to the EULA", StringComparison.OrdinalIgnoreCase))
            {
                problem = Strings.StartProblemEula;
                // Clearing the port makes the next start choose a fresh one, because
                // WriteServerFiles treats a port of zero or below as unset.
                Server.Port = 0;
            }
            else if (clean.Contains("is newer than", StringComparison.OrdinalIgnoreCase))
            {
                problem = Strings.StartProblemJava;
            }

            if (problem is not null)
            {
                // The server does not always quit on its own when it cannot start, so it is killed after a
                // short wait.
                var victim = process;
                _ = Task.Run(async () =>
                {
                    await Task.Delay(3000);
                    if (ReferenceEquals(victim, process) && victim is { HasExited: false })
                    {
                        try
                        {
                            victim.Kill(true);
                        }
                        catch (Exception)
                        {
                        }
                    }
                });
            }
        }

        // "Done (" is the first line that moves the state to Running, and Publish runs once at
        // that moment; once the state is Running this branch never runs again for the same
        // process.
        if (State == ServerState.Starting && clean.Contains("Done (", StringComparison.Ordinal))
        {
            // The state is set directly here rather than through SetState, so that Changed is
            // raised only once, at the end of the method, together with any player change.
            State = ServerState.Running;
            Publish();
            changedNow = true;
        }

        // Join and leave lines are mutually exclusive, so the leave pattern is only tried when a
        // join did not match. Names are compared case-insensitively, so the same name in a
        // different case counts as one player.
        var joined = JoinedRx().Match(clean);
        if (joined.Success)
        {
            lock (players)
            {
                changedNow |= players.Add(joined.Groups[1].Value);
            }
        }
        else
        {
            var left = LeftRx().Match(clean);
            if (left.Success)
            {
                lock (players)
                {
                    changedNow |= players.Remove(left.Groups[1].Value);
                }
            }
        }

        if (changedNow)
        {
            changed?.Invoke();
        }
    }

    /// <summary>Announces the address players use: through a relay tunnel when the host has a relay, otherwise
    /// on the own network.</summary>
    private void Publish()
    {
        var source = host.Relay?.Invoke();
        if (source is null)
        {
            Keep(Strings.HostedOwnNetworkAddress(host.AddressOf(Server.Name)));
            return;
        }

        var relayed = new HostTunnel(source.Value.Item1, source.Value.Item2, Server.Name, Server.Port);
        relayed.Changed += PublishNow;
        tunnel = relayed;
        relayed.Start();
        Keep(Strings.HostedRelayAddress(host.AddressOf(Server.Name)));
    }

    private void OnExited(Process p)
    {
        // An Exited event from a process that is no longer current is ignored, so it cannot clear
        // or reset the state of a newer one.
        if (!ReferenceEquals(p, process))
        {
            return;
        }

        // When the exit code cannot be read, -1 is kept, and it is reported as a crash unless the
        // stop was asked for.
        var code = -1;
        try
        {
            code = p.ExitCode;
        }
        catch (Exception)
        {
        }

        var down = tunnel;
        tunnel = null;
        _ = down?.StopAsync();

        if (StartedAt is { } began)
        {
            // Only whole seconds are added; for example, a run of 90.7 s adds 90 to RunSeconds.
            Server.RunSeconds += (long)(DateTime.UtcNow - began).TotalSeconds;
        }

        StartedAt = null;
        process = null;
        host.FireStateChanged(Server, null);
        host.Save(Server);
        lock (players)
        {
            players.Clear();
        }

        // The order of precedence is: a failure seen in the console first, then an exit the user
        // did not ask for, where code 0 means the server shut down by itself. A stop the user
        // asked for leaves Problem null.
        if (problem is not null)
        {
            Problem = problem;
        }
        else if (!stopping)
        {
            Problem = code == 0 ? Strings.ExitProblemOff : Strings.ExitProblemCrash;
        }

        Keep(stopping ? Strings.ExitClean : Strings.ExitWithCode(code));
        p.Dispose();
        SetState(ServerState.Off);
        // TrySetResult means a second completion cannot throw, and it releases StopAsync only
        // after the state is Off.
        exited?.TrySetResult();
    }

    /// <summary>Sends one command to the server's console and shows it among the console lines. False when the
    /// server is not starting or running, or the command is empty.</summary>
    public bool Send(string command)
    {
        var down = process;
        // A command is only written while the process is Starting or Running; during Stopping the
        // console is assumed to be on its way out.
        if (down is null || State is not (ServerState.Starting or ServerState.Running))
        {
            return false;
        }

        // A slash at the front is dropped because the server console takes commands without it.
        command = command.Trim().TrimStart('/');
        if (command.Length == 0)
        {
            return false;
        }

        try
        {
            down.StandardInput.WriteLine(command);
            down.StandardInput.Flush();
            Keep(Strings.HostedConsoleInput + command);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Stops it with <c>stop</c> and waits for the process to leave; <paramref name="grace"/> bounds
    /// how long a world save is waited for before the process is killed.</summary>
    public async Task StopAsync(TimeSpan? grace = null)
    {
        var down = process;
        var wait = exited;
        if (down is null || wait is null)
        {
            return;
        }

        // The check for Off and Installing comes after reading the process, so it only matters
        // when the fields are out of step with the state.
        if (State is ServerState.Off or ServerState.Installing)
        {
            return;
        }

        // Setting stopping before the command is sent means the exit that follows is reported as
        // clean and not as a crash.
        stopping = true;
        Problem = null;
        SetState(ServerState.Stopping);
        try
        {
            down.StandardInput.WriteLine("stop");
            down.StandardInput.Flush();
        }
        catch (Exception)
        {
        }

        // Longer than a normal world save.
        if (await Task.WhenAny(wait.Task, Task.Delay(grace ?? TimeSpan.FromSeconds(45))) != wait.Task)
        {
            Keep(Strings.ExitForced);
            Kill();
            // After a kill, the wait is bounded at 5 s so a stop cannot hang even if Exited never
            // fires.
            await Task.WhenAny(wait.Task, Task.Delay(TimeSpan.FromSeconds(5)));
        }
    }

    /// <summary>Kills the server's whole process tree; a world save is given up.</summary>
    public void Kill()
    {
        // Kill also counts as a requested stop, so the exit it causes does not set a crash
        // problem.
        stopping = true;
        try
        {
            process?.Kill(true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Restarts it once it has stopped.</summary>
    public async Task RestartAsync()
    {
        await StopAsync();
        await StartAsync();
    }

    private void Keep(string text)
    {
        lock (lines)
        {
            lines.Add(text);
            if (lines.Count > MaxLines)
            {
                // Only the newest 2000 lines are kept; for example, at 2001 lines the oldest one
                // is dropped.
                lines.RemoveRange(0, lines.Count - MaxLines);
            }
        }

        // Listeners are raised outside the lock, so a handler that reads Lines cannot deadlock.
        line?.Invoke(text);
    }

    private void FireStep(Step step)
    {
        Install = step;
        changed?.Invoke();
    }

    private void PublishNow() => changed?.Invoke();
}
