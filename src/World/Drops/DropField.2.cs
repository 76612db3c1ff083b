using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.World.Drops;

/// <summary>
/// Dropped items are physics bodies in a networked replicated world.
///
/// * The host is authoritative: it settles drops that come to rest, answers take-requests, and
///   spawns/culls/removes them.
/// * Every drop's record is updated when it comes to rest, when a client releases it, on a timer/exit, and
///   when streaming releases its active representation. The host writes the records to disk and restores
///   them when the match begins.
/// * Streaming is client-local: each play instance keeps RigidBodies within a radius
///   of its own foci, while drops further away remain pure records.
/// * Without a target of its own, the foci are the bodies of every peer. A newcomer is told about every
///   pile as a record, and bodies follow as they walk.
///
/// Records (position/rotation, model, count, weapon condition/chamber/mode) are the source of what is where;
/// bodies are an embellishment. RestPosition/RestRotation serve as the internal state pair for autosaves and
/// distance-based release transitions.
/// </summary>
public sealed partial class DropField : Node
{
    public const string NodeName = "Drops";

    /// <summary>Horizontal distance at which a dropped item can be taken.</summary>
    public const float PickupRange = 3.0f;

    /// <summary>Hard cap on items in one save/world, including stored far-field records.</summary>
    public const int MaxDrops = 400;

    /// <summary>
    /// Records within this distance of any focus are brought in as bodies; bodies at rest further than
    /// StreamOutRadius from every focus return to their records.
    /// </summary>
    public const float StreamInRadius = 70f;
    public const float StreamOutRadius = 95f;

    /// <summary>
    /// How far the primary focus has to move before the streaming set is worked out again.
    /// </summary>
    private const float RestreamDistance = 12f;

    /// <summary>
    /// Bodies brought in per frame, so a walk past many piles spreads the spawns across frames.
    /// </summary>
    private const int MaxSpawnsPerFrame = 3;

    /// <summary>
    /// How often the host writes what it knows to disk while the match runs. Shutdown is covered regardless — a
    /// process kill can still lose up to this much.
    /// </summary>
    private const double AutosaveInterval = 30.0;

    /// <summary>On the periodic sweep, records weathered less than this long ago are left for a later one.</summary>
    private const double WeatherStep = 3600.0;

    /// <summary>Every drop known here, by id, including those beyond StreamOutRadius.</summary>
    private readonly Dictionary<int, DropRecord> _records = [];
    private readonly Dictionary<int, DroppedItem> _drops = [];
    private readonly List<int> _pendingSpawns = [];
    private readonly List<int> _scratchEvict = [];

    private readonly RandomNumberGenerator _rng = new();
    private Vector3 _lastStreamAt = new(float.MaxValue, float.MaxValue, float.MaxValue);

    /// <summary>The on-disk store of the drops. Null until the host begins; always null on a client.</summary>
    private DropStore? _store;

    /// <summary>Whether Begin has run.</summary>
    private bool _started;

    /// <summary>Counts down to the next write. Host only, reset to AutosaveInterval.</summary>
    private double _saveIn = AutosaveInterval;

    private int _nextId = 1;

    /// <summary>Counts down to the next ground re-settle check, every 0.25 s.</summary>
    private double _settleTimer;

    public static DropField? Current { get; private set; }
    public required GameSession Session { get; init; }

    /// <summary>When set, the only focus piles are streamed around; otherwise every session body is one.</summary>
    public Node3D? Target { get; set; }

    /// <summary>Mirrors Session.IsAuthority.</summary>
    public bool IsAuthority => Session.IsAuthority;

    /// <summary>
    /// The drops currently streamed in as bodies.
    /// </summary>
    public IReadOnlyCollection<DroppedItem> Items => _drops.Values;

    /// <summary>Every drop in the world, including ones streamed out of range.</summary>
    public int TotalCount => _records.Count;

    public override void _Ready() { Current = this; _rng.Randomize(); }

    public override void _ExitTree()
    {
        if (_store != null)
        {
            CaptureDrops();
            // Saving on exit covers a normal scene teardown. The close request below also covers
            // the window being closed.
            _store.Save();
        }
        // The singleton is cleared only if it is this instance, so a newer field that has already
        // registered is not wiped.
        if (Current == this) Current = null;
    }

    public void Save() { if (_store != null) { CaptureDrops(); _store.Save(); } }

    public override void _Notification(int what)
    {
        // The save is repeated on window close because _ExitTree may not run before the process
        // ends.
        if (what == NotificationWMCloseRequest && _store != null) { CaptureDrops(); _store.Save(); }
    }

