/*
 * Plain data shapes that System.Text.Json fills from Modrinth API responses, each property bound
 * by its JsonPropertyName to a snake_case field. A search yields a SearchResult page, whose hits
 * ModFix.ResolveAsync scans for a slug or title matching a fix's mod id before fetching the full
 * project by ProjectId.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Midnight.Launcher.Content;

/// <summary>
/// Strings and lists start empty, so a field missing from the JSON leaves "" or an empty list
/// rather than null; IconUrl and FeaturedImage may stay null.
/// </summary>
public sealed class SearchHit
{
    [JsonPropertyName("project_id")] public string ProjectId { get; set; } = "";
    [JsonPropertyName("slug")] public string Slug { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("description")] public string Description { get; set; } = "";
    [JsonPropertyName("author")] public string Author { get; set; } = "";
    [JsonPropertyName("downloads")] public long Downloads { get; set; }
    [JsonPropertyName("follows")] public long Follows { get; set; }
    [JsonPropertyName("icon_url")] public string? IconUrl { get; set; }
    [JsonPropertyName("display_categories")] public List<string> Categories { get; set; } = new();
    [JsonPropertyName("date_modified")] public DateTime Modified { get; set; }
    [JsonPropertyName("featured_gallery")] public string? FeaturedImage { get; set; }
    [JsonPropertyName("project_type")] public string ProjectType { get; set; } = "";
    [JsonPropertyName("versions")] public List<string> Versions { get; set; } = new();
}

public sealed class SearchResult
{
    [JsonPropertyName("hits")] public List<SearchHit> Hits { get; set; } = new();
    /// <summary>
    /// Counts matches across all pages, so it can exceed Hits.Count.
    /// </summary>
    [JsonPropertyName("total_hits")] public int Total { get; set; }
    [JsonPropertyName("offset")] public int Offset { get; set; }
}

public sealed class ModrinthFile
{
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("filename")] public string FileName { get; set; } = "";
    [JsonPropertyName("primary")] public bool Primary { get; set; }
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("hashes")] public Dictionary<string, string> Hashes { get; set; } = new();
}

public sealed class ModrinthDependency
{
    /// <summary>
    /// Either id may be absent, hence nullable; dependency_type is kept as an unparsed string.
    /// </summary>
    [JsonPropertyName("version_id")] public string? VersionId { get; set; }
    [JsonPropertyName("project_id")] public string? ProjectId { get; set; }
    [JsonPropertyName("dependency_type")] public string Type { get; set; } = "";
}
