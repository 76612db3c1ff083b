using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Progression;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Regression suite for the journal and objectives systems.
/// Covers catalog validation, pad landmark siting, discovery persistence,
/// objective progression, save/load round-trip, and proximity queries.
/// </summary>
public static class JournalTests
{
    /// <summary>
    /// Fixed seeds make the terrain-based tests repeat exactly. A failure names its seed, so it can
    /// be reproduced on its own.
    /// </summary>
    private static readonly int[] Seeds = { 4242, 12345, 777 };

    /// <summary>Register the journal test suite.</summary>
    public static void Register(SelfTest.Suite suite)
    {
        // Each entry pairs a readable name with the method it runs. The suite reports by that
        // name, so keep the names distinct.
        suite.Test("catalog notes are fully authored and unique", CatalogNotesValid);
        suite.Test("progression objectives are defined and valid", CatalogObjectivesValid);
        suite.Test("landmark note siting is deterministic and pure", NoteSitingDeterministic);
        suite.Test("landmark pads receive story fragments based on type", LandmarkPadDistribution);
        suite.Test("journal store tracks discoveries and prevents duplicates", DiscoveryTracking);
        suite.Test("objectives transition through progress to completion", ObjectiveProgression);
        suite.Test("journal store persists and restores state", PersistenceRoundTrip);
        suite.Test("proximity queries find nearest note within reach", ProximityQueries);
        suite.Test("each character keeps its own journal; the old shared one goes to the first",
            PerCharacter);
    }

    // =========================================================================
    //  PER-CHARACTER JOURNALS
    // =========================================================================

    /// <summary>
    ///  A legacy un-suffixed journal.json is the SHARED journal from before characters sorted
    ///  themselves out. The first one in keeps it — nothing is lost — and then owns it; every
    ///  character after that starts empty and keeps its own. Their lore is their own.
    /// </summary>
    private static void PerCharacter()
    {
        string sharedPath = "user://test_journal_chars/journal.json";
        string alicePath = "user://test_journal_chars/alice/journal.json";
        string bobPath = "user://test_journal_chars/bob/journal.json";
        // Files from an earlier run would hand alice or bob a journal before the test starts.
        // Clearing them first makes every run begin from the same state.
        foreach (string path in new[] { sharedPath, alicePath, bobPath })
        {
            if (FileAccess.FileExists(path))
                DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
        }

        // There's an old shared journal, and someone's signed in: they get it. Exactly once.
        JournalStore store = new();
        // Writes one discovered note to the un-suffixed path, which stands in as the legacy shared
        // journal the first character should inherit.
        store.SetSavePath(sharedPath);
        store.DiscoverNote(JournalCatalog.FirstSpire.Id);
        store.Save();

        // A fresh store is used so that alice's note can only come from the file on disk, not from
        // memory left in the first store.
        store = new JournalStore();
        int changed = 0;
        store.StateChanged += () => changed++;
        // The second argument is the legacy shared path. The assertions below expect the first
        // switch to move that file into alice's path, raise StateChanged once and load its notes.
        store.SwitchTo(alicePath, sharedPath);
        SelfTest.Assert.True(store.IsNoteDiscovered(JournalCatalog.FirstSpire.Id),
            "alice, first in, takes the shared journal over");
        SelfTest.Assert.False(FileAccess.FileExists(sharedPath), "and it is moved, not copied");
        SelfTest.Assert.Equal(1, changed, "the switch is announced once");

        // Bob starts somewhere else: from nothing.
        store.DiscoverNote(JournalCatalog.SanctuaryPlateau.Id);
        store.SwitchTo(bobPath, sharedPath);
        // The shared file was already moved to alice, so bob has nothing to inherit and begins
        // empty.
        SelfTest.Assert.Equal(0, store.DiscoveredNotes.Count, "bob starts with an empty journal");
        store.DiscoverNote(JournalCatalog.Awakening.Id);

        // And back: alice finds HER journal, not bob's, and bob finds his in the morning.
        store.SwitchTo(alicePath, sharedPath);
        // Both finds are checked on return to alice: her own find must be kept and bob's find must
        // not leak into her journal.
        SelfTest.Assert.True(store.IsNoteDiscovered(JournalCatalog.SanctuaryPlateau.Id), "alice's own find is kept");
        SelfTest.Assert.False(store.IsNoteDiscovered(JournalCatalog.Awakening.Id), "and bob's is not hers");

        // Records the event count so the next call can prove that switching to the already-open
        // path neither reloads nor announces a change.
        int before = changed;
        store.SwitchTo(alicePath, sharedPath);
        SelfTest.Assert.Equal(before, changed, "switching to the journal already open does nothing");

        // Bob's Awakening find is expected to have been saved when the store switched back to
        // alice. FirstSpire must be absent, which confirms the legacy file went to one character
        // only.
        store.SwitchTo(bobPath, sharedPath);
        SelfTest.Assert.True(store.IsNoteDiscovered(JournalCatalog.Awakening.Id), "bob's find is in his file");
        SelfTest.Assert.False(store.IsNoteDiscovered(JournalCatalog.FirstSpire.Id),
            "and the shared note went to alice only");
    }

