/*
 * Builds read-only queries against the Modrinth v2 API and returns the parsed results. Search,
 * project, version and author lookups are GET requests run through the shared Http helper, each
 * tagged with a lexicon string. The two hash lookups are POST requests sent through
 * HashedPostAsync. Methods that take several ids remove duplicates first, and the versions and
 * author lookups split the ids into batches of 100, one request per batch. The class is static and
 * keeps no state between calls.
 */
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Net;

namespace Midnight.Launcher.Content;

/// <summary>Read-only client of Modrinth's v2 API.</summary>
public static class Modrinth
{
    /// <summary>
    /// Base URL for most requests. GetVersionsAsync and AuthorsAsync build their URLs from lexicon
    /// prefixes instead.
    /// </summary>
    public const string Api = "https://api.modrinth.com/v2";

    /// <summary>The <c>project_type</c> facet value for a content type.</summary>
    public static string ProjectTypeOf(ContentType type) =>
        type == ContentType.Mod ? ModrinthLexicon.Admh
        : type == ContentType.ResourcePack ? ModrinthLexicon.Admc
        : ModrinthLexicon.Admi;

    /// <summary>Loader tags acceptable for the type when installing into the instance.</summary>
    public static string[] LoadersFor(ContentType type, Instance instance) =>
        LoadersFor(type, instance.LoaderKind, instance.GameVersion);

    /// <summary>Loader tags acceptable for the type given its subject's loader + version.</summary>
    public static string[] LoadersFor(ContentType type, string loaderKind, string? gameVersion = null) =>
        type == ContentType.Mod
            ? loaderKind is null ? new[] { ModrinthLexicon.Admd }
            : loaderKind == ModrinthLexicon.Admj ? new[] { ModrinthLexicon.Admj, ModrinthLexicon.Admk }
            : loaderKind == ModrinthLexicon.Adml && gameVersion == ModrinthLexicon.Adme ? new[] { ModrinthLexicon.Adml, ModrinthLexicon.Admg }
            : new[] { loaderKind }
        : type == ContentType.ResourcePack ? new[] { ModrinthLexicon.Admd }
        : new[] { ModrinthLexicon.Admt };

    /// <summary>
    /// Wraps the single version in a one-element collection, so this gives the same results as the
    /// several-version overload.
    /// </summary>
    public static Task<SearchResult> SearchAsync(string query, ContentType type,
        string gameVersion, string? loader, string sort, int offset, int limit,
        IEnumerable<string>? categories, CancellationToken ct) =>
        SearchAsync(query, type, [gameVersion], loader, sort, offset, limit, categories, ct);

    /// <summary>Several-version form — acceptable as soon as one of <paramref name="gameVersions"/> is supported.</summary>
    public static async Task<SearchResult> SearchAsync(string query, ContentType type,
        IReadOnlyCollection<string> gameVersions, string? loader, string sort, int offset, int limit,
        IEnumerable<string>? categories, CancellationToken ct)
    {
        // Each inner array is one facet group. Values within a group are alternatives, and every
        // group must be met. The project-type group is always present.
        var facets = new List<string[]>
        {
            new[] { ModrinthLexicon.AdmiForSearch + ProjectTypeOf(type) },
        };
        // All versions go into one group, so a project matches if it supports any one of them. An
        // empty collection adds no version filter.
        if (gameVersions.Count > 0)
            facets.Add(gameVersions.Select(v => ModrinthLexicon.Admn + v).ToArray());
        // Only mods get a loader group. The game version is passed on only when exactly one is
        // given; with ["a","b"] it is null, so the loader expansion in LoadersFor that depends on
        // the game version is skipped.
        if (type == ContentType.Mod && loader is not null)
            facets.Add(LoadersFor(type, loader, gameVersions.Count == 1 ? gameVersions.First() : null).Select(l => ModrinthLexicon.Admo + l).ToArray());
        if (type == ContentType.Shader)
            facets.Add([ModrinthLexicon.Admp]);
        // Each category gets its own group, so a hit must carry every category. A null sequence
        // adds none.
        foreach (var category in categories ?? [])
            facets.Add([ModrinthLexicon.Admo + category]);

        // The query and the JSON-serialized facet list are escaped; sort, offset and limit are
        // inserted as given.
        var url = $"{Api}/search?query={Uri.EscapeDataString(query)}&index={sort}&offset={offset}&limit={limit}"
                + ModrinthLexicon.Admq + Uri.EscapeDataString(JsonSerializer.Serialize(facets));
        return await Http.GetJsonAsync<SearchResult>(url, ModrinthLexicon.Admr, ct);
    }

    public static Task<ModrinthProject> GetProjectAsync(string idOrSlug, CancellationToken ct) =>
        Http.GetJsonAsync<ModrinthProject>($"{Api}/project/{Uri.EscapeDataString(idOrSlug)}", ModrinthLexicon.Admw, ct);

    /// <summary>
    /// Drops duplicate ids and returns an empty list without a request when none are left.
    /// </summary>
    public static async Task<List<ModrinthProject>> GetProjectsAsync(IEnumerable<string> ids, CancellationToken ct)
    {
        var idList = ids.Distinct().ToList();
        if (idList.Count == 0) return new();
        var url = $"{Api}/projects?ids=" + Uri.EscapeDataString(JsonSerializer.Serialize(idList));
        return await Http.GetJsonAsync<List<ModrinthProject>>(url, ModrinthLexicon.Admx, ct);
    }

