using System.Collections.Generic;
using Godot;
using Godot.Collections;
using Zalteno.Core.App;

namespace Zalteno.Core.World.Persistence;

/// <summary>
/// Where each avatar was last standing, plus the per-character facts kept beside
/// it: bed points, PvP teams, survival meters and inventories left by an earlier
/// build. One file in the account directory.
/// </summary>
public sealed class PlayerStore
{
	/// <summary>The format this build writes and understands.</summary>
	private const int Format = 0;
	private const string FileName = "players.json";

	/// <summary>
	/// How far a body must travel or turn before its record is rewritten, so a
	/// character standing still does not dirty the store every frame.
	/// </summary>
	private const float MoveEpsilon = 0.05f;
	/// <summary>
	/// In radians, compared against the wrapped yaw difference in Record.
	/// </summary>
	private const float TurnEpsilon = 0.05f;

	/// <summary>
	/// Keyed by Key(account, character); a row with an empty account sits under "/character".
	/// </summary>
	private readonly System.Collections.Generic.Dictionary<string, PlayerState> _states = new();

	/// <summary>Where each character's bed is.</summary>
	private readonly System.Collections.Generic.Dictionary<string, Vector3> _respawns = new();

	/// <summary>Each character's PvP team, from 1 to 3; no row means none.</summary>
	private readonly System.Collections.Generic.Dictionary<string, int> _teams = new();

	/// <summary>
	/// Inventories an earlier build kept beside the record instead of inside it.
	/// They are written back unchanged until taken by
	/// <see cref="TakeLegacyInventory"/>.
	/// </summary>
	private readonly System.Collections.Generic.Dictionary<string, Dictionary> _legacyBags = new();

	/// <summary>Survival meters each character last had.</summary>
	private readonly System.Collections.Generic.Dictionary<string, Dictionary> _vitals = new();

	/// <summary>Canonical text of each cached row, so an unchanged record does
	/// not dirty the store.</summary>
	private readonly System.Collections.Generic.Dictionary<string, string> _vitalText = new();

	/// <summary>
	/// Left empty on a store not made by LoadFrom, so Save never writes it.
	/// </summary>
	private string _directory = string.Empty;

	/// <summary>
	/// Stays set after a failed write, so the next Save tries again.
	/// </summary>
	private bool _dirty;

	public int Count => _states.Count;

	/// <summary>
	/// The key for one avatar: the owning account and the character. Lookups are
	/// account-first; see <see cref="Find{T}"/>.
	/// </summary>
	public static string Key(string playerId, string characterId) => playerId + "/" + characterId;

