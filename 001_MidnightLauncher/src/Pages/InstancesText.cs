/*
 * Holds the instances page's fixed text as get-only static properties, with nested classes
 * grouping dialog tags, single names, a list's grid spec and a file ending. Most properties return
 * a literal. A few call into StringTable or TKeys, and because they are expression-bodied, those
 * calls run again on every read rather than once. Labels, lower-case names and grid specs share
 * one flat list at the top level, so a value's role shows only in its text and in how its callers
 * use it, not in where it sits.
 */
using Midnight.Launcher.Instances;
using Resources;

namespace MidnightLauncher.Pages;

/// <summary>
/// The instances page's words and names (read there as L and Loc), none of them hidden text: a label is
/// its own words, a style class, icon or key its name, a grid spec the tracks its callers lay out. Keys
/// the rest of the app shares point at their one table (the Bedrock page key, toast kinds, separators).
/// </summary>
public static class InstancesText
{
    /// <summary>
    /// No backing field holds these values, so nothing can reassign them; changing a label means
    /// changing its literal here, and every caller reading the property picks up the new text.
    /// </summary>
    public static string AllContent => "All content";
    public static string ContentTab => "Content tab";
    public static string JavaVersion => "Java version";
    public static string LatestLog => "Latest log";
    public static string Logs => "Logs";
    public static string Saves => "Saves";
    public static string SettingsTab => "Settings tab";
    /// <summary>
    /// Parsed as Avalonia grid tracks: the first column takes the width left after the three Auto
    /// columns size to their content, so with 500 units and Auto columns of 80, 60 and 60 the first
    /// gets 300.
    /// </summary>
    public static string ActionColumns => "*,Auto,Auto,Auto";
    public static string AllShots => "All shots";
    public static string Alt => "Alt";
    public static string Ax => "Ax";
    public static string Back => "Back";
    public static string Bedrock => "Bedrock";
    /// <summary>
    /// Read through StringTable on every access rather than copied into a literal, so this key
    /// stays the one the table gives the rest of the app.
    /// </summary>
    public static string BedrockPage => StringTable.BedrockPage();
    public static string Birt => "Birt";
    public static string CollapseFolder => "Collapse folder";
    public static string ContentUnreadable => "Content unreadable";
    public static string Create => "Create";
    public static string CreateFirstInstance => "Create first instance";
    public static string DetailName => "Detail name";
    public static string DetailsToggle => "Details toggle";
    public static string Dim => "dim";
    public static string DissolveFolder => "Dissolve folder";
    public static string Don => "Don";
    public static string Draft => "Draft";
    public static string Ear => "Ear";
    public static string EditHud => "Edit hud";
    public static string EditHudNote => "Edit hud note";
    public static string ExpandFolder => "Expand folder";
    public static string Fullbright => "Fullbright";
    public static string FullbrightKey => "Fullbright key";
    public static string FullbrightKeyNote => "Fullbright key note";
    public static string FullbrightNote => "Fullbright note";
    public static string G => "G";
    public static string GameUpdateAvailable => "Game update available";
    public static string Ghost => "ghost";
    public static string Hid => "Hid";
    public static string Hitboxes => "Hitboxes";
    public static string HitboxesKey => "Hitboxes key";
    public static string HitboxesKeyNote => "Hitboxes key note";
    public static string HitboxesNote => "Hitboxes note";
    public static string HudKey => "Hud key";
    public static string HudKeyNote => "Hud key note";
    public static string HudKeyTip => "Hud key tip";
    public static string HudNote => "Hud note";
    public static string Import => "Import";
    public static string Java => "Java";
    public static string KeepRunning => "Keep running";
    public static string KeepRunningNote => "Keep running note";
    public static string LastPlayedTitle => "Last played title";
    public static string Manage => "Manage";
    public static string MemoryAllocation => "Memory allocation";
    public static string Mod => "Mod";
    public static string Mods => "Mods";
    public static string ModsNote => "Mods note";
    public static string NewFolder => "New folder";
    public static string NewInstance => "New instance";
    public static string NewSetup => "New setup";
    public static string NoAccount => "No account";
    public static string NoContent => "No content";
    public static string NoInstances => "No instances";
    public static string NoInstancesFound => "No instances found";
    public static string NoInstancesInFolderHint => "No instances in folder hint";
    public static string NoInstancesMatchPrefix => "No instances match prefix";
    public static string NoInstancesMatchSuffix => "No instances match suffix";
    public static string NoMatch => "No match";
    public static string NoMatchEnd => "No match end";
    public static string NotPlayedYet => "Not played yet";
    /// <summary>
    /// A bare number is a fixed track: the first column stays 200 units wide whatever the window
    /// does, and the second sizes to its content.
    /// </summary>
    public static string OpenStage => "200,Auto";
    public static string OpenXbox => "Open xbox";
    public static string Others => "Others";
    public static string OthersNote => "Others note";
    public static string Page => "page";
    public static string Pfn => "Pfn";
    public static string Pinned => "Pinned";
    public static string PinnedNote => "Pinned note";
    public static string Playing => "Playing";
    public static string PlayInProgress => "Play in progress";
    public static string PlaytimeLess => "Playtime less";
    public static string PlaytimeNone => "Playtime none";
    public static string PlaytimeTitle => "Playtime title";
    public static string PressKey => "Press key";
    public static string RenameFolder => "Rename folder";
    public static string ResourcePack => "Resource pack";
    public static string ResourcePacks => "Resource packs";
    public static string S => "S";
    public static string Search => "Search";
    public static string SearchRecent => "recent";
    /// <summary>
    /// Taken from TKeys on each read, so the separator here matches the one used elsewhere under
    /// that key.
    /// </summary>
    public static string Separator => TKeys.ModSeparator;
    public static string SetOpt => "Set opt";
    public static string Settings => "settings";
    public static string Shader => "Shader";
    public static string Shaders => "Shaders";
    /// <summary>
    /// Three star tracks split the width equally, each column getting a third: 600 units give 200
    /// each.
    /// </summary>
    public static string ShotColumns => "*,*,*";
    /// <summary>
    /// The star column fills what the Auto column leaves, so 400 units with a 90-unit Auto column
    /// leave 310 for the first.
    /// </summary>
    public static string ShotRowColumns => "*,Auto";
    public static string Shots => "Shots";
    /// <summary>
    /// Exactly one space character, so text built with it grows by one character each time it is
    /// inserted.
    /// </summary>
    public static string Space => " ";
    public static string Square => "square";
    public static string Status => "Status";
    public static string Ungrouped => "Ungrouped";
    public static string UserInstances => "User instances";
    public static string XboxAppMissing => "Xbox app missing";
    public static string XboxAppMissingNote => "Xbox app missing note";
    public static string XboxHint => "Xbox hint";
    public static string XboxMatch => "Xbox match";
    public static string XboxMatchEnd => "Xbox match end";
    public static string XboxMismatch => "Xbox mismatch";
    public static string XboxMismatchEnd => "Xbox mismatch end";
    public static string XboxSignedIn => "Xbox signed in";
    public static string XboxSignedInEnd => "Xbox signed in end";
    public static string XboxSignedOut => "Xbox signed out";
    public static string XboxTag => "Xbox tag";
    public static string XboxTagEnd => "Xbox tag end";
    public static string XboxUnlinked => "Xbox unlinked";
    public static string XboxUnlinkedEnd => "Xbox unlinked end";
    public static string Zoom => "Zoom";
    public static string ZoomKey => "Zoom key";
    public static string ZoomKeyNote => "Zoom key note";
    public static string ZoomLevel => "Zoom level";
    public static string ZoomLevelNote => "Zoom level note";
    public static string ZoomNote => "Zoom note";
    public static string ZoomSmooth => "Zoom smooth";
    public static string ZoomSmoothNote => "Zoom smooth note";

