using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Midnight.Launcher.Net;

/// <summary>Shared HTTP plumbing: a pooling <see cref="HttpClient"/> with one consistent User-Agent, plus thin JSON helpers that raise <see cref="LauncherException"/> so every caller shows friendly text.</summary>
public static partial class Http
{
    public static string Version => VersionText;

    private static readonly string VersionText = ResolveVersion(System.Reflection.Assembly.GetEntryAssembly());

    private static string ResolveVersion(System.Reflection.Assembly? entry)
    {
        if (entry?.GetName().Version is not { } v) return $"{(global::ya.aeh.ek())}";
        string numeric = v.ToString(v.Build > 0 ? 3 : 2);
        string? af = entry.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Anything from the first plus sign on is dropped before comparing.
        int ag = af?.IndexOf(value: '+') ?? -1; // build metadata is unsupported
        if (ag >= 0) af = af![..ag];
        // The informational version is used only when it has the same number of parts as the
        // numeric one and agrees on major, minor and build; otherwise the numeric form is used.
        return af is not null && af.Split('.').Length == numeric.Split('.').Length
                              && System.Version.TryParse(af, out System.Version? v2) && v2.Major == v.Major && v2.Minor == v.Minor
                              && Math.Max(v2.Build, 0) == Math.Max(v.Build, 0)
            ? af
            : numeric;
    }

    public static readonly string UserAgent = $"{(global::ya.aeh.el())}{Version}{(global::ya.aeh.eM())}";

    /// <summary>
    /// The environment variable that, holding a base address (e.g. <c>http://127.0.0.1:5079</c>), sends every
    /// request for a host other than this machine to <c>{base}/{host}{path}{query}</c> instead: the outside
    /// services' stand-ins. Read on each request.
    /// </summary>
    public const string OutsideVariable = "MIDNIGHT_OUTSIDE";

    /// <summary>Rewrites the address of a request for an outside host when <see cref="OutsideVariable"/> is set; its headers stay as they are.</summary>
    private sealed class OutsideRedirect(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (Environment.GetEnvironmentVariable(OutsideVariable) is { Length: > 0 } root && request.RequestUri is { IsLoopback: false } uri)
                request.RequestUri = new Uri(root.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient(new OutsideRedirect(new SocketsHttpHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate | System.Net.DecompressionMethods.Brotli,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            MaxConnectionsPerServer = 16,
            ConnectTimeout = TimeSpan.FromSeconds(20)
        }))
        {
            // No overall timeout, so long downloads are bounded only by cancellation tokens;
            // connecting still times out after 20 seconds.
            Timeout = Timeout.InfiniteTimeSpan
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        return client;
    }

    public static readonly HttpClient Client = CreateClient();

    public static async Task<JsonNode> GetJsonAsync(string url, string what, CancellationToken ct)
    {
        string json = await GetStringAsync(url, what, ct);

        try
        {
            // A JSON literal null parses to null and is treated as malformed input.
            return JsonNode.Parse(json) ?? throw new JsonException(global::ya.aeh.sQ());
        }
        catch (JsonException ex)
        {
            // Parse failures become a LauncherException whose message begins with the capitalized
            // description.
            throw new LauncherException(Capitalize(what) + global::ya.aeh.TH(), ex);
        }
    }

    public static async Task<T> GetJsonAsync<T>(string url, string what, CancellationToken ct)
    {
        string json = await GetStringAsync(url, what, ct);

        try
        {
            return JsonSerializer.Deserialize<T>(json, Json.Options) ?? throw new JsonException(global::ya.aeh.sQ());
        }
        catch (JsonException ex)
        {
            throw new LauncherException(Capitalize(what) + global::ya.aeh.TH(), ex);
        }
    }

    public static AuthenticationHeaderValue Bearer(string token)
    {
        return new AuthenticationHeaderValue($"{(global::ya.aeh.eL())}", token);
    }

    private static string Capitalize(string c)
    {
        // An empty description is returned unchanged, since it has no first character.
        if (c.Length == 0)
            return c;

        char d = char.ToUpperInvariant(c[0]);
        return $@"{d}{c.Substring(1)}";
    }
}
