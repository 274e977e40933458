namespace MidnightLauncher.Ui;

/// <summary>
/// Keys of the giveaway payload the services send (read by GiveawayBanner). The keys' own text is
/// not in this code: each holds a placeholder made from its name, except CanClaim, whose text the
/// banner spells out itself.
/// </summary>
public static class GiveawaySlot
{
    public const string Active = nameof(Active), Ready = nameof(Ready), Notice = nameof(Notice), CanClaim = "canClaim",
        Claimed = nameof(Claimed), ActiveSlotNumber = nameof(ActiveSlotNumber), CreatorGiveawaySlot = nameof(CreatorGiveawaySlot),
        ClaimStart = nameof(ClaimStart), Prize1 = nameof(Prize1), ActiveRemaining = nameof(ActiveRemaining),
        NotificationTitle = nameof(NotificationTitle), FreshSocialClaims = nameof(FreshSocialClaims),
        ActiveLastStart = nameof(ActiveLastStart), Needs = nameof(Needs), Ends = nameof(Ends), Item = nameof(Item);

    /// <summary>Keys of a prize.</summary>
    public static class ItemReward
    {
        public const string Type = nameof(Type), Amount = nameof(Amount), Rarity = nameof(Rarity);
    }

    /// <summary>Rarity values of an item prize.</summary>
    public static class Rarity
    {
        public const string Common = nameof(Common), Epic = nameof(Epic), Legendary = nameof(Legendary);
    }

    /// <summary>Keys of an item prize's look.</summary>
    public static class AnimationReward
    {
        public const string Name = nameof(Name);
    }
}
