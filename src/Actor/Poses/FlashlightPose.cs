using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Player;

namespace Zalteno.Core.Actor.Poses;

/// <summary>Poses the player's off-hand flashlight: in the fist, on the chest, or raised along the aim.</summary>
[GlobalClass]
public partial class FlashlightPose : SkeletonModifier3D
{
    /// <summary>Smallest forward share of the flattened aim, so the beam never swings behind the chest.</summary>
    private const float MinAhead = 0.17f;

    /// <summary>Arm length (shoulder to elbow to wrist) the offsets were tuned on; every offset
    /// scales with the character's own arm.</summary>
    private const float ReferenceArm = 0.55f;

    /// <summary>Whether pose diagnostics are printed every 60 frames.</summary>
    public static bool Trace { get; set; }

    /// <summary>Where the held torch sits, in hand-bone axes at reference arm length: along the
    /// hand's Y, along its Z and along its X.</summary>
    public static float FistAlong { get; set; } = 0.085f;
    public static float FistIn { get; set; } = 0.03f;
    public static float FistAcross { get; set; } = 0f;

    /// <summary>How far the hand travels from its animated grip to the raised pose that points
    /// the torch along the aim.</summary>
    public float Raise { get; set; }

    /// <summary>Keeps the hand on its animated grip while the torch still turns toward the aim
    /// and the barrel.</summary>
    public float UnderPistol { get; set; }

    /// <summary>How far the torch moves onto the long gun's grip spot and along its barrel.</summary>
    public float OnLongGun { get; set; }

    public PlayerController Character { get; set; }

    /// <summary>-2 until looked up, -1 if the rig lacks the bone; the pose is inert either way.</summary>
    private int _upper = -2, _lower, _hand, _gunHand, _head, _rightUpper, _chest;
    private Skeleton3D _hookedSkeleton;

    public override void _ExitTree()
    {
        // Unsubscribing here keeps the skeleton from calling into a modifier that has left the
        // tree.
        if (_hookedSkeleton != null && GodotObject.IsInstanceValid(_hookedSkeleton))
            _hookedSkeleton.SkeletonUpdated -= OnSkeletonUpdated;
        _hookedSkeleton = null;
        base._ExitTree();
    }

    private void HookSkeleton(Skeleton3D skeleton)
    {
        // This runs every frame, so the same skeleton is never subscribed twice.
        if (_hookedSkeleton == skeleton) return;
        if (_hookedSkeleton != null && GodotObject.IsInstanceValid(_hookedSkeleton))
            _hookedSkeleton.SkeletonUpdated -= OnSkeletonUpdated;
        _hookedSkeleton = skeleton;
        skeleton.SkeletonUpdated += OnSkeletonUpdated;
    }

    private bool ResolveBones(Skeleton3D skeleton)
    {
        if (_upper == -2)
        {
            _upper = skeleton.FindBone("LeftUpperArm");
            _lower = skeleton.FindBone("LeftLowerArm");
            _hand = skeleton.FindBone("LeftHand");
            _gunHand = skeleton.FindBone("RightHand");
            _head = skeleton.FindBone("Head");
            _rightUpper = skeleton.FindBone("RightUpperArm");
            // UpperChest where the rig has one, else Chest.
            int chest = skeleton.FindBone("UpperChest");
            _chest = chest >= 0 ? chest : skeleton.FindBone("Chest");
        }
        return _upper >= 0 && _lower >= 0 && _hand >= 0;
    }

