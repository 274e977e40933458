using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;

namespace Midnight.Bedrock;

/// <summary>How two Xbox user ids compare: Unknown when either is missing.</summary>
public enum XboxMatch { Same, ClearlyDifferent, Unknown }

/// <summary>The Xbox account signed in on this PC (the one Bedrock plays with), and the game profiles it owns.</summary>
public static class XboxAccount
{
    /// <summary>The gamertag and xuid the Xbox app signed in with; null when signed out or off Windows.</summary>
    public static (string Gamertag, string Xuid)? OnThisPc()
    {
        string? tag = null, xuid = null;
        if (Outside.Account is { } file)
        {
            var lines = File.Exists(file) ? File.ReadAllLines(file) : [];
            (tag, xuid) = (lines.ElementAtOrDefault(0), lines.ElementAtOrDefault(1));
        }
        else if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\XboxLive");
            (tag, xuid) = (key?.GetValue("Gamertag") as string, key?.GetValue("Xuid") as string);
        }
        return string.IsNullOrWhiteSpace(tag) || string.IsNullOrWhiteSpace(xuid) ? null : (tag.Trim(), xuid.Trim());
    }

    public static XboxMatch Compare(string? a, string? b) =>
        string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b) ? XboxMatch.Unknown
        : string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase) ? XboxMatch.Same : XboxMatch.ClearlyDifferent;

    /// <summary>The profile root that belongs to this xuid, or null.</summary>
    public static string? ProfileFor(IReadOnlyList<string> roots, string? xuid) =>
        roots.FirstOrDefault(root => Compare(XuidOf(root), xuid) == XboxMatch.Same);

    /// <summary>A profile root is Users\&lt;xuid&gt;\games\com.mojang; the xuid, or null when the folder is not named by one.</summary>
    public static string? XuidOf(string profile)
    {
        var user = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(profile))));
        return user is { Length: > 0 } && user.All(char.IsAsciiDigit) ? user : null;
    }
}

/// <summary>The Xbox app, where the PC's Xbox account is switched.</summary>
public static class XboxApp
{
    public static bool Open() => Start("xbox:");

    /// <summary>Opens the app for switching accounts: its profile menu signs the PC's Xbox account out and in.</summary>
    public static bool OpenAccountPlace() => Start("xbox://profile");

    public static bool Running() => Outside.XboxApp is { } app
        ? Process.GetProcessesByName(Outside.Name(app)).Length > 0
        : OperatingSystem.IsWindows() && Process.GetProcessesByName("XboxPcApp").Length > 0;

    /// <summary>False when the app could not be opened (not installed, or not Windows).</summary>
    private static bool Start(string address)
    {
        if (Outside.XboxApp is { } app) return Outside.Start(app, address);
        if (!OperatingSystem.IsWindows()) return false;
        try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true })?.Dispose(); return true; }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { return false; }
    }
}
