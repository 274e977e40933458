using System.Text.Json.Serialization;
using Midnight.Launcher.Minecraft;

namespace Midnight.Launcher.Instances;

/// <summary>
/// One game setup: its version and loader, its launch settings and where its files live.
/// Stored as instance.json in its folder; <see cref="Id"/> and <see cref="Folder"/> come from where it was found.
/// </summary>
public sealed class Instance
{
    public const string DefaultIcon = "grass";

    [JsonIgnore] public string Id { get; set; } = "";
    [JsonIgnore] public string Folder { get; set; } = "";

    public string Name { get; set; } = "";
    public string GameVersion { get; set; } = "";
    /// <summary>The loader version; null for a vanilla instance.</summary>
    public string? Loader { get; set; }
    /// <summary>The loader kind (<see cref="ModLoaders"/>); null means Fabric.</summary>
    public string? ModLoader { get; set; }
    public bool MidnightClient { get; set; }
    public string Icon { get; set; } = DefaultIcon;
    public int? MemoryMb { get; set; }
    public string? JavaPath { get; set; }
    public string? JvmArguments { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public bool? Fullscreen { get; set; }
    public AfterLaunch? AfterLaunch { get; set; }
    public string? Group { get; set; }
    public DateTime Created { get; set; } = DateTime.UtcNow;
    public DateTime? LastPlayed { get; set; }
    public long PlaySeconds { get; set; }
    public bool Pinned { get; set; }
    public bool Boost { get; set; }
    /// <summary>A game folder outside the instance folder, e.g. an existing .minecraft.</summary>
    public string? GameDirOverride { get; set; }
    /// <summary>The uuid of the player whose shared world this instance was made for.</summary>
    public string? SharedWorldHost { get; set; }

    [JsonIgnore] public string GameDir => GameDirOverride ?? System.IO.Path.Combine(Folder, "minecraft");
    /// <summary>The launcher's own files for this instance, where the client mod looks for them.</summary>
    [JsonIgnore] public string MidnightDir => System.IO.Path.Combine(GameDir, "midnight");
    [JsonIgnore] public string Mods => System.IO.Path.Combine(GameDir, "mods");
    [JsonIgnore] public string ResourcePacks => System.IO.Path.Combine(GameDir, "resourcepacks");
    [JsonIgnore] public string ShaderPacks => System.IO.Path.Combine(GameDir, "shaderpacks");
    [JsonIgnore] public string Saves => System.IO.Path.Combine(GameDir, "saves");
    [JsonIgnore] public string Screenshots => System.IO.Path.Combine(GameDir, "screenshots");

    [JsonIgnore] public string? LoaderKind => Loader is null ? null : ModLoader ?? LoaderIds.Fabric;
    [JsonIgnore] public bool HasFabric => LoaderKind == LoaderIds.Fabric;
    [JsonIgnore] public string LoaderName => ModLoaders.Name(LoaderKind ?? "");
    [JsonIgnore] public string? LoaderShort => Loader is null ? null : ModLoaders.Short(LoaderKind!, GameVersion, Loader);
    [JsonIgnore] public string VersionLabel => Loader is null ? GameVersion : $"{GameVersion} {LoaderName} {LoaderShort}";
}