    /// <summary>Common frame of the pose, shared by the animation modifier and the skeleton
    /// notification so their two passes agree: the shoulder, the limb scale, the skeleton's
    /// local facing, the aim and the point the beam is aimed at.</summary>
    private void ComputeFrame(Skeleton3D skeleton, out Vector3 shoulder, out float scale,
        out Vector3 up, out Vector3 left, out Vector3 forward, out Vector3 aim, out Vector3 beamTarget)
    {
        Transform3D xf = skeleton.GlobalTransform;
        // Orthonormalizing drops the node's scale, so the view direction is only rotated into
        // skeleton space.
        Basis invBasis = xf.Basis.Orthonormalized().Inverse();
        shoulder = skeleton.GetBoneGlobalPose(_upper).Origin;

        // Limb scale from the rest skeleton.
        Vector3 restShoulder = skeleton.GetBoneGlobalRest(_upper).Origin;
        Vector3 restElbow = skeleton.GetBoneGlobalRest(_lower).Origin;
        Vector3 restWrist = skeleton.GetBoneGlobalRest(_hand).Origin;
        float arm = (float)(restShoulder.DistanceTo(restElbow) + restElbow.DistanceTo(restWrist));
        // For example, a rest arm of 0.66 gives a scale of 1.2, and every offset below grows by
        // that factor.
        scale = arm / ReferenceArm;

        // Up, along the shoulder line, and ahead: the body frame of the aim.
        Vector3 head = _head >= 0 ? skeleton.GetBoneGlobalPose(_head).Origin : shoulder;
        Vector3 aimLocal = (invBasis * Character.ViewDirection).Normalized();
        up = Vector3.Up;
        left = _rightUpper >= 0 ? shoulder - skeleton.GetBoneGlobalPose(_rightUpper).Origin : Vector3.Right;
        // The vertical part is removed so a tilted torso does not tilt the body frame.
        left = (left - up * left.Dot(up)).Normalized();
        forward = left.Cross(up).Normalized();
        // Which way left × up points depends on the shoulder line's sign, so forward is flipped to
        // the skeleton's local +Z.
        if (forward.Dot(Vector3.Back) < 0) forward = -forward;

        aim = aimLocal;
        Vector3 flat = aimLocal - up * aimLocal.Dot(up);
        // When the level part of the aim points less than MinAhead forward, it is rebuilt with
        // exactly MinAhead forward and the rest toward the side it leans (sqrt(1 - 0.17²) ≈
        // 0.985), keeping its length and its vertical part. A straight-up or straight-down aim has
        // no level part and is left as is.
        if (flat.LengthSquared() > 1e-6f && flat.Normalized().Dot(forward) < MinAhead)
        {
            Vector3 side = flat.Dot(left) >= 0 ? left : -left;
            Vector3 ahead = forward * MinAhead + side * Mathf.Sqrt(1 - MinAhead * MinAhead);
            aim = (ahead * flat.Length() + up * aimLocal.Dot(up)).Normalized();
        }
        // The beam aims at a point 20 scaled units ahead of the head, so it meets the player's
        // line of sight instead of running parallel to it.
        beamTarget = head + aim * 20f * scale;
    }

    public override void _ProcessModification() => _ProcessModificationWithDelta(GetProcessDeltaTime());

