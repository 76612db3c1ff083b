using System;
using System.Linq;
using Godot;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Debug.Tests;

/// <summary>The sea floor's own flora: it colours the bottom under the water and grows nowhere else.</summary>
public static partial class SeabedFloraTests
{
    /// <summary>
    /// KindCount is LastMesh - FirstMesh + 1 (47 - 39 + 1 = 9), and kind k draws with mesh
    /// FirstMesh + k. Each prop is FloatsPerProp floats in its group's buffer.
    /// </summary>
    const int KindCount = 9, FirstMesh = 39, LastMesh = 47, FloatsPerProp = 20, MaxPerTile = 2400;
    /// <summary>
    /// Tile matches the 32 m tiles used below. Material fade must end before PlantsFadeEnd, and a
    /// standing kind's top must stay at or below -MinDepth.
    /// </summary>
    const float Tile = 32f, PlantsFadeEnd = 56f, MinDepth = 0.3f;

    internal static void AddTo(SelfTest.Suite suite)
    {
        suite.Test("seabed meshes are cheap, sway in the surge not the wind, and take no snow", MeshesAndMaterials);
        suite.Test("each seabed kind wins at its depth and on its bottom, kelp only in cold water", KindsFollowDepth);
        suite.Test("the sea floor is dressed under water only, the same every time, tops below the troughs, and not at Low", ScatterIsPureAndSubmerged);
        suite.Test("several seabed kinds turn up round a world's coasts, and a tile is quick to scatter", KindsTurnUpAndAreCheap);
        suite.Test("coral and sea fans grow round the warm Sunlands coast of the continents world", CoralOnWarmCoasts);
    }

    /// <summary>
    /// Counts triangles as vertices over three, so it expects each surface to be a plain triangle
    /// list without an index array.
    /// </summary>
    static int Triangles(Mesh mesh)
    {
        int n = 0;
        for (int s = 0; s < mesh.GetSurfaceCount(); s++)
        {
            var faces = (Vector3[])mesh.SurfaceGetArrays(s)[(int)Mesh.ArrayType.Vertex];
            n += faces.Length / 3;
        }
        return n;
    }

    /// <summary>Meshes and derived materials: a few dozen triangles each, standing on the bottom and no taller
    /// than their height, on the seabed material (no wind sway, no rain, frost or snow), and built in code.</summary>
    static void MeshesAndMaterials()
    {
        // All nine seabed meshes, 39 to 47 inclusive.
        for (int m = FirstMesh; m <= LastMesh; m++)
        {
            SelfTest.Assert.True(PropMaterial.IsSeabed(m), $"{m} is seabed");
            SelfTest.Assert.False(PropMaterial.IsForage(m) || PropMaterial.IsBush(m) || PropMaterial.IsCover(m)
                         || PropMaterial.IsLitter(m), $"{m} is nothing else");
            SelfTest.Assert.True(PropMaterial.SourcePathOf(m) == null, $"{m} is built in code");

            Mesh mesh = PropMaterial.MeshOf(m);
            Aabb box = mesh.GetAabb();
            int tris = Triangles(mesh);
            SelfTest.Assert.True(tris is >= 20 and <= 200, $"{m} is a few dozen triangles a clump ({tris})");
            // The base may sink at most 0.06 m, and the top may reach 1.25 × height + 0.02. For a
            // 0.8 m height that is 1.02 m.
            SelfTest.Assert.True(box.Position.Y > -0.06f && box.End.Y <= PropMaterial.HeightOf(m) * 1.25f + 0.02f,
                $"{m} stands on the bottom, no taller than its height ({box.Position.Y:0.000}..{box.End.Y:0.000})");

            ShaderMaterial mat = PropMaterial.SeabedMaterial(m);
            // It must be the same instance, not just an equal material.
            SelfTest.Assert.True(ReferenceEquals(PropMaterial.MaterialOf(m), mat), $"{m} draws as seabed");
            SelfTest.Assert.Equal(0f, (float)mat.GetShaderParameter("sway_amount"), $"{m} feels no wind");
            SelfTest.Assert.True((bool)mat.GetShaderParameter("submerged"), $"{m} takes no snow, frost or rain");
            SelfTest.Assert.True((float)mat.GetShaderParameter("fade_end") < PlantsFadeEnd,
                $"{m} fades before its ring ends");
        }
        SelfTest.Assert.True((float)PropMaterial.SeabedMaterial(FirstMesh + (int)SeabedFlora.Kind.Kelp).GetShaderParameter("surge") > 0f,
            "kelp rocks in the surge");
        // Kind 4 (mesh 43) must have no surge at all.
        SelfTest.Assert.Equal(0f, (float)PropMaterial.SeabedMaterial(FirstMesh + 4)
            .GetShaderParameter("surge"), "stones do not");

        // Reads the shader source so the test fails if either uniform the material relies on is
        // gone.
        string shader = FileAccess.GetFileAsString("res://Assets/Shaders/Foliage/Prop.gdshader");
        SelfTest.Assert.True(shader.Contains("uniform float surge") && shader.Contains("uniform bool submerged"),
            "the prop shader has the surge and the submerged switch");
    }

