using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.Debug.Checks;

// --monolithcheck
//
// What the nav plane has to be given, to learn that every monolith is reachable:
//
//   * monoliths found, versus outposts found, versus pads found — the yield of the gate
//   * the outposts that stand high enough for the gate, which is 38 metres
//   * the nearest-neighbour spacing between the survivors
//   * the heights, because these have to be walked to and the avatar cannot swim
//
// No Node, no scene tree.
public static class MonolithChecks
{
    // Twelve-kilometre radius.
    private const float Survey = 12000f;

    /// <summary>
    /// --berrycheck is tested first, so if both flags are given only the berry check runs. With
    /// neither flag this returns false and leaves exitCode at 0.
    /// </summary>
    public static bool TryRun(string[] args, int seed, out int exitCode)
    {
        exitCode = 0;

        if (Array.Exists(args, a => a == "--berrycheck"))
        {
            exitCode = Berries(seed);
            return true;
        }

        if (!Array.Exists(args, a => a == "--monolithcheck")) return false;

        exitCode = Run(seed);
        return true;
    }

    // --berrycheck
    //
    // The bush placement, measured the way --monolithcheck measures the monolith gate:
    // every berry within 1.2 km of this seed, how many of them, on which biome, what they
    // are worth. The question the check answers is whether an endless food source can
    // exist here, and whether it can exist anywhere near where someone looked for it.
    private static int Berries(int seed)
    {
        WorldPreset preset = WorldPreset.Resolve(LaunchOptions.Preset);
        var terrain = new TerrainField(new WorldSeed(seed), preset);

        const float radius = 1200f;
        var found = new List<BerryPlacement>();
        // Near fills the caller's list. It is fresh and empty here, so found.Count is the count
        // for this disc alone.
        BerryBushes.Near(terrain, 0f, 0f, radius, found);

        // The dry fraction of the survey disc, on a 20 m sampling grid:
        // the denominator that turns "one per k² km²" into "one per k² km² of land".
        const int n = 120;
        // The dry sample count is kept as a float so the ratio below needs no cast.
        float dry = 0f;
        for (int ix = 0; ix < n; ix++)
            for (int iz = 0; iz < n; iz++)
            {
                // The grid step is 2·1200/120 = 20 m. Samples start at −1200 and stop at +1180,
                // one step short of the far edge; points outside the disc are skipped.
                float x = -radius + ix * 2f * radius / n, z = -radius + iz * 2f * radius / n;
                if (x * x + z * z <= radius * radius && terrain.Height(x, z) > 0f)
                    dry++;
            }
        // The disc area in km². For a 1200 m radius that is π·1.44 ≈ 4.52 km².
        float survey = Mathf.Pi * radius * radius * 1e-6f;
        // About π·120²/4 ≈ 11310 of the 14400 samples fall inside the disc. dry over that count is
        // the land fraction, scaled onto the disc area.
        float drySurvey = survey * (dry / (Mathf.Pi * n * n / 4f));

        GD.Print($"BERRY seed {seed}, survey radius {radius:0} m");
        GD.Print($"BERRY {found.Count} bush(es) over {survey:0.0} km² ({drySurvey:0.0} km² of it land)");
        if (found.Count == 0)
        {
            GD.PrintErr("BERRY none at all — the one renewable food nobody can find.");
            return 1;
        }
        // This is only reached with a non-zero count, so the division is defined. For example, 2.0
        // km² of land and 10 bushes gives 200000 m² per bush.
        GD.Print($"BERRY one per {drySurvey / found.Count * 1_000_000f:0} m² of land");

        // On the coast, say, or on an alluvial plain — one line per biome.
        var byBiome = new Dictionary<BiomeTable.Biome, int>();
        foreach (var bush in found)
        {
            var b = terrain.SurfaceBiome(bush.Position.X, bush.Position.Z);
            // A biome seen for the first time starts from the default 0.
            byBiome[b] = byBiome.GetValueOrDefault(b) + 1;
        }
        foreach (var (biome, count) in byBiome)
            GD.Print($"BERRY   {biome,-12} {count}");

        // Comparing squared lengths gives the same order as comparing lengths, without a square
        // root. The nearest bushes end up first.
        found.Sort((a, b) => a.Position.LengthSquared().CompareTo(b.Position.LengthSquared()));
        // Math.Min keeps this in range when fewer than four bushes were found.
        for (int k = 0; k < Math.Min(4, found.Count); k++)
            GD.Print($"BERRY   nearest {found[k].Id} at {found[k].Position.X:0}, {found[k].Position.Z:0} "
                   + $"worth {BerryBushes.YieldOf(found[k].Id)}");

        return 0;
    }

