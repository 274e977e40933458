using System.Diagnostics;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Midnight.Bedrock;
using Midnight.Launcher;
using Midnight.Launcher.Accounts;
using MidnightLauncher.Pages;

namespace MidnightLauncher.Tests;

/// <summary>Issue 15's jobs: playing a Bedrock setup, installing an add-on, the HUD process, the owner console.</summary>
[Collection(nameof(BedrockTests))]
public sealed class BedrockConsoleJobsTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("midnight-bedrock-app-").FullName;

    public void Dispose()
    {
        foreach (var name in new[] { "MIDNIGHT_BEDROCK_DATA", "MIDNIGHT_BEDROCK_GAME", "MIDNIGHT_XBOX_ACCOUNT" }) Environment.SetEnvironmentVariable(name, null);
        Directory.Delete(root, true);
    }

    /// <summary>A stand-in Bedrock data folder with one Xbox profile.</summary>
    private void GameData()
    {
        var data = Path.Combine(root, "data");
        Directory.CreateDirectory(Path.Combine(data, "Users", "2535400000000001", "games", "com.mojang"));
        Directory.CreateDirectory(Path.Combine(data, "Users", "Shared"));
        Environment.SetEnvironmentVariable("MIDNIGHT_BEDROCK_DATA", data);
    }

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
        BedrockPlay.Starter = () => { started = true; return Task.CompletedTask; };
        try { await BedrockInstances.PlayAsync(setup); }
        finally { BedrockPlay.Starter = null; }
        Assert.True(started);
        Assert.Equal(setup.Id, BedrockInstances.Store.Applied);   // applied to the data folder the PC has, on any system
    }

    [AvaloniaFact]
    public async Task AccountPinnedFromTheMenuAsksForTheSwitchBeforePlayUntilCleared()
    {
        var pc = Path.Combine(root, "xbox.txt");
        File.WriteAllLines(pc, ["Ann", "111"]);
        Environment.SetEnvironmentVariable("MIDNIGHT_XBOX_ACCOUNT", pc);
        App.Paths = new MidnightPaths(root);
        App.CreateState();
        var window = new MainWindow();
        window.Show();
        var setup = BedrockInstances.Store.Create("Pinned", null);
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
            Menu("Pin · Ann");
            Assert.Equal(("111", "Ann"), (setup.Xuid, setup.Gamertag));
            File.WriteAllLines(pc, ["Ben", "222"]);
            var play = BedrockInstances.PlayAsync(setup);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(0, started);   // the switch sheet comes first
            window.GetVisualDescendants().OfType<TextBlock>().Last(t => t.Text == "Cancel").FindAncestorOfType<Button>()!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await play;
            Assert.Equal(0, started);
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
        await OutsideJobsTests.StandIn.Value;
        GameData();
        App.Paths = new MidnightPaths(root);
        App.CreateState();
        List<BedrockPack>? added = null;
        var view = new BedrockAddonsView(packs => added = packs);
        var install = typeof(BedrockAddonsView).GetMethod("Install", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Task Install(string url) => (Task)install.Invoke(view, [new Button(), "Glow", "glow.mcpack", url, ""])!;
        foreach (var refused in new[] { "http://mcpedl.com/files/resources/glow.mcpack", "https://notmcpedl.com/files/resources/glow.mcpack" })
            await Install(refused);
        Assert.Null(added);
        await Install("https://mcpedl.com/files/resources/glow.mcpack");
        Assert.Equal(PackKind.Resource, Assert.Single(added!).Kind);
    }

    [Fact]
    public void HudOverlayFollowsTheGameUntilItCloses()
    {
        var game = Path.Combine(root, "hudgame" + Environment.ProcessId % 100000);   // a name no other process has
        File.Copy("/bin/sleep", game);
        Environment.SetEnvironmentVariable("MIDNIGHT_BEDROCK_GAME", game);
        File.WriteAllText(Path.Combine(root, "bedrock-play.json"), """{"KeepRunning":false}""");
        var shown = new List<bool>();
        HudProcess.Overlay = (edit, ended) => { shown.Add(edit); return ended.WaitHandle.WaitOne(10_000) || edit ? 3 : 4; };
        try
        {
            using var running = Process.Start(game, "1")!;
            Assert.Equal(0, HudProcess.Run(["--hud", root]));   // ends with the game
            Assert.True(running.HasExited);
            Assert.Equal(3, HudProcess.Run(["--hud", root, "--edit"]));
        }
        finally { HudProcess.Overlay = null; }
        Assert.Equal([false, true], shown);
    }

    [AvaloniaFact]
    public async Task OwnerConsolePagesLoadFromTheOwnerRoutes()
    {
        var url = await ServicesJobsTests.StandIn.Value;
        var client = await ServicesJobsTests.SignIn(url, "Owner");
        var me = await client.MeAsync();
        App.Paths = new MidnightPaths(root);
        App.CreateState();
        var state = App.State!;
        state.Core.Settings.ServicesUrl = url;
        state.Core.Accounts.Put(new Account { Uuid = me.Uuid, Name = me.Name, Kind = AccountKind.Linked, ServicesToken = client.Token, ServicesTokenExpires = DateTime.UtcNow.AddDays(1) });
        new MainWindow().Show();   // the console opens from the main window's title bar
        state.SwitchAccount(me.Uuid);
        await Until(() => state.CanManageServices && state.Services is not null);
        ControlWindow.Open();
        var window = (ControlWindow)typeof(ControlWindow).GetField("openWindow", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        object? Field(string name) => typeof(ControlWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window);
        var pages = ((StackPanel)Field("navPanel")!).Children.OfType<Button>().ToList();
        Assert.Equal(6, pages.Count);
        foreach (var page in pages)
        {
            page.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => (string?)Field("shownPage") == (string?)Field("selectedPage"));
            Assert.True(Field("lastError") is null, $"{Field("selectedPage")}: {Field("lastError")}");
        }
        window.Close();
    }
}
