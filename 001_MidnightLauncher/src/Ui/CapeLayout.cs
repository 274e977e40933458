using Resources;

namespace MidnightLauncher.Ui;

/// <summary>
/// The cape texture's regions in cells, each with its label
/// </summary>
public static class CapeLayout
{
    /// <summary>
    /// Top and bottom are one cell tall, the sides one cell wide; both Side entries share a label.
    /// </summary>
    public static readonly (int x, int y, int w, int h, string name)[] Regions =
    [
        (1, 1, 10, 16, StringTable.Front()),
        (12, 1, 10, 16, StringTable.Back()),
        (1, 0, 10, 1, StringTable.Top()),
        (11, 0, 10, 1, StringTable.Bottom()),
        (0, 1, 1, 16, StringTable.Side()),
        (11, 1, 1, 16, StringTable.Side()),
        (22, 0, 24, 22, StringTable.Wings()),
    ];
}
