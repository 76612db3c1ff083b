using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.Audio;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Life;
using Zalteno.Core.Vehicles.Helicopter;

namespace Zalteno.Core.Actor.Player;

public partial class PlayerController
{
    /// <summary>Aim direction sampled from a cone around <paramref name="axis"/>, weighted toward its centre.</summary>
    private Vector3 Scatter(Vector3 axis, float halfAngle)
    {
        // A zero or negative cone means no spread; the axis comes back as it is.
        if (halfAngle <= 0f)
            return axis.Normalized();

        // Crossing the axis with a nearly parallel vector gives a near-zero result, so a steep
        // axis borrows Right instead of Up to build the side vectors.
        var aid = Mathf.Abs(axis.Dot(Vector3.Up)) > 0.95f ? Vector3.Right : Vector3.Up;
        var right = axis.Cross(aid).Normalized();
        var up = axis.Cross(right).Normalized();
        // Both random factors lie in 0..1, so the tilt never exceeds halfAngle, and multiplying
        // two of them pulls most shots toward the centre. For example, halfAngle 0.1 rad with
        // draws 0.25 and 0.5 gives 0.1 * 0.5 * 0.5 = 0.025 rad.
        var r = halfAngle * Mathf.Sqrt(_spreadRng.Randf()) * _spreadRng.Randf();
        var stir = _spreadRng.Randf() * Mathf.Tau;
        // For a unit axis, offsets of tan(r) along two unit perpendiculars tilt the result by
        // exactly r, at the random roll angle stir.
        return (axis + right * Mathf.Tan(r) * Mathf.Cos(stir) + up * Mathf.Tan(r) * Mathf.Sin(stir)).Normalized();
    }
    private void PlayShotEffects(ShotRecord shot)
    {
        Sfx.Whiz(shot.From, shot.To);

        if (MountedGun is { } door)
        {
            Sfx.Play(SfxCue.RifleShot, shot.From, 2f);
            GunFx.MuzzleFlash(door.Muzzle);
            GunFx.MuzzleSmoke(door.Muzzle.GlobalPosition, shot.To - shot.From);
            return;
        }

        // A suppressed gun plays at -14 instead of 0. With no firearm spec, the cue falls back on
        // the gun's length.
        Sfx.Play(_firearm?.ShotSound ?? (HoldingLongGun ? SfxCue.RifleShot : SfxCue.PistolShot), shot.From, _firearm?.Suppressed == true ? -14f : 0f);

        if (_firearm is { UsesMagazine: true })
        {
            var ejectedAt = GlobalPosition + GlobalTransform.Basis.X * HipReadySeconds;
            var brass = Sfx.BrassCue(SurfaceUnderfoot());
            // The position is taken at the shot, so the brass lands where it was ejected even if
            // the body moves. The tree check skips the sound when the body is gone before the 0.28
            // s timer fires.
            GetTree().CreateTimer(0.28).Timeout += () =>
            {
                if (IsInsideTree())
                    Sfx.Play(brass, ejectedAt);
            };
        }

        // With no firearm spec, the flash is shown by default.
        if (_heldWeaponInstance is not null && (_firearm?.Flash ?? true)
            && WeaponModules.Muzzle(_heldWeaponInstance) is { } muzzle)
        {
            GunFx.MuzzleFlash(muzzle);
            GunFx.MuzzleSmoke(muzzle.GlobalPosition, shot.To - shot.From);
        }

        if (shot.Impact != GunFx.Impact.Flesh)
            PlayImpactEffects(new ImpactRecord(shot.To, shot.Normal, shot.Impact));
    }