    /// <summary>
    /// Host-side start, run once on the first physics frame of a running match.
    ///
    /// Loads the stored drops, lifts any that would restore below ground, applies the time away, and then
    /// streams in around the foci.
    ///
    /// Dedicated servers also begin here because their foci are peer bodies rather than a local player.
    /// </summary>
    private void Begin()
    {
        _started = true;
        // The save path is derived from the world preset and seed, so different worlds never share
        // drop records.
        _store = DropStore.LoadFrom(UserPaths.World(Session.WorldPresetId, Session.WorldSeed));

        foreach (var record in _store.Restored)
        {
            var id = _nextId++;
            // Restored records get fresh ids starting at 1. Saved ids are not preserved, which is
            // fine because clients learn ids only from SendExistingTo.
            _records[id] = BelowGround(record.Position, new ItemStack(record.ItemId, record.Count), out var grounded)
                ? record with { Position = grounded } : record;
        }

        if (_store.Count > 0)
            GD.Print($"[drops] restored {_store.Count} pile(s) from disk");

        // Apply the time that passed while the world was not running.
        WeatherAll(Catchup.Now, 0);

        // Stream the piles in around the world right away. The camera settles, its position only changes when
        // it actually moves, and on a quiet load nothing else would summon a single drop.
        var foci = GetFoci();
        if (foci.Count > 0)
        {
            // _lastStreamAt is set before restreaming so the first _Process does not immediately
            // restream the same spot a second time.
            _lastStreamAt = foci[0];
            Restream(foci);
        }
    }

    /// <summary>
    /// Pull each body's current pose and count into _records and hand the records to the store.
    ///
    /// Host only: the store exists nowhere else.
    /// </summary>
    private void CaptureDrops()
    {
        if (_store == null) return;
        foreach (var drop in _drops.Values)
        {
            if (!drop.IsInsideTree()) continue;
            // The live pose is copied into Rest* so that a body still moving is saved where it is
            // right now.
            drop.Remember(drop.GlobalPosition, drop.GlobalRotation);
            if (_records.TryGetValue(drop.DropId, out var record))
                _records[drop.DropId] = record with { Position = drop.RestPosition, Rotation = drop.RestRotation, Count = drop.Stack.Count };
        }
        _store.Capture(_records.Values);
    }

    /// <summary>
    /// What a drop's biography says about how it should stand now — pure, applied by the host to a record and
    /// to a body it might be about to free.
    ///
    /// Rot does not wait for the drop to despawn: a pile ages the same whether it is watched as a body or
    /// lies out of sight as a record.
    /// </summary>
    public static DropRecord Weather(DropRecord record, double now, out bool rotted, bool sheltered = false)
    {
        // Records made from RPC or Place carry NaN Since. Their first weathering starts their
        // clock now, so no time is charged retroactively.
        if (double.IsNaN(record.Since))
            record = record with { Since = now };
        var definition = ItemDatabase.Get(record.ItemId);
        var aging = Weathering.Of(definition);
        // Items that neither perish nor wear return unchanged, and the Since timestamp is
        // deliberately not advanced.
        if (!aging.Perishes && aging.WearPerDay <= 0f) { rotted = false; return record; }

        // Elapsed seconds are turned into days. For example, 43200 s gives 0.5 days added to Aged.
        var days = (float)(Catchup.Elapsed(record.Since, now) / 86400.0);
        var aged = record.Aged + days;
        // Under cover the clock still advances and the item still ages, but its condition is not worn.
        var tracks = !sheltered && new ItemStack(record.ItemId, 1, record.Condition).TracksCondition;
        rotted = Weathering.HasRotted(aging, aged, record.Share);
        return record with
        {
            Since = Catchup.Advance(record.Since, now), Aged = aged,
            Condition = tracks ? Weathering.Wear(aging, record.Condition, days) : record.Condition,
        };
    }

    /// <summary>
    /// Weather every pile and clear the rotted ones that have no body. Host only.
    ///
    /// Everything is weathered, including piles we are streaming: the body is the sight, and the record is
    /// what survives it. Piles under cover are weathered without wear.
    /// </summary>
    /// <param name="minStep">
    /// Leave piles weathered less than this long ago for a later sweep.
    /// </param>
    private void WeatherAll(double now, double minStep)
    {
        _scratchEvict.Clear();
        // The keys are copied with ToArray because ScavengedAway calls ServerRemove, which mutates
        // _records during the loop.
        foreach (var id in _records.Keys.ToArray())
        {
            var record = _records[id];
            // A NaN Since (client-created or unweathered records) is always swept. Otherwise
            // minStep = 0 at Begin weathers everything, while 3600 s on autosave skips piles
            // touched within the hour.
            if (!double.IsNaN(record.Since) && Catchup.Elapsed(record.Since, now) < minStep) continue;
            // A pile without a body may have been taken by scavengers while nobody was near; it is removed
            // rather than weathered.
            if (!_drops.ContainsKey(id) && ScavengedAway(id, record, now)) continue;
            var sheltered = Anchors.Covers(record.Position);
            var weathered = Weather(record, now, out var rotted, sheltered);
            _records[id] = weathered;

            if (_drops.TryGetValue(id, out var body))
            {
                // Only the condition is pushed to the body. Rotting of a streamed pile is handled
                // when it is released in Restream.
                if (body.Stack.TracksCondition) body.Stack.Condition = weathered.Condition;
            }
            else if (rotted)
                _scratchEvict.Add(id);
        }
        // Rotted ids are collected first and removed after the loop, so the sweep never removes
        // from _records while it is still iterating it.
        foreach (var id in _scratchEvict) ClearRotted(id);
        if (_scratchEvict.Count > 0) GD.Print($"[drops] {_scratchEvict.Count} pile(s) rotted away while nobody was near");
    }

