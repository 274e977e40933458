/*
 * Gives the launcher's pages their Bedrock setup behaviour. It lists, plays, renames, creates,
 * duplicates and deletes setups through one shared store, and builds the play buttons, status
 * badges, detail rows and context menu for each setup. Every status shown comes from
 * GetPlayStatus, which reads the global BedrockPlay phase and the id remembered by the last
 * PlayAsync call. PlayAsync sets that id before any account switch, so the setup being launched
 * shows as busy while the switch runs.
 */
using Avalonia.Controls;
using Midnight.Bedrock;
using MidnightLauncher.Design;
using MidnightLauncher.Ui;
using Resources;

namespace MidnightLauncher.Pages;

public static class BedrockInstances
{
    /// <summary>
    /// Created on the first read of Store and reused after that, so every method here works against
    /// one store rooted at the app's root path.
    /// </summary>
    static BedrockSetups store;
    /// <summary>
    /// Id of the setup most recently passed to PlayAsync. It stays null until the first play, and
    /// until then GetPlayStatus treats the store's applied setup as the active one.
    /// </summary>
    static string lastPlayed;

    public static BedrockSetups Store
    {
        get { return store ??= new BedrockSetups(App.Paths.Root); }
    }

    public static BedrockData Game
    {
        // Each read calls OnThisPc again, and the result can be null. Methods that need the game
        // more than once copy it into a local so they all use one result.
        get { return BedrockData.OnThisPc(); }
    }

    public static System.Collections.Generic.List<BedrockSetup> List()
    {
        try
        {
            // The default setup is ensured before listing. IO and access errors are ignored here
            // so the list that already exists is still returned.
            Store.EnsureDefault(Game, BedrockPlay.Hud);
        }
        catch (System.Exception x) when (x is System.IO.IOException or System.UnauthorizedAccessException) { }
        return Store.List();
    }

    public static bool Applied(BedrockSetup s) => Store.Applied == s.Id;

    public static string PictureId(BedrockSetup s) => InstanceBackgrounds.BedrockKey(s.Id);

    /// <summary>
    /// Folder layout is app root, two fixed segments from StringTable, then the setup id.
    /// DuplicateAsync and DeleteAsync both depend on this layout.
    /// </summary>
    public static string FolderOf(string setupId) =>
        System.IO.Path.Combine(App.Paths.Root, StringTable.InstancesFolder(), StringTable.BedrockPage(), setupId);

    /// <summary>
    /// Chooses a profile folder in order. First it tries the account pinned to the setup. Without a
    /// pin, it tries the account signed in on this PC, and if that finds none, it uses the only
    /// root when exactly one exists. It returns null when there are no roots, or when a pinned
    /// account has no profile, because a pin never falls back.
    /// </summary>
    public static string ProfileOf(BedrockSetup s, BedrockData game)
    {
        var roots = game.ProfileRoots;
        if (roots.Count == 0) return null;
        var wanted = BedrockPlay.WantedFor(s)?.Xuid;
        if (wanted != null) return XboxAccount.ProfileFor(roots, wanted);
        var profile = XboxAccount.ProfileFor(roots, XboxAccount.OnThisPc()?.Item2)
            ?? (roots.Count == 1 ? roots[0] : null);
        return profile;
    }

    /// <summary>
    /// Screenshots sit under the profile's screenshots folder, one level deeper in a folder named
    /// by the Xuid when XuidOf finds one. The result is null without a setup, the game or a
    /// profile.
    /// </summary>
    public static string ScreenshotsOf(string setupId)
    {
        var s = Store.Get(setupId);
        var game = Game;
        var profile = s == null || game == null ? null : ProfileOf(s, game);
        if (profile == null) return null;
        var root = System.IO.Path.Combine(profile, StringTable.Screenshots());
        var xuid = XboxAccount.XuidOf(profile);
        return xuid == null ? root : System.IO.Path.Combine(root, xuid);
    }

    public static string Version() => BedrockGame.Version();