    private void PlayImpactEffects(ImpactRecord impact)
    {
        if (impact.Impact == GunFx.Impact.Flesh)
            return;

        // The burst goes under the parent so it stays in the world rather than moving with the
        // body.
        GunFx.ImpactBurst(GetParent() ?? this as Node, impact.At, impact.Normal, impact.Impact);
        Sfx.Play(Sfx.ImpactCue(impact.Impact), impact.At);
        // Only concrete and ceramic can ricochet, with a 35% chance per hit.
        if (impact.Impact is GunFx.Impact.Concrete or GunFx.Impact.Ceramic && GD.Randf() < 0.35f)
            Sfx.Play(SfxCue.Ricochet, impact.At);
    }
    private void KickCamera(FirearmSpec gun)
    {
        // The walk climbs from the active camera up to a ThirdPersonCamera. With none found, there
        // is no kick.
        for (Node? n = GetViewport()?.GetCamera3D(); n is not null; n = n.GetParent())
        {
            if (n is ThirdPersonCamera cam)
            {
                var strength = gun.Recoil * (IsAiming ? StairStepGap : 1f);
                cam.Kick(strength, _spreadRng.RandfRange(-0.25f, StepGrace) * strength);
                return;
            }
        }
    }
    private void AlertListeners(float radius, long shooterPeer)
    {
        var field = AnimalField.Current;
        // Only the authority raises the sound, so each shot is counted once.
        if (field is not null && field.IsAuthority)
        {
            field.MakeSound(GlobalPosition, radius, SoundKind.Combat, Quarry.Player(shooterPeer));
            // Gunfire tells every animal in the area.
            PressureField.Disturb(GlobalPosition, 0.04f * (radius / 110f));
        }
    }

    private void TryStartReload()
    {
        if (_firearm is not { } gun || IsReloading || Bag is not { } bag)
            return;

        // The trailing period is trimmed from the blocker message before it is passed on.
        if (bag.ReloadBlocker(bag.SelectedStack) is { Length: > 0 } blocker)
        {
            ChargeCancelled?.Invoke(blocker.TrimEnd('.'));
            return;
        }

        // The slide racks only when the chamber is empty.
        BeginReload(gun.ReloadTime, bag.SelectedStack.RoundsLoaded == 0);
    }

    /// <summary>Starts (or restarts) a magazine swap; shared by the local request and a puppet.</summary>
    private void BeginReload(float seconds, bool racks)
    {
        // The 0.2 s floor keeps a zero or negative reload time from ending the swap instantly.
        _reloadDuration = Mathf.Max(0.2f, seconds);
        _reloadTimer = _reloadDuration;
        _reloadRacks = racks;
        _reloadCue = 0;
        _hipReadyTimer = 0f;
        // Every start counts, including a restart over a running swap.
        ReloadIndex++;
    }

    private void CancelReload()
    {
        if (!IsReloading)
            return;
        _reloadTimer = 0f;
        _reloadDuration = 0f;
        RefreshMagazineVisuals();
    }

    private void UpdateReload(float dt, bool local)
    {
        if (!IsReloading)
            return;

        _reloadTimer = Mathf.Max(0f, _reloadTimer - dt);
        var t = ReloadProgress;
        var hand = HandPosition();
        var beats = Hold;

        // The else-if chain plays at most one cue per step, in order: out, in, then rack.
        if (_reloadCue == 0 && t >= beats.MagOut)
        {
            _reloadCue = 1;
            TakeMagazineInHand();
            Sfx.Play(SfxCue.MagOut, hand);
        }
        else if (_reloadCue == 1 && t >= beats.MagIn)
        {
            _reloadCue = 2;
            Sfx.Play(SfxCue.MagIn, hand);
        }
        else if (_reloadCue == 2 && _reloadRacks && t >= beats.Rack)
        {
            _reloadCue = 3;
            Sfx.Play(_firearm?.RackSound ?? SfxCue.SlideRack, hand);
        }

        RefreshMagazineVisuals();

        // The ammo moves at the end, and only on the seat that holds the inventory.
        if (_reloadTimer > 0f)
            return;
        _reloadDuration = 0f;
        // If the gun was put away during the swap, no ammo moves.
        if (local && HoldingFirearm)
            Bag?.Perform(InventoryOp.Reload, SelectedSlot);
        RefreshMagazineVisuals();
    }

    public void PlayRemoteImpact(Vector3 at, Vector3 normal, int impact)
        => PlayImpactEffects(new ImpactRecord(at, normal, Enum.IsDefined(typeof(GunFx.Impact), impact) ? (GunFx.Impact)impact : GunFx.Impact.Flesh));

