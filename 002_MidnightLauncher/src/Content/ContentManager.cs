using System.Collections.Concurrent;
using System.Security.Cryptography;
using Midnight.Launcher.Instances;

namespace Midnight.Launcher.Content;

/// <summary>
/// Mods and resource packs belonging to one instance - what is installed, whether it is switched
/// on, and installing or removing by hand. A disabled mod is nothing but its <c>.jar</c> renamed
/// with <c>.disabled</c> on the end, which is why 'List' reads the folder outright instead of
/// remembering a list of its own.
///
/// 'Changed' is raised after every change so the page that owns this ID can redo its lists.
/// </summary>
public sealed class ContentManager(Instance instance)
{
    readonly Instance instance = instance;

    /// <summary>Set while several updates run at once, so 'Changed' is raised once at the end.</summary>
    volatile bool batching;

    string InfoFile => Path.Combine(instance.MidnightDir, "mod-info.json");

    /// <summary>
    /// One lock per instance, shared by every 'ContentManager' standing on the same file, so
    /// that one of them does not read 'mod-info.json' while another is rewriting it.
    /// </summary>
    static readonly ConcurrentDictionary<string, object> gates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The lock is looked up by the path of 'mod-info.json', ignoring case, so every manager for
    /// the same instance gets the same object while other instances are not blocked.
    /// </summary>
    object Gate => gates.GetOrAdd(InfoFile, static _ => new object());

    /// <summary>
    /// Runs once with the instance ID after anything in this app changes what an instance
    /// contains.
    /// </summary>
    public static event Action<string>? Changed;

    public const string IrisId = "YL57xq9U", OculusId = "GchcoXML";

    Dictionary<string, ContentInfo> ReadInfo()
    {
        // 'lock' can be entered again by the thread that already holds it, so callers that hold
        // Gate can still call ReadInfo and WriteInfo.
        lock (Gate)
            return Json.Read<Dictionary<string, ContentInfo>>(InfoFile) ?? new(StringComparer.OrdinalIgnoreCase);
    }

    void WriteInfo(Dictionary<string, ContentInfo> map)
    {
        lock (Gate)
            Json.Write(InfoFile, map);
    }

    public string FolderOf(ContentType type) => type switch
    {
        ContentType.Mod => instance.Mods,
        ContentType.ResourcePack => instance.ResourcePacks,
        _ => instance.ShaderPacks,
    };

    /// <summary>
    /// The key drops a trailing ".disabled" (9 characters), so switching an item off or on keeps
    /// its record. For example, a mod file "sodium.jar.disabled" and "sodium.jar" both give the key
    /// "Mod:sodium.jar".
    /// </summary>
    static string KeyOf(ContentType type, string fileName) =>
        $"{type}:{(fileName.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase) ? fileName[..^9] : fileName)}";

