using System;
using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Player;

namespace Zalteno.Core.Actor.Poses;

/// Redirects the two-handed aim into the spine so the barrel can actually point
/// at the sights while the feet stay planted.
[GlobalClass]
public partial class GunAimPose : SkeletonModifier3D
{
	static readonly string[] SpineBones = { "Spine", "Chest", "UpperChest" };

	public Node Character { get; set; }
	public float Pitch { get; set; }
	public float SightTilt { get; set; }
	public Basis SocketBasis { get; set; } = GunHold.Pistol.SocketBasis;
	[Export] public float MaxBend { get; set; } = Mathf.DegToRad(65f);
	[Export] public float Sign { get; set; } = -1f;
	[Export] public float MaxTwist { get; set; } = Mathf.DegToRad(35f);
	public float AimYaw { get; set; }

	readonly int[] _bones = new int[SpineBones.Length];
	readonly Basis[] _globals = new Basis[SpineBones.Length];
	bool _resolved;
	/// <summary>
	/// -2 means not looked up yet; -1 is what FindBone returns for a missing bone, so an absent
	/// bone is cached and never searched again.
	/// </summary>
	int _handBone = -2;
	int _neckBone = -2;
	float _twist;
	float _bend;
	const float LevelBlendTime = 0.08f;
	// Blended rather than toggled so the roll comes out over a few frames when the
	// player stops aiming, instead of snapping with the next frame's pose solve.
	float _levelWeight;

	public override void _ProcessModification() => _ProcessModificationWithDelta(GetProcessDeltaTime());

	public void _ProcessModificationWithDelta(double delta)
	{
		var skeleton = GetSkeleton();
		if (skeleton is null)
			return;

		// Bone names are resolved once, so a skeleton renamed or rebuilt later keeps the old
		// indices.
		if (!_resolved)
		{
			for (int i = 0; i < SpineBones.Length; i++)
				_bones[i] = skeleton.FindBone(SpineBones[i]);
			_resolved = true;
		}

		var globals = _globals;
		int found = 0;
		for (int i = 0; i < _bones.Length; i++)
		{
			if (_bones[i] < 0)
				continue;
			// Every axis is read from the pose before any bend is added, so each bone turns about
			// its animated frame and not one already moved by the bones below it.
			globals[i] = skeleton.GetBoneGlobalPose(_bones[i]).Basis.Orthonormalized();
			found++;
		}
		if (found == 0 || Influence <= 0.001f)
		{
			// With nothing to bend, the roll blend restarts from zero rather than
			// decaying through it.
			_levelWeight = 0f;
			return;
		}

		bool firstPerson = Character is PlayerController { IsFirstPersonVisuals: true };
		if (firstPerson && Character is PlayerController { HoldingFirearm: false })
		{
			// Without a firearm there is no barrel to line up, so the spine is left
			// as animated.
			return;
		}

		var barrel = AnimatedBarrel(skeleton);

		if (firstPerson)
		{
			// The eye continues the aim meaning and the view pitch, so the gun
			// goes level for the sweeps aiming is judged by and the body still
			// turns for the shots.
			float viewPitch = (Character as PlayerController)?.AimPitch ?? Pitch;
			float target = viewPitch + SightTilt;
			// The barrel is unit length, so asin of Y is its elevation; the clamp keeps rounding
			// past ±1 from giving NaN.
			float have = (float)Mathf.Asin(Mathf.Clamp(barrel.Y, -1d, 1d));
			// Unlike the third-person path, this is neither clamped to MaxBend nor smoothed, so
			// the whole error goes in the same frame.
			_bend = target - have;

			// Heading is measured from +Z toward +X, the same convention as AimYaw.
			float tilt = (float)(Mathf.Atan2(barrel.X, barrel.Z) - AimYaw);
			_twist = Mathf.Clamp(-tilt, -MaxTwist, MaxTwist);

			// Split across the bones that exist, so with three found a 30° error becomes 10° per
			// bone and the chain sums to the full angle.
			float bend = (float)(Influence * Sign * _bend / found);
			float twist = (float)(Influence * _twist / found);

			// Read once, before the marched chest moves the eye back out with it.
			if (_neckBone == -2)
				_neckBone = skeleton.FindBone("Neck");
			Vector3 eyeBefore = EyeOf(skeleton);
			int chestBone = _bones[^1];
			Basis chestBefore = chestBone < 0
				? Basis.Identity
				: skeleton.GetBoneGlobalPose(chestBone).Basis.Orthonormalized();

			// SpineBones runs spine to upper chest, and a rotation high in the chain
			// lifts the head around a pivot. The march is what the gun needs; the
			// pivot about the eye below is what decouples the head and gaze from it again.
			for (int i = 0; i < _bones.Length; i++)
			{
				int b = _bones[i];
				if (b < 0)
					continue;

				var inverse = globals[i].Inverse();
				// World right and up expressed in the bone's own frame, so the local rotation
				// below turns about world axes.
				var right = (inverse * Vector3.Right).Normalized();
				var up = (inverse * Vector3.Up).Normalized();
				skeleton.SetBonePoseRotation(b, (skeleton.GetBonePoseRotation(b)
						* new Quaternion(up, twist) * new Quaternion(right, bend))
					.Normalized());
			}

			// Roll is levelled last, so it is measured on the hand after both the bend and the eye
			// correction.
			PivotAboutEye(skeleton, eyeBefore, chestBefore, chestBone);
			LevelWeaponRoll(skeleton, (float)delta);
			return;
		}

		float bend3p = (float)(Influence * Sign * BendToPitch(barrel, (float)delta) / found);
		float twist3p = (float)(Influence * TwistToBody(barrel, (float)delta) / found);

		for (int i = 0; i < _bones.Length; i++)
		{
			int b = _bones[i];
			if (b < 0)
				continue;

			var inverse = globals[i].Inverse();
			var right = (inverse * Vector3.Right).Normalized();
			var up = (inverse * Vector3.Up).Normalized();
			skeleton.SetBonePoseRotation(b, (skeleton.GetBonePoseRotation(b)
					* new Quaternion(up, twist3p) * new Quaternion(right, bend3p))
				.Normalized());
		}
		LevelWeaponRoll(skeleton, (float)delta);
	}

