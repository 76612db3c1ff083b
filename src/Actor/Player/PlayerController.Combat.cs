using System;
using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Audio;
using Zalteno.Core.Client.Vitals;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Stats;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Deposits;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Salvage;
using Zalteno.Core.World.Towns;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Actor.Player;

/// Player combat: melee strikes on vehicles, firearms, the door gun, bullet
/// simulation and the per-surface reaction to what bullets hit.
public partial class PlayerController
{
    /// Melee against vehicles: every hull inside the swing's shape is struck once
    /// per attack.
    private void StrikeVehiclesInFront(Vector3 center, Shape3D shape, Transform3D shapeXform, float damage)
    {
        var field = VehicleField.Current;
        if (field is null) return;
        var space = GetWorld3D()?.DirectSpaceState;
        if (space is null) return;

        var query = new PhysicsShapeQueryParameters3D
        {
            Shape = shape,
            Transform = shapeXform,
            CollisionMask = 2048u,
            CollideWithBodies = true,
            CollideWithAreas = false,
            Exclude = new Godot.Collections.Array<Rid> { GetRid() },
        };
        // Only the first 4 overlaps are considered per query.
        foreach (var result in space.IntersectShape(query, 4))
        {
            var vehicle = VehicleOf(result[Interned.Key("collider")].AsGodotObject());
            // The set filled during this attack makes sure a vehicle with several colliders is
            // struck only once per swing.
            if (vehicle is null || !_struckTargetsThisAttack.Add(vehicle.GetInstanceId())) continue;
            var at = vehicle.GlobalPosition + Vector3.Up * 1f;
            // The sound plays on every peer, but only the simulating side shows the hit and
            // requests damage.
            Sfx.Play(SfxCue.HitDull, at, 0f);
            if (!Simulated) continue;
            ShowHit(at, damage, false);
            field.RequestDamage(vehicle.VehicleId, damage);
        }
    }

    /// The point on the given vehicle's hull a short ray along the direction
    /// reaches, or null when it reaches nothing or something else.
    private Vector3? HullPoint(PhysicsDirectSpaceState3D space, Vehicle vehicle, Vector3 from, Vector3 direction)
    {
        // Reaches at most 3.5 m and ignores the player's own body.
        var hit = Rays.Cast(space, from, from + direction.Normalized() * 3.5f, 2048u, GetRid(), false);
        if (!hit.Collided || hit.Collider != vehicle) return null;
        return hit.Position;
    }

    /// Wears the held item once per attack that connected.
    private void WearHeldOnHit(bool connected)
    {
        // The flag makes a swing that strikes several targets cost only one wear.
        if (!Simulated || !connected || _wornThisAttack) return;
        var bag = Bag;
        if (bag is null) return;
        _wornThisAttack = true;
        var stack = bag.SelectedStack;
        if (stack is not null && !stack.IsEmpty && !stack.IsBroken && stack.TracksCondition && stack.Definition.Uses > 0)
            bag.Perform(InventoryOp.Wear, SelectedSlot, default(SlotRef), 0);
    }

    /// The pistol's hold, socket-local, so where it sits does not depend on how
    /// the hand happens to be posed.
    public static Vector3 PistolSocketDegrees
    {
        get => GunHold.Pistol.SocketDegrees;
        set => GunHold.Pistol.SocketDegrees = value;
    }
    public static Vector3 PistolSocketPosition
    {
        get => GunHold.Pistol.SocketPosition;
        set => GunHold.Pistol.SocketPosition = value;
    }
    public static bool TraceShots { get; set; }

