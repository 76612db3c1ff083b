/*
 * Self-test checks for the terrain generator under the "continents" preset. The checks register
 * with a Suite, and nearly all of them read one shared TerrainField built lazily from seed 44.
 * Each test takes points from the layout's continent centres, radii and signature sites, reads
 * height, continentalness, climate, region or water level there, and asserts orderings and
 * thresholds rather than exact values. Helpers walk straight lines between centres, average small
 * sample windows, scan grids and look up sites by id. The determinism checks build fresh fields
 * with seeds 44 and 45 and compare them with the shared one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using static Zalteno.Core.World.Gen.Frontier;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Focused coverage for the continent mini-world generation layer.
/// </summary>
public static class ContinentFieldTests
{
    /// <summary>
    /// Lazy builds the field once, when a test first touches Field, and every test then shares it.
    /// The preset assertion runs inside the factory, so a missing preset fails whichever test runs
    /// first. With the default thread-safety mode, Lazy&lt;T&gt; caches a factory exception and
    /// rethrows it on each later access.
    /// </summary>
    private static readonly Lazy<TerrainField> LazyField = new(() =>
    {
        Assert.True(WorldPreset.TryResolve("continents", out var preset),
            "continents preset resolves");
        // Seed 44 is the seed that the determinism and islet tests rebuild with to get
        // bit-identical fields.
        return new TerrainField(new WorldSeed(44), preset);
    });

    private static TerrainField Field => LazyField.Value;

    /// <summary>Registers the ContinentField checks.</summary>
    public static void Register(Suite suite)
    {
        // Each name is paired with one private method below. The suite receives them in this
        // order.
        suite.Test("continents field is present only for continents preset",
            ContinentsOnlyOnContinentsPreset);
        suite.Test("continent centres are land and northwest ocean is sea",
            CentresAreLandAndFarPointIsSea);
        suite.Test("open sea along straits between continents is under water",
            StraitsAreUnderWater);
        suite.Test("slopes across straits and ownership boundaries have no walls",
            SlopesAcrossBoundariesAreGentle);
        suite.Test("rings and regions come from the layout",
            RingsAndRegionsFollowLayout);
        suite.Test("climate follows the layout with geographic temperature and moisture ordering",
            ClimateFollowsLayout);
        suite.Test("determinism: height across continents is bit-for-bit identical for same seed",
            DeterminismAcrossContinents);
        suite.Test("mountain relief is scaled per continent mini-world",
            ContinentsScaleMountainRelief);
        suite.Test("mapped ownership is consistent within continent footprints",
            OwnershipFootprintsAreConsistent);
        suite.Test("offshore islets scatter in straits clear of continents and are deterministic",
            OffshoreIsletsScatterInStraitsClearOfContinents);
        suite.Test("continent signature landforms shape terrain, water basins, and oasis microclimates",
            SignatureLandformsShapeContinents);
        suite.Test("Heartland meadow, Wildmark mire, Frostlands cirque and Sunlands canyon shape their continents",
            SecondSignaturesShapeContinents);
    }

    /// <summary>Verifies continent layer belongs only to the continents preset.</summary>
    private static void ContinentsOnlyOnContinentsPreset()
    {
        Assert.True(WorldPreset.TryResolve("continents", out WorldPreset contPreset),
            "continents preset resolves");
        Assert.True(WorldPreset.TryResolve("archipelago", out WorldPreset archPreset),
            "archipelago preset resolves");
        Assert.True(WorldPreset.TryResolve("scandinavia", out WorldPreset scandiaPreset),
            "scandinavia preset resolves");

        // The archipelago and scandinavia fields are built with the same seed 44, so only the
        // preset differs between them and the continents field.
        Assert.True(Field.Continents != null,
            "Continents is non-null for continents preset");

        TerrainField archField = new(new WorldSeed(44), archPreset);
        Assert.True(archField.Continents == null,
            "Continents is null for archipelago preset");

        TerrainField scandiaField = new(new WorldSeed(44), scandiaPreset);
        Assert.True(scandiaField.Continents == null,
            "Continents is null for scandinavia preset");
    }

    private static void CentresAreLandAndFarPointIsSea()
    {
        ContinentField continents = Field.Continents;

        foreach (ContinentLayout.Continent continent in continents.Layout.Continents)
        {
            // Height and continentalness must both be positive at every centre.
            float h = Field.Height(continent.X, continent.Z);
            float c = Field.Continentalness(continent.X, continent.Z);

            Assert.True(h > 0f,
                $"continent {continent.Id} centre height ({h:0.0} m) is land");
            Assert.True(c > 0f,
                $"continent {continent.Id} centre continentalness ({c:0.00}) is land");

            // The centre must also resolve to its own continent, so no neighbour's footprint may
            // reach across and claim it.
            ContinentLayout.Continent nearest = continents.Nearest(continent.X, continent.Z);
            Assert.Equal(continent.Id, nearest.Id,
                $"continent {continent.Id} nearest at centre");
        }

        // Far ocean in the northwest must remain below sea level.
        float ocean = Field.Height(-45000f, -45000f);
        // The far-northwest probe lies outside every continent and checks that the open ocean
        // stays below zero.
        Assert.True(ocean < 0f, $"point (-45000, -45000) is under water: {ocean:0.0} m");
    }

    private static void StraitsAreUnderWater()
    {
        ContinentLayout layout = Field.Continents.Layout;
        ContinentLayout.Continent heartland = layout.Find("heartland");
        ContinentLayout.Continent wildmark = layout.Find("wildmark");

        Assert.True(heartland != null, "heartland continent exists");
        Assert.True(wildmark != null, "wildmark continent exists");

        float dx = wildmark.X - heartland.X;
        float dz = wildmark.Z - heartland.Z;
        // Samples are spaced about 100 m apart along the line. A 14,000 m gap gives 140 segments,
        // which makes 141 samples counting both endpoints.
        int segments = (int)MathF.Round(MathF.Sqrt(dx * dx + dz * dz) / 100f);

        // Both endpoints are continent centres and must read as land.
        float h0 = Field.Height(heartland.X, heartland.Z);
        Assert.Finite(h0, "Heartland centre height is finite");
        Assert.True(h0 > 0f,
            $"Heartland centre height ({h0:0.0} m) is above 0");

        float h1 = Field.Height(wildmark.X, wildmark.Z);
        Assert.Finite(h1, "Wildmark centre height is finite");
        Assert.True(h1 > 0f,
            $"Wildmark centre height ({h1:0.0} m) is above 0");

        // Only one sample deeper than -20 m is needed. Shallow shelves elsewhere on the line do
        // not fail the test.
        bool anyBelowThreshold = false;
        for (int i = 0; i <= segments; i++)
        {
            float t = (float)i / segments;
            float x = heartland.X + t * dx;
            float z = heartland.Z + t * dz;

            float h = Field.Height(x, z);
            Assert.Finite(h, $"height at ({x:0}, {z:0}) along Heartland-Wildmark line is finite");

            if (h < -20f)
            {
                anyBelowThreshold = true;
            }
        }

        Assert.True(anyBelowThreshold,
            "at least one sample along the Heartland-Wildmark line is below -20 m");
    }

    /// <summary>
    /// Three neighbour pairs are checked: two straits leaving the Heartland and one between the
    /// Pinewood and the Frostlands.
    /// </summary>
    private static void SlopesAcrossBoundariesAreGentle()
    {
        ContinentLayout layout = Field.Continents.Layout;
        ContinentLayout.Continent heartland = layout.Find("heartland");
        ContinentLayout.Continent wildmark = layout.Find("wildmark");
        ContinentLayout.Continent downs = layout.Find("downs");
        ContinentLayout.Continent pinewood = layout.Find("pinewood");
        ContinentLayout.Continent frostlands = layout.Find("frostlands");

        AssertSmoothTransition(heartland, wildmark);
        AssertSmoothTransition(heartland, downs);
        AssertSmoothTransition(pinewood, frostlands);
    }

    /// <summary>
    /// By default a step must stay under 12 m per roughly 10 m of travel. That bounds the sea-floor
    /// slope at about 1.2 m per metre.
    /// </summary>
    private static void AssertSmoothTransition(
        ContinentLayout.Continent from,
        ContinentLayout.Continent to,
        float maxDelta = 12f,
        float nominalStep = 10f)
    {
        float dx = to.X - from.X;
        float dz = to.Z - from.Z;
        // A 5,000 m line with a 10 m nominal step gives 500 segments. Dividing by the rounded
        // count keeps the last sample exactly on the far centre.
        int segments = (int)MathF.Round(MathF.Sqrt(dx * dx + dz * dz) / nominalStep);

        // The walk starts from the first centre and the loop starts at i = 1. Each step is
        // therefore the height difference between two adjacent samples.
        float previousHeight = Field.Height(from.X, from.Z);
        float previousContinentalness = Field.Continentalness(from.X, from.Z);

        for (int i = 1; i <= segments; i++)
        {
            float t = (float)i / segments;
            float x = from.X + t * dx;
            float z = from.Z + t * dz;

            float h = Field.Height(x, z);
            float step = MathF.Abs(h - previousHeight);
            float c = Field.Continentalness(x, z);

            // Only check steps in open sea, where neither neighbour reads as land.
            if (c <= 0.02f && previousContinentalness <= 0.02f)
            {
                // A step is only judged when both samples have continentalness at or below 0.02.
                // Coasts and continental slopes are skipped, so only the open sea floor must be
                // free of walls.
                Assert.True(step < maxDelta,
                    $"height step of {step:0.00} m between neighbours along " +
                    $"{from.Id}->{to.Id} exceeds {maxDelta} m at step {i} ({x:0}, {z:0})");
            }

            // Both previous values are updated even when the step was skipped. That way the next
            // comparison is always between neighbours.
            previousContinentalness = c;
            previousHeight = h;
        }
    }

    private static void RingsAndRegionsFollowLayout()
    {
        foreach (ContinentLayout.Continent continent in Field.Continents.Layout.Continents)
        {
            // RingAt is the statically imported Frontier helper. It derives the ring from the
            // preset and position alone, so the layout's stored ring must agree with it.
            Ring ring = RingAt(Field.Preset, continent.X, continent.Z);
            Assert.Equal((Ring)continent.Ring, ring, $"ring at {continent.Id} centre");

            // KindAt reports through its return value whether any region was found. The second out
            // value is not needed here.
            Assert.True(
                Field.Regions.KindAt(continent.X, continent.Z, out RegionKind kind, out _),
                $"region kind at {continent.Id} centre is found");
            Assert.Equal(continent.Region, kind, $"region kind at {continent.Id} centre matches layout");
        }
    }

    private static void ClimateFollowsLayout()
    {
        ContinentLayout layout = Field.Continents.Layout;

        foreach (ContinentLayout.Continent continent in layout.Continents)
        {
            // Sampled at the exact centre, temperature must sit within 0.35 of the region's
            // nominal climate temperature.
            TerrainSample sample = Field.Sample(continent.X, continent.Z);
            Assert.Near(
                Regions.Climate(continent.Region).Temperature,
                sample.Temperature,
                tolerance: 0.35f,
                what: $"temperature at {continent.Id} centre");
        }

        ContinentLayout.Continent frostlands = layout.Find("frostlands");
        ContinentLayout.Continent pinewood = layout.Find("pinewood");
        ContinentLayout.Continent heartland = layout.Find("heartland");
        ContinentLayout.Continent sunlands = layout.Find("sunlands");
        ContinentLayout.Continent dunes = layout.Find("dunes");
        ContinentLayout.Continent wildmark = layout.Find("wildmark");

        // The ordering checks use 5×5 window averages instead of one point, so local noise cannot
        // flip them. Temperatures must rise strictly from the Frostlands through the Pinewood and
        // the Heartland to the Sunlands.
        float tFrost = SampleCoreClimate(Field, frostlands).Temperature;
        float tPine = SampleCoreClimate(Field, pinewood).Temperature;
        float tHeart = SampleCoreClimate(Field, heartland).Temperature;
        float tSun = SampleCoreClimate(Field, sunlands).Temperature;

        // Moisture is compared for one pair only: the Dunes must average drier than the Wildmark.
        float mDunes = SampleCoreClimate(Field, dunes).Moisture;
        float mWild = SampleCoreClimate(Field, wildmark).Moisture;

        Assert.True(tFrost < tPine,
            $"frostlands temp ({tFrost:0.00}) < pinewood temp ({tPine:0.00})");
        Assert.True(tPine < tHeart,
            $"pinewood temp ({tPine:0.00}) < heartland temp ({tHeart:0.00})");
        Assert.True(tHeart < tSun,
            $"heartland temp ({tHeart:0.00}) < sunlands temp ({tSun:0.00})");

        Assert.True(mDunes < mWild,
            $"dunes moist ({mDunes:0.00}) < wildmark moist ({mWild:0.00})");
    }

    /// <summary>
    /// Returns the mean temperature and mean moisture over 25 samples. The count is fixed, so the
    /// division never sees zero.
    /// </summary>
    private static (float Temperature, float Moisture) SampleCoreClimate(
        TerrainField field,
        ContinentLayout.Continent continent)
    {
        // A small sample window inside the continent core (within 40 % of the
        // radius) to read the regional climate without edge noise.
        float sumT = 0f;
        float sumM = 0f;
        int count = 0;
        for (int iz = 0; iz < 5; iz++)
        {
            // For iz from 0 to 4, fz runs -0.4, -0.2, 0, 0.2, 0.4. With RadiusZ 5,000 m that
            // places rows from 2,000 m before the centre to 2,000 m after it.
            float fz = -0.4f + (0.8f * iz / 4f);
            float z = continent.Z + fz * continent.RadiusZ;
            for (int ix = 0; ix < 5; ix++)
            {
                // Columns use the same fractions scaled by RadiusX, so the window stretches with
                // an elliptical footprint.
                float fx = -0.4f + (0.8f * ix / 4f);
                float x = continent.X + fx * continent.RadiusX;
                TerrainSample s = field.Sample(x, z);
                sumT += s.Temperature;
                sumM += s.Moisture;
                count++;
            }
        }
        return (sumT / count, sumM / count);
    }

    private static void DeterminismAcrossContinents()
    {
        // Sample at spread-out points on several different continents.
        (float X, float Z)[] points =
        {
            (0f, 0f),
            (0f, 300f),
            (-13500f, -500f),
            (13800f, 800f),
            (-1500f, -12800f),
            (5000f, -26500f),
            (-2500f, -22700f),
            (12500f, 14500f),
            (-3000f, 25500f),
            (-18500f, 19500f),
        };

        // A second field with the same seed must match the shared one exactly. A field with seed
        // 45 only needs to differ somewhere.
        var same = new TerrainField(new WorldSeed(44), Field.Preset);
        var different = new TerrainField(new WorldSeed(45), Field.Preset);

        bool anyDifferent = false;
        foreach ((float x, float z) in points)
        {
            float h = Field.Height(x, z);

            float hSame = same.Height(x, z);
            // Assert.Identical is used for exact equality of the two heights.
            Assert.Identical(h, hSame, $"height at ({x}, {z}) bit-for-bit determinism");

            float hDiff = different.Height(x, z);
            // Raw bit patterns are compared, so even the smallest float change counts as a
            // difference. One differing point out of the ten is enough.
            if (BitConverter.SingleToInt32Bits(h) != BitConverter.SingleToInt32Bits(hDiff))
            {
                anyDifferent = true;
            }
        }

        Assert.True(anyDifferent, "seed 45 differs at one of the points at least");
    }

    private static void ContinentsScaleMountainRelief()
    {
        ContinentLayout layout = Field.Continents.Layout;
        ContinentLayout.Continent frostlands = layout.Find("frostlands");
        ContinentLayout.Continent heartland = layout.Find("heartland");

        // Both maxima come from the same 60×60 grid shape, so the comparison only reflects how the
        // terrain differs around the two centres.
        float maxFrost = MaxHeightOnGrid(Field, frostlands);
        float maxHeart = MaxHeightOnGrid(Field, heartland);

        Assert.True(maxFrost > maxHeart,
            $"highest height around frostlands ({maxFrost:0.0} m) should be greater than " +
            $"around heartland ({maxHeart:0.0} m)");
    }

    /// <summary>Highest height across a small regular grid centered on this continent.</summary>
    private static float MaxHeightOnGrid(TerrainField field, ContinentLayout.Continent continent, int size = 60, float step = 150f)
    {
        // Starting at float.MinValue lets the first finite height replace it.
        float max = float.MinValue;
        // With size 60, half is 29.5. Offsets run from -29.5 × 150 = -4,425 m to +4,425 m, and
        // because the size is even no sample lands exactly on the centre.
        float half = (size - 1) * 0.5f;
        for (int iz = 0; iz < size; iz++)
        {
            float z = continent.Z + (iz - half) * step;
            for (int ix = 0; ix < size; ix++)
            {
                float x = continent.X + (ix - half) * step;
                float h = field.Height(x, z);
                if (h > max)
                {
                    max = h;
                }
            }
        }
        return max;
    }

    private static void OwnershipFootprintsAreConsistent()
    {
        // A 40×40 grid covers the square from -radius to +radius. With 39 intervals both edges are
        // sampled; a radius of 45,000 m gives about 2,308 m spacing.
        float radius = Field.Preset.WorldRadius;
        const int samples = 40;

        ContinentField field = Field.Continents;
        for (int iz = 0; iz < samples; iz++)
        {
            float z = -radius + (2f * radius) * iz / (samples - 1);
            for (int ix = 0; ix < samples; ix++)
            {
                float x = -radius + (2f * radius) * ix / (samples - 1);
                // This overload also reports an owner index. Here a non-negative index means a
                // mapped continent, and -2 is what the test expects for offshore-islet land.
                float value = field.Continentalness(
                    x, z,
                    out _, out _, out int index);
                // Points at or below 0.05 continentalness are treated as sea and are not checked.
                if (value <= 0.05f)
                {
                    continue;
                }

                // The owner is always the nearest continent, whatever the index says. Its
                // normalized distance is what gets bounded.
                ContinentLayout.Continent owner = field.Nearest(x, z);
                float norm = owner.NormalizedDistance(x, z);
                // Mapped land may extend past its footprint, but only to below 1.4 times the
                // normalized distance.
                if (index >= 0)
                {
                    // Land mapped to a continent stays within 1.4 of its
                    // normalized footprint.
                    Assert.True(norm < 1.4f,
                        $"point ({x:0}, {z:0}) with continentalness {value:0.00} " +
                        $"mapped to {owner.Id} has NormalizedDistance {norm:0.00} >= 1.4");
                    continue;
                }

                // Unmapped land belongs to an offshore islet within the coast margin.
                Assert.Equal(-2, index,
                    $"offshore land at ({x:0}, {z:0}) must be owned by an offshore islet");
                // Excess normalized distance is converted to metres along the same bearing. For
                // example, norm 1.2 with a 6,000 m radius toward the point gives 1,200 m beyond
                // the edge.
                float beyond = (norm - 1f) * owner.RadiusToward(x, z);
                // Islet land must lie within the layout's coast margin plus 400 m of slack.
                Assert.True(beyond <= field.Layout.OffshoreIslets.CoastMargin + 400f,
                    $"offshore islet at ({x:0}, {z:0}) exceeds coast margin ({beyond:0} m)");
            }
        }
    }

    private static void OffshoreIsletsScatterInStraitsClearOfContinents()
    {
        ContinentField field = Field.Continents;
        // The enumeration is copied into a list so it can be counted, indexed and compared with a
        // second run.
        List<ContinentField.OffshoreIslet> islets =
            new(field.EnumerateOffshoreIslets());

        // A dozen or more islets are required across the whole world.
        Assert.True(islets.Count >= 12,
            $"expected at least 12 offshore islets across the straits, found {islets.Count}");

        // The set collects the ids of each islet's nearest continent. At least four distinct ids
        // show the islets are spread around and not clustered.
        HashSet<string> near = [];
        foreach (ContinentField.OffshoreIslet islet in islets)
        {
            near.Add(islet.Nearest.Id);

            // An islet centre reads as islet-owned land.
            float c = field.Continentalness(
                islet.X, islet.Z,
                out _, out _, out int idx);
            Assert.Equal(-2, idx,
                $"islet centre ({islet.X:0}, {islet.Z:0}) must be owned by IsletOwner");
            Assert.True(c > 0.5f,
                $"islet centre continentalness ({c:0.00}) should be solid land");

            float h = Field.Height(islet.X, islet.Z);
            // The centre height must fall strictly between 1 m and 120 m: dry, but not
            // mountainous.
            Assert.True(h > 1f && h < 120f,
                $"islet centre height ({h:0.0} m) should be realistic dry island ground");
        }

        Assert.True(near.Count >= 4,
            $"islets should appear near several continents, found near {near.Count}");

        // Deterministic: regenerate and compare exact positions.
        var other = new TerrainField(new WorldSeed(44), Field.Preset);
        // Positions and radii are compared index by index, so the enumeration order must be
        // reproducible as well.
        var again = new List<ContinentField.OffshoreIslet>(other.Continents.EnumerateOffshoreIslets());
        Assert.Equal(islets.Count, again.Count, "same seed yields identical offshore islet count");
        for (int i = 0; i < islets.Count; i++)
        {
            Assert.Identical(islets[i].X, again[i].X, $"islet {i} X determinism");
            Assert.Identical(islets[i].Z, again[i].Z, $"islet {i} Z determinism");
            Assert.Identical(islets[i].Radius, again[i].Radius, $"islet {i} radius determinism");
        }

        var last = new TerrainField(new WorldSeed(45), Field.Preset);
        var offered = new List<ContinentField.OffshoreIslet>(last.Continents.EnumerateOffshoreIslets());
        // Seed 45 passes if its islet count differs or its first islet moved in X or Z. An empty
        // result also passes, since the seed-44 count is at least 12.
        Assert.True(offered.Count != islets.Count ||
                    (offered.Count > 0 && (offered[0].X != islets[0].X || offered[0].Z != islets[0].Z)),
            "a different seed generates different offshore islets");
    }

    /// <summary>
    /// Each continent carries its signature landform: the desert oasis holds
    /// standing water with a cooler, wetter shore; the Dunes mesa rises above
    /// the desert; the Ashlands caldera crater floor sits well below its rim;
    /// the Pinewood tarn holds water around a raised drowned-outpost pad; the
    /// Downs barrow rises above its plain.
    /// </summary>
    private static void SignatureLandformsShapeContinents()
    {
        // At least seven sites must resolve. Each lookup below throws from FindSite if its id is
        // missing.
        SignatureSites signatures = Field.Signatures;
        Assert.True(signatures != null && signatures.Sites.Count >= 7,
            "continents world resolves authored signature sites");

        // The oasis basin floor sits below its standing water.
        SignatureSite oasis = FindSite(signatures, "dunes_oasis_east");
        // The oasis and tarn checks read Height, where water is judged. The mesa and caldera
        // checks read BaseHeight.
        float oasisFloor = Field.Height(oasis.X, oasis.Z);
        // WaterLevel.At returns whether water stands at the point. It writes the surface level
        // into oasisDepth, which is then compared against the floor.
        Assert.True(WaterLevel.At(Field, oasis.X, oasis.Z, oasisFloor, out float oasisDepth),
            "desert oasis holds standing water");
        Assert.True(oasisFloor < oasisDepth,
            "oasis basin floor sits below water surface");

        // A pocket microclimate: cooler and wetter on the oasis shore than in
        // the dry desert around it.
        TerrainSample oasisShore = Field.Sample(oasis.X + oasis.Radius + 15f, oasis.Z);
        // The shore is read 15 m past the pool radius and the desert 300 m past the rim radius.
        // The shore must be more than 0.25 wetter and more than 0.15 cooler.
        TerrainSample oasisOutside = Field.Sample(oasis.X + oasis.RimRadius + 300f, oasis.Z);
        Assert.True(oasisShore.Moisture > oasisOutside.Moisture + 0.25f,
            $"oasis shore moisture ({oasisShore.Moisture:0.00}) should exceed surrounding desert ({oasisOutside.Moisture:0.00})");
        Assert.True(oasisShore.Temperature < oasisOutside.Temperature - 0.15f,
            $"oasis shore temperature ({oasisShore.Temperature:0.00}) should be cooler than surrounding desert ({oasisOutside.Temperature:0.00})");

        // The Dunes mesa: its table rises well above the surrounding desert floor.
        SignatureSite mesa = FindSite(signatures, "dunes_mesa_north");
        float mesaTop = Field.BaseHeight(mesa.X, mesa.Z);
        // The plain is read 80 m east of the rim. The table must stand over 22 m above it.
        float mesaPlain = Field.BaseHeight(mesa.X + mesa.RimRadius + 80f, mesa.Z);
        Assert.True(mesaTop > mesaPlain + 22f,
            $"mesa top ({mesaTop:0.0} m) should rise cleanly above desert floor ({mesaPlain:0.0} m)");

        // The Ashlands caldera: a crater floor sunk far below its rim.
        SignatureSite caldera = FindSite(signatures, "ashlands_caldera");
        float crater = Field.BaseHeight(caldera.X, caldera.Z);
        // The rim is probed one radius toward -Z and one radius toward -X.
        float calderaRim = Field.BaseHeight(caldera.X, caldera.Z - caldera.Radius);
        float calderaRim2 = Field.BaseHeight(caldera.X - caldera.Radius, caldera.Z);
        // Taking the higher of the two probes means only one side of the rim needs to clear the
        // crater floor by 20 m.
        float calderaWall = MathF.Max(calderaRim, calderaRim2);
        Assert.True(calderaWall > crater + 20f,
            $"caldera rim ({calderaWall:0.0} m) should tower over crater floor ({crater:0.0} m)");
        // The crater floor must also stay at or above 5 m, so it never becomes a sea inlet.
        Assert.True(crater >= 5f,
            $"caldera floor ({crater:0.0} m) stays dry above sea level");

        // The Pinewood tarn has standing water in its basin, with a
        // drowned stone-outpost pad rising above it at the heart.
        SignatureSite tarn = FindSite(signatures, "pinewood_tarn");
        // The pool is probed at 0.65 of the radius east of the centre, because the centre itself
        // holds the raised pad.
        float tarnPoolX = tarn.X + tarn.Radius * 0.65f;
        float tarnFloor = Field.Height(tarnPoolX, tarn.Z);
        Assert.True(WaterLevel.At(Field, tarnPoolX, tarn.Z, tarnFloor, out float tarnDepth),
            "Pinewood tarn has standing water in its basin");
        Assert.True(tarnFloor < tarnDepth, "tarn basin floor sits below water level");
        float tarnIsland = Field.Height(tarn.X, tarn.Z);
        // The pad at the centre must clear the tarn's surface by more than 0.5 m.
        Assert.True(tarnIsland > tarnDepth + 0.5f,
            $"central drowned-outpost pad ({tarnIsland:0.0} m) rises above tarn water ({tarnDepth:0.0} m)");

        // The Downs barrow: a raised mound above the surrounding plain.
        SignatureSite downs = FindSite(signatures, "downs_henge");
        float mound = Field.Height(downs.X, downs.Z);
        // The plain is read 60 m past the rim. The crown must stand more than 6 m above it.
        float moundPlain = Field.Height(downs.X + downs.RimRadius + 60f, downs.Z);
        Assert.True(mound > moundPlain + 6f,
            $"Downs barrow crown ({mound:0.0} m) rises above surrounding plain ({moundPlain:0.0} m)");
        // The crown must also be non-editable, so it cannot be dug away.
        Assert.False(Field.IsEditable(downs.X, downs.Z),
            "Downs stone henge clearing is protected from digging");
    }

    /// <summary>
    /// Every continent carries a signature landform, and four of them shape
    /// their continents as designed: a level meadow on the Heartland, a peat
    /// mire in the Wildmark, a cirque whose headwall towers over its level
    /// floor in the Frostlands and a canyon whose walls rise either side of
    /// its dry bed in the Sunlands.
    /// </summary>
    private static void SecondSignaturesShapeContinents()
    {
        SignatureSites signatures = Field.Signatures;
        // This test reads the layout from the preset, where the others go through
        // Field.Continents.
        ContinentLayout layout = Field.Preset.Layout;

        // Every continent answers with a landform of its own.
        foreach (ContinentLayout.Continent continent in layout.Continents)
        {
            // Each continent must list at least one signature.
            Assert.True(continent.Signatures.Count > 0,
                continent.Id + " has a signature landform");
        }

        // The meadow terrace is level: a gentle roll only, on a ring at 80 %
        // of its radius.
        SignatureSite meadow = FindSite(signatures, "heartland_meadow");
        float low = float.MaxValue;
        float high = float.MinValue;
        // Sixteen bearings from PondShape.RingDirection sample a ring at 80 % of the meadow
        // radius. The spread between the lowest and highest reading must stay under 6 m.
        for (int i = 0; i < 16; i++)
        {
            (float dx, float dz) = PondShape.RingDirection(i);
            float h = Field.BaseHeight(
                meadow.X + dx * meadow.Radius * 0.8f,
                meadow.Z + dz * meadow.Radius * 0.8f);
            low = MathF.Min(low, h);
            high = MathF.Max(high, h);
        }
        Assert.True(high - low < 6f,
            $"the meadow terrace is level, a gentle roll only ({high - low:0.0} m across 80 % of it)");
        // The lowest ring sample must exceed 4 m, and the centre must be non-editable.
        Assert.True(low > 4f, $"the meadow ({low:0.0} m) stands clear of the sea");
        Assert.False(Field.IsEditable(meadow.X, meadow.Z),
            "the meadow's clearing is protected from digging");

        // The mire basin sits well below the forest around it.
        SignatureSite mire = FindSite(signatures, "wildmark_mire");
        // The basin is read at 0.3 of the radius and the forest 150 m past the rim. The basin must
        // lie more than 3 m lower, yet above 2 m.
        float bottom = Field.BaseHeight(mire.X + mire.Radius * 0.3f, mire.Z);
        float floor = Field.BaseHeight(mire.X + mire.RimRadius + 150f, mire.Z);
        Assert.True(bottom < floor - 3f,
            $"the mire floor ({bottom:0.0} m) is sunk below the forest round it ({floor:0.0} m)");
        Assert.True(bottom > 2f,
            $"the mire floor ({bottom:0.0} m) stays above the sea: a fen, not an inlet");

        // Its pool is open black water.
        float poolX = mire.X;
        // At the centre, water must stand and the bottom must lie below its surface. Both are
        // combined into one assertion.
        float poolBottom = Field.Height(poolX, mire.Z);
        Assert.True(WaterLevel.At(Field, poolX, mire.Z, poolBottom, out float poolSurface)
            && poolBottom < poolSurface,
            "the mire has a black pool of standing water");

        // The sphagnum ground is wetter than the forest round it.
        TerrainSample mireIn = Field.Sample(mire.X + mire.Radius * 0.5f, mire.Z);
        // The wet reading sits at half the radius and the dry one 900 m past the rim. The mire
        // must be wetter by more than 0.05.
        TerrainSample mireOut = Field.Sample(mire.X + mire.RimRadius + 900f, mire.Z);
        Assert.True(mireIn.Moisture > mireOut.Moisture + 0.05f,
            $"the mire ({mireIn.Moisture:0.00}) is wetter than the wood beyond it ({mireOut.Moisture:0.00})");

        // The cirque: headwall up the valley, floor before the mouth that
        // faces the landing. Its frame point is the Frostlands landing bearing.
        SignatureSite cirque = FindSite(signatures, "frostlands_cirque");
        // First throws if no continent has the id frostlands.
        ContinentLayout.Continent frostlands = layout.Continents.First(c => c.Id == "frostlands");
        float fwdX = frostlands.LandingX;
        float fwdZ = frostlands.LandingZ;
        // LandingX and LandingZ are treated as a vector and scaled to unit length. For example,
        // (3000, -4000) has length 5000 and becomes (0.6, -0.8).
        float fwdLength = MathF.Sqrt(fwdX * fwdX + fwdZ * fwdZ);
        fwdX /= fwdLength;
        fwdZ /= fwdLength;
        float floorH = Field.BaseHeight(cirque.X, cirque.Z);
        // The headwall is probed 1.1 radii against the forward direction and the mouth 1.1 radii
        // along it. The wall must top the floor by 25 m and the mouth by 15 m.
        float wallH = Field.BaseHeight(cirque.X - fwdX * cirque.Radius * 1.1f, cirque.Z - fwdZ * cirque.Radius * 1.1f);
        float outerH = Field.BaseHeight(cirque.X + fwdX * cirque.Radius * 1.1f, cirque.Z + fwdZ * cirque.Radius * 1.1f);
        Assert.True(wallH > floorH + 25f,
            $"the cirque headwall ({wallH:0.0} m) towers over its floor ({floorH:0.0} m)");
        Assert.True(wallH > outerH + 15f,
            $"the cirque opens toward the landing: headwall {wallH:0.0} m, mouth {outerH:0.0} m");

        // The floor is level enough for the field station pad.
        float floorSpot = Field.BaseHeight(
            cirque.X + fwdX * cirque.Radius * 0.3f,
            cirque.Z + fwdZ * cirque.Radius * 0.3f);
        // A point 0.3 radii toward the mouth must lie within 6 m of the centre height, so a pad
        // fits.
        Assert.True(MathF.Abs(floorSpot - floorH) < 6f,
            $"the cirque floor is level enough for the station ({floorH:0.0} vs {floorSpot:0.0} m)");
        float corrieTemperature = Field.Sample(cirque.X, cirque.Z).Temperature;
        // The comparison point is 1,500 m east of the rim. The corrie centre must be strictly
        // colder than it.
        float beyondTemperature = Field.Sample(cirque.X + cirque.RimRadius + 1500f, cirque.Z).Temperature;
        Assert.True(corrieTemperature < beyondTemperature,
            $"the corrie ({corrieTemperature:0.00}) is colder than the land beyond it ({beyondTemperature:0.00})");
        // The pad is marked non-editable at the cirque centre.
        Assert.False(Field.IsEditable(cirque.X, cirque.Z),
            "the station pad on the cirque floor is protected from digging");

        // The Sunlands canyon: its rim lips stand well above the wash floor,
        // a wall either side.
        SignatureSite canyon = FindSite(signatures, "sunlands_canyon");
        float washLow = float.MaxValue;
        // (-DirZ, DirX) is (DirX, DirZ) turned a quarter turn. The nine samples at 15 m spacing
        // span ±60 m perpendicular to the canyon direction, and the minimum finds the bed anywhere
        // in that span.
        for (int s = -4; s <= 4; s++)
        {
            float along = s * 15f;
            washLow = MathF.Min(washLow, Field.BaseHeight(
                canyon.X + -canyon.DirZ * along,
                canyon.Z + canyon.DirX * along));
        }
        // One lip is read at the pad.
        float padBase = Field.BaseHeight(canyon.PadX, canyon.PadZ);
        // The other lip is the pad mirrored through the canyon centre, at 2C − P. A centre at
        // (100, 0) with the pad at (160, 0) gives (40, 0).
        float outerBase = Field.BaseHeight(
            2f * canyon.X - canyon.PadX, 2f * canyon.Z - canyon.PadZ);
        // The lower of the two lips must clear the bed by 18 m, so a wall stands on each side.
        Assert.True(MathF.Min(padBase, outerBase) > washLow + 18f,
            $"the canyon is deep, a wall either side: lips {padBase:0.0} and {outerBase:0.0} m over a bed at {washLow:0.0} m");
        Assert.True(washLow > 3f,
            $"the canyon bed ({washLow:0.0} m) stays dry");

        // The wash closes at its top end, so the canyon is contained.
        float closedBase = Field.BaseHeight(
            canyon.X + canyon.DirX * (canyon.Radius + 150f),
            canyon.Z + canyon.DirZ * (canyon.Radius + 150f));
        // A point 150 m past the radius along the canyon direction must stand 10 m above the bed,
        // so the wash is closed at that end.
        Assert.True(closedBase > washLow + 10f,
            $"the canyon closes at its end ({closedBase:0.0} m past it vs {washLow:0.0} m bed)");
        Assert.False(Field.IsEditable(canyon.PadX, canyon.PadZ),
            "the canyon's rim ruin pad is protected from digging");

        // And it does not bloom with grass for all that it looks sheltered.
        float bed = Field.Sample(canyon.X, canyon.Z).Moisture;
        // The plain is read 900 m to the side along the same perpendicular. The bed's moisture
        // must not exceed it.
        float plain = Field.Sample(
            canyon.X + -canyon.DirZ * 900f,
            canyon.Z + canyon.DirX * 900f).Moisture;
        Assert.True(bed <= plain,
            $"the canyon ({bed:0.00}) is no wetter than the plain beside it ({plain:0.00})");
    }

    /// <summary>
    /// A linear search by exact id. A missing id throws InvalidOperationException naming it, which
    /// fails the calling test.
    /// </summary>
    private static SignatureSite FindSite(SignatureSites sites, string id)
    {
        foreach (SignatureSite site in sites.Sites)
        {
            if (site.Id == id)
            {
                return site;
            }
        }

        throw new InvalidOperationException($"Signature site '{id}' not found.");
    }
}
