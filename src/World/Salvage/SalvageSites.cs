using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;

namespace Zalteno.Core.World.Salvage;

/// <summary>
/// Where a landmark's salvage piles go, how many there are, and how long a taken pile stays gone.
/// </summary>
/// <remarks>
/// Everything here is derived from the landmark alone and looks at no scene tree: ids come from the
/// site's centre and the pile's index, not from a counter, and what a pile breaks open into is rolled
/// later, when it is struck, by <see cref="SalvageLoot"/>.
/// </remarks>
public static class SalvageSites
{
    public const double RespawnDays = 6d;

    public const float PileHealth = 24f;

    public const float StrikeRange = 4.5f;

    /// <summary>Piles scattered at a site, by size: a settlement is worth combing, a camp is not.</summary>
    private static int PilesFor(LandmarkKind kind) => kind switch
    {
        LandmarkKind.Settlement => 4,
        LandmarkKind.Outpost => 3,
        _ => 1,
    };

    /// <summary>
    /// What a site offers, one per pile and derived from nothing but the generator's own inputs.
    /// Appends to <paramref name="into"/> so a region's rebuild keeps one list and its capacity.
    /// </summary>
    /// <remarks>
    /// Positioned around the centre, never on it: between 15% and half of the site's radius out.
    /// </remarks>
    public static void PilesOf(LandmarkFeature landmark, Func<float, float, float> heightAt,
                               List<SalvagePlacement> into)
    {
        var (x, z) = landmark.Centre;
        // Rounded the same way as SalvageId.From, so a site's layout and its ids both follow from
        // the same centre.
        int salt = (int)WorldSeed.Mix((uint)Mathf.RoundToInt(x), (uint)Mathf.RoundToInt(z));
        int count = PilesFor(landmark.Kind);

        for (int i = 0; i < count; i++)
        {
            // A separate hash per pile and per property, so each value is independent and the same
            // for a given centre.
            uint hAngle = WorldSeed.Hash(salt, i, 0), hDist = WorldSeed.Hash(salt, i, 1);
            uint hYaw = WorldSeed.Hash(salt, i, 2), hYield = WorldSeed.Hash(salt, i, 3);

            // Between the middle and the footprint's edge: a site is walked THROUGH to get what is in it.
            float angle = (float)(WorldSeed.ToUnit(hAngle) * Math.PI * 2);
            // For a site of radius 40 this is 6 to 20 out from the centre.
            float dist = WorldSeed.ToRange(hDist, 0.15f, 0.5f) * landmark.Radius;
            float px = x + Mathf.Cos(angle) * dist;
            float pz = z + Mathf.Sin(angle) * dist;

            into.Add(new SalvagePlacement(
                Id: SalvageId.From(x, z, i),
                Position: new Vector3(px, heightAt(px, pz), pz),
                Yaw: (float)(WorldSeed.ToUnit(hYaw) * Math.PI * 2),
                Yield: 2 + WorldSeed.ToRange(hYield, 3),
                Kind: landmark.Kind));
        }
    }

    /// <summary>
    /// What a player standing at (<paramref name="x"/>, <paramref name="z"/>) can reach, from whatever
    /// is loaded around them. <see cref="PilesOf"/> derives everything out of the landmark, so a query
    /// over a loaded field reproduces what the burst would have built — ids included.
    /// </summary>
    /// <remarks>
    /// Distance is measured to the pile itself: only piles within <paramref name="radius"/> of the point
    /// are kept.
    /// </remarks>
    public static void Near(TerrainField field, float x, float z, float radius,
                            Func<float, float, float> heightAt, List<SalvagePlacement> into)
    {
        // Squared distances are compared to avoid a square root per pile.
        float r2 = radius * radius;
        foreach (var feature in field.Features.Enumerate(x, z, radius))
        {
            if (feature is not LandmarkFeature landmark) continue;

            // Filter only the piles this landmark just appended. Entries already in the caller's
            // list are left alone.
            int from = into.Count;
            PilesOf(landmark, heightAt, into);
            // Walks backwards so RemoveAt does not shift entries not yet checked.
            for (int i = into.Count - 1; i >= from; i--)
            {
                float dx = (float)(into[i].Position.X - x), dz = (float)(into[i].Position.Z - z);
                if (dx * dx + dz * dz > r2) into.RemoveAt(i);
            }
        }
    }
}
