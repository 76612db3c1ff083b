/*
 * Self-tests for the sun model and solar charging, run through a SelfTest.Suite. Register hands
 * each test method to the suite under a description. Each test builds its own inventory, build
 * records or claim record and checks the results of SolarCharging, BuildField, ClaimField and
 * ItemDatabase against hand-worked numbers. Within a test the steps run in sequence on shared
 * state: the charging tests check battery levels that earlier calls in the same test produced, so
 * reordering those steps changes what the later assertions must expect.
 */
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Building;

namespace Zalteno.Core.Debug.Tests;

/// <summary>The sun and the panel: how long a day is, what shades a panel, and how its batteries
/// charge — a cell charges by the sun that falls on it.</summary>
public static class SolarTests
{
    // Days in a year.
    const int Year = 365;

    // Day 80 on the calendar: about the spring equinox.
    const long Equinox = 79;

    /// <summary>
    /// Each entry pairs a description with a parameterless test method; the description is the only
    /// text that names the test, so keep it in step with what the method asserts.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("days are 12 h at the equinox, longer in summer, shorter in winter", DayLength);
        suite.Test("a clear equinox day gives 2*12/pi full-sun hours, none at night", OneDay);
        suite.Test("a span summed in one go equals the same span in small steps", SpansAdd);
        suite.Test("cloud cuts the sun to a fifth at most", Clouds);
        suite.Test("batteries charge one at a time in slot order and stop when full", ChargesInOrder);
        suite.Test("a solar panel is a 2-slot piece that takes batteries only", PanelItem);
        suite.Test("a roof over a panel shades it; a wall beside it does not", Shade);
        suite.Test("sun direction moves east -> south -> west across the Nordic sky", SunDirectionFollowsNordicSky);
        suite.Test("a wall on the sunny side shades a panel; a wall on the shady side does not", WallOnSunnySideShadesPanel);
        suite.Test("trees on the sunny side shade a panel; trees on the shady side do not", TreeOnSunnySideShadesPanel);
        suite.Test("cabled solar panel splits charge 50/50 with land totem and spills over when one side is full", SplitChargeWithLandTotem);
        suite.Test("solar-powered land totem stays active without draining seated batteries and builds a cable mesh", SolarPoweredTotemAndCable);
        suite.Test("a charging panel (its open flag set) still stops a mob; an open door lets it by", ChargingPanelBlocksMobs);
    }

    /// <summary>
    /// Turns an absolute day count into a 1-based day of a 365-day year, for SunHours to call as it
    /// walks across days: day 79 gives 80, day 364 gives 365, and day 365 wraps to 1.
    /// </summary>
    private static int Calendar(long day) => 1 + (int)(day % 365L);

    private static void DayLength()
    {
        // The tolerances are loose (0.1 h, 15.9 h, 8.1 h), so small changes to the day-length
        // curve pass as long as the equinox stays near 12 h and the solstices stay near 16 h and 8
        // h.
        SelfTest.Assert.True(System.Math.Abs(SolarCharging.DayLengthHours(80, Year) - 12) < 0.1, "12 h at the spring equinox");
        SelfTest.Assert.True(SolarCharging.DayLengthHours(172, Year) > 15.9, $"midsummer is long ({SolarCharging.DayLengthHours(172, Year):0.0} h)");
        SelfTest.Assert.True(SolarCharging.DayLengthHours(355, Year) < 8.1, $"midwinter is short ({SolarCharging.DayLengthHours(355, Year):0.0} h)");
        // SunAt takes an hour of the day and a day length; a 12 h day is centred on noon, so 3:00
        // falls before sunrise and must give exactly zero.
        SelfTest.Assert.Equal(0d, SolarCharging.SunAt(3, 12), "no sun at 3 in the morning");
        SelfTest.Assert.True(System.Math.Abs(SolarCharging.SunAt(12, 12) - 1) < 1e-9, "full sun at noon");
    }

    private static void OneDay()
    {
        // One whole clear day at the equinox: 2 R / pi hours of full sun, and that is all.
        const double Start = Equinox * 86400.0;
        // Start is day 79, which Calendar maps to day 80, so the whole span is one equinox day
        // measured in seconds.
        double sun = SolarCharging.SunHours(Start, Start + 86400, Calendar, Year);
        // Sunlight over a day is taken here as a half-sine, and its integral over day length R is
        // 2R/pi: with R = 12 that is 24/pi, about 7.64 h. The next assertion pins that value.
        double want = 2 * SolarCharging.DayLengthHours(Calendar(Equinox), Year) / System.Math.PI;
        SelfTest.Assert.True(System.Math.Abs(sun - want) < 1e-6, $"one day: {sun:0.000} h, wants {want:0.000}");
        SelfTest.Assert.True(System.Math.Abs(sun - 7.64) < 0.05, $"about 7.6 h ({sun:0.00})");
        // ...and a night: dark from 20:00 to 04:00, give or take.
        double night = SolarCharging.SunHours(Start + 20 * 3600, Start + (24 + 4) * 3600, Calendar, Year);
        // Exactly zero, not merely small, so any sun leaking into night hours fails this check.
        SelfTest.Assert.Equal(0d, night, "20:00 to 04:00 the next day is dark");
        // And a span that runs backwards is no time at all.
        SelfTest.Assert.Equal(0d, SolarCharging.SunHours(Start + 100, Start, Calendar, Year), "a span running backwards is nothing");
    }

    private static void SpansAdd()
    {
        // Summing in one span or in many small ones gives the same — that is what makes it safe to
        // charge by whatever span of sun has passed since it last charged.
        const double Start = Equinox * 86400.0 + 5.0 * 3600;
        // 34 × 8640 s is 3.4 days, so the span crosses several midnights and sunrises and starts
        // at 05:00, part-way through a day.
        const long Span = 34L * 8640;
        double whole = SolarCharging.SunHours(Start, Start + Span, Calendar, Year);
        double steps = 0;
        // A 517 s step does not divide the span evenly; the Min clamps the last step to the span's
        // end, so both sums cover exactly the same time.
        for (double t = Start; t < Start + Span; t += 517)
            steps += SolarCharging.SunHours(t, System.Math.Min(t + 517, Start + Span), Calendar, Year);
        SelfTest.Assert.True(System.Math.Abs(whole - steps) < 1e-6, $"one go {whole:0.000000} = steps {steps:0.000000}");
    }

    private static void Clouds()
    {
        // CloudFactor takes two cloud inputs; both at zero must pass the sun through in full.
        SelfTest.Assert.Equal(1d, SolarCharging.CloudFactor(0, 1), "a clear sky lets it all through");
        // Both inputs at 1 is the darkest case, and the floor of one fifth is checked here.
        SelfTest.Assert.True(System.Math.Abs(SolarCharging.CloudFactor(1, 1) - 0.2) < 1e-6,
            "thick overcast lets a fifth through");
        double half = SolarCharging.CloudFactor(0.5f, 0.8f);
        SelfTest.Assert.True(half > 0.2 && half < 1, "broken cloud is in between");
    }

    private static void ChargesInOrder()
    {
        // With the solar panel's filter, the two slots take batteries only. The third ItemStack
        // argument is the cell's Condition, its charge from 0 to 1.
        var inv = new Inventory(2, "panel") { Filter = BuildField.StoreFilterFor(ItemDatabase.Get("solar_panel")) };
        inv[0] = new ItemStack("battery", 1, 0f, -1, FireMode.Single);
        inv[1] = new ItemStack("battery", 1, 0.5f, -1, FireMode.Single);

        // Going by the expected values, 15 against 30 is worth half a cell, and all of it goes to
        // slot 0 before slot 1 receives anything.
        SelfTest.Assert.True(BuildField.ChargePanel(inv, 15, 30), "charged");
        SelfTest.Assert.True(System.Math.Abs(inv[0].Condition - 0.5f) < 1e-4, $"the first cell took it all ({inv[0].Condition:0.000})");
        SelfTest.Assert.True(System.Math.Abs(inv[1].Condition - 0.5f) < 1e-4, "the second waits its turn");

        // The full 30 is worth one whole cell: 0.5 tops slot 0 up to 1, and the remaining 0.5
        // carries on and fills slot 1 from 0.5 to 1.
        SelfTest.Assert.True(BuildField.ChargePanel(inv, 30, 30), "charged again");
        SelfTest.Assert.Equal(1f, inv[0].Condition, "the first is full");
        SelfTest.Assert.True(System.Math.Abs(inv[1].Condition - 1f) < 1e-4, $"and the rest went on to the second ({inv[1].Condition:0.000})");

        // ChargePanel returns whether anything changed, so callers can skip saving when every cell
        // is already full or a slot is empty.
        SelfTest.Assert.False(BuildField.ChargePanel(inv, 30, 30), "nothing changes once both are full");
        SelfTest.Assert.False(BuildField.ChargePanel(new Inventory(2, "empty"), 30, 30), "an empty panel charges nothing");
    }

    private static void PanelItem()
    {
        var panel = ItemDatabase.Get("solar_panel");
        SelfTest.Assert.True(panel.IsSolarPanel, "a solar panel");
        SelfTest.Assert.Equal(2, panel.StorageSlots, "with two battery slots");
        SelfTest.Assert.False(ItemDatabase.Get("storage_chest").IsSolarPanel, "a chest is not");
        SelfTest.Assert.True(ItemDatabase.Get("solar_panel").ModelPath.Length > 0, "it has a model");

        var inv = new Inventory(2, "panel") { Filter = BuildField.StoreFilterFor(panel) };
        // The filter decides per slot and per stack; a battery's Condition does not matter to it.
        SelfTest.Assert.True(inv.Accepts(0, new ItemStack("battery", 1, 0.2f, -1, FireMode.Single)), "a battery goes in");
        SelfTest.Assert.False(inv.Accepts(0, new ItemStack("wood_log", 1, 1f, -1, FireMode.Single)), "a log does not");
        // A null filter means the inventory accepts any item, which is what StoreFilterFor gives
        // for a plain chest.
        SelfTest.Assert.Equal(null, BuildField.StoreFilterFor(ItemDatabase.Get("storage_chest")), "a chest takes anything");
    }

    /// <summary>What it sees of the sky, by the footprint a roof covers. A foundation and a wall stand
    /// beside and under the panel and block nothing — only something over the panel can shade it.</summary>
    private static void Shade()
    {
        // A foundation under the panel, walls beside it, all open to the sky.
        var world = new System.Collections.Generic.Dictionary<int, BuildRecord>
        {
            [1] = new BuildRecord("wood_foundation", new Vector3(10, 0, 10), 0, 100f, false),
            [2] = new BuildRecord("solar_panel", new Vector3(10, 0.3f, 10), 0, 100f, false),
            [3] = new BuildRecord("wood_wall", new Vector3(10, 0.3f, 11), 0, 100f, false),
        };
        var panel = world[2];
        // 1 means the panel sees the whole sky: the foundation below and the wall beside it are
        // not counted as cover.
        SelfTest.Assert.Equal(1d, BuildField.SkyOverPanel(2, panel, world.Keys, world),
            "in the open, with a wall beside it and the floor under it");

        // A roof over it.
        world[4] = new BuildRecord("wood_roof", new Vector3(10, 2.3f, 10), 0, 80, false);
        double shut = BuildField.SkyOverPanel(2, panel, world.Keys, world);
        // A roof fully covering the panel leaves it a tenth of the sky, not zero.
        SelfTest.Assert.True(System.Math.Abs(shut - 0.1f) < 1e-6,
            $"wholly under a roof it sees a tenth ({shut:0.00})");

        // The roof's overhang reaches out beside the footprint: half in, half out is half.
        float eave = BuildingShelter.BaseFootprint("wood_roof").Width * 0.5f;
        // The roof's centre moves over by half of its half-width, a quarter of its width in all,
        // so its edge comes part-way across the panel. The check asks only for a value between 0.3
        // and 0.7.
        world[4] = new BuildRecord("wood_roof", new Vector3(10 + eave * 0.5f, 2.3f, 10), 0, 80, false);
        double half = BuildField.SkyOverPanel(2, panel, world.Keys, world);
        SelfTest.Assert.True(half > 0.3 && half < 0.7,
            $"half under the eave it sees about half ({half:0.00})");
    }

    private static void SunDirectionFollowsNordicSky()
    {
        // Arguments are hour, calendar day, days in the year and a fourth value held at 60 in
        // every call here. Godot's -Z is taken as south, +X as east and +Y as up.
        Vector3 noon = SolarCharging.SunDirectionAt(12, 80, 365, 60);
        SelfTest.Assert.True(noon.Y > 0.45f, $"noon sun is above horizon (Y={noon.Y:0.00})");
        SelfTest.Assert.True(noon.Z < -0.5f, $"noon sun is in the south (-Z, Z={noon.Z:0.00})");
        SelfTest.Assert.True(System.MathF.Abs((float)noon.X) < 0.05f, $"noon sun has near-zero east/west offset (X={noon.X:0.00})");

        // Day 172 is a long day, so at 08:00 the sun is already well up and on the east side.
        Vector3 morning = SolarCharging.SunDirectionAt(8, 172, 365, 60);
        SelfTest.Assert.True(morning.Y > 0.1f && morning.X > 0.3f, $"summer morning sun is in the east (+X, X={morning.X:0.00}, Y={morning.Y:0.00})");

        Vector3 afternoon = SolarCharging.SunDirectionAt(16, 172, 365, 60);
        SelfTest.Assert.True(afternoon.Y > 0.1f && afternoon.X < -0.3f, $"summer afternoon sun is in the west (-X, X={afternoon.X:0.00}, Y={afternoon.Y:0.00})");
    }

    private static void WallOnSunnySideShadesPanel()
    {
        // The sun direction at equinox noon points to the south, towards -Z, as the previous test
        // checks.
        Vector3 noonSun = SolarCharging.SunDirectionAt(12, 80, 365, 60);
        var world = new System.Collections.Generic.Dictionary<int, BuildRecord>
        {
            [1] = new BuildRecord("solar_panel", new Vector3(10, 0, 10), 0, 100f, false),
            [2] = new BuildRecord("wood_wall", new Vector3(10, 0, 8.5f), 0, 100f, false),
        };
        // The wall at z = 8.5 lies on the -Z, sunward side of the panel at z = 10.
        double shaded = BuildField.WallShadeOnPanel(1, world[1], world.Keys, world, noonSun);
        SelfTest.Assert.True(shaded < 0.5, $"south wall blocks noon sun ({shaded:0.00})");
        // Even fully in shadow a panel keeps a quarter of its light, so shade never drops it below
        // 0.25.
        SelfTest.Assert.True(shaded >= 0.25 - 1e-6,
            $"shaded panel keeps diffuse floor ({shaded:0.00})");

        var freeSide = new System.Collections.Generic.Dictionary<int, BuildRecord>
        {
            [1] = new BuildRecord("solar_panel", new Vector3(10, 0, 10), 0, 100f, false),
            [2] = new BuildRecord("wood_wall", new Vector3(10, 0, 11.5f), 0, 100f, false),
        };
        // Moved to z = 11.5, the wall stands behind the panel from the sun's side, and the result
        // must be exactly 1.
        SelfTest.Assert.Equal(1d, BuildField.WallShadeOnPanel(1, freeSide[1], freeSide.Keys, freeSide, noonSun),
            "north wall behind the panel casts no shade at noon");
    }

    private static void TreeOnSunnySideShadesPanel()
    {
        Vector3 noonSun = SolarCharging.SunDirectionAt(12, 80, 365, 60);
        var panel = new Vector3(0f, 0f, 0f);

        // A tree 10 m due south of a panel in open terrain: it shades the panel, but leaves the diffuse floor.
        double shaded = BuildField.TreeShadeOnPanel(panel, noonSun, new[] { (new Vector3(0f, 0f, -10f), 1.8f) });
        SelfTest.Assert.True(shaded > 0.25 && shaded < 0.75, $"one tree on the sunny side cuts sun ({shaded:0.00})");

        // A second tree in the sunny direction shades more.
        double twoTrees = BuildField.TreeShadeOnPanel(panel, noonSun, new[] { (new Vector3(0f, 0f, -10f), 1.8f), (new Vector3(0f, 0f, -14f), 2.0f) });
        // Shade from more trees adds up, but it never goes below the same 0.25 floor that walls
        // leave.
        SelfTest.Assert.True(twoTrees < shaded && twoTrees >= 0.25 - 1e-6,
            $"two trees shade more than one ({twoTrees:0.00} < {shaded:0.00})");

        // A tree at +Z lies behind the panel with respect to the noon sun and must leave it fully
        // lit.
        SelfTest.Assert.Equal(1d, BuildField.TreeShadeOnPanel(panel, noonSun, new[] { (new Vector3(0f, 0f, 10f), 1.8f) }),
            "a tree on the north side casts no shade at noon");
    }

    // --- Power distribution ---

    private static void SplitChargeWithLandTotem()
    {
        var inv = new Inventory(2, "panel") { Filter = BuildField.StoreFilterFor(ItemDatabase.Get("solar_panel")) };
        inv[0] = new ItemStack("battery", 1, 0f, -1, FireMode.Single);
        // The totem side is an array of nullable cell charges: slot 0 holds an empty cell and slot
        // 1 is empty.
        float?[] otems = new float?[] { 0f, null };

        (bool panelChanged, bool totemChanged) = BuildField.ChargePanelAndTotem(inv, otems, 12, 30);
        SelfTest.Assert.True(panelChanged && totemChanged, "both panel and totem batteries receive charge");
        SelfTest.Assert.True(System.Math.Abs(inv[0].Condition - 0.20f) < 1e-4, $"panel got half (0.20, actual {inv[0].Condition:0.000})");
        SelfTest.Assert.True(System.Math.Abs(otems[0]!.Value - 0.20f) < 1e-4, $"totem got half (0.20, actual {otems[0]:0.000})");

        // Fill panel to 95% and re-split: spillover lands in totem.
        inv[0] = new ItemStack("battery", 1, 0.95f, -1, FireMode.Single);
        // The totem cell is reset so that this step's share can be measured on its own.
        otems[0] = 0f;
        (panelChanged, totemChanged) = BuildField.ChargePanelAndTotem(inv, otems, 6, 30);
        SelfTest.Assert.True(panelChanged && totemChanged, "spillover charges both");
        SelfTest.Assert.Equal(1f, inv[0].Condition, "panel topped off to 100%");
        // 0.20 × 0.25 × 3 is 0.15: the totem's 0.1 share plus the 0.05 the panel could not hold.
        SelfTest.Assert.True(System.Math.Abs(otems[0]!.Value - 0.20f * 0.25f * 3f) < 1e-4, $"totem received its half plus panel spillover (0.15, actual {otems[0]:0.000})");

        // Panel empty: totem gets everything (no regression).
        var panelEmpty = new Inventory(2, "empty");
        panelEmpty.Filter = BuildField.StoreFilterFor(ItemDatabase.Get("solar_panel"));
        otems[0] = 0f;
        (panelChanged, totemChanged) = BuildField.ChargePanelAndTotem(panelEmpty, otems, 6, 30);
        // Going by these checks, a panel with no batteries reports no change, and the totem takes
        // the full 0.2 instead of only half.
        SelfTest.Assert.False(panelChanged, "empty panel does not report change");
        SelfTest.Assert.True(totemChanged, "totem receives 100% when panel is empty");
        SelfTest.Assert.True(System.Math.Abs(otems[0]!.Value - 0.20f) < 1e-4, $"totem received full 0.20 ({otems[0]:0.000})");
    }

    // --- Solar power chain ---

    private static void SolarPoweredTotemAndCable()
    {
        // The totem is at x = 10 and its panel at x = 16, 6 m apart. LastPowerUtc is the time the
        // claim's power was last brought up to date.
        var record = new Zalteno.Core.World.Claims.ClaimRecord
        {
            PieceId = 42,
            Position = new Godot.Vector3(10, 0, 10),
            SolarPanelPieceId = 7,
            SolarPanelPos = new Godot.Vector3(16, 0, 10),
            SolarPowered = true,
            LastPowerUtc = 1000.0,
        };
        record.Batteries[0] = 0.5f;

        // While SolarPowered is set, the totem counts as powered at a later time whatever its
        // batteries hold.
        SelfTest.Assert.True(record.IsPoweredAt(2000.0), "solar-powered totem stays powered");

        // Time passes, but battery slots stay untouched while solar power is active.
        bool drained = Zalteno.Core.World.Claims.ClaimField.AdvancePower(record, 1000.0 + 7.0 * 24.0 * 3600.0);
        SelfTest.Assert.False(drained, "seated batteries do not drain while solar power is active");
        SelfTest.Assert.Near(0.5f, record.Batteries[0]!.Value, 1e-5f, "battery charge preserved while solar-powered");

        // Drain battery slot manually, then power should still hold.
        record.Batteries[0] = null;
        // Even with every battery slot empty, SolarPowered alone keeps the totem powered.
        SelfTest.Assert.True(record.IsPoweredAt(2000.0), "solar-powered totem stays active with empty battery slots");

        record.SolarPowered = false;
        // With the solar flag cleared and no cells seated, nothing is left to power it.
        SelfTest.Assert.False(record.IsPoweredAt(2000.0), "without solar or batteries, the ward is inactive");

        // Cable mesh between panel and totem anchors.
        var mesh = (Godot.Mesh)Zalteno.Core.World.Claims.ClaimField.BuildCableMesh(
            new Godot.Vector3(16, 0.45f, 10), new Godot.Vector3(10, 1.05f, 10),
            14, 0.018f);
        SelfTest.Assert.True(mesh.GetSurfaceCount() == 1, "cable mesh has one triangle surface");
        // The anchors lie 6 m apart along X, so the mesh's box must be wider than 5 m along X.
        SelfTest.Assert.True(mesh.GetAabb().Size.X > 5, "cable spans the distance between panel and totem");
    }

    private static void ChargingPanelBlocksMobs()
    {
        // A charging panel's `Open` flag is its charging flag, not a door: a mob on
        // the tile must not pass through it.
        var panel = BuildKinds.Of(ItemDatabase.Get("solar_panel"));
        // The fifth BuildRecord argument is Open; for a panel it is set while charging, so
        // LetsMobsBy has to decide by the piece's kind and not by that flag alone.
        SelfTest.Assert.True(!BuildField.LetsMobsBy(new BuildRecord("solar_panel", Godot.Vector3.Zero, 0, 100, true), panel),
            "a charging panel is solid to mobs");

        // An open door still lets a mob through: open is the swing for that kind, not always a gap.
        var door = new BuildRecord("door", Godot.Vector3.Zero, 0, 100, true);
        SelfTest.Assert.True(BuildField.LetsMobsBy(door, BuildKind.Door), "an open door lets a mob by");
        // Records support `with`, so this makes a shut copy of the door record and leaves the rest
        // of it unchanged.
        door = door with { Open = false };
        SelfTest.Assert.True(!BuildField.LetsMobsBy(door, BuildKind.Door), "a shut door does not");
    }
}
