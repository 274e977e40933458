namespace Midnight.Launcher.Content;

/// <summary>
/// Stand-in for the localized text bundle the cheat scan looks keys up in; the first commit ships only
/// the calls. It returns the key itself as the placeholder text. See README "Stand-ins".
/// </summary>
internal static class Bundle
{
    public static string T(string key) => key;
}
