using Godot;

using Zalteno.Core.Actor.Player;

namespace Zalteno.Core.Actor.Poses
{
	/// <summary>
	/// Counter-turns the skull (and, a little, the neck) toward the current aim point at its own tempo, so the head follows the aim
	/// without the skeleton snapping.
	/// </summary>
	[GlobalClass]
	public partial class HeadAimPose : SkeletonModifier3D
	{
		/// <summary>
		/// Yaw budget either side of forward, in radians.
		/// </summary>
		[Export] public float MaxTurn { get; set; } = Mathf.DegToRad(70f);

		/// <summary>
		/// Pitch budget up or down, in radians.
		/// </summary>
		[Export] public float MaxPitch { get; set; } = Mathf.DegToRad(35f);

		/// <summary>
		/// Share of a turn the neck bone takes; the skull takes the remainder, so <c>1 - NeckShare</c>.
		/// </summary>
		[Export] public float NeckShare { get; set; } = 0.4f;

		/// <summary>
		/// Slew rate, per second: each frame the facing moves <c>delta * Ease</c> of the way toward its target.
		/// </summary>
		[Export] public float Ease { get; set; } = 10f;

		// -2 until the skeleton has been looked up once. A negative index afterwards means the bone is missing; a missing head turns
		// the whole modifier off.
		private int _neck = -2;
		private int _head = -2;
		private int _chest = -2;

		// The eased facing, in skeleton space. It is kept apart from the measured pose so the head follows at its own rate.
		private Vector3 _facing = Vector3.Back;

		/// <summary>
		/// Where to look, in world space. Used while <see cref="HasTarget"/> is set.
		/// </summary>
		public Vector3 LookAt { get; set; }

		/// <summary>
		/// When false, the facing eases back toward the animated head's own direction.
		/// </summary>
		public bool HasTarget { get; set; }

		/// <summary>
		/// Logs the per-frame filter output when turned on.
		/// </summary>
		public static bool Trace { get; set; }

		/// <summary>
		/// The character this pose belongs to. When it is a <see cref="PlayerController"/>, its head-hiding and first-person flags are
		/// honoured. Its name is used in the trace output.
		/// </summary>
		public Node Character { get; set; }

		/// <inheritdoc />
		public override void _ProcessModification() => _ProcessModificationWithDelta(GetProcessDeltaTime());

