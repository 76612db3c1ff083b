/*
 * Registers self-tests for the declared continent layout and the world presets. Most tests resolve
 * the "continents" preset and either validate its parsed layout, sample a TerrainField built from
 * it at fixed seeds, or walk its gates breadth-first from the home continent. Broken-layout cases
 * work in one of two ways. Some build JSON with TwoContinentsJson, and others string-replace text
 * in the shipped Continents.json. Each then checks that Validate returns a problem naming a
 * specific id or phrase. Each test resolves its preset and builds its fields itself, so none
 * depends on another having run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// The declared continent layout: it has to hold together as a map, a climate
/// belt, and a set of gates — and a broken one is caught at load, not in play.
/// </summary>
public static class ContinentLayoutTests
{
    /// <summary>
    /// Pairs each test method with the label the suite reports it under; nothing runs until the
    /// suite itself executes these entries.
    /// </summary>
    public static void Register(Suite suite)
    {
        suite.Test("shipped continent layout validates without problems", ShippedLayoutValidates);
        suite.Test("continents cover all nine region kinds", CoversAllRegionKinds);
        suite.Test("height and climate are deterministic across seeds", Determinism);
        suite.Test("continent centres are land and northwest ocean is sea", CentresAreLandAndFarPointIsSea);
        suite.Test("climate temperature and moisture match geographic ordering", ClimateOrdering);
        suite.Test("broken layouts are caught during validation", BrokenLayoutsAreCaught);
        suite.Test("passages form a progressive tree reaching all continents", PassagesReachAllContinents);
        suite.Test("a world's land is one archetype and its terrain keys read as before", PresetHoldsOneArchetype);
        suite.Test(
            "each continent resolves its archetype and an unknown id is reported",
            ContinentsResolveArchetypes);
        suite.Test("offshore islets and signature landforms parse and validate",
                   OffshoreIsletsAndSignaturesValidate);
    }

    private static void ShippedLayoutValidates()
    {
        Assert.True(WorldPreset.TryResolve("continents", out WorldPreset preset),
                    "continents preset resolves");

        List<string> problems = preset.Layout.Validate();
        // The message joins every problem with "; ", so one failure shows the whole list rather
        // than just a count.
        Assert.Equal(0, problems.Count, problems.Count > 0
                                              ? string.Join("; ", problems)
                                              : "no problems");
    }

    private static void CoversAllRegionKinds()
    {
        Assert.True(WorldPreset.TryResolve("continents", out WorldPreset preset),
                    "continents preset resolves");

        ContinentLayout layout = preset.Layout;
        HashSet<RegionKind> present = new HashSet<RegionKind>();
        foreach (ContinentLayout.Continent continent in layout.Continents)
        {
            // Add's result is discarded because two continents sharing a region kind is expected
            // and harmless for a coverage check.
            _ = present.Add(continent.Region);
            // Second is only counted when HasSecond is set, so a single-region continent's unused
            // Second value cannot satisfy a requirement.
            if (continent.HasSecond)
            {
                _ = present.Add(continent.Second);
            }
        }

        // All nine kinds must each appear at least once as some continent's Region or Second;
        // which continent carries it does not matter.
        RegionKind[] required =
        {
            RegionKind.Heartland,
            RegionKind.Wildwood,
            RegionKind.Downs,
            RegionKind.Fenland,
            RegionKind.Pinewood,
            RegionKind.Frostlands,
            RegionKind.Savanna,
            RegionKind.Dunes,
            RegionKind.Ashlands,
        };

        foreach (RegionKind kind in required)
        {
            Assert.True(present.Contains(kind),
                        $"region kind {kind} is not present across any continent's Region or Second");
        }
    }

    /// <summary>
    /// Two fields built from seed 44 must agree bit for bit at all five points, while seed 45 must
    /// differ from seed 44 somewhere.
    /// </summary>
    private static void Determinism()
    {
        (float x, float z)[] samplePoints =
        {
            (0f, 0f),
            (-13500f, -500f),
            (13800f, 800f),
            (5000f, -26500f),
            (12500f, 14500f),
        };

        Assert.True(WorldPreset.TryResolve("continents", out WorldPreset preset),
                    "continents preset resolves");

        TerrainField fieldA = new TerrainField(new WorldSeed(44), preset);
        TerrainField fieldB = new TerrainField(new WorldSeed(44), preset);
        TerrainField fieldC = new TerrainField(new WorldSeed(45), preset);

        bool anyDifferent = false;
        foreach ((float x, float z) in samplePoints)
        {
            TerrainSample sampleA = fieldA.Sample(x, z);
            TerrainSample sampleB = fieldB.Sample(x, z);
            // Every channel is compared, because a channel that only sometimes matches would still
            // break reproducible worlds.
            Assert.Identical(sampleA.Height, sampleB.Height, $"height at ({x}, {z})");
            Assert.Identical(sampleA.Temperature, sampleB.Temperature, $"temperature at ({x}, {z})");
            Assert.Identical(sampleA.Moisture, sampleB.Moisture, $"moisture at ({x}, {z})");

            TerrainSample sampleC = fieldC.Sample(x, z);
            // Comparing bit patterns rather than floats makes any difference count, including -0
            // versus +0, and treats two NaNs with equal bits as the same.
            if (BitConverter.SingleToInt32Bits(sampleA.Height) != BitConverter.SingleToInt32Bits(sampleC.Height) ||
                BitConverter.SingleToInt32Bits(sampleA.Temperature) != BitConverter.SingleToInt32Bits(sampleC.Temperature) ||
                BitConverter.SingleToInt32Bits(sampleA.Moisture) != BitConverter.SingleToInt32Bits(sampleC.Moisture))
            {
                anyDifferent = true;
            }
        }

        // One differing channel at one point is enough to pass, so a seed that only moves a few
        // samples still counts as changing the world.
        Assert.True(anyDifferent, "seeds 44 and 45 produced identical output across all sample points");
    }

    private static void CentresAreLandAndFarPointIsSea()
    {
        Assert.True(WorldPreset.TryResolve("continents", out WorldPreset preset),
                    "continents preset resolves");

        TerrainField field = new TerrainField(new WorldSeed(44), preset);
        ContinentLayout layout = preset.Layout;

        // The index i is checked against the owner reported at that continent's own centre, so
        // each centre must belong to the continent declared at that position in the list.
        for (int i = 0; i < layout.Continents.Count; i++)
        {
            ContinentLayout.Continent continent = layout.Continents[i];
            // The two discarded outs are not checked; only the continentalness value and the owner
            // index matter here.
            float continentalness = field.Continents.Continentalness(
                continent.X, continent.Z, out _, out _, out int owner);
            // A positive continentalness means land; a centre sitting at exactly 0 fails.
            Assert.True(continentalness > 0,
                        $"continent {continent.Id} centre ({continent.X}, {continent.Z}) is not land: {continentalness}");
            Assert.Equal(i, owner, $"continent {continent.Id} centre owner expected {i}, got {owner}");
        }

        // Far from every continent (in the open northwest sea) must be ocean.
        float far = field.Continentalness(-45000f, -45000f);
        // This samples the field's own Continentalness rather than field.Continents, and a
        // negative value means sea.
        Assert.True(far < 0, $"point (-45000, -45000) is not sea: {far}");
    }

    private static void ClimateOrdering()
    {
        Assert.True(WorldPreset.TryResolve("continents", out WorldPreset preset),
                    "continents preset resolves");

        TerrainField field = new TerrainField(new WorldSeed(44), preset);
        ContinentLayout layout = preset.Layout;

        // Find looks continents up by id, so renaming an id in the data breaks this test rather
        // than the ordering it checks.
        ContinentLayout.Continent frostlands = layout.Find("frostlands");
        ContinentLayout.Continent pinewood = layout.Find("pinewood");
        ContinentLayout.Continent heartland = layout.Find("heartland");
        ContinentLayout.Continent sunlands = layout.Find("sunlands");
        ContinentLayout.Continent dunes = layout.Find("dunes");
        ContinentLayout.Continent wildmark = layout.Find("wildmark");

        // These null checks run before any sampling, so a missing id fails with its name instead
        // of a null dereference inside SampleMeanClimate.
        Assert.True(frostlands != null, "frostlands continent exists");
        Assert.True(pinewood != null, "pinewood continent exists");
        Assert.True(heartland != null, "heartland continent exists");
        Assert.True(sunlands != null, "sunlands continent exists");
        Assert.True(dunes != null, "dunes continent exists");
        Assert.True(wildmark != null, "wildmark continent exists");

        (float frostTemp, _) = SampleMeanClimate(field, frostlands);
        (float pinewoodTemp, _) = SampleMeanClimate(field, pinewood);
        (float heartTemp, _) = SampleMeanClimate(field, heartland);
        (float sunTemp, _) = SampleMeanClimate(field, sunlands);
        (_, float dunesMoisture) = SampleMeanClimate(field, dunes);
        (_, float wildmarkMoisture) = SampleMeanClimate(field, wildmark);

        // Temperature must rise strictly along frostlands < pinewood < heartland < sunlands, and
        // the moisture check compares only dunes against wildmark.
        Assert.True(frostTemp < pinewoodTemp,
                    $"frostlands temp ({frostTemp:0.00}) should be < pinewood temp ({pinewoodTemp:0.00})");
        Assert.True(pinewoodTemp < heartTemp,
                    $"pinewood temp ({pinewoodTemp:0.00}) should be < heartland temp ({heartTemp:0.00})");
        Assert.True(heartTemp < sunTemp,
                    $"heartland temp ({heartTemp:0.00}) should be < sunlands temp ({sunTemp:0.00})");
        Assert.True(dunesMoisture < wildmarkMoisture,
                    $"dunes moist ({dunesMoisture:0.00}) should be < wildmark moist ({wildmarkMoisture:0.00})");
    }

    /// <summary>
    /// Averages temperature and moisture over 81 points around the continent centre instead of one
    /// point, so local noise at the exact centre cannot flip the ordering checks.
    /// </summary>
    private static (float meanTemperature, float meanMoisture) SampleMeanClimate(
        TerrainField field, ContinentLayout.Continent continent)
    {
        // A 9x9 grid over the central 80% of the continent's ellipse bounds.
        float tempSum = 0f, moistSum = 0f;
        const int n = 9;
        for (int row = 0; row < n; row++)
        {
            // Operator order keeps this in floats: row 1 gives -0.4 + 0.8 / 8 = -0.3, and row 8
            // gives +0.4. If the division were done in integers first, every row would collapse to
            // -0.4.
            float fz = -0.4f + 0.8f * row / (n - 1);
            // The offset scales by the radius, so with RadiusZ 1000 the rows run from Z-400 to
            // Z+400 in steps of 100.
            float z = continent.Z + fz * continent.RadiusZ;
            for (int col = 0; col < n; col++)
            {
                float fx = -0.4f + 0.8f * col / (n - 1);
                float x = continent.X + fx * continent.RadiusX;
                TerrainSample sample = field.Sample(x, z);
                tempSum += sample.Temperature;
                moistSum += sample.Moisture;
            }
        }

        // All 81 samples carry equal weight in the mean.
        int count = n * n;
        return (tempSum / count, moistSum / count);
    }

    /// <summary>
    /// Each case breaks one property of an otherwise healthy layout and checks that the problem
    /// text names what broke.
    /// </summary>
    private static void BrokenLayoutsAreCaught()
    {
        // With both radii at 1000 and centres 2000 apart on x, the circles touch and leave no sea
        // between them, far below the 1500 minimum gap.
        Assert.True(
            ContinentLayout.Parse(TwoContinentsJson(xB: 2000f, minSeaGap: 1500f))
                .Validate().Any(p => p.Contains("alpha") && p.Contains("beta")),
            "continents closer than min_sea_gap should mention both continent ids");

        Assert.True(
            ContinentLayout.Parse(TwoContinentsJson(opensA: "nowhere"))
                .Validate().Any(p => p.Contains("nowhere")),
            "gate opening nonexistent continent should report a problem naming that id");

        // With neither continent opening a gate, nothing leads from alpha to beta.
        Assert.True(
            ContinentLayout.Parse(TwoContinentsJson(opensA: null, opensB: null))
                .Validate().Any(p => p.Contains("no chain of gates")),
            "unreachable continent should report a problem containing 'no chain of gates'");

        // Alpha still opens beta, and beta (ring 1) now also opens alpha (ring 0), which adds a
        // passage back to a lower ring.
        Assert.True(
            ContinentLayout.Parse(TwoContinentsJson(opensB: "alpha"))
                .Validate().Any(p => p.Contains("passages must not lead back")),
            "gate leading to lower ring should report a problem containing 'passages must not lead back'");
    }

    /// <summary>Builds a minimal, syntactically valid two-continent JSON layout. Each parameter
    /// defaults to a healthy value, so a test changes only the fields it means to break.</summary>
    private static string TwoContinentsJson(
        string idA = "alpha", int ringA = 0, float xA = 0f, float zA = 0f,
        float rxA = 1000f, float rzA = 1000f, string? opensA = "beta",
        string idB = "beta", int ringB = 1, float xB = 6000f, float zB = 0f,
        float rxB = 1000f, float rzB = 1000f, string? opensB = null,
        float minSeaGap = 2000f)
    {
        // The invariant culture keeps '.' as the decimal mark, so 2000f becomes "2000.0" and the
        // JSON stays parseable under comma-decimal cultures.
        static string F(float v) => v.ToString("0.0", CultureInfo.InvariantCulture);

        // A null target leaves the gates array empty ("[]") instead of writing a gate with an
        // empty id.
        string gatesA = opensA != null
            ? @"{""at"": [0.0, 0.0], ""opens"": """ + opensA + @"""}"
            : "";
        string gatesB = opensB != null
            ? @"{""at"": [0.0, 0.0], ""opens"": """ + opensB + @"""}"
            : "";

        // With the $$ prefix, single braces are literal JSON and only the doubled braces are
        // interpolation holes.
        return $$"""
        {
          "world_radius": 30000.0,
          "min_sea_gap": {{F(minSeaGap)}},
          "continents": [
            {
              "id": "{{idA}}", "name": "{{idA}}", "ring": {{ringA}},
              "centre": [{{F(xA)}}, {{F(zA)}}], "radii": [{{F(rxA)}}, {{F(rzA)}}],
              "region": "Heartland", "second": "", "mix": 0.0,
              "temp_offset": 0.0, "moist_offset": 0.0, "relief": 0.2,
              "landing": [0.0, 0.0],
              "gates": [{{gatesA}}]
            },
            {
              "id": "{{idB}}", "name": "{{idB}}", "ring": {{ringB}},
              "centre": [{{F(xB)}}, {{F(zB)}}], "radii": [{{F(rxB)}}, {{F(rzB)}}],
              "region": "Frostlands", "second": "", "mix": 0.0,
              "temp_offset": 0.0, "moist_offset": 0.0, "relief": 0.5,
              "landing": [0.0, 0.0],
              "gates": [{{gatesB}}]
            }
          ]
        }
        """;
    }

    private static void PassagesReachAllContinents()
    {
        Assert.True(WorldPreset.TryResolve("continents", out WorldPreset preset),
                    "continents preset resolves");
        ContinentLayout layout = preset.Layout;

        // 8 continents, and the home continent sits on ring 0.
        Assert.Equal(8, layout.Continents.Count, "expected exactly 8 continents");
        // Home must sit on ring 0, because the gate ring check and the search below both start
        // from it.
        Assert.Equal(0, layout.Home.Ring, "Home continent ring must be 0");

        int totalGates = 0;
        foreach (ContinentLayout.Continent continent in layout.Continents)
        {
            totalGates += continent.Gates.Count;
            foreach (ContinentLayout.Gate gate in continent.Gates)
            {
                // A gate naming an unknown id fails here with the source continent and the missing
                // name in the message.
                ContinentLayout.Continent target = layout.Find(gate.Opens);
                Assert.True(target != null, $"continent {continent.Id} has gate opening unknown continent '{gate.Opens}'");
                // Equal rings are allowed; only a gate into a strictly lower ring fails.
                Assert.True(target!.Ring >= continent.Ring,
                            $"gate from {continent.Id} (ring {continent.Ring}) to {target.Id} (ring {target.Ring}) has target.Ring < source.Ring");
            }
        }

        // Eight continents need at least seven links to be joined at all, so fewer gates would
        // already mean some continent is unreachable.
        Assert.True(totalGates >= 7, $"expected at least 7 gates across the layout, got {totalGates}");

        // Every continent must be reachable from Home by following gates.
        HashSet<string> visited = new HashSet<string> { layout.Home.Id };
        // The search starts with Home both queued and marked visited, so a gate back to Home is
        // never followed again.
        Queue<ContinentLayout.Continent> queue = new Queue<ContinentLayout.Continent>();
        queue.Enqueue(layout.Home);
        while (queue.Count > 0)
        {
            ContinentLayout.Continent current = queue.Dequeue();
            foreach (ContinentLayout.Gate gate in current.Gates)
            {
                ContinentLayout.Continent? target = layout.Find(gate.Opens);
                // visited.Add returns false for an id already seen, so cycles and duplicate gates
                // never enqueue a continent twice.
                if (target != null && visited.Add(target.Id))
                {
                    queue.Enqueue(target);
                }
            }
        }

        // A count of 8 means every continent was reached through gates alone.
        Assert.Equal(8, visited.Count,
                     $"following gates from Home visited {visited.Count} of 8 continents");
    }

    private static void PresetHoldsOneArchetype()
    {
        Assert.True(WorldPreset.TryResolve("scandinavia", out WorldPreset mainland), "scandinavia is a preset");
        Assert.True(WorldPreset.TryResolve("archipelago", out WorldPreset islands), "archipelago is a preset");

        // Land.Shape separates a single mainland from an island world.
        Assert.Equal(WorldPreset.LandShape.Continent, mainland.Land.Shape, "scandinavia is a mainland");
        Assert.Equal(WorldPreset.LandShape.Islands, islands.Land.Shape, "the archipelago is islands");

        // Spine and fjord strength must both be positive for the mainland and exactly zero for the
        // archipelago.
        Assert.True(mainland.Land.SpineStrength > 0f && mainland.Land.FjordDepth > 0f,
                    "scandinavia keeps its spine and fjords");
        Assert.True(islands.Land.SpineStrength == 0f && islands.Land.FjordDepth == 0f,
                    "the archipelago has neither");

        // The terrain keys the layout reads read the same through both doors — this is
        // the compatibility shim holding, so it has to hold everywhere.
        foreach (WorldPreset preset in WorldPreset.All)
        {
            // This runs for every preset in WorldPreset.All, so a new preset whose Land values
            // disagree with its top-level values fails here.
            Assert.Equal(preset.Land.HillAmplitude, preset.HillAmplitude, preset.Id + " hills through both doors");
            Assert.Equal(preset.Land.MountainHeight, preset.MountainHeight, preset.Id + " mountains through both doors");
            Assert.Equal(preset.Land.Elevation, preset.Elevation, preset.Id + " shares one elevation curve");
            Assert.Equal(preset.Land.AltitudeCooling, preset.AltitudeCooling, preset.Id + " cooling through both doors");
        }
    }

    private static void ContinentsResolveArchetypes()
    {
        Assert.True(WorldPreset.TryResolve("continents", out WorldPreset preset),
                    "continents preset resolves");
        ContinentLayout layout = preset.Layout;

        foreach (ContinentLayout.Continent continent in layout.Continents)
        {
            // A null Land means the continent's ArchetypeId did not resolve to any archetype.
            Assert.True(continent.Land != null, $"{continent.Id} resolves '{continent.ArchetypeId}'");
        }

        // They are using the vocabulary, not all one shape with different numbers.
        Assert.True(
            layout.Continents.Select(c => c.ArchetypeId).Distinct().Count() >= 3,
            "the continents do not all share one archetype");

        // Pinewood is ranged, Heartland is not — the archetype really changes the land.
        Assert.True(layout.Find("pinewood").Land.SpineStrength
                    > layout.Find("heartland").Land.SpineStrength,
                    "Pinewood is a ranged land and Heartland is not");

        // An id no archetype has must be named, not silently defaulted.
        string json = Godot.FileAccess.GetFileAsString("res://Data/Continents.json")
            .Replace(@"""archetype"": ""nordic""", @"""archetype"": ""no_such_world""");
        // If the shipped file ever stops containing the exact "nordic" text, Replace changes
        // nothing, no problem mentions no_such_world, and this check fails.
        Assert.True(ContinentLayout.Parse(json).Validate().Any(p => p.Contains("no_such_world")),
                    "an unknown archetype is named in the problems");
    }

    private static void OffshoreIsletsAndSignaturesValidate()
    {
        Assert.True(WorldPreset.TryResolve("continents", out WorldPreset preset), "continents preset resolves");
        ContinentLayout layout = preset.Layout;

        // The null check comes first so the dereference below can safely use the null-forgiving
        // operator.
        Assert.True(layout.OffshoreIslets != null, "continents layout declares offshore_islets");
        // Both the chance and the cell size must be strictly positive.
        Assert.True(layout.OffshoreIslets!.Chance > 0f && layout.OffshoreIslets.CellSize > 0f,
                    "offshore_islets has valid scatter parameters");

        // This counts signatures summed over all continents, not the number of continents that
        // have any.
        int withSigs = layout.Continents.Sum(c => c.Signatures.Count);
        Assert.True(withSigs >= 7, $"expected at least 7 signature landforms in Continents.json, found {withSigs}");

        // Scaling that point tenfold pushes the signature far outside its coast, and the test
        // expects the resulting problem to name downs_henge.
        Assert.True(
            ContinentLayout.Parse(Godot.FileAccess.GetFileAsString("res://Data/Continents.json")
                    .Replace(@"""at"": [1200.0, -1400.0]", @"""at"": [12000.0, -14000.0]"))
                .Validate().Any(p => p.Contains("downs_henge")),
            "signature outside coast is reported");

        // Shrinking coast_margin from 3200 to 100 must produce a problem naming offshore_islets.
        Assert.True(
            ContinentLayout.Parse(Godot.FileAccess.GetFileAsString("res://Data/Continents.json")
                    .Replace(@"""coast_margin"": 3200.0", @"""coast_margin"": 100.0"))
                .Validate().Any(p => p.Contains("offshore_islets")),
            "invalid offshore_islets margin is reported");
    }
}
