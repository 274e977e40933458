/*
 * Builds the social actions of the friends page: creating group chats, opening direct
 * conversations, blocking and unblocking people, filing reports, sending messages and showing the
 * invites panel. Each action calls the services client, then updates the shared page state
 * (friends, conversations, toasts) or this page's message list and selected conversation. Dialogs
 * are built in code and shown through the page overlay, which returns the tag of the pressed
 * button. Service, HTTP and I/O failures become toasts or inline message errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AccountSwitching;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Midnight.Launcher.Services;
using Resources;

namespace MidnightLauncher.Pages;

public sealed partial class FriendsPage : Page, IArgumentPage
{
    /// <summary>
    /// Builds a group dialog with one checkbox per friend, sorted by the upper-case first letter of
    /// the name, and creates the group only when the dialog is confirmed with a name and at least
    /// one member.
    /// </summary>
    private async Task CreateGroupAsync()
    {
        var nameBox = new TextBox { Watermark = StringTable.Cx(), MaxLength = 32 };
        var membersPanel = Ui.Ui.Col(4);
        foreach (var person in Page.State.Friends.Friends.OrderBy((Person v) => char.ToUpperInvariant(v.Name[0])))
        {
            // The friend's Uuid goes in Tag so the selected member IDs can be read straight back
            // from the checkboxes after the dialog closes.
            membersPanel.Children.Add(new CheckBox
            {
                Content = Ui.Ui.Row(8.0, Head(person.Uuid, 20.0), ActionExtensions.Apply(Ui.Ui.Text(person.Name), (TextBlock v) => v.FontWeight = FontWeight.SemiBold)),
                Tag = person.Uuid
            });
        }
        // With no friends, a plain text line replaces the checkboxes, so the member list read
        // later is empty and the validation toast fires.
        if (membersPanel.Children.Count == 0)
        {
            membersPanel.Children.Add(Ui.Ui.Text(StringTable.aQP(), StringTable.E(), StringTable.F()));
        }
        var dialog = Ui.Ui.Col(12.0, Ui.Ui.Col(6.0, Ui.Ui.Text(StringTable.Cx(), StringTable.K(), StringTable.F()), nameBox), Ui.Ui.Col(6.0, Ui.Ui.Text(StringTable.agZ(), StringTable.K(), StringTable.F()), Ui.Ui.Classes(new Border
        {
            Child = new ScrollViewer
            {
                Content = membersPanel,
                MaxHeight = 240.0
            },
            Padding = new Avalonia.Thickness(12.0, 8.0)
        }, StringTable.BF())));
        // The overlay resolves to the tag of the pressed button, so any result other than the
        // confirm tag, including the first button, cancels.
        if (await Page.Overlay.Show(StringTable.agm(), dialog, (StringTable.pM(), StringTable.zI(), StringTable.O()), (StringTable.acy(), StringTable.aCl(), StringTable.bF())) != StringTable.aCl())
        {
            return;
        }
        var iDs = membersPanel.Children.OfType<CheckBox>().Where((CheckBox v) => v.IsChecked == true).Select((CheckBox v) => (string)v.Tag)
            .ToList();
        // A whitespace-only name or no ticked member stops here, before any service call.
        if (string.IsNullOrWhiteSpace(nameBox.Text) || iDs.Count == 0)
        {
            Page.State.Toast(StringTable.aQp(), StringTable.Bl());
            return;
        }
        try
        {
            Conversation conversation = await this.Client.CreateGroupAsync(nameBox.Text.Trim(), iDs);
            // The social state is refreshed first so the new group can be selected as the list's
            // own instance, and the returned object is used only if the refreshed list lacks that
            // Id.
            await Page.State.RefreshSocialAsync();
            this.SetConversation(Enumerable.FirstOrDefault(Page.State.Conversations, (Conversation v) => v.Id == conversation.Id) ?? conversation);
        }
        catch (ServicesException ex)
        {
            Page.Overlay.Message(StringTable.aQQ(), ex.Message);
        }
    }

    /// <summary>
    /// Opens or reuses the direct conversation with a user, keeps it in the shared list and selects
    /// it.
    /// </summary>
    private async Task RefreshByIdAsync(string userId)
    {
        try
        {
            Conversation conversation = await this.Client.OpenDirectAsync(userId);
            // A new conversation is placed first; an existing one keeps its position, so no Id
            // appears twice.
            if (Page.State.Conversations.All((Conversation v) => v.Id != conversation.Id))
            {
                Page.State.Conversations.Insert(0, conversation);
            }
            // First cannot fail here, because the Id was either already present or has just been
            // inserted.
            this.SetConversation(Page.State.Conversations.First((Conversation v) => v.Id == conversation.Id));
        }
        catch (ServicesException ex)
        {
            Page.State.Toast(ex.Message, StringTable.Bl());
        }
    }

    /// <summary>
    /// Refreshes social state after the call so lists match the server, then toasts with the
    /// person's name in the message.
    /// </summary>
    private async Task UpdateFriendAsync(Person person, bool accept)
    {
        try
        {
            // True unblocks and false blocks the person.
            if (accept) await this.Client.UnblockAsync(person.Uuid);
            else await this.Client.BlockAsync(person.Uuid);
            await Page.State.RefreshSocialAsync();
            Page.State.Toast((accept ? (StringTable.aQr() + person.Name + StringTable.fj()) : (StringTable.aQq() + person.Name + StringTable.aQR())), StringTable.aQ());
        }
        catch (ServicesException ex)
        {
            Page.State.Toast(ex.Message, StringTable.Bl());
        }
    }

    /// <summary>
    /// Lets the user pick one of five categories (the first preselected) plus optional details,
    /// then submits a report through the client under a status wrapper.
    /// </summary>
    private async Task EditMessageAsync(string heading, string body, string recipient)
    {
        (string Tag, string Label)[] array = new (string, string)[]
        {
            (StringTable.aQS(), StringTable.aQs()),
            (StringTable.aQT(), StringTable.aQt()),
            (StringTable.aQU(), StringTable.aQu()),
            (StringTable.aQV(), StringTable.aQv()),
            (StringTable.aQW(), StringTable.aQw())
        };
        var choicesPanel = Ui.Ui.Col(4.0);
        foreach (var (tag, label) in array)
        {
            choicesPanel.Children.Add(new RadioButton
            {
                Content = label,
                GroupName = StringTable.bm(),
                Tag = tag,
                IsChecked = (tag == StringTable.aQS())
            });
        }
        var detailsBox = Ui.Ui.Classes(new TextBox
        {
            Watermark = StringTable.aQX(),
            MaxLength = 1000,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap
        }, StringTable.uT());
        var dialog = Ui.Ui.Col(10.0, Ui.Ui.Paragraph(StringTable.aQx() + recipient + StringTable.fj(), StringTable.K()), choicesPanel, detailsBox);
        string subject = await Page.Overlay.Show(StringTable.aQY() + recipient, dialog, (StringTable.pM(), StringTable.zI(), StringTable.O()), (StringTable.aQy(), StringTable.aCl(), StringTable.bD()));
        if (subject != StringTable.aCl())
        {
            return;
        }
        // Falls back to the last category if no radio button is checked.
        string category = choicesPanel.Children.OfType<RadioButton>().FirstOrDefault((RadioButton v) => v.IsChecked == true)?.Tag as string ?? StringTable.aQW();
        await this.RunWithStatusAsync(async delegate
        {
            // The details text is sent only for one category; all others pass null.
            await this.Client.ReportAsync(heading, category, body, (category == StringTable.aQV()) ? detailsBox.Text : null);
        }, StringTable.aQZ());
    }

    /// <summary>
    /// Sends a message or a server invite, matching the server reply to a local copy by client ID.
    /// </summary>
    private async Task SendMessageAsync(Conversation conversation, string body, string inviteServer, string clientId)
    {
        var localMessage = new Message
        {
            ClientId = clientId ?? Guid.NewGuid().ToString(),
            Body = body,
            Sender = new UserRef
            {
                Uuid = Page.State.ServicesUser.Uuid,
                Name = Page.State.ServicesUser.Name
            },
            CreatedAt = DateTime.UtcNow,
            ConversationId = conversation.Id,
            Kind = ((inviteServer != null) ? StringTable.eS() : StringTable.bt()),
            Invite = ((inviteServer == null) ? null : new Invite
            {
                Server = inviteServer
            }),
            Pending = true
        };
        // The client and user Uuid are captured before awaiting so a reply that arrives after a
        // client change or an account switch is dropped rather than written into another session's
        // view.
        var client = this.Client;
        string userUuid = Page.State.ServicesUser?.Uuid;
        if (client == null)
        {
            return;
        }
        try
        {
            Message message = await client.SendMessageAsync(conversation.Id, localMessage.ClientId, body, inviteServer);
            // The reply is also ignored if the user has moved to another conversation, since the
            // message list holds only the open one.
            if (client != this.Client || userUuid != Page.State.ServicesUser?.Uuid || this.conversation?.Id != conversation.Id)
            {
                return;
            }
            // Removing by server Id or by client ID drops any copy already held, so the reply
            // appears exactly once.
            this.messages.RemoveAll((Message v) => v.Id == message.Id || v.ClientId == localMessage.ClientId);
            this.messages.Add(message);
            this.RebuildMessageList(true);
        }
        catch (Exception ex) when (ex is ServicesException || ex is HttpRequestException || ex is IOException || ex is TaskCanceledException)
        {
            // The same staleness check applies to failures, but a conversation change still
            // reports the error as a toast.
            if (client != this.Client || userUuid != Page.State.ServicesUser?.Uuid)
            {
                return;
            }
            ServicesException ex2 = ex as ServicesException;
            // A 422 status gets its own toast and no inline error.
            if (ex2 != null && ex2.Status == 422)
            {
                Page.State.Toast(StringTable.aQz(), StringTable.Bl());
            }
            else if (this.conversation?.Id != conversation.Id)
            {
                Page.State.Toast(ex.Message, StringTable.Bl());
            }
            else
            {
                // In the open conversation, the local copy is kept as a failed, non-pending
                // message; non-service errors get a fixed text instead of the exception message.
                localMessage.Pending = false;
                localMessage.Error = ((ex is ServicesException) ? ex.Message : StringTable.aqA());
                this.messages.RemoveAll((Message v) => v.ClientId == localMessage.ClientId);
                this.messages.Add(localMessage);
                this.RebuildMessageList(true);
            }
        }
    }

    /// <summary>
    /// Loads invite data once and, when one field is present and another absent, shows a panel with
    /// a count and a refresh button.
    /// </summary>
    private async Task LoadInvitesAsync()
    {
        if (this.isShown)
        {
            return;
        }
        ServicesClient services = Page.State.Services;
        if (services == null)
        {
            return;
        }
        // The flag is set before the await so overlapping calls return early; it stays set after
        // success, so the panel is built only once.
        this.isShown = true;
        try
        {
            JsonObject jsonNode = await services.InvitesAsync();
            if (jsonNode[StringTable.aQl()] != null && jsonNode[StringTable.aQK()] == null)
            {
                // A missing count becomes 0 before being formatted into the paragraph.
                long num = jsonNode[StringTable.aQe()]?.GetValue<long>() ?? 0;
                var child = Ui.Ui.Paragraph(StringTable.aqa() + num.ToString(StringTable.BP()) + StringTable.aqB(), StringTable.K(), StringTable.F());
                var button = Ui.Ui.Btn(StringTable.aqb(), StringTable.aV(), delegate
                {
                    this.Refresh();
                }, StringTable.F(), StringTable.ge());
                button.HorizontalAlignment = HorizontalAlignment.Left;
                this.hiddenHost.Content = Ui.Ui.Classes(new Border
                {
                    Child = Ui.Ui.Col(10.0, child, button),
                    Padding = new Avalonia.Thickness(12.0)
                }, StringTable.BF());
                this.hiddenHost.IsVisible = true;
            }
        }
        catch (Exception ex) when (ex is ServicesException || ex is HttpRequestException || ex is IOException || ex is TaskCanceledException)
        {
            // Clearing the flag after a failure lets a later call retry.
            this.isShown = false;
        }
    }
}