    // =========================================================================
    //  CATALOG VALIDATION TESTS
    // =========================================================================

    /// <summary>
    /// Verify all story fragments are fully authored and have unique IDs.
    /// </summary>
    private static void CatalogNotesValid()
    {
        // A lower bound rather than an exact count, so adding notes does not break the test, but
        // losing some does.
        SelfTest.Assert.True(JournalCatalog.All.Count >= 8,
            $"expected at least 8 story fragments, got {JournalCatalog.All.Count}");

        // Ids are compared case-insensitively, so "first_spire" and "First_Spire" would be
        // reported as duplicates.
        HashSet<string> seenIds = new(StringComparer.OrdinalIgnoreCase);
        foreach (JournalNote note in JournalCatalog.All)
        {
            // Blank ids are rejected before the duplicate check's message is built from them.
            SelfTest.Assert.True(!string.IsNullOrWhiteSpace(note.Id), "note id is empty");
            SelfTest.Assert.True(seenIds.Add(note.Id), $"duplicate note id: {note.Id}");
            SelfTest.Assert.True(!string.IsNullOrWhiteSpace(note.Title), $"note {note.Id} title is empty");
            SelfTest.Assert.True(!string.IsNullOrWhiteSpace(note.Subtitle), $"note {note.Id} subtitle is empty");
            SelfTest.Assert.True(!string.IsNullOrWhiteSpace(note.Quote), $"note {note.Id} quote is empty");
            SelfTest.Assert.True(!string.IsNullOrWhiteSpace(note.Content), $"note {note.Id} content is empty");
            SelfTest.Assert.True(!string.IsNullOrWhiteSpace(note.LocationHint), $"note {note.Id} location hint is empty");

            // Verify TryGet round-trip
            SelfTest.Assert.True(JournalCatalog.TryGet(note.Id, out JournalNote retrieved),
                $"TryGet failed for {note.Id}");
            // Confirms that TryGet resolves each listed id to the entry with that id, so lookup
            // and enumeration agree.
            SelfTest.Assert.Equal(note.Id, retrieved.Id, $"retrieved note ID mismatch");
        }
    }

    /// <summary>
    /// Verify all progression objectives are defined with valid target counts.
    /// </summary>
    private static void CatalogObjectivesValid()
    {
        // Same lower-bound rule as the note catalog: at least 8 objectives must be defined.
        SelfTest.Assert.True(ObjectivesCatalog.All.Count >= 8,
            $"expected at least 8 objectives, got {ObjectivesCatalog.All.Count}");

        HashSet<string> seenIds = new(StringComparer.OrdinalIgnoreCase);
        foreach (SurvivalObjective obj in ObjectivesCatalog.All)
        {
            SelfTest.Assert.True(!string.IsNullOrWhiteSpace(obj.Id), "objective id is empty");
            SelfTest.Assert.True(seenIds.Add(obj.Id), $"duplicate objective id: {obj.Id}");
            SelfTest.Assert.True(!string.IsNullOrWhiteSpace(obj.Title), $"objective {obj.Id} title is empty");
            SelfTest.Assert.True(!string.IsNullOrWhiteSpace(obj.Description), $"objective {obj.Id} description is empty");
            SelfTest.Assert.True(!string.IsNullOrWhiteSpace(obj.Hint), $"objective {obj.Id} hint is empty");
            // A target of zero would make an objective complete before any progress, so at least 1
            // is required.
            SelfTest.Assert.True(obj.TargetCount >= 1, $"objective {obj.Id} target count must be >= 1");

            // Verify TryGet round-trip
            SelfTest.Assert.True(ObjectivesCatalog.TryGet(obj.Id, out SurvivalObjective retrieved),
                $"TryGet failed for {obj.Id}");
            // Confirms that TryGet resolves each objective id to the entry with that id.
            SelfTest.Assert.Equal(obj.Id, retrieved.Id, $"retrieved objective ID mismatch");
        }
    }

