/*
 * Works out where vehicles come to rest and keeps their records and bodies in step between host
 * and clients. Resting poses come from vertical ray probes against ground and floors, with the
 * analytic terrain height as the fallback, or from the water level for floating classes. Host-side
 * operations (placing, dropping, fixing, wrecking, removing, seating on return, peer departure)
 * change the records and broadcast them by RPC. Client requests go to peer 1 instead. Streaming
 * creates and frees bodies by distance to the player foci, while records persist in `_records` and
 * removed ids stay in `_destroyed`.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Persistence;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// The vehicle field: replicates every vehicle and owns the rules. The host spawns, seats, parks
/// and removes vehicles; a client sends the same requests to the host. Bodies are streamed in and
/// out around the players, while the records stay.
/// </summary>
public sealed partial class VehicleField : Node
{
    void SettleIfAirborne(VehicleRecord record)
    {
        // Re-poses a record saved well above whatever is beneath it; e.g. saved at Y 30 over a
        // pose at 12 drops 18 m and is set down, while 11.5 over 10 (1.5 m) or any pose above the
        // saved point is left alone.
        Vector3 roughPosition = record.Position;
        var (pose, rotation) = RestingPose(
            record.Spec, roughPosition, YawOf(record.Rotation), record.IsRepaired);
        float dropped = roughPosition.Y - pose.Y;
        if (dropped < 2f) return;
        record.Position = pose;
        record.Rotation = rotation;
        GD.Print($"[vehicles] {record.Id} was saved {dropped:0} m up; set down on the ground/floor");
    }

    /// <summary>Heading only — pitch and roll are left out.</summary>
    public static float YawOf(Quaternion rotation)
    {
        // The basis Z column is the heading; when it points almost straight up or down its
        // horizontal part falls under the threshold and the yaw is 0 rather than an unstable
        // atan2.
        Vector3 forward = new Basis(rotation.Normalized()).Z;
        return new Vector2(forward.X, forward.Z).LengthSquared() > RustPerDay ? Mathf.Atan2(forward.X, forward.Z) : 0f;
    }

    /// <summary>
    /// Where the ground or a floor puts a chassis over <paramref name="at"/>, and which way up, for the
    /// heading <paramref name="yaw"/>. Four probes around the point, two along the heading and two
    /// across it, lean the chassis along the slope when they agree with the centre one.
    /// </summary>
    public (Vector3 position, Quaternion rotation) GroundOrFloorPose(
        Vector3 at, float yaw, PhysicsDirectSpaceState3D space = null)
    {
        // Without a given space, uses this node's viewport world, else the scene tree root's
        // world; the field comes from the session runtime, else the current one.
        space ??= (GetViewport()?.GetWorld3D() ?? GetTree()?.Root?.World3D)?.DirectSpaceState;
        WorldRuntime world = Session.Runtime ?? WorldRuntime.Current;
        return ComputeGroundOrFloorPose(at, yaw, space, world);
    }

    /// <summary>The resting-pose seam as a pure function: pass the physics space and the field.</summary>
    public static (Vector3 position, Quaternion rotation) ComputeGroundOrFloorPose(
        Vector3 at, float yaw, PhysicsDirectSpaceState3D space = null, WorldRuntime world = null)
    {
        // Callers without a node get the main loop's root world and the current runtime, so the
        // function works outside the scene graph.
        space ??= (Engine.GetMainLoop() as SceneTree)?.Root?.World3D?.DirectSpaceState;
        world ??= WorldRuntime.Current;

        // The centre probe fixes the base height and normal; the four side probes are then pinned
        // to this height so they share one reference.
        ProbeSurface(space, world, at, at.Y, out Vector3 here, out Vector3 normal);
        float pooled = here.Y;

        // Bow and stern probes sit 1.5 m along the heading, the two side probes 0.85 m across it.
        var heading = new Basis(Vector3.Up, yaw);
        Vector3 forward = -heading.Z;
        Vector3 side = heading.X;
        Vector3 bow = new(at.X + forward.X * 1.5f, pooled, at.Z + forward.Z * 1.5f);
        Vector3 bowMate = new(at.X - forward.X * 1.5f, pooled, at.Z - forward.Z * 1.5f);
        Vector3 port = new(at.X - side.X * 0.85f, pooled, at.Z - side.Z * 0.85f);
        Vector3 flank = new(at.X + side.X * 0.85f, pooled, at.Z + side.Z * 0.85f);

        // Single `&` runs both probes so both hit points are assigned; only then does `&&` check
        // each lies within 2 m of the centre height.
        bool head = ProbeSurface(space, world, bow, pooled, out Vector3 bowHit, out _)
            & ProbeSurface(space, world, bowMate, pooled, out Vector3 mateHit, out _)
            && Mathf.Abs(bowHit.Y - pooled) < 2f && Mathf.Abs(mateHit.Y - pooled) < 2f;
        // The across-pair uses a tighter 1.5 m tolerance than the along-pair.
        bool beam = ProbeSurface(space, world, port, pooled, out Vector3 portHit, out _)
            & ProbeSurface(space, world, flank, pooled, out Vector3 flankHit, out _)
            && Mathf.Abs(portHit.Y - pooled) < 1.5f && Mathf.Abs(flankHit.Y - pooled) < 1.5f;

        if (head && beam)
        {
            Vector3 bowLine = (bowHit - mateHit).Normalized();
            Vector3 sideLine = (flankHit - portHit).Normalized();
            // With both pairs agreeing, side line crossed with bow line gives an upward normal on
            // level ground (heading X × -Z = +Y), tilted by the slope.
            Vector3 fromTerrain = sideLine.Cross(bowLine).Normalized();
            // Normals with Y below 0.35 are too steep and keep the centre probe's normal.
            if (fromTerrain.Y >= 0.35f)
            {
                normal = fromTerrain;
                float meanly = (bowHit.Y + mateHit.Y + portHit.Y + flankHit.Y) * PatchAmount;
                // The mean of the four probe heights only lifts the chassis when it is within 0.5
                // m of the centre height; it never lowers it.
                if (Mathf.Abs(meanly - pooled) < 0.5f) pooled = Mathf.Max(pooled, meanly);
            }
        }
        else if (head)
        {
            // Only the along-heading pair agreed, so the normal is rebuilt from that axis alone
            // and taken only if its Y reaches 0.35.
            Vector3 fromHeadingAxis = (bowHit - mateHit).Normalized();
            Vector3 acrossIt = normal.Cross(fromHeadingAxis).Normalized();
            Vector3 fromHead = acrossIt.Cross(fromHeadingAxis).Normalized();
            if (fromHead.Y >= 0.35f) normal = fromHead;
        }

        Vector3 fore = new Basis(Vector3.Up, yaw).Z;
        Vector3 along = fore - normal * fore.Dot(normal);   // the heading, made level with the ground
        // If the heading is nearly parallel to the normal, the side axis is projected instead, and
        // as a last resort the world back axis.
        if (along.LengthSquared() < 1e-3f)
        {
            Vector3 beamLine = new Basis(Vector3.Up, yaw).X;
            along = beamLine - normal * beamLine.Dot(normal);
            if (along.LengthSquared() < 1e-3f) along = Vector3.Back;
        }
        Vector3 forward2 = along.Normalized();
        // Rebuilds an orthonormal frame: across = normal × forward, then the up column recomputed
        // as forward × across, so the basis columns are mutually perpendicular.
        Vector3 across = normal.Cross(forward2).Normalized();
        Vector3 trueNormal = forward2.Cross(across).Normalized();

        var basis = new Basis(across, trueNormal, forward2);
        // Sets the chassis 0.05 m above the surface found; x and z stay those asked for.
        return (new Vector3(at.X, pooled + 0.05f, at.Z), basis.GetRotationQuaternion());
    }

    /// <summary>
    /// One vertical probe, answering with the point struck and the way it faces. Falls back to the
    /// analytic terrain where the ray finds nothing to stand on.
    /// </summary>
    static bool ProbeSurface(PhysicsDirectSpaceState3D space, WorldRuntime world, Vector3 pos, float referenceY, out Vector3 hitPoint, out Vector3 hitNormal)
    {
        // Without a field the caller's reference height stands in for the ground.
        float ground = world?.HeightAt(pos.X, pos.Z) ?? referenceY;
        // Above a floor (more than 1.5 m over the terrain) the ray starts just 1.8 m above the
        // point so a roof overhead is not hit; otherwise it starts at least 3 m above the terrain.
        // E.g. point 10, ground 2: from 11.8 to -5; point 2, ground 2: from 5 to -13.
        float from = pos.Y > ground + 1.5f ? pos.Y + 1.8f : Mathf.Max(pos.Y + 2.5f, ground + 3f);
        // The ray ends at least 15 m below the point and 5 m below the terrain.
        float to = Mathf.Min(pos.Y - 15f, ground - 5f);
        if (space != null)
        {
            var query = PhysicsRayQueryParameters3D.Create(
                new Vector3(pos.X, from, pos.Z), new Vector3(pos.X, to, pos.Z), GroundOrFloorMask);
            Godot.Collections.Dictionary hit = space.IntersectRay(query);
            if (hit.Count > 0)
            {
                var contactNormal = ((Vector3)hit[Interned.Key("normal")]).Normalized();
                // Too steep to stand on: the analytic surface is what is underfoot.
                if (contactNormal.Y >= 0.35f)
                {
                    hitPoint = (Vector3)hit[Interned.Key("position")];
                    hitNormal = contactNormal;
                    return true;
                }
            }
        }
        // No usable ray hit: the analytic terrain height and its finite-difference normal are
        // used, and this still counts as a hit.
        if (world != null)
        {
            float analytic = world.HeightAt(pos.X, pos.Z);
            hitPoint = new Vector3(pos.X, analytic, pos.Z);
            hitNormal = AnalyticTerrainNormal(world, pos.X, pos.Z);
            return true;
        }
        // Only with neither a physics space hit nor a field does the probe report false, returning
        // the reference height with a straight-up normal.
        hitPoint = new Vector3(pos.X, referenceY, pos.Z);
        hitNormal = Vector3.Up;
        return false;
    }

    /// <summary>The analytic terrain's normal by finite differences, <paramref name="span"/> either side in x and z.</summary>
    static Vector3 AnalyticTerrainNormal(WorldRuntime world, float x, float z, float span = 2f)
    {
        // Central differences over 2·span; e.g. a slope rising 1 m per metre in x with span 2
        // gives dhdx 4 and the normal (-4, 4, 0), tilted 45°.
        float dhdx = world.HeightAt(x + span, z) - world.HeightAt(x - span, z);
        float dhdz = world.HeightAt(x, z + span) - world.HeightAt(x, z - span);
        return new Vector3(-dhdx, 2f * span, -dhdz).Normalized();
    }

    /// <summary>
    /// Where a vehicle of this class rests, and which way up it sits. A floating one is carried afloat
    /// where the water is deep enough (<see cref="AfloatPose"/>); everything else goes to the ground or a
    /// floor, and a repaired craft sits a little higher.
    /// </summary>
    public (Vector3 position, Quaternion rotation) RestingPose(VehicleSpec spec, Vector3 at, float yaw, bool repaired = true)
    {
        WorldRuntime world = Session.Runtime ?? WorldRuntime.Current;
        // Floating classes try the water first; where it is missing or too shallow they fall
        // through to ground or floor.
        if (spec.Floats && world != null)
            if (AfloatPose(world, spec, at, yaw) is { } afloat)
                return afloat;
        var (pose, rotation) = GroundOrFloorPose(at, yaw);
        // A repaired craft is raised 0.5 m along its own up axis, so on a slope the lift follows
        // the tilt.
        if (repaired && spec.Kind == "craft")
            pose += new Basis(rotation).Y * 0.5f;
        return (pose, rotation);
    }

    /// <summary>
    /// A wreck's resting pose: a floating class sits at its draft under the water's level, but never
    /// below the ground; on land, the ground or a floor.
    /// </summary>
    (Vector3 position, Quaternion rotation) WreckPose(WreckPlacement wreck)
    {
        VehicleSpec spec = VehicleSpec.Get(wreck.SpecId);
        WorldRuntime world;
        if (spec.Floats && (world = Session.Runtime) != null)
        {
            Vector3 at = wreck.Position;
            float ground = world.HeightAt(at.X, at.Z);
            // Where no water is found the level is taken as 0. E.g. ground -3, surface 1, draft
            // 0.6 gives a keel at max(-3, 0.4) = 0.4.
            float level = WaterLevel.At(world.Field, at.X, at.Z, ground, out float surface) ? surface : 0f;
            float draft = BoatProfile.For(spec.Id).Draft;
            float keel = Mathf.Max(ground, level - draft);
            // Floating wrecks get a yaw-only rotation; they are not tilted to the bed.
            return (new Vector3(at.X, keel, at.Z), new Basis(Vector3.Up, wreck.Yaw).GetRotationQuaternion());
        }
        // Land wrecks, and floating ones with no session runtime, use the probed ground or floor
        // pose.
        return GroundOrFloorPose(wreck.Position, wreck.Yaw);
    }

    /// <summary>
    /// A hull carried at its draft under the surface, or null where there is no water or it is too
    /// shallow to hold the hull.
    /// </summary>
    public static (Vector3 position, Quaternion rotation)? AfloatPose(
        WorldRuntime world, VehicleSpec spec, Vector3 at, float yaw)
    {
        float ground = world.HeightAt(at.X, at.Z);
        float draft = BoatProfile.For(spec.Id).Draft;
        // Needs the water depth to exceed the draft by 0.15 m; e.g. ground -1, level 0, draft 0.6:
        // depth 1 ≥ 0.75, so the hull sits at -0.6.
        bool open = WaterLevel.At(world.Field, at.X, at.Z, ground, out float level)
            && level - ground >= draft + 0.15f;
        if (!open) return null;
        return (new Vector3(at.X, level - draft, at.Z), new Basis(Vector3.Up, yaw).GetRotationQuaternion());
    }

    /// <summary>Records every wreck site near a player that is not yet known, spawns its body if close, and drops its salvage beside it.</summary>
    void ScanForWrecks()
    {
        WorldRuntime world = Session.Runtime;
        foreach (Node3D body in Session.Bodies.Values)
        {
            // Every valid player body in the tree is a scan centre; sites within the wreck radius
            // of each are gathered into the shared scratch list.
            if (!IsInstanceValid(body) || !body.IsInsideTree()) continue;
            _scratch.Clear();
            Vector3 at = body.GlobalPosition;
            WreckSites.Near(world.Field, at.X, at.Z, WreckStreamRadius, world.HeightAt, _scratch);
            foreach (WreckPlacement wreck in _scratch)
            {
                // Known or destroyed ids are skipped, so each site becomes a record only once and
                // a removed wreck never returns.
                if (_records.ContainsKey(wreck.Id) || _destroyed.Contains(wreck.Id)) continue;
                var (position, rotation) = WreckPose(wreck);
                var record = new VehicleRecord
                {
                    Id = wreck.Id,
                    SpecId = wreck.SpecId,
                    Position = position,
                    Rotation = rotation,
                    Seeded = true,
                };
                // Wreck records start knocked back to stage 0 and are marked Seeded.
                record.KnockBackTo(0);
                _records[record.Id] = record;
                Rpc(MethodName.SpawnVehicle, record.ToArray());
                // Every peer gets the record, but a body is only made here when a stream focus is
                // within the stream-in radius.
                if (DistanceToNearestPlayer(record.Position) <= StreamInRadius) SpawnLocal(record);

                var basis = new Basis(record.Rotation);
                int slot = 0;
                foreach (RecipeIngredient drop in record.Spec.WreckDrops)
                {
                    if (!ItemDatabase.Has(drop.ItemId) || drop.Count <= 0) continue;
                    // Salvage is laid in a row 2.4 m to the vehicle's side and 0.6 m up, 0.9 m
                    // apart from -1.2 along its length; skipped drops take no slot, so three valid
                    // drops land at -1.2, -0.3 and 0.6.
                    Vector3 offset = basis * new Vector3(2.4f, 0.6f, -1.2f + slot++ * 0.9f);
                    Session.Drops.ServerSpawn(
                        new ItemStack(drop.ItemId, drop.Count, 1f, -1, FireMode.Single, null),
                        record.Position + offset, Vector3.Zero, Vector3.Zero);
                }
            }
        }
    }

    /// <summary>Frees seats whose occupant is gone or dead, and puts riders out of a wreck that has come to a stop.</summary>
    void EvictDeadRiders()
    {
        foreach (Vehicle vehicle in _bodies.Values)
        {
            // A wreck counts as stopped once unrepaired and moving under 2 m/s.
            bool wrecked = !vehicle.Record.IsRepaired && vehicle.Motion.Length() < 2f;
            foreach (Vehicle.Seat seat in vehicle.Seats)
            {
                if (seat.IsFree) continue;
                // A seat is freed everywhere when its peer has no body, the body is not a player,
                // or the player is dead.
                if (!Session.Bodies.TryGetValue(seat.OccupantPeer, out Node3D body)
                    || body is not PlayerController player || player.IsDead)
                {
                    SetSeatEverywhere(vehicle.VehicleId, seat.Index, 0);
                    continue;
                }
                if (wrecked)
                {
                    GD.Print($"[vehicles] {vehicle.VehicleId} wrecked: peer {seat.OccupantPeer} put out of {seat.Label}");
                    SetSeatEverywhere(vehicle.VehicleId, seat.Index, 0);
                    Tell(player, "The " + vehicle.Record.Spec.Name + " is wrecked. You climb out.");
                }
            }
        }
    }

    /// <summary>Places a new vehicle at its resting pose, as a wreck or fully built and fuelled. Authority only.</summary>
    public Vehicle ServerPlace(string specId, Vector3 position, float yaw, bool wreck)
    {
        // Returns null on a non-authority or an unknown spec; a wreck rests as unrepaired, a built
        // one as repaired.
        if (!IsAuthority || !VehicleSpec.Has(specId)) return null;
        var (pose, rotation) = RestingPose(VehicleSpec.Get(specId), position, yaw, !wreck);
        var record = new VehicleRecord
        {
            Id = (1L << 62) | _nextPlaced++,
            SpecId = specId,
            Position = pose,
            Rotation = rotation,
        };
        if (wreck)
        {
            record.KnockBackTo(0);
        }
        else
        {
            // Built vehicles get every stage completed and a full tank.
            record.KnockBackTo(record.Spec.Stages.Count);
            record.Fuel = record.Spec.FuelCapacity;
        }
        SpawnEverywhere(record);
        return Find(record.Id);
    }

    /// <summary>Lifts an unpiloted vehicle by <paramref name="height"/> and lets the host simulate its fall.</summary>
    public bool ServerDrop(long id, float height)
    {
        // Refuses unknown bodies and any with a pilot.
        if (!IsAuthority || !_bodies.TryGetValue(id, out Vehicle vehicle) || vehicle.Pilot != null) return false;
        Transform3D transform = vehicle.GlobalTransform;
        // The vehicle is parked raised at its current rotation, then control passes to the host's
        // own peer so the host runs the fall.
        ParkEverywhere(vehicle, transform.Origin + Vector3.Up * height, transform.Basis.GetRotationQuaternion());
        SetControllerEverywhere(vehicle, _net.LocalPeerId);
        return true;
    }

    public bool ServerFix(long id)
    {
        if (!IsAuthority || !_records.TryGetValue(id, out VehicleRecord record)) return false;
        // Completes every stage, fills the tank and sets health to 1 before broadcasting the
        // record.
        record.KnockBackTo(record.Spec.Stages.Count);
        record.Fuel = record.Spec.FuelCapacity;
        record.Health = 1f;
        BroadcastRecord(record);
        return true;
    }

    public bool ServerWreck(long id)
    {
        if (!IsAuthority || !_records.TryGetValue(id, out VehicleRecord record)) return false;
        // Runs the record through ApplyDamage with 0 damage and no source peer; a Destroyed
        // outcome removes the vehicle, otherwise the new record is broadcast.
        if (ApplyDamage(record, 0f, -1) == VehicleDamageOutcome.Destroyed)
        {
            ServerRemove(id);
            return true;
        }
        BroadcastRecord(record);
        return true;
    }

    public bool ServerRemove(long id)
    {
        if (!IsAuthority) return false;
        bool known = _records.ContainsKey(id) || _bodies.ContainsKey(id);
        // The id is added to the destroyed set even when unknown, so a wreck site with that id is
        // skipped by later scans.
        _destroyed.Add(id);
        if (!known) return false;
        Rpc(MethodName.RemoveVehicle, id);
        RemoveLocal(id);
        // The store captures the remaining records with the destroyed set and saves after each
        // removal.
        _store?.Capture(_records.Values, _destroyed);
        _store?.Save();
        return true;
    }

    void SpawnEverywhere(VehicleRecord record)
    {
        // The record is stored before the RPC and local spawn, so it exists even if no body is
        // made.
        _records[record.Id] = record;
        Rpc(MethodName.SpawnVehicle, record.ToArray());
        SpawnLocal(record);
    }

    void SpawnLocal(VehicleRecord record)
    {
        // Repeated spawns of one id are ignored; unknown kinds become helicopters.
        if (_bodies.ContainsKey(record.Id)) return;
        Vehicle vehicle = record.Spec.Kind switch
        {
            "car" => new Car { Record = record },
            "boat" => new Boat { Record = record },
            "craft" => new Craft { Record = record },
            _ => new Helicopter { Record = record },
        };
        vehicle.Name = $"V{record.Id}";
        vehicle.Field = this;
        // The transform is set before AddChild so the body enters the tree at the record's pose,
        // then Park settles it there.
        vehicle.Transform = new Transform3D(new Basis(record.Rotation.Normalized()), record.Position);
        AddChild(vehicle);
        _bodies[record.Id] = vehicle;
        vehicle.Park(record.Position, record.Rotation);
    }

    void RemoveLocal(long id)
    {
        // Marks the id destroyed, tells and unseats any occupants, and only plays the blast
        // effects on non-headless builds for a body in the tree.
        _destroyed.Add(id);
        if (_bodies.Remove(id, out Vehicle vehicle))
        {
            foreach (Vehicle.Seat seat in vehicle.Seats)
            {
                if (seat.Occupant is { } occupant) Tell(occupant, "The vehicle was destroyed!");
                vehicle.AssignSeat(seat.Index, 0, null);
            }
            if (!LaunchOptions.Headless && vehicle.IsInsideTree())
            {
                ImpactFX.Explosion(vehicle.GlobalPosition + Vector3.Up * 0.8f, 0.7f);
                Sfx.Play(SfxCue.PieceBreak, vehicle.GlobalPosition, 2f);
            }
            vehicle.QueueFree();
        }
        // The record goes whether or not a body existed.
        _records.Remove(id);
    }

    /// <summary>Frees a body out of player reach; its record keeps where it was left.</summary>
    void FreeVehicleBody(long id)
    {
        if (!_bodies.Remove(id, out Vehicle vehicle)) return;
        if (!IsInstanceValid(vehicle)) return;
        VehicleRecord record = vehicle.Record;
        // A body in the tree gives its global pose; one outside it falls back to its local
        // transform.
        if (vehicle.IsInsideTree())
        {
            record.Position = vehicle.GlobalPosition;
            record.Rotation = vehicle.GlobalBasis.Orthonormalized().GetRotationQuaternion();
        }
        else
        {
            record.Position = vehicle.Position;
            record.Rotation = vehicle.Basis.Orthonormalized().GetRotationQuaternion();
        }
        record.Fuel = vehicle.Record.Fuel;
        record.Health = vehicle.Record.Health;
        // Every seat is cleared before the body is freed; the record stays for a later stream-in.
        foreach (Vehicle.Seat seat in vehicle.Seats)
            vehicle.AssignSeat(seat.Index, 0, null);
        vehicle.QueueFree();
        GD.Print($"[vehicles] {id} ({record.SpecId}) freed (outside player proximity)");
    }

    public static bool IsVehicleInUse(Vehicle vehicle)
    {
        // Any controller, active simulation, pilot, taken seat, running engine or recent shove
        // counts as use.
        if (vehicle.ControllerPeer != 0 || vehicle.IsSimulating) return true;
        if (vehicle.Pilot != null) return true;
        foreach (Vehicle.Seat seat in vehicle.Seats)
            if (!seat.IsFree) return true;
        if (vehicle.EngineOn) return true;
        if (vehicle.RecentlyShoved) return true;
        // Squared speeds above 0.05 (about 0.22 m/s) also keep a body.
        return vehicle.Motion.LengthSquared() > 0.05f || vehicle.LinearVelocity.LengthSquared() > 0.05f;
    }

    public static bool ShouldFree(bool inUse, float distanceToNearestPlayer, float streamOutRadius = 220f)
        => !inUse && distanceToNearestPlayer > streamOutRadius;

    public static bool ShouldSpawn(float distanceToNearestPlayer, float streamInRadius = StreamInRadius)
        => distanceToNearestPlayer <= streamInRadius;

    /// <summary>The points bodies stream around: the explicit target if set, otherwise the local player, every player body and the current camera.</summary>
    List<Vector3> GetFoci()
    {
        // The returned list is shared scratch, refilled on every call, so callers must not hold it
        // across calls.
        _scratchFoci.Clear();
        if (Target != null && IsInstanceValid(Target))
        {
            // A set target overrides all other foci; if it is out of the tree the list is empty.
            if (Target.IsInsideTree()) _scratchFoci.Add(Target.GlobalPosition);
            return _scratchFoci;
        }
        PlayerController local = PlayerController.Local;
        if (local != null && IsInstanceValid(local) && local.IsInsideTree())
            _scratchFoci.Add(local.GlobalPosition);
        foreach (Node3D body in Session.Bodies.Values)
            if (IsInstanceValid(body) && body.IsInsideTree() && !_scratchFoci.Contains(body.GlobalPosition))
                _scratchFoci.Add(body.GlobalPosition);
        Camera3D camera = GetViewport()?.GetCamera3D();
        if (camera != null && IsInstanceValid(camera) && camera.IsInsideTree() && camera.Current
            && !_scratchFoci.Contains(camera.GlobalPosition))
            _scratchFoci.Add(camera.GlobalPosition);
        return _scratchFoci;
    }

    float DistanceToNearestPlayer(Vector3 position)
    {
        List<Vector3> foci = GetFoci();
        // With no foci the distance is float.MaxValue, so ShouldSpawn is false and an idle body
        // counts as far.
        if (foci.Count == 0) return float.MaxValue;
        float nearest = float.MaxValue;
        for (int i = 0; i < foci.Count; i++)
        {
            // Squared distances are compared and a single square root taken at the end.
            float distance = position.DistanceSquaredTo(foci[i]);
            if (distance < nearest) nearest = distance;
        }
        return Mathf.Sqrt(nearest);
    }

    /// <summary>Frees idle bodies beyond the stream-out radius and spawns bodies for records within the stream-in radius.</summary>
    public void UpdateStreaming()
    {
        List<Vector3> foci = GetFoci();
        // With no foci and no bodies there is nothing to do; with no foci but bodies, every idle
        // body is freed because none can be near.
        if (foci.Count == 0 && _bodies.Count == 0) return;

        const float streamOutSq = 220f * 220f;
        // Ids are collected first and freed afterwards because freeing removes entries from
        // `_bodies`.
        _scratchEvict.Clear();
        foreach (var (id, vehicle) in _bodies)
        {
            if (!IsInstanceValid(vehicle) || IsVehicleInUse(vehicle)) continue;
            Vector3 at = vehicle.IsInsideTree() ? vehicle.GlobalPosition : vehicle.Position;
            bool near = false;
            for (int i = 0; i < foci.Count; i++)
            {
                if (at.DistanceSquaredTo(foci[i]) <= streamOutSq)
                {
                    near = true;
                    break;
                }
            }
            if (!near) _scratchEvict.Add(id);
        }
        foreach (long id in _scratchEvict)
            FreeVehicleBody(id);

        if (foci.Count == 0) return;

        // Records are spawned only within the stream-in radius of some focus.
        const float streamInSq = StreamInRadius * StreamInRadius;
        foreach (var (id, record) in _records)
        {
            if (_bodies.ContainsKey(id)) continue;
            Vector3 at = record.Position;
            bool near = false;
            for (int i = 0; i < foci.Count; i++)
            {
                if (at.DistanceSquaredTo(foci[i]) <= streamInSq)
                {
                    near = true;
                    break;
                }
            }
            if (!near) continue;
            // The authority runs Weather on the record against Catchup.Now before its body
            // appears.
            if (IsAuthority) Weather(record, Catchup.Now, false);
            SpawnLocal(record);
        }
    }

    /// <summary>Sends a joining peer every record, with the seats taken and the controller of each spawned body.</summary>
    public void SendExistingTo(long peerId)
    {
        if (!IsAuthority) return;
        foreach (VehicleRecord record in _records.Values)
        {
            // Records without a body are sent alone; spawned bodies also send each taken seat and
            // any controller.
            RpcId(peerId, MethodName.SpawnVehicle, record.ToArray());
            if (!_bodies.TryGetValue(record.Id, out Vehicle vehicle)) continue;
            foreach (Vehicle.Seat seat in vehicle.Seats)
                if (!seat.IsFree)
                    RpcId(peerId, MethodName.SeatChanged, vehicle.VehicleId, seat.Index, seat.OccupantPeer);
            if (vehicle.ControllerPeer != 0)
                RpcId(peerId, MethodName.ControllerChanged, vehicle.VehicleId, vehicle.ControllerPeer);
        }
    }

    /// <summary>
    /// Where a returning player saved in a seat comes back: beside the vehicle, or on a boat's deck,
    /// and whether the seat can be taken again. Null where the vehicle is gone or has moved away.
    /// </summary>
    public VehicleReturn? PlanReturn(long id, int seatIndex, Vector3 savedAt)
    {
        if (!IsAuthority || Session.Runtime == null) return null;
        // Begins the field lazily if it has not started.
        if (!_started) Begin();
        // Null when the record is gone or has moved more than 4 m from where the player was saved.
        if (!_records.TryGetValue(id, out VehicleRecord record) || PositionOf(record).DistanceTo(savedAt) > 4f) return null;
        Vehicle vehicle = Find(id);
        if (vehicle == null || seatIndex < 0 || seatIndex >= vehicle.Seats.Count) return null;
        Vehicle.Seat seat = vehicle.Seats[seatIndex];
        // The seat is only offered again when it is free and the vehicle is repaired.
        bool board = seat.IsFree && record.IsRepaired;
        string label = record.SpecId + " (" + seat.Label + ")";
        // On a boat the player stands 0.9 m above the seat origin in the boat's frame; other
        // vehicles use their standing point.
        Vector3 standAt = vehicle is Boat
            ? vehicle.GlobalTransform * (seat.Local.Origin + Vector3.Up * 0.9f)
            : vehicle.StandingPoint(seat);
        return new VehicleReturn(standAt, board, label);
    }

    public void BoardOnReturn(long peer, long id, int seatIndex)
    {
        if (IsAuthority) ServerSeat(peer, id, seatIndex);
    }

    void OnPeerLeft(long peerId)
    {
        if (!IsAuthority) return;
        Session.Host?.CaptureDeparting(peerId);
        // Iterates a snapshot of the bodies while seats are freed and parks are broadcast.
        foreach (Vehicle vehicle in _bodies.Values.ToArray())
        {
            foreach (Vehicle.Seat seat in vehicle.Seats)
                if (seat.OccupantPeer == peerId)
                    SetSeatEverywhere(vehicle.VehicleId, seat.Index, 0);
            // Vehicles the departing peer controlled are parked at a resting pose recomputed from
            // the record, or at the record's own pose without a session runtime.
            if (vehicle.ControllerPeer != peerId) continue;
            VehicleRecord record = vehicle.Record;
            if (Session.Runtime != null)
            {
                var (pose, rotation) = RestingPose(record.Spec, record.Position, YawOf(record.Rotation), record.IsRepaired);
                ParkEverywhere(vehicle, pose, rotation);
            }
            else
            {
                ParkEverywhere(vehicle, record.Position, record.Rotation);
            }
        }
    }

    public void RequestSeat(Vehicle vehicle, int seat)
    {
        // The host applies its own request directly with its peer id; a client sends it to peer 1,
        // the host.
        if (IsAuthority)
        {
            ServerSeat(_net.LocalPeerId, vehicle.VehicleId, seat);
            return;
        }
        RpcId(1, MethodName.SubmitSeat, vehicle.VehicleId, seat);
    }

    public void RequestLeave(Vehicle vehicle)
    {
        if (IsAuthority)
        {
            ServerLeave(_net.LocalPeerId, vehicle.VehicleId);
            return;
        }
        RpcId(1, MethodName.SubmitLeave, vehicle.VehicleId);
    }

    public void RequestRepair(Vehicle vehicle)
    {
        if (IsAuthority)
        {
            ServerRepair(_net.LocalPeerId, vehicle.VehicleId);
            return;
        }
        RpcId(1, MethodName.SubmitRepair, vehicle.VehicleId);
    }

    public void RequestLift(Car car, Car.LiftButton button)
    {
        if (IsAuthority)
        {
            // The lift button enum travels as an int in both paths.
            ServerLift(_net.LocalPeerId, car.VehicleId, (int)button);
            return;
        }
        RpcId(1, MethodName.SubmitLift, car.VehicleId, (int)button);
    }

    public void RequestRefuel(Vehicle vehicle)
    {
        if (IsAuthority)
        {
            ServerRefuel(_net.LocalPeerId, vehicle.VehicleId);
            return;
        }
        RpcId(1, MethodName.SubmitRefuel, vehicle.VehicleId);
    }

    public void RequestShove(Vehicle vehicle, Vector3 impulse, Vector3 point)
    {
        if (IsAuthority)
        {
            ServerShove(_net.LocalPeerId, vehicle.VehicleId, impulse, point);
            return;
        }
        RpcId(1, MethodName.SubmitShove, vehicle.VehicleId, impulse, point);
    }

    internal void RequestPark(Vehicle vehicle)
    {
        // Parks at the vehicle's current global pose.
        Transform3D transform = vehicle.GlobalTransform;
        RequestPark(vehicle, transform.Origin, transform.Basis.GetRotationQuaternion());
    }

    internal void RequestPark(Vehicle vehicle, Vector3 position, Quaternion rotation)
    {
        if (IsAuthority)
        {
            ServerPark(_net.LocalPeerId, vehicle.VehicleId, position, rotation);
            return;
        }
        RpcId(1, MethodName.SubmitPark, vehicle.VehicleId, position, rotation);
    }
}
