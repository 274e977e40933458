/*
 * Drives the Bedrock features through the app. It plays setups against a temporary data folder,
 * shows that a pinned Xbox account makes play wait for a switch, limits add-on downloads to one
 * host, makes the HUD process follow a game process, and loads the owner console's pages. The
 * tests share BedrockTests' collection because the Bedrock settings are process-wide; each points
 * App.Paths at its own temp root, which Dispose deletes along with the environment variables set
 * here. Play and HUD tests swap BedrockPlay.Starter and HudProcess.Overlay for recording delegates
 * and reset them in finally blocks. The console tests sign in the owner, open ControlWindow and
 * read its private fields by reflection to wait until each page has loaded without error.
 */
extern alias services;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Midnight.Bedrock;
using Midnight.Launcher;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Net;
using MidnightLauncher.Pages;
using MidnightLauncher.Ui;
using S = services::Resources.StringTable;

namespace MidnightLauncher.Tests;

/// <summary>The Bedrock jobs: playing a Bedrock setup, installing an add-on, the HUD process, the owner console.</summary>
[Collection(nameof(BedrockTests))]
public sealed class BedrockConsoleJobsTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own temp folder.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("midnight-bedrock-app-").FullName;

    public void Dispose()
    {
        // Clearing these keeps later tests in the collection from reading this test's data, game
        // or account paths.
        foreach (var name in new[] { "MIDNIGHT_BEDROCK_DATA", "MIDNIGHT_BEDROCK_GAME", "MIDNIGHT_XBOX_ACCOUNT" }) Environment.SetEnvironmentVariable(name, null);
        Directory.Delete(root, true);
    }

    /// <summary>A stand-in Bedrock data folder with one Xbox profile.</summary>
    private void GameData()
    {
        // Builds a Users folder holding one numbered profile with games/com.mojang, plus a Shared
        // folder; MIDNIGHT_BEDROCK_DATA points the Bedrock code at it.
        var data = Path.Combine(root, "data");
        Directory.CreateDirectory(Path.Combine(data, "Users", "2535400000000001", "games", "com.mojang"));
        Directory.CreateDirectory(Path.Combine(data, "Users", "Shared"));
        Environment.SetEnvironmentVariable("MIDNIGHT_BEDROCK_DATA", data);
    }

    /// <summary>
    /// Polls up to 200 rounds of 50 ms (about ten seconds), running UI jobs each round so the
    /// dispatcher work the condition waits on can finish.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; !done(); i++)
        {
            Assert.True(i < 200, "timed out");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }

    [AvaloniaFact]
    public async Task PlayAppliesTheSetupToTheGameDataThenStartsTheGame()
    {
        GameData();
        App.Paths = new MidnightPaths(root);
        var setup = BedrockInstances.Store.Create("Play", null);
        var started = false;
        // The starter replaces the real game start, so the test only records that play reached it.
        BedrockPlay.Starter = () => { started = true; return Task.CompletedTask; };
        try { await BedrockInstances.PlayAsync(setup); }
        finally { BedrockPlay.Starter = null; }
        Assert.True(started);
        Assert.Equal(setup.Id, BedrockInstances.Store.Applied);   // applied to the data folder the PC has, on any system
    }

    [AvaloniaFact]
    public async Task AccountPinnedFromTheMenuAsksForTheSwitchBeforePlayUntilCleared()
    {
        // The account file holds the PC's signed-in account as a gamertag line and then an XUID
        // line, as the pin of Ann with 111 below shows.
        var pc = Path.Combine(root, "xbox.txt");
        File.WriteAllLines(pc, ["Ann", "111"]);
        Environment.SetEnvironmentVariable("MIDNIGHT_XBOX_ACCOUNT", pc);
        App.Paths = new MidnightPaths(root);
        App.CreateState();
        var window = new MainWindow();
        window.Show();
        var setup = BedrockInstances.Store.Create("Pinned", null);
        // Opens the setup's context menu and clicks the last item with the given header; the
        // callback reloads setup from the store, so the pin written by the menu is seen here.
        void Menu(string item)
        {
            BedrockInstances.ShowContextMenu(setup, window, () => setup = BedrockInstances.Store.Get(setup.Id)!);
            Dispatcher.UIThread.RunJobs();
            window.GetVisualDescendants().OfType<MenuItem>().Last(m => (string?)m.Header == item).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        }
        var started = 0;
        BedrockPlay.Starter = () => { started++; return Task.CompletedTask; };
        try
        {
            // Pinning takes the account the PC has now: Ann with 111.
            Menu("Pin · Ann");
            Assert.Equal(("111", "Ann"), (setup.Xuid, setup.Gamertag));
            // The PC now has Ben, so the pinned account differs and play must ask for a switch.
            File.WriteAllLines(pc, ["Ben", "222"]);
            // Not awaited yet: the switch sheet waits on the UI, so the task stays pending until
            // Cancel is clicked.
            var play = BedrockInstances.PlayAsync(setup);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(0, started);   // the switch sheet comes first
            // Cancel ends play without starting the game, so the count stays at zero after the
            // await.
            window.GetVisualDescendants().OfType<TextBlock>().Last(t => t.Text == "Cancel").FindAncestorOfType<Button>()!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await play;
            Assert.Equal(0, started);
            // Unpinning clears the XUID, so the next play goes straight to the starter once.
            Menu("Unpin · Ann");
            Assert.Null(setup.Xuid);
            await BedrockInstances.PlayAsync(setup);
            Assert.Equal(1, started);
        }
        finally
        {
            BedrockPlay.Starter = null;
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task AddOnIsFetchedOnlyFromTheAllowedHostAndImported()
    {
        // Waits for OutsideJobsTests.StandIn before any download is tried.
        await OutsideJobsTests.StandIn.Value;
        GameData();
        App.Paths = new MidnightPaths(root);
        App.CreateState();
        List<BedrockPack>? added = null;
        // The callback records the packs the view reports as added; it stays null while every URL
        // is refused.
        var view = new BedrockAddonsView(packs => added = packs);
        // Install is private and called by reflection with a button, a name, a file name, the URL
        // and an empty string.
        var install = typeof(BedrockAddonsView).GetMethod("Install", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Task Install(string url) => (Task)install.Invoke(view, [new Button(), "Glow", "glow.mcpack", url, ""])!;
        // Plain http and a host that only ends in the allowed name are both refused.
        foreach (var refused in new[] { "http://mcpedl.com/files/resources/glow.mcpack", "https://notmcpedl.com/files/resources/glow.mcpack" })
            await Install(refused);
        Assert.Null(added);
        // The https URL on the allowed host installs exactly one pack, a resource pack.
        await Install("https://mcpedl.com/files/resources/glow.mcpack");
        Assert.Equal(PackKind.Resource, Assert.Single(added!).Kind);

        // A host that never takes the connection: its full queue drops the handshake until the connect times out.
        using var silent = new Socket(SocketType.Stream, ProtocolType.Tcp);
        silent.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        silent.Listen(0);
        // This client fills the listener's queue, so the download's connection finds it full.
        using var waiting = new TcpClient("127.0.0.1", ((IPEndPoint)silent.LocalEndPoint!).Port);
        // The old value is saved and put back in finally, so other tests see it unchanged.
        var outside = Environment.GetEnvironmentVariable(Http.OutsideVariable);
        Environment.SetEnvironmentVariable(Http.OutsideVariable, "http://" + silent.LocalEndPoint);
        // A fresh Overlay gives the failed download somewhere to show its dialog, which HasDialog
        // then confirms.
        Overlay.Current = new Overlay(new Panel(), new StackPanel());
        try { await Install("https://mcpedl.com/files/resources/dusk.mcpack"); }
        finally { Environment.SetEnvironmentVariable(Http.OutsideVariable, outside); }
        Assert.True(Overlay.Current.HasDialog);
    }

    [Fact]
    public void HudOverlayFollowsTheGameUntilItCloses()
    {
        var game = Path.Combine(root, "hudgame" + Environment.ProcessId % 100000);   // a name no other process has
        // A copy of sleep runs under that name, and MIDNIGHT_BEDROCK_GAME tells the HUD which
        // process to follow.
        File.Copy("/bin/sleep", game);
        Environment.SetEnvironmentVariable("MIDNIGHT_BEDROCK_GAME", game);
        // KeepRunning set to false in bedrock-play.json is written to the folder passed to --hud.
        File.WriteAllText(Path.Combine(root, "bedrock-play.json"), """{"KeepRunning":false}""");
        var shown = new List<bool>();
        // The overlay records whether it was opened for editing, then waits up to ten seconds for
        // ended. Because || binds before ?:, it returns 3 when ended fires or edit is true, and 4
        // otherwise.
        HudProcess.Overlay = (edit, ended) => { shown.Add(edit); return ended.WaitHandle.WaitOne(10_000) || edit ? 3 : 4; };
        try
        {
            // sleep 1 exits after about a second, giving the HUD run below a game that ends.
            using var running = Process.Start(game, "1")!;
            Assert.Equal(0, HudProcess.Run(["--hud", root]));   // ends with the game
            Assert.True(running.HasExited);
            // With --edit the overlay returns 3 at once, and Run passes that back.
            Assert.Equal(3, HudProcess.Run(["--hud", root, "--edit"]));
        }
        finally { HudProcess.Overlay = null; }
        // Exactly two overlay calls were made: the first without edit, the second with it.
        Assert.Equal([false, true], shown);
    }

    /// <summary>The owner console, opened by the owner signed in the ordinary way (the sign-in stand-in's Owner).</summary>
    private async Task<ControlWindow> OwnerConsole()
    {
        await OutsideJobsTests.StandIn.Value;
        // Both shared servers must be ready; the services URL goes into the settings the app
        // reads.
        var url = await ServicesJobsTests.StandIn.Value;
        App.Paths = new MidnightPaths(root);
        App.CreateState();
        var state = App.State!;
        state.Core.Settings.ServicesUrl = url;
        var auth = state.Core.Microsoft;
        // The owner is redeemed through the embedded redirect with the name Owner, then stored so
        // SwitchAccount can find it by UUID.
        var owner = await auth.RedeemAsync(auth.CreateRequest(auth.EmbeddedRedirect), "Owner", new Progress<string>(), CancellationToken.None);
        state.Core.Accounts.Put(owner);
        new MainWindow().Show();   // the console opens from the main window's title bar
        state.SwitchAccount(owner.Uuid);
        // Waits until the switched account may manage services and its services client exists.
        await Until(() => state.CanManageServices && state.Services is not null);
        ControlWindow.Open();
        // Open keeps the window in a private static field, which is read here to hand it back.
        return (ControlWindow)typeof(ControlWindow).GetField("openWindow", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
    }

    /// <summary>
    /// Reads a private instance field of the console by name; a renamed field makes GetField return
    /// null and the ! throw.
    /// </summary>
    private static object? Field(ControlWindow window, string name) =>
        typeof(ControlWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window);

    private static async Task Shown(ControlWindow window)
    {
        // A page counts as shown once shownPage catches up with selectedPage and a ScrollViewer is
        // in the tree.
        await Until(() => (string?)Field(window, "shownPage") == (string?)Field(window, "selectedPage") && window.GetLogicalDescendants().OfType<ScrollViewer>().Any());
        // The failure message names the selected page and the error that was kept.
        Assert.True(Field(window, "lastError") is null, $"{Field(window, "selectedPage")}: {Field(window, "lastError")}");
    }

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Returns the first visible button with a text block equal to the label; it throws if there is
    /// none, so callers wait for the page first.
    /// </summary>
    private static Button Labelled(Visual root, string label) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == label));

    /// <summary>
    /// Returns null when no box has that watermark, which lets Until poll for the box.
    /// </summary>
    private static TextBox? Box(ControlWindow window, string watermark) =>
        window.GetLogicalDescendants().OfType<TextBox>().FirstOrDefault(b => b.Watermark == watermark);

    [AvaloniaFact]
    public async Task OwnerConsolePagesLoadFromTheOwnerRoutes()
    {
        var window = await OwnerConsole();
        var pages = ((StackPanel)Field(window, "navPanel")!).Children.OfType<Button>().ToList();
        // The nav panel has nine pages, and each one must load with no error.
        Assert.Equal(9, pages.Count);
        foreach (var page in pages)
        {
            page.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => (string?)Field(window, "shownPage") == (string?)Field(window, "selectedPage"));
            Assert.True(Field(window, "lastError") is null, $"{Field(window, "selectedPage")}: {Field(window, "lastError")}");
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task PlayersPageFindsPlayersAndGivesCrystals()
    {
        // A random four-character suffix keeps these names apart from other runs' players, so the
        // search finds exactly the two made here.
        var stem = "Quartz" + Guid.NewGuid().ToString("N")[..4];
        var url = await ServicesJobsTests.StandIn.Value;
        var first = await ServicesJobsTests.SignIn(url, stem + "a");
        await ServicesJobsTests.SignIn(url, stem + "b");
        var window = await OwnerConsole();
        Click(Labelled((StackPanel)Field(window, "navPanel")!, S.cl()));
        await Shown(window);
        var search = Box(window, Tr.Say("Player name"))!;
        search.Text = stem;
        // Enter runs the search, and both result names start with the stem.
        search.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        await Until(() => window.GetLogicalDescendants().OfType<TextBlock>().Count(t => t.Text?.StartsWith(stem) == true) == 2);

        Click(Labelled(window, stem + "a"));
        await Until(() => Box(window, Tr.Say("Amount")) is not null);
        var before = (await first.ShopAsync()).Balance;
        // Zero and non-numeric text each bring back the same status text; it is cleared each
        // round, so the next wait sees it set again.
        foreach (var refused in new[] { "0", "abc" })
        {
            Box(window, Tr.Say("Amount"))!.Text = refused;
            Click(Labelled(window, Tr.Say("Give")));
            await Until(() => ((TextBlock)Field(window, "statusText")!).Text == S.anG());
            ((TextBlock)Field(window, "statusText")!).Text = "";
        }
        Box(window, Tr.Say("Amount"))!.Text = "5";
        Click(Labelled(window, Tr.Say("Give")));
        // The page shows the balance raised by five, and the server's value then has to match it.
        await Until(() => window.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == (before + 5).ToString(S.BP())));
        Assert.Equal(before + 5, (await first.ShopAsync()).Balance);
        window.Close();
    }

    [AvaloniaFact]
    public async Task PlayerCosmeticsFilterAndToggleOwnership()
    {
        var url = await ServicesJobsTests.StandIn.Value;
        var player = await ServicesJobsTests.SignIn(url, "Opal" + Guid.NewGuid().ToString("N")[..4]);
        var window = await OwnerConsole();
        var catalogue = await App.State!.Services!.StudioListAsync();
        // Picks a catalogue item whose name matches only one entry's name and type, so filtering
        // by it leaves a single switch.
        var item = catalogue.First(c => catalogue.Count(o => (o.Name + S.S() + o.Type).Contains(c.Name, StringComparison.OrdinalIgnoreCase)) == 1);
        var uuid = (await player.MeAsync()).Uuid;
        // SelectPage is private and reached by reflection with the player's UUID.
        typeof(ControlWindow).GetMethod("SelectPage", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, [S.BL(), uuid]);   // as a found player's card does
        await Until(() => Box(window, S.wK()) is not null);
        Box(window, S.wK())!.Text = item.Name;
        Dispatcher.UIThread.RunJobs();
        // Exactly one visible switch remains after the filter; checking it grants the item.
        Assert.Single(window.GetLogicalDescendants().OfType<Ui.Switch>(), t => t.IsEffectivelyVisible).IsChecked = true;
        await Until(() => window.GetLogicalDescendants().OfType<Button>().Any(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == Tr.Continue)));
        Click(Labelled(window, Tr.Continue));
        // Polls the player's library up to 100 times until the granted item is there.
        for (var i = 0; !(await player.LibraryAsync()).Cosmetics.Any(c => c.Id == item.Id); i++) { Assert.True(i < 100); Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }

        // The page shows it at once among theirs (a pill that revokes it), keeps the filter, and "Edit all" keeps it with one more.
        await Until(() => window.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == item.Name.ToUpperInvariant()));
        Assert.Equal(item.Name, Box(window, S.wK())!.Text);
        // The reloaded page is clicked once it is on screen: a flyout asked for before that never opens.
        await Until(() => Labelled(window, Tr.Say("Edit all")).GetVisualRoot() is not null);
        Click(Labelled(window, Tr.Say("Edit all")));
        await Until(() => window.GetVisualDescendants().OfType<CheckBox>().Any(c => c.Tag is string));
        var ticks = window.GetVisualDescendants().OfType<CheckBox>().Where(c => c.Tag is string).ToList();
        // In the Edit all list each box's Tag holds a cosmetic id, and the granted item is already
        // ticked.
        Assert.True(ticks.Single(c => (string)c.Tag! == item.Id).IsChecked);
        var more = ticks.First(c => (string)c.Tag! != item.Id);
        more.IsChecked = true;
        Click(window.GetVisualDescendants().OfType<Button>().First(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == S.Cy())));
        // Waits until the player owns both the first item and the newly ticked one.
        for (var i = 0; (await player.LibraryAsync()).Cosmetics.Count(c => c.Id == item.Id || c.Id == (string)more.Tag!) < 2; i++) { Assert.True(i < 100); Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }
        window.Close();
    }
}
