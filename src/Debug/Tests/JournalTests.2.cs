// ======================================================================
// Journal and survival objectives tests
//
// Tests for the story fragment system, including:
//   - Catalog validation and determinism
//   - Landmark note placement determinism
//   - Discovery tracking and event firing
//   - Objective progression and completion
//   - Persistence round-trip (save/load)
//   - Proximity and nearest-note queries
//
// All tests use single-threaded direct method calls.
// ======================================================================

using System;
using System.Collections.Generic;
using System.Linq;

using Godot;

using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Progression;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Each test builds its own terrain or JournalStore, and every store gets its own save path, so the
/// tests share no state beyond the Seeds array and can run in any order.
/// </summary>
public static class JournalTests
{
	/// <summary>
	/// Adds the eight journal tests to the suite; the strings passed to suite.Test are the names a
	/// failure is reported under.
	/// </summary>
	public static void Register(SelfTest.Suite suite)
	{
		suite.Test("catalog notes are fully authored and unique", CatalogNotesValid);
		suite.Test("progression objectives are defined and valid", CatalogObjectivesValid);
		suite.Test("landmark note siting is deterministic and pure", NoteSitingDeterministic);
		suite.Test("landmark pads receive story fragments based on type", LandmarkPadDistribution);
		suite.Test("journal store tracks discoveries and prevents duplicates", DiscoveryTracking);
		suite.Test("objectives transition through progress to completion", ObjectiveProgression);
		suite.Test("journal store persists and restores state", PersistenceRoundTrip);
		suite.Test("proximity queries find nearest note within reach", ProximityQueries);
	}

	// ------------------------- fixed-seed fixtures ---------------------

	// A few representative seeds.
	private static readonly int[] Seeds = [4242, 12345, 777];

	// ====================================== Catalog tests ==============

	private static void CatalogNotesValid()
	{
		// Verify catalog is non-empty
		SelfTest.Assert.True(
			JournalCatalog.All.Count >= 8,
			$"expected at least 8 story fragments, got {JournalCatalog.All.Count}");

		// Verify all notes are unique and well-formed
		var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		// Ids go into a case-insensitive set, so ids that differ only in letter case, such as
		// "Spire" and "spire", count as duplicates.
		foreach (var note in JournalCatalog.All)
		{
			SelfTest.Assert.True(!string.IsNullOrWhiteSpace(note.Id), "note id is empty");
			SelfTest.Assert.True(ids.Add(note.Id), $"duplicate note id: " + note.Id);
			SelfTest.Assert.True(!string.IsNullOrWhiteSpace(note.Title), "note " + note.Id + " title is empty");
			SelfTest.Assert.True(!string.IsNullOrWhiteSpace(note.Subtitle), "note " + note.Id + " subtitle is empty");
			SelfTest.Assert.True(!string.IsNullOrWhiteSpace(note.Quote), "note " + note.Id + " quote is empty");
			SelfTest.Assert.True(!string.IsNullOrWhiteSpace(note.Content), "note " + note.Id + " content is empty");
			SelfTest.Assert.True(!string.IsNullOrWhiteSpace(note.LocationHint), "note " + note.Id + " location hint is empty");

			// Verify lookup works
			var found = JournalCatalog.TryGet(note.Id, out var retrieved);
			// The lookup must return each note under its own id; an entry that TryGet cannot find,
			// or that maps to another note, fails here.
			SelfTest.Assert.True(found, $"TryGet failed for " + note.Id);
			SelfTest.Assert.Equal(note.Id, retrieved.Id, "retrieved note ID mismatch");
		}
	}

