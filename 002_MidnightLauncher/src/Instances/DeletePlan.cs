namespace Midnight.Launcher.Instances;

/// <summary>What deleting an instance removes and keeps, with sizes, and where the kept files go.</summary>
public sealed record DeletePlan(Instance Instance, List<(string Path, long Size)> Removed, List<(string Path, long Size)> Kept, string? KeptTo);
