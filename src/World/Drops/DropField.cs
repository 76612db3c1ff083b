using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Drops;

/// <summary>
/// The loose items lying around a world, most created by the player dropping things. Who has
/// them, and exactly where they are, belongs to the world host: once an item hits the ground
/// it is placed content, created by its host and replicated to every client.
///
/// Every drop is kept as a lightweight record; only drops near a player get a physical body.
/// Clients ask for pickups; the host takes the item exactly once and rebroadcasts the
/// resulting stack size.
/// </summary>
public sealed partial class DropField : Node
{
    public const string NodeName = "Drops";
    public const float PickupRange = 3f;

    /// <summary>
    /// A hard ceiling on how many unprotected loose items a world keeps at once. A new drop
    /// past this culls the oldest one to make room.
    /// </summary>
    public const int MaxDrops = 400;
    /// <summary>
    /// Ground bodies keep live collision, but only near the player. Further away they remain
    /// lightweight records and become bodies again when someone comes back.
    /// </summary>
    public const float StreamInRadius = 70;
    public const float StreamOutRadius = 95;
    const float RestreamDistance = 12;
    const double AutosaveInterval = 30;

    readonly Dictionary<int, DropRecord> _records = new();
    readonly Dictionary<int, DroppedItem> _drops = new();
    readonly List<int> _pendingSpawns = new();
    readonly List<int> _scratchEvict = new();
    readonly List<int> _groundRound = new();
    readonly List<Vector3> _scratchFoci = new();
    readonly RandomNumberGenerator _rng = new();
    DropStore? _store;
    /// <summary>
    /// Starts infinitely far away, so the first distance check in _Process always restreams.
    /// </summary>
    Vector3 _lastStreamAt = new(float.MaxValue, float.MaxValue, float.MaxValue);
    float _lastStreamRange = StreamInRadius;
    bool _started;
    double _saveIn = AutosaveStagger.First(AutosaveInterval, 2);
    /// <summary>
    /// Ids start at 1; CullOldest treats 0 as "no candidate".
    /// </summary>
    int _nextId = 1;
    double _settleTimer;
    /// <summary>
    /// While a pile rests on the ground its weathering clock keeps running, and the periodic
    /// pass steps it in hours.
    /// </summary>
    const double WeatherStep = 3600;

    /// <summary>
    /// How many settled drops the host checks against the ground per physics tick.
    /// </summary>
    public const int GroundChecksPerTick = 16;
    /// <summary>How near a focus a settled drop must be to be checked against the ground.</summary>
    const float GroundCheckRange = 50;
    int _groundNext;
    /// <summary>
    /// The collision layers that block a builder's reach to a drop.
    /// </summary>
    public const uint BuildAccessBlockerMask = 12353u;
    /// <summary>
    /// How far ahead of travel (in seconds) pending spawns are ordered from.
    /// </summary>
    const float SpawnLookahead = 1.5f;
    const long SpawnBudgetUsec = 1500;
    int _pendingNext;

    /// <summary>The node the field streams around; null when there is none.</summary>
    public Node3D? Target { get; set; }
    /// <summary>The field of the loaded world, set in _Ready.</summary>
    public static DropField? Current { get; private set; }
    public required GameSession Session { get; init; }
    /// <summary>Replaces <c>Session.IsAuthority</c> in tests, which build the field hostless.</summary>
    internal bool? AuthorityForTests { private get; set; }
    /// <summary>
    /// ?? binds looser than ==, so this reads as AuthorityForTests ?? (Session?.IsAuthority ==
    /// true). With no override and no session the answer is false.
    /// </summary>
    public bool IsAuthority => AuthorityForTests ?? Session?.IsAuthority == true;

    internal int SeedRecordForTests(string itemId, int count, Vector3 position)
    {
        var id = _nextId++;
        _records[id] = new DropRecord(itemId, count, 1f, position, Vector3.Zero, -1, FireMode.Single, double.NaN, 0f, 1f, null);
        return id;
    }

    internal int RecordCountForTests(int dropId) =>
        _records.TryGetValue(dropId, out var record) ? record.Count : 0;

    public IReadOnlyCollection<DroppedItem> Items => _drops.Values;
    public int TotalCount => _records.Count;

    /// <summary>
    /// Boxes in which ground items are never culled nor damaged by landing.
    /// </summary>
    public IReadOnlyList<Aabb> ProtectedAreas { get; set; } = Array.Empty<Aabb>();

    public override void _Ready()
    {
        Current = this;
        _rng.Randomize();
    }

    public override void _ExitTree()
    {
        if (_store is not null)
        {
            CaptureDrops();
            _store.Save();
        }
        if (ReferenceEquals(Current, this))
            Current = null;
    }

    public void Save()
    {
        if (_store is not null)
        {
            CaptureDrops();
            _store.Save();
        }
    }

    public override void _Notification(int what)
    {
        if (what == NotificationWMCloseRequest && _store is not null)
        {
            CaptureDrops();
            _store.Save();
        }
    }

    void Begin()
    {
        _started = true;
        _store = DropStore.LoadFrom(UserPaths.World(Session.WorldPresetId, Session.WorldSeed));
        // A record whose item id this build does not know can never be rendered: it is
        // dropped on first read and counted in the log.
        var unknown = 0;
        foreach (var record in _store.Restored)
        {
            if (!ItemDatabase.Has(record.ItemId)) { unknown++; continue; }
            // A saved pile may have ended up below the ground; lift it back onto the surface.
            var id = _nextId++;
            _records[id] = BelowGround(record.Position, new ItemStack(record.ItemId, record.Count, 1f), out var grounded)
                ? record with { Position = grounded } : record;
        }
        if (unknown > 0) GD.Print($"[drops] dropped {unknown} unknown item pile(s) from disk");

        if (_records.Count > 0)
            GD.Print($"[drops] restored {_records.Count} pile(s) from disk");

        // minStep 0 weathers every record for the whole time the world was closed, not just those
        // a full step behind.
        WeatherAll(Catchup.Now, minStep: 0);
        var onStart = GetFoci();
        // Recording the first focus keeps _Process from restreaming a second time on the very next
        // frame.
        if (onStart.Count > 0) { _lastStreamAt = onStart[0]; Restream(onStart); }
    }

    void CaptureDrops()
    {
        if (_store is null) return;
        foreach (var drop in _drops.Values)
        {
            if (!drop.IsInsideTree()) continue;
            drop.Remember(drop.GlobalPosition, drop.GlobalRotation);
            if (_records.TryGetValue(drop.DropId, out var record))
                _records[drop.DropId] = record with
                {
                    Position = drop.RestPosition,
                    Rotation = drop.RestRotation,
                    Count = drop.Stack.Count,
                    Condition = drop.Stack.Condition,
                };
        }
        _store.Capture(_records.Values);
    }

