using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// The trees a player has changed, the only thing about a tree that ever needs
/// writing down.
///
/// Two kinds of change are kept:
/// <list type="bullet">
///   <item>A felled tree, stored by its packed id together with the time it was felled.</item>
///   <item>A fallen trunk, stored with its exact position, rotation, health and scale.</item>
/// </list>
///
/// One world directory, one file, versioned by its format number: a file of an
/// unknown format is ignored.
/// </summary>
public sealed class TreeStore
{
    private const int Format = 2;
    private const string FileName = "trees.json";

    private readonly Dictionary<long, double> _felled = new();
    private readonly List<TrunkRecord> _trunks = new();
    private string _directory = string.Empty;
    private bool _dirty;

    public int FelledCount => _felled.Count;
    public int TrunkCount => _trunks.Count;

    /// <summary>Packed tree id -> the time the tree was felled.</summary>
    public IReadOnlyDictionary<long, double> Felled => _felled;

    public IReadOnlyList<TrunkRecord> Trunks => _trunks;

    /// <summary>
    /// Reads the store for the world rooted at <paramref name="directory"/> and opens it
    /// for writing. A missing, unreadable, or wrong-format file yields an empty store.
    /// Felled records without a time get <paramref name="legacyFelledAt"/>.
    /// </summary>
    public static TreeStore LoadFrom(string directory, double legacyFelledAt = 0d)
    {
        var store = new TreeStore { _directory = directory };
        string path = directory + "/" + FileName;
        if (!FileAccess.FileExists(path))
        {
            return store;
        }

        Variant parsed = Json.ParseString(FileAccess.GetFileAsString(path));
        if (parsed.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"TreeStore: {path} is not a trees file; ignoring it.");
            return store;
        }

        var root = parsed.AsGodotDictionary();
        // A missing or non-numeric format reads as -1 and is rejected below.
        int version = root.TryGetValue("format", out Variant rawFormat) && IsNumber(rawFormat)
            ? (int)rawFormat.AsDouble() : -1;
        // Formats 1 and 2 are both read.
        if (version != 1 && version != Format)
        {
            GD.PrintErr($"TreeStore: {path} is format {version}, this build reads 1 to {Format}; ignoring it.");
            return store;
        }

        if (root.TryGetValue("felled", out Variant rawFelled) && rawFelled.VariantType == Variant.Type.Array)
        {
            foreach (Variant raw in rawFelled.AsGodotArray())
            {
                if (IsNumber(raw))
                {
                    // A bare packed id with no timestamp.
                    long id = raw.VariantType == Variant.Type.Int ? raw.AsInt64() : (long)raw.AsDouble();
                    // A later duplicate of the same id overwrites the earlier one.
                    store._felled[id] = legacyFelledAt;
                }
                else if (raw.VariantType == Variant.Type.Dictionary
                    && TryReadCell(raw.AsGodotDictionary(), out TreeId felledId))
                {
                    var entry = raw.AsGodotDictionary();
                    // A record with a cell but no usable "at" gets the legacy time instead of
                    // being dropped.
                    store._felled[felledId.Packed] = entry.TryGetValue("at", out Variant at) && IsNumber(at)
                        ? at.AsDouble() : legacyFelledAt;
                }
            }
        }

        if (root.TryGetValue("trunks", out Variant rawTrunks) && rawTrunks.VariantType == Variant.Type.Array)
        {
            foreach (Variant raw in rawTrunks.AsGodotArray())
            {
                if (raw.VariantType != Variant.Type.Dictionary)
                {
                    continue;
                }

                var entry = raw.AsGodotDictionary();
                if (!TryReadCell(entry, out TreeId id))
                {
                    continue;
                }

                // A missing health counts as full. A trunk at zero or below is skipped, matching
                // what Capture keeps.
                float health = Float(entry, "health", 1f);
                if (health <= 0f)
                {
                    continue;
                }

                store._trunks.Add(new TrunkRecord(id,
                    new Vector3(Float(entry, "x", 0f), Float(entry, "y", 0f), Float(entry, "z", 0f)),
                    new Quaternion(Float(entry, "qx", 0f), Float(entry, "qy", 0f),
                        Float(entry, "qz", 0f), Float(entry, "qw", 1f)).Normalized(),
                    health,
                    Mathf.Max(0f, Float(entry, "scale", 0f))));
            }
        }

