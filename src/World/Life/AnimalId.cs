using System;

namespace Zalteno.Core.World.Life;

/// <summary>
/// A wild animal's identity, derived from its address rather than from a counter it
/// was handed: cell X, cell Z, and its index in the cell.
/// </summary>
public readonly record struct AnimalId(int Packed)
{
    public static readonly AnimalId None = new(-1);

    /// <summary>
    /// X sits in bits 20–31, Z in bits 8–19 and the index in bits 0–7. Values outside -2048..2047
    /// or 0..255 wrap, and Make(-1, -1, 255) packs to -1, which equals None.
    /// </summary>
    public static AnimalId Make(int cellX, int cellZ, int index) =>
        new(((cellX & CoordMask) << 20) | ((cellZ & CoordMask) << 8) | (index & IndexMask));

    // Eight bits of index, twelve bits for each signed cell coordinate (±2048 cells).
    private const int IndexBits = 8;
    private const int CoordBits = 12;
    private const int IndexMask = (1 << IndexBits) - 1;
    private const int CoordMask = (1 << CoordBits) - 1;

    public int CellX => Extend(Packed >> (IndexBits + CoordBits));
    public int CellZ => Extend(Packed >> IndexBits);
    public int Index => Packed & IndexMask;
    public bool IsValid => this != None;

    private static int Extend(int field)
    {
        var v = field & CoordMask;
        // Sign-extends the 12-bit field, so 4095 becomes -1 and 2048 becomes -2048.
        return v < 1 << (CoordBits - 1) ? v : v - (1 << CoordBits);
    }

    public override string ToString() => $"{CellX},{CellZ}#{Index}";
}
