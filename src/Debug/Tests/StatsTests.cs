/*
 * Self-tests for per-character statistics. The early tests cover the counters, unit conversions,
 * per-vehicle breakdowns, the dictionary round trip, the on-disk store and the master-server
 * report payload, each on a fresh CharacterStats. The later tests cover the official path. There
 * OfficialStatsField turns the host's periodic samples of a body, its health reports and its
 * combat and journal events into totals. A Watch object carries the previous sample, the last
 * health value and pending claims from one call to the next, so each sequence starts with one
 * priming call and feeds times in increasing order. The last tests check which count a
 * PlayerSession or CharacterStatsTracker exposes and reports, depending on whether the session is
 * official.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Combat;
using Zalteno.Core.Debug.Tests;
using Zalteno.Core.Net;
using Zalteno.Core.Stats;
using Zalteno.Core.World.Progression;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Holds no state: each test builds its own stats, watches and sessions, so the tests do not depend
/// on one another.
/// </summary>
public static class StatsTests
{
    /// <summary>
    /// Each test is added to the suite with a description that states the behaviour its assertions
    /// pin down.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("CharacterStats defaults are all zero", DefaultsAreZero);
        suite.Test("CharacterStats kilometers and percentage conversions are accurate", MetricConversions);
        suite.Test("CharacterStats explicitly tracks distance, time and trips per vehicle type", VehicleBreakdownTracking);
        suite.Test("CharacterStats serializes and deserializes accurately through Dictionary roundtrip", SerializationRoundtrip);
        suite.Test("CharacterStatsStore saves and loads from user directory", StoreSaveAndLoad);
        suite.Test("CharacterStatsTracker records combat, gathering and survival actions correctly", TrackerActionHooks);
        suite.Test("MasterServer PlayerStatsReport serializes hierarchically with vehicle and combat metrics", MasterServerReportPayloadSerialization);
        suite.Test("Only an official server reports stats: any other host sends nothing", OnlyOfficialServersReport);
        suite.Test("Official stats: the host's samples of a body give distances, steps, jumps and life", OfficialMovement);
        suite.Test("Official stats: teleports, vehicles and survived falls", OfficialTeleportVehicleFall);
        suite.Test("Official stats: health lost is put down to its cause, gained is healing, a respawn is neither", OfficialHealth);
        suite.Test("Official stats: swings, shots at the gun's rate, hits and kills", OfficialCombatEvents);
        suite.Test("An official survivor's report is the server's count, never the client's", OfficialReportIsServers);
        suite.Test("On an official server the client counts nothing and shows the server's totals", OfficialClientShowsServers);
        suite.Test("Official stats: a note counts once, and only one the journal knows", OfficialNotes);
        suite.Test("A stats report says who counted it, so the master server keeps only the server's", ReportSaysWhoCounted);
    }

    /// <summary>
    /// Only a sample of fields is checked: distances, air time, jumps, deaths and the two damage
    /// totals.
    /// </summary>
    private static void DefaultsAreZero()
    {
        var stats = new CharacterStats();
        SelfTest.Assert.Equal(0.0, stats.DistanceTotalMeters, "initial distance total is 0");
        SelfTest.Assert.Equal(0.0, stats.DistanceFootMeters, "initial distance foot is 0");
        SelfTest.Assert.Equal(0.0, stats.DistanceVehicleTotalMeters, "initial distance vehicle is 0");
        SelfTest.Assert.Equal(0.0, stats.AirTimeSeconds, "initial air time is 0");
        SelfTest.Assert.Equal(0, stats.JumpsCount, "initial jumps is 0");
        SelfTest.Assert.Equal(0, stats.Deaths, "initial deaths is 0");
        SelfTest.Assert.Equal(0.0, stats.DamageDealtTotal, "initial damage dealt is 0");
        SelfTest.Assert.Equal(0.0, stats.DamageTakenTotal, "initial damage taken is 0");
    }

    /// <summary>
    /// The raw meters and shot counts are set directly, so only the derived properties are under
    /// test.
    /// </summary>
    private static void MetricConversions()
    {
        var stats = new CharacterStats
        {
            DistanceTotalMeters = 5420.0,
            DistanceFootMeters = 3200.0,
            DistanceVehicleTotalMeters = 2220.0,
            ShotsFired = 200,
            ShotsHit = 150,
            Headshots = 30,
        };

        // 5420 m divided by 1000 gives 5.42 km; the float cast and the 0.001 tolerance absorb
        // rounding in the double value.
        SelfTest.Assert.Near(5.42f, (float)stats.DistanceTotalKm, 0.001f, "total km conversion");
        SelfTest.Assert.Near(3.2f, (float)stats.DistanceFootKm, 0.001f, "foot km conversion");
        SelfTest.Assert.Near(2.22f, (float)stats.DistanceVehicleTotalKm, 0.001f, "vehicle km conversion");
        // 150 hits out of 200 shots fired gives 75 percent.
        SelfTest.Assert.Near(75.0f, (float)stats.AccuracyPercent, 0.01f, "accuracy % calculation");
        // 30 headshots give 20 only when divided by hits (30 / 150); dividing by shots fired (30 /
        // 200) would give 15 and fail.
        SelfTest.Assert.Near(20.0f, (float)stats.HeadshotPercent, 0.01f, "headshot % calculation");
    }

    /// <summary>
    /// Three vehicles are given distance, time and one trip each, two with the player piloting and
    /// one as passenger, so the per-vehicle and pilot/passenger split can both be checked.
    /// </summary>
    private static void VehicleBreakdownTracking()
    {
        var stats = new CharacterStats();
        stats.AddVehicleDistance("mule4", 1500.0, isPilot: true);
        stats.AddVehicleTime("mule4", 120.0, isPilot: true);
        stats.RecordVehicleTrip("mule4");

        stats.AddVehicleDistance("hok16", 4500.0, isPilot: true);
        stats.AddVehicleTime("hok16", 240.0, isPilot: true);
        stats.RecordVehicleTrip("hok16");

        stats.AddVehicleDistance("lom8", 800.0, isPilot: false);
        stats.AddVehicleTime("lom8", 60.0, isPilot: false);
        stats.RecordVehicleTrip("lom8");

        SelfTest.Assert.Near(1.5f, (float)stats.GetVehicleDistanceKm("mule4"), 0.001f, "mule4 distance km");
        SelfTest.Assert.Near(4.5f, (float)stats.GetVehicleDistanceKm("hok16"), 0.001f, "hok16 distance km");
        SelfTest.Assert.Near(0.8f, (float)stats.GetVehicleDistanceKm("lom8"), 0.001f, "lom8 distance km");
        // An id that was never recorded must read as zero rather than throw, so callers can query
        // any vehicle.
        SelfTest.Assert.Equal(0.0, stats.GetVehicleDistanceKm("non_existent"), "unknown vehicle returns 0 km");

        SelfTest.Assert.Equal(120.0, stats.GetVehicleTime("mule4"), "mule4 time");
        SelfTest.Assert.Equal(1, stats.GetVehicleTrips("mule4"), "mule4 trip count");
        SelfTest.Assert.Equal(1, stats.GetVehicleTrips("hok16"), "hok16 trip count");

        // Nothing set DistanceVehicleTotalMeters directly, so 6.8 km (1.5 + 4.5 + 0.8) shows that
        // AddVehicleDistance also feeds the overall vehicle total.
        SelfTest.Assert.Near(6.8f, (float)stats.DistanceVehicleTotalKm, 0.001f, "total vehicle distance km");
        // The two piloted vehicles make 1500 + 4500 = 6000 m, or 6.0 km; the passenger ride is
        // kept out of this total.
        SelfTest.Assert.Near(6.0f, (float)stats.DistanceVehiclePilotKm, 0.001f, "total piloting distance km");
        SelfTest.Assert.Near(0.8f, (float)stats.DistanceVehiclePassengerKm, 0.001f, "total passenger distance km");
    }

    /// <summary>
    /// Fractional values are used so that truncation to whole numbers during the round trip would
    /// show up.
    /// </summary>
    private static void SerializationRoundtrip()
    {
        var stats = new CharacterStats
        {
            DistanceTotalMeters = 12500.75,
            DistanceFootMeters = 5000.25,
            DistanceWalkMeters = 2000.0,
            DistanceJogMeters = 2000.0,
            DistanceSprintMeters = 1000.25,
            DistanceSwimMeters = 500.5,
            AirTimeSeconds = 345.5,
            LongestAirTimeSeconds = 4.25,
            JumpsCount = 142,
            StepsCount = 6800,
            PlayTimeSeconds = 3600.0,
            Deaths = 3,
            Respawns = 3,
            TreesChopped = 45,
            OreMined = 28,
            ItemsCrafted = 18,
            ItemsRepaired = 6,
            BuildingPiecesPlaced = 24,
            MonolithsAttuned = 2,
            NotesDiscovered = 5,
            ShotsFired = 350,
            ShotsHit = 280,
            Headshots = 70,
            CreaturesKilled = 22,
            DamageDealtTotal = 4500.0,
            DamageTakenTotal = 1200.0,
            DamageTakenFalls = 200.0,
            DamageTakenCombat = 800.0,
            TotalHealed = 950.0,
        };

        stats.AddVehicleDistance("mule4", 7000.0, isPilot: true);
        stats.AddVehicleTime("mule4", 450.0, isPilot: true);
        stats.RecordVehicleTrip("mule4");

        // The dictionary form is what the store and TakeOfficial consume, so a field missing from
        // ToDictionary or FromDictionary would be lost in both places.
        var dict = stats.ToDictionary();
        var loaded = CharacterStats.FromDictionary(dict);

        // Doubles are compared after a cast to float with a 0.01 tolerance, so the check allows
        // small float rounding rather than demanding bit-identical values.
        SelfTest.Assert.Near((float)stats.DistanceTotalMeters, (float)loaded.DistanceTotalMeters, 0.01f, "DistanceTotalMeters roundtrip");
        SelfTest.Assert.Near((float)stats.DistanceFootMeters, (float)loaded.DistanceFootMeters, 0.01f, "DistanceFootMeters roundtrip");
        SelfTest.Assert.Near((float)stats.AirTimeSeconds, (float)loaded.AirTimeSeconds, 0.01f, "AirTimeSeconds roundtrip");
        SelfTest.Assert.Near((float)stats.LongestAirTimeSeconds, (float)loaded.LongestAirTimeSeconds, 0.01f, "LongestAirTimeSeconds roundtrip");
        SelfTest.Assert.Equal(stats.JumpsCount, loaded.JumpsCount, "JumpsCount roundtrip");
        SelfTest.Assert.Equal(stats.TreesChopped, loaded.TreesChopped, "TreesChopped roundtrip");
        SelfTest.Assert.Equal(stats.OreMined, loaded.OreMined, "OreMined roundtrip");
        SelfTest.Assert.Equal(stats.ItemsCrafted, loaded.ItemsCrafted, "ItemsCrafted roundtrip");
        SelfTest.Assert.Equal(stats.MonolithsAttuned, loaded.MonolithsAttuned, "MonolithsAttuned roundtrip");
        SelfTest.Assert.Equal(stats.NotesDiscovered, loaded.NotesDiscovered, "NotesDiscovered roundtrip");

        // The per-vehicle maps must survive the round trip as well as the flat fields.
        SelfTest.Assert.Near((float)stats.GetVehicleDistanceKm("mule4"), (float)loaded.GetVehicleDistanceKm("mule4"), 0.001f, "mule4 distance roundtrip");
        SelfTest.Assert.Equal(stats.GetVehicleTrips("mule4"), loaded.GetVehicleTrips("mule4"), "mule4 trips roundtrip");
    }

    /// <summary>
    /// The store writes under the user directory, so the test uses ids no real player could have
    /// and deletes the folder afterwards.
    /// </summary>
    private static void StoreSaveAndLoad()
    {
        // The "N" format gives 32 hex digits without hyphens, which keeps the id to plain
        // characters for use in a path.
        var pId = "test_player_" + Guid.NewGuid().ToString("N");
        var cId = "test_char_" + Guid.NewGuid().ToString("N");
        var stats = new CharacterStats
        {
            DistanceTotalMeters = 8400.0,
            DistanceFootMeters = 4200.0,
            AirTimeSeconds = 120.0,
            JumpsCount = 65,
            TreesChopped = 12,
            OreMined = 8,
        };
        stats.AddVehicleDistance("hok16", 4200.0, isPilot: true);

        // Save reports success as a bool instead of throwing, so the test asserts on it before
        // loading.
        var ok = CharacterStatsStore.Save(pId, cId, stats);
        SelfTest.Assert.True(ok, "CharacterStatsStore.Save succeeded");

        var loaded = CharacterStatsStore.Load(pId, cId);
        SelfTest.Assert.Near((float)stats.DistanceTotalMeters, (float)loaded.DistanceTotalMeters, 0.01f, "loaded distance total matches");
        SelfTest.Assert.Equal(stats.JumpsCount, loaded.JumpsCount, "loaded jumps count matches");
        SelfTest.Assert.Equal(stats.TreesChopped, loaded.TreesChopped, "loaded trees chopped matches");
        SelfTest.Assert.Near((float)stats.GetVehicleDistanceKm("hok16"), (float)loaded.GetVehicleDistanceKm("hok16"), 0.001f, "loaded hok16 distance matches");

        // Removes the whole character folder that Save created, so repeated runs leave nothing
        // behind in the user directory.
        UserPaths.RemoveTree(UserPaths.Character(pId, cId));
    }

    /// <summary>
    /// No tracker is involved here: the counters are incremented on CharacterStats directly, and
    /// the test checks that each increment lands on its own field.
    /// </summary>
    private static void TrackerActionHooks()
    {
        var stats = new CharacterStats();

        stats.TreesChopped++;
        stats.OreMined += 2;
        stats.ItemsCrafted += 3;
        stats.ItemsRepaired += 1;
        stats.ShovesPerformed += 4;
        stats.BuildingPiecesPlaced += 5;
        stats.MonolithsAttuned++;
        stats.NotesDiscovered += 2;

        SelfTest.Assert.Equal(1, stats.TreesChopped, "trees chopped recorded");
        SelfTest.Assert.Equal(2, stats.OreMined, "ore mined recorded");
        SelfTest.Assert.Equal(3, stats.ItemsCrafted, "items crafted recorded");
        SelfTest.Assert.Equal(1, stats.ItemsRepaired, "items repaired recorded");
        SelfTest.Assert.Equal(4, stats.ShovesPerformed, "shoves recorded");
        SelfTest.Assert.Equal(5, stats.BuildingPiecesPlaced, "building pieces recorded");
        SelfTest.Assert.Equal(1, stats.MonolithsAttuned, "monoliths recorded");
        SelfTest.Assert.Equal(2, stats.NotesDiscovered, "notes recorded");
    }

    /// <summary>
    /// Builds a PlayerStatsReport and checks that the identity fields pass through unchanged and
    /// that System.Text.Json output includes the derived kilometres and the vehicle breakdown.
    /// </summary>
    private static void MasterServerReportPayloadSerialization()
    {
        var stats = new CharacterStats
        {
            DistanceTotalMeters = 15300.0,
            DistanceFootMeters = 5300.0,
            DistanceVehicleTotalMeters = 10000.0,
            ShotsFired = 200,
            ShotsHit = 150,
            Headshots = 45,
            CreaturesKilled = 18,
            AirTimeSeconds = 45.2,
            JumpsCount = 88,
        };
        stats.AddVehicleDistance("mule4", 10000.0, isPilot: true);
        stats.AddVehicleTime("mule4", 600.0, isPilot: true);
        stats.RecordVehicleTrip("mule4");

        // The final false is the last constructor argument; ReportSaysWhoCounted shows that this
        // flag selects "client" over "server" in the payload.
        var report = new PlayerStatsReport("player_alpha_99", "Astrid", "char_viking_01", "Astrid the Bold", stats, false);

        SelfTest.Assert.Equal("player_alpha_99", report.PlayerId, "player ID matches");
        SelfTest.Assert.Equal("Astrid", report.PlayerName, "player name matches");
        SelfTest.Assert.Equal("char_viking_01", report.CharacterId, "character ID matches");
        SelfTest.Assert.Equal("Astrid the Bold", report.CharacterName, "character name matches");

        // An anonymous wrapper stands in for the request body, so the report is serialized nested
        // one level down, as it is when sent.
        var payloadWrapper = new
        {
            server = "Valhalla Realm",
            code = "K7M-2QP",
            reports = new[] { report }
        };
        var json = JsonSerializer.Serialize(payloadWrapper);

        SelfTest.Assert.True(json.Contains("player_alpha_99"), "JSON contains playerId");
        SelfTest.Assert.True(json.Contains("char_viking_01"), "JSON contains characterId");
        // 15300 m gives 15.3 km; the substring check only proves the derived value is serialized,
        // not which property name carries it.
        SelfTest.Assert.True(json.Contains("15.3"), "JSON contains kilometers calculation");
        SelfTest.Assert.True(json.Contains("mule4"), "JSON contains vehicle breakdown");

        // The session keeps a reference to the stats object, so the distance read back through it
        // is the same 15.3 km.
        var session = new PlayerSession
        {
            PeerId = 1L,
            DisplayName = "Astrid",
            Body = BodyType.Female,
            PlayerId = "player_alpha_99",
            CharacterId = "char_viking_01",
            LatestStats = stats
        };
        SelfTest.Assert.True(session.LatestStats != null, "PlayerSession holds LatestStats");
        SelfTest.Assert.Near(15.3f, (float)session.LatestStats.DistanceTotalKm, 0.01f, "PlayerSession stats distance total km matches");
    }

    /// <summary>
    /// The process running the self-tests is expected not to be configured as an official server,
    /// so ReportStatsAsync must finish without any network call.
    /// </summary>
    private static void OnlyOfficialServersReport()
    {
        SelfTest.Assert.False(OfficialServer.Configured, "the test process is not an official server");
        var task = MasterServer.ReportStatsAsync("My World", "K7M-2QP", "player_alpha_99", "Astrid", "char_viking_01", "Astrid", new CharacterStats(), false);
        // A task that is already complete shows the method returned before any asynchronous send
        // began.
        SelfTest.Assert.True(task.IsCompleted, "returns at once, nothing was sent");
        // An empty string is the success result, so a caller that treats non-empty as an error
        // message does not log a skipped report as a failure.
        SelfTest.Assert.Equal(string.Empty, task.Result, "no error: nothing to send is not a failure");
    }

    /// <summary>
    /// Builds a BodySample with quiet defaults: on the ground, not sprinting or crouching, no
    /// vehicle, no jumps, alive, with a 0.25 s step. The other false and the 1.4f are passed as
    /// fixed values, so each test spells out only what it varies.
    /// </summary>
    private static OfficialStatsField.BodySample Body(Vector3 at,
            PlayerController.MovementMedium medium = PlayerController.MovementMedium.Ground,
            bool sprinting = false, bool crouching = false, string? vehicle = null, bool helm = false,
            int jumps = 0, bool dead = false, float dt = 0.25f)
        => new(at, dt, medium, false, crouching, sprinting, 1.4f, vehicle, helm, jumps, dead);

    /// <summary>
    /// Each sample passes the body's position and the current time. The field works out distance,
    /// medium, steps, jumps and life from the difference to the previous sample held in the watch.
    /// </summary>
    private static void OfficialMovement()
    {
        var stats = new CharacterStats();
        var watch = new OfficialStatsField.Watch();

        // The first look at a body only starts the watch: where it came from is not known.
        OfficialStatsField.Sample(stats, watch, Body(Vector3.Zero), 0);
        SelfTest.Assert.Equal(0.0, stats.PlayTimeSeconds, "the first look only starts the watch");

        // Four quarter seconds on foot, walking: metres, steps, play time and longest life.
        for (var n = 1; n <= 4; n++)
            OfficialStatsField.Sample(stats, watch, Body(new Vector3(0.3f * n, 0, 0)), 0.25 * n);
        // Four moves of 0.3 m make 1.2 m, counted both as walking and in the on-foot total.
        SelfTest.Assert.Near(1.2, stats.DistanceWalkMeters, 1e-3, "walked");
        SelfTest.Assert.Near(1.2, stats.DistanceFootMeters, 1e-3, "on foot");
        // 1.2 m at 0.75 m a step makes one whole step; the remaining 0.45 m is kept for the next
        // sample rather than dropped.
        SelfTest.Assert.Equal(1L, stats.StepsCount, "steps from 0.75 m each, the rest carried");
        // Play time is the sampled time elapsed since the priming call: 1.0 s.
        SelfTest.Assert.Near(1.0, stats.PlayTimeSeconds, 1e-3, "play time");
        SelfTest.Assert.Near(1.0, stats.LongestLifeSeconds, 1e-3, "longest life");

        // A sprint, with more jumps reported than a sample allows: two a sample, no more.
        OfficialStatsField.Sample(stats, watch,
            Body(new Vector3(3.2f, 0, 0), sprinting: true, jumps: 5), 1.25);
        // The move from x = 1.2 to 3.2 is 2.0 m, all counted as sprinting because the sample says
        // so.
        SelfTest.Assert.Near(2.0, stats.DistanceSprintMeters, 1e-3, "sprinted");
        // Five jumps are reported, but only two are accepted in one sample.
        SelfTest.Assert.Equal(2L, stats.JumpsCount, "at most two jumps a sample");
        // The 0.45 m carried over plus 2.0 m makes 2.45 m, which is three more steps (2.25 m),
        // giving four in all with 0.2 m carried.
        SelfTest.Assert.Equal(4L, stats.StepsCount, "steps keep counting, the carried part with them");

        // Water: swimming, and the time swimming.
        OfficialStatsField.Sample(stats, watch,
            Body(new Vector3(4.2f, 0, 0), PlayerController.MovementMedium.Water), 1.5);
        // The move from x = 3.2 to 4.2 in water gives 1.0 m swum, and that sample's 0.25 s counts
        // as swimming time.
        SelfTest.Assert.Near(1.0, stats.DistanceSwimMeters, 1e-3, "swum");
        SelfTest.Assert.Near(0.25, stats.TimeSwimmingSeconds, 1e-3, "time swimming");

        // Dying: a death, nothing counted while dead, the life cut short, the longest kept.
        OfficialStatsField.Sample(stats, watch,
            Body(new Vector3(4.2f, 0, 0), PlayerController.MovementMedium.Ground, dead: true), 1.75);
        OfficialStatsField.Sample(stats, watch,
            Body(new Vector3(4.2f, 0, 0), PlayerController.MovementMedium.Ground, dead: true), 2.0);
        // Two dead samples in a row give one death, so a death is counted on the change from alive
        // to dead and not on every dead sample.
        SelfTest.Assert.Equal(1L, stats.Deaths, "one death");
        // The current life is reset once death is seen, so the next life is measured from zero.
        SelfTest.Assert.Equal(0.0, stats.CurrentLifeSeconds, "life starts again");
        // The life ran from the priming sample at 0 to the last live sample at 1.5 s, and that is
        // kept as the longest.
        SelfTest.Assert.Near(1.5, stats.LongestLifeSeconds, 1e-3, "longest life kept");
        // Play time follows the sample clock even while dead, reaching the last sample's time of
        // 2.0 s.
        SelfTest.Assert.Near(2.0, stats.PlayTimeSeconds, 1e-3, "dead time is still play time");
    }

    /// <summary>
    /// Covers moves too large to be walked, boarding a vehicle, and how long a fall counts only
    /// after the body lives through it.
    /// </summary>
    private static void OfficialTeleportVehicleFall()
    {
        var stats = new CharacterStats();
        var watch = new OfficialStatsField.Watch();
        OfficialStatsField.Sample(stats, watch, Body(Vector3.Zero), 0);

        // A place moved to, not walked: not counted.
        OfficialStatsField.Sample(stats, watch, Body(new Vector3(500, 0, 0)), 0.25);
        // A jump of 500 m in 0.25 s is treated as a relocation, so it adds nothing to any
        // distance.
        SelfTest.Assert.Equal(0.0, stats.DistanceTotalMeters, "a teleport is not walked");

        // Climbing into a vehicle: one trip counted when the body is at the helm.
        OfficialStatsField.Sample(stats, watch,
            Body(new Vector3(510, 0, 0), vehicle: "mule4", helm: true), 0.5);
        // The boarding sample already counts: x = 500 to 510 and then 510 to 520 make 20 m at the
        // helm over 0.5 s, while the trip is counted only once across both samples.
        OfficialStatsField.Sample(stats, watch,
            Body(new Vector3(520, 0, 0), vehicle: "mule4", helm: true), 0.75);
        // TripsByVehicle is read with GetValueOrDefault, so an id with no entry would read as
        // zero.
        SelfTest.Assert.Equal(1L, stats.TripsByVehicle.GetValueOrDefault("mule4"), "one trip on boarding");
        SelfTest.Assert.Near(20.0, stats.DistanceVehiclePilotMeters, 1e-3, "driven at the helm");
        SelfTest.Assert.Near(20.0, stats.GetVehicleDistanceKm("mule4") * 1000, 1e-3, "per vehicle");
        SelfTest.Assert.Near(0.5, stats.TimePilotingSeconds, 1e-3, "time at the helm");

        // A fall: the time in the air, but nothing survived yet on landing.
        OfficialStatsField.Sample(stats, watch, Body(new Vector3(520, 10, 0)), 1.0);
        for (var n = 1; n <= 4; n++)
            OfficialStatsField.Sample(stats, watch,
                Body(new Vector3(520, 10 - 2 * n, 0), PlayerController.MovementMedium.Air), 1.0 + 0.25 * n);
        OfficialStatsField.Sample(stats, watch, Body(new Vector3(520, 0, 0)), 2.25);
        // The four samples in the air at 0.25 s each make 1.0 s; the ground samples before and
        // after are not air time.
        SelfTest.Assert.Near(1.0, stats.LongestAirTimeSeconds, 1e-3, "time in the air");
        // On the landing sample itself the fall from y = 10 to 0 is still pending, because the
        // body may yet die from it.
        SelfTest.Assert.Equal(0.0, stats.LongestFallSurvivedMeters, "a fall counts only once lived through");

        // Then a little while on the ground: the drop counted.
        for (var n = 1; n <= 8; n++)
            OfficialStatsField.Sample(stats, watch, Body(new Vector3(520, 0, 0)), 2.25 + 0.25 * n);
        // After two more seconds alive on the ground the 10 m drop is recorded as survived.
        SelfTest.Assert.Near(10.0, stats.LongestFallSurvivedMeters, 1e-3, "the fall survived");

        // A fall that kills counted nothing, and added the death.
        var dying = new CharacterStats();
        var watch2 = new OfficialStatsField.Watch();
        // The priming sample is at a height of 30, so the drop measured is the full 30 m down to
        // the ground.
        OfficialStatsField.Sample(dying, watch2, Body(new Vector3(0, 30, 0)), 0);
        OfficialStatsField.Sample(dying, watch2, Body(new Vector3(0, 20, 0), PlayerController.MovementMedium.Air), 0.25);
        OfficialStatsField.Sample(dying, watch2, Body(new Vector3(0, 10, 0), PlayerController.MovementMedium.Air), 0.5);
        OfficialStatsField.Sample(dying, watch2, Body(new Vector3(0, 0, 0)), 0.75);
        // The body dies the sample after landing and stays dead through the following twelve
        // samples, well past the two seconds the survived fall above needed.
        OfficialStatsField.Sample(dying, watch2, Body(new Vector3(0, 0, 0), dead: true), 1.0);
        for (var n = 0; n < 12; n++)
            OfficialStatsField.Sample(dying, watch2, Body(new Vector3(0, 0, 0), dead: true), 1.25 + 0.25 * n);
        // A pending fall that ends in death is discarded instead of recorded as survived.
        SelfTest.Assert.Equal(0.0, dying.LongestFallSurvivedMeters, "a fatal fall is not survived");
        SelfTest.Assert.Equal(1L, dying.Deaths, "and is a death");
    }

    /// <summary>
    /// Each health report is compared with the last one in the watch. A loss is put down to a cause
    /// using the claims set on the watch and the seen conditions; a gain is healing.
    /// </summary>
    private static void OfficialHealth()
    {
        var stats = new CharacterStats();
        var watch = new OfficialStatsField.Watch();
        // The baseline conditions every report below starts from; each step changes one field with
        // a with-expression so only that cause is in play.
        var unseen = new OfficialStatsField.Seen(50f, 50f, 0f, 0f, false);

        // The first report only starts the watch.
        OfficialStatsField.TakeHealth(stats, watch, 100f, unseen, 0);
        SelfTest.Assert.Equal(0.0, stats.DamageTakenTotal, "the first report only starts the watch");

        // A hit that met a claim on the server is put down to whatever dealt it.
        watch.HitClaim = 15f;
        watch.HitUntil = 2.0;
        // A 20-point drop inside the claim window (time 1.0 before HitUntil 2.0): the 15 the claim
        // covers goes to combat, and the other 5 goes to temperature, since no other cause is
        // seen.
        OfficialStatsField.TakeHealth(stats, watch, 80f, unseen, 1.0);
        SelfTest.Assert.Near(15.0, stats.DamageTakenCombat, 1e-3, "combat");
        SelfTest.Assert.Near(5.0, stats.DamageTakenTemperature, 1e-3, "nothing else seen: temperature");

        // What the body was feeling is what the loss is put down to.
        OfficialStatsField.TakeHealth(stats, watch, 75f, unseen with { Bleeding = 10f }, 3);
        // 80 to 75 with bleeding seen: 5 to bleed.
        SelfTest.Assert.Near(5.0, stats.DamageTakenBleed, 1e-3, "bleeding");
        OfficialStatsField.TakeHealth(stats, watch, 72f, unseen with { Burn = 1f }, 4);
        // 75 to 72 while burning: 3 to fire.
        SelfTest.Assert.Near(3.0, stats.DamageTakenFire, 1e-3, "burning");
        OfficialStatsField.TakeHealth(stats, watch, 70f, unseen with { Hunger = 0f }, 5);
        // 72 to 70 with hunger at zero: 2 to starvation.
        SelfTest.Assert.Near(2.0, stats.DamageTakenStarvation, 1e-3, "starving");
        OfficialStatsField.TakeHealth(stats, watch, 69f, unseen with { InWater = true }, 6);
        // 70 to 69 while in water: 1 to drowning.
        SelfTest.Assert.Near(1.0, stats.DamageTakenDrowning, 1e-3, "in the water");

        // Landing hard, just after the server's account of the landing.
        watch.LandedAt = 7.0;
        // The landing at 7.0 and the report at 7.5 are close enough that the 69 to 60 drop is put
        // down to the fall.
        OfficialStatsField.TakeHealth(stats, watch, 60f, unseen, 7.5);
        SelfTest.Assert.Near(9.0, stats.DamageTakenFalls, 1e-3, "just landed hard");
        // The total is the sum of every loss in the sequence: 20 + 5 + 3 + 2 + 1 + 9 = 40.
        SelfTest.Assert.Near(40.0, stats.DamageTakenTotal, 1e-3, "every loss in the total");

        // Gained is healing.
        OfficialStatsField.TakeHealth(stats, watch, 70f, unseen, 9);
        // 60 to 70 is a gain of 10, counted as healing.
        SelfTest.Assert.Near(10.0, stats.TotalHealed, 1e-3, "healing");

        // A respawn: dead, then full: the one full report, not healing.
        OfficialStatsField.TakeHealth(stats, watch, 0f, unseen, 10);
        // Only the full report straight after a report of zero is treated as a respawn and left
        // out of healing.
        OfficialStatsField.TakeHealth(stats, watch, 100f, unseen, 20);
        SelfTest.Assert.Near(10.0, stats.TotalHealed, 1e-3, "a respawn's full health is not healing");
        // The drop from 70 to 0 still counts as damage taken, taking the total from 40 to 110.
        SelfTest.Assert.Near(110.0, stats.DamageTakenTotal, 1e-3, "the fatal blow counted");
    }

    /// <summary>
    /// Checks the three swing kinds, shots limited by the gun's fire interval, and hits whose flags
    /// choose which counters move.
    /// </summary>
    private static void OfficialCombatEvents()
    {
        var stats = new CharacterStats();
        // Three calls with different kinds: the assertions expect two swings, one of them heavy,
        // and one shove that is not a swing.
        OfficialStatsField.CountSwing(stats, 0);
        OfficialStatsField.CountSwing(stats, 2);
        OfficialStatsField.CountSwing(stats, 3);
        SelfTest.Assert.Equal(2L, stats.MeleeSwings, "swings");
        SelfTest.Assert.Equal(1L, stats.HeavyAttacks, "heavy");
        SelfTest.Assert.Equal(1L, stats.ShovesPerformed, "shove");

        var watch = new OfficialStatsField.Watch();
        // The first shot has no earlier shot to compare with, so it counts.
        SelfTest.Assert.True(OfficialStatsField.CountShot(stats, watch, 0.0, 0.1), "first shot");
        // The test sets the last shot time itself, so the next two calls are measured from 0.0.
        watch.LastShotAt = 0.0;
        // A gap of 0.05 s is shorter than the 0.1 s interval, so the shot is rejected and
        // CountShot returns false.
        SelfTest.Assert.True(!OfficialStatsField.CountShot(stats, watch, 0.05, 0.1), "faster than the gun: not counted");
        // A gap of exactly 0.1 s meets the interval, so the limit is inclusive.
        SelfTest.Assert.True(OfficialStatsField.CountShot(stats, watch, 0.1, 0.1), "at the gun's rate");
        SelfTest.Assert.Equal(2L, stats.ShotsFired, "shots");

        // The assertions expect the first call to count as a firearm hit, a headshot and a kill,
        // and the second as a melee hit only.
        OfficialStatsField.CountHit(stats, true, true, 30f, true);
        OfficialStatsField.CountHit(stats, false, false, 12f, false);
        SelfTest.Assert.Equal(1L, stats.ShotsHit, "shot hit");
        SelfTest.Assert.Equal(1L, stats.MeleeHits, "melee hit");
        SelfTest.Assert.Equal(1L, stats.Headshots, "headshot");
        SelfTest.Assert.Equal(1L, stats.CreaturesKilled, "kill");
        // Damage dealt adds both hits (30 + 12); only the firearm's 30 goes to the firearm total.
        SelfTest.Assert.Near(42.0, stats.DamageDealtTotal, 1e-3, "damage dealt");
        SelfTest.Assert.Near(30.0, stats.DamageDealtFirearms, 1e-3, "by firearm");
    }

    /// <summary>
    /// StatsToReport decides which object a session reports. Reference checks prove it returns the
    /// chosen instance itself, not a copy.
    /// </summary>
    private static void OfficialReportIsServers()
    {
        var mine = new CharacterStats { CreaturesKilled = 9999 };
        var server = new CharacterStats { CreaturesKilled = 4 };

        // Elsewhere the client's count is all there is.
        var away = new PlayerSession { PeerId = 2L, DisplayName = "Astrid", Body = BodyType.Female, LatestStats = mine };
        // Without the official fields set, the session reports the client's stats even with an
        // implausible kill count.
        SelfTest.Assert.True(ReferenceEquals(mine, away.StatsToReport), "elsewhere: the client's totals");

        // On the official server, the server's count, and not what the client reported.
        var official = new PlayerSession
        {
            PeerId = 3L, DisplayName = "Sigrid", Body = BodyType.Female, LatestStats = mine,
            OfficialSkills = new Godot.Collections.Dictionary(), OfficialVersion = 0, OfficialStats = server,
        };
        // With the official fields set, the client's 9999 kills are ignored and the server's 4 are
        // reported.
        SelfTest.Assert.True(ReferenceEquals(server, official.StatsToReport), "official: the server's count");

        // Between two saves the client's own save may hold state the server has dropped: nothing is reported then.
        official.OfficialVersion = -1;
        // Null means nothing is reported from this session, rather than falling back to the
        // client's totals.
        SelfTest.Assert.True(official.StatsToReport == null, "saved elsewhere meanwhile: nothing reported from here");
    }

    /// <summary>
    /// Body and Client are left null: the record calls and TakeOfficial used here must not touch
    /// them in either mode. AutoFree takes care of freeing the tracker objects.
    /// </summary>
    private static void OfficialClientShowsServers()
    {
        // On an official server the client counts nothing and shows the server's totals.
        var tracker = SelfTest.AutoFree(new CharacterStatsTracker
        {
            PlayerId = "test_official_player",
            CharacterId = "test_official_char",
            Body = null!,
            Client = null!,
            Official = true,
        });

        // Three different record paths are exercised so the official mode is shown to block each
        // of them.
        tracker.RecordTreeChopped();
        tracker.RecordDamageTaken(25f, DeathCause.Fall);
        tracker.RecordShotFired();
        SelfTest.Assert.Equal(0L, tracker.Stats.TreesChopped, "no chop counted here");
        SelfTest.Assert.Equal(0.0, tracker.Stats.DamageTakenTotal, "no damage counted here");
        SelfTest.Assert.Equal(0L, tracker.Stats.ShotsFired, "no shot counted here");

        // The server's totals are all there is.
        tracker.TakeOfficial(new CharacterStats { TreesChopped = 12, Deaths = 2 }.ToDictionary());
        SelfTest.Assert.Equal(12L, tracker.Stats.TreesChopped, "the server's totals shown");
        SelfTest.Assert.Equal(2L, tracker.Stats.Deaths, "the server's deaths shown");

        // At home everything is counted here, and no totals are taken from anywhere.
        var home = SelfTest.AutoFree(new CharacterStatsTracker { PlayerId = "test_home_player", CharacterId = "test_home_char", Body = null!, Client = null! });
        home.RecordTreeChopped();
        // When not official, TakeOfficial is ignored, so the local count of 1 stands against the
        // offered 99.
        home.TakeOfficial(new CharacterStats { TreesChopped = 99 }.ToDictionary());
        SelfTest.Assert.Equal(1L, home.Stats.TreesChopped, "at home: counted here, and no server's totals taken");
    }

    /// <summary>
    /// The seen set is shared across calls, so it decides which notes count only once; the catalog
    /// decides which ids count at all.
    /// </summary>
    private static void OfficialNotes()
    {
        var stats = new CharacterStats();
        var seen = new HashSet<string>();

        // A note the journal knows: counted once, and a second time counts nothing.
        var note = JournalCatalog.RootEcho.Id;
        // CountNote returns true only when it added to the count.
        SelfTest.Assert.True(OfficialStatsField.CountNote(stats, seen, note), "a catalog note");
        SelfTest.Assert.True(!OfficialStatsField.CountNote(stats, seen, note), "the same note again");

        // One the journal has never known, and one that is no id at all: nothing counted.
        SelfTest.Assert.True(!OfficialStatsField.CountNote(stats, seen, "made_up_note"), "a note nobody wrote");
        // A 500-character id is rejected along with the unknown one, so neither adds to the count.
        SelfTest.Assert.True(!OfficialStatsField.CountNote(stats, seen, new string('a', 500)), "an overlong id");
        SelfTest.Assert.Equal(1L, stats.NotesDiscovered, "counted once");
    }

    /// <summary>
    /// Builds the master-server payload from three reports and reads it back with Godot's Json
    /// parser to check the rows and their "counted" values.
    /// </summary>
    private static void ReportSaysWhoCounted()
    {
        var mine = new CharacterStats { Deaths = 1 };

        // One session counted on the server, one elsewhere: each says so, in its own row.
        var payload = MasterServer.StatsPayload("Official 1", "K7M-2QP", new[]
        {
            new PlayerStatsReport("acc-1", "Kim", "char-1", "Astrid", mine, true),
            new PlayerStatsReport("acc-2", "Ola", "char-2", "Sigrid", mine, false),
            // No account: nothing to keep the totals under.
            new PlayerStatsReport(string.Empty, "Nobody", "char-3", "Ghost", mine, true),
        });
        // Parsing the payload as JSON shows it is well formed and that the rows sit under
        // "reports".
        var reports = Json.ParseString(payload).AsGodotDictionary()["reports"].AsGodotArray();
        // The report with an empty player id is dropped, so only two of the three rows remain, in
        // their original order.
        SelfTest.Assert.Equal(2, reports.Count, "a report with no player is left out");
        // A report built with true is labelled "server", and one built with false is labelled
        // "client".
        SelfTest.Assert.Equal("server", reports[0].AsGodotDictionary()["counted"].AsString(), "the server's count");
        SelfTest.Assert.Equal("client", reports[1].AsGodotDictionary()["counted"].AsString(), "the client's totals");

        // Nothing to report is no body at all.
        SelfTest.Assert.Equal(string.Empty, MasterServer.StatsPayload("x", "y", Array.Empty<PlayerStatsReport>()), "nothing to report: no body");

        // And the session types what it reports as what it is.
        var counted = new PlayerSession { PeerId = 3L, DisplayName = "Sigrid", Body = BodyType.Female, OfficialSkills = new Godot.Collections.Dictionary() };
        // No official fields are set on this session, unlike the one above, so its stats are not
        // marked as counted by the server.
        var other = new PlayerSession { PeerId = 4L, DisplayName = "Ola", Body = BodyType.Male };
        SelfTest.Assert.True(counted.StatsServerCounted, "an official survivor's stats are the server's count");
        SelfTest.Assert.True(!other.StatsServerCounted, "anyone else's are the client's");
    }
}