    public void _ProcessModificationWithDelta(double delta)
    {
        if (GetSkeleton() is not Skeleton3D skeleton || Character?.OffHandFlashlight is not Flashlight light) return;
        HookSkeleton(skeleton);

        // Stowing hides the torch; nothing is posed then.
        light.Visible = !Character.FlashlightStowed;
        // Visibility is set before the bone check, so stowing hides the torch even on a rig
        // without the arm bones.
        if (!light.Visible || !ResolveBones(skeleton))
            return;
        // These states keep the torch in the fist or on the chest; the skeleton
        // notification places it there.
        if (Character.IsTripped || Character.IsDead || Character.IsSeated || Character.HoldingBow)
            return;
        // With no raise, the arm keeps its animation; the skeleton notification still places the
        // torch.
        if (Raise <= 0.001f)
            return;

        ComputeFrame(skeleton, out Vector3 shoulder, out float scale, out Vector3 up, out Vector3 left,
            out Vector3 forward, out Vector3 aim, out Vector3 beamTarget);

        // The raised hand stays ahead of the chest and follows a little of the aim's side lean.
        float ahead = (float)Mathf.Max(aim.Dot(forward), 0.4);
        Vector3 tilted = forward * ahead + left * aim.Dot(left) * 0.35f;
        Vector3 dir = tilted.Normalized();

        // The pivot rides higher the higher the aim pitches.
        float pitch = (float)Mathf.Clamp(aim.Dot(up), -1.0, 1.0);
        // With scale 1, the pivot's height offset is -0.29 at pitch -1, -0.15 when level and -0.01
        // at pitch +1.
        Vector3 pivot = shoulder + (dir * 0.27f
            + up * (-0.15f + 0.14f * pitch)
            - left * 0.07f) * scale;

        // The weight eases in with Raise and falls to zero as UnderPistol reaches 1.
        float weight = Mathf.SmoothStep(0f, 1f, Raise) * (1f - Mathf.Clamp(UnderPistol, 0f, 1f));
        if (weight > 0.001f)
        {
            Vector3 elbowBias = left * 0.3f - up - forward * 0.1f;
            // The hand target slides from its animated spot toward the pivot by the weight.
            Vector3 handAt = skeleton.GetBoneGlobalPose(_hand).Origin.Lerp(pivot, weight);
            var (upperBasis, lowerBasis) = BoneMath.SolveTwoBone(skeleton, _upper, _lower, _hand, handAt,
                Vector3.Zero, elbowBias);

            // Hand basis: -X along the beam, Y as close to the forearm as the beam allows.
            Vector3 beam = (beamTarget - handAt).Normalized();
            Vector3 forearm = lowerBasis.Y.Normalized();
            Vector3 side = forearm - beam * forearm.Dot(beam);
            // When the forearm lies along the beam there is no side left, so -left stands in.
            if (side.LengthSquared() < 1e-6f)
                side = -left;
            side = side.Normalized();
            Vector3 normal = beam.Cross(side).Normalized();
            // Crossing again makes side exactly square to the beam, so the basis is orthonormal.
            side = normal.Cross(beam).Normalized();
            Basis aimed = new Basis(-beam, side, -normal);
            Basis animated = lowerBasis * new Basis(skeleton.GetBonePoseRotation(_hand));
            Basis handBasis = new Basis(animated.GetRotationQuaternion().Slerp(aimed.GetRotationQuaternion(), weight));

            // Half of the wrist's twist goes into the forearm, at most 50 degrees.
            Vector3 forearmSide = lowerBasis.Z - forearm * lowerBasis.Z.Dot(forearm);
            Vector3 handSide = handBasis.Z - forearm * handBasis.Z.Dot(forearm);
            if (forearmSide.LengthSquared() > 1e-6f && handSide.LengthSquared() > 1e-6f)
            {
                // Half the wrist twist goes into the forearm, capped at 50 degrees: a 120° twist
                // gives 60°, clipped to 50°.
                float twist = Mathf.Clamp((float)forearmSide.Normalized().SignedAngleTo(handSide.Normalized(), forearm) * 0.5f,
                    -Mathf.DegToRad(50f), Mathf.DegToRad(50f));
                lowerBasis = new Basis(new Quaternion(forearm, twist)) * lowerBasis;
                // The forearm is set before the hand, and the hand is set relative to the twisted
                // forearm, so the hand still ends on handBasis.
                BoneMath.SetGlobalRotation(skeleton, _lower, lowerBasis, upperBasis);
            }
            BoneMath.SetGlobalRotation(skeleton, _hand, handBasis, lowerBasis);
        }
    }

