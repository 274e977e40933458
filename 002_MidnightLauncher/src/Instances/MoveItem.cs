namespace Midnight.Launcher.Instances;

/// <summary>
/// One thing in a breakdown: a kind of content, a name for it and how much of it there is.
/// </summary>
public sealed record MoveItem(MovePart Part, string Label, int Count, long Bytes);
