using System.Collections.Generic;
using Godot;
using Godot.Collections;
using Dictionary = Godot.Collections.Dictionary;

using Zalteno.Core.App;

namespace Zalteno.Core.World.Foliage;

/// <summary>
///     One fallen trunk held locally.
///     <para>
///     <paramref name="Position" /> and <paramref name="Rotation" /> are the pose the trunk had when
///     it was last recorded, with <paramref name="Health" /> the integrity it ended at, and
///     <paramref name="Scale" /> its size (0 when none was recorded).
///     </para>
/// </summary>
public readonly record struct TrunkRecord(
    TreeId Id,
    Vector3 Position,
    Quaternion Rotation,
    float Health,
    float Scale = 0f
)
{
    public TreeId Id
    {
        get;
        init;
    } = Id;

    public Vector3 Position
    {
        get;
        init;
    } = Position;

    public Quaternion Rotation
    {
        get;
        init;
    } = Rotation;

    public float Health
    {
        get;
        init;
    } = Health;

    public float Scale
    {
        get;
        init;
    } = Scale;
}

/// <summary>
///     This player's local record of the simworld: which trees have been felled, which stand at an
///     earlier growth stage, and which trunks are still lying out there.
///     <para>
///     One file (trees.json) in the directory given to <see cref="LoadFrom" />. The file is read once
///     on load and written by <see cref="Save" /> whenever the record changed.
///     </para>
/// </summary>
public sealed class TreeStore
{
    /// <summary>
    ///     The stored format. 0 is this build's file:
    ///     <code>
    ///     { "format": 0,
    ///       "felled": [ { "cx": N, "cz": N, "at": SIM_SECONDS }, ... ],
    ///       "stages": [ { "cx": N, "cz": N, "stage": N }, ... ],
    ///       "trunks": [ { "cx":N, "cz":N, "x":M, "y":M, "z":M,
    ///                     "qx":F,"qy":F,"qz":F,"qw":F, "health":F, "scale":F }, ... ] }
    ///     </code>
    ///     where <c>(x, y, z)</c> is the trunk's position and <c>(qx..qw)</c> its rotation quaternion.
    ///     <c>at</c> is the time the tree came down. A cell may instead be given as a packed
    ///     <c>"id"</c>. A file that is not a JSON object, or whose format this build does not read,
    ///     is set aside and the load starts empty.
    /// </summary>
    private const int Format = 0;

    private const string FileName = "trees.json";

    private readonly System.Collections.Generic.Dictionary<long, double> _felled = [];

    /// <summary>
    ///     Cells whose tree was recorded at a growth stage — see <see cref="Stages" />.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<long, TreeStage> _stages = [];

    private readonly List<TrunkRecord> _trunks = [];
    private bool _dirty;
    private string _directory = string.Empty;


    /// <summary>
    ///     One entry per felled tree: the packed cell → the time at which it came down.
    /// </summary>
    public IReadOnlyDictionary<long, double> Felled => _felled;

    /// <summary>
    ///     Cells whose tree was recorded at a growth stage, with that stage.
    /// </summary>
    public IReadOnlyDictionary<long, TreeStage> Stages => _stages;

    /// <summary>
    ///     Trunks still lying on the ground, with the pose, integrity and size each had.
    /// </summary>
    public IReadOnlyList<TrunkRecord> Trunks => _trunks;

    /// <summary>How many trees this viewer has on record as felled — a number, without its contents.</summary>
    public int FelledCount => _felled.Count;

    /// <summary>
    ///     How many stood-at-a-stage cells this viewer has on record — a number, without its contents.
    /// </summary>
    public int StageCount => _stages.Count;

    /// <summary>How many loaded trunks this viewer has on record — a number, without its contents.</summary>
    public int TrunkCount => _trunks.Count;

    /// <summary>
    ///     Reads trees.json from <paramref name="directory" /> — the directory this store and
    ///     every later <see cref="Save" /> use. Trunks whose health is used up are skipped.
    /// </summary>
    public static TreeStore LoadFrom(string directory)
    {
        var path = directory + "/" + FileName;
        var store = new TreeStore { _directory = directory };
        if (!FileAccess.FileExists(path))
        {
            return store;
        }

        // Text that does not parse as JSON yields a non-dictionary value and takes the set-aside
        // path below.
        var parsed = Json.ParseString(FileAccess.GetFileAsString(path));
        if (parsed.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"TreeStore: {path} is not a trees file; ignoring it.");
            SafeFile.SetAside(path, nameof(TreeStore));
            // The store comes back empty but not dirty, so nothing is rewritten until a Capture
            // follows.
            return store;
        }

