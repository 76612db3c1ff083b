/*
 * Pushes a character's hands and head out of solid geometry as a skeleton modifier. On its first
 * processed frame it looks up arm, root and head bones and caches them. After that, each frame it
 * checks the optional Enabled predicate and a crowd filter, using static state that every instance
 * shares. Then it casts rays from the body's vertical center line at shoulder or crown height out
 * to the hand, elbow and crown. Overlap depths are smoothed by Settle, and the result bends the
 * arm with a two-bone solve or turns the head at the neck.
 */
namespace Zalteno.Core.Actor.Poses;

using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Rigging;
using Zalteno.Core.World;

[GlobalClass]
public partial class LimbClearance : SkeletonModifier3D
{
    /// <summary>
    /// Collision mask passed to every Overlap ray cast in this class.
    /// </summary>
    public const uint SolidMask = 9153u;

    /// <summary>
    /// Bodies at or beyond this camera distance are skipped; it is compared squared, as 1600.
    /// </summary>
    public const float CheckRange = 40f;
    /// <summary>
    /// Number of nearest in-range bodies that keep being adjusted when more are present.
    /// </summary>
    public const int CrowdBudget = 24;

    /// <summary>
    /// Depth released per second in Settle.
    /// </summary>
    public const float ReleaseRate = 1.2f;

    /// <summary>
    /// Arm length, upper plus lower, that gives a BodyScale of exactly 1.
    /// </summary>
    private const float ReferenceArm = 0.55f;

    /// <summary>
    /// Set after the first Find, so bone lookups happen once; a later change of rig is not picked
    /// up.
    /// </summary>
    private bool _found;

    /// <summary>
    /// Root bone index, or -1 when none was found; the ray origin column then falls back to the
    /// skeleton origin.
    /// </summary>
    private int _root = -1;

    private Limb _left;

    private Limb _right;

    private Limb _head;

    /// <summary>
    /// Optional; null counts as enabled.
    /// </summary>
    public Func<bool> Enabled { get; set; }

    public bool LeftHand { get; set; } = true;

    public bool RightHand { get; set; } = true;

    public bool Head { get; set; } = true;

    public float HeadRadius { get; set; } = 0.11f;

    /// <summary>
    /// Current smoothed push depth in world units, 0 when not pushing or when disabled.
    /// </summary>
    public float LastLeftPush => _left.Depth;

    public float LastRightPush => _right.Depth;

    public float LastHeadPush => _head.Depth;

    public override void _ProcessModification() => _ProcessModificationWithDelta(GetProcessDeltaTime());

    public void _ProcessModificationWithDelta(double delta)
    {
        var skeleton = GetSkeleton();

        if (skeleton is null || !IsInsideTree())
        {
            return;
        }

        if (!_found)
        {
            Find(skeleton);
            _found = true;
        }

        float dt = (float)delta;

        // && binds tighter than ||, so this reads (Enabled set and false) or not near. Because of
        // short-circuiting, a disabled body never calls NearCameraInCrowd and so is not counted in
        // the crowd ranking.
        if (Enabled is not null && !Enabled() || !NearCameraInCrowd(skeleton))
        {
            // Depths drop to zero at once rather than through Settle, so turning the modifier back
            // on starts with no leftover push.
            _left.Depth = _right.Depth = _head.Depth = 0f;
            return;
        }

        var space = skeleton.GetWorld3D()?.DirectSpaceState;

        if (space is null)
        {
            return;
        }

        var toWorld = skeleton.GlobalTransform;
        float scale = BodyScale(skeleton, toWorld);
        // Root origin in skeleton space; only its X and Z are used, giving a vertical line through
        // the body's center for the ray origins.
        var axis = _root >= 0 ? skeleton.GetBoneGlobalPose(_root).Origin : Vector3.Zero;

        if (LeftHand)
        {
            // Hand ball radius; at scale 1.2 this is 0.06.
            ClearArm(skeleton, space, toWorld, axis, ref _left, 0.05f * scale, dt);
        }
        else
        {
            _left.Depth = 0f;
        }

        if (RightHand)
        {
            ClearArm(skeleton, space, toWorld, axis, ref _right, 0.05f * scale, dt);
        }
        else
        {
            _right.Depth = 0f;
        }

        if (Head)
        {
            ClearHead(skeleton, space, toWorld, axis, ref _head, HeadRadius * scale, dt);
        }
        else
        {
            _head.Depth = 0f;
        }
    }

