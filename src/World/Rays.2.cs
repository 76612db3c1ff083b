using Godot;
using Zalteno.Core.Debug;

namespace Zalteno.Core.World;

/// <summary>
/// Physics raycasts through a single shared <see cref="RayCast3D"/> node, with a pooled query against the space
/// as the fallback.
///
/// A player climbing a wall asks a fan of rays every physics tick. A freshly built
/// <see cref="PhysicsRayQueryParameters3D"/> per call allocates each time; the shared node and the pooled query
/// do not.
///
/// The node's <see cref="Node3D.GlobalTransform"/> is reset to the identity on every call, so whatever it is
/// parented to never leaks into the sweep: it runs from <c>from</c> to <c>to</c> exactly as the query does.
/// </summary>
public static class Rays
{
    private static RayCast3D _sharedRay;
    private static PhysicsRayQueryParameters3D _query;
    /// <summary>
    /// Which sentinel or caller array the pooled query's Exclude currently holds; null forces the
    /// next sweep to reassign it.
    /// </summary>
    private static Godot.Collections.Array<Rid> _lastExclude;
    /// <summary>
    /// The RID sitting in OneExclude's slot, so an unchanged single exclusion skips the write.
    /// </summary>
    private static Rid _lastOne;
    private static PhysicsPointQueryParameters3D _point;

    /// <summary>No exclusion. An empty array costs nothing of its own; the identity check just stops reassigning it.</summary>
    private static readonly Godot.Collections.Array<Rid> NoExclude = [];

    /// <summary>One slot, mutated in place, for the single-exclusion case without allocating per call.</summary>
    private static readonly Godot.Collections.Array<Rid> OneExclude = [default];

    // ==================================================================== shared node, the allocation-free path

    /// <summary>
    /// The shared ray, in the tree, or null when the tree is unavailable.
    ///
    /// If the add fails the ray is not retried, so a null is returned and the caller uses the space instead.
    /// </summary>
    public static RayCast3D EnsureSharedRay()
    {
        // IsInsideTree is checked explicitly: a node can be "valid" (live C# object, not freed) and already removed
        // from the tree; reusing it then means using a node whose world query cannot resolve, so it is replaced
        // with a fresh one.
        if (_sharedRay != null && GodotObject.IsInstanceValid(_sharedRay) && _sharedRay.IsInsideTree())
        {
            return _sharedRay;
        }

        // The overrides are the node's own defaults, kept in code on purpose so they are read where they apply.
        RayCast3D ray = new RayCast3D { Name = "SharedRayCast", Enabled = false, ExcludeParent = false, HitFromInside = false, HitBackFaces = false };

        // The self-test host first, then the Time autoload, then /root.
        Node parent = null;
        // The checks run in order; each candidate must be live and in the tree, since a parent
        // outside the tree would leave the ray unable to query.
        if (SelfTest.Host != null && GodotObject.IsInstanceValid(SelfTest.Host) && SelfTest.Host.IsInsideTree())
        {
            parent = SelfTest.Host;
        }
        else if (Sky.TimeManager.Instance != null && GodotObject.IsInstanceValid(Sky.TimeManager.Instance)
            && Sky.TimeManager.Instance.IsInsideTree())
        {
            parent = Sky.TimeManager.Instance;
        }
        else if (Engine.GetMainLoop() is SceneTree tree && tree.Root != null)
        {
            parent = tree.Root;
        }

        if (parent != null)
        {
            try
            {
                // On success the ray is cached; the next call reuses it until it is freed or
                // leaves the tree.
                parent.AddChild(ray);
                if (!ray.IsInsideTree())
                {
                    ray.Free();
                    return null;
                }
                _sharedRay = ray;
                return _sharedRay;
            }
            catch
            {
                // A failed add returns null; the caller falls back to the pooled query against the space.
            }
        }

        return null;
    }