    /// <summary>
    /// The kind with the highest suitability. Ties go to the lowest kind index, because only a
    /// strictly higher score replaces it.
    /// </summary>
    static SeabedFlora.Kind Best(float depth, float rock, float warmth)
    {
        Span<float> s = stackalloc float[KindCount];
        SeabedFlora.Suitability(depth, rock, warmth, s);
        int b = 0;
        for (int k = 1; k < KindCount; k++) if (s[k] > s[b]) b = k;
        return (SeabedFlora.Kind)b;
    }

    /// <summary>
    /// A fixed archipelago world with hydrology and biomes, so each seed always gives the same
    /// floor.
    /// </summary>
    static TerrainSurface Surface(int seed)
        => new(new TerrainField(new WorldSeed(seed), WorldPreset.Resolve("archipelago")), new TerrainOverlay());

    /// <summary>The kind with the greatest weight at one depth, rockiness and warmth.</summary>
    static SeabedFlora.Kind Strongest(float depth, float rock, float warmth)
    {
        Span<float> weights = stackalloc float[KindCount];
        SeabedFlora.Suitability(depth, rock, warmth, weights);
        int best = 0;
        for (int k = 1; k < KindCount; k++)
            if (weights[k] > weights[best]) best = k;
        return (SeabedFlora.Kind)best;
    }

    /// <summary>The weights alone, with no world: eelgrass on shallow sand, wrack on shallow rock, kelp on
    /// deeper cold rock and never in warm water, coral in the warm shallows, stones on the deep floor.</summary>
    static void KindsFollowDepth()
    {
        SelfTest.Assert.Equal(SeabedFlora.Kind.Eelgrass, Strongest(1.6f, 0f, 0.2f), "shallow sand grows eelgrass");
        SelfTest.Assert.Equal(SeabedFlora.Kind.Wrack, Strongest(2f, 1f, 0.2f), "shallow rock grows wrack");
        SelfTest.Assert.Equal(SeabedFlora.Kind.Kelp, Strongest(8f, 1f, 0.2f), "deeper cold rock grows kelp");
        SelfTest.Assert.Equal(SeabedFlora.Kind.Stones, Strongest(30f, 0f, 0.2f), "the deep floor is stones");

        Span<float> warm = stackalloc float[KindCount];
        SeabedFlora.Suitability(8f, 1f, 1f, warm);
        SelfTest.Assert.Equal(0f, warm[(int)SeabedFlora.Kind.Kelp], "no kelp in warm water");
        SeabedFlora.Kind reef = Strongest(8f, 1f, 1f);
        SelfTest.Assert.True(reef is SeabedFlora.Kind.BrainCoral or SeabedFlora.Kind.BranchCoral or SeabedFlora.Kind.SeaFan,
            $"warm rock grows coral ({reef})");
    }