    /// Center-overlap test with the real normal: the ray stops where the surface
    /// meets the hand ball along the arm itself, and `Normal` is that surface's
    /// normal. Pushing back along the arm direction would be wrong — a side wall
    /// is straight ahead of the fingertips.
    public static bool Overlap(PhysicsDirectSpaceState3D space, Vector3 from, Vector3 point, float radius, uint mask, out float depth, out Vector3 normal)
    {
        depth = 0f;
        normal = Vector3.Zero;

        var arm = point - from;
        // A hand sitting on the ray origin has no direction to cast along, so it reports no
        // overlap.
        float length = (float)arm.Length();

        if (length < 1e-4f)
        {
            return false;
        }

        var along = arm / length;
        // The ray runs past the point by one radius, so surfaces within the ball ahead of the
        // point are found.
        var hit = Rays.Cast(space, from, point + (along * radius), mask);

        if (!hit.Collided || hit.Normal.LengthSquared() < 1e-6f)
        {
            return false;
        }

        normal = hit.Normal.Normalized();

        // Only surfaces facing back toward the ray origin count; grazing or back faces (dot above
        // -0.05) are ignored.
        if (normal.Dot(along) > -0.05f)
        {
            return false;
        }

        // Radius minus the point's signed distance to the surface plane. Example: radius 0.05 and
        // point 0.02 in front gives 0.03; a point 0.01 behind the surface gives 0.06.
        depth = radius - (float)(point - hit.Position).Dot(normal);
        return depth > 0f;
    }

    /// Pressing moves the whole limb at once; releasing backs off at ReleaseRate
    /// per second, so the limb does not snap back.
    public static float Settle(float current, float wanted, float dt)
    {
        // Example: current 0.03, wanted 0, dt 0.016 moves by 0.0192 to 0.0108; any wanted value at
        // or above current is taken immediately.
        return wanted >= current ? wanted : Mathf.MoveToward(current, wanted, ReleaseRate * dt);
    }

    private static void ClearArm(Skeleton3D skeleton, PhysicsDirectSpaceState3D space, Transform3D toWorld, Vector3 axis, ref Limb limb, float radius, float dt)
    {
        // Missing arm bones skip the arm and leave its Depth unchanged.
        if (limb.Upper < 0 || limb.Lower < 0 || limb.End < 0)
        {
            return;
        }

        var start = skeleton.GetBoneGlobalPose(limb.Upper).Origin;
        var elbow = skeleton.GetBoneGlobalPose(limb.Lower).Origin;
        var hand = skeleton.GetBoneGlobalPose(limb.End);

        // Ray origin: the center column at shoulder height, converted to world space.
        var wantedHand = toWorld * new Vector3(axis.X, start.Y, axis.Z);
        var handBlocked = Overlap(space, wantedHand, toWorld * hand.Origin, radius, SolidMask, out float handDepth, out var handNormal);

        if (handBlocked)
        {
            // The normal is only replaced on a hit, so while releasing, the limb keeps backing off
            // along the last contact normal.
            limb.Normal = handNormal;
        }

        var relaxedElbow = toWorld * elbow;
        // The elbow ball is 20% larger than the hand ball.
        limb.ElbowBlocked = Overlap(space, wantedHand, relaxedElbow, radius * 1.2f, SolidMask, out float elbowDepth, out var elbowNormal);

        // A hand contact's normal wins over the elbow's.
        if (limb.ElbowBlocked && !handBlocked)
        {
            limb.Normal = elbowNormal;
        }

        // Only the hand's depth drives the push; the elbow contact only changes the bend hint.
        limb.Depth = Settle(limb.Depth, handBlocked ? handDepth : 0f, dt);

        // With nothing to release and a clear elbow, the pose is left as animated.
        if (limb.Depth < 1e-4f && !limb.ElbowBlocked)
        {
            return;
        }

        var toLocal = toWorld.Basis.Inverse();
        // The world offset is brought into skeleton space through the inverse basis, which also
        // undoes node scale: at scale 2 a 0.04 world push becomes 0.02.
        var shift = toLocal * (limb.Normal * limb.Depth);

        var target = hand.Origin + shift;

        var along = (target - start).Normalized();

        // Bend hint: the current elbow offset from the arm line, or straight down
        // when the arm is fully extended; away from the surface when the elbow is blocked.
        var bend = elbow - start - (along * (elbow - start).Dot(along));
        var hint = bend.LengthSquared() > 1e-6f ? bend : Vector3.Down - (along * Vector3.Down.Dot(along));

        if (limb.ElbowBlocked)
        {
            // A blocked elbow is bent along the contact normal, tipped half a unit downward.
            hint = (toLocal * limb.Normal).Normalized() + (Vector3.Down * 0.5f);
        }

        // Only the second item of the solver's result is used here.
        var elbowRotation = BoneMath.SolveTwoBone(skeleton, limb.Upper, limb.Lower, limb.End, target, Vector3.Zero, hint).Item2;

        // The hand's pre-push global basis is passed back, so the wrist keeps its animated
        // orientation.
        BoneMath.SetGlobalRotation(skeleton, limb.End, hand.Basis, elbowRotation);
    }

