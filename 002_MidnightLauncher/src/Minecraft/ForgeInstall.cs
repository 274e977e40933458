using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json.Nodes;
using Midnight.Launcher.Net;

namespace Midnight.Launcher.Minecraft;

/// <summary>
/// Forge and NeoForge come as installers: a jar holding the loader's version json, its own libraries, and
/// processors that patch the game jar once. This reads the installer, unpacks what it carries, and runs the
/// client processors with Java.
/// </summary>
public static class ForgeInstall
{
    public const string ForgeMaven = "https://maven.minecraftforge.net/";
    public const string NeoForgeMaven = "https://maven.neoforged.net/releases/";
    private const string FinishedMarker = ".installed";

    private static bool IsNeoForge(string kind) => kind == ModLoaders.All[2];

    /// <summary>The installer's Maven coordinates and the repository that serves them.</summary>
    public static (string Coordinates, string Repository) InstallerOf(string kind, string gameVersion, string loader)
    {
        if (IsNeoForge(kind)) return ($"net.neoforged:neoforge:{loader}:installer", NeoForgeMaven);
        var full = loader.StartsWith(gameVersion + "-", StringComparison.Ordinal) ? loader : gameVersion + "-" + loader;
        return ($"net.minecraftforge:forge:{full}:installer", ForgeMaven);
    }

    /// <summary>Downloads the installer when it is not on disk yet, returning its path.</summary>
    public static async Task<string> DownloadInstallerAsync(MidnightPaths paths, string kind, string gameVersion, string loader, CancellationToken ct)
    {
        var (coordinates, repository) = InstallerOf(kind, gameVersion, loader);
        var path = Maven.PathOf(coordinates);
        var file = Path.Combine(paths.Libraries, path);
        if (!File.Exists(file))
            await new Downloader().RunAsync([new DownloadItem(repository + path, file)], null, ct);
        return file;
    }

    /// <summary>The loader's version json (saved under the given id) and the installer it came from.</summary>
    public static async Task<(JsonObject Json, string Installer)> VersionJsonAsync(MidnightPaths paths, string kind, string gameVersion, string loader, string id, CancellationToken ct)
    {
        var installer = await DownloadInstallerAsync(paths, kind, gameVersion, loader, ct);
        var saved = new VersionStore(paths).VersionJsonPath(id);
        if (File.Exists(saved) && JsonNode.Parse(await File.ReadAllTextAsync(saved, ct)) is JsonObject cached)
            return (cached, installer);

        JsonObject json;
        using (var zip = ZipFile.OpenRead(installer))
            json = Read(zip, "version.json") as JsonObject ?? throw new LauncherException("The loader installer holds no version description.");
        json["id"] = id;
        Json.WriteAtomically(saved, json.ToJsonString());
        return (json, installer);
    }

    public static bool Finished(MidnightPaths paths, string id) => File.Exists(Path.Combine(paths.Versions, id, FinishedMarker));

