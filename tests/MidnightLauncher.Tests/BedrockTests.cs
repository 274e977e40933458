/*
 * Tests the Bedrock core without the UI: the setups store saving to a folder, importing pack and
 * world archives into a data folder, applying a setup to a profile, and matching a setup's wanted
 * Xbox account against the account file. The Bedrock settings are process-wide, so the shared
 * collection keeps these tests from running alongside BedrockConsoleJobsTests. Dispose clears both
 * environment variables and deletes the temp root.
 */
using System.IO.Compression;
using Midnight.Bedrock;

namespace MidnightLauncher.Tests;

/// <summary>The Bedrock jobs the core does alone: the setups store, pack import, the account-switch rule.</summary>
[Collection(nameof(BedrockTests))]   // the Bedrock settings are process-wide
public sealed class BedrockTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("midnight-bedrock-").FullName;

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("MIDNIGHT_BEDROCK_DATA", null);
        Environment.SetEnvironmentVariable("MIDNIGHT_XBOX_ACCOUNT", null);
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Writes a zip whose entries hold the given text. Each entry's writer is disposed before the
    /// next entry is made, because an archive in create mode allows only one open entry at a time.
    /// </summary>
    private static void Zip(string path, params (string Name, string Text)[] entries)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
            using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
    }

    [Fact]
    public void SetupsCreateSaveReloadDelete()
    {
        var store = new BedrockSetups(root);
        // An empty store gets one default setup, with Hud as passed.
        store.EnsureDefault(null, hud: false);
        var first = Assert.Single(store.List());
        Assert.False(first.Hud);

        first.ResourcePacks.Add("p1");
        first.Xuid = "111";
        store.Save(first);
        // Creating from a source copies its packs under a new id, as the reread copy below shows.
        var copy = store.Create("Copy", first);
        copy.Pinned = true;
        store.Save(copy);
        store.EnsureDefault(null, hud: true);   // setups exist: nothing added

        // A new store on the same folder must read back what was saved.
        var again = new BedrockSetups(root);
        Assert.Equal(2, again.List().Count);
        var read = again.Get(copy.Id)!;
        Assert.NotEqual(first.Id, read.Id);
        Assert.Equal(["p1"], read.ResourcePacks);
        Assert.True(read.Pinned);
        // Nothing was played, so LastPlayed stays null until Apply.
        Assert.Null(read.LastPlayed);

        again.Delete(first);
        Assert.Equal(copy.Id, Assert.Single(new BedrockSetups(root).List()).Id);
    }

    [Fact]
    public void ImportPacksThenApplySetup()
    {
        var data = Path.Combine(root, "data");
        var profile = Path.Combine(data, "Users", "2535400000000001", "games", "com.mojang");
        Directory.CreateDirectory(profile);
        Directory.CreateDirectory(Path.Combine(data, "Users", "Shared"));
        Environment.SetEnvironmentVariable("MIDNIGHT_BEDROCK_DATA", data);
        // The pack's uuid, which the import uses as its id and its folder name.
        var id = "0b4a5c2e-7d1f-4e1a-9d3b-1c2d3e4f5a6b";
        var pack = Path.Combine(root, "Glow.mcpack");
        // The manifest has a comment and trailing commas, and the import must accept both.
        Zip(pack, ("Glow/manifest.json", $$"""
            { "header": { "name": "Glow", "uuid": "{{id}}", "version": [1, 2, 0] }, // comments and trailing commas, as packs ship
              "modules": [ { "type": "resources" } ], }
            """), ("Glow/pack_icon.png", "png"));
        var world = Path.Combine(root, "Home.mcworld");
        Zip(world, ("level.dat", "nbt"), ("levelname.txt", "Home"));
        var junk = Path.Combine(root, "junk.mcpack");
        // A file that is not a zip is listed as skipped rather than thrown.
        File.WriteAllText(junk, "not a zip");

        var game = BedrockData.OnThisPc()!;
        // Without a profile only the pack is added.
        var result = game.Import([pack, world, junk], null);
        Assert.Equal(id, Assert.Single(result.Added).Id);
        Assert.Equal(["Home.mcworld", "junk.mcpack"], result.Skipped);   // a world needs a profile
        Assert.True(File.Exists(Path.Combine(game.PackRoot, "resource_packs", id, "pack_icon.png")));
        // Given the profile, the world imports.
        Assert.Equal(PackKind.World, Assert.Single(game.Import([world], profile).Added).Kind);
        Assert.Equal("2535400000000001", XboxAccount.XuidOf(Assert.Single(game.ProfileRoots)));

        var store = new BedrockSetups(root);
        var setup = store.Create("Glow", null);
        // An id with no imported pack is left out of the written list.
        setup.ResourcePacks.AddRange(["missing", id]);
        store.Apply(setup, game);
        var global = File.ReadAllText(Path.Combine(profile, "minecraftpe", "global_resource_packs.json"));
        Assert.Contains(id, global);
        Assert.DoesNotContain("missing", global);
        Assert.Equal(setup.Id, store.Applied);
        // Apply records the applied setup and stamps its LastPlayed.
        Assert.NotNull(store.Get(setup.Id)!.LastPlayed);
    }

    [Fact]
    public async Task AccountSwitchFollowsThePcAccount()
    {
        var account = Path.Combine(root, "xbox.txt");
        Environment.SetEnvironmentVariable("MIDNIGHT_XBOX_ACCOUNT", account);
        var setup = new BedrockSetup { Xuid = "222", Gamertag = "Two" };
        Assert.Equal(XboxMatch.Unknown, BedrockPlay.MatchFor(setup));                        // signed out
        Assert.Equal(XboxMatch.Unknown, BedrockPlay.MatchFor(new BedrockSetup()));           // no account wanted
        // The PC now has One with 111, while the setup wants 222.
        File.WriteAllLines(account, ["One", "111"]);
        Assert.Equal(XboxMatch.ClearlyDifferent, BedrockPlay.MatchFor(setup));

        // A switch waits for the account file to change; CancelSwitch ends it with false and the
        // phase goes back to Idle.
        var cancelled = BedrockPlay.SwitchAsync("222", "Two");
        Assert.Equal(BedrockPlay.Phase.Switching, BedrockPlay.Now);
        BedrockPlay.CancelSwitch();
        Assert.False(await cancelled);
        Assert.Equal(BedrockPlay.Phase.Idle, BedrockPlay.Now);

        var switching = BedrockPlay.SwitchAsync("222", "Two");
        // Writing the wanted account completes the switch; WaitAsync bounds the wait to ten
        // seconds.
        File.WriteAllLines(account, ["Two", "222"]);
        Assert.True(await switching.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(XboxMatch.Same, BedrockPlay.MatchFor(setup));
    }
}
