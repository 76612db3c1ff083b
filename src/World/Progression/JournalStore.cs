using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Stats;

namespace Zalteno.Core.World.Progression;

/// <summary>
/// Per-character survival journal: discovered notes plus objective progress.
///
/// Objectives follow <see cref="ObjectivesCatalog"/> (story order). Gating state advances when
/// gameplay reports milestones.
/// </summary>
public sealed class JournalStore
{
	/// <summary>
	/// Written into every save as "format"; Load does not read it back.
	/// </summary>
	private const int Format = 0;

	/// <summary>Pre-2026.12 single shared journal file. Migrated once to the active character.</summary>
	public const string LegacyPath = "user://journal.json";

	/// <summary>
	/// Ids compare case-insensitively, so "Note_A" and "note_a" are the same note or objective.
	/// </summary>
	private readonly HashSet<string> _discoveredNotes = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, int> _objectiveProgress = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, ObjectiveState> _objectiveStates = new(StringComparer.OrdinalIgnoreCase);

	public static JournalStore Current { get; set; } = new();

	/// <summary>
	/// Point the journal at a character's own file. Until this runs it holds no path, so it cannot
	/// save - which is the point. Then the state of the character played before never leaks into the
	/// one about to load.
	/// </summary>
	public static void UseCharacter(string playerId, string characterId)
	{
		// If either id is empty, nothing happens: the journal keeps its current path and contents.
		if (playerId.Length > 0 && characterId.Length > 0)
			Current.SwitchTo(UserPaths.JournalFile(playerId, characterId), JournalStore.LegacyPath);
	}

	/// <summary>Discovered note ids.</summary>
	public IReadOnlySet<string> DiscoveredNotes => _discoveredNotes;

	/// <summary>Path the journal is tied to; empty until a character is loaded.</summary>
	public string SavePath => _savePath;

	public event Action<JournalNote>? NoteDiscovered;
	public event Action<SurvivalObjective>? ObjectiveCompleted;
	public event Action<SurvivalObjective>? ObjectiveProgressChanged;
	public event Action? StateChanged;

	private string _savePath = string.Empty;

	/// <summary>Point the journal at another character's file, loading it if one exists.</summary>
	public void SwitchTo(string path, string legacyPath = LegacyPath)
	{
		// Repeated calls for the same path keep the in-memory state and do not reread the file.
		if (path == _savePath)
			return;
		// Clear raises no event, so listeners never see an in-between state that mixes two
		// characters.
		Clear();
		_savePath = path;
		// The move only happens when this character has no file yet. The rename removes the shared
		// file, so only the first character loaded without its own file inherits it. If the rename
		// fails, it is logged and the character starts fresh.
		if (!FileAccess.FileExists(path) && FileAccess.FileExists(legacyPath)
				&& UserPaths.EnsureFor(path))
		{
			Error moveErr = DirAccess.RenameAbsolute(
					ProjectSettings.GlobalizePath(legacyPath),
					ProjectSettings.GlobalizePath(path));
			GD.Print(moveErr == Error.Ok
					? $"[journal] the shared {legacyPath} now belongs to this character: {path}"
					: $"[journal] could not move {legacyPath} to {path}: {moveErr}");
		}
		// Load raises StateChanged itself. Otherwise raise it here so listeners pick up the
		// cleared state.
		if (FileAccess.FileExists(path))
			Load();
		else
			StateChanged?.Invoke();
	}

	/// <summary>
	/// Every catalog objective starts at 0/InProgress, so only ids outside the catalog read as
	/// Locked.
	/// </summary>
	public JournalStore()
	{
		foreach (SurvivalObjective o in ObjectivesCatalog.All)
		{
			_objectiveProgress[o.Id] = 0;
			_objectiveStates[o.Id] = ObjectiveState.InProgress;
		}
	}

	public bool IsNoteDiscovered(string noteId) => _discoveredNotes.Contains(noteId);

	public bool DiscoverNote(string noteId)
	{
		// Blank or already-known ids return false with no events and no save, so repeated reports
		// are harmless.
		if (string.IsNullOrWhiteSpace(noteId) || !_discoveredNotes.Add(noteId))
			return false;
		// Ids missing from JournalCatalog are still stored, counted and saved, but raise no
		// NoteDiscovered.
		if (JournalCatalog.TryGet(noteId, out JournalNote? note))
			NoteDiscovered?.Invoke(note!);
		CharacterStatsTracker.Current?.RecordNoteDiscovered();
		Zalteno.Core.Stats.OfficialStatsField.Current?.NoteRead(noteId);
		IncrementObjective(ObjectivesCatalog.LoreSeeker.Id);
		Save();
		StateChanged?.Invoke();
		return true;
	}

	public ObjectiveState GetObjectiveState(string objectiveId)
		=> _objectiveStates.GetValueOrDefault(objectiveId, ObjectiveState.Locked);

	public int GetObjectiveProgress(string objectiveId)
		=> _objectiveProgress.GetValueOrDefault(objectiveId, 0);

	public bool IsObjectiveCompleted(string objectiveId) => GetObjectiveState(objectiveId) == ObjectiveState.Completed;

