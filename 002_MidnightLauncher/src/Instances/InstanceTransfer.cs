/*
 * Moves instances between launcher installs and zip archives. FindOldLauncherInstances reads an
 * old install's manifest into ImportSource entries, and ImportAsync turns one of these into a new
 * instance through the manager, copying its content folders and loose files through
 * Together.RunAsync. ExportAsync writes the settings as instance.json and the content under game/
 * into a temporary file, which replaces the target only once the archive is complete.
 * ImportZipAsync reverses this: it creates and saves the instance from instance.json, then
 * extracts game/ entries that stay inside the game folder. The ContentFolders and ContentFiles
 * lists decide what all three transfers carry.
 */
using System;
using System.Collections.Generic;
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Midnight.Launcher.Minecraft;

namespace Midnight.Launcher.Instances
{
    /// <summary>
    ///     In- and export of instances by folder copy (no zip) and zip archives.
    /// </summary>
    public sealed class InstanceTransfer
    {
        // ─────────────── import / export by folder copy ───────────────

        /// <summary>The old install's data folder.</summary>
        public static string OldLauncherFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".MidnightLauncher");

        /// <summary>
        /// Creates and saves the new instances; only the instance methods use it, the static ones
        /// do not.
        /// </summary>
        private readonly InstanceManager manager;

        public InstanceTransfer(InstanceManager instances)
        {
            manager = instances;
        }

        /// <summary>
        ///     Lists the instances of an old <c>.MidnightLauncher</c> install, read from its
        ///     <c>old_instance_import.json</c>.
        /// </summary>
        public static List<ImportSource> FindOldLauncherInstances(string folder = null)
        {
            // A null folder falls back to the old install's data folder under ApplicationData.
            folder ??= OldLauncherFolder;
            var found = new List<ImportSource>();

            string file = Path.Combine(folder, "old_instance_import.json");
            // A missing manifest is not an error; it yields an empty list.
            if (!File.Exists(file))
                return found;

            try
            {
                // A root without an "instances" key yields nothing, while a non-array value makes
                // AsArray throw InvalidOperationException, which the catch below swallows; entries
                // found before such a failure are still returned.
                JsonArray instances = JsonNode.Parse(File.ReadAllText(file))?["instances"]?.AsArray() ?? new JsonArray();
                foreach (JsonNode entry in instances)
                {
                    string name = entry?["name"]?.GetValue<string>();
                    string installDir = entry?["installDir"]?.GetValue<string>();
                    string mcVersion = entry?["mcVersion"]?.GetValue<string>();
                    // Entries missing any of the three required strings are skipped one by one
                    // rather than failing the whole list.
                    if (name == null || installDir == null || mcVersion == null)
                        continue;
                    // installDir is resolved under the install's own instances folder, and entries
                    // whose folder is gone are dropped.
                    string gameFolder = Path.Combine(folder, "instances", installDir);
                    if (!Directory.Exists(gameFolder))
                        continue;
                    // The loader defaults to "vanilla"; loaderVersion may stay null.
                    found.Add(new ImportSource(name, gameFolder, mcVersion,
                        entry?["loader"]?.GetValue<string>() ?? "vanilla",
                        entry?["loaderVersion"]?.GetValue<string>(), ImportSource.External));
                }
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or IOException)
            {
                // Corrupt manifest simply yields nothing to import.
            }
            return found;
        }

        /// <summary>
        ///     Imports the folder of another instance manager as a new instance. <paramref name="loaderVersion"/>
        ///     replaces whatever loader version the source pinned; without it the instance gets no loader.
        /// </summary>
        public async Task<Instance> ImportAsync(ImportSource source, string loaderVersion, bool midnight, IProgress<double> progress, CancellationToken ct)
        {
            // The source's loader is kept only when a version is supplied. For example, a Fabric
            // source with loaderVersion null gives kind null, so the instance gets no loader and
            // no Midnight client flag.
            string kind = loaderVersion != null ? source.Kind : null;
            // The Midnight client flag needs both midnight and a Fabric kind, but the icon
            // switches to the Midnight client URL whenever midnight is true.
            var created = manager.Create(source.Name, source.GameVersion, kind != null ? loaderVersion : null,
                midnight && kind == ModLoaders.Fabric, midnight ? Download.MidnightClientUrl : Instance.DefaultIcon, kind);

            // Mods only come along when the source supports them and keeps its loader.
            var roots = new List<IReadOnlyList<string>>();
            foreach (string folder in ContentFolders)
            {
                // Mods are dropped when the source cannot use them or when its loader is being
                // discarded, since they would not load without it.
                if (folder == "mods" && (!source.ModsSupported || (source.Kind != null && kind == null)))
                    continue;
                string path = Path.Combine(source.Folder, folder);
                if (Directory.Exists(path))
                    roots.Add(Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).ToList());
            }
            // Loose files form the last root, and only those that exist.
            roots.Add(ContentFiles.Select(file => Path.Combine(source.Folder, file)).Where(File.Exists).ToList());

