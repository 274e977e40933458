using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Resources;

namespace MidnightLauncher.Ui;

public static class Ui
{
    // Style classes callers pass by these names; each holds a placeholder made from its name for
    // the app's styles to match.
    public const string Primary = nameof(Primary), Secondary = nameof(Secondary), Ghost = nameof(Ghost), Muted = nameof(Muted),
        TextSmall = nameof(TextSmall), Warning = nameof(Warning), Eyebrow = nameof(Eyebrow), MenuSelected = nameof(MenuSelected), MenuItem = "menu-item",
        Sm = nameof(Sm), Dim = nameof(Dim);

    /// <summary>Grid shapes: a stretching middle between fitted ends; a filling column then a fitted one; a fitted head over a filling body.</summary>
    public const string Auto = "Auto,*,Auto", FillAuto = "*,Auto", Trailing = "*,Auto", HeaderRows = "Auto,*";

    /// <summary>The name shown for someone whose name is not known.</summary>
    public const string Name = nameof(Name);

    /// <summary>Raised after the theme's colours change, so hand-drawn parts can read them again.</summary>
    public static event System.Action NotifyThemeChanged
    {
        add => MidnightLauncher.Design.Tokens.AccentApplied += value;
        remove => MidnightLauncher.Design.Tokens.AccentApplied -= value;
    }

    /// <summary>The app's theme resource under key, else under fallbackKey, else default.</summary>
    public static T Theme<T>(string key, string fallbackKey)
    {
        object Find(string k) => Application.Current is { } app && app.TryGetResource(k, app.ActualThemeVariant, out var found) ? found : null;
        return Find(key) is T value ? value : Find(fallbackKey) is T fallback ? fallback : default;
    }

    /// <summary>Text for a dotted key ("dash.running"). No table for these keys ships, so the key itself shows, like the string table's placeholders.</summary>
    public static string Str(string key) => key;

    /// <summary>Puts text on the main window's clipboard.</summary>
    public static void Clipboard(string text) => _ = MainWindow.Instance?.Clipboard?.SetTextAsync(text);

    /// <summary>
    /// Counts above 99 show a fixed overflow text from the string table, so the pill never grows
    /// past two digits.
    /// </summary>
    public static string BadgeText(int count) => count > 99 ? StringTable.lO() : count.ToString();

    /// <summary>
    /// Pill used as an unread-count marker, pinned to the top-right of the holder panel
    /// it sits on, hanging half off the corner rather than floating next to it.
    /// </summary>
    public static Border Badge(int count, bool onCard = false)
    {
        var pill = new Border
        {
            Margin = new Thickness(0, -6, -6, 0),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false, Child = new TextBlock { Text = BadgeText(count), TextAlignment = TextAlignment.Center },
        }.Classes(StringTable.Bj());
        if (onCard) pill.Classes.Add(StringTable.lo());
        return pill;
    }

    /// <summary>
    /// Decorate an existing control with a count badge. The control is detached
    /// from its current parent and wrapped in a fresh Panel that owns both it and the pill.
    /// </summary>
    public static Panel WithBadge(Control target, int count, bool onCard = false)
    {
        // A control can have only one parent, so it must be removed from its old one before the
        // new Panel takes it.
        Detach(target);
        var holder = new Panel { Children = { target } };
        SetBadge(holder, count, onCard);
        return holder;
    }

    /// <summary>
    /// (Re)stamp a count badge on a persistent holder Panel - adds one when there's
    /// something unread, updates the pill's text in place, removes it when the count
    /// clears to zero.
    /// </summary>
    public static void SetBadge(Panel holder, int count, bool onCard = false)
    {
        // The pill is found by its badge class, so this holder should not contain other Borders
        // with that class. The onCard flag only matters when a new pill is created; an existing
        // pill keeps the classes it already has.
        var existing = holder.Children.OfType<Border>().FirstOrDefault(j => j.Classes.Contains(StringTable.Bj()));
        // Zero and negative counts both clear the badge, and clearing a holder that has no badge
        // does nothing.
        if (count <= 0) { if (existing != null) holder.Children.Remove(existing); return; }
        // The text is updated in place so the pill stays where it is in the tree and is not
        // rebuilt on every change.
        if (existing != null && existing.Child is TextBlock text) text.Text = BadgeText(count);
        else holder.Children.Add(Badge(count, onCard));
    }

