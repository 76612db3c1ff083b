using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Persistence;

/// <summary>
/// How much of a place someone has already taken out of it, piece by piece, kept until
/// the cell regrows.
///
/// Saved as <c>{"format":0,"cells":[{"id":"…","gone":5,"at":1.26e9}]}</c>, written when the
/// ledger has changed and its directory is known, and removed when it stands empty.
///
/// <c>gone</c> is a bitmask: one bit per piece, bit set = taken out.
/// </summary>
public sealed class BreakLedger
{
    private readonly string _fileName;

    /// <summary>v0, the only one ever written; carried so a changed shape cannot be mistaken for it.</summary>
    private const int Format = 0;

    /// <summary>
    /// Maps a cell to a bitmask of taken pieces and the in-game time of the last take.
    /// </summary>
    private readonly Dictionary<long, (uint Gone, double At)> _cells = new();
    /// <summary>
    /// Empty until Load, and Save does nothing while it is empty.
    /// </summary>
    private string _directory = string.Empty;
    private bool _dirty;

    public BreakLedger(string fileName, double regrowSeconds)
    {
        _fileName = fileName;
        RegrowSeconds = regrowSeconds;
        _directory = string.Empty;
    }

    /// <summary>How long a taken piece is kept, in in-game seconds.</summary>
    public double RegrowSeconds { get; }

    public int Count => _cells.Count;
    public IEnumerable<KeyValuePair<long, (uint Gone, double At)>> Entries => _cells;

    public static double Now() => TimeManager.Instance?.TotalInGameSeconds ?? 0;

    /// <summary>Every one of <paramref name="pieces"/> pieces, as a bitmask.</summary>
    public static uint AllOf(int pieces) => pieces < 32 ? (1u << pieces) - 1u : uint.MaxValue;

    /// <summary>Which pieces of this cell are out. 0 if none.</summary>
    public uint GoneOf(long cell, double now) => TryGet(cell, now, out uint gone, out _) ? gone : 0;

    /// <summary>Which pieces are out and since when; false once the cell has regrown.</summary>
    public bool TryGet(long cell, double now, out uint gone, out double at)
    {
        // The comparison is strict: at exactly RegrowSeconds the cell counts as regrown, the same
        // boundary Prune uses with >=.
        if (_cells.TryGetValue(cell, out (uint, double) v) && now - v.Item2 < RegrowSeconds)
        {
            gone = v.Item1; at = v.Item2;
            return true;
        }
        gone = 0; at = 0;
        return false;
    }

    /// <summary>
    /// Marks one piece as taken. The window resets when anything in the cell is taken,
    /// so a cell that keeps being harvested stays harvested.
    /// </summary>
    public void Mark(long cell, int piece, double at)
    {
        // An expired entry gives 0 here, so pieces from a regrown cell are not carried into the
        // new window.
        uint gone = GoneOf(cell, at);
        // The piece must be 0 to 31, because a uint shift only uses the low five bits of its count
        // and piece 32 would set bit 0. Writing at restarts the whole cell's window.
        _cells[cell] = (gone | (1u << piece), at);
        _dirty = true;
    }

    /// <summary>
    /// Puts a cell back whole, as given.
    /// </summary>
    public void Set(long cell, uint gone, double at)
    {
        _cells[cell] = (gone, at);
        _dirty = true;
    }

    /// <summary>
    /// Drops every entry past its regrowth window, judged against <paramref name="now"/>.
    /// The list of spent cells is only allocated when there is something to remove.
    /// </summary>
    public void Prune(double now)
    {
        List<long> spent = null;
        foreach (KeyValuePair<long, (uint Gone, double At)> entry in _cells)
            if (now - entry.Value.At >= RegrowSeconds) (spent ??= new()).Add(entry.Key);
        if (spent is null) return;
        foreach (long cell in spent) _cells.Remove(cell);
        _dirty = true;
    }

    public void Load(string directory)
    {
        // State is reset and the directory kept even when no file exists, so a fresh world starts
        // empty and can still save.
        _directory = directory;
        _cells.Clear();
        _dirty = false;
        string path = directory + "/" + _fileName;
        if (!FileAccess.FileExists(path)) return;
        Variant root = Json.ParseString(FileAccess.GetFileAsString(path));
        if (root.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr("BreakLedger: " + path + " is not a break ledger; ignoring it.");
            SafeFile.SetAside(path, nameof(BreakLedger));
            return;
        }
        Godot.Collections.Dictionary d = root.AsGodotDictionary();
        // JSON numbers come back as doubles, hence the AsDouble before comparing.
        if (!d.TryGetValue("format", out Variant fmt) || (int)fmt.AsDouble() != Format)
        {
            GD.PrintErr($"BreakLedger: {path} is not format {Format}; ignoring it.");
            SafeFile.SetAside(path, nameof(BreakLedger));
            return;
        }
        // A file with a valid header but no cells array loads as empty and is not set aside.
        if (!d.TryGetValue("cells", out Variant cells) || cells.VariantType != Variant.Type.Array) return;
        foreach (Variant v in cells.AsGodotArray())
        {
            if (v.VariantType != Variant.Type.Dictionary) continue;
            Godot.Collections.Dictionary e = v.AsGodotDictionary();
            // Ids are stored as strings because a long above 2^53 would lose precision as a JSON
            // number. Malformed entries are skipped one by one.
            if (!e.TryGetValue("id", out Variant id) ||
                !long.TryParse(id.AsString(), out long cell) ||
                !e.TryGetValue("gone", out Variant gone) || !e.TryGetValue("at", out Variant at)) continue;
            // gone passes through long because it was written as a long. Going straight from
            // double to uint would not match that path.
            _cells[cell] = ((uint)(long)gone.AsDouble(), at.AsDouble());
        }
    }

    public void Save()
    {
        string directory = _directory;
        if (directory.Length == 0) return;
        // Pruning first means that entries which merely expired still mark the ledger dirty and
        // get written out.
        Prune(Now());
        if (!_dirty) return;
        string path = directory + "/" + _fileName;
        if (_cells.Count == 0)
        {
            // An empty ledger leaves no file behind.
            if (FileAccess.FileExists(path)) DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
            _dirty = false;
            return;
        }
        // If the directory cannot be made, _dirty stays set, so the next Save tries again.
        if (!UserPaths.Ensure(directory)) return;
        Godot.Collections.Array cells = new();
        foreach ((long id, (uint gone, double at)) in _cells)
            cells.Add(new Godot.Collections.Dictionary { ["id"] = id.ToString(), ["gone"] = (long)gone, ["at"] = at });
        if (!SafeFile.WriteText(path, Json.Stringify(new Godot.Collections.Dictionary
        {
            ["format"] = Format,
            ["cells"] = cells,
        }), nameof(BreakLedger))) return;
        // Cleared only after a successful write, so a failed write is retried.
        _dirty = false;
    }
}
