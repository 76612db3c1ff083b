using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Persistence;
using AV = Godot.Variant.Type;
using FA = Godot.FileAccess;

namespace Zalteno.Core.Client.Map;

/// <summary>
/// What the client has seen of the fleet: a ledger of sightings, kept per character in
/// the file at <see cref="Path"/>. Each sighting holds the last state a vehicle was seen
/// in, where, whether whole, and when. The ledger is swept every second. Each vehicle
/// within <see cref="SightRange"/> of the player is noted and counted by
/// <see cref="InSight"/>. A remembered vehicle within <see cref="ConfirmRange"/> of the
/// player that is not in sight is taken to be gone and is forgotten.
///
/// Bootstrap: when a character has no ledger file yet, the first sweeps also ask each
/// vehicle once whether it lies in ground the <see cref="MapFog"/> shows as revealed.
/// Whatever does is noted. Once the ledger has been saved, only vehicles in sight are
/// added.
/// </summary>
public sealed partial class VehicleSightings : Node {
    public const string NodeName = "VehicleSightings";

    /// <summary>The range, in metres, within which a vehicle is seen and noted.</summary>
    public const float SightRange = 300;

    /// <summary>Within this many metres of the player, a remembered vehicle that is not
    /// in sight is taken to be gone and is dropped from the ledger.</summary>
    public const float ConfirmRange = 120;

    private const double SweepInterval = 1.0;
    private const double SaveInterval = 5.0;

    public required string Path { get; init; }
    public required GameClient Client { get; init; }

    /// <summary>The sightings, by vehicle id. Read it; do not write it.</summary>
    public IEnumerable<VehicleSighting> All => _seen.Values;

    readonly Dictionary<long, VehicleSighting> _seen = new();
    readonly HashSet<long> _inSight = new();
    readonly HashSet<long> _considered = new();
    readonly List<long> _scratch = new();
    bool _bootstrap;
    double _sweepTimer;
    double _saveTimer;
    bool _dirty;

    /// <summary>The current client's sightings, for the map to read.</summary>
    public static VehicleSightings Current { get; private set; }

    /// <summary>Whether the vehicle was within <see cref="SightRange"/> of the player at
    /// the last sweep.</summary>
    public bool InSight(long id) => _inSight.Contains(id);

    public override void _Ready() {
        Current = this;
        // No ledger yet: this character's first load, so note what lies in revealed
        // ground as well (see the class comment).
        _bootstrap = !FA.FileExists(Path);
        Load();
    }

    public override void _ExitTree() {
        Flush();
        // Current is cleared only if it still points here, so a newer instance that already took
        // over keeps its place.
        if (Current == this) Current = null;
    }

    // Save on a window close request as well.
    public override void _Notification(int what) {
        if ((long)what == NotificationWMCloseRequest) Flush();
    }

    public override void _Process(double delta) {
        _sweepTimer -= delta;
        if (_sweepTimer <= 0) {
            // The timer starts at zero, so the first sweep runs on the first frame.
            _sweepTimer = SweepInterval;
            Sweep();
        }
        // Each change resets the countdown to SaveInterval, so changes arriving every sweep keep
        // postponing the save until they stop for 5 s.
        if (!_dirty) return;
        _saveTimer -= delta;
        if (_saveTimer <= 0) Flush();
    }