    private static void ClearHead(Skeleton3D skeleton, PhysicsDirectSpaceState3D space, Transform3D toWorld, Vector3 axis, ref Limb limb, float radius, float dt)
    {
        // Needs a head bone with a parent; a head that is itself a root bone has Lower -1 and is
        // skipped.
        if (limb.Lower < 0 || limb.End < 0)
        {
            return;
        }

        var neck = skeleton.GetBoneGlobalPose(limb.Lower);
        var head = skeleton.GetBoneGlobalPose(limb.End);

        // Neck-to-head distance serves as head height, clamped to 0.06–0.5; a distance of 0.8
        // gives 0.5.
        float height = (float)Mathf.Clamp(neck.Origin.DistanceTo(head.Origin), 0.06, 0.5);

        var crown = head.Origin + (head.Basis.Y.Normalized() * height);

        // Ray origin: the center column at crown height.
        var world = toWorld * new Vector3(axis.X, crown.Y, axis.Z);
        bool blocked = Overlap(space, world, toWorld * crown, radius, SolidMask, out float depth, out var normal);

        if (blocked)
        {
            limb.Normal = normal;
        }

        limb.Depth = Settle(limb.Depth, blocked ? depth : 0f, dt);

        if (limb.Depth < 1e-4f)
        {
            return;
        }

        var shift = toWorld.Basis.Inverse() * (limb.Normal * limb.Depth);

        var target = crown + shift;

        // Rotation taking the neck-to-crown direction onto the neck-to-target direction.
        var wanted = BoneMath.Arc(crown - neck.Origin, target - neck.Origin);

        // Limit the turn to 0.7 radians so one push cannot spin the head far.
        float angle = (float)wanted.GetAngle();

        if (angle > 0.7f)
        {
            // Example: a wanted turn of 1.0 rad slerps by 0.7 of the way, giving exactly 0.7 rad.
            wanted = Quaternion.Identity.Slerp(wanted, 0.7f / angle);
        }

        // The turn is applied at the neck, so the whole head swings about it.
        BoneMath.SetGlobalRotation(skeleton, limb.Lower, new Basis(wanted) * neck.Basis);
    }

    private void Find(Skeleton3D skeleton)
    {
        _left = Arm(skeleton, "Left");
        _right = Arm(skeleton, "Right");

        // Named candidates are tried first, in order; otherwise the first parentless bone becomes
        // the root.
        _root = FindAny(skeleton, "Hips", "hips", "pelvis", "Pelvis", "Root", "root");

        if (_root < 0)
        {
            for (int i = 0; i < skeleton.GetBoneCount(); i++)
            {
                if (skeleton.GetBoneParent(i) < 0)
                {
                    _root = i;
                    break;
                }
            }
        }

        int head = -1;

        // Stops at the first bone that BoneRoles.Of classifies as Head.
        for (int i = 0; i < skeleton.GetBoneCount() && head < 0; i++)
        {
            int children = skeleton.GetBoneChildren(i).Length;

            if (BoneRoles.Of(skeleton.GetBoneName(i), children, skeleton.GetBoneParent(i) >= 0, children == 0) == BoneRole.Head)
            {
                head = i;
            }
        }

        _head = new Limb { Upper = -1, Lower = head >= 0 ? skeleton.GetBoneParent(head) : -1, End = head };
    }

    private static Limb Arm(Skeleton3D skeleton, string side)
    {
        // Tries a Side-prefixed name, then a lower-case _l/_r suffix name; each index is -1 if
        // neither exists.
        int upper = FindAny(skeleton, $"{side}UpperArm", side == "Left" ? "upperarm_l" : "upperarm_r");
        int lower = FindAny(skeleton, $"{side}LowerArm", side == "Left" ? "lowerarm_l" : "lowerarm_r");
        int hand = FindAny(skeleton, $"{side}Hand", side == "Left" ? "hand_l" : "hand_r");

        return new Limb { Upper = upper, Lower = lower, End = hand };
    }

