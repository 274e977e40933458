/*
 * Tests the launcher core's jobs that need only a data folder: loading, migrating and saving
 * settings; creating, renaming, duplicating and deleting instances; comparing versions; reading
 * and listing mod jars; and exporting and importing an instance zip. xUnit builds a new class
 * instance for each test, so each test gets its own temporary root, and Dispose deletes it. Paths
 * wraps that root in a new MidnightPaths on every read, so the root string is the only state the
 * tests share. MakeModJar writes a small mod archive that the jar and transfer tests then read.
 */
using System.IO.Compression;
using System.Text;
using Midnight.Launcher;
using Midnight.Launcher.Content;
using Midnight.Launcher.Instances;

namespace MidnightLauncher.Tests;

/// <summary>The core's jobs that run on a data folder alone: settings, instances, content, transfer.</summary>
public sealed class CoreJobsTests : IDisposable
{
    /// <summary>
    /// This is created once per test instance, so no two tests ever write to the same folder.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("midnight-test-").FullName;
    private MidnightPaths Paths => new(root);

    /// <summary>
    /// The delete is recursive, so it removes every instance, icon folder and exported zip the test
    /// wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>A jar holding a fabric.mod.json and an icon, the way a mod ships.</summary>
    internal static void MakeModJar(string path, string id, string version)
    {
        // ZipFile.Open in Create mode needs the parent folder to exist. The mods folder of a fresh
        // instance is passed in without being created first.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Disposing the writer closes this entry before the next one is created, because a zip in
        // Create mode can have only one entry open for writing at a time. The $$ raw string keeps
        // single braces as literal JSON. The authors field mixes a plain string with an object
        // holding a name, and the listing test expects both joined with a comma.
        using (var w = new StreamWriter(zip.CreateEntry("fabric.mod.json").Open()))
            w.Write($$"""{"schemaVersion":1,"id":"{{id}}","name":"{{id}} mod","version":"{{version}}","authors":["Ann",{"name":"Bo"}],"icon":"assets/{{id}}/icon.png"}""");
        // The entry path matches the icon field above, which lets JarInfo.Read find the icon and
        // copy it out.
        using (var s = zip.CreateEntry($"assets/{id}/icon.png").Open())
            s.Write([0x89, 0x50, 0x4E, 0x47, 1, 2, 3]);
    }

    [Fact]
    public void SettingsMigrateFromVersionOneAndRoundTrip()
    {
        // This is a version 1 file with out-of-range values. Roundness 3.5 is expected back as 2.0
        // and memory 512 as 1024, so Load migrates the file and then clamps it to those bounds.
        File.WriteAllText(Paths.SettingsFile, """{"Version":1,"Roundness":3.5,"MenuStyle":"NightSky","MemoryMb":512}""");
        var settings = LauncherSettings.Load(Paths);
        Assert.Equal(LauncherSettings.CurrentVersion, settings.Version);
        Assert.Equal(2.0, settings.Roundness);
        Assert.Equal(MenuStyle.NightSky, settings.MenuStyle);   // named in the file, so kept
        Assert.Equal(1024, settings.MemoryMb);                   // clamped
        // Load keeps the pre-migration file beside the others as settings.v1.json.
        Assert.True(File.Exists(Path.Combine(root, "settings.v1.json")));
        // Migration turns a version 1 file's non-positive roundness into 1 before anything is clamped.
        File.WriteAllText(Paths.SettingsFile, """{"Version":1,"Roundness":0}""");
        Assert.Equal(1.0, LauncherSettings.Load(Paths).Roundness);

        // The settings object still holds the migrated values from the first load, so saving it
        // replaces the roundness-0 file written above.
        settings.Accent = "#123456";
        settings.Save(Paths);
        Assert.Equal("#123456", LauncherSettings.Load(Paths).Accent);

        // A broken file is kept aside and defaults take over.
        File.WriteAllText(Paths.SettingsFile, "{ not json");
        Assert.Equal(Accents.Default, LauncherSettings.Load(Paths).Accent);
        Assert.True(File.Exists(Paths.SettingsFile + ".broken"));
    }

