using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Furniture;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World;
using Zalteno.Core.World.Towns;
using Zalteno.Core.Actor.Player;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// The world's vehicles: the wrecks and the ones players repair.
///
/// Every vehicle is held in memory as a record; a body streams in when a player nears.
/// Only the server saves and weathers records; records replicate to everyone.
/// </summary>
public sealed partial class VehicleField : Godot.Node
{
    /// <summary>A standing tank's fuel decays as exp(-days / FuelLifeDays).</summary>
    public const float FuelLifeDays = 40f;

    /// <summary>Health lost per day while standing, never below RustFloor.</summary>
    public const float RustPerDay = 0.01f;
    /// <summary>
    /// RustFloor is a health share from 0 to 1. Health at or below it no longer rusts.
    /// </summary>
    public const float RustFloor = 0.5f;

    /// <summary>Least time, in seconds, between two weathering passes over a record.</summary>
    private const double WeatherStep = 3600f;

    public const string NodeName = "Vehicles";

    /// <summary>Pose snapshots per second.</summary>
    public const float SnapshotRate = 30f;

    public const double InterpolationDelay = 0.1;

    public const float BoardReach = 3.2f;

    public const float WorkReach = 6.5f;

    public const float ShoveReach = 5f;

    public const float WreckStreamRadius = 900f;

    /// <summary>A body streams in at this distance and out at the larger one (hysteresis).</summary>
    public const float StreamInRadius = 180f;
    public const float StreamOutRadius = 220f;

    /// <summary>Seconds between server saves while running.</summary>
    private const double AutosaveInterval = 30f;
    private const double ScanInterval = 1f;

    /// <summary>Seconds between streaming decisions while a round runs.</summary>
    private const double StreamInterval = 0.5;

    public const float PatchAmount = 0.25f;

    private const float AirborneOnLoad = 2f;
    public const uint GroundOrFloorMask = 577u;
    public const float WreckExitSpeed = 2f;
    private const float ReturnTolerance = 4f;
    private const float LiftPressReach = 3.5f;

    /// <summary>Layers that shelter a target from a blast.</summary>
    private const uint BlastCoverMask = 10945u;

    /// <summary>Cap on the damage of a single vehicle strike.</summary>
    private const float MaxStrikeDamage = 400f;

    /// <summary>Cap on the damage of a single attack a client reports on a vehicle.</summary>
    private const float MaxDamagePerRequest = 2000f;

    public static VehicleField? Current { get; private set; }

    /// <summary>Blast radius per unit of charge size.</summary>
    public const float BlastReach = 9f;
    private const float BlastPlayerDamage = 140f;
    private const float BlastAnimalDamage = 160f;
    private const float BlastPieceDamage = 320f;
    private const float BlastVehicleDamage = 450f;
    private const float BlastTreeDamage = 260f;
    private const float BlastThrow = 14f;
    private const float BlastVehicleThrow = 6f;
    /// <summary>Share of a blast that still gets through full cover.</summary>
    private const float BlastShelterFloor = 0.2f;
    private VehicleStore? _store;
    private bool _started;
    private double _scanIn;
    private NetworkService _net = null!;

    // ------------------------------------------------------------------
    // Explosions
    // ------------------------------------------------------------------

    /// <summary>Quadratic falloff: full at the point, zero at the edge of the radius.</summary>
    public static float BlastFalloff(float distance, float radius) =>
        Mathf.Pow(Mathf.Clamp(1f - distance / Mathf.Max(radius, RustPerDay), 0f, 1f), 2f);

