using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
namespace Zalteno.Core.World.Foliage;

/// <summary>
/// One world's berry-bush ledger on disk — which bushes were picked, and
/// when.
/// </summary>
/// <remarks>
/// A JSON object with a <c>format</c> number and a <c>picked</c> array of
/// <c>{ id, at }</c> entries; the id is written as a string so no precision
/// is lost. A file that is not an object, or carries another format, is
/// ignored. An empty ledger removes the file.
/// </remarks>
public sealed class BerryStore
{
    private const int Format = 1;

    private bool _dirty;

    public IReadOnlyDictionary<long, double> Picked => _picked;
    public int Count => _picked.Count;

    /// <summary>Reads the ledger from <paramref name="directory"/>; a missing or unreadable file gives an empty one.</summary>
    public static BerryStore LoadFrom(string directory, string fileName = "berries.json")
    {
        BerryStore store = new() { _directory = directory, _fileName = fileName };
        string path = directory + "/" + fileName;
        if (!FileAccess.FileExists(path))
            return store;

        Variant parsed = Json.ParseString(FileAccess.GetFileAsString(path));
        // A file that is not an object leaves an empty ledger, and the next save writes over it.
        if (parsed.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr("BerryStore: " + path + " is not a salvage file; ignoring it.");
            return store;
        }

        Godot.Collections.Dictionary root = parsed.AsGodotDictionary();
        // JSON numbers come back as doubles, hence the cast to int before comparing.
        if (!root.TryGetValue("format", out Variant format) || (int)format.AsDouble() != Format)
        {
            GD.PrintErr($"BerryStore: {path} is not format {Format}; ignoring it.");
            return store;
        }

        if (root.TryGetValue("picked", out Variant picked) && picked.VariantType == Variant.Type.Array)
        {
            foreach (Variant entry in picked.AsGodotArray())
            {
                if (entry.VariantType != Variant.Type.Dictionary)
                    continue;
                Godot.Collections.Dictionary item = entry.AsGodotDictionary();
                // Ids are kept as strings because a long can exceed the precision of a JSON
                // double; entries that do not parse are skipped.
                if (item.TryGetValue("id", out Variant id)
                    && item.TryGetValue("at", out Variant at)
                    && long.TryParse(id.AsString(), out long packed))
                    store._picked[packed] = at.AsDouble();
            }
        }
        return store;
    }

    /// <summary>Replaces the held ledger with <paramref name="picked"/> and marks it for writing.</summary>
    public void Capture(IReadOnlyDictionary<long, double> picked)
    {
        // The held ledger becomes a copy of the given one, so later changes to the caller's
        // dictionary do not reach it until the next Capture.
        _picked.Clear();
        foreach ((long packed, double at) in picked)
            _picked[packed] = at;
        _dirty = true;
    }

    /// <summary>Writes the ledger if it changed; true when the disk is up to date.</summary>
    public bool Save()
    {
        // Returns false when nothing changed or no directory was set, as in a store never loaded
        // from disk.
        if (!_dirty || _directory.Length == 0)
            return false;

        string path = _directory + "/" + _fileName;
        // An empty ledger deletes the file rather than writing an empty list; loading then gives
        // the same empty ledger.
        if (_picked.Count == 0)
        {
            // DirAccess needs an absolute OS path, hence GlobalizePath on the user path.
            if (FileAccess.FileExists(path))
                DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
            _dirty = false;
            return true;
        }

        // Creates the world folder before the first write.
        if (!UserPaths.Ensure(_directory))
            return false;

        Godot.Collections.Array entries = new();
        foreach ((long packed, double at) in _picked)
            entries.Add(new Godot.Collections.Dictionary { ["id"] = packed.ToString(), ["at"] = at });

        using FileAccess file = FileAccess.Open(path, FileAccess.ModeFlags.Write);
        // On a failed open _dirty stays set, so the next Save tries again.
        if (file == null)
        {
            GD.PrintErr("BerryStore: cannot write " + path + ".");
            return false;
        }
        file.StoreString(Json.Stringify(new Godot.Collections.Dictionary { ["format"] = Format, ["picked"] = entries }));
        _dirty = false;
        return true;
    }

    private string _fileName = "berries.json";
    private readonly Dictionary<long, double> _picked = new();
    private string _directory = string.Empty;
}
