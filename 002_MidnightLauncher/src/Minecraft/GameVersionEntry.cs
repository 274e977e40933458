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

/// <summary>The key of an asset index entry that holds the object's hash.</summary>
public static class AssetIndexEntry
{
    public const string Hash = "hash";
}
