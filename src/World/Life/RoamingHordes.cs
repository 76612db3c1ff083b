using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.World.Life;

/// <summary>One roaming herd: a shuttle marching a road back and forth.</summary>
/// <param name="Road">Index into the world's road list.</param>
/// <param name="Phase">Where it stands at day zero, in metres along its round trip.</param>
/// <param name="Size">How many beasts it fields in an encounter (8–20).</param>
public readonly record struct RoamingHorde(int Id, int Road, float Phase, int Size);

/// <summary>The roving clock — migration along the old roads. A few herds are
/// folded out of the world's road network; each shuttles its road at a fixed
/// pace, so a player who lingers on one is REVISITED rather than sampling a
/// fresh seeded lottery per visit. Pure data.</summary>
public static class RoamingHordes
{
    /// <summary>How fast they walk. Round trip = 2 × road length.</summary>
    public const float MetresPerDay = 3000f;

    /// <summary>Within this radius the herd's weight lands.</summary>
    public const float Reach = 400f;

    /// <summary>The herd's weight at point-blank.</summary>
    public const float Weight = 2.5f;

    /// <summary>One herd per this many roads.</summary>
    private const int RoadsPerHorde = 4;

    /// <summary>
    /// XORed into the seed to keep herd hashes apart from other uses of the same seed.
    /// </summary>
    private const int Salt = 0x40DE;

    /// <summary>Fold the world's herds out of its seed and road network — pure,
    /// so the renderer's parade and the pressure read always agree. Roads are
    /// picked by hash, so two herds may share one; at most six herds.</summary>
    public static List<RoamingHorde> Of(int seed, IReadOnlyList<Road> roads)
    {
        var herds = new List<RoamingHorde>();
        // No roads means no herds, which also keeps the modulo below off zero.
        if (roads.Count == 0) return herds;
        // MathF.Round rounds halves to even: 10 roads give 2.5 → 2, and 6 roads give 1.5 → 2. Any
        // non-empty road list yields 1 to 6 herds.
        int wanted = Math.Clamp((int)MathF.Round(roads.Count / (float)RoadsPerHorde), 1, 6);
        for (int i = 0; i < wanted; i++)
        {
            // Sub-keys 0, 1 and 2 give each herd independent road, phase and size draws.
            int road = (int)(WorldSeed.Hash(seed ^ Salt, i, 0, 0) % (uint)roads.Count);
            // A zero-length road still gets a 2 m trip, so the modulo in PositionOf stays defined.
            float trip = 2f * Math.Max(1f, roads[road].Length);
            float phase = WorldSeed.ToUnit(WorldSeed.Hash(seed ^ Salt, i, 1, 0)) * trip;
            // 8–20 beasts, seeded per herd.
            int size = 8 + WorldSeed.ToRange(WorldSeed.Hash(seed ^ Salt, i, 2, 0), 13);
            herds.Add(new RoamingHorde(i, road, phase, size));
        }
        return herds;
    }

    /// <summary>Where a herd stands at a point in game seconds; negative
    /// times count as zero.</summary>
    public static Vector2 PositionOf(RoamingHorde horde, IReadOnlyList<Road> roads, double inGameSeconds)
    {
        Road road = roads[horde.Road];
        float length = Math.Max(1f, road.Length);
        // Seconds divided by 86,400 give days: half a day (43,200 s) adds 1,500 m.
        float travelled = (float)((horde.Phase + Math.Max(0, inGameSeconds) / 86400.0 * MetresPerDay)
                                  % (2.0 * length));
        // There and back along the road's nodes.
        float along = travelled <= length ? travelled : 2f * length - travelled;
        return PointAlong(road, along);
    }

    /// <summary>The point at <paramref name="along"/> metres along a road,
    /// interpolating between its nodes (which carry their running lengths).</summary>
    public static Vector2 PointAlong(Road road, float along)
    {
        RoadNode[] nodes = road.Nodes;
        if (nodes.Length == 0) return Vector2.Zero;
        for (int i = 0; i + 1 < nodes.Length; i++)
        {
            if (along <= nodes[i + 1].Along)
            {
                float segment = nodes[i + 1].Along - nodes[i].Along;
                // Duplicate nodes give a zero-length segment; t falls to 0 instead of dividing by
                // zero.
                float t = segment > 0f ? (along - nodes[i].Along) / segment : 0f;
                return new Vector2(Mathf.Lerp(nodes[i].X, nodes[i + 1].X, t),
                                   Mathf.Lerp(nodes[i].Z, nodes[i + 1].Z, t));
            }
        }
        // Past the last node's running length, or with a single node, the herd stands on the last
        // node.
        return new Vector2(nodes[^1].X, nodes[^1].Z);
    }

    /// <summary>Total herd weight at a point — the sum over every herd walking
    /// within reach right now. <paramref name="share"/> scales each herd's
    /// weight by the caller's own bookkeeping.</summary>
    public static float WeightAt(IReadOnlyList<RoamingHorde> hordes, IReadOnlyList<Road> roads,
                                 Vector2 at, double inGameSeconds,
                                 Func<RoamingHorde, float>? share = null)
    {
        float weight = 0f;
        foreach (RoamingHorde horde in hordes)
        {
            float d = (float)PositionOf(horde, roads, inGameSeconds).DistanceTo(at);
            // Weight falls off linearly: at 100 m a herd adds 2.5 × 0.75 = 1.875, and at 400 m or
            // beyond it adds nothing. With no share function, each herd counts in full.
            if (d < Reach)
                weight += Weight * (1f - d / Reach) * (share?.Invoke(horde) ?? 1f);
        }
        return weight;
    }
}