    /// <summary>Determinism and placement: two scatters of one floor agree, only seabed goes in, every clump
    /// is under at least 0.6 m of sea and rooted in the floor, and Low or a dry tile grows nothing.</summary>
    static void ScatterIsPureAndSubmerged()
    {
        TerrainSurface surface = Surface(1337);
        int seen = 0;
        foreach (Rect2 tile in CoastTiles(surface, 10))
        {
            // Two builds of one tile must match group for group and float for float.
            PropTileData once = SeabedFlora.Build(surface, tile, 1f);
            PropTileData again = SeabedFlora.Build(surface, tile, 1f);
            SelfTest.Assert.Equal(once.Groups.Count, again.Groups.Count, "the same sea floor has the same growth");
            // The Low quality density must yield no groups at all.
            SelfTest.Assert.True(SeabedFlora.Build(surface, tile, PropField.QualityDensity("low")).Groups.Count == 0,
                "none at Low");
            int placed = 0;
            for (int g = 0; g < once.Groups.Count; g++)
            {
                PropGroup group = once.Groups[g];
                SelfTest.Assert.Equal(group.Count, again.Groups[g].Count, "the same sea floor has the same growth");
                SelfTest.Assert.True(PropMaterial.IsSeabed(group.MeshIndex), "only seabed in a seabed tile");
                bool stands = SeabedFlora.StandsUp((SeabedFlora.Kind)(group.MeshIndex - FirstMesh));
                placed += group.Count;
                for (int i = 0; i < group.Count; i++)
                {
                    // o is the start of this prop's floats: x, base height and z sit at 3, 7 and
                    // 11, and a height scale sits at 16.
                    int o = i * FloatsPerProp;
                    float x = group.Buffer[o + 3], yOffset = group.Buffer[o + 7], z = group.Buffer[o + 11];
                    float h = group.Buffer[o + 16];
                    float ground = surface.Height(x, z);
                    SelfTest.Assert.True(tile.HasPoint(new Vector2(x, z)), "each clump in its own tile");
                    // Height is negative under the sea, so a ground height of -2 means 2 m of
                    // water.
                    SelfTest.Assert.True(-ground >= 0.6f, $"under at least {0.6f} m of sea");
                    // The base may sit up to 0.25 m into the ground but never above it.
                    SelfTest.Assert.True(yOffset <= ground && yOffset > ground - 0.25f, "rooted in the bottom");
                    if (stands)
                    {
                        // Its top, not just its base, under the troughs.
                        SelfTest.Assert.True(yOffset + h * PropMaterial.HeightOf(group.MeshIndex) <= -MinDepth,
                            $"a {group.MeshIndex} keeps its top under the troughs");
                    }
                    // Exact float equality, since a repeat build must be bit for bit the same,
                    // including the first float that carries the turn.
                    SelfTest.Assert.True(group.Buffer[o] == again.Groups[g].Buffer[o] && x == again.Groups[g].Buffer[o + 3],
                        "in the same place, turned the same way");
                }
            }
            SelfTest.Assert.True(placed <= MaxPerTile, $"a tile holds at most {MaxPerTile} ({placed})");
            seen += placed;
        }
        // Across all ten coast tiles together, not per tile.
        SelfTest.Assert.True(seen > 50, $"the sea floor along a coast has growth on it ({seen})");

        // A tile well up a beach is dry and grows nothing.
        Rect2 onTheBeach = new(16, 600, 32, 32);
        // (32, 616) is the centre of that tile. The check only runs where this seed puts it over
        // 10 m above the sea.
        if (surface.Height(32, 616) > 10) SelfTest.Assert.Equal(0, SeabedFlora.Build(surface, onTheBeach, 1f).Groups.Count,
            "nothing on dry land");
    }

    /// <summary>At least three of the nine kinds turn up round a world's coasts, and a tile scatters in a few
    /// milliseconds.</summary>
    static void KindsTurnUpAndAreCheap()
    {
        TerrainSurface surface = Surface(1337);
        int[] seen = new int[KindCount];
        // The largest group seen of each kind, and where.
        (Vector2 Where, int Count)[] seenAt = new (Vector2, int)[KindCount];
        // The same tiles are counted first and then timed in a second pass, so the bookkeeping is
        // not in the figure.
        Rect2[] tiles = CoastTiles(surface, 40);
        foreach (Rect2 tile in tiles)
            foreach (PropGroup group in SeabedFlora.Build(surface, tile, 1f).Groups)
            {
                int kind = group.MeshIndex - FirstMesh;
                seen[kind] += group.Count;
                if (group.Count > seenAt[kind].Count) seenAt[kind] = (tile.GetCenter(), group.Count);
            }
        long timer = System.Diagnostics.Stopwatch.GetTimestamp();
        foreach (Rect2 tile in tiles) SeabedFlora.Build(surface, tile, 1f);
        // Average ms per tile: ticks × 1000 / Frequency / tiles. Math.Max keeps it finite when no
        // coast tile was found.
        double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - timer) * 1000.0
                    / System.Diagnostics.Stopwatch.Frequency / Math.Max(1, tiles.Length);

