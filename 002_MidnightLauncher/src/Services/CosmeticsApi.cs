using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Midnight.Launcher.Services;

/// <summary>One cosmetic as the API reports it.</summary>
public sealed class Cosmetic
{
    public string? AnimationUrl { get; set; }
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string Name { get; set; } = "";
    public string TextureUrl { get; set; } = "";
    public string TextureHash { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// Defaults to "online" when the API omits the field.
    /// </summary>
    public string Availability { get; set; } = "online";
    public DateTime CreatedAt { get; set; }
    public bool Equipped { get; set; }

    /// <summary>Studio artists: copies the code redemption grants.</summary>
    public int Grants { get; set; }

    /// <summary>PARTICLE specs (shape/particle/colors/size).</summary>
    public EffectSpec? Effect { get; set; }

    /// <summary>ARMOR_TRIM specs (pattern + material colors).</summary>
    public TrimSpec? Trim { get; set; }

    /// <summary>CAPE specs: raw geometry/UV object passed straight through.</summary>
    public JsonObject? Model { get; set; }

    /// <summary>Model specs: cape/pet/head.</summary>
    public string? Slot { get; set; }

    /// <summary>Animated model (.geo.json) url, model type only.</summary>
    public string? ModelUrl { get; set; }

    /// <summary>
    /// Null when the item has no crystal price.
    /// </summary>
    public long? Price { get; set; }
    public bool Owned { get; set; }

    /// <summary>Percent off right now (after multipliers), when any.</summary>
    public long? Sale { get; set; }

    public DateTime? LimitedUntil { get; set; }
    public string? LimitedLabel { get; set; }
}

/// <summary>Crystal balance plus the recent ledger.</summary>
public sealed class CrystalsInfo
{
    public long Balance { get; set; }
    /// <summary>
    /// Starts empty rather than null, so callers can enumerate it without a null check.
    /// </summary>
    public List<CrystalChange> History { get; set; } = [];
}

public sealed class CrystalChange
{
    public long Delta { get; set; }
    public string Reason { get; set; } = "";
    public DateTime At { get; set; }
}

/// <summary>GET /shop: the items, bundles, the daily and weekly deals,
/// and the player's gifts left today.</summary>
public sealed class Shop
{
    public long Balance { get; set; }
    public List<Cosmetic> Items { get; set; } = [];
    public List<Bundle> Bundles { get; set; } = [];
    public ShopFeatured? Featured { get; set; }
    public GiftsLeft? Gifts { get; set; }
}

public sealed class ShopFeatured
{
    public FeaturedItems Daily { get; set; } = new();
    public FeaturedItems Weekly { get; set; } = new();
}

public sealed class FeaturedItems
{
    /// <summary>
    /// Cosmetic ids that match Cosmetic.Id in Shop.Items.
    /// </summary>
    public List<string> Items { get; set; } = [];
    public DateTime EndsAt { get; set; }
    /// <summary>
    /// Percent, applied to every id in Items until EndsAt.
    /// </summary>
    public int Discount { get; set; }
}

/// <summary>Daily gift allowance and when the next one becomes available.</summary>
public sealed class GiftsLeft
{
    /// <summary>
    /// Gifts the player can still send today, out of PerDay.
    /// </summary>
    public int Left { get; set; }
    public int PerDay { get; set; }
    public DateTime? NextAt { get; set; }
}

/// <summary>POST /shop/gift: the buyer's post-purchase numbers.</summary>
public sealed class GiftGiven
{
    public long Price { get; set; }
    public long Balance { get; set; }
    public GiftsLeft? Gifts { get; set; }
}

/// <summary>A bundle: several cosmetics for one (discounted) crystal price.</summary>
public sealed class Bundle
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public long Price { get; set; }

    /// <summary>Total worth of the contents at full price.</summary>
    public long? Worth { get; set; }

    /// <summary>
    /// A count, unlike Cosmetic.Owned: how many of the bundle's items the player already has.
    /// </summary>
    public int Owned { get; set; }
    public List<Cosmetic> Items { get; set; } = [];
}

/// <summary>POST /bundles/{id}/purchase result.</summary>
public sealed class BundleBought
{
    public long Balance { get; set; }
    public Bundle? Bundle { get; set; }
}

/// <summary>GET /daily: today's login reward.</summary>
public sealed class Daily
{
    public bool Ready { get; set; }
    public long Streak { get; set; }
    public int Day { get; set; }
    /// <summary>
    /// One entry per day of the cycle; Day selects today's reward.
    /// </summary>
    public List<int> Rewards { get; set; } = [];

    /// <summary>When the next reward resets (Ready means it's already waiting).</summary>
    public DateTime? NextAt { get; set; }
}