	private static void CatalogObjectivesValid()
	{
		// Verify catalog is non-empty
		SelfTest.Assert.True(
			ObjectivesCatalog.All.Count >= 8,
			$"expected at least 8 objectives, got {ObjectivesCatalog.All.Count}");

		// Verify all objectives are unique and well-formed
		var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		foreach (var obj in ObjectivesCatalog.All)
		{
			SelfTest.Assert.True(!string.IsNullOrWhiteSpace(obj.Id), "objective id is empty");
			SelfTest.Assert.True(ids.Add(obj.Id), $"duplicate objective id: " + obj.Id);
			SelfTest.Assert.True(!string.IsNullOrWhiteSpace(obj.Title), "objective " + obj.Id + " title is empty");
			SelfTest.Assert.True(!string.IsNullOrWhiteSpace(obj.Description), "objective " + obj.Id + " description is empty");
			SelfTest.Assert.True(!string.IsNullOrWhiteSpace(obj.Hint), "objective " + obj.Id + " hint is empty");
			// A target count below one is rejected, so every objective needs at least one
			// increment before it can complete.
			SelfTest.Assert.True(obj.TargetCount >= 1, "objective " + obj.Id + " target count must be >= 1");

			// Verify lookup works
			var found = ObjectivesCatalog.TryGet(obj.Id, out var retrieved);
			SelfTest.Assert.True(found, $"TryGet failed for " + obj.Id);
			SelfTest.Assert.Equal(obj.Id, retrieved.Id, "retrieved objective ID mismatch");
		}
	}

	// ==================== Landmark siting tests ======================

	private static void NoteSitingDeterministic()
	{
		// Create a synthetic landmark
		var synth = new LandmarkFeature(
			kind: LandmarkKind.Outpost,
			x: 120.0f,
			z: -240.0f,
			footprint: 32.0f,
			padHeight: 42.0f);

		// A flat ground at 42 m, matching the synthetic padHeight, means the placement cannot
		// depend on real terrain; being static, the function captures nothing that could differ
		// between the two calls.
		static float HeightAt(float x, float z) => 42.0f;

		// Assign a note twice
		var placed1 = LandmarkNotes.TryPlace(synth, HeightAt, out var placement1);
		// TryPlace is called twice with identical inputs, and each result must succeed before the
		// fields are compared.
		SelfTest.Assert.True(placed1, "TryPlace failed for p1");
		var placed2 = LandmarkNotes.TryPlace(synth, HeightAt, out var placement2);
		SelfTest.Assert.True(placed2, "TryPlace failed for p2");

		// Same ID, type, position, yaw
		SelfTest.Assert.Equal(placement1.Id.Packed, placement2.Id.Packed, "note id not deterministic");
		SelfTest.Assert.Equal(placement1.NoteIdString, placement2.NoteIdString, "note type not deterministic");
		// Position and yaw are compared directly, so a placement that adds any per-call variation,
		// even a tiny one, fails this check.
		SelfTest.Assert.Equal(placement1.Position.X, placement2.Position.X, "note X not deterministic");
		SelfTest.Assert.Equal(placement1.Position.Z, placement2.Position.Z, "note Z not deterministic");
		SelfTest.Assert.Equal(placement1.Yaw, placement2.Yaw, "note Yaw not deterministic");
	}

	private static void LandmarkPadDistribution()
	{
		// For fixed seeds, find landmarks and verify each gets a valid note
		foreach (var seed in Seeds)
		{
			// A fresh terrain is built for each seed with the "archipelago" preset, so each seed's
			// pads are found independently.
			var terrain = new TerrainField(new WorldSeed(seed), WorldPreset.Resolve("archipelago"));
			var landmarks = new List<LandmarkFeature>();

			// Enumerate landmarks within a wide window
			foreach (var feature in terrain.Features.Enumerate(0, 0, 8000))
			{
				// Only LandmarkFeature entries are kept, and every other feature kind in the 8000
				// window is ignored.
				if (feature is LandmarkFeature pad)
				{
					landmarks.Add(pad);
				}
			}

			// A seed with no pads in the window fails here, before any placement is tried.
			SelfTest.Assert.True(landmarks.Count > 0, $"seed {seed} has no landmark pads");

			// For each pad, verify a note placement is valid
			foreach (var pad in landmarks)
			{
				// The height callback returns this pad's own PadHeight, so placement sees a flat
				// pad whatever the real terrain holds; each loop pass captures its own pad.
				var placed = LandmarkNotes.TryPlace(
	pad,
	(float x, float z) => pad.PadHeight,
	out var placement);

				// Should always succeed
				SelfTest.Assert.True(placed, "note placement failed");

				// Verify type matches location
				if (MonolithSites.StandsOn(pad))
				{
					// The monolith check runs first, so a pad that StandsOn a monolith is held to
					// the monolith notes even if its Kind is Settlement; pads of any other kind
					// only need a successful placement.
					SelfTest.Assert.True(
	placement.NoteIdString == JournalCatalog.FirstSpire.Id
		|| placement.NoteIdString == JournalCatalog.ProtocolInit.Id,
	"monolith pad should have first_spire or protocol_init, got " + placement.NoteIdString);
				}
				else if (pad.Kind == LandmarkKind.Settlement)
				{
					SelfTest.Assert.True(
	placement.NoteIdString == JournalCatalog.ArchitectLedger.Id
		|| placement.NoteIdString == JournalCatalog.RhythmOfSurvival.Id,
	"settlement pad should have architect_ledger or rhythm_of_survival, got " + placement.NoteIdString);
				}
			}
		}
	}

