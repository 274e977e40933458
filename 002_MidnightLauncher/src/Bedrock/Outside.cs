using System.ComponentModel;
using System.Diagnostics;

namespace Midnight.Bedrock;

/// <summary>
/// Stand-ins for what only a Windows PC with Minecraft Bedrock and the Xbox app has: the game's data folder, the game
/// itself and its installed version, the Xbox account signed in on the PC, and the Xbox app. Each is an environment
/// variable; when it is set it is used on any system in place of the real thing, so the launcher's own Bedrock code runs
/// end to end elsewhere.
/// </summary>
internal static class Outside
{
    /// <summary>MIDNIGHT_BEDROCK_DATA: a folder playing the game's data folder (%APPDATA%\Minecraft Bedrock).</summary>
    public static string? Data => Get("MIDNIGHT_BEDROCK_DATA");

    /// <summary>MIDNIGHT_BEDROCK_GAME: a command line run as the game in place of minecraft://; the game is then the
    /// running process named like its program (keep that name short: Linux keeps 15 characters of it).</summary>
    public static string? Game => Get("MIDNIGHT_BEDROCK_GAME");

    /// <summary>MIDNIGHT_BEDROCK_VERSION: the installed game version.</summary>
    public static string? Version => Get("MIDNIGHT_BEDROCK_VERSION");

    /// <summary>MIDNIGHT_XBOX_ACCOUNT: a file holding the Xbox account signed in on the PC, gamertag on the first line and
    /// xuid on the second; read afresh each time, so rewriting it is a switch of account.</summary>
    public static string? Account => Get("MIDNIGHT_XBOX_ACCOUNT");

    /// <summary>MIDNIGHT_XBOX_APP: a command line run as the Xbox app, given the address the app is opened at.</summary>
    public static string? XboxApp => Get("MIDNIGHT_XBOX_APP");

    private static string? Get(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;

    /// <summary>The name the process of a command line runs under.</summary>
    public static string Name(string command) => Path.GetFileNameWithoutExtension(command.Split(' ', 2)[0]);

    public static bool Start(string command, string? argument = null)
    {
        var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var start = new ProcessStartInfo(words[0]);
        foreach (var word in words.Skip(1).Append(argument).OfType<string>()) start.ArgumentList.Add(word);
        try { Process.Start(start)?.Dispose(); return true; }
        catch (Win32Exception) { return false; }
    }
}
