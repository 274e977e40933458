using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Midnight.Launcher;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Net;
using Midnight.Launcher.Services;

namespace MidnightLauncher.Tests;

/// <summary>App-wide state (App.State, App.Paths, the window): these tests run alone, after the others.</summary>
[CollectionDefinition("App", DisableParallelization = true)]
public sealed class AppCollection;

/// <summary>Accounts, sign-in and the services session, from the app's own classes against the stand-ins.</summary>
[Collection("App")]
public sealed class AccountsJobsTests
{
    /// <summary>One services stand-in for the app's jobs.</summary>
    internal static readonly Lazy<Task<string>> Services = new(async () =>
    {
        // Port 0 lets the OS pick a free port; the real address is read back from app.Urls after
        // start, and the trailing slash lets relative paths such as "link/confirm" be appended
        // directly.
        var app = ServicesStandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return app.Urls.First() + "/";
    });

    /// <summary>A services token for the player of this name, through a link code confirmed on the stand-in.</summary>
    internal static async Task<ServicesClient> Player(string name)
    {
        var url = await Services.Value;
        // The order matters: an anonymous client starts the link to get a code and a poll token,
        // the code is confirmed under the name, and only then does polling hand back the token.
        var start = await new ServicesClient(url).StartLinkAsync();
        (await Http.Client.PostAsJsonAsync(url + "link/confirm", new { code = start.Code, name })).EnsureSuccessStatusCode();
        return new ServicesClient(url, (await new ServicesClient(url).PollLinkAsync(start.PollToken)).Token);
    }

    /// <summary>A fresh data folder, its settings pointing at <paramref name="services"/>, and the app's state over it.</summary>
    internal static AppState NewApp(string? services)
    {
        // Paths are replaced first so that the state created next sits over the new folder.
        App.Paths = new MidnightPaths(Directory.CreateTempSubdirectory("midnight-app-").FullName);
        App.CreateState();
        // A null URL is stored as an empty string.
        App.State!.Core.Settings.ServicesUrl = services ?? "";
        App.State.Core.SaveSettings();
        return App.State;
    }

    /// <summary>The app's state signed in to the services as <paramref name="name"/>, through a linked account.</summary>
    internal static async Task<AppState> SignedIn(string name)
    {
        var state = NewApp(await Services.Value);
        var player = await Player(name);
        var me = await player.MeAsync();
        // The account's uuid is the dashed form of the services user's uuid, so the stored account
        // matches the player, and its token is dated one day ahead.
        state.Core.Accounts.Put(new Account { Uuid = Account.Dashed(me.Uuid), Name = name, Kind = AccountKind.Linked,
            ServicesToken = player.Token, ServicesTokenExpires = DateTime.UtcNow.AddDays(1) });
        state.Core.Settings.SelectedAccount = Account.Dashed(me.Uuid);
        // ConnectAsync can return before the status settles, so the helper waits for Online.
        await state.ConnectAsync();
        await Until(() => state.Status == ServicesStatus.Online);
        return state;
    }

