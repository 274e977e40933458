/*
 * Holds one player-facing message: required id, icon and title, optional text and action, and a
 * Read flag, the only property settable after creation.
 */
using Resources;

namespace MidnightLauncher;

/// <summary>
/// A message shown to the player.
/// </summary>
public sealed class Notice
{
    public required string Id { get; init; }
    public required string Icon { get; init; }
    public required string Title { get; init; }
    public string Text { get; init; } = StringTable.O();
    /// <summary>
    /// Stamped in UTC when the notice is constructed, not when it is shown.
    /// </summary>
    public DateTime Time { get; init; } = DateTime.UtcNow;
    public string? ActionLabel { get; init; }
    public Func<Task>? Action { get; init; }
    public bool Read { get; set; }
    public bool Important { get; init; }
    public Action? Open { get; init; }
}
