/*
 * Provides the friends page's handlers for social actions: sending a friend request, blocking and
 * reporting users, matching conversations by id, and managing a group conversation's members.
 * GroupDetailsState holds the conversation being shown and rebuilds a panel of member rows. Each
 * row gets its own MemberActionContext, whose buttons call the client and then redraw the list
 * from the updated conversation. The rename and invite flows prompt through the overlay, run the
 * client call through RunWithStatusAsync, and then re-render the whole page. ServicesException
 * failures from role changes and removals are shown as error toasts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Midnight.Launcher.Services;
using MidnightLauncher.Ui;
using Resources;
using static MidnightLauncher.Ui.Ui;

namespace MidnightLauncher.Pages;

public sealed partial class FriendsPage : Page, IArgumentPage
{
    private sealed partial class FriendRequestHandler
    {
        internal async void OnSendFriendRequestClicked(object sender, RoutedEventArgs e)
        {
            // Disabling the button first blocks a second send while the request is in flight. It
            // is re-enabled only if the send fails.
            actionButton.IsEnabled = false;
            try
            {
                await userContext.searchContext.page.Client.SendFriendRequestAsync(userContext.user.Uuid, CancellationToken.None);
                actionButton.Content = Text(StringTable.RequestSent());
                // A failed refresh after a successful send is ignored, so the button stays
                // disabled and the label still reads as sent.
                try
                {
                    await Page.State.RefreshSocialAsync();
                }
                catch (Exception)
                {
                }
            }
            catch (Exception ex)
            {
                // Only a failed send gets here, so the button is re-enabled for a retry and the
                // exception message is shown as an error toast.
                actionButton.IsEnabled = true;
                Page.State.Toast(ex.Message, StringTable.Error(), null);
            }
        }
    }

    private sealed class BlockUserContext
    {
        public FriendsPage Owner;
        public string UserId;

        /// <summary>
        /// The call uses CancellationToken.None, so the block cannot be cancelled once started. The
        /// task is returned so the caller can await it.
        /// </summary>
        internal Task BlockUserAsync()
        {
            return Owner.Client.BlockAsync(UserId, CancellationToken.None);
        }
    }

    private sealed class ReportUserContext
    {
        public FriendsPage Owner;
        public string ReportedUserId;
        public string Category;
        public string Reason;
        public TextBox DetailsBox;

        internal Task SubmitReportAsync()
        {
            // DetailsBox.Text is read when the report is submitted, not when this context is
            // built, so later edits to the box are included.
            return Owner.Client.ReportAsync(ReportedUserId, Category, Reason, DetailsBox.Text, CancellationToken.None);
        }
    }

    private sealed class ConversationLookup
    {
        public Conversation TargetConversation;

        internal bool IsSameConversation(Conversation other)
        {
            // Conversations are matched by Id alone, so two different objects for the same
            // conversation count as equal.
            return other.Id == TargetConversation.Id;
        }
    }

    private sealed class ConversationSelectFilter
    {
        public Conversation TargetConversation;

        internal bool IsSameConversation(Conversation other)
        {
            // Same id-only match as ConversationLookup, used when choosing a conversation to
            // select.
            return other.Id == TargetConversation.Id;
        }
    }

    private sealed class GroupDetailsState
    {
        public StackPanel MembersPanel;
        public Conversation Conversation;
        public string CurrentUserRole;
        public FriendsPage Owner;
        public bool CanManage;
        public Action<string> StatusCallback;
        /// <summary>
        /// Left null until ShowAddMemberAsync first needs it, at which point it is set to
        /// IsNotInConversation.
        /// </summary>
        public Func<Person, bool> FriendPredicate;

        internal void RebuildMemberList()
        {
            MembersPanel.Children.Clear();
            // Rows are ordered by role rank, then by display name. The ??= builds each sort
            // delegate once and keeps it in a static cache field for later rebuilds.
            foreach (var entry in Conversation.Members
                         .OrderBy(DelegateCache.MemberRoleRank ??= DelegateCache.Instance.MemberRoleIndex)
                         .ThenBy(DelegateCache.MemberDisplayName ??= DelegateCache.Instance.MemberName))
            {
                var item = new MemberActionContext { Owner = this, Member = entry };
                var actions = Row(4);
                // If there is no ServicesUser, the right side is null and rows are not marked as
                // self.
                var isSelf = item.Member.Uuid == Page.State.ServicesUser?.Uuid;

                // Only an owner gets a role toggle, and never on their own row. Admins see the
                // downgrade label; everyone else sees upgrade.
                if (CurrentUserRole == StringTable.RoleOwner() && !isSelf)
                    actions.Children.Add(BtnAsync(item.Member.Role == StringTable.RoleAdmin() ? StringTable.RoleDowngrade() : StringTable.RoleUpgrade(), null, item.ChangeRoleAsync, StringTable.Plain()));
                if (CanManage && !isSelf && item.Member.Role != StringTable.RoleOwner())
                {
                    // A manager who is not the owner can kick only plain members. The owner can
                    // also kick admins. Nobody can kick an owner or themselves.
                    if (CurrentUserRole == StringTable.RoleOwner() || item.Member.Role == StringTable.RoleMember())
                        actions.Children.Add(IconBtnAsync(StringTable.KickIcon(), StringTable.Kick(), item.RemoveMemberAsync, StringTable.Plain(), StringTable.Danger()));
                }

                // Plain members get no tag. Owners are tagged in the primary style, and other
                // roles get an unstyled tag.
                var role = item.Member.Role == StringTable.RoleMember() ? null : Tag(Title(item.Member.Role), item.Member.Role == StringTable.RoleOwner() ? StringTable.Primary() : null);
                var memberText = Row(8, Text(isSelf ? item.Member.Name + StringTable.RoleSelf() : item.Member.Name, StringTable.Normal()), role);
                foreach (var child in memberText.Children)
                    child.VerticalAlignment = VerticalAlignment.Center;
                memberText.VerticalAlignment = VerticalAlignment.Center;
                var row = Cols(StringTable.RowColumns(), new Control[] { Head(item.Member.Uuid, 28), memberText, actions });
                row.ColumnSpacing = 12;
                row.MinHeight = 36;
                MembersPanel.Children.Add(row);
            }
        }

        internal async Task PromptRenameAsync()
        {
            var rename = new RenameGroupContext { Owner = this };
            StatusCallback?.Invoke(StringTable.GetString4670());
            // A null result means the prompt was dismissed, and the method returns without
            // renaming.
            rename.NewName = await Page.Overlay.Prompt(StringTable.GetString4671(), StringTable.GroupNameLabel(), Conversation.Name ?? StringTable.Default(), StringTable.RenameAction(), 32);
            if (rename.NewName == null) return;
            // RenameAsync stores the returned conversation on the page, and Render then redraws
            // the page from it.
            await Owner.RunWithStatusAsync(rename.RenameAsync, null);
            Owner.Render();
        }

        internal async Task ShowAddMemberAsync()
        {
            var add = new AddMemberContext { Owner = this };
            StatusCallback?.Invoke(StringTable.InviteMembers());
            // Candidates are friends who are not already members. With none left, a toast is shown
            // and no dialog opens.
            add.Candidates = Page.State.Friends.Friends.Where(FriendPredicate ??= IsNotInConversation).ToList();
            if (add.Candidates.Count == 0)
            {
                Page.State.Toast(StringTable.GetString4672(), StringTable.Neutral(), null);
                return;
            }
            add.FriendSelector = new ComboBox
            {
                ItemsSource = add.Candidates.Select(DelegateCache.PersonLabel ??= DelegateCache.Instance.PersonFullName).ToList(),
                SelectedIndex = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var choice = await Page.Overlay.Show(StringTable.GetString4673() + Conversation.Name, add.FriendSelector, (StringTable.Cancel(), StringTable.CancelKey(), StringTable.Default()), (StringTable.FriendsInvite(), StringTable.InviteKey(), StringTable.Primary()));
            // The invite runs only if the invite key was chosen and an item is still selected.
            if (choice != StringTable.InviteKey() || add.FriendSelector.SelectedIndex < 0) return;
            await Owner.RunWithStatusAsync(add.PrepareAsync, null);
            Owner.Render();
        }

        internal bool IsNotInConversation(Person person)
        {
            var filter = new PersonFilter { Target = person };
            // With an empty member list, All returns true, so every friend is a candidate.
            return Conversation.Members.All(filter.IsOtherMember);
        }

        internal async Task ReloadConversationAsync()
        {
            StatusCallback?.Invoke(StringTable.GetString4674());
            // The page is pointed at this state's current Conversation object.
            Owner.SetConversation(Conversation);
        }

        internal void SetStatusCallback(Action<string> callback)
        {
            StatusCallback = callback;
        }
    }

    private sealed class MemberActionContext
    {
        public Member Member;
        public GroupDetailsState Owner;

        internal async Task ChangeRoleAsync()
        {
            try
            {
                // The role toggles between admin and member. The conversation returned by the
                // server replaces the local copy before the rows are rebuilt.
                Owner.Conversation = await Owner.Owner.Client.SetRoleAsync(Owner.Conversation.Id, Member.Uuid, Member.Role == StringTable.RoleAdmin() ? StringTable.RoleMember() : StringTable.RoleAdmin(), CancellationToken.None);
                Owner.RebuildMemberList();
            }
            catch (ServicesException ex)
            {
                Page.State.Toast(ex.Message, StringTable.Error(), null);
            }
        }

        internal async Task RemoveMemberAsync()
        {
            try
            {
                await Owner.Owner.Client.RemoveMemberAsync(Owner.Conversation.Id, Member.Uuid, CancellationToken.None);
                // Once the server call succeeds, the removal is mirrored locally instead of
                // fetching the conversation again.
                Owner.Conversation.Members.Remove(Member);
                Owner.RebuildMemberList();
            }
            catch (ServicesException ex)
            {
                Page.State.Toast(ex.Message, StringTable.Error(), null);
            }
        }
    }

    private sealed class RenameGroupContext
    {
        public string NewName;
        public GroupDetailsState Owner;

        internal async Task RenameAsync()
        {
            // The renamed conversation is written to the page's conversation field, not to
            // GroupDetailsState.Conversation.
            Owner.Owner.conversation = await Owner.Owner.Client.RenameGroupAsync(Owner.Conversation.Id, NewName, CancellationToken.None);
        }
    }

    private sealed partial class AddMemberContext
    {
        public List<Person> Candidates;
        public ComboBox FriendSelector;
        public GroupDetailsState Owner;

        internal async Task PrepareAsync()
        {
            // SelectedIndex maps straight into Candidates because the combo box items were built
            // from that list in the same order.
            Owner.Conversation = await Owner.Owner.Client.InviteAsync(Owner.Conversation.Id, Candidates[FriendSelector.SelectedIndex].Uuid, CancellationToken.None);
            Owner.RebuildMemberList();
        }
    }
}