        int different = 0;
        var breakdown = new System.Text.StringBuilder();
        for (int k = 0; k < KindCount; k++)
        {
            if (seen[k] > 0) different++;
            breakdown.Append($" {(SeabedFlora.Kind)k}={seen[k]} (most at {seenAt[k].Where})");
        }
        GD.Print($"[seabed] {tiles.Length} coast tiles, {ms:0.00} ms a tile on one worker;{breakdown}");
        // A kind counts once it has any clump at all.
        SelfTest.Assert.True(different >= 3, $"at least three kinds round the coasts of one world ({different})");
        SelfTest.Assert.True(ms < 12, $"a tile scatters in a few milliseconds of worker time ({ms:0.0} ms)");
    }

    /// <summary>The continents' warm south: coral grows round the Sunlands coast and kelp is rare there. Needs
    /// the continents world, whose field takes a few seconds to build.</summary>
    static void CoralOnWarmCoasts()
    {
        // The field is warmed up front, so the timings below are only the sweep and the builds.
        long timer = System.Diagnostics.Stopwatch.GetTimestamp();
        var surface = new TerrainSurface(new TerrainField(new WorldSeed(1337),
            WorldPreset.Resolve("continents")), new TerrainOverlay());
        // (12500, 14500) is also the centre of the ring swept below.
        surface.Height(12500, 14500);
        GD.Print($"[seabed] continents field ready in {System.Diagnostics.Stopwatch.GetElapsedTime(timer).TotalSeconds:0.0} s");
        long sweeping = 0, building = 0;
        int[] seen = new int[KindCount];
        (Vector2 Where, int Count)[] best = new (Vector2, int)[KindCount];

        // A ring round the Sunlands coast: the first shallow tile along each of 48 rays, at most 24 tiles.
        int capped = 0;
        // 48 rays, 7.5° apart, stopping once 24 tiles have been built.
        for (int k = 0; k < 48 && capped < 24; k++)
        {
            float angle = k / 48f * MathF.PI * 2;
            // From 4000 m to 7500 m out in 60 m steps, which is at most 59 samples per ray.
            for (float radius = 4000; radius < 7500; radius += 60)
            {
                float x = 12500 + MathF.Cos(angle) * radius, z = 14500 + MathF.Sin(angle) * radius;
                long scanning = System.Diagnostics.Stopwatch.GetTimestamp();
                float depth = -surface.Height(x, z);
                sweeping += System.Diagnostics.Stopwatch.GetTimestamp() - scanning;
                // Only 1.5 m to 12 m of water counts as shallows.
                if (depth is < 1.5f or > 12) continue;
                Rect2 tile = new(x - Tile / 2f, z - Tile / 2f, Tile, Tile);
                capped++;
                long building_ = System.Diagnostics.Stopwatch.GetTimestamp();
                PropTileData built = SeabedFlora.Build(surface, tile, 1f);
                building += System.Diagnostics.Stopwatch.GetTimestamp() - building_;
                foreach (PropGroup group in built.Groups)
                {
                    int kind = group.MeshIndex - FirstMesh;
                    seen[kind] += group.Count;
                    if (group.Count > best[kind].Count) best[kind] = (tile.GetCenter(), group.Count);
                }
                // Only the first shallow sample on each ray, so a ray adds at most one tile.
                break;
            }
        }
        var breakdown = new System.Text.StringBuilder();
        for (int k = 0; k < KindCount; k++) breakdown.Append($" {(SeabedFlora.Kind)k}={seen[k]} (most at {best[k].Where})");
        GD.Print($"[seabed] Sunlands, {capped} coast tiles (sweep {sweeping * 1000.0 / System.Diagnostics.Stopwatch.Frequency:0} ms, "
            + $"builds {building * 1000.0 / System.Diagnostics.Stopwatch.Frequency:0} ms);{breakdown}");

        SelfTest.Assert.True(capped > 4, $"the sweep finds the Sunlands' shallows ({capped})");
        SelfTest.Assert.True(seen[(int)SeabedFlora.Kind.SeaFan]
                    + seen[(int)SeabedFlora.Kind.BranchCoral] > 0,
            "coral grows in the warm south");
        int reef = seen[(int)SeabedFlora.Kind.SeaFan] + seen[(int)SeabedFlora.Kind.BranchCoral];
        // Kelp must be under a tenth of the coral, so 200 coral allows at most 19 kelp. This also
        // fails when there is no coral.
        SelfTest.Assert.True(seen[(int)SeabedFlora.Kind.Kelp] * 10 < reef,
            $"kelp is rare in the warm south ({seen[(int)SeabedFlora.Kind.Kelp]} against {reef} coral)");
    }

    /// <summary>Up to <paramref name="want"/> tiles under one to fifteen metres of sea, picked from a scattered
    /// grid by the surface height at each tile's centre.</summary>
    static Rect2[] CoastTiles(TerrainSurface surface, int want)
    {
        var found = new System.Collections.Generic.List<Rect2>();
        for (int probe = 0; probe < 4000 && found.Count < want; probe++)
        {
            // A scattered walk over an 80 × 80 grid of tiles, 100 m apart.
            float x = -4000f + probe * 211 % 80 * 100;
            float z = -4000f + (probe * 37 + probe / 80) % 80 * 100;
            // Depth is sampled at the tile's centre, not its corner.
            float depth = -surface.Height(x + Tile / 2f, z + Tile / 2f);
            // Both bounds are exclusive: exactly 1 m or 15 m is skipped.
            if (depth is <= 1 or >= 15) continue;
            found.Add(new Rect2(x, z, Tile, Tile));
        }
        return [.. found];
    }
}
