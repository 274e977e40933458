using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Crypto;
using Midnight.Launcher.Net;

namespace Midnight.Launcher;

/// <summary>One file of a release: where to fetch it, its size and SHA-256, and the token the host wants, if any.</summary>
public sealed record ReleaseFile(string Url, long Size, string Sha256, string? Bearer = null);

/// <summary>What the release server offers now: the version, its description, and its files by path.</summary>
public sealed record ServicesRelease(string Version, JsonNode Release, IDictionary<string, ReleaseFile> Files);

/// <summary>Where releases come from: the services the player is signed in to.</summary>
public static class ReleaseSource
{
    public const string Route = "releases/latest";

    /// <summary>The services address and token to ask, or null while there is no session.</summary>
    public static Func<(string BaseUrl, string Token)?>? Services { get; set; }

    /// <summary>The current release, or null when no services session is there to ask.</summary>
    public static async Task<ServicesRelease?> LatestAsync(CancellationToken ct)
    {
        if (Services?.Invoke() is not { } services) return null;
        using var request = new HttpRequestMessage(HttpMethod.Get, services.BaseUrl.TrimEnd('/') + "/" + Route);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", services.Token);
        try
        {
            using var response = await Http.Client.SendAsync(request, ct);
            response.EnsureSuccessStatusCode();
            var json = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct)) as JsonObject
                       ?? throw new LauncherException("The release server sent no release.");
            var files = new Dictionary<string, ReleaseFile>(StringComparer.Ordinal);
            foreach (var (path, node) in json["files"]?.AsObject() ?? [])
                if (node is JsonObject f)
                    files[path] = new ReleaseFile(f["url"]!.GetValue<string>(), f["size"]?.GetValue<long>() ?? 0,
                        f["sha256"]?.GetValue<string>() ?? "", f["bearer"]?.GetValue<string>());
            return new ServicesRelease(json["version"]?.GetValue<string>() ?? throw new LauncherException("The release has no version."),
                json["release"] ?? new JsonObject(), files);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or InvalidOperationException
                                  || e is TaskCanceledException && !ct.IsCancellationRequested)
        {
            throw new LauncherException("The release server could not be reached.", e);
        }
    }
}

/// <summary>
/// The launcher replacing itself: finds a newer release for this platform, builds the new program from the
/// pieces it shares with the running one plus the ones it lacks, swaps it in and starts it.
/// </summary>
public static class LauncherUpdater
{
    /// <summary>Set in portable mode, where the program sits beside its data and is not replaced in place.</summary>
    public static bool Portable { get; set; }

