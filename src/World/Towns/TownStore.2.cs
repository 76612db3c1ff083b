/*
 * Keeps the towns' damage in memory (buildings that fell, with their day, and per-piece wounds,
 * with amount and time) and persists it as one tab-indented JSON file in a chosen directory.
 * LoadFrom builds a store bound to that directory and fills it only from a readable file of the
 * matching format; otherwise it returns an empty store that is still bound there. Capture replaces
 * both maps and marks the store dirty, and Save writes only while dirty. Keys are split into
 * building and piece numbers on write and packed again on read.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Net;

namespace Zalteno.Core.World.Towns;

/// Damage the towns have taken. It records the buildings that went down,
/// with when, and the wounds remembered per piece. It is kept in its own
/// file, `towns.json`, in the directory the store was loaded from.
///
/// Keys are building index and piece, packed by `TownDamageField.Key`.
public sealed class TownStore
{
    /// <summary>
    /// A file whose format differs, or has no numeric format, is ignored whole rather than partly
    /// read.
    /// </summary>
    private const int Format = 1;
    private const string FileName = "towns.json";

    private readonly Dictionary<long, double> _down = new Dictionary<long, double>();
    private readonly Dictionary<long, (float damage, double at)> _wounds = new Dictionary<long, (float damage, double at)>();

    private string _directory = string.Empty;

    /// <summary>
    /// Set by Capture and cleared only by a Save that completes, so repeated Saves with no new
    /// Capture do nothing.
    /// </summary>
    private bool _dirty;

    /// Building → destruction day.
    public IReadOnlyDictionary<long, double> Down => _down;

    /// Building-and-piece key → accumulated wound, and when it was taken.
    public IReadOnlyDictionary<long, (float damage, double at)> Wounds => _wounds;

    public static TownStore LoadFrom(string directory)
    {
        // The directory is kept even when no file exists, so a later Save can create the file
        // there.
        TownStore store = new TownStore { _directory = directory };
        string path = directory + "/" + FileName;
        if (!FileAccess.FileExists(path))
            return store;
        Variant parsed = Json.ParseString(FileAccess.GetFileAsString(path));
        if (parsed.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr("TownStore: " + path + " is not a towns file; ignoring it.");
            return store;
        }
        Godot.Collections.Dictionary data = parsed.AsGodotDictionary();
        // A missing or non-numeric format becomes -1, which never matches; reading through
        // AsDouble accepts both Int and Float variants.
        int format = data.TryGetValue("format", out Variant v) && IsNumber(v) ? (int)v.AsDouble() : -1;
        if (format != Format)
        {
            GD.PrintErr($"TownStore: {path} is format {format}, this build reads {Format}; ignoring it.");
            return store;
        }
        foreach (Godot.Collections.Dictionary entry in Entries(data, "down"))
        {
            if (TryKey(entry, out long key))
                store._down[key] = Number(entry, "at", 0.0);
        }
        foreach (Godot.Collections.Dictionary entry in Entries(data, "wounds"))
        {
            float damage = (float)Number(entry, "damage", 0.0);
            // Wounds with no numeric damage, or damage of zero or less, are dropped rather than
            // kept as empty entries.
            if (TryKey(entry, out long key) && damage > 0f)
                store._wounds[key] = (damage, Number(entry, "at", 0.0));
        }
        return store;
    }

    /// Replaces what is remembered with the authority's current beliefs.
    /// Nothing is written until `Save`.
    public void Capture(IReadOnlyDictionary<long, double> down, IReadOnlyDictionary<long, (float damage, double at)> wounds)
    {
        _down.Clear();
        foreach ((long building, double day) in down)
            _down[building] = day;
        _wounds.Clear();
        foreach ((long key, (float damage, double at) wound) in wounds)
            _wounds[key] = wound;
        _dirty = true;
    }

    /// False when there was nothing to write, or the write failed.
    public bool Save()
    {
        // Returns false without touching the disk when nothing changed since the last Capture, or
        // the store has no directory.
        if (!_dirty || _directory.Length == 0)
            return false;
        string path = _directory + "/" + FileName;
        if (_down.Count == 0 && _wounds.Count == 0)
        {
            // Nothing remembered is not an empty file, it is no file.
            if (FileAccess.FileExists(path))
                DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
            _dirty = false;
            return true;
        }
        // The directory is created only when there is something to write.
        if (!UserPaths.Ensure(_directory))
            return false;

        Godot.Collections.Array down = new Godot.Collections.Array();
        foreach ((long building, double day) in _down)
            down.Add(Entry(building, day));
        Godot.Collections.Array wounds = new Godot.Collections.Array();
        foreach ((long key, (float damage, double at) wound) in _wounds)
        {
            Godot.Collections.Dictionary entry = Entry(key, wound.at);
            entry["damage"] = wound.damage;
            wounds.Add(entry);
        }
        Godot.Collections.Dictionary data = new Godot.Collections.Dictionary
        {
            ["format"] = Format,
            ["down"] = down,
            ["wounds"] = wounds,
        };
        using FileAccess file = FileAccess.Open(path, FileAccess.ModeFlags.Write);
        if (file == null)
        {
            // The dirty mark stays set here, so the next Save tries the write again.
            GD.PrintErr($"TownStore: cannot write {path}: {FileAccess.GetOpenError()}");
            return false;
        }
        file.StoreString(Json.Stringify(data, "\t"));
        _dirty = false;
        return true;
    }

    private static Godot.Collections.Dictionary Entry(long key, double at) => new Godot.Collections.Dictionary
    {
        ["building"] = TownDamageField.BuildingOf(key),
        ["piece"] = TownDamageField.PieceOf(key),
        ["at"] = at,
    };

    private static bool TryKey(Godot.Collections.Dictionary d, out long key)
    {
        key = 0L;
        if (!d.TryGetValue("building", out Variant building) || !IsNumber(building) ||
            !d.TryGetValue("piece", out Variant piece) || !IsNumber(piece))
        {
            return false;
        }
        // Fractional numbers truncate toward zero, for example 3.7 reads as building 3.
        int b = (int)building.AsDouble();
        int p = (int)piece.AsDouble();
        // Negative indices and pieces above 65535 are skipped, not clamped; a piece of 70000 drops
        // its whole entry.
        if (b < 0 || p < 0 || p > ushort.MaxValue)
            return false;
        key = TownDamageField.Key(b, p);
        return true;
    }

    /// Every entry of a named array, whatever else the file grows.
    private static IEnumerable<Godot.Collections.Dictionary> Entries(Godot.Collections.Dictionary data, string name)
    {
        // A missing name or a non-array value yields nothing, and elements that are not
        // dictionaries are passed over.
        if (!data.TryGetValue(name, out Variant raw) || raw.VariantType != Variant.Type.Array)
            yield break;
        foreach (Variant element in raw.AsGodotArray())
        {
            if (element.VariantType == Variant.Type.Dictionary)
                yield return element.AsGodotDictionary();
        }
    }

    private static bool IsNumber(Variant v) => v.VariantType is Variant.Type.Int or Variant.Type.Float;

    private static double Number(Godot.Collections.Dictionary d, string key, double fallback) =>
        d.TryGetValue(key, out Variant v) && IsNumber(v) ? v.AsDouble() : fallback;
}
