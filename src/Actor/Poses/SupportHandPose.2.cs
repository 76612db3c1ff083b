/*
 * Solves a two-bone reach for the left arm each frame: the target comes from mapping WristInHand
 * through the right hand's global pose, an elbow point is found from the current upper and lower
 * arm lengths by the law of cosines, and the upper arm, lower arm and hand are then written parent
 * first. Bone indices are looked up once, and nothing runs until WristInHand is set.
 */
using Godot;

namespace Zalteno.Core.Actor.Poses;

/// <summary>
/// Brings the left hand to the grip held by the right hand: the wrist target comes from the right
/// hand's pose, the upper and lower arm are turned to reach it, and the hand keeps its orientation.
/// </summary>
[GlobalClass]
public partial class SupportHandPose : SkeletonModifier3D
{
    /// <summary>
    /// The value -2 means the lookup has not run yet. It stays distinct from the -1 that FindBone
    /// returns for a missing bone, so a missing bone is not searched for again.
    /// </summary>
    private int _upper = -2;
    private int _lower;
    private int _hand;
    private int _grip;

    /// <summary>
    /// The left wrist in right-hand coordinates. When unset, nothing is done.
    /// </summary>
    public Transform3D? WristInHand { get; set; }

    /// <summary>
    /// Prints the solved chain every 30 frames when set.
    /// </summary>
    public static bool Trace { get; set; }

    private int _traceTick;

    public override void _ProcessModificationWithDelta(double delta)
    {
        if (GetSkeleton() is not Skeleton3D skeleton || WristInHand is null)
        {
            return;
        }
        if (_upper == -2)
        {
            _upper = skeleton.FindBone("LeftUpperArm");
            _lower = skeleton.FindBone("LeftLowerArm");
            _hand = skeleton.FindBone("LeftHand");
            _grip = skeleton.FindBone("RightHand");
        }
        if (_upper < 0 || _lower < 0 || _hand < 0 || _grip < 0)
        {
            return;
        }

        Transform3D upper = skeleton.GetBoneGlobalPose(_upper);
        Transform3D lower = skeleton.GetBoneGlobalPose(_lower);
        Transform3D hand = skeleton.GetBoneGlobalPose(_hand);
        Vector3 target = (skeleton.GetBoneGlobalPose(_grip) * WristInHand.Value).Origin;

        Vector3 a = upper.Origin;
        Vector3 b = lower.Origin;
        Vector3 c = hand.Origin;
        float ab = a.DistanceTo(b);
        float bc = b.DistanceTo(c);
        // A near-zero segment would divide by zero in the cosine below.
        if (ab < 0.0001f || bc < 0.0001f)
        {
            return;
        }

        Vector3 toTarget = target - a;
        // Keeps the reach strictly inside what the two segments can form. With ab 0.3 and bc 0.25
        // it lies in [0.051, 0.549], so a target 0.7 away becomes 0.549 and the arm nearly
        // straightens.
        float reach = Mathf.Clamp(toTarget.Length(), Mathf.Abs(ab - bc) + 0.001f, ab + bc - 0.001f);
        Vector3 axis = toTarget.Normalized();
        // The upper arm's part perpendicular to the target axis keeps the elbow bending the way it
        // already does; if the arm lies along the axis, the plane of shoulder, elbow and wrist is
        // used instead.
        Vector3 bend = (b - a) - axis * (b - a).Dot(axis);
        if (bend.LengthSquared() < 1e-8f)
        {
            bend = (b - a).Cross(c - a).Cross(axis);
        }
        bend = bend.Normalized();
        // Cosine of the shoulder angle, e.g. (0.09 + 0.16 - 0.0625) / 0.24 = 0.78125 for reach
        // 0.4.
        float angle = Mathf.Clamp((ab * ab + reach * reach - bc * bc) / (2f * ab * reach), -1f, 1f);
        Vector3 elbow = a + axis * (ab * angle) + bend * (ab * Mathf.Sqrt(1f - angle * angle));
        Vector3 final = a + axis * reach;

        Quaternion first = Arc(b - a, elbow - a);
        Basis upperPose = new Basis(first) * upper.Basis;
        Basis lowerPose = new Basis(first) * lower.Basis;
        // The forearm is first carried along by the upper arm's swing, then turned from that
        // direction onto the line from the elbow to the wrist target.
        Basis lowerGlobal = new Basis(Arc(first * (c - b), final - elbow)) * lowerPose;

        if (Trace)
        {
            // The counter only advances while Trace is on, so the first traced frame prints.
            if (_traceTick++ % 30 == 0)
            {
                GD.Print($"[support] shoulder {a.Snapped(Vector3.One * 0.001f)} wrist {c.Snapped(Vector3.One * 0.001f)} "
                    + $"target {target.Snapped(Vector3.One * 0.001f)} reach {toTarget.Length():0.000}/{ab + bc:0.000} influence {Influence:0.00}");
            }
        }
        SetGlobalRotation(skeleton, _upper, upperPose);
        SetGlobalRotation(skeleton, _lower, lowerGlobal, upperPose);
        // The hand is given its pre-solve global basis against the new forearm, so its world
        // orientation does not change.
        SetGlobalRotation(skeleton, _hand, hand.Basis, lowerGlobal);
    }

    private static Quaternion Arc(Vector3 from, Vector3 to)
    {
        return BoneMath.Arc(from, to);
    }

    private static void SetGlobalRotation(Skeleton3D skeleton, int bone, Basis global, Basis? parentGlobal = null)
    {
        BoneMath.SetGlobalRotation(skeleton, bone, global, parentGlobal);
    }
}
