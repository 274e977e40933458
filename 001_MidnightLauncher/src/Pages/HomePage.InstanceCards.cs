/*
 * Builds the home page's instance cards and the small layout controls they use. A CardEntry is
 * made once per instance id and stacks a themed backing, an InstanceBackdrop, a rim border and a
 * title and status column beside an action area. SetInstance rebuilds the status rows and the
 * action control whenever the instance changes, and UpdateTextEdge is fed the card width so the
 * backdrop follows resizes. Pointer handlers recolour the rim, and a left click outside a button
 * selects the instance, saves settings and navigates to it. FittedTextBlock and CardSlot fit text
 * and rows to the width given, while Worn and WornModel are plain settable data holders.
 */
using System;
using System.Linq;

using System.Net.Http;


using System.Text.Json;

using System.Text.Json.Nodes;


using System.Collections.Concurrent;

using System.Collections.Generic;




using System.Drawing;


using System.Runtime.InteropServices;

using System.Runtime.Versioning;

using System.Security.Cryptography;







using Microsoft.Win32;

using SkiaSharp;

using Avalonia;

using Avalonia.Controls;

using Avalonia.Controls.ApplicationLifetimes;

using Avalonia.Controls.Primitives;

using Avalonia.Input;

using Avalonia.Interactivity;

using Avalonia.Layout;

using Avalonia.Media;

using Avalonia.Media.Imaging;

using Avalonia.Media.TextFormatting;

using Avalonia.Media.Transformation;

using Avalonia.Platform.Storage;

using Avalonia.Threading;

using Avalonia.Animation;

using Avalonia.Animation.Easings;

using Avalonia.Rendering;

using Midnight.Launcher;

using Midnight.Launcher.Accounts;






using Midnight.Launcher.Instances;







using Midnight.Launcher.Net;


using Midnight.Launcher.Services;





using MidnightLauncher.Ui;



namespace MidnightLauncher.Pages;

using Ui = MidnightLauncher.Ui.Ui;



public sealed partial class HomePage : Page
{
    sealed partial class CardEntry
    {
        /// <summary>
        /// The id is kept in cardTitle and is later used to look the instance up again on click, so
        /// it must be the instance's Id rather than its display name.
        /// </summary>
        public CardEntry(string id)
        {
            contentHost = new ContentControl { VerticalAlignment = VerticalAlignment.Center };
            cardTitle = id;
            Border backing = new() { IsHitTestVisible = false };
            // Surface, shadow and corner radius are bound to resource observables, so the card
            // follows theme changes without being rebuilt.
            backing.Bind(Border.BackgroundProperty, backing.GetResourceObservable(Design.Tokens.Surface));
            backing.Bind(Border.BoxShadowProperty, backing.GetResourceObservable(Design.Tokens.Shadow));
            backing.Bind(Border.CornerRadiusProperty, backing.GetResourceObservable(Design.Tokens.CornerRadius));

            inc = new InstanceBackdrop { Placement = BackdropPlacement.Card, InstanceId = id };
            inc.Bind(InstanceBackdrop.CornerRadiusProperty, inc.GetResourceObservable(Design.Tokens.CornerRadius));

            rim = new RimBorder { BorderThickness = new Thickness(1), IsHitTestVisible = false };
            rim.Bind(Border.CornerRadiusProperty, rim.GetResourceObservable(Design.Tokens.CornerRadius));

            titleBlock = new TextBlock { FontSize = 14.5, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, LineHeight = 18 };
            cardSlot = new CardSlot { Spacing = 6 };
            StackPanel copy = new() { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            copy.Children.Add(titleBlock);
            copy.Children.Add(cardSlot);

            Grid content = Ui.Cols("*,Auto", copy, contentHost);
            content.ColumnSpacing = 12;
            content.VerticalAlignment = VerticalAlignment.Bottom;
            content.Margin = new Thickness(14);

            // Children are stacked in add order: backing at the bottom, then the backdrop, then
            // the rim, with the text and action grid on top. The transparent background lets the
            // whole panel receive pointer input, including its empty areas.
            Panel hero = new() { Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand) };
            hero.Children.Add(backing);
            hero.Children.Add(inc);
            hero.Children.Add(rim);
            hero.Children.Add(content);
            cardContent = hero;
            Root.PointerEntered += OnPointerEntered;
            Root.PointerExited += OnPointerExited;
            Root.PointerReleased += OnPointerReleased;

            // Sets the rim brush once at construction, before any pointer event or SetInstance
            // call has changed the two flags.
            UpdateRimBrush();
        }

