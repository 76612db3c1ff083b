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

/// <summary>Weathering, anchors, the homecoming report and catch-up.</summary>
public static class PersistenceTests
{
    /// <summary>
    /// Seconds in a day; every clock in these tests counts seconds.
    /// </summary>
    const double Day = 86400.0;
    static string Scratch => "user://saves/selftest/persistence";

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
        suite.Test("the map says how long ago a vehicle was seen",             SeenAgoLabels);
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
                suite.Test("destroyed seeded wrecks respawn after 2 days; wrecked placed vehicles decay after 5 unless anchored",                    VehicleWreckTimers);
        suite.Test("scavengers: one roll per noon, the same however the absence is split", ScavengerRolls);
        suite.Test("scavengers want guns before stone", ScavengerWorth);
        suite.Test("a road is exposed, the wilds much less", RoadExposure);
        suite.Test("one kill comes back on time; a shot-out herd trickles back slower", HuntedOutRecovers);
        suite.Test("a month's recovery at once equals a day at a time", RecoveryIsPathIndependent);
        suite.Test("explored ground goes stale after ten days, fully by thirty", MapGoesStale);
        suite.Test("the fog repaints only the layer a reveal touched, and ignores ground past the world edge",            FogPaintsByLayer);
        suite.Test("offline catch-up: off by default, scaled, capped, never backwards",                       OfflineCatchup);
        suite.Test("a thinned horde gathers its dead back, one per eight hours", HordeRegathers);
        suite.Test("broken boulders and deposits stay broken until they regrow", BreakLedgerLifetime);
        suite.Test("broken boulders and deposits survive a save and load", BreakLedgerRoundTrip);
        suite.Test("an awake animal is saved with its wake; calm and home again, it is forgotten",             AwakeAnimalsAreKept);
        suite.Test("a siege wave and a boss survive a save whole; the dead and the unkept do not",             ScriptedSpawnsAreKept);
        suite.Test("a siege under way survives a save and load", SiegeRoundTrip);
    }

    /// <summary>
    /// A fresh animal at its home with full health and herd 0; State is left at its default.
    /// </summary>
    static AnimalRecord Creature(string species, AnimalId id, Vector3 at) => new AnimalRecord
    {
        Id = id, Species = AnimalDatabase.Get(species), Home = at, Herd = 0,
        Position = at, Health = AnimalDatabase.Get(species).MaxHealth,
    };

    static void AwakeAnimalsAreKept()
    {
        string home = Scratch + "/animals-awake";
        // Removes the previous run's file so the counts below see only this run.
        DirAccess.RemoveAbsolute(home + "/animals.json");
        var wolf = Creature("wolf", AnimalId.Make(4, -3, 2), new Vector3(1030, 12, -700));
        wolf.State = AnimalState.Stalk; wolf.LastKnown = new Vector3(1040, 12.5f, -690); wolf.Fatigue = 0.4f;

        var store = AnimalStore.EmptyIn(home);
        store.Record(wolf);
        SelfTest.Assert.Equal(1, store.MovedCount, "a wolf mid-chase at home and unhurt is still written down");
        SelfTest.Assert.True(store.Save(), "the file is written");

        var back = AnimalStore.LoadFrom(home, 0);
        SelfTest.Assert.True(back.TryGet(wolf.Id, out var o), "the wolf came back");
        SelfTest.Assert.Equal(AnimalState.Stalk, o.Awake, "still hunting");
        SelfTest.Assert.Near(0.0f, (float)o.LastKnown.DistanceTo(wolf.LastKnown), 0.01f, "and knows where its quarry was");
        SelfTest.Assert.Near(0.4f, o.Fatigue, 0.0001f, "as winded as it was");

        // A wake still pending is saved as it was read, whatever `State` says meanwhile
        wolf.PendingWake = new SavedWake(AnimalState.Stalk, wolf.LastKnown);
        // Set after the pending wake, so the assertion shows that StateOf reads the wake and not
        // State.
        wolf.State = AnimalState.Alert;
        SelfTest.Assert.Equal(AnimalState.Stalk, AnimalStore.StateOf(wolf).Awake, "a wake still waiting for its quarry is saved as it was read");
        // Cleared so that the calm check below is judged on State alone.
        wolf.PendingWake = null;

        wolf.State = AnimalState.Wander;
        // `back` already holds the wolf from the file. Recording it calm, at home and unhurt drops
        // that entry, so the count falls to zero rather than staying at one.
        back.Record(wolf);
        SelfTest.Assert.Equal(0, back.MovedCount, "calm, home and whole: nothing to remember");

        var deer = Creature("deer", AnimalId.Make(4, -3, 3), new Vector3(1000, 12, -700));
        back.Record(deer);
        SelfTest.Assert.Equal(0, back.MovedCount, "a grazing deer at home costs nothing, as before");
    }

    static void ScriptedSpawnsAreKept()
    {
        string home = Scratch + "/animals-scripted";
        DirAccess.RemoveAbsolute(home + "/animals.json");

        var zombie = Creature("zombie", AnimalId.Make(-2, 5, 128), new Vector3(-400, 8, 1300));
        zombie.Persists = true;
        zombie.Health = zombie.Species.MaxHealth * 1.4f;
        zombie.State = AnimalState.Investigate;
        zombie.LastKnown = new Vector3(-380, 8, 1310);
        var boss = Creature("zombie", AnimalId.Make(-2, 5, 129), new Vector3(-410, 8, 1290));
        boss.Persists = true;
        boss.Toughness = 4.0f;
        boss.Health = boss.MaxHealth * 0.5f;
        boss.BossArchetype = WardenArchetype.Ironclad;
        boss.BossTier = 3;
        boss.BossPhase = 2;
        var dying = Creature("zombie", AnimalId.Make(-2, 5, 130), new Vector3(-405, 8, 1295));
        dying.Persists = true;

        var store = AnimalStore.EmptyIn(home);
        store.RecordScripted(zombie); store.RecordScripted(boss); store.RecordScripted(dying);
        // Recorded alive first, then again after dying. The second call must remove the entry the
        // first one made, leaving two of the three.
        dying.ApplyDamage(1e6f);
        store.RecordScripted(dying);
        SelfTest.Assert.Equal(2, store.ScriptedCount, "the one that died is not kept");
        SelfTest.Assert.True(store.Save(), "the file is written");

        var back = AnimalStore.LoadFrom(home, 0);
        var shed = new List<ScriptedAnimal>();
        // The ids were made in cell (-2, 5), and ScriptedIn fills the list passed with the kept
        // spawns of one cell.
        back.ScriptedIn(-2, 5, shed);
        SelfTest.Assert.Equal(2, shed.Count, "both come back to their cell");
        var elsewhere = new List<ScriptedAnimal>();
        back.ScriptedIn(-1, 5, elsewhere);
        SelfTest.Assert.Equal(0, elsewhere.Count, "and to no other");

        var z = shed.Single(r => r.Packed == zombie.Id.Packed);
        SelfTest.Assert.Near(zombie.Health, z.State.Health, 0.01f, "a siege zombie keeps the health above its species'");
        SelfTest.Assert.Equal(AnimalState.Investigate, z.State.Awake, "and is still coming to look");

        var b = shed.Single(r => r.Packed == boss.Id.Packed);
        SelfTest.Assert.Near(4.0f, b.Toughness, 0.0001f, "a boss stays a boss");
        SelfTest.Assert.Equal(WardenArchetype.Ironclad, b.Archetype, "of its kind");
        SelfTest.Assert.Equal(3, b.BossTier, "and tier");
        SelfTest.Assert.Equal(2, b.BossPhase, "in the phase it had reached");
        SelfTest.Assert.Near(boss.Health, b.State.Health, 0.01f, "half beaten");

        back.ForgetScripted(boss.Id);
        SelfTest.Assert.Equal(1, back.ScriptedCount, "taken out of the world, it is forgotten");
    }

    static void SiegeRoundTrip()
    {
        // SiegeState holds waves left, tier, wave timer and target, matching the fields read back
        // below.
        var state = new HordeDirector.SiegeState(3, 2, 17.5f, new Vector3(250, 30, -90));
        SelfTest.Assert.True(
            HordeDirector.TryReadSiege(HordeDirector.WriteSiege(state), out var back),
            "it reads back");
        SelfTest.Assert.Equal(3, back.WavesLeft, "the waves still to come");
        SelfTest.Assert.Equal(2, back.Tier, "at its tier");
        SelfTest.Assert.Near(17.5f, back.WaveTimer, 0.001f, "with the next wave as near as it was");
        SelfTest.Assert.True(back.At is { } at && at.DistanceTo(state.At!.Value) < 0.01f, "drawn to the same base");

        var from = state with { At = null };
        SelfTest.Assert.True(
            HordeDirector.TryReadSiege(HordeDirector.WriteSiege(from), out back) && back.At is null,
            "a siege called from the console was drawn to nowhere");

        var spent = state with { WavesLeft = 0 };
        // Zero waves left makes TryReadSiege fail, so a load never resumes an empty siege.
        SelfTest.Assert.False(HordeDirector.TryReadSiege(HordeDirector.WriteSiege(spent), out _),
            "a spent siege is not resumed");
    }

    static void BreakLedgerLifetime()
    {
        var ledger = new BreakLedger("unused.json", 172800);
        long cell = -30064771060L;

        ledger.Mark(cell, 0, 100);
        ledger.Mark(cell, 3, 200);
        // Piece n sets bit n, so pieces 0 and 3 give 0x1 | 0x8 = 0x9.
        SelfTest.Assert.Equal(0x1u | 0x8u, ledger.GoneOf(cell, 300), "both pieces off");
        SelfTest.Assert.Equal(0x9u, ledger.GoneOf(cell, 200 + 2 * 86400 - 1), "still off just before regrowth");
        // The 172800 s lifetime is two days, timed from piece 3's break at 200 and not from piece
        // 0's at 100.
        SelfTest.Assert.Equal(0u, ledger.GoneOf(cell, 200 + 2 * 86400), "the clock runs from the last break");
        // A clock reading earlier than the last break, as before the game clock is synced, never
        // counts as regrowth.
        SelfTest.Assert.Equal(0x1u | 0x8u, ledger.GoneOf(cell, 0), "a clock not yet synced keeps it broken");

        // Broken again since it grew back: the count starts over
        ledger.Mark(cell, 1, 200 + 3 * 86400);
        SelfTest.Assert.Equal(0x2u, ledger.GoneOf(cell, 200 + 3 * 86400), "a regrown cluster starts its mask over");

        // The last break was at 200 + 3 days and regrew two days later, so by 200 + 6 days the
        // record is gone.
        ledger.Prune(200 + 6 * 86400);
        SelfTest.Assert.Equal(0, ledger.Count, "a regrown record is pruned");

        // AllOf(n) sets the low n bits; 32 covers the mask's full width.
        SelfTest.Assert.Equal(0xffffffffu, BreakLedger.AllOf(32), "a full 32-piece mask");
        SelfTest.Assert.Equal(0x3fu, BreakLedger.AllOf(6), "a six-lump mask");
    }

    static void BreakLedgerRoundTrip()
    {
        string home = Scratch + "/breaks";
        long cell = -530239481507322L;
        // Without a TimeManager the test runs at time zero.
        double now = TimeManager.Instance?.TotalInGameSeconds ?? 0;

        var store = new BreakLedger("breaks.json", 3 * 86400);
        // Load reads whatever the last run left. The count of one below relies on this test ending
        // by saving the cell as expired.
        store.Load(home);
        store.Mark(cell, 17, now);
        store.Mark(cell, 2, now);
        store.Save();

        var back = new BreakLedger("breaks.json", 3 * 86400);
        back.Load(home);
        SelfTest.Assert.Equal(1, back.Count, "one cell came back");
        // Pieces 17 and 2 give bits 0x20000 and 0x4.
        SelfTest.Assert.Equal(0x20000u | 0x4u, back.GoneOf(cell, now), "the same pieces, on a 62-bit cell id");

        // Expired: not written back, and the load keeps nothing
        back.Set(cell, 0u, now - 4 * 86400);
        back.Save();
        var empty = new BreakLedger("breaks.json", 3 * 86400);
        empty.Load(home);
        SelfTest.Assert.Equal(0, empty.Count, "regrown records are not written back");
    }

    static void HordeRegathers()
    {
        double h = 8 * 3600.0;

        // Counted the moment they go, back during the night and not an hour before
        SelfTest.Assert.Equal(5, PressureField.LostAt(5, 100, 100), "just killed: all five missing");
        // LostAt(lost, killedAt, now) brings one back per whole eight hours since the kill. At
        // 8.08 h that gives 5 − 1 = 4.
        SelfTest.Assert.Equal(5, PressureField.LostAt(5, 0, h * 0.99), "not one back before eight hours");
        SelfTest.Assert.Equal(4, PressureField.LostAt(5, 0, h * 1.01), "one back after eight");

        // A whole night buys the whole horde back, and never more than it was
        SelfTest.Assert.Equal(0, PressureField.LostAt(5, 0, h * 40), "whole again in time, never more than whole");

        // The console clock set back: nothing extra is conjured
        SelfTest.Assert.Equal(5, PressureField.LostAt(5, 1000, 10), "a clock set back gives nothing back");
    }

    static void OfflineCatchup()
    {
        // Off by default: an absence is an absence
        SelfTest.Assert.Near(0.0, Catchup.OfflineAdvance(8 * 3600.0, 0.0f, 3.0f, 48), 1e-9, "off unless asked for");

        // Scaled, and a machine clock set back adds nothing
        SelfTest.Assert.Near(4.0 * 24 * 3600.0, Catchup.OfflineAdvance(8 * 3600.0, 0.25f, 30f, 48), 1e-6, "a night down at a quarter scale");
        // A month down is capped at three days
        SelfTest.Assert.Near(3.0 * 24 * 3600.0, Catchup.OfflineAdvance(0.5 * 24 * 3600.0 * 60, 1.0f, 3f, 48), 1e-6, "a month down is capped");
        // A negative real-time gap yields zero, never a negative advance.
        SelfTest.Assert.Near(0.0, Catchup.OfflineAdvance(-500.0, 1.0f, 3f, 48), 1e-9, "a machine clock set back adds nothing");
    }

    static void MapGoesStale()
    {
        // Nothing on the map stands for more than ten days
        SelfTest.Assert.Near(0f, MapFog.Staleness(0), 1e-6f, "fresh");
        // Staleness takes an age in seconds. It holds at zero up to ten days and then jumps,
        // rather than creeping up from zero.
        SelfTest.Assert.Near(0f, MapFog.Staleness(9.9 * Day), 1e-6f, "still fresh at nine days");
        SelfTest.Assert.True(MapFog.Staleness(10.1 * Day) >= 0.4f, "plainly stale just past ten");
        SelfTest.Assert.True(MapFog.Staleness(20 * Day) > MapFog.Staleness(12 * Day), "staler with time");
        SelfTest.Assert.Near(1f, MapFog.Staleness(30 * Day), 1e-4f, "as stale as it gets at thirty");
        SelfTest.Assert.Near(1f, MapFog.Staleness(300 * Day), 1e-4f, "and no staler");
    }

    static void FogPaintsByLayer()
    {
        // Re-sending the whole fog on every reveal would be costly, so a reveal paints one layer (1/25th) of the fog
        // and says which.
        var fog = new MapFog { Path = "user://no-such-fog.bin", Client = null, ExtentRadius = 20_000f };
        try
        {
            fog.RevealArea(new Vector2(100, 100), 64f);
            SelfTest.Assert.Equal(5, fog.FogLayers, "five layers a side");
            // TakeDirtyLayers returns how many layers were marked and clears them, so each check
            // sees only what came after the previous one. The first reveal sizes the fog, giving 5
            // × 5 = 25.
            SelfTest.Assert.True(fog.TakeDirtyLayers() == 25, "the first sizing paints every layer");
            fog.RevealArea(new Vector2(1000, 1000), 64f);
            SelfTest.Assert.Equal(1, fog.TakeDirtyLayers(), "a reveal re-uploads one layer, not the map");
            SelfTest.Assert.True(fog.IsRevealed(new Vector2(1000, 1000)), "revealed");
            // PaintedAt gives 0 for clear, 255 for fog and -1 outside the extent.
            SelfTest.Assert.Equal(0, fog.PaintedAt(new Vector2(1000, 1000)), "painted clear");
            SelfTest.Assert.Equal(255, fog.PaintedAt(new Vector2(5000, 5000)), "elsewhere still fog");
            // Nothing new to paint, nothing dirty
            fog.RevealArea(new Vector2(1000, 1000), 64f);
            SelfTest.Assert.Equal(0, fog.TakeDirtyLayers(), "nothing new, nothing uploaded");
            // Ground past the world edge records nothing and paints nothing
            fog.RevealArea(new Vector2(300_000, 0), 256f);
            SelfTest.Assert.False(fog.IsRevealed(new Vector2(300_000, 0)), "past the world edge is not recorded");
            SelfTest.Assert.Equal(0, fog.TakeDirtyLayers(), "and stretches nothing");
            SelfTest.Assert.Equal(-1, fog.PaintedAt(new Vector2(300_000, 0)), "outside the fog's extent");
        }
        finally
        {
            // MapFog is an engine object freed by hand; finally frees it even when an assertion
            // throws.
            fog.Free();
        }
    }

    static List<(int, Kill)> Herd(int count) => Enumerable.Range(0, count)
        .Select(i => (AnimalId.Make(3, -2, i).Packed, new Kill("deer", 0, AnimalStore.StretchFor(i + 1)))).ToList();
    static int BackBy(List<(int Id, Kill Kill)> herd, double day) =>
        herd.Count(m => AnimalStore.IsBack(m.Id, m.Kill, day));

    static void HuntedOutRecovers()
    {
        AnimalDatabase.Reload();
        float window = AnimalDatabase.Get("deer").RespawnDays;

        SelfTest.Assert.Near(1.0f, AnimalStore.StretchFor(1), 1e-6f, "the first one shot comes back on its species' window");
        SelfTest.Assert.Near(3.0f, AnimalStore.StretchFor(20), 1e-6f, "never more than the cap");

        var lone = Herd(1);
        // A lone deer's share lies between 0.75 and 1.25 of the window, so 0.74 is too early and
        // 1.26 is late enough for any share.
        SelfTest.Assert.Equal(0, BackBy(lone, window * 0.74), "not back before the shortest share");
        SelfTest.Assert.Equal(1, BackBy(lone, window * 1.26), "back by the longest share");

        // A herd shot out together does not peg a lone deer when it recovers
        var herd = Herd(6);
        SelfTest.Assert.True(BackBy(herd, window * 1.26) < 6,
            $"a shot-out herd is not all back when a lone deer would be: {BackBy(herd, window * 1.26)}/6");
        // No stretch passes 3 and no share passes 1.25, so 3 × 1.26 windows outlasts the longest
        // wait of 3.75.
        SelfTest.Assert.Equal(6, BackBy(herd, window * 3 * 1.26), "but all are back in the end");

        // Sampled finely over the whole recovery, the count passes through several values
        var after = new HashSet<int>();
        for (double day = 0; day < window * 4; day += 0.05) after.Add(BackBy(herd, day));
        SelfTest.Assert.True(after.Count >= 5, $"they trickle back rather than all at once: {after.Count} distinct counts");
    }

    static void RecoveryIsPathIndependent()
    {
        AnimalDatabase.Reload();
        // The count is a function of the day, not of how each day was asked for: a month at once equals a day at a time
        var herd = Herd(8);
        var ever = new List<(int, Kill)>(herd);
        for (int day = 1; day <= 20; day++)
        {
            // This removes each deer on the first day it counts as back and then compares with a
            // fresh count. The two agree only if a deer that is back stays back on every later
            // day.
            ever.RemoveAll(m => AnimalStore.IsBack(m.Item1, m.Item2, day));   // never called twice for one kill
            SelfTest.Assert.Equal(herd.Count - ever.Count, BackBy(herd, day), $"day {day}: asking once and asking daily agree");
        }
    }

    static void VehiclesWeather()
    {
        // Left in the open: the propellant seeps away over its life, the body rusts down to a floor
        var (fuel, health) = VehicleField.Weathered(100f, 1f, 40);
        // 100 × e^-1 ≈ 36.8, so forty days is one full life of the tank. Health going from 1 to
        // 0.6 over those days is 0.01 a day.
        SelfTest.Assert.Near(100f * Mathf.Exp(-1f), fuel, 1e-3f, "a tank falls to 1/e in its life");
        SelfTest.Assert.Near(0.6f, health, 1e-4f, "rust by the day");

        // Closed form: twelve days in one step is twelve days one at a time
        var (f7, h7) = VehicleField.Weathered(80f, 0.9f, 12);
        var f1 = 80f; var hh = 0.9f;
        for (int i = 0; i < 12; i++)
        {
            var step = VehicleField.Weathered(f1, hh, 1);
            f1 = step.Fuel; hh = step.Health;
        }
        SelfTest.Assert.Near(f7, f1, 1e-3f, "fuel: twelve days at once equals one at a time");
        SelfTest.Assert.Near(h7, hh, 1e-4f, "health: the same");

        // Rust stops at the floor, and a wreck is not made worse by the weather
        SelfTest.Assert.Near(0.5f, VehicleField.Weathered(10f, 0.9f, 1000).Health, 1e-6f, "never rusts past the floor");
        // Health already below 0.5 is left where it is, and time never raises it to the floor.
        SelfTest.Assert.Near(0.3f, VehicleField.Weathered(10f, 0.3f, 50).Health, 1e-6f, "a crash below the floor is not made worse by time");
    }

    static void VehicleSinceRoundTrip()
    {
        var rec = new VehicleRecord
        {
            Id = 4611686018427387911L, SpecId = "mule4",
            Since = 98765.5, WreckedSince = 54321.25,
        };
        var back = VehicleRecord.FromJson(rec.ToJson());
        SelfTest.Assert.Near(98765.5, back.Since, 1e-6, "since survives JSON");
        SelfTest.Assert.Near(54321.25, back.WreckedSince, 1e-6, "wrecked_since survives JSON");

        var bare = VehicleRecord.FromJson(new VehicleRecord { Id = 4611686018427387912L, SpecId = "mule4" }.ToJson());
        SelfTest.Assert.True(double.IsNaN(bare.Since), "an unstamped record stays unstamped");
        SelfTest.Assert.True(double.IsNaN(bare.WreckedSince), "an unstamped wrecked_since stays unstamped");
    }

    static void VehicleWreckTimers()
    {
        // Seeded wrecks respawn after two days.
        SelfTest.Assert.False(VehicleField.ShouldRespawnWreck(100, 100 + 1.99 * Day), "seeded wreck must not respawn before 2 days");
        // Respawn falls due exactly two days after the first time, and the boundary counts.
        SelfTest.Assert.True (VehicleField.ShouldRespawnWreck(100, 100 + 2.00 * Day), "seeded wreck respawns at 2 days");

        // Seeded compose/props never decay regardless of WreckedSince.
        SelfTest.Assert.False(VehicleField.ShouldDecayWrecked(true, 0, false, 0, 10 * Day), "seeded wrecks do not decay");

        // Any repair means the player already touched it; schedule nothing.
        SelfTest.Assert.False(VehicleField.ShouldDecayWrecked(false, 1, false, 0, 10 * Day), "repaired vehicles do not decay");

        // Within an anchor it must survive.
        SelfTest.Assert.False(VehicleField.ShouldDecayWrecked(false, 0, true, 0, 10 * Day), "base anchors protect wrecked vehicles");

        // Placed + wrecked + unrepaired + not anchored: vanishes after 5 days.
        SelfTest.Assert.False(VehicleField.ShouldDecayWrecked(false, 0, false, 100, 100 + 4.99 * Day), "wrecked placed vehicle must not decay before 5 days");
        // Decay falls due exactly five days after the fourth argument, and the boundary counts.
        SelfTest.Assert.True (VehicleField.ShouldDecayWrecked(false, 0, false, 100, 100 + 5.00 * Day), "wrecked placed vehicle decays at 5 days");
    }

    static void ScavengerRolls()
    {
        // The key comes from the item id and the pile's position, so the same pile always rolls
        // the same.
        uint a = Scavengers.KeyOf("kloc7", new Vector3(120, 5, -40));
        float chance = 0.15f;

        // One roll per in-game noon of the absence, keyed to the instance: the same day gives the same answer.
        var once = Scavengers.TakenOn(1337, a, 0, 30 * Day, chance);
        SelfTest.Assert.Equal(once, Scavengers.TakenOn(1337, a, 0, 30 * Day, chance), "the same absence, the same outcome");

        // A month split into chunks: one long absence and three short ones agree.
        double? split = Scavengers.TakenOn(1337, a, 0, Day * 10.3, chance) ?? Scavengers.TakenOn(1337, a, Day * 10.3, Day * 21.7, chance)
                     ?? Scavengers.TakenOn(1337, a, Day * 21.7, Day * 30, chance);
        SelfTest.Assert.Equal(once, split, "one long absence and three short ones agree on the day");

        // Safe where nobody goes, and nothing happens with no time
        SelfTest.Assert.Equal<double?>(null, Scavengers.TakenOn(1337, a, 0, 30 * Day, 0f), "nothing is taken where nobody goes");
        // An empty span makes no roll, even at certain odds.
        SelfTest.Assert.Equal<double?>(null, Scavengers.TakenOn(1337, a, 5 * Day, 5 * Day, 1f), "no time, no theft");

        // A certain thief comes within the first day
        var soon = Scavengers.TakenOn(1337, a, 0, 2 * Day, 1f);
        SelfTest.Assert.True(soon is > 0 and <= Day, "a certain thief comes on the first noon");

        // The chance is the hazard of being lost in a day
        int over = 0;
        for (uint pile = 0; pile < 2000; pile++)
        {
            if (Scavengers.TakenOn(1337, pile, 0, Day, 0.25f) is not null) over++;
        }
        // 2000 piles at 0.25 should lose about 500; the band from 400 to 600 leaves room for the
        // draw.
        SelfTest.Assert.True(over > 400 && over < 600, $"a quarter-a-day chance takes about a quarter in a day: {over}/2000");
    }

    static void ScavengerWorth()
    {
        ItemDatabase.Reload();
        // The things people carry off, not the ground: weapons before stores, medicine before food, mined off
        SelfTest.Assert.True(WorthOf("kloc7") > WorthOf("wood_log"), "a pistol over a log");
        SelfTest.Assert.True(WorthOf("bandage") > WorthOf("cooked_meat"), "medicine over food");
        // Stone's worth is exactly zero, not just low.
        SelfTest.Assert.Near(0f, WorthOf("stone"), 1e-6f, "nobody carries off stone");
    }

    static void RoadExposure()
    {
        var field = new TerrainField(new WorldSeed(1337), WorldPreset.Resolve("archipelago"), true, true);
        // The preset may generate no roads; then there is nothing to measure and the test ends.
        if (field.Civil.Roads.Count == 0) return;
        var r = field.Civil.Roads[0].Nodes[field.Civil.Roads[0].Nodes.Length / 2];
        // The middle node of the first road lies on it, so exposure there is 1. The 0.15 is the
        // reading far from any road.
        SelfTest.Assert.Near(1f, Scavengers.Measure(field, new Vector3(r.X, 0, r.Z)), 1e-3f, "on the road");
        SelfTest.Assert.Near(0.15f, Scavengers.Measure(field, new Vector3(90_000, 0, 90_000)), 1e-4f, "far out to sea");
    }

    static Road StraightRoad()
    {
        // A straight 1000 m gravel road along +x at z = 0, so the arc length and the position are the same number
        var nodes = new RoadNode[11];
        // RoadNode's first and last values are both i × 100, so position and arc length match.
        for (int i = 0; i <= 10; i++) nodes[i] = new RoadNode(i * 100f, 0f, 0f, i * 100f);
        return new Road(0, RoadClass.Gravel, nodes, 0, 1, -1);
    }

    static void HordesWalkTheirRoads()
    {
        var roads = new[] { StraightRoad(), StraightRoad(), StraightRoad(), StraightRoad(), StraightRoad() };
        var a = RoamingHordes.Of(1337, roads);
        SelfTest.Assert.True(a.Count >= 1 && a.Count <= 6, $"a sane number of hordes: {a.Count}");
        // The hordes are compared by their string form; the same seed and roads must give the same
        // list.
        SelfTest.Assert.Equal(string.Join(";", a), string.Join(";", RoamingHordes.Of(1337, roads)), "the same seed, the same hordes");

        // One at a known phase on a road 1000 m long, eight hours there: 0 -> 1000 -> 0, repeated forever in closed form
        var b = new RoamingHorde(0, 0, 0f, 10);
        var t0 = RoamingHordes.PositionOf(b, roads, 0);
        SelfTest.Assert.Near(0.0, t0.X, 1e-3f, "starts at its phase");
        // 28800 s is eight hours, one leg. At 1.5 legs the horde is half way back, at 500 m.
        double end = 28800.0;
        SelfTest.Assert.Near(1000.0, RoamingHordes.PositionOf(b, roads, end).X, 0.5, "reaches the far end");
        SelfTest.Assert.Near(500.0, RoamingHordes.PositionOf(b, roads, end * 1.5).X, 0.5, "and turns back");
        SelfTest.Assert.Near(0.0, RoamingHordes.PositionOf(b, roads, end * 2).X, 0.5, "home again");
        // It never leaves its road, wherever the walk comes out
        for (double t = 0; t < Day * 3; t += Day / 7.3)
        {
            var p = RoamingHordes.PositionOf(b, roads, t);
            // The road lies on z = 0, so any drift off it shows as a non-zero Y.
            SelfTest.Assert.True(p.X >= -1e-2f && p.X <= 1000 + 1e-2f && Mathf.Abs(p.Y) < 1e-2f, $"never leaves its road: {p}");
        }
    }

    static void HordeWeight()
    {
        var roads = new[] { StraightRoad() };
        // One parked on the road at x = 500, at no particular time: full weight on top of it, half at 200 m, none past 400
        var hordes = new[] { new RoamingHorde(0, 0, 500f, 10) };
        // The falloff is linear, 2.5 × (1 − d / 400): 200 m off gives 1.25, and 401 m gives
        // nothing.
        SelfTest.Assert.Near(2.5f, RoamingHordes.WeightAt(hordes, roads, new Vector2(500, 0), 0, null), 1e-3f, "full weight on top of it");
        float halfway = RoamingHordes.WeightAt(hordes, roads, new Vector2(500, 200), 0, null);
        SelfTest.Assert.Near(1.25f, halfway, 1e-3f, "half way out, half the weight");
        SelfTest.Assert.Near(0f, RoamingHordes.WeightAt(hordes, roads, new Vector2(500, 401), 0, null), 1e-6f, "nothing past its reach");
    }

    static void DisturbanceDecays()
    {
        SelfTest.Assert.Near(1f, PressureField.Decayed(1f, 0), 1e-6f, "nothing elapsed");
        // The time constant is two days, so 2 days gives e^-1 ≈ 0.368.
        SelfTest.Assert.Near(Mathf.Exp(-1f), PressureField.Decayed(1f, 2.0 * Day), 1e-5f, "one time constant");
        SelfTest.Assert.Near(1f, PressureField.Decayed(1f, -Day), 1e-6f, "a clock set back does not grow it");
        // Closed form: an absence is one step, and a day at a time reaches the same place
        float stepped = PressureField.Decayed(PressureField.Decayed(PressureField.Decayed(2f, Day), Day), Day);
        // Exponential decay composes, so three one-day steps equal one three-day step.
        SelfTest.Assert.Near(PressureField.Decayed(2f, 3.0 * Day), stepped, 1e-5f, "three days at once equals a day at a time");
    }

    static void NightFactorCurve()
    {
        // Midnight is the peak, noon the trough; the cycle matches the world
        SelfTest.Assert.Near(0.8f, PressureField.NightFactor(12 * 3600), 1e-4f, "noon");
        SelfTest.Assert.Near(1.5f, PressureField.NightFactor(0), 1e-4f, "midnight");
        // 123 h is 3 h plus five whole days.
        SelfTest.Assert.Near(PressureField.NightFactor(3 * 3600), PressureField.NightFactor(123 * 3600), 1e-4f, "the same hour on another day");
        SelfTest.Assert.True(PressureField.NightFactor(22 * 3600) > PressureField.NightFactor(18 * 3600), "late evening over early");
    }

    static void SettlementBaseline()
    {
        static Settlement Town(SettlementKind kind, float x, float z) =>
            new(0, kind, x, z, 150f, 0f, 0f, 0f, 0.5f, 1, "Test");
        var towns = new[] { Town(SettlementKind.City, 0, 0), Town(SettlementKind.Village, 3000, 0) };

        SelfTest.Assert.Near(2.5f, PressureField.Baseline(towns, 50, 0), 1e-4f, "in the city");
        SelfTest.Assert.Near(1.6f, PressureField.Baseline(towns, 3000, 100), 1e-4f, "in the village");
        SelfTest.Assert.Near(0.6f, PressureField.Baseline(towns, 1500, 1500), 1e-4f, "out in the wilds");
        // Between the two it is the louder reading of the two, so the fringe of the city is still a city
        float fringe = PressureField.Baseline(towns, 325, 0);
        SelfTest.Assert.True(fringe < 2.5f && fringe > 0.6f, $"the city's fringe fades: {fringe}");

        // Combined: a player's result is capped above and floored below
        SelfTest.Assert.Near(5f, PressureField.Combine(3.0f, 1.5f, 4.0f, 0), 1e-4f, "capped above");
        SelfTest.Assert.Near(0.3f, PressureField.Combine(0.1f, 0.8f, 0f, 0), 1e-4f, "floored below");
    }

    static void PressureReshapesUndead()
    {
        // Species.Pressured marks the undead, the only kind that pressure reshapes.
        int Undead(List<AnimalRecord> records) => records.Count(r => r.Species.Pressured);
        string Living(List<AnimalRecord> records) => string.Join(";",
            records.Where(r => !r.Species.Pressured).Select(r => $"{r.Id.Packed}@{r.Home.X:0.0},{r.Home.Z:0.0}"));

        var seed = new WorldSeed(1337);
        var surface = new TerrainSurface(
            new TerrainField(seed, WorldPreset.Resolve("archipelago"), true, true), new TerrainOverlay());
        int animalSeed = RangeCells.SeedFor(seed);

        List<AnimalRecord> Roll(float pressure)
        {
            var records = new List<AnimalRecord>();
            for (int cz = -4; cz <= 4; cz++)
            for (int cx = -4; cx <= 4; cx++)
                RangeCells.Realise(surface, animalSeed, cx, cz, records, pressure);
            return records;
        }

        // Realised with the same call Roll(1.0f) makes, so the first comparison below checks two
        // runs of it against each other.
        var baseline = new List<AnimalRecord>();
        for (int cz = -4; cz <= 4; cz++)
        for (int cx = -4; cx <= 4; cx++)
            RangeCells.Realise(surface, animalSeed, cx, cz, baseline, 1f);

        var calm = Roll(1.0f);
        var quiet = Roll(0.3f);
        var drawn = Roll(3.0f);

        // The seed's world is the world at pressure 1, exactly: existing bases see nothing change
        SelfTest.Assert.Equal(baseline.Count, calm.Count, "pressure 1 is exactly the seed's world");
        SelfTest.Assert.True(Undead(baseline) > 0, "the test patch has undead to reshape");
        SelfTest.Assert.True(Undead(quiet) < Undead(baseline), $"a quiet patch has fewer: {Undead(quiet)} < {Undead(baseline)}");
        SelfTest.Assert.True(Undead(drawn) > Undead(baseline), $"a drawn-in patch has more: {Undead(drawn)} > {Undead(baseline)}");

        // Every other species keeps its place; pressure only reshapes the undead
        SelfTest.Assert.Equal(Living(baseline), Living(quiet), "the living are untouched by a quiet patch");
        SelfTest.Assert.Equal(Living(baseline), Living(drawn), "the living are untouched by a drawn-in patch");

        // More is drawn in around the seed zombies, not in place of them, and no two animals share an id
        var drawnIds = drawn.Where(r => r.Species.Pressured).Select(r => r.Id.Packed).ToHashSet();
        // Extra undead get fresh ids instead of taking the seed zombies' ids.
        SelfTest.Assert.True(baseline.Where(r => r.Species.Pressured).Select(r => r.Id.Packed).ToHashSet().IsSubsetOf(drawnIds),
            "every seed zombie is still there, under its own id, when more are drawn in");
        SelfTest.Assert.Equal(drawn.Count, drawn.Select(r => r.Id.Packed).Distinct().Count(), "no two animals share an id");
    }

    static void SiegeOdds()
    {
        // Nothing in the quiet; none at the threshold; rising with the pressure; never guaranteed
        SelfTest.Assert.Near(0f, HordeDirector.SiegeChance(1.0f), 1e-6f, "a quiet base is left alone");
        // The chance is zero up to and including 1.5.
        SelfTest.Assert.Near(0f, HordeDirector.SiegeChance(1.5f), 1e-6f, "nothing at the threshold");
        SelfTest.Assert.True(HordeDirector.SiegeChance(2.0f) > 0, "a busy base may be visited");
        SelfTest.Assert.Near(0.7f, HordeDirector.SiegeChance(5.0f), 1e-6f, "never certain");
        SelfTest.Assert.True(HordeDirector.SiegeWaves(3.0f, 1) > HordeDirector.SiegeWaves(1.3f, 1),
            "a worse night brings more waves");

        // One roll a night per base: the same night and base always answer the same way
        var at = new Vector3(120.4f, 30, -88.6f);
        // NightRoll depends only on the seed, the base position and the night number, so reloading
        // on the same night cannot reroll.
        SelfTest.Assert.Equal(HordeDirector.NightRoll(1337, at, 12), HordeDirector.NightRoll(1337, at, 12), "one night, one roll");
        SelfTest.Assert.True(HordeDirector.NightRoll(1337, at, 12) != HordeDirector.NightRoll(1337, at, 13), "the next night is its own");
    }

    static void AnchoringPieces()
    {
        ItemDatabase.Reload();
        SelfTest.Assert.True(Anchors.Anchoring(ItemDatabase.Get("workbench")), "a workbench anchors");
        SelfTest.Assert.True(Anchors.Anchoring(ItemDatabase.Get("campfire")), "a campfire anchors");
        SelfTest.Assert.True(Anchors.Anchoring(ItemDatabase.Get("forge")), "a forge anchors");
        SelfTest.Assert.False(Anchors.Anchoring(ItemDatabase.Get("wood_wall")), "a wall alone is not a base");
        SelfTest.Assert.False(Anchors.Anchoring(ItemDatabase.Get("stone_foundation")), "nor is a foundation");
    }

    static void AnchorCoverage()
    {
        var anchors = new[] { new Vector3(100, 40, 100) };
        // A circle on the ground, with headroom above and below
        SelfTest.Assert.True(Anchors.Covers(anchors, new Vector3(100, 40, 100)), "at the bench");
        // The ground radius is 30 m: 29.5 is inside, 30.5 outside.
        SelfTest.Assert.True(Anchors.Covers(anchors, new Vector3(129.5f, 40, 100)), "just inside");
        SelfTest.Assert.False(Anchors.Covers(anchors, new Vector3(130.5f, 40, 100)), "just outside");
        SelfTest.Assert.True(Anchors.Covers(anchors, new Vector3(110, 25, 100)), "a cellar fifteen metres down");
        SelfTest.Assert.True(Anchors.Covers(anchors, new Vector3(110, 52, 100)), "a loft above");
        // No stations, no base
        SelfTest.Assert.False(Anchors.Covers(Array.Empty<Vector3>(), Vector3.Zero), "no stations, no base");
    }

    static void ShelteredWeathering()
    {
        ItemDatabase.Reload();
        var axe = new DropRecord("axe", 1, 0.9f, Vector3.Zero, Vector3.Zero, -1, FireMode.Single, 0, 0, 1);
        // Inside a base, rust is held off; out in the open, it goes as before
        SelfTest.Assert.Near(0.9f, DropField.Weather(axe, 20 * Day, out _, sheltered: true).Condition, 1e-6f, "an axe in the base keeps");
        SelfTest.Assert.True(DropField.Weather(axe, 20 * Day, out _, sheltered: false).Condition < 0.9f, "the same axe in the woods rusts");
        // Food still spoils inside a base: a base is not a fridge
        DropField.Weather(new DropRecord("raw_meat", 2, 1f, Vector3.Zero, Vector3.Zero, -1, FireMode.Single, 0, 0, 1), 10 * Day, out bool rotted, sheltered: true);
        SelfTest.Assert.True(rotted, "a base is not a fridge");
    }

    static void HomecomingReport()
    {
        var events = new[]
        {
            new AwayEvent(10, Vector3.Zero, "Raw Meat rotted away"),
            new AwayEvent(20, Vector3.Zero, "Raw Meat rotted away"),     // identical twins: each kind is one line
            new AwayEvent(30, Vector3.Zero, "A berry bush has fruit again"),
        };
        var lines = Homecoming.Compose((2 * Day) + (6 * 3600), events,
            new WeatherRecap(9, 0, -3, 8));
        SelfTest.Assert.Equal("While you were away (2 d 6 h):", lines[0], "header");
        SelfTest.Assert.Equal("Weather: rain 9 h · frost, down to -3 °C.", lines[1], "weather");
        SelfTest.Assert.Equal("Raw Meat rotted away ×2", lines[2], "identical events add up, commonest first");
        SelfTest.Assert.Equal("A berry bush has fruit again", lines[3], "a single event has no count");
        SelfTest.Assert.Equal(4, lines.Count, "nothing more");

        var quiet = Homecoming.Compose(25_200, Array.Empty<AwayEvent>(),
            new WeatherRecap(0, 0, 9, 17));
        SelfTest.Assert.Equal("Weather: dry · 9 to 17 °C.", quiet[1], "a dry, mild absence");
        SelfTest.Assert.Equal("Nothing at the base has changed.", quiet[2], "and nothing else to say");

        // Many different lines: the first are shown and the rest summed up
        var many = new List<AwayEvent>();
        for (int i = 0; i < 8; i++) many.Add(new AwayEvent(i, Vector3.Zero, $"Thing {i} happened"));
        // No recap is given, so there is no weather line. The header, six event lines and the
        // summing-up make eight, with 8 − 6 = 2 left over.
        var capped = Homecoming.Compose(Day, many);
        SelfTest.Assert.Equal(8, capped.Count, "header, the top lines, and a summing-up");
        SelfTest.Assert.Equal("…and 2 other changes.", capped[^1], "the rest summed up");

        // What was taken is one line and it comes first
        var taken = new[]
        {
            new AwayEvent(1, Vector3.Zero, "Wood Wall damaged"),
            new AwayEvent(2, Vector3.Zero, "Wood Wall damaged"),
            new AwayEvent(3, Vector3.Zero, "Scavengers took {0} left outside", 1, "the Kloc 7"),
            new AwayEvent(4, Vector3.Zero, "Scavengers took {0} left outside", 1, "the 9mm Round"),
            new AwayEvent(5, Vector3.Zero, "Scavengers took {0} left outside", 1, "the Bandage"),
        };
        // No recap here either, so lines[1] is the first event line.
        var withTheft = Homecoming.Compose(Day, taken);
        // Theft events carry a format and item names. The names are joined with commas and a final
        // "and" into one line, placed ahead of the commoner wall events.
        SelfTest.Assert.Equal("Scavengers took the Kloc 7, the 9mm Round and the Bandage left outside", withTheft[1], "things taken share one line, and it comes first");
        SelfTest.Assert.Equal("Wood Wall damaged ×2", withTheft[2], "plain events still add up");
    }

    static void AwayDurations()
    {
        // Under an hour shows minutes, under a day shows hours, and beyond that days, with hours
        // only when the days are not whole.
        SelfTest.Assert.Equal("40 min", Homecoming.Duration(2400), "minutes");
        SelfTest.Assert.Equal("9 h", Homecoming.Duration(32400), "hours");
        SelfTest.Assert.Equal("3 d", Homecoming.Duration(259200), "whole days");
        SelfTest.Assert.Equal("2 d 5 h", Homecoming.Duration((2 * Day) + (5 * 3600)), "days and hours");
    }

    static void CatchupClock()
    {
        // A clock that went back counts as nothing, and is adopted as-is
        SelfTest.Assert.Near(0, Catchup.Elapsed(100, 50), 1e-9, "a clock set back counts nothing");
        SelfTest.Assert.Near(10, Catchup.Elapsed(100, 110), 1e-9, "ten seconds is ten seconds");
        SelfTest.Assert.Near(30 * Day, Catchup.Elapsed(0, 400 * Day), 1e-6, "a jump of a season is capped");
        // Advance keeps the later of the two times, so a clock set back never rewinds the last
        // catch-up.
        SelfTest.Assert.Near(100, Catchup.Advance(100, 50), 1e-9, "set back: stay up to date to the later time");
        SelfTest.Assert.Near(110, Catchup.Advance(100, 110), 1e-9, "forward: up to date to now");
    }

    static void CatchupKeys()
    {
        // Stable across runs, and near-identical ids do not share one
        SelfTest.Assert.Equal(Catchup.Key("raw_meat"), Catchup.Key("raw_meat"), "a key is the same every time");
        SelfTest.Assert.True(Catchup.Key("raw_meat") != Catchup.Key("raw_meal"), "near-identical ids get different keys");
        // Unit gives a repeatable draw in [0, 1); changing the seed or the last value changes it.
        var a = Catchup.Unit(1337, 1, 2, 3);
        SelfTest.Assert.Equal(a, Catchup.Unit(1337, 1, 2, 3), "a unit roll is the same every time");
        SelfTest.Assert.True(a >= 0 && a < 1, $"a unit roll is in [0, 1): {a}");
        SelfTest.Assert.True(a != Catchup.Unit(1337, 1, 2, 4), "a different salt is a different roll");
        SelfTest.Assert.True(a != Catchup.Unit(1338, 1, 2, 3), "a different world is a different roll");
    }

    static void KindsWeather()
    {
        ItemDatabase.Reload();
        // Food goes off
        SelfTest.Assert.True(WeatheringOf("raw_meat").Perishes && WeatheringOf("raw_meat").LifeDays <= 3, "raw meat goes off within days");
        SelfTest.Assert.True(WeatheringOf("cooked_meat").LifeDays > WeatheringOf("raw_meat").LifeDays, "cooked meat keeps longer than raw");
        // ...and only food: tins, bottles and medicine are preserved to keep
        SelfTest.Assert.False(WeatheringOf("canned_beans").Perishes, "a tin of beans does not rot");
        SelfTest.Assert.False(WeatheringOf("water_bottle").Perishes, "a sealed bottle does not rot");
        SelfTest.Assert.False(WeatheringOf("bandage").Perishes, "medical supplies do not rot");
        // Natural stock wears away, worked wood lasts longer
        SelfTest.Assert.True(WeatheringOf("plant_fibre").Perishes && WeatheringOf("plant_fibre").LifeDays > WeatheringOf("cooked_meat").LifeDays,
            "fibre outlasts food");
        SelfTest.Assert.True(WeatheringOf("wood_log").LifeDays > WeatheringOf("plant_fibre").LifeDays, "a log outlasts fibre");
        // Minerals and the rest do not wander off
        SelfTest.Assert.False(WeatheringOf("stone").Perishes, "stone lasts");
        SelfTest.Assert.False(WeatheringOf("scrap_metal").Perishes, "metal stock lasts");
        SelfTest.Assert.False(WeatheringOf("pistol_ammo").Perishes, "ammunition lasts");
        // Kit rusts, and never leaves the ground
        var axe = WeatheringOf("axe");
        SelfTest.Assert.False(axe.Perishes, "a tool is never gone");
        SelfTest.Assert.True(axe.WearPerDay > 0 && axe.WearFloor > 0, "a tool rusts, down to a floor");
    }

    /// <summary>
    /// An item file stays the single authoritative source: a value it states overrules the kind, and an absent field
    /// still falls back to it. The production data is deliberately left untouched, so the rule given is a throwaway.
    /// </summary>
    static void FileOverrulesKind()
    {
        var dict = new Godot.Collections.Dictionary
        {
            ["id"] = "test_cheese", ["category"] = "consumable",
            ["tags"] = new Godot.Collections.Array { "food" },          // food: five days
            ["ground_life_days"] = 40.0,
        };
        SelfTest.Assert.Near(40f, Weathering.Of(ItemDefinition.FromDictionary(dict, "test_cheese")).LifeDays, 1e-4f,
            "ground_life_days overrules food's five");
        dict["ground_life_days"] = 0.0;                                   // 0 means never, here as in the file
        SelfTest.Assert.False(Weathering.Of(ItemDefinition.FromDictionary(dict, "test_cheese")).Perishes, "0 means never");
    }

    static void PerishablesRot()
    {
        ItemDatabase.Reload();
        var meat = Weathering.Of(ItemDatabase.Get("raw_meat"));

        // Slabs are not all made on the same day: a share, centred on one, stretches the life a little
        SelfTest.Assert.Near(0.75f, Weathering.LifeShare(0f), 1e-4f, "the shortest share");
        SelfTest.Assert.True(Weathering.LifeShare(0.999f) is < 1.2501f and > 1f, "the longest share");

        var pile = new DropRecord("raw_meat", 5, 1f, Vector3.Zero, Vector3.Zero);
        // The second argument is the clock reading, not a span. The pile was built without
        // `since`, so it counts from zero and ages by exactly the value passed. Aged comes back in
        // days while the clock is in seconds.
        var half = DropField.Weather(pile, meat.LifeDays * 0.5 * Day, out bool gone);
        SelfTest.Assert.False(gone, "half a life in, it is still there");
        // Rot removes the whole pile at once, never part of it.
        SelfTest.Assert.Equal(5, half.Count, "a stack does not shrink, it rots whole");
        SelfTest.Assert.Near(meat.LifeDays * 0.5f, half.Aged, 1e-3f, "aged by the time elapsed");

        // Passing a later clock to the already-aged pile adds only the time since its last stamp,
        // which brings it to 1.01 lives in total.
        DropField.Weather(half, meat.LifeDays * 1.01 * Day, out gone);
        SelfTest.Assert.True(gone, "past its life, it is gone");
        // A share near 1.25 means close to 1.25 lives, so 1.01 lives is not enough.
        DropField.Weather(pile with { Share = Weathering.LifeShare(0.999f) }, meat.LifeDays * 1.01 * Day, out gone);
        SelfTest.Assert.False(gone, "a pile with a long share outlives its kind's life");

        var stone = new DropRecord("stone", 3, 1f, Vector3.Zero, Vector3.Zero);
        var kept = DropField.Weather(stone, 29 * Day, out gone);
        SelfTest.Assert.False(gone, "stone never rots");
        // This is record equality. An untouched pile keeps even its Since, so there is nothing to
        // write back.
        SelfTest.Assert.Equal(stone, kept, "a pile the weather does not touch comes back unchanged (no rewrite)");
    }

    static void DurablesWear()
    {
        ItemDatabase.Reload();
        var axe = Weathering.Of(ItemDatabase.Get("axe"));
        var pile = new DropRecord("axe", 1, 0.9f, Vector3.Zero, Vector3.Zero);
        var after = DropField.Weather(pile, 7 * Day, out bool gone);
        SelfTest.Assert.False(gone, "an axe is never gone");
        SelfTest.Assert.Near(0.9f - axe.WearPerDay * 7, after.Condition, 1e-4f, "a week of rust");
        // A year lying out: stops at the floor rather than crumbling to nothing
        var year = after;
        // The clock keeps counting from the first week: step d reads 7 + 30d days, so twelve steps
        // cover about a year.
        for (int d = 1; d <= 12; d++) year = DropField.Weather(year, (7 * Day) + (d * 30 * Day), out _);
        SelfTest.Assert.Near(axe.WearFloor, year.Condition, 1e-4f, "a year out: rust stops at the floor");
        // Below the floor already: nothing more to lose, and nothing is ever mended
        var low = pile with { Condition = axe.WearFloor * 0.5f };
        // Kept before weathering, so the check compares against the starting value.
        var lowAfter = low.Condition;
        low = DropField.Weather(low, 7 * Day, out _);
        SelfTest.Assert.Near(lowAfter, low.Condition, 1e-6f, "already below the floor: the weather does not take it further");
        // Wear(kind, condition, days) with a negative span leaves the condition as it was.
        var mended = Weathering.Wear(axe, 0.9f, -3f);
        SelfTest.Assert.Near(0.9f, mended, 1e-6f, "negative time never mends");
    }

    /// <summary>One step over twenty days, or twenty steps of a day: same answer. The whole of why this is closed form.</summary>
    static void WeatheringIsPathIndependent()
    {
        ItemDatabase.Reload();
        foreach (string id in new[] { "axe", "cooked_meat", "field_jacket_olive" })
        {
            if (!ItemDatabase.Has(id)) continue;
            var pile = new DropRecord(id, 1, 1f, Vector3.Zero, Vector3.Zero);
            var one = DropField.Weather(pile, 20 * Day, out bool oneGone);
            var stepped = pile;
            bool anyGone = false;
            // Each call passes the absolute clock d days in, so every step adds one day to
            // whatever the previous step stamped.
            for (int d = 1; d <= 20; d++) stepped = DropField.Weather(stepped, d * Day, out anyGone);
            SelfTest.Assert.Near(one.Condition, stepped.Condition, 1e-3f, $"{id}: condition, one step against twenty");
            SelfTest.Assert.Near(one.Aged, stepped.Aged, 1e-3f, $"{id}: age, one step against twenty");
            SelfTest.Assert.Equal(oneGone, anyGone, $"{id}: rotted, one step against twenty");
        }
    }

    /// <summary>
    /// A pile from an old save carries no time: the first weathering that sees it starts the clock rather than aging
    /// it for the whole life of the world.
    /// </summary>
    static void LegacyPileStartsNow()
    {
        ItemDatabase.Reload();
        var legacy = new DropRecord("raw_meat", 2, 1f, Vector3.Zero, Vector3.Zero, Since: double.NaN);
        SelfTest.Assert.True(double.IsNaN(legacy.Since), "a pile from an old file has no time");
        var fresh = DropField.Weather(legacy, 500 * Day, out bool gone, sheltered: false);
        SelfTest.Assert.False(gone, "it is not backdated to the start of the world");
        // 500 days in, Since becomes 500 days and Aged stays 0.
        SelfTest.Assert.Near(500 * Day, fresh.Since, 1e-6, "it starts now");
        SelfTest.Assert.Near(0f, fresh.Aged, 1e-6f, "with no age");
    }

    static void WeatheringRoundTrip()
    {
        string home = Scratch;
        // This removes the whole scratch tree, including the folders the animal and break tests
        // write to, both before and after, so the pile count starts from an empty store.
        UserPaths.RemoveTree(home);
        try
        {
            var meat = new DropRecord("cooked_meat", 3, 1f, new Vector3(1, 2, 3), Vector3.Zero, Since: 12_345.5, Aged: 2.25f, Share: 1.125f);
            var stone = new DropRecord("stone", 1, 1f, new Vector3(4, 5, 6), Vector3.Zero, Since: double.NaN);

            var store = DropStore.LoadFrom(home);
            store.Capture(new[] { meat, stone });
            SelfTest.Assert.True(store.Save(), "nothing was written");

            var back = DropStore.LoadFrom(home);
            SelfTest.Assert.Equal(2, back.Count, "pile count");
            // Restored keeps the order of Capture: meat first, stone second.
            var m = back.Restored[0];
            SelfTest.Assert.Near(12_345.5, m.Since, 1e-6, "since");
            SelfTest.Assert.Near(2.25f, m.Aged, 1e-5f, "aged");
            SelfTest.Assert.Near(1.125f, m.Share, 1e-5f, "share");
            // A record from an older file holds NaN: it is started fresh on its first weathering rather than
            // backdated to the start of the world
            SelfTest.Assert.True(double.IsNaN(back.Restored[1].Since), "a pile never weathered stays unstamped");
            SelfTest.Assert.Near(1f, back.Restored[1].Share, 1e-6f, "and keeps an even share");
        }
        finally
        {
            UserPaths.RemoveTree(home);
        }
    }

    /// <summary>The map reports an age in the unit that fits it, and says nothing at all about a sighting of right now.</summary>
    static void SeenAgoLabels()
    {
        // Ten minutes gives null, so the map shows no label at all.
        SelfTest.Assert.Equal<string>(null, MapView.SeenAgo(600f), "ten minutes is as good as now");
        SelfTest.Assert.Equal("seen 5 h ago", MapView.SeenAgo(5f * 3600f), "hours");
        SelfTest.Assert.Equal("seen 3 d ago", MapView.SeenAgo(3f * 86400f), "days");
    }

    /// <summary>What scavengers make of an item, named so the expectations read as plain English.</summary>
    internal static float WorthOf(string id) => Scavengers.Worth(ItemDatabase.Get(id));

    /// <summary>The kind an item weathers as, named so the expectations read as plain English.</summary>
    internal static GroundWeathering WeatheringOf(string id) => Weathering.Of(ItemDatabase.Get(id));
}
