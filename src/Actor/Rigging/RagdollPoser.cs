using System.Collections.Generic;
using Godot;
using Zalteno.Core.World;

namespace Zalteno.Core.Actor.Rigging;

/// Applies the simulation to the skeleton through the modification stack. Each physical
/// body writes its pose (kept above the terrain) into `skeleton.set_bone_global_pose()`;
/// held bones without a body return to their rest pose.
///
/// Bones no body drives are *derived*: the pelvis's ancestors follow the pelvis's pose
/// through their rest-time offsets, and each follower takes its parent's pose composed
/// with a fixed rest offset. Body-less bones these chains don't reach keep their
/// animated pose.
public sealed partial class RagdollPoser : SkeletonModifier3D
{
    // Each body (null for a held bone), its bone index and its chain depth (0 until sorted).
    private readonly List<(PhysicalBone3D body, int bone, int depth)> _bodies = new();
    /// <summary>
    /// This holds the caller's list itself, not a copy, so later changes the caller makes to it
    /// take effect here.
    /// </summary>
    private List<(int Child, int Parent, Transform3D RestOffset)> _followers = new();

    /// Ancestor transforms from pelvis upward, pre-reversed (root first) so the per-tick
    /// pass writes directly without rebuilding a reversed copy every frame.
    private readonly List<(int Id, Transform3D RestOffset)> _pelvisAncestors = new();
    /// <summary>
    /// -1 means no pelvis, which skips ancestor following and the freeze override.
    /// </summary>
    private int _pelvis = -1;

    // Pre-resolved rest parent/distance pairs, filled on the first `Measure()` call.
    private readonly List<(int Child, int Parent, float RigDist)> _pairs = new();
    private float _scale = 1;
    private int _frame;
    private Dictionary<int, Transform3D>? _frozenPoses;

    public float BlendWeight { get; set; } = 1;
    public bool BakeOnNextPass { get; set; }

    /// Captures each body's current pose (kept above the terrain) in skeleton space; from
    /// then on these frozen poses are written instead of the live simulation. The pelvis's
    /// derived ancestors are frozen to match the frozen pelvis.
    public void FreezeCurrentPose()
    {
        var sk = GetSkeleton();
        if (sk == null)
            return;
        var inverse = sk.GlobalTransform.AffineInverse();
        _frozenPoses = new Dictionary<int, Transform3D>();
        var world = WorldRuntime.Current;
        foreach (var (body, bone, _) in _bodies)
        {
            if (body == null || !GodotObject.IsInstanceValid(body))
                continue;
            var transform = body.GlobalTransform with { Basis = body.GlobalTransform.Basis.Orthonormalized() };
            var wc = transform * body.BodyOffset.AffineInverse();
            var poseTransform = wc with { Basis = wc.Basis.Orthonormalized().Scaled(Vector3.One * _scale) };
            // Clamp final pose to terrain — physics may have pushed bodies through the ground.
            if (world != null)
            {
                var groundY = world.HeightAt((float)poseTransform.Origin.X, (float)poseTransform.Origin.Z);
                // Only the origin is lifted, to 0.03 above the terrain height at its X/Z. The
                // rotation is kept, so bones beyond the pivot can still reach below the ground.
                if (poseTransform.Origin.Y < groundY + 0.03f)
                    poseTransform.Origin = new Vector3(poseTransform.Origin.X, groundY + 0.03f, poseTransform.Origin.Z);
            }
            // Keyed by bone. Held bones and invalid bodies get no entry, so after a freeze they
            // keep their live handling.
            _frozenPoses![bone] = inverse * poseTransform;
        }

        // Override the derived pelvis + ancestor poses so they match the frozen bodies.
        if (_pelvis >= 0 && _frozenPoses.TryGetValue(_pelvis, out var frozenPelvis))
        {
            foreach (var (id, restOffset) in _pelvisAncestors)
            {
                // This overwrites any pose captured from a body for the same bone. frozenPelvis is
                // already skeleton-local, so no inverse is needed.
                _frozenPoses[id] = frozenPelvis * restOffset;
            }
        }
    }