    /// Ray-based: the gun swings toward where the camera points, and fires on
    /// attack unless it is cooling down or overheated.
    private void StepMountedGun(float dt)
    {
        var gun = MountedGun;
        if (gun is null) return;
        var camera = GetViewport()?.GetCamera3D();
        var space = GetWorld3D()?.DirectSpaceState;
        if (camera is null || space is null) return;

        var eye = camera.GlobalPosition;
        var look = -camera.GlobalTransform.Basis.Z;
        var far = eye + look * DoorGunSpec.Range;
        // The player and the helicopter are excluded, so the aim ray cannot stop on the aircraft
        // carrying the gun.
        var sky = new Godot.Collections.Array<Rid> { GetRid(), gun.Vehicle.GetRid() };
        var hit = Rays.Cast(space, eye, far, BulletMask, sky, true);
        // The aim falls back to the full range point when the ray meets nothing, so the gun still
        // swings toward the open sky.
        var target = DebugGunTarget ?? (hit.Collided ? (Vector3)hit.Position : far);

        gun.Bore(out var muzzle, out _);
        gun.AimAlong(target - muzzle, dt);
        if (!InputEnabled || IsDead || !Pressed("attack") || gun.Cooldown > 0f) return;
        if (gun.Overheated)
        {
            // Firing while overheated does not fire at all; it blocks the gun for HeavyChargeFrom
            // seconds and dry-fires.
            gun.Cooldown = HeavyChargeFrom;
            Sfx.Play(SfxCue.DryFire, muzzle, -4f);
            return;
        }
        FireMountedGun(gun, target);
    }

    /// The round leaves the barrel along the gun's own facing, zeroed at the
    /// distance to the aimed point.
    private void FireMountedGun(Helicopter.DoorGun gun, Vector3 target)
    {
        gun.Bore(out var muzzle, out var forward);
        // The zero is the distance to the aimed point, capped at the gun's range, so the round
        // drops onto what the camera points at.
        var weapon = DoorGunSpec with { Zero = Mathf.Min(muzzle.DistanceTo(target), DoorGunSpec.Range) };
        var dir = Zeroed(forward, weapon);
        dir = Scatter(dir, Mathf.DegToRad(weapon.HipSpread));
        LastShotMsec = Time.GetTicksMsec();
        if (TraceShots)
        {
            GD.Print($"[gun] door gun from {muzzle.Snapped(Vector3.One * 0.01f)} dir {dir.Snapped(Vector3.One * 0.001f)} " +
                     $"at {target.Snapped(Vector3.One * 0.1f)} yaw {Mathf.RadToDeg(gun.Yaw):0} pitch {Mathf.RadToDeg(gun.Pitch):0} " +
                     $"heat {gun.Heat:0.00}");
        }

        var bullet = new Bullet
        {
            Origin = muzzle, Position = muzzle,
            Velocity = dir * weapon.MuzzleVelocity,
            Gun = weapon, Damage = DoorGunDamage, Knockback = 2f,
        };
        // Step once immediately, as LaunchBullet does.
        if (!StepBullet(bullet, (float)GetPhysicsProcessDeltaTime())) _bullets.Add(bullet);

        // Fired reports whether this shot tipped the gun into overheating; the warning is sent
        // only then.
        if (gun.Fired(weapon.FireInterval)) gun.Vehicle.Field?.Tell(this, "The barrel is too hot: let it cool.");

        var record = new ShotRecord(muzzle, muzzle + dir * weapon.Range, Vector3.Up, GunFx.Impact.None);
        LastShot = record;
        ShotIndex++;
        PlayShotEffects(record);
        KickCamera(weapon);
        AlertListeners(weapon.Loudness, Zalteno.Core.Net.NetworkService.Instance.LocalPeerId);

    }

    /// <summary>
    /// A stored mode that this gun does not offer falls back to its first mode, so the result is
    /// always one of gun.Modes. That keeps the IndexOf in CycleFireMode from ever being −1.
    /// </summary>
    public FireMode CurrentFireMode =>
        _firearm is not { } gun || _heldStack is not { } stack
            ? FireMode.Single
            : Array.IndexOf(gun.Modes, stack.Mode) < 0 ? gun.Modes[0] : stack.Mode;

    // ---- firearms -----------------------------------------------------

    public bool HoldingFirearm => _firearm is not null;

    /// The key of the model in hand: the item id, plus its mods when it has any.
    public string HeldKey => _heldMods.Length > 0 ? HeldItemId + "|" + _heldMods : HeldItemId;

    /// Cone half-angle for the gun in hand, in degrees, for the crosshair to draw.
    public float SpreadDegrees =>
        MountedGun is not null ? DoorGunSpec.HipSpread : _firearm is not { } gun ? 0f : SpreadOf(gun);
    /// <summary>
    /// Spread grows with movement, up to ×2.5 at run speed or faster. For example, a 2° hip spread
    /// becomes 5° at full run.
    /// </summary>
    private float SpreadOf(FirearmSpec gun) =>
        (IsAiming ? gun.AimSpread : gun.HipSpread) * (1f + Mathf.Clamp(PlanarSpeed / RunSpeed, 0f, 1f) * 1.5f);

