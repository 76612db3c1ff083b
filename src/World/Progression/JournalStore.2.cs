/*
 * Keeps the player's discovered note ids and each objective's progress count and state in memory,
 * exposes one shared instance, and rewrites the whole state as JSON after each change. Gameplay
 * code calls the Report methods, which turn game events into CompleteObjective or DiscoverNote
 * calls. Those methods raise the events, call Save and then raise StateChanged. Each new note also
 * advances the LoreSeeker objective through IncrementObjective. Load lays the saved values over
 * the catalog defaults set by the constructor.
 */
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Progression;

/// <summary>
/// Single source of truth for the player's discovered M.A.R.R. notes and their
/// progress through the survival objectives. Persisted to a save file.
/// </summary>
public sealed class JournalStore
{
    /// <summary>
    /// Built and loaded from the initial save path when the class's statics are first initialized,
    /// so a later SetSavePath call does not change what this instance loaded.
    /// </summary>
    public static JournalStore Current { get; set; } = OpenSaved();

    /// <summary>
    /// Written into the save's "format" field; Load as shown does not read it back.
    /// </summary>
    private const int Format = 1;
    private const string DefaultFileName = "journal.json";

    /// <summary>
    /// The case-insensitive comparer makes "Note_A" and "note_a" the same entry, here and in both
    /// objective dictionaries.
    /// </summary>
    private readonly HashSet<string> _discoveredNotes = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _objectiveProgress = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids missing from this map read as Locked through GetObjectiveState.
    /// </summary>
    private readonly Dictionary<string, ObjectiveState> _objectiveStates = new Dictionary<string, ObjectiveState>(System.StringComparer.OrdinalIgnoreCase);
    private string _savePath = "user://journal.json";

    public event System.Action<JournalNote>? NoteDiscovered;
    public event System.Action<SurvivalObjective>? ObjectiveCompleted;
    public event System.Action<SurvivalObjective>? ObjectiveProgressChanged;
    public event System.Action? StateChanged;

    public IReadOnlySet<string> DiscoveredNotes => _discoveredNotes;

    private static JournalStore OpenSaved()
    {
        var s = new JournalStore();
        s.Load();
        return s;
    }

    /// <summary>
    /// Every catalog objective starts at progress 0 and InProgress, so only ids outside the catalog
    /// report Locked.
    /// </summary>
    public JournalStore()
    {
        // Initialize catalog defaults
        foreach (var obj in ObjectivesCatalog.All)
        {
            _objectiveProgress[obj.Id] = 0;
            _objectiveStates[obj.Id] = ObjectiveState.InProgress;
        }
    }

    // ================================================================ Notes

    public bool IsNoteDiscovered(string noteId) => _discoveredNotes.Contains(noteId);

    /// <summary>
    /// Marks a note as discovered and pings <see cref="NoteDiscovered"/>.
    /// Returns true if this is the first time the note was found.
    /// </summary>
    public bool DiscoverNote(string noteId)
    {
        // HashSet.Add returns false for an id that is already present, so a repeat discovery
        // returns early with no events and no save. Blank ids are rejected before they reach the
        // set.
        if (string.IsNullOrWhiteSpace(noteId) || !_discoveredNotes.Add(noteId))
            return false;

        // The id is recorded even when the catalog has no entry for it; only the event is skipped.
        if (JournalCatalog.TryGet(noteId, out var note))
            NoteDiscovered?.Invoke(note);

        Stats.CharacterStatsTracker.Current?.RecordNoteDiscovered();

        // The first read of any note counts toward the lore objective.
        IncrementObjective(ObjectivesCatalog.LoreSeeker.Id);

        // IncrementObjective has already saved and raised StateChanged once, so listeners see
        // StateChanged twice for each new note.
        Save();
        StateChanged?.Invoke();
        return true;
    }

    // ============================================================ Objectives

    public ObjectiveState GetObjectiveState(string objectiveId) =>
        _objectiveStates.GetValueOrDefault(objectiveId, ObjectiveState.Locked);

    public int GetObjectiveProgress(string objectiveId) =>
        _objectiveProgress.GetValueOrDefault(objectiveId, 0);

    public bool IsObjectiveCompleted(string objectiveId) =>
        GetObjectiveState(objectiveId) == ObjectiveState.Completed;

    /// <summary>
    /// Advances an objective's progress counter. Marks it <see cref="ObjectiveState.Completed"/>
    /// once the target count is reached.
    /// </summary>
    public void IncrementObjective(string objectiveId, int amount = 1)
    {
        if (!ObjectivesCatalog.TryGet(objectiveId, out var obj))
            return;

        // A completed objective is frozen, and further increments neither change its count nor
        // save.
        if (GetObjectiveState(objectiveId) == ObjectiveState.Completed)
            return;

        // Example: stored progress 2, amount 1 and TargetCount 3 give 3, which reaches the target.
        // Nothing clamps the sum, so an overshoot is stored as is.
        int progress = _objectiveProgress.GetValueOrDefault(objectiveId, 0) + amount;
        _objectiveProgress[objectiveId] = progress;
        
        // This event fires before the completion check, so handlers still see InProgress even when
        // this step reaches the target.
        ObjectiveProgressChanged?.Invoke(obj);

        if (progress >= obj.TargetCount)
        {
            _objectiveStates[objectiveId] = ObjectiveState.Completed;
            ObjectiveCompleted?.Invoke(obj);
        }

        Save();
        StateChanged?.Invoke();
    }

