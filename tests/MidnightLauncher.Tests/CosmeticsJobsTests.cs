/*
 * Runs the cosmetics features end to end against an in-process services app. The app is started
 * once through a lazy task and shared by every test. Players sign in through the link flow: start
 * a link, confirm its code on the app's route, then poll with the poll token to get a bearer token
 * for a new ServicesClient. Tests marked JavaFact that need a Microsoft account first await
 * OutsideJobsTests.StandIn and redeem a sign-in request through LauncherCore. The server-side
 * state is shared across tests, so new players get random names, while each test's local data root
 * is its own and is deleted on Dispose.
 */
using System.Net.Http.Json;
using System.Reflection;
using Midnight.Launcher;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Net;
using Midnight.Launcher.Services;
using MidnightLauncher.Pages;
using MidnightLauncher.Ui;

namespace MidnightLauncher.Tests;

/// <summary>The cosmetics jobs (wardrobe, skins, presets, studio, shop, season), through the core's and the app's classes, against the stand-ins.</summary>
public sealed class CosmeticsJobsTests : IDisposable
{
    /// <summary>
    /// Lazy means every test reuses the one started app. Port 0 lets the OS choose the port, and
    /// Urls reports the bound address. The trailing slash lets route paths be appended directly.
    /// </summary>
    private static readonly Lazy<Task<string>> StandIn = new(async () =>
    {
        var app = ServicesStandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return app.Urls.First() + "/";
    });

