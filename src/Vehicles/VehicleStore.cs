using System;
using System.Collections.Generic;
using Godot;
using GodotArray = Godot.Collections.Array;
using GodotDictionary = Godot.Collections.Dictionary;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// Each vehicle's condition and which vehicles are destroyed, kept in
/// vehicles.json in the player's save folder.
///
/// A missing file is a fresh save: no records and nothing destroyed. A file
/// that cannot be read, or is of another format, is set aside.
/// </summary>
public sealed class VehicleStore
{
    /// <summary>
    /// A file whose "format" differs from this value is set aside on load and the store starts
    /// empty. Changing it therefore drops every existing vehicles.json.
    /// </summary>
    const int Format = 0;
    const string FileName = "vehicles.json";

    readonly List<VehicleRecord> _records = new();
    readonly HashSet<long> _destroyed = new();
    /// <summary>
    /// Holds only sites that are also in _destroyed; loading and Capture both keep to that.
    /// </summary>
    readonly Dictionary<long, double> _destroyedAt = new();
    string _directory = string.Empty;

    /// <summary>Every vehicle's condition at the last save.</summary>
    public IReadOnlyList<VehicleRecord> Records => _records;

    /// <summary>Which vehicles are gone for good, identified by their site.</summary>
    public IReadOnlySet<long> Destroyed => _destroyed;

    /// <summary>When each destroyed vehicle was destroyed, by site.</summary>
    public IReadOnlyDictionary<long, double> DestroyedAt => _destroyedAt;

    /// <summary>Reads a folder's vehicle file, or an empty one for a fresh save.</summary>
    public static VehicleStore LoadFrom(string directory)
    {
        // The directory is kept even when nothing loads, so Save writes back to the same folder.
        var store = new VehicleStore { _directory = directory };
        string path = directory + "/" + FileName;
        if (!FileAccess.FileExists(path))
            return store;

        Variant parsed = Json.ParseString(FileAccess.GetFileAsString(path));
        if (parsed.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"VehicleStore: {path} is not a vehicle file; ignoring it.");
            Zalteno.Core.App.SafeFile.SetAside(path, "VehicleStore");
            return store;
        }
        GodotDictionary data = parsed.AsGodotDictionary();
        // A missing "format" key counts as a mismatch.
        if (!data.TryGetValue("format", out Variant format) || (int)format.AsDouble() != Format)
        {
            GD.PrintErr($"VehicleStore: {path} is not format {Format}; ignoring it.");
            Zalteno.Core.App.SafeFile.SetAside(path, "VehicleStore");
            return store;
        }
        if (data.TryGetValue("vehicles", out Variant vehiclesValue) && vehiclesValue.VariantType == Variant.Type.Array)
            foreach (Variant one in vehiclesValue.AsGodotArray())
                if (one.VariantType == Variant.Type.Dictionary)
                {
                    VehicleRecord record = VehicleRecord.FromJson(one.AsGodotDictionary());
                    if (record != null)
                        store._records.Add(record);
                }
        if (data.TryGetValue("destroyed", out Variant destroyedValue) && destroyedValue.VariantType == Variant.Type.Array)
            foreach (Variant one in destroyedValue.AsGodotArray())
                if (long.TryParse(one.AsString(), out long site))
                    store._destroyed.Add(site);
        if (data.TryGetValue("destroyed_at", out Variant destroyedAtValue) && destroyedAtValue.VariantType == Variant.Type.Dictionary)
            foreach (KeyValuePair<Variant, Variant> pair in destroyedAtValue.AsGodotDictionary())
                if (long.TryParse(pair.Key.AsString(), out long site) && store._destroyed.Contains(site))
                    store._destroyedAt[site] = pair.Value.AsDouble();
        return store;
    }

    /// <summary>Takes the live records and the written off sites, for the next save.</summary>
    public void Capture(IEnumerable<VehicleRecord> records, IEnumerable<long> destroyed = null,
        IReadOnlyDictionary<long, double> destroyedAt = null)
    {
        // Records are always replaced.
        _records.Clear();
        _records.AddRange(records);
        // A null destroyed leaves the previous destroyed set and its times untouched, and
        // destroyedAt is then ignored.
        if (destroyed != null)
        {
            _destroyed.Clear();
            _destroyedAt.Clear();
            foreach (long site in destroyed)
            {
                _destroyed.Add(site);
                // A site with no time is still destroyed; it just has no DestroyedAt entry.
                if (destroyedAt != null && destroyedAt.TryGetValue(site, out double at))
                    _destroyedAt[site] = at;
            }
        }
    }

    /// <summary>Writes to the player's save folder. True if it worked.</summary>
    public bool Save()
    {
        // A store with no directory, or a folder that cannot be made, returns false without
        // writing.
        if (_directory.Length == 0 || !Zalteno.Core.App.UserPaths.Ensure(_directory))
            return false;
        var list = new GodotArray();
        foreach (VehicleRecord record in _records)
            list.Add(record.ToJson());
        var destroyed = new GodotArray();
        var at = new GodotDictionary();
        foreach (long site in _destroyed)
        {
            // Same string key the loader parses back with long.TryParse.
            string key = site.ToString();
            destroyed.Add(key);
            if (_destroyedAt.TryGetValue(site, out double time))
                at[key] = time;
        }
        var data = new GodotDictionary
        {
            ["format"] = Format,
            ["vehicles"] = list,
            ["destroyed"] = destroyed,
            ["destroyed_at"] = at,
        };
        return Zalteno.Core.App.SafeFile.WriteText(_directory + "/" + FileName, Json.Stringify(data, "\t"), "VehicleStore");
    }
}
