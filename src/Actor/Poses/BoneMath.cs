using Godot;

namespace Zalteno.Core.Actor.Poses;

/// <summary>
/// Rotation math on non-uniformly scaled skeleton bones. The 3-6-5 VRoid rig carries
/// deliberate per-bone scale, so a global basis is not a global rotation once composed down a
/// chain: rotations are computed in world space and converted to parent-relative poses through
/// the PARENT's current global basis.
/// </summary>
public static class BoneMath
{
    /// <summary>Minimal-arc rotation taking direction <c>from</c> onto <c>to</c>.</summary>
    public static Quaternion Arc(Vector3 from, Vector3 to)
    {
        if (from.LengthSquared() < 1e-12f || to.LengthSquared() < 1e-12f
            || !from.IsFinite() || !to.IsFinite())
            return Quaternion.Identity;
        var a = from.Normalized();
        var b = to.Normalized();
        float d = (float)a.Dot(b);
        // Nearly parallel: the cross product is too small to normalize reliably.
        if (d > 0.99999f)
            return Quaternion.Identity;
        // Opposite directions leave no unique axis, so any perpendicular axis with a half turn is
        // used.
        if (d < -0.99999f)
            return new Quaternion(Perpendicular(a), Mathf.Pi);
        return new Quaternion(a.Cross(b).Normalized(), Mathf.Acos(d));
    }

    /// <summary>Direction slerped from <c>from</c> toward <c>to</c> by <c>weight</c> (0..1).</summary>
    public static Vector3 SlerpDirection(Vector3 from, Vector3 to, float weight)
    {
        if (from.LengthSquared() < 1e-12f)
            return to.Normalized();
        var a = from.Normalized();
        if (to.LengthSquared() < 1e-12f)
            return a;
        var b = to.Normalized();
        float d = Mathf.Clamp((float)a.Dot(b), -1f, 1f);
        if (d > 0.99999f)
            return a.Lerp(b, weight).Normalized();
        var axis = d < -0.99999f ? Perpendicular(a) : a.Cross(b).Normalized();
        return a.Rotated(axis, Mathf.Acos(d) * weight).Normalized();
    }

    static Vector3 Perpendicular(Vector3 f)
    {
        var axis = f.Cross(Vector3.Right);
        // If f lies along Right the cross is zero, so Up is used instead.
        if (axis.LengthSquared() < 1e-6f)
            axis = f.Cross(Vector3.Up);
        return axis.Normalized();
    }

    /// <summary>
    /// Writes a GLOBAL rotation onto a bone as its parent-relative pose. The global basis equals
    /// parentGlobal * poseBasis only for uniform scale; under the rig's non-uniform scale it must
    /// be derived, or the bone silently ignores the rotation.
    /// </summary>
    public static void SetGlobalRotation(Skeleton3D skeleton, int bone, Basis global, Basis? parentGlobal = null)
    {
        int parent = skeleton.GetBoneParent(bone);
        var parentBasis = parentGlobal ?? (parent >= 0 ? skeleton.GetBoneGlobalPose(parent).Basis : Basis.Identity);
        // Orthonormalizing strips scale from both sides, so the result is a pure parent-relative
        // rotation.
        var local = parentBasis.Orthonormalized().Inverse() * global.Orthonormalized();
        skeleton.SetBonePoseRotation(bone, local.GetRotationQuaternion().Normalized());
    }

