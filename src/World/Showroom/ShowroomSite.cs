using System;
using Godot;

namespace Zalteno.Core.World.Showroom;

/// <summary>Where the dev showroom goes: the first spot near the spawn that can hold it.</summary>
public static class ShowroomSite
{
	/// <summary>The world these numbers are measured in.</summary>
	public const string PresetId = "testworld";

	/// <summary>Half the site's width.</summary>
	public const float HalfWidth = 50f;

	/// <summary>Distance behind the spawn the site may reach.</summary>
	public const float Back = 32f;

	/// <summary>Distance ahead of the spawn the site may reach.</summary>
	public const float Front = 100f;

	/// <summary>The lowest any ground sample in the envelope may sit.</summary>
	public const float MinHeight = 3f;

	/// <summary>The most relief the envelope may have over its own width.</summary>
	public const float MaxRelief = 8f;

	private const float Step = 10f;

	private const float GoldenAngle = 2.3999631f;

	/// <summary>
	/// Finds the nearest legal site by spiralling out from <paramref name="cx"/>.
	/// </summary>
	public static Vector3? Find(System.Func<float, float, float> height, float cx = 0f, float cz = 0f, float startRadius = 0f)
	{
		// This is a golden-angle spiral. Radius grows with the square root of n, so tries spread
		// evenly over area. Since n starts at 1, the centre itself is never tested.
		for (var n = 1; n < 900; n++)
		{
			var radius = startRadius + 40f * MathF.Sqrt(n);
			var angle = n * GoldenAngle;
			var x = cx + MathF.Cos(angle) * radius;
			var z = cz + MathF.Sin(angle) * radius;
			if (Fits(height, x, z))
				return new Vector3(x, height(x, z), z);
		}
		return null;
	}

	/// <summary>Whether a point lies inside the showroom's site envelope, widened by six metres and <paramref name="margin"/>.</summary>
	public static bool Clears(Vector3 site, float x, float z, float margin)
	{
		// The envelope is a rectangle, longer ahead of the site than behind it.
		if (Math.Abs(x - site.X) > HalfWidth + 6f + margin) return false;
		return z >= site.Z - Back - 6f - margin
			&& z <= site.Z + Front + 6f + margin;
	}

	/// <summary>Whether the whole site envelope is legal land at this base.</summary>
	public static bool Fits(System.Func<float, float, float> height, float cx, float cz)
	{
		var floor = float.MaxValue;
		var peak = float.MinValue;
		// Only a 10 m grid is sampled: 11 columns by 14 rows, with the last row at dz = 98. Ground
		// between samples goes unchecked.
		for (var dx = -HalfWidth; dx <= HalfWidth; dx += Step)
			for (var dz = -Back; dz <= Front; dz += Step)
			{
				var sample = height(cx + dx, cz + dz);
				floor = MathF.Min(floor, sample);
				peak = MathF.Max(peak, sample);
			}
		// Every sample must be at least 3 high, and the spread between samples at most 8.
		return floor >= MinHeight && peak - floor <= MaxRelief;
	}
}