        return store;
    }

    /// <summary>Takes the exact end state of a session: the caller's sets (felled ids
    /// with the times they were felled, and the trunks) replace what the store held.
    /// Trunks without health are dropped.</summary>
    public void Capture(IReadOnlyDictionary<long, double> felled, IEnumerable<TrunkRecord> trunks)
    {
        // The caller's sets replace the stored ones, so anything left out is forgotten on the next
        // save.
        _felled.Clear();
        foreach ((long id, double at) in felled)
        {
            _felled[id] = at;
        }

        _trunks.Clear();
        foreach (TrunkRecord trunk in trunks)
        {
            if (trunk.Health > 0f)
            {
                _trunks.Add(trunk);
            }
        }

        // Marked dirty even if nothing differs, so the next Save always writes.
        _dirty = true;
    }

    /// <summary>Writes the store if anything changed since it was read or last saved.
    /// An empty store deletes the file: a tree that grew back and was never cut again
    /// must not read as felled next boot.</summary>
    public bool Save()
    {
        // A store with no directory, such as one that was never loaded, never writes.
        if (!_dirty || _directory.Length == 0)
        {
            return false;
        }

        string path = _directory + "/" + FileName;
        if (_felled.Count == 0 && _trunks.Count == 0)
        {
            if (FileAccess.FileExists(path))
            {
                DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
            }
            _dirty = false;
            return true;
        }

        // If the directory cannot be created, the store stays dirty and a later Save retries.
        if (!UserPaths.Ensure(_directory))
        {
            return false;
        }

        var felled = new Godot.Collections.Array();
        foreach ((long id, double at) in _felled)
        {
            // Records are always written by cell ("cx" and "cz"), never as a packed "id". Reading
            // accepts both.
            TreeId cell = TreeId.FromPacked(id);
            felled.Add(new Godot.Collections.Dictionary
            {
                ["cx"] = cell.Cx, ["cz"] = cell.Cz, ["at"] = at,
            });
        }
        var trunks = new Godot.Collections.Array();
        foreach (TrunkRecord trunk in _trunks)
        {
            trunks.Add(new Godot.Collections.Dictionary
            {
                ["cx"] = trunk.Id.Cx, ["cz"] = trunk.Id.Cz,
                ["x"] = trunk.Position.X, ["y"] = trunk.Position.Y, ["z"] = trunk.Position.Z,
                ["qx"] = trunk.Rotation.X, ["qy"] = trunk.Rotation.Y,
                ["qz"] = trunk.Rotation.Z, ["qw"] = trunk.Rotation.W,
                ["health"] = trunk.Health,
                ["scale"] = trunk.Scale,
            });
        }

        using FileAccess handle = FileAccess.Open(path, FileAccess.ModeFlags.Write);
        if (handle is null)
        {
            // On failure the dirty flag is left set, so nothing is lost for a retry.
            GD.PrintErr($"TreeStore: cannot write {path}: {FileAccess.GetOpenError()}");
            return false;
        }
        handle.StoreString(Json.Stringify(new Godot.Collections.Dictionary
        {
            ["format"] = Format,
            ["felled"] = felled,
            ["trunks"] = trunks,
        }, indent: "  ", sortKeys: true, fullPrecision: true));
        _dirty = false;
        return true;
    }

    private static bool TryReadCell(Godot.Collections.Dictionary d, out TreeId id)
    {
        // A record names its cell directly, or carries a packed id.
        if (d.TryGetValue("cx", out Variant rawX) && d.TryGetValue("cz", out Variant rawZ)
            && IsNumber(rawX) && IsNumber(rawZ))
        {
            id = new TreeId((int)rawX.AsDouble(), (int)rawZ.AsDouble());
            return true;
        }
        if (d.TryGetValue("id", out Variant raw) && IsNumber(raw))
        {
            long packed = raw.VariantType == Variant.Type.Int ? raw.AsInt64() : (long)raw.AsDouble();
            id = TreeId.FromPacked(packed);
            // A packed id of zero is not accepted.
            return packed != 0L;
        }
        id = default;
        return false;
    }

    private static bool IsNumber(Variant v) =>
        v.VariantType == Variant.Type.Int || v.VariantType == Variant.Type.Float;

    private static float Float(Godot.Collections.Dictionary d, string key, float fallback)
    {
        return d.TryGetValue(key, out Variant raw) && IsNumber(raw) ? (float)raw.AsDouble() : fallback;
    }
}