    /// <summary>
    /// Was this pile taken between the time it was left and now? The host asks what scavengers would have done,
    /// by the exposure of the spot and the worth of the item. Piles under cover are never taken.
    /// </summary>
    private bool ScavengedAway(int id, DropRecord record, double now)
    {
        if (double.IsNaN(record.Since) || Session.Runtime is not { } world || Anchors.Covers(record.Position))
            return false;
        var definition = ItemDatabase.Get(record.ItemId);
        // Risk is the product of a fixed 0.12 factor, the exposure of the spot and the item's
        // worth. A spot or item with zero exposure or zero worth is never taken.
        var risk = 0.12f * Scavengers.Exposure(world.Field, record.Position) * Scavengers.Worth(definition);
        // The outcome is keyed on the world seed plus the item and position, so re-asking over the
        // same interval gives the same answer.
        if (Scavengers.TakenOn(Session.WorldSeed, Scavengers.KeyOf(record.ItemId, record.Position), record.Since, now, risk) is not { } taken)
            return false;
        Homecoming.Note(record.Position, "Scavengers took {0} left outside", taken, true, "the " + definition.DisplayName);
        GD.Print($"[drops] scavengers took {record.ItemId} ×{record.Count} at {record.Position.X:0},{record.Position.Z:0}");
        ServerRemove(id);
        return true;
    }

    /// <summary>
    /// A pile the weather finished is gone. The note tells a player coming back to an empty spot that it was
    /// the rain, not looters.
    /// </summary>
    private void ClearRotted(int id)
    {
        if (_records.TryGetValue(id, out var record))
        {
            // Date the note back to when the item ran out of life.
            var definition = Weathering.Of(ItemDatabase.Get(record.ItemId));
            // This gives the overshoot past the item's life in seconds. For example, Aged 5.0,
            // LifeDays 4 and Share 1 give 1 day = 86400 s, so the note is dated that far before
            // Since. Max(0, …) keeps it from pointing into the future.
            var deadline = Math.Max(0, record.Aged - definition.LifeDays * record.Share) * 86400.0;
            Homecoming.Note(record.Position, "{0} rotted away", record.Since - deadline, false,
                ItemDatabase.Get(record.ItemId).DisplayName);
        }
        ServerRemove(id);
    }

    public override void _Process(double delta)
    {
        // Bodies nearest every viewer. _Process runs on each client and the host alike: each streams drops
        // from its own copy of _records.
        //
        // Restreaming runs whenever the primary focus has moved far enough.
        var foci = GetFoci();
        if (foci.Count > 0)
        {
            var position = foci[0];
            if (position.DistanceSquaredTo(_lastStreamAt) >= RestreamDistance * RestreamDistance)
            {
                _lastStreamAt = position;
                Restream(foci);
            }
        }
        ProcessPendingSpawns();
    }

    public override void _PhysicsProcess(double delta)
    {
        // Only the host with a running session simulates settling and autosaves. Clients return
        // here and only stream, which happens in _Process.
        if (!IsAuthority || Session.Runtime == null || Session.State != GameSession.SessionState.Running) return;
        // Begin is lazy because the session and world have to be running. Doing it in _Ready would
        // load before the terrain height can be sampled.
        if (!_started) Begin();
        // A dedicated host with no peers and no bodies skips the work. Records still exist, so
        // saving resumes once someone joins.
        if (LaunchOptions.Headless && Session.Bodies.Count == 0 && _drops.Count == 0) return; // fresh dedicated host, nothing on the ground

        // Autosave. The host weathers, captures and writes what it knows, so a process that ends without
        // a clean exit loses at most one interval.
        _saveIn -= delta;
        if (_saveIn <= 0)
        {
            _saveIn = AutosaveInterval;
            WeatherAll(Catchup.Now, WeatherStep);
            CaptureDrops();
            _store?.Save();
        }
        // Settle rechecks are low priority, so they run only every quarter second.
        _settleTimer -= delta;
        // The return also skips the settle pass below, so settling and the ground guard both run
        // at 4 Hz rather than every physics frame.
        if (_settleTimer > 0) return;
        _settleTimer = 0.25;

        // Ground guard: wake settled drops near a focus whose ground has moved, and tell every peer.
        if (Session.Runtime is { Surface: { } surface })
        {
            var foci = GetFoci();
            foreach (var kv in _drops)
            {
                var drop = kv.Value;
                if (!drop.Settled || !GodotObject.IsInstanceValid(drop)) continue;

                // Very cheap: only within 50 m of any relevant focus, and a check for ground height.
                var near = false;
                foreach (var focus in foci)
                {
                    // The 50 m radius is squared to avoid a square root per drop. It sits inside
                    // StreamInRadius, so only bodies near a focus are checked.
                    if (drop.GlobalPosition.DistanceSquaredTo(focus) <= 50f * 50f) { near = true; break; }
                }

                if (!near) continue;

                if (drop.NeedsGroundSettlement(surface))
                {
                    drop.Awaken();
                    Rpc(MethodName.AwakenDrop, drop.DropId);
                }
            }
        }

        foreach (var kv in _drops)
        {
            var drop = kv.Value;
            if (drop.Settled) continue;
            var sunken = BelowGround(drop.GlobalPosition, drop.Stack, out var grounded);
            // Drops that are still moving and above ground are left for the physics to finish.
            if (!sunken && !drop.HasComeToRest) continue;

            // A drop is settled once it has come to rest, or at once when it has sunk below the ground.
            var position = sunken ? grounded : drop.GlobalPosition;
            var rotation = drop.GlobalRotation;
            drop.SettleAt(position, rotation);
            if (_records.TryGetValue(drop.DropId, out var record))
                _records[drop.DropId] = record with { Position = position, Rotation = rotation };
            // Tell every peer where it came to rest.
            Rpc(MethodName.SettleDrop, drop.DropId, position, rotation);
        }
    }