		public void _ProcessModificationWithDelta(double delta)
		{
			Skeleton3D skel = GetSkeleton();
			if (skel is null)
			{
				return;
			}

			// FindBone gives -1 for a missing bone, so the -2 sentinel makes this lookup run only
			// once.
			if (_head is -2)
			{
				_head = skel.FindBone("Head");
				_neck = skel.FindBone("Neck");
				_chest = skel.FindBone("UpperChest");
				// The chest falls back from UpperChest to Chest to Spine. If none exist, the
				// budget is taken in skeleton space.
				if (_chest < 0)
					_chest = skel.FindBone("Chest");
				if (_chest < 0)
					_chest = skel.FindBone("Spine");
			}

			if (_head < 0)
			{
				return;
			}

			// A head hidden for a wall is shrunk by scaling its bone; otherwise its scale is put back to one.
			Vector3 wantedScale = Character is PlayerController { IsHeadHiddenForWall: true }
				? PlayerController.HiddenHeadScale
				: Vector3.One;
			if (!skel.GetBonePoseScale(_head).IsEqualApprox(wantedScale))
			{
				skel.SetBonePoseScale(_head, wantedScale);
			}

			// The neck is always kept at unit scale, since scaling a parent compounds into every child.
			if (_neck >= 0)
			{
				if (!skel.GetBonePoseScale(_neck).IsEqualApprox(Vector3.One))
				{
					skel.SetBonePoseScale(_neck, Vector3.One);
				}
			}

			// The first-person view shows no head, so there is nothing to turn.
			if (Character is PlayerController { IsFirstPersonVisuals: true })
			{
				return;
			}

			// Bone poses may carry scale, so the bases are orthonormalized.
			Basis head = skel.GetBoneGlobalPose(_head).Basis.Orthonormalized();
			Basis inverseGround = skel.GlobalTransform.Basis.Orthonormalized().Inverse();

			Vector3 have = head.Z.Normalized();
			Vector3 want = have;
			if (HasTarget)
			{
				// Measured from the head bone's origin in world space.
				Vector3 pivot = skel.GlobalTransform * skel.GetBoneGlobalPose(_head).Origin;
				Vector3 toward = LookAt - pivot;
				// A target within 1 cm of the head has no usable direction, so the head keeps its
				// animated facing.
				if (toward.LengthSquared() > 0.0001f)
				{
					want = (inverseGround * toward).Normalized();
				}
			}

			// Unresolved, non-finite inputs bail out before the trace or the turn.
			if (!want.IsFinite() || !have.IsFinite())
			{
				return;
			}

			// The budget is measured in the chest bone's frame.
			Basis chestBasis = _chest >= 0
				? skel.GetBoneGlobalPose(_chest).Basis.Orthonormalized()
				: Basis.Identity;
			want = LimitTurnInFrame(want, chestBasis, MaxTurn, MaxPitch);

			// Ease the facing toward the clamped target, then keep it inside the budget.
			_facing = BoneMath.SlerpDirection(_facing, want, Mathf.Clamp((float)delta * Ease, 0f, 1f));
			// The chest may have moved since the last frame, so the eased facing is clamped again.
			_facing = LimitTurnInFrame(_facing, chestBasis, MaxTurn, MaxPitch);

			// The basis the head has to end up at, and the turn that takes the skull there from wherever the pose has left it.
			Basis aim = AimBasis(_facing);
			Quaternion aimOrientation = aim.GetRotationQuaternion();

			Quaternion currentOrientation = head.GetRotationQuaternion();
			// This is left-multiplied, so it is the skeleton-space rotation that carries the
			// current head basis onto the aim basis.
			Quaternion turnRotation = aimOrientation * currentOrientation.Inverse();

			Quaternion turn = turnRotation.Normalized();
			// q and -q are the same rotation. Flipping to a non-negative W gives the short way
			// round, so the angle below stays within 0 to pi instead of up to 2 pi.
			if (turn.W < 0f)
			{
				turn = -turn;
			}

			// For a unit quaternion W is cos(angle / 2). For example, W = 0.966 gives an angle of
			// about 30 degrees.
			float angle = (float)(2f * Mathf.Acos(Mathf.Clamp(turn.W, -1f, 1f)));
			if (angle < 0.0001f)
			{
				return;
			}

			Vector3 axis = new(turn.X, turn.Y, turn.Z);
			float axisLength = (float)axis.LengthSquared();
			// When W is near 1 the axis has no usable direction.
			if (axisLength < 1e-10f)
			{
				return;
			}

			axis /= Mathf.Sqrt(axisLength);

			if (Trace)
			{
				GD.Print($"[head] {Character?.Name ?? skel.Name} have={have.Snapped(Vector3.One * 0.01f)} " +
				         $"want={want.Snapped(Vector3.One * 0.01f)} " +
				         $"turn={Mathf.RadToDeg(angle):0.0} influence={Influence:0.00} target={HasTarget}");
			}

			// The skeleton-space turn is split between neck and skull about one axis. With
			// NeckShare 0.4, a 30 degree turn is 12 degrees on the neck and 18 on the skull.
			Turn(skel, _neck, axis, angle * NeckShare);
			Turn(skel, _head, axis, angle * (1f - NeckShare));
		}