    public void PlayRemoteShot(Vector3 from, Vector3 to, Vector3 normal, int impact)
    {
        // A puppet sees its own muzzle.
        var shot = new ShotRecord(from, to, normal,
            Enum.IsDefined(typeof(GunFx.Impact), impact) ? (GunFx.Impact)impact : GunFx.Impact.Flesh);
        // The network origin is replaced by the puppet's own muzzle, so the tracer starts at its
        // gun.
        if (MountedGun is { } door)
            shot.From = door.Muzzle.GlobalPosition;
        else if (_heldWeaponInstance is not null && WeaponModules.Muzzle(_heldWeaponInstance) is { } muzzle)
            shot.From = muzzle.GlobalPosition;

        _hipReadyTimer = HipReadySeconds;
        LastShot = shot;
        ShotIndex++;
        PlayShotEffects(shot);
    }

    public void PlayRemoteReload(bool racks) => BeginReload(_firearm?.ReloadTime ?? 2f, racks);

    /// <summary>
    /// 110 matches the reference radius in AlertListeners.
    /// </summary>
    public void AlertListenersToRemoteShot(long shooterPeer)
        => AlertListeners(MountedGun is null ? _firearm?.Loudness ?? 110f : DoorGunSpec.Loudness, shooterPeer);

    public void ApplyRemoteAim(bool aiming, float pitch)
    {
        IsAiming = aiming && HoldingFirearm;
        AimPitch = pitch;
    }

    private void StepRemoteFirearm(float dt)
    {
        _hipReadyTimer = Mathf.Max(0f, _hipReadyTimer - dt);
        UpdateReload(dt, false);
    }
    /// <summary>Muzzle-flash origin: the weapon's own muzzle marker,
    /// or the body's nose if nothing is held.</summary>
    private Vector3 MuzzlePosition()
    {
        if (_heldWeaponInstance is not null && WeaponModules.Muzzle(_heldWeaponInstance) is { } muzzle)
            return muzzle.GlobalPosition;
        // Yaw 0 faces -Z, and yaw pi/2 faces -X.
        var nose = new Vector3(-Mathf.Sin(_modelYaw), 0f, -Mathf.Cos(_modelYaw));
        return GlobalPosition + Vector3.Up * 1.4f + nose * 0.6f;
    }

    private Vector3 HandPosition()
    => _weaponAttachment is null || !_weaponAttachment.IsInsideTree()
            ? GlobalPosition + Vector3.Up * 1.2f
            : _weaponAttachment.GlobalPosition;

    public Vector3? GetFirstPersonAimPosition(Basis cameraBasis)
    {
        if (!HoldingFirearm || _heldWeaponInstance is null || !_heldWeaponInstance.IsInsideTree())
            return null;

        var local = Hold.SightOffset;
        // The sight's eye relief is used only when positive; otherwise the hold's value is used.
        var eyeRelief = _firearm?.Sight?.EyeRelief is > 0 ? _firearm.Sight.EyeRelief : Hold.EyeRelief;
        var sight = WeaponModules.SightMarker(_heldWeaponInstance);
        var front = sight?.GlobalPosition ?? _heldWeaponInstance.GlobalTransform * local;
        // A camera looks along -Z, so adding its Z places the eye behind the sight.
        return front + cameraBasis.Z * eyeRelief;
    }