    // =========================================================================
    //  STORY FRAGMENT PLACEMENT TESTS
    // =========================================================================

    /// <summary>
    /// Verify note siting is deterministic and does not mutate input.
    /// </summary>
    private static void NoteSitingDeterministic()
    {
        // The argument order is kind, then four numbers; only the kind is used by name elsewhere
        // in these tests.
        LandmarkFeature pad = new(LandmarkKind.Outpost, 120f, -240f, 32f, 42f);
        // Placing from both the original and this second variable, then comparing, checks that
        // TryPlace gives the same result for the same pad values.
        LandmarkFeature padCopy = pad;

        // The height callback returns a constant, so terrain cannot be a source of difference
        // between the two placements.
        static float HeightAt(float x, float z) => 42f;

        bool placed1 = LandmarkNotes.TryPlace(padCopy, HeightAt, out NotePlacement a);
        SelfTest.Assert.True(placed1, "TryPlace failed for p1");

        bool placed2 = LandmarkNotes.TryPlace(pad, HeightAt, out NotePlacement b);
        SelfTest.Assert.True(placed2, "TryPlace failed for p2");

        // Every output field is compared: packed id, note id string, X, Z and yaw. A random or
        // time-based choice in any of them would fail here.
        SelfTest.Assert.Equal(a.Id.Packed, b.Id.Packed, "note id not deterministic");
        SelfTest.Assert.Equal(a.NoteIdString, b.NoteIdString, "note type not deterministic");
        SelfTest.Assert.Equal(a.Position.X, b.Position.X, "note X not deterministic");
        SelfTest.Assert.Equal(a.Position.Z, b.Position.Z, "note Z not deterministic");
        SelfTest.Assert.Equal(a.Yaw, b.Yaw, "note Yaw not deterministic");
    }

    /// <summary>
    /// Verify that pads placed from the real terrain receive the correct narrative fragment based on their type:
    /// Monolith pads → first_spire or protocol_init, Settlement pads → architect_ledger or rhythm_of_survival.
    /// </summary>
    private static void LandmarkPadDistribution()
    {
        foreach (int seed in Seeds)
        {
            // Real archipelago terrain is used so that pads come from the actual generator rather
            // than hand-built values.
            TerrainField field = new(new WorldSeed(seed),
                WorldPreset.Resolve("archipelago"));

            List<LandmarkFeature> pads = new();
            // Only landmark features are collected from the enumerated area. Other feature types
            // are ignored.
            foreach (TerrainFeature feature in field.Features.Enumerate(0f, 0f, 8000f))
            {
                if (feature is LandmarkFeature pad)
                    pads.Add(pad);
            }

            // Guards against a vacuous pass: with no pads, the checks below would never run.
            SelfTest.Assert.True(pads.Count > 0, $"seed {seed} has no landmark pads");

            foreach (LandmarkFeature pad in pads)
            {
                // The height callback returns the pad's own height, so placement sees flat ground
                // at pad level.
                bool placed = LandmarkNotes.TryPlace(pad,
                    (x, z) => pad.PadHeight, out NotePlacement placement);
                SelfTest.Assert.True(placed, "note placement failed");

                // Check narrative fragment type by LandmarkKind and MonolithSites.StandsOn
                if (MonolithSites.StandsOn(pad))
                {
                    // Monolith pads host first_spire or protocol_init
                    SelfTest.Assert.True(placement.NoteIdString == JournalCatalog.FirstSpire.Id ||
                        placement.NoteIdString == JournalCatalog.ProtocolInit.Id,
                        $"monolith pad should have first_spire or protocol_init, got {placement.NoteIdString}");
                }
                else if (pad.Kind == LandmarkKind.Outpost)
                {
                    // Settlement pads host architect_ledger or rhythm_of_survival
                    SelfTest.Assert.True(placement.NoteIdString == JournalCatalog.ArchitectLedger.Id ||
                        placement.NoteIdString == JournalCatalog.RhythmOfSurvival.Id,
                        $"settlement pad should have architect_ledger or rhythm_of_survival, got {placement.NoteIdString}");
                }
            }
        }
    }