    /// <summary>
    /// Wears out a record for the time it has lain on the ground: advances its clock, adds
    /// the elapsed days to its age and, unless sheltered, wears its condition. rotted tells
    /// whether the pile is gone; the caller removes it.
    /// </summary>
    public static DropRecord Weather(DropRecord record, double now, out bool rotted, bool sheltered = false)
    {
        // A record without a clock gets it started here.
        if (double.IsNaN(record.Since)) record = record with { Since = now };
        var kind = Weathering.Of(ItemDatabase.Get(record.ItemId));
        // An item that neither perishes nor wears is returned as is, and its clock does not
        // advance.
        if (!kind.Perishes && kind.WearPerDay <= 0f)
        {
            rotted = false;
            return record;
        }
        // Seconds over 86400 gives days: 43200 s of lying out adds 0.5 to Aged.
        var days = (float)(Catchup.Elapsed(record.Since, now) / 86400.0);
        var aged = record.Aged + days;
        // Condition wears only when the pile is unsheltered and the stack tracks condition.
        var infoless = !sheltered && new ItemStack(record.ItemId, 1, record.Condition).TracksCondition;
        // Rot is judged on total age against this record's own Share, so two piles of one item can
        // rot at different ages.
        rotted = Weathering.HasRotted(kind, aged, record.Share);
        return record with
        {
            Since = Catchup.Advance(record.Since, now),
            Aged = aged,
            Condition = infoless ? Weathering.Wear(kind, record.Condition, days) : record.Condition,
        };
    }

    void WeatherAll(double now, double minStep)
    {
        _scratchEvict.Clear();
        // The keys are copied because the loop writes records back and ScavengedAway removes them;
        // changing a Dictionary while enumerating it throws.
        foreach (var id in _records.Keys.ToArray())
        {
            var record = _records[id];
            // With minStep = WeatherStep (3600 s), a record weathered within the last hour is
            // skipped until the next autosave pass.
            if (!double.IsNaN(record.Since) && Catchup.Elapsed(record.Since, now) < minStep) continue;
            // Scavengers first, but only for piles without a live body.
            if (!_drops.ContainsKey(id) && ScavengedAway(id, record, now)) continue;
            var next = Weather(record, now, out var rotted,
                sheltered: Anchors.Covers(record.Position));
            _records[id] = next;
            // A pile with a live body is never evicted here, even when rotted; only its condition
            // is synced. It rots away once streamed out or respawned.
            if (_drops.TryGetValue(id, out var active))
            { if (active.Stack.TracksCondition) active.Stack.Condition = next.Condition; continue; }
            if (rotted) _scratchEvict.Add(id);
        }
        // Removal waits until after the loop because ClearRotted changes _records.
        foreach (var id in _scratchEvict) ClearRotted(id);
        if (_scratchEvict.Count > 0)
            GD.Print($"[drops] {_scratchEvict.Count} pile(s) rotted away while nobody was near");
    }

    /// <summary>
    /// Whether scavengers took this pile while nobody was looking, and if so removes it and
    /// notes the loss for the player's return.
    /// </summary>
    bool ScavengedAway(int id, DropRecord record, double now)
    {
        // No scavenging before the clock has started, without a running world, or under an
        // anchor's cover.
        if (double.IsNaN(record.Since) || Session.Runtime is not { } world || Anchors.Covers(record.Position)) return false;
        var def = ItemDatabase.Get(record.ItemId);
        // For example, exposure 0.5 and worth 1 give a 0.06 chance for the stretch since the
        // record's clock.
        var chance = 0.12f * Scavengers.Exposure(world.Field, record.Position) * Scavengers.Worth(def);
        if (Scavengers.TakenOn(Session.WorldSeed, Scavengers.KeyOf(record.ItemId, record.Position),
            record.Since, now, chance) is not { } takenAt) return false;
        Homecoming.Note(record.Position, "Scavengers took {0} left outside", takenAt, true, "the " + def.DisplayName);
        GD.Print($"[drops] scavengers took {record.ItemId} ×{record.Count} at {record.Position.X:0},{record.Position.Z:0}");
        ServerRemove(id);
        return true;
    }

    void ClearRotted(int id)
    {
        if (_records.TryGetValue(id, out var record))
        {
            var kind = Weathering.Of(ItemDatabase.Get(record.ItemId));
            // Backdated to when the pile finished rotting.
            var lived = Math.Max(0.0, record.Aged - kind.LifeDays * record.Share) * 86400.0;
            Homecoming.Note(record.Position, "{0} rotted away", record.Since - lived, false, ItemDatabase.Get(record.ItemId).DisplayName);
        }
        ServerRemove(id);
    }

    public override void _Process(double delta)
    {
        var foci = GetFoci();
        if (foci.Count > 0)
        {
            var focus = foci[0];
            var speed = StreamInRadiusAt(TravelDetail.Speed);
            // A restream happens after 12 m of travel (144 squared), or when the speed-scaled
            // radius has moved by more than 4 m. Note that speed here holds a radius, not a speed.
            if (focus.DistanceSquaredTo(_lastStreamAt) >= RestreamDistance * RestreamDistance
                || Mathf.Abs(speed - _lastStreamRange) > 4f)
            {
                _lastStreamAt = focus;
                _lastStreamRange = speed;
                Restream(foci);
            }
        }
        // Runs on every peer, so clients spawn nearby bodies too, within the same per-frame
        // budget.
        ProcessPendingSpawns();
    }

    /// <summary>Thrown things settle, and the host decides what counts as on the ground.</summary>
    public override void _PhysicsProcess(double delta)
    {
        // Settling, weathering, saving and ground checks are the host's alone; clients only follow
        // the RPCs.
        if (!IsAuthority || Session.Runtime is null || Session.State != GameSession.SessionState.Running) return;
        // Only once the world is up.
        if (!_started) Begin();
        // A headless server with no players and no live drops has nothing to do.
        if (LaunchOptions.Headless && Session.Bodies.Count == 0 && _drops.Count == 0) return;

        // Periodic save, so a hard kill loses at most this much of what was dropped.
        _saveIn -= delta;
        if (_saveIn <= 0)
        {
            _saveIn = AutosaveInterval;
            // Autosave first catches up weathering in hour steps, then captures live bodies, then
            // writes.
            WeatherAll(Catchup.Now, minStep: WeatherStep);
            CaptureDrops();
            using (SafeFile.BackgroundWrites())
                _store?.Save();
        }

        if (Session.Runtime is { } sessionWorld && sessionWorld.Surface is { } checkSurface)
            CheckGround(checkSurface);

        // The settle pass runs at most four times a second, not on every physics tick.
        _settleTimer -= delta;
        if (_settleTimer > 0) return;
        _settleTimer = 0.25;

        // A copy, because ServerHandleDropImpact can remove a drop during the loop.
        foreach (var drop in _drops.Values.ToArray())
        {
            if (drop.Settled || !GodotObject.IsInstanceValid(drop) || !drop.IsInsideTree()) continue;

            // A pile that sank below the ground is lifted back onto it.
            var buried = BelowGround(drop.GlobalPosition, drop.Stack, out var grounded);
            // A buried pile is handled even while still moving; an unburied one waits until it has
            // come to rest.
            if (!buried && !drop.HasComeToRest) continue;
            // A pile that came down hard can break.
            if (buried && drop.PeakFallSpeed >= 7.5f)
            {
                ServerHandleDropImpact(drop, drop.PeakFallSpeed, grounded);
                if (!_drops.ContainsKey(drop.DropId)) continue; // it broke
            }
            var settledAt = buried ? grounded : drop.GlobalPosition;
            var settledRotation = drop.GlobalRotation;
            drop.SettleAt(settledAt, settledRotation);
            if (_records.TryGetValue(drop.DropId, out var record))
                _records[drop.DropId] = record with { Position = settledAt, Rotation = settledRotation };
            Rpc(MethodName.SettleDrop, drop.DropId, settledAt, settledRotation);
        }
    }

