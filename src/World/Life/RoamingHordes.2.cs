/*
 * Places a handful of hordes on the world's roads from the seed, so the same seed and roads always
 * give the same hordes. Of picks each horde's road, start phase and size. PositionOf moves a horde
 * out and back along its road as in-game time passes. WeightAt adds up a distance falloff from
 * every horde near a point. The roads list given to Of must be passed unchanged to the later
 * calls, because a horde keeps only an index into it.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.World.Life;
/// <summary>
/// Road is an index into the roads list, and Phase is a start offset in metres within the
/// out-and-back cycle.
/// </summary>
public readonly record struct RoamingHorde(int Id, int Road, float Phase, int Size);

public static class RoamingHordes
{
    public const float MetresPerDay = 3000f;
    public const float Reach = 400f;
    public const float Weight = 2.5f;

    // One horde per this many roads.
    private const int RoadsPerHorde = 4;

    // Salt keeps these picks independent of every other seed domain.
    private const int Salt = 0x40DE;

    public static List<RoamingHorde> Of(int seed, IReadOnlyList<Road> roads)
    {
        var hordes = new List<RoamingHorde>();
        if (roads.Count == 0)
        {
            return hordes;
        }

        // Gives about one horde per four roads, kept within 1..6, and MathF.Round rounds halves to
        // even: 10 roads give 2.5, which rounds to 2, and 30 roads give 7.5, which rounds to 8 and
        // is clamped to 6.
        var count = Math.Clamp((int)MathF.Round(roads.Count / (float)RoadsPerHorde), 1, 6);
        for (var i = 0; i < count; i++)
        {
            // Each horde index uses hash slots 0, 1 and 2 for road, phase and size, and two hordes
            // may land on the same road.
            var road = (int)(WorldSeed.Hash(seed ^ Salt, i, 0) % (uint)roads.Count);
            // The phase spans a full out-and-back trip, twice the road length.
            var cycle = 2f * Math.Max(1f, roads[road].Length);
            var phase = WorldSeed.ToUnit(WorldSeed.Hash(seed ^ Salt, i, 1)) * cycle;
            var size = 8 + WorldSeed.ToRange(WorldSeed.Hash(seed ^ Salt, i, 2), 13); // [8, 20]
            hordes.Add(new RoamingHorde(i, road, phase, size));
        }

        return hordes;
    }

    // Out along the road and back, so nothing walks off the chart.
    public static Vector2 PositionOf(RoamingHorde horde, IReadOnlyList<Road> roads, double inGameSeconds)
    {
        var road = roads[horde.Road];
        var cycle = Math.Max(1f, road.Length);
        // A horde covers 3000 m per 86400 s day, and negative time counts as 0. With length 1000
        // and phase 500, a third of a day gives 1500, so it has passed the end and folds back to
        // 500.
        var along = (float)((horde.Phase + (Math.Max(0d, inGameSeconds) / 86400d * MetresPerDay)) % (2d * cycle));
        if (along > cycle)
        {
            along = (2f * cycle) - along;
        }

        return PointAlong(road, along);
    }

    public static Vector2 PointAlong(Road road, float along)
    {
        // Nodes are read in order of Along, and the position is interpolated linearly between the
        // two nodes around it.
        var nodes = road.Nodes;
        if (nodes.Length == 0)
        {
            return Vector2.Zero;
        }

        for (var i = 0; i + 1 < nodes.Length; i++)
        {
            if (along <= nodes[i + 1].Along)
            {
                var span = nodes[i + 1].Along - nodes[i].Along;
                // A zero-length span returns the earlier node, and a point past the last node
                // returns that last node.
                var weight = span > 0f ? (along - nodes[i].Along) / span : 0f;
                return new Vector2(Mathf.Lerp(nodes[i].X, nodes[i + 1].X, weight), Mathf.Lerp(nodes[i].Z, nodes[i + 1].Z, weight));
            }
        }

        return new Vector2(nodes[nodes.Length - 1].X, nodes[nodes.Length - 1].Z);
    }

    public static float WeightAt(
        IReadOnlyList<RoamingHorde> hordes,
        IReadOnlyList<Road> roads,
        Vector2 at,
        double inGameSeconds,
        Func<RoamingHorde, float> share = null)
    {
        // Each horde within Reach adds Weight falling to 0 at 400 m: at 100 m it adds
        // 2.5×0.75=1.875. The optional share scales each horde's part and defaults to 1.
        var total = 0f;
        foreach (var horde in hordes)
        {
            var distance = PositionOf(horde, roads, inGameSeconds).DistanceTo(at);
            if (distance < Reach)
            {
                total += Weight * (1f - (distance / Reach)) * (share?.Invoke(horde) ?? 1f);
            }
        }

        return total;
    }
}
