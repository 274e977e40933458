/*
 * Builds the home page's play card, instance picker, recent-instance cards and favorite-server
 * row. RebuildPlayCard turns the selected instance's play state and phase into a name, fact chips,
 * status notes and one action button, then swaps them into heroHost. The recent-instance and
 * server rebuilds clear their grids and refill them, keeping CardEntry objects in cardStates
 * between rebuilds. SetRowWidth and SetServerLayout skip work unless a size moves by half a unit
 * or more. Server rows read serverStatusCache, which PingServer refreshes at most once a minute
 * per address, with pendingPings keeping one query in flight per address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Midnight.Launcher;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Midnight;
using Midnight.Launcher.Net;
using MidnightLauncher.Design;
using MidnightLauncher.Ui;
using static MidnightLauncher.Ui.Ui;
using static MidnightLauncher.Pages.Catalogs;
using L = Resources.StringTable;

namespace MidnightLauncher.Pages;

public sealed partial class HomePage : Page
{
    /// <summary>
    /// Rebuilds the whole card from current state on each call; the account, backdrops and the
    /// shared menuButton and auxButton carry over from earlier calls.
    /// </summary>
    private void RebuildPlayCard()
    {
        var inst = GetSelectedInstance();
        var play = Play.StateOf(inst);
        var phase = Play.PhaseOf(inst);
        var acc = State.Account;
        // headline remembers the last account uuid, so worn items are reloaded only when the
        // account changes, including to null on sign-out.
        if (headline != acc?.Uuid)
        {
            headline = acc?.Uuid;
            LoadWornByUuidAsync(acc?.Uuid);
        }
        // Each backdrop's id is assigned only when it differs, which leaves an unchanged backdrop
        // untouched.
        if (headerBackdrop.InstanceId != inst.Id) headerBackdrop.InstanceId = inst.Id;
        if (secondaryBackdrop.InstanceId != inst.Id) secondaryBackdrop.InstanceId = inst.Id;
        
        // For example, a headerWidth of 600 caps the name at 270, and a headerWidth of 300 gives
        // 135, which the 200 floor raises to 200.
        instanceNameText = MidnightLauncher.Ui.Ui.Classes(new TextBlock
        {
            Text = inst.Name,
            Height = 36, HorizontalAlignment = HorizontalAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = Math.Max(200, headerWidth * 0.45),
        }, S.N36Semibold);
        var facts = new CardSlot { Spacing = 6, Margin = new Thickness(0, 12, 0, 0) };
        facts.Children.Add(Fact(L.Version, inst.GameVersion, true));
        // A vanilla instance gets a fact with no label; a modded one falls back to L.Modded when
        // LoaderShort is null.
        facts.Children.Add(inst.Loader is null ? Fact(null, L.VanillaShort, true) : Fact(inst.LoaderName, inst.LoaderShort ?? L.Modded, true));
        if (inst.MidnightClient)
        {
            // The version loaded by a running, confirmed client wins; otherwise the installed
            // version is used, and if none is found the needs-install text is shown.
            var version = play.MidnightConfirmed && play.LoadedVersion != null
                ? play.LoadedVersion
                : ClientMod.InstalledVersion(inst) ?? L.NeedsInstall;
            facts.Children.Add(Fact(L.ClientShort, version, true));
        }

        string status;
        string dot;
        switch (phase)
        {
            case Play.Phase.NeedsInstall: status = L.NeedsInstall; dot = L.Muted; break;
            case Play.Phase.NeedsUpdate: status = L.UpdateAvailable; dot = L.Muted; break;
            // The three busy phases show the live status text, or the action label from ActionOf
            // while that text is empty.
            case Play.Phase.Preparing:
            case Play.Phase.Downloading:
            case Play.Phase.Launching:
                status = play.Status.Length > 0 ? play.Status : Play.ActionOf(inst).Item1;
                dot = L.Live; break;
            case Play.Phase.Running:
                status = L.Running();
                dot = L.Ok(); break;
            default:
                status = L.Ready;
                dot = L.Ok(); break;
        }
        var statusText = new TextBlock { Text = status, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
        var statusRow = new CardSlot { Spacing = 8, Margin = new Thickness(0, 14, 0, 0) };
        statusRow.Children.Add(Row(8, Dot(dot, 7), statusText));
        // While running, the note offers another launch only when the core allows it and an
        // account exists. Otherwise a missing account asks for sign-in, and an account that cannot
        // launch, or an unavailable Microsoft service, gives the unavailable note. If neither
        // applies, there is no note.
        var note = phase == Play.Phase.Running
            ? State.Core.CanPlayAnother(inst) && acc != null ? L.PlayAnother : L.AlreadyRunning
            : acc is null ? L.SignInToPlay
            : !acc.CanLaunch || !State.Core.Microsoft.Available ? L.AccountUnavailable : null;
        if (note != null) statusRow.Children.Add(BuildLabeledRow(note, true, 13));

        // Play history appears only while idle. Total playtime is listed once it reaches 60
        // seconds.
        if (!play.Busy && phase != Play.Phase.Running)
        {
            statusRow.Children.Add(BuildLabeledRow(inst.LastPlayed is null ? L.NotPlayedYet : L.LastPlayed + FormatAgo(inst.LastPlayed), true, 13));
            if (inst.PlaySeconds >= 60) statusRow.Children.Add(BuildLabeledRow(Duration(inst.PlaySeconds) + L.PlayedTotal, true, 13));
        }

        var (actionLabel, actionIcon, actionable) = Play.ActionOf(inst);
        var main = Play.MainAction(inst);
        var actionText = new TextBlock { Text = actionLabel, FontSize = 15, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        var actionRow = IconLabel(10, Icons.Themed(actionIcon, main ? L.CornflowerBlue : L.TextMuted, 16, 2), actionText);
        actionRow.HorizontalAlignment = HorizontalAlignment.Center;
        var fill = new ButtonProgress();
        var backdrop = new Panel { Children = { fill, actionRow } };
        // Inserting at index 1 layers the decor above the progress fill and below the icon and
        // label.
        if (main) backdrop.Children.Insert(1, new PixelGlassDecor());
        var action = MidnightLauncher.Ui.Ui.Classes(new Button
        {
            Content = backdrop,
            MinWidth = 184, MaxWidth = 300, Height = 48, Padding = new Thickness(22, 0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        }, S.PlayBtn, main ? S.Primary : S.Secondary);
        // A non-actionable button is still built with its click handler, but it takes no pointer
        // hits or focus.
        if (!actionable)
        {
            action.IsHitTestVisible = false;
            action.Focusable = false;
        }
        action.Tip(play.Busy ? L.WaitRelaunch : actionLabel);
        action.Click += delegate { _ = Play.RunAsync(inst); };
        
        // The fill keeps the default of a new ButtonProgress unless a run is busy.
        if (play.Busy)
        {
            fill.Fraction = play.Fraction;
        }

        // The handler is subscribed only while the button is in the visual tree, and the same
        // delegate instance is needed for the unsubscribe to match. A card replaced by a later
        // rebuild is unhooked once it detaches.
        System.Action refresh = delegate { fill.Refresh(); };
        action.AttachedToVisualTree += delegate { MidnightLauncher.Ui.Ui.NotifyThemeChanged += refresh; };
        action.DetachedFromVisualTree += delegate { MidnightLauncher.Ui.Ui.NotifyThemeChanged -= refresh; };
        
        // These two buttons are reused across rebuilds, and Avalonia lets a control have only one
        // parent, so each is detached from the previous card first.
        foreach (var quiet in new Control[] { menuButton, auxButton })
        {
            if (quiet.Parent is Panel p) p.Children.Remove(quiet);
        }
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Margin = new Thickness(0, 24, 0, 0),
            Children = { action, menuButton, auxButton },
        };

        heroHost.Content = new StackPanel
        {
            Children = { instanceNameText, facts, statusRow, actions },
        };
        // Resetting to an impossible size means the next measured size always compares as changed.
        lastLayoutSize = (-1, -1);
        rootPanel.InvalidateMeasure();
        InvalidateMeasure();
        (Content as Control)?.InvalidateMeasure();
    }
    
    /// <summary>
    /// Capitalizes each space-separated word of the relative time, so "3 hours ago" becomes "3
    /// Hours Ago". Empty pieces from doubled spaces pass through unchanged.
    /// </summary>
    private static string FormatAgo(DateTime? at) =>
        string.Join(' ', MidnightLauncher.Ui.Ui.Ago(at).Split(' ').Select(p =>
            p.Length == 0 ? p : char.ToUpper(p[0]) + p.Substring(1)));
    
    /// <summary>
    /// contrast picks the warning marker color with the Secondary class, or the faint color with
    /// Caption. The gap is 8 at a font size of 13 or more, otherwise 6.
    /// </summary>
    private static Control BuildLabeledRow(string text, bool contrast, double size = 12)
    {
        var dot = new TextBlock { Text = L.Note, FontSize = size };
        dot.Foreground = new SolidColorBrush(contrast ? Color.Parse(L.WarnDotHex) : Tokens.TextFaint);
        var txt = MidnightLauncher.Ui.Ui.Classes(new TextBlock { Text = text, FontSize = size, TextTrimming = TextTrimming.CharacterEllipsis },
            contrast ? S.Secondary : S.Caption);
        return Row(size >= 13 ? 8 : 6, dot, txt);
    }
    
    /// <summary>
    /// Lists every instance as a menu button and marks the selected one with a check and the
    /// Current class.
    /// </summary>
    private void ShowInstancePicker()
    {
        var all = State.Core.Instances.List();
        var current = GetSelectedInstance().Id;
        var rows = new StackPanel { Spacing = 2 };

        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft, VerticalOffset = 6 };

        foreach (var i in all)
        {
            var thumb = new InstanceBackdrop
            {
                Placement = BackdropPlacement.Thumb,
                Still = true,
                Width = 52, Height = 30, InstanceId = i.Id,
            };
            thumb.Bind(InstanceBackdrop.CornerRadiusProperty, thumb.GetResourceObservable(L.RadiusSm));
            var name = T(i.Name, S.ItemName);
            var ver = T(DescribeInstance(i), S.Caption, S.Footnote);
            var text = Col(3, name, ver);
            text.VerticalAlignment = VerticalAlignment.Center;
            var cur = i.Id == current ? Icons.Themed(Icons.Check, L.Accent(), 15, 2) : null;
            var menuRow = Cols("38,*,Auto", thumb, text, cur);
            menuRow.ColumnSpacing = 10;
            menuRow.Margin = new Thickness(6, 5, 10, 5);
            var item = new Button
            {
                Content = menuRow,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            MidnightLauncher.Ui.Ui.Classes(item, S.MenuItem);
            if (i.Id == current) item.Classes.Add(S.Current);
            var id = i.Id;
            // The selection is saved before navigating home, so the page built by navigation reads
            // the new instance.
            item.Click += delegate
            {
                flyout.Hide();
                State.Core.Settings.SelectedInstance = id;
                State.Core.SaveSettings();
                Nav.Go(K.Home);
            };
            rows.Children.Add(item);
        }

        // Horizontal scrolling is off, so long names trim to the 300 width; beyond 218 high, the
        // list scrolls vertically.
        flyout.Content = new ScrollViewer
        {
            Content = rows,
            Width = 300, MaxHeight = 218,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };
        flyout.ShowAt(menuButton);
    }
    private static string DescribeInstance(Instance i) =>
        i.Loader is null ? L.Vanilla + i.GameVersion : i.LoaderName + L.Dot + i.GameVersion;

    /// <summary>
    /// Sorts by last play, newest first, with never-played instances treated as DateTime.MinValue
    /// so they sort last; ties go by creation date. With three or fewer instances all are shown.
    /// Otherwise the selected one is dropped and the next three are taken: of five instances, if
    /// the selected one is most recent, the second to fourth are shown.
    /// </summary>
    private void RebuildRecentInstances()
    {
        var all = State.Core.Instances.List()
            .OrderByDescending(i => i.LastPlayed ?? DateTime.MinValue)
            .ThenByDescending(i => i.Created)
            .ToList();
        var current = GetSelectedInstance().Id;
        var show = all.Count <= 3 ? all : all.Where(i => i.Id != current).Take(3).ToList();
        // Drops cached entries for instances no longer shown; ToList snapshots the keys so
        // removing them does not disturb the enumeration.
        foreach (var gone in cardStates.Keys.Except(show.Select(s => s.Id)).ToList())
            cardStates.Remove(gone);
        linksGrid.Children.Clear();
        for (var idx = 0; idx < show.Count; idx++)
        {
            var i = show[idx];
            if (!cardStates.TryGetValue(i.Id, out var slot))
                cardStates[i.Id] = slot = new CardEntry(i.Id);
            // The current flag can only be true when the selected instance is among the shown
            // cards, which happens when there are three or fewer.
            slot.SetInstance(i, i.Id == current && all.Count <= 3);
            // A lastContentHeight of 0 means no size has been reported yet, so the text edge keeps
            // its default.
            if (lastContentHeight > 0) slot.UpdateTextEdge(lastContentHeight);
            Grid.SetColumn(slot.Root, idx);
            linksGrid.Children.Add(slot.Root);
        }
    }
    
    /// <summary>
    /// Stores the value in lastContentHeight and pushes it to every cached card, ignoring changes
    /// under 0.5.
    /// </summary>
    private void SetRowWidth(double value)
    {
        if (Math.Abs(lastContentHeight - value) < 0.5) return;
        lastContentHeight = value;
        foreach (var slot in cardStates.Values)
            slot.UpdateTextEdge(value);
    }
    /// <summary>
    /// Stores the width in footerHeight, and rebuilds only when the column count changes or the
    /// width moves by 0.5 or more.
    /// </summary>
    private void SetServerLayout(int columns, double width)
    {
        if (columns == columnCount && Math.Abs(width - footerHeight) < 0.5) return;
        columnCount = columns;
        footerHeight = width;
        RebuildServers();
    }

    /// <summary>
    /// The add button appears only when favorites exist, and the remove button only when there are
    /// more favorites than columns. With two columns and three favorites, both appear and the first
    /// two servers are placed.
    /// </summary>
    private void RebuildServers()
    {
        var favorites = State.Core.Settings.FavoriteServers;
        var mode = columnCount;
        var missing = favorites.Count > mode;

        linksHeader.Content = BuildLinkRow(L.FavoriteServers,
            favorites.Count > 0
                ? BuildActionButton(L.Add, NativeIcons.Plus, OnLoadRequested, true)
                : null,
            missing ? BuildActionButton(L.Remove, NativeIcons.Trash, OnReloadRequested, false) : null);

        serversGrid.Children.Clear();
        serversGrid.ColumnDefinitions.Clear();
        // With no favorites, a single star column holds one placeholder card, and no pings are
        // sent.
        if (favorites.Count == 0)
        {
            var empty = CreateIconFrame(null, ServerIconSize());
            var addCopy = Col(6, T(L.FavoriteNone, S.Body), T(L.FavoriteNoneHint, S.Caption, S.Footnote));
            addCopy.VerticalAlignment = VerticalAlignment.Center;
            var addFav = Btn(L.Add, NativeIcons.Plus, OnRefreshRequested, S.Footnote);
            addFav.VerticalAlignment = VerticalAlignment.Center;
            var inner = Cols("38,*,Auto", empty, addCopy, addFav);
            inner.ColumnSpacing = 14;
            serversGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            serversGrid.Children.Add(WrapInCard(inner, new Thickness(16, 0)));
            return;
        }
        for (var col = 0; col < mode; col++)
            serversGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        for (var idx = 0; idx < Math.Min(mode, favorites.Count); idx++)
        {
            var slot = BuildServerRow(favorites[idx]);
            Grid.SetColumn(slot, idx);
            serversGrid.Children.Add(slot);
            PingServer(favorites[idx].Address);
        }
    }
    /// <summary>
    /// Uses the 48 icon once footerHeight reaches 84, otherwise 40.
    /// </summary>
    private double ServerIconSize()
    {
        var height = footerHeight;
        return height >= 84 ? 48 : 40;
    }
    
    private void PingServer(string address)
    {
        // A cached result newer than one minute is reused. A second call for an address already
        // being queried returns at once.
        if (serverStatusCache.TryGetValue(address, out var hit) && DateTime.UtcNow - hit.Item2 < TimeSpan.FromMinutes(1)) return;
        if (!pendingPings.Add(address)) return;
        // A failed query is cached as null, which the row shows as offline until the minute
        // passes; the cache is written and the row rebuilt on the UI thread.
        _ = new ServerPinger { Address = address, OwnerPage = this }.StartPing();
    }

    /// <summary>
    /// A missing cache entry leaves hit false and status null from the default tuple, so the row
    /// shows the checking state.
    /// </summary>
    private Control BuildServerRow(FavoriteServer server)
    {
        var hit = serverStatusCache.TryGetValue(server.Address, out var cached);
        var status = cached.Item1;

        var icon = CreateIconFrame(status?.Icon, ServerIconSize());
        var title = new TextBlock
        {
            Text = server.Name, FontSize = 14, FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var meta = BuildServerStatus(hit, status);
        var copy = Col(8, title, meta);
        copy.VerticalAlignment = VerticalAlignment.Center;

        var join = Btn(L.Join(), null, delegate { _ = Play.JoinAsync(server.Address, false); }, S.Footnote).Tip(L.JoinTo + server.Address);
        var quickJoin = IconBtn(NativeIcons.Play, L.Play(), null, S.Footnote, S.Ghost);
        quickJoin.Click += delegate { _ = Play.JoinAsync(server.Address, false); };
        // The quick-join button stays in the layout at zero opacity and fades in over 120 ms on
        // hover, so the row does not shift.
        quickJoin.Opacity = 0;
        quickJoin.Transitions = new Transitions { new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(120) } };

        foreach (var c in new Control[] { icon, join, quickJoin })
            c.VerticalAlignment = VerticalAlignment.Center;

        var row = Cols("38,*,Auto,Auto", icon, copy, quickJoin, join);
        row.ColumnSpacing = 14;
        // The negative right margin pulls the icon 8 closer to the join button, partly offsetting
        // the column spacing of 14.
        quickJoin.Margin = new Thickness(0, 0, -8, 0);

        var slot = WrapInCard(row, new Thickness(16, 0));
        slot.PointerEntered += delegate
        {
            foreach (var c in new Control[] { quickJoin })
                c.Opacity = 1;
        };
        slot.PointerExited += delegate
        {
            quickJoin.Opacity = 0;
        };
        // Marking the event handled stops it from being handled further once the favorite menu is
        // shown.
        slot.ContextRequested += (_, e) =>
        {
            ShowFavoriteMenu(server, slot);
            e.Handled = true;
        };
        return slot;
    }
    /// <summary>
    /// Shows one of three states: waiting while unprobed, offline when probed with no status, or
    /// the online count when a status exists. A ping line is added only for a positive PingMs.
    /// </summary>
    private static Control BuildServerStatus(bool probed, ServerStatus? status)
    {
        var host = new CardSlot { Spacing = 6 };

        var dotName = !probed ? L.FavoriteCheckWait : status != null ? L.Ok() : L.ServerOffline;
        string count;
        if (probed)
        {
            if (status is null)
            {
                count = L.FavoriteOffline;
            }
            else
            {
                count = status.Online.ToString(L.OnlineFormat) + L.FavoriteOnlinePeople;
            }
        }
        else
        {
            count = L.FavoriteChecking;
        }
        host.Children.Add(Row(6, Dot(dotName, 7), T(count, S.Caption, S.Footnote)));
        
        if (status is { PingMs: > 0 })
        {
            host.Children.Add(BuildLabeledRow(status.PingMs + L.PingMs, false, 12));
        }

        return host;
    }
}
