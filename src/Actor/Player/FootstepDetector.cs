using System;
using Godot;
using Zalteno.Core.Audio;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;

namespace Zalteno.Core.Actor.Player;

/// <summary>
/// Foot touchdown detector. A foot plants when it has risen off the ground
/// and come back down. The ground under each foot comes from a down-ray
/// (a build collider underfoot sounds like wood); without a hit, the
/// terrain height under the foot is used and the surface is asked of the
/// supplied resolver.
/// </summary>
public sealed class FootstepDetector
{
	/// <summary>Minimum seconds between footstep events per foot.</summary>
	public float MinStepInterval { get; set; } = 0.18f;

	/// <summary>
	/// Called on each touchdown. Arguments are the ground contact point under
	/// the planting foot, its surface and which foot (left = true).
	/// </summary>
	public Action<Vector3, Surface, bool>? OnTouchdown { get; set; }

	/// <summary>The planting sole's centre (footstep probes anchor here).</summary>
	public Vector3 SoleCentre { get; private set; }

	/// <summary>Forward ground heading from the planting ankle toward the toe.</summary>
	public Vector3 FootForward { get; private set; }

	public struct Foot
	{
		public int BoneIndex;
		/// <summary>Toe bone — gives <see cref="FootForward"/>. -1 unknown.</summary>
		public int ToeIndex;
		public string BoneName;
		public bool InAir;
		public float PeakAltitude;
		public float PreviousAltitude;
		public float Cooldown;
		/// <summary>Foot bone height above the skeleton origin at rest.</summary>
		public float RestHeight;

		public Foot()
		{
			InAir = false;
			PeakAltitude = 0f;
			PreviousAltitude = 0f;
			Cooldown = 0f;
			RestHeight = 0f;
			BoneIndex = -1;
			ToeIndex = -1;
			BoneName = string.Empty;
		}
	}

	private Foot _leftFoot = new();
	private Foot _rightFoot = new();
	private bool _initialized;

	/// <summary>True once both feet resolved against the current skeleton.</summary>
	public bool IsConfigured => _leftFoot.BoneIndex >= 0 && _rightFoot.BoneIndex >= 0;

	/// <summary>
	/// Bind against a skeleton. The caller drives Update per-frame with the
	/// body position and grounded flag.
	/// </summary>
	public bool Bind(Skeleton3D skeleton)
	{
		_leftFoot = ResolveFoot(skeleton, "LeftFoot", "mixamorigLeftFoot", "foot_l");
		_rightFoot = ResolveFoot(skeleton, "RightFoot", "mixamorigRightFoot", "foot_r");
		// Toe bases give the biped its forward ground heading (placement
		// decals face along the stride, not along travel).
		_leftFoot.ToeIndex = FindBone(skeleton, "LeftToes", "LeftToeBase", "mixamorigLeftToeBase", "mixamorig_LeftToeBase", "toe_l");
		_rightFoot.ToeIndex = FindBone(skeleton, "RightToes", "RightToeBase", "mixamorigRightToeBase", "mixamorig_RightToeBase", "toe_r");
		_initialized = IsConfigured;
		return _initialized;
	}

	private static int FindBone(Skeleton3D skeleton, params string[] candidates)
	{
		foreach (string candidate in candidates)
		{
			int index = skeleton.FindBone(candidate);
			if (index >= 0) { return index; }
		}
		return -1;
	}

	private static Foot ResolveFoot(Skeleton3D skeleton, params string[] candidates)
	{
		foreach (string candidate in candidates)
		{
			int boneIndex = skeleton.FindBone(candidate);
			if (boneIndex < 0) { continue; }

			float restHeight = (float)skeleton.GetBoneGlobalRest(boneIndex).Origin.Y;
			// A rest height at or near zero falls back to 0.075, keeping both thresholds above the
			// ground.
			if (restHeight <= 0.001f) { restHeight = 0.075f; }

			return new Foot
			{
				BoneIndex = boneIndex,
				BoneName = candidate,
				RestHeight = restHeight,
				PreviousAltitude = restHeight,
				Cooldown = 0.5f,
			};
		}
		return new Foot();
	}

	/// <summary>Drop foot state (animation-set hot swap).</summary>
	public void Reset()
	{
		// Cooldown restarts at 0.2, just over the default 0.18 interval, so a step can fire almost
		// at once after a swap.
		_leftFoot.InAir = false; _leftFoot.PeakAltitude = 0f; _leftFoot.Cooldown = 0.2f;
		_rightFoot.InAir = false; _rightFoot.PeakAltitude = 0f; _rightFoot.Cooldown = 0.2f;
	}

	/// <summary>
	/// Evaluate one frame. <paramref name="bodyPosition"/> gives the ground
	/// height when no terrain is available; grounded gates airborne peaks;
	/// surface is resolved via the supplied hook.
	/// </summary>
	public void Update(Skeleton3D skeleton, World3D? world3D, Vector3 bodyPosition,
		bool grounded, float speed, float dt, Func<Vector3, Surface> surfaceResolver)
	{
		// Binding is lazy; while either foot bone is missing, every frame retries Bind and then
		// returns.
		if (!_initialized && !Bind(skeleton)) { return; }

		// Foot is a mutable struct, so it goes by ref; a copy would drop the frame's updates.
		UpdateFoot(ref _leftFoot, skeleton, world3D, bodyPosition, grounded, speed,
			dt, surfaceResolver, isLeft: true);
		UpdateFoot(ref _rightFoot, skeleton, world3D, bodyPosition, grounded, speed,
			dt, surfaceResolver, isLeft: false);
	}

