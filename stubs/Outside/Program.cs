// Stand-in for the outside web APIs the core reaches, which the MIDNIGHT_OUTSIDE redirect (Net/Http.cs) sends here as
// /{host}/{path}: Mojang's version manifest, version jsons, assets, Java runtimes, session server and textures; Fabric,
// Quilt, Forge and NeoForge metadata and installers; Modrinth's API and files; Paper, Purpur and Fabric server
// downloads; the server add-on search (ServerAddons) with a plugin; the launcher's player lookup. Every answer comes
// from the small catalogue below: its files are made at start (the game and server jars from stubs/Game and
// stubs/Server with the machine's javac), Modrinth's search, filters and hash look-ups are worked out per request.
// Hidden keys and addresses come from the core's own placeholder tables, so both sides agree without the hidden text.
// Start: dotnet run --project stubs/Outside -- --urls http://127.0.0.1:5079
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;
using Midnight.Launcher.Content;
using Midnight.Launcher.Hosting;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Minecraft;
using L = Midnight.Launcher.Content.ModrinthLexicon;
using S = Resources.StringTable;
using Y = ya.aeh;

OutsideStandIn.Build(args).Run();

public static class OutsideStandIn
{
    /// <summary>The stand-in as a web app on the addresses given with --urls.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        ((IApplicationBuilder)app).Run(new Catalogue(builder.Configuration["Owner"] ?? "Owner").ServeAsync);
        return app;
    }
}

sealed class Catalogue
{
    const string Main = "Game", Component = "java-runtime-delta", AssetId = "17", FabricInstaller = "1.0.1";
    static readonly string[] Neo = ["21.1.77", "21.1.80"];
    /// <summary>The game versions, the client mod's among them; the last is the one the NeoForge builds are for, as the core names it.</summary>
    static readonly string[] Games = ["1.21.1", "1.20.1", Midnight.Launcher.Midnight.ClientMod.GameVersion, ModLoaders.NeoForgeGame(Neo[0])!];
    static readonly string[] Fabric = ["0.17.0-beta.1", "0.16.10"], Quilt = ["0.28.0-beta.2", "0.27.1"];
    static readonly string[] Players = ["Nova", "Quill", "Ember"];
    static readonly string Lexicon = new Uri(L.Api).Host;
    /// <summary>The host of the launcher's player look-up (LauncherApi.SkinServer's placeholder address; the class is internal).</summary>
    const string PlayerLookup = "launcherapi.invalid";
    static readonly JsonSerializerOptions Plain = new();

    readonly Dictionary<string, byte[]> files = [];
    readonly List<Project> projects = [];
    readonly Dictionary<string, JsonObject> profiles = [];
    readonly string owner;

    sealed record Project(ModrinthProject P, string Author, string[] Categories, List<ModrinthVersion> Versions)
    {
        /// <summary>Every facet the project answers to: its type, id, game versions, loaders and categories; for the
        /// server add-on search also ya's words for a plugin (a paper loader) and for a mod a server may run.</summary>
        public HashSet<string> Facets => [L.AdmiForSearch + P.ProjectType, L.Admv + P.Id, P.ProjectType == L.Admh ? Y.Vu() : "",
            Versions.Any(v => v.Loaders.Contains("paper")) ? Y.VT() : "",
            .. Versions.SelectMany(v => v.GameVersions).Select(g => L.Admn + g),
            .. Versions.SelectMany(v => v.Loaders).Concat(Categories).Select(l => L.Admo + l), .. P.ProjectType == L.Admi ? new[] { L.Admp } : []];
    }

    IEnumerable<ModrinthVersion> Versions => projects.SelectMany(p => p.Versions);

