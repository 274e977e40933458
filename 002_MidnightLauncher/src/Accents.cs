namespace Midnight.Launcher;

public static class Accents
{
    /// <summary>The accent a fresh install starts with.</summary>
    public const string Default = "#57D9FF";
}