	/// Stops the spine bend rolling the gun into rest.
	///
	/// The marched chain bends the gun up and that is the whole point, but the spine
	/// rotates about its own pitch axis rather than about the aim, so the barrel comes
	/// with a roll about the boresight. While aiming, this rolls the hand back so the
	/// gun sits upright again.
	void LevelWeaponRoll(Skeleton3D skeleton, float delta)
	{
		bool aiming = Character is PlayerController { IsAiming: true, IsReloading: false };
		// Moves at 1/LevelBlendTime per second, so a full blend takes 0.08 s, about five frames at
		// 60 fps. A zero delta jumps straight to the target.
		_levelWeight = delta > 0f
			? Mathf.MoveToward(_levelWeight, aiming ? 1f : 0f, delta / LevelBlendTime)
			: (aiming ? 1f : 0f);
		float weight = _levelWeight * (float)Influence;
		if (weight <= 0.001f)
			return;

		if (_handBone == -2)
			_handBone = skeleton.FindBone("RightHand");
		if (_handBone < 0)
			return;

		var rh = skeleton.GetBoneGlobalPose(_handBone).Basis.Orthonormalized();
		// The barrel axis is taken through the socket basis, which is not
		// `Basis.Identity` to start with.
		var boresight = (SocketBasis * Vector3.Up).Normalized();
		var down = (rh * boresight).Normalized();

		// The prop's side axis, and world up projected onto the plane across the
		// boresight.
		var brassSide = (rh * (SocketBasis * Vector3.Left)).Normalized();
		// World up with its component along the barrel removed. When the barrel points straight up
		// or down this vanishes and roll has no meaning.
		var worldUp = Vector3.Up - down * Vector3.Up.Dot(down);
		if (worldUp.LengthSquared() < 0.0001f)
			return;
		worldUp = worldUp.Normalized();

		// Signed about the boresight, so counter-rotating against the drift above
		// brings the prop back rather than carrying it further around.
		float roll = (float)brassSide.SignedAngleTo(worldUp, down) * weight;
		if (Mathf.Abs(roll) < 0.00001f)
			return;

		// Applied at the hand, because the drift comes out of the whole chain once
		// the hands are added.
		var current = skeleton.GetBonePoseRotation(_handBone);
		// Multiplied on the right, so the turn is about the boresight in the hand's local frame.
		skeleton.SetBonePoseRotation(_handBone, (current * new Quaternion(boresight, roll))
			.Normalized());
	}

