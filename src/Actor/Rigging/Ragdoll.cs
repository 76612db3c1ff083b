using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.World;

namespace Zalteno.Core.Actor.Rigging;

/// A specimen that has fallen, is in freefall, or is dead: the skeleton turned into a body of
/// weighted capsules and spheres that fall, bounce along the terrain, roll, and come to rest
/// under gravity. Bodies are generated from the skeleton at runtime: a capsule along each long
/// enough skeleton segment, a sphere on a tip the last body reaches, joined by hinges and cones.
/// A child RagdollPoser writes the bodies back onto the skeleton.
public sealed partial class Ragdoll : PhysicalBoneSimulator3D
{
    /// <summary>
    /// Bit 2 is layer 3 in the editor's one-based numbering. The mask below likewise covers layers
    /// 1, 7, 8 and 12.
    /// </summary>
    public const uint RagdollLayer = 1u << 2;
    public const uint RagdollMask = 1u << 0 | 1u << 6 | 1u << 7 | 1u << 11;

    private const float MaxKickSpeed = 12f;
    private const float MinSegmentFraction = 0.045f;

    private readonly List<PhysicalBone3D> _bones = [];
    private readonly List<int> _held = [];
    private readonly HashSet<int> _jointed = [];
    private readonly List<(int Bone, int Target)> _detached = [];

    private int _pelvis = -1;
    private int _kickIn = -1;
    private Vector3 _pendingVelocity;
    private Vector3 _pendingHitPoint;
    private Vector3 _pendingHitVelocity;

    /// Each joint's relation to its parent body as recorded at spawn, for the bend and gap measures.
    private readonly List<JointRest> _rests = [];

    /// The roles and limits planned per body while a ragdoll is being built on this thread.
    [ThreadStatic] private static Dictionary<PhysicalBone3D, (BoneRole Role, Vector3 Fold, float Lower, float Upper, float Swing)> Specs;
    private readonly Dictionary<PhysicalBone3D, (BoneRole Role, Vector3 Fold, float Lower, float Upper, float Swing)> _jointSpecs = [];

    private RagdollPoser _poser;

    private float[] _radii = Array.Empty<float>();

    private static readonly HashSet<string> Logged = [];

    /// <summary>
    /// Read once, from the arguments after "--" on the command line.
    /// </summary>
    public static bool Trace { get; set; } = OS.GetCmdlineUserArgs().Contains("--ragdoll-trace");

    private static readonly Vector3 RigForward = Vector3.Back;

    /// Set when the body is a conscious trip: heavier damping, tighter cones, and a
    /// per-physics-tick settle (ProcessConsciousTripStiffness).
    public bool IsConsciousTrip { get; set; }

    /// Set to let a free fall come to rest once it has been still a while, holding the body
    /// at its last free pose.
    public bool RestWhenStill { get; set; }

    public bool IsResting { get; private set; }

    private int _traced;
    public IReadOnlyList<PhysicalBone3D> Bodies => _bones;
    public PhysicalBone3D PelvisBody
    {
        get
        {
            // Falls back to the first body, or null when there are none.
            if (_pelvis >= 0)
                for (int i = 0; i < _bones.Count; i++)
                    if (_bones[i].GetBoneId() == _pelvis)
                        return _bones[i];
            return _bones.Count > 0 ? _bones[0] : null;
        }
    }

    /// The character's centre of mass right now: the mass-weighted centre of its bodies.
    public Vector3 GetCenterOfMass()
    {
        // Without bodies, the ragdoll's own position stands in.
        if (_bones.Count == 0)
            return IsInsideTree() ? GlobalPosition : Position;
        Vector3 weighted = Vector3.Zero;
        float total = 0f;
        for (int i = 0; i < _bones.Count; i++)
        {
            PhysicalBone3D bone = _bones[i];
            if (!GodotObject.IsInstanceValid(bone))
                continue;
            Vector3 at = bone.IsInsideTree() ? bone.GlobalPosition : bone.Position;
            weighted += at * bone.Mass;
            total += (float)bone.Mass;
        }
        return total > 0f
            ? weighted / total
            : (_bones[0].IsInsideTree() ? _bones[0].GlobalPosition : _bones[0].Position);
    }

    /// The body's average linear speed across its bones.
    public float GetAverageLinearSpeed()
    {
        if (_bones.Count == 0)
            return 0f;
        float sum = 0f;
        int count = 0;
        for (int i = 0; i < _bones.Count; i++)
        {
            PhysicalBone3D bone = _bones[i];
            if (!GodotObject.IsInstanceValid(bone))
                continue;
            sum += (float)bone.LinearVelocity.Length();
            count++;
        }
        return count > 0 ? sum / count : 0f;
    }