	// ======================== journal store tests ====================

	private static void DiscoveryTracking()
	{
		var store = new JournalStore();
		store.SetSavePath("user://test_journal_discovery.json"); // Use test-specific path

		// The assertions below expect zero discoveries after Reset, whatever an earlier run left
		// at this path.
		store.Reset();

		SelfTest.Assert.Equal(0, store.DiscoveredNotes.Count, "initial discovered count should be 0");
		SelfTest.Assert.False(
			store.IsNoteDiscovered(JournalCatalog.FirstSpire.Id),
			"first_spire should not be discovered initially");

		// Track events
		JournalNote? eventNote = null;
		// The handler keeps the last note the event passed, and the check after the first
		// discovery reads it.
		store.NoteDiscovered += (note) => eventNote = note;

		// Discover first note
		var discovered = store.DiscoverNote(JournalCatalog.FirstSpire.Id);
		SelfTest.Assert.True(discovered, "first DiscoverNote call should return true");
		SelfTest.Assert.Equal(1, store.DiscoveredNotes.Count, "discovered count should be 1");
		SelfTest.Assert.True(store.IsNoteDiscovered(JournalCatalog.FirstSpire.Id), "first_spire should now be discovered");

		// Verify event fired
		SelfTest.Assert.True(
			eventNote is not null && eventNote.Id == JournalCatalog.FirstSpire.Id,
			"event did not receive discovered note");

		// Try to discover again (should not fire event or change count)
		var discoveredAgain = store.DiscoverNote(JournalCatalog.FirstSpire.Id);
		// A repeat discovery must return false and leave the count at one.
		SelfTest.Assert.False(discoveredAgain, "second DiscoverNote call on same note should return false");
		SelfTest.Assert.Equal(
			1,
			store.DiscoveredNotes.Count,
			"discovered count should remain 1");
	}

	private static void ObjectiveProgression()
	{
		var store = new JournalStore();
		store.SetSavePath("user://test_journal_objectives.json"); // Use test-specific path

		store.Reset();

		// With a target of 3, the increments below trace as 0, then 1 (not complete), then 1 + 2 =
		// 3 (complete).
		var objId = ObjectivesCatalog.LoreSeeker.Id; // TargetCount = 3

		// Initial state
		SelfTest.Assert.Equal(0, store.GetObjectiveProgress(objId), "initial progress should be 0");
		SelfTest.Assert.False(store.IsObjectiveCompleted(objId), "initial state should not be completed");

		// Track events
		SurvivalObjective? completedEvent = null;
		// Records the objective passed to the completion event, so the check after the second
		// increment can tell whether it fired for this id.
		store.ObjectiveCompleted += (obj) => completedEvent = obj;

		// Increment partially
		store.IncrementObjective(objId, 1);
		SelfTest.Assert.Equal(1, store.GetObjectiveProgress(objId), "progress should be 1");
		SelfTest.Assert.False(store.IsObjectiveCompleted(objId), "state should not be completed at 1/3");

		// Increment again
		store.IncrementObjective(objId, 2);
		SelfTest.Assert.Equal(
			3,
			store.GetObjectiveProgress(objId),
			"progress should be 3");
		SelfTest.Assert.True(
			store.IsObjectiveCompleted(objId),
			"state should now be completed");

		// Verify event fired
		SelfTest.Assert.True(
			completedEvent is not null && completedEvent.Id == objId,
			"completed event not fired");

		// Test CompleteObjective directly.
		var awaken = ObjectivesCatalog.Awaken.Id;
		// CompleteObjective marks Awaken complete without any increments, which is a second path
		// to the completed state.
		store.CompleteObjective(awaken);
		SelfTest.Assert.True(store.IsObjectiveCompleted(awaken), "awaken should be completed");
	}

