/*
 * Runs the player's weapon handling for each tick, and also contains body-unsticking and emote
 * helpers. StepFirearm advances the held firearm: it decays the shared cooldown and hip-ready
 * timers, sets aiming and breath steadying against stamina and health, advances the reload, and
 * then passes to StepDraw for drawn weapons or to StepAimConcentration and StepTrigger for the
 * rest. StepMountedGun aims the gun at the current vehicle seat every tick and hands a computed
 * target to FireMountedGun, which spawns a Bullet. DrawShare, AimFocus, _drawNeedsRelease and
 * _concentratingCrossbow are shared across these steps and reset together whenever the player
 * cannot act.
 */
using System;
using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;

namespace Zalteno.Core.Actor.Player;

public partial class PlayerController
{
    private void StepMountedGun(float dt)
    {
        var gun = MountedGun;
        // Nothing is aimed this tick unless there is a mounted gun, a viewport camera and a
        // physics space.
        if (gun is null || GetViewport()?.GetCamera3D() is not { } camera
            || GetWorld3D()?.DirectSpaceState is not { } space) return;
        // Leaves out the player's own body and the carrying vehicle so the aim rays cannot stop on
        // either.
        var excluded = new Godot.Collections.Array<Rid> { GetRid(), gun.Vehicle.GetRid() };
        gun.Bore(out var origin, out _);
        Vector3 target;
        // When there is no debug target, a StationGun with a Demand vector aims along that demand
        // instead of the camera's view.
        if (DebugGunTarget is null && gun is StationGun { Demand: { } demand })
        {
            var direction = demand.Normalized();
            var limit = origin + direction * gun.Spec.Range;
            var hit = Rays.Cast(space, origin, limit, BulletMask, excluded);
            // The target is the first bullet-mask hit along the demand direction within
            // Spec.Range, or the end point at full range if nothing is hit.
            target = hit.Collided ? hit.Position : limit;
            gun.AimAlong(direction, dt);
        }
        else
        {
            var eye = camera.GlobalPosition;
            // The camera looks down its local -Z axis, so reach is the point Spec.Range metres
            // straight ahead of the eye.
            var reach = eye + -camera.GlobalTransform.Basis.Z * gun.Spec.Range;
            var focus = Rays.Cast(space, eye, reach, BulletMask, excluded, true);
            target = DebugGunTarget ?? (focus.Collided ? focus.Position : reach);
            // Aiming from the muzzle toward the point the eye ray found, not along the eye ray
            // itself, keeps the offset between camera and barrel from moving the point of impact.
            gun.AimAlong(target - origin, dt);
        }
        // Because this checks that attack is pressed together with the cooldown, holding the
        // trigger fires again each time the cooldown reaches zero.
        if (InputEnabled && !IsDead && Pressed("attack") && gun.Cooldown <= 0f)
        {
            if (gun.Overheated)
            {
                // An overheated gun does not fire; it plays the dry-fire cue, and the 0.4 s
                // cooldown spaces repeats of that cue while the trigger stays held.
                gun.Cooldown = 0.4f;
                Sfx.Play(SfxCue.DryFire, origin, -4f);
            }
            else FireMountedGun(gun, target);
        }
    }

    private void FireMountedGun(MountedGun gun, Vector3 target)
    {
        gun.Bore(out var origin, out var direction);
        // Zeroes this one shot at the target distance, capped at range. For example, with a 300 m
        // range a target 120 m away gives Zero 120, and one 500 m away gives 300. The with
        // expression copies the spec, so gun.Spec stays unchanged.
        var shot = gun.Spec with { Zero = (float)Mathf.Min(origin.DistanceTo(target), gun.Spec.Range) };
        // Zeroed bends the bore direction to the zero distance, and Scatter then spreads it by the
        // hip spread converted to radians.
        var ray = Scatter(Zeroed(direction, shot), Mathf.DegToRad(shot.HipSpread));
        LastShotMsec = Time.GetTicksMsec();
        if (TraceShots)
            GD.Print($"[gun] {gun.Title.ToLowerInvariant()} from "
                     + $"{origin.Snapped(Vector3.One * 0.01f)} dir {ray.Snapped(Vector3.One * 0.001f)} "
                     + $"at {target.Snapped(Vector3.One * 0.1f)} yaw {Mathf.RadToDeg(gun.Yaw):0} "
                     + $"pitch {Mathf.RadToDeg(gun.Pitch):0} heat {gun.Heat:0.00}");
        var bullet = new Bullet
        {
            Origin = origin, Position = origin, Velocity = ray * shot.MuzzleVelocity,
            Gun = shot, Damage = gun.Damage, Knockback = gun.Knockback
        };
        // The new bullet is advanced once by one physics frame straight away; only a bullet for
        // which that first step returns false is kept in _bullets for later steps.
        if (!StepBullet(bullet, (float)GetPhysicsProcessDeltaTime()))
            _bullets.Add(bullet);
        // Fired receives the fire interval; when it returns true, the vehicle's field shows the
        // overheat warning.
        if (gun.Fired(shot.FireInterval)) gun.Vehicle.Field?.Tell(this, "The barrel is too hot: let it cool.");
        // The record covers the shot's full range along the scattered ray with an upward normal
        // and no impact, and PlayShotEffects draws from it.
        var shotRecord = new ShotRecord(origin, origin + ray * shot.Range, Vector3.Up, Equipment.GunFx.Impact.None);
        LastShot = shotRecord;
        ShotIndex++;
        PlayShotEffects(shotRecord);
        KickCamera(shot);
        // Listeners get the shot's loudness, tagged with the local peer id.
        AlertListeners(shot.Loudness, NetworkService.Instance.LocalPeerId);
    }