    /// <summary>Mirrors the seat's held stack: instances the weapon, reads ammo, and
    /// redraws draw/holster exactly when the gun in hand actually changes.</summary>
    private void OnHeldItemChanged(ItemStack? stack)
    {
        _heldStack = stack;
        var previous = _firearm;
        _firearm = stack is { IsEmpty: false } ? stack.Firearm : null;
        // Outside the tree the old and new guns are treated as the same, so setting up a body
        // plays no draw or holster sound.
        if (!IsInsideTree())
            previous = _firearm;
        if (_firearm is not null && previous != _firearm)
            Sfx.Play(SfxCue.GunDraw, HandPosition());
        else if (previous is not null && _firearm is null)
            Sfx.Play(SfxCue.GunHolster, HandPosition());

        // Any change of held item drops the reload, burst, hip-ready time and aim, so none of them
        // carries over to the next item.
        _gunMagazine = null;
        // QueueFree frees the node later, which is why the visuals check IsInstanceValid before
        // touching a magazine.
        _handMagazine?.QueueFree();
        _handMagazine = null;
        _reloadTimer = 0f;
        _reloadDuration = 0f;
        _hipReadyTimer = 0f;
        _burstLeft = 0;
        IsAiming = false;

        if (_firearm is not null && _heldWeaponInstance is not null && stack is not null)
        {
            WeaponModules.Fit(_heldWeaponInstance, stack.Mods);
            SightGlass.Dress(_heldWeaponInstance, _firearm.Sight);
        }

        if (_firearm is not { UsesMagazine: true } || _heldWeaponInstance is null)
            return;

        var magPath = ItemDatabase.Has(_firearm.MagazineItem) ? ItemDatabase.Get(_firearm.MagazineItem).ModelPath : string.Empty;
        if (magPath.Length == 0 || !ResourceLoader.Exists(magPath))
            return;
        // Reuse lets the gun magazine and the hand magazine share one loaded scene.
        var magScene = ResourceLoader.Load<PackedScene>(magPath, cacheMode: ResourceLoader.CacheMode.Reuse);

        if (_heldWeaponInstance.FindChild("MagazineSocket", true, false) is Node3D socket)
        {
            _gunMagazine = magScene.Instantiate<Node3D>();
            _gunMagazine.Name = "Magazine";
            socket.AddChild(_gunMagazine);
        }
        

        if (_skeleton is not null && _skeleton.FindBone("LeftHand") >= 0)
        {
            // The left-hand attachment is made once and reused; only the magazine inside it is
            // rebuilt on each change.
            if (_leftHandAttachment is null)
            {
                _leftHandAttachment = new BoneAttachment3D { Name = "LeftHandAttachment", BoneName = "LeftHand" };
                _skeleton.AddChild(_leftHandAttachment);
            }
            _handMagazine = magScene.Instantiate<Node3D>();
            _handMagazine.Name = "HandMagazine";
            _handMagazine.Position = new Vector3(0f, 0.09f, 0.03f);  // cradled in the open left hand
            _handMagazine.Visible = false;
            _leftHandAttachment.AddChild(_handMagazine);
        }

        RefreshMagazineVisuals();
    }

    /// <summary>The hand magazine starts where the gun's magazine sits at the grab frame.</summary>
    private void TakeMagazineInHand()
    {
        if (!Hold.GrabsMagazine || _handMagazine is null || _gunMagazine is null
            || !GodotObject.IsInstanceValid(_handMagazine) || !GodotObject.IsInstanceValid(_gunMagazine)
            || !_handMagazine.IsInsideTree() || !_gunMagazine.IsInsideTree())
            return;
        // The hand magazine starts at the gun magazine's world pose, so it looks lifted out rather
        // than popping in at the hand.
        _handMagazine.GlobalTransform = _gunMagazine.GlobalTransform;
    }

    /// <summary>Shows only the mag that belongs where it is: in the gun, in transit, or nowhere.</summary>
    private void RefreshMagazineVisuals()
    {
        var k = ReloadProgress;
        var beats = Hold;
        // The gun magazine is hidden between MagOut and MagIn. With MagOut 0.3 and MagIn 0.7,
        // progress 0.5 shows only the hand magazine, if HandMagFrom is at or before it.
        var inTransit = IsReloading && k >= beats.MagOut && k < beats.MagIn;
        // Remote bodies, and a hand with no stack, always show the magazine. A simulated stack
        // whose Loaded is -1 hides it until the swap passes MagIn.
        var loaded = !Simulated || _heldStack is null || _heldStack.Loaded != -1
            || (IsReloading && k >= beats.MagIn);

        if (_gunMagazine is not null && GodotObject.IsInstanceValid(_gunMagazine))
            _gunMagazine.Visible = !inTransit && loaded;
        if (_handMagazine is not null && GodotObject.IsInstanceValid(_handMagazine))
            _handMagazine.Visible = IsReloading && k >= beats.HandMagFrom && k < beats.MagIn;
    }
    public bool HasFlashlight => _flashlight is not null;

    /// <summary>The light's own state; input drives it here, a remote body is driven by the synced bit.</summary>
    public bool FlashlightOn { get; private set; }

    public void SetFlashlightOn(bool on)
    {
        FlashlightOn = on;
        _flashlight?.SetLit(on);
    }

