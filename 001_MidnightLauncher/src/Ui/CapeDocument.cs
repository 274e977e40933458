using System;
using System.Collections.Generic;
using System.Linq;
using Resources;

namespace MidnightLauncher.Ui;

/// <summary>What a paint document is the texture of.</summary>
public enum PaintKind { Cape, Elytra, Shield }

/// <summary>What the pointer does on the cape canvas.</summary>
public enum CapeTool { Brush, Eraser, Fill, Picker }

/// <summary>How a picture is put on a face: Cover crops it to fill the face, Contain fits it whole inside.</summary>
public enum CapeFit { Cover, Contain }

/// <summary>
/// The layout of each kind's texture, in cells of a 64-wide texture (a cell is <see cref="CapeDocument.Scale"/> pixels).
/// A cape and the elytra share the 64 by 32 cape texture (the wing is at 22,0); painting each wing apart adds the
/// second wing 32 rows lower, and the shield texture is 64 by 64.
/// </summary>
public static class PaintKinds
{
    public static int Rows(PaintKind kind, bool eachWing) => kind == PaintKind.Shield || eachWing ? 64 : 32;

    /// <summary>The widths a document may have; with the wings painted apart they stop at 512.</summary>
    public static int[] Widths(PaintKind kind, bool eachWing) => eachWing ? CapeImaging.Widths[..4] : CapeImaging.Widths;

    /// <summary>The kind's name, as the enum spells it.</summary>
    public static string Noun(PaintKind kind) => kind.ToString();

    /// <summary>Width by height of a document of that width, e.g. 64 × 32.</summary>
    public static string Size(PaintKind kind, int width, bool eachWing) => $"{width}{StringTable.f()}{width * Rows(kind, eachWing) / 64}";

    /// <summary>The face a picture goes on, the face a mirrored copy goes on, and their names.</summary>
    public static ((int x, int y, int w, int h) Main, (int x, int y, int w, int h) Mirror, string Face, string Other) Faces(PaintKind kind) => kind switch
    {
        PaintKind.Elytra => ((36, 2, 10, 20), (24, 2, 10, 20), StringTable.Front(), StringTable.Lining()),
        PaintKind.Shield => ((1, 1, 12, 22), (14, 1, 12, 22), StringTable.Front(), StringTable.Back()),
        _ => ((1, 1, 10, 16), (12, 1, 10, 16), StringTable.Front(), StringTable.Back()),
    };

    /// <summary>The part of the texture the editor frames first: everything the kind uses.</summary>
    public static (int x, int y, int w, int h) Focus(PaintKind kind, bool eachWing) => kind switch
    {
        PaintKind.Elytra => (22, 0, 24, eachWing ? 54 : 22),
        PaintKind.Shield => (0, 0, 26, 23),
        _ => (0, 0, 22, 17),
    };

    /// <summary>
    /// The labelled regions: a cape box (10×16×1), an elytra wing box (10×20×2, its edges the trim) once or twice, or
    /// the shield plate (12×22×1).
    /// </summary>
    public static (int x, int y, int w, int h, string name)[] Regions(PaintKind kind, bool eachWing) => kind switch
    {
        PaintKind.Elytra => eachWing ? [.. Wing(0), .. Wing(32)] : Wing(0),
        PaintKind.Shield =>
        [
            (1, 1, 12, 22, StringTable.Front()), (14, 1, 12, 22, StringTable.Back()), (1, 0, 12, 1, StringTable.Top()),
            (13, 0, 12, 1, StringTable.Bottom()), (0, 1, 1, 22, StringTable.Side()), (13, 1, 1, 22, StringTable.Side()),
        ],
        _ => CapeLayout.Regions,
    };

    static (int, int, int, int, string)[] Wing(int y) =>
    [
        (36, y + 2, 10, 20, StringTable.Front()), (24, y + 2, 10, 20, StringTable.Lining()), (24, y, 10, 2, StringTable.Trim()),
        (34, y, 10, 2, StringTable.Trim()), (22, y + 2, 2, 20, StringTable.Trim()), (34, y + 2, 2, 20, StringTable.Trim()),
    ];

    /// <summary>One line per region name with its size in cells.</summary>
    public static string Legend(PaintKind kind, bool eachWing) =>
        string.Join('\n', Regions(kind, eachWing).Select(r => $"{r.name} {r.w}{StringTable.f()}{r.h}").Distinct());