	/// <summary>Reads the account directory's file, or starts empty. A file of
	/// another format is set aside and logged.</summary>
	public static PlayerStore LoadFrom(string directory)
	{
		var store = new PlayerStore { _directory = directory };
		var path = directory + "/" + FileName;
		var data = SafeFile.ReadObject(path, nameof(PlayerStore));
		if (data is null) return store;

		// A missing format counts as a mismatch. The value is truncated, so 0.9 reads as format 0.
		if (!data.TryGetValue("format", out var format) || (int)format.AsDouble() != Format)
		{
			GD.PrintErr($"{nameof(PlayerStore)}: {path} is format {format}, this build reads {Format}; ignoring it.");
			SafeFile.SetAside(path, nameof(PlayerStore));
			return store;
		}

		foreach (var entry in Rows(data, "respawns"))
		{
			var key = RowKey(entry);
			if (key is null) continue;
			// A missing coordinate reads as 0.
			store._respawns[key] = new Vector3(Real(entry, "x"), Real(entry, "y"), Real(entry, "z"));
		}
		foreach (var entry in Rows(data, "teams"))
		{
			var key = RowKey(entry);
			if (key is null || !entry.TryGetValue("team", out var team)) continue;
			var value = (int)team.AsDouble();
			// A team outside 1 to 3 is dropped, so SetTeam's range holds for loaded rows too.
			if (value is >= 1 and <= 3) store._teams[key] = value;
		}
		foreach (var entry in Rows(data, "inventories"))
		{
			// Legacy bags are keyed by character alone, with no account.
			var character = Text(entry, "character");
			if (character.Length > 0)
				store._legacyBags[character] = new Dictionary
				{
					["main"] = List(entry, "main"),
					["equipment"] = List(entry, "equipment"),
					["cursor"] = List(entry, "cursor"),
				};
		}

		foreach (var entry in Rows(data, "vitals"))
		{
			var key = RowKey(entry);
			if (key is null) continue;
			var meters = new Dictionary();
			foreach (Variant field in entry.Keys)
			{
				var name = field.AsString();
				// The key fields are stripped so the meters compare the same as in RecordVitals.
				// Save adds them back from the key.
				if (name != "character" && name != "player") meters[field] = entry[field];
			}
			store._vitals[key] = meters;
			// Must be built exactly as in RecordVitals (no indent, sorted keys), or an unchanged
			// record would compare unequal and dirty the store.
			store._vitalText[key] = Json.Stringify(meters, indent: "", sortKeys: true);
		}

		foreach (var entry in Rows(data, "players"))
		{
			var key = RowKey(entry);
			if (key is null) continue;
			var body = (BodyType)Whole(entry, "body");
			// An unknown body number falls back to Male.
			if (!System.Enum.IsDefined(body)) body = BodyType.Male;
			// Parsed rather than cast: the ID is written as a decimal string, since
			// a JSON number cannot hold all 64 bits.
			long.TryParse(Text(entry, "vehicle"), out var vehicle);
			// A missing or unparsable vehicle leaves 0, which Save reads as not seated.
			store._states[key] = new PlayerState(
				Text(entry, "player"),
				Text(entry, "character"),
				Text(entry, "name"),
				body,
				new Vector3(Real(entry, "x"), Real(entry, "y"), Real(entry, "z")),
				Real(entry, "yaw"),
				Whole(entry, "saved_at"),
				vehicle,
				Whole(entry, "seat"),
				new Vector3(Real(entry, "vx"), Real(entry, "vy"), Real(entry, "vz")));
		}

		return store;
	}

	/// <summary>A character's bed, if they have one.</summary>
	public bool TryGetRespawn(string playerId, string characterId, out Vector3 point) =>
		Find(_respawns, playerId, characterId, out point);

	/// <summary>
	/// Sets or clears a character's bed; returns whether anything changed.
	/// </summary>
	public bool SetRespawn(string playerId, string characterId, Vector3? point)
	{
		if (characterId.Length == 0) return false;
		var had = TryGetRespawn(playerId, characterId, out var previous);
		// Moving a bed by under 0.1 m (0.01 squared) counts as no change. Clearing a bed that does
		// not exist changes nothing.
		if (point is { } target ? had && previous.DistanceSquaredTo(target) <= 0.01f : !had) return false;
		// One point per character: a record held without an account is dropped.
		Forget(_respawns, characterId);
		if (point is { } stand) _respawns[Key(playerId, characterId)] = stand;
		else _respawns.Remove(Key(playerId, characterId));
		_dirty = true;
		return true;
	}

	/// <summary>A character's PvP team, if one was chosen.</summary>
	public bool TryGetTeam(string playerId, string characterId, out int team) =>
		Find(_teams, playerId, characterId, out team);

	public bool SetTeam(string playerId, string characterId, int team)
	{
		// An empty character or a team outside 1 to 3 is refused. So is the team already held.
		if (characterId.Length == 0 || team is < 1 or > 3
			|| TryGetTeam(playerId, characterId, out var previous) && previous == team) return false;
		// One team per character, as with beds above.
		Forget(_teams, characterId);
		_teams[Key(playerId, characterId)] = team;
		_dirty = true;
		return true;
	}

	/// <summary>
	/// Takes a character's legacy inventory bag, if one is held. Removing the
	/// entry marks the store dirty so the next <see cref="Save"/> drops it from
	/// the file.
	/// </summary>
	public bool TakeLegacyInventory(string characterId, out Dictionary bag)
	{
		// On a miss the store is not dirtied.
		if (!_legacyBags.Remove(characterId, out bag!)) return false;
		_dirty = true;
		return true;
	}