    /// <summary>
    /// Write a drop's pose into its record so a later snapshot (e.g. to a new arrival) is current.
    /// </summary>
    public void UpdateDropRecord(int dropId, Vector3 position, Vector3 rotation)
    {
        if (_records.TryGetValue(dropId, out var record))
            _records[dropId] = record with { Position = position, Rotation = rotation };
    }

    /// <summary>
    /// A drop came to rest: record the pose here and, on the host, tell every peer.
    /// </summary>
    public void SyncSettledDrop(int dropId, Vector3 position, Vector3 rotation)
    {
        UpdateDropRecord(dropId, position, rotation);
        if (IsAuthority) Rpc(MethodName.SettleDrop, dropId, position, rotation);
    }

    /// <summary>
    /// Wake a settled drop here and, on the host, tell every peer to wake it too.
    /// </summary>
    public void ServerAwakenDrop(DroppedItem drop)
    {
        if (drop.Settled) drop.Awaken();
        if (IsAuthority) Rpc(MethodName.AwakenDrop, drop.DropId);
    }

    /// <summary>
    /// Whether a point lies more than half a metre under the terrain — i.e. the drop clipped through the
    /// landscape and would otherwise come to rest embedded. `grounded` is where it should be instead.
    ///
    /// A buoyant item at or near the water surface floats: `grounded` then holds its floating position, and
    /// the answer is no.
    /// </summary>
    private bool BelowGround(Vector3 position, ItemStack stack, out Vector3 grounded)
    {
        grounded = position;
        if (Session.Runtime is not { } world) return false;

        // Checked before the terrain, which reports the same column as below ground.
        if (stack.Definition.IsBuoyant && WaterSystem.Instance is { } water && water.HasWaterAt(position))
        {
            water.SampleWater(position, out var watered, out _, out _);
            // The half-metre tolerance mirrors the terrain check. A buoyant item up to 0.5 m under
            // the surface is lifted to float at 0.4 of its body height above the water.
            if (position.Y >= watered - 0.5f)
            {
                grounded = position with { Y = watered + DroppedItem.BodySize(stack.Definition).Y * 0.4f };
                return false;
            }
        }

        var ground = world.HeightAt(position.X, position.Z);
        // Up to 0.5 m below the ground is tolerated as normal contact. Deeper than that counts as
        // clipped through, and the body is lifted by half its height.
        if (position.Y >= ground - 0.5f) return false;
        grounded = position with { Y = ground + DroppedItem.BodySize(stack.Definition).Y * 0.5f };
        return true;
    }

    /// <summary>The item with this id: active if streamed in, spawned from its record if not, else null if unknown.</summary>
    public DroppedItem? Find(int dropId)
    {
        if (_drops.TryGetValue(dropId, out var drop)) return drop;
        // A drop that was streamed out is still findable: asking for it forces a body into
        // existence from its record.
        if (_records.TryGetValue(dropId, out var record)) return SpawnActiveDrop(dropId, record);
        return null;
    }

    /// <summary>The nearest dropped item within range.</summary>
    public DroppedItem? Nearest(Vector3 position, float radius = PickupRange)
    {
        DroppedItem? nearest = null;
        var range = radius * radius;
        foreach (var drop in _drops.Values)
        {
            var d = drop.GlobalPosition.DistanceSquaredTo(position);
            // The range shrinks to each closer hit, so on ties the first drop encountered is kept.
            if (d < range) { range = d; nearest = drop; }
        }
        return nearest;
    }