		/// <summary>
		/// <paramref name="want"/> with its turn clamped by <see cref="LimitTurn(Vector3,float,float)"/>, taken in
		/// <paramref name="chestBasis"/>'s frame.
		/// </summary>
		public static Vector3 LimitTurnInFrame(Vector3 want, Basis chestBasis, float maxYaw, float maxPitch)
		{
			Basis chestInverse = chestBasis.Orthonormalized();
			Vector3 local = LimitTurn(chestInverse.Inverse() * want, maxYaw, maxPitch);
			return (chestInverse * local).Normalized();
		}

		/// <summary>
		/// <paramref name="want"/> with its yaw either side of forward clamped to <paramref name="maxTurn"/> radians and its pitch clamped
		/// to the default pitch budget.
		/// </summary>
		public static Vector3 LimitTurn(Vector3 want, float maxTurn)
		{
			return LimitTurn(want, maxTurn, DefaultMaxPitch);
		}

		/// <summary>
		/// <paramref name="want"/> with the yaw either side of forward clamped to <paramref name="maxYaw"/> and the pitch up or down clamped
		/// to <paramref name="maxPitch"/>, so the look budget can be wider sideways than up and down.
		/// </summary>
		public static Vector3 LimitTurn(Vector3 want, float maxYaw, float maxPitch)
		{
			// A zero-length input has no direction, so it maps to straight forward.
			if (want.LengthSquared() < 1e-12f)
			{
				return Vector3.Back;
			}

			Vector3 n = want.Normalized();
			// Yaw is measured from +Z and pitch from the horizontal plane. Looking along +X gives
			// a yaw of 90 degrees, which a 70 degree budget turns into about (0.94, 0, 0.34).
			float yaw = (float)Mathf.Clamp(Mathf.Atan2(n.X, n.Z), -maxYaw, maxYaw);
			float flat = (float)Mathf.Sqrt(n.X * n.X + n.Z * n.Z);
			float pitch = (float)Mathf.Clamp(Mathf.Atan2(n.Y, flat), -maxPitch, maxPitch);

			float horizontal = Mathf.Cos(pitch);
			return new Vector3(Mathf.Sin(yaw) * horizontal, Mathf.Sin(pitch), Mathf.Cos(yaw) * horizontal).Normalized();
		}

		/// <summary>
		/// The pitch budget used by the two-argument <see cref="LimitTurn(Vector3,float)"/>, 35 degrees.
		/// </summary>
		private const float DefaultMaxPitch = 0.61086524f;

		/// <summary>
		/// An orthonormal basis whose Z axis points along <paramref name="forward"/>, with Y kept as close to up as possible.
		/// </summary>
		public static Basis AimBasis(Vector3 forward)
		{
			Vector3 back = forward.LengthSquared() > 1e-12f ? forward.Normalized() : Vector3.Back;
			// Up × back is zero when looking straight up or down. Right is used then, so the basis
			// stays defined.
			Vector3 right = Vector3.Up.Cross(back);
			right = right.LengthSquared() < 1e-6f ? Vector3.Right : right.Normalized();

			return new Basis(right, back.Cross(right).Normalized(), back);
		}

		/// <summary>
		/// Rotates a bone's pose about an axis given in skeleton space.
		/// </summary>
		private static void Turn(Skeleton3D skeleton, int bone, Vector3 axis, float angle)
		{
			if (bone < 0 || Mathf.IsZeroApprox(angle))
			{
				return;
			}

			// The bone's basis may carry scale, so it is orthonormalized before inverting.
			Transform3D bonePose = skeleton.GetBoneGlobalPose(bone);
			// The axis is brought into the bone's own frame, so that right-multiplying the pose
			// rotation turns the bone about the skeleton-space axis.
			Basis parentInverse = bonePose.Basis.Orthonormalized().Inverse();
			Quaternion deltaPose = skeleton.GetBonePoseRotation(bone) *
			                       new Quaternion((parentInverse * axis).Normalized(), angle);

			skeleton.SetBonePoseRotation(bone, deltaPose.Normalized());
		}
	}
}
