/*
 * Turns one finished game run into a single CrashCause. For gathers the inputs: the last 6000 log
 * lines, the newest crash report written since launch, metadata for each enabled mod jar, the
 * enabled resource packs and shaders, and the active shader name. Analyze then tries a fixed chain
 * of checks and returns the first cause that fires, so earlier checks win and a generic Unknown
 * cause closes the chain. The file helpers turn IO and access errors into empty or null results,
 * so a missing log or report narrows the search instead of failing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
// Little detectives. When the game crashes, they go find the mod or file that
// broke it and return a cause naming it. Patterns, file reads, mod jars — all local.
namespace Midnight.Launcher.Launch;

public static class CrashAnalysis
{
    /// <summary>
    /// Builds one cause from the needs FabricNeeds reported. needs[0] is read without a check, so
    /// callers must pass a non-empty list; Analyze only calls this when Count &gt; 0.
    /// </summary>
    private static CrashCause Summarize(List<ModNeed> needs, List<string> lines)
    {
        // Counts distinct mod ids among the needs; for example, three needs from two mods gives
        // num = 2.
        int num = needs.Select(delegate(ModNeed x)
        {
            return x.ModId;
        }).Distinct().Count();
        ModNeed modNeed = needs[0];
        string text;
        if (needs.Count != 1)
        {
            // With several needs, one mod gives a title like "X needs 3 things"; otherwise the mod
            // count is followed by one of two texts, picked by whether every need is a loader
            // need.
            text = ((num != 1) ? ((!needs.All((ModNeed x) => x.IsLoader)) ? num + LO.F(20567) : num + LO.F(20571)) : (modNeed.ModName + " needs " + needs.Count + " things"));
        }
        else
        {
            // A single need reads "ModName needs DepName".
            text = modNeed.ModName + " needs " + modNeed.DepName;
        }
        string title = text;
        bool flag = needs.Any((ModNeed x) => !x.IsGame);
        // With one need, the explanation is the loader text, the game text, or a mod text that
        // depends on whether Present is set. With several, it is the all-loader text, then the
        // text for any non-game need (flag), then the remaining one.
        string explain = ((needs.Count == 1) ? (modNeed.IsLoader ? LO.F(20583) : ((!modNeed.IsGame) ? ((modNeed.Present != null) ? (LO.F(20553) + modNeed.ModName + LO.F(20603)) : (LO.F(20552) + modNeed.ModName + LO.F(20603))) : (LO.F(20582) + modNeed.ModName + LO.F(20598)))) : (needs.All((ModNeed x) => x.IsLoader) ? LO.F(20580) : (flag ? LO.F(20549) : LO.F(20581))));
        // The detail has a header, then one line per need's Line, then the explanation.
        string detail = LO.F(20600) + Environment.NewLine + string.Join(Environment.NewLine, needs.Select((ModNeed x) => LO.F(20617) + x.Line)) + Environment.NewLine + explain;
        // Evidence is every line containing both markers, with leading dashes and spaces trimmed,
        // duplicates removed and at most 12 kept.
        string value = string.Join(Environment.NewLine, (from l in lines
                                                         where l.Contains(ya.aeh.Uz()) && l.Contains(ya.aeh.uA())
                                                         select l.Trim().TrimStart('-', ' ')).Distinct().Take(12));
        // The first need that names another mod, not the loader or game, supplies the dependency
        // id and requirement; both stay null when every need is loader or game.
        ModNeed modNeed2 = needs.FirstOrDefault((ModNeed x) => !x.IsLoader && !x.IsGame);
        // A single item is blamed only when there is exactly one need; AllNeeds keeps the full
        // list for callers.
        return new CrashCause(CrashKind.ModNeedsOther, title, detail, value, (needs.Count == 1) ? modNeed.Item : null, modNeed2?.DepId, modNeed2?.Requirement)
        {
            AllNeeds = needs
        };
    }
    // One crash, every question answered: the log tail plus the newest report.
    public static CrashCause For(global::Midnight.Launcher.Instances.Instance instance, string logPath, DateTime started)
    {
        // An unreadable log gives an empty list, so analysis still runs on the crash report alone.
        List<string> log = ReadTail(logPath, 6000);
        // Null when no report is new enough or it cannot be read; Analyze treats null as no report
        // lines.
        string crashReport = ReadNewestCrashReport(instance, started);
        global::Midnight.Launcher.Content.ContentManager contentManager = new global::Midnight.Launcher.Content.ContentManager(instance);
        // ReadMod returns null for jars it cannot open or parse, and those are dropped so later
        // lookups never meet a null mod.
        List<ModFile> mods = (from f in contentManager.List(global::Midnight.Launcher.Content.ContentType.Mod)
                              where f.Enabled
                              select CrashAnalysis.ReadMod(f) into f
                              where f != null
                              select f).ToList();
        List<global::Midnight.Launcher.Content.InstalledContent> packs = (from f in contentManager.List(global::Midnight.Launcher.Content.ContentType.ResourcePack)
                                                                          where f.Enabled
                                                                          select f).ToList();
        List<global::Midnight.Launcher.Content.InstalledContent> shaders = (from f in contentManager.List(global::Midnight.Launcher.Content.ContentType.Shader)
                                                                            where f.Enabled
                                                                            select f).ToList();
        // The active shader is read here so Analyze itself touches no files.
        return Analyze(log, crashReport, mods, packs, shaders, CrashAnalysis.ActiveShader(instance));
    }
    // The investigation, separated from the files so it can be tested. The log
    // and the crash report are searched together; the cause names the mod or
    // file to blame where one is found.
    public static CrashCause Analyze(IReadOnlyList<string> log, string crashReport, IReadOnlyList<ModFile> mods, IReadOnlyList<global::Midnight.Launcher.Content.InstalledContent> packs, IReadOnlyList<global::Midnight.Launcher.Content.InstalledContent> shaders, string activeShader)
    {
        // Report lines lose a trailing carriage return so CRLF reports match the same patterns as
        // log lines.
        string[] source = crashReport == null ? Array.Empty<string>() : crashReport.Split("\n").Select((string l) => l.TrimEnd('\r')).ToArray();
        // Log lines come before report lines, so FirstMatch checks favour a log line when both
        // match.
        List<string> list = log.Concat(source).ToList();
        // Each check below returns at once, so this order sets priority: memory, then Java, then
        // dependency needs, then per-line patterns, stack frames, shaders, packs and graphics.
        string text = FirstMatch(list, (string l) => l.Contains(LO.F(20643)));
        if (text != null)
        {
            return new CrashCause(CrashKind.Memory, LO.F(20618), LO.F(20658), text.Trim(), null, null, null);
        }
        string text2 = FirstMatch(list, (string l) => l.Contains(LO.F(20677)) || l.Contains(LO.F(20685)));
        if (text2 != null)
        {
            return new CrashCause(CrashKind.Java, LO.F(20634), LO.F(20683), text2.Trim(), null, null, null);
        }
        // Structured dependency needs are tried before any single-line pattern, since they can
        // name several missing pieces at once.
        List<ModNeed> list2 = FabricNeeds.FromLog(list, mods);
        if (list2.Count > 0)
        {
            return Summarize(list2, list);
        }
        // Only the first line matching the pattern, after the excluded message prefix, is used;
        // that line always returns, so later matching lines are never looked at.
        for (int num = 0; num < list.Count; num++)
        {
            Match match = Regex.Match(list[num], LO.F(20869));
            if (!match.Success || match.Groups[LO.F(20409)].Value.StartsWith(LO.F(20899), StringComparison.Ordinal))
            {
                continue;
            }
            string modId = match.Groups[LO.F(147)].Value;
            ModFile modFile = mods.FirstOrDefault((ModFile m) => m.Id.Equals(modId, StringComparison.OrdinalIgnoreCase));
            // The installed mod's name is preferred, and the name captured from the line is the
            // fallback.
            string name = modFile?.Name ?? match.Groups[LO.F(215)].Value;
            // A second pattern on the captured message splits a dependency failure from a mixin
            // failure.
            Match match2 = Regex.Match(match.Groups[LO.F(20409)].Value, LO.F(20937));
            if (match2.Success)
            {
                string depId = match2.Groups[LO.F(2192)].Value;
                // The dependency's installed name is preferred; otherwise ModFix.Pretty makes one
                // from the id.
                string name2 = mods.FirstOrDefault((ModFile m) => m.Id.Equals(depId, StringComparison.OrdinalIgnoreCase))?.Name ?? global::Midnight.Launcher.Content.ModFix.Pretty(depId);
                string value = match2.Groups[LO.F(170)].Value;
                // One exact version value gets a fixed phrase; any other value is wrapped into the
                // sentence.
                string arg = ((value == LO.F(20874)) ? LO.F(20856) : (LO.F(20954) + value + LO.F(20968)));
                // When the optional group matched, the detail also quotes what was found for the
                // dependency.
                string detail2 = ((!match2.Groups[LO.F(20984)].Success) ? (LO.F(20964) + name + LO.F(20994) + name2 + arg + LO.F(21016) + name + LO.F(158)) : (LO.F(20964) + name + LO.F(20994) + name2 + arg + LO.F(21027) + name2 + LO.F(20930) + match2.Groups[LO.F(20984)].Value.Trim() + LO.F(21050) + name + LO.F(158)));
                return new CrashCause(CrashKind.ModNeedsOther, name + LO.F(20622) + name2, detail2, list[num].Trim().TrimStart('-', ' '), modFile?.Item, depId, value);
            }
            // No dependency pattern matched, so the line is reported as a mixin failure, with
            // trailing '!' and '.' trimmed off the message.
            return new CrashCause(CrashKind.Mixin, name + LO.F(21071), LO.F(20964) + name + LO.F(20930) + match.Groups[LO.F(20409)].Value.TrimEnd('!', '.') + LO.F(21080) + name + LO.F(158), list[num].Trim().TrimStart('-', ' '), modFile?.Item, null, null);
        }
        // Reports a dependency-style failure without naming a mod when these markers appear.
        string text3 = FirstMatch(list, (string l) => l.Contains(LO.F(20765)) || l.Contains(LO.F(20817)));
        if (text3 != null)
        {
            return new CrashCause(CrashKind.ModNeedsOther, LO.F(20708), LO.F(20819), text3.Trim(), null, null, null);
        }
        // Three patterns are tried in turn on each line; the first line whose captured id is an
        // installed mod wins, and ids of uninstalled mods are skipped so scanning goes on.
        foreach (string item in list)
        {
            Match m = Regex.Match(item, LO.F(20304));
            if (!m.Success)
            {
                m = Regex.Match(item, LO.F(21094));
            }
            if (!m.Success)
            {
                m = Regex.Match(item, LO.F(20910));
            }
            if (m.Success)
            {
                CrashCause crashCause = Blame(m.Groups[LO.F(147)].Value, mods, item);
                if (crashCause != null)
                {
                    return crashCause;
                }
            }
        }
        // Only the first 24 frames of each trace are searched, since the mod to blame is usually
        // near the top.
        foreach (List<string> item2 in StackTraces(source, log))
        {
            foreach (string line in item2.Take(24))
            {
                // Frame ids are compared exactly and case-sensitively here, unlike the
                // case-insensitive lookup in Blame.
                foreach (Match item3 in Regex.Matches(line, ya.aeh.Hj()))
                {
                    string frameId = item3.Groups[LO.F(147)].Value;
                    if (IsNeverAccused(frameId))
                    {
                        continue;
                    }
                    ModFile modFile2 = mods.FirstOrDefault((ModFile m) => m.Id == frameId);
                    if (modFile2 != null)
                    {
                        return CauseFor(modFile2, line);
                    }
                }
                // When no frame id matched, the frame's class name is tried against each mod's
                // shipped packages, unless it is a platform package.
                Match match3 = Regex.Match(line, ya.aeh.HK());
                if (match3.Success && !IsPlatformPackage(match3.Groups[LO.F(2704)].Value))
                {
                    string className = match3.Groups[LO.F(2704)].Value;
                    // Never-accused mods are left out except the id CauseFor answers specially;
                    // each package plus a fixed suffix is tested as a prefix of the class name,
                    // and the first mod in list order wins.
                    ModFile modFile3 = mods.Where((ModFile m) => !IsNeverAccused(m.Id) || m.Id == LO.F(12093)).FirstOrDefault((ModFile m) => m.Packages.Any((string p) => className.StartsWith(p + ya.aeh.X(), StringComparison.Ordinal)));
                    if (modFile3 != null)
                    {
                        return CauseFor(modFile3, line);
                    }
                }
            }
        }
        // A shader line needs one of several markers and also one of two case-insensitive terms.
        string shaderLine = FirstMatch(list, (string l) => (l.Contains(LO.F(20824)) || l.Contains(LO.F(21102)) || l.Contains(LO.F(21109)) || l.Contains(LO.F(21128)) || (l.Contains(LO.F(21146)) && l.Contains(ya.aeh.uf(), StringComparison.OrdinalIgnoreCase))) && (l.Contains(LO.F(21213), StringComparison.OrdinalIgnoreCase) || l.Contains(LO.F(21200), StringComparison.OrdinalIgnoreCase)));
        if (shaderLine != null)
        {
            // The active shader is preferred by exact file name; otherwise a shader whose file
            // name, without extension, appears in the line; the result may be null.
            global::Midnight.Launcher.Content.InstalledContent installedContent = shaders.FirstOrDefault((global::Midnight.Launcher.Content.InstalledContent s) => activeShader != null && s.FileName.Equals(activeShader, StringComparison.OrdinalIgnoreCase)) ?? shaders.FirstOrDefault((global::Midnight.Launcher.Content.InstalledContent s) => shaderLine.Contains(Path.GetFileNameWithoutExtension(s.FileName), StringComparison.OrdinalIgnoreCase));
            // The title falls back to the active shader's file name and then to a fixed text.
            string text4 = installedContent?.Title ?? activeShader ?? LO.F(21168);
            string text5 = text4;
            return new CrashCause(CrashKind.Shader, text5 + LO.F(21189), LO.F(21307) + text5 + LO.F(21324), shaderLine.Trim(), installedContent, null, null);
        }
        foreach (string item4 in list)
        {
            // Only lines with the marker and one of the error words get the regex; others get
            // Match.Empty, which never succeeds.
            Match match4 = ((item4.Contains(LO.F(21329), StringComparison.OrdinalIgnoreCase) && (item4.Contains(LO.F(21359), StringComparison.OrdinalIgnoreCase) || item4.Contains(LO.F(21361), StringComparison.OrdinalIgnoreCase) || item4.Contains(LO.F(21372), StringComparison.OrdinalIgnoreCase) || item4.Contains(LO.F(21383)))) ? Regex.Match(item4, LO.F(21805)) : Match.Empty);
            if (match4.Success)
            {
                string packFile = match4.Groups[LO.F(215)].Value;
                // A captured file name that matches no enabled pack lets the scan go on to later
                // lines.
                global::Midnight.Launcher.Content.InstalledContent installedContent2 = packs.FirstOrDefault((global::Midnight.Launcher.Content.InstalledContent p) => p.FileName.Equals(packFile, StringComparison.OrdinalIgnoreCase));
                if (installedContent2 != null)
                {
                    return new CrashCause(CrashKind.ResourcePack, installedContent2.Title + LO.F(21189), LO.F(21846) + installedContent2.Title + LO.F(21865), item4.Trim(), installedContent2, null, null);
                }
            }
        }
        string text6 = FirstMatch(list, (string l) => l.Contains(ya.aeh.uG()) || l.Contains(ya.aeh.ug()) || l.Contains(ya.aeh.uH()) || l.Contains(ya.aeh.uh()));
        if (text6 != null)
        {
            return new CrashCause(CrashKind.Graphics, LO.F(21416), LO.F(21437), text6.Trim(), null, null, null);
        }
        // LastErrorLine returns null when no line looks like an error, so evidence may be null
        // here.
        return new CrashCause(CrashKind.Unknown, LO.F(8265), LO.F(21460), LastErrorLine(list), null, null, null);
    }
    // A mod id named in a line, turned into a cause when that mod is installed.
    private static CrashCause Blame(string modId, IReadOnlyList<ModFile> mods, string line)
    {
        // A null result means the named mod is not installed, and the caller keeps looking.
        ModFile modFile = mods.FirstOrDefault((ModFile m) => m.Id.Equals(modId, StringComparison.OrdinalIgnoreCase));
        if (modFile == null)
        {
            return null;
        }
        return CauseFor(modFile, line);
    }
    // What to say when a known mod is in the crash. Midnight's own client gets
    // its own answer.
    private static CrashCause CauseFor(ModFile mod, string line)
    {
        // The id checked here is the one IsNeverAccused keeps out of stack-frame blame, though
        // package matching still lets it through.
        if (mod.Id == LO.F(12093))
        {
            return new CrashCause(CrashKind.MidnightClient, LO.F(21478), LO.F(21577), line.Trim(), mod.Item, null, null);
        }
        CrashKind kind = CrashKind.ModNeedsOther;
        string title = mod.Name + LO.F(21537);
        // The jar's file name goes into the detail so the player can find it in the mods folder.
        string detail = LO.F(21509) + mod.Name + LO.F(20954) + mod.Item.FileName + LO.F(21516);
        return new CrashCause(kind, title, detail, line.Trim(), mod.Item, null, null);
    }
    // Mod ids a stack frame never accuses: the loader, the game and the
    // launcher's own parts.
    private static bool IsNeverAccused(string id)
    {
        // True for five fixed ids, any id with the fixed prefix, and the id CauseFor treats
        // specially.
        if (id != LO.F(128) && id != LO.F(5488) && id != LO.F(21624) && id != LO.F(21554) && !id.StartsWith(LO.F(21001), StringComparison.Ordinal))
        {
            return id == LO.F(12093);
        }
        return true;
    }
    private static bool IsPlatformPackage(string name)
    {
        // True when the name starts with any of sixteen prefixes; ReadMod appends a suffix before
        // calling so whole package names compare like class names.
        if (!name.StartsWith(ya.aeh.Hw(), StringComparison.Ordinal) && !name.StartsWith(ya.aeh.HX(), StringComparison.Ordinal) && !name.StartsWith(ya.aeh.Hx(), StringComparison.Ordinal) && !name.StartsWith(ya.aeh.HY(), StringComparison.Ordinal) && !name.StartsWith(ya.aeh.Hy(), StringComparison.Ordinal) && !name.StartsWith(ya.aeh.HZ(), StringComparison.Ordinal) && !name.StartsWith(ya.aeh.Hz(), StringComparison.Ordinal) && !name.StartsWith(ya.aeh.hA(), StringComparison.Ordinal) && !name.StartsWith(ya.aeh.ha(), StringComparison.Ordinal) && !name.StartsWith(ya.aeh.hB(), StringComparison.Ordinal) && !name.StartsWith(ya.aeh.hb(), StringComparison.Ordinal) && !name.StartsWith(ya.aeh.hC(), StringComparison.Ordinal) && !name.StartsWith(ya.aeh.hc(), StringComparison.Ordinal) && !name.StartsWith(ya.aeh.hD(), StringComparison.Ordinal) && !name.StartsWith(ya.aeh.hd(), StringComparison.Ordinal))
        {
            return name.StartsWith(ya.aeh.hE(), StringComparison.Ordinal);
        }
        return true;
    }
    // The stack traces to search: the crash report's frames first, then the
    // last three traces in the log, newest first.
    private static IEnumerable<List<string>> StackTraces(IReadOnlyList<string> reportLines, IReadOnlyList<string> log)
    {
        // Every frame line in the report forms one list, even across breaks between traces.
        List<string> frames = reportLines.Where((string l) => l.TrimStart().StartsWith(ya.aeh.Tj(), StringComparison.Ordinal)).ToList();
        if (frames.Count > 0)
        {
            yield return frames;
        }
        List<List<string>> traces = new List<List<string>>();
        List<string> current = null;
        foreach (string line in log)
        {
            // A log frame line must also be indented with a tab or the other prefix; consecutive
            // frame lines build one trace.
            if (line.TrimStart().StartsWith(ya.aeh.Tj(), StringComparison.Ordinal) && (line.StartsWith('\t') || line.StartsWith(ya.aeh.uI(), StringComparison.Ordinal)))
            {
                if (current == null)
                {
                    current = new List<string>();
                }
                current.Add(line);
                continue;
            }
            // Lines starting with either continuation marker keep the trace open without being
            // added; any other line closes it.
            if (current != null && !line.TrimStart().StartsWith(LO.F(21644), StringComparison.Ordinal) && !line.TrimStart().StartsWith(ya.aeh.TX(), StringComparison.Ordinal))
            {
                traces.Add(current);
                current = null;
            }
        }
        // A trace that runs to the end of the log is kept too.
        if (current != null)
        {
            traces.Add(current);
        }
        // With five traces this yields indices 4, 3, 2; with fewer than three it yields all,
        // newest first.
        for (int i = traces.Count - 1; i >= Math.Max(0, traces.Count - 3); i--)
        {
            yield return traces[i];
        }
    }
    private static string FirstMatch(IEnumerable<string> lines, Func<string, bool> predicate)
    {
        // Returns null when no line matches, which every caller checks.
        return lines.FirstOrDefault(predicate);
    }
    private static string LastErrorLine(IReadOnlyList<string> lines)
    {
        // Searches backwards, so the newest line with an error marker is the one shown.
        for (int num = lines.Count - 1; num >= 0; num--)
        {
            string text = lines[num];
            if (text.Contains(LO.F(21383)) || text.Contains(LO.F(21503)) || text.Contains(LO.F(21816)) || text.Contains(LO.F(21644)))
            {
                return text.Trim();
            }
        }
        return null;
    }
    // The tail of the log the process just wrote.
    private static List<string> ReadTail(string path, int maxLines)
    {
        try
        {
            // Sharing read-write and delete lets the log open while the game or another process
            // still holds it.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                using StreamReader streamReader = new StreamReader(stream);
                List<string> list = new List<string>();
                string item;
                while ((item = streamReader.ReadLine()) != null)
                {
                    list.Add(item);
                }
                // The whole file is read and the last maxLines kept: 10000 lines give
                // GetRange(4000, 6000).
                return (list.Count > maxLines) ? list.GetRange(list.Count - maxLines, maxLines) : list;
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Missing or locked files give an empty list rather than an exception.
            return new List<string>();
        }
    }
    // The newest crash report, written no earlier than five seconds before the
    // game started, so an old one is not read as this crash's.
    public static string NewestCrashReportPath(global::Midnight.Launcher.Instances.Instance instance, DateTime started)
    {
        try
        {
            string path = Path.Combine(instance.GameDir, LO.F(21831));
            if (!Directory.Exists(path))
            {
                return null;
            }
            // A report written 4 seconds before start passes; one written 6 seconds before does
            // not. started is compared with UTC write times, so it must be in UTC for the window
            // to hold.
            return new DirectoryInfo(path).GetFiles(LO.F(21852)).Where((FileInfo f) => f.LastWriteTimeUtc >= started.AddSeconds(-5.0)).OrderByDescending(delegate(FileInfo x)
            {
                return x.LastWriteTimeUtc;
            })
                .FirstOrDefault()
                ?.FullName;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return null;
        }
    }
    private static string ReadNewestCrashReport(global::Midnight.Launcher.Instances.Instance instance, DateTime started)
    {
        try
        {
            string text = CrashAnalysis.NewestCrashReportPath(instance, started);
            // A null path gives null content; a read failure is caught below and also gives null.
            return (text != null) ? File.ReadAllText(text) : null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return null;
        }
    }
    // The shader pack the player has turned on, so the crash names the right one.
    public static string ActiveShader(global::Midnight.Launcher.Instances.Instance instance)
    {
        try
        {
            string path = Path.Combine(instance.GameDir, LO.F(15334), LO.F(21861));
            if (!File.Exists(path))
            {
                return null;
            }
            string value = null;
            // Enabled stays true unless a toggle line ends with the off value; when a key repeats,
            // the last line for it wins.
            bool num = true;
            string[] array = File.ReadAllLines(path);
            foreach (string text in array)
            {
                if (text.StartsWith(LO.F(21913), StringComparison.Ordinal))
                {
                    value = text.Substring(LO.F(21913).Length).Trim();
                }
                else if (text.StartsWith(LO.F(2195), StringComparison.Ordinal))
                {
                    num = !text.EndsWith(LO.F(21928), StringComparison.OrdinalIgnoreCase);
                }
            }
            // Null when shaders are turned off or no pack name was set.
            if (!num || string.IsNullOrEmpty(value))
            {
                return null;
            }
            return value;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return null;
        }
    }
    // A mod jar's metadata: its id and name, and the java packages it ships
    // (first three segments), which is what stack frames name.
    public static ModFile ReadMod(global::Midnight.Launcher.Content.InstalledContent item)
    {
        try
        {
            using ZipArchive zipArchive = ZipFile.OpenRead(item.Path);
            // Defaults are the jar's file name without extension as id and the item's Title as
            // name; the metadata entry replaces them when it holds string values.
            string text = Path.GetFileNameWithoutExtension(item.FileName);
            string text2 = item.Title;
            ZipArchiveEntry entry = zipArchive.GetEntry(LO.F(21956));
            if (entry != null)
            {
                using Stream stream = entry.Open();
                using JsonDocument jsonDocument = JsonDocument.Parse(stream, new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip
                });
                JsonElement value;
                if (jsonDocument.RootElement.TryGetProperty(LO.F(147), out value) && value.ValueKind == JsonValueKind.String)
                {
                    text = value.GetString();
                }
                JsonElement value2;
                if (jsonDocument.RootElement.TryGetProperty(LO.F(215), out value2) && value2.ValueKind == JsonValueKind.String)
                {
                    string text3 = value2.GetString();
                    // An empty name in the metadata is ignored and the title is kept.
                    if (text3 != null && text3.Length > 0)
                    {
                        text2 = text3;
                    }
                }
            }
            HashSet<string> hashSet = new HashSet<string>(StringComparer.Ordinal);
            foreach (ZipArchiveEntry entry2 in zipArchive.Entries)
            {
                if (!entry2.FullName.EndsWith(LO.F(22005), StringComparison.Ordinal))
                {
                    continue;
                }
                // Entries are split on '/'; fewer than three segments means no package worth
                // keeping.
                string[] array = entry2.FullName.Split('/');
                if (array.Length < 3)
                {
                    continue;
                }
                // Takes up to three segments but never the last, which is the file name:
                // "a/b/c/d/X" gives "a.b.c", and "a/b/X" gives "a.b".
                string item2 = string.Join('.', array.Take(Math.Min(3, array.Length - 1)));
                if (!IsPlatformPackage(item2 + LO.F(5)))
                {
                    hashSet.Add(item2);
                }
                // Stops once the set goes past 64, so at most 65 packages are kept.
                if (hashSet.Count > 64)
                {
                    break;
                }
            }
            return new ModFile(item, text, text2, hashSet.ToList());
        }
        catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            // Unreadable or malformed jars give null, and For drops them.
            return null;
        }
    }
}
