/*
 * Bends one or both arms toward emote-specific hand targets during each skeleton modification
 * pass. The six arm bone indices are looked up once, then a body frame (left, up, front) is built
 * from the shoulders and the character's facing. Each emote number chooses goal and pole vectors
 * in that frame. Each arm is then solved with a two-bone solve and blended in by Weight.
 */
using System;
using Godot;
using Zalteno.Core.Actor.Player;

namespace Zalteno.Core.Actor.Poses;

[GlobalClass]
public partial class EmotePose : SkeletonModifier3D
{
    /// <summary>
    /// Arm length the goal offsets are written for. Goals are scaled by the real arm length divided
    /// by this, so an arm of 0.66 scales goals by 1.2.
    /// </summary>
    const float ReferenceArm = 0.55f;

    /// <summary>
    /// -2 means the bones have not been looked up yet. A failed lookup leaves a negative index, and
    /// the check after the lookup then skips every later pass.
    /// </summary>
    int _leftUpper = -2, _leftLower, _leftHand, _rightUpper, _rightLower, _rightHand;

    public PlayerController Character { get; set; }
    public int Emote { get; set; }
    public float Time { get; set; }
    public float Weight { get; set; }

    /// <summary>
    /// Smoothstep fade that rises over the first 0.25 s and falls over the last 0.35 s. For
    /// example, time 0.125 with length 2 gives a=0.5, b=1 and a result of 0.5.
    /// </summary>
    public static float Envelope(float time, float length)
    {
        float a = Mathf.Clamp(time / 0.25f, 0f, 1f);
        float b = Mathf.Clamp((length - time) / 0.35f, 0f, 1f);
        float t = Mathf.Min(a, b);
        return t * t * (3f - 2f * t);
    }

    public override void _ProcessModification() => _ProcessModificationWithDelta(GetProcessDeltaTime());

    public void _ProcessModificationWithDelta(double delta)
    {
        if (Emote == 0 || Weight <= 0.001f || GetSkeleton() is not { } skeleton || Character is null)
            return;
        if (_leftUpper == -2)
        {
            _leftUpper = skeleton.FindBone("LeftUpperArm");
            _leftLower = skeleton.FindBone("LeftLowerArm");
            _leftHand = skeleton.FindBone("LeftHand");
            _rightUpper = skeleton.FindBone("RightUpperArm");
            _rightLower = skeleton.FindBone("RightLowerArm");
            _rightHand = skeleton.FindBone("RightHand");
        }
        if (_leftUpper < 0 || _leftLower < 0 || _leftHand < 0 || _rightUpper < 0 || _rightLower < 0 || _rightHand < 0)
            return;

        var leftShoulder = skeleton.GetBoneGlobalPose(_leftUpper).Origin;
        var rightShoulder = skeleton.GetBoneGlobalPose(_rightUpper).Origin;
        // Brings the character's forward direction into skeleton space. Orthonormalizing first
        // keeps scale out of the inverse.
        var forward = skeleton.GlobalTransform.Basis.Orthonormalized().Inverse() * -Character.GlobalBasis.Z;
        var up = Vector3.Up;
        var left = leftShoulder - rightShoulder;
        left = (left - up * left.Dot(up)).Normalized();
        var front = left.Cross(up).Normalized();
        // The cross product's sign depends on the shoulder layout, so front is flipped to agree
        // with the character's facing.
        if (front.Dot(forward) < 0d) front = -front;

        var time = Time;
        switch (Emote)
        {
            case 1: Arm(skeleton, true, left, up, front,
                    new Vector3(0.20f + 0.10f * Mathf.Sin(time * 9f), 0.45f, 0.1f), new Vector3(1f, -0.4f, 0f)); break;
            case 2: Arm(skeleton, true, left, up, front,
                    new Vector3(0.04f, 0.05f, 0.58f), new Vector3(1f, -0.2f, 0f)); break;
            case 3:
                // Opposite offsets on the two arms make the hands bob out of phase.
                float c = 0.05f * Mathf.Sin(time * 10f);
                Arm(skeleton, true, left, up, front, new Vector3(0.18f, 0.56f + c, 0.05f), new Vector3(1f, -0.2f, 0f));
                Arm(skeleton, false, left, up, front, new Vector3(0.18f, 0.56f - c, 0.05f), new Vector3(1f, -0.2f, 0f));
                break;
            case 4:
                // Rises and falls once over the first 0.6 s, then stays at 0. At time 0.3 it peaks
                // at 0.04.
                float s = 0.04f * Mathf.Sin(Mathf.Clamp(time / 0.6f, 0f, 1f) * MathF.PI);
                Arm(skeleton, true, left, up, front, new Vector3(0.36f, -0.06f + s, 0.26f), new Vector3(1f, -0.6f, 0f));
                Arm(skeleton, false, left, up, front, new Vector3(0.36f, -0.06f + s, 0.26f), new Vector3(1f, -0.6f, 0f));
                break;
            case 5: Arm(skeleton, true, left, up, front,
                    new Vector3(-0.02f, 0.30f, 0.16f), new Vector3(1f, -0.1f, -0.2f)); break;
        }
    }

    void Arm(Skeleton3D skeleton, bool right, Vector3 left, Vector3 up, Vector3 forward, Vector3 goal, Vector3 pole)
    {
        int upper = right ? _rightUpper : _leftUpper,
            lower = right ? _rightLower : _leftLower,
            hand = right ? _rightHand : _leftHand;
        // Outward for the right arm is the opposite of left.
        var sign = right ? -left : left;
        var shoulder = skeleton.GetBoneGlobalPose(upper).Origin;
        var elbow = skeleton.GetBoneGlobalPose(lower).Origin;
        var wrist = skeleton.GetBoneGlobalPose(hand).Origin;
        float length = (float)((shoulder.DistanceTo(elbow) + elbow.DistanceTo(wrist)) / ReferenceArm);
        var target = shoulder + (sign * goal.X + up * goal.Y + forward * goal.Z) * length;
        // Weight blends from the current wrist position toward the emote target.
        var position = wrist.Lerp(target, Weight);
        var hint = sign * pole.X + up * pole.Y + forward * pole.Z;
        var limb = BoneMath.SolveTwoBone(skeleton, upper, lower, hand, position, Vector3.Zero, hint).Item2;
        var wristRotation = limb * new Basis(skeleton.GetBonePoseRotation(hand));
        BoneMath.SetGlobalRotation(skeleton, hand, wristRotation, limb);
    }
}
