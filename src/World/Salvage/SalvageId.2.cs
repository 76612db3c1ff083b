using System;
using Godot;

namespace Zalteno.Core.World.Salvage;

/// <summary>
/// Stable identity for ambient world salvage. It can key harvest-progress state and an interaction registration.
/// </summary>
/// <remarks>
/// <para>
/// Packed into a non-negative <see cref="long"/> as `[Centre-X: 22 bits][Centre-Z: 22 bits][Index: 18 bits]`. Each
/// centre coordinate is the rounded-to-whole-units world centre, masked to its 22-bit two's complement so that a
/// signed centre fits its own bit range without overflowing into another field. The index is masked to 18 bits.
/// Bits 62 and 63 are never set, so a packed ID stays non-negative.
/// <see cref="From"/> builds the identity at the moment of spawning.
/// </para>
/// </remarks>
public readonly record struct SalvageId(long Packed)
{
    /// <summary>
    /// Builds the identity for one piece of salvage from its scatter-cell centre and its index within that cell.
    /// Each centre coordinate is rounded to a whole unit and masked to its 22-bit two's complement, and the index
    /// is masked to 18 bits.
    /// </summary>
    public static SalvageId From(float centreX, float centreZ, int index)
    {
        // Coordinates 4,194,304 units apart pack to the same bits, e.g. a centre of -1.4 rounds to
        // -1 and masks to 0x3FFFFF.
        long centreXBits = (long)Mathf.Round(centreX) & 0x3FFFFF;
        long centreZBits = (long)Mathf.Round(centreZ) & 0x3FFFFF;
        // X takes bits 40–61, Z bits 18–39 and the index bits 0–17, so fields never overlap. An
        // index of 262,144 wraps to 0.
        return new SalvageId((centreXBits << 40) | (centreZBits << 18) | ((uint)index & 0x3FFFF));
    }

    /// <inheritdoc />
    public override string ToString() => $"S{Packed:X}";
}
