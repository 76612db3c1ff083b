using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World.Persistence;
using Array = Godot.Collections.Array;
using Dictionary = Godot.Collections.Dictionary;

namespace Zalteno.Core.Client.Map;

/// <summary>
/// Vehicles seen in the past. Each vehicle is remembered at the moment and
/// place the player last saw it, together with its spec and whether it was
/// whole. A remembered vehicle that is no longer there when the player comes
/// back near that place is forgotten.
///
/// Sightings are written to a file. With no file yet, every vehicle standing
/// in an already explored part of the map is remembered at once rather than
/// waited for.
///
/// One of them per client: the latest one created becomes Current.
/// </summary>
public sealed partial class VehicleSightings : Node
{
    public const string NodeName = nameof(VehicleSightings);

    /// <summary>
    /// How far around the player a parked vehicle is noticed. Distance from the
    /// player rather than the spawn point, so it never goes where you are not.
    /// </summary>
    public const float SightRange = 300f;

    /// <summary>
    /// How close the player has to come to where a vehicle was seen for its
    /// absence to count: a remembered vehicle not in sight from this near is
    /// forgotten.
    /// </summary>
    public const float ConfirmRange = 120f;

    const double SweepInterval = 1.0;
    const double SaveInterval = 5.0;

    readonly Dictionary<long, VehicleSighting> _seen = new();
    readonly HashSet<long> _inSight = new();
    readonly HashSet<long> _considered = new();
    readonly List<long> _scratch = new();

    bool _bootstrap;
    double _sweepTimer;
    double _saveTimer;
    bool _dirty;

    public required string Path { get; init; }
    public required GameClient Client { get; init; }

    public static VehicleSightings Current { get; private set; }

    /// <summary>Everything ever seen.</summary>
    public IEnumerable<VehicleSighting> All => _seen.Values;

    public bool InSight(long id) => _inSight.Contains(id);

    public override void _Ready()
    {
        Current = this;
        // Decided before Load, since only a missing file means a first session; a file that exists
        // but is malformed loads nothing and still ends adoption.
        _bootstrap = !FileAccess.FileExists(Path);
        Load();
    }

    public override void _ExitTree()
    {
        Flush();
        // A newer instance may already be Current; only clear it if it is still this one.
        if (Current == this) Current = null;
    }

    public override void _Notification(int what)
    {
        // Flush does nothing when not dirty, so also calling it from _ExitTree costs nothing.
        if (what == NotificationWMCloseRequest) Flush();
    }

    public override void _Process(double delta)
    {
        _sweepTimer -= delta;
        if (_sweepTimer <= 0)
        {
            // The timer starts at zero, so the first sweep runs on the first frame.
            _sweepTimer = SweepInterval;
            Sweep();
        }

        if (!_dirty) return;
        _saveTimer -= delta;
        if (_saveTimer <= 0) Flush();
    }

    void Sweep()
    {
        PlayerController body = Client.Body;
        if (body is not { } || !GodotObject.IsInstanceValid(body) || !body.IsInsideTree()) return;
        VehicleField field = VehicleField.Current;
        if (field is null) return;

        Vector3 me = body.GlobalPosition;
        double now = Catchup.Now;
        MapFog fog = Client.GetNodeOrNull<MapFog>(Interned.Path("MapFog"));

        _inSight.Clear();
        foreach (VehicleRecord record in field.AllRecords)
        {
            Vector3 position = field.PositionOf(record);
            float yaw = field.YawOf(record);

            if (position.DistanceSquaredTo(me) <= SightRange * SightRange)
            {
                _inSight.Add(record.Id);
                Note(new VehicleSighting(record.Id, record.SpecId, position, yaw, record.IsRepaired, now));
                continue;
            }

            // Once per id, not per second: otherwise every distant record
            // would be checked against the fog on every sweep.
            if (!_bootstrap || !_considered.Add(record.Id) || _seen.ContainsKey(record.Id)) continue;
            // Only vehicles in explored parts of the map count as known.
            if (fog is null || !fog.IsRevealed(new Vector2(position.X, position.Z))) continue;
            // An adopted vehicle is stamped with the current time, not when it was last really
            // seen.
            Note(new VehicleSighting(record.Id, record.SpecId, position, yaw, record.IsRepaired, now));
        }

        // A remembered vehicle that is not in sight although the player is
        // close to where it was seen has gone, and is forgotten.
        _scratch.Clear();
        // Ids are gathered first because the dictionary cannot be changed while it is being
        // enumerated.
        foreach ((long id, VehicleSighting seen) in _seen)
            if (!_inSight.Contains(id) && seen.Position.DistanceSquaredTo(me) <= ConfirmRange * ConfirmRange)
                _scratch.Add(id);
        foreach (long id in _scratch)
        {
            _seen.Remove(id);
            _dirty = true;
            // Each change restarts the countdown, so the write happens SaveInterval seconds after
            // the latest change.
            _saveTimer = SaveInterval;
        }
    }

