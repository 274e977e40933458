using System.Diagnostics;
using Microsoft.Win32;

namespace Midnight.Launcher.Launch;

/// <summary>
/// Minecraft Bedrock Edition, started through its own protocol link. The launcher only checks that it
/// is installed and hands off to it.
/// </summary>
public static class Bedrock
{
    public enum Availability
    {
        Installed,
        NotInstalled,
        NotWindows,
    }

    /// <summary>
    /// The game counts as installed when either its protocol is registered or its package folder exists.
    /// </summary>
    public static Availability Check()
    {
        if (!OperatingSystem.IsWindows()) return Availability.NotWindows;
        // Either sign of an install is enough to count the game as installed.
        if (!InstalledThroughRegistry() && !InstalledThroughPackageStore()) return Availability.NotInstalled;
        return Availability.Installed;
    }

    private static bool InstalledThroughRegistry()
    {
        // This repeats the platform check so the registry call is only reached on Windows.
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var root = Registry.ClassesRoot.OpenSubKey("minecraft");
            // Only the presence of the protocol value matters, not its content; an unreadable key
            // counts as not installed.
            return root?.GetValue("URL protocol") is not null;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return false; }
    }

    private static bool InstalledThroughPackageStore()
    {
        var store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Packages", "Microsoft.MinecraftWindowsBeta_8wekyb3d8bbwe");
        return Directory.Exists(store);
    }

    public static void Launch()
    {
        // Launching checks availability first, so a missing install or another platform gives a
        // clear error instead of a failed shell open.
        if (Check() != Availability.Installed) throw new LauncherException("Minecraft Bedrock Edition is not installed");
        try
        {
            // Shell execution is needed to hand the protocol link to whatever is registered for
            // it.
            Process.Start(new ProcessStartInfo("minecraft://") { UseShellExecute = true });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        { throw new LauncherException("the request to open Minecraft Bedrock Edition was refused"); }
    }

    public const string StoreLink = "ms-windows-store://pdp/?productid=9NBLGGH2JHXJ";
}
