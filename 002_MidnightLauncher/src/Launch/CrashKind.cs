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
}
