using System.Net.Http;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Midnight.Launcher.Services;
using MidnightLauncher.Ui;
using Resources;

namespace MidnightLauncher;

/// <summary>
/// The owner console's missing pieces: the page switcher, the action runner, the card frame, the menus, and the state
/// the page builders' closures share. Routes the code names nowhere (the server's actions, the notes) are this
/// project's own, under the owner prefix the server section reads (README "Stand-ins").
/// </summary>
public sealed partial class ControlWindow : Window
{
    private string? shownPage;

    /// <summary>Mute and reminder lengths, in minutes; the last one has no end.</summary>
    private static readonly (int? Minutes, string Kind)[] Lengths =
        [(60, Tr.Say("Hour")), (1440, Tr.Say("Day")), (10080, Tr.Say("Week")), (null, "")];

    private Task<Control> BuildAsync(string key) =>
        key == StringTable.cu() ? BuildHistorySectionAsync()
        : key == StringTable.z() ? BuildServerSectionAsync()
        : key == StringTable.BJ() ? BuildPageAsync()
        : key == StringTable.BL() ? selectedPlayer is { } player ? BuildPlayerAsync(player) : BuildPlayersAsync()
        : key == StringTable.cM() ? BuildCrystalsAsync()
        : key == StringTable.cs() ? BuildTagsAsync()
        : key == StringTable.cO() ? RedeemCodesSection()
        : key == StringTable.cH() ? Task.FromResult(BuildNotesEditor())
        : BuildOverviewAsync();

