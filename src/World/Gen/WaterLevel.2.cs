using Zalteno.Core.World.Gen.Features;

namespace Zalteno.Core.World.Gen;

/// <summary>
/// The water surface over a point, as <i>one</i> query. Every consumer of water - the terrain's ground (so a basin floor never climbs
/// above its own pond), the hydrology's flood fill (so a channel outfalls into the surface it feeds), the rivers' own integration (so a
/// deep pool has a level to ride), and the natural-pond search (so a pond never lands inside a lake) - asks here, because asking each its
/// own way is exactly how a "pond over a lake" comes about.
/// </summary>
public static class WaterLevel
{
    /// <summary>
    /// One list per thread, reused across calls, so concurrent queries never share it and a query
    /// allocates nothing after the first.
    /// </summary>
    [ThreadStatic] private static List<WaterPatch>? _patches;

    /// <summary>
    /// The level the water surface holds at this point: the highest surface among the patches of every pond and river near it that
    /// <b>reach</b> the point within their own near field. Below sea level the surface is never lower than the sea's.
    /// </summary>
    public static bool At(TerrainField field, float x, float z, float ground, out float level)
    {
        // Negative infinity means no surface found yet, so any patch surface, however low,
        // replaces it.
        level = float.NegativeInfinity;

        // Below sea level the world's water surface is the local datum.
        if (ground < 0f) level = 0f;

        // The list is cleared per feature, so a call must not re-enter At on the same thread while
        // iterating.
        var patches = _patches ??= new List<WaterPatch>();

        foreach (var feature in field.Features.Enumerate(x, z, 21f))
        {
            // Only ponds and rivers hold water; every other nearby feature is skipped before it is
            // asked to collect anything.
            if (feature is not (PondFeature or RiverFeature)) continue;

            patches.Clear();
            feature.CollectWater(patches);

            foreach (var patch in patches)
            {
                var reach = SurfaceOver(patch, x, z);
                if (reach is { } surface && surface > level) level = surface;
            }
        }

        // True only where the water stands above the ground; a patch reaching the point with a
        // surface at or below the ground reports false but still leaves that level.
        return level > ground;
    }

    /// <summary>
    /// The surface this patch holds over the point, or nothing where the patch does <i>not</i> cover it within its own near field. The
    /// point is projected onto the patch's segment, and the reach is asked toward the offset from that projection to the point.
    /// </summary>
    private static float? SurfaceOver(WaterPatch patch, float x, float z)
    {
        var dx = patch.Bx - patch.Ax;
        var dz = patch.Bz - patch.Az;
        var along = dx * dx + dz * dz;
        // A segment shorter than 0.01 m is treated as a point at its A end, so the division never
        // runs on a near-zero length.
        var t = along > 1e-4f ? Math.Clamp(((x - patch.Ax) * dx + (z - patch.Az) * dz) / along, 0f, 1f) : 0f;

        // Out through the touching side: the near field is asked about.
        var outX = patch.Ax + dx * t - x;
        var outZ = patch.Az + dz * t - z;
        // The offset is negated so the reach is asked along the heading from the segment toward
        // the point.
        var reach = patch.RadiusToward(-outX, -outZ);

        // Inside the near field the surface is interpolated along the segment, so at t = 0.5 it is
        // midway between SurfaceA and SurfaceB.
        return outX * outX + outZ * outZ <= reach * reach
            ? patch.SurfaceA + (patch.SurfaceB - patch.SurfaceA) * t
            : null;
    }
}
