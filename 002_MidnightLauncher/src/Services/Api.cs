/*
 * Declares the exception and the plain data classes for season progress, a season recap and
 * achievements. Every class is mutable through public setters: strings start empty, nested objects
 * that are not nullable start as fresh instances, and lists start empty. Readers therefore need
 * null checks only on properties declared with a question mark. The exception carries a numeric
 * status, a code string and an optional retry-after value alongside its message.
 */
namespace Midnight.Launcher.Services;

/// <summary>
/// The message goes straight to the base Exception; RetryAfter stays null unless a third argument
/// is passed.
/// </summary>
public sealed class ServicesException(int status, string code, string message, int? retryAfter = null) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    public int? RetryAfter { get; } = retryAfter;
}

public sealed class SeasonInfo
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime StartsAt { get; set; }
    public DateTime EndsAt { get; set; }
    public bool Running { get; set; }
    public long Xp { get; set; }
    public int Level { get; set; }
    public long LevelXp { get; set; }
    /// <summary>
    /// These defaults of 500 and 30 hold only until something assigns the properties.
    /// </summary>
    public int XpPerLevel { get; set; } = 500;
    public int MaxLevel { get; set; } = 30;
    public string? Pass { get; set; }
    /// <summary>
    /// Price and Today start as new instances, so reading Price.Crystals or Today.PlayXp cannot hit
    /// a null, while Tasks can be null and must be checked.
    /// </summary>
    public SeasonPrice Price { get; set; } = new();
    public bool PayOpen { get; set; }
    public SeasonToday Today { get; set; } = new();
    public SeasonTasks? Tasks { get; set; }
    public List<SeasonWay> Ways { get; set; } = [];
    public List<SeasonLevel> Levels { get; set; } = [];
}

public sealed class SeasonPrice
{
    public long Crystals { get; set; }
    public long Cents { get; set; }
    /// <summary>
    /// Dollars is kept as text beside Cents; nothing in this class converts one into the other.
    /// </summary>
    public string Dollars { get; set; } = "";
}

public sealed class SeasonToday
{
    public long PlayXp { get; set; }
    public long PlayXpMax { get; set; }
}

public sealed class SeasonWay
{
    public string What { get; set; } = "";
    /// <summary>
    /// Unlike every other Xp in this document, this one is a string rather than a number.
    /// </summary>
    public string Xp { get; set; } = "";
}

public sealed class SeasonLevel
{
    public int Level { get; set; }
    /// <summary>
    /// Free and Premium are both nullable, so a level can have a reward on either track, both or
    /// neither.
    /// </summary>
    public SeasonReward? Free { get; set; }
    public SeasonReward? Premium { get; set; }
}

public sealed class SeasonTasks
{
    public SeasonTask Daily { get; set; } = new();
    public SeasonTask Weekly { get; set; } = new();
}

public sealed class SeasonTask
{
    public long Minutes { get; set; }
    public long Days { get; set; }
    public long Of { get; set; }
    public long Xp { get; set; }
    public bool Done { get; set; }
    public DateTime? EndsAt { get; set; }
}

public sealed class SeasonReward
{
    public long Crystals { get; set; }
    public Cosmetic? Cosmetic { get; set; }
    public bool Given { get; set; }
}

public sealed class SeasonWrapped
{
    public WrappedSeason Season { get; set; } = new();
    /// <summary>
    /// Season and Player always start as instances, but Previous, LongestDay and Duo below may be
    /// null.
    /// </summary>
    public WrappedPrevious? Previous { get; set; }
    public WrappedPlayer Player { get; set; } = new();
    public double Hours { get; set; }
    /// <summary>
    /// TopPercent and PeakHour are nullable ints, so zero and absent are different values here.
    /// </summary>
    public int? TopPercent { get; set; }
    public WrappedDay? LongestDay { get; set; }
    public int? PeakHour { get; set; }
    public List<WrappedServer> Servers { get; set; } = [];
    public long ServerCount { get; set; }
    public WrappedDuo? Duo { get; set; }
    public long Kills { get; set; }
    public long BestStreak { get; set; }
    public long Totems { get; set; }
    public long Crystals { get; set; }
    public long Achievements { get; set; }
    public List<WrappedModule> Modules { get; set; } = [];
}

public sealed class WrappedSeason
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime StartsAt { get; set; }
    public DateTime EndsAt { get; set; }
    public bool Running { get; set; }
    public bool EndingSoon { get; set; }
}

public sealed class WrappedPrevious
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime EndsAt { get; set; }
}

public sealed class WrappedPlayer
{
    public string Uuid { get; set; } = "";
    public string Name { get; set; } = "";
    public int Level { get; set; }
    public WrappedClan? Clan { get; set; }
}

public sealed class WrappedClan
{
    public string Name { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Color { get; set; } = "";
}

public sealed class WrappedDay
{
    public string Date { get; set; } = "";
    public double Hours { get; set; }
}

public sealed class WrappedServer
{
    public string Name { get; set; } = "";
    public double Hours { get; set; }
    public bool Singleplayer { get; set; }
}

public sealed class WrappedDuo
{
    public string Uuid { get; set; } = "";
    public string Name { get; set; } = "";
    public double Hours { get; set; }
    public long Servers { get; set; }
}

public sealed class WrappedModule
{
    public string Name { get; set; } = "";
    public long Uses { get; set; }
}

public sealed class AchievementInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string What { get; set; } = "";
    public int Xp { get; set; }
    /// <summary>
    /// The icon starts as a trophy emoji when no other value is assigned.
    /// </summary>
    public string Icon { get; set; } = "🏆";
    /// <summary>
    /// UnlockedAt and Progress are both nullable and start as null.
    /// </summary>
    public DateTime? UnlockedAt { get; set; }
    public AchievementProgress? Progress { get; set; }
}

public sealed class AchievementProgress
{
    public long Done { get; set; }
    public long Of { get; set; }
}
