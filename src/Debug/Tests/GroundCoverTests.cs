/*
 * Self-test checks for ground cover. They cover its meshes and materials, how each kind scores per
 * biome, how tiles are scattered from a generated archipelago world, and how bilberry and
 * lingonberry clumps are picked, regrow and bear by season and by how cold the ground is. The
 * tests share small helpers. Surface builds a terrain surface from a seed, Tile lays out a grid of
 * 48 m tiles, Triangles counts mesh triangles, and Best picks the top-scoring kind for one biome.
 * Instance buffers are read with a stride of 20 floats, and the position sits at offsets 3, 7 and
 * 11. Two tests change shared static state (BushCuts.Now, the published picks and
 * BerrySeason.Position) and put it back in finally blocks, so tests that run later see the world
 * as it was.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

/// <summary>Ground cover: small living things rooted on the ground.</summary>
public static class GroundCoverTests
{
    /// <summary>
    /// Sizes the one-hot biome load span, which is indexed by (int)BiomeTable.Biome.
    /// </summary>
    private const int BiomeCount = 15;
    /// <summary>
    /// Length of the suitability score span, and the number of GroundCover.Kind values the tests
    /// loop over and cast back to a kind.
    /// </summary>
    private const int KindCount = 8;
    /// <summary>
    /// Cover material ids run from 31 to 38 inclusive, which is eight ids, one for each kind
    /// counted by KindCount.
    /// </summary>
    private const int CoverFirst = 31;
    private const int CoverLast = 38;
    /// <summary>
    /// Material id of the wood's fern, whose mesh the fern drift must share.
    /// </summary>
    private const int Fern = 13;
    private const int FernDrift = 37;
    /// <summary>
    /// Bearing berry ids; each one's picked, bare plant is the id plus 16, so 48 and 49.
    /// </summary>
    private const int CoverBilberry = 32;
    private const int CoverLingonberry = 33;

    /// <summary>Add the ground-cover checks to the suite.</summary>
    internal static void AddTo(SelfTest.Suite suite)
    {
        // The tests that need terrain each build their own surface through Surface, so none of
        // them depends on another having run first.
        suite.Test("ground cover meshes are low and cheap, and fade before their ring ends", MeshesAreCheap);
        suite.Test("each kind of ground cover wins where its biome and ground suit it", KindsFollowBiomes);
        suite.Test("ground cover grows on the ground in its tile, the same every time, and not at Low", ScatterIsPureAndGrounded);
        suite.Test("several kinds of ground cover turn up across a world, and a tile is quick to scatter", KindsTurnUpAndAreCheap);
        suite.Test("bilberry and lingonberry can be picked: own ids, found by reach, drawn bare until they bear again", BerriesCanBePicked);
        suite.Test("bilberry bears in high summer and lingonberry into autumn, clump by clump, and none in winter", BerriesBearInTheirSeason);
        suite.Test("berries ripen weeks later on cold ground in the north and on the fells, and a little early where it is warm", BerriesRipenLateInTheCold);
    }

    /// <summary>
    /// Counts one triangle per three vertices in each surface's vertex array, then sums the
    /// surfaces; two surfaces of 60 vertices each give 40.
    /// </summary>
    private static int Triangles(Mesh mesh)
    {
        int total = 0;
        for (int s = 0; s < mesh.GetSurfaceCount(); s++)
        {
            total += ((Vector3[])mesh.SurfaceGetArrays(s)[(int)Mesh.ArrayType.Vertex]).Length / 3;
        }
        return total;
    }

    /// <summary>
    /// Walks every cover id and checks its classification, its material and its fade, then, for all
    /// but the fern drift, its triangle budget and size.
    /// </summary>
    private static void MeshesAreCheap()
    {
        // What matters here is that it stays low, close to the ground, and cheap to draw;
        // and that its material carries the fade, so a ring's edge never pops.
        for (int material = CoverFirst; material <= CoverLast; material++)
        {
            Assert.True(PropMaterial.IsCover(material), $"{material} is ground cover");
            // A cover id must not also be forage, bush, deadwood or litter, because those
            // predicates decide what a player can do with a prop.
            Assert.False(
                PropMaterial.IsForage(material) || PropMaterial.IsBush(material)
                || PropMaterial.IsDeadwood(material) || PropMaterial.IsLitter(material),
                $"{material} is not something to pick, cut or chop, nor litter");
            // A null source path marks a mesh that is built in code rather than loaded from a
            // file.
            Assert.True(
                PropMaterial.SourcePathOf(material) == null,
                $"{material} has no file of its own to load");

            // The 'as' cast yields null for any material that is not a ShaderMaterial, and the
            // check that follows then fails instead of throwing.
            ShaderMaterial textured = PropMaterial.MaterialOf(material) as ShaderMaterial;
            Assert.True(
                textured != null && textured == PropMaterial.CoverMaterial(material),
                $"{material} draws as ground cover");
            // A fade_end under 40 means each clump has faded out within 40 m.
            Assert.True(
                (float)PropMaterial.CoverMaterial(material).GetShaderParameter("fade_end") < 40f,
                $"{material} fades out before the ring's edge, so it never pops");
            // FadeEndOf is checked against the shader's own fade_end, to within 0.01, because tile
            // visibility culling relies on FadeEndOf.
            Assert.Near(
                (float)PropMaterial.CoverMaterial(material).GetShaderParameter("fade_end"),
                PropMaterial.FadeEndOf(material), 0.01f,
                $"{material} FadeEndOf matches its shader fade_end for tile visibility culling");

            // The fern drift's mesh is the wood fern's, so the low-and-small checks below are
            // skipped for it.
            if (material == FernDrift)
            {
                // Fine fern drift is a second model of the wood's fern, so the two stay
                // one plant whatever is tuned to show them.
                Assert.True(
                    PropMaterial.MeshOf(material) == PropMaterial.MeshOf(Fern),
                    "the fern drift is the wood's own fern");
                continue;
            }

            Mesh mesh = PropMaterial.MeshOf(material);
            Aabb bounds = mesh.GetAabb();
            int triangles = Triangles(mesh);
            // A clump must hold between 20 and 160 triangles, counted across all of its surfaces.
            Assert.True(triangles >= 20 && triangles <= 160,
                $"{material} is a few dozen triangles a clump ({triangles})");
            // The bottom may sink at most 3 cm below the origin, and the top may reach 1.25 times
            // HeightOf plus 2 cm; a height of 0.2 allows up to 0.27.
            Assert.True(
                bounds.Position.Y > -0.03f && bounds.End.Y <= PropMaterial.HeightOf(material) * 1.25f + 0.02f,
                $"{material} stands on the ground, no taller than its height ({bounds.Position.Y:0.000}..{bounds.End.Y:0.000})");
            // Both horizontal extents must be under 1.2, while the height limit is already checked
            // above.
            Assert.True(
                bounds.Size.X < 1.2f && bounds.Size.Z < 1.2f,
                $"{material} is under a metre across");
        }
    }

    /// <summary>
    /// Loads a single biome at full weight, scores every kind for the given wood, moisture and
    /// slope, and returns the argmax. The comparison is strict, so a tie goes to the lower kind
    /// index, and if all scores are equal the result is kind 0.
    /// </summary>
    private static GroundCover.Kind Best(BiomeTable.Biome biome, float wood, float moisture, float slope)
    {
        Span<float> loads = stackalloc float[BiomeCount];
        loads[(int)biome] = 1f;
        Span<float> scores = stackalloc float[KindCount];
        GroundCover.Suitability(loads, wood, moisture, slope, scores);
        int best = 0;
        for (int kind = 1; kind < KindCount; kind++)
        {
            if (scores[kind] > scores[best])
            {
                best = kind;
            }
        }
        return (GroundCover.Kind)best;
    }

    private static void KindsFollowBiomes()
    {
        // Best's arguments are biome, wood, moisture and slope in that order; this one is open
        // ground (wood 0), moderately dry, on a 5-degree slope.
        Assert.Equal(GroundCover.Kind.Heather, Best(BiomeTable.Biome.Tundra, 0f, 0.4f, 5f),
            "heather on the dry open tundra");
        Assert.Equal(GroundCover.Kind.Bilberry, Best(BiomeTable.Biome.Taiga, 0.9f, 0.5f, 5f),
            "bilberry under a conifer wood");
        Assert.Equal(GroundCover.Kind.Clover, Best(BiomeTable.Biome.Meadow, 0f, 0.5f, 3f),
            "clover in an open meadow");
        Assert.Equal(GroundCover.Kind.Tussock, Best(BiomeTable.Biome.Swamp, 0.1f, 0.92f, 1f),
            "tussocks in a mire");
        Assert.Equal(GroundCover.Kind.Fern, Best(BiomeTable.Biome.Rainforest, 0.9f, 0.85f, 8f),
            "ferns in a wet wood");
        // Two more broadleaf floor plants, on the same damp wooded floor the fern and
        // the bilberry come from, yet apart from each other.
        Assert.Equal(GroundCover.Kind.Sorrel, Best(BiomeTable.Biome.Forest, 1f, 0.65f, 4f),
            "wood sorrel in the damp shade of a broadleaf wood");
        // Sorrel and ivy share the Forest biome, so only wood and moisture part them: full wood at
        // 0.65 moisture gives sorrel, and half wood at 0.7 gives ivy.
        Assert.Equal(GroundCover.Kind.Ivy, Best(BiomeTable.Biome.Forest, 0.5f, 0.7f, 3f),
            "ground ivy at the damp edge of a broadleaf wood");

        // Snow and a cliff keep nothing.
        Span<float> snowfield = stackalloc float[BiomeCount];
        // Glacier alone, at a mild slope, must leave every kind at zero or below, so that nothing
        // is ever chosen there.
        snowfield[(int)BiomeTable.Biome.Glacier] = 1f;
        Span<float> scores = stackalloc float[KindCount];
        GroundCover.Suitability(snowfield, 0f, 0.5f, 5f, scores);
        foreach (float score in scores)
        {
            Assert.True(score <= 0, "nothing grows under the snowfields");
        }
        Span<float> cliff = stackalloc float[BiomeCount];
        cliff[(int)BiomeTable.Biome.Rock] = 1f;
        // The same score span is reused for Rock at a 38-degree slope, and again every score must
        // be zero or below.
        GroundCover.Suitability(cliff, 0.5f, 0.5f, 38f, scores);
        foreach (float score in scores)
        {
            Assert.True(score <= 0, "nothing takes root on a cliff");
        }
    }

    private static TerrainSurface Surface(int seed)
    {
        WorldSeed world = new(seed);
        // Every terrain test uses the archipelago preset and a fresh, empty overlay, so only the
        // seed varies between worlds.
        return new TerrainSurface(new TerrainField(world, WorldPreset.Resolve("archipelago"), true, true), new TerrainOverlay());
    }

    /// <summary>
    /// Builds each tile twice at full density and compares the two builds, then checks where every
    /// clump stands, that Low gives nothing, and that Medium never adds clumps.
    /// </summary>
    private static void ScatterIsPureAndGrounded()
    {
        int everything = 0;
        int[] seeds = [1337, 4242];
        foreach (int seed in seeds)
        {
            TerrainSurface surface = Surface(seed);

            // Tiles along a line each carry the cover of their own ground.
            for (int t = 0; t < 12; t++)
            {
                // Tile t starts at x = -640 + 96t and z = -16 + 48·(t mod 4), for example t = 5
                // gives (-160, 32). The tiles are 48 m wide on a 96 m pitch, so no two of them
                // overlap.
                Rect2 tile = new(-640f + t * 96f, -16f + (t % 4) * 48f, 48f, 48f);
                PropTileData first = GroundCover.Build(surface, tile, 1f);
                PropTileData second = GroundCover.Build(surface, tile, 1f);

                Assert.Equal(first.Groups.Count, second.Groups.Count, "the same ground has the same cover");
                // At Low quality the build returns no groups at all, not merely empty ones.
                Assert.True(GroundCover.Build(surface, tile, PropField.QualityDensity("low")).Groups.Count == 0,
                    "no ground cover at Low");

                int count = 0;
                for (int g = 0; g < first.Groups.Count; g++)
                {
                    PropGroup group = first.Groups[g];
                    // Groups are compared by index, so a second build must yield its groups in the
                    // same order as the first.
                    Assert.Equal(group.Count, second.Groups[g].Count, "the same ground has the same cover");
                    Assert.True(PropMaterial.IsCover(group.MeshIndex), "only ground cover in a cover tile");
                    count += group.Count;

                    for (int c = 0; c < group.Count; c++)
                    {
                        // Each instance takes 20 floats, and its x, y and z are read from offsets
                        // 3, 7 and 11 of that stride.
                        int at = c * 20;
                        float x = group.Buffer[at + 3], y = group.Buffer[at + 7], z = group.Buffer[at + 11];
                        float ground = surface.Height(x, z);
                        // Requiring each clump inside its own rectangle keeps neighbouring tiles
                        // from drawing the same clump twice.
                        Assert.True(tile.HasPoint(new Vector2(x, z)),
                            "each clump grows in its own tile, so none is drawn twice");
                        // The root must lie at or below the surface height and less than 25 cm
                        // under it.
                        Assert.True(
                            y <= ground && y > ground - 0.25f,
                            $"each clump is rooted in the ground ({ground - y:0.000} m in)");
                        Assert.True(ground > 0f, "nothing below the sea");
                        // Ground above zero keeps clumps out of the sea, and a water bed of zero
                        // or below keeps them out of rivers and ponds.
                        Assert.True(surface.Field.WaterBed(x, z) <= 0f, "nothing in a river or pond bed");
                        // Offset 0 and the x position must match between the two builds, so each
                        // clump is checked to be placed and turned the same way.
                        Assert.True(
                            group.Buffer[at] == second.Groups[g].Buffer[at] && x == second.Groups[g].Buffer[at + 3],
                            "in the same place, turned the same way");
                    }
                }
                // 2400 clumps is the cap for a whole tile, summed across all of its groups.
                Assert.True(count <= 2400,
                    $"a tile holds at most 2400 clumps ({count})");

                // Medium thins it; it never adds to it.
                PropTileData lesser = GroundCover.Build(surface, tile, PropField.QualityDensity("medium"));
                // Medium's density from QualityDensity must only remove clumps, so its total can
                // be equal to full density's but never greater.
                int lesserCount = 0;
                foreach (PropGroup group in lesser.Groups)
                {
                    lesserCount += group.Count;
                }
                Assert.True(lesserCount <= count, "Medium thins the cover, never adds to it");

                everything += count;
            }
        }
        // Across the 24 tiles (two seeds of 12 each) the total must exceed 100, so these strips
        // are not all bare.
        Assert.True(everything > 100, $"ground cover turns up along two strips of two worlds ({everything})");
    }

    /// <summary>
    /// Tallies the clumps of each kind over 48 tiles of one world, then times a second pass of the
    /// same builds and prints a summary line.
    /// </summary>
    private static void KindsTurnUpAndAreCheap()
    {
        TerrainSurface surface = Surface(1337);
        int[] counts = new int[KindCount];
        Rect2 busiest = default;
        int busyTile = 0;
        (Vector2 at, int count)[] aSpot = new (Vector2, int)[KindCount];

        // 48 tiles make six rows of eight in the Tile grid.
        const int Sample = 48;
        for (int t = 0; t < Sample; t++)
        {
            int total = 0;
            foreach (PropGroup group in GroundCover.Build(surface, Tile(t), 1f).Groups)
            {
                // CoverKindOf maps a group's mesh id to its kind, and the kind indexes the
                // per-kind counters.
                int kind = (int)PropMaterial.CoverKindOf(group.MeshIndex);
                counts[kind] += group.Count;
                total += group.Count;
                // aSpot keeps, for each kind, the centre of the tile that held that kind's largest
                // single group, not the tile with the largest total.
                if (group.Count > aSpot[kind].count)
                {
                    aSpot[kind] = (Tile(t).GetCenter(), group.Count);
                }
            }
            if (total > busyTile)
            {
                busyTile = total;
                busiest = Tile(t);
            }
        }

        // The timed pass runs Build on its own, without the tallying, so the figure covers
        // scattering only.
        long start = Stopwatch.GetTimestamp();
        for (int t = 0; t < Sample; t++)
        {
            GroundCover.Build(surface, Tile(t), 1f);
        }
        // Elapsed ticks are divided by Stopwatch.Frequency to give seconds, multiplied by 1000 for
        // milliseconds, and divided by 48 tiles. For example, 480 000 ticks at 10 MHz is 48 ms in
        // all, which is 1 ms a tile.
        double perTile = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency / Sample;

        int kinds = 0;
        System.Text.StringBuilder seen = new();
        for (int kind = 0; kind < KindCount; kind++)
        {
            kinds += counts[kind] > 0 ? 1 : 0;
            seen.Append($" {(GroundCover.Kind)kind}={counts[kind]} (most at {aSpot[kind].at})");
        }

        GD.Print($"[cover] {Sample} tiles, {perTile:0.00} ms a tile on one worker;{seen}; densest at {busiest.GetCenter()} ({busyTile})");

        // Only the kinds with a nonzero count are tallied, and three of the eight must appear.
        Assert.True(kinds >= 3,
            $"at least three kinds of cover across a spread of one world ({kinds})");
        // The 12 ms limit applies to the average per tile, not to the slowest tile.
        Assert.True(perTile < 12.0, $"a tile scatters in a few milliseconds of worker time ({perTile:0.0} ms)");
    }

    private static void BerriesCanBePicked()
    {
        // Their own ids: a cover id is never a bush's, and maps back to its own cell.
        foreach ((float x, float z) in new (float, float)[] { (0.3f, 0.3f), (-0.3f, 12.9f), (-1234.5f, -987.6f), (39000f, -15000f), (-39000f, 15000f) })
        {
            // Each probe point gets a cover id and a bush id; the cover id must test as cover, the
            // bush id must not, and the two must differ.
            long cover = BushCuts.CoverIdAt(x, z);
            Assert.True(BushCuts.IsCoverId(cover) && !BushCuts.IsCoverId(BushCuts.IdAt(x, z)),
                $"({x}, {z}): a cover id is one, a bush id is not");
            Assert.True(cover != BushCuts.IdAt(x, z), "and they never match");

            // CentreOf turns an id back into a cell centre within 0.81 m of the probe on each
            // axis, and that centre must give the same cover id again.
            Vector2 centre = BushCuts.CentreOf(cover);
            Assert.True(MathF.Abs((float)centre.X - x) <= 0.81f
                && MathF.Abs((float)centre.Y - z) <= 0.81f,
                $"a cover id maps back to its own cell ({centre} for ({x}, {z}))");
            Assert.Equal(cover, BushCuts.CoverIdAt((float)centre.X, (float)centre.Y), "and its centre has the same id");
        }

        // Picking leaves a bare plant, where the clump was growing.
        foreach ((int bearing, int bare) in new (int, int)[] { (CoverBilberry, CoverBilberry + 16), (CoverLingonberry, CoverLingonberry + 16) })
        {
            // The bare plant's id is the bearing id plus 16, and only the bearing one counts as a
            // cover berry.
            Assert.True(PropMaterial.IsCoverBerry(bearing) && !PropMaterial.IsCoverBerry(bare), $"{bearing} bears and {bare} is picked bare");
            Assert.True(PropMaterial.IsCover(bare) && PropMaterial.SourcePathOf(bare) == null && !PropMaterial.IsForage(bare),
                $"{bare} is ground cover built in code");
            Assert.Equal(bare, PropMaterial.PickedOf(bearing), "a bearing clump is picked to its own bare plant");
            Assert.Equal(PropMaterial.CoverKindOf(bearing), PropMaterial.CoverKindOf(bare), "the bare plant is the same kind");
            Assert.True(PropMaterial.MaterialOf(bare) == PropMaterial.MaterialOf(bearing), "and draws in the same material");

            // The bare mesh must have fewer triangles than the bearing one, yet still at least 20,
            // so the plant is left after the berries are gone.
            int bearingTriangles = Triangles(PropMaterial.MeshOf(bearing));
            int bareTriangles = Triangles(PropMaterial.MeshOf(bare));
            Assert.True(bareTriangles < bearingTriangles && bareTriangles >= 20,
                $"the berries are gone and the plant is left ({bearingTriangles} -> {bareTriangles} triangles)");

            // The forage item id is a plain string; the item database must have it, tagged
            // "forage", with a model path that contains that id.
            Assert.Equal(bearing == CoverBilberry ? "bilberries" : "lingonberries",
                BushCutField.ForageItemOf(bearing), "a pick gives a handful of its own berries");
            string items = BushCutField.ForageItemOf(bearing);
            Assert.True(Items.ItemDatabase.Has(items) && Items.ItemDatabase.Get(items).Tags.Contains("forage")
                && Items.ItemDatabase.Get(items).ModelPath.Contains(items, StringComparison.Ordinal),
                "and that item exists, with a model of its own");
        }

        // Only bearing clumps are offered, and nearest first.
        TerrainSurface surface = Surface(1337);
        // The search stops at the first tile that holds a bearing group. Its first instance
        // becomes the target, and the lookup starts 0.81 m away horizontally (√(0.7² + 0.4²)) and
        // 0.5 m higher.
        List<GroundCover.BerryClump> clumps = new();
        Vector3 found = default;
        // 'break' only leaves the inner loop over groups; the outer loop then ends because
        // clumps.Count is no longer zero, or it moves on to the next tile if the lookup found
        // nothing.
        for (int t = 0; t < 48 && clumps.Count == 0; t++)
        {
            foreach (PropGroup group in GroundCover.Build(surface, Tile(t), 1f).Groups)
            {
                if (PropMaterial.IsCoverBerry(group.MeshIndex) && group.Count > 0)
                {
                    found = new Vector3(group.Buffer[3], group.Buffer[7], group.Buffer[11]);
                    GroundCover.BerriesNear(surface, found + new Vector3(0.7f, 0.5f, -0.4f), 2.4f, 1.6f, clumps);
                    break;
                }
            }
        }

        Assert.True(clumps.Count > 0, "bilberry or lingonberry turns up somewhere in 48 tiles, and the lookup finds it from a step away");
        // Returns early after the failed assertion, so the lookups below never index an empty
        // list.
        if (clumps.Count == 0)
        {
            return;
        }
        Vector3 at = found + new Vector3(0.7f, 0.5f, -0.4f);

        for (int i = 0; i < clumps.Count; i++)
        {
            Assert.True(PropMaterial.IsCoverBerry(clumps[i].MeshIndex), "only bearing clumps are offered");
            // Reach is measured in the horizontal plane only: X and Z distance from the query
            // point, up to the 2.4 m radius passed in.
            Assert.True(new Vector2(clumps[i].At.Origin.X - at.X, clumps[i].At.Origin.Z - at.Z).Length() <= 2.4f, "within reach");
            // Both origins are flattened to the query point's Y, so the sort check compares
            // horizontal distance, with a 0.0001 tolerance for float noise.
            Vector3 here = clumps[i].At.Origin with { Y = at.Y };
            Assert.True(
                i == 0 || at.DistanceSquaredTo(here) >= at.DistanceSquaredTo(clumps[i - 1].At.Origin with { Y = at.Y }) - 0.0001f,
                "nearest first");
        }

        GroundCover.BerryClump target = clumps[0];
        Assert.True(clumps.Exists(c => c.At.Origin.IsEqualApprox(found)), "the clump the tile drew is among them");

        // Picking draws it bare and takes it off; once it has had time to bear again it is back.
        Rect2 tile = new((float)target.At.Origin.X - 8f, (float)target.At.Origin.Z - 8f, 16f, 16f);
        // This 16 m tile, centred on the target, is built before any pick, to give the baseline
        // count.
        PropTileData before = GroundCover.Build(surface, tile, 1f);
        // The clock is set to 1000 and the target is published as picked at that time. The saved
        // clock and an empty pick map are restored in finally, even if an assertion throws.
        double saved = BushCuts.Now;
        try
        {
            BushCuts.Now = 1000.0;
            BushCuts.Publish(new Dictionary<long, double> { [target.Id] = 1000.0 });

            PropTileData after = GroundCover.Build(surface, tile, 1f);
            int bare = 0;
            int beforeCount = 0, afterCount = 0;
            foreach (PropGroup group in before.Groups)
            {
                beforeCount += group.Count;
            }
            foreach (PropGroup group in after.Groups)
            {
                afterCount += group.Count;
                // Only groups that draw the target's bare plant are searched for its position.
                if (group.MeshIndex != PropMaterial.PickedOf(target.MeshIndex))
                {
                    continue;
                }
                for (int c = 0; c < group.Count; c++)
                {
                    Vector3 position = new(group.Buffer[c * 20 + 3], group.Buffer[c * 20 + 7], group.Buffer[c * 20 + 11]);
                    if (position.IsEqualApprox(target.At.Origin))
                    {
                        bare++;
                    }
                }
            }
            Assert.Equal(1, bare, "the picked clump is drawn bare, where it stood");
            // The total stays the same because the picked clump moves to the bare group; it does
            // not vanish.
            Assert.Equal(beforeCount, afterCount, "and nothing else comes or goes");

            // The same list is passed in again, so this check only holds if the lookup replaces
            // what the list already held.
            GroundCover.BerriesNear(surface, at, 2.4f, 1.6f, clumps);
            Assert.False(clumps.Exists(c => c.Id == target.Id), "a picked clump is not offered again");

            // Once it has had time to regrow, it is offered again.
            BushCuts.Now = 1000.0 + BushCuts.RegrowSeconds + 1.0;
            GroundCover.BerriesNear(surface, at, 2.4f, 1.6f, clumps);
            Assert.True(clumps.Exists(c => c.Id == target.Id), "once it has had time to bear again it is offered again");
        }
        finally
        {
            BushCuts.Publish(new Dictionary<long, double>());
            BushCuts.Now = saved;
        }
    }

    private static void BerriesBearInTheirSeason()
    {
        // The year runs from the first of March round to the first again.
        static float Date(int dayIndex) => BerrySeason.PositionOf((dayIndex + 0.5) * 86400d, 365);
        // Date turns a zero-based day index into seconds at midday of that day in a 365-day year.
        // The asserted values fit a scale of one unit per season starting on day 59: day 196.5
        // gives (196.5 − 59)/91.25 ≈ 1.507.
        Assert.Near(0f, BerrySeason.PositionOf(59 * 86400d, 365), 0.001f, "the first of March is the start of spring");
        Assert.Near(1.5f, Date(196), 0.02f, "mid-July is the middle of summer");
        Assert.Near(Date(196), BerrySeason.PositionOf((196 + 0.5 + 365) * 86400d, 365), 0.001f, "and the year comes round");
        // In a 200-day year, day 59 scales to about 32.3, and (107.3 − 32.3)/50 = 1.5, so
        // mid-summer keeps its place in the year.
        Assert.Near(1.5f, BerrySeason.PositionOf(107.3 * 86400d, 200), 0.02f, "a shorter year keeps its seasons in their place");
        // With no clock the position is NaN, and Bears treats a NaN date as bearing, so every
        // clump can be picked.
        Assert.True(float.IsNaN(BerrySeason.PositionOf((TimeManager)null)), "no clock, no date");
        Assert.True(BerrySeason.Bears(GroundCover.Kind.Bilberry, 0.5f, float.NaN, 0), "and with no date every clump bears");

        // Builds a 240-character fingerprint of which clumps bear at a given position: 15 lag
        // values from -4 to 10, eight rolls each, for both kinds. The lag range matches the one
        // LagOf yields.
        static string Bearing(float position)
        {
            System.Text.StringBuilder seen = new();
            for (int tile = -4; tile <= 10; tile++)
            {
                for (int clump = 0; clump < 8; clump++)
                {
                    // The rolls are the midpoints of eight equal bins, from 0.0625 to 0.9375.
                    float roll = (clump + 0.5f) / 8f;
                    seen.Append(BerrySeason.Bears(GroundCover.Kind.Bilberry, roll, position, tile) ? '1' : '0');
                    seen.Append(BerrySeason.Bears(GroundCover.Kind.Lingonberry, roll, position, tile) ? '1' : '0');
                }
            }
            return seen.ToString();
        }

        // Bilberry bears in high summer and lingonberry into autumn; neither in winter or spring.
        foreach ((string when, int day, bool bilberry, bool lingonberry) in new (string, int, bool, bool)[]
        {
            ("mid-January", 15, false, false),
            ("mid-April, a new world's first day", 104, false, false),
            ("mid-June", 166, false, false),
            ("10 August", 221, true, false),
            ("20 September", 262, false, true),
            ("mid-October", 288, false, true),
            ("mid-December", 349, false, false),
        })
        {
            // At each listed date, every one of the eight rolls must agree with that row's
            // bilberry and lingonberry flags, at zero lag.
            for (int clump = 0; clump < 8; clump++)
            {
                float roll = (clump + 0.5f) / 8f;
                // For example, 10 August is day 221, which gives (221.5 − 59)/91.25 ≈ 1.78
                // seasons; bilberry bears there and lingonberry does not.
                Assert.Equal(bilberry, BerrySeason.Bears(GroundCover.Kind.Bilberry, roll, Date(day), 0),
                    $"{when}: bilberry (roll {roll:0.00}) {(bilberry ? "bears" : "has no berries")}");
                Assert.Equal(lingonberry, BerrySeason.Bears(GroundCover.Kind.Lingonberry, roll, Date(day), 0),
                    $"{when}: lingonberry (roll {roll:0.00}) {(lingonberry ? "bears" : "has no berries")}");
            }
        }

        // A low roll bears early and is done early; a high one comes in late and stays late.
        const float bilberryComingIn = 1.48f;
        // At 1.48 seasons bilberry is still coming in: a clump rolling 0.05 bears, but one rolling
        // 0.95 does not yet.
        Assert.True(
            BerrySeason.Bears(GroundCover.Kind.Bilberry, 0.05f, bilberryComingIn, 0)
            && !BerrySeason.Bears(GroundCover.Kind.Bilberry, 0.95f, bilberryComingIn, 0),
            "while bilberry is ripening, early clumps bear and late ones not yet");
        const float bilberryGoing = 2.03f;
        // At 2.03 the order reverses: the low roll is done and the high roll still bears.
        Assert.True(
            !BerrySeason.Bears(GroundCover.Kind.Bilberry, 0.05f, bilberryGoing, 0)
            && BerrySeason.Bears(GroundCover.Kind.Bilberry, 0.95f, bilberryGoing, 0),
            "and as it goes over, the early ones are done first");

        // Whenever which clumps bear changes, the season's key changes too; and over a
        // year the key changes only a few dozen times.
        int keys = 0;
        // Sweeps four seasons in steps of 0.001, 4000 in all. Any change in the fingerprint must
        // come with a change of Key, since Key is what tells the scatter to run again.
        for (int step = 1; step <= 4000; step++)
        {
            float before = (step - 1) * 0.001f, after = step * 0.001f;
            if (BerrySeason.Key(after) != BerrySeason.Key(before))
            {
                keys++;
            }
            if (Bearing(after) != Bearing(before) && BerrySeason.Key(after) == BerrySeason.Key(before))
            {
                Assert.Fail($"which clumps bear changed at {after:0.000} seasons but the key did not");
            }
        }
        // Key must change at least once, and at most 120 times, over the year.
        Assert.True(keys > 0 && keys <= 120, $"the ground cover is scattered again a few dozen times a year ({keys})");

        TerrainSurface surface = Surface(1337);

        Rect2? where = null;
        // Scans up to 96 tiles of the grid, twelve rows, for the first tile that holds both
        // berries.
        for (int tile = 0; tile < 96 && where is null; tile++)
        {
            int bilberries = 0, lingonberries = 0;
            foreach (PropGroup group in GroundCover.Build(surface, Tile(tile), 1f).Groups)
            {
                bilberries += group.MeshIndex == CoverBilberry ? group.Count : 0;
                lingonberries += group.MeshIndex == CoverLingonberry ? group.Count : 0;
            }
            where = bilberries > 0 && lingonberries > 0 ? Tile(tile) : null;
        }
        Assert.True(where.HasValue, "a tile with both bilberry and lingonberry turns up in 96");
        if (!where.HasValue) { return; }
        Rect2 bank = where.Value;

        // The tile's own lag moves its dates, so it is taken from the tile's centre.
        List<GroundCover.BerryClump> offered = new();
        Vector2 centre = bank.GetCenter();
        // The tile's lag comes from the temperature at its centre and shifts both test dates by
        // lag × 0.025 seasons. A lag of 10 adds 0.25, which is about 23 days.
        float across = BerrySeason.LagOf(surface.Sample((float)centre.X, (float)centre.Y).Temperature) * 0.025f;
        float lilting = 1.74f + across, autumn = 2.40f + across;

        // The position is saved and restored in finally. NaN is set first, so every clump bears
        // and Tally gives the full baseline.
        float first = BerrySeason.Position;
        try
        {
            BerrySeason.Position = float.NaN;
            var anytime = Tally();
            // By mid-December no clump bears. Each kind's bare count must then equal its bearing
            // count in the baseline, and the total must stay the same.
            BerrySeason.Position = Date(349);
            var plain = Tally();
            bool winter = plain.bilberry == 0 && plain.lingonberry == 0;
            Assert.True(winter, $"in winter no clump has berries ({plain.bilberry} bilberry, {plain.lingonberry} lingonberry)");
            Assert.True(plain.bilberryBare == anytime.bilberry && plain.lingonberryBare == anytime.lingonberry && plain.total == anytime.total,
                "every plant is still there, bare");
            // The lookup uses a 48 m radius and float.MaxValue as its second limit, so every clump
            // in and around the tile is in range.
            GroundCover.BerriesNear(surface, new Vector3(centre.X, 0, centre.Y), 48f, float.MaxValue, offered);
            Assert.Equal(0, offered.Count, "and there is nothing to pick");

            BerrySeason.Position = lilting;
            var early = Tally();
            Assert.True(early.bilberry == anytime.bilberry && early.lingonberry == 0 && early.lingonberryBare == anytime.lingonberry,
                "in early August the bilberry bears and the lingonberry not yet");
            BerrySeason.Position = autumn;
            var late = Tally();
            // At the autumn date bilberry is over, while every lingonberry clump counted in the
            // baseline bears.
            Assert.True(late.bilberry == 0 && late.lingonberry == anytime.lingonberry && late.total == anytime.total,
                "by late September the bilberry is over and the lingonberry bears");
            GroundCover.BerriesNear(surface, new Vector3(centre.X, 0, centre.Y), 48f, float.MaxValue, offered);
            Assert.True(offered.Count > 0 && offered.TrueForAll(c => c.MeshIndex == CoverLingonberry),
                "and only lingonberry is offered");
        }
        finally
        {
            BerrySeason.Position = first;
        }

        (int bilberry, int bilberryBare, int lingonberry, int lingonberryBare, int total) Tally()
        {
            (int bilberry, int bilberryBare, int lingonberry, int lingonberryBare, int total) seen = default;
            // Rebuilds the chosen tile at full density under whatever season is current, and
            // counts bearing and bare clumps of each berry by mesh id, along with the total.
            foreach (PropGroup group in GroundCover.Build(surface, bank, 1f).Groups)
            {
                seen.total += group.Count;
                seen.bilberry += group.MeshIndex == CoverBilberry ? group.Count : 0;
                seen.bilberryBare += group.MeshIndex == CoverBilberry + 16 ? group.Count : 0;
                seen.lingonberry += group.MeshIndex == CoverLingonberry ? group.Count : 0;
                seen.lingonberryBare += group.MeshIndex == CoverLingonberry + 16 ? group.Count : 0;
            }
            return seen;
        }
    }

    /// <summary>
    /// Checks how ground temperature maps to a lag, how that lag moves both berries' seasons, and
    /// that lag varies across a generated world.
    /// </summary>
    private static void BerriesRipenLateInTheCold()
    {
        static float Date(int dayIndex) => BerrySeason.PositionOf((dayIndex + 0.5) * 86400d, 365);

        // A temperate land ripens on the calendar, the boreal north weeks late and the
        // polar north no later, and a hot land a little early.
        Assert.Equal(0, BerrySeason.LagOf(0f), "a temperate land ripens on the calendar");
        // The asserted LagOf values are 0 at temperature 0, 10 at both -0.5 and -0.9, strictly
        // between 0 and 10 at -0.25, and -4 at 0.6.
        Assert.Equal(10, BerrySeason.LagOf(-0.5f), "the boreal north is as late as it gets");
        Assert.Equal(10, BerrySeason.LagOf(-0.9f), "and the polar north no later");
        int between = BerrySeason.LagOf(-0.25f);
        Assert.True(between > 0 && between < 10, "between, between");
        Assert.Equal(-4, BerrySeason.LagOf(0.6f), "a hot land is a little early");
        // The longest delay is 10 steps × 0.025 seasons × 365/4 days ≈ 22.8 days.
        Assert.Near(23f, 10 * 0.025f * 365f / 4f, 1.5f, "the latest is about three weeks");

        // The north's lag holds its berries back in July and keeps them on after the
        // temperate land's are over.
        int later = BerrySeason.LagOf(-0.5f);
        // Every roll, with the cold lag of 10, has no bilberry on day 190 but still bears on day
        // 252. At zero lag, bilberry is over by day 252, and lingonberry is over by day 330, while
        // the cold lag still bears it on day 325.
        for (int clump = 0; clump < 8; clump++)
        {
            float roll = (clump + 0.5f) / 8f;
            Assert.False(BerrySeason.Bears(GroundCover.Kind.Bilberry, roll, Date(190), later),
                $"early July: no bilberry yet in the north (roll {roll:0.00})");
            Assert.True(BerrySeason.Bears(GroundCover.Kind.Bilberry, roll, Date(252), later),
                $"10 September: the north's bilberry still bears (roll {roll:0.00})");
            Assert.False(BerrySeason.Bears(GroundCover.Kind.Bilberry, roll, Date(252), 0),
                $"when the temperate land's is over (roll {roll:0.00})");
            Assert.True(BerrySeason.Bears(GroundCover.Kind.Lingonberry, roll, Date(325), later),
                $"late November: the north's lingonberry still bears (roll {roll:0.00})");
            Assert.False(BerrySeason.Bears(GroundCover.Kind.Lingonberry, roll, Date(330), 0),
                $"when the temperate land's is over (roll {roll:0.00})");
        }
        // At lag -4, a 0.05 roll already bears on day 183, while the same roll at zero lag does
        // not.
        Assert.True(BerrySeason.Bears(GroundCover.Kind.Bilberry, 0.05f, Date(183), -4)
            && !BerrySeason.Bears(GroundCover.Kind.Bilberry, 0.05f, Date(183), 0),
            "1 July: the warm south's first bilberry before the temperate land's");

        // Over the world's own ground the lag is not the same everywhere.
        TerrainSurface surface = Surface(1337);
        // Both extremes start at zero, so the range always includes zero. The 41 probes run from
        // (-8000, 18000) to (8000, -18000), and the test needs at least two different lags among
        // them.
        int coldest = 0, least = 0;
        for (int probe = -20; probe <= 20; probe++)
        {
            int lag = BerrySeason.LagOf(surface.Sample(probe * 400f, probe * -900f).Temperature);
            coldest = Math.Max(coldest, lag);
            least = Math.Min(least, lag);
        }
        Assert.True(coldest > least, $"the world's ground differs ({least} to {coldest} steps)");
    }

    /// <summary>
    /// Tile t sits in column t mod 8 and row t / 8, on a 600 m pitch with 48 m sides; t = 9 gives a
    /// tile starting at (-1800, -1200).
    /// </summary>
    private static Rect2 Tile(int t)
    {
        // A spread of tiles, eight to a row, across the first world.
        return new Rect2(-2400f + t % 8 * 600f, -1800f + t / 8 * 600f, 48f, 48f);
    }
}
