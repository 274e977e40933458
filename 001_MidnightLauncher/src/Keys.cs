/*
 * Holds the launcher's fixed names as constants in small static classes: page and navigation keys,
 * icon names, style classes, resource keys, grid track specs, start-up flags, and the words shown
 * in the main and sign-in windows. Most members are compile-time constants. The few taken from
 * StringTable are static readonly fields, filled when their class is first initialized. Tr.Say is
 * the text lookup, and it returns any key other than a layout key unchanged, so each word constant
 * here is also the text the user sees. Some classes alias K's values, so their keys cannot drift
 * apart.
 */
using Resources;

namespace MidnightLauncher;

/// <summary>The main window's names: page keys, icon names, style classes, resource keys, grid specs, toast kinds.</summary>
public static class K
{
    public const string Accent = "Accent";
    public const string Account = "account";
    public const string AccountsPanel = "accounts";
    public const string BorderColor = "BorderColor";
    public const string Browse = "browse";
    /// <summary>
    /// ChevronClosed and ChevronOpen are transform strings rather than names: a closed chevron sits
    /// at 0 degrees, and an open one turns 180 degrees to point the other way.
    /// </summary>
    public const string ChevronClosed = "rotate(0deg)";
    public const string ChevronDown = "chevron-down";
    public const string ChevronOpen = "rotate(180deg)";
    public const string Clear = "clear";
    public const string Close = "close";
    public const string CloseButton = "close-button";
    public const string Compact = "compact";
    public const string Cosmetics = "cosmetics";
    public const string DevVersion = "dev";
    public const string Dim = "dim";
    public const string Drawer = "drawer";
    public const string Empty = "";
    /// <summary>
    /// Error, Info and Selected come from StringTable calls, which a const cannot hold, so they are
    /// static readonly and get their values when K is first initialized; unlike the const members,
    /// they cannot be used as switch case labels or attribute arguments.
    /// </summary>
    public static readonly string Error = StringTable.Bl();
    /// <summary>
    /// FillAuto and ThreeTracks are grid track lists. FillAuto gives the first track the remaining
    /// space and sizes the second to its content. ThreeTracks puts a star track between two
    /// content-sized ones, so the middle element stretches while its neighbours keep their natural
    /// size.
    /// </summary>
    public const string FillAuto = "*,Auto";
    public const string Friends = "friends";
    public const string Ghost = "ghost";
    public const string Giveaway = "giveaway";
    public const string Heading = "heading";
    public const string Home = "home";
    public const string IconTint = "IconTint";
    public static readonly string Info = StringTable.ao();
    public const string Instances = "instances";
    public const string InstancesIcon = "instances-icon";
    /// <summary>
    /// An avares URI addresses a resource compiled into the named assembly, here Assets/logo.png
    /// inside MidnightLauncher; renaming that assembly or moving the file breaks the logo load.
    /// </summary>
    public const string LogoAsset = "avares://MidnightLauncher/Assets/logo.png";
    public const string Maximize = "maximize";
    public const string Minimize = "minimize";
    public const string More = "more";
    public const string Nav = "nav";
    public const string Notice = "notice";
    public const string NoticeRow = "notice-row";
    public const string NotificationsPanel = "notifications";
    public const string People = "people";
    public const string Profiles = "profiles";
    public const string Restore = "restore";
    public const string Ribbon = "ribbon";
    public const string RoleWideHd = "wide";
    public const string Search = "search";
    public const string Season = "season";
    public const string Secondary = "secondary";
    public static readonly string Selected = StringTable.ES();
    public const string Server = "server";
    public const string Servers = "servers";
    public const string ServersIcon = "servers-icon";
    public const string Settings = "settings";
    public const string SettingsIcon = "settings-icon";
    public const string Skin = "skin";
    public const string SkinIcon = "skin-icon";
    public const string Small = "small";
    /// <summary>
    /// '+tnum' switches on the OpenType tabular-figures feature, so every digit takes the same
    /// width and changing numbers do not shift the text beside them.
    /// </summary>
    public const string TabularNumbers = "+tnum";
    public const string ThreeTracks = "Auto,*,Auto";
    public const string Trophy = "trophy";
    public const string Unread = "unread";
    public const string Update = "update";
    public const string UpdateButton = "update-button";
    public const string Users = "users";
    public const string Wardrobe = "wardrobe";
    public const string WindowBg = "WindowBg";
    public const string WindowButton = "window-button";
}

