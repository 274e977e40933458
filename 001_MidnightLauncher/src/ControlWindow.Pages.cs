/*
 * Builds four owner-console pages for ControlWindow: the player search with open reports, a single
 * player's page, the crystals page and the tags page. Each builder awaits owner GET requests,
 * reads the JSON with missing or mistyped arrays treated as empty, and returns Ui helper controls
 * inside a ScrollViewer. Buttons and events are wired to small state objects that capture what a
 * click needs and usually call ReloadContentAsync after a successful action. BuildAsync picks a
 * builder by page key, so a services, HTTP, IO or cancellation error thrown while loading reaches
 * ReloadContentAsync, which shows it with a retry.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using MidnightLauncher.Design;
using MidnightLauncher.Ui;
using Resources;

namespace MidnightLauncher;

/// <summary>
/// The owner console's pages whose parts the first commit holds but whose builders are missing: the players page (the
/// search and the open reports), a player's own page, the crystals page and the tags page. Each lays out those parts
/// and loads the data their routes name; the actions are the parts' own.
/// </summary>
public sealed partial class ControlWindow : Window
{
    /// <summary>The player search (the last query comes back) and the reports still open.</summary>
    private async Task<Control> BuildPlayersAsync()
    {
        // The reports come from this request; if it throws, no controls are built and the error
        // view replaces the page.
        var data = await Client.OwnerGetAsync(StringTable.BL());
        var (view, box) = Ui.Ui.Search(Tr.Say("Player name"), 320);
        var search = new SearchBoxContext { Owner = this, SearchBox = box, Panel = Ui.Ui.Col(8) };
        // footerNote holds the last trimmed query that RefreshAsync stored, so reopening the page
        // puts the previous search back in the box and the call below reruns it.
        box.Text = footerNote;
        box.KeyDown += search.OnKeyDown;
        // The first search is started without awaiting, so the page returns at once with a loading
        // indicator in search.Panel; RefreshAsync catches its own request errors.
        _ = search.RefreshAsync();
        var reports = Ui.Ui.Col(6);
        foreach (var report in data[StringTable.xK()] as JsonArray ?? []) reports.Children.Add(BuildReportRow(report));
        // An empty report list shows the same placeholder ListState.ShowResult uses when it has no
        // lines.
        if (reports.Children.Count == 0) reports.Children.Add(Ui.Ui.Paragraph(StringTable.vk(), StringTable.K()));
        return new ScrollViewer
        {
            Content = Ui.Ui.Col(14, CreateHeaderRow(StringTable.cl(), "", null),
                WrapInCard(Tr.Say("Find a player"), Ui.Ui.Col(10, view, search.Panel)), WrapInCard(StringTable.xJ(), reports))
        };
    }

    /// <summary>A report: the status actions, the reported player's mute and remind menus, and the chat it came from.</summary>
    private Control BuildReportRow(JsonNode? report)
    {
        // One ItemActions2 is shared by every control on the row: the status buttons, the mute
        // flyout, the remind menu, the name button and the chat loader all read its Id, Kind and
        // Name.
        var actions = new ItemActions2 { Owner = this, Id = ReadString(report, StringTable.r()), Kind = ReadString(report, StringTable.aK()), Name = ReadString(report, StringTable.aN()) };
        // Button is stored on actions before the click handler is attached because OnOpenFlyout
        // anchors the mute menu to it.
        actions.Button = Ui.Ui.IconBtn(StringTable.bw(), Tr.Say("Mute"), null, StringTable.F());
        actions.Button.Click += actions.OnOpenFlyout;
        var remind = Ui.Ui.IconBtn(Ui.Icons.Clock, Tr.Say("Remind"), null, StringTable.F());
        // The remind closure passes the report Id as the path, so after a successful reminder
        // OwnerCallHandler also posts a note to this report.
        remind.Click += new FlyoutOpenClosure { Button = remind, Actions = actions }.OnClick;
        var chat = new CollapsibleScope { Panel = Ui.Ui.Col(4), Source = actions };
        // The chat panel and its border both start hidden; the PropertyChanged hook keeps the
        // border matching the panel, and ToggleAsync fetches the chat only on the first expand.
        chat.Panel.IsVisible = false;
        var chatFrame = new Border { Child = chat.Panel, IsVisible = false, Padding = new Thickness(8, 4) };
        chat.Panel.PropertyChanged += chat.OnPanelPropertyChanged;
        // A non-empty status replaces the relative time in the subtitle; an empty one falls back
        // to Ago of the report date.
        var status = ReadString(report, StringTable.XP());
        var row = Ui.Ui.Cols(StringTable.Bi(),
            Avatars.Head(actions.Kind, 30, 6),
            Ui.Ui.Col(1, Ui.Ui.Btn(actions.Name, StringTable.cL(), actions.RefreshView, StringTable.F()),
                Ui.Ui.Text(ReadString(report, StringTable.bt()) + StringTable.bG() + (status.Length > 0 ? status : Ui.Ui.Ago(ReadDate(report, StringTable.bT()))), StringTable.K(), StringTable.F())),
            Ui.Ui.Row(4,
                Ui.Ui.BtnAsync(StringTable.vL(), StringTable.H(), actions.RunPrimaryAsync, StringTable.F()),
                Ui.Ui.BtnAsync(StringTable.vM(), StringTable.f(), actions.RunSecondaryAsync, StringTable.F()),
                Ui.Ui.BtnAsync(StringTable.ay(), StringTable.cj(), actions.RunTertiaryAsync, StringTable.F()),
                actions.Button, remind, Ui.Ui.IconBtnAsync(Ui.Icons.Expand, Tr.Say("Chat"), chat.ToggleAsync, StringTable.F())));
        row.ColumnSpacing = 10;
        return Ui.Ui.Card(Ui.Ui.Col(6, row, chatFrame), 10, StringTable.BG());
    }

    /// <summary>One player: crystals, mute and remind, tag, the cosmetics they own and gifts.</summary>
    private async Task<Control> BuildPlayerAsync(string player)
    {
        // A response that is not an object becomes an empty JsonObject, so the reads below return
        // their defaults instead of throwing.
        var data = await Client.OwnerGetAsync(StringTable.vO() + Uri.EscapeDataString(player)) as JsonObject ?? [];
        var tags = (await Client.OwnerGetAsync(StringTable.cs()))[StringTable.aL()] as JsonArray ?? [];
        // cosmetics is a window field filled only when null, so later player pages reuse the
        // cached catalogue without another request.
        cosmetics ??= await Client.StudioListAsync(CancellationToken.None);
        var name = ReadString(data, StringTable.aN());
        var actions = new ControlWindowActions
        {
            Owner = this, Payload = data, Username = name, DisplayName = name, FilterItems = [],
            CountInput = CreateTextBox(Tr.Say("Amount"), 120, 7), NoteInput = CreateTextBox(Tr.Say("Note"), 260),
        };
        var header = CreateHeaderRow(name, ReadString(data, StringTable.aK()), Ui.Ui.Row(6,
            Ui.Ui.IconBtnAsync(StringTable.dG(), StringTable.df(), actions.CopyPayloadAsync, StringTable.F()),
            Ui.Ui.IconBtn(StringTable.f(), Tr.Say("Back"), actions.ShowNotice, StringTable.F())));

        var crystals = WrapInCard(StringTable.xl(), Ui.Ui.Col(10,
            CreateLabeledRow(Tr.Say("Balance"), Ui.Ui.Text(ReadLong(data, StringTable.ac()).ToString(StringTable.BP()), StringTable.b())),
            Ui.Ui.Row(12, CreateFieldRow(StringTable.Mj(), actions.CountInput), CreateInputRow(Tr.Say("Note"), actions.NoteInput)),
            Ui.Ui.Row(8, Ui.Ui.BtnAsync(Tr.Say("Give"), StringTable.l(), actions.GiveOneAsync, StringTable.F(), StringTable.bF()),
                Ui.Ui.BtnAsync(Tr.Say("Take"), StringTable.f(), actions.TakeOneAsync, StringTable.F()))));

        // Both buttons are stored on actions before their Click handlers are attached, since the
        // flyout handlers anchor to them.
        actions.ActionButton = Ui.Ui.Btn(Tr.Say("Mute"), StringTable.bw(), null, StringTable.F());
        actions.ActionButton.Click += actions.ShowActionFlyout;
        actions.GiftButton = Ui.Ui.Btn(Tr.Say("Remind"), Ui.Icons.Clock, null, StringTable.F());
        actions.GiftButton.Click += actions.ShowGiftFlyout;
        // Item 0 is the untagged choice with no Tag; every later item carries a tag id in Tag.
        // With tags a and b and the player tagged b, the items are [No tag, a, b] and index 2 is
        // selected.
        actions.PlanCombo = new ComboBox { Width = 200 };
        actions.PlanCombo.Items.Add(new ComboBoxItem { Content = Tr.Say("No tag") });
        var tag = ReadString(data[StringTable.Cn()], Tokens.KName);
        foreach (var t in tags)
        {
            actions.PlanCombo.Items.Add(new ComboBoxItem { Content = TagPill.Make(t), Tag = ReadString(t, StringTable.r()) });
            // If two tags share the player's id, the later one stays selected.
            if (ReadString(t, StringTable.r()) == tag) actions.PlanCombo.SelectedIndex = actions.PlanCombo.Items.Count - 1;
        }
        // No match leaves SelectedIndex at -1, so the untagged item is chosen.
        if (actions.PlanCombo.SelectedIndex < 0) actions.PlanCombo.SelectedIndex = 0;
        // SelectionChanged is attached only after the initial selection, so setting it above does
        // not call OnPlanChanged.
        actions.PlanCombo.SelectionChanged += actions.OnPlanChanged;
        var moderation = WrapInCard(Tr.Say("Moderation"), Ui.Ui.Col(10,
            CreateLabeledRow(Tr.Say("Muted until"), Ui.Ui.Row(8, Ui.Ui.Text(FormatDate(ReadDate(data, StringTable.@as()))), actions.ActionButton,
                Ui.Ui.BtnAsync(Tr.Say("Lift"), StringTable.f(), actions.ConfirmRemoveAsync, StringTable.F()))),
            CreateLabeledRow(Tr.Say("Reminded until"), Ui.Ui.Row(8, Ui.Ui.Text(FormatDate(ReadDate(data, StringTable.W()))), actions.GiftButton,
                Ui.Ui.BtnAsync(Tr.Say("Lift"), StringTable.f(), actions.ConfirmDeleteAsync, StringTable.F()))),
            CreateLabeledRow(Tr.Say("Tag"), actions.PlanCombo)));

        // What they own, each a pill that revokes it; then every cosmetic with a switch, filtered by the box above it.
        var owned = (data[StringTable.aG()] as JsonArray ?? []).Select(DelegateCache.Shared.ParseTextOrDefault).ToHashSet();
        // Pills follow catalogue order; an owned id with no catalogue entry gets no pill.
        var pills = CreateWrapPanel(cosmetics.Where(c => owned.Contains(c.Id)).Select(c =>
            CreateAsyncButton(c.Name, Tokens.ColorDefault, new RevokeContext { RevokeCode = c.Id, Label = c.Name, Parent = actions }.ConfirmRevokeAsync)));
        // Selected is a new collection built from owned, so the switches change it without
        // touching owned, which the pills and switch states read.
        var selection = new PutSelectionRequest { Window = this, ItemId = name, Selected = [.. owned], BasePath = name };
        // A switch's change reloads the page, as the other actions here do, so the pills and "Edit all" show it.
        selection.ApplyCallback = async () => { await selection.PutSelectionAsync(); _ = ReloadContentAsync(); };
        var (filterView, filterBox) = Ui.Ui.Search(StringTable.wK(), 320);
        var filter = new CosmeticFilter { FilterInput = filterBox, EmptyNotice = Ui.Ui.Text(StringTable.wL(), StringTable.K(), StringTable.F()), Parent = actions };
        var rows = Ui.Ui.Col(2);
        // Rows are sorted by cosmetic type, then by name.
        foreach (var c in cosmetics.OrderBy(DelegateCache.Shared.GetCosmeticKind).ThenBy(DelegateCache.Shared.GetCosmeticLabel))
        {
            var toggle = new CosmeticToggleRequest { CosmeticId = c.Id, Scope = c.Name, Owner = selection, ToggleSwitch = new Ui.Switch { IsChecked = owned.Contains(c.Id) } };
            // The switch's new state is passed to SetCosmeticAsync, whose task is not awaited
            // here.
            toggle.ToggleSwitch.IsCheckedChanged += (_, _) => toggle.SetCosmeticAsync(toggle.ToggleSwitch.IsChecked == true);
            var row = Ui.Ui.Cols(StringTable.Br(), Ui.Ui.Text(c.Name + StringTable.S() + Ui.Ui.Title(c.Type)), toggle.ToggleSwitch);
            rows.Children.Add(row);
            // Each row is paired with its name and type text, which the filter matches against.
            actions.FilterItems.Add((row, c.Name + StringTable.S() + c.Type));
        }
        // The empty notice sits after every row so the filter can show it when nothing matches.
        rows.Children.Add(filter.EmptyNotice);
        // selectedEntry keeps one filter text with the player it belongs to; the text is restored
        // only on that player's page.
        if (selectedEntry.Item1 == name) filterBox.Text = selectedEntry.Item2;
        filterBox.TextChanged += filter.OnFilterTextChanged;
        // TextChanged is attached after the restored text is set, so ApplyFilter runs here once to
        // bring the rows in line with it.
        filter.ApplyFilter();
        var editAll = Ui.Ui.Btn(Tr.Say("Edit all"), StringTable.Jr(), null, StringTable.F());
        // The tag and owned arrays are read from data when the button is clicked, not when the
        // page is built.
        editAll.Click += (_, _) => ShowCheckboxFlyout(editAll, name, name, data[StringTable.aL()] as JsonArray ?? [], data[StringTable.aG()] as JsonArray ?? []);
        var (giftSearch, giftFooter, picked) = await BuildCosmeticSectionAsync();
        actions.LoadCosmetics = picked;
        var owns = WrapInCard(StringTable.CL(), Ui.Ui.Col(10,
            owned.Count > 0 ? pills : (Control)Ui.Ui.Paragraph(StringTable.PY(), StringTable.K()),
            Ui.Ui.Row(8, filterView, editAll),
            new ScrollViewer { Content = rows, MaxHeight = 260 }));
        var gifts = WrapInCard(Tr.Say("Gift"), Ui.Ui.Col(10, giftSearch, giftFooter, Ui.Ui.Row(8,
            Ui.Ui.BtnAsync(Tr.Say("Gift"), StringTable.aV(), actions.ClaimAllAsync, StringTable.F(), StringTable.bF()),
            Ui.Ui.BtnAsync(Tr.Say("Gift all"), StringTable.aV(), actions.ClaimResultAsync, StringTable.F()))));
        return new ScrollViewer { Content = Ui.Ui.Col(14, header, crystals, moderation, owns, gifts) };
    }

    /// <summary>Crystals and cosmetics given by name, the shop's limited collection and the giveaway running.</summary>
    private async Task<Control> BuildCrystalsAsync()
    {
        var data = await Client.OwnerGetAsync(StringTable.cM());
        var gift = new CrystalGiftPanel
        {
            Window = this, RecipientBox = CreateTextBox(Tr.Say("Player name"), 200, 16), AmountBox = CreateTextBox(StringTable.Mj(), 120, 7),
            NoteBox = CreateTextBox(Tr.Say("Note"), 260), TargetBox = CreateTextBox(Tr.Say("Player name"), 200, 16),
        };
        // The cosmetic picker returns its search box, its footer and a provider for the chosen
        // cosmetics, which the gift panel reads when submitting.
        var (search, footer, picked) = await BuildCosmeticSectionAsync();
        gift.CosmeticsProvider = picked;
        var page = Ui.Ui.Col(14, CreateHeaderRow(StringTable.xl(), "", null),
            WrapInCard(StringTable.xl(), Ui.Ui.Col(10,
                Ui.Ui.Row(12, gift.RecipientBox, CreateFieldRow(StringTable.Mj(), gift.AmountBox)),
                CreateInputRow(Tr.Say("Note"), gift.NoteBox),
                Ui.Ui.Row(8, Ui.Ui.BtnAsync(Tr.Say("Give"), StringTable.l(), gift.GiveCrystalsAsync, StringTable.F(), StringTable.bF()),
                    Ui.Ui.BtnAsync(Tr.Say("Take"), StringTable.f(), gift.RemoveCrystalsAsync, StringTable.F())))),
            WrapInCard(StringTable.CL(), Ui.Ui.Col(10, gift.TargetBox, search, footer,
                Ui.Ui.BtnAsync(Tr.Say("Gift"), StringTable.aV(), gift.SubmitCosmeticAsync, StringTable.F(), StringTable.bF()))),
            BuildEntryListPanel(data[StringTable.BJ()] as JsonArray ?? [], data[StringTable.aL()] as JsonArray ?? []));
        // The giveaway card is added only when the response holds an object under that key.
        if (data[StringTable.xn()] is JsonObject giveaway)
            page.Children.Add(WrapInCard(ReadString(giveaway, StringTable.bd()), Ui.Ui.Text(FormatGiveawayLabel(giveaway), StringTable.K())));
        return new ScrollViewer { Content = page };
    }

    /// <summary>The tags there are, and giving one to a player.</summary>
    private async Task<Control> BuildTagsAsync()
    {
        var tags = (await Client.OwnerGetAsync(StringTable.cs()))[StringTable.aL()] as JsonArray ?? [];
        return new ScrollViewer
        {
            Content = Ui.Ui.Col(14, CreateHeaderRow(StringTable.Co(), "", null),
                Ui.Ui.Card(CreateWrapPanel(tags.Select(t => (Control)TagPill.Make(t))), 14, StringTable.BG()), BuildSelectorPanel(tags))
        };
    }
}
