using Godot;

namespace Zalteno.Core.Actor.Poses;

/// <summary>
/// Keeps the hands above the thighs. Each arm is solved again so that the wrist sits the clearance
/// above where the pose put it, and the hand keeps its rotation.
/// </summary>
[GlobalClass]
public partial class LapHandsPose : SkeletonModifier3D
{
    /// <summary>
    /// Distance kept between the top of the hand and the thigh before any measured standoff is added.
    /// </summary>
    public const float SkinClearance = 0.035f;

    [Export]
    public float Clearance { get; set; } = SkinClearance;

    /// <summary>
    /// -2 marks bone indices not yet looked up; FindBone returns -1 for a missing bone, so lookup
    /// runs once and a missing bone is not searched for again.
    /// </summary>
    private int _leftUpper = -2;
    private int _leftLower;
    private int _leftHand;
    private int _rightUpper;
    private int _rightLower;
    private int _rightHand;

    /// <summary>
    /// Adds the distance between the thigh surface and the frame's lap line.
    /// </summary>
    public void Fit(float standoff)
    {
        // Each call recomputes from SkinClearance, so repeated fits do not accumulate; a standoff
        // of 0.02 gives 0.055.
        Clearance = SkinClearance + standoff;
    }

    public override void _ProcessModification() => _ProcessModificationWithDelta(GetProcessDeltaTime());

    public void _ProcessModificationWithDelta(double delta)
    {
        Skeleton3D skeleton = GetSkeleton();
        if (skeleton == null)
        {
            return;
        }
        if (_leftUpper == -2)
        {
            _leftUpper = skeleton.FindBone("LeftUpperArm");
            _leftLower = skeleton.FindBone("LeftLowerArm");
            _leftHand = skeleton.FindBone("LeftHand");
            _rightUpper = skeleton.FindBone("RightUpperArm");
            _rightLower = skeleton.FindBone("RightLowerArm");
            _rightHand = skeleton.FindBone("RightHand");
        }
        Lift(skeleton, _leftUpper, _leftLower, _leftHand);
        Lift(skeleton, _rightUpper, _rightLower, _rightHand);
    }

    private void Lift(Skeleton3D skeleton, int upper, int lower, int hand)
    {
        // A skeleton without one of the three arm bones leaves that arm as posed.
        if (upper < 0 || lower < 0 || hand < 0)
        {
            return;
        }
        // The hand's wrist must end up above where it already is, by the clearance.
        Basis grip = skeleton.GetBoneGlobalPose(hand).Basis;
        // Only the height changes: the wrist moves straight up by Clearance in skeleton space,
        // with no change sideways.
        Vector3 wrist = skeleton.GetBoneGlobalPose(hand).Origin + Vector3.Up * Clearance;
        Basis solved = BoneMath.SolveTwoBone(skeleton, upper, lower, hand, wrist, Vector3.Zero).Item2;
        // The hand is given back the rotation read before solving, so the grip does not turn with
        // the arm.
        BoneMath.SetGlobalRotation(skeleton, hand, grip, solved);
    }
}
