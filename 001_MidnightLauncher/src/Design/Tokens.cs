/*
 * Holds the launcher's design values and writes them into the Avalonia application resources. Two
 * private palettes, one per menu style, sit behind a mutable `active` reference, and the public
 * accessors read through it. ApplyStyle swaps the palette, then calls ApplyBase to rewrite the
 * palette-driven brushes, radii and shadows, then replays the last accent through ApplyAccent,
 * whose mixes also read the active palette. ApplyBase always finishes by calling ApplyRoundness
 * with the stored roundness settings. Three events (StyleApplied, AccentApplied, RoundnessApplied)
 * fire after their writes are complete, so code-side paints can rebuild.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Media;
using Midnight.Launcher;
using Resources;

namespace MidnightLauncher.Design;

/// <summary>
/// Single source of truth for every colour, radius, spacing step and motion value
/// the launcher draws with. Pages and controls read the resource keys these fill;
/// changing a color here moves the whole app together.
/// </summary>
public static class Tokens
{
    #region Palette sets

    /// <summary>Every color, radius and shadow a style shares. The accessors below resolve through the active one, so any colour site that reads them moves when the style changes. Strings are parsed once here, never per repaint.</summary>
    private sealed class ThemePalette
    {
        /// <summary>
        /// Sky0, Sky1, Sky2 and Night are the four stops SkyBrush lays down top to bottom; Night
        /// also backs several backdrop resource keys.
        /// </summary>
        public Color Sky0 { get; init; }
        public Color Sky1 { get; init; }
        public Color Sky2 { get; init; }
        public Color Night { get; init; }
        public Color Scrim { get; init; }

        /// <summary>
        /// Base fills for window glass, cards and their hover variants, and the top colour of
        /// sheets. ApplyBase turns the card pairs into top-lit or vertical gradients through
        /// SurfaceBrush.
        /// </summary>
        public Color NightGlass { get; init; }
        public Color Card { get; init; }
        public Color CardTop { get; init; }
        public Color CardHover { get; init; }
        public Color CardHoverTop { get; init; }
        public Color SheetTop { get; init; }
        public Color Menu { get; init; }

        /// <summary>
        /// Fills and borders for interactive surfaces, inputs and slider tracks. ApplyBase also
        /// mixes Surface and SurfaceHover with the semantic colours to build tinted status
        /// backgrounds.
        /// </summary>
        public Color Surface { get; init; }
        public Color SurfaceHover { get; init; }
        public Color SurfaceActive { get; init; }
        public Color Field { get; init; }
        public Color Track { get; init; }
        public Color TrackHover { get; init; }
        public Color Rim { get; init; }
        public Color RimStrong { get; init; }
        public Color RimHover { get; init; }
        public Color TileRim { get; init; }
        public Color PillGlass { get; init; }
        public Color PillGlassHover { get; init; }
        public Color PillRim { get; init; }

        /// <summary>
        /// Text colours from strongest to weakest; TextOnPic is the one set apart for text drawn
        /// over images.
        /// </summary>
        public Color Text { get; init; }
        public Color TextBody { get; init; }
        public Color TextDim { get; init; }
        public Color TextFaint { get; init; }
        public Color TextOnPic { get; init; }

        /// <summary>
        /// Knob, tick and scroll-rail colours go straight to resource keys in ApplyBase. SliderKnob
        /// is also the ground that a pale accent's slider thumb is pushed to clear 3:1 against.
        /// </summary>
        public Color Knob { get; init; }
        public Color SliderKnob { get; init; }
        public Color TickRim { get; init; }
        public Color ScrollRail { get; init; }
        public Color ScrollRailHover { get; init; }

        public Color Divider { get; init; }
        public Color Ink { get; init; }

        public Color DialogDim { get; init; }               // the veil around a dialog
        public double DialogBlur { get; init; }             // the backdrop blur behind it

        /// <summary>
        /// Soft, SoftHover, Line and Faint are mix weights between 0 and 1. ApplyAccent uses them
        /// to move SoftBase or SoftHoverBase toward the accent; for example, the Sky palette's Line
        /// of 0.48 takes the highlight just under halfway to the accent.
        /// </summary>
        public Color SoftBase { get; init; }                // what the soft accent washes mix against
        public Color SoftHoverBase { get; init; }
        public double Soft { get; init; }
        public double SoftHover { get; init; }
        public double Line { get; init; }
        public double Faint { get; init; }

        /// <summary>
        /// Sky is exposed as DrawSky. TopLight decides in SurfaceBrush whether card and sheet fills
        /// are radial top-lit or plain vertical gradients.
        /// </summary>
        public bool Sky { get; init; }                      // does the page draw the sky
        public bool TopLight { get; init; }                 // are gradient surfaces lit from above
        public bool ChipFull { get; init; }                 // is the chip pill-shaped

        /// <summary>Ascending surface corners, one per shared radius rung.</summary>
        public double[] Radii { get; init; } = [6, 8, 10, 14, 18];

        /// <summary>
        /// Each shadow is written to a resource key in ApplyBase. The Classic palette leaves card
        /// and hero at their default value.
        /// </summary>
        public BoxShadows ShadowCard { get; init; }
        public BoxShadows ShadowCardHover { get; init; }
        public BoxShadows ShadowHero { get; init; }
        public BoxShadows ShadowSheet { get; init; }
        public BoxShadows ShadowMenu { get; init; }
        public BoxShadows ShadowToast { get; init; }
        public BoxShadows ShadowTab { get; init; }
    }

    #region Sky

    /// <summary>
    /// Most entries parse string table values once at type initialisation; the rest are derived.
    /// CardHover is Card moved 35% toward the SurfaceHover colour, CardHoverTop is CardTop moved
    /// halfway there, and Divider is Card moved 70% toward Rim. DialogDim is Night at alpha 0.54,
    /// which WithAlpha rounds to 138 of 255.
    /// </summary>
    private static readonly ThemePalette SkyPalette = new()
    {
        Sky0 = Color.Parse(StringTable.tY()),
        Sky1 = Color.Parse(StringTable.ty()),
        Sky2 = Color.Parse(StringTable.tZ()),
        Night = Color.Parse(StringTable.tz()),

        Scrim = Color.FromRgb(5, 9, 19),

        NightGlass = Color.Parse(StringTable.UA()),
        Card = Color.Parse(StringTable.Ua()),
        CardTop = Color.Parse(StringTable.UB()),
        CardHover = Mix(Color.Parse(StringTable.Ua()), Color.Parse(StringTable.Ub()), 0.35),
        CardHoverTop = Mix(Color.Parse(StringTable.UB()), Color.Parse(StringTable.Ub()), 0.5),
        SheetTop = Color.Parse(StringTable.UC()),
        Menu = Color.Parse(StringTable.Uc()),

        Surface = Color.Parse(StringTable.UD()),
        SurfaceHover = Color.Parse(StringTable.Ub()),
        SurfaceActive = Color.Parse(StringTable.Ud()),

        Field = Color.Parse(StringTable.UE()),
        Track = Color.Parse(StringTable.Ue()),
        TrackHover = Color.Parse(StringTable.UF()),

        Rim = Color.Parse(StringTable.Uf()),
        RimStrong = Color.Parse(StringTable.UG()),
        RimHover = Color.Parse(StringTable.Ug()),
        TileRim = Color.Parse(StringTable.Uf()),

        PillGlass = Color.Parse(StringTable.UH()),
        PillGlassHover = Color.Parse(StringTable.Uh()),
        PillRim = Color.Parse(StringTable.UI()),

        Text = Color.Parse(StringTable.Ui()),
        TextBody = Color.Parse(StringTable.UJ()),
        TextDim = Color.Parse(StringTable.Uj()),
        TextFaint = Color.Parse(StringTable.UK()),
        TextOnPic = Color.Parse(StringTable.Uk()),

        Knob = Color.Parse(StringTable.UL()),
        SliderKnob = Color.Parse(StringTable.Ul()),
        TickRim = Color.Parse(StringTable.UM()),
        ScrollRail = Color.Parse(StringTable.Ue()),
        ScrollRailHover = Color.Parse(StringTable.UF()),

        Divider = Mix(Color.Parse(StringTable.Ua()), Color.Parse(StringTable.Uf()), 0.7),
        Ink = Color.Parse(StringTable.Um()),

        DialogDim = WithAlpha(Color.Parse(StringTable.tz()), 0.54),
        DialogBlur = 0,

        SoftBase = Color.Parse(StringTable.UD()),
        SoftHoverBase = Color.Parse(StringTable.Ub()),
        Soft = 0.16,
        SoftHover = 0.22,
        Line = 0.48,
        Faint = 0.30,

        Sky = true,
        TopLight = true,
        ChipFull = false,

        Radii = [6, 8, 10, 14, 18],

        ShadowCard = BoxShadows.Parse(StringTable.UN()),
        ShadowCardHover = BoxShadows.Parse(StringTable.UN()),
        ShadowHero = BoxShadows.Parse(StringTable.Un()),
        ShadowSheet = BoxShadows.Parse(StringTable.UO()),
        ShadowMenu = BoxShadows.Parse(StringTable.Uo()),
        ShadowToast = BoxShadows.Parse(StringTable.UP()),
        ShadowTab = BoxShadows.Parse(StringTable.Up()),
    };

    /// <summary>
    /// Sky0 to Sky2, Night, Scrim and Ink all parse the same entry, so SkyBrush comes out as one
    /// flat colour here. The radius constants in Radii resolve to 5, 7, 10, 11 and 14. DialogDim's
    /// alpha of 153 is 60% opacity, paired with a 5-unit backdrop blur.
    /// </summary>
    private static readonly ThemePalette BlackPalette = new()
    {
        Sky0 = Color.Parse(StringTable.UQ()),
        Sky1 = Color.Parse(StringTable.UQ()),
        Sky2 = Color.Parse(StringTable.UQ()),
        Night = Color.Parse(StringTable.UQ()),

        Scrim = Color.Parse(StringTable.UQ()),

        NightGlass = Color.Parse(StringTable.HL()),
        Card = Color.Parse(StringTable.Uq()),
        CardTop = Color.Parse(StringTable.UR()),
        CardHover = Color.Parse(StringTable.Ur()),
        CardHoverTop = Color.Parse(StringTable.US()),
        SheetTop = Color.Parse(StringTable.HL()),

        Menu = Color.Parse(StringTable.HL()),

        Surface = Color.Parse(StringTable.LZ()),
        SurfaceHover = Color.Parse(StringTable.Us()),
        SurfaceActive = Color.Parse(StringTable.UT()),

        Field = Color.Parse(StringTable.Hi()),
        Track = Color.Parse(StringTable.Ut()),
        TrackHover = Color.Parse(StringTable.UU()),

        Rim = Color.Parse(StringTable.Uu()),
        RimStrong = Color.Parse(StringTable.UV()),
        RimHover = Color.Parse(StringTable.Uv()),

        TileRim = Color.Parse(StringTable.UV()),
        PillGlass = Color.Parse(StringTable.HL()),
        PillGlassHover = Color.Parse(StringTable.Us()),
        PillRim = Color.Parse(StringTable.UV()),

        Text = Color.Parse(StringTable.UW()),
        TextBody = Color.Parse(StringTable.Uw()),
        TextDim = Color.Parse(StringTable.UX()),
        TextFaint = Color.Parse(StringTable.Ux()),
        TextOnPic = Color.Parse(StringTable.UY()),

        Knob = Color.Parse(StringTable.Uy()),
        SliderKnob = Color.Parse(StringTable.MR()),

        TickRim = Color.Parse(StringTable.UZ()),
        ScrollRail = Color.Parse(StringTable.Uz()),
        ScrollRailHover = Color.Parse(StringTable.uA()),

        Divider = Color.Parse(StringTable.ua()),

        Ink = Color.Parse(StringTable.UQ()),

        DialogDim = Color.FromArgb(153, 3, 4, 6),
        DialogBlur = 5,

        SoftBase = Color.Parse(StringTable.uB()),
        SoftHoverBase = Color.Parse(StringTable.uB()),
        Soft = 0.13,
        SoftHover = 0.18,
        Line = 0.34,
        Faint = 0.20,

        Sky = false,
        TopLight = false,
        ChipFull = true,

        Radii = [5, 7, RadiusM, FontTag, RadiusL],

        ShadowCard = default,
        ShadowCardHover = BoxShadows.Parse(StringTable.ub()),
        ShadowHero = default,
        ShadowSheet = BoxShadows.Parse(StringTable.uC()),
        ShadowMenu = BoxShadows.Parse(StringTable.uc()),
        ShadowToast = BoxShadows.Parse(StringTable.uD()),
        ShadowTab = BoxShadows.Parse(StringTable.ud()),
    };

    #endregion

    /// <summary>
    /// Declared after both palettes so static initialisation, which runs in text order, finds
    /// SkyPalette already built. Only ApplyStyle reassigns it.
    /// </summary>
    private static ThemePalette active = SkyPalette;

    #region Semantic colors

    /// <summary>
    /// Shared by both styles and never swapped. ApplyBase writes them directly and also blends them
    /// into Surface at 14% and 40% for status tints.
    /// </summary>
    public static readonly Color Good = Color.Parse(StringTable.Ph());
    public static readonly Color Warn = Color.Parse(StringTable.Pg());
    public static readonly Color Bad = Color.Parse(StringTable.Pf());

    #endregion

    #endregion

    #region Accent presets

    /// <summary>
    /// Label and hex pairs offered as accent choices; the hex text still has to go through
    /// Color.Parse before ApplyAccent can use it.
    /// </summary>
    public static readonly (string Label, string Hex)[] AccentPresets =
    [
        (StringTable.uE(), StringTable.n()), (StringTable.ue(), StringTable.uF()), (StringTable.uf(), StringTable.PD()), (StringTable.kV(), StringTable.Pd()),
        (StringTable.uG(), StringTable.Pe()), (StringTable.ug(), StringTable.PG()), (StringTable.uH(), StringTable.Ph()), (StringTable.uh(), StringTable.uI()),
    ];

    public const string HalloweenAccent = "#FF8A1F";

    /// <summary>
    /// Used when no accent has been applied yet, both by the Accent property and by the Defaults
    /// entry for Dark.
    /// </summary>
    public const string DefaultAccent = "#57D9FF";

    #endregion

    #region Radius, spacing, motion

    /// <summary>
    /// The five rungs StyleRadius matches exactly. They equal the Sky palette's Radii, so under Sky
    /// each rung maps to itself.
    /// </summary>
    public const double RadiusXs = 6;
    public const double RadiusS = 8;
    public const double RadiusM = 10;
    public const double RadiusL = 14;
    public const double RadiusXl = 18;

    // 4-based spacing.
    public const double S1 = 4;
    public const double S2 = 8;
    public const double S3 = 12;
    public const double S4 = 16;
    public const double S5 = 20;
    public const double S6 = 24;
    public const double S8 = 32;

    public const double FontDisplay = 30;
    public const double FontTitle = 17;
    public const double FontHeading = 15;
    public const double FontBody = 13;
    public const double FontSmall = 12;
    public const double FontTag = 11;

    /// <summary>
    /// Meant to pass through Duration, which turns each into zero when reduced motion is on.
    /// </summary>
    public const int FastMs = 120;
    public const int BaseMs = 180;
    public const int SlowMs = 220;

    /// <summary>
    /// Same curve as EaseOut below, 1 − (1 − t)³, for Avalonia animations, whereas EaseOut serves
    /// code that steps its own frames.
    /// </summary>
    public static readonly Easing Ease = new CubicEaseOut();

    /// <summary>
    /// Layout sizes in device-independent units, used directly rather than through resources.
    /// </summary>
    public const double PagePad = 24;
    public const double PageGap = 20;
    public const double TopBar = 40;
    public const double TopBarTop = 16;
    public const double TopBarGap = 20;
    public const double NavTile = 38;
    public const double NavGap = 6;

    #endregion

    /// <summary>
    /// Standard heights for controls, chips, tabs and the footer.
    /// </summary>
    public const double Control = 34;
    public const double ControlSmall = 30;
    public const double ControlLarge = 44;
    public const double Chip = 28;
    public const double Tab = 38;
    public const double Footer = 28;

    /// <summary>
    /// lastAccent stays null until the first ApplyAccent. The roundness fields remember the last
    /// ApplyRoundness arguments so ApplyBase can replay them, and roundScale starts at 1 so Radius
    /// and Round work before any call.
    /// </summary>
    private static Color? lastAccent;
    private static double roundScale = 1;
    private static bool roundedCorners = true;
    private static double roundnessLevel = 1;

    /// <summary>
    /// Changed only through ApplyStyle, which keeps it in step with the active palette.
    /// </summary>
    public static MenuStyle Style { get; private set; }

    /// <summary>
    /// True exactly when BlackPalette is active. ApplyAccent branches on it for fills, hovers and
    /// glow shadows.
    /// </summary>
    public static bool Classic => Style == MenuStyle.Classic;

    /// <summary>
    /// Raised after both base and accent resources have been rewritten for the new style.
    /// </summary>
    public static event Action? StyleApplied;

    /// <summary>Switches the palette for the given menu style, rewrites the base resources and
    /// reapplies the last accent so its derived values follow the new palette.</summary>
    public static void ApplyStyle(Application app, MenuStyle style)
    {
        // Reapplying the current style does nothing: no resources are rewritten and no event
        // fires.
        if (style == Style) return;

        Style = style;
        // The palette must be switched before ApplyBase, because every accessor ApplyBase reads
        // resolves through `active`.
        active = style == MenuStyle.Classic ? BlackPalette : SkyPalette;
        ApplyBase(app);

        // ApplyAccent's mixes depend on the palette's SoftBase, weights, Card and NightGlass, so
        // the stored accent has to be applied again. Before any accent is set, this step is
        // skipped.
        if (lastAccent is { } accent) ApplyAccent(app, accent);

        StyleApplied?.Invoke();
    }

    #region Style accessors

    // Every member is a pure read of the active palette, so colour sites that consume
    // them move with the style.
    public static Color Sky0 => active.Sky0;
    public static Color Sky1 => active.Sky1;
    public static Color Sky2 => active.Sky2;

    public static Color Night => active.Night;

    public static Color Scrim => active.Scrim;
    public static Color NightGlass => active.NightGlass;

    public static Color Card => active.Card;
    public static Color CardTop => active.CardTop;
    public static Color SheetTop => active.SheetTop;

    public static Color Menu => active.Menu;
    public static Color Surface => active.Surface;
    public static Color SurfaceHover => active.SurfaceHover;
    public static Color SurfaceActive => active.SurfaceActive;
    public static Color Field => active.Field;
    public static Color Track => active.Track;
    public static Color TrackHover => active.TrackHover;
    public static Color Rim => active.Rim;
    public static Color RimStrong => active.RimStrong;
    public static Color RimHover => active.RimHover;
    public static Color PillGlass => active.PillGlass;
    public static Color PillGlassHover => active.PillGlassHover;
    public static Color PillRim => active.PillRim;
    public static Color Text => active.Text;
    public static Color TextBody => active.TextBody;
    public static Color TextDim => active.TextDim;
    public static Color TextFaint => active.TextFaint;

    public static Color TextOnPic => active.TextOnPic;

    /// <summary>
    /// Alternative names that read the same palette values as the accessors they point to.
    /// </summary>
    public static Color Backdrop => Night;
    public static Color Window => NightGlass;
    public static Color Panel => Card;
    public static Color Sidebar => Field;
    public static Color BorderStrong => RimStrong;

    public static Color DialogDim => active.DialogDim;

    public static double DialogBlur => active.DialogBlur;

    /// <summary>
    /// Lets views skip painting the sky; it is false under the Classic palette.
    /// </summary>
    public static bool DrawSky => active.Sky;

    /// <summary>Maps a shared radius rung onto the active style's scale; any other value passes through untouched.</summary>
    public static double StyleRadius(double r) => r switch
    {
        RadiusXs => active.Radii[0],
        RadiusS  => active.Radii[1],
        RadiusM  => active.Radii[2],
        RadiusL  => active.Radii[3],
        RadiusXl => active.Radii[4],
        _        => r,
    };

    /// <summary>
    /// Cubic ease-out on a progress value clamped to 0–1; for example t = 0.5 gives 1 − 0.5³ =
    /// 0.875.
    /// </summary>
    public static double EaseOut(double t) => 1 - Math.Pow(1 - Math.Clamp(t, 0, 1), 3);

    /// <summary>
    /// With reduced motion on, every animation length becomes zero, so transitions jump straight to
    /// their end state.
    /// </summary>
    public static TimeSpan Duration(int ms) => TimeSpan.FromMilliseconds(App.ReduceMotion ? 0 : ms);

    /// <summary>
    /// Read through the active palette on every access, so a caller that cached a value keeps the
    /// old style's shadow.
    /// </summary>
    public static BoxShadows ShadowCard => active.ShadowCard;

    public static BoxShadows ShadowHero => active.ShadowHero;

    public static BoxShadows ShadowSheet => active.ShadowSheet;

    public static BoxShadows ShadowMenu => active.ShadowMenu;

    public static BoxShadows ShadowToast => active.ShadowToast;

    public static BoxShadows ShadowTab => active.ShadowTab;

    #endregion

    #region Color utilities

    /// <summary>
    /// Moves each channel 28% of the way to white; a red channel of 100 becomes 100 + 155 × 0.28 =
    /// 143.4, which truncates to 143.
    /// </summary>
    public static Color Bright(Color c) => Mix(c, Colors.White, 0.28);

    /// <summary>
    /// Linear interpolation per channel, alpha included, where t = 0 gives a and t = 1 gives b. The
    /// byte cast truncates rather than rounds. Every call in this class passes t between 0 and 1,
    /// which keeps each result inside the byte range.
    /// </summary>
    public static Color Mix(Color a, Color b, double t) => Color.FromArgb(
        (byte)(a.A + (b.A - a.A) * t),
        (byte)(a.R + (b.R - a.R) * t),
        (byte)(a.G + (b.G - a.G) * t),
        (byte)(a.B + (b.B - a.B) * t));

    /// <summary>
    /// Replaces only the alpha channel, clamping the factor to 0–1 and rounding; 0.4 gives 102 and
    /// 0.54 gives 138.
    /// </summary>
    public static Color WithAlpha(Color c, double alpha) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), c.R, c.G, c.B);

    // WCAG 2.1.
    public static double Luminance(Color c) => 0.2126 * SrgbToLinear(c.R) + 0.7152 * SrgbToLinear(c.G) + 0.0722 * SrgbToLinear(c.B);

    /// <summary>Per-channel sRGB linearisation.</summary>
    internal static double SrgbToLinear(byte b)
    {
        // Normalises the channel to 0–1 before applying the sRGB transfer curve.
        var c = b / 255.0;
        // Below the threshold the curve is linear; above it the gamma segment applies. 0 maps to 0
        // and 255 maps to 1.
        return c <= 0.039280 ? c / 12.920 : Math.Pow((c + 0.055) / 1.055, 2.400);
    }

    /// <summary>
    /// WCAG contrast ratio between two relative luminances, always between 1 and 21. Pure white
    /// against pure black gives (1 + 0.05) / (0 + 0.05) = 21. Argument order does not matter.
    /// </summary>
    public static double Contrast(Color a, Color b)
    {
        var u = Luminance(a);
        var v = Luminance(b);
        return (Math.Max(u, v) + 0.05) / (Math.Min(u, v) + 0.05);
    }

    /// <summary>
    /// Counts a colour as pale when its HSV saturation is under 0.25. Only pale accents get pushed
    /// for contrast.
    /// </summary>
    public static bool Pale(Color c) => c.ToHsv().S < 0.25;

    /// <summary>
    /// Saturated accents come back unchanged even if they miss the ratio; only pale ones go through
    /// EnsureContrast.
    /// </summary>
    public static Color Safe(Color accent, Color against, double ratio) =>
        Pale(accent) ? EnsureContrast(accent, against, ratio) : accent;

    /// <summary>
    /// Returns the first colour in a 60-step search that reaches ratio d against ground c. Colours
    /// that already pass are returned as they are.
    /// </summary>
    private static Color EnsureContrast(Color b, Color c, double d)
    {
        if (Contrast(b, c) >= d) return b;

        // The HSV form is needed to darken by value alone while keeping hue and saturation.
        var h = b.ToHsv();

        // On a light ground the colour darkens, keeping its hue; on a dark ground it lifts toward white.
        var black = Luminance(c) > 0.18;
        // Step s runs from 1 to 60, so t rises in 1/60 increments up to 1, which is full black on
        // the dark path or full white on the light one.
        for (var s = 1; s <= 60; s++)
        {
            var t = s / 60.0;
            // On the darkening path the HsvColor is built with alpha 1, so the candidate is opaque
            // whatever alpha b had. The light path mixes toward opaque white, moving alpha toward
            // 255 too.
            var candidate = black
                ? new HsvColor(1, h.H, h.S, h.V * (1 - t)).ToRgb()
                : Mix(b, Colors.White, t);
            if (Contrast(candidate, c) >= d) return candidate;
        }
        // Reached only if even the last step misses the ratio: the palette's Night on light
        // grounds, white on dark ones.
        return black ? active.Night : Colors.White;
    }

    /// <summary>A fill's own ink: the palette's ink or the light ink, whichever the fill carries better.</summary>
    public static Color OnFill(Color fill)
    {
        // Compares contrast against the palette's Ink and a parsed light colour. A tie goes to the
        // palette ink.
        var black = active.Ink;
        var white = Color.Parse(StringTable.TM());
        return Contrast(fill, black) >= Contrast(fill, white) ? black : white;
    }

    #region Named keys

    // Readable names for resource keys the Apply methods write under their hidden names; each
    // names the palette value it is bound to there.
    public static string BrushBorder => StringTable.EM();
    /// <summary>
    /// BrushBorder and InputBorder share the key ApplyBase fills with Rim.
    /// </summary>
    public static string InputBorder => StringTable.EM();
    /// <summary>
    /// Bound in ApplyBase to Rim moved 45% toward RimStrong.
    /// </summary>
    public static string RowBorderAlt => StringTable.TU();
    /// <summary>
    /// Bound in ApplyBase to RimHover.
    /// </summary>
    public static string RimHot => StringTable.Ts();
    /// <summary>
    /// BgTile and CurrentSurfaceKey share the key ApplyBase fills with Surface.
    /// </summary>
    public static string BgTile => StringTable.Ge();
    public static string CurrentSurfaceKey => StringTable.Ge();
    /// <summary>
    /// InputBackground is bound to Field, BrushTrack to Track, BrushText to Text, BrushIcon to
    /// TextDim and BrushRing to RimStrong.
    /// </summary>
    public static string InputBackground => StringTable.Fz();
    public static string BrushTrack => StringTable.iQ();
    public static string BrushText => StringTable.EJ();
    public static string BrushIcon => StringTable.fx();
    public static string BrushRing => StringTable.fA();
    /// <summary>
    /// BrushSuccess, Success and Green are one key, filled with Good. Red is filled with Bad and
    /// Amber with Warn.
    /// </summary>
    public static string BrushSuccess => StringTable.ll();
    public static string Success => StringTable.ll();
    public static string Green => StringTable.ll();
    public static string Red => StringTable.dW();
    public static string Amber => StringTable.hi();
    /// <summary>
    /// Cyan and BrushEarned are one key, which ApplyAccent fills with the plain accent brush.
    /// </summary>
    public static string Cyan => StringTable.h();
    public static string BrushEarned => StringTable.h();
    /// <summary>
    /// Filled by ApplyAccent with SoftBase moved toward the accent by the palette's Line weight.
    /// </summary>
    public static string BrushHighlight => StringTable.BY();
    /// <summary>
    /// BrushOnAccent and PrimaryForeground are one key, holding OnFill(accent).
    /// </summary>
    public static string BrushOnAccent => StringTable.gn();
    public static string PrimaryForeground => StringTable.gn();
    /// <summary>
    /// CornerRadius and CardRadius are ApplyRoundness's RadiusM and RadiusL rungs. Pill, PillRadius
    /// and CircleRadius share the 999-or-0 corner key.
    /// </summary>
    public static string CornerRadius => StringTable.Gh();
    public static string CardRadius => StringTable.IZ();
    public static string Pill => StringTable.fz();
    public static string PillRadius => StringTable.fz();
    public static string CircleRadius => StringTable.fz();
    /// <summary>
    /// Bound in ApplyBase to the palette's ShadowCard.
    /// </summary>
    public static string Shadow => StringTable.Iz();

    /// <summary>The accent darkened by a fifth, a Color resource.</summary>
    public static string Dark => StringTable.tV();

    /// <summary>What a Color resource holds before any accent is applied.</summary>
    public static readonly IReadOnlyDictionary<string, string> Defaults = new Dictionary<string, string>
    {
        [Dark] = Mix(Color.Parse(DefaultAccent), Colors.Black, 0.2).ToString(),
    };

    /// <summary>The accent applied last, else the default one.</summary>
    public static Color Accent => lastAccent ?? Color.Parse(DefaultAccent);

    // Palette colours as text, for code that parses them.
    public static string TextMuted => TextDim.ToString();
    /// <summary>
    /// Converted on every read, so the text follows the current style.
    /// </summary>
    public static string RowBorder => Rim.ToString();

    /// <summary>Style class of a button that shows a focus ring.</summary>
    public const string FocusBtn = nameof(FocusBtn);

    /// <summary>Digits of equal width, as a font feature.</summary>
    public const string TabularNumbers = "+tnum";

    #endregion

    #region Tag pills

    // Values of a player tag (TagPill). Those its code or docs spell out hold that word; the others
    // a placeholder made from their name.
    public const string FrameBadge = "badge", FrameAngle = nameof(FrameAngle), FrameBadgeSq = nameof(FrameBadgeSq),
        FrameBadgeCu = nameof(FrameBadgeCu), NowrapEnd = nameof(NowrapEnd);
    /// <summary>
    /// Text values for a tag's effect, icon placement and letter case. The single-character strings
    /// are the bracket marks placed around a framed tag's text.
    /// </summary>
    public const string EffectNone = "none", EffectShine = "shine", EffectGradient = "gradient", EffectRainbow = "rainbow",
        EffectPrism = "prismatic";
    public const string IconAtBefore = "before", IconAtAfter = "after", IconAtBoth = "both";
    public const string LettersUpper = "upper", LettersSmall = "small", LettersTitle = "title";
    public const string AngleL = "\u2039", AngleR = "\u203A", SqL = "[", SqR = "]", CurlyL = "{", CurlyR = "}", CurlyMark = "~";

    /// <summary>Keys of a tag node: the fields of the core's PlayerTag as the services send them.</summary>
    public const string KName = "name", KColor = "color", KColor2 = "color2", KIcon = "icon", KFrame = "frame", KBold = "bold",
        KEffect = "effect", KIconAt = "iconAt", KLetters = "letters";

    /// <summary>A tag's colour when it sets none: the core's PlayerTag default.</summary>
    public const string ColorDefault = "#FFFFFF";

    /// <summary>The colour emoji family tag icons are drawn in.</summary>
    public static string EmojiFont => App.EmojiFamily;

    #endregion

    /// <summary>
    /// Read only while ApplyAccent runs, so a change shows only after the next ApplyAccent call.
    /// </summary>
    public static bool PixelGlass { get; set; }

    public static bool HalloweenButtons { get; set; }

    /// <summary>Fires after ApplyAccent's new values are live, so an accent-bound paint can repaint.</summary>
    public static event Action? AccentApplied;

    /// <summary>
    /// A deeper, denser version of the accent for glass fills. Saturation is raised by 22% plus
    /// 0.06 and capped at 1, and value drops to 60%; for example S 0.5, V 1 becomes S 0.67, V 0.6.
    /// </summary>
    public static Color Glass(Color accent)
    {
        var hsv = accent.ToHsv();
        var glass = new HsvColor(1, hsv.H, Math.Min(1, hsv.S * 1.22 + 0.06), hsv.V * 0.6).ToRgb();
        // Only a pale accent's glass is pushed to 4.5:1 against the parsed reference colour; other
        // accents keep the plain result.
        return Pale(accent) ? EnsureContrast(glass, Color.Parse(StringTable.Tm()), 4.5) : glass;
    }

    /// <summary>
    /// Relative points make the gradient span the bounds of whatever control paints with it, top
    /// edge to bottom edge.
    /// </summary>
    public static LinearGradientBrush Vertical(Color top, Color bottom)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        };
        brush.GradientStops.Add(new GradientStop(top, 0));
        brush.GradientStops.Add(new GradientStop(bottom, 1));
        return brush;
    }

    /// <summary>
    /// Same as Vertical but runs from the left edge to the right edge.
    /// </summary>
    public static LinearGradientBrush Horizontal(Color left, Color right)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
        };
        brush.GradientStops.Add(new GradientStop(left, 0));
        brush.GradientStops.Add(new GradientStop(right, 1));
        return brush;
    }

    /// <summary>
    /// A radial gradient centred just above the top edge. It is 1.2 widths wide and reaches `reach`
    /// heights down, so light fades from the top centre into the body colour.
    /// </summary>
    public static IBrush TopLight(Color light, Color body, double reach = 0.7)
    {
        var brush = new RadialGradientBrush
        {
            Center = new RelativePoint(0.5, -0.1, RelativeUnit.Relative),
            GradientOrigin = new RelativePoint(0.5, -0.1, RelativeUnit.Relative),
            RadiusX = new RelativeScalar(1.2, RelativeUnit.Relative),
            RadiusY = new RelativeScalar(reach, RelativeUnit.Relative),
        };
        brush.GradientStops.Add(new GradientStop(light, 0));
        brush.GradientStops.Add(new GradientStop(body, 1));
        return brush;
    }

    /// <summary>
    /// Under palettes without TopLight, the same colour pair falls back to a plain vertical
    /// gradient.
    /// </summary>
    private static IBrush SurfaceBrush(Color top, Color body, double reach = 0.7) =>
        active.TopLight ? TopLight(top, body, reach) : Vertical(top, body);

    /// <summary>
    /// Stops sit at 0, 0.3, 0.66 and 1 and are read at call time, so a brush built before a style
    /// switch keeps the old colours; ApplyBase rebuilds it.
    /// </summary>
    public static LinearGradientBrush SkyBrush()
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        };
        brush.GradientStops.Add(new GradientStop(Sky0, 0));
        brush.GradientStops.Add(new GradientStop(Sky1, 0.3));
        brush.GradientStops.Add(new GradientStop(Sky2, 0.66));
        brush.GradientStops.Add(new GradientStop(Night, 1));
        return brush;
    }

    /// <summary>
    /// Writes every palette-driven resource for the active palette. Each Set call creates a new
    /// SolidColorBrush, so bindings pick up new instances, and many keys deliberately share one
    /// palette colour.
    /// </summary>
    public static void ApplyBase(Application app)
    {
        var resources = app.Resources;

        // The local helper wraps a plain colour in a brush. Gradients and shadows further down are
        // assigned directly instead.
        void Set(string key, Color c) => resources[key] = new SolidColorBrush(c);

        Set(StringTable.TN(), Sky0);
        Set(StringTable.Tn(), Sky1);
        Set(StringTable.TO(), Sky2);
        Set(StringTable.El(), Night);
        Set(StringTable.To(), Night);
        Set(StringTable.GG(), NightGlass);
        Set(StringTable.RJ(), NightGlass);
        Set(StringTable.TP(), NightGlass);
        Set(StringTable.Tp(), NightGlass);
        Set(StringTable.lN(), Menu);
        Set(StringTable.GH(), Card);
        Set(StringTable.TQ(), Card);
        Set(StringTable.Tq(), Field);
        Set(StringTable.Ge(), Surface);
        Set(StringTable.ln(), SurfaceHover);
        Set(StringTable.TR(), SurfaceActive);
        Set(StringTable.Fz(), Field);
        Set(StringTable.iQ(), Track);
        Set(StringTable.Tr(), TrackHover);
        Set(StringTable.EM(), Rim);
        Set(StringTable.TS(), Rim);
        Set(StringTable.fA(), RimStrong);
        Set(StringTable.hJ(), RimStrong);
        Set(StringTable.Ts(), RimHover);
        Set(StringTable.TT(), RimHover);
        Set(StringTable.Tt(), active.TileRim);
        Set(StringTable.TU(), Mix(Rim, RimStrong, 0.45));
        Set(StringTable.Tu(), active.Divider);
        Set(StringTable.fy(), PillGlass);
        Set(StringTable.TV(), PillGlassHover);
        Set(StringTable.fZ(), PillRim);
        Set(StringTable.EJ(), Text);
        Set(StringTable.Tv(), TextBody);
        Set(StringTable.fx(), TextDim);
        Set(StringTable.BW(), TextFaint);
        Set(StringTable.fw(), TextOnPic);
        Set(StringTable.ll(), Good);
        Set(StringTable.hi(), Warn);
        Set(StringTable.dW(), Bad);
        // Status tints: each semantic colour blended into Surface, weakly at 14% and strongly at
        // 40%.
        Set(StringTable.gp(), Mix(Surface, Bad, 0.14));
        Set(StringTable.gQ(), Mix(Surface, Bad, 0.4));
        Set(StringTable.lM(), Mix(Surface, Good, 0.14));
        Set(StringTable.TW(), Mix(Surface, Good, 0.4));
        Set(StringTable.Tw(), Mix(Surface, Warn, 0.14));
        Set(StringTable.TX(), Mix(Surface, Warn, 0.4));
        // SurfaceHover moved 85% toward Bad, close to the full error colour.
        Set(StringTable.Tx(), Mix(SurfaceHover, Bad, 0.85));
        Set(StringTable.TY(), active.Knob);
        Set(StringTable.Ty(), Colors.White);
        Set(StringTable.TZ(), active.SliderKnob);
        Set(StringTable.Tz(), active.TickRim);
        Set(StringTable.tA(), active.ScrollRail);
        Set(StringTable.ta(), active.ScrollRailHover);

        // Gradient and shadow resources are rebuilt from the now-active palette. SurfaceBrush
        // picks a top-lit or vertical card fill according to the palette.
        resources[StringTable.az()] = SkyBrush();
        resources[StringTable.tB()] = SurfaceBrush(CardTop, Card);
        resources[StringTable.tb()] = SurfaceBrush(active.CardHoverTop, active.CardHover);
        resources[StringTable.tC()] = SurfaceBrush(SheetTop, NightGlass, 0.5);
        resources[StringTable.tc()] = Brushes.Transparent;
        resources[StringTable.Iz()] = ShadowCard;
        resources[StringTable.Go()] = ShadowHero;
        resources[StringTable.tD()] = ShadowSheet;
        resources[StringTable.td()] = ShadowMenu;
        resources[StringTable.lm()] = ShadowToast;
        resources[StringTable.tE()] = ShadowTab;
        // These keys reuse the sheet, menu and hover-card shadows under further names.
        resources[StringTable.te()] = ShadowSheet;
        resources[StringTable.tF()] = ShadowMenu;
        resources[StringTable.tf()] = active.ShadowCardHover;

        // Radii are rewritten last, with the stored roundness, so the rung resources take the new
        // palette's Radii through StyleRadius.
        ApplyRoundness(app, roundedCorners, roundnessLevel);
    }

    /// <summary>
    /// Derives every accent-bound resource from one colour. Fills, hovers, glows and ink all mix
    /// with the active palette, so the result depends on which style is live, and ApplyStyle calls
    /// this again after switching.
    /// </summary>
    public static void ApplyAccent(Application app, Color accent)
    {
        // Stored first so ApplyStyle can replay it and Accent can report it.
        lastAccent = accent;

        var classic = Classic;

        var bright = Bright(accent);

        void Set(string key, Color c) => app.Resources[key] = new SolidColorBrush(c);

        // This key and the later raw colour keys hold a Color, not a brush, for resources that
        // expect a colour value.
        app.Resources[StringTable.gs()] = accent;
        Set(StringTable.h(), accent);
        Set(StringTable.tG(), Mix(accent, Colors.White, 0.18));
        Set(StringTable.fX(), bright);
        // Soft washes use the palette's own base colours and weights; under Sky, Soft moves
        // SoftBase 16% toward the accent.
        Set(StringTable.hd(), Mix(active.SoftBase, accent, active.Soft));
        Set(StringTable.tg(), Mix(active.SoftHoverBase, accent, active.SoftHover));
        Set(StringTable.BY(), Mix(active.SoftBase, accent, active.Line));
        Set(StringTable.tH(), Mix(active.SoftBase, accent, active.Faint));

        // Classic tints NightGlass with a whitened accent at about 9% and 12% for the two states.
        // Sky instead tints the card pair and draws it top-lit.
        if (classic)
        {
            var tint = Mix(Colors.White, accent, 0.55);
            app.Resources[StringTable.th()] = Vertical(Mix(NightGlass, tint, 0.094), Mix(NightGlass, Colors.White, 0.016));
            app.Resources[StringTable.tI()] = Vertical(Mix(NightGlass, tint, 0.116), Mix(NightGlass, Colors.White, 0.03));
        }
        else
        {
            app.Resources[StringTable.th()] = TopLight(Mix(CardTop, accent, 0.1), Mix(Card, accent, 0.06));
            app.Resources[StringTable.tI()] = TopLight(Mix(CardTop, accent, 0.14), Mix(Card, accent, 0.09));
        }

        // Classic blends a parsed base colour 85% toward the accent, while Sky uses the accent
        // itself.
        Set(StringTable.ti(), classic ? Mix(Color.Parse(StringTable.tJ()), accent, 0.85) : accent);
        Set(StringTable.tj(), classic ? accent : bright);
        // Picks whichever ink reads better on the raw accent fill.
        Set(StringTable.gn(), OnFill(accent));

        // Pale accents are pushed until they clear 3:1 against their ground.
        var pale = Pale(accent);
        // Only pale accents are pushed to 3:1 against the ground passed in. White counts as a
        // light ground, so EnsureContrast darkens them.
        Color Guard(Color c, Color against) => pale ? EnsureContrast(c, against, 3) : c;

        var white = Colors.White;
        // The fill and its brighter top go through the guard separately. The on-fill ink is chosen
        // against their midpoint, which is roughly what the gradient shows.
        var fill = Guard(accent, white);
        var fillTop = Guard(bright, white);
        Set(StringTable.tK(), fill);
        Set(StringTable.tk(), OnFill(Mix(fillTop, fill, 0.5)));
        app.Resources[StringTable.gO()] = Vertical(fillTop, fill);
        app.Resources[StringTable.tL()] = Vertical(Guard(Mix(bright, Colors.White, 0.12), white), Guard(Mix(accent, Colors.White, 0.12), white));
        app.Resources[StringTable.tl()] = Horizontal(accent, bright);

        // Hover is the accent 30% toward white in Classic and the brighter accent 30% toward white
        // in Sky.
        var hover = classic ? Mix(accent, Colors.White, 0.3) : Mix(bright, Colors.White, 0.3);

        // With PixelGlass on, several keys share one glass gradient instance. Without it, each key
        // gets its own brush and two keys are removed altogether.
        if (PixelGlass)
        {
            var glass = Glass(accent);
            var glassBrush = Vertical(Mix(glass, bright, 0.08), glass);
            app.Resources[StringTable.tM()] = glassBrush;
            app.Resources[StringTable.tm()] = glassBrush;
            app.Resources[StringTable.tN()] = new SolidColorBrush(Mix(accent, bright, 0.55));
            app.Resources[StringTable.tn()] = glassBrush;
            Set(StringTable.tO(), Mix(glass, Colors.Black, 0.14));
            Set(StringTable.to(), Mix(accent, bright, 0.55));
            Set(StringTable.Nm(), Color.Parse(StringTable.Tm()));
            app.Resources[StringTable.tP()] = glassBrush;
            app.Resources[StringTable.tp()] = glassBrush;
            Set(StringTable.tQ(), Mix(accent, bright, 0.55));
            Set(StringTable.tq(), Color.Parse(StringTable.Tm()));
        }
        else
        {
            app.Resources[StringTable.tM()] = Vertical(bright, accent);
            // Removing rather than overwriting means these keys exist in the application resources
            // only while PixelGlass is on.
            app.Resources.Remove(StringTable.tm());
            app.Resources.Remove(StringTable.tN());
            app.Resources[StringTable.tn()] = Vertical(Mix(bright, Colors.White, 0.12), Mix(accent, Colors.White, classic ? 0.12 : 0.1));
            Set(StringTable.tO(), classic ? accent : Mix(accent, Colors.Black, 0.06));
            Set(StringTable.to(), hover);
            // One ink serves both the main accent fill and, under Classic, the second fill set.
            var ink = OnFill(Mix(bright, accent, 0.5));
            Set(StringTable.Nm(), ink);
            if (classic)
            {
                app.Resources[StringTable.tP()] = Vertical(bright, accent);
                app.Resources[StringTable.tp()] = Vertical(Mix(bright, Colors.White, 0.12), Mix(accent, Colors.White, 0.12));
                Set(StringTable.tQ(), hover);
                Set(StringTable.tq(), ink);
            }
            else
            {
                // Under Sky, this fill set is a surface lightly tinted toward the accent, not a
                // solid accent gradient.
                Set(StringTable.tP(), Mix(Surface, accent, 0.16));
                Set(StringTable.tp(), Mix(SurfaceHover, accent, 0.22));
                Set(StringTable.tQ(), Mix(Surface, accent, 0.48));
                Set(StringTable.tq(), bright);
            }
        }

        // Pale accents get a hover built from their contrast-guarded top colour so the hover keeps
        // its darkening; others use the hover above.
        Set(StringTable.tR(), pale ? Mix(fillTop, Colors.White, 0.3) : hover);
        var thumb = classic ? accent : Mix(Surface, accent, 0.7);
        // For a pale accent the thumb is pushed to 3:1 against the palette's SliderKnob. Otherwise
        // Classic uses the raw accent and Sky uses Surface moved 70% toward it.
        Set(StringTable.tr(), pale ? EnsureContrast(accent, active.SliderKnob, 3) : thumb);

        if (classic)
        {
            // Classic uses single centred accent glows, which are stronger when PixelGlass is on.
            app.Resources[StringTable.tS()] = new BoxShadows(new BoxShadow { Blur = RadiusXl, Color = WithAlpha(accent, PixelGlass ? 0.42 : 0.3) });
            app.Resources[StringTable.ts()] = new BoxShadows(new BoxShadow { Blur = 12, Color = WithAlpha(accent, PixelGlass ? 0.32 : 0.2) });
            // Takes the same value just written to the key above.
            app.Resources[StringTable.tT()] = app.Resources[StringTable.tS()];
        }
        else
        {
            // Sky stacks two glows: a downward, inward-spread one and a wider halo. BoxShadows
            // takes the first shadow and then an array of the rest.
            app.Resources[StringTable.tS()] = new BoxShadows(
                new BoxShadow { OffsetY = 6, Blur = RadiusXl, Spread = -6, Color = WithAlpha(accent, PixelGlass ? 0.7 : 0.8) },
                new[] { new BoxShadow { Blur = 22, Spread = -4, Color = WithAlpha(accent, PixelGlass ? 0.35 : 0.45) } });
            app.Resources[StringTable.ts()] = new BoxShadows(new BoxShadow { Blur = RadiusL, Spread = -2, Color = WithAlpha(accent, 0.55) });
            app.Resources[StringTable.tT()] = new BoxShadows(new BoxShadow { Blur = 24, Spread = -4, Color = WithAlpha(accent, 0.55) });
        }

        // These keys are the same under both styles.
        app.Resources[StringTable.tt()] = new BoxShadows(new BoxShadow { Blur = 22, Spread = -6, Color = WithAlpha(accent, 0.8) });
        app.Resources[StringTable.tU()] = accent;
        app.Resources[StringTable.tu()] = Mix(accent, Colors.White, 0.18);
        // The same mix as the Defaults entry for Dark, applied to the current accent rather than
        // the default one.
        app.Resources[StringTable.tV()] = Mix(accent, Colors.Black, 0.2);
        app.Resources[StringTable.tv()] = new SolidColorBrush(accent);
        app.Resources[StringTable.tW()] = new SolidColorBrush(WithAlpha(accent, 0.4));
        app.Resources[StringTable.tw()] = new SolidColorBrush(WithAlpha(accent, 0.4));

        // Raised only after every accent key above has been written.
        AccentApplied?.Invoke();
    }

    /// <summary>
    /// Recomputes all radius resources from the rounding switch and level. Both are stored so
    /// ApplyBase can replay them after a style change.
    /// </summary>
    public static void ApplyRoundness(Application app, bool rounded, double roundness)
    {
        roundedCorners = rounded;
        roundnessLevel = roundness;
        // Rounding off forces a scale of 0, making every corner square; otherwise the level is
        // clamped to 0.4–2.
        roundScale = rounded ? Math.Clamp(roundness, 0.4, 2) : 0;

        // Writes 21 numbered keys from 0 to 20 with corner i × scale; at scale 1.5 the key ending
        // in 10 gets 15.
        for (var i = 0; i <= 20; i++)
            app.Resources[StringTable.tX() + i.ToString()] = new Avalonia.CornerRadius(i * roundScale);

        // Named rungs go through StyleRadius first. Under Classic at scale 1, the RadiusL rung
        // (14) becomes 11, and under Sky it stays 14.
        app.Resources[StringTable.tx()] = new Avalonia.CornerRadius(StyleRadius(RadiusXs) * roundScale);
        app.Resources[StringTable.hD()] = new Avalonia.CornerRadius(StyleRadius(RadiusS) * roundScale);
        app.Resources[StringTable.Gh()] = new Avalonia.CornerRadius(StyleRadius(RadiusM) * roundScale);
        app.Resources[StringTable.IZ()] = new Avalonia.CornerRadius(StyleRadius(RadiusL) * roundScale);
        app.Resources[StringTable.GO()] = new Avalonia.CornerRadius(StyleRadius(RadiusXl) * roundScale);
        // Pills are not scaled: 999 gives a fully rounded end at any ordinary height, and 0 gives
        // square corners when rounding is off.
        app.Resources[StringTable.fz()] = new Avalonia.CornerRadius(rounded ? 999 : 0);

        // Lets code-side paints that cached radii recompute.
        RoundnessApplied?.Invoke();
    }

    public static event Action? RoundnessApplied;

    /// <summary>
    /// Same mapping as the named rung resources for code-behind: the style's rung, then the current
    /// scale. Values that are not rungs are scaled as they are, so 12 at scale 0.5 gives 6.
    /// </summary>
    public static Avalonia.CornerRadius Radius(double r) => new(StyleRadius(r) * roundScale);

    /// <summary>
    /// The same value as Radius, returned as a plain double.
    /// </summary>
    public static double Round(double r) => StyleRadius(r) * roundScale;

    #endregion
}
