using Godot;

namespace Zalteno.Core.World.Progression;

/// <summary>
/// Stable identity for a readable's journal record, derived from where it
/// lives rather than from how long the cell has existed. A pile's centroid
/// drifts as papers settle, and a house resolves only when its first door
/// scans; keying on index-of-discovery handed the same paper a fresh
/// identity on every such shift.
/// <para/>
/// Each coordinate is kept to 22 bits and sign-extended on the way back.
/// </summary>
public readonly record struct NoteId(long Packed)
{
    public static NoteId From(float centreX, float centreZ, int index = 0)
    {
        // Masking to 22 bits keeps two's-complement low bits, so −1 becomes 0x3FFFFF; coordinates
        // outside about ±2,097,152 wrap.
        long x = (long)Mathf.Round(centreX) & 0x3FFFFF;
        long z = (long)Mathf.Round(centreZ) & 0x3FFFFF;
        // Layout is x in bits 40–61, z in 18–39, and index in 0–17, so an index at or above
        // 262,144 wraps into the same id.
        return new NoteId((x << 40) | (z << 18) | ((uint)index & 0x3FFFF));
    }

    /// <summary>The grid centre this id was packed from.</summary>
    public (float X, float Z) Centre
    {
        get
        {
            // Values at or above 2^21 are negative, for example 0x3FFFFF becomes −1.
            static float Extend(long bits) => bits >= 0x200000 ? bits - 0x400000 : bits;
            return (Extend((Packed >> 40) & 0x3FFFFF), Extend((Packed >> 18) & 0x3FFFFF));
        }
    }

    /// <summary>
    /// Hex of the packed value, for example x=1, z=0, index=0 gives "N10000000000".
    /// </summary>
    public override string ToString() => $"N{Packed:X}";
}
