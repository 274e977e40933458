/*
 * Builds the launcher's settings screen as a left column of tab buttons and a scrolling card whose
 * content is rebuilt from scratch for the selected tab each time it changes. Every panel reads and
 * writes the shared settings object through the `S` property. Plain changes are persisted with
 * `Save()`, while appearance changes go through `Save(bool)`, which calls
 * `Appearance.Changed_ByPlayer` and can re-render the panel. Panels that need network or disk work
 * (Discord link state, privacy options, storage sizes, updates) first show a placeholder, then
 * swap in results later, posting back to the UI thread where needed. Handlers for
 * application-state events re-render or refresh the visible tab so it tracks accounts, services
 * and Discord linking.
 */
namespace MidnightLauncher.Pages;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AccountSwitching;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Midnight.Launcher;
using Midnight.Launcher.Accounts;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Launch;
using Midnight.Launcher.Midnight;
using Midnight.Launcher.Services;
using MidnightLauncher.Design;
using MidnightLauncher.Shell;
using MidnightLauncher.Ui;
using Resources;

/// <summary>
/// The page keeps two pieces of state across renders: `tab`, the key of the selected entry in
/// `Tabs`, and `accountHeads`, the last Discord-link view produced for each account. Everything
/// else is rebuilt on each render.
/// </summary>
public sealed class SettingsPage : Page
{
    /// <summary>
    /// Static, so every instance of the page shares it. `UpdatesPanel` fills it from the background
    /// check or from a manual check, and the install button acts on it.
    /// </summary>
    public static LauncherUpdate? PendingUpdate { get; set; }
    readonly StackPanel navColumn = new() { Spacing = 2 };
    readonly ContentControl body = new();
    /// <summary>
    /// Starts on the appearance tab, the same key as `Tabs[0]`, which `Fresh` also restores.
    /// </summary>
    string tab = StringTable.TabKeyAppearance();
    /// <summary>
    /// Maps an account UUID to a factory for the last Discord-link control built for it. A
    /// re-rendered Accounts tab shows this cached view at once, instead of a loading caption, while
    /// `Refresh` fetches the current state.
    /// </summary>
    readonly Dictionary<string, Func<Control>> accountHeads = new();

    /// <summary>
    /// Each entry is (key, icon, label). `RenderBody` and the state-event handlers look tabs up by
    /// index into this array, so reordering entries changes which panel each index selects.
    /// </summary>
    static readonly (string, string, string)[] Tabs =
    {
        (StringTable.TabKeyAppearance(),    StringTable.PaintIcon(),         StringTable.AppearanceTitle()),
        (StringTable.TabKeyBackground(),    StringTable.BackgroundIcon(),    StringTable.BackgroundTitle()),
        (StringTable.TabKeyAccounts(),      StringTable.AccountsIcon(),      StringTable.AccountsTitle()),
        (StringTable.TabKeyMinecraft(),     StringTable.MinecraftIcon(),     StringTable.MinecraftTitle()),
        (StringTable.TabKeyStorage(),       StringTable.FolderIcon(),        StringTable.StorageTitle()),
        (StringTable.TabKeyNotifications(), StringTable.NotificationsIcon(), StringTable.NotificationsTitle()),
        (StringTable.TabKeyPrivacy(),       StringTable.PrivacyIcon(),       StringTable.PrivacyTitle()),
        (StringTable.TabKeyUpdates(),       StringTable.DownloadIcon(),      StringTable.UpdatesTitle()),
        (StringTable.TabKeyAdvanced(),      StringTable.AdvancedIcon(),      StringTable.AdvancedTitle()),
        (StringTable.TabKeyAbout(),         StringTable.AboutIcon(),         StringTable.AboutTitle()),
    };

    public override string FooterHint => StringTable.FooterSettings();

    public SettingsPage()
    {
        var leftCard = Ui.Card(navColumn, 8, StringTable.CardBackground());
        leftCard.VerticalAlignment = VerticalAlignment.Top;
        var bodyScroll = new ScrollViewer { Content = body };
        body.HorizontalAlignment = HorizontalAlignment.Left;
        // Caps the content at 920 wide inside the scroll viewer and left-aligns it, so wide
        // windows don't stretch the settings rows.
        bodyScroll.SizeChanged += (_, e) => body.Width = Math.Min(920, e.NewSize.Width);
        var bodyCard = Ui.Card(bodyScroll, 20, StringTable.CardBackground());
        bodyCard.HorizontalAlignment = HorizontalAlignment.Left;
        var cardsHost = new Panel();
        cardsHost.Children.Add(bodyCard);
        // The card follows the host width up to 962. For example, a 1200-wide host gives a
        // 962-wide card, and a 700-wide host gives a 700-wide card.
        cardsHost.SizeChanged += (_, e) => bodyCard.Width = Math.Min(e.NewSize.Width, 962);
        var columns = Ui.Cols(StringTable.SettingsColumns(), leftCard, cardsHost);
        columns.ColumnSpacing = 20;
        Content = columns;

        // These subscriptions are made once per page instance. Each handler checks `IsVisible`
        // before doing any work, so a hidden page ignores the events.
        State.AccountsChanged += OnAccountsChanged;
        State.ServicesChanged += OnServicesChanged;
        State.AccountSwitched += OnAccountSwitched;
        State.DiscordLinked += OnDiscordLinked;
    }

    // Repeat visits reset to the first tab.
    public override void Fresh() => tab = Tabs[0].Item1;

    /// <summary>
    /// Rebuilds both the navigation and the body on every show, so the highlighted button and the
    /// panel match `tab`, which `Fresh` may have reset.
    /// </summary>
    public override void Shown()
    {
        RenderNav();
        RenderBody();
    }

    // -- nav ------------------------------------------------------------------

    void RenderNav()
    {
        // The whole button list is recreated rather than toggling classes, so the selected class
        // lands only on the button whose key equals `tab`.
        navColumn.Children.Clear();
        foreach (var (key, icon, label) in Tabs)
        {
            var selected = key == tab;
            var button = Ui.Classes(new Button
            {
                Content = Ui.Row(10,
                    Icons.Styled(icon, 15, 2),
                    Ui.T(label)),
            }, StringTable.TabButtonClass());
            button.VerticalContentAlignment = VerticalAlignment.Center;
            if (selected) button.Classes.Add(StringTable.SelectedClass());
            // Each click captures its own `key`. After `tab` changes, both columns are rebuilt,
            // which moves the selected highlight and swaps the panel.
            button.Click += (_, _) =>
            {
                tab = key;
                RenderNav();
                RenderBody();
            };
            navColumn.Children.Add(button);
        }
    }

    /// <summary>
    /// Shorthand for the single settings object shared with the core. Panels mutate it in place and
    /// then call one of the `Save` overloads.
    /// </summary>
    LauncherSettings S => State.Core.Settings;
    /// <summary>
    /// Persists the settings through the core. It is used for changes that need no appearance
    /// notification, or that call `Appearance.Apply` themselves.
    /// </summary>
    void Save() => State.Core.SaveSettings();

    void RenderBody(bool animate = true)
    {
        // The tab keys come from method calls rather than constants, so the switch matches them
        // with `when` guards instead of constant patterns. Any key not matched, including the
        // appearance key, falls through to `AppearancePanel`.
        body.Content = tab switch
        {
            _ when tab == Tabs[3].Item1 => MinecraftPanel(),
            _ when tab == Tabs[1].Item1 => BackgroundPanel(),
            _ when tab == Tabs[2].Item1 => AccountsPanel(),
            _ when tab == Tabs[5].Item1 => NotificationsPanel(),
            _ when tab == Tabs[6].Item1 => PrivacyPanel(),
            _ when tab == Tabs[4].Item1 => StoragePanel(),
            _ when tab == Tabs[7].Item1 => UpdatesPanel(),
            _ when tab == Tabs[8].Item1 => AdvancedPanel(),
            _ when tab == Tabs[9].Item1 => AboutPanel(),
            _ => AppearancePanel(),
        };
        // Event-driven re-renders pass `animate` as false, so background updates replace the
        // content without the fade.
        if (animate) Ui.FadeIn(body, 4, 150);
    }

