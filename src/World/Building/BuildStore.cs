using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.World.Building;

/// <summary>
/// A record struct compares field by field, which lets Capture spot an unchanged build with
/// SequenceEqual. Paint 0 means unpainted.
/// </summary>
public readonly record struct BuildRecord(string ItemId, Vector3 Position, float Yaw, float Health, bool Open, ushort Paint = 0);

public sealed class BuildStore
{
    private readonly List<BuildRecord> _records = new();
    /// <remarks>
    /// One slot kept index-aligned with <see cref="Restored"/> — null everywhere that is not a chest.
    /// Kept out of <see cref="BuildRecord"/> on purpose: records are full struct copies and only a handful of them carry a chest.
    /// </remarks>
    private readonly List<StoredChest> _storage = new();
    /// <remarks>Sorted, so the file does not reshuffle itself every time a door swings.</remarks>
    private readonly SortedSet<long> _openDoors = new();
    /// <summary>
    /// A file with any other format value is set aside, not read.
    /// </summary>
    public const int Format = 0;
    private const string FileName = "buildings.json";

    private string _directory = string.Empty;
    /// <summary>
    /// This is set only when a capture changes something, and Save writes nothing while it is
    /// clear.
    /// </summary>
    private bool _dirty;

    /// <summary>Last captured count — <see cref="Restored"/> is the thing that loads.</summary>
    public int Count => _records.Count;

    public IReadOnlyList<BuildRecord> Restored => _records;

    /// <summary>The contents of whatever was built at <paramref name="index"/>: <c>null</c> for anything that is not a chest. Index, not position, matching the order of <see cref="Restored"/>.</summary>
    public StoredChest StorageAt(int index)
        => index >= 0 && index < _storage.Count ? _storage[index] : null;

    /// <remarks>Absence means closed, which is how every door is built — the file only ever holds the exceptions.</remarks>
    public IReadOnlyCollection<long> OpenDoors => _openDoors;

    public static BuildStore LoadFrom(string directory)
    {
        // The directory is kept even when no file exists yet, so a later Save can create the file.
        var store = new BuildStore { _directory = directory };
        string path = directory + "/" + FileName;
        if (!FileAccess.FileExists(path)) return store;

        // Anything that does not come back as a dictionary, unreadable JSON included, is set aside
        // below.
        Variant root = Json.ParseString(FileAccess.GetFileAsString(path));
        /// <remarks>
        /// String-keyed rather than a typed class: <c>buildings.json</c> is user data, and a key that has been renamed or lost
        /// should cost that one field, not the whole restore.
        /// </remarks>
        if (root.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"BuildStore: {path} is not a buildings file; ignoring it.");
            Zalteno.Core.App.SafeFile.SetAside(path, nameof(BuildStore));
            return store;
        }
        Godot.Collections.Dictionary data = root.AsGodotDictionary();
        // JSON numbers arrive as doubles, hence AsDouble before the int compare.
        if (!data.TryGetValue("format", out Variant version) || (int)version.AsDouble() != Format)
        {
            GD.PrintErr($"BuildStore: {path} is format {version}, this build reads {Format}; ignoring it.");
            Zalteno.Core.App.SafeFile.SetAside(path, nameof(BuildStore));
            return store;
        }
        // Doors are read before the palette check, so a file with doors but no pieces still
        // restores them.
        if (data.TryGetValue("settlement_doors", out Variant doors) && doors.VariantType == Variant.Type.Array)
        {
            foreach (Variant d in doors.AsGodotArray()) store._openDoors.Add((long)d.AsDouble());
        }
        if (!data.TryGetValue("palette", out Variant paletteV) || paletteV.VariantType != Variant.Type.Array
            || !data.TryGetValue("pieces", out Variant piecesV) || piecesV.VariantType != Variant.Type.Array) return store;

        Godot.Collections.Array palette = paletteV.AsGodotArray();
        var ids = new string[palette.Count];
        for (int i = 0; i < palette.Count; i++) ids[i] = palette[i].AsString();

        /// <remarks>
        /// Slot 0 is <c>None</c>. A paint id that is no longer in the catalogue collapses to it.
        /// </remarks>
        var paints = new List<int> { 0 };
        // This is indexed by the file's 1-based paint index. Example: file paints ["a", "b"] give
        // [0, index of a, index of b].
        if (data.TryGetValue("paints", out Variant paintPaletteV) && paintPaletteV.VariantType == Variant.Type.Array)
        {
            foreach (Variant p in paintPaletteV.AsGodotArray())
                paints.Add(PaintCatalog.Find(p.AsString())?.Index ?? 0);
        }

