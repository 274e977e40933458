namespace Midnight.Launcher;

/// <summary>One progress report of a long job: what it is doing, and how far it is when that is known.</summary>
public sealed record Step(string Status, double? Fraction = null);
