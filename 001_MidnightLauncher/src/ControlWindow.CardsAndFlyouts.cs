/*
 * Builds the Avalonia cards and flyouts for this window from JSON data, along with a few small
 * formatting and control helpers. Each builder that needs click handlers first creates a context
 * object, gives it a reference back to this window, and stores the controls it creates on that
 * object. The handlers bound to the buttons are methods of that same object, so each card or
 * flyout gets its own state. Reward and signed-value text is put together from StringTable pieces.
 * Flyouts are shown at the button passed in as the anchor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Midnight.Launcher.Services;
using Avalonia.Media;
using MidnightLauncher.Ui;
using Resources;

namespace MidnightLauncher;

public sealed partial class ControlWindow : Window
{
    /// <summary>
    /// Builds the reward text in one of four ways, chosen by whether the amount is zero and whether
    /// exactly one cosmetic is given. A cosmetics count of zero counts as "not one", the same as
    /// two or more.
    /// </summary>
    private static string DescribeReward(List<Cosmetic> cosmetics, JsonObject reward, string fallback)
    {
        long amount = ReadLong(reward, StringTable.CI());
        string name = ReadString(reward, StringTable.aN());
        // If the reward's name is missing or empty, the fallback is used. For example, a null name
        // with fallback X gives X as the label.
        string label = name != null && name.Length > 0 ? name : fallback;
        if (amount == 0L)
        {
            if (cosmetics.Count != 1)
            {
                return label + StringTable.Ci();
            }
            return label + StringTable.CJ() + cosmetics[0].Name + StringTable.Cj();
        }
        if (cosmetics.Count != 1)
        {
            // With a nonzero amount and zero or several cosmetics, Plural receives the amount and
            // two StringTable forms to pick from.
            return StringTable.CK() + Ui.Ui.Plural(amount, StringTable.Ck(), StringTable.CL()) + StringTable.Cl() + label;
        }
        return StringTable.CK() + cosmetics[0].Name + StringTable.Cl() + label;
    }

    /// <summary>
    /// If the array is empty, the card only offers a reload button. Otherwise it offers a name box,
    /// a page selector and two save buttons, whose handlers belong to the same context that holds
    /// those controls.
    /// </summary>
    private Avalonia.Controls.Control BuildSelectorPanel(JsonArray ba)
    {
        PageSaveContext context = new PageSaveContext();
        context.Window = this;
        if (ba.Count == 0)
        {
            return WrapInCard(StringTable.CM(), Ui.Ui.Col(10,
                Ui.Ui.Paragraph(StringTable.Cm(), StringTable.E(), StringTable.F()),
                Ui.Ui.Btn(StringTable.CN(), StringTable.Cn(), context.ReloadPages, StringTable.F())));
        }
        // The box and selector are stored on the context before its save handlers are bound below.
        context.PageNameBox = CreateTextBox(StringTable.CO(), 200, 36);
        context.PageSelector = new ComboBox
        {
            Width = 160,
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        // Each item shows a TagPill for the page and keeps the page's id string in its Tag.
        foreach (JsonNode? page in ba)
        {
            context.PageSelector.Items.Add(new ComboBoxItem
            {
                Content = TagPill.Make(page),
                Tag = ReadString(page, StringTable.r())
            });
        }
        // Index 0 always exists here because the empty case has already returned, so the selector
        // starts with a selection.
        context.PageSelector.SelectedIndex = 0;
        foreach (Control control in new Control[] { context.PageNameBox, context.PageSelector })
        {
            control.VerticalAlignment = VerticalAlignment.Center;
        }
        return WrapInCard(StringTable.Co(), Ui.Ui.Col(10,
            Ui.Ui.Paragraph(StringTable.CP(), StringTable.E(), StringTable.F()),
            Ui.Ui.Row(8, context.PageNameBox, context.PageSelector),
            Ui.Ui.Row(8,
                Ui.Ui.BtnAsync(StringTable.Cp(), StringTable.Cn(), context.SaveAsNewAsync, StringTable.F(), StringTable.bF()),
                Ui.Ui.BtnAsync(StringTable.CQ(), StringTable.f(), context.SaveAsUpdateAsync, StringTable.F()))));
    }

    /// <summary>
    /// BtnAsync receives no label. Its content is then replaced by a tag pill, and the padding is
    /// narrowed to 2.
    /// </summary>
    private static Control CreateAsyncButton(string label, string tag, Func<Task> action)
    {
        Button button = Ui.Ui.BtnAsync(null, null, action, StringTable.F(), StringTable.g());
        button.Content = CreateTagPill(label, tag);
        button.Padding = new Thickness(2);
        return button;
    }

    /// <summary>
    /// Adds the controls in the order they are enumerated, with 8 units of spacing both between
    /// items and between wrapped lines.
    /// </summary>
    private static WrapPanel CreateWrapPanel(IEnumerable<Control> controls)
    {
        WrapPanel panel = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
        foreach (Control control in controls)
        {
            panel.Children.Add(control);
        }
        return panel;
    }

    private static TextBlock CreateStrikethroughText(string text)
    {
        TextBlock block = Ui.Ui.Text(text, StringTable.E(), StringTable.F());
        block.TextDecorations = TextDecorations.Strikethrough;
        return block;
    }

    /// <summary>
    /// Builds one grid row per entry and places a refresh button below the rows. The list closure
    /// shares the items, the entries and the button with its handlers.
    /// </summary>
    private Border BuildEntryListPanel(JsonArray entries, JsonArray items)
    {
        EntryListClosure list = new EntryListClosure();
        list.Window = this;
        list.Items = items;
        list.Rows = entries;
        StackPanel rows = Ui.Ui.Col(6);
        foreach (JsonNode? node in list.Rows)
        {
            // Each row gets its own closure that holds the entry node and its id, so the remove
            // button's handler acts on that row's entry.
            EntryRowClosure entry = new EntryRowClosure();
            entry.Parent = list;
            entry.Node = node;
            // The entry counts as done only when the field is a JSON boolean set to true. A
            // missing field, a null node or a value of another type all count as not done.
            bool done = entry.Node?[StringTable.Cq()] is JsonValue flag && flag.TryGetValue(out bool value) && value;
            string note = ReadString(entry.Node, StringTable.CR());
            string date = FormatDate(ReadDate(entry.Node, StringTable.bq()), StringTable.bk());
            entry.Id = ReadString(entry.Node, StringTable.r());
            Button remove = Ui.Ui.Tip(
                Ui.Ui.BtnAsync(StringTable.Cr(), StringTable.f(), entry.RemoveAsync, StringTable.F(), StringTable.g()),
                StringTable.CS());
            Grid row = Ui.Ui.Cols(StringTable.Cs(),
                Ui.Ui.Text(ReadString(entry.Node, StringTable.aN())),
                Ui.Ui.Text((note.Length > 0 ? note + StringTable.CT() : StringTable.O()) + (done ? StringTable.CU() : StringTable.Ct()) + date,
                    done ? StringTable.E() : StringTable.K(), StringTable.F()),
                remove);
            row.ColumnSpacing = 12;
            foreach (Control child in row.Children)
            {
                child.VerticalAlignment = VerticalAlignment.Center;
            }
            rows.Children.Add(row);
        }
        // The placeholder is added after the loop, so it appears only when there are no entries.
        if (list.Rows.Count == 0)
        {
            rows.Children.Add(Ui.Ui.Paragraph(StringTable.Cu(), StringTable.E(), StringTable.F()));
        }
        // The button is created without an action, and its Click event is wired to the list
        // closure's handler instead.
        list.Button = Ui.Ui.Btn(StringTable.CV(), StringTable.Cv(), null, StringTable.F());
        list.Button.Click += list.OnRefreshClicked;
        return WrapInCard(StringTable.CW(), Ui.Ui.Col(10, rows, list.Button));
    }

    /// <summary>
    /// Shows a flyout that lists only the entries passing the context's IsNotSelected check. Below
    /// the list are a note box, a date picker and an apply button that runs ApplyFilterAsync on the
    /// same context.
    /// </summary>
    private void ShowDatePickerFlyout(Button anchor, JsonArray entries, JsonArray selected)
    {
        DateFilterContext context = new DateFilterContext();
        context.Window = this;
        // The selected array is mapped to a set of strings that IsNotSelected filters against.
        context.SelectedIds = selected.Select(DelegateCache.Shared.ParseTextOrDefault).ToHashSet();
        context.CheckPanel = Ui.Ui.Col(2);
        foreach (JsonNode? entry in entries.Where(context.IsNotSelected))
        {
            Grid row = Ui.Ui.Cols(StringTable.Br(),
                Ui.Ui.Text(ReadString(entry, StringTable.aN())),
                Ui.Ui.Text(ReadLong(entry, StringTable.Cw()).ToString(StringTable.BP()) + StringTable.bC(), StringTable.E(), StringTable.F()));
            row.ColumnSpacing = 12;
            row.MinWidth = 300;
            context.CheckPanel.Children.Add(new CheckBox
            {
                Content = row,
                Tag = ReadString(entry, StringTable.r())
            });
        }
        // This checks the number of children rather than entries.Count, because the filter can
        // leave no rows even when entries is not empty.
        if (context.CheckPanel.Children.Count == 0)
        {
            context.CheckPanel.Children.Add(Ui.Ui.Paragraph(StringTable.CX(), StringTable.E(), StringTable.F()));
        }
        context.NoteBox = CreateTextBox(StringTable.Cx(), 200, 32);
        context.NoteBox.Text = StringTable.CY();
        DateTime today = DateTime.Today;
        // The default date is October 31 of the current year while that date has not passed. After
        // it, the default is one week from today. For example, on November 5 the picker starts at
        // November 12. Dates before today cannot be picked.
        DateTime deadline = new DateTime(today.Year, 10, 31);
        context.DatePicker = new CalendarDatePicker
        {
            SelectedDate = deadline >= today ? deadline : today.AddDays(7),
            DisplayDateStart = today,
            Width = 200
        };
        context.Flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            ShowMode = FlyoutShowMode.Standard
        };
        Button apply = Ui.Ui.BtnAsync(StringTable.Cy(), StringTable.H(), context.ApplyFilterAsync, StringTable.F(), StringTable.bF());
        context.Flyout.Content = new Border
        {
            Padding = new Thickness(14),
            MaxWidth = 420,
            Child = Ui.Ui.Col(10,
                Ui.Ui.Text(StringTable.CW(), StringTable.b()),
                Ui.Ui.Paragraph(StringTable.CZ(), StringTable.K(), StringTable.F()),
                Ui.Ui.SettingRow(StringTable.Cx(), StringTable.Cz(), context.NoteBox),
                Ui.Ui.SettingRow(StringTable.cA(), null, context.DatePicker),
                new ScrollViewer { Content = context.CheckPanel, MaxHeight = 280 },
                apply)
        };
        context.Flyout.ShowAt(anchor);
    }

    /// <summary>
    /// Unlike the date flyout, this lists every entry and pre-checks the ones whose id is in
    /// selected.
    /// </summary>
    private void ShowCheckboxFlyout(Button anchor, string targetId, string title, JsonArray entries, JsonArray selected)
    {
        BulkSubmitContext context = new BulkSubmitContext();
        context.Window = this;
        context.TargetId = targetId;
        context.Title = title;
        // Ids are compared as strings, so each checkbox's Tag and its checked state come from the
        // same ReadString of the entry.
        HashSet<string> selectedIds = selected.Select(DelegateCache.Shared.ParseTextAlt).ToHashSet();
        context.CheckPanel = Ui.Ui.Col(2);
        foreach (JsonNode? entry in entries)
        {
            Grid row = Ui.Ui.Cols(StringTable.Br(),
                Ui.Ui.Text(ReadString(entry, StringTable.aN())),
                Ui.Ui.Text(ReadLong(entry, StringTable.Cw()).ToString(StringTable.BP()) + StringTable.bC(), StringTable.E(), StringTable.F()));
            row.ColumnSpacing = 12;
            row.MinWidth = 300;
            context.CheckPanel.Children.Add(new CheckBox
            {
                Content = row,
                Tag = ReadString(entry, StringTable.r()),
                IsChecked = selectedIds.Contains(ReadString(entry, StringTable.r()))
            });
        }
        // A placeholder is added only when there are no entries at all, since this flyout shows
        // every entry.
        if (entries.Count == 0)
        {
            context.CheckPanel.Children.Add(Ui.Ui.Paragraph(StringTable.ca(), StringTable.E(), StringTable.F()));
        }
        context.Flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            ShowMode = FlyoutShowMode.Standard
        };
        Button apply = Ui.Ui.BtnAsync(StringTable.Cy(), StringTable.H(), context.RunAsync, StringTable.F(), StringTable.bF());
        context.Flyout.Content = new Border
        {
            Padding = new Thickness(14),
            MaxWidth = 420,
            Child = Ui.Ui.Col(10,
                Ui.Ui.Text(StringTable.cB() + context.Title + StringTable.cb(), StringTable.b()),
                Ui.Ui.Paragraph(context.TargetId == StringTable.cC() ? StringTable.cD() : StringTable.cc(), StringTable.K(), StringTable.F()),
                new ScrollViewer { Content = context.CheckPanel, MaxHeight = 320 },
                apply)
        };
        context.Flyout.ShowAt(anchor);
    }

    /// <summary>
    /// Splits off everything after the first separator. It then removes all leading '+' and '-'
    /// signs from the first part and adds a sign-dependent prefix, suffix and the unit. Any
    /// remainder is put back after the same separator.
    /// </summary>
    private static string PrefixSignedValue(string value, string unit)
    {
        string[] parts = value.Split(StringTable.bG(), 2, StringSplitOptions.None);
        string digits = parts[0].TrimStart('+', '-');
        // Only the first character decides the branch. For example, "-5" takes the minus form with
        // digits "5", while "+-3" takes the other form with digits "3".
        string result = parts[0].StartsWith('-')
            ? StringTable.cE() + digits + StringTable.ce() + unit
            : StringTable.CK() + digits + StringTable.cd() + unit;
        if (parts.Length <= 1)
        {
            return result;
        }
        return result + StringTable.bG() + parts[1];
    }

    /// <summary>
    /// Builds a scrollable page with a header and one card, which holds a name box, a multi-line
    /// description box limited to 500 characters, and a submit button bound to the handler's
    /// CreateProfileAsync.
    /// </summary>
    private Control BuildNotesEditor()
    {
        CreateProfileHandler handler = new CreateProfileHandler();
        handler.Owner = this;
        handler.NameBox = CreateTextBox(StringTable.cF(), 360, 80);
        handler.DescriptionBox = new TextBox
        {
            Watermark = StringTable.cf(),
            MaxLength = 500,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 110,
            Width = 520,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        handler.SubmitButton = Ui.Ui.BtnAsync(StringTable.cG(), StringTable.cg(), handler.CreateProfileAsync, StringTable.F(), StringTable.bF());
        handler.SubmitButton.HorizontalAlignment = HorizontalAlignment.Left;
        return new ScrollViewer
        {
            Content = Ui.Ui.Col(14,
                CreateHeaderRow(StringTable.cH(), StringTable.ch(), null),
                WrapInCard(StringTable.cI(), Ui.Ui.Col(10, handler.NameBox, handler.DescriptionBox, handler.SubmitButton)))
        };
    }

    /// <summary>
    /// Changes the text of the first TextBlock found in the button's visual tree. If none exists
    /// yet, the call does nothing, and any label set as plain Content stays as it is.
    /// </summary>
    private static void SetButtonLabel(Button button, string text)
    {
        TextBlock? label = button.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault();
        if (label != null)
        {
            label.Text = text;
        }
    }
}