    /// <summary>
    /// Builds the selected page. Reloading the page on show keeps its scroll offsets; a page that can't load shows
    /// why, with a retry. A newer selection made while a page loads wins.
    /// </summary>
    private async Task ReloadContentAsync()
    {
        var key = selectedPage;
        var offsets = key == shownPage ? GetScrollOffsets(contentHost.Content as Control) : [];
        if (key != shownPage) contentHost.Content = Ui.Ui.Loading(StringTable.yI());
        Control view;
        try
        {
            view = await BuildAsync(key);
            lastError = null;
        }
        catch (Exception ex) when (ex is ServicesException or HttpRequestException or IOException or TaskCanceledException)
        {
            lastError = ex.Message;
            view = Ui.Ui.State(StringTable.dv(), Title ?? "", ex.Message, Ui.Ui.Btn(StringTable.yJ(), StringTable.bz(), () => _ = ReloadContentAsync()), true);
        }
        if (key != selectedPage) return;
        contentHost.Content = view;
        shownPage = key;
        // The offsets are put back once the new page has been laid out and has an extent.
        if (offsets.Count > 0)
            Dispatcher.UIThread.Post(() =>
            {
                var scrolls = FindScrollViewers(view);
                for (int i = 0; i < Math.Min(offsets.Count, scrolls.Count); i++) scrolls[i].Offset = offsets[i];
            }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Runs an owner action, after asking when <paramref name="confirm"/> describes it. True when it went through; a
    /// refusal or a lost connection shows in the status line.
    /// </summary>
    private async Task<bool> RunActionAsync(Func<Task> action, string? confirm)
    {
        if (confirm != null && !await overlay.Confirm(Title ?? "", confirm, Tr.Continue)) return false;
        try
        {
            await action();
            return true;
        }
        catch (Exception ex) when (ex is ServicesException or HttpRequestException or IOException or TaskCanceledException)
        {
            ShowStatus(ex.Message, true);
            return false;
        }
    }

    private static Border WrapInCard(string title, Control body) =>
        Ui.Ui.Card(Ui.Ui.Col(10, Ui.Ui.T(title, "Strong"), body), 14, StringTable.BG());

    /// <summary>A found player as a card that opens the player's page.</summary>
    private Control BuildEntry(JsonNode? user)
    {
        var open = new EntryScope { Owner = this, Target = ReadString(user, StringTable.aK()) };
        var row = Ui.Ui.Cols(StringTable.Bi(), Avatars.Head(open.Target, 30, 6), Ui.Ui.T(ReadString(user, StringTable.aN()), StringTable.b()));
        row.ColumnSpacing = 10;
        row.Margin = new Thickness(10, 8);
        var button = Ui.Ui.Classes<Button>(new Button { Content = row, HorizontalContentAlignment = HorizontalAlignment.Stretch }, StringTable.BX());
        button.Click += open.OnNavigateClick;
        return button;
    }

    private static string LengthLabel(int? minutes, string kind) => minutes == null ? StringTable.vq() : StringTable.vQ() + kind.ToLowerInvariant();

    /// <summary>Mute lengths for a player; each item mutes for that long, the last for good.</summary>
    private FlyoutBase BuildMuteMenu(string id, string label)
    {
        var target = new MuteMenuScope { Owner = this, Id = id, Label = label };
        var menu = new MenuFlyout();
        foreach (var (minutes, kind) in Lengths)
        {
            var item = new MenuItem { Header = LengthLabel(minutes, kind) };
            item.Click += new MuteItemScope { Target = target, Index = minutes, Kind = kind }.OnRefreshClick;
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>Reminder lengths for a player; an item tied to an entry (<paramref name="id"/>) also notes it there.</summary>
    private FlyoutBase BuildRemindMenu(Button anchor, string kind, string name, string? id)
    {
        var target = new OwnerCallInfo { Owner = this, Id = kind, Label = name, Path = id };
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        foreach (var (minutes, unit) in Lengths)
        {
            var item = new MenuItem { Header = LengthLabel(minutes, unit) };
            item.Click += new OwnerCallHandler { Target = target, Index = minutes, Kind = unit }.OnSaveClick;
            menu.Items.Add(item);
        }
        return menu;
    }

    // The claims page's actions, through the closures that hold them.
    private OwnerState Scope => new() { OwnerWindow = this };

    /// <summary>Gives the chosen type's key to the name typed beside it.</summary>
    private async Task SaveAsync((string Key, string Label)[] types, ComboBox source, TextBox box)
    {
        var name = box.Text?.Trim() ?? "";
        if (name.Length == 0) { ShowStatus(StringTable.anj(), true); return; }
        var key = types[Math.Max(0, source.SelectedIndex)].Key;
        if (await RunActionAsync(() => Client.OwnerPostAsync(StringTable.aNy(), new { key, label = name, enabled = true }), null))
            _ = ReloadContentAsync();
    }

    private Task PostOwnerAsync(string key, string label) => new ItemRowState { TargetKey = key, Label = label, Scope = Scope }.PostOwnerAsync();

    private static void AppendArray(List<string> lines, JsonNode node, string key, string label)
    {
        var holder = new NodeHolder { Node = node };
        new ListState { Lines = lines }.AppendArray(key, label, ref holder);
    }

    private void ShowResult(string title, List<string> lines) => new ListState { Lines = lines, Title = title, Owner = Scope }.ShowResult();

    private Task DeleteAsync(string path) => new CosmeticRowState { Path = path, Owner = Scope }.DeleteAsync();

    // The redeem codes page's actions, through the closures that hold them.
    private Task CopyStudioCodeAsync(TextBox title, TextBox amount, TextBox uses, TextBox days, ComboBox cosmetic) =>
        new StudioCodeContext { Window = this, TitleBox = title, CodeBox = amount, StatusBox = uses, NoteBox = days, CosmeticBox = cosmetic }.CopyStudioCodeAsync();

    private Task CopyCodeAsync(string code) => new CodeRowState { Code = code, Owner = new StudioCodeContext { Window = this } }.CopyCodeAsync();

    private Task DeleteCodeWithConfirmAsync(string code) => new CodeRowState { Code = code, Owner = new StudioCodeContext { Window = this } }.DeleteCodeWithConfirmAsync();

    /// <summary>The window a page's actions reload.</summary>
    private sealed class OwnerState
    {
        public ControlWindow OwnerWindow;
    }

    /// <summary>The owner record a list reads its arrays from.</summary>
    private struct NodeHolder
    {
        public JsonNode? Node;
    }

    private sealed partial class ItemRowState
    {
        public string TargetKey;
        public string Label;
        public OwnerState Scope;
    }

    // Request bodies the owner routes take.
    private sealed record IdsBody<T>(T Ids);
    private sealed record ValueBody<T>(T Value);
    private sealed record ListBody<T>(T Items);
    private sealed record EmptyBody;

    /// <summary>A winner's card opens that player's page.</summary>
    private sealed class ActionClickHandler
    {
        public ControlWindow Owner;
        public string Argument;

        internal void OnActionClick(object? sender, RoutedEventArgs e) => Owner.SelectPage(StringTable.BL(), Argument);
    }

    /// <summary>The overview's counts; a card that names a page opens it.</summary>
    private sealed class DetailsGrid
    {
        public ControlWindow Owner;
        public UniformGrid StatGrid;

        internal void AddStatCard(string icon, string label, long value, string? target, bool highlighted)
        {
            var content = Ui.Ui.Col(4,
                Ui.Ui.Row(7, Ui.Icons.Themed(icon, highlighted && value > 0 ? "Accent" : StringTable.BW(), 14, 2), Ui.Ui.T(label, "Small", "Faint")),
                Ui.Ui.T(value.ToString(StringTable.BP()), StringTable.b()));
            content.Margin = new Thickness(14, 12);
            if (target == null)
            {
                StatGrid.Children.Add(Ui.Ui.Card(content, 0, StringTable.BG()));
                return;
            }
            var button = Ui.Ui.Classes<Button>(new Button { Content = content, HorizontalContentAlignment = HorizontalAlignment.Stretch }, StringTable.BX());
            button.Click += (_, _) => Owner.SelectPage(target);
            StatGrid.Children.Add(button);
        }
    }

    /// <summary>The shop's limited collection (crystals page): removing an item, and adding from those not on it yet.</summary>
    private sealed class EntryListClosure
    {
        public ControlWindow Window;
        public JsonArray Items;
        public JsonArray Rows;
        public Button Button;

        internal void OnRefreshClicked(object? sender, RoutedEventArgs e) => Window.ShowDatePickerFlyout(Button, Items, Rows);
    }

    private sealed class EntryRowClosure
    {
        public EntryListClosure Parent;
        public JsonNode? Node;
        public string Id;

        internal async Task RemoveAsync()
        {
            if (await Parent.Window.RunActionAsync(() => Client.OwnerSendAsync(HttpMethod.Delete, StringTable.cM() + "/" + Uri.EscapeDataString(Id), null), ReadString(Node, StringTable.aN())))
                _ = Parent.Window.ReloadContentAsync();
        }
    }

    /// <summary>Adds the checked items to the limited collection named by the note, until the date.</summary>
    private sealed class DateFilterContext
    {
        public ControlWindow Window;
        public HashSet<string> SelectedIds;
        public StackPanel CheckPanel;
        public TextBox NoteBox;
        public CalendarDatePicker DatePicker;
        public Flyout Flyout;

        internal bool IsNotSelected(JsonNode? entry) => !SelectedIds.Contains(ReadString(entry, StringTable.r()));

        internal async Task ApplyFilterAsync()
        {
            var date = DatePicker.SelectedDate?.ToString("O") ?? "";
            var ids = CheckPanel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToList();
            if (ids.Count == 0) return;
            Flyout.Hide();
            var name = NoteBox.Text?.Trim() ?? "";
            foreach (var id in ids)
                if (!await Window.RunActionAsync(() => Client.OwnerPostAsync(StringTable.cM() + "/" + Uri.EscapeDataString(id), new { name, value = date }), null)) return;
            _ = Window.ReloadContentAsync();
        }
    }

    /// <summary>Puts the checked entries as the target's whole selection.</summary>
    private sealed class BulkSubmitContext
    {
        public ControlWindow Window;
        public string TargetId;
        public string Title;
        public StackPanel CheckPanel;
        public Flyout Flyout;

        internal async Task RunAsync()
        {
            var put = new PutSelectionRequest
            {
                Window = Window, ItemId = TargetId,
                Selected = CheckPanel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToHashSet(),
            };
            Flyout.Hide();
            if (await Window.RunActionAsync(put.PutSelectionAsync, null)) _ = Window.ReloadContentAsync();
        }
    }

    /// <summary>Posts a new note with its name and text.</summary>
    private sealed class CreateProfileHandler
    {
        public ControlWindow Owner;
        public TextBox NameBox;
        public TextBox DescriptionBox;
        public Button SubmitButton;

        internal async Task CreateProfileAsync()
        {
            var name = NameBox.Text?.Trim() ?? "";
            if (name.Length == 0) { Owner.ShowStatus(StringTable.anj(), true); return; }
            if (!await Owner.RunActionAsync(() => Client.OwnerPostAsync(StringTable.cH(), new { name, description = DescriptionBox.Text?.Trim() ?? "" }), null)) return;
            Owner.ShowStatus(name + StringTable.anf(), false);
            NameBox.Text = DescriptionBox.Text = "";
        }
    }

    /// <summary>The owner's server: setting it up, installing, rescanning, resetting and stopping it, and its folders.</summary>
    private sealed class ItemActions
    {
        public ControlWindow Window;
        public string? FilePath;
        public string? TargetPath;
        public StackPanel ListPanel;
        public Button ActionButton;

        private async Task PostAsync(string action, string? confirm)
        {
            if (await Window.RunActionAsync(() => Client.OwnerPostAsync(StringTable.z() + "/" + action, new EmptyBody()), confirm))
                _ = Window.ReloadContentAsync();
        }

        internal Task LoadListAsync() => PostAsync("install", null);
        internal Task RescanAsync() => PostAsync("rescan", null);
        internal Task ConfirmResetAsync() => PostAsync("reset", StringTable.wU());

        internal async Task ConfirmAndRefreshAsync()
        {
            if (await Window.RunActionAsync(() => Client.OwnerSendAsync(HttpMethod.Delete, StringTable.z(), null), StringTable.WI()))
                _ = Window.ReloadContentAsync();
        }

        internal void OpenFile() => Files.Open(FilePath!);
        internal void OpenTarget() => Files.Open(TargetPath!);

        internal async Task CopyPathAsync()
        {
            if (Window.Clipboard is { } clipboard) await clipboard.SetTextAsync(TargetPath);
            Window.ShowStatus(StringTable.anD(), false);
        }
    }

    /// <summary>The setup step: the server's password.</summary>
    private sealed class PasswordState
    {
        public ItemActions Owner;
        public TextBox NameBox;

        internal async Task SubmitAsync()
        {
            var password = NameBox.Text ?? "";
            if (password.Length == 0) { Owner.Window.ShowStatus(StringTable.anj(), true); return; }
            if (await Owner.Window.RunActionAsync(() => Client.OwnerPostAsync(StringTable.z() + "/setup", new { password }), null))
                _ = Owner.Window.ReloadContentAsync();
        }
    }

    /// <summary>The selectors and actions the page builders' lists share.</summary>
    private sealed class DelegateCache
    {
        public static readonly DelegateCache Shared = new();

        /// <summary>An id, given as itself or as an entry's id.</summary>
        internal string ParseTextOrDefault(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : ReadString(n, StringTable.r());
        internal string ParseTextAlt(JsonNode? n) => ParseTextOrDefault(n);
        internal string GetCosmeticKind(Cosmetic c) => c.Type;
        internal string GetCosmeticType(Cosmetic c) => c.Type;
        internal string GetCosmeticLabel(Cosmetic c) => c.Name;
        internal string GetCosmeticName(Cosmetic c) => c.Name;
        internal ComboBoxItem BuildComboItem(Cosmetic c) => new() { Content = c.Name, Tag = c };

        /// <summary>The launcher's data folder, where the server's files go.</summary>
        internal void OpenTertiaryFolder() => Files.Open(App.Paths.Root);
    }
}
