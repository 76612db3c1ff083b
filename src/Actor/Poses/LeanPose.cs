using Godot;
using Zalteno.Core.Actor.Player;

namespace Zalteno.Core.Actor.Poses;

/// <summary>
/// Tips the torso toward the wall: a roll about the body's forward axis, spread along the spine
/// and written onto world space so it does not depend on how the body is already turned.
///
/// The eye shift that comes with leaning is kept on <see cref="PlayerController.LeanEyeShift"/>
/// and added at the camera.
/// </summary>
[GlobalClass]
public partial class LeanPose : SkeletonModifier3D
{
    /// <summary>
    /// The spine chain the roll is spread over, lowest first.
    /// </summary>
    private static readonly string[] SpineBones = { "Spine", "Chest", "UpperChest" };

    public PlayerController Character { get; set; }

    /// <summary>
    /// The roll a full lean adds, in radians, spread over the chain.
    /// </summary>
    [Export]
    public float MaxRoll { get; set; } = Mathf.DegToRad(22f);

    private readonly int[] _bones = new int[LeanPose.SpineBones.Length];
    private readonly Basis[] _globals = new Basis[LeanPose.SpineBones.Length];
    private bool _resolved;
    private int _neckBone = -1;

    public override void _ProcessModification() => _ProcessModificationWithDelta(GetProcessDeltaTime());

    public void _ProcessModificationWithDelta(double delta)
    {
        if (Character == null || GetSkeleton() is not Skeleton3D skeleton)
        {
            return;
        }
        // Below this threshold the shift is cleared, so the camera drops any offset left from an
        // earlier lean.
        float lean = Character.Lean;
        if (Mathf.Abs(lean) < 0.001f)
        {
            Character.LeanEyeShift = Vector3.Zero;
            return;
        }
        // Bones are looked up only on the first frame with a real lean.
        if (!_resolved)
        {
            for (int i = 0; i < LeanPose.SpineBones.Length; i++)
            {
                _bones[i] = skeleton.FindBone(LeanPose.SpineBones[i]);
            }
            _neckBone = skeleton.FindBone("Neck");
            _resolved = true;
        }
        // Where the forward axis ends up under the current pose, read before anything is written:
        // the pitch and the turn are already in the pose when this modifier runs, and an axis
        // fixed in local space only coincides with the body for an identity pose.
        int solved = 0;
        for (int i = 0; i < _bones.Length; i++)
        {
            if (_bones[i] >= 0)
            {
                // Orthonormalized so a scaled bone does not skew the inverse used for the axis
                // below.
                _globals[i] = skeleton.GetBoneGlobalPose(_bones[i]).Basis.Orthonormalized();
                solved++;
            }
        }
        if (solved == 0)
        {
            return;
        }
        Vector3 eyeBefore = EyeOf(skeleton);
        // The roll is split evenly over the bones found; with all three, a full lean of 1 gives
        // 22/3, about 7.3 degrees, each.
        float each = lean * MaxRoll / solved;
        for (int i = 0; i < _bones.Length; i++)
        {
            int bone = _bones[i];
            if (bone < 0)
            {
                continue;
            }
            // World back expressed in the bone's own frame, so the local rotation rolls about the
            // body's forward line whatever the pose.
            Vector3 axis = (_globals[i].Inverse() * Vector3.Back).Normalized();
            // Multiplying on the right applies the roll in the bone's local frame, after its
            // existing rotation.
            Quaternion rolled = skeleton.GetBonePoseRotation(bone) * new Quaternion(axis, each);
            skeleton.SetBonePoseRotation(bone, rolled.Normalized());
        }
        // How far the roll moved the eye, turned into world space.
        Vector3 eyeAfter = EyeOf(skeleton);
        // The eye difference is in skeleton space; the skeleton's basis turns it into world space
        // for the camera.
        Character.LeanEyeShift = skeleton.GlobalTransform.Basis * (eyeAfter - eyeBefore);
    }

    /// <summary>
    /// Where the first-person eye sits under the current pose: the neck position offset along
    /// the orientation of the last bone of the chain.
    /// </summary>
    private Vector3 EyeOf(Skeleton3D skeleton)
    {
        if (_neckBone < 0)
        {
            return Vector3.Zero;
        }
        // The eye offset follows the top of the spine chain; without that bone it stays unrotated.
        int lastBone = _bones[^1];
        Basis orientation = lastBone >= 0
            ? skeleton.GetBoneGlobalPose(lastBone).Basis.Orthonormalized()
            : Basis.Identity;
        return skeleton.GetBoneGlobalPose(_neckBone).Origin
            + orientation * PlayerController.FirstPersonEyeOffset;
    }
}