    /// <summary>
    /// Two-bone analytic IK: pins <c>end</c> (after a global <c>shift</c>) onto <c>target</c>
    /// while keeping both bones at rest length, returning the posed globals. The mid/low pole is
    /// derived from the rest pose's bend, so limbs never flip arbitrarily.
    /// <c>pole</c> is the direction the elbow/knee should aim at (world space, relative to the
    /// hip/shoulder). Passing the limb's local down (body down, mirrored for the legs) is what
    /// turns both knees outward instead of letting the derived bend straddle the body.
    /// </summary>
    public static (Basis upper, Basis lower) SolveTwoBone(
        Skeleton3D skeleton, int upper, int lower, int end, Vector3 target, Vector3 shift,
        Vector3? pole = null)
    {
        var upperXf = skeleton.GetBoneGlobalPose(upper);
        var lowerXf = skeleton.GetBoneGlobalPose(lower);
        var endXf = skeleton.GetBoneGlobalPose(end);
        // The shift moves the whole chain rigidly, so segment lengths are unchanged.
        var p0 = upperXf.Origin + shift;
        var pm = lowerXf.Origin + shift;
        var pe = endXf.Origin + shift;
        float l1 = (float)p0.DistanceTo(pm);
        float l2 = (float)pm.DistanceTo(pe);
        // A zero-length segment forms no triangle, so the current globals are returned and no pose
        // is written.
        if (l1 < 1e-4f || l2 < 1e-4f)
            return (upperXf.Basis, lowerXf.Basis);

        var toTarget = target - p0;
        // Keeping reach strictly inside the triangle limits keeps cos within (-1,1); an
        // out-of-range target just straightens the limb toward it.
        float reach = Mathf.Clamp(toTarget.Length(), Mathf.Abs(l1 - l2) + 1e-3f, l1 + l2 - 1e-3f);
        var dir = toTarget.Normalized();

        // pole = the bend already expressed by the rest pose (perpendicular component)
        var poleVec = (pm - p0) - dir * (pm - p0).Dot(dir);
        if (pole.HasValue)
        {
            // an explicit pole REPLACES the rest-derived bend. The perpendicular component of
            // the hint vs `dir` points where the joint should bend toward; the rest bend is
            // only the fallback when the hint is degenerate. This is how stances like Hands On
            // Hips get elbows flared OUTWARD - without it the solver returns whichever bend
            // direction the rest pose happened to have and the elbow orientation changed every
            // time IK engaged, which read as a violent arm flip into the pose.
            var ph = pole.Value;
            var perp = ph - dir * ph.Dot(dir);
            if (perp.LengthSquared() > 1e-8f)
                poleVec = perp;
        }
        if (poleVec.LengthSquared() < 1e-8f)
            poleVec = (pm - p0).Cross(pe - p0).Cross(dir);
        poleVec = poleVec.Normalized();

        // Law of cosines for the angle at the root: with l1=3, l2=4, reach=5,
        // cos=(9+25-16)/30=0.6, so the joint sits 1.8 along dir and 2.4 along the pole.
        float cos = Mathf.Clamp((l1 * l1 + reach * reach - l2 * l2) / (2f * l1 * reach), -1f, 1f);
        var midW = p0 + dir * (l1 * cos) + poleVec * (l1 * Mathf.Sqrt(1f - cos * cos));
        var lowW = p0 + dir * reach;

        // a segment that already points straight at its target needs NO rotation: leaving it be
        // is what keeps the wrist orientation when the limb is too short to reach and we only
        // upright the final segment toward the object.
        var qUpper = Arc(pm - p0, midW - p0);
        // The lower segment is measured after the upper rotation is applied, since it moves with
        // its parent.
        var qLower = Arc(qUpper * (pe - pm), lowW - midW);

        var upperBasis = new Basis(qUpper) * upperXf.Basis;
        // the forearm must ride the ROTATED upper arm, otherwise it is computed against the old
        // parent orientation and lands on top of it
        var lowerBasis = new Basis(qLower) * new Basis(qUpper) * lowerXf.Basis;

        SetGlobalRotation(skeleton, upper, upperBasis);
        // Passing upperBasis makes the lower bone resolve against the new upper rotation rather
        // than whatever the skeleton reports for it.
        SetGlobalRotation(skeleton, lower, lowerBasis, upperBasis);
        return (upperBasis, lowerBasis);
    }
}
