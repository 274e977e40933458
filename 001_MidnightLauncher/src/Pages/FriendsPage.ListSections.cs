/*
 * Builds the controls for the friends page's list sections from the shared `State`: conversation
 * rows, the party card from pending invites and the current party's JSON, and the incoming,
 * outgoing and blocked lists, along with the conversation and friend context menus. Each builder
 * creates new controls on each call and reads the current collections directly. Row handlers
 * capture their item and the page, so menus and buttons act on the entry they were built for. The
 * page's current `conversation` field decides which conversation row is marked selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AccountSwitching;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using MidnightLauncher.Ui;
using MidnightLauncher.Design;
using Midnight.Launcher.Services;
using Strings = Resources.StringTable;

namespace MidnightLauncher.Pages;

public sealed partial class FriendsPage : Page, IArgumentPage {
    /// <summary>
    /// The avatar sits in a fixed 34x34 panel, so the unread badge, pulled out by negative top and
    /// right margins, overlaps its corner instead of widening the row.
    /// </summary>
    Control BuildConversationItem(Conversation c) {
        var avatar = new Panel { Width = 34, Height = 34, Children = { BuildAvatar(c.Name, 34) } };
        if (c.Unread > 0) {
            var badge = Ui.Ui.Badge(c.Unread, true);
            badge.Margin = new(0, -8, -8, 0);
            avatar.Children.Add(badge);
        }
        var title = GetConversationTitle(c);
        // The preview starts with "you" when the sender's UUID equals the signed-in services
        // user's, and otherwise with the sender name plus a separator. Image messages show the
        // image label instead of their body, and a conversation with no last message shows the
        // no-messages text.
        var last = c.LastMessage is { } m ? $"{(m.Sender.Uuid == State.ServicesUser?.Uuid ? Strings.You() : m.Sender.Name + Strings.SenderSeparator())}{(m.Kind == Strings.ImageKind() ? Strings.Image() : m.Body)}" : Strings.NoMessages();
        var info = Ui.Ui.Col(2,
            new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
            Ui.Ui.Classes(new TextBlock { Text = last, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis }, Strings.Muted));
        info.VerticalAlignment = VerticalAlignment.Center;
        var kebab = Ui.Ui.IconBtn(Strings.EllipsisVertical(), Strings.Actions(), null, [Strings.Sm(), Strings.Ghost()]);
        // Marking the click handled keeps it from bubbling to the enclosing row button, so the
        // kebab opens the menu without also switching conversation.
        kebab.Click += (_, e) => { ShowConversationMenu(c, kebab); e.Handled = true; };
        var content = Ui.Ui.Cols(Strings.RowColumns(), avatar, info, kebab);
        content.ColumnSpacing = 12;
        content.Margin = new(8, 7);
        var button = Ui.Ui.Classes(new Button { Content = content }, Strings.Row());
        // Rows are matched by Id, not by reference, so a freshly rebuilt row is still highlighted
        // for the current conversation.
        if (c.Id == conversation?.Id) button.Classes.Add(Strings.Selected());
        button.ContextRequested += (_, _) => ShowConversationMenu(c, button);
        button.Click += (_, _) => SetConversation(c);
        return button;
    }

    /// <summary>
    /// The menu is rebuilt on every opening, and the local Item helper appends in call order, so
    /// the order of the calls below is the order of the menu.
    /// </summary>
    void ShowConversationMenu(Conversation c, Control target) {
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        Item(Strings.OpenChat(), Strings.MessageIcon(), () => SetConversation(c));
        // Copies the UUID of the first member who isn't the signed-in user, or an empty string
        // when there is no such member.
        Item(Strings.CopyPlayerId(), Strings.UserIcon(), () => TextMenus.Copy(target, FindOtherMember(c)?.Uuid ?? Strings.Empty()));
        menu.Items.Add(new Separator());
        // Clan conversations get the leave-team label and others the delete label, but both run
        // LeaveConversationAsync. The task is discarded, so the click returns at once.
        Item(c.Clan ? Strings.LeaveTeam() : Strings.DeleteChat(), Strings.TrashIcon(), () => _ = LeaveConversationAsync(c), true);
        menu.ShowAt(target);

        void Item(string label, string icon, Action action, bool danger = false) {
            var item = new MenuItem { Header = label, Icon = Ui.Icons.Themed(icon, Strings.White(), 16, 2) };
            if (danger) item.Classes.Add(Strings.Danger());
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
    }

    /// <summary>
    /// Yields the value only when the node exists and the key holds a value readable as a string. A
    /// null node, a missing key or a non-string value all give an empty string, so callers never
    /// see null.
    /// </summary>
    static string GetJsonString(JsonNode? n, string key) => n?[key] is JsonValue v && v.TryGetValue<string>(out var value) ? value : Strings.Empty();

    // --- Party

    Control? BuildPartySection() {
        // Invites are listed first, then the current party. ToList iterates a snapshot, so later
        // changes to the invite collection don't affect this loop.
        var stack = Ui.Ui.Col(8);
        foreach (var n in State.PartyInvites.ToList()) {
            // The invite's keys are the ones AppState reads when the invite arrives.
            var who = GetJsonString(n[Strings.lH()], Strings.aN());
            // A missing flag counts as false. The flag picks Join versus Details for the accept
            // button and the matching subtitle.
            var started = n[Names.Party]?[Strings.VT()]?.GetValue<bool>() ?? false;
            // Both accept and decline report any error; the invite row goes once the answer is in.
            var decisions = Ui.Ui.BtnAsync(started ? Strings.Join() : Strings.Details(), null, () => AnswerInviteAsync(n, true), [Strings.Sm(), Strings.Solid()]);
            var decline = Ui.Ui.BtnAsync(Strings.Decline(), null, () => AnswerInviteAsync(n, false), [Strings.Sm()]);
            var row = Ui.Ui.Cols(Strings.RowColumns(),
                Head(GetJsonString(n[Strings.lH()], Strings.aK()), 30),
                Ui.Ui.Col(2, Ui.Ui.Text(who, Strings.Strong()), Ui.Ui.Text(started ? Strings.ByYour() : Strings.WantsToJoinYourParty(), Strings.OnAccent(), Strings.Sm())),
                Ui.Ui.Row(4, decisions, decline));
            row.ColumnSpacing = 10;
            stack.Children.Add(row);
        }
        if (State.Party is { } party) {
            // The same flag switches the party action and the header. The member count only
            // appears when it is false; for example, three members show the members label followed
            // by 3.
            var started = party[Strings.VT()]?.GetValue<bool>() ?? false;
            var leader = GetJsonString(party, Strings.LeaderKey());
            // A missing or non-array members value becomes an empty array, so no member rows are
            // built and the count reads 0.
            var members = party[Strings.MembersKey()] as JsonArray ?? new JsonArray();
            // With no signed-in user, `me` is an empty string, which also equals the leader value
            // of a party that has no leader key.
            var me = State.ServicesUser?.Uuid ?? Strings.Empty();
            var meLeader = leader == me;
            var action = Ui.Ui.BtnAsync(started ? Strings.CloseParty() : Strings.Leave(), null, LeavePartyAsync, [Strings.Sm()]);
            var headTitle = ActionExtensions.Apply(
                Ui.Ui.Text(started ? Strings.OtherUsersCanInviteToTheParty() : $"{Strings.Members()}{members.Count}", Strings.Title()),
                t => t.VerticalAlignment = VerticalAlignment.Center);
            stack.Children.Add(Ui.Ui.Cols(Strings.HeaderColumns(), headTitle, action));
            foreach (var m in members) {
                var id = GetJsonString(m, Strings.aK());
                var name = GetJsonString(m, Strings.aN());
                // The leader's row gets a tag. For the leader viewing someone else while the flag
                // is false, that slot is replaced by the two action buttons, so the leader's own
                // row keeps its tag.
                Control? badge = id == leader ? Ui.Ui.Tag(Strings.Leader()) : null;
                if (meLeader && id != me && !started) {
                    // One handler object per member carries that member's id and a context
                    // pointing back to this page, so both buttons act on the right member.
                    var member = new JoinPartyHandler { partyId = id, joiner = new FriendsViewContext { Page = this } };
                    badge = Ui.Ui.Row(4,
                        Ui.Ui.BtnAsync(Strings.Promote(), null, member.JoinPartyAsync, [Strings.Sm(), Strings.Ghost()]),
                        Ui.Ui.IconBtnAsync(Strings.XIcon(), Strings.Kick(), member.JoinPartyTrackedAsync, [Strings.Sm(), Strings.Ghost()]));
                }
                var row = Ui.Ui.Cols(Strings.RowColumns(),
                    Head(id, 24),
                    ActionExtensions.Apply(Ui.Ui.Text(name), t => t.VerticalAlignment = VerticalAlignment.Center),
                    badge);
                row.ColumnSpacing = 8;
                row.MinHeight = 26;
                stack.Children.Add(row);
            }
            // The join-server button is only offered to non-leaders, and only when the party
            // carries a non-empty server string. The join task is discarded.
            if (!meLeader) {
                var server = GetJsonString(party, Strings.en());
                if (server is { Length: > 0 }) {
                    var joinBtn = Ui.Ui.Btn(Strings.JoinServer() + server, Strings.LogoIcon(), () => _ = Play.JoinAsync(server), [Strings.Sm(), Strings.Primary()]);
                    stack.Children.Add(ActionExtensions.Apply(joinBtn, b => b.HorizontalAlignment = HorizontalAlignment.Stretch));
                }
            }
            stack.Children.Add(Ui.Ui.Paragraph(Strings.AlreadyDownloadedTheServersYouPartyMembersAre(), Strings.Muted, Strings.Sm()));
        }
        // Returns null when neither invites nor a party added anything, so no empty card is shown.
        // Otherwise the stack is wrapped in a card with a 10-unit bottom margin.
        return stack.Children.Count == 0 ? null : Ui.Ui.Margin(Ui.Ui.Card(stack, 12, Strings.Tile()), 0, 0, 0, 10);
    }

    void ShowFriendMenu(Person p, Control target) {
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        Item(Strings.OpenChat(), Strings.MessageIcon(), () => RefreshByIdAsync(p.Uuid));

        // Joining is offered only when the presence status equals the playing label and a
        // non-empty server is set.
        if (p.Presence.Status == Strings.Playing()) {
            var server = p.Presence.Server;
            if (server is { Length: > 0 }) Item(Strings.JoinVar() + server, Strings.LogoIcon(), () => Play.JoinAsync(server));
        }
        Item(Strings.AddAsFriend(), Strings.Server(), () => RunWithStatusAsync(() => Client!.SendFriendRequestAsync(p.Uuid)));
        // The party items are hidden when this person's UUID already appears among the current
        // party's members. With no party, or no members array, they are shown.
        if (!(State.Party?[Strings.MembersKey()] is JsonArray pm
            && pm.Any(n => GetJsonString(n, Strings.aK()) == p.Uuid))) {
            Item(Strings.InviteToTheParty(), Strings.UserIcon(), async () => {
                // A successful invite returns party data that replaces the party state. A
                // ServicesException becomes a toast, and other exceptions aren't caught here.
                try { State.PartyIs(await Client!.PartyInviteAsync(p.Uuid, true)); }
                catch (ServicesException e) { State.Toast(e.Message, Strings.Bl()); }
            });
            // The current party's id, under the key AppState reads it by.
            Item(Strings.OtherUsersCanInviteToTheParty(), Strings.FlagIcon(),
                async () => TextMenus.Copy(target, State.Party?["id"]?.ToString() ?? Strings.Empty()));
        }

        menu.Items.Add(new Separator());
        Item(Strings.RemoveFriend(), Strings.RemoveIcon(), () => RemoveFriendAsync(p.Uuid, p.Name), true);
        Item(Strings.Block(), Strings.BlockIcon(), () => UpdateFriendAsync(p, false), true);
        Item(Strings.ReportPlayer(), Strings.ReportIcon(), () => EditMessageAsync(p.Uuid, Strings.GenericReport(p.Name), p.Name), true);
        menu.ShowAt(target);

        // Unlike the conversation menu's helper, this one takes a task-returning action and awaits
        // it inside the click handler.
        void Item(string label, string icon, Func<Task> action, bool danger = false) {
            var item = new MenuItem { Header = label, Icon = Ui.Icons.Themed(icon, Strings.White(), 16, 2) };
            if (danger) item.Classes.Add(Strings.Danger());
            item.Click += async (_, _) => await action();
            menu.Items.Add(item);
        }
    }

    /// <summary>
    /// Uses the first character of the trimmed name, uppercased. Example: " bob" gives "B". An
    /// empty name, or a first character that is neither a letter nor a digit, falls back to the
    /// user icon.
    /// </summary>
    static Control BuildAvatar(string name, double size) {
        var letter = string.IsNullOrWhiteSpace(name) ? Strings.Empty() : name.Trim()[..1].ToUpperInvariant();
        Control glyph = letter.Length > 0 && char.IsLetterOrDigit(letter[0])
            ? Ui.Ui.Classes(new TextBlock { Text = letter, FontSize = size * .42, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, Strings.OnAccent())
            : Ui.Icons.Themed(Strings.UserIcon(), Strings.White(), size * .45, 2);
        // Sizes scale with the avatar. At 34 the letter is 14.28 points, the icon 15.3, and the
        // corner radius Math.Round(6.8) = 7.
        return Ui.Ui.Classes(new Border { Width = size, Height = size, CornerRadius = Tokens.Radius(Math.Round(size * .2)), Child = glyph }, Strings.Tile());
    }

    static Control BuildFriendRow(Control avatar, string name, string? line, Control actions) {
        var title = new TextBlock { Text = name, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        var info = Ui.Ui.Col(2, title,
            line != null ? Ui.Ui.Classes(new TextBlock { Text = line, TextTrimming = TextTrimming.CharacterEllipsis }, Strings.Muted, Strings.Sm()) : null);
        info.VerticalAlignment = VerticalAlignment.Center;
        var content = Ui.Ui.Cols(Strings.RowColumns(), avatar, info, actions);
        content.ColumnSpacing = 12;
        // The minimum height matches the 34-unit avatars the callers pass, so rows keep one height
        // whether or not a second line is present.
        content.MinHeight = 34;
        content.Margin = new(8, 7);
        return content;
    }

    static Control BuildSectionHeader(string text) => Ui.Ui.Margin(Ui.Ui.Text(text, Strings.Muted, Strings.Sm()), 8, 8, 8, 2);

    // --- Requests

    Control BuildRequestsSection() {
        var stack = Ui.Ui.Col(2);
        // Sub-headers appear only when both lists have entries. The header then names the group,
        // so each line is just the relative time; otherwise the time carries a received or sent
        // prefix. Example: two incoming and none outgoing give no headers and prefixed lines.
        var both = State.Friends.Incoming.Count > 0 && State.Friends.Outgoing.Count > 0;
        if (both) stack.Children.Add(BuildSectionHeader(Strings.Received()));
        foreach (var r in State.Friends.Incoming) {
            // Each request gets its own context object holding the request and the page, so the
            // accept and refuse buttons confirm against that request.
            var request = new FriendRequestContext { request = r, page = this };
            var actions = Ui.Ui.Row(6,
                Ui.Ui.IconBtn(Strings.CheckIcon(), Strings.Accept(), request.ConfirmAccept, [Strings.Sm(), Strings.Primary()]),
                Ui.Ui.IconBtn(Strings.XIcon(), Strings.Refuse(), request.ConfirmDecline, [Strings.Sm()]));
            stack.Children.Add(BuildFriendRow(Head(r.Uuid, 34), r.Name, both ? Ui.Ui.Ago(r.CreatedAt) : Strings.ReceivedAgo() + Ui.Ui.Ago(r.CreatedAt), actions));
        }
        if (both) stack.Children.Add(BuildSectionHeader(Strings.Sent()));
        foreach (var r in State.Friends.Outgoing) {
            var cancel = Ui.Ui.Btn(Strings.CancelVar(), null, new CancelRequestContext { request = r, page = this }.ConfirmCancel, [Strings.Sm()]);
            stack.Children.Add(BuildFriendRow(Head(r.Uuid, 34), r.Name, both ? Ui.Ui.Ago(r.CreatedAt) : Strings.SentAgo() + Ui.Ui.Ago(r.CreatedAt), cancel));
        }
        // The empty state appears only when both lists are empty, so a lone header can't show
        // without rows.
        if (State.Friends.Incoming.Count + State.Friends.Outgoing.Count == 0) stack.Children.Add(Ui.Ui.Margin(Ui.Ui.State(Strings.InboxIcon(), Strings.NoRequests(), Strings.NoRequestsDetail()), 0, 24, 0, 0));
        return stack;
    }

    // --- Blocked

    Control BuildBlockedSection() {
        var stack = Ui.Ui.Col(2);
        foreach (var u in State.Friends.Blocked) {
            var unblock = Ui.Ui.Btn(Strings.UnlockVar(), null, new BlockedUserContext { user = u, page = this }.ConfirmUnblock, [Strings.Sm()]);
            stack.Children.Add(BuildFriendRow(Head(u.Uuid, 34), u.Name, null, unblock));
        }
        // Only blocked rows are added above, so a child count of zero means the blocked list is
        // empty.
        if (stack.Children.Count == 0) stack.Children.Add(Ui.Ui.Margin(Ui.Ui.State(Strings.BlockIcon(), Strings.NobodyIsBlocked(), Strings.IfYouBlockSomeoneTheyLlAppearHere()), 0, 24, 0, 0));
        return stack;
    }

    /// <summary>
    /// Picks the first member whose UUID differs from the signed-in user's, or null when there is
    /// no such member.
    /// </summary>
    Member? FindOtherMember(Conversation c) => c.Members.FirstOrDefault(m => m.Uuid != State.ServicesUser?.Uuid);
    /// <summary>
    /// Group conversations use their own name, falling back to the team label; other conversations
    /// use the other member's name, falling back to the account label.
    /// </summary>
    string GetConversationTitle(Conversation c) => c.Kind == Strings.eV() ? c.Name ?? Strings.Team() : FindOtherMember(c)?.Name ?? Strings.Account();
}
