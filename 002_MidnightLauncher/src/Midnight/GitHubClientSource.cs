using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Midnight.Launcher.Midnight;

/// One loadable build of the client: its version and a loader for its bytes.
public sealed record ClientBuild(string Version, Func<CancellationToken, Task<byte[]>> Load);

/// The versions a client build targets. `Games` lists every game name it claims, primary first.
public sealed record ClientTarget(string Game, string FabricApi, string Loader, IReadOnlyList<string> Games)
{
    /// <summary>
    /// A single-game target lists just its primary game, so Games is never empty.
    /// </summary>
    public ClientTarget(string game, string fabricApi, string loader) : this(game, fabricApi, loader, [game]) { }
}

/// A published client release: its download location, size, hash and the minimum launcher version it needs.
public sealed record ClientRelease(string Version, string Game, string Url, long Size, string Sha256, string MinLauncher, string? Bearer = null);