    /// <summary>
    /// Everything in the instance's folder, with whatever is known about it. A missing folder is
    /// a new instance with nothing in it yet, not an error.
    /// </summary>
    public IReadOnlyList<InstalledContent> List(ContentType type)
    {
        string folder = FolderOf(type);
        if (!Directory.Exists(folder)) return [];
        Dictionary<string, ContentInfo> map;
        // If the record cannot be read, the folder is still listed, just with nothing known about
        // its items.
        try { map = ReadInfo(); } catch (IOException) { map = new(StringComparer.OrdinalIgnoreCase); }
        List<InstalledContent> found = [];
        foreach (string path in Directory.EnumerateFileSystemEntries(folder))
        {
            string fileName = Path.GetFileName(path);
            bool disabled = fileName.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase);
            string bare = disabled ? fileName[..^9] : fileName;

            bool isFolder = Directory.Exists(path);
            // A mod must be a plain '.jar' file. A resource or shader pack may be a folder or a
            // '.zip'. Names ending in '.part' or '.tmp' are left out.
            if ((type == ContentType.Mod ? bare.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) && !isFolder : isFolder || bare.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) &&
                !fileName.EndsWith(".part") && !fileName.EndsWith(".tmp"))
            {
                // Files count as the launcher's own only in a Midnight Client instance. There they
                // can be neither switched off nor removed.
                bool managed = type == ContentType.Mod && instance.MidnightClient &&
                               (bare.Equals(Program.FabricLoaderName, StringComparison.OrdinalIgnoreCase) ||
                                bare.StartsWith(Update.Asset, StringComparison.OrdinalIgnoreCase));
                /* A folder has no length of its own, so it is counted as empty. */
                InstalledContent item = new()
                {
                    Type = type, Path = path, FileName = fileName, Enabled = !disabled, Managed = managed,
                    Size = isFolder ? 0 : new FileInfo(path).Length,
                    Info = map.GetValueOrDefault(KeyOf(type, fileName)),
                };
                /* The launcher's own files are not recorded, so they get a title here. */
                if (managed && item.Info == null) item.Info = new ContentInfo { Title = bare.StartsWith(Update.Asset) ? "Midnight Client" : "Fabric API" };
                /* What a .jar says about itself fills in what nothing else recorded, and a known
                   mod without an icon gets the one inside its jar. */
                if (type == ContentType.Mod && !isFolder)
                {
                    if (item.Info == null) item.Info = ReadJar(path);
                    else if (item.Info.IconUrl == null)
                    {
                        string? icon = JarInfo.Read(path, IconFolder)?.IconFile;
                        if (icon != null) item.Info.IconUrl = new Uri(icon).AbsoluteUri;
                    }
                }
                found.Add(item);
            }
        }
        // The launcher's own files come first, then everything else by title, ignoring case.
        return [.. found.OrderByDescending(l => l.Managed).ThenBy(l => l.Title, StringComparer.OrdinalIgnoreCase)];
    }

    string IconFolder => Path.Combine(instance.MidnightDir, "mod-icons");

    /// <summary>
    /// A local mod's own name, version, description, authors and icon, as its jar describes them.
    /// The icon is cached as a file and given as its address.
    /// </summary>
    ContentInfo? ReadJar(string path)
    {
        JarInfo.Details? details = JarInfo.Read(path, IconFolder);
        if (details == null) return null;
        return new ContentInfo
        {
            Title = details.Name, VersionNumber = details.Version, Description = details.Description, Authors = details.Authors,
            IconUrl = details.IconFile == null ? null : new Uri(details.IconFile).AbsoluteUri,
        };
    }

    /// <summary>
    /// Works out what each file is - its project, version and icon - from Modrinth, matching
    /// it by what it hashes to rather than by its name, which the user is free to give it. A
    /// file that matches nothing stays unknown and is left as it is.
    /// </summary>
    public Task IdentifyAsync(ContentType type, CancellationToken ct) => LookUpAsync([type], false, ct);

    /// <summary>
    /// One pass over all the given folders. Only files that are not yet connected to a project are
    /// hashed, and Modrinth answers for every hash in a single request. With 'authors' set, the
    /// publishers of every known project without authors are filled in as well.
    /// </summary>
    public async Task LookUpAsync(IReadOnlyCollection<ContentType> types, bool authors, CancellationToken ct)
    {
        Dictionary<string, ContentInfo> recorded = ReadInfo();
        List<InstalledContent> files = [.. types.SelectMany(List)];
        // Folders are skipped because they have no single file to hash. Anything already tied to a
        // project is not hashed again.
        List<InstalledContent> unknown = [.. files.Where(l => !Directory.Exists(l.Path) &&
            (!recorded.TryGetValue(KeyOf(l.Type, l.FileName), out ContentInfo? info) || info.ProjectId == null))];
        string?[] hashes = new string?[unknown.Count];
        // Each task writes only its own slot in 'hashes', so the files can be hashed in parallel
        // without a lock.
        await Together.RunAsync(Enumerable.Range(0, unknown.Count).ToList(), (index, _) =>
        {
            // A file that cannot be read keeps a null hash and is simply not looked up.
            try { hashes[index] = Sha1Of(unknown[index].Path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return ValueTask.CompletedTask;
        }, ct);
        // Identical copies share one hash, so a single answer from Modrinth is recorded under
        // every file that has it.
        Dictionary<string, List<string>> connections = new();
        for (int index = 0; index < unknown.Count; index++)
            if (hashes[index] is { } hash)
            {
                if (!connections.TryGetValue(hash, out List<string>? keys)) connections[hash] = keys = [];
                keys.Add(KeyOf(unknown[index].Type, unknown[index].FileName));
            }
        // Modrinth is not asked at all when nothing could be hashed.
        Dictionary<string, ModrinthVersion> found = connections.Count == 0
            ? new() : await Modrinth.IdentifyAsync(connections.Keys, ct);

        List<string> projectIds = [.. found.Values.Select(l => l.ProjectId).Distinct()];
        // Projects that were identified just now are asked about as well, since their new records
        // have no authors yet.
        List<string> authorsWanted = authors
            ? [.. files.Where(l => l.Info?.ProjectId != null && string.IsNullOrEmpty(l.Info.Authors)).Select(l => l.Info!.ProjectId!).Concat(projectIds).Distinct()]
            : [];
        if (projectIds.Count > 0 || authorsWanted.Count > 0)
        {
            Task<List<ModrinthProject>> projects = Modrinth.GetProjectsAsync(projectIds, ct);
            /* The projects and their authors are fetched side by side. */
            Task<Dictionary<string, string>> authorSide =
                authorsWanted.Count == 0 ? Task.FromResult(new Dictionary<string, string>())
                : Modrinth.AuthorsAsync(authorsWanted, ct);
            // A failure to find authors leaves them empty; the projects must have arrived.
            try { await Task.WhenAll(projects, authorSide); }
            catch (LauncherException) when (projects.IsCompletedSuccessfully) { }
            Dictionary<string, ModrinthProject> projectById = (await projects).ToDictionary(l => l.Id);
            // If the author lookup failed, no authors are filled in, but the identified files are
            // still recorded.
            Dictionary<string, string> authorById = authorSide.IsCompletedSuccessfully ? authorSide.Result : new Dictionary<string, string>();

            lock (Gate)
            {
                /* Read again under the lock, so nothing written in the meantime is lost. */
                Dictionary<string, ContentInfo> map = ReadInfo();
                bool rewritten = false;
                foreach ((string hash, ModrinthVersion version) in found)
                {
                    ModrinthProject? project = projectById.GetValueOrDefault(version.ProjectId);
                    foreach (string key in connections[hash])
                    {
                        map[key] = new ContentInfo
                        {
                            ProjectId = version.ProjectId, VersionId = version.Id, VersionNumber = version.VersionNumber,
                            VersionType = version.VersionType, Title = project?.Title, IconUrl = project?.IconUrl, Sha1 = hash,
                        };
                        rewritten = true;
                    }
                }

                // This runs over the whole map, including records added just above, so newly
                // identified items get their authors in the same write.
                foreach (ContentInfo info in map.Values.Where(static l => l.ProjectId != null && string.IsNullOrEmpty(l.Authors)))
                    if (authorById.TryGetValue(info.ProjectId!, out string? team))
                    {
                        info.Authors = team;
                        rewritten = true;
                    }

                // The file is only rewritten when something actually changed.
                if (rewritten) WriteInfo(map);
            }
        }
    }

    /// <summary>Fills in who published each recorded item that has no authors yet, and nothing
    /// else - no hashing, icons or versions.</summary>
    public async Task FillAuthorsAsync(ContentType type, CancellationToken ct)
    {
        List<string> wanted = [.. List(type).Where(static l => l.Info?.ProjectId != null && string.IsNullOrEmpty(l.Info.Authors)).Select(static l => l.Info!.ProjectId!).Distinct()];
        if (wanted.Count == 0) return;
        Dictionary<string, string> authorById = await Modrinth.AuthorsAsync(wanted, ct);
        // When no authors came back, the record is not rewritten.
        if (authorById.Count == 0) return;
        lock (Gate)
        {
            Dictionary<string, ContentInfo> map = ReadInfo();
            bool rewritten = false;
            foreach (ContentInfo info in map.Values.Where(static l => l.ProjectId != null && string.IsNullOrEmpty(l.Authors)))
                if (authorById.TryGetValue(info.ProjectId!, out string? team)) { info.Authors = team; rewritten = true; }
            if (rewritten) WriteInfo(map);
        }
    }

    /// <summary>
    /// Replaces an installed item with another version of the same project, keeping whether it was
    /// pulled in as a dependency, its authors, and whether it was switched off.
    /// </summary>
    public async Task SwapAsync(InstalledContent item, ModrinthVersion version, IProgress<string>? status, CancellationToken ct)
    {
        // The pattern also binds 'projectId'. Content from the launcher, or with no project, is
        // refused.
        if (item.Managed || item.Info?.ProjectId is not { } projectId)
            throw new LauncherException("Only content installed from Modrinth can change its version.");
        bool dependency = item.Info.Dependency;
        string? authors = item.Info.Authors;
        // InstallAsync drops the old record, so the dependency flag and authors are copied onto
        // the new version's record afterwards.
        await InstallAsync(projectId, item.Type, version, status, ct);
        lock (Gate)
        {
            Dictionary<string, ContentInfo> map = ReadInfo();
            foreach (ContentInfo info in map.Values.Where(l => l.ProjectId == projectId && l.VersionId == version.Id))
            {
                info.Dependency = dependency;
                info.Authors ??= authors;
            }
            WriteInfo(map);
        }
        // The new file is always installed switched on, so it is switched off again to match the
        // item it replaced.
        if (!item.Enabled)
        {
            InstalledContent? swapped = List(item.Type).FirstOrDefault(l => l.Enabled && l.Info?.ProjectId == projectId);
            if (swapped != null) SetEnabled(swapped, false);
        }
    }

    /* --------- Updates --------- */

    /// <summary>
    /// Identifies what is still unknown in the given folders, then finds the items among them
    /// that have a newer version for this instance.
    /// </summary>
    public async Task<List<InstalledContent>> CheckUpdatesAsync(IReadOnlyCollection<ContentType> types, CancellationToken ct)
    {
        await LookUpAsync(types, false, ct);
        // The folders are checked at the same time, once everything unknown has been looked up.
        List<InstalledContent>[] lists = await Task.WhenAll(types.Select(type => CheckUpdatesAsync(type, ct)));
        return [.. lists.SelectMany(l => l)];
    }

    /// <summary>
    /// The known items of one folder with a newer version, off one request for all of them. An
    /// item on a stable version is only offered stable releases.
    /// </summary>
    public async Task<List<InstalledContent>> CheckUpdatesAsync(ContentType type, CancellationToken ct)
    {
        Dictionary<string, InstalledContent> byHash = List(type)
            .Where(l => !l.Managed && l.Info?.ProjectId != null && !Directory.Exists(l.Path))
            .GroupBy(l => l.Info!.Sha1 ?? Sha1Of(l.Path))
            .ToDictionary(g => g.Key, g => g.FirstOrDefault(l => l.Enabled) ?? g.First());
        Dictionary<string, ModrinthVersion> latest = await Modrinth.LatestForAsync(byHash.Keys, Modrinth.LoadersFor(type, instance), instance.GameVersion, ct);
        List<InstalledContent> updates = [];
        foreach ((string hash, ModrinthVersion version) in latest)
        {
            // The stable check is made on the installed item, not on the version being offered.
            bool stable = IsStable(byHash.GetValueOrDefault(hash));
            if (byHash.TryGetValue(hash, out InstalledContent? item) && version.Id != item.Info!.VersionId &&
                (version.VersionType == "release" || !stable))
            {
                item.Update = version;
                updates.Add(item);
            }
        }
        return updates;
    }

    /// <summary>Whether an item is on a release rather than a test version. Without a recorded
    /// type, its version number is read for the usual test markers.</summary>
    static bool IsStable(InstalledContent? item)
    {
        string? versionType = item?.Info?.VersionType;
        if (versionType == null)
        {
            string? number = item?.Info?.VersionNumber;
            // With nothing recorded, an item counts as stable. These are plain substring tests, so
            // "pre" also matches inside longer words.
            return number == null ||
                   !number.Contains("alpha", StringComparison.OrdinalIgnoreCase) &&
                   !number.Contains("beta", StringComparison.OrdinalIgnoreCase) &&
                   !number.Contains("pre", StringComparison.OrdinalIgnoreCase) &&
                   !number.Contains("rc", StringComparison.OrdinalIgnoreCase);
        }
        // Any recorded type other than "release", such as "beta" or "alpha", counts as a test
        // version.
        return versionType == "release";
    }

    public void MarkBoost(string projectId, bool boost = true)
    {
        lock (Gate)
        {
            Dictionary<string, ContentInfo> map = ReadInfo();
            bool changed = false;
            foreach (ContentInfo info in map.Values.Where(l => l.ProjectId == projectId && l.Boost != boost))
            {
                info.Boost = boost;
                changed = true;
            }
            if (changed) WriteInfo(map);
        }
    }

    /// <summary>Every project that has a file recorded for this instance.</summary>
    public HashSet<string> InstalledProjects() =>
        ReadInfo().Values.Where(static l => l.ProjectId != null).Select(static l => l.ProjectId!).ToHashSet();

    /// <summary>
    /// The mods a shader pack can be loaded with on the given loader, each by its Modrinth
    /// project ID and display name.
    /// </summary>
    public static IReadOnlyList<(string ProjectId, string Name)> ShaderModsFor(string loaderKind) => loaderKind switch
    {
        _ when loaderKind == Mods.Forge => [(IrisId, "Iris")],
        _ when loaderKind == Mods.Fabric => [("AANobbMI", "Sodium"), (IrisId, "Iris")],
        _ => [("AANobbMI", "Sodium")],
    };

    bool IsInstalled((string ProjectId, string Name) mod) => InstalledProjects().Contains(mod.ProjectId);

    /// <summary>
    /// Installs a project - the given version, or else the newest release that fits the
    /// instance - with every required mod it needs. A shader pack first gets a mod that can load
    /// it if none is installed. Returns the titles of everything installed.
    /// </summary>
    public async Task<List<string>> InstallAsync(string projectId, ContentType type, ModrinthVersion? version, IProgress<string>? status, CancellationToken ct)
    {
        // Resource packs need no loader. Mods and shader packs cannot be installed without one.
        if (type != ContentType.ResourcePack && instance.Loader == null)
            throw new LauncherException(type == ContentType.Shader ? "Iris has to be installed before its shader packs can load." : "The Fabric loader has to be installed before this can be added.");
        List<string> installed = [];
        HashSet<string> seen = [];
        IReadOnlyList<(string ProjectId, string Name)> required = ShaderModsFor(instance.LoaderKind);

        // A shader pack needs one of the mods that load it. If none is installed, the first one
        // Modrinth has a fitting version for is added first.
        if (type == ContentType.Shader && !required.Any(IsInstalled))
        {
            string? loader = null;
            foreach ((string id, string _) in required)
                if ((await Modrinth.GetVersionsAsync(id, Modrinth.LoadersFor(ContentType.Mod, instance), instance.GameVersion, ct)).Count > 0)
                {
                    loader = id;
                    break;
                }

            // If no loader mod fits, the first name in the list is the one given in the error.
            string name = loader == null ? required[0].Name : required.First(l => l.ProjectId == loader).Name;
            if (loader == null)
                throw new LauncherException($"There is no {name} for Minecraft {instance.GameVersion} on {instance.LoaderName}.");
            status?.Report("Adding " + name + " first");
            // The loader mod is installed as a dependency and goes through the same 'seen' set, so
            // it is not installed twice.
            await InstallOneAsync(loader, ContentType.Mod, null, true, installed, seen, status, ct);
        }
        await InstallOneAsync(projectId, type, version, false, installed, seen, status, ct);
        if (!batching) Changed?.Invoke(instance.Id);
        return installed;
    }

    async Task InstallOneAsync(string projectId, ContentType type, ModrinthVersion? version, bool dependency, List<string> installed, HashSet<string> seen, IProgress<string>? status, CancellationToken ct)
    {
        // 'seen' stops a project from being installed twice within one call, and stops requirement
        // loops from recursing without end.
        if (!seen.Add(projectId)) return;
        if (version == null)
        {
            List<ModrinthVersion> versions = await Modrinth.GetVersionsAsync(projectId, Modrinth.LoadersFor(type, instance), instance.GameVersion, ct);
            // With no version given, the first release in the list is taken, else the first
            // version of any type. Finding none at all is an error.
            version = versions.FirstOrDefault(static l => l.VersionType == "release") ?? versions.FirstOrDefault()
                ?? throw new LauncherException("There is no version of this for Minecraft " + instance.GameVersion + ".");
        }
        ModrinthProject project = await Modrinth.GetProjectAsync(projectId, ct);
        // The client project is never installed through here into a Midnight Client instance,
        // which provides it already.
        if (project.Slug == Update.Asset && instance.MidnightClient) return;

        // Incompatibility is only checked against projects that are already recorded as installed.
        List<string> clashes = [.. version.Dependencies.Where(static l => l.Type == "incompatible" && l.ProjectId != null).Select(static l => l.ProjectId!).Where(InstalledProjects().Contains)];
        if (clashes.Count > 0)
        {
            IEnumerable<string> titles = (await Modrinth.GetProjectsAsync(clashes, ct)).Select(static l => l.Title);
            throw new LauncherException(project.Title + " does not work together with " + string.Join(", ", titles) + ", which is already installed.");
        }

        /* Every required mod that is missing, with its own requirements behind it. */
        foreach (ModrinthDependency need in version.Dependencies.Where(static l => l.Type == "required"))
        {
            ModrinthVersion? pinned = need.VersionId != null ? await Modrinth.GetVersionAsync(need.VersionId, ct) : null;
            string? prerequisite = need.ProjectId ?? pinned?.ProjectId;
            // Requirements that name neither a project nor a version, or that are already
            // installed, are skipped.
            if (prerequisite == null || InstalledProjects().Contains(prerequisite)) continue;
            /* A pinned version made for a different Minecraft release is replaced by one that fits. */
            if (pinned != null && !pinned.GameVersions.Contains(instance.GameVersion)) pinned = null;
            status?.Report("Adding a required mod");
            // A requirement installs its own requirements first, so everything it needs is in
            // place before its file.
            await InstallOneAsync(prerequisite, ContentType.Mod, pinned, true, installed, seen, status, ct);
        }

        ModrinthFile file = version.PrimaryFile ?? throw new LauncherException("This version has no file attached.");
        string folder = FolderOf(type);
        Directory.CreateDirectory(folder);
        string name = Path.GetFileName(file.FileName);
        // Only a bare file name from Modrinth is accepted, so the download cannot land outside the
        // folder.
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new LauncherException("Modrinth returned a file name this launcher cannot therefore use.");
        status?.Report("Downloading " + project.Title);

        string target = Path.Combine(folder, name);

        /* A copy already staged for an update is moved into place instead of downloaded again. */
        string stagedPath = StagedPath(file);
        // The staged copy is moved only when no file with that name exists yet. The download step
        // runs on the target either way.
        if (File.Exists(stagedPath) && !File.Exists(target))
            File.Move(stagedPath, target);

        await new Net.Downloader(8).RunAsync([new Net.DownloadItem(file.Url, target, file.Size, file.Hashes.GetValueOrDefault("sha1"), file.Hashes.GetValueOrDefault("sha256"))], null, ct);

        lock (Gate)
        {
            Dictionary<string, ContentInfo> map = ReadInfo();
            /* Older files of the same project in this folder are replaced by the new one. */
            ContentInfo? prior = null;
            string? priorFile = null;
            // The matching records are copied into a list first, because the map is changed inside
            // the loop.
            foreach ((string key, ContentInfo info) in map.Where(l => l.Value.ProjectId == project.Id && l.Key.StartsWith(type + ":")).ToList())
            {
                // Taking away the "Type:" prefix from the key leaves the file name. Both the
                // enabled and the disabled form are checked.
                string known = Path.Combine(folder, key[(type.ToString().Length + 1)..]);
                foreach (string candidate in new[] { known, known + ".disabled" })
                    if (File.Exists(candidate) && !Path.GetFileName(candidate).Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        /* The first file replaced by a different version is kept aside, so the
                           update can be undone. */
                        if (priorFile == null && info.VersionId != version.Id)
                            try
                            {
                                Directory.CreateDirectory(ReplacedFolder);
                                File.Move(candidate, Path.Combine(ReplacedFolder, Path.GetFileName(candidate)), true);
                                priorFile = Path.GetFileName(candidate);
                                prior = info;
                                continue;
                            }
                            catch (IOException) { }
                        // Files of the same version, and any after the first kept aside, are
                        // deleted.
                        File.Delete(candidate);
                    }
                /* A file kept aside by an earlier update is no longer needed. */
                string? older = info.PreviousFile;
                // Only the newest replaced file is kept, so an update can be undone just one step
                // back.
                if (older != null && older != priorFile) DeleteQuietly(Path.Combine(ReplacedFolder, older));
                map.Remove(key);
            }
            // The record kept aside loses its own earlier version, so records never nest more than
            // one level.
            if (prior != null) { prior.Previous = null; prior.PreviousFile = null; }
            map[KeyOf(type, name)] = new ContentInfo
            {
                ProjectId = project.Id, VersionId = version.Id, VersionNumber = version.VersionNumber,
                VersionType = version.VersionType, Title = project.Title, IconUrl = project.IconUrl,
                Sha1 = file.Hashes.GetValueOrDefault("sha1"), Dependency = dependency, Previous = prior, PreviousFile = priorFile,
            };
            WriteInfo(map);
        }
        // The list can be shared, so adding to it is locked.
        lock (installed) { installed.Add(project.Title); }
    }

    /// <summary>What applying a set of updates would change, worked out without applying them.</summary>
    /// <param name="Breaks">For each updated file, the problems that its update alone causes.</param>
    /// <param name="Together">Problems that exist only once the updates are applied.</param>
    /// <param name="Unchecked">Enabled mods whose version is not known, so they could not be checked.</param>
    /// <param name="Problems">Problems the instance already has.</param>
    public sealed record UpdateReview(
        IReadOnlyDictionary<string, List<string>> Breaks,
        IReadOnlyList<string> Together,
        IReadOnlyList<string> Unchecked,
        IReadOnlyList<string> Problems);

    /// <summary>
    /// Compares the enabled mods as they are with how they would be after the given updates, and
    /// checks the staged files of other mods against the client that would be running.
    /// </summary>
    public async Task<UpdateReview> ReviewUpdatesAsync(IReadOnlyList<InstalledContent> updates, CancellationToken ct)
    {
        (Dictionary<string, ModrinthVersion> current, List<string> unidentified) = await SnapshotAsync(ct);

        // Problems the instance has now are remembered, so only problems that the updates bring in
        // are reported as new.
        List<string> problems = Compatibility.Evaluate(instance, current.Values.ToList());
        HashSet<string> known = [.. problems];

        List<InstalledContent> affected = [.. updates.Where(static l => l.Type == ContentType.Mod && l.Enabled && l.Update != null)];
        // Versions are keyed by path, so an update replaces the version of its own file.
        Dictionary<string, ModrinthVersion> after = new(current, StringComparer.OrdinalIgnoreCase);
        foreach (InstalledContent item in affected) after[item.Path] = item.Update!;
        List<string> together = [.. Compatibility.Evaluate(instance, after.Values.ToList()).Where(l => !known.Contains(l))];

        Dictionary<string, List<string>> breaks = new(StringComparer.OrdinalIgnoreCase);
        // Each update is tried alone only when the updates bring in new problems.
        if (together.Count > 0)
        {
            foreach (InstalledContent item in affected)
            {
                Dictionary<string, ModrinthVersion> without = new(after, StringComparer.OrdinalIgnoreCase);
                // Undoing this one update means putting back its old version, or dropping it if it
                // had none.
                if (current.TryGetValue(item.Path, out ModrinthVersion? old)) without[item.Path] = old;
                else without.Remove(item.Path);
                HashSet<string> remaining = [.. Compatibility.Evaluate(instance, without.Values.ToList())];

                // A problem that goes away when this update is undone is blamed on it.
                List<string> caused = [.. together.Where(l => !remaining.Contains(l))];
                if (caused.Count > 0) breaks[item.Path] = caused;
            }
        }

        InstalledContent? client = affected.FirstOrDefault(static l => l.Info?.ProjectId == Modpack.ProjectId);
        // When the client itself is being updated, its staged jar is checked against. Otherwise
        // the installed client is used.
        string? clientJar = client != null && File.Exists(StagedPath(client.Update!.PrimaryFile!)) ? StagedPath(client.Update!.PrimaryFile!) : ClientJar();
        if (clientJar is { } jar)
        {
            /* Each staged update is linked against the client; what its installed file already
               failed on is not counted again. */
            List<(InstalledContent Item, List<string> Misfits)> misfits = await Task.Run(() => affected
                .Where(l => !ReferenceEquals(l, client) && l.Update!.PrimaryFile is { } primary && File.Exists(StagedPath(primary)))
                .AsParallel()
                .Select(l =>
                {
                    List<string> broken = LinkCheck.Misfits(StagedPath(l.Update!.PrimaryFile!), jar);
                    if (broken.Count > 0 && File.Exists(l.Path))
                        broken = [.. broken.Except(LinkCheck.Misfits(l.Path, jar))];
                    return (Item: l, Misfits: broken);
                })
                .Where(static r => r.Misfits.Count > 0)
                .ToList(), ct).ConfigureAwait(false);

            foreach ((InstalledContent item, List<string> _) in misfits)
            {
                string note = item.Update!.VersionNumber + " does not fit the client";
                if (!breaks.TryGetValue(item.Path, out List<string>? list)) breaks[item.Path] = list = [];
                list.Add(note);
                together.Add(item.Title + ": " + note);
            }
        }

        unidentified.Sort(StringComparer.OrdinalIgnoreCase);
        return new UpdateReview(breaks, together, unidentified, problems);
    }

    /// <summary>
    /// The version of every enabled mod, keyed by its path, and the titles of those whose version
    /// could not be found out.
    /// </summary>
    async Task<(Dictionary<string, ModrinthVersion>, List<string>)> SnapshotAsync(CancellationToken ct)
    {
        Dictionary<string, ModrinthVersion> versions = new(StringComparer.OrdinalIgnoreCase);
        List<string> unidentified = [];
        List<InstalledContent> known = [];

        foreach (InstalledContent item in List(ContentType.Mod).Where(static l => l.Enabled))
            if (item.Info?.VersionId is not null)
                known.Add(item);
            else if (!item.Managed)
                unidentified.Add(item.Title);

        Dictionary<string, ModrinthVersion> byId;
        try
        {
            // If the versions cannot be fetched, every known mod is listed as unidentified, and
            // the review still goes on.
            byId = (await Modrinth.GetVersionsByIdAsync(known.Select(static l => l.Info!.VersionId!), ct)).ToDictionary(l => l.Id);
        }
        catch (LauncherException)
        {
            byId = new Dictionary<string, ModrinthVersion>();
        }

        foreach (InstalledContent item in known)
            if (byId.TryGetValue(item.Info!.VersionId!, out ModrinthVersion? version)) versions[item.Path] = version;
            else unidentified.Add(item.Title);

        return (versions, unidentified);
    }

    /// <summary>Installs the update found for an item, if there is one.</summary>
    public async Task UpdateAsync(InstalledContent item, IProgress<string>? status, CancellationToken ct)
    {
        if (item.Update == null || item.Info?.ProjectId == null) return;
        await InstallAsync(item.Info.ProjectId, item.Type, item.Update, status, ct);
    }

    /// <summary>
    /// Updates several items, four at a time, and reports how many are done. Items that fail are
    /// returned with their error; 'Changed' is raised once at the end.
    /// </summary>
    public async Task<List<(InstalledContent Item, string Error)>> UpdateManyAsync(IReadOnlyList<InstalledContent> items, IProgress<int>? done, CancellationToken ct)
    {
        List<(InstalledContent Item, string Error)> failed = [];
        int count = 0;
        using SemaphoreSlim slots = new(4);
        // InstallAsync reads 'batching' to hold back its own 'Changed', so it is raised once for
        // the whole batch.
        batching = true;
        try
        {
            await Task.WhenAll(items.Select(async item =>
            {
                await slots.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    try { await UpdateAsync(item, null, ct).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is LauncherException or IOException or HttpRequestException)
                    {
                        // 'failed' is filled from several tasks at once, so adding to it is
                        // locked.
                        lock (failed) { failed.Add((item, ex.Message)); }
                    }
                }
                finally
                {
                    slots.Release();
                    // Failed items are counted as done too, so the count always reaches the number
                    // of items.
                    done?.Report(Interlocked.Increment(ref count));
                }
            })).ConfigureAwait(false);
        }
        finally
        {
            batching = false;
            // 'Changed' is raised even when the batch was cancelled or threw, since some items may
            // already have changed.
            Changed?.Invoke(instance.Id);
        }
        return failed;
    }

    /// <summary>Where updates are downloaded ahead of being installed.</summary>
    string StageFolder => Path.Combine(instance.MidnightDir, "mod-updates");

    /// <summary>Where a file replaced by an update is kept, so the update can be undone.</summary>
    string ReplacedFolder => Path.Combine(instance.MidnightDir, "replaced-mods");

    /// <summary>
    /// Staged files are named after Modrinth's file name, so InstallOneAsync finds them under the
    /// same path.
    /// </summary>
    string StagedPath(ModrinthFile file) => Path.Combine(StageFolder, Path.GetFileName(file.FileName));

    static void DeleteQuietly(string path) { try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }

    /// <summary>
    /// Downloads the updates of the given mods ahead of time, so installing them later needs no
    /// download.
    /// </summary>
    public Task StageAsync(IReadOnlyList<InstalledContent> items, CancellationToken ct) =>
        StageAsync(items.Where(static l => l.Type == ContentType.Mod && l.Update?.PrimaryFile != null).Select(static l => l.Update!.PrimaryFile!), ct);

    public async Task StageAsync(IEnumerable<ModrinthFile> mods, CancellationToken ct)
    {
        Directory.CreateDirectory(StageFolder);
        List<Net.DownloadItem> items = [.. mods.Select(StageItem)];
        /* Staging is optional; whatever failed is simply downloaded when it is installed. */
        try { await new Net.Downloader(6).RunAsync(items, null, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is LauncherException or IOException or HttpRequestException) { }
    }

    Net.DownloadItem StageItem(ModrinthFile file) =>
        new(file.Url, StagedPath(file), file.Size, file.Hashes.GetValueOrDefault("sha1"), file.Hashes.GetValueOrDefault("sha256"));

    /// <summary>Throws away whatever was downloaded and not applied.</summary>
    public void DiscardStaged()
    {
        // If the folder cannot be deleted, its files stay. Their download is just not reused.
        try { if (Directory.Exists(StageFolder)) Directory.Delete(StageFolder, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Whether an update of this item can be undone: it is not the launcher's own, and the file it
    /// replaced is still kept.
    /// </summary>
    public bool CanGoBack(InstalledContent item) =>
        !item.Managed && item.Info?.Previous != null && item.Info.PreviousFile is { } previousFile &&
        File.Exists(Path.Combine(ReplacedFolder, previousFile));

    /// <summary>Puts back the file an update replaced and restores what was recorded about it.</summary>
    public void GoBack(InstalledContent item)
    {
        if (!CanGoBack(item)) throw new LauncherException("There is no replaced file left to put back.");
        string folder = FolderOf(item.Type);
        string previousFile = item.Info!.PreviousFile!;
        lock (Gate)
        {
            // The replaced file is moved back over anything with the same name.
            File.Move(Path.Combine(ReplacedFolder, previousFile), Path.Combine(folder, previousFile), true);
            // When the file names match, the move has already put the old file back, and deleting
            // would remove it.
            if (!Path.GetFileName(item.Path).Equals(previousFile, StringComparison.OrdinalIgnoreCase))
                File.Delete(item.Path);

            Dictionary<string, ContentInfo> map = ReadInfo();
            map.Remove(KeyOf(item.Type, item.FileName));
            // The record kept from before the update becomes the current record again, under the
            // old file name.
            map[KeyOf(item.Type, previousFile)] = item.Info.Previous!;
            WriteInfo(map);
        }

        Changed?.Invoke(instance.Id);
    }

    /// <summary>The path of the enabled client jar in the instance's mods, if there is one.</summary>
    string? ClientJar() =>
        List(ContentType.Mod).FirstOrDefault(static l => l.Enabled &&
            (l.Info?.ProjectId == Modpack.ProjectId || l.FileName.StartsWith(Update.Asset, StringComparison.OrdinalIgnoreCase)))?.Path;

    public static void NotifyChanged(string instanceId) => Changed?.Invoke(instanceId);

    /// <summary>
    /// Switches an item on or off by renaming it. 'because' records why it was switched off;
    /// switching it on again clears that.
    /// </summary>
    public void SetEnabled(InstalledContent item, bool enabled, string? because = null)
    {
        // The launcher's own files, folders, and items already in the requested state are left
        // unchanged, without an error.
        if (item.Managed || item.Enabled == enabled || Directory.Exists(item.Path)) return;
        // Switching on takes away the 9-character ".disabled" ending. Switching off adds it.
        string target = enabled ? item.Path[..^9] : item.Path + ".disabled";
        // The file is renamed first. If the record cannot be written afterwards, the rename still
        // stands.
        File.Move(item.Path, target, true);
        try
        {
            lock (Gate)
            {
                Dictionary<string, ContentInfo> map = ReadInfo();
                string key = KeyOf(item.Type, item.FileName);
                map.TryGetValue(key, out ContentInfo? info);
                if (!enabled && because != null)
                {
                    // A reason is recorded even for an item that nothing else is known about.
                    if (info == null) info = map[key] = new ContentInfo();
                    info.OffBecause = because;
                    info.OffAt = DateTime.UtcNow;
                    WriteInfo(map);
                }
                else if (info?.OffBecause != null)
                {
                    info.OffBecause = null;
                    info.OffAt = null;
                    WriteInfo(map);
                }
            }
        }
        catch (IOException) { }
        Changed?.Invoke(instance.Id);
    }

    /// <summary>Deletes an item and what was recorded about it.</summary>
    public void Remove(InstalledContent item)
    {
        if (item.Managed) throw new LauncherException("This is part of the Midnight client and cannot be removed.");
        // A pack folder is deleted with everything in it.
        if (Directory.Exists(item.Path)) Directory.Delete(item.Path, true);
        else if (File.Exists(item.Path)) File.Delete(item.Path);
        try
        {
            lock (Gate)
            {
                Dictionary<string, ContentInfo> map = ReadInfo();
                if (map.Remove(KeyOf(item.Type, item.FileName))) WriteInfo(map);
            }
        }
        catch (IOException) { }
        Changed?.Invoke(instance.Id);
    }

    /// <summary>
    /// Copies files chosen by the user into the folder for their kind - '.jar' for mods, '.zip'
    /// for the rest - and returns the names of those copied.
    /// </summary>
    public List<string> AddFiles(ContentType type, IEnumerable<string> files)
    {
        string folder = FolderOf(type);
        Directory.CreateDirectory(folder);
        List<string> added = [];
        foreach (string file in files)
        {
            // Extensions are compared ignoring case. Files of the wrong kind are skipped silently.
            string extension = Path.GetExtension(file).ToLowerInvariant();
            if (type == ContentType.Mod && extension != ".jar") continue;
            if (type != ContentType.Mod && extension != ".zip") continue;
            // A file with the same name is overwritten.
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            added.Add(Path.GetFileName(file));
        }
        return added;
    }

    static string Sha1Of(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // Lowercase hex, so the hash compares equal to the stored and looked-up hashes.
        return Convert.ToHexString(SHA1.HashData(stream)).ToLowerInvariant();
    }
}
