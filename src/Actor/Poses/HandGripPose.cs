using System;
using Godot;
using Godot.Bridge;
using GodotVariant = Godot.Variant;

namespace Zalteno.Core.Actor.Poses;

[GlobalClass]
public partial class HandGripPose : SkeletonModifier3D
{
    public enum Grip { Power, Trigger, Pistol, Controls, Rest, Hook, Support }

    private sealed class Hand
    {
        /// <summary>
        /// There are 15 slots: four fingers of three joints, then the thumb. A slot holding a
        /// negative index is a bone that was not found and is skipped.
        /// </summary>
        public readonly int[] Bones = new int[15];
        public readonly Quaternion[] Rest = new Quaternion[15];
        public readonly Vector3[] Axis = new Vector3[15];

        // Axes, in the thumb base's local space, about which it turns toward the
        // palm and toward the fingers.
        public Vector3 ThumbToPalm;
        public Vector3 ThumbToFingers;
        public bool Valid;
    }

    private static readonly string[] Fingers = { "Index", "Middle", "Ring", "Little" };
    private static readonly string[] Segments = { "Proximal", "Intermediate", "Distal" };
    private static readonly string[] ThumbSegments = { "Metacarpal", "Proximal", "Distal" };
    /// <summary>
    /// This is slot 4 * 3 + 0, the thumb's Metacarpal.
    /// </summary>
    private const int ThumbBase = 12;

    // Extra curl for the right index finger's three joints, in degrees, depending on
    // whether the squeeze starts from a curled or a straight finger.
    internal static readonly float[] SqueezeCurled = { 14f, 20f, 10f };
    internal static readonly float[] SqueezeStraight = { 34f, 40f, 18f };

    /// <summary>
    /// This must stay above Table and ThumbTable, because static initializers run in the order they
    /// are written; declared later, it would still be null when they convert it.
    /// </summary>
    private readonly static Grip[] Grips = Enum.GetValues<Grip>();

    // Degrees of curl for each bone, from fully open. Direction is worked out from
    // the skeleton, so the same numbers serve either hand.
    // Index, Middle, Ring, Little each give Proximal, Intermediate, Distal; then the
    // thumb as Metacarpal, Proximal, Distal.
    private static readonly float[][] Table = Array.ConvertAll(Grips, Angles);
    private static readonly float[][] ThumbTable = Array.ConvertAll(Grips, ThumbLay);

    // How far the thumb base turns on each grip, in degrees toward the palm and
    // toward the fingers. A pistol pulls it across the palm.
    private static float[] ThumbLay(Grip grip)
    {
        switch (grip)
        {
            case Grip.Pistol: return new[] { -40f, 0f };
            case Grip.Support: return new[] { 0f, 0f };
            default: return new float[2];
        }
    }

    public float Right { get; set; }
    public float Left { get; set; }

    public float RightSqueeze { get; set; }
    public bool SqueezeFromStraight { get; set; }

    public Grip RightGrip { get; set; }
    public Grip LeftGrip { get; set; } = Grip.Rest;

    private Hand _right;
    private Hand _left;

    public static bool Trace { get; set; } = false; // true to print each hand's palm normal when it is built

    private static float[] Angles(Grip grip)
    {
        switch (grip)
        {
            case Grip.Power:    // all four fingers closed
                return new[] { 62f, 78f, 45f, 72f, 82f, 48f, 78f, 82f, 48f, 84f, 80f, 45f, 22f, 30f, 32f };
            case Grip.Trigger:  // index reaching for the trigger, the rest closed
                return new[] { 18f, 14f, 6f, 72f, 82f, 48f, 78f, 82f, 48f, 84f, 80f, 45f, 22f, 30f, 32f };
            case Grip.Pistol:   // index flat along the slide, fist around it
                return new[] { 25f, 30f, 15f, 72f, 82f, 48f, 78f, 82f, 48f, 84f, 80f, 45f, 22f, 22f, 10f };
            case Grip.Controls:
                return new[] { 55f, 66f, 38f, 62f, 70f, 40f, 66f, 70f, 40f, 70f, 68f, 38f, 18f, 24f, 26f };
            case Grip.Support: // rifle forearm, fist around it
                return new[] { 40f, 50f, 30f, 48f, 58f, 34f, 54f, 60f, 34f, 60f, 60f, 32f, 0f, 10f, 8f };
            case Grip.Hook:
                return new[] { 12f, 72f, 42f, 14f, 76f, 44f, 18f, 72f, 40f, 62f, 82f, 46f, 30f, 32f, 28f };
            default:           // Rest: a slight natural curl
                return new[] { 16f, 24f, 14f, 20f, 28f, 16f, 24f, 30f, 16f, 28f, 30f, 16f, 6f, 8f, 10f };
        }
    }

