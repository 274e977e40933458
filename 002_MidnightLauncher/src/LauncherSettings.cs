/*
 * Holds the launcher's saved options and moves them between disk, older file versions and portable
 * exports. Load reads the settings file, sets a bad file aside, and for older files keeps a
 * per-version backup, runs Migrate, clamps values with Normalize and saves the result. Export and
 * Import share settings between machines: Export blanks the machine-specific fields, and Import
 * copies every writable property from the incoming object and then puts the local fields back.
 * Together runs a list of work items with at most four at a time and can interleave several lists
 * into one.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Midnight.Launcher;

public sealed class LauncherSettings
{
    /// <summary>
    /// Any file whose Version is below this goes through Migrate on load, so raising it needs a
    /// matching step in Migrate.
    /// </summary>
    public const int CurrentVersion = 3;
    /// <summary>
    /// Starts at CurrentVersion, so a freshly created object never counts as needing migration.
    /// </summary>
    public int Version { get; set; } = CurrentVersion;
    public int MemoryMb { get; set; } = 4096;
    public int? Width { get; set; }
    public int? Height { get; set; }
    public bool Fullscreen { get; set; }
    public string? JavaPath { get; set; }
    public string? JvmArguments { get; set; }
    public AfterLaunch AfterLaunch { get; set; } = AfterLaunch.Minimize;
    public string? SelectedInstance { get; set; }
    public string? SelectedAccount { get; set; }
    public string Accent { get; set; } = Accents.Default;
    public bool ReduceMotion { get; set; }
    public bool NotifyMessages { get; set; } = true;
    public bool NotifyFriendRequests { get; set; } = true;
    public bool NotifyInvites { get; set; } = true;
    public bool NotificationSounds { get; set; } = true;
    public bool AutoUpdateClient { get; set; } = true;
    public bool CheckLauncherUpdates { get; set; } = true;
    public bool AutoInstallLauncherUpdates { get; set; } = true;
    public string? NotesSeen { get; set; }
    public List<long> WrappedShown { get; set; } = new();
    public List<FavoriteServer> FavoriteServers { get; set; } = new();
    public string ServicesUrl { get; set; } = "";
    public string MicrosoftClientId { get; set; } = "";
    public bool UseOfficialLauncherFallback { get; set; } = true;
    public bool HomeTransparent { get; set; }
    public List<string> FavoriteCosmetics { get; set; } = new();
    public bool HideElytraInPreview { get; set; }
    public bool HideShieldInPreview { get; set; }
    public List<string> InstanceFolders { get; set; } = new();
    public List<string> FoldedInstanceFolders { get; set; } = new();
    public bool ShowInstanceDetails { get; set; }
    public bool Rainbow { get; set; }
    public bool WinterTheme { get; set; }
    public bool PixelGlass { get; set; }
    public bool HalloweenButtons { get; set; }
    public bool Rounded { get; set; } = true;
    public double Roundness { get; set; } = 1.0;
    public MenuStyle MenuStyle { get; set; } = MenuStyle.Classic;
    public LookOffer LookOffer { get; set; } = LookOffer.Waiting;
    public OfferAnswer LyricsOffer { get; set; } = OfferAnswer.Waiting;
    public double PanelOpacity { get; set; } = 0.62d;
    public long AppearanceRevision { get; set; }
    public BackgroundMode Background { get; set; } = BackgroundMode.Off;
    public string? BackgroundImage { get; set; }
    public string BackgroundColor { get; set; } = "#07051C";
    public double BackgroundDim { get; set; } = 0.35d;
    public double BackgroundBlur { get; set; } = 0.25d;
    public WindowBounds? Window { get; set; }
    public bool UseMinecraftSettings { get; set; }
    public CloseBehavior CloseBehavior { get; set; } = CloseBehavior.Ask;
    public bool DiscordPresence { get; set; } = true;
    public bool DiscordShowInstance { get; set; } = true;
    public bool ShowGameLog { get; set; } = true;
    public bool BedrockHud { get; set; } = true;
    public int BedrockHudKey { get; set; } = 220;
    public bool BedrockKeepRunning { get; set; } = true;

    /// <summary>
    /// Copies values from a new instance so the property initializers stay the only place defaults
    /// are defined. Favorites, folders, revision and window fields are left alone.
    /// </summary>
    public void ResetAppearance()
    {
        var defaults = new LauncherSettings();
        Accent = defaults.Accent;
        Rainbow = defaults.Rainbow;
        WinterTheme = defaults.WinterTheme;
        PixelGlass = defaults.PixelGlass;
        HalloweenButtons = defaults.HalloweenButtons;
        Rounded = defaults.Rounded;
        Roundness = defaults.Roundness;
        MenuStyle = defaults.MenuStyle;
        PanelOpacity = defaults.PanelOpacity;
        ReduceMotion = defaults.ReduceMotion;
        Background = defaults.Background;
        BackgroundImage = null;
        BackgroundColor = defaults.BackgroundColor;
        BackgroundDim = defaults.BackgroundDim;
        BackgroundBlur = defaults.BackgroundBlur;
    }

    /// <summary>
    /// Resets only the launch options, using the same fresh-instance defaults as ResetAppearance.
    /// </summary>
    public void ResetGame()
    {
        var defaults = new LauncherSettings();
        MemoryMb = defaults.MemoryMb;
        Width = defaults.Width;
        Height = defaults.Height;
        Fullscreen = defaults.Fullscreen;
        JavaPath = defaults.JavaPath;
        JvmArguments = defaults.JvmArguments;
        AfterLaunch = defaults.AfterLaunch;
    }

    /// <summary>
    /// When Json.Read gives null, any existing file is copied to a ".broken" sibling, copy errors
    /// are ignored, and defaults are returned unsaved. Files with a newer Version than this build
    /// knows are kept as they are.
    /// </summary>
    public static LauncherSettings Load(MidnightPaths paths)
    {
        var settings = Json.Read<LauncherSettings>(paths.SettingsFile);
        if (settings is null)
        {
            if (File.Exists(paths.SettingsFile))
                try { File.Copy(paths.SettingsFile, paths.SettingsFile + ".broken", overwrite: true); }
                catch (IOException) { }
            return new LauncherSettings { Version = CurrentVersion };
        }

        // Current files are clamped here; older files are clamped after migration.
       if (settings.Version >= CurrentVersion)
        {
            settings.Normalize();
            return settings;
        }

        try
        {
            // Math.Max keeps version 0 or below from producing a "v0" or negative name, so Version
            // 0 and Version 1 both back up to settings.v1.json. Overwrite leaves only the latest
            // backup per version.
            File.Copy(paths.SettingsFile,
                Path.Combine(paths.Root, $"settings.v{Math.Max(1, settings.Version)}.json"), overwrite: true);
        }
        catch (IOException) { }

        // The raw text is checked for a MenuStyle key because the deserialized object cannot show
        // whether the value came from the file or from the initializer. Saving afterwards stores
        // the new Version, so the next load takes the early return.
        settings.Migrate(
            NamesMenuStyle(ReadNonBlank(paths.SettingsFile), "MenuStyle"));
        settings.Normalize();
        settings.Save(paths);
        return settings;
    }

    /// <summary>
    /// Steps run in order and build on each other: a Version 1 file passes through both blocks and
    /// ends at 3.
    /// </summary>
    public void Migrate(bool namedMenuStyle = false)
    {
        if (Version < 2)
        {
            // A Roundness of zero or less becomes 1; any other value is clamped, so 3.5 becomes
            // 2.0 and 0.1 becomes 0.4.
            Roundness = Math.Clamp(Roundness <= 0 ? 1 : Roundness, 0.4, 2.0);
            Version = 2;
        }
        if (Version < 3)
        {
            // An older file keeps its MenuStyle only if it named one. LookOffer is always reset.
            if (!namedMenuStyle) MenuStyle = MenuStyle.Classic;
            LookOffer = LookOffer.Waiting;
            Version = 3;
        }
    }

    private static string? ReadNonBlank(string path)
    {
        try
        {
            // The share flags let the read succeed while another handle has the file open for
            // writing or deleting.
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var r = new StreamReader(s);
            return r.ReadToEnd();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Gives false for null text, malformed JSON or a top-level value that is not an object.
    /// JsonObject's default lookup is case-sensitive.
    /// </summary>
    private static bool NamesMenuStyle(string? json, string name)
    {
        if (json is null) return false;
        try { return JsonNode.Parse(json) is JsonObject o && o.ContainsKey(name); }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Clamps values into the ranges the launcher accepts. For example, MemoryMb 512 becomes 1024
    /// and BackgroundDim 0.9 becomes 0.85.
    /// </summary>
    public void Normalize()
    {
        Roundness = Math.Clamp(Roundness, 0.4, 2.0);
        PanelOpacity = Math.Clamp(PanelOpacity, 0, 1);
        BackgroundDim = Math.Clamp(BackgroundDim, 0, 0.85);
        BackgroundBlur = Math.Clamp(BackgroundBlur, 0, 1);
        MemoryMb = Math.Clamp(MemoryMb, 1024, 65536);
    }

    public void Save(MidnightPaths paths) => Json.Write(paths.SettingsFile, this);

    /// <summary>
    /// MemberwiseClone is shallow, so the lists are shared with this object. Only scalar and
    /// reference fields on the clone are replaced, so the live settings are not changed.
    /// </summary>
    public string Export()
    {
        var exported = (LauncherSettings)MemberwiseClone();
        exported.SelectedAccount = null;
        exported.SelectedInstance = null;
        exported.ServicesUrl = "";
        exported.MicrosoftClientId = "";
        exported.Window = null;
        exported.BackgroundImage = null;
        return JsonSerializer.Serialize(exported, Json.Options);
    }

    /// <summary>
    /// A JSON literal null throws LauncherException. Malformed text throws from the deserializer
    /// before any field here is changed.
    /// </summary>
    public void Import(string json)
    {
        var incoming = JsonSerializer.Deserialize<LauncherSettings>(json, Json.Options)
            ?? throw new LauncherException("Not настройки программ.");
        var namedMenuStyle = NamesMenuStyle(json, "MenuStyle");
        incoming.Migrate(namedMenuStyle);
        incoming.Normalize();

        // Local, machine-specific values and the offer answers are captured before the bulk copy
        // overwrites them.
        var instance = SelectedInstance;
        var account = SelectedAccount;
        var services = ServicesUrl;
        var microsoft = MicrosoftClientId;
        var image = BackgroundImage;
        var window = Window;
        var style = MenuStyle;
        var look = LookOffer;
        var lyrics = LyricsOffer;

        // Every public writable property is copied, Version included. The lists end up as the
        // incoming object's instances.
        foreach (var property in typeof(LauncherSettings).GetProperties()
            .Where(static m => m.CanWrite))
            property.SetValue(this, property.GetValue(incoming));

        // MenuStyle comes from the import only when its JSON named it. LookOffer and LyricsOffer
        // always stay local.
        if (!namedMenuStyle) MenuStyle = style;
        LookOffer = look;
        LyricsOffer = lyrics;
        SelectedInstance = instance;
        SelectedAccount = account;
        ServicesUrl = services;

        MicrosoftClientId = microsoft;
        Window = window;
        BackgroundImage = image;

        // Because BackgroundImage is restored from local state, an imported Custom mode may have
        // no image. In that case it falls back to Scene.
        if (Background == BackgroundMode.Custom && BackgroundImage is null)
            Background = BackgroundMode.Scene;
    }
}

public sealed class FavoriteServer
{
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
}

public static class Together
{
    public const int AtOnce = 4;

    /// <summary>
    /// At most AtOnce items run concurrently. Cancelling ct stops new items from starting and
    /// faults the returned task.
    /// </summary>
    public static Task RunAsync<T>(IReadOnlyList<T> items, Func<T, CancellationToken, ValueTask> work,
        CancellationToken ct)
        => Parallel.ForEachAsync(items, new ParallelOptions
        {
            MaxDegreeOfParallelism = AtOnce,
            CancellationToken = ct,
        }, work);

    /// <summary>
    /// Blocks the caller until all items finish. Synchronous work is wrapped in a completed
    /// ValueTask, and GetResult rethrows the first failure.
    /// </summary>
    public static void Run<T>(IReadOnlyList<T> items, Action<T> work, CancellationToken ct)
        => RunAsync(items, (i, _) => { work(i); return ValueTask.CompletedTask; }, ct).GetAwaiter().GetResult();

    /// <summary>Takes one item from each list in turn, so work drawn from the result spreads across all of them.</summary>
    public static List<T> Interleave<T>(params IReadOnlyList<T>[] lists)
    {
        // Rounds continue until every item is taken. For example, lists [a,b,c] and [x] give a, x,
        // b, c. With all lists empty, total is 0 and the loop never runs.
        int total = lists.Sum(static l => l.Count);
        var result = new List<T>(total);
        for (int i = 0; result.Count < total; i++)
            foreach (var list in lists)
                if (i < list.Count) result.Add(list[i]);
        return result;
    }
}