    void Note(VehicleSighting sighting)
    {
        // Squared distance, so 4.0 means a move of more than 2 units; the yaw threshold below is
        // 0.05 radians.
        bool moreAboutIt = !_seen.TryGetValue(sighting.Id, out VehicleSighting earlier)
            || earlier.Whole != sighting.Whole
            || earlier.Position.DistanceSquaredTo(sighting.Position) > 4.0;
        // A vehicle turned where it stands is a change too.
        bool turned = !_seen.TryGetValue(sighting.Id, out earlier)
            || Mathf.Abs(Mathf.AngleDifference(earlier.Yaw, sighting.Yaw)) > 0.05f;

        // Seen again, unchanged, barely back: nothing says the moment changed,
        // and the file should not be rewritten every few seconds to agree with
        // itself. An hour on is a change worth having.
        bool agesOnTheFile = !moreAboutIt && sighting.Seen - earlier.Seen >= 3600.0;

        // The newest sighting is always kept in memory, even when it is not worth a save.
        _seen[sighting.Id] = sighting;
        if (!moreAboutIt && !turned && !agesOnTheFile) return;
        _dirty = true;
        _saveTimer = SaveInterval;
    }

    public void Flush()
    {
        if (!_dirty) return;
        _dirty = false;
        _saveTimer = SaveInterval;

        if (!UserPaths.Ensure(Path.GetBaseDir())) return;

        Array records = new();
        foreach (VehicleSighting sighting in _seen.Values)
            records.Add(new Dictionary
            {
                ["id"] = sighting.Id.ToString(),
                ["spec"] = sighting.SpecId,
                ["x"] = sighting.Position.X,
                ["y"] = sighting.Position.Y,
                ["z"] = sighting.Position.Z,
                ["yaw"] = sighting.Yaw,
                ["whole"] = sighting.Whole,
                ["seen"] = sighting.Seen,
            });

        using var _ = SafeFile.BackgroundWrites();
        if (!SafeFile.WriteText(Path, Json.Stringify(records, "\t"), NodeName)) return;
        // Adoption from explored areas lasts until a write succeeds, not just one sweep, so a
        // failed first save keeps adopting.
        _bootstrap = false;
    }

    void Load()
    {
        if (!FileAccess.FileExists(Path)) return;

        using FileAccess file = FileAccess.Open(Path, FileAccess.ModeFlags.Read);
        if (file is null) return;
        Variant data = Json.ParseString(file.GetAsText());
        if (data.VariantType != Variant.Type.Array) return;

        foreach (Variant element in data.AsGodotArray())
        {
            if (element.VariantType != Variant.Type.Dictionary) continue;
            Dictionary row = element.AsGodotDictionary();

            // A missing coordinate or yaw reads as 0.
            float Real(string key) => row.TryGetValue(key, out Variant raw) ? (float)raw.AsDouble() : 0f;

            // Ids are kept as strings because JSON numbers are doubles, and a long above 2^53
            // would come back altered.
            if (!row.TryGetValue("id", out Variant idRaw) || !long.TryParse(idRaw.AsString(), out long id)) continue;
            // Rows with an unknown spec are dropped and disappear from the file on the next save.
            if (!row.TryGetValue("spec", out Variant spec) || !VehicleSpec.Has(spec.AsString())) continue;

            // A repeated id replaces the earlier row.
            _seen[id] = new VehicleSighting(
                id,
                spec.AsString(),
                new Vector3(Real("x"), Real("y"), Real("z")),
                Real("yaw"),
                row.TryGetValue("whole", out Variant whole) && whole.AsBool(),
                row.TryGetValue("seen", out Variant stamp) ? stamp.AsDouble() : 0);
        }
    }
}
