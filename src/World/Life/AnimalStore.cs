using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Array = Godot.Collections.Array;
using Dictionary = Godot.Collections.Dictionary;

namespace Zalteno.Core.World.Life;

/// <summary>
/// The animals of the world, kept while no animal is there. Two maps, and they mean
/// different things.
///
/// <b>dead</b> is about the world: every animal is deterministic in a cell, so without a stone an
/// animal that has been killed comes back the instant the cell is walked out of and back into —
/// which killing one to get at what is under it does every single time. A kill leaves a stone,
/// dated, and <i>when</i> the stone has to run out comes from the species' respawn days: a
/// slow species stays down for most of its life, a fast one for a day.
///
/// <b>moved</b> is about the player: what an animal was like when it was left — where it stood, how
/// it was facing, how hurt it was, and what it was doing, so a wolf the player ran off carries on
/// running off rather than arriving where it was found.
///
/// Keyed by the animal's packed identity, so there is no second copy of an id to drift from — the
/// same reasoning the animal's save state was already written down for. Both are written to
/// <c>animals.json</c> under the save root (never into the scene: a scene file is what ships, and
/// world changes must not travel with it). Counting a kill's siblings in its cell walks every
/// stone, which at a few per area is cheap.
/// </summary>
public sealed class AnimalStore
{
	/// <summary>
	/// Loading accepts only this exact format. A file with any other value is set aside whole.
	/// </summary>
	private const int Format = 0;
	private const string FileName = "animals.json";

	/// <summary>
	/// How far an animal has to have moved for leaving it again to count as a change worth writing.
	/// </summary>
	private const float MoveEpsilon = 1f;

	private readonly Dictionary<int, Kill> _dead = new();
	private readonly Dictionary<int, AnimalOverride> _moved = new();

	/// <summary>
	/// Wardens of the Burrow, by packed id. Kept beside the grey stones and the moved
	/// animals, in the same file, so one save carries one world.
	/// </summary>
	private readonly Dictionary<int, ScriptedAnimal> _scripted = new();

	private string _directory = string.Empty;
	private bool _dirty;

	public int DeadCount => _dead.Count;
	public int MovedCount => _moved.Count;
	public int ScriptedCount => _scripted.Count;

	/// <summary>Longest a repeat kill's cooldown is stretched — overhunting at most triples it.</summary>
	public const float MaxOverhunt = 3f;

	/// <summary>
	/// A store for a directory with nothing in it — the editor, standalone verification, and the
	/// game before the world is open. Loads nothing; it saves to the directory once anything changes.
	/// </summary>
	internal static AnimalStore EmptyIn(string directory) => new() { _directory = directory };

	public static AnimalStore LoadFrom(string directory, double today)
	{
		AnimalStore store = new() { _directory = directory };
		string path = directory + "/" + FileName;
		if (!FileAccess.FileExists(path))
		{
			return store;
		}
		// Anything that does not parse to a JSON object takes the branch below, and the store
		// comes back empty.
		Variant parsed = Json.ParseString(FileAccess.GetFileAsString(path));
		if (parsed.VariantType != Variant.Type.Dictionary)
		{
			GD.PrintErr($"AnimalStore: {path} is not an animal file; ignoring it.");
			Zalteno.Core.App.SafeFile.SetAside(path, "AnimalStore");
			return store;
		}
		Dictionary data = parsed.AsGodotDictionary();
		// JSON numbers arrive as doubles, so the format is truncated before the exact comparison.
		// A missing key also fails, and the message then prints an empty Variant.
		if (!data.TryGetValue("format", out Variant format) || (int)format.AsDouble() != Format)
		{
			GD.PrintErr($"AnimalStore: {path} is format {format}, this build reads {Format}; ignoring it.");
			Zalteno.Core.App.SafeFile.SetAside(path, "AnimalStore");
			return store;
		}
		// ReadDead prunes with today and may mark the store dirty, so the first Save after load
		// can rewrite the file even if the player changed nothing.
		store.ReadDead(data, today);
		store.ReadMoved(data);
		store.ReadScripted(data);
		return store;
	}

	/// <summary>Whether this particular animal is currently down.</summary>
	public bool IsDead(AnimalId id) => _dead.ContainsKey(id.Packed);

