/*
 * Self-tests for ore deposits. They cover how rings grow outward, the deposit data files, how
 * stable the scatter is, where each kind may appear on islands and continents, and whether every
 * deposit and monolith cost can be reached by mining and crafting. Register hands each
 * parameterless check to a SelfTest suite. Each check asserts through the static Equal, True and
 * False helpers against the shared DepositDatabase, ItemDatabase and RecipeDatabase, and some
 * checks reload these first. Scatter checks build a seeded archipelago surface and walk grid
 * cells, turning world coordinates into cell indices by dividing by 24. Continent checks parse two
 * layout files and trace each monolith cost back to ore dug on that continent.
 */
using System;
using System.Collections.Generic;
using Godot;
using System.Linq;
using ItemDatabase = Zalteno.Core.Items.ItemDatabase;
using RecipeDatabase = Zalteno.Core.Items.RecipeDatabase;
using static Zalteno.Core.Debug.SelfTest.Assert;
using Ring = Zalteno.Core.World.Gen.Frontier.Ring;
using Frontier = Zalteno.Core.World.Gen.Frontier;
using Biome = Zalteno.Core.World.Gen.BiomeTable.Biome;
using DepositKind = Zalteno.Core.World.Deposits.DepositKind;
using DepositDatabase = Zalteno.Core.World.Deposits.DepositDatabase;
using DepositScatter = Zalteno.Core.World.Deposits.DepositScatter;
using TerrainSurface = Zalteno.Core.World.Terrain.TerrainSurface;
using TerrainField = Zalteno.Core.World.Gen.TerrainField;
using ContinentLayout = Zalteno.Core.World.Gen.ContinentLayout;

namespace Zalteno.Core.Debug.Tests;

public static class DepositTests
{
    /// <summary>
    /// Builds a fresh surface for one seed from the "archipelago" preset and an empty overlay, so
    /// each check that calls it gets its own terrain; the two true flags are passed as they stand.
    /// </summary>
    static TerrainSurface Surface(int seed) => new(new TerrainField(
        new Zalteno.Core.World.Gen.WorldSeed(seed),
        Zalteno.Core.World.Gen.WorldPreset.Resolve("archipelago"), true, true),
        new Zalteno.Core.World.Terrain.TerrainOverlay());