    // -- shared blocks --------------------------------------------------------

    static StackPanel Block(string name, string? subtitle, params Control?[] rows)
    {
        // Stacks a title, an optional subtitle and then the given rows. Panels can pass `null` for
        // a row they conditionally omit, and the loop below skips it.
        var section = Ui.Col(18, Ui.Col(4,
            Ui.T(name, StringTable.TitleClass()),
            subtitle is not null ? Ui.P(subtitle, StringTable.DarkenClass(), StringTable.MutedClass()) : null));
        foreach (var row in rows)
            if (row is not null)
                section.Children.Add(row);
        section.HorizontalAlignment = HorizontalAlignment.Stretch;
        section.Margin = new(0, 0, 12, 0);
        return section;
    }

    /// <summary>
    /// Formats an already-scaled number. Callers multiply fractions by 100 first, so a roundness of
    /// 1.25 is shown as `Percent(125)`.
    /// </summary>
    static string Percent(double value) => value.ToString(StringTable.PercentFormat()) + StringTable.PercentSuffix();

    // -- panels ---------------------------------------------------------------

    Control AccountsPanel()
    {
        // Lists every stored account with its avatar, name, kind and UUID. The active one is
        // marked with a tag, and the others get a button that switches to them.
        var accounts = Ui.Col(6);
        var active = State.Account;
        foreach (var a in State.Core.Accounts.All)
        {
            // An account is active when its UUID equals that of `State.Account`. If no account is
            // active, no row matches.
            var isActive = a.Uuid == active?.Uuid;
            var kind = a.Kind == AccountKind.Microsoft ? StringTable.AccountKindMicrosoft() : StringTable.AccountKindOffline();
            var trailing = Ui.Row(6,
                !isActive
                    ? (Control)Ui.Btn(StringTable.UseAccount(), null, () => State.SwitchAccount(a.Uuid), StringTable.MutedClass())
                    : Ui.Tag(StringTable.ActiveTag(), StringTable.AccentClass()),
                Ui.IconBtnAsync(StringTable.RemoveIcon(), StringTable.RemoveAccount(), async () =>
                {
                    // Removal runs only after confirmation. When the removed account was the
                    // active one, the first remaining account becomes active, or
                    // `StringTable.Empty()` is passed when none is left.
                    var ok = await Page.Overlay!.Confirm(StringTable.RemoveAccountTitle(),
                        StringTable.RemoveAccountPrompt() + a.Name + StringTable.GetString4688(), StringTable.RemoveAccount(), true);
                    if (!ok) return;
                    State.Core.Accounts.Remove(a.Uuid);
                    if (isActive)
                        State.SwitchAccount(State.Core.Accounts.All.FirstOrDefault()?.Uuid ?? StringTable.Empty());
                }, StringTable.MutedClass(), StringTable.IconClass(), StringTable.DangerClass()));
            // Buttons and tags in the trailing area are centred vertically so they line up with
            // the three-line text column beside them.
            foreach (var child in trailing.Children)
                child.VerticalAlignment = VerticalAlignment.Center;
            trailing.VerticalAlignment = VerticalAlignment.Center;
            var content = Ui.Col(2,
                Ui.T(a.Name, StringTable.TextClass()),
                Ui.T(kind, StringTable.CaptionClass(), StringTable.MutedClass()),
                Ui.T(a.Uuid, StringTable.CaptionClass(), StringTable.MutedClass()));
            content.VerticalAlignment = VerticalAlignment.Center;
            var head = Avatars.Head(a.Uuid, 40, Tokens.Round(8));
            head.VerticalAlignment = VerticalAlignment.Center;
            var row = Ui.Cols(StringTable.AccountRowColumns(), head, content, trailing);
            row.ColumnSpacing = 12;
            accounts.Children.Add(Ui.Classes(new Border
            {
                Child = row,
                Padding = new(12),
            }, StringTable.PaneClass()));
        }
        // With no accounts, the list shows a caption instead of staying blank.
        if (State.Core.Accounts.All.Count == 0)
            accounts.Children.Add(Ui.P(StringTable.NoAccounts(), StringTable.CaptionClass()));

        // The `null` second child is passed on to `Ui.Row` as is. It leaves the add button as the
        // only action.
        var actions = Ui.Row(8,
            Ui.Btn(StringTable.AddAccount(), StringTable.PlusIcon(), () => AccountMenu.AddMicrosoftAsync(), StringTable.AccentClass()),
            null);

        // The Discord-link row is added only when there is an active account, because the link
        // status is fetched for that account.
        return Block(StringTable.AccountsTitle(), StringTable.AccountsDescription(),
            accounts,
            actions,
            active != null ? AccountSection(active.Name) : null);
    }

    /// <summary>
    /// Creates the container for the Discord-link status. It fills the container from
    /// `accountHeads` when a cached view exists, then starts `Refresh` to fetch fresh data. The
    /// parameter is not read; the active account is taken from state.
    /// </summary>
    Control AccountSection(string profile)
    {
        var account = State.Account;
        var body = new ContentControl
        {
            MinWidth = 130,
            HorizontalContentAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Content = account != null && accountHeads.TryGetValue(account.Uuid, out var direct) ? direct() : Ui.T(StringTable.Loading(), StringTable.CaptionClass(), StringTable.MutedClass()),
        };
        // Remembering the newest container lets an older async refresh tell that its section has
        // been replaced, and leave it alone.
        accountSection = body;
        Refresh();
        return Ui.SettingRow(StringTable.DiscordLinkTitle(), StringTable.DiscordLinkDescription(), accountSection);
    }

    ContentControl? accountSection;

    /// <summary>
    /// Starts a refresh of the current section for the active account without awaiting it. It does
    /// nothing if no section has been built yet or if no account is active.
    /// </summary>
    void Refresh()
    {
        var section = accountSection;
        if (section == null) return;
        var account = State.Account;
        if (account != null) _ = Refresh(section, account.Uuid);
    }

