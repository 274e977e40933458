using System.Text.RegularExpressions;
using Midnight.Launcher.Content;

namespace Midnight.Launcher.Instances;

/// <summary>
/// Moves an instance to another game version or loader: a new instance is made for the target and the
/// picked parts of the old game folder are carried over. Mods are not copied but installed again in
/// the version Modrinth has for the target; the old instance is kept or, if not, removed with what was
/// left behind put aside.
/// </summary>
public static class VersionMove
{
    /// <summary>Where each part lives in a game folder; anything else there is <see cref="MovePart.OtherFiles"/>.</summary>
    static readonly (MovePart Part, string[] Names)[] Places =
    [
        (MovePart.Mods, ["mods"]), (MovePart.ResourcePacks, ["resourcepacks"]), (MovePart.Shaders, ["shaderpacks"]),
        (MovePart.Worlds, ["saves"]), (MovePart.MinecraftSettings, ["options.txt", "optionsof.txt", "optionsshaders.txt"]),
        (MovePart.Servers, ["servers.dat"]), (MovePart.MidnightSettings, ["midnight"]), (MovePart.ModSettings, ["config"]),
        (MovePart.Screenshots, ["screenshots"]), (MovePart.Replays, ["replay_recordings"]),
    ];

    /// <summary>Left with the old run and never carried over.</summary>
    static readonly string[] Never = ["logs", "crash-reports", "versions", "libraries", "assets", "natives"];

    /// <summary>The game folder's entries that make up a part.</summary>
    static List<string> EntriesOf(Instance instance, MovePart part)
    {
        if (!Directory.Exists(instance.GameDir)) return [];
        var all = Directory.EnumerateFileSystemEntries(instance.GameDir);
        if (part != MovePart.OtherFiles)
            return [.. all.Where(e => Places.First(p => p.Part == part).Names.Contains(Path.GetFileName(e), StringComparer.OrdinalIgnoreCase))];
        return [.. all.Where(e => !Places.Any(p => p.Names.Contains(Path.GetFileName(e), StringComparer.OrdinalIgnoreCase))
                                  && !Never.Contains(Path.GetFileName(e), StringComparer.OrdinalIgnoreCase))];
    }

    /// <summary>What the instance has of each part, with how many items and bytes; parts it has none of are left out.</summary>
    public static List<MoveItem> Parts(Instance instance)
    {
        var items = new List<MoveItem>();
        foreach (var part in Enum.GetValues<MovePart>())
        {
            var entries = EntriesOf(instance, part);
            // A folder counts its top-level items (worlds, packs, jars); a file counts as one.
            var count = entries.Sum(e => Directory.Exists(e) ? Directory.EnumerateFileSystemEntries(e).Count() : 1);
            if (count == 0) continue;
            var label = Regex.Replace(part.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
            items.Add(new MoveItem(part, label, count, entries.Sum(InstanceManager.SizeOf)));
        }
        return items;
    }

    /// <summary>
    /// Which of the instance's mods Modrinth has for the target game version and loader: found (file
    /// name and version), known but not out yet, and unknown to Modrinth (titles).
    /// </summary>
    public static async Task<ModLookup> LookUpModsAsync(Instance instance, string gameVersion, string loader, CancellationToken ct)
    {
        var manager = new ContentManager(instance);
        await manager.IdentifyAsync(ContentType.Mod, ct);
        var mods = manager.List(ContentType.Mod).Where(m => !m.Managed).ToList();
        var known = mods.Where(m => m.Info?.ProjectId != null && m.Info.Sha1 != null).ToList();
        var latest = await Modrinth.LatestForAsync(known.Select(m => m.Info!.Sha1!),
            Modrinth.LoadersFor(ContentType.Mod, loader, gameVersion), gameVersion, ct);
        return new ModLookup(gameVersion,
            [.. known.Where(m => latest.ContainsKey(m.Info!.Sha1!)).Select(m => (m.FileName, latest[m.Info!.Sha1!]))],
            [.. known.Where(m => !latest.ContainsKey(m.Info!.Sha1!)).Select(m => m.Title)],
            [.. mods.Except(known).Select(m => m.Title)]);
    }

    /// <summary>
    /// Makes the instance for the target and carries the picked parts over. With <paramref name="keepOld"/>
    /// the old instance stays as it is (and is the result's Old); without it the old one is removed and
    /// its worlds and screenshots, when not carried over, are put aside (the result's KeptTo).
    /// </summary>
    public static async Task<MoveResult> MoveAsync(InstanceManager manager, Instance instance, string gameVersion,
        string? loader, string? loaderVersion, bool midnight, HashSet<MovePart> parts, ModLookup? lookup,
        bool keepOld, IProgress<string>? status, CancellationToken ct)
    {
        var moved = manager.Create(keepOld ? $"{instance.Name} {gameVersion}" : instance.Name, gameVersion,
            loader is null ? null : loaderVersion, midnight, instance.Icon, loader);
        moved.MemoryMb = instance.MemoryMb;
        moved.JavaPath = instance.JavaPath;
        moved.JvmArguments = instance.JvmArguments;
        moved.Width = instance.Width;
        moved.Height = instance.Height;
        moved.Fullscreen = instance.Fullscreen;
        moved.AfterLaunch = instance.AfterLaunch;
        moved.Group = instance.Group;
        moved.Pinned = instance.Pinned;
        moved.Boost = instance.Boost && moved.HasFabric;
        manager.Save(moved);

        await Task.Run(() =>
        {
            foreach (var part in parts.Where(p => p != MovePart.Mods))
                foreach (var entry in EntriesOf(instance, part))
                {
                    ct.ThrowIfCancellationRequested();
                    status?.Report(Path.GetFileName(entry));
                    Copy(entry, Path.Combine(moved.GameDir, Path.GetFileName(entry)));
                }
        }, ct);

        List<string> modsIn = [], modsLeft = [];
        if (parts.Contains(MovePart.Mods))
        {
            if (lookup is null || loader is null)
                modsLeft.AddRange(new ContentManager(instance).List(ContentType.Mod).Where(m => !m.Managed).Select(m => m.Title));
            else
            {
                var target = new ContentManager(moved);
                foreach (var (file, version) in lookup.Found)
                {
                    status?.Report(file);
                    try
                    {
                        await target.InstallAsync(version.ProjectId, ContentType.Mod, version, null, ct);
                        modsIn.Add(file);
                    }
                    catch (LauncherException) { modsLeft.Add(file); }
                }
                modsLeft.AddRange(lookup.NotYet);
                modsLeft.AddRange(lookup.Unknown);
            }
        }

        if (keepOld) return new MoveResult(moved, instance, modsIn, modsLeft, null!);
        var plan = manager.PlanDelete(instance, !parts.Contains(MovePart.Worlds), !parts.Contains(MovePart.Screenshots));
        await manager.DeleteAsync(plan);
        return new MoveResult(moved, null!, modsIn, modsLeft, plan.KeptTo!);
    }

    static void Copy(string from, string to)
    {
        if (File.Exists(from))
        {
            File.Copy(from, to, true);
            return;
        }
        Directory.CreateDirectory(to);
        foreach (var entry in Directory.EnumerateFileSystemEntries(from))
            Copy(entry, Path.Combine(to, Path.GetFileName(entry)));
    }
}
