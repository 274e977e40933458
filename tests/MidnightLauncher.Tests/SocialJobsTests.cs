using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Midnight.Launcher;
using Midnight.Launcher.Net;
using Midnight.Launcher.Services;
using MidnightLauncher.Pages;
using static MidnightLauncher.Tests.AccountsJobsTests;

namespace MidnightLauncher.Tests;

/// <summary>The social jobs through the app's pages, signed in to the services stand-in.</summary>
[Collection("App")]
public sealed class SocialJobsTests
{
    private static string Name(string stem) => stem + Guid.NewGuid().ToString("N")[..6];

    private static async Task<ServicesClient> Friend(AppState state, string stem)
    {
        var other = await Player(Name(stem));
        await other.SendFriendRequestAsync(state.ServicesUser!.Uuid);
        await state.Services!.AcceptAsync((await other.MeAsync()).Uuid);
        return other;
    }

    private static T Field<T>(object of, string name) =>
        (T)of.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(of)!;

    private static async Task<Page> Open(AppState state, string page, object? argument = null)
    {
        var (window, before) = (new MainWindow(), state.Services);
        window.Show();
        // Opening the window connects again; the page opens once the new session's social lists are in.
        await Until(() => state.Services != before && state.Status == ServicesStatus.Online && state.SocialLoaded);
        window.Navigate(page, argument);
        Dispatcher.UIThread.RunJobs();
        return window.PageOf(page)!;
    }

    private static IEnumerable<string?> Texts(Visual root) => root.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text);

    [AvaloniaFact]
    public async Task GroupChatLoadsOlderMessagesWhenScrolledToTheTop()
    {
        var state = await SignedIn(Name("Gia"));
        var pals = new List<ServicesClient>();
        for (var i = 0; i < 6; i++) pals.Add(await Friend(state, "Pal"));
        var group = await state.Services!.CreateGroupAsync("Crew", [.. await Task.WhenAll(pals.Select(async p => (await p.MeAsync()).Uuid))]);
        // Nine each keeps every sender under the services' ten messages in ten seconds.
        for (var i = 0; i < 54; i++) await pals[i / 9].SendMessageAsync(group.Id, "c" + i, "m" + i, null);
        await state.RefreshSocialAsync();

        var page = (FriendsPage)await Open(state, Nav.Friends, group.Id);
        var messages = Field<List<Message>>(page, "messages");
        // The first page holds the newest fifty; being near the top asks for the ones before.
        await Until(() => messages.Count >= 50);
        var scroll = Field<ScrollViewer>(page, "chatScroll");
        scroll.Offset = default;
        scroll.RaiseEvent(new ScrollChangedEventArgs(default, new Vector(0, -1), default) { RoutedEvent = ScrollViewer.ScrollChangedEvent });
        await Until(() => messages.Count == 54);
        Assert.Equal(["m0", "m53"], [messages[0].Body, messages[^1].Body]);
    }

    [AvaloniaFact]
    public async Task PartyCardListsTheMembersWithControlsForTheLeader()
    {
        var state = await SignedIn(Name("Lia"));
        var pal = await Friend(state, "Tod");
        var palName = (await pal.MeAsync()).Name;
        await state.Services!.PartyInviteAsync((await pal.MeAsync()).Uuid, true);
        await pal.PartyInviteAsync(state.ServicesUser!.Uuid, true);
        await state.LoadPartyAsync();

        var page = await Open(state, Nav.Friends);
        await Until(() => Texts(page).Contains(palName));
        // The leader sees promote and kick on the other member's row, and the row holds that member's name.
        var row = page.GetVisualDescendants().OfType<Grid>().First(g => g.Children.OfType<TextBlock>().Any(t => t.Text == palName));
        Assert.Equal(2, row.GetVisualDescendants().OfType<Button>().Count());
    }

    [AvaloniaFact]
    public async Task HomeOffersToJoinTheServerAnOnlineFriendIsOn()
    {
        var state = await SignedIn(Name("Hal"));
        var pal = await Friend(state, "Sam");
        // The friend is online as the app itself reports it, and on a server.
        var online = (await pal.FriendsAsync()).Friends.Single().Presence.Status;
        await pal.SetPresenceAsync(online, "127.0.0.1:25565");
        await state.RefreshSocialAsync();

        var home = await Open(state, K.Home);
        // The friends panel names the server of an online friend, who gets a join button.
        await Until(() => home.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Inlines?.Any(r => r is Avalonia.Controls.Documents.Run { Text: "127.0.0.1:25565" }) == true));
    }

    [AvaloniaFact]
    public async Task ProfilesSearchFindsAPlayer()
    {
        await SignedIn(Name("Pia"));
        var wanted = Name("Zed");
        await Player(wanted);
        var host = new ContentControl();
        new Window { Content = host }.Show();
        await MidnightLauncher.Ui.CommunityView.Profiles(host, wanted);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(wanted, Texts(host));
    }


    [AvaloniaFact]
    public async Task GiveawayTurnsAwayAnUnlinkedPlayerAndTakesThemOnceDiscordIsLinked()
    {
        var state = await SignedIn(Name("Gus"));
        // A studio account starts the giveaway through the stand-in's own route.
        var start = new HttpRequestMessage(HttpMethod.Post, await Services.Value + "giveaway/start") { Content = JsonContent.Create(new { title = "Prize", total = 1, period = 600 }) };
        start.Headers.Authorization = new("Bearer", (await Player("Nova")).Token);
        (await Http.Client.SendAsync(start)).EnsureSuccessStatusCode();

        var page = (GiveawayPage)await Open(state, K.Giveaway);
        // Before joining, the home banner shows the running giveaway as upcoming, with the time until claims open.
        await state.LoadGiveawayAsync();
        var banner = new MidnightLauncher.Ui.GiveawayBanner();
        Assert.True(banner.IsVisible);
        Assert.Contains(Texts(banner), t => t?.StartsWith("Claim opens") == true);
        var join = (Func<Task>)Delegate.CreateDelegate(typeof(Func<Task>), page, typeof(GiveawayPage).GetMethod("JoinAsync", BindingFlags.NonPublic | BindingFlags.Instance)!);
        await join();
        // Only linked Discord accounts take part: the refusal shows the page's linking gate.
        Assert.True(Field<bool>(page, "spectacle"));

        var code = (await state.Services!.DiscordLinkCodeAsync())["code"]!.GetValue<string>();
        (await Http.Client.PostAsJsonAsync(await Services.Value + "discord/link/confirm", new { code, name = "gus" })).EnsureSuccessStatusCode();
        await join();
        Assert.True(Field<JsonObject>(page, "data")["Ga"]!["YouJoined"]!.GetValue<bool>());
    }
}
