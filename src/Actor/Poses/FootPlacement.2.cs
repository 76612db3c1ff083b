/*
 * Lowers the hips and sets each foot onto the ground found by a vertical ray under it, running
 * every frame as a skeleton modifier. A first pass probes the ground under each foot, eases its
 * ground offset, planted weight and surface normal, and gathers how far the hips must drop; the
 * hips bone is then shifted by the eased pelvis amount. A second pass moves each foot goal by its
 * own ground minus that drop, solves the leg as a two-bone chain and tilts the foot toward the
 * eased normal. Bone indices are bound on the first frame only, and the pelvis and per-foot values
 * carry over between frames.
 */
namespace Zalteno.Core.Actor.Poses
{
    using Godot;
    using Zalteno.Core.Actor.Player;
    using Zalteno.Core.World;

    public partial class FootPlacement : SkeletonModifier3D
    {
        /// <summary>
        /// How far above and below the drawn floor the ground ray starts and ends, in world metres;
        /// ReachDown also caps how far the hips may drop.
        /// </summary>
        private const float ReachUp = 0.55f;
        private const float ReachDown = 0.6f;
        /// <summary>
        /// Rate of the exponential easing applied each frame to offsets, planted weights, normals
        /// and the pelvis.
        /// </summary>
        private const float Ease = 14.0f;
        /// <summary>
        /// Subtracted from each leg's bend slack before it counts toward the hips drop.
        /// </summary>
        private const float LegSlackMargin = 0.03f;
        /// <summary>
        /// Largest foot tilt toward the ground normal, in radians.
        /// </summary>
        private const float MaxTilt = 0.5f;
        private const uint GroundMask = 0b1001_0100_0001;

        /// Vertical distance from the ground at which a foot counts as planted.
        private const float PlantedLift = 0.03f;

        /// Vertical distance from the ground at which a foot counts as swinging.
        private const float SwingLift = 0.12f;

        public PlayerController? Character { get; set; }

        public static bool Trace { get; set; }
        private int _traceTick;

        /// <summary>
        /// Index 0 is the left foot and index 1 the right, as the trace output reads them.
        /// </summary>
        private readonly Foot[] _feet = [new("Left"), new("Right")];
        /// <summary>
        /// -2 means not yet bound; -1 means binding failed, which stops the modifier for good.
        /// </summary>
        private int _hips = -2;
        /// <summary>
        /// Eased vertical shift of the hips in world metres; zero or negative, since the drop never
        /// rises above zero.
        /// </summary>
        private float _pelvis;