    public static Ragdoll Spawn(Skeleton3D skeleton, float totalMass, Vector3 bodyVelocity,
        Vector3 hitPoint, Vector3 hitVelocity, bool isConsciousTrip = false)
    {
        if (skeleton.GetBoneCount() < 2)
            return null;

        var ragdoll = new Ragdoll { Name = "Ragdoll" };
        skeleton.AddChild(ragdoll);
        // Mass never drops below 1, so a zero or negative total still gives the bodies weight.
        if (!ragdoll.Build(skeleton, Mathf.Max(1f, totalMass)))
        {
            // A failed build leaves no node behind, and the caller gets null, the same as for a
            // skeleton with fewer than two bones.
            ragdoll.QueueFree();
            return null;
        }
        if (isConsciousTrip)
        {
            ragdoll.IsConsciousTrip = true;
            foreach (PhysicalBone3D body in ragdoll._bones)
            {
                body.LinearDamp = 2.6f;
                body.Friction = 1f;
                if (ragdoll._jointSpecs.TryGetValue(body, out var spec))
                {
                    body.AngularDamp = spec.Role switch
                    {
                        BoneRole.Neck or BoneRole.Head => 32f,
                        BoneRole.Torso => 26f,
                        BoneRole.UpperLimb => 22f,
                        _ => 18f
                    };
                }
                else
                    body.AngularDamp = 18f;
            }
        }
        ragdoll._pendingVelocity = bodyVelocity;
        ragdoll._pendingHitPoint = hitPoint;
        ragdoll._pendingHitVelocity = hitVelocity;

        Transform3D skeletonTransform = skeleton.GlobalTransform;
        ragdoll.PhysicalBonesStartSimulation();
        // Every body starts at its bone's rest, without the skeleton's scale.
        foreach (PhysicalBone3D bone in ragdoll._bones)
            bone.GlobalTransform = Unscaled(skeletonTransform * skeleton.GetBoneGlobalRest(bone.GetBoneId()))
                                 * bone.BodyOffset;

        // NewBone set each joint while its body had no placement. Switching the type rebuilds it
        // at the rest placement just written.
        foreach (PhysicalBone3D body in ragdoll._bones)
        {
            if (ragdoll._jointSpecs.TryGetValue(body, out var spec))
            {
                // Switching the joint type away and back rebuilds the joint at the pose just
                // written; its limits are then applied again.
                PhysicalBone3D.JointTypeEnum jointType = body.JointType;
                body.JointType = jointType == PhysicalBone3D.JointTypeEnum.Pin
                    ? PhysicalBone3D.JointTypeEnum.Cone
                    : PhysicalBone3D.JointTypeEnum.Pin;
                body.JointType = jointType;
                // A nonzero fold marks a hinge, since cones are recorded with Vector3.Zero. Only
                // this call passes the conscious-trip flag; NewBone applied the ordinary limits.
                ApplyLimits(body, spec.Role, spec.Lower, spec.Upper, spec.Swing,
                    spec.Fold != Vector3.Zero, isConsciousTrip);
            }
        }
        // This must run while every body still sits at its rest placement, so the relations it
        // stores are the rest ones that MeasureBends and MeasureJointGaps compare against.
        ragdoll.RecordRest(skeleton);
        Transform3D[] pose = ragdoll.StartPose(skeleton);

        // The bodies then take the pose the skeleton is in right now.
        foreach (PhysicalBone3D body in ragdoll._bones)
            body.GlobalTransform = Unscaled(skeletonTransform * pose[body.GetBoneId()])
                                 * body.BodyOffset;

        // Each detached bone's offset from the bone that carries it, taken from the skeleton's
        // current pose and handed to the poser.
        var following = new List<(int Bone, int Target, Transform3D Offset)>();
        foreach ((int bone, int target) in ragdoll._detached)
            following.Add((bone, target, skeleton.GetBoneGlobalPose(target).AffineInverse()
                                       * skeleton.GetBoneGlobalPose(bone)));

        // The simulator's own write-back is off, and the poser drives the skeleton from the bodies
        // instead.
        ragdoll.Influence = 0.0f;

        var poser = new RagdollPoser
        {
            Name = "RagdollPoser"
        };
        // The skeleton's global scale is handed over as the skeleton-units-to-metres factor.
        poser.Bind(skeleton, ragdoll._bones, (float)skeletonTransform.Basis.Scale.Y,
            ragdoll._held, following, ragdoll._pelvis);
        skeleton.AddChild(poser);
        ragdoll._poser = poser;
        // With 1 here, the first physics tick only counts down to 0 and the second tick kicks.
        // After that the counter stays at -1, and each tick goes to the trip settle or the rest
        // watch instead.
        ragdoll._kickIn = 1;
        return ragdoll;
    }

    /// Where each bone should be right now: held bones keep their rest relation to their
    /// parent, the others take their current pose. Returns skeleton-local transforms indexed by bone.
    private Transform3D[] StartPose(Skeleton3D skeleton)
    {
        int count = skeleton.GetBoneCount();
        Transform3D[] global = new Transform3D[count];
        bool[] done = new bool[count];
        var held = new HashSet<int>(_held);
        Transform3D Get(int bone)
        {
            if (done[bone]) return global[bone];
            int parent = skeleton.GetBoneParent(bone);
            // A held bone uses its rest local transform, so it stays rigid between the bodies
            // above and below it.
            Transform3D local = held.Contains(bone) ? skeleton.GetBoneRest(bone) : skeleton.GetBonePose(bone);
            // Jointed bones keep their rest offset from the parent but take the pose's rotation.
            if (_jointed.Contains(bone))
                local.Origin = skeleton.GetBoneRest(bone).Origin;
            // Results are memoised, so each bone resolves once. Recursion runs as deep as the
            // bone's depth in the tree.
            global[bone] = parent >= 0 ? Get(parent) * local : local;
            done[bone] = true;
            return global[bone];
        }
        for (int i = 0; i < count; i++)
            Get(i);
        return global;
    }

    /// Records each body's geometry once, at the pose it's built on: the parent body, the
    /// body's rotation relative to it, and the joint point in the parent's frame, with the
    /// joint's planned role and limits.
    private void RecordRest(Skeleton3D skeleton)
    {
        var byBone = new Dictionary<int, PhysicalBone3D>();
        foreach (PhysicalBone3D body in _bones)
            byBone[body.GetBoneId()] = body;
        foreach (PhysicalBone3D body in _bones)
        {
            PhysicalBone3D parent = null;
            // The parent is the nearest ancestor with a body, skipping bare bones. The root body
            // has none and gets no record.
            for (int step = skeleton.GetBoneParent(body.GetBoneId()); step >= 0 && parent == null; step = skeleton.GetBoneParent(step))
                byBone.TryGetValue(step, out parent);
            if (parent != null && _jointSpecs.TryGetValue(body, out var joint))
            {
                Basis frame = parent.GlobalTransform.Basis.Orthonormalized().Inverse()
                              * body.GlobalTransform.Basis.Orthonormalized();
                Vector3 anchor = parent.GlobalTransform.AffineInverse()
                                 * (body.GlobalTransform * body.JointOffset.Origin);
                _rests.Add(new JointRest(body, parent, frame, anchor,
                    joint.Role, joint.Fold, joint.Lower, joint.Upper, joint.Swing));
            }
        }
    }

