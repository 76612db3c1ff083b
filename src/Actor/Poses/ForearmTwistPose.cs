using Godot;


namespace Zalteno.Core.Actor.Poses;

/// Moves part of the lower arm's roll about its own axis out of the forearm
/// and onto the hand, so the whole twist doesn't sit at the elbow.
[GlobalClass]
public partial class ForearmTwistPose : SkeletonModifier3D
{
    /// How much of the forearm spin stays in the lower arm rather than the hand.
    public float Keep { get; set; } = 0.25f;

    private sealed class Arm
    {
        public int Lower = -1;
        public int Hand = -1;
        public Quaternion Rest;   // lower-arm rest rotation
        public Vector3 Axis;      // direction to the hand (forearm axis)
    }

    private Arm _left;
    private Arm _right;

    public override void _ProcessModification() => _ProcessModificationWithDelta(GetProcessDeltaTime());

    public void _ProcessModificationWithDelta(double delta)
    {
        var skeleton = GetSkeleton();
        if (skeleton == null)
            return;

        _left ??= Build(skeleton, "Left");
        _right ??= Build(skeleton, "Right");
        Shift(skeleton, _left);
        Shift(skeleton, _right);
    }

    private void Shift(Skeleton3D skeleton, Arm arm)
    {
        if (arm.Lower < 0)
            return;

        var posed = skeleton.GetBonePoseRotation(arm.Lower);
        // Express the pose relative to rest so only the animated change is split, not the bind
        // rotation.
        var local = arm.Rest.Inverse() * posed;                 // rest->posed, lower arm's frame

        var v = new Vector3(local.X, local.Y, local.Z);
        // Project the vector part onto the forearm axis; this keeps the twist and drops the swing.
        var rolled = arm.Axis * v.Dot(arm.Axis);                // roll about the forearm axis
        var twist = new Quaternion(rolled.X, rolled.Y, rolled.Z, local.W);
        // No roll and a zero-length vector part leave nothing to move, so the pose is left as it
        // is.
        if (twist.LengthSquared() < 1e-10f)
            return;
        twist = twist.Normalized();
        // Pick the short way round so the slerp below does not spin the long way.
        if (twist.W < 0f)
            twist = -twist;

        // Keep 0 hands the whole roll on, 1 keeps it all; e.g. 0.25 leaves a quarter of a 40
        // degree roll (10) in the forearm.
        var keep = Quaternion.Identity.Slerp(twist, Mathf.Clamp(Keep, 0f, 1f));
        var flesh = keep.Inverse() * twist;                     // part handed on to the hand

        // take that part out of the forearm and put it onto the hand
        skeleton.SetBonePoseRotation(arm.Lower, (posed * flesh.Inverse()).Normalized());
        // Applied after the forearm change, so the hand's world orientation stays as the animation
        // had it.
        skeleton.SetBonePoseRotation(arm.Hand, (flesh * skeleton.GetBonePoseRotation(arm.Hand)).Normalized());
    }

    private static Arm Build(Skeleton3D skeleton, string side)
    {
        var arm = new Arm
        {
            Lower = skeleton.FindBone(side + "LowerArm"),
            Hand = skeleton.FindBone(side + "Hand")
        };
        if (arm.Lower < 0 || arm.Hand < 0)
        {
            arm.Lower = -1;
            return arm;
        }
        arm.Rest = skeleton.GetBoneRest(arm.Lower).Basis.GetRotationQuaternion().Normalized();
        // The hand's rest origin sits in the lower arm's space, so its direction is the forearm
        // axis.
        arm.Axis = skeleton.GetBoneRest(arm.Hand).Origin.Normalized();
        // Hand at the lower arm's origin gives no axis; the arm is then skipped.
        if (arm.Axis.LengthSquared() < 1e-6f)
            arm.Lower = -1;
        return arm;
    }
}
