using Midnight.Launcher.Minecraft;

namespace Midnight.Launcher.Instances;

/// <summary>A detected modded Minecraft folder that can be adopted as an
/// instance. Loader info is <see langword="null"/> for a vanilla folder.</summary>
public sealed record ImportSource(
    string Name, string Folder, string GameVersion,
    string? Loader, string? LoaderVersion, string Origin)
{
    /// <summary>The origin of folders brought over from outside any known launcher.</summary>
    public const string External = "external";

    /// <summary>The <c>Kind</c> key (<see cref="ModLoaders"/>) when the loader
    /// is one of <see cref="ModLoaders.All"/>, or null for vanilla / an
    /// unsupported loader.</summary>
    public string? Kind => Loader?.ToLowerInvariant() is { } kind
                          && ModLoaders.All.Contains(kind)
        ? kind
        : null;

    /// <summary>Whether mods can be managed at all (vanilla, or any supported
    /// loader).</summary>
    public bool ModsSupported
        => Loader is null
           || Loader.Equals(ModLoaders.Vanilla, StringComparison.OrdinalIgnoreCase)
           || Kind is not null;
}