        /// <remarks>Keyed by piece index; absent when no piece carries a chest.</remarks>
        var storageByIndex = new Dictionary<int, StoredChest>();
        if (data.TryGetValue("chests", out Variant chestsV) && chestsV.VariantType == Variant.Type.Dictionary)
        {
            foreach (KeyValuePair<Variant, Variant> kv in chestsV.AsGodotDictionary())
            {
                // JSON object keys are strings. A key that is not a whole number, or a value that
                // is not a dictionary, is skipped.
                if (int.TryParse(kv.Key.AsString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)
                    && kv.Value.VariantType == Variant.Type.Dictionary)
                {
                    Godot.Collections.Dictionary c = kv.Value.AsGodotDictionary();
                    // A missing team reads as 0, and missing items read as an empty array.
                    storageByIndex[i] = new StoredChest(
                        c.TryGetValue("team", out Variant t) ? (int)t.AsDouble() : 0,
                        c.TryGetValue("items", out Variant it) && it.VariantType == Variant.Type.Array ? it.AsGodotArray() : new Godot.Collections.Array());
                }
            }
        }

        Godot.Collections.Array pieces = piecesV.AsGodotArray();
        // at counts the file's pieces, the same numbering Save uses for chest keys. Skipped
        // entries add to neither list, so records and storage stay aligned.
        for (int at = 0; at < pieces.Count; at++)
        {
            Variant entryV = pieces[at];
            if (entryV.VariantType != Variant.Type.Array) continue;
            Godot.Collections.Array entry = entryV.AsGodotArray();
            // Six fields are required. The open flag and paint are optional.
            if (entry.Count < 6) continue;
            int idIndex = (int)entry[0].AsDouble();
            /// <remarks>
            /// An unknown id is dropped, and the rest still load.
            /// </remarks>
            if (idIndex < 0 || idIndex >= ids.Length || ids[idIndex].Length == 0) continue;
            double x = entry[1].AsDouble(), y = entry[2].AsDouble(), z = entry[3].AsDouble();
            float yaw = (float)entry[4].AsDouble();
            float health = (float)entry[5].AsDouble();
            // Only the low bit of field 7 is the open flag.
            bool open = entry.Count >= 7 && ((int)entry[6].AsDouble() & 1) != 0;
            /// <remarks>
            /// Field 8, when there is one, is the two palette indexes each side resolved to at <b>save</b> time.
            /// Read through that file's own table, not this one: a paint removed between sessions degrades to none
            /// rather than the face being re-labelled with whatever happens to sit at that index now.
            /// </remarks>
            ushort paint = 0;
            if (entry.Count >= 8)
            {
                int p = (int)entry[7].AsDouble();
                // Example: p = 513 (0x0201) gives front 1 and back 2. An index past the table
                // falls to none.
                int front = p & 0xFF, back = (p >> 8) & 0xFF;
                paint = PaintSurface.Pack(
                    front < paints.Count ? paints[front] : 0,
                    back < paints.Count ? paints[back] : 0);
            }
            store._records.Add(new BuildRecord(ids[idIndex], new Vector3((float)x, (float)y, (float)z), yaw, health, open, paint));
            store._storage.Add(storageByIndex.TryGetValue(at, out StoredChest chest) ? chest : null);
        }
        return store;
    }

    public void Capture(IEnumerable<BuildPiece> pieces)
    {
        // Records built here carry Paint 0 and no chest.
        Capture(pieces.Select(piece => new BuildRecord(piece.ItemId, piece.Position,
            (float)piece.Rotation.Y, piece.Health, piece.IsOpen)));
    }

    public void Capture(IEnumerable<BuildRecord> records)
        => Capture(records.Select(record => (record, (StoredChest)null)));

    /// <remarks>Chests come as their own tuple slot, never as fields of <see cref="BuildRecord"/>: that record is copied by value on every comparison.</remarks>
    public void Capture(IEnumerable<(BuildRecord Piece, StoredChest Storage)> pieces)
    {
        // Pieces with an empty id or no health left are not kept, so destroyed pieces drop out of
        // the save.
        var captured = pieces.Where(piece => piece.Piece.ItemId.Length > 0 && piece.Piece.Health > 0f).ToList();
        // Chests compare through Key, by team and serialized items, so equal contents in new
        // arrays count as unchanged and leave _dirty alone.
        if (captured.Select(piece => piece.Piece).SequenceEqual(_records)
            && captured.Select(piece => StoredChest.Key(piece.Storage)).SequenceEqual(_storage.Select(StoredChest.Key)))
            return;
        _records.Clear();
        _records.AddRange(captured.Select(piece => piece.Piece));
        _storage.Clear();
        _storage.AddRange(captured.Select(piece => piece.Storage));
        _dirty = true;
    }

    public void CaptureDoors(IEnumerable<long> open)
    {
        /// <remarks>Compared as sets: door nodes are found by a tree walk, and that order is not a thing to be written down.</remarks>
        var set = new SortedSet<long>(open);
        // The same doors in any order are no change.
        if (set.SetEquals(_openDoors)) return;
        _openDoors.Clear();
        _openDoors.UnionWith(set);
        _dirty = true;
    }

    public bool Save()
    {
        // This returns false when nothing changed, or when the store has no directory to write to.
        if (!_dirty || _directory.Length == 0) return false;
        string path = _directory + "/" + FileName;
        // With nothing to keep, the file is deleted instead of written empty, and a later load
        // then starts empty.
        if (_records.Count == 0 && _openDoors.Count == 0)
        {
            if (FileAccess.FileExists(path))
                DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
            _dirty = false;
            return true;
        }
        // _dirty stays set on failure, so a later Save tries again.
        if (!UserPaths.Ensure(_directory)) return false;
        var names = new Godot.Collections.Array();
        /// <remarks>One id per type, not one per instance, then indices.</remarks>
        var lookup = new Dictionary<string, int>();
        var entries = new Godot.Collections.Array();
        /// <remarks>
        /// Keyed by array index rather than held as a parallel list: only a few pieces carry a chest.
        /// </remarks>
        var storage = new Godot.Collections.Dictionary();
        // This is passed by ref to Intern so the id list and the index map grow together.
        var paintTable = (paints: new Godot.Collections.Array(), paintMap: new Dictionary<int, int>());

        /// <remarks>
        /// A coat is a stable id in the file too, same reason as the ids above.
        /// </remarks>
        for (int i = 0; i < _records.Count; i++)
        {
            BuildRecord r = _records[i];
            if (!lookup.TryGetValue(r.ItemId, out int idIndex))
            {
                // Ids are numbered by first appearance: wall, floor, wall gives palette [wall,
                // floor] and indexes 0, 1, 0.
                idIndex = names.Count;
                lookup[r.ItemId] = idIndex;
                names.Add(r.ItemId);
            }
            var entry = new Godot.Collections.Array { idIndex, r.Position.X, r.Position.Y, r.Position.Z, r.Yaw,
                r.Health, r.Open ? 1 : 0 };
            /// <remarks>Field 8, front byte then back byte, each a 1-based palette index over <b>paints</b>. Omitted outright for unpainted pieces.</remarks>
            if (r.Paint != 0)
                entry.Add(Intern(PaintSurface.Front(r.Paint), ref paintTable) | (Intern(PaintSurface.Back(r.Paint), ref paintTable) << 8));
            entries.Add(entry);
            // The chest is keyed by i, this entry's position, which LoadFrom reads back as the
            // chest key.
            if (StorageAt(i) is { } chest)
                storage[i.ToString(CultureInfo.InvariantCulture)] = new Godot.Collections.Dictionary { ["team"] = chest.Team, ["items"] = chest.Items };
        }
        var root = new Godot.Collections.Dictionary { ["format"] = Format, ["palette"] = names, ["pieces"] = entries };
        root["settlement_doors"] = new Godot.Collections.Array(_openDoors.Select(door => (Variant)door));
        if (storage.Count > 0) root["chests"] = storage;
        if (paintTable.paints.Count > 0) root["paints"] = paintTable.paints;
        // On a failed write _dirty stays set, so the next Save retries.
        if (!SafeFile.WriteText(path, Json.Stringify(root, "", true), nameof(BuildStore)))
            return false;
        _dirty = false;
        return true;
    }

    /// <returns>
    /// <c>0</c> for no paint, else a 1-based index into the paints table, adding the paint's id the first time it is seen.
    /// </returns>
    private static int Intern(int catalogIndex, ref (Godot.Collections.Array paints, Dictionary<int, int> paintMap) paintTable)
    {
        PaintDef def = PaintCatalog.At(catalogIndex);
        if (def is null) return 0;
        if (!paintTable.paintMap.TryGetValue(catalogIndex, out int idx))
        {
            paintTable.paints.Add(def.Id);
            // The index is taken after the add, so the first paint is 1 and 0 stays free for none.
            idx = paintTable.paints.Count;
            paintTable.paintMap[catalogIndex] = idx;
        }
        return idx;
    }
}
/// <summary>A chest's contents and owning team, kept with the piece it belongs to.</summary>
public sealed record StoredChest(int Team, Godot.Collections.Array Items)
{
    /// <summary>
    /// A null chest keys as empty, and a real chest's key always contains ':', so the two never
    /// match.
    /// </summary>
    public static string Key(StoredChest chest) => chest == null ? string.Empty : $"{chest.Team}:{Json.Stringify(chest.Items)}";
}
