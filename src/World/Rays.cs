using System.Collections.Generic;
using Godot;
using Godot.Collections;
using Zalteno.Core.Debug;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World;

/// <summary>
/// Wrappers over Godot's raycast API that reuse one shared scene ray
/// (RayCast3D.ForceRaycastUpdate) or one persistent query object, so
/// raycasting on hot paths doesn't allocate a new query per cast.
/// </summary>
public static class Rays
{
    // Shared empty-exclude array, reused across cast calls without
    // allocation. PhysicsRayQueryParameters3D.Exclude is a Godot::Array<RID>
    // of *value-type* RIDs, so the array must be assigned non-null on every
    // call (resetting to null for "nothing excluded" would fault the native
    // bind).
    private static readonly Array<Rid> NoExclude = new();

    // One-element scratch array + its cached content, so the common "exclude a
    // single RID" case rebuilds only when the RID actually changes.
    private static readonly Array<Rid> OneExclude = new() { default };

    private static RayCast3D _sharedRay;

    // Persistent query reused across fallback casts so we don't allocate a
    // new PhysicsRayQueryParameters3D every time.
    private static PhysicsRayQueryParameters3D _query;
    /// <summary>
    /// The array last assigned to _query.Exclude. Null forces the next assignment.
    /// </summary>
    private static Array<Rid> _lastExclude;
    /// <summary>
    /// The RID currently held in OneExclude.
    /// </summary>
    private static Rid _lastOne;
    /// <summary>
    /// Reused by At so point queries don't allocate a new parameters object.
    /// </summary>
    private static PhysicsPointQueryParameters3D _point;

    /// <summary>
    /// Persistent RayCast3D used by the cast API. Lives as a child of an
    /// always-present host node so it remains in the SceneTree for the whole
    /// session; checked with IsInstanceValid so a freed instance is created
    /// anew. Its auto-update is disabled so each cast is driven by a
    /// single <see cref="RayCast3D.ForceRaycastUpdate"/>. Returns null when
    /// no host is available.
    /// </summary>
    public static RayCast3D EnsureSharedRay()
    {
        // A freed ray, or one outside the tree, has no world to cast in, so a new one is built and
        // parented.
        if (_sharedRay != null
            && GodotObject.IsInstanceValid(_sharedRay)
            && _sharedRay.IsInsideTree())
        {
            return _sharedRay;
        }
        // Disabled so it never casts on its own each physics frame. ExcludeParent is off so the
        // host's collider is not silently skipped.
        RayCast3D ray = new RayCast3D {
            Name = "SharedRayCast",
            Enabled = false,
            ExcludeParent = false,
            HitFromInside = false,
            HitBackFaces = false,
        };
        // Host preference is SelfTest.Host, then TimeManager.Instance, then the scene root.
        Node host = null;
        // SelfTest.Host may be freed during script reload; IsInstanceValid
        // catches that before the IsInsideTree call.
        if (SelfTest.Host != null && GodotObject.IsInstanceValid(SelfTest.Host)
            && SelfTest.Host.IsInsideTree())
        {
            host = SelfTest.Host;
        }
        else if (TimeManager.Instance != null
            && GodotObject.IsInstanceValid(TimeManager.Instance)
            && TimeManager.Instance.IsInsideTree())
        {
            host = TimeManager.Instance;
        }
        else if (Engine.GetMainLoop() is SceneTree tree && tree.Root != null)
        {
            host = tree.Root;
        }
        if (host != null)
        {
            try
            {
                host.AddChild(ray);
                // Cached only after AddChild succeeds, so a failed add leaves _sharedRay unchanged
                // and a later call tries again.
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
                // Host may have been removed between check and add; callers
                // fall back to the direct query params.
            }
        }
        // Null sends callers to the persistent-query path.
        return null;
    }

