/*
 * Installs a fixed set of Modrinth mods on a Fabric instance, updates them at most every twelve
 * hours unless forced, and removes them when switched off. Per-instance state in boost.json
 * records which ids the launcher added and which the player later deleted, so EnsureAsync does not
 * reinstall deleted ones. EnsureAsync reads that state, installs missing parts, optionally
 * identifies and updates mods, and writes the state back only when something changed; TurnOff
 * removes the marked mods and deletes the state file.
 */
using Midnight.Launcher.Instances;

namespace Midnight.Launcher.Content;

/// <summary>
/// Для установки и обновления бустов, для удаления их при выключении.
/// Список бустов задан в запускателе; установка и обновление
/// проходят автоматически, без спроса у игрока.
/// </summary>
public static class Boost
{
    /// <summary>
    /// Project id whose presence on the instance decides, in TurnOff, whether the first part is
    /// kept rather than removed.
    /// </summary>
    private const string Context = "YL57xq9U";

    /// <summary>
    /// ProjectId may hold either a slug or an id; Name is what status messages and Result report.
    /// </summary>
    public sealed record Part(string ProjectId, string Name, string What);

    public static readonly IReadOnlyList<Part> Parts =
    [
        new("AmbientSounds", "Воздух", "Фоновые звуки"),
        new("xaeros-minimap", "Миникарта", "Мини карта и полная карта"),
        new("xaeros-world-map", "Карта мира", "Полная карта мира"),
        new("P7dR8mSH", "Воды", "Реалистичные воды"),
        new("1bokaNcj", "Шейдер", "Добавляет интересные аспекты графической составляющей"),
    ];

    /// <summary>
    /// Minimum gap between update checks; for example, a check 13 hours ago is stale, one 11 hours
    /// ago is not.
    /// </summary>
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(12);

    private static string Path(Instance instance) => System.IO.Path.Combine(
        instance.MidnightDir, "boost.json");

    public static State Read(Instance instance) => Json.Read<State>(Path(instance)) ?? new State();
    private static void Write(Instance instance, State state) => Json.Write(Path(instance), state);

    /// <summary>
    /// Устанавливает и обновляет бусты.
    /// </summary>
    public static async Task<Result> EnsureAsync(
        Instance instance, bool updates, bool force, IProgress<string> status, CancellationToken ct)
    {
        var result = new Result([], [], []);
        if (!instance.Boost || !instance.HasFabric) return result;

        var manager = new ContentManager(instance);
        var state = Read(instance);
        var onInstance = manager.InstalledProjects();
        var wroten = false;
        // Some parts are named by slug, but the records keep project ids: each part goes by its project's id.
        var ids = (await Modrinth.GetProjectsAsync(Parts.Select(x => x.ProjectId), ct)).ToDictionary(x => x.Slug, x => x.Id, StringComparer.OrdinalIgnoreCase);
        // Falls back to the part's own string when Modrinth returned no project under that slug.
        string IdOf(Part part) => ids.GetValueOrDefault(part.ProjectId, part.ProjectId);

        foreach (var boost in Parts)
        {
            var id = IdOf(boost);
            // Parts the player deleted, or that are already installed, are left untouched.
            if (state.Removed.Contains(id) || onInstance.Contains(id)) continue;
            // Added earlier but no longer on the instance means the player removed it, so it moves
            // to Removed and is never installed again.
            if (state.Added.Contains(id))
            {
                state.Removed.Add(id);
                wroten = true;
                continue;
            }
            try
            {
                status?.Report(string.Concat("Скачиваю буст ", boost.Name));
                await manager.InstallAsync(id, ContentType.Mod, null, null, ct);
                // The boost mark is what IsBoosts and TurnOff later use to find launcher-installed
                // mods.
                manager.MarkBoost(id, true);
                state.Added.Add(id);
                result.Installed.Add(boost.Name);
                wroten = true;
            }
            catch (LauncherException e) when (e.Message.StartsWith("Modrinth", StringComparison.Ordinal))
            {
                result.NotYet.Add(boost.Name);
            }
        }

        var timeToCheck = force || state.Checked is null ||
            DateTime.UtcNow - state.Checked.Value > CheckEvery;
        if (updates && timeToCheck)
        {
            status?.Report("Проверяю обновления бустов");
            var ours = Parts.Select(IdOf).ToHashSet();
            // Identification runs first so installed files carry the project info that the update
            // filter below checks.
            await manager.IdentifyAsync(ContentType.Mod, ct);
            var found = await manager.CheckUpdatesAsync(ContentType.Mod, ct);
            foreach (var item in found)
            {
                // Only updates for this launcher's parts qualify, matched by resolved id.
                if (item.Info?.ProjectId is not { } projectId || !ours.Contains(projectId)) continue;
                // Copies the player has disabled, or that are not marked as boosts, are not
                // updated.
                if (!item.Info.Boost || !item.Enabled) continue;
                status?.Report(string.Concat("Обновляю бустов ", item.Title));
                await manager.UpdateAsync(item, null, ct);
                // Re-marks after the update so the replaced file keeps its boost flag.
                manager.MarkBoost(projectId, true);
                result.Updated.Add(item.Title);
            }
            state.Checked = DateTime.UtcNow;
            wroten = true;
        }

        // Skips the disk write when nothing changed.
        if (wroten) Write(instance, state);
        return result;
    }

    /// <summary>
    /// Убирает бусты с экземпляра. Возвращает названия убранных.
    /// Моды, которые были на экземпляре и до первого бута, не трогаются.
    /// </summary>
    public static List<string> TurnOff(Instance instance)
    {
        var manager = new ContentManager(instance);
        var left = new List<string>();
        var boost = manager.InstalledProjects().Contains(Context);
        // The list is materialised before any Remove call runs.
        foreach (var item in manager.List(ContentType.Mod).Where(IsBoosts).ToList())
        {
            // The first part is only unmarked, not removed, while the Context project is
            // installed.
            if (item.Info.ProjectId == Parts[0].ProjectId && boost)
            {
                manager.MarkBoost(item.Info.ProjectId, false);
                continue;
            }
            manager.Remove(item);
            left.Add(item.Title);
        }
        // Deleting the state clears Removed, so a later EnsureAsync treats every part as new.
        try { File.Delete(Path(instance)); } catch (IOException) { }
        return left;
    }

    /// <summary>
    /// Content with no project info counts as not a boost.
    /// </summary>
    public static bool IsBoosts(InstalledContent item) => item.Info?.Boost ?? false;

    public sealed class State
    {
        /// <summary>
        /// Добавлены запускателем.
        /// </summary>
        public List<string> Added { get; set; } = [];

        /// <summary>
        /// Пользователь удалил сам: автоматическая установка
        /// их больше не ставит.
        /// </summary>
        public List<string> Removed { get; set; } = [];

        /// <summary>
        /// UTC time of the last update check; null means never checked, which forces a check.
        /// </summary>
        public DateTime? Checked { get; set; }
    }

    /// <summary>
    /// NotYet holds parts whose install failed with a Modrinth error.
    /// </summary>
    public sealed record Result(List<string> Installed, List<string> Updated, List<string> NotYet);
}