/// <summary>The main window's words.</summary>
public static class TKeys
{
    public const string AccountTipSuffix = "Account tip suffix";
    public const string AddAccount = "Add account";
    public const string AppName = "Midnight Launcher";
    public const string Browse = "Browse";
    public const string BrowseTip = "Browse tip";
    public const string ClearAll = "Clear all";
    public const string Close = "Close";
    public const string ControlWindowTip = "Control window tip";
    public const string Cosmetics = "Cosmetics";
    public const string CosmeticsTip = "Cosmetics tip";
    public const string Dismiss = "Dismiss";
    public const string Friends = "Friends";
    public const string FriendsTip = "Friends tip";
    public const string FriendsTipPrefix = "Friends tip prefix";
    public const string FriendsTipSuffix = "Friends tip suffix";
    public const string Giveaway = "Giveaway";
    public const string Home = "Home";
    public const string Instances = "Instances";
    public const string Maximize = "Maximize";
    public const string Minimize = "Minimize";
    public const string MinimizedToTray = "Minimized to tray";
    /// <summary>
    /// ModSeparator, PortableSuffix, Percent and VersionPrefix are pieces joined to other text, so
    /// their spaces and symbols are part of the value: appending PortableSuffix adds ' (portable)'
    /// directly after the last character, with the space already included.
    /// </summary>
    public const string ModSeparator = " · ";
    public const string More = "More";
    public const string NoAccount = "No account";
    public const string NoNotices = "No notices";
    public const string NoNoticesText = "No notices text";
    public const string Notifications = "Notifications";
    public const string Open = "Open";
    public const string Percent = "%";
    public const string PortableSuffix = " (portable)";
    public const string Profiles = "Profiles";
    public const string ProfilesTip = "Profiles tip";
    public const string Quit = "Quit";
    public const string Restore = "Restore";
    public const string Season = "Season";
    public const string SeasonTip = "Season tip";
    public const string ServerPlural = "servers";
    public const string ServerSingular = "server";
    public const string Servers = "Servers";
    public const string Settings = "Settings";
    public const string Skin = "Skin";
    public const string StopAndQuit = "Stop and quit";
    public const string StopServersLead = "Stop servers lead";
    public const string StopServersMiddle = "Stop servers middle";
    public const string StopServersTail = "Stop servers tail";
    public const string StopServersTitle = "Stop servers title";
    public const string StoppingPrefix = "Stopping prefix";
    public const string StoppingSuffix = "Stopping suffix";
    public const string TitleBarTip = "Title bar tip";
    public const string Update = "Update";
    public const string UpdateReady = "Update ready";
    public const string UpdateReadyShort = "Update ready short";
    public const string Updating = "Updating";
    public const string UpdatingPrefix = "Updating prefix";
    public const string VersionPrefix = "v";
    public const string Wordmark = "MIDNIGHT";
    public const string Working = "Working";
}

/// <summary>
/// The one text lookup by key (Tr.Say; App.T and the pages' key lookups point here) and the account menu's words.
/// No locale data ships with the first commit, so a key stands for its own text (README "Stand-ins"), and a layout key
/// for the plainest grid that parses.
/// </summary>
public static class Tr
{
    /// <summary>
    /// The suffix match is ordinal, so case counts: 'Home.layout' gives 'Auto,*', a content-sized
    /// track beside a star track, while 'Home.Layout' and every other key come back as they stand,
    /// e.g. Say("Restore") returns "Restore". A null key throws, since EndsWith is called on it.
    /// </summary>
    public static string Say(string key) => key.EndsWith(".layout", StringComparison.Ordinal) ? "Auto,*" : key;
    public const string Accounts = "Accounts";
    public const string Active = "Active";
    public const string AddAnother = "Add another";
    public const string AddMicrosoft = "Add microsoft";
    public const string AfterAddressBar = "After address bar";
    public const string Cancel = "Cancel";
    /// <summary>
    /// CancelResult and Submit are lower-case, unlike the capitalised words around them, so an
    /// ordinal comparison never finds them equal to display words such as Cancel.
    /// </summary>
    public const string CancelResult = "cancel";
    public const string Continue = "Continue";
    public const string CouldntReachMicrosoft = "Couldnt reach microsoft";
    public const string LinkNeedsAccount = "Link needs account";
    public const string LinkNeedsDirectory = "Link needs directory";
    public const string LinkTitle = "Link title";
    public const string LinkedWithServices = "Linked with services";
    public const string MicrosoftCouldntFinish = "Microsoft couldnt finish";
    public const string Minecraft = "Minecraft";
    public const string NoAccountsHint = "No accounts hint";
    public const string Offline = "Offline";
    public const string OpenInBrowser = "Open in browser";
    public const string PasteAddressHere = "Paste address here";
    public const string RedirectPageTitle = "Redirect page title";
    public const string RedirectPageUrl = "https://Tr.invalid/RedirectPageUrl";
    public const string RedirectWaitToFinish = "Redirect wait to finish";
    public const string Remove = "Remove";
    public const string RemoveAccountPrompt = "Remove account prompt";
    public const string RemoveAccountSuffix = "Remove account suffix";
    public const string SignInFailed = "Sign in failed";
    public const string SignInRequired = "Sign in required";
    public const string SignInWithMicrosoft = "Sign in with microsoft";
    public const string SignedInAs = "Signed in as";
    public const string SigningIn = "Signing in";
    public const string Submit = "submit";
    public const string SwitchedTo = "Switched to";
    public const string ThatAddressDoesntMatch = "That address doesnt match";
    public const string WaitingForMicrosoft = "Waiting for microsoft";
    public const string WithServices = "With services";
}