    internal static async Task Until(Func<bool> done)
    {
        for (var i = 0; !done(); i++)
        {
            Assert.True(i < 150, "timed out");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Each call gives a new random uuid; the token is optional and stays null in the menu test.
    /// </summary>
    private static Account Linked(string name, string? token = null) =>
        new() { Uuid = Account.Dashed(Guid.NewGuid().ToString()), Name = name, Kind = AccountKind.Linked, ServicesToken = token, ServicesTokenExpires = DateTime.UtcNow.AddDays(1) };

    [AvaloniaFact]
    public void RemovingAnotherAccountFromTheMenuKeepsTheActiveOne()
    {
        var state = NewApp(null);
        var (ann, ben) = (Linked("Ann"), Linked("Ben"));
        state.Core.Accounts.Put(ann);
        state.Core.Accounts.Put(ben);
        state.SwitchAccount(ann.Uuid);
        var window = new MainWindow();
        window.Show();
        // The menu is shown in its own window, built with an empty action.
        var menu = new Window { Content = AccountMenu.Build(() => { }) };
        menu.Show();
        // Running the queued UI jobs lays out both windows so that their visual trees can be
        // searched.
        Dispatcher.UIThread.RunJobs();

        // The remove button sits inside Ben's row button: its click must not also switch to Ben.
        var row = menu.GetVisualDescendants().OfType<Button>().First(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Ben"));
        // Single asserts that Ben's row holds exactly one nested button, the remove button.
        row.GetVisualDescendants().OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(ann.Uuid, state.Core.Settings.SelectedAccount);

        // The confirmation shows in the main window; the last "Remove" text found is taken and its
        // enclosing button is clicked.
        var confirm = window.GetVisualDescendants().OfType<TextBlock>().Last(t => t.Text == Tr.Remove).FindAncestorOfType<Button>()!;
        confirm.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // A new AccountStore reads from disk, so this checks that the removal was saved and only
        // Ann is left.
        Assert.Equal(ann.Uuid, Assert.Single(new AccountStore(App.Paths).All).Uuid);
        Assert.Equal(ann.Uuid, state.Account!.Uuid);
    }

    [AvaloniaFact]
    public async Task PlayingAClientInstanceUnlinkedLinksThroughTheCodeFile()
    {
        var url = await Services.Value;
        var state = NewApp(url);
        var instance = state.Core.Instances.Create("Client", "1.21.1", LoaderIds.Vanilla, midnight: true, icon: Instance.DefaultIcon);
        // Linking runs in the background, so the test polls for the code file.
        AccountMenu.LinkOnPlay(instance);
        // The game shows the code from this file; the player confirms it on the services' side.
        var file = Path.Combine(instance.MidnightDir, ".link");
        // The file must also be non-empty so that a partly written file is not parsed.
        await Until(() => File.Exists(file) && new FileInfo(file).Length > 0);
        var code = JsonNode.Parse(File.ReadAllText(file))!["code"]!.GetValue<string>();
        (await Http.Client.PostAsJsonAsync(url + "link/confirm", new { code, name = "Lin" })).EnsureSuccessStatusCode();

        // Linking is complete once the account exists and the code file has been deleted.
        await Until(() => state.Core.Accounts.All.Count == 1 && !File.Exists(file));
        var account = Assert.Single(new AccountStore(App.Paths).All);
        Assert.Equal(("Lin", AccountKind.Linked, account.Uuid), (account.Name, account.Kind, state.Core.Settings.SelectedAccount));
        Assert.Equal("Lin", (await new ServicesClient(url, account.ServicesToken).MeAsync()).Name);
    }

    [AvaloniaFact]
    public async Task UnreachableServicesGoOfflineAndARefusedTokenSignsOut()
    {
        // Nothing listens on loopback port 1, so the connection fails and the state goes Offline.
        var state = NewApp("http://127.0.0.1:1/");
        var account = Linked("Ray", "forged");
        state.Core.Accounts.Put(account);
        state.Core.Settings.SelectedAccount = account.Uuid;
        await state.ConnectAsync();
        Assert.Equal(ServicesStatus.Offline, state.Status);

        state.Core.Settings.ServicesUrl = await Services.Value;
        await state.ConnectAsync();
        Assert.Equal(ServicesStatus.SignedOut, state.Status);
        Assert.Null(new AccountStore(App.Paths).Get(account.Uuid)!.ServicesToken);
    }

    [AvaloniaFact]
    public async Task NotificationsArriveAreReadAndCleared()
    {
        var state = await SignedIn("Nia");
        // A friend request from a second player puts a notification on Nia's services account.
        await (await Player("Nod")).SendFriendRequestAsync(state.ServicesUser!.Uuid);
        await Notices.LoadServicesAsync();
        // Notices from the services carry ids that start with "srv:".
        Assert.False(Assert.Single(Notices.All, n => n.Id.StartsWith("srv:")).Read);

        Notices.MarkAllRead();
        Assert.Equal(0, Notices.Unread);
        // Reads reach the services asynchronously, so their unread count is polled up to 50 times.
        for (var i = 0; (await state.Services!.NotificationsAsync()).Unread > 0; i++) Assert.True(i < 50);
        await Notices.ClearAsync();
        Assert.Empty((await state.Services!.NotificationsAsync()).Notifications);
        Assert.DoesNotContain(Notices.All, n => n.Id.StartsWith("srv:"));
    }

    [AvaloniaFact]
    public async Task PresenceGoesToTheDiscordClientAndFollowsPlay()
    {
        var state = NewApp(null);
        var folder = Directory.CreateTempSubdirectory("midnight-ipc-").FullName;
        var was = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", folder);
        var seen = Channel.CreateUnbounded<string>();
        using var stop = new CancellationTokenSource();
        _ = DiscordStandIn.ListenAsync(Path.Combine(folder, "discord-ipc-0"), a => seen.Writer.TryWrite(a), stop.Token);
        // An update made while a send is in flight is dropped and goes out with the next 20 s heartbeat.
        async Task<string?> Details() => JsonNode.Parse(await seen.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(25)))?["details"]?.GetValue<string>();
        try
        {
            Shell.Discord.Start();
            Assert.Equal(App.T("hub.home"), await Details());
            Shell.Discord.SetPlaying(state.Core.Instances.Create("Game", "1.21.1", LoaderIds.Vanilla, midnight: false, icon: Instance.DefaultIcon));
            Assert.Equal("Playing Minecraft 1.21.1", await Details());
            Shell.Discord.Stop();
            // After Stop the activity is cleared, so the payload has no details.
            Assert.Null(await Details());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", was);
            stop.Cancel();
        }
    }

    [JavaFact]
    public async Task ARefreshTokenMicrosoftRefusesEndsTheSession()
    {
        await OutsideJobsTests.StandIn.Value;
        var core = new LauncherCore(new MidnightPaths(Directory.CreateTempSubdirectory("midnight-auth-").FullName));
        var account = await core.Microsoft.RedeemAsync(core.Microsoft.CreateRequest(core.Microsoft.EmbeddedRedirect), "Rae", new Progress<string>(), CancellationToken.None);
        core.Accounts.Put(account);
        var used = account.MicrosoftRefreshToken;
        // Expiring the Minecraft token now forces EnsureFreshAsync to refresh, which rotates the
        // refresh token.
        account.MinecraftTokenExpires = DateTime.UtcNow;
        var fresh = await core.Microsoft.EnsureFreshAsync(account);
        Assert.NotEqual(used, fresh.MicrosoftRefreshToken);

        // A refresh token is good once: the used one is refused, and the account then needs a new sign-in.
        fresh.MicrosoftRefreshToken = used;
        fresh.MinecraftTokenExpires = DateTime.UtcNow;
        await Assert.ThrowsAsync<SessionExpiredException>(() => core.Microsoft.EnsureFreshAsync(fresh));
        // The stored account, reloaded through the store, is marked as needing a new sign-in.
        Assert.True(core.Accounts.Get(account.Uuid)!.NeedsSignIn);
    }
}
