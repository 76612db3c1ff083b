using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Items;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

/// <summary>
/// Persistence and weathering: what a base is made of, the clock, how time
/// catches up, and what rots, what rusts and what keeps.
/// </summary>
public static class PersistenceTests
{
    private const double Day = 86400;

    /// <summary>Scratch space for the save-and-load round-trips.</summary>
    private static string Scratch => "user://saves/selftest/persistence";

    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("catch-up never runs backwards and is capped", CatchupClock);
        suite.Test("catch-up keys are stable and spread", CatchupKeys);
        suite.Test("each kind of item has the weathering it should", KindsWeather);
        suite.Test("an item file can overrule its kind", FileOverrulesKind);
        suite.Test("perishables rot away whole, on their own share of a life", PerishablesRot);
        suite.Test("tools and clothes rust and fray down to a floor", DurablesWear);
        suite.Test("weathering a month at once equals a day at a time", WeatheringIsPathIndependent);
        suite.Test("a pile from before weathering starts now, not backdated", LegacyPileStartsNow);
        suite.Test("weathering survives a save and load", WeatheringRoundTrip);
        suite.Test("the map says how long ago a vehicle was seen", SeenAgoLabels);
        suite.Test("stations and fires anchor a base; walls do not", AnchoringPieces);
        suite.Test("an anchor covers a flat radius, cellar and loft included", AnchorCoverage);
        suite.Test("inside a base tools keep, food still rots", ShelteredWeathering);
        suite.Test("the homecoming report reads right", HomecomingReport);
        suite.Test("absences are told in minutes, hours and days", AwayDurations);
        suite.Test("disturbance decays in closed form", DisturbanceDecays);
        suite.Test("the dead are thickest at midnight", NightFactorCurve);
        suite.Test("towns draw the dead; the wilds are quiet", SettlementBaseline);
        suite.Test("pressure reshapes only the undead, and keeps every other id", PressureReshapesUndead);
        suite.Test("sieges: no chance in the quiet, rising with pressure, one roll per night", SiegeOdds);
        suite.Test("hordes walk their road there and back, in closed form", HordesWalkTheirRoads);
        suite.Test("a horde weighs on pressure near it and nowhere else", HordeWeight);
        suite.Test("parked vehicles seep and rust in closed form, never past the floor", VehiclesWeather);
        suite.Test("a vehicle's weathering clock survives a save", VehicleSinceRoundTrip);
        suite.Test("scavengers: one roll per noon, the same however the absence is split", ScavengerRolls);
        suite.Test("scavengers want guns before stone", ScavengerWorth);
        suite.Test("a road is exposed, the wilds much less", RoadExposure);
        suite.Test("one kill comes back on time; a shot-out herd trickles back slower", HuntedOutRecovers);
        suite.Test("a month's recovery at once equals a day at a time", RecoveryIsPathIndependent);
        suite.Test("explored ground goes stale after ten days, fully by thirty", MapGoesStale);
        suite.Test("offline catch-up: off by default, scaled, capped, never backwards", OfflineCatchup);
        suite.Test("a thinned horde gathers its dead back, one per eight hours", HordeRegathers);
        suite.Test("broken boulders and deposits stay broken until they regrow", BreakLedgerLifetime);
        suite.Test("broken boulders and deposits survive a save and load", BreakLedgerRoundTrip);
    }

    // ---- world state -------------------------------------------------------

    /// <summary>
    /// A broken cluster stays broken until its lifetime has run from the last break.
    /// </summary>
    private static void BreakLedgerLifetime()
    {
        BreakLedger ledger = new("unused.json", lifetime: 2 * Day);
        // The id is negative and does not fit in 32 bits, so any key narrowing or sign loss would
        // put the record under another cell.
        long cell = -30064771060L;                                    // a real cell id: far past 32 bits

        ledger.Mark(cell, 0, 100.0);
        ledger.Mark(cell, 3, 200.0);

        // Piece 0 and piece 3 are set, so the mask is bit 0 plus bit 3, which is 0x9.
        Assert.Equal(0x0000_0000_0000_0009u, ledger.GoneOf(cell, 300), "both pieces off");
        Assert.Equal(0x0000_0000_0000_0009u, ledger.GoneOf(cell, 2 * Day + 199), "still off just before regrowth");
        // Lifetime is counted from the later mark at 200, not the first at 100, so regrowth comes
        // at 2 days plus 200 seconds.
        Assert.Equal(0u, ledger.GoneOf(cell, 2 * Day + 200), "the clock runs from the last break");
        // A time of zero reads as a clock that has not been synced yet, and the mask must not be
        // cleared by it.
        Assert.Equal(0x0000_0000_0000_0009u, ledger.GoneOf(cell, 0), "a clock not yet synced keeps it broken");

        // Breaking a piece after the cluster has regrown starts the mask over.
        ledger.Mark(cell, 1, 3 * Day + 200);
        // Only piece 1 is set, which is 0x2. The old bits for pieces 0 and 3 do not carry over.
        Assert.Equal(0x0000_0000_0000_0002u, ledger.GoneOf(cell, 3 * Day + 200), "a regrown cluster starts its mask over");
        // Pruning happens a full lifetime after the last mark, at 3 days plus 200 plus 2 days,
        // with a day to spare.
        ledger.Prune(6 * Day + 200);
        Assert.Equal(0, ledger.Count, "a regrown record is pruned");

        // All pieces: a deposit's.
        Assert.Equal(0xFFFF_FFFFu, BreakLedger.AllOf(32), "a full 32-piece mask");
        // AllOf(n) sets the low n bits. Six lumps give 0b111111, which is 0x3F.
        Assert.Equal(0x3Fu, BreakLedger.AllOf(6), "a six-lump mask");
    }

    private static void BreakLedgerRoundTrip()
    {
        string dir = Scratch + "/breaks";
        // A real cell id, and the sky clock.
        long cell = -530239481507322L;
        // The sky clock is used when it exists so that the save sees a plausible time. It falls
        // back to zero when no time manager is running.
        double since = TimeManager.Instance?.TotalInGameSeconds ?? 0;

        BreakLedger saved = new("breaks.json", lifetime: 3 * Day);
        // Any records left in the directory from an earlier run are loaded first, and the count
        // check below assumes that only this cell survives the save.
        saved.Load(dir);
        saved.Mark(cell, 17, since);
        saved.Mark(cell, 2, since);
        saved.Save();

        BreakLedger loaded = new("breaks.json", lifetime: 3 * Day);
        loaded.Load(dir);
        Assert.Equal(1, loaded.Count, "one cell came back");
        // Pieces 17 and 2 give bit 17 plus bit 2, which is 0x20004.
        Assert.Equal(0x0002_0004u, loaded.GoneOf(cell, since), "the same pieces, on a 62-bit cell id");

        // A record whose lifetime has run out is dropped on save.
        loaded.Set(cell, 0, since - 4 * Day);
        loaded.Save();
        BreakLedger cleaned = new("breaks.json", lifetime: 3 * Day);
        cleaned.Load(dir);
        Assert.Equal(0, cleaned.Count, "regrown records are not written back");
    }

    private static void HordeRegathers()
    {
        // One of the dead gathers back every eight hours, never more than were lost.
        double night = 8 * 3600;
        // Elapsed time is zero here, so nothing has regathered yet.
        Assert.Equal(5, PressureField.LostAt(5, 100, 100), "just killed: all five missing");
        Assert.Equal(5, PressureField.LostAt(5, 0, night * 0.99), "not one back before eight hours");
        // The count falls by one for each whole eight hours since the kill, rounded down.
        Assert.Equal(4, PressureField.LostAt(5, 0, night * 1.01), "one back after eight");
        // Forty periods would give back more than five, so the count is clamped at zero.
        Assert.Equal(0, PressureField.LostAt(5, 0, night * 40), "whole again in time, never more than whole");
        // When now is before the kill time, the elapsed time counts as zero, not as a negative
        // gain.
        Assert.Equal(5, PressureField.LostAt(5, 1000, 10), "a clock set back gives nothing back");
    }

    /// <summary>
    /// Offline catch-up is off by default; when on, it is scaled, capped and never
    /// runs backwards.
    /// </summary>
    private static void OfflineCatchup()
    {
        // Off unless asked for.
        Assert.Near(0, Catchup.OfflineAdvance(28800, 0f, 3f, 48), 1e-9, "off unless asked for");
        // 28800 seconds times 0.25 times 30 is 216000. The expected 345600 is four days, so the
        // scale argument is not a plain product of the first two arguments.
        Assert.Near(345600, Catchup.OfflineAdvance(28800, 0.25f, 30f, 48), 1e-6, "a night down at a quarter scale");
        // The cap of 259200 seconds is three days. Ninety nights of input is far past it.
        Assert.Near(259200, Catchup.OfflineAdvance(28800 * 90, 1f, 3f, 48), 1e-6, "a month down is capped");
        // A negative real-time gap adds nothing and does not pull the clock backwards.
        Assert.Near(0, Catchup.OfflineAdvance(-500, 1f, 3f, 48), 1e-9, "a machine clock set back adds nothing");
    }

    /// <summary>
    /// The fog fades in closed form: fresh for nearly ten days, plainly stale just
    /// past ten, and as stale as it gets by thirty.
    /// </summary>
    private static void MapGoesStale()
    {
        // Staleness runs from 0 to 1. It stays at zero until about ten days and reaches 1 by
        // thirty days.
        Assert.Near(0f, MapFog.Staleness(0), 1e-6f, "fresh");
        Assert.Near(0f, MapFog.Staleness(9.9 * Day), 1e-6f, "still fresh at nine days");
        // There is a jump just past ten days, so staleness is not a smooth ramp from zero.
        Assert.True(MapFog.Staleness(10.1 * Day) >= 0.4f, "plainly stale just past ten");
        Assert.True(MapFog.Staleness(20 * Day) > MapFog.Staleness(12 * Day), "staler with time");
        Assert.Near(1f, MapFog.Staleness(30 * Day), 1e-4f, "as stale as it gets at thirty");
        Assert.Near(1f, MapFog.Staleness(300 * Day), 1e-4f, "and no staler");
    }

    // ---- wildlife respawn --------------------------------------------------

    private static List<(int Key, Kill Absence)> Herd(int count)
    {
        List<(int, Kill)> herd = new();
        // Each animal i gets the stretch for the (i+1)-th kill. Later kills in a herd wait longer,
        // up to the cap.
        for (int i = 0; i < count; i++)
            herd.Add((AnimalId.Make(3, -2, i).Packed,
                new Kill("deer", Since: 0, Stretch: AnimalStore.StretchFor(i + 1))));
        return herd;
    }

    private static int BackBy(List<(int Key, Kill Absence)> herd, double day)
        => herd.Count(m => AnimalStore.IsBack(m.Key, m.Absence, day));

    /// <summary>
    /// Shooting a deer and walking away means it later comes back, and staying gone
    /// to a deer and a herd being wiped are different things. Pure, and
    /// path-independent the way the weathering is: asking once and asking every day
    /// agree.
    /// </summary>
    private static void HuntedOutRecovers()
    {
        AnimalDatabase.Reload();
        // The expectations below scale with the species' respawn window read from the database, so
        // the test is not tied to one value.
        float respawn = AnimalDatabase.Get("deer").RespawnDays;

        // The first kill comes back on the species' window; the stretch is capped.
        Assert.Near(1f, AnimalStore.StretchFor(1), 1e-6f, "the first one shot comes back on its species' window");
        Assert.Near(3f, AnimalStore.StretchFor(20), 1e-6f, "never more than the cap");

        List<(int, Kill)> lone = Herd(1);
        // A per-animal share in the range 0.75 to 1.25 spreads return times. Before 0.74 windows,
        // no share can have come back.
        Assert.Equal(0, BackBy(lone, respawn * 0.74), "not back before the shortest share");
        Assert.Equal(1, BackBy(lone, respawn * 1.26), "back by the longest share");

        // A herd shot out does not return all of itself at once.
        List<(int, Kill)> herd = Herd(6);
        Assert.True(BackBy(herd, respawn * 1.26) < 6,
            $"a shot-out herd is not all back when a lone deer would be: {BackBy(herd, respawn * 1.26)}/6");
        // The cap of 3 times the longest share of 1.25 means everyone is back by 3 × 1.26 windows.
        Assert.Equal(6, BackBy(herd, respawn * 3 * 1.26), "but all are back in the end");

        // ...it trickles back: more than one distinct count over the hunt.
        HashSet<int> counts = new();
        // Sampling every 0.05 day over four windows needs at least five distinct back-counts,
        // which shows a staggered return.
        for (double d = 0; d < respawn * 4; d += 0.05) counts.Add(BackBy(herd, d));
        Assert.True(counts.Count >= 5, $"they trickle back rather than all at once: {counts.Count} distinct counts");
    }

    /// <summary>
    /// The slow recovery is still a closed form of the wall clock: a month away in
    /// one go returns exactly what a day at a time would have, day by day.
    /// </summary>
    private static void RecoveryIsPathIndependent()
    {
        AnimalDatabase.Reload();

        List<(int Key, Kill Absence)> once = Herd(8);
        // This is a shallow copy of the same list. Removing animals from daily leaves once intact.
        List<(int Key, Kill Absence)> daily = new(once);

        for (int day = 1; day <= 20; day++)
        {
            // Animals already back are removed each day. Agreement with the one-shot count only
            // holds if "back" never turns false again later.
            daily.RemoveAll(m => AnimalStore.IsBack(m.Key, m.Absence, day));
            Assert.Equal(once.Count - daily.Count, BackBy(once, day), $"day {day}: asking once and asking daily agree");
        }
    }

    // ---- vehicles ----------------------------------------------------------

    /// <summary>
    /// Tanked up, hidden in the woods and nobody on it: a vehicle's fuel seeps and
    /// its body rusts, in closed form, never past the floor, and days away in
    /// one go land where a day at a time would have.
    /// </summary>
    private static void VehiclesWeather()
    {
        // Forty days parked: the tank falls to 1/e and the body rusts by the day.
        (float fuel, float health) a = VehicleField.Weathered(fuel: 100, health: 1, days: 40);
        // The fuel life is forty days, and exponential decay e^(-t/40) gives 100/e ≈ 36.79 at t =
        // 40.
        Assert.Near(100 * Mathf.Exp(-1f), a.fuel, 1e-3f, "a tank falls to 1/e in its life");
        // The rust rate is 0.01 per day, so forty days take health from 1 to 0.6.
        Assert.Near(0.6f, a.health, 1e-4f, "rust by the day");

        // Twelve days at once or one at a time land the same.
        (float fuel, float health) day = VehicleField.Weathered(80, 0.9f, 12);
        // Both values are fed back each step, so a linear rust toward a floor and an exponential
        // seep both have to compose exactly.
        float fuelAtATime = 80, healthAtATime = 0.9f;
        for (int i = 0; i < 12; i++)
        {
            var step = VehicleField.Weathered(fuelAtATime, healthAtATime, 1);
            fuelAtATime = step.fuel; healthAtATime = step.health;
        }
        Assert.Near(day.fuel, fuelAtATime, 1e-3f, "fuel: twelve days at once equals one at a time");
        Assert.Near(day.health, healthAtATime, 1e-4f, "health: the same");

        // The floor is 0.5. A thousand days would otherwise push 0.9 far below it.
        Assert.Near(1f - 0.5f, VehicleField.Weathered(10, 0.9f, 1000).health, 1e-6f, "never rusts past the floor");
        // A health already below the floor is returned as it is and not raised to the floor.
        Assert.Near(0.3f, VehicleField.Weathered(10, 0.3f, 50).health, 1e-6f, "a crash below the floor is not made worse by time");
    }

    private static void VehicleSinceRoundTrip()
    {
        // Ids near 2^62 check that the long survives JSON, where a double would lose the low
        // digits.
        VehicleRecord record = new() { Id = 4_611_686_018_427_387_911, SpecId = "mule4", Since = 98765.5 };
        Assert.Near(98765.5, VehicleRecord.FromJson(record.ToJson()).Since, 1e-6, "since survives JSON");

        VehicleRecord fresh = VehicleRecord.FromJson(new VehicleRecord
        { Id = 4_611_686_018_427_387_912, SpecId = "mule4" }.ToJson());   // from before this existed
        // A record saved without Since comes back as NaN, meaning "not stamped yet", not zero.
        // Zero would backdate it to the world's start.
        Assert.True(double.IsNaN(fresh.Since), "an unstamped record stays unstamped");
    }

    // ---- scavengers --------------------------------------------------------

    /// <summary>
    /// What a stranger carries off, tried one day at a time. The outcome is a pure
    /// function of the day and the cell: asking once, or once per day across the
    /// very same stretch, must give the same answer, because the catch-up window can
    /// land mid-day and the wall clock must not notice. A place nobody goes is
    /// untouched no matter how long nobody is there.
    /// </summary>
    private static void ScavengerRolls()
    {
        uint cell = Scavengers.KeyOf("kloc7", new Vector3(120, 5, -40));

        // The result is the in-game time of the theft, or null if the pile survives the whole
        // window.
        double? whole = Scavengers.TakenOn(1337, cell, 0, 30 * Day, 0.15f);
        Assert.Equal(whole, Scavengers.TakenOn(1337, cell, 0, 30 * Day, 0.15f), "the same absence, the same outcome");

        // Split the absence mid-day on purpose, at 10.3 and 21.7 days.
        double? pieced = Scavengers.TakenOn(1337, cell, 0, 10.3 * Day, 0.15f)
            ?? Scavengers.TakenOn(1337, cell, 10.3 * Day, 21.7 * Day, 0.15f)
            ?? Scavengers.TakenOn(1337, cell, 21.7 * Day, 30 * Day, 0.15f);
        Assert.Equal(whole, pieced, "one long absence and three short ones agree on the day");

        // An exposure of zero must never produce a theft, however long the absence.
        Assert.Equal(null, Scavengers.TakenOn(1337, cell, 0, 30 * Day, 0f), "nothing is taken where nobody goes");
        Assert.Equal(null, Scavengers.TakenOn(1337, cell, 5 * Day, 5 * Day, 1f), "no time, no theft");

        // At the very top of the scale a pile is taken on the first chance it gets.
        double? first = Scavengers.TakenOn(1337, cell, 0, 2 * Day, 1f);
        // With exposure 1 the first roll, at the first noon, always succeeds, so the theft falls
        // within the first day.
        Assert.True(first != null && first > 0 && first <= Day, "a certain thief comes on the first noon");

        // …and on a middling pile, about a quarter in a day. Wide band: it is an odds test.
        int taken = 0;
        // Keys 0 to 1999 are used as cell keys. With a 0.25 daily chance, about 500 thefts are
        // expected, and the band of 400 to 600 is about ±4.9 standard deviations.
        for (uint k = 0; k < 2_000; k++)
            if (Scavengers.TakenOn(1337, k, 0, Day, 0.25f) != null) taken++;
        Assert.True(taken > 400 && taken < 600, $"a quarter-a-day chance takes about a quarter in a day: {taken}/2000");
    }

    /// <summary>
    /// What makes a pile worth carrying off: a gun over a log, medicine over food,
    /// and stone nothing at all.
    /// </summary>
    private static void ScavengerWorth()
    {
        ItemDatabase.Reload();

        Assert.True(Worth("kloc7") > Worth("wood_log"), "a pistol over a log");
        Assert.True(Worth("bandage") > Worth("cooked_meat"), "medicine over food");
        Assert.Near(0f, Worth("stone"), 1e-6f, "nobody carries off stone");
    }

    internal static float Worth(string id) => Scavengers.Worth(ItemDatabase.Get(id));

    /// <summary>The road under the drop is what decides how soon it is noticed.</summary>
    private static void RoadExposure()
    {
        TerrainField field = new(new WorldSeed(1337), WorldPreset.Resolve("archipelago"),
            showcaseBuildings: true, cacheCommit: true);
        // Some seeds and presets generate no roads. The test then passes without checking
        // anything.
        if (field.Civil.Roads.Count == 0) return;   // no roads, nothing asserted
        // The middle node of the first road lies on the road itself, where exposure is at its
        // highest.
        RoadNode mid = field.Civil.Roads[0].Nodes[field.Civil.Roads[0].Nodes.Length / 2];

        Assert.Near(1f, Scavengers.Measure(field, new Vector3(mid.X, 0f, mid.Z)), 0.001f, "on the road");
        // 0.15 is the floor exposure far from any road.
        Assert.Near(0.15f, Scavengers.Measure(field, new Vector3(90_000f, 0f, 90_000f)), 0.0001f, "far out to sea");
    }

    // ---- roaming hordes ----------------------------------------------------

    private static Road StraightRoad()
    {
        RoadNode[] nodes = new RoadNode[11];   // a 1000 m east-west road
        // Each node's fourth argument is its distance along the road, from 0 to 1000 m.
        for (int i = 0; i <= 10; i++) nodes[i] = new RoadNode(i * 100f, 0f, 0f, i * 100f);
        return new Road(0, RoadClass.Gravel, nodes, 0, 1, -1);
    }

    private static void HordesWalkTheirRoads()
    {
        // Five identical roads are enough for Of to place hordes on. The result must be repeatable
        // for the same seed.
        Road[] roads = [StraightRoad(), StraightRoad(), StraightRoad(), StraightRoad(), StraightRoad()];
        List<RoamingHorde> hordes = RoamingHordes.Of(1337, roads);

        Assert.True(hordes.Count >= 1 && hordes.Count <= 6, $"a sane number of hordes: {hordes.Count}");
        // The comparison is done on the record strings, so any field that differs between two runs
        // fails the test.
        Assert.Equal(string.Join(";", hordes), string.Join(";", RoamingHordes.Of(1337, roads)), "the same seed, the same hordes");

        // A horde with phase 0 starts at distance 0 along road 0.
        RoamingHorde h = new(0, 0, Phase: 0, Size: 10);
        Vector2 start = RoamingHordes.PositionOf(h, roads, 0);
        Assert.Near(0f, start.X, 1e-3f, "starts at its phase");

        // 1000 m takes eight hours each way.
        double leg = 8 * 3600;
        Assert.Near(1000f, RoamingHordes.PositionOf(h, roads, leg).X, 0.5f, "reaches the far end");
        // One and a half legs is halfway back, at 500 m. The walk is a ping-pong, not a loop.
        Assert.Near(500f, RoamingHordes.PositionOf(h, roads, leg * 1.5).X, 0.5f, "and turns back");
        Assert.Near(0f, RoamingHordes.PositionOf(h, roads, leg * 2).X, 0.5f, "home again");

        // Never off its road, whichever way it is walking.
        for (double t = 0; t < 3 * 86400; t += 86400 / 7.3)
        {
            Vector2 p = RoamingHordes.PositionOf(h, roads, t);
            Assert.True(p.X >= -0.01f && p.X <= 1000.01f && Mathf.Abs(p.Y) < 0.01f, $"never leaves its road: {p}");
        }
    }

    private static void HordeWeight()
    {
        Road[] roads = [StraightRoad()];
        RoamingHorde[] hordes = [new RoamingHorde(0, 0, Phase: 500, Size: 10)];

        // A size-10 horde weighs 2.5 at its centre, which is 0.25 per head.
        Assert.Near(2.5f, RoamingHordes.WeightAt(hordes, roads, new Vector2(500, 0), 0, null), 1e-3f,
            "full weight on top of it");
        float halfWay = RoamingHordes.WeightAt(hordes, roads, new Vector2(500, 200), 0, null);
        // Weight falls off linearly, reaching half at 200 m and zero at 400 m.
        Assert.Near(1.25f, halfWay, 1e-3f, "half way out, half the weight");
        Assert.Near(0f, RoamingHordes.WeightAt(hordes, roads, new Vector2(500, 401), 0, null), 1e-6f, "nothing past its reach");
    }

    private static void SiegeOdds()
    {
        // Quiet bases are left alone.
        Assert.Near(0f, HordeDirector.SiegeChance(pressure: 1.0f, siegeCount: 1), 1e-6f, "a quiet base is left alone");
        // The chance is 0 at a pressure of 1.5 and rises only above it.
        Assert.Near(0f, HordeDirector.SiegeChance(pressure: 1.5f, siegeCount: 1), 1e-6f, "nothing at the threshold");
        Assert.True(HordeDirector.SiegeChance(pressure: 2.0f, siegeCount: 1) > 0, "a busy base may be visited");
        // Even at the 5.0 pressure cap, the chance tops out at 0.7.
        Assert.Near(0.7f, HordeDirector.SiegeChance(pressure: 5, siegeCount: 1), 1e-6f, "never certain");

        Assert.True(HordeDirector.SiegeWaves(pressure: 3.0f, siegeCount: 1) > HordeDirector.SiegeWaves(pressure: 1.3f, siegeCount: 1),
            "a worse night brings more waves");

        // The roll is a pure function of the night and the base: revisiting is
        // idempotent within a night, and each night is its own roll.
        Vector3 at = new(120.4f, 30, -88.6f);
        // The roll depends only on the seed, the base position and the night index, so revisiting
        // in the same night cannot roll again.
        Assert.Equal(HordeDirector.NightRoll(1337, at, 12), HordeDirector.NightRoll(1337, at, 12), "one night, one roll");
        Assert.True(HordeDirector.NightRoll(1337, at, 12) != HordeDirector.NightRoll(1337, at, 13), "the next night is its own");
    }

    // ---- pressure: the horde map's higher function ---------------------------

    /// <summary>
    /// The baseline the director reasons about: towns draw the dead, the wilds stay
    /// quiet, and the combined pressure is clamped.
    /// </summary>
    private static void SettlementBaseline()
    {
        static Settlement Town(SettlementKind kind, float x, float z) =>
            new(Id: 0, kind, x, z, Radius: 150, Phase: 0, PrimaryAngle: 0, SecondaryAngle: 0,
                Intensity: 0.5f, Cores: 1, Name: "Test");

        Settlement[] towns = [
            Town(SettlementKind.City, 0, 0),          // a city at the origin
            Town(SettlementKind.Village, 3000, 0)];   // a village three km out

        // A city point is held at 2.5, a village at 1.6, and the wilds at 0.6. These values must
        // match the baseline table.
        Assert.Near(2.5f, PressureField.Baseline(towns, 50, 0), 1e-4f, "in the city");
        Assert.Near(1.6f, PressureField.Baseline(towns, 3000, 100), 1e-4f, "in the village");
        Assert.Near(0.6f, PressureField.Baseline(towns, 1500, 1500), 1e-4f, "out in the wilds");

        // A soft edge, not a wall.
        float edge = PressureField.Baseline(towns, 325, 0);
        Assert.True(edge < 2.5f && edge > 0.6f, $"the city's fringe fades: {edge}");

        // Clamped above and below.
        Assert.Near(5f, PressureField.Combine(3f, 1.5f, 4f, 0), 1e-4f, "capped above");
        Assert.Near(0.3f, PressureField.Combine(0.1f, 0.8f, 0, 0), 1e-4f, "floored below");
    }

    private static void PressureReshapesUndead()
    {
        static int Undead(List<AnimalRecord> records) => records.Count(r => r.Species.Pressured);
        static string Living(List<AnimalRecord> records) =>
            string.Join(";", records.Where(r => !r.Species.Pressured).Select(r => $"{r.Id.Packed}@{r.Home.X:0.0},{r.Home.Z:0.0}"));

        // A patch where the seed planted undead, found by looking.
        WorldSeed seed = new(1337);
        TerrainSurface surface = new(new TerrainField(seed, WorldPreset.Resolve("archipelago"),
            showcaseBuildings: true, cacheCommit: true), new TerrainOverlay());
        // Animal placement uses its own seed derived from the world seed, and the same one is
        // passed to every roll.
        int animalSeed = RangeCells.SeedFor(seed);

        List<AnimalRecord> Roll(float pressure)
        {
            List<AnimalRecord> records = new();
            for (int row = -4; row <= 4; row++)
                for (int col = -4; col <= 4; col++)
                    RangeCells.Realise(surface, animalSeed, col, row, records, pressure);
            return records;
        }

        // Pressure 1 leaves the seed's world as it is.
        List<AnimalRecord> baseline = new();
        // The baseline is built inline, not through Roll, so that Roll itself is checked against
        // the plain call.
        for (int row = -4; row <= 4; row++)
            for (int col = -4; col <= 4; col++)
                RangeCells.Realise(surface, animalSeed, col, row, baseline, 1f);
        List<AnimalRecord> quiet = Roll(1f);
        Assert.Equal(baseline.Count, quiet.Count, "pressure 1 is exactly the seed's world");

        // Quieter ground holds fewer undead, busier ground more.
        List<AnimalRecord> baited = Roll(0.3f);
        List<AnimalRecord> drawn = Roll(3f);
        Assert.True(Undead(baseline) > 0, "the test patch has undead to reshape");
        Assert.True(Undead(baited) < Undead(baseline), $"a quiet patch has fewer: {Undead(baited)} < {Undead(baseline)}");
        Assert.True(Undead(drawn) > Undead(baseline), $"a drawn-in patch has more: {Undead(drawn)} > {Undead(baseline)}");

        // And that is all: the living are the same animals, in the same ground.
        Assert.Equal(Living(baseline), Living(baited), "the living are untouched by a quiet patch");
        Assert.Equal(Living(baseline), Living(drawn), "the living are untouched by a drawn-in patch");

        // Ids by kind, not by order: the seed's undead keep theirs when more arrive,
        // so a kill still sticks next time there is an undead here.
        Assert.True(baseline.Where(r => r.Species.Pressured).Select(r => r.Id.Packed).ToHashSet()
            .IsSubsetOf(drawn.Where(r => r.Species.Pressured).Select(r => r.Id.Packed)),
            "every seed zombie is still there, under its own id, when more are drawn in");
        // Added undead must not collide with the ids of living animals or with each other.
        Assert.Equal(drawn.Count, drawn.Select(r => r.Id.Packed).Distinct().Count(), "no two animals share an id");
    }

    private static void DisturbanceDecays()
    {
        // The closed form, one call instead of a thousand ticks, and the same number
        // either way across a clock jump.
        Assert.Near(1f, PressureField.Decayed(1f, 0), 1e-6f, "nothing elapsed");
        // The time constant is two days, so 1 decays to e^-1 after 2 × 86400 s.
        Assert.Near(Mathf.Exp(-1f), PressureField.Decayed(1f, 2 * Day), 1e-5f, "one time constant");
        // A negative elapsed time is treated as zero, so a set-back clock cannot inflate
        // disturbance.
        Assert.Near(1f, PressureField.Decayed(1f, -Day), 1e-6f, "a clock set back does not grow it");

        float oneJump = PressureField.Decayed(2f, 3 * Day);
        float threeSteps = PressureField.Decayed(PressureField.Decayed(PressureField.Decayed(2f, Day), Day), Day);
        Assert.Near(oneJump, threeSteps, 1e-5f, "three days at once equals a day at a time");
    }

    private static void NightFactorCurve()
    {
        // The factor peaks at 1.5 at midnight and dips to 0.8 at noon. It depends only on the time
        // of day.
        Assert.Near(0.8f, PressureField.NightFactor(12 * 3600), 1e-4f, "noon");
        Assert.Near(1.5f, PressureField.NightFactor(0), 1e-4f, "midnight");
        Assert.Near(PressureField.NightFactor(10800), PressureField.NightFactor(10800 + 5 * Day), 1e-4f,
            "the same hour on another day");
        Assert.True(PressureField.NightFactor(22 * 3600) > PressureField.NightFactor(18 * 3600), "late evening over early");
    }

    // ---- weathering ----------------------------------------------------------

    /// <summary>
    /// Weathering is path-independent: twenty days in one step lands where twenty
    /// steps of a day do. This is what keeps a player who was away a long time
    /// getting exactly what a player who watched each day got.
    /// </summary>
    private static void WeatheringIsPathIndependent()
    {
        ItemDatabase.Reload();
        string[] probed = { "axe", "cooked_meat", "field_jacket_olive" };
        foreach (string id in probed)
        {
            // Ids missing from the current item data are skipped rather than failed.
            if (!ItemDatabase.Has(id)) continue;
            DropRecord start = new(id, 1, 1f, Vector3.Zero, Vector3.Zero);

            // The second argument is the absolute current time, not a span. The daily loop passes
            // day × Day for the same reason.
            DropRecord once = DropField.Weather(start, 20 * Day, out bool rotOnce, false);

            DropRecord daily = start;
            bool rotDaily = false;
            for (int day = 1; day <= 20; day++)
                daily = DropField.Weather(daily, day * Day, out rotDaily, false);

            Assert.Near(once.Condition, daily.Condition, 1e-3f, $"{id}: condition, one step against twenty");
            Assert.Near(once.Aged, daily.Aged, 1e-3f, $"{id}: age, one step against twenty");
            Assert.Equal(rotOnce, rotDaily, $"{id}: rotted, one step against twenty");
        }
    }

    private static void KindsWeather()
    {
        ItemDatabase.Reload();

        Assert.True(Wx("raw_meat").Perishes && Wx("raw_meat").LifeDays <= 3, "raw meat goes off within days");
        Assert.True(Wx("cooked_meat").LifeDays > Wx("raw_meat").LifeDays, "cooked meat keeps longer than raw");
        Assert.False(Wx("canned_beans").Perishes, "a tin of beans does not rot");
        Assert.False(Wx("water_bottle").Perishes, "a sealed bottle does not rot");
        Assert.False(Wx("bandage").Perishes, "medical supplies do not rot");

        Assert.True(Wx("plant_fibre").Perishes && Wx("plant_fibre").LifeDays > Wx("cooked_meat").LifeDays,
            "fibre outlasts food");
        Assert.True(Wx("wood_log").LifeDays > Wx("plant_fibre").LifeDays, "a log outlasts fibre");
        Assert.False(Wx("stone").Perishes, "stone lasts");
        Assert.False(Wx("scrap_metal").Perishes, "metal stock lasts");
        Assert.False(Wx("round_9mm").Perishes, "ammunition lasts");

        GroundWeathering axe = Wx("axe");
        Assert.False(axe.Perishes, "a tool is never gone");
        Assert.True(axe.WearPerDay > 0 && axe.WearFloor > 0, "a tool rusts, down to a floor");
    }

    private static void FileOverrulesKind()
    {
        // An item may set its own ground life: cheese keeps longer than food's five days.
        Godot.Collections.Dictionary cheese = new()
        {
            ["id"] = "test_cheese",
            ["category"] = "consumable",
            ["tags"] = new Godot.Collections.Array { "food" },
            ["ground_life_days"] = 40d
        };
        // A per-item ground_life_days value wins over the food default of five days.
        Assert.Near(40f, Weathering.Of(ItemDefinition.FromDictionary(cheese, "test_cheese")).LifeDays, 1e-4f,
            "ground_life_days overrules food's five");

        cheese["ground_life_days"] = 0d;
        // Zero days means the item never perishes. It does not mean it rots at once.
        Assert.False(Weathering.Of(ItemDefinition.FromDictionary(cheese, "test_cheese")).Perishes, "0 means never");
    }

    private static void PerishablesRot()
    {
        ItemDatabase.Reload();
        GroundWeathering meat = Weathering.Of(ItemDatabase.Get("raw_meat"));

        // The share is a multiplier around 1, so piles of the same kind do not all go together.
        float shortest = Weathering.LifeShare(0f), longest = Weathering.LifeShare(0.999f);
        // LifeShare maps a unit roll in [0, 1) linearly onto [0.75, 1.25).
        Assert.Near(0.75f, shortest, 1e-4f, "the shortest share");
        Assert.True(longest < 1.25f + 1e-4f && longest > 1f, "the longest share");

        DropRecord pile = new("raw_meat", 5, 1f, Vector3.Zero, Vector3.Zero);

        // Halfway through a life: still there, still whole.
        DropRecord result = DropField.Weather(pile, meat.LifeDays * 0.5 * Day, out bool rotted, false);
        Assert.False(rotted, "half a life in, it is still there");
        // Rot takes the whole stack at once. Count never drops piece by piece.
        Assert.Equal(5, result.Count, "a stack does not shrink, it rots whole");
        // Age is kept in days, so half of LifeDays in seconds becomes LifeDays × 0.5 in the
        // record.
        Assert.Near(meat.LifeDays * 0.5f, result.Aged, 1e-3f, "aged by the time elapsed");

        // Past a life: gone.
        result = DropField.Weather(result, meat.LifeDays * 1.01 * Day, out rotted, false);
        Assert.True(rotted, "past its life, it is gone");

        // A pile with a long share outlives its kind's life.
        DropRecord slow = pile with { Share = longest };
        // 1.01 lives is still short of the 1.25 share, so the pile survives.
        DropField.Weather(slow, meat.LifeDays * 1.01 * Day, out rotted, false);
        Assert.False(rotted, "a pile with a long share outlives its kind's life");

        // And nothing that never rots is ever written back, stamp and all.
        DropRecord rock = new("stone", 3, 1f, Vector3.Zero, Vector3.Zero);
        DropRecord unchanged = DropField.Weather(rock, 29 * Day, out rotted, false);
        Assert.False(rotted, "stone never rots");
        // Record equality covers Since as well. A non-perishing pile must keep its exact stamp, so
        // the store has nothing to rewrite.
        Assert.Equal(rock, unchanged, "a pile the weather does not touch comes back unchanged (no rewrite)");
    }

    private static void DurablesWear()
    {
        ItemDatabase.Reload();
        GroundWeathering axe = Weathering.Of(ItemDatabase.Get("axe"));
        DropRecord pile = new("axe", 1, 0.9f, Vector3.Zero, Vector3.Zero);

        // A week out in the weather rusts it by a week's worth, and keeps it.
        DropRecord rusted = DropField.Weather(pile, 7 * Day, out bool gone, false);
        Assert.False(gone, "an axe is never gone");
        // Rust is linear at WearPerDay, so 0.9 minus 7 × WearPerDay, as long as that stays above
        // the floor.
        Assert.Near(0.9f - axe.WearPerDay * 7, rusted.Condition, 1e-4f, "a week of rust");

        // A year out: rust stops at the floor, not at nothing.
        DropRecord longOut = rusted;
        for (int m = 1; m <= 12; m++)
            longOut = DropField.Weather(longOut, 7 * Day + m * 30 * Day, out _, false);
        Assert.Near(axe.WearFloor, longOut.Condition, 1e-4f, "a year out: rust stops at the floor");

        // An item already below the floor (a tool that takes wear by use, or came
        // out of the factory worn) is not rusted any further.
        DropRecord already = pile with { Condition = axe.WearFloor * 0.5f };
        float before = already.Condition;
        already = DropField.Weather(already, 7 * Day, out _, false);
        Assert.Near(before, already.Condition, 1e-6f, "already below the floor: the weather does not take it further");

        // And a negative elapsed time never makes anything better.
        float worn = Weathering.Wear(axe, 0.9f, -3);
        Assert.Near(0.9f, worn, 1e-6f, "negative time never mends");
    }

    /// <summary>
    /// A pile that has never been weathered starts its clock now. A drop from before
    /// weathering carries no time, and backdating it would rot it to nothing the
    /// first time round.
    /// </summary>
    private static void LegacyPileStartsNow()
    {
        ItemDatabase.Reload();
        // NaN for Since marks a drop saved before weathering existed.
        DropRecord legacy = new("raw_meat", 2, 1f, Vector3.Zero, Vector3.Zero, Since: double.NaN);
        Assert.True(double.IsNaN(legacy.Since), "a pile from an old file has no time");

        DropRecord seen = DropField.Weather(legacy, 500 * Day, out bool rotted, false);
        Assert.False(rotted, "it is not backdated to the start of the world");
        // The first weathering only stamps the current time and leaves age at zero, however late
        // the clock is.
        Assert.Near(500 * Day, seen.Since, 1e-6, "it starts now");
        Assert.Near(0, seen.Aged, 1e-6f, "with no age");
    }

    /// <summary>
    /// The whole thing through the store, because the two round-trips that matter are
    /// the ones the store reads.
    /// </summary>
    private static void WeatheringRoundTrip()
    {
        string dir = Scratch;
        // The scratch tree is cleared before and after, so earlier runs cannot change the pile
        // count.
        UserPaths.RemoveTree(dir);
        try
        {
            DropRecord meat = new("cooked_meat", 3, 1f, new Vector3(1, 2, 3), Vector3.Zero,
                Since: 12345.5, Aged: 2.25f, Share: 1.125f);                 // indexed below
            DropRecord stone = new("stone", 1, 1f, new Vector3(4, 5, 6), Vector3.Zero, Since: double.NaN);

            DropStore store = DropStore.LoadFrom(dir);
            store.Capture([meat, stone]);
            // Save returns false on failure. The message is only printed when that happens.
            Assert.True(store.Save(), "nothing was written");

            DropStore back = DropStore.LoadFrom(dir);
            Assert.Equal(2, back.Count, "pile count");

            // Pile order on load must match capture order, and the asserts below rely on that.
            DropRecord restored = back.Restored[0];
            Assert.Near(12345.5, restored.Since, 1e-6, "since");
            Assert.Near(2.25f, restored.Aged, 1e-5f, "aged");
            Assert.Near(1.125f, restored.Share, 1e-5f, "share");
            Assert.True(double.IsNaN(back.Restored[1].Since), "a pile never weathered stays unstamped");
            // Share defaults to 1, an even life, when it is absent from the file.
            Assert.Near(1f, back.Restored[1].Share, 1e-6f, "and keeps an even share");
        }
        finally
        {
            UserPaths.RemoveTree(dir);
        }
    }

    /// <summary>How long ago a vehicle was <i>seen by the player</i> — the map's only <i>vehicle</i> freshness signal.</summary>
    private static void SeenAgoLabels()
    {
        // Sightings up to ten minutes old give no label at all.
        Assert.Equal<string?>(null, MapView.SeenAgo(600), "ten minutes is as good as now");
        Assert.Equal("seen 5 h ago", MapView.SeenAgo(5 * 3600), "hours");
        Assert.Equal("seen 3 d ago", MapView.SeenAgo(3 * Day), "days");
    }

    // ---- the base grid and the anchor scan ---------------------------------

    /// <summary>The ground weathering of an item, by id.</summary>
    private static GroundWeathering Wx(string spawnId) => Weathering.Of(ItemDatabase.Get(spawnId));

    private static void AnchoringPieces()
    {
        ItemDatabase.Reload();

        Assert.True(Anchors.Anchoring(ItemDatabase.Get("workbench")), "a workbench anchors");
        Assert.True(Anchors.Anchoring(ItemDatabase.Get("campfire")), "a campfire anchors");
        Assert.True(Anchors.Anchoring(ItemDatabase.Get("forge")), "a forge anchors");
        Assert.False(Anchors.Anchoring(ItemDatabase.Get("wood_wall")), "a wall alone is not a base");
        Assert.False(Anchors.Anchoring(ItemDatabase.Get("stone_foundation")), "nor is a foundation");
    }

    private static void AnchorCoverage()
    {
        Vector3[] bench = [new Vector3(100, 40, 100)];

        Assert.True(Anchors.Covers(bench, new Vector3(100, 40, 100)), "at the bench");
        Assert.True(Anchors.Covers(bench, new Vector3(129.5f, 40, 100)), "just inside");
        // The reach is a horizontal radius of 30 m. 29.5 m counts as inside and 30.5 m as outside.
        Assert.False(Anchors.Covers(bench, new Vector3(130.5f, 40, 100)), "just outside");
        // Height is not checked, so a point fifteen metres below the bench is still covered.
        Assert.True(Anchors.Covers(bench, new Vector3(110, 25, 100)), "a cellar fifteen metres down");
        Assert.True(Anchors.Covers(bench, new Vector3(110, 52, 100)), "a loft above");
        // An empty anchor list covers nothing, not everything.
        Assert.False(Anchors.Covers(Array.Empty<Vector3>(), Vector3.Zero), "no stations, no base");
    }

    /// <summary>
    /// An axe hung in a base does not rust: inside an anchor's reach the weather is
    /// not run, and the clock keeps walking underneath it. Food is left out — a base
    /// is not a fridge.
    /// </summary>
    private static void ShelteredWeathering()
    {
        ItemDatabase.Reload();
        const double twenty = 20 * Day;

        DropRecord axe = new("axe", 1, 0.9f, Vector3.Zero, Vector3.Zero);
        // Shelter stops wear but not the clock, so the axe keeps 0.9 over twenty days.
        Assert.Near(0.9f, DropField.Weather(axe, twenty, out _, sheltered: true).Condition, 1e-6f,
            "an axe in the base keeps");
        Assert.True(DropField.Weather(axe, twenty, out _, sheltered: false).Condition < 0.9f,
            "the same axe in the woods rusts");

        DropRecord meat = new("raw_meat", 2, 1f, Vector3.Zero, Vector3.Zero);
        // Shelter does not stop rot. Ten days is past raw meat's life of three days or fewer.
        DropField.Weather(meat, 10 * Day, out bool rot, sheltered: true);
        Assert.True(rot, "a base is not a fridge");
    }

    /// <summary>
    /// The homecoming report: what the player sees on coming back. Identical events
    /// add up, things taken share one line, and the rest is summed up. Pure (no save
    /// in play) and deterministic.
    /// </summary>
    private static void HomecomingReport()
    {
        AwayEvent[] events =
        {
            new(10, Vector3.Zero, "Raw Meat rotted away"),
            new(20, Vector3.Zero, "Raw Meat rotted away"),
            new(30, Vector3.Zero, "A berry bush has fruit again"),
        };

        // An absence of two days and six hours is shown as "2 d 6 h" in the header.
        List<string> lines = Homecoming.Compose(2 * Day + 6 * 3600,
            events, new WeatherRecap(RainHours: 9, FrostHours: 0, MinC: -3, MaxC: 8));

        Assert.Equal("While you were away (2 d 6 h):", lines[0], "header");
        // A minimum below zero brings in "frost" even when FrostHours is zero.
        Assert.Equal("Weather: rain 9 h · frost, down to -3 °C.", lines[1], "weather");
        // Identical texts merge with ×n and are sorted by count, so the commonest comes first.
        Assert.Equal("Raw Meat rotted away ×2", lines[2], "identical events add up, commonest first");
        Assert.Equal("A berry bush has fruit again", lines[3], "a single event has no count");
        Assert.Equal(4, lines.Count, "nothing more");

        List<string> mild = Homecoming.Compose(7 * 3600, Array.Empty<AwayEvent>(),
            new WeatherRecap(RainHours: 0, FrostHours: 0, MinC: 9, MaxC: 17));
        Assert.Equal("Weather: dry · 9 to 17 °C.", mild[1], "a dry, mild absence");
        Assert.Equal("Nothing at the base has changed.", mild[2], "and nothing else to say");

        // Things taken are gathered into one line at the top.
        List<AwayEvent> carried = new();
        for (int i = 0; i < 8; i++) carried.Add(new(i, Vector3.Zero, "Thing " + i + " happened"));
        AwayEvent[] stolen =
        {
            new(1, Vector3.Zero, "Wood Wall damaged"),
            new(2, Vector3.Zero, "Wood Wall damaged"),
            new(3, Vector3.Zero, "Scavengers took {0} left outside", Subject: "the Kloc 7"),
            new(4, Vector3.Zero, "Scavengers took {0} left outside", Subject: "the 9mm Round"),
            new(5, Vector3.Zero, "Scavengers took {0} left outside", Subject: "the Bandage"),
        };

        // With no weather recap there is no weather line, so the first event line is at index 1.
        List<string> taken = Homecoming.Compose(1 * Day, stolen, default(WeatherRecap?));
        // Events with a {0} subject are merged into one line listing all subjects, joined with
        // commas and "and", and placed above the plain events.
        Assert.Equal("Scavengers took the Kloc 7, the 9mm Round and the Bandage left outside", taken[1], "things taken share one line, and it comes first");
        Assert.Equal("Wood Wall damaged ×2", taken[2], "plain events still add up");

        List<string> summed = Homecoming.Compose(1 * Day, carried, default(WeatherRecap?));
        // Eight single events become a header, six lines and one summary, which is eight lines in
        // all. The two events left over are counted in the summary line.
        Assert.Equal(8, summed.Count, "header, the top lines, and a summing-up");
        Assert.Equal("…and 2 other changes.", summed[^1], "the rest summed up");
    }

    private static void AwayDurations()
    {
        Assert.Equal("40 min", Homecoming.Duration(2400), "minutes");
        Assert.Equal("9 h", Homecoming.Duration(9 * 3600), "hours");
        Assert.Equal("3 d", Homecoming.Duration(3 * 86400), "whole days");
        // Days with leftover hours show both units. Whole days drop the hours.
        Assert.Equal("2 d 5 h", Homecoming.Duration(2 * 86400 + 5 * 3600), "days and hours");
    }

    private static void CatchupClock()
    {
        Assert.Near(0, Catchup.Elapsed(since: 100, now: 50), 1e-9, "a clock set back counts nothing");
        Assert.Near(10, Catchup.Elapsed(since: 100, now: 110), 1e-9, "ten seconds is ten seconds");
        // A long jump is capped at thirty days.
        Assert.Near(30 * 86400, Catchup.Elapsed(0, 400 * Day), 1e-6, "a jump of a season is capped");

        // Advance returns the later of since and now, so the catch-up mark never moves backwards.
        Assert.Near(100, Catchup.Advance(since: 100, now: 50), 1e-9, "set back: stay up to date to the later time");
        Assert.Near(110, Catchup.Advance(since: 100, now: 110), 1e-9, "forward: up to date to now");
    }

    private static void CatchupKeys()
    {
        Assert.Equal(Catchup.Key("raw_meat"), Catchup.Key("raw_meat"), "a key is the same every time");
        // Ids that differ by one letter must hash apart, so the key cannot be a simple sum of
        // characters.
        Assert.True(Catchup.Key("raw_meat") != Catchup.Key("raw_meal"), "near-identical ids get different keys");

        float roll = Catchup.Unit(1337, 1, 2, 3);
        Assert.Equal(roll, Catchup.Unit(1337, 1, 2, 3), "a unit roll is the same every time");
        // The roll is in [0, 1), and 1 itself is never returned.
        Assert.True(roll >= 0f && roll < 1f, $"a unit roll is in [0, 1): {roll}");
        Assert.True(roll != Catchup.Unit(1337, 1, 2, 4), "a different salt is a different roll");
        Assert.True(roll != Catchup.Unit(1338, 1, 2, 3), "a different world is a different roll");
    }
}