    /// <summary>
    /// The item under the crosshair, for grabbing.
    ///
    /// A ray from the eye is the first answer: a drop it hits within reach and in sight of the player wins.
    /// When the ray meets no drop, the drops within reach in front of the camera and near the screen centre
    /// are scored by how far the crosshair is outside their projected size, plus their distance, and the
    /// lowest score wins. The excluded body is never what a sight line stops at.
    ///
    /// Without a camera, the nearest drop is taken.
    /// </summary>
    public DroppedItem? Targeted(Camera3D? camera, Vector3 playerPosition, float maxReach = PickupRange, Rid? excludeRid = null)
    {
        if (camera == null) return Nearest(playerPosition, maxReach);

        var origin = camera.GlobalPosition;
        var forward = -camera.GlobalTransform.Basis.Z.Normalized();
        var viewport = camera.GetViewport()?.GetVisibleRect().Size ?? new Vector2(1920, 1080);
        var centre = viewport / 2;
        // Candidates must project within 38% of the screen height from the centre. For example,
        // 410 px at 1080 px.
        var widest = viewport.Y * 0.38f;
        var reach = maxReach * maxReach;

        var space = camera.GetWorld3D()?.DirectSpaceState;
        var exclude = excludeRid ?? default;

        bool InSight(DroppedItem drop)
        {
            if (space == null) return true;
            // Eye height to the body's centre, so a pile on the ground isn't blocked by its own floor.
            var eye = playerPosition + Vector3.Up * 1.5f;
            var to = drop.GlobalPosition + Vector3.Up * Mathf.Max(0.08f, DroppedItem.BodySize(drop.Stack.Definition).Y * 0.5f);
            // Mask 1 is used for the occlusion test, while mask 32 is used for the crosshair ray
            // below. These are separate layers, so a drop's own layer is not counted as an
            // occluder.
            var occluded = Rays.Cast(space, eye, to, 1u, exclude, false);
            // A hit short of the body is a shelf in the way; the body's own surface on arrival mustn't count
            // as being blocked.
            return !occluded.Collided || occluded.Position.DistanceTo(to) <= 0.25f;
        }

        // First answer: the ray along the crosshair.
        if (space != null)
        {
            // The ray reaches 6 m past maxReach so it can still hit a drop when the camera sits
            // behind the player. Reach is then checked from the player, not the camera.
            var shot = Rays.Cast(space, origin, origin + forward * (maxReach + 6f), 32u, exclude, false);
            if (shot.Collided && shot.Collider is DroppedItem hit && _drops.ContainsKey(hit.DropId)
                && hit.GlobalPosition.DistanceSquaredTo(playerPosition) <= reach
                && InSight(hit))
            {
                return hit;
            }
        }

        // Focal length in pixels, to turn a body's size into a radius on screen.
        var depthArea = viewport.Y * 0.5f / Mathf.Tan(Mathf.DegToRad(camera.Fov) * 0.5f);

        DroppedItem? best = null;
        var bestScore = float.MaxValue;
        foreach (var drop in _drops.Values)
        {
            var distance = drop.GlobalPosition.DistanceSquaredTo(playerPosition);
            if (distance > reach) continue;
            if (camera.IsPositionBehind(drop.GlobalPosition)) continue;

            var screen = camera.UnprojectPosition(drop.GlobalPosition);
            var offset = screen.DistanceTo(centre);
            if (offset > widest || !InSight(drop)) continue;

            // How far the crosshair is outside the body's projected radius, plus distance.
            var body = DroppedItem.BodySize(drop.Stack.Definition);
            // The depth is clamped to 0.1 so a drop at the lens cannot divide by zero or blow up
            // the projected radius.
            var along = Mathf.Max(0.1f, (drop.GlobalPosition - origin).Dot(forward));
            var projectedRadius = Mathf.Max(body.X, Mathf.Max(body.Y, body.Z)) * 0.5f * depthArea / along;
            // A crosshair inside the body's silhouette scores only distance. The distance term is
            // doubled, so at 2 m it costs 4 px of offset.
            var score = Mathf.Max(0, offset - projectedRadius) + Mathf.Sqrt(distance) * 2f;
            if (score < bestScore) { bestScore = score; best = drop; }
        }
        return best;
    }

    /// <summary>A thrown stack, on the host. `null` on clients — they ask over RPC and wait for the drop to appear.</summary>
    public DroppedItem? ServerThrow(ItemStack stack, Vector3 origin, float yaw)
    {
        if (!IsAuthority || stack.IsEmpty) return null;

        // The item leaves in the direction the player is facing, slightly up, with wobble so repeated
        // throws don't land on one spot.
        var wobble = _rng.RandfRange(-0.42f, 0.42f);
        var heading = yaw + wobble;
        // A yaw of 0 faces -Z, which is Godot's forward direction.
        var forwardDir = new Vector3(-Mathf.Sin(heading), 0f, -Mathf.Cos(heading));
        var lift = _rng.RandfRange(0.16f, 0.36f);
        var up = (forwardDir + Vector3.Up * Mathf.Tan(lift)).Normalized();

        var position = origin + Vector3.Up * 1.25f + forwardDir * 0.45f;
        var velocity = up * _rng.RandfRange(2.6f, 3.9f);
        var spin = new Vector3(_rng.RandfRange(-6f, 6f), _rng.RandfRange(-6f, 6f), _rng.RandfRange(-6f, 6f));

        return ServerSpawn(stack, position, velocity, spin);
    }

    /// <summary>A dropped stack, on the host.</summary>
    public DroppedItem? ServerSpawn(ItemStack stack, Vector3 position, Vector3 velocity, Vector3 spin)
    {
        if (!IsAuthority || stack.IsEmpty) return null;

        // Culling runs before the id is minted so the new drop always fits under MaxDrops.
        CullOldest();
        var dropId = _nextId++;
        _records[dropId] = new DropRecord(stack.ItemId, stack.Count, stack.Condition, position, Vector3.Zero, stack.Loaded, stack.Mode, Catchup.Now, 0f,
            Weathering.LifeShare(_rng.Randf()), ModsOf(stack));

        // The RPC goes out before Place. Rpc without CallLocal does not run on the sender, so the
        // host builds its own body through Place.
        Rpc(MethodName.SpawnDrop, dropId, stack.ToArray(), position, velocity, spin);
        return Place(dropId, stack, position, velocity, spin);
    }

