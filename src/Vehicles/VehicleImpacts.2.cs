using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Audio;
using Zalteno.Core.Combat;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Towns;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.World.Furniture;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// Asks the physics space what a moving vehicle's body is overlapping and
/// turns that into hits: other vehicles, animals, players, trees, rocks,
/// build pieces, town pieces and furniture.
///
/// It does not rely on rigidbody contact reporting; it runs shape queries
/// with a box the size of the body instead.
/// </summary>
public sealed class VehicleImpacts
{
    /// <summary>Closing speed from which players and the world are hit.</summary>
    const float HarmSpeed = 3f;
    const float ShoveSpeed = 1.2f;  // below this, nothing is hit
    const float Cooldown = 0.7f;    // seconds before the same target is hit again

    readonly Vehicle _vehicle;
    readonly Vector3 _centre;       // off the body's origin
    readonly BoxShape3D _box;
    readonly PhysicsShapeQueryParameters3D _query;
    readonly PhysicsShapeQueryParameters3D _worldQuery;

    /// <summary>World damage scales with the square root of the mass
    /// against this reference.</summary>
    const float ReferenceMass = 1750f;

    /// <summary>How far ahead, per metre a second, the vehicle query
    /// reaches.</summary>
    const float VehicleLead = 0.45f;

    /// <summary>The box used to look for other vehicles, grown with speed.</summary>
    readonly BoxShape3D _ahead;
    readonly PhysicsShapeQueryParameters3D _vehicleQuery;
    readonly Vector3 _size;
    int _vehicleStep;

    /// <summary>The collision layer players are on.</summary>
    const uint PlayerLayer = 2u;

    /// <summary>Mass assumed for a person when working out the exchange.</summary>
    const float PersonMass = 80f;
    const float PersonHarm = 0.35f;   // upward share of the knock, and damage scale
    readonly PhysicsShapeQueryParameters3D _peopleQuery;

    /// <summary>Other vehicles in front of this one.  Every third tick, and
    /// skipped at a crawl unless the throttle is held.</summary>
    void SweepVehicles(Vector3 velocity, float speed)
    {
        bool held = _vehicle.Throttle > 0.1f;
        // The step counter goes up on every call, even when the sweep is skipped, so the query
        // runs on every third tick no matter how speed changes. When the throttle is held, the
        // sweep still runs at a crawl, so pushing a parked car works.
        if (((_vehicleStep += 1) % 3) != 0
            || (speed < ShoveSpeed && !held)
            || _vehicle.GetWorld3D()?.DirectSpaceState is not { } space)
            return;

        // The reach grows with speed. At 10 m/s it is 1 + 4.5 = 5.5 m, so the box grows by 11 m in
        // length and width.
        float reach = 1f + speed * VehicleLead;
        _ahead.Size = _size + new Vector3(reach * 2f, 0.5f, reach * 2f);
        var world = _vehicle.GlobalTransform;
        // Scale is stripped from the basis, so the widened box keeps the size set just above.
        _vehicleQuery.Transform = new Transform3D(world.Basis.Orthonormalized(), world * _centre);
        double now = Time.GetTicksMsec() / 1000d;

        foreach (var hit in space.IntersectShape(_vehicleQuery, 6))
        {
            var other = PlayerController.VehicleOf(hit[Interned.Key("collider")].AsGodotObject());
            if (other == null || other == _vehicle)
                continue;
            // Only what this one is closing on counts, measured against the
            // other vehicle's own motion.
            Vector3 away = other.GlobalPosition - world.Origin;
            // When the two centres are within 0.1 m of each other, there is no usable direction,
            // so this car's own speed stands in for the approach.
            float approach = away.LengthSquared() > 0.01f
                ? (velocity - other.Motion).Dot(away.Normalized())
                : speed;
            // The other car is bumped when this one closes on it at 0.6 m/s or more, or when the
            // throttle is held at a crawl.
            if (!(approach < 0.6f) || (held && speed < ShoveSpeed))
            {
                // A car that is already simulated takes the bump itself. Otherwise the request to
                // take it over goes through the field.
                if (other.IsSimulating) other.Bump();
                // An empty car that nobody simulates is asked to be taken
                // over, at most once a second.
                else if (other.Pilot == null
                    && (!_asked.TryGetValue(other.VehicleId, out var last) || now - last > 1))
                {
                    // The time is stored before the request is made, so the one-second limit
                    // applies even if the request goes nowhere.
                    _asked[other.VehicleId] = now;
                    _vehicle.Field?.RequestTakeover(other);
                }
            }
        }
    }