/// <summary>Pages the app navigates to by name.</summary>
public static class Nav
{
    /// <summary>
    /// Friends and Instances alias K's page keys, so a navigation target and its page key always
    /// match, and editing K.Friends or K.Instances changes both. InstanceView is a separate literal
    /// with no such link.
    /// </summary>
    public const string Friends = K.Friends;
    public const string Instances = K.Instances;
    public const string InstanceView = "instance";
    /// <summary>
    /// Go passes the key straight to the shared MainWindow.Instance, so callers can navigate
    /// without holding a window reference.
    /// </summary>
    public static void Go(string key) => MainWindow.Instance.Navigate(key);
}

/// <summary>Icon names the notices and instance tiles use.</summary>
public static class Glyphs
{
    /// <summary>
    /// Friends, More and Update repeat K's literals instead of aliasing them, so they stay equal
    /// only while both are edited together.
    /// </summary>
    public const string AddBar = "add-bar";
    public const string Bedrock = "bedrock";
    public const string Check = "check";
    public const string Crown = "crown";
    public const string Edit = "edit";
    public const string Eye = "eye";
    public const string Friends = "friends";
    public const string Game = "game";
    public const string Lock = "lock";
    public const string More = "more";
    public const string Options = "options";
    public const string Party = "party";
    public const string Star = "star";
    public const string Update = "update";
    public const string Version = "version";
    public const string Xbox = "xbox";
}

/// <summary>Icon names of the season recap.</summary>
public static class Flag
{
    /// <summary>
    /// These icon names are lower-case and hyphenated, unlike the capitalised icon names in the
    /// home page's catalog, so the two sets are not interchangeable.
    /// </summary>
    public const string ArrowLeftSLine = "arrow-left-sline";
    public const string ArrowRightSLine = "arrow-right-sline";
    public const string CalendarLine = "calendar-line";
    public const string CloseLine = "close-line";
    public const string DownloadLine = "download-line";
    public const string FileImageLine = "file-image-line";
}

/// <summary>The start-up flags and files, and the JSON keys and words that name players and instances.</summary>
public static class Names
{
    public const string Portable = "portable";
    public const string PortableData = "data";
    public const string DataDir = "--data-dir";
    public const string Username = "username";
    public const string Party = "party";
    public const string Instance = "instance";
    /// <summary>
    /// Instances reuses K.Instances, so this name and the instances page key are one string;
    /// editing either one edits both.
    /// </summary>
    public const string Instances = K.Instances;
}

public static class Toast
{
    public static class Verdict
    {
        /// <summary>
        /// Bad is initialized from the same StringTable.Bl() call that K.Error uses. Like K.Error,
        /// it is static readonly rather than const because its value comes from a method.
        /// </summary>
        public static readonly string Bad = StringTable.Bl();
    }
}

/// <summary>Style classes and icon names of the sign-in window.</summary>
public static class PieceClass
{
    /// <summary>
    /// Small here and Ghost in Variant hold the same text as K.Small and K.Ghost, but as separate
    /// literals, so changing one set leaves the other as it was.
    /// </summary>
    public const string Small = "small";
    public const string Muted = "muted";
    public const string ISquare = "i-square";
    public const string Body = "body";
}
public static class Variant
{
    public const string Ghost = "ghost";
}
public static class Glyph
{
    public const string Globe = "globe";
}
