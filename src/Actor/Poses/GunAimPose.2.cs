using Godot;
using System;
using Zalteno.Core.Actor.Equipment.GunHold;
using Zalteno.Core.Actor.Player;

namespace Zalteno.Core.Actor.Poses;

/// <summary>
/// Rotates the spine to match an aiming vector. Add as a child of a
/// <c>SkeletonModifier3D</c> under a <c>Skeleton3D</c>.
/// </summary>
[GlobalClass]
public partial class GunAimPose : SkeletonModifier3D
{
    public Node Character { get; set; }
    public float Pitch { get; set; }

    /// <summary>
    /// How the weapon is held relative to the hand bone it is attached to.
    /// </summary>
    public Basis SocketBasis { get; set; } = Pistol.SocketBasis;

    /// <summary>How far the torso may bend to lift the weapon's axis.</summary>
    [Export]
    public float MaxBend { get; set; } = Mathf.DegToRad(65.0f);

    /// <summary>
    /// Which rotation direction raises the weapon. Leaving it at the wrong sign makes the
    /// gun and the torso pitch opposite ways.
    /// </summary>
    [Export]
    public float Sign { get; set; } = -1.0f;

    [Export]
    public float MaxTwist { get; set; } = Mathf.DegToRad(35.0f);

    private readonly int[] _bones = new int[SpineBones.Length];
    private readonly Basis[] _globals = new Basis[SpineBones.Length];
    private bool _resolved;
    /// <summary>
    /// -2 means not looked up yet; FindBone returns -1 for a missing bone, which is cached so the
    /// lookup is not repeated.
    /// </summary>
    private int _handBone = -2;

    private float _twist;
    private float _bend;

    private static readonly string[] SpineBones = { "Spine", "Chest", "UpperChest" };

    private int _neckBone = -2;

    public override void _ProcessModificationWithDelta(double delta)
    {
        Skeleton3D skeleton = GetSkeleton();
        if (skeleton is null) return;

        if (!_resolved)
        {
            for (int i = 0; i < SpineBones.Length; i++)
                _bones[i] = skeleton.FindBone(SpineBones[i]);
            _resolved = true;
        }

        int found = 0;
        for (int i = 0; i < _bones.Length; i++)
        {
            if (_bones[i] < 0) continue;
            // Orthonormalized strips scale so the inverse below only undoes rotation.
            _globals[i] = skeleton.GetBoneGlobalPose(_bones[i]).Basis.Orthonormalized();
            found++;
        }
        // With no spine bones resolved there is nothing to bend, and the per-bone shares below
        // would divide by zero.
        if (found == 0) return;

        // Third person keeps the loose model: the authored gun clip carries the hand
        // height and the body turn itself, so only transient recoil is added on top.
        bool aiming = (Character as PlayerController)?.IsFirstPersonVisuals == true
                      || ((Character as PlayerController)?.IsAiming == true
                          && (Character as PlayerController)?.HoldingFirearm == true);
        // Unreachable as written, since aiming only becomes true with a firearm held or in
        // first-person visuals; first person without a firearm exits here and leaves the animated
        // pose untouched.
        if (aiming && (Character as PlayerController)?.HoldingFirearm != true) return;

        Vector3 barrel = AnimatedBarrel(skeleton);

        if (aiming)
        {
            float desired = (Character as PlayerController)?.AimPitch ?? Pitch;
            // Barrel is normalized, so its Y is the sine of its elevation; the clamp keeps Asin
            // defined when rounding pushes Y just past 1.
            float lift = Mathf.Asin(Mathf.Clamp(barrel.Y, -1.0f, 1.0f));
            // Unlike the eased path, this bend is neither limited by MaxBend nor smoothed, so the
            // weapon lands on the aim pitch the same frame.
            _bend = desired - lift;

            // Yaw needs the torso turned about the whole column, not bent at the top.
            float relX = Mathf.Atan2(barrel.X, barrel.Z);
            _twist = Mathf.Clamp(-relX, -MaxTwist, MaxTwist);

            // Pitch and yaw are shared out evenly over the resolved spine bones.
            float bendStep = Sign * _bend / found;
            float twistStep = _twist / found;
            if (_neckBone == -2) _neckBone = skeleton.FindBone("Neck");
            // Read before the spine is rotated, so PivotAboutEye can restore the eye to this spot.
            Vector3 eye = EyeOf(skeleton);

            for (int i = 0; i < _bones.Length; i++)
            {
                int bone = _bones[i];
                if (bone < 0) continue;

                Basis inv = _globals[i].Inverse();
                // Carries the skeleton-space axes into the bone's frame, so every bone pitches and
                // yaws about the same directions whatever its own orientation.
                Vector3 pitchAxis = (inv * Vector3.Right).Normalized();
                Vector3 yawAxis = (inv * Vector3.Up).Normalized();
                Quaternion rotation = skeleton.GetBonePoseRotation(bone)
                    * new Quaternion(yawAxis, twistStep) * new Quaternion(pitchAxis, bendStep);
                skeleton.SetBonePoseRotation(bone, rotation.Normalized());
            }

            // Bending alone swings the eye down the arc of a circle about the chest; only
            // turning the whole column about the neck is a rotation in place. So the column
            // is positioned about the head *after* it is bent.
            PivotAboutEye(skeleton, eye);
            return;
        }

        // Rotations accumulate along the chain, so splitting by found makes the whole column turn
        // by the full amount.
        float pitchImpulse = Sign * BendToPitch(barrel, (float)delta) / found;
        float yawImpulse = TwistToBody(barrel, (float)delta) / found;

        for (int i = 0; i < _bones.Length; i++)
        {
            int bone = _bones[i];
            if (bone < 0) continue;

            Basis inv = _globals[i].Inverse();
            Vector3 pitchAxis = (inv * Vector3.Right).Normalized();
            Vector3 yawAxis = (inv * Vector3.Up).Normalized();

            Quaternion update = skeleton.GetBonePoseRotation(bone)
                * new Quaternion(yawAxis, yawImpulse) * new Quaternion(pitchAxis, pitchImpulse);
            skeleton.SetBonePoseRotation(bone, update.Normalized());
        }
    }

