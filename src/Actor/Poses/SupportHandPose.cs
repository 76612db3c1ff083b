using Godot;

namespace Zalteno.Core.Actor.Poses;

/// <summary>
/// Two-bone solve for the support (left) arm. The left hand is brought onto a grip point
/// carried by the gun (right) hand, and the upper arm and forearm keep their lengths.
/// When a finger direction and a palm normal are given, the wrist is also turned to match them.
/// Influence blends the whole result against the incoming pose.
/// </summary>
[GlobalClass]
public partial class SupportHandPose : SkeletonModifier3D
{
    /// <summary>
    /// -2 means the bones are not yet looked up. FindBone gives -1 for a missing bone, so each
    /// lookup runs once and a missing bone then skips every frame at the check below.
    /// </summary>
    private int _upper = -2, _lower, _hand, _grip;
    private int _traceTick;
    /// <summary>Target for the support wrist, in the gun hand's bone frame
    /// (null = no support grip).</summary>
    public Transform3D? WristInHand { get; set; }
    /// <summary>Wanted middle-finger direction and palm normal of the support hand, in the
    /// gun hand's bone frame (null = the wrist keeps its incoming rotation).</summary>
    public Vector3? FingersInHand { get; set; }
    public Vector3? PalmInHand { get; set; }
    /// <summary>The support hand's own finger/palm frame, measured in its rest bone space.</summary>
    private Basis? _palmFrame;

    public static bool Trace { get; set; }

    public override void _ProcessModification() => _ProcessModificationWithDelta(GetProcessDeltaTime());

    public void _ProcessModificationWithDelta(double delta)
    {
        var skel = GetSkeleton();
        if (skel is null || WristInHand is not { } wrist || Influence <= 0.001f) return;
        if (_upper == -2)
        {
            _upper = skel.FindBone("LeftUpperArm"); _lower = skel.FindBone("LeftLowerArm");
            _hand = skel.FindBone("LeftHand"); _grip = skel.FindBone("RightHand");
            ReadPalm(skel);
        }
        if (_upper < 0 || _lower < 0 || _hand < 0 || _grip < 0) return;

        var upper = skel.GetBoneGlobalPose(_upper);
        var lower = skel.GetBoneGlobalPose(_lower);
        var hand = skel.GetBoneGlobalPose(_hand);
        // The support wrist's target: the grip point carried by the gun hand.
        var gun = skel.GetBoneGlobalPose(_grip) * wrist;
        var target = gun.Origin;
        var shoulder = upper.Origin;
        var elbow = lower.Origin;
        var wristPos = hand.Origin;
        var weight = (float)Mathf.Clamp(Influence, 0.0, 1.0);
        // Influence blends by moving the target toward the current wrist, not by mixing poses. At
        // 0.5 the hand is solved to halfway between its incoming position and the grip.
        target = wristPos.Lerp(target, weight);
        var armLength = (float)shoulder.DistanceTo(elbow);
        var foreLength = (float)elbow.DistanceTo(wristPos);
        if (armLength < 0.0001f || foreLength < 0.0001f) return;

        var reach = target - shoulder;
        // A target beyond full extension is held at it: the hand says how the arm should
        // go, the length of the arm says where it can.
        var distance = (float)Mathf.Clamp(reach.Length(), Mathf.Abs(armLength - foreLength) + 0.001f,
            armLength + foreLength - 0.001f);
        var direction = reach.Normalized();
        var restElbow = elbow - shoulder;
        // Taking the part of the current elbow offset square to the reach keeps the elbow bending
        // to the side it already bends.
        var bendAxis = restElbow - direction * restElbow.Dot(direction);
        if (bendAxis.LengthSquared() < 1e-8f)
            // An elbow in line with the reach gives no bend direction: take one in the
            // plane of shoulder, elbow and wrist.
            bendAxis = (elbow - shoulder).Cross(wristPos - shoulder).Cross(direction);
        bendAxis = bendAxis.Normalized();

        // Circle intersection: the shoulder->elbow and elbow->wrist bones must stay the
        // lengths the model's skin was weighted to.
        var shoulderAngle = Mathf.Clamp((armLength * armLength + distance * distance
            - foreLength * foreLength) / (2f * armLength * distance), -1f, 1f);
        var bend = Mathf.Sqrt(1f - shoulderAngle * shoulderAngle);
        var solvedElbow = shoulder + direction * (armLength * shoulderAngle) +
            bendAxis * (armLength * bend);
        // Because the distance is clamped, this falls short of the target when the target is out
        // of reach.
        var solvedWrist = shoulder + direction * distance;

        var arc = Arc(elbow - shoulder, solvedElbow - shoulder);
        var upperGlobal = new Basis(arc) * upper.Basis;
        // Both bones turn by the shoulder's arc; the forearm then turns onto the solved wrist.
        var carriedLower = new Basis(arc) * lower.Basis;
        var lowerGlobal = new Basis(Arc(arc * (wristPos - elbow), solvedWrist - solvedElbow)) * carriedLower;
        if (Trace && _traceTick++ % 30 == 0) GD.Print($"[support] shoulder {shoulder.Snapped(Vector3.One * 0.001f)} " +
            $"wrist {wristPos.Snapped(Vector3.One * 0.001f)} " +
            $"target {target.Snapped(Vector3.One * 0.001f)} " +
            $"reach {reach.Length():0.000}/{armLength + foreLength:0.000} " +
            $"influence {Influence:0.00}");
        // Without a finger and palm target the hand keeps its incoming global orientation and does
        // not follow the forearm's turn.
        var handGlobal = hand.Basis;
        if (FingersInHand is { } f && PalmInHand is { } p)
        {
            if (_palmFrame is { } rest)
            {
                var gunHand = skel.GetBoneGlobalPose(_grip).Basis;
                // The rest frame holds the palm axes in hand bone space. The hand basis that maps
                // them onto the wanted frame is that frame times the rest frame's transpose, which
                // is its inverse.
                handGlobal = new Basis(hand.Basis.GetRotationQuaternion().Slerp(
                    (Frame(gunHand * f, gunHand * p) * rest.Transposed()).GetRotationQuaternion(),
                    weight)).Scaled(hand.Basis.Scale);
            }
        }

        // Parent before child, because each call takes the parent's new global basis.
        SetGlobalRotation(skel, _upper, upperGlobal);
        SetGlobalRotation(skel, _lower, lowerGlobal, upperGlobal);
        SetGlobalRotation(skel, _hand, handGlobal, lowerGlobal);
        // The increment above leaves the tick at 1 on a frame that printed, so this line pairs
        // with that print.
        if (Trace && _traceTick % 30 == 1)
            GD.Print($"[support] after: wrist {skel.GetBoneGlobalPose(_hand).Origin.Snapped(Vector3.One * 0.001f)} " +
                $"gun hand {skel.GetBoneGlobalPose(_grip).Origin.Snapped(Vector3.One * 0.001f)}");
    }

