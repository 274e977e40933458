/*
 * Builds three parts of the control window: a searchable checklist of cosmetics, a single-choice
 * cosmetic combo with its own search box, and a server section drawn from an owner record. Both
 * cosmetic builders share the window's `cosmetics` field, so the studio list is fetched only while
 * that field is still null. Each builder puts its controls in a small state object
 * (`CosmeticListPanel`, `ComboState`, `ItemActions`) and wires that object's handlers to control
 * events, so later behaviour runs through those objects. `NotifyAsync` runs one action and reloads
 * the content when the action reports success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using MidnightLauncher.Ui;
using Midnight.Launcher.Services;
using Resources;
using static MidnightLauncher.Ui.Ui;

namespace MidnightLauncher;

public sealed partial class ControlWindow : Avalonia.Controls.Window
{
    /// <summary>
    /// The third tuple item is a delegate, not a list, so the caller reads the checked cosmetics
    /// when it invokes it rather than when the section is built.
    /// </summary>
    private async Task<(Control SearchContent, Control FooterNode, Func<List<Cosmetic>> FilterList)> BuildCosmeticSectionAsync()
    {
        var panel = new CosmeticListPanel();
        // The fetched list is cached on the window, and `PickCosmeticAsync` reuses it; passing
        // `CancellationToken.None` means the fetch cannot be cancelled from here.
        cosmetics ??= await Client.StudioListAsync(CancellationToken.None);
        var (searchContent, searchBox) = Ui.Ui.Search(StringTable.wK(), 320);
        panel.SearchBox = searchBox;
        panel.SearchBox.MaxLength = 60;
        var cosmeticList = Ui.Ui.Col(0);
        // Each entry keeps the row checkbox, its cosmetic and a search text, so the panel's filter
        // and count handlers can work on `Entries` without walking the visual tree.
        panel.Entries = new List<(CheckBox, Cosmetic, string)>();
        panel.CountLabel = Ui.Ui.Text(StringTable.O(), StringTable.K(), StringTable.F());
        var clear = Ui.Ui.Btn(StringTable.wk(), StringTable.f(), null, StringTable.F(), StringTable.g());
        // Rows are ordered by the shared kind selector first, then by the label selector within
        // each kind.
        foreach (var item in cosmetics.OrderBy(DelegateCache.Shared.GetCosmeticKind).ThenBy(DelegateCache.Shared.GetCosmeticLabel))
        {
            // Two specific type values are swapped for display strings; any other type is shown as
            // it is.
            var type = item.Type == StringTable.mI() ? StringTable.vG()
                : item.Type == StringTable.HV() ? StringTable.vg() : item.Type;
            var typeText = Ui.Ui.Title(type);
            var nameText = Ui.Ui.Text(item.Name);
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            var meta = Ui.Ui.Cols(StringTable.Br(), nameText, Ui.Ui.Text(typeText, StringTable.E(), StringTable.F()));
            meta.ColumnSpacing = 12;
            foreach (var child in meta.Children) child.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            var row = new Avalonia.Controls.CheckBox
            {
                Content = meta,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            };
            row.Classes.Add(StringTable.BX());
            row.IsCheckedChanged += panel.OnFilterChanged;
            cosmeticList.Children.Add(row);
            // The stored search text joins the cosmetic name and the displayed type with a
            // separator, so it holds both.
            panel.Entries.Add((row, item, item.Name + StringTable.S() + typeText));
        }
        // The label text depends on whether any entries were built, and it is added after all rows
        // so it sits at the end of the list.
        panel.EmptyLabel = Ui.Ui.Text(panel.Entries.Count == 0 ? StringTable.PY() : StringTable.wL(), StringTable.K(), StringTable.F());
        cosmeticList.Children.Add(panel.EmptyLabel);
        // Handlers are attached only after every row and the empty label exist, so they never see
        // a half-built `Entries` list.
        panel.SearchBox.TextChanged += panel.OnSearchChanged;
        clear.Click += panel.OnClearClicked;
        // Running the filter and the count once here makes the first view match the empty search
        // box and the unchecked rows before any user input.
        panel.ApplyFilter();
        panel.UpdateCountLabel();
        // `MaxHeight` 208 caps the list, so longer lists scroll inside the 320-wide viewer, which
        // matches the search width.
        var listScroll = new ScrollViewer { Content = cosmeticList, MaxHeight = 208, Width = 320, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Padding = new Avalonia.Thickness(0, 0, 14, 0) };
        var note = Ui.Ui.Row(8, clear, panel.CountLabel);
        foreach (var child in note.Children) child.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;

        return (Ui.Ui.Col(8, searchContent, listScroll), note, new Func<List<Cosmetic>>(panel.GetSelectedCosmetics));
    }

    /// <summary>
    /// `currentCosmeticId` picks the preselected item, and `focusOnAttach` decides whether the
    /// search box registers its attach handler.
    /// </summary>
    private async Task<(Avalonia.Controls.Control Content, Avalonia.Controls.ComboBox Picker)> PickCosmeticAsync(string currentCosmeticId, string defaultLabel, bool focusOnAttach)
    {
        var state = new ComboState();
        state.CurrentCosmeticId = currentCosmeticId;
        cosmetics ??= await Client.StudioListAsync(CancellationToken.None);
        state.CosmeticCombo = new Avalonia.Controls.ComboBox
        {
            Width = 240,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Avalonia.Controls.Panel>(() => new Avalonia.Controls.StackPanel()),
        };
        state.DefaultItem = new Avalonia.Controls.ComboBoxItem { Content = defaultLabel };
        // The sort is by type and then by name; `AllItems` is built once, and `RefreshItems`
        // decides which of these items, the default item or the disabled none item go into the
        // combo.
        state.AllItems = cosmetics
            .OrderBy(DelegateCache.Shared.GetCosmeticType).ThenBy(DelegateCache.Shared.GetCosmeticName)
            .Select(DelegateCache.Shared.BuildComboItem).ToList();
        state.NoneItem = new Avalonia.Controls.ComboBoxItem { Content = Ui.Ui.Text(StringTable.wL(), StringTable.K()), IsEnabled = false };
        var (pickerSearchContent, searchBox) = Ui.Ui.Search(StringTable.wK(), 240);
        state.SearchBox = searchBox;
        state.SearchBox.MaxLength = 60;
        // The attach handler is registered only when asked for, so other pickers leave focus
        // alone.
        if (focusOnAttach) state.SearchBox.AttachedToVisualTree += state.OnAttachedToVisualTree;
        state.SearchBox.TextChanged += state.OnSearchTextChanged;
        state.SearchBox.KeyDown += state.OnComboKeyDown;
        state.RefreshItems();
        // The first item accepted by `MatchesCosmeticId` is selected; when none matches, the
        // selection from `RefreshItems` is left as it is.
        var selected = state.AllItems.FirstOrDefault(state.MatchesCosmeticId);
        if (selected != null) state.CosmeticCombo.SelectedItem = selected;
        return (pickerSearchContent, state.CosmeticCombo);
    }

    /// <summary>
    /// `code`, `url` and `token` are copied into the action's `Id`, `Name` and `Value`, and `key`
    /// goes to `RunActionAsync`.
    /// </summary>
    private async Task NotifyAsync(string code, string url, string token, string key)
    {
        var action = new ActionState();
        action.Id = code;
        action.Name = url;
        action.Value = token;
        // The reload is started only when `RunActionAsync` returns true.
        if (await RunActionAsync(action.SendAsync, key))
            ReloadContentAsync();
    }

    private async Task<Control> BuildServerSectionAsync()
    {
        var actions = new ItemActions();
        actions.Window = this;
        var owner = await Client.OwnerGetAsync(StringTable.z(), default(CancellationToken));
        var page = Ui.Ui.Col(14, CreateHeaderRow(StringTable.cW(), StringTable.wl(), null));
        // When this owner flag is false, the page holds only the header and a setup card and
        // returns early, so none of the later cards are built.
        if (!ReadBool(owner, StringTable.WH()))
        {
            var password = new PasswordState();
            password.Owner = actions;
            // The box masks input with '•' and accepts up to 200 characters;
            // `PasswordState.SubmitAsync` reaches the rest of the window through its `Owner` link
            // to `actions`.
            password.NameBox = new TextBox
            {
                Watermark = StringTable.wM(),
                PasswordChar = '•',
                Width = 420,
                MaxLength = 200,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            };
            var steps = Ui.Ui.Col(6,
                Ui.Ui.Paragraph(StringTable.wm(), StringTable.F()),
                Ui.Ui.Paragraph(StringTable.wN(), StringTable.F()),
                Ui.Ui.Paragraph(StringTable.wn(), StringTable.F()));
            var open = Ui.Ui.Btn(StringTable.wO(), StringTable.jE(), DelegateCache.Shared.OpenTertiaryFolder, StringTable.F());
            var submit = Ui.Ui.BtnAsync(StringTable.WM(), StringTable.H(), password.SubmitAsync, StringTable.F(), StringTable.bF());
            page.Children.Add(WrapInCard(StringTable.wo(), Ui.Ui.Col(10, steps, open, Ui.Ui.Row(8, password.NameBox, submit))));
            return new ScrollViewer { Content = page };
        }

        // When `FilePath` is null, a null is passed to the row in place of the open-file button.
        actions.FilePath = ReadOptionalString(owner, StringTable.eS());
        var running = ReadBool(owner, StringTable.VQ());
        var stateText = Ui.Ui.Text(running ? StringTable.wp() : StringTable.wP(), running ? StringTable.aQ() : StringTable.Bl(), StringTable.F());
        var nameText = Ui.Ui.Text(ReadString(owner, StringTable.wQ()), StringTable.b());
        nameText.VerticalAlignment = stateText.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        var status = Ui.Ui.Col(10,
            Ui.Ui.Row(8, nameText, stateText),
            Ui.Ui.Paragraph(StringTable.wq(), StringTable.E(), StringTable.F()),
            Ui.Ui.Row(8,
                actions.FilePath == null ? null : Ui.Ui.Btn(StringTable.wR(), StringTable.l(), actions.OpenFile, StringTable.F()),
                Ui.Ui.BtnAsync(StringTable.WI(), StringTable.f(), actions.ConfirmAndRefreshAsync, StringTable.F(), StringTable.g())));
        page.Children.Add(WrapInCard(StringTable.wr(), status));

        actions.ListPanel = Ui.Ui.Col(4);
        // `installed` sets the label of the load button and whether the rescan button, the action
        // button and the reset hint are passed to the card at all.
        var installed = ReadBool(owner, StringTable.wS());
        var load = Ui.Ui.BtnAsync(installed ? StringTable.wT() : StringTable.ws(), StringTable.cN(), actions.LoadListAsync, StringTable.F(), StringTable.bF());
        var rescan = Ui.Ui.BtnAsync(StringTable.wt(), StringTable.cg(), actions.RescanAsync, StringTable.F());
        actions.ActionButton = Ui.Ui.BtnAsync(StringTable.wU(), StringTable.bz(), actions.ConfirmResetAsync, StringTable.F(), StringTable.bD());
        var hint = Ui.Ui.Paragraph(StringTable.wu(), StringTable.E(), StringTable.F());
        var version = ReadOptionalString(owner, StringTable.en());
        // A non-empty version is wrapped between two strings; a null or empty version uses a
        // single fallback string.
        var versionText = version != null && version.Length > 0 ? StringTable.wv() + version + StringTable.fj() : StringTable.wV();
        var resetHint = Ui.Ui.Paragraph(StringTable.wW(), StringTable.E(), StringTable.F());
        page.Children.Add(WrapInCard(StringTable.rP(), Ui.Ui.Col(10,
            Ui.Ui.Text(versionText, installed ? StringTable.aQ() : StringTable.K()),
            hint,
            Ui.Ui.Row(8, load, installed ? rescan : null, installed ? actions.ActionButton : null),
            installed ? resetHint : null,
            actions.ListPanel)));

        // `days` is read every time but is used only when the schedule flag is true.
        var days = ReadLong(owner, StringTable.ww());
        var scheduleTitle = StringTable.wX();
        Control schedule;
        if (!ReadBool(owner, StringTable.wx()))
        {
            schedule = Ui.Ui.Paragraph(StringTable.wY(), StringTable.E(), StringTable.F());
        }
        else
        {
            // Only a value of exactly 1 uses the separate string; 3 becomes "3" plus the suffix,
            // and 0 or negative values take the suffix form too.
            var daysText = days != 1 ? $"{days}{StringTable.wZ()}" : StringTable.wz();
            schedule = Ui.Ui.Col(6,
                Ui.Ui.Paragraph(StringTable.wy(), StringTable.E(), StringTable.F()),
                Ui.Ui.Text(daysText, StringTable.K(), StringTable.F()));
        }
        page.Children.Add(WrapInCard(scheduleTitle, schedule));

        actions.TargetPath = ReadOptionalString(owner, StringTable.iL());
        if (actions.TargetPath != null)
        {
            // The replacement changes only the displayed text; `actions.TargetPath` keeps the
            // original value for the copy and open handlers.
            var path = Ui.Ui.Text(actions.TargetPath.Replace(StringTable.Lu(), StringTable.O()), StringTable.b());
            path.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            var copy = Ui.Ui.BtnAsync(StringTable.df(), StringTable.dG(), actions.CopyPathAsync, StringTable.F());
            var open = Ui.Ui.Btn(StringTable.NR(), StringTable.jE(), actions.OpenTarget, StringTable.F());
            page.Children.Add(WrapInCard(StringTable.XA(), Ui.Ui.Col(8,
                Ui.Ui.Paragraph(StringTable.Xa(), StringTable.E(), StringTable.F()),
                Ui.Ui.Row(8, path, copy, open))));
        }
        // Both exits wrap the page in a `ScrollViewer`, so the section scrolls in either state.
        return new ScrollViewer { Content = page };
    }
}
