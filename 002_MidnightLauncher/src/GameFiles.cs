namespace Midnight.Launcher
{
    /// <summary>The files the launcher and the in-game client hand each other in an instance's folder, and the words inside them.</summary>
    internal static class FileEndpoints
    {
        public const string Accounts = "accounts.json";
        public const string AccountRequests = "account-requests.json";
        /// <summary>The launcher's signed answer to a switch request.</summary>
        public const string AccountReply = "account-reply.json";
        public const string Uuid = "uuid";
        public const string Version = "version";
        public const string True = "true";
        public const string False = "false";
    }
}

namespace Midnight.Launcher.Launch
{
    internal static class ContentKeys
    {
        public const string Accounts = "accounts";
        public const string Operation = "operation";
        public const string Add = "add";
        public const string Switch = "switch";
    }
}

namespace Midnight.Launcher.Midnight
{
    internal static class Keys
    {
        public const string MidnightMenu = "midnightMenu";
        public const string DisableTeamSkins = "disableTeamSkins";
        public const string LyricsApi = "lyricsApi";
    }

    internal static class Tokens
    {
        public const string True = "true";
        public const string False = "false";
    }
}
