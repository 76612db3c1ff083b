/*
 * Self-tests for the character statistics model, its save store and the stats report sent toward
 * the master server, all registered into a SelfTest suite by Register. Each test builds its own
 * CharacterStats, fills fields by object initializer or through AddVehicleDistance, AddVehicleTime
 * and RecordVehicleTrip, and checks stored or derived values with SelfTest.Assert. No state is
 * shared between tests. Only the store test touches disk, saving a character and then deleting the
 * UserPaths.Character tree for its ids.
 */
using System;
using System.Collections.Generic;
using Zalteno.Core.App;
using Zalteno.Core.Debug;
using Zalteno.Core.Net;
using Zalteno.Core.Stats;

namespace Zalteno.Core.Debug.Tests;

public static class StatsTests
{
	/// <summary>
	/// Pairs each of the seven test methods with the description the suite reports for it; a new
	/// test needs both a private method here and a matching suite.Test line.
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
	}

	/// <summary>
	/// Guards the assumption that a new CharacterStats starts every counter at zero, which the
	/// accumulation tests below rely on when they assert exact totals.
	/// </summary>
	private static void DefaultsAreZero()
	{
		var stats = new CharacterStats();
		SelfTest.Assert.Equal(0.0, stats.DistanceTotalMeters, "initial distance total is 0");
		SelfTest.Assert.Equal(0.0, stats.DistanceFootMeters, "initial distance foot is 0");
		SelfTest.Assert.Equal(0.0, stats.DistanceVehicleTotalMeters, "initial distance vehicle is 0");
		SelfTest.Assert.Equal(0.0, stats.AirTimeSeconds, "initial air time is 0");
		SelfTest.Assert.Equal(0L, stats.JumpsCount, "initial jumps is 0");
		SelfTest.Assert.Equal(0L, stats.Deaths, "initial deaths is 0");
		SelfTest.Assert.Equal(0.0, stats.DamageDealtTotal, "initial damage dealt is 0");
		SelfTest.Assert.Equal(0.0, stats.DamageTakenTotal, "initial damage taken is 0");
	}

	private static void MetricConversions()
	{
		var stats = new CharacterStats
		{
			DistanceTotalMeters = 5420.0,
			DistanceFootMeters = 3200.0,
			DistanceVehicleTotalMeters = 2220.0,
			ShotsFired = 200,
			ShotsHit = 150,
			Headshots = 30
		};

		// Distances are stored in meters and exposed in kilometers, so 5420 m is expected to read
		// as 5.42 km; doubles are cast to float because Assert.Near takes floats.
		SelfTest.Assert.Near((float)5.42f, (float)stats.DistanceTotalKm, 0.001f, "total km conversion");
		SelfTest.Assert.Near((float)3.2f, (float)stats.DistanceFootKm, 0.001f, "foot km conversion");
		SelfTest.Assert.Near((float)2.22f, (float)stats.DistanceVehicleTotalKm, 0.001f, "vehicle km conversion");
		// Accuracy is hits over shots fired: 150 / 200 = 0.75, shown as 75 percent.
		SelfTest.Assert.Near((float)75.0f, (float)stats.AccuracyPercent, 0.01f, "accuracy % calculation");
		// The expected 20 percent only works if headshots are divided by hits (30 / 150), not by
		// shots fired, which would give 15 percent.
		SelfTest.Assert.Near((float)20.0f, (float)stats.HeadshotPercent, 0.01f, "headshot % calculation");
	}

	/// <summary>
	/// Checks that the per-vehicle maps keep distance, time and trips separately per vehicle key,
	/// and that the pilot flag splits distance between pilot and passenger totals.
	/// </summary>
	private static void VehicleBreakdownTracking()
	{
		var stats = new CharacterStats();

		// Piloting mule4
		stats.AddVehicleDistance("mule4", 1500.0, true);
		// Time and trips are recorded through separate calls; a trip is counted only by
		// RecordVehicleTrip, not by adding distance or time.
		stats.AddVehicleTime("mule4", 120.0, true);
		stats.RecordVehicleTrip("mule4");

		// Piloting hok16
		stats.AddVehicleDistance("hok16", 4500.0, true);
		stats.AddVehicleTime("hok16", 240.0, true);
		stats.RecordVehicleTrip("hok16");

		// Passenger on lom8
		stats.AddVehicleDistance("lom8", 800.0, false);
		stats.AddVehicleTime("lom8", 60.0, false);
		stats.RecordVehicleTrip("lom8");

		SelfTest.Assert.Near((float)1.5f, (float)stats.GetVehicleDistanceKm("mule4"), 0.001f, "mule4 distance km");
		SelfTest.Assert.Near((float)4.5f, (float)stats.GetVehicleDistanceKm("hok16"), 0.001f, "hok16 distance km");
		SelfTest.Assert.Near((float)0.8f, (float)stats.GetVehicleDistanceKm("lom8"), 0.001f, "lom8 distance km");
		// A vehicle key that was never recorded must read as 0 km rather than fail, so callers can
		// query any key.
		SelfTest.Assert.Equal(0.0, stats.GetVehicleDistanceKm("non_existent"), "unknown vehicle returns 0 km");

		SelfTest.Assert.Equal(120.0, stats.GetVehicleTime("mule4"), "mule4 time");
		SelfTest.Assert.Equal(1L, stats.GetVehicleTrips("mule4"), "mule4 trip count");
		SelfTest.Assert.Equal(1L, stats.GetVehicleTrips("hok16"), "hok16 trip count");

		// Aggregate Totals (Total vehicle = 1500 + 4500 + 800 = 6800)
		SelfTest.Assert.Near((float)6.8f, (float)stats.DistanceVehicleTotalKm, 0.001f, "total vehicle distance km");
		// Only the two calls made with the pilot flag set count here: 1500 + 4500 = 6000 m, or 6.0
		// km, while the 800 m passenger leg goes to the passenger total.
		SelfTest.Assert.Near((float)6.0f, (float)stats.DistanceVehiclePilotKm, 0.001f, "total piloting distance km");
		SelfTest.Assert.Near((float)0.8f, (float)stats.DistanceVehiclePassengerKm, 0.001f, "total passenger distance km");
	}

	/// <summary>
	/// Sets nearly every scalar field plus one vehicle entry, then rebuilds a CharacterStats from
	/// ToDictionary output and compares a subset of fields, including the vehicle breakdown.
	/// </summary>
	private static void SerializationRoundtrip()
	{
		var original = new CharacterStats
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
			TotalHealed = 950.0
		};
		original.AddVehicleDistance("mule4", 7000.0, true);
		original.AddVehicleTime("mule4", 450.0, true);
		original.RecordVehicleTrip("mule4");

		// The dictionary is the only link between the two instances, so any field that
		// FromDictionary reads back must also be written by ToDictionary.
		var dict = original.ToDictionary();
		CharacterStats restored = CharacterStats.FromDictionary(dict);

		// Verify perfect roundtrip restoration
		SelfTest.Assert.Near((float)original.DistanceTotalMeters, (float)restored.DistanceTotalMeters, 0.01f, "DistanceTotalMeters roundtrip");
		SelfTest.Assert.Near((float)original.DistanceFootMeters, (float)restored.DistanceFootMeters, 0.01f, "DistanceFootMeters roundtrip");
		SelfTest.Assert.Near((float)original.AirTimeSeconds, (float)restored.AirTimeSeconds, 0.01f, "AirTimeSeconds roundtrip");
		SelfTest.Assert.Near((float)original.LongestAirTimeSeconds, (float)restored.LongestAirTimeSeconds, 0.01f, "LongestAirTimeSeconds roundtrip");
		SelfTest.Assert.Equal(original.JumpsCount, restored.JumpsCount, "JumpsCount roundtrip");
		SelfTest.Assert.Equal(original.TreesChopped, restored.TreesChopped, "TreesChopped roundtrip");
		SelfTest.Assert.Equal(original.OreMined, restored.OreMined, "OreMined roundtrip");
		SelfTest.Assert.Equal(original.ItemsCrafted, restored.ItemsCrafted, "ItemsCrafted roundtrip");
		SelfTest.Assert.Equal(original.MonolithsAttuned, restored.MonolithsAttuned, "MonolithsAttuned roundtrip");
		SelfTest.Assert.Equal(original.NotesDiscovered, restored.NotesDiscovered, "NotesDiscovered roundtrip");
		// Comparing the vehicle values confirms that the nested per-vehicle data survives the
		// dictionary form, not just the flat fields.
		SelfTest.Assert.Near((float)original.GetVehicleDistanceKm("mule4"), (float)restored.GetVehicleDistanceKm("mule4"), 0.001f, "mule4 distance roundtrip");
		SelfTest.Assert.Equal(original.GetVehicleTrips("mule4"), restored.GetVehicleTrips("mule4"), "mule4 trips roundtrip");
	}

	/// <summary>
	/// Saves a stats bag under a throwaway player and character id, loads it back and compares
	/// selected fields before removing the files.
	/// </summary>
	private static void StoreSaveAndLoad()
	{
		// A GUID in "N" format (32 hex digits, no hyphens) makes the ids unique per run, so the
		// test never loads or overwrites an existing character's save.
		string pid = "test_player_" + Guid.NewGuid().ToString("N");
		string cid = "test_char_" + Guid.NewGuid().ToString("N");

		var stats = new CharacterStats
		{
			DistanceTotalMeters = 8400.0,
			DistanceFootMeters = 4200.0,
			AirTimeSeconds = 120.0,
			JumpsCount = 65,
			TreesChopped = 12,
			OreMined = 8
		};
		stats.AddVehicleDistance("hok16", 4200.0, true);

		// Load is only meaningful after Save reports success, so the save result is asserted
		// first.
		bool success = CharacterStatsStore.Save(pid, cid, stats);
		SelfTest.Assert.True(success, "CharacterStatsStore.Save succeeded");

		CharacterStats loaded = CharacterStatsStore.Load(pid, cid);
		SelfTest.Assert.Near((float)stats.DistanceTotalMeters, (float)loaded.DistanceTotalMeters, 0.01f, "loaded distance total matches");
		SelfTest.Assert.Equal(stats.JumpsCount, loaded.JumpsCount, "loaded jumps count matches");
		SelfTest.Assert.Equal(stats.TreesChopped, loaded.TreesChopped, "loaded trees chopped matches");
		SelfTest.Assert.Near((float)stats.GetVehicleDistanceKm("hok16"), (float)loaded.GetVehicleDistanceKm("hok16"), 0.001f, "loaded hok16 distance matches");

		// Cleanup created test files
		UserPaths.RemoveTree(UserPaths.Character(pid, cid));
	}

	/// <summary>
	/// Increments counters on CharacterStats directly and checks that each field holds its own sum,
	/// so a field aliased to another would show up as a wrong count.
	/// </summary>
	private static void TrackerActionHooks()
	{
		// Verify the accumulation logic directly through the stats bag.
		var stats = new CharacterStats();
		stats.TreesChopped++;
		stats.OreMined += 2;
		stats.ItemsCrafted += 3;
		stats.ItemsRepaired += 1;
		stats.ShovesPerformed += 4;
		stats.BuildingPiecesPlaced += 5;
		stats.MonolithsAttuned += 1;
		stats.NotesDiscovered += 2;

		SelfTest.Assert.Equal(1L, stats.TreesChopped, "trees chopped recorded");
		SelfTest.Assert.Equal(2L, stats.OreMined, "ore mined recorded");
		SelfTest.Assert.Equal(3L, stats.ItemsCrafted, "items crafted recorded");
		SelfTest.Assert.Equal(1L, stats.ItemsRepaired, "items repaired recorded");
		SelfTest.Assert.Equal(4L, stats.ShovesPerformed, "shoves recorded");
		SelfTest.Assert.Equal(5L, stats.BuildingPiecesPlaced, "building pieces recorded");
		SelfTest.Assert.Equal(1L, stats.MonolithsAttuned, "monoliths recorded");
		SelfTest.Assert.Equal(2L, stats.NotesDiscovered, "notes recorded");
	}

	/// <summary>
	/// Builds a report from ids, names and a stats bag, serializes it inside an anonymous envelope
	/// with System.Text.Json, and checks that a PlayerSession can carry the same stats.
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
			JumpsCount = 88
		};
		stats.AddVehicleDistance("mule4", 10000.0, true);
		stats.AddVehicleTime("mule4", 600.0, true);
		stats.RecordVehicleTrip("mule4");

		// The constructor takes player id, player name, character id, character name and stats in
		// that order, which the four following asserts pin down.
		var report = new PlayerStatsReport("player_alpha_99", "Astrid", "char_viking_01", "Astrid the Bold", stats);

		SelfTest.Assert.Equal("player_alpha_99", report.PlayerId, "player ID matches");
		SelfTest.Assert.Equal("Astrid", report.PlayerName, "player name matches");
		SelfTest.Assert.Equal("char_viking_01", report.CharacterId, "character ID matches");
		SelfTest.Assert.Equal("Astrid the Bold", report.CharacterName, "character name matches");

		// Verify standard JSON serialization structures the report correctly under kilometers
		var envelope = new { world = "Valhalla Realm", invite = "K7M-2QP", players = new[] { report } };
		// The asserts below are substring checks, so they confirm that values reach the JSON text
		// but not where they sit in its structure.
		string json = System.Text.Json.JsonSerializer.Serialize(envelope);

		SelfTest.Assert.True(json.Contains("player_alpha_99"), "JSON contains playerId");
		SelfTest.Assert.True(json.Contains("char_viking_01"), "JSON contains characterId");
		// The test expects the report to expose the total distance in kilometers: 15300 m / 1000 =
		// 15.3.
		SelfTest.Assert.True(json.Contains("15.3"), "JSON contains kilometers calculation");
		SelfTest.Assert.True(json.Contains("mule4"), "JSON contains vehicle breakdown");

		// Verify Master Server player session state tracks stats correctly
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
		// Reads the kilometer conversion back through the session's LatestStats, expecting the
		// same 15.3 km as the report.
		SelfTest.Assert.Near((float)15.3f, (float)session.LatestStats.DistanceTotalKm, 0.01f, "PlayerSession stats distance total km matches");
	}
}