    public SightSpec? Sight => _firearm?.Sight;

    public GunHold Hold => GunHold.For(_firearm);
    public bool HoldingLongGun => _firearm is not null && Hold.TwoHanded;

    /// Where the support arm's wrist really is, as a transform in SocketOffset's
    /// own space - or null to keep the procedural reach.
    public Transform3D? SupportWristInHand
    {
        get
        {
            if (!HoldingLongGun || _socketOffset is null || _heldWeaponInstance is null) return null;
            if (_heldWeaponInstance.FindChild("SupportWrist", true, false) is not Node3D wrist) return null;
            var local = Transform3D.Identity;
            // Local transforms are multiplied from the wrist up to SocketOffset, giving the wrist
            // in that node's space. If SocketOffset is not an ancestor, the walk runs to the root.
            for (Node node = wrist; node is not null && node != (Node)_socketOffset; node = node.GetParent())
            {
                if (node is Node3D n3) local = n3.Transform * local;
            }
            return _socketOffset.Transform * local;
        }
    }
    public bool IsAiming { get; private set; }
    public PlayerController.ShotRecord LastShot { get; private set; }
    public ulong LastShotMsec { get; private set; }
    public int ShotIndex { get; private set; }
    public int ReloadIndex { get; private set; }
    public bool IsReloading => _reloadTimer > 0f;
    public float ReloadSecondsRemaining => _reloadTimer;
    /// <summary>
    /// The guard on _reloadDuration prevents a division by zero when no duration is set.
    /// </summary>
    public float ReloadProgress =>
        IsReloading && _reloadDuration > 0f ? 1f - _reloadTimer / _reloadDuration : 0f;

    public bool GunRaised => HoldingFirearm && (IsAiming || _hipReadyTimer > 0f || IsReloading);

    /// Degrees up (+) or down (−) from level.
    public float AimPitch { get; private set; }
    public bool ReloadRacks => _reloadRacks;

    /// Per-frame firearm handling: timers, aiming, reload and the trigger.
    /// False when no firearm is held.
    private bool StepFirearm(float dt, bool attackPressed, bool attackHeld)
    {
        _fireCooldown = Mathf.Max(0f, _fireCooldown - dt);
        _hipReadyTimer = Mathf.Max(0f, _hipReadyTimer - dt);
        var gun = _firearm;
        if (gun is null)
        {
            IsAiming = false;
            return false;
        }

        // Guns work only on the ground or in the air. Any other medium, or death, cancels the
        // reload and any burst.
        var canAct = InputEnabled && !IsDead && Medium is MovementMedium.Ground or MovementMedium.Air;
        IsAiming = canAct && Pressed("aim") && _staggerTimer <= 0f;
        UpdateReload(dt, true);
        if (!canAct)
        {
            CancelReload();
            _burstLeft = 0;
            return true;
        }
        if (JustPressed("reload"))
        {
            // A reload started by hand ends any burst.
            _burstLeft = 0;
            TryStartReload();
        }
        if (JustPressed("fire_mode")) CycleFireMode(gun);
        StepTrigger(gun, attackPressed, attackHeld);
        return true;
    }

    /// Single shots on press, bursts run out over the cooldowns, automatic fire
    /// while the trigger is held.
    private void StepTrigger(FirearmSpec gun, bool attackPressed, bool attackHeld)
    {
        var loaded = !IsReloading && Bag?.SelectedStack is { RoundsLoaded: > 0 };
        var mode = CurrentFireMode;
        // A burst in progress ignores the trigger and stops as soon as the gun is empty or a
        // reload starts.
        if (_burstLeft > 0)
        {
            if (!loaded)
            {
                _burstLeft = 0;
                return;
            }
            if (_fireCooldown <= 0f && TryFire()) _burstLeft--;
            return;
        }
        if (attackPressed)
        {
            // The press has already fired one round of the burst, so BurstCount − 1 remain for the
            // following cooldowns.
            if (TryFire() && mode == FireMode.Burst) _burstLeft = gun.BurstCount - 1;
        }
        else if (mode == FireMode.Auto && attackHeld && loaded)
        {
            TryFire();
        }
    }

