/*
 * Builds parts of the launcher home page: cards for cosmetic entries read from JSON, the sign-in
 * bar, the avatar tile, and the locally cached worn cosmetics that feed the skin preview. Card
 * pictures come from LoadPictureCached, which keeps one task per entry and art node in the static
 * pictureCache, so repeated requests for the same entry share one decode or fetch. Worn state is
 * read from JSON files in the cache folder by LoadWorn, pushed into the preview through
 * ApplyWornToPreview, and written back by SaveWorn. Both LoadWorn and SaveWorn clear appliedUuid
 * first, and only LoadWorn sets it again, after every step has applied. The event handlers rebuild
 * sections only while the page is visible, and HomeContentPanel places children at the rectangles
 * ComputeLayout returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Midnight.Launcher.Net;
using Midnight.Launcher.Services;
using Resources;

namespace MidnightLauncher.Pages;

public sealed partial class HomePage : Page
{
    /// <summary>
    /// Static, so it is shared by every HomePage instance; keys compare ordinally ignoring case, so
    /// keys differing only in letter case share one entry, and each entry carries the time it was
    /// stored alongside the status.
    /// </summary>
    private static readonly Dictionary<string, (ServerStatus Status, DateTime At)> serverStatusCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Same case-insensitive comparison as serverStatusCache, so one key in any casing counts as a
    /// single pending entry.
    /// </summary>
    private static readonly HashSet<string> pendingPings = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds tasks rather than bitmaps, so a picture still loading is reused instead of started
    /// twice; a task stays cached after it completes, including one whose result is null.
    /// </summary>
    private static readonly Dictionary<string, Task<Bitmap?>> pictureCache = new();

    private static readonly Dictionary<string, byte[]> rawCache = new();

    /// <summary>
    /// The tile shows a category icon at 34% of the card size until ApplyPictureAsync swaps in the
    /// picture, if one is available; with size 60 the icon is Math.Round(20.4) = 20 px.
    /// </summary>
    static Control BuildCosmeticCard(JsonObject info, double size, Action onClick, bool libraryLogo = false)
    {
        // The context carries onClick and the entry's id string, and its OnClicked handler is
        // wired to the button at the end.
        CardContext context = new() { OnPostClosed = onClick, PostId = ReadString(info, StringTable.r()) };
        string key = ReadString(info, StringTable.al());
        Border tile = new()
        {
            Width = size,
            Height = size,
            ClipToBounds = true,
            Child = MidnightLauncher.Ui.Icons.Themed(ResolveCategoryLabel(key), StringTable.fx(), Math.Round(size * 0.34), 2)
        };
        tile.Bind(Border.CornerRadiusProperty, tile.GetResourceObservable(StringTable.iO()));
        tile.Background = MidnightLauncher.Design.Tokens.Vertical(MidnightLauncher.Design.Tokens.SurfaceActive, MidnightLauncher.Design.Tokens.Surface);
        // libraryLogo is passed as allowCache, so a fetch from the services is only attempted for
        // library logos; embedded pictures load either way.
        Task<Bitmap?>? art = LoadPictureCached(info, libraryLogo);
        if (art != null) ApplyPictureAsync(tile, art);
        TextBlock name = new() { Text = ReadString(info, StringTable.bd()), FontSize = 13, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };

        // "New" badge: a marked entry gets an icon beside its date line.
        TextBlock meta = MidnightLauncher.Ui.Ui.T(FormatEventDate(info), StringTable.E());
        meta.FontSize = 11.5;
        // A missing flag counts as false and leaves the plain date line; only a true value wraps
        // it in a row with the extra icon.
        Control recent = !(info[StringTable.aBx()]?.GetValue<bool>() ?? false)
            ? meta
            : MidnightLauncher.Ui.Ui.Row(5, MidnightLauncher.Ui.Icons.Themed(StringTable.Ho(), StringTable.BW(), 12, 2), meta);
        Grid head = MidnightLauncher.Ui.Ui.Cols(StringTable.Br(), name, recent);
        head.ColumnSpacing = 8;
        FittedTextBlock blurb = MidnightLauncher.Ui.Ui.Classes(
            new FittedTextBlock(StripMarkup(ReadString(info, StringTable.bt()))) { FontSize = 12, LineHeight = 16 },
            StringTable.K());  // markdown-stripped
        StackPanel text = MidnightLauncher.Ui.Ui.Col(7, head, blurb);
        text.VerticalAlignment = VerticalAlignment.Center;
        Grid body = MidnightLauncher.Ui.Ui.Cols(StringTable.BH(), tile, text);
        body.ColumnSpacing = 12;
        body.Height = size;
        body.Margin = new Thickness(8, 6);
        Button pill = MidnightLauncher.Ui.Ui.Classes(new Button { Content = body }, StringTable.i());
        pill.Bind(Button.CornerRadiusProperty, pill.GetResourceObservable(StringTable.uR()));
        pill.Click += context.OnClicked;
        return pill;
    }

    /// <summary>
    /// Any missing node, non-string value or null parent yields the StringTable.O() fallback
    /// instead of throwing, so the callers never see null.
    /// </summary>
    private static string ReadString(JsonNode? n, string k) => n?[k] is JsonValue v && v.TryGetValue<string>(out string? s) ? s : StringTable.O();

    /// <summary>The picture for <paramref name="info"/>: an embedded one when the entry carries it, else one fetched from the services when allowed; results are cached per entry.</summary>
    static Task<Bitmap?>? LoadPictureCached(JsonObject info, bool allowCache)
    {
        // Falls back to the node under StringTable.aBX(), the same key FormatEventDate reads the
        // timestamp from, so a changed date also changes this entry's cache key.
        JsonNode? art = info[StringTable.aIa()] ?? info[StringTable.aBX()];
        string atUrl = art?.ToJsonString() ?? StringTable.O();
        // The key joins the entry's id string and the art node's JSON text, so the same entry with
        // different art gets a separate cache slot.
        string u = ReadString(info, StringTable.r()) + StringTable.ki() + atUrl;
        if (pictureCache.TryGetValue(u, out Task<Bitmap?>? t))
            return t;
        Task<Bitmap?>? made = null;

        // An embedded base64 picture takes priority and decodes synchronously into a completed
        // task; a decode failure still yields a cached task with a null result.
        if (ReadString(info, StringTable.aIB()) is { Length: > 0 } embedded)
            made = Task.FromResult(DecodePicture(embedded));
        else if (allowCache && info[StringTable.aIb()] == null && Page.State.Services is { } services)
            made = FetchPictureAsync(services, ReadString(info, StringTable.r()));

        // When neither branch applies, nothing is cached and null is returned, so a later call can
        // try again once services appear.
        if (made != null)
            pictureCache[u] = made;

        return made;
    }

    /// <summary>Decodes a base64 picture. Large PNGs decode down to 160px on their shorter side; sizes are read off the header.</summary>
    static Bitmap? DecodePicture(string b64)
    {
        try
        {
            byte[] data = Convert.FromBase64String(b64);
            using MemoryStream ms = new(data);
            // Bytes 1–3 of a PNG signature read "PNG", and the IHDR chunk stores the width and
            // height as big-endian 32-bit integers at offsets 16 and 20. The length check
            // guarantees that bytes 16–23 exist before they are read.
            if (data.Length > 24 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                int width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
                int height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
                // Decodes along the shorter side: a 640×320 PNG has height 320 > 160 and width ≥
                // height, so it decodes to height 160 and width 320. A 100×400 PNG has a shorter
                // side of 100, so it decodes at full size.
                if (Math.Min(width, height) > 160)
                    return MidnightLauncher.Ui.TilePicture.Fill(width >= height
                        ? Bitmap.DecodeToHeight(ms, 160, BitmapInterpolationMode.HighQuality)
                        : Bitmap.DecodeToWidth(ms, 160, BitmapInterpolationMode.HighQuality));
            }
            // Non-PNG data and PNGs whose shorter side is 160 px or less decode at their own size
            // from the same stream.
            return MidnightLauncher.Ui.TilePicture.Fill(new Bitmap(ms));
        }
        catch (Exception)
        {
            // Bad base64 or undecodable image data gives null, which callers treat as having no
            // picture.
            return null;
        }
    }

    /// <summary>The icon key for a category; anything unknown falls back to the default icon.</summary>
    static string ResolveCategoryLabel(string key)
    {
        // Exact, case-sensitive matches only; each of the four recognized keys maps to its own
        // icon name.
        if (key == StringTable.HX()) return StringTable.HY();
        if (key == StringTable.aS()) return StringTable.cU();
        if (key == StringTable.HZ()) return StringTable.Cn();
        if (key == StringTable.hA()) return StringTable.ao();
        return StringTable.cN();
    }

    private static string FormatEventDate(JsonObject info)
    {
        // Expects milliseconds since the Unix epoch as an integer; a missing or non-numeric value
        // gives the fallback text instead of a date.
        if (info[StringTable.aBX()] is not JsonValue value || !value.TryGetValue(out long ms))
            return StringTable.O();
        DateTimeOffset at = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
        // The time is converted to local time first; a date in a year other than the current local
        // year uses the StringTable.Bu() format, and a date in the current year uses
        // StringTable.BZ().
        return at.Year != DateTime.Now.Year ? at.ToString(StringTable.Bu()) : at.ToString(StringTable.BZ());
    }

    /// <summary>Strips markdown so plain-text labels show wording, not markup noise.</summary>
    static string StripMarkup(string s) => Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(s, StringTable.Hp(), StringTable.O()),
        StringTable.HQ(), StringTable.Hq()), StringTable.aIC(), StringTable.O()), StringTable.aIc(), StringTable.O(), RegexOptions.Multiline), StringTable.Hr(), StringTable.S()).Trim();

    private void RenderSignInBar(bool loaded)
    {
        // Recorded before building, so isLoaded matches whatever bar is currently shown.
        isLoaded = loaded;
        Border dot = CreateAvatarFrame(ServerIconSize());
        TextBlock label = new()
        {
            Text = StringTable.aID(),
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Before loading finishes, the second line is static text; once loaded, it becomes a small
        // action button that calls OnUpdateRequested.
        Control link = !loaded
            ? MidnightLauncher.Ui.Ui.T(StringTable.aId(), StringTable.E(), StringTable.F())
            : global::AccountSwitching.ActionExtensions.Apply<Button>(
                BuildActionButton(StringTable.aIE(), StringTable.iL(), OnUpdateRequested, true),
                button => button.Classes.Add(K.Small));
        StackPanel textCol = MidnightLauncher.Ui.Ui.Col(loaded ? 5 : 8, label, link);
        textCol.VerticalAlignment = VerticalAlignment.Center;
        // The info button opens the core root folder in the system file browser via Files.Open.
        Button info = MidnightLauncher.Ui.Ui.Tip(
            MidnightLauncher.Ui.Ui.Btn(StringTable.@if(), null, () => Files.Open(Page.State.Core.Paths.Root), StringTable.F()),
            StringTable.aIe());
        info.VerticalAlignment = VerticalAlignment.Center;
        Grid row = MidnightLauncher.Ui.Ui.Cols(StringTable.Bi(), dot, textCol, info);
        row.ColumnSpacing = 14;
        // Replaces whatever contentHost showed before, so calling this again swaps the bar rather
        // than adding a second one.
        contentHost.Content = WrapInCard(row, new Thickness(16, 0));
    }

    internal static Border CreateAvatarFrame(double w)
    {
        Border tile = new()
        {
            Width = w,
            Height = w,
            Background = new SolidColorBrush(Color.Parse(StringTable.aIF()))
        };
        // The icon takes 48% of the frame, so a 40 px frame holds an icon of Math.Round(19.2) = 19
        // px.
        tile.Child = CreateIconViewbox(Math.Round(w * 0.48));
        tile.Bind(Border.CornerRadiusProperty, tile.GetResourceObservable(StringTable.uR()));
        return tile;
    }

    /// <summary>The icon path filled white at <paramref name="w"/> px: a viewbox the path's geometry units scale into.</summary>
    static Control CreateIconViewbox(double w)
    {
        try
        {
            Avalonia.Controls.Shapes.Path path = new()
            {
                Data = Geometry.Parse(StringTable.aIf())
            };
            ((Avalonia.Controls.Shapes.Shape)path).Fill = Brushes.White;
            // The path is drawn unscaled in a 24×24 canvas, and the Viewbox then scales that
            // canvas as a whole to w, which keeps the path's proportions and its placement inside
            // the square.
            path.Width = 24; path.Height = 24; path.Stretch = Stretch.None;
            Viewbox viewbox = new() { Width = w, Height = w };
            viewbox.Child = new Canvas { Width = 24, Height = 24, Children = { path } };
            // Hit testing is off so clicks pass through to the control that hosts the icon.
            viewbox.IsHitTestVisible = false;
            return viewbox;
        }
        catch (Exception)  // malformed geometry → the theme stroke icon
        {
            // Reached when Geometry.Parse rejects the path data.
            return MidnightLauncher.Ui.Icons.Make(StringTable.y(), w, Brushes.White, 2);
        }
    }

    private void ApplyWornToPreview(Worn worn)
    {
        List<(JsonObject, byte[])> models = new();
        // A null model list is treated as empty; a model whose image is not valid base64 is
        // skipped on its own without dropping the others.
        foreach (WornModel model in worn.Models ?? new List<WornModel>())
        {
            try
            {
                models.Add((model.Model, Convert.FromBase64String(model.Png)));
            }
            catch (FormatException)
            {
            }
        }
        skinPreview.SetModels(models);
        // Unlike the model images, a bad elytra or shield string throws FormatException out of
        // this method, which LoadWorn catches.
        skinPreview.SetElytra(worn.Elytra == null ? null : Convert.FromBase64String(worn.Elytra));
        skinPreview.SetShield(worn.Shield == null ? null : Convert.FromBase64String(worn.Shield));
        // An animation is applied only together with its texture, so an animation without a
        // matching image is ignored.
        if (worn.Elytra != null && worn.ElytraAnimation != null)
            skinPreview.SetElytraAnimation(worn.ElytraAnimation);
        if (worn.Shield != null && worn.ShieldAnimation != null)
            skinPreview.SetShieldAnimation(worn.ShieldAnimation);
        // The stored lift is clamped into the preview's range, so a lift of 7 in a range of (0, 4)
        // becomes 4; when the preview reports no range, the lift is 0.
        skinPreview.GlassesLift = skinPreview.GlassesRange() is { } range
            ? Math.Clamp(worn.Lift, range.Item1, range.Item2)
            : 0;
    }

    private string GetWornFilePath(string uuid) => WornFileFor(Page.State.Core.Paths.Cache, uuid);

    /// <summary>
    /// Every StringTable.R() is removed and the result lowercased, so two spellings of one UUID map
    /// to the same file, matching the SameUuid comparison.
    /// </summary>
    public static string WornFileFor(string cache, string uuid) =>
        Path.Combine(cache, StringTable.aIG() + uuid.Replace(StringTable.R(), StringTable.O()).ToLowerInvariant() + StringTable.Sq());

    private string OldWornFile => Path.Combine(Page.State.Core.Paths.Cache, StringTable.aIg());

    private void LoadWorn(string? uuid)
    {
        appliedUuid = null;
        Worn? worn = null;
        if (uuid != null)
        {
            // The per-account file is tried first, then the shared older file; either is accepted
            // only when its stored UUID matches, so the older file cannot apply another account's
            // cosmetics.
            foreach (string file in new[] { GetWornFilePath(uuid), OldWornFile })
            {
                try
                {
                    if (!File.Exists(file))
                        continue;
                    Worn? read = JsonSerializer.Deserialize<Worn>(File.ReadAllText(file), Midnight.Launcher.Json.Options);
                    if (read != null && SameUuid(read.Uuid, uuid))
                    {
                        worn = read;
                        break;
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or NotSupportedException)
                {
                }
            }
        }
        try
        {
            // With nothing found, the cape and effect are cleared and an empty Worn resets the
            // models, elytra, shield and lift.
            if (worn == null)
            {
                skinPreview.SetCape(null);
                skinPreview.SetEffect(null);
                ApplyWornToPreview(new Worn());
                return;
            }
            // An animation replaces the static cape, so a cape image alongside an animation is not
            // applied.
            if (worn.Animation != null)
                skinPreview.SetAnimation(worn.Animation);
            else
                skinPreview.SetCape(worn.Cape == null ? null : Convert.FromBase64String(worn.Cape));
            skinPreview.SetEffect(worn.Effect);
            ApplyWornToPreview(worn);
            // Set only after every step succeeds; a FormatException from any image leaves
            // appliedUuid null.
            appliedUuid = uuid;
        }
        catch (FormatException)
        {
        }
    }

    private void SaveWorn(Worn worn)
    {
        // Cleared before writing, so a failed write still leaves no account marked as applied.
        appliedUuid = null;
        try
        {
            // Creating the cache folder first lets the first save succeed on a fresh install;
            // write failures of the listed kinds are ignored.
            Directory.CreateDirectory(Page.State.Core.Paths.Cache);
            File.WriteAllText(GetWornFilePath(worn.Uuid), JsonSerializer.Serialize(worn, Midnight.Launcher.Json.Options));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
        {
        }
    }

    /// <summary>
    /// Null on either side is never a match; otherwise both values drop StringTable.R() and compare
    /// ignoring case.
    /// </summary>
    private static bool SameUuid(string? a, string? b) =>
        a != null && b != null && a.Replace(StringTable.R(), StringTable.O()).Equals(b.Replace(StringTable.R(), StringTable.O()), StringComparison.OrdinalIgnoreCase);

    private void OnProfileClick(object? sender, RoutedEventArgs e)
    {
        ShowInstancePicker();
    }

    private void OnNavigateClick(object? sender, RoutedEventArgs e)
    {
        Page.Main.Navigate(Nav.InstanceView, GetSelectedInstance());
    }

    private void RefreshVisibleSections()
    {
        if (IsVisible)
        {
            RebuildPlayCard();
            RebuildRecentInstances();
        }
    }

    private void OnStatusChanged(string status)
    {
        if (IsVisible)
        {
            RebuildPlayCard();
            RebuildRecentInstances();
        }
    }

    private void OnLayoutChanged()
    {
        if (IsVisible)
            BuildFriendsPanel();
    }

    private void RefreshAllSections()
    {
        if (IsVisible)
        {
            BuildFriendsPanel();
            RefreshServersAsync();
            LoadDailyAsync();
            ReloadAsync();
        }
    }

    private void ShowSignedOutBar()
    {
        RenderSignInBar(false);
    }

    private void OnRefreshTimerTick(object? sender, EventArgs e)
    {
        // Does nothing while hidden or when no next time is known.
        if (!IsVisible || dailyInfo?.NextAt is not { } next)
            return;
        // Once the next time has passed, the daily data is reloaded; until then, only the daily
        // reward section is rebuilt from the current dailyInfo.
        if (DateTime.UtcNow >= next.ToUniversalTime())
        {
            LoadDailyAsync();
            return;
        }
        BuildDailyReward();
    }

    private void OnAccountSwitched()
    {
        // The cached account UUID is cleared and the new account's worn cosmetics are loaded
        // before Shown runs, so the page rebuilds with the new preview.
        accountUuid = null;
        LoadWorn(Page.State.Account?.Uuid);
        if (IsVisible)
            Shown();
    }

    private void OnForceRefresh()
    {
        // The flag is set even while the page is hidden, so a later call that checks forceRefresh
        // still sees it.
        forceRefresh = true;
        if (IsVisible)
            Shown();
    }

    private void OnServicesChanged()
    {
        accountUuid = null;
        // Reloads only when the page is visible and the services object is a different instance
        // from lastServices; otherwise accountUuid stays cleared.
        if (IsVisible && Page.State.Services is { } services && !ReferenceEquals(services, lastServices))
        {
            accountUuid = Page.State.Account?.Uuid;
            ReloadWornAsync(false);
        }
    }

    private void OnSkinChanged()
    {
        if (IsVisible)
        {
            RebuildPlayCard();
            RebuildRecentInstances();
        }
    }

    private void OnLoadRequested()
    {
        _ = LoadServersAsync();
    }

    private void OnReloadRequested()
    {
        RefreshAsync();
    }

    private void OnRefreshRequested()
    {
        LoadServersAsync();
    }

    private void OnComposeCommunity()
    {
        MidnightLauncher.Ui.CommunityView.Compose(OnCommunityUpdated);
    }

    private void OnCommunityUpdated()
    {
        RefreshServersAsync();
    }

    private void OnRefreshDataRequested()
    {
        LoadStateAsync();
    }

    private void OnDataUpdated()
    {
        RefreshServersAsync();
    }

    private void OnDataRefreshed()
    {
        RefreshServersAsync();
    }

    private void OnUpdateRequested()
    {
        UpdateAsync();
    }

    /// <summary>Lays its children out at the rectangles the page computes; an unbounded axis falls back to the default 1130×628 page size.</summary>
    private sealed class HomeContentPanel : Panel
    {
        /// <summary>
        /// Supplies ComputeLayout, which both passes call with the size they work with.
        /// </summary>
        private readonly HomePage owner;

        public HomeContentPanel(HomePage owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// An unbounded axis falls back to the default page size, so a panel in a scroll viewer
        /// measures as 1130 wide instead of infinity.
        /// </summary>
        private static Size ClampToDefaultSize(Size size) =>
            new(double.IsInfinity(size.Width) ? 1130 : size.Width, double.IsInfinity(size.Height) ? 628 : size.Height);

        protected override Size MeasureOverride(Size availableSize)
        {
            Size size = ClampToDefaultSize(availableSize);
            // Each child is measured at exactly the rectangle it will be arranged into.
            foreach ((Control control, Rect rect) in owner.ComputeLayout(size))
                control.Measure(rect.Size);
            return size;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The layout is computed again from the final size, which can differ from the measured
            // one, so the rectangles match the real bounds.
            foreach ((Control control, Rect rect) in owner.ComputeLayout(finalSize))
                control.Arrange(rect);
            return finalSize;
        }
    }

    private sealed partial class CardEntry
    {
        private readonly MidnightLauncher.Ui.InstanceBackdrop inc;
        private readonly MidnightLauncher.Ui.RimBorder rim;
        private readonly TextBlock titleBlock;
        private readonly CardSlot cardSlot;
        private readonly ContentControl contentHost;
        private readonly string cardTitle;
        private bool isHovered;
        private bool isPressed;
        private readonly Panel cardContent;

        /// <summary>
        /// Callers place the card through this panel, which keeps the private fields out of reach.
        /// </summary>
        public Panel Root => cardContent;
    }
}