/// <summary>POST /daily/claim result.</summary>
public sealed class DailyClaimed
{
    /// <summary>
    /// Crystals this claim added; Balance already includes them.
    /// </summary>
    public int Crystals { get; set; }
    public int Day { get; set; }
    public long Streak { get; set; }
    public long Balance { get; set; }

    /// <summary>Next reward time (UTC).</summary>
    public DateTime? NextAt { get; set; }
}

/// <summary>POST /shop/buy: the purchase plus the player's new balance.</summary>
public sealed class Purchase
{
    public long Balance { get; set; }
    public Cosmetic? Cosmetic { get; set; }
}

/// <summary>POST /shop/redeem: the code's cosmetic plus new balance.</summary>
public sealed class Redeemed
{
    /// <summary>
    /// Crystals granted by the code; Balance already includes them.
    /// </summary>
    public long Crystals { get; set; }
    public Cosmetic? Cosmetic { get; set; }
    public long Balance { get; set; }
}

/// <summary>An artist code: redeeming it grants a cosmetic and crystals.
/// The artist sees how often it was redeemed.</summary>
public sealed class StudioCode
{
    public string Code { get; set; } = "";
    public long Crystals { get; set; }
    public string? CosmeticId { get; set; }
    public string? CosmeticName { get; set; }

    /// <summary>Uses left, null = unlimited.</summary>
    public long? UsesLeft { get; set; }

    /// <summary>
    /// Null means the code never expires.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Times the code has been redeemed so far; it does not count down like UsesLeft.
    /// </summary>
    public long Redeemed { get; set; }
}

/// <summary>Who received crystals, and their balance afterwards.</summary>
public sealed class CrystalsGiven
{
    public string Uuid { get; set; } = "";
    public string Name { get; set; } = "";
    public long Balance { get; set; }
}

/// <summary>Particle-cape model: a small family of shapes the client
/// renders with its own particle system.
/// Color/color2 are only used by particles that accept color.</summary>
public sealed class EffectSpec
{
    /// <summary>
    /// Defaults give a usable three-particle red dust orbit when the API leaves fields out.
    /// </summary>
    public string Shape { get; set; } = "orbit";
    public string Particle { get; set; } = "dust";

    /// <summary>ARGB hex, e.g. "#FFFF2020".</summary>
    public string Color { get; set; } = "#FFFF2020";

    public string? Color2 { get; set; }
    public double Size { get; set; } = 1.0;
    public double Radius { get; set; } = 0.5;
    public double Height { get; set; }
    public int Count { get; set; } = 3;
    public double Speed { get; set; } = 1.0;

    /// <summary>
    /// Shape names the client can render; "dust" also appears among the particle ids, so a field's
    /// meaning depends on whether it is Shape or Particle.
    /// </summary>
    public static readonly string[] Shapes = ["orbit", "aura", "trail", "ring", "dust", "flame"];

    /// <summary>Particle ids the client knows how to spawn.</summary>
    public static readonly string[] Particles =
    [
        "dust", "redstone", "spell_mob", "fireworks_spark", "flame", "smoke",
        "crit", "enchant", "heart", "note", "sonic_boom", "soul", "cloud",
        "witch", "portal", "happy_villager", "angry_villager", "splash",
        "bubble", "dragon_breath", "sculk_soul", "dust_plume", "mycelium",
        "white_ash", "scrape", "dripping_dripstone_water", "falling_spore_blossom",
    ];

    /// <summary>
    /// Derived from Particle, so it is left out of the JSON and never sent back to the API.
    /// </summary>
    [JsonIgnore]
    public bool Colored => Particle == "dust" || Midnight;

    [JsonIgnore]
    public bool Midnight => Particle.StartsWith("midnight_", StringComparison.Ordinal);

    /// <summary>Shallow copy, so edits don't touch the original.</summary>
    public EffectSpec Copy() => (EffectSpec)MemberwiseClone();

    /// <summary>Display name for a particle id: words title-cased; ids with
    /// the "midnight_" prefix lose it and get a "(dust)" suffix.</summary>
    public static string Label(string id)
    {
        var dust = id.StartsWith("midnight_", StringComparison.Ordinal);
        // Strips the 9-character "midnight_" prefix, then title-cases each underscore-separated
        // word; empty words from doubled or edge underscores are kept as-is, so
        // "midnight_soul_fire" becomes "Soul Fire (dust)" and "a__b" becomes "A  B".
        var name = string.Join(' ', (dust ? id[9..] : id).Split('_')
            .Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..]));
        return dust ? name + " (dust)" : name;
    }
}