	/// <summary>
	/// Records a kill, stretched by how many of its species in the same cell are already down.
	/// The stone is counted the way it stands when it is laid — siblings already down, then one more
	/// — and then frozen, so it does not change while it waits to be paid for.
	/// </summary>
	public void RecordKill(AnimalId id, string species, double day)
	{
		int siblings = 0;
		foreach ((int packed, Kill kill) in _dead)
		{
			AnimalId other = new(packed);
			// Skipping this id means killing the same animal again overwrites its stone without
			// counting itself as a sibling.
			if (packed != id.Packed && kill.Species == species && other.CellX == id.CellX && other.CellZ == id.CellZ)
			{
				siblings++;
			}
		}
		// siblings + 1 is this kill's place in the count. With two of its species already down in
		// the cell it is the third, so the stretch is 1 + 0.5 × 2 = 2.0. The fifth kill and every
		// later one stay at MaxOverhunt, 3.0. Stones past their window still count as siblings
		// until Prune drops them.
		_dead[id.Packed] = new Kill(species, day, StretchFor(siblings + 1));
		// A corpse is the end of anything this animal was doing, open or finished.
		_moved.Remove(id.Packed);
		_dirty = true;
	}

	/// <summary>The worked consequence of one more kill — half again per kill, up to <see cref="MaxOverhunt"/>.</summary>
	public static float StretchFor(int nthDead) => Mathf.Min(MaxOverhunt, 1f + 0.5f * Mathf.Max(0, nthDead - 1));

	/// <summary>
	/// The window a kill actually has to run out before its animal comes back — the species' respawn
	/// days, stretched by overhunting and dithered ±25% so a cell the player did not
	/// touch does not come back all in one visit. The dither is decided from the identity alone:
	/// nothing about the cell came back when the kill happened, and bringing the cell with it to ask
	/// is exactly the lookup a stone exists to avoid.
	/// </summary>
	public static float RecoveryWindow(float respawnDays, float stretch, int packedId)
	{
		// The dither depends only on the id and a fixed salt, so one animal's window is the same
		// on every load. For a unit value between 0 and 1 it spans 0.75 to 1.25. For example, 4
		// respawn days × stretch 1.5 × dither 1.0 gives a 6-day window.
		float dither = 0.75f + 0.5f * WorldSeed.ToUnit(WorldSeed.Mix((uint)packedId, 0x7EC0u));
		return respawnDays * stretch * dither;
	}

	/// <summary>Whether a stone has lasted as long as it is going to, and may be let go.</summary>
	public static bool IsBack(int packedId, Kill kill, double today)
	{
		// A species the registry no longer carries is let go on the longest window there is, not on
		// no window at all.
		float respawnDays = AnimalDatabase.Has(kill.Species)
			? AnimalDatabase.Get(kill.Species).RespawnDays
			: LongestRespawn();
		// Reaching the window exactly counts as back. A today earlier than the kill day keeps the
		// stone.
		return today - kill.Day >= RecoveryWindow(respawnDays, kill.Stretch, packedId);
	}

	/// <summary>The condition this animal was last left in, if it was left in one at all.</summary>
	public bool TryGet(AnimalId id, out AnimalOverride state) => _moved.TryGetValue(id.Packed, out state);

	/// <summary>
	/// Remembers what an animal is like as it leaves. Dead is not a change of condition — the kill
	/// is recorded directly, with its stone. Anything still exactly as it came, and awake in no
	/// particular state, is dropped rather than stored, so the file holds the changes and not a
	/// copy of the whole world.
	/// </summary>
	public void Record(AnimalRecord animal)
	{
		if (animal.IsDead)
		{
			return;
		}
		AnimalOverride state = StateOf(animal);
		// A pristine, idle animal adds nothing beyond what its spawn recreates, so it is dropped
		// rather than stored.
		if (animal.IsPristine && state.Awake == AnimalState.Idle)
		{
			// Back where it began and settled: there is nothing here to carry, so any earlier visit
			// is forgotten rather than written out unchanged.
			if (_moved.Remove(animal.Id.Packed))
			{
				_dirty = true;
			}
			return;
		}
		// Left as it was last time: nothing changed, so nothing is rewritten.
		if (_moved.TryGetValue(animal.Id.Packed, out AnimalOverride existing) && SameEnough(existing, state))
		{
			return;
		}
		_moved[animal.Id.Packed] = state;
		_dirty = true;
	}