    /// <summary>The wrist's orthonormal grip frame from its middle-finger direction and palm normal (columns:
    /// fingers, the palm normal's part square to the fingers, their cross).</summary>
    private static Basis Frame(Vector3 fingers, Vector3 palm)
    {
        var f = fingers.Normalized();
        var p = (palm - f * palm.Dot(f)).Normalized();
        return new Basis(f, p, f.Cross(p));
    }

    private void ReadPalm(Skeleton3D skeleton)
    {
        var index = skeleton.FindBone("LeftIndexProximal");
        var middle = skeleton.FindBone("LeftMiddleProximal");
        var little = skeleton.FindBone("LeftLittleProximal");
        // If any finger bone is missing, the palm frame stays null and the wrist is never turned.
        if (_hand < 0 || index < 0 || middle < 0 || little < 0) return;
        var hand = skeleton.GetBoneGlobalRest(_hand);
        var fingers = (skeleton.GetBoneGlobalRest(middle).Origin - hand.Origin).Normalized();
        var palm = (skeleton.GetBoneGlobalRest(index).Origin - skeleton.GetBoneGlobalRest(little).Origin);
        palm = (fingers.Cross(palm)).Normalized();
        // Keep the rest palm normal on the downward side.
        if (palm.Y > 0) palm = -palm;
        var rest = hand.Basis.Orthonormalized().Inverse();
        _palmFrame = Frame(rest * fingers, rest * palm);
    }

    /// <summary>Shortest-arc rotation taking one direction onto another.</summary>
    private static Quaternion Arc(Vector3 from, Vector3 to) => BoneMath.Arc(from, to);

    private static void SetGlobalRotation(Skeleton3D skeleton, int bone, Basis global,
        Basis? parentGlobal = null) => BoneMath.SetGlobalRotation(skeleton, bone, global, parentGlobal);
}