    /// For every recorded joint, how far the body has turned from its spawn-time relation to its
    /// parent, in degrees: a hinge as its angle about the fold axis with the residual off-axis
    /// swing, a cone as its tilt and twist about the long axis. Counts the joints past their
    /// limits by more than the slack and describes them.
    public (int Over, string Record) MeasureBends(float slackDegrees = 8f)
    {
        int over = 0;
        var offenders = new List<string>();
        var nearest = "none";
        float nearestMargin = float.MaxValue;
        foreach (var joint in _rests)
        {
            if (!GodotObject.IsInstanceValid(joint.Body) || !GodotObject.IsInstanceValid(joint.Parent))
                continue;
            Basis frame = joint.Parent.GlobalTransform.Basis.Orthonormalized().Inverse()
                          * joint.Body.GlobalTransform.Basis.Orthonormalized();
            // The rotation each body has made since spawn, expressed relative to its parent, so
            // the parent's own motion cancels out.
            Quaternion swing = (joint.RestRelative.Inverse() * frame).GetRotationQuaternion().Normalized();
            float angle = (float)Mathf.RadToDeg(swing.GetAngle());
            // Below 0.01° the axis is meaningless, so it is zeroed. This makes fold and off-axis
            // come out as 0.
            Vector3 axis = angle > 0.01f ? swing.GetAxis() : Vector3.Zero;
            // GetAngle covers 0..360°. An angle over 180° is the same turn the short way round,
            // about the reversed axis.
            if (angle > 180f)
            {
                angle = 360f - angle;
                axis = -axis;
            }
            if (joint.HingeAxis != Vector3.Zero)
            {
                // The signed fold is the part of the turn about the hinge axis. The rest of the
                // turn is off-axis. Example: 30° with axis·hinge 0.8 gives fold 24° and off-axis
                // 18°.
                float fold = (float)(axis.Dot(joint.HingeAxis) * angle);
                float offAxis = (float)(angle * Mathf.Sqrt(Mathf.Max(0.0, 1.0 - axis.Dot(joint.HingeAxis) * axis.Dot(joint.HingeAxis))));
                // The distance to the nearer limit, negative once past it. The smallest margin is
                // reported even when no hinge is over its limit.
                float margin = Mathf.Min(fold - joint.Lower, joint.Upper - fold);
                if (margin < nearestMargin)
                {
                    nearestMargin = margin;
                    nearest = $"{joint.Body.Name} {fold:0}° (limits {joint.Lower:0}..{joint.Upper:0}, off-axis {offAxis:0}°)";
                }
                // Off-axis motion over 25° counts as over the limit regardless of the slack.
                if (fold < joint.Lower - slackDegrees || fold > joint.Upper + slackDegrees || offAxis > 25f)
                {
                    over++;
                    offenders.Add($"{joint.Body.Name} bends {fold:0}° (limits {joint.Lower:0}..{joint.Upper:0}), off-axis {offAxis:0}°");
                }
            }
            else
            {
                // Swing-twist split about the joint's long axis, which NewBone sets to Forward.
                // The twist keeps only the part of the rotation's vector component along that
                // axis.
                Vector3 forward = Vector3.Forward;
                Vector3 imaginary = new(swing.X, swing.Y, swing.Z);
                Quaternion twist = new Quaternion(forward.X * imaginary.Dot(forward), forward.Y * imaginary.Dot(forward),
                    forward.Z * imaginary.Dot(forward), swing.W);
                // A pure half-turn swing leaves no twist component, so the twist is treated as
                // none.
                twist = twist.LengthSquared() > 1e-10f ? twist.Normalized() : Quaternion.Identity;
                float spin = (float)Mathf.RadToDeg(twist.GetAngle());
                spin = spin > 180f ? 360f - spin : spin;
                Quaternion tilt = (swing * twist.Inverse()).Normalized();
                float tiltAngle = (float)Mathf.RadToDeg(tilt.GetAngle());
                tiltAngle = tiltAngle > 180f ? 360f - tiltAngle : tiltAngle;
                float tiltOver = tiltAngle - joint.Swing;
                // Twist is always checked against the ordinary span, also for a conscious trip.
                float spinOver = spin - ConeSpans(joint.Role).Item2;
                if (tiltOver > slackDegrees || spinOver > slackDegrees)
                {
                    over++;
                    offenders.Add($"{joint.Body.Name} ({joint.Role}) swing {tiltAngle:0}°/{joint.Swing:0}, twist {spin:0}°/{ConeSpans(joint.Role).Item2:0}");
                }
            }
        }
        return (over, $"{_rests.Count} joints, {over} over limit; tightest hinge: {nearest}"
            + (offenders.Count > 0 ? "; " + string.Join("; ", offenders) : string.Empty));
    }

    /// How far the joints have separated right now, in metres: the distance between each joint's
    /// parent-side anchor and its child-side anchor, with the body of the widest gap.
    public (float Separation, string Worst) MeasureJointGaps()
    {
        // With no valid joints, the result is a gap of 0 at "none".
        float worst = 0f;
        string at = "none";
        foreach (var joint in _rests)
        {
            if (!GodotObject.IsInstanceValid(joint.Body) || !GodotObject.IsInstanceValid(joint.Parent))
                continue;
            Vector3 parentSide = joint.Parent.GlobalTransform * joint.AnchorInParent;
            Vector3 bodySide = joint.Body.GlobalTransform * joint.Body.JointOffset.Origin;
            float gap = (float)parentSide.DistanceTo(bodySide);
            if (gap > worst)
            {
                worst = gap;
                at = joint.Body.Name;
            }
        }
        return (worst, at);
    }

    public RagdollPoser Poser => _poser;

    /// The rigid placement of a skeleton transform with its scale thrown away.
    private static Transform3D Unscaled(Transform3D transform)
        => new Transform3D(transform.Basis.Orthonormalized(), transform.Origin);

    public void Dismiss()
    {
        // Stop the simulation before the bodies and the poser are freed.
        if (IsInsideTree())
            PhysicalBonesStopSimulation();
        _poser?.QueueFree();
        QueueFree();
    }

    public override void _PhysicsProcess(double delta)
    {
        float seconds = (float)delta;
        // Bodies that sank below the terrain are put back onto its surface.
        WorldRuntime world = WorldRuntime.Current;
        if (world != null)
            EnforceGroundBackstop(world, seconds);
        if (Trace && _traced < 40 && _bones.Count > 0)
        {
            // Tracing stops after 40 ticks, and the scale line prints every tenth tick.
            PhysicalBone3D head = _bones[0]; float fastest = 0f; string who = ""; // fastest limb
            foreach (var limb in _bones) { double l = limb.LinearVelocity.Length(); if (l > fastest) { fastest = (float)l; who = limb.Name; } }
            if (_traced % 10 == 0)
            {
                Skeleton3D skel = GetSkeleton();
                    if (skel != null) GD.Print($"RAGDOLL f={_traced} body basis scale {head.GlobalTransform.Basis.Scale.Snapped(Vector3.One*0.001f)}, " +
                        $"bone pose scale {skel.GetBoneGlobalPose(head.GetBoneId()).Basis.Scale.Snapped(Vector3.One*0.001f)}, influence {Influence}, " +
                        $"poser {(_poser != null && _poser.IsInsideTree() ? "in tree" : "missing")} active={_poser?.Active}");
            }
            GD.Print($"RAGDOLL f={_traced} {head.Name} at {head.GlobalPosition.Snapped(Vector3.One*0.01f)} " +
                $"v={head.LinearVelocity.Length():0.00} fastest {who} {fastest:0.00} m/s");
            _traced++;
        }
        if (_kickIn < 0)
        {
            if (IsConsciousTrip)
                ProcessConsciousTripStiffness(seconds);
            else if (RestWhenStill)
                WatchForRest(seconds);
            return;
        }
        if (_kickIn-- == 0)
            Kick();
    }

    public const float RestSpeed = .12f;
    public const float RestAfterStill = .75f;
    public const float RestAtLatest = 12f;
    private float _stillFor;
    private float _age;

    /// Once the body has been still for a while, holds it at its last free pose. Keyed on being
    /// still rather than on age, so a body rolling downhill gets its whole ride; `RestAtLatest`
    /// is the cap for one that never quite stops.
    private void WatchForRest(float dt)
    {
        _age += dt;
        // Any single tick above RestSpeed resets the count. At 60 Hz, 0.75 s means 45 consecutive
        // slow ticks.
        _stillFor = GetAverageLinearSpeed() < RestSpeed ? _stillFor + dt : 0f;
        if (_stillFor >= RestAfterStill || _age >= RestAtLatest)
            Rest();
    }

    /// Ends the loose fall: holds the body at the pose it has fallen into and stops simulating it.
    public void Rest()
    {
        // Repeated calls do nothing, and without a poser there is no pose to hold.
        if (IsResting || _poser == null)
            return;
        IsResting = true;
        // The pose is captured before the simulation stops, so it is the last simulated one.
        _poser.FreezeCurrentPose();
        _poser.BakeOnNextPass = true;
        if (IsInsideTree())
            PhysicalBonesStopSimulation();
        // This also stops the ground backstop.
        SetPhysicsProcess(false);
    }