	/// <summary>
	/// What an animal is in when it leaves. A pending wake wins; otherwise awake-with-nothing is
	/// normalised to a plain idle, so the file and a save agree on what it means.
	/// </summary>
	public static AnimalOverride StateOf(AnimalRecord animal)
	{
		// A pending wake overrides the animal's live state. An animal that is not awake is stored
		// as Idle with a zero LastKnown.
		SavedWake wake = animal.PendingWake
			?? (animal.IsAwake ? new SavedWake(animal.State, animal.LastKnown) : new SavedWake(AnimalState.Idle, Vector3.Zero));
		return new AnimalOverride(animal.Species.Id, animal.Position, animal.Yaw, animal.Health,
			wake.State, wake.LastKnown,
			wake.State == AnimalState.Idle ? 0f : animal.Fatigue);
	}

	/// <summary>
	/// Compares squared distances against a squared epsilon, so anything under 1 unit counts as
	/// unmoved. Yaw, fatigue and species are not compared, so a change in only those is never
	/// rewritten.
	/// </summary>
	private static bool SameEnough(AnimalOverride a, AnimalOverride b) =>
		a.Position.DistanceSquaredTo(b.Position) < MoveEpsilon * MoveEpsilon
		&& Mathf.IsEqualApprox(a.Health, b.Health)
		&& a.Awake == b.Awake
		&& a.LastKnown.DistanceSquaredTo(b.LastKnown) < MoveEpsilon * MoveEpsilon;

	/// <summary>
	/// Remembers a warden — one that has been met, or one that has not. Ground every warden
	/// stands on is written here whether or not the player has ever turned round to it, because a
	/// warden walks out of its cell while the player is gone and a spawn only ever put it back
	/// where it was first placed. A warden that is dead stops being remembered: the corpse's own
	/// grey stone is what holds it down now, and that is what keeps the stone a single rule rather than
	/// one for animals and one for wardens.
	/// </summary>
	public void RecordScripted(AnimalRecord animal)
	{
		if (animal.IsDead)
		{
			ForgetScripted(animal.Id);
			return;
		}
		ScriptedAnimal warden = new(animal.Id.Packed, StateOf(animal), animal.Home, animal.Toughness,
			animal.BossArchetype, animal.BossTier, animal.BossPhase);
		// Rewritten every exit and every autosave with nothing changed is a full JSON rewrite of
		// every warden in the world for no reason — the same guard Record applies, for the same
		// reason.
		if (_scripted.TryGetValue(warden.Packed, out ScriptedAnimal existing)
			&& SameEnough(existing.State, warden.State) && existing.BossPhase == warden.BossPhase)
		{
			// Only the state and the boss phase are compared. A changed home, toughness or tier on
			// its own does not mark the store dirty.
			return;
		}
		_scripted[warden.Packed] = warden;
		_dirty = true;
	}

	/// <summary>
	/// Forgets a warden that no longer exists — one a different warden killed while it was out in an
	/// unloaded cell, which would otherwise be remembered standing alive forever.
	/// </summary>
	public void ForgetScripted(AnimalId id)
	{
		if (_scripted.Remove(id.Packed))
		{
			_dirty = true;
		}
	}

	/// <summary>Collects this cell's scripted animals. Linear over a handful, as with the rest.</summary>
	public void ScriptedIn(int cellX, int cellZ, List<ScriptedAnimal> into)
	{
		foreach (ScriptedAnimal warden in _scripted.Values)
		{
			// Filtered by the cell packed in the id, not by the stored position, so a warden that
			// walked away is still listed under its original cell.
			AnimalId packed = new(warden.Packed);
			if (packed.CellX == cellX && packed.CellZ == cellZ)
			{
				into.Add(warden);
			}
		}
	}