    public Catalogue(string owner)
    {
        this.owner = owner;
        var classes = BuildJava();
        var server = Jar("Server", classes.Where(c => c.Key.StartsWith("Server")));
        // The game's pictures the launcher reads from the client jar, at the app's table's paths: each armor's layer and
        // trim, the gear overlays, the elytra and the shield.
        string Lower(string armor) => armor == S.Gt() ? S.GU() : armor.ToLowerInvariant();
        var pictures = new[] { S.GW(), S.Gy(), S.GZ(), S.Gz(), S.Gt(), S.gA(), S.ga() }.SelectMany(a => new[] { S.Gu() + Lower(a) + S.GV(), S.Gv() + Lower(a) + S.GV() }).Distinct()
            .Concat([S.Gw(), S.GX(), S.Gx(), S.GY(), "assets/minecraft/textures/entity/elytra.png", "assets/minecraft/textures/entity/shield_base_nopattern.png"]);
        var game = Jar(Main, classes.Where(c => c.Key.StartsWith(Main)).Concat(pictures.Select(p => new KeyValuePair<string, byte[]>(p, Png(64, p)))));

        // The Java runtime: one script that runs this machine's java.
        var script = Encoding.UTF8.GetBytes($"#!/bin/sh\nexec {Which("java")} \"$@\"\n");
        var runtime = Json(new JsonObject { [Y.Sw()] = new JsonObject
        {
            [Y.Fy()] = new JsonObject { [Y.bq()] = Y.tn() },
            [Y.Fy() + "/" + Y.fA()] = new JsonObject { [Y.bq()] = Y.Fp(), [Y.tP()] = true,
                [Y.FG()] = new JsonObject { [Y.to()] = Blob(Data(script, "java"), script, Y.ab(), Y.Fh(), Y.FI()) } },
        } });
        Put(Y.tL(), Json(new JsonObject { [Platform.JavaRuntimeKey] = new JsonObject
            { [Component] = new JsonArray(new JsonObject { [Y.tM()] = Blob(Meta(runtime, "manifest.json"), runtime, Y.ab(), Y.Fh(), Y.FI()) }) } }));

        var objects = new JsonObject();
        foreach (var name in new[] { "minecraft/sounds.json", "minecraft/lang/en_us.json", "icons/icon_16x16.png" })
        {
            var data = name.EndsWith(".png") ? Png(16, name) : Json(new JsonObject { ["asset"] = name });
            var hash = Sha1(data);
            Put(GameInstaller.ResourcesUrl + hash[..2] + "/" + hash, data);
            objects[name] = new JsonObject { [AssetIndexEntry.Hash] = hash, ["size"] = data.Length };
        }
        var index = Json(new JsonObject { ["objects"] = objects });
        var assetIndex = Blob(Meta(index, AssetId + ".json"), index);
        assetIndex["id"] = AssetId;

        var manifest = new JsonArray();
        JsonObject forgeIndex = [], promos = [];
        for (var i = 0; i < Games.Length; i++)
        {
            var g = Games[i];
            var time = new DateTime(2024, 8, 8, 0, 0, 0, DateTimeKind.Utc).AddDays(-60 * i).ToString("O");
            var json = Json(new JsonObject
            {
                ["id"] = g, ["type"] = "release", ["mainClass"] = Main, ["releaseTime"] = time, ["assets"] = AssetId,
                ["assetIndex"] = assetIndex.DeepClone(),
                ["downloads"] = new JsonObject { ["client"] = Blob(Data(game, "client.jar"), game), ["server"] = Blob(Data(server, "server.jar"), server) },
                ["javaVersion"] = new JsonObject { ["component"] = Component, ["majorVersion"] = 21 },
                ["libraries"] = new JsonArray(),
                ["arguments"] = new JsonObject { ["game"] = Strings(["--username", "${auth_player_name}", "--version", "${version_name}",
                    "--gameDir", "${game_directory}", "--assetsDir", "${assets_root}", "--assetIndex", "${assets_index_name}",
                    "--uuid", "${auth_uuid}", "--accessToken", "${auth_access_token}", "--crashReport", LO.F(21831) + "/" + LO.F(21852)]) },
            });
            manifest.Add(new JsonObject { [Y.I()] = g, [Y.bq()] = "release", [Y.tQ()] = time, [Y.ab()] = Put(Meta(json, g + ".json"), json), [Y.FI()] = Sha1(json) });

            foreach (var l in Fabric) Put($"{Y.tS()}{Y.ts()}{g}{Y.FS()}{l}{Y.tT()}", Profile(VersionStore.FabricId(g, l), g, "net.fabricmc:fabric-loader:" + l));
            // The plain loader list the crash fixes read (FabricNeeds), newest first.
            Put("https://meta.fabricmc.net/v2/versions/loader/" + g, Json(new JsonArray([.. Fabric.Select(l => new JsonObject
                { ["loader"] = new JsonObject { ["version"] = l, ["stable"] = !l.Contains('-') } })])));
            foreach (var l in Quilt) Put($"{Y.UF()}{Y.ts()}{g}{Y.FS()}{l}{Y.tT()}", Profile(VersionStore.QuiltId(g, l), g));
            Put(Y.tu() + g, Json(new JsonArray([.. Fabric.Select(Loader)])));
            Put(Y.tY() + g, Json(new JsonArray([.. Quilt.Select(Loader)])));
            string[] forge = [g + "-52.0.1", g + "-52.0.2"];
            forgeIndex[g] = Strings(forge);
            promos[g + Y.UB()] = ModLoaders.Short(Y.ez(), g, forge[^1]);
            foreach (var b in forge) Installer(Y.ez(), g, b, classes);

            var paper = $"paper-{g}-1.jar";
            Put($"{ServerSoftware.PaperApi}/versions/{g}/builds/1/downloads/{paper}", server);
            Put($"{ServerSoftware.PaperApi}/versions/{g}/builds", Json(new JsonObject { ["builds"] = new JsonArray(new JsonObject { ["build"] = 1,
                ["downloads"] = new JsonObject { ["application"] = new JsonObject { ["name"] = paper, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(server)) } } }) }));
            Put($"{ServerSoftware.PurpurApi}/{g}/latest/download", server);
            foreach (var l in Fabric) Put($"{ServerSoftware.FabricMeta}/loader/{g}/{l}/{FabricInstaller}/server/jar", server);
        }
        foreach (var l in Fabric) Put("https://maven.fabricmc.net/" + Maven.PathOf("net.fabricmc:fabric-loader:" + l),
            Jar("Loader", [new("fabric.mod.json", Json(new JsonObject { ["schemaVersion"] = 1, ["id"] = "fabricloader", ["version"] = l }))]));
        foreach (var b in Neo) Installer(Y.fd(), ModLoaders.NeoForgeGame(b)!, b, classes);
        Put(Y.UE(), Json(new JsonObject { ["latest"] = new JsonObject { ["release"] = Games[0] }, [Y.BA()] = manifest }));
        Put(Y.tR(), Json(new JsonArray([.. Games.Select(g => new JsonObject { [Y.eV()] = g, [Y.tq()] = true })])));
        Put(Y.tX(), Json(new JsonArray([.. Games.Select(g => new JsonObject { [Y.eV()] = g })])));
        Put(Y.tZ(), Json(forgeIndex));
        Put(Y.UA(), Json(new JsonObject { [Y.Ua()] = promos }));
        Put(Y.UC(), Json(new JsonObject { [Y.BA()] = Strings(Neo) }));
        Put(Y.UD(), Json(new JsonObject { [Y.BA()] = Strings(Neo) }));
        var versionList = Json(new JsonObject { ["versions"] = Strings(Games) });
        Put(ServerSoftware.PaperApi, versionList);
        Put(ServerSoftware.PurpurApi, versionList);
        Put(ServerSoftware.FabricMeta + "/installer", Json(new JsonArray(new JsonObject { ["version"] = FabricInstaller, ["stable"] = true })));

