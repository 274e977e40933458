namespace Midnight.Launcher;

/// <summary>
/// The on-disk layout of a Midnight installation. Everything lives under a single
/// root so that users can copy and back it up as one unit.
/// </summary>
public sealed class MidnightPaths
{
    private readonly string root;

    public MidnightPaths(string root)
    {
        // The root is made absolute once, so every derived path stays valid if the working
        // directory changes later.
        this.root = Path.GetFullPath(root);
    }

    /// <summary>The default installation root for the current operating system.</summary>
    public static string DefaultRoot
    {
        get
        {
            // Windows keeps it under the roaming application data folder, macOS under the user's
            // library support folders, and anything else directly in the home folder.
            if (OperatingSystem.IsWindows())
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Strings.InstallFolder);
            if (OperatingSystem.IsMacOS())
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    Strings.MacLibraryFolder, Strings.MacSupportFolder, Strings.MacInstallFolder);
            // Linux: keep it in the home folder so it's easy to find and back up.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Strings.InstallFolder);
        }
    }

    public string Root => root;

    /// <summary>Client build metadata (version JSONs, library jars, asset indexes).</summary>
    public string Meta => Path.Combine(Root, Strings.MetaFolder);

    /// <summary>
    /// Versions, libraries, assets and runtimes all sit under Meta, so moving Meta moves them
    /// together.
    /// </summary>
    public string Versions => Path.Combine(Meta, Strings.VersionsFolder);
    public string Libraries => Path.Combine(Meta, Strings.LibrariesFolder);
    public string Assets => Path.Combine(Meta, Strings.AssetsFolder);
    public string Runtimes => Path.Combine(Meta, Strings.RuntimesFolder);

    /// <summary>Content-addressed store for files, deduplicated across instances.</summary>
    public string Cache => Path.Combine(Meta, Strings.CacheFolder);

    /// <summary>Game instances (worlds, config, mods).</summary>
    public string Instances => Path.Combine(Root, Strings.InstancesFolder);

    /// <summary>
    /// Logs and the settings, accounts and services files sit directly under the root rather than
    /// under Meta.
    /// </summary>
    public string LauncherLogs => Path.Combine(Root, Strings.LogsFolder);
    public string SettingsFile => Path.Combine(Root, Strings.SettingsFileName);
    public string AccountsFile => Path.Combine(Root, Strings.AccountsFileName);
    public string ServicesFile => Path.Combine(Root, Strings.ServicesFileName);
}
