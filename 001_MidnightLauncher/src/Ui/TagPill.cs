/*
 * Builds the small colored tag chips shown beside player names, as Avalonia Border controls. Each
 * Make overload normalizes its input into a Look record, filling unset fields with defaults, and
 * then hands it to Make(Look). Make(Look) builds the text, the bracket and icon glyphs, and the
 * badge fill. Stops then computes the text gradient for the chosen effect at a point in time.
 * Animated effects redraw through a timer that runs only while the chip is in the visual tree.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MidnightLauncher.Design;
using Midnight.Launcher.Services;

namespace MidnightLauncher.Ui;

/// Chip theme data: name / color / color2 / icon / frame plus icon placement,
/// letters (upper∣small∣title) and an animated effect — none, shine (a traveling
/// light band), gradient (animated between the colors), rainbow (animated hue
/// cycle) or prismatic (a traveling white wash).
public static class TagPill
{
    /// <summary>
    /// Immutable description of one chip. The defaults give an uppercase, bold badge with no icon
    /// and no animation.
    /// </summary>
    public sealed record Look(
        string Name, string Color, string? Color2 = null, string? Icon = null,
        string Frame = "badge", bool Bold = true,
        string Effect = "none", string IconAt = "before",
        string Letters = "upper");

    /// Small-caps letters (ᴀʙᴄ) for the tag text.
    private const string Latin = "abcdefghijklmnopqrstuvwxyz";
    /// <summary>
    /// Indexed in parallel with Latin, so the glyph at position i replaces the letter at position
    /// i.
    /// </summary>
    private const string SmallCapsGlyphs = "ᴀʙᴄᴅᴇꜰɢʜɪᴊᴋʟᴍɴᴏᴘǫʀꜱᴛᴜᴠᴡxʏᴢ";

    public static Border Make(string name, string hex) => Make(new Look(name, hex));

    /// <summary>
    /// When Effect is unset, a true Shine flag selects the shine effect and anything else selects
    /// none.
    /// </summary>
    public static Border Make(PlayerTag tag) => Make(new Look(
        tag.Name, tag.Color, tag.Color2, tag.Icon,
        tag.Frame ?? Tokens.FrameBadge,
        tag.Bold ?? true,
        tag.Effect ?? (tag.Shine == true ? Tokens.EffectShine : Tokens.EffectNone),
        tag.IconAt ?? Tokens.IconAtBefore,
        tag.Letters ?? Tokens.LettersUpper));

    /// From a profile's tag node.
    public static Border Make(JsonNode? tag) => Make(new Look(
        S(tag, Tokens.KName) ?? "",
        S(tag, Tokens.KColor) ?? Tokens.ColorDefault,
        S(tag, Tokens.KColor2),
        S(tag, Tokens.KIcon),
        S(tag, Tokens.KFrame) ?? Tokens.FrameBadge,
        Bold: (tag?[Tokens.KBold] as JsonValue) is JsonValue b && b.TryGetValue<bool>(out var bold) ? bold : true,
        Effect: S(tag, Tokens.KEffect) ?? ((tag?[Tokens.EffectShine] as JsonValue) is JsonValue sh && sh.TryGetValue<bool>(out bool shn) && shn ? Tokens.EffectShine : Tokens.EffectNone),
        IconAt: S(tag, Tokens.KIconAt) ?? Tokens.IconAtBefore,
        Letters: S(tag, Tokens.KLetters) ?? Tokens.LettersUpper));

    public static Border Make(string name, string hex, string? hex2, string? icon, string frame, bool bold)
        => Make(new Look(name, hex, hex2, icon, frame, bold));

    /// The tag WORD as displayed — its letter mode (as typed / small caps /
    /// UPPERCASE) with the brackets of the bracketed frames.
    public static string Word(string name, string letters, string frame) {
        // Title mode keeps the name exactly as typed, small mode maps it to small caps, and every
        // other mode uppercases it.
        string core = letters == Tokens.LettersTitle ? name
            : letters == Tokens.LettersSmall ? SmallCaps(name)
            : name.ToUpperInvariant();
        return frame switch {
            Tokens.FrameAngle   => Tokens.AngleL + core + Tokens.AngleR,
            Tokens.FrameBadgeSq => Tokens.SqL + core + Tokens.SqR,
            Tokens.FrameBadgeCu => Tokens.CurlyL + core + Tokens.CurlyR,
            _ => core,
        };
    }

    /// Convert lowercase-ish text into small capitals (ᴀʙᴄ); anything that has no
    /// small-cap glyph passes through unchanged.
    public static string SmallCaps(string s) => new(
        System.Linq.Enumerable.Select(s, static c =>
        {
            // Case is folded first, so "Ab1" becomes "ᴀʙ1": both letters map and the digit passes
            // through unchanged.
            int i = Latin.IndexOf(char.ToLowerInvariant(c));
            return i >= 0 ? SmallCapsGlyphs[i] : c;
        }).ToArray());

    public static Border Make(Look look)
    {
        object? resource = null;
        // An unparsable primary color falls back to white. The second color falls back to the
        // primary, which gives a flat single-tone gradient.
        var rainbow = Color.TryParse(look.Color, out var c1) ? c1 : Colors.White;
        var legend = look.Color2 != null && Color.TryParse(look.Color2, out var c2) ? c2 : rainbow;
        // Each color lifted 15% toward white for the text:
        Color top = App.Mix(rainbow, Colors.White, 0.15), bot = App.Mix(legend, Colors.White, 0.15);

        // Ambient surface for the frame-ring gap: the current surface resource,
        // else the design surface.
        var surface = Application.Current?.TryGetResource(Tokens.CurrentSurfaceKey, null, out resource) == true
            && resource is ISolidColorBrush surfaceBrush ? surfaceBrush.Color : Tokens.Surface;

        // The brackets are not baked into this text. They are added below as separate glyphs
        // painted with the end colors.
        var t = Ui.Text(Word(look.Name, look.Letters, Tokens.NowrapEnd), new[] { Tokens.LettersSmall });
        var (leading, trailing2) = look.Frame switch
        {
            Tokens.FrameAngle   => (Tokens.AngleL, Tokens.AngleR),
            Tokens.FrameBadgeSq => (Tokens.SqL, Tokens.SqR),
            Tokens.FrameBadgeCu => (Tokens.CurlyL, Tokens.CurlyR),
            _ => ("", ""),
        };
        t.FontWeight = look.Bold ? FontWeight.Bold : FontWeight.SemiBold;
        var grad = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
        };
        t.Foreground = grad;
        var icon = new SolidColorBrush(top);
        var iconB = new SolidColorBrush(bot);
        // The two glyph brushes track the first and last gradient stops, so brackets and icons
        // match the ends of the text as it animates.
        void UpdateGradient(double secs)
        {
            grad.GradientStops = Stops(look.Effect, top, bot, secs);
            icon.Color = grad.GradientStops[0].Color;
            iconB.Color = grad.GradientStops[^1].Color;
        }
        // Paints the time-zero frame. With reduced motion or no effect, this is the only frame the
        // chip ever shows.
        UpdateGradient(0);

        Control content = t;
        // An icon goes before the text for any IconAt value other than after. It goes after the
        // text for after or both, so both places it on each side.
        bool trailing = !string.IsNullOrEmpty(look.Icon) && look.IconAt != Tokens.IconAtAfter;
        bool extra = !string.IsNullOrEmpty(look.Icon) && (look.IconAt == Tokens.IconAtAfter || look.IconAt == Tokens.IconAtBoth);
        // A row is built only when there are extra glyphs. Otherwise the bare text block is the
        // whole content.
        if (trailing || extra || leading.Length > 0)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            if (leading.Length > 0)
                row.Children.Add(Emoji(leading, icon, look.Bold, leading == Tokens.AngleL));
            if (trailing)
                row.Children.Add(Emoji(look.Icon!, icon));
            row.Children.Add(t);
            if (extra)
                row.Children.Add(Emoji(look.Icon!, iconB));
            if (trailing2.Length > 0)
                row.Children.Add(Emoji(trailing2, iconB, look.Bold, trailing2 == Tokens.AngleR));
            // Centers glyphs of different fonts and weights on one line.
            foreach (Control c in row.Children) c.VerticalAlignment = VerticalAlignment.Center;
            content = row;
        }

        // Only the plain badge frame gets a tone fill and ring.
        bool tone = look.Frame == Tokens.FrameBadge;
        // Unframed chips get no horizontal padding, because their brackets already frame the word.
        var pill = new Border
        {
            Child = content,
            Padding = tone ? new Thickness(7, 1) : new Thickness(0, 1),
            CornerRadius = Tokens.Radius(5),
            // no tone behind the other frames — they read against the surface
            Background = tone ? new SolidColorBrush(App.Mix(surface, rainbow, 0.18)) : Brushes.Transparent,
            BorderBrush = tone ? new SolidColorBrush(App.Mix(surface, rainbow, 0.50)) : Brushes.Transparent,
            BorderThickness = new Thickness(tone ? 1 : 0),
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Animated gradient — refreshed by a 50ms timer while the pill is in the tree.
        if ((look.Effect == Tokens.EffectShine || look.Effect == Tokens.EffectGradient ||
             look.Effect == Tokens.EffectRainbow || look.Effect == Tokens.EffectPrism) && !App.ReduceMotion)
        {
            DispatcherTimer? clk = null;
            pill.AttachedToVisualTree += (_, _) =>
            {
                // The timer is created on the first attach and reused on later re-attaches. Using
                // TickCount64 means all chips with the same effect animate in phase.
                clk ??= new DispatcherTimer(TimeSpan.FromMilliseconds(50), DispatcherPriority.Background,
                    (_, _) => UpdateGradient(Environment.TickCount64 / 1000.0));
                clk.Start();
            };
            // Stopping on detach keeps off-screen chips from redrawing every 50ms.
            pill.DetachedFromVisualTree += (_, _) => clk?.Stop();
        }
        return pill;
    }

    /// <summary>
    /// Bracket glyphs use the text's weight.
    /// </summary>
    private static TextBlock Emoji(string s, IBrush paint, bool bold, bool bang = false)
    {
        var tb = Ui.Text(s, new[] { Tokens.LettersSmall });
        tb.Foreground = paint;
        tb.FontWeight = bold ? FontWeight.Bold : FontWeight.SemiBold;
        if (bang)
            tb.Margin = s == Tokens.AngleL ? new Thickness(0, 0, -3, 0) : new Thickness(-3, 0, 0, 0);
        return tb;
    }

    /// <summary>
    /// Icon glyphs switch to the emoji font on Windows only.
    /// </summary>
    private static TextBlock Emoji(string s, IBrush paint)
    {
        var tb = Ui.Text(s, new[] { Tokens.LettersSmall });
        tb.Foreground = paint;
        if (OperatingSystem.IsWindows())
            tb.FontFamily = new FontFamily(Tokens.EmojiFont);
        return tb;
    }

    // Gradient stops of each effect at time t (seconds).

    private static GradientStops Stops(string effect, Color a, Color b, double t)
    {
        var s = new GradientStops();
        switch (effect)
        {
            case Tokens.EffectRainbow:
                // Seven stops span hues 0 to 300, and the whole band rotates 90 degrees per
                // second. At t = 0 the stops sit at hues 0, 50, 100 and so on, placed at offsets
                // 0, 1/6 and onward to 1.
                for (int i = 0; i <= 6; i++)
                    s.Add(new GradientStop(
                        Hue((i / 6.0 * 300.0 + t * 90.0) % 360.0),
                        i / 6.0));
                break;
            case Tokens.EffectGradient:
                // oscillates BETWEEN the two colors
                double u = (Math.Sin(t * 2.2) + 1) / 2;
                s.Add(new GradientStop(App.Mix(a, b, u), 0));
                s.Add(new GradientStop(App.Mix(b, a, u), 1));
                break;
            case Tokens.EffectPrism:
                // a white wash traveling across
                double w = (Math.Sin(t * 3.4) + 1) / 2 * 0.4;
                s.Add(new GradientStop(App.Mix(a, Colors.White, w), 0));
                s.Add(new GradientStop(App.Mix(b, Colors.White, w), 1));
                break;
            case Tokens.EffectShine:
                // one light band gliding across a two-tone gradient
                double bp = (t % 2.0) / 2.0 * 1.6 - 0.3;
                s.Add(new GradientStop(a, 0));
                foreach (var (at, peak) in new[] { (bp - 0.14, 0d), (bp, 0.7), (bp + 0.14, 0d) })
                {
                    // Stops that fall outside the open range (0, 1) are skipped, so the band
                    // slides in and out at the edges instead of crowding the end stops.
                    if (at <= 0 || at >= 1) continue;
                    // The band is tinted from the underlying two-tone blend at its own position,
                    // so it does not jump in color.
                    var bg = App.Mix(a, b, at);
                    s.Add(new GradientStop(App.Mix(bg, Colors.White, peak), at));
                }
                s.Add(new GradientStop(b, 1));
                break;
            default: // none — a plain two-tone gradient
                s.Add(new GradientStop(a, 0));
                s.Add(new GradientStop(b, 1));
                break;
        }
        return s;
    }

    /// HSV(h, 62%, 100%) → Color.
    private static Color Hue(double h)
    {
        double sat = 0.62, v = 1.0;
        // Standard HSV conversion with saturation 0.62 and value 1. For example, h = 0 gives c =
        // 0.62, x = 0 and m = 0.38, which yields RGB (255, 97, 97).
        double c = v * sat, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - c;
        (double rr, double gg, double bb) = ((int)(h / 60)) switch
        {
            0 => (c, x, 0.0),
            1 => (x, c, 0.0),
            2 => (0.0, c, x),
            3 => (0.0, x, c),
            4 => (x, 0.0, c),
            _ => (c, 0.0, x),
        };
        return Color.FromRgb((byte)Math.Round((rr + m) * 255), (byte)Math.Round((gg + m) * 255), (byte)Math.Round((bb + m) * 255));
    }

    /// <summary>
    /// Returns null for a missing node or key, and for any value that is not a string, such as a
    /// number or boolean.
    /// </summary>
    private static string? S(JsonNode? t, string key) => (t?[key] as JsonValue) is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
