/*
 * Installs a game version onto disk under the launcher's paths. InstallAsync resolves Java first,
 * downloading the bundled runtime unless a custom executable is given. It then fetches the client
 * jar, libraries, logging config, asset index and asset objects, and extracts native binaries from
 * the library jars. When the version has an installer it runs ForgeInstall, and it copies the
 * client jar to the classpath jar location when the two paths differ. Progress is reported in
 * fixed bands: Java 0–0.3, game files 0.3–0.6, assets 0.6–0.97, then natives and finishing up to
 * 1.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Midnight.Launcher.Net;
using System.IO.Compression;

namespace Midnight.Launcher.Minecraft;

public sealed class GameInstaller(MidnightPaths paths)
{
    public const string ResourcesUrl = "https://resources.download.minecraft.net/";

    /// <summary>
    /// The Java runtime manager works from the same paths as the installer.
    /// </summary>
    private readonly JavaRuntimes java = new(paths);
    public JavaRuntimes Java => java;

    public string ClientJar(VersionInfo v) => Path.Combine(paths.Versions, v.GameVersion, v.GameVersion + ".jar");
    /// <summary>
    /// ClientJar is keyed by GameVersion and ClasspathJar by JarId, so the two can name different
    /// files; InstallAsync copies one to the other when they do.
    /// </summary>
    public string ClasspathJar(VersionInfo v) => Path.Combine(paths.Versions, v.JarId, v.JarId + ".jar");
    public string NativesDir(VersionInfo v) => Path.Combine(paths.Versions, v.Id, "natives");
    /// <summary>
    /// Without a logging file id, the path falls back to the fixed name client-1.12.xml.
    /// </summary>
    public string LoggingConfig(VersionInfo v) => Path.Combine(paths.Assets, "log_configs",
        v.Logging?["file"]?["id"]?.GetValue<string>() ?? "client-1.12.xml");

    /// <summary>Libraries this version needs, including legacy native classifiers.</summary>
    public List<DownloadItem> Libraries(VersionInfo v)
    {
        var list = new List<DownloadItem>();
        foreach (var lib in v.Libraries)
        {
            if (!Rules.Allowed(lib["rules"] as JsonArray)) continue;
            // Only an explicit false skips a library; a missing flag counts as downloadable.
            if (lib["downloadable"]?.GetValue<bool>() == false) continue;

            string name = lib["name"].GetValue<string>();
            var art = lib["downloads"]?["artifact"] as JsonObject;
            if (art != null)
            {
                string rel = art["path"]?.GetValue<string>() ?? Maven.PathOf(name);
                string? url = art["url"]?.GetValue<string>();
                // An artifact without a URL is kept only for installer versions, with an empty
                // URL, so its path still reaches ExtractNatives while InstallAsync leaves it out
                // of the downloads.
                if (!string.IsNullOrEmpty(url) || v.Installer != null)
                    list.Add(new DownloadItem(url ?? string.Empty, Path.Combine(paths.Libraries, rel),
                        art["size"]?.GetValue<long>() ?? 0, art["sha1"]?.GetValue<string>()));
            }
            else if (lib["downloads"] == null)
            {
                // Libraries with no downloads block are fetched from their Maven path under their
                // own base URL or the default one.
                string baseUrl = lib["url"]?.GetValue<string>() ?? "https://libraries.minecraft.net/";
                if (!baseUrl.EndsWith('/')) baseUrl += '/';
                string rel = Maven.PathOf(name);
                list.Add(new DownloadItem(baseUrl + rel, Path.Combine(paths.Libraries, rel),
                    lib["size"]?.GetValue<long>() ?? 0, lib["sha1"]?.GetValue<string>()));
            }

            // Legacy natives classifier.
            string? nat = lib["natives"]?[Platform.OsName]?.GetValue<string>();
            // The OS classifier name has ${arch} filled in, e.g. "natives-windows-${arch}" becomes
            // "natives-windows-64" on a 64-bit OS, and is added only if the classifiers block has
            // that key.
            if (nat != null && lib["downloads"]?["classifiers"]?[nat.Replace("${arch}", Environment.Is64BitOperatingSystem ? "64" : "32")] is JsonObject cls)
                list.Add(new DownloadItem(cls["url"].GetValue<string>(), Path.Combine(paths.Libraries, cls["path"].GetValue<string>()),
                    cls["size"]?.GetValue<long>() ?? 0, cls["sha1"]?.GetValue<string>()));
        }
        return list;
    }

    /// <summary>Native binaries (.dll/.so/.dylib) from the native libraries, extracted into natives/.</summary>
    private void ExtractNatives(VersionInfo v)
    {
        string dir = NativesDir(v);
        Directory.CreateDirectory(dir);
        // A library counts as native when its file name contains "natives"; entries whose file was
        // never downloaded are skipped.
        foreach (var lib in Libraries(v).Where(l => IsNative(l.Path) && File.Exists(l.Path)))
        {
            using var zip = ZipFile.OpenRead(lib.Path);
            foreach (var entry in zip.Entries)
            {
                if (entry.FullName.StartsWith("META-INF", StringComparison.OrdinalIgnoreCase) || entry.FullName.EndsWith('/')) continue;
                string ext = Path.GetExtension(entry.Name).ToLowerInvariant();
                if (ext is not (".dll" or ".so" or ".dylib" or ".jnilib")) continue;
                // Entry.Name drops the folder part, so binaries from subfolders land flat in
                // natives/ and same-named files overwrite each other.
                string target = Path.Combine(dir, entry.Name);
                // A file of equal size already present is treated as up to date.
                if (File.Exists(target) && new FileInfo(target).Length == entry.Length) continue;
                try { entry.ExtractToFile(target, true); }
                catch (IOException) { /* in use by a running game — keep the existing one */ }
            }
        }
    }

    /// <summary>Downloads everything a version needs if it isn't already on disk.</summary>
    public async Task<string> InstallAsync(VersionInfo v, string? customJava, IProgress<Step> progress, CancellationToken ct)
    {
        var dl = new Downloader(8);
        // The executable path is known before any download, and InstallAsync returns it at the
        // end.
        string java = customJava ?? this.java.ExecutableOf(v.JavaComponent);

        if (customJava == null)
        {
            progress.Report(new Step("Preparing Java " + v.JavaMajor));
            // The runtime plan's trust and link data are applied by Finish only after its files
            // are downloaded.
            var (items, trust, links) = await this.java.PlanAsync(v.JavaComponent, ct);
            await dl.RunAsync(items, Sub(progress, "Downloading Java " + v.JavaMajor, 0, 0.3), ct);
            JavaRuntimes.Finish(trust, links);
        }
        else if (!File.Exists(customJava))
            throw new LauncherException("The chosen Java executable no longer exists.");

        progress.Report(new Step("Downloading Minecraft " + v.GameVersion, 0.3));

        if (v.Installer != null) ForgeInstall.Unpack(v, paths);

        var files = new List<DownloadItem>
        {
            new(v.ClientDownload["url"].GetValue<string>(), ClientJar(v),
                v.ClientDownload["size"].GetValue<long>(), v.ClientDownload["sha1"].GetValue<string>()),
        };
        // Entries with an empty URL (installer-provided libraries) are not downloaded.
        files.AddRange(Libraries(v).Where(l => !l.Url.Length.Equals(0)));

        var logging = v.Logging?["file"] as JsonObject;
        if (logging != null)
            files.Add(new DownloadItem(logging["url"].GetValue<string>(), LoggingConfig(v),
                logging["size"]?.GetValue<long>() ?? 0, logging["sha1"]?.GetValue<string>()));

        await dl.RunAsync(files, Sub(progress, "Downloading Minecraft " + v.GameVersion, 0.3, 0.6), ct);

        progress.Report(new Step("Downloading assets", 0.6));
        string indexFile = Path.Combine(paths.Assets, "indexes", v.AssetIndexId + ".json");
        // The index is fetched without progress reporting because it must be read before the asset
        // list exists.
        await dl.RunAsync([new DownloadItem(v.AssetIndex["url"].GetValue<string>(), indexFile,
            v.AssetIndex["size"]?.GetValue<long>() ?? 0, v.AssetIndex["sha1"]?.GetValue<string>())], null, ct);

        string indexText = await File.ReadAllTextAsync(indexFile, ct);
        var assetItems = new List<DownloadItem>();
        foreach (var (_, n) in JsonNode.Parse(indexText)!["objects"]!.AsObject())
        {
            string hash = n![AssetIndexEntry.Hash].GetValue<string>();
            // Objects are stored by the first two hash characters, e.g. a hash starting with 3f
            // goes to objects/3f/<hash>, and the same hash serves as the sha1.
            string rel = hash[..2] + "/" + hash;
            assetItems.Add(new DownloadItem(ResourcesUrl + rel, Path.Combine(paths.Assets, "objects", hash[..2], hash),
                n["size"].GetValue<long>(), hash));
        }
        // Only missing or wrong-size assets are queued; see Verify.
        await Verify(assetItems, dl, Sub(progress, "Downloading assets", 0.6, 0.97), ct);
        progress.Report(new Step("Extracting native libraries", 0.97));
        ExtractNatives(v);

        if (v.Installer != null)
        {
            await ForgeInstall.FinishAsync(v, java, ClientJar(v), paths, progress, ct);
        }

        // The copy happens only when the classpath jar is missing or its size differs from the
        // client jar.
        if (ClasspathJar(v) != ClientJar(v))
        {
            var dest = new FileInfo(ClasspathJar(v));
            if (!dest.Exists || dest.Length != new FileInfo(ClientJar(v)).Length)
            {
                Directory.CreateDirectory(dest.DirectoryName!);
                File.Copy(ClientJar(v), dest.FullName, true);
            }
        }
        progress.Report(new Step("Install complete", 1));
        return java;
    }

    /// <summary>Deletes every asset that fails verification and returns how many were removed.</summary>
    public async Task<int> VerifyAssetsAsync(VersionInfo v, CancellationToken ct)
    {
        string indexFile = Path.Combine(paths.Assets, "indexes", v.AssetIndexId + ".json");
        // With no index on disk nothing can be checked, so the count is 0.
        if (!File.Exists(indexFile))
            return 0;
        var index = JsonNode.Parse(await File.ReadAllTextAsync(indexFile, ct))!;
        int missing = 0;
        foreach (var (_, n) in index["objects"]!.AsObject())
        {
            ct.ThrowIfCancellationRequested();
            string hash = n![AssetIndexEntry.Hash].GetValue<string>();
            string file = Path.Combine(paths.Assets, "objects", hash[..2], hash);
            // Only files that exist and fail validation are deleted and counted; absent files are
            // left to the next install.
            if (File.Exists(file) && !Downloader.IsValid(new DownloadItem(string.Empty, file, n["size"].GetValue<long>(), hash)))
            {
                File.Delete(file); // re-download it
                missing++;
            }
        }
        return missing;
    }

    private static async Task Verify(List<DownloadItem> all, Downloader dl, IProgress<DownloadProgress> p, CancellationToken ct)
    {
        // The check is by size only; hashes are not compared here.
        var queue = all.Where(i => new FileInfo(i.Path) is { Exists: false } || new FileInfo(i.Path).Length != i.Size).ToList();
        await dl.RunAsync(queue, p, ct);
    }

    private static bool IsNative(string p) => Path.GetFileName(p).Contains("natives", StringComparison.OrdinalIgnoreCase);

    private static IProgress<DownloadProgress> Sub(IProgress<Step> step, string name, double from, double to) =>
        new Progress<DownloadProgress>(p =>
        {
            // Byte progress is preferred, then file count, else the step counts as done. E.g. for
            // the 0.6–0.97 band, half the bytes gives 0.6 + 0.37 × 0.5 = 0.785.
            double part = p.Total > 0 ? (double)p.Done / p.Total : p.TotalFiles > 0 ? (double)p.Files / p.TotalFiles : 1;
            part = Math.Clamp(part, 0, 1);
            // Sizes appear in the label only when a byte total is known.
            string label = p.Total > 0 ? $"{name} — {MB(p.Done)} / {MB(p.Total)}" : name;
            step.Report(new Step(label, from + (to - from) * part));
        });

    /// <summary>
    /// Values below 1 MiB print as whole KB, e.g. 524288 gives "512 KB"; larger ones print with one
    /// decimal, e.g. 1572864 gives "1.5 MB".
    /// </summary>
    private static string MB(long v) => v < 1_048_576 ? $"{v / 1024.0:0} KB" : $"{v / 1048576.0:0.#} MB";
}
