using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Midnight.Launcher.Services;
using Resources;

namespace MidnightLauncher.Pages;

// The friends page's missing parts: the state its list builders and menus capture, its sort keys and the few
// helpers the chat pane calls.
public sealed partial class FriendsPage
{
    /// <summary>The list column follows the page width: 360 from 1400, 320 from 1180, 300 below.</summary>
    private sealed class ColumnResizer
    {
        public Grid ColumnGrid;

        internal void OnSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            double width = e.NewSize.Width >= 1400 ? 360 : e.NewSize.Width >= 1180 ? 320 : 300;
            if (Math.Abs(ColumnGrid.ColumnDefinitions[0].Width.Value - width) > 0.5)
                ColumnGrid.ColumnDefinitions[0].Width = new GridLength(width);
        }
    }

    /// <summary>One build of the friends list: its scroll state and the header's buttons.</summary>
    private sealed class FriendsViewContext
    {
        public FriendsPage Page;
        public Vector Offset;
        public ScrollViewer Scroll;

        internal void ReloadPage() => _ = Page.ShowSearchAsync();
        internal void LoadMore() => _ = Page.LoadAsync();
        internal void ScrollToTop() => _ = Page.CreateGroupAsync();
    }

    private sealed class FilterSetter
    {
        public FriendsViewContext context;
        public string text;

        internal void ApplyFilter()
        {
            context.Page.selectedSection = text;
            context.Page.BuildFriendsView();
        }
    }

    /// <summary>Puts the kept offset back once the new list has an extent, then lets go.</summary>
    private sealed class OffsetRestoreHandler
    {
        public FriendsViewContext context;
        public EventHandler handler;

        internal void OnLayoutUpdated(object? sender, EventArgs e)
        {
            context.Scroll.LayoutUpdated -= handler;
            context.Scroll.Offset = context.Offset;
        }
    }

    /// <summary>Friends' unread direct conversations, by the friend's uuid.</summary>
    private sealed class ConversationContext
    {
        public FriendsPage page;
        public Dictionary<string, Conversation> conversations;

        internal bool HasNoConversation(Person p) => !conversations.ContainsKey(p.Uuid);
        internal DateTime LastUpdated(Person p) => conversations.TryGetValue(p.Uuid, out var c) ? c.UpdatedAt : DateTime.MinValue;
        internal void Refresh() => _ = page.ShowSearchAsync();
    }

    /// <summary>A friend's row: the more button and a right click open the friend menu, a click opens the chat.</summary>
    private sealed class PersonMenuHandlers
    {
        public FriendsPage Page;
        public Person Person;
        public Button firstButton;
        public Button secondButton;

        internal void OnClick(object? sender, RoutedEventArgs e)
        {
            // Handled, so the click does not also reach the row and open the chat.
            e.Handled = true;
            Page.ShowFriendMenu(Person, firstButton);
        }

        internal void OnContextRequested(object? sender, ContextRequestedEventArgs e)
        {
            e.Handled = true;
            Page.ShowFriendMenu(Person, secondButton);
        }

        internal void OnButtonClicked(object? sender, RoutedEventArgs e) => _ = Page.RefreshByIdAsync(Person.Uuid);
    }

    private sealed partial class JoinPartyHandler
    {
        /// <summary>The party member the leader acts on.</summary>
        public string partyId;
        public FriendsViewContext joiner;
    }

    /// <summary>The sort keys, filters and actions the page's queries and buttons share.</summary>
    private sealed class DelegateCache
    {
        public static readonly DelegateCache Instance = new();
        public static Func<Member, int>? MemberRoleRank;
        public static Func<Member, string>? MemberDisplayName;
        public static Func<Person, string>? PersonLabel;

        /// <summary>Playing first, then online, then away, then everyone else.</summary>
        internal int PresenceRank(Person p) =>
            p.Presence.Status == StringTable.ags() ? 0 : p.Presence.Status == StringTable.VQ() ? 1 : p.Presence.Status == StringTable.agT() ? 2 : 3;

        internal bool IsOnlinePresence(Person p) => PresenceRank(p) < 3;
        internal string PersonName(Person p) => p.Name;
        internal string PersonFullName(Person p) => p.Name;

        /// <summary>Groups and clans; direct chats show under the friend instead.</summary>
        internal bool IsChannel(Conversation c) => c.Kind != StringTable.agW() || c.Clan;

        internal int RowIndexOf((int Tier, DateTime Since, int Order, Control Row) r) => r.Tier;
        internal DateTime RowTimeOf((int Tier, DateTime Since, int Order, Control Row) r) => r.Since;
        internal int RowColumnOf((int Tier, DateTime Since, int Order, Control Row) r) => r.Order;
        internal bool IsOtherUser(UserRef u) => u.Uuid != App.State.ServicesUser?.Uuid;
        internal void AlignTextBottom(TextBlock t) => t.VerticalAlignment = VerticalAlignment.Center;

        /// <summary>Owner first, then admins, then members.</summary>
        internal int MemberRoleIndex(Member m) => m.Role == StringTable.RoleOwner() ? 0 : m.Role == StringTable.RoleAdmin() ? 1 : 2;
        internal string MemberName(Member m) => m.Name;

        internal void ConnectAppAction() => _ = App.State.ConnectAsync();
        internal void ConnectPageAction() => _ = App.State.ConnectAsync();
        internal void AddMicrosoftAction() => _ = AccountMenu.AddMicrosoftAsync();
    }

    /// <summary>Sent and not failed.</summary>
    private static bool IsSettled(Message m) => !m.Pending && m.Error == null;

    private static bool IsFromOthers(Message m) => m.Sender.Uuid != App.State.ServicesUser?.Uuid;

    /// <summary>Tab completes the word before the caret to the name of a chat member whose name starts with it.</summary>
    private void SuggestDisplayName()
    {
        if (messageInput is not { } box || conversation is null) return;
        var text = box.Text ?? "";
        int caret = Math.Clamp(box.CaretIndex, 0, text.Length);
        int start = text.LastIndexOf(' ', Math.Max(0, caret - 1)) + 1;
        var word = text[start..caret];
        if (word.Length == 0) return;
        var name = conversation.Members.Select(m => m.Name).FirstOrDefault(n => n.StartsWith(word, StringComparison.OrdinalIgnoreCase));
        if (name == null) return;
        box.Text = text[..start] + name + " " + text[caret..];
        box.CaretIndex = start + name.Length + 1;
    }

    /// <summary>Answers a party invite: it leaves the list either way, and an accepted invite's party becomes the current one.</summary>
    private async Task AnswerInviteAsync(JsonNode invite, bool accept)
    {
        if (Client is not { } client) return;
        try
        {
            var party = await client.PartyInviteAsync(GetJsonString(invite[StringTable.lH()], StringTable.aK()), accept);
            State.PartyInvites.Remove(invite);
            State.PartyIs(accept ? party : State.Party);
        }
        catch (ServicesException e) { State.Toast(e.Message, StringTable.Bl()); }
    }
}