	public void IncrementObjective(string objectiveId, int amount = 1)
	{
		if (!ObjectivesCatalog.TryGet(objectiveId, out SurvivalObjective? objective))
			return;
		// Completed objectives stop counting, so late increments cannot push progress further.
		if (GetObjectiveState(objectiveId) == ObjectiveState.Completed)
			return;

		// The amount is added unchecked. For example, with progress 4, target 5 and amount 3, the
		// stored value is 7.
		int progress = _objectiveProgress.GetValueOrDefault(objectiveId, 0) + amount;
		_objectiveProgress[objectiveId] = progress;
		// The progress event always fires before the completion event.
		ObjectiveProgressChanged?.Invoke(objective!);

		if (progress >= objective!.TargetCount)
		{
			_objectiveStates[objectiveId] = ObjectiveState.Completed;
			ObjectiveCompleted?.Invoke(objective);
		}

		Save();
		StateChanged?.Invoke();
	}

	public void CompleteObjective(string objectiveId)
	{
		if (!ObjectivesCatalog.TryGet(objectiveId, out SurvivalObjective? objective))
			return;
		if (GetObjectiveState(objectiveId) == ObjectiveState.Completed)
			return;

		// Forcing completion pins progress to exactly the target.
		_objectiveProgress[objectiveId] = objective!.TargetCount;
		_objectiveStates[objectiveId] = ObjectiveState.Completed;
		ObjectiveCompleted?.Invoke(objective);
		Save();
		StateChanged?.Invoke();
	}

	public void ReportStepBeyondSanctuary() => CompleteObjective(ObjectivesCatalog.Awaken.Id);

	public void ReportItemAcquired(string itemId)
	{
		if (string.IsNullOrWhiteSpace(itemId))
			return;
		// These checks are separate ifs, so one item id can complete several objectives.
		if (itemId.Equals("flint_pickaxe", StringComparison.OrdinalIgnoreCase))
			CompleteObjective(ObjectivesCatalog.FlintTools.Id);
		if (itemId.Equals("resonance_cell", StringComparison.OrdinalIgnoreCase))
			CompleteObjective(ObjectivesCatalog.ColdHearth.Id);
		// This is a substring match: any id containing "forge" completes Metallurgy.
		if (itemId.Contains("ingot_copper", StringComparison.OrdinalIgnoreCase)
				|| itemId.Contains("ingot_iron", StringComparison.OrdinalIgnoreCase)
				|| itemId.Contains("forge", StringComparison.OrdinalIgnoreCase))
			CompleteObjective(ObjectivesCatalog.Metallurgy.Id);
	}

	public void ReportStructurePlaced(string pieceId = "") => CompleteObjective(ObjectivesCatalog.BaseHearth.Id);

	public void ReportNightSurvived() => CompleteObjective(ObjectivesCatalog.NightEndurance.Id);

	public void ReportMonolithCalm() => CompleteObjective(ObjectivesCatalog.MonolithSanctuary.Id);

	public void ReportSpireAttuned() => CompleteObjective(ObjectivesCatalog.SeamWakes.Id);

	/// <summary>The hum intensified and the first aquifer pillar opened - both follow from the
	/// Spire's own persisted state, not from inventory.</summary>
	public void ReportNetwork(int attuned, int open)
	{
		if (attuned >= 2)
			CompleteObjective(ObjectivesCatalog.FollowHum.Id);
		if (open >= 1)
			CompleteObjective(ObjectivesCatalog.OpenRoot.Id);
	}

	/// <summary>The world answering for an offering is a story step worth journaling; holding
	/// the night also journals its echo.</summary>
	public void ReportSurge(int state)
	{
		if (state >= 1)
			CompleteObjective(ObjectivesCatalog.NetworkAnswers.Id);
		// A state of 3 or more also passes the check above, so both objectives complete in one
		// call.
		if (state >= 3)
		{
			CompleteObjective(ObjectivesCatalog.HoldTheNight.Id);
			DiscoverNote(JournalCatalog.RootEcho3.Id);
		}
	}

	/// <summary>Convergence milestones: the first rooted vein, every vein rooted, and a chosen
	/// ending each complete their objective and journal their echo.</summary>
	public void ReportConvergence(int rooted, int total, int ending)
	{
		if (rooted >= 1)
		{
			CompleteObjective(ObjectivesCatalog.TaprootChamber.Id);
			DiscoverNote(JournalCatalog.RootEcho4.Id);
		}
		// Without total > 0, a total of 0 would make rooted >= total always true.
		if (total > 0 && rooted >= total)
		{
			CompleteObjective(ObjectivesCatalog.RootRemembers.Id);
			DiscoverNote(JournalCatalog.RootEcho5.Id);
		}
		// Any non-zero ending, negative included, counts as a choice made.
		if (ending != 0)
		{
			CompleteObjective(ObjectivesCatalog.FirstSpireChoice.Id);
			DiscoverNote(JournalCatalog.RootEcho6.Id);
		}
	}