    /// <summary>
    /// Works out which control the Discord-link row should show: a status caption, a linked tag, a
    /// link button, or an unavailable caption. Each outcome goes through `Show`.
    /// </summary>
    async Task Refresh(ContentControl section, string profile)
    {
        // Caches the factory under the profile even when the section is stale, so the next render
        // of the tab can reuse it. It only writes to the section when that section is still
        // current and still belongs to the active account.
        void Show(Func<Control> render)
        {
            accountHeads[profile] = render;
            // A section from an older render of the page stays as it is.
            if (section == accountSection && State.Account?.Uuid == profile)
                section.Content = render();
        }

        var services = State.Services;
        // Without a services client or its token, nothing can be asked. The caption reads loading
        // while services are connecting, and signed out in every other status.
        if (services == null || services.Token == null)
        {
            Show(() => Ui.T(State.Status == ServicesStatus.Connecting ? StringTable.Loading() : StringTable.ServicesSignedOut(),
                StringTable.CaptionClass(), StringTable.MutedClass()));
            return;
        }
        JsonObject reply;
        try
        {
            // Only network, I/O, timeout and services errors are turned into the unavailable
            // caption. Any other exception leaves the task faulted, and because the task is
            // discarded, it is not observed.
            reply = (await services.DiscordLinkAsync()).AsObject();
        }
        catch (Exception e) when (e is ServicesException or HttpRequestException or IOException or TaskCanceledException)
        {
            Show(() => Ui.T(StringTable.ServicesUnavailable(), StringTable.CaptionClass(), StringTable.MutedClass()));
            return;
        }
        // A missing key counts as false, so a reply without the linked flag falls through to the
        // can-link check.
        if (reply[StringTable.ReplyLinked()]?.GetValue<bool>() ?? false)
        {
            var linkedName = reply[StringTable.ReplyUser()]?[StringTable.ReplyName()]?.GetValue<string>() ?? StringTable.Empty();
            Show(() =>
            {
                var tag = Ui.Tag(StringTable.LinkedAs() + linkedName, StringTable.PositiveClass());
                // The tag's text block is moved into a row after a Discord icon. If `Ui.Tag`
                // returns a tag whose child is not a `TextBlock`, the plain tag is kept.
                if (tag.Child is TextBlock name)
                {
                    var row = Ui.Row(5,
                        Icons.Themed(StringTable.DiscordIcon(), StringTable.MutedIconTheme(), 12, 2),
                        name);
                    foreach (var child in row.Children) child.VerticalAlignment = VerticalAlignment.Center;
                    tag.Child = row;
                }
                return Ui.Tip(tag, StringTable.LinkedTooltip());
            });
            return;
        }
        // When the reply allows linking, a button opens the linking flow. Otherwise the row says
        // linking is unavailable.
        if (reply[StringTable.ReplyCanLink()]?.GetValue<bool>() ?? false)
            Show(() => Ui.BtnAsync(StringTable.LinkDiscord(), StringTable.LinkIcon(), ShowDiscordLinkingAsync,
                StringTable.MutedClass(), StringTable.PhotosIcon()));
        else
            Show(() => Ui.T(StringTable.DiscordLinkUnavailable(), StringTable.CaptionClass(), StringTable.MutedClass()));
    }

    /// <summary>
    /// After the linking dialog closes, the status is fetched again so a new link shows without
    /// leaving the tab.
    /// </summary>
    async Task ShowDiscordLinkingAsync()
    {
        await DiscordLinking.ShowAsync(this);
        Refresh();
    }

    Control MinecraftPanel()
    {
        return Block(StringTable.MinecraftTitle(), null,
            Ui.SettingRow(StringTable.OnGameStart(), StringTable.OnGameStartDescription(), CloseBehaviorCombo()),
            Ui.SettingRow(StringTable.ShowGameLog(), StringTable.ShowGameLogDescription(),
                Ui.Toggle(S.ShowGameLog, value => { S.ShowGameLog = value; Save(); })),
            Ui.SettingRow(StringTable.UseMinecraftSettings(), StringTable.UseMinecraftSettingsDescription(),
                Ui.Toggle(S.UseMinecraftSettings, value =>
                {
                    // Turning the option on requires the source options file. If it is missing,
                    // the setting is left unchanged and the panel is rebuilt, so the toggle
                    // returns to off.
                    if (value && !File.Exists(MinecraftOptions.SourceFile))
                    {
                        Page.Overlay!.Message(StringTable.MinecraftSettingsTitle(), StringTable.MinecraftOptionsRequired());
                        RenderBody();
                        return;
                    }
                    S.UseMinecraftSettings = value;
                    Save();
                    if (value) ApplyMinecraftSettings();   // just turned on: bring over the options they already have
                })),
            Ui.SettingRow(StringTable.ApplyMinecraftSettingsTitle(), null,
                Ui.Btn(StringTable.ApplyNow(), StringTable.SyncIcon(), ApplyMinecraftSettings)),
            Ui.SettingRow(StringTable.LauncherFolder(), null,
                Ui.Btn(StringTable.Open(), StringTable.OpenIcon(), () => Files.Open(State.Core.Paths.Root))));
    }

    /// <summary>
    /// Copies the game's options into every instance that is not running and reports the counts.
    /// For example, five instances with one running and three successful applies show 3 applied,
    /// plus a detail naming 1 skipped.
    /// </summary>
    void ApplyMinecraftSettings()
    {
        try
        {
            // The source file is checked again because the Apply Now button can be pressed while
            // the toggle is off.
            if (!File.Exists(MinecraftOptions.SourceFile))
            { Page.Overlay!.Message(StringTable.MinecraftSettingsTitle(), StringTable.MinecraftOptionsMissing()); return; }
            var applied = 0;
            var skipped = 0;
            foreach (var instance in State.Core.Instances.List())
            {
                // Running instances are counted as skipped rather than changed. Instances where
                // `MinecraftOptions.Apply` returns false count in neither total.
                if (State.Core.IsRunning(instance)) skipped++;
                else if (MinecraftOptions.Apply(instance, null, true)) applied++;
            }
            // The skipped detail is added only when at least one instance was skipped.
            var detail = skipped > 0 ? StringTable.SkippedPrefix() + skipped + StringTable.SkippedSuffix() : StringTable.Empty();
            State.Toast(StringTable.AppliedPrefix() + applied + StringTable.AppliedSuffix() + detail, StringTable.PositiveClass());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // File-system errors during the loop end it early and show one message, so the counts
            // toast is not shown.
            Page.Overlay!.Message(StringTable.MinecraftSettingsTitle(), StringTable.MinecraftOptionsError());
        }
    }

    /// <summary>
    /// Overload used by the appearance controls. It notifies `Appearance.Changed_ByPlayer` with the
    /// settings and rebuilds the panel only when asked, so a slider being dragged doesn't rebuild
    /// itself mid-drag.
    /// </summary>
    void Save(bool reRender)
    {
        Appearance.Changed_ByPlayer(S);
        if (reRender) RenderBody();
    }

    ComboBox CloseBehaviorCombo()
    {
        var options = new string[] { StringTable.CloseBehaviorClose(), StringTable.CloseBehaviorHide() };
        // Index 1 maps to `Tray` and index 0 to `Quit`. Any value other than `Tray` is shown as
        // index 0.
        var value = new ComboBox { Width = 206, ItemsSource = options, SelectedIndex = S.CloseBehavior == CloseBehavior.Tray ? 1 : 0 };
        // The handler is attached after the initial `SelectedIndex` is set, so building the combo
        // does not trigger a save.
        value.SelectionChanged += (_, _) =>
        {
            S.CloseBehavior = value.SelectedIndex == 0 ? CloseBehavior.Quit : CloseBehavior.Tray;
            Save();
        };
        return value;
    }

    ComboBox StyleCombo()
    {
        // `from` records the index at build time. Re-selecting it, or a cleared selection of -1,
        // is ignored.
        var from = S.PixelGlass ? 1 : 0;
        var value = new ComboBox { Width = 170, ItemsSource = new[] { StringTable.ModernStyle(), StringTable.PixelStyle() }, SelectedIndex = from };
        value.SelectionChanged += (_, _) =>
        {
            if (value.SelectedIndex < 0 || value.SelectedIndex == from) return;
            // Picking a style also turns off `HalloweenButtons`. The re-render then builds a new
            // combo whose `from` is the new index.
            S.PixelGlass = value.SelectedIndex >= 1;
            S.HalloweenButtons = false;
            Save(true);
        };
        return value;
    }

