using Godot;

namespace Zalteno.Core.Actor.Poses;

/// <summary>
/// Skeleton modifier that holds the right arm in a torch-carry pose. It aims
/// the upper arm and lower arm so each bone's +Y points along a configured
/// direction in the parent's space, rolls each about its aim axis, and then
/// twists the hand by a fixed euler offset.
/// </summary>
[GlobalClass]
public partial class TorchCarryPose : SkeletonModifier3D
{
	// Defaults: carry pose holding the torch in front of the body.
	/// <summary>Direction the upper arm's +Y should point, in the space of
	/// the upper arm's parent bone.</summary>
	[Export] public Vector3 AimUpperArm { get; set; } = new(-0.84f, -0.22f, 1.62f);
	/// <summary>Same for the lower arm (RightLowerArm).</summary>
	[Export] public Vector3 AimLowerArm { get; set; } = new(-0.01f, 0.39f, 0.60f);
	/// <summary>RightHand pose-space euler degrees (X, Y, Z) applied on top
	/// of its current pose rotation after the arm has been aimed. Zero
	/// leaves the hand untouched.</summary>
	[Export] public Vector3 HandDeg { get; set; } = new(0f, 105f, 0f);
	/// <summary>Roll (degrees, about the aim axis) applied to the upper arm.</summary>
	[Export] public float UpperArmRollDeg { get; set; } = 0f;
	/// <summary>Roll (degrees, about the aim axis) applied to the lower arm.</summary>
	[Export] public float LowerArmRollDeg { get; set; } = 30f;

	/// <summary>
	/// Bone lookup happens once, on the first modification pass; a bone missing then stays at -1
	/// for the lifetime of this modifier.
	/// </summary>
	private bool _resolved;
	private int _upperArm = -1;
	private int _lowerArm = -1;
	private int _hand = -1;

	/// <summary>
	/// Runs inside the skeleton's modification stack. Resolves the arm bones
	/// once, then aims the upper arm from its parent's global rest, aims the
	/// lower arm under the upper arm's new basis, and applies the hand twist.
	/// </summary>
	public override void _ProcessModificationWithDelta(double delta)
	{
		var skel = GetSkeleton();
		if (skel is null) return;
		if (!_resolved)
		{
			_upperArm = skel.FindBone("RightUpperArm");
			_lowerArm = skel.FindBone("RightLowerArm");
			_hand = skel.FindBone("RightHand");
			_resolved = true;
		}
		// Without the upper arm there is no anchor for the chain, so the lower arm and hand are
		// left as animated too.
		if (_upperArm < 0) return;

		int parent = skel.GetBoneParent(_upperArm);
		// The anchor is the parent's global rest, not its current pose, so the aim is independent
		// of whatever the animation does to the shoulder.
		Basis anchor = parent >= 0 ? skel.GetBoneGlobalRest(parent).Basis : Basis.Identity;
		// Chain: upper aim first, then the lower arm anchored on the basis the
		// upper arm was given, so the lower arm's aim is relative to the
		// corrected upper arm.
		var upperBasis = AimChain(skel, _upperArm, anchor, AimUpperArm, UpperArmRollDeg);
		// The returned goal is discarded because the hand twist is pose-relative and needs no
		// anchor.
		AimChain(skel, _lowerArm, upperBasis, AimLowerArm, LowerArmRollDeg);
		if (_hand >= 0 && HandDeg != Vector3.Zero)
		{
			// Euler order is Godot's default YXZ, so with several non-zero angles the result
			// depends on that order, not a plain per-axis sum.
			var q = Quaternion.FromEuler(new Vector3(
				Mathf.DegToRad(HandDeg.X), Mathf.DegToRad(HandDeg.Y), Mathf.DegToRad(HandDeg.Z)));
			// Right-multiplying applies the twist in the hand's own local frame, after its
			// animated rotation.
			skel.SetBonePoseRotation(_hand, skel.GetBonePoseRotation(_hand) * q);
		}
	}

	/// <summary>Aims one bone's +Y along <paramref name="aim"/>, rolls it about
	/// that axis, writes the resulting pose rotation relative to
	/// <paramref name="parentGlobal"/>, and returns the global basis it
	/// established so the next child bone can anchor on it.</summary>
	private static Basis AimChain(Skeleton3D skel, int bone, Basis parentGlobal,
		Vector3 aim, float rollDeg)
	{
		// A missing bone or a near-zero aim passes the parent basis through unchanged, so a child
		// still anchors on something valid.
		if (bone < 0 || aim.LengthSquared() < 0.0001f) return parentGlobal;
		aim = aim.Normalized();
		var rest = skel.GetBoneGlobalRest(bone).Basis;
		// Minimum-arc swing of the rest +Y onto the aim, roll composed as a
		// spin about the aim, then re-expressed in the parent's space.
		var q = FromTo(rest.Y.Normalized(), aim);
		// Roll is left-multiplied so it spins about the already-swung aim axis; applied first it
		// would spin about the rest +Y instead.
		if (rollDeg != 0f) q = new Quaternion(aim, Mathf.DegToRad(rollDeg)) * q;
		var goal = new Basis(q) * rest;
		// Converting the global goal into parent space: pose = parentGlobal⁻¹ · goal, which is
		// what SetBonePoseRotation expects.
		var pose = parentGlobal.Inverse() * goal;
		skel.SetBonePoseRotation(bone, pose.GetRotationQuaternion().Normalized());
		return goal;
	}

	/// <summary>Minimum-arc rotation from a to b, with a stable fallback for
	/// the antiparallel case.</summary>
	private static Quaternion FromTo(Vector3 a, Vector3 b)
	{
		float d = a.Dot(b);
		// Already aligned within about 0.26°; the half-angle formula below would still work but
		// this skips the work.
		if (d > 0.99999f) return Quaternion.Identity;
		if (d < -0.99999f)
		{
			// Antiparallel has no unique axis, so any perpendicular works; Right is tried first
			// and Up only if a lies along X.
			var axis = a.Cross(Vector3.Right);
			if (axis.LengthSquared() < 0.0001f) axis = a.Cross(Vector3.Up);
			return new Quaternion(axis.Normalized(), Mathf.Pi);
		}
		var c = a.Cross(b);
		// Half-angle form: for a=(0,1,0), b=(1,0,0), cross=(0,0,-1), d=0 gives (0,0,-1,1)
		// normalized, a 90° turn about -Z.
		return new Quaternion(c.X, c.Y, c.Z, 1f + d).Normalized();
	}
}
