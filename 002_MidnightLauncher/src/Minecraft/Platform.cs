using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Midnight.Launcher.Minecraft;

/// <summary>The operating system, the architecture and the classpath separator of the machine the launcher runs on.</summary>
public static class Platform
{
    public static string OsName => OperatingSystem.IsWindows() ? ya.aeh.fJ() : OperatingSystem.IsMacOS() ? ya.aeh.fi() : ya.aeh.fI();
    /// <summary>
    /// An unknown architecture falls back to the 64-bit x86 name.
    /// </summary>
    public static string Arch => RuntimeInformation.OSArchitecture switch {
        Architecture.X64 => ya.aeh.fj(), Architecture.X86 => ya.aeh.fK(), Architecture.Arm64 => ya.aeh.fk(), _ => ya.aeh.fj()
    };

    /// <summary>The key in the Mojang runtime catalog that matches this machine.</summary>
    public static string JavaRuntimeKey
    {
        get
        {
            var arm = RuntimeInformation.OSArchitecture == Architecture.Arm64;
            // Windows on Arm, 32-bit Windows and 64-bit Windows each have their own catalog key.
            if (OperatingSystem.IsWindows()) return arm ? ya.aeh.fM() : RuntimeInformation.OSArchitecture == Architecture.X86 ? ya.aeh.fl() : ya.aeh.fL();
            if (OperatingSystem.IsMacOS()) return arm ? ya.aeh.fN() : ya.aeh.fm();
            // Any OS other than Windows or macOS is treated as Linux.
            return RuntimeInformation.OSArchitecture == Architecture.X86 ? ya.aeh.fn() : ya.aeh.fI();
        }
    }
    /// <summary>The character the operating system uses between classpath entries.</summary>
    public static string ClasspathSeparator => OperatingSystem.IsWindows() ? ya.aeh.fO() : ya.aeh.Br();
}

/// <summary>The coordinates Maven uses to address an artifact, such as <c>net.minecraftforge:forge:1.21-51.0.33:installer</c>.</summary>
public static class Maven
{
    /// <summary>The path of the artifact relative to a repository, from <c>group:artifact:version[:classifier][@extension]</c>.</summary>
    public static string PathOf(string coordinates)
    {
        var extension = ya.aeh.fa();
        var at = coordinates.IndexOf('@');
        // The extension after '@' is cut off before splitting on ':', otherwise it would end up
        // inside the version or classifier part.
        if (at >= 0) { extension = coordinates[(at + 1)..]; coordinates = coordinates[..at]; }
        var parts = coordinates.Split(':');
        // Fewer than group, artifact and version cannot address a file, so this fails rather than
        // guess a folder.
        if (parts.Length < 3) throw new FormatException(ya.aeh.fB() + coordinates);
        // With a fourth part the classifier joins the file name after a dash, so a classifier
        // changes the file but not the folder.
        var file = parts.Length > 3 ? $"{parts[1]}{ya.aeh.fb()}{parts[2]}{ya.aeh.fb()}{parts[3]}{ya.aeh.X()}{extension}" : $"{parts[1]}{ya.aeh.fb()}{parts[2]}{ya.aeh.X()}{extension}";
        // Only the group's dots become folders; the artifact and version keep theirs.
        return $"{parts[0].Replace('.', '/')}{ya.aeh.FS()}{parts[1]}{ya.aeh.FS()}{parts[2]}{ya.aeh.FS()}{file}";
    }

    /// <summary>The coordinates without the version, used to find the newest copy of a library in several variants.</summary>
    public static string KeyOf(string coordinates)
    {
        var main = coordinates.Split('@')[0];
        var parts = main.Split(':');
        // The classifier stays in the key, so a classified jar and the plain jar of the same
        // library are never merged as variants.
        return parts.Length > 3 ? $"{parts[0]}{ya.aeh.Br()}{parts[1]}{ya.aeh.Br()}{parts[3]}" : parts[0] + ya.aeh.Br() + parts[1];
    }
}

public sealed class JavaRuntimes
{
    public const string ListUrl = "https://launchermeta.mojang.com/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json";
    private readonly MidnightPaths paths;
    public JavaRuntimes(MidnightPaths paths) { this.paths = paths; }

    /// <summary>Where Mojang installs one component under the runtime folder.</summary>
    public string HomeOf(string component) => Path.Combine(paths.Runtimes, component);
    public string ExecutableOf(string component)
    {
        var home = HomeOf(component);
        if (OperatingSystem.IsWindows()) return Path.Combine(home, ya.aeh.Fy(), ya.aeh.Fm());
        if (OperatingSystem.IsMacOS()) return Path.Combine(home, ya.aeh.FZ(), ya.aeh.aS(), ya.aeh.Fz(), ya.aeh.Fy(), ya.aeh.fA());
        return Path.Combine(home, ya.aeh.Fy(), ya.aeh.fA());
    }

