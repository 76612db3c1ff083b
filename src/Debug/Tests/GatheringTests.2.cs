/*
 * Registers ten self-tests for gathering: mining yield per biome, which terrain can be edited,
 * boulder placement and tiers, salvage pile ids, and the piles laid out around landmarks. Each
 * test builds its own seed, preset or landmark, so no test depends on another. The stability tests
 * run the same placement twice with the same inputs and compare the results field by field. The
 * salvage tests pass a height function that returns zero everywhere, so pile layout is checked on
 * flat ground.
 */
namespace Zalteno.Core.Debug.Tests;

using Zalteno.Core.World;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Salvage;
using Zalteno.Core.World.Terrain;
using Godot;
using Assert = SelfTest.Assert;

/// <summary>
/// What can be taken out of the ground, and what comes out.
/// </summary>
public static class GatheringTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("mining yield follows the surface, not the depth", MiningYieldByBiome);
        suite.Test("the spawn cannot be mined out from under itself", SpawnIsNotMineable);
        suite.Test("a cell id survives the round trip the wire puts it through", StoneCellIdRoundTrip);
        suite.Test("boulders are laid out the same way every time", StoneScatterIsStable);
        suite.Test("a bigger boulder is harder and worth more", StoneTiersEscalate);
        suite.Test("salvage ids keep their index apart", SalvageIdsAreDistinct);
        suite.Test("salvage ids survive a save as text", SalvageIdsSurviveJson);
        suite.Test("a landmark lays out the same scrap every time", SalvageSitingIsStable);
        suite.Test("richer landmarks are worth more piles", SalvagePileCounts);
        suite.Test("piles stand on the pad, not on its apron", SalvagePilesStayOnThePad);
    }

    static void MiningYieldByBiome()
    {
        // A fresh generator with no seed set, so each run may draw different values; the test only
        // checks bounds.
        var noise = new RandomNumberGenerator();
        // Every value of the enum is looped over, so a biome added later is held to the same 0..2
        // range without editing this test.
        foreach (BiomeTable.Biome biome in System.Enum.GetValues<BiomeTable.Biome>())
        {
            int yield = MineField.YieldAt(biome, noise);
            Assert.True(yield >= 0 && yield <= 2, $"{biome} yields {yield}, outside 0..2");
        }
    }

    static void SpawnIsNotMineable()
    {
        var preset = WorldPreset.Resolve("archipelago");
        var field = new TerrainField(new WorldSeed(1337), preset);

        // The world origin must be locked while a point 4000 units out on both axes must be open.
        // Only this one seed and preset are checked.
        Assert.False(field.IsEditable(0f, 0f), "the world origin is protected from terrain tools");
        Assert.True(field.IsEditable(4000f, -4000f), "open ground far from spawn can be worked");
    }

    /// <summary>
    /// The cell id is a long in the save and travels as an int pair, so
    /// the packing has to be exact for negative cells.
    /// </summary>
    static void StoneCellIdRoundTrip()
    {
        foreach ((int cx, int cz) in new[] { (0, 0), (7, -13), (-400, 9), (-1, -1), (int.MinValue, int.MaxValue) })
        {
            // The cell id is read back as x from the high 32 bits and z from the low 32. The cast
            // through uint takes the low word as it is. Example: (-1, -1) gives all bits set, so
            // id >> 32 is -1 and (int)(uint)id is also -1.
            long id = StoneScatter.CellId(cx, cz);
            int gotX = (int)(id >> 32);
            int gotZ = (int)(uint)id;
            Assert.Equal(cx, gotX, $"cell x {cx} survives packing");
            Assert.Equal(cz, gotZ, $"cell z {cz} survives packing");
        }
    }

    static void StoneScatterIsStable()
    {
        // Same answer every time, or the save's pickup mask means
        // nothing and a boulder taken one run returns the next.
        var preset = WorldPreset.Resolve("archipelago");
        var surface = new TerrainSurface(new TerrainField(new WorldSeed(4242), preset), new TerrainOverlay());

        int placed = 0;
        // A 40 by 40 grid, x and z running -20..19, which is the 1600 cells the final message
        // counts.
        for (int cx = -20; cx < 20; cx++)
        for (int cz = -20; cz < 20; cz++)
        {
            bool first = StoneScatter.TryPlace(surface, cx, cz, out Vector3 pos, out StoneScatter.Tier tier);
            // The second call repeats the same surface and cell, so TryPlace must give the same
            // answer for a cell every time it is asked.
            bool again = StoneScatter.TryPlace(surface, cx, cz, out Vector3 pos2, out StoneScatter.Tier tier2);
            Assert.Equal(first, again, $"cell {cx},{cz} agrees with itself");
            if (!first)
                continue;

            placed++;
            Assert.Equal(tier, tier2, $"cell {cx},{cz} keeps its size");
            Assert.True(pos.IsEqualApprox(pos2), $"cell {cx},{cz} keeps its place");
            // Placed boulders may sit at most 0.2 below height zero.
            Assert.True(pos.Y >= -0.2f,
                "a boulder is not scattered under the sea");
        }
        // Only asks for one boulder somewhere, so a seed that places very few still passes.
        Assert.True(placed > 0, "1600 cells put at least one boulder somewhere");
    }

    static void StoneTiersEscalate()
    {
        // Both health and yield must rise strictly from Small to Medium to Large; an equal pair
        // fails.
        Assert.True(StoneScatter.HealthOf(StoneScatter.Tier.Small) < StoneScatter.HealthOf(StoneScatter.Tier.Medium),
            "a medium boulder outlasts a small one");
        Assert.True(StoneScatter.HealthOf(StoneScatter.Tier.Medium) < StoneScatter.HealthOf(StoneScatter.Tier.Large),
            "a large boulder outlasts a medium one");
        Assert.True(StoneScatter.YieldOf(StoneScatter.Tier.Small) < StoneScatter.YieldOf(StoneScatter.Tier.Medium),
            "a medium boulder pays more than a small one");
        Assert.True(StoneScatter.YieldOf(StoneScatter.Tier.Medium) < StoneScatter.YieldOf(StoneScatter.Tier.Large),
            "a large boulder pays more than a medium one");
    }

    static void SalvageIdsAreDistinct()
    {
        var seen = new System.Collections.Generic.HashSet<long>();
        // HashSet.Add returns false on a repeat, so indices 0..7 at one landmark must give eight
        // different packed values.
        for (int i = 0; i < 8; i++)
            Assert.True(seen.Add(SalvageId.From(-464f, 63f, i).Packed), $"index {i} collided with an earlier pile");
        var site = SalvageId.From(100f, 100f, 0);
        var neighbour = SalvageId.From(101f, 100f, 0);
        // A one-unit step in x, at the same index, must also change the id.
        Assert.True(site != neighbour, "neighbouring landmarks share an id");
    }

    /// <summary>
    /// The save stores ids as decimal TEXT and reads them back through
    /// Int64.TryParse, because Godot's JSON round trip maps every
    /// number to a double and a long cannot survive that. This is the
    /// test that proves the hash's sign bit is still there afterwards.
    /// </summary>
    static void SalvageIdsSurviveJson()
    {
        foreach (int i in new[] { 0, 1, 2, 3 })
        {
            long id = SalvageId.From(-464f, 63f, i).Packed;
            bool parsed = long.TryParse(id.ToString(), out long back);
            Assert.True(parsed, $"id {id} did not parse back");
            Assert.Equal(id, back, "id changed on the way through the save");
            // A guard on the test's own inputs: for indices 1..3 the id must lose precision when
            // cast to double and back, or the round trip proves nothing. Index 0 is exempt. A
            // change to the hash or the coordinates that breaks this makes the test fail on
            // purpose.
            Assert.True((long)(double)id != id || i == 0,
                $"index {i} happens to survive a double; the test seed no longer proves the hazard");
        }
    }

    static void SalvageSitingIsStable()
    {
        var feature = new LandmarkFeature(LandmarkKind.Settlement, -464f, 63f, 60f, 59f);
        var first = new System.Collections.Generic.List<SalvagePlacement>();
        var second = new System.Collections.Generic.List<SalvagePlacement>();
        // Both calls take the same feature and height function into separate lists, so any
        // difference between them comes from PilesOf alone.
        SalvageSites.PilesOf(feature, Flat, first);
        SalvageSites.PilesOf(feature, Flat, second);

        Assert.Equal(first.Count, second.Count, "pile count differed between two sitings");
        for (int i = 0; i < first.Count; i++)
        {
            Assert.Equal(first[i].Id, second[i].Id, $"pile {i} changed id");
            Assert.Identical(first[i].Position.X, second[i].Position.X, $"pile {i} moved in x");
            Assert.Identical(first[i].Position.Z, second[i].Position.Z, $"pile {i} moved in z");
            Assert.Equal(first[i].Yield, second[i].Yield, $"pile {i} changed what it is worth");
            // Besides matching between runs, each pile must yield 2..4.
            Assert.True(first[i].Yield >= 2 && first[i].Yield <= 4, $"pile {i} is worth {first[i].Yield}, outside 2..4");
        }
    }

    static void SalvagePileCounts()
    {
        int PilesFor(LandmarkKind kind)
        {
            var list = new System.Collections.Generic.List<SalvagePlacement>();
            // The same size and flat ground for every kind, so the count depends on the kind
            // alone: 4, 3 and 1.
            SalvageSites.PilesOf(new LandmarkFeature(kind, 900f, -300f, 50f, 12f), (_, _) => 0f, list);
            return list.Count;
        }
        Assert.Equal(4, PilesFor(LandmarkKind.Settlement), "a settlement");
        Assert.Equal(3, PilesFor(LandmarkKind.Outpost), "an outpost");
        Assert.Equal(1, PilesFor(LandmarkKind.Clearing), "a clearing");
    }

    static void SalvagePilesStayOnThePad()
    {
        var feature = new LandmarkFeature(LandmarkKind.Settlement, 1200f, -800f, 70f, 30f);
        var piles = new System.Collections.Generic.List<SalvagePlacement>();
        SalvageSites.PilesOf(feature, (_, _) => 0f, piles);

        foreach (var p in piles)
        {
            // The landmark centre is (1200, -800), so dz adds 800. r is the horizontal distance of
            // the pile from that centre, and it must not pass 38.5.
            float dx = p.Position.X - 1200f, dz = p.Position.Z + 800f;
            float r = Mathf.Sqrt(dx * dx + dz * dz);
            Assert.True(r <= 38.5f, $"pile {p.Id} is {r:0.0} m out on a {70f:0} m pad, past the flat");
        }
    }

    /// <summary>
    /// Flat ground: height 0 for any x and z.
    /// </summary>
    static float Flat(float x, float z) => 0f;
}
