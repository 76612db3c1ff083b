using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.World.Towns;

/// <summary>
/// Damage on the building pieces, remembered across sessions: which pieces have fallen and when,
/// and how badly each wounded piece is damaged. Kept as <c>towns.json</c> in the slot directory,
/// written only while something is damaged and removed once nothing is.
/// </summary>
public sealed class TownStore
{
    /// <summary>
    /// Stored as "format" and compared exactly on load; any other value, or a missing one, makes
    /// LoadFrom set the file aside.
    /// </summary>
    private const int Format = 0;
    private const string FileName = "towns.json";
    /// <summary>
    /// Piece key to the time it fell.
    /// </summary>
    private readonly Dictionary<long, double> _down = new();
    private readonly Dictionary<long, (float Damage, double At)> _wounds = new();
    private string _directory = string.Empty;
    private bool _dirty;

    /// <summary>When the piece fell, per piece.</summary>
    public IReadOnlyDictionary<long, double> Down => _down;
    /// <summary>Damage and when it arrived, per wounded piece.</summary>
    public IReadOnlyDictionary<long, (float Damage, double At)> Wounds => _wounds;

    /// <summary>Read <c>towns.json</c> from the slot directory. An absent file is a fresh store; a
    /// file that is not a towns file or has an unknown format is set aside and also gives a fresh
    /// store.</summary>
    public static TownStore LoadFrom(string directory)
    {
        // The directory is kept even for a fresh store so a later Save writes to the same slot.
        var store = new TownStore { _directory = directory };
        var path = directory + "/" + FileName;
        if (!FileAccess.FileExists(path))
        {
            return store;
        }
        var parsed = Json.ParseString(FileAccess.GetFileAsString(path));
        if (parsed.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"TownStore: {path} is not a towns file; ignoring it.");
            SafeFile.SetAside(path, nameof(TownStore));
            return store;
        }
        var data = parsed.AsGodotDictionary();
        // A missing or non-numeric format reads as -1, which never equals Format.
        var format = data.TryGetValue("format", out var f) && IsNumber(f) ? (int)f.AsDouble() : -1;
        if (format != Format)
        {
            GD.PrintErr($"TownStore: {path} is format {format}, this build reads {Format}; ignoring it.");
            SafeFile.SetAside(path, nameof(TownStore));
            return store;
        }
        foreach (var entry in Entries(data, "down"))
        {
            if (TryKey(entry, out var key))
            {
                // A missing or non-numeric "at" reads as 0; a repeated key keeps the last entry.
                store._down[key] = Number(entry, "at");
            }
        }
        foreach (var entry in Entries(data, "wounds"))
        {
            var damage = (float)Number(entry, "damage");
            // Wounds with zero or negative damage are dropped, so a loaded wound always has
            // positive damage.
            if (TryKey(entry, out var key) && damage > 0f)
            {
                store._wounds[key] = (damage, Number(entry, "at"));
            }
        }
        return store;
    }

    /// <summary>Replace the in-memory damage wholesale and mark the store dirty.</summary>
    public void Capture(IReadOnlyDictionary<long, double> down, IReadOnlyDictionary<long, (float Damage, double At)> wounds)
    {
        _down.Clear();
        foreach (var (key, at) in down)
        {
            _down[key] = at;
        }
        _wounds.Clear();
        foreach (var (key, wound) in wounds)
        {
            _wounds[key] = wound;
        }
        _dirty = true;
    }

    /// <summary>Write <c>towns.json</c> when there is anything to remember and delete it when there
    /// is not. Returns false when nothing was pending or the write failed.</summary>
    public bool Save()
    {
        // A store built without LoadFrom has an empty directory and never writes.
        if (!_dirty || _directory.Length == 0)
        {
            return false;
        }
        var path = _directory + "/" + FileName;
        // Nothing is damaged, so the file is removed; LoadFrom reads an absent file as a fresh
        // store.
        if (_down.Count == 0 && _wounds.Count == 0)
        {
            if (FileAccess.FileExists(path))
            {
                DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
            }
            _dirty = false;
            return true;
        }
        // On failure _dirty stays set, so a later Save tries again.
        if (!UserPaths.Ensure(_directory))
        {
            return false;
        }
        var down = new Godot.Collections.Array();
        foreach (var (key, at) in _down)
        {
            down.Add(Entry(key, at));
        }
        var wounds = new Godot.Collections.Array();
        foreach (var (key, (damage, at)) in _wounds)
        {
            var entry = Entry(key, at);
            entry["damage"] = damage;
            wounds.Add(entry);
        }
        var data = new Godot.Collections.Dictionary
        {
            ["format"] = Format,
            ["down"] = down,
            ["wounds"] = wounds,
        };
        // As above, a failed write leaves the store dirty.
        if (!SafeFile.WriteText(path, Json.Stringify(data, "\t"), nameof(TownStore)))
        {
            return false;
        }
        _dirty = false;
        return true;
    }

    private static Godot.Collections.Dictionary Entry(long key, double at)
        => new()
        {
            ["building"] = TownDamageField.BuildingOf(key),
            ["piece"] = TownDamageField.PieceOf(key),
            ["at"] = at,
        };

    /// <summary>
    /// Building and piece must both be numbers; fractions are truncated by the cast, and negative
    /// buildings or pieces outside 0–65535 are rejected.
    /// </summary>
    private static bool TryKey(Godot.Collections.Dictionary d, out long key)
    {
        key = 0;
        if (!d.TryGetValue("building", out var b) || !IsNumber(b) || !d.TryGetValue("piece", out var p) || !IsNumber(p))
        {
            return false;
        }
        var building = (int)b.AsDouble();
        var piece = (int)p.AsDouble();
        if (building < 0 || piece < 0 || piece > ushort.MaxValue)
        {
            return false;
        }
        key = TownDamageField.Key(building, piece);
        return true;
    }

    /// <summary>
    /// A missing or non-array section yields nothing, and non-dictionary items are skipped rather
    /// than failing the load.
    /// </summary>
    private static IEnumerable<Godot.Collections.Dictionary> Entries(Godot.Collections.Dictionary data, string name)
    {
        if (!data.TryGetValue(name, out var v) || v.VariantType != Variant.Type.Array)
        {
            yield break;
        }
        foreach (var item in v.AsGodotArray())
        {
            if (item.VariantType == Variant.Type.Dictionary)
            {
                yield return item.AsGodotDictionary();
            }
        }
    }

    /// <summary>
    /// Either JSON number type is accepted, so an integer written as a float still reads.
    /// </summary>
    private static bool IsNumber(Variant v)
        => v.VariantType is Variant.Type.Int or Variant.Type.Float;

    private static double Number(Godot.Collections.Dictionary d, string key, double fallback = 0.0)
        => d.TryGetValue(key, out var v) && IsNumber(v) ? v.AsDouble() : fallback;
}
