/*
 * Holds a ticket string and the time it expires.
 */
namespace Midnight.Launcher.Services;

public sealed class LaunchTicket
{
    public string Ticket { get; set; } = "";
    public DateTime ExpiresAt { get; set; }
}
