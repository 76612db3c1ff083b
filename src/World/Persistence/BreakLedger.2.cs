using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Persistence;
/// <summary>
/// How long each broken piece of each place stays gone. Written to its
/// world file when saving, read back on loading.
/// </summary>
public sealed class BreakLedger
{
    /// <summary>The ledger file's format, written with it. <see cref="Load"/>
    /// reads a file of this version and ignores anything else.</summary>
    const int Format = 1;

    /// <summary>The name of the ledger file inside its directory.</summary>
    string _fileName;

    /// <summary>Which pieces of each place are gone (one bit per piece,
    /// low bits) and the game second they broke. Places whose time has
    /// run out may linger until <see cref="Prune"/>.</summary>
    readonly Dictionary<long, (uint Gone, double At)> _cells;

    /// <summary>The directory the ledger writes its file into; empty
    /// until <see cref="Load"/> is called.</summary>
    string _directory;

    /// <summary>Whether there is something to write since the last write.</summary>
    bool _dirty;

    /// <summary>
    /// Keeps one ledger file per world; the same instance can be pointed at another world by
    /// calling Load again.
    /// </summary>
    public BreakLedger(string fileName, double regrowSeconds)
    {
        _fileName = fileName;
        _cells = new Dictionary<long, (uint, double)>();
        _directory = string.Empty;
        RegrowSeconds = regrowSeconds;
    }

    /// <summary>
    /// How long a broken place stays broken, in game seconds, counted from the last time any piece
    /// there broke.
    /// </summary>
    public double RegrowSeconds { get; }

    public int Count => _cells.Count;

    /// <summary>The pieces recorded for each place: a bitmask of the
    /// broken pieces there and the game second they broke. Live — may
    /// contain places whose time has run out but not been pruned yet.</summary>
    public IEnumerable<KeyValuePair<long, (uint Gone, double At)>> Entries => _cells;

    /// <summary>The clock the ledger runs on: total in-game seconds
    /// (0 before the time manager starts).</summary>
    public static double Now() => TimeManager.Instance?.TotalInGameSeconds ?? 0d;

    /// <summary>A mask with the low <paramref name="pieces"/> bits set —
    /// every piece of such a place (32 and more is all of them).</summary>
    public static uint AllOf(int pieces) => pieces < 32 ? (1u << pieces) - 1 : uint.MaxValue;

    /// <summary>The pieces still missing at the place, ignoring pieces
    /// whose time is up.</summary>
    public uint GoneOf(long cell, double now)
    {
        return TryGet(cell, now, out uint gone, out _) ? gone : 0u;
    }

    /// <summary>The same view as a yes/no: whether the place still has
    /// broken pieces and, if so, which and the game second they broke.</summary>
    public bool TryGet(long cell, double now, out uint gone, out double at)
    {
        // The entry expires once its age reaches RegrowSeconds, matching Prune's >= test, so a
        // place counted as healed here is the same one Prune forgets.
        if (_cells.TryGetValue(cell, out (uint Gone, double At) entry) && now - entry.At < RegrowSeconds)
        {
            (gone, at) = entry;
            return true;
        }

        gone = 0;
        at = 0;
        return false;
    }

    /// <summary>Records a piece as gone at <paramref name="at"/>, keeping
    /// the pieces still gone there; the place's clock starts again from
    /// <paramref name="at"/>.</summary>
    public void Mark(long cell, int piece, double at)
    {
        // Reads through GoneOf so pieces whose time already ran out are dropped rather than
        // carried into the restarted clock; e.g. after expiry, breaking piece 3 leaves only
        // 0b1000.
        uint gone = GoneOf(cell, at);
        // Piece must lie in 0..31; the shift count of a uint wraps at 32, so piece 32 would mark
        // piece 0.
        _cells[cell] = (gone | (1u << piece), at);
        _dirty = true;
    }

    /// <summary>Records a place's broken pieces outright.</summary>
    public void Set(long cell, uint gone, double at)
    {
        _cells[cell] = (gone, at);
        _dirty = true;
    }