    /// A body's collision radius from its capsule or sphere shape (the first collision-shape child),
    /// defaulting when the shape is something else.
    private static float GetBoneRadius(PhysicalBone3D bone)
    {
        // Only the first child is checked; the 0.08 default applies otherwise.
        if (bone.GetChildCount() > 0 && bone.GetChild(0) is CollisionShape3D collision)
        {
            if (collision.Shape is CapsuleShape3D capsule) return capsule.Radius;
            if (collision.Shape is SphereShape3D sphere) return sphere.Radius;
        }
        return 0.08f;
    }

    private void EnforceGroundBackstop(WorldRuntime world, float dt)
    {
        // Radii are cached and rebuilt only when the body count changes.
        if (_radii.Length != _bones.Count)
        {
            _radii = new float[_bones.Count];
            for (int i = 0; i < _bones.Count; i++)
                _radii[i] = GetBoneRadius(_bones[i]);
        }
        for (int i = 0; i < _bones.Count; i++)
        {
            PhysicalBone3D bone = _bones[i];
            Vector3 position = bone.GlobalPosition;
            float floor = world.HeightAt((float)position.X, (float)position.Z);
            float radius = _radii[i];
            // A body may sink to 85% of its radius before it is corrected. Example: radius 0.1
            // over floor 0 gives surface 0.085, and a body at 0.05 is moved to 0.105 with gap
            // 0.035.
            float surface = floor + radius * .85f;
            if (position.Y >= surface)
                continue;
            float gap = (float)(surface - position.Y);
            position.Y = surface + .02f;
            bone.GlobalPosition = position;
            // Cancel the into-floor component of the velocity, turning it into a small rebound,
            // then push the body up by how deep it sank.
            if (bone.LinearVelocity.Y < 0)
            {
                Vector3 velocity = bone.LinearVelocity;
                // The rebound is 20% of the fall speed, and at least 0.5 m/s. A fall of 4 m/s
                // comes back at 0.8 m/s, and a fall of 1 m/s comes back at 0.5 m/s.
                velocity.Y = Mathf.Max(0.5f, -velocity.Y * .20f);
                bone.LinearVelocity = velocity;
            }
            // The push scales with depth and tick length. A 0.035 gap at 1/60 s adds about 0.02
            // m/s of upward velocity.
            bone.ApplyCentralImpulse(Vector3.Up * (gap * 35f * bone.Mass * dt));
        }
    }

    /// Per-physics-tick settle for a conscious trip: bleed angular velocity by role, slow
    /// moderate linear motion, and lift the neck and head more than the torso.
    private void ProcessConsciousTripStiffness(double delta)
    {
        float dt = (float)delta;
        foreach (PhysicalBone3D body in _bones)
        {
            if (!_jointSpecs.TryGetValue(body, out var spec))
                continue;
            float angularDamp = spec.Role switch
            {
                BoneRole.Torso => 0.18f,
                BoneRole.Neck or BoneRole.Head => 0.08f,
                _ => 0.30f
            };
            // Pow(factor, dt) keeps the decay the same at any tick rate. The factor is what
            // remains after one second: a torso keeps 18% of its spin per second, about 0.972 per
            // tick at 60 Hz.
            body.AngularVelocity *= Mathf.Pow(angularDamp, dt);
            Vector3 v = body.LinearVelocity;
            float speed = (float)v.Length();
            // Only moderate speeds are slowed. A fast tumble above 3 m/s and near-rest motion
            // below 0.1 m/s are left alone.
            if (speed > 0.1f && speed < 3f)
                body.LinearVelocity *= Mathf.Pow(0.45f, dt);
            if (spec.Role is BoneRole.Neck or BoneRole.Head)
                body.ApplyCentralImpulse(Vector3.Up * 14f * body.Mass * dt);
            else if (spec.Role is BoneRole.Torso)
                body.ApplyCentralImpulse(Vector3.Up * 4f * body.Mass * dt);
        }
    }

