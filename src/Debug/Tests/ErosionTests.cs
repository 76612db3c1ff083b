using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Actor;
using Zalteno.Core.App;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Terrain;
using Path = System.IO.Path;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Erosion: gullies, terraces and glacial troughs, and the ridge value the
/// mesher derives from the eroded ground.
/// </summary>
public static class ErosionTests
{
    /// <summary>A gap where the eye can see it.</summary>
    static readonly ErosionSettings Strong = new(
        0.7f, 200f, 4, 1.5f, 0.2f,
        0.55f, 0.7f, 0f, 0f, 0f, 0.4f, 900f);

    public static void Register(Suite suite)
    {
        suite.Test("polynomial cos/sin match the library to 1e-5", CosSinAccurate);
        suite.Test("flat ground is left alone", FlatGroundUntouched);
        suite.Test("a slope gets gullies that run down it", GulliesRunDownhill);
        suite.Test("gullies never cut below the profile", NeverBelowProfile);
        suite.Test("gullies are continuous (no seams between cells)", GulliesContinuous);
        suite.Test("terraces flatten treads and leave the lowland", TerracesHaveTreads);
        suite.Test("a continent's landform overrides its archetype", LandformOverrides);
        suite.Test("every continent weathers, deterministically", ContinentsWeather);
        suite.Test("the mesh's ridge reads gullies and spurs, and packs beside the stitch edge", RidgeReadsShape);
        suite.Test("glacial troughs flatten the floor, steepen the walls, leave the peaks", TroughShape);
    }

    static void CosSinAccurate()
    {
        float worst = 0f;
        for (int i = -4000; i <= 4000; i++)
        {
            // i runs from -4000 to 4000, so t spans about ±5.48 revolutions of both signs; whole
            // turns must be reduced away before the polynomial is accurate.
            float t = i * 0.00137f; // revolutions, including wandering phases
            Erosion.CosSin(t, out float c, out float s);
            worst = MathF.Max(worst, MathF.Abs(c - (float)System.Math.Cos(2 * System.Math.PI * t)));
            worst = MathF.Max(worst, MathF.Abs(s - (float)System.Math.Sin(2 * System.Math.PI * t)));
        }
        // The error is checked against cos and sin of 2πt, so CosSin takes its angle in
        // revolutions, not radians.
        Assert.True(worst < 1e-5f, $"worst error {worst:E2}");
    }

    /// <summary>Zero slope must be exactly zero cut, with no ridge.</summary>
    static void FlatGroundUntouched()
    {
        for (int i = 0; i < 50; i++)
        {
            float x = i * 37f, z = i * -11f;
            // Both slope arguments are zero, so the height must come back as exactly 40; an Equal,
            // not a Near, catches any stray rounding.
            float y = Erosion.Gullies(7, x, z, 40f, 0f, 0f, Strong, out float ridge);
            Assert.Equal(40f, y, "zero slope, zero cut");
            Assert.Equal(0f, ridge, "no ridge where nothing was cut");
        }
    }

    /// <summary>Gullies run down the slope, so samples 8 m apart differ far
    /// more across the slope than along it.</summary>
    static void GulliesRunDownhill()
    {
        // Slope 0.6 is along x only, so x is downhill and z runs across the slope. Subtracting the
        // 300 base leaves just the cut.
        float Cut(float x, float z) =>
            Erosion.Gullies(3, x, z, 300f, 0.6f, 0f, Strong, out _) - 300f;
        double across = 0, along = 0;
        int n = 0;
        // Steps of 23 m and 29 m give 87 × 69 = 6003 sample points.
        for (float x = 0; x < 2000; x += 23f)
            for (float z = 0; z < 2000; z += 29f)
            {
                float c = Cut(x, z);
                across += MathF.Abs(Cut(x, z + 8f) - c); // across the slope: over gullies and spurs
                along += MathF.Abs(Cut(x + 8f, z) - c);  // down it: along the same gully
                n++;
            }
        // Both sums share the same n, so comparing them directly is the same as comparing the
        // means.
        Assert.True(across > 1.5 * along,
            $"mean change across {across / n:0.00} m vs along {along / n:0.00} m per 8 m");
    }

    static void NeverBelowProfile()
    {
        // Harsher settings than Strong, with a sloping ground, so a cut that overshoots the floor
        // would show.
        var spec = new ErosionSettings(2f, 800f, 6, 1.5f, 0.2f, 1f, 0.7f, 0f, 0f, 0f, 0.4f, 900f);
        for (int i = 0; i < 2000; i++)
        {
            // (i % 40) * 1.5 gives reliefs from 0 to 58.5 in 1.5 m steps, including ground already
            // at zero.
            float y0 = i % 40 * 1.5f;
            float y = Erosion.Gullies(11, i * 13.7f, i * 7.1f, y0, 1.1f, -0.4f, spec, out _);
            // Zero is the floor. The 1e-4 allowance only absorbs float rounding.
            Assert.True(y >= -0.0001f, $"relief {y0} cut to {y}");
            Assert.True(y <= y0 + 432.00003f, $"relief {y0} raised to {y}");
        }
    }

