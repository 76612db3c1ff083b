/*
 * Each modification pass writes ragdoll bodies' world transforms into the skeleton as global bone
 * poses, then resets held bones to rest, places follower bones from their parents, and measures
 * joint stretch. Bind must run first; until it does, the body list is empty and the pass returns
 * at once. FreezeCurrentPose snapshots skeleton-space poses that replace live body reads from then
 * on. Bone depths are computed lazily on the first pass so that parents are written before
 * children, and stretch pairs are likewise built once, on the first measurement.
 */
using System.Collections.Generic;
using Godot;
using VC = Zalteno.Core;

namespace Zalteno.Core.Actor.Rigging;

/// <summary>
/// Applies the ragdoll pose inside the skeleton's modification pass, after the animation tree and IK.
/// Fresh ragdoll transforms are read on each update; a frozen pose is applied as-is.
/// </summary>
public sealed partial class RagdollPoser : SkeletonModifier3D
{
    /// <summary>
    /// A null body marks a held bone; depth stays 0 until the first modification pass fills it in.
    /// </summary>
    private readonly List<(PhysicalBone3D body, int bone, int depth)> _bodies = new();
    /// <summary>
    /// Bones without bodies, each placed at its parent's current global pose times restRel.
    /// </summary>
    private List<(int bone, int parent, Transform3D restRel)> _followers = new();
    private int _pelvis = -1;
    /// <summary>
    /// Null until FreezeCurrentPose runs; holds skeleton-space poses keyed by bone id.
    /// </summary>
    private Dictionary<int, Transform3D> _frozenPoses;
    /// <summary>
    /// Built once by Measure; rest is the unscaled rest-pose distance between part and parent.
    /// </summary>
    private readonly List<(int part, int parent, float rest)> _pairs = new();
    /// <summary>
    /// Counts Measure calls and is used only to label MaxStretch.
    /// </summary>
    private int _frame;
    private float _scale = 1.0f;

    /// <summary>Weight of the ragdoll pose against the pose already on the skeleton.</summary>
    public float BlendWeight { get; set; } = 1.0f;

    /// <summary>
    /// Only grows: it is replaced when a frame's worst stretch strictly exceeds it.
    /// </summary>
    public (float stretch, string at) MaxStretch { get; private set; }
    /// <summary>
    /// Stays (0, "none") when no pair is longer than its rest distance.
    /// </summary>
    public (float now, string at) Stretch { get; private set; }

    /// <summary>Fixes the ragdoll where it stands: every body holds its current transform, floored at
    /// ground clearance.</summary>
    public void FreezeCurrentPose()
    {
        // Without a skeleton, any earlier frozen poses are kept unchanged.
        if (GetSkeleton() is not { } skeleton)
            return;
        var inv = skeleton.GlobalTransform.AffineInverse();
        // Replaced as a whole; held entries and freed bodies get no entry.
        _frozenPoses = new Dictionary<int, Transform3D>();
        var world = VC.World.WorldRuntime.Current;
        foreach (var (body, boneId, _) in _bodies)
        {
            if (body == null || !GodotObject.IsInstanceValid(body))
                continue;
            // Orthonormalizing drops any scale or shear on the body while keeping its position.
            var core = new Transform3D(body.GlobalTransform.Basis.Orthonormalized(),
                body.GlobalTransform.Origin);
            // Undoing BodyOffset turns the body's transform back into its bone's transform.
            var raw = core * body.BodyOffset.AffineInverse();
            raw.Basis = raw.Basis.Orthonormalized().Scaled(Vector3.One * _scale);
            if (world != null)
            {
                // Ground clearance: with ground at 2.0 and origin Y at 1.99, the origin is raised
                // to 2.03.
                float ground = world.HeightAt(raw.Origin.X, raw.Origin.Z);
                if (raw.Origin.Y < ground + 0.03f)
                    raw.Origin = new Vector3(raw.Origin.X, ground + 0.03f, raw.Origin.Z);
            }
            _frozenPoses[boneId] = inv * raw;
        }
    }