    /// <summary>
    /// Calls made while any phase other than Idle is active do nothing, so repeated clicks cannot
    /// start a second launch.
    /// </summary>
    public static async System.Threading.Tasks.Task PlayAsync(BedrockSetup s)
    {
        if (BedrockPlay.Now != BedrockPlay.Phase.Idle) return;
        lastPlayed = s.Id;
        var wanted = BedrockPlay.WantedFor(s);
        var current = XboxAccount.OnThisPc();
        // An account switch runs only when the setup pins an Xuid, an account is signed in, and
        // Compare reports ClearlyDifferent. A failed switch, or a phase that leaves Idle during
        // it, ends the launch.
        if (wanted?.Xuid != null && current is { } account
            && XboxAccount.Compare(wanted.Xuid, account.Item2) == XboxMatch.ClearlyDifferent)
        {
            if (!await AccountSwitching.AccountSwitcher.RunAccountSwitch(wanted, account)
                || BedrockPlay.Now != BedrockPlay.Phase.Idle)
                return;
        }
        try
        {
            // Without the game's data (not installed, or not Windows) only the last-played time is
            // written; with it, applying the setup to the game takes the place of that save.
            var game = Game;
            if (game != null) Store.Apply(s, game);
            else
            {
                s.LastPlayed = System.DateTime.UtcNow;
                Store.Save(s);
            }
        }
        catch (System.Exception x) when (x is System.IO.IOException or System.UnauthorizedAccessException) { App.State.Toast(StringTable.UpdateFailed() + x.Message, StringTable.WarningIcon(), null); }
        if (BedrockPlay.Hud != s.Hud) BedrockPlay.Hud = s.Hud;
        // The signed-in account is read again here because the switch above may have changed it.
        BedrockPlay.Expect(XboxAccount.OnThisPc()?.Item2);
        // A Starter, when set, replaces the default RunAsync.
        if (BedrockPlay.Starter is { } used) await used();
        else await BedrockPlay.RunAsync();
    }

    /// <summary>
    /// True when MatchFor reports ClearlyDifferent for the setup. The Ready caption and the detail
    /// rows use it to show the pinned account.
    /// </summary>
    internal static bool IsXboxMatch(BedrockSetup e) => BedrockPlay.MatchFor(e) == XboxMatch.ClearlyDifferent;

    internal static (string State, bool Ready) GetPlayStatus(BedrockSetup e)
    {
        // For example, with lastPlayed null and setup A applied, only A counts as active, so only
        // A shows Launching, Running or Switching.
        var active = lastPlayed == e.Id || lastPlayed == null && Applied(e);
        // Starting, Running and Switching change the caption only for the active setup. Every
        // setup is ready only in the Ready phase. Any other phase, Idle included, falls through to
        // a Play caption that is not ready.
        switch (BedrockPlay.Now)
        {
            case BedrockPlay.Phase.Starting: if (active) return (StringTable.Launching(), false); break;
            case BedrockPlay.Phase.Running: if (active) return (StringTable.Running(), false); break;
            case BedrockPlay.Phase.Switching: if (active) return (StringTable.SwitchingAccount(), false); break;
            case BedrockPlay.Phase.Ready:
                if (IsXboxMatch(e))
                    return (MidnightLauncher.Ui.Ui.Title(StringTable.Next()) + StringTable.Separator() + BedrockPlay.WantedFor(e).Gamertag, true);
                return (StringTable.Play(), true);
        }
        return (StringTable.Play(), false);
    }

