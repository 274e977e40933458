namespace MidnightLauncher.Ui;

/// <summary>A game's background picture and how it is framed.</summary>
public sealed class GameBackground
{
    public string Kind { get; set; } = Resources.StringTable.gH();
    public string Name { get; set; } = Resources.StringTable.O();
    public string? Path { get; set; }
    public double FocusX { get; set; }
    public double FocusY { get; set; }
    /// <summary>
    /// Starts at 1 so a newly created background is framed without scaling until a zoom is set.
    /// </summary>
    public double Zoom { get; set; } = 1;
    public bool Animated { get; set; }
}