    /// <summary>Forgets the places whose time is up, so the ledger — and
    /// the file behind it — stays as small as the broken places the world
    /// still remembers.</summary>
    public void Prune(double now)
    {
        // Expired keys are gathered first because removing from the dictionary while enumerating
        // it would throw; the list is only allocated when something expired.
        List<long> done = null;
        foreach ((long cell, (uint _, double at)) in _cells)
        {
            if (now - at >= RegrowSeconds)
            {
                (done ??= new List<long>()).Add(cell);
            }
        }

        if (done == null)
        {
            return;
        }

        foreach (long cell in done)
        {
            _cells.Remove(cell);
        }

        // Only set when something was removed, so a prune that finds nothing does not force a
        // write.
        _dirty = true;
    }

    /// <summary>Reads the file the last save wrote, if this world has one,
    /// and remembers the directory to write later saves into. A file this
    /// code cannot read is ignored.</summary>
    public void Load(string directory)
    {
        _directory = directory;
        // Clearing before the file check means a world with no ledger file starts with nothing
        // broken, not with the previous world's entries.
        _cells.Clear();
        _dirty = false;
        string path = directory + "/" + _fileName;
        if (!FileAccess.FileExists(path))
        {
            return;
        }

        Variant parsed = Json.ParseString(FileAccess.GetFileAsString(path));
        if (parsed.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr("BreakLedger: " + path + " is not a break ledger; ignoring it.");
            return;
        }

        Godot.Collections.Dictionary data = parsed.AsGodotDictionary();
        // JSON numbers come back as doubles, hence the conversion before comparing with the
        // format.
        if (!data.TryGetValue("format", out Variant format) || (int)format.AsDouble() != Format)
        {
            GD.PrintErr($"BreakLedger: {path} is not format {Format}; ignoring it.");
            return;
        }

        if (!data.TryGetValue("cells", out Variant cells) || cells.VariantType != Variant.Type.Array)
        {
            return;
        }

        foreach (Variant entry in cells.AsGodotArray())
        {
            if (entry.VariantType != Variant.Type.Dictionary)
            {
                continue;
            }

            Godot.Collections.Dictionary place = entry.AsGodotDictionary();
            // Ids are stored as strings because a JSON number is a double and cannot hold every
            // long exactly; a place missing any field is skipped.
            if (place.TryGetValue("id", out Variant id) && long.TryParse(id.AsString(), out long cell)
                && place.TryGetValue("gone", out Variant gone) && place.TryGetValue("at", out Variant at))
            {
                // Going through long keeps masks above int range, e.g. 4294967295 for all 32
                // pieces.
                _cells[cell] = ((uint)(long)gone.AsDouble(), at.AsDouble());
            }
        }
    }

    /// <summary>Writes the ledger into the directory given to
    /// <see cref="Load"/>, and only once something changed. Removes the
    /// file when no broken places are left.</summary>
    public void Save()
    {
        // Nothing is written until Load has named a directory.
        if (_directory.Length == 0)
        {
            return;
        }

        // Pruning before the dirty check lets expired places alone make the ledger worth
        // rewriting.
        Prune(Now());
        if (!_dirty)
        {
            return;
        }

        string path = _directory + "/" + _fileName;
        if (_cells.Count == 0)
        {
            if (FileAccess.FileExists(path))
            {
                DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
            }

            _dirty = false;
            return;
        }

        // When the directory cannot be created, the ledger stays dirty so a later save tries
        // again.
        if (!UserPaths.Ensure(_directory))
        {
            return;
        }

        var cells = new Godot.Collections.Array();
        foreach ((long cell, (uint gone, double at)) in _cells)
        {
            cells.Add(new Godot.Collections.Dictionary
            {
                ["id"] = cell.ToString(),
                ["gone"] = (long)gone,
                ["at"] = at
            });
        }

        using FileAccess file = FileAccess.Open(path, FileAccess.ModeFlags.Write);
        if (file == null)
        {
            GD.PrintErr("BreakLedger: cannot write " + path + ".");
            return;
        }

        file.StoreString(Json.Stringify(
            new Godot.Collections.Dictionary { ["format"] = Format, ["cells"] = cells }, "", sortKeys: true));
        _dirty = false;
    }
}
