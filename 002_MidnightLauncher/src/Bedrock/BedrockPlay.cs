using System.Diagnostics;
using Microsoft.Win32;
using Midnight.Launcher;

namespace Midnight.Bedrock;

/// <summary>The installed game and its running process.</summary>
public static class BedrockGame
{
    private static string ProcessName => Outside.Game is { } game ? Outside.Name(game) : "Minecraft.Windows";

    /// <summary>The installed version (from the package Windows registered), or null when there is none.</summary>
    public static string? Version()
    {
        if (Outside.Version is { } version) return version;
        if (!OperatingSystem.IsWindows()) return null;
        using var packages = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages");
        // Package names read Microsoft.MinecraftUWP_<version>_<arch>__<publisher>.
        return packages?.GetSubKeyNames().Where(n => n.StartsWith("Microsoft.MinecraftUWP_", StringComparison.OrdinalIgnoreCase))
            .Select(n => System.Version.TryParse(n.Split('_')[1], out var v) ? v : null).Max()?.ToString();
    }

    internal static Process? Find() => Process.GetProcessesByName(ProcessName).FirstOrDefault();

    /// <summary>Starts the game (minecraft://, or the stand-in) and gives its process once it shows, within a minute.</summary>
    internal static Process Start()
    {
        if (Outside.Game is { } game)
        {
            if (!Outside.Start(game)) throw new LauncherException("the stand-in game could not be started");
        }
        else global::Midnight.Launcher.Launch.Bedrock.Launch();
        for (var tries = 0; tries < 120; tries++, Thread.Sleep(500))
            if (Find() is { } process) return process;
        throw new LauncherException("Minecraft Bedrock Edition did not start");
    }
}

/// <summary>Zoom, fullbright and hitboxes: their options, kept in bedrock-mods.json for the HUD overlay.</summary>
public sealed class BedrockMods(string file)
{
    public sealed class Options
    {
        public bool Zoom { get; set; } = true;
        /// <summary>Keys are Windows virtual-key codes (<see cref="HudProcess.KeyName"/>); 0 is none.</summary>
        public int ZoomKey { get; set; } = 'C';
        public double ZoomLevel { get; set; } = 4;
        public bool ZoomSmooth { get; set; } = true;
        public bool Fullbright { get; set; }
        public int FullbrightKey { get; set; }
        public bool Hitboxes { get; set; }
        public int HitboxesKey { get; set; }
    }

    /// <summary>The mods ride on the HUD process, so they go where the game runs: Windows, or a stand-in game.</summary>
    public static bool Available => OperatingSystem.IsWindows() || Outside.Game is not null;

    public static string FormatLevel(double level) => level.ToString("0.#") + "×";

    public Options Load() => Json.Read<Options>(file) ?? new();

    public void Save(Options options) => Json.Write(file, options);
}

/// <summary>
/// Playing Bedrock: one run at a time, started with the HUD, and the Xbox account switch a setup may ask for first.
/// The options live in bedrock-play.json in the launcher's data folder (<see cref="Folder"/>).
/// </summary>
public static class BedrockPlay
{
    public enum Phase
    {
        /// <summary>Nothing starting, running or switching, so a run may start; <see cref="Ready"/> names the same phase.</summary>
        Idle,
        Ready = Idle,
        Starting,
        Running,
        Switching,
    }

    /// <summary>The Xbox account a setup is played with. Follows: it came from the launcher's own account.</summary>
    public sealed record Wanted(string Xuid, string Gamertag, bool Follows);

    private sealed class Settings
    {
        public bool Hud { get; set; } = true;
        public int HudKey { get; set; } = 220;
        public bool KeepRunning { get; set; } = true;
        public bool ModsOn { get; set; }
    }

    /// <summary>The result an account-switch prompt closes with once the account is switched.</summary>
    public const string Switched = "switched";

    /// <summary>The launcher's data folder (set by <see cref="BedrockSetups"/>, and by the HUD process from its arguments).</summary>
    internal static string Folder { get; set; } = MidnightPaths.DefaultRoot;

    private static string SettingsFile => Path.Combine(Folder, "bedrock-play.json");

    private static Settings Read() => Json.Read<Settings>(SettingsFile) ?? new();

    private static void Change(Action<Settings> change)
    {
        var settings = Read();
        change(settings);
        Json.Write(SettingsFile, settings);
    }

    public static bool Hud { get => Read().Hud; set => Change(s => s.Hud = value); }

    /// <summary>The key that shows and hides the HUD in game, a Windows virtual-key code.</summary>
    public static int HudKey { get => Read().HudKey; set => Change(s => s.HudKey = value); }

    /// <summary>The HUD stays after the game closes and follows its next start.</summary>
    public static bool KeepRunning { get => Read().KeepRunning; set => Change(s => s.KeepRunning = value); }

    public static bool ModsOn { get => Read().ModsOn; set => Change(s => s.ModsOn = value); }

    public static BedrockMods Mods => new(Path.Combine(Folder, "bedrock-mods.json"));

    public static Phase Now { get; private set; }

    /// <summary>The gamertag an account switch waits for.</summary>
    public static string Waiting { get; private set; } = "";

    /// <summary>When set, starts the game in place of <see cref="RunAsync"/>.</summary>
    public static Func<Task>? Starter { get; set; }

    private static string? expected;
    private static CancellationTokenSource? switching;

    public static Wanted? WantedFor(BedrockSetup setup) =>
        setup.Xuid is { Length: > 0 } xuid ? new(xuid, setup.Gamertag is { Length: > 0 } tag ? tag : xuid, setup.Follows) : null;

    /// <summary>The setup's account against the PC's; during a run, against the account the run started with.</summary>
    public static XboxMatch MatchFor(BedrockSetup setup) =>
        XboxAccount.Compare(WantedFor(setup)?.Xuid, Now is Phase.Starting or Phase.Running ? expected : XboxAccount.OnThisPc()?.Xuid);

    /// <summary>The xuid the coming run plays with.</summary>
    public static void Expect(string? xuid) => expected = xuid;

    /// <summary>Starts the game, and the HUD process with it, and stays running until the game closes.</summary>
    public static async Task RunAsync()
    {
        if (Now != Phase.Idle) return;
        Now = Phase.Starting;
        try
        {
            using var game = await Task.Run(BedrockGame.Start);
            if (Hud || ModsOn && BedrockMods.Available) HudProcess.Start(false);
            Now = Phase.Running;
            await game.WaitForExitAsync();
        }
        finally { Now = Phase.Idle; }
    }

    /// <summary>Opens the HUD in its editor.</summary>
    public static void EditHud() => HudProcess.Start(true);

    /// <summary>Waits until the PC's Xbox account is this one: true then, false when cancelled.</summary>
    public static async Task<bool> SwitchAsync(string xuid, string gamertag)
    {
        CancelSwitch();
        var cancel = switching = new CancellationTokenSource();
        Now = Phase.Switching;
        Waiting = gamertag;
        try
        {
            while (XboxAccount.Compare(xuid, XboxAccount.OnThisPc()?.Xuid) != XboxMatch.Same)
                await Task.Delay(1000, cancel.Token);
            return true;
        }
        catch (OperationCanceledException) { return false; }
        finally
        {
            // A newer switch that took over keeps its own phase.
            if (switching == cancel) (switching, Now, Waiting) = (null, Phase.Idle, "");
            cancel.Dispose();
        }
    }

    public static void CancelSwitch() => switching?.Cancel();
}
