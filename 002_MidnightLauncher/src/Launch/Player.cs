namespace Midnight.Launcher.Launch;

/// <summary>Who the game starts as: the profile and the token the game shows to servers.</summary>
public sealed record Player(string Name, string Uuid, string AccessToken, string? Xuid, string UserType);