    Control AppearancePanel()
    {
        // One round swatch per accent preset. A swatch counts as selected only when rainbow mode
        // is off and its hex matches `S.Accent`, ignoring case.
        var swatches = new WrapPanel { ItemSpacing = 8, LineSpacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var (presetName, hex) in Tokens.AccentPresets)
        {
            var selected = !S.Rainbow && string.Equals(S.Accent, hex, StringComparison.OrdinalIgnoreCase);
            var dot = new Border
            {
                Width = 20,
                Height = 20,
                CornerRadius = new(10),
                Background = new SolidColorBrush(Color.Parse(hex)),
            };
            var button = Ui.Tip(new Button
            {
                Content = dot,
                Width = 34,
                Height = 34,
                Padding = new Thickness(0),
            }, presetName);
            if (selected)
            {
                button.BorderBrush = new SolidColorBrush(Color.Parse(hex));
                button.BorderThickness = new Thickness(2);
            }
            // Choosing a swatch sets the preset colour, turns rainbow mode off, and re-renders so
            // the highlight border moves.
            button.Click += (_, _) => { S.Accent = hex; S.Rainbow = false; Save(true); };
            swatches.Children.Add(button);
        }

        // Values run from 0.4 to 2 in snapped steps of 0.05. The slider is disabled while rounded
        // corners are off.
        var roundness = new Slider { Minimum = 0.4, Maximum = 2, Value = S.Roundness, Width = 200, IsEnabled = S.Rounded, TickFrequency = 0.05, IsSnapToTickEnabled = true };
        var roundnessText = Ui.T(Percent(S.Roundness * 100), StringTable.DarkenClass());
        roundnessText.Width = 48;
        roundnessText.TextAlignment = TextAlignment.Right;
        ((AvaloniaObject)roundness).PropertyChanged += (_, e) =>
        {
            // Reacts only to value changes. The value is rounded to two decimals before it is
            // stored and shown, so 1.2500001 is stored as 1.25 and shown as `Percent(125)`.
            if (e.Property != RangeBase.ValueProperty) return;
            S.Roundness = Math.Round(roundness.Value, 2);
            roundnessText.Text = Percent(S.Roundness * 100);
            // No re-render here, so the slider keeps focus and the drag keeps working.
            Save(false);
        };

        // The combo shows only the first word of each preset name, keeping the same order as
        // `Tokens.AccentPresets` so indexes line up.
        var accentNames = Tokens.AccentPresets.Select(p => p.Item1.Split(' ')[0]).ToList();
        // -1 means rainbow mode is on or the accent is not a preset. Both cases select the extra
        // custom entry appended at the end.
        var accentIndex = S.Rainbow ? -1 : Array.FindIndex(Tokens.AccentPresets, p => string.Equals(p.Item2, S.Accent, StringComparison.OrdinalIgnoreCase));
        var accentCombo = new ComboBox
        {
            Width = 170,
            ItemsSource = accentNames.Append(StringTable.CustomAccent()).ToList(),
            SelectedIndex = accentIndex < 0 ? accentNames.Count : accentIndex,
        };
        accentCombo.SelectionChanged += (_, _) =>
        {
            // The custom entry has index `accentNames.Count` and is ignored here, as are a cleared
            // selection and the index already in effect.
            if (accentCombo.SelectedIndex < 0 || accentCombo.SelectedIndex >= accentNames.Count || accentCombo.SelectedIndex == accentIndex) return;
            S.Accent = Tokens.AccentPresets[accentCombo.SelectedIndex].Item2;
            S.Rainbow = false;
            Save(true);
        };

        // The segment keys must parse as `MenuStyle` names, because `Enum.Parse` throws otherwise.
        // Choosing the current style does nothing. Changing style clears a `LookOffer` of
        // `Switched` back to `None`.
        var menuStyle = Ui.Segmented(new[] { (StringTable.MenuStyleDefault(), StringTable.MenuStyleDefaultLabel()), (StringTable.MenuStyleMemphis(), StringTable.MenuStyleMemphis()) }, S.MenuStyle.ToString(),
            v => { var style = Enum.Parse<MenuStyle>(v); if (style == S.MenuStyle) return; S.MenuStyle = style; if (S.LookOffer == LookOffer.Switched) S.LookOffer = LookOffer.None; Save(true); });

        // The custom colour picker saves with `Save(false)`, so the panel is not rebuilt when a
        // colour is picked. The winter row is present only while `Winter.On` is true. Toggling
        // reduced motion persists the change, applies the appearance, and re-renders so the
        // rainbow description matches the new value.
        return Block(StringTable.AppearanceTitle(), null,
            Ui.SettingRow(StringTable.MenuStyleTitle(), StringTable.MenuStyleDescription(), menuStyle),
            Ui.SettingRow(StringTable.AccentPreset(), StringTable.AccentPresetDescription(), accentCombo),
            Ui.SettingRow(StringTable.Accent(), null,
                ActionExtensions.Apply(swatches, panel =>
                    panel.Children.Add(Ui.Btn(StringTable.CustomColor(), StringTable.PaintIcon(), () => ColorPicker.Show(S.Accent, c =>
                    {
                        S.Accent = c;
                        S.Rainbow = false; Save(false);
                    }, StringTable.Accent()))))),
            Ui.SettingRow(StringTable.Rainbow(), S.ReduceMotion ? StringTable.RainbowReducedMotion() : StringTable.RainbowDescription(),
                Ui.Toggle(S.Rainbow, value => { S.Rainbow = value; Save(true); })),
            Winter.On ? Ui.SettingRow(StringTable.WinterTheme(), StringTable.WinterThemeDescription(),
                Ui.Toggle(S.WinterTheme, value => { S.WinterTheme = value; Save(true); })) : null,
            Ui.SettingRow(StringTable.ButtonStyle(), StringTable.ButtonStyleDescription(), StyleCombo()),
            Ui.SettingRow(StringTable.Rounded(), StringTable.RoundedDescription(),
                Ui.Toggle(S.Rounded, value => { S.Rounded = value; Save(true); })),
            Ui.SettingRow(StringTable.Roundness(), StringTable.RoundnessDescription(), Ui.Row(10, roundness, roundnessText)),
            Ui.SettingRow(StringTable.ReduceMotion(), StringTable.ReduceMotionDescription(),
                Ui.Toggle(S.ReduceMotion, value => { S.ReduceMotion = value; Save(); Appearance.Apply(S); RenderBody(); })),
            Ui.SettingRow(StringTable.ResetAppearance(), StringTable.ResetAppearanceDescription(),
                Ui.BtnAsync(StringTable.Reset(), StringTable.RefreshIcon(), async () =>
                {
                    // The reset asks for confirmation first, then restores the appearance defaults
                    // and rebuilds the panel with them.
                    if (!await Page.Overlay!.Confirm(StringTable.ResetAppearance(), StringTable.GetString4689(), StringTable.ResetConfirm(), false)) return;
                    S.ResetAppearance();
                    Save(true);
                })));
    }

