using System.Diagnostics;
using System.Text.Json.Nodes;
using Midnight.Launcher.Instances;

namespace Midnight.Launcher.Launch;

/// <summary>
/// One running game: its process, the log the launcher writes its output to, and who is playing. Output and Exited
/// are raised on the process's reader threads.
/// </summary>
public sealed class GameSession
{
    /// <summary>The file the client writes once it has loaded, holding its version.</summary>
    public const string LoadedFile = "loaded.json";

    private readonly Process _process;
    private readonly StreamWriter _log;
    private readonly object _gate = new();
    private DateTime? _ended;
    private int? _exitCode;
    private Action<int>? _exited;

    internal GameSession(Instance instance, Process process, string logPath, string playerName, string playerUuid, bool extra)
    {
        Instance = instance;
        _process = process;
        LogPath = logPath;
        PlayerName = playerName;
        PlayerUuid = playerUuid;
        Extra = extra;
        Started = DateTime.Now;
        ProcessId = process.Id;
        Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
        _log = new StreamWriter(new FileStream(logPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
        process.EnableRaisingEvents = true;
        process.OutputDataReceived += (_, e) => OnLine(e.Data);
        process.ErrorDataReceived += (_, e) => OnLine(e.Data);
        process.Exited += (_, _) => OnExited();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public Instance Instance { get; }
    public string LogPath { get; }
    public DateTime Started { get; }
    public TimeSpan Elapsed => (_ended ?? DateTime.Now) - Started;
    public bool Running => _ended is null;
    /// <summary>The game was ended by a stop request from outside (Ctrl+C or a terminate signal) rather than crashing.</summary>
    public bool Stopped => _exitCode is 130 or 143 or -1073741510;
    public int ProcessId { get; }
    public string PlayerName { get; }
    public string PlayerUuid { get; }
    /// <summary>A second copy of an instance that was already running.</summary>
    public bool Extra { get; }

    public event Action<string>? Output;

    /// <summary>Raised once with the exit code; a handler added after the exit is called at once.</summary>
    public event Action<int>? Exited
    {
        add
        {
            int? code;
            lock (_gate) { code = _exitCode; if (code is null) _exited += value; }
            if (code is { } c) value?.Invoke(c);
        }
        remove { lock (_gate) _exited -= value; }
    }

    private void OnLine(string? line)
    {
        if (line is null) return;
        lock (_log) { try { _log.WriteLine(line); } catch (ObjectDisposedException) { } }
        Output?.Invoke(line);
    }

    private void OnExited()
    {
        // The readers may still hold the last lines; waiting lets them reach the log first.
        _process.WaitForExit();
        Action<int>? handlers;
        int code;
        lock (_gate)
        {
            if (_exitCode is not null) return;
            try { code = _process.ExitCode; } catch (InvalidOperationException) { code = -1; }
            _ended = DateTime.Now;
            _exitCode = code;
            handlers = _exited;
            _exited = null;
        }
        lock (_log) _log.Dispose();
        _process.Dispose();
        handlers?.Invoke(code);
    }

    private string LoadedPath => Path.Combine(Instance.MidnightDir, LoadedFile);

    /// <summary>Whether the client has written its loaded file since this session started.</summary>
    public bool MidnightLoaded() => File.Exists(LoadedPath) && File.GetLastWriteTime(LoadedPath) >= Started.AddSeconds(-1);

    /// <summary>The client version from the loaded file, or null before it has loaded.</summary>
    public string? LoadedVersion()
    {
        if (!MidnightLoaded()) return null;
        try { return JsonNode.Parse(File.ReadAllText(LoadedPath))?["version"]?.GetValue<string>(); }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or InvalidOperationException) { return null; }
    }
}