        void UpdateRimBrush()
        {
            // isHovered wins over isPressed. SetInstance's gone flag yields Red whatever the
            // pointer does, a pointer inside the card yields RimHot, and otherwise the plain Rim
            // token is used.
            rim.Bind(Border.BorderBrushProperty, rim.GetResourceObservable(isHovered ? Design.Tokens.Red : isPressed ? Design.Tokens.RimHot : Design.Tokens.Rim));
        }

        public void UpdateTextEdge(double cardWidth)
        {
            // The width is reduced by 58 and floored at zero, so a 300-wide card gives a text edge
            // of 242 and anything 58 or narrower gives 0.
            double textWidth = Math.Max(0, cardWidth - 58);
            // Changes under one unit are ignored, which avoids redrawing the backdrop on every
            // small layout pass.
            if (Math.Abs(inc.TextEdge - textWidth) < 1) return;
            inc.TextEdge = textWidth;
            BackdropPicture? picture = inc.Picture;
            // The current picture is shown again so the backdrop redraws with the new edge. Before
            // any picture exists, only the stored value changes.
            if (picture is not null) inc.Show(picture);
        }

        public void SetInstance(Instance i, bool gone)
        {
            isHovered = gone;
            UpdateRimBrush();
            titleBlock.Text = i.Name;
            Play.State state = Play.StateOf(i);
            Play.Phase phase = Play.PhaseOf(i);
            (string label, string title, bool addSecondary) = Play.ActionOf(i);
            // Old status rows are dropped on every call, so the slot always holds exactly the two
            // rows added below.
            cardSlot.Children.Clear();
            string stamp = DescribeInstance(i);
            switch (phase)
            {
                case Play.Phase.Preparing:
                case Play.Phase.Downloading:
                case Play.Phase.Launching:
                    cardSlot.Children.Add(CreateInfoRow(Design.Tokens.Amber, label, null));
                    cardSlot.Children.Add(BuildLabeledRow(stamp, true, 12));
                    break;
                case Play.Phase.Running:
                    cardSlot.Children.Add(CreateInfoRow(Design.Tokens.Green, Ui.Str("dash.running"), Design.Cls.Green));
                    cardSlot.Children.Add(BuildLabeledRow(stamp, true, 12));
                    break;
                default:
                    cardSlot.Children.Add(Ui.Classes(new TextBlock { Text = stamp, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis }, Design.Cls.Dim));
                    // Status text priority: not installed, then update needed, then time since
                    // last played, and finally the new label when the instance has never been
                    // played.
                    cardSlot.Children.Add(BuildLabeledRow(phase == Play.Phase.NeedsInstall ? Ui.Str("dash.notInstalled") : phase == Play.Phase.NeedsUpdate ? Ui.Str("dash.updateNeeded") : i.LastPlayed.HasValue ? FormatAgo(i.LastPlayed) : Ui.Str("dash.new"), true, 12));
                    break;
            }

            // When ActionOf reports no secondary action, the right side shows a non-clickable
            // themed icon instead of a button. It is the brand icon in green while running and the
            // play icon in cyan otherwise.
            if (!addSecondary)
            {
                bool active = phase == Play.Phase.Running;
                Border icon = Ui.Tip(new Border
                {
                    Width = 40,
                    Height = 40,
                    BorderThickness = new Thickness(1),
                    Child = Icons.Themed(active ? Icons.Brand : Icons.Play, active ? Design.Tokens.Green : Design.Tokens.Cyan, 15, 2)
                }, label);
                icon.Bind(Border.CornerRadiusProperty, icon.GetResourceObservable(Design.Tokens.CornerRadius));
                icon.Bind(Border.BackgroundProperty, icon.GetResourceObservable(Design.Tokens.InputBackground));
                icon.Bind(Border.BorderBrushProperty, icon.GetResourceObservable(Design.Tokens.InputBorder));
                contentHost.Content = icon;
                return;
            }

            // The second value from ActionOf is used here as the icon key, and a busy instance
            // always shows the folder icon instead.
            string icon2 = state.Busy ? Icons.Folder : title;
            Button action = new() { Content = Icons.Styled(icon2, 15, 2), Width = 40, Height = 40, Padding = new Thickness(0) };
            Button button = Ui.Classes(action, Design.Cls.Accent, Design.Cls.Secondary);
            button.Bind(TemplatedControl.CornerRadiusProperty, button.GetResourceObservable(Design.Tokens.CornerRadius));
            Ui.Tip(button, state.Busy ? Ui.Str("dash.workingOff") + i.Name : label + Ui.Str("dash.for") + i.Name);
            // Each call builds a new Button and handler, so replacing contentHost.Content is what
            // removes the previous click handler.
            button.Click += (_, _) => Play.RunAsync(i);
            contentHost.Content = button;
        }

