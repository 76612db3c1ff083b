using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// `Zalteno --slopecheck` measures how steep the actual terrain is, so walkability is decided by numbers and not by walking around and looking.
/// It walks the same `TerrainField` the world is built from, with its mountain bumps on, because that is what the player climbs. Two questions.
/// How much of the land is steep at all; and how steep a cliff actually is in degrees, since noise that says "smooth" to the eye can still be
/// more than the body can climb.
/// </summary>
public static class SlopeCheck
{
    /// <summary>Sample spacing in metres.</summary>
    private const float Step = 16f;

    /// <summary>Central-difference reach for the gradient, so adjacent samples do not just re-read their own noise.</summary>
    private const float Reach = 3f;

    /// <summary>
    /// Returns false when the flag is absent so normal startup goes on; true means quit with
    /// exitCode.
    /// </summary>
    public static bool TryRun(string[] args, int seed, out int exitCode)
    {
        exitCode = 0;
        if (!args.Contains("--slopecheck")) return false;
        exitCode = Run(seed);
        return true;
    }

    /// <summary>Upper bounds of the slope bands, degrees, closing at 90 for anything the loop misses.</summary>
    private static readonly float[] Bands = [10f, 20f, 30f, 40f, 50f, 60f, 90f];

    private sealed class Tally
    {
        public readonly string Name;
        public readonly long[] Count;
        public long Total;
        public float Worst;

        public Tally(string name)
        {
            Name = name;
            Count = new long[Bands.Length];
        }

        public void Add(float degrees)
        {
            // Picks the first band whose bound is above the slope. The last band takes everything
            // left, including exactly 90. For example, 25 degrees lands in band 2 (<30).
            var band = 0;
            while (band < Bands.Length - 1 && degrees >= Bands[band]) band++;
            Count[band]++;
            Total++;
            Worst = MathF.Max(Worst, degrees);
        }

        /// <summary>
        /// One column per band, as a share of the row's samples, then the share at 30 degrees or more, the worst slope and the sample count.
        /// </summary>
        public string Line()
        {
            if (Total == 0) return $"  {Name,-22} (no land)";
            var bands = string.Join(" ", Count.Select(c => $"{100.0 * c / Total,5:0.0}%"));
            // Skipping the <10, <20 and <30 bands sums every band from 30 degrees up.
            var beyond30 = Count.Skip(3).Sum() * 100.0 / Total;
            return $"  {Name,-22} {bands}   >=30deg {beyond30,5:0.0}%   worst {Worst,4:0}deg   ({Total / 1000.0:0}k samples)";
        }
    }

    private static int Run(int seed)
    {
        var preset = WorldPreset.Resolve(LaunchOptions.Preset);
        // Mountains on, steep fold on: the terrain the player actually stands on.
        var terrain = new TerrainField(new WorldSeed(seed), preset, true, true);

        // The same footprint `World.HeightCache` builds, so the numbers cover the ground a walk can reach.
        var half = preset.WorldRadius * 0.75f;

        // One row for the whole land, then rows by height, then one per continent. The continent is judged by where the sample sits.
        var total = new Tally("all land");
        var below60 = new Tally("below 60 m");
        var to200 = new Tally("60 to 200 m");
        var to500 = new Tally("200 to 500 m");
        var above500 = new Tally("above 500 m");
        var nearCoast = new Tally("coast to 25 m");

        var slopes = new List<float>();

        // With no continents the list stays empty. The per-sample lookup below is guarded by the
        // same null check.
        var byContinent = terrain.Continents == null
            ? new List<Tally>()
            : terrain.Continents.Layout.Continents.Select(c => new Tally(c.Name)).ToList();

        float ValueAt(double pctile)
        {
            if (slopes.Count == 0) return 0f;
            // Nearest rank on the sorted list, clamped so 1.0 stays in range. With 200 samples,
            // p95 reads index 190.
            return slopes[(int)Math.Min(slopes.Count - 1, pctile * slopes.Count)];
        }

        var cliffs = 0L;
        // The grid runs from -half inclusive to half exclusive, every 16 m on both axes.
        for (var z = -half; z < half; z += Step)
        for (var x = -half; x < half; x += Step)
        {
            var height = terrain.BaseHeight(x, z);
            // Samples under 3 m are left out of every row and out of the percentiles.
            if (height < 3f) continue; // ocean floor has no walkable surface

            // Central differences over `Reach` on each axis: the tilt of the ground around the point, which is what a body walking across it meets.
            float RiseOver(float dx, float dz) => (terrain.BaseHeight(x + dx, z + dz) - terrain.BaseHeight(x - dx, z - dz)) / (2f * Reach);
            // With Reach 3 each difference spans 6 m of ground.
            var gx = RiseOver(Reach, 0f);
            var gz = RiseOver(0f, Reach);

            // The angle is the arctangent of the gradient's length, so a rise of 1 per metre reads
            // 45 degrees.
            var slope = Mathf.RadToDeg(MathF.Atan(MathF.Sqrt(gx * gx + gz * gz)));
            total.Add(slope);
            if (terrain.Continents != null)
            {
                // This relies on Nearest returning an element of the same Continents list. An
                // index of -1 would throw.
                var index = terrain.Continents.Layout.Continents.ToList().IndexOf(terrain.Continents.Nearest(x, z));
                byContinent[index].Add(slope);
            }

            // Every so often a cliff is printed with the heights across it, so its shape can be read off.
            if (slope >= 75f && ++cliffs % 1500L == 1L)
            {
                // The pre-increment makes the first cliff count 1, so the 1st, 1501st, 3001st and
                // so on are printed.
                var profile = new StringBuilder();
                // Eleven heights from x-30 to x+30, one every 6 m.
                for (var s = -30f; s <= 30f; s += 6f) profile.Append($"{terrain.BaseHeight(x + s, z):0} ");
                GD.Print($"[slopecheck] cliff {slope:0}deg at ({x:0}, {z:0}) h {height:0} c {terrain.Continentalness(x, z):0.00}; heights along x -30..30: {profile}");
            }

            slopes.Add(slope);
            // The coast row overlaps the height rows. A sample at 3 to 25 m counts here and in
            // "below 60 m".
            if (height < 25f) nearCoast.Add(slope);
            (height < 60f ? below60 : height < 200f ? to200 : height < 500f ? to500 : above500).Add(slope);
        }

        // ValueAt assumes sorted slopes, so this must come before the percentile line.
        slopes.Sort();
        GD.Print($"[slopecheck] preset {preset.Id}, seed {seed}, {Step:0} m grid, gradient over {2f * Reach:0} m. " +
                 $"Share of land samples by slope: <10 <20 <30 <40 <50 <60 >=60 degrees");
        foreach (var tally in new[] { total, nearCoast, below60, to200, to500, above500 })
            GD.Print("[slopecheck]" + tally.Line());
        foreach (var tally in byContinent)
            GD.Print("[slopecheck]" + tally.Line());

        GD.Print($"[slopecheck] slope percentiles of all land: median {ValueAt(0.50):0} p75 {ValueAt(0.75):0} p90 {ValueAt(0.90):0} p95 {ValueAt(0.95):0} p99 {ValueAt(0.99):0} degrees");
        return 0;
    }
}
