/*
 * Computes per-letter ARGB colors for animated name trims, and defines the data shapes for
 * cosmetics, presence, friends, chats, notifications and privacy. TrimSpec.ColorAt holds the only
 * real logic. It parses the hex colors and picks a brightness factor and an RGB value per style
 * from the letter's position and the elapsed time. It then packs that factor times Strength into
 * the alpha byte. Its helpers Cy, Rgb, Mix and Hsv are pure and share no state, and the remaining
 * types are property bags, with Message adding one derived Number.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Midnight.Launcher.Services;

namespace Midnight.Launcher.Services;

/// <summary>The style and colors of an animated trim.</summary>
public sealed class TrimSpec
{
    /// <summary>
    /// Style keys that ColorAt recognizes; any other Style string falls through to the flat default
    /// branch.
    /// </summary>
    public static readonly string[] Styles = { T.TsPlain, T.TsPulse, T.TsLine,
                                               T.TsShimmer, T.TsShift, T.TsFire };
    public string Style { get; set; } = T.TsLine;
    public string Color { get; set; } = T.TsWhite;
    public string? Color2 { get; set; }
    public double Strength { get; set; } = 0.8; // how vivid the effect is, 0..1
    public double Speed { get; set; } = 1.0;    // how fast it animates, relative
    public double Size { get; set; } = 0.4;     // thickness / density, 0..1
    /// <summary>
    /// Every member is a string or a double, so the shallow clone can be edited without touching
    /// the original.
    /// </summary>
    public TrimSpec Copy() => (TrimSpec)MemberwiseClone();

    /// <summary>
    /// An unknown style returns the key itself as its label instead of failing.
    /// </summary>
    public static string Label(string style) => style switch {
        var s when s == T.TsPlain => T.TrimPlainLbl,
        var s when s == T.TsPulse => T.TrimPulseLbl,
        var s when s == T.TsLine => T.TrimLineLbl,
        var s when s == T.TsShimmer => T.TrimShimmerLbl,
        var s when s == T.TsShift => T.TrimShiftLbl,
        var s when s == T.TsFire => T.TrimFireLbl,
        _ => style,
    };

    /// <summary>The color for one letter — h is its position across the
    /// plate (0..1), across its position across the band; seconds is time.
    /// Alpha carries the strength.</summary>
    public uint ColorAt(double h, double across, double seconds)
    {
        // A missing or malformed Color falls back to the fixed color in Rgb, and a null Color2
        // makes the second color white, which the line and shimmer styles blend toward.
        var c1 = Rgb(Color);
        var c2 = Color2 != null ? Rgb(Color2) : 0xFFFFFFu;
        // Speed scales time only, so 2.0 runs every style twice as fast and 0 freezes it.
        var phase = seconds * Speed;
        double f;
        uint rgb = c1;
        switch (Style)
        {
            case var s when s == T.TsPulse:
                // f swings between 0.4 and 1.0, and at Speed 1 one pulse lasts 2π/2.4, about 2.6
                // seconds.
                f = 0.4 + 0.6 * (0.5 + 0.5 * Math.Sin(phase * 2.4));
                break;
            case var s when s == T.TsLine:
            {
                // The 0.08 floor keeps width away from zero, which would otherwise divide by zero
                // two lines below.
                var width = Math.Max(0.08, Size);   // how thick the line is
                var p = 1 + 2 * width;              // the stroke's travel cycle
                // pos runs from -width to 1+width so the stroke starts and ends fully off the
                // plate; with Size 0.4 it sweeps -0.4 to 1.4, once every 1/0.35, about 2.9 seconds
                // at Speed 1.
                var pos = Cy(phase * 0.35) * p - width;
                var bright = Math.Max(0.0, 1.0 - Math.Abs(h - pos) / width);
                // Smoothstep softens the linear falloff: 0.5 stays 0.5, while 0.25 drops to about
                // 0.16.
                bright = bright * bright * (3 - 2 * bright);
                f = 0.2 + 0.8 * bright;
                // Without Color2 the peak only tints 35% of the way toward white.
                rgb = Mix(c1, c2, bright * (Color2 != null ? 1.0 : 0.35));
                break;
            }
            case var s when s == T.TsShimmer:
            {
                // layered sines over band and plate: glitter, not stripes
                var seed = Math.Sin(across * 127.1 + h * 311.7) * 43758.5453 % 1.0;
                // seed is a position-based pseudo-random offset, and because C# % keeps the sign
                // it lies in (-1, 1). A larger Size lowers the frequency: Size 0.4 gives 21
                // radians, about 3.3 waves across the plate.
                var wave = Math.Sin(h * 28 * (1.15 - Size) + phase * 5 + seed * 6.283);
                // Raising the positive half to the 10th power leaves narrow spikes: 0.9 becomes
                // about 0.35 and 0.5 about 0.001.
                var glit = Math.Pow(Math.Max(0, wave), 10);
                f = 0.5 + 0.5 * glit;
                rgb = Mix(c1, c2, glit);
                break;
            }
            // Ignores Color and Color2: the hue comes from position plus time, wrapped by Cy into
            // 0..1, with fixed saturation 0.75 and full value.
            case var s when s == T.TsShift:
            {
                // hue rotating along the plate and over time
                rgb = Hsv(Cy(h * (0.3 + 0.7 * Size) + phase * 0.2), 0.75, 1.0);
                f = 1.0;
                break;
            }
            case var s when s == T.TsFire:
            {
                var w = 0.5 + 0.5 * Math.Sin(phase * 0.9);   // the color-blink
                // With no Color2 the mix is c1 with itself, so only the alpha blinks, between half
                // and full Strength.
                rgb = Mix(c1, Color2 != null ? c2 : c1, w);
                f = 0.5 + 0.5 * w;
                break;
            }
            default:                                                             // plain: flat
                f = 1.0;
                break;
        }
        // Example: Strength 0.8 and f 1.0 give alpha 204; the clamp keeps a Strength above 1 from
        // overflowing the byte.
        var alpha = (uint)Math.Round(Math.Clamp(Strength * f, 0, 1) * 255);
        // The result is laid out as 0xAARRGGBB.
        return (alpha << 24) | (rgb & 0xFFFFFF);
    }

    /// <summary>
    /// Fractional part, in [0,1) even for negative input: Cy(-0.25) is 0.75.
    /// </summary>
    private static double Cy(double x) => x - Math.Floor(x);
    /// <summary>
    /// Accepts only seven characters and parses everything after the first as hex; any other length
    /// or a bad digit yields the fixed fallback color.
    /// </summary>
    private static uint Rgb(string hex) =>
        hex.Length == 7 && uint.TryParse(hex.AsSpan(1), System.Globalization.NumberStyles.HexNumber,
                                         null, out var v) ? v : 0x57D9FF;

    private static uint Mix(uint c1, uint c2, double t)
    {
        uint Ch(int shift)
        {
            var a = (c1 >> shift) & 255;
            var b = (c2 >> shift) & 255;
            // b - a wraps as uint when b < a, and the int cast turns it back into the negative
            // difference: a 200, b 100 and t 0.5 give 150.
            return (uint)Math.Round(a + (int)(b - a) * t) & 255;
        }
        return (Ch(16) << 16) | (Ch(8) << 8) | Ch(0);
    }

    /// <summary>
    /// HSV-to-RGB with h in [0,1), where h*6 picks one of six sectors and the default arm covers
    /// the last. Example h 0, s 0.75, v 1: c is 0.75 and m is 0.25, giving 0xFF4040.
    /// </summary>
    private static uint Hsv(double h, double s, double v)
    {
        var c = v * s;
        var x = c * (1 - Math.Abs((h * 6) % 2 - 1));
        var m = v - c;
        var (r, g, b) = (int)(h * 6) switch {
            0 => (c, x, 0.0), 1 => (x, c, 0.0), 2 => (0.0, c, x),
            3 => (0.0, x, c), 4 => (x, 0.0, c), _ => (c, 0.0, x),
        };
        return ((uint)Math.Round((r + m) * 255) << 16)
             | ((uint)Math.Round((g + m) * 255) << 8)
             | (uint)Math.Round((b + m) * 255);
    }
}

/// <summary>
/// Nullable slots stay null when nothing is set, while Models and Lifts start as empty maps keyed
/// by string.
/// </summary>
public sealed class Equipped
{
    public string? Cape { get; set; }
    public string? Effect { get; set; }
    public string? Trim { get; set; }
    public Dictionary<string, string> Models { get; set; } = new();
    public Dictionary<string, double> Lifts { get; set; } = new();
    public string? Elytra { get; set; }
    public string? Shield { get; set; }
}

/// <summary>
/// Both the Cosmetics list and the Equipped selection are non-null by default.
/// </summary>
public sealed class Library
{
    public List<Cosmetic> Cosmetics { get; set; } = new();
    public Equipped Equipped { get; set; } = new();
}

public sealed class Presence
{
    public string Status { get; set; } = T.PresenceOffline;
    public string? Server { get; set; }
    public DateTime? Since { get; set; }
}

public sealed class Person
{
    public string Uuid { get; set; } = T.NotSet;
    public string Name { get; set; } = T.NotSet;
    public Presence Presence { get; set; } = new();
    /// <summary>
    /// Tag stays null for a person who has none.
    /// </summary>
    public PlayerTag? Tag { get; set; }
}

public sealed class PlayerTag
{
    public string Name { get; set; } = T.NotSet;
    public string Color { get; set; } = T.TagWhite;
    public string? Color2 { get; set; }
    public string? Icon { get; set; }
    public string? Frame { get; set; }
    /// <summary>
    /// Nullable flags keep an unset value apart from an explicit false.
    /// </summary>
    public bool? Bold { get; set; }
    public bool? Shine { get; set; }
    public string? Effect { get; set; }
    public string? IconAt { get; set; }
    public string? Letters { get; set; }
}

public sealed class FriendRequest
{
    public string Uuid { get; set; } = T.NotSet;
    public string Name { get; set; } = T.NotSet;
    public DateTime CreatedAt { get; set; }
}

public sealed class UserRef
{
    public string Uuid { get; set; } = T.NotSet;
    public string Name { get; set; } = T.NotSet;
}

public sealed class FriendsList
{
    public List<Person> Friends { get; set; } = new();
    public List<FriendRequest> Incoming { get; set; } = new();
    public List<FriendRequest> Outgoing { get; set; } = new();
    public List<UserRef> Blocked { get; set; } = new();
}

public sealed class Member
{
    public string Uuid { get; set; } = T.NotSet;
    public string Name { get; set; } = T.NotSet;
    public string Role { get; set; } = T.RoleMember;
}

public sealed class Invite
{
    public string Server { get; set; } = T.NotSet;
}

public sealed class Message
{
    public string Id { get; set; } = T.NotSet;
    public string ConversationId { get; set; } = T.NotSet;
    public UserRef Sender { get; set; } = new();
    public string Body { get; set; } = T.NotSet;
    public string ClientId { get; set; } = T.NotSet;
    public DateTime CreatedAt { get; set; }
    public string Kind { get; set; } = T.KindText;
    public Invite? Invite { get; set; }
    public string State { get; set; } = T.StateSent;
    public bool Pending { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// A non-numeric Id yields 0 instead of throwing; Id "42" gives 42.
    /// </summary>
    public long Number => long.TryParse(Id, out var n) ? n : 0;
}

public sealed class Conversation
{
    public string Id { get; set; } = T.NotSet;
    public string Kind { get; set; } = T.KindDm;
    public bool Clan { get; set; }
    public string? Name { get; set; }
    public List<Member> Members { get; set; } = new();
    public Message? LastMessage { get; set; }
    public int Unread { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class Notification
{
    public string Id { get; set; } = T.NotSet;
    public string Kind { get; set; } = T.NotSet;
    /// <summary>
    /// Data starts as an empty JsonObject, so readers need not check for null unless it is
    /// reassigned.
    /// </summary>
    public JsonObject Data { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public bool Read { get; set; }
}

public sealed class NotificationList
{
    public List<Notification> Notifications { get; set; } = new();
    public int Unread { get; set; }
}

public sealed class PrivacySettings
{
    public string FriendRequests { get; set; } = T.EveryoneSetting;
    public string Messages { get; set; } = T.FriendsSetting;
    public string Invites { get; set; } = T.FriendsSetting;
    public bool ShareServer { get; set; } = true;
    public string Profile { get; set; } = T.EveryoneSetting;
}