    /// <summary>Take up to `wanted` from a drop, on the host. Returns what was taken, or `null` if it's gone.</summary>
    public ItemStack? ServerTake(int dropId, Vector3 by, int wanted)
    {
        DroppedItem? drop;
        if (!IsAuthority || (drop = Find(dropId)) == null) return null;

        // Measured from the body, whose position may have drifted since the record was last refreshed.
        if (drop.GlobalPosition.DistanceSquaredTo(by) > (PickupRange + 0.6f) * (PickupRange + 0.6f))
        {
            return null;
        }

        // Weathering is applied against the instant it happens, not the one of the last sweep: a pile taken on
        // the way back has been in the rain since the player left it.
        if (_records.TryGetValue(dropId, out var record))
        {
            var weathered = Weather(record, Catchup.Now, out _, Anchors.Covers(record.Position));
            _records[dropId] = weathered;
            if (drop.Stack.TracksCondition) drop.Stack.Condition = weathered.Condition;
        }

        // Asking for more than the pile holds is clamped to the pile's count.
        var taken = drop.Stack.Take(Mathf.Min(wanted, drop.Stack.Count));
        if (taken == null) return null;

        // An emptied pile is removed everywhere. Otherwise only the count is replicated and
        // written into the record.
        if (drop.Stack.IsEmpty) ServerRemove(dropId);
        else
        {
            drop.SetCount(drop.Stack.Count);
            if (_records.TryGetValue(dropId, out var record2))
                _records[dropId] = record2 with { Count = drop.Stack.Count };
            Rpc(MethodName.UpdateDrop, dropId, drop.Stack.Count);
        }

        return taken;
    }

    /// <summary>A dropped item is gone, on the host.</summary>
    public void ServerRemove(int dropId)
    {
        if (!IsAuthority) return;
        Rpc(MethodName.RemoveDrop, dropId);
        Remove(dropId);
    }

