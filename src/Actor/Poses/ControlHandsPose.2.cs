/*
 * Each frame, this modifier takes hand targets, and foot targets when offered, from the current
 * seat's vehicle and moves them into skeleton space. It then bends both arms, then both legs, to
 * reach them. Bone indices are found by name once per limb group and cached. A missing arm bone
 * stops the whole pass; a missing leg bone stops only the legs.
 */
using Godot;
using Zalteno.Core.Actor.Player;

namespace Zalteno.Core.Actor.Poses;

/// <summary>
/// Places the seated character's hands on the vehicle's grips through a
/// two-bone IK solve. Feet are solved too when the vehicle gives foot targets.
/// </summary>
[GlobalClass]
public partial class ControlHandsPose : SkeletonModifier3D {
    public PlayerController Character { get; set; }

    /// <summary>
    /// -2 means the bones have not been looked up yet. FindBone gives -1 for a missing bone, so a
    /// failed lookup is kept and not retried.
    /// </summary>
    private int _leftUpper = -2;
    private int _leftLower;
    private int _leftHand;
    private int _rightUpper;
    private int _rightLower;
    private int _rightHand;
    private int _leftThigh = -2;
    private int _leftShin;
    private int _leftFoot;
    private int _rightThigh;
    private int _rightShin;
    private int _rightFoot;

    /// <summary>Metres the knuckles are kept short of the grip so fingers curl onto it.</summary>
    private const float WristBack = 0.06f;

    public override void _ProcessModificationWithDelta(double delta) {
        Skeleton3D skeleton = GetSkeleton();
        if (skeleton == null) return;
        var seat = Character?.CurrentSeat;
        // With no seat or no hand targets, no bone is touched and the animated pose stays.
        if (seat is null || !seat.Vehicle.HandTargets(
                seat, out Vector3 left, out Vector3 right)) return;

        if (_leftUpper == -2) {
            _leftUpper = skeleton.FindBone("LeftUpperArm");
            _leftLower = skeleton.FindBone("LeftLowerArm");
            _leftHand = skeleton.FindBone("LeftHand");
            _rightUpper = skeleton.FindBone("RightUpperArm");
            _rightLower = skeleton.FindBone("RightLowerArm");
            _rightHand = skeleton.FindBone("RightHand");
        }
        if (_leftUpper < 0 || _leftLower < 0 || _leftHand < 0 ||
            _rightUpper < 0 || _rightLower < 0 || _rightHand < 0) return;

        // GetBoneGlobalPose works in skeleton space, so the world targets are brought into it with
        // the inverse global transform.
        Transform3D toModel = skeleton.GlobalTransform.AffineInverse();
        Solve(skeleton, _leftUpper, _leftLower, _leftHand, toModel * left, WristBack);
        Solve(skeleton, _rightUpper, _rightLower, _rightHand, toModel * right, WristBack);

        // Feet are optional: without foot targets the hands stay solved and the legs keep their
        // animation.
        if (!seat.Vehicle.FootTargets(seat, out Vector3 leftFoot, out Vector3 rightFoot))
            return;

        if (_leftThigh == -2) {
            _leftThigh = skeleton.FindBone("LeftUpperLeg");
            _leftShin = skeleton.FindBone("LeftLowerLeg");
            _leftFoot = skeleton.FindBone("LeftFoot");
            _rightThigh = skeleton.FindBone("RightUpperLeg");
            _rightShin = skeleton.FindBone("RightLowerLeg");
            _rightFoot = skeleton.FindBone("RightFoot");
        }
        if (_leftThigh < 0 || _leftShin < 0 || _leftFoot < 0 ||
            _rightThigh < 0 || _rightShin < 0 || _rightFoot < 0) return;
        Solve(skeleton, _leftThigh, _leftShin, _leftFoot, toModel * leftFoot, 0f);
        Solve(skeleton, _rightThigh, _rightShin, _rightFoot, toModel * rightFoot, 0f);
    }

    /// <summary>
    /// Two-bone IK by the law of cosines. The bend plane is taken from the
    /// current elbow position, so the limb keeps bending the way it already does.
    /// </summary>
    private static void Solve(Skeleton3D skeleton, int upperBone,
                              int lowerBone, int handBone,
                              Vector3 grip, float back) {
        Transform3D upper = skeleton.GetBoneGlobalPose(upperBone);
        Transform3D lower = skeleton.GetBoneGlobalPose(lowerBone);
        Transform3D hand = skeleton.GetBoneGlobalPose(handBone);
        Vector3 shoulder = upper.Origin;
        Vector3 elbow = lower.Origin;
        Vector3 wrist = hand.Origin;
        float upperLength = shoulder.DistanceTo(elbow);
        float lowerLength = elbow.DistanceTo(wrist);
        // A zero-length segment would divide by zero in the cosine step.
        if (upperLength < 0.0001f || lowerLength < 0.0001f) return;

        Vector3 push = grip - shoulder;
        // The target is pulled back toward the shoulder by back metres, so a grip 0.5 m away
        // becomes 0.44 m. If the grip lies within back of the shoulder, or back is 0 as for feet,
        // the grip itself is used.
        Vector3 stop = push.LengthSquared() > back * back
            ? grip - push.Normalized() * back : grip;
        Vector3 toTarget = stop - shoulder;
        // For lengths 0.3 and 0.25, reach is held between 0.051 and 0.549. This keeps the cosine
        // in range and the limb never fully straight or folded.
        float reach = Mathf.Clamp(toTarget.Length(),
            Mathf.Abs(upperLength - lowerLength) + 0.001f,
            upperLength + lowerLength - 0.001f);
        Vector3 direction = toTarget.Normalized();

        Vector3 currentBend = elbow - shoulder;
        Vector3 ideal = currentBend - direction * currentBend.Dot(direction);
        if (ideal.LengthSquared() < 1e-8f) {
            // When the elbow lies on the target line, a vector at right angles to direction in the
            // shoulder-elbow-wrist plane is used instead.
            ideal = (elbow - shoulder).Cross(wrist - shoulder).Cross(direction);
        }
        ideal = ideal.Normalized();

        // With lengths 0.3 and 0.25 and a reach of 0.4, along is 0.1875 / 0.24 = 0.781, so the
        // elbow sits 0.234 along direction and 0.187 to the side.
        float along = Mathf.Clamp(
            (upperLength * upperLength + reach * reach
             - lowerLength * lowerLength) / (2f * upperLength * reach), -1f, 1f);
        Vector3 newElbow = shoulder + direction * (upperLength * along)
            + ideal * (upperLength
                * Mathf.Sqrt(1f - along * along));
        Vector3 newWrist = shoulder + direction * reach;

        Quaternion aim = BoneMath.Arc(elbow - shoulder, newElbow - shoulder);
        // The same aim is applied to both the upper and lower bases, so the forearm turns with the
        // upper arm before its own correction.
        Basis newUpper = new Basis(aim) * upper.Basis;
        Basis newLower = new Basis(aim) * lower.Basis;
        Basis newHand = new Basis(BoneMath.Arc(aim * (wrist - elbow),
            newWrist - newElbow)) * newLower;

        BoneMath.SetGlobalRotation(skeleton, upperBone, newUpper);
        BoneMath.SetGlobalRotation(skeleton, lowerBone, newHand, newUpper);
        // The hand gets its pose-time global basis back, so it keeps its orientation while the arm
        // moves.
        BoneMath.SetGlobalRotation(skeleton, handBone, hand.Basis, newHand);
    }
}
