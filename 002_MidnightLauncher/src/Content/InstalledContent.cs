/*
 * Describes one content file belonging to an instance. Type, path, name, size and flags are fixed
 * at creation, while Info and Update can be set later.
 */
using System.IO;
using Midnight.Launcher.Resources;

namespace Midnight.Launcher.Content;

public sealed class InstalledContent
{
    public required ContentType Type { get; init; }

    public required string Path { get; init; }

    public required string FileName { get; init; }

    public bool Enabled { get; init; } = true;

    public bool Managed { get; init; }

    public long Size { get; init; }

    public ContentInfo? Info { get; set; }

    public ModrinthVersion? Update { get; set; }

    /// <summary>
    /// Prefers the metadata title. Otherwise it strips the disabled suffix case-insensitively and
    /// then the extension, so "Foo.jar" plus that suffix shows as "Foo".
    /// </summary>
    public string Title => Info?.Title
        ?? System.IO.Path.GetFileNameWithoutExtension(FileName.EndsWith(Strings.DisabledSuffix, StringComparison.OrdinalIgnoreCase)
            ? FileName[..^Strings.DisabledSuffix.Length] : FileName);
}