    // =========================================================================
    //  JOURNAL STORE TESTS
    // =========================================================================

    /// <summary>
    /// Verify that discovering notes updates state, fires events, and prevents duplicates.
    /// </summary>
    private static void DiscoveryTracking()
    {
        // Each store test uses its own file name so the tests cannot read each other's saved
        // state.
        string testPath = "user://test_journal_discovery.json";
        JournalStore store = new();
        store.SetSavePath(testPath);
        // The initial-state assertions that follow expect an empty store after Reset.
        store.Reset();

        // Initial state
        SelfTest.Assert.Equal(0, store.DiscoveredNotes.Count, "initial discovered count should be 0");
        SelfTest.Assert.False(store.IsNoteDiscovered(JournalCatalog.FirstSpire.Id),
            "first_spire should not be discovered initially");

        // Subscribe to event
        JournalNote? eventNote = null;
        // The handler records the note it receives. It is read after the first discovery and is
        // not reset before the repeat call.
        store.NoteDiscovered += (n) => eventNote = n;

        // Discover new note
        bool discovered = store.DiscoverNote(JournalCatalog.FirstSpire.Id);
        // DiscoverNote returns true only when the note was not already known. The same call is
        // also expected to raise NoteDiscovered with that note.
        SelfTest.Assert.True(discovered, "first DiscoverNote call should return true");
        SelfTest.Assert.Equal(1, store.DiscoveredNotes.Count, "discovered count should be 1");
        SelfTest.Assert.True(store.IsNoteDiscovered(JournalCatalog.FirstSpire.Id),
            "first_spire should now be discovered");
        SelfTest.Assert.True(eventNote != null && eventNote.Id == JournalCatalog.FirstSpire.Id,
            "event did not receive discovered note");

        // Re-discover same note (should be false, no event)
        bool revealed = store.DiscoverNote(JournalCatalog.FirstSpire.Id);
        // A repeat discovery returns false and leaves the count at 1, so duplicates neither add
        // entries nor count twice.
        SelfTest.Assert.False(revealed, "second DiscoverNote call on same note should return false");
        SelfTest.Assert.Equal(1, store.DiscoveredNotes.Count, "discovered count should remain 1");
    }

    /// <summary>
    /// Verify objective progression from started -> partial -> completed, including events.
    /// </summary>
    private static void ObjectiveProgression()
    {
        string testPath = "user://test_journal_objectives.json";
        JournalStore store = new();
        store.SetSavePath(testPath);
        store.Reset();

        // The assertion messages treat lore_seeker's target as 3. Increments of 1 and then 2 reach
        // it exactly.
        string objId = ObjectivesCatalog.LoreSeeker.Id;
        SelfTest.Assert.Equal(0, store.GetObjectiveProgress(objId), "initial progress should be 0");
        SelfTest.Assert.False(store.IsObjectiveCompleted(objId), "initial state should not be completed");

        // Sub to event
        SurvivalObjective? completedEvent = null;
        store.ObjectiveCompleted += (o) => completedEvent = o;

        // Increment
        store.IncrementObjective(objId, 1);
        SelfTest.Assert.Equal(1, store.GetObjectiveProgress(objId), "progress should be 1");
        SelfTest.Assert.False(store.IsObjectiveCompleted(objId), "state should not be completed at 1/3");

        // Increment again to hit threshold
        store.IncrementObjective(objId, 2);
        SelfTest.Assert.Equal(3, store.GetObjectiveProgress(objId), "progress should be 3");
        SelfTest.Assert.True(store.IsObjectiveCompleted(objId), "state should now be completed");
        SelfTest.Assert.True(completedEvent != null && completedEvent.Id == objId,
            "completed event not fired");

        // Complete explicitly
        string awakenId = ObjectivesCatalog.Awaken.Id;
        // CompleteObjective marks an objective done directly, without going through increments.
        store.CompleteObjective(awakenId);
        SelfTest.Assert.True(store.IsObjectiveCompleted(awakenId), "awaken should be completed");
    }