    private readonly string root = Directory.CreateTempSubdirectory("midnight-cosmetics-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>A signed-in client through a link code confirmed on the stand-in; "Nova" is a studio account.</summary>
    private static async Task<(ServicesClient Client, string Name)> SignIn(string? name = null)
    {
        var url = await StandIn.Value;
        // A random eight-hex-digit name keeps players from colliding across tests on the shared
        // app.
        name ??= "p" + Guid.NewGuid().ToString("N")[..8];
        var start = await new ServicesClient(url).StartLinkAsync();
        (await Http.Client.PostAsJsonAsync(url + "link/confirm", new { code = start.Code, name })).EnsureSuccessStatusCode();
        // The poll runs on a fresh client with no token. Its token then becomes the bearer of the
        // returned client.
        return (new ServicesClient(url, (await new ServicesClient(url).PollLinkAsync(start.PollToken)).Token), name);
    }

    private async Task<Account> MicrosoftAccount(LauncherCore core, string name)
    {
        // This is awaited only so that app is running before RedeemAsync. Its url is not used
        // here.
        await OutsideJobsTests.StandIn.Value;
        return await core.Microsoft.RedeemAsync(core.Microsoft.CreateRequest(core.Microsoft.EmbeddedRedirect), name, new Progress<string>(), CancellationToken.None);
    }

    [Fact]
    public async Task WornCapeAndWingsComeBackInTheLibrary()
    {
        // The tuple's awaits run left to right, so the studio account signs in before the player
        // does.
        var ((studio, _), (player, me)) = (await SignIn("Nova"), await SignIn());
        var all = await studio.StudioListAsync();
        // PaintKinds.Type gives the type string the list reports, and the first cape and the first
        // elytra found are used.
        var (cape, wings) = (all.First(c => c.Type == PaintKinds.Type(PaintKind.Cape)), all.First(c => c.Type == PaintKinds.Type(PaintKind.Elytra)));
        // Grants are made to the player's name, so the player owns both items before equipping
        // them.
        foreach (var c in new[] { cape, wings }) await studio.StudioGrantAsync(c.Id, me);
        // The cape goes through EquipAsync while the wings go through EquipGearAsync with their
        // type, and both come back in Equipped. Passing null to EquipAsync clears the cape.
        await player.EquipAsync(cape.Id);
        await player.EquipGearAsync(wings.Type, wings.Id);
        var worn = (await player.LibraryAsync()).Equipped;
        Assert.Equal((cape.Id, wings.Id), (worn.Cape, worn.Elytra));
        await player.EquipAsync(null);
        Assert.Null((await player.LibraryAsync()).Equipped.Cape);
    }

    [JavaFact]
    public async Task OfficialCapeIsShownThenCleared()
    {
        var account = await MicrosoftAccount(new LauncherCore(new MidnightPaths(root)), "Cloak");
        // Setting a cape id marks that cape active on the account object itself. Passing null
        // leaves no cape active.
        await MicrosoftAuth.SetOfficialCapeAsync(account, account.Capes[0].Id);
        Assert.True(account.Capes[0].Active);
        await MicrosoftAuth.SetOfficialCapeAsync(account, null);
        Assert.DoesNotContain(account.Capes, c => c.Active);
    }

    [JavaFact]
    public async Task LookedUpSkinIsSavedRenamedWornAndRemoved()
    {
        var core = new LauncherCore(new MidnightPaths(root));
        var account = await MicrosoftAccount(core, "Wearer");
        // FindPlayerAsync gives a texture url, a name and a slim flag, and the png is then fetched
        // from that url.
        var found = (await SkinLibrary.FindPlayerAsync("Nova", CancellationToken.None))!.Value;
        var png = (await core.Skins.GetTextureAsync(found.url, CancellationToken.None))!;
        var saved = core.SkinLibrary.Add(found.name, png, found.slim);
        core.SkinLibrary.Rename(saved.Id, "Nova look");
        await MicrosoftAuth.SetSkinAsync(account, png, false);
        // After the upload, the account's SkinUrl ends with the hash of the same png bytes.
        Assert.EndsWith(SkinLibrary.Hash(png), account.SkinUrl);
        Assert.Equal("Nova look", core.SkinLibrary.List().Single().Name);
        core.SkinLibrary.Remove(saved.Id);
        Assert.Empty(core.SkinLibrary.List());
    }

    [Fact]
    public void PresetStepsCarryTheKindsThePageEquipsInOrder()
    {
        var presets = new PresetLibrary(new MidnightPaths(root));
        // Slots[3] is the one model slot used here, and the model and the lift share that key.
        var want = new Equipped { Cape = "c", Elytra = "e", Shield = "s", Models = { [Wearables.Slots[3]] = "m" }, Lifts = { [Wearables.Slots[3]] = 1 } };
        var preset = presets.Add("Night", PresetLibrary.Colors[1].Hex, PresetLibrary.Icons[1], want, null, null, false);
        presets.Restyle(preset.Id, "Night kit", PresetLibrary.Colors[2].Hex, preset.Icon);
        // The elytra is not owned, so it is skipped and counted; the page applies each kind it names.
        var (steps, missing) = PresetLibrary.Steps(new Equipped { Shield = "old" }, presets.List().Single().Cosmetics, id => id != "e");
        Assert.Equal([PaintKinds.Type(PaintKind.Cape), PaintKinds.Type(PaintKind.Shield), "Model", "Lift"], steps.Select(s => s.Kind));
        Assert.Equal(1, missing);
        presets.Remove(preset.Id);
        Assert.Empty(presets.List());
    }

    [Fact]
    public async Task BlockbenchWearableIsMadeOnAPickedSlotAndWornWithItsLift()
    {
        var (studio, _) = await SignIn("Nova");
        const string png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";
        // The four-dollar raw string keeps the JSON braces literal and inserts the png text with
        // four braces. The model has one element under a named group, and its texture is embedded
        // as a data URI.
        var model = BlockbenchModel.Read($$$$"""{"elements":[{"uuid":"e","from":[-4,27,-5],"to":[4,29,-4],"faces":{"north":{"uv":[0,0,1,1],"texture":0}}}],"outliner":[{"name":"glasses","uuid":"g","children":["e"]}],"textures":[{"source":"data:image/png;base64,{{{{png}}}}"}]}""", "glasses.bbmodel");
        // The guessed slot is no wearable slot until one is picked.
        Assert.Throws<FormatException>(() => model.Build());
        // Once a slot is picked, Build succeeds, and its JSON and the png go to the create call.
        model.Slot = Wearables.Slots[3];
        var made = await studio.StudioCreateModelAsync("Glasses", "x", model.Build().ToJsonString(), model.Png);
        await studio.EquipModelAsync(made.Slot!, made.Id);
        // The lift is stored per slot and read back from Equipped.Lifts under the same key.
        await studio.AdjustWearableAsync(made.Slot!, 1.5);
        var worn = (await studio.LibraryAsync()).Equipped;
        Assert.Equal((made.Id, 1.5), (worn.Models[Wearables.Slots[3]], worn.Lifts[Wearables.Slots[3]]));
    }

    [Fact]
    public async Task ThePriceTheShopShowsIsThePriceCharged()
    {
        var ((studio, _), (buyer, me)) = (await SignIn("Nova"), await SignIn());
        await studio.StudioGiveCrystalsAsync(me, 1000, null);
        var shop = await buyer.ShopAsync();
        // The item is picked from today's featured daily list, and the assertion below expects its
        // cost to fall under the list price.
        var item = shop.Items.First(i => shop.Featured!.Daily.Items.Contains(i.Id));
        // Sale is percent off the list price.
        var cost = (long)typeof(ShopView).GetMethod("Cost", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [item])!;
        Assert.True(cost < item.Price);
        Assert.Equal(1000 - cost, (await buyer.BuyAsync(item.Id)).Balance);
    }

    [Fact]
    public async Task PassIsBoughtWithCrystalsWhileTheCardCheckoutStaysUnpaid()
    {
        var ((studio, _), (player, me)) = (await SignIn("Nova"), await SignIn());
        var season = await player.SeasonAsync();
        // With no crystals, buying the pass gives HTTP 402. Starting a card checkout returns an
        // http url but grants no pass.
        Assert.Equal(402, (await Assert.ThrowsAsync<ServicesException>(() => player.BuyPassAsync())).Status);
        Assert.StartsWith("http", await player.PassCheckoutAsync());
        Assert.Null((await player.SeasonAsync()).Pass);
        // Exactly the season's crystal price is given, and that is enough for the purchase below.
        await studio.StudioGiveCrystalsAsync(me, season.Price.Crystals, null);
        await player.BuyPassAsync();
        Assert.NotNull((await player.SeasonAsync()).Pass);
        // Without play time the recap is empty, but the crystals still make a slide.
        var recap = await player.WrappedAsync();
        Assert.True(Wrapped.Empty(recap));
        Assert.Single(Wrapped.Slides(recap));
    }

    [Fact]
    public async Task StudioBundleGrantAndTakenCrystals()
    {
        var ((studio, _), (buyer, me)) = (await SignIn("Nova"), await SignIn());
        // The first two priced cosmetics make a bundle priced at 100.
        var ids = (await studio.StudioListAsync()).Where(c => c.Price is not null).Take(2).Select(c => c.Id).ToList();
        var bundle = await studio.StudioCreateBundleAsync("Pair", 100, ids);
        var granted = await studio.StudioGrantAsync(ids[0], me);
        await studio.StudioGiveCrystalsAsync(me, 150, null);
        // One piece is owned already; the bundle sells the rest at its price.
        Assert.Equal(50, (await buyer.BuyBundleAsync(bundle.Id)).Balance);
        Assert.Equal(10, (await studio.StudioGiveCrystalsAsync(me, -40, null)).Balance);
        // The revoke uses the grant's Uuid. Afterwards that piece is absent from the buyer's
        // library.
        await studio.StudioRevokeAsync(ids[0], granted.Uuid);
        await studio.StudioDeleteBundleAsync(bundle.Id);
        Assert.DoesNotContain(await studio.StudioBundlesAsync(), b => b.Id == bundle.Id);
        Assert.DoesNotContain((await buyer.LibraryAsync()).Cosmetics, c => c.Id == ids[0]);
    }
}