    /// <summary>
    /// Offers background modes as tiles, along with the controls that apply to the current mode.
    /// The custom-picture tile and row appear only when `State.CanUseCustomBackground` is true.
    /// </summary>
    Control BackgroundPanel()
    {
        var unlocked = State.CanUseCustomBackground;
        var options = new UniformGrid { Columns = 4, ColumnSpacing = 10 };
        // Adds one tile button to the grid. A non-null `locked` text replaces the description, and
        // `enabled` greys out both the icon and the button.
        void Tile(BackgroundMode mode, string iconPath, string title, string desc, bool enabled, string? locked = null)
        {
            var sel = S.Background == mode;
            var icon = Icons.Duo(iconPath, 24, enabled ? StringTable.TileIcon() : StringTable.TileIconDisabled(), 2);
            icon.HorizontalAlignment = HorizontalAlignment.Left;
            var content = Ui.Col(8,
                icon,
                Ui.T(title, StringTable.TileTitleClass()),
                Ui.P(locked ?? desc, StringTable.CaptionClass(), StringTable.MutedClass()));
            content.Margin = new Thickness(12);
            var btn = Ui.Classes(new Button
            {
                Content = content,
                IsEnabled = enabled,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Top,
            }, StringTable.TileClass());
            if (sel) btn.Classes.Add(StringTable.ActiveClass());
            // Choosing the custom mode without a stored picture that still exists on disk starts
            // the import flow instead. The mode changes only if the import succeeds.
            btn.Click += async (_, _) =>
            {
                if (mode == BackgroundMode.Custom && (S.BackgroundImage == null || !File.Exists(S.BackgroundImage)))
                    await ImportarFondo();
                else
                {
                    // Other modes are saved, applied at once and re-rendered, so the rows that
                    // depend on the mode appear or disappear.
                    S.Background = mode;
                    Save();
                    Appearance.Apply(S);
                    RenderBody();
                }
            };
            options.Children.Add(btn);
        }

        Tile(BackgroundMode.Off, StringTable.PhotosIcon(), StringTable.ArtworkTitle(), StringTable.ArtworkDescription(), true);
        // The default-scene description reflects the seasonal theme: the Halloween check wins over
        // the winter one.
        Tile(BackgroundMode.Scene, StringTable.BackgroundIcon(), StringTable.DefaultBackground(),
            Shell.Background.Halloween(S) ? StringTable.HalloweenDescription() : Winter.Themed(S) ? StringTable.WinterDescription() : StringTable.DefaultDescription(), true);
        Tile(BackgroundMode.Solid, StringTable.PaintIcon(), StringTable.GradientTitle(), StringTable.GradientDescription(), true);
        if (unlocked)
            Tile(BackgroundMode.Custom, StringTable.ImageIcon(), StringTable.CustomPicture(), StringTable.Empty(), true);

        // Dim runs from 0 to 0.85 in snapped steps of 0.01. Every value change is stored rounded,
        // saved and applied live.
        var dim = new Slider { Minimum = 0, Maximum = 0.85, Value = S.BackgroundDim, Width = 200, TickFrequency = 0.01, IsSnapToTickEnabled = true };
        var dimText = Ui.T(Percent(S.BackgroundDim * 100), StringTable.DarkenClass());
        dimText.Width = 48;
        dimText.TextAlignment = TextAlignment.Right;
        ((AvaloniaObject)dim).PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            S.BackgroundDim = Math.Round(dim.Value, 2);
            dimText.Text = Percent(S.BackgroundDim * 100);
            Save();
            Appearance.Apply(S);
        };

