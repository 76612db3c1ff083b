using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Furniture;

/// <summary>
/// What has been done to the furniture of one world: which pieces are open, which have been
/// looted and which are broken, and when.
/// </summary>
/// <remarks>
/// Written only when something is to be saved, and removing its file when nothing is left.
/// </remarks>
public sealed class FurnitureStore
{
    /// <summary>On-disk layout version; a file of any other is ignored.</summary>
    private const int Format = 1;

    /// <summary>The file's name inside the world's directory.</summary>
    private const string FileName = "furniture.json";

    private string _directory = string.Empty;

    /// <summary>Ids of the open pieces.</summary>
    public HashSet<long> Open { get; } = [];

    /// <summary>Id to when it was looted.</summary>
    public Dictionary<long, double> Looted { get; } = [];

    /// <summary>Id to when it broke.</summary>
    public Dictionary<long, double> Broken { get; } = [];

    public static FurnitureStore LoadFrom(string directory)
    {
        var store = new FurnitureStore { _directory = directory };
        // Each world keeps its own file inside its own directory.
        var path = directory + "/" + FileName;
        if (!FileAccess.FileExists(path))
        {
            return store;
        }
        var data = Json.ParseString(FileAccess.GetFileAsString(path)).AsGodotDictionary();
        // A file that is not a JSON object, or has no format, or any other format, is treated as
        // empty, and the next save overwrites it.
        if (data is null || !data.TryGetValue("format", out var f) || (int)f.AsDouble() != Format)
        {
            GD.PrintErr($"FurnitureStore: {path} is not a format {Format} furniture file; ignoring it.");
            return store;
        }
        if (data.TryGetValue("open", out var openRaw) && openRaw.AsGodotArray() is { } open)
        {
            foreach (var id in open)
            {
                // Ids are stored as strings, which keeps every 64-bit id whole where a JSON number
                // would round; unparsable ids are skipped.
                if (long.TryParse(id.AsString(), out var key))
                {
                    store.Open.Add(key);
                }
            }
        }
        ReadTimes(data, "looted", store.Looted);
        ReadTimes(data, "broken", store.Broken);
        return store;
    }

    /// <summary>
    /// One of the two tables of ids to times: a dictionary from id (keyed as a string) to the
    /// time the thing happened.
    /// </summary>
    private static void ReadTimes(Godot.Collections.Dictionary data, string name, System.Collections.Generic.Dictionary<long, double> into)
    {
        if (data.TryGetValue(name, out var raw) && raw.AsGodotDictionary() is { } table)
        {
            foreach (var key in table.Keys)
            {
                if (long.TryParse(key.AsString(), out var id))
                {
                    // A later duplicate key overwrites an earlier one.
                    into[id] = table[key].AsDouble();
                }
            }
        }
    }

    /// <summary>
    /// One of the two tables of ids to times, keyed as strings the way JSON must have them.
    /// </summary>
    private static Godot.Collections.Dictionary WriteTimes(IReadOnlyDictionary<long, double> times)
    {
        var table = new Godot.Collections.Dictionary();
        foreach (var (id, when) in times)
        {
            table[id.ToString()] = when;
        }
        return table;
    }

    /// <summary>
    /// Writes what it is handed, not the Open, Looted and Broken it loaded; a store not made by
    /// LoadFrom has no directory and never writes.
    /// </summary>
    public void Save(IEnumerable<long> open, IReadOnlyDictionary<long, double> looted, IReadOnlyDictionary<long, double> broken)
    {
        if (_directory.Length == 0 || !Core.App.UserPaths.Ensure(_directory))
        {
            return;
        }
        var ids = new Godot.Collections.Array();
        foreach (var id in open)
        {
            ids.Add(id.ToString());
        }
        var path = _directory + "/" + FileName;
        // With nothing to record, the file is removed rather than left holding empty tables, so an
        // untouched world has no file at all.
        if (ids.Count == 0 && looted.Count == 0 && broken.Count == 0)
        {
            if (FileAccess.FileExists(path))
            {
                DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
            }
            return;
        }
        using var file = FileAccess.Open(path, FileAccess.ModeFlags.Write);
        if (file is null)
        {
            GD.PrintErr($"FurnitureStore: cannot write {path}.");
            return;
        }
        // With sorted keys and no indent, the same state always writes the same bytes.
        file.StoreString(Json.Stringify(new Godot.Collections.Dictionary
        {
            ["format"] = Format,
            ["open"] = ids,
            ["looted"] = WriteTimes(looted),
            ["broken"] = WriteTimes(broken),
        }, indent: "", sortKeys: true));
    }
}