            List<string> files = Together.Interleave(roots.ToArray()).Where(file => !IsManagerData(source.Folder, file)).ToList();
            string created_dir = created.GameDir;
            int done = 0;
            await Together.RunAsync(files, async (file, token) =>
            {
                // Each file keeps its path relative to the source folder under the new game
                // folder.
                string target = Path.Combine(created_dir, Path.GetRelativePath(source.Folder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // FileShare.ReadWrite lets the copy open files that another process still holds
                // open for writing.
                await using (var input = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                await using (var output = File.Create(target))
                    await input.CopyToAsync(output, token);

                // Interlocked keeps the shared counter correct if the callback runs for several
                // files at once; progress is done divided by the file count.
                progress?.Report((double) Interlocked.Increment(ref done) / files.Count);
            }, ct);

            return created;
        }

        /// <summary>Folders an instance carries, relative to its game folder.</summary>
        public static readonly string[] ContentFolders =
        {
            "saves", "mods", "config", "resourcepacks", "shaderpacks", "screenshots", "schematics", "crash-reports", "XaeroWaypoints"
        };

        /// <summary>Loose files an instance carries, relative to its game folder.</summary>
        public static readonly string[] ContentFiles =
            { "options.txt", "optionsshaders.txt", "optionsof.txt", "servers.dat", "usernamecache.json", "launcher_profiles.json" };

        /// <summary>Whether a file under the source folder is launcher bookkeeping, not instance content.</summary>
        private static bool IsManagerData(string folder, string file)
        {
            // Separators are normalised to '/' so the prefix checks match on both Windows and Unix
            // paths.
            string relative = Path.GetRelativePath(folder, file).Replace('\\', '/');
            string name = Path.GetFileName(file);
            // Under instances/, names starting instance_, manifest_ or java_ count as bookkeeping.
            if (relative.StartsWith("instances/", StringComparison.OrdinalIgnoreCase) &&
                (name.StartsWith("instance_", StringComparison.OrdinalIgnoreCase) ||
                 name.StartsWith("manifest_", StringComparison.OrdinalIgnoreCase) ||
                 name.StartsWith("java_", StringComparison.OrdinalIgnoreCase)))
                return true;
            // Under launcher/, names starting state_, cache_ or session_ count as bookkeeping.
            return relative.StartsWith("launcher/", StringComparison.OrdinalIgnoreCase) &&
                   (name.StartsWith("state_", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("cache_", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("session_", StringComparison.OrdinalIgnoreCase));
        }

        // ──────────────────────────── zip transfer ────────────────────────────

        /// <summary>
        ///     Exports an instance to a zip archive, with its settings in <c>instance.json</c> and its content
        ///     under <c>game/</c>, compressed at the fastest level.
        /// </summary>
        public static async Task ExportAsync(Instance instance, string zipPath, bool includeWorlds, IProgress<double> progress, CancellationToken ct)
        {
            var ctx = new { includeWorlds };
            // The keys match what ImportZipAsync reads back; "version" is written but not read by
            // ImportZipAsync.
            var json = new JsonObject
            {
                ["version"] = 1, ["name"] = instance.Name, ["gameVersion"] = instance.GameVersion, ["loader"] = instance.Loader, ["modLoader"] = instance.ModLoader,
                ["midnight"] = instance.MidnightClient, ["icon"] = instance.Icon, ["memoryMb"] = instance.MemoryMb, ["jvm"] = instance.JvmArguments,
                ["width"] = instance.Width, ["height"] = instance.Height, ["fullscreen"] = instance.Fullscreen
            };

            // Only the known folders and loose files are exported.
            var files = new List<string>();
            // Without includeWorlds the saves folder is left out.
            foreach (string folder in ctx.includeWorlds ? ContentFolders : ContentFolders.Where(p => p != "saves"))
            {
                string path = Path.Combine(instance.GameDir, folder);
                if (Directory.Exists(path))
                    files.AddRange(Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories));
            }
            files.AddRange(ContentFiles.Select(file => Path.Combine(instance.GameDir, file)).Where(File.Exists));

            // Writing goes to zipPath plus ".saving", so a failed or cancelled export leaves any
            // existing archive at zipPath untouched.
            string temp = zipPath + ".saving";
            await using (var stream = File.Create(temp))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                // The metadata entry comes first and uses the default compression level.
                ZipArchiveEntry meta = archive.CreateEntry("instance.json");
                await using (var writer = new StreamWriter(meta.Open()))
                    await writer.WriteAsync(json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

                for (int i = 0; i < files.Count; i++)
                {
                    // Cancellation is checked before each file; the exception leaves the partial
                    // ".saving" file behind.
                    ct.ThrowIfCancellationRequested();
                    // Entry names use '/' whatever the host separator.
                    string relative = Path.GetRelativePath(instance.GameDir, files[i]).Replace('\\', '/');
                    ZipArchiveEntry entry = archive.CreateEntry("game/" + relative, CompressionLevel.Fastest);
                    await using var input = File.Open(files[i], FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    await using var output = entry.Open();
                    await input.CopyToAsync(output, ct);
                    progress?.Report((double) (i + 1) / files.Count);
                }
            }
            // The move happens only after the archive is disposed and flushed, and it overwrites
            // an older export.
            File.Move(temp, zipPath, true);
        }

        /// <summary>Imports an instance from a zip archive as a new instance.</summary>
        public async Task<Instance> ImportZipAsync(string zipPath, IProgress<double> progress, CancellationToken ct)
        {
            using ZipArchive archive = ZipFile.OpenRead(zipPath);
            // An archive without instance.json is rejected before anything is created.
            ZipArchiveEntry meta = archive.GetEntry("instance.json") ?? throw new LauncherException("Not a MidnightLauncher instance archive.");
            JsonNode json;
            using (var reader = new StreamReader(meta.Open()))
                json = JsonNode.Parse(await reader.ReadToEndAsync(ct));

            // A missing name falls back to "Imported", but a missing game version aborts the
            // import.
            string name = json?["name"]?.GetValue<string>() ?? "Imported";
            string gameVersion = json?["gameVersion"]?.GetValue<string>() ?? throw new LauncherException("The archive has no game version.");

            string mod_loader = json?["modLoader"]?.GetValue<string>();
            // An unrecognised loader is dropped to null, while the loader version is still passed
            // to Create below.
            if (mod_loader is { } loader && !Minecraft.ModLoaders.All.Contains(loader))
                mod_loader = null;

            // The Midnight flag requires no loader or Fabric and a true "midnight" value; an
            // absent value counts as false.
            var created = manager.Create(name, gameVersion,
                json?["loader"]?.GetValue<string>(), (mod_loader == null || mod_loader == ModLoaders.Fabric) && (json?["midnight"]?.GetValue<bool>() ?? false),
                json?["icon"]?.GetValue<string>() ?? Instance.DefaultIcon, mod_loader);
            // The optional settings are applied after Create, so Save below is needed to persist
            // them.
            created.MemoryMb = json?["memoryMb"]?.GetValue<int?>();
            created.JvmArguments = json?["jvm"]?.GetValue<string>();
            created.Width = json?["width"]?.GetValue<int?>();
            created.Height = json?["height"]?.GetValue<int?>();
            created.Fullscreen = json?["fullscreen"]?.GetValue<bool?>();
            manager.Save(created);

            string prefix = "game/";
            // Directory entries end in '/' and have an empty Name, so only files are kept.
            List<ZipArchiveEntry> content = archive.Entries.Where(e => e.FullName.StartsWith(prefix, StringComparison.Ordinal) && e.Name.Length > 0).ToList();

            // The trailing separator stops a sibling folder such as "GameDir2" from passing the
            // prefix check for "GameDir".
            string game_full = Path.GetFullPath(created.GameDir) + Path.DirectorySeparatorChar;

            for (int i = 0; i < content.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // GetFullPath resolves ".." segments before the containment check.
                string target = Path.GetFullPath(Path.Combine(created.GameDir, content[i].FullName.Substring(prefix.Length)));
                if (!target.StartsWith(game_full, StringComparison.Ordinal))
                    continue; // name escapes the instance folder — drop it.
                // The first path segment decides whether the entry belongs to a known content
                // folder or loose file, compared case-sensitively.
                string [] top = Path.GetRelativePath(created.GameDir, target).Split(Path.DirectorySeparatorChar);
                if (!ContentFolders.Contains(top[0]) && !ContentFiles.Contains(top[0]))
                    continue; // not instance content — clones must not inherit bookkeeping.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Existing files are overwritten.
                content[i].ExtractToFile(target, true);
                // Skipped entries also advance progress, since it counts by entry index.
                progress?.Report((double) (i + 1) / content.Count);
            }

            return created;
        }
    }
}
