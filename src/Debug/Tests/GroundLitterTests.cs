/*
 * Checks ground litter by rebuilding tiles of a seeded archipelago terrain with GroundLitter.Build
 * and reading each piece's position back out of the group buffers. MeshesAreCheap looks at the
 * litter prop meshes and materials directly, with no terrain. The other tests share Surface to
 * build the terrain and Tile to pick 32 m tiles. They check each piece against the height field,
 * the civil clearance and the tree index, looking at the 3×3 tree cells around the piece.
 * ConesUnderConifers then times the same tiles again, so its timing covers exactly the tiles it
 * asserted on.
 */
using System;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Terrain;
using Assert = Zalteno.Core.Debug.SelfTest.Assert;

namespace Zalteno.Core.Debug.Tests;

/// The small litter that lies under the trees: cones under a fir or pine, needles under a firwood
/// or pine wood, dead leaves under a broadleaf wood.
public static class GroundLitterTests
{
    /// <summary>
    /// Registers the four litter tests with the suite, in the order they are listed.
    /// </summary>
    internal static void AddTo(Suite suite)
    {
        suite.Test("litter meshes are small, low and cheap, and draw with the litter materials", MeshesAreCheap);
        suite.Test("litter lies on the ground in its tile, the same every time, and not at Low", ScatterIsPureAndGrounded);
        suite.Test("cones lie under a fir or pine, and a tile of woods is quick to scatter", ConesUnderConifers);
        suite.Test("shed needles carpet the ground under a fir or pine, and dead leaves under a broadleaf", NeedlesAndLeavesUnderTheirTrees);
    }

    /// <summary>
    /// Counts triangles as vertices divided by three, so the count is exact only for surfaces drawn
    /// as plain triangle lists with no index array; HairTests counts from the index array instead.
    /// </summary>
    private static int Triangles(Mesh mesh)
    {
        var triangles = 0;
        for (var surface = 0; surface < mesh.GetSurfaceCount(); surface++)
            triangles += ((Vector3[])mesh.SurfaceGetArrays(surface)[(int)Mesh.ArrayType.Vertex]).Length / 3;
        return triangles;
    }

    /// Nothing rests above the ground, and each of these is a few dozen triangles a piece and no more.
    private static void MeshesAreCheap()
    {
        // Each of these prop ids must be litter and nothing that can be picked, cut or chopped,
        // must be built in code, and must stay small and flat.
        foreach (var prop in new[] { 26, 27, 28, 29, 30, 50, 51 })
        {
            var mesh = PropMaterial.MeshOf(prop);
            var bounds = mesh.GetAabb();
            Assert.True(PropMaterial.IsLitter(prop), $"{prop} is litter");
            Assert.False(PropMaterial.IsForage(prop) || PropMaterial.IsBush(prop) || PropMaterial.IsDeadwood(prop), $"{prop} is not something to pick, cut or chop");
            Assert.True(PropMaterial.SourcePathOf(prop) == null, $"{prop} is built in code, with no file to load");

            var triangles = Triangles(mesh);
            // Between 11 and 260 triangles: an empty or degenerate mesh fails the lower bound,
            // just as a heavy one fails the upper.
            Assert.True(triangles is > 10 and <= 260, $"{prop} is a few dozen triangles a piece ({triangles})");
            // The bottom may dip 3 cm below zero, and the top may exceed the declared height by
            // 30% plus 2 cm; for a declared height of 0.1 m the top must stay at or under 0.15 m.
            Assert.True(bounds.Position.Y > -0.03f && bounds.End.Y <= PropMaterial.HeightOf(prop) * 1.3f + 0.02f,
                $"{prop} lies on the ground, no taller than its bounds ({bounds.Position.Y:0.000}..{bounds.End.Y:0.000})");
            Assert.True(bounds.Size.X < 1.8f && bounds.Size.Z < 1.8f, $"{prop} is under two metres across");

            // The pattern both casts and checks, so a material that is not a ShaderMaterial fails
            // the assert instead of throwing.
            Assert.True(PropMaterial.MaterialOf(prop) is ShaderMaterial material
                && (material == PropMaterial.LitterMaterial || material == PropMaterial.LitterLargeMaterial), $"{prop} draws as litter");
        }

        // The thin meshes lie flat on the ground, a few centimetres deep.
        Assert.True(PropMaterial.MaterialOf(50) == PropMaterial.LitterMaterial && PropMaterial.MaterialOf(51) == PropMaterial.LitterMaterial,
            "needles and leaves are small litter, gone by 26 m (the terrain's litter tint carries on past)");
        // Mesh 50 must top out under 8 cm and mesh 51 under 7 cm, so both read as a flat carpet
        // rather than standing pieces.
        Assert.True(PropMaterial.MeshOf(50).GetAabb().End.Y < 0.08f && PropMaterial.MeshOf(51).GetAabb().End.Y < 0.07f,
            "and they lie flat, a few centimetres deep");
        // Pieces are placed 1 cm below the sampled height, so a needle mesh whose lowest point is
        // above 3.5 cm still shows at least 2.5 cm above that height.
        Assert.True(PropMaterial.MeshOf(50).GetAabb().Position.Y > 0.035f,
            "needles float clear of the drawn terrain, which can sit a few centimetres above the sampled height (lower, they were buried)");

        // GetShaderParameter returns a Variant, cast here to float; both checks are upper limits
        // on the fade distance, not exact values.
        Assert.True((float)PropMaterial.LitterMaterial.GetShaderParameter("fade_end") <= 26f, "small litter is gone by 26 m");
        Assert.True((float)PropMaterial.LitterLargeMaterial.GetShaderParameter("fade_end") <= 32f, "even the branches fade before the ring's edge");
    }