    /// <summary>A seam between cells would show as a jump, so nothing may move
    /// much between samples 0.5 m apart.</summary>
    static void GulliesContinuous()
    {
        float worst = 0f;
        // The 2000 sample pairs cross the origin, so cells with negative coordinates are covered
        // too.
        for (float x = -500; x < 500; x += 0.5f)
        {
            float a = Erosion.Gullies(5, x, 77f, 200f, 0.4f, 0.3f, Strong, out _);
            float b = Erosion.Gullies(5, x + 0.5f, 77f, 200f, 0.4f, 0.3f, Strong, out _);
            worst = MathF.Max(worst, MathF.Abs(b - a));
        }
        Assert.True(worst < 1.5f, $"largest step between samples 0.5 m apart: {worst:0.00} m");
    }

    static void TerracesHaveTreads()
    {
        var spec = new ErosionSettings(0f, 420f, 4, 1.5f, 0.2f, 0.55f, 0.7f, 20f, 1f, 0f, 0.4f, 900f);
        // Height 3 is below the terraced band, so it must come back unchanged.
        Assert.Equal(3f, Erosion.Terraces(1, 10, 10, 3f, 0.5f, spec), "low ground untouched");
        int tread = 0, riser = 0;
        // 280 steps of 0.5 m. A tread is a step where the output moves under 0.1 m while the input
        // moves 0.5 m.
        for (float y = 60; y < 200; y += 0.5f)
        {
            float a = Erosion.Terraces(1, 0, 0, y, 0.5f, spec);
            float b = Erosion.Terraces(1, 0, 0, y + 0.5f, 0.5f, spec);
            if (MathF.Abs(b - a) < 0.1f) tread++; else riser++;
        }
        // Integer division: with 280 steps, more than 93 must be tread.
        Assert.True(tread > (tread + riser) / 3, $"{tread} of {tread + riser} steps are tread");
    }

    static void LandformOverrides()
    {
        Assert.True(WorldPreset.TryResolve("continents", out var preset), "continents preset resolves");
        foreach (var c in preset.Layout.Continents)
        {
            var land = c.Land;
            // The lookup returns null for a key the landform lacks, so ReadErosion falls back to
            // the archetype's value.
            var spec = LandArchetype.ReadErosion(k =>
                    c.Landform.TryGetValue(k, out float v) ? v : null, land.Erosion);
            // A landform that sets the strength wins over the archetype.
            if (c.Landform.TryGetValue("erosion_strength", out float strength))
                Assert.Near(strength, spec.Strength, 1e-6f, $"{c.Id} strength from its landform");
            else
                Assert.Equal(land.Erosion.Strength, spec.Strength, $"{c.Id} strength from its archetype");
        }

        // Absent keys keep the fallback.
        var keep = LandArchetype.ReadErosion(_ => null,
                                             new ErosionSettings(0.2f, 333f, 4, 1.5f, 0.2f, 0.55f, 0.7f, 0, 0, 0, 0.4f, 900f));
        Assert.Near(333f, keep.Scale, 0.0001f, "absent keys keep the fallback");
    }

    static void ContinentsWeather()
    {
        Assert.True(WorldPreset.TryResolve("continents", out var preset), "continents preset resolves");
        foreach (var c in preset.Layout.Continents)
        {
            var spec = LandArchetype.ReadErosion(k =>
                    c.Landform.TryGetValue(k, out float v) ? v : null, c.Land.Erosion);
            Assert.True(spec.Gullies, $"{c.Id} has gullies");
        }

        // And it must be deterministic: same world, same ground to the bit.
        var a = new TerrainField(new WorldSeed(44), preset);
        var b = new TerrainField(new WorldSeed(44), preset);
        for (int i = 0; i < 400; i++)
        {
            // The path runs x from -9000 to about 9075 and z from 2000 to about -10648.
            float x = -9000 + i * 45.3f, z = 2000 - i * 31.7f;
            // Comparing bit patterns is stricter than float equality: 0 and -0 differ, and so
            // would any last-bit difference.
            Assert.Equal(BitConverter.SingleToInt32Bits(a.BaseHeight(x, z)),
                         BitConverter.SingleToInt32Bits(b.BaseHeight(x, z)), $"bit-identical at ({x}, {z})");
        }
    }