    /// <summary>
    /// This runs after the modifiers have posed the bones, so the torch is placed on the final
    /// pose.
    /// </summary>
    private void OnSkeletonUpdated()
    {
        if (_hookedSkeleton is not Skeleton3D skeleton || !GodotObject.IsInstanceValid(skeleton)
            || Character?.OffHandFlashlight is not Flashlight light) return;

        // Stowing hides the torch; nothing is placed then.
        light.Visible = !Character.FlashlightStowed;
        if (!light.Visible || !ResolveBones(skeleton))
            return;

        ComputeFrame(skeleton, out Vector3 shoulder, out float scale, out Vector3 up, out Vector3 left,
            out Vector3 forward, out Vector3 aim, out Vector3 beamTarget);

        Vector3 wristAt;
        Vector3 down, outward, across, pointing;

        if (Trace && Engine.GetProcessFrames() % 60 == 0)
        {
            Transform3D w = skeleton.GlobalTransform;
            Vector3 s = Character.GlobalPosition;
            Vector3 f = new Vector3(Character.ViewDirection.X, 0, Character.ViewDirection.Z).Normalized();
            Vector3 l = Vector3.Up.Cross(f);
            GD.Print($"[flashlight] Lshoulder left={(w * shoulder - s).Dot(l):0.00} "
                + $"Rshoulder left={(w * skeleton.GetBoneGlobalPose(_rightUpper).Origin - s).Dot(l):0.00} "
                + $"Lhand left={(w * skeleton.GetBoneGlobalPose(_hand).Origin - s).Dot(l):0.00} "
                + $"ahead={(w * skeleton.GetBoneGlobalPose(_hand).Origin - s).Dot(f):0.00} "
                + $"skelLeft={(w.Basis * left).Normalized().Dot(l):0.00} "
                + $"skelFwd={(w.Basis * forward).Normalized().Dot(f):0.00}");
        }

        // A tripped or dead actor keeps the torch in the fist, pointing along the hand.
        if (Character.IsTripped || Character.IsDead)
        {
            Transform3D handXf = skeleton.GetBoneGlobalPose(_hand);
            down = handXf.Basis.Y.Normalized();
            outward = handXf.Basis.Z.Normalized();
            across = handXf.Basis.X.Normalized();
            Vector3 heldAt = handXf.Origin + (down * FistAlong + outward * FistIn + across * FistAcross) * scale;
            // In the fist the beam follows the hand's -X.
            light.Place(skeleton, heldAt, -across);
            return;
        }

        // Seated or holding a bow: the torch sits on the chest and shines along the aim.
        if (Character.IsSeated || Character.HoldingBow)
        {
            // Without a chest bone, the torch falls through to the hand placement below.
            if (_chest >= 0)
            {
                Vector3 chestAt = skeleton.GetBoneGlobalPose(_chest).Origin
                    + (forward * 0.15f + left * 0.085f + up * 0.03f) * scale;
                light.Place(skeleton, chestAt, aim);
                return;
            }
        }

        // The barrel's direction, from the gun hand, when the gun reports one.
        Vector3? gunAway = _gunHand >= 0 && Character.BarrelInHand is Vector3 b
            ? (skeleton.GetBoneGlobalPose(_gunHand).Basis * b).Normalized() : null;

        Transform3D handBone = skeleton.GetBoneGlobalPose(_hand);
        down = handBone.Basis.Y.Normalized();
        outward = handBone.Basis.Z.Normalized();
        across = handBone.Basis.X.Normalized();
        wristAt = handBone.Origin + (down * FistAlong + outward * FistIn + across * FistAcross) * scale;
        // The long gun's grip spot on the hand; OnLongGun moves the torch there.
        Vector3 downAt = handBone.Origin + (down * 0.045f + outward * 0.028f - across * 0.005f - up * 0.01f) * scale;
        Vector3 palmAt = wristAt.Lerp(downAt, Mathf.Clamp(OnLongGun, 0f, 1f));
        // A raised glance zeroes both blends, so the torch points along the hand.
        float settle = Character.GlanceRaised ? 0f : Mathf.Max(Raise, UnderPistol);
        pointing = (-across).Lerp((beamTarget - palmAt).Normalized(), settle);
        float alongGun = Character.GlanceRaised ? 0f : Mathf.Max(OnLongGun, UnderPistol);
        if (alongGun > 0.001f && gunAway is Vector3 away)
            pointing = pointing.Normalized().Lerp(away, alongGun);

        light.Place(skeleton, palmAt, pointing);

        if (Trace && Engine.GetProcessFrames() % 60 == 0)
            GD.Print($"[flashlight trace] wrist={handBone.Origin:0.000} palm={palmAt:0.000} "
                + $"down={down:0.000} pointing={pointing:0.000} lightGrip={light.Grip:0.000} "
                + $"lightPos={light.Position:0.000}");
    }
}