    private float StandingHeight(Vector3 at)
    {
        // The starting fallback is the world's terrain height at this X/Z, or the point's own Y
        // when there is no world runtime.
        float floor = WorldRuntime.Current?.HeightAt((float)at.X, (float)at.Z) ?? (float)at.Y;
        if (GetWorld3D()?.DirectSpaceState is not { } space) return floor;
        // Probes from 1 m above to 3 m below the point, so ledges just over or under it can still
        // be found.
        var hit = Rays.Cast(space, at + Vector3.Up * 1f, at + Vector3.Down * 3f,
            CollisionMask, GetRid());
        // A hit counts only on a surface facing more than 60 degrees upward (normal Y above 0.5);
        // walls and steep slopes fall back to the terrain height.
        return hit.Collided && hit.Normal.Y > 0.5f ? (float)hit.Position.Y : floor;
    }

    private void ReleaseIfEmbedded(float dt)
    {
        // Time keeps accumulating here even on ticks that return early, so the next real check
        // knows how long it has been.
        _embedSince += dt;
        // Seated, sleeping, airborne, vehicle-standing and similar states are expected to overlap
        // or are handled elsewhere, so they clear any embed timing and skip the check.
        if (!Simulated || IsDead || IsSeated || IsSleeping || IsSittingDown || IsTripped
            || IsStandingOnVehicle || Medium == MovementMedium.Air) { _embedTimer = 0f; return; }
        if (_embedSince < EmbedInterval) return;
        // Once the check interval has passed, the time that built up becomes the step, so
        // _embedTimer counts real seconds and not the number of checks.
        dt = _embedSince;
        _embedSince = 0f;
        if (Overlap(GlobalPosition, out _) < EmbedDepth) { _embedTimer = 0f; return; }
        _embedTimer += dt;
        // The player is moved only after the overlap has stayed at EmbedDepth or deeper for 0.4 s
        // of checked time, so brief contacts are ignored.
        if (_embedTimer < 0.4f) return;
        _embedTimer = 0f;
        Vector3 stuck = GlobalPosition;
        if (FindWayOut(stuck) is not { } free)
        {
            GD.Print($"[player] {Name} is embedded at {stuck.Snapped(Vector3.One * 0.01f)} and found no way out");
            return;
        }
        GD.Print($"[player] {Name} was stuck inside geometry at {stuck.Snapped(Vector3.One * 0.01f)}; moved out to {free.Snapped(Vector3.One * 0.01f)}");
        // Clearing velocity stops the old motion from pushing back in. The ground grace stops the
        // player dropping into a fall at once. Resetting interpolation keeps the body from being
        // drawn sliding out of the wall.
        GlobalPosition = free;
        Velocity = Vector3.Zero;
        _groundGrace = StepGrace;
        ResetPhysicsInterpolation();
    }

