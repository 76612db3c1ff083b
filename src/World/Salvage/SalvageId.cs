using Godot;

namespace Zalteno.Core.World.Salvage;

/// <summary>
/// A salvage pile's identity: its site's rounded centre and its index at that site, packed into one
/// long, so it is the same every time the site is rebuilt.
/// </summary>
public readonly record struct SalvageId(long Packed)
{
    /// <summary>Pack a site centre (22 bits per axis) and a pile index (18 bits).</summary>
    public static SalvageId From(float centreX, float centreZ, int index)
    {
        // Only the low 22 bits are kept. A negative centre wraps, so -1 becomes 0x3FFFFF, and
        // centres 4194304 apart pack the same.
        long x = (long)Mathf.Round(centreX) & 0x3FFFFF;
        long z = (long)Mathf.Round(centreZ) & 0x3FFFFF;
        // Layout: x in bits 40–61, z in bits 18–39, pile index in bits 0–17.
        return new SalvageId(x << 40 | z << 18 | (uint)(index & 0x3FFFF));
    }

    public override string ToString() => $"S{Packed:X}";
}
