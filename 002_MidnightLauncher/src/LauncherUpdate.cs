namespace Midnight.Launcher;

/// <summary>
/// A launcher self-update.
/// </summary>
/// <param name="Version">Version string of the update (e.g. <c>"3.2.0"</c>).</param>
/// <param name="Url">Link to the new installer / archive.</param>
/// <param name="Size">File size in bytes.</param>
/// <param name="Sha256">SHA-256 of the payload.</param>
/// <param name="Notes">Release-notes text.</param>
/// <param name="Bearer">Optional <c>Authorization: Bearer …</c> token.</param>
/// <param name="Program">Optional program file descriptor.</param>
/// <param name="PieceListFile">Optional piece-list file descriptor.</param>
public sealed record LauncherUpdate(
    string Version,
    string Url,
    long Size,
    string Sha256,
    string Notes,
    string? Bearer = null,
    ReleaseFile? Program = null,
    ReleaseFile? PieceListFile = null);
