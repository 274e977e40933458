namespace MidnightLauncher;

using System;
using System.Diagnostics;
using System.IO;

using Midnight.Launcher;
using Resources;

/// <summary>Opens file-system targets with the platform's default handler.</summary>
public static class Files
{
    /// <summary>A file-name-safe timestamp format for logs and reports.</summary>
    public const string Stamp = "yyyyMMdd-HHmmss";

    /// <summary>The program's name where files and messages need one.</summary>
    public const string AppName = "Midnight Launcher";

    /// <summary>The word for a folder, where a dialog names one.</summary>
    public static string Folder() => "Folder";

    /// <summary>Opens a file, directory or URI with the OS's default app — directories if they do not exist yet.</summary>
    public static void Open(string path)
    {
        try
        {
            // Anything that is not an absolute URI, or is a file URI (absolute local paths parse as
            // such), is treated as a local path, and a path that names nothing yet is created as a
            // folder first.
            if (!Uri.TryCreate(path, UriKind.Absolute, out var uri) || uri.IsFile)
            {
                var local = uri is { IsFile: true } ? uri.LocalPath : path;
                if (!Directory.Exists(local) && !File.Exists(local))
                    Directory.CreateDirectory(local);
            }
            // UseShellExecute hands the target to the OS's default handler; without it
            // Process.Start would try to run a document, folder or URL as an executable.
            _ = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception) { App.State.Toast(StringTable.OpenFailed, Toast.Verdict.Bad); }
    }
}
