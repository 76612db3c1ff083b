using Godot;

namespace Zalteno.Core.World.Life;

/// A stable handle on one animal: the logical cell it belongs to and its index
/// within that cell, packed into one int.
public readonly record struct AnimalId(int Packed)
{
    private const int IndexBits = 8;       // up to 256 animals in one cell
    private const int CoordBits = 12;      // a cell coordinate
    private const int IndexMask = (1 << IndexBits) - 1;
    private const int CoordMask = (1 << CoordBits) - 1;
    /// <summary>
    /// cellX takes the top 12 bits, cellZ the next 12, index the low 8; a coordinate outside
    /// -2048..2047 or an index above 255 wraps.
    /// </summary>
    public static AnimalId Make(int cellX, int cellZ, int index) =>
        new((cellX & CoordMask) << (IndexBits + CoordBits)
            | (cellZ & CoordMask) << IndexBits
            | (index & IndexMask));
    public int CellX => Extend(Packed >> (IndexBits + CoordBits));
    public int CellZ => Extend(Packed >> IndexBits);
    public int Index => Packed & IndexMask;
    public bool IsValid => Packed != -1;
    /// Twelve bits cover the whole spread either way, so two coordinates stay
    /// distinguishable and one side of the origin isn't mistaken for the other.
    private static int Extend(int field)
    {
        int value = field & CoordMask;
        // Sign-extends the 12-bit field to -2048..2047, so a stored 4095 reads back as -1.
        return value < (1 << (CoordBits - 1)) ? value : value - (1 << CoordBits);
    }
    public override string ToString() => $"{CellX},{CellZ}#{Index}";
    /// <summary>
    /// With every bit set, this reads as -1,-1#255.
    /// </summary>
    public static readonly AnimalId None = new(-1);
}

/// One thing an animal can give, and the range it gives it in.
public readonly record struct AnimalDrop(string ItemId, int Min, int Max);

/// A species that was killed, and the day it happened.
public readonly record struct Kill(string Species, double Day);

/// What the player made one animal into.
public readonly record struct AnimalOverride(string Species, Vector3 Position, float Yaw, float Health);
