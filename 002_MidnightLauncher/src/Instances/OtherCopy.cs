/*
 * Holds six integer counts in one positional record, compared by value.
 */
namespace Midnight.Launcher.Instances;

public sealed record OtherCopy(int Mods, int Packs, int Shaders, int Config, int Repeats,
                               int Skipped);
