using System.Text.Json.Serialization;

namespace Midnight.Launcher.Hosting;

/// <summary>One of the player's own servers, stored as server.json in its folder.</summary>
public sealed class HostedServer
{
    public string Name { get; set; } = "";
    public ServerKind Kind { get; set; }
    public string GameVersion { get; set; } = "";
    public int MemoryMb { get; set; } = 2048;
    public bool EulaAccepted { get; set; }
    public DateTime Created { get; set; }
    public int Port { get; set; }
    /// <summary>The jar to run, or "@file" for a Java argument file, relative to <see cref="Folder"/>.</summary>
    public string Launch { get; set; } = "";
    public bool Installed { get; set; }
    /// <summary>The Mojang Java runtime component the server runs on.</summary>
    public string JavaComponent { get; set; } = "";
    public DateTime? LastStarted { get; set; }
    public long RunSeconds { get; set; }

    /// <summary>The folder the server was found in; set on load.</summary>
    [JsonIgnore] public string Home { get; set; } = "";
    /// <summary>The server's working folder: its software, worlds and configs side by side.</summary>
    [JsonIgnore] public string Folder => Home;

    /// <summary>Keeps memory between 1 and 16 GB.</summary>
    public static int ClampMemory(int megabytes) => Math.Clamp(megabytes, 1024, 16384);
}