    /// <summary>Force-completes an objective outright.</summary>
    public void CompleteObjective(string objectiveId)
    {
        if (!ObjectivesCatalog.TryGet(objectiveId, out var obj))
            return;

        if (GetObjectiveState(objectiveId) == ObjectiveState.Completed)
            return;

        // The count is set to the target so progress readouts show the objective as full.
        _objectiveProgress[objectiveId] = obj.TargetCount;
        _objectiveStates[objectiveId] = ObjectiveState.Completed;
        
        // Unlike IncrementObjective, this path does not raise ObjectiveProgressChanged.
        ObjectiveCompleted?.Invoke(obj);
        
        Save();
        StateChanged?.Invoke();
    }

    // ======================================================== Event reporters
    // Convenience entry points so call sites only need to know
    // "something happened" rather than the store's API.

    public void ReportStepBeyondSanctuary() =>
        CompleteObjective(ObjectivesCatalog.Awaken.Id);

    public void ReportItemAcquired(string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId)) return;

        // These are substring tests, so any id containing one of the fragments counts. Each of the
        // three checks is independent, so a single id can complete more than one objective.
        if (itemId.Contains("flint_axe", System.StringComparison.OrdinalIgnoreCase) ||
            itemId.Contains("flint_pickaxe", System.StringComparison.OrdinalIgnoreCase) ||
            itemId.Contains("tool_flint", System.StringComparison.OrdinalIgnoreCase))
        {
            CompleteObjective(ObjectivesCatalog.FlintTools.Id);
        }

        // Unlike the checks around it, this test needs an exact case-insensitive match.
        if (itemId.Equals("resonance_cell", System.StringComparison.OrdinalIgnoreCase))
        {
            CompleteObjective(ObjectivesCatalog.ColdHearth.Id);
        }

        if (itemId.Contains("ingot_copper", System.StringComparison.OrdinalIgnoreCase) ||
            itemId.Contains("ingot_iron", System.StringComparison.OrdinalIgnoreCase) ||
            itemId.Contains("forge", System.StringComparison.OrdinalIgnoreCase))
        {
            CompleteObjective(ObjectivesCatalog.Metallurgy.Id);
        }
    }

    /// <summary>
    /// Any placement completes BaseHearth; pieceId is not consulted.
    /// </summary>
    public void ReportStructurePlaced(string pieceId = "") =>
        CompleteObjective(ObjectivesCatalog.BaseHearth.Id);

    public void ReportNightSurvived() =>
        CompleteObjective(ObjectivesCatalog.NightEndurance.Id);

    public void ReportMonolithCalm() =>
        CompleteObjective(ObjectivesCatalog.MonolithSanctuary.Id);

    public void ReportSpireAttuned() =>
        CompleteObjective(ObjectivesCatalog.SeamWakes.Id);

    /// <summary>
    /// Example: attuned 2 and open 0 complete FollowHum only. Repeated calls do nothing further
    /// because completed objectives return early.
    /// </summary>
    public void ReportNetwork(int attuned, int open)
    {
        if (attuned >= 2)
            CompleteObjective(ObjectivesCatalog.FollowHum.Id);
        if (open >= 1)
            CompleteObjective(ObjectivesCatalog.OpenRoot.Id);
    }

    /// <summary>
    /// Thresholds are cumulative. State 3 completes NetworkAnswers and HoldTheNight and reveals
    /// RootEcho3, while state 1 or 2 completes only NetworkAnswers.
    /// </summary>
    public void ReportSurge(int state)
    {
        if (state >= 1)
            CompleteObjective(ObjectivesCatalog.NetworkAnswers.Id);
        if (state >= 3)
        {
            CompleteObjective(ObjectivesCatalog.HoldTheNight.Id);
            DiscoverNote(JournalCatalog.RootEcho3.Id);
        }
    }

    /// <summary>
    /// Each branch is checked on its own, so one call can complete up to three objectives and
    /// reveal up to three notes.
    /// </summary>
    public void ReportConvergence(int rooted, int total, int ending)
    {
        if (rooted >= 1)
        {
            CompleteObjective(ObjectivesCatalog.TaprootChamber.Id);
            DiscoverNote(JournalCatalog.RootEcho4.Id);
        }
        // The total > 0 guard stops rooted >= 0 from counting as full convergence when there are
        // no roots.
        if (total > 0 && rooted >= total)
        {
            CompleteObjective(ObjectivesCatalog.RootRemembers.Id);
            DiscoverNote(JournalCatalog.RootEcho5.Id);
        }
        // Any nonzero ending counts, whatever its sign.
        if (ending != 0)
        {
            CompleteObjective(ObjectivesCatalog.FirstSpireChoice.Id);
            DiscoverNote(JournalCatalog.RootEcho6.Id);
        }
    }

    public void ReportFragments(int attuned, string account, int worldSeed)
    {
        // At most three fragments are revealed. Attuned 5 discovers indices 0, 1 and 2, and
        // attuned 0 discovers none.
        for (int i = 0; i < 3 && i < attuned; i++)
            DiscoverNote(NameFragments.NoteFor(account, worldSeed, i));
    }

    public void ReportEndingFragment(int ending, string account, int worldSeed)
    {
        // A null id means no final fragment note exists for that ending, and nothing is
        // discovered.
        string? id = NameFragments.FinalNoteFor(account, worldSeed, ending);
        if (id != null)
            DiscoverNote(id);
    }

    public void ReportRootwalk() =>
        CompleteObjective(ObjectivesCatalog.FirstRootwalk.Id);

    public void ReportVehicleInteracted() =>
        CompleteObjective(ObjectivesCatalog.MechanizedMobility.Id);

    // ============================================================ Persistence

    public void SetSavePath(string path)
    {
        // Only later Save and Load calls use the new path; the current state is neither reloaded
        // nor written.
        _savePath = path;
    }

    public void Save()
    {
        try
        {
            // Godot collections are used so that Json.Stringify can serialize the data directly.
            var notesArr = new Godot.Collections.Array();
            foreach (var noteId in _discoveredNotes)
            {
                notesArr.Add(noteId);
            }

            var objectivesDict = new Godot.Collections.Dictionary();
            foreach (var (id, progress) in _objectiveProgress)
            {
                var state = GetObjectiveState(id);
                // The state is stored as its integer value and cast back to the enum by Load.
                objectivesDict[id] = new Godot.Collections.Dictionary
                {
                    ["progress"] = progress,
                    ["state"] = (int)state
                };
            }

            var dataDict = new Godot.Collections.Dictionary
            {
                ["format"] = Format,
                ["notes"] = notesArr,
                ["objectives"] = objectivesDict
            };

            // FileAccess.Open returns null when the file cannot be opened, and then nothing is
            // written and nothing is logged. The using declaration closes the file when the method
            // leaves its scope.
            using var f = FileAccess.Open(_savePath, FileAccess.ModeFlags.Write);
            if (f != null)
            {
                f.StoreString(Json.Stringify(dataDict, "\t"));
            }
        }
        catch (System.Exception e)
        {
            GD.PrintErr($"[JournalStore] Failed to save {_savePath}: {e.Message}");
        }
    }

    public void Load()
    {
        // With no save file, the constructor defaults stay unchanged.
        if (!FileAccess.FileExists(_savePath))
        {
            return;
        }

        try
        {
            var parsed = Json.ParseString(FileAccess.GetFileAsString(_savePath));
            // Anything other than a JSON object at the top level is ignored silently, and
            // StateChanged is not raised.
            if (parsed.VariantType != Variant.Type.Dictionary)
            {
                return;
            }

            var dataDict = parsed.AsGodotDictionary();

            // Load discovered notes
            if (dataDict.TryGetValue("notes", out var notesVariant) && notesVariant.VariantType == Variant.Type.Array)
            {
                // The set is cleared only when a notes array is present; otherwise the notes
                // already in memory are kept.
                _discoveredNotes.Clear();
                foreach (var rawId in notesVariant.AsGodotArray())
                {
                    _discoveredNotes.Add(rawId.AsString());
                }
            }

            // Load objectives
            if (dataDict.TryGetValue("objectives", out var objsVariant) && objsVariant.VariantType == Variant.Type.Dictionary)
            {
                var objsDict = objsVariant.AsGodotDictionary();
                foreach (var key in objsDict.Keys)
                {
                    string objId = key.AsString();
                    var value = objsDict[key];
                    if (value.VariantType == Variant.Type.Dictionary)
                    {
                        var objParams = value.AsGodotDictionary();
                        // JSON numbers come back as doubles, so they are read as double and
                        // truncated, for example 3.0 becomes 3. A missing state falls back to the
                        // enum value 1.
                        int progress = (int)objParams.GetValueOrDefault("progress", 0).AsDouble();
                        int state = (int)objParams.GetValueOrDefault("state", (Variant)1).AsDouble();
                        
                        // Entries are overwritten one id at a time. Objectives absent from the
                        // file keep their current values, and ids outside the catalog are loaded
                        // as well.
                        _objectiveProgress[objId] = progress;
                        _objectiveStates[objId] = (ObjectiveState)state;
                    }
                }
            }

            // Raised only after a top-level object has been parsed.
            StateChanged?.Invoke();
        }
        catch (System.Exception e)
        {
            GD.PrintErr($"[JournalStore] Failed to load {_savePath}: {e.Message}");
        }
    }

    /// <summary>
    /// Restores the constructor defaults in memory but does not call Save, so the file keeps its
    /// old contents until the next change.
    /// </summary>
    public void Reset()
    {
        _discoveredNotes.Clear();
        foreach (var obj in ObjectivesCatalog.All)
        {
            _objectiveProgress[obj.Id] = 0;
            _objectiveStates[obj.Id] = ObjectiveState.InProgress;
        }
        StateChanged?.Invoke();
    }
}