        static Control CreateInfoRow(string symbol, string text, string? cls)
        {
            TextBlock line = Ui.Classes(new TextBlock { Text = text, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis }, cls ?? Design.Cls.Dim);
            // The symbol is a design token passed to Ui.Dot at size 7. When cls is null, the text
            // falls back to the Dim class.
            return Ui.Row(6, Ui.Dot(symbol, 7), line);
        }

        /// <summary>
        /// Pointer entry and exit only toggle isPressed and repaint the rim. Nothing else changes
        /// on hover.
        /// </summary>
        void OnPointerEntered(object? s, PointerEventArgs e) { isPressed = true; UpdateRimBrush(); }
        void OnPointerExited(object? s, PointerEventArgs e) { isPressed = false; UpdateRimBrush(); }
        void OnPointerReleased(object? s, PointerReleasedEventArgs e)
        {
            if (e.InitialPressMouseButton != MouseButton.Left) { return; }
            // IsInsideButton is given the event source and Root; releases it matches are ignored,
            // so the action button's own click does not also open the card.
            if (e.Source is Visual v && IsInsideButton(v, Root)) { return; }
            // The instance is fetched fresh by id, so a card whose instance has since been removed
            // does nothing on click.
            Instance? i = App.State.Core.Instances.Get(cardTitle);
            if (i is null) { return; }
            App.State.Core.Settings.SelectedInstance = i.Id;
            App.State.Core.SaveSettings();
            MainWindow.Instance.Navigate(Nav.Instances, i);
        }
    }

    sealed class FittedTextBlock : TextBlock
    {
        readonly string text;
        /// <summary>
        /// Reuses TextBlock's style key so theme styles for TextBlock also apply to this subclass.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(TextBlock);
        /// <summary>
        /// Starts at -1 so the first finite measure always runs the fit.
        /// </summary>
        double lastWidth = -1;

        public FittedTextBlock(string text)
        {
            this.text = text;
            Text = text;
            TextWrapping = TextWrapping.Wrap;
            TextTrimming = TextTrimming.CharacterEllipsis;
            MaxLines = 2;
        }

        protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
        {
            // Refitting happens only when the width is finite and differs by more than half a
            // unit, because each fit lays the text out several times.
            if (!double.IsInfinity(availableSize.Width) && Math.Abs(availableSize.Width - lastWidth) > .5)
            {
                lastWidth = availableSize.Width;
                string shown = FitText(lastWidth);
                // SetCurrentValue changes the shown text without replacing a binding or style
                // value, and the full original stays in the text field for later refits.
                if (Text != shown) SetCurrentValue(TextProperty, shown);
            }
            return base.MeasureOverride(availableSize);
        }

        int CountLines(string text, double width)
        {
            using TextLayout layout = new(text, new Typeface(FontFamily, FontStyle, FontWeight, FontStretch.Normal), FontSize, null,
                TextAlignment.Left, TextWrapping.Wrap, null, null, FlowDirection.LeftToRight, width, double.PositiveInfinity, LineHeight);
            return layout.TextLines.Count;
        }

