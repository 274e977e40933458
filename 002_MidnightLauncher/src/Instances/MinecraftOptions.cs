/*
 * Copies game settings from a shared options file, by default the official launcher's options.txt,
 * into an instance's own options.txt, both read as key:value lines. Apply merges the shared values
 * over the instance's current ones. It records the shared values it applied in a per-instance
 * file, so a later partial apply can tell which keys the instance changed itself. It writes
 * through a temporary file and saves a one-time backup of the first options file it replaces. It
 * returns true only when the options file was rewritten.
 */
using Midnight.Launcher.Launch;

namespace Midnight.Launcher.Instances;

public static class MinecraftOptions
{
	public static string SourceFile => Path.Combine(OfficialLauncher.MinecraftFolder, "options.txt");

	private static string TargetFile(Instance instance) => Path.Combine(instance.MidnightDir, "bind_translations.txt");

	public static bool Apply(Instance instance, string? source = null, bool everything = true)
	{
		source ??= SourceFile;
		if (!File.Exists(source)) return false;
		var path = Path.Combine(instance.GameDir, "options.txt");
		// Copying a file onto itself is refused; the comparison ignores case, so differently cased
		// spellings of one path also match.
		if (Path.GetFullPath(source).Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) return false;

		var shared = new Dictionary<string, string>(StringComparer.Ordinal);
		var sharedLines = File.ReadAllLines(source);
		Read(sharedLines, shared, ignore: true);

		var current = new Dictionary<string, string>(StringComparer.Ordinal);
		var hadOptions = File.Exists(path);
		if (hadOptions) Read(File.ReadAllLines(path), current, ignore: false);

		// A missing version is taken from the shared file and put first, because Read drops it
		// from the shared values.
		if (!current.ContainsKey("version"))
		{
			var version = sharedLines.FirstOrDefault(line => line.StartsWith("version:", StringComparison.Ordinal));
			if (version != null)
				current = new[] { KeyValuePair.Create("version", version["version:".Length..]) }
					.Concat(current)
					.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
		}

		var translations = TargetFile(instance);
		Dictionary<string, string>? original = null;
		if (!everything && hadOptions)
		{
			original = new Dictionary<string, string>(StringComparer.Ordinal);
			if (File.Exists(translations))
				Read(File.ReadAllLines(translations), original, ignore: true);
			else
				foreach (var (key, value) in shared) original[key] = value;
		}

		// Partial mode keeps an instance value only while the shared value still equals the
		// recorded one. For example, recorded 100, shared 100, instance 80 keeps 80, but shared
		// 120 overwrites.
		foreach (var (key, value) in shared)
			if (original == null || !current.ContainsKey(key) || !original.TryGetValue(key, out var was) || was != value)
				current[key] = value;

		Directory.CreateDirectory(instance.MidnightDir);
		// The record is written before the unchanged-text check, so it is refreshed even when
		// Apply returns false.
		File.WriteAllLines(translations, shared.Select(pair => pair.Key + ":" + pair.Value));

		var text = string.Join(Environment.NewLine, current.Select(pair => pair.Key + ":" + pair.Value))
			+ Environment.NewLine;
		if (hadOptions && File.ReadAllText(path) == text) return false;

		Directory.CreateDirectory(instance.GameDir);
		if (hadOptions)
		{
			var backup = Path.Combine(instance.MidnightDir, "options.backup.txt");
			if (!File.Exists(backup)) File.Copy(path, backup);
		}
		var temp = path + ".midnight";
		File.WriteAllText(temp, text);
		File.Move(temp, path, overwrite: true);
		return true;
	}

	private static void Read(IEnumerable<string> lines, Dictionary<string, string> into, bool ignore)
	{
		foreach (var line in lines)
		{
			var i = line.IndexOf(':');
			// Lines without a colon, or with the colon first, are skipped.
			if (i <= 0) continue;
			var key = line[..i];
			if (ignore && key is "version" or "version.include" or "bind_translate") continue;
			into[key] = line[(i + 1)..];
		}
	}
}
