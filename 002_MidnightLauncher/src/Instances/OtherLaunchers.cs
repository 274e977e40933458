/*
 * Looks for Minecraft instances kept by several other launchers and copies their mods, resource
 * packs, shader packs and config files into an instance. Scan runs one probe per launcher through
 * Try. Each probe reads that launcher's folders, JSON files or an SQLite copy and turns them into
 * OtherInstance records; Importable leaves three probes out. LoaderOf guesses a loader by counting
 * marker entries inside jar archives. Copy reads mod ids in parallel, plans which files to take
 * and where they land, and then runs the copies through Together while reporting progress.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Midnight.Launcher.Launch;
using Midnight.Launcher.Minecraft;

namespace Midnight.Launcher.Instances;

public static class OtherLaunchers
{
    /// <summary>
    /// When set, Here returns this unchanged, so every probe reads these folders instead of the
    /// user's real ones.
    /// </summary>
    public static Places? Override { get; set; }

    public static Places Here(string midnightRoot) => Override ?? new Places(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        OfficialLauncher.MinecraftFolder,
        midnightRoot);

    public static List<OtherLauncher> Find(Places at) => Scan(at, false);

    public static List<OtherLauncher> Importable(Places at) => Scan(at, true);

    /// <summary>
    /// The probe order fixes the order of the result; importable mode skips the Prism, MultiMC and
    /// GDLauncher probes.
    /// </summary>
    private static List<OtherLauncher> Scan(Places at, bool importable)
    {
        var got = new List<OtherLauncher>();
        Try(got, ya.aeh.jJ(), () => CurseForge(at));
        if (!importable)
        {
            Try(got, ya.aeh.jj(), () => Prism(at));
            Try(got, ya.aeh.jK(), () => MultiMC(at));
            Try(got, ya.aeh.jk(), () => GDLauncher(at));
        }
        Try(got, ya.aeh.jL(), () => AtLauncher(at));
        Try(got, ya.aeh.jl(), () => Hmcl(at));
        Try(got, ya.aeh.jM(), () => Pcl2(at));
        return got;
    }

    /// <summary>
    /// A null result means the launcher was not found and adds nothing. An empty list still adds
    /// the launcher, with no instances. Only the listed exception types are swallowed, so one
    /// unreadable launcher does not end the scan; any other exception propagates.
    /// </summary>
    private static void Try(List<OtherLauncher> got, string launcher, Func<List<OtherInstance>?> find)
    {
        try
        {
            var found = find();
            if (found is not null) got.Add(new OtherLauncher(launcher, found));
        }
        catch (Exception ex) when
            (ex is IOException or UnauthorizedAccessException or JsonException
                or InvalidOperationException or FormatException) { }
    }

    private static List<OtherInstance>? CurseForge(Places at)
    {
        var cache = Path.Combine(at.MinecraftFolder, ya.aeh.iT());
        if (!File.Exists(cache)) return null;

        var found = new List<OtherInstance>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A missing property or a non-object value falls back to an empty sequence, giving an
        // empty list rather than null.
        foreach (var kv in Json(cache)?[ya.aeh.iv()]?.AsObject()
                           ?? [])
        {
            var data = kv.Value;
            // Entries whose version id Keyed cannot resolve are skipped.
            if (Keyed(at.MinecraftFolder, Text(data?[ya.aeh.iY()]) ?? ya.aeh.BK()) is not var
                    (loader, game, modpack)) continue;

            var folder = Text(data?[ya.aeh.iy()]) is { Length: > 0 } saved ? saved
                         : at.MinecraftFolder;
            // Folders inside MidnightRoot are skipped, so the launcher's own instances are not
            // offered for import.
            if (Owned(folder, at.MidnightRoot)) continue;
            // The dedup key joins the normalised folder, game and loader; the set ignores case, so
            // "C:\Mc" and "c:\mc\" give one entry.
            if (!seen.Add(Norm(folder) + ya.aeh.fS() + game + ya.aeh.fS() + loader)) continue;

            var name = Text(data?[ya.aeh.i()]) is { Length: > 0 } s ? s
                       : ModLoaders.Name(loader) + ya.aeh.Bs() + game;
            found.Add(new OtherInstance(ya.aeh.jJ(), name, game, loader,
                Path.Combine(folder, ya.aeh.Je()), folder, modpack));
        }
        return found;
    }

    /// <summary>
    /// Resolves a version id to a loader, a game and a modpack value, or null. Ids that are empty
    /// or hold invalid filename characters are rejected before they are used as a path segment. The
    /// version JSON is tried first, then three id patterns in order.
    /// </summary>
    private static (string Loader, string Game, string Modpack)? Keyed(string minecraftFolder,
                                                                       string versionId)
    {
        if (versionId.Length == 0 || versionId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return null;

        if (Path.Combine(minecraftFolder, ya.aeh.BA(), versionId, versionId + ya.aeh.bl()) is
                { } blob && File.Exists(blob))
        {
            // The JSON route needs a non-empty top-level string; its value becomes Game and the
            // third colon part of the matching library name becomes Modpack.
            if (Json(blob) is { } data && Text(data[ya.aeh.jm()]) is { Length: > 0 } modpack)
            {
                foreach (var item in (data[ya.aeh.Ba()] as JsonArray) ?? [])
                {
                    var value = (Text(item?[ya.aeh.i()]) ?? ya.aeh.BK()).Split(':');
                    // Names with fewer than three colon parts, such as "a:b", are ignored; the
                    // first library whose first two parts match one of the four pairs decides the
                    // result.
                    var loader = value.Length < 3 ? null : (value[0], value[1]) switch
                    {
                        var (owner, artifact) when owner == ya.aeh.jN() && artifact == ya.aeh.jP()
                            => ya.aeh.fD(),
                        var (owner, artifact) when owner == ya.aeh.jn() && artifact == ya.aeh.jp()
                            => ya.aeh.fE(),
                        var (owner, artifact) when owner == ya.aeh.jO() &&
                                                   (artifact == ya.aeh.fd() || artifact == ya.aeh.ez())
                            => ya.aeh.fd(),
                        var (owner, artifact) when owner == ya.aeh.jo() &&
                                                   (artifact == ya.aeh.ez() || artifact == ya.aeh.jQ())
                            => ya.aeh.ez(),
                        _ => null
                    };
                    if (loader is not null) return (loader, modpack, value[2]);
                }
            }
        }

        // NamedVersion maps group 1, lowercased, to the loader, group 3 to Game and group 2 to
        // Modpack.
        if (NamedVersion.Match(versionId) is { Success: true } named)
            return (named.Groups[1].Value.ToLowerInvariant(), named.Groups[3].Value,
                named.Groups[2].Value);
        if (FabricVersion.Match(versionId) is { Success: true } fabric)
            return (ya.aeh.ez(), fabric.Groups[1].Value, fabric.Groups[2].Value);
        // This pattern counts only when ModLoaders.NeoForgeGame gives a game for group 1; group 1
        // itself becomes Modpack.
        if (NeoForgeVersion.Match(versionId) is { Success: true } legacyForge &&
            ModLoaders.NeoForgeGame(legacyForge.Groups[1].Value) is { } newGame)
            return (ya.aeh.fd(), newGame, legacyForge.Groups[1].Value);

        return null;
    }

    private static List<OtherInstance>? Prism(Places at)
    {
        var data = Path.Combine(at.Home, ya.aeh.jq());
        if (!Directory.Exists(data)) return null;

        // The game folder defaults to the shared Minecraft folder and is replaced by a non-empty
        // setting from the JSON file below.
        var folder = at.MinecraftFolder;
        var inis = Path.Combine(data, ya.aeh.jR(), ya.aeh.Bd());
        if (File.Exists(inis) && Text(Json(inis)?[ya.aeh.jR()]?[ya.aeh.jr()])
                                 is { Length: > 0 } shared)
            folder = shared;

        var found = new List<OtherInstance>();

        var instances = Path.Combine(data, ya.aeh.iv());
        if (Directory.Exists(instances))
            foreach (var dir in Directory.EnumerateDirectories(instances))
            {
                var inner = Path.Combine(dir, ya.aeh.Je());
                if (!Directory.Exists(inner)) continue;
                // Each matching subfolder becomes its own instance, so one instance directory can
                // yield several records, or none.
                foreach (var mc in Directory.EnumerateDirectories(inner))
                {
                    var match = PrismComponent.Match(Path.GetFileName(mc));
                    if (!match.Success) continue;
                    var loader = match.Groups[1].Value.ToLowerInvariant();
                    found.Add(new OtherInstance(ya.aeh.jj(),
                        Cap(loader) + ya.aeh.Bs() + match.Groups[2].Value,
                        match.Groups[2].Value, loader, mc, folder, null));
                }
            }
        return found;
    }

    /// <summary>
    /// Each instance folder name must match MultiMcInstance: group 2, lowercased, is the loader and
    /// group 1 the game; other folders are skipped.
    /// </summary>
    private static List<OtherInstance>? MultiMC(Places at)
    {
        var data = Path.Combine(at.AppData, ya.aeh.jS());
        if (!Directory.Exists(data)) return null;

        var folder = at.MinecraftFolder;
        var cfg = Path.Combine(data, ya.aeh.js());
        if (File.Exists(cfg) && Text(Json(cfg)?[ya.aeh.jT()]) is { Length: > 0 } shared)
            folder = shared;

        var found = new List<OtherInstance>();
        var instances = Path.Combine(data, ya.aeh.jt());
        if (Directory.Exists(instances))
            foreach (var dir in Directory.EnumerateDirectories(instances))
            {
                var match = MultiMcInstance.Match(Path.GetFileName(dir));
                if (!match.Success) continue;
                var loader = match.Groups[2].Value.ToLowerInvariant();
                found.Add(new OtherInstance(ya.aeh.jK(),
                    Cap(loader) + ya.aeh.Bs() + match.Groups[1].Value,
                    match.Groups[1].Value, loader, dir, folder, null));
            }
        return found;
    }

    private static List<OtherInstance>? GDLauncher(Places at)
    {
        var data = Path.Combine(at.AppData, ya.aeh.jU());
        if (!Directory.Exists(data)) return null;

        var found = new List<OtherInstance>();
        var instances = Path.Combine(data, ya.aeh.iv());
        if (Directory.Exists(instances))
            foreach (var dir in Directory.EnumerateDirectories(instances))
            {
                var blob = Path.Combine(dir, ya.aeh.ju());
                var config = File.Exists(blob) ? Json(blob)?[ya.aeh.jV()] : null;
                // Folders whose config lacks a game string are skipped; a missing loader falls
                // back to a default before lowercasing.
                if (Text(config?[ya.aeh.JR()]) is not { } game) continue;
                var loader = (Text(config?[ya.aeh.Gs()]?[ya.aeh.jv()]) ?? ya.aeh.JM())
                                .ToLowerInvariant();

                // The first subfolder is used when it exists, otherwise the second is assumed
                // without checking.
                var folder = Directory.Exists(Path.Combine(dir, ya.aeh.bf()))
                             ? Path.Combine(dir, ya.aeh.bf())
                             : Path.Combine(dir, ya.aeh.jW());

                found.Add(new OtherInstance(ya.aeh.jk(),
                    Text(config?[ya.aeh.i()]) ?? Path.GetFileName(dir),
                    game, loader, Path.Combine(folder, ya.aeh.Je()), folder, null));
            }
        return found;
    }

    private static List<OtherInstance>? AtLauncher(Places at)
    {
        // The first existing candidate wins; with neither present the launcher counts as absent.
        var data = new[]
        {
            Path.Combine(at.Home, ya.aeh.jw(), ya.aeh.bG(), ya.aeh.jX()),
            Path.Combine(at.Home, ya.aeh.jx(), ya.aeh.jw(), ya.aeh.bG(), ya.aeh.jX()),
        }.FirstOrDefault(Directory.Exists);
        if (data is null) return null;

        return Directory.EnumerateDirectories(data)
                        .Select(At)
                        .OfType<OtherInstance>()
                        .ToList();
    }

    private static OtherInstance? At(string dir)
    {
        var json = Path.Combine(dir, ya.aeh.jY());
        if (!File.Exists(json)) return null;

        var data = Json(json);
        if (Text(data?[ya.aeh.jy()]) is not { } game) return null;

        var build = Text(data?[ya.aeh.jZ()]?[ya.aeh.i()]);
        // The loader is the build text before the first '-'; a build with no dash is used whole as
        // the loader and gives no modpack.
        var loader = build is null ? ya.aeh.JM() : build.Split('-')[0].ToLowerInvariant();

        var dash = build?.IndexOf('-') ?? -1;
        var modpack = dash > 0 ? build!.Substring(dash + 1) : null;
        // For two of the loaders a trailing separator plus game is cut: game.Length + 1
        // characters, so seven for game "1.20.1".
        if (modpack is not null &&
            (loader == ya.aeh.fD() || loader == ya.aeh.fE()) &&
            modpack.EndsWith(ya.aeh.fb() + game, StringComparison.Ordinal))
            modpack = modpack[..^(game.Length + 1)];

        return new OtherInstance(ya.aeh.jL(), Text(data?[ya.aeh.i()]) ?? Path.GetFileName(dir), game,
            loader, Path.Combine(dir, ya.aeh.Je()), dir, modpack);
    }

    private static List<OtherInstance>? Hmcl(Places at)
    {
        // A candidate counts only if it contains the instance subfolder.
        var data = new[]
        {
            Path.Combine(at.AppData, ya.aeh.jz()),
            Path.Combine(at.AppData, ya.aeh.KA()),
            Path.Combine(at.Home, ya.aeh.Cv(), ya.aeh.Ka(), ya.aeh.jz()),
            Path.Combine(at.Home, ya.aeh.Cv(), ya.aeh.Ka(), ya.aeh.KA()),
            Path.Combine(at.Home, ya.aeh.aY(), ya.aeh.ay(), ya.aeh.jz()),
            Path.Combine(at.Home, ya.aeh.aY(), ya.aeh.ay(), ya.aeh.KA()),
        }.FirstOrDefault(d => Directory.Exists(Path.Combine(d, ya.aeh.iv())));
        if (data is null) return null;

        // Rows use one layout: 0 id, 1 name, 2 game, 3 loader, 4 modpack; the rows built below
        // follow it.
        var rows = new List<string?[]>();
        var file = Path.Combine(data, ya.aeh.KB());
        if (File.Exists(file))
        {
            using var db = SqliteFile.OpenCopy(file);
            // If the database copy cannot be opened, the whole probe returns null and the launcher
            // is reported as absent.
            if (db is null) return null;
            if (db.HasTable(ya.aeh.Kb())) rows = db.Rows(ya.aeh.KC());
            else if (db.HasTable(ya.aeh.iv()))
                rows = db.Rows(ya.aeh.Kc());
        }
        else
        {
            var versions = Path.Combine(data, ya.aeh.iv());
            foreach (var dir in Directory.EnumerateDirectories(versions))
            {
                var json = Path.Combine(dir, ya.aeh.ju());
                var config = File.Exists(json) ? Json(json)?[ya.aeh.KD()] : null;
                if (config is null) continue;
                rows.Add(new[] { Path.GetFileName(dir), Text(config[ya.aeh.i()]),
                    Text(config[ya.aeh.Kd()]), Text(config[ya.aeh.Gs()]),
                    Text(config[ya.aeh.KE()]?[ya.aeh.I()]) });
            }
        }

        var found = new List<OtherInstance>();
        foreach (var row in rows)
        {
            // Rows missing an id or a game, or whose folder is gone, are skipped; an empty name
            // falls back to the id.
            if (row[0] is not { Length: > 0 } id || row[2] is not { Length: > 0 } game) continue;
            var folder = Path.Combine(data, ya.aeh.iv(), id);
            if (!Directory.Exists(folder)) continue;
            found.Add(new OtherInstance(ya.aeh.jl(),
                row[1] is { Length: > 0 } name ? name : id, game, (row[3] ??
                    ya.aeh.JM()).ToLowerInvariant(),
                Path.Combine(folder, ya.aeh.Je()), folder, row[4]));
        }
        return found;
    }

    private static List<OtherInstance>? Pcl2(Places at)
    {
        var root = new[]
        {
            Path.Combine(at.AppData, ya.aeh.Ke()),
            Path.Combine(at.Home, ya.aeh.Cv(), ya.aeh.Ka(), ya.aeh.Ke()),
            Path.Combine(at.Home, ya.aeh.aY(), ya.aeh.ay(), ya.aeh.Ke()),
        }.FirstOrDefault(Directory.Exists);
        if (root is null) return null;

        var maps = Path.Combine(root, ya.aeh.Bc());
        // A found root without the instance folder gives an empty list, unlike a missing root,
        // which gives null.
        if (!Directory.Exists(maps)) return [];

        return Directory.EnumerateDirectories(maps)
                        .Select(Pcl)
                        .OfType<OtherInstance>()
                        .ToList();
    }

    private static OtherInstance? Pcl(string dir)
    {
        var ini = Path.Combine(dir, ya.aeh.KF());
        if (!File.Exists(ini)) return null;

        string? game = null, modpack = null;
        var loader = ya.aeh.JM();
        // Later entries override earlier ones; a loader entry sets the loader and the modpack from
        // the same value.
        foreach (var entry in Json(ini)?[ya.aeh.Kf()]?.AsArray() ?? [])
        {
            var key = Text(entry?[ya.aeh.KG()]);
            var kind = key == ya.aeh.Kg() ? ya.aeh.fD()
                       : key == ya.aeh.KH() ? ya.aeh.fE()
                       : key == ya.aeh.jo() ? ya.aeh.ez()
                       : key == ya.aeh.jO() ? ya.aeh.fd()
                       : key == ya.aeh.Kh() ? ya.aeh.KI()
                       : null;
            if (key == ya.aeh.Ki())
                game = Text(entry?[ya.aeh.eV()]);
            else if (kind is not null)
            {
                loader = kind;
                modpack = Text(entry?[ya.aeh.eV()]);
            }
        }
        // A folder with no game entry yields no instance.
        if (game is null) return null;

        var name = Path.GetFileName(dir);
        var tag = Path.Combine(dir, ya.aeh.KJ());
        if (File.Exists(tag))
            name = File.ReadLines(tag).Where(l => l.StartsWith(ya.aeh.kZ(), StringComparison.Ordinal))
                       .Select(l => l.Substring(5))
                       .FirstOrDefault(l => l.Length > 0) ?? name;

        var folder = Directory.Exists(Path.Combine(dir, ya.aeh.bf()))
                     ? Path.Combine(dir, ya.aeh.bf()) : Path.Combine(dir, ya.aeh.bG());
        return new OtherInstance(ya.aeh.jM(), name, game, loader,
            Path.Combine(folder, ya.aeh.Je()), folder, modpack);
    }

    /// <summary>
    /// Counts jars by marker entries; one jar can count on both sides. Ties go to the forge side: 3
    /// against 3 picks it. There, any jar with only the old marker picks the other value. On the
    /// fabric side quilt wins only when quiltOnly exceeds fabricOnly. Unreadable jars are skipped;
    /// returns null when nothing matched.
    /// </summary>
    public static string? LoaderOf(string modsFolder)
    {
        var forge = 0;
        var legacy = 0;
        var fabric = 0;
        var fabricOnly = 0;
        var quiltOnly = 0;
        foreach (var file in ModFiles(modsFolder))
            try
            {
                using var zip = ZipFile.OpenRead(file);
                var modern = zip.GetEntry(ya.aeh.GY()) is not null;
                var old = zip.GetEntry(ya.aeh.Kj()) is not null;
                var fabricMod = zip.GetEntry(ya.aeh.KK()) is not null
                    || zip.GetEntry(ya.aeh.Kk()) is not null;
                var quilt = zip.GetEntry(ya.aeh.KL()) is not null;
                if (modern || old)
                {
                    forge++;
                    if (old && !modern) legacy++;
                }
                if (fabricMod || quilt)
                {
                    fabric++;
                    if (fabricMod && !quilt) fabricOnly++;
                    if (quilt && !fabricMod) quiltOnly++;
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or
                                           UnauthorizedAccessException) { }
        if (forge + fabric == 0) return null;
        if (forge >= fabric) return legacy > 0 ? ya.aeh.fE() : ya.aeh.fD();
        return quiltOnly <= fabricOnly ? ya.aeh.ez() : ya.aeh.fd();
    }

    /// <summary>
    /// Returns an empty list for a missing folder; the order is case-insensitive, so results are
    /// stable across runs.
    /// </summary>
    public static IReadOnlyList<string> ModFiles(string folder)
        => !Directory.Exists(folder) ? Array.Empty<string>()
            : Directory.EnumerateFiles(folder)
                       .Where(f => f.EndsWith(ya.aeh.aa(), StringComparison.OrdinalIgnoreCase))
                       .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                       .ToList();

    /// <summary>
    /// Keeps subdirectories and files with one extension; a null game or missing folder gives an
    /// empty list.
    /// </summary>
    public static IReadOnlyList<string> Entries(string? game, string kind)
        => game is null || !Directory.Exists(Path.Combine(game, kind)) ? Array.Empty<string>()
            : Directory.EnumerateFileSystemEntries(Path.Combine(game, kind))
                       .Where(e => Directory.Exists(e) || e.EndsWith(ya.aeh.am(),
                           StringComparison.OrdinalIgnoreCase))
                       .OrderBy(e => e, StringComparer.OrdinalIgnoreCase)
                       .ToList();

    /// <summary>
    /// Returns null when the entry is missing, the archive or JSON is unreadable, or the id value
    /// is not a string.
    /// </summary>
    public static string? ModId(string jar)
    {
        try
        {
            using var zip = ZipFile.OpenRead(jar);
            if (zip.GetEntry(ya.aeh.GY()) is not { } entry) return null;
            using var reader = new StreamReader(entry.Open());
            var text = reader.ReadToEnd();
            var options = new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            };
            return Text(JsonNode.Parse(text, null, options)?[ya.aeh.I()]);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or
                                       UnauthorizedAccessException or JsonException or
                                       InvalidOperationException)
        {
            return null;
        }
    }

    public static OtherCopy Copy(OtherInstance from, Instance to, bool everything,
                                 IProgress<double>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(to.Mods);

        // Existing files of both extensions count as already installed when ids are compared
        // below.
        var existing = Directory.EnumerateFiles(to.Mods)
                                .Where(f => f.EndsWith(ya.aeh.aa(), StringComparison.OrdinalIgnoreCase) ||
                                            f.EndsWith(ya.aeh.ob(), StringComparison.OrdinalIgnoreCase))
                                .ToList();

        var sources = from.Mods;
        // Packs, shaders and config are copied only when everything is true.
        var packs = everything ? Entries(from.GameFolder, ya.aeh.JF()) : [];
        var shaders = everything ? Entries(from.GameFolder, ya.aeh.Jf()) : [];

        var configRoot = everything && from.GameFolder is not null
                         ? Path.Combine(from.GameFolder, ya.aeh.hH()) : null;
        var config = configRoot is not null && Directory.Exists(configRoot)
                     ? Directory.EnumerateFiles(configRoot, ya.aeh.BQ(), SearchOption.AllDirectories)
                                .ToList()
                     : new List<string>();

        var total = Math.Max(1, sources.Count + packs.Count + shaders.Count + config.Count);
        // Index i covers existing files first and then the sources, so source i's id sits at
        // existing.Count + i.
        var modIds = new string?[existing.Count + sources.Count];
        var paths = existing.Concat(sources).ToList();
        Together.Run(Enumerable.Range(0, paths.Count).ToList(),
            i => modIds[i] = ModId(paths[i]), ct);

        // Seeding with the ids already installed makes a source whose id is already present count
        // as repeated; a second source with the same id repeats too.
        var takenIds = new HashSet<string>(modIds.Take(existing.Count).OfType<string>(),
            StringComparer.OrdinalIgnoreCase);
        var planned = new List<(string Source, string Destination)>();
        var skipped = 0;
        var repeated = 0;

        var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < sources.Count; i++)
        {
            var id = modIds[existing.Count + i];
            // Jars without a readable id, and ids in Infrastructure, are counted as skipped and
            // not copied.
            if (id is null || Infrastructure.Contains(id)) { skipped++; continue; }
            if (!takenIds.Add(id)) { repeated++; continue; }
            var name = Path.GetFileName(sources[i]);
            // A name with this suffix loses its last nine characters and gets the plain jar
            // extension.
            if (name.EndsWith(ya.aeh.Kl(), StringComparison.OrdinalIgnoreCase))
                name = name[..^9] + ya.aeh.aa();
            // reserved stops two planned copies from picking the same free name before either file
            // exists.
            var destination = Unique(Path.Combine(to.Mods, name), reserved);
            reserved.Add(destination);
            planned.Add((sources[i], destination));
        }

        var packCopies = Neighbourly(packs, to.ResourcePacks);
        var shaderCopies = Neighbourly(shaders, to.ShaderPacks);
        var configCopies = new List<(string Source, string Destination)>();
        foreach (var file in config)
        {
            var destination = Path.Combine(to.GameDir, ya.aeh.hH(),
                Path.GetRelativePath(configRoot!, file));

            // Config files are never overwritten, and names with one prefix are never copied.
            if (!Path.GetFileName(file).StartsWith(ya.aeh.hZ(), StringComparison.OrdinalIgnoreCase) &&
                !File.Exists(destination))
                configCopies.Add((file, destination));
        }

        var work = Together.Interleave(planned, packCopies, shaderCopies, configCopies);

        // Items left out of the work count as already done; with total 10 and 6 work items,
        // progress starts at 0.4. total is at least 1, so the division is safe.
        var done = total - work.Count;
        progress?.Report(done / (double)total);
        Together.Run(work, copy =>
        {
            if (Directory.Exists(copy.Source)) Copy(copy.Source, copy.Destination);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(copy.Destination)!);
                File.Copy(copy.Source, copy.Destination);
            }
            // Interlocked keeps the shared counter correct if copies run on several threads.
            progress?.Report(Interlocked.Increment(ref done) / (double)total);
        }, ct);
        return new OtherCopy(planned.Count, packCopies.Count, shaderCopies.Count,
            configCopies.Count, repeated, skipped);
    }

    /// <summary>
    /// Each source keeps its name in the destination folder; it is dropped when a file or directory
    /// already has that name.
    /// </summary>
    private static List<(string Source, string Destination)> Neighbourly(
        IReadOnlyList<string> sources, string destinationFolder)
        => sources.Select(source => (source, Path.Combine(destinationFolder,
                  Path.GetFileName(source))))
                  .Where(copy => !File.Exists(copy.Item2) && !Directory.Exists(copy.Item2))
                  .ToList();

    /// <summary>
    /// Recreates the whole source tree under the destination; File.Copy without overwrite throws if
    /// a target file exists.
    /// </summary>
    private static void Copy(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source, ya.aeh.BQ(),
                     SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    /// <summary>
    /// Returns the path if it is free on disk and not pending, otherwise it tries numbered names
    /// from 2 upward until one is free. For "a.jar" it tries the 2 variant, then the 3 variant.
    /// </summary>
    private static string Unique(string path, IReadOnlySet<string> pending)
    {
        if (!File.Exists(path) && !pending.Contains(path)) return path;
        var directory = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var i = 2; ; i++)
        {
            var candidate = Path.Combine(directory, $"{name}{ya.aeh.Hc()}{i}{ya.aeh.HD()}{extension}");
            if (!File.Exists(candidate) && !pending.Contains(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Allows trailing commas and comments; malformed text throws JsonException, which Try and
    /// ModId catch.
    /// </summary>
    private static JsonNode? Json(string path)
        => JsonNode.Parse(File.ReadAllText(path), null, new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip
        });

    /// <summary>
    /// Only string values are returned; numbers, objects and arrays give null.
    /// </summary>
    private static string? Text(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>
    /// Trailing separators are removed, so "x/" and "x" normalise alike.
    /// </summary>
    private static string Norm(string path)
        => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// The added separator keeps "C:\Mid2" from counting as inside "C:\Mid"; the root itself counts
    /// as owned.
    /// </summary>
    private static bool Owned(string path, string root)
        => (Norm(path) + Path.DirectorySeparatorChar).StartsWith(
            Norm(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private static string Cap(string text)
        => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);

    /// <summary>
    /// Mod ids that Copy always skips, compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> Infrastructure = new(
        [ya.aeh.Hs(), ya.aeh.KM(), ya.aeh.Km(), ya.aeh.KN(), ya.aeh.Kn(), ya.aeh.KO()],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fallback patterns Keyed tries in this order; their group numbers matter to the mapping
    /// there.
    /// </summary>
    private static readonly Regex NamedVersion = new(ya.aeh.Ko(), RegexOptions.IgnoreCase);
    private static readonly Regex FabricVersion = new(ya.aeh.KP(), RegexOptions.IgnoreCase);
    private static readonly Regex NeoForgeVersion = new(ya.aeh.Kp(), RegexOptions.IgnoreCase);

    /// <summary>
    /// Folder-name patterns for the Prism and MultiMC probes: group 1 and group 2 are read as
    /// loader and game in one and as game and loader in the other.
    /// </summary>
    private static readonly Regex PrismComponent = new(ya.aeh.KQ(), RegexOptions.IgnoreCase);
    private static readonly Regex MultiMcInstance = new(ya.aeh.Kq(), RegexOptions.IgnoreCase);

    /// <summary>
    /// The four roots that every probe resolves its candidate paths against.
    /// </summary>
    public sealed record Places(string Home, string AppData, string MinecraftFolder, string MidnightRoot);
}