	/// <summary>
	/// Store A saves, and store B, a separate instance on the same path, loads. This checks that
	/// the state comes back from the file, since B shares no memory with A.
	/// </summary>
	private static void PersistenceRoundTrip()
	{
		const string testPath = "user://test_journal_persist.json";

		// Store A: discover notes and complete objective
		var storeA = new JournalStore();
		// The path is set before Reset and Save, so that A's write lands where B reads.
		storeA.SetSavePath(testPath);
		storeA.Reset();
		storeA.DiscoverNote(JournalCatalog.FirstSpire.Id);
		storeA.DiscoverNote(JournalCatalog.SanctuaryPlateau.Id);
		storeA.CompleteObjective(ObjectivesCatalog.Awaken.Id);
		storeA.Save();

		// Store B: load from file
		var storeB = new JournalStore();
		storeB.SetSavePath(testPath);
		storeB.Load();

		// Verify restoration
		SelfTest.Assert.True(
			storeB.IsNoteDiscovered(JournalCatalog.FirstSpire.Id),
			"storeB missing first_spire");
		SelfTest.Assert.True(
			storeB.IsNoteDiscovered(JournalCatalog.SanctuaryPlateau.Id),
			"storeB missing sanctuary_plateau");
		SelfTest.Assert.False(
			storeB.IsNoteDiscovered(JournalCatalog.Awakening.Id),
			"storeB should not have awakening");
		// The count must be exactly two, so Load must not add notes that A never discovered, such
		// as Awakening.
		SelfTest.Assert.Equal(
			2,
			storeB.DiscoveredNotes.Count,
			"storeB discovered count mismatch");
		SelfTest.Assert.True(
			storeB.IsObjectiveCompleted(ObjectivesCatalog.Awaken.Id),
			"storeB awaken not completed");
		// A never increments LoreSeeker directly, yet B is expected to show progress 2, one for
		// each of the two notes A discovered, so this test holds that DiscoverNote advances that
		// objective and that the progress is saved.
		SelfTest.Assert.Equal(
			2,
			storeB.GetObjectiveProgress(ObjectivesCatalog.LoreSeeker.Id),
			"storeB lore_seeker progress mismatch");
	}

	// ==================== proximity tests ============================

	private static void ProximityQueries()
	{
		// The radius of the first query, in metres.
		const float radiusM = 5.0f;

		// Seed 4242 and the "archipelago" preset match the fixtures above; the window here is 4000
		// instead of 8000.
		var terrain = new TerrainField(new WorldSeed(4242), WorldPreset.Resolve("archipelago"));
		var landmarks = new List<LandmarkFeature>();

		// Find a landmark
		foreach (var feature in terrain.Features.Enumerate(0, 0, 4000))
		{
			if (feature is LandmarkFeature found)
			{
				landmarks.Add(found);
				// Only the first landmark is needed, so the scan stops at it.
				break;
			}
		}

		SelfTest.Assert.True(landmarks.Count > 0, "no pads found");

		var pad = landmarks[0];
		// The same constant height goes to TryPlace and to Nearest, so both calls see the same
		// ground.
		static float HeightAt(float x, float z) => 30.0f;

		// The placement gives the position and id that the two queries are checked against.
		var placed = LandmarkNotes.TryPlace(pad, HeightAt, out var placement);
		SelfTest.Assert.True(placed, "TryPlace failed");

		// Query nearest at placement position
		var nearestResult = LandmarkNotes.Nearest(terrain, placement.Position.X, placement.Position.Z, radiusM, HeightAt);

		// A query at the note's own position lies well inside 5 m, so Nearest must return a value,
		// and its id must match the placed note.
		SelfTest.Assert.True(nearestResult is not null, "should find note within 5 m");
		SelfTest.Assert.Equal(
			placement.Id.Packed,
			nearestResult!.Value.Id.Packed,
			"found wrong note");

		// Query far away
		var farResult = LandmarkNotes.Nearest(terrain, placement.Position.X + 50.0f, placement.Position.Z + 50.0f, 2.0f, HeightAt);

		// An offset of 50 m on both X and Z puts the query about 70.7 m away, since the square
		// root of 50² + 50² = 5000 is about 70.7, far beyond the 2 m radius.
		SelfTest.Assert.False(farResult is not null, "should not find note 70 m away with 2 m radius");
	}
}
