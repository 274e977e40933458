namespace Midnight.Launcher;

/// <summary>A failure whose message is written for the user, so callers show it as it is.</summary>
public class LauncherException : Exception
{
    public LauncherException(string message) : base(message) { }

    public LauncherException(string message, Exception inner) : base(message, inner) { }
}