    /// <summary>
    /// Goes through the settled drops a few per tick and wakes those near a focus whose
    /// ground no longer holds them.
    /// </summary>
    void CheckGround(TerrainSurface surface)
    {
        // Round-robin over a snapshot of the ids. N drops take ceil(N / 16) ticks per round, e.g.
        // 40 drops take 3 ticks.
        if (_groundNext >= _groundRound.Count)
        {
            _groundRound.Clear();
            _groundRound.AddRange(_drops.Keys);
            _groundNext = 0;
            if (_groundRound.Count == 0) return;
        }
        var foci = GetFoci();
        var top = Math.Min(_groundRound.Count, _groundNext + GroundChecksPerTick);
        for (; _groundNext < top; _groundNext++)
        {
            // Ids removed since the snapshot, or not yet settled, are skipped but still use up a
            // slot.
            if (!_drops.TryGetValue(_groundRound[_groundNext], out var drop)
                || !drop.Settled || !GodotObject.IsInstanceValid(drop) || !drop.IsInsideTree()) continue;
            var position = drop.GlobalPosition;
            var wanted = false;
            foreach (var focus in foci)
                if (position.DistanceSquaredTo(focus) <= 50 * 50) { wanted = true; break; }
            if (!wanted || !drop.NeedsGroundSettlement(surface)) continue;
            drop.Awaken();
            Rpc(MethodName.AwakenDrop, drop.DropId);
        }
    }

    public void UpdateDropRecord(int dropId, Vector3 position, Vector3 rotation)
    {
        if (_records.TryGetValue(dropId, out var record))
            _records[dropId] = record with { Position = position, Rotation = rotation };
    }

    /// <summary>Called on the host when its own body reports a settled drop.</summary>
    public void SyncSettledDrop(int dropId, Vector3 position, Vector3 rotation)
    {
        UpdateDropRecord(dropId, position, rotation);
        if (IsAuthority)
            Rpc(MethodName.SettleDrop, dropId, position, rotation);
    }

    /// <summary>
    /// Host: a nearby change made a resting pile worth another grounding pass.
    /// </summary>
    public void ServerAwakenDrop(DroppedItem drop)
    {
        if (drop.Settled) drop.Awaken();
        if (IsAuthority) Rpc(MethodName.AwakenDrop, drop.DropId);
    }

    /// <summary>
    /// Whether a pile at this position lies more than half a metre below the ground, and where
    /// it belongs instead. A buoyant item in water floats on the surface.
    /// </summary>
    bool BelowGround(Vector3 position, ItemStack stack, out Vector3 grounded)
    {
        grounded = position;
        if (Session.Runtime is not { } world) return false;
        if (stack.Definition.IsBuoyant && Water.WaterSystem.Instance is { } water && water.HasWaterAt(position))
        {
            water.SampleWater(position, out var surfaceY, out _, out _);
            // A buoyant pile no more than 0.5 m under the water surface floats, with its centre at
            // 40% of its body height above the water. Deeper than that, the terrain test below
            // applies.
            if (position.Y >= surfaceY - 0.5f)
            {
                grounded = new Vector3(position.X,
                    surfaceY + DroppedItem.BodySize(stack.Definition).Y * 0.4f, position.Z);
                return false;
            }
        }
        var surface = world.HeightAt(position.X, position.Z);
        // Up to half a metre under the terrain still counts as resting on it.
        if (position.Y >= surface - 0.5f) return false;
        // Lifted so the body's centre sits half its height above the terrain: a 0.4 m tall body
        // ends 0.2 m up.
        grounded = new Vector3(position.X, surface + DroppedItem.BodySize(stack.Definition).Y * 0.5f, position.Z);
        return true;
    }

    /// <summary>The drop with this id - active body or dormant record - or null.</summary>
    public DroppedItem? Find(int dropId)
        => _drops.TryGetValue(dropId, out var drop)
            ? drop
            : _records.TryGetValue(dropId, out var record) ? SpawnActiveDrop(dropId, record) : null;

    public DroppedItem? Nearest(Vector3 position, float radius = PickupRange)
    {
        DroppedItem? best = null;
        var bestSq = radius * radius;
        foreach (var drop in _drops.Values)
        {
            if (!drop.IsInsideTree()) continue;
            var distance = (float)drop.GlobalPosition.DistanceSquaredTo(position);
            if (distance < bestSq)
            {
                bestSq = distance;
                best = drop;
            }
        }
        return best;
    }

    /// <summary>
    /// The pile the camera points at within reach of the player.
    /// </summary>
    public DroppedItem? Targeted(Camera3D? camera, Vector3 playerPosition, float maxReach = PickupRange, Rid? excludeRid = null)
        => Targeted(camera, playerPosition, out _, maxReach, excludeRid);

    /// <summary>
    /// The pile the camera points at. A drop hit directly by the view ray wins (directHit);
    /// otherwise the best visible drop near the screen centre is chosen. Without a camera,
    /// the nearest drop.
    /// </summary>
    public DroppedItem? Targeted(Camera3D? camera, Vector3 playerPosition, out bool directHit,
        float maxReach = PickupRange, Rid? excludeRid = null)
    {
        directHit = false;
        if (camera is null)
            return Nearest(playerPosition, maxReach);
        var origin = camera.GlobalPosition;
        var forward = -camera.GlobalTransform.Basis.Z.Normalized();
        // Without a viewport a 1920×1080 screen is assumed.
        var size = camera.GetViewport()?.GetVisibleRect().Size ?? new Vector2(1920, 1080);
        var center = size * 0.5f;
        // A drop must project within 38% of the screen height from centre to be considered at all.
        var screenBand = size.Y * 0.38f;
        var reachSq = maxReach * maxReach;

        var space = camera.GetWorld3D()?.DirectSpaceState;
        var exclude = excludeRid ?? default;
        // A wall between the body and the player's torso makes the pile unreachable.
        bool InSight(DroppedItem drop)
        {
            if (space is null) return true;
            var eye = playerPosition + Vector3.Up * 1.5f;
            var aim = drop.GlobalPosition + Vector3.Up * Mathf.Max(0.08f, DroppedItem.BodySize(drop.Stack.Definition).Y * 0.5f);
            var wall = Rays.Cast(space, eye, aim, 1, exclude);
            // A hit within 0.25 m of the aim point counts as reaching the pile itself.
            return !wall.Collided || wall.Position.DistanceTo(aim) <= 0.25f;
        }

        if (space is not null)
        {
            var direct = Rays.Cast(space, origin, origin + forward * (maxReach + 6f), 32, exclude);
            if (direct.Collided && direct.Collider is DroppedItem solidTarget
                && _drops.ContainsKey(solidTarget.DropId)
                && solidTarget.GlobalPosition.DistanceSquaredTo(playerPosition) <= reachSq
                && InSight(solidTarget))
            {
                var endpointClear = Rays.Cast(space, origin, direct.Position, 65u, exclude,
                    false);
                // The direct hit is accepted only if nothing lies in front of it, or the blocker
                // is within 0.15 m of the hit point.
                if (!endpointClear.Collided || endpointClear.Position.DistanceTo(direct.Position) <= 0.15f)
                {
                    directHit = true;
                    return solidTarget;
                }
            }
        }
        // Despite the name, this is the focal length in pixels. With a 1080 px view and a 75° fov
        // it is 540 / tan(37.5°), about 704.
        var halfAngleTan = (size.Y * 0.5f) / Mathf.Tan(Mathf.DegToRad(camera.Fov) * 0.5f);
        DroppedItem? best = null;
        var bestScore = float.MaxValue;
        foreach (var drop in _drops.Values)
        {
            if (!drop.IsInsideTree()) continue;
            var distanceSq = (float)drop.GlobalPosition.DistanceSquaredTo(playerPosition);
            if (distanceSq > reachSq) continue;
            if (camera.IsPositionBehind(drop.GlobalPosition)) continue;
            var projected = camera.UnprojectPosition(drop.GlobalPosition);
            var screenDistance = (float)projected.DistanceTo(center);
            if (screenDistance > screenBand) continue;
            if (!InSight(drop)) continue;
            // Angular body size + distance bias: a small item close by can win over a larger
            // one further away.
            var size3 = DroppedItem.BodySize(drop.Stack.Definition);
            // Clamped to 0.1 m so a drop beside or behind the camera plane cannot divide by zero
            // or flip the sign.
            var along = (float)Mathf.Max(0.1, (drop.GlobalPosition - origin).Dot(forward));
            var angularRadius = (Mathf.Max(size3.X, Mathf.Max(size3.Y, size3.Z)) * 0.5f) * halfAngleTan / along;
            // A drop 0.5 m across, 2 m ahead, gives 0.25 × 704 / 2 = 88 px of radius. At 100 px
            // from centre and 2 m away it scores (100 − 88) + 4 = 16; lower wins.
            var score = Mathf.Max(0f, screenDistance - angularRadius) + Mathf.Sqrt(distanceSq) * 2f;
            if (score < bestScore)
            {
                bestScore = score;
                best = drop;
            }
        }
        return best;
    }

