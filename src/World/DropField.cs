using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Net;

namespace Zalteno.Core.World;

/// <summary>
/// Everything already on the ground.
///
/// The authority owns the Items that exist and returns them to their pile after
/// a restart; every machine keeps a <see cref="DroppedItem"/> node per Item.
/// Spawn, settle, count changes and removal are decided on the host and sent
/// out from there; mirrors only accept them from the host.
/// </summary>
public sealed partial class DropField : Node
{
    public const string NodeName = "Drops";
    public const float PickupRange = 3.0f;

    /// Spray-painting a thousand tins shouldn't be a thousand-item world.
    public const int MaxDrops = 400;

    private readonly Dictionary<int, DroppedItem> _drops = new();
    private readonly RandomNumberGenerator _rng = new();
    private DropStore? _store;
    private double _saveIn = AutosaveInterval;
    private bool _started;
    private int _nextId = 1;
    private double _settleTimer;

    private const double AutosaveInterval = 30d;

    public static DropField? Current { get; private set; }

    public required GameSession Session { get; init; }
    public bool IsAuthority => Session.IsAuthority;
    public IReadOnlyCollection<DroppedItem> Items => _drops.Values;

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

        // Only clears the static if no newer field has already replaced it.
        if (Current == this) Current = null;
    }

    /// <summary>Write the piles now — the 30 s autosave may otherwise lose a recent throw.</summary>
    public void Save()
    {
        if (_store is null) return;
        CaptureDrops();
        _store.Save();
    }

    public override void _Notification(int what)
    {
        if (what == NotificationWMCloseRequest && _store is not null)
        {
            CaptureDrops();
            _store.Save();
        }
    }

    private void Begin()
    {
        _started = true;
        _store = DropStore.LoadFrom(UserPaths.World(Session.WorldPresetId, Session.WorldSeed));
        foreach (var record in _store.Restored)
        {
            var id = _nextId++;
            var stack = new ItemStack(record.ItemId, record.Count, record.Condition, record.Loaded);
            // Restored piles are announced with zero velocity and immediately settled at their
            // saved transform, so mirrors never see them fall or tumble.
            Rpc(MethodName.SpawnDrop, id, stack.ToArray(), record.Position, Vector3.Zero, Vector3.Zero);
            // SettleAt comes after Place so the saved rotation overrides the zero rotation Place
            // records.
            Place(id, stack, record.Position, Vector3.Zero, Vector3.Zero).SettleAt(record.Position, record.Rotation);
            Rpc(MethodName.SettleDrop, id, record.Position, record.Rotation);
        }

        if (_store.Count > 0) GD.Print($"[drops] restored {_store.Count} pile(s) from disk");
    }

    private void CaptureDrops()
    {
        if (_store is null) return;
        foreach (var drop in _drops.Values)
            if (drop.IsInsideTree()) drop.Remember(drop.GlobalPosition, drop.GlobalRotation);
        _store.Capture(_drops.Values);
    }

    public override void _PhysicsProcess(double delta)
    {
        if (!IsAuthority || Session.Runtime is null || Session.State is not GameSession.SessionState.Running)
            return;

        // Loading happens on the first running physics tick, not in _Ready, because the store path
        // depends on the session's world preset and seed and only the authority restores.
        if (!_started) Begin();

        _saveIn -= delta;
        if (_saveIn <= 0)
        {
            _saveIn = AutosaveInterval;
            CaptureDrops();
            _store?.Save();
        }

        _settleTimer -= delta;
        if (_settleTimer > 0) return;
        // Rest checks run every 0.25 s instead of every physics frame; one settle message per pile
        // is sent, because Settled piles are skipped.
        _settleTimer = 0.25;

        // A body that has stopped moving is at rest. The transform goes out
        // to everyone.
        foreach (var drop in _drops.Values)
        {
            if (drop.Settled || !drop.HasComeToRest) continue;
            var position = drop.GlobalPosition;
            var rotation = drop.GlobalRotation;
            drop.SettleAt(position, rotation);
            Rpc(MethodName.SettleDrop, drop.DropId, position, rotation);
        }
    }

    // ------------------------------------------------------------------ queries

    public DroppedItem? Find(int dropId) => _drops.TryGetValue(dropId, out var drop) ? drop : null;

    /// <summary>
    /// What an interaction goes for: whatever the crosshair is actually on,
    /// as long as it's close enough to take. Without a ray hit, the best
    /// pile near the aim point that nothing blocks is taken, preferring
    /// what's closest to the crosshair, then what's closer.
    /// </summary>
    public DroppedItem? Targeted(Camera3D? camera, Vector3 playerPosition, float maxReach = PickupRange, Rid? excludeRid = null)
    {
        if (camera is null) return Nearest(playerPosition, maxReach);

        var origin = camera.GlobalPosition;
        var aim = -camera.GlobalTransform.Basis.Z.Normalized();
        var viewport = camera.GetViewport()?.GetVisibleRect().Size ?? new Vector2(1920, 1080);
        var viewCenter = viewport * 0.5f;
        // Only piles projected within 38% of the screen height from the centre count; on 1080 px
        // that is about 410 px.
        var aimRadius = viewport.Y * 0.38f;
        var maxDistSq = maxReach * maxReach;
        var space = camera.GetWorld3D()?.DirectSpaceState;

        var exclude = new Godot.Collections.Array<Rid>();
        if (excludeRid.HasValue && excludeRid.Value.IsValid) exclude.Add(excludeRid.Value);

        if (space is not null)
        {
            // The ray reaches 6 m past maxReach so a pile behind something near the edge can still
            // be hit, while the player-distance check still enforces reach.
            var query = PhysicsRayQueryParameters3D.Create(origin, origin + aim * (maxReach + 6f),
                32, exclude);
            var hit = space.IntersectRay(query);
            // Layer mask 32 limits this ray to drop bodies; the hit must also still be in _drops,
            // so a node already removed but not yet freed is ignored.
            if (hit.Count > 0 && hit.TryGetValue("collider", out var hitCollider)
                && hitCollider.AsGodotObject() is DroppedItem direct && _drops.ContainsKey(direct.DropId))
            {
                var pos = direct.GlobalPosition;
                if (pos.DistanceSquaredTo(playerPosition) <= maxDistSq) return direct;
            }
        }

        DroppedItem? best = null;
        var bestScore = float.MaxValue;
        foreach (var drop in _drops.Values)
        {
            var pos = drop.GlobalPosition;
            var distSq = pos.DistanceSquaredTo(playerPosition);
            if (distSq > maxDistSq || camera.IsPositionBehind(drop.GlobalPosition)) continue;

            var aimDist = camera.UnprojectPosition(drop.GlobalPosition).DistanceTo(viewCenter);
            if (aimDist > aimRadius) continue;

            if (space is not null)
            {
                // Ray to its centre; if that leg is stopped by something that
                // is not this drop, the drop is behind it.
                var ourRayOrigin = playerPosition + Vector3.Up * 1.5f;
                // Aims at half the item height, at least 0.08 m, so flat items are not blocked by
                // the ground they lie on.
                var topCenter = drop.GlobalPosition + Vector3.Up * Mathf.Max(0.08f, drop.Stack.Definition.WorldSize.Y * 0.5f);
                // Mask 1 only checks world geometry; a hit within 0.25 m of the top centre counts
                // as reaching the drop itself.
                var query = PhysicsRayQueryParameters3D.Create(ourRayOrigin, topCenter, 1, exclude);
                var hit = space.IntersectRay(query);
                if (hit.Count > 0 && hit["position"].AsVector3().DistanceTo(topCenter) > 0.25f) continue;
            }

            // Better of: right where you're looking, then closer.
            var score = aimDist + Mathf.Sqrt(distSq) * 15f;
            if (score < bestScore)
            {
                bestScore = score;
                best = drop;
            }
        }

        return best;
    }

    /// <summary>The closest pile within <paramref name="radius"/> of a point.</summary>
    public DroppedItem? Nearest(Vector3 position, float radius = PickupRange)
    {
        DroppedItem? best = null;
        // Starting at radius squared makes anything at or beyond the radius fail the strict
        // comparison.
        var bestDist = radius * radius;

        foreach (var drop in _drops.Values)
        {
            var dist = drop.GlobalPosition.DistanceSquaredTo(position);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = drop;
            }
        }

        return best;
    }

    // ---------------------------------------------------------------- authority

    /// <summary>A player dragging an item out and dropping it. Returns the spawned Item.</summary>
    public DroppedItem? ServerThrow(ItemStack stack, Vector3 origin, float yaw)
    {
        if (!IsAuthority || stack.IsEmpty) return null;

        // From the chest, not up from the feet — and slightly off-centre, with
        // a spin, so the body actually moves and comes to rest on its own.
        var wander = _rng.RandfRange(-0.42f, 0.42f);
        var lob = _rng.RandfRange(0.16f, 0.36f);
        var dir = new Vector3(-Mathf.Sin(yaw + wander), 0f, -Mathf.Cos(yaw + wander));
        // The lob angle is 0.16–0.36 rad above horizontal, about 9–21 degrees, and the yaw wanders
        // by up to ±0.42 rad.
        var launch = (dir + Vector3.Up * Mathf.Tan(lob)).Normalized();
        // Starts 1.25 m up and 0.45 m forward, so the item leaves from the chest and clears the
        // thrower's body.
        var start = origin + Vector3.Up * 1.25f + dir * 0.45f;
        var velocity = launch * _rng.RandfRange(2.6f, 3.9f);
        var spin = new Vector3(_rng.RandfRange(-6f, 6f), _rng.RandfRange(-6f, 6f), _rng.RandfRange(-6f, 6f));
        return ServerSpawn(stack, start, velocity, spin);
    }

    public DroppedItem? ServerSpawn(ItemStack stack, Vector3 position, Vector3 velocity, Vector3 spin)
    {
        if (!IsAuthority || stack.IsEmpty) return null;
        // Culling runs before the new id is taken, so a fresh throw is never the one removed and
        // the count after spawning never exceeds MaxDrops.
        CullOldest();

        var dropId = _nextId++;
        Rpc(MethodName.SpawnDrop, dropId, stack.ToArray(), position, velocity, spin);
        return Place(dropId, stack, position, velocity, spin);
    }

    /// <summary>Host only. Takes up to <paramref name="wanted"/> from a pile; removes the pile if emptied.</summary>
    public ItemStack? ServerTake(int dropId, Vector3 by, int wanted)
    {
        if (!IsAuthority || Find(dropId) is not { } drop) return null;
        // The host allows 0.6 m more than PickupRange so a client that saw the pile in range is
        // not refused because of position lag.
        if (drop.GlobalPosition.DistanceSquaredTo(by) > (PickupRange + 0.6f) * (PickupRange + 0.6f)) return null;

        // Take is given at most the pile count; a null result means nothing was handed out and the
        // pile is left unchanged.
        var taken = drop.Stack.Take(Mathf.Min(wanted, drop.Stack.Count));
        if (taken is null) return null;

        // An emptied pile is removed from every machine instead of being sent a count of zero.
        if (drop.Stack.IsEmpty) ServerRemove(dropId);
        else
        {
            drop.SetCount(drop.Stack.Count);
            Rpc(MethodName.UpdateDrop, dropId, drop.Stack.Count);
        }

        return taken;
    }

    public void ServerRemove(int dropId)
    {
        if (!IsAuthority) return;
        Rpc(MethodName.RemoveDrop, dropId);
        Remove(dropId);
    }

    public void SendExistingTo(long peerId)
    {
        if (!IsAuthority) return;
        foreach (var drop in _drops.Values)
        {
            // Late joiners get every pile with zero velocity; unsettled ones keep simulating
            // locally until the host sends their settle.
            RpcId(peerId, MethodName.SpawnDrop, drop.DropId, drop.Stack.ToArray(), drop.GlobalPosition, Vector3.Zero, Vector3.Zero);
            if (drop.Settled) RpcId(peerId, MethodName.SettleDrop, drop.DropId, drop.GlobalPosition, drop.GlobalRotation);
        }
    }

    // ------------------------------------------------------------------- mirror

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SpawnDrop(int dropId, Godot.Collections.Array stack, Vector3 position, Vector3 velocity, Vector3 spin)
    {
        if (!FromHost()) return;
        if (ItemStack.FromVariant(stack) is not { } itemStack) return;
        Place(dropId, itemStack, position, velocity, spin);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemoveDrop(int dropId)
    {
        if (FromHost()) Remove(dropId);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void UpdateDrop(int dropId, int count)
    {
        if (!FromHost()) return;
        Find(dropId)?.SetCount(count);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SettleDrop(int dropId, Vector3 position, Vector3 rotation)
    {
        if (!FromHost()) return;
        Find(dropId)?.SettleAt(position, rotation);
    }

    // ------------------------------------------------------------------ helpers

    private DroppedItem Place(int dropId, ItemStack stack, Vector3 position, Vector3 velocity, Vector3 spin)
    {
        // A duplicate spawn for a known id returns the existing node untouched, so a repeated
        // SpawnDrop, or a join that overlaps a live spawn, never builds a second node.
        if (_drops.TryGetValue(dropId, out var existing)) return existing;

        var drop = DroppedItem.Create(dropId, stack);
        drop.Position = position;
        drop.Remember(position, Vector3.Zero);
        _drops[dropId] = drop;
        AddChild(drop);

        drop.LinearVelocity = velocity;
        drop.AngularVelocity = spin;

        // Mirrors and restored piles can arrive with ids assigned elsewhere; raising _nextId past
        // every placed id keeps the host from handing out an id that is already in use.
        _nextId = Mathf.Max(_nextId, dropId + 1);
        return drop;
    }

    private void Remove(int dropId)
    {
        if (!_drops.Remove(dropId, out var drop)) return;
        drop.QueueFree();
    }

    /// <summary>
    /// Spray-paint a thousand tins and they all stay put; a game world would
    /// eventually go down under the weight of it. The oldest go first.
    /// </summary>
    private void CullOldest()
    {
        while (_drops.Count >= MaxDrops)
        {
            // Each pass removes only the single oldest pile and re-sorts, so trimming from 401
            // down to 399 costs two full sorts; the loop stops at MaxDrops - 1 so the new spawn
            // lands exactly at the cap.
            if (_drops.Values.OrderBy(drop => drop.SpawnedAtMs).FirstOrDefault() is not { } oldest) return;
            GD.Print($"[drops] culling {oldest.Stack.Label} — {MaxDrops} items already on the ground");
            ServerRemove(oldest.DropId);
        }
    }

    /// <summary>
    /// Peer id 1 is the server in Godot's multiplayer API; these handlers accept calls from any
    /// peer, so this check is what limits them to the host.
    /// </summary>
    private bool FromHost() => Multiplayer.GetRemoteSenderId() == 1;
}
