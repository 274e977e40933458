using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AccountSwitching;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MidnightLauncher.Ui;
using Midnight.Launcher.Services;
using MidnightLauncher.Design;
using Resources;

namespace MidnightLauncher.Pages;

public sealed partial class FriendsPage : Page, IArgumentPage
{
    private void Render()
    {
        // With no conversation or no services, a placeholder card is shown and the input reference
        // is cleared so nothing sends into a stale box.
        if (conversation is null || State.Services is null)
        {
            messageInput = null;
            RightPane.Content = Ui.Ui.Card(Ui.Ui.State(StringTable.y(), StringTable.aHP(), State.Services is null ? StringTable.aHQ() : StringTable.aHp(), null, false), 16, StringTable.BG());
            return;
        }
        var current = conversation;
        var group = current.Kind == StringTable.eV();
        var peer = FindOtherMember(current);
        var person = peer is null ? null : State.Friends.Friends.FirstOrDefault(value => State.SameAccount(value.Uuid, peer.Uuid));
        Control head = group ? BuildAvatar(current.Name, 40) : Head(peer?.Uuid, 40);
        var subtitle = group
            ? Ui.Ui.Text(Ui.Ui.Plural(current.Members.Count, StringTable.aHR(), StringTable.agZ()), [StringTable.E(), StringTable.F()])
            : person is not null
                ? StatusLine(person.Presence)
                : Ui.Ui.Text(State.SocialLoaded ? StringTable.aHq() : StringTable.yI(), [StringTable.E(), StringTable.F()]);
        var actions = Ui.Ui.Row(6);
        if (group)
        {
            // The members button opens the group's details: roles, kicks, rename and adding.
            actions.Children.Add(Ui.Ui.Btn(StringTable.agZ(), StringTable.cL(), () => _ = ShowGroupDetailsAsync(current), []));
        }
        else if (person is not null)
        {
            // The join button appears only when the friend's status matches and they report a
            // non-empty server.
            if (person.Presence.Status == StringTable.ags() && person.Presence.Server is { Length: > 0 } invite)
                actions.Children.Add(Ui.Ui.Tip(Ui.Ui.Btn(StringTable.@if(), StringTable.Fj(), () => _ = Play.JoinAsync(invite), [StringTable.ge()]), StringTable.aAW() + invite));
            actions.Children.Add(Ui.Ui.Btn(StringTable.aHr(), StringTable.en(), () => _ = RunWithStatusAsync(() => Play.RunAsync(State.Core.Instances.Get(State.Core.Settings.SelectedInstance) ?? State.Core.Instances.EnsureDefault()), StringTable.aCL()), []));
            var confirmations = 0;
            var removeFriend = Ui.Ui.IconBtn(StringTable.Eq(), StringTable.nZ(), null, []);
            removeFriend.Click += async (_, _) =>
            {
                // The first click only recolours the button as a warning; the friend is removed on
                // the second click. The counter lives per render, so a rebuild resets the
                // confirmation.
                if (confirmations++ == 0)
                {
                    removeFriend.Foreground = Ui.Ui.Theme<IBrush>(StringTable.l(), StringTable.q());
                    return;
                }
                await RunWithStatusAsync(() => Client!.RemoveFriendAsync(person.Uuid), StringTable.aCN());
            };
            actions.Children.Add(removeFriend);
        }
        var title = new TextBlock { Text = GetConversationTitle(current), TextTrimming = TextTrimming.CharacterEllipsis }.Classes(StringTable.Ba());
        var side = Ui.Ui.Col(3, title, subtitle);
        side.VerticalAlignment = VerticalAlignment.Center;
        actions.VerticalAlignment = VerticalAlignment.Center;
        var header = Ui.Ui.Cols(StringTable.Bi(), head, side, actions);
        header.ColumnSpacing = 12;
        conversationPanel = new StackPanel { Spacing = 4, Margin = new Thickness(0, 4, 0, 4) };
        chatScroll = new() { Content = conversationPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Every scroll change marks the newest settled message read.
        chatScroll.ScrollChanged += (_, _) => MarkLatestRead();
        // The list is built after the panel exists, since the rebuild returns early while the
        // panel is null.
        RebuildMessageList(true);
        // The 500 limit here matches the counter text below.
        var inputBox = new TextBox { Text = draftText, IsEnabled = group || person is not null, Watermark = StringTable.aHS() + GetConversationTitle(current), MaxLength = 500, AcceptsReturn = false };
        EmojiNames.Attach(inputBox);
        var counter = Ui.Ui.Text(StringTable.O(), [StringTable.E(), StringTable.F()]);
        var send = Ui.Ui.IconBtn(StringTable.cg(), StringTable.ra(), null, [StringTable.bF()]);
        send.IsEnabled = group || person is not null;
        // The composer keeps the draft and the counter, and sends.
        var sending = new MessageComposer { page = this, conversation = current, member = peer, person = person, inputBox = inputBox, counterText = counter, sendButton = send };
        inputBox.TextChanged += sending.OnInputTextChanged;
        send.Click += sending.OnSendClick;
        // Scrolling near the top loads older messages.
        chatScroll.ScrollChanged += sending.OnScrollChanged;
        inputBox.KeyDown += async (_, e) =>
        {
            // Enter sends only together with Control; plain Enter does nothing since the box takes
            // no returns.
            if (e.Key is Key.Return or Key.Enter && e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                e.Handled = true;
                sending.SendMessage();
            }
            else if (e.Key is Key.Tab)
            {
                e.Handled = true;
                SuggestDisplayName();
            }
#if IMAGE_PASTE // Left out: no member sends a picture and no services route takes one, so Ctrl+V pastes text only.
            else if (e.Key is Key.V && e.KeyModifiers.HasFlag(KeyModifiers.Control) && await PasteImage())
                e.Handled = true;
#endif
        };
        counter.VerticalAlignment = VerticalAlignment.Center;
        var composer = Ui.Ui.Cols(StringTable.Cs(), inputBox, counter, send);
        composer.ColumnSpacing = 8;
        var layout = new Grid { RowDefinitions = RowDefinitions.Parse(StringTable.Bi()), RowSpacing = 14 };
        Grid.SetRow(chatScroll, 1);
        Grid.SetRow(composer, 2);
        layout.Children.Add(header);
        layout.Children.Add(chatScroll);
        layout.Children.Add(composer);
        RightPane.Content = Ui.Ui.Card(layout, 16, StringTable.BG());
        // The input is published only after the whole layout is in place.
        messageInput = inputBox;
    }

    private void SetConversation(Conversation value)
    {
        // The draft is kept when the same conversation is selected again and cleared when
        // switching to another one.
        if (conversation?.Id != value.Id) draftText = StringTable.O();
        conversation = value;
        // Messages are cleared and loading reset before rendering so the old history is never
        // shown under the new header; the reload then fills them in.
        messages.Clear();
        isLoading = false;
        Render();
        BuildFriendsView();
        _ = ReloadConversationAsync(value);
    }

    private void MarkLatestRead()
    {
        var value = conversation;
        // Only the last settled message is marked read, so a pending or failed message is never
        // reported as the read point.
        var latest = messages.LastOrDefault(IsSettled);
        if (value is not null && latest is not null)
        {
            State.MarkConversationRead(value, latest);
            // Acknowledges at most the last 20 messages from others on each call; this runs on
            // every scroll change.
            foreach (var message in messages.Where(IsFromOthers).TakeLast(20))
                State.AcknowledgeAsync(message);
        }
    }

    private void RebuildMessageList(bool scroll)
    {
        if (conversationPanel is null)
            return;
        conversationPanel.Children.Clear();
        if (messages.Count == 0)
            conversationPanel.Children.Add(Ui.Ui.Margin(Ui.Ui.State(StringTable.y(), StringTable.agy(), StringTable.aHs(), null, false), 0, 40, 0, 0));
        // Starting with no sender and the minimum date makes the first message always get a
        // header.
        string? sender = null;
        DateTime sent = DateTime.MinValue;
        foreach (var message in messages)
        {
            // A new header starts when the sender changes or more than five minutes pass since the
            // previous message; for example messages at 10:00, 10:04 and 10:10 from one sender
            // show headers at 10:00 and 10:10.
            var separate = message.Sender.Uuid != sender || (message.CreatedAt - sent).TotalMinutes > 5;
            conversationPanel.Children.Add(CreateMessageView(message, separate));
            sender = message.Sender.Uuid;
            sent = message.CreatedAt;
        }
        // Scrolling is posted at render priority so it runs after the new children have been laid
        // out and the extent is known.
        if (scroll)
            Dispatcher.UIThread.Post(ScrollToLatest, DispatcherPriority.Render);
    }

    private Control CreateMessageView(Message message, bool showHeader)
    {
        var own = message.Sender.Uuid == State.ServicesUser?.Uuid;
        if (message.Kind == StringTable.aHT())
        {
            var notice = Ui.Ui.Text(message.Body, [StringTable.E(), StringTable.F()]);
            notice.HorizontalAlignment = HorizontalAlignment.Center;
            return Ui.Ui.Margin(notice, 0, 6);
        }
        var invitation = message.Kind == StringTable.eS() && message.Invite is not null;
        // For an invite the copy target is the server, otherwise the message body; the menu, hover
        // button and invite copy button all use it.
        var copied = invitation ? message.Invite!.Server : message.Body;
        async Task CopyInviteAsync()
        {
            if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
                await clipboard.SetTextAsync(copied);
        }
        Control text;
        if (invitation)
        {
            var copy = Ui.Ui.BtnAsync(StringTable.RW(), StringTable.dG(), CopyInviteAsync, [StringTable.F()]);
            var partyId = message.Invite!.Server;
            // The invite captures the server now, but uses whatever conversation is current when
            // clicked.
            var join = Ui.Ui.Btn(StringTable.@if(), StringTable.Fj(), () => _ = Play.JoinAsync(partyId), [StringTable.F(), StringTable.ge()]);
            var heading = Ui.Ui.Row(8, Icons.Themed(StringTable.en(), StringTable.fx(), 15, 2), Ui.Ui.Text(own ? StringTable.aHU() : message.Sender.Name + StringTable.aHt(), [StringTable.gP()]));
            foreach (var item in heading.Children) item.VerticalAlignment = VerticalAlignment.Center;
            text = Ui.Ui.Col(8, Ui.Ui.Col(2, heading, Ui.Ui.Margin(Ui.Ui.Text(message.Invite.Server, [StringTable.K(), StringTable.F()]), 23, 0, 0, 0)),
                message.Body.Length > 0 ? Ui.Ui.Paragraph(message.Body, []) : null,
                own ? null : Ui.Ui.Row(6, join, copy));
        }
        else
        {
            var selectable = new SelectableTextBlock
            {
                Text = message.Body,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13
            };
            selectable.Bind(SelectableTextBlock.SelectionBrushProperty, selectable.GetResourceObservable(StringTable.tw()));
            selectable.Bind(TextBlock.ForegroundProperty, selectable.GetResourceObservable(StringTable.EJ()));
            text = selectable;
        }
        var bubble = new Border
        {
            Child = text,
            Padding = invitation ? new Thickness(12) : new(12, 8),
            CornerRadius = Tokens.Radius(14),
            MaxWidth = 480,
            HorizontalAlignment = own ? HorizontalAlignment.Right : HorizontalAlignment.Left
        };
        var label = invitation ? StringTable.RW() : StringTable.aHu();
        TextMenus.Message(bubble, text as SelectableTextBlock, () => copied, label);
        var copyButton = Ui.Ui.IconBtn(StringTable.dG(), label, null, [StringTable.F(), StringTable.g()]);
        copyButton.Focusable = false;
        // The copy button stays in layout but hidden, appearing on hover, so the row width does
        // not shift.
        copyButton.Opacity = 0;
        copyButton.VerticalAlignment = VerticalAlignment.Center;
        copyButton.Click += (_, _) => _ = CopyInviteAsync();
        // A transparent background makes the whole row receive pointer enter and exit, not only
        // the drawn parts.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Background = Brushes.Transparent, HorizontalAlignment = bubble.HorizontalAlignment };
        if (own)
        {
            row.Children.Add(copyButton);
            row.Children.Add(bubble);
        }
        else
        {
            row.Children.Add(bubble);
            row.Children.Add(copyButton);
        }
        row.PointerEntered += (_, _) => copyButton.Opacity = 1;
        row.PointerExited += (_, _) => copyButton.Opacity = 0;
        bubble.Bind(Border.BackgroundProperty, bubble.GetResourceObservable(own ? StringTable.hd() : StringTable.Ge()));
        var content = Ui.Ui.Col(3);
        content.HorizontalAlignment = own ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        if (showHeader)
        {
            var details = Ui.Ui.Row(6, own ? null : Head(message.Sender.Uuid, 16), Ui.Ui.Text(own ? StringTable.aHV() : message.Sender.Name, [StringTable.K(), StringTable.F()]).Apply(name => name.FontWeight = FontWeight.SemiBold),
                Ui.Ui.Text(message.CreatedAt.ToLocalTime().ToString(StringTable.ii(), CultureInfo.InvariantCulture), [StringTable.E(), StringTable.F()]));
            foreach (var item in details.Children) item.VerticalAlignment = VerticalAlignment.Center;
            details.HorizontalAlignment = own ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            content.Children.Add(Ui.Ui.Margin(details, 0, 8, 0, 2));
        }
        content.Children.Add(row);
        // Failure details and retry appear only on the user's own failed messages.
        if (own && message.Error is not null)
        {
            var retry = Ui.Ui.Btn(StringTable.aHv(), StringTable.bz(), new InviteMessageContext { page = this, message = message }.DismissInvite, [StringTable.F(), StringTable.g()]);
            var warning = Ui.Ui.Row(6, Icons.Themed(StringTable.dv(), StringTable.dW(), 12, 2), Ui.Ui.Paragraph(StringTable.aHW() + message.Error, [StringTable.Bl(), StringTable.F()]),
                message.Error.Contains(StringTable.aHw()) ? null : retry);
            warning.HorizontalAlignment = HorizontalAlignment.Right;
            content.Children.Add(warning);
        }
        return content;
    }

    private void OnMessageReceived(Message message)
    {
        if (conversation?.Id != message.ConversationId || conversationPanel is null)
            return;
        // A message already present by Id or by ClientId is dropped, so echoes of a send that was
        // already merged are not added twice.
        if (messages.Any(item => item.Id == message.Id) || messages.Any(item => item.ClientId == message.ClientId))
            return;
        // Clears any local entry with the same ClientId before the server copy is appended.
        messages.RemoveAll(item => item.ClientId == message.ClientId);
        messages.Add(message);
        RebuildMessageList(true);
        // Incoming messages count as read only while the main window is active.
        if (MainWindow.Instance.IsActive)
            MarkLatestRead();
    }

    private void OnMessageStateChanged(string channel, string id, string progress)
    {
        if (conversation?.Id != channel)
            return;
        // An id that does not parse becomes 0, so only messages numbered 0 or lower are touched.
        var maxNumber = long.TryParse(id, out var value) ? value : 0L;
        var changed = false;
        // The notice covers every message of the user's own up to and including the given id, not
        // just that one message.
        foreach (var item in messages.Where(new OwnMessageFilter { maxNumber = maxNumber }.IsOwnEarlierMessage))
        {
            // A message moves to the new state only when that state is the one checked first or
            // the message is still in the other checked state, so a later notice cannot move it
            // back.
            if (progress == StringTable.af() || item.State == StringTable.aHX())
            {
                item.State = progress;
                changed = true;
            }
        }
        // Rebuilds without scrolling so a delivery update does not pull the view away from where
        // the user is reading.
        if (changed) RebuildMessageList(false);
    }

    private void RebuildIfVisible()
    {
        if (IsVisible)
        {
            BuildFriendsView();
            Render();
        }
    }

    private void UpdateListIfVisible()
    {
        if (IsVisible)
            BuildFriendsView();
    }

    private void ResetState()
    {
        conversation = null;
        draftText = StringTable.O();
        messages.Clear();
        lastError = null;
        if (IsVisible)
            Shown();
    }

    private void UpdateHeaderIfVisible()
    {
        if (IsVisible)
            BuildFriendsView();
    }

    private void ShowIfVisible()
    {
        if (IsVisible)
            Shown();
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Text input is caught in the tunnel phase at the top level so this page sees it before
        // focused controls.
        TopLevel.GetTopLevel(this)?.AddHandler(InputElement.TextInputEvent, OnTextInput, RoutingStrategies.Tunnel);
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        (e.Root as TopLevel)?.RemoveHandler(InputElement.TextInputEvent, OnTextInput);
    }
}
