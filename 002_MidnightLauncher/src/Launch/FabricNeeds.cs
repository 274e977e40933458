/*
 * Reads Fabric's boot log and each mod jar's fabric.mod.json to find which dependencies are unmet
 * and which loader versions the mods accept, then picks a loader from Fabric's meta service that
 * satisfies them all. FromLog turns matching log lines into ModNeed records, one per mod and
 * dependency pair. LoaderAsks gathers each jar's "fabricloader" pin. BetterLoaderAsync combines
 * those pins with extra log requirements converted by FromFabricWords, and tests candidate
 * versions with Satisfies, which orders versions through Compare and Nums.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Midnight.Launcher.Content;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Minecraft;
using Midnight.Launcher.Net;

namespace Midnight.Launcher.Launch
{
	/// <summary>
	/// One mod's unmet dependency: Present is null when the dependency is missing and holds the
	/// found version when the wrong one is present.
	/// </summary>
	public sealed record ModNeed(string ModName, string ModId, InstalledContent? Item, string DepId, string DepName, string Requirement, string? Present)
	{
		public bool IsLoader => DepId == "fabricloader";
		public bool IsGame => DepId is "minecraft" or "java";

		/// <summary>
		/// The missing form leaves out the requirement when it is "*"; the wrong-version form
		/// always shows it.
		/// </summary>
		public string Line => Present is null
			? $"{ModName} wants {DepName}{(Requirement == "*" ? "" : " " + Pretty(Requirement))}, which is missing"
			: $"{ModName} wants {DepName} {Pretty(Requirement)}, which is where you have {Present}.";

		/// <summary>
		/// Drops a leading "[&gt;=" ordinally, so "[&gt;=1.2" shows as "1.2".
		/// </summary>
		private static string Pretty(string r) => r.StartsWith("[>=", StringComparison.Ordinal)
			? r[3..] : r;
	}

	/// <summary>Pure pieces of the Fabric-log dependency check; wiring lives in Instance.cs.</summary>
	public static partial class FabricNeeds
	{
		// Two shapes: "requires any version of mod 'Name' (id)" and "requires version X of mod id".
		[GeneratedRegex(@"Mod '(?<name>[^']+)' \((?<id>[^)\s]+)\) \S+ requires (?<req>.+?) of (?:mod )?(?:'(?<depname>[^']+)' \((?<dep>[^)\s]+)\)|(?<dep>[A-Za-z0-9_\-.]+))(?:, which is missing|, but only the wrong version is present: (?<present>[^!]+))")]
		private static partial Regex RxNeed();

		/// <summary>The exact list of hard needs in this Fabric boot log, one per mod and dependency.</summary>
		public static List<ModNeed> FromLog(IReadOnlyList<string> lines, IReadOnlyList<ModFile> mods)
		{
			List<ModNeed> needs = [];
			foreach (var l in lines)
			{
				// The dependency is either a quoted name with its id in parentheses or a bare id,
				// and the line must end with the missing or wrong-version clause.
				var m = RxNeed().Match(l);
				if (!m.Success) continue;
				string id = m.Groups["id"].Value;
				string depId = m.Groups["dep"].Value;
				// Case-insensitive lookup; an unknown mod keeps the logged name and a null Item.
				var mod = mods.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
				// Name order: quoted name from the log, then the installed mod with that id, then
				// ModFix.Pretty of the id.
				string depName = m.Groups["depname"].Success ? m.Groups["depname"].Value
					: mods.FirstOrDefault(x => x.Id.Equals(depId, StringComparison.OrdinalIgnoreCase))?.Name
					  ?? ModFix.Pretty(depId);
				var need = new ModNeed(mod?.Name ?? m.Groups["name"].Value, id, mod?.Item, depId, depName,
					m.Groups["req"].Value.Trim(),
					m.Groups["present"].Success ? m.Groups["present"].Value.Trim() : null);
				// The first line seen wins for each ModId and DepId pair; repeats are dropped.
				if (!needs.Any(x => x.ModId == need.ModId && x.DepId == need.DepId))
					needs.Add(need);
			}
			return needs;
		}

		/// <summary>Every loader version range asked for by the jars in the instance's mods folder.</summary>
		public static List<(string Mod, List<string> Asks)> LoaderAsks(Instance instance)
		{
			List<(string Mod, List<string> Asks)> all = [];
			if (!Directory.Exists(instance.Mods)) return all;
			foreach (var path in Directory.EnumerateFiles(instance.Mods, "*.jar"))
			{
				try
				{
					using var zip = ZipFile.OpenRead(path);
					// Jars without fabric.mod.json are not Fabric mods and add nothing.
					var entry = zip.GetEntry("fabric.mod.json");
					if (entry is null) continue;
					using var sr = new StreamReader(entry.Open());
					var json = JsonNode.Parse(sr.ReadToEnd(),
						documentOptions: new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
					// An array pin gives alternatives, with null elements read as "*"; a single
					// value gives one ask; an absent pin or an object leaves the jar out.
					var pin = json?["depends"]?["fabricloader"];
					List<string>? asks = pin switch
					{
						JsonArray arr => arr.Select(n => n?.ToString() ?? "*").ToList(),
						JsonValue s => [s.ToString()],
						_ => null,
					};
					if (asks is not null)
						all.Add((json?["name"]?.GetValue<string>() ?? Path.GetFileNameWithoutExtension(path), asks));
				}
				catch (Exception e) when (e is IOException or InvalidDataException or JsonException or InvalidOperationException or UnauthorizedAccessException)
				{
					// Locked or malformed jar; other jars still count.
				}
			}
			return all;
		}

		/// <summary>Newest stable Fabric loader satisfying every ask, or null when none does.</summary>
		public static async Task<string?> BetterLoaderAsync(Instance instance, VersionStore versions, CancellationToken ct,
			IEnumerable<string>? alsoAsked = null)
		{
			if (!instance.HasFabric || instance.Loader is null) return null;
			// Each inner list is a set of alternatives where one must hold, and every list must
			// hold. An empty array pin can never be met, so it ends in null.
			var asks = new List<List<string>>(LoaderAsks(instance).Select(a => a.Asks));
			// Each extra requirement becomes a list with only one choice.
			if (alsoAsked is not null) asks.AddRange(alsoAsked.Select(r => new List<string> { FromFabricWords(r) }));
			// Null also when the current loader already meets every ask, including when there are
			// none.
			if (asks.All(l => l.Any(r => Satisfies(instance.Loader, r)))) return null;
			var rows = await Net.Http.GetJsonAsync("https://meta.fabricmc.net/v2/versions/loader/" + Uri.EscapeDataString(instance.GameVersion),
				"FabricLoader/3.2", ct);
			// Entries without a version are dropped, and a missing stable flag counts as a
			// prerelease.
			var range = rows!.AsArray().OfType<JsonObject>()
				.Select(o => ((o["loader"]?["version"]?.GetValue<string>() ?? ""), (bool)(o["loader"]?["stable"]?.GetValue<bool>() ?? false)))
				.Where(l => l.Item1.Length > 0)
				.ToList();
			// Stable loaders first, then prereleases older than the newest stable, then newer prereleases oldest first.
			string? floor = range.FirstOrDefault(l => l.Item2).Item1;
			// floor is the first stable entry. With stable 0.16.5 and 0.16.4 and prereleases
			// 0.17.0-beta.1 and 0.16.0-beta.2, the order is 0.16.5, 0.16.4, 0.16.0-beta.2,
			// 0.17.0-beta.1. With no stable entry, every prerelease falls in the last group,
			// reversed.
			return range.Where(l => l.Item2)
				.Concat(range.Where(l => !l.Item2 && floor is not null && Compare(l.Item1, floor) < 0))
				.Concat(range.Where(l => !l.Item2 && (floor is null || Compare(l.Item1, floor) > 0)).Reverse())
				.Select(l => l.Item1)
				.FirstOrDefault(v => asks.All(l => l.Any(r => Satisfies(v, r))));
		}

		/// <summary>
		/// Loader requirement words from the log to the range shorthand <see cref="Satisfies"/> reads.
		/// </summary>
		public static string FromFabricWords(string words)
		{
			words = words.Trim();
			if (words == "*") return "*";
			var bare = Regex.Match(words, @"^(0\.\d+(?:\.\d+)?)$");
			// A bare version is a minimum: "0.15" becomes ">=0.15".
			if (bare.Success) return ">=" + bare.Groups[1].Value;
			var tilde = Regex.Match(words, @"^~(0\.\d+)$");
			if (tilde.Success) return words;
			var bounds = Regex.Match(words, @"^>=0\.(.+?) <(\d+\.\d+)$");
			if (bounds.Success) return words;
			var tail = Regex.Match(words, @"^\(,0\.([^)]+)\)$");
			// "(,0.15)" becomes "<0.15".
			if (tail.Success) return "<0." + tail.Groups[1].Value;
			var early = Regex.Match(words, @"^0\.([^)]+)\)$");
			if (early.Success) return early.Groups[1].Value;
			var wildcard = Regex.Match(words, @"^(\d+(?:\.\d+)*\.)[xX]$");
			// "0.15.x" passes through as a wildcard.
			if (wildcard.Success) return wildcard.Groups[1].Value + "x";
			// Anything else counts as any version.
			return "*";
		}

		/// <summary>True when <paramref name="version"/> falls inside a Fabric loader range.</summary>
		public static bool Satisfies(string version, string range)
		{
			range = range.Trim();
			// Clauses are split on spaces and must all hold.
			if (range.Length == 0 || range == "*") return true;
			foreach (var clause in range.Split(' ', StringSplitOptions.RemoveEmptyEntries))
			{
				// ">=" and "<=" are checked first so they are not read as "<" or ">"; with no
				// operator the clause needs an exact match.
				var op = clause.StartsWith(">=") || clause.StartsWith("<=") ? clause[..2]
					: clause[0] is '<' or '>' or '~' or '^' or '=' ? clause[..1] : "";
				string bound = clause[op.Length..].Trim();
				if (bound is "*" or "x" or "X") continue;
				if (bound.Contains("x", StringComparison.OrdinalIgnoreCase) || bound.Contains('X'))
				{
					// Each number before the wildcard must equal the version's number in that
					// place. "0.15.x" accepts 0.15.11 but rejects 0.16.0 or a shorter version.
					var wild = bound.Split('.').TakeWhile(p => p is not ("x" or "X" or "*")).ToArray();
					var have = Nums(version);
					if (wild.Select((p, i) => int.TryParse(p, out var n) && i < have.Length ? have[i] == n : false).Any(six => !six))
						return false;
					continue;
				}
				int c = Compare(version, bound);
				var t = Nums(bound);
				var h = Nums(version);
				// "~0.15" needs at least 0.15 with the same first two numbers, so it takes 0.15.7
				// but not 0.16.0. "^" keeps only the first number fixed.
				bool ok = op switch
				{
					">=" => c >= 0,
					"<=" => c <= 0,
					">" => c > 0,
					"<" => c < 0,
					"~" => c >= 0 && h.Length > 1 && t.Length > 0 && h[0] == t[0] && (t.Length < 2 || h[1] == t[1]),
					"^" => c >= 0 && h.Length > 0 && t.Length > 0 && h[0] == t[0],
					_ => c == 0,
				};
				if (!ok) return false;
			}
			return true;
		}

		/// <summary>
		/// Keeps only the numbers before any '+' or '-', with non-numeric parts read as 0, so
		/// "0.16.0-beta.2" gives [0,16,0].
		/// </summary>
		private static int[] Nums(string v) => v.Split('+')[0].Split('-')[0].Split('.').Select(n => int.TryParse(n, out var x) ? x : 0).ToArray();

		/// <summary>Loader scheme: dotted numbers compared numerically; a release beats a prerelease at the same numbers.</summary>
		public static int Compare(string a, string b)
		{
			var ai = Nums(a);
			var bi = Nums(b);
			// Missing parts count as zero, so "0.15" equals "0.15.0".
			for (int i = 0; i < Math.Max(ai.Length, bi.Length); i++)
			{
				int x = i < ai.Length ? ai[i] : 0, y = i < bi.Length ? bi[i] : 0;
				if (x != y) return x.CompareTo(y);
			}
			// When the numbers tie, a '-' before any '+' marks a prerelease, which sorts lower:
			// "0.16.0-beta.1" comes before "0.16.0".
			var av = a.Split('+')[0].Contains('-');
			var bv = b.Split('+')[0].Contains('-');
			return av == bv ? 0 : (av ? -1 : 1);
		}
	}
}