    void Sweep() {
        // With no live body in the tree there is nothing to measure from; the sweep timer has
        // already been reset, so the next try is a second later.
        if (Client.Body is not { } body || !GodotObject.IsInstanceValid(body) || !body.IsInsideTree()) return;
        if (VehicleField.Current is not { } field) return;
        var at = body.GlobalPosition;
        var now = Catchup.Now;
        var fog = Client.GetNodeOrNull<MapFog>(Interned.Path("MapFog"));
        // Cleared each sweep, so InSight answers only for the latest sweep, not for anything seen
        // earlier.
        _inSight.Clear();
        foreach (var r in field.AllRecords) {
            var position = field.PositionOf(r);
            // Squared distances avoid a square root: 300 m becomes 90000 and 120 m becomes 14400.
            if (position.DistanceSquaredTo(at) <= SightRange * SightRange) {
                _inSight.Add(r.Id);
                Note(new VehicleSighting(r.Id, r.SpecId, position, r.IsRepaired, now));
            } else if (_bootstrap && _considered.Add(r.Id) && !_seen.ContainsKey(r.Id)
                       && fog != null && fog.IsRevealed(new Vector2(position.X, position.Z))) {
                // First load: each vehicle is asked once whether it lies in revealed ground.
                Note(new VehicleSighting(r.Id, r.SpecId, position, r.IsRepaired, now));
            }
        }
        // A remembered vehicle close to the player but not in sight is gone: forget it.
        _scratch.Clear();
        // Ids are gathered into _scratch first; the removal follows in a separate loop.
        foreach (var (id, s) in _seen)
            if (!_inSight.Contains(id) && s.Position.DistanceSquaredTo(at) <= ConfirmRange * ConfirmRange)
                _scratch.Add(id);
        // Removal happens after the walk over _seen, because removing entries from a Dictionary
        // while enumerating it throws.
        foreach (var id in _scratch) {
            _seen.Remove(id);
            _dirty = true;
            _saveTimer = SaveInterval;
        }
    }

    void Note(VehicleSighting sighting) {
        // Only a change worth keeping schedules a save: a new vehicle, a change between
        // whole and blown, a move of more than 2 m, or an hour since the last note.
        var changed = !_seen.TryGetValue(sighting.Id, out var prior)
            || prior.Whole != sighting.Whole
            || prior.Position.DistanceSquaredTo(sighting.Position) > 2f * 2f
            || sighting.Seen - prior.Seen >= 3600;
        // The sighting is always stored, even when unchanged, so the in-memory Seen time stays
        // current; only a change schedules a write.
        _seen[sighting.Id] = sighting;
        if (changed) {
            _dirty = true;
            _saveTimer = SaveInterval;
        }
    }

    public void Flush() {
        if (!_dirty) return;
        _dirty = false;
        _saveTimer = SaveInterval;
        if (!UserPaths.Ensure(Path.GetBaseDir())) return;
        var a = new Godot.Collections.Array();
        foreach (var s in _seen.Values) a.Add(new Godot.Collections.Dictionary {
            ["id"]    = s.Id.ToString(),   // ids do not fit a JSON number
            ["spec"]  = s.SpecId,
            ["x"]     = s.Position.X,
            ["y"]     = s.Position.Y,
            ["z"]     = s.Position.Z,
            ["whole"] = s.Whole,
            ["seen"]  = s.Seen,
        });
        using var f = FA.Open(Path, FA.ModeFlags.Write);
        if (f == null) { GD.PrintErr($"[vehicles] cannot write {Path}: {FA.GetOpenError()}"); return; }
        f.StoreString(Json.Stringify(a, "\t"));
        // Bootstrap ends only once a ledger file has actually been written; an open failure
        // returns before this and leaves it running.
        _bootstrap = false;
    }

    void Load() {
        if (!FA.FileExists(Path)) return;
        using var f = FA.Open(Path, FA.ModeFlags.Read);
        if (f == null) return;
        var doc = Json.ParseString(f.GetAsText());
        if (doc.VariantType != AV.Array) return;
        foreach (var row in doc.AsGodotArray()) {
            if (row.VariantType != AV.Dictionary) continue;
            var d = row.AsGodotDictionary();
            // An id that fails to parse, or a spec this build does not know, drops the row.
            if (!d.TryGetValue("id", out var idv) || !long.TryParse(idv.AsString(), out var id)
                || !d.TryGetValue("spec", out var spec) || !VehicleSpec.Has(spec.AsString())) continue;
            // A missing coordinate reads as 0.
            float Real(string k) => d.TryGetValue(k, out var v) ? (float)v.AsDouble() : 0f;
            // The spec is stored in canonical form, so later saves write that form rather than the
            // text read from the file.
            _seen[id] = new VehicleSighting(id, VehicleSpec.Canonical(spec.AsString()),
                new Vector3(Real("x"), Real("y"), Real("z")),
                d.TryGetValue("whole", out var w) && w.AsBool(),
                d.TryGetValue("seen", out var s) ? s.AsDouble() : 0.0);
        }
    }
}