    /// <summary>
    /// Returns the first name that exists, in argument order, or -1.
    /// </summary>
    private static int FindAny(Skeleton3D skeleton, params string[] names)
    {
        foreach (string name in names)
        {
            int bone = skeleton.FindBone(name);

            if (bone >= 0)
            {
                return bone;
            }
        }

        return -1;
    }

    /// Left arm length of this rig times the node's scale over a 0.55 m
    /// reference, clamped to 0.5–2. Lengths only, no rotations.
    private float BodyScale(Skeleton3D skeleton, Transform3D toWorld)
    {
        // Only the node's Y scale is used.
        float scale = (float)toWorld.Basis.Scale.Y;

        if (_left.Upper >= 0 && _left.Lower >= 0 && _left.End >= 0)
        {
            var upper = skeleton.GetBoneGlobalPose(_left.Upper).Origin;
            var lower = skeleton.GetBoneGlobalPose(_left.Lower).Origin;
            var hand = skeleton.GetBoneGlobalPose(_left.End).Origin;

            // Example: arm segments 0.3 and 0.25 at scale 1 give 0.55/0.55 = 1; a 0.2 arm gives
            // 0.36, clamped to 0.5.
            return (float)Mathf.Clamp(((upper.DistanceTo(lower) + lower.DistanceTo(hand)) * scale) / ReferenceArm, 0.5, 2.0);
        }

        // Without a full left arm the result is 1, ignoring node scale too.
        return 1f;
    }

    /// When set, every body is adjusted regardless of its distance to the camera.
    public static bool AnyDistance { get; set; }

    /// Only the CrowdBudget nearest avatars are adjusted; the cut-off distance
    /// comes from the squared distances collected during the previous frame.
    private static ulong _rankFrame = ulong.MaxValue;

    /// <summary>
    /// Squared camera distances of the bodies that passed the range test this frame, shared by all
    /// instances.
    /// </summary>
    private static readonly List<float> RankedThisFrame = [];

    /// <summary>
    /// Squared cut-off applied to the current frame; the full range when the budget was not
    /// exceeded.
    /// </summary>
    private static float _crowdRangeSq = CheckRange * CheckRange;

    private static bool NearCameraInCrowd(Node3D body)
    {
        if (AnyDistance)
        {
            return true;
        }

        // Without a camera every body is adjusted and none is ranked.
        var camera = body.GetViewport()?.GetCamera3D();

        if (camera is null)
        {
            return true;
        }

        float sq = (float)camera.GlobalPosition.DistanceSquaredTo(body.GlobalPosition);

        // Out-of-range bodies are not added to the ranking.
        if (sq >= CheckRange * CheckRange)
        {
            return false;
        }

        ulong frame = Engine.GetProcessFrames();

        // The first call in a new frame turns the previous frame's list into this frame's cut-off,
        // so the cut-off lags one frame behind.
        if (frame != _rankFrame)
        {
            _crowdRangeSq = CheckRange * CheckRange;

            if (RankedThisFrame.Count > CrowdBudget)
            {
                RankedThisFrame.Sort();

                // Nudged out so a body at exactly the budget's distance still passes.
                _crowdRangeSq = RankedThisFrame[CrowdBudget - 1] + 0.01f;
            }

            RankedThisFrame.Clear();
            _rankFrame = frame;
        }

        // Added after any rollover, so this body counts toward the next frame's cut-off.
        RankedThisFrame.Add(sq);
        return sq <= _crowdRangeSq;
    }

    public static bool NearCamera(Node3D body)
    {
        if (AnyDistance)
        {
            return true;
        }

        var camera = body.GetViewport()?.GetCamera3D();

        // Same range test as NearCameraInCrowd, but it neither records nor applies the crowd
        // ranking.
        return camera is null || camera.GlobalPosition.DistanceSquaredTo(body.GlobalPosition) < CheckRange * CheckRange;
    }

    /// <summary>
    /// Per-limb bone indices (-1 when missing; Upper is always -1 for the head) plus the push state
    /// carried across frames.
    /// </summary>
    private struct Limb
    {
        public int Upper;
        public int Lower;
        public int End;
        /// <summary>
        /// Smoothed push distance in world units, updated through Settle.
        /// </summary>
        public float Depth;

        /// Normal of the surface last found in contact.
        public Vector3 Normal;

        /// The elbow overlaps something, so the bend hint points away from it.
        public bool ElbowBlocked;
    }
}
