/*
 * Plain data shapes that System.Text.Json fills from Modrinth's catalogue answers: a project with
 * its gallery images, and a version with its files and dependencies. Each property is bound to its
 * wire name by attribute, so the C# name may differ (date_published becomes Published). Strings
 * and lists start non-null, so an absent field reads as an empty string or list, while nullable
 * fields stay null.
 */
using System.Text.Json.Serialization;

namespace Midnight.Launcher.Content;

/// <summary>A project page, with properties bound to the catalogue's snake_case JSON names.</summary>
public sealed class ModrinthProject
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("slug")] public string Slug { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("description")] public string Description { get; set; } = "";
    [JsonPropertyName("body")] public string Body { get; set; } = "";
    [JsonPropertyName("icon_url")] public string? IconUrl { get; set; }
    [JsonPropertyName("downloads")] public long Downloads { get; set; }
    [JsonPropertyName("followers")] public long Followers { get; set; }
    /// <summary>
    /// An absent "updated" leaves DateTime's default value.
    /// </summary>
    [JsonPropertyName("updated")] public DateTime Updated { get; set; }
    [JsonPropertyName("project_type")] public string ProjectType { get; set; } = "";
    /// <summary>
    /// An absent gallery stays an empty list.
    /// </summary>
    [JsonPropertyName("gallery")] public List<GalleryImage> Gallery { get; set; } = new();
}

/// <summary>
/// One picture in a project's gallery; RawUrl and Title stay null when the answer leaves them out.
/// </summary>
public sealed class GalleryImage
{
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("raw_url")] public string? RawUrl { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("featured")] public bool Featured { get; set; }
}

/// <summary>One published version of a project and the files it ships.</summary>
public sealed class ModrinthVersion
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("project_id")] public string ProjectId { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("version_number")] public string VersionNumber { get; set; } = "";
    /// <summary>
    /// Kept as the catalogue's raw text rather than an enum.
    /// </summary>
    [JsonPropertyName("version_type")] public string VersionType { get; set; } = "";
    [JsonPropertyName("changelog")] public string? Changelog { get; set; }
    [JsonPropertyName("loaders")] public List<string> Loaders { get; set; } = new();
    [JsonPropertyName("game_versions")] public List<string> GameVersions { get; set; } = new();
    [JsonPropertyName("date_published")] public DateTime Published { get; set; }
    [JsonPropertyName("downloads")] public long Downloads { get; set; }
    /// <summary>
    /// PrimaryFile chooses from this list and gives null when it is empty.
    /// </summary>
    [JsonPropertyName("files")] public List<ModrinthFile> Files { get; set; } = new();
    [JsonPropertyName("dependencies")] public List<ModrinthDependency> Dependencies { get; set; } = new();

    /// <summary>The file marked primary, else the first one.</summary>
    [JsonIgnore] public ModrinthFile? PrimaryFile => Files.FirstOrDefault(static f => f.Primary) ?? Files.FirstOrDefault();
}
