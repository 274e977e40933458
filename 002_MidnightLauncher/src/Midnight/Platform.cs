namespace Midnight.Launcher.Midnight;

/// <summary>What the client build files are called and where they are kept.</summary>
public static class Platform
{
    /// <summary>The start of a versioned client file name, e.g. midnight-client-2.3.1.jar.</summary>
    public const string ClientPrefix = "midnight-client-";
    /// <summary>The game a client target is for when the bundled table names none.</summary>
    public const string Neutral = ClientMod.GameVersion;
    /// <summary>The Fabric loader a target runs on when the table does not say.</summary>
    public const string Tag = ClientMod.LoaderVersion;
    /// <summary>The shared cache of client builds under the launcher's metadata folder.</summary>
    public const string CacheFolder = "midnight-client";
    /// <summary>Mod files of the server-side build, parked out of the client's mods folder.</summary>
    public const string ModPattern = "*.jar";
    public static readonly string[] ModPrefixes = ["midnight-server-"];
    public const string Server = "server";
}