    /// <summary>Whatever the blast reaches, resolved server-side: players, animals, build
    /// pieces, town pieces, furniture, trees, fallen trunks, other vehicles and loose drops.</summary>
    internal void ServerBlast(Vehicle source, Vector3 centre, float size)
    {
        if (!IsAuthority || !centre.IsFinite()) return;
        // The blast reach is BlastReach times the charge size. For example, a size of 2 reaches 18
        // m.
        float reach = BlastReach * size;
        long from = source.VehicleId;
        PhysicsDirectSpaceState3D? unseen = source.IsInsideTree() ? source.GetWorld3D().DirectSpaceState : null;
        Rid from3 = source.GetRid();
        int struck = 0;
        foreach (Node node in Session.PlayersRoot.GetChildren())
        {
            if (node is not PlayerController victim || victim.IsDead) continue;
            Vector3 at = victim.GlobalPosition + Vector3.Up * 1f;
            float strength = BlastFalloff(at.DistanceTo(centre), reach);
            if (strength <= RustPerDay) continue;
            strength *= Cover(unseen, centre, at, 0.8f,
                new Godot.Collections.Array<Rid> { from3, victim.GetRid() }, 0f);
            // A seated player takes the damage but gets no knockback.
            Vector3 carried = victim.IsSeated
                ? Vector3.Zero
                : Throw(centre, at, BlastThrow * strength);
            int peer = (int)victim.GetMultiplayerAuthority();
            Rpc(MethodName.StruckPlayer, peer, centre, BlastPlayerDamage * strength,
                carried, "Explosion");
            // Rpc does not run on the sender, so the server also applies the hit to itself. The
            // receiver acts only when the peer id is its own.
            StruckPlayer(peer, centre, BlastPlayerDamage * strength, carried, "Explosion");
            struck++;
        }
        AnimalField? wildlife = AnimalField.Current;
        if (wildlife is not null)
        {
            // The candidates are gathered into a reused list before damage is applied. Damaging an
            // animal could change the collection being enumerated.
            _blastAnimals.Clear();
            foreach (AnimalRecord entry in wildlife.Animals)
            {
                Vector3 animalAt = entry.Position + Vector3.Up * entry.Species.BodyHeight * 0.5f;
                if (!entry.IsDead && animalAt.DistanceSquaredTo(centre) < reach * reach)
                    _blastAnimals.Add((entry.Id, animalAt));
            }
            foreach ((AnimalId id, Vector3 at) in _blastAnimals)
            {
                float strength = BlastFalloff(at.DistanceTo(centre), reach) *
                    Cover(unseen, centre, at, 0.6f, new Godot.Collections.Array<Rid> { from3 }, 0f);
                wildlife.ServerDamage(id, BlastAnimalDamage * strength, Quarry.None,
                    Throw(centre, at, BlastThrow * strength));
                struck++;
            }
        }
        BuildField? houses = BuildField.Current;
        if (houses is not null)
        {
            // The pieces are snapshotted first for the same reason, because damage may remove a
            // piece from RecordsById. The extra 3 m in the gather radius lets a piece's raised
            // midpoint still fall in range.
            _blastPieces.Clear();
            foreach ((int id, BuildRecord record) in houses.RecordsById)
            {
                Vector3 at = record.Position;
                if (at.DistanceSquaredTo(centre) < (reach + 3f) * (reach + 3f))
                    _blastPieces.Add((id, record));
            }
            foreach ((int id, BuildRecord record) in _blastPieces)
            {
                Vector3 size2 = ItemDatabase.Has(record.ItemId)
                    ? ItemDatabase.Get(record.ItemId).WorldSize
                    : Vector3.One;
                Vector3 at = record.Position + Vector3.Up * size2.Y * 0.5f;
                float strength = BlastFalloff(at.DistanceTo(centre), reach);
                if (strength <= RustPerDay) continue;
                // A hit within the piece's own half-size counts as reaching it.
                strength *= Cover(unseen, centre, at, size2.Y * 0.5f,
                    new Godot.Collections.Array<Rid> { from3 },
                    Mathf.Max(size2.X, size2.Z) * 0.5f + 0.3f);
                houses.ServerDamagePiece(id, BlastPieceDamage * strength);
                struck++;
            }
        }
        TownDamageField? town = TownDamageField.Current;
        if (town is not null)
        {
            _blastTown.Clear();
            town.PiecesWithin(centre, reach, _blastTown);
            foreach ((long id, Vector3 at, float halfSize) in _blastTown)
            {
                float strength = BlastFalloff(at.DistanceTo(centre), reach) *
                    Cover(unseen, centre, at, 0.8f, new Godot.Collections.Array<Rid> { from3 }, halfSize + 0.3f);
                town.ServerDamage(id, BlastPieceDamage * strength);
                struck++;
            }
        }
        FurnitureField? furniture = FurnitureField.Current;
        if (furniture is not null)
        {
            _blastFurniture.Clear();
            furniture.PiecesWithin(centre, reach, _blastFurniture);
            foreach ((long id, Vector3 at, float halfSize) in _blastFurniture)
            {
                float strength = BlastFalloff(at.DistanceTo(centre), reach) *
                    Cover(unseen, centre, at, 0.3f, new Godot.Collections.Array<Rid> { from3 }, halfSize + 0.3f);
                furniture.ServerDamage(id, BlastPieceDamage * strength);
                struck++;
            }
        }
        FellField? forest = FellField.Current;
        if (forest is not null)
        {
            // Copied first: blasting a standing tree may fell it and add to the list.
            List<FallingTree> fallenTrees = new List<FallingTree>(forest.Fallen);
            _blastTrees.Clear();
            forest.TreesWithin(centre, reach, _blastTrees);
            int distancesScored = 0;
            float hardest = 0f;
            foreach (TreePlacement tree in _blastTrees)
            {
                Vector3 at = NearestOnTrunk(tree, centre);
                float strength = BlastFalloff(at.DistanceTo(centre), reach) *
                    Cover(unseen, centre, at, 0.8f, new Godot.Collections.Array<Rid> { from3 },
                        0.6f, 10817u);
                if (strength <= RustPerDay) continue;
                hardest = Mathf.Max(hardest, BlastTreeDamage * strength);
                struck++;
                if (forest.ServerBlastTree(tree, BlastTreeDamage * strength, centre))
                    distancesScored++;
            }
            if (_blastTrees.Count > 0)
                GD.Print($"[vehicles] blast reaches {_blastTrees.Count} tree(s): " +
                    $"{distancesScored} felled, hardest blow {hardest:0}");
            foreach (FallingTree fallen in fallenTrees)
            {
                if (!GodotObject.IsInstanceValid(fallen) || !fallen.IsInsideTree()) continue;
                Vector3 at = fallen.PointAlong(0.5f);
                float strength = BlastFalloff(at.DistanceTo(centre), reach);
                if (strength <= RustPerDay) continue;
                forest.ServerBlastTrunk(fallen, BlastTreeDamage * strength);
                struck++;
            }
        }
        // Nearby vehicles, other than the source, take damage and a shove.
        List<Vehicle> nearby = new List<Vehicle>();
        foreach (Vehicle vehicle in _bodies.Values)
        {
            // Stage 0 wrecks are skipped. The extra 4 m in the gather radius allows for the hull
            // midpoint sitting away from the origin.
            if (vehicle.VehicleId == from || vehicle.Record.Stage <= 0 || !vehicle.IsInsideTree())
                continue;
            Vector3 at = vehicle.GlobalPosition;
            if (at.DistanceSquaredTo(centre) < (reach + 4f) * (reach + 4f))
                nearby.Add(vehicle);
        }
        foreach (Vehicle vehicle in nearby)
        {
            Vector3 at = vehicle.HullMiddle;
            float strength = BlastFalloff(at.DistanceTo(centre), reach);
            if (strength <= RustPerDay) continue;
            strength *= Cover(unseen, centre, at, 0.8f,
                new Godot.Collections.Array<Rid> { from3, vehicle.GetRid() }, 0f);
            ServerDamage(vehicle.VehicleId, BlastVehicleDamage * strength);
            struck++;
            // The body is looked up again because the damage just applied may have removed it.
            if (_bodies.TryGetValue(vehicle.VehicleId, out Vehicle body))
                BlastVehicle(body, Throw(centre, at, BlastVehicleThrow * strength) * body.Mass, at);
        }
        DropField? drops = DropField.Current;
        if (drops is not null)
        {
            // Loose items are kicked clear.
            foreach (DroppedItem loose in drops.Items)
            {
                Vector3 at = loose.GlobalPosition;
                float strength = BlastFalloff(at.DistanceTo(centre), reach);
                if (strength <= RustPerDay) continue;
                // The impulse is scaled by mass, so every drop leaves at the same speed regardless
                // of its weight.
                loose.ApplyCentralImpulse(Throw(centre, loose.GlobalPosition, 9.8f * strength) * loose.Mass);
            }
        }
        GD.Print($"[vehicles] blast from {from} at {centre.Snapped(Vector3.One * 0.1f)}, " +
            $"{reach:0.0} m: {struck} struck");
    }

