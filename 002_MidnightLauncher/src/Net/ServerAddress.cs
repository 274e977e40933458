/*
 * Accepts a host name with an optional port by checking its length and a generated pattern, then
 * limiting any port to 1–65535.
 */
using System.Text.RegularExpressions;

namespace Midnight.Launcher.Net;

public static partial class ServerAddress
{
    [GeneratedRegex(@"^[A-Za-z0-9](?:[A-Za-z0-9.\-]{0,251}[A-Za-z0-9])?(?::\d{1,5})?$")]
    private static partial Regex Pattern();

    public static bool IsValid(string address)
    {
        if (string.IsNullOrWhiteSpace(address) || address.Length > 260 || !Pattern().IsMatch(address)) return false;
        var colon = address.LastIndexOf(':');
        // A port such as 99999 passes the five-digit pattern but is rejected here.
        return colon < 0 || (int.TryParse(address[(colon + 1)..], out var port) && port is > 0 and <= 65535);
    }
}