    /// <summary>Single ray query with at most one excluded RID.</summary>
    public static RayHit Cast(
        PhysicsDirectSpaceState3D space,
        Vector3 from,
        Vector3 to,
        uint mask,
        Rid exclude = default,
        bool areas = false)
    {
        // A zero-length ray returns Miss before any hitbox refresh or physics call, so
        // TargetPosition is never zero.
        if (from == to) return RayHit.Miss;
        FreshenHitBoxes(from, to, mask, areas);

        RayCast3D ray = EnsureSharedRay();
        // The shared ray is used only when the caller passed no space or the ray's world has that
        // same space. A cast into any other space goes through the query path below.
        if (ray != null && (space == null || ray.GetWorld3D()?.DirectSpaceState == space))
        {
            // TargetPosition is in the ray's local space, so the transform is reset to identity
            // first to drop any rotation or scale left on the node. The local offset then equals
            // the world offset: from (1,2,3) to (1,2,13) gives TargetPosition (0,0,10).
            ray.GlobalTransform = Transform3D.Identity;
            ray.GlobalPosition = from;
            ray.TargetPosition = to - from;
            ray.CollisionMask = mask;
            ray.CollideWithAreas = areas;
            ray.CollideWithBodies = true;
            // Reset excludes unconditionally, then add the single exclude.
            ray.ClearExceptions();
            if (exclude.IsValid)
            {
                ray.AddExceptionRid(exclude);
            }
            // The ray is created with Enabled false, so this call is what performs the cast. It
            // must come after every property write above.
            ray.ForceRaycastUpdate();
            if (ray.IsColliding())
            {
                return new RayHit(
                    true,
                    ray.GetCollisionPoint(),
                    ray.GetCollisionNormal(),
                    ray.GetCollider(),
                    ray.GetColliderRid(),
                    ray.GetColliderShape());
            }
            return RayHit.Miss;
        }
        if (space == null)
        {
            // With no space given and no usable shared ray, the cast runs in the root viewport's
            // world. It is a Miss if that world is unavailable.
            space = (Engine.GetMainLoop() as SceneTree)?.Root?.World3D?.DirectSpaceState;
            if (space == null) return RayHit.Miss;
        }
        // _query is shared by every Cast overload and CastDictionary, so each call rewrites From
        // through HitBackFaces.
        PhysicsRayQueryParameters3D query = _query ??= new PhysicsRayQueryParameters3D();
        query.From = from;
        query.To = to;
        query.CollisionMask = mask;
        query.CollideWithAreas = areas;
        query.CollideWithBodies = true;
        query.HitFromInside = false;
        query.HitBackFaces = false;
        Array<Rid> exArr = NoExclude;
        if (exclude.IsValid)
        {
            if (exclude != _lastOne)
            {
                OneExclude[0] = exclude;
                _lastOne = exclude;
                // Clearing _lastExclude makes the check below reassign OneExclude, so the query
                // picks up the changed RID.
                _lastExclude = null;
            }
            exArr = OneExclude;
        }
        // Exclude is written only when a different array from the last one assigned is needed.
        if (exArr != _lastExclude)
        {
            query.Exclude = exArr;
            _lastExclude = exArr;
        }
        return RayHit.FromDictionary(space.IntersectRay(query));
    }

    /// <summary>
    /// Ray query with a multi-RID exclusion list held as a Godot Array.
    /// Invalid RIDs are skipped on the shared-ray path; the fallback path
    /// hands the array to the persistent query. A null exclude list is
    /// accepted.
    /// </summary>
    public static RayHit Cast(
        PhysicsDirectSpaceState3D space,
        Vector3 from,
        Vector3 to,
        uint mask,
        Array<Rid> exclude,
        bool areas = false)
    {
        if (from == to) return RayHit.Miss;
        FreshenHitBoxes(from, to, mask, areas);

        RayCast3D ray = EnsureSharedRay();
        if (ray != null && (space == null || ray.GetWorld3D()?.DirectSpaceState == space))
        {
            ray.GlobalTransform = Transform3D.Identity;
            ray.GlobalPosition = from;
            ray.TargetPosition = to - from;
            ray.CollisionMask = mask;
            ray.CollideWithAreas = areas;
            ray.CollideWithBodies = true;
            // Reset excludes unconditionally, then add each valid one.
            ray.ClearExceptions();
            if (exclude != null)
            {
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
                return new RayHit(
                    true,
                    ray.GetCollisionPoint(),
                    ray.GetCollisionNormal(),
                    ray.GetCollider(),
                    ray.GetColliderRid(),
                    ray.GetColliderShape());
            }
            return RayHit.Miss;
        }
        if (space == null)
        {
            space = (Engine.GetMainLoop() as SceneTree)?.Root?.World3D?.DirectSpaceState;
            if (space == null) return RayHit.Miss;
        }
        // Reuse the persistent query.
        PhysicsRayQueryParameters3D query = _query ??= new PhysicsRayQueryParameters3D();
        query.From = from;
        query.To = to;
        query.CollisionMask = mask;
        query.CollideWithAreas = areas;
        query.CollideWithBodies = true;
        query.HitFromInside = false;
        query.HitBackFaces = false;
        // Assignment is skipped only when the same internal NoExclude /
        // OneExclude array is already set; a caller's array is always
        // reassigned, since its contents may have changed since last call.
        Array<Rid> exArr = exclude ?? NoExclude;
        if (!ReferenceEquals(exArr, _lastExclude)
            || (!ReferenceEquals(exArr, NoExclude) && !ReferenceEquals(exArr, OneExclude)))
        {
            query.Exclude = exArr;
            _lastExclude = exArr;
        }
        return RayHit.FromDictionary(
            space.IntersectRay(query));
    }