    private static int Run(int seed)
    {
        WorldPreset preset = WorldPreset.Resolve(LaunchOptions.Preset);
        var terrain = new TerrainField(new WorldSeed(seed), preset);

        // Enumerated, not walked.
        int pads = 0, outposts = 0;
        int outpostsHighEnough = 0, monoliths = 0;
        var heights = new List<float>();
        var placements = new List<MonolithPlacement>();

        foreach (var feature in terrain.Features.Enumerate(0f, 0f, Survey))
        {
            // Only landmark features count as pads; anything else is skipped before it is counted.
            if (feature is not LandmarkFeature pad) continue;
            pads++;

            if (pad.Kind != LandmarkKind.Outpost) continue;
            outposts++;
            // The 38 m gate also appears in the printout below, so the two have to change
            // together.
            if (pad.PadHeight >= 38f) outpostsHighEnough++;

            // Only outposts that TryPlace accepts become monoliths. A rejected outpost still
            // counts in outposts and outpostsHighEnough.
            if (!MonolithSites.TryPlace(pad, terrain.Height, out var placed)) continue;
            monoliths++;
            placements.Add(placed);
            heights.Add(placed.Position.Y);
        }

        GD.Print($"MONOLITH seed {seed}, survey radius {Survey:0} m");
        GD.Print($"MONOLITH pads {pads}, outposts {outposts}, "
               + $"of those high enough ({38f:0} m) {outpostsHighEnough}, "
               + $"monoliths {monoliths}");

        // Returning here guarantees at least one placement for everything below.
        if (monoliths == 0)
        {
            GD.PrintErr("MONOLITH none in the whole world — the gate is too tight to be worth having.");
            return 1;
        }

        // The spacing between neighbours: min, median and max of the distance from each
        // monolith to its nearest one.
        heights.Sort();
        var nearest = new List<float>();
        for (int i = 0; i < placements.Count; i++)
        {
            // With exactly one monolith, best stays at MaxValue and is not added, so nearest can
            // be empty even here.
            float best = float.MaxValue;
            // O(n²) over a few hundred points: this never runs on a frame.
            for (int j = 0; j < placements.Count; j++)
                if (i != j) best = Mathf.Min(best, placements[i].Position.DistanceTo(placements[j].Position));
            if (best < float.MaxValue) nearest.Add(best);
        }
        nearest.Sort();

        if (heights.Count > 0)
            GD.Print($"MONOLITH ground height  min {heights[0]:0.0} m  "
                   + $"median {heights[heights.Count / 2]:0.0} m  "
                   + $"max {heights[^1]:0.0} m");
        if (nearest.Count > 0)
            GD.Print($"MONOLITH nearest neighbour  min {nearest[0] / 1000f:0.00} km  "
                   + $"median {nearest[nearest.Count / 2] / 1000f:0.00} km  "
                   + $"max {nearest[^1] / 1000f:0.00} km");

        // A placed list and its yaw — enough to spot two monoliths half a metre apart,
        // which would mean one pad fielded two.
        foreach (var placed in placements)
            GD.Print($"MONOLITH   {placed.Id} at {placed.Position.X:0}, {placed.Position.Z:0} "
                   + $"(ground {placed.Position.Y:0.0} m, yaw {Mathf.RadToDeg(placed.Yaw):0}°)");

        // The survey area is π·12² ≈ 452.4 km². For example, 30 monoliths gives one per 15.1 km².
        float area = Mathf.Pi * Survey * Survey * 1e-6f;
        GD.Print($"MONOLITH one per {area / monoliths:0.0} km² of surveyed world (sea included)");
        return 0;
    }
}