    private bool Build(Skeleton3D skeleton, float totalMass)
    {
        // NewBone is static and records each body's role and limits through Specs, so Specs must
        // point at this ragdoll's map before the first body is built. Spawn, RecordRest, the trip
        // settle and the kick all read that map afterwards.
        Specs = _jointSpecs;
        int count = skeleton.GetBoneCount();
        var infos = new BoneInfo[count];
        for (int i = 0; i < count; i++)
            infos[i] = new BoneInfo { Index = i, Parent = skeleton.GetBoneParent(i), GlobalRest = skeleton.GetBoneGlobalRest(i) };

        Vector3 low = new(float.MaxValue, float.MaxValue, float.MaxValue);
        Vector3 high = -low;
        for (int i = 0; i < count; i++)
        {
            if (infos[i].Parent >= 0)
                infos[infos[i].Parent].Children.Add(i);
            low = low.Min(infos[i].GlobalRest.Origin);
            high = high.Max(infos[i].GlobalRest.Origin);
        }
        Vector3 extent = high - low;
        // rigSize is in skeleton units, like every length in the plan; metres converts only when
        // shapes are made. A rig 2 units tall needs segments of at least 0.09.
        float rigSize = (float)Mathf.Max(extent.X, Mathf.Max(extent.Y, extent.Z));
        // When all bones share one point, no sizes can be derived.
        if (rigSize <= 1e-5f)
            return false;
        float minimumSegment = rigSize * MinSegmentFraction;
        float metres = (float)skeleton.GlobalTransform.Basis.Scale.Y;
        if (Trace)
        {
            for (int t = 0; t < Math.Min(count, 6); t++) GD.Print($"RAGDOLL bone {skeleton.GetBoneName(t)} parent={infos[t].Parent} global-rest scale {infos[t].GlobalRest.Basis.Scale.Snapped(Vector3.One*0.001f)} " +
                $"local-rest scale {skeleton.GetBoneRest(t).Basis.Scale.Snapped(Vector3.One*0.001f)} pose scale {skeleton.GetBoneGlobalPose(t).Basis.Scale.Snapped(Vector3.One*0.001f)}");
            GD.Print($"RAGDOLL rig size {rigSize:0.###} (skeleton units), skeleton global scale {skeleton.GlobalTransform.Basis.Scale.Snapped(Vector3.One*0.001f)}, " +
                $"world size ~{rigSize * skeleton.GlobalTransform.Basis.Scale.Y:0.00} m");
        }
        for (int i = 0; i < count; i++)
            if (infos[i].Parent < 0)
                CountDescendants(infos, i);
        // The root with the most descendants carries the body; bones under any other root are detached.
        int pelvis = -1;
        // On equal descendant counts, the earliest root wins.
        for (int i = 0; i < count; i++)
            if (infos[i].Parent < 0 && (pelvis < 0 || infos[i].Descendants > infos[pelvis].Descendants))
                pelvis = i;
        for (int i = 0; i < count; i++)
        {
            int root = i;
            while (infos[root].Parent >= 0)
                root = infos[root].Parent;
            infos[i].Detached = root != pelvis;
        }
        foreach (BoneInfo info in infos)
        {
            if (info.Children.Count == 0)
            {
                // A leaf aims at the nearest detached root it points at within reach.
                if (!info.Detached && info.Parent >= 0)
                {
                    Vector3 at = info.GlobalRest.Origin;
                    Vector3 along = info.GlobalRest.Basis.Y.Normalized();
                    // A leaf looks for a detached root within 30% of the rig size and within about
                    // 37° of its Y axis (cosine 0.8). Each match shrinks the reach, so the nearest
                    // one wins.
                    float reach = rigSize * 0.30f;
                    foreach (BoneInfo candidate in infos)
                    {
                        if (!candidate.Detached || candidate.Parent >= 0)
                            continue;
                        Vector3 offset = candidate.GlobalRest.Origin - at;
                        if (offset.Length() < reach && offset.Length() > 1e-5f && along.Dot(offset.Normalized()) > 0.8f)
                        {
                            reach = (float)offset.Length();
                            info.Target = candidate.Index;
                            info.Segment = reach;
                        }
                    }
                }
                continue;
            }
            Vector3 tip = info.GlobalRest.Origin;
            Vector3 parentTip = info.Parent >= 0
                ? tip - infos[info.Parent].GlobalRest.Origin
                : Vector3.Zero;
            float score = float.MinValue;
            foreach (int child in info.Children)
            {
                Vector3 to = infos[child].GlobalRest.Origin - tip;
                float length = (float)to.Length();
                if (length <= 1e-5f)
                    continue;
                // Under a parent, a child scores for continuing the parent's direction plus its
                // relative length. A root, with no incoming direction, takes the child with the
                // most descendants. If every child coincides with the bone, Target stays -1.
                float candidate = parentTip.LengthSquared() > 1e-8f
                    ? (float)(parentTip.Normalized().Dot(to / length) + length / rigSize)
                    : infos[child].Descendants;
                if (candidate > score)
                {
                    score = candidate;
                    info.Target = child;
                    info.Segment = length;
                }
            }
        }
        // Roots with at most one real branch, detached bones and digits get no body; any other
        // bone with a long enough segment does.
        foreach (BoneInfo info in infos)
        {
            string lowerName = skeleton.GetBoneName(info.Index).ToLowerInvariant();
            int realChildren = 0;
            foreach (int child in info.Children)
                realChildren += infos[child].Descendants > 0 ? 1 : 0;
            if ((info.Parent < 0 && realChildren <= 1) || info.Detached || IsDigit(lowerName))
                info.Excluded = true;
            else if (info.Target >= 0 && info.Segment >= minimumSegment)
                info.Physical = true;
        }
        // Walk down from the root to the first bone that branches: that bone is the pelvis body,
        // reaching to its largest branch.
        BoneInfo pelvisBone = infos[pelvis];
        BoneInfo from = pelvisBone;
        while (true)
        {
            BoneInfo stand = null;
            int realChildren = 0;
            foreach (int child in from.Children)
                if (infos[child].Descendants > 0)
                {
                    realChildren++;
                    stand = stand == null || infos[child].Descendants > stand.Descendants ? infos[child] : stand;
                }
            // The walk passes through single-branch and excluded bones, always taking the largest
            // branch.
            if (stand != null && (realChildren < 2 || from.Excluded))
            {
                from = stand;
                continue;
            }
            if (stand != null)
            {
                from.Target = stand.Index;
                from.Segment = (float)from.GlobalRest.Origin.DistanceTo(stand.GlobalRest.Origin);
            }
            break;
        }
        // The pelvis is made eligible even if the root or name rules excluded it, but it gets a
        // body only with a target.
        from.Excluded = false;
        from.Physical = from.Target >= 0;
        _pelvis = from.Index;
        var walk = new List<BoneInfo>(infos);
        // Parents come before children, so a run of torso or neck bones collapses top-down: each
        // merged bone extends the same surviving body further. The last bone in the run stays,
        // because its target no longer shares the role.
        walk.Sort((a, b) => Depth(infos, a.Index).CompareTo(Depth(infos, b.Index)));
        foreach (BoneInfo info in walk)
        {
            if (!info.Physical)
                continue;
            BoneRole role = Classify(skeleton.GetBoneName(info.Index), info);
            if (role is BoneRole.Torso or BoneRole.Neck)
            {
                BoneInfo parent = null;
                int step = info.Parent;
                while (step >= 0 && parent == null)
                {
                    parent = infos[step].Physical ? infos[step] : null;
                    step = infos[step].Parent;
                }
                // Where the body above and the bone below share this role, the parent body
                // reaches on to the target instead.
                if (parent != null && Classify(skeleton.GetBoneName(parent.Index), parent) == role &&
                    Classify(skeleton.GetBoneName(infos[info.Target].Index), infos[info.Target]) == role)
                {
                    info.Physical = false;
                    parent.Target = info.Target;
                    parent.Segment = (float)parent.GlobalRest.Origin.DistanceTo(infos[info.Target].GlobalRest.Origin);
                }
            }
        }
        // A shoulder or clavicle bone leading into a body gets no body of its own.
        foreach (BoneInfo info in infos)
        {
            string lower = skeleton.GetBoneName(info.Index).ToLowerInvariant();
            if (info.Physical && info.Index != _pelvis && info.Target >= 0 && infos[info.Target].Physical &&
                (lower.Contains("shoulder") || lower.Contains("clavicle")))
                info.Physical = false;
        }
        if (Trace)
        {
            foreach (BoneInfo info in infos)
                GD.Print($"RAGDOLL build {skeleton.GetBoneName(info.Index)}: parent {(info.Parent >= 0 ? skeleton.GetBoneName(info.Parent) : "-")}, " +
                    $"target {(info.Target >= 0 ? skeleton.GetBoneName(info.Target) : "-")} {info.Segment / rigSize:0.000} of rig, " +
                    $"physical {info.Physical}, excluded {info.Excluded}, detached {info.Detached}");
        }
        // A capsule runs its measured segment; a bone with three or more children widens to
        // cover their spread.
        foreach (BoneInfo info in infos)
        {
            if (!info.Physical)
                continue;
            info.Length = info.Segment;
            float widest = 0f;
            foreach (int child in info.Children)
                widest = (float)Mathf.Max(widest, (infos[child].GlobalRest.Origin - info.GlobalRest.Origin).Length());
            float joint = info.Children.Count >= 3 ? widest * 0.45f : 0f;
            // Example: a segment of 0.3 in a rig of 1.8 gives radius 0.066, within the clamp of
            // 0.027..0.198.
            info.Radius = Mathf.Clamp(Mathf.Max(info.Segment * 0.22f, joint), rigSize * 0.015f, rigSize * 0.11f);
        }
        // A tip a body reaches without a body of its own is a sphere, sized from its children's spread.
        foreach (BoneInfo info in infos)
        {
            if (!info.Physical || info.Target < 0)
                continue;
            BoneInfo tip = infos[info.Target];
            if (tip.Physical || tip.Excluded)
                continue;
            float joint = 0f;
            foreach (int child in tip.Children)
                joint = (float)Mathf.Max(joint, (infos[child].GlobalRest.Origin - tip.GlobalRest.Origin).Length());
            tip.Leaf = true;
            // Tip spheres are clamped to 2%..6% of the rig size.
            tip.Radius = Mathf.Clamp(Mathf.Max(joint * 0.6f, info.Segment * 0.35f), rigSize * 0.02f, rigSize * 0.06f);
        }
        var constructed = new List<string>();
        float totalVolume = 0f;
        int settled = 0;
        foreach (BoneInfo info in infos)
        {
            // Square roots of volumes soften the spread between large and small bodies.
            totalVolume += Mathf.Sqrt(Volume(info));
            settled += info.Physical || info.Leaf ? 1 : 0;
        }
        if (totalVolume <= 0f)
            return false;
        foreach (BoneInfo info in infos)
        {
            if (!info.Physical && !info.Leaf)
                continue;
            BoneRole role = Classify(skeleton.GetBoneName(info.Index), info);
            Hinge? hinge = info.Physical ? PlanHinge(skeleton, info, infos, role) : null;
            PhysicalBone3D body = info.Physical
                ? Capsule(skeleton, info, infos[info.Target], role, hinge, metres)
                : Sphere(skeleton, info, infos[info.Parent], role, metres);
            constructed.Add($"{skeleton.GetBoneName(info.Index)}={role}");
            float share = totalMass / settled;
            // Each body takes its share of the volume, held to 0.5..1.6 times an even share. For
            // 10 bodies at 70 that is 3.5..11.2, so the sum can differ from totalMass. settled is
            // nonzero here because totalVolume is positive.
            body.Mass = Mathf.Clamp(totalMass * Mathf.Sqrt(Volume(info)) / totalVolume, share * 0.5f, share * 1.6f);
            AddChild(body);
            _bones.Add(body);
        }
        FindHeldAndDetached(infos);
        string built = $"{count} bones, {_bones.Count} bodies, {_held.Count} held at rest";
        // The summary is printed once per first bone name and summary, across all ragdolls.
        if (Logged.Add(skeleton.GetBoneName(0) + built))
            GD.Print($"[ragdoll] {skeleton.Owner?.Name ?? skeleton.Name}: {built}: {string.Join(", ", constructed)}" +
                (_detached.Count > 0 ? "; follows " + string.Join(", ", _detached.ConvertAll(d =>
                    skeleton.GetBoneName(d.Bone) + "->" + skeleton.GetBoneName(d.Target))) : string.Empty));
        // The bodies never collide with one another, only with what the mask covers. That is
        // n(n-1)/2 exceptions.
        for (int i = 0; i < _bones.Count; i++)
            for (int j = i + 1; j < _bones.Count; j++)
                _bones[i].AddCollisionExceptionWith(_bones[j]);
        return _bones.Count > 0;
    }

