/*
 * Builds the home page's favorite-server menu, server icon frames, daily reward card, friends
 * panel and news feed as Avalonia controls, and fits the friend rows and news cards to the space
 * measured for them. Each Build method replaces the content of its slot and calls
 * InvalidateMeasure so the page lays out again. The friends and news builders also record their
 * rows in friendRows or layoutControls and reset a cached size to -1. That reset lets the next
 * LayoutFriendRows or LayoutServerCards call run instead of returning early, and those methods
 * then decide how many rows stay visible.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Midnight.Bedrock;
using Midnight.Launcher;
using Midnight.Launcher.Services;
using MidnightLauncher.Design;
using MidnightLauncher.Ui;
using Icons = global::MidnightLauncher.Ui.Icons;
using Avatars = global::MidnightLauncher.Ui.Avatars;
using static MidnightLauncher.Pages.Catalogs;
using static MidnightLauncher.Design.Tokens;

namespace MidnightLauncher.Pages;

using Ui = global::MidnightLauncher.Ui.Ui;

public sealed partial class HomePage : Page
{
    // ------------------------------------------------------------------ favorites

    /// <summary>The favorite server's menu: join it, copy its address, or remove it.</summary>
    void ShowFavoriteMenu(FavoriteServer server, Control anchor)
    {
        // A FavoriteMenuHandlers object carries the page and the chosen server, so the three
        // items' Click handlers act on this server without capturing locals; a new flyout and
        // handler object are made on each call.
        var handlers = new FavoriteMenuHandlers { OwnerPage = this, Server = server };
        var flyout = new MenuFlyout();
        var join = new MenuItem { Header = Strings.FavoriteJoin, Icon = Icons.Make(Bedrock.Glyphs.Play, 14, stroke: 2) };
        join.Click += handlers.OnServerSelected;
        var copy = new MenuItem { Header = Strings.FavoriteCopyAddress,
            Icon = Icons.Make(Bedrock.Glyphs.Copy, 14, stroke: 2) };
        copy.Click += handlers.OnCopyAddressClicked;
        var remove = new MenuItem { Header = Strings.FavoriteRemove,
            Icon = Icons.Themed(Bedrock.Glyphs.Trash, Hues.Danger, 14, 2) };
        // The Danger role class sets the remove entry apart, alongside its danger-hued trash
        // glyph.
        remove.Classes.Add(Role.Danger);
        remove.Click += handlers.OnRemoveClicked;
        flyout.Items.Add(join);
        flyout.Items.Add(copy);
        flyout.Items.Add(remove);
        flyout.ShowAt(anchor);
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>A square, rounded frame for a server icon, with a themed glyph when the icon can't be read.</summary>
    static Control CreateIconFrame(byte[]? png, double size)
    {
        var frame = new Border { Width = size, Height = size, ClipToBounds = true };
        // Corner radius and, in the fallback, background are bound to theme resources rather than
        // set once, so they follow a theme change.
        frame.Bind(Border.CornerRadiusProperty, frame.GetResourceObservable(Key(Layers.Radius.Md)));
        var image = BuildIconImage(png);
        if (image != null)
        {
            frame.Child = image;
        }
        else
        {
            // The fallback glyph is scaled to the frame, for example a 48 frame gives
            // Math.Round(22.08) = 22.
            frame.Child = Icons.Themed(Bedrock.Glyphs.Server, Hues.Muted, Math.Round(size * 0.46), 2);
            frame.Bind(Border.BackgroundProperty, frame.GetResourceObservable(Key(Layers.Surface)));
        }
        return frame;
    }

    /// <summary>
    /// Returns null both when no bytes are given and when decoding fails, which makes
    /// CreateIconFrame draw the server glyph instead.
    /// </summary>
    static Image? BuildIconImage(byte[]? png)
    {
        if (png == null) return null;
        try
        {
            // The bytes go through ServerIcons.WithoutGlow before decoding, and UniformToFill
            // fills the square frame, with the frame's clipping cutting off the overflow.
            var image = new Image
            {
                Source = new Bitmap(new MemoryStream(ServerIcons.WithoutGlow(png))),
                Stretch = Stretch.UniformToFill,
            };
            RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
            return image;
        }
        catch (Exception)
        {
            // Any exception from processing or decoding is swallowed here so one unreadable icon
            // never breaks the page.
            return null;
        }
    }

    // ------------------------------------------------------------------ daily reward

    void SetDailyRewardVisible(bool visible)
    {
        // Returning early when visibility is unchanged avoids an extra measure pass.
        if (dailySlot.IsVisible == visible) return;
        dailySlot.IsVisible = visible;
        InvalidateMeasure();
    }

    void BuildDailyReward()
    {
        var d = dailyInfo;
        // Hides the card when the info is missing, not ready, or has no rewards, so the indexing
        // below always has at least one entry.
        if (d is not { Ready: true } || d.Rewards.Count == 0) { SetDailyRewardVisible(false); return; }
        var total = d.Rewards.Count;
        // With 7 rewards, Day 0 becomes 1 and Day 9 becomes 7. That keeps d.Rewards[day - 1] in
        // range, and the last day shows the crown instead of the gift.
        var day = Math.Clamp(d.Day, 1, total);  // day 0 reads as starting at the top

        var orb = new Border
        {
            Width = 40, Height = 40,
            Child = Icons.Themed(day == total ? Bedrock.Glyphs.Crown : Bedrock.Glyphs.Gift, Hues.BluemojiGlow, 18, 2),
        };
        orb.Bind(Border.CornerRadiusProperty, orb.GetResourceObservable(Key(Layers.Radius.Md)));
        orb.Bind(Border.BackgroundProperty, orb.GetResourceObservable(Key(Layers.Surface)));

        var title = new TextBlock { Text = Strings.DailyHeader, FontSize = 14, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        var progress = Ui.Classes(new TextBlock
        {
            Text = $"{Strings.DailyDay}{day}{Strings.DailyDayOf}{total}",
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
        }, Role.Muted);
        var text = Ui.Col(6, title, progress);
        text.VerticalAlignment = VerticalAlignment.Center;

        // The claim label names the reward for the clamped day, and the async button runs
        // ClaimRewardAsync.
        var claim = Ui.BtnAsync($"{Strings.DailyClaim}{d.Rewards[day - 1]}", Bedrock.Glyphs.Gift, ClaimRewardAsync, Role.Flat, Role.Accent);
        claim.VerticalAlignment = VerticalAlignment.Center;

        var row = Ui.Cols(Ui.Auto, orb, text, claim);
        row.ColumnSpacing = 14;
        var card = WrapInCard(row, new Thickness(16, 0));
        card.Height = 72;
        dailySlot.Content = card;
        SetDailyRewardVisible(true);
        // Needed as well as the call above, because SetDailyRewardVisible only invalidates when
        // the visibility actually changes, and here the content changed while the card may already
        // be visible.
        InvalidateMeasure();
    }

    // ------------------------------------------------------------------ friends

    /// <summary>Covers every state of the overlay's status, so the empty reads and the
    /// banned/offline text are all this one function's call.</summary>
    void BuildFriendsPanel()
    {
        // Old rows are dropped and the cached size set to -1, so the next LayoutFriendRows call
        // cannot match the cache and applies sizing to the new rows.
        friendRows.Clear();
        lastFriendWidth = -1;
        Control body;
        Control? action = null;
        switch (State.Status)
        {
            case ServicesStatus.NotConfigured:
                body = BuildCenteredText(Strings.FriendsNotConfigured);
                break;
            case ServicesStatus.SignedOut:
                body = BuildCenteredText(Strings.FriendsSignedOut);
                break;
            case ServicesStatus.Connecting:
                var connecting = Ui.Row(8,
                    Ui.Spinner(14),
                    Ui.T(Strings.FriendsConnecting, Role.Body, Role.Flat));
                connecting.HorizontalAlignment = HorizontalAlignment.Center;
                connecting.VerticalAlignment = VerticalAlignment.Center;
                body = connecting;
                break;
            case ServicesStatus.Banned:
                // A status detail, when present, replaces the generic banned text.
                body = BuildCenteredText(State.StatusDetail ?? Strings.FriendsBanned);
                break;
            case ServicesStatus.Offline:
                body = BuildCenteredText(Strings.FriendsOffline);
                break;
            default:
                // Friends with empty names are left out. Those whose presence status equals
                // StringTable.VQ() sort first, then by name within each group.
                var list = State.Friends.Friends
                    .Where(p => p.Name.Length > 0)
                    .OrderBy(p => p.Presence.Status == global::Resources.StringTable.VQ() ? 0 : 1)
                    .ThenBy(p => p.Name)
                    .ToList();
                if (list.Count == 0)
                {
                    // FriendsNone appears only when the source list is empty. If friends exist but
                    // all were filtered out, FriendsNoneOnline appears instead.
                    body = BuildCenteredText(State.Friends.Friends.Count == 0 ? Strings.FriendsNone : Strings.FriendsNoneOnline);
                }
                else
                {
                    var rows = new StackPanel { Margin = new Thickness(-8, 0) };
                    foreach (var person in list)
                    {
                        var row = BuildFriendRow(person);
                        friendRows.Add(row);
                        rows.Children.Add(row);
                    }
                    body = rows;
                    // The header action shows the count of listed friends and opens the friends
                    // page; in every other state action stays null and the header has only its
                    // title.
                    action = BuildActionButton($"{list.Count}{Strings.FriendsAll}", null, () => Nav.Go(Nav.Friends), false);
                }
                break;
        }

        var header = Ui.Cols(Ui.FillAuto, Ui.T(Strings.FriendsTitle, Role.Title), action);
        header.Height = 24;
        var grid = new Grid { RowDefinitions = RowDefinitions.Parse(Ui.HeaderRows), RowSpacing = 12 };
        // The body takes the second grid row under the header, with the rows read from
        // Ui.HeaderRows.
        Grid.SetRow(body, 1);
        grid.Children.Add(header);
        grid.Children.Add(body);
        friendsSlot.Content = WrapInCard(grid, new Thickness(16));
        InvalidateMeasure();
    }

    /// <summary>Shows as many rows as fit the given size, and gives each row an even share of it.</summary>
    void LayoutFriendRows(double available)
    {
        // Skips work when the size moved by less than half a unit or there are no rows.
        if (Math.Abs(lastFriendWidth - available) < 0.5 || friendRows.Count == 0) return;
        lastFriendWidth = available;
        // Takes off 32, 24 and 12, the same figures as twice the 16 card padding, the 24 header
        // height and the 12 row spacing set in BuildFriendsPanel.
        var inner = available - 32 - 24 - 12;
        // Allows one row per 44 units but at least one. For example, available 300 gives inner
        // 232, floor(232/44) = 5, so 5 of 8 friends show.
        var count = Math.Max(1, Math.Min(friendRows.Count, (int)Math.Floor(inner / 44)));
        // Rows share the inner space evenly up to 60. In the example, 232/5 gives 46; with only 2
        // friends, 116 is capped to 60.
        var rowHeight = Math.Min(60, Math.Floor(inner / count));
        for (var i = 0; i < friendRows.Count; i++)
        {
            friendRows[i].IsVisible = i < count;
            friendRows[i].Height = rowHeight;
        }
    }

    Control BuildFriendRow(Person person)
    {
        var context = new PersonRowContext { Person = person };
        // Each row builds the same 32-unit avatar, then overlays the status dot on its
        // bottom-right corner.
        var head = Avatars.Head(context.Person.Uuid, 32, Round(7));
        context.StatusRing = new Ellipse
        {
            Width = 12, Height = 12,
            StrokeThickness = 2.5,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -3, -3),
        };
        // The dot uses the Idle hue when the status equals StringTable.agT() and the Presence hue
        // otherwise; its stroke uses the card colour.
        context.StatusRing.Bind(Shape.FillProperty, context.StatusRing.GetResourceObservable(
            context.Person.Presence.Status == global::Resources.StringTable.agT() ? Key(Hues.Idle) : Key(Hues.Presence)));
        context.StatusRing.Bind(Shape.StrokeProperty, context.StatusRing.GetResourceObservable(Key(Layers.Card)));

        var avatar = new Panel { Width = 32, Height = 32 };
        avatar.Children.Add(head);
        avatar.Children.Add(context.StatusRing);

        var name = new TextBlock { Text = context.Person.Name, FontSize = 13, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        var info = Ui.Col(6, name, BuildPresenceText(context.Person.Presence));
        info.VerticalAlignment = VerticalAlignment.Center;

        // The join button exists only when the status equals StringTable.VQ() and a non-empty
        // server address is known; it is created hidden.
        context.DetailsButton = null;
        if (context.Person.Presence.Status == global::Resources.StringTable.VQ())
        {
            context.Address = context.Person.Presence.Server;
            if (context.Address is { Length: > 0 })
            {
                context.DetailsButton = Ui.Tip(Ui.Btn(Strings.FriendsJoin, null, context.JoinAddress, Role.Flat), Strings.FriendsJoinTip + context.Address);
                context.DetailsButton.VerticalAlignment = VerticalAlignment.Center;
                context.DetailsButton.IsVisible = false;
            }
        }

        // A null DetailsButton passes through to Ui.Cols when there is nothing to join.
        var columns = Ui.Cols(Ui.Auto, avatar, info, context.DetailsButton);
        columns.ColumnSpacing = 12;
        columns.Margin = new Thickness(8, 0);

        var button = Ui.Classes(new Button { Content = columns, VerticalContentAlignment = VerticalAlignment.Center }, Role.ListItem);
        button.Bind(TemplatedControl.CornerRadiusProperty, button.GetResourceObservable(Key(Layers.Radius.Md)));
        // Hover and click go through the PersonRowContext, which holds the person, status dot,
        // address and join button for this row.
        button.PointerEntered += context.OnPointerEntered;
        button.PointerExited += context.OnPointerExited;
        button.Click += context.OnClicked;
        return button;
    }

    /// <summary>Walks from a hit up through its visual parents, looking for a button.</summary>
    static bool IsInsideButton(Visual? of, Visual stop)
    {
        // The stop visual itself is never tested, so only a Button nested inside it counts, not
        // the stop itself.
        for (Visual? at = of; at is not null && at != stop; at = at.GetVisualParent())
            if (at is Button) return true;
        return false;
    }

    static bool IsDescendantOf(Visual? of, Visual ancestor)
    {
        // Also true when of is the ancestor itself, since the walk starts at of.
        for (Visual? at = of; at is not null; at = at.GetVisualParent())
            if (at == ancestor) return true;
        return false;
    }

    /// <summary>The info line: the server in the accent colour while online, how long they've been away while idle.</summary>
    static Control BuildPresenceText(Presence presence)
    {
        var text = Ui.Classes(new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis }, Role.Muted);
        if (presence.Status == global::Resources.StringTable.VQ())
        {
            // Inlines are used here so only the server name can take the bold Bluemoji colour; the
            // generic server label stands in when no name is set.
            text.Inlines!.Add(new Run(Strings.FriendsConnected));
            var server = new Run(presence.Server is { Length: > 0 } named ? named : Strings.FriendsServer) { FontWeight = FontWeight.SemiBold };
            ((TextElement)server).Bind(TextElement.ForegroundProperty, text.GetResourceObservable(Key(Hues.Bluemoji)));
            text.Inlines.Add(server);
        }
        else if (presence.Status == global::Resources.StringTable.agT())
        {
            // A missing Since counts as zero time away and shows the plain idle text.
            var away = presence.Since is { } since ? DateTime.UtcNow - since.ToUniversalTime() : TimeSpan.Zero;
            // Thirty minutes away shows minutes and ninety minutes shows 1 hour, while under a
            // minute or a day or more falls back to the plain idle text.
            text.Text = away.TotalMinutes < 1 ? Strings.FriendsIdle
                : away.TotalHours < 1 ? $"{Strings.FriendsIdleSince}{(int)away.TotalMinutes}{Strings.FriendsIdleMinutes}"
                : away.TotalDays < 1 ? $"{Strings.FriendsIdleSince}{(int)away.TotalHours}{Strings.FriendsIdleHours}"
                : Strings.FriendsIdle;
        }
        else
        {
            text.Text = Strings.PresenceOffline;
        }
        return text;
    }

    // ------------------------------------------------------------------ news

    void BuildServersPanel()
    {
        // Clears the cards, container and cached height so LayoutServerCards works on the new
        // feed.
        layoutControls.Clear();
        linksRow = null;
        lastAvailableHeight = -1;
        Control body;
        // With an error id set and no items, the id is shown as text, and Retry calls
        // OnDataUpdated.
        if (pendingNewsId != null && newsItems == null)
        {
            var retry = Ui.Btn(Strings.NewsRetry, Bedrock.Glyphs.Refresh, OnDataUpdated, Role.Flat);
            retry.HorizontalAlignment = HorizontalAlignment.Center;
            var error = Ui.Col(10, BuildCenteredText(pendingNewsId), retry);
            error.VerticalAlignment = VerticalAlignment.Center;
            body = error;
        }
        else if (newsItems == null)
        {
            // No items yet: without services configured a message shows, otherwise a two-row
            // skeleton at the same 64 height as the cards.
            body = State.Services == null ? BuildCenteredText(Strings.NewsNotConfigured) : Ui.SkeletonList(2, 64);
        }
        else if (newsItems.Count == 0)
        {
            body = BuildCenteredText(Strings.NewsNoNews);
        }
        else
        {
            var panel = new StackPanel { Margin = new Thickness(-8, -6), Spacing = 4 };
            linksRow = panel;
            var shown = 0;
            // Only JSON object entries become cards; other nodes are skipped and do not count
            // toward shown.
            foreach (var item in newsItems.OfType<JsonObject>())
            {
                // The flag is true for the first three cards only, because shown++ yields 0, 1 and
                // 2 before reaching 3.
                var row = BuildCosmeticCard(item, 64, OnDataRefreshed, shown++ < 3);
                layoutControls.Add(row);
                linksRow.Children.Add(row);
            }
            body = linksRow;
        }

        newsBody.Content = WrapInCard(body, new Thickness(16));
        InvalidateMeasure();
    }

    /// <summary>The feed fits the panel with a fixed number of rows from the measured card and
    /// the available height.</summary>
    void LayoutServerCards(double availableHeight)
    {
        // Exits when there is no feed, no cards, or a height change under half a unit.
        if (linksRow == null || layoutControls.Count == 0 || Math.Abs(lastAvailableHeight - availableHeight) < 0.5) return;
        lastAvailableHeight = availableHeight;
        // Measuring the first card with unbounded space gives its natural height, which stands for
        // every card.
        layoutControls[0].Measure(Size.Infinity);
        var cardHeight = layoutControls[0].DesiredSize.Height;
        var innerHeight = availableHeight - 20;
        // Adding the spacing once makes n cards with n-1 gaps fit exactly. A 300 height and a
        // 64-tall card give floor((280 + 4) / (64 + 4)) = 4 rows, never fewer than one.
        var rows = Math.Max(1, Math.Min(layoutControls.Count, (int)Math.Floor((innerHeight + linksRow.Spacing) / (cardHeight + linksRow.Spacing))));
        for (var i = 0; i < layoutControls.Count; i++) layoutControls[i].IsVisible = i < rows;
    }
}
