/*
 * Asynchronous loaders for the home page fetch data through the services client and state
 * (favorite servers, daily reward, community feed, sign-in offer, skins, pictures), store it in
 * page fields, and then call the page's build or render methods to redraw. Most of them check that
 * State.Services is non-null, and some also check that the status is Online, before any request.
 * They catch selected exceptions so that a failed request leaves a field null or records a message
 * instead of throwing.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MidnightLauncher.Ui;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Midnight.Launcher;
using Midnight.Launcher.Net;
using Midnight.Launcher.Services;
using Avalonia.Controls;
using Resources;
using Ex = Midnight.Launcher.LauncherException;
using IO = System.IO;
using JN = System.Text.Json.Nodes;

namespace MidnightLauncher.Pages;

public sealed partial class HomePage : Page
{
    private async Task RefreshAsync()
    {
        // Builds one row per favorite server. Each row has an icon, a name with its status, and
        // two buttons wired through a shared FavoriteJoinContext.
        var d = Ui.Ui.Col(4, []);
        foreach (var fs in State.Core.Settings.FavoriteServers)
        {
            var context = new FavoriteJoinContext { OwnerPage = this, Server = fs };
            var handler = new FavoriteJoinButtonHandler { Context = context };
            // On a cache miss, st stays at its default, so st.Item1 is null; the icon and status
            // are then built from null and hasst is false.
            bool hasst = serverStatusCache.TryGetValue(fs.Address, out var st);
            var icon = CreateIconFrame(st.Item1?.Icon, 36);
            var label = new TextBlock { Text = fs.Name, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            var nameStack = Ui.Ui.Col(6, [label, BuildServerStatus(hasst, st.Item1)]);
            nameStack.VerticalAlignment = VerticalAlignment.Center;
            var b = Ui.Ui.Btn(StringTable.@if(), null, context.JoinServer, [StringTable.F()]);
            handler.JoinButton = Ui.Ui.IconBtn(StringTable.Eq(), StringTable.nZ(), null, [StringTable.F(), StringTable.g()]);
            handler.JoinButton.Click += handler.OnClick;
            var grid = Ui.Ui.Cols(StringTable.I(), [icon, nameStack, b, handler.JoinButton]);
            grid.ColumnSpacing = 12;
            foreach (var element in new Control[] { icon, b, handler.JoinButton })
                element.VerticalAlignment = VerticalAlignment.Center;
            d.Children.Add(new Border { Child = grid, Padding = new Thickness(8, 6) });
            // A ping is started after each row is built, so the row shows only the status that was
            // cached at this moment.
            PingServer(fs.Address);
        }

        var bp = new ScrollViewer { Content = d, MaxHeight = 420, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        bp.Tag = 480d;
        // The overlay resolves to the chosen button's value. The servers are reloaded only when
        // that value equals the second item of the first button tuple, and the list is rebuilt
        // either way.
        bool choseServer = await Ui.Overlay.Current.Show(StringTable.ahr(), bp, (StringTable.ahS(), StringTable.aqJ(), StringTable.O()), (StringTable.gj(), StringTable.gS(), StringTable.bF())) == StringTable.aqJ();

        if (choseServer)
            await LoadServersAsync();
        RebuildServers();
    }

    private async Task LoadDailyAsync()
    {
        if (State.Status == ServicesStatus.Online && State.Services is { } sc)
        {
            // Only these three exception types are caught, leaving dailyInfo null.
            // BuildDailyReward still runs so the panel reflects the failure.
            try { dailyInfo = await sc.DailyAsync(CancellationToken.None); } catch (Exception ex) when (ex is ServicesException or HttpRequestException or TaskCanceledException) { dailyInfo = null; }
            BuildDailyReward();
        }
        else
        {
            dailyInfo = null;
            SetDailyRewardVisible(false);
        }
    }

    private async Task ReloadAsync()
    {
        // The bar is rendered twice: first with the previous isLoaded before the await, then with
        // the new value. When services are not Online, the short-circuit skips OfferedAsync
        // entirely.
        RenderSignInBar(isLoaded);
        isLoaded = State.Status == ServicesStatus.Online && await MidnightLauncher.Ui.DiscordLinking.OfferedAsync();
        RenderSignInBar(isLoaded);
    }

    private async Task RefreshServersAsync()
    {
        newsLabel.Content = BuildLinkRow(StringTable.Hy(), [State.CanPublishNews && State.Services is not null ? BuildActionButton(StringTable.aBV(), StringTable.Cv(), OnComposeCommunity, true) : null, State.Services is not null ? BuildActionButton(StringTable.aqj(), StringTable.Gl(), OnRefreshDataRequested, false) : null]);
        var s = State.Services;
        // Without services, the feed and its error are cleared and the panel is drawn empty.
        if (s is null) { newsItems = null; pendingNewsId = null; BuildServersPanel(); return; }
        if (newsItems is null) BuildServersPanel();
        // A response whose entry is missing or is not an array yields an empty array. On failure,
        // a ServicesException message or a fixed table string becomes the pending error.
        try { newsItems = (await s.CommunityAsync(StringTable.aBW(), new { }))[StringTable.aBw()] as JN.JsonArray ?? new JN.JsonArray(); pendingNewsId = null; }
        catch (Exception ex) { pendingNewsId = ex is ServicesException ? ex.Message : StringTable.aqK(); }
        BuildServersPanel();
    }

    private async Task ClaimRewardAsync()
    {
        if (State.Services is not { } s) return;
        try
        {
            var claimed = await s.ClaimDailyAsync(CancellationToken.None);
            // The toast combines the claimed day, the crystals and the new balance, formatted with
            // a table format string.
            State.Toast($"{StringTable.hc()}{claimed.Day}{StringTable.Bz()}{claimed.Crystals}{StringTable.aqk()}{claimed.Balance.ToString(StringTable.BP())}{StringTable.fj()}", StringTable.aQ(), null);
        }
        catch (ServicesException ex) { State.Toast(ex.Message, StringTable.Bl(), null); }
        // Daily info is reloaded after both a successful claim and a ServicesException, so the
        // panel matches the server.
        await LoadDailyAsync();
    }

    private async Task UpdateAsync()
    {
        await MidnightLauncher.Ui.DiscordLinking.ShowAsync(this);
        ReloadAsync();
    }

    private async Task LoadWornByUuidAsync(string? uuid)
    {
        if (uuid is null)
        {
            skinPreview.SetSkin(null, false);
            return;
        }
        try
        {
            var (png, slim) = await State.SkinAsync(uuid, true);
            await Motion.SettledAsync();
            // The skin is applied only if headline still equals this uuid after both awaits, which
            // drops results from an earlier request.
            if (headline == uuid) skinPreview.SetSkin(png, slim);
        }
        catch (Exception ex) when (ex is Ex or IO.IOException) { }
    }

    private static async Task<Bitmap?> FetchPictureAsync(ServicesClient s, string uploadFile)
    {
        try
        {
            var lookup = new AvatarLookup();
            var rsp = await s.CommunityAsync(StringTable.aOr(), new { id = uploadFile });
            // Only the first array element is used, and it must be a string that becomes
            // lookup.Address; any other shape returns null.
            if (rsp[StringTable.mg()] is not JN.JsonArray items || items.Count == 0 || items[0] is not JN.JsonValue img || !img.TryGetValue<string>(out lookup.Address))
                return null;
            // The icon loads on the thread pool. Any exception from the request or the load yields
            // null.
            return await Task.Run<Bitmap>(lookup.LoadIcon);
        }
        catch { return null; }
    }
}