    /// Sorts the bones around the bodies: a body below another body is jointed, a bare bone
    /// between bodies is held at rest, and each detached root follows the body whose segment
    /// passes nearest to it.
    private void FindHeldAndDetached(BoneInfo[] infos)
    {
        var bodies = new HashSet<int>();
        foreach (PhysicalBone3D bone in _bones)
            bodies.Add(bone.GetBoneId());
        var onBranch = new bool[infos.Length];
        // Marks every ancestor of a body. Bones below the last body on a branch stay unmarked, and
        // are neither held nor jointed.
        foreach (int bone in bodies)
            for (int step = infos[bone].Parent; step >= 0 && !onBranch[step]; step = infos[step].Parent)
                onBranch[step] = true;
        for (int bone = 0; bone < infos.Length; bone++)
        {
            bool rides = false;
            for (int step = infos[bone].Parent; step >= 0 && !rides; step = infos[step].Parent)
                rides = bodies.Contains(step);
            if (!rides)
                continue;
            if (bodies.Contains(bone))
                _jointed.Add(bone);
            else if (onBranch[bone])
                _held.Add(bone);
        }
        foreach (BoneInfo info in infos)
        {
            if (!info.Detached || info.Parent >= 0)
                continue;
            Vector3 at = info.GlobalRest.Origin;
            float best = float.MaxValue;
            int carrier = -1;
            foreach (int bone in bodies)
            {
                Vector3 start = infos[bone].GlobalRest.Origin;
                Vector3 key = (infos[bone].Target >= 0 ? infos[infos[bone].Target].GlobalRest.Origin : start) - start;
                // The nearest point on the carrier's segment to its target, clamped to its ends. A
                // body without a target counts as a point. With no bodies, nothing is added.
                float t = key.LengthSquared() > 1e-10f
                    ? Mathf.Clamp((float)((at - start).Dot(key) / key.LengthSquared()), 0f, 1f) : 0f;
                float distance = (float)at.DistanceTo(start + key * t);
                if (distance < best)
                {
                    best = distance;
                    carrier = bone;
                }
            }
            if (carrier >= 0)
                _detached.Add((info.Index, carrier));
        }
    }

    // Finger and toe bones get no body of their own.
    private static bool IsDigit(string lowerName)
        => lowerName.Contains("thumb") || lowerName.Contains("index") || lowerName.Contains("middle")
           || lowerName.Contains("ring") || lowerName.Contains("pinky") || lowerName.Contains("little")
           || lowerName.Contains("toe") || lowerName.Contains("finger");

    private static int Depth(BoneInfo[] infos, int index)
    {
        int depth = 0;
        for (int step = infos[index].Parent; step >= 0; step = infos[step].Parent)
            depth++;
        return depth;
    }

    private static int CountDescendants(BoneInfo[] infos, int index)
    {
        int total = 0;
        foreach (int child in infos[index].Children)
            total += CountDescendants(infos, child) + 1;
        infos[index].Descendants = total;
        return total;
    }

    private static float Volume(BoneInfo info) => (float)(info.Physical
        ? Mathf.Pi * info.Radius * info.Radius * Mathf.Max(info.Length, info.Radius * 2f)
        : info.Leaf
            ? 4f / 3f * Mathf.Pi * info.Radius * info.Radius * info.Radius
            : 0.0);

    /// The structural classification a bone's joint is planned around, named from the bone's
    /// own name and its place in the tree (see BoneRoles).
    private static BoneRole Classify(string rawName, BoneInfo info) =>
        BoneRoles.Of(rawName, info.Children.Count, info.Parent >= 0, info.Leaf);