    /// <summary>
    /// Host only. A throw releases the item a short way ahead of the thrower, above their head,
    /// and lets physics carry it the rest.
    /// </summary>
    public DroppedItem? ServerThrow(ItemStack stack, Vector3 origin, float yaw)
    {
        if (!IsAuthority || stack.IsEmpty) return null;
        // A small random fan around the aimed direction.
        var jitter = (float)_rng.RandfRange(-0.42f, 0.42f);
        var yawNow = yaw + jitter;
        var horizontal = new Vector3(-Mathf.Sin(yawNow), 0, -Mathf.Cos(yawNow));
        var pitch = (float)_rng.RandfRange(0.16f, 0.36f);
        // The direction is normalised before scaling, so the launch speed is exactly 2.6 to 3.9
        // m/s whatever the pitch.
        var velocity = (horizontal + Vector3.Up * Mathf.Tan(pitch)).Normalized();
        // Far enough forward that the body's own collider cannot overlap the thrower's.
        var position = origin + Vector3.Up * 1.25f + horizontal * 0.45f;
        var speed = (float)_rng.RandfRange(2.6f, 3.9f);
        var spin = new Vector3((float)_rng.RandfRange(-6, 6), (float)_rng.RandfRange(-6, 6), (float)_rng.RandfRange(-6, 6));
        return ServerSpawn(stack, position, velocity * speed, spin);
    }

    /// <summary>Host only. Creates a drop record and broadcasts it to everyone.</summary>
    public DroppedItem? ServerSpawn(ItemStack stack, Vector3 position, Vector3 velocity, Vector3 spin)
    {
        if (!IsAuthority || stack.IsEmpty) return null;

        // The cull runs before the new id is taken, so the new drop can never be its own victim.
        CullOldest();

        var dropId = _nextId++;
        // A new pile starts its own clock.
        _records[dropId] = new DropRecord(stack.ItemId, stack.Count, stack.Condition,
            position, Vector3.Zero, stack.Loaded, stack.Mode, Catchup.Now, 0f,
            Weathering.LifeShare((float)_rng.Randf()), ModsOf(stack));
        // Rpc does not run SpawnDrop on the sender (the attribute does not set CallLocal), so the
        // host creates its own body through Place below.
        if (IsInsideTree() && Session is not null)
            Rpc(MethodName.SpawnDrop, dropId, stack.ToArray(), position, velocity, spin);
        return Place(dropId, stack, position, velocity, spin);
    }

    /// <summary>
    /// Host only. The pickup arbiter: only the first request succeeds because this runs
    /// serially on the game thread, so two players can never receive two copies of one item.
    /// </summary>
    public ItemStack? ServerTake(int dropId, Vector3 by, int wanted)
    {
        // Find spawns a body for a dormant record, so taking from a distant pile first creates its
        // body.
        if (!IsAuthority || Find(dropId) is not { } drop) return null;
        // Pickup range plus a small allowance.
        if (drop.GlobalPosition.DistanceSquaredTo(by) > 3.6f * 3.6f) return null;
        if (_records.TryGetValue(dropId, out var held))
        {
            // Bring the pile's weathering up to date before it is taken.
            _records[dropId] = Weather(held, Catchup.Now, out _,
                sheltered: Anchors.Covers(held.Position));
            if (drop.Stack.TracksCondition) drop.Stack.Condition = _records[dropId].Condition;
        }
        // The amount is clamped to what is left; Take returning null ends the pickup with nothing
        // changed.
        var taken = drop.Stack.Take(Mathf.Min(wanted, drop.Stack.Count));
        if (taken is null) return null;

        if (drop.Stack.IsEmpty)
        {
            // Emptied piles leave everywhere through ServerRemove, which broadcasts; partial takes
            // broadcast the new count instead.
            ServerRemove(dropId);
        }
        else
        {
            drop.SetCount(drop.Stack.Count);
            // Keep the record in step, so the pile shows what is actually left.
            if (_records.TryGetValue(dropId, out var taking))
                _records[dropId] = taking with { Count = drop.Stack.Count };
            Rpc(MethodName.UpdateDrop, dropId, drop.Stack.Count);
        }
        return taken;
    }

    /// <summary>The condition of a drop, active or dormant; 0 when there is none.</summary>
    public float ConditionOf(int dropId) =>
        _drops.TryGetValue(dropId, out var drop) && GodotObject.IsInstanceValid(drop)
            ? drop.Stack.Condition
            : _records.TryGetValue(dropId, out var record) ? record.Condition : 0f;

    /// <summary>Host only: sets a drop's condition, clamped, and tells every peer.</summary>
    public void ServerSetCondition(int dropId, float condition)
    {
        if (!IsAuthority || !float.IsFinite(condition)) return;
        condition = Mathf.Clamp(condition, 0f, 1f);
        ApplyCondition(dropId, condition);
        if (IsInsideTree() && Session is not null)
            Rpc(MethodName.UpdateDropCondition, dropId, condition);
    }

    /// <summary>
    /// AnyPeer lets any client invoke this; FromHost is the only gate, so the check must stay first
    /// in every handler below.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void UpdateDropCondition(int dropId, float condition)
    {
        if (FromHost() && float.IsFinite(condition))
            ApplyCondition(dropId, Mathf.Clamp(condition, 0f, 1f));
    }

    void ApplyCondition(int dropId, float condition)
    {
        if (_records.TryGetValue(dropId, out var record)) _records[dropId] = record with { Condition = condition };
        if (_drops.TryGetValue(dropId, out var drop) && GodotObject.IsInstanceValid(drop))
            drop.Stack.Condition = condition;
    }

    public void ServerRemove(int dropId)
    {
        if (!IsAuthority) return;
        // Peers are told first, then the local record and body go.
        if (IsInsideTree() && Session is not null)
            Rpc(MethodName.RemoveDrop, dropId);
        Remove(dropId);
    }

    // ---- Build project materiel -----------------------------------------------------------