    /// <summary>Re-dresses the off hand: the equipped off-hand item if
    /// it is a flashlight, otherwise nothing.</summary>
    private void DressOffHand(System.Collections.Generic.IEnumerable<string> itemIds)
    {
        var id = string.Empty;
        foreach (var candidate in itemIds)
        {
            if (ItemDatabase.Has(candidate) && ItemDatabase.Get(candidate).Slot == EquipSlot.OffHand)
            {
                id = candidate;
                break;
            }
        }
        // The same item means no rebuild, so a light is not recreated on every equipment refresh.
        if (id == OffHandItemId)
            return;

        OffHandItemId = id;
        _flashlight?.QueueFree();
        _flashlight = null;

        var def = id.Length > 0 ? ItemDatabase.Get(id) : null;
        if (def is null || !def.Tags.Contains("flashlight"))
            return;
        _flashlight = Flashlight.Create(def, Simulated);
        if (_flashlight is null)
            return;

        _model ??= GetNodeOrNull<Node3D>(ModelPath);
        // GeneralSkeleton is tried first, then Skeleton3D; with neither, the light hangs on the
        // body.
        _skeleton ??= (_model?.FindChild("GeneralSkeleton", true, false) as Skeleton3D)
                      ?? _model?.FindChild("Skeleton3D", true, false) as Skeleton3D;
        var host = (Node?)_skeleton ?? this;
        host.AddChild(_flashlight);
        // A new light takes the current on/off state.
        _flashlight.SetLit(FlashlightOn);
    }

    /// <summary>A pilot's light is put away while the hands are on the controls.</summary>
    public bool FlashlightStowed => _flashlight is not null && IsPiloting;

    private void StepFlashlight()
    {
        // A stowed light ignores the toggle.
        if (_flashlight is null || FlashlightStowed || !JustPressed("flashlight"))
            return;
        SetFlashlightOn(!FlashlightOn);
        Sfx.Play(SfxCue.UiClick, GlobalPosition);
    }

    public bool GlanceRaised { get; set; }

    /// <summary>Whether the off-hand light is raised: lit, alive, on foot, awake, out of the water
    /// and with no long gun in hand.</summary>
    public bool FlashlightRaised => _flashlight is not null && FlashlightOn && !IsDead && !IsSeated && !IsSleeping
                                    && Medium != MovementMedium.Water && !HoldingLongGun;
                        

    /// <summary>The body's off-hand light, if the equipped off-hand item is one.</summary>
    public Flashlight? OffHandFlashlight => _flashlight;

    /// <summary>Height insurance against terrain whose collider is not there yet: a body found
    /// below the surface is put back on it. Returns true on the frame it acted with no collider
    /// under the body; a flying body is never touched.</summary>
    private bool KeepAboveGround()
    {
        if (Medium == MovementMedium.Fly || WorldRuntime.Current is not { } world)
            return false;

        var at = GlobalPosition;
        var surface = world.HeightAt(at.X, at.Z);
        if (at.Y >= surface)
            return false;

        // Near the surface a built collider is trusted.
        bool groundBuilt = world.HasCollisionAt(at);
        // Within 0.5 m under the surface a built collider is left to do its work. Deeper than
        // that, the body is lifted even through a collider.
        if (groundBuilt && at.Y >= surface - 0.5f)
            return false;
        float sinkage = surface - at.Y;
        GlobalPosition = new Vector3(at.X, surface + 0.02f, at.Z);
        // Downward speed is dropped so the body does not sink again at once; upward speed is kept.
        Velocity = new Vector3(Velocity.X, Mathf.Max(0f, Velocity.Y), Velocity.Z);
        // Past 1 m the jump is large, so interpolation is reset to avoid a visible slide. The log
        // is limited to one line every 2 s.
        if (sinkage > 1f)
        {
            ResetPhysicsInterpolation();
            var now = Time.GetTicksMsec() / 1000.0;
            if (now - _lastRescueLog > 2.0)
            {
                _lastRescueLog = now;
                GD.Print($"[ground] {Name} was {sinkage:0.0} m under the ground at ({at.X:0}, {at.Z:0}) "
                         + $"({(groundBuilt ? "through the collider" : "no collider yet")}); put back on it");
            }
        }
        // True only when there was no collider, so a caller can tell a missing collider from
        // sinking through one.
        return !groundBuilt;
    }

