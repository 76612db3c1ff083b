using System;
using Godot;
using Zalteno.Core.World;

namespace Zalteno.Core.Client;

// Deterministic noise for the weather model, split from MenuSky.cs.
public partial class MenuSky
{
	private static float SmoothNoise(double x, uint salt)
	{
		// Floor, not truncation, so negative x lands in the correct cell.
		var cell = Math.Floor(x);
		var f = (float)(x - cell);
		var a = Hash((long) cell, salt);
		// The smoothed value is 0.5·(a+b) at f = 0.5 and equals a or b at the cell edges.
		var b = Hash((long) cell + 1, salt);
		// Hermite smoothing, not linear: the derivative is continuous across cells.
		return Mathf.Lerp(a, b, f * f * (3f - 2f * f));
	}

	// SplitMix64-style mixing, folded to [0, 1).
	private static float Hash(long cell, uint salt)
	{
		unchecked
		{
			ulong z = (ulong) cell * 0x9E3779B97F4A7C15UL ^ (ulong) salt * 0xBF58476D1CE4E5B9UL;
			z = (z ^ (z >> 31)) * 0x94D049BB133111EBUL;
			// Keeping the top 24 bits fits a float exactly. Dividing by 2^24 gives at most 16 777
			// 215/16 777 216, so the result is below 1.
			z = (z ^ (z >> 29)) >> 40;
			return z / 16_777_216f;
		}
	}
}