	private void UpdateFoot(ref Foot foot, Skeleton3D skeleton, World3D? world3D,
		Vector3 bodyPosition, bool grounded, float speed, float dt,
		Func<Vector3, Surface> surfaceResolver, bool isLeft)
	{
		foot.Cooldown += dt;

		float restHeight = foot.RestHeight > 0.01f ? foot.RestHeight : 0.075f;
		// Worked example with the fallback rest height 0.075: lifted above 0.11, and a step needs
		// a peak of 0.145.
		float liftedThreshold = restHeight + 0.035f;  // foot counts "in the air"
		float peakDepth = restHeight + 0.070f;        // minimum lift to count a step

		// Outside the tree the global transform isn't available, so the local transform stands in.
		Transform3D skelTransform = skeleton.IsInsideTree()
			? skeleton.GlobalTransform : skeleton.Transform;
		Vector3 worldPosition = skelTransform * skeleton.GetBoneGlobalPose(foot.BoneIndex).Origin;

		// Down-ray from the sole: what collider is directly under the foot?
		// A build collider underfoot sounds like wood; without a hit the
		// terrain height under the foot is the ground.
		float terrainY; Vector3 hitPoint; bool hitBuild = false;
		PhysicsDirectSpaceState3D? ds = world3D?.DirectSpaceState;
		if (ds != null)
		{
			// The ray spans from 0.35 above the bone to 0.55 below it, so it catches ground just
			// above or below the sole.
			RayHit ray = Rays.Cast(ds, worldPosition + Vector3.Up * 0.35f, worldPosition + Vector3.Down * 0.55f, 65u, default(Rid), false);
			if (ray.Collided)
			{
				hitPoint = ray.Position; terrainY = (float)hitPoint.Y;
				hitBuild = BuildField.IsBuildCollider(ray.Collider);
			}
			else
			{
				terrainY = (float)(WorldRuntime.Current?.HeightAt((float)worldPosition.X, (float)worldPosition.Z) ?? bodyPosition.Y);
				hitPoint = new Vector3(worldPosition.X, terrainY, worldPosition.Z);
			}
		}
		else
		{
			terrainY = (float)(WorldRuntime.Current?.HeightAt((float)worldPosition.X, (float)worldPosition.Z) ?? bodyPosition.Y);
			hitPoint = new Vector3(worldPosition.X, terrainY, worldPosition.Z);
		}

		// Foot altitude over this sample's ground, clamped to its height
		// above the skeleton origin.
		float boneAltitude = (float)(worldPosition.Y - terrainY);
		// The smaller of the two heights is used, so ground sampled well below the body, such as
		// off a ledge, can't inflate the lift beyond the foot's height above the skeleton origin.
		float sampleGround = Mathf.Min(boneAltitude, (float)(worldPosition.Y - skelTransform.Origin.Y));

		// While airborne only the peak is tracked. The landing step fires on the first grounded
		// frame that meets the conditions below.
		if (!grounded)
		{
			foot.InAir = true;
			foot.PeakAltitude = Mathf.Max(foot.PeakAltitude, sampleGround);
			foot.PreviousAltitude = sampleGround;
			return;
		}

		if (sampleGround >= peakDepth)
			{ foot.InAir = true; foot.PeakAltitude = Mathf.Max(foot.PeakAltitude, sampleGround); }

		// The 0.02 tolerance lets a foot that is level or slightly rising at contact still count
		// as having come down.
		bool fell = sampleGround <= foot.PreviousAltitude + 0.02f;
		// A step fires only when all of these hold: the foot was lifted at least peakDepth, it is
		// back within liftedThreshold, it isn't rising, and MinStepInterval has passed for this
		// foot.
		if (foot.InAir && foot.PeakAltitude >= peakDepth && sampleGround <= liftedThreshold
			&& fell && foot.Cooldown >= MinStepInterval)
		{
			foot.InAir = false;
			foot.PeakAltitude = 0f; foot.Cooldown = 0f;
			// Footstep probes anchor at the contact sole centre on measured
			// ground (the toe refinement below only shapes surface/heading).
			SoleCentre = hitPoint;
			FootForward = Vector3.Zero;
			if (foot.ToeIndex >= 0)
			{
				Vector3 toe = skelTransform * skeleton.GetBoneGlobalPose(foot.ToeIndex).Origin;
				Vector3 fwd = new(toe.X - worldPosition.X, 0, toe.Z - worldPosition.Z);
				// 0.0009 is 0.03 squared. With the toe under 3 cm from the ankle horizontally, the
				// heading is left zero and the sole centre stays at the hit point.
				if (fwd.LengthSquared() > 0.0009f)
				{
					FootForward = fwd.Normalized();
					SoleCentre = new Vector3((worldPosition.X + toe.X) * 0.5f,
						hitPoint.Y, (worldPosition.Z + toe.Z) * 0.5f);
				}
			}
			// Build colliders always sound as wood; the resolver is asked only otherwise.
			Surface surface = hitBuild ? Surface.Wood : surfaceResolver(hitPoint);
			OnTouchdown?.Invoke(hitPoint, surface, isLeft);
		}

		// When nearly still, a low foot clears its lifted state, so idle sway can't build up a
		// peak that later fires a step.
		if (speed < 0.2f && sampleGround <= liftedThreshold)
		{
			foot.InAir = false; foot.PeakAltitude = 0f;
		}
		// This must run last: the next frame's fall test compares against it.
		foot.PreviousAltitude = sampleGround;
	}
}
