using System.IO;
using System.Text.Json;
using Avalonia.Input.Platform;
using MidnightLauncher.Pages;
using MidnightLauncher.Shell;
using Midnight.Launcher;
using Midnight.Launcher.Instances;
using Resources;

namespace MidnightLauncher.Ui;

/// <summary>
/// Resolves the backdrop that belongs to an instance — one of the curated games, or
/// a screenshot the player has saved — along with how it is framed.
/// </summary>
public static partial class InstanceBackgrounds
{
    public static event Action<string>? Changed;

    /// <summary>Prefix on the ids of backdrops drawn from a Bedrock setup's data folder.</summary>
    public const string BedrockPrefix = "bedrock:";

    /// <summary>The curated backgrounds; those marked as defaults are what instances fall back on.</summary>
    public static readonly IReadOnlyList<BuiltInBackground> BuiltIns = new BuiltInBackground[]
    {
        new BuiltInBackground(StringTable.fO(), StringTable.kl(), StringTable.kM(), 0.4, 0.3, true),
        new BuiltInBackground(StringTable.fT(), StringTable.km(), StringTable.kN(), 0.42, 0.3, true),
        new BuiltInBackground(StringTable.kn(), StringTable.kO(), StringTable.ko(), 0.55, 0.3, true),
        new BuiltInBackground(StringTable.fW(), StringTable.kP(), StringTable.kp(), 0.58, 0.28, true),
        new BuiltInBackground(StringTable.kQ(), StringTable.kq(), StringTable.kR(), 0.62, 0.4, true),
        new BuiltInBackground(StringTable.kr(), StringTable.kS(), StringTable.ks(), 0.56, 0.4, true),
        new BuiltInBackground(StringTable.fo(), StringTable.kT(), StringTable.kt(), 0.56, 0.44, false),
        new BuiltInBackground(StringTable.ft(), StringTable.kU(), StringTable.ku(), 0.5, 0.3, false),
        new BuiltInBackground(StringTable.fn(), StringTable.kV(), StringTable.kv(), 0.5, 0.36, false),
        new BuiltInBackground(StringTable.kW(), StringTable.kw(), StringTable.kX(), 0.6, 0.34, false),
        new BuiltInBackground(StringTable.kx(), StringTable.kY(), StringTable.ky(), 0.52, 0.42, false),
    };

    /// <summary>The kinds of picture a backdrop can be made from.</summary>
    public static readonly string[] Extensions =
    {
        StringTable.GV(), StringTable.kZ(), StringTable.kz(), StringTable.LA(), ".gif",
    };

    /// <summary>
    /// The backdrop a game with no choice of its own is shown — an instance in
    /// Settings must never by default have to stand on the blank startup image.
    /// Six games rather than eleven, since an Instances page full of distinct worlds
    /// reads as variety where eleven read as clutter.
    /// </summary>
    public static BuiltInBackground DefaultFor(string instanceId)
    {
        // Recomputed on every call. If no built-in were marked Default, the array would be empty
        // and the modulo below would divide by zero, so at least one default must stay in the
        // list.
        var defaults = BuiltIns.Where(b => b.Default).ToArray();

        // Stable across sessions and platforms, unlike GetHashCode.
        uint hash = 2166136261;
        // The fixed prefix keeps these hashes apart from any other FNV hash over the bare id.
        // Changing it, the seed or either constant moves every instance without a saved choice
        // onto a different game.
        foreach (char c in "backdrop:" + instanceId)
        {
            // FNV-1a step. The multiply wraps silently in unchecked uint arithmetic, and that
            // wrapping is part of the hash.
            hash = (hash ^ c) * 16777619;
        }
        // These ids all share one prefix and length, so FNV-1a's low bits barely
        // move between them and every instance used to draw the same backdrop.
        // The extra mixing means that, wherever the prefix sits, neighbouring ids
        // land on different games.
        hash = (hash ^ (hash >> 16)) * 0x7feb352d;
        // Second xor-shift-multiply round of the finaliser. Each round spreads high bits down into
        // the low bits that the modulo actually reads.
        hash = (hash ^ (hash >> 15)) * 0x846ca68b;
        hash ^= hash >> 16;

        // Reduces the mixed hash into the defaults array only, so a game without a choice of its
        // own never lands on a built-in whose Default flag is false. The uint modulo is never
        // negative, so the index is always in range.
        return defaults[hash % (uint)defaults.Length];
    }

