using Midnight.Launcher;
using Midnight.Launcher.Instances;

namespace Midnight.Bedrock;

/// <summary>
/// One way of playing Bedrock: the resource packs the game applies everywhere, the HUD, and the Xbox account it is
/// played with (<see cref="Xuid"/>, <see cref="Gamertag"/>).
/// </summary>
public sealed record BedrockSetup
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string Name { get; set; } = "";
    public DateTime Created { get; set; } = DateTime.UtcNow;
    public DateTime? LastPlayed { get; set; }
    public bool Pinned { get; set; }
    public bool Hud { get; set; } = true;
    /// <summary>The ids of the setup's resource packs, first on top.</summary>
    public List<string> ResourcePacks { get; set; } = [];
    /// <summary>The Xbox account the setup is played with; null plays with whichever is signed in on the PC.</summary>
    public string? Xuid { get; set; }
    public string? Gamertag { get; set; }
    /// <summary>The account was taken from the launcher's own account, so picking the launcher account that matches the
    /// PC's also settles a mismatch.</summary>
    public bool Follows { get; set; }
}

/// <summary>The Bedrock setups, kept in bedrock.json in the launcher's data folder with the one last applied to the game.</summary>
public sealed class BedrockSetups
{
    private readonly string file;

    public BedrockSetups(string root)
    {
        file = Path.Combine(root, "bedrock.json");
        // The play options (HUD, mods) live beside the setups.
        BedrockPlay.Folder = root;
    }

    private sealed class Stored
    {
        public string? Applied { get; set; }
        public List<BedrockSetup> Setups { get; set; } = [];
    }

    private Stored Read() => Json.Read<Stored>(file) ?? new();

    private void Update(Action<Stored> change)
    {
        var stored = Read();
        change(stored);
        Json.Write(file, stored);
    }

    private static void Put(Stored stored, BedrockSetup setup)
    {
        var at = stored.Setups.FindIndex(s => s.Id == setup.Id);
        if (at < 0) stored.Setups.Add(setup);
        else stored.Setups[at] = setup;
    }

    public List<BedrockSetup> List() => Read().Setups;

    public BedrockSetup? Get(string id) => List().FirstOrDefault(s => s.Id == id);

    /// <summary>The id of the setup last applied to the game.</summary>
    public string? Applied => Read().Applied;

    /// <summary>A new setup, or a copy of one (its packs, HUD and account) that has not been played.</summary>
    public BedrockSetup Create(string name, BedrockSetup? copyOf)
    {
        var made = copyOf is null ? new BedrockSetup { Name = name } : copyOf with
        {
            Id = new BedrockSetup().Id, Name = name, Created = DateTime.UtcNow, LastPlayed = null, Pinned = false,
            ResourcePacks = [.. copyOf.ResourcePacks],
        };
        Update(s => s.Setups.Add(made));
        return made;
    }

    public void Save(BedrockSetup setup) => Update(s => Put(s, setup));

    public void Delete(BedrockSetup setup) => Update(s =>
    {
        s.Setups.RemoveAll(x => x.Id == setup.Id);
        if (s.Applied == setup.Id) s.Applied = null;
    });

    /// <summary>With no setups yet, makes the first one from the game as it is, so applying it changes nothing.</summary>
    public void EnsureDefault(BedrockData? game, bool hud)
    {
        if (Read().Setups.Count > 0) return;
        Update(s => s.Setups.Add(new BedrockSetup { Name = Branding.Current.DefaultInstanceName, Hud = hud, ResourcePacks = game?.GlobalPacks() ?? [] }));
    }

    /// <summary>Puts the setup's resource packs in the game and records it as played and applied.</summary>
    public void Apply(BedrockSetup setup, BedrockData game)
    {
        game.SetGlobalPacks(setup.ResourcePacks);
        setup.LastPlayed = DateTime.UtcNow;
        Update(s =>
        {
            Put(s, setup);
            s.Applied = setup.Id;
        });
    }
}
