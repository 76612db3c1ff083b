using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.World.Salvage;

/// <summary>
/// What has been taken, and when, on disk.
///
/// This is the whole of what a save remembers about salvage, and it is a <b>vetoes-only</b> record: a pile is present
/// wherever <see cref="SalvageSites"/> puts it unless an entry here forbids it.
///
/// Each entry is <c>pointId → worldSeconds</c>, where the value is when the pile was taken, not when it respawns.
/// </summary>
public sealed class SalvageStore
{
    /// <summary>
    /// A file with any other format is ignored as a whole, so bump this with any change to the
    /// file's layout.
    /// </summary>
    private const int Format = 1;
    private const string FileName = "salvage.json";

    /// <summary>
    /// Keyed by pile id; the value is when it was taken, and a second take of the same id replaces
    /// the first.
    /// </summary>
    private readonly Dictionary<long, double> _taken = [];
    private string _directory = string.Empty;
    private bool _dirty;

    public IReadOnlyDictionary<long, double> Taken => _taken;

    public int Count => _taken.Count;

    /// <summary>Nothing exists on disk until a pile is first taken.</summary>
    public static SalvageStore LoadFrom(string directory)
    {
        var store = new SalvageStore { _directory = directory };
        string path = directory + "/" + FileName;
        if (!FileAccess.FileExists(path))
            return store;

        // A file that fails to parse, has the wrong format or is missing the format key comes back
        // as an empty store and leaves the file on disk; it gets overwritten only at the next
        // successful save.
        Variant parsed = Json.ParseString(FileAccess.GetFileAsString(path));
        if (parsed.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"{nameof(SalvageStore)}: {path} is not a salvage file; ignoring it.");
            return store;
        }

        var dict = parsed.AsGodotDictionary();
        if (!dict.TryGetValue("format", out Variant format) || (int)format.AsDouble() != Format)
        {
            GD.PrintErr($"{nameof(SalvageStore)}: {path} is not format {Format}; ignoring it.");
            return store;
        }

        if (dict.TryGetValue("taken", out Variant list) && list.VariantType == Variant.Type.Array)
            foreach (Variant entry in list.AsGodotArray())
                if (entry.VariantType == Variant.Type.Dictionary)
                {
                    var e = entry.AsGodotDictionary();
                    // Ids are written as strings and parsed back here, because JSON numbers come
                    // back as doubles and cannot hold every long exactly. Entries that lack either
                    // field or have an id that does not parse are dropped one by one.
                    if (e.TryGetValue("id", out Variant id) && e.TryGetValue("at", out Variant at)
                        && long.TryParse(id.AsString(), out long point))
                        store._taken[point] = at.AsDouble();
                }
        return store;
    }

    /// <summary>Snapshot from the live map, so a run that never saves leaves the disk exactly as it was.</summary>
    public void Capture(IReadOnlyDictionary<long, double> taken)
    {
        // This replaces the whole map instead of merging, so a pile missing from the live map is
        // gone from the save too.
        _taken.Clear();
        foreach ((long point, double at) in taken)
            _taken[point] = at;
        _dirty = true;
    }

    /// <returns><c>false</c> when there was nothing to save or writing it failed.</returns>
    public bool Save()
    {
        // A store made without a directory can never write.
        if (!_dirty || _directory.Length == 0)
            return false;

        string path = _directory + "/" + FileName;

        // Nothing taken: remove any file, so a fresh world stays a fresh world.
        if (_taken.Count == 0)
        {
            // Removal happens only after a Capture; a store that was loaded and never captured
            // leaves its file in place.
            if (FileAccess.FileExists(path))
                DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
            _dirty = false;
            return true;
        }

        if (!UserPaths.Ensure(_directory))
            return false;

        var list = new Godot.Collections.Array();
        foreach ((long point, double at) in _taken)
            list.Add(new Godot.Collections.Dictionary { ["id"] = point.ToString(), ["at"] = at });

        using FileAccess? file = FileAccess.Open(path, FileAccess.ModeFlags.Write);
        if (file == null)
        {
            GD.PrintErr($"{nameof(SalvageStore)}: cannot write {path}.");
            return false;
        }
        // Sorted keys and an empty indent give stable, compact output for the same contents.
        file.StoreString(Json.Stringify(new Godot.Collections.Dictionary
        {
            ["format"] = Format,
            ["taken"] = list,
        }, "", sortKeys: true, fullPrecision: false));
        _dirty = false;
        return true;
    }
}
