using Godot;

namespace Zalteno.Core.World.Progression;

/// <summary>
/// The stable identity of one specific note stain.
///
/// The stain's region centre is the note's whole identity, packed into a single value - see
/// <see cref="Packed"/>.
/// </summary>
public readonly record struct NoteId(long Packed)
{
	/// <summary>Pack a stain centre: world x in the high 22 bits, z in the next 22, a caller index in
	/// the low 18.
	/// </summary>
	public static NoteId From(float centreX, float centreZ, int index = 0)
	{
		// Rounded, then kept as 22-bit two's complement, so the range is -2097152..2097151 and
		// values beyond it wrap. For example, -1 packs as 0x3FFFFF.
		long x = (long)Mathf.Round(centreX) & 0x3FFFFF;
		long z = (long)Mathf.Round(centreZ) & 0x3FFFFF;
		// x occupies bits 40 to 61, so Packed never goes negative. Index bits above 18 are dropped
		// (range 0..262143).
		return new NoteId((x << 40) | (z << 18) | (uint)(index & 0x3FFFF));
	}

	public (float X, float Z) Centre
	{
		get
		{
			// Restores the sign: 0x3FFFFF is at least 1<<21, so it becomes 0x3FFFFF - 0x400000 =
			// -1.
			float Extend(long bits) => bits >= 1 << 21 ? bits - (1 << 22) : bits;
			return (Extend((Packed >> 40) & 0x3FFFFF), Extend((Packed >> 18) & 0x3FFFFF));
		}
	}

	/// <summary>
	/// Hex form, e.g. Packed 0x1F gives "N1F".
	/// </summary>
	public override string ToString() => $"N{Packed:X}";
}
