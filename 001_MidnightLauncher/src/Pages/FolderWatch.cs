using Avalonia.Threading;

namespace MidnightLauncher.Pages;

/// <summary>
/// Watches folders, made when missing, and everything under them, and calls back on any change, on the UI
/// thread. <see cref="Snapshot"/> gives a folder's state as text, so
/// callers can tell a real change from a repeat of the same one.
/// </summary>
public sealed class FolderWatch : IDisposable
{
    private readonly List<FileSystemWatcher> watchers = [];

    public FolderWatch(IEnumerable<string> folders, Action changed)
    {
        foreach (string folder in folders)
        {
            // A folder that isn't there yet is made, so what is put in it later is seen.
            Directory.CreateDirectory(folder);
            FileSystemWatcher watcher = new(folder) { IncludeSubdirectories = true };
            // The watcher raises its events on a pool thread; the callers redraw views.
            watcher.Changed += (_, _) => Dispatcher.UIThread.Post(changed);
            watcher.Created += (_, _) => Dispatcher.UIThread.Post(changed);
            watcher.Deleted += (_, _) => Dispatcher.UIThread.Post(changed);
            watcher.Renamed += (_, _) => Dispatcher.UIThread.Post(changed);
            watcher.EnableRaisingEvents = true;
            watchers.Add(watcher);
        }
    }

    /// <summary>The names, sizes and write times of the folder's entries that <paramref name="filter"/> keeps; empty when the folder is missing.</summary>
    public static string Snapshot(string folder, Func<FileSystemInfo, bool> filter)
    {
        try
        {
            DirectoryInfo root = new(folder);
            if (!root.Exists) return "";
            return string.Join('\n', root.EnumerateFileSystemInfos().Where(filter).OrderBy(info => info.Name, StringComparer.Ordinal)
                .Select(info => $"{info.Name}|{(info as FileInfo)?.Length}|{info.LastWriteTimeUtc.Ticks}"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    public void Dispose()
    {
        foreach (FileSystemWatcher watcher in watchers) watcher.Dispose();
        watchers.Clear();
    }
}
