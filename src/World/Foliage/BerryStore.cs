using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// The bushes whose berries have already been picked. Each entry is keyed by the plant's id and holds the time it was picked. The store is kept in its own
/// file beside the world.
/// </summary>
public sealed class BerryStore
{
    /// <summary>
    /// On load, a file with any other format number is set aside rather than read.
    /// </summary>
    private const int Format = 0;

    private readonly Dictionary<long, double> _picked = [];

    private string _directory = string.Empty;
    private string _fileName = "berries.json";
    private bool _dirty;

    public IReadOnlyDictionary<long, double> Picked => _picked;

    public int Count => _picked.Count;

    public static BerryStore LoadFrom(string directory, string fileName = "berries.json")
    {
        // The store keeps its directory even when no file exists yet, so a later Save writes
        // there.
        var store = new BerryStore { _directory = directory, _fileName = fileName };
        var path = directory + "/" + fileName;
        if (!FileAccess.FileExists(path)) return store;

        var root = Json.ParseString(FileAccess.GetFileAsString(path));
        if (root.VariantType != Variant.Type.Dictionary)
        {
            // A berry store is already optional state. Salvage the old bytes before the first later autosave replaces them.
            GD.PrintErr($"BerryStore: {path} is not a salvage file; ignoring it.");
            SafeFile.SetAside(path, nameof(BerryStore));
            return store;
        }
        var data = root.AsGodotDictionary();
        // JSON numbers come back as doubles, so the value is converted before it is compared.
        if (!data.TryGetValue("format", out var format) || (int)format.AsDouble() != Format)
        {
            // Set aside rather than deleted, so the first autosave does not replace the only copy of a file in another format.
            GD.PrintErr($"BerryStore: {path} is not format {Format}; ignoring it.");
            SafeFile.SetAside(path, nameof(BerryStore));
            return store;
        }

        if (data.TryGetValue("picked", out var value) && value.VariantType == Variant.Type.Array)
            foreach (Variant entry in value.AsGodotArray())
                if (entry.VariantType == Variant.Type.Dictionary)
                {
                    // Rows without both fields, or with an id that does not parse, are skipped. A
                    // repeated id keeps the last row.
                    var row = entry.AsGodotDictionary();
                    // The id is stored as a string because a JSON number is a double, which holds only 2^53 integers: a hash kept in one would lose its
                    // low bits.
                    if (row.TryGetValue("id", out var id) && row.TryGetValue("at", out var at)
                        && long.TryParse(id.AsString(), out var key))
                        store._picked[key] = at.AsDouble();
                }

        return store;
    }

    /// <summary>
    /// Copies in a snapshot of what has been picked, and since when.
    /// </summary>
    public void Capture(IReadOnlyDictionary<long, double> picked)
    {
        // The store is cleared first so plants missing from the snapshot are dropped rather than
        // carried over. Later changes to the caller's dictionary do not reach the store until the
        // next Capture.
        _picked.Clear();
        foreach (var (id, at) in picked)
            _picked[id] = at;
        _dirty = true;
    }

    /// <summary>
    /// Writes the snapshot to the bundle where there is one to write. With nothing picked, nothing is written, and any file already there is removed.
    /// </summary>
    public bool Save()
    {
        // Nothing is saved without a change since the last write, or without a directory, as in a
        // store not made by LoadFrom.
        if (!_dirty || _directory.Length == 0) return false;

        var path = _directory + "/" + _fileName;
        if (_picked.Count == 0)
        {
            if (FileAccess.FileExists(path)) DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
            _dirty = false;
            return true;
        }
        // If this or the write fails, the store stays dirty so the next Save tries again.
        if (!UserPaths.Ensure(_directory)) return false;

        var rows = new Godot.Collections.Array();
        foreach (var (id, at) in _picked)
            rows.Add(new Godot.Collections.Dictionary { ["id"] = id.ToString(), ["at"] = at });

        if (!SafeFile.WriteText(path, Json.Stringify(new Godot.Collections.Dictionary { ["format"] = Format, ["picked"] = rows }), nameof(BerryStore)))
            return false;
        _dirty = false;
        return true;
    }
}
