namespace Midnight.Launcher.Services;

/// <summary>
/// The services models' words. Those whose names state them (defaults, JSON values, colours) hold that value; the
/// trim style ids and labels, which the first commit hides, hold placeholders made from their names (README "Stand-ins").
/// </summary>
internal static class T
{
    public const string NotSet = "";
    public const string PresenceOffline = "offline";
    public const string RoleMember = "member";
    public const string KindDm = "dm";
    public const string KindText = "text";
    public const string StateSent = "sent";
    public const string EveryoneSetting = "everyone";
    public const string FriendsSetting = "friends";
    public const string TagWhite = "#FFFFFF";
    public const string TsWhite = "#FFFFFF";

    public const string TsPlain = "TsPlain", TsPulse = "TsPulse", TsLine = "TsLine", TsShimmer = "TsShimmer", TsShift = "TsShift", TsFire = "TsFire";
    public const string TrimPlainLbl = "TrimPlainLbl", TrimPulseLbl = "TrimPulseLbl", TrimLineLbl = "TrimLineLbl",
        TrimShimmerLbl = "TrimShimmerLbl", TrimShiftLbl = "TrimShiftLbl", TrimFireLbl = "TrimFireLbl";
}
