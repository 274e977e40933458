namespace Midnight.Launcher.Hosting;

/// <summary>
/// The parts of a hosted server's join address. The first commit names them without shipping them; these
/// are placeholders made from their names (see README "Stand-ins"), kept a valid host name.
/// </summary>
public static class MidnightApi
{
    public const string ConnectPrefix = "";
    public const string ConnectMarker = ".";
    public const string ConnectSuffix = "connectsuffix.invalid";
}

/// <summary>Where the hosting tunnel is reached under the services address (placeholders made from the names).</summary>
public static class TunnelApi
{
    public const string Path = "/TunnelApi/Path";
    public const string Query = "Query=";
}

/// <summary>What the tunnel tells the player when it is down.</summary>
public static class Messages
{
    public const string NotSignedIn = "Sign in to share the server.";
    public const string BackendSessionInvalid = "The services no longer accept this sign-in.";
    public const string BackendHostingPermissionMissing = "This account may not host servers.";
    public const string CouldNotReachBackend = "Couldn't reach the services.";
    public const string BackendConnectionLost = "The connection to the services was lost.";
}

public static class HttpHeaders
{
    public const string UserAgent = "User-Agent";
}

public static class ModrinthLinker
{
    /// <summary>The ending of an enabled add-on: the jar extension the add-on list looks for.</summary>
    public static string Lf => ya.aeh.aa();
}
