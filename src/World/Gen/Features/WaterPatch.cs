using System;

namespace Zalteno.Core.World.Gen.Features
{
	/// <summary>
	/// A patch of standing water a feature holds: a disc where its two ends meet, and otherwise a
	/// capsule - the points within <see cref="Radius"/> of the segment from (<see cref="Ax"/>, <see cref="Az"/>)
	/// to (<see cref="Bx"/>, <see cref="Bz"/>) - with a surface height at each end and a depth.
	/// </summary>
	/// <param name="Shape">An optional outline. When non-null its <see cref="PondShape.Fraction"/> scales
	/// <see cref="Radius"/> by direction.</param>
	public readonly record struct WaterPatch(float Ax, float Az, float Bx, float Bz, float Radius, float SurfaceA, float SurfaceB, float Depth, long Run, int Index, PondShape Shape = null)
	{
		/// <summary>The outline's reach along the direction (dx, dz) from its centre: the radius, scaled
		/// by <see cref="Shape"/> where there is one.</summary>
		public float RadiusToward(float dx, float dz) => Shape != null ? Radius * Shape.Fraction(dx, dz) : Radius;

		/// <summary>True where the segment from (<see cref="Ax"/>, <see cref="Az"/>) to (<see cref="Bx"/>,
		/// <see cref="Bz"/>) has no length, so the patch is a disc.</summary>
		public bool IsRound => Ax == Bx && Az == Bz;
		/// <summary>
		/// Midpoint of the two ends, and for a round patch simply (Ax, Az). For example, ends (0,
		/// 0) and (10, 4) give (5, 2). It is not weighted by Shape, so with an outline it is only
		/// the segment's middle.
		/// </summary>
		public (float X, float Z) Centre => ((Ax + Bx) * 0.5f, (Az + Bz) * 0.5f);

		/// <summary>The surface as one height, the mean of the surfaces at the two ends.</summary>
		public float SurfaceY => (SurfaceA + SurfaceB) * 0.5f;
	}
}