    public void Bind(
        IReadOnlyList<PhysicalBone3D> bodies, float rigScale, IReadOnlyList<int> held,
        List<(int bone, int parent, Transform3D restRel)> followers, int pelvis)
    {
        // A zero rig scale would collapse every basis, so it falls back to 1.
        _scale = Mathf.IsZeroApprox(rigScale) ? 1.0f : rigScale;
        _bodies.Clear();
        foreach (var body in bodies)
            _bodies.Add((body, body.GetBoneId(),0));
        foreach (int bone in held)
            _bodies.Add((null, bone, 0));
        _followers = followers;
        _pelvis = pelvis;
    }

    public override void _ProcessModificationWithDelta(double delta)
    {
        if (GetSkeleton() is not { } skeleton || _bodies.Count == 0 || BlendWeight <= 0.0f)
            return;
        // Depths count the bone itself, so once filled the first entry is at least 1 and this runs
        // only once; a single-entry list needs no sort.
        if (_bodies[0].depth == 0 && _bodies.Count > 1)
        {
            for (int i = 0; i < _bodies.Count; i++)
            {
                int depth = 1;
                int parent = skeleton.GetBoneParent(_bodies[i].bone);
                while (parent >= 0)
                {
                    depth++;
                    parent = skeleton.GetBoneParent(parent);
                }
                _bodies[i] = (_bodies[i].body, _bodies[i].bone, depth);
            }
            // Parents before children.
            _bodies.Sort((a, b) => a.depth.CompareTo(b.depth));
        }
        var inv = skeleton.GlobalTransform.AffineInverse();
        foreach (var (body, boneId, _) in _bodies)
        {
            // Entries with a negative bone id are skipped.
            if (boneId < 0)
                continue;
            if (body == null)
            {
                // Held parts return to their rest pose.
                if (BlendWeight >= 0.999f)
                {
                    skeleton.SetBonePosePosition(boneId, skeleton.GetBoneRest(boneId).Origin);
                    skeleton.SetBonePoseRotation(boneId, skeleton.GetBoneRest(boneId).Basis.GetRotationQuaternion());
                }
                continue;
            }

            if (!GodotObject.IsInstanceValid(body))
                continue;
            Transform3D pose;
            // A frozen pose takes priority over the live body.
            if (_frozenPoses != null && _frozenPoses.TryGetValue(boneId, out var frozen))
            {
                pose = frozen;
            }
            else
            {
                var core = new Transform3D(
                    body.GlobalTransform.Basis.Orthonormalized(), body.GlobalTransform.Origin);
                var raw = core * body.BodyOffset.AffineInverse();
                // Orthonormalized so decompose rounding does not skew a part.
                raw.Basis = raw.Basis.Orthonormalized().Scaled(Vector3.One * _scale);
                var world = VC.World.WorldRuntime.Current;
                if (world != null)
                {
                    float ground = world.HeightAt(raw.Origin.X, raw.Origin.Z);
                    if (raw.Origin.Y < ground + 0.03f)
                        raw.Origin = new Vector3(raw.Origin.X, ground + 0.03f, raw.Origin.Z);
                }
                pose = inv * raw;
            }
            // Partial weight blends from the current pose: the basis is slerped and the origin
            // lerped, so at 0.25 the bone moves a quarter of the way. The rig scale is then
            // applied again, because both bases were orthonormalized.
            if (BlendWeight < 0.999f)
            {
                var cur = skeleton.GetBoneGlobalPose(boneId);
                var basis = cur.Basis.Orthonormalized()
                    .Slerp(pose.Basis.Orthonormalized(), BlendWeight);
                var origin = cur.Origin.Lerp(pose.Origin, BlendWeight);
                skeleton.SetBoneGlobalPose(boneId, new Transform3D(basis.Scaled(Vector3.One * _scale), origin));
            }
            else
            {
                skeleton.SetBoneGlobalPose(boneId, pose);
            }
        }
        // Runs after all bodies, so each parent's global pose is already this pass's; followers
        // run in list order, so one whose parent is another follower must come after it.
        foreach (var (boneId, parentId, restRel) in _followers)
        {
            var target = skeleton.GetBoneGlobalPose(parentId) * restRel;
            if (BlendWeight < 0.999f)
            {
                var cur = skeleton.GetBoneGlobalPose(boneId);
                var basis = cur.Basis.Orthonormalized()
                    .Slerp(target.Basis.Orthonormalized(), BlendWeight);
                var origin = cur.Origin.Lerp(target.Origin, BlendWeight);
                skeleton.SetBoneGlobalPose(boneId, new Transform3D(basis.Scaled(Vector3.One * _scale), origin));
            }
            else
            {
                skeleton.SetBoneGlobalPose(boneId, target);
            }
        }
        // Measures the poses just written.
        Measure(skeleton);
    }