    /// <summary>We can be pushed, stepped or dropped into a mesh collider. Search the
    /// obvious ways back out: along the push-out direction, then straight up, then
    /// ring by ring up to three metres.</summary>
    private Vector3? FindWayOut(Vector3 from)
    {
        var at = from;
        for (int i = 0; i < 8; i++)
        {
            // A position counts as free when its deepest overlap is below 6 mm. Each of up to
            // eight steps moves by the deepest contact vector plus an extra 1 cm along it.
            if (Overlap(at, out var push) < 0.006f) return at;
            at += push + push.Normalized() * 0.01f;
        }
        // Then tries straight up in 0.25 m steps, which makes twelve heights up to 3 m.
        for (float rise = 0.25f; rise <= 3f; rise += 0.25f)
        {
            Vector3 up = from + Vector3.Up * rise;
            if (Overlap(up, out _) < 0.006f) return up;
        }
        // Last, it tries six rings from 0.5 m to 3 m with eight directions each (every 45
        // degrees). Each candidate is set 2 cm above the standing height there, which makes 48
        // tries before giving up.
        for (float ring = 0.5f; ring <= 3f; ring += 0.5f)
        {
            const int directions = 8;
            for (int i = 0; i < directions; i++)
            {
                float angle = (float)(i * Mathf.Tau / directions);
                var around = from + new Vector3(Mathf.Cos(angle) * ring, 0f, Mathf.Sin(angle) * ring);
                around.Y = StandingHeight(around) + 0.02f;
                if (Overlap(around, out _) < 0.006f) return around;
            }
        }
        return null;
    }

    /// <summary>How deeply the body capsule overlaps geometry placed at <paramref name="at"/>,
    /// and in which direction it should be pushed out.</summary>
    private float Overlap(Vector3 at, out Vector3 push)
    {
        push = Vector3.Zero;
        // ??= stores the first shape found; if none is found the lookup runs again on the next
        // call.
        _bodyShape ??= FindBodyShape();
        // With no physics space or body shape, the result is zero, which every caller reads as not
        // embedded.
        if (GetWorld3D()?.DirectSpaceState is not { } space || _bodyShape?.Shape is not { } shape) return 0f;
        var transform = _bodyShape.GlobalTransform;
        // Moves the body shape by the offset from the current position to the test point, so the
        // shape's own offset from the body origin is kept.
        transform.Origin += at - GlobalPosition;
        var query = new PhysicsShapeQueryParameters3D
        {
            Shape = shape, Transform = transform, CollisionMask = CollisionMask,
            Exclude = new Godot.Collections.Array<Rid> { GetRid() }, Margin = 0f
        };
        // Godot returns up to 16 contacts as a flat list of point pairs: a point on the query
        // shape, then the matching point on the other collider.
        var pairs = space.CollideShape(query, 16);
        float deepest = 0f;
        for (int i = 0; i + 1 < pairs.Count; i += 2)
        {
            // Each pair's gap vector is one contact's depth; the longest is kept as both the
            // returned depth and the push.
            var depth = pairs[i + 1] - pairs[i];
            float length = (float)depth.Length();
            if (length > deepest) { deepest = length; push = depth; }
        }
        return deepest;
    }

    private CollisionShape3D FindBodyShape()
    {
        // Uses the first enabled CollisionShape3D among the direct children only.
        foreach (var child in GetChildren())
            if (child is CollisionShape3D shape && !shape.Disabled) return shape;
        return null;
    }

    public int EmoteId { get; private set; }
    public float EmoteTime { get; private set; }
    /// <summary>Increases when the local player starts an emote; remote peers use
    /// this to distinguish repeated presses of the same wheel slot.</summary>
    public int EmoteIndex { get; private set; }

    /// <summary>
    /// Emotes need the player standing on the ground, empty-handed, not busy, and moving slower
    /// than 3 m/s horizontally.
    /// </summary>
    public bool EmoteBlocked => IsDead || IsSeated || IsSleeping || IsOnChair || IsSittingOnGround
        || IsTripped || IsAttacking || IsCharging || IsAiming || IsReloading || IsPiloting
        || Medium != MovementMedium.Ground || !IsBareHanded
        || new Vector2(Velocity.X, Velocity.Z).Length() > 3f;

    public bool PlayEmote(int id)
    {
        // Valid ids run from 1 to Emotes.Count; 0 is the stopped state that StopEmote sets and
        // TickEmote checks.
        if (id < 1 || id > Emotes.Count || EmoteBlocked) return false;
        EmoteId = id;
        EmoteTime = 0f;
        EmoteIndex++;
        return true;
    }

    internal void PlayRemoteEmote(int id)
    {
        // Remote emotes skip the blocking check and leave EmoteIndex alone, because the sending
        // peer has already applied both.
        if (id < 1 || id > Emotes.Count) return;
        EmoteId = id;
        EmoteTime = 0f;
    }

    public void StopEmote()
    {
        EmoteId = 0;
        EmoteTime = 0f;
    }

    internal void TickEmote(float dt)
    {
        if (EmoteId == 0) return;
        EmoteTime += dt;
        // Ends the emote once it has run its full length, or as soon as any blocking condition
        // appears partway through.
        if (EmoteTime >= Emotes.SecondsOf(EmoteId) || EmoteBlocked) StopEmote();
    }

