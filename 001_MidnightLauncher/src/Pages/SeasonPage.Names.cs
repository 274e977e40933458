/*
 * Keeps the season page's fixed text and layout values in private nested classes, so only
 * SeasonPage reads them. Strings, Cols and Radius hold compile-time constants, which the compiler
 * copies into each place that uses them. CosmeticType instead reads its names from StringTable
 * once, when the class is first used, and keeps them in static readonly fields. Format strings
 * mark the places to be filled with numbered braces for string.Format.
 */
using Resources;

namespace MidnightLauncher.Pages;

public sealed partial class SeasonPage
{
    /// <summary>
    /// The season page's words, which the first commit names but does not ship. As the README's "Stand-ins" says, each
    /// holds what its name states: a label its words, a format its words with the places its callers fill, the
    /// number format, separator and empty text what they name.
    /// </summary>
    private static class Strings
    {
        public const string Caravan_KindSkin = "Caravan kind skin";
        public const string Cosmetics_Cape = "Cosmetics cape";
        public const string Cosmetics_Elytra = "Cosmetics elytra";
        public const string Cosmetics_Free = "Cosmetics free";
        public const string Cosmetics_Head = "Cosmetics head";
        public const string Cosmetics_Pass = "Cosmetics pass";
        public const string Profile_Icon_StatWins = "Profile icon stat wins";
        public const string Season_Achievements = "Season achievements";
        public const string Season_AndCrystals = "Season and crystals";
        public const string Season_BoughtPrefix = "Season bought prefix";
        public const string Season_BoughtSuffix = "Season bought suffix";
        public const string Season_Buy = "Season buy";
        public const string Season_BuyPassTooltipPrefix = "Season buy pass tooltip prefix";
        public const string Season_Crystals_Symbol = "Season crystals symbol";
        public const string Season_Daily = "Season daily";
        public const string Season_Done = "Season done";
        public const string Season_Earned = "Season earned";
        public const string Season_Ends = "Season ends";
        /// <summary>
        /// Filled by string.Format with one argument: string.Format(Season_FreeGoalNextInDays, 3)
        /// yields the text with 3 put where {0} stands.
        /// </summary>
        public const string Season_FreeGoalNextInDays = "Season free goal next in days {0}";
        /// <summary>
        /// Unlike the days form, this one has no placeholder, so passing it an argument to
        /// string.Format changes nothing in its output.
        /// </summary>
        public const string Season_FreeGoalNextInHours = "Season free goal next in hours";
        public const string Season_GivenNow = "Season given now";
        public const string Season_HowToEarn = "Season how to earn";
        public const string Season_IncludedInPass = "Season included in pass";
        public const string Season_LevelShort = "Season level short";
        public const string Season_Levels = "Season levels";
        public const string Season_LoadFailed = "Season load failed";
        public const string Season_Loading = "Season loading";
        public const string Season_Maxed = "Season maxed";
        public const string Season_NoPerks = "Season no perks";
        public const string Season_NoServer = "Season no server";
        public const string Season_None_Neutral = "";
        /// <summary>
        /// A standard .NET numeric format with group separators and no decimals, so 12345.6 formats
        /// as 12,346 under an English culture.
        /// </summary>
        public const string Season_NumberFormat = "N0";
        public const string Season_Of = "Season of {0}";
        public const string Season_Open = "Season open";
        public const string Season_PassOwned = "Season pass owned";
        public const string Season_PassShown = "Season pass shown";
        public const string Season_PassTitle = "Season pass title";
        public const string Season_PassTitleSuffix = "Season pass title suffix";
        public const string Season_PayIn = "Season pay in";
        public const string Season_PayInTooltip = "Season pay in tooltip";
        public const string Season_PayOpened = "Season pay opened";
        public const string Season_PayTransportFailure = "Season pay transport failure";
        public const string Season_PerkCosmetic = "Season perk cosmetic";
        public const string Season_PerkCosmetics = "Season perk cosmetics {0}";
        public const string Season_Premium = "Season premium";
        public const string Season_QuotaResets = "Season quota resets {0}";
        public const string Season_RetryTooltip = "Season retry tooltip";
        public const string Season_Rewards = "Season rewards";
        /// <summary>
        /// The spaces sit inside the constant, so joining parts with it needs no extra padding: "A"
        /// and "B" become "A · B".
        /// </summary>
        public const string Season_Separator = " · ";
        public const string Season_Shield = "Season shield";
        public const string Season_TaskAllDone = "Season task all done";
        public const string Season_TaskEnded = "Season task ended";
        public const string Season_TaskEndsInDays = "Season task ends in days {0}";
        public const string Season_TaskEndsTomorrow = "Season task ends tomorrow";
        public const string Season_Tasks = "Season tasks";
        public const string Season_Title = "Season title";
        public const string Season_Trim = "Season trim";
        public const string Season_WayPlaytimeMatch = "Season way playtime match";
        public const string Season_WayWinMatch_Wins = "Season way win match wins";
        public const string Season_Way_SpeedrunMatch = "Season way speedrun match";
        public const string Season_Weekly = "Season weekly";
        /// <summary>
        /// Takes two arguments in order, the first filling {0} and the second {1}; a string.Format
        /// call with only one argument throws FormatException.
        /// </summary>
        public const string Season_WeeklyGoal = "Season weekly goal {0} {1}";
        public const string Season_XpOfCap = "Season xp of cap";
        public const string Shell_Connect = "Shell connect";
        public const string Shell_Offline = "Shell offline";
        public const string Shell_Retry = "Shell retry";
        public const string Speedrun_Title = "Speedrun title";
        public const string Wrapped_ButtonSuffix = "Wrapped button suffix";
        public const string Wrapped_Tooltip = "Wrapped tooltip";
    }

    /// <summary>Column and row specs, by the children each grid holds.</summary>
    private static class Cols
    {
        /// <summary>
        /// Each value is an Avalonia track list read left to right. Hero puts the star between two
        /// Auto tracks, so the middle takes the width its sides leave; Halves splits the width
        /// equally, 400 units giving 200 each.
        /// </summary>
        public const string Star = "*,Auto", Auto = "Auto,*", Hero = "Auto,*,Auto", Halves = "*,*", BarRow = "*,Auto,Auto";
    }

    /// <summary>The resource key of the hero card's corner radius.</summary>
    private static class Radius
    {
        /// <summary>
        /// The name of a resource key, not a radius value itself; the number comes from whatever
        /// resource the lookup finds under this key.
        /// </summary>
        public const string HeroShell = "HeroShell";
    }

    /// <summary>The cosmetic types a reward can be, by the names the rest of the app gives them.</summary>
    private static class CosmeticType
    {
        /// <summary>
        /// Being static readonly, these are read from StringTable once, at the class's first use,
        /// and keep that value afterwards, unlike the InstancesText properties that call the table
        /// on each read.
        /// </summary>
        public static readonly string Skin = StringTable.Hu(), Trim = StringTable.HV(), Head = StringTable.mI(),
            Elytra = StringTable.gv(), Shield = StringTable.Be();
    }
}
