/*
 * Describes each hostable server kind and installs one into a HostedServer's folder.
 * GameVersionsAsync starts from the version store's releases and, for Paper, Purpur and Fabric,
 * keeps only those the project also lists. InstallAsync clears Installed, reads the game's version
 * JSON, downloads the Java runtime it names, then fetches or builds the server by kind, recording
 * Launch and JavaComponent. Installed becomes true only at the end. Forge and NeoForge go through
 * InstallForgeAsync, which runs their installer with that Java. Progress is one 0–1 scale: Java
 * fills 0.05–0.5 and the server 0.5–0.95.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Midnight.Launcher.Minecraft;
using Midnight.Launcher.Net;

namespace Midnight.Launcher.Hosting;

/// <summary>
/// The server programs a player can host, where each one is downloaded from, what add-ons it takes, and how it is
/// installed into a server's folder together with the Java it runs on.
/// </summary>
public static class ServerSoftware
{
    /// <summary>
    /// Base addresses the version lookups and downloads build their URLs on. ServerJar is the file
    /// name each jar-downloading kind writes into the server folder.
    /// </summary>
    public const string PaperApi = "https://api.papermc.io/v2/projects/paper";
    public const string PurpurApi = "https://api.purpurmc.org/v2/purpur";
    public const string FabricMeta = "https://meta.fabricmc.net/v2/versions";
    public const string ServerJar = "server.jar";

    public static readonly IReadOnlyList<ServerKind> All = Enum.GetValues<ServerKind>();

    /// <summary>
    /// The enum name serves as the shown title and as the label in progress messages and errors.
    /// </summary>
    public static string Title(ServerKind kind) => kind.ToString();

    /// <summary>
    /// The default arm covers Vanilla.
    /// </summary>
    public static string About(ServerKind kind) => kind switch
    {
        ServerKind.Paper => "Fast and stable, takes plugins. The usual choice.",
        ServerKind.Purpur => "Paper with more settings to play with; takes plugins.",
        ServerKind.Fabric => "Takes Fabric mods, for a modded world everyone joins with the same mods.",
        ServerKind.NeoForge => "Takes NeoForge mods, for big modpacks on newer versions.",
        ServerKind.Forge => "Takes Forge mods, for modpacks on older versions.",
        _ => "The plain game's own server, nothing added.",
    };

    /// <summary>
    /// Vanilla matches neither test, so AddonFolder gives "mods" for it.
    /// </summary>
    public static bool TakesPlugins(ServerKind kind) => kind is ServerKind.Paper or ServerKind.Purpur;
    public static bool TakesMods(ServerKind kind) => kind is ServerKind.Fabric or ServerKind.NeoForge or ServerKind.Forge;

    /// <summary>The folder in a server's folder its add-ons go in.</summary>
    public static string AddonFolder(ServerKind kind) => TakesPlugins(kind) ? "plugins" : "mods";

    /// <summary>The Modrinth loader tags of add-ons this software runs.</summary>
    public static string[] ModrinthLoaders(ServerKind kind) => kind switch
    {
        ServerKind.Paper => ["paper", "spigot", "bukkit"],
        ServerKind.Purpur => ["purpur", "paper", "spigot", "bukkit"],
        ServerKind.Fabric => ["fabric"],
        ServerKind.NeoForge => ["neoforge"],
        ServerKind.Forge => ["forge"],
        _ => [],
    };

    /// <summary>The loader kind the version store uses for a modded server.</summary>
    private static string LoaderKind(ServerKind kind) => ModLoaders.All[kind switch { ServerKind.Forge => 1, ServerKind.NeoForge => 2, _ => 0 }];

    /// <summary>The game versions this software can run, newest first.</summary>
    public static async Task<List<string>> GameVersionsAsync(ServerKind kind, VersionStore versions, CancellationToken ct)
    {
        // Only manifest entries of type "release" are kept, in the manifest's order. The filters
        // below preserve that order.
        var releases = (await versions.GetManifestAsync(ct)).Where(static v => v.Type == "release").Select(static v => v.Id).ToList();
        switch (kind)
        {
            case ServerKind.Paper:
            case ServerKind.Purpur:
                // Paper and Purpur answer with a "versions" array of strings. If that array is
                // missing, the whole chain yields null and an empty set is used, so no release is
                // offered.
                var listed = (await Http.GetJsonAsync(kind == ServerKind.Paper ? PaperApi : PurpurApi, Title(kind) + " versions", ct))["versions"]?.AsArray()
                    .Select(static v => v!.GetValue<string>()).ToHashSet() ?? [];
                return releases.Where(listed.Contains).ToList();
            case ServerKind.Fabric:
                // Fabric's supported game versions come from the version store rather than a
                // direct request.
                var fabric = await versions.GetFabricGameVersionsAsync(ct);
                return releases.Where(fabric.Contains).ToList();
            default:
                // Vanilla, Forge and NeoForge offer every release unfiltered.
                return releases;
        }
    }

    /// <summary>
    /// Puts the software into the server's folder and its Java runtime into the launcher's, then records how to
    /// start it: <see cref="HostedServer.Launch"/>, <see cref="HostedServer.JavaComponent"/> and Installed.
    /// </summary>
    public static async Task InstallAsync(HostedServer server, MidnightPaths paths, VersionStore versions, IProgress<Step> progress, CancellationToken ct)
    {
        // Cleared first, so a throw anywhere below leaves the server marked not installed.
        server.Installed = false;
        Directory.CreateDirectory(server.Folder);
        // This one JSON supplies the required Java (through VersionInfo) and, for Vanilla, the
        // server download.
        var game = await versions.GetGameJsonAsync(server.GameVersion, ct);
        var info = VersionInfo.FromJson(game);

        progress.Report(new Step("Preparing Java " + info.JavaMajor, 0.05));
        var runtimes = new JavaRuntimes(paths);
        // Plans the runtime's downloads plus the executables and links that Finish handles once
        // the files are on disk.
        var (items, executables, links) = await runtimes.PlanAsync(info.JavaComponent, ct);
        await new Downloader().RunAsync(items, Fraction(progress, "Downloading Java " + info.JavaMajor, 0.05, 0.5), ct);
        JavaRuntimes.Finish(executables, links);
        // Recorded so the server is later started on this same runtime component.
        server.JavaComponent = info.JavaComponent;

        var jar = Path.Combine(server.Folder, ServerJar);
        var fetch = Fraction(progress, "Downloading " + Title(server.Kind) + " " + server.GameVersion, 0.5, 0.95);
        switch (server.Kind)
        {
            case ServerKind.Vanilla:
                // A version JSON without downloads.server stops the install with an error. A
                // missing size is passed as 0 and a missing sha1 as null.
                var download = game["downloads"]?["server"] as JsonObject ?? throw new LauncherException($"Minecraft {server.GameVersion} has no server of its own.");
                await new Downloader().RunAsync([new DownloadItem(download["url"]!.GetValue<string>(), jar,
                    download["size"]?.GetValue<long>() ?? 0, download["sha1"]?.GetValue<string>())], fetch, ct);
                server.Launch = ServerJar;
                break;
            case ServerKind.Paper:
                var builds = (await Http.GetJsonAsync($"{PaperApi}/versions/{server.GameVersion}/builds", "Paper builds", ct))["builds"]?.AsArray();
                // Uses the last build in Paper's list. An empty or missing list throws.
                var build = builds?.LastOrDefault() ?? throw new LauncherException($"Paper has no build for {server.GameVersion}.");
                // The build's "application" entry gives the file name for the URL and the sha256
                // handed to the download item.
                var application = build["downloads"]!["application"]!;
                await new Downloader().RunAsync([new DownloadItem(
                    $"{PaperApi}/versions/{server.GameVersion}/builds/{build["build"]}/downloads/{application["name"]}", jar)
                    { Sha256 = application["sha256"]?.GetValue<string>() }], fetch, ct);
                server.Launch = ServerJar;
                break;
            case ServerKind.Purpur:
                // The old jar is removed before downloading, and this download carries no size or
                // hash.
                File.Delete(jar);
                await new Downloader().RunAsync([new DownloadItem($"{PurpurApi}/{server.GameVersion}/latest/download", jar)], fetch, ct);
                server.Launch = ServerJar;
                break;
            case ServerKind.Fabric:
                // Picks a Fabric loader build for this game version, with no preferred loader
                // version (null).
                var loader = ModLoaders.Match(LoaderKind(server.Kind), server.GameVersion, null,
                    await versions.GetLoaderBuildsAsync(LoaderKind(server.Kind), server.GameVersion, ct))
                    ?? throw new LauncherException($"Fabric has no loader for {server.GameVersion}.");
                // Takes the first installer in Fabric's list marked stable. An entry without
                // "stable" counts as not stable.
                var installer = (await Http.GetJsonAsync($"{FabricMeta}/installer", "Fabric installers", ct)).AsArray()
                    .FirstOrDefault(static i => i?["stable"]?.GetValue<bool>() ?? false)?["version"]?.GetValue<string>()
                    ?? throw new LauncherException("Fabric lists no installer.");
                // The old jar is removed before the download, as for Purpur.
                File.Delete(jar);
                // Fabric's meta service serves a server jar built for this exact game, loader and
                // installer combination.
                await new Downloader().RunAsync([new DownloadItem(
                    $"{FabricMeta}/loader/{server.GameVersion}/{loader}/{installer}/server/jar", jar)], fetch, ct);
                server.Launch = ServerJar;
                break;
            default:
                // Forge, NeoForge and any kind not listed above run their installer with the Java
                // just downloaded. Launch may then be an "@" argument file rather than a jar.
                server.Launch = await InstallForgeAsync(server, paths, versions, runtimes.ExecutableOf(info.JavaComponent), ct);
                break;
        }
        // Reached only after every step above has succeeded.
        server.Installed = true;
        progress.Report(new Step("Installed", 1));
    }

    /// <summary>Runs the Forge or NeoForge installer in server mode; its start arguments end up in an argument file.</summary>
    private static async Task<string> InstallForgeAsync(HostedServer server, MidnightPaths paths, VersionStore versions, string java, CancellationToken ct)
    {
        // Forge maps to index 1 and NeoForge to index 2 of ModLoaders.All.
        var kind = LoaderKind(server.Kind);
        var loader = ModLoaders.Match(kind, server.GameVersion, null, await versions.GetLoaderBuildsAsync(kind, server.GameVersion, ct))
                     ?? throw new LauncherException($"{Title(server.Kind)} has no build for {server.GameVersion}.");
        var installer = await ForgeInstall.DownloadInstallerAsync(paths, kind, server.GameVersion, loader, ct);
        // No shell or window is used and output is redirected, so the installer runs silently with
        // the server folder as its working directory.
        var start = new ProcessStartInfo(java) { WorkingDirectory = server.Folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        // ArgumentList passes each item as one argument, so a server folder path containing spaces
        // stays intact.
        foreach (var arg in new[] { "-jar", installer, "--installServer", server.Folder }) start.ArgumentList.Add(arg);
        using (var process = Process.Start(start) ?? throw new LauncherException("Java could not be started for the installer."))
        {
            // Both streams are read to the end and discarded. Without draining, a full pipe buffer
            // could stall the installer and the wait below would not finish.
            _ = process.StandardOutput.ReadToEndAsync(ct);
            _ = process.StandardError.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct);
            // Any nonzero exit aborts the install; the installer's output is not shown.
            if (process.ExitCode != 0) throw new LauncherException($"The {Title(server.Kind)} installer failed.");
        }
        // Searches the whole libraries tree for this platform's argument file and uses the first
        // one found.
        var arguments = Directory.EnumerateFiles(Path.Combine(server.Folder, "libraries"), OperatingSystem.IsWindows() ? "win_args.txt" : "unix_args.txt", SearchOption.AllDirectories)
            .FirstOrDefault();
        // Stored as "@" plus a forward-slash path relative to the server folder, for example
        // "@libraries/x/unix_args.txt", which Java reads as an argument file.
        if (arguments is not null) return "@" + Path.GetRelativePath(server.Folder, arguments).Replace('\\', '/');
        // Older builds leave a runnable jar instead of an argument file.
        return Directory.EnumerateFiles(server.Folder, "*.jar").Select(Path.GetFileName)
                   .FirstOrDefault(static n => n!.Contains("forge", StringComparison.OrdinalIgnoreCase) && !n.Contains("installer", StringComparison.OrdinalIgnoreCase))
               ?? throw new LauncherException($"The {Title(server.Kind)} installer left nothing to start.");
    }

    /// <summary>
    /// Maps a download's Done/Total onto the from–to span. For example, from 0.05 to 0.5 with 30 of
    /// 60 done reports 0.05 + 0.45 × 0.5 = 0.275. A zero Total reports the starting value.
    /// </summary>
    private static IProgress<DownloadProgress> Fraction(IProgress<Step> progress, string status, double from, double to) =>
        new Progress<DownloadProgress>(p => progress.Report(new Step(status, from + (to - from) * (p.Total > 0 ? (double)p.Done / p.Total : 0))));
}