    /// <summary>Local gun mount in socket space, degrees about X then Y then Z.</summary>
    public static Vector3 PistolSocketDegrees
    {
        // These static accessors read and write the shared GunHold.Pistol, so one change affects
        // every player holding a pistol.
        get => GunHold.Pistol.SocketDegrees;
        set => GunHold.Pistol.SocketDegrees = value;
    }

    /// <summary>Local gun mount offset in metres.</summary>
    public static Vector3 PistolSocketPosition
    {
        get => GunHold.Pistol.SocketPosition;
        set => GunHold.Pistol.SocketPosition = value;
    }

    public static bool TraceShots { get; set; }

    /// <summary>How far through its fire cycle the weapon is, 0 just fired to 1 ready
    /// again.</summary>
    public float FireCycle =>
        _fireCycle > 0f && _fireCooldown > 0f ? 1f - _fireCooldown / _fireCycle : 1f;

    /// <summary>The current cycle length in seconds.</summary>
    public float FireCycleSeconds => _fireCycle;

    /// <summary>The firing mode actually in effect: the chosen one, or the weapon's
    /// first mode when it does not offer the chosen one.</summary>
    public FireMode CurrentFireMode
    {
        get
        {
            var firearm = _firearm;
            if (firearm is null || _heldStack is not { } held) return FireMode.Single;
            // The chosen mode is kept only when the firearm's Modes list contains it.
            return Array.IndexOf(firearm.Modes, held.Mode) >= 0 ? held.Mode : firearm.Modes[0];
        }
    }

    public bool HoldingFirearm => _firearm is not null;

    /// <summary>Identity of what is held: the item, plus its mods after a bar when it
    /// has any.</summary>
    public string HeldKey => _heldMods.Length > 0 ? HeldItemId + "|" + _heldMods : HeldItemId;

    /// <summary>Firing spread of the held gun right now, including movement.</summary>
    public float SpreadDegrees =>
        MountedGun?.Spec.HipSpread ?? (_firearm is { } gun ? SpreadOf(gun) : 0f);

    public ulong LastShotMsec { get; private set; }

    float SpreadOf(FirearmSpec gun)
    {
        // Steadied breath on an aimed shot cuts spread by 20%. Movement then scales it from ×1 at
        // a standstill to ×2.5 at run speed or faster. For example, a base of 2° steadied gives
        // 1.6°, and at half run speed that becomes 1.6 × 1.75 = 2.8°.
        float spread = ConcentratedSpread(gun, IsAiming, AimFocus);
        if (IsAiming && IsSteadyingAim) spread *= 0.8f;
        return spread * (1f + Mathf.Clamp(PlanarSpeed / RunSpeed, 0f, 1f) * 1.5f);
    }

    /// <summary>The spread a weapon draws from. Without focus it is the plain aimed or
    /// hip spread; aimed, it tightens from twice the aimed spread to the focused spread
    /// as focus builds, and a drawn weapon tightens from hip spread while focused.</summary>
    internal static float ConcentratedSpread(FirearmSpec gun, bool aiming, float focus)
    {
        if (!gun.HasFocus) return aiming ? gun.AimSpread : gun.HipSpread;
        float t = Mathf.Clamp(focus, 0f, 1f);
        // The easing is 1-(1-t)², so focus helps most early on: t = 0.5 already gives 0.75 of the
        // effect.
        float strength = 1f - (1f - t) * (1f - t);
        // For example, with AimSpread 1 and FocusSpread 0.5, aiming starts at 2 with no focus,
        // reaches 0.875 at half focus, and reaches 0.5 at full focus.
        if (aiming) return Mathf.Lerp(gun.AimSpread * 2f, gun.AimSpread * gun.FocusSpread, strength);
        if (gun.Draws && t > 0f)
            return Mathf.Lerp(gun.HipSpread, Mathf.Min(gun.HipSpread, gun.AimSpread * 1.5f), strength);
        return gun.HipSpread;
    }

    public SightSpec Sight => _firearm?.Sight;

    /// <summary>How the held gun rests in the hand.</summary>
    public GunHold Hold => GunHold.For(_firearm);

    /// <summary>True while holding a two-handed firearm.</summary>
    public bool HoldingLongGun => _firearm is not null && Hold.TwoHanded;