    private void CycleFireMode(FirearmSpec gun)
    {
        if (gun.Modes.Length < 2 || _heldStack is null) return;
        var bag = Bag;
        if (bag is null) return;
        var index = Array.IndexOf(gun.Modes, CurrentFireMode);
        // The wrap-around takes the last mode back to the first.
        var next = gun.Modes[(index + 1) % gun.Modes.Length];
        bag.Perform(InventoryOp.SetFireMode, SelectedSlot, default(SlotRef), (int)next);
        _burstLeft = 0;
        Sfx.Play(SfxCue.DryFire, HandPosition(), -6f);
    }

    /// <summary>
    /// The inventory node is looked up once and cached after it is first found.
    /// </summary>
    private Items.PlayerInventory? Bag => _inventory ??= GetNodeOrNull<Items.PlayerInventory>(Interned.Path("Inventory"));
    // The selected hotbar slot as an addressable cell.
    private SlotRef SelectedSlot => SlotRef.Main(Bag?.Selected ?? 0);

    /// Fires the held gun once if it can: a broken or empty gun dry-fires, an
    /// empty one that can be reloaded starts reloading instead.
    private bool TryFire()
    {
        var gun = _firearm;
        if (gun is null || IsReloading || _fireCooldown > 0f) return false;
        var bag = Bag;
        var stack = bag?.SelectedStack;
        if (bag is null || stack is null) return false;

        FaceCamera();
        if (stack.IsBroken)
        {
            // The short cooldown spaces out dry-fire clicks while the trigger is held.
            _fireCooldown = 0.3f;
            _hipReadyTimer = Mathf.Max(_hipReadyTimer, HeavyChargeFrom);
            Sfx.Play(SfxCue.DryFire, HandPosition(), 0f);
            ChargeCancelled?.Invoke("broken");
            return false;
        }
        if (stack.RoundsLoaded <= 0)
        {
            // An empty gun reloads by itself when nothing blocks the reload. Otherwise it
            // dry-fires, and Loaded == −1 is reported as no magazine.
            if (string.IsNullOrEmpty(bag.ReloadBlocker(stack)))
            {
                TryStartReload();
            }
            else
            {
                _fireCooldown = 0.3f;
                _hipReadyTimer = Mathf.Max(_hipReadyTimer, HeavyChargeFrom);
                Sfx.Play(SfxCue.DryFire, HandPosition(), 0f);
                ChargeCancelled?.Invoke(stack.Loaded == -1 ? "no magazine" : "empty");
            }
            return false;
        }

        _fireCooldown = gun.FireInterval;
        if (!IsAiming) _hipReadyTimer = HipReadySeconds;
        var shot = LaunchBullet(gun, stack.Definition);
        bag.Perform(InventoryOp.Fire, SelectedSlot, default(SlotRef), 0);
        if (gun.UsesMagazine && stack.RoundsLoaded <= 0)
        {
            // The bolt-lock sound comes slightly after the last round. The timer can fire after
            // the player is gone, hence the tree check.
            GetTree().CreateTimer(0.12, true, false, false).Timeout += () =>
            {
                if (IsInsideTree()) Sfx.Play(SfxCue.BoltLock, HandPosition(), 0f);
            };
        }
        bag.Perform(InventoryOp.Wear, SelectedSlot, default(SlotRef), 0);
        LastShot = shot;
        ShotIndex++;
        PlayShotEffects(shot);
        KickCamera(gun);
        AlertListeners(gun.Loudness, Zalteno.Core.Net.NetworkService.Instance.LocalPeerId);
        if (IsMultiplayerAuthority()) CharacterStatsTracker.Current?.RecordShotFired();
        return true;
    }