    /// <summary>
    /// Reports the largest amount by which any bone sits farther from its partner than at rest,
    /// scaled by the rig scale.
    /// </summary>
    private void Measure(Skeleton3D skeleton)
    {
        int count = skeleton.GetBoneCount();
        if (_pairs.Count == 0)
        {
            // Every bone pairs with its parent; roots outside the main bone tree pair with the nearest
            // bone of that tree at rest. The pelvis is left unpaired.
            bool[] animated = new bool[count];
            // The main tree is the root bone with the most bones beneath it, itself included; on a
            // tie the lower index wins, because the comparison is strict.
            int bodyRoot = -1;
            int bestBodies = -1;
            for (int i = 0; i < count; i++)
            {
                if (skeleton.GetBoneParent(i) >= 0)
                    continue;
                int bodies = 0;
                for (int b = 0; b < count; b++)
                {
                    int j = b;
                    while (skeleton.GetBoneParent(j) >= 0)
                        j = skeleton.GetBoneParent(j);
                    // Counts bones whose topmost ancestor is root i.
                    bodies += j == i ? 1 : 0;
                }
                if (bodies > bestBodies)
                {
                    bestBodies = bodies;
                    bodyRoot = i;
                }
            }
            for (int i = 0; i < count; i++)
            {
                int j = i;
                while (skeleton.GetBoneParent(j) >= 0)
                    j = skeleton.GetBoneParent(j);
                animated[i] = j == bodyRoot;
            }
            for (int i = 0; i < count; i++)
            {
                var restOrigin = skeleton.GetBoneGlobalRest(i).Origin;
                int parent = skeleton.GetBoneParent(i);
                // A root outside the main tree pairs with the main-tree bone nearest to it at
                // rest.
                if (parent < 0 && !animated[i])
                {
                    float best = float.MaxValue;
                    for (int j = 0; j < count; j++)
                    {
                        // Bones outside the main tree score MaxValue, so they are never chosen.
                        float d = animated[j]
                            ? restOrigin.DistanceTo(skeleton.GetBoneGlobalRest(j).Origin)
                            : float.MaxValue;
                        if (d < best)
                        {
                            best = d;
                            parent = j;
                        }
                    }
                }
                // The main root also stays unpaired, since it has no parent and is in the main
                // tree.
                bool isPelvis = i == _pelvis;
                if (parent >= 0 && !isPelvis)
                    _pairs.Add((i, parent, restOrigin.DistanceTo(skeleton.GetBoneGlobalRest(parent).Origin)));
            }
        }
        // Worst stretch of any pair beyond its rest distance this frame.
        float worst = 0.0f;
        int worstBone = -1;
        foreach (var (part, parent, rest) in _pairs)
        {
            var a = skeleton.GetBoneGlobalPose(part);
            // Compression gives a negative value and never beats the starting worst of 0.
            float d = (a.Origin.DistanceTo(skeleton.GetBoneGlobalPose(parent).Origin) - rest) * _scale;
            if (d > worst)
            {
                worst = d;
                worstBone = part;
            }
        }
        _frame++;
        string name = worstBone >= 0 ? skeleton.GetBoneName(worstBone) : "none";
        Stretch = (worst, name);
        if (worst > MaxStretch.stretch)
            MaxStretch = (worst, $"{name} @frame {_frame}");
    }
}
