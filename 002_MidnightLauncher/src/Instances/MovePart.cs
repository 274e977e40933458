/*
 * Enumerates eleven categories of instance data, from mods and worlds to other files.
 */
namespace Midnight.Launcher.Instances;

public enum MovePart
{
    Mods, ResourcePacks, Shaders, Worlds, MinecraftSettings,
    Servers, MidnightSettings, ModSettings, Screenshots, Replays, OtherFiles
}