    /// <summary>The ridge the mesher computes over its own grid: negative in a
    /// gully's hollow, positive on a spur, zero on a steady slope. It is packed
    /// beside the stitch edge, and both must unpack intact.</summary>
    static void RidgeReadsShape()
    {
        // A 21 × 21 grid with coordinates -10 to 10. Index 220 = 10 × 21 + 10 is the middle cell,
        // at (0, 0).
        int n = 21;
        float[] Grid(Func<float, float, float> h)
        {
            var g = new float[n * n];
            for (int r = 0; r < n; r++)
                for (int c = 0; c < n; c++)
                    g[r * n + c] = h(c - 10, r - 10);
            return g;
        }

        const int centre = 220;
        float RidgeAtCentre(Func<float, float, float> h)
            => ChunkMesher.Ridge(Grid(h), centre, n, 1f);

        // A slope down x with a wave across it: the centre sits in the hollow
        // of one shape and on the crest of the other.
        float hollow = RidgeAtCentre((x, z) => -0.5f * x - 5f * MathF.Cos(2f * MathF.PI * z / 60f));
        float spur = RidgeAtCentre((x, z) => -0.5f * x + 5f * MathF.Cos(2f * MathF.PI * z / 60f));
        // A plane has no curvature, so its ridge must be zero however it tilts.
        float plane = RidgeAtCentre((x, z) => -0.5f * x + 0.2f * z + 40f);
        Assert.True(hollow < -0.5f, $"gully bottom reads {hollow:0.00}");
        Assert.True(spur > 0.5f, $"spur crest reads {spur:0.00}");
        Assert.Near(0f, plane, 0.001f, "a steady slope is neither");

        // A whole edge plus a scaled ridge unpacks to both, for every edge
        // from 0 to 4 and ridges from -1 to 1.
        for (int edge = 0; edge <= 4; edge++)
            for (float ridge = -1f; ridge <= 1f; ridge += 0.25f)
            {
                // The ridge offset stays within ±0.45, under half a unit, so the edge is still the
                // nearest whole number. For example, edge 2 with ridge -1 packs to 1.55, and edge
                // 0 with ridge -1 packs to -0.45.
                float packed = edge + 0.45f * ridge;
                Assert.Equal(edge, ChunkMesher.EdgeOf(packed), $"edge {edge} survives ridge {ridge}");
                Assert.Near(ridge, ChunkMesher.RidgeOf(packed), 1e-5f, $"ridge {ridge} survives edge {edge}");
            }
    }

    /// <summary>The trough profile by itself: zero stays zero, high ground is
    /// left alone with a slope of 1, the floor is flattened, the walls are
    /// steepened, and the reported slope matches the profile.</summary>
    static void TroughShape()
    {
        var glacial = new ErosionSettings(0f, 420f, 4, 1.5f, 0.2f, 0.55f, 0.7f,
            0, 0, 0.7f, 0.45f, 900f);
        Assert.Equal(0f, Erosion.Trough(0f, glacial, out _), "the floor stays at the floor");
        // Above the trough band, the input and its slope of 1 must pass through exactly.
        Assert.Equal(0.8f, Erosion.Trough(0.8f, glacial, out float peak), "peaks untouched");
        Assert.Equal(1f, peak, "and their slope too");

        Erosion.Trough(0.02f, glacial, out float near);
        Assert.True(near < 0.4f, $"the floor keeps {near:0.00} of its slope");
        float steepest = 0f, last = 0f;
        // Starting at 0.001 keeps r - 5e-4 positive, so the central difference never samples below
        // zero.
        for (float r = 0.001f; r < 0.6f; r += 0.001f)
        {
            float y = Erosion.Trough(r, glacial, out float slope);
            // Rises with the ground, never lowers it, and never past what it gave.
            Assert.True(y >= last, $"rises monotonically at {r:0.000}");
            Assert.True(y <= r + 1e-6f, $"never raised at {r:0.000}");
            last = y;
            steepest = MathF.Max(steepest, slope);
            // The slope it reports is the slope it changed by.
            Assert.Near((Erosion.Trough(r + 5e-4f, glacial, out _)
                       - Erosion.Trough(r - 5e-4f, glacial, out _)) / 1e-3f, slope, 0.02f,
                        $"slope at {r:0.000}");
        }
        Assert.True(steepest > 1.2f && steepest < 1.7f, $"walls up to {steepest:0.00} times as steep");

        // Only the cold-north continents carve troughs.
        Assert.True(WorldPreset.TryResolve("continents", out var preset), "continents preset resolves");
        foreach (var c in preset.Layout.Continents)
        {
            var spec = LandArchetype.ReadErosion(key =>
                    c.Landform.TryGetValue(key, out float v) ? v : null, c.Land.Erosion);
            // Exactly frostlands and pinewood carve troughs; any other continent must not.
            Assert.Equal(c.Id is "frostlands" or "pinewood", spec.Troughs, $"{c.Id}: troughs only in the cold north");
        }
    }
}