	/// <summary>Meters a character last had, if any were recorded.</summary>
	public bool TryGetVitals(string playerId, string characterId, out Dictionary meters) =>
		Find(_vitals, playerId, characterId, out meters);

	/// <summary>
	/// Notes the meters a character has, to be written by the next
	/// <see cref="Save"/>. Dirties only when the value itself changed.
	/// </summary>
	public void RecordVitals(string playerId, string characterId, Dictionary meters)
	{
		if (characterId.Length == 0) return;
		var key = Key(playerId, characterId);
		var text = Json.Stringify(meters, indent: "", sortKeys: true);
		// Compared as canonical text, since two dictionaries with the same meters are different
		// objects.
		if (_vitalText.TryGetValue(key, out var saved) && saved == text) return;
		// Both tables drop the accountless row together, so text and meters stay in step.
		Forget(_vitals, characterId);
		Forget(_vitalText, characterId);
		_vitals[key] = meters;
		_vitalText[key] = text;
		_dirty = true;
	}

	public bool TryGet(string playerId, string characterId, out PlayerState state) =>
		Find(_states, playerId, characterId, out state);

	/// <summary>
	/// Notes where a body was and records it. Called every frame, so a body that
	/// stood still must change nothing.
	/// </summary>
	public void Record(string playerId, string characterId, string name, BodyType body,
		Vector3 position, float yaw, long vehicleId = 0, int seatIndex = 0, Vector3 vehiclePosition = default)
	{
		if (characterId.Length == 0) return;

		var key = Key(playerId, characterId);
		if (_states.TryGetValue(key, out var was))
		{
			// Wrapping makes yaws 3.13 and -3.13 differ by about 0.023, not 6.26, so turning
			// across ±π is not a turn.
			var stationary = was.Position.DistanceSquaredTo(position) < MoveEpsilon * MoveEpsilon
				&& Mathf.Abs(Mathf.Wrap(yaw - was.Yaw, -Mathf.Pi, Mathf.Pi)) < TurnEpsilon
				&& was.Name == name && was.Body == body
				&& was.VehicleId == vehicleId && was.SeatIndex == seatIndex;
			// A vehicle must move a full metre before a seated record is rewritten.
			if (stationary && was.VehiclePosition.DistanceSquaredTo(vehiclePosition) < 1) return;
		}

		// A state held without an account for the same character is the same
		// avatar, and is replaced.
		Forget(_states, characterId);
		// SavedAtUnix advances only when something changed, in whole seconds of the system clock.
		_states[key] = new PlayerState(playerId, characterId, name, body, position, yaw, (long)Time.GetUnixTimeFromSystem(),
			vehicleId, seatIndex, vehiclePosition);
		_dirty = true;
	}

