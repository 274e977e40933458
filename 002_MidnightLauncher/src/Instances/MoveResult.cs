/*
 * Immutable record holding the moved and old instances, two read-only string lists and one string.
 */
using System.Collections.Generic;

namespace Midnight.Launcher.Instances;

public sealed record MoveResult(
    Instance Moved,
    Instance Old,
    IReadOnlyList<string> ModsIn,
    IReadOnlyList<string> ModsLeft,
    string KeptTo);
