/*
 * Immutable record holding a name, address and icon bytes; record equality compares the Icon array
 * by reference, not contents.
 */
namespace Midnight.Launcher.Net 
{
    public sealed record SavedServer(string Name, string Address, byte[] Icon);
}