    /// <summary>
    /// Each call builds a new TerrainField and TerrainOverlay for the archipelago preset from the
    /// given seed, so no test shares terrain state with another.
    /// </summary>
    private static TerrainSurface Surface(int seed)
        => new(new TerrainField(new WorldSeed(seed), WorldPreset.Resolve("archipelago")), new TerrainOverlay());

    /// Litter is pure: the same tile again is the same litter, every placement on the ground and
    /// checked against roads and towns' clearings, and the Low preset lays none.
    private static void ScatterIsPureAndGrounded()
    {
        var placed = 0;
        foreach (var worldSeed in new[] { 1337, 4242 })
        {
            var surface = Surface(worldSeed);
            for (var i = 0; i < 16; i++)
            {
                // Sixteen 32 m tiles along a strip: x steps 80 m from -640, and z cycles through
                // -16, 24, 64 and 104 with i % 4; for i = 5 the tile starts at (-240, 24).
                var around = new Rect2(-640f + i * 80f, -16f + i % 4 * 40f, 32f, 32f);

                // Building twice from the same surface and rect is how purity is checked: the
                // group counts, each group's count, and each piece's first buffer float and x must
                // all match.
                var data = GroundLitter.Build(surface, around, 1f);
                var again = GroundLitter.Build(surface, around, 1f);
                Assert.Equal(data.Groups.Count, again.Groups.Count, "the same ground has the same litter");
                // At the Low preset's density the build must return no groups at all.
                Assert.True(GroundLitter.Build(surface, around, PropField.QualityDensity("low")).Groups.Count == 0, "no litter at Low");

                var inTile = 0;
                for (var k = 0; k < data.Groups.Count; k++)
                {
                    var group = data.Groups[k];
                    Assert.Equal(group.Count, again.Groups[k].Count, "the same ground has the same litter");
                    Assert.True(PropMaterial.IsLitter(group.MeshIndex), "only litter in a litter tile");
                    inTile += group.Count;
                    for (var j = 0; j < group.Count; j++)
                    {
                        // Each piece takes 20 floats in its group's buffer, and the test reads the
                        // piece's x, y and z at offsets 3, 7 and 11.
                        var at = j * 20;
                        var x = group.Buffer[at + 3];
                        var y = group.Buffer[at + 7];
                        var z = group.Buffer[at + 11];
                        // Checking against the tile's own rect catches any piece that strays into
                        // a neighbouring tile and would be drawn there as well.
                        Assert.True(around.HasPoint(new Vector2(x, z)), "each piece lies in its own tile, so none is drawn twice");
                        // The piece must sit 1 cm below the sampled height, within 5 mm either
                        // way.
                        Assert.Near(surface.Height(x, z) - 0.01f, y, 0.005f, "each piece lies on the ground");
                        // Clearance is sampled at the piece with a 0.3 radius on the precise path,
                        // and any value of 1 or more fails.
                        Assert.True(surface.Field.Civil.Clearance(x, z, 0.3f, precise: true) < 1f,
                            "nothing on a road or in a town's clearing");
                        // Offset 0 stands for the piece's turn and offset 3 for its place; both
                        // must be exactly equal across the two builds, not merely close.
                        Assert.True(group.Buffer[at] == again.Groups[k].Buffer[at] && x == again.Groups[k].Buffer[at + 3], "in the same place, turned the same way");
                    }
                }
                // The cap counts pieces over all groups of the tile together.
                Assert.True(inTile <= 2400, $"a tile holds at most 2400 pieces ({inTile})");
                placed += inTile;
            }
        }
        // More than 50 pieces must appear over the 32 tiles of both seeds, so an empty scatter
        // cannot pass just by having nothing to check.
        Assert.True(placed > 50, $"litter turns up somewhere along two strips of two worlds ({placed})");
    }