    /// Largest parent-child bone-origin expansion this frame, in metres + the worst bone.
    public (float Metres, string Bone) Stretch { get; private set; }
    public (float Metres, string Detail) MaxStretch { get; private set; }

    /// <summary>
    /// Rebinding clears the bodies and ancestors but not the stretch pairs, which stay as first
    /// built.
    /// </summary>
    public void Bind(
        Skeleton3D skeleton, IReadOnlyList<PhysicalBone3D> bodies, float rigScale,
        IReadOnlyList<int> held, List<(int Child, int Parent, Transform3D RestOffset)> followers, int pelvis)
    {
        // A zero scale would collapse every basis through Scaled, so it falls back to 1.
        _scale = Mathf.IsZeroApprox(rigScale) ? 1 : rigScale;
        _bodies.Clear();
        foreach (var b in bodies)
        {
            _bodies.Add((b, b.GetBoneId(), 0));
        }

        foreach (var bone in held)
        {
            _bodies.Add((null, bone, 0));
        }

        _followers = followers;
        _pelvis = pelvis;

        _pelvisAncestors.Clear();
        if (pelvis >= 0)
        {
            var pelvisRest = skeleton.GetBoneGlobalRest(pelvis);
            var parent = skeleton.GetBoneParent(pelvis);
            while (parent >= 0)
            {
                // The ancestor's rest is expressed relative to the pelvis rest, so the pelvis pose
                // times this offset keeps the rest relation. Example: with identity bases, a
                // pelvis rest at (0,1,0) and an ancestor at (0,0,0) give an offset origin of
                // (0,-1,0). A pelvis posed at (2,1,0) then puts the ancestor at (2,0,0).
                var offset = pelvisRest.AffineInverse() * skeleton.GetBoneGlobalRest(parent);
                _pelvisAncestors.Add((parent, offset));
                parent = skeleton.GetBoneParent(parent);
            }

            // Root first matters: a global pose is stored relative to the parent, so writing a
            // parent after its child would drag the already-written child along.
            _pelvisAncestors.Reverse();
        }
    }

    public override void _ProcessModification() => _ProcessModificationWithDelta(GetProcessDeltaTime());