    /// <summary>
    /// A build project only ever consumes ordinary harvested resources.
    /// </summary>
    public static bool IsGroundBuildResource(string itemId)
        => ItemDatabase.Has(itemId) && ItemDatabase.Get(itemId).Category == ItemCategory.Resource;

    /// <summary>
    /// Whether a drop can be reached by a builder: a ray from head or chest height to the
    /// drop must not be blocked.
    /// </summary>
    public static bool IsAccessibleTo(Vector3 builderPosition, Vector3 dropPosition, ItemDefinition item,
        PhysicsDirectSpaceState3D? space, Rid excludeRid = default)
    {
        if (space is null) return true;
        var size = DroppedItem.BodySize(item);
        // The aim point is at least 0.15 m above the drop's base, so a flat item is not hidden by
        // the ground under it.
        var target = dropPosition + Vector3.Up * Mathf.Max(0.15f, size.Y * 0.5f + 0.06f);
        // Either ray clearing is enough: head height 1.5 m or chest height 0.85 m.
        return ClearBuildReachRay(space, builderPosition + Vector3.Up * 1.5f, target,
                excludeRid)
            || ClearBuildReachRay(space, builderPosition + Vector3.Up * 0.85f, target, excludeRid);
    }

    /// <summary>
    /// The build reach visibility test, tolerant of a hit right at the target.
    /// </summary>
    static bool ClearBuildReachRay(PhysicsDirectSpaceState3D space, Vector3 from, Vector3 to, Rid excludeRid)
    {
        // Points within 2 cm of each other (0.0004 = 0.02²) count as reachable without a ray.
        if (from.DistanceSquaredTo(to) <= 0.0004)
            return true;

        var hit = Rays.Cast(space, from, to, BuildAccessBlockerMask, excludeRid);
        if (!hit.Collided)
            return true;
        // Built structures and towns always block.
        if (BuildField.IsBuildCollider(hit.Collider))
            return false;
        if (hit.Collider is Towns.TownBody)
            return false;
        if (hit.Collider is CollisionObject3D body && ((body.CollisionLayer & 12352u) != 0))
            return false;
        // Any other blocker counts only if it lies more than 0.12 m short of the target, so the
        // drop's own surface does not block itself.
        return hit.Position.DistanceTo(to) <= 0.12f;
    }

    bool TryGetDropInfo(int dropId, out string itemId, out int count, out Vector3 position)
    {
        if (_drops.TryGetValue(dropId, out var drop) && GodotObject.IsInstanceValid(drop))
        {
            itemId = drop.Stack.ItemId;
            count = drop.Stack.Count;
            // A body outside the tree has no valid global transform, so its remembered rest
            // position is used.
            position = drop.IsInsideTree() ? drop.GlobalPosition : drop.RestPosition;
            return count > 0 && itemId.Length > 0;
        }
        if (_records.TryGetValue(dropId, out var record))
        {
            itemId = record.ItemId;
            count = record.Count;
            position = record.Position;
            return count > 0 && itemId.Length > 0;
        }
        itemId = string.Empty;
        count = 0;
        position = Vector3.Zero;
        return false;
    }

    /// <summary>
    /// The ids of reachable drops of one build resource within a radius, nearest first, and
    /// the total count they hold.
    /// </summary>
    public List<int> FindAccessibleNear(string itemId, Vector3 builderPosition, float radius, out int totalCount,
        PhysicsDirectSpaceState3D? space = null, Rid excludeRid = default)
    {
        totalCount = 0;
        if (radius <= 0f || !IsGroundBuildResource(itemId)) return new List<int>();
        var item = ItemDatabase.Get(itemId);
        var radiusSq = radius * radius;
        var found = new List<(int Id, float DistanceSq)>();
        // Every drop has a record (Place adds one), so walking the records covers live bodies as
        // well; live values win in TryGetDropInfo.
        foreach (var id in _records.Keys)
        {
            if (!TryGetDropInfo(id, out var dropItemId, out var count, out var position) || dropItemId != itemId) continue;
            var distanceSq = (float)position.DistanceSquaredTo(builderPosition);
            if (distanceSq > radiusSq || !IsAccessibleTo(builderPosition, position, item, space, excludeRid)) continue;
            found.Add((id, distanceSq));
            totalCount += count;
        }
        found.Sort((a, b) =>
        {
            var order = a.DistanceSq.CompareTo(b.DistanceSq);
            // Ties in distance go by id, so the same scene always yields the same consumption
            // order.
            return order != 0 ? order : a.Id.CompareTo(b.Id);
        });
        var ids = new List<int>(found.Count);
        foreach (var entry in found) ids.Add(entry.Id);
        return ids;
    }

    /// <summary>How much of each build resource lies reachable within a radius.</summary>
    public Dictionary<string, int> CountAccessibleResourcesNear(Vector3 builderPosition, float radius,
        PhysicsDirectSpaceState3D? space = null, Rid excludeRid = default)
    {
        var counts = new Dictionary<string, int>();
        if (radius <= 0f) return counts;
        var radiusSq = radius * radius;
        foreach (var id in _records.Keys)
        {
            if (TryGetDropInfo(id, out var itemId, out var count, out var position)
                && IsGroundBuildResource(itemId)
                && position.DistanceSquaredTo(builderPosition) <= radiusSq
                && IsAccessibleTo(builderPosition, position, ItemDatabase.Get(itemId), space, excludeRid))
                counts[itemId] = counts.GetValueOrDefault(itemId) + count;
        }
        return counts;
    }

    /// <summary>
    /// Raised whenever consumed material is pulled toward a build target.
    /// Args: item id, from world position, target position, amount.
    /// </summary>
    internal event Action<string, Vector3, Vector3, int>? MaterialPulledForTests;

    /// <summary>
    /// Host only: removes up to <paramref name="wanted"/> items from the given drops in list
    /// order. A drop whose count reaches zero leaves the ground like an ordinary pickup; ids
    /// that no longer hold anything are skipped.
    /// </summary>
    public int ServerConsumeFromIds(IReadOnlyList<int> dropIds, int wanted,
        Vector3? pullTarget = null)
    {
        if (!IsAuthority || wanted <= 0 || dropIds.Count == 0) return 0;
        var consumed = 0;
        for (var i = 0; i < dropIds.Count && consumed < wanted; i++)
        {
            var id = dropIds[i];
            var need = wanted - consumed;
            // Snapshot the material before the drop can be removed.
            var itemId = "";
            var from = Vector3.Zero;
            var fromRot = Vector3.Zero;
            var taken = 0;
            if (_drops.TryGetValue(id, out var drop) && GodotObject.IsInstanceValid(drop))
            {
                var available = Mathf.Min(need, drop.Stack.Count);
                if (available <= 0) continue;
                itemId = drop.Stack.ItemId;
                from = drop.IsInsideTree() ? drop.GlobalPosition : drop.RestPosition;
                fromRot = drop.IsInsideTree() ? drop.GlobalRotation : drop.RestRotation;
                taken = available;
                drop.Stack.Take(available);
                consumed += available;
                if (drop.Stack.IsEmpty)
                    ServerRemove(id);
                else
                {
                    drop.SetCount(drop.Stack.Count);
                    if (_records.TryGetValue(id, out var brought))
                        _records[id] = brought with { Count = drop.Stack.Count };
                    if (IsInsideTree() && Session is not null)
                        Rpc(MethodName.UpdateDrop, id, drop.Stack.Count);
                }
            }
            else if (_records.TryGetValue(id, out var record) && record.Count > 0)
            {
                // A distant pile without a body is consumed from its record.
                var available = Mathf.Min(need, record.Count);
                var remaining = record.Count - available;
                itemId = record.ItemId;
                from = record.Position;
                fromRot = record.Rotation;
                taken = available;
                consumed += available;
                if (remaining <= 0)
                    ServerRemove(id);
                else
                {
                    _records[id] = record with { Count = remaining };
                    if (IsInsideTree() && Session is not null)
                        Rpc(MethodName.UpdateDrop, id, remaining);
                }
            }
            else
            {
                continue;
            }

            // The animation plays only when there is a pull target and something was actually
            // taken.
            if (taken > 0 && pullTarget is { } at)
            {
                if (itemId.Length > 0)
                {
                    MaterialPulledForTests?.Invoke(itemId, from, at, taken);
                    // Played on the host directly, because the RPC below only reaches the other
                    // peers.
                    PlayMaterialPullLocal(itemId, from, fromRot, at, taken);
                    if (IsInsideTree() && Session is not null)
                        Rpc(MethodName.AnimateDropToBuild, itemId, from, fromRot, at, taken);
                }
            }
        }
        return consumed;
    }

