/*
 * Keeps every vehicle record alongside the bodies that are currently streamed in. Position and yaw
 * queries read a live body when one exists and fall back to the stored record otherwise, and
 * lookups can spawn a body on demand. On the authority, a wreck blast hurts players, animals,
 * built, town and furniture pieces, trees, trunks, other vehicles, drops and bushes, then starts
 * fires and digs a crater. Strikes from a moving vehicle go to the host, which checks and caps
 * them before every peer is told. The physics tick starts the authority once, scans for wrecks
 * every second, weathers and autosaves every thirty seconds, and updates streaming twice a second
 * on every peer.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Combat;
using Zalteno.Core.Bots;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Furniture;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Towns;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// Every driveable in the world.
/// The host keeps every record and streams bodies around it, and a
/// driver owns the simulation of the body they are in.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1001",
    Justification = "Static instance handle: Godot node disposed by engine only.")]
public sealed partial class VehicleField : Node
{
    /// <summary>
    /// ServerDestroy passes these to ServerBlast, so a wreck blast reaches BlastReach * 0.7 = 6.3
    /// m.
    /// </summary>
    public const float WreckBlastSize = 0.7f;
    public const float WreckBlastStrength = 0.45f;
    public const float BlastReach = 9f;
    /// <summary>
    /// Base damages for each kind of target, multiplied by the blast strength and the distance
    /// falloff.
    /// </summary>
    private const float BlastPlayerDamage = 140f;
    private const float BlastAnimalDamage = 160f;
    private const float BlastPieceDamage = 320f;
    private const float BlastVehicleDamage = 450f;
    private const float BlastTreeDamage = 260f;
    private const float BlastBushDamage = 140f;
    /// <summary>
    /// Crater shape constants read by CraterOf.
    /// </summary>
    private const float CraterRadiusBase = 1.5f;
    private const float CraterRadiusPerSize = 1.5f;
    private const float CraterDepthPerSize = 0.55f;
    private const float BlastThrow = 14f;
    private const float BlastVehicleThrow = 6f;
    private const float BlastShelterFloor = 0.2f;
    /// <summary>
    /// Collision mask for the cover rays; the tree pass passes its own mask instead.
    /// </summary>
    private const uint BlastCoverMask = 10945u;
    /// <summary>
    /// ServerStrikePlayer clamps a single strike's damage to this.
    /// </summary>
    private const float MaxStrikeDamage = 400f;
    private const float MaxDamagePerRequest = 2000f;

    public const string NodeName = "Vehicles";
    public const float SnapshotRate = 30f;
    public const double InterpolationDelay = 0.1;
    public const float BoardReach = 3.2f;
    public const float WorkReach = 6.5f;
    public const float ShoveReach = 5f;
    public const float WreckStreamRadius = 900f;
    public const float StreamInRadius = 180f;
    public const float StreamOutRadius = 220f;
    /// <summary>
    /// Countdowns in _PhysicsProcess are reset to these intervals when they expire.
    /// </summary>
    private const double AutosaveInterval = 30.0;
    private const double ScanInterval = 1.0;
    private const double StreamInterval = 0.5;
    public const float PatchAmount = 0.25f;

    public const float FuelLifeDays = 40f;
    public const float RustPerDay = 0.01f;
    public const float RustFloor = 0.5f;
    /// <summary>
    /// Passed to WeatherAll as its step, one hour in seconds, before each autosave.
    /// </summary>
    private const double WeatherStep = 3600.0;
    public const double WreckRespawnDays = 2.0;
    public const double WreckedDecayDays = 5.0;
    private const float AirborneOnLoad = 2f;
    public const uint GroundOrFloorMask = 577u;
    public const float WreckExitSpeed = 2f;
    public const float CampWardClearance = 6f;
    private const float ReturnTolerance = 4f;
    private const float LiftPressReach = 3.5f;

    /// <summary>
    /// Save does nothing while this is null.
    /// </summary>
    private VehicleStore? _store;
    /// <summary>
    /// _PhysicsProcess calls Begin on every authority tick while this stays false.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Seconds left until the next wreck scan and rider eviction.
    /// </summary>
    private double _scanIn;
    private NetworkService _net = null!;

    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only if it still points at this node.
    /// </summary>
    public static VehicleField? Current { get; private set; }

    public required GameSession Session { get; init; }
    public bool IsAuthority => Session.IsAuthority;

    /// <summary>
    /// The node vehicles stream around -- the local player, which is
    /// where the camera is. Set by whoever owns it.
    /// </summary>
    public Node3D? Target { get; set; }

    /// <summary>Records, wrecked or not. Iterate this, never the bodies.</summary>
    public IEnumerable<VehicleRecord> AllRecords => _records.Values;
    /// <summary>
    /// Saved together with the records and _destroyedAt.
    /// </summary>
    public IReadOnlySet<long> DestroyedWrecks => _destroyed;
    public int TotalCount => _records.Count;
    public IEnumerable<Vehicle> Vehicles => _bodies.Values;
    public int ActiveCount => _bodies.Count;

    /// <summary>
    /// Same value as TotalCount.
    /// </summary>
    public int Count => _records.Count;

    // -----------------------------------------------------------------
    //  Queries
    // -----------------------------------------------------------------

    /// <summary>
    /// Where a vehicle is, whether it is streamed in or not.
    /// </summary>
    public Vector3 PositionOf(VehicleRecord record)
    {
        // A live body wins over the record; GlobalPosition is only read inside the tree, and the
        // local Position is used otherwise.
        if (_bodies.TryGetValue(record.Id, out var body) && Godot.GodotObject.IsInstanceValid(body))
            return body.IsInsideTree() ? body.GlobalPosition : body.Position;
        // The stored position, which CaptureActivePoses refreshes from live bodies before each
        // save.
        return record.Position;
    }

    public Vehicle? FindActive(long id) => _bodies.GetValueOrDefault(id);
    public VehicleRecord? FindRecord(long id) => _records.GetValueOrDefault(id);

    /// <summary>
    /// Same body-first, record-second rule as PositionOf, applied to the yaw.
    /// </summary>
    public float YawOf(VehicleRecord record)
        => _bodies.TryGetValue(record.Id, out var body) && Godot.GodotObject.IsInstanceValid(body)
            ? YawOf(body.IsInsideTree() ? body.GlobalBasis : body.Basis)
            : YawOf(record.Rotation);

    public Vehicle? Find(long id)
    {
        // An unstreamed record gets a body spawned for it, so a known id can still return a body
        // when the player is far away.
        if (_bodies.TryGetValue(id, out var vehicle)) return vehicle;
        if (!_records.TryGetValue(id, out var record)) return null;
        // The answer should not depend on how near we happen to be standing.
        SpawnLocal(record);
        return _bodies.GetValueOrDefault(id);
    }

    /// <summary>
    /// The first pass measures live bodies to a point 1 m along each body's own up axis. The second
    /// pass runs only if no body is in reach, and measures unstreamed records to 1 m straight up.
    /// For BoardReach 3.2 the limit is 10.24 squared metres.
    /// </summary>
    public Vehicle? Nearest(Vector3 from, float reach)
    {
        Vehicle? best = null;
        float bestSq = reach * reach;
        foreach (var body in _bodies.Values)
        {
            if (!Godot.GodotObject.IsInstanceValid(body)) continue;
            var pos = body.IsInsideTree() ? body.GlobalPosition : body.Position;
            var up = body.IsInsideTree() ? body.GlobalBasis.Y : body.Basis.Y;
            float sq = (float)from.DistanceSquaredTo(pos + up * 1.0f);
            if (sq > bestSq) continue;
            bestSq = sq;
            best = body;
        }
        // Any live body in reach returns here, even when an unstreamed record lies closer.
        if (best is not null) return best;

        foreach (var record in _records.Values)
        {
            if (_bodies.ContainsKey(record.Id)) continue;
            float sq = (float)from.DistanceSquaredTo(record.Position + Vector3.Up * 1.0f);
            if (sq > bestSq) continue;
            bestSq = sq;
            // Each record that improves on the best so far is spawned, so one call can stream in
            // several bodies before the nearest is found.
            SpawnLocal(record);
            best = _bodies.GetValueOrDefault(record.Id);
        }
        return best;
    }

    // -----------------------------------------------------------------
    //  Blasts
    // -----------------------------------------------------------------

    private void ServerDestroy(long id)
    {
        // While the id sits in _blasting, ServerBlast's vehicle pass skips it, and a repeat
        // ServerDestroy for the same id removes it without blasting again.
        if (IsAuthority && !_blasting.Contains(id) && _bodies.TryGetValue(id, out var vehicle) && vehicle.IsInsideTree())
        {
            _blasting.Add(id);
            try
            {
                ServerBlast(vehicle, vehicle.HullMiddle, WreckBlastSize, WreckBlastStrength);
            }
            finally
            {
                _blasting.Remove(id);
            }
        }
        // Removal runs even when no blast happened: not the authority, no streamed body, the body
        // is out of the tree, or a blast is already running for it.
        ServerRemove(id);
    }

    /// <summary>
    /// Radius grows with size and shrinks as the blast rises above ground. For size 0.7 at height
    /// 0: radius 2.55, depth 0.385. At height 1: reach 0.51, radius 2.05, depth 0.196. From about
    /// 2.04 m up, both come out as zero.
    /// </summary>
    public static (float Radius, float Depth) CraterOf(float size, float height)
    {
        size = Mathf.Max(size, 0f);
        float radius = CraterRadiusBase + CraterRadiusPerSize * size;
        float reach = Mathf.Clamp(1f - Mathf.Max(height, 0f) / (radius * 0.8f), 0f, 1f);
        float depth = Mathf.Min(CraterDepthPerSize * size * reach, 0.9f);
        return (reach > 0f ? radius * Mathf.Lerp(0.6f, 1f, reach) : 0f, depth);
    }

    /// <summary>
    /// Quadratic falloff: at half the radius the result is 0.25, and at or past the radius it is 0.
    /// The radius is floored at 0.01 so the division stays finite.
    /// </summary>
    public static float BlastFalloff(float distance, float radius)
    {
        float near = Mathf.Clamp(1f - distance / Mathf.Max(radius, 0.01f), 0f, 1f);
        return near * near;
    }

    internal void ServerBlast(Vehicle source, Vector3 centre, float size, float strength = 1f)
    {
        // A non-positive or non-finite strength, or a non-finite centre, makes no blast at all.
        if (!IsAuthority || !centre.IsFinite() || !float.IsFinite(strength) || strength <= 0f) return;

        float radius = BlastReach * size;
        long sourceId = source.VehicleId;
        // With no space state, every Cover call returns 1, meaning full exposure.
        PhysicsDirectSpaceState3D? space = source.IsInsideTree() ? source.GetWorld3D().DirectSpaceState : null;
        Rid sourceRid = source.GetRid();
        int struck = 0;
        var world = WorldRuntime.Current;
        // The throw boost depends on the blast's height above the terrain, with height 0 used when
        // no world runtime exists.
        float boost = FirePhysics.ComputeGroundReflectionBoost(
            world is not null ? (float)(centre.Y - world.HeightAt((float)centre.X, (float)centre.Z)) : 0f, size);

        foreach (var child in Session.PlayersRoot.GetChildren())
        {
            // Dead players are skipped.
            if (child is not PlayerController player || player.IsDead) continue;
            var chest = player.GlobalPosition + Vector3.Up * 1.0f;
            float falloff = BlastFalloff((float)chest.DistanceTo(centre), radius);
            if (falloff <= 0.01f) continue;
            // The source vehicle and the player's own body are left out of the cover rays, so
            // neither can shelter the player.
            falloff *= Cover(space, centre, chest, 0.8f, new Godot.Collections.Array<Rid> { sourceRid, player.GetRid() }, 0f, BlastCoverMask);
            // Seated players take damage but get no fling.
            var fling = player.IsSeated ? Vector3.Zero : Throw(centre, chest, BlastThrow * strength * boost * falloff);
            long peer = player.GetMultiplayerAuthority();
            // The Rpc goes to the other peers and the direct call covers this machine.
            // StruckPlayer then acts only on the victim's own peer.
            Rpc(MethodName.StruckPlayer, peer, centre, BlastPlayerDamage * strength * falloff, fling, "Explosion");
            StruckPlayer(peer, centre, BlastPlayerDamage * strength * falloff, fling, "Explosion");
            struck++;
        }

        // Bots are told about a shock over two and a half times the blast radius.
        BotField.Current?.NoteTraumaShock(centre, radius * 2.5f, 1.15f);

        var animals = AnimalField.Current;
        if (animals is not null)
        {
            // Targets are gathered first and damaged afterwards, so ServerDamage never runs while
            // animals.Animals is being enumerated.
            _blastAnimals.Clear();
            foreach (var animal in animals.Animals)
            {
                var middle = animal.Position + Vector3.Up * animal.Species.BodyHeight * 0.5f;
                if (!animal.IsDead && middle.DistanceSquaredTo(centre) < radius * radius)
                    _blastAnimals.Add((animal.Id, middle));
            }
            foreach (var (animalId, at) in _blastAnimals)
            {
                // Unlike players, animals have no 0.01 cutoff. Anything strictly inside the radius
                // takes some damage.
                float falloff = BlastFalloff((float)at.DistanceTo(centre), radius)
                    * Cover(space, centre, at, 0.6f, new Godot.Collections.Array<Rid> { sourceRid }, 0f, BlastCoverMask);
                animals.ServerDamage(animalId, BlastAnimalDamage * strength * falloff, Quarry.None,
                    Throw(centre, at, BlastThrow * strength * falloff), default);
                struck++;
            }
        }

        var build = BuildField.Current;
        if (build is not null)
        {
            _blastPieces.Clear();
            foreach (var (pieceId, piece) in build.RecordsById)
            {
                // The prefilter is 3 m wider than the radius because a piece is then measured from
                // its raised middle, not from its base.
                if (piece.Position.DistanceSquaredTo(centre) < (radius + 3f) * (radius + 3f))
                    _blastPieces.Add((pieceId, piece));
            }
            foreach (var (pieceId, piece) in _blastPieces)
            {
                // Item ids missing from the database fall back to a unit extent and to timber.
                var extent = ItemDatabase.Has(piece.ItemId) ? ItemDatabase.Get(piece.ItemId).WorldSize : Vector3.One;
                var middle = piece.Position + Vector3.Up * extent.Y * 0.5f;
                float falloff = BlastFalloff((float)middle.DistanceTo(centre), radius);
                if (falloff <= 0.01f) continue;
                // The tolerance of half the widest footprint plus 0.3 m means a ray that meets the
                // piece's own surface before its middle does not count as blocked.
                falloff *= Cover(space, centre, middle, (float)(extent.Y * 0.5), new Godot.Collections.Array<Rid> { sourceRid },
                    (float)(Mathf.Max(extent.X, extent.Z) * 0.5 + 0.3f), BlastCoverMask);
                var material = ItemDatabase.Has(piece.ItemId) ? Breakage.OfPiece(ItemDatabase.Get(piece.ItemId)) : MaterialKind.Timber;
                build.ServerDamagePiece(pieceId, Breakage.Blast(BlastPieceDamage * strength, material) * falloff, 0L);
                struck++;
            }
        }

        var town = TownDamageField.Current;
        if (town is not null)
        {
            _blastTown.Clear();
            // PiecesWithin fills _blastTown with the id, the point and the extent of each piece.
            town.PiecesWithin(centre, radius, _blastTown);
            foreach (var (pieceId, at, extent) in _blastTown)
            {
                float falloff = BlastFalloff((float)at.DistanceTo(centre), radius)
                    * Cover(space, centre, at, 0.8f, new Godot.Collections.Array<Rid> { sourceRid }, extent + 0.3f, BlastCoverMask);
                var material = TownDamageField.TryPiece(pieceId, out _, out _, out var definition)
                    ? Breakage.OfPiece(definition)
                    : MaterialKind.Timber;
                town.ServerDamage(pieceId, Breakage.Blast(BlastPieceDamage * strength, material) * falloff, 0L);
                struck++;
            }
        }

        var furniture = FurnitureField.Current;
        if (furniture is not null)
        {
            _blastFurniture.Clear();
            furniture.PiecesWithin(centre, radius, _blastFurniture);
            foreach (var (pieceId, at, extent) in _blastFurniture)
            {
                float falloff = BlastFalloff((float)at.DistanceTo(centre), radius)
                    * Cover(space, centre, at, 0.3f, new Godot.Collections.Array<Rid> { sourceRid }, extent + 0.3f, BlastCoverMask);
                furniture.ServerDamage(pieceId, Breakage.Blast(BlastPieceDamage * strength, MaterialKind.Furniture) * falloff, 0L);
                struck++;
            }
        }

        var fell = FellField.Current;
        if (fell is not null)
        {
            // Copied before standing trees are blasted, so the trunk pass works only on trunks
            // that were already down when the blast began.
            var fallen = new List<FallingTree>(fell.Fallen);
            _blastTrees.Clear();
            fell.TreesWithin(centre, radius, _blastTrees);
            int felled = 0;
            float hardest = 0f;
            foreach (var tree in _blastTrees)
            {
                var trunkPoint = NearestOnTrunk(tree, centre);
                float falloff = BlastFalloff((float)trunkPoint.DistanceTo(centre), radius)
                    * Cover(space, centre, trunkPoint, 0.8f, new Godot.Collections.Array<Rid> { sourceRid }, 0.6f, 10817u);
                if (falloff <= 0.01f) continue;
                hardest = Mathf.Max(hardest, BlastTreeDamage * strength * falloff);
                struck++;
                if (fell.ServerBlastTree(tree, BlastTreeDamage * strength * falloff, centre))
                    felled++;
            }
            if (_blastTrees.Count > 0)
                GD.Print($"[vehicles] blast reaches {_blastTrees.Count} tree(s): {felled} felled, " + $"hardest blow {hardest:0}");

            foreach (var trunk in fallen)
            {
                if (!Godot.GodotObject.IsInstanceValid(trunk) || !trunk.IsInsideTree()) continue;
                var middle = trunk.PointAlong(0.5f);
                float falloff = BlastFalloff((float)middle.DistanceTo(centre), radius);
                if (falloff > 0.01f)
                {
                    fell.ServerBlastTrunk(trunk, BlastTreeDamage * strength * falloff);
                    struck++;
                }
            }
        }

        var nearby = new List<Vehicle>();
        foreach (var other in _bodies.Values)
        {
            // The source vehicle, any vehicle whose own blast is running, bodies out of the tree,
            // and records with Stage at or below zero are left out.
            if (other.VehicleId == sourceId || _blasting.Contains(other.VehicleId) || other.Record.Stage <= 0 || !other.IsInsideTree()) continue;
            if (other.GlobalPosition.DistanceSquaredTo(centre) < (radius + 4f) * (radius + 4f))
                nearby.Add(other);
        }
        foreach (var other in nearby)
        {
            var middle = other.HullMiddle;
            float falloff = BlastFalloff((float)middle.DistanceTo(centre), radius);
            if (falloff <= 0.01f) continue;
            falloff *= Cover(space, centre, middle, 0.8f, new Godot.Collections.Array<Rid> { sourceRid, other.GetRid() }, 0f, BlastCoverMask);
            ServerDamage(other.VehicleId, BlastVehicleDamage * strength * falloff);
            struck++;
            // The body is looked up again after ServerDamage, and the shove is applied only if it
            // is still in _bodies.
            if (_bodies.TryGetValue(other.VehicleId, out var still))
            {
                // The push point is lifted at least 0.55 m above the body's origin.
                float lift = Mathf.Max((float)(middle.Y - still.GlobalPosition.Y), 0.55f);
                var point = FirePhysics.ComputeVehicleBlastPoint(centre, middle, 1f, lift);
                // Throw gives a velocity, so multiplying by the mass turns it into an impulse.
                BlastVehicle(still, Throw(centre, middle, BlastVehicleThrow * strength * boost * falloff) * still.Mass, point);
            }
        }

        var drops = DropField.Current;
        if (drops is not null)
        {
            foreach (var item in drops.Items)
            {
                float falloff = BlastFalloff((float)item.GlobalPosition.DistanceTo(centre), radius);
                if (falloff <= 0.01f) continue;
                // Loose drops are thrown at 0.7 of the player throw and are also given a spin.
                item.ApplyCentralImpulse(Throw(centre, item.GlobalPosition, BlastThrow * strength * boost * 0.7f * falloff) * item.Mass);
                item.ApplyTorqueImpulse(FirePhysics.ComputeDropTorqueImpulse(centre, item.GlobalPosition, (float)item.Mass, falloff, strength * boost));
            }
        }

        var bushes = BushCutField.Current;
        if (bushes is not null)
            struck += bushes.ServerBlast(centre, radius, at => BlastBushDamage * strength * BlastFalloff((float)at.DistanceTo(centre), radius));

        Session.Fires?.ServerIgniteFromBlast(centre, radius, strength);

        var mining = Session.Mining;
        if (mining is not null)
        {
            var ground = WorldRuntime.Current;
            if (ground is not null)
            {
                float height = ground.HeightAt((float)centre.X, (float)centre.Z);
                var (craterRadius, depth) = CraterOf(size, (float)(centre.Y - height));
                // Strengths above 1 do not deepen the crater, and anything shallower than 2 cm is
                // skipped.
                depth *= Mathf.Min(strength, 1f);
                if (depth > 0.02f)
                    mining.ServerCrater((float)centre.X, (float)centre.Z, craterRadius, depth);
            }
        }

        GD.Print($"[vehicles] blast from {sourceId} at {centre.Snapped(Vector3.One * 0.1f)}, {radius:0.0} m at {strength:0.00} strength: {struck} struck");
    }

    /// <summary>
    /// Casts three rays, one at the target, one raised by 0.6 * spread and one shifted sideways by
    /// 0.5 * spread. A ray is blocked only when it hits closer than the aim distance minus
    /// tolerance. The result is Lerp(0.2, 1, clear / 3): 0.2, 0.47, 0.73 or 1. Targets within 0.5
    /// m, or calls without a space state, get 1.
    /// </summary>
    private static float Cover(PhysicsDirectSpaceState3D? space, Vector3 centre, Vector3 target, float spread,
        Godot.Collections.Array<Rid> exclude, float tolerance, uint mask = BlastCoverMask)
    {
        var toTarget = target - centre;
        if (space is null || toTarget.LengthSquared() < 0.25) return 1f;

        var side = toTarget.Cross(Vector3.Up);
        // The sideways direction is horizontal and at right angles to the ray. When the target is
        // straight above or below, the cross product vanishes and Right is used.
        side = side.LengthSquared() > 0.001f ? side.Normalized() : Vector3.Right;
        int clear = 0;
        for (int ray = 0; ray < 3; ray++)
        {
            var aim = ray switch
            {
                0 => target,
                1 => target + Vector3.Up * spread * 0.6f,
                _ => target + side * spread * 0.5f,
            };
            var query = PhysicsRayQueryParameters3D.Create(centre, aim, mask, exclude);
            var hit = space.IntersectRay(query);
            if (hit.Count != 0 && centre.DistanceTo(hit["position"].AsVector3()) < centre.DistanceTo(aim) - tolerance)
                continue;
            clear++;
        }
        return Mathf.Lerp(BlastShelterFloor, 1f, clear / 3f);
    }

    /// <summary>
    /// The height offset is clamped to between 0.3 m and 80% of the tree's height, with at least 1
    /// m. For a 10 m tree and a blast 12 m up, the point sits 8 m up the trunk.
    /// </summary>
    private static Vector3 NearestOnTrunk(TreePlacement tree, Vector3 from)
    {
        float trunk = Mathf.Max(1f, tree.Height * 0.8f);
        float up = (float)Mathf.Clamp(from.Y - tree.Position.Y, 0.3f, (double)trunk);
        return tree.Position + Vector3.Up * up;
    }

    /// <summary>
    /// Any downward part is dropped and 0.45 of up is added before normalizing. A level hit along X
    /// gives about (0.91, 0.41, 0) * speed. A target on the centre is thrown straight up.
    /// </summary>
    private static Vector3 Throw(Vector3 centre, Vector3 at, float speed)
    {
        var dir = at - centre;
        dir.Y = Mathf.Max(dir.Y, 0.0f);
        dir = dir.LengthSquared() > 0.01f ? dir.Normalized() : Vector3.Up;
        return (dir + Vector3.Up * 0.45f).Normalized() * speed;
    }

    /// <summary>
    /// An uncontrolled vehicle is first handed to this peer so the impulse lands on whoever
    /// simulates the body. Otherwise the impulse is sent to the controller.
    /// </summary>
    private void BlastVehicle(Vehicle vehicle, Vector3 impulse, Vector3 point)
    {
        if (vehicle.ControllerPeer == 0L)
            SetControllerEverywhere(vehicle, _net.LocalPeerId);
        if (vehicle.ControllerPeer == _net.LocalPeerId)
        {
            vehicle.ApplyBlast(impulse, point);
            return;
        }
        RpcId(vehicle.ControllerPeer, MethodName.BlastVehicleRemote, vehicle.VehicleId, impulse, point);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void BlastVehicleRemote(long id, Vector3 impulse, Vector3 point)
    {
        // Only blasts sent by the host are applied.
        if (FromHost() && _bodies.TryGetValue(id, out var vehicle))
            vehicle.ApplyBlast(impulse, point);
    }

    // -----------------------------------------------------------------
    //  Strikes
    // -----------------------------------------------------------------

    internal void RequestStrikePlayer(Vehicle vehicle, PlayerController victim, float damage, Vector3 shove)
    {
        // The host applies the strike directly. A client sends it to peer 1 with the victim's
        // authority peer.
        long peer = victim.GetMultiplayerAuthority();
        if (IsAuthority)
        {
            ServerStrikePlayer(vehicle, peer, damage, shove);
            return;
        }
        RpcId(1L, MethodName.SubmitStrikePlayer, vehicle.VehicleId, peer, damage, shove);
    }

    private void ServerStrikePlayer(Vehicle vehicle, long peer, float damage, Vector3 shove)
    {
        // Rejects non-finite or non-positive damage and any victim more than 12 m from the hull.
        // It then caps damage at 400 and the shove length at 18.
        if (!float.IsFinite(damage) || damage <= 0f || !shove.IsFinite()) return;
        var victim = PlayerOf(peer);
        if (victim is null || victim.IsDead || victim.GlobalPosition.DistanceTo(vehicle.HullMiddle) > 12.0) return;

        damage = Mathf.Min(damage, MaxStrikeDamage);
        shove = shove.LimitLength(18.0f);
        var from = vehicle.HullMiddle;
        Rpc(MethodName.StruckPlayer, peer, from, damage, shove, "Vehicle");
        StruckPlayer(peer, from, damage, shove, "Vehicle");
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SubmitStrikePlayer(long vehicleId, long peer, float damage, Vector3 shove)
    {
        // Accepted only from the peer that currently controls the vehicle.
        if (IsAuthority && _bodies.TryGetValue(vehicleId, out var vehicle) && vehicle.ControllerPeer == Multiplayer.GetRemoteSenderId())
            ServerStrikePlayer(vehicle, peer, damage, shove);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void StruckPlayer(long peerId, Vector3 centre, float damage, Vector3 shove, string source)
    {
        // Accepts direct local calls, where the sender id is 0, or calls from the host. It acts
        // only on the victim's own machine.
        if ((Multiplayer.GetRemoteSenderId() != 0 && !FromHost()) || peerId != _net.LocalPeerId) return;

        var body = Session.LocalClient?.Body;
        if (body is not null)
        {
            var chest = body.GlobalPosition + Vector3.Up * 1.2f;
            var toward = centre - chest;
            // The hit is recorded 0.3 m from the chest toward the source, with no direction when
            // the two coincide.
            var dir = toward.LengthSquared() > 0.01f ? toward.Normalized() : Vector3.Zero;
            Session.LocalClient!.Vitals?.RecordHit(chest + dir * 0.3f, shove);
        }
        // Any source other than "Vehicle" is reported as an explosion.
        Session.LocalClient?.Vitals?.TakeHit(damage, source == "Vehicle" ? "Vehicle" : "Explosion", null);
        Session.LocalClient?.Body?.ApplyKnockback(shove);
        GD.Print($"[vehicles] {(source == "Vehicle" ? "hit by a vehicle" : "caught in a blast")} for {damage:0}");
    }

    // -----------------------------------------------------------------
    //  Life
    // -----------------------------------------------------------------

    public override void _Ready()
    {
        Current = this;
        _net = NetworkService.Instance;
        _net.PeerLeft += OnPeerLeft;
    }

    public override void _ExitTree()
    {
        _net.PeerLeft -= OnPeerLeft;
        // Saving on leaving the tree keeps the latest poses and the destroyed set.
        Save();
        if (Current == this) Current = null;
    }

    public override void _Notification(int what)
    {
        // A window close request also saves, before the tree is torn down.
        if (what == NotificationWMCloseRequest) Save();
    }

    public void Save()
    {
        if (_store is null) return;
        // Live bodies write their poses back into their records before the store captures them.
        CaptureActivePoses();
        _store.Capture(_records.Values, _destroyed, _destroyedAt);
        _store.Save();
    }

    private void CaptureActivePoses()
    {
        foreach (var body in _bodies.Values)
            if (Godot.GodotObject.IsInstanceValid(body))
            {
                if (body.IsInsideTree())
                {
                    body.Record.Position = body.GlobalPosition;
                    // Orthonormalized removes scale and skew from the basis before the rotation is
                    // taken.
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
        // Nothing runs until the session has a runtime and is in the Running state.
        if (Session.Runtime is null || Session.State != GameSession.SessionState.Running) return;
        // Only the authority calls Begin here.
        if (!_started && IsAuthority) Begin();
        // A headless instance with no session bodies and no vehicle bodies skips the rest of the
        // tick.
        if (LaunchOptions.Headless && Session.Bodies.Count == 0 && _bodies.Count == 0) return;

        if (IsAuthority)
        {
            _scanIn -= delta;
            if (_scanIn <= 0.0)
            {
                _scanIn = ScanInterval;
                ScanForWrecks();
                EvictDeadRiders();
            }
            _saveIn -= delta;
            if (_saveIn <= 0.0)
            {
                _saveIn = AutosaveInterval;
                // Weathering catches up, in one-hour steps, before each autosave.
                WeatherAll(Catchup.Now, WeatherStep);
                // Only this periodic save runs inside the BackgroundWrites scope. Saves on exit or
                // close are not wrapped.
                using (SafeFile.BackgroundWrites())
                {
                    Save();
                }
            }
        }

        // Streaming runs on every peer, not only the authority.
        _streamIn -= delta;
        if (_streamIn <= 0.0)
        {
            _streamIn = StreamInterval;
            UpdateStreaming();
        }
    }
}