    public void _ProcessModificationWithDelta(double delta)
    {
        var skeleton = GetSkeleton();
        // A zero or negative weight skips the whole pass: followers, Measure and any pending bake
        // wait, and Stretch keeps its last value.
        if (skeleton == null || _bodies.Count == 0 || BlendWeight <= 0)
        {
            return;
        }

        // Sort once by chain depth so parents are written before children.
        if (_bodies[0].depth == 0 && _bodies.Count > 1)
        {
            for (var i = 0; i < _bodies.Count; i++)
            {
                // Depth starts at 1 (a root bone gets 1, its child 2). Sorted entries are
                // therefore never 0, so the check above sorts only once per Bind.
                var depth = 1;
                var p = skeleton.GetBoneParent(_bodies[i].bone);
                while (p >= 0)
                {
                    depth++;
                    p = skeleton.GetBoneParent(p);
                }

                _bodies[i] = (_bodies[i].body, _bodies[i].bone, depth);
            }

            _bodies.Sort((a, b) => a.depth.CompareTo(b.depth));
        }

        // Body transforms are in world space; bone poses are skeleton-local.
        var inverse = skeleton.GlobalTransform.AffineInverse();

        // Pelvis walk: derived ancestor bones follow the pelvis's target pose (frozen, or
        // taken from its body) by keeping their rest-time offsets.
        if (_pelvis >= 0 && _pelvisAncestors.Count > 0)
        {
            Transform3D targetPelvisLocal = default;
            var havePelvis = false;

            if (_frozenPoses != null && _frozenPoses.TryGetValue(_pelvis, out var frozenPelvis))
            {
                targetPelvisLocal = frozenPelvis;
                havePelvis = true;
            }
            else
            {
                // Find pelvis body transform.
                PhysicalBone3D pelvisBody = null;
                for (var i = 0; i < _bodies.Count; i++)
                {
                    // Only an entry with a body counts, so a held pelvis leaves the ancestors
                    // animated.
                    if (_bodies[i].bone == _pelvis && _bodies[i].body != null)
                    {
                        pelvisBody = _bodies[i].body;
                        break;
                    }
                }

                if (pelvisBody != null && GodotObject.IsInstanceValid(pelvisBody))
                {
                    var pelvisTransform = pelvisBody.GlobalTransform with { Basis = pelvisBody.GlobalTransform.Basis.Orthonormalized() };
                    var wsP = pelvisTransform * pelvisBody.BodyOffset.AffineInverse();
                    var boneWsP = wsP with { Basis = wsP.Basis.Orthonormalized().Scaled(Vector3.One * _scale) };
                    // Clamp pelvis body to terrain.
                    var world = WorldRuntime.Current;
                    if (world != null)
                    {
                        var groundY = world.HeightAt((float)boneWsP.Origin.X, (float)boneWsP.Origin.Z);
                        if (boneWsP.Origin.Y < groundY + 0.03f)
                            boneWsP.Origin = new Vector3(boneWsP.Origin.X, groundY + 0.03f, boneWsP.Origin.Z);
                    }
                    targetPelvisLocal = inverse * boneWsP;
                    havePelvis = true;
                }
            }

            if (havePelvis)
            {
                // Children-follow-parents in code — derived bones must follow the
                // pelvis body, re-derived on the live pose each frame.
                foreach (var (id, restOffset) in _pelvisAncestors)
                {
                    var newPose = targetPelvisLocal * restOffset;
                    // Weights from 0.999 up write the target exactly. Below that, the basis is
                    // slerped after orthonormalizing and the rig scale is put back, and the origin
                    // is lerped: weight 0.25 from (0,0,0) toward (4,0,0) gives (1,0,0).
                    if (BlendWeight < 0.999f)
                    {
                        var basePose = skeleton.GetBoneGlobalPose(id);
                        var newBasis = basePose.Basis.Orthonormalized()
                            .Slerp(newPose.Basis.Orthonormalized(), BlendWeight);
                        var newOrigin = basePose.Origin.Lerp(newPose.Origin, BlendWeight);
                        skeleton.SetBoneGlobalPose(id, new Transform3D(newBasis.Scaled(Vector3.One * _scale), newOrigin));
                    }
                    else
                    {
                        skeleton.SetBoneGlobalPose(id, newPose);
                    }
                }
            }
        }

        // Apply body poses to bones. PhysicalBone3D.GlobalTransform is the body transform;
        // BodyOffset maps from body-space to the bone joint-pivot. We write:
        //   bone.globalPose = inverse(skeleton.globalTransform) * bodyTransform * bodyOffset^-1
        // Blend: BlendWeight=1 forces poses, 0 leaves the animation untouched; in between,
        // basis and origin are slerped/lerped separately.
        foreach (var (body, bone, _) in _bodies)
        {
            if (bone < 0)
            {
                continue;
            }

            if (body == null)
            {
                // This bone is held: at full weight its position and rotation return to rest.
                if (BlendWeight >= 0.999f)
                {
                    // Held bones change only at full weight, and only through the local pose
                    // setters. At partial weight they keep the animation.
                    skeleton.SetBonePosePosition(bone, skeleton.GetBoneRest(bone).Origin);
                    skeleton.SetBonePoseRotation(bone, skeleton.GetBoneRest(bone).Basis.GetRotationQuaternion());
                }

                continue;
            }

            if (!GodotObject.IsInstanceValid(body))
            {
                continue;
            }

            // A frozen pose wins over the live body. Body transforms are orthonormalized to
            // strip any scale from the basis; the rig scale baked at bind time (_scale) is
            // applied explicitly.
            Transform3D poseTransform;
            if (_frozenPoses != null && _frozenPoses.TryGetValue(bone, out var frozenPose))
            {
                poseTransform = frozenPose;
            }
            else
            {
                var transform = body.GlobalTransform with { Basis = body.GlobalTransform.Basis.Orthonormalized() };
                var worldSpace = transform * body.BodyOffset.AffineInverse();
                var boneWorld = worldSpace with { Basis = worldSpace.Basis.Orthonormalized().Scaled(Vector3.One * _scale) };
                // Clamp body to terrain.
                var world = WorldRuntime.Current;
                if (world != null)
                {
                    var groundY = world.HeightAt((float)boneWorld.Origin.X, (float)boneWorld.Origin.Z);
                    if (boneWorld.Origin.Y < groundY + 0.03f)
                        boneWorld.Origin = new Vector3(boneWorld.Origin.X, groundY + 0.03f, boneWorld.Origin.Z);
                }
                poseTransform = inverse * boneWorld;
            }

            if (BlendWeight < 0.999f)
            {
                var basePose = skeleton.GetBoneGlobalPose(bone);
                var newBasis = basePose.Basis.Orthonormalized()
                    .Slerp(poseTransform.Basis.Orthonormalized(), BlendWeight);
                var newOrigin = basePose.Origin.Lerp(poseTransform.Origin, BlendWeight);
                skeleton.SetBoneGlobalPose(bone, new Transform3D(newBasis.Scaled(Vector3.One * _scale), newOrigin));
            }
            else
            {
                skeleton.SetBoneGlobalPose(bone, poseTransform);
            }
        }

        // Followers take their parent's pose plus a fixed rest offset, blended per
        // component like the bones above.
        foreach (var (child, parent, restOffset) in _followers)
        {
            // This reads the parent's pose already written this pass, so followers must run after
            // the bodies. A follower whose parent is also a follower must come later in the list.
            var expected = skeleton.GetBoneGlobalPose(parent) * restOffset;
            if (BlendWeight < 0.999f)
            {
                var basePose = skeleton.GetBoneGlobalPose(child);
                var newBasis = basePose.Basis.Orthonormalized()
                    .Slerp(expected.Basis.Orthonormalized(), BlendWeight);
                var newOrigin = basePose.Origin.Lerp(expected.Origin, BlendWeight);
                skeleton.SetBoneGlobalPose(child, new Transform3D(newBasis.Scaled(Vector3.One * _scale), newOrigin));
            }
            else
            {
                skeleton.SetBoneGlobalPose(child, expected);
            }
        }

        // Measure runs after every write, so the stretch reflects this pass's final pose.
        Measure(skeleton);

        // On request, capture the current bone poses and hand them to Keep on a deferred call.
        if (BakeOnNextPass)
        {
            BakeOnNextPass = false;
            var count = skeleton.GetBoneCount();
            var poses = new Transform3D[count];
            for (var i = 0; i < count; i++)
            {
                // These are local, parent-relative poses, which Keep restores with SetBonePose.
                poses[i] = skeleton.GetBonePose(i);
            }

            // Keep runs after this pass ends. The skeleton may be freed by then, which Keep
            // checks.
            Callable.From(() => Keep(skeleton, poses)).CallDeferred();
        }
    }