    public static Task<List<ModrinthVersion>> GetAllVersionsAsync(string project, CancellationToken ct) =>
        Http.GetJsonAsync<List<ModrinthVersion>>($"{Api}/project/{Uri.EscapeDataString(project)}/version", ModrinthLexicon.Adk, ct);

    public static Task<List<ModrinthVersion>> GetVersionListAsync(string project, CancellationToken ct) =>
        Http.GetJsonAsync<List<ModrinthVersion>>($"{Api}/project/{Uri.EscapeDataString(project)}/version", ModrinthLexicon.Adk, ct);

    /// <summary>
    /// Asks for the project's versions filtered by the loaders, sent as a JSON array, and by the
    /// single game version, wrapped in a one-element JSON array.
    /// </summary>
    public static Task<List<ModrinthVersion>> GetVersionsAsync(string project, string[] loaders, string gameVersion, CancellationToken ct) =>
        Http.GetJsonAsync<List<ModrinthVersion>>(ModrinthLexicon.Api + Uri.EscapeDataString(project)
            + ModrinthLexicon.Add + Uri.EscapeDataString(JsonSerializer.Serialize(loaders))
            + ModrinthLexicon.Ady + Uri.EscapeDataString(JsonSerializer.Serialize(new[] { gameVersion })),
            ModrinthLexicon.Adk, ct);

    public static Task<ModrinthVersion> GetVersionAsync(string id, CancellationToken ct) =>
        Http.GetJsonAsync<ModrinthVersion>($"{Api}/version/{Uri.EscapeDataString(id)}", ModrinthLexicon.Ads, ct);

    public static async Task<List<ModrinthVersion>> GetVersionsByIdAsync(IEnumerable<string> ids, CancellationToken ct)
    {
        var result = new List<ModrinthVersion>();
        // Sends distinct ids in batches of 100, one after another, and joins the results in batch
        // order. For example, 250 ids give three requests of 100, 100 and 50. Empty input sends no
        // request.
        foreach (var chunk in ids.Distinct().Chunk(100))
            result.AddRange(await Http.GetJsonAsync<List<ModrinthVersion>>(
                $"{Api}/versions?ids=" + Uri.EscapeDataString(JsonSerializer.Serialize(chunk)), ModrinthLexicon.Adk, ct));
        return result;
    }

    /// <summary>Author per project id (only for the ids passed).</summary>
    public static async Task<Dictionary<string, string>> AuthorsAsync(IEnumerable<string> ids, CancellationToken ct)
    {
        var names = new Dictionary<string, string>();
        foreach (var chunk in ids.Distinct().Chunk(100))
        {
            // Uses the search endpoint with one facet group holding every id in the batch, so a
            // hit for any of those ids is returned.
            var result = await Http.GetJsonAsync<SearchResult>(
                ModrinthLexicon.Admu + Uri.EscapeDataString(JsonSerializer.Serialize(
                    new List<string[]> { chunk.Select(id => ModrinthLexicon.Admv + id).ToArray() })),
                ModrinthLexicon.Adn, ct);
            // Hits with an empty author are skipped. Ids with no hit are left out of the
            // dictionary, and a later hit for the same project overwrites an earlier one.
            foreach (var hit in result.Hits.Where(h => h.Author.Length > 0))
                names[hit.ProjectId] = hit.Author;
        }
        return names;
    }

    /// <summary>Matches version files by SHA-1 to the Modrinth version they belong to.</summary>
    public static async Task<Dictionary<string, ModrinthVersion>> IdentifyAsync(IEnumerable<string> sha1s, CancellationToken ct)
    {
        // Duplicates are not removed here. An empty list returns an empty dictionary without a
        // request.
        var sha1List = sha1s.ToList();
        if (sha1List.Count == 0) return new();
        return await HashedPostAsync<Dictionary<string, ModrinthVersion>>(ModrinthLexicon.Adp, new
        { hashes = sha1List, algorithm = ModrinthLexicon.Adq }, ct);
    }

    /// <summary>Newest version of each identified file that fits the given loaders and game version.</summary>
    public static async Task<Dictionary<string, ModrinthVersion>> LatestForAsync(IEnumerable<string> sha1s,
        string[] loaders, string gameVersion, CancellationToken ct)
    {
        var sha1List = sha1s.ToList();
        if (sha1List.Count == 0) return new();
        // Same hash body as IdentifyAsync, plus the loaders and a one-element game_versions array,
        // so the server can filter candidate versions.
        return await HashedPostAsync<Dictionary<string, ModrinthVersion>>(ModrinthLexicon.Adr, new
        { hashes = sha1List, algorithm = ModrinthLexicon.Adq, loaders, game_versions = new[] { gameVersion } }, ct);
    }

    /// <summary>
    /// Posts the body as JSON and reads a JSON result. A non-success status throws
    /// HttpRequestException, and a null body becomes a JsonException. The filter applies only when
    /// the caller's token is not cancelled, so real cancellation passes through unchanged. Other
    /// exception types also escape unwrapped.
    /// </summary>
    private static async Task<T> HashedPostAsync<T>(string url, object body, CancellationToken ct)
    {
        try
        {
            using var response = await Http.Client.PostAsJsonAsync(url, body, ct);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>(ct)
                   ?? throw new JsonException(ModrinthLexicon.Ado);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException
                                  && !ct.IsCancellationRequested)
        {
            // Network, parse and timeout failures are wrapped in a LauncherException that keeps
            // the original exception as its inner exception.
            throw new LauncherException(ModrinthLexicon.Ads2, e);
        }
    }
}