    /// <summary>
    /// Line of sight from the blast, three rays: to the target, above it and beside it. A ray
    /// that hits something short of its end (less the tolerance) is covered; the more rays
    /// are covered, the closer the result comes to BlastShelterFloor.
    /// </summary>
    private static float Cover(PhysicsDirectSpaceState3D? space, Vector3 centre, Vector3 target,
        float spread, Godot.Collections.Array<Rid> exclude, float tolerance, uint mask = BlastCoverMask)
    {
        Vector3 line = target - centre;
        // A target closer than 0.5 m, or a blast with no space to query, is treated as fully
        // exposed.
        if (space is null || line.LengthSquared() < 0.25f) return 1f;
        Vector3 side = line.Cross(Vector3.Up);
        // When the line to the target is vertical the cross product is zero, so a fixed side axis
        // is used instead.
        side = side.LengthSquared() > 0.001f ? side.Normalized() : Vector3.Right;
        int clear = 0;
        for (int i = 0; i < 3; i++)
        {
            Vector3 end = i switch
            {
                0 => target,
                1 => target + Vector3.Up * spread * 0.6f,
                _ => target + side * spread * 0.5f,
            };
            PhysicsRayQueryParameters3D query = PhysicsRayQueryParameters3D.Create(centre, end, mask, exclude);
            Godot.Collections.Dictionary result = space.IntersectRay(query);
            // A hit that lands within tolerance of the ray's end counts as reaching the target.
            // This is why a piece's own collider does not shelter it.
            if (result.Count == 0 || centre.DistanceTo((Vector3)result["position"]) >=
                centre.DistanceTo(end) - tolerance) clear++;
        }
        // With one of three rays clear the result is Lerp(0.2, 1, 1/3) ≈ 0.47. With none clear it
        // is 0.2, so full cover still lets a fifth through.
        return Mathf.Lerp(BlastShelterFloor, 1f, clear / 3f);
    }