    /// <summary>Send everything in the world to a peer that just (re)connected. Records, not just active bodies.</summary>
    public void SendExistingTo(long peerId)
    {
        if (!IsAuthority) return;
        // Capture _records with fresh RestPosition, RestRotation for all active drops.
        CaptureDrops();
        foreach (var (dropId, record) in _records)
        {
            var clone = new ItemStack(record.ItemId, record.Count, record.Condition, record.Loaded, record.Mode, record.Mods);
            // The spawn is sent with zero velocity and then settled at once. The newcomer gets a
            // body only if it is within 70 m of a focus; otherwise it keeps just the record.
            RpcId(peerId, MethodName.SpawnDrop, dropId, clone.ToArray(), record.Position, Vector3.Zero, Vector3.Zero);
            RpcId(peerId, MethodName.SettleDrop, dropId, record.Position, record.Rotation);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SpawnDrop(int dropId, Godot.Collections.Array stack, Vector3 position, Vector3 velocity, Vector3 spin)
    {
        // Authority mode already limits the sender. The peer-1 check also rejects calls that come
        // from elsewhere.
        if (!FromHost()) return;
        var itemStack = ItemStack.FromVariant(stack);
        if (itemStack == null) return;

        // Record it so the drop outlives the range it was spawned in: the record is what streams it in
        // once a focus comes near.
        _records[dropId] = new DropRecord(itemStack.ItemId, itemStack.Count, itemStack.Condition, position, Vector3.Zero, itemStack.Loaded, itemStack.Mode,
            double.NaN, 0f, 1f, ModsOf(itemStack));

        // A throw, a scatter or a drag carries velocity and has to be simulated; a resting drop only gets
        // a body here when it is near enough to matter.
        var moving = velocity.LengthSquared() > 0.01f;
        var foci = GetFoci();
        var relevant = false;
        foreach (var focus in foci)
        {
            // The 70 m here matches StreamInRadius.
            if (position.DistanceSquaredTo(focus) <= 70f * 70f) { relevant = true; break; }
        }

        // With no focus at all there is nothing to stream around, so the body is placed anyway.
        if (moving || relevant || foci.Count == 0)
        {
            Place(dropId, itemStack, position, velocity, spin);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemoveDrop(int dropId) { if (!FromHost()) return; Remove(dropId); }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void UpdateDrop(int dropId, int count)
    {
        if (!FromHost()) return;
        if (_records.TryGetValue(dropId, out var record))
            _records[dropId] = record with { Count = count };
        if (_drops.TryGetValue(dropId, out var drop)) drop.SetCount(count);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SettleDrop(int dropId, Vector3 position, Vector3 rotation)
    {
        if (!FromHost()) return;
        if (_records.TryGetValue(dropId, out var record))
            _records[dropId] = record with { Position = position, Rotation = rotation };
        if (_drops.TryGetValue(dropId, out var drop)) drop.SettleAt(position, rotation);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void AwakenDrop(int dropId)
    {
        if (FromHost() && _drops.TryGetValue(dropId, out var drop) && GodotObject.IsInstanceValid(drop)) drop.Awaken();
    }

    /// <summary>
    /// The terrain in the given XZ area changed: settled drops there whose ground moved are woken, so they
    /// settle on the new surface. The host tells every peer to wake them too.
    /// </summary>
    public void Invalidate(Rect2 area)
    {
        if (Session.Runtime is not { Surface: { } surface }) return;
        // The area is padded by 1 m on every side so drops straddling the edge of the changed area
        // are also woken.
        var rect = new Rect2(area.Position.X - 1f, area.Position.Y - 1f, area.Size.X + 2, area.Size.Y + 2);
        foreach (var kv in _drops)
        {
            var drop = kv.Value;
            if (drop.Settled && GodotObject.IsInstanceValid(drop) && rect.HasPoint(new Vector2(drop.GlobalPosition.X, drop.GlobalPosition.Z))) // 2D XZ
            {
                if (drop.NeedsGroundSettlement(surface))
                {
                    drop.Awaken();
                    if (IsAuthority) Rpc(MethodName.AwakenDrop, drop.DropId);
                }
            }
        }
    }

    /// <summary>
    /// Where piles should be loaded around: the target when one is set, otherwise every peer's body — a
    /// dedicated server has no player of its own.
    /// </summary>
    private readonly List<Vector3> _scratchFoci = [];

    private List<Vector3> GetFoci()
    {
        _scratchFoci.Clear();

        // An assigned Target always wins over peer bodies. The focus list is reused scratch
        // storage, so callers must not keep it across calls.
        if (Target != null && GodotObject.IsInstanceValid(Target))
        {
            _scratchFoci.Add(Target.GlobalPosition);
            return _scratchFoci;
        }

        foreach (var body in Session.Bodies.Values)
        {
            if (GodotObject.IsInstanceValid(body)) _scratchFoci.Add(body.GlobalPosition);
        }

        return _scratchFoci;
    }

    /// <summary>
    /// Stream bodies in and out with hysteresis around every focus: a body at rest beyond StreamOutRadius of
    /// all foci returns to its record, and records within StreamInRadius of any focus are queued to spawn,
    /// nearest the primary focus first. Bodies still moving are left alone.
    /// </summary>
    private void Restream(List<Vector3> foci)
    {
        // With no foci, nothing is streamed out either, so bodies persist until a focus appears.
        if (foci.Count == 0) return;
        var out2 = StreamOutRadius * StreamOutRadius;
        var in2 = StreamInRadius * StreamInRadius;

        // Release before obtaining, so the outgoing and incoming bodies are never held at once.
        _scratchEvict.Clear();
        // Hysteresis: bodies leave only past 95 m but records come in within 70 m. A drop sitting
        // at 80 m therefore never flickers between body and record.
        foreach (var (id, drop) in _drops)
        {
            // A drop still in flight has a record pose that is stale. Freeing it now would lose
            // where it is actually heading, so it is left alone.
            if (!(drop.Settled || drop.HasComeToRest)) continue; // a drop still moving stays put

            var keep = false;
            foreach (var focus in foci)
            {
                var p = drop.GlobalPosition;
                if (p.DistanceSquaredTo(focus) <= out2) { keep = true; break; }
            }

            if (!keep) _scratchEvict.Add(id);
        }

        var freed = 0;
        foreach (var id in _scratchEvict)
        {
            if (_drops.Remove(id, out var drop))
            {
                // Carry the body's current pose into its record, so it streams back in exactly where it rested.
                drop.Remember(drop.GlobalPosition, drop.GlobalRotation);
                if (_records.TryGetValue(id, out var record))
                {
                    _records[id] = record with { Position = drop.RestPosition, Rotation = drop.RestRotation };

                    // On the host, a pile that rotted while in range is removed here for everyone.
                    if (IsAuthority)
                    {
                        // The weathering runs against the body's final rest pose. A pile that
                        // rotted while in view is only discovered here, and it is removed for
                        // every peer instead of fading.
                        _records[id] = Weather(_records[id], Catchup.Now, out var rotted, Anchors.Covers(drop.RestPosition));
                        // The rotted drop is freed at once, not faded, and continue skips
                        // StreamFade so the same node is not freed twice.
                        if (rotted) { drop.QueueFree(); ClearRotted(id); ++freed; continue; }
                    }
                }
                // Fade away instead of vanishing.
                StreamFade.OutAndFree(drop);
            }
        }
        if (freed > 0) GD.Print($"[drops] {freed} rotted pile(s) cleared as the player left them");

        // The queue is rebuilt on every restream. Spawns from the previous pass that have not
        // happened yet are dropped if they are no longer within 70 m.
        _pendingSpawns.Clear();
        foreach (var (id, record) in _records)
        {
            if (_drops.ContainsKey(id)) continue;

            var nearest = float.MaxValue;
            foreach (var focus in foci)
            {
                var p = record.Position;
                var d = p.DistanceSquaredTo(focus);
                if (d < nearest) nearest = d;
            }

            if (nearest <= in2) _pendingSpawns.Add(id);
        }

        if (foci.Count > 0)
        {
            var primary = foci[0];
            _pendingSpawns.Sort((a, b) =>
            {
                var da = _records[a].Position.DistanceSquaredTo(primary);
                var db = _records[b].Position.DistanceSquaredTo(primary);
                return da.CompareTo(db);
            });
        }
    }

    /// <summary>Bring in up to MaxSpawnsPerFrame queued drops. Called every frame to avoid long pauses with hundreds of drops coming in.</summary>
    private void ProcessPendingSpawns()
    {
        if (_pendingSpawns.Count == 0) return;

        var take = Mathf.Min(MaxSpawnsPerFrame, _pendingSpawns.Count);
        for (var i = 0; i < take; i++)
        {
            // The queue is kept sorted nearest-first, so each frame takes from the front.
            // RemoveAt(0) is O(n), which is acceptable with the MaxDrops cap of 400.
            var id = _pendingSpawns[0];
            _pendingSpawns.RemoveAt(0);
            // An id can sit in the queue after its record was removed, or after Find already
            // spawned it on demand. Both cases are skipped here rather than spawned twice.
            if (!_records.TryGetValue(id, out var record) || _drops.ContainsKey(id)) continue;

            // On the host, weathered before the body exists, so the item arrives with its condition already
            // worked out — and a pile that was taken or rotted away does not arrive at all.
            if (IsAuthority)
            {
                if (ScavengedAway(id, record, Catchup.Now)) continue;
                record = Weather(record, Catchup.Now, out var rotted, Anchors.Covers(record.Position));
                _records[id] = record;
                if (rotted) { ClearRotted(id); continue; }
            }
            SpawnActiveDrop(id, record);
        }
    }

    private DroppedItem SpawnActiveDrop(int dropId, DropRecord record)
    {
        // An existing body is returned as is, so Find and the spawn queue racing over the same id
        // never create a duplicate.
        if (_drops.TryGetValue(dropId, out var existing)) return existing;

        var stack = new ItemStack(record.ItemId, record.Count, record.Condition, record.Loaded, record.Mode, record.Mods);
        var drop = DroppedItem.Create(dropId, stack);
        drop.Position = record.Position;
        drop.Remember(record.Position, record.Rotation);
        _drops[dropId] = drop;

        AddChild(drop);
        StreamFade.In(drop);

        // The body is settled immediately at its record pose, so a streamed-in pile does not fall
        // or roll away from where it rested.
        drop.SettleAt(record.Position, record.Rotation);

        return drop;
    }

    private DroppedItem? Place(int dropId, ItemStack stack, Vector3 position, Vector3 velocity, Vector3 spin)
    {
        if (_drops.TryGetValue(dropId, out var existing)) return existing;
        if (!_records.ContainsKey(dropId))
        {
            _records[dropId] = new DropRecord(stack.ItemId, stack.Count, stack.Condition, position, Vector3.Zero, stack.Loaded, stack.Mode,
                double.NaN, 0f, 1f, ModsOf(stack));
        }

        var drop = DroppedItem.Create(dropId, stack);
        drop.Position = position;
        drop.Remember(position, Vector3.Zero);
        _drops[dropId] = drop;

        AddChild(drop);

        drop.LinearVelocity = velocity;
        drop.AngularVelocity = spin;

        // Keep freshly minted ids clear of ids already in use.
        _nextId = Mathf.Max(_nextId, dropId + 1);
        return drop;
    }

    private void Remove(int dropId)
    {
        _records.Remove(dropId);
        _pendingSpawns.Remove(dropId);

        if (_drops.Remove(dropId, out var drop))
        {
            drop.QueueFree();
        }
    }

    /// <summary>
    /// At the cap, the oldest drops go to make room for the new one: active bodies by spawn time first,
    /// otherwise the first stored record. Host only.
    /// </summary>
    private void CullOldest()
    {
        // The loop runs while the count is >= MaxDrops, so the count ends at MaxDrops - 1 and the
        // record added next brings it back to exactly 400.
        while (_records.Count >= MaxDrops)
        {
            // Bodies are ordered by SpawnedAtMs so the longest-lived active drop goes first. Id 0
            // is never minted, because _nextId starts at 1, so 0 from FirstOrDefault means no body
            // is left. Only then is a stored record culled, taken in dictionary enumeration order,
            // which is not guaranteed to be the oldest.
            var id = _drops.Values.OrderBy(drop => drop.SpawnedAtMs).Select(d => d.DropId).FirstOrDefault();
            if (id == 0) id = _records.Keys.FirstOrDefault();
            // Both maps are empty, so nothing can be culled. Without this return the while loop
            // would spin forever.
            if (id == 0) return;

            var item = _records.TryGetValue(id, out var record) ? record.ItemId : "item";
            GD.Print($"[drops] culling {item} — {MaxDrops} items already on the ground");
            ServerRemove(id);
        }
    }

    /// <summary>Whether the current RPC came from the host (peer 1).</summary>
    private bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;

    /// <summary>Only firearms may carry an attachment; nothing else has a home for mods to change.</summary>
    private static string? ModsOf(ItemStack stack) => stack.Definition.IsFirearm ? stack.Mods : null;
}