    private static JsonNode? Read(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name);
        if (entry is null) return null;
        using var reader = new StreamReader(entry.Open());
        return JsonNode.Parse(reader.ReadToEnd());
    }

    /// <summary>Copies the libraries the installer carries (its maven folder) into the library folder.</summary>
    public static void Unpack(VersionInfo v, MidnightPaths paths)
    {
        using var zip = ZipFile.OpenRead(v.Installer);
        foreach (var entry in zip.Entries.Where(static e => e.FullName.StartsWith("maven/", StringComparison.Ordinal) && e.Name.Length > 0))
        {
            var target = Path.GetFullPath(Path.Combine(paths.Libraries, entry.FullName["maven/".Length..]));
            if (!target.StartsWith(Path.GetFullPath(paths.Libraries), StringComparison.Ordinal)) continue;
            if (File.Exists(target) && new FileInfo(target).Length == entry.Length) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, true);
        }
    }

    /// <summary>Runs the installer's client processors once (they patch the game jar); later calls return at once.</summary>
    public static async Task FinishAsync(VersionInfo v, string java, string clientJar, MidnightPaths paths, IProgress<Step> progress, CancellationToken ct)
    {
        if (Finished(paths, v.Id)) return;
        progress.Report(new Step("Running the loader installer", 0.98));
        var work = Directory.CreateTempSubdirectory("midnight-forge-");
        try
        {
            JsonObject profile;
            var data = new Dictionary<string, string>
            {
                ["SIDE"] = "client", ["MINECRAFT_JAR"] = clientJar, ["MINECRAFT_VERSION"] = v.GameVersion,
                ["ROOT"] = paths.Root, ["INSTALLER"] = v.Installer, ["LIBRARY_DIR"] = paths.Libraries,
            };
            using (var zip = ZipFile.OpenRead(v.Installer))
            {
                profile = Read(zip, "install_profile.json") as JsonObject ?? throw new LauncherException("The loader installer holds no install profile.");
                foreach (var (key, node) in profile["data"]?.AsObject() ?? [])
                {
                    var value = node?["client"]?.GetValue<string>();
                    if (value is null) continue;
                    if (value.StartsWith('/'))
                    {
                        // A file inside the installer, handed to the processors as a path.
                        var target = Path.Combine(work.FullName, value.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        zip.GetEntry(value.TrimStart('/'))?.ExtractToFile(target, true);
                        value = target;
                    }
                    data[key] = value;
                }
            }

            // The processors' own libraries are listed in the profile, not in the version json.
            var libraries = new List<DownloadItem>();
            foreach (var lib in profile["libraries"]?.AsArray().OfType<JsonObject>() ?? [])
                if (lib["downloads"]?["artifact"] is JsonObject art && art["url"]?.GetValue<string>() is { Length: > 0 } url)
                    libraries.Add(new DownloadItem(url, Path.Combine(paths.Libraries, art["path"]!.GetValue<string>()),
                        art["size"]?.GetValue<long>() ?? 0, art["sha1"]?.GetValue<string>()));
            await new Downloader().RunAsync(libraries, null, ct);

            foreach (var processor in profile["processors"]?.AsArray().OfType<JsonObject>() ?? [])
            {
                if (processor["sides"] is JsonArray sides && !sides.Any(s => s?.GetValue<string>() == "client")) continue;
                await RunProcessorAsync(processor, java, paths, data, ct);
            }
            File.WriteAllText(Path.Combine(paths.Versions, v.Id, FinishedMarker), DateTime.UtcNow.ToString("O"));
        }
        finally
        {
            try { work.Delete(true); } catch (IOException) { }
        }
    }

    private static string Library(MidnightPaths paths, string coordinates) => Path.Combine(paths.Libraries, Maven.PathOf(coordinates));

    /// <summary>{KEY} takes a data value, [coordinates] a library path, 'text' its text.</summary>
    private static string Expand(string arg, MidnightPaths paths, Dictionary<string, string> data)
    {
        if (arg.StartsWith('[') && arg.EndsWith(']')) return Library(paths, arg[1..^1]);
        if (arg.StartsWith('{') && arg.EndsWith('}') && data.TryGetValue(arg[1..^1], out var value))
            return value.StartsWith('[') && value.EndsWith(']') ? Library(paths, value[1..^1])
                 : value.StartsWith('\'') && value.EndsWith('\'') ? value[1..^1] : value;
        return arg;
    }

    private static async Task RunProcessorAsync(JsonObject processor, string java, MidnightPaths paths, Dictionary<string, string> data, CancellationToken ct)
    {
        var jar = Library(paths, processor["jar"]!.GetValue<string>());
        string main;
        using (var zip = ZipFile.OpenRead(jar))
        using (var reader = new StreamReader(zip.GetEntry("META-INF/MANIFEST.MF")?.Open() ?? throw new LauncherException("A loader processor has no manifest.")))
            main = (await reader.ReadToEndAsync(ct)).Split('\n').Select(l => l.Trim())
                .FirstOrDefault(l => l.StartsWith("Main-Class:", StringComparison.Ordinal))?["Main-Class:".Length..].Trim()
                ?? throw new LauncherException("A loader processor names no main class.");
        var classpath = new List<string> { jar };
        classpath.AddRange(processor["classpath"]?.AsArray().Select(c => Library(paths, c!.GetValue<string>())) ?? []);

        var start = new ProcessStartInfo(java) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        start.ArgumentList.Add("-cp");
        start.ArgumentList.Add(string.Join(Path.PathSeparator, classpath));
        start.ArgumentList.Add(main);
        foreach (var arg in processor["args"]?.AsArray() ?? []) start.ArgumentList.Add(Expand(arg!.GetValue<string>(), paths, data));
        using var process = Process.Start(start) ?? throw new LauncherException("Java could not be started for the loader installer.");
        // Both streams are drained so a chatty processor never blocks on a full pipe.
        _ = process.StandardOutput.ReadToEndAsync(ct);
        var errors = process.StandardError.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);
        if (process.ExitCode != 0)
            throw new LauncherException("The loader installer failed: " + (await errors).Trim().Split('\n').LastOrDefault());
    }
}