    /// <summary>This machine's key in the release's launcher table, e.g. linux-x64.</summary>
    public static string PlatformKey =>
        (OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux") + "-" +
        System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    private static string Downloads(MidnightPaths paths) => Path.Combine(paths.Root, "updates");
    private static string AttemptMarker(MidnightPaths paths, string version) => Path.Combine(Downloads(paths), version + ".attempt");

    /// <summary>The newer release for this platform, or null when the running version is current or nothing is offered.</summary>
    public static async Task<LauncherUpdate?> CheckAsync(string current, CancellationToken ct = default)
    {
        var release = await ReleaseSource.LatestAsync(ct);
        if (release is null || Midnight.Versions.Compare(release.Version, current) <= 0) return null;
        if (release.Release["launcher"]?[PlatformKey] is not JsonObject entry) return null;
        if (entry["program"]?.GetValue<string>() is not { } programPath || !release.Files.TryGetValue(programPath, out var program)) return null;
        ReleaseFile? pieces = entry["pieces"]?.GetValue<string>() is { } piecesPath && release.Files.TryGetValue(piecesPath, out var p) ? p : null;
        return new LauncherUpdate(release.Version, program.Url, program.Size, program.Sha256,
            release.Release["notes"]?.GetValue<string>() ?? "", program.Bearer, program, pieces);
    }

    /// <summary>A self-update to this version was tried here and the old version is still the one running.</summary>
    public static bool FailedBefore(MidnightPaths paths, string version) => File.Exists(AttemptMarker(paths, version));

    /// <summary>Removes downloads of other versions, and the attempt marker of the version now running (it worked).</summary>
    public static void CleanOldDownloads(MidnightPaths paths, string current)
    {
        var folder = Downloads(paths);
        if (!Directory.Exists(folder)) return;
        foreach (var dir in Directory.EnumerateDirectories(folder))
            try { Directory.Delete(dir, true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        try { File.Delete(AttemptMarker(paths, current)); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Downloads and verifies the new program, puts it in place of the running one and starts it, which waits for
    /// this process to leave. False when this copy cannot replace itself (portable, macOS, no program path).
    /// </summary>
    public static async Task<bool> InstallAsync(LauncherUpdate update, MidnightPaths paths, IProgress<double> progress, CancellationToken ct = default)
    {
        var running = Environment.ProcessPath;
        if (Portable || OperatingSystem.IsMacOS() || running is null) return false;

        var folder = Path.Combine(Downloads(paths), update.Version);
        Directory.CreateDirectory(folder);
        var fresh = Path.Combine(folder, Path.GetFileName(running));
        if (update.PieceListFile is { } listFile && update.Program is { } program)
            await PieceUpdate.BuildAsync(running, fresh, program, listFile, progress, ct);
        else
            await new Downloader().RunAsync([new DownloadItem(update.Url, fresh, update.Size) { Sha256 = update.Sha256, Bearer = update.Bearer }],
                new Progress<DownloadProgress>(p => progress.Report(p.Total > 0 ? (double)p.Done / p.Total : 0)), ct);
        if (!Pieces.FileSha256(fresh).Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new LauncherException("The downloaded update did not match its checksum, so it was not installed.");

        File.WriteAllText(AttemptMarker(paths, update.Version), DateTime.UtcNow.ToString("O"));
        // The running file is moved aside, not deleted: a running program can be renamed but not overwritten.
        File.Move(running, running + PieceUpdate.OldSuffix, overwrite: true);
        File.Copy(fresh, running, overwrite: true);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(running, File.GetUnixFileMode(running + PieceUpdate.OldSuffix));
        var start = new ProcessStartInfo(running) { UseShellExecute = false };
        start.ArgumentList.Add(PieceUpdate.AfterFlag);
        start.ArgumentList.Add(Environment.ProcessId.ToString());
        foreach (var arg in Environment.GetCommandLineArgs().Skip(1)) start.ArgumentList.Add(arg);
        Process.Start(start);
        progress.Report(1);
        return true;
    }
}

/// <summary>
/// The piece-wise side of an update: the new program is assembled from the chunks (<see cref="Pieces"/>) it
/// shares with the old one and the ones fetched by range, and the new process waits for the old one to leave.
/// </summary>
public static class PieceUpdate
{
    public const string AfterFlag = "--after-update";
    public const string OldSuffix = ".old";

    internal static async Task BuildAsync(string running, string target, ReleaseFile program, ReleaseFile listFile, IProgress<double> progress, CancellationToken ct)
    {
        var listPath = target + ".pieces";
        await new Downloader().RunAsync([new DownloadItem(listFile.Url, listPath, listFile.Size) { Sha256 = listFile.Sha256, Bearer = listFile.Bearer }], null, ct);
        var list = PieceList.Parse(await File.ReadAllTextAsync(listPath, ct));

        // Chunks of the running program by hash, so every piece it already holds is copied rather than fetched.
        var have = new Dictionary<string, Piece>();
        await using (var old = File.OpenRead(running))
            foreach (var piece in Pieces.Split(old)) have.TryAdd(piece.Hash, piece);

        await using var oldFile = File.OpenRead(running);
        await using var output = File.Create(target);
        long done = 0;
        foreach (var piece in list.Items)
        {
            var buffer = new byte[piece.Length];
            if (have.TryGetValue(piece.Hash, out var local) && local.Length == piece.Length)
            {
                oldFile.Position = local.Offset;
                await oldFile.ReadExactlyAsync(buffer, ct);
            }
            else
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, program.Url);
                request.Headers.Range = new RangeHeaderValue(piece.Offset, piece.Offset + piece.Length - 1);
                if (program.Bearer is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", program.Bearer);
                using var response = await Http.Client.SendAsync(request, ct);
                response.EnsureSuccessStatusCode();
                buffer = await response.Content.ReadAsByteArrayAsync(ct);
            }
            if (Pieces.Hash(buffer) != piece.Hash)
                throw new LauncherException("A piece of the update did not match its checksum.");
            await output.WriteAsync(buffer, ct);
            done += piece.Length;
            progress.Report(list.Size > 0 ? (double)done / list.Size : 0);
        }
    }

    /// <summary>The process id after <see cref="AfterFlag"/>, once that process has exited (or 30 s passed); null for a plain start.</summary>
    public static int? WaitForPrevious(string[] args)
    {
        var at = Array.IndexOf(args, AfterFlag);
        if (at < 0 || at + 1 >= args.Length || !int.TryParse(args[at + 1], out var pid)) return null;
        try
        {
            using var previous = Process.GetProcessById(pid);
            previous.WaitForExit(TimeSpan.FromSeconds(30));
        }
        catch (ArgumentException) { /* already gone */ }
        return pid;
    }

    public static void WriteRestartLog(string folder, string text)
    {
        try
        {
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "restart.log"), text);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Deletes the program the last update moved aside.</summary>
    public static void CleanLeftovers()
    {
        if (Environment.ProcessPath is not { } running) return;
        try { File.Delete(running + OldSuffix); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>On Linux, makes the launcher findable from the desktop: an application entry that starts this program.</summary>
public static class LauncherInstaller
{
    public static void Install()
    {
        if (!OperatingSystem.IsLinux() || Environment.ProcessPath is not { } program) return;
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "applications");
            var entry = Path.Combine(folder, "midnight-launcher.desktop");
            var text = $"[Desktop Entry]\nType=Application\nName=Midnight Launcher\nExec=\"{program}\" %U\nTerminal=false\nCategories=Game;\n";
            if (File.Exists(entry) && File.ReadAllText(entry) == text) return;
            Directory.CreateDirectory(folder);
            File.WriteAllText(entry, text);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>
/// Copies of the settings, the instance list and the sealed accounts file, encrypted for this machine, kept so a
/// broken setup can be put back. The newest ten are kept.
/// </summary>
public static class RecoverySnapshots
{
    private const int Keep = 10;

    public static string Folder(MidnightPaths paths) => Path.Combine(paths.Root, "recovery");

    public static void Capture(MidnightPaths paths)
    {
        var snapshot = new JsonObject
        {
            ["taken"] = DateTime.UtcNow,
            ["settings"] = File.Exists(paths.SettingsFile) ? File.ReadAllText(paths.SettingsFile) : null,
            ["accounts"] = File.Exists(paths.AccountsFile) ? Convert.ToBase64String(File.ReadAllBytes(paths.AccountsFile)) : null,
            ["instances"] = new JsonArray(Directory.Exists(paths.Instances)
                ? Directory.EnumerateFiles(paths.Instances, "instance.json", SearchOption.AllDirectories)
                    .Select(f => (JsonNode)new JsonObject { ["path"] = Path.GetRelativePath(paths.Root, f), ["json"] = File.ReadAllText(f) }).ToArray()
                : []),
        };
        var folder = Folder(paths);
        Directory.CreateDirectory(folder);
        var sealedBytes = SnapshotCipher.Protect(System.Text.Encoding.UTF8.GetBytes(snapshot.ToJsonString()), MachineIdentity.Identity());
        Json.WriteAtomically(Path.Combine(folder, $"snapshot-{DateTime.UtcNow:yyyyMMdd-HHmmss}.bin"), sealedBytes);
        foreach (var old in Directory.GetFiles(folder, "snapshot-*.bin").OrderByDescending(f => f, StringComparer.Ordinal).Skip(Keep))
            File.Delete(old);
    }
}
