using Midnight.Launcher.Minecraft;

namespace Midnight.Launcher.Instances;

/// <summary>How an instance names its loader: no loader version for vanilla, and Fabric as the kind left unsaid.</summary>
public static class LoaderIds
{
    public const string? Vanilla = null;
    /// <summary>The Fabric kind as the version store and <see cref="ModLoaders.All"/> name it.</summary>
    public static string Fabric => ModLoaders.All[0];
}

/// <summary>What a fresh install is called and where an older install kept its game.</summary>
public sealed class Branding
{
    public static Branding Current { get; } = new();
    public string DefaultInstanceName => "Midnight";
    public string DefaultIconId => Instance.DefaultIcon;
    public string LegacyDirName => ".minecraft";
}

internal static class Download
{
    /// <summary>The picture a client instance is shown with (a placeholder address; see README "Stand-ins").</summary>
    public const string MidnightClientUrl = "https://Download.invalid/MidnightClientUrl";
}