    /// <summary>Recent targets, by packed animal key, so one pass through
    /// a herd hits each animal once rather than every tick it overlaps
    /// the box.</summary>
    readonly Dictionary<long, double> _recent = new();
    /// <summary>Recent hits on the world itself, by piece key.</summary>
    readonly Dictionary<ulong, double> _recentWorld = new();
    /// <summary>When each empty car last asked to be taken over.</summary>
    readonly Dictionary<long, double> _asked = new();
    /// <summary>Recent hits on players, by instance id.</summary>
    readonly Dictionary<ulong, double> _recentPeople = new();

    public VehicleImpacts(Vehicle vehicle, Vector3 centre, Vector3 size)
    {
        _vehicle = vehicle;
        _centre = centre;
        _size = size;
        _ahead = new BoxShape3D { Size = size };
        _vehicleQuery = new PhysicsShapeQueryParameters3D
        {
            Shape = _ahead,
            CollisionMask = 2048u,
            CollideWithBodies = true,
            // Never itself.
            Exclude = [vehicle.GetRid()],
        };
        // A touch wider than the body on the sides.
        _box = new BoxShape3D { Size = size + new Vector3(0.3f, 0, 0.3f) };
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
            // Structures, build pieces, foliage, rocks and furniture; not
            // ground and not other vehicles.
            CollisionMask = 25280u,
            CollideWithBodies = true,
        };
    }

    /// <summary>Called once a tick with the body already moved and this
    /// tick's velocity.</summary>
    public void Sweep(Vector3 velocity)
    {
        float speed = velocity.Length();
        SweepVehicles(velocity, speed);
        if (speed < ShoveSpeed)
            return;
        var world = _vehicle.GlobalTransform;
        var middle = world * _centre;
        // SweepPlayers and SweepWorld copy this transform into their own queries, so it must be
        // set before either of them runs. Orthonormalizing strips any scale from the body's basis,
        // so the box keeps its given size in metres.
        _query.Transform = new Transform3D(world.Basis.Orthonormalized(), middle);
        double now = Time.GetTicksMsec() / 1000d;
        // The world takes harm only from HarmSpeed up. Players check that same threshold against
        // their own relative closing speed.
        if (speed >= HarmSpeed)
            SweepWorld(middle, velocity, now);
        SweepPlayers(middle, velocity, now);

        var field = AnimalField.Current;
        if (field == null)
            return;
        // At most 8 overlaps are returned, so in a dense herd some animals may be missed on a
        // given tick.
        var hits = _vehicle.GetWorld3D().DirectSpaceState.IntersectShape(_query, 8);
        if (hits.Count == 0)
            return;

        foreach (var hit in hits)
        {
            var body = hit[Interned.Key("collider")].AsGodotObject();
            var animal = body as Animal
                ?? (body as Node)?.GetOwnerOrNull<Animal>();
            var rec = animal?.Record;
            if (rec == null || rec.IsDead)
                continue;
            long key = rec.Id.Packed;
            if (_recent.TryGetValue(key, out double last)
                && now - last < Cooldown)
                continue;

            // The animal is aimed at half its body height, so the closing direction points at its
            // middle, not its feet.
            var target = animal!.GlobalPosition + Vector3.Up * rec.Species.BodyHeight * 0.5f;
            float closing = Closing(middle, target, velocity, out var dir);
            if (closing < ShoveSpeed)
                continue;
            _recent[key] = now;
            Hit(field, rec, dir, closing, velocity);
        }

        // Past 64 entries the whole map is cleared, and every cooldown starts over with it.
        if (_recent.Count > 64)
            _recent.Clear();
    }

    /// <summary>One animal struck: damage and knockback for it, recoil and
    /// possibly a dent for the vehicle.</summary>
    void Hit(AnimalField field, AnimalRecord rec, Vector3 dir, float closing,
        Vector3 velocity)
    {
        float mine = _vehicle.Mass;
        // The floor of 1 keeps a massless species from zeroing the recoil and the dent.
        float theirs = Mathf.Max(rec.Species.Mass, 1);
        // For example, a 1750 kg car and a 250 kg animal give keep = 0.875. At a closing speed of
        // 10 m/s, carried = 10 × 2 × 0.875 × 0.75 ≈ 13.1 m/s, with about 4.6 m/s of that going
        // upward.
        float keep = mine / (mine + theirs); // how much mass carries on forward
        var thrown = ThrowAlong(velocity, dir);
        float carried = closing * 2f * keep * 0.75f;
        var knock = thrown * carried + Vector3.Up * carried * PersonHarm;
        knock = knock.LimitLength(30f);
        // A light touch below a jog, speed squared and mass share above it.
        float damage = closing < 3f
            ? 0.5f
            : (0.55f * closing * closing * 2f * keep);
        field.RequestDamage(rec.Id, damage, knock, HitZone.Body);
        if (damage > 0)
            _vehicle.Pilot?.Vitals?.RecordMobHit(false);
        // The recoil half of the same exchange.
        _vehicle.ApplyCentralImpulse(-thrown * theirs * carried * 0.8f);
        if (closing >= HarmSpeed && !LaunchOptions.Headless)
        {
            Sfx.Play(SfxCue.HitFlesh, rec.Position + Vector3.Up);
            ImpactFX.Dust(rec.Position + Vector3.Up, thrown + Vector3.Up,
                new Color(0.42f, 0.04f, 0.04f),
                0.5f + closing * 0.06f, 5, 0.7f, closing * 0.4f);
            if (closing > 7f)
            {
                Sfx.Play(SfxCue.HitDull, rec.Position + Vector3.Up, -4f);
                ImpactFX.Shake(rec.Position, 0.2f, 15);
            }
        }
        // Heavy animals hit hard enough dent the vehicle.
        var hurt = theirs < 150
            ? 0
            : theirs / mine * Mathf.Max(0, closing - 6) * 0.03f;
        if (hurt > 0.005f)
            _vehicle.Field?.ReportDamage(_vehicle,
                _vehicle.Record.Health - hurt, -1,
                $"Hit a {rec.Species.DisplayName}!");
        GD.Print($"[vehicles] {_vehicle.VehicleId} hit {rec.Species.Id} {rec.Id} "
            + $"at {closing:0.0} m/s -> {damage:0} dmg, thrown {carried:0.0} m/s");
    }

    /// <summary>How fast things are meeting along the line from the car
    /// to the target - positive when the car is going in.  When the target
    /// sits on the middle, the car's own heading is used, or straight down
    /// if it has none.</summary>
    static float Closing(Vector3 middle, Vector3 target, Vector3 velocity,
        out Vector3 dir)
    {
        var offset = target - middle;
        dir = offset.LengthSquared() > 0.01f
            ? offset.Normalized()
            : velocity.LengthSquared() > 0.01f ? velocity.Normalized() : Vector3.Down;
        return velocity.Dot(dir);
    }

    /// <summary>Where the thing that got hit travels: mostly the car's own
    /// way along the ground, turned partly toward the direction it was hit
    /// from.</summary>
    static Vector3 ThrowAlong(Vector3 velocity, Vector3 dir)
    {
        var across = new Vector3(velocity.X, 0, velocity.Z);
        var away = new Vector3(dir.X, 0, dir.Z);
        // Below 0.5 m/s of ground speed the car's heading is dropped, and the throw follows the
        // hit direction alone.
        across = across.LengthSquared() > 0.25f ? across.Normalized() : Vector3.Zero;
        // A straight vertical hit has no ground direction, so Right is used as the fallback.
        away = away.LengthSquared() > 0.0001f ? away.Normalized() : Vector3.Right;
        var mixed = across * 0.7f + away * 0.3f;
        return mixed.LengthSquared() > 0.01f ? mixed.Normalized() : away;
    }

    void SweepPlayers(Vector3 middle, Vector3 velocity, double now)
    {
        _peopleQuery.Transform = _query.Transform;
        foreach (var hit in _vehicle.GetWorld3D().DirectSpaceState
            .IntersectShape(_peopleQuery, 6))
        {
            var who = hit[Interned.Key("collider")].AsGodotObject() as PlayerController;
            if (who == null || who.IsDead || who.IsSeated)
                continue;
            var key = who.GetInstanceId();
            // Players are keyed by instance id, so a respawned controller counts as a new target.
            if (_recentPeople.TryGetValue(key, out double last) && now - last < Cooldown)
                continue;
            var target = who.GlobalPosition + Vector3.Up;
            // Relative to the player's own movement.
            float closing = Closing(middle, target,
                velocity - who.Velocity, out var dir);
            if (closing < HarmSpeed)
                continue;
            _recentPeople[key] = now;

            // A 1750 kg car against the assumed 80 kg person gives keep ≈ 0.956. At 8 m/s, the
            // damage is 0.35 × 64 × 0.956 ≈ 21 and carried ≈ 9.2 m/s.
            float keep = _vehicle.Mass / (_vehicle.Mass + PersonMass);
            var thrown = ThrowAlong(velocity, dir);
            float carried = closing * 2f * keep * 0.6f;
            var knock = (thrown * carried + Vector3.Up * carried * PersonHarm)
                .LimitLength(18f);
            // Mass share for what gets felt, closing speed squared for how much.
            float damage = PersonHarm * closing * closing * keep;
            _vehicle.Field?.RequestStrikePlayer(_vehicle, who, damage, knock);
            _vehicle.ApplyCentralImpulse(-thrown * PersonMass * carried * 0.8f);
            if (!LaunchOptions.Headless)
            {
                Sfx.Play(SfxCue.HitFlesh, target);
                if (closing > 7f)
                {
                    Sfx.Play(SfxCue.HitDull, target, -4f);
                    ImpactFX.Shake(target, 0.25f, 15);
                }
            }
            GD.Print($"[vehicles] {_vehicle.VehicleId} hit a player at {closing:0.0} m/s "
                + $"-> {damage:0} dmg, thrown {carried:0.0} m/s");
        }

        // Past 32 entries the map is cleared outright, and the cooldowns are lost with it.
        if (_recentPeople.Count > 32)
            _recentPeople.Clear();
    }

    /// <summary>Same query, against what the world is made of instead.</summary>
    void SweepWorld(Vector3 middle, Vector3 velocity, double now)
    {
        _worldQuery.Transform = _query.Transform;
        var hits = _vehicle.GetWorld3D().DirectSpaceState.IntersectShape(_worldQuery, 8);
        foreach (var hit in hits)
        {
            var node = hit[Interned.Key("collider")].AsGodotObject() as Node3D;
            // Colliders that have been freed or taken out of the tree this tick are skipped before
            // they are touched.
            if (node == null || !GodotObject.IsInstanceValid(node) || !node.IsInsideTree())
                continue;
            int shape = hit.TryGetValue(Interned.Key("shape"), out var sv) ? sv.AsInt32() : -1;
            // A town's walls share one collider, so a town piece is keyed
            // by the collider plus the shape the query returned.
            // Everything else keys by instance id.
            bool town = TownDamageField.TryKeyOf(node, shape, out long townKey);
            var at = node.GlobalPosition;
            if (town)
            {
                if (!TownDamageField.TryPiece(townKey,
                    out _, out var p, out _))
                    continue;
                // A town piece shares its collider with the whole zone, so the collider's position
                // says nothing about where the piece is. The piece's own recorded position is used
                // instead.
                at = new Vector3(p.X, p.Y, p.Z);
            }
            bool furn = FurnitureField.TryKeyOf(node, out long fkey);
            // High bits tag town and furniture keys so that all three kinds share one cooldown
            // map. A town key gets the top bit and a furniture key gets the top two.
            ulong key = town ? (ulong)(townKey | long.MinValue)
                : furn ? (ulong)(fkey | unchecked((long)0xC000000000000000UL))
                : node.GetInstanceId();
            if (_recentWorld.TryGetValue(key, out double last) && now - last < Cooldown)
                continue;
            float closing = Closing(middle, at, velocity, out var dir);
            if (closing < HarmSpeed)
                continue;
            _recentWorld[key] = now;
            // Bigger car, harder hit.
            float blow = 0.5f * closing * closing * Mathf.Sqrt(_vehicle.Mass / ReferenceMass);
            if (town)
            {
                HitTownPiece(townKey, at, dir, closing, blow);
                continue;
            }
            if (furn)
            {
                HitFurniture(node, fkey, dir, closing, blow);
                continue;
            }
            if (node is TreeTrunk trunk)
            {
                HitTree(trunk, dir, closing, blow);
                continue;
            }
            if (node is BuildPiece piece)
            {
                HitPiece(piece, dir, closing, blow);
                continue;
            }
            // Rocks last: the scatter works out which rock cell the
            // collider belongs to.
            if (StoneScatter.Current is { } rocks
                && rocks.PieceOf(node, out long cell, out int weight))
                HitStone(node, cell, weight, dir, closing, blow);
        }

        // Past 64 entries the map is cleared outright, and the cooldowns are lost with it.
        if (_recentWorld.Count > 64)
            _recentWorld.Clear();
    }

    /// <summary>One ram worth <paramref name="ram"/> against a tree, felling
    /// it away from the line of travel once its health is used up.</summary>
    void HitTree(TreeTrunk trunk, Vector3 dir, float closing, float ram)
    {
        var fell = FellField.Current;
        if (fell == null || fell.IsFelled(trunk.Id))
            return;
        var at = trunk.GlobalPosition;
        float health = fell.HealthOf(trunk.Placement);
        // Whether the tree breaks is decided against its health before this ram lands.
        bool breaks = ram >= health;
        // Pushed from behind the root, so the tree falls along the line
        // of travel.
        var root = trunk.Placement.Position;
        var across = new Vector3(dir.X, 0, dir.Z);
        across = across.LengthSquared() > 0.0001f ? across.Normalized() : Vector3.Zero;
        // The push point lies 1.5 m behind the root, on the side the car came from.
        fell.RequestRam(trunk.Id, ram, root - across * 1.5f);
        Effects(DebrisFX.Material.Wood, SfxCue.HitWood,
            at + Vector3.Up, dir, ram / Mathf.Max(health, 1));
        Settle(trunk, "tree", dir, closing, ram, health, breaks, 0.0014285714f, "Hit a tree!");
    }

    /// <summary>One ram against a scattered rock, at half strength, measured
    /// against the health of a piece of its tier.</summary>
    void HitStone(Node3D body, long cell, int index, Vector3 dir,
        float closing, float ram)
    {
        if (WorldRuntime.Current is not { } runtime
            || StoneField.Current is not { } rocks)
            return;
        // The cell packs x into the high 32 bits and z into the low 32. The cast to int keeps only
        // the low half.
        int cx = (int)(cell >> 32), cz = (int)cell;
        if (!StoneScatter.TryPlace(runtime.Surface, cx, cz, out var at,
            out var tier))
            return;
        var here = body.GlobalPosition;
        float health = StoneScatter.HealthOfPiece(tier,
            StoneScatter.PieceCount(cell, tier));
        // Rocks take half the blow, and the break check uses that halved figure.
        float harder = ram * 0.5f;
        bool breaks = harder >= health;
        rocks.RequestStrike(cell, index, harder, at - dir);
        Effects(DebrisFX.Material.Stone, SfxCue.HitDull, here + Vector3.Up * 0.4f,
            dir, harder / Mathf.Max(health, 1));
        Settle(body, "stone", dir, closing, harder, health, breaks, 0.0028571428f,
            "Hit a rock!");
    }

    /// <summary>One ram against a player-built piece.</summary>
    void HitPiece(BuildPiece piece, Vector3 dir, float closing, float ram)
    {
        var field = BuildField.Current;
        if (field == null)
            return;
        var at = piece.GlobalPosition;
        float health = piece.Health;
        bool breaks = ram >= health;
        field.RequestDamagePiece(piece.PieceId, ram);
        Effects(DebrisFX.Material.Wood, SfxCue.HitDull,
            at + Vector3.Up * 0.8f, dir, ram / Mathf.Max(health, 1));
        Settle(piece, "piece", dir, closing, ram, health, breaks, 0.0011111111f, "Hit a wall!");
    }

    /// <summary>One world-furniture prop - a post box, fence segment, lamp
    /// post or sign - struck by the car.</summary>
    void HitFurniture(Node3D body, long key, Vector3 dir, float closing, float ram)
    {
        if (FurnitureField.Current is not { } field || field.IsBroken(key))
            return;
        var here = body.GlobalPosition;
        float health = field.HealthOf(key);
        bool breaks = ram >= health;
        field.RequestDamage(key, ram);
        Effects(DebrisFX.Material.Wood, SfxCue.HitWood,
            here + Vector3.Up * 0.5f, dir, ram / Mathf.Max(health, 1));
        Settle(body, "furniture", dir, closing, ram, health, breaks, 0, "Hit furniture!");
    }

    /// <summary>One settlement building piece struck by the car.  Pieces of
    /// tier 2 and up take half the blow.  A town piece shares its collider
    /// with the rest of the zone, so no body is handed to
    /// <see cref="Settle"/>.</summary>
    void HitTownPiece(long key, Vector3 at, Vector3 dir, float closing, float ram)
    {
        if (TownDamageField.Current is not { } field || field.IsDown(key)
            || !TownDamageField.TryPiece(key, out var building, out _, out var def))
            return;
        float health = field.HealthOf(key);
        // The break check and the dent both use the halved blow for tier 2 and up.
        float harder = def.Tier >= 2 ? ram * 0.5f : ram;
        bool breaks = harder >= health;
        field.RequestDamage(key, harder);
        if (breaks)
            WorldRuntime.Current?.Structures?.PredictDown(key);
        Effects(def.Tier < 2 ? DebrisFX.Material.Wood : DebrisFX.Material.Stone,
            SfxCue.HitDull, at + Vector3.Up * 0.8f, dir, harder / Mathf.Max(health, 1));
        Settle(null, "town " + def.Id, dir, closing, harder, health, breaks,
            def.Tier >= 2 ? 0.0022222223f : 0.0011111111f, "Hit a wall!");
    }

    /// <summary>The aftermath of a world hit.  Breaking through stops the
    /// vehicle colliding with the body again, costs it some of its speed
    /// and dents it in proportion to what was broken.  Every hit is logged.
    /// <paramref name="body"/> is null where there is no collider of its
    /// own to except.</summary>
    void Settle(Node3D body, string what, Vector3 dir, float closing, float blow,
        float health, bool breaks, float dentPerHealth, string message)
    {
        if (breaks)
        {
            // Excepting the broken body lets the car drive on through rather than stopping against
            // its collider.
            if (body != null && GodotObject.IsInstanceValid(body) && body.IsInsideTree())
                _vehicle.AddCollisionExceptionWith(body);
            // The clamped share of speed lost grows with how tough the target was. With health 50
            // and blow 100 it is 0.5 × 0.6 = 0.3. An impulse of closing × 0.3 × mass removes 30%
            // of the closing speed along dir.
            float glance = Mathf.Clamp(health / Mathf.Max(blow, 1), 0.08f, 0.85f) * 0.6f;
            _vehicle.ApplyCentralImpulse(-dir * closing * glance * _vehicle.Mass);
            // The dent is a fixed amount per point of health broken. For a tree it is 1/700, so
            // 700 health costs 1.0.
            float hurt = health * dentPerHealth;
            if (hurt > 0.005f)
                _vehicle.Field?.ReportDamage(_vehicle, _vehicle.Record.Health - hurt, -1, message);
        }
        GD.Print($"[vehicles] {_vehicle.VehicleId} rammed {what} at {closing:0.0} m/s "
            + $"-> {blow:0} dmg of {health:0}"
            + (breaks ? ", broke through" : ""));
    }

    /// <summary>Impact sound and debris, louder and with metal and a shake
    /// when the blow was enough to break the target.</summary>
    static void Effects(DebrisFX.Material material, SfxCue cue, Vector3 at,
        Vector3 dir, float strength)
    {
        if (LaunchOptions.Headless)
            return;
        // A strength of 1 or more means the blow met the target's health, which is the break case.
        Sfx.Play(cue, at, strength >= 1f ? 3f : 0f);
        DebrisFX.Spawn(material, at, dir,
            Mathf.Clamp(0.8f + strength, 0.8f, 3f), strength >= 1f ? 1.4f : 1f);
        if (strength >= 1f)
        {
            DebrisFX.Spawn(DebrisFX.Material.Metal, at - dir * 0.8f, -dir, 1,
                0.7f, default(Vector3));
            ImpactFX.Shake(at, 0.4f, 20);
        }
    }
}
