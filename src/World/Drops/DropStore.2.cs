using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Items;

namespace Zalteno.Core.World.Drops;

/// <summary>
/// The world's loose items on disk, as `drops.json` in the world's directory — a full
/// snapshot each `Save()`.
///
/// Plain logic: `LoadFrom` rebuilds the store from its file (a missing or
/// unreadable file is *empty*), `Capture` folds the live drops in, `Save` writes
/// it back. Every record is a `DropRecord` — item, count, condition, position,
/// orientation, bullets loaded, fire mode, age and share.
/// </summary>
public sealed class DropStore
{
	/// <summary>Bumped when the file's record shape changes.</summary>
	private const int Format = 1;

	private const string FileName = "drops.json";

	private readonly List<DropRecord> _records = [];
	private string _directory = string.Empty;
	private bool _dirty;

	/// <summary>How many loose items the world holds.</summary>
	public int Count => _records.Count;

	/// <summary>What was on disk when the store loaded.</summary>
	public IReadOnlyList<DropRecord> Restored => _records;

	/// <summary>
	/// The store for a world already on disk, ready to `Save` back to it. A missing
	/// or unreadable file is *empty* (logged if unreadable) — never a failure.
	/// </summary>
	public static DropStore LoadFrom(string directory)
	{
		DropStore store = new() { _directory = directory };
		string file = $"{directory}/{FileName}";

		if (!FileAccess.FileExists(file))
			return store;
		// JSON that fails to parse comes back as a non-dictionary and ends up in the branch below.
		Variant parsed = Json.ParseString(FileAccess.GetFileAsString(file));
		if (parsed.VariantType != Variant.Type.Dictionary)
		{
			GD.PrintErr($"DropStore: {file} is not a drops file; ignoring it.");
			return store;
		}
		Godot.Collections.Dictionary data = parsed.AsGodotDictionary();
		// A missing or different format is ignored whole rather than half read. When the key is
		// absent, the logged format is an empty Variant.
		if (!data.TryGetValue("format", out Variant format) || (int)format.AsDouble() != Format)
		{
			GD.PrintErr($"DropStore: {file} is format {format}, this build reads {Format}; ignoring it.");
			return store;
		}
		if (!data.TryGetValue("drops", out Variant drops) || drops.VariantType != Variant.Type.Array)
			return store;

		foreach (Variant entity in drops.AsGodotArray())
		{
			if (entity.VariantType != Variant.Type.Dictionary) continue;
			Godot.Collections.Dictionary entry = entity.AsGodotDictionary();
			string id = Text(entry, "item");
			int count = Whole(entry, "count", 0);
			// Entries with no item id or a count of zero or less are dropped, which matches what
			// `Capture` keeps.
			if (id.Length == 0 || count <= 0) continue; // a record with nothing on it is no save

			// Absent keys take the same defaults that `Save` omits (condition 1, loaded -1, mode
			// 0, since NaN, share 1, mods null), so a save and load cycle keeps the values.
			store._records.Add(new DropRecord(
				id,
				count,
				entry.TryGetValue("condition", out Variant condition) ? (float)condition.AsDouble() : 1f,
				new Vector3(Real(entry, "x"), Real(entry, "y"), Real(entry, "z")),
				new Vector3(Real(entry, "rx"), Real(entry, "ry"), Real(entry, "rz")),
				Whole(entry, "loaded", -1),
				(FireMode)Whole(entry, "mode", 0),
				entry.TryGetValue("since", out Variant since) ? since.AsDouble() : double.NaN,
				Real(entry, "aged"),
				entry.TryGetValue("share", out Variant share) ? (float)share.AsDouble() : 1f,
				entry.TryGetValue("mods", out Variant mods) ? mods.AsString() : null));
		}
		return store;
	}