    /// <summary>The off hand's wrist socket expressed in the player's hand frame.</summary>
    public Transform3D? SupportWristInHand
    {
        get
        {
            // Only long guns and two-handed melee weapons have a support wrist, and both the
            // socket offset and a spawned weapon are needed.
            if (!(HoldingLongGun || HoldingTwoHandedMelee)
                || _socketOffset is null || _heldWeaponInstance is null) return null;
            if (_heldWeaponInstance.FindChild("SupportWrist", true, false) is not Node3D wrist) return null;
            var grip = Transform3D.Identity;
            // Multiplies local transforms from the wrist up to, but not including, the socket
            // offset, which gives the wrist in socket space. Applying the socket's own transform
            // then moves it into the hand frame.
            for (var node = wrist as Node; node is not null && node != _socketOffset; node = node.GetParent())
                if (node is Node3D placed) grip = placed.Transform * grip;
            return _socketOffset.Transform * grip;
        }
    }

    /// <summary>The barrel axis in the player's hand frame.</summary>
    public Vector3? BarrelInHand => HoldingFirearm && _socketOffset is not null
                                    && _heldWeaponInstance is not null
        ? _socketOffset.Transform.Basis * BarrelIn(_heldWeaponInstance, _socketOffset) : null;

    /// <summary>The gun's barrel axis expressed in <paramref name="frame"/>.</summary>
    public static Vector3 BarrelIn(Node3D gun, Node3D frame) => AxisIn(gun, frame, Vector3.Up);

    private static Vector3 AxisIn(Node3D gun, Node3D frame, Vector3 axis)
    {
        var basis = Basis.Identity;
        // Composes only the bases, so the result is a direction with no translation, taken in the
        // frame's own local space.
        for (Node node = gun; node is not null && node != frame; node = node.GetParent())
            if (node is Node3D placed) basis = placed.Transform.Basis * basis;
        return (basis * axis).Normalized();
    }

    /// <summary>A support hand placement expressed in the main hand's frame: the wrist
    /// position, then the finger and palm directions.</summary>
    public (Vector3 Wrist, Vector3 Fingers, Vector3 Palm)? SupportPlacementInHand(
        HandPlacement placement)
    {
        if (!HoldingFirearm || _socketOffset is null || _heldWeaponInstance is null) return null;
        var basis = _socketOffset.Transform.Basis;
        // The placement frame is built from the gun: X runs along the barrel (the gun's local Up),
        // Y along the gun's local Left, and Z along their cross product.
        var ahead = (basis * AxisIn(_heldWeaponInstance, _socketOffset, Vector3.Up)).Normalized();
        var up = (basis * AxisIn(_heldWeaponInstance, _socketOffset, Vector3.Left)).Normalized();
        var left = up.Cross(ahead).Normalized();
        Vector3 In(Vector3 v) => ahead * v.X + up * v.Y + left * v.Z;
        return (_socketOffset.Transform.Origin + In(placement.Wrist),
            In(placement.Fingers).Normalized(), In(placement.Palm).Normalized());
    }

    public bool IsAiming { get; private set; }
    public bool IsSteadyingAim { get; private set; }

    /// <summary>
    /// A steady key already held when aiming starts does not count until it has been released. For
    /// example, if sprint is held and then aim is pressed, this returns false. After sprint is
    /// released and pressed again, it returns true.
    /// </summary>
    internal static bool SteadyKeyCounts(bool aiming, bool keyHeld, ref bool needsRelease)
    {
        if (!aiming) { needsRelease = keyHeld; return false; }
        if (!keyHeld) { needsRelease = false; return false; }
        return !needsRelease;
    }

    internal static float HealthConcentrationDrainFactor(float healthFraction)
    {
        float fraction = Mathf.Clamp(healthFraction, 0f, 1f);
        // Wound rises from 0 at 70% health to 1 at 25%, and crisis rises from 0 at 25% to 1 at 0%.
        // The factor is therefore 1 at or above 70%, 1.45 at 25% and 2.2 at 0%. At 50% it is about
        // 1.2.
        float wound = Mathf.Clamp((0.7f - fraction) / 0.45f, 0f, 1f);
        float crisis = Mathf.Clamp((0.25f - fraction) / 0.25f, 0f, 1f);
        return 1f + wound * 0.45f + crisis * 0.75f;
    }

    internal static float HealthMinSteadyStamina(float healthFraction)
    {
        // The minimum stamina fraction is 0.05 at or above 25% health and grows in a straight line
        // to 0.25 at zero health.
        float risk = Mathf.Clamp((0.25f - Mathf.Clamp(healthFraction, 0f, 1f)) / 0.25f, 0f, 1f);
        return 0.05f + risk * 0.2f;
    }