    /// Deactivates every modifier on the skeleton, then writes the captured poses back
    /// onto its bones.
    internal static void Keep(Skeleton3D skeleton, Transform3D[] poses)
    {
        if (!GodotObject.IsInstanceValid(skeleton))
        {
            return;
        }

        // Only direct children are switched off, this poser included, so later passes do not
        // overwrite the restored poses.
        foreach (var child in skeleton.GetChildren())
        {
            if (child is SkeletonModifier3D modifier)
            {
                modifier.Active = false;
            }
        }

        // The loop is bounded by both lengths in case the bone count changed before the deferred
        // call.
        for (var i = 0; i < poses.Length && i < skeleton.GetBoneCount(); i++)
        {
            skeleton.SetBonePose(i, poses[i]);
        }
    }

    private void Measure(Skeleton3D skeleton)
    {
        var count = skeleton.GetBoneCount();
        // The pairs are built once. If no pair results (no bones, or only the pelvis), this block
        // runs again every pass.
        if (_pairs.Count == 0)
        {
            // Find the root with the largest subtree — a rig can have more than one
            // parent-less bone, and pairing every orphan against index 0 would turn their
            // slack straight into false stretch.
            var onMain = new bool[count];
            var mainRoot = -1;
            var mainSize = -1;
            for (var i = 0; i < count; i++)
            {
                if (skeleton.GetBoneParent(i) >= 0)
                {
                    continue;
                }

                var subtree = 0;
                for (var j = 0; j < count; j++)
                {
                    var root = j;
                    while (skeleton.GetBoneParent(root) >= 0)
                    {
                        root = skeleton.GetBoneParent(root);
                    }

                    subtree += root == i ? 1 : 0;
                }

                // The comparison is strict, so among equal subtrees the lowest-index root wins.
                if (subtree > mainSize)
                {
                    mainSize = subtree;
                    mainRoot = i;
                }
            }

            for (var i = 0; i < count; i++)
            {
                var root = i;
                while (skeleton.GetBoneParent(root) >= 0)
                {
                    root = skeleton.GetBoneParent(root);
                }

                onMain[i] = root == mainRoot;
            }

            for (var i = 0; i < count; i++)
            {
                var restPosition = skeleton.GetBoneGlobalRest(i).Origin;
                var parent = skeleton.GetBoneParent(i);
                if (parent < 0 && !onMain[i])
                {
                    // A true orphan parents to the nearest main-skeleton bone.
                    var nearest = float.MaxValue;
                    for (var j = 0; j < count; j++)
                    {
                        // Bones off the main tree get MaxValue and are never picked. The main root
                        // always qualifies.
                        var d = onMain[j] ? (float)restPosition.DistanceTo(skeleton.GetBoneGlobalRest(j).Origin) : float.MaxValue;
                        if (d < nearest)
                        {
                            nearest = d;
                            parent = j;
                        }
                    }
                }

                var isPelvis = i == _pelvis;
                // The main root has no parent and gives no pair. The pelvis is never measured
                // against its parent.
                if (parent >= 0 && !isPelvis)
                {
                    _pairs.Add((i, parent, (float)restPosition.DistanceTo(skeleton.GetBoneGlobalRest(parent).Origin)));
                }
            }
        }

        var worst = 0f;
        var worstBone = -1;
        foreach (var (child, parent, rigDist) in _pairs)
        {
            var childPos = skeleton.GetBoneGlobalPose(child);
            var parentPos = skeleton.GetBoneGlobalPose(parent);
            // This is growth beyond the rest distance, times the rig scale. Shortening is negative
            // and never beats the starting worst of 0. Example: rest 0.30, current 0.36 and scale
            // 1 give 0.06.
            var stretch = ((float)childPos.Origin.DistanceTo(parentPos.Origin) - rigDist) * _scale;
            if (stretch > worst)
            {
                worst = stretch;
                worstBone = child;
            }
        }

        _frame++;
        // With no stretched pair this frame, Stretch reads (0, "none").
        var worstName = worstBone >= 0 ? skeleton.GetBoneName(worstBone) : "none";
        Stretch = (worst, worstName);
        // This is the peak since construction, and Bind does not reset it. _frame counts only
        // passes that reached Measure.
        if (worst > MaxStretch.Metres)
        {
            MaxStretch = (worst, worstName + " @frame " + _frame);
        }
    }
}