    /// Cones fall under the fir and the pine and only under them, and a tile of woods is cheap.
    private static void ConesUnderConifers()
    {
        var surface = Surface(1337);
        var total = 0;

        // worstTiles counts the tiles visited, and the timing below rebuilds exactly that many;
        // worstTile keeps the tile with the most cones, for the printed report only.
        var worstTiles = 0;
        (Rect2 Tile, int Cones) worstTile = (default, 0);
        // Stops after 40 tiles or as soon as 60 cones have been checked, whichever comes first.
        for (var k = 0; k < 40 && total < 60; k++)
        {
            var around = Tile(k);
            var data = GroundLitter.Build(surface, around, 1f);
            worstTiles++;
            var cones = 0;
            foreach (var group in data.Groups)
            {
                // Only mesh 26 is checked as cones; every other group is skipped.
                if (group.MeshIndex != 26) continue;
                for (var j = 0; j < group.Count; j++)
                {
                    var at = j * 20;
                    var cone = new Vector3(group.Buffer[at + 3], group.Buffer[at + 7], group.Buffer[at + 11]);
                    // The nearest tree within 4.1 m is tried first; when there is none, or it is
                    // not a conifer, HasConiferWithin scans the nine surrounding cells for any
                    // conifer within reach.
                    var beneath = TreeIndex.Nearest(surface, cone, 4.1f, null);
                    var conifer = (beneath != null && TreeMaterial.IsConifer(beneath.Value.MeshIndex)) || HasConiferWithin(surface, cone, 4.1f);
                    Assert.True(conifer, $"a cone at {cone} lies under a fir or pine");
                    cones++;
                }
            }
            total += cones;
            if (cones > worstTile.Cones)
                worstTile = (around, cones);
        }
        // Raw timestamps times 1000, divided by Stopwatch.Frequency, give milliseconds; dividing
        // by the tile count then gives the average per tile.
        var stopwatch = System.Diagnostics.Stopwatch.GetTimestamp();
        for (var k = 0; k < worstTiles; k++) GroundLitter.Build(surface, Tile(k), 1f);
        var milliseconds = (System.Diagnostics.Stopwatch.GetTimestamp() - stopwatch) * 1000.0 / System.Diagnostics.Stopwatch.Frequency / worstTiles;
        var propStopwatch = System.Diagnostics.Stopwatch.GetTimestamp();
        // PropScatter is timed on the same tiles only so the printed line can compare it; nothing
        // asserts on it.
        for (var k = 0; k < worstTiles; k++) PropScatter.Build(surface, Tile(k), 1f);
        var propMilliseconds = (System.Diagnostics.Stopwatch.GetTimestamp() - propStopwatch) * 1000.0 / System.Diagnostics.Stopwatch.Frequency / worstTiles;
        GD.Print($"[litter] {total} cones over {worstTiles} tiles, {milliseconds:0.00} ms a tile on one worker (props {propMilliseconds:0.00} ms); most at {worstTile.Tile.GetCenter()} ({worstTile.Cones})");
        Assert.True(total > 0, "some tile of the woods has cones in it");
        Assert.True(milliseconds < 12.0, $"a tile scatters in a few milliseconds of worker time ({milliseconds:0.0} ms)");
    }