    /// Sends a round along the camera's line, scattered by the current spread.
    private ShotRecord LaunchBullet(FirearmSpec gun, ItemDefinition item)
    {
        var muzzle = MuzzlePosition();
        var camera = GetViewport()?.GetCamera3D();
        var forward = camera is not null
            ? -camera.GlobalTransform.Basis.Z
            : new Vector3(-Mathf.Sin(_modelYaw), 0f, -Mathf.Cos(_modelYaw));
        var spread = SpreadOf(gun);
        var dir = Scatter(Zeroed(forward, gun), Mathf.DegToRad(spread));
        LastShotMsec = Time.GetTicksMsec();

        // The round starts on the camera line, moved up to the player's chest.
        var origin = camera?.GlobalPosition ?? muzzle;
        var chest = GlobalPosition + Vector3.Up * 1.4f;
        // Slides the start forward along the camera line to the chest's depth, so an
        // over-the-shoulder camera cannot hit things behind the player. For example, a camera 3 m
        // behind the chest along forward gives a start 3 m further on. Max(0, …) keeps it from
        // ever moving backward.
        origin += forward * Mathf.Max(0f, (chest - origin).Dot(forward));

        // Anything between the chest and that start makes the round leave from
        // the chest instead, so it cannot begin beyond a wall.
        var space = GetWorld3D()?.DirectSpaceState;
        if (space is not null)
        {
            var sky = new Godot.Collections.Array<Rid> { GetRid() };
            if (CurrentSeat?.Vehicle is { } seated) sky.Add(seated.GetRid());
            var toOrigin = Rays.Cast(space, chest, origin, BulletMask, sky, false);
            // This is at least 0.1 m, so the check along the shot still casts a real ray when the
            // start is level with the chest or behind it.
            var reach = Mathf.Max(0.1f, (origin - chest).Dot(dir));
            var alongShot = Rays.Cast(space, chest, chest + dir * reach, BulletMask, sky, false);
            if (toOrigin.Collided || alongShot.Collided)
            {
                origin = chest;
                muzzle = chest;
            }
        }
        if (TraceShots) GD.Print($"[gun] shot from {origin.Snapped(Vector3.One * 0.01f)} dir {dir.Snapped(Vector3.One * 0.001f)}");

        var bullet = new Bullet
        {
            Origin = origin, Position = origin,
            Velocity = dir * gun.MuzzleVelocity,
            Gun = gun, Damage = item.Damage > 0f ? item.Damage : 20f, Knockback = item.Knockback,
        };
        // The first step runs at once, so a point-blank target is struck in the frame of the shot;
        // only a round still flying is queued.
        if (!StepBullet(bullet, (float)GetPhysicsProcessDeltaTime())) _bullets.Add(bullet);
        return new ShotRecord(muzzle, origin + dir * gun.Range, Vector3.Up, GunFx.Impact.None);
    }

    /// <summary>
    /// Tilts the shot upward so the drop cancels out at gun.Zero metres. The rise is the
    /// small-angle lift g·Z/(2v²). For example, with gravity 10, Zero 100 and velocity 400, the
    /// rise is 10·100/320000 ≈ 0.0031 rad, about 0.18°.
    /// </summary>
    private static Vector3 Zeroed(Vector3 forward, FirearmSpec gun)
    {
        // This is the part of "up" at right angles to the shot. A shot aimed straight up or down
        // has almost none, so no correction is applied and the normalize below never divides by
        // zero.
        var upMinus = Vector3.Up - forward * forward.Y;
        if (gun.Zero <= 0f || upMinus.LengthSquared() < 0.0001f) return forward;
        var v = gun.MuzzleVelocity;
        var rise = BulletGravity * gun.Zero / (2f * v * v);
        return (forward + upMinus.Normalized() * rise).Normalized();
    }

    // ==== bullets =======================================================
    //
    // A round is a mass that flies and drops over time, not a hitscan ray.

    private void TickBullets(float dt)
    {
        // The hit rig stays at full rate while rounds are in flight, or while a gun is held on the
        // simulating side, so its shapes match what is drawn when struck.
        if (_bullets.Count > 0 || (Simulated && _firearm is not null)) HitRig.KeepFullRate();
        // The loop runs backward so that RemoveAt does not skip the bullet that moves into the
        // freed index.
        for (var i = _bullets.Count - 1; i >= 0; i--)
        {
            if (StepBullet(_bullets[i], dt)) _bullets.RemoveAt(i);
        }
    }

