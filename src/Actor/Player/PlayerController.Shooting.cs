using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Client;
using Zalteno.Core.Client.Vitals;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Deposits;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Gen;
using static Zalteno.Core.World.Gen.BiomeTable;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Life.Crowd;
using Zalteno.Core.World.Salvage;
using Zalteno.Core.World.Towns;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Actor.Player;

public partial class PlayerController : CharacterBody3D
{
    /// <summary>
    /// Fire-mode selector: steps the held gun to its next mode through the inventory, clears any burst in
    /// progress and clicks.
    /// </summary>
    private void CycleFireMode(FirearmSpec gun)
    {
        if (gun.Modes.Length < 2 || _heldStack is null || Bag is not { } bag)
        {
            return;
        }

        int at = Array.IndexOf(gun.Modes, CurrentFireMode);
        // When the current mode is not in the list, IndexOf gives -1 and this selects the first
        // mode. The modulo wraps the last mode back to the first.
        bag.Perform(InventoryOp.SetFireMode, SelectedSlot, default, (int)gun.Modes[(at + 1) % gun.Modes.Length]);
        // Without this, taps left from a burst would keep firing under the new mode.
        _burstLeft = 0;
        Sfx.Play(SfxCue.DryFire, HandPosition(), -6f);
    }

    /// <summary>
    /// A failed lookup stores null, so it is retried on the next access.
    /// </summary>
    private PlayerInventory Bag => _inventory ??= GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));

    /// <summary>
    /// With no bag, slot 0 is used.
    /// </summary>
    private SlotRef SelectedSlot => SlotRef.Main(Bag?.Selected ?? 0);

    /// <summary>
    /// One step of the trigger: a pull, one tap of a burst, or a hold on an auto.
    /// </summary>
    private void StepTrigger(FirearmSpec gun, bool attackPressed, bool attackHeld)
    {
        // False when there is no bag or no selected stack, since a null count never compares above
        // zero.
        bool loaded = !IsReloading && Bag?.SelectedStack?.RoundsLoaded > 0;
        var mode = CurrentFireMode;

        // While a burst runs, new presses are ignored until it ends.
        if (_burstLeft > 0)
        {
            // A burst ends early once the gun runs dry.
            if (!loaded)
            {
                _burstLeft = 0;
            }
            else if (_fireCooldown <= 0f && TryFire())
            {
                // Counts down only when a round actually leaves, so taps are spaced by the fire
                // interval.
                _burstLeft--;
            }
        }
        else if (attackPressed)
        {
            // A fresh pull that fires plants the rest of the burst.
            if (TryFire() && mode == FireMode.Burst)
            {
                // The pull itself fired one round, so BurstCount 3 leaves two more taps.
                _burstLeft = gun.BurstCount - 1;
            }
        }
        else if (mode == FireMode.Auto && attackHeld && loaded)
        {
            // Needs a loaded gun, so holding the trigger on an empty auto neither reloads nor
            // dry-fires each frame; only a fresh pull does.
            TryFire();
        }
    }

    /// <summary>
    /// Fires one round of the selected weapon if ready and loaded; an empty gun starts a reload instead,
    /// a broken or blocked one dry-fires.
    /// </summary>
    private bool TryFire()
    {
        if (_firearm is not { } gun || IsReloading || _fireCooldown > 0f || Bag?.SelectedStack is not { } stack)
        {
            return false;
        }

        // The body turns toward the camera even when the pull only dry-fires.
        FaceCamera();
        if (stack.IsBroken)
        {
            _fireCooldown = 0.3f;
            // Max keeps any longer hip-ready time already running.
            _hipReadyTimer = Mathf.Max(_hipReadyTimer, 0.4f);
            Sfx.Play(gun.DryCue, HandPosition());
            ChargeCancelled?.Invoke("broken");
            return false;
        }

        if (stack.RoundsLoaded <= 0)
        {
            if (string.IsNullOrEmpty(Bag.ReloadBlocker(stack)))
            {
                // A reload that cannot start still costs 0.3 s, so a held or repeated pull does
                // not retry every frame.
                if (!TryStartReload())
                {
                    _fireCooldown = 0.3f;
                }
            }
            else
            {
                _fireCooldown = 0.3f;
                _hipReadyTimer = Mathf.Max(_hipReadyTimer, 0.4f);
                Sfx.Play(gun.DryCue, HandPosition());
                ChargeCancelled?.Invoke(stack.Loaded == -1 ? "no magazine" : "empty");
            }

            return false;
        }

        _fireCooldown = gun.FireInterval;
        _fireCycle = gun.FireInterval;
        if (!IsAiming)
        {
            _hipReadyTimer = HipReadySeconds;
        }

        var record = LaunchBullet(gun, stack.Definition);
        AimFocus = 0f;
        _concentratingCrossbow = false;

        // The pull, then the wear it costs.
        Bag.Perform(InventoryOp.Fire, SelectedSlot, default, 0);
        NotifyCrossbowShot();

        // Read after the Fire op, so it sees the count that op leaves and catches the last round.
        if (gun.UsesMagazine && stack.RoundsLoaded <= 0)
        {
            // The last round out locks the bolt a moment later.
            GetTree().CreateTimer(0.12, true).Timeout += () =>
            {
                if (IsInsideTree())
                {
                    Sfx.Play(SfxCue.BoltLock, HandPosition());
                }
            };
        }
        Bag.Perform(InventoryOp.Wear, SelectedSlot, default, 0);
        LastShot = record;
        ShotIndex++;

        PlayShotEffects(record);
        KickCamera(gun);
        AlertListeners(gun.Loudness, NetworkService.Instance.LocalPeerId);

        if (IsAuthority)
        {
            Stats.CharacterStatsTracker.Current?.RecordShotFired();
        }

        return true;
    }

    /// <summary>
    /// Launches the shot's projectiles along the camera aim, one per pellet, and returns the record the
    /// tracer uses.
    /// </summary>
    private ShotRecord LaunchBullet(FirearmSpec gun, ItemDefinition item)
    {
        var muzzle = MuzzlePosition();
        var camera = GetViewport()?.GetCamera3D();
        // Without a camera, a level aim from the model's yaw is used.
        var forward = camera != null ? -camera.GlobalTransform.Basis.Z : new Vector3(-Mathf.Sin(_modelYaw), 0f, -Mathf.Cos(_modelYaw));
        var aim = forward;

        float spread = SpreadOf(gun);
        // Spread scatters around the zeroed aim, so zeroing holds for every shot.
        var axis = Scatter(Zeroed(aim, gun), Mathf.DegToRad(spread));
        LastShotMsec = Time.GetTicksMsec();

        // The shot starts on the camera ray, moved forward to the body's chest plane; if anything lies
        // between the chest and that start, or just ahead of the chest, it starts from the chest instead.
        var origin = camera?.GlobalPosition ?? muzzle;
        var geometry = GlobalPosition + Vector3.Up * 1.4f;
        // Projects the chest-minus-camera offset onto the aim and moves the start that far along
        // the ray. Example: a camera 3 m behind the chest along the aim starts the shot 3 m ahead.
        // Max(0) stops it moving backward when the camera is already past the chest.
        origin += aim * Mathf.Max(0f, (geometry - origin).Dot(aim));
        var space = GetWorld3D()?.DirectSpaceState;

        if (space is not null)
        {
            // Ignores the shooter's own body and the vehicle they are seated in.
            var exclude = new Godot.Collections.Array<Rid> { GetRid() };
            if (CurrentSeat?.Vehicle is { } own)
            {
                exclude.Add(own.GetRid());
            }

            // The first ray catches a wall between the chest and the moved start; the second
            // probes ahead of the chest at least 0.1 m. Either hit puts both origin and muzzle at
            // the chest, so a shot never starts beyond a wall.
            var aimHit = Rays.Cast(space, geometry, origin, BulletMask, exclude, false);
            float geometryReach = (float)Mathf.Max(0.1, (origin - geometry).Dot(axis));
            var geometryHit = Rays.Cast(space, geometry, geometry + axis * geometryReach, BulletMask, exclude, false);
            if (aimHit.Collided || geometryHit.Collided)
            {
                origin = geometry;
                muzzle = geometry;
            }
        }

        if (TraceShots)
        {
            GD.Print($"[gun] shot from {origin.Snapped(Vector3.One * 0.01f)} dir {axis.Snapped(Vector3.One * 0.001f)}");
        }

        // Drawn weapons scale speed and damage by how long the draw was held.
        float draw = gun.Draws ? FirearmSpec.DrawSpeed(_loosedAt) : 1f;
        // An item with no positive damage falls back to 20.
        float payload = (item.Damage > 0f ? item.Damage : 20f) * (gun.Draws ? FirearmSpec.DrawDamage(_loosedAt) : 1f);
        int pellets = Mathf.Max(1, gun.Pellets);
        float perPellet = gun.PelletDamage(payload);
        float knockback = gun.PelletKnockback(item.Knockback);
        float spreadRadians = Mathf.DegToRad(gun.PelletSpread);
        // The first step uses the physics delta even when fired from elsewhere.
        float dt = (float)GetPhysicsProcessDeltaTime();
        // The tracer end is scaled by draw, like the speed.
        var reach = origin + axis * gun.Range * draw;

        for (int i = 0; i < pellets; i++)
        {
            // One pellet goes dead ahead; a shell's load fans over its cone.
            var dir = pellets > 1 && spreadRadians > 0f ? Scatter(axis, spreadRadians) : axis;
            var bullet = new Bullet
            {
                Origin = origin,
                Position = origin,
                Velocity = dir * gun.MuzzleVelocity * draw,
                Gun = gun,
                Damage = perPellet,
                Knockback = knockback,
            };

            if (space is not null)
            {
                // A living animal whose hit rig overlaps the start point is struck at once.
                var bush = HitBoxAround(space, origin, dir);
                if (bush.Collided)
                {
                    QueueImpact(ResolveHit(bullet, bush));
                    continue;
                }
            }

            // Each pellet gets its first step in the launch frame and is kept in flight only if
            // that step did not end it.
            if (!StepBullet(bullet, dt))
            {
                _bullets.Add(bullet);
            }
        }

        // The tracer record carries no impact; hits are queued on their own as each round lands.
        return new ShotRecord(muzzle, reach, Vector3.Up, GunFx.Impact.None);
    }

    /// <summary>
    /// The hit rigs of living animals overlapping the point, reported as a hit there facing back along the
    /// shot; a head shape outranks any other shape.
    /// </summary>
    private static RayHit HitBoxAround(PhysicsDirectSpaceState3D space, Vector3 point, Vector3 dir)
    {
        var logged = Rays.At(space, point, 1024u, true, 8);
        var best = RayHit.Miss;
        bool bestIsHead = false;
        foreach (Godot.Collections.Dictionary hit in logged)
        {
            if (hit.TryGetValue("collider", out var collider) && (collider.AsGodotObject() as HitRig) is { } rig)
            {
                var animal = AnimalOf(rig);
                if (animal?.Record is { IsDead: false })
                {
                    // A hit with no shape entry counts as shape 0.
                    int shapeIndex = hit.TryGetValue("shape", out var shape) ? shape.AsInt32() : 0;
                    bool isHead = rig.ZoneOfShape(shapeIndex) == HitZone.Head;
                    // The first hit is kept until a head shape arrives; once a head is held,
                    // nothing replaces it.
                    if (best.Collided && (bestIsHead || !isHead))
                    {
                        continue;
                    }

                    bestIsHead = isHead;
                    best = new RayHit(
                        Collided: true,
                        Position: point,
                        Normal: -dir,
                        Collider: rig,
                        Rid: hit.TryGetValue("rid", out var rid) ? rid.AsRid() : default,
                        Shape: shapeIndex);
                }
            }
        }

        return best;
    }

    /// <summary>Raises the aim to make up for the drop over the gun's zero distance.</summary>
    private static Vector3 Zeroed(Vector3 forward, FirearmSpec gun)
    {
        // The part of Up perpendicular to the aim, assuming a unit aim. Near-vertical aims leave
        // almost nothing, so no correction is applied.
        var up = Vector3.Up - forward * forward.Y;
        if (gun.Zero <= 0f || up.LengthSquared() < 1e-4f)
        {
            return forward;
        }

        float v = gun.MuzzleVelocity;
        // Drop over the zero distance is g·t²/2 with t = Zero/v; dividing by Zero gives a small
        // angle g·Zero/(2v²). Example: g 10, Zero 100 m, 400 m/s gives 1000/320000 ≈ 0.003, about
        // 0.18°.
        float drop = BulletGravity * gun.Zero / (2f * v * v);
        return (forward + up.Normalized() * drop).Normalized();
    }

    private void TickBullets(float dt)
    {
        // The hit rig stays at full rate while rounds are in flight, or while a gun is held on the
        // simulating side, so its shapes match what is drawn when struck.
        if (_bullets.Count > 0 || (Simulated && _firearm is not null)) HitRig.KeepFullRate();
        // Runs backward so RemoveAt does not skip the next round.
        for (int i = _bullets.Count - 1; i >= 0; i--)
        {
            if (StepBullet(_bullets[i], dt))
            {
                _bullets.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Advances one projectile a frame under gravity, checks its lane and resolves the first contact.
    /// Returns whether it is done.
    /// </summary>
    private bool StepBullet(Bullet bullet, float dt)
    {
        if (!IsInsideTree())
        {
            return true; // freed mid-flight
        }

        var from = bullet.Position;
        // Bush passes bring rounds under this floor. A round with 0.72 pace drops to about 0.27 of
        // muzzle speed after four bushes and ends. A draw scale under 0.3 ends the round on its
        // first step.
        if (bullet.Velocity.Length() < bullet.Gun.MuzzleVelocity * 0.3f)
        {
            return true; // too slow to do harm
        }

        // Exact constant-acceleration step: position uses the velocity at the start of the frame,
        // so velocity must be updated only after this line.
        var stepTo = from + bullet.Velocity * dt + Vector3.Down * (0.5f * BulletGravity * dt * dt);
        bullet.Velocity += Vector3.Down * (BulletGravity * dt);
        var exclude = new Godot.Collections.Array<Rid> { GetRid() };
        if (CurrentSeat?.Vehicle is { } own)
        {
            exclude.Add(own.GetRid()); // own hull, same rule as the hitscan lane
        }

        var hit = CastBullet(bullet, from, stepTo, exclude);

        // Structural rounds can fell far trees along the segment.
        if (bullet.Gun.Structural > 0f
            && hit.Collider is not TreeTrunk
            && StrikeFarTree(bullet, from, hit.Collided ? hit.Position : stepTo, out var farFell))
        {
            QueueImpact(farFell);
            return true;
        }

        // Animals drawn by the crowd renderer are cast along the same segment.
        if (CrowdRenderer.Current is { } crowd
            && crowd.Cast(from, hit.Collided ? hit.Position : stepTo, out var crowdRecord, out var crowdPoint, out var crowdZone, out _)
            && crowdRecord is not null)
        {
            QueueImpact(ShootCrowd(bullet, crowdRecord, crowdPoint, crowdZone, (stepTo - from).Normalized()));
            return true;
        }

        if (hit.Collided)
        {
            var impact = ResolveHit(bullet, hit);
            QueueImpact(impact);
            if (bullet.Gun.Recover > 0f && Recoverable(impact.Impact))
            {
                // Lifted 5 cm off the surface along the normal.
                Bag?.ReportSpent(bullet.Gun.AmmoItem, impact.At + impact.Normal * 0.05f);
            }

            return true;
        }

        bullet.Flown += (float)from.DistanceTo(stepTo);
        bullet.Position = stepTo;
        if (bullet.Flown >= bullet.Gun.Range)
        {
            if (TraceShots)
            {
                GD.Print($"[gun] round spent at {stepTo.Snapped(Vector3.One * 0.01f)} after {bullet.Flown:0} m");
            }
            return true;
        }
        return false;
    }

    /// <summary>Impacts that leave the spent ammo where it can be picked up again.</summary>
    internal static bool Recoverable(GunFx.Impact impact) => impact is
        GunFx.Impact.Ground or GunFx.Impact.Wood or GunFx.Impact.Stone or GunFx.Impact.Snow;

    /// <summary>The share of the range covered between two points, clamped between the slowest draw speed
    /// and 1; 1 when there is no range.</summary>
    internal static float ShotSpeed(Vector3 from, Vector3 to, float range) => (float)(range <= 0f
        ? 1d
        : Mathf.Clamp(from.DistanceTo(to) / range, FirearmSpec.DrawSpeed(0f), 1d));

    /// <summary>
    /// Casts one bullet step. Non-solid foliage is passed through, slowing and scattering the round; after
    /// eight such passes the cast ignores foliage.
    /// </summary>
    private RayHit CastBullet(Bullet bullet, Vector3 from, Vector3 to, Godot.Collections.Array<Rid> exclusions)
    {
        var space = GetWorld3D().DirectSpaceState;
        const uint mask = 8555969u;
        // Each pass casts again from the same start, skipping the bushes passed so far.
        for (int i = 0; i < 8; i++) // at most eight bushes per step
        {
            var hit = Rays.Cast(space, from, to, mask, exclusions, true);
            if (hit.Collider is not FoliageHitbox foliage || foliage.Solid)
            {
                return hit;
            }

            RustleFoliage(bullet, hit);
            ThroughBush(bullet);
            // Later casts skip this bush. The list is built fresh for each step, so exclusions do
            // not carry over to the next frame.
            exclusions.Add(hit.Rid);
        }

        return Rays.Cast(space, from, to, BulletMask, exclusions, true);
    }

    /// <summary>Share of speed kept and spread in degrees for a round passing through foliage.</summary>
    internal static (float Pace, float Spread) BushDrag(FirearmSpec gun) => gun.Visible
        ? (0.72f, 7f)
        : (0.9f, 2f);

    /// <summary>
    /// A round passing through foliage keeps a share of its speed, scatters, and loses damage with the
    /// square of that share.
    /// </summary>
    private void ThroughBush(Bullet bullet)
    {
        var (pace, spread) = BushDrag(bullet.Gun);

        bullet.Velocity = Scatter(bullet.Velocity.Normalized(), Mathf.DegToRad(spread)) * (bullet.Velocity.Length() * pace);
        // Damage falls with the square of speed kept. Example: pace 0.9 leaves 0.81 of the damage,
        // 0.72 leaves about 0.52.
        bullet.Damage *= pace * pace;
    }

    /// <summary>
    /// A round brushing foliage leaves a puff where it went; at most two per round.
    /// </summary>
    private void RustleFoliage(Bullet bullet, RayHit hit)
    {
        if (bullet.Rustled >= 2)
        {
            return;
        }

        bullet.Rustled++;
        var impact = new ImpactRecord(hit.Position, -bullet.Velocity.Normalized(), GunFx.Impact.Foliage);
        // Foliage puffs fill the pending queue only up to 6, leaving room for real hits; the
        // effect still plays either way.
        if (PendingImpacts.Count < 6)
        {
            PendingImpacts.Enqueue(impact);
        }

        PlayImpactEffects(impact);
    }

    /// <summary>
    /// Queues an impact, dropping the oldest once 32 are pending, and plays it right away.
    /// </summary>
    private void QueueImpact(ImpactRecord impact)
    {
        // Keeps at most 32 pending; the oldest goes first.
        if (PendingImpacts.Count >= 32)
        {
            PendingImpacts.Dequeue();
        }

        PendingImpacts.Enqueue(impact);
        PlayImpactEffects(impact);
    }

    /// <summary>A round striking an animal drawn by the crowd renderer: damage by range and zone, requested
    /// from the animal field.</summary>
    private ImpactRecord ShootCrowd(Bullet bullet, AnimalRecord record, Vector3 point, HitZone zone, Vector3 dir)
    {
        // Falloff uses straight-line distance from the shot origin, not the path flown.
        float range = (float)bullet.Origin.DistanceTo(point);
        float damage = bullet.Damage * Falloff(bullet.Gun, range);
        float zoned = HitZones.Apply(damage, zone);
        float speed = Knockback.Speed(bullet.Knockback, Strength, record.Species.Mass);
        var impulse = Knockback.Impulse(GlobalPosition, point, speed, bullet.Velocity.Normalized());
        GD.Print($"[combat] shot a far {record.Species.DisplayName} in the {HitZones.Label(zone)} at {range:0.0} m for {zoned:0.#}");
        DamageNumbersView.Spawn(point + Vector3.Up * 0.2f, zoned, zone == HitZone.Head);

        // Server-committed: the animal field applies the damage.
        AnimalField.Current?.RequestDamage(record.Id, damage, impulse, zone);

        if (zoned > 0f)
        {
            Vitals?.RecordMobHit(zone == HitZone.Head);
            if (IsAuthority)
            {
                Stats.CharacterStatsTracker.Current?.RecordShotHit(zone == HitZone.Head, zoned);
            }
        }
        return new ImpactRecord(point, -dir, GunFx.Impact.Flesh);
    }

    private ImpactRecord ResolveHit(Bullet bullet, RayHit hit)
    {
        var point = hit.Position;
        var normal = hit.Normal;
        var collider = hit.Collider;
        var range = (float)bullet.Origin.DistanceTo(point);
        if (TraceShots)
        {
            GD.Print($"[gun] round hit {(collider as Node)?.Name} at {point.Snapped(Vector3.One * 0.01f)} " +
                     $"({range:0.0} m, {bullet.Flown / Mathf.Max(bullet.Gun.MuzzleVelocity, 1f):0.000} s)");
        }

        // Another player's hit rig.
        var hitRig = collider as HitRig;
        if (hitRig?.Player is { } target && target != this)
        {
            return ShootPlayer(bullet, target, hitRig, hit, range);
        }

        if (AnimalOf(collider) is { } animal && !animal.Record.IsDead)
        {
            float payload = bullet.Damage * Falloff(bullet.Gun, range);

            // The rig's shape mapping when struck through a hit rig; otherwise classified by the point.
            var zone = hitRig is not null ? hitRig.ZoneOfShape(hit.Shape) : HitZones.Classify(animal.Record, point);
            float damage = HitZones.Apply(payload, zone);
            float speed = Knockback.Speed(bullet.Knockback, Strength, animal.Record.Species.Mass);
            var impulse = Knockback.Impulse(GlobalPosition, animal.Record.Position, speed, bullet.Velocity.Normalized());
            GD.Print($"[combat] shot {animal.Record.Species.DisplayName} in the {HitZones.Label(zone)} " +
                     $"at {range:0.0} m for {damage:0.#} " +
                     $"(HP: {animal.Record.Health:0.#}/{animal.Record.Species.MaxHealth:0.#})");
            DamageNumbersView.Spawn(point + Vector3.Up * 0.2f, damage, zone == HitZone.Head);

            // Server-committed: the animal field applies the damage.
            AnimalField.Current?.RequestDamage(animal.Record.Id, payload, impulse, zone);

            if (damage > 0f)
            {
                Vitals?.RecordMobHit(zone == HitZone.Head);
                if (IsAuthority)
                {
                    Stats.CharacterStatsTracker.Current?.RecordShotHit(zone == HitZone.Head, damage);
                    // Estimated kill credit from the local health mirror; the true resolution is server-side.
                    if (animal.Record.Health - damage <= 0f)
                    {
                        Stats.CharacterStatsTracker.Current?.RecordCreatureKilled();
                    }
                }
            }

            return new ImpactRecord(point, normal, GunFx.Impact.Flesh);
        }

        if (VehicleOf(collider) is { } vehicle)
        {
            float range1 = range;
            float vDamage = bullet.Damage * Falloff(bullet.Gun, range1);

            if (TraceShots)
            {
                GD.Print($"[combat] shot vehicle {vehicle.Record.Spec.Name} ({vehicle.VehicleId}) at {range1:0.0} m for {vDamage:0.#} dmg " +
                         $"(Health: {vehicle.Record.Health * 100f:0.#}%)");
            }
            DamageNumbersView.Spawn(point + Vector3.Up * 0.2f, vDamage, false);

            // Server-committed through the vehicle's own field, or the current one.
            (vehicle.Field ?? VehicleField.Current)?.RequestDamage(vehicle.VehicleId, vDamage);
            return new ImpactRecord(point, normal, GunFx.Impact.Metal);
        }

        if (StrikeStructure(bullet, hit, range) is { } fx)
        {
            if (!bullet.Gun.Visible)
            {
                FireField.Current?.RequestBulletImpact(point);
            }

            return new ImpactRecord(point, normal, fx);
        }

        var impact = collider switch
        {
            TreeTrunk or FallingTree or BuildPiece or BuildChunkBody => GunFx.Impact.Wood,
            FoliageHitbox => GunFx.Impact.Wood,
            SalvagePile => GunFx.Impact.Metal,
            TownBody or SettlementDoor => TownImpact(collider, hit.Shape),
            _ when IsRockPiece(collider) => GunFx.Impact.Stone,
            _ => GroundImpact(point),
        };

        // Rounds that are not Visible start a fire request at the point, except on water.
        if (!bullet.Gun.Visible && impact != GunFx.Impact.Water)
        {
            FireField.Current?.RequestBulletImpact(point);
        }

        // Ground, stone and snow strikes may spring a forage node nearby; foliage strikes do not.
        if (impact is GunFx.Impact.Ground or GunFx.Impact.Stone or GunFx.Impact.Snow && collider is not FoliageHitbox)
        {
            ShatterForage(point, bullet.Velocity.Normalized());
        }

        return new ImpactRecord(point, normal, impact);
    }

    /// <summary>Asks the bush-cut field to shatter a forage node near the impact.</summary>
    private static void ShatterForage(Vector3 point, Vector3 dir)
    {
        var world = WorldRuntime.Current;
        if (world is not null && BushCutField.Current is { } field && BushCutField.ForageAt(world, point, 0.22f) is { } at)
        {
            field.RequestShatter(at, point - dir);
        }
    }

    /// <summary>Whether the collider is a piece of a stone or deposit scatter.</summary>
    private static bool IsRockPiece(GodotObject collider) => collider is not null
        && ((StoneScatter.Current is { } scatter && scatter.PieceOf(collider, out _, out _))
            || (DepositScatter.Current is { } deposits && deposits.PieceOf(collider, out _, out _)));

    /// <summary>Water at the point outranks dry ground; snow cover comes next.</summary>
    private static GunFx.Impact GroundImpact(Vector3 point)
    {
        var world = WorldRuntime.Current;
        // Sampled 5 cm below the point so a hit right at the surface still reads as water.
        if (world is not null && WaterLevel.At(world.Field, (float)point.X, (float)point.Z, (float)(point.Y - 0.05),
                out _))
        {
            return GunFx.Impact.Water;
        }

        // With no world, the biome reads as plains.
        var biome = world?.BiomeAt((float)point.X, (float)point.Z) ?? Biome.Plains;
        // Snow needs cover above 0.15; glacier ground falls through to the debris material
        // instead.
        if ((WeatherManager.Instance?.SnowCover ?? 0f) > 0.15f && biome != Biome.Glacier)
        {
            return GunFx.Impact.Snow;
        }

        return DebrisFX.ForGround(biome) == DebrisFX.Material.Stone ? GunFx.Impact.Stone : GunFx.Impact.Ground;
    }

    public static Animal AnimalOf(GodotObject collider) => collider switch
    {
        HitRig { Body: { } body } => body,
        Animal animal => animal,
        Node node => node.GetOwnerOrNull<Animal>(),
        _ => null,
    };

    /// <summary>A vehicle the round struck: the collider itself or its nearest vehicle ancestor.</summary>
    public static Vehicle VehicleOf(GodotObject collider)
    {
        if (collider is Vehicle direct)
        {
            return direct;
        }

        // Walks parents, so a part nested anywhere under a vehicle counts as that vehicle.
        for (Node node = collider as Node; node is not null; node = node.GetParent())
        {
            if (node is Vehicle vehicle)
            {
                return vehicle;
            }
        }

        return null;
    }

    /// <summary>
    /// A random direction inside a cone whose half-angle is in radians.
    /// </summary>
    private Vector3 Scatter(Vector3 axis, float halfAngle)
    {
        if (halfAngle <= 0f)
        {
            return axis.Normalized();
        }

        // Any vector off the axis, to complete the tangent-plane basis around it.
        var helper = Mathf.Abs(axis.Dot(Vector3.Up)) > 0.95f ? Vector3.Right : Vector3.Up;
        var tangent = axis.Cross(helper).Normalized();
        var bitangent = axis.Cross(tangent).Normalized();

        // Radius weighted toward the axis.
        float radius = (float)(halfAngle * Mathf.Sqrt(_spreadRng.Randf()) * _spreadRng.Randf());
        float azimuth = (float)(_spreadRng.Randf() * Mathf.Pi * 2f);
        // With a unit axis, the tangent offsets of Tan(radius) put the result exactly radius off
        // the axis.
        return (axis
            + tangent * Mathf.Tan(radius) * Mathf.Cos(azimuth)
            + bitangent * Mathf.Tan(radius) * Mathf.Sin(azimuth)).Normalized();
    }
}
