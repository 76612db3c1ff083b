using Godot;

namespace Zalteno.Core.Actor.Poses;

/// <summary>
/// How a bow sits in the left fist: upright across the fingers, its back toward the knuckles so
/// the arrow flies where the fist points, a hand's breadth out from the wrist.
/// </summary>
public static class BowPose
{
    /// <summary>How far out along the fingers the grip sits, in metres.</summary>
    public static float GripAlong { get; set; } = 0.07f;

    /// <summary>How far into the palm the grip sits, in metres.</summary>
    public static float GripIntoPalm { get; set; } = 0.02f;

    /// <summary>How far the bow leans about the fingers' line, in degrees.</summary>
    public static float CantDegrees { get; set; }

    /// <summary>How far the hips turn side-on to the target at full draw, in degrees.</summary>
    public static float HipsTurnDegrees { get; set; }

    /// <summary>How far the spine turns on top of the hips at full draw, in degrees.</summary>
    public static float SpineTurnDegrees { get; set; }

    /// <summary>How far below the eye the drawn arrow lies, in metres.</summary>
    public static float ArrowBelowEye { get; set; }

    /// <summary>How far right of the eye the drawn arrow lies, in metres.</summary>
    public static float ArrowRight { get; set; }

    /// <summary>How far ahead of the eye the bow hand holds the bow at full draw, in metres.</summary>
    public static float BowReach { get; set; } = 0.6f;

    /// <summary>
    /// The bow's frame in the left hand bone's frame, from the skeleton's rest; null when the
    /// skeleton has no left hand with fingers.
    /// </summary>
    public static Transform3D? SocketIn(Skeleton3D skeleton)
    {
        if (skeleton == null) return null;
        int hand = skeleton.FindBone("LeftHand");
        int middle = skeleton.FindBone("LeftMiddleProximal");
        if (hand < 0 || middle < 0) return null;
        Transform3D rest = skeleton.GetBoneGlobalRest(hand);
        Basis toHand = rest.Basis.Orthonormalized().Inverse();
        Vector3 fingers = (toHand * (skeleton.GetBoneGlobalRest(middle).Origin - rest.Origin)).Normalized();
        if (fingers.LengthSquared() < 1e-6f) return null;

        // Across the fingers: toward the thumb where there is one, else the hand's own axis that
        // stands most square to them.
        int thumb = skeleton.FindBone("LeftThumbProximal");
        Vector3 across = thumb >= 0
            ? toHand * (skeleton.GetBoneGlobalRest(thumb).Origin - rest.Origin)
            : Mathf.Abs(fingers.Dot(Vector3.Right)) < 0.7f ? Vector3.Right : Vector3.Forward;
        across -= fingers * across.Dot(fingers);
        if (across.LengthSquared() < 1e-6f) across = Mathf.Abs(fingers.Dot(Vector3.Up)) < 0.7f ? Vector3.Up : Vector3.Right;
        Vector3 y = across.Normalized();
        Vector3 z = -fingers;
        Vector3 x = y.Cross(z).Normalized();
        var basis = new Basis(x, y, z) * new Basis(Vector3.Back, Mathf.DegToRad(CantDegrees));
        Vector3 origin = fingers * GripAlong + x * GripIntoPalm;
        return new Transform3D(basis, origin);
    }
}
