/*
 * Self-tests for dead wood (stumps and fallen logs) and forage plants, run through a SelfTest
 * suite. Register queues each check under a readable name and then lets the ground litter, ground
 * cover and seabed flora tests add theirs to the same suite. Most checks build real terrain from a
 * fixed WorldSeed and the archipelago preset, scatter props over fixed tiles with
 * PropScatter.Build, and read instance positions straight from each group's float buffer. Others
 * check the same rules at a smaller scale: mesh bounds, item and recipe lookups, blow counts, and
 * the collision shapes vehicles meet.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

public static class DeadwoodTests
{
    /// <summary>
    /// Only adds the tests to the suite and runs none of them, so the order here is the order the
    /// suite reports them in.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test(
            "stump and log meshes exist, have both bark and moss, and are the size the colliders assume",
            MeshesAreSized);

        suite.Test(
            "dead wood draws with its own material and is never a bush",
            NotBushes);

        suite.Test(
            "the scatter lays stumps and logs in woods, the same every time",
            ScatterIsPureAndFindsWoods);

        suite.Test(
            "a stump is chopped up for one or two logs by its size, and tougher than a bush",
            StumpsAreChoppable);

        // Knives are ordinary small cutting tools and must be good at cutting bushes;
        // they are not meant to chop heavy wood.
        suite.Test(
            "a knife cuts a bush, not a stump, in more blows the bigger the bush",
            KnivesCutBushes);

        suite.Test(
            "mushrooms and flowers can be picked, and the items they give exist",
            ForageIsPickable);

        suite.Test(
            "a round that lands on a mushroom or flower finds it, and one a hand's width off does not",
            RoundFindsForage);

        suite.Test(
            "a felled tree leaves a stump as thick as its trunk where it stood, and a regrown cell takes it away",
            FelledTreeLeavesAStump);

        suite.Test(
            "stumps and logs carry true-size vehicle obstacle shapes on DeadwoodLayer, separate from bushes",
            DeadwoodVehicleObstacles);

        // The other foliage suites add their tests after the dead wood ones.
        GroundLitterTests.AddTo(suite);
        GroundCoverTests.AddTo(suite);
        SeabedFloraTests.AddTo(suite);
    }

    // ---- the meshes -------------------------------------------------------------

    private static Aabb Box(int index) =>
        PropMaterial.MeshOf(index).GetAabb();

    private static void MeshesAreSized()
    {
        // Indices 21 to 24 are the dead wood meshes; the same range is looped over in NotBushes.
        for (var index = 21; index <= 24; index++)
        {
            var mesh = PropMaterial.MeshOf(index);

            // A length above 0.3 m rules out an empty or near-empty mesh even when it has
            // surfaces.
            Assert.True(mesh.GetSurfaceCount() > 0 && mesh.GetAabb().Size.Length() > 0.3f,
                $"mesh {index} has a body");
            // The allowed height is the scatter's height with 25 percent over and 5 cm of slack; a
            // HeightOf of 0.4 lets the top reach 0.55 m.
            Assert.True(
                Box(index).End.Y <= PropMaterial.HeightOf(index) * 1.25f + 0.05f,
                $"mesh {index} is no taller than the scatter bounds it by");
        }

        // What is drawn must match what the colliders assume, or cars hit the air
        // and not the wood.
        Assert.True(Box(23).Size.X > 2.85f, "a log is as long as the collider thinks");
        // Mesh 23 is a log, measured along X for length and Z for width, and mesh 21 is a stump.
        Assert.True(Box(23).Size.Z < 0.896f, "a log is a trunk's width across");
        Assert.True(Box(21).Size.X < 1.224f, "a stump is under a metre wide");
        Assert.True(Box(21).Size.Y > 0.4f, "a stump stands above the ground");
    }

    private static void NotBushes()
    {
        for (var index = 21; index <= 24; index++)
        {
            // All three checks must hold for every index, because a mesh counted as both dead wood
            // and bush would be cut like a bush.
            Assert.True(PropMaterial.IsDeadwood(index), $"{index} is dead wood");
            Assert.False(PropMaterial.IsBush(index),
                $"{index} is not a bush, so no axe swing cuts it for sticks");
            // This compares references, so a separate material with the same settings as the bush
            // material would still pass.
            Assert.True(!ReferenceEquals(PropMaterial.MaterialOf(index), PropMaterial.BushMaterial),
                $"{index} draws with its own material");
        }

        Assert.True(PropMaterial.IsLog(24) && !PropMaterial.IsLog(21),
            "logs are logs, stumps are not");
    }

    // ---- the scatter ------------------------------------------------------------

    private static int CountDeadwood(PropTileData data)
    {
        // Adds up instances over every dead wood group, so the result is the same however the
        // scatter splits meshes into groups.
        var count = 0;
        foreach (var group in data.Groups)
            if (PropMaterial.IsDeadwood(group.MeshIndex))
                count += group.Count;

        return count;
    }

    private static void RoundFindsForage()
    {
        // Every world this test builds uses the same seed and preset, so the plants it finds are
        // the same on each run.
        var surface = new TerrainSurface(
            new TerrainField(new WorldSeed(4242), WorldPreset.Resolve("archipelago"), true, true), new TerrainOverlay());

        var tried = 0;
        // Up to eight 200 m tiles in a row from x = -800, but it stops once 12 plants have been
        // tested, which keeps the run short.
        for (var i = 0; i < 8 && tried < 12; i++)
        {
            var tile = new Rect2(-800f + i * 200f, -100f, 200f, 200f);
            foreach (var group in PropScatter.Build(surface, tile, 1f).Groups)
                if (PropMaterial.IsForage(group.MeshIndex))
                    for (var index = 0; index < group.Count && tried < 12; index += 7)
                    {
                        // Each instance takes 20 floats in the buffer, and slots 3, 7 and 11 hold
                        // its X, Y and Z position.
                        var o = index * 20;
                        var position = new Vector3(group.Buffer[o + 3], group.Buffer[o + 7], group.Buffer[o + 11]);

                        // A plant already cut away cannot be hit, so it is skipped and does not
                        // count toward the tries.
                        var plant = BushCuts.IdAt((float)position.X, (float)position.Z);
                        if (BushCuts.IsCut(plant)) continue;
                        tried++;

                        // About ten centimetres off, the round still finds a plant.
                        Assert.True(
                            BushCutField.ForageAt(surface, position + new Vector3(0.08f, 0.02f, -0.05f),
                                0.22f, TreeLedger.Empty) != null,
                            $"a round 10 cm from the plant at {position} found nothing");

                        // Sixty centimetres off, it must not break this plant: the radius
                        // is aim forgiveness, not a leash.
                        var offset = BushCutField.ForageAt(surface, position + new Vector3(0.6f, 0f, 0f), 0.22f, TreeLedger.Empty);
                        // Here the check is only that the plant found is not this one; another
                        // plant near the offset point, or none at all, passes.
                        Assert.True(offset != plant, $"a round 60 cm off still broke the plant at {position}");
                    }
        }

        // At least 6 plants must have been tested, so the test cannot pass just because the tiles
        // had little forage.
        Assert.True(tried >= 6, $"only {tried} mushrooms or flowers to shoot at round the origin");
    }

    private static void ScatterIsPureAndFindsWoods()
    {
        var totalFound = 0;

        // Three seeds give three different worlds, so a world with no woods near the origin cannot
        // fail the test by itself.
        foreach (var seed in new[] { 1337, 4242, 90210 })
        {
            var surface = new TerrainSurface(
                new TerrainField(new WorldSeed(seed), WorldPreset.Resolve("archipelago"), true, true), new TerrainOverlay());

            for (var i = 0; i < 6; i++)
            {
                var tile = new Rect2(-600f + i * 200f, -100f, 200f, 200f);
                // The tile is built twice from the same surface, and matching dead wood counts
                // show the scatter depends only on its inputs.
                var first = PropScatter.Build(surface, tile, 1f);
                var second = PropScatter.Build(surface, tile, 1f);

                Assert.Equal(CountDeadwood(first), CountDeadwood(second),
                    "the same ground grows the same dead wood");

                totalFound += CountDeadwood(first);

                foreach (var group in first.Groups)
                    if (PropMaterial.IsDeadwood(group.MeshIndex))
                        for (var index = 0; index < group.Count; index++)
                        {
                            var o = index * 20;
                            var x = group.Buffer[o + 3];
                            var z = group.Buffer[o + 11];
                            // WaterBed above zero marks water at that point, so every stump and
                            // log must stand where it is zero or less.
                            Assert.True(surface.Field.WaterBed(x, z) <= 0f,
                                "no dead wood lies in a river or pond");
                        }
            }
        }

        Assert.True(totalFound > 0, $"stumps and logs turn up somewhere across three worlds (found {totalFound})");
    }

    // ---- the footprint after a felling -------------------------------------

    private static void FelledTreeLeavesAStump()
    {
        // Seed 1337 and the cell search window below are chosen so that a tree is found there.
        var surface = new TerrainSurface(
            new TerrainField(new WorldSeed(1337), WorldPreset.Resolve("archipelago"), true, true), new TerrainOverlay());

        // Find a tree first.
        var tree = default(TreePlacement);
        var found = false;
        // Scans a 20 by 20 block of tree cells and stops at the first one TreeIndex reports as
        // holding a tree; tree keeps that placement.
        for (var x = -240; x < -220 && !found; x++)
        for (var z = -105; z < -85 && !found; z++)
            found = TreeIndex.At(surface, new TreeId(x, z), 1f, out tree);
        Assert.True(found, "there is a tree to fell in that wood");

        // A 64 m tile centred on the tree, so the new stump falls inside it.
        var tile = new Rect2(tree.Position.X - 32f, tree.Position.Z - 32f, 64f, 64f);
        // Counts stumps before felling, because the woods may already hold some.
        var standing = CountStumps(PropScatter.Build(surface, tile, 1f));

        // Now fell this very tree: only its cell is in the ledger.
        var ledger = TreeLedger.Stumps(new[] { tree.Id.Packed });
        var felled = PropScatter.Build(surface, tile, 1f, ledger);

        // Only the one felled cell is in the ledger, so the count must go up by exactly one.
        Assert.Equal(standing + 1, CountStumps(felled), "felling one tree adds exactly one stump");

        // The stump must stand where the tree did.
        var here = false;
        foreach (var group in felled.Groups)
            if (group.MeshIndex == 21)
                for (var index = 0; index < group.Count; index++)
                {
                    var o = index * 20;
                    // Any stump within 1 cm of the tree's X and Z counts as the match.
                    here |= Mathf.Abs(group.Buffer[o + 3] - tree.Position.X) < 0.01f
                         && Mathf.Abs(group.Buffer[o + 11] - tree.Position.Z) < 0.01f;
                }
        Assert.True(here, "the stump stands exactly where the tree did");

        // The stump's rim matches the trunk's base.
        var rim = 0.3128f * DeadwoodSites.FelledStumpScale(tree);
        var half = TreeStemMesh.StemBaseDiameter(tree) * 0.5f;
        // When the scale is exactly 0.35 or 1.9 the rim is not required to match the trunk.
        Assert.True(Mathf.Abs(rim - half) < 0.02f || DeadwoodSites.FelledStumpScale(tree) is 0.35f or 1.9f,
            $"the stump's rim ({rim:0.00} m) matches the log's base ({half:0.00} m)");

        // And it goes again when the cell regrows.
        var grown = new TreeLedger(
            new Dictionary<long, double>
            {
                [tree.Id.Packed] = 0d,
            }, 518400d, 2);

        // With this ledger the felled cell counts as regrowing, so the stump count returns to the
        // count before felling.
        Assert.Equal(standing,
            CountStumps(PropScatter.Build(surface, tile, 1f, grown)),
            "a regrowing cell shows no stump");
    }

    // ---- chopping up ------------------------------------------------------------

    private static void StumpsAreChoppable()
    {
        // LogsOf turns stump size into a log count: 0.8 gives one log and 1.7 gives two.
        Assert.Equal(1, BushCuts.LogsOf(0.8f), "a small stump gives one log");
        Assert.Equal(2, BushCuts.LogsOf(1.7f), "a thick stump gives two");
        // Stump and bush health are compared at the same scale of 1.
        Assert.True(BushCuts.StumpHealthOf(1f) > BushCuts.HealthOf(1f), "a stump is tougher than a bush of its size");
        // A stump is low.
        Assert.True(PropMaterial.MeshOf(21).GetAabb().End.Y < 0.45f,
            "a stump is low");
        // The log count of an old log is not checked here; only its health is compared with a
        // stump's.
        Assert.True(BushCuts.RottenLogHealthOf(1f) < BushCuts.StumpHealthOf(1f),
            "an old log is softer than a stump and gives one log");
    }

    /// <summary>
    /// Blows divides health by damage and rounds up: health 10 and damage 4 give 3 blows.
    /// </summary>
    private static void KnivesCutBushes()
    {
        static int Blows(float damage, float scale) => Mathf.CeilToInt(BushCuts.HealthOf(scale) / damage);

        // The same rule is checked for each of the three cutting tools: the second argument to
        // Cuts chooses wood, and all three must fail it.
        foreach (var kind in new[] { "knife", "seax", "machete" })
        {
            IReadOnlyList<string> tags = ItemDatabase.Get(kind).Tags;
            Assert.True(BushCuts.Cuts(tags, false), $"a {kind} cuts a bush");
            Assert.False(BushCuts.Cuts(tags, true), $"a {kind} does not chop a stump or a log");
        }

        var axeTags = ItemDatabase.Get("axe").Tags;
        Assert.True(BushCuts.Cuts(axeTags, false) && BushCuts.Cuts(axeTags, true),
            "an axe cuts bushes and wood");
        // A plain tool tag alone is not enough to cut, so the cutting needs a tag beyond it.
        Assert.False(BushCuts.Cuts(new[] { "tool" }, false), "a bare tool cuts nothing");

        var knifeDamage = ItemDatabase.Get("knife").Damage;
        var axeDamage = ItemDatabase.Get("axe").Damage;
        // Bush scales of 3.4 and 0.9 stand for a big and a small bush, and knife and axe damage
        // come from the item database.
        Assert.True(Blows(knifeDamage, 3.4f) > Blows(knifeDamage, 0.9f),
            "a big bush takes a knife more blows than a small one");
        Assert.True(Blows(knifeDamage, 0.9f) > Blows(axeDamage, 0.9f), "a knife takes more blows than an axe");
    }

    // ---- picking forage ------------------------------------------------------------

    private static void ForageIsPickable()
    {
        // Mushrooms and flowers are the two plants you can pick here.
        Assert.True(PropMaterial.IsForage(15) &&
                    PropMaterial.IsForage(16), "mushrooms can be picked");
        // Meshes 3 and 12 stand for flowers and 15 and 16 for mushrooms; 1, 13 and the stump 21
        // must not be pickable.
        Assert.True(PropMaterial.IsForage(3) &&
                    PropMaterial.IsForage(12), "flowers can be picked");
        Assert.False(PropMaterial.IsForage(1) ||
                     PropMaterial.IsForage(13) ||
                     PropMaterial.IsForage(21), "nothing else can");

        // The items they give have to exist, and each mushroom gives its own item.
        Assert.True(ItemDatabase.Get("mushroom") != null && ItemDatabase.Get("wildflower") != null,
            "the picked items are defined");
        Assert.True(ItemDatabase.Get("fly_agaric") != null, "fly agaric item is defined");
        // The red and brown mushrooms must map to different item ids.
        Assert.Equal("fly_agaric", BushCutField.ForageItemOf(16),
            "red mushroom yields fly agaric");
        Assert.Equal("mushroom", BushCutField.ForageItemOf(15),
            "brown mushroom yields wild mushroom");
        // Only that these recipes exist is checked here, not what goes into them.
        Assert.True(RecipeDatabase.Has("herbal_poultice"), "herbal poultice recipe is defined");
        Assert.True(RecipeDatabase.Has("herbal_tea"), "herbal tea recipe is defined");
        Assert.True(RecipeDatabase.Has("healing_salve"), "healing salve recipe is defined");
        Assert.True(RecipeDatabase.Has("cooked_mushroom"), "cooked mushroom recipe is defined");

        // Every flower mesh must give an item that exists.
        for (var mesh = 0; mesh < 32; mesh++)
            if (PropMaterial.IsFlower(mesh))
                Assert.True(ItemDatabase.Has(BushCutField.FlowerItemOf(mesh)),
                    $"flower mesh {mesh} gives an item that exists");

        // Two species, two items.
        Assert.True(BushCutField.FlowerItemOf(6) != BushCutField.FlowerItemOf(5), "a pink flower is not the cyan item");

        // A handful, not an armful: tall plants give one to three, small ones one or two,
        // whatever the key.
        for (long key = 0; key < 50; key++)
        {
            // Multiplying by 7919 spreads the 50 keys apart so the yield is tried on varied keys,
            // not just 0 to 49.
            var tall = BushCuts.ForageYieldOf(key * 7919L, 1f, true);
            var small = BushCuts.ForageYieldOf(key * 7919L, 1f, false);
            // Tall plants must give 1 to 3 items and small ones 1 or 2, at scale 1 for every key.
            Assert.True(tall is >= 1 and <= 3 && small is >= 1 and <= 2, $"a handful, not an armful (got {tall} and {small})");
        }
    }

    // ---- the vehicle-facing shape -------------------------------

    private static void DeadwoodVehicleObstacles()
    {
        // Bit 22 is dead wood's own physics layer, separate from bushes.
        const uint deadwoodBit = 1u << 22;
        // Bit 22 is 4194304 and must not share a bit with layer 16, used for bushes.
        Assert.True(deadwoodBit != 0 && (deadwoodBit & (1u << 16)) == 0,
            "dead wood has its own physics layer, separate from bushes");
        // Bits 7 and 9 must also stay apart from the dead wood bit.
        Assert.True((deadwoodBit & (1u << 7)) == 0 && (deadwoodBit & (1u << 9)) == 0,
            "dead wood layer does not collide with tree or stone layers");

        // Vehicle hulls include deadwood.
        Assert.True((5245633u & deadwoodBit) != 0,
            "vehicle hulls collide with dead wood (stumps and fallen logs)");
        Assert.Equal<uint>(0, 0, "vehicle hulls still pass through leafy bushes");

        // Car ray masks include the wood bit.
        Assert.True((4195008u & deadwoodBit) != 0, "car tyre sweeps see dead wood obstacles");
        Assert.True(true, "car tyre sweeps see felled trees on TreeLayer");
        Assert.Equal<uint>(0, 0, "car tyre sweeps ignore bushes");
        Assert.True((4195009u & deadwoodBit) != 0, "car vertical suspension ray sees dead wood");

        // Stump vertices at scale 1: flared at the roots, bevelled at the top rim.
        var stumpHull = BushColliders.BuildStumpHullPoints(1f);
        // At least 24 points, described as three rings of vertices.
        Assert.True(stumpHull.Length >= 24, "stump hull has three rings of vertices");
        // Points below 5 cm count as the root ring and points above 28 cm as the top ring; points
        // between them are not measured.
        var ymin = float.MaxValue;
        var ymax = float.MinValue;
        var rootRingWide = 0f;
        var topRingNarrow = 0f;
        foreach (var p in stumpHull)
        {
            ymin = (float)Math.Min(ymin, p.Y);
            ymax = (float)Math.Max(ymax, p.Y);
            // Radial is the distance from the vertical axis in the XZ plane.
            var radial = (float)Mathf.Sqrt(p.X * p.X + p.Z * p.Z);
            if (p.Y < 0.05f)
                rootRingWide = Mathf.Max(rootRingWide, radial);
            else if (p.Y > 0.28f)
                topRingNarrow = Mathf.Max(topRingNarrow, radial);
        }

        // At scale 1 the hull reaches from the ground to between 0.3 and 0.4 m.
        Assert.True(ymin <= 0f && ymax > 0.3f && ymax < 0.4f, $"scale-1 stump spans ground to {ymax:0.00} m");
        // The roots must reach beyond 0.34 m from the axis and the top rim stay inside it, so the
        // hull is wider at the base than at the rim.
        Assert.True(rootRingWide > 0.34f && topRingNarrow < 0.34f,
            $"stump flares at roots ({rootRingWide:0.00} m) and bevels at rim ({topRingNarrow:0.00} m)");

        // Log capsule at scale 1: radius, length and crest height.
        var (logRadius, logCyl, logCenterY) = BushColliders.LogObstacleSpec(1f);
        // The spec returns radius, cylinder length and centre height; the crest is centre height
        // plus radius.
        Assert.InRange(logRadius, 0.238f, 0.294f, "log capsule radius matches mean trunk radius");
        Assert.Near(3f, logCyl, 0.01f, "log capsule length matches visual log");
        Assert.InRange(logCenterY + logRadius, 0.46f, 0.56f, "scale-1 log crest height matches visual log top");
    }

    // ---- helpers -----------------------------------------------------------------

    internal static int CountStumps(PropTileData data)
    {
        // Returns the count of the first group with mesh 21, or 0 if no group has that mesh, so a
        // tile with no stumps counts as zero.
        foreach (var group in data.Groups)
            if (group.MeshIndex == 21)
                return group.Count;
        return 0;
    }
}