    /// <summary>
    /// Returns true when the round is finished (it hit something, ran out of range, or the player
    /// left the tree) and should be dropped; false while it is still in flight.
    /// </summary>
    private bool StepBullet(Bullet bullet, float dt)
    {
        // A queued shot can be stepped after the player that fired it has left the tree; it is
        // then discarded.
        if (!IsInsideTree()) { return true; } // a queued shot can outlive the player it came from
        var a = bullet.Position;
        // b is the exact end point for constant gravity over the step, so how far a round drops
        // does not depend on frame rate. It must be computed before the velocity gets this step's
        // gravity, or the drop would be counted twice.
        var b = a + bullet.Velocity * dt + Vector3.Down * (0.5f * BulletGravity * dt * dt);
        bullet.Velocity += Vector3.Down * (BulletGravity * dt);
        var sky = new Godot.Collections.Array<Rid> { GetRid() };
        if (CurrentSeat?.Vehicle is { } seated) sky.Add(seated.GetRid());

        var hit = Rays.Cast(GetWorld3D().DirectSpaceState, a, b, BulletMask, sky, true);
        // A round with structural damage may strike a tree it passes; a trunk
        // struck directly is left to ResolveHit.
        if (bullet.Gun.Structural > 0f && hit.Collider is not TreeTrunk
            && StrikeFarTree(bullet, a, hit.Collided ? hit.Position : b, out var grazed))
        {
            QueueImpact(grazed);
            return true;
        }
        if (hit.Collided) { QueueImpact(ResolveHit(bullet, hit)); return true; }

        // Distance flown is summed along each step's straight chord.
        bullet.Flown += a.DistanceTo(b);
        bullet.Position = b;
        if (bullet.Flown < bullet.Gun.Range) return false;
        if (TraceShots) GD.Print($"[gun] round spent at {b.Snapped(Vector3.One * 0.01f)} after {bullet.Flown:0} m");
        return true;
    }

    /// Impacts are kept a while after they play.
    /// Bounded, because nothing may ever grow with how long someone plays.
    private void QueueImpact(ImpactRecord impact)
    {
        // Holds at most 32 impacts; the oldest is dropped to make room.
        if (PendingImpacts.Count >= 32) PendingImpacts.Dequeue();
        PendingImpacts.Enqueue(impact);
        PlayImpactEffects(impact);
    }

    /// What a round does to what it struck, and the surface it shows.
    private ImpactRecord ResolveHit(Bullet bullet, RayHit hit)
    {
        var point = hit.Position;
        var normal = hit.Normal;
        var collider = hit.Collider;

        // Distance from where the round left, for falloff.
        var distance = bullet.Origin.DistanceTo(point);
        if (TraceShots) GD.Print($"[gun] round hit {(collider as Node)?.Name} at {point.Snapped(Vector3.One * 0.01f)} " +
                                 $"({distance:0.0} m, {bullet.Flown / Mathf.Max(bullet.Gun.MuzzleVelocity, 1f):0.000} s)");

        // Anything that belongs to a living animal takes the round: its hit rig
        // names the zone, otherwise the zone is worked out from the point.
        var rig = collider as HitRig;
        if (AnimalOf(collider) is { } body && !body.Record.IsDead)
        {
            var falloff = Falloff(bullet.Gun, distance);
            var baseDamage = bullet.Damage * falloff;
            // The damage request gets the damage before the zone is applied, together with the
            // zone. The zone-scaled value is used only for the number shown and for the stats.
            var zone = rig is not null ? rig.ZoneOfShape(hit.Shape) : HitZones.Classify(body.Record, point);
            var damage = HitZones.Apply(baseDamage, zone);
            var knockback = Knockback.Speed(bullet.Knockback, Strength, body.Record.Species.Mass);
            var impulse = Knockback.Impulse(GlobalPosition, body.Record.Position, knockback, bullet.Velocity.Normalized());
            GD.Print($"[combat] shot {body.Record.Species.DisplayName} in the {HitZones.Label(zone)} at {distance:0.0} m for {damage:0.#} " +
                     $"(HP: {body.Record.Health:0.#}/{body.Record.Species.MaxHealth:0.#})");
            DamageNumbersView.Spawn(point + Vector3.Up * 0.2f, damage, zone == HitZone.Head);
            // The damage goes through the field, by the struck animal's id.
            AnimalField.Current?.RequestDamage(body.Record.Id, baseDamage, impulse, zone);
            if (damage > 0f)
            {
                Vitals?.RecordMobHit(zone == HitZone.Head);
                if (IsMultiplayerAuthority())
                {
                    CharacterStatsTracker.Current?.RecordShotHit(zone == HitZone.Head, damage);
                    // The kill is judged from this client's view of the animal's health and this
                    // hit's zone damage.
                    if (body.Record.Health - damage <= 0f) CharacterStatsTracker.Current?.RecordCreatureKilled();
                }
            }
            return new ImpactRecord(point, normal, GunFx.Impact.Flesh);
        }

        // A round that strikes a vehicle damages it, scaled by falloff.
        if (VehicleOf(collider) is { } struck)
        {
            var falloff = Falloff(bullet.Gun, distance);
            var damage = bullet.Damage * falloff;
            if (TraceShots) GD.Print($"[combat] shot vehicle {struck.Record.Spec.Name} ({struck.VehicleId}) at {distance:0.0} m for {damage:0.#} dmg " +
                     $"(Health: {struck.Record.Health * 100f:0.#}%)");
            DamageNumbersView.Spawn(point + Vector3.Up * 0.2f, damage, false);
            (struck.Field ?? VehicleField.Current)?.RequestDamage(struck.VehicleId, damage);
            return new ImpactRecord(point, normal, GunFx.Impact.Metal);
        }

        if (bullet.Gun.Structural > 0f)
        {
            // A structural round that a structure handles shows that structure's surface;
            // otherwise the material checks below decide.
            var tree = StrikeStructure(bullet, hit, distance);
            if (tree is { } handled) return new ImpactRecord(point, normal, handled);
        }

        // Everything else answers by what it is made of.
        var surface = collider switch
        {
            TreeTrunk or FallingTree or BuildPiece => GunFx.Impact.Wood,
            SalvagePile => GunFx.Impact.Metal,
            TownBody or SettlementDoor => TownImpact(collider, hit.Shape),
            _ when IsRockPiece(collider) => GunFx.Impact.Stone,
            _ => GroundImpact(point),
        };
        return new ImpactRecord(point, normal, surface);
    }

