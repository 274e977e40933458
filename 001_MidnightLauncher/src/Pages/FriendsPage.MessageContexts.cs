/*
 * Small helper classes for the friends page that each hold one item's data (a person, request,
 * message, conversation or search box) and expose methods that serve as menu actions, event
 * handlers or LINQ predicates. The page creates an instance, fills its public fields and then
 * wires its methods to clicks, key presses, text changes or `Where`/`Any` calls. The actions call
 * page methods or `page.Client` and report errors through `Page.State.Toast` or
 * `RunWithStatusAsync`. Several contexts create their action delegate on first use and keep it in
 * a field. The search context debounces typing and rebuilds its result rows after each query.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using AccountSwitching;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Midnight.Launcher.Services;
using MidnightLauncher.Ui;
using Resources;
using SkiaSharp;
using Shapes = Avalonia.Controls.Shapes;

namespace MidnightLauncher.Pages;

public sealed partial class FriendsPage : Page, IArgumentPage
{
    private sealed partial class JoinPartyHandler
    {
        /// <summary>
        /// Asks the client for the party by `partyId` and hands the result to `Page.State.PartyIs`.
        /// A `ServicesException` becomes an error toast with its message, and any other exception
        /// reaches the caller.
        /// </summary>
        internal async Task JoinPartyAsync()
        {
            try
            {
                Page.State.PartyIs(await joiner.Page.Client.PartyLeaderAsync(partyId, default(CancellationToken)));
            }
            catch (ServicesException ex)
            {
                Page.State.Toast(ex.Message, StringTable.Bl(), null);
            }
        }

        /// <summary>
        /// Same flow as `JoinPartyAsync`, but the party value comes from `PartyKickAsync`.
        /// </summary>
        internal async Task JoinPartyTrackedAsync()
        {
            try
            {
                Page.State.PartyIs(await joiner.Page.Client.PartyKickAsync(partyId, default(CancellationToken)));
            }
            catch (ServicesException ex)
            {
                Page.State.Toast(ex.Message, StringTable.Bl(), null);
            }
        }
    }

    /// <summary>
    /// Per-person context for a context menu: `AddMenuItem` adds entries whose actions are the
    /// methods below, bound to `person` and `partyId`.
    /// </summary>
    private sealed class PersonMenuContext
    {
        public MenuFlyout menu;

        public FriendsPage page;

        public Person person;

        public string partyId;

        public Func<Task> removeAction;

        /// <summary>
        /// Each item gets its own `MenuClickHandler`, so the click runs exactly the `action` given
        /// here. With `positive` set, the icon comes from `Icons.Themed` with a theme key and the
        /// item gets an extra style class; otherwise it uses a plain icon.
        /// </summary>
        internal void AddMenuItem(string header, string icon, Func<Task> action, bool positive = false)
        {
            MenuClickHandler clickHandler = new MenuClickHandler
            {
                handler = action
            };
            MenuItem menuItem = new MenuItem
            {
                Header = header,
                Icon = positive ? Icons.Themed(icon, StringTable.dW(), 14.0, 2.0) : Icons.Make(icon, 14.0, null, 2.0)
            };
            if (positive)
            {
                menuItem.Classes.Add(StringTable.bD());
            }
            menuItem.Click += clickHandler.OnClick;
            menu.Items.Add(menuItem);
        }

        internal Task ViewProfile()
        {
            return page.RefreshByIdAsync(person.Uuid);
        }

        internal Task JoinParty()
        {
            return Play.JoinAsync(partyId, true);
        }

        internal Task OpenChat()
        {
            return page.RefreshByIdAsync(person.Uuid);
        }

        /// <summary>
        /// Reads the node's `StringTable.aK()` property as a string. A null node or a missing
        /// property gives null, which does not match a non-null `person.Uuid`.
        /// </summary>
        internal bool MatchesUuid(JsonNode node)
        {
            return node?[StringTable.aK()]?.GetValue<string>() == person.Uuid;
        }

        /// <summary>
        /// Both block and unblock go through `UpdateFriendAsync`, differing only in the boolean
        /// passed with the person.
        /// </summary>
        internal Task BlockPerson()
        {
            return page.UpdateFriendAsync(person, false);
        }

        internal Task UnblockPerson()
        {
            return page.UpdateFriendAsync(person, true);
        }

        internal async Task RemoveFriendWithConfirm()
        {
            // Nothing is removed unless the confirm overlay returns true. The message text wraps
            // the person's name between two table strings.
            if (await Page.Overlay.Confirm(StringTable.aHI(), StringTable.aDV() + person.Name + StringTable.GetString4666(), StringTable.gq(), true))
            {
                // The remove delegate is created on the first confirmed call and reused
                // afterwards. The status text is the person's name plus a suffix.
                await page.RunWithStatusAsync(removeAction ?? (removeAction = RemoveFriend), person.Name + StringTable.GetString4667());
            }
        }

        internal Task RemoveFriend()
        {
            return page.Client.RemoveFriendAsync(person.Uuid, CancellationToken.None);
        }

        internal Task ShowNameEditor()
        {
            return page.OpenDirectConversationAsync(person);
        }

        internal Task SendDirectMessage()
        {
            return page.EditMessageAsync(person.Uuid, person.Name, null);
        }
    }

    /// <summary>
    /// Adapts a `Func&lt;Task&gt;` to a click event. It is `async void` because event handlers must
    /// return void, so the click returns at the first await.
    /// </summary>
    private sealed class MenuClickHandler
    {
        public Func<Task> handler;

        internal async void OnClick(object sender, RoutedEventArgs e)
        {
            await handler();
        }
    }

    private sealed class FriendRequestContext
    {
        public FriendRequest request;

        public FriendsPage page;

        public Func<Task> acceptAction;

        public Func<Task> declineAction;

        /// <summary>
        /// The returned task is not awaited, so the click handler returns immediately. Progress and
        /// errors are left to `RunWithStatusAsync`.
        /// </summary>
        internal void ConfirmAccept()
        {
            page.RunWithStatusAsync(acceptAction ?? (acceptAction = AcceptRequestAsync), StringTable.apv() + request.Name + StringTable.apW());
        }

        internal Task AcceptRequestAsync()
        {
            return page.Client.AcceptAsync(request.Uuid, CancellationToken.None);
        }

        internal void ConfirmDecline()
        {
            // Declining passes a null status text, unlike accepting.
            page.RunWithStatusAsync(declineAction ?? (declineAction = DeclineRequestAsync), null);
        }

        internal Task DeclineRequestAsync()
        {
            return page.Client.DeclineAsync(request.Uuid, CancellationToken.None);
        }
    }

    private sealed class CancelRequestContext
    {
        public FriendRequest request;

        public FriendsPage page;

        public Func<Task> cancelAction;

        internal void ConfirmCancel()
        {
            page.RunWithStatusAsync(cancelAction ?? (cancelAction = CancelRequestAsync), null);
        }

        internal Task CancelRequestAsync()
        {
            return page.Client.CancelRequestAsync(request.Uuid, CancellationToken.None);
        }
    }

    private sealed class BlockedUserContext
    {
        public UserRef user;

        public FriendsPage page;

        public Func<Task> unblockAction;

        /// <summary>
        /// Status text is the blocked user's name followed by a table suffix; the unblock delegate
        /// is cached after its first use.
        /// </summary>
        internal void ConfirmUnblock()
        {
            page.RunWithStatusAsync(unblockAction ?? (unblockAction = UnblockAsync), user.Name + StringTable.apw());
        }

        internal Task UnblockAsync()
        {
            return page.Client.UnblockAsync(user.Uuid, CancellationToken.None);
        }
    }

    /// <summary>
    /// Holds the controls of one open conversation view so its handlers can read the input box,
    /// update the length counter and send through the page.
    /// </summary>
    private sealed class MessageComposer
    {
        public Member member;

        public FriendsPage page;

        public Conversation conversation;

        public Person person;

        public TextBox inputBox;

        public TextBlock counterText;

        public Button sendButton;

        internal bool MatchesMember(Person candidate)
        {
            return candidate.Uuid == member.Uuid;
        }

        internal void DeleteConversation()
        {
            page.LeaveConversationAsync(conversation);
        }

        internal void RemovePerson()
        {
            _ = page.RefreshByIdAsync(person.Uuid);
        }

        internal void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Loads older messages once the view is scrolled within 40 pixels of the top. It is
            // skipped while the page is updating or loading, or while the list is empty, so one
            // scroll gesture does not start overlapping loads.
            if (page.chatScroll.Offset.Y < 40.0 && !page.isUpdating && !page.isLoading && page.messages.Count > 0)
            {
                _ = page.LoadOlderMessagesAsync();
            }
        }

        internal void OnInputTextChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps the page's draft in sync on every keystroke. A null text is stored as the
            // `StringTable.O()` fallback.
            page.draftText = inputBox.Text ?? StringTable.O();
            // The counter shows only above 400 characters: with 412 characters it shows "412"
            // followed by the `apX` suffix, and at 400 or fewer it shows the fallback string.
            counterText.Text = ((inputBox.Text?.Length ?? 0) > 400) ? (inputBox.Text.Length + StringTable.apX()) : StringTable.O();
        }

        internal void SendMessage()
        {
            // A disabled send button also blocks the Enter key path, because both paths go through
            // this method.
            if (!sendButton.IsEnabled)
            {
                return;
            }
            // Leading and trailing whitespace is trimmed, so a message of only spaces is never
            // sent.
            string text = inputBox.Text?.Trim() ?? StringTable.O();
            if (text.Length != 0)
            {
                // The box is cleared before the send starts. Its task is not awaited, so the input
                // is ready for the next message at once.
                inputBox.Text = StringTable.O();
                page.SendMessageAsync(conversation, text, null, null);
            }
        }

        internal void OnSendClick(object sender, RoutedEventArgs e)
        {
            SendMessage();
        }

        internal void OnInputKeyDown(object sender, KeyEventArgs e)
        {
            // Marking the event handled stops the text box from also processing the Return key
            // after sending.
            if (e.Key == Key.Return)
            {
                SendMessage();
                e.Handled = true;
            }
        }
    }

    private sealed class JoinButtonContext
    {
        public string partyId;

        public Button joinButton;

        public MessageComposer composer;

        internal void JoinPartyAction()
        {
            Play.JoinAsync(partyId, true);
        }

        internal void OnJoinClick(object sender, RoutedEventArgs e)
        {
            // The click opens the friend menu for the composer's person, anchored to the join
            // button, rather than joining directly.
            composer.page.ShowFriendMenu(composer.person, joinButton);
        }
    }

    /// <summary>
    /// Predicates for filtering conversation lists by `Id`: one keeps every other conversation, the
    /// other finds this one.
    /// </summary>
    private sealed class ConversationFilter
    {
        public Conversation conversation;

        internal bool IsOtherConversation(Conversation candidate)
        {
            return candidate.Id != conversation.Id;
        }

        internal bool IsSameConversation(Conversation candidate)
        {
            return candidate.Id == conversation.Id;
        }
    }

    private sealed class ScrollAnchor
    {
        /// <summary>
        /// Distance from the bottom of the content to the scroll offset that should be restored.
        /// </summary>
        public double offsetDelta;

        public FriendsPage page;

        internal void RestoreScroll()
        {
            // Places the offset `offsetDelta` above the new bottom of the content. For example,
            // with a new extent height of 1500 and `offsetDelta` 900, the offset becomes 600, so
            // the same content stays in view when items are added above it.
            page.chatScroll.Offset = new Vector(0.0, page.chatScroll.Extent.Height - offsetDelta);
        }
    }

    private sealed class MessageFilter
    {
        public Message message;

        internal bool IsOtherMessage(Message candidate)
        {
            return candidate.Id != message.Id;
        }
    }

    private sealed class InviteMessageContext
    {
        public FriendsPage page;

        public Message message;

        public string inviteCode;

        public Button copyButton;

        public bool wasCopied;

        internal async Task CopyInviteAsync()
        {
            // With no top-level window or no clipboard, nothing is copied and no toast appears.
            IClipboard clipboard = TopLevel.GetTopLevel(page)?.Clipboard;
            if (clipboard != null)
            {
                // Copies the invite's `Server` value, not `inviteCode`.
                await clipboard.SetTextAsync(message.Invite.Server);
                Page.State.Toast(StringTable.GetString4668(), StringTable.aQ(), null);
            }
        }

        internal string GetInviteCode()
        {
            return inviteCode;
        }

        internal void OnCopyClick(object sender, RoutedEventArgs e)
        {
            TextMenus.Copy(copyButton, inviteCode);
            // The toast text depends on `wasCopied`, which this class only reads.
            Page.State.Toast(wasCopied ? StringTable.apY() : StringTable.apx(), StringTable.aQ(), null);
        }

        internal void OnPointerEnter(object sender, PointerEventArgs e)
        {
            // The copy button is shown only while the pointer is over the message and is hidden
            // again on leave.
            copyButton.Opacity = 1.0;
        }

        internal void OnPointerLeave(object sender, PointerEventArgs e)
        {
            copyButton.Opacity = 0.0;
        }

        /// <summary>
        /// Drops the local copy of the message, redraws the list without it and sends the body
        /// again with the same invite server and `ClientId`. Matching on `ClientId` elsewhere can
        /// then tie the new send to the earlier entry.
        /// </summary>
        internal void DismissInvite()
        {
            page.messages.Remove(message);
            page.RebuildMessageList(false);
            page.SendMessageAsync(page.conversation, message.Body, message.Invite?.Server, message.ClientId);
        }
    }

    private sealed class JoinPartyContext
    {
        public string partyId;

        internal void JoinParty()
        {
            Play.JoinAsync(partyId, true);
        }
    }

    private sealed class ClientMessageFilter
    {
        public Message message;

        internal bool IsSameClientMessage(Message candidate)
        {
            return candidate.ClientId == message.ClientId;
        }
    }

    private sealed class ClientOrIdMessageFilter
    {
        public Message message;

        public ClientMessageFilter clientFilter;

        /// <summary>
        /// True when the candidate has the client id of `clientFilter.message` or the server id of
        /// `message`, so one call can catch both the local and the confirmed copy.
        /// </summary>
        internal bool IsSameMessageOrClient(Message candidate)
        {
            return candidate.ClientId == clientFilter.message.ClientId || candidate.Id == message.Id;
        }
    }

    private sealed class MessageMatcher
    {
        public Message message;

        internal bool IsSameSentMessage(Message candidate)
        {
            // Matches the confirmed copy of a message: same server id and no longer pending.
            return candidate.Id == message.Id && !candidate.Pending;
        }

        internal bool IsSameClientDelivered(Message candidate)
        {
            // Matches a delivered copy with the same client id: not pending and with no error set.
            return candidate.ClientId == message.ClientId && !candidate.Pending && candidate.Error == null;
        }

        internal bool IsSameClient(Message candidate)
        {
            return candidate.ClientId == message.ClientId;
        }
    }

    private sealed class OwnMessageFilter
    {
        public long maxNumber;

        public Func<Message, bool> predicate;

        /// <summary>
        /// Accepts only messages sent by the signed-in user, numbered at most `maxNumber` and not
        /// in the `StringTable.af()` state. With no signed-in user the right side of the sender
        /// check is null.
        /// </summary>
        internal bool IsOwnEarlierMessage(Message candidate)
        {
            return candidate.Sender.Uuid == Page.State.ServicesUser?.Uuid && candidate.Number <= maxNumber && candidate.State != StringTable.af();
        }
    }

    private sealed class SearchBoxContext
    {
        /// <summary>
        /// The pending one-shot timer; it is replaced on each keystroke.
        /// </summary>
        public IDisposable debounceTimer;

        public TextBox searchBox;

        public FriendsPage page;

        public StackPanel resultsPanel;

        public Action searchAction;

        internal void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            // Disposing the previous timer cancels its search, so only text that stays unchanged
            // for 300 ms is searched. Typing "ab", then "abc" within 300 ms runs one search for
            // "abc".
            debounceTimer?.Dispose();
            debounceTimer = DispatcherTimer.RunOnce(searchAction ?? (searchAction = RunSearch), TimeSpan.FromMilliseconds(300.0));
        }

        internal async void RunSearch()
        {
            string text = searchBox.Text?.Trim() ?? StringTable.O();
            // Queries shorter than two characters leave the previous results on screen.
            if (text.Length < 2)
            {
                return;
            }
            try
            {
                List<UserRef> result = await page.Client.SearchUsersAsync(text, CancellationToken.None);
                // Old rows are cleared only after the query returns, so results stay visible while
                // the request runs.
                resultsPanel.Children.Clear();
                foreach (UserRef user in result.Where(DelegateCache.Instance.IsOtherUser))
                {
                    UserRefMatcher matcher = new UserRefMatcher
                    {
                        searchContext = this,
                        user = user
                    };
                    FriendRequestHandler handler = new FriendRequestHandler
                    {
                        userContext = matcher
                    };
                    // A user who is already a friend, or who already has an outgoing request, gets
                    // a disabled button with a different label. Only other users get an enabled
                    // button that sends a request.
                    bool isFriend = Page.State.Friends.Friends.Any(handler.userContext.IsFriendUser);
                    bool isRequested = Page.State.Friends.Outgoing.Any(handler.userContext.IsRequestedUser);
                    handler.actionButton = MidnightLauncher.Ui.Ui.Btn(isFriend ? StringTable.eM() : (isRequested ? StringTable.aHL() : StringTable.WU()), StringTable.l(), null, new[] { StringTable.F(), StringTable.ge() });
                    handler.actionButton.IsEnabled = !isFriend && !isRequested;
                    handler.actionButton.Click += handler.OnSendFriendRequestClicked;
                    Control control = handler.actionButton;
                    Grid grid = MidnightLauncher.Ui.Ui.Cols(StringTable.Bi(), new Control[]
                    {
                        FriendsPage.Head(handler.userContext.user.Uuid, 28.0),
                        ActionExtensions.Apply(MidnightLauncher.Ui.Ui.Text(handler.userContext.user.Name, new[] { StringTable.gP() }), DelegateCache.Instance.AlignTextBottom),
                        control
                    });
                    grid.ColumnSpacing = 12.0;
                    grid.MinHeight = 34.0;
                    resultsPanel.Children.Add(grid);
                }
                // Shows a message paragraph when the filter left no rows.
                if (resultsPanel.Children.Count == 0)
                {
                    resultsPanel.Children.Add(MidnightLauncher.Ui.Ui.Paragraph(StringTable.GetString4669(), new[] { StringTable.E(), StringTable.F() }));
                }
            }
            catch (ServicesException ex)
            {
                // On a service error the results are replaced by the error message styled with
                // `StringTable.Bl()`.
                resultsPanel.Children.Clear();
                resultsPanel.Children.Add(MidnightLauncher.Ui.Ui.Paragraph(ex.Message, new[] { StringTable.Bl(), StringTable.F() }));
            }
        }
    }

    /// <summary>
    /// Matches people and requests against one search result by `Uuid`; it keeps a link back to the
    /// search context that made it.
    /// </summary>
    private sealed class UserRefMatcher
    {
        public UserRef user;

        public SearchBoxContext searchContext;

        internal bool IsFriendUser(Person candidate)
        {
            return candidate.Uuid == user.Uuid;
        }

        internal bool IsRequestedUser(FriendRequest candidate)
        {
            return candidate.Uuid == user.Uuid;
        }
    }

    private sealed partial class FriendRequestHandler
    {
        public Button actionButton;

        public UserRefMatcher userContext;
    }
}