        string FitText(double width)
        {
            // Empty text, or text that already wraps to two lines or fewer, is returned unchanged.
            if (text.Length == 0 || CountLines(text, width) <= 2) { return text; }
            string[] words = text.Split(' ');
            int low = 0, high = words.Length - 1;
            while (low < high)
            {
                // The midpoint rounds up so that low = mid always makes progress. With five words,
                // high starts at 4 and the first probe is 2 words plus an ellipsis; the search
                // ends on the largest word count whose ellipsised prefix fits in two lines.
                int mid = (low + high + 1) / 2;
                if (CountLines(string.Join(' ', words, 0, mid) + "…", width) <= 2) { low = mid; }
                else { high = mid - 1; }
            }
            // If not even one word plus an ellipsis fits, the full text is returned and the
            // block's own character trimming has to shorten it.
            if (low == 0) { return text; }
            // Trailing punctuation is trimmed before the ellipsis, so a cut after "alpha," becomes
            // "alpha…".
            return string.Join(' ', words, 0, low).TrimEnd(',', '.', ';', ':', '-') + "…";
        }
    }

    sealed class CardSlot : Panel
    {
        /// <summary>
        /// Number of leading children that fit in the last measure. Arrange reads it to decide
        /// which children to show.
        /// </summary>
        int measuredCount;
        double spacing;
        public double Spacing { get => spacing; set => spacing = value; }

        public CardSlot()
        {
            ClipToBounds = true;
            HorizontalAlignment = HorizontalAlignment.Left;
        }

        protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
        {
            double width = availableSize.Width, used = 0, height = 0;
            measuredCount = 0;
            for (int i = 0; i < Children.Count; i++)
            {
                Control child = Children[i];
                // Only the first child gets the real width and can therefore shrink or trim. Later
                // children are measured unconstrained at their natural width.
                child.Measure(new Avalonia.Size(i == 0 ? width : double.PositiveInfinity, availableSize.Height));
                double next = used + (i > 0 ? Spacing : 0) + child.DesiredSize.Width;
                // Stops at the first later child that overflows, with half a unit of tolerance.
                // For example, at width 200 a first child of 120 plus spacing 6 plus a second
                // child of 90 reaches 216, so only the first child counts.
                if (i > 0 && next > width + .5) { break; }
                // The running width is capped at the available width, so a first child wider than
                // the slot cannot push the desired size past it.
                used = Math.Min(next, width);
                height = Math.Max(height, child.DesiredSize.Height);
                measuredCount = i + 1;
            }
            return new Avalonia.Size(used, height);
        }

        protected override Avalonia.Size ArrangeOverride(Avalonia.Size finalSize)
        {
            double x = 0;
            for (int i = 0; i < Children.Count; i++)
            {
                Control child = Children[i];
                // Children that did not fit are arranged far off to the left, and ClipToBounds
                // keeps them from showing.
                if (i >= measuredCount) { child.Arrange(new Rect(-10000, 0, child.DesiredSize.Width, child.DesiredSize.Height)); continue; }
                // Each shown child is narrowed to the space left and centred vertically within the
                // slot's height.
                double width = Math.Min(child.DesiredSize.Width, Math.Max(0, finalSize.Width - x));
                child.Arrange(new Rect(x, (finalSize.Height - child.DesiredSize.Height) / 2, width, child.DesiredSize.Height));
                x += width + Spacing;
            }
            return finalSize;
        }
    }

    public sealed class Worn
    {
        /// <summary>
        /// The default comes from a string table entry rather than a literal. The remaining
        /// optional members start as null, and Lift starts at 0.
        /// </summary>
        public string Uuid { get; set; } = global::Resources.StringTable.O();
        public string? Cape { get; set; }
        public CapeAnimation? Animation { get; set; }
        public Midnight.Launcher.Services.EffectSpec? Effect { get; set; }
        public List<WornModel>? Models { get; set; }
        public string? Elytra { get; set; }
        public string? Shield { get; set; }
        public CapeAnimation? ElytraAnimation { get; set; }
        public CapeAnimation? ShieldAnimation { get; set; }
        public double Lift { get; set; }
    }

    public sealed class WornModel
    {
        /// <summary>
        /// A new empty JsonObject is the default, so Model is not null unless it is set to null.
        /// </summary>
        public JsonObject Model { get; set; } = new();
        public string Png { get; set; } = global::Resources.StringTable.O();
    }
}