    /// <summary>
    /// Ray query with a multi-RID exclusion set held as a managed
    /// IReadOnlyList&lt;Rid&gt;. The shared-ray path adds each valid entry
    /// as an exception; only the fallback path builds a fresh Godot Array.
    /// </summary>
    public static RayHit Cast(
        PhysicsDirectSpaceState3D space,
        Vector3 from,
        Vector3 to,
        uint mask,
        IReadOnlyList<Rid> exclude,
        bool areas = false)
    {
        if (from == to) return RayHit.Miss;
        FreshenHitBoxes(from, to, mask, areas);
        RayCast3D ray = EnsureSharedRay();
        if (ray != null && (space == null || ray.GetWorld3D()?.DirectSpaceState == space))
        {
            ray.GlobalTransform = Transform3D.Identity;
            ray.GlobalPosition = from;
            ray.TargetPosition = to - from;
            ray.CollisionMask = mask;
            ray.CollideWithAreas = areas;
            ray.CollideWithBodies = true;
            // Exceptions stay on the shared node between calls, so they are cleared before this
            // call's RIDs are added.
            ray.ClearExceptions();
            if (exclude != null)
            {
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
                return new RayHit(
                    true,
                    ray.GetCollisionPoint(),
                    ray.GetCollisionNormal(),
                    ray.GetCollider(),
                    ray.GetColliderRid(),
                    ray.GetColliderShape());
            }
            return RayHit.Miss;
        }
        if (space == null)
        {
            space = (Engine.GetMainLoop() as SceneTree)?.Root?.World3D?.DirectSpaceState;
            if (space == null) return RayHit.Miss;
        }
        // Fallback when the shared RayCast3D couldn't be used: build a Godot
        // Array.
        PhysicsRayQueryParameters3D query = _query ??= new PhysicsRayQueryParameters3D();
        query.From = from;
        query.To = to;
        query.CollisionMask = mask;
        query.CollideWithAreas = areas;
        query.CollideWithBodies = true;
        query.HitFromInside = false;
        query.HitBackFaces = false;
        // A managed list cannot be assigned as Exclude, so this path builds a new Godot Array on
        // every call. Unlike the shared-ray path, invalid RIDs are copied as they are.
        Array<Rid> ga = new Array<Rid>();
        if (exclude != null)
        {
            for (int i = 0; i < exclude.Count; i++)
            {
                ga.Add(exclude[i]);
            }
        }
        query.Exclude = ga;
        _lastExclude = ga;
        return RayHit.FromDictionary(space.IntersectRay(query));
    }

    // Refreshes the hitbox rig poses along the ray before casting, but only
    // when the cast can hit areas and its mask includes the hitbox layer
    // (1024). Plain body rays skip the refresh entirely.
    private static void FreshenHitBoxes(Vector3 from, Vector3 to, uint mask, bool areas)
    {
        if (!areas) return;
        if ((mask & 1024u) == 0) return;
        Combat.HitRig.FreshenAlong(from, to);
    }

    /// <summary>
    /// Single-exclude ray query on the persistent query object that returns
    /// Godot's raw result dictionary (empty on miss).
    /// </summary>
    public static Dictionary CastDictionary(
        PhysicsDirectSpaceState3D space,
        Vector3 from,
        Vector3 to,
        uint mask,
        Rid exclude = default,
        bool areas = false)
    {
        FreshenHitBoxes(from, to, mask, areas);
        PhysicsRayQueryParameters3D query = _query ??= new PhysicsRayQueryParameters3D();
        query.From = from;
        query.To = to;
        query.CollisionMask = mask;
        query.CollideWithAreas = areas;
        query.CollideWithBodies = true;
        query.HitFromInside = false;
        query.HitBackFaces = false;
        Array<Rid> exArr = NoExclude;
        if (exclude.IsValid)
        {
            if (exclude != _lastOne)
            {
                OneExclude[0] = exclude;
                _lastOne = exclude;
                _lastExclude = null;
            }
            exArr = OneExclude;
        }
        if (exArr != _lastExclude)
        {
            query.Exclude = exArr;
            _lastExclude = exArr;
        }
        return space.IntersectRay(query);
    }

    /// <summary>
    /// Point query returning at most maxResults hits as raw result dictionaries. The default is 4.
    /// </summary>
    public static Array<Dictionary> At(
        PhysicsDirectSpaceState3D space,
        Vector3 position,
        uint mask,
        bool areas,
        int maxResults = 4)
    {
        // Same hitbox-layer condition as FreshenHitBoxes, applied around a single point.
        if (areas && (mask & 1024u) != 0)
        {
            Combat.HitRig.FreshenAround(position, 0f);
        }
        PhysicsPointQueryParameters3D query = _point ??= new PhysicsPointQueryParameters3D();
        query.Position = position;
        query.CollisionMask = mask;
        query.CollideWithAreas = areas;
        // A point query hits either areas or bodies, never both in one call.
        query.CollideWithBodies = !areas;
        return space.IntersectPoint(query, maxResults);
    }
}
