using System.Diagnostics;

namespace Midnight.Launcher.Hosting;

public sealed partial class ServerHost
{
    /// <summary>A runner's process started (or, with null, ended): remembered on disk so a later launcher finds it.</summary>
    internal void FireStateChanged(HostedServer server, Process? process) => MarkRunning(server, process);
}
