using System;
using System.Collections.Generic;

namespace Zalteno.Core.World.Gen.Features;

/// <summary>One point on a river's centerline, with its bed height, water level and half-width.</summary>
public readonly record struct RiverNode(float X, float Z, float BedY, float WaterY, float HalfWidth);

/// <summary>
/// A channel trenched through the basin, with water lying at its own surface level. The channel is a
/// polyline through the river's nodes; the nearest point on any of its segments decides both how far off
/// the centerline the ground is (to width the bank) and — interpolated along that segment — the bed depth
/// and water level at that point, so the surface does not jump between nodes at different depths.
/// </summary>
public sealed class RiverFeature : TerrainFeature
{
    public const float MaxReach = 21f;

    // How wide the visible bank is, as a multiple of the channel's own half-width.
    private const float BankSpread = 1.4f;
    private const float MinBankWidth = 3f;
    private const float MaxBankWidth = 9f;

    // How far above water level the carved bank stands.
    private const float LipRise = 0.35f;

    /// <summary>
    /// The share of the rise from bed to bank lip that lies under water, square-rooted; 1 when the lip
    /// does not stand above the bed.
    /// </summary>
    private static float WaterlineFraction(float bedY, float waterY)
    {
        // The carved channel rises as bed + (lip − bed)·t², so it crosses the water level at t =
        // sqrt((water − bed)/rise), which is the returned value. With bed 0 and water 1, rise is
        // 1.35 and the fraction about 0.86.
        var rise = waterY + LipRise - bedY;
        if (rise <= 0f) return 1f;
        return MathF.Sqrt((waterY - bedY) / rise);
    }

    private readonly RiverNode[] _nodes;

    /// <summary>
    /// Inclusive range of segment indices this feature emits water for. Carving and distances still
    /// scan every node, so pieces of one chain agree where they meet.
    /// </summary>
    private readonly int _ownedFrom;
    private readonly int _ownedTo;

    private readonly long _run;

    /// <summary>
    /// Offset added to each collected patch's local index, so a feature built for part of a chain numbers
    /// its pieces the same way the whole chain does.
    /// </summary>
    private readonly int _indexBase;

    private readonly (float minX, float minZ, float maxX, float maxZ) _bounds;

    /// <summary>How far past the channel's half-width the water footprint fades out.</summary>
    private const float ShoreWidth = 1.6f;

    public RiverFeature(RiverNode[] nodes, int ownedFrom, int ownedTo, long run, int indexBase = 0)
    {
        _indexBase = indexBase;
        _nodes = nodes;
        _ownedFrom = ownedFrom;
        _ownedTo = ownedTo;
        _run = run;

        // With no nodes the box stays inverted, minimum above maximum.
        var minX = float.MaxValue;
        var minZ = float.MaxValue;
        var maxX = float.MinValue;
        var maxZ = float.MinValue;
        foreach (var node in nodes)
        {
            // Each node claims its half-width plus a fixed margin.
            var half = node.HalfWidth + 9f;
            minX = Math.Min(minX, node.X - half);
            minZ = Math.Min(minZ, node.Z - half);
            maxX = Math.Max(maxX, node.X + half);
            maxZ = Math.Max(maxZ, node.Z + half);
        }

        _bounds = (minX, minZ, maxX, maxZ);
    }

    public override (float X0, float Z0, float X1, float Z1) Bounds => _bounds;
    public override bool IsCarving => true;

    public override bool Evaluate(float x, float z, float baseHeight, out float surface, out float influence)
    {
        surface = 0f;
        influence = 0f;

        // Fails only with fewer than two nodes, when there is no segment.
        if (!Nearest(x, z, out var distance, out var bedY, out var waterY, out var halfWidth))
            return false;

        var waterSurface = waterY + LipRise;

        if (distance <= halfWidth)
        {
            var t = distance / halfWidth;
            // Parabolic cross-section from the bed at the centreline up to the lip at the edge.
            // With bed 0, water 1 and t = 0.5, the height is 1.35 × 0.25 ≈ 0.34.
            surface = TerrainNoise.Lerp(bedY, waterSurface, t * t);
            // Inside the channel only the fade toward the sea limits it.
            influence = IntoTheSea(baseHeight);
            return influence > 0f;
        }

        // Half-width 4 gives 5.6. Half-width 1 gives 1.4, raised to 3. Half-width 10 gives 14, cut
        // to 9.
        var bank = Math.Clamp(halfWidth * BankSpread, MinBankWidth, MaxBankWidth);
        if (distance >= halfWidth + bank) return false;

        // Outside the channel the ground is held at lip height, fading out across the bank.
        surface = waterSurface;
        influence = (1f - TerrainNoise.SmoothStep(halfWidth, halfWidth + bank, distance))
                    * IntoTheSea(baseHeight);
        return influence > 0f;
    }

