using Midnight.Launcher.Midnight;

namespace Midnight.Launcher.Content;

/// <summary>The client mod's files as the content list recognises them.</summary>
internal static class Program
{
    /// <summary>The Fabric API jar the client installs beside itself.</summary>
    public const string FabricLoaderName = $"fabric-api-{ClientMod.FabricApiVersion}.jar";
}

internal static class Update
{
    /// <summary>The client's file name without extension, which is also its project slug.</summary>
    public const string Asset = "midnight-client";
}

internal static class Modpack
{
    /// <summary>The client's project, known by its slug.</summary>
    public const string ProjectId = Update.Asset;
}

internal static class ContentVariant
{
    public const string Release = "release";
}

/// <summary>Where content icons are kept and what their files are called.</summary>
internal static class ModrinthIcon
{
    public const string Subfolder = "icons";
    public static readonly string[] Extensions = [".png", ".gif"];
    public const string NoIconSuffix = ".none";
    public const string JarExtension = ".jar";
    public const string PendingSuffix = ".pending";
}

/// <summary>The metadata files and icons mod loaders and plugin platforms put in a jar.</summary>
internal static class Mods
{
    public const string FabricInfoFile = "fabric.mod.json";
    public const string FabricInfoFileAlt = "FabricInfoFileAlt";
    public const string QuiltInfoFile = "quilt.mod.json";
    public const string NeoForgeInfoFile = "META-INF/neoforge.mods.toml";
    public const string ForgeInfoFile = "META-INF/mods.toml";
    public const string LegacyForgeInfoFile = "mcmod.info";
    public const string LegacyForgeInfoFileAlt = "LegacyForgeInfoFileAlt";
    public const string PluginInfoFile = "plugin.yml";
    public const string PaperPluginInfoFile = "paper-plugin.yml";

    /// <summary>Loader kinds, as the version store names them.</summary>
    public static string Fabric => Minecraft.ModLoaders.All[0];
    public static string Forge => Minecraft.ModLoaders.All[1];
    public static string NeoForge => Minecraft.ModLoaders.All[2];
    public static string Quilt => Minecraft.ModLoaders.All[3];
    public const string LegacyForge = "legacyforge";

    public const string PackPNG = "pack.png";
    public const string ModPNG = "icon.png";
    public const string PluginPNG = "logo.png";
    public const string GIF = ".gif";
    public const string APNG = ".apng";
    public const string PNG = ".png";
    public const string PartialSuffix = ".part";
}
