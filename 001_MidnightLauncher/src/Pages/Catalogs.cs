/*
 * Supplies the home page's names as static properties, grouped by use: display words and date
 * formats, icon names, colour and role keys, layer and radius keys, style classes and native icon
 * names. Each property returns a fixed string on every call, and Key returns its argument
 * unchanged, so a resource lookup uses exactly the name given. Because these are properties and
 * not constants, none can appear where C# demands a compile-time constant, such as a switch case
 * label.
 */
namespace MidnightLauncher.Pages;

/// <summary>
/// The home page's names (read there through <c>using static</c>): its words, and the style classes,
/// icon names and resource keys its cards use. None is hidden text: a label is its own words, a class,
/// icon or key its name, a format the plainest one that formats what its caller gives it.
/// </summary>
public static class Catalogs
{
    /// <summary>A resource key for a colour or radius name.</summary>
    public static string Key(string name) => name;

    public static class Strings
    {
        public static string BackgroundSet => "Background set";
        public static string Client => "Client";
        public static string DailyClaim => "Daily claim";
        public static string DailyDay => "Daily day";
        public static string DailyDayOf => "Daily day of";
        public static string DailyHeader => "Daily header";
        public static string FavoriteCopyAddress => "Favorite copy address";
        public static string FavoriteJoin => "Favorite join";
        public static string FavoriteRemove => "Favorite remove";
        /// <summary>
        /// These are .NET custom date formats: 'MMM' is the culture's abbreviated month name and
        /// 'd' is the day without a leading zero; the year form adds a comma and the four-digit
        /// year.
        /// </summary>
        public static string FmtDate => "MMM d";
        public static string FmtDateYear => "MMM d, yyyy";
        public static string FriendsAll => "Friends all";
        public static string FriendsBanned => "Friends banned";
        public static string FriendsConnected => "Friends connected";
        public static string FriendsConnecting => "Friends connecting";
        public static string FriendsIdle => "Friends idle";
        public static string FriendsIdleHours => "Friends idle hours";
        public static string FriendsIdleMinutes => "Friends idle minutes";
        public static string FriendsIdleSince => "Friends idle since";
        public static string FriendsJoin => "Friends join";
        public static string FriendsJoinTip => "Friends join tip";
        public static string FriendsNone => "Friends none";
        public static string FriendsNoneOnline => "Friends none online";
        public static string FriendsNotConfigured => "Friends not configured";
        public static string FriendsOffline => "Friends offline";
        public static string FriendsServer => "Friends server";
        public static string FriendsSignedOut => "Friends signed out";
        public static string FriendsTitle => "Friends title";
        public static string Game => "Game";
        /// <summary>
        /// Gb starts with a space, so appending it to a formatted size leaves a gap between the
        /// number and the unit.
        /// </summary>
        public static string Gb => " GB";
        public static string NewsNoNews => "News no news";
        public static string NewsNotConfigured => "News not configured";
        public static string NewsRetry => "News retry";
        public static string NoMods => "No mods";
        public static string Or => "Or";
        public static string PresenceOffline => "Presence offline";
    }

    public static class Bedrock
    {
        /// <summary>
        /// This nested class shares its simple name with MidnightLauncher.Glyphs, but its icon
        /// names are capitalised words, so which one an unqualified Glyphs means depends on the
        /// scope it is written in.
        /// </summary>
        public static class Glyphs
        {
            public static string Copy => "Copy";
            public static string Crown => "Crown";
            public static string Gift => "Gift";
            public static string Play => "Play";
            public static string Refresh => "Refresh";
            public static string Server => "Server";
            public static string Trash => "Trash";
        }
    }

    public static class Hues
    {
        public static string Bluemoji => "Bluemoji";
        public static string BluemojiGlow => "BluemojiGlow";
        /// <summary>
        /// Hues.Danger and Role.Danger, like the two Muted members, return the same string, so both
        /// groups name the same key.
        /// </summary>
        public static string Danger => "Danger";
        public static string Idle => "Idle";
        public static string Muted => "Muted";
        public static string Presence => "Presence";
    }

    public static class Role
    {
        public static string Accent => "Accent";
        public static string Body => "Body";
        public static string Danger => "Danger";
        public static string Flat => "Flat";
        public static string ListItem => "ListItem";
        public static string Muted => "Muted";
        public static string Title => "Title";
    }

    public static class Layers
    {
        public static string Surface => "Surface";
        public static string Card => "Card";

        public static class Radius
        {
            /// <summary>
            /// The key is 'RadiusMd', not 'Md': the value spells out the prefix that the member
            /// path expresses by nesting.
            /// </summary>
            public static string Md => "RadiusMd";
        }
    }

    public static class S
    {
        public static string Body => "Body";
        public static string Caption => "Caption";
        public static string Current => "Current";
        public static string Footnote => "Footnote";
        public static string Ghost => "Ghost";
        public static string ItemName => "ItemName";
        public static string MenuItem => "MenuItem";
        public static string N36Semibold => "N36Semibold";
        public static string PlayBtn => "PlayBtn";
        public static string Primary => "Primary";
        public static string Secondary => "Secondary";
    }

    public static class NativeIcons
    {
        public static string Play => "Play";
        public static string Plus => "Plus";
        public static string Trash => "Trash";
    }
}
