/*
 * Each modification pass measures where the gun in the right hand points and rotates the spine
 * bones so that the gun's elevation eases toward Pitch and its yaw eases back toward the
 * skeleton's forward axis. The spine bones are looked up by name once, and any that are missing
 * are skipped. The total bend and twist are split evenly over the bones found. Both angles are
 * eased across frames in _bend and _twist and clamped by MaxBend and MaxTwist.
 */
using Godot;

namespace Zalteno.Core.Actor
{
    /// <summary>
    /// Additive spine pose that bends and twists the spine bones so the gun held in the
    /// right hand follows the aim pitch and stays in line with the body.
    /// </summary>
    [GlobalClass]
    public partial class GunAimPose : SkeletonModifier3D
    {
        /// <summary>Target aim pitch in radians.</summary>
        public float Pitch { get; set; }

        [Export]
        public float MaxBend { get; set; } = Mathf.DegToRad(65f);

        /// <summary>
        /// Multiplies only the bend, flipping its direction; the twist is unaffected.
        /// </summary>
        [Export]
        public float Sign { get; set; } = -1f;

        [Export]
        public float MaxTwist { get; set; } = Mathf.DegToRad(35f);

        private static readonly string[] SpineBones = { "Spine", "Chest", "UpperChest" };

        /// <summary>
        /// Holds -1 for names not found; _globals is a parallel array written only for found bones.
        /// </summary>
        private readonly int[] _bones = new int[SpineBones.Length];
        private readonly Basis[] _globals = new Basis[SpineBones.Length];
        private bool _resolved;
        /// <summary>
        /// -2 means not yet looked up, and -1 means the hand bone was not found.
        /// </summary>
        private int _handBone = -2;
        private float _twist;
        private float _bend;

        public override void _ProcessModificationWithDelta(double delta)
        {
            var skeleton = GetSkeleton();
            if (skeleton == null)
            {
                return;
            }

            // Names are looked up on the first pass that has a skeleton; later passes reuse the
            // indices.
            if (!_resolved)
            {
                for (int i = 0; i < SpineBones.Length; i++)
                {
                    _bones[i] = skeleton.FindBone(SpineBones[i]);
                }

                _resolved = true;
            }

            int chain = 0;
            for (int i = 0; i < _bones.Length; i++)
            {
                if (_bones[i] >= 0)
                {
                    // All global bases are captured before any bone in this pass is rotated, so
                    // the axis conversions below use the pose as it was before this pass.
                    _globals[i] = skeleton.GetBoneGlobalPose(_bones[i]).Basis.Orthonormalized();
                    chain++;
                }
            }

            if (chain == 0)
            {
                return;
            }

            Vector3 barrel = AnimatedBarrel(skeleton);
            // With three bones found and an eased bend of 0.3 rad, Sign -1 gives each bone -0.1
            // rad.
            float bend = Sign * BendToPitch(barrel, (float)delta) / chain;
            float twist = TwistToBody(barrel, (float)delta) / chain;

            for (int i = 0; i < _bones.Length; i++)
            {
                int bone = _bones[i];
                if (bone < 0)
                {
                    continue;
                }

                // The inverse global basis maps skeleton-space Right and Up into the bone's frame,
                // so each bone turns about the skeleton's horizontal and vertical axes after its
                // animated rotation.
                Basis inverse = _globals[i].Inverse();
                Vector3 axisRight = (inverse * Vector3.Right).Normalized();
                Vector3 axisUp = (inverse * Vector3.Up).Normalized();
                Quaternion pose = skeleton.GetBonePoseRotation(bone)
                    * new Quaternion(axisUp, twist)
                    * new Quaternion(axisRight, bend);
                skeleton.SetBonePoseRotation(bone, pose.Normalized());
            }
        }

        /// <summary>Current barrel direction in skeleton space after the hand socket offset.</summary>
        private Vector3 AnimatedBarrel(Skeleton3D skeleton)
        {
            if (_handBone == -2)
            {
                _handBone = skeleton.FindBone("RightHand");
            }

            if (_handBone < 0)
            {
                // Without a hand bone the barrel counts as Back, and TwistToBody returns 0.
                return Vector3.Back;
            }

            // The socket angles are converted from degrees to radians in YXZ order; the barrel is
            // the socket's up axis carried into skeleton space by the hand pose.
            Basis socketOffset = Basis.FromEuler(PlayerController.PistolSocketDegrees * (Mathf.Pi / 180f), EulerOrder.Yxz);
            Transform3D boneGlobalPose = skeleton.GetBoneGlobalPose(_handBone);
            return ((boneGlobalPose.Basis.Orthonormalized() * (socketOffset * Vector3.Up)).Normalized());
        }

        /// <summary>Eased bend angle that brings the barrel elevation toward <see cref="Pitch"/>.</summary>
        private float BendToPitch(Vector3 barrel, float delta)
        {
            // The clamp keeps Asin in its domain; barrel.Y 0.5 gives about 0.524 rad, so a Pitch
            // of 0.8 targets a bend of about 0.276.
            float barrelPitch = Mathf.Asin(Mathf.Clamp(barrel.Y, -1f, 1f));
            float targetBend = Mathf.Clamp(Pitch - barrelPitch, -MaxBend, MaxBend);
            // The blend factor is delta*16 capped at 1, about 0.27 per frame at 60 fps.
            _bend = Mathf.Lerp(_bend, targetBend, Mathf.Min(1f, delta * 16f));
            return _bend;
        }

        /// <summary>Eased yaw that turns the barrel back toward the body's forward axis.</summary>
        private float TwistToBody(Vector3 barrel, float delta)
        {
            if (_handBone < 0)
            {
                return 0f;
            }

            // Yaw is measured from +Z and negated; a barrel along (0,0,1) gives zero twist.
            float leadYaw = Mathf.Clamp(-Mathf.Atan2(barrel.X, barrel.Z), -MaxTwist, MaxTwist);
            _twist = Mathf.Lerp(_twist, leadYaw, Mathf.Min(1f, delta * 12f));
            return _twist;
        }
    }
}