    public static void SetAngles(Grip grip, float[] angles)
    {
        if (angles.Length == Table[0].Length)
        {
            // The array itself is stored, so later edits to it change the pose. An array of the
            // wrong length is ignored without notice.
            Table[(int)grip] = angles;
        }
    }

public static void SetThumbLay(Grip grip, float towardPalm, float towardFingers)
    {
        ThumbTable[(int)grip] = new[] { towardPalm, towardFingers };
    }

    public override void _ProcessModification() => _ProcessModificationWithDelta(GetProcessDeltaTime());

    public void _ProcessModificationWithDelta(double delta)
    {
        var skeleton = GetSkeleton();
        if (skeleton == null)
            return;

        // A hand missing its wrist or key knuckles is still cached, with Valid false, so Build is
        // not tried again and that hand is never posed.
        _right ??= Build(skeleton, "Right");
        _left ??= Build(skeleton, "Left");

        Apply(skeleton, _right, RightGrip, Right);
        Apply(skeleton, _left, LeftGrip, Left);
        // Squeeze runs after Apply and turns the already blended pose further. Only slots 0 to 2
        // are touched, which are the right index finger's Proximal, Intermediate and Distal
        // joints.
        Squeeze(skeleton, _right, RightSqueeze, SqueezeFromStraight ? SqueezeStraight : SqueezeCurled);
    }

    private static void Squeeze(Skeleton3D skeleton, Hand hand, float amount, float[] extra)
    {
        if (!hand.Valid || amount <= 0.001f)
            return;

        amount = Mathf.Min(amount, 1f);

        for (var finger = 0; finger < 3; finger++)
        {
            var bone = hand.Bones[finger];
            if (bone < 0)
                continue;
            var posed = skeleton.GetBonePoseRotation(bone);
            skeleton.SetBonePoseRotation(
                bone,
                (posed * new Quaternion(hand.Axis[finger], Mathf.DegToRad(extra[finger] * amount))).Normalized());
        }
    }

    private static void Apply(Skeleton3D skeleton, Hand hand, Grip grip, float weight)
    {
        if (!hand.Valid || weight <= 0.001f)
            return;

        // Grip values run 0 to 6 in declaration order, matching the rows built from Grips.
        var angles = Table[(int)grip];
        var thumb = ThumbTable[(int)grip];
        weight = Mathf.Min(weight, 1f);

        for (var index = 0; index < hand.Bones.Length; index++)
        {
            var bone = hand.Bones[index];
            if (bone < 0)
                continue;

            // Each joint is curled from its own rest, in its own terms.
            var target = hand.Rest[index] * new Quaternion(hand.Axis[index], Mathf.DegToRad(angles[index]));

            // The thumb base also turns toward the palm and the fingers when the
            // grip asks for it; a grip with no offset leaves it alone.
            if (index == ThumbBase && (thumb[0] != 0f || thumb[1] != 0f))
            {
                // Rest comes first, then the turn toward the palm, then toward the fingers, and
                // the curl last. The curl therefore happens about the axis as it lies after both
                // turns.
                target = hand.Rest[index]
                    * Turn(hand.ThumbToPalm, thumb[0])
                    * Turn(hand.ThumbToFingers, thumb[1])
                    * new Quaternion(hand.Axis[index], Mathf.DegToRad(angles[index]));
            }

            var posed = skeleton.GetBonePoseRotation(bone);
            // Blends from whatever pose the bone already has toward the grip. A weight of 0.5
            // lands halfway, and weights above 1 were clamped to a full grip.
            skeleton.SetBonePoseRotation(bone, posed.Slerp(target, weight).Normalized());
        }
    }