	/// <summary>Folds the world's loose items in.</summary>
	public void Capture(IEnumerable<DroppedItem> drops)
	{
		// Empty stacks are skipped. Live drops carry no since, aged, share or mods, so those are
		// reset to their defaults here.
		List<DropRecord> records = [.. drops.Where(drop => !drop.Stack.IsEmpty).Select(drop => new DropRecord(
			drop.Stack.ItemId,
			drop.Stack.Count,
			drop.Stack.Condition,
			drop.RestPosition,
			drop.RestRotation,
			drop.Stack.Loaded,
			drop.Stack.Mode,
			double.NaN,
			0f,
			1f,
			null))];

		// An unchanged list, compared item by item with DropRecord's equality, leaves the store
		// clean, so `Save` writes nothing.
		if (records.SequenceEqual(_records)) return;
		_records.Clear();
		_records.AddRange(records);
		_dirty = true;
	}

	/// <summary>
	/// Folds a set of records in, keeping only those with an item and a count.
	/// </summary>
	public void Capture(IEnumerable<DropRecord> records)
	{
		List<DropRecord> kept = [.. records.Where(r => r.Count > 0 && r.ItemId.Length > 0)];
		if (kept.SequenceEqual(_records)) return;
		_records.Clear();
		_records.AddRange(kept);
		_dirty = true;
	}

	/// <summary>
	/// Writes the snapshot out when something changed. An empty store removes the file.
	/// A write failure is logged and the store stays dirty, so the next `Save` retries.
	/// Returns whether it wrote.
	/// </summary>
	public bool Save()
	{
		// A store not made by `LoadFrom` has no directory, and `Save` never writes for it.
		if (!_dirty || _directory.Length == 0) return false;
		string file = $"{_directory}/{FileName}";

		// Clearing the file still counts as a write and returns true, even if no file existed.
		if (_records.Count == 0)
		{
			if (FileAccess.FileExists(file))
				DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(file));
			_dirty = false;
			return true;
		}

		// If the directory cannot be made, `_dirty` stays set and the next `Save` tries again.
		if (!UserPaths.Ensure(_directory)) return false;

		Godot.Collections.Array entities = [];
		foreach (DropRecord record in _records)
		{
			Godot.Collections.Dictionary data = new()
			{
				["item"] = record.ItemId,
				["count"] = record.Count,
				["condition"] = record.Condition,
				["x"] = record.Position.X,
				["y"] = record.Position.Y,
				["z"] = record.Position.Z,
				["rx"] = record.Rotation.X,
				["ry"] = record.Rotation.Y,
				["rz"] = record.Rotation.Z,
			};
			// Keys are written only when they differ from the defaults that `LoadFrom` assumes.
			if (record.Loaded != -1) data["loaded"] = record.Loaded;
			if (record.Mode != default) data["mode"] = (int)record.Mode;
			if (!double.IsNaN(record.Since)) data["since"] = record.Since;
			if (record.Aged > 0f) data["aged"] = record.Aged;
			if (record.Share != 1f) data["share"] = record.Share;
			if (record.Mods is not null) data["mods"] = record.Mods;
			entities.Add(data);
		}
		Godot.Collections.Dictionary save = new()
		{
			["format"] = Format,
			["drops"] = entities,
		};
		using FileAccess? handle = FileAccess.Open(file, FileAccess.ModeFlags.Write);
		if (handle is null)
		{
			GD.PrintErr($"DropStore: cannot write {file}: {FileAccess.GetOpenError()}");
			return false;
		}
		handle.StoreString(Json.Stringify(save, indent: "  "));
		// Cleared only after the string is stored. An open failure above keeps the store dirty.
		_dirty = false;
		return true;
	}

	private static string Text(Godot.Collections.Dictionary data, string key)
		=> data.TryGetValue(key, out Variant value) ? value.AsString() : string.Empty;

	private static float Real(Godot.Collections.Dictionary data, string key)
		=> data.TryGetValue(key, out Variant value) ? (float)value.AsDouble() : 0f;

	private static int Whole(Godot.Collections.Dictionary data, string key, int fallback)
		=> data.TryGetValue(key, out Variant value) ? (int)value.AsDouble() : fallback;
}