	/// <summary>
	/// Writes the store if anything changed since the last write. Returns whether it did.
	/// </summary>
	public bool Save()
	{
		// With no directory the store never writes, and _dirty stays set so the changes remain in
		// memory.
		if (!_dirty || _directory.Length == 0)
		{
			return false;
		}
		// Returning early here and at a failed write leaves _dirty set, so the next Save tries
		// again.
		if (!Zalteno.Core.App.UserPaths.Ensure(_directory))
		{
			return false;
		}
		Array deadRows = new();
		foreach ((int packed, Kill kill) in _dead)
		{
			deadRows.Add(new Dictionary {
				{ "id", packed },
				{ "species", kill.Species },
				{ "day", kill.Day },
				{ "stretch", kill.Stretch },
			});
		}
		Array movedRows = new();
		foreach ((int packed, AnimalOverride state) in _moved)
		{
			movedRows.Add(Row(packed, state));
		}
		Array scriptedRows = new();
		foreach (ScriptedAnimal warden in _scripted.Values)
		{
			Dictionary row = Row(warden.Packed, warden.State);
			row["hx"] = warden.Home.X;
			row["hy"] = warden.Home.Y;
			row["hz"] = warden.Home.Z;
			row["toughness"] = warden.Toughness;
			row["archetype"] = warden.Archetype.ToString();
			row["tier"] = warden.BossTier;
			row["phase"] = warden.BossPhase;
			scriptedRows.Add(row);
		}
		Dictionary data = new()
		{
			{ "format", Format },
			{ "dead", deadRows },
			{ "moved", movedRows },
			{ "scripted", scriptedRows },
		};
		if (!Zalteno.Core.App.SafeFile.WriteText(_directory + "/" + FileName, Json.Stringify(data, "  "), "AnimalStore"))
		{
			return false;
		}
		// Cleared only after the write succeeded.
		_dirty = false;
		return true;
	}

	private void ReadDead(Dictionary data, double today)
	{
		if (!data.TryGetValue("dead", out Variant deadVariant) || deadVariant.VariantType != Variant.Type.Array)
		{
			return;
		}
		foreach (Variant entry in deadVariant.AsGodotArray())
		{
			if (entry.VariantType != Variant.Type.Dictionary)
			{
				continue;
			}
			Dictionary row = entry.AsGodotDictionary();
			// A missing stretch means no overhunting. Values from the file are clamped to
			// 1..MaxOverhunt.
			float stretch = row.TryGetValue("stretch", out Variant s) ? (float)s.AsDouble() : 1f;
			// A missing id reads as 0. Duplicate ids keep the last row read.
			_dead[Whole(row, "id", 0)] = new Kill(Text(row, "species"), Day(row, "day"),
				Mathf.Clamp(stretch, 1f, MaxOverhunt));
		}
		Prune(today);
	}

	/// <summary>
	/// Drops every stone that has run out. Run once on load rather than on a timer — a window
	/// passing is its own news, and asking about it between ticks would buy nothing.
	/// </summary>
	public int Prune(double today)
	{
		List<int> expired = new();
		foreach ((int packed, Kill kill) in _dead)
		{
			if (IsBack(packed, kill, today))
			{
				expired.Add(packed);
			}
		}
		foreach (int packed in expired)
		{
			_dead.Remove(packed);
		}
		if (expired.Count > 0)
		{
			_dirty = true;
		}
		return expired.Count;
	}

	/// <summary>
	/// One stored animal's row. Nothing else a spawn would not already redo is kept — facing
	/// always, plus condition only once an animal is not simply standing idle.
	/// </summary>
	private static Dictionary Row(int packed, AnimalOverride state)
	{
		Dictionary row = new() {
			{ "id", packed },
			{ "species", state.Species },
			{ "x", state.Position.X },
			{ "y", state.Position.Y },
			{ "z", state.Position.Z },
			{ "yaw", state.Yaw },
			{ "health", state.Health },
		};
		// LastKnown and fatigue are written only for a non-idle state. A row without them reads
		// back as zeros, which matches what StateOf gives an idle animal.
		if (state.Awake != AnimalState.Idle)
		{
			row["awake"] = state.Awake.ToString();
			row["lx"] = state.LastKnown.X;
			row["ly"] = state.LastKnown.Y;
			row["lz"] = state.LastKnown.Z;
			row["fatigue"] = state.Fatigue;
		}
		return row;
	}

