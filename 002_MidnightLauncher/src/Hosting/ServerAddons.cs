using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Midnight.Launcher.Content;
using Midnight.Launcher.Net;

namespace Midnight.Launcher.Hosting;

/// <summary>
/// Manages a server's mods or plugins folder - listing, toggling, removing, identifying, and installing from Modrinth.
/// A disabled addon keeps its file under an added suffix.
/// </summary>
public static class ServerAddons
{
    /// <summary>
    /// What is remembered about an addon file. It holds only while the file's size and write time still match.
    /// </summary>
    private sealed record Served(
        long Size,
        long Written,
        string? ProjectId,
        string? Title,
        string? IconUrl,
        string? Version);

    /// <summary>
    /// Serializes every read and rewrite of the identity file, so one identification's
    /// read-merge-write can't interleave with another's and drop its entries.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>The folder a server's addons live in.</summary>
    public static string FolderOf(HostedServer server) => Path.Combine(server.Folder, ServerSoftware.AddonFolder(server.Kind));

    /// <summary>
    /// Every addon file in that folder, enabled or not. Not recursive: loaders read the top level and nothing below it.
    /// A remembered identity is handed to a file only while its size and write time are unchanged.
    /// </summary>
    public static List<ServerAddon> List(HostedServer server)
    {
        var folder = FolderOf(server);
        if (!Directory.Exists(folder))
        {
            return [];
        }

        var modsFolder = Path.Combine(server.Folder, ya.aeh.kz());
        var cache = Read(folder);

        return Directory.EnumerateFiles(folder)
            .Where(path => path.EndsWith(ya.aeh.aa(), StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(ya.aeh.ob(), StringComparison.OrdinalIgnoreCase))
            .Select(path =>
            {
                var details = JarInfo.Read(path, modsFolder);
                var file = new FileInfo(path);

                var addon = new ServerAddon
                {
                    Path = path,
                    Size = file.Length,
                    Title = details?.Name ?? NameOf(Path.GetFileName(path)),
                    Version = details?.Version,
                    IconUrl = details?.IconFile is null ? null : new Uri(details.IconFile).AbsoluteUri,
                };

                // Size and write-time ticks must both match; a jar replaced under the same name
                // falls through and is looked up afresh.
                if (cache.TryGetValue(KeyOf(path), out var known)
                    && known.Size == file.Length
                    && known.Written == file.LastWriteTimeUtc.Ticks)
                {
                    Hand(addon, known);
                }

                return addon;
            })
            .OrderBy(addon => addon.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>The cache's key for a file - its name without the suffix that switches it off.</summary>
    private static string KeyOf(string path)
    {
        var name = Path.GetFileName(path);

        // Drops the disabled suffix so an addon keeps its cached identity when it is switched off
        // or back on.
        return name.EndsWith(ya.aeh.La(), StringComparison.OrdinalIgnoreCase)
            ? name[..^ya.aeh.La().Length]
            : name;
    }

    /// <summary>The file the launcher keeps its remembered identities in, outside the addons' own folder.</summary>
    private static string IndexOf(string folder) => Path.Combine(Path.GetDirectoryName(folder.TrimEnd('\\', '/'))!, ya.aeh.LA());

    /// <summary>The remembered identities - empty when there are none, or the file won't deserialize.</summary>
    private static Dictionary<string, Served> Read(string folder)
    {
        lock (Gate)
        {
            try
            {
                var path = IndexOf(folder);
                if (File.Exists(path) && JsonSerializer.Deserialize<Dictionary<string, Served>>(File.ReadAllText(path), Json.Options) is { } saved)
                {
                    // Copied into a case-insensitive dictionary because deserialization builds one
                    // with the default comparer, and file names are matched without regard to
                    // case.
                    return new Dictionary<string, Served>(saved, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // An unreadable file counts as empty; the next finished identification writes a fresh one.
            }

            return new Dictionary<string, Served>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Hands a remembered identity to a freshly-read jar, preferring the remembered title and icon where there are any.</summary>
    private static void Hand(ServerAddon addon, Served known)
    {
        addon.Looked = true;

        // A cached miss still marks the addon as looked up, but leaves the title and version read
        // from the jar in place.
        if (known.ProjectId is null)
        {
            return;
        }

        addon.ProjectId = known.ProjectId;
        addon.Version = known.Version;
        addon.Title = known.Title ?? addon.Title;
        addon.IconUrl = known.IconUrl ?? addon.IconUrl;
    }

    /// <summary>A file's name with the suffix that switches it off and the archive extension taken away - the name it's shown by.</summary>
    private static string NameOf(string name)
    {
        if (name.EndsWith(ya.aeh.La(), StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^ya.aeh.La().Length];
        }

        // The 4 is the length of the archive extension that aa() is checked against.
        return name.EndsWith(ya.aeh.aa(), StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }

    /// <summary>
    /// Works out what each addon not yet looked up is, from Modrinth's catalogue by file hash, and writes what's found
    /// next to the folder afterwards, so the next open reads it back off disk instead of asking.
    /// Returns the addons whose shown title, icon or version changed.
    /// </summary>
    public static async Task<List<ServerAddon>> IdentifyAsync(List<ServerAddon> addons, CancellationToken ct)
    {
        var changed = new List<ServerAddon>();
        var hashed = new Dictionary<string, (ServerAddon Addon, long Size, long Written)>(StringComparer.OrdinalIgnoreCase);

        foreach (var addon in addons.Where(addon => !addon.Looked))
        {
            try
            {
                var file = new FileInfo(addon.Path);
                // Keyed by lowercase hex SHA-1. Two byte-identical files share one key, so only
                // the last of them is kept and identified in this pass.
                hashed[Convert.ToHexString(SHA1.HashData(await File.ReadAllBytesAsync(addon.Path, ct))).ToLowerInvariant()] = (addon, file.Length, file.LastWriteTimeUtc.Ticks);
            }
            catch (IOException)
            {
                // Deleted or locked since the list was taken - that addon can't be identified this time.
            }
        }

        if (hashed.Count == 0)
        {
            return changed;
        }

        // One batched lookup for every hash, then one batched project fetch for the titles and
        // icons of all matches.
        var versions = await Modrinth.IdentifyAsync(hashed.Keys, ct);

        var projects = await Modrinth.GetProjectsAsync(versions.Values.Select(version => version.ProjectId), ct);

        var served = new List<(string Folder, string FileName, Served Info)>();

        // Hashes missing from the lookup result fall through with a null project id.
        foreach (var (sha, found) in hashed)
        {
            // A hash the catalogue doesn't know is still stored, with no project, so the addon is
            // marked looked up and isn't hashed and asked about again on the next open.
            var info = new Served(found.Size, found.Written, null, null, null, null);

            if (versions.TryGetValue(sha, out var version))
            {
                var project = projects.FirstOrDefault(candidate => candidate.Id == version.ProjectId);
                info = info with
                {
                    ProjectId = version.ProjectId,
                    Title = project?.Title,
                    IconUrl = project?.IconUrl,
                    Version = version.VersionNumber,
                };
            }

            // Snapshot of the shown fields before Hand overwrites them; the addon is reported as
            // changed only when this joined string differs afterwards.
            var key = found.Addon.Title + ya.aeh.fS() + found.Addon.IconUrl + ya.aeh.fS() + found.Addon.Version;
            Hand(found.Addon, info);
            if (key != found.Addon.Title + ya.aeh.fS() + found.Addon.IconUrl + ya.aeh.fS() + found.Addon.Version)
            {
                changed.Add(found.Addon);
            }

            // Grouped by directory below, so each folder's index file is read and written once per
            // call.
            served.Add((Path.GetDirectoryName(found.Addon.Path)!, KeyOf(found.Addon.Path), info));
        }

        foreach (var group in served.GroupBy(entry => entry.Folder, StringComparer.OrdinalIgnoreCase))
        {
            lock (Gate)
            {
                // Re-read under the lock instead of reusing the earlier read, so entries another
                // call wrote meanwhile survive the merge.
                var saved = Read(group.Key);

                foreach (var (_, fileName, info) in group)
                {
                    saved[fileName] = info;
                }

                // Prunes names whose file is gone in both its enabled and disabled forms; a
                // disabled file still counts, since KeyOf strips the suffix and the entry must
                // outlive a toggle.
                foreach (var name in saved.Keys.Where(name => !File.Exists(Path.Combine(group.Key, name))
                    && !File.Exists(Path.Combine(group.Key, name + ya.aeh.La()))).ToList())
                {
                    saved.Remove(name);
                }

                try
                {
                    File.WriteAllText(IndexOf(group.Key), JsonSerializer.Serialize(saved, Json.Options));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Unwritten, the identities are simply looked up again next time.
                }
            }
        }

        return changed;
    }

    /// <summary>Search candidates for this server's loader and version - addons only.</summary>
    public static async Task<SearchResult> SearchAsync(HostedServer server, string query, int offset, CancellationToken ct)
    {
        var facets = new List<string[]>();

        if (ServerSoftware.TakesPlugins(server.Kind))
        {
            facets.Add([ya.aeh.VT()]);
        }
        else
        {
            facets.Add([ya.aeh.Vt()]);
            facets.Add([ya.aeh.VU(), ya.aeh.Vu()]);
        }

        facets.Add(ServerSoftware.ModrinthLoaders(server.Kind).Select(loader => ya.aeh.Vs() + loader).ToArray());
        facets.Add([ya.aeh.VV() + server.GameVersion]);

        var word = string.IsNullOrWhiteSpace(query) ? ya.aeh.FG() : ya.aeh.Vv();

        return await Net.Http.GetJsonAsync<SearchResult>(
            $"{ya.aeh.qw()}{ya.aeh.VW()}{Uri.EscapeDataString(query.Trim())}{ya.aeh.Vw()}{word}{ya.aeh.VX()}{offset}{ya.aeh.Vx()}{ya.aeh.VY()}{Uri.EscapeDataString(JsonSerializer.Serialize(facets))}",
            ya.aeh.Vy(), ct);
    }

    /// <summary>
    /// Installs a project and its required dependencies. Loaders read the top level of a server's addons folder
    /// and nothing below it, so the jar always lands there.
    /// </summary>
    public static async Task<List<string>> InstallAsync(HostedServer server, string projectId, CancellationToken ct)
    {
        var folder = FolderOf(server);
        Directory.CreateDirectory(folder);

        var loaders = ServerSoftware.ModrinthLoaders(server.Kind);
        var added = new List<string>();
        var seen = new HashSet<string>();
        var addons = List(server);

        async Task Pull(string ask, string? versionId, bool root)
        {
            // Guards against dependency cycles and repeats; each project id is pulled at most once
            // per install.
            if (!seen.Add(ask))
            {
                return;
            }

            ModrinthVersion? version;
            if (versionId is not null)
            {
                version = await Modrinth.GetVersionAsync(versionId, ct);
            }
            else
            {
                var versions = await Modrinth.GetVersionsAsync(ask, loaders, server.GameVersion, ct);
                // Prefers a version whose type matches fV(), otherwise falls back to the first one
                // the catalogue returns.
                version = versions.FirstOrDefault(candidate => candidate.VersionType == ya.aeh.fV()) ?? versions.FirstOrDefault();
            }

            var primary = version?.PrimaryFile;

            if (primary is null)
            {
                // Only the requested project fails the install when no file matches; a dependency
                // with no compatible file is skipped quietly.
                if (root)
                {
                    throw new LauncherException(ya.aeh.YA() + ServerSoftware.Title(server.Kind) + ya.aeh.Bs() + server.GameVersion + ya.aeh.X());
                }

                return;
            }

            var destination = Path.Combine(folder, Path.GetFileName(primary.FileName));

            // Dependencies already present by project or by file name aren't downloaded again; the
            // root is always downloaded so that reinstall and update work.
            if (!root && addons.Any(addon => addon.ProjectId == ask
                || string.Equals(addon.FileName, primary.FileName, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // Passes the size and both catalogue hashes along, presumably so the downloader can
            // check the file.
            await new Downloader(8).RunAsync([new DownloadItem(
                primary.Url,
                destination,
                primary.Size,
                primary.Hashes.GetValueOrDefault(ya.aeh.FI()),
                primary.Hashes.GetValueOrDefault(ya.aeh.Qz()))], null, ct);

            added.Add(destination);

            if (root)
            {
                // A reinstall or update would otherwise leave the older copy beside the new one under its old file name;
                // identifying what was already there finds it by project.
                await IdentifyAsync(addons, ct);
                // Deletes same-project files under other names. This relies on IdentifyAsync
                // having just filled in ProjectId for the addons listed before the download.
                foreach (var replaced in addons.Where(addon => addon.ProjectId == ask && !string.Equals(addon.Path, destination, StringComparison.OrdinalIgnoreCase)))
                {
                    File.Delete(replaced.Path);
                }
            }

            // Only dependencies whose type matches QR() and that name a project are followed; a
            // pinned version id is honoured when the catalogue gives one.
            foreach (var dependency in version!.Dependencies.Where(dependency => dependency.Type == ya.aeh.QR() && dependency.ProjectId is not null))
            {
                await Pull(dependency.ProjectId!, dependency.VersionId, false);
            }
        }

        await Pull(projectId, null, true);

        return added;
    }

    /// <summary>Switches an addon on or off by renaming the file with or without the disabled suffix.</summary>
    public static void SetEnabled(ServerAddon addon, bool on)
    {
        if (addon.Enabled == on)
        {
            return;
        }

        // Turning an addon on strips the suffix from the end of the path, so this assumes a
        // disabled path always ends with it.
        var to = on
            ? addon.Path[..^ya.aeh.La().Length]
            : addon.Path + ya.aeh.La();

        // Overwrites any file already at the target name, so enabling replaces a same-named
        // enabled copy.
        File.Move(addon.Path, to, overwrite: true);
    }

    /// <summary>Deletes an addon's file, enabled or not.</summary>
    public static void Remove(ServerAddon addon) => File.Delete(addon.Path);

    /// <summary>
    /// Copies jars the user already has into the server's addons folder. A file that isn't a jar, or a jar made for
    /// another loader, is left out with the reason. One that carries the same title as an installed addon under another
    /// file name replaces it, since a loader given two copies of the same addon loads only one of them.
    /// </summary>
    public static Dropped AddFiles(HostedServer server, IEnumerable<string> files)
    {
        var folder = FolderOf(server);
        Directory.CreateDirectory(folder);

        var modsFolder = Path.Combine(server.Folder, ya.aeh.kz());
        var kept = Kept(server.Kind);

        var added = new List<string>();
        var leftOut = new List<(string, string)>();
        var existing = List(server);

        foreach (var file in files)
        {
            var name = Path.GetFileName(file.TrimEnd('\\', '/'));

            // Anything that doesn't end in the jar extension, or isn't an existing file, is left
            // out; the reason differs for a directory.
            if (!file.EndsWith(ya.aeh.aa(), StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
            {
                leftOut.Add((name, Directory.Exists(file) ? ya.aeh.Lb() : ya.aeh.LB()));
                continue;
            }

            var madeFor = JarInfo.MadeFor(file);

            // A jar whose loader can't be told is let through; only a known, incompatible loader
            // is refused.
            if (madeFor.Count > 0 && !madeFor.Overlaps(kept))
            {
                leftOut.Add((name, ya.aeh.LC() + While(madeFor) + ya.aeh.Lc()
                    + (ServerSoftware.TakesPlugins(server.Kind) ? ya.aeh.Ld() : ServerSoftware.Title(server.Kind) + ya.aeh.LD())));
                continue;
            }

            var destination = Path.Combine(folder, name);
            var title = JarInfo.Read(file, modsFolder)?.Name;

            try
            {
                // Copying a file onto itself is skipped, and nothing is added to the result for
                // it.
                if (string.Equals(Path.GetFullPath(file), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A jar with no readable title never replaces anything; only a title match under a
                // different file name deletes the older copy.
                foreach (var broken in existing.Where(addon => title is not null
                    && string.Equals(addon.Title, title, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(addon.FileName, name, StringComparison.OrdinalIgnoreCase)))
                {
                    File.Delete(broken.Path);
                }

                // Overwrites a same-named jar in place, so no delete is needed for that case.
                File.Copy(file, destination, overwrite: true);

                // A switched-off copy under the same name would otherwise sit beside the enabled one.
                File.Delete(destination + ya.aeh.La());
                // Reports the jar's own name when it has one, otherwise its file name without the
                // extension.
                added.Add(title ?? NameOf(name));
            }
            catch (IOException)
            {
                leftOut.Add((name, ya.aeh.LE()));
            }
            catch (UnauthorizedAccessException)
            {
                leftOut.Add((name, ya.aeh.Le()));
            }
        }

        return new Dropped(added, leftOut);
    }

    public sealed record Dropped(List<string> Added, List<(string Name, string Why)> LeftOut);

    /// <summary>The loaders an addon may be made for and still run on this kind of server.</summary>
    private static HashSet<string> Kept(ServerKind kind) => kind switch
    {
        ServerKind.Paper or ServerKind.Purpur => [ya.aeh.LF()],
        ServerKind.Fabric => [ya.aeh.fD()],
        ServerKind.NeoForge => [ya.aeh.fd(), ya.aeh.ez()],
        ServerKind.Forge => [ya.aeh.ez()],
        _ => [],
    };

    /// <summary>
    /// The first loader found, in this order, picks the wording; any other loader gets the generic
    /// text.
    /// </summary>
    private static string While(HashSet<string> madeFor) => madeFor.Contains(ya.aeh.LF()) ? ya.aeh.Lh()
        : madeFor.Contains(ya.aeh.fD()) ? ya.aeh.LH()
        : madeFor.Contains(ya.aeh.fE()) ? ya.aeh.Lg()
        : madeFor.Contains(ya.aeh.fd()) ? ya.aeh.LG()
        : ya.aeh.Lf();
}
