using Godot;

namespace Zalteno.Core.Actor.Poses;

/// <summary>
/// Bone-space vector work shared by the pose dictionaries and the live IK: aim a bone at a target, or
/// drive a two-bone chain onto one. Everything works on <b>global</b> rest/pose lines.
/// </summary>
public static class BoneMath
{
    /// <summary>Shortest-arc rotation taking unit direction <c>from</c> onto <c>to</c>.</summary>
    public static Quaternion Arc(Vector3 from, Vector3 to)
    {
        var a = from.Normalized();
        var b = to.Normalized();
        float c = a.Dot(b);
        // Within about 0.26 degrees the directions count as equal.
        if (c > 0.99999f)
            return Quaternion.Identity;
        if (c < -0.99999f)
        {
            // Opposite: any axis perpendicular to the line will do.
            var axis = a.Cross(Vector3.Right);
            // Crossing with Right vanishes only when a lies along Right, so Up is used instead.
            if (axis.LengthSquared() < 1e-6f)
                axis = a.Cross(Vector3.Up);
            return new Quaternion(axis.Normalized(), Mathf.Pi);
        }
        return new Quaternion(a.Cross(b).Normalized(), Mathf.Acos(c));
    }

    /// <summary>
    /// Sets the pose so <c>bone</c>'s global basis becomes <c>global</c>, preserving its parent's. The
    /// parent basis is <c>parentGlobal</c> when the caller has already moved the parent this pass and a
    /// skeleton query would still see its old pose.
    /// </summary>
    public static void SetGlobalRotation(
        Skeleton3D skeleton, int bone, Basis global, Basis? parentGlobal = null)
    {
        int parent = skeleton.GetBoneParent(bone);
        var parentBasis = parentGlobal ?? (parent >= 0 ? skeleton.GetBoneGlobalPose(parent).Basis : Basis.Identity);
        // Orthonormalizing keeps scale out of the quaternion. Only rotation is written, and the
        // bone's position is untouched.
        var local = parentBasis.Orthonormalized().Inverse() * global.Orthonormalized();
        // Normalized: a decomposed basis carries float error.
        skeleton.SetBonePoseRotation(bone, local.GetRotationQuaternion().Normalized());
    }

    /// <summary>
    /// Solves the <c>upper</c>-<c>lower</c>-<c>end</c> chain (in parent order) so <c>end</c> lands on
    /// <c>target</c>: the upper origin is preserved and a <c>pole</c> direction steers the knee/elbow
    /// plane; when the pole is unknown the current bend is kept. The target distance is clamped to the
    /// chain's reach. <c>shift</c> offsets the chain's origins into the target's frame.
    /// </summary>
    public static (Basis upper, Basis lower) SolveTwoBone(
        Skeleton3D skeleton, int upper, int lower, int end, Vector3 target, Vector3 shift,
        Vector3? pole = null)
    {
        var u = skeleton.GetBoneGlobalPose(upper);
        var l = skeleton.GetBoneGlobalPose(lower);
        var e = skeleton.GetBoneGlobalPose(end);
        var root = u.Origin + shift;
        var joint = l.Origin + shift;
        var tip = e.Origin + shift;
        float a = root.DistanceTo(joint);
        float b = joint.DistanceTo(tip);
        // A zero-length bone gives no triangle. The current bases are returned and nothing is
        // written.
        if (a < 1e-4f || b < 1e-4f)
            return (u.Basis, l.Basis);

        var toTarget = target - root;
        // The clamp keeps the triangle from going flat, so the cosine below stays within range.
        // With a=0.4 and b=0.3, a target 1.0 away gives d=0.699.
        float d = Mathf.Clamp(toTarget.Length(), Mathf.Abs(a - b) + 1e-3f, a + b - 1e-3f);
        var axis = toTarget.Normalized();
        var heel = joint - root;
        // The joint's offset perpendicular to the reach axis keeps the current bend plane.
        var bend = heel - axis * heel.Dot(axis);
        if (pole != null)
        {
            // The pole is projected off the axis. A pole lying along the axis is ignored.
            var poleAxis = pole.Value - axis * pole.Value.Dot(axis);
            if (poleAxis.LengthSquared() > 1e-8f)
                bend = poleAxis;
        }
        if (bend.LengthSquared() < 1e-8f)
            bend = (joint - root).Cross(tip - root).Cross(axis);
        bend = bend.Normalized();

        // Law of cosines at the root. With a=0.4, b=0.3 and d=0.5 this gives 0.8, so the joint
        // sits 0.32 along the axis and 0.24 along bend.
        float helper = Mathf.Clamp((a * a + d * d - b * b) / (2.0f * a * d), -1.0f, 1.0f);
        var newJoint = root + axis * (a * helper) + bend * (a * Mathf.Sqrt(1.0f - helper * helper));
        // An out-of-reach target leaves the end on the axis at full clamped reach toward it.
        var newEnd = root + axis * d;

        var up = Arc(joint - root, newJoint - root);
        var upper2 = new Basis(up) * u.Basis;
        // The lower bone is first carried by the upper rotation, then turned from its carried
        // direction onto the new segment.
        var carried = new Basis(up) * l.Basis;
        var lower2 = new Basis(Arc(up * (tip - joint), newEnd - newJoint)) * carried;
        SetGlobalRotation(skeleton, upper, upper2);
        // upper2 is passed because the skeleton query would still return the old upper pose.
        SetGlobalRotation(skeleton, lower, lower2, upper2);
        return (upper2, lower2);
    }
}
