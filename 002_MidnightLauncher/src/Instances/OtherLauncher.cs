using System.Text.Json;
using Midnight.Launcher.Launch;

namespace Midnight.Launcher.Instances;

public sealed record OtherInstance(string Launcher, string Name, string GameVersion, string Loader,
	string ModsFolder, string GameFolder, string? LoaderVersion = null)
{
	public IReadOnlyList<string> Mods => OtherLaunchers.ModFiles(ModsFolder);
	public int ResourcePacks => OtherLaunchers.Entries(GameFolder, "resourcepacks").Count;
	public int Shaders => OtherLaunchers.Entries(GameFolder, "shaderpacks").Count;

	/// <summary>
	/// A null game folder falls back to the folder that holds the mods folder.
	/// </summary>
	public ImportSource ToImport() => new(Name, GameFolder ?? Path.GetDirectoryName(ModsFolder)!,
		GameVersion, Loader, LoaderVersion, Launcher);
}

public sealed record OtherLauncher(string Name, IReadOnlyList<OtherInstance> Instances)
{
	/// <summary>
	/// Only Fabric installations of exactly this game version are offered.
	/// </summary>
	public IReadOnlyList<OtherInstance> For(string gameVersion) =>
		Instances.Where(instance => instance.GameVersion == gameVersion && instance.Loader == "fabric").ToList();
}
