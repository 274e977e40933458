/*
 * Immutable record of two counts, two strings, icon bytes and a millisecond ping; its Icon array
 * is also compared by reference.
 */
using System;

namespace Midnight.Launcher.Net
{
    public sealed record ServerStatus(int Online, int Max, string Motd, string Version, byte[] Icon, int PingMs);
}
