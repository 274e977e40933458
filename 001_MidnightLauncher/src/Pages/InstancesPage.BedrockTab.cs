/*
 * Builds the Bedrock tab of the instances page. It has a scrollable list of setup cards, filtered
 * by the search box and sorted by the current sort mode, and a picker pane with a large hero view
 * of the preferred setup. Fill rebuilds the list and records each card in ivi under its picture
 * id, so Pick can move the highlight across the cards already shown. Pick rebuilds the picker
 * through RefreshPicker only when the picked id differs from ivo. A static settings overlay
 * gathers the HUD options, key-capture buttons, optional mod settings and a check of the Xbox
 * account against the launcher account.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Midnight.Bedrock;
using Midnight.Launcher;
using Midnight.Launcher.Accounts;
using MidnightLauncher.Design;
using MidnightLauncher.Ui;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static MidnightLauncher.Ui.Ui;
using L = MidnightLauncher.Pages.InstancesText;

namespace MidnightLauncher.Pages
{
    public sealed partial class InstancesPage : Page, IArgumentPage
    {
        /// <summary>
        /// Assembles the picker column from top to bottom: a backdrop header holding the name, the
        /// pills and an options button; the action row; the caller's details grid; and a screenshot
        /// block that fills itself once the control has a width. The launch button passed in is
        /// restyled in place here.
        /// </summary>
        Control Hero(string id, string name, Control pills, Button launch, Action play, Action pick, Action<Control> openMenu, Grid details, Action loadShots)
        {
            InstanceBackdrop back = new()
            {
                Placement = BackdropPlacement.Panel,
                CornerRadius = new(Math.Max(0, Tokens.Round(14) - 1), Math.Max(0, Tokens.Round(14) - 1), 0, 0),
                InstanceId = id
            };

            Button options = Btn(L.SetOpt, Glyphs.Options, null, [L.Ghost, L.Square]).Tip(L.SetOpt);
            options.HorizontalAlignment = HorizontalAlignment.Right;
            options.VerticalAlignment = VerticalAlignment.Top;
            options.Margin = new(0, 16, 16, 0);
            // The button has no action of its own. It opens whatever flyout is attached to it and
            // does nothing while Flyout is null.
            options.Click += (_, _) => options.Flyout?.ShowAt(options);

            StackPanel copy = new()
            {
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new(20, 0, 20, 16),
                Children =
                {
                    new TextBlock
                    {
                        Text = name,
                        FontSize = 21,
                        FontWeight = FontWeight.SemiBold,
                        LineHeight = 26,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    },
                    pills
                }
            };

            Panel wide = new() { Children = { back, options, copy } };

            launch.Height = 44;
            launch.CornerRadius = new(Tokens.Round(11));
            launch.HorizontalAlignment = HorizontalAlignment.Stretch;

            Button settings = Btn(L.Manage, null, play, [L.Settings]).Tip(L.Manage);
            Button bar = IconBtn(Glyphs.AddBar, Glyphs.Eye, pick, [L.Settings]);
            Button menu = IconBtn(Glyphs.More, Glyphs.Bedrock, null, [L.Settings]);
            // The menu button passes itself, so the context menu is anchored to it.
            menu.Click += (_, _) => openMenu(menu);

            foreach (Button button in new[] { settings, bar, menu })
                button.CornerRadius = new(Tokens.Round(11));

            Grid actions = Cols(L.ActionColumns, [launch, settings, bar, menu]);
            actions.ColumnSpacing = 8;

            details.Margin = new(0, 16, 0, 0);

            // Screenshots for this id are read once here with a count of 6. Later resizes only
            // re-lay these same items.
            var gridShots = InstanceBackgrounds.Screenshots(id, 6);

            Grid shotRow = Cols(L.ShotRowColumns, [Text(L.Shots, L.S), InstanceParts.Link(L.AllShots, loadShots)]);
            shotRow.Height = 24;

            Grid shotGrid = new() { ColumnDefinitions = new ColumnDefinitions(L.ShotColumns), ColumnSpacing = 8, RowSpacing = 8 };

            var shotBlock = Col(12, [shotRow, shotGrid]);
            shotBlock.Margin = new(0, 16, 0, 0);
            // Stays hidden until fillShots places at least one tile.
            shotBlock.IsVisible = false;

            StackPanel stage = new()
            {
                Margin = new(20, 16, 20, 20),
                Children = { actions, details, shotBlock }
            };

            // The header goes in row 0 by default, and the stage is moved to row 1 beneath it.
            Grid side = new() { RowDefinitions = RowDefinitions.Parse(L.OpenStage) };
            Grid.SetRow(stage, 1);
            side.Children.Add(wide);
            side.Children.Add(stage);

            Border column = MidnightLauncher.Ui.Ui.Classes(new Border
            {
                Child = side,
                Padding = new(0),
                VerticalAlignment = VerticalAlignment.Top
            }, L.Page);

            Panel outer = new();
            outer.Children.Add(column);

            // last and lastWidth remember the previous fill, so repeated SizeChanged events that
            // change nothing are skipped.
            int last = -1;
            double lastWidth = 0;
            // The row count is taken from details once, at build time, and is not read again.
            int rows = details.RowDefinitions.Count;

            void fillShots()
            {
                // want is 6 per details row and at least 6, so 4 rows give 24. It serves only as a
                // change key; the number of tiles comes from gridShots.
                int want = 6 * Math.Max(1, rows);

                // Nothing happens when details has no rows, before the backdrop has a width, or
                // when neither the key nor the width has changed since the last fill.
                if (rows <= 0 || back.Width <= 0 || (want == last && back.Width == lastWidth)) return;

                last = want;
                lastWidth = back.Width;

                // The newest screenshots, a tile each, row by row across the grid's columns.
                shotGrid.Children.Clear();
                // At least one column is assumed, so the divisions below never divide by zero.
                var across = Math.Max(1, shotGrid.ColumnDefinitions.Count);
                for (var i = 0; i < gridShots.Count; i++)
                {
                    // Rows are added as tiles need them but are never removed; only the children
                    // are cleared.
                    if (i / across >= shotGrid.RowDefinitions.Count) shotGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    // The tile width splits the backdrop width minus the 8-pixel gaps: a width of
                    // 400 across 3 columns gives (400 - 16) / 3 = 128.
                    var tile = InstanceParts.ShotTile(id, gridShots[i], (back.Width - 8 * (across - 1)) / across, 8);
                    Grid.SetColumn(tile, i % across);
                    Grid.SetRow(tile, i / across);
                    shotGrid.Children.Add(tile);
                }
                shotBlock.IsVisible = shotGrid.Children.Count > 0;
            }

            // The backdrop follows the outer width, and the tile sizes are then derived from it.
            outer.SizeChanged += (_, _) => { back.Width = outer.Bounds.Width; fillShots(); };

            return outer;
        }

        /// <summary>
        /// Builds the scrolling card list, hooks the search box to refill it, and restores the
        /// earlier scroll offset once layout has run.
        /// </summary>
        private Control Cards(TextBox search)
        {
            // Rebuilding the page leaves the list back at the top, so the old offset is put back as the
            // layout arrives at it, and only if the new page is tall enough for it to have room.
            Vector? off = ivj?.Offset;
            StackPanel items = new() { Spacing = 20, Margin = new(0, 0, 0, 24) };
            ScrollViewer scroller = new()
            {
                Content = items,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            // The new scroller replaces ivj, so the next rebuild reads its offset from here.
            ivj = scroller;
            // Every text change runs Fill again over the full list.
            search.TextChanged += (_, _) => Fill(items);
            Fill(items);

            if (off is { Y: > 0 })
                Dispatcher.UIThread.Post(() =>
                {
                    // The saved offset is clamped to the scrollable range. For example, an extent
                    // of 1000 with a viewport of 600 allows at most 400, so a saved 700 becomes
                    // 400.
                    double max = Math.Max(0, scroller.Extent.Height - scroller.Viewport.Height);
                    scroller.Offset = new(0, Math.Min(off.Value.Y, max));
                }, DispatcherPriority.Loaded);

            // RefreshPicker is handed to BuildContentArea together with the scroller.
            return BuildContentArea(scroller, RefreshPicker);
        }

        /// <summary>
        /// ivh picks the order. Az sorts by name, ignoring case. Created puts the newest first. Any
        /// other value sorts by most recently played, with ties broken by name.
        /// </summary>
        private static IEnumerable<BedrockSetup> Ordered(IEnumerable<BedrockSetup> items) => ivh switch
        {
            InstanceSorting.Az => items.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase),
            InstanceSorting.Created => items.OrderByDescending(item => item.Created),
            _ => items.OrderByDescending(item => item.LastPlayed).ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
        };

        private void Fill(Panel panel)
        {
            // The panel and ivi are cleared together, so ivi only ever holds the cards currently
            // shown; Pick relies on that.
            panel.Children.Clear();
            ivi.Clear();

            // Filtered against the full list first, then split.
            var all = Ordered(BedrockInstances.List()).Where(MatchesFilter).ToList();

            if (all.Count == 0)
            {
                // The empty-state message puts the current filter text, ivf, between its two fixed
                // parts.
                panel.Children.Add(State(Icons.PlayLine, L.NoInstances, L.NoMatch + ivf + L.NoMatchEnd, null, false));
                return;
            }

            var pinned = all.Where(item => item.Pinned).ToList();
            var others = all.Where(item => !item.Pinned).ToList();

            // Headed sections appear only when both groups have members; otherwise one flat grid
            // shows everything, so no header ever stands alone.
            if (pinned.Count > 0 && others.Count > 0)
            {
                panel.Children.Add(Col(12,
                    [BuildSectionHeader(Glyphs.Star, L.Pinned, [Text(L.PinnedNote, L.Dim)]),
                    BuildSetupGrid(pinned)]));
                panel.Children.Add(Col(12,
                    [BuildSectionHeader(Glyphs.Bedrock, L.Others, [Text(L.OthersNote, L.Dim)]),
                    BuildSetupGrid(others)]));
                return;
            }

            panel.Children.Add(BuildSetupGrid(all));
        }

        private Control Card(BedrockSetup instance)
        {
            // Cards are keyed by this id in ivi. If two setups yield the same id, the later card
            // takes the slot.
            string id = BedrockInstances.PictureId(instance);

            // The card starts selected only when Beside is true and this setup is the preferred
            // one.
            PictureCard card = new(id, Glyphs.Bedrock) { Selected = Beside && Preferred()?.Id == instance.Id };

            card.SetName(instance.Name);
            card.SetMeta(BedrockInstances.GetDetailRows(instance));
            card.SetAction(BedrockInstances.CreateStatusBadge(instance));
            card.MenuAsked += control => BedrockInstances.ShowContextMenu(instance, control, Rebuild);
            // A single pick moves the highlight; opening the card goes to its management page.
            card.Picked += () => Pick(instance);
            card.Opened += () => Manage(instance);

            ivi[id] = card;
            return card;
        }

        private void Manage(BedrockSetup instance)
        {
            // Recording the id makes Preferred return to this setup when the page comes back.
            ivv = instance.Id;
            MainWindow.Instance.Navigate(L.BedrockPage, instance);
        }

        private static BedrockSetup? Preferred()
        {
            List<BedrockSetup> all = BedrockInstances.List();

            // Falls back in order: the id stored in ivv, then the first applied setup, then the
            // first setup of all. The result is null when the list is empty.
            return all.FirstOrDefault(field => field.Id == ivv)
                ?? all.FirstOrDefault(BedrockInstances.Applied)
                ?? all.FirstOrDefault();
        }

        // Rebuilding the whole page to move the highlight cost a page flip and lost the scroll position.
        // Every card is already here, so the highlight moves between them instead.
        private void Pick(BedrockSetup instance)
        {
            ivv = instance.Id;
            string id = BedrockInstances.PictureId(instance);

            foreach ((string key, PictureCard card) in ivi)
                card.Selected = key == id;

            // ivo holds the id the picker currently shows, so picking the setup already shown does
            // not rebuild it.
            if (ivo != instance.Id) RefreshPicker();
        }

        void RefreshPicker()
        {
            BedrockSetup? instance = Preferred();

            ivo = instance?.Id;
            // With no setups, the picker is left empty.
            ivn.Content = instance is null ? null : PickerFor(instance);
        }

        Control PickerFor(BedrockSetup instance)
        {
            string name = BedrockInstances.PictureId(instance);
            (string gamertag, string xuid)? xbox = XboxAccount.OnThisPc();
            (string?, string) version = BedrockInstances.Version() is { } installed ? (Glyphs.Version, installed) : (null, L.Bedrock);

            List<(string?, string)> pillars = [version];
            // A gamertag pill is added only when an Xbox account is found on this PC.
            if (xbox is { } on) pillars.Add((Title(L.Pfn), on.gamertag));

            PillRow pills = new(pillars, true);

            BedrockPlay.Wanted wanted = BedrockPlay.WantedFor(instance);

            var ping = InstanceParts.Value(L.G);

            Grid details = InstanceParts.Details(100,
                (L.Status, ping),
                (L.Birt, InstanceParts.Value(InstanceParts.When(instance.LastPlayed))),
                (L.Don, InstanceParts.Value(wanted == null ? L.Ear : wanted.Gamertag)),
                (L.Ax, InstanceParts.Value(instance.Hud ? L.Alt : L.Hid)));

            RefreshOne();

            // The picture id becomes the backdrop id. Play opens management, the bar button
            // re-picks this setup, and the screenshot link goes to the Bedrock page.
            return Hero(name, instance.Name, pills, BedrockInstances.CreateInstanceButton(instance, true, 14), () => Manage(instance), () => Pick(instance),
                control => BedrockInstances.ShowContextMenu(instance, control, Rebuild), details, () => MainWindow.Instance.Navigate(L.BedrockPage, instance));
        }

        /// <summary>
        /// Static, so it needs no page instance; it returns the overlay's task.
        /// </summary>
        internal static Task ShowSettingsOverlay()
        {
            Button? hudKey = null;
            // capturing is shared by the handlers below and the label update.
            bool capturing = false;

            hudKey = new Button { MinWidth = 96, HorizontalContentAlignment = HorizontalAlignment.Center }.Tip(L.HudKeyTip);
            UpdateLabel();
            // A click arms capture, and a second click cancels it.
            hudKey.Click += (_, _) => { capturing = !capturing; UpdateLabel(); };
            hudKey.KeyDown += (_, e) =>
            {
                if (!capturing) return;
                // Marking the event handled stops the captured key from reaching any other
                // handler.
                e.Handled = true;
                capturing = false;
                // Escape cancels capture and leaves the stored key unchanged; any other key is
                // stored as its Windows virtual-key code, as the HUD reads it.
                if (e.Key != Key.Escape) BedrockPlay.HudKey = Avalonia.Win32.Input.KeyInterop.VirtualKeyFromKey(e.Key);
                UpdateLabel();
            };
            // Leaving the button drops capture, so it never stays armed unseen.
            hudKey.LostFocus += (_, _) => { capturing = false; UpdateLabel(); };

            StackPanel hud = Col(10,
            [
                Section(L.Ax),
                SettingRow(L.Ax, L.HudNote, Toggle(BedrockPlay.Hud, on => BedrockPlay.Hud = on)),
                SettingRow(L.EditHud, L.EditHudNote, Btn(L.EditHud, Glyphs.Edit, BedrockPlay.EditHud, [])),
                SettingRow(L.HudKey, L.HudKeyNote, hudKey),
                SettingRow(L.KeepRunning, L.KeepRunningNote, Toggle(BedrockPlay.KeepRunning, on => BedrockPlay.KeepRunning = on))
            ]);
            StackPanel account = Col(8, [Section(L.Don), AccountSection()]);
            // The mods section is included only when BedrockMods.Available is true.
            StackPanel content = BedrockMods.Available ? Col(18, [hud, ModsSection(), account]) : Col(18, [hud, account]);
            content.Tag = 640d;

            return Overlay.Current.Show(L.Bedrock, content, []);

            // The local function is declared after the return, but hudKey is assigned before its
            // first call.
            void UpdateLabel() => hudKey!.Content = capturing ? L.PressKey : KeyLabel(BedrockPlay.HudKey);
        }

        private static Control ModsSection()
        {
            var mods = BedrockPlay.Mods;
            // Options are loaded once. Each change edits this same object and saves it whole.
            var options = mods.Load();

            TextBlock label = Text(BedrockMods.FormatLevel(options.ZoomLevel), L.Dim);
            label.MinWidth = 34;
            label.TextAlignment = TextAlignment.Right;

            Slider slider = new()
            {
                Minimum = 2,
                Maximum = 10,
                Value = Math.Clamp(options.ZoomLevel, 2, 10),
                Width = 200,
                TickFrequency = 0.5,
                IsSnapToTickEnabled = true
            };
            slider.PropertyChanged += (_, e) =>
            {
                // PropertyChanged fires for every property, so everything except Value is ignored.
                if (e.Property != RangeBase.ValueProperty) return;
                double level = slider.Value;
                label.Text = BedrockMods.FormatLevel(level);
                // The level is saved on every value change, which includes each tick while
                // dragging.
                Update(o => o.ZoomLevel = level);
            };

            return Col(10,
            [
                Section(L.Mods),
                SettingRow(L.Mods, L.ModsNote, Toggle(BedrockPlay.ModsOn, on => BedrockPlay.ModsOn = on)),
                SettingRow(L.Zoom, L.ZoomNote, Toggle(options.Zoom, on => Update(o => o.Zoom = on))),
                SettingRow(L.ZoomKey, L.ZoomKeyNote, KeyButton(() => options.ZoomKey, key => Update(o => o.ZoomKey = key), false)),
                SettingRow(L.ZoomLevel, L.ZoomLevelNote, Row(8, [slider, label])),
                SettingRow(L.ZoomSmooth, L.ZoomSmoothNote, Toggle(options.ZoomSmooth, on => Update(o => o.ZoomSmooth = on))),
                SettingRow(L.Fullbright, L.FullbrightNote, Toggle(options.Fullbright, on => Update(o => o.Fullbright = on))),
                SettingRow(L.FullbrightKey, L.FullbrightKeyNote, KeyButton(() => options.FullbrightKey, key => Update(o => o.FullbrightKey = key), true)),
                SettingRow(L.Hitboxes, L.HitboxesNote, Toggle(options.Hitboxes, on => Update(o => o.Hitboxes = on))),
                SettingRow(L.HitboxesKey, L.HitboxesKeyNote, KeyButton(() => options.HitboxesKey, key => Update(o => o.HitboxesKey = key), true))
            ]);

            // Applies a change to the shared options and saves it at once.
            void Update(Action<BedrockMods.Options> change)
            {
                change(options);
                mods.Save(options);
            }
        }

        /// <summary>
        /// A key-capture button. The key is read through getKey each time the label refreshes, so
        /// it always shows the stored value.
        /// </summary>
        private static Button KeyButton(Func<int> getKey, Action<int> setKey, bool allowClear)
        {
            Button? button = null;
            bool capturing = false;

            button = new Button { MinWidth = 96, HorizontalContentAlignment = HorizontalAlignment.Center };
            UpdateLabel();
            button.Click += (_, _) => { capturing = !capturing; UpdateLabel(); };
            button.KeyDown += (_, e) =>
            {
                if (!capturing) return;
                e.Handled = true;
                capturing = false;
                // When clearing is allowed, Backspace or Delete stores 0. Without it, those keys
                // are stored like any other key.
                if (allowClear && e.Key is Key.Back or Key.Delete) setKey(0);
                else if (e.Key != Key.Escape) setKey(Avalonia.Win32.Input.KeyInterop.VirtualKeyFromKey(e.Key));
                UpdateLabel();
            };
            button.LostFocus += (_, _) => { capturing = false; UpdateLabel(); };
            return button;

            void UpdateLabel() => button!.Content = capturing ? L.PressKey : KeyLabel(getKey());
        }

        private static void OpenXboxApp()
        {
            // When Open returns false, a message tells the user the app is missing instead.
            if (!XboxApp.Open())
                Overlay.Current.Message(L.XboxAppMissing, L.XboxAppMissingNote);
        }

        private static Control AccountSection()
        {
            (string gamertag, string xuid)? xbox = XboxAccount.OnThisPc();
            Account? account = App.State.Account;

            string signedIn = xbox is { } pc ? L.XboxSignedIn + pc.gamertag + L.XboxSignedInEnd : L.XboxSignedOut;

            string match;
            // The accounts are compared only when an Xbox account is found on the PC and both user
            // ids are non-empty. Otherwise the text reports an unlinked account, or no account at
            // all.
            if (xbox is { } onPc && account?.XboxUserId is { Length: > 0 } xuid && onPc.xuid.Length > 0)
            {
                if (xuid == onPc.xuid)
                    match = L.XboxMatch + account.Name + L.XboxMatchEnd;
                else
                    match = L.XboxMismatch + account.Name +
                        (account.XboxGamertag is { Length: > 0 } tag ? L.XboxTag + tag + L.XboxTagEnd : L.XboxMismatchEnd);
            }
            else
            {
                match = account != null ? L.XboxUnlinked + account.Name + L.XboxUnlinkedEnd : L.NoAccount;
            }

            string hint = L.XboxHint;
            Button open = Btn(L.OpenXbox, Glyphs.Xbox, OpenXboxApp, []);
            open.HorizontalAlignment = HorizontalAlignment.Left;

            return Col(8, [Paragraph(signedIn), Paragraph(match, L.Dim), Paragraph(hint, L.Dim), open]);
        }
    }
}