    /// Whether the collider is a scattered stone or a deposit piece.
    private static bool IsRockPiece(GodotObject collider) =>
        collider is not null
        && ((StoneScatter.Current is { } s && s.PieceOf(collider, out _, out _))
            || (DepositScatter.Current is { } d && d.PieceOf(collider, out _, out _)));

    /// What sort of ground a round struck: water, snow, or the biome's own ground.
    private static GunFx.Impact GroundImpact(Vector3 point)
    {
        var world = WorldRuntime.Current;
        // Sampling 0.05 m below the impact means a round landing on the water surface itself
        // counts as water.
        if (world is not null && WaterLevel.At(world.Field, point.X, point.Z, point.Y - 0.05f, out _))
            return GunFx.Impact.Water; // an open surface answers flat and bright, not as earth
        // Snow cover outside glaciers shows as snow; otherwise the biome's ground
        // decides between stone and earth.
        var biome = world?.BiomeAt(point.X, point.Z) ?? BiomeTable.Biome.Plains;
        // Snow cover above 0.15 turns any ground but glacier into snow; with no weather present,
        // cover counts as zero.
        if ((WeatherManager.Instance?.SnowCover ?? 0f) > 0.15f && biome != BiomeTable.Biome.Glacier) return GunFx.Impact.Snow;
        return DebrisFX.ForGround(biome) == DebrisFX.Material.Stone ? GunFx.Impact.Stone : GunFx.Impact.Ground;
    }

    /// An animal's root, wherever the struck body hangs off it. Null for anything
    /// that is not one.
    public static Animal AnimalOf(GodotObject collider) => (collider as HitRig)?.Body ?? collider switch
    {
        Animal a => a,
        Node n => n.GetOwnerOrNull<Animal>(),
        _ => null,
    };

    /// The hull a collider belongs to: itself, or the nearest vehicle above it in
    /// the node tree.
    public static Vehicle VehicleOf(GodotObject collider)
    {
        if (collider is Vehicle v) return v;
        // Walks up through the parents, so a collider on a part anywhere under a hull still maps
        // to that vehicle.
        for (var node = collider as Node; node is not null; node = node.GetParent())
        {
            if (node is Vehicle found) return found;
        }
        return null;
    }

}
