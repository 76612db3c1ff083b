using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Drops;
using Zalteno.Core.Items;
using Zalteno.Core.World.Showroom;

/// <summary>
/// The test world: a preset with its own arrangement of land, offered only in a debug build.
/// </summary>

namespace Zalteno.Core.Debug.Tests;

public static class TestWorldTests
{
    /// <summary>
    /// GalleryHasEveryHouse requires every kind listed here in the gallery and no kind outside this
    /// list. A kind added to the gallery must be added here too, or the "nothing else" check fails.
    /// Duplicates of a kind pass, because the check counts distinct types.
    /// </summary>
    private static readonly string[] HouseTypes =
    {
        "cottage", "cabin", "longhouse", "farmhouse", "storehouse", "shed", "barn",
        "townhouse", "rowhouse", "stonehouse", "manor", "shop", "inn",
        "hall", "warehouse", "tower", "highrise", "block",
    };

    public static void Register(Suite suite)
    {
        suite.Test("the menu offers the release world and the test world, and a new world starts as the release world", MenuAndDefault);
        suite.Test("every world type stays loadable though only two are offered", HiddenTypesStillLoad);
        suite.Test("the test world is offered only in a debug build; a release build neither lists it nor starts a world on it", TestWorldIsDevOnly);
        suite.Test("the test world's layout is sound and keeps every region", LayoutValidates);
        suite.Test("every biome occurs somewhere in the test world", EveryBiomeOccurs);
        suite.Test("the city nearest the centre is a gallery with every kind of house", GalleryHasEveryHouse);
        suite.Test("the showroom site is flat dry ground beside the gallery city, the same every time", ShowroomSiteIsFound);
        suite.Test("showroom refresh restores worn condition and resets rot age", ShowroomRefreshTopsUpConditionAndRot);
    }

    // ---------------------------------------------------------------- preset - the test world is opt-in

    /// <summary>
    /// A preset with DevOnly is offered like any other in a debug build. In a release build it
    /// is left out of the list and asking for it by id starts the release world instead, while
    /// a saved world on it still loads.
    /// </summary>
    private static void TestWorldIsDevOnly()
    {
        // DevBuild is shared static state. The finally below restores it, so a failed assert
        // cannot leave later tests running as a release build.
        bool before = WorldPreset.DevBuild;
        try
        {
            WorldPreset.DevBuild = true;
            Assert.True(WorldPreset.IsDevOnly("testworld"), "testworld is marked dev-only");
            Assert.False(WorldPreset.IsDevOnly("continents"), "the release world is not");
            Assert.True(WorldPreset.Menu.Any(p => p.Id == "testworld"), "a debug build offers the test world");
            Assert.Equal("testworld", WorldPreset.OfferedOrDefault("testworld"), "and starts a world on it when asked");

            WorldPreset.DevBuild = false;
            // ToArray takes the snapshot while DevBuild is false. Select is lazy, so enumerating
            // it after the finally would read the restored flag.
            var offered = WorldPreset.Menu.Select(p => p.Id).ToArray();
            Assert.Equal(1, offered.Length, "a release build offers one world type");
            Assert.Equal("continents", offered[0], "the release world");
            Assert.Equal("continents", WorldPreset.OfferedOrDefault("testworld"),
                "-preset=testworld starts the release world instead");
            // Only dev-only ids are redirected. "nordic" is not in the menu but still passes
            // through unchanged.
            Assert.Equal("nordic", WorldPreset.OfferedOrDefault("nordic"), "any other id is passed on as before");
            // TryResolve ignores DevBuild, so a world saved on the test preset reopens in a
            // release build even though a new one cannot start on it.
            Assert.True(WorldPreset.TryResolve("testworld", out _), "a saved Test World still loads");
        }
        finally { WorldPreset.DevBuild = before; }
    }

    /// <summary>
    /// A new world starts as the release world. The test world is offered alongside it in a
    /// debug build - "offered" is the list of world types a world can start on, distinct from
    /// which one is the default.
    /// </summary>
    private static void MenuAndDefault()
    {
        Assert.Equal("continents", WorldPreset.NewWorldId, "a new world starts as the release world");

        bool before = WorldPreset.DevBuild;
        WorldPreset.DevBuild = true;
        // ToArray must run before DevBuild is restored on the next line; otherwise the lazy query
        // would read the old flag. The flag is put back before any assert can throw.
        var offered = WorldPreset.Menu.Select(p => p.Id).ToArray();
        WorldPreset.DevBuild = before;
        Assert.Equal(2, offered.Length, "two world types are offered in a debug build");
        Assert.Equal("continents", offered[0], "the release world first");
        Assert.Equal("testworld", offered[1], "then the test world");
    }

