namespace Midnight.Launcher.Net;

/// <summary>One file to fetch.</summary>
public sealed record DownloadItem(string Url, string Path, long Size = 0, string? Sha1 = null, string? Sha512 = null)
{
    /// <summary>
    /// Set only through an object initializer, since it is not a constructor parameter like Sha1
    /// and Sha512; null means no SHA-256 is given.
    /// </summary>
    public string? Sha256 { get; init; }
    /// <summary>Optional Accept header.</summary>
    public string? Accept { get; init; }
    /// <summary>Optional Bearer auth header.</summary>
    public string? Bearer { get; init; }
}

/// <summary>Aggregate download progress across a batch.</summary>
public readonly record struct DownloadProgress(long Done, long Total, int Files, int TotalFiles);
