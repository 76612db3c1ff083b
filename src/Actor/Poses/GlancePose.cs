using Godot;
using Zalteno.Core.Actor.Player;


namespace Zalteno.Core.Actor.Poses;

/// Brings the left hand out in front of the chest, below the shoulder, and
/// solves the arm onto that goal. Blends onto the IK goal by Raise.
[GlobalClass]
public partial class GlancePose : SkeletonModifier3D
{
    /// <summary>
    /// Reach the goal offsets were tuned for; an arm of 0.66 scales them by 1.2.
    /// </summary>
    private const float ReferenceArm = 0.55f;

    public PlayerController Character { get; set; }

    public float Raise { get; set; }

    /// <summary>
    /// -2 marks bones not yet looked up; a failed lookup gives -1 and then stays skipped.
    /// </summary>
    private int _upper = -2;
    private int _lower, _hand, _rightUpper;

    public override void _ProcessModification() => _ProcessModificationWithDelta(GetProcessDeltaTime());

    public void _ProcessModificationWithDelta(double delta)
    {
        if (Raise <= 0.001f)
            return;

        var skeleton = GetSkeleton();
        if (skeleton == null || Character == null)
            return;

        if (_upper == -2)
        {
            _upper = skeleton.FindBone("LeftUpperArm");
            _lower = skeleton.FindBone("LeftLowerArm");
            _hand = skeleton.FindBone("LeftHand");
            _rightUpper = skeleton.FindBone("RightUpperArm");
        }
        if (_upper < 0 || _lower < 0 || _hand < 0 || _rightUpper < 0)
            return;

        var shoulder = skeleton.GetBoneGlobalPose(_upper).Origin;

        // Arm reach, so the goal scales for any character.
        var arm = (shoulder.DistanceTo(skeleton.GetBoneGlobalPose(_lower).Origin)
                + skeleton.GetBoneGlobalPose(_lower).Origin.DistanceTo(skeleton.GetBoneGlobalPose(_hand).Origin))
                / ReferenceArm;

        // Character's forward in skeleton space, used only to pick which way "out" points.
        var toEyes = skeleton.GlobalTransform.Basis.Orthonormalized().Inverse() * -Character.GlobalBasis.Z;
        var up = Vector3.Up;

        // chest-outward: the side of the body the character faces
        var side = shoulder - skeleton.GetBoneGlobalPose(_rightUpper).Origin;
        // Flatten the shoulder line so the goal ignores shrug or lean.
        side = (side - up * side.Dot(up)).Normalized();
        var out_ = side.Cross(up).Normalized();
        if (out_.Dot(toEyes) < 0f)
            out_ = -out_;

        var leftGoal =
            shoulder
                    + (out_ * 0.30f + side * -0.16f + up * -0.16f) * arm;

        // Raise 0 keeps the animated hand, 1 reaches the goal; values between blend.
        var target = skeleton.GetBoneGlobalPose(_hand).Origin.Lerp(leftGoal, Raise);

        // Elbow hint points out to the side and down.
        var outs = BoneMath.SolveTwoBone(
            skeleton, _upper, _lower, _hand, target, Vector3.Zero,
            side * 1.0f - up * 0.6f);
        var goal = outs.Item2;

        // Keep the hand's local rotation carried on the solved lower-arm frame.
        var pose = goal * new Basis(skeleton.GetBonePoseRotation(_hand));
        BoneMath.SetGlobalRotation(skeleton, _hand, pose, goal);
    }
}