    /// <summary>The point on a tree's trunk nearest the blast's height, clamped to the
    /// lower part of the trunk.</summary>
    private static Vector3 NearestOnTrunk(TreePlacement tree, Vector3 from)
    {
        float height = Mathf.Max(1f, tree.Height * 0.8f);
        // The 0.3 m minimum keeps the point above the roots. The maximum of 80% of the height
        // keeps it on the trunk, not in the crown.
        float along = Mathf.Clamp(from.Y - tree.Position.Y, 0.3f, height);
        return tree.Position + Vector3.Up * along;
    }

    /// <summary>Outward from the charge, and upward too: blasts throw things.</summary>
    private static Vector3 Throw(Vector3 centre, Vector3 at, float speed)
    {
        Vector3 away = at - centre;
        // A target below the charge is thrown level and upward rather than down into the ground.
        away.Y = Mathf.Max(away.Y, 0f);
        // If the target sits on the charge there is no direction, so the throw is straight up.
        away = away.LengthSquared() > RustPerDay ? away.Normalized() : Vector3.Up;
        return (away + Vector3.Up * 0.45f).Normalized() * speed;
    }

    /// <summary>An uncontrolled vehicle is taken over by this machine; the blast is applied
    /// where the body is simulated — locally, or by an RPC to its current controller.</summary>
    private void BlastVehicle(Vehicle vehicle, Vector3 impulse, Vector3 point)
    {
        // Nobody simulates an uncontrolled body, so this machine claims it first. Otherwise the
        // impulse would have no peer to go to.
        if (vehicle.ControllerPeer == 0) SetControllerEverywhere(vehicle, _net.LocalPeerId);
        if (vehicle.ControllerPeer == _net.LocalPeerId)
        {
            vehicle.ApplyBlast(impulse, point);
            return;
        }
        RpcId(vehicle.ControllerPeer, MethodName.BlastVehicleRemote, vehicle.VehicleId,
            impulse, point);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void BlastVehicleRemote(long id, Vector3 impulse, Vector3 point)
    {
        // Only the host may push a blast onto the controller's body.
        if (FromHost() && _bodies.TryGetValue(id, out Vehicle vehicle))
            vehicle.ApplyBlast(impulse, point);
    }

    // ------------------------------------------------------------------
    // Striking someone
    // ------------------------------------------------------------------

    /// <summary>A vehicle hitting a player: resolved on the server, submitted by a client.</summary>
    internal void RequestStrikePlayer(Vehicle vehicle, PlayerController victim,
        float damage, Vector3 shove)
    {
        long peer = victim.GetMultiplayerAuthority();
        if (IsAuthority) ServerStrikePlayer(vehicle, peer, damage, shove);
        else RpcId(1, MethodName.SubmitStrikePlayer,
            vehicle.VehicleId, peer, damage, shove);
    }

    private void ServerStrikePlayer(Vehicle vehicle, long peer, float damage, Vector3 shove)
    {
        // Non-finite or non-positive input from a client is dropped before any clamping, because
        // Min and LimitLength do not make a NaN finite.
        if (!float.IsFinite(damage) || damage <= 0f || !shove.IsFinite()) return;
        PlayerController? victim = PlayerOf(peer);
        if (victim is null || victim.IsDead ||
            victim.GlobalPosition.DistanceTo(vehicle.HullMiddle) > 12f) return;
        damage = Mathf.Min(damage, MaxStrikeDamage);
        shove = shove.LimitLength(18f);
        Vector3 at = vehicle.HullMiddle;
        Rpc(MethodName.StruckPlayer, peer, at, damage, shove, "Vehicle");
        StruckPlayer(peer, at, damage, shove, "Vehicle");
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitStrikePlayer(long vehicleId, long peer, float damage, Vector3 shove)
    {
        // Only the peer currently simulating the vehicle may report its strikes. The server then
        // clamps the damage and shove and checks the victim is within 12 m of the hull.
        if (!IsAuthority || !_bodies.TryGetValue(vehicleId, out Vehicle vehicle) ||
            vehicle.ControllerPeer != Multiplayer.GetRemoteSenderId()) return;
        ServerStrikePlayer(vehicle, peer, damage, shove);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void StruckPlayer(long peerId, Vector3 centre, float damage, Vector3 shove, string source)
    {
        // Only a local call, where the sender is 0, or a call from the host may apply a hit.
        // Without this check any peer could damage any other.
        if ((Multiplayer.GetRemoteSenderId() != 0 && !FromHost())) return;
        if (peerId != _net.LocalPeerId) return;
        PlayerController? mine = Session.LocalClient?.Body;
        if (mine is not null)
        {
            // The hit is recorded on the side facing the source; at the exact centre there
            // is no direction.
            Vector3 at = mine.GlobalPosition + Vector3.Up * 1.2f;
            Vector3 dir = (centre - at).LengthSquared() > RustPerDay ? (centre - at).Normalized()
                : Vector3.Zero;
            Session.LocalClient!.Vitals?.RecordHit(at + dir * 0.3f, shove);
        }
        Session.LocalClient?.Vitals?.TakeHit(damage,
            source == "Vehicle" ? "Vehicle" : "Explosion");
        Session.LocalClient?.Body?.ApplyKnockback(shove);
        string kind = source == "Vehicle" ? "hit by a vehicle" : "caught in a blast";
        GD.Print($"[vehicles] {kind} for {damage:0}");
    }

    public bool IsAuthority => Session.IsAuthority;
    public required GameSession Session { get; init; }

    public Node3D? Target { get; set; }

    public IReadOnlySet<long> DestroyedWrecks => _destroyed;
    public int TotalCount => _records.Count;
    public IEnumerable<Vehicle> Vehicles => _bodies.Values;

    public int ActiveCount => _bodies.Count;
    public int Count => _records.Count;

    /// <summary>Every record, streamed or not — the map reads this.</summary>
    public IEnumerable<VehicleRecord> AllRecords => _records.Values;

    /// <summary>Where a record is right now: its body's pose if one's spawned, else its own.</summary>
    public Vector3 PositionOf(VehicleRecord record) =>
        _bodies.TryGetValue(record.Id, out Vehicle body) && GodotObject.IsInstanceValid(body)
            ? (body.IsInsideTree() ? body.GlobalPosition : body.Position) : record.Position;

    /// <summary>The streamed-in body for this id, or null — never spawns one.</summary>
    public Vehicle? FindActive(long id) => _bodies.GetValueOrDefault(id);

    /// <summary>The streamed-in body for this id, spawning one from its record if needed.</summary>
    public Vehicle? Find(long id)
    {
        if (_bodies.TryGetValue(id, out Vehicle body)) return body;
        if (_records.TryGetValue(id, out VehicleRecord record))
        {
            SpawnLocal(record);
            return _bodies.GetValueOrDefault(id);
        }
        return null;
    }

    /// <summary>The vehicle whose hull is nearest, out to reach.</summary>
    public Vehicle? Nearest(Vector3 from, float reach)
    {
        Vehicle? best = null;
        float bestSquared = reach * reach;
        foreach (Vehicle vehicle in _bodies.Values)
        {
            if (!GodotObject.IsInstanceValid(vehicle)) continue;
            Vector3 at = vehicle.IsInsideTree() ? vehicle.GlobalPosition : vehicle.Position;
            // Measured to a point a metre up the vehicle's own up axis.
            Vector3 axisY = vehicle.IsInsideTree() ? vehicle.GlobalBasis.Y : vehicle.Basis.Y;
            float distance = from.DistanceSquaredTo(at + axisY * 1f);
            // Uses <=, so a vehicle exactly at the edge of reach still counts.
            if (distance <= bestSquared) { bestSquared = distance; best = vehicle; }
        }
        // Bodies already spawned take priority. Only when none is in reach are unspawned records
        // searched.
        if (best is not null) return best;
        foreach (VehicleRecord record in _records.Values)
        {
            if (_bodies.ContainsKey(record.Id)) continue;
            float distance = from.DistanceSquaredTo(record.Position + Vector3.Up * 1f);
            if (distance > bestSquared) continue;
            bestSquared = distance;
            // Each nearer record found is spawned at once, so a single call may spawn several
            // bodies, with only the last one returned.
            SpawnLocal(record);
            best = _bodies.GetValueOrDefault(record.Id);
        }
        return best;
    }

    // ------------------------------------------------------------------
    // Lifecycle and saving
    // ------------------------------------------------------------------

    public override void _Ready()
    {
        Current = this;
        _net = NetworkService.Instance;
        _net.PeerLeft += OnPeerLeft;
    }

    public override void _ExitTree()
    {
        _net.PeerLeft -= OnPeerLeft;
        Save();
        if (Current == this) Current = null;
    }

    public override void _Notification(int what)
    {
        // Saves on window close as well, because exiting the tree may not run when the window is
        // shut.
        if (what == NotificationWMCloseRequest) Save();
    }

    public void Save()
    {
        if (_store is null) return;
        // Records of moving bodies would otherwise be saved with their stale spawn pose.
        CaptureActivePoses();
        _store.Capture(_records.Values, _destroyed);
        _store.Save();
    }

    /// <summary>Copies each spawned body's pose back into its record.</summary>
    private void CaptureActivePoses()
    {
        foreach (Vehicle body in _bodies.Values)
        {
            if (!GodotObject.IsInstanceValid(body)) continue;
            if (body.IsInsideTree())
            {
                body.Record.Position = body.GlobalPosition;
                body.Record.Rotation = body.GlobalBasis.Orthonormalized().GetRotationQuaternion();
            }
            else
            {
                body.Record.Position = body.Position;
                body.Record.Rotation = body.Basis.Orthonormalized().GetRotationQuaternion();
            }
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        if (Session.Runtime is null || Session.State != GameSession.SessionState.Running) return;
        // The load runs on the first running physics frame, not in _Ready, because the session's
        // world and seed are only known once the game is running.
        if (!_started && IsAuthority) Begin();
        // A headless server with no players and no bodies skips all work.
        if (LaunchOptions.Headless && Session.Bodies.Count == 0 && _bodies.Count == 0) return;
        if (IsAuthority)
        {
            _scanIn -= delta;
            if (_scanIn <= 0)
            {
                _scanIn = ScanInterval;
                ScanForWrecks();
                EvictDeadRiders();
            }
            _saveIn -= delta;
            if (_saveIn <= 0)
            {
                _saveIn = AutosaveInterval;
                // Weathering runs just before the save so the saved record includes it. A record
                // is weathered at most once per WeatherStep.
                WeatherAll(Catchup.Now, WeatherStep);
                Save();
            }
        }
        _streamIn -= delta;
        if (_streamIn <= 0)
        {
            _streamIn = StreamInterval;
            UpdateStreaming();
        }
    }

    /// <summary>Loads the saved vehicles for this world, once, on the server.</summary>
    private void Begin()
    {
        _started = true;
        _store = VehicleStore.LoadFrom(UserPaths.World(Session.WorldPresetId, Session.WorldSeed));
        // Destroyed ids are loaded first so destroyed records are never restored.
        foreach (long id in _store.Destroyed) _destroyed.Add(id);
        int lostSlot = 0;
        foreach (VehicleRecord record in _store.Records)
        {
            if (_destroyed.Contains(record.Id)) continue;
            // Placed vehicles carry a flag bit; their counter resumes past the highest saved.
            if ((record.Id & 0x4000_0000_0000_0000L) != 0)
                _nextPlaced = Math.Max(_nextPlaced, (record.Id & 0xFFFF_FFFFL) + 1);
            // Each lost non-seeded record takes its own slot, 8 m apart along X, so recovered
            // vehicles do not stack.
            if (IsLostPose(record)) RecoverLostPose(record, lostSlot++);
            SettleIfAirborne(record);
            _records[record.Id] = record;
        }
        if (_store.Records.Count > 0)
            GD.Print($"[vehicles] restored {_store.Records.Count} vehicle(s)");
        UpdateStreaming();
    }

    /// <summary>A record saved at the origin with no rotation has lost its pose.</summary>
    internal static bool IsLostPose(VehicleRecord record) =>
        record.Position == Vector3.Zero && record.Rotation == Quaternion.Identity;

    /// <summary>Puts a lost record back on its crash site if it is a seeded wreck, else sets
    /// it down in a row of slots along the X axis.</summary>
    private void RecoverLostPose(VehicleRecord record, int slot)
    {
        WorldRuntime? world = Session.Runtime;
        if (world is null) return;
        if (record.Seeded && SeededSite(world, record.Id) is WreckPlacement site)
        {
            (record.Position, record.Rotation) =
                RestingPose(record.Spec, site.Position, site.Yaw, record.IsRepaired);
            GD.Print($"[vehicles] {record.Id} was saved at the origin; back on its crash site at {record.Position}");
            return;
        }
        Vector3 spot = new Vector3(slot * 8f, 0f, 0f);
        spot.Y = world.HeightAt(spot.X, spot.Z);
        (record.Position, record.Rotation) = RestingPose(record.Spec, spot, 0f, record.IsRepaired);
        GD.Print($"[vehicles] {record.Id} ({record.SpecId}) was saved at the origin; its spot is lost, set down at {record.Position}");
    }

    private static WreckPlacement? SeededSite(WorldRuntime world, long id)
    {
        (float x, float z) = WreckSites.CentreOf(id);
        List<WreckPlacement> sites = new List<WreckPlacement>();
        WreckSites.Near(world.Field, x, z, WreckSites.SiteReach(id), world.HeightAt, sites);
        foreach (WreckPlacement site in sites)
            if (site.Id == id) return site;
        return null;
    }

    // ------------------------------------------------------------------
    // Weathering
    // ------------------------------------------------------------------

    /// <summary>Fuel and health after standing for some days: the fuel seeps away
    /// exponentially, the health rusts down to RustFloor (one already below it stays).</summary>
    public static (float Fuel, float Health) Weathered(float fuel, float health, double days)
    {
        if (days <= 0) return (fuel, health);
        float weatheredFuel = fuel * (float)Math.Exp(-days / FuelLifeDays);
        // For example, 30 days from health 0.8 gives max(0.5, 0.8 - 0.3) = 0.5, while fuel keeps
        // exp(-0.75) ≈ 47%. Health already at or below 0.5 does not change.
        float weatheredHealth = health > RustFloor
            ? Mathf.Max(RustFloor, health - RustPerDay * (float)days)
            : health;
        return (weatheredFuel, weatheredHealth);
    }

    /// <summary>Weathers every record due a step; one in use only has its clock moved on.</summary>
    private void WeatherAll(double now, double minStep)
    {
        foreach (VehicleRecord record in _records.Values)
        {
            bool hasBody = _bodies.TryGetValue(record.Id, out Vehicle body) &&
                GodotObject.IsInstanceValid(body);
            // A vehicle in use is not weathered. Its clock is reset so the time spent in use is
            // never counted later.
            if (hasBody && IsVehicleInUse(body))
                record.Since = now;
            else if (double.IsNaN(record.Since) || !(Catchup.Elapsed(record.Since, now) < minStep))
                Weather(record, now, hasBody);
        }
    }

    private void Weather(VehicleRecord record, double now, bool hasBody)
    {
        // A record with no clock yet only gets stamped, so its first step starts now rather than
        // at some unknown past time.
        if (double.IsNaN(record.Since))
        {
            record.Since = now;
            return;
        }
        double since = record.Since;
        // The clock is advanced before the anchor check, so anchored time is used up and never
        // weathered later.
        record.Since = Catchup.Advance(since, now);
        if (Anchors.Covers(record.Position)) return;
        double days = Catchup.Elapsed(since, now) / 86400d;
        (float fuel, float health) = Weathered(record.Fuel, record.Health, days);
        // Small drift is ignored so that records are not broadcast on every pass.
        bool changed = record.Fuel - fuel > 0.5f || record.Health - health > 0.005f;
        float seeped = record.Fuel - fuel;
        record.Fuel = fuel;
        record.Health = health;
        if (seeped >= 5f)
            Homecoming.Note(record.Position, $"The {record.Spec.Name}'s tank seeped {seeped:0} L",
                now, true, null);
        // An unwatched, partly repaired vehicle may lose its last stage to scavengers.
        if (!hasBody && record.Stage > 0)
        {
            WorldRuntime? world = Session.Runtime;
            if (world is not null)
            {
                float chance = 0.04f * Scavengers.Exposure(world.Field, record.Position);
                // The two halves of the id are folded into a key. With the world seed, this gives
                // every peer and every reload the same scavenger outcome for the same interval.
                uint key = (uint)record.Id ^ (uint)(record.Id >> 32);
                double? takenOn = Scavengers.TakenOn(Session.WorldSeed, key, since, now, chance);
                if (takenOn is double takenAt)
                {
                    // The stage is read before KnockBackTo so its name can still be reported.
                    RepairStage stage = record.Spec.Stages[record.Stage - 1];
                    record.KnockBackTo(record.Stage - 1);
                    changed = true;
                    GD.Print($"[vehicles] scavengers stripped {record.Id} ({record.SpecId}) of {stage.Name}");
                    Homecoming.Note(record.Position,
                        $"Scavengers stripped the {record.Spec.Name}: {stage.Name} gone", takenAt, true, null);
                }
            }
        }
        if (changed) BroadcastRecord(record);
    }
}
