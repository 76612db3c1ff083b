using System.Collections.Generic;

namespace Zalteno.Core.World.Gen.Features
{
	/// <summary>
	/// A piece of terrain that is deliberately not a noise sample: a lake, a crater, a cliff.
	///
	/// A feature contributes a <i>surface</i> - an absolute height it wants the ground there to be -
	/// and an <i>influence</i>, how much of the ground's own noise it gets. Inside its footprint with
	/// influence 1 the surface replaces the noise entirely; with influence 0 the noise passes through
	/// untouched; in between they blend.
	/// </summary>
	public abstract class TerrainFeature
	{
		/// <summary>The authored bounding box, in world space: x0, z0, x1, z1.</summary>
		public abstract (float X0, float Z0, float X1, float Z1) Bounds { get; }

		/// <summary>
		/// Writes into <paramref name="surface"/> and <paramref name="influence"/>.
		/// Return <c>false</c> for "outside my footprint" - the sampler then costs nothing.
		/// </summary>
		public abstract bool Evaluate(float x, float z, float baseHeight, out float surface, out float influence);

		/// <summary>True if this feature manufactures ground that wasn't there (a lake basin, a
		/// crater).</summary>
		public abstract bool IsCarving { get; }

		/// <summary>A point this feature says must not stand above itself. False by default.</summary>
		public virtual bool Protects(float x, float z) => false;

		/// <summary>How far (m) the column lies from this feature's own standing water;
		/// <see cref="float.MaxValue"/> when it has none.</summary>
		public virtual float WaterDistance(float x, float z) => float.MaxValue;

		/// <summary>The height of this feature's water bed at the point; 0 by default.</summary>
		public virtual float WaterBed(float x, float z) => 0f;

		/// <summary>Adds this feature's water patches to <paramref name="into"/>; a feature without water adds none.</summary>
		public virtual void CollectWater(List<WaterPatch> into) { }

		/// <summary>True if the point lies inside <see cref="Bounds"/>, edges included.</summary>
		public bool Touches(float x, float z)
		{
			// Bounds is read once per call, so an override that computes it is evaluated a single
			// time here.
			var (x0, z0, x1, z1) = Bounds;
			// Inclusive on all four edges, so a point exactly on x1 or z1 touches. A box with x0 >
			// x1 or z0 > z1 touches nothing. This is only the box test; the footprint itself is
			// Evaluate's to decide.
			return x >= x0 && x <= x1 && z >= z0 && z <= z1;
		}
	}
}