    /// <summary>
    /// Verify that saving and loading from disk round-trips state perfectly.
    /// </summary>
    private static void PersistenceRoundTrip()
    {
        string testPath = "user://test_journal_persist.json";

        // Write to disk
        JournalStore storeA = new();
        storeA.SetSavePath(testPath);
        // Reset before writing, so the saved file holds only the state built on the next lines.
        storeA.Reset();
        storeA.DiscoverNote(JournalCatalog.FirstSpire.Id);
        storeA.DiscoverNote(JournalCatalog.SanctuaryPlateau.Id);
        storeA.CompleteObjective(ObjectivesCatalog.Awaken.Id);
        // Save writes to the path set above. A new store that loads the same path can only see
        // this state through the file.
        storeA.Save();

        // Load into new instance
        JournalStore storeB = new();
        storeB.SetSavePath(testPath);
        storeB.Load();

        SelfTest.Assert.True(storeB.IsNoteDiscovered(JournalCatalog.FirstSpire.Id),
            "storeB missing first_spire");
        SelfTest.Assert.True(storeB.IsNoteDiscovered(JournalCatalog.SanctuaryPlateau.Id),
            "storeB missing sanctuary_plateau");
        SelfTest.Assert.False(storeB.IsNoteDiscovered(JournalCatalog.Awakening.Id),
            "storeB should not have awakening");
        // An exact count of 2 proves nothing extra, such as the never-found Awakening, was added
        // on load.
        SelfTest.Assert.Equal(2, storeB.DiscoveredNotes.Count, "storeB discovered count mismatch");

        SelfTest.Assert.True(storeB.IsObjectiveCompleted(ObjectivesCatalog.Awaken.Id),
            "storeB awaken not completed");
        // Only two notes were discovered and lore_seeker was never incremented directly. Expecting
        // 2 means each discovery is expected to advance lore_seeker by one, and that this count
        // survives the round-trip.
        SelfTest.Assert.Equal(
            2,
            storeB.GetObjectiveProgress(ObjectivesCatalog.LoreSeeker.Id),
            "storeB lore_seeker progress mismatch");
    }

    // =========================================================================
    //  PROXIMITY QUERY TESTS
    // =========================================================================

    /// <summary>
    /// Verify that Nearest finds notes within range and skips notes outside range.
    /// </summary>
    private static void ProximityQueries()
    {
        // Constant height keeps the placement and the later lookups on the same flat ground.
        static float HeightAt(float x, float z) => 30f;

        TerrainField field = new(new WorldSeed(4242),
            WorldPreset.Resolve("archipelago"));

        List<LandmarkFeature> pads = new();
        // The loop stops at the first landmark pad, since one note is enough for the distance
        // checks.
        foreach (TerrainFeature feature in field.Features.Enumerate(0f, 0f, 4000f))
        {
            if (feature is LandmarkFeature pad)
            {
                pads.Add(pad);
                break;
            }
        }
        SelfTest.Assert.True(pads.Count > 0, "no pads found");

        LandmarkFeature firstPad = pads[0];
        // TryPlace gives the note's exact position, which the lookups below are measured from.
        SelfTest.Assert.True(LandmarkNotes.TryPlace(firstPad, (x, z) => HeightAt(x, z), out NotePlacement placement),
            "TryPlace failed");

        // Test 1: find inside radius
        NotePlacement? found1 = LandmarkNotes.Nearest(field,
            (float)placement.Position.X, (float)placement.Position.Z, 5f, (x, z) => HeightAt(x, z));
        SelfTest.Assert.True(found1.HasValue, "should find note within 5 m");
        SelfTest.Assert.Equal(placement.Id.Packed, found1.Value.Id.Packed, "found wrong note");

        // Test 2: skip outside radius
        NotePlacement? found2 = LandmarkNotes.Nearest(field,
            (float)(placement.Position.X + 50.0), (float)(placement.Position.Z + 50.0), 2f, (x, z) => HeightAt(x, z));
        SelfTest.Assert.False(found2.HasValue, "should not find note 70 m away with 2 m radius");
    }
}
