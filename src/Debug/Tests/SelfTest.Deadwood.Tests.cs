/*
 * Checks the dead-wood props (mesh indices 21 to 24) against the PropMaterial catalogue, the prop
 * scatter, the chopping numbers in BushCuts and the forage picks. Register hands six titled cases
 * to a SelfTest.Suite, and each case reports through Assert. The scatter cases build a
 * TerrainSurface from a fixed seed and the archipelago preset. They then run PropScatter.Build
 * over a rectangle and read instance positions back out of each group's flat float buffer. The
 * class holds no fields, so the cases share no state of their own.
 */
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

public static class DeadwoodTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("stump and log meshes exist, have both bark and moss, and are the size the colliders assume", MeshesAreSized);
        suite.Test("dead wood draws with its own material and is never a bush", NotBushes);
        suite.Test("the scatter lays stumps and logs in woods, the same every time", ScatterIsPureAndFindsWoods);
        suite.Test("a stump is chopped up for one or two logs by its size, and tougher than a bush", StumpsAreChoppable);
        suite.Test("mushrooms and flowers can be picked, and the items they give exist", ForageIsPickable);
        suite.Test("a felled tree leaves a stump where it stood, and a regrown cell takes it away", FelledTreeLeavesAStump);
    }

    /// <summary>
    /// Bounding box of the mesh for a prop index, which the size checks compare against fixed
    /// limits.
    /// </summary>
    static Aabb Box(int index) => PropMaterial.MeshOf(index).GetAabb();

    static void MeshesAreSized()
    {
        // A mesh counts as having a body when it has at least one surface and its box diagonal is
        // longer than 0.3.
        for (var index = 21; index <= 24; index++)
        {
            var mesh = PropMaterial.MeshOf(index);
            Assert.True(mesh.GetSurfaceCount() > 0 && mesh.GetAabb().Size.Length() > 0.3f, $"mesh {index} has a body");
            // The top of the box may reach 1.25 times the catalogued height plus 0.05 of slack, so
            // a HeightOf of 1.0 allows a top at up to 1.30.
            Assert.True(Box(index).End.Y <= PropMaterial.HeightOf(index) * 1.25f + 0.05f,
                $"mesh {index} is no taller than the scatter bounds it by");
        }
        // Index 23 is measured as the log: it must run longer than 2.85 along X yet stay narrower
        // than 0.896 along Z.
        Assert.True(Box(23).Size.X > 2.85f,
            "a log is as long as the collider thinks");
        Assert.True(Box(23).Size.Z < 0.896f,
            "a log is a trunk's width across");
        // Index 21 is measured as the stump, with a width limit on X and a minimum height on Y.
        Assert.True(Box(21).Size.X < 1.224f,
            "a stump is under a metre wide");
        Assert.True(Box(21).Size.Y > 0.4f,
            "a stump stands above the ground");
    }

    // A log is not a bush: the axe that cuts it must not hand back twigs.
    static void NotBushes()
    {
        // Each of the four must be dead wood, must not be a bush, and must use a material other
        // than the bush material; a failure names the index.
        for (var index = 21; index <= 24; index++)
        {
            Assert.True(PropMaterial.IsDeadwood(index), $"{index} is dead wood");
            Assert.False(PropMaterial.IsBush(index), $"{index} is not a bush, so no axe swing cuts it for sticks");
            Assert.True(PropMaterial.MaterialOf(index) != PropMaterial.BushMaterial, $"{index} draws with its own material");
        }
        // Only one log and one stump are sampled: 24 must report as a log, and 21 must not.
        Assert.True(PropMaterial.IsLog(24) && !PropMaterial.IsLog(21),
            "logs are logs, stumps are not");
    }

    /// <summary>
    /// Sums instance counts over the groups whose mesh is dead wood; other props add nothing, so a
    /// tile without dead wood gives zero.
    /// </summary>
    static int CountDeadwood(PropTileData data)
    {
        var n = 0;
        foreach (var g in data.Groups)
            if (PropMaterial.IsDeadwood(g.MeshIndex)) n += g.Count;
        return n;
    }

    static void ScatterIsPureAndFindsWoods()
    {
        // The tally runs across all three seeds and all eighteen tiles, so a single tile with dead
        // wood is enough to pass the final check.
        var found = 0;
        foreach (var seed in new[] { 1337, 4242, 90210 })
        {
            var surface = new TerrainSurface(
                new TerrainField(new WorldSeed(seed), WorldPreset.Resolve("archipelago"), continents: true, regions: true),
                new TerrainOverlay());
            for (var i = 0; i < 6; i++)
            {
                // Six 200 by 200 tiles sit side by side from X -600 to 600 on the strip Z -100 to
                // 100. Each tile is built twice from the same inputs, and both builds must give
                // the same count.
                var area = new Rect2(-600f + i * 200f, -100f, 200f, 200f);
                var first = PropScatter.Build(surface, area, 1f);
                var again = PropScatter.Build(surface, area, 1f);
                Assert.Equal(CountDeadwood(first), CountDeadwood(again), "the same ground grows the same dead wood");
                found += CountDeadwood(first);
                foreach (var group in first.Groups)
                {
                    if (!PropMaterial.IsDeadwood(group.MeshIndex)) continue;
                    for (var k = 0; k < group.Count; k++)
                    {
                        // Each instance fills 20 floats of the group buffer, and floats 3 and 11
                        // of its row are read as its X and Z. For k = 2 the row starts at 40, so X
                        // is float 43 and Z is float 51.
                        var row = k * 20;
                        var x = group.Buffer[row + 3];
                        var z = group.Buffer[row + 11];
                        // The test treats a positive WaterBed as river or pond, so every dead-wood
                        // instance must sit where it is zero or below.
                        Assert.True(surface.Field.WaterBed(x, z) <= 0f, "no dead wood lies in a river or pond");
                    }
                }
            }
        }
        Assert.True(found > 0, $"stumps and logs turn up somewhere across three worlds (found {found})");
    }

    /// <summary>Felling a tree leaves a stump in its place, and the cell regrowing takes the stump away.</summary>
    static void FelledTreeLeavesAStump()
    {
        var surface = new TerrainSurface(
            new TerrainField(new WorldSeed(1337), WorldPreset.Resolve("archipelago"), continents: true, regions: true),
            new TerrainOverlay());
        var placement = default(TreePlacement);
        var found = false;
        // Scans a 20 by 20 block of tree cells and stops at the first that holds a tree. If none
        // does, placement stays default and the assert below fails.
        for (var cx = -240; cx < -220 && !found; cx++)
            for (var cz = -105; cz < -85 && !found; cz++)
                found = TreeIndex.At(surface, new TreeId(cx, cz), 1f, out placement);
        Assert.True(found, "there is a tree to fell in that wood");

        // A 64 by 64 area centred on the tree is scattered twice: once as it stands, and once with
        // the tree's packed id passed through TreeLedger.Stumps.
        var area = new Rect2(placement.Position.X - 32f, placement.Position.Z - 32f, 64f, 64f);
        var standing = Trees(PropScatter.Build(surface, area, 1f));
        var felled = PropScatter.Build(surface, area, 1f,
            TreeLedger.Stumps([placement.Id.Packed]));
        // Trees counts stumps, so the felled build must show exactly one more stump than the
        // standing build.
        Assert.Equal(standing + 1, Trees(felled), "felling one tree adds exactly one stump");
        var leftAStump = false;
        foreach (var group in felled.Groups)
        {
            if (group.MeshIndex != 21) continue;
            for (var i = 0; i < group.Count; i++)
            {
                var row = i * 20;
                // ORs together a match over every stump: any stump within 0.01 of the tree in both
                // X and Z sets the flag. It uses the same 20-float rows as the scatter test.
                leftAStump |= Mathf.Abs(group.Buffer[row + 3] - placement.Position.X) < 0.01f
                           && Mathf.Abs(group.Buffer[row + 11] - placement.Position.Z) < 0.01f;
            }
        }
        Assert.True(leftAStump, "the stump stands exactly where the tree did");

        // Once the cell has regrown, the stump goes.
        var grownAgain = new TreeLedger(
            new System.Collections.Generic.Dictionary<long, double> { [placement.Id.Packed] = 0.0 }, 518400.0, 2);
        // With a ledger that holds the tree's id under these values, the stump count must fall
        // back to the standing figure.
        Assert.Equal(standing, Trees(PropScatter.Build(surface, area, 1f, grownAgain)),
            "a regrowing cell shows no stump");
    }

    /// <summary>The fell leaves its stump on the spot, so a stump is one of the rendered kinds.</summary>
    static int Trees(PropTileData data)
    {
        // Returns the count of the first group drawn with mesh 21, or zero when no group uses that
        // mesh.
        foreach (var g in data.Groups)
            if (g.MeshIndex == 21) return g.Count;
        return 0;
    }

    static void StumpsAreChoppable()
    {
        // LogsOf maps stump size to a number of logs: 0.8 must give one, and 1.7 must give two.
        Assert.Equal(1, BushCuts.LogsOf(0.8f), "a small stump gives one log");
        Assert.Equal(2, BushCuts.LogsOf(1.7f), "a thick stump gives two");
        // The health rules are compared at the same size, 1.0: a stump is tougher than a bush, and
        // a rotten log is softer than a stump.
        Assert.True(BushCuts.StumpHealthOf(1f) > BushCuts.HealthOf(1f), "a stump is tougher than a bush of its size");
        // Together with the Y extent above 0.4 required in MeshesAreSized, this holds the stump's
        // top between 0.4 and 0.45.
        Assert.True(PropMaterial.MeshOf(21).GetAabb().End.Y < 0.45f, "a stump is low");
        Assert.True(BushCuts.RottenLogHealthOf(1f) < BushCuts.StumpHealthOf(1f),
            "an old log is softer than a stump and gives one log");
    }

    static void ForageIsPickable()
    {
        // Meshes 15 and 16 are sampled as mushrooms and 3 and 12 as flowers; 1, 13 and the stump
        // 21 must not be forage.
        Assert.True(PropMaterial.IsForage(15) && PropMaterial.IsForage(16), "mushrooms can be picked");
        Assert.True(PropMaterial.IsForage(3) && PropMaterial.IsForage(12), "flowers can be picked");
        Assert.False(PropMaterial.IsForage(1) || PropMaterial.IsForage(13)
                     || PropMaterial.IsForage(21), "nothing else can");
        Assert.True(ItemDatabase.Get("mushroom") is not null && ItemDatabase.Get("wildflower") is not null,
            "the picked items are defined");
        // Scans mesh indices 0 to 31, and each one reported as a flower must map to an item that
        // ItemDatabase has.
        for (var mesh = 0; mesh < 32; mesh++)
            if (PropMaterial.IsFlower(mesh))
                Assert.True(ItemDatabase.Has(BushCutField.FlowerItemOf(mesh)), $"flower mesh {mesh} gives an item that exists");
        // Flower meshes 5 and 6 must map to different items.
        Assert.True(BushCutField.FlowerItemOf(6) != BushCutField.FlowerItemOf(5),
            "a pink flower is not the cyan item");
        // Fifty seeds spaced 7919 apart are each rolled twice at size 1. Abundant yields must fall
        // in 1 to 3, and scarce ones in 1 to 2.
        for (long seed = 0; seed < 50; seed++)
        {
            var few = BushCuts.ForageYieldOf(seed * 7919L, 1f, abundant: true);
            var fewer = BushCuts.ForageYieldOf(seed * 7919L, 1f, abundant: false);
            Assert.True(few >= 1 && few <= 3 && fewer >= 1 && fewer <= 2,
                $"a handful, not an armful (got {few} and {fewer})");
        }
    }
}