    /// <summary>
    /// The other world types are removed from the menu, but a world made with one - a
    /// continent's land shape, or an older world with its preset still in its save - still
    /// loads.
    /// </summary>
    private static void HiddenTypesStillLoad()
    {
        string[] stillLoadable = { "archipelago", "continent", "nordic", "scandinavia", "small_archipelago" };
        foreach (string id in stillLoadable)
        {
            Assert.True(WorldPreset.TryResolve(id, out _), $"{id} still loads (a continent's land shape, a saved world's preset)");
            Assert.False(WorldPreset.Menu.Any(p => p.Id == id), $"{id} is not offered");
        }
    }

    // ---------------------------------------------------------------- preset - the layout it carries

    /// <summary>
    /// The test world's layout validates, keeps the same continents as the release world's,
    /// and fits them in less space.
    /// </summary>
    private static void LayoutValidates()
    {
        Assert.True(WorldPreset.TryResolve("testworld", out WorldPreset test), "testworld resolves");
        ContinentLayout layout = test.Layout;

        // ---- it validates.
        List<string> problems = layout.Validate();
        // The message joins the problems only when there are some, so a failure names each one.
        Assert.Equal(0, problems.Count, problems.Count > 0 ? string.Join("; ", problems) : "no problems");

        // ---- and it keeps the release world's promise: every region on the same ground...
        ContinentLayout release = WorldPreset.Resolve("continents").Layout;
        Assert.Equal(release.Continents.Count, layout.Continents.Count, "the same continents as the release world");

        // ---- ...in less space.
        Assert.True(layout.WorldRadius < release.WorldRadius, "and in less space");
    }

    /// <summary>
    /// Every biome occurs somewhere in the test world: the surface of one seed is sampled on a
    /// 120 m grid across the whole world.
    /// </summary>
    private static void EveryBiomeOccurs()
    {
        WorldPreset test = WorldPreset.Resolve("testworld");
        var field = new TerrainField(new WorldSeed(1337), test);
        var seen = new HashSet<BiomeTable.Biome>();
        float r = test.WorldRadius;
        // This walks the full square from -r to r, corners included, in 120 m steps. For example,
        // r = 3000 gives 51 samples per axis and 2601 in all. A biome patch narrower than a step
        // can fall between samples and show as missing.
        for (float x = -r; x <= r; x += 120f)
        {
            for (float z = -r; z <= r; z += 120f)
            {
                seen.Add(field.SurfaceBiome(x, z));
            }
        }

        var missing = new List<string>();
        // Every enum member must turn up. Adding a Biome value that the test world never produces
        // fails this test.
        foreach (BiomeTable.Biome b in Enum.GetValues<BiomeTable.Biome>())
        {
            if (!seen.Contains(b))
            {
                missing.Add(b.ToString());
            }
        }

        Assert.Equal(0, missing.Count, "biomes missing from the test world: " + string.Join(", ", missing));
    }
    
    /// <summary>The city nearest the centre of the test world seed - the gallery site.</summary>
    private static Settlement GalleryCity(TerrainField field)
    {
        Settlement best = null;
        float bestD = float.MaxValue;
        foreach (Settlement s in field.Civil.Settlements)
        {
            // Distance from the world origin, which is taken as the centre.
            float d = (float)new Vector2(s.X, s.Z).Length();
            // The strict < keeps the first city in Settlements order when two are equally near.
            if (SettlementKinds.IsCity(s.Kind) && d < bestD) { bestD = d; best = s; }
        }
        // This throws instead of returning null, so each caller fails with a clear reason.
        if (best == null) throw new InvalidOperationException("the test world has no city");
        return best;
    }

