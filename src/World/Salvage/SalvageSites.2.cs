using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;

namespace Zalteno.Core.World.Salvage;

/// <summary>
/// Places salvage piles, deterministically, from the seed and the settlement list.
///
/// A pile never enters the save: it exists wherever this class says it does, and the store only remembers which of
/// them have been taken (and when). Because placement is a pure function of (seed, features), every run of the same
/// world puts the same salvage in the same place. A pile's identity is its landmark's world position and its index
/// within that landmark, not a global index, so that a settlement being added later does not shift every id after it.
/// </summary>
public static class SalvageSites
{
    /// <summary>How long a taken pile stays away before it turns up again.</summary>
    public const double RespawnDays = 6.0;

    /// <summary>Health a pile has before it cracks.</summary>
    public const float PileHealth = 24.0f;

    /// <summary>
    /// Piles per landmark: more for a settlement than an outpost, and one for anything else.
    /// </summary>
    private static int PilesFor(LandmarkKind kind) => kind switch
    {
        LandmarkKind.Settlement => 4,
        LandmarkKind.Outpost => 3,
        _ => 1,
    };

    /// <summary>How far off a strike still reaches a pile.</summary>
    public const float StrikeRange = 4.5f;

    /// <summary>
    /// Fills <paramref name="into"/> with every pile of the landmark <paramref name="landmark"/>, deterministically:
    /// the same world, the same piles, in the same place, on every load.
    /// </summary>
    public static void PilesOf(
        LandmarkFeature landmark, Func<float, float, float> heightAt, List<SalvagePlacement> into)
    {
        // Both the blueprint and the pile ids come from the centre alone, so the piles stay put
        // for as long as their landmark's centre does, whatever else the world gains or loses.
        var (cx, cz) = landmark.Centre;
        int n = PilesFor(landmark.Kind);
        // The centre is rounded first, so centres within half a unit of each other, on both axes,
        // share one blueprint and one set of piles.
        int blueprint = (int)WorldSeed.Mix((uint)Mathf.Round(cx), (uint)Mathf.Round(cz));

        for (int i = 0; i < n; i++)
        {
            // Each pile draws four separate hashes, for angle, distance, yaw and the last value,
            // so changing one draw leaves the others where they were.
            uint a = WorldSeed.Hash(blueprint, i, 0);
            uint b = WorldSeed.Hash(blueprint, i, 1);
            uint c = WorldSeed.Hash(blueprint, i, 2);
            uint t = WorldSeed.Hash(blueprint, i, 3);

            float angle = WorldSeed.ToUnit(a) * Mathf.Tau;
            // With a radius of 40, a pile lands between 6 and 20 units from the centre, never on
            // it and never at the rim.
            float distance = WorldSeed.ToRange(b, 0.15f, 0.5f) * landmark.Radius;   // 0.15-0.5 of the radius
            float x = cx + Mathf.Cos(angle) * distance, z = cz + Mathf.Sin(angle) * distance;

            into.Add(new(
                SalvageId.From(cx, cz, i),
                new Vector3(x, heightAt(x, z), z),
                WorldSeed.ToUnit(c) * Mathf.Tau,
                2 + WorldSeed.ToRange(t, 3)));
        }
    }

    /// <summary>
    /// The piles a region should be holding, for the landmarks alone. The caller is expected to filter against
    /// its own store rather than have this class reach into it: placement is pure, removal is a fact about the save.
    /// </summary>
    public static void Near(
        TerrainField field, float x, float z, float radius, Func<float, float, float> heightAt, List<SalvagePlacement> into)
    {
        float r2 = radius * radius;
        foreach (TerrainFeature feature in field.Features.Enumerate(x, z, radius))
        {
            if (feature is not LandmarkFeature landmark)
                continue;

            // Only entries added past this index get filtered, so piles already in the list from
            // earlier landmarks are left alone.
            int from = into.Count;
            PilesOf(landmark, heightAt, into);
            // Walking backwards lets RemoveAt shift later entries without skipping the one that
            // moves into the gap.
            for (int i = into.Count - 1; i >= from; i--)    // drop any outside the request, without a second list
            {
                float dx = into[i].Position.X - x, dz = into[i].Position.Z - z;
                if (dx * dx + dz * dz > r2)
                    into.RemoveAt(i);
            }
        }
    }
}
