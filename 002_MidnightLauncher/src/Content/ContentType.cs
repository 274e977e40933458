/*
 * Names the three content categories: mods, resource packs and shaders.
 */
namespace Midnight.Launcher.Content;

public enum ContentType { Mod, ResourcePack, Shader }
