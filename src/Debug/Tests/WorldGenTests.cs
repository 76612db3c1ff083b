/*
 * Registers world-generation checks into a self-test suite and runs each one against freshly built
 * terrain. Most checks build a TerrainField from a WorldSeed and a named WorldPreset, sample it on
 * a square lattice or at seeded random points, and compare fields, samples or counts. The tree
 * checks first find 48 m tiles through TilesWhere, which calls TreeScatter, and then compare the
 * scatter, the per-cell TreeIndex and the impostor cards on the same tiles. Felling is expressed
 * as a TreeLedger passed to those builders. No mutable state is shared between checks, because
 * each builds its own fields, surfaces and overlays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Tests of the deterministic world generation: the same seed is the same world, different
/// seeds are different worlds, every sample is finite and within its preset's range, the
/// derived RNG streams are reproducible, regions follow the progression, and trees and
/// rivers agree with the field they are placed on.
/// </summary>
public static class WorldGenTests
{
    /// <summary>Seeds every cross-seed assertion runs over — including negative ones.</summary>
    private static readonly int[] Seeds = { 0, 1337, -7, 987654321 };

    /// <summary>Registers the world-generation tests into <paramref name="suite"/>.</summary>
    public static void Register(Suite suite)
    {
        // Each entry pairs a label with a parameterless method. The suite decides when the methods
        // run. Registering only adds the checks and builds no terrain.
        suite.Test("same seed generates identical terrain", SameSeedIsIdentical);
        suite.Test("different seeds generate different terrain", DifferentSeedsDiffer);
        suite.Test("heights are finite and within the preset's range", HeightsAreSane);
        suite.Test("sea level splits the world into land and water", WorldHasBothLandAndSea);
        suite.Test("ToUnit spans [0,1) and stays uniform", ToUnitIsUniform);
        suite.Test("ToRange(int) stays inside the count", ToRangeStaysInBounds);
        suite.Test("Derive is stable per channel and differs between channels", DeriveIsStable);
        suite.Test("biome classification is total", BiomeClassificationIsTotal);
        suite.Test("regions are dealt the same every time", RegionsAreStable);
        suite.Test("every world deals the regions the progression needs", RegionsFollowProgression);
        // The suite takes a parameterless delegate, so each of these entries wraps the shared
        // progression check in a lambda that fixes one preset id.
        suite.Test("a continent deals the regions the progression needs",
                   () => FollowsProgression("continent"));
        suite.Test("a nordic world deals the regions the progression needs",
                   () => FollowsProgression("nordic"));
        suite.Test("a scandinavian world deals the regions the progression needs",
                   () => FollowsProgression("scandinavia"));
        suite.Test("new preset keys parse and default to zero", NewPresetKeysDefaultToZero);
        suite.Test("the two-argument continentalness equals the out-parameter form",
                   ContinentalnessAgreesWithSmooth);
        suite.Test("land is not gated on a cliff: bounded relief step",
                   LandIsNotGatedOnACliff);
        suite.Test("other worlds are untouched", OtherWorldsAreUntouched);
        suite.Test("a continent is one mainland ringed by small islands",
                   ContinentIsOneMainland);
        suite.Test("an island grows its region's country", RegionsGrowTheirBiomes);
        suite.Test("tree ids survive being packed", TreeIdsRoundTrip);
        suite.Test("the tree index agrees with the scatter it drives",
                   TreeIndexAgreesWithScatter);
        suite.Test("the tree index finds the tree that is there, and no other",
                   TreeIndexFindsNearest);
        suite.Test("every tree species grows somewhere, in woods and in the open",
                   EverySpeciesGrows);
        suite.Test("a river is one unbroken run of water, across cells", RiverIsOneRun);
        suite.Test("rivers find a way on, and those that cannot fill a tarn",
                   RiversEndInWater);
        suite.Test("a felled cell is left out of the scatter", FelledTreesStayDown);
        suite.Test("a felled cell regrows through its stages to the seed's tree",
                   FelledTreesRegrow);
        suite.Test("every tree cell belongs to exactly one streaming tile",
                   TreeCellsPartitionTiles);
        suite.Test("distant tree cards are the trees the near forest draws",
                   ImpostorsMatchScatter);
        suite.Test("impostor dilation spreads colour and never alpha",
                   ImpostorDilationKeepsAlpha);
        suite.Test("every tree variant fits its impostor card",
                   ImpostorCardsHoldTheTree);
    }

    // ------------------------------------------------------------------
    // Determinism.
    // ------------------------------------------------------------------

    /// <summary>
    /// Same seed → bit-identical terrain. Two freshly built fields must agree at every
    /// point of the lattice.
    /// </summary>
    private static void SameSeedIsIdentical()
    {
        // Archipelago is the preset that the determinism, range and most tree checks build on.
        WorldPreset preset = WorldPreset.Resolve("archipelago");
        foreach (int seedValue in Seeds)
        {
            // Both fields get the same seed value and the same pair of boolean flags. The only way
            // the two can differ is through state that depends on construction order or hidden
            // inputs.
            TerrainField first = new(new WorldSeed(seedValue), preset, true, true);
            TerrainField second = new(new WorldSeed(seedValue), preset, true, true);

            // With 21 steps the lattice is 21 × 21 = 441 points, from −WorldRadius to +WorldRadius
            // on both axes.
            foreach ((float x, float z) in Lattice(preset, steps: 21))
            {
                TerrainSample a = first.Sample(x, z);
                TerrainSample b = second.Sample(x, z);

                // Identical takes no tolerance argument, unlike Near. Any difference in the float
                // counts as a failure, not just a large one.
                Assert.Identical(a.Height, b.Height, $"seed {seedValue} height at ({x:0}, {z:0})");
                Assert.Identical(a.Temperature, b.Temperature,
                    $"seed {seedValue} temperature at ({x:0}, {z:0})");
                Assert.Identical(a.Moisture, b.Moisture, $"seed {seedValue} moisture at ({x:0}, {z:0})");
            }
        }
    }

    /// <summary>Different seeds produce a different world somewhere.</summary>
    private static void DifferentSeedsDiffer()
    {
        WorldPreset preset = WorldPreset.Resolve("archipelago");
        // The two seeds are adjacent integers. A seed mix that barely changed the low bits would
        // show up here as mostly equal heights.
        TerrainField first = new(new WorldSeed(1337), preset, true, true);
        TerrainField second = new(new WorldSeed(1338), preset, true, true);

        // Counts every lattice point and the points whose heights differ, so the pass mark can be
        // a share of the lattice rather than a fixed number.
        int compared = 0;
        int different = 0;
        foreach ((float x, float z) in Lattice(preset, steps: 21))
        {
            compared++;
            // A point counts as changed only when the two heights differ by more than 0.01. Float
            // noise alone does not count.
            if (Mathf.Abs(first.Height(x, z) - second.Height(x, z)) > 0.01f)
            {
                different++;
            }
        }

        // Integer division sets the bar. With 441 points, compared / 2 is 220, so at least 221
        // points must change.
        Assert.True(different > compared / 2,
            $"only {different} of {compared} lattice points changed between seeds 1337 and 1338");
    }

    // ------------------------------------------------------------------
    // Sanity of the field.
    // ------------------------------------------------------------------

    /// <summary>Every sample is finite and inside the preset's documented range.</summary>
    private static void HeightsAreSane()
    {
        WorldPreset preset = WorldPreset.Resolve("archipelago");
        TerrainField field = new(new WorldSeed(1337), preset, true, true);

        // The bounds allow 600 above the preset's mountain height and 200 below its ocean floor.
        // Samples may overshoot the nominal extremes, but only by that much.
        float ceiling = preset.MountainHeight + 600f;
        float floor = preset.OceanFloor - 200f;

        // A 31-step lattice gives 961 points, denser than the determinism checks use.
        foreach ((float x, float z) in Lattice(preset, steps: 31))
        {
            TerrainSample sample = field.Sample(x, z);

            // Finite comes first because a NaN height would otherwise reach InRange, where its
            // comparisons all come out false.
            Assert.Finite(sample.Height, $"height at ({x:0}, {z:0})");
            Assert.InRange(sample.Height, floor, ceiling, $"height at ({x:0}, {z:0})");
            // Temperature is allowed 0.05 past each end of [−1, 1], and moisture 0.05 past each
            // end of [0, 1], as margin for rounding.
            Assert.InRange(sample.Temperature, -1.05f, 1.05f, $"temperature at ({x:0}, {z:0})");
            Assert.InRange(sample.Moisture, -0.05f, 1.05f, $"moisture at ({x:0}, {z:0})");
        }
    }

    /// <summary>
    /// An archipelago needs both land and ocean somewhere on the lattice.
    /// </summary>
    private static void WorldHasBothLandAndSea()
    {
        WorldPreset preset = WorldPreset.Resolve("archipelago");
        TerrainField field = new(new WorldSeed(1337), preset, true, true);

        int land = 0;
        int sea = 0;
        // The 41-step lattice gives 1681 points. A small island or a thin strait has more chances
        // to be hit.
        foreach ((float x, float z) in Lattice(preset, steps: 41))
        {
            // Height zero is the split. A point exactly at 0 counts as land.
            if (field.Height(x, z) >= 0f)
            {
                land++;
            }
            else
            {
                sea++;
            }
        }

        Assert.True(land > 0, "the world is all water");
        Assert.True(sea > 0, "the world is all land");
    }

    // ------------------------------------------------------------------
    // WorldSeed.
    // ------------------------------------------------------------------

    /// <summary>
    /// <see cref="WorldSeed.ToUnit"/> is the conversion higher layers use, so it must stay
    /// in [0,1) and stay uniform: a biased mapping skews every derived parameter.
    /// </summary>
    private static void ToUnitIsUniform()
    {
        // Eight equal buckets over [0, 1) and 20000 draws give 2500 expected per bucket.
        int[] buckets = new int[8];
        const int Draws = 20000;

        for (int i = 0; i < Draws; i++)
        {
            // Hash gets a fixed first input and two inputs that change with i, so every draw comes
            // from a different hash input.
            float unit = WorldSeed.ToUnit(WorldSeed.Hash(4242, i, i * 31));

            // The upper bound of 0.99999 means a draw equal to 1, or within 0.00001 of it, fails.
            Assert.InRange(unit, 0f, 0.99999f, $"ToUnit draw {i}");
            // Multiplying by 8 maps [0, 1) onto buckets 0 to 7, so 0.5 lands in bucket 4. Math.Min
            // keeps a value of exactly 1 from indexing past the array.
            buckets[Math.Min(7, (int)(unit * 8f))]++;
        }

        // With expected at 2500, each bucket must hold between 1500 and 3500 draws. That allows
        // ±40 %.
        int expected = Draws / 8;
        for (int b = 0; b < buckets.Length; b++)
        {
            // A bucket far outside these bounds means the mapping is not uniform.
            Assert.InRange(buckets[b], expected * 0.6f, expected * 1.4f,
                $"ToUnit bucket {b} of {buckets.Length} count");
        }
    }

    /// <summary>
    /// <c>WorldSeed.ToRange</c> stays inside the count it is given, and the float form
    /// stays inside its interval.
    /// </summary>
    private static void ToRangeStaysInBounds()
    {
        // Count 1 admits only 0. Counts 3 and 7 are not powers of two, where a mask-based
        // reduction would go out of range. Count 64 is a power of two.
        foreach (int count in new[] { 1, 2, 3, 7, 64 })
        {
            for (int i = 0; i < 4000; i++)
            {
                // Hash mixes the count in as an input, so each count sees a different stream of
                // 4000 hashes.
                int value = WorldSeed.ToRange(WorldSeed.Hash(99, i, count), count);
                Assert.True(value >= 0 && value < count, $"ToRange({count}) returned {value}");
            }
        }

        for (int i = 0; i < 4000; i++)
        {
            // The float overload takes an interval whose ends straddle zero. Both the sign and the
            // span of the mapping are exercised.
            float value = WorldSeed.ToRange(WorldSeed.Hash(7, i, 3), -5f, 12f);
            Assert.InRange(value, -5f, 12f, "ToRange(float) draw");
        }
    }

    /// <summary>
    /// <see cref="WorldSeed.Derive(string)"/> lets any system gain an RNG stream: stable for
    /// the same seed, distinct between channels, distinct between seeds.
    /// </summary>
    private static void DeriveIsStable()
    {
        WorldSeed seed = new(1337);

        // Two calls with the same channel name on the same seed must return equal values. Derive
        // may not keep per-call state.
        Assert.Equal(seed.Derive("animals"), seed.Derive("animals"), "Derive('animals') is not stable");
        Assert.True(seed.Derive("animals") != seed.Derive("weather"),
            "Derive returns the same value for different channels");
        // Separate WorldSeed instances built from 1337 and 1338 must give different values for one
        // channel. The seed has to feed into Derive.
        Assert.True(new WorldSeed(1337).Derive("animals") != new WorldSeed(1338).Derive("animals"),
            "Derive ignores the seed it was built from");
    }

    /// <summary>
    /// Biome weights are defined everywhere: over a sweep of heights, temperatures and
    /// moistures every weight is finite and non-negative, and they sum to one.
    /// </summary>
    private static void BiomeClassificationIsTotal()
    {
        // The same 15-slot buffer is handed to every Weights call. Its sum is recomputed from
        // scratch after each call.
        float[] weights = new float[15];

        // Heights run from −120 m to 480 m in 60 m bands, temperature from −1 to 1 in eighths, and
        // moisture from 0 to 1 in eighths: 11 × 17 × 9 = 1683 combinations.
        for (int band = -2; band <= 8; band++)
        {
            for (int temp = -8; temp <= 8; temp++)
            {
                for (int moist = 0; moist <= 8; moist++)
                {
                    float height = band * 60f;
                    float temperature = temp / 8f;
                    float moisture = moist / 8f;

                    // Each call passes the fixed value 0 and no jitter. The result depends only on
                    // height, temperature and moisture.
                    BiomeTable.Weights(height, temperature, moisture, 0f, BiomeTable.Jitter.None, weights);

                    float sum = 0f;
                    foreach (float weight in weights)
                    {
                        Assert.Finite(weight,
                            $"biome weight at ({height:0}, {temperature:0.00}, {moisture:0.00})");
                        Assert.True(weight >= 0f,
                            $"negative biome weight at ({height:0}, {temperature:0.00})");
                        sum += weight;
                    }

                    // The weights must sum to 1 within 0.001. A classifier that leaves some
                    // combination with no biome, or counts one twice, fails here.
                    Assert.Near(1f, sum, 0.001f,
                        $"biome weights at ({height:0} m, temp {temperature:0.00}, moist {moisture:0.00}) "
                        + "do not sum to 1");
                }
            }
        }
    }

    // ------------------------------------------------------------------
    // Regions — the climate dimension.
    //
    // The terrain is the stage; the region deals the biomes that may stand on each island.
    // ------------------------------------------------------------------

    /// <summary>
    /// Region dealing is a pure function of the seed: a second field built from the same
    /// seed agrees on every site.
    /// </summary>
    private static void RegionsAreStable()
    {
        WorldPreset preset = WorldPreset.Resolve("archipelago");
        // Region checks build the field with the first flag false, unlike the determinism checks.
        // Only the second flag is set.
        TerrainField first = new(new WorldSeed(2024), preset, false, true);
        TerrainField second = new(new WorldSeed(2024), preset, false, true);

        // The site count is checked first, so the index loop below never walks past the end of the
        // second list.
        Assert.Equal(first.Regions.Sites.Count, second.Regions.Sites.Count, "same island count");
        // Sites are compared by position in the list. Determinism here includes the order in which
        // the sites are listed.
        for (int i = 0; i < first.Regions.Sites.Count; i++)
        {
            Assert.Equal(first.Regions.Sites[i], second.Regions.Sites[i],
                $"island {i} is dealt the same region");
        }

        // And the climate sampled from both agrees.
        for (float x = -6000f; x <= 6000f; x += 1500f)
        {
            // Nine points run along the line z = 0.7x from −6000 to 6000 in steps of 1500. Whole
            // TerrainSample values are compared with Equal, not single fields.
            Assert.Equal(first.Sample(x, x * 0.7f), second.Sample(x, x * 0.7f),
                $"climate at {x:0} agrees");
        }
    }

    /// <summary>
    /// The archipelago keeps the progression: the start is the Heartland, the near isles
    /// hold copper country, and iron and ash country lie past the near isles.
    /// </summary>
    private static void RegionsFollowProgression()
    {
        // Archipelago goes through the same helper as the continent, nordic and scandinavia
        // entries. Every preset is held to the same rules.
        FollowsProgression("archipelago");
    }

    /// <param name="presetId">The world preset to verify.</param>
    private static void FollowsProgression(string presetId)
    {
        // TryResolve reports a missing preset as a failed assertion rather than an exception.
        // Afterwards the preset is dereferenced with the null-forgiving operator.
        Assert.True(WorldPreset.TryResolve(presetId, out WorldPreset? preset),
            $"the {presetId} preset ships");

        // Only sites within 80 % of the world radius are inspected. Sites at the rim of the world
        // do not count for or against the rules.
        float nearRadius = preset!.WorldRadius * 0.8f;

        // Twelve seeds, 1 to 12, must each satisfy every rule on their own.
        for (int seed = 1; seed <= 12; seed++)
        {
            TerrainField field = new(new WorldSeed(seed), preset, false, true);

            bool temperate = false;
            bool stonelands = false;
            bool ashlands = false;

            // KindAt must succeed at the origin and report Heartland. The second out value is
            // discarded.
            Assert.True(field.Regions.KindAt(0f, 0f, out RegionKind at, out _)
                        && at == RegionKind.Heartland,
                $"seed {seed}: the start is the Heartland");

            foreach (RegionField.Site site in field.Regions.Sites)
            {
                // The squared distance is compared with the squared radius, which avoids a square
                // root per site.
                if (site.X * site.X + site.Z * site.Z > nearRadius * nearRadius)
                {
                    continue;
                }

                // The three flags collect across sites with |=, so one matching site is enough to
                // set each flag. Downs and Savanna on the near-isles ring count as copper country.
                temperate |= site.Ring == Frontier.Ring.NearIsles
                          && (site.Kind == RegionKind.Downs || site.Kind == RegionKind.Savanna);

                // Ring comparisons with >= and <= rely on the Ring values being ordered outward.
                // FarIsles and every ring past it count as past the near isles.
                stonelands |= site.Ring >= Frontier.Ring.FarIsles
                           && (site.Kind == RegionKind.Pinewood
                               || site.Kind == RegionKind.Frostlands);

                // Ash country counts only when it is dealt on the far isles or beyond. Every site
                // also gets the negative check that follows: Frostlands, Dunes or Ashlands on the
                // near-isles ring or inside it fails at once.
                ashlands |= site.Ring >= Frontier.Ring.FarIsles
                         && site.Kind == RegionKind.Ashlands;

                // And no far country may be dealt on the near rings.
                Assert.False(site.Ring <= Frontier.Ring.NearIsles
                             && (site.Kind == RegionKind.Frostlands
                                 || site.Kind == RegionKind.Dunes
                                 || site.Kind == RegionKind.Ashlands),
                    $"seed {seed}: {Regions.NameOf(site.Kind)} is not dealt as near as "
                    + Frontier.NameOf(site.Ring));
            }

            // This rule passes trivially when no site in the whole list sits on the near-isles
            // ring. The Any looks at all sites, including those outside the near radius that the
            // loop skipped.
            Assert.True(temperate || !field.Regions.Sites.Any(s => s.Ring == Frontier.Ring.NearIsles),
                $"seed {seed}: the near isles have copper country");
            // Unlike copper country, iron and ash country are required for every seed, with no
            // exemption.
            Assert.True(stonelands, $"seed {seed}: iron country lies past the near isles");
            Assert.True(ashlands, $"seed {seed}: an ash island lies past the near isles");
        }
    }

    // ------------------------------------------------------------------
    // New PresetKeys.
    // ------------------------------------------------------------------

    /// <summary>
    /// The new keys are optional: archipelago sets none of them, so each resolves to 0.
    /// scandinavia sets a nonzero <c>shore_relief</c>.
    /// </summary>
    private static void NewPresetKeysDefaultToZero()
    {
        // Archipelago is the preset expected to leave all three keys unset.
        WorldPreset archipelago = WorldPreset.Resolve("archipelago");

        // Identical against 0 fails on any nonzero default, even a tiny one, which a Near check
        // would let through.
        Assert.Identical(0f, archipelago.FjordReach, "archipelago fjord reach defaults to 0");
        Assert.Identical(0f, archipelago.LakeReach, "archipelago lake reach defaults to 0");
        Assert.Identical(0f, archipelago.ShoreRelief, "archipelago shore relief defaults to 0");

        Assert.True(WorldPreset.TryResolve("scandinavia", out WorldPreset? scandinavia),
            "the scandinavia preset ships");
        // Scandinavia is the counterpart: a shipped preset whose shore relief must come out above
        // zero.
        Assert.True(scandinavia!.ShoreRelief > 0f,
            "scandinavia shore relief is set above 0");
    }

    // ------------------------------------------------------------------
    // Continentalness two-argument overload.
    // ------------------------------------------------------------------

    /// <summary>
    /// The two-argument <see cref="IslandField.Continentalness(float,float)"/> overload
    /// agrees with the out-parameter form on every sampled point, and the smooth value it
    /// reports is finite.
    /// </summary>
    private static void ContinentalnessAgreesWithSmooth()
    {
        // Both presets run through the same loop, so the overloads must agree on an unset world
        // and on one with the newer keys set.
        foreach (string id in new[] { "archipelago", "scandinavia" })
        {
            Assert.True(WorldPreset.TryResolve(id, out WorldPreset? preset),
                $"preset {id} ships");
            // The IslandField is built directly from the seed and preset, without a TerrainField
            // around it.
            IslandField islands = new(new WorldSeed(44), preset!);

            // A System.Random with a fixed seed makes the 200 probe points the same on every run.
            System.Random rng = new(1337);
            for (int i = 0; i < 200; i++)
            {
                // NextDouble × 2 − 1 lies in [−1, 1). Scaling by 0.8 of the world radius keeps
                // each axis inside ±80 % of the radius, so the points fill a square.
                float x = (float)(rng.NextDouble() * 2 - 1) * preset!.WorldRadius * 0.8f;
                float z = (float)(rng.NextDouble() * 2 - 1) * preset.WorldRadius * 0.8f;

                float cheap = islands.Continentalness(x, z);
                float smooth;
                float depth;
                // The out-parameter overload is called at the same point as the two-argument form
                // so their return values can be compared.
                float full = islands.Continentalness(x, z, out smooth, out depth);

                // The two forms must return bit-identical values, not just close ones.
                Assert.Identical(cheap, full, $"{id} continentalness agrees at ({x:0}, {z:0})");
                Assert.Finite(smooth, $"{id} smooth continentalness is finite at ({x:0}, {z:0})");
            }
        }
    }

    // ------------------------------------------------------------------
    // Alpine regression: land is not gated on a cliff.
    // ------------------------------------------------------------------

    /// <summary>
    /// No point on land is cut off from its 6 m neighbourhood by a cliff: the fraction of
    /// land samples whose height changes by more than 6 m and 10 m across a 6 m step in
    /// scandinavia is below the design bounds.
    /// </summary>
    private static void LandIsNotGatedOnACliff()
    {
        Assert.True(WorldPreset.TryResolve("scandinavia", out WorldPreset? preset),
            "the scandinavia preset ships");
        // Seed 44 on scandinavia is the world whose relief is measured here. The base height is
        // read, not the full sample.
        TerrainField field = new(new WorldSeed(44), preset!, false, true);

        // A System.Random with seed 7 fixes the 4000 probe points.
        System.Random rng = new(7);
        int land = 0;
        int over6 = 0;
        int over10 = 0;
        for (int i = 0; i < 4000; i++)
        {
            // The probes cover a fixed rectangle, 18 km by 24 km, centred on the origin. It does
            // not depend on the preset's radius.
            float x = (float)(rng.NextDouble() * 18000 - 9000);
            float z = (float)(rng.NextDouble() * 24000 - 12000);
            float h0 = field.BaseHeight(x, z);
            // Only points above 3 m count as land. Shore and shallows are left out of the
            // fractions.
            if (h0 <= 3f)
            {
                continue;
            }
            land++;
            // Forward differences 6 m along +x and +z. The larger of the two is the step that
            // counts.
            float dx = MathF.Abs(field.BaseHeight(x + 6f, z) - h0);
            float dz = MathF.Abs(field.BaseHeight(x, z + 6f) - h0);
            float jump = MathF.Max(dx, dz);
            if (jump > 6f)
            {
                over6++;
            }
            if (jump > 10f)
            {
                over10++;
            }
        }

        Assert.True(land > 0, "no land points sampled in scandinavia");
        // Both fractions divide by the land count, which the assertion above has already shown to
        // be nonzero.
        float frac6 = (float)over6 / land;
        float frac10 = (float)over10 / land;
        // The bounds are strict. With 2000 land points, at most 119 may jump more than 6 m, and at
        // most 23 more than 10 m.
        Assert.True(frac6 < 0.06f,
            $"fraction of points with >6 m change per 6 m step ({frac6:0.000}) exceeds {0.06f:0.000}");
        Assert.True(frac10 < 0.012f,
            $"fraction of points with >10 m change per 6 m step ({frac10:0.000}) exceeds {0.012f:0.000}");
    }

    /// <summary>
    /// <c>fjord_reach</c>, <c>lake_reach</c>, <c>shore_relief</c> and the spine calm are 0
    /// on every preset that doesn't set them (archipelago, continent, nordic,
    /// small_archipelago), and <see cref="TerrainField.BaseHeight"/> is reproducible there.
    /// </summary>
    private static void OtherWorldsAreUntouched()
    {
        // These four presets must keep all of the newer keys at zero.
        foreach (string id in new[]
        {
            "archipelago",
            "continent",
            "nordic",
            "small_archipelago",
        })
        {
            Assert.True(WorldPreset.TryResolve(id, out WorldPreset? preset),
                $"the {id} preset ships");

            Assert.Identical(0f, preset!.FjordReach, $"{id} fjord reach is 0");
            Assert.Identical(0f, preset.LakeReach, $"{id} lake reach is 0");
            Assert.Identical(0f, preset.ShoreRelief, $"{id} shore relief is 0");
            // SpineCalm joins the three keys checked for archipelago alone, so each listed world
            // is held to four zeros.
            Assert.Identical(0f, preset.SpineCalm, $"{id} spine calm is 0");

            // Two fields from seed 44 are compared at 300 seeded points inside ±80 % of the
            // radius. Base height must be reproducible on each of these worlds too.
            TerrainField field = new(new WorldSeed(44), preset, false, true);
            TerrainField again = new(new WorldSeed(44), preset, false, true);

            System.Random rng = new(1337);
            float reach = preset.WorldRadius * 0.8f;
            for (int i = 0; i < 300; i++)
            {
                float x = (float)(rng.NextDouble() * 2 - 1) * reach;
                float z = (float)(rng.NextDouble() * 2 - 1) * reach;

                float a = field.BaseHeight(x, z);
                float b = again.BaseHeight(x, z);
                Assert.Identical(a, b, $"{id} BaseHeight differs at ({x:0}, {z:0})");
            }
        }
    }

    // ------------------------------------------------------------------
    // Continent world archetype.
    // ------------------------------------------------------------------

    /// <summary>
    /// The <c>continent</c> preset is genuinely continental: one solid mainland around and
    /// under the origin, a heart that is land, and small offshore islands around it.
    /// </summary>
    private static void ContinentIsOneMainland()
    {
        Assert.True(WorldPreset.TryResolve("continent", out WorldPreset? preset),
            "the continent preset ships");
        // The shape is read from the preset and must be the Continent value, so the land checks
        // below actually run on a continental world.
        Assert.Equal(WorldPreset.LandShape.Continent, preset!.Shape,
            "continent shape read from the preset");

        // The Heartland and a wide radius around the start.
        float heart = preset.ContinentRadius * 0.5f;

        // The heart is half the continent radius. Seeds 1 to 6 each get the same three checks.
        for (int seed = 1; seed <= 6; seed++)
        {
            TerrainField field = new(new WorldSeed(seed), preset, false, true);

            // The origin must be strictly above zero, not just at sea level.
            Assert.True(field.BaseHeight(0f, 0f) > 0f, $"seed {seed}: the start is dry land");

            int samples = 0;
            int lands = 0;
            // Points lie on a 250 m grid across the square around the origin. Corners outside the
            // disc of radius heart are skipped, so only points in the disc count as samples.
            for (float z = -heart; z <= heart; z += 250f)
            {
                for (float x = -heart; x <= heart; x += 250f)
                {
                    if (x * x + z * z > heart * heart)
                    {
                        continue;
                    }

                    samples++;
                    if (field.BaseHeight(x, z) > 0f)
                    {
                        lands++;
                    }
                }
            }

            // At least 85 % of the disc samples must be land. For 200 samples that is at least
            // 170.
            Assert.True(lands >= samples * 0.85f,
                $"seed {seed}: only {lands} of {samples} samples in the heart are land");

            // An island counts as small when its radius is below the preset's smallest island
            // radius, so the mainland never counts. At least one is needed.
            int small = field.Islands.Enumerate(preset.WorldRadius)
                             .Count(i => i.Radius < preset.IslandRadiusMin);
            Assert.True(small > 0, $"seed {seed}: no offshore islands");
        }
    }

    /// <summary>
    /// Every named region looks like its name: sampling the terrain under an island of a
    /// given <see cref="RegionKind"/>, enough of the cells land on a biome that belongs to
    /// that country.
    /// </summary>
    private static void RegionsGrowTheirBiomes()
    {
        WorldPreset preset = WorldPreset.Resolve("archipelago");
        // As in the progression check, only sites within 80 % of the world radius are judged.
        float nearRadius = preset.WorldRadius * 0.8f;

        foreach (int seed in new[] { 44, 1337, 7 })
        {
            TerrainField field = new(new WorldSeed(seed), preset, false, true);

            foreach (RegionField.Site site in field.Regions.Sites)
            {
                if (site.X * site.X + site.Z * site.Z > nearRadius * nearRadius)
                {
                    continue;
                }

                // The switch maps each region kind to the biomes accepted as its own. Any kind not
                // listed, Ashlands among them, falls to the default arm, which accepts only
                // Volcanic.
                BiomeTable.Biome[] its = site.Kind switch
                {
                    RegionKind.Heartland => new[]
                    {
                        BiomeTable.Biome.Forest, BiomeTable.Biome.Meadow,
                        BiomeTable.Biome.Plains, BiomeTable.Biome.Swamp,
                    },
                    RegionKind.Wildwood => new[]
                    {
                        BiomeTable.Biome.Rainforest, BiomeTable.Biome.Meadow,
                        BiomeTable.Biome.Swamp,
                    },
                    RegionKind.Downs => new[]
                    {
                        BiomeTable.Biome.Plains, BiomeTable.Biome.Grassland,
                    },
                    RegionKind.Fenland => new[] { BiomeTable.Biome.Swamp },
                    RegionKind.Pinewood => new[]
                    {
                        BiomeTable.Biome.Taiga, BiomeTable.Biome.Snow,
                    },
                    RegionKind.Frostlands => new[]
                    {
                        BiomeTable.Biome.Tundra, BiomeTable.Biome.Snow,
                        BiomeTable.Biome.Glacier,
                    },
                    RegionKind.Savanna => new[]
                    {
                        BiomeTable.Biome.Savanna, BiomeTable.Biome.Desert,
                    },
                    RegionKind.Dunes => new[] { BiomeTable.Biome.Desert },
                    _ => new[] { BiomeTable.Biome.Volcanic },
                };

                int sampled = 0;
                int matching = 0;
                // The probes cover a square of half-width 0.55 of the island radius, with steps of
                // reach / 6: about 13 positions per axis, since the float sum may fall just short
                // of the end.
                float reach = site.Radius * 0.55f;

                for (float dz = -reach; dz <= reach; dz += reach / 6f)
                {
                    for (float dx = -reach; dx <= reach; dx += reach / 6f)
                    {
                        TerrainSample s = field.Sample(site.X + dx, site.Z + dz);

                        // Only ground that rises out of the sea is the country.
                        if (s.Height < 6f)
                        {
                            // Samples below 6 m are dropped before they are counted. Beaches and
                            // sea do not dilute the share.
                            continue;
                        }

                        sampled++;

                        // Classification uses the same fixed arguments as the weights sweep: 0 and
                        // no jitter.
                        BiomeTable.Biome biome = BiomeTable.Classify(
                            s.Height, s.Temperature, s.Moisture, 0f, BiomeTable.Jitter.None);

                        // Rock counts for every country. Snow and Glacier count only above 150
                        // m, although Glacier already counts at any height for Frostlands through
                        // its list.
                        bool belongs = its.Contains(biome)
                            || biome == BiomeTable.Biome.Rock
                            || (biome is BiomeTable.Biome.Snow or BiomeTable.Biome.Glacier
                                && s.Height > 150f);

                        if (belongs)
                        {
                            matching++;
                        }
                    }
                }

                // A region's own ground, not necessarily the whole island, but most of it.
                if (sampled >= 20)
                {
                    // Islands with fewer than 20 land samples are not judged. Where one is judged,
                    // at least 55 % must belong. With 40 samples that means at least 22.
                    Assert.True(matching >= sampled * 0.55f,
                        $"seed {seed}: {Regions.NameOf(site.Kind)} at {site.X:0},{site.Z:0} is its own " +
                        $"country on only {matching} of {sampled} samples");
                }
            }
        }
    }

    // ------------------------------------------------------------------
    // Trees.
    // ------------------------------------------------------------------

    /// <summary>A tree id packed into a long and back keeps both coordinates, and no two collide.</summary>
    private static void TreeIdsRoundTrip()
    {
        (int X, int Z)[] cells =
        {
            (0, 0), (1, 0), (0, 1), (-1, 0), (0, -1), (-1, -1),
            (12345, -67890), (int.MinValue, int.MaxValue), (int.MaxValue, int.MinValue),
        };
        // A HashSet of packed values finds any two cells that pack to the same long.
        HashSet<long> seen = new();

        // The list includes the int extremes in both orders, so each coordinate's sign and full
        // range must survive packing.
        foreach ((int cx, int cz) in cells)
        {
            TreeId id = new(cx, cz);
            // FromPacked rebuilds the id from the long alone. Both coordinates must come back
            // unchanged.
            TreeId back = TreeId.FromPacked(id.Packed);

            Assert.Equal(cx, back.Cx, $"packed tree id ({cx}, {cz}) lost its X");
            Assert.Equal(cz, back.Cz, $"packed tree id ({cx}, {cz}) lost its Z");
            Assert.True(seen.Add(id.Packed), $"tree id ({cx}, {cz}) collides with another cell");
        }
    }

    /// <summary>
    /// The per-cell tree index places exactly the trees the tile scatter draws, at the same
    /// positions with the same meshes.
    /// </summary>
    private static void TreeIndexAgreesWithScatter()
    {
        // Tree agreement is checked on archipelago across three seeds, one of them negative.
        WorldPreset preset = WorldPreset.Resolve("archipelago");
        int compared = 0;
        int tiles = 0;

        // Each seed adds two forested tiles, and the tile and tree totals build up across the
        // seeds.
        foreach (int seedValue in new[] { 0, 1337, -7 })
        {
            TerrainField field = new(new WorldSeed(seedValue), preset, true, true);

            // ForestTiles yields up to two 48 m tiles, each with at least eight trees, from the
            // lattice scan.
            foreach (Rect2 tile in ForestTiles(field, preset, 2))
            {
                tiles++;

                HashSet<(int Mesh, float X, float Y, float Z)> drawn = new();
                // The scatter is built on a fresh surface with an empty overlay and no ledger, so
                // no cell is felled.
                foreach (TreeGroup group in TreeScatter.Build(
                             new TerrainSurface(field, new TerrainOverlay()), tile, 1f, null).Groups)
                {
                    for (int n = 0; n < group.Count; n++)
                    {
                        // Each instance occupies 20 floats in the group buffer. Offsets 3, 7 and
                        // 11 are read as the tree's X, Y and Z.
                        int offset = n * 20;
                        drawn.Add((group.MeshIndex, group.Buffer[offset + 3],
                                   group.Buffer[offset + 7], group.Buffer[offset + 11]));
                    }
                }

                // The index side queries every cell owned by the tile and keeps the placements the
                // index reports.
                HashSet<(int Mesh, float X, float Y, float Z)> indexed = new();
                foreach (TreeId id in CellsOf(tile))
                {
                    if (TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), id, 1f,
                                     out TreePlacement placement, null))
                    {
                        // Positions are cast to float so the tuples can match the float values
                        // read from the scatter buffer exactly.
                        indexed.Add((placement.MeshIndex, (float)placement.Position.X,
                                     (float)placement.Position.Y, (float)placement.Position.Z));
                    }
                }

                // Equal counts and one-way containment together mean the two sets of trees are the
                // same.
                Assert.Equal(drawn.Count, indexed.Count,
                    $"seed {seedValue} tile at ({tile.Position.X:0}, {tile.Position.Y:0}): "
                    + "the index and the scatter disagree on how many trees are here");

                foreach ((int mesh, float x, float y, float z) in indexed)
                {
                    Assert.True(drawn.Contains((mesh, x, y, z)),
                        $"seed {seedValue}: the index puts a tree (mesh {mesh}) at "
                        + $"({x:0.###}, {y:0.###}, {z:0.###}) that the scatter did not draw");
                }

                compared += drawn.Count;
            }
        }

        // TilesWhere stops after 400 lattice points, so it can yield fewer tiles than asked.
        // Exactly six means every seed found its two.
        Assert.Equal(6, tiles, "could not find two forested tiles for each of the three seeds");
        // Six tiles with at least eight trees each guarantee 48 trees. Requiring more than 48
        // means at least one tile had more than the minimum.
        Assert.True(compared > 48, $"only {compared} trees compared — not enough forest to trust the result");
    }

    /// <summary>
    /// Nearest, asked at the foot of a tree, names that tree; asked in the middle of an
    /// empty tile, it names none.
    /// </summary>
    private static void TreeIndexFindsNearest()
    {
        WorldPreset preset = WorldPreset.Resolve("archipelago");
        // Nearest is checked on one seed: one forested tile for positive cases and one bare tile
        // for the negative case.
        TerrainField field = new(new WorldSeed(1337), preset, true, true);

        int found = 0;
        foreach (Rect2 tile in ForestTiles(field, preset, 1))
        {
            foreach (TreeId id in CellsOf(tile))
            {
                // found < 8 is tested first, so once eight trees are checked the rest of the cells
                // skip the index call.
                if (found < 8 && TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), id, 1f,
                                              out TreePlacement tree, null))
                {
                    // The search radius of 4 around the tree's own position must find that tree,
                    // not a neighbour.
                    TreePlacement? nearest = TreeIndex.Nearest(
                        new TerrainSurface(field, new TerrainOverlay()), tree.Position, 4f, null);

                    Assert.True(nearest.HasValue, $"Nearest found nothing standing on {id}");
                    Assert.Equal(id, nearest.Value.Id, $"Nearest at the foot of {id} named a different tree");
                    found++;
                }
            }
        }

        // At least one tree must have been found before the empty-tile check carries any weight.
        Assert.True(found > 0, "no forested tile to search");

        // A bare tile is one where the scatter drew no trees at all.
        foreach (Rect2 tile in BareTiles(field, preset, 1))
        {
            // The probe sits at the tile's centre with y = 0. The tile's Y component is the world
            // Z, so it goes into the vector's third slot.
            Vector2 centre = tile.Position + tile.Size * 0.5f;
            Vector3 probe = new(centre.X, 0f, centre.Y);

            // Nothing may be found within 3 of the probe on a tile with no trees.
            Assert.True(!TreeIndex.Nearest(new TerrainSurface(field, new TerrainOverlay()), probe, 3f, null).HasValue,
                $"Nearest invented a tree in the middle of an empty tile at ({centre.X:0}, {centre.Y:0})");
        }
    }

    /// <summary>
    /// A census around the origin finds every species group, bare elders, trees both in
    /// woods and in the open, and woods clearly denser than open country.
    /// </summary>
    private static void EverySpeciesGrows()
    {
        WorldPreset preset = WorldPreset.Resolve("archipelago");
        // The census uses seed 44 and one surface for every cell, unlike the checks above that
        // build a new surface per call.
        TerrainField field = new(new WorldSeed(44), preset, true, true);
        TerrainSurface surface = new(field, new TerrainOverlay());

        int birch = 0;
        int maple = 0;
        int dead = 0;
        int fir = 0;
        int pine = 0;
        int bareElders = 0;
        int inWoods = 0;
        int inOpen = 0;
        Dictionary<(int, int), int> conifers = new();
        // The stackalloc'd 15-slot buffer is passed to the overload of At that takes a weights
        // span. It is reused for every cell.
        Span<float> weights = stackalloc float[15];

        // Cells run from −600 to 600 in steps of 8 on both axes, 151 × 151 = 22801 cells, so only
        // every eighth cell is probed.
        for (int cz = -600; cz <= 600; cz += 8)
        {
            for (int cx = -600; cx <= 600; cx += 8)
            {
                if (!TreeIndex.At(surface, new TreeId(cx, cz), 1f, weights, out TreePlacement tree, null))
                {
                    continue;
                }

                int mesh = tree.MeshIndex;
                // The census groups mesh indices by range: 0–4 birch, 5–9 maple, 10–19 dead, 20–22
                // fir, and everything above pine.
                if (mesh <= 4)
                {
                    birch++;
                }
                else if (mesh <= 9)
                {
                    maple++;
                }
                else if (mesh <= 19)
                {
                    dead++;
                }
                else if (mesh <= 22)
                {
                    fir++;
                }
                else
                {
                    pine++;
                }

                if (tree.Bare)
                {
                    bareElders++;
                }

                // ForestStand is queried at the tree's position from the field's seed. Wood above
                // 0.5 counts as woods, anything else as open.
                if (ForestStand.At(field.Seed, (float)tree.Position.X, (float)tree.Position.Z).Wood > 0.5f)
                {
                    inWoods++;
                }
                else
                {
                    inOpen++;
                }

                // Conifers are tallied into 200 m blocks by floored division. A tree at x = −50
                // falls in block −1.
                if (TreeMaterial.IsConifer(mesh))
                {
                    (int, int) block = (Mathf.FloorToInt(tree.Position.X / 200d),
                                        Mathf.FloorToInt(tree.Position.Z / 200d));
                    conifers[block] = conifers.GetValueOrDefault(block) + 1;
                }
            }
        }

        (int, int) thickest = default;
        // The strict > keeps the first block seen when two tie. Which block wins a tie then
        // depends on dictionary enumeration order.
        int most = 0;
        foreach (var (block, count) in conifers)
        {
            if (count > most)
            {
                most = count;
                thickest = block;
            }
        }

        // Block indices turn into block centres for the log: block (−2, 1) prints as (−300, 300).
        GD.Print($"[selftest]         census seed 44: birch {birch}, maple {maple}, dead {dead}, fir {fir}, pine {pine}, "
                 + $"bare elders {bareElders}; in woods {inWoods}, in the open {inOpen}; "
                 + $"conifers thickest near ({thickest.Item1 * 200 + 100}, {thickest.Item2 * 200 + 100})");

        // Every species group needs more than 20 trees, and dead trees and bare elders more than
        // 5, out of the census.
        Assert.True(birch > 20 && maple > 20, $"broadleaf is missing: birch {birch}, maple {maple}");
        Assert.True(fir > 20 && pine > 20, $"conifers are missing: fir {fir}, pine {pine}");
        Assert.True(dead > 5, $"only {dead} dead trees in the whole census");
        Assert.True(bareElders > 5, $"only {bareElders} bare elders in the whole census");
        Assert.True(inOpen > 5, "the open country has no trees at all");
        // Woods must hold more than three times as many trees as open country. With 40 trees in
        // the open, woods need at least 121.
        Assert.True(inWoods > inOpen * 3, $"woods ({inWoods}) are not clearly denser than open country ({inOpen})");
    }

    // ------------------------------------------------------------------
    // Rivers.
    // ------------------------------------------------------------------

    /// <summary>
    /// The lengths of one river join end to end at one water height, also where they cross
    /// a feature cell, and the swim volume follows the drawn surface.
    /// </summary>
    private static void RiverIsOneRun()
    {
        WorldPreset preset = WorldPreset.Resolve("archipelago");
        // The probe point and radius are fixed for seed 1337 on archipelago. A river is expected
        // to run through that spot.
        TerrainField field = new(new WorldSeed(1337), preset, true, true);

        List<WaterPatch> patches = new();
        // Water patches within 900 of the probe point are appended to the list.
        field.Features.CollectWaterNear(-3067f, -6279f, 900f, patches);

        Dictionary<long, List<WaterPatch>> runs = new();
        foreach (WaterPatch patch in patches)
        {
            // Round patches are skipped. Only the lengths of rivers are grouped, keyed by their
            // Run value.
            if (patch.IsRound)
            {
                continue;
            }

            if (!runs.TryGetValue(patch.Run, out List<WaterPatch>? run))
            {
                runs[patch.Run] = run = new List<WaterPatch>();
            }
            run.Add(patch);
        }

        Assert.True(runs.Count > 0, "no river found where seed 1337 has one");

        int joints = 0;
        int crossings = 0;
        foreach (List<WaterPatch> run in runs.Values)
        {
            // Sorting by Index puts the lengths of a run in order, so neighbours in the list are
            // candidate joints.
            run.Sort((a, b) => a.Index.CompareTo(b.Index));

            for (int i = 1; i < run.Count; i++)
            {
                WaterPatch before = run[i - 1];
                WaterPatch after = run[i];

                // After the sort, two equal neighbouring indices would mean a duplicated length.
                Assert.True(after.Index != before.Index, $"two lengths of one river share index {after.Index}");
                // Lengths whose indices are not consecutive are not compared. Only true neighbours
                // are expected to share an end point.
                if (after.Index != before.Index + 1)
                {
                    continue;
                }

                joints++;
                // The end of one length must meet the start of the next within 0.001 in x and z,
                // and the water height must match there too.
                Assert.Near(before.Bx, after.Ax, 0.001f, $"length {after.Index} starts where {before.Index} ended (x)");
                Assert.Near(before.Bz, after.Az, 0.001f, $"length {after.Index} starts where {before.Index} ended (z)");
                Assert.Near(before.SurfaceB, after.SurfaceA, 0.001f, $"the water is one height at joint {after.Index}");

                // A crossing is a pair whose start points fall in different 512-unit cells on
                // either axis. Ax 1020 is cell 1 and Ax 1030 is cell 2, and negative coordinates
                // floor downward.
                if (Mathf.FloorToInt(before.Ax / 512f) != Mathf.FloorToInt(after.Ax / 512f)
                    || Mathf.FloorToInt(before.Az / 512f) != Mathf.FloorToInt(after.Az / 512f))
                {
                    crossings++;
                }

                // Swim volumes are built from the same end points and surfaces as the drawn
                // lengths. SurfaceAt can then be checked against the drawing.
                RiverVolume upstream = new()
                {
                    A = new Vector3(before.Ax, before.SurfaceA, before.Az),
                    B = new Vector3(before.Bx, before.SurfaceB, before.Bz),
                };
                RiverVolume downstream = new()
                {
                    A = new Vector3(after.Ax, after.SurfaceA, after.Az),
                    B = new Vector3(after.Bx, after.SurfaceB, after.Bz),
                };

                Vector3 joint = new(after.Ax, 0f, after.Az);
                // At the joint both volumes must report the same surface. Otherwise a swimmer
                // would meet a step there.
                Assert.Near(upstream.SurfaceAt(joint), downstream.SurfaceAt(joint), 0.001f,
                    $"a swimmer steps at joint {after.Index}");

                Vector3 middle = new((before.Ax + before.Bx) * 0.5f, 0f, (before.Az + before.Bz) * 0.5f);
                // At the midpoint the surface must equal the mean of the two end surfaces. The
                // volume's surface is the straight slope between them.
                Assert.Near((before.SurfaceA + before.SurfaceB) * 0.5f, upstream.SurfaceAt(middle), 0.001f,
                    "the swim surface is not the drawn slope");

                // Both volumes are freed explicitly once compared, inside the joint loop, so none
                // outlive their iteration.
                upstream.Free();
                downstream.Free();
            }
        }

        // More than 20 joints and at least one crossing are needed. Without them the continuity
        // checks would not have covered a cell boundary.
        Assert.True(joints > 20, $"only {joints} joints checked");
        Assert.True(crossings > 0, "the river never crossed a cell boundary, so the test proved nothing");
    }

    /// <summary>
    /// River beds never rise, most rivers end in water, and a river that found no lower
    /// ground fills a tarn that holds its water and sits in the feature grid.
    /// </summary>
    private static void RiversEndInWater()
    {
        // The preset id here is "continents", resolved by TryResolve and built with seed 44.
        Assert.True(WorldPreset.TryResolve("continents", out WorldPreset? preset), "continents preset resolves");
        TerrainField field = new(new WorldSeed(44), preset!, false, true);

        int rivers = 0;
        int inWater = 0;
        int tarnsChecked = 0;

        // Rivers are enumerated across the whole world radius, each with its node path, its stop
        // reason and any tarn.
        foreach (RiverNetwork.Traced traced in field.Rivers.EnumerateTraced(preset!.WorldRadius))
        {
            RiverNode[] path = traced.Path;
            rivers++;

            for (int k = 1; k < path.Length; k++)
            {
                // Each node's bed may be at most 0.0001 above the previous one. Beds are level or
                // descending along the path.
                Assert.True(path[k].BedY <= path[k - 1].BedY + 0.0001f, "a river bed never rises");
            }

            RiverNode end = path[^1];
            // A river whose last bed is at or below zero counts as reaching the sea. A river that
            // ends in a tarn also counts as ending in water.
            bool reachesSea = end.BedY <= 0f;
            if (reachesSea || traced.Tarn != null)
            {
                inWater++;
            }

            PondFeature? tarn = traced.Tarn;
            if (tarn != null)
            {
                // A tarn is only allowed when the stop reason is NoLowerGround.
                Assert.Equal(RiverNetwork.Stop.NoLowerGround, traced.Why,
                    "only a river that found no lower ground fills a tarn");
                // The tarn surface may sit at most 1 below the water height of the river's last
                // node.
                Assert.True(tarn.SurfaceY >= end.WaterY - 1f,
                    $"the tarn at ({end.X:0}, {end.Z:0}) holds the river's water");

                // The post-increment means only the first five tarns get the grid lookup, tarns 0
                // to 4, which keeps the check cheap.
                if (tarnsChecked++ < 5)
                {
                    // ReferenceEquals requires that the grid return the same tarn object within 5
                    // of the river's end, not an equal copy.
                    Assert.True(field.Features.Enumerate(end.X, end.Z, 5f).Any(f => ReferenceEquals(f, tarn)),
                        $"the tarn at ({end.X:0}, {end.Z:0}) is in the feature grid");
                }
            }
        }

        // More than 200 rivers are required, and more than half of them must end in water. For 300
        // rivers that means at least 151.
        Assert.True(rivers > 200, $"{rivers} rivers");
        Assert.True(inWater * 2 > rivers, $"{inWater} of {rivers} rivers end in water (the sea or a tarn)");
    }

    // ------------------------------------------------------------------
    // Felling and regrowth.
    // ------------------------------------------------------------------

    /// <summary>
    /// Felling one cell removes exactly that tree from the tile and changes no other cell.
    /// </summary>
    private static void FelledTreesStayDown()
    {
        WorldPreset preset = WorldPreset.Resolve("archipelago");
        // Felling is checked on the first forested tile from seed 1337.
        TerrainField field = new(new WorldSeed(1337), preset, true, true);

        int felledCount = 0;
        foreach (Rect2 tile in ForestTiles(field, preset, 1))
        {
            // The baseline is the tile's tree count with no ledger.
            int standing = Standing(field, tile, null);

            foreach (TreeId id in CellsOf(tile))
            {
                // Cells without a tree are skipped. The first cell that has one is the one felled.
                if (!TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), id, 1f, out TreePlacement _, null))
                {
                    continue;
                }

                // A stump ledger holding the one packed id fells that cell and no other.
                TreeLedger ledger = TreeLedger.Stumps([id.Packed]);

                // The tile's tree count must drop by exactly one.
                Assert.Equal(standing - 1, Standing(field, tile, ledger),
                    $"felling {id} did not remove exactly one tree from the tile");
                Assert.False(TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), id, 1f,
                                          out TreePlacement _, ledger),
                    $"the index still grows a tree in felled cell {id}");

                foreach (TreeId other in CellsOf(tile))
                {
                    if (other == id)
                    {
                        continue;
                    }

                    // For every other cell, whether a tree grows must be the same with and without
                    // the ledger, and X must not move.
                    Assert.Equal(
                        TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), other, 1f,
                                     out TreePlacement before, null),
                        TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), other, 1f,
                                     out TreePlacement after, ledger),
                        $"felling {id} changed whether {other} grows a tree");
                    Assert.Identical((float)before.Position.X, (float)after.Position.X, $"felling {id} moved {other}");
                }

                felledCount++;
                // Only one cell per tile is felled. The break ends the cell loop after the first
                // felled tree.
                break;
            }
        }

        Assert.True(felledCount > 0, "no forested tile to fell a tree in");
    }

    /// <summary>
    /// A felled mature tree stays a stump for its stump days, then regrows in place as the
    /// same variant through sapling and young to the seed's own tree.
    /// </summary>
    private static void FelledTreesRegrow()
    {
        // The cut happens at day 100, in seconds, counting 86400 seconds to a day.
        const double CutAt = 100 * 86400d;

        WorldPreset preset = WorldPreset.Resolve("archipelago");
        TerrainField field = new(new WorldSeed(1337), preset, true, true);

        int regrown = 0;
        foreach (Rect2 tile in ForestTiles(field, preset, 1))
        {
            foreach (TreeId id in CellsOf(tile))
            {
                // Only cells whose tree is at least Mature are used. The comparison relies on
                // TreeStage ordering.
                if (!TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), id, 1f,
                                  out TreePlacement grown, null)
                    || grown.Stage < TreeStage.Mature)
                {
                    continue;
                }

                // The felled map records the cut time of the one cell, in seconds.
                Dictionary<long, double> felled = new() { [id.Packed] = CutAt };
                // After builds a ledger whose clock is the cut time plus the given days converted
                // to seconds. After(3.01) sets the clock 260064 seconds past the cut.
                TreeLedger After(double days) => new(felled, CutAt + days * 86400d, 1);

                // Day 0, a clock wound back 2 days, and 2.99 days must all leave the cell empty.
                Assert.False(TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), id, 1f,
                                          out TreePlacement _, After(0d)),
                    $"{id} stands on the day it was cut");
                Assert.False(TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), id, 1f,
                                          out TreePlacement _, After(-2d)),
                    $"{id} stands when the clock is wound back");
                Assert.False(TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), id, 1f,
                                          out TreePlacement _, After(2.99)),
                    $"{id} regrew before its stump days were up");

                // Between 2.99 and 3.01 days the stump turns into a sapling. These two checks pin
                // that switch to within 0.02 days.
                double sproutDays = 3.01;
                Assert.True(TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), id, 1f,
                                         out TreePlacement sapling, After(sproutDays)),
                    $"{id} did not grow back after {sproutDays:0.00} days");
                // The sapling must be the same variant at the same X as the tree that was cut.
                Assert.Equal(TreeStage.Sapling, sapling.Stage, $"{id} regrown stage");
                Assert.Equal(grown.MeshIndex, sapling.MeshIndex, $"{id} regrew as a different variant");
                Assert.Identical((float)grown.Position.X, (float)sapling.Position.X, $"{id} regrew somewhere else");

                // At 8.01 days the tree must be Young, with a scale strictly between the sapling's
                // and the grown tree's.
                double youngDays = 8.01;
                Assert.True(TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), id, 1f,
                                         out TreePlacement young, After(youngDays)),
                    $"{id} young");
                Assert.Equal(TreeStage.Young, young.Stage, $"{id} stage after {youngDays:0.00} days");
                Assert.True(young.Scale > sapling.Scale && young.Scale < grown.Scale,
                    $"{id} young scale {young.Scale} is not between sapling {sapling.Scale} and grown {grown.Scale}");

                // RegrowthSeconds is converted to days and 0.01 added, so the clock is just past
                // full regrowth.
                Assert.True(TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), id, 1f,
                                         out TreePlacement again,
                                         After(TreeLifecycle.RegrowthSeconds / 86400d + 0.01)),
                    $"{id} grown");
                // The whole regrown placement must equal the original, which covers position,
                // mesh, scale and stage.
                Assert.Equal(grown, again, $"{id} fully regrown is not the seed's own tree");
                // The ledger's own growth report for the cell must also say Grown at that time.
                Assert.Equal(TreeGrowth.Grown,
                    After(TreeLifecycle.RegrowthSeconds / 86400d + 0.01).GrowthOf(id),
                    $"{id} growth once regrown");

                regrown++;
                break;
            }
        }

        Assert.True(regrown > 0, "no mature tree to fell and regrow");
    }

    // ------------------------------------------------------------------
    // Streaming tiles and impostors.
    // ------------------------------------------------------------------

    /// <summary>
    /// For two tile sizes, every tree cell is owned by exactly one tile, the one
    /// <c>TreeIndex.TileOf</c> names, and the tiles cover the expected number of cells.
    /// </summary>
    private static void TreeCellsPartitionTiles()
    {
        // Two tile sizes are checked: the 48 m tile the helpers use and a larger 256 m tile.
        foreach (float size in new[] { 48f, 256f })
        {
            Dictionary<TreeId, Vector2I> owners = new();

            // Tile indices run from −3 to 2 on each axis, 36 tiles covering the half-open square
            // from −3·size to 3·size.
            for (int tz = -3; tz <= 2; tz++)
            {
                for (int tx = -3; tx <= 2; tx++)
                {
                    Vector2I tile = new(tx, tz);

                    foreach (TreeId id in CellsOf(new Rect2(tx * size, tz * size, size, size)))
                    {
                        // A cell already in the dictionary means two tiles claimed it.
                        Assert.False(owners.ContainsKey(id),
                            $"{size} m tiles: {id} is in both {owners.GetValueOrDefault(id)} and {tile}");
                        owners[id] = tile;
                        // TileOf must name the same tile that CellsOf listed the cell under.
                        Assert.Equal(tile, TreeIndex.TileOf(id, size), $"{size} m tiles: owner of {id}");
                    }
                }
            }

            // The expected count per axis is the number of multiples of 5 in the half-open span
            // from −3·size to 3·size. For 48 that is ceil(28.8) − ceil(−28.8) = 29 + 28 = 57, so
            // 3249 cells in total. For 256 it is 154 + 153 = 307, so 94249 cells.
            int across = Mathf.CeilToInt(3f * size / 5f) - Mathf.CeilToInt(-3f * size / 5f);
            Assert.Equal(across * across, owners.Count, $"{size} m tiles: cells covered");
        }
    }

    /// <summary>
    /// Distant tree cards stand exactly where the near trees stand, at their scale, and
    /// felling a tree removes its card.
    /// </summary>
    private static void ImpostorsMatchScatter()
    {
        WorldPreset preset = WorldPreset.Resolve("archipelago");
        // Impostor cards are checked on two forested tiles from seed 1337.
        TerrainField field = new(new WorldSeed(1337), preset, true, true);

        int compared = 0;
        foreach (Rect2 tile in ForestTiles(field, preset, 2))
        {
            HashSet<(float X, float Z, float Scale)> near = new();
            foreach (TreeGroup group in TreeScatter.Build(
                         new TerrainSurface(field, new TerrainOverlay()), tile, 1f, null).Groups)
            {
                for (int n = 0; n < group.Count; n++)
                {
                    int offset = n * 20;
                    // Near trees are keyed by X at offset 3, Z at offset 11 and the value at
                    // offset 5, which this check compares as the scale.
                    near.Add((group.Buffer[offset + 3], group.Buffer[offset + 11], group.Buffer[offset + 5]));
                }
            }

            (float[] cards, int count, _, _) = TreeImpostorField.Build(
                new TerrainSurface(field, new TerrainOverlay()), tile, 1f, null);

            // Build returns the card buffer, the card count and two further values that are
            // ignored. There must be one card per near tree.
            Assert.Equal(near.Count, count,
                $"tile ({tile.Position.X:0}, {tile.Position.Y:0}): card count vs near trees");

            for (int p = 0; p < count; p++)
            {
                int offset = p * 20;
                // Cards use 20 floats each too, but the scale sits at offset 18 and the variant at
                // offset 16. The variant must lie in [0, 41].
                Assert.True(near.Contains((cards[offset + 3], cards[offset + 11], cards[offset + 18])),
                    $"card at ({cards[offset + 3]:0.##}, {cards[offset + 11]:0.##}) scale {cards[offset + 18]:0.##} is not a near tree");
                Assert.InRange(cards[offset + 16], 0f, 41f, "card variant");
            }

            // The first card's position is mapped back to its cell, and that cell is felled
            // through a one-stump ledger.
            TreeId felled = TreeIndex.CellOf(cards[3], cards[11]);
            // Item2 is the card count of the rebuilt field. It must be exactly one lower.
            int after = TreeImpostorField.Build(new TerrainSurface(field, new TerrainOverlay()), tile, 1f,
                                                TreeLedger.Stumps([felled.Packed])).Item2;
            Assert.Equal(count - 1, after, "cards after felling one tree");

            compared += count;
        }

        // More than 16 cards are needed across the two tiles for the match to carry weight.
        Assert.True(compared > 16, $"only {compared} cards compared — not enough forest to trust the result");
    }

    /// <summary>Dilation copies a pixel's colour to its neighbours but leaves their alpha at zero.</summary>
    private static void ImpostorDilationKeepsAlpha()
    {
        // The image is one row of five RGBA pixels, 20 bytes, all zero. Only the middle pixel,
        // index 2, gets red 200 and alpha 255.
        byte[] pixels = new byte[5 * 4];
        pixels[2 * 4] = 200;
        pixels[2 * 4 + 3] = 255;

        // The call passes width 5, height 1 and 2. The check expects the colour to reach pixels 0
        // and 4, two steps from the source.
        TreeImpostorAtlas.Dilate(pixels, 5, 1, 2);

        for (int i = 0; i < 5; i++)
        {
            Assert.Equal(200, pixels[i * 4], $"pixel {i} red after dilation");
            // Alpha must stay 255 on the source pixel and 0 on all four others. Dilation spreads
            // colour only.
            Assert.Equal(i == 2 ? 255 : 0, pixels[i * 4 + 3], $"pixel {i} alpha after dilation");
        }
    }

    /// <summary>Every tree variant's card is at least as tall as the tree, with a sane size and base.</summary>
    private static void ImpostorCardsHoldTheTree()
    {
        // Variants 0 to 25 are measured. Each returns a card size and a base height.
        for (int variant = 0; variant < 26; variant++)
        {
            (float size, float baseY) = TreeImpostorAtlas.Measure(variant);

            // The card may be up to 2 % shorter than the tree height that TreeMaterial reports for
            // the variant.
            Assert.True(size >= TreeMaterial.HeightOf(variant) * 0.98f,
                $"variant {variant}: card {size:0.00} m is shorter than the tree ({TreeMaterial.HeightOf(variant):0.00} m)");
            Assert.InRange(size, 1f, 20f, $"variant {variant} card size");
            Assert.InRange(baseY, -2.5f, 0.5f, $"variant {variant} card base");
        }

        // Runs once after all 26 measurements. The forced collection with a wait for pending
        // finalizers lets objects released while measuring be finalized before the next check
        // starts.
        TreeMaterial.Reload();
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    // ------------------------------------------------------------------
    // Helpers.
    // ------------------------------------------------------------------

    /// <summary>Counts the trees the scatter draws on <paramref name="tile"/>.</summary>
    private static int Standing(TerrainField field, Rect2 tile, TreeLedger? felled)
    {
        // Sums the instance counts of every group the scatter builds for the tile. Cells in the
        // ledger, when one is given, are left out.
        int count = 0;
        foreach (TreeGroup group in TreeScatter.Build(
                     new TerrainSurface(field, new TerrainOverlay()), tile, 1f, felled).Groups)
        {
            count += group.Count;
        }
        return count;
    }

    /// <summary>Every tree cell whose origin lies in <paramref name="tile"/>.</summary>
    private static IEnumerable<TreeId> CellsOf(Rect2 tile)
    {
        (int baseCx, int baseCz, int cellsX, int cellsZ) = TreeIndex.CellsOf(tile);
        // TreeIndex.CellsOf gives the first cell and the cell counts along each axis. Ids are
        // yielded row by row with z outermost.
        for (int gz = 0; gz < cellsZ; gz++)
        {
            for (int gx = 0; gx < cellsX; gx++)
            {
                yield return new TreeId(baseCx + gx, baseCz + gz);
            }
        }
    }

    /// <summary>Up to <paramref name="wanted"/> 48 m tiles with at least eight trees.</summary>
    private static IEnumerable<Rect2> ForestTiles(TerrainField field, WorldPreset preset, int wanted)
    {
        // A forested tile has at least eight trees in the scatter.
        return TilesWhere(field, preset, wanted, true);
    }

    /// <summary>Up to <paramref name="wanted"/> 48 m tiles with no trees.</summary>
    private static IEnumerable<Rect2> BareTiles(TerrainField field, WorldPreset preset, int wanted)
    {
        // A bare tile has no trees in the scatter at all.
        return TilesWhere(field, preset, wanted, false);
    }

    /// <summary>
    /// Walks the lattice, scanning at most 400 tiles, and yields the tiles that are
    /// forested or bare as asked.
    /// </summary>
    private static IEnumerable<Rect2> TilesWhere(TerrainField field, WorldPreset preset, int wanted, bool forested)
    {
        // given counts tiles yielded so far. scanned counts lattice points examined and caps the
        // walk.
        int given = 0;
        int scanned = 0;
        foreach ((float x, float z) in Lattice(preset, steps: 21))
        {
            // Both limits are checked before any work on the point. The pre-increment lets at most
            // 400 points be scanned, and the walk stops early once enough tiles are found.
            if (given >= wanted || ++scanned > 400)
            {
                yield break;
            }

            // Each lattice point is snapped down to the 48 m grid. x = −100 gives floor(−2.08) =
            // −3, so the tile starts at −144 and covers up to −96.
            Rect2 tile = new(Mathf.Floor(x / 48f) * 48f, Mathf.Floor(z / 48f) * 48f, 48f, 48f);

            // The scatter is built with no ledger, so felled state never affects which tiles
            // qualify.
            int trees = 0;
            foreach (TreeGroup group in TreeScatter.Build(
                         new TerrainSurface(field, new TerrainOverlay()), tile, 1f, null).Groups)
            {
                trees += group.Count;
            }

            // Forested asks for at least eight trees. Bare asks for exactly zero.
            if (forested ? trees >= 8 : trees == 0)
            {
                given++;
                yield return tile;
            }
        }
    }

    /// <summary>A square grid of <paramref name="steps"/>² points spanning the world radius.</summary>
    private static IEnumerable<(float X, float Z)> Lattice(WorldPreset preset, int steps)
    {
        // The lattice spans from −WorldRadius to +WorldRadius, so both ends land exactly on the
        // radius.
        float span = preset.WorldRadius;
        // With 21 steps the stride is a tenth of the radius. Steps must be at least 2: with 1, the
        // stride divides by zero and the points are not finite.
        float stride = span * 2f / (steps - 1);
        for (int iz = 0; iz < steps; iz++)
        {
            for (int ix = 0; ix < steps; ix++)
            {
                // x changes fastest, so points run row by row from (−R, −R). TilesWhere therefore
                // scans from that corner.
                yield return (-span + ix * stride, -span + iz * stride);
            }
        }
    }
}
