/*
 * Turns a version description, an installer, paths, an instance and a player into the JVM and game
 * arguments that follow the java executable. Build fills a table of ${name} macros, adds fixed
 * memory and G1 options, then appends either the version's rule-filtered JVM arguments or a
 * fallback native-path and classpath pair. It then adds the logging argument, the main class and
 * either the structured or the space-separated legacy game arguments. Both Expand overloads
 * substitute macros through the same regex, and user-supplied JVM text goes through SplitArgs and
 * IsAgent before it is added.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Minecraft;
using Midnight.Launcher.Net;

namespace Midnight.Launcher.Launch;

/// <summary>Builds the Java command line that starts a game instance.</summary>
public static partial class LaunchCommand
{
    /// <summary>Arguments after the java executable.</summary>
    public static List<string> Build(
        VersionInfo v, GameInstaller installer, MidnightPaths paths,
        Instance instance, Player player, int memoryMb,
        int? width, int? height, bool fullscreen, string? extraJvm)
    {
        // Library paths are de-duplicated and the client jar from ClasspathJar goes last, so it
        // follows every library on the joined classpath.
        List<string> cp = [.. installer.Libraries(v).Select(d => d.Path).Distinct()];
        cp.Add(installer.ClasspathJar(v));

        // Each key matches a ${key} macro in the version arguments; the player UUID loses its
        // dashes, and a missing width or height falls back to 854 or 480.
        Dictionary<string, string> vars = new()
        {
            ["auth_player_name"] = player.Name,
            ["version_name"] = v.Id,
            ["auth_session"] = player.AccessToken,
            ["game_directory"] = instance.GameDir,
            ["assets_root"] = paths.Assets,
            ["game_assets"] = paths.Assets,
            ["assets_index_name"] = v.AssetIndexId,
            ["auth_uuid"] = player.Uuid.Replace("-", ""),
            ["auth_access_token"] = player.AccessToken,
            ["user_properties"] = "",
            ["auth_xuid"] = player.Xuid ?? "",
            ["user_type"] = player.UserType,
            ["clientid"] = "YOUR_CLIENT_ID",
            ["version_type"] = v.Type,
            ["natives_directory"] = installer.NativesDir(v),
            ["launcher_name"] = "Midnight Launcher",
            ["launcher_version"] = Net.Http.Version,
            ["classpath"] = string.Join(Platform.ClasspathSeparator, cp),
            ["classpath_separator"] = Platform.ClasspathSeparator,
            ["library_directory"] = paths.Libraries,
            ["resolution_width"] = (width ?? 854).ToString(),
            ["resolution_height"] = (height ?? 480).ToString(),
        };

        HashSet<string> features = [];
        // The feature is set only when both dimensions are given and fullscreen is off, so
        // rule-guarded resolution arguments are left out otherwise.
        if (width is not null && height is not null && !fullscreen) features.Add("has_custom_resolution");

        // The initial heap is capped at 1024 MB: 4096 gives -Xmx4096m -Xms1024m, while 512 gives
        // -Xmx512m -Xms512m.
        List<string> args =
        [
            $"-Xmx{memoryMb}m", $"-Xms{Math.Min(memoryMb, 1024)}m",
        ];
        args.AddRange(new[]
        {
            "-XX:+UseG1GC", "-XX:+UnlockExperimentalVMOptions", "-XX:G1NewSizePercent=20",
            "-XX:G1ReservePercent=20", "-XX:MaxGCPauseMillis=50", "-XX:G1HeapRegionSize=32M",
        });
        args.Add("-Dsun.rmi.dgc.server.gcInterval=2147483646");
        // Extra JVM text is tokenized by SplitArgs, and any token that IsAgent matches is dropped.
        if (!string.IsNullOrWhiteSpace(extraJvm)) args.AddRange(SplitArgs(extraJvm).Where(a => !IsAgent(a)));
        // Added before version arguments are known; a library path set by the version or
        // fallback lines comes later and takes precedence.
        args.Add("-Djava.library.path=" + vars["natives_directory"]);

        if (v.JvmArguments.Count > 0) args.AddRange(Expand(v.JvmArguments, vars, features));
        else
        {
            args.Add("-Djava.library.path=" + vars["natives_directory"]);
            args.Add("-cp");
            args.Add(vars["classpath"]);
        }

        if (v.Logging?["argument"]?.GetValue<string>() is { } log4j)
            args.Add(log4j.Replace("${path}", installer.LoggingConfig(v)));

        args.Add(v.MainClass);
        // Legacy arguments are split on spaces and then expanded one token at a time, so a
        // substituted value that contains spaces still stays a single argument.
        if (v.GameArguments.Count > 0) args.AddRange(Expand(v.GameArguments, vars, features));
        else if (v.LegacyArguments is not null)
            args.AddRange(v.LegacyArguments.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(a => Expand(a, vars)));

        if (fullscreen) args.Add("--fullscreen");
        return args;
    }

    private static IEnumerable<string> Expand(List<JsonNode> entries, Dictionary<string, string> vars, HashSet<string> features)
    {
        foreach (JsonNode e in entries)
        {
            if (e is JsonValue)
            {
                yield return Expand(e.GetValue<string>(), vars);
                continue;
            }

            // Anything other than a plain string or an object whose rules Rules.Allowed accepts
            // for the current features is skipped; an allowed value may be one string or an array
            // of them.
            if (e is not JsonObject obj || !Rules.Allowed(obj["rules"] as JsonArray, features)) continue;
            JsonNode? value = obj["value"];
            if (value is JsonArray arr)
                foreach (JsonNode a in arr) yield return Expand(a.GetValue<string>(), vars);
            else if (value is not null) yield return Expand(value.GetValue<string>(), vars);
        }
    }

    /// <summary>
    /// Unknown macros stay unchanged, so "${foo}" passes through literally, and because the name
    /// may hold only letters and underscores, "${a1}" is never replaced.
    /// </summary>
    private static string Expand(string arg, Dictionary<string, string> vars) =>
        Macro().Replace(arg, m => vars.TryGetValue(m.Groups[1].Value, out string? v) ? v : m.Value);

    /// <summary>Splits text into arguments; double quotes keep spaces together.</summary>
    public static IEnumerable<string> SplitArgs(string text) =>
        Token().Matches(text).Select(m => m.Value.Trim('"')).Where(t => t.Length > 0);

    [GeneratedRegex(@"\$\{([a-zA-Z_]+)\}")] private static partial Regex Macro();
    /// <summary>
    /// Only a token that begins with a quote keeps its spaces: '-Xss2M "a b"' gives -Xss2M and a b,
    /// while -Dx="a b" splits into -Dx="a and b".
    /// </summary>
    [GeneratedRegex(@"""[^""]*""|\S+")] private static partial Regex Token();

    /// <summary>Whether an argument loads a Java agent or an authentication library.</summary>
    public static bool IsAgent(string arg) =>
        arg.StartsWith("-javaagent:", StringComparison.OrdinalIgnoreCase) ||
        arg.StartsWith("-agentlib:", StringComparison.OrdinalIgnoreCase) ||
        arg.StartsWith("-agentpath:", StringComparison.OrdinalIgnoreCase) ||
        arg.Contains("yggdrasil", StringComparison.OrdinalIgnoreCase) ||
        arg.Contains("authlib", StringComparison.OrdinalIgnoreCase);
}
