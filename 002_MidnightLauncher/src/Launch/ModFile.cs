using System.Collections.Generic;
using Midnight.Launcher.Content;

namespace Midnight.Launcher.Launch
{
    /// <summary>
    /// Carries the installed-mod metadata: the content item, its id, name and packages.
    /// </summary>
    public sealed record ModFile(InstalledContent Item, string Id, string Name, IReadOnlyList<string> Packages);
}
