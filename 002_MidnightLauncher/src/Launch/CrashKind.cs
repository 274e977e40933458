namespace Midnight.Launcher.Launch;

/// <summary>
/// Unknown comes first, so a default CrashKind value is Unknown.
/// </summary>
public enum CrashKind
{
    Unknown,
    Mod,
    ModNeedsOther,
    MidnightClient,
    ResourcePack,
    Shader,
    Memory,
    Java,
    Graphics,
    /// <summary>A mod's mixin could not be applied to the game.</summary>
    Mixin,
    Forge,
    ServerVersion,
    StartupTimeout,
    LauncherTelemetry,
}