        var root = parsed.AsGodotDictionary();
        // A missing or non-numeric "format" becomes -1, which never matches, so such a file is set
        // aside. A fractional value is truncated first, so 0.9 reads as 0 and is accepted.
        var format = root.TryGetValue("format", out var fv) && IsNumber(fv) ? (int)fv.AsDouble() : -1;
        if (format != Format)
        {
            GD.PrintErr($"TreeStore: {path} is format {format}, this build reads {Format}; ignoring it.");
            SafeFile.SetAside(path, nameof(TreeStore));
            return store;
        }

        if (root.TryGetValue("felled", out var fl) && fl.VariantType == Variant.Type.Array)
        {
            foreach (var e in fl.AsGodotArray())
            {
                if (e.VariantType == Variant.Type.Dictionary && TryReadCell(e.AsGodotDictionary(), out var id))
                {
                    var ed = e.AsGodotDictionary();
                    // A cell listed twice keeps its last entry. An entry without a numeric "at"
                    // still counts as felled, at time 0.
                    store._felled[id.Packed] = ed.TryGetValue("at", out var av) && IsNumber(av)
                        ? av.AsDouble()
                        : 0d;
                }
            }
        }

        if (root.TryGetValue("stages", out var st) && st.VariantType == Variant.Type.Array)
        {
            foreach (var e in st.AsGodotArray())
            {
                if (e.VariantType == Variant.Type.Dictionary
                    && TryReadCell(e.AsGodotDictionary(), out var id)
                    && e.AsGodotDictionary().TryGetValue("stage", out var sv) && IsNumber(sv))
                {
                    // Entries without a numeric "stage" are skipped. A fractional stage is
                    // truncated, so 2.7 reads as stage 2.
                    store._stages[id.Packed] = (TreeStage)(byte)sv.AsDouble();
                }
            }
        }

        if (root.TryGetValue("trunks", out var tk) && tk.VariantType == Variant.Type.Array)
        {
            foreach (var e in tk.AsGodotArray())
            {
                if (e.VariantType != Variant.Type.Dictionary)
                {
                    continue;
                }

                var d = e.AsGodotDictionary();
                if (!TryReadCell(d, out var id))
                {
                    continue;
                }

                // A trunk saved without "health" is kept at full health 1 rather than dropped.
                var health = Float(d, "health", 1f);
                if (health <= 0f)
                {
                    continue; // Already gone; not worth walking back out.
                }

                var pos = new Vector3(Float(d, "x", 0f), Float(d, "y", 0f), Float(d, "z", 0f));
                // Missing rotation parts fall back to the identity (0, 0, 0, 1). Normalizing
                // absorbs drift in stored components.
                var rot = new Quaternion(
                    Float(d, "qx", 0f),
                    Float(d, "qy", 0f),
                    Float(d, "qz", 0f),
                    Float(d, "qw", 1f)).Normalized();
                // A negative scale is clamped to 0, the value meaning no size was recorded.
                store._trunks.Add(new TrunkRecord(id, pos, rot, health, Mathf.Max(0f, Float(d, "scale", 0f))));
            }
        }