        // Categories are the browser's own (the app's table), so its filters find them.
        var fabricApi = AddProject("fabric-api", "Fabric API", "Core hooks that Fabric mods build on.", "fabric-team", [S.adU()], 9000, L.Admh, []);
        AddProject("quickmap", "Quick Map", "A small map in the corner of the screen.", "nova", [S.adu(), S.adv()], 500, L.Admh, [fabricApi]);
        AddProject("lumen", "Lumen", "Smoother light at no cost.", "quill", [S.rv()], 800, L.Admh, [], listed: false, clashes: ["AANobbMI"]);
        AddProject("soft-light", "Soft Light", "Warm, soft textures.", "ember", [S.aEJ()], 200, L.Admc, []);
        // The mods a shader pack loads with (ContentManager.ShaderModsFor), a shader pack, a mod on the built-in cheat
        // list, a mod that wants a newer loader than the stable one, the boosts (Boost.Parts: three slugs, two ids)
        // and enough resource packs for a second page.
        AddProject("sodium", "Sodium", "A faster renderer.", "quill", [S.rv()], 7000, L.Admh, [], "AANobbMI");
        AddProject("iris", "Iris", "Loads shader packs.", "quill", [S.rv()], 6000, L.Admh, [], ContentManager.IrisId);
        AddProject("dusk", "Dusk", "Long shadows and warm evenings.", "ember", [S.TE()], 2500, L.Admi, []);
        AddProject("freecam", "Freecam", "Flies the camera away from the player.", "nova", [S.adu()], 1200, L.Admh, []);
        AddProject("new-lights", "New Lights", "Light that needs the newest loader.", "quill", [S.rv()], 300, L.Admh, [], loader: ">=" + Fabric[0], games: [Games[0]]);
        AddProject("AmbientSounds", "Ambient Sounds", "Sounds of the world around you.", "ember", [S.adv()], 3000, L.Admh, []);
        AddProject("xaeros-minimap", "Minimap", "A corner map that follows you.", "nova", [S.adv()], 3000, L.Admh, []);
        AddProject("xaeros-world-map", "World Atlas", "The whole world on one page.", "nova", [S.adv()], 3000, L.Admh, []);
        AddProject("waters", "Waters", "Clear, moving water.", "ember", [S.adv()], 3000, L.Admh, [], "P7dR8mSH");
        AddProject("glow", "Glow", "Soft glow around lights.", "ember", [S.adv()], 3000, L.Admh, [], "1bokaNcj");
        AddProject("sleep-vote", "Sleep Vote", "Skips the night once half the players sleep.", "ember", ["utility"], 300, L.Admh, [], plugin: ServerSoftware.ModrinthLoaders(ServerKind.Purpur));
        for (var i = 1; i <= 52; i++) AddProject($"tone-{i}", $"Tone {i}", "One plain colour over every block.", "ember", [S.aEi()], i, L.Admc, []);

