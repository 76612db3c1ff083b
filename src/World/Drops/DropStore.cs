using System.Collections.Generic;
using System.Linq;
using Godot;
using Godot.Collections;
using Zalteno.Core.App;
using Zalteno.Core.Items;

namespace Zalteno.Core.World.Drops;

/// <summary>
/// Owns where dropped items come from between sessions: loads the records a previous run left (<see cref="LoadFrom"/>) and writes the current set back
/// into the user copy of the saved state (<see cref="Save"/>). The records are captured either from the live dropped items or as ready-made records.
/// </summary>
public sealed class DropStore
{
	// --- writing -------------------------------------------------------------

	/// <summary>The directory the drops file lives in, as given to <see cref="LoadFrom"/>.</summary>
	private string _directory = string.Empty;

	/// <summary><c>false</c> when nothing has been captured since the last save or clear, so a save skips a write no drop asked for.</summary>
	private bool _dirty;

	/// <summary>
	/// Only a file whose format matches this value exactly is read. A file with any other value is
	/// set aside on load.
	/// </summary>
	private const int Format = 0;
	private const string FileName = "drops.json";

	private readonly List<DropRecord> _records = new();

	// --- reading -------------------------------------------------------------

	/// <summary>How many records the store holds — what a save has captured, or what <see cref="LoadFrom"/> restored.</summary>
	public int Count => _records.Count;

	/// <summary>What the store last held, in place: the records <see cref="LoadFrom"/> read, or what <see cref="Capture(IEnumerable{DropRecord})"/>
	/// last wrote. Do not modify it; capturing is how the store changes.</summary>
	public IReadOnlyList<DropRecord> Restored => _records;

	/// <summary>Restores what a previous run saved in <paramref name="directory"/>. A file that is missing, unreadable or not ours is no records, not an
	/// error.</summary>
	public static DropStore LoadFrom(string directory)
	{
		var store = new DropStore { _directory = directory };
		string path = directory + "/" + FileName;
		if (!FileAccess.FileExists(path)) return store;
		var parsed = Json.ParseString(FileAccess.GetFileAsString(path));
		if (parsed.VariantType != Variant.Type.Dictionary)
		{
			GD.PrintErr($"DropStore: {path} is not a drops file; ignoring it.");
			SafeFile.SetAside(path, "DropStore");
			return store;
		}
		var data = parsed.AsGodotDictionary();
		if (!data.TryGetValue("format", out var format) || (int)format.AsDouble() != Format)
		{
			GD.PrintErr($"DropStore: {path} is format {format}, this build reads {Format}; ignoring it.");
			SafeFile.SetAside(path, "DropStore");
			return store;
		}
		// A well-formed file with no drops array loads as empty and is left in place, unlike a
		// file with the wrong format.
		if (!data.TryGetValue("drops", out var recordsValue) || recordsValue.VariantType != Variant.Type.Array) return store;
		foreach (var recordValue in recordsValue.AsGodotArray())
		{
			if (recordValue.VariantType != Variant.Type.Dictionary) continue;
			var record = recordValue.AsGodotDictionary();
			string itemId = Text(record, "item");
			// Json numbers arrive as doubles and are truncated here. A count of 0.5 becomes 0, and
			// that record is then skipped.
			int count = Whole(record, "count", 0);
			// These are the same rules the Capture overloads apply, so a stack they would reject
			// is never restored either.
			if (itemId.Length == 0 || count <= 0) continue;
			store._records.Add(new DropRecord(itemId, count,
				record.TryGetValue("condition", out var condition) ? (float)condition.AsDouble() : 1.0f,
				new Vector3(Real(record, "x"), Real(record, "y"), Real(record, "z")),
				new Vector3(Real(record, "rx"), Real(record, "ry"), Real(record, "rz")),
				Whole(record, "loaded", -1), (FireMode)Whole(record, "mode", (int)FireMode.Single),
				record.TryGetValue("since", out var since) ? since.AsDouble() : double.NaN,
				Real(record, "aged"), record.TryGetValue("share", out var share) ? (float)share.AsDouble() : 1.0f,
				record.TryGetValue("mods", out var mods) ? mods.AsString() : null));
		}
		return store;
	}