	/// Where the first-person eye is in skeleton space, from the neck the pivot is
	/// done about and the top spine bone it is done with.
	Vector3 EyeOf(Skeleton3D skeleton)
	{
		if (_neckBone < 0)
			return Vector3.Zero;

		var chest = _bones[^1] >= 0
			? skeleton.GetBoneGlobalPose(_bones[^1]).Basis.Orthonormalized()
			: Basis.Identity;
		return skeleton.GetBoneGlobalPose(_neckBone).Origin
			+ chest * PlayerController.FirstPersonEyeOffset;
	}

	/// Steps the pivot about the first-person eye instead of the spine bone.
	void PivotAboutEye(Skeleton3D skeleton, Vector3 eyeBefore, Basis chestBefore, int chestBone)
	{
		// Moving the lowest found spine bone carries the whole chain and head with it.
		int bone = Array.Find(_bones, b => b >= 0);
		if (_neckBone < 0 || bone < 0)
			return;

		// With a forward eye offset, the eye is carried around with the chest's
		// rotation rather than held exactly where it was.
		var target = Vector3.Zero;
		float eyeForward = (Character as PlayerController)?.FirstPersonEyeForward ?? 0f;
		if (eyeForward > 0f && chestBone >= 0 && skeleton.IsInsideTree())
		{
			// Horizontal forward, in the skeleton's own frame.
			var face = skeleton.GlobalTransform.Basis;
			var horizontal = face.Z;
			horizontal.Y = 0;
			if (horizontal.LengthSquared() > 1e-6f)
				target = face.Inverse() * (horizontal.Normalized() * eyeForward);
		}

		var eye = eyeBefore;
		if (target != Vector3.Zero)
		{
			var chestRotation = skeleton.GetBoneGlobalPose(chestBone).Basis.Orthonormalized()
				* chestBefore.Inverse();
			// The eye swings with the chest about a point eyeForward ahead of it, instead of
			// staying fixed.
			eye = eyeBefore + target - chestRotation * target;
		}

		var offset = EyeOf(skeleton) - eye;
		if (offset.LengthSquared() < 1e-8f)
			return;

		// Converted into the parent's frame, then moved against the offset so the
		// eye stays where it was.
		int parentBone = skeleton.GetBoneParent(bone);
		var basis = parentBone >= 0
			? skeleton.GetBoneGlobalPose(parentBone).Basis
			: Basis.Identity;
		skeleton.SetBonePosePosition(bone,
			skeleton.GetBonePosePosition(bone) - basis.Inverse() * offset);
	}

	Vector3 AnimatedBarrel(Skeleton3D skeleton)
	{
		if (_handBone == -2)
			_handBone = skeleton.FindBone("RightHand");
		if (_handBone < 0)
			return Vector3.Back;

		var rh = skeleton.GetBoneGlobalPose(_handBone).Basis.Orthonormalized();
		return (rh * (SocketBasis * Vector3.Up)).Normalized();
	}

	/// Bends the spine about its own pitch axis until the barrel reaches the
	/// camera's look direction.
	///
	/// Both the current barrel pitch and what the camera wants are read each
	/// frame, so another modifier that moves the barrel shows up as an error
	/// and gets worked against.
	float BendToPitch(Vector3 barrel, float delta)
	{
		float current = (float)Mathf.Asin(Mathf.Clamp(barrel.Y, -1d, 1d));
		float want = Mathf.Clamp(Pitch + SightTilt - current, -MaxBend, MaxBend);
		// At 60 fps this closes about 27% of the gap each frame; Min caps the factor at 1 so a
		// long frame snaps rather than overshoots.
		_bend = Mathf.Lerp(_bend, want, Mathf.Min(1f, delta * 16f));
		return _bend;
	}

	/// Yaws the spine so the barrel heads the same way the camera does.
	///
	/// The spine turns the whole arm, so this is what keeps the sight line on the
	/// target when the aim swings far enough that turning the gun without the body
	/// would turn it off the shoulder.
	float TwistToBody(Vector3 barrel, float delta)
	{
		if (_handBone < 0)
			return 0f;

		float want = Mathf.Clamp(-(float)(Mathf.Atan2(barrel.X, barrel.Z) - AimYaw),
			-MaxTwist, MaxTwist);
		_twist = Mathf.Lerp(_twist, want, Mathf.Min(1f, delta * 12f));
		return _twist;
	}
}