	/// <summary>Writes the file if anything changed; true only when it was
	/// written.</summary>
	public bool Save()
	{
		if (!_dirty || _directory.Length == 0) return false;
		// Returns with the store still dirty, so the next Save retries.
		if (!UserPaths.Ensure(_directory)) return false;

		var players = new Array();
		foreach (var state in _states.Values)
		{
			var row = new Dictionary
			{
				["player"] = state.PlayerId,
				["character"] = state.CharacterId,
				["name"] = state.Name,
				["body"] = (int)state.Body,
				["x"] = state.Position.X,
				["y"] = state.Position.Y,
				["z"] = state.Position.Z,
				["yaw"] = state.Yaw,
				["saved_at"] = state.SavedAtUnix,
			};
			// Written only while seated.
			if (state.VehicleId != 0)
			{
				// Written as a string to match the parse in LoadFrom.
				row["vehicle"] = state.VehicleId.ToString();
				row["seat"] = state.SeatIndex;
				row["vx"] = state.VehiclePosition.X;
				row["vy"] = state.VehiclePosition.Y;
				row["vz"] = state.VehiclePosition.Z;
			}
			players.Add(row);
		}

		var respawns = new Array();
		foreach (var (key, point) in _respawns)
		{
			var row = KeyRow(key);
			row["x"] = point.X;
			row["y"] = point.Y;
			row["z"] = point.Z;
			respawns.Add(row);
		}
		var teams = new Array();
		foreach (var (key, team) in _teams)
		{
			var row = KeyRow(key);
			row["team"] = team;
			teams.Add(row);
		}
		var vitals = new Array();
		foreach (var (key, meters) in _vitals)
		{
			var row = KeyRow(key);
			foreach (Variant meter in meters.Keys) row[meter] = meters[meter];
			vitals.Add(row);
		}
		var data = new Dictionary { ["format"] = Format, ["players"] = players, ["respawns"] = respawns, ["teams"] = teams, ["vitals"] = vitals };
		// Once every bag is taken, the section is left out of the file.
		if (_legacyBags.Count > 0)
		{
			// Bags not yet taken are rewritten as they were read.
			var inventories = new Array();
			foreach (var (owner, bag) in _legacyBags)
				inventories.Add(new Dictionary
				{
					["character"] = owner,
					["main"] = bag["main"],
					["equipment"] = bag["equipment"],
					["cursor"] = bag["cursor"],
				});
			data["inventories"] = inventories;
		}
		// Sorted keys keep the text stable when nothing changed. A failed write keeps the store
		// dirty.
		if (!SafeFile.WriteText(_directory + "/" + FileName, Json.Stringify(data, "  ", sortKeys: true), nameof(PlayerStore)))
			return false;
		_dirty = false;
		return true;
	}

	/// <summary>Looks for the record of this avatar: under its own key first,
	/// then under the character alone without an account.</summary>
	private static bool Find<T>(System.Collections.Generic.Dictionary<string, T> table, string playerId, string characterId, out T value)
	{
		value = default!;
		// An empty character never matches. The accountless row is only a fallback.
		return characterId.Length > 0
			&& (table.TryGetValue(Key(playerId, characterId), out value)
				|| table.TryGetValue(Key(string.Empty, characterId), out value));
	}

	/// <summary>Drops whatever is held for this character without an account.</summary>
	private static void Forget<T>(System.Collections.Generic.Dictionary<string, T> table, string characterId) =>
		table.Remove(Key(string.Empty, characterId));

	private static string RowKey(Dictionary row)
	{
		var character = Text(row, "character");
		// A row with no character is skipped. A row with no account maps to the accountless key.
		return character.Length > 0 ? Key(Text(row, "player"), character) : null;
	}

	private static Dictionary KeyRow(string key)
	{
		// Splits at the first '/', so a round trip holds only while account IDs contain none. The
		// character part may.
		var cut = key.IndexOf('/');
		return new Dictionary { ["player"] = key[..cut], ["character"] = key[(cut + 1)..] };
	}

	/// <summary>Each row of a section, skipping anything that is not one.</summary>
	private static IEnumerable<Dictionary> Rows(Dictionary data, string key)
	{
		// A missing section, or one that is not an array, yields no rows.
		if (!data.TryGetValue(key, out var section) || section.VariantType != Variant.Type.Array) yield break;
		foreach (Variant value in section.AsGodotArray())
			if (value.VariantType == Variant.Type.Dictionary) yield return value.AsGodotDictionary();
	}

	private static string Text(Dictionary data, string key) =>
		data.TryGetValue(key, out var value) ? value.AsString() : string.Empty;

	private static Array List(Dictionary data, string key) =>
		data.TryGetValue(key, out var value) && value.VariantType == Variant.Type.Array
			? value.AsGodotArray()
			: new Array();

	private static float Real(Dictionary data, string key) =>
		data.TryGetValue(key, out var value) ? (float)value.AsDouble() : 0;

	/// <summary>
	/// Truncates toward zero, so 2.9 reads as 2.
	/// </summary>
	private static int Whole(Dictionary data, string key, int fallback = 0) =>
		data.TryGetValue(key, out var value) ? (int)value.AsDouble() : fallback;
}