    internal static Avalonia.Controls.Button CreateInstanceButton(BedrockSetup e, bool fill = false, double fontSize = 14)
    {
        var (caption, ready) = GetPlayStatus(e);
        // Captions starting with the gamertag glyph get a ShortText with Play as its short form,
        // trimmed with an ellipsis.
        Avalonia.Controls.TextBlock text = caption.StartsWith(StringTable.GamertagGlyph(), System.StringComparison.Ordinal) ? new ShortText(caption, StringTable.Play())
            {
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            } : MidnightLauncher.Ui.Ui.Text(caption);
        if (fill)
        {
            text.FontSize = fontSize;
            text.FontWeight = Avalonia.Media.FontWeight.SemiBold;
        }
        // Running is detected by comparing the caption to the Running string, so the caption text
        // decides the stop icon and tone.
        var running = caption == StringTable.Running();
        Avalonia.Controls.Control content = MidnightLauncher.Ui.Ui.IconLabel(fill ? 9 : 7,
            Icons.Themed(running ? StringTable.StopIcon() : StringTable.PlayIcon(), ready ? StringTable.ForegroundKey() : running ? StringTable.GoodKey() : StringTable.OkKey(), fill ? 16 : 13, 2),
            text);
        var button = new Avalonia.Controls.Button
        {
            Content = ready ? PixelGlassDecor.Behind(content) : content,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            IsEnabled = ready,
        };
        // A ready button's tip joins the caption and setup name. Otherwise it explains whether
        // this setup is the running one.
        var btn = button.Tip(ready ? caption + StringTable.Separator() + e.Name : StringTable.LaunchWith() + (running ? StringTable.AlreadyOnThis() : StringTable.Released()));
        if (ready) btn.Classes.Add(StringTable.PlayButtonClass());
        // The click starts PlayAsync without awaiting it. The button is disabled unless the setup
        // is ready.
        btn.Click += (_, _) => PlayAsync(e);
        return btn;
    }