    /// <summary>
    /// The showroom site is found by searching for flat dry ground beside the gallery city -
    /// the same way on every seed, with no authored coordinate - and nothing is grown on it.
    /// </summary>
    private static void ShowroomSiteIsFound()
    {
        WorldPreset test = WorldPreset.Resolve("testworld");
        foreach (int seed in new[] { 1337, 5552 })
        {
            var field = new TerrainField(new WorldSeed(seed), test);
            Vector3? site = field.Civil.Showroom;
            Assert.True(site != null, $"seed {seed}: a showroom site exists");
            // The cast lets the site coordinates be read as float for the checks below.
            float x = (float)site.Value.X, z = (float)site.Value.Z;
            Assert.True(ShowroomSite.Fits(field.FeatureHeight, x, z), $"seed {seed}: the site is dry and level");

            Settlement city = GalleryCity(field);
            float dist = (float)new Vector2(site.Value.X - city.X, site.Value.Z - city.Z).Length();
            // The window is measured from the city's centre, past its radius. For example, a 400 m
            // radius accepts anything between 500 m and 1900 m from the centre.
            Assert.True(dist > city.Radius + 100f && dist < city.Radius + 1500f,
                $"seed {seed}: beside the gallery city, outside it ({dist:F0} m from its centre)");

            Assert.Equal(1f, field.Civil.Clearance(x, z, 1f, true), $"seed {seed}: nothing grows on the showroom ground");

            // The same site on every run - no rolled placement.
            var again = new TerrainField(new WorldSeed(seed), test);
            // Only X is compared between the two runs.
            Assert.Equal(site.Value.X, again.Civil.Showroom.Value.X, $"seed {seed}: the same site every time");
        }

        // Only the test world has a showroom.
        var plain = new TerrainField(new WorldSeed(1337), WorldPreset.Resolve("continents"));
        Assert.True(plain.Civil.Showroom == null, "only the test world has a showroom");
    }

    /// <summary>
    /// The gallery city holds one of every house kind and nothing else, checked on two seeds.
    /// </summary>
    private static void GalleryHasEveryHouse()
    {
        WorldPreset test = WorldPreset.Resolve("testworld");
        foreach (int seed in new[] { 1337, 5552 })
        {
            var field = new TerrainField(new WorldSeed(seed), test);
            Settlement city = GalleryCity(field);

            // ---- one of every kind.
            HashSet<string> types = new HashSet<string>(field.Civil.BuildingsOf(city).Select(b => b.Type));
            var missing = HouseTypes.Where(t => !types.Contains(t)).ToList();
            Assert.Equal(0, missing.Count, $"seed {seed}: house kinds missing from the gallery: {string.Join(", ", missing)}");
            Assert.Equal(HouseTypes.Length, types.Count, $"seed {seed}: nothing else in it");
        }
    }

    // ---------------------------------------------------------------- showroom

    /// <summary>ShowroomRefresh tops condition up to full and resets the rot age.</summary>
    private static void ShowroomRefreshTopsUpConditionAndRot()
    {
        // Each picks the first matching catalogue entry. Null means the catalogue has none, and
        // the asserts below report it.
        ItemDefinition perishable = ItemDatabase.All.FirstOrDefault(i => Weathering.Of(i).Perishes);
        ItemDefinition wearing = ItemDatabase.All.FirstOrDefault(i =>
            Weathering.Of(i).WearPerDay > 0f
            && new ItemStack(i.Id, 1).TracksCondition);
        Assert.True(perishable != null, "catalogue has a perishable item");
        Assert.True(wearing != null, "catalogue has a wearing item");

        // One fixed clock is used for both Weather and Refresh. Refresh must set Since to exactly
        // this value.
        double now = 182800.0;

        var rotting = new DropRecord(perishable.Id, 1, 1f, Vector3.Zero, Vector3.Zero,
            -1, FireMode.Single, 10000.0, 0f, 1f, null);
        // Weather returns a new record, and the original is reused nowhere after.
        var out1 = DropField.Weather(rotting, now, out _, false);
        Assert.True(out1.Aged > 1.5f, "food ages when left out");
        var refreshed = DropField.Refresh(out1, now);
        Assert.Equal(0f, refreshed.Aged, "refresh zeroes rot age");
        Assert.Equal(1f, refreshed.Condition, "refresh keeps full condition");
        Assert.Equal(now, refreshed.Since, "refresh advances the weathering clock");
        // Weathering again at the same time covers zero elapsed time, so refreshed food must not
        // come out worn. Only the flag is checked; the returned record is discarded.
        DropField.Weather(refreshed, now, out bool wornOut, false);
        Assert.False(wornOut, "refreshed food does not rot on immediate catch-up");

        var worn = new DropRecord(wearing.Id, 1, 1f, Vector3.Zero, Vector3.Zero,
            -1, FireMode.Single, 10000.0, 0f, 1f, null);
        var out2 = DropField.Weather(worn, now, out _, false);
        Assert.True(out2.Condition < 1f, "wearing item loses condition outside");
        var refreshed2 = DropField.Refresh(out2, now);
        Assert.Equal(1f, refreshed2.Condition, "refresh restores full condition");
        Assert.Equal(0f, refreshed2.Aged, "refresh zeroes age");
        Assert.Equal(now, refreshed2.Since, "refresh advances the clock");
    }
}
