/*
 * Integrates with the official Minecraft launcher by editing launcher_profiles.json in the
 * .minecraft folder and by starting that launcher. PrepareAsync first makes sure a Fabric version
 * folder exists for Fabric instances, then WriteProfile replaces the instance's profile entry
 * after saving a one-time backup. RemoveProfile deletes the same key, which ProfileKey derives
 * from the instance. Icon supplies the profile picture, and Open finds the launcher executable or
 * falls back to the minecraft: URI.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Minecraft;
using Midnight.Launcher.Net;

namespace Midnight.Launcher.Launch;

/// <summary>Launching through the official launcher: a profile in its launcher_profiles.json.</summary>
public static class OfficialLauncher
{
    /// <summary>
    /// On Windows this resolves under the roaming AppData folder, and on other systems under the
    /// user's home folder.
    /// </summary>
    public static string MinecraftFolder =>
        Path.Combine(OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".minecraft");

    private static string ProfilesFile => Path.Combine(MinecraftFolder, "launcher_profiles.json");
    public static bool Installed => File.Exists(ProfilesFile);

    /// <summary>
    /// Every instance with a game directory override shares the single midnight-everything key, so
    /// writing or removing one of them affects the profile that all of them use.
    /// </summary>
    public static string ProfileKey(Instance instance) => instance.GameDirOverride is null ? "midnight-" + instance.Id : EverythingKey;
    private const string EverythingKey = "midnight-everything";

    /// <summary>Writes the instance's profile, first adding a Fabric version folder to the official launcher when needed.</summary>
    public static async Task PrepareAsync(VersionStore versions, Instance instance, int memoryMb, CancellationToken ct)
    {
        if (!Installed) throw new LauncherException("launcher.notInstalled");

        string id = instance.GameVersion;
        if (instance.Loader is not null && instance.HasFabric)
        {
            id = VersionStore.FabricId(instance.GameVersion, instance.Loader);
            string dir = Path.Combine(MinecraftFolder, "versions", id);
            string profile = Path.Combine(dir, id + ".json");
            // The version JSON and its jar are written only when the JSON is missing, so an
            // existing Fabric version folder is never refreshed. The jar is created empty only if
            // absent.
            if (!File.Exists(profile))
            {
                JsonObject json = await versions.GetFabricJsonAsync(instance.GameVersion, instance.Loader, ct);
                Json.WriteAtomically(profile, json.ToJsonString());
                string jar = Path.Combine(dir, id + ".jar");
                if (!File.Exists(jar)) await File.WriteAllBytesAsync(jar, [], ct);
            }
        }
        WriteProfile(instance, id, memoryMb);
    }

    private static JsonObject Read()
    {
        // A file holding only the JSON literal null parses to null and becomes launcher.empty,
        // while malformed JSON becomes launcher.unreadable.
        try { return JsonNode.Parse(File.ReadAllText(ProfilesFile))?.AsObject() ?? throw new LauncherException("launcher.empty"); }
        catch (JsonException) { throw new LauncherException("launcher.unreadable"); }
    }

    private static void WriteProfile(Instance instance, string versionId, int memoryMb)
    {
        JsonObject root = Read();
        string backup = ProfilesFile + ".midnight-backup";
        // The backup is taken only once, before the first edit, so it keeps the file as it was
        // before this launcher ever changed it.
        if (!File.Exists(backup)) File.Copy(ProfilesFile, backup);

        if (root["profiles"] is not JsonObject profiles) root["profiles"] = profiles = [];
        string id = ProfileKey(instance);
        string created = DateTime.UtcNow.ToString("o");
        JsonObject? prev = profiles[id] as JsonObject;
        // The whole entry is replaced, so only the creation time carries over from a previous
        // entry; lastUsed and a new entry's created use the current UTC time in round-trip ISO
        // format.
        profiles[id] = new JsonObject
        {
            ["name"] = instance.Name,
            ["type"] = "custom",
            ["created"] = prev?["created"]?.GetValue<string>() ?? created,
            ["lastUsed"] = created,
            ["lastVersionId"] = versionId,
            ["gameDir"] = instance.GameDir,
            ["javaArgs"] = $"-Xmx{memoryMb}M -Xms{Math.Min(memoryMb, 1024)}M -XX:+UseG1GC -XX:+UnlockExperimentalVMOptions"
                + " -XX:G1NewSizePercent=20 -XX:G1ReservePercent=20",
            ["icon"] = Icon(),
        };
        Json.WriteAtomically(ProfilesFile, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    public static void RemoveProfile(Instance instance)
    {
        if (!Installed) return;
        JsonObject root = Read();
        // The file is rewritten only when the key was actually present.
        if (root["profiles"] is JsonObject profiles && profiles.Remove(ProfileKey(instance)))
            Json.WriteAtomically(ProfilesFile, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>The embedded icon as a data URI, else one of the official launcher's stock icons.</summary>
    private static string Icon()
    {
        // The entry assembly is tried before this library's assembly, and the first one holding a
        // midnight-icon resource supplies a base64 PNG data URI.
        foreach (System.Reflection.Assembly? assembly in new[] { System.Reflection.Assembly.GetEntryAssembly(), typeof(OfficialLauncher).Assembly })
        {
            using Stream? stream = assembly?.GetManifestResourceStream("midnight-icon");
            if (stream is null) continue;
            using MemoryStream memory = new();
            stream.CopyTo(memory);
            return "data:image/png;base64," + Convert.ToBase64String(memory.ToArray());
        }
        return "PaperSword";
    }

    /// <summary>Starts the official launcher.</summary>
    public static void Open()
    {
        if (!OperatingSystem.IsWindows()) throw new LauncherException("launcher.windowsOnly");
        // Three install roots are searched for the Xbox-app launcher executable, and empty folder
        // paths are skipped first.
        string? exe = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs"),
        }
        .Where(d => !string.IsNullOrEmpty(d)).Select(d => Path.Combine(d!, @"XboxGames\Minecraft Launcher\Content", "Minecraft.exe"))
        .FirstOrDefault(File.Exists);

        try
        {
            // When no executable is found, the minecraft: URI is handed to Explorer instead. Only
            // Win32Exception and InvalidOperationException are turned into launcher.unreachable,
            // and any other exception propagates.
            if (exe is not null)
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
            else
                Process.Start(new ProcessStartInfo("explorer.exe", "minecraft:") { UseShellExecute = true });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            throw new LauncherException("launcher.unreachable");
        }
    }
}
