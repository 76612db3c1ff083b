namespace Zalteno.Core.Actor.Poses;

using Godot;

[GlobalClass]

// Spreads a seated twist over the spine, chest and upper chest bones,
// each taking its share of the total angle.
public partial class SeatTwistPose : SkeletonModifier3D
{
    /// <summary>
    /// Shares sum to 1, so the three bones together turn by the full Twist. 1 rad gives 0.25, 0.35,
    /// 0.4.
    /// </summary>
    public static readonly float[] Shares = [0.25f, 0.35f, 0.4f];

    private static readonly string[] SpineBones = ["Spine", "Chest", "UpperChest"];

    /// <summary>
    /// -2 means not looked up yet. A -1 from FindBone is kept, so missing bones are not searched
    /// again.
    /// </summary>
    private readonly int[] _bones = [-2, -2, -2];

    // Total twist in radians, split over the spine bones.
    public float Twist { get; set; }

    public override void _ProcessModification() => _ProcessModificationWithDelta(GetProcessDeltaTime());

    public void _ProcessModificationWithDelta(double delta)
    {
        var skeleton = GetSkeleton();

        if (skeleton is not null)
        {
            Apply(skeleton);
        }
    }

    public void Apply(Skeleton3D skeleton)
    {
        // Near-zero twist leaves the pose untouched.
        if (Mathf.Abs(Twist) < 0.0001f)
        {
            return;
        }

        for (int i = 0; i < SpineBones.Length; i++)
        {
            if (_bones[i] == -2)
            {
                _bones[i] = skeleton.FindBone(SpineBones[i]);
            }

            int bone = _bones[i];

            if (bone < 0)
            {
                continue;
            }

            // Twist about the skeleton's up axis, expressed in the bone's own frame.
            var global = skeleton.GetBoneGlobalPose(bone);
            // Orthonormalized drops bone scale before inverting, so the axis stays a pure
            // direction.
            var axis = (global.Basis.Orthonormalized().Inverse() * Vector3.Up).Normalized();

            // Normalized keeps rounding drift out of the stored rotation.
            skeleton.SetBonePoseRotation(bone, (skeleton.GetBonePoseRotation(bone) * new Quaternion(axis, Twist * Shares[i])).Normalized());
        }
    }
}