    public override float WaterDistance(float x, float z)
    {
        // Distance past the channel's half-width plus a fixed margin; zero inside it.
        if (!Nearest(x, z, out var distance, out _, out _, out var halfWidth))
            return float.MaxValue;

        return MathF.Max(0f, distance - halfWidth - 9f);
    }

    // Full strength where the base ground is at or above -0.2, none at or below -1.8, so a channel fades
    // out as it runs into the sea.
    private static float IntoTheSea(float baseHeight) => TerrainNoise.SmoothStep(-1.8f, -0.2f, baseHeight);

      public override float WaterBed(float x, float z)
      {
          // Reaches just past the channel's own half-width.
          if (!Nearest(x, z, out var distance, out _, out _, out var halfWidth))
              return 0f;

          return 1f - TerrainNoise.SmoothStep(halfWidth * 0.8f, halfWidth + ShoreWidth, distance);
      }

    public override void CollectWater(List<WaterPatch> into)
    {
        // One patch per segment, only over this feature's owned span of nodes.
        for (var i = _ownedFrom; i <= _ownedTo && i + 1 < _nodes.Length; i++)
        {
            var a = _nodes[i];
            var b = _nodes[i + 1];

            var bedY = MathF.Min(a.BedY, b.BedY);
            var waterY = MathF.Min(a.WaterY, b.WaterY);

            // Width across the ribbon is fixed at the average of the two nodes, scaled by the average of
            // their waterline fractions.
            var fraction = (WaterlineFraction(a.BedY, a.WaterY) + WaterlineFraction(b.BedY, b.WaterY)) * 0.5f;

            // This is the ribbon's half-width, cut to where the carved profile meets the water.
            // Half-widths 3 and 5 with fractions 0.86 and 0.9 give 4 × 0.88 = 3.52.
            var rise = (a.HalfWidth + b.HalfWidth) * 0.5f * fraction;

            // Seed (run) distinguishes this river's own bed noise from every other river in the world.
            into.Add(new WaterPatch(a.X, a.Z, b.X, b.Z, rise, a.WaterY, b.WaterY,
                Depth: waterY - bedY + 0.5f,
                Run: _run, _indexBase + i, null));
        }
    }

    private bool Nearest(float x, float z,
        out float distance, out float bedY, out float waterY, out float halfWidth)
    {
        distance = float.MaxValue;
        bedY = 0f;
        waterY = 0f;
        halfWidth = 0f;

        for (var i = 0; i < _nodes.Length - 1; i++)
        {
            var a = _nodes[i];
            var b = _nodes[i + 1];

            var dx = b.X - a.X;
            var dz = b.Z - a.Z;
            // Along each axis, every point of the segment is at least this far from the query.
            // When that already reaches the best distance, the segment cannot win.
            if (MathF.Abs(x - a.X) - MathF.Abs(dx) >= distance ||
                MathF.Abs(z - a.Z) - MathF.Abs(dz) >= distance)
                continue;

            var lengthSquared = dx * dx + dz * dz;
            var t = 0f;
            if (lengthSquared > 0f)
            {
                t = ((x - a.X) * dx + (z - a.Z) * dz) / lengthSquared;
                // t is clamped to the segment ends. A zero-length segment keeps t = 0 and measures
                // from a.
                t = t < 0f ? 0f : t > 1f ? 1f : t;
            }

            // Nearest point on this segment, not just its nearer end: the distance from a true segment at
            // its middle can be up to half the segment length less than the distance to either endpoint.
            var nearX = a.X + dx * t;
            var nearZ = a.Z + dz * t;
            var ox = x - nearX;
            var oz = z - nearZ;
            var d = MathF.Sqrt(ox * ox + oz * oz);

            // The comparison is strict, so on a tie the earlier segment is kept. At a shared node
            // both segments give the same values.
            if (d < distance)
            {
                distance = d;
                bedY = TerrainNoise.Lerp(a.BedY, b.BedY, t);
                waterY = TerrainNoise.Lerp(a.WaterY, b.WaterY, t);
                halfWidth = TerrainNoise.Lerp(a.HalfWidth, b.HalfWidth, t);
            }
        }

        return distance < float.MaxValue;
    }
}