	/// <summary>
	/// Reads one override row back. A row for a species that is no longer registered is
	/// dropped and the file rewritten without it — the same rule as a save — except that a
	/// scripted warden's species is part of its identity, so a whole warden may go this way.
	/// </summary>
	private bool TryReadRow(Dictionary row, out AnimalOverride state)
	{
		string species = Text(row, "species");
		if (!AnimalDatabase.Has(species))
		{
			// Marking dirty makes the next Save rewrite the file without this row.
			_dirty = true;
			state = default;
			return false;
		}
		// Only states from Alert through Investigate are accepted; Idle, unknown names and a missing
		// key all read as Idle. The range depends on the enum's order.
		AnimalState parsed = AnimalState.Idle;
		bool knew = row.TryGetValue("awake", out Variant awake)
			&& Enum.TryParse(awake.AsString(), out parsed)
			&& parsed is >= AnimalState.Alert and <= AnimalState.Investigate;
		AnimalState condition = knew ? parsed : AnimalState.Idle;
		// Fatigue from the file is clamped to 0..1.
		state = new AnimalOverride(species,
			new Vector3(Real(row, "x"), Real(row, "y"), Real(row, "z")),
			Real(row, "yaw"), Real(row, "health"),
			condition,
			new Vector3(Real(row, "lx"), Real(row, "ly"), Real(row, "lz")),
			Mathf.Clamp(Real(row, "fatigue"), 0f, 1f));
		return true;
	}

	private void ReadMoved(Dictionary data)
	{
		foreach (Dictionary row in Rows(data, "moved"))
		{
			if (TryReadRow(row, out AnimalOverride state))
			{
				_moved[Whole(row, "id", 0)] = state;
			}
		}
	}

	/// <summary>
	/// Reads the wardens back into their cells — and a whole warden may be dropped
	/// for a species that is no longer registered, because its species is part of what it is, not
	/// a substitutable condition.
	/// </summary>
	private void ReadScripted(Dictionary data)
	{
		foreach (Dictionary row in Rows(data, "scripted"))
		{
			int packed = Whole(row, "id", AnimalId.None.Packed);
			// Rows with no id, the None id, or an index below 128 are skipped without marking the
			// store dirty.
			if (packed == AnimalId.None.Packed || new AnimalId(packed).Index < 128)
			{
				continue;
			}
			if (!TryReadRow(row, out AnimalOverride state))
			{
				continue;
			}
			// An unknown or missing archetype reads as None instead of dropping the warden.
			WardenArchetype archetype = Enum.TryParse(Text(row, "archetype"), out WardenArchetype read)
				? read : WardenArchetype.None;
			_scripted[packed] = new ScriptedAnimal(packed, state,
				new Vector3(Real(row, "hx"), Real(row, "hy"), Real(row, "hz")),
				AnimalRecord.ClampToughness(Real(row, "toughness")), archetype,
				Mathf.Clamp(Whole(row, "tier", 0), 0, 8),
				Mathf.Max(1, Whole(row, "phase", 1)));
		}
	}

	private static IEnumerable<Dictionary> Rows(Dictionary data, string key)
	{
		if (data.TryGetValue(key, out Variant variant))
		{
			// A key that is missing or is not an array yields no rows. Entries that are not
			// objects are skipped.
			if (variant.VariantType != Variant.Type.Array)
			{
				yield break;
			}
			foreach (Variant entry in variant.AsGodotArray())
			{
				if (entry.VariantType == Variant.Type.Dictionary)
				{
					yield return entry.AsGodotDictionary();
				}
			}
		}
	}

	private static float LongestRespawn()
	{
		// Starting at 1 keeps the fallback window at one day or more, even with an empty registry.
		float longest = 1f;
		foreach (AnimalSpecies species in AnimalDatabase.All)
		{
			longest = Mathf.Max(longest, species.RespawnDays);
		}
		return longest;
	}

	private static string Text(Dictionary data, string key) =>
		data.TryGetValue(key, out Variant v) ? v.AsString() : string.Empty;

	private static float Real(Dictionary data, string key) =>
		data.TryGetValue(key, out Variant v) ? (float)v.AsDouble() : 0f;

	private static double Day(Dictionary data, string key) =>
		data.TryGetValue(key, out Variant v) ? v.AsDouble() : 0.0;

	/// <summary>
	/// The cast truncates toward zero.
	/// </summary>
	private static int Whole(Dictionary data, string key, int fallback) =>
		data.TryGetValue(key, out Variant v) ? (int)v.AsDouble() : fallback;
}