    /// <summary>The shoulder lean, from -1 (left) to 1 (right).</summary>
    public float Lean { get; private set; }
    public Vector3 LeanEyeShift { get; set; }

    /// <summary>Turns what would be placed by a number of steps. False when nothing is
    /// planned or no steps are asked for.</summary>
    public bool TurnPlacement(int steps)
    {
        if (PlannedPiece is null || steps == 0)
            return false;
        // The turn wraps to -pi..pi, so repeated steps never grow without bound.
        _buildTurn = Mathf.Wrap(_buildTurn + steps * BuildTurnStep, -Mathf.Pi, Mathf.Pi);
        return true;
    }

    /// <summary>Held, the lean keys turn what would be placed instead of leaning.</summary>
    public static bool BuildTurnModifier => Input.IsPhysicalKeyPressed(Key.Shift);

    /// <summary>Shifts the camera toward the shoulder being leaned to, as far as there is room,
    /// or turns the planned piece while the build modifier is held.</summary>
    private void StepLean(float dt, Basis cameraBasis)
    {
        var input = 0f;
        if (PlannedPiece is not null && BuildTurnModifier)
        {
            // Lean-left turns the piece by a positive step and lean-right by a negative one.
            if (JustPressed("lean_left"))
                TurnPlacement(+1);
            if (JustPressed("lean_right"))
                TurnPlacement(-1);
        }
        else if (CanLean())
        {
            input = (Pressed("lean_right") ? 1f : 0f) - (Pressed("lean_left") ? 1f : 0f);
            if (input != 0f)
                input *= LeanRoom(input, cameraBasis);
        }
        // The lean moves 1/0.2 per second: 0.2 s from centre to full, 0.4 s from side to side.
        // Zero input eases it back to centre.
        Lean = Mathf.MoveToward(Lean, input, dt / 0.2f);
    }

    /// <summary>Whether a shoulder shift is on offer at all: on the ground, and not sprinting,
    /// seated, asleep or dead.</summary>
    private bool CanLean()
        => Medium == MovementMedium.Ground
           && !IsSprinting && !IsSeated && !IsSleeping && !IsDead;

    private float LeanRoom(float side, Basis cameraBasis)
    {
        var space = GetWorld3D()?.DirectSpaceState;
        if (space is null)
            return 1f;

        // Only the flat part of the camera's right vector is used. If it is almost zero, the full
        // lean is allowed.
        var right = new Vector3(cameraBasis.X.X, 0f, cameraBasis.X.Z);
        if (right.LengthSquared() < 1e-4f)
            return 1f;

        var eye = GlobalPosition + Vector3.Up * (IsCrouching ? 1.15f : HeadHeight);
        var want = eye + right.Normalized() * Mathf.Sign(side) * 0.5f;
        // The body's own RID is excluded so the ray does not stop on itself.
        var hit = Rays.Cast(space, eye, want, CollisionMask, GetRid());
        if (!hit.Collided)
            return 1f;

        // The ray reaches 0.5 m. A hit at 0.2 m or less allows no lean, and one at 0.35 m allows
        // (0.35 - 0.2) / 0.3 = 0.5.
        return Mathf.Clamp((eye.DistanceTo(hit.Position) - 0.2f) / 0.3f, 0f, 1f);
    }

    /// <summary>Lean of a body this peer does not simulate.</summary>
    public void ApplyRemoteLean(float lean)
    {
        // A simulated body keeps its own lean.
        if (!Simulated)
            Lean = lean;
    }

    public static PlayerController? Local => GameSession.Current?.LocalClient?.Body;

    public Vehicle.Seat? CurrentSeat { get; private set; }
    public bool IsSeated => CurrentSeat is not null;
    public bool IsPiloting => CurrentSeat is { IsHelm: true };

    /// <summary>Takes a seat and drops out of the free locomotion.</summary>
    internal void EnterSeat(Vehicle.Seat seat)
    {
        CurrentSeat = seat;
        Velocity = Vector3.Zero;
        CancelAttack("seated");
        if (IsCharging)
            CancelCharge("seated");
        Bag?.RefreshHand();
        if (_heldWeaponInstance is not null)
            _heldWeaponInstance.Visible = false;
        // The reload carries on only on a seat that leaves the arms free.
        if (!seat.ArmsFree)
            CancelReload();
        _benchTurn = 0f;
    }