    public float SteadyAimStamina
    {
        get => Vitals is { MaxStamina: > 0 } vitals
            ? Mathf.Clamp((float)(vitals.CurrentStamina / vitals.MaxStamina), 0f, 1f)
            : _fallbackSteadyAimStamina;
        // Writes both the fallback fraction and the actual stamina, so the value read afterwards
        // is the same whether or not Vitals is present.
        set
        {
            _fallbackSteadyAimStamina = Mathf.Clamp(value, 0f, 1f);
            if (Vitals is { } vitals)
                vitals.CurrentStamina = Mathf.Clamp((float)(vitals.MaxStamina * value),
                    0f, vitals.MaxStamina);
        }
    }

    public bool IsReloading => _reloadTimer > 0f;

    public float ReloadSecondsRemaining => _reloadTimer;

    /// <summary>
    /// For example, a 2 s reload with 0.5 s left reports 0.75.
    /// </summary>
    public float ReloadProgress =>
        IsReloading && _reloadDuration > 0f ? 1f - _reloadTimer / _reloadDuration : 0f;

    /// <summary>Held up and ready: aiming, or just let go (the hip-ready linger),
    /// or mid-reload. Carried guns read as holstered.</summary>
    public bool GunRaised => HoldingFirearm && (IsAiming || _hipReadyTimer > 0f || IsReloading);

    public float AimPitch { get; private set; }

    /// <summary>The view direction reduced to a facing yaw. A vertical view keeps the
    /// model's yaw.</summary>
    public float ViewYaw
    {
        get
        {
            var view = ViewDirection;
            // A horizontal component shorter than 0.01 counts as vertical. Otherwise, looking
            // along -Z gives a yaw of 0.
            return view.X * view.X + view.Z * view.Z < 0.0001f
                ? ModelYaw
                : (float)Mathf.Atan2(-view.X, -view.Z);
        }
    }

    /// <summary>Count of this body's rounds, advancing on the firing peer.</summary>
    public int ShotIndex { get; private set; }

    public int ReloadIndex { get; private set; }

    public ShotRecord LastShot { get; private set; }

    /// <summary>
    /// DrawOverride wins when set. Otherwise the local draw is used on the simulating peer and the
    /// replicated one elsewhere, and the setter only ever writes the local value.
    /// </summary>
    public float DrawShare { get => DrawOverride ?? (Simulated ? _drawShare : _remoteDraw); private set => _drawShare = value; }
    public float AimFocus { get; private set; }
    public bool IsConcentratingAim => _firearm is { Draws: true, DrawStamina: > 0f } && DrawShare > 0f
                                     || _concentratingCrossbow;
    public bool IsArcheryExerting => IsConcentratingAim
        || _firearm is { ReloadStamina: > 0f } && IsReloading;
    public bool ReloadRacks => _reloadRacks;

