/*
 * Builds readable conflict messages for a set of Modrinth versions planned for one instance. Each
 * version's game versions and loaders are checked against the instance, and its dependencies are
 * checked against the other versions in the same list.
 */
using System.Linq;
using Midnight.Launcher.Resources;

namespace Midnight.Launcher.Content;

public static class Compatibility
{
    public static List<string> Evaluate(Instances.Instance instance, IReadOnlyList<ModrinthVersion> versions)
    {
        List<string> conflicts = [];

        foreach (var version in versions)
        {
            var name = string.IsNullOrEmpty(version.Name) ? version.ProjectId : version.Name;

            if (!version.GameVersions.Contains(instance.GameVersion))
                conflicts.Add(name + Strings.ModIncompatibleGameVersionFormat + instance.GameVersion + Strings.RightParenthesis);

            // A version listing no loaders skips this check. Otherwise at least one of its loaders
            // must appear among those Modrinth.LoadersFor returns for mods on this instance.
            if (version.Loaders.Count > 0 && !version.Loaders.Intersect(Modrinth.LoadersFor(ContentType.Mod, instance)).Any())
                conflicts.Add(name + Strings.ModIncompatibleLoader);

            foreach (var dep in version.Dependencies)
            {
                // Dependencies resolve only within the supplied list. They match by version id
                // when no project id is given, otherwise by project id.
                var other = versions.FirstOrDefault(a => dep.ProjectId == null ? a.Id == dep.VersionId : a.ProjectId == dep.ProjectId);
                // An incompatible one is a conflict when present; a required one when missing or not the version it names.
                if (dep.Type == Strings.Incompatible && other != null && (dep.VersionId == null || other.Id == dep.VersionId))
                    conflicts.Add(name + Strings.ModRequiresDependencyFormat + other.Name + Strings.RightParenthesis);

                if (dep.Type == Strings.Required && other == null)
                    conflicts.Add(name + Strings.ModMissingIncompatibleDependencyFormat + (dep.ProjectId ?? dep.VersionId) + Strings.RightAngularBracket);
                else if (dep.Type == Strings.Required && dep.VersionId != null && other.Id != dep.VersionId)
                    conflicts.Add(name + Strings.ModIncompatibleDependencyFormat + other.Name + Strings.RightParenthesis);
            }
        }

        // Distinct drops repeated messages, such as two dependencies naming the same missing
        // project, and keeps first-occurrence order.
        return [.. conflicts.Distinct()];
    }
}