    /// <summary>
    /// World position of what the first-person camera sits over — the neck bone carried by
    /// the final spine bone. The final bone is the one <see cref="GunAimPose"/> rotates, so
    /// this reads the column *after* it has been bent.
    /// </summary>
    private Vector3 EyeOf(Skeleton3D skeleton)
    {
        // Without a neck bone the eye is the origin both before and after, and the pivot is
        // skipped.
        if (_neckBone < 0) return Vector3.Zero;

        // Falls back to identity when the last spine bone is missing, so the eye offset is then
        // taken in skeleton axes.
        int last = _bones[^1];
        Basis carrier = last < 0
            ? Basis.Identity
            : skeleton.GetBoneGlobalPose(last).Basis.Orthonormalized();
        return skeleton.GetBoneGlobalPose(_neckBone).Origin
               + carrier * PlayerController.FirstPersonEyeOffset;
    }

    /// <summary>
    /// Moves the spine's foot so its head lands where it was before the bend: a pure
    /// translation, which is why turning the column about the neck stays an exact yaw.
    /// </summary>
    private void PivotAboutEye(Skeleton3D skeleton, Vector3 eyeBefore)
    {
        // Walk up to the first resolved spine bone: the column is the same offset at
        // whatever depth it is applied, so any of its parents would do as well.
        int foot = Array.Find(_bones, b => b >= 0);
        if (_neckBone < 0 || foot < 0) return;

        Vector3 error = EyeOf(skeleton) - eyeBefore;
        // Skips sub-millimetre shifts so tiny float noise does not jitter the root of the spine.
        if (error.LengthSquared() < 1e-8f) return;

        // A pose position is in the parent's frame, so the correction is rotated into it.
        int parent = skeleton.GetBoneParent(foot);
        // Basis.Identity when the foot has no parent, since its pose position is then in skeleton
        // space.
        Basis frame = parent >= 0 ? skeleton.GetBoneGlobalPose(parent).Basis : Basis.Identity;

        skeleton.SetBonePosePosition(
            foot,
            skeleton.GetBonePosePosition(foot) - frame.Inverse() * error);
    }

    /// <summary>
    /// Direction the animated weapon actually points, derived from the bone the gun is
    /// attached to, <c>RightHand</c>. The third-person clips carry the whole arm, so the
    /// hand direction *is* the barrel direction.
    /// </summary>
    private Vector3 AnimatedBarrel(Skeleton3D skeleton)
    {
        if (_handBone == -2) _handBone = skeleton.FindBone("RightHand");
        // Vector3.Back has zero Y and an Atan2 of zero, so with no hand bone the aiming path wants
        // the full pitch as bend and no twist.
        if (_handBone < 0) return Vector3.Back;

        Basis bone = skeleton.GetBoneGlobalPose(_handBone).Basis.Orthonormalized();
        // SocketBasis turns the gun's up axis into the hand's frame, and the hand's global basis
        // then takes it into skeleton space.
        return (bone * (SocketBasis * Vector3.Up)).Normalized();
    }

    /// <summary>
    /// Bend that lands the weapon's axis on <see cref="Pitch"/>, from where the animated pose
    /// currently has it, limited to <see cref="MaxBend"/> and eased toward over time.
    /// </summary>
    private float BendToPitch(Vector3 barrel, float delta)
    {
        float currentPitch = Mathf.Asin(Mathf.Clamp(barrel.Y, -1.0f, 1.0f));
        float desiredBend = Mathf.Clamp(Pitch - currentPitch, -MaxBend, MaxBend);

        // Near 16/s, applied where the pose is rebuilt each frame so it cannot outrun the display.
        _bend = Mathf.Lerp(_bend, desiredBend, Mathf.Min(1.0f, delta * 16.0f));
        return _bend;
    }

    /// <summary>
    /// Torso turn about vertical: how far the gun's heading is from straight ahead, limited
    /// to <see cref="MaxTwist"/> and eased toward at 12/s.
    /// </summary>
    private float TwistToBody(Vector3 barrel, float delta)
    {
        // Without a barrel direction there is nothing to aim with.
        if (_handBone < 0) return 0.0f;

        float relativeYaw = Mathf.Clamp(-Mathf.Atan2(barrel.X, barrel.Z), -MaxTwist, MaxTwist);
        _twist = Mathf.Lerp(_twist, relativeYaw, Mathf.Min(1.0f, delta * 12.0f));
        return _twist;
    }
}