    internal bool StepFirearm(float dt, bool attackPressed, bool attackHeld)
    {
        // Both timers run down every tick, even when no firearm is held.
        _fireCooldown = Mathf.Max(0f, _fireCooldown - dt);
        _hipReadyTimer = Mathf.Max(0f, _hipReadyTimer - dt);
        var gun = _firearm;
        if (gun is null)
        {
            IsAiming = false;
            IsSteadyingAim = false;
            AimFocus = 0f;
            _drawNeedsRelease = false;
            _concentratingCrossbow = false;
            _fallbackSteadyAimStamina = 1f;
            // Returns false only when no firearm is held; after clearing the aim state, it returns
            // true in every other case.
            return false;
        }
        bool able = InputEnabled
            && !IsDead
            && Medium is MovementMedium.Ground or MovementMedium.Air;
        IsAiming = able && Pressed("aim") && _staggerTimer <= 0f && !IsReloading;
        // The aim cloth cue plays only on the tick aiming begins.
        if (IsAiming && !_wasAiming) Sfx.Play(SfxCue.AimCloth, HandPosition());
        _wasAiming = IsAiming;
        bool concentrating = SteadyKeyCounts(IsAiming, Pressed("sprint"), ref _steadyNeedsRelease);
        // Steadying breath needs the player on the ground, aiming, with the steady key counted,
        // and not staggered.
        bool sprintHeld = able && IsAiming && Medium == MovementMedium.Ground && concentrating
                          && _staggerTimer <= 0f;
        var vitals = Vitals;
        float staminaFraction = SteadyAimStamina;
        float healthFraction = vitals is { MaxHealth: > 0f }
            ? Mathf.Clamp(vitals.CurrentHealth / vitals.MaxHealth, 0f, 1f)
            : 1f;
        float minimumStamina = HealthMinSteadyStamina(healthFraction);
        // Steadying can start only above the health-based minimum stamina and while not exhausted
        // from jogging.
        bool stableEnough = staminaFraction > minimumStamina
            && (vitals is null || !vitals.IsJogExhausted);
        if (sprintHeld && stableEnough)
        {
            if (!IsSteadyingAim) { IsSteadyingAim = true; Sfx.Play(SfxCue.BreathIn, HandPosition()); }
            if (vitals is not null)
            {
                // Drains the vitals' own per-second cost when that is positive, otherwise the
                // class default, and scales it by the health factor.
                float drain = vitals.SightConcentrationStaminaDrain > 0f
                    ? vitals.SightConcentrationStaminaDrain : SightConcentrationStaminaDrain;
                drain *= HealthConcentrationDrainFactor(healthFraction);
                vitals.ConsumeStamina(drain * dt);
                if (vitals.CurrentStamina <= 0.01f)
                {
                    IsSteadyingAim = false;
                    Sfx.Play(SfxCue.BreathOut, HandPosition());
                }
            }
            else
            {
                // Without vitals, a full fallback reserve lasts 5 s of steadying. It refills in
                // 3.5 s while aiming and in 2 s otherwise.
                _fallbackSteadyAimStamina = Mathf.Max(0f, _fallbackSteadyAimStamina - dt / 5f);
                if (_fallbackSteadyAimStamina <= 0.001f)
                {
                    IsSteadyingAim = false;
                    Sfx.Play(SfxCue.BreathOut, HandPosition());
                }
            }
        }
        else
        {
            if (IsSteadyingAim) { IsSteadyingAim = false; Sfx.Play(SfxCue.BreathOut, HandPosition()); }
            if (vitals is null)
            {
                float regenTime = IsAiming ? 3.5f : 2f;
                _fallbackSteadyAimStamina = Mathf.Min(1f, _fallbackSteadyAimStamina + dt / regenTime);
            }
        }
        // The reload advances before the ability check, so a player who has just become unable
        // still has the reload cancelled on this same tick.
        UpdateReload(dt, true);
        if (!able)
        {
            CancelReload();
            _burstLeft = 0;
            DrawShare = 0f;
            AimFocus = 0f;
            _drawNeedsRelease = false;
            _concentratingCrossbow = false;
            return true;
        }
        if (JustPressed("reload"))
        {
            // Reloading clears any remaining burst first so no queued rounds fire into the reload.
            _burstLeft = 0;
            TryStartReload();
        }
        if (JustPressed("fire_mode")) CycleFireMode(gun);

        if (gun.Draws)
        {
            _concentratingCrossbow = false;
            StepDraw(gun, attackHeld, dt);
        }
        else
        {
            // Undrawn guns build focus only if they support it, and then fire through the normal
            // trigger logic.
            if (gun.HasFocus) StepAimConcentration(gun, able, healthFraction, dt);
            else { _concentratingCrossbow = false; AimFocus = 0f; }
            StepTrigger(gun, attackPressed, attackHeld);
        }
        return true;
    }

    /// <summary>Stamina needed to start a draw: forty percent of the draw cost, at
    /// most six.</summary>
    internal static float MinDrawStamina(FirearmSpec gun) =>
        gun.DrawStamina > 0f ? Mathf.Min(gun.DrawStamina * 0.4f, 6f) : 0f;

    /// <summary>Stamina needed to start a reload: half the reload cost, at most five.</summary>
    internal static float MinReloadStamina(FirearmSpec gun) =>
        gun.ReloadStamina > 0f ? Mathf.Min(gun.ReloadStamina * 0.5f, 5f) : 0f;

    /// <summary>Advances a draw towards full over <paramref name="fullDraw"/> seconds;
    /// instant when there is no draw time.</summary>
    internal static float DrawStep(float draw, float dt, float fullDraw) =>
        fullDraw > 0f ? Mathf.Min(1f, draw + dt / fullDraw) : 1f;

    /// <summary>Focus builds over <paramref name="focusTime"/> while concentrating and
    /// glides back to rest once it stops.</summary>
    internal static float FocusStep(float focus, float dt, float focusTime, bool concentrating) =>
        concentrating
            ? focusTime > 0f ? Mathf.Min(1f, focus + dt / focusTime) : 1f
            : Mathf.Max(0f, focus - dt * 4f);

