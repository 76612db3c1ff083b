using Godot;

namespace Zalteno.Core.World.Water;


/// <summary>
/// A volume that claims the water. Any object inside it that moves through the
/// water (a boat for now) asks here: how high the surface is, and which way and
/// how fast the current runs.
///
/// Boxes win: the surface is the highest box surface above the point, and the
/// current is that box's own Flow. Where no box claims the point, the open sea
/// (WaterSystem) answers with its wave height.
///
/// Read by Boat.cs.
/// </summary>
[GlobalClass]
public partial class WaterVolume : Area3D
{

	// ─── Settings ────────────────────────────────────────────────────────────

	/// <summary>
	/// Added to the measured top of the collision shapes to give the surface.
	/// </summary>
	[Export] public float SurfaceOffset { get; set; }

	/// <summary>
	/// The surface level of this volume.
	/// </summary>
	public virtual float SurfaceY { get; protected set; }

	/// <summary>
	/// The current this volume reports.
	/// </summary>
	public Vector3 Flow { get; set; }   // m/s per axis

	public override void _Ready()
	{
		// Measured once here, so moving the node or resizing its shapes afterwards leaves SurfaceY
		// unchanged.
		SurfaceY = MeasureSurface() + SurfaceOffset;
	}

	/// <summary>The surface height at the given point.</summary>
	public virtual float SurfaceAt(Vector3 globalPoint) => SurfaceY;

	/// <summary>Along-flow slope of the surface at the spot (0 for a flat volume).</summary>
	public virtual float SurfaceSlopeAt(Vector3 globalPoint,
		Vector3 horizontalVelocity) => 0f;

	public static WaterSample SampleAt(PhysicsDirectSpaceState3D space, Vector3 probe,
		uint waterMask = 16u)
	{
		WaterVolume Fullest = null;
		// Starts at negative infinity so the first volume whose surface reaches the probe always
		// wins.
		float Surface = float.NegativeInfinity;
		if (space != null)
		{
			foreach (Godot.Collections.Dictionary hit in Rays.At(space, probe, waterMask, true, 4))
			{
				if (hit[Interned.Key("collider")].As<GodotObject>() is WaterVolume Candidate)
				{
					float Measured = Candidate.SurfaceAt(probe);
					// A volume whose surface lies below the probe does not claim it. With the
					// strict comparison, the earlier hit keeps a tie.
					if (Measured < probe.Y || Measured <= Surface) continue;
					Fullest = Candidate; Surface = Measured;
				}
			}
		}
		// Open sea: only when no box claims the point.
		if (Fullest == null)
		{
			WaterSystem Sea = WaterSystem.Instance;
			if (Sea != null && Sea.HasWaterAt(probe))
			{
				float H = Sea.GetWaveHeight(probe);
				// The sea claims the point only when its wave is at or above the probe.
				if (H >= probe.Y)
				{
					Fullest = Sea;
					Surface = H;
				}
			}
		}
		// The default sample has a null Volume, so HasWater is false and DepthAt returns 0.
		if (Fullest == null) return default;
		return new WaterSample(Fullest, Surface, Fullest.Flow);
	}

	/// <summary>
	/// First water volume hit by a ray cast straight down from topY over reach,
	/// or null. surfaceY receives its surface height at the hit.
	/// </summary>
	public static WaterVolume FindBelow(PhysicsDirectSpaceState3D space,
		float x, float z, float topY, float reach, out float surfaceY)
	{
		// This value is left at 0 when nothing is hit.
		surfaceY = 0f;
		RayHit WaterHit = Rays.Cast(space,
			new Vector3(x, topY, z), new Vector3(x, topY - reach, z), 16u, default(Rid), true);
		if (WaterHit.Collided
			&& WaterHit.ColliderAs<WaterVolume>() is WaterVolume First)
		{
			// The surface is read at the hit position, not at the top of the ray.
			surfaceY = First.SurfaceAt(WaterHit.Position);
			return First;
		}
		return null;
	}

	/// <summary>How deep below the surface this point is — the buoyancy measure.</summary>
	public virtual float DepthAt(Vector3 globalPoint) => (float)(SurfaceAt(globalPoint) - globalPoint.Y);

	/// <summary>Local bounding box of a collision shape.</summary>
	public static Aabb LocalBounds(Shape3D shape) => shape switch
	{
		BoxShape3D box => new Aabb(-box.Size * 0.5f, box.Size),
		CylinderShape3D cylinder => Round(cylinder.Radius, cylinder.Height),
		CapsuleShape3D capsule => Round(capsule.Radius, capsule.Height),
		SphereShape3D sphere => Round(sphere.Radius, sphere.Radius * 2f),
		_ => shape.GetDebugMesh().GetAabb(),
	};

	/// <summary>
	/// For example, radius 1 and height 4 give a box from (-1,-2,-1) with size (2,4,2). Spheres
	/// pass 2r as the height.
	/// </summary>
	private static Aabb Round(float radius, float height)
		=> new Aabb(new Vector3(-radius, -height * 0.5f, -radius),
			new Vector3(radius * 2f, height, radius * 2f));

	/// <summary>
	/// Highest corner of all child collision shapes in world space, or the
	/// node's own height when it has none.
	/// </summary>
	private float MeasureSurface()
	{
		float Top = float.NegativeInfinity;
		foreach (Node child in GetChildren())
		{
			if (child is CollisionShape3D Collider && Collider.Shape != null)
			{
				Aabb Bounds = LocalBounds(Collider.Shape);
				for (int Corner = 0; Corner < 8; Corner++)
				{
					// Transforming every corner to world space keeps rotated or scaled shapes
					// correct. An unrotated box of size 2 centred at y=5 gives a top of 6.
					Vector3 Point = Collider.GlobalTransform * Bounds.GetEndpoint(Corner);
					Top = (float)Mathf.Max(Top, Point.Y);
				}
			}
		}
		// With no usable shapes, the node's own height stands in.
		return (float)(float.IsNegativeInfinity(Top) ? GlobalPosition.Y : Top);
	}

	// ─── Read once ───────────────────────────────────────────────────────────
	//
	// The volume that claimed a point, its surface there and its current.
	public readonly record struct WaterSample(WaterVolume Volume, float SurfaceY, Vector3 Flow)
	{
		public readonly bool HasWater => Volume != null;

		/// <summary>Depth under coordinate `y` (positive = below the surface).</summary>
		public float DepthAt(float y) => Volume != null ? SurfaceY - y : 0f;

		/// <summary>Along-flow slope at the point.</summary>
		public float SlopeAlong(Vector3 point, Vector3 horizontalVelocity)
			=> Volume != null ? Volume.SurfaceSlopeAt(point, horizontalVelocity) : 0f;
	}
}