    public static BuiltInBackground? BuiltIn(string id) =>
        BuiltIns.FirstOrDefault(b => b.Id == id);

    private static Instance? Java(string instanceId) => App.State?.Core.Instances.Get(instanceId);

    /// <summary>The id a Bedrock setup's own backdrop folder is known by.</summary>
    public static string BedrockKey(string setupId) => BedrockPrefix + setupId;

    // ── Where things live ────────────────────────────────────────────────────

    /// <summary>
    /// Everything the picker and the resolver need about one instance's backdrops.
    /// The record is the point of this section: the two places that once walked these
    /// lookups apart disagreed about which instances have backdrops at all, and the
    /// disagreement was a crash.
    /// </summary>
    private sealed record InstanceLocation(
        /// <summary>Where the files the player has set are kept.</summary>
        string Folder,
        /// <summary>The game's own screenshots, or null where it keeps none.</summary>
        string? Screenshots,
        /// <summary>The matching Java instance for the Screenshots tab; null for Bedrock.</summary>
        Instance? Instance);

    /// <summary>
    /// Where an instance's backdrops are read from — its own <c>backdrop</c> folder
    /// and its game's screenshot folder — resolved once from the id so the picker and
    /// the resolver cannot disagree about a Bedrock setup's paths.
    /// </summary>
    private static InstanceLocation? Of(string instanceId)
    {
        // Ordinal comparison, so culture rules can never make a Java id read as a Bedrock one, or
        // the other way round.
        if (instanceId.StartsWith(BedrockPrefix, StringComparison.Ordinal))
        {
            string setupId = instanceId[BedrockPrefix.Length..];
            // The setup id becomes a path segment under the instances folder. Empty ids, invalid
            // file-name characters and ".." are refused, so a crafted id cannot point the backdrop
            // folder outside its own setup.
            if (setupId.Length == 0
                || setupId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || setupId.Contains(".."))
            {
                // A null location means this instance has no backdrops. Get then returns an unset
                // choice, and the listing methods return empty.
                return null;
            }

            return new InstanceLocation(
                Path.Combine(App.Paths.Root, "instances", "bedrock", setupId, "backdrop"),
                BedrockInstances.ScreenshotsOf(setupId),
                null);
        }

        // An unknown Java id, or App.State not yet set, also yields null. Callers treat that the
        // same as a rejected Bedrock id.
        Instance? instance = Java(instanceId);
        return instance is null
            ? null
            : new InstanceLocation(Path.Combine(instance.Folder, "backdrop"), instance.Screenshots, instance);
    }

    /// <summary>A backdrop choice is a folder plus one file name — nothing more.</summary>
    private static string ChoiceFile(InstanceLocation backgrounds) =>
        Path.Combine(backgrounds.Folder, "background.json");

    private static readonly Dictionary<string, InstanceBackgroundChoice> Cache = new();

    private static readonly Dictionary<string, Task<byte[]?>> DecodedBuiltIns = new();

    private static readonly int[] ImportSizesDp = [100, 200, 300, 400, 500];

    private static readonly Dictionary<string, Task> Exporting = new();

    /// <summary>What an instance's backdrop factory reads — the instance's saved choice, or the default.</summary>
    public static InstanceBackgroundChoice Get(string instanceId)
    {
        // The cache is read and written from several threads. Every access happens under a lock on
        // the dictionary itself.
        lock (Cache)
        {
            if (Cache.TryGetValue(instanceId, out InstanceBackgroundChoice? cached))
            {
                // A copy is handed out so that a caller editing the returned choice cannot change
                // the cached one behind later readers.
                return Clone(cached);
            }
        }

        // The disk read happens outside the lock. Two callers racing on a cold id may both read
        // the file; the last write to the cache wins, and both results are equivalent.
        InstanceLocation? backgrounds = Of(instanceId);

        // An instance with no location still gets an unset choice cached, so an unknown id isn't
        // looked up again on every call.
        var choice = backgrounds is null ? new InstanceBackgroundChoice() : Read(backgrounds);
        lock (Cache)
        {
            Cache[instanceId] = choice;
        }
        return Clone(choice);
    }

