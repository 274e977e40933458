/*
 * Builds the launcher's social page as two resizable columns, filling the left one with a header,
 * section tabs and a scrolling body chosen by the selected section. The constructor subscribes to
 * shared Page.State events, so later changes to friends, party, account, conversations, services
 * or messages reach this page's handlers. Open stores an argument before display, and Shown acts
 * on it: Shown rebuilds the left column, renders, and opens the matching cached conversation if an
 * identifier is pending. Static helpers turn a presence or person into status text, a themed dot,
 * an avatar head and a list row, which the list builders reuse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Midnight.Launcher;
using Midnight.Launcher.Services;
using Resources;

using MidnightLauncher.Ui;
using static MidnightLauncher.Ui.Ui;
using static MidnightLauncher.Design.Tokens;
using Midnight.Bedrock;
namespace MidnightLauncher.Pages;

/// The social hub. It is a PAGE of the launcher. NOT a window, not a modal.
public sealed partial class FriendsPage : Page, IArgumentPage
{
    public const string Requests = "@requests";

    /// <summary>
    /// Null while no conversation is open; otherwise it is the open conversation's id.
    /// </summary>
    public string? OpenConversationId => conversation?.Id;

    /// <summary>
    /// The two columns of the page grid; each build replaces the left one's content.
    /// </summary>
    readonly ContentControl LeftPane, RightPane;
    /// <summary>
    /// Key of the selected tab. Chips compare it by value with each tab key, and it also picks
    /// which body is built.
    /// </summary>
    string selectedSection = StringTable.Z();

    /// <summary>
    /// The last built scroller and the section it showed. Together they let a rebuild of the same
    /// section keep its scroll position.
    /// </summary>
    ScrollViewer? friendsScroll;
    string? renderedSection;
    Conversation? conversation;
        readonly List<Message> messages = new();
        StackPanel? conversationPanel;
        ScrollViewer? chatScroll;
        bool isUpdating;
        string draftText = StringTable.O();
        bool isLoading;
        TextBox? messageInput;

    // Kept until Shown finds the conversation in the cache.
    string? lastError;

    /// <summary>
    /// Created once and moved into each new layout. A control can have only one parent, so each
    /// rebuild removes it from its old panel before adding it.
    /// </summary>
    readonly ContentControl hiddenHost;
    bool isShown;


    /// <summary>
    /// Subscriptions to Page.State are made here once, so every later state event can reach this
    /// page.
    /// </summary>
    public FriendsPage()
    {
        LeftPane = new ContentControl();
        RightPane = new ContentControl();
        hiddenHost = new ContentControl { IsVisible = false };

        // The resizer owns the column grid and follows its size changes. The column layout comes
        // from the string table entry passed to Cols.
        var resizer = new ColumnResizer();
        resizer.ColumnGrid = Cols(StringTable.yW(), LeftPane, RightPane);
        resizer.ColumnGrid.ColumnSpacing = 20;
        resizer.ColumnGrid.SizeChanged += resizer.OnSizeChanged;
        Content = resizer.ColumnGrid;

        // Each kind of change goes to its own handler: a friends change to a rebuild, a party
        // change to a list update, and a conversations change to a header update.
        Page.State.FriendsChanged     += RebuildIfVisible;
        Page.State.PartyChanged       += UpdateListIfVisible;
        Page.State.AccountSwitched    += ResetState;
        Page.State.ConversationsChanged += UpdateHeaderIfVisible;
        Page.State.ServicesChanged    += ShowIfVisible;
        Page.State.MessageReceived    += OnMessageReceived;
        Page.State.MessageStateChanged += OnMessageStateChanged;

        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    // The shortcut hands focus back to the message box, but never
    // steals it from another text box.
    void OnTextInput(object? sender, TextInputEventArgs e)
    {
        // The shortcut fires only for one specific typed text, and only while the page is
        // effectively visible.
        if (e.Text != StringTable.rd() || !IsEffectivelyVisible)
            return;
        // The message box must exist, be effectively enabled and be attached to the visual tree
        // before it is focused.
        if (messageInput is not { IsEffectivelyEnabled: true, } box || !box.IsAttachedToVisualTree())
            return;
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox)
            return;

        box.Focus();
        // The caret goes to the end so an existing draft is kept. Marking the event handled stops
        // further routing of the typed text.
        box.CaretIndex = box.Text?.Length ?? 0;
        e.Handled      = true;
    }

    /// <summary>
    /// Resets to the same section key the constructor uses, so a fresh visit starts on the first
    /// tab.
    /// </summary>
    public override void Fresh() => selectedSection = StringTable.Z();

    // Switches to the requests section, or remembers a conversation to open once shown.
    public void Open(object? argument)
    {
        // Any other string replaces the pending conversation id. A null or non-string argument
        // clears it, because the as cast yields null.
        if (argument is string view && view == StringTable.aAc())
        {
            selectedSection = StringTable.agk();
            return;
        }
        lastError = argument as string;
    }

    /// <summary>
    /// The pending id is cleared only when a matching conversation is found, so an id not yet in
    /// the cache is tried again on the next Shown.
    /// </summary>
    public override void Shown()
    {
        BuildFriendsView();
        Render();

        if (lastError == null) return;
        var target = Page.State.Conversations.FirstOrDefault(MatchesConversation);
        if (target == null) return;
        lastError = null;
        SetConversation(target);
    }

            ServicesClient? Client => Page.State.Services;

    /// <summary>
    /// Recreates the whole left column on each call. A fresh FriendsViewContext carries the page,
    /// the restored offset and the new scroller to the handlers created here.
    /// </summary>
    void BuildFriendsView()
    {
        var context = new FriendsViewContext { Page = this };
        var status = Page.State.Status;
        // Not configured, signed out and banned always get the status card. Any other status also
        // gets it when no services client exists, unless that status is Online.
        if (status is ServicesStatus.NotConfigured or ServicesStatus.SignedOut or ServicesStatus.Banned
            || Page.State.Services == null && Page.State.Status != ServicesStatus.Online)
        {
            LeftPane.Content = Card(BuildStatusView(), 16, StringTable.BG());
            return;
        }

        var friends = Page.State.Friends;
        var addButton = IconBtn(StringTable.l(), StringTable.agL(), context.ReloadPage, StringTable.ge());
        // A count of zero shows empty text instead of a number.
        var online = friends.Friends.Count(DelegateCache.Instance.IsOnlinePresence);

        var title = Text(StringTable.eM(), StringTable.Ba());
        var count = Text(online <= 0 ? StringTable.O() : $"{online}{StringTable.agl()}", StringTable.E(), StringTable.F());
        count.Margin = new Thickness(8, 1, 0, 0);

        var header = Cols(StringTable.Bi(), title, count, Row(6,
            IconBtn(StringTable.aV(), StringTable.agM(), context.LoadMore),
            IconBtn(StringTable.cL(), StringTable.agm(), context.ScrollToTop),
            addButton));
        header.MinHeight = 34;

        var tabs = new Grid { ColumnSpacing = 6, Margin = new Thickness(0, 4, 0, 0) };
        // Each tab pairs a section key, a label and a badge count. Only the second tab has a
        // count: the number of incoming entries.
        var sections = new (string Key, string Label, int Count)[]
        {
            (StringTable.Z(), StringTable.eM(), 0),
            (StringTable.agk(), StringTable.agN(), friends.Incoming.Count),
            (StringTable.agn(), StringTable.agO(), 0),
        };
        foreach (var (key, label, badge) in sections)
        {
            var setter = new FilterSetter { context = context, text = key };
            var chip = Chip(label, setter.text == selectedSection, setter.ApplyFilter, null);
            chip.Padding                    = new Thickness(4, 0);
            chip.HorizontalAlignment        = HorizontalAlignment.Stretch;
            chip.HorizontalContentAlignment = HorizontalAlignment.Center;

            Control item = badge <= 0 ? chip : WithBadge(chip, badge, true);
            // Tab width in stars grows with label length. For example, a 7-character label gets
            // 9.5 stars against 5.5 for a 3-character one.
            tabs.ColumnDefinitions.Add(new ColumnDefinition(label.Length + 2.5, GridUnitType.Star));
            // The column index equals the number of tabs already added, so tabs fill the columns
            // left to right.
            Grid.SetColumn(item, tabs.Children.Count);
            tabs.Children.Add(item);
        }

        // The old offset is kept only when the same section is rebuilt. The first build, or a
        // switch of section, starts at the top.
        context.Offset = friendsScroll == null || renderedSection != selectedSection ? default : friendsScroll.Offset;

        var section = selectedSection;
        Control body = section == StringTable.agk() ? BuildRequestsSection()
            : section == StringTable.agn() ? BuildBlockedSection()
            : BuildFriendsList();

        var layout = new Grid { RowDefinitions = RowDefinitions.Parse(StringTable.RS()), RowSpacing = 12 };
        context.Scroll = new ScrollViewer { Content = body };
        // Recorded here so the next build can compare sections and read this scroller's offset.
        friendsScroll = context.Scroll;
        renderedSection = selectedSection;

        // Restoring waits for a layout update of the new scroller, because before its first layout
        // it has no content extent to scroll within.
        if (context.Offset != default)
        {
            var restore = new OffsetRestoreHandler { context = context };
            restore.handler = restore.OnLayoutUpdated;
            context.Scroll.LayoutUpdated += restore.handler;
        }

        // The header stays in row 0, the tabs go in row 1, the hidden host in row 2 and the
        // scrolling body in row 3.
        Grid.SetRow(tabs, 1);
        Grid.SetRow(hiddenHost, 2);
        Grid.SetRow(context.Scroll, 3);
        layout.Children.Add(header);
        layout.Children.Add(tabs);
        (hiddenHost.Parent as Panel)?.Children.Remove(hiddenHost);
        layout.Children.Add(hiddenHost);
        layout.Children.Add(context.Scroll);

        // The invites notice is loaded without awaiting, once; the card below is shown immediately
        // and the notice fills in as data arrives.
        _ = LoadInvitesAsync();
        LeftPane.Content = Card(layout, 16, StringTable.BG());
    }

    /// <summary>
    /// Static, and reads App.State rather than this page's state, so it needs no page instance.
    /// </summary>
    public static Control Banned() =>
        MidnightLauncher.Ui.Ui.State(StringTable.bw(), StringTable.ago(), AppState.BannedText(App.State.StatusDetail),
            Btn(StringTable.agP(), StringTable.bz(), DelegateCache.Instance.ConnectAppAction), true);

    /// <summary>
    /// Maps each status to a state card. Any status without its own arm gets a loading indicator.
    /// </summary>
    Control BuildStatusView() => Page.State.Status switch
    {
        ServicesStatus.NotConfigured => MidnightLauncher.Ui.Ui.State(StringTable.cL(), StringTable.agp(), StringTable.agQ(), null, false),
        ServicesStatus.SignedOut     => MidnightLauncher.Ui.Ui.State(StringTable.Cb(), StringTable.agq(), Page.State.StatusDetail ?? StringTable.agR(),
                                            Btn(StringTable.L(), StringTable.l(), DelegateCache.Instance.AddMicrosoftAction, StringTable.bF()), false),
        ServicesStatus.Banned        => Banned(),
        ServicesStatus.Offline       => MidnightLauncher.Ui.Ui.State(StringTable.JX(), StringTable.agr(), Page.State.StatusDetail ?? StringTable.agS(),
                                            Btn(StringTable.yJ(), StringTable.bz(), DelegateCache.Instance.ConnectPageAction), true),
        _                            => Loading(StringTable.aFW()),
    };

    /// <summary>
    /// Checks the status against three table values in turn. The first appends the server name when
    /// it is non-null, even if it is empty, and any unmatched status gets the fallback text.
    /// </summary>
    public static string StatusText(Presence p)
    {
        var status = p.Status;
        if (status == StringTable.ags())
            return p.Server != null ? StringTable.agU() + p.Server : StringTable.agt();
        if (status == StringTable.VQ())
            return StringTable.wp();
        if (status == StringTable.agT())
            return StringTable.agu();
        return StringTable.wP();
    }

    /// <summary>
    /// The first status gets a separate semibold server run, or fallback text when the server is
    /// null or empty. The other statuses get a single plain text.
    /// </summary>
    public static Control StatusLine(Presence p)
    {
        var text = MidnightLauncher.Ui.Ui.Classes(new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 12 }, StringTable.E());

        if (p.Status == StringTable.ags())
        {
            text.Inlines!.Add(new Run(StringTable.agV()));
            var server = new Run(!string.IsNullOrEmpty(p.Server) ? p.Server : StringTable.Qf())
            {
                FontWeight = FontWeight.SemiBold,
            };
            // Binding to the resource observable keeps the color in step with theme changes
            // instead of copying it once.
            server.Bind(Run.ForegroundProperty, text.GetResourceObservable(StringTable.fx()));
            text.Inlines!.Add(server);
            return text;
        }

        var status = p.Status;
        text.Text = status == StringTable.VQ() ? StringTable.agv()
            : status == StringTable.agT() ? StringTable.agu()
            : StringTable.wP();
        return text;
    }

    /// <summary>
    /// Two statuses share one fill resource, a third gets another, and every other status gets the
    /// fallback. The fill is bound so it follows the theme.
    /// </summary>
    public static Control PresenceDot(Presence p, double size = 8)
    {
        var dot = new Ellipse { Width = size, Height = size };
        var status = p.Status;
        var resource = status == StringTable.ags() || status == StringTable.VQ() ? StringTable.ll()
            : status == StringTable.agT() ? StringTable.hi()
            : StringTable.BW();
        dot.Bind(Shape.FillProperty, dot.GetResourceObservable(resource));
        return dot;
    }

    /// <summary>
    /// The corner radius is a fifth of the size, rounded: a size of 34 gives 6.8, which rounds to
    /// 7.
    /// </summary>
    public static Control Head(string uuid, double size) =>
        Avatars.Head(uuid, size, Round(Math.Round(size * 0.2)));

    /// <summary>
    /// Overlays the avatar, the presence dot and the unread badge in one panel. Beside it go the
    /// name and status lines, and the caller's trailing control takes the last column.
    /// </summary>
    public static Control PersonRow(Person p, Control? trailing, int unread = 0)
    {
        var head = new Panel { Width = 34, Height = 34 };
        head.Children.Add(Head(p.Uuid, 34));

        var dot = new Border
        {
            Child               = PresenceDot(p.Presence),
            Padding             = new Thickness(2),
            CornerRadius         = new CornerRadius(6),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment   = VerticalAlignment.Bottom,
            Margin              = new Thickness(0, 0, -3, -3),
        };
        dot.Bind(Border.BackgroundProperty, dot.GetResourceObservable(StringTable.GH()));
        if (p.Presence.Status != StringTable.Bh()) head.Children.Add(dot);

        // A zero or negative unread count adds no badge.
        if (unread > 0)
        {
            var badge = Badge(unread, true);
            badge.Margin = new Thickness(0, -8, -8, 0);
            head.Children.Add(badge);
        }

        Control nameLine = new TextBlock { Text = p.Name, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        // With a tag, the name becomes a clipped two-column line with the pill first. The cast
        // holds because nameLine was just created as a TextBlock.
        if (p.Tag is { } t)
        {
            var pill = TagPill.Make(t);
            pill.VerticalAlignment         = VerticalAlignment.Center;
            nameLine.VerticalAlignment     = VerticalAlignment.Center;

            var line = Cols(StringTable.BH(), pill, (TextBlock)nameLine);
            line.ColumnSpacing = 6;
            line.ClipToBounds  = true;
            nameLine = line;
        }

        var body = Col(2, nameLine, StatusLine(p.Presence));
        body.VerticalAlignment = VerticalAlignment.Center;

        var row = Cols(StringTable.Bi(), head, body, trailing);
        row.ColumnSpacing = 12;
        return row;
    }

    /// <summary>
    /// Merges friend rows and channel rows into one column under an optional party section. Each
    /// row carries tier, time and order values, and three cached key selectors order the rows from
    /// these.
    /// </summary>
    Control BuildFriendsList()
    {
        var context = new ConversationContext { page = this, conversations = new Dictionary<string, Conversation>() };
        foreach (var conversation in Page.State.Conversations)
        {
            // Only direct, non-clan conversations with unread messages are indexed, keyed by the
            // other member's uuid. A later conversation with the same peer overwrites an earlier
            // one.
            if (conversation.Kind != StringTable.agW() || conversation.Clan || conversation.Unread <= 0) continue;
            var peer = FindOtherMember(conversation);
            if (peer != null) context.conversations[peer.Uuid] = conversation;
        }

        var people = Page.State.Friends.Friends
            .OrderBy(context.HasNoConversation)
            .ThenByDescending(context.LastUpdated)
            .ThenBy(DelegateCache.Instance.PresenceRank)
            .ThenBy(DelegateCache.Instance.PersonName)
            .ToList();

        var rows = new List<(int Tier, DateTime Since, int Order, Control Row)>();
        for (int i = 0; i < people.Count; i++)
        {
            var person = people[i];
            var has = context.conversations.TryGetValue(person.Uuid, out var direct);
            // A friend with an indexed conversation gets tier 0, that conversation's time and its
            // unread count. Otherwise the row gets tier 2, DateTime.MinValue and no badge; for
            // example, the third sorted friend with no unread chat becomes (2, MinValue, 2, row).
            rows.Add((has ? 0 : 2, has ? direct!.UpdatedAt : DateTime.MinValue, i, BuildPersonItem(person, has ? direct!.Unread : 0)));
        }

        // Channel rows get tier 0 when they have unread messages and 1 otherwise, always with
        // order 0.
        foreach (var c in Page.State.Conversations.Where(DelegateCache.Instance.IsChannel))
            rows.Add((c.Unread <= 0 ? 1 : 0, c.UpdatedAt, 0, BuildConversationItem(c)));

        var col = Col(2);
        var header = BuildPartySection();
        if (header != null) col.Children.Add(header);

        foreach (var r in rows
            .OrderBy(DelegateCache.Instance.RowIndexOf)
            .ThenByDescending(DelegateCache.Instance.RowTimeOf)
            .ThenBy(DelegateCache.Instance.RowColumnOf))
            col.Children.Add(r.Row);

        // This check looks only at the friend count, so the empty-state card can appear below
        // channel rows or a party section.
        if (people.Count == 0)
            col.Children.Add(MidnightLauncher.Ui.Ui.Margin(MidnightLauncher.Ui.Ui.State(StringTable.cL(), StringTable.agw(), StringTable.agX(),
                Btn(StringTable.agL(), StringTable.l(), context.Refresh, StringTable.bF()), false), 0, 24, 0, 0));

        return col;
    }

    /// <summary>
    /// The whole row is a button whose content includes a trailing icon button. The handlers object
    /// keeps both buttons and the person so its click and context handlers can reach them.
    /// </summary>
    Control BuildPersonItem(Person person, int unread)
    {
        var handlers = new PersonMenuHandlers { Page = this, Person = person };
        handlers.firstButton = IconBtn(StringTable.Eq(), StringTable.nZ(), null, StringTable.F(), StringTable.g());
        handlers.firstButton.Click += handlers.OnClick;

        var row = PersonRow(handlers.Person, handlers.firstButton, unread);
        row.Margin = new Thickness(8, 7);

        handlers.secondButton = MidnightLauncher.Ui.Ui.Classes(new Button { Content = row }, StringTable.i());

        // Adds a highlight class when the open conversation is a direct one whose other member is
        // this person.
        var current = conversation;
        if (current != null && current.Kind == StringTable.agW()
            && FindOtherMember(current)?.Uuid == handlers.Person.Uuid)
            handlers.secondButton.Classes.Add(StringTable.J());

        handlers.secondButton.ContextRequested += handlers.OnContextRequested;
        handlers.secondButton.Click += handlers.OnButtonClicked;
        return handlers.secondButton;
    }
}
