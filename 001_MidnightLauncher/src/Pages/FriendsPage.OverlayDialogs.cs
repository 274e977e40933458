using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using MidnightLauncher.Ui;
using Midnight.Launcher.Services;
using Resources;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json.Nodes;

namespace MidnightLauncher.Pages;

using Ui = MidnightLauncher.Ui.Ui;

public sealed partial class FriendsPage : Page, IArgumentPage
{
#if REPEAT // Left out: adding a member is AddMemberContext.PrepareAsync in FriendsPage.GroupMembers (invite, then the open member list is rebuilt).
    private sealed partial class AddMemberContext
    {
        internal async Task PrepareAsync()
        {
            // Picks the candidate at the selector's current index, so Candidates and
            // FriendSelector must list the same people in the same order; with nothing selected
            // the index is -1 and the lookup throws.
            Owner.Owner.conversation = await Owner.Owner.Client.AddMemberAsync(Owner.Conversation.Id,
                Candidates[FriendSelector.SelectedIndex].Uuid);
        }
    }
#endif

    private sealed class PersonFilter
    {
        public Person Target = null!;

        /// <summary>
        /// Compares by Uuid only, so any member whose Uuid differs from Target counts as another
        /// member.
        /// </summary>
        internal bool IsOtherMember(Member member) => member.Uuid != Target.Uuid;
    }

    async Task ShowSearchAsync()
    {
        var context = new SearchBoxContext();
        context.page = this;
        var (head, search) = Ui.Search(StringTable.Cx());
        context.searchBox = search;
        context.searchBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        context.resultsPanel = Ui.Col(4);
        context.resultsPanel.MinHeight = 120;
        context.resultsPanel.Children.Add(Ui.Text(StringTable.aQB(), StringTable.E(), StringTable.F()));
        context.debounceTimer = null;
        context.searchBox.TextChanged += context.OnSearchTextChanged;

        await Overlay.Show(StringTable.agL(), Ui.Col(12, head, context.resultsPanel),
            (StringTable.gj(), StringTable.FQ(), StringTable.bF()));
    }

    async Task ShowGroupDetailsAsync(Conversation newConversation)
    {
        var details = new GroupDetailsState();
        details.Conversation = newConversation;
        details.Owner = this;
        // With no signed-in account, or when the account is not a member, no member matches and
        // the fallback role from the next line applies.
        var member = details.Conversation.Members.FirstOrDefault(i => i.Uuid == State.ServicesUser?.Uuid);
        details.CurrentUserRole = member?.Role ?? StringTable.apz();
        var role = details.CurrentUserRole;
        // Only these two roles may rename the group or add members; for anyone else, the button
        // row built below holds only the delete button.
        details.CanManage = role == StringTable.aps() || role == StringTable.apT();
        details.MembersPanel = Ui.Col(4);
        details.StatusCallback = null;
        // Builds the member list before the overlay opens, so the panel already has content when
        // the overlay is first shown.
        details.RebuildMemberList();
        var changeNameBtn = Ui.BtnAsync(StringTable.Nr(), StringTable.Jr(), details.PromptRenameAsync);
        var addMemberButton = Ui.BtnAsync(StringTable.agL(), StringTable.l(), details.ShowAddMemberAsync);
        var deleteButton = Ui.BtnAsync(details.Conversation.Clan ? StringTable.aHA() : StringTable.agz(),
            StringTable.Jm(), () => LeaveConversationAsync(details.Conversation), StringTable.bD());
        var bottomRow = Ui.Row(8, details.CanManage ? changeNameBtn : null, details.CanManage ? addMemberButton : null, deleteButton);

        await Overlay.ShowCore(details.Conversation.Name ?? StringTable.aHo(), Ui.Col(12, 
            new ScrollViewer { Content = details.MembersPanel, MaxHeight = 300 }, 
            bottomRow), details.SetStatusCallback, (StringTable.gj(), StringTable.FQ(), StringTable.bF()));
    }

    async Task OpenDirectConversationAsync(Person member)
    {
        var filter = await Page.Overlay.Prompt(StringTable.aQD() + member.Name, StringTable.aQd(),
            member.Presence.Server ?? StringTable.O(), StringTable.aQE(), 255);

        if (filter != null)
            try
            {
                var newConversation = await Client.OpenDirectAsync(member.Uuid);
                // Switches only when the opened conversation differs from the current one, and
                // prefers the copy already kept in State so existing state is reused.
                if (conversation?.Id != newConversation.Id)
                    SetConversation(Page.State.Conversations.FirstOrDefault(i => i.Id == newConversation.Id) ?? newConversation);
                // The message is sent only after the prompt returns text; cancelling the prompt
                // leaves the conversation untouched.
                await SendMessageAsync(newConversation, StringTable.O(), filter, null);
            }
            catch (ServicesException e)
            {
                State.Toast(e.Message, StringTable.Bl());
            }
    }

    async Task RemoveFriendAsync(string friendUuid, string friendName)
    {
        var removal = new BlockUserContext();
        removal.Owner = this;
        removal.UserId = friendUuid;
        if (!await Page.Overlay.Confirm(StringTable.aQb() + friendName,
                friendName + StringTable.aQC(), StringTable.aHi(), true)) return;
        await RunWithStatusAsync(() => Client!.RemoveFriendAsync(removal.UserId), friendName + StringTable.aQc());
        // Clears the open conversation only when the removed person is its other member, so an
        // unrelated chat stays open.
        if (conversation != null && FindOtherMember(conversation)?.Uuid == removal.UserId)
        {
            conversation = null;
            Render();
        }
    }
    
    async Task RunWithStatusAsync(Func<Task> action, string? okMessage = null)
    {
        try
        {
            await action();
            if (okMessage != null) State.Toast(okMessage, StringTable.aQ());
        }
        catch (ServicesException e)
        {
            State.Toast(e.Message, StringTable.Bl());
        }
        // Runs after both success and a handled failure, so the friends data is reloaded either
        // way; exceptions other than ServicesException skip it.
        await Page.State.RefreshSocialAsync();
    }
    
}
