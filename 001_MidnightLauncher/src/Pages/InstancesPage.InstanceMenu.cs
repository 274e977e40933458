/*
 * Builds the per-instance pieces of the instances page: the group submenu, the play button, the
 * status line, the right-click flyout, text describing import sources, and the handlers that
 * decide when the page rebuilds. Small helper objects (GroupEditor, InstanceRow, InstanceActions)
 * hold the instance plus the controls they need, and their methods are wired as click and
 * visual-tree handlers. Most refresh paths rebuild only while the page is visible and Opened is
 * false. Layout state such as detailsWidth, listScale and the cached Java and Bedrock views is
 * shared with the rest of the partial class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using Midnight.Bedrock;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Midnight;
using Midnight.Launcher.Minecraft;
using MidnightLauncher.Pages;
using MidnightLauncher.Ui;
using Button = Avalonia.Controls.Button;
using StringTable = Resources.StringTable;
namespace MidnightLauncher.Pages;

public sealed partial class InstancesPage : Page, IArgumentPage
{
    /// <summary>
    /// Settings folders come first, then the group of each instance, so first-seen order and
    /// spelling win. Null groups become empty strings and are dropped, and duplicates are compared
    /// case-insensitively. Example: folders ["Mods"] with instance groups "mods", null and "PvP"
    /// give ["Mods", "PvP"].
    /// </summary>
    private static List<string> GetGroupNames()
    {
        var folders = new List<string>();
        foreach (var value in App.State.Core.Settings.InstanceFolders.Concat(App.State.Core.Instances.List().Select(instance => instance.Group ?? "")))
        {
            if (value.Length > 0 && !folders.Contains(value, StringComparer.OrdinalIgnoreCase))
                folders.Add(value);
        }
        return folders;
    }
    /// <summary>
    /// Trims the value, with null falling back to a string-table value, and returns null if the
    /// result is empty. Longer names are cut to 30 characters and trimmed again, so a cut that
    /// lands just after a space leaves no trailing whitespace.
    /// </summary>
    private static string? TruncateName(string value) => (value ?? StringTable.O()).Trim() is var folder && folder.Length > 0 ? folder.Length <= 30 ? folder : folder[..30].Trim() : null;
    /// <summary>
    /// One GroupEditor is shared by every item, and changed is handed to it as the callback after
    /// an edit. Each known group gets a GroupItemContext whose InstanceId holds the group name. A
    /// themed icon marks the instance's current group, matched case-insensitively.
    /// </summary>
    internal static MenuItem CreateGroupMenuItem(Instance instance, Action changed)
    {
        var editor = new GroupEditor { Instance = instance, OnChanged = changed };
        var menu = new MenuItem { Header = StringTable.ain(), Icon = Icons.Make(StringTable.dH(), 14, null, 2) };
        foreach (var group in GetGroupNames())
        {
            var choice = new GroupItemContext { Owner = editor };
            var current = string.Equals(choice.Owner.Instance.Group, group, StringComparison.OrdinalIgnoreCase);
            var item = new MenuItem { Header = group, Icon = current ? Icons.Themed(StringTable.H(), StringTable.h(), 14, 2) : null };
            choice.InstanceId = group;
            item.Click += choice.OnClick;
            menu.Items.Add(item);
        }
        // The reset item appears only when the instance already has a non-empty group.
        if (editor.Instance.Group is { Length: > 0 })
        {
            var reset = new MenuItem { Header = StringTable.aiO(), Icon = Icons.Make(StringTable.f(), 14, null, 2) };
            reset.Click += editor.OnResetGroup;
            menu.Items.Add(reset);
        }
        // The separator is added only when group or reset items exist above it, so a menu holding
        // just the prompt item has no leading separator.
        if (menu.Items.Count > 0)
            menu.Items.Add(new Separator());
        var prompt = new MenuItem { Header = StringTable.aIK(), Icon = Icons.Make(StringTable.Cv(), 14, null, 2) };
        prompt.Click += editor.OnPromptGroupAsync;
        menu.Items.Add(prompt);
        return menu;
    }
    /// <summary>
    /// Reads the instance's state, action, phase and main-action flag from Play once, so the button
    /// shows a snapshot. The large variant uses spacing 9 and icon size 16 instead of 7 and 13,
    /// plus the custom font size and SemiBold weight on the name text. The main action gets glass
    /// decor behind its content and an extra style class.
    /// </summary>
    internal static Button CreatePlayButton(Instance instance, bool large = false, double fontSize = 14)
    {
        var row = new InstanceRow { UseCustomFont = large, FontSizeValue = fontSize, Instance = instance };
        var state = Play.StateOf(row.Instance);
        var (label, icon, enabled) = Play.ActionOf(row.Instance);
        var phase = Play.PhaseOf(row.Instance);
        var busy = state.Busy;
        var main = Play.MainAction(row.Instance);
        var content = Ui.Ui.IconLabel(row.UseCustomFont ? 9 : 7, Icons.Themed(icon, main ? StringTable.Nm() : StringTable.h(), row.UseCustomFont ? 16 : 13, 2), row.CreateLabel(label));
        var button = new Button { Content = main ? PixelGlassDecor.Behind(content) : content, HorizontalContentAlignment = HorizontalAlignment.Center, IsEnabled = enabled };
        // Tooltip choice: busy wins first. Running yields the instance name joined with the label
        // when enabled, or a fixed suffix when disabled. Every other phase yields the label, a
        // separator and the name.
        row.ActionButton = Ui.Ui.Tip(button, busy ? StringTable.aip() : phase == Play.Phase.Running ? enabled ? row.Instance.Name + StringTable.aio() + label + StringTable.aiP() : row.Instance.Name + StringTable.aae() : label + StringTable.S() + row.Instance.Name);
        if (main) row.ActionButton.Classes.Add(StringTable.bF());
        row.ActionButton.Click += row.OnPlayClicked;
        row.NameText = new ShortText(label, TrimProgressLabel(label)) { TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center };
        if (row.UseCustomFont)
        {
            row.NameText.FontSize = row.FontSizeValue;
            row.NameText.FontWeight = FontWeight.SemiBold;
        }
        row.ProgressBar = new ButtonProgress();
        // The progress bar, the optional decor and the name text are added in this order, so the
        // text draws on top of the bar.
        var panel = new Panel();
        panel.Children.Add(row.ProgressBar);
        if (main) panel.Children.Add(new PixelGlassDecor());
        panel.Children.Add(row.NameText);
        row.ContentPanel = panel;
        row.ActionButton.AttachedToVisualTree += row.OnAttached;
        row.ActionButton.DetachedFromVisualTree += row.OnDetached;
        return row.ActionButton;
    }
    /// <summary>
    /// Launching falls back to a fixed text when the status is empty. Running shows the loaded
    /// version only for a Midnight client whose loading has been confirmed. Any other phase reports
    /// the last-played time in lower case, or a fixed text if the instance was never played.
    /// </summary>
    public static string StatusText(Instance instance)
    {
        var save = Play.StateOf(instance);
        return Play.PhaseOf(instance) switch
        {
            Play.Phase.NeedsInstall => StringTable.aiQ() + (instance.Loader is not null ? StringTable.kK() + instance.LoaderName : StringTable.O()) + (instance.MidnightClient ? StringTable.aiq() : StringTable.O()),
            Play.Phase.NeedsUpdate => StringTable.EO() + Notices.ClientUpdate + StringTable.aiR(),
            Play.Phase.Preparing or Play.Phase.Downloading => save.Status,
            Play.Phase.Launching => save.Status.Length > 0 ? save.Status : StringTable.air(),
            Play.Phase.Running => instance.MidnightClient && save.MidnightConfirmed ? StringTable.aiS() + save.LoadedVersion : StringTable.dO(),
            _ => instance.LastPlayed is null ? StringTable.ais() : StringTable.OD() + Ui.Ui.Ago(instance.LastPlayed).ToLowerInvariant()
        };
    }
    /// <summary>
    /// Checks node itself and each visual parent, stopping before stop. If stop is not an ancestor,
    /// the walk runs to the root.
    /// </summary>
    internal static bool IsAncestorOfType<T>(Visual node, Visual stop)
    {
        for (var item = node; item is not null && item != stop; item = item.GetVisualParent())
            if (item is T) return true;
        return false;
    }
    /// <summary>
    /// Danger items get a themed icon and an extra style class. The click wrapper discards the
    /// sender and event arguments.
    /// </summary>
    internal static MenuItem AddFlyoutItem(MenuFlyout flyout, string title, string icon, Action click, bool danger = false)
    {
        var item = new MenuItem { Header = title, Icon = danger ? Icons.Themed(icon, StringTable.dW(), 14, 2) : Icons.Make(icon, 14, null, 2) };
        if (danger) item.Classes.Add(StringTable.bD());
        item.Click += (_, _) => click();
        flyout.Items.Add(item);
        return item;
    }
    /// <summary>
    /// The pin label is chosen from Pinned at the moment the menu is built. Rebuild is passed to
    /// the group submenu so the page redraws after a group change. Delete sits alone after a
    /// separator and is styled as danger.
    /// </summary>
    private void ShowInstanceMenu(Instance instance, Control target)
    {
        var actions = new InstanceActions { Page = this, Instance = instance };
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        AddFlyoutItem(menu, StringTable.NR(), StringTable.Fj(), actions.OpenDetails, false);
        AddFlyoutItem(menu, StringTable.eP(), StringTable.eo(), actions.OpenInstance, false);
        AddFlyoutItem(menu, StringTable.Nr(), StringTable.Jr(), actions.Rename, false);
        AddFlyoutItem(menu, StringTable.NS(), StringTable.dG(), actions.Duplicate, false);
        AddFlyoutItem(menu, actions.Instance.Pinned ? StringTable.NT() : StringTable.Ns(), StringTable.Ho(), actions.TogglePinned, false);
        menu.Items.Add(CreateGroupMenuItem(actions.Instance, Rebuild));
        AddFlyoutItem(menu, StringTable.Nt(), StringTable.gf(), actions.ReloadInstance, false);
        AddFlyoutItem(menu, StringTable.QQ(), StringTable.gg(), actions.Export, false);
        AddFlyoutItem(menu, StringTable.Qq(), StringTable.bz(), actions.ChangeVersion, false);
        AddFlyoutItem(menu, StringTable.Eb(), StringTable.dX(), actions.Repair, false);
        AddFlyoutItem(menu, StringTable.dg(), StringTable.dH(), actions.OpenFolder, false);
        menu.Items.Add(new Separator());
        AddFlyoutItem(menu, StringTable.Nu(), StringTable.Er(), actions.Delete, true);
        menu.ShowAt(target);
    }

    /// <summary>
    /// Without a Kind, the game version stands alone when mods are supported. Otherwise the loader
    /// is appended, with one loader value mapped to a fixed label and any other title-cased. With a
    /// Kind, the loader name follows, plus a short loader version when one is present.
    /// </summary>
    private static string DescribeImportSource(ImportSource source)
    {
        var kind = source.Kind;
        if (kind is null)
            return source.ModsSupported ? source.GameVersion : source.GameVersion + StringTable.S() + (source.Loader == StringTable.aeL() ? StringTable.ael() : Ui.Ui.Title(source.Loader));
        var version = source.LoaderVersion is { Length: > 0 } loaderVersion ? StringTable.S() + ModLoaders.Short(kind, source.GameVersion, loaderVersion) : StringTable.O();
        return source.GameVersion + StringTable.S() + ModLoaders.Name(kind) + version;
    }
    /// <summary>
    /// Conditions are checked in priority order: mods unsupported first, then one specific Kind on
    /// a game version ClientMod supports (split by Origin), then no Kind, then the fallback.
    /// </summary>
    private static string GetImportStatus(ImportSource source)
        => !source.ModsSupported ? StringTable.aiT()
        : source.Kind == StringTable.aeB() && ClientMod.Supports(source.GameVersion) ? source.Origin == StringTable.ait() ? StringTable.aiu() : StringTable.aiU()
        : source.Kind is null ? StringTable.aiV()
        : StringTable.aiv();
    /// <summary>
    /// More than four values collapse to the first three plus a count of the rest. For example, six
    /// values give three names and "3". Exactly four values are listed in full.
    /// </summary>
    private static string DescribeEntries(IReadOnlyList<string> values)
        => values.Count > 4 ? string.Join(StringTable.kK(), values.Take(3)) + StringTable.lT() + (values.Count - 3) + StringTable.aaD() : Ui.Ui.List(values);
    /// <summary>
    /// Only entries with a positive size count. Categories come out in the fixed order of the
    /// array, each at most once, whatever order the entries arrive in.
    /// </summary>
    private static string DescribeEntries(IEnumerable<(string Name, long Size)> entries)
    {
        var keys = entries.Where(item => item.Size > 0).Select(item => GetFileCategory(item.Name)).ToHashSet();
        return Ui.Ui.List(new[] { StringTable.nK(), StringTable.gF(), StringTable.EF(), StringTable.Od(), StringTable.eP(), StringTable.OQ() }.Where(keys.Contains).ToList());
    }
    private static string SortKey = StringTable.aIl();
    /// <summary>
    /// A second click within 700 ms of lastClickTime is marked handled, so it goes no further.
    /// </summary>
    private void OnPointerPressed(object? s, PointerPressedEventArgs e)
    {
        if (e.ClickCount >= 2 && DateTime.UtcNow - lastClickTime < TimeSpan.FromMilliseconds(700)) e.Handled = true;
    }
    private void OnSearchChanged(string arg)
    {
        if (IsVisible && !Opened) RefreshCard(arg);
    }
    private void RefreshIfShown()
    {
        if (IsVisible && !Opened) Rebuild();
    }
    /// <summary>
    /// The refresh is posted rather than run now, and RefreshDeferred checks visibility when it
    /// runs, not when it is queued.
    /// </summary>
    private void QueueRefresh()
    {
        AppState.Post(RefreshDeferred);
    }
    private void RefreshDeferred()
    {
        if (IsVisible && !Opened) Rebuild();
    }
    private void QueueUpdateRefresh()
    {
        AppState.Post(RefreshIfUpdated);
    }
    /// <summary>
    /// Rebuilds only while the selected group equals one particular string-table key.
    /// </summary>
    private void RefreshIfUpdated()
    {
        if (IsVisible && !Opened && selectedGroup == StringTable.kg()) Rebuild();
    }
    /// <summary>
    /// The cached view is told it is hidden and then dropped, so Rebuild runs with no cached
    /// Bedrock view.
    /// </summary>
    private void ResetBedrockView()
    {
        bedrockInstanceView?.Hidden();
        bedrockInstanceView = null;
        Rebuild();
    }
    private void ResetJavaView()
    {
        instanceView?.Hidden();
        instanceView = null;
        Rebuild();
    }
    /// <summary>
    /// Fixes the height at 38 and binds the corner radius to a resource key, so theme changes reach
    /// the button.
    /// </summary>
    internal static Button CreateActionButton(string title, string icon, Action click)
    {
        var button = Ui.Ui.Tip(Ui.Ui.Btn(title, icon, click), title);
        button.Height = 38;
        BindCornerRadius(button, StringTable.Gh());
        return button;
    }
    /// <summary>
    /// Returns the first TextBlock among the logical descendants, or null when the button has none.
    /// </summary>
    internal static TextBlock? FindLabel(Button button)
    {
        return button.GetLogicalDescendants().OfType<TextBlock>().FirstOrDefault();
    }
    private void OnSizeChanged(object? s, SizeChangedEventArgs e)
    {
        // Adds 48 to the new width and picks a panel width of 432, 360 or 340. Example: 1300 + 48
        // = 1348, which gives 360. Changes under 0.5 are ignored to avoid redundant relayouts;
        // otherwise listScale is reapplied at the new width.
        var width = e.NewSize.Width + 48;
        var target = width >= 1500 ? 432d : width >= 1250 ? 360d : 340d;
        if (Math.Abs(detailsWidth - target) > 0.5) { detailsWidth = target; detailsHost.Width = target; ApplyPanelProgress(listScale); }
    }
    private void OnRefreshRequested(object? s, RoutedEventArgs e)
    {
        ToggleDetails();
    }
    /// <summary>
    /// The setting is saved off, and listScale is reset to 1 before the rebuild so the list fills
    /// the freed space.
    /// </summary>
    private void HideDetails()
    {
        Page.State.Core.Settings.ShowInstanceDetails = false;
        Page.State.Core.SaveSettings();
        listScale = 1d;
        Rebuild();
    }
    private bool MatchesFilter(BedrockSetup item)
    {
        // An empty search matches every setup; otherwise a case-insensitive substring match is
        // used.
        return searchText.Length is 0 || item.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase);
    }
    private InstanceGrid BuildSetupGrid(IEnumerable<BedrockSetup> list)
    {
        var grid = new InstanceGrid { Beside = Beside };
        foreach (var item in list) grid.Children.Add(Card(item));
        return grid;
    }
    /// <summary>
    /// Key 0 gets a fixed label instead of a name from HudProcess.
    /// </summary>
    internal static string KeyLabel(int key) => key == 0 ? StringTable.aiW() : HudProcess.KeyName(key);
    /// <summary>
    /// Keeps only the text after the last space when the value ends in '%'. "Downloading 42%"
    /// becomes "42%". Without a space, or with the space at index 0, the value is returned
    /// unchanged.
    /// </summary>
    internal static string TrimProgressLabel(string value) => value.EndsWith('%') && value.LastIndexOf(' ') is > 0 and var index ? value[(index + 1)..] : value;
    /// <summary>
    /// Lays the buttons out right-aligned with 8 spacing and a 16-unit top margin.
    /// </summary>
    internal static Control CreateButtonRow(params Control[] buttons)
    {
        var row = Ui.Ui.Row(8, buttons);
        row.HorizontalAlignment = HorizontalAlignment.Right;
        row.Margin = new Thickness(0, 16, 0, 0);
        return row;
    }
}