    /// <summary>
    /// The shared ray, aimed at the same sweep every query would have asked. Falls through to the space when the
    /// node is not reachable.
    /// </summary>
    public static RayHit Cast(PhysicsDirectSpaceState3D space, Vector3 from, Vector3 to, uint mask, Rid exclude = default, bool areas = false)
    {
        // A zero-length sweep has no direction, so it is a miss on both paths without touching the
        // node or the space.
        if (from == to)
        {
            return RayHit.Miss;
        }

        RayCast3D ray = EnsureSharedRay();
        // The ray is queried against whichever space it is actually in (its own World3D), not the passed `space`,
        // so a caller may pass null and still get the right hit.
        if (ray != null && (space == null || ray.GetWorld3D()?.DirectSpaceState == space))
        {
            // Reset to the identity so no parent transform leaks into the sweep.
            ray.GlobalTransform = Transform3D.Identity;
            ray.GlobalPosition = from;
            ray.TargetPosition = to - from;
            ray.CollisionMask = mask;
            ray.CollideWithAreas = areas;
            ray.CollideWithBodies = true;
            // Exceptions persist on the node between calls, so they are cleared before each sweep
            // or a previous caller's exclusions would still apply.
            ray.ClearExceptions();
            if (exclude.IsValid)
            {
                ray.AddExceptionRid(exclude);
            }

            // The node is disabled, so it never updates on its own; the forced update is the only
            // thing that runs the sweep.
            ray.ForceRaycastUpdate();

            if (ray.IsColliding())
            {
                return new RayHit(true, ray.GetCollisionPoint(), ray.GetCollisionNormal(),
                    ray.GetCollider(), ray.GetColliderRid(), ray.GetColliderShape());
            }
            return RayHit.Miss;
        }

        // Fallback: the pooled query against the given space, or the root world's space when none was given.
        if (space == null)
        {
            // Only reached when the node is unavailable; with no scene tree either there is no
            // space to ask, so the result is a miss.
            space = (Engine.GetMainLoop() as SceneTree)?.Root?.World3D?.DirectSpaceState;
            if (space == null)
            {
                return RayHit.Miss;
            }
        }

        PhysicsRayQueryParameters3D query = _query ??= new PhysicsRayQueryParameters3D();
        query.From = from;
        query.To = to;
        query.CollisionMask = mask;
        query.CollideWithAreas = areas;
        query.CollideWithBodies = true;
        query.HitFromInside = false;
        query.HitBackFaces = false;

        // Two pooled arrays, not a fresh one per sweep: no exclusion, or one mutated slot.
        Godot.Collections.Array<Rid> exclude_ = NoExclude;
        if (exclude.IsValid)
        {
            // Rewriting the slot mutates the array the query may already hold, so _lastExclude is
            // cleared to force a reassignment below.
            if (exclude != _lastOne)
            {
                OneExclude[0] = exclude;
                _lastOne = exclude;
                _lastExclude = null;
            }

            exclude_ = OneExclude;
        }

        // Assigned only when it changed.
        if (!ReferenceEquals(exclude_, _lastExclude))
        {
            query.Exclude = exclude_;
            _lastExclude = exclude_;
        }

        return RayHit.FromDictionary(space.IntersectRay(query));
    }

    /// <summary>
    /// The shared ray, aimed at a sweep the caller already has an <see cref="Rid"/> array for. The general form:
    /// any number of extra RIDs to ignore, not one. Falls through to the space when the node is not reachable.
    /// </summary>
    public static RayHit Cast(PhysicsDirectSpaceState3D space, Vector3 from, Vector3 to, uint mask, Godot.Collections.Array<Rid> exclude, bool areas = false)
    {
        if (from == to)
        {
            return RayHit.Miss;
        }

        RayCast3D ray = EnsureSharedRay();
        // The ray is queried against whichever space it is actually in (its own World3D), not the passed `space`,
        // so a caller may pass null and still get the right hit.
        if (ray != null && (space == null || ray.GetWorld3D()?.DirectSpaceState == space))
        {
            // Reset to the identity so no parent transform leaks into the sweep.
            ray.GlobalTransform = Transform3D.Identity;
            ray.GlobalPosition = from;
            ray.TargetPosition = to - from;
            ray.CollisionMask = mask;
            ray.CollideWithAreas = areas;
            ray.CollideWithBodies = true;
            // Cleared every call for the same reason: exceptions outlive the sweep that set them.
            ray.ClearExceptions();

            // Transfer the valid RIDs onto the node.
            if (exclude != null)
            {
                for (int i = 0; i < exclude.Count; i++)
                {
                    Rid rid = exclude[i];
                    // Invalid RIDs in the caller's array are skipped rather than added as
                    // exceptions.
                    if (rid.IsValid)
                    {
                        ray.AddExceptionRid(rid);
                    }
                }
            }

            ray.ForceRaycastUpdate();

            if (ray.IsColliding())
            {
                return new RayHit(true, ray.GetCollisionPoint(), ray.GetCollisionNormal(),
                    ray.GetCollider(), ray.GetColliderRid(), ray.GetColliderShape());
            }
            return RayHit.Miss;
        }

        // Fallback: the pooled query against the given space, or the root world's space when none was given.
        if (space == null)
        {
            space = (Engine.GetMainLoop() as SceneTree)?.Root?.World3D?.DirectSpaceState;
            if (space == null)
            {
                return RayHit.Miss;
            }
        }

        PhysicsRayQueryParameters3D q = _query ??= new PhysicsRayQueryParameters3D();
        q.From = from;
        q.To = to;
        q.CollisionMask = mask;
        q.CollideWithAreas = areas;
        q.CollideWithBodies = true;
        q.HitFromInside = false;
        q.HitBackFaces = false;

        // A caller's array is always reassigned; only the pooled sentinels are skipped when unchanged.
        exclude ??= NoExclude;
        if (!ReferenceEquals(exclude, _lastExclude)
            || (!ReferenceEquals(exclude, NoExclude) && !ReferenceEquals(exclude, OneExclude)))
        {
            q.Exclude = exclude;
            _lastExclude = exclude;
        }

        return RayHit.FromDictionary(space.IntersectRay(q));
    }

