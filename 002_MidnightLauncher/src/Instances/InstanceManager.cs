/*
 * Keeps launcher instances on disk as one folder each under the instances root, each folder
 * holding an instance.json that List reads and Save writes. Create turns the display name into a
 * unique folder name, creates the game directory and saves. EnsureDefault, Rename and
 * DuplicateAsync build on Create and Save. Deletion takes two steps: PlanDelete lists what will be
 * removed or kept, with sizes, and DeleteAsync then moves kept entries aside and deletes the rest.
 * Instances are re-read from disk on every List or Get call, so nothing is cached between calls.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Midnight.Launcher.Instances;

/// <summary>Creates, renames, duplicates and deletes instances. Fires <see cref="Changed"/> after any mutation.</summary>
public sealed partial class InstanceManager(MidnightPaths paths)
{
    private const string InstanceFile = "instance.json";

    /// <summary>
    /// Raised by every Save and at the end of DeleteAsync, so Create, Rename and DuplicateAsync
    /// raise it through Save; DuplicateAsync raises it twice, once in Create and once after copying
    /// settings.
    /// </summary>
    public event Action? Changed;

    public IReadOnlyList<Instance> List()
    {
        var result = new List<Instance>();
        if (!Directory.Exists(paths.Instances)) return result;

        // Folders whose instance.json reads back as null are skipped. Id and Folder come from the
        // directory itself, not from the JSON, so the folder name is the identity.
        foreach (var dir in Directory.GetDirectories(paths.Instances))
        {
            var inst = Json.Read<Instance>(Path.Combine(dir, InstanceFile));
            if (inst is null) continue;
            inst.Folder = dir;
            inst.Id = Path.GetFileName(dir);
            result.Add(inst);
        }
        // Newest first: the sort uses LastPlayed and falls back to Created for instances that were
        // never played.
        return result.OrderByDescending(i => i.LastPlayed ?? i.Created).ToList();
    }

    /// <summary>
    /// A null id returns null without scanning; otherwise the whole folder is re-read on each call.
    /// </summary>
    public Instance? Get(string id) => id is null ? null : List().FirstOrDefault(i => i.Id == id);

    public void Save(Instance instance)
    {
        // Defaults are filled only when null, so explicit values, including any set by the user,
        // are kept.
        instance.MemoryMb ??= 4096;
        instance.AfterLaunch ??= AfterLaunch.Minimize;
        Json.Write(Path.Combine(instance.Folder, InstanceFile), instance);
        Changed?.Invoke();
    }

    /// <summary>Returns the first instance, creating a vanilla one if none exists yet (fresh install).</summary>
    public Instance EnsureDefault()
    {
        var all = List();
        // When instances exist, the first in List order is returned, which is the most recently
        // played or created one.
        if (all.Count > 0) return all[0];

        var inst = Create(Branding.Current.DefaultInstanceName, global::Midnight.Launcher.Midnight.ClientMod.GameVersion, LoaderIds.Vanilla, midnight: true, icon: Branding.Current.DefaultIconId);

        // Migrate an existing .minecraft layout, if any, so the user keeps their mods/saves.
        if (Directory.Exists(Path.Combine(paths.Root, Branding.Current.LegacyDirName))
            || Directory.Exists(Path.Combine(paths.Root, "saves")))
        {
            inst.GameDirOverride = paths.Root;   // old launchers ran from .minecraft itself
            Save(inst);
        }
        return inst;
    }

    public Instance Create(string name, string gameVersion, string? loader, bool midnight, string icon, string? modLoader = null)
    {
        name = Trim(name);
        // The id is fixed here from the trimmed name and Rename never changes it. For example, "My
        // Pack!" becomes "my-pack", or "my-pack-2" if that folder already exists.
        var id = Slug(name);
        // ModLoader is stored only when a loader is set and the mod loader is not Fabric.
        var inst = new Instance
        {
            Id = id,
            Name = name,
            GameVersion = gameVersion,
            Loader = loader,
            ModLoader = loader is null || modLoader == LoaderIds.Fabric ? null : modLoader,
            MidnightClient = midnight,
            Icon = icon,
            Folder = Path.Combine(paths.Instances, id)
        };
        Directory.CreateDirectory(inst.GameDir);
        Save(inst);
        return inst;
    }

    public void Rename(Instance instance, string name)
    {
        // Only the display name changes. The id and folder stay as they are.
        instance.Name = Trim(name);
        Save(instance);
    }

    /// <summary>
    /// Copies the source instance into a new one. Worlds, logs, crash reports and screenshots are not copied.
    /// </summary>
    public async Task<Instance> DuplicateAsync(Instance source, string name, IProgress<double>? progress, CancellationToken ct)
    {
        // The copy gets its own slug folder through Create. The remaining settings are copied
        // afterwards, which is why Save is called again.
        var dest = Create(name, source.GameVersion, source.Loader, source.MidnightClient, source.Icon, source.ModLoader);
        dest.MemoryMb = source.MemoryMb;
        dest.JavaPath = source.JavaPath;
        dest.JvmArguments = source.JvmArguments;
        dest.Width = source.Width;
        dest.Height = source.Height;
        dest.Fullscreen = source.Fullscreen;
        dest.Group = source.Group;
        Save(dest);

        // Each entry is matched against the first segment of the file's path relative to GameDir,
        // ignoring case, so only top-level folders are skipped. "saves/World/level.dat" is skipped
        // but "config/saves/x" is copied.
        var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "saves", "logs", "crash-reports", "screenshots", "_TMPFILE_DIR" };
        // ".tmp" and "session.lock" files are skipped at any depth. When GameDirOverride is set,
        // instance.json, icon.png and modpack.json sitting directly in the game directory are
        // skipped as well.
        var files = Directory.Exists(source.GameDir)
            ? Directory.EnumerateFiles(source.GameDir, "*", SearchOption.AllDirectories)
                .Where(f => !skip.Contains(Path.GetRelativePath(source.GameDir, f).Split(Path.DirectorySeparatorChar)[0]))
                .Where(f => !Path.GetFileName(f).Equals(".tmp", StringComparison.OrdinalIgnoreCase))
                .Where(f => !Path.GetFileName(f).Equals("session.lock", StringComparison.OrdinalIgnoreCase))
                .Where(f => !(source.GameDirOverride is { } && Path.GetDirectoryName(f) == source.GameDir && Path.GetFileName(f) is "instance.json" or "icon.png" or "modpack.json"))
                .ToList()
            : [];
        // Files are grouped by the same top-level segment before they are handed to Interleave.
        files = Together.Interleave(files.GroupBy(f => Path.GetRelativePath(source.GameDir, f).Split(Path.DirectorySeparatorChar)[0], StringComparer.OrdinalIgnoreCase)
            .Select(static group => (IReadOnlyList<string>)group.ToList()).ToArray());
        int done = 0;
        // Progress is the count of finished files divided by the total; for example, 50 of 200
        // reports 0.25. An empty list never reports, so there is no division by zero. Interlocked
        // keeps the count correct if callbacks overlap.
        await Together.RunAsync(files, async (file, token) =>
        {
            var target = Path.Combine(dest.GameDir, Path.GetRelativePath(source.GameDir, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // FileShare.ReadWrite lets a file be copied even while another process has it open for
            // writing.
            await using var input = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            await using var output = File.Create(target);
            await input.CopyToAsync(output, token);
            progress?.Report(Interlocked.Increment(ref done) / (double)files.Count);
        }, ct);
        return dest;
    }

    /// <summary>What deleting would actually do, sizes included, so the dialog can show checkboxes and totals.</summary>
    public DeletePlan PlanDelete(Instance instance, bool keepWorlds, bool keepScreenshots)
    {
        var removed = new List<(string Path, long Size)>();
        var kept    = new List<(string Path, long Size)>();

        // The instance folder: instance.json, icon — always removed (shared with nothing).
        var folder = instance.GameDirOverride is { } ? instance.Folder : instance.Folder;
        // Every top-level entry of the instance folder starts out in the removed list, with its
        // size.
        if (Directory.Exists(folder))
            foreach (var entry in Directory.EnumerateFileSystemEntries(folder)) removed.Add((entry, SizeOf(entry)));

        // Game files are only ours to delete when they have their own folder (not when the user pointed
        // the instance at an existing launcher folder that other things may live in).
        if (instance.GameDirOverride is null && Directory.Exists(instance.GameDir))
        {
            // GameDir is taken out as one whole entry so its children can be sorted one by one
            // below, which lets saves or screenshots be kept.
            removed.RemoveAll(r => r.Path == instance.GameDir);
            foreach (var entry in Directory.EnumerateFileSystemEntries(instance.GameDir))
            {
                var name = Path.GetFileName(entry);
                (keepWorlds && name == "saves" || keepScreenshots && name == "screenshots" ? kept : removed).Add((entry, SizeOf(entry)));
            }
        }

        // Kept entries go to saved-worlds under a name made from the id and the local date and
        // time. The value is null when nothing is kept.
        var keep = kept.Count > 0
            ? Path.Combine(paths.Root, "saved-worlds", $"{instance.Id}-{DateTime.Now:yyyyMMdd-HHmmss}")
            : null;
        return new DeletePlan(instance, removed, kept, keep);
    }

    /// <summary>Moves what the plan keeps out of the way, then deletes what it removes.</summary>
    public async Task DeleteAsync(DeletePlan plan)
    {
        if (plan.KeptTo is { } keep)
        {
            Directory.CreateDirectory(keep);
            foreach (var (path, _) in plan.Kept) Directory.Move(path, Path.Combine(keep, Path.GetFileName(path)));
        }
        await Task.Run(() =>
        {
            foreach (var (path, _) in plan.Removed)
            {
                if (!path.StartsWith(paths.Instances, StringComparison.OrdinalIgnoreCase)) continue; // never delete outside our folder
                // Existence is checked again at delete time, so entries that disappeared after
                // planning are skipped.
                if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
                else if (File.Exists(path)) File.Delete(path);
            }
            // empty shell left in the instances folder
            var gameDir = plan.Instance.GameDir;
            // The game directory is removed only when it has no override, lies under the instances
            // root and is empty, for example when saves were moved out of it.
            if (plan.Instance.GameDirOverride is null && gameDir.StartsWith(paths.Instances, StringComparison.OrdinalIgnoreCase) && Directory.Exists(gameDir) && !Directory.EnumerateFileSystemEntries(gameDir).Any())
                Directory.Delete(gameDir);
            if (Directory.Exists(plan.Instance.Folder) && !Directory.EnumerateFileSystemEntries(plan.Instance.Folder).Any())
                Directory.Delete(plan.Instance.Folder);
        });
        // Raised only after the background deletion has finished.
        Changed?.Invoke();
    }

    public static long SizeOf(string path)
    {
        // I/O and access errors make the whole result 0 rather than throwing, so a size can be
        // under-reported.
        try
        {
            if (File.Exists(path)) return new FileInfo(path).Length;
            if (Directory.Exists(path)) return Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Sum(static file => new FileInfo(file).Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return 0;
    }

    private static string Trim(string s)
    {
        s = s.Trim();
        if (s.Length == 0) s = "Instance";
        // Names are capped at 40 characters and trimmed again, so a cut that ends on a space
        // leaves no trailing space. A blank name becomes "Instance".
        return s.Length <= 40 ? s : s[..40].Trim();
    }

    private string Slug(string name)
    {
        // Each run of characters other than a-z and 0-9 becomes one hyphen, and hyphens at the
        // edges are trimmed. For example, "Cool Pack 2!" becomes "cool-pack-2".
        var slug = NonSlug().Replace(name.ToLowerInvariant(), "-").Trim('-');
        if (slug.Length == 0) slug = "instance";
        var candidate = slug;
        // Suffixes start at 2 and go up until a free folder name is found.
        for (int n = 2; Directory.Exists(Path.Combine(paths.Instances, candidate)); n++) candidate = $"{slug}-{n}";
        return candidate;
    }

    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex NonSlug();
}