    /// The capsule for a bone with a body: its long axis along the segment to its target.
    private static PhysicalBone3D Capsule(Skeleton3D skeleton, BoneInfo info, BoneInfo target,
        BoneRole role, Hinge? hinge, float metres)
    {
        // The target in this bone's rest frame. Basis.LookingAt points -Z along it, so the
        // BodyOffset places the body halfway along the segment.
        Vector3 global = info.GlobalRest.AffineInverse() * target.GlobalRest.Origin;
        float half = (float)(global.Length() * 0.5);
        Basis frame = LookDown(global);
        Vector3 limbAxis = info.GlobalRest.Origin.DirectionTo(target.GlobalRest.Origin);
        PhysicalBone3D bone = NewBone(skeleton, info, frame, half, role, hinge, limbAxis, metres);
        bone.AddChild(new CollisionShape3D
        {
            Shape = new CapsuleShape3D
            {
                Radius = info.Radius * metres,
                Height = Mathf.Max(half * 2f, info.Radius * 2f) * metres,
            },
            Transform = new Transform3D(new Basis(Vector3.Right, Vector3.Back, Vector3.Down), Vector3.Zero)
        });
        return bone;
    }

    /// The sphere for a tip the last body reaches, set along the segment from its parent.
    private static PhysicalBone3D Sphere(Skeleton3D skeleton, BoneInfo info, BoneInfo parent,
        BoneRole role, float metres)
    {
        Vector3 segment = parent.GlobalRest.Origin.DirectionTo(info.GlobalRest.Origin);
        Vector3 global = info.GlobalRest.Basis.Inverse() * segment;
        if (global.LengthSquared() < 1e-8f)
            global = Vector3.Up;
        // The offset is two radii long, so half is one radius and the sphere's centre sits one
        // radius past the tip, along the incoming segment.
        global = global.Normalized() * info.Radius * 2.0f;
        PhysicalBone3D bone = NewBone(skeleton, info, LookDown(global), (float)(global.Length() * 0.5), role, null, segment, metres);
        bone.AddChild(new CollisionShape3D
            { Shape = new SphereShape3D { Radius = info.Radius * metres } });
        return bone;
    }

    /// A basis looking along the given direction, with a fallback up vector when it is nearly vertical.
    private static Basis LookDown(Vector3 direction)
    {
        // LookingAt has no defined roll when the direction is parallel to up, so within about 11°
        // of vertical, Back serves as up.
        Vector3 up = Mathf.Abs(direction.Normalized().Dot(Vector3.Up)) > 0.98f ? Vector3.Back : Vector3.Up;
        return Basis.LookingAt(direction, up);
    }

    private static bool IsLimb(BoneRole role)
        => role is BoneRole.UpperLimb or BoneRole.Knee or BoneRole.Elbow or BoneRole.Other;

    private readonly record struct Hinge(Vector3 Fold, float Lower, float Upper);

    private static Hinge? PlanHinge(Skeleton3D skeleton, BoneInfo info, BoneInfo[] infos, BoneRole role)
    {
        BoneInfo parent = null;
        for (int step = info.Parent; step >= 0 && parent == null; step = infos[step].Parent)
            parent = infos[step].Physical ? infos[step] : null;
        if (parent == null || info.Target < 0)
            return null;
        var carryRole = Classify(skeleton.GetBoneName(parent.Index), parent);
        Vector3 carrier = parent.GlobalRest.Origin.DirectionTo(info.GlobalRest.Origin);
        Vector3 limb = info.GlobalRest.Origin.DirectionTo(infos[info.Target].GlobalRest.Origin);
        float swerve = (float)Mathf.RadToDeg(carrier.AngleTo(limb));
        // The part of the reversed carrier direction lying across the limb, which is the axis of
        // the turn between them.
        Vector3 fold = limb * limb.Dot(carrier) - carrier;
        // A limb that turns away from its limb carrier folds about the axis across that turn.
        if (swerve >= 20f && IsLimb(carryRole) && fold.LengthSquared() > 1e-6f)
        {
            if (IsLimb(role))
                return new Hinge(fold.Normalized(), -swerve * 0.5f - 4f, Mathf.Max(150f - swerve, 20f));
            if (role == BoneRole.Extremity && swerve >= 45f)
                return new Hinge(fold.Normalized(), -40f, 25f);
        }
        // Knees and elbows are hinges about the rig's forward axis, knees folding the other way.
        if (role is BoneRole.Knee or BoneRole.Elbow)
            return new Hinge(role == BoneRole.Knee ? -RigForward : RigForward, -4f, role == BoneRole.Knee ? 135f : 140f);
        return null;
    }

    /// What a body shares whether it is a capsule or a sphere: offsets, collision, damping,
    /// the bone it drives, and its joint (a hinge when planned, else a cone).
    private static PhysicalBone3D NewBone(Skeleton3D skeleton, BoneInfo info, Basis frame, float half,
        BoneRole role, Hinge? hinge, Vector3 limb, float metres)
    {
        var bone = new PhysicalBone3D { Name = "Physical_" + skeleton.GetBoneName(info.Index) };
        bone.BodyOffset = new Transform3D(frame, frame * new Vector3(0f, 0f, -half * metres));
        bone.CollisionLayer = RagdollLayer;
        bone.CollisionMask = RagdollMask;
        bone.Friction = 0.9f;
        bone.Bounce = 0f;
        bone.LinearDamp = 0.1f;
        bone.AngularDamp = 1.5f;
        bone.CanSleep = true;
        bone.Set("bone_name", skeleton.GetBoneName(info.Index));
        Vector3 along = Vector3.Forward;
        if (hinge is { } folding)
        {
            // The fold is made perpendicular to the limb; one lying along the limb falls back to up.
            Vector3 folding2 = folding.Fold - limb * limb.Dot(folding.Fold);
            if (folding2.LengthSquared() < 1e-4f)
                folding2 = Vector3.Up - limb * limb.Dot(Vector3.Up);
            Vector3 across = limb.Cross(folding2.Normalized());
            Basis fromParent = info.GlobalRest.Basis.Orthonormalized() * frame;
            Vector3 specAxis = (fromParent.Inverse() * across).Normalized();
            // The joint sits half a length back along the body's Z, at the bone's own origin. Its
            // X is the limb's long axis.
            bone.JointOffset = new Transform3D(Frame(along, specAxis), new Vector3(0f, 0f, half * metres));
            bone.JointType = PhysicalBone3D.JointTypeEnum.Hinge;
            ApplyLimits(bone, role, folding.Lower, folding.Upper, 0f, hinge: true);
            // The fold axis is recorded in the body's frame, the same frame MeasureBends reads the
            // relative rotation in.
            Specs?.Add(bone, (role, specAxis, folding.Lower, folding.Upper, 0f));
            return bone;
        }
        float spanSwing = ConeSpans(role).Item1;
        // Forward is never along Right, so the secondary axis is always Right.
        Vector3 axis = Mathf.Abs(along.Dot(Vector3.Right)) > 0.9f ? Vector3.Up : Vector3.Right;
        bone.JointOffset = new Transform3D(Frame(along, axis), new Vector3(0f, 0f, half * metres));
        bone.JointType = PhysicalBone3D.JointTypeEnum.Cone;
        Specs?.Add(bone, (role, Vector3.Zero, 0f, 0f, spanSwing));
        ApplyLimits(bone, role, 0f, 0f, spanSwing, hinge: false);
        return bone;
    }