    /// <summary>Toggle button: filters and segmented filter rows in the library.</summary>
    public static Button Chip(string label, bool on, System.Action click = null, string icon = null)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        if (icon != null) row.Children.Add(Icons.Styled(icon, 14, 2));
        row.Children.Add(Text(label));
        var button = new Button { Content = PixelGlassDecor.Behind(row) }.Classes(StringTable.lP());
        if (on) button.Classes.Add(StringTable.lp());
        if (click != null) button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Tab button with an optional icon and label; a label-less tab gets its own class.</summary>
    public static Button Tab(string label, string icon, bool on, System.Action click, bool small = false)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = small ? 6 : 7, VerticalAlignment = VerticalAlignment.Center };
        if (icon != null) row.Children.Add(Icons.Styled(icon, small ? 14 : 16, 2));
        if (label != null)
        {
            var text = Text(label);
            text.FontSize = small ? 12.5 : 13; text.FontWeight = FontWeight.SemiBold;
            row.Children.Add(text);
        }
        var button = new Button { Content = PixelGlassDecor.Behind(row) }.Classes(StringTable.lQ());
        if (small) button.Classes.Add(StringTable.lq());
        // A tab with no label gets its own class so the style can size it as an icon-only tab.
        if (label == null) button.Classes.Add(StringTable.lR());
        if (on) button.Classes.Add(StringTable.IM());
        // The label is also set as the automation name, so screen readers can read the tab.
        if (label != null) button.Tip(label);
        if (click != null) button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Turn every button but `chosen` off - the manual pick of a one-of-many control.</summary>
    public static void Pick(Button chosen, IEnumerable<Button> all)
    {
        foreach (var button in all)
        {
            var class_ = button == chosen;
            // Which class marks "on" depends on the button's family: tab buttons use one class,
            // segmented buttons another, and everything else falls back to the chip class. The
            // class is only added or removed, so other classes stay as they are.
            var active = button.Classes.Contains(StringTable.lQ()) ? StringTable.IM() : button.Classes.Contains(StringTable.lr()) ? StringTable.ES() : StringTable.lp();
            // The Contains check stops the selected button from getting the class twice when it
            // was already on.
            if (class_) { if (!button.Classes.Contains(active)) button.Classes.Add(active); }
            else button.Classes.Remove(active);
        }
    }

    /// <summary>Filter chip row with optional badge (count > 0 adds a count badge in the corner).</summary>
    public static Control Chips(IReadOnlyList<(string Value, string Label, int? Badge)> items, string selected, System.Action<string> select)
    {
        var row = new WrapPanel { ItemSpacing = 6, LineSpacing = 8 };
        var buttons = new List<Button>();
        foreach (var (value, label, count) in items)
        {
            Button button = null;
            // The variable is declared first and assigned in one statement so the lambda can
            // capture it; by the time a click runs, it holds this chip. The buttons list is
            // shared, so each chip's Pick sees every chip added in this loop.
            button = Chip(label, value == selected, () => { Pick(button, buttons); select(value); });
            buttons.Add(button);
            // Only a positive count wraps the chip in a badge holder; null or zero adds the bare
            // chip. Pick still gets the chip itself, because the list holds buttons and not
            // holders.
            row.Children.Add(count is > 0 ? WithBadge(button, count.Value) : button);
        }
        return row;
    }

    public static Control Tabs(IReadOnlyList<(string Value, string Label, string Icon)> items, string selected, System.Action<string> select)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var buttons = new List<Button>();
        foreach (var (value, label, icon) in items)
        {
            Button button = null;
            button = Tab(label, icon, value == selected, () => { Pick(button, buttons); select(value); });
            buttons.Add(button);
            row.Children.Add(button);
        }
        return row;
    }

    public static Control Segmented(IReadOnlyList<(string Value, string Label)> options, string selected, System.Action<string> select)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var buttons = new List<Button>();
        foreach (var (value, label) in options)
        {
            var button = new Button { Content = Text(label) }.Classes(StringTable.lr());
            if (value == selected) button.Classes.Add(StringTable.ES());
            button.Click += (_, _) => { Pick(button, buttons); select(value); };
            buttons.Add(button);
            row.Children.Add(button);
        }
        return row;
    }

    /// <summary>Small monochrome capsule tag (profile / loader).</summary>
    public static Border Tag(string text, string kind = null)
    {
        var tag = new Border
        {
            Child = Text(text), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        }.Classes(StringTable.Cn());
        if (kind != null) tag.Classes.Add(kind);
        return tag;
    }

    /// <summary>Stat pill: label + value in one line.</summary>
    public static Border Fact(string label, string value, bool onPic = false)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        if (label != null) panel.Children.Add(Text(label, StringTable.E()));
        panel.Children.Add(Text(value));
        var fact = new Border
        {
            Child = panel, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        }.Classes(StringTable.GJ());
        if (onPic) fact.Classes.Add(StringTable.gN());
        return fact;
    }

    /// <summary>Two-column key/value block (System tab).</summary>
    public static Control Details(params (string Key, string Value)[] rows)
    {
        var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse(StringTable.hh()), ColumnSpacing = 10 };
        for (var i = 0; i < rows.Length; i++)
        {
            // Each row is a fixed 24 pixels high, so a value longer than one line is cut off
            // rather than making the row taller.
            grid.RowDefinitions.Add(new RowDefinition(24, GridUnitType.Pixel));
            var key = Text(rows[i].Key, StringTable.E());
            var value = Text(rows[i].Value, StringTable.gP());
            Grid.SetRow(key, i); Grid.SetRow(value, i); Grid.SetColumn(value, 1);
            grid.Children.Add(key); grid.Children.Add(value);
        }
        return grid;
    }

    /// <summary>Coloured dot. The color is taken from a resource.</summary>
    public static Control Dot(string resource, double size = 8)
    {
        var dot = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), VerticalAlignment = VerticalAlignment.Center,
        };
        // The colour is bound to the resource, so it follows theme changes instead of being read
        // once.
        dot.Bind(Border.BackgroundProperty, dot.GetResourceObservable(resource));
        return dot;
    }

    /// <summary>Shimmer placeholder. Its opacity breathes between full and 0.55 while it is on screen.</summary>
    public static Border Skeleton(double width, double height, double radius = 8)
    {
        var border = new Border
        {
            Width = width, Height = height, CornerRadius = MidnightLauncher.Design.Tokens.Radius(radius),
            HorizontalAlignment = HorizontalAlignment.Left,
        }.Classes(StringTable.lS());
        // Under reduced motion the skeleton stays at full opacity and no animation is set up.
        if (App.ReduceMotion) return border;
        // Opacity breathe, not colour
        var animation = new Animation { Duration = System.TimeSpan.FromSeconds(1.4), IterationCount = IterationCount.Infinite };
        animation.Children.Add(new KeyFrame { Cue = new Cue(0), Setters = { new Setter(Visual.OpacityProperty, 1.0) } });
        animation.Children.Add(new KeyFrame { Cue = new Cue(0.5), Setters = { new Setter(Visual.OpacityProperty, 0.55) } });
        animation.Children.Add(new KeyFrame { Cue = new Cue(1), Setters = { new Setter(Visual.OpacityProperty, 1.0) } });
        // A new token source is made on every attach, so a skeleton that is removed and shown
        // again starts its breathing again. Detaching cancels only the latest run.
        System.Threading.CancellationTokenSource cancellation = null;
        border.AttachedToVisualTree += (_, _) => { cancellation = new System.Threading.CancellationTokenSource(); animation.RunAsync(border, cancellation.Token); };
        border.DetachedFromVisualTree += (_, _) => cancellation?.Cancel();
        return border;
    }

    /// <summary>Standard loading skeleton: icon square + title line + subline stack.</summary>
    public static Control SkeletonList(int count = 4, double rowHeight = 56)
    {
        var panel = new StackPanel { Spacing = 8 };
        for (var i = 0; i < count; i++)
        {
            // Line widths change from row to row so the placeholder does not look like a grid: i %
            // 2 gives title widths of 160 and 130, and i % 3 gives sublines of 100, 120 and 140.
            var lines = Col(8, Skeleton(160 - i % 2 * 30, 11, 4), Skeleton(100 + i % 3 * 20, 9, 4));
            lines.VerticalAlignment = VerticalAlignment.Center;
            // The icon square is 20 smaller than the row, which makes up for the 10 pixels of
            // padding on top and bottom; with the default 56 it is 36.
            var grid = Cols(StringTable.BH(), Skeleton(rowHeight - 20, rowHeight - 20, 8), lines);
            grid.ColumnSpacing = 12;
            panel.Children.Add(new Border { Child = grid, Padding = new Thickness(10), Height = rowHeight }.Classes(StringTable.BG(), StringTable.i()));
        }
        return panel;
    }

    // ---------- text / layout primitives ----------

    /// <summary>
    /// A single line of text that ellipsises when it doesn't fit. For text that
    /// should wrap use <see cref="Paragraph(string, string[])" />.
    /// </summary>
    public static TextBlock Text(string text, params string[] classes)
    {
        var t = new TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis };
        foreach (var class_ in classes) t.Classes.Add(class_);
        return t;
    }

    /// <summary>Short for <see cref="Text" />.</summary>
    public static TextBlock T(string text, params string[] classes) => Text(text, classes);

    /// <summary>Short for <see cref="Paragraph" />.</summary>
    public static TextBlock P(string text, params string[] classes) => Paragraph(text, classes);

    /// <summary>
    /// A wrapping paragraph: no trimming, and an explicit line height of 18.
    /// </summary>
    public static TextBlock Paragraph(string text, params string[] classes)
    {
        var t = Text(text, classes);
        // Trimming is turned off here because Text turns on ellipsis and wrapping needs it off.
        t.TextWrapping = TextWrapping.Wrap; t.TextTrimming = TextTrimming.None; t.LineHeight = 18;
        return t;
    }

    private static void Detach(Control control)
    {
        // Each branch clears only the slot that really holds this control. A Decorator or
        // ContentControl that shows other content is left alone, and any other kind of parent is
        // not touched.
        if (control.Parent is Panel panel) panel.Children.Remove(control);
        else if (control.Parent is Decorator decorator && decorator.Child == control) decorator.Child = null;
        else if (control.Parent is ContentControl holder && holder.Content == control) holder.Content = null;
    }

    public static StackPanel Row(double spacing, params Control[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        // Null children are skipped, which lets callers pass optional parts inline. Each child is
        // detached first so reparenting does not fail.
        foreach (var child in children) if (child != null) { Detach(child); panel.Children.Add(child); }
        return panel;
    }

    /// <summary>
    /// Icon + flexible label: the label takes the leftover width and
    /// ellipsises when it doesn't fit.
    /// </summary>
    public static Grid IconLabel(double spacing, Control icon, TextBlock label)
    {
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        var grid = Cols(StringTable.BH(), icon, label);
        grid.ColumnSpacing = spacing;
        return grid;
    }

    public static StackPanel Col(double spacing, params Control[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical, Spacing = spacing };
        foreach (var child in children) if (child != null) { Detach(child); panel.Children.Add(child); }
        return panel;
    }

    public static Grid Cols(string columns, params Control[] children)
    {
        var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse(columns) };
        var column = 0;
        // The column index goes up even for a null child, so a null leaves its column empty and
        // later children stay in their own columns.
        foreach (var child in children) { if (child != null) { Detach(child); Grid.SetColumn(child, column); grid.Children.Add(child); } column++; }
        return grid;
    }

    /// <summary>Add any extra classes.</summary>
    public static T Classes<T>(this T control, params string[] classes) where T : StyledElement
    {
        foreach (var class_ in classes) control.Classes.Add(class_);
        return control;
    }

    public static T Margin<T>(this T control, double l, double t, double r, double b) where T : Layoutable { control.Margin = new Thickness(l, t, r, b); return control; }
    public static T Margin<T>(this T control, double horizontal, double vertical) where T : Layoutable { control.Margin = new Thickness(horizontal, vertical); return control; }
    public static T Margin<T>(this T control, double all) where T : Layoutable { control.Margin = new Thickness(all); return control; }
    public static T Tip<T>(this T control, string tip) where T : Control { AutomationProperties.SetName(control, tip); return control; }

    public static Border Card(Control child, double padding = 16, string kind = "card")
    {
        var card = new Border { Child = child, Padding = new Thickness(padding) };
        return card.Classes(kind);
    }

    /// <summary>A card headed by a section title.</summary>
    public static Border Card(string title, Control body) => Card(Col(10, Section(title), body));

    /// <summary>Page-style header: a title with a subtitle under it.</summary>
    public static Control Header(string title, string subtitle) => Cards.Header(title, subtitle);

    /// <summary>A label over the control that follows it.</summary>
    public static Control LabelWith(string label) => Section(label);

    /// <summary>Empty vertical room of the given height.</summary>
    public static Control SpacerH(double height) => new Border { Height = height };

    public static Border Divider() => new Border().Classes(StringTable.ls());

    /// <summary>Button whose click handler shows a thrown exception's message in a modal instead of letting it go unobserved.</summary>
    public static Button Btn(string text, string icon, System.Action onClick, params string[] classes)
    {
        // The icon and small classes only change icon and label sizes; all classes are still added
        // to the button below.
        var isIcon = classes.Contains(StringTable.GL());
        var isSmall = classes.Contains(StringTable.F());
        var row = Row(isSmall ? 6 : 8);
        row.VerticalAlignment = VerticalAlignment.Center;
        var decorated = classes.Contains(StringTable.bF()) || classes.Contains(StringTable.gK());
        if (icon != null) row.Children.Add(Icons.Styled(icon, isIcon ? 17 : isSmall ? 14 : 15, 2));
        if (text != null)
        {
            var label = Text(text);
            label.FontSize = isIcon ? 14 : isSmall ? 12.5 : 13; label.FontWeight = FontWeight.SemiBold;
            row.Children.Add(label);
        }
        // Only the decorated classes put the content behind the glass decoration; other buttons
        // get the plain row.
        var button = new Button { Content = decorated ? PixelGlassDecor.Behind(row) : row };
        foreach (var class_ in classes) button.Classes.Add(class_);
        if (onClick != null) button.Click += (_, _) =>
        {
            // Exceptions from the handler are caught here, so a failing action shows its message
            // in a modal instead of going unhandled in the click event.
            try { onClick(); }
            catch (System.Exception exception) { Overlay.Of(button).Message(StringTable.aCM(), exception.Message); }
        };
        return button;
    }

    /// <summary>Button whose async action is awaited under a busy lock: clicks while it runs are ignored.</summary>
    public static Button BtnAsync(string text, string icon, System.Func<System.Threading.Tasks.Task> onClick, params string[] classes) => WithBusy(Btn(text, icon, null, classes), onClick);
    public static Button IconBtnAsync(string icon, string tip, System.Func<System.Threading.Tasks.Task> onClick, params string[] classes) => WithBusy(IconBtn(icon, tip, null, classes), onClick);

    /// <summary>
    /// Both async variants pass a null action to the inner builder, so only this awaited handler is
    /// attached to the button.
    /// </summary>
    private static Button WithBusy(Button button, System.Func<System.Threading.Tasks.Task> onClick)
    {
        var busy = false;
        button.Click += async (_, _) =>
        {
            // The flag is read and set on the UI thread before the first await, so a second click
            // during the await sees it and returns.
            if (busy) return;
            busy = true;
            try { await onClick(); }
            catch (System.OperationCanceledException) { }
            catch (System.Exception exception) { Overlay.Of(button).Message(StringTable.aBz(), exception.Message); }
            finally { busy = false; }
        };
        return button;
    }

    public static Button IconBtn(string icon, string tip, System.Action onClick = null, params string[] classes)
    {
        var small = classes.Contains(StringTable.F());
        var isIcon = classes.Contains(StringTable.GL());
        var decorated = classes.Contains(StringTable.bF()) || classes.Contains(StringTable.gK());
        var image = Icons.Styled(icon, small ? 14 : isIcon ? 18 : 16, 2);
        var button = new Button { Content = decorated ? PixelGlassDecor.Behind(image) : image }.Classes(StringTable.Hm()).Tip(tip);
        foreach (var class_ in classes) button.Classes.Add(class_);
        if (onClick != null) button.Click += (_, _) =>
        {
            try { onClick(); }
            catch (System.Exception exception) { Overlay.Of(button).Message(StringTable.aCM(), exception.Message); }
        };
        return button;
    }

    /// <summary>Settings row: label (with an optional description below) on the left + control on the right.</summary>
    public static Control SettingRow(string label, string description, Control control)
    {
        var left = Col(2, Text(label), description != null ? Paragraph(description, StringTable.K(), StringTable.F()) : null);
        left.VerticalAlignment = VerticalAlignment.Center; control.VerticalAlignment = VerticalAlignment.Center; control.HorizontalAlignment = HorizontalAlignment.Right;
        var row = Cols(StringTable.Br(), left, control);
        row.ColumnSpacing = 16; row.MinHeight = 34;
        return row;
    }

    /// <summary>Section heading.</summary>
    public static Control Section(string title) => Text(title, StringTable.b());

    /// <summary>Section heading with an optional link on the right.</summary>
    public static Control SectionHead(string title, string link = null, System.Action onLink = null)
    {
        var head = Text(title, StringTable.Ba());
        // Without a link only the heading is returned, so no grid is built and onLink is ignored.
        if (link == null) return head;
        var action = new Button { Content = Text(link) }.Classes(StringTable.iL());
        if (onLink != null) action.Click += (_, _) => onLink();
        var grid = Cols(StringTable.Br(), head, action);
        grid.ColumnSpacing = 12;
        return grid;
    }

    public static Switch Toggle(bool on, System.Action<bool> changed)
    {
        var toggle = new Switch { IsChecked = on };
        // The callback gets false for both unchecked and indeterminate, because only true counts
        // as on.
        toggle.IsCheckedChanged += (_, _) => changed(toggle.IsChecked == true);
        return toggle;
    }

    public static TextBox Input(string text, string watermark = null, double width = double.NaN)
    {
        // A null text is replaced with a string-table default rather than passed to the box.
        var box = new TextBox { Text = text ?? StringTable.O(), Watermark = watermark };
        box.Width = width;
        return box;
    }

    /// <summary>
    /// Search field with a magnifier pinned to the left and enough padding that typed
    /// text clears the icon. The field is returned too, so the caller wires its changed event.
    /// </summary>
    public static (Control View, TextBox Box) Search(string watermark, double width = double.NaN)
    {
        var box = new TextBox { Watermark = watermark };
        box.Width = width;
        var view = box.WithSearchIcon();
        view.HorizontalAlignment = HorizontalAlignment.Left; view.VerticalAlignment = VerticalAlignment.Center;
        return (view, view);
    }

    /// <summary>
    /// Puts a magnifier inside the field's left edge and pads the text past it.
    /// </summary>
    public static TextBox WithSearchIcon(this TextBox box)
    {
        var icon = Icons.Themed(StringTable.iT(), StringTable.BW(), 15, 2);
        icon.Margin = new Thickness(11, 0, 0, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        box.InnerLeftContent = icon;
        // The left padding together with the icon's 11 px margin and 15 px size moves the typed
        // text clear of the magnifier.
        box.Padding = new Thickness(8, 0, 12, 0);
        return box;
    }

    /// <summary>
    /// Centered empty / success / error state with an optional action, headed by an icon tile.
    /// </summary>
    public static Control State(string icon, string title, string text, Control action = null, bool bad = false)
    {
        var tile = new Border
        {
            Width = 44, Height = 44, CornerRadius = MidnightLauncher.Design.Tokens.Radius(10),
            Child = bad ? Icons.Themed(icon, StringTable.dW(), 20, 2) : Icons.Themed(icon, StringTable.fx(), 20, 2),
        }.Classes(StringTable.bU());
        var paragraph = text == null ? null : new BalancedText { Text = text, TextWrapping = TextWrapping.Wrap, LineHeight = 18 }.Classes(StringTable.K());
        var column = Col(8, tile, Text(title, StringTable.b()), paragraph, action);
        column.HorizontalAlignment = HorizontalAlignment.Center; column.VerticalAlignment = VerticalAlignment.Center; column.MaxWidth = 380;
        // Centering is applied to each child so that wrapped text and the action line up under the
        // tile.
        foreach (var child in column.Children)
        {
            child.HorizontalAlignment = HorizontalAlignment.Center;
            if (child is TextBlock block) block.TextAlignment = TextAlignment.Center;
        }
        // The action's margin is set after it joins the column and replaces any margin it had.
        if (action != null) action.Margin = new Thickness(0, 6, 0, 0);
        return column;
    }

    /// <summary>State wrapped into a card that fills the area - for pages without another card.</summary>
    public static Control StateCard(Control state) => new Border { Child = state, Padding = new Thickness(24) }.Classes(StringTable.BG());

    public static Control Loading(string text = "Loading")
    {
        var column = Col(10, Spinner(22), Text(text, StringTable.K()));
        column.HorizontalAlignment = HorizontalAlignment.Center; column.VerticalAlignment = VerticalAlignment.Center;
        foreach (var child in column.Children) child.HorizontalAlignment = HorizontalAlignment.Center;
        return column;
    }

    /// <summary>Inline loading spinner: a three-quarter arc, rotating linearly at 900ms per loop.</summary>
    public static Control Spinner(double size = 16)
    {
        var arc = new Avalonia.Controls.Shapes.Arc
        {
            Width = size, Height = size, StartAngle = 0, SweepAngle = 270,
            StrokeThickness = System.Math.Max(2, size / 9), StrokeLineCap = PenLineCap.Round,
        };
        arc.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, arc.GetResourceObservable(StringTable.h()));
        var animation = new Animation { Duration = System.TimeSpan.FromSeconds(0.9), IterationCount = IterationCount.Infinite };
        animation.Children.Add(new KeyFrame { Cue = new Cue(0), Setters = { new Setter(RotateTransform.AngleProperty, 0.0) } });
        animation.Children.Add(new KeyFrame { Cue = new Cue(1), Setters = { new Setter(RotateTransform.AngleProperty, 360.0) } });
        // The transform must be in place before the animation runs, because the keyframes target
        // RotateTransform.Angle.
        arc.RenderTransform = new RotateTransform();
        System.Threading.CancellationTokenSource? cancellation = null;
        arc.AttachedToVisualTree += (_, _) => { cancellation = new System.Threading.CancellationTokenSource(); animation.RunAsync(arc, cancellation.Token); };
        arc.DetachedFromVisualTree += (_, _) => cancellation?.Cancel();
        return arc;
    }

    /// <summary>Appear with a shift (card / sheet).</summary>
    public static void FadeIn(Visual control, double fromY = 6, int ms = 180)
    {
        if (App.ReduceMotion) { control.Opacity = 1; return; }
        // The control starts hidden and offset before the first tick, so it never shows in its
        // final state first. The control's existing RenderTransform is replaced.
        control.Opacity = 0; var translate = new TranslateTransform(0, fromY); control.RenderTransform = translate;
        var started = System.DateTime.UtcNow;
        DispatcherTimer.Run(() =>
        {
            // Progress comes from wall-clock time, not from counting ticks, so a late timer jumps
            // ahead instead of stretching the fade. It is clamped to 1 so the last frame lands
            // exactly on the end values.
            var p = System.Math.Min(1, (System.DateTime.UtcNow - started).TotalMilliseconds / ms);
            // Ease-out: at p = 0.5, k = 1 - 0.125 = 0.875, so most of the movement happens early.
            var k = 1 - System.Math.Pow(1 - p, 3);   // cubic ease-out
            control.Opacity = k;
            translate.Y = fromY * (1 - k);
            // Returning false stops the DispatcherTimer once the fade has reached its end.
            return p < 1;
        }, System.TimeSpan.FromMilliseconds(12));
    }

    /// <summary>
    /// The mirror of FadeIn for dismissal: the control stops taking input at once,
    /// fades out, and `done` runs when the fade ends (at once under reduced motion).
    /// </summary>
    public static void FadeAway(Control control, System.Action done, int ms = 160)
    {
        // Under reduced motion done runs at once and the control's opacity is not changed.
        if (App.ReduceMotion) { done(); return; }
        // Input is turned off at once so the control cannot be clicked while it is fading out.
        control.IsHitTestVisible = false;
        var started = System.DateTime.UtcNow;
        DispatcherTimer.Run(() =>
        {
            var p = System.Math.Min(1, (System.DateTime.UtcNow - started).TotalMilliseconds / ms);
            control.Opacity = 1 - (1 - System.Math.Pow(1 - p, 3));   // the inverse of FadeIn, with the same easing
            // done runs exactly once, on the tick where progress reaches 1, and that same tick
            // stops the timer.
            if (p >= 1) done();
            return p < 1;
        }, System.TimeSpan.FromMilliseconds(12));
    }

    /// <summary>
    /// A toast leaving: it fades and its height shrinks to nothing, so the list closes
    /// up on the way out. Stops taking input at once so it can't be clicked mid-dismiss.
    /// </summary>
    public static void Collapse(Control control, System.Action done, int ms = 160)
    {
        // The height is read once, before anything changes, and every frame scales from that
        // value.
        var height = control.Bounds.Height;
        // A control with no measured height, for example one that was never laid out, has nothing
        // to shrink, so it finishes at once.
        if (App.ReduceMotion || height <= 0) { done(); return; }
        control.IsHitTestVisible = false;
        // Clipping keeps the content from drawing past the shrinking height.
        control.ClipToBounds = true;
        // Layout height rather than a render transform, so siblings move up with it.
        var started = System.DateTime.UtcNow;
        DispatcherTimer.Run(() =>
        {
            var p = System.Math.Min(1, (System.DateTime.UtcNow - started).TotalMilliseconds / ms);
            var k = 1 - System.Math.Pow(1 - p, 3);
            control.Opacity = 1 - k;
            // At p = 0.5 the height is 12.5% of the start height, so 80 becomes 10.
            control.Height = height * (1 - k);
            if (p >= 1) done();
            return p < 1;
        }, System.TimeSpan.FromMilliseconds(12));
    }

    // ---------- formatting ----------

    /// <summary>Joins items into a readable list, with its own separator before the last one.</summary>
    public static string List(IReadOnlyList<string> items) => items.Count switch
    {
        0 => StringTable.O(), 1 => items[0],
        _ => string.Join(StringTable.kK(), items.Take(items.Count - 1)) + StringTable.lT() + items[^1],
    };

    /// <summary>"1 mod" / "3 mods" — agrees with the number it sits next to.</summary>
    public static string Plural(long n, string one, string many) => n.ToString(StringTable.BP()) + StringTable.S() + (n == 1 ? one : many);

    public static string Size(long bytes)
    {
        // The divisors are 1024 cubed and 1024 squared, so 1,610,612,736 bytes gives 1.5 in the
        // gigabyte unit. Values below 1024 show the raw byte count.
        if (bytes >= 1_048_576) return bytes >= 1_073_741_824 ? (bytes / 1.073741824e9).ToString(StringTable.lt()) + StringTable.lU() : (bytes / 1.048576e6).ToString(StringTable.lt()) + StringTable.lu();
        return bytes >= 1024 ? (bytes / 1024.0).ToString(StringTable.FG()) + StringTable.lV() : bytes + StringTable.lv();
    }
    public static string Ago(System.DateTime? time)
    {
        if (time == null) return StringTable.lW();
        // measure "ago" against UTC, not local time
        var delta = System.DateTime.UtcNow - time.Value.ToUniversalTime();
        // A time in the future gives a negative delta, which also falls into this first "just now"
        // branch.
        if (delta.TotalMinutes < 1) return StringTable.ly();
        // The casts truncate: 119 minutes shows as 1 in the hour unit.
        if (delta.TotalHours < 1) return $"{(int)delta.TotalMinutes}" + StringTable.lY();
        if (delta.TotalDays < 1) return $"{(int)delta.TotalHours}" + StringTable.lx();
        // Between 24 and 48 hours gets its own fixed text rather than a count of 1.
        if (delta.TotalDays < 2) return StringTable.lX();
        if (delta.TotalDays < 30) return $"{(int)delta.TotalDays}" + StringTable.lw();
        // From 30 days on, the local date is shown instead of a relative count.
        return time.Value.ToLocalTime().ToString(StringTable.Bu());
    }

    public static string Duration(long seconds)
    {
        // Anything under a minute, including zero and negative values, shows one fixed text.
        if (seconds < 60) return StringTable.lZ();
        // Minutes use integer division, so 119 seconds shows as 1. From an hour on, the value is
        // fractional, for example 5400 seconds gives 1.5 before formatting.
        return seconds < 3600 ? $"{seconds / 60}" + StringTable.hb() : (seconds / 3600.0).ToString(StringTable.fG()) + StringTable.@in();
    }

    /// <summary>Compact popularity counts for browse tiles: 823, 1.2k, 38k, 3.4M.</summary>
    public static string Count(long n) => n < 1_000_000
        ? n < 1000 ? n.ToString() : (n / 1000.0).ToString(StringTable.fG()) + StringTable.lz()
        : (n / 1e6).ToString(StringTable.fG()) + StringTable.MA();

    /// <summary>Title-case a slug such as "fabric-api".</summary>
    public static string Title(string s) => string.Join(' ', s.Replace('-', ' ').Replace('_', ' ').Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
        .Select(word => char.ToUpperInvariant(word[0]) + word[1..]));
}