        for (var i = 0; i < Players.Length; i++) Player(Players[i], Png(64, Players[i]), i % 2 == 1);
        // Fabric API's build for the client mod's game carries the number the client pins (ClientMod.FabricApiVersion).
        projects.First(p => p.P.Slug == "fabric-api").Versions.First(v => v.GameVersions.Contains(Games[2])).VersionNumber = Midnight.Launcher.Midnight.ClientMod.FabricApiVersion;
        signIn = new SignIn(this);
    }

    readonly SignIn signIn;

    /// <summary>Publishes a player's profile and skin on the session server; returns the profile id and the skin's address.</summary>
    public (string Id, string SkinUrl) Player(string name, byte[] skin, bool slim)
    {
        // The owner the services stand-in names (its --Owner, the same flag here) has the app's first owner uuid.
        var id = name.Equals(owner, StringComparison.OrdinalIgnoreCase) ? S.av() : Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(name.ToLowerInvariant())));
        var url = Put($"http://textures.minecraft.net/texture/{Convert.ToHexStringLower(SHA256.HashData(skin))}", skin);
        var textures = new JsonObject { ["timestamp"] = 0, ["profileId"] = id, ["profileName"] = name, ["textures"] = new JsonObject { ["SKIN"] = new JsonObject
        {
            ["url"] = url,
            ["metadata"] = new JsonObject { ["model"] = slim ? "slim" : "default" },
        } } };
        profiles[id] = new JsonObject { ["id"] = id, ["name"] = name, ["properties"] = new JsonArray(new JsonObject
            { ["name"] = "textures", ["value"] = Convert.ToBase64String(Json(textures)) }) };
        // The cape every signed-in player owns (see SignIn).
        Put($"http://textures.minecraft.net/texture/{id}", Png(64, id));
        return (id, url);
    }

    /// <summary>A default skin for a player who has none yet.</summary>
    public static byte[] SkinFor(string name) => Png(64, name);

    /// <summary>A project with a version for each game version (the newest also with an older release and a beta), each file a
    /// real jar or pack; <paramref name="listed"/> false leaves the icon out of the listing, so it comes from the jar. With
    /// plugin loaders a plugin, its file ending in the core's jar ending (ya.aeh.aa, which ServerAddons lists).</summary>
    string AddProject(string slug, string title, string about, string author, string[] categories, long downloads, string type, string[] requires,
        string? id = null, string loader = "*", string[]? games = null, bool listed = true, string[]? clashes = null, string[]? plugin = null)
    {
        id ??= Sha1(Encoding.UTF8.GetBytes(slug))[..8];
        var icon = Png(64, slug);
        var iconUrl = Put($"https://cdn.modrinth.com/data/{id}/icon.png", icon);
        var mod = type == L.Admh;
        var versions = new List<ModrinthVersion>();
        foreach (var g in games ?? Games)
            foreach (var number in g == Games[0] ? ["1.1.0", "1.1.0-beta.1", "1.0.0"] : new[] { "1.0.0" })
            {
                var vid = Sha1(Encoding.UTF8.GetBytes(slug + number + g))[..8];
                var file = $"{slug}-{number}-{g}{(plugin is not null ? Y.aa() : mod ? ".jar" : ".zip")}";
                var modId = ModId(slug);
                var depends = new JsonObject { ["fabricloader"] = loader };
                foreach (var r in requires) depends[ModId(Find(r)!.P.Slug)] = "*";
                var data = plugin is not null ? Zip([new("plugin.yml", Encoding.UTF8.GetBytes($"name: {title}\nversion: {number}\nauthors: [{author}]\ndescription: {about}\n"))])
                    : mod
                    ? Zip([new("fabric.mod.json", Json(new JsonObject { ["schemaVersion"] = 1, ["id"] = modId, ["name"] = title, ["version"] = number,
                        ["description"] = about, ["authors"] = Strings([author]), ["icon"] = $"assets/{modId}/icon.png", ["depends"] = depends })), new($"assets/{modId}/icon.png", icon)])
                    : type == L.Admi ? Zip([new("shaders/composite.fsh", Encoding.UTF8.GetBytes("// " + about)), new("shaders.properties", [])])
                    : Zip([new("pack.mcmeta", Json(new JsonObject { ["pack"] = new JsonObject { ["pack_format"] = 34, ["description"] = about } })), new("pack.png", icon)]);
                versions.Add(new ModrinthVersion
                {
                    Id = vid, ProjectId = id, Name = $"{title} {number}", VersionNumber = number, VersionType = number.Contains('-') ? "beta" : "release",
                    Loaders = plugin is not null ? [.. plugin] : mod ? [LoaderIds.Fabric, ModLoaders.Fabric] : type == L.Admi ? [L.Admt] : [L.Admd], GameVersions = [g], Downloads = downloads / 4,
                    Published = new DateTime(2024, 9, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(-7 * versions.Count),
                    Files = [new ModrinthFile { Url = Put($"https://cdn.modrinth.com/data/{id}/versions/{vid}/{file}", data), FileName = file, Primary = true,
                        Size = data.Length, Hashes = new() { ["sha1"] = Sha1(data), ["sha512"] = Convert.ToHexStringLower(SHA512.HashData(data)) } }],
                    // A beta may not work with the projects it clashes with.
                    Dependencies = [.. requires.Select(r => new ModrinthDependency { ProjectId = r, Type = "required" }),
                        .. (number.Contains('-') ? clashes ?? [] : []).Select(c => new ModrinthDependency { ProjectId = c, Type = "incompatible" })],
                });
            }
        projects.Add(new(new ModrinthProject { Id = id, Slug = slug, Title = title, Description = about, IconUrl = listed ? iconUrl : null,
            Body = $"## {title}\n\n{about}\n\n- Made by **{author}**\n- For {string.Join(", ", Games)}",
            Gallery = [new() { Url = Put($"https://cdn.modrinth.com/data/{id}/images/{slug}.png", Png(96, title)), Title = title, Featured = true }],
            Downloads = downloads, Followers = downloads / 10, Updated = versions[0].Published, ProjectType = type }, author, categories, versions));
        return id;
    }

    /// <summary>A Forge or NeoForge installer where the core looks for it: the server stand-in (which installs itself
    /// with --installServer) carrying the loader's version json and an install profile with no processors.</summary>
    void Installer(string kind, string game, string build, Dictionary<string, byte[]> classes)
    {
        var (coordinates, repository) = ForgeInstall.InstallerOf(kind, game, build);
        Put(repository + Maven.PathOf(coordinates), Jar("Server", [.. classes.Where(c => c.Key.StartsWith("Server")),
            new("version.json", Json(new JsonObject { ["id"] = VersionStore.LoaderId(kind, game, build), ["inheritsFrom"] = game, ["mainClass"] = Main, ["libraries"] = new JsonArray() })),
            new("install_profile.json", Json(new JsonObject { ["data"] = new JsonObject(), ["processors"] = new JsonArray(), ["libraries"] = new JsonArray() }))]));
    }

    /// <summary>A mod's id in its fabric.mod.json.</summary>
    static string ModId(string slug) => slug.Replace('-', '_');

    /// <summary>A loader's profile; a Fabric one names the loader library (which the game stand-in finds on its class path).</summary>
    static byte[] Profile(string id, string game, string? library = null) => Json(new JsonObject
        { [Y.I()] = id, ["id"] = id, [Y.jm()] = game, ["inheritsFrom"] = game, ["mainClass"] = Main, ["type"] = "release",
          ["libraries"] = library is null ? new JsonArray() : new JsonArray(new JsonObject { ["name"] = library, ["url"] = "https://maven.fabricmc.net/" }) });

    static JsonObject Loader(string version) => new() { [Y.Gs()] = new JsonObject { [Y.eV()] = version, [Y.tq()] = !version.Contains('-') } };

    public async Task ServeAsync(HttpContext c)
    {
        var path = c.Request.Path.Value ?? "/";
        var cut = path.IndexOf('/', 1) is >= 0 and var i ? i : path.Length;
        var host = path[1..cut].ToLowerInvariant();
        path = cut < path.Length ? path[cut..] : "/";
        if (await signIn.ServeAsync(c, host, path)) return;
        IResult answer;
        if (c.Request.Method == "GET" && files.TryGetValue(host + path, out var data))
            answer = Results.File(data, "application/octet-stream", enableRangeProcessing: true);
        // MCPEDL's file host: a Bedrock pack or world built from its address, /files/{module type}/{name}.mcpack or /files/world/{name}.mcworld.
        else if (("." + host).EndsWith(".mcpedl.com") && path.Split('/') is ["", "files", var module, var file] && Path.GetExtension(file) is ".mcpack" or ".mcworld")
            answer = Results.File(Pack(module, Path.GetFileNameWithoutExtension(file)), "application/octet-stream");
        else
        {
            var body = c.Request.Method == "POST" ? Post(host, path, (await JsonNode.ParseAsync(c.Request.Body))!) : Get(host, path, c.Request.QueryString.Value ?? "");
            answer = body is null ? Results.NotFound() : Results.Json(body, Plain);
        }
        await answer.ExecuteAsync(c);
    }

    object? Get(string host, string path, string query)
    {
        var q = QueryHelpers.ParseQuery(query);
        string[]? List(string key) => q.TryGetValue(key, out var v) ? JsonSerializer.Deserialize<string[]>(v.ToString()) : null;
        if (host == "api.modrinth.com" && path.StartsWith("/v2/"))
            return path[4..].Split('/') switch
            {
                ["search"] => SearchFrom(query),
                ["project", var id] => Find(id)?.P,
                ["project", var id, "version"] => Find(id) is { } p ? Fit(p, List("loaders"), List("game_versions")).ToList() : null,
                ["projects"] => List("ids")?.Select(Find).OfType<Project>().Select(p => p.P).ToList(),
                ["version", var id] => Versions.FirstOrDefault(v => v.Id == id),
                ["versions"] => List("ids") is { } ids ? Versions.Where(v => ids.Contains(v.Id)).ToList() : null,
                _ => null,
            };
        if (host == Lexicon && path.StartsWith(Prefix(L.Admu)))
            return Search("", "", 0, 100, path[Prefix(L.Admu).Length..]);
        if (host == Lexicon && path.StartsWith(Prefix(L.Api)))
        {
            // The project, then the loaders after the table's loaders word and the game versions after its versions word.
            var s = path + Uri.UnescapeDataString(query);
            int a = s.IndexOf(L.Add + "["), y = s.LastIndexOf(L.Ady + "[");
            return a < 0 || y < a || Find(s[Prefix(L.Api).Length..a]) is not { } p ? null
                : Fit(p, JsonSerializer.Deserialize<string[]>(s[(a + L.Add.Length)..y]), JsonSerializer.Deserialize<string[]>(s[(y + L.Ady.Length)..])).ToList();
        }
        if (host == new Uri(Y.qw()).Host && path.StartsWith(Prefix(Y.qw()) + Y.VW()))
        {
            // The server add-on search: query, sort word, offset and facets follow ya's words in the path.
            var s = path[(Prefix(Y.qw()) + Y.VW()).Length..];
            int f = s.LastIndexOf(Y.VY()), o = s.LastIndexOf(Y.VX(), f), w = s.LastIndexOf(Y.Vw(), o);
            static string Facet(string x) => x == Y.Vt() ? L.AdmiForSearch + L.Admh : x.StartsWith(Y.Vs()) ? L.Admo + x[Y.Vs().Length..]
                : x.StartsWith(Y.VV()) ? L.Admn + x[Y.VV().Length..] : x;
            return Search(s[..w], s[(w + Y.Vw().Length)..o] == Y.FG() ? "downloads" : "", int.Parse(s[(o + Y.VX().Length)..s.LastIndexOf(Y.Vx(), f)]), 10,
                JsonSerializer.Serialize(JsonSerializer.Deserialize<string[][]>(s[(f + Y.VY().Length)..])!.Select(g => g.Select(Facet))));
        }
        if (host == "sessionserver.mojang.com" && path.StartsWith("/session/minecraft/profile/"))
            return profiles.GetValueOrDefault(path.Split('/')[^1].Replace("-", "").ToLowerInvariant());
        if (host == PlayerLookup)
            return profiles.Values.FirstOrDefault(p => p["name"]!.GetValue<string>().Equals(path.Split('/')[^1], StringComparison.OrdinalIgnoreCase)) is { } profile
                ? new JsonObject { ["id"] = profile["id"]!.GetValue<string>(), ["name"] = profile["name"]!.GetValue<string>() } : null;
        return null;
    }

    /// <summary>Modrinth's hash look-ups: the version each file belongs to, or (latest) the newest version of its project that fits.</summary>
    object? Post(string host, string path, JsonNode body)
    {
        var latest = path == Prefix(L.Adr);
        if (host != Lexicon || !latest && path != Prefix(L.Adp)) return null;
        var algorithm = body["algorithm"]?.GetValue<string>() is { } named && named != L.Adq ? named : "sha1";
        var (loaders, games) = (body["loaders"]?.Deserialize<string[]>(), body["game_versions"]?.Deserialize<string[]>());
        var answer = new Dictionary<string, ModrinthVersion>();
        foreach (var hash in body["hashes"]?.Deserialize<string[]>() ?? [])
            if (Versions.FirstOrDefault(v => v.Files.Any(f => f.Hashes.GetValueOrDefault(algorithm) == hash)) is { } found
                && (latest ? Fit(projects.First(p => p.P.Id == found.ProjectId), loaders, games).FirstOrDefault() : found) is { } version)
                answer[hash] = version;
        return answer;
    }

    Project? Find(string idOrSlug) => projects.FirstOrDefault(p => p.P.Id == idOrSlug || p.P.Slug == idOrSlug);

    /// <summary>A project's versions, newest first, that run on one of the loaders and one of the game versions (either filter may be absent).</summary>
    static IEnumerable<ModrinthVersion> Fit(Project p, string[]? loaders, string[]? games) =>
        p.Versions.Where(v => (loaders is null || v.Loaders.Intersect(loaders).Any()) && (games is null || v.GameVersions.Intersect(games).Any()))
            .OrderByDescending(v => v.Published);

    SearchResult SearchFrom(string query)
    {
        // The facets follow the table's facets word, which ends the limit's value.
        var at = query.LastIndexOf(L.Admq);
        var q = QueryHelpers.ParseQuery(at < 0 ? query : query[..at]);
        string Value(string key) => q.TryGetValue(key, out var v) ? v.ToString() : "";
        return Search(Value("query"), Value("index"), int.TryParse(Value("offset"), out var o) ? o : 0, int.TryParse(Value("limit"), out var l) ? l : 10,
            at < 0 ? "[]" : Uri.UnescapeDataString(query[(at + L.Admq.Length)..]));
    }

    /// <summary>Every group of facets must have one the project answers to; the query must be in its words; then sorted and paged.</summary>
    SearchResult Search(string query, string sort, int offset, int limit, string facets)
    {
        var groups = JsonSerializer.Deserialize<string[][]>(facets) ?? [];
        var hits = projects.Where(p => groups.All(g => g.Any(p.Facets.Contains))
                && Bare($"{p.P.Title} {p.P.Slug} {p.P.Description} {p.Author}").Contains(Bare(query), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(p => sort switch
            {
                "downloads" => p.P.Downloads, "follows" => p.P.Followers, "newest" or "updated" => p.P.Updated.Ticks,
                _ => (p.P.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ? 1L << 40 : 0) + p.P.Downloads,
            }).ToList();
        return new SearchResult { Total = hits.Count, Offset = offset, Hits = [.. hits.Skip(offset).Take(limit).Select(p => new SearchHit
        {
            ProjectId = p.P.Id, Slug = p.P.Slug, Title = p.P.Title, Description = p.P.Description, Author = p.Author, Downloads = p.P.Downloads,
            Follows = p.P.Followers, IconUrl = p.P.IconUrl, Categories = [.. p.Categories], Modified = p.P.Updated, ProjectType = p.P.ProjectType,
            Versions = [.. p.Versions.SelectMany(v => v.GameVersions).Distinct()],
        })] };
    }

    /// <summary>Text without its spaces and separators, so "fabric_api" finds "Fabric API".</summary>
    static string Bare(string text) => new([.. text.Where(char.IsLetterOrDigit)]);

    string Put(string url, byte[] data)
    {
        var uri = new Uri(url);
        files[uri.Host.ToLowerInvariant() + Uri.UnescapeDataString(uri.AbsolutePath)] = data;
        return url;
    }

    JsonObject Blob(string url, byte[] data, string urlKey = "url", string sizeKey = "size", string sha1Key = "sha1") =>
        new() { [urlKey] = Put(url, data), [sizeKey] = data.Length, [sha1Key] = Sha1(data) };

    static string Data(byte[] data, string name) => $"https://piston-data.mojang.com/v1/objects/{Sha1(data)}/{name}";
    static string Meta(byte[] data, string name) => $"https://piston-meta.mojang.com/v1/packages/{Sha1(data)}/{name}";
    static string Prefix(string url) => new Uri(url).AbsolutePath;
    static string Sha1(byte[] data) => Convert.ToHexStringLower(SHA1.HashData(data));
    /// <summary>JSON as a file holds it: "&gt;=" stays as written, as in a mod's fabric.mod.json.</summary>
    static byte[] Json(JsonNode node) => Encoding.UTF8.GetBytes(node.ToJsonString(new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    static JsonArray Strings(IEnumerable<string> items) => new([.. items.Select(s => (JsonNode?)s)]);

    static string Which(string tool) => Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator)
        .Select(d => Path.Combine(d, tool)).FirstOrDefault(File.Exists) ?? throw new InvalidOperationException(tool + " is not on PATH");

    /// <summary>The game and server stand-ins' classes, compiled from their sources with the machine's javac.</summary>
    static Dictionary<string, byte[]> BuildJava()
    {
        var work = Directory.CreateTempSubdirectory("outside-java-");
        try
        {
            var sources = new[] { "Game.java", "Server.java" }.Select(name =>
            {
                var path = Path.Combine(work.FullName, name);
                using (var source = typeof(Catalogue).Assembly.GetManifestResourceStream(name)!)
                using (var file = File.Create(path)) source.CopyTo(file);
                return path;
            }).ToList();
            using var javac = Process.Start(new ProcessStartInfo(Which("javac"), ["-d", work.FullName, .. sources]) { RedirectStandardError = true })!;
            var errors = javac.StandardError.ReadToEnd();
            javac.WaitForExit();
            if (javac.ExitCode != 0) throw new InvalidOperationException("javac failed: " + errors);
            return Directory.GetFiles(work.FullName, "*.class").ToDictionary(f => Path.GetFileName(f), File.ReadAllBytes);
        }
        finally { work.Delete(true); }
    }

    /// <summary>A pack: a manifest naming it (its uuids made from the name) and an icon; or a world: its level.dat and name.</summary>
    static byte[] Pack(string module, string name)
    {
        if (module == "world") return Zip([new("level.dat", Encoding.UTF8.GetBytes(name)), new("levelname.txt", Encoding.UTF8.GetBytes(name))]);
        JsonArray version = [1, 0, 0];
        string Uuid(string seed) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(seed))).ToString();
        return Zip([new("manifest.json", Json(new JsonObject { ["format_version"] = 2,
            ["header"] = new JsonObject { ["name"] = name, ["uuid"] = Uuid(name), ["version"] = version.DeepClone() },
            ["modules"] = new JsonArray(new JsonObject { ["type"] = module, ["uuid"] = Uuid(module + name), ["version"] = version }) })), new("pack_icon.png", Png(64, name))]);
    }

    static byte[] Zip(IEnumerable<KeyValuePair<string, byte[]>> entries)
    {
        var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var (name, data) in entries)
                using (var entry = zip.CreateEntry(name).Open()) entry.Write(data);
        return memory.ToArray();
    }

    static byte[] Jar(string main, IEnumerable<KeyValuePair<string, byte[]>> entries) =>
        Zip([new("META-INF/MANIFEST.MF", Encoding.UTF8.GetBytes($"Manifest-Version: 1.0\r\nMain-Class: {main}\r\n\r\n")), .. entries]);

    /// <summary>A square checkered PNG in two colours taken from the seed's hash.</summary>
    static byte[] Png(int size, string seed)
    {
        var colours = SHA1.HashData(Encoding.UTF8.GetBytes(seed));
        var raw = new MemoryStream();
        for (var y = 0; y < size; y++)
        {
            raw.WriteByte(0);
            for (var x = 0; x < size; x++) raw.Write(colours, (x / 8 + y / 8) % 2 * 3, 3);
        }
        var packed = new MemoryStream();
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) raw.WriteTo(z);
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        void Chunk(string type, byte[] data)
        {
            byte[] typed = [.. Encoding.ASCII.GetBytes(type), .. data];
            png.Write(BigEndian((uint)data.Length));
            png.Write(typed);
            png.Write(BigEndian(Crc(typed)));
        }
        Chunk("IHDR", [.. BigEndian((uint)size), .. BigEndian((uint)size), 8, 2, 0, 0, 0]);
        Chunk("IDAT", packed.ToArray());
        Chunk("IEND", []);
        return png.ToArray();
    }

    static byte[] BigEndian(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    static uint Crc(byte[] data)
    {
        var c = ~0u;
        foreach (var b in data)
        {
            c ^= b;
            for (var k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (uint)-(int)(c & 1));
        }
        return ~c;
    }
}
