using Godot;

namespace Zalteno.Core.Actor.Poses;

/// <summary>
/// Torch carry for the right arm: a fixed pose with NO inverse kinematics.
/// The upper arm and the forearm are each aimed along a set direction with an optional
/// roll, and the wrist gets an extra rotation on top of its pose.
///
/// Every parameter is an exported field edited in the inspector and READ FRESH on
/// every frame's apply, so changes take effect without code edits or rebuilds.
/// </summary>
[GlobalClass]
public partial class TorchCarryPose : SkeletonModifier3D
{
    // --- TUNABLES (inspector, live) -----------------------------------------

    [Export] public Vector3 AimUpperArm { get; set; } = new(-0.84f, -0.22f, 1.62f);
    [Export] public Vector3 AimLowerArm { get; set; } = new(-0.01f, 0.39f, 0.6f);
    [Export] public Vector3 HandDeg { get; set; } = new(0f, 105f, 0f);
    [Export] public float UpperArmRollDeg { get; set; }
    [Export] public float LowerArmRollDeg { get; set; } = 30f;

    private int _upperArm = -1, _lowerArm = -1, _hand = -1;
    private bool _resolved;

    public override void _ProcessModification() => _ProcessModificationWithDelta(GetProcessDeltaTime());

    public void _ProcessModificationWithDelta(double delta)
    {
        var skel = GetSkeleton();
        if (skel == null) return;
        if (!_resolved)
        {
            _upperArm = skel.FindBone("RightUpperArm");
            _lowerArm = skel.FindBone("RightLowerArm");
            _hand = skel.FindBone("RightHand");
            _resolved = true;
        }
        if (_upperArm < 0) return;
        var shoulderParent = skel.GetBoneParent(_upperArm);
        // The parent is taken at rest, so the aims are skeleton-space directions only while the
        // shoulder's parent holds its rest pose.
        Basis parentGlobal = shoulderParent >= 0
            ? skel.GetBoneGlobalRest(shoulderParent).Basis : Basis.Identity;

        // Upper arm, then the forearm relative to it, then the wrist's extra rotation.
        var upper = AimChain(skel, _upperArm, parentGlobal, AimUpperArm, UpperArmRollDeg);
        // Chained to the computed upper global, not read back from the skeleton.
        AimChain(skel, _lowerArm, upper, AimLowerArm, LowerArmRollDeg);
        if (_hand >= 0 && HandDeg != Vector3.Zero)
        {
            Vector3 h = HandDeg * (Mathf.Pi / 180f);
            // FromEuler uses Godot's YXZ order, and 105 degrees is about 1.833 rad about Y.
            var handRot = Quaternion.FromEuler(new Vector3(h.X, h.Y, h.Z));
            skel.SetBonePoseRotation(_hand, skel.GetBonePoseRotation(_hand) * handRot);
        }
    }

    /// <summary>Aim a bone so its rest Y axis turns onto 'aim' by the shortest arc, apply an
    /// optional roll about the new Y, and return the resulting GLOBAL basis for chaining.</summary>
    private static Basis AimChain(Skeleton3D skel, int bone, Basis parentGlobal, Vector3 aim, float rollDeg)
    {
        // A near-zero aim leaves the bone at its incoming pose and passes the parent through.
        if (bone < 0 || aim.LengthSquared() < 1e-4f) return parentGlobal;
        aim = aim.Normalized();
        var restGlobal = skel.GetBoneGlobalRest(bone).Basis;
        var rest = restGlobal.Y.Normalized();
        var q = FromTo(rest, aim);
        if (rollDeg != 0f) q = new Quaternion(aim, Mathf.DegToRad(rollDeg)) * q;
        Basis global = new Basis(q) * restGlobal;
        Basis local = parentGlobal.Inverse() * global;
        skel.SetBonePoseRotation(bone, local.GetRotationQuaternion().Normalized());
        return global;
    }

    private static Quaternion FromTo(Vector3 a, Vector3 b)
    {
        float d = (float)a.Dot(b);
        if (d > 0.99999f) return Quaternion.Identity;
        // For opposite vectors any axis square to a gives the half turn. Right is swapped for Up
        // when a lies along it.
        if (d < -0.99999f)
        {
            Vector3 ortho = a.Cross(Vector3.Right);
            if (ortho.LengthSquared() < 1e-4f) ortho = a.Cross(Vector3.Up);
            return new Quaternion(ortho.Normalized(), Mathf.Pi);
        }
        Vector3 c = a.Cross(b);
        // Half-angle form: (a×b, 1+a·b) normalized turns unit a onto b. With a = Y and b = X it
        // gives (0,0,-1,1)/√2, a quarter turn about -Z.
        var q = new Quaternion(c.X, c.Y, c.Z, 1f + d);
        return q.Normalized();
    }
}
