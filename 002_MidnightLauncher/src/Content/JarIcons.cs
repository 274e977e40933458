using System.IO;
using static Midnight.Launcher.Net.Http;

namespace Midnight.Launcher.Content;

/// <summary>Icons of Modrinth projects, taken from the jar of a project's newest version. Extracted
/// icons live in the cache; projects with no usable icon get a marker, so the lookup is repeated
/// only once the marker is a week old.</summary>
public static class JarIcons
{
    /// <summary>Largest jar worth downloading for its icon.</summary>
    private const long MaxIconPackBytes = 8L * 1024 * 1024;

    /// <summary>
    /// One task per project id, case-insensitive; a finished task stays in the map, so a null
    /// result is not retried until the process restarts.
    /// </summary>
    private static readonly Dictionary<string, Task<string?>> Extracting = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The extracted icon for a project, or null if it has no usable icon. Safe to
    /// start any number of times for the same project: every call shares one extraction.</summary>
    public static Task<string?> ForProjectAsync(string projectId, string cache)
    {
        // The lock makes check-and-insert atomic, so concurrent callers for one project share a
        // single task.
        lock (Extracting)
        {
            if (!Extracting.TryGetValue(projectId, out var task))
            {
                // Task.Run keeps the synchronous file checks at the start of the extraction off
                // the caller's thread.
                task = Task.Run(() => ExtractAsync(projectId, Path.Combine(cache, ModrinthIcon.Subfolder)));
                Extracting[projectId] = task;
            }

            return task;
        }
    }

    private static async Task<string?> ExtractAsync(string projectId, string dir)
    {
        // Only letters and digits of the id form file names, so an id such as "a/b" maps to "ab"
        // and no separator or dot reaches the path.
        var stem = new string(projectId.Where(char.IsLetterOrDigit).ToArray());
        if (stem.Length == 0)
        {
            return null;
        }

        // A cached icon of any accepted extension ends the lookup before any network request.
        foreach (var ext in ModrinthIcon.Extensions)
        {
            var cached = Path.Combine(dir, stem + ext);
            if (File.Exists(cached))
            {
                return cached;
            }
        }

        var marker = Path.Combine(dir, stem + ModrinthIcon.NoIconSuffix);
        // A marker younger than seven days means the last lookup found no icon, so it is not
        // repeated.
        if (File.Exists(marker) && DateTime.UtcNow - File.GetLastWriteTimeUtc(marker) < TimeSpan.FromDays(7))
        {
            return null;
        }

        Directory.CreateDirectory(dir);
        try
        {
            var versions = await Modrinth.GetAllVersionsAsync(projectId, CancellationToken.None);
            // Only the primary file of the first listed version counts, and only when it is a jar
            // whose size is known and at most 8 MiB.
            if (versions.FirstOrDefault()?.PrimaryFile is { } file && file.Size > 0 && file.Size <= MaxIconPackBytes
                && file.FileName.EndsWith(ModrinthIcon.JarExtension, StringComparison.OrdinalIgnoreCase))
            {
                var pendingCopy = Path.Combine(dir, stem + ModrinthIcon.PendingSuffix);
                // The download is written under a pending name so an unfinished copy never matches
                // a cached icon name.
                await File.WriteAllBytesAsync(pendingCopy, await Client.GetByteArrayAsync(file.Url));
                try
                {
                    var entry = JarInfo.Read(pendingCopy, dir)?.IconFile;
                    if (entry is not null)
                    {
                        var extracted = Path.Combine(dir, stem + Path.GetExtension(entry));
                        // JarInfo.Read unpacks the icon into dir; renaming it to the project stem
                        // lets the cache check above find it next time.
                        File.Move(entry, extracted, true);
                        return extracted;
                    }
                }
                finally
                {
                    // The downloaded jar is removed whether or not an icon came out of it.
                    File.Delete(pendingCopy);
                }
            }

            // Reached when no icon was found; network and file errors return earlier without a
            // marker, so those are retried on the next call.
            await File.WriteAllTextAsync(marker, string.Empty);
            return null;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException or LauncherException)
        {
            return null;
        }
    }
}