    internal static Avalonia.Controls.Control CreateStatusBadge(BedrockSetup e)
    {
        var (caption, ready) = GetPlayStatus(e);
        var radius = Tokens.Round(10);
        // When not ready, the badge is a plain 40 by 40 border that cannot be clicked; only the
        // ready case builds a button.
        if (!ready)
        {
            var running = caption == StringTable.Running();
            var well = new Avalonia.Controls.Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new(radius),
                BorderThickness = new(1),
                Child = Icons.Themed(running ? StringTable.StopIcon() : StringTable.PlayIcon(), running ? StringTable.GoodKey() : StringTable.MutedKey(), 16, 2),
            }.Tip(caption);
            // Brushes are bound to resource observables rather than read once, so a theme change
            // repaints the badge.
            well.Bind(Avalonia.Controls.Border.BackgroundProperty, well.GetResourceObservable(StringTable.Card1()));
            well.Bind(Avalonia.Controls.Border.BorderBrushProperty, well.GetResourceObservable(StringTable.Line()));
            return well;
        }
        var icon = Icons.Styled(StringTable.PlayIcon(), 16, 2);
        icon.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        icon.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        var play = new Avalonia.Controls.Button
        {
            Width = 40,
            Height = 40,
            Padding = new(0),
            CornerRadius = new(radius),
            Content = icon,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
        }.Classes(StringTable.PlayChipClass()).Tip(caption + StringTable.Separator() + e.Name);
        play.Click += (_, _) => PlayAsync(e);
        return play;
    }

    internal static string VersionLabel()
    {
        var v = Version();
        // A null version from BedrockGame is shown as the installing label.
        return v == null ? StringTable.Installing() : StringTable.Installed() + v;
    }

    /// <summary>
    /// Rows are pairs of text and an optional tone key. The three busy states match GetPlayStatus
    /// captions by string equality and return the state row plus the version.
    /// </summary>
    internal static (string Name, string Value)[] GetDetailRows(BedrockSetup e)
    {
        var version = VersionLabel();
        var state = GetPlayStatus(e).State;
        if (state == StringTable.Running())
            return [(StringTable.Loading(), StringTable.GoodKey()), (version, null)];
        if (state == StringTable.Launching())
            return [(StringTable.Launching(), StringTable.BusyTone()), (version, null)];
        if (state == StringTable.SwitchingAccount())
            return [(MidnightLauncher.Ui.Ui.Title(StringTable.Syncing()) + StringTable.Separator() + BedrockPlay.Waiting, StringTable.BusyTone()), (version, null)];
        // In the idle case the rows are version, then last played or never launched, then the
        // signed-in account. The account row moves to the top with the idle tone when IsXboxMatch
        // holds.
        var facts = new System.Collections.Generic.List<(string, string)> { (version, null) };
        facts.Add((e.LastPlayed == null ? StringTable.NeverLaunched() : InstanceParts.When(e.LastPlayed), null));
        if (XboxAccount.OnThisPc() is { } account)
        {
            if (IsXboxMatch(e)) facts.Insert(0, (MidnightLauncher.Ui.Ui.Title(StringTable.Minecraft()) + StringTable.Separator() + account.Item1, StringTable.IdleTone()));
            else facts.Add((MidnightLauncher.Ui.Ui.Title(StringTable.Minecraft()) + StringTable.Separator() + account.Item1, null));
        }
        return [.. facts];
    }

    internal static void ShowContextMenu(BedrockSetup s, Avalonia.Controls.Control anchor, System.Action changed, System.Action onRemoved = null, System.Action onOpen = null, System.Action onNote = null, System.Action onHud = null)
    {
        var flyout = new Avalonia.Controls.MenuFlyout { Placement = Avalonia.Controls.PlacementMode.BottomEdgeAlignedRight };
        void Add(string label, string icon, System.Action action, bool danger = false) => InstancesPage.AddFlyoutItem(flyout, label, icon, action, danger);

        // A caller's onHud replaces the default, which flips the setup's Hud flag, saves and calls
        // changed.
        Add(StringTable.HudConfig(), StringTable.PlayIcon(), onHud ?? (() => { s.Hud = !s.Hud; Store.Save(s); changed(); }));
        Add(StringTable.Focus(), StringTable.ArrowRightIcon(), onOpen ?? (() => MainWindow.Instance.Navigate(StringTable.BedrockPage(), new OpenBedrock(s, StringTable.Information()))));
        Add(StringTable.Rename(), StringTable.RenameIcon(), async () => { if (await RenameAsync(s)) changed(); });
        Add(StringTable.Duplicate(), StringTable.CopyIcon(), async () => { await DuplicateAsync(s); changed(); });
        Add(s.Pinned ? StringTable.Unpin() : StringTable.Pin(), StringTable.PinIcon(), () => { s.Pinned = !s.Pinned; Store.Save(s); changed(); });
        if (onNote != null) Add(StringTable.Notes(), StringTable.NotesIcon(), onNote);
        Add(StringTable.EditHud(), StringTable.HudIcon(), BedrockPlay.EditHud);
        // The Xbox account signed in on this PC is pinned to the setup from here, and a pinned one cleared.
        if (BedrockPlay.WantedFor(s) is { } pinned) Add(StringTable.Unpin() + StringTable.Separator() + pinned.Gamertag, StringTable.AccountsIcon(), () => { (s.Xuid, s.Gamertag, s.Follows) = (null, null, false); Store.Save(s); changed(); });
        else if (XboxAccount.OnThisPc() is { } pc) Add(StringTable.Pin() + StringTable.Separator() + pc.Gamertag, StringTable.AccountsIcon(), () => { (s.Xuid, s.Gamertag, s.Follows) = (pc.Xuid, pc.Gamertag, false); Store.Save(s); changed(); });
        var game = Game;
        // Opens the setup's profile folder, or the game's pack root when no profile is found.
        if (game != null) Add(StringTable.OpenFolder(), StringTable.FolderIcon(), () => Files.Open(ProfileOf(s, game) ?? game.PackRoot));
        // The delete entry appears only when more than one setup exists, so the last setup cannot
        // be removed from here.
        if (Store.List().Count > 1)
        {
            flyout.Items.Add(new Avalonia.Controls.Separator());
            // After a confirmed delete, onRemoved runs instead of changed when given.
            Add(StringTable.DeleteInstance(), StringTable.DeleteIcon(), async () => { if (await DeleteAsync(s)) (onRemoved ?? changed)(); }, true);
        }
        flyout.ShowAt(anchor);
    }

    /// <summary>
    /// Trims the value and returns null when it is empty. Longer names are cut to 40 characters and
    /// trimmed again, so a 45-character name yields its first 40 characters without trailing
    /// spaces.
    /// </summary>
    static string Cut(string value)
    {
        var name = (value ?? StringTable.Empty()).Trim();
        return name.Length == 0 ? null : name.Length <= 40 ? name : name.Substring(0, 40).Trim();
    }

    public static async System.Threading.Tasks.Task<bool> RenameAsync(BedrockSetup s)
    {
        var next = Cut(await Overlay.Current.Prompt(StringTable.RenameTitle(), StringTable.Name(), s.Name, StringTable.Rename(), 40));
        // An empty result or an unchanged name saves nothing and returns false, so callers skip
        // their refresh.
        if (next == null || next == s.Name) return false;
        s.Name = next;
        Store.Save(s);
        return true;
    }

    public static async System.Threading.Tasks.Task CreateAsync()
    {
        // The suggested name is the prefix plus one more than the current count; with three setups
        // the suggestion ends in 4. The new setup opens in the Bedrock page.
        var name = Cut(await Overlay.Current.Prompt(StringTable.NameInstance(), StringTable.Name(), StringTable.InstancePrefix() + (Store.List().Count + 1), StringTable.Create(), 40));
        if (name != null) MainWindow.Instance.Navigate(StringTable.BedrockPage(), Store.Create(name, null));
    }

    public static System.Threading.Tasks.Task DuplicateAsync(BedrockSetup s)
    {
        // The copy takes s as its source in Create and its name through Cut. Only top-level files
        // in the packs folder are copied, overwriting any file of the same name; subfolders are
        // not copied.
        var copy = Store.Create(Cut(s.Name + StringTable.CopySuffix()), s);
        try
        {
            var source = System.IO.Path.Combine(FolderOf(s.Id), StringTable.PacksFolder());
            if (System.IO.Directory.Exists(source))
            {
                var dest = System.IO.Path.Combine(FolderOf(copy.Id), StringTable.PacksFolder());
                System.IO.Directory.CreateDirectory(dest);
                foreach (var file in System.IO.Directory.GetFiles(source))
                    System.IO.File.Copy(file, System.IO.Path.Combine(dest, System.IO.Path.GetFileName(file)), true);
            }
        }
        catch (System.Exception x) when (x is System.IO.IOException or System.UnauthorizedAccessException) { }
        // The toast appears even when copying failed. The work is synchronous, so a completed task
        // is returned.
        App.State.Toast(StringTable.Made() + copy.Name + StringTable.FromHere(), StringTable.OkIcon(), null);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public static async System.Threading.Tasks.Task<bool> DeleteAsync(BedrockSetup s)
    {
        if (!await Overlay.Current.Confirm(StringTable.Delete(), StringTable.DeleteQuestion() + s.Name + StringTable.DeleteBlocks(), StringTable.DeleteInstance(), true)) return false;
        // The store entry is removed before the folder. A failed folder delete is ignored and the
        // method still returns true.
        Store.Delete(s);
        try
        {
            if (System.IO.Directory.Exists(FolderOf(s.Id))) System.IO.Directory.Delete(FolderOf(s.Id), true);
        }
        catch (System.Exception x) when (x is System.IO.IOException or System.UnauthorizedAccessException) { }
        return true;
    }

    internal static string DescribeContents(BedrockSetup e, BedrockData game)
    {
        var parts = new System.Collections.Generic.List<string>();
        // Setup packs and the game's resource-kind packs are counted separately, each with its own
        // singular and plural label. The result is the nothing label when both counts are zero.
        if (e.ResourcePacks.Count > 0) parts.Add(MidnightLauncher.Ui.Ui.Plural(e.ResourcePacks.Count, StringTable.Ring(), StringTable.Rings()));
        if (game != null)
        {
            var loose = System.Linq.Enumerable.Count(game.Packs(), packKind => packKind.Kind == Midnight.Bedrock.PackKind.Resource);
            if (loose > 0) parts.Add(MidnightLauncher.Ui.Ui.Plural(loose, StringTable.Extra(), StringTable.Extras()));
        }
        return parts.Count == 0 ? StringTable.Nothing() : string.Join(StringTable.Comma(), parts);
    }
}
