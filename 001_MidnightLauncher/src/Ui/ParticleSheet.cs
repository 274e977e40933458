namespace MidnightLauncher.Ui;

/// <summary>
/// The particle sprite sheet effect previews draw from: a row of 8-pixel cells, one per built-in particle (the twelve
/// EffectThumb names), over a row holding each sprite's own untinted layer. The shipped sheet is not part of these
/// sources, so a blank placeholder sheet stands in: every sprite a plain white dot, and no own layers.
/// </summary>
internal static class ParticleSheet
{
    const int Cell = 8, Count = 12;

    static readonly PixelImage Sheet = Placeholder();

    /// <summary>The sprite at an index, to be tinted; null past the sheet.</summary>
    public static PixelImage? Sprite(int index) => Cut(index, 0);

    /// <summary>The sprite's own layer, drawn untinted over it; null when it has none.</summary>
    public static PixelImage? Own(int index) => Cut(index, 1);

    static PixelImage? Cut(int index, int row)
    {
        if (index < 0 || index >= Sheet.W / Cell) return null;
        var px = new uint[Cell * Cell];
        for (int y = 0; y < Cell; y++) Array.Copy(Sheet.Px, (row * Cell + y) * Sheet.W + index * Cell, px, y * Cell, Cell);
        // An empty cell is no sprite.
        return Array.Exists(px, p => p >> 24 != 0) ? new PixelImage(px, Cell, Cell) : null;
    }

    static PixelImage Placeholder()
    {
        int width = Count * Cell;
        var px = new uint[width * 2 * Cell];
        for (int i = 0; i < Count; i++)
            for (int y = 0; y < Cell; y++)
                for (int x = 0; x < Cell; x++)
                    if ((x - 3.5) * (x - 3.5) + (y - 3.5) * (y - 3.5) <= 12.25) px[y * width + i * Cell + x] = 0xFFFFFFFF;
        return new PixelImage(px, width, 2 * Cell);
    }
}
