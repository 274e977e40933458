namespace Midnight.Launcher.Accounts;

internal static class LauncherApi
{
    /// <summary>The name-to-profile lookup, with the name appended (a placeholder address; see README "Stand-ins").</summary>
    public const string SkinServer = "https://LauncherApi.invalid/SkinServer/";
}