        return store;
    }

    /// <summary>
    ///     Replaces the in-memory fellings and trunks with the world's current snapshot and clears
    ///     the stages. Trunks whose health is used up are dropped.
    /// </summary>
    public void Capture(
        IReadOnlyDictionary<long, double> felled,
        IEnumerable<TrunkRecord> trunks)
    {
        // Passing no stages clears any stages already held.
        Capture(felled, null, trunks);
    }

    /// <summary>
    ///     As the two-argument form, plus the stages.
    /// </summary>
    public void Capture(
        IReadOnlyDictionary<long, double> felled,
        IReadOnlyDictionary<long, TreeStage>? stages,
        IEnumerable<TrunkRecord> trunks)
    {
        // Capture replaces rather than merges. Entries are copied, so later changes to the
        // caller's dictionaries do not show here.
        _felled.Clear();
        foreach (var (k, v) in felled)
        {
            _felled[k] = v;
        }

        _stages.Clear();
        if (stages is not null)
        {
            foreach (var (k, v) in stages)
            {
                _stages[k] = v;
            }
        }

        _trunks.Clear();
        foreach (var trunk in trunks)
        {
            if (trunk.Health > 0f)
            {
                _trunks.Add(trunk);
            }
        }

        // Marked dirty even when the snapshot matches what is held, so the next Save always
        // writes.
        _dirty = true;
    }

    /// <summary>
    ///     Writes the record to disk if anything changed since the last write, and reports
    ///     whether a fresh write actually landed: true on a write, false when there was nothing
    ///     changed, no directory, or the write failed. An emptied record removes the file.
    /// </summary>
    public bool Save()
    {
        // A store not made through LoadFrom has no directory and never writes.
        if (!_dirty || _directory.Length == 0)
        {
            return false;
        }

        var path = _directory + "/" + FileName;
        if (_felled.Count == 0 && _trunks.Count == 0 && _stages.Count == 0)
        {
            if (FileAccess.FileExists(path))
            {
                // The removal result is ignored, and the emptied record still reports a successful
                // write.
                _ = DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
            }

            _dirty = false;
            return true;
        }

        if (!UserPaths.Ensure(_directory))
        {
            // Returning before clearing _dirty keeps the change pending, so a later Save retries.
            return false;
        }

        var felled = new Godot.Collections.Array();
        // Cells are always written as cx/cz, so a file that used packed "id" entries is rewritten
        // in that form.
        foreach (var (key, at) in _felled)
        {
            var id = TreeId.FromPacked(key);
            felled.Add(
                new Dictionary
                {
                    ["cx"] = id.Cx,
                    ["cz"] = id.Cz,
                    ["at"] = at
                });
        }

        var stages = new Godot.Collections.Array();
        foreach (var (key, stage) in _stages)
        {
            var id = TreeId.FromPacked(key);
            stages.Add(
                new Dictionary
                {
                    ["cx"] = id.Cx,
                    ["cz"] = id.Cz,
                    ["stage"] = (byte)stage
                });
        }

        var trunks = new Godot.Collections.Array();
        foreach (var t in _trunks)
        {
            trunks.Add(
                new Dictionary
                {
                    ["cx"] = t.Id.Cx,
                    ["cz"] = t.Id.Cz,
                    ["x"] = t.Position.X,
                    ["y"] = t.Position.Y,
                    ["z"] = t.Position.Z,
                    ["qx"] = t.Rotation.X,
                    ["qy"] = t.Rotation.Y,
                    ["qz"] = t.Rotation.Z,
                    ["qw"] = t.Rotation.W,
                    ["health"] = t.Health,
                    ["scale"] = t.Scale
                });
        }

        var root = new Dictionary
        {
            ["format"] = Format,
            ["felled"] = felled,
            ["stages"] = stages,
            ["trunks"] = trunks
        };
        // Sorted keys keep the file layout stable. Full precision lets "at" and the poses reload
        // as they were saved. On failure _dirty stays set so the next Save tries again.
        if (!SafeFile.WriteText(path, Json.Stringify(root, "  ", true, true), nameof(TreeStore)))
        {
            return false;
        }

        _dirty = false;
        return true;
    }

    private static bool TryReadCell(Dictionary d, out TreeId id)
    {
        if (d.TryGetValue("cx", out var cx) && d.TryGetValue("cz", out var cz) && IsNumber(cx) && IsNumber(cz))
        {
            // Explicit cx/cz wins over a packed "id" when both are present. Fractional coordinates
            // truncate toward zero, so -1.5 gives -1.
            id = new TreeId((int)cx.AsDouble(), (int)cz.AsDouble());
            return true;
        }

        if (d.TryGetValue("id", out var legacy) && IsNumber(legacy))
        {
            // An Int is read as Int64 directly because a double holds whole numbers exactly only
            // up to 2^53, and a packed key can be larger.
            var packed = legacy.VariantType == Variant.Type.Int
                ? legacy.AsInt64()
                : (long)legacy.AsDouble();
            id = TreeId.FromPacked(packed);
            // A packed value of 0 is refused. The id is still assigned, so callers must go by the
            // return value.
            return packed != 0L;
        }

        id = default;
        return false;
    }

    private static bool IsNumber(Variant v)
    {
        return v.VariantType is Variant.Type.Int or Variant.Type.Float;
    }

    private static float Float(Dictionary d, string key, float fallback)
    {
        return d.TryGetValue(key, out var v) && IsNumber(v) ? (float)v.AsDouble() : fallback;
    }

}