    /// <summary>Dialog words and result tags; Default is the empty value, Ok/Fix the confirm and cancel tags.</summary>
    public static class Msg
    {
        /// <summary>
        /// Returns whatever Instance.DefaultIcon holds, so this value follows the instance model's
        /// default icon rather than keeping a copy of it.
        /// </summary>
        public static string Blocks() => Instance.DefaultIcon;
        public static string Default() => "";
        /// <summary>
        /// Done, Note and Ok go through StringTable on each call, while the other tags in this
        /// class are fixed literals that do not depend on the table.
        /// </summary>
        public static string Done() => StringTable.aQ();
        public static string Early() => "primary";
        public static string Exporting() => "Exporting";
        /// <summary>
        /// Fix is a literal, not a StringTable lookup, so its value is the same on every call
        /// whatever the table holds.
        /// </summary>
        public static string Fix() => "cancel";
        public static string New() => "New";
        public static string Note() => StringTable.ao();
        public static string Off() => "danger";
        public static string Ok() => StringTable.aCl();
        public static string One() => "s";
        public static string Remove() => "Remove";
        public static string Saves() => "Saves";
        public static string Setup() => "Setup";
        public static string Share() => "Share";
    }

    /// <summary>
    /// Pack repeats the top-level Shots text under its own name, so the two can be changed
    /// independently.
    /// </summary>
    public static class Pack
    {
        public static string Name => "Name";
        public static string Shots => "Shots";
    }

    public static class Miss
    {
        public static string Subtle => "subtle";
    }

    public static class Active
    {
        public static string Box => "box";
    }

    /// <summary>The delete dialog's list: a name and its size.</summary>
    public static class Frame
    {
        /// <summary>
        /// The first column takes the width the second leaves after sizing to its content, so a
        /// long name gives way before the size does: at 300 units with a 70-unit size column, the
        /// name gets 230.
        /// </summary>
        public static string Table => "*,Auto";
    }

    /// <summary>A shared instance's file ending, as the save dialog's "*.instance.zip" pattern has it.</summary>
    public static class Format
    {
        /// <summary>
        /// The ending has no leading wildcard or dot, so a caller forming the save pattern or a
        /// file name adds those itself.
        /// </summary>
        public static string Share => "instance.zip";
    }
}