	/// <summary>Replaces the captured records with <paramref name="drops"/>'s non-empty stacks at where each rests, leaving the store untouched when that
	/// is what it already holds (which is also what <see cref="Save"/> then skips).</summary>
	public void Capture(IEnumerable<DroppedItem> drops)
	{
		// Records built from live items carry only the stack and resting pose. Since, Aged, Share
		// and Mods take their defaults, so values restored for those fields do not survive a
		// capture from live drops.
		var records = drops.Where(drop => !drop.Stack.IsEmpty)
			.Select(drop => new DropRecord(drop.Stack.ItemId, drop.Stack.Count, drop.Stack.Condition, drop.RestPosition, drop.RestRotation, drop.Stack.Loaded, drop.Stack.Mode)).ToList();
		// Record structs compare field by field, and double equality treats NaN as equal to NaN,
		// so an unchanged set whose Since is unset still counts as unchanged and is not marked
		// dirty.
		if (records.SequenceEqual(_records)) return;
		_records.Clear();
		_records.AddRange(records);
		_dirty = true;
	}

	/// <summary>Replaces the captured records with <paramref name="records"/> as given, skipping any with no item or no count, and leaving the store
	/// untouched when that is what it held already (which is also what <see cref="Save"/> then skips).</summary>
	public void Capture(IEnumerable<DropRecord> records)
	{
		var captured = records.Where(record => record.Count > 0 && record.ItemId.Length > 0).ToList();
		if (captured.SequenceEqual(_records)) return;
		_records.Clear();
		_records.AddRange(captured);
		_dirty = true;
	}

	/// <summary>Writes the captured records to the user copy. Returns <c>false</c> when nothing changed, no directory is known or the write failed, and
	/// <c>true</c> when the drops file was written or removed.</summary>
	public bool Save()
	{
		// A store never given a directory by LoadFrom has nowhere to write.
		if (!_dirty || _directory.Length == 0) return false;
		string path = _directory + "/" + FileName;
		if (_records.Count == 0)
		{
			// Nothing left on the ground: the previous session's drops file is stale, remove it rather than restoring them again.
			if (FileAccess.FileExists(path)) DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
			_dirty = false;
			return true;
		}
		// Returning here leaves _dirty set, so a later Save tries again.
		if (!UserPaths.Ensure(_directory)) return false;
		var records = new Godot.Collections.Array();
		foreach (var record in _records)
		{
			var entry = new Godot.Collections.Dictionary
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
			// Optional fields are written only when they differ from their defaults, and the
			// loader's fallbacks restore those same defaults. A magazine with no loaded count
			// (-1), for example, is omitted and reads back as -1.
			if (record.Loaded != -1) entry["loaded"] = record.Loaded;
			if (record.Mode != FireMode.Single) entry["mode"] = (int)record.Mode;
			if (!double.IsNaN(record.Since)) entry["since"] = record.Since;
			if (record.Aged > 0.0f) entry["aged"] = record.Aged;
			if (record.Share != 1.0f) entry["share"] = record.Share;
			if (record.Mods != null) entry["mods"] = record.Mods;
			records.Add(entry);
		}
		var data = new Godot.Collections.Dictionary { ["format"] = Format, ["drops"] = records };
		// Sorted keys keep the output identical for identical records.
		if (!SafeFile.WriteText(path, Json.Stringify(data, "  ", true), "DropStore")) return false;
		// Cleared only after a successful write, so a failed write is retried on the next Save.
		_dirty = false;
		return true;
	}

	// --- Json readers --------------------------------------------------------

	/// <summary>A record's <paramref name="key"/> as text, empty when absent — for the item id, whose absence skips the record.</summary>
	private static string Text(Dictionary data, string key) => data.TryGetValue(key, out var value) ? value.AsString() : string.Empty;

	/// <summary>A record's <paramref name="key"/> as a coordinate, zero when absent — a drop put at the origin by a missing number is still a drop, the way
	/// a string falls back to empty.</summary>
	private static float Real(Dictionary data, string key) => data.TryGetValue(key, out var value) ? (float)value.AsDouble() : 0.0f;

	/// <summary>A record's <paramref name="key"/> as a whole number, <paramref name="fallback"/> when absent — the count is checked for being positive,
	/// so its fallback never lands one.</summary>
	private static int Whole(Dictionary data, string key, int fallback) => data.TryGetValue(key, out var value) ? (int)value.AsDouble() : fallback;
}
