#nullable enable
using System;
using System.Collections.Generic;
using Zalteno.Core.World.Gen.Features;

namespace Zalteno.Core.World.Gen;

/// <summary>
/// Resolves water at an XZ. Feature-produced bodies are authoritative where they exist;
/// portable sea level remains the fallback for ocean and ordinary land/water gameplay.
/// </summary>
/// <remarks>
/// <b>Threading.</b> Query-local only — the reusable patch list is <c>[ThreadStatic]</c>
/// (the sampler runs on both the main thread and chunk build workers), and no per-query
/// allocation survives.
///
/// <b>The reach gate.</b> A player standing in a pond must not pick up the level of a
/// river a few metres the other way. Every <see cref="WaterPatch"/> carries a reach around
/// its segment, so the query point must lie within that reach before the patch's surface
/// counts.
/// </remarks>
public static class WaterLevel
{
    [ThreadStatic] private static List<WaterPatch>? _patches;

    public static bool At(TerrainField field, float x, float z, float ground, out float level)
        => At(field, x, z, ground, out level, out _);

    public static bool At(TerrainField field, float x, float z, float ground,
                          out float level, out bool river)
    {
        level = float.NegativeInfinity;
        river = false;
        // Negative ground starts at sea level 0; otherwise only a reaching patch can produce
        // water.
        if (ground < 0f) level = 0f;

        // Created lazily because a [ThreadStatic] field initialiser would run on one thread only.
        var list = _patches ??= new List<WaterPatch>();
        foreach (var f in field.Features.Enumerate(x, z, 21f))
        {
            if (f is not (PondFeature or RiverFeature)) continue;
            list.Clear();
            f.CollectWater(list);
            foreach (var patch in list)
            {
                if (SurfaceOver(patch, x, z) is not { } s) continue;
                // The highest surface wins, and the river flag follows its feature; if sea level
                // wins, it stays false.
                if (s > level) { level = s; river = f is RiverFeature; }
            }
        }
        // Strictly above: water level with the ground counts as dry.
        return level > ground;
    }

    /// <summary>
    /// The channel character of the river under (x,z): half-width in metres and a crude
    /// slope (|ΔsurfaceY| / run) of the highest river surface reaching the point.
    /// </summary>
    public static bool RiverCharacterAt(TerrainField field, float x, float z,
                                        out float halfWidth, out float slope)
    {
        halfWidth = 0; slope = 0;
        bool found = false;
        float surfaceY = float.NegativeInfinity;

        var list = _patches ??= new List<WaterPatch>();
        foreach (var f in field.Features.Enumerate(x, z, 21f))
        {
            if (f is not RiverFeature) continue;
            list.Clear();
            f.CollectWater(list);
            foreach (var patch in list)
            {
                if (SurfaceOver(patch, x, z) is not { } s) continue;
                if (s <= surfaceY) continue;
                surfaceY = s;
                found = true;
                // Width and slope come from the patch with the highest surface; on a tie, the
                // earlier patch is kept.
                halfWidth = patch.Radius;
                float dx = patch.Bx - patch.Ax, dz = patch.Bz - patch.Az;
                float run = MathF.Sqrt(dx * dx + dz * dz);
                // Patches shorter than 0.01 report slope 0 rather than dividing by a near-zero
                // run.
                slope = run > 0.01f ? MathF.Abs(patch.SurfaceA - patch.SurfaceB) / run : 0f;
            }
        }
        return found;
    }

    private static float? SurfaceOver(WaterPatch patch, float x, float z)
    {
        float dx = patch.Bx - patch.Ax, dz = patch.Bz - patch.Az;
        float lenSq = dx * dx + dz * dz;
        // Project onto the segment and clamp t to [0,1]; a degenerate segment counts as point A.
        // Example: A(0,0), B(10,0), query (4,3) gives t = 0.4 and offset distance 3.
        float t = lenSq > 0.0001f
            ? Math.Clamp(((x - patch.Ax) * dx + (z - patch.Az) * dz) / lenSq, 0f, 1f)
            : 0f;
        float ox = patch.Ax + dx * t - x;
        float oz = patch.Az + dz * t - z;
        // The reach is taken in the direction from the nearest segment point toward the query.
        float reach = patch.RadiusToward(-ox, -oz);
        if (ox * ox + oz * oz > reach * reach) return null;
        return patch.SurfaceA + (patch.SurfaceB - patch.SurfaceA) * t;
    }
}