        public override void _ProcessModificationWithDelta(double delta)
        {
            var skeleton = GetSkeleton();
            var character = Character;
            if (skeleton == null || character == null || !GodotObject.IsInstanceValid(character))
            {
                return;
            }

            if (_hips == -2 && !Bind(skeleton))
            {
                return;
            }

            if (_hips < 0)
            {
                return;
            }

            var t = (float)delta;
            // Frame-rate independent smoothing factor; at 60 frames per second this is 1 -
            // e^(-14/60), about 0.21 of the way per frame.
            var alpha = 1.0f - Mathf.Exp(-FootPlacement.Ease * t);
            var global = skeleton.GlobalTransform;
            var modelInverse = global.AffineInverse();
            var floorY = character.DrawnFloorY;
            var space = skeleton.GetWorld3D().DirectSpaceState;

            var dip = 0.0f;
            foreach (var foot in _feet)
            {
                var tip = skeleton.GetBoneGlobalPose(foot.End).Origin;
                var world = global * tip;
                var from = new Vector3(world.X, floorY + FootPlacement.ReachUp, world.Z);
                var to = new Vector3(world.X, floorY - FootPlacement.ReachDown, world.Z);
                var sample = 0.0f;
                var normal = Vector3.Up;
                var hit = Rays.Cast(space, from, to, FootPlacement.GroundMask);
                if (hit.Collided)
                {
                    sample = hit.Position.Y - floorY;
                    var surface = hit.Normal;
                    // Surfaces steeper than a normal Y of 0.8 are treated as flat, so walls and
                    // steep slopes never tilt the foot.
                    normal = surface.Y > 0.8f ? surface : Vector3.Up;
                }

                // Planted is read from how high the foot is lifted above its
                // rest pose this frame, not from the collider.
                var rest = (global.Basis * (tip - skeleton.GetBoneGlobalRest(foot.End).Origin)).Y;
                // Fully planted at a lift of 0.03 or less, fully swinging at 0.12 or more, with a
                // smooth blend between.
                var planted = 1.0f - Mathf.SmoothStep(FootPlacement.PlantedLift, FootPlacement.SwingLift, rest);
                foot.Offset = Mathf.Lerp(foot.Offset, sample, alpha);
                foot.Planted = Mathf.Lerp(foot.Planted, planted, alpha);
                // A lifting foot's normal is pulled toward straight up, so a swinging foot levels
                // out.
                foot.Normal = foot.Normal.Lerp(
                    normal.Slerp(Vector3.Up, 1.0f - foot.Planted),
                    alpha).Normalized();
                foot.Clearance = rest;

                var upper = skeleton.GetBoneGlobalPose(foot.Upper).Origin;
                var lower = skeleton.GetBoneGlobalPose(foot.Lower).Origin;
                // Slack is how much shorter the hip-to-foot line is than the two leg bones laid
                // end to end, less the margin.
                var stretch = upper.DistanceTo(lower) + lower.DistanceTo(tip)
                    - upper.DistanceTo(tip) - FootPlacement.LegSlackMargin;

                // The slack the bent leg still has is scaled from skeleton
                // metres into world metres and eases how far the ground below
                // a planted foot pulls the hips down.
                var path = foot.Offset + Mathf.Max(
                    0.0f,
                    stretch * global.Basis.Scale.Y);
                // Starting from zero, only ground below the floor lowers the hips; raised ground
                // never lifts them.
                dip = Mathf.Min(dip, path * foot.Planted);
            }

            // The hips drop toward the lowest planted foot, never further
            // than the ground probe reaches below the floor.
            _pelvis = Mathf.Lerp(_pelvis, Mathf.Max(dip, -FootPlacement.ReachDown), alpha);

            if (FootPlacement.Trace)
            {
                // The tick only advances while tracing, so prints come every 30th traced frame.
                var sample = _traceTick++;
                if (sample % 30 == 0)
                {
                    GD.Print(
                        $"[feet] floor {floorY:0.00} left {_feet[0].Offset:0.00} ({_feet[0].Planted:0.0}) "
                        + $"right {_feet[1].Offset:0.00} ({_feet[1].Planted:0.0}) "
                        + $"pelvis {_pelvis:0.00} influence {Influence:0.00}");
                }
            }

            // The discounted hips are dropped to the lower foot, so the leg
            // the actor is standing on never has to stretch to reach it.
            var shift = modelInverse.Basis * new Vector3(0.0f, _pelvis, 0.0f);
            var hips = skeleton.GetBoneGlobalPose(_hips);
            // The shifted position is in skeleton space and is turned into the parent's local
            // space, since the pose position is stored relative to the parent.
            var hipsParent = skeleton.GetBoneParent(_hips);
            var moved = hips.Origin + shift;
            skeleton.SetBonePosePosition(
                _hips,
                hipsParent >= 0
                    ? skeleton.GetBoneGlobalPose(hipsParent).AffineInverse() * moved
                    : moved);

            var yaw = character.ModelYaw;
            // Facing direction from the model yaw, with yaw 0 giving -Z, taken into skeleton space
            // as the fallback knee pole.
            var forwardRef = (modelInverse.Basis
                * new Vector3(-Mathf.Sin(yaw), 0.0f, -Mathf.Cos(yaw))).Normalized();
            var upRef = (modelInverse.Basis * Vector3.Up).Normalized();
            var scale = global.Basis.Scale.Y;

            foreach (var foot in _feet)
            {
                var end = skeleton.GetBoneGlobalPose(foot.End);
                // A planted foot goes to its ground offset and a swinging foot follows the hips.
                var footline = Mathf.Lerp(_pelvis, foot.Offset, foot.Planted);
                var clearFloor = foot.Offset
                    - Mathf.Max(0.0f, foot.Clearance);
                // Taken relative to the pelvis drop the foot already inherited from the hips; with
                // pelvis -0.1 and a planted foot on ground at 0, raised is 0.1, lifting that foot
                // back onto its ground.
                var raised = Mathf.Max(footline, clearFloor) - _pelvis;
                var goal = end.Origin
                    + modelInverse.Basis * new Vector3(0.0f, raised, 0.0f);

                var upper = skeleton.GetBoneGlobalPose(foot.Upper).Origin;
                var lower = skeleton.GetBoneGlobalPose(foot.Lower).Origin;
                var natural = (end.Origin - upper).Normalized();
                var bend = lower - upper - (natural * (lower - upper).Dot(natural));
                // The knee's sideways bend, in world metres, picks the pole; below 0.01 the leg is
                // nearly straight and the facing direction takes over.
                var clamped = Mathf.SmoothStep(
                    0.01f,
                    0.05f,
                    bend.Length() * scale);
                var pole = (bend.Normalized() * clamped)
                    + (forwardRef * (1.0f - clamped));

                var solved = BoneMath.SolveTwoBone(
                    skeleton,
                    foot.Upper,
                    foot.Lower,
                    foot.End,
                    goal,
                    Vector3.Zero,
                    pole);
                var forward = (modelInverse.Basis * foot.Normal).Normalized();
                var twist = BoneMath.Arc(upRef, forward);
                var tilt = twist.GetAngle();
                // Tilts beyond the limit are scaled down proportionally; a 0.8 radian tilt is
                // slerped by 0.625 to 0.5 radians.
                if (tilt > FootPlacement.MaxTilt)
                {
                    twist = Quaternion.Identity.Slerp(
                        twist,
                        FootPlacement.MaxTilt / tilt);
                }

                BoneMath.SetGlobalRotation(
                    skeleton,
                    foot.End,
                    new Basis(twist) * end.Basis,
                    solved.Item2);
            }
        }

        /// <summary>
        /// Looks up the hips and both legs' bones, prefixing each name with the foot's side.
        /// </summary>
        private bool Bind(Skeleton3D skeleton)
        {
            _hips = skeleton.FindBone("Hips");
            foreach (var foot in _feet)
            {
                foot.Upper = skeleton.FindBone(foot.Side + "UpperLeg");
                foot.Lower = skeleton.FindBone(foot.Side + "LowerLeg");
                foot.End = skeleton.FindBone(foot.Side + "Foot");
                if (foot.Upper < 0 || foot.Lower < 0 || foot.End < 0)
                {
                    // One missing leg bone marks the whole binding as failed.
                    _hips = -1;
                }
            }
            return _hips >= 0;
        }

        /// <summary>
        /// Per-foot state that persists between frames; it starts planted with an upward normal.
        /// </summary>
        private sealed class Foot(string side)
        {
            public readonly string Side = side;
            public int Upper;
            public int Lower;
            public int End;
            public float Offset;
            public Vector3 Normal = Vector3.Up;
            public float Planted = 1.0f;
            public float Clearance;
        }
    }
}