    /// <summary>Host to every peer: the presentation of material pulled to a build.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void AnimateDropToBuild(string itemId, Vector3 fromPosition, Vector3 fromRotation, Vector3 targetPosition, int count)
    {
        if (!FromHost() || !fromPosition.IsFinite() || !fromRotation.IsFinite() || !targetPosition.IsFinite()
            || count <= 0) return;
        PlayMaterialPullLocal(itemId, fromPosition, fromRotation, targetPosition, count);
    }

    void PlayMaterialPullLocal(string itemId, Vector3 fromPosition, Vector3 fromRotation,
        Vector3 targetPosition, int count)
    {
        if (LaunchOptions.Headless || !IsInsideTree()
            || !ItemDatabase.Has(itemId)) return;
        // Pulls further than 70 m from the local target are not shown.
        if (Target is not null && GodotObject.IsInstanceValid(Target)
            && fromPosition.DistanceSquaredTo(Target.GlobalPosition) > 70 * 70) return;
        BuildMaterialFlight.Spawn(this, ItemDatabase.Get(itemId), fromPosition, fromRotation, targetPosition, count, false);
    }

    /// <summary>
    /// Host: a loose pile landing hard takes damage. Called where the pile comes to rest
    /// with its peak fall speed and the landing point.
    /// </summary>
    public void ServerHandleDropImpact(DroppedItem drop, float impactSpeed, Vector3 hitPos)
    {
        if (!IsAuthority || drop.Settled || !GodotObject.IsInstanceValid(drop) || !_drops.ContainsKey(drop.DropId)
            || IsProtected(drop.GlobalPosition)) return;
        // Landing in water is soft.
        bool onWater;
        // Water counts only if the landing point is no more than 0.25 m above the wave height
        // there.
        onWater = Water.WaterSystem.Instance is { } water && water.HasWaterAt(hitPos)
            && hitPos.Y <= water.GetWaveHeight(hitPos) + 0.25f;
        var outcome = FallDamage.ForItem(impactSpeed, drop.Stack.Definition,
            drop.Stack.Count, drop.Stack.Condition, onWater);
        if (!outcome.Damaged) return;

        var material = FallDamage.DebrisMaterialForItem(drop.Stack.Definition);
        var dropId = drop.DropId;
        var name = drop.Stack.Definition.DisplayName;
        // The RPC does not run on the host itself, so the host applies the same outcome locally
        // right after broadcasting it.
        Rpc(MethodName.DropDamaged, dropId, outcome.NewCount, outcome.NewCondition,
            hitPos, (int)material, outcome.Destroyed);
        ApplyDropDamagedLocal(dropId, outcome.NewCount, outcome.NewCondition, hitPos,
            material, outcome.Destroyed);

        GD.Print(outcome.Destroyed
            ? $"[drops] {name} shattered on hard landing ({impactSpeed:0.0} m/s)"
            : $"[drops] {name} damaged on hard landing ({impactSpeed:0.0} m/s): count={outcome.NewCount}, cond={outcome.NewCondition:0.00}");
    }

