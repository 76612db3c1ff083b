using System.Collections.Generic;
using System.Linq;
using Godot;
using Godot.Collections;
using Zalteno.Core.App;

namespace Zalteno.Core.World.Building;

/// <summary>
/// One standing structure, identified by its item id.
/// </summary>
public readonly record struct BuildRecord(
    string ItemId, Vector3 Position, float Yaw, float Health);

/// <summary>
/// Every placed structure, restored on load and saved on demand.
/// Owns the format/compat policy for the buildings document.
/// </summary>
public sealed class BuildStore
{
    private const int Format = 1;
    private const string FileName = "buildings.json";

    private readonly List<BuildRecord> _records = [];
    private string _directory = string.Empty;
    private bool _dirty;

    public int Count => _records.Count;
    public IReadOnlyList<BuildRecord> Restored => _records;

    /// <summary>
    /// Reads a saved build, or none. A document that is missing, unparseable, or a future/unknown format yields an empty store.
    /// </summary>
    public static BuildStore LoadFrom(string directory)
    {
        var store = new BuildStore { _directory = directory };
        string path = directory + "/" + FileName;
        if (!FileAccess.FileExists(path)) return store;

        Variant parsed = Json.ParseString(FileAccess.GetFileAsString(path));
        if (parsed.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"BuildStore: {path} is not a buildings file; ignoring it.");
            return store;
        }
        var document = parsed.AsGodotDictionary();

        // The format is read as a double because JSON numbers parse as floating point. A missing
        // key and a different version are both rejected.
        if (!document.TryGetValue("format", out Variant format) || (int)format.AsDouble() != Format)
        {
            GD.PrintErr($"BuildStore: {path} is format {format}, this build reads {Format}; ignoring it.");
            return store;
        }
        if (!document.TryGetValue("pieces", out Variant list) || list.VariantType != Variant.Type.Array) return store;

        foreach (Variant entry in list.AsGodotArray())
        {
            if (entry.VariantType != Variant.Type.Dictionary) continue;
            var fields = entry.AsGodotDictionary();
            string itemId = Text(fields, "item");
            // Entries without an item id are dropped, since nothing can be placed for them.
            // Missing coordinates or yaw default to 0.
            if (itemId.Length == 0) continue; // no item to place

            store._records.Add(new BuildRecord(
                itemId,
                new Vector3(Real(fields, "x"), Real(fields, "y"), Real(fields, "z")),
                Real(fields, "yaw"),
                fields.TryGetValue("health", out Variant h) ? (float)h.AsDouble() : 0f));
        }
        return store;
    }

    /// <summary>Replaces the store from the live world, marking it dirty only when something genuinely changed.</summary>
    public void Capture(IEnumerable<BuildPiece> pieces)
    {
        // Only Y rotation is stored, so any pitch or roll on a piece is not saved.
        var next = pieces.Select(piece => new BuildRecord(
            piece.ItemId, piece.Position, piece.Rotation.Y, piece.Health)).ToList();
        // The record struct compares by value, so an unchanged world leaves the store clean and
        // skips a rewrite.
        if (next.SequenceEqual(_records)) return;
        _records.Clear();
        _records.AddRange(next);
        _dirty = true;
    }

    /// <summary>Writes the buildings file when something changed; an empty store removes it. Returns true when the file was updated.</summary>
    public bool Save()
    {
        // A store with no directory can never write.
        if (!_dirty || _directory.Length == 0) return false;
        string path = _directory + "/" + FileName;
        if (_records.Count == 0)
        {
            // An empty capture deletes the file rather than writing an empty list, so a later load
            // yields an empty store either way.
            if (FileAccess.FileExists(path)) DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
            _dirty = false;
            return true;
        }
        // The directory is only created when there is something to write.
        if (!UserPaths.Ensure(_directory)) return false;

        var list = new Array();
        foreach (BuildRecord record in _records)
        {
            list.Add(new Dictionary
            {
                ["item"] = record.ItemId,
                ["x"] = record.Position.X, ["y"] = record.Position.Y, ["z"] = record.Position.Z,
                ["yaw"] = record.Yaw, ["health"] = record.Health,
            });
        }

        using FileAccess? file = FileAccess.Open(path, FileAccess.ModeFlags.Write);
        if (file == null)
        {
            GD.PrintErr($"BuildStore: cannot write {path}: {FileAccess.GetOpenError()}");
            return false;
        }
        file.StoreString(Json.Stringify(new Dictionary { ["format"] = Format, ["pieces"] = list }, "  "));
        // The dirty flag clears only after a successful write, so a failed open is retried on the
        // next Save.
        _dirty = false;
        return true;
    }

    private static string Text(Dictionary data, string key)
        => data.TryGetValue(key, out Variant v) ? v.AsString() : string.Empty;

    private static float Real(Dictionary data, string key)
        => data.TryGetValue(key, out Variant v) ? (float)v.AsDouble() : 0f;
}
