namespace Midnight.Launcher.Minecraft;

/// <summary>
/// One listed game version, with the URL and SHA-1 of its description.
/// </summary>
public sealed record GameVersionEntry(
    string   Id,
    string   Type,
    DateTime ReleaseTime,
    string   Url,
    string   Sha1);
