using System.Text.Json.Serialization;

namespace Midnight.Launcher.Accounts;

// An official cape a profile owns, whether equipped or not.
public sealed class OfficialCape
{
    public string Id { get; set; } = "";
    // The cape's display name.
    public string Alias { get; set; } = "";
    // Texture PNG; the cape view crops the cape face out of it.
    public string Url { get; set; } = "";
    public bool Active { get; set; }
}

// One saved Minecraft profile and the tokens that keep it signed in.
public sealed class Account
{
    public string Uuid { get; set; } = "";
    public string Name { get; set; } = "";
    public AccountKind Kind { get; set; }
    // Remote skin PNG.
    public string? SkinUrl { get; set; }
    public bool SlimSkin { get; set; }
    public List<OfficialCape> Capes { get; set; } = [];
    /// <summary>
    /// This default only applies to a new entry; AccountStore.Put copies the original Added onto
    /// any replacement.
    /// </summary>
    public DateTime Added { get; set; } = DateTime.UtcNow;

    // The long-lived half of a Microsoft sign-in. Null on accounts that never went
    // through one.
    public string? MicrosoftRefreshToken { get; set; }
    public string? MinecraftToken { get; set; }
    public DateTime MinecraftTokenExpires { get; set; }
    public string? Xuid { get; set; }
    public string? XboxGamertag { get; set; }
    public string? XboxUserId { get; set; }
    public string? ServicesToken { get; set; }
    public DateTime ServicesTokenExpires { get; set; }

    // Only a Microsoft account that holds a refresh token can be launched.
    [JsonIgnore]
    public bool CanLaunch => Kind == AccountKind.Microsoft && MicrosoftRefreshToken != null;

    /// <summary>
    /// The reverse of CanLaunch for Microsoft accounts: the entry is kept but has no refresh token,
    /// so the player must sign in again before it can launch.
    /// </summary>
    public bool NeedsSignIn => Kind == AccountKind.Microsoft && MicrosoftRefreshToken == null;

    // Mojang's stored form is dash-less where the rest of the world is not; the launcher
    // passes a few places each, so keep one canonical spelling here rather than at the
    // call sites.
    [JsonIgnore]
    public string UuidNoDashes => Uuid.Replace("-", "");

    /// <summary>
    /// Strips any dashes, lowercases, and re-dashes as 8-4-4-4-12, e.g.
    /// "ABCDEF0123456789ABCDEF0123456789" becomes "abcdef01-2345-6789-abcd-ef0123456789". Input
    /// that is not 32 characters once dashes are removed comes back undashed and lowercased.
    /// </summary>
    public static string Dashed(string uuid)
    {
        uuid = uuid.Replace("-", "").ToLowerInvariant();
        return uuid.Length != 32 ? uuid : $"{uuid[..8]}-{uuid[8..12]}-{uuid[12..16]}-{uuid[16..20]}-{uuid[20..]}";
    }
}
