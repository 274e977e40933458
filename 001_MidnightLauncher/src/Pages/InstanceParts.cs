/*
 * Builds the shared pieces of instance cards: a key/value grid, link buttons, relative or absolute
 * date text, memory sizes, the fact pill row and background picture tiles. Most colours are bound
 * with GetResourceObservable, so they update when the resource changes. ShotTile ties a thumbnail
 * to InstanceBackgrounds. It reads the stored choice to set its rim and button state, writes a new
 * choice when its button is clicked, and listens to InstanceBackgrounds.Changed only while the
 * tile is in the visual tree.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Animation;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using MidnightLauncher.Ui;
using static MidnightLauncher.Pages.Catalogs;

namespace MidnightLauncher.Pages;

/// <summary>Общие части карточек сборок: таблица сведений, ссылки, даты, таблетки фактов и плитки фоновых рисунков.</summary>
public static class InstanceParts
{
    /// <summary>
    /// Computed once when the class is first used. Unlike the resource-bound brushes in this class,
    /// it is a fixed colour.
    /// </summary>
    public static readonly IBrush Separator = new SolidColorBrush(Design.Tokens.Mix(Design.Tokens.TextFaint, Design.Tokens.TextOnPic, 0.35), 1);

    /// <summary>
    /// Looks the key up in the application resources with no theme variant. No application, a
    /// missing key or a value that is not a brush all give white.
    /// </summary>
    public static IBrush Res(string key) => Application.Current?.Resources.TryGetResource(key, null, out object? value) == true
        ? (value as IBrush ?? Brushes.White) : Brushes.White;

    /// <summary>Двухколоночная таблица «ключ – значение».</summary>
    public static Grid Details(double keyWidth, params (string, Control)[] rows)
    {
        // The key column width is formatted with the invariant culture so the decimal separator is
        // a dot in every locale. The value column takes the remaining width.
        Grid grid = new Grid { ColumnDefinitions = new ColumnDefinitions($"{keyWidth.ToString(System.Globalization.CultureInfo.InvariantCulture)},*"), RowSpacing = 10 };
        for (int i = 0; i < rows.Length; i++)
        {
            // Every row is fixed at 24 pixels whatever its content, and both cells are centred
            // vertically in it.
            grid.RowDefinitions.Add(new RowDefinition(24, GridUnitType.Pixel));
            TextBlock key = Ui.Ui.Text(rows[i].Item1, Design.Dressing.TextDim); key.FontWeight = FontWeight.Medium; key.VerticalAlignment = VerticalAlignment.Center;
            // The caller's control is changed in place and parented to this grid, so it cannot
            // already have a parent.
            Control value = rows[i].Item2; value.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(key, i); Grid.SetRow(value, i); Grid.SetColumn(value, 1);
            grid.Children.Add(key); grid.Children.Add(value);
        }
        return grid;
    }

    /// <summary>Обычное значение таблицы — в одну строку, с многоточием, если не влезает.</summary>
    public static TextBlock Value(string text)
    {
        TextBlock block = Ui.Ui.Text(text, Design.Dressing.TextOnPic);
        block.TextTrimming = TextTrimming.CharacterEllipsis;
        return block;
    }

    /// <summary>Кликабельная надпись-ссылка со значком; при наведении надпись и значок меняют цвет.</summary>
    public static Button Link(string text, Action click)
    {
        TextBlock label = new TextBlock { Text = text, FontSize = 12.5, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        ContentControl iconHost = new ContentControl { VerticalAlignment = VerticalAlignment.Center };
        // Holds the current foreground binding. It is disposed before each rebind so only one
        // resource subscription drives the label.
        IDisposable? binding = null;
        void SetHighlight(bool hover)
        {
            binding?.Dispose();
            binding = label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable(hover ? Design.Dressing.TextOnPic : Design.Dressing.TextDim));
            // The icon is rebuilt in the matching colour on every hover change.
            iconHost.Content = Icons.Themed(Icons.ToOpponent, hover ? Design.Dressing.TextOnPic : Design.Dressing.TextDim, 14, 2);
        }
        Button button = Ui.Ui.Classes(new Button { Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { label, iconHost } } }, Design.Dressing.Link);
        button.AddHandler(InputElement.PointerEnteredEvent, delegate { SetHighlight(true); });
        button.AddHandler(InputElement.PointerExitedEvent, delegate { SetHighlight(false); });
        // Applies the resting colours before any pointer event arrives.
        SetHighlight(false);
        button.Click += delegate(object? _, RoutedEventArgs __) { click(); };
        return button;
    }

    /// <summary>Недавнее (меньше 30 дней) — словами «сколько назад», давнее — датой; без даты — заглушка.</summary>
    public static string When(DateTime? time)
    {
        // No date gives Strings.Or as the placeholder text.
        if (time is not { } d) return Strings.Or;
        // The age is measured in UTC, so 10 days ago shows relative text from Ago, while 45 days
        // ago falls through to Date.
        if ((DateTime.UtcNow - d.ToUniversalTime()).TotalDays < 30) return Ui.Ui.Title(Ui.Ui.Ago(time));
        return Date(d);
    }

    /// <summary>Дата по местному времени; для текущего года — один формат, для прочих — с годом.</summary>
    public static string Date(DateTime time)
    {
        // Converts to local time first, so "current year" means the user's local year.
        DateTime dt = time.ToLocalTime();
        return dt.ToString(dt.Year == DateTime.Now.Year ? Strings.FmtDate : Strings.FmtDateYear, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Объём памяти из мегабайт — в гигабайтах; дробная часть только если не ровно.</summary>
    public static string Gb(int mb) => mb % 1024 == 0
        ? $"{mb / 1024}{Strings.Gb}"
        : $"{mb / 1024.0:0.#}{Strings.Gb}";

    /// <summary>Факты-таблетки сборки: версия игры, загрузчик и, если стоит, клиент Midnight с его версией.</summary>
    public static PillRow Pills(Midnight.Launcher.Instances.Instance i, bool onPic)
    {
        // The game version always comes first. This matters because PillRow's overflow "···" pill
        // reuses the first item's tip.
        var items = new List<(string?, string)> { (Strings.Game, i.GameVersion) };
        // Without a loader, the pill has no text and Strings.NoMods as its tip. Otherwise the text
        // is LoaderName and the tip is LoaderShort, or Loader when LoaderShort is null.
        items.Add(i.Loader is null ? (null, Strings.NoMods) : (i.LoaderName, i.LoaderShort ?? i.Loader));
        // Uses the installed client version when there is one, otherwise the bundled version.
        if (i.MidnightClient) items.Add((Strings.Client, Midnight.Launcher.Midnight.ClientMod.InstalledVersion(i) ?? Midnight.Launcher.Midnight.ClientMod.BundledVersion));
        return new PillRow(items, onPic);
    }

    /// <summary>Плитка фонового рисунка сборки.</summary>
    public static Control ShotTile(Midnight.Launcher.Instances.Instance instance, BackgroundFile file, double width, double radius) => ShotTile(instance.Id, file, width, radius);

    /// <summary>Плитка фонового рисунка: щелчок открывает файл, кнопка при наведении делает его фоном;
    /// выбранный рисунок обведён ярче.</summary>
    public static Control ShotTile(string pictureId, BackgroundFile file, double width, double radius)
    {
        // The thumbnail ignores hit testing so pointer events reach the rim handlers. Its corner
        // radius is one less than the rim's, floored at zero, so it sits inside the 1-pixel
        // border.
        InstanceBackdrop backdrop = new InstanceBackdrop { Placement = BackdropPlacement.Thumb, CornerRadius = new CornerRadius(System.Math.Max(0, radius - 1)), Still = true, IsHitTestVisible = false };
        backdrop.Show(InstanceBackgrounds.Picture(file));
        // Tiles narrower than 170 get an icon-only button. Wider tiles get a labelled 28-pixel
        // button with a tooltip.
        bool narrow = width < 170;
        Button button = narrow
            ? Ui.Ui.IconBtn(Icons.Check, Strings.BackgroundSet, null, Design.Dressing.Accent, Design.Dressing.Link)
            : Ui.Ui.Btn(Strings.BackgroundSet, Icons.Check, null, Design.Dressing.Accent, Design.Dressing.Link);
        if (!narrow) { button.Height = 28; Ui.Ui.Tip(button, Strings.BackgroundSet); }
        // The button starts invisible. Refresh sets its opacity, and the 120 ms transition fades
        // it in and out.
        button.HorizontalAlignment = HorizontalAlignment.Center; button.VerticalAlignment = VerticalAlignment.Center; button.Opacity = 0;
        button.Transitions = new Transitions { new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(120) } };
        // The choice stores only the file name, which Refresh later compares without regard to
        // case.
        button.Click += delegate { InstanceBackgrounds.Set(pictureId, new InstanceBackgroundChoice { Kind = InstanceBackgroundChoice.KindScreenshot, File = file.Name }); };
        RimBorder rim = new RimBorder { Child = new Panel { Children = { backdrop, button } }, CornerRadius = new CornerRadius(radius), BorderThickness = new Thickness(1), Cursor = new Cursor(StandardCursorType.Hand) };
        rim.Bind(Border.BackgroundProperty, rim.GetResourceObservable(Design.Dressing.PanelSoft));
        System.IDisposable? bindingSubscription = null;
        // Shared between the pointer handlers and Refresh, which reads it to pick the rim brush
        // and the button visibility.
        bool hovered = false;
        void Refresh()
        {
            InstanceBackgroundChoice choice = InstanceBackgrounds.Get(pictureId);
            // The tile counts as active only when the stored choice is a screenshot with this
            // file's name, ignoring case.
            bool active = choice.Kind == InstanceBackgroundChoice.KindScreenshot && string.Equals(choice.File, file.Name, System.StringComparison.OrdinalIgnoreCase);
            // Drops the previous border binding so only one resource subscription sets the rim
            // colour.
            bindingSubscription?.Dispose();
            bindingSubscription = rim.Bind(Border.BorderBrushProperty, rim.GetResourceObservable(active ? Design.Dressing.RimEmphasis : hovered ? Design.Dressing.RimMid : Design.Dressing.RimSubtle));
            // The set-background button is visible and clickable only while hovered and not
            // already active, so the current background cannot be picked again from its own tile.
            button.Opacity = hovered && !active ? 1 : 0;
            button.IsHitTestVisible = hovered && !active;
        }
        rim.AddHandler(InputElement.PointerEnteredEvent, delegate { hovered = true; Refresh(); });
        rim.AddHandler(InputElement.PointerExitedEvent, delegate { hovered = false; Refresh(); });
        // A left-button release opens the file. The exception is when
        // IsAncestorOfType<Button>(source, rim) is true for the event source, which keeps clicks
        // on the set-background button from also opening the picture. A source that is not a
        // Visual also opens the file.
        rim.AddHandler(InputElement.PointerReleasedEvent, delegate(object? s, PointerReleasedEventArgs e) { if (e.InitialPressMouseButton == MouseButton.Left && (e.Source as Visual is not { } source || !InstancesPage.IsAncestorOfType<Button>(source, rim))) Files.Open(file.Path); });
        // Changes for other ids are ignored. Refresh is posted to the UI thread so the rim is
        // touched there whichever thread raises Changed.
        Action<string> changed = s => { if (s == pictureId) Avalonia.Threading.Dispatcher.UIThread.Post(Refresh); };
        // Subscribing only while attached stops the event from keeping detached tiles alive. A
        // tile that is added back to the tree subscribes again.
        rim.AttachedToVisualTree += delegate { InstanceBackgrounds.Changed += changed; };
        rim.DetachedFromVisualTree += delegate { InstanceBackgrounds.Changed -= changed; };
        // Sets the initial rim and button state before the tile is returned.
        Refresh();
        return rim;
    }
}
