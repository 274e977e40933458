namespace Midnight.Launcher;

/// <summary>Where the main window was last, in physical pixels.</summary>
public sealed class WindowBounds
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool Maximized { get; set; }
}
