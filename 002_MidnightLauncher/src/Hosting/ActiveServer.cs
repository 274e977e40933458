/*
 * Lists the supported server software kinds and the states a hosted server can report.
 */
namespace Midnight.Launcher.Hosting;

public enum ServerKind { Paper, Purpur, Fabric, NeoForge, Forge, Vanilla }

public enum ServerState { Off, Installing, Starting, Running, Stopping }