    /// <summary>
    /// The shared sweep, over any <see cref="Rid"/> list rather than a Godot array. On the node path the list is
    /// read in place; the fallback query copies it into a fresh array.
    /// </summary>
    public static RayHit Cast(PhysicsDirectSpaceState3D space, Vector3 from, Vector3 to, uint mask,
        System.Collections.Generic.IReadOnlyList<Rid> exclude, bool areas = false)
    {
        if (from == to)
        {
            return RayHit.Miss;
        }

        RayCast3D ray = EnsureSharedRay();
        // Same world rule as the other overloads: the node only answers for its own space.
        if (ray != null && (space == null || ray.GetWorld3D()?.DirectSpaceState == space))
        {
            ray.GlobalTransform = Transform3D.Identity;
            ray.GlobalPosition = from;
            ray.TargetPosition = to - from;
            ray.CollisionMask = mask;
            ray.CollideWithAreas = areas;
            ray.CollideWithBodies = true;
            // Cleared every call so exclusions from earlier sweeps do not carry over.
            ray.ClearExceptions();

            if (exclude != null)
            {
                // Read in place: no Array built and none kept.
                for (int i = 0; i < exclude.Count; i++)
                {
                    Rid rid = exclude[i];
                    if (rid.IsValid)
                    {
                        ray.AddExceptionRid(rid);
                    }
                }
            }

            ray.ForceRaycastUpdate();

            if (ray.IsColliding())
            {
                return new RayHit(true, ray.GetCollisionPoint(), ray.GetCollisionNormal(),
                    ray.GetCollider(), ray.GetColliderRid(), ray.GetColliderShape());
            }
            return RayHit.Miss;
        }

        if (space == null)
        {
            space = (Engine.GetMainLoop() as SceneTree)?.Root?.World3D?.DirectSpaceState;
            if (space == null)
            {
                return RayHit.Miss;
            }
        }

        PhysicsRayQueryParameters3D query = _query ??= new PhysicsRayQueryParameters3D();
        query.From = from;
        query.To = to;
        query.CollisionMask = mask;
        query.CollideWithAreas = areas;
        query.CollideWithBodies = true;
        query.HitFromInside = false;
        query.HitBackFaces = false;

        // The query takes a Godot array: filling a fresh one from the list is the one shape available.
        Godot.Collections.Array<Rid> rids = new();
        if (exclude != null)
        {
            for (int i = 0; i < exclude.Count; i++)
            {
                rids.Add(exclude[i]);
            }
        }

        query.Exclude = rids;
        // The fresh array is not one of the pooled sentinels, so the next single-RID or
        // no-exclusion sweep must reassign.
        _lastExclude = null;
        return RayHit.FromDictionary(space.IntersectRay(query));
    }

    /// <summary>
    /// The same sweep through <see cref="PhysicsDirectSpaceState3D.IntersectRay"/> with the pooled query,
    /// returning the driver's raw <see cref="Godot.Collections.Dictionary"/> instead of a <see cref="RayHit"/>.
    /// </summary>
    public static Godot.Collections.Dictionary CastDictionary(PhysicsDirectSpaceState3D space, Vector3 from, Vector3 to, uint mask,
        Rid exclude = default, bool areas = false)
    {
        PhysicsRayQueryParameters3D query = _query ??= new PhysicsRayQueryParameters3D();
        query.From = from;
        query.To = to;
        query.CollisionMask = mask;
        query.CollideWithAreas = areas;
        query.CollideWithBodies = true;
        query.HitFromInside = false;
        query.HitBackFaces = false;

        Godot.Collections.Array<Rid> exclude_ = NoExclude;
        if (exclude.IsValid)
        {
            // Same rule as the RayHit overload: a changed slot invalidates whatever the query
            // holds.
            if (exclude != _lastOne)
            {
                OneExclude[0] = exclude;
                _lastOne = exclude;
                _lastExclude = null;
            }

            exclude_ = OneExclude;
        }

        // Loop-invariant when a caller sweeps every physics tick, so it is only reassigned when it changed.
        if (!ReferenceEquals(exclude_, _lastExclude))
        {
            query.Exclude = exclude_;
            _lastExclude = exclude_;
        }

        return space.IntersectRay(query);
    }

    // ==================================================================== point

    /// <summary>
    /// Colliders containing a world point.
    ///
    /// The query path, not the node, with one pooled point query. The hits here are volumes, not surfaces.
    /// </summary>
    public static Godot.Collections.Array<Godot.Collections.Dictionary> At(PhysicsDirectSpaceState3D space, Vector3 position,
        uint mask, bool areas, int maxResults = 4)
    {
        PhysicsPointQueryParameters3D q = _point ??= new PhysicsPointQueryParameters3D();
        q.Position = position;
        q.CollisionMask = mask;
        q.CollideWithAreas = areas;
        // Bodies and areas are mutually exclusive here: asking for areas turns bodies off.
        q.CollideWithBodies = !areas;
        // At most maxResults hits come back, four by default.
        return space.IntersectPoint(q, maxResults);
    }
}