        // The blur value is saved only when the drag ends or focus leaves the slider. While
        // dragging, only the percentage label follows the thumb.
        var blur = new Slider { Minimum = 0, Maximum = 1, Value = S.BackgroundBlur, Width = 200, TickFrequency = 0.05, IsSnapToTickEnabled = true };
        var blurText = Ui.T(Percent(S.BackgroundBlur * 100), StringTable.DarkenClass());
        blurText.Width = 48;
        blurText.TextAlignment = TextAlignment.Right;
        ((AvaloniaObject)blur).PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            blurText.Text = Percent(blur.Value * 100);
        };
        // Registered with handled events included, because the slider can mark the pointer release
        // as handled and a plain `PointerReleased` subscription would not see it.
        blur.AddHandler(InputElement.PointerReleasedEvent, (_, _) =>
        {
            S.BackgroundBlur = Math.Round(blur.Value, 2);
            Save();
            Appearance.Apply(S);
        }, RoutingStrategies.Bubble | RoutingStrategies.Tunnel, true);
        // keyboard adjust has no release event: apply on focus loss too.
        blur.LostFocus += (_, _) =>
        {
            // The 0.001 tolerance skips saving when focus leaves without a real change.
            if (Math.Abs(S.BackgroundBlur - blur.Value) <= 0.001) return;
            S.BackgroundBlur = Math.Round(blur.Value, 2);
            Save();
            Appearance.Apply(S);
        };

        // Dim and blur rows are shown only for modes that display a picture.
        var showsPicture = S.Background is BackgroundMode.Scene or BackgroundMode.Custom;

        var pastColors = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
        // Fixed palette for the solid background. A swatch is outlined when its value matches
        // `S.BackgroundColor`, ignoring case.
        foreach (var cor in new[] { StringTable.GradientColor1(), StringTable.GradientColor2(), StringTable.GradientColor3(), StringTable.GradientColor4(), StringTable.GradientColor5(), StringTable.GradientColor6(), StringTable.GradientColor7(), StringTable.GradientColor8() })
        {
            var dot = new Border
            {
                Width = 20, Height = 20,
                CornerRadius = Tokens.Radius(6),
                Background = new SolidColorBrush(Color.Parse(cor)),
                BorderBrush = new SolidColorBrush(Tokens.BorderStrong),
                BorderThickness = new Thickness(1),
            };
            var btn = Ui.Tip(new Button { Content = dot, Width = 34, Height = 34, Padding = new Thickness(0) }, cor);
            if (string.Equals(S.BackgroundColor, cor, StringComparison.OrdinalIgnoreCase))
            {
                btn.BorderBrush = new SolidColorBrush(Tokens.TextDim);
                btn.BorderThickness = new Thickness(2);
            }
            // Picking a colour also switches the mode to solid, so the colour row stays visible
            // after the re-render.
            btn.Click += (_, _) =>
            {
                S.BackgroundColor = cor;
                S.Background = BackgroundMode.Solid;
                Save(); Appearance.Apply(S); RenderBody();
            };
            pastColors.Children.Add(btn);
        }

        Control? pictureRow = null;
        if (unlocked)
        {
            // The row shows the stored picture's file name only when that file still exists.
            var current = S.BackgroundImage != null && File.Exists(S.BackgroundImage)
                ? Path.GetFileName(S.BackgroundImage)
                : StringTable.NoImage();
            pictureRow = Ui.SettingRow(StringTable.CustomPicture(), current + StringTable.ImageRowSuffix(),
                Ui.Btn(StringTable.ChooseImage(), StringTable.FileIcon(), () => ImportarFondo()));
        }

        return Block(StringTable.BackgroundTitle(), StringTable.BackgroundDescription(),
            options,
            Ui.SettingRow(StringTable.TransparentHome(), null, Ui.Toggle(S.HomeTransparent, v => { S.HomeTransparent = v; Save(); Appearance.Apply(S); })),
            pictureRow,
            S.Background == BackgroundMode.Solid ? Ui.SettingRow(StringTable.BackgroundColor(), null, pastColors) : null,
            showsPicture ? Ui.SettingRow(StringTable.BackgroundDim(), StringTable.BackgroundDimDescription(), Ui.Row(10, dim, dimText)) : null,
            showsPicture ? Ui.SettingRow(StringTable.BackgroundBlur(), StringTable.BackgroundBlurDescription(), Ui.Row(10, blur, blurText)) : null,
            Ui.SettingRow(StringTable.ResetBackground(), StringTable.ResetBackgroundDescription(),
                Ui.Btn(StringTable.Reset(), StringTable.RefreshIcon(), () =>
                {
                    // Defaults come from a freshly constructed settings object. Only the mode,
                    // dim, blur and colour are reset; the stored picture and the transparent-home
                    // flag are kept.
                    var def = new LauncherSettings();
                    S.Background = def.Background; S.BackgroundDim = def.BackgroundDim;
                    S.BackgroundBlur = def.BackgroundBlur; S.BackgroundColor = def.BackgroundColor;
                    Save();
                    Appearance.Apply(S);
                    RenderBody();
                })));
    }

    /// <summary>
    /// Lets the user pick an image, checks it, and stores a copy in the launcher's background
    /// folder under a fixed base name plus the picked file's lower-cased extension. It then
    /// switches to custom mode.
    /// </summary>
    async Task ImportarFondo()
    {
        // The permission is checked again here because this method can be reached from the picture
        // row button as well as the tile.
        if (!State.CanUseCustomBackground)
        {
            Page.Overlay!.Message(StringTable.CustomPicture(), StringTable.GetString4638()); return;
        }

        var path = await PastePicture.ChooseAsync(TopLevel.GetTopLevel(this), StringTable.GetString4639(), StringTable.GetString4640(),
            new[] { StringTable.ImagePattern1(), StringTable.ImagePattern2(), StringTable.ImagePattern3(), StringTable.ImagePattern4(), StringTable.ImagePattern5() });
        if (path == null) return;
        // `Validate` returns a message for a file it rejects, or `null` to accept it. A rejected
        // file changes nothing.
        var problem = Shell.Background.Validate(path);
        if (problem != null)
        { Page.Overlay!.Message(StringTable.CustomPicture(), problem); return; }

        try
        {
            // An older picture is removed so a stale one never turns back up under another name.
            var folder = Path.Combine(State.Core.Paths.Root, StringTable.BackgroundFolder());
            Directory.CreateDirectory(folder);
            var saved = Path.Combine(folder, StringTable.BackgroundFileName() + Path.GetExtension(path).ToLowerInvariant());
            // Every file matching the pattern other than the chosen picture is deleted before the
            // copy; if a delete fails, the catch shows the error and the setting is not changed.
            var source = Path.GetFullPath(path);
            // Files are compared by full path, ignoring case, so picking the already-stored
            // picture neither deletes it nor copies it onto itself.
            foreach (var old in Directory.GetFiles(folder, StringTable.GetString4641()))
                if (!string.Equals(Path.GetFullPath(old), source, StringComparison.OrdinalIgnoreCase))
                    File.Delete(old);
            // When the target path is the chosen file itself, that path is stored as is, because
            // copying a file onto itself is not needed.
            if (string.Equals(Path.GetFullPath(saved), source, StringComparison.OrdinalIgnoreCase))
                saved = path;
            else
                File.Copy(path, saved, true);
            S.BackgroundImage = saved;
            S.Background = BackgroundMode.Custom;
            Save();
            Appearance.Apply(S);
            RenderBody();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Page.Overlay!.Message(StringTable.CustomPicture(), StringTable.GetString4642());
        }
    }

    Control NotificationsPanel()
    {
        // Three independent toggles, each saved on change.
        return Block(StringTable.NotificationsTitle(), StringTable.NotificationsDescription(),
            Ui.SettingRow(StringTable.Messages(), StringTable.MessagesDescription(),
                Ui.Toggle(S.NotifyMessages, v => { S.NotifyMessages = v; Save(); })),
            Ui.SettingRow(StringTable.FriendRequests(), StringTable.FriendRequestsDescription(),
                Ui.Toggle(S.NotifyFriendRequests, v => { S.NotifyFriendRequests = v; Save(); })),
            Ui.SettingRow(StringTable.Invites(), StringTable.InvitesDescription(),
                Ui.Toggle(S.NotifyInvites, v => { S.NotifyInvites = v; Save(); })));
    }

    /// <summary>
    /// The Discord toggles are always shown. The account privacy options are loaded from services
    /// after the panel appears, and each one is saved back to services as it changes.
    /// </summary>
    Control PrivacyPanel()
    {
        // Declared before it is assigned so `SetEnabled` can capture it. The show-instance toggle
        // is enabled only while presence is on.
        Switch? instance = null;
        instance = Ui.Toggle(S.DiscordShowInstance, value => { S.DiscordShowInstance = value; Save(); Discord.Update(); });
        instance.IsEnabled = S.DiscordPresence;
        // Saves presence, tells Discord to update, and enables or disables the show-instance
        // toggle to match.
        void SetEnabled(bool value)
        {
            S.DiscordPresence = value; Save();
            Discord.Update();
            if (instance != null) instance.IsEnabled = value;
        }

        var toggles = Ui.Col(12,
            Ui.SettingRow(StringTable.DiscordPresence(), StringTable.DiscordPresenceDescription(),
                Ui.Toggle(S.DiscordPresence, SetEnabled)),
            Ui.SettingRow(StringTable.DiscordShowInstance(), StringTable.DiscordShowInstanceDescription(),
                instance));
        var service = State.Services;
        // With no services client, a note replaces the privacy options. It reads connecting when
        // the status is the enum default and offline for any other status.
        if (service == null)
            return Block(StringTable.PrivacyTitle(), null, toggles,
                Ui.P(State.Status == default(ServicesStatus)
                    ? StringTable.ServicesConnecting()
                    : StringTable.ServicesOffline(),
                StringTable.DarkenClass(), StringTable.MutedClass()));
        // The loading indicator is the last child of the block. Both the success path and the
        // failure path below rely on that position to remove or replace it.
        var content = Block(StringTable.PrivacyTitle(), StringTable.PrivacyDescription(), toggles, Ui.Loading(StringTable.LoadingPrivacy()));
        // The fetch runs on the thread pool, so every change to the controls is posted back to the
        // UI thread.
        _ = Task.Run(async () =>
        {
            try
            {
                var state = await service.PrivacyAsync();
                AppState.Post(() =>
                {
                    // Swaps the loading indicator for the option rows. The messages row is fixed
                    // text with no control.
                    content.Children.RemoveAt(content.Children.Count - 1);
                    content.Children.Add(Ui.SettingRow(StringTable.FriendRequestsPrivacy(), null, Selector(
                        new[] { StringTable.EveryoneLabel(), StringTable.NobodyLabel() },
                        new[] { StringTable.EveryoneValue(), StringTable.NobodyValue() }, state.FriendRequests, v => state.FriendRequests = v)));
                    content.Children.Add(Ui.SettingRow(StringTable.Messages(), null,
                        Ui.T(StringTable.MessagesFriendsOnly(), StringTable.DarkenClass())));
                    content.Children.Add(Ui.SettingRow(StringTable.InvitesPrivacy(), null, Selector(
                        new[] { StringTable.FriendsLabel(), StringTable.NobodyLabel() },
                        new[] { StringTable.FriendsValue(), StringTable.NobodyValue() }, state.Invites, v => state.Invites = v)));
                    content.Children.Add(Ui.SettingRow(StringTable.ProfilePrivacy(), StringTable.ProfilePrivacyDescription(),
                        Selector(new[] { StringTable.EveryoneLabel(), StringTable.FriendsLabel(), StringTable.OnlyMeLabel() },
                        new[] { StringTable.EveryoneValue(), StringTable.FriendsValue(), StringTable.NobodyValue() }, state.Profile, v => state.Profile = v)));
                    content.Children.Add(Ui.SettingRow(StringTable.ShareServer(), StringTable.ShareServerDescription(),
                        Ui.Toggle(state.ShareServer, SetShareServer)));
                });

                // Builds a combo over parallel name and value arrays. A current value not found in
                // `values` gives -1, which `Math.Max` turns into the first option.
                ComboBox Selector(string[] names, string[] values, string current, Action<string> apply)
                {
                    var combo = new ComboBox { ItemsSource = names, SelectedIndex = Math.Max(0, Array.IndexOf(values, current)), Width = 170 };
                    // Attached after the initial selection, so construction does not save. Each
                    // change writes into the shared privacy state and saves the whole object.
                    // Services errors become a warning toast.
                    combo.SelectionChanged += async (_, _) =>
                    {
                        apply(values[Math.Max(0, combo.SelectedIndex)]);
                        try { await service.SavePrivacyAsync(state); }
                        catch (ServicesException e) { State.Toast(e.Message, StringTable.WarningClass()); }
                    };
                    return combo;
                }
                // The toggle callback returns void, so this is `async void`. Only
                // `ServicesException` is caught around the save.
                async void SetShareServer(bool value)
                {
                    state.ShareServer = value;
                    try { await service.SavePrivacyAsync(state); }
                    catch (ServicesException e) { State.Toast(e.Message, StringTable.WarningClass()); }
                }
            }
            catch (Exception e) when (e is ServicesException or HttpRequestException or IOException or TaskCanceledException)
            {
                // On a failed fetch, the indicator in the last position is replaced by the error
                // text.
                AppState.Post(() =>
                {
                    var controls = content.Children;
                    controls[controls.Count - 1] = Ui.P(e.Message, StringTable.WarningClass());
                });
            }
        });
        return content;
    }

    /// <summary>
    /// Sizes are computed off the UI thread and posted back in as label and size rows. Backups, the
    /// cache folder and the root folder can be opened or acted on from here.
    /// </summary>
    Control StoragePanel()
    {
        var paths = State.Core.Paths;
        var stats = Ui.Col(6, Ui.Loading(StringTable.CountingFiles()));
        _ = Task.Run(() =>
        {
            // Four rows: instances; versions, libraries and assets summed together; runtimes; and
            // the cache summed with a subfolder of the meta directory.
            var sizes = new List<(string, long)>
            {
                (StringTable.Instances(), InstanceManager.SizeOf(paths.Instances)),
                (StringTable.GetString4633(), InstanceManager.SizeOf(paths.Versions)
                    + InstanceManager.SizeOf(paths.Libraries) + InstanceManager.SizeOf(paths.Assets)),
                (StringTable.Runtimes(), InstanceManager.SizeOf(paths.Runtimes)),
                (StringTable.GetString4634(), InstanceManager.SizeOf(paths.Cache)
                    + InstanceManager.SizeOf(Path.Combine(paths.Meta, StringTable.GetString4635()))),
            };
            AppState.Post(() =>
            {
                stats.Children.Clear();
                foreach (var (name, bytes) in sizes)
                {
                    stats.Children.Add(ActionExtensions.Apply(Ui.Cols(StringTable.StorageColumns(), Ui.T(name, StringTable.DarkenClass()), Ui.T(Ui.Size(bytes), StringTable.TextClass())), grid => grid.MinHeight = 24));
                }
            });
        });

        return Block(StringTable.StorageTitle(), StringTable.StorageDescription(),
            Ui.SettingRow(StringTable.ShowInstanceDetails(), StringTable.ShowInstanceDetailsDescription(),
                Ui.Toggle(S.ShowInstanceDetails, v => { S.ShowInstanceDetails = v; Save(); })),
            Ui.SettingRow(StringTable.RootFolder(), paths.Root,
                Ui.Btn(StringTable.Open(), StringTable.FolderIcon(), () => Files.Open(paths.Root))),
            Ui.SettingRow(StringTable.RecoveryBackups(),
                StringTable.RecoveryBackupsDescription(),
                Ui.Row(8,
                    Ui.Btn(StringTable.MakeBackupNow(), StringTable.DownloadIcon(), () =>
                    {
                        // Any exception from taking the snapshot is shown as a warning toast with
                        // its message.
                        try { RecoverySnapshots.Capture(paths); State.Toast(StringTable.GetString4636(), StringTable.PositiveClass()); }
                        catch (Exception e) { State.Toast(e.Message, StringTable.WarningClass()); }
                    }),
                    Ui.Btn(StringTable.ViewBackups(), StringTable.FolderIcon(), () => Files.Open(RecoverySnapshots.Folder(paths))))),
            Ui.Classes(new Border { Child = stats, Padding = new Thickness(16, 12) }, StringTable.PaneClass()),
            Ui.SettingRow(StringTable.ClearCache(),
                StringTable.ClearCacheDescription(),
                Ui.BtnAsync(StringTable.ClearCacheButton(), StringTable.RemoveIcon(), async () =>
                {
                    // The confirmation names the cache folder. Clearing deletes it recursively,
                    // and only an `IOException` turns into the warning toast.
                    var ok = await Page.Overlay!.Confirm(StringTable.ClearCache(),
                        StringTable.GetString4690() + paths.Cache + StringTable.GetString4691(), StringTable.ClearCacheButton(), false);
                    if (!ok) return;
                    try
                    {
                        Directory.Delete(paths.Cache, true);
                        State.Toast(StringTable.GetString4692(), StringTable.PositiveClass());
                    }
                    catch (IOException) { State.Toast(StringTable.GetString4693(), StringTable.WarningClass()); }
                    // Re-rendering also restarts the size count, so the totals reflect the deleted
                    // cache.
                    RenderBody();
                })));
    }

    /// <summary>
    /// A single button either checks for an update or installs the pending one. `summary` shows
    /// progress and results.
    /// </summary>
    Control UpdatesPanel()
    {
        // An update the background check found is the one offered here.
        PendingUpdate ??= Notices.LauncherUpdate;
        var summary = Ui.P(PendingUpdate != null
            ? StringTable.VersionPrefix() + PendingUpdate.Version + StringTable.UpdateAvailableSuffix()
            : StringTable.Empty(),
            StringTable.DarkenClass(), StringTable.MutedClass());
        // The label and icon depend on whether an update is pending. The click action is attached
        // later through `Check`.
        var pending = Ui.Btn(PendingUpdate != null ? StringTable.InstallUpdate() + PendingUpdate.Version : StringTable.CheckForUpdates(),
            PendingUpdate != null ? StringTable.DownloadIcon() : StringTable.RefreshIcon(), null, StringTable.AccentClass());
        // `async void` because it is called from a click handler. The button is disabled for the
        // whole operation and re-enabled on every path that doesn't quit or re-render.
        async void Check()
        {
            pending.IsEnabled = false;
            try
            {
                if (PendingUpdate == null)
                {
                    summary.Text = StringTable.GetString4694();
                    // When no launcher update is found, the newest client mod release for the game
                    // version is looked up so the summary can still report the client version.
                    PendingUpdate = await LauncherUpdater.CheckAsync(Midnight.Launcher.Net.Http.Version);
                    if (PendingUpdate == null)
                    {
                        var client = await ClientMod.LatestReleaseAsync(ClientMod.GameVersion, System.Threading.CancellationToken.None);
                        summary.Text = StringTable.GetString4695() + (client?.Version ?? StringTable.GetString4696()) + StringTable.GetString4697();
                        pending.IsEnabled = true;
                        return;
                    }
                    else
                    {
                        // A found update re-renders the panel, so the button turns into the
                        // install button and is re-enabled for the next click.
                        RenderBody();
                        return;
                    }
                }
                summary.Text = StringTable.GetString4698();
                // `Progress<T>` captures the UI synchronization context when it is created here,
                // so these label updates run on the UI thread. A report of 0.42 shows
                // `Percent(42)`.
                var progress = new Progress<double>(v => summary.Text = StringTable.GetString4637() + Percent(v * 100));
                // The launcher quits (never to the tray) once the install finishes, so it can be
                // replaced; an update that can't be applied here leaves the button to try again.
                if (await LauncherUpdater.InstallAsync(PendingUpdate, State.Core.Paths, progress))
                    MainWindow.Instance!.Quit();
                else
                    pending.IsEnabled = true;
            }
            catch (LauncherException e)
            {
                // Check and install failures of type `LauncherException` put the message in the
                // summary and re-enable the button.
                summary.Text = e.Message;
                pending.IsEnabled = true;
            }
        }
        pending.Click += (_, _) => Check();
        var autoInstall = Ui.Toggle(S.AutoInstallLauncherUpdates, v => { S.AutoInstallLauncherUpdates = v; Save(); });
        // Auto-install is usable only while update checks are on. Toggling checks re-renders, so
        // this enabled state is rebuilt.
        autoInstall.IsEnabled = S.CheckLauncherUpdates;

        // The version row's description warns only on operating systems other than Windows, macOS
        // and Linux.
        return Block(StringTable.UpdatesTitle(), StringTable.UpdatesDescription(),
            Ui.SettingRow(StringTable.AutoUpdateClient(), StringTable.AutoUpdateClientDescription(),
                Ui.Toggle(S.AutoUpdateClient, v => { S.AutoUpdateClient = v; Save(); })),
            Ui.SettingRow(StringTable.CheckLauncherUpdates(), StringTable.CheckLauncherUpdatesDescription(),
                Ui.Toggle(S.CheckLauncherUpdates, v => { S.CheckLauncherUpdates = v; Save(); RenderBody(); })),
            Ui.SettingRow(StringTable.AutoInstall(), S.CheckLauncherUpdates ? StringTable.AutoInstallDescription() : StringTable.AutoInstallNeedsChecks(), autoInstall),
            Ui.SettingRow(StringTable.VersionPrefix() + Midnight.Launcher.Net.Http.Version,
                OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsLinux() ? null : StringTable.UnsupportedOs(), pending),
            summary);
    }

    /// <summary>
    /// Lets users who may manage services set the services address, and offers the launcher logs
    /// and the settings export and import.
    /// </summary>
    Control AdvancedPanel()
    {
        var input = new TextBox { Text = S.ServicesUrl, Watermark = StringTable.ServicesUrlWatermark(), Width = 300 };
        var status = Ui.T(StringTable.Empty(), StringTable.CaptionClass(), StringTable.MutedClass());
        // An empty address clears the setting and skips the ping. A non-empty one must pass
        // `IsValidUrl` before anything is saved.
        async Task Apply()
        {
            if (!State.CanManageServices) return;
            // Surrounding whitespace and any trailing slashes are removed before validation and
            // saving, so an address ending in "/" is stored without the slash.
            var url = input.Text?.Trim().TrimEnd('/') ?? StringTable.Empty();
            if (url.Length > 0 && !ServicesClient.IsValidUrl(url))
            {
                status.Text = StringTable.GetString4699(); return;
            }
            S.ServicesUrl = url;
            Save();
            status.Text = url.Length == 0
                ? StringTable.GetString4700()
                : StringTable.GetString4694();
            if (url.Length > 0)
            {
                // The ping uses a throwaway client, and its result only changes the status text.
                // The reconnect below starts whether or not the ping succeeded.
                var alive = await new ServicesClient(url, null).PingAsync();
                status.Text = alive ? StringTable.GetString4701() : StringTable.GetString4702();
            }
            _ = State.ConnectAsync();
        }
        // The save button's async handler is the `Apply` function above.
        var save = Ui.BtnAsync(StringTable.Save(), null, Apply);
        return Block(StringTable.AdvancedTitle(), null,
            State.CanManageServices ? Ui.SettingRow(StringTable.ServicesAddress(), null,
                Ui.Row(8, input, save)) : null,
            State.CanManageServices ? status : null,
            Ui.SettingRow(StringTable.LauncherLogs(), null,
                Ui.Btn(StringTable.Open(), StringTable.FolderIcon(), () => Files.Open(State.Core.Paths.LauncherLogs))),
            Ui.SettingRow(StringTable.SettingsTransfer(), null,
                Ui.Row(8,
                    Ui.Btn(StringTable.ExportSettings(), StringTable.FileIcon(), () => ExportSettingsAsync()),
                    Ui.Btn(StringTable.ImportSettings(), StringTable.DownloadIcon(), () => ImportSettingsAsync()))));
    }

    async Task ExportSettingsAsync()
    {
        // `TryGetLocalPath` gives `null` when the picker is cancelled or the target is not a local
        // file. In either case nothing is written.
        var target = await TopLevel.GetTopLevel(this)!.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = StringTable.GetString4643(),
            SuggestedFileName = StringTable.GetString4644(),
            FileTypeChoices = new[] { new FilePickerFileType(StringTable.SettingsFileType()) { Patterns = new[] { StringTable.GetString4645() } } },
        });
        var path = target?.TryGetLocalPath();
        if (path == null) return;
        try
        {
            // Writes the exported settings text. I/O and permission errors become a warning toast.
            await File.WriteAllTextAsync(path, S.Export());
            State.Toast(StringTable.GetString4646(), StringTable.PositiveClass());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            State.Toast(StringTable.ExportFailed(), StringTable.WarningClass());
        }
    }

    async Task ImportSettingsAsync()
    {
        // Only the first picked file is used, and it must be local.
        var files = await TopLevel.GetTopLevel(this)!.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = StringTable.GetString4647(),
            FileTypeFilter = new[] { new FilePickerFileType(StringTable.SettingsFileType()) { Patterns = new[] { StringTable.GetString4645() } } },
        });
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path == null) return;
        try
        {
            // After import, appearance listeners are notified and the panel is rebuilt, so the
            // imported values show. I/O, JSON and launcher errors leave the panel as it was and
            // show a message.
            S.Import(await File.ReadAllTextAsync(path));
            Appearance.Changed_ByPlayer(S);
            State.Toast(StringTable.GetString4648(), StringTable.PositiveClass());
            RenderBody();
        }
        catch (Exception e) when (e is IOException or JsonException or LauncherException)
        {
            Page.Overlay!.Message(StringTable.GetString4647(), StringTable.GetString4649());
        }
    }

    Control AboutPanel()
    {
        // Header with the brand mark and a line giving the launcher version, the bundled client
        // version and the supported game range.
        Control header = Ui.Row(14,
            Ui.Classes(new Border
            {
                Width = 52,
                Height = 52,
                CornerRadius = Tokens.Radius(14),
                Child = Brand.Mark(28),
            }, StringTable.PaneClass()),
            ActionExtensions.Apply(Ui.Col(3,
                Ui.T(StringTable.ProgramName(), StringTable.HeadingClass()),
                Ui.T(StringTable.LauncherVersionPrefix() + Midnight.Launcher.Net.Http.Version + StringTable.ClientVersionPrefix() + ClientMod.BundledVersion + StringTable.CompatibleWithPrefix() + ClientMod.SupportedRange,
                    StringTable.DarkenClass(), StringTable.MutedClass())),
                column => column.VerticalAlignment = VerticalAlignment.Center));

        return Block(StringTable.AboutTitle(), null,
            header,
            Ui.P(StringTable.AboutText1(), StringTable.DarkenClass(), StringTable.MutedClass()),
            Ui.P(StringTable.AboutText2(), StringTable.DarkenClass(), StringTable.MutedClass()),
            Ui.P(StringTable.AboutText3(), StringTable.DarkenClass()),
            Ui.Btn(StringTable.ViewNotices(), StringTable.OpenIcon(), () => LicenseNotices.Show()));
    }

    /// <summary>
    /// Account list changes re-render whichever tab is visible, without the fade.
    /// </summary>
    void OnAccountsChanged()
    {
        if (IsVisible) RenderBody(false);
    }

    /// <summary>
    /// Privacy and Advanced depend on the services client, so they are rebuilt. On Accounts, only
    /// the Discord-link row is refreshed. Other tabs ignore the event.
    /// </summary>
    void OnServicesChanged()
    {
        if (!IsVisible) return;
        if (tab == Tabs[6].Item1 || tab == Tabs[8].Item1) RenderBody(false);
        else if (tab == Tabs[2].Item1) Refresh();
    }

    /// <summary>
    /// Switching accounts moves the active tag and the Discord row, so the Accounts tab is rebuilt.
    /// </summary>
    void OnAccountSwitched()
    {
        if (IsVisible && tab == Tabs[2].Item1) RenderBody(false);
    }

    /// <summary>
    /// A completed link only changes the Discord row, so that row alone is refreshed.
    /// </summary>
    void OnDiscordLinked()
    {
        if (IsVisible && tab == Tabs[2].Item1) Refresh();
    }
}
