using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.World.Salvage;

/// <summary>
/// What has been taken from a wreck site, by packed <see cref="SalvageId"/>, and when, kept as a JSON
/// file in the save directory.
/// </summary>
public sealed class SalvageStore
{
    private const int Format = 0;
    private const string FileName = "salvage.json";

    private readonly Dictionary<long, double> _taken = new();
    private string _directory = string.Empty;
    private bool _dirty;

    /// <summary>What is gone: packed id to the time it was taken at.</summary>
    public IReadOnlyDictionary<long, double> Taken => _taken;

    public int Count => _taken.Count;

    public static SalvageStore LoadFrom(string directory)
    {
        var store = new SalvageStore { _directory = directory };
        var path = directory + "/" + FileName;

        // No file means nothing has been taken, and that is not an error.
        if (!FileAccess.FileExists(path)) return store;

        var json = Json.ParseString(FileAccess.GetFileAsString(path));
        if (json.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"SalvageStore: {path} is not a salvage file; ignoring it.");
            SafeFile.SetAside(path, nameof(SalvageStore));
            return store;
        }

        var root = json.AsGodotDictionary();
        // The format must match exactly. Any other value starts the store empty.
        if (!root.TryGetValue("format", out var format) || (int)format.AsDouble() != Format)
        {
            GD.PrintErr($"SalvageStore: {path} is not format {Format}; ignoring it.");
            SafeFile.SetAside(path, nameof(SalvageStore));
            return store;
        }

        if (root.TryGetValue("taken", out var taken) && taken.VariantType == Variant.Type.Array)
        {
            foreach (var entry in taken.AsGodotArray())
            {
                if (entry.VariantType != Variant.Type.Dictionary) continue;
                var record = entry.AsGodotDictionary();
                // Ids are kept as strings because JSON numbers parse as doubles, which cannot hold
                // every 62-bit packed id exactly.
                if (record.TryGetValue("id", out var idV)
                    && record.TryGetValue("at", out var atV)
                    && long.TryParse(idV.AsString(), out long id))
                {
                    // Entries with an unparsable id are skipped. If an id repeats, the last entry
                    // wins.
                    store._taken[id] = atV.AsDouble();
                }
            }
        }

        return store;
    }

    /// <summary>Adopt the region's ledger wholesale, as the controller does after a take.</summary>
    public void Capture(IReadOnlyDictionary<long, double> taken)
    {
        // Replaces rather than merges, and marks the store for writing even if nothing changed.
        _taken.Clear();
        foreach (var (id, hour) in taken) _taken[id] = hour;
        _dirty = true;
    }

    /// <summary>Write the ledger, or remove the file once it has emptied. Does nothing if unchanged.</summary>
    public bool Save()
    {
        // A store not made by LoadFrom has no directory and never writes.
        if (!_dirty || _directory.Length == 0) return false;
        var path = _directory + "/" + FileName;

        if (_taken.Count == 0)
        {
            if (FileAccess.FileExists(path))
            {
                DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
            }
            _dirty = false;
            return true;
        }

        // On failure the store stays dirty, so a later Save tries again.
        if (!UserPaths.Ensure(_directory)) return false;

        var taken = new Godot.Collections.Array();
        foreach (var (id, hour) in _taken)
        {
            taken.Add(new Godot.Collections.Dictionary { ["id"] = id.ToString(), ["at"] = hour });
        }

        var root = new Godot.Collections.Dictionary { ["format"] = Format, ["taken"] = taken };
        // A failed write also leaves the store dirty for the next Save.
        if (!SafeFile.WriteText(path, Json.Stringify(root), nameof(SalvageStore))) return false;

        _dirty = false;
        return true;
    }
}