    [Fact]
    public async Task InstanceCreateRenameDuplicateDelete()
    {
        var manager = new InstanceManager(Paths);
        var made = manager.Create("My Pack!", "1.21.1", "0.16.0", midnight: false, icon: Instance.DefaultIcon);
        // The id is derived from the display name. "My Pack!" becomes "my-pack": lowercased, the
        // space turned into a hyphen and the punctuation dropped.
        Assert.Equal("my-pack", made.Id);
        Directory.CreateDirectory(made.Mods);
        File.WriteAllText(Path.Combine(made.Mods, "a.jar"), "mod");
        Directory.CreateDirectory(made.Saves);
        File.WriteAllText(Path.Combine(made.Saves, "level.dat"), "world");

        // Rename changes only the display name, which is why Get still finds the instance under
        // its old id.
        manager.Rename(made, "Renamed");
        Assert.Equal("Renamed", manager.Get("my-pack")!.Name);

        // Duplicating under the name "Renamed" gives the id "renamed", which does not clash with
        // "my-pack". Mods are copied and saves are not.
        var copy = await manager.DuplicateAsync(made, "Renamed", null, CancellationToken.None);
        Assert.Equal("renamed", copy.Id);
        Assert.True(File.Exists(Path.Combine(copy.Mods, "a.jar")));
        Assert.False(Directory.Exists(copy.Saves));              // worlds are not copied
        Assert.Equal(2, manager.List().Count);

        // With keepWorlds set, the saves are moved to plan.KeptTo before the delete runs.
        // Screenshots are not kept.
        var plan = manager.PlanDelete(made, keepWorlds: true, keepScreenshots: false);
        await manager.DeleteAsync(plan);
        Assert.Null(manager.Get("my-pack"));
        Assert.True(File.Exists(Path.Combine(plan.KeptTo!, "saves", "level.dat")));
    }

    [Fact]
    public void VersionOrder()
    {
        // Compare works on numeric parts, not text. 1.10 is above 1.9, and a pre-release suffix
        // sorts below the release. A leading v and build metadata are ignored, and a missing
        // trailing part counts as zero, so 1.2 equals 1.2.0.
        Assert.True(Midnight.Launcher.Midnight.Versions.Compare("1.10", "1.9") > 0);
        Assert.True(Midnight.Launcher.Midnight.Versions.Compare("1.0-rc1", "1.0") < 0);
        Assert.Equal(0, Midnight.Launcher.Midnight.Versions.Compare("v1.2", "1.2.0+build"));
        // ModLoaders has its own Compare, and it is checked for the same pre-release rule.
        Assert.True(Midnight.Launcher.Minecraft.ModLoaders.Compare("1.0-beta1", "1.0") < 0);
    }

    [Fact]
    public void LocalJarIsIdentifiedAndListed()
    {
        var instance = new InstanceManager(Paths).Create("Mods", "1.21.1", "0.16.0", midnight: false, icon: Instance.DefaultIcon);
        MakeModJar(Path.Combine(instance.Mods, "sodium.jar"), "sodium", "0.6.0");
        // A file that is not a jar sits in the mods folder, so Assert.Single below checks that the
        // listing filters it out.
        File.WriteAllText(Path.Combine(instance.Mods, "notes.txt"), "not a mod");

        // The second argument is the folder the icon is copied into, and IconFile points at that
        // copy.
        var details = JarInfo.Read(Path.Combine(instance.Mods, "sodium.jar"), Path.Combine(root, "icons"));
        Assert.Equal("sodium mod", details!.Name);
        Assert.Equal("Ann, Bo", details.Authors);
        Assert.True(File.Exists(details.IconFile));

        var listed = new ContentManager(instance).List(ContentType.Mod);
        var mod = Assert.Single(listed);
        Assert.True(mod.Enabled);
        // The listing reports the file name as it is on disk, not the mod id.
        Assert.Equal("sodium.jar", mod.FileName);
    }

    [Fact]
    public async Task ExportThenImportZip()
    {
        var manager = new InstanceManager(Paths);
        var source = manager.Create("Trip", "1.20.1", null, midnight: false, icon: Instance.DefaultIcon);
        source.MemoryMb = 3072;
        // MemoryMb is instance metadata, so it has to be saved before the export for it to reach
        // the archive.
        manager.Save(source);
        Directory.CreateDirectory(source.Mods);
        File.WriteAllText(Path.Combine(source.GameDir, "options.txt"), "fov:90");
        MakeModJar(Path.Combine(source.Mods, "x.jar"), "x", "1");
        // This file is neither options nor mods, so the export is expected to leave it out.
        File.WriteAllText(Path.Combine(source.GameDir, "secret.txt"), "not content");

        var zip = Path.Combine(root, "trip.zip");
        await InstanceTransfer.ExportAsync(source, zip, includeWorlds: false, null!, CancellationToken.None);
        // The import rebuilds the instance through the same manager, taking its name and memory
        // from the archive.
        var imported = await new InstanceTransfer(manager).ImportZipAsync(zip, null!, CancellationToken.None);

        Assert.Equal("Trip", imported.Name);
        Assert.Equal(3072, imported.MemoryMb);
        Assert.Equal("fov:90", File.ReadAllText(Path.Combine(imported.GameDir, "options.txt")));
        Assert.True(File.Exists(Path.Combine(imported.Mods, "x.jar")));
        Assert.False(File.Exists(Path.Combine(imported.GameDir, "secret.txt")));
    }
}
