/*
 * Builds one launch description from a version's metadata JSON and, optionally, the parent
 * metadata it inherits from. FromJson merges the two: libraries are deduplicated with the child's
 * entries kept first, argument lists are concatenated parent-first, and single sections are taken
 * from the child when present, otherwise from the parent. Every JSON node kept is deep-cloned, so
 * the result holds no nodes that still belong to the input documents.
 */
using System.Text.Json.Nodes;

namespace Midnight.Launcher.Minecraft;

public sealed class VersionInfo {
    /// <summary>
    /// Backing field for JarId; while it is null, JarId reports GameVersion.
    /// </summary>
    private          string              jarId;
    public           required string     Id { get; init; }
    public           required string     GameVersion { get; init; }
    public           required string     MainClass { get; init; }
    public           string              Type { get; init; } = "release";
    public           required JsonObject AssetIndex { get; init; }
    public           required JsonObject ClientDownload { get; init; }
    public required List<JsonObject> Libraries { get; init; }
    public           List<JsonNode>  GameArguments { get; init; } = new();
    public           List<JsonNode>  JvmArguments  { get; init; } = new();
    public           string          LegacyArguments { get; init; }
    public           string          JavaComponent { get; init; } = "jre-legacy";
    public           int             JavaMajor { get; init; } = 21;
    public           JsonObject      Logging { get; init; }
    public           string          Installer { get; set; }
    public           string JarId { get => jarId ?? this.GameVersion;
        set => jarId = value; }

    public string AssetIndexId => this.AssetIndex["id"].GetValue<string>();

    /// <summary>
    /// Pass the child metadata as json and the metadata it inherits from as parent; with no parent,
    /// only json is read and GameVersion equals Id.
    /// </summary>
    public static VersionInfo FromJson(JsonObject json, JsonObject parent = null) {
        List<JsonObject> list        = new List<JsonObject>();
        HashSet<string>  hashSet     = new HashSet<string>();
        // The child comes first, so when both documents list the same library, only the child's
        // copy is kept.
        var              array       = new JsonObject[2] { json, parent };
        foreach (JsonObject jsonObject in array) {
            // A document with no libraries array, or a null parent, is skipped; entries without a
            // name are also ignored.
            if (!(jsonObject?["libraries"] is JsonArray source)) {
                continue;
            }
            foreach (JsonObject jsonObject2 in from e in source
                                               where e is JsonObject
                                               select e) {
                string text = GetValue(jsonObject2, "name");
                if (text != null) {
                    // The dedupe key adds the natives JSON, so the same artifact with and without
                    // natives stays as two entries.
                    string item = Maven.KeyOf(text) + ((jsonObject2["natives"] != null) ? ("|" + jsonObject2["natives"].ToJsonString()) : "");
                    if (hashSet.Add(item)) {
                        list.Add((JsonObject)jsonObject2.DeepClone());
                    }
                }
            }
        }
        List<JsonNode> list2 = new List<JsonNode>();
        List<JsonNode> list3 = new List<JsonNode>();
        // The order is reversed here: parent arguments come before the child's, and null entries
        // are dropped.
        foreach (JsonObject item in new JsonObject[2] { parent, json }) {
            if (!(item?["arguments"] is JsonObject jsonObject3)) {
                continue;
            }
            if (jsonObject3["game"] is JsonArray source2) {
                list2.AddRange(from e in source2
                               where e != null
                               select e.DeepClone());
            }
            if (jsonObject3["jvm"] is JsonArray source3) {
                list3.AddRange(from e in source3
                               where e != null
                               select e.DeepClone());
            }
        }
        // Whole sections are not merged: the child's section replaces the parent's.
        JsonObject jsonObject4 = json["javaVersion"] as JsonObject ?? (parent?["javaVersion"] as JsonObject);
        JsonObject downloads   = json["downloads"] as JsonObject ?? (parent?["downloads"] as JsonObject);
        JsonNode   logging     = json["logging"] ?? parent?["logging"];
        // With no javaVersion.majorVersion in either document, JavaMajor becomes 8 rather than the
        // property's default of 21. A missing downloads.client in both documents throws a
        // LauncherException.
        return new VersionInfo {
            Id = GetValue(json, "id"),
            GameVersion = GetValue(parent, "id") ?? GetValue(json, "id"),
            MainClass = GetValue(json, "mainClass") ?? GetValue(parent, "mainClass"),
            Type      = GetValue(json, "type") ?? GetValue(parent, "type") ?? "release",
            AssetIndex = GetReq("assetIndex"),
            ClientDownload = (downloads?["client"] as JsonObject)?.DeepClone() as JsonObject ?? throw new LauncherException("mod loader metadata carries no client download of its own"),
            Libraries          = list, GameArguments = list2, JvmArguments = list3, LegacyArguments = GetValue(json, "minecraftArguments") ?? GetValue(parent, "minecraftArguments"), JavaComponent = GetValue(jsonObject4, "component") ?? "jre-legacy", JavaMajor = (int?)jsonObject4?["majorVersion"]?.GetValue<int>() ?? 8, Logging = ((logging as JsonObject)?["client"]?.DeepClone() as JsonObject)
        };

        // Returns a clone of a required object section from the child or parent, and throws a
        // LauncherException if neither has it.
        JsonObject GetReq(string key) {
            return ((json[key] as JsonObject) ?? (parent?[key] as JsonObject))?.DeepClone() as JsonObject ?? throw new LauncherException("the version metadata lacks a required section");
        }
    }

    /// <summary>
    /// Returns null when the object is null or the key is absent.
    /// </summary>
    internal static string GetValue(JsonObject e, string key) {
        return e?[key]?.GetValue<string>();
    }
}
