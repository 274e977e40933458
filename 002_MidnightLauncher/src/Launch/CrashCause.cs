using Midnight.Launcher.Content;

namespace Midnight.Launcher.Launch;

/// <summary>
/// What we believe made the game die.
/// </summary>
public sealed record CrashCause(
    CrashKind Kind,
    string Title,
    string Explanation,
    string Evidence,
    InstalledContent? Item,
    string? Needs = null,
    string? NeedsVersion = null)
{
    /// <summary>
    /// Only a content item that is enabled and not managed can be disabled from the crash report.
    /// </summary>
    public bool CanDisable => Item is { Managed: false, Enabled: true };

    /// <summary>Every dependency the culprit needed, including the game itself.</summary>
    public IReadOnlyList<ModNeed> AllNeeds { get; init; } = [];

    /// <summary>
    /// A fix is possible when a needed mod is named, or when any of the needs is a mod rather than the game.
    /// </summary>
    public bool CanFix =>
        Needs is not null || AllNeeds.Any(static c => !c.IsGame);
}