    /// A cone joint's spans by role, in degrees: swing, and twist about the limb's own long
    /// axis. A conscious trip gets tighter spans.
    private static (float Swing, float Twist) ConeSpans(BoneRole role, bool isConsciousTrip = false)
    {
        if (isConsciousTrip)
        {
            return role switch
            {
                BoneRole.Torso => (12f, 8f),
                BoneRole.Neck => (14f, 10f),
                BoneRole.Head => (10f, 8f),
                BoneRole.UpperLimb => (32f, 16f),
                BoneRole.Extremity => (16f, 8f),
                BoneRole.Tail => (25f, 12f),
                _ => (15f, 10f),
            };
        }
        return role switch
        {
            BoneRole.Torso => (30f, 25f),
            BoneRole.Neck => (40f, 35f),
            BoneRole.Head => (25f, 20f),
            BoneRole.UpperLimb => (65f, 40f),
            BoneRole.Extremity => (30f, 10f),
            BoneRole.Tail => (55f, 25f),
            _ => (35f, 25f),
        };
    }

    /// A hinge's limits go on its angular limit (mirrored into the joint's sign convention);
    /// a cone's go on its swing and twist spans.
    private static void ApplyLimits(PhysicalBone3D bone, BoneRole role, float lower, float upper,
        float swing, bool hinge, bool isConsciousTrip = false)
    {
        if (hinge)
        {
            // A conscious trip halves the upper limit (at most 65°) and keeps the lower near zero.
            float upperLimit = isConsciousTrip ? Mathf.Min(upper * 0.5f, 65f) : upper;
            float lowerLimit = isConsciousTrip ? Mathf.Max(lower, -2f) : lower;
            bone.Set("joint_constraints/angular_limit_enabled", true);
            // Negated and swapped. Example: limits -24..110 become -110..24. A conscious trip
            // makes them -55..2.
            bone.Set("joint_constraints/angular_limit_lower", -upperLimit);
            bone.Set("joint_constraints/angular_limit_upper", -lowerLimit);
            return;
        }
        float swings = isConsciousTrip ? ConeSpans(role, true).Swing : swing;
        bone.Set("joint_constraints/swing_span", swings);
        bone.Set("joint_constraints/twist_span", ConeSpans(role, isConsciousTrip).Twist);
    }

    private static Basis Frame(Vector3 x, Vector3 z)
    {
        x = x.Normalized();
        // Gram-Schmidt: z is made perpendicular to x, and y = z × x makes the basis right-handed.
        // z must not lie along x.
        z = (z - x * x.Dot(z)).Normalized();
        Vector3 y = z.Cross(x);
        return new Basis(x, y, z);
    }

    /// Hands the velocity waiting at spawn to every bone, then applies the triggering hit at the
    /// struck bone alone.
    private void Kick()
    {
        if (_bones.Count == 0)
            return;
        // The hit speed is capped at MaxKickSpeed before anything else uses it. A hit under 0.01
        // m/s gives no strike direction and no struck-bone impulse.
        float along = (float)Mathf.Min(_pendingHitVelocity.Length(), MaxKickSpeed);
        Vector3 strike = along > 0.01f ? _pendingHitVelocity.Normalized() : Vector3.Zero;
        // Along the strike, the body keeps its own speed or 55% of the hit speed, whichever is
        // larger. The sideways part of its velocity is kept unchanged. Example: body (3,0,0) and
        // hit (0,0,10) give carried 5.5 and a kick of (3,0,5.5), plus 1.5 up.
        float carried = (float)Mathf.Max(_pendingVelocity.Dot(strike), along * 0.55f);
        Vector3 kick = _pendingVelocity - strike * _pendingVelocity.Dot(strike) + strike * carried;
        // A little upward bias, growing with the hit.
        kick += Vector3.Up * Mathf.Min(along * .18f, 1.5f);
        // Body-wide velocity, then the triggering hit impulsed at the bone it struck, so the
        // body spins about that point instead of only sliding (one hit, not one hit per bone).
        PhysicalBone3D struck = null; float barest = float.MaxValue;
        foreach (PhysicalBone3D bone in _bones)
        {
            // A central impulse of velocity times mass changes every body's velocity by the same
            // amount, whatever its mass.
            bone.ApplyCentralImpulse(kick * bone.Mass);
            float gap = (float)bone.GlobalPosition.DistanceSquaredTo(_pendingHitPoint);
            if (gap < barest) { barest = gap; struck = bone; }
        }
        if (struck != null && along > 0.01f)
        {
            // The lever arm is capped at 0.5 m, so a hit point far from every body cannot spin the
            // struck one arbitrarily hard.
            Vector3 offset = (_pendingHitPoint - struck.GlobalPosition).LimitLength(0.5f);
            struck.ApplyImpulse(strike * Mathf.Min(along, MaxKickSpeed) * struck.Mass, offset);
        }
        // A conscious trip throws its limbs along its motion and lifts its torso and head.
        if (IsConsciousTrip)
        {
            // Limbs are thrown mostly along the motion and somewhat down. Forward stands in when
            // the body is nearly still. Neck bodies are neither thrown nor lifted.
            Vector3 extra = (_pendingVelocity.LengthSquared() > 0.01f ? _pendingVelocity.Normalized() : Vector3.Forward) * 0.75f + Vector3.Down * 0.45f;
            extra = extra.Normalized();
            foreach (PhysicalBone3D bone in _bones)
            {
                if (_jointSpecs.TryGetValue(bone, out var spec))
                {
                    if (spec.Role is BoneRole.UpperLimb or BoneRole.Extremity)
                        bone.ApplyCentralImpulse(extra * 3.5f * bone.Mass);
                    else if (spec.Role is BoneRole.Torso or BoneRole.Head)
                        bone.ApplyCentralImpulse(Vector3.Up * 1.5f * bone.Mass);
                }
            }
        }
    }

    /// Holds the body at its current pose.
    public void FreezePose() => _poser?.FreezeCurrentPose();

    /// Sets how strongly the ragdoll's pose is written back onto the skeleton.
    public void SetBlendWeight(float weight)
    {
        if (_poser != null)
            _poser.BlendWeight = weight;
    }

    private readonly record struct JointRest(PhysicalBone3D Body, PhysicalBone3D Parent, Basis RestRelative,
        Vector3 AnchorInParent, BoneRole Role, Vector3 HingeAxis, float Lower, float Upper, float Swing);

    private sealed class BoneInfo
    {
        public int Index;
        public int Parent;
        public Transform3D GlobalRest;
        public int Descendants;
        public float Segment;
        public bool Physical;
        public bool Leaf;
        public bool Excluded;
        public bool Detached;
        public float Radius;
        public float Length;
        public readonly List<int> Children = [];
        public int Target = -1;
    }
}