    /// <summary>What is needed to install one component, and which files to mark executable afterwards.</summary>
    public async Task<(List<global::Midnight.Launcher.Net.DownloadItem> Items, List<(string Path, bool Executable)> Executables, List<(string Path, string Target)> Links)> PlanAsync(string component, CancellationToken ct)
    {
        var catalog = await global::Midnight.Launcher.Net.Http.GetJsonAsync(ya.aeh.tL(), ya.aeh.tl(), ct);
        var platform = catalog[Platform.JavaRuntimeKey]?[component] as JsonArray;
        // The platform or the component may be missing from the catalog, and a silent default would start the wrong Java.
        var bridge = platform?.OfType<JsonObject>().FirstOrDefault()?[ya.aeh.tM()]?[ya.aeh.ab()]?.GetValue<string>() ?? throw new LauncherException(ya.aeh.tm());
        var manifest = await global::Midnight.Launcher.Net.Http.GetJsonAsync(bridge, ya.aeh.tN(), ct);
        var home = HomeOf(component);
        var items = new List<global::Midnight.Launcher.Net.DownloadItem>();
        var executables = new List<(string, bool)>();
        var links = new List<(string, string)>();
        foreach (var (name, node) in manifest[ya.aeh.Sw()].AsObject())
        {
            // Manifest names always use '/', so they are turned into the local separator before
            // combining.
            var destination = Path.Combine(home, name.Replace('/', Path.DirectorySeparatorChar));
            var type = node?[ya.aeh.bq()]?.GetValue<string>();
            // Folders are created at once, while files are only queued for download.
            if (type == ya.aeh.tn()) Directory.CreateDirectory(destination);
            else if (type == ya.aeh.Fp()) { var raw = node[ya.aeh.FG()][ya.aeh.to()]; items.Add(new(raw[ya.aeh.ab()].GetValue<string>(), destination, raw[ya.aeh.Fh()].GetValue<long>(), raw[ya.aeh.FI()].GetValue<string>(), null)); executables.Add((destination, node[ya.aeh.tP()]?.GetValue<bool>() ?? false)); }
            else if (type == ya.aeh.tO()) links.Add((destination, node[ya.aeh.tp()].GetValue<string>()));
        }
        return (items, executables, links);
    }

    /// <summary>Outside Windows, marks the executables as such and creates the links the manifest lists.</summary>
    public static void Finish(List<(string Path, bool Executable)> executables, List<(string Path, string Target)> links)
    {
        // Windows has no Unix file modes and the runtime there needs no links.
        if (OperatingSystem.IsWindows()) return;
        foreach (var (file, executable) in executables)
            if (executable && File.Exists(file)) File.SetUnixFileMode(file, File.GetUnixFileMode(file) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        foreach (var (path, target) in links)
        {
            // An existing file or folder at the link path is kept, so running this twice does not
            // fail on the second pass.
            if (File.Exists(path) || Directory.Exists(path)) continue;
            // The parent folder may not exist yet when the link sorts before the files that would
            // create it.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.CreateSymbolicLink(path, target);
        }
    }
}

/// <summary>Matches the rules a launcher meta file attaches to a library against this machine.</summary>
public static class Rules
{
    /// <summary>Whether a set of rules allows a library on this machine, with no rules meaning it is always wanted.</summary>
    public static bool Allowed(JsonArray? rules, IReadOnlySet<string>? features = null)
    {
        if (rules is null || rules.Count == 0) return true;
        // When no rule matches, the library is left out.
        var allowed = false;
        foreach (var rule in rules)
        {
            if (rule is not JsonObject entry) continue;
            var matches = true;
            if (entry[ya.aeh.fo()] is JsonObject os)
            {
                if (os[ya.aeh.i()]?.GetValue<string>() is { } name && name != Platform.OsName) matches = false;
                if (os[ya.aeh.fP()]?.GetValue<string>() is { } arch && !ArchitectureMatches(arch)) matches = false;
                // The version in a rule is a regular expression matched against the running OS
                // version, not a plain string.
                if (os[ya.aeh.eV()]?.GetValue<string>() is { } version && !System.Text.RegularExpressions.Regex.IsMatch(Environment.OSVersion.Version.ToString(), version)) matches = false;
            }
            if (entry[ya.aeh.fp()] is JsonObject required)
                foreach (var (flag, node) in required)
                    if (node?.GetValue<bool>() != (features?.Contains(flag) ?? false)) matches = false;
            // Rules are read in order and the last matching rule decides, so a later disallow can
            // override an earlier allow.
            if (matches) allowed = entry[ya.aeh.fQ()]?.GetValue<string>() == ya.aeh.fq();
        }
        return allowed;
    }

    // A rule can name an architecture in more than one spelling.
    private static bool ArchitectureMatches(string name) => name switch { var a when a == ya.aeh.fK() => Platform.Arch == ya.aeh.fK(), var a when a == ya.aeh.fj() || a == ya.aeh.fR() => Platform.Arch == ya.aeh.fj(), var a when a == ya.aeh.fk() || a == ya.aeh.fr() => Platform.Arch == ya.aeh.fk(), _ => false };
}
