/*
 * Keeps bot records keyed by id in memory and persists them as one JSON document in a chosen
 * directory. LoadFrom or LoadText fill the map through LoadObject, which rejects a mismatched
 * format and skips malformed entries. Upsert and Remove change the map and set the dirty flag.
 * Save writes ToJson output only while dirty and clears the flag only after a successful write.
 * Upsert ignores changes below small tolerances, so frequent small updates don't mark the store
 * dirty.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Bots;

/// <summary>
/// Intelligence defaults to 0.5, the same value LoadObject uses when the key is absent.
/// </summary>
public readonly record struct BotRecord(
    string Id,
    string Name,
    Zalteno.Core.App.BodyType Body,
    string LookWire,
    int Team,
    string KitId,
    Vector3 Position,
    float Yaw,
    long SavedAtUnix,
    float Intelligence = 0.5f);

public sealed class BotStore
{
    /// <summary>
    /// Written under "format"; LoadObject rejects any other value, and a missing key reads as -1.
    /// </summary>
    public const int Format = 0;
    private const string FileName = "bots.json";
    /// <summary>
    /// Upsert compares squared distance, so this means a move under 0.1 units (0.01 squared) counts
    /// as unchanged.
    /// </summary>
    private const float MoveEpsilon = 0.1f;
    /// <summary>
    /// Upsert treats a wrapped yaw change under this many radians as unchanged.
    /// </summary>
    private const float TurnEpsilon = 0.05f;

    private readonly Dictionary<string, BotRecord> _records = new(StringComparer.Ordinal);
    private string _directory = string.Empty;
    /// <summary>
    /// Set by any stored change and cleared by a load or a successful Save; Save does nothing while
    /// false.
    /// </summary>
    private bool _dirty;

    public IReadOnlyCollection<BotRecord> All => _records.Values;
    public int Count => _records.Count;
    public bool IsDirty => _dirty;

    /// <summary>
    /// A null result from ReadObject leaves an empty store that still keeps the directory, so a
    /// later Save can write there.
    /// </summary>
    public static BotStore LoadFrom(string directory)
    {
        var store =  new BotStore { _directory = directory };
        var root = Zalteno.Core.App.SafeFile.ReadObject(directory + "/bots.json", "BotStore");
        if (root != null)
            store.LoadObject(root);
        return store;
    }

    /// <summary>
    /// Existing records are cleared before parsing, so text that isn't a JSON object leaves the
    /// store empty and returns false. No directory is set here, so Save writes only if one came
    /// from LoadFrom.
    /// </summary>
    public bool LoadText(string jsonText)
    {
        _records.Clear();
        _dirty = false;
        var parsed = Json.ParseString(jsonText);
        return parsed.VariantType == Variant.Type.Dictionary && LoadObject(parsed.AsGodotDictionary());
    }

    private bool LoadObject(Godot.Collections.Dictionary root)
    {
        _records.Clear();
        _dirty = false;
        // A missing key gives -1, which never matches Format, so the document is rejected and the
        // store stays empty.
        int format = root.TryGetValue("format", out var fmt) ? fmt.AsInt32() : -1;
        if (format != Format)
            return false;

        // A valid format without a bots array counts as a successful load of zero bots.
        if (!root.TryGetValue("bots", out var va) || va.VariantType != Variant.Type.Array)
            return true;

        foreach (var entry in va.AsGodotArray())
        {
            if (entry.VariantType != Variant.Type.Dictionary) continue;
            var d = entry.AsGodotDictionary();
            string id = d.TryGetValue("id", out var iv) ? iv.AsString().Trim() : string.Empty;
            string name = d.TryGetValue("name", out var nv) ? nv.AsString().Trim() : string.Empty;
            // Entries with a blank id or name after trimming are dropped, as are non-object
            // entries.
            if (id.Length == 0 || name.Length == 0) continue;
            int bodyInt = d.TryGetValue("body", out var bv) ? bv.AsInt32() : 0;
            // Unknown body numbers fall back to the enum's default instead of dropping the entry.
            var body = Enum.IsDefined(typeof(Zalteno.Core.App.BodyType), bodyInt)
                ? (Zalteno.Core.App.BodyType)bodyInt
                : default;
            string look = d.TryGetValue("look", out var lv) ? lv.AsString() : string.Empty;
            // Team is clamped, so 7 is stored as 3 and -2 as 0.
            int team = d.TryGetValue("team", out var tv) ? Math.Clamp(tv.AsInt32(), 0, 3) : 0;
            string kit = d.TryGetValue("kit", out var kv) ? kv.AsString().Trim() : BotCatalog.DefaultKit;
            float x = d.TryGetValue("x", out var xv) ? (float)xv.AsDouble() : 0f;
            float y = d.TryGetValue("y", out var yv) ? (float)yv.AsDouble() : 0f;
            float z = d.TryGetValue("z", out var zv) ? (float)zv.AsDouble() : 0f;
            float yaw = d.TryGetValue("yaw", out var yawv) ? (float)yawv.AsDouble() : 0f;
            long savedAt = d.TryGetValue("saved_at", out var sv) ? sv.AsInt64() : 0;
            float intelligence = d.TryGetValue("intelligence", out var iv2) ? BotIntelligence.Clamp((float)iv2.AsDouble()) : 0.5f;
            var pos = new Vector3(x, y, z);
            // NaN or infinite coordinates or yaw drop the entry.
            if (!pos.IsFinite() || !float.IsFinite(yaw))
                continue;
            // Indexer assignment means a repeated id keeps the later entry.
            _records[id] = new BotRecord(id, name, body, look, team, kit, pos, yaw, savedAt, intelligence);
        }
        return true;
    }

    public void Upsert(BotRecord record)
    {
        // Records without a usable id or name are ignored and don't mark the store dirty.
        if (string.IsNullOrWhiteSpace(record.Id) || string.IsNullOrWhiteSpace(record.Name))
            return;
        // Skips the write when every field matches within tolerance; SavedAtUnix is not compared,
        // so a newer timestamp alone is not stored. Yaw difference is wrapped into [-π, π]: old
        // 3.12 and new -3.12 give -6.24, wrapped to about 0.043, under 0.05, so it counts as
        // unchanged.
        if (_records.TryGetValue(record.Id, out var old)
            && old.Name == record.Name
            && old.Body == record.Body
            && old.LookWire == record.LookWire
            && old.Team == record.Team
            && old.KitId == record.KitId
            && Mathf.Abs(old.Intelligence - record.Intelligence) < 0.005f
            && old.Position.DistanceSquaredTo(record.Position) < MoveEpsilon * MoveEpsilon
            && Mathf.Abs(Mathf.Wrap(record.Yaw - old.Yaw, -Mathf.Pi, Mathf.Pi)) < TurnEpsilon)
            return;
        _records[record.Id] = record;
        _dirty = true;
    }

    public bool Remove(string id)
    {
        // Removing an unknown id leaves the dirty flag untouched.
        if (!_records.Remove(id))
            return false;
        _dirty = true;
        return true;
    }

    public string ToJson()
    {
        var arr = new Godot.Collections.Array();
        foreach (var r in _records.Values)
        {
            AppendRecord(arr, r);
        }
        var dict = new Godot.Collections.Dictionary
        {
            ["format"] = Format,
            ["bots"] = arr,
        };
        // Keys and the format value match what LoadObject reads back.
        return Json.Stringify(dict, "  ");
    }

    private static void AppendRecord(Godot.Collections.Array arr, BotRecord r)
    {
        arr.Add(new Godot.Collections.Dictionary
        {
            ["id"] = r.Id,
            ["name"] = r.Name,
            ["body"] = (int)r.Body,
            ["look"] = r.LookWire,
            ["team"] = r.Team,
            ["kit"] = r.KitId,
            ["x"] = r.Position.X,
            ["y"] = r.Position.Y,
            ["z"] = r.Position.Z,
            ["yaw"] = r.Yaw,
            ["saved_at"] = r.SavedAtUnix,
            ["intelligence"] = r.Intelligence,
        });
    }

    public bool Save()
    {
        // A clean store, or one without a directory, skips writing and reports false.
        if (!_dirty || _directory.Length == 0)
            return false;
        if (!Zalteno.Core.App.UserPaths.Ensure(_directory))
            return false;
        var path = _directory + "/bots.json";
        if (!Zalteno.Core.App.SafeFile.WriteText(path, ToJson(), "BotStore"))
            return false;
        // Dirty is cleared only after the write succeeds, so after a failure a later Save tries
        // again.
        _dirty = false;
        return true;
    }
}