    private static InstanceBackgroundChoice Read(InstanceLocation backgrounds)
    {
        // A choice is a folder and one file name, so stale ones are inevitable — the
        // screenshot is deleted under us, the pack that owned it is removed, or an
        // import hand-edits the file. A choice that can no longer reach a picture is
        // treated as unset, which puts the instance back on its default.
        try
        {
            // A choice that no longer reaches a picture also falls through to an unset choice, the
            // same as a missing file.
            if (Json.Read<InstanceBackgroundChoice>(ChoiceFile(backgrounds)) is { } choice
                && IsUsable(backgrounds, choice))
            {
                return choice;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Damaged or being written: the instance falls back to its default until
            // it has been written properly again.
        }

        return new InstanceBackgroundChoice();
    }

    /// <summary>Whether a saved choice still points at a picture that can be shown.</summary>
    private static bool IsUsable(InstanceLocation backgrounds, InstanceBackgroundChoice choice) => choice.Kind switch
    {
        InstanceBackgroundChoice.KindBuiltIn => BuiltIn(choice.Id) is not null,
        InstanceBackgroundChoice.KindScreenshot or InstanceBackgroundChoice.KindCustom => PictureOf(backgrounds, choice) is not null,
        _ => true,
    };

    /// <summary>
    /// The file a saved screenshot or custom choice refers to, or null where that file no
    /// longer exists. The one place that file name is turned into a path.
    /// </summary>
    private static string? PictureOf(InstanceLocation? backgrounds, InstanceBackgroundChoice choice)
    {
        // Screenshot choices resolve against the game's screenshot folder, while custom ones
        // resolve against the backdrop folder. Any other kind has no file at all.
        string? folder = choice.Kind switch
        {
            InstanceBackgroundChoice.KindScreenshot => backgrounds?.Screenshots,
            InstanceBackgroundChoice.KindCustom => backgrounds?.Folder,
            _ => null,
        };
        if (folder is null || choice.File is null)
        {
            return null;
        }

        // Only the file-name part of the saved name is kept. A hand-edited choice holding a path
        // therefore cannot reach outside the chosen folder.
        string path = Path.Combine(folder, Path.GetFileName(choice.File));
        return File.Exists(path) ? path : null;
    }

    private static InstanceBackgroundChoice Clone(InstanceBackgroundChoice c) => new()
    {
        Kind = c.Kind,
        Id = c.Id,
        File = c.File,
        FocusX = c.FocusX,
        FocusY = c.FocusY,
        Zoom = c.Zoom,
    };

    /// <summary>Saves an instance's choice beside its backdrops and tells every renderer of that instance.</summary>
    public static void Set(string instanceId, InstanceBackgroundChoice choice)
    {
        if (Of(instanceId) is { } backgrounds)
        {
            try
            {
                Json.Write(ChoiceFile(backgrounds), choice);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Unsaved, the choice still holds for this session.
            }
        }

        lock (Cache)
        {
            Cache[instanceId] = Clone(choice);
        }
        Changed?.Invoke(instanceId);
    }

    /// <summary>Puts an instance back on the backdrop it would get on its own.</summary>
    public static void Reset(string instanceId) =>
        Set(instanceId, new());

    // ── Resolving what to show ───────────────────────────────────────────────

    /// <summary>
    /// What the shell should be backdropped with for an instance, including how the
    /// picture is framed.
    /// </summary>
    /// <remarks>
    /// Renderers are handed the bytes rather than the file so that an image the player
    /// deletes, moves, or saves over mid-frame can never be drawn in a half-written
    /// state.
    /// </remarks>
    public static BackdropPicture Resolve(string instanceId) =>
        Picture(instanceId, Get(instanceId));

    /// <summary>
    /// Builds an instance's backdrop from a choice that isn't the one saved yet — the
    /// picker's preview presses this with candidates before writing anything down.
    /// A candidate whose picture has gone away shows the same game's default.
    /// </summary>
    public static BackdropPicture Picture(string instanceId, InstanceBackgroundChoice choice)
    {
        switch (choice.Kind)
        {
            // A built-in id that is no longer in the list falls through to the default branch.
            // That branch shows the instance's own default game, keeping the saved framing.
            case InstanceBackgroundChoice.KindBuiltIn when BuiltIn(choice.Id) is { } b:
                return Picture(b, choice);
            case InstanceBackgroundChoice.KindScreenshot or InstanceBackgroundChoice.KindCustom:
                // A null location, such as a rejected Bedrock id, also makes this null, so that
                // instance falls back to its default.
                if (PictureOf(Of(instanceId), choice) is { } path)
                {
                    return Picture(path, choice.File!, choice, 0.5, 0.5);
                }
                // The picture has gone — fall back to the same game's default rather
                // than keeping a loaded instance on whatever happened to be here.
                return Picture(DefaultFor(instanceId), new InstanceBackgroundChoice());
            default:
                // Any other kind, including unset, is the instance's default game, framed with
                // whatever focus and zoom the choice carries.
                return Picture(DefaultFor(instanceId), choice);
        }
    }

    /// <summary>A curated background with its own framing.</summary>
    public static BackdropPicture Picture(BuiltInBackground b) => Picture(b, new());

    /// <summary>
    /// A picture from the library, centred — the same shape the instance pictures
    /// take, and for the same reason: it is what the selected background becomes.
    /// </summary>
    public static BackdropPicture Picture(BackgroundFile f) => Picture(f.Path, f.Name, new(), 0.5, 0.5);

    private static BackdropPicture Picture(BuiltInBackground b, InstanceBackgroundChoice c) => new(
        Key: StringTable.kI() + b.Id,
        Name: b.Name,
        Bytes: () => BuiltInBytesAsync(b),
        FocusX: c.FocusX ?? b.FocusX,
        FocusY: c.FocusY ?? b.FocusY,
        Zoom: c.Zoom);

    /// <summary>
    /// Files are centred unless the choice sets a focus. Built-ins use their own focus from the
    /// list instead.
    /// </summary>
    private static BackdropPicture Picture(string path, string name, InstanceBackgroundChoice c,
        double focusX, double focusY)
    {
        long stamp = 0;
        try
        {
            // The write time goes into the id. Replacing a file under the same name gives a new
            // id, so a renderer keyed on it won't keep showing the old picture. If the time can't
            // be read, the stamp stays 0.
            stamp = File.GetLastWriteTimeUtc(path).Ticks;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        return new BackdropPicture(
            Key: StringTable.dJ() + path + StringTable.ki() + stamp,
            Name: name,
            Bytes: () => ReadFileAsync(path),
            FocusX: c.FocusX ?? focusX,
            FocusY: c.FocusY ?? focusY,
            Zoom: c.Zoom,
            Animated: path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A picture file's bytes, or null where it cannot be read.</summary>
    private static async Task<byte[]?> ReadFileAsync(string path)
    {
        try
        {
            // Read in full on each call, so renderers get a complete snapshot rather than a file
            // that may change mid-frame.
            return await File.ReadAllBytesAsync(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // ── Built-in pictures ────────────────────────────────────────────────────

    /// <summary>
    /// Loads a curated background's bytes once and shares the task from then on.
    /// Chosen backgrounds are the set drawn over every screen — the shell's, the
    /// server tab's, the instance page's — which previously mounted its own
    /// renderer and decoded the same picture from its own copy of the bytes.
    /// </summary>
    public static Task<byte[]?> BuiltInBytesAsync(BuiltInBackground b)
    {
        // One task is stored per built-in id. Even a task that produced null stays cached, so a
        // resource that failed to load is never retried for the rest of the session.
        lock (DecodedBuiltIns)
        {
            if (!DecodedBuiltIns.TryGetValue(b.Id, out Task<byte[]?>? task))
            {
                task = Task.Run<byte[]?>(() =>
                {
                    try
                    {
                        using Stream? stream = b.Resource.StartsWith("avares://", StringComparison.Ordinal)
                            ? Avalonia.Platform.AssetLoader.Open(new Uri(b.Resource), null)
                            : typeof(InstanceBackgrounds).Assembly.GetManifestResourceStream(b.Resource);
                        if (stream is null)
                        {
                            return null;
                        }
                        using var ms = new MemoryStream();
                        stream.CopyTo(ms);
                        return ms.ToArray();
                    }
                    catch (Exception)
                    {
                        // A bundled background that cannot be read is the same situation as
                        // any other missing backdrop: callers draw without one.
                        return null;
                    }
                });
                DecodedBuiltIns[b.Id] = task;
            }
            return task;
        }
    }

    // ── Screenshots ──────────────────────────────────────────────────────────

    /// <summary>
    /// The screenshots belonging to an instance, newest first, capped so that a folder
    /// of thousands doesn't stall the library.
    /// </summary>
    public static IReadOnlyList<BackgroundFile> Screenshots(string instanceId, int max = 60)
    {
        string? folder = Of(instanceId)?.Screenshots;
        if (folder is null || !Directory.Exists(folder))
        {
            return Array.Empty<BackgroundFile>();
        }

        try
        {
            // Only these three extensions are listed, whereas kept pictures also accept the other
            // extension and .gif. The newest files come first and at most max are returned.
            return new DirectoryInfo(folder).EnumerateFiles()
                .Where(static f =>
                {
                    string extension = f.Extension.ToLowerInvariant();
                    return extension == StringTable.GV() || extension == StringTable.kZ() || extension == StringTable.kz();
                })
                .OrderByDescending(static f => f.LastWriteTime)
                .Take(max)
                .Select(static f => new BackgroundFile(f.Name, f.FullName, f.LastWriteTime))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<BackgroundFile>();
        }
    }

    /// <summary>
    /// Files the player has put in the instance's <c>backdrop</c> folder themselves — the
    /// counterpart to <see cref="Screenshots"/> for the pictures the game did not take.
    /// </summary>
    public static IReadOnlyList<BackgroundFile> Kept(string instanceId)
    {
        var scope = Of(instanceId);
        if (scope is null || !Directory.Exists(scope.Folder))
        {
            return Array.Empty<BackgroundFile>();
        }

        try
        {
            return new DirectoryInfo(scope.Folder).EnumerateFiles()
                .Where(f => Extensions.Contains(f.Extension.ToLowerInvariant()))
                .OrderByDescending(static f => f.LastWriteTime)
                .Select(static f => new BackgroundFile(
                    f.Name,
                    f.FullName,
                    f.LastWriteTime,
                    // A GIF keeps playing once it has been set as the background, otherwise
                    // picking a wallpaper would reduce it to a still frame.
                    Animated: f.Extension.Equals(".gif", StringComparison.OrdinalIgnoreCase)
                    )).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<BackgroundFile>();
        }
    }

    /// <summary>
    /// Copies a file from anywhere on disk into an instance's <c>backdrop</c> folder,
    /// where it is kept like any other picture the player uploads.
    /// </summary>
    public static async Task<(string? Name, string? Error)> KeepAsync(string instanceId, string path)
    {
        var b = Of(instanceId);
        if (b is null)
        {
            return (null, StringTable.abQ());
        }

        // Validation runs off the calling thread. A throw from it is reported as the same generic
        // error used for an unsupported extension.
        string? reason = await Task.Run(() =>
        {
            try
            {
                return Shell.Background.Validate(path);
            }
            catch (Exception)
            {
                return StringTable.mq();
            }
        });
        // Validate returns null when acceptable, otherwise a user-facing reason.
        if (reason is not null)
        {
            return (null, reason);
        }

        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (!Extensions.Contains(extension))
        {
            return (null, StringTable.mq());
        }

        var folder = b.Folder;
        try
        {
            Directory.CreateDirectory(folder);

            // Copying a file the player already set means keeping the same picture twice.
            string? existing = await Task.Run(() => FindCopy(folder, path));
            if (existing is not null)
            {
                return (existing, null);
            }

            // Only letters, digits, spaces, hyphens and underscores are kept. For example,
            // "my:shot!.png" becomes the stem "myshot" and the file "myshot.png".
            string stem = string.Concat(Path.GetFileNameWithoutExtension(path)
                .Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_')).Trim();
            if (stem.Length == 0)
            {
                stem = "Screenshot";
            }
            // Cut to 48 characters, so a long name stays bounded before any "-n" suffix is added.
            if (stem.Length > 48)
            {
                stem = stem[..48];
            }

            string fileName = stem + extension;
            // The first clash becomes "stem-2", then "stem-3", and so on. Checking for the name
            // and then creating the file are separate steps, so two concurrent imports of one name
            // can still race.
            for (int unique = 2; File.Exists(Path.Combine(folder, fileName)); unique++)
            {
                fileName = $"{stem}-{unique}{extension}";
            }

            await using (FileStream input = File.OpenRead(path))
            await using (FileStream output = File.Create(Path.Combine(folder, fileName)))
            {
                await input.CopyToAsync(output);
            }

            return (fileName, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (null, StringTable.abq());
        }
    }

    /// <summary>
    /// The picture in the folder that the file being copied is byte-for-byte.
    /// Only equal lengths are read back: a size mismatch settles it without touching
    /// the disk at all, which is what keeps the common case — a new file — cheap even
    /// in a folder of many.
    /// </summary>
    private static string? FindCopy(string folder, string path)
    {
        var source = new FileInfo(path);
        foreach (FileInfo candidate in new DirectoryInfo(folder).EnumerateFiles())
        {
            // The length is compared first; a mismatch skips the file without reading it. Only
            // picture extensions are compared.
            if (candidate.Length != source.Length
                || !Extensions.Contains(candidate.Extension.ToLowerInvariant()))
            {
                continue;
            }

            // Both files are read fully into memory for the comparison, and the source is read
            // again for every candidate of equal length.
            if (File.ReadAllBytes(candidate.FullName).AsSpan().SequenceEqual(File.ReadAllBytes(path)))
            {
                return candidate.Name;
            }
        }

        return null;
    }

    /// <summary>
    /// Removes a file the player has put in the backdrop folder. Only the files they
    /// added through <see cref="KeepAsync"/> live there, so removing one cannot touch
    /// anything the game wrote itself.
    /// </summary>
    public static async Task<bool> ForgetAsync(string instanceId, string name)
    {
        var b = Of(instanceId);
        // Only the name is captured for the background work, not the location record.
        var c = new { name };

        if (b?.Folder is not { } folder)
        {
            return false;
        }

        return await Task.Run(() =>
        {
            // Only the file-name part is kept, so a name carrying directories cannot delete
            // outside the backdrop folder. Non-picture files are refused.
            string path = Path.Combine(folder, Path.GetFileName(c.name));
            if (!File.Exists(path) || !Extensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
            {
                return false;
            }

            // Exceptions from the delete, such as a file that is locked, are not caught here and
            // reach the awaiting caller.
            File.Delete(path);
            return true;
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// A modification date in terms a person reads at a glance — the time alone when it
    /// was today or yesterday, then the date.
    /// </summary>
    public static string When(DateTime local)
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo(StringTable.kj());
        string time = local.ToString("t", culture);
        // Calendar days between the dates, not elapsed time. For example, 23:59 yesterday seen at
        // 00:01 today counts as 1, which means yesterday.
        double days = (DateTime.Now.Date - local.Date).TotalDays;

        return days < 1
            ? StringTable.kL() + time
            : days < 2
                ? StringTable.kk() + time
                : local.Year != DateTime.Now.Year
                    ? local.ToString("Mg", culture)
                    : local.ToString("ge", culture) + StringTable.kK() + time;
    }

    /// <summary>
    /// Offers an instance's backdrops to the working set — at most one presentation at
    /// a time. Every launch path calls this so use alone is what decides what is kept.
    /// </summary>
    public static Task ExportAsync(Instance instance)
    {
        lock (Exporting)
        {
            // At most one presentation per instance at a time — there is nowhere to
            // put a second, and nothing for it to add that the first does not do.
            Task current = Exporting.TryGetValue(instance.Id, out Task? running) ? running : Task.CompletedTask;

            Task then = ExportAsync(current, instance);
            // The stored task is replaced and never removed, so the dictionary keeps one finished
            // task per instance ever exported.
            Exporting[instance.Id] = then;
            return then;
        }
    }

    private static async Task ExportAsync(Task current, Instance instance)
    {
        try
        {
            // A backdrop that will not present is no reason not to launch.
            await current;
        }
        catch (Exception)
        {
        }

        await ExportingAsync(instance);
    }

    /// <summary>Reads the instance's backdrop once, so a built-in one is in the shared bytes before the game's window needs it.</summary>
    private static async Task ExportingAsync(Instance instance) => await Resolve(instance.Id).Bytes();
}
