using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// How many monoliths a world has and where, by walking the worldgen features exactly as a running world does and then
/// running them through the placement code; the pads it places are the pads the game places, so the count, the spacing
/// and the heights are the shipped game's.
/// <see cref="TryRun"/> carries the self-running checks.
/// </summary>
public static class MonolithChecks
{
    private const float Survey = 12000f;

    public static bool TryRun(string[] args, int seed, out int exitCode)
    {
        exitCode = 0;
        // The berry flag is tested first, so with both flags only the berry check runs.
        if (Array.Exists(args, a => a == "--berrycheck")) { exitCode = Berries(seed);   return true; }
        // False tells the caller that neither check was asked for.
        if (!Array.Exists(args, a => a == "--monolithcheck")) return false;

        exitCode = Run(seed);
        return true;
    }

    //  The berry bush, asked of the generator rather than of a running world: how many there are, and where the biomes put it.
    private static int Berries(int seed)
    {
        WorldPreset     preset = WorldPreset.Resolve(LaunchOptions.Preset);
        TerrainField    terrain = new TerrainField(new WorldSeed(seed), preset, true, true);
        const float     survey = 1200f;
        List<BerryPlacement> found = new();
        BerryBushes.Near(terrain, 0f, 0f, survey, found);

        //  A grid of samples over the survey disc, to tell how much of it is land.
        const int   samples = 120;
        float       landSamples = 0f;
        for (int xi = 0; xi < samples; xi++)
        for (int zi = 0; zi < samples; zi++)
        {
            // Samples are 2·1200/120 = 20 m apart, running from -1200 to 1180, so the +1200 edge
            // is never sampled.
            float x = -survey + (2f * survey) * xi / samples;
            float z = -survey + (2f * survey) * zi / samples;
            if (x * x + z * z > survey * survey) continue;
            // A height above zero is counted as land.
            if (terrain.Height(x, z) > 0f) landSamples++;
        }
        const float areaKmSq = (float)(Math.PI * survey * survey) / 1000000f;
        // About π·120²/4 ≈ 11,310 samples fall inside the disc. The land share is the land samples
        // over that figure, times the 4.52 km² disc.
        float landKmSq = (float)(areaKmSq * (landSamples / (Math.PI * samples * samples / 4.0)));

        GD.Print($"BERRY seed {seed}, survey radius {survey:0} m");
        GD.Print($"BERRY {found.Count} bush(es) over {areaKmSq:0.0} km² ({landKmSq:0.0} km² of it land)");
        if (found.Count == 0)
        {
            GD.PrintErr("BERRY none at all — the one renewable food nobody can find.");
            return 1;
        }

        // For example, 3.0 km² of land and 6 bushes gives one per 500,000 m².
        GD.Print($"BERRY one per {landKmSq / found.Count * 1000000f:0} m² of land");

        //  Which biomes the table handed them to, which is what decides whether a desert world has any.
        var byBiome = new System.Collections.Generic.Dictionary<BiomeTable.Biome, int>();
        foreach (BerryPlacement berry in found)
        {
            BiomeTable.Biome biome = terrain.SurfaceBiome((float)berry.Position.X, (float)berry.Position.Z);
            // A biome's first bush starts from the default of 0.
            byBiome[biome] = byBiome.GetValueOrDefault(biome) + 1;
        }
        foreach ((BiomeTable.Biome biome, int howMany) in byBiome) GD.Print($"BERRY   {biome,-12} {howMany}");

        //  The four nearest, so a single seed's bush is visible rather than only the statistic.
        found.Sort((a, b) => a.Position.LengthSquared().CompareTo(b.Position.LengthSquared()));
        for (int index = 0; index < Math.Min(4, found.Count); index++)
        {
            BerryPlacement berry = found[index];
            GD.Print($"BERRY   nearest {berry.Id} at {berry.Position.X:0}, {berry.Position.Z:0} "
                   + $"worth {BerryBushes.YieldOf(berry.Id)}");
        }

        return 0;
    }

    private static int Run(int seed)
    {
        WorldPreset      preset = WorldPreset.Resolve(LaunchOptions.Preset);
        TerrainField     terrain = new TerrainField(new WorldSeed(seed), preset, true, true);

        List<LandmarkFeature>    pads = new List<LandmarkFeature>();
        List<MonolithPlacement> monoliths = new List<MonolithPlacement>();
        int                      outposts = 0, high = 0;
        // This walks every feature within Survey of the origin, landmark or not. Only outposts go
        // on to placement.
        foreach (TerrainFeature feature in terrain.Features.Enumerate(0f, 0f, Survey))
        {
            if (feature is not LandmarkFeature pad) continue;

            pads.Add(pad);
            if (pad.Kind != LandmarkKind.Outpost) continue;

            outposts++;
            // The 38 m count is only reported. Whether a pad gets a monolith is decided by
            // TryPlace alone.
            if (pad.PadHeight >= 38f) high++;

            if (MonolithSites.TryPlace(pad, terrain.Height, out MonolithPlacement placed)) monoliths.Add(placed);
        }

        GD.Print($"MONOLITH seed {seed}, survey radius {Survey:0} m");
        GD.Print($"MONOLITH pads {pads.Count}, outposts {outposts}, of those high enough (38 m) {high}, monoliths {monoliths.Count}");
        if (monoliths.Count == 0)
        {
            GD.PrintErr("MONOLITH none in the whole world — the gate is too tight to be worth having.");
            return 1;
        }

        //  Distribution: every monolith's own ground height, and its nearest neighbour.
        List<float> heights = new List<float>();
        foreach (MonolithPlacement placement in monoliths) heights.Add((float)placement.Position.Y);
        // After sorting, index 0, Count/2 and ^1 give min, median and max. With an even count the
        // median is the upper of the middle two.
        heights.Sort();

        List<float> nearest = new List<float>();
        for (int index = 0; index < monoliths.Count; index++)
        {
            float best = float.MaxValue;
            for (int other = 0; other < monoliths.Count; other++)
            {
                if (index == other) continue;
                best = Mathf.Min(best, (float)monoliths[index].Position.DistanceTo(monoliths[other].Position));
            }

            // A lone monolith has no neighbour and adds nothing, which leaves the list empty. The
            // print below is guarded for that case.
            if (best < float.MaxValue) nearest.Add(best);
        }
        nearest.Sort();

        GD.Print($"MONOLITH ground height  min {heights[0]:0.0} m  median {heights[heights.Count / 2]:0.0} m  max {heights[^1]:0.0} m");
        if (nearest.Count > 0)
        {
            GD.Print($"MONOLITH nearest neighbour  min {nearest[0] / 1000f:0.00} km  "
                   + $"median {nearest[nearest.Count / 2] / 1000f:0.00} km  max {nearest[^1] / 1000f:0.00} km");
        }

        //  Each by name, so the seed's monoliths can be had again.
        foreach (MonolithPlacement placement in monoliths)
        {
            GD.Print($"MONOLITH   {placement.Id} at {placement.Position.X:0}, {placement.Position.Z:0} "
                   + $"(ground {placement.Position.Y:0.0} m, yaw {Mathf.RadToDeg(placement.Yaw):0}°)");
        }

        //  One per roughly what area, which is the figure the spectacle has to be found over.
        const float surveyedAreaKmSq = (float)(Math.PI * Survey * Survey) / 1000000f;
        GD.Print($"MONOLITH one per {surveyedAreaKmSq / monoliths.Count:0.0} km² of surveyed world (sea included)");
        return 0;
    }
}