    void StepAimConcentration(FirearmSpec gun, bool able, float healthFraction, float dt)
    {
        // With no bag the weapon counts as loaded; with a bag, the selected stack needs a round
        // loaded and must not be broken.
        bool loaded = Bag is not { } bag
            || bag.SelectedStack is { RoundsLoaded: > 0, IsBroken: false };
        bool ready = able && IsAiming && !IsReloading && _staggerTimer <= 0f && loaded;
        var vitals = Vitals;
        bool fit = vitals is null || (vitals.CurrentStamina > 0.01f && !vitals.IsJogExhausted);
        if (ready && fit)
        {
            _concentratingCrossbow = gun.FocusStamina > 0f;
            // Focus time is scaled by the same skill factor that the draw uses.
            AimFocus = FocusStep(AimFocus, dt, gun.FocusTime * HeldSkillFactor("drawTime"), true);
            // Stamina is not drained here while breath steadying is active, since that branch of
            // StepFirearm is already draining it.
            if (gun.FocusStamina > 0f && vitals is not null && !IsSteadyingAim)
            {
                vitals.ConsumeStamina(gun.FocusStamina * HealthConcentrationDrainFactor(healthFraction) * dt);
                if (vitals.CurrentStamina <= 0.01f) _concentratingCrossbow = false;
            }
        }
        else
        {
            _concentratingCrossbow = false;
            // Focus fades out gently while the shot is still possible but the player is too tired,
            // and drops to zero at once when the shot is no longer possible.
            AimFocus = ready ? FocusStep(AimFocus, dt, gun.FocusTime, false) : 0f;
        }
    }

    void StepDraw(FirearmSpec gun, bool attackHeld, float dt)
    {
        // Letting go of attack always clears the latch, so the next press can start a draw.
        if (!attackHeld) _drawNeedsRelease = false;
        bool loaded = !IsReloading
            && Bag?.SelectedStack is { RoundsLoaded: > 0, IsBroken: false };
        if (attackHeld && loaded && !_drawNeedsRelease)
        {
            var vitals = Vitals;
            if (DrawShare <= 0f)
            {
                // Starting a draw needs the minimum stamina; when it is missing, the attack must
                // be released before another draw can start.
                if (gun.DrawStamina > 0f && vitals is not null
                    && (vitals.CurrentStamina < MinDrawStamina(gun) || vitals.IsJogExhausted))
                {
                    _drawNeedsRelease = true;
                    AimFocus = 0f;
                    ChargeCancelled?.Invoke("out of stamina");
                    return;
                }
                Sfx.Play(SfxCue.BowDraw, HandPosition());
            }
            float drawTime = gun.DrawTime * HeldSkillFactor("drawTime");
            DrawShare = DrawStep(DrawShare, dt, drawTime);
            if (gun.HasFocus) AimFocus = FocusStep(AimFocus, dt, gun.FocusTime * HeldSkillFactor("drawTime"), true);
            // Keeps the hip-ready linger topped up during the draw so GunRaised stays true.
            _hipReadyTimer = Mathf.Max(_hipReadyTimer, HipReadySeconds);
            if (gun.DrawStamina > 0f && vitals is not null)
            {
                float healthFraction = vitals.MaxHealth > 0f
                    ? Mathf.Clamp(vitals.CurrentHealth / vitals.MaxHealth, 0f, 1f)
                    : 1f;
                vitals.ConsumeStamina(gun.DrawStamina * HealthConcentrationDrainFactor(healthFraction) * dt);
                if (vitals.CurrentStamina <= 0f) { CancelBowDraw("out of stamina"); return; }
            }
        }
        else if (attackHeld && DrawShare <= 0f && _fireCooldown <= 0f && !_drawNeedsRelease)
        {
            // Attack is held while no round is ready, so the weapon is sent to TryFire instead of
            // being drawn.
            TryFire();
        }
        else
        {
            // Releasing the draw at or above the minimum looses the shot. _loosedAt carries the
            // draw share only for the duration of that TryFire call.
            if (DrawShare >= FirearmSpec.MinDraw)
            {
                _loosedAt = DrawShare;
                TryFire();
                _loosedAt = 1f;
            }
            DrawShare = 0f;
            AimFocus = 0f;
        }
    }

    /// <summary>Let the string slacken without loosing.</summary>
    void CancelBowDraw(string reason)
    {
        DrawShare = 0f;
        AimFocus = 0f;
        // Sets the latch, so the string cannot be drawn again until attack is released; an empty
        // reason raises no event.
        _drawNeedsRelease = true;
        Sfx.Play(SfxCue.BreathOut, HandPosition());
        if (reason.Length > 0) ChargeCancelled?.Invoke(reason);
    }

    public static Vector3? DebugGunTarget { get; set; }

    public MountedGun MountedGun
    {
        get
        {
            var seat = CurrentSeat;
            // Null when the player is not seated or the vehicle has no gun at this seat.
            return seat?.Vehicle?.GunAt(seat);
        }
    }
}
