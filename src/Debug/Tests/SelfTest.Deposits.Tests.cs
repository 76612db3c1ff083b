/*
 * Checks ore deposits against the ring model in Frontier, the kinds in DepositDatabase, cell
 * placement by DepositScatter, and the recipe tree. Rings are compared as ordered enum values from
 * StartIsland out to OuterReaches, and some cases cast the integers 0 to 3 to Ring. Placement is
 * probed over grids of cells, with world coordinates turned into cell indices by dividing by 24.
 * The island cases walk the region sites of seeded archipelago worlds and gather the deposit kinds
 * found on each one. DepositFilesAreSound and EveryDepositHasATool reload the databases, and later
 * cases read whatever those loads left behind.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Deposits;
using Zalteno.Core.World.Gen;
using static Zalteno.Core.World.Gen.Frontier;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

public static class DepositTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("the rings run outward from the start island", RingsRunOutward);
        suite.Test("further out is richer", FurtherIsRicher);
        suite.Test("every deposit file loads and names a real item", DepositFilesAreSound);
        suite.Test("deposit kinds are listed in a fixed order", KindsAreOrdered);
        suite.Test("every ring holds some ore", EveryRingHasOre);
        suite.Test("deposits are laid out the same way every time", ScatterIsStable);
        suite.Test("the start island holds only flint and clay", StartIslandIsHomeGround);
        suite.Test("every ash island holds obsidian, and nowhere else does", ObsidianIsAshlandsOnly);
        suite.Test("iron country lies past the near isles", IronLiesOut);
        suite.Test("a deposit is a fixed handful of lumps", LumpCountIsFixed);
        suite.Test("every deposit can be broken by a tool that can be made", EveryDepositHasATool);
    }

    /// <summary>
    /// Builds the archipelago world with continents and regions switched on; only the seed varies
    /// between callers.
    /// </summary>
    static TerrainSurface Surface(int seed)
    {
        var preset = WorldPreset.Resolve("archipelago");
        return new TerrainSurface(
            new TerrainField(new WorldSeed(seed), preset, continents: true, regions: true),
            new TerrainOverlay());
    }

    static void RingsRunOutward()
    {
        var preset = WorldPreset.Resolve("archipelago");
        Assert.Equal(Ring.StartIsland, Frontier.RingAt(preset, 0f, 0f), "the origin is home");
        // A point exactly StartIslandRadius out along X must still count as home.
        Assert.Equal(Ring.StartIsland, Frontier.RingAt(preset, preset.StartIslandRadius, 0f),
            "the start island's nominal coast is still home");
        var last = Ring.StartIsland;
        // Walks along negative Z in steps of 100 out to 1.2 times WorldRadius. Each ring must be
        // no lower than the one before, so any dip back toward home fails. The last sample, past
        // the edge, must be OuterReaches.
        for (var d = 0f; d <= preset.WorldRadius * 1.2f; d += 100f)
        {
            var ring = Frontier.RingAt(preset, 0f, -d);
            Assert.True(ring >= last, $"the ring at {d:0} m ({ring}) is not further in than the one before ({last})");
            last = ring;
        }
        Assert.Equal(Ring.OuterReaches, last, "the world's edge is the outer reaches");
        // A single point on the X axis at 0.6 of the radius pins the FarIsles band.
        Assert.Equal(Ring.FarIsles, Frontier.RingAt(preset, preset.WorldRadius * 0.6f, 0f), "0.6 of the radius is the far isles");
    }

    static void FurtherIsRicher()
    {
        // Richness must rise strictly at each step: from ring 0 to 1, 1 to 2, and 2 to 3.
        for (var ring = 1; ring < 4; ring++)
            Assert.True(Frontier.Richness((Ring)ring) > Frontier.Richness((Ring)(ring - 1)),
                $"{(Ring)ring} pays more than {(Ring)(ring - 1)}");

        var kind = DepositDatabase.All[0];
        // The first listed kind is priced at home and at the edge with the same third argument,
        // and the edge must pay more. With 6 as the third argument at home, the yield must still
        // be at least 1.
        var home = DepositScatter.YieldOfPiece(kind, Ring.StartIsland, 3);
        var far = DepositScatter.YieldOfPiece(kind, Ring.OuterReaches, 3);
        Assert.True(far > home, $"a {kind.Id} lump pays {far} at the edge against {home} at home");
        Assert.True(DepositScatter.YieldOfPiece(kind, Ring.StartIsland, 6) >= 1, "no lump is worth nothing");
    }

    static void DepositFilesAreSound()
    {
        // Both databases are reloaded first, so the count reflects the files on disk now; each
        // file ending in .json or .json.remap counts as one kind.
        DepositDatabase.Reload();
        ItemDatabase.Reload();
        Assert.Equal(DirAccess.GetFilesAt("res://Data/Deposits").Count(f => f.EndsWith(".json") || f.EndsWith(".json.remap")),
            DepositDatabase.All.Count, "every deposit file loaded");
        foreach (var kind in DepositDatabase.All)
        {
            // Each kind must drop a known item, have MinRing no later than MaxRing, and carry a
            // positive weight.
            Assert.True(ItemDatabase.Has(kind.Item), $"{kind.Id} drops '{kind.Item}', which is not an item");
            Assert.True(kind.MinRing <= kind.MaxRing, $"{kind.Id} has its rings the wrong way round");
            Assert.True(kind.Weight > 0f, $"{kind.Id} has no weight, so it never turns up");
        }
    }

    static void KindsAreOrdered()
    {
        var all = DepositDatabase.All;
        // Each id must sort strictly before the next by ordinal comparison, which also rules out
        // two kinds sharing an id.
        for (var i = 1; i < all.Count; i++)
            Assert.True(string.CompareOrdinal(all[i - 1].Id, all[i].Id) < 0,
                $"{all[i - 1].Id} is listed before {all[i].Id}");
    }

    static void EveryRingHasOre()
    {
        for (var ring = 0; ring < 4; ring++)
        {
            var r = (Ring)ring;
            // A ring passes when any kind's band from MinRing to MaxRing contains it, with both
            // ends included.
            Assert.True(DepositDatabase.All.Any(k => k.MinRing <= r && r <= k.MaxRing), $"{r} has a deposit kind");
        }
    }

    static void ScatterIsStable()
    {
        var surface = Surface(4242);
        var found = 0;
        // Probes a 60 by 60 block of cells around the origin, 3600 in all, placing each cell
        // twice. A hit must repeat its kind, ring and position, and must sit at Y zero or above.
        for (var cx = -30; cx < 30; cx++)
        for (var cz = -30; cz < 30; cz++)
        {
            var hit = DepositScatter.TryPlace(surface, cx, cz, out var at, out var kind, out var ring);
            var again = DepositScatter.TryPlace(surface, cx, cz, out var at2, out var kind2, out var ring2);
            Assert.Equal(hit, again, $"cell {cx},{cz} agrees with itself");
            if (!hit) continue;
            found++;
            Assert.Equal(kind.Id, kind2.Id, $"cell {cx},{cz} keeps its kind");
            Assert.Equal(ring, ring2, $"cell {cx},{cz} keeps its ring");
            Assert.True(at.IsEqualApprox(at2), $"cell {cx},{cz} keeps its place");
            Assert.True(at.Y >= 0f, "a deposit is not scattered under the sea");
        }
        Assert.True(found > 0, "3600 cells around the start put at least one deposit somewhere");
    }

    /// <summary>Ore on land you start on is never the reason to go anywhere</summary>
    static void StartIslandIsHomeGround()
    {
        var surface = Surface(1337);
        var kinds = new HashSet<string>();
        // With cells 24 wide, this is the island radius in cells. For example, a radius of 300
        // gives 12 cells, so the loops cover -12 to 10 in steps of 2.
        var cells = Mathf.FloorToInt(surface.Field.Preset.StartIslandRadius / 24f);
        for (var cx = -cells; cx < cells; cx += 2)
        for (var cz = -cells; cz < cells; cz += 2)
        {
            if (!DepositScatter.TryPlace(surface, cx, cz, out var at, out var kind, out var ring)) continue;
            // Every deposit in that square must report StartIsland, and the kinds gathered must
            // include flint and clay and nothing else.
            Assert.Equal(Ring.StartIsland, ring, $"cell {cx},{cz} is on the start island");
            kinds.Add(kind.Id);
        }
        Assert.True(kinds.Contains("flint"), "the start island has flint");
        Assert.True(kinds.Contains("clay"), "the start island has clay");
        Assert.True(kinds.All(id => id == "flint" || id == "clay"),
            "the start island has only flint and clay, not " + string.Join(", ", kinds));
    }

    static HashSet<string> KindsOn(TerrainSurface surface, RegionField.Site site, out int obsidianOffAsh)
    {
        var kinds = new HashSet<string>();
        obsidianOffAsh = 0;
        var reach = site.Radius * 0.7f;
        // For a site at X 240 with radius 100, reach is 70, so the columns run from floor(170/24)
        // = 7 to floor(310/24) = 12.
        var left = Mathf.FloorToInt((site.X - reach) / 24f);
        var right = Mathf.FloorToInt((site.X + reach) / 24f);
        var near = Mathf.FloorToInt((site.Z - reach) / 24f);
        var far = Mathf.FloorToInt((site.Z + reach) / 24f);
        for (var cx = left; cx <= right; cx += 2)
        for (var cz = near; cz <= far; cz += 2)
        {
            if (!DepositScatter.TryPlace(surface, cx, cz, out var at, out var kind, out var ring)) continue;
            kinds.Add(kind.Id);
            if (ring >= Ring.FarIsles) kinds.Add(kind.Id + "@far");
            if (kind.Id == "obsidian" && surface.Field.Regions.KindAt(at.X, at.Z, out var kindHere, out _)
                && kindHere != RegionKind.Ashlands)
                obsidianOffAsh++;
        }
        return kinds;
    }

    static void ObsidianIsAshlandsOnly()
    {
        // For each of three seeds, the home island and any site beyond 0.8 of the world radius are
        // skipped; distances are compared squared, so no root is taken.
        foreach (var seed in new[] { 44, 1337, 7 })
        {
            var surface = Surface(seed);
            var ashShares = 0;
            foreach (var site in surface.Field.Regions.Sites)
            {
                if (site.Ring == Ring.StartIsland) continue;
                if (site.X * site.X + site.Z * site.Z > Sq(surface.Field.Preset.WorldRadius * 0.8f)) continue;
                var kinds = KindsOn(surface, site, out var off);
                // On every remaining site, obsidian must appear off the Ashlands zero times. An
                // ash site must hold obsidian, and any other site must not.
                Assert.Equal(0, off, $"seed {seed}: obsidian only lies in the Ashlands");
                if (site.Kind == RegionKind.Ashlands)
                {
                    ashShares++;
                    Assert.True(kinds.Contains("obsidian"),
                        $"seed {seed}: the ash island at {site.X:0},{site.Z:0} turned up {string.Join(", ", kinds)} but no obsidian");
                }
                else
                    Assert.False(kinds.Contains("obsidian"),
                        $"seed {seed}: {Regions.NameOf(site.Kind)} at {site.X:0},{site.Z:0} has no obsidian");
                // Flint placed in a far ring on any checked site fails here through its @far tag.
                Assert.False(kinds.Contains("flint@far"), $"seed {seed}: flint is home ground, not found at {site.X:0},{site.Z:0}");
            }
            // The ashShares count makes each seed prove it tested at least one ash island.
            Assert.True(ashShares > 0, $"seed {seed} dealt an ash island");
        }
    }

    static void IronLiesOut()
    {
        foreach (var seed in new[] { 44, 1337, 7 })
        {
            var surface = Surface(seed);
            var found = false;
            foreach (var site in surface.Field.Regions.Sites)
            {
                // Only FarIsles-or-further pinewood and frostland sites within 0.8 of the radius
                // are considered, and the first one holding iron ends the search.
                if (site.Ring < Ring.FarIsles || site.Kind is not (RegionKind.Pinewood or RegionKind.Frostland))
                    continue;
                if (site.X * site.X + site.Z * site.Z > Sq(surface.Field.Preset.WorldRadius * 0.8f)) continue;
                if (!KindsOn(surface, site, out _).Contains("iron")) continue;
                found = true;
                break;
            }
            Assert.True(found, $"seed {seed}: some far pinewood or frostland island holds iron");
        }
    }

    static float Sq(float v) => v * v;

    static void LumpCountIsFixed()
    {
        // The sample includes negative cells, so CellOf must undo CellId's packing for either
        // sign. The piece count must also repeat for the same id and lie in 3 to 6.
        foreach (var (cx, cz) in new[] { (0, 0), (7, -13), (-400, 9), (-1, -1) })
        {
            var id = DepositScatter.CellId(cx, cz);
            var pieces = DepositScatter.PieceCount(id);
            Assert.Equal(pieces, DepositScatter.PieceCount(id), $"cell {cx},{cz} keeps its lump count");
            Assert.True(pieces is >= 3 and <= 6,
                $"cell {cx},{cz} has {pieces} lumps");
            Assert.Equal((cx, cz), DepositScatter.CellOf(id), $"cell {cx},{cz} survives packing");
        }
    }

    static void EveryDepositHasATool()
    {
        ItemDatabase.Reload();
        RecipeDatabase.Reload();
        foreach (var kind in DepositDatabase.All)
        {
            // A kind passes when some recipe makes a known item tagged mining whose tier is at
            // least the kind's ToolTier, and every ingredient of that recipe is obtainable within
            // the kind's MaxRing.
            Assert.True(RecipeDatabase.All.Any(r =>
                    ItemDatabase.Has(r.Output.ItemId)
                    && ItemDatabase.Get(r.Output.ItemId) is { } output
                    && output.Tags.Contains("mining") && output.Tier >= kind.ToolTier
                    && r.Ingredients.All(i => ObtainableBy(i.ItemId, kind.MaxRing))),
                $"no craftable pick of tier {kind.ToolTier} for {kind.Id} from what lies within {kind.MaxRing}");
        }
    }

    /// <summary>A pick is out of reach when one of its own ingredients only grows out yonder</summary>
    static bool ObtainableBy(string itemId, Ring ring)
    {
        // Resolves an item in three steps. If a deposit drops it, the item is obtainable when that
        // deposit's MinRing is at or inside the ring. Otherwise, if a recipe makes it, all of that
        // recipe's ingredients must be obtainable. Failing both, the item counts as available.
        // Only the first matching deposit and the first matching recipe are consulted, so an item
        // dropped by a deposit starting at FarIsles fails for StartIsland.
        var from = DepositDatabase.All.FirstOrDefault(k => k.Item == itemId);
        if (from is not null) return from.MinRing <= ring;
        var made = RecipeDatabase.All.FirstOrDefault(r => r.Output.ItemId == itemId);
        return made is null || made.Ingredients.All(i => ObtainableBy(i.ItemId, ring));
    }
}