	/// <summary>Every pillar this character has made take the hum journals its name fragment -
	/// one note per pillar (up to three), chosen from the account, world seed and pillar.</summary>
	public void ReportFragments(int attuned, string account, int worldSeed)
	{
		// At most pillars 0 to 2 are reported. Zero or negative attuned reports nothing.
		for (int pillar = 0; pillar < 3 && pillar < attuned; pillar++)
			DiscoverNote(NameFragments.NoteFor(account, worldSeed, pillar));
	}

	/// <summary>A choice was made at the Vertex - journal the bearing that named it.</summary>
	public void ReportEndingFragment(int ending, string account, int worldSeed)
	{
		// Null means this ending has no note.
		string? note = NameFragments.FinalNoteFor(account, worldSeed, ending);
		if (note != null)
			DiscoverNote(note);
	}

	public void ReportRootwalk() => CompleteObjective(ObjectivesCatalog.FirstRootwalk.Id);

	public void ReportVehicleInteracted() => CompleteObjective(ObjectivesCatalog.MechanizedMobility.Id);

	/// <summary>
	/// Unlike SwitchTo, this neither clears nor loads. The current state is written to the new path
	/// on the next Save.
	/// </summary>
	public void SetSavePath(string path) => _savePath = path;

	public void Save()
	{
		// With no path, nothing is written, so state from before a character is chosen is never
		// persisted.
		if (_savePath.Length == 0)
			return;
		try
		{
			var notesArray = new Godot.Collections.Array();
			foreach (string id in _discoveredNotes)
				notesArray.Add(id);

			var objectivesDict = new Godot.Collections.Dictionary();
			foreach ((string id, int prog) in _objectiveProgress)
			{
				objectivesDict[id] = new Godot.Collections.Dictionary
				{
					["progress"] = prog,
					["state"] = (int)GetObjectiveState(id)
				};
			}

			var root = new Godot.Collections.Dictionary
			{
				["format"] = Format,
				["notes"] = notesArray,
				["objectives"] = objectivesDict
			};

			// The directory is ensured on every save, not only once at switch time.
			UserPaths.EnsureFor(_savePath);
			SafeFile.WriteText(_savePath, Json.Stringify(root, "\t"), "JournalStore");
		}
		catch (Exception ex)
		{
			GD.PrintErr($"[JournalStore] Failed to save {_savePath}: {ex.Message}");
		}
	}

	public void Load()
	{
		if (_savePath.Length == 0 || !FileAccess.FileExists(_savePath))
			return;
		try
		{
			// JSON numbers come back as doubles, hence the AsDouble casts below.
			Variant json = Json.ParseString(FileAccess.GetFileAsString(_savePath));
			if (json.VariantType != Variant.Type.Dictionary)
				return;
			Godot.Collections.Dictionary dict = json.AsGodotDictionary();
			// A missing or non-array "notes" section leaves the current notes untouched.
			if (dict.TryGetValue("notes", out Variant notesV) && notesV.VariantType == Variant.Type.Array)
			{
				_discoveredNotes.Clear();
				foreach (Variant id in notesV.AsGodotArray())
					_discoveredNotes.Add(id.AsString());
			}

			if (dict.TryGetValue("objectives", out Variant objV) && objV.VariantType == Variant.Type.Dictionary)
			{
				Godot.Collections.Dictionary objDict = objV.AsGodotDictionary();
				// Entries in the file overwrite the defaults. Objectives absent from the file keep
				// 0/InProgress.
				foreach (Variant idVar in objDict.Keys)
				{
					string id = idVar.AsString();
					if (objDict[idVar].VariantType != Variant.Type.Dictionary)
						continue;
					Godot.Collections.Dictionary entry = objDict[idVar].AsGodotDictionary();
					// A missing progress defaults to 0 and a missing state to InProgress.
					// Fractional values truncate, so 2.9 becomes 2.
					int progress = (int)entry.GetValueOrDefault("progress", 0).AsDouble();
					int state = (int)entry.GetValueOrDefault("state", (int)ObjectiveState.InProgress).AsDouble();
					_objectiveProgress[id] = progress;
					_objectiveStates[id] = (ObjectiveState)state;
				}
			}

			StateChanged?.Invoke();
		}
		catch (Exception ex)
		{
			GD.PrintErr($"[JournalStore] Failed to load {_savePath}: {ex.Message}");
		}
	}

	private void Clear()
	{
		_discoveredNotes.Clear();
		foreach (SurvivalObjective o in ObjectivesCatalog.All)
		{
			_objectiveProgress[o.Id] = 0;
			_objectiveStates[o.Id] = ObjectiveState.InProgress;
		}
	}

	/// <summary>
	/// Unlike Clear, this raises StateChanged. It does not save, so the file keeps the old state
	/// until the next Save.
	/// </summary>
	public void Reset()
	{
		_discoveredNotes.Clear();
		foreach (SurvivalObjective o in ObjectivesCatalog.All)
		{
			_objectiveProgress[o.Id] = 0;
			_objectiveStates[o.Id] = ObjectiveState.InProgress;
		}

		StateChanged?.Invoke();
	}
}
