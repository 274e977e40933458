using System.Diagnostics;

namespace Midnight.Bedrock;

/// <summary>
/// The HUD over Bedrock runs as this same program started with <c>--hud &lt;data folder&gt; [--edit]</c>: it follows the
/// game while it runs and, with Keep running on, waits for its next start.
/// </summary>
public static class HudProcess
{
    private const string Flag = "--hud", Edit = "--edit";

    /// <summary>
    /// The overlay window, which the app draws (the core has no UI): given edit mode and a token that ends with the game,
    /// it shows until then and gives the exit code. Unset, the process only follows the game.
    /// </summary>
    public static Func<bool, CancellationToken, int>? Overlay { get; set; }

    public static bool Wanted(string[] args) => args.Contains(Flag);

    /// <summary>Runs the HUD. 0 when it ends with the game; 1 when there was no game to follow or nothing to edit.</summary>
    public static int Run(string[] args)
    {
        var at = Array.IndexOf(args, Flag);
        if (at + 1 < args.Length && args[at + 1] != Edit) BedrockPlay.Folder = args[at + 1];
        if (args.Contains(Edit)) return Overlay?.Invoke(true, CancellationToken.None) ?? 1;

        // One HUD follows the game; a second start leaves it to the first.
        using var one = new Mutex(true, "MidnightBedrockHud", out var first);
        if (!first) return 0;
        // Without Keep running the game has a minute to show.
        for (var waited = 0; BedrockPlay.KeepRunning || waited < 60; waited++)
        {
            using var game = BedrockGame.Find();
            if (game is null)
            {
                Thread.Sleep(1000);
                continue;
            }
            var ended = new CancellationTokenSource();
            _ = game.WaitForExitAsync().ContinueWith(_ => ended.Cancel(), TaskScheduler.Default);
            // Followed while Keep running is on, it draws only when the HUD or its mods are on at this start.
            if (BedrockPlay.Hud || BedrockPlay.ModsOn && BedrockMods.Available) Overlay?.Invoke(false, ended.Token);
            game.WaitForExit();
            if (!BedrockPlay.KeepRunning) return 0;
            waited = 0;
        }
        return 1;
    }

    /// <summary>Starts the HUD process: this program again, with the launcher's data folder.</summary>
    internal static void Start(bool edit)
    {
        var start = new ProcessStartInfo(Environment.ProcessPath!);
        // Run through the dotnet host, the program is the first argument it was given.
        if (Path.GetFileNameWithoutExtension(start.FileName) == "dotnet") start.ArgumentList.Add(Environment.GetCommandLineArgs()[0]);
        foreach (var arg in edit ? [Flag, BedrockPlay.Folder, Edit] : new[] { Flag, BedrockPlay.Folder }) start.ArgumentList.Add(arg);
        Process.Start(start)?.Dispose();
    }

    private static readonly string[] Moves = ["Page Up", "Page Down", "End", "Home", "Left", "Up", "Right", "Down"];

    /// <summary>The name of a Windows virtual-key code.</summary>
    public static string KeyName(int key) => key switch
    {
        >= '0' and <= '9' or >= 'A' and <= 'Z' => ((char)key).ToString(),
        >= 0x60 and <= 0x69 => "Num " + (key - 0x60),
        >= 0x70 and <= 0x87 => "F" + (key - 0x6F),
        >= 0x21 and <= 0x28 => Moves[key - 0x21],
        >= 0xBA and <= 0xC0 => ";=,-./`"[key - 0xBA].ToString(),
        >= 0xDB and <= 0xDE => "[\\]'"[key - 0xDB].ToString(),
        0x08 => "Backspace", 0x09 => "Tab", 0x0D => "Enter", 0x10 => "Shift", 0x11 => "Ctrl", 0x12 => "Alt",
        0x14 => "Caps Lock", 0x1B => "Esc", 0x20 => "Space", 0x2D => "Insert", 0x2E => "Delete",
        _ => "Key " + key,
    };
}
