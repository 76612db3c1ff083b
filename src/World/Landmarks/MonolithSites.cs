using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;

namespace Zalteno.Core.World.Landmarks;

// Every permanent structure in the world, by ONE rule: it stands on a feature the field
// already exists to find. A monolith is not a static mesh placed once and kept – it is a
// projection of a site, re-derived wherever it is needed, so none of these is stored.
public static class MonolithSites
{
    // A site only carries a monolith when its pad stands at or above this height.
    public const float MinPadHeight = 38f;
    /// <summary>
    /// Changing this turns every monolith to a new heading.
    /// </summary>
    const int SiteSeed = 0x4D4F4E;

    public const float StreamRadius = 3000f;
    // the plinth, and whether you are standing on it.
    public const float PlinthRadius = 11.8f, PlinthHeight = 2.3f;

    // The calm fades from full inside CalmCore to nothing at CalmRadius; an attuned site
    // reaches AttunedReach times further.
    public const float CalmRadius = 40f;
    /// <summary>
    /// This must stay below CalmRadius so the fade runs from core to edge.
    /// </summary>
    public const float CalmCore = 16f;
    public const float AttunedReach = 1.5f;

    // Only high enough spire outposts carry a monolith.
    public static bool StandsOn(LandmarkFeature landmark) =>
        landmark.Kind == LandmarkKind.Outpost && landmark.Spire
        && landmark.PadHeight >= MinPadHeight;

    // Whether (x, z) lies within margin of a monolith's plinth.
    public static bool Covers(TerrainField field, float x, float z, float margin)
    {
        var landmark = field.Features.LandmarkAt(x, z);
        if (landmark is null || !StandsOn(landmark)) return false;
        var (cx, cz) = landmark.Centre;
        float reach = PlinthRadius + margin;
        float dx = x - cx, dz = z - cz;
        return dx * dx + dz * dz < reach * reach;
    }

    // Moves a position that sits inside a plinth, no higher than its top, out past the
    // plinth's edge and back onto the ground.
    public static bool PushOut(TerrainField field, Vector3 at, Func<float, float, float> heightAt,
        out Vector3 moved, float margin = 1.5f)
    {
        moved = at;
        var landmark = field.Features.LandmarkAt(at.X, at.Z);
        if (landmark is null || !StandsOn(landmark)) return false;
        var (cx, cz) = landmark.Centre;
        float dx = at.X - cx, dz = at.Z - cz, reach = PlinthRadius + margin;
        if (dx * dx + dz * dz >= reach * reach) return false;
        // The plinth top is taken from the height at the centre, so anything above it, such as a
        // jumping player, is left alone.
        if (at.Y > heightAt(cx, cz) + PlinthHeight) return false;
        float d = Mathf.Sqrt(dx * dx + dz * dz);
        // Straight out along +X if he is ON the centre line.
        float ux = d > 0.01f ? dx / d : 1, uz = d > 0.01f ? dz / d : 0;
        // This lands margin beyond the edge (13.3 m from the centre by default), so a Covers check
        // with a smaller margin no longer matches.
        float x = cx + ux * reach, z = cz + uz * reach;
        // Lifting one metre lets the body settle onto the ground instead of starting inside it.
        moved = new Vector3(x, heightAt(x, z) + 1f, z);
        return true;
    }

    /// <summary>
    /// The same centre always yields the same id and yaw. Sites without a monolith return false
    /// with a default placement.
    /// </summary>
    public static bool TryPlace(LandmarkFeature landmark, Func<float, float, float> heightAt,
        out MonolithPlacement placement)
    {
        placement = default;
        if (!StandsOn(landmark)) return false;
        var (x, z) = landmark.Centre;
        // The yaw is a hashed fraction of a full turn; the height is the field read at the centre.
        float yaw = (float)(WorldSeed.ToUnit(WorldSeed.Hash(SiteSeed, Mathf.RoundToInt(x),
            Mathf.RoundToInt(z), 11)) * Math.Tau);
        placement = new MonolithPlacement(MonolithId.From(x, z),
            new Vector3(x, heightAt(x, z), z), yaw);
        return true;
    }

    // ONE smooth 1→0 across the whole radius, and the MAX over the sites. An attuned site's
    // reach is extended, never lowered.
    public static float CalmAt(TerrainField field, Vector3 at, Func<float, float, float> heightAt,
        Func<MonolithId, bool> isAttuned = null)
    {
        float load = 0;
        // When attunement is checked, the search must reach CalmRadius times AttunedReach, or
        // attuned sites beyond CalmRadius are never seen.
        foreach (var f in field.Features.Enumerate(at.X, at.Z, isAttuned is null ? CalmRadius : CalmRadius * AttunedReach))
        {
            if (f is not LandmarkFeature landmark) continue;
            if (!TryPlace(landmark, heightAt, out var placement)) continue;
            float dx = placement.Position.X - at.X, dz = placement.Position.Z - at.Z;
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            float scale = isAttuned is not null && isAttuned(placement.Id) ? AttunedReach : 1.0f;
            // With the defaults, d of 16 gives 1, 28 gives 0.5 and 40 or more gives 0, while an
            // attuned site fades from 24 to 60. Taking the max keeps overlapping sites from
            // summing past 1.
            load = Mathf.Max(load, 1f - Mathf.SmoothStep(CalmCore * scale, CalmRadius * scale, d));
        }
        return load;
    }

    // The arrival detector's view of the same sites, filtered to the RADIUS the caller asks for.
    public static void Near(TerrainField field, float x, float z, float radius,
        Func<float, float, float> heightAt, List<MonolithPlacement> into)
    {
        float reach2 = radius * radius;
        foreach (var f in field.Features.Enumerate(x, z, radius))
        {
            if (f is not LandmarkFeature landmark) continue;
            if (!TryPlace(landmark, heightAt, out var placement)) continue;
            float dx = placement.Position.X - x, dz = placement.Position.Z - z;
            // The distance test here enforces the radius exactly. Matches are appended, and the
            // list is never cleared.
            if (dx * dx + dz * dz <= reach2) into.Add(placement);
        }
    }
}