    public void SendExistingTo(long peerId)
    {
        if (!IsAuthority) return;
        // Live bodies are captured first, so a joining peer gets current positions and counts.
        CaptureDrops();
        foreach (var (dropId, record) in _records)
        {
            var stack = new ItemStack(record.ItemId, record.Count, record.Condition, record.Loaded, record.Mode, record.Mods);
            RpcId(peerId, MethodName.SpawnDrop, dropId, stack.ToArray(), record.Position, Vector3.Zero, Vector3.Zero);
            // Each pile is sent with zero velocity and then settled, so the joiner places it at
            // rest instead of simulating a fall.
            RpcId(peerId, MethodName.SettleDrop, dropId, record.Position, record.Rotation);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SpawnDrop(int dropId, Godot.Collections.Array stack, Vector3 position, Vector3 velocity, Vector3 spin)
    {
        if (!FromHost()) return;
        if (ItemStack.FromVariant(stack) is not { } restored) return;

        // Client records start with a NaN clock; clients never call Weather on them, since
        // weathering is the host's.
        _records[dropId] = new DropRecord(restored.ItemId, restored.Count, restored.Condition, position, Vector3.Zero, restored.Loaded, restored.Mode, double.NaN, 0, 1f, ModsOf(restored));

        // An in-flight throw must be physical on every client; one that has already landed
        // only gets a body near a focus.
        var airborne = velocity.LengthSquared() > 0.01f;

        var foci = GetFoci();
        var wanted = false;
        foreach (var focus in foci)
            if (position.DistanceSquaredTo(focus) <= 70 * 70) { wanted = true; break; }

        // With no focus at all, every drop is placed.
        if (airborne || wanted || foci.Count == 0)
            Place(dropId, restored, position, velocity, spin);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void RemoveDrop(int dropId)
    {
        if (FromHost()) Remove(dropId);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void UpdateDrop(int dropId, int count)
    {
        if (!FromHost()) return;
        if (_records.TryGetValue(dropId, out var held)) _records[dropId] = held with { Count = count };
        if (_drops.TryGetValue(dropId, out var drop)) drop.SetCount(count);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void SettleDrop(int dropId, Vector3 position, Vector3 rotation)
    {
        if (!FromHost()) return;
        if (_records.TryGetValue(dropId, out var held)) _records[dropId] = held with { Position = position, Rotation = rotation };
        if (_drops.TryGetValue(dropId, out var drop)) drop.SettleAt(position, rotation);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void AwakenDrop(int dropId)
    {
        if (FromHost() && _drops.TryGetValue(dropId, out var drop) && GodotObject.IsInstanceValid(drop))
            drop.Awaken();
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void DropDamaged(int dropId, int count, float condition, Vector3 hitPos,
        int debrisMaterial, bool destroyed)
    {
        if (!FromHost() || !hitPos.IsFinite() || !float.IsFinite(condition)) return;
        // An unknown material number falls back to Metal instead of failing the cast.
        var material = Enum.IsDefined(typeof(DebrisFX.Material), debrisMaterial)
            ? (DebrisFX.Material)debrisMaterial
            : DebrisFX.Material.Metal;
        ApplyDropDamagedLocal(dropId, count, condition, hitPos, material, destroyed);
    }

    void ApplyDropDamagedLocal(int dropId, int count, float condition, Vector3 hitPos,
        DebrisFX.Material material, bool destroyed)
    {
        PlayDropImpactFx(hitPos, material, destroyed);
        // Destroyed, or nothing left, means the pile is removed outright instead of updated.
        if (destroyed || count <= 0)
        {
            Remove(dropId);
            return;
        }
        if (_records.TryGetValue(dropId, out var record))
            _records[dropId] = record with
            {
                Count = count,
                Condition = Mathf.Clamp(condition, 0f, 1f),
            };
        if (_drops.TryGetValue(dropId, out var drop) && GodotObject.IsInstanceValid(drop))
            drop.ApplyImpactDamage(count, condition);
    }

    /// <summary>
    /// One impact burst per landing: pieces, a dust plume and the thud.
    /// </summary>
    static void PlayDropImpactFx(Vector3 hitPos, DebrisFX.Material material, bool destroyed)
    {
        if (!LaunchOptions.Headless)
        {
            DebrisFX.Spawn(material, hitPos, Vector3.Up, destroyed ? 1.15f : 0.7f,
                destroyed ? 0.85f : 0.6f, default, destroyed ? 1f : 0.45f);
            ImpactFX.Dust(hitPos, Vector3.Up, new Color(0.55f, 0.52f, 0.48f, 1f),
                destroyed ? 0.55f : 0.35f, destroyed ? 5 : 3, 0.7f, 1.2f, -0.6f, 0.55f);
        }
        Sfx.Play(FallDamage.ImpactCueForItem(material, destroyed), hitPos, destroyed ? 0.5f : -3f);
    }

    /// <summary>
    /// Terrain under dropped items changed in this area: every settled body there whose ground
    /// no longer holds it is woken to settle again, and the host tells the clients.
    /// </summary>
    public void Invalidate(Rect2 area)
    {
        if (Session.Runtime is not { } world || world.Surface is not { } surface) return;
        // Padded by 1 m on every side, so bodies just outside the edited rectangle are rechecked
        // too.
        var padded = new Rect2(area.Position.X - 1, area.Position.Y - 1, area.Size.X + 2, area.Size.Y + 2);
        foreach (var drop in _drops.Values)
        {
            if (!drop.Settled || !GodotObject.IsInstanceValid(drop) || !drop.IsInsideTree()) continue;
            var position = drop.GlobalPosition;
            if (!padded.HasPoint(new Vector2(position.X, position.Z)) || !drop.NeedsGroundSettlement(surface)) continue;
            drop.Awaken();
            if (IsAuthority)
                Rpc(MethodName.AwakenDrop, drop.DropId);
        }
    }

    /// <summary>The positions drops stream around: the target if set, otherwise every player body.</summary>
    List<Vector3> GetFoci()
    {
        // This shared list is returned and overwritten by the next call; callers use it before
        // calling again.
        _scratchFoci.Clear();
        if (Target is not null && GodotObject.IsInstanceValid(Target))
        {
            _scratchFoci.Add(Target.GlobalPosition);
            return _scratchFoci;
        }
        foreach (var body in Session.Bodies.Values)
            if (GodotObject.IsInstanceValid(body))
                _scratchFoci.Add(body.GlobalPosition);
        return _scratchFoci;
    }

    /// <summary>
    /// Turns resting bodies far from every focus back into records and queues records near a
    /// focus for spawning, nearest to the point ahead of travel first.
    /// </summary>
    void Restream(List<Vector3> foci)
    {
        if (foci.Count == 0) return;

        // The speed-scaled radius applies only with a single focus, on a client or on a host with
        // at most one body; otherwise the fixed 70 m is used.
        var inRange = foci.Count == 1 && (!IsAuthority || Session.Bodies.Count <= 1)
            ? StreamInRadiusAt(TravelDetail.Speed) : StreamInRadius;
        // 25 m of hysteresis: at 70 m a body is made at 70 and dropped past 95 (StreamOutRadius),
        // so standing at the edge does not churn it.
        var outRange = inRange + 25f;
        var outSq = outRange * outRange;
        var inSq = inRange * inRange;

        _scratchEvict.Clear();
        foreach (var (id, drop) in _drops)
        {
            // Bodies still moving are never streamed out.
            if (!drop.Settled && !drop.HasComeToRest) continue;
            var near = false;
            foreach (var focus in foci)
                if (drop.GlobalPosition.DistanceSquaredTo(focus) <= outSq) { near = true; break; }
            if (!near) _scratchEvict.Add(id);
        }

        var rotted = 0;
        foreach (var id in _scratchEvict)
        {
            // Removed from _drops first, so ClearRotted below frees only the record and does not
            // free the body twice.
            if (!_drops.Remove(id, out var drop)) continue;
            drop.Remember(drop.GlobalPosition, drop.GlobalRotation);
            if (_records.TryGetValue(id, out var record))
            {
                _records[id] = record with { Position = drop.RestPosition, Rotation = drop.RestRotation };
                if (IsAuthority)
                {
                    _records[id] = Weather(_records[id], Catchup.Now, out var gone,
                        sheltered: Anchors.Covers(drop.RestPosition));
                    if (gone)
                    {
                        // A rotted body is freed at once instead of fading out.
                        drop.QueueFree();
                        ClearRotted(id);
                        rotted++;
                        continue;
                    }
                }
            }
            StreamFade.OutAndFree(drop);
        }
        if (rotted > 0)
            GD.Print($"[drops] {rotted} rotted pile(s) cleared as the player left them");

        // The queue is rebuilt from scratch and restarted on every restream.
        _pendingSpawns.Clear();
        foreach (var (id, record) in _records)
        {
            if (_drops.ContainsKey(id)) continue;
            var nearestSq = float.MaxValue;
            foreach (var focus in foci)
            {
                var distanceSq = (float)record.Position.DistanceSquaredTo(focus);
                if (distanceSq < nearestSq) nearestSq = distanceSq;
            }
            if (nearestSq <= inSq) _pendingSpawns.Add(id);
        }

        var lead = foci[0];
        var ahead = TravelDetail.Ahead(new Vector2(lead.X, lead.Z), SpawnLookahead);
        var from = new Vector3(ahead.X, lead.Y, ahead.Y);
        // The nearest to the point 1.5 s ahead of travel spawns first.
        _pendingSpawns.Sort((a, b) =>
        {
            var distanceA = (float)_records[a].Position.DistanceSquaredTo(from);
            var distanceB = (float)_records[b].Position.DistanceSquaredTo(from);
            return distanceA.CompareTo(distanceB);
        });
        _pendingNext = 0;
    }

    /// <summary>
    /// At 8 m/s or slower the radius is 70 m, at 30 m/s or faster 42 m; at 19 m/s the smoothstep
    /// gives 0.5, so 56 m.
    /// </summary>
    public static float StreamInRadiusAt(float speed)
        => StreamInRadius * Mathf.Lerp(1f, 0.6f, Mathf.SmoothStep(8f, 30f, speed));

    void ProcessPendingSpawns()
    {
        if (_pendingNext >= _pendingSpawns.Count) return;
        // Spawns are spread over frames within a time budget; at least one per call.
        var units = StreamBudget.Allowance(SpawnBudgetUsec);
        var began = Time.GetTicksUsec();
        var settled = 0;
        // At least one spawn runs per call even when the allowance is zero or already spent, so
        // the queue always drains, one body per frame at worst.
        while (_pendingNext < _pendingSpawns.Count
            && (settled == 0 || (long)(Time.GetTicksUsec() - began) < units))
        {
            var id = _pendingSpawns[_pendingNext++];
            settled++;
            // Skips ids removed since queuing, and those that already got a body through Find or
            // Place.
            if (!_records.TryGetValue(id, out var record) || _drops.ContainsKey(id)) continue;
            if (IsAuthority)
            {
                // A pile that was taken or rotted away while nobody was near is gone when
                // someone comes back.
                if (ScavengedAway(id, record, Catchup.Now)) continue;
                record = Weather(record, Catchup.Now, out var rotted,
                    sheltered: Anchors.Covers(record.Position));
                _records[id] = record;
                if (rotted) { ClearRotted(id); continue; }
            }
            SpawnActiveDrop(id, record);
        }
        // The time actually used is reported, including any overrun from the guaranteed first
        // spawn.
        StreamBudget.Spend(Time.GetTicksUsec() - began);
    }

    DroppedItem SpawnActiveDrop(int dropId, DropRecord record)
    {
        if (_drops.TryGetValue(dropId, out var active)) return active;

        var stack = new ItemStack(record.ItemId, record.Count, record.Condition, record.Loaded, record.Mode, record.Mods);
        var drop = DroppedItem.Create(dropId, stack);
        drop.Position = record.Position;
        drop.Remember(record.Position, record.Rotation);
        _drops[dropId] = drop;
        // The position is set before AddChild, so the body never appears at the origin; SettleAt
        // then rests it without a fall.
        AddChild(drop);
        StreamFade.In(drop);
        drop.SettleAt(record.Position, record.Rotation);
        return drop;
    }

    DroppedItem? Place(int dropId, ItemStack stack, Vector3 position, Vector3 velocity, Vector3 spin)
    {
        if (_drops.TryGetValue(dropId, out var existing)) return existing;
        // An existing record is kept, so the host's clock and Share from ServerSpawn survive.
        if (!_records.ContainsKey(dropId))
            _records[dropId] = new DropRecord(stack.ItemId, stack.Count, stack.Condition, position, Vector3.Zero, stack.Loaded, stack.Mode, double.NaN, 0, 1f, ModsOf(stack));

        var drop = DroppedItem.Create(dropId, stack);
        drop.Position = position;
        drop.Remember(position, Vector3.Zero);
        _drops[dropId] = drop;
        AddChild(drop);
        drop.LinearVelocity = velocity;
        drop.AngularVelocity = spin;

        // Keeps local ids above every id placed so far, including ids received from the host.
        _nextId = Math.Max(_nextId, dropId + 1);
        return drop;
    }

    /// <summary>
    /// Local only, with no broadcast: host-side callers go through ServerRemove.
    /// </summary>
    void Remove(int dropId)
    {
        _records.Remove(dropId);
        if (_drops.Remove(dropId, out var drop)) drop.QueueFree();
    }

    /// <summary>
    /// Host: make room under the ceiling by removing the oldest drop that is allowed to
    /// be removed. Every record counts, so a save loaded over the limit is culled too.
    /// </summary>
    // Internal so the ceiling can be exercised without standing up a renderer.
    internal void CullOldest()
    {
        // Despite the name, this counts the records outside every protected area: only those count
        // against MaxDrops.
        var sheltered = 0;
        foreach (var held in _records.Values)
            if (!IsProtected(held.Position)) sheltered++;

        // The test is >= so that a field at 400 unprotected records drops to 399 and the drop
        // about to be added brings it back to 400, not 401.
        while (sheltered >= MaxDrops)
        {
            // Zero means no candidate found; ids start at 1, so no real drop ever has id 0.
            var oldest = 0;
            var bestTick = ulong.MaxValue;
            // The oldest live body is preferred, by its spawn tick. Dormant records carry no spawn
            // time here.
            foreach (var (id, drop) in _drops)
                if (drop.SpawnedAtMs < bestTick && _records.TryGetValue(id, out var held) && !IsProtected(held.Position))
                { oldest = id; bestTick = drop.SpawnedAtMs; }

            // With no live candidate, the first unprotected record in dictionary order is taken.
            // That is not necessarily the oldest one.
            if (oldest == 0)
                foreach (var (id, held) in _records)
                    if (!IsProtected(held.Position)) { oldest = id; break; }

            if (oldest == 0 || !_records.TryGetValue(oldest, out var record)) return;

            GD.Print($"[drops] culling {record.ItemId} — {MaxDrops} items already on the ground");
            ServerRemove(oldest);
            // If ServerRemove left the record in place (no authority), the loop stops here;
            // otherwise it would pick the same id forever.
            if (_records.ContainsKey(oldest)) return;
            sheltered--;
        }
    }

    bool IsProtected(Vector3 position)
    {
        foreach (var area in ProtectedAreas)
            if (area.HasPoint(position)) return true;
        return false;
    }

    /// <summary>
    /// A record made fresh: its clock restarts, its age is zero and its condition full.
    /// </summary>
    public static DropRecord Refresh(DropRecord record, double now)
        => record with { Since = now, Aged = 0f, Condition = 1f };

    /// <summary>
    /// How many records lie within a horizontal radius, and the height of the lowest and highest
    /// (float.MaxValue and float.MinValue when nothing is there).
    /// </summary>
    public int CountNear(Vector3 position, float radius, out float lowestY, out float highestY)
    {
        var count = 0;
        lowestY = float.MaxValue;
        highestY = float.MinValue;
        var radiusSq = radius * radius;
        foreach (var record in _records.Values)
        {
            var dx = record.Position.X - position.X;
            var dz = record.Position.Z - position.Z;
            // The distance is horizontal only; height plays no part in the radius.
            if (dx * dx + dz * dz > radiusSq) continue;

            count++;
            lowestY = Mathf.Min(lowestY, record.Position.Y);
            highestY = Mathf.Max(highestY, record.Position.Y);
        }
        return count;
    }

    public bool HasRecordNear(string itemId, Vector3 position, float radius)
    {
        var limit = radius * radius;
        foreach (var record in _records.Values)
            if (record.ItemId == itemId && record.Position.DistanceSquaredTo(position) <= limit) return true;
        return false;
    }

    public bool RefreshRecordNear(string itemId, Vector3 position, float radius, double now)
    {
        var limit = radius * radius;
        return RefreshRecordWhere(itemId, at => at.DistanceSquaredTo(position) <= limit, now);
    }

    /// <summary>
    /// Refreshes a pile of this item that lies inside an area.
    /// </summary>
    public bool RefreshRecordIn(string itemId, Aabb area, double now)
        => RefreshRecordWhere(itemId, area.HasPoint, now);

    bool RefreshRecordWhere(string itemId, Func<Vector3, bool> inside, double now)
    {
        // Only the first matching record in dictionary order is refreshed.
        foreach (var (id, record) in _records)
        {
            if (record.ItemId != itemId || !inside(record.Position)) continue;
            // Refresh also restarts the clock, so no weathering is owed for the time before it.
            var next = Refresh(record, now); // age and condition both reset
            _records[id] = next;
            if (_drops.TryGetValue(id, out var drop) && drop.Stack.TracksCondition)
                drop.Stack.Condition = next.Condition;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The Godot host is always peer 1. A direct local call reports sender 0, so these handlers
    /// ignore it and accept only calls that came over the network from the host.
    /// </summary>
    bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;

    /// <summary>
    /// Only firearms and watches carry mods; on anything else the field is left empty.
    /// </summary>
    static string? ModsOf(ItemStack stack)
        => stack.Definition.IsFirearm || stack.Definition.IsWatch ? stack.Mods : null;
}