    /// <summary>The kind of a cosmetic type; any type that isn't elytra or shield paints a cape.</summary>
    public static PaintKind Of(string type) => type == StringTable.gv() ? PaintKind.Elytra : type == StringTable.Be() ? PaintKind.Shield : PaintKind.Cape;

    /// <summary>The cosmetic type a kind is saved as.</summary>
    public static string Type(PaintKind kind) => kind switch
    {
        PaintKind.Elytra => StringTable.gv(),
        PaintKind.Shield => StringTable.Be(),
        _ => StringTable.ek(),
    };
}

/// <summary>
/// A texture being painted: pixels as 0xAARRGGBB, row by row, with undo and redo steps taken at checkpoints and
/// the pixels it had when it reached the canvas, which the eraser puts back.
/// </summary>
public sealed class CapeDocument
{
    readonly List<uint[]> undo = [], redo = [];
    uint[]? original;

    CapeDocument(int width, PaintKind kind, bool eachWing)
    {
        Width = width;
        Kind = kind;
        EachWing = eachWing;
        Pixels = new uint[width * Height];
    }

    /// <summary>A fully transparent document <paramref name="width"/> pixels wide.</summary>
    public static CapeDocument Blank(int width, PaintKind kind, bool eachWing) => new(width, kind, eachWing);

    public static CapeDocument New(PaintKind kind, int width, bool eachWing) => Blank(width, kind, eachWing);

    public PaintKind Kind { get; }

    /// <summary>Whether the elytra's two wings are painted apart (a square texture).</summary>
    public bool EachWing { get; }

    public int Width { get; }

    public int Height => Width * Rows / 64;

    /// <summary>Rows of cells; a cell is Scale pixels square.</summary>
    public int Rows => PaintKinds.Rows(Kind, EachWing);

    public int Scale => Width / 64;

    public uint[] Pixels { get; }

    /// <summary>Changed since it was loaded or saved.</summary>
    public bool Dirty { get; set; }

    public bool CanUndo => undo.Count > 0;

    public bool CanRedo => redo.Count > 0;

    /// <summary>Raised after the pixels change.</summary>
    public event Action? Changed;

    /// <summary>Keep the current pixels as the ones <see cref="Original"/> gives back.</summary>
    public void KeepOriginal() => original = (uint[])Pixels.Clone();

    /// <summary>The kept pixel at an index; transparent when nothing was kept.</summary>
    public uint Original(int index) => original?[index] ?? 0;

    /// <summary>Save the pixels as an undo step before a change; a new change drops the redo steps. The oldest of 64 steps goes.</summary>
    public void Checkpoint()
    {
        undo.Add((uint[])Pixels.Clone());
        if (undo.Count > 64) undo.RemoveAt(0);
        redo.Clear();
    }

    public void NotifyChanged()
    {
        Dirty = true;
        Changed?.Invoke();
    }

    public void Undo() => Step(undo, redo);

    public void Redo() => Step(redo, undo);

    /// <summary>Swap the pixels for the last step of one list, saving them on the other. The array stays the same object.</summary>
    void Step(List<uint[]> from, List<uint[]> to)
    {
        if (from.Count == 0) return;
        to.Add((uint[])Pixels.Clone());
        from[^1].CopyTo(Pixels, 0);
        from.RemoveAt(from.Count - 1);
        NotifyChanged();
    }

    /// <summary>Whether the second wing (32 rows lower) has any paint.</summary>
    public bool RightWingPainted() => EachWing && Array.FindIndex(Pixels, 32 * Scale * Width, p => p >> 24 != 0) >= 0;

    /// <summary>A copy with the wings painted apart; both start as the shared wing.</summary>
    public CapeDocument WithEachWing()
    {
        var result = Blank(Width, Kind, true);
        Array.Copy(Pixels, result.Pixels, Pixels.Length);
        int s = Scale;
        for (int y = 0; y < 22 * s; y++)
            Array.Copy(Pixels, y * Width + 22 * s, result.Pixels, (y + 32 * s) * Width + 22 * s, 24 * s);
        result.Dirty = true;
        return result;
    }

    /// <summary>A copy with one shared wing; the second wing's rows are dropped.</summary>
    public CapeDocument WithSameWings()
    {
        var result = Blank(Width, Kind, false);
        Array.Copy(Pixels, result.Pixels, result.Pixels.Length);
        result.Dirty = true;
        return result;
    }
}