    /// Needles carpet the ground under a fir or a pine; dead leaves the ground under a broadleaf;
    /// and always beside the trunks — under a living tree, never more than a carpet's reach away.
    private static void NeedlesAndLeavesUnderTheirTrees()
    {
        var surface = Surface(1337);
        var needles = 0;
        var leaves = 0;
        Vector3? aNeedle = null;
        Vector3? aLeaf = null;
        // One 15-float scratch span, allocated on the stack once and passed to every TreeWithin
        // call rather than allocated per piece.
        Span<float> scratch = stackalloc float[15];
        // Stops after 40 tiles, or once both kinds have reached 40 patches.
        for (var k = 0; k < 40 && (needles < 40 || leaves < 40); k++)
        {
            var tileTotal = 0;
            foreach (var group in GroundLitter.Build(surface, Tile(k), 1f).Groups)
            {
                // Every group counts toward the tile cap, including cones and other litter not
                // checked here.
                tileTotal += group.Count;
                // Mesh 50 is checked as needles against conifers and mesh 51 as leaves against
                // broadleaves; any other mesh is skipped.
                var conifer = group.MeshIndex == 50;
                if (!conifer && group.MeshIndex != 51) continue;
                for (var j = 0; j < group.Count; j++)
                {
                    var at = j * 20;
                    var spot = new Vector3(group.Buffer[at + 3], group.Buffer[at + 7], group.Buffer[at + 11]);
                    Assert.True(TreeWithin(surface, spot, 4.1f, conifer, scratch),
                        $"{(conifer ? "needles" : "leaves")} at {spot} lie under a living {(conifer ? "fir or pine" : "broadleaf")}");
                    // ??= keeps only the first spot of each kind, for the printout.
                    if (conifer) { needles++; aNeedle ??= spot; } else { leaves++; aLeaf ??= spot; }
                }
            }
            Assert.True(tileTotal <= 2400, $"a tile of woods stays under the cap ({tileTotal})");
        }
        GD.Print($"[litter] {needles} needle patches (first at {aNeedle}) and {leaves} leaf patches (first at {aLeaf})");
        Assert.True(needles > 0 && leaves > 0, $"both turn up in the woods ({needles} needle patches, {leaves} leaf patches)");
    }

    /// Is there a living tree of this kind within the radius.
    private static bool TreeWithin(TerrainSurface surface, Vector3 at, float radius, bool conifer, Span<float> weights)
    {
        // Only the tree cell holding the point and its eight neighbours are looked at, with at
        // most one tree from each via TreeIndex.At. Distance is measured on X and Z alone. Dead
        // trees and trees of the other kind are passed over, and the first match returns at once.
        var cell = TreeIndex.CellOf(at.X, at.Z);
        for (var z = -1; z <= 1; z++)
            for (var x = -1; x <= 1; x++)
            {
                var around = new TreeId(cell.Cx + x, cell.Cz + z);
                if (TreeIndex.At(surface, around, 1f, weights, out var tree)
                    && !tree.IsDead && TreeMaterial.IsConifer(tree.MeshIndex) == conifer
                    && new Vector2(tree.Position.X - at.X, tree.Position.Z - at.Z).Length() <= radius)
                    return true;
            }
        return false;
    }

    /// <summary>
    /// For t from 0 to 39, as the tests use it, the tiles form a grid of eight columns and five
    /// rows 96 m apart; t = 13 gives the tile at (-820, -544).
    /// </summary>
    private static Rect2 Tile(int t)
        => new(-1300f + (t % 8) * 96f, -640f + (t / 8) * 96f, 32f, 32f);

    /// <summary>
    /// Works like TreeWithin but only for conifers and with no IsDead check, so a dead fir or pine
    /// also counts; it stack-allocates its own scratch on each call.
    /// </summary>
    private static bool HasConiferWithin(TerrainSurface surface, Vector3 at, float radius)
    {
        Span<float> weights = stackalloc float[15];
        var cell = TreeIndex.CellOf(at.X, at.Z);
        for (var z = -1; z <= 1; z++)
            for (var x = -1; x <= 1; x++)
                if (TreeIndex.At(surface, new TreeId(cell.Cx + x, cell.Cz + z), 1f, weights, out var tree)
                    && TreeMaterial.IsConifer(tree.MeshIndex)
                    && new Vector2(tree.Position.X - at.X, tree.Position.Z - at.Z).Length() <= radius)
                    return true;
        return false;
    }
}
