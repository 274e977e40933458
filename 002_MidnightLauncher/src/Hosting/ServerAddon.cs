/*
 * Holds one server addon file's path, size and display details, and derives its file name and
 * enabled state from the path each time they are read.
 */
namespace Midnight.Launcher.Hosting;

public sealed class ServerAddon
{
    public string Path { get; init; } = string.Empty;
    public string FileName => System.IO.Path.GetFileName(this.Path);
    /// <summary>
    /// The suffix match ignores letter case, so a path ending in ModrinthLinker.Lf in any casing
    /// counts as enabled.
    /// </summary>
    public bool Enabled => this.Path.EndsWith(
        ModrinthLinker.Lf,
        StringComparison.OrdinalIgnoreCase
    );
    public long Size { get; init; }
    public string Title { get; set; } = string.Empty;
    public string? IconUrl { get; set; }
    public string? ProjectId { get; set; }
    public string? Version { get; set; }
    internal bool Looked { get; set; }
}
