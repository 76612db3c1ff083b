/*
 * Detects what a moving vehicle runs into and turns each contact into damage, a push on the target
 * and a reaction on the vehicle. Each call to Sweep first lets SweepVehicles check for other
 * vehicles on its own schedule. Above ShoveSpeed, Sweep places the shared box on the hull, and
 * SweepWorld and SweepPlayers copy that transform before the animal pass runs. Each hit is scored
 * by its closing speed, skipped while its key is still on cooldown, and sent to the field that
 * owns the target. World hits end in Settle, which lets the vehicle pass through what broke and
 * slows it.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Audio;
using Zalteno.Core.Combat;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Furniture;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Towns;
using Zalteno.Core.App;
using Zalteno.Core.Items;

using Zalteno.Core.World;
namespace Zalteno.Core.Vehicles;

/// <summary>What a mover runs into while it drives.
/// <para>
/// Each mover casts a box over its own body and reads back the things inside it -- animals,
/// players, other vehicles, buildings, trees, rocks and furniture.
/// </para>
/// <para>
/// Recently struck bodies are remembered for 0.7 s, so one touch that lasts several frames is
/// only counted once.
/// </para>
/// </summary>
public sealed class VehicleImpacts
{
    /// <summary>
    /// Speeds are in m/s and Cooldown is in seconds, compared against Time.GetTicksMsec converted
    /// to seconds.
    /// </summary>
    private const float HarmSpeed = 3f, ShoveSpeed = 1.2f, Cooldown = 0.7f;
    /// <summary>
    /// Mass of the car the ram energy is scaled against in SweepWorld.
    /// </summary>
    private const float ReferenceMass = 1750f;

    private readonly Vehicle _vehicle;
    /// <summary>
    /// Box centre in the vehicle's local space; the world position is taken as GlobalTransform *
    /// _centre.
    /// </summary>
    private readonly Vector3 _centre;
    private readonly Vector3 _size;
    /// <summary>
    /// The body box widened by 0.3 m in X and Z; the animal, people and world queries all share it.
    /// </summary>
    private readonly BoxShape3D _box;
    private readonly PhysicsShapeQueryParameters3D _query;   // animals
    private readonly PhysicsShapeQueryParameters3D _worldQuery;   // buildings, stone, trees, furniture
    /// <summary>
    /// Last hit time in seconds per packed animal id, so one contact lasting several frames counts
    /// once.
    /// </summary>
    private readonly Dictionary<long, double> _recent = new();
    /// <summary>
    /// Last hit time per world key; SweepWorld tags the key with its top bits so towns, chunks,
    /// furniture and plain bodies don't share entries.
    /// </summary>
    private readonly Dictionary<ulong, double> _recentWorld = new();

    public VehicleImpacts(Vehicle vehicle, Vector3 centre, Vector3 size)
    {
        _vehicle = vehicle;
        _centre = centre;
        _size = size;
        // Starts at the body size; SweepVehicles resizes it before every query.
        _ahead = new BoxShape3D { Size = size };
        // The vehicle's own body is excluded so the grown box never reports itself.
        _vehicleQuery = new PhysicsShapeQueryParameters3D
        {
            Shape = _ahead,
            CollisionMask = 2048u,
            CollideWithBodies = true,
            Exclude = new Godot.Collections.Array<Rid> { vehicle.GetRid() },
        };
        _box = new BoxShape3D { Size = size + new Vector3(0.3f, 0f, 0.3f) };
        _query = new PhysicsShapeQueryParameters3D
        {
            Shape = _box,
            CollisionMask = 8u,
            CollideWithBodies = true,
        };
        _peopleQuery = new PhysicsShapeQueryParameters3D
        {
            Shape = _box,
            CollisionMask = PlayerLayer,
            CollideWithBodies = true,
        };

        _worldQuery = new PhysicsShapeQueryParameters3D
        {
            Shape = _box,
            CollisionMask = 25280u,
            CollideWithBodies = true,
        };
    }

    /// <summary>
    /// Checks for other vehicles, then, above a walking pace, for the world, players and animals
    /// inside the box.
    /// </summary>
    public void Sweep(Vector3 velocity)
    {
        // Velocity.Length returns a double, which is cast to float here.
        var speed = (float)velocity.Length();
        // Runs before the speed gate, so a powered vehicle at a standstill can still push another
        // vehicle.
        SweepVehicles(velocity, speed);
        if (speed < ShoveSpeed) return;

        // The name aside, this is the full global transform; multiplying _centre by it gives the
        // world centre of the box.
        var basis = _vehicle.GlobalTransform;
        var middle = basis * _centre;
        // Orthonormalizing drops any scale in the transform, so the query box keeps its set size.
        // This must come before SweepWorld and SweepPlayers, which copy the transform.
        _query.Transform = new Transform3D(basis.Basis.Orthonormalized(), middle);
        var now = Time.GetTicksMsec() / 1000.0;

        // World pieces are only checked at HarmSpeed (3 m/s) or more; players and animals are
        // already checked from ShoveSpeed.
        if (speed >= HarmSpeed) SweepWorld(middle, velocity, now);
        SweepPlayers(middle, velocity, now);

        if (AnimalField.Current is not { } field) return;

        // At most 8 contacts are read per sweep.
        var hits = _vehicle.GetWorld3D().DirectSpaceState.IntersectShape(_query, 8);
        if (hits.Count == 0) return;
        foreach (var hit in hits)
        {
            var collider = hit[Interned.Key("collider")].AsGodotObject();
            // The collider may be the Animal itself or a child node whose owner is the Animal.
            var animal = collider as Animal
                      ?? (collider as Node)?.GetOwnerOrNull<Animal>();
            // Skips colliders with no record and animals already dead.
            if (animal?.Record is not { IsDead: false } record) continue;

            long id = record.Id.Packed;
            if (_recent.TryGetValue(id, out var at) && now - at < Cooldown) continue;

            // Aims at half the species' body height, so closing is measured toward the middle of
            // the body rather than the feet.
            var middlePoint = animal.GlobalPosition + Vector3.Up * record.Species.BodyHeight * 0.5f;
            var closing = Closing(middle, middlePoint, velocity, out var dir);
            if (closing < ShoveSpeed) continue;     // turned with it

            // Stamped before Hit, so the same animal is skipped for the next 0.7 s.
            _recent[id] = now;
            Hit(field, record, dir, closing, velocity);
        }

        // Past 64 entries the whole map is dropped, which also ends every cooldown still running.
        if (_recent.Count > 64) _recent.Clear();
    }

    private void Hit(AnimalField field, AnimalRecord record, Vector3 dir, float closing, Vector3 velocity)
    {
        float vehicleMass = (float)_vehicle.Mass;
        float body = Mathf.Max(record.Species.Mass, 1f);

        // The ternary binds last: under HarmSpeed the blow is a flat 0.5, otherwise the
        // energy-like term. Example: 1750 kg car, 250 kg animal, closing 10: share 0.875, blow
        // 0.55*100*2*0.875 = 96.25.
        float blow = closing < HarmSpeed ? 0.5f : 0.55f * closing * closing * 2f
                   * (vehicleMass / (vehicleMass + body));
        // Same example: 10*2*0.875*0.75 = 13.125 m/s, thrown along ThrowAlong with a 35% upward
        // part and capped at 30 m/s.
        float throwRate = closing * 2f * (vehicleMass / (vehicleMass + body)) * 0.75f;
        var hurled = (ThrowAlong(velocity, dir) * throwRate + Vector3.Up * throwRate * 0.35f).LimitLength(30.0f);

        field.RequestDamage(record.Id, blow, hurled, HitZone.Body);
        if (blow > 0f) _vehicle.Pilot?.Vitals?.RecordMobHit(false);
        // The vehicle takes the opposite push, scaled by the animal's mass, so heavy animals slow
        // it more.
        _vehicle.ApplyCentralImpulse(-ThrowAlong(velocity, dir) * body * throwRate * 0.8f);   // Newton's third

        // Sound and blood dust only play at harm speed on a non-headless run; the extra dull thud
        // and shake need more than 7 m/s.
        if (closing >= HarmSpeed && !LaunchOptions.Headless)
        {
            Sfx.Play(SfxCue.HitFlesh, record.Position + Vector3.Up, 0f);
            ImpactFX.Dust(record.Position + Vector3.Up, ThrowAlong(velocity, dir) + Vector3.Up,
                new Color(0.42f, 0.04f, 0.04f, 1f), 0.5f + closing * 0.06f, 5, 0.7f, closing * 0.4f, -3f,
                0.6f);
            if (closing > 7.0f)
            {
                Sfx.Play(SfxCue.HitDull, record.Position + Vector3.Up, -4f);
                ImpactFX.Shake(record.Position, 0.2f, 15f);
            }
        }

        // The car gives a little back -- more against something heavy.
        var recoil = body < 150f   // small animals -- nothing to dent the hull
            ? 0f
            : (body / vehicleMass) * Mathf.Max(0f, closing - 6f) * 0.03f;
        // Example: 250 kg animal, 1750 kg car, closing 10: (250/1750)*4*0.03 ≈ 0.017 is above the
        // 0.005 floor, so vehicle health drops by that much.
        if (recoil > 0.005f)
            _vehicle.Field?.ReportDamage(_vehicle, _vehicle.Record.Health - recoil, -1,
                $"Hit a {record.Species.DisplayName}!");

        Godot.GD.Print($"[vehicles] {_vehicle.VehicleId} hit {record.Species.Id} {record.Id} at {closing:0.0} m/s " +
                       $"-> {blow:0} dmg, thrown {throwRate:0.0} m/s");
    }

    /// <summary>
    /// Returns the velocity's component toward the target, with dir set to the unit vector from the
    /// box centre to it.
    /// </summary>
    private static float Closing(Vector3 middle, Vector3 target, Vector3 velocity, out Vector3 dir)
    {
        var to = target - middle;
        // A target within 0.1 m of the centre has no usable direction, so travel direction is
        // used, and straight down if the vehicle is nearly still.
        dir = to.LengthSquared() > 0.01f ? to.Normalized()
            : velocity.LengthSquared() > 0.01f ? velocity.Normalized() : Vector3.Down;
        return (float)velocity.Dot(dir);
    }

    /// <summary>
    /// Gives a flat throw direction, 70% along horizontal travel and 30% toward the target.
    /// </summary>
    private static Vector3 ThrowAlong(Vector3 velocity, Vector3 dir)
    {
        var forward = new Vector3(velocity.X, 0f, velocity.Z);
        var toward = new Vector3(dir.X, 0f, dir.Z);
        // Below 0.5 m/s of horizontal travel the forward part is dropped, and the throw is the
        // flat direction to the target.
        forward = forward.LengthSquared() > 0.25f ? forward.Normalized() : Vector3.Zero;
        toward = toward.LengthSquared() > 0.0001f ? toward.Normalized() : Vector3.Right;
        var along = forward * 0.7f + toward * 0.3f;
        // If the two parts nearly cancel, the throw falls back to the direction toward the target.
        return along.LengthSquared() > 0.01f ? along.Normalized() : toward;
    }

    // --------------------------------------------------------------- people

    private readonly PhysicsShapeQueryParameters3D _peopleQuery;
    private readonly Dictionary<ulong, double> _recentPeople = new();
    /// <summary>
    /// Bit 1 of the collision mask, used by _peopleQuery.
    /// </summary>
    private const uint PlayerLayer = 1u << 1;

    /// <summary>
    /// A person is thrown clear rather than run down; the blow is scaled down against an animal's.
    /// </summary>
    private const float PersonMass = 80f;
    /// <summary>
    /// Multiplies closing squared in the person's blow.
    /// </summary>
    private const float PersonHarm = 0.35f;

    /// <summary>How far along its own movement a vehicle's nose is searched, per m/s of speed.
    /// <para>
    /// The box grows by one metre plus 0.45 s of travel on every side, so a vehicle ahead is found
    /// before the two hulls meet.
    /// </para></summary>
    private const float VehicleLead = 0.45f;

    private readonly BoxShape3D _ahead;
    private readonly PhysicsShapeQueryParameters3D _vehicleQuery;
    private readonly Dictionary<long, double> _asked = new();
    /// <summary>
    /// Counts calls so the vehicle check runs on one call in three.
    /// </summary>
    private int _vehicleStep;

    private void SweepVehicles(Vector3 velocity, float speed)
    {
        // Only while moving or under power, and only on every third step: the box moves a few
        // centimetres between frames, so a third of the frames is enough.
        var alive = _vehicle.Throttle > 0.1f;
        // Also skipped when slow and without throttle; a powered vehicle still checks at a
        // standstill.
        if ((++_vehicleStep) % 3 != 0 || (speed < ShoveSpeed && !alive)) return;
        var space = _vehicle.GetWorld3D()?.DirectSpaceState;
        if (space is null) return;

        // Example: at 10 m/s reach is 5.5 m, so the box grows 11 m in X and Z and 0.5 m in height.
        float reach = 1f + speed * VehicleLead;
        _ahead.Size = _size + new Vector3(reach * 2f, 0.5f, reach * 2f);
        Transform3D hull = _vehicle.GlobalTransform;
        // The box is centred on the hull like the other queries, but its size follows speed.
        _vehicleQuery.Transform = new Transform3D(hull.Basis.Orthonormalized(), hull * _centre);
        double now = Time.GetTicksMsec() / 1000.0;

        foreach (var hit in space.IntersectShape(_vehicleQuery, 6))
        {
            // Maps whatever collider was hit to its vehicle; colliders that aren't part of a
            // vehicle give null.
            var other = PlayerController.VehicleOf(hit[Interned.Key("collider")].AsGodotObject());
            if (other is null || other == _vehicle) continue;

            var to = other.GlobalPosition - hull.Origin;
            // Uses relative velocity along the line between origins; when the origins nearly
            // coincide, this vehicle's own speed stands in.
            var closing = to.LengthSquared() > 0.01f ? (velocity - other.Motion).Dot(to.Normalized()) : speed;
            // Vehicles moving apart or together are skipped, except when this one is under power
            // and slow, which lets it push from a standstill.
            if (closing < 0.6f && !(alive && speed < ShoveSpeed)) continue;   // moving together

            // What happens to the other truck is decided by whoever simulates it.
            if (other.IsSimulating) { other.Bump(); continue; }
            // Piloted vehicles are left to their pilot's side.
            if (other.Pilot is not null) continue;   // already somebody's
            // Takeover is requested at most once a second per vehicle, so the field isn't asked
            // again every third frame.
            if (!_asked.TryGetValue(other.VehicleId, out var sentAt) || now - sentAt > 1.0)
            {
                _asked[other.VehicleId] = now;
                _vehicle.Field?.RequestTakeover(other);
            }
        }
    }

/// <summary>
/// Relies on Sweep having set _query.Transform on this call.
/// </summary>
private void SweepPlayers(Vector3 middle, Vector3 velocity, double now)
    {
        _peopleQuery.Transform = _query.Transform;
        foreach (var hit in _vehicle.GetWorld3D().DirectSpaceState.IntersectShape(_peopleQuery, 6))
        {
            // Dead and seated players are ignored, and so is any collider that isn't a
            // PlayerController.
            if (hit[Interned.Key("collider")].AsGodotObject() is not PlayerController player || player.IsDead || player.IsSeated) continue;

            var id = player.GetInstanceId();
            if (_recentPeople.TryGetValue(id, out var at) && now - at < Cooldown) continue;

            var point = player.GlobalPosition + Vector3.Up * 1.0f;
            // Uses velocity relative to the player, so someone running with the car isn't struck.
            var closing = Closing(middle, point, velocity - player.Velocity, out var dir);
            // Players need HarmSpeed of closing; a slower touch does nothing.
            if (closing < HarmSpeed) continue;

            _recentPeople[id] = now;

            float vehicleMass = (float)_vehicle.Mass;
            // Example: 1750 kg car gives share 1750/1830 ≈ 0.956.
            float share = vehicleMass / (vehicleMass + PersonMass);

            var launch = ThrowAlong(velocity, dir);
            // Same example at closing 10: rate ≈ 11.5 m/s, with the throw capped at 18 m/s.
            float rate = closing * 2f * share * 0.6f;
            var thrown = (launch * rate + Vector3.Up * rate * 0.35f).LimitLength(18.0f);

            // Same example: 0.35*100*0.956 ≈ 33.5.
            float blow = PersonHarm * closing * closing * share;
            _vehicle.Field?.RequestStrikePlayer(_vehicle, player, blow, thrown);
            // The vehicle recoils against the 80 kg person, so the effect on a heavy car is small.
            _vehicle.ApplyCentralImpulse(-launch * PersonMass * rate * 0.8f);

            if (!LaunchOptions.Headless)
            {
                Sfx.Play(SfxCue.HitFlesh, point, 0f);
                if (closing > 7.0f)
                {
                    Sfx.Play(SfxCue.HitDull, point, -4f);
                    ImpactFX.Shake(point, 0.25f, 15f);
                }
            }

            Godot.GD.Print($"[vehicles] {_vehicle.VehicleId} hit a player at {closing:0.0} m/s -> {blow:0} dmg, " +
                           $"thrown {rate:0.0} m/s");
        }

        // Past 32 entries the map is emptied, cancelling every running cooldown.
        if (_recentPeople.Count > 32) _recentPeople.Clear();
    }

    // ---------------------------------------------------------------- world

    private void SweepWorld(Vector3 middle, Vector3 velocity, double now)
    {
        // Relies on Sweep having set _query.Transform on this call.
        _worldQuery.Transform = _query.Transform;
        foreach (var hit in _vehicle.GetWorld3D().DirectSpaceState.IntersectShape(_worldQuery, 8))
        {
            // A body may carry several shapes; the shape index tells which piece was touched.
            if (hit[Interned.Key("collider")].AsGodotObject() is not Godot.Node3D body || !GodotObject.IsInstanceValid(body) || !body.IsInsideTree()) continue;
            // When the contact carries no shape index, -1 is passed on.
            var shape = hit.TryGetValue(Interned.Key("shape"), out var s) ? s.AsInt32()  : -1;

            // Town pieces are resolved first; a town hit skips the chunk lookup.
            var town = TownDamageField.TryKeyOf(body, shape, out var townKey);
            // A build chunk holds many pieces in one body; the field resolves which one was hit.
            int chunkId = 0; BuildRecord chunkRecord = default;
            bool chunked = !town && body is BuildChunkBody
                   && BuildField.Current is { } built
                && built.TryResolveCollider(body, shape, out chunkId, out chunkRecord);
            // Plain bodies use their own position; town and chunk pieces use their recorded
            // position, because one body can hold many pieces.
            var at = body.GlobalPosition;
            if (town)
            {
                // A town key with no placement is dropped.
                if (!TownDamageField.TryPiece(townKey, out _, out var placement, out _)) continue;
                at = new Vector3(placement.X, placement.Y, placement.Z);
            }
            else if (chunked) at = chunkRecord.Position;
            var furniture = FurnitureField.TryKeyOf(body, out var furnitureKey);
            // Tags keep the kinds apart: towns set bit 63, chunks set bit 62 over the chunk id in
            // the low 32 bits, and furniture sets both bits. Other bodies use their instance id.
            ulong key = town ? (ulong)(townKey | long.MinValue)
                          : chunked ? (uint)chunkId | (1UL << 62)
                          : furniture ? (ulong)(furnitureKey | unchecked((long)(3UL << 62)))
                          : body.GetInstanceId();
            if (_recentWorld.TryGetValue(key, out var at0) && now - at0 < Cooldown) continue;

            var closing = Closing(middle, at, velocity, out var dir);
            // Pieces are scored against the box centre, with the target's own velocity ignored.
            if (closing < HarmSpeed) continue;
            // Ram is 0.5*closing²*sqrt(mass/1750): at 10 m/s a 1750 kg car gives 50 and a 7000 kg
            // one gives 100.
            _recentWorld[key] = now;

            // Kinetic energy, scaled by the vehicle's mass against a reference car.
            float ram = (float)(0.5f * closing * closing * Mathf.Sqrt(_vehicle.Mass / ReferenceMass));

            // Order matters: town, chunk and furniture keys are checked before the tree, build
            // piece and stone types.
            if (town) HitTownPiece(townKey, at, dir, closing, ram);
            else if (chunked) HitChunkPiece(chunkId, chunkRecord, dir, closing, ram);
            else if (furniture) HitFurniture(body, furnitureKey, dir, closing, ram);
            else if (body is TreeTrunk trunk) HitTree(trunk, dir, closing, ram); else if (body is BuildPiece piece) { HitPiece(piece, dir, closing, ram); } else if (StoneScatter.Current is { } stone && stone.PieceOf(body, out var cell, out var index)) HitStone(body, cell, index, dir, closing, ram);
        }
        if (_recentWorld.Count > 64) _recentWorld.Clear();
    }

    private void HitTree(TreeTrunk trunk, Vector3 dir, float closing, float ram)
    {
        // Does nothing without a felling field or for a trunk already down.
        if (FellField.Current is not { } fell || fell.IsFelled(trunk.Id)) return;
        var at = trunk.GlobalPosition;

        float health = fell.HealthOf(trunk.Placement);
        // The tree breaks when one ram meets its remaining health.
        bool breaks = ram >= health;

        // A hit to the base, just behind the trunk along the direction of travel.
        var place = trunk.Placement.Position; var flat = new Vector3(dir.X, 0f, dir.Z); flat = flat.LengthSquared() > 0.0001f ? flat.Normalized() : Vector3.Zero;
        // The hit point is 1.5 m back from the trunk base toward the vehicle, on the ground plane.
        fell.RequestRam(trunk.Id, ram, place - flat * 1.5f);
        // A strength of 1 or more means the ram matched the health and gets the breaking effects.
        Effects(DebrisFX.Material.Wood, SfxCue.HitWood, at + Vector3.Up, dir, ram / Mathf.Max(health, 1f));
        Settle(trunk, "tree", dir, closing, ram, health, breaks, 0.0014285714f, "Hit a tree!");
    }

    private void HitStone(Godot.Node3D body, long cell, int index, Vector3 dir, float closing, float ram)
    {
        if (WorldRuntime.Current is not { } world || StoneField.Current is not { } stones) return;
        // The cell key holds cx in its upper 32 bits and cz in its lower 32.
        var cx = (int)(cell >> 32); var cz = (int)cell;
        if (!StoneScatter.TryPlace(world.Surface, cx, cz, out var at, out var tier)) return;

        var body0 = body.GlobalPosition;
        // Health per piece depends on the tier and on how many pieces the cell splits into.
        float health = StoneScatter.HealthOfPiece(tier, StoneScatter.PieceCount(cell, tier));

        // Rocks take half of the ram.
        float blow = ram * 0.5f;
        // Despite its name, this is the break flag passed to Settle.
        bool varies = blow >= health;

        // The strike point sits one unit back from the rock along dir, toward the vehicle.
        stones.RequestStrike(cell, index, blow, at - dir);
        Effects(DebrisFX.Material.Stone, SfxCue.HitDull, body0 + Vector3.Up * 0.4f, dir, blow / Mathf.Max(health, 1f));
        Settle(body, "stone", dir, closing, blow, health, varies, 0.0028571428f, "Hit a rock!");
    }

    private void HitChunkPiece(int pieceId, BuildRecord record, Vector3 dir, float closing, float ram)
    {
        if (BuildField.Current is not { } build) return;

        // A hard wall takes half of the ram.
        bool hard = ItemDatabase.Has(record.ItemId) && Breakage.IsHard(Breakage.OfPiece(ItemDatabase.Get(record.ItemId)));
        // Items missing from the database count as soft and take the full ram.
        float blow = hard ? ram * 0.5f : ram;
        float health = record.Health;
        bool down = blow >= health;

        // Predicted too: a piece with no body of its own has no physics to catch this, and the
        // vehicle would otherwise stand against it for a network round trip.
        build.RequestDamagePiece(pieceId, blow);
        // Only a piece that will go down is predicted.
        if (down) build.PredictDown(pieceId);

        Effects(hard ? DebrisFX.Material.Stone : DebrisFX.Material.Wood,
            SfxCue.HitDull, record.Position + Vector3.Up * 0.8f, dir, blow / Mathf.Max(health, 1f));
        // There is no body to pass, so Settle can't add a collision exception and only slows the
        // vehicle.
        Settle(null, "piece", dir, closing, blow, health, down,
            hard ? 0.0022222223f : 0.0011111111f, "Hit a wall!");
    }

    private void HitPiece(BuildPiece piece, Vector3 dir, float closing, float ram)
    {
        if (BuildField.Current is not { } build) return;

        // A hard wall takes half of the ram.
        bool hard = ItemDatabase.Has(piece.ItemId) && Breakage.IsHard(Breakage.OfPiece(ItemDatabase.Get(piece.ItemId)));
        float blow = hard ? ram * 0.5f : ram;

        var at = piece.GlobalPosition;
        float health = piece.Health;
        bool down = blow >= health;

        // Unlike chunk pieces, no prediction: the piece's own body gets the collision exception in
        // Settle.
        build.RequestDamagePiece(piece.PieceId, blow);

        Effects(hard ? DebrisFX.Material.Stone : DebrisFX.Material.Wood,
            SfxCue.HitDull, at + Vector3.Up * 0.8f, dir, blow / Mathf.Max(health, 1f));
        Settle(piece, "piece", dir, closing, blow, health, down,
            hard ? 0.0022222223f : 0.0011111111f, "Hit a wall!");
    }

    private void HitTownPiece(long key, Vector3 at, Vector3 dir, float closing, float ram)
    {
        // Skips towns with no damage field, pieces already down and keys with no definition.
        if (TownDamageField.Current is not { } towns || towns.IsDown(key) || !TownDamageField.TryPiece(key, out _, out _, out var def)) return;

        float health = towns.HealthOf(key);
        bool hard = Breakage.IsHard(Breakage.OfPiece(def));
        float blow = hard ? ram * 0.5f : ram;
        bool down = blow >= health;
        towns.RequestDamage(key, blow);
        // Predicted like chunk pieces, since Settle gets no body here.
        if (down) WorldRuntime.Current?.Structures?.PredictDown(key);
        Effects(hard ? DebrisFX.Material.Stone : DebrisFX.Material.Wood, SfxCue.HitDull, at + Vector3.Up * 0.8f, dir, blow / Mathf.Max(health, 1f));
        Settle(null, "town " + def.Id, dir, closing, blow, health, down, hard ? 0.0022222223f : 0.0011111111f, "Hit a wall!");
    }

    private void HitFurniture(Godot.Node3D body, long key, Vector3 dir, float closing, float ram)
    {
        // Broken furniture is ignored, so repeat contacts after it breaks do nothing.
        if (FurnitureField.Current is not { } field || field.IsBroken(key)) return;
        float health = field.HealthOf(key);
        bool breaks = ram >= health;
        field.RequestDamage(key, ram);
        Effects(DebrisFX.Material.Wood, SfxCue.HitWood, body.GlobalPosition + Vector3.Up * 0.5f, dir, ram / Mathf.Max(health, 1f));
        // A dent factor of 0 means furniture never damages the vehicle.
        Settle(body, "furniture", dir, closing, ram, health, breaks, 0f, "Hit furniture!");
    }

    // The shared tail of all the world hits: lose the collision with what broke, slow down in
    // proportion to how much of it was left.

    private void Settle(Godot.Node3D body, string what, Vector3 dir, float closing, float blow, float health,
        bool breaks, float dentPerHealth, string message)
    {
        // Unbroken targets get no slowing impulse or dent from this method.
        if (breaks)
        {
            // A null body, as for chunk and town pieces, skips the exception.
            if (GodotObject.IsInstanceValid(body) && body.IsInsideTree())
            {
                // Lets the vehicle drive through what broke instead of stopping on it.
                _vehicle.AddCollisionExceptionWith(body);

                var lend = _vehicle;
                var gone = body;
                // The exception is removed when the body leaves the tree; the one-shot flag
                // disconnects after that call.
                body.Connect(Node.SignalName.TreeExiting, Callable.From(() =>
                {
                    if (GodotObject.IsInstanceValid(lend) && GodotObject.IsInstanceValid(gone) && gone is PhysicsBody3D p)
                        lend.RemoveCollisionExceptionWith(p);
                }), (uint)GodotObject.ConnectFlags.OneShot);
            }

            // Share of speed kept against the stop. Example: health 40, blow 100 gives 0.4;
            // clamped to 0.08..0.85.
            float left = Mathf.Clamp(health / Mathf.Max(blow, 1f), 0.08f, 0.85f);
            // Impulse over mass is the speed change: in that example a 10 m/s ram loses 10*0.4*0.6
            // = 2.4 m/s along dir.
            _vehicle.ApplyCentralImpulse(-dir * closing * left * 0.6f * _vehicle.Mass);
            // Dent scales with the health that was broken through; amounts of 0.005 or less are
            // not reported.
            if (dentPerHealth * health > 0.005f)
                _vehicle.Field?.ReportDamage(_vehicle, _vehicle.Record.Health - dentPerHealth * health,
                    -1, message);
        }

        Godot.GD.Print($"[vehicles] {_vehicle.VehicleId} rammed {what} at {closing:0.0} m/s -> {blow:0} dmg " +
                       $"of {health:0}{(breaks ? ", broke through" : "")}");
    }

    private static void Effects(DebrisFX.Material material, SfxCue cue, Vector3 at, Vector3 dir, float strength)
    {
        // Headless runs get no sound or debris.
        if (LaunchOptions.Headless) return;
        // Strength is blow over health; at 1 or more the target broke, so the cue plays 3 dB
        // louder.
        Sfx.Play(cue, at, strength >= 1f ? 3f : 0f);
        // Debris size runs from 0.8 at a light tap up to 3.
        DebrisFX.Spawn(material, at, dir, Mathf.Clamp(0.8f + strength, 0.8f, 3f), strength >= 1f ? 1.4f : 1f);
        if (strength >= 1f)
        {
            // Metal debris flies back toward the vehicle, 0.8 m on its side of the hit point.
            DebrisFX.Spawn(DebrisFX.Material.Metal, at - dir * 0.8f, -dir, 1f, 0.7f);
            ImpactFX.Shake(at, 0.4f, 20f);
        }
    }
}