    /// <summary>
    /// Registration order is the order the suite lists the checks; each string is the name shown
    /// for that check.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("the rings run outward from the start island", RingsRunOutward);
        suite.Test("further out is richer", FurtherIsRicher);
        suite.Test("every deposit file loads and names a real item", DepositFilesAreSound);
        suite.Test("deposit kinds are listed in a fixed order", KindsAreOrdered);
        suite.Test("every ring holds some ore", EveryRingHasOre);
        suite.Test("deposits are laid out the same way every time", ScatterIsStable);
        suite.Test("the start island holds only flint and clay", StartIslandIsHomeGround);
        suite.Test("every ash island holds obsidian, and nowhere else does",
            ObsidianIsAshlandsOnly);
        suite.Test("iron country lies past the near isles", IronLiesOut);
        suite.Test("a deposit is a fixed handful of lumps", LumpCountIsFixed);
        suite.Test("every deposit can be broken by a tool that can be made",
            EveryDepositHasATool);
        suite.Test("a continent's own ore is found on it and nowhere else",
            ContinentOreStaysHome);
        suite.Test("every continent has an ore of its own", EveryContinentHasItsOre);
        suite.Test("copper and coal at home, iron one ring out, in a world of continents",
            ContinentRingsDealOreIn);
        suite.Test("every monolith is paid for from its own land (release and test worlds)",
            MonolithsPayFromHome);
    }

    /// <summary>
    /// Samples rings along the negative Z axis only, so it proves ring order on that one line, not
    /// in every direction.
    /// </summary>
    static void RingsRunOutward()
    {
        var preset = Zalteno.Core.World.Gen.WorldPreset.Resolve("archipelago");
        Equal(Ring.StartIsland, Frontier.RingAt(preset, 0, 0), "the origin is home");
        Equal(Ring.StartIsland, Frontier.RingAt(preset, preset.StartIslandRadius, 0),
            "the start island's nominal coast is still home");
        var last = Ring.StartIsland;
        // Steps of 100 m run past the world's edge to 1.2 of its radius; with a radius of 1000 the
        // samples are 0, 100, …, 1200, so the last sample always lies beyond the edge.
        for (float d = 0; d <= preset.WorldRadius * 1.2f; d += 100)
        {
            var ring = Frontier.RingAt(preset, 0, -d);
            // Rings are compared as enum values, so "further out" means a value that never drops
            // from one sample to the next.
            True(ring >= last, $"the ring at {d:0} m ({ring}) is not further in than the one before ({last})");
            last = ring;
        }
        Equal(Ring.OuterReaches, last, "the world's edge is the outer reaches");
        // This sample lies on the positive X axis, so it also checks a second direction for one
        // distance.
        Equal(Ring.FarIsles, Frontier.RingAt(preset, preset.WorldRadius * 0.6f, 0),
            "0.6 of the radius is the far isles");
    }

    static void FurtherIsRicher()
    {
        // Casting 0 to 3 to Ring expects four ring values in that order, with Richness strictly
        // rising from each to the next.
        for (int ring = 1; ring < 4; ring++)
            True(Frontier.Richness((Ring)ring) > Frontier.Richness((Ring)(ring - 1)),
                $"{(Ring)ring} pays more than {(Ring)(ring - 1)}");

        // Takes whichever kind comes first in the ordered list and holds it as iron; the yield
        // comparison only needs some kind that exists in both rings.
        var iron = DepositDatabase.All[0];
        int atHome = DepositScatter.YieldOfPiece(iron, Ring.StartIsland, 3);
        int atEdge = DepositScatter.YieldOfPiece(iron, Ring.OuterReaches, 3);
        True(atEdge > atHome, $"a {iron.Id} lump pays {atEdge} at the edge against {atHome} at home");
        // With the third argument at 6, the home ring must still yield at least one item, so small
        // yields never round down to zero.
        True(DepositScatter.YieldOfPiece(iron, Ring.StartIsland, 6) >= 1, "no lump is worth nothing");
    }

    static void DepositFilesAreSound()
    {
        // Both databases are reloaded so the count and the item lookups below see the files as
        // they are now, not as a cached earlier load.
        DepositDatabase.Reload();
        ItemDatabase.Reload();

        // Files are counted under both the plain and the .remap name, so the count works whether
        // or not the resources have been remapped; each file must turn into exactly one loaded
        // kind.
        var files = DirAccess.GetFilesAt("res://Data/Deposits")
            .Where(f => f.EndsWith(".json") || f.EndsWith(".json.remap")).Count();
        Equal(files, DepositDatabase.All.Count, "every deposit file loaded");

        foreach (var kind in DepositDatabase.All)
        {
            True(ItemDatabase.Has(kind.Item), $"{kind.Id} drops '{kind.Item}', which is not an item");
            True(kind.MinRing <= kind.MaxRing, $"{kind.Id} has its rings the wrong way round");
            // A kind with zero or negative weight would never win a weighted pick, so it could not
            // appear at all.
            True(kind.Weight > 0f, $"{kind.Id} has no weight, so it never turns up");
        }
    }

    static void KindsAreOrdered()
    {
        var all = DepositDatabase.All;
        // A strictly rising ordinal comparison also rules out two kinds sharing an id, because
        // equal ids compare as 0.
        for (int i = 1; i < all.Count; i++)
            True(string.CompareOrdinal(all[i - 1].Id, all[i].Id) < 0,
                $"{all[i - 1].Id} is listed before {all[i].Id}");
    }

    static void EveryRingHasOre()
    {
        // A ring counts as covered when at least one kind's inclusive MinRing..MaxRing span
        // contains it.
        for (int ring = 0; ring < 4; ring++)
            True(DepositDatabase.All.Any(k => k.MinRing <= (Ring)ring && (Ring)ring <= k.MaxRing),
                $"{(Ring)ring} has a deposit kind");
    }

    static void ScatterIsStable()
    {
        var surface = Surface(4242);
        int found = 0;
        // The grid runs from -30 to 29 on both axes, which gives the 3600 cells named in the final
        // message.
        for (int a = -30; a < 30; a++)
            for (int b = -30; b < 30; b++)
            {
                var here = DepositScatter.TryPlace(surface, a, b, out var at, out var kind, out var ring);
                // TryPlace is called twice on the same surface, so any hidden state or randomness
                // that is not seeded would show up as a mismatch here.
                var again = DepositScatter.TryPlace(surface, a, b, out var at2, out var kind2, out var ring2);
                Equal(here, again, $"cell {a},{b} agrees with itself");
                if (!here) continue;
                found++;
                Equal(kind.Id, kind2.Id, $"cell {a},{b} keeps its kind");
                Equal(ring, ring2, $"cell {a},{b} keeps its ring");
                // Positions are compared with IsEqualApprox rather than exact equality, which
                // allows float rounding.
                True(at.IsEqualApprox(at2), $"cell {a},{b} keeps its place");
                True(at.Y >= 0, "a deposit is not scattered under the sea");
            }
        True(found > 0, "3600 cells around the start put at least one deposit somewhere");
    }

    static void StartIslandIsHomeGround()
    {
        var surface = Surface(1337);
        var kinds = new HashSet<string>();
        // Converts the island radius to cells; with a radius of 600, reach is 25 and the loops
        // visit every second cell from -25 to 23 on each axis.
        int reach = Mathf.FloorToInt(surface.Field.Preset.StartIslandRadius / 24f);
        for (int a = -reach; a < reach; a += 2)
            for (int b = -reach; b < reach; b += 2)
                if (DepositScatter.TryPlace(surface, a, b, out var _, out var kind, out var ring))
                {
                    Equal(Ring.StartIsland, ring, $"cell {a},{b} is on the start island");
                    kinds.Add(kind.Id);
                }

        True(kinds.Contains("flint"), "the start island has flint");
        True(kinds.Contains("clay"), "the start island has clay");
        // This passes trivially for an empty set, but the two Contains checks above already
        // require both kinds to be present.
        True(kinds.All(id => id == "flint" || id == "clay"),
            $"the start island has only flint and clay, not {string.Join(", ", kinds)}");
    }

    /// <summary>
    /// Scans a square reaching 0.7 of the site's radius from its centre, in every second cell. For
    /// a site at X = 1000 with radius 200, the reach is 140 and a runs from floor(860/24) = 35 to
    /// floor(1140/24) = 47.
    /// </summary>
    static HashSet<string> KindsOn(TerrainSurface surface, Zalteno.Core.World.Gen.RegionField.Site site,
        out int obsidianOffAsh)
    {
        var kinds = new HashSet<string>();
        obsidianOffAsh = 0;
        float reach = site.Radius * 0.7f;
        for (int a = Mathf.FloorToInt((site.X - reach) / 24f);
             a <= Mathf.FloorToInt((site.X + reach) / 24f); a += 2)
            for (int b = Mathf.FloorToInt((site.Z - reach) / 24f);
                 b <= Mathf.FloorToInt((site.Z + reach) / 24f); b += 2)
                if (DepositScatter.TryPlace(surface, a, b, out var at, out var kind, out var ring))
                {
                    kinds.Add(kind.Id);
                    // Adds a second, tagged id for deposits in the far isles or beyond, so callers
                    // can tell a distant find from a near one of the same kind.
                    if (ring >= Ring.FarIsles) kinds.Add(kind.Id + "@far");
                    // Obsidian is counted as off the Ashlands only when the region lookup
                    // succeeds; a point where KindAt fails is not counted.
                    if (kind.Id == "obsidian"
                        && surface.Field.Regions.KindAt(at.X, at.Z, out var atKind, out _)
                        && atKind != Zalteno.Core.World.Gen.RegionKind.Ashlands)
                        obsidianOffAsh++;
                }
        return kinds;
    }

    static void ObsidianIsAshlandsOnly()
    {
        // Three fixed seeds are checked, so the rule is proved for these worlds and not for every
        // seed.
        foreach (int seed in new[] { 44, 1337, 7 })
        {
            var surface = Surface(seed);
            int seen = 0;
            foreach (var site in surface.Field.Regions.Sites)
            {
                // The start island is skipped because StartIslandIsHomeGround holds it to flint
                // and clay on its own.
                if (site.Ring == Ring.StartIsland) continue;
                // Comparing squared distances avoids a square root; sites beyond 0.8 of the
                // world's radius are left out.
                if (site.X * site.X + site.Z * site.Z
                    > Sq(surface.Field.Preset.WorldRadius * 0.8f)) continue;
                var kinds = KindsOn(surface, site, out int offAsh);
                Equal(0, offAsh, $"seed {seed}: obsidian only lies in the Ashlands");

                if (site.Kind == Zalteno.Core.World.Gen.RegionKind.Ashlands)
                {
                    seen++;
                    True(kinds.Contains("obsidian"),
                        $"seed {seed}: the ash island at {site.X:0},{site.Z:0} turned up {string.Join(", ", kinds)} but no obsidian");
                }
                else
                    False(kinds.Contains("obsidian"),
                        $"seed {seed}: {Zalteno.Core.World.Gen.Regions.NameOf(site.Kind)} at {site.X:0},{site.Z:0} has no obsidian");

                False(kinds.Contains("flint@far"),
                    $"seed {seed}: flint is home ground, not found at {site.X:0},{site.Z:0}");
            }
            // Without this, a seed that dealt no ash island would pass the obsidian check without
            // testing anything.
            True(seen > 0, $"seed {seed} dealt an ash island");
        }
    }

    static void IronLiesOut()
    {
        foreach (int seed in new[] { 44, 1337, 7 })
        {
            var surface = Surface(seed);
            bool any = false;
            foreach (var site in surface.Field.Regions.Sites)
            {
                // Only Pinewood or Frostlands sites in the far isles or beyond count; finding iron
                // on any one of them per seed is enough, and the loop stops at the first.
                bool far = site.Ring >= Ring.FarIsles
                    && (site.Kind == Zalteno.Core.World.Gen.RegionKind.Pinewood
                        || site.Kind == Zalteno.Core.World.Gen.RegionKind.Frostlands);
                if (!far) continue;
                if (site.X * site.X + site.Z * site.Z
                    > Sq(surface.Field.Preset.WorldRadius * 0.8f)) continue;
                if (KindsOn(surface, site, out _).Contains("iron")) { any = true; break; }
            }
            True(any, $"seed {seed}: some far pinewood or frostland island holds iron");
        }
    }

    static float Sq(float v) => v * v;

    static void LumpCountIsFixed()
    {
        // The cells include negatives and a large offset, so CellId and CellOf must round-trip
        // signs and distance, not just small positive pairs.
        foreach (var (a, b) in new[] { (0, 0), (7, -13), (-400, 9), (-1, -1) })
        {
            var id = DepositScatter.CellId(a, b);
            int count = DepositScatter.PieceCount(id);
            Equal(count, DepositScatter.PieceCount(id), $"cell {a},{b} keeps its lump count");
            // PieceCount must land in 3 to 6 and give the same count when called again with the
            // same id.
            True(count >= 3 && count <= 6, $"cell {a},{b} has {count} lumps");
            Equal((a, b), DepositScatter.CellOf(id), $"cell {a},{b} survives packing");
        }
    }

    static void EveryDepositHasATool()
    {
        // A deposit that needs a tier no recipe can make is a dead end.
        // Check against what lies within the deposit's outermost ring: an
        // ingredient is obtainable if it is mined by then, or made by a
        // recipe whose own ingredients all are.
        ItemDatabase.Reload();
        RecipeDatabase.Reload();

        foreach (var kind in DepositDatabase.All)
            True(RecipeDatabase.All.Any(r =>
            {
                // A recipe counts only if it makes a known item tagged "mining" whose tier is at
                // least the deposit's ToolTier.
                if (!ItemDatabase.Has(r.Output.ItemId)) return false;
                var def = ItemDatabase.Get(r.Output.ItemId);
                if (def == null || !def.Tags.Contains("mining") || def.Tier < kind.ToolTier)
                    return false;
                // Ingredients are judged by the deposit's MaxRing, its outermost ring, so a pick
                // may use materials found no further out than the deposit itself.
                return r.Ingredients.All(i => ObtainableBy(i.ItemId, kind.MaxRing));
            }), $"no craftable pick of tier {kind.ToolTier} for {kind.Id} from what lies within {kind.MaxRing}");
    }

    /// <summary>
    /// An item a deposit gives is obtainable once its MinRing is at or inside the ring. Otherwise
    /// the first recipe that makes it is followed down through its ingredients. An item with
    /// neither a deposit nor a recipe counts as obtainable.
    /// </summary>
    static bool ObtainableBy(string itemId, Ring ring)
    {
        var mined = DepositDatabase.All.FirstOrDefault(k => k.Item == itemId);
        if (mined != null) return mined.MinRing <= ring;

        var recipe = RecipeDatabase.All.FirstOrDefault(r => r.Output.ItemId == itemId);
        return recipe == null || recipe.Ingredients.All(i => ObtainableBy(i.ItemId, ring));
    }

    /// <summary>
    /// Continent ores are the kinds bound to at least one continent; the query runs again on each
    /// use, so it follows any reload.
    /// </summary>
    static IEnumerable<DepositKind> ContinentOres =>
        DepositDatabase.All.Where(k => k.Continents.Count > 0);

    /// <summary>
    /// Reads the whole layout file as text and parses it each time it is called.
    /// </summary>
    static ContinentLayout Layout(string path) =>
        ContinentLayout.Parse(FileAccess.GetFileAsString(path));

    const string ContinentsPath = "res://Data/Continents.json";
    const string TestWorldPath = "res://Data/TestWorld.json";

    /// <summary>
    /// Both the release layout and the test-world layout are checked by the per-continent tests
    /// below.
    /// </summary>
    static readonly string[] LayoutPaths = { ContinentsPath, TestWorldPath };

    static void ContinentOreStaysHome()
    {
        var layout = Layout(ContinentsPath);
        True(ContinentOres.Any(), "no continent ore loaded");

        foreach (var kind in ContinentOres)
        {
            // The home is the first continent in layout order that the kind lists, and its ring
            // sets where the kind may stand there.
            var home = layout.Continents.First(c => kind.Continents.Contains(c.Id));
            Ring ring = (Ring)home.Ring;

            // Nowhere but its home continent lets it stand: not in an island
            // world, and not on another continent.
            for (int b = 0; b < 15; b++)
            {
                // Passing null as the continent stands for an island world, and the kind must fit
                // in none of the four rings there.
                for (int r = 0; r < 4; r++)
                    False(kind.Fits((Ring)r, (Biome)b, 5f, 8f, null),
                        $"{kind.Id} turns up in an island world ({(Ring)r}, {(Biome)b})");

                // On every other continent the kind is tried at that continent's own ring, so a
                // mismatch in ring alone cannot hide a leak.
                foreach (var other in layout.Continents.Where(c => c.Id != home.Id))
                    False(kind.Fits((Ring)other.Ring, (Biome)b, 5f, 8f, other.Id),
                        $"{kind.Id} turns up on {other.Id}");
            }

            // The kind must fit in at least one biome at its home's ring, or it could never
            // appear.
            True(Enumerable.Range(0, 15).Any(
                    b => kind.Fits(ring, (Biome)b, 5f, 8f, home.Id)),
                $"{kind.Id} cannot stand anywhere on {home.Id}");

            True(ItemDatabase.Has(kind.Item)
                && ItemDatabase.Get(kind.Item).Tags.Contains("alien"),
                $"{kind.Id} pays {kind.Item}, which is not an alien item");
            var item = ItemDatabase.Get(kind.Item);
            // Checks both that the resource exists and that it loads as a PackedScene, since a
            // path can exist yet hold something else.
            True(ResourceLoader.Exists(item.ModelPath)
                && ResourceLoader.Load<PackedScene>(item.ModelPath) != null,
                $"{kind.Item} has no model at '{item.ModelPath}'");
            True(ResourceLoader.Exists(item.IconPath),
                $"{kind.Item} has no icon at '{item.IconPath}'");
        }
    }

    static void EveryContinentHasItsOre()
    {
        // Exactly one is required, so both a continent with no ore and one with two ores fail.
        foreach (var path in LayoutPaths)
            foreach (var c in Layout(path).Continents)
                Equal(1,
                      ContinentOres.Count(k => k.Continents.Contains(c.Id)),
                      $"{path}: {c.Id} should have exactly one ore of its own");
    }

    static void ContinentRingsDealOreIn()
    {
        // First throws if any of these ids is missing from the database.
        var copper = DepositDatabase.All.First(k => k.Id == "copper");
        var coal = DepositDatabase.All.First(k => k.Id == "coal");
        var iron = DepositDatabase.All.First(k => k.Id == "iron");

        True(copper.Fits(Ring.StartIsland, Biome.Plains, 5, 8, "heartland"),
            "copper on Heartland's plains");
        True(coal.Fits(Ring.StartIsland, Biome.Forest, 5, 8, "heartland"),
            "coal on Heartland's forest slopes");
        True(iron.Fits(Ring.NearIsles, Biome.Taiga, 5, 8, "pinewood"),
            "iron in Pinewood's taiga");

        // The false cases mirror the true ones: iron is kept off Heartland, and copper and iron
        // are kept out of island worlds at the same rings and biomes.
        False(iron.Fits(Ring.StartIsland, Biome.Rock, 5, 8, "heartland"), "no iron on Heartland");
        False(copper.Fits(Ring.StartIsland, Biome.Plains, 5, 8, null),
            "the island worlds' start island stays without copper");
        False(iron.Fits(Ring.NearIsles, Biome.Taiga, 5, 8, null),
            "the island worlds' near isles stay without iron");
    }

    static void MonolithsPayFromHome()
    {
        // Only recipes are reloaded here; items and deposits are used as they were last loaded.
        RecipeDatabase.Reload();
        // Release and test worlds both.
        foreach (var path in LayoutPaths)
        foreach (var c in Layout(path).Continents)
        {
            // First throws if a continent has no ore of its own; EveryContinentHasItsOre reports
            // that same case as a plain failure.
            var own = ContinentOres.First(k => k.Continents.Contains(c.Id));

            foreach (var (what, cost) in Monoliths(c))
            {
                True(cost.Count > 0, $"{path}: {what} costs nothing");
                True(cost.Any(i => i.Item == own.Item),
                     $"{path}: {what} does not ask for {own.Item}");

                foreach (var paid in cost)
                {
                    True(ItemDatabase.Has(paid.Item), $"{path}: {what} asks for unknown item {paid.Item}");
                    // Items in NotMined skip tracing, but they must still be known items.
                    if (NotMined.Contains(paid.Item)) continue;

                    // Tracing starts with raw set, so coal asked for by name is checked, but coal
                    // found deeper in a recipe chain is not.
                    foreach (var ore in MinedFrom(paid.Item, raw: true))
                        True(MinableOn(ore, c),
                            $"{path}: {what} asks for {paid.Item}, but {ore} is not dug on {c.Id}");
                }
            }
        }
    }

    // Every cost a continent asks: each gate's unlock, and the landing's if
    // it has one.
    internal static IEnumerable<(string what, IReadOnlyList<ContinentLayout.ItemCost> cost)> Monoliths(ContinentLayout.Continent c)
    {
        // A gate with no Unlock list yields an empty cost, which MonolithsPayFromHome then fails
        // as costing nothing.
        foreach (var gate in c.Gates)
            yield return ($"{c.Id} gate to {gate.Opens}", gate.Unlock ?? Array.Empty<ContinentLayout.ItemCost>());
        // The landing is listed only when its cost is not empty, so a continent without a landing
        // price adds nothing here.
        if (c.LandingUnlock.Count > 0)
            yield return ($"{c.Id} landing", c.LandingUnlock);
    }

    // Items a monolith may ask for that no deposit has to give.
    internal static readonly HashSet<string> NotMined =
        new() { "resonance_cell", "wood_log", "hardwood_log", "stone", "plant_fibre", "resin", "hide",
                "scrap_metal", "engine_part", "radio_part" };

    // The deposits an item comes from, taken down its recipe chain; coal
    // counts only when it is asked for itself.
    internal static IEnumerable<string> MinedFrom(string itemId, bool raw)
    {
        // Stops at the first item a deposit gives, so each ingredient chain yields its deposit
        // items and nothing past them.
        if (DepositDatabase.All.Any(k => k.Item == itemId))
        {
            // Coal reached as an ingredient is dropped. A recipe made from coal and some mined
            // item X yields only X, while asking for coal directly yields coal.
            if (raw || itemId != "coal")
                yield return itemId;
            yield break;
        }
        var recipe = RecipeDatabase.All.FirstOrDefault(r => r.Output.ItemId == itemId);
        // An item with no deposit and no recipe yields nothing, so it puts no demand on the
        // continent; only the first recipe that makes an item is followed.
        if (recipe == null) yield break;
        foreach (var i in recipe.Ingredients)
            foreach (var raw2 in MinedFrom(i.ItemId, false))
                yield return raw2;
    }

    /// <summary>
    /// Minable means some kind giving the item is either not bound to any continent or lists this
    /// one, and the continent's ring lies within ContinentMinRing..MaxRing inclusive. A kind
    /// spanning 1 to 3 is minable on a continent at ring 2 but not at ring 0.
    /// </summary>
    static bool MinableOn(string item, ContinentLayout.Continent c) =>
        DepositDatabase.All.Any(k => k.Item == item
            && (k.Continents.Count == 0 || k.Continents.Contains(c.Id))
            && (int)k.ContinentMinRing <= c.Ring && c.Ring <= (int)k.MaxRing);
}