    // A rotation by the given degrees about an axis; none for a zero axis or angle.
    private static Quaternion Turn(Vector3 axis, float degrees)
    {
        // A zero axis comes from LocalAxis when it found no bend.
        if (axis == Vector3.Zero || degrees == 0f)
            return Quaternion.Identity;
        return new Quaternion(axis, Mathf.DegToRad(degrees));
    }

    private static Hand Build(Skeleton3D skeleton, string side)
    {
        Vector3 RestOrigin(int bone) => skeleton.GetBoneGlobalRest(bone).Origin;

        var hand = new Hand();

        var wrist = skeleton.FindBone(side + "Hand");
        var index = skeleton.FindBone(side + "IndexProximal");
        var middle = skeleton.FindBone(side + "MiddleProximal");
        var little = skeleton.FindBone(side + "LittleProximal");
        // Without these four bones no palm frame can be formed, and the hand stays invalid.
        if (wrist < 0 || index < 0 || middle < 0 || little < 0)
            return hand;

        // Along the fingers, and the knuckle line between the index head and the
        // little one; the palm normal is square to both.
        var along = (RestOrigin(middle) - RestOrigin(wrist)).Normalized();
        var knuckles = RestOrigin(index) - RestOrigin(little);
        // Swapping the cross order flips the normal's sign, and the Y check below settles which
        // one is kept.
        var inward = along.Cross(knuckles).Normalized();

        // Which of the two mirrored normals comes out depends on the cross order,
        // so it is checked.
        if (inward.Y > 0.0)
            inward = -inward;

        // The thumb curls in a plane between the palm normal and the line from the
        // index toward the little finger.
        var round = (RestOrigin(little) - RestOrigin(index)).Normalized();
        // The weights square-sum to one (0.36 + 0.64), so the thumb's plane normal leans about 37
        // degrees from the knuckle line toward the palm normal.
        var across = (inward * 0.6f + round * 0.8f).Normalized();

        if (Trace)
            GD.Print(
                $"[grip] {side} palm normal {inward.Snapped(Vector3.One * 0.01f)}" +
                $" along {along.Snapped(Vector3.One * 0.01f)}");

        for (var finger = 0; finger < 5; finger++)
        {
            for (var segment = 0; segment < 3; segment++)
            {
                var slot = finger * 3 + segment;
                var name = finger < 4
                    ? side + Fingers[finger] + Segments[segment]
                    : side + "Thumb" + ThumbSegments[segment];

                var bone = skeleton.FindBone(name);
                hand.Bones[slot] = bone;
                if (bone < 0)
                {
                    continue;
                }

                var rest = skeleton.GetBoneGlobalRest(bone);
                // The bone's Y axis is taken as the direction it runs.
                var bones = rest.Basis.Y.Normalized();
                var plane = finger < 4 ? inward : across;
                // The curl axis is square to both the bone and the plane normal.
                var axis = bones.Cross(plane);

                // A bone lying along its plane's normal gives no axis; fall back to
                // the run of the fingers.
                if (axis.LengthSquared() < 1e-6f)
                {
                    axis = along.Cross(plane);
                }

                // Into the bone's own local space before the rotation is applied.
                var toLocal = rest.Basis.Orthonormalized().Inverse();
                hand.Axis[slot] = (toLocal * axis).Normalized();

                // The thumb base also keeps axes toward the palm and toward the fingers.
                if (slot == ThumbBase)
                {
                    hand.ThumbToPalm = LocalAxis(toLocal, bones, inward);
                    hand.ThumbToFingers = LocalAxis(toLocal, bones, along);
                }

                // Rest is the local rest rotation, while the axes were found from the global rest
                // and moved into the bone's frame, so target stays in local pose terms.
                hand.Rest[slot] = skeleton.GetBoneRest(bone).Basis.GetRotationQuaternion().Normalized();
            }
        }

        hand.Valid = true;
        return hand;
    }

    // The axis perpendicular to a direction and a target, moved into a bone's local
    // space. Zero when the two are already parallel -- no bend is asked for, rather
    // than guessing.
    private static Vector3 LocalAxis(Basis toLocal, Vector3 direction, Vector3 toward)
    {
        var axis = direction.Cross(toward);
        return axis.LengthSquared() < 1e-6f ? Vector3.Zero : (toLocal * axis).Normalized();
    }
}