    /// <summary>Server side: stand next to the seat (or the craft's deck).</summary>
    internal void LeaveSeat(Vector3 standAt)
    {
        if (CurrentSeat is null)
            return;

        CurrentSeat = null;
        Bag?.RefreshHand();
        if (_model is not null)
            _model.Basis = new Basis(Vector3.Up, _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees));
        if (_heldWeaponInstance is not null)
            _heldWeaponInstance.Visible = true;
        GlobalPosition = standAt;
        Velocity = Vector3.Zero;
        ResetPhysicsInterpolation();
    }

    /// <summary>Held every frame on every body, simulated or not: the craft moves under
    /// its passengers, and nothing snapshots them along with it.</summary>
    internal void PinToSeat(Transform3D pose)
    {
        GlobalPosition = pose.Origin;
        Velocity = Vector3.Zero;

        // With a gun raised on a bench the body turns toward the aim, within the swivel.
        var local = BenchGunDrawn && GunRaised ? Mathf.Clamp(BenchLook(pose.Basis), -BenchSwivel, BenchSwivel) : 0f;
        // The body turns toward the aim at 6 rad/s and returns to 0 when the gun is lowered.
        _benchTurn = Mathf.MoveToward(_benchTurn, local, 6f * (float)GetPhysicsProcessDeltaTime());
        // _modelYaw keeps the bench turn, so LeaveSeat restores the facing the body had on the
        // bench.
        _modelYaw = Mathf.Atan2(pose.Basis.Z.X, pose.Basis.Z.Z) + _benchTurn;

        if (_model is not null)
            _model.Basis = pose.Basis * new Basis(Vector3.Up, _benchTurn + Mathf.DegToRad(ModelYawOffsetDegrees));
        if (_heldWeaponInstance is not null)
            _heldWeaponInstance.Visible = BenchGunDrawn;
    }

    /// <summary>A gun can be raised only from a seat that leaves the arms free.</summary>
    public bool BenchGunDrawn => CurrentSeat is { ArmsFree: true } && HoldingFirearm;

    /// <summary>The gun's angle about the seat's up axis, -pi .. pi from dead ahead.
    /// <see cref="ViewDirection"/> is the true look, including the mouse sign.</summary>
    private float BenchLook(Basis seat)
    {
        var l = seat.Inverse() * ViewDirection;
        // Dead ahead along the seat's -Z gives 0, and straight behind gives plus or minus pi.
        return Mathf.Atan2(-l.X, -l.Z);
    }

    public static float BenchArcRadians => BenchArc;

    /// <summary>Where the gun points within the seat's own frame: 0 dead ahead, grows to the rear.</summary>
    public float BenchLookAngle
        => CurrentSeat is not { } seat || !GodotObject.IsInstanceValid(seat.Vehicle)
            ? 0f
            : BenchLook((seat.Vehicle.GlobalTransform.Basis * seat.Local.Basis).Orthonormalized());

    /// <summary>Whether the look is inside this bench's own arc.</summary>
    public bool BenchAimClear
    {
        get
        {
            if (CurrentSeat is not { } seat || !GodotObject.IsInstanceValid(seat.Vehicle))
                return false;

            // Removing scale makes the inverse in BenchLook a pure rotation, so the angle is not
            // distorted by a scaled vehicle.
            var basis = (seat.Vehicle.GlobalTransform.Basis * seat.Local.Basis).Orthonormalized();
            return Mathf.Abs(BenchLook(basis)) <= BenchArc;
        }
    }

    /// <summary>
    /// Bench gunnery follows the foot gun's firing rules; the trigger only counts while the
    /// look is inside the bench's arc.
    /// </summary>
    private void StepBenchGun(float dt)
    {
        var attackHeld = Pressed("attack");
        // A hold that begins while JustPressed is missed still counts as a press, because
        // _attackHeldLastStep is updated only here.
        var attackJustPressed = JustPressed("attack") || (attackHeld && !_attackHeldLastStep);
        _attackHeldLastStep = attackHeld;

        var clear = BenchAimClear;
        if (!clear)
            _burstLeft = 0;
        if (TraceShots && attackJustPressed)
            GD.Print($"[gun] bench trigger, aim {(clear ? "clear" : "across the cabin")}");

        StepFirearm(dt, attackJustPressed && clear, attackHeld && clear);
    }

    /// <summary>
    /// While the unstick window runs, checks every 0.5 s whether the body is inside a
    /// vehicle and, if so, moves it out.
    /// </summary>
    private void StepUnstick(float dt)
    {
        // The window does not count down while seated.
        if (_unstickFor <= 0f || IsSeated)
            return;

        _unstickFor -= dt;
        _unstickTimer -= dt;
        if (_unstickTimer > 0f || VehicleField.Current is not { } field)
            return;

        _unstickTimer = 0.5f;
        var at = GlobalPosition + Vector3.Up * HipReadySeconds;

        foreach (var vehicle in field.Vehicles)
        {
            // 400 is 20 m squared; vehicles farther away are not tested with Encloses.
            if (!vehicle.IsInsideTree() || vehicle.GlobalPosition.DistanceSquaredTo(at) >= 400f || !vehicle.Encloses(at))
                continue;

            var out_ = vehicle.WayOut(at);
            GD.Print($"[vehicles] {Name} was inside {vehicle.Record.SpecId}; moved out to " + $"{out_.Snapped(Vector3.One * 0.01f)}");
            GlobalPosition = out_;
            Velocity = Vector3.Zero;
            ResetPhysicsInterpolation();
            // The first move out ends the window, so a body is moved at most once per window.
            _unstickFor = 0f;
            return;
        }
    }

    private void StepSeated(float dt)
    {
        // A seated body counts as grounded with no landing due, so nothing reports a jump or a
        // landing while seated.
        JumpedThisFrame = false;
        LandedThisFrame = false;
        Medium = MovementMedium.Ground;
        _wasGrounded = true;
        TimeToLand = float.PositiveInfinity;

        // The look still moves, and the aim follows it.
        var look = GetCameraBasis();
        // The clamp keeps Asin inside its domain when rounding pushes the value slightly past 1.
        // Looking straight up gives pi/2.
        AimPitch = Mathf.Asin(Mathf.Clamp(-look.Z.Y, -1f, 1f));
        ViewDirection = -look.Z;

        if (CurrentSeat is { ArmsFree: true })
            StepBenchGun(dt);
        else
            IsAiming = false;
        StepMountedGun(dt);
        PublishAnimationState();
    }

    /// <summary>The bed this body is asleep in (0 when awake).</summary>
    public long SleepBedId { get; private set; }

    /// <summary>
    /// 0 is reserved for awake.
    /// </summary>
    public bool IsSleeping => SleepBedId != 0;

    /// <summary>Server side: lie down in a bed.</summary>
    internal void EnterBed(long bedId, Transform3D pose)
    {
        SleepBedId = bedId;
        _liePose = pose;
        _getUpGrace = GetUpGraceSeconds;
        _getUpAsked = false;
        CancelAttack("asleep");
        if (IsCharging)
            CancelCharge("asleep");
        CancelReload();
        IsSprinting = false;
        IsCrouching = false;
        Lean = 0f;
        if (_heldWeaponInstance is not null)
            _heldWeaponInstance.Visible = false;

        // The pose is applied at once, and interpolation is reset so the body does not glide into
        // the bed.
        PinToBed();
        ResetPhysicsInterpolation();
    }

    /// <summary>Server side: the body is ready to stand again.</summary>
    internal void LeaveBed(Vector3 standAt)
    {
        if (!IsSleeping)
            return;

        SleepBedId = 0;
        var look = _liePose.Basis.Z;
        // The yaw is taken from the lie pose's Z axis, so the body stands facing along the bed.
        _modelYaw = Mathf.Atan2(-look.X, -look.Z);
        if (_model is not null)
            _model.Basis = new Basis(Vector3.Up, _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees));
        if (_heldWeaponInstance is not null)
            _heldWeaponInstance.Visible = true;

        GlobalPosition = standAt;
        Velocity = Vector3.Zero;
        ResetPhysicsInterpolation();
    }

    /// <summary>Holds the body on its lying pose.</summary>
    private void PinToBed()
    {
        GlobalPosition = _liePose.Origin;
        Velocity = Vector3.Zero;
        if (_model is not null)
            _model.Basis = _liePose.Basis;
    }
}
