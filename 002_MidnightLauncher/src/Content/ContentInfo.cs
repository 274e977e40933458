/*
 * Plain mutable metadata for one piece of content, with no behaviour of its own. All strings are
 * nullable and both flags default to false. Previous holds another ContentInfo, so records can
 * chain back through earlier entries.
 */
namespace Midnight.Launcher.Content;

public sealed class ContentInfo
{
    public string? ProjectId { get; set; }

    public string? VersionId { get; set; }

    public string? Title { get; set; }

    public string? VersionNumber { get; set; }

    public string? VersionType { get; set; }

    public string? IconUrl { get; set; }

    public string? Description { get; set; }

    public string? Authors { get; set; }

    public string? Sha1 { get; set; }

    public bool Dependency { get; set; }

    public bool Boost { get; set; }

    public string? OffBecause { get; set; }

    public DateTime? OffAt { get; set; }

    public ContentInfo? Previous { get; set; }

    public string? PreviousFile { get; set; }
}
