/*
 * Plays a firearm's shot and impact effects, runs the timed reload with its staged sounds and
 * magazine models, replays shots, reloads and aim from remote peers and bots, and handles off-hand
 * items: the torch, the fuel can and matches. A shot, local or remote, goes through
 * PlayShotEffects, which may end in PlayImpactEffects. A reload starts in BeginReload through
 * TryStartReload or PlayRemoteReload, then advances each frame in UpdateReload until it finishes
 * or is cancelled. _reloadTimer, _reloadDuration and _reloadCue carry the reload's state between
 * these calls. OnHeldItemChanged builds the gun and hand magazine copies, and
 * RefreshMagazineVisuals shows or hides them as the reload progresses.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Impact = Zalteno.Core.Actor.Equipment.GunFx.Impact;

namespace Zalteno.Core.Actor.Player
{
    public partial class PlayerController
    {
        /// <summary>
        /// There are three paths. A visible firearm with no mounted gun launches a flying
        /// projectile and stops there. A mounted gun plays a shot with muzzle flash and smoke, then
        /// returns, so it plays no impact effects here. Any other firearm goes on to play its
        /// sound, casing or brass sound, muzzle effects, an optional flare and then the impact.
        /// </summary>
        private void PlayShotEffects(ShotRecord shot)
        {
            if (MountedGun == null && _firearm != null && _firearm.Visible)
            {
                Audio.Sfx.Play(_firearm.ShotSound ?? Audio.SfxCue.BowRelease, shot.From);
                // The launch velocity is the normalised from-to direction, scaled by
                // MuzzleVelocity and by ShotSpeed's factor for this distance and Range.
                Combat.ArrowFlight.Launch(this, _firearm.Projectile, shot.From, (shot.To - shot.From).Normalized()
                        * _firearm.MuzzleVelocity * ShotSpeed(shot.From, shot.To, _firearm.Range), _firearm.Range,
                    BulletGravity, BulletMask, GetRid());
                return;
            }
            // The whiz plays on the mounted and hand paths, but not on the visible-projectile path
            // that has already returned.
            Audio.Sfx.Whiz(shot.From, shot.To);
            if (MountedGun != null)
            {
                Audio.Sfx.Play(Audio.SfxCue.RifleShot, shot.From, 2f);
                Actor.Equipment.GunFx.MuzzleFlash(MountedGun.Muzzle);
                Actor.Equipment.GunFx.MuzzleSmoke(MountedGun.Muzzle.GlobalPosition, shot.To - shot.From);
                return;
            }
            // The firearm's own ShotSound wins; without one, long guns use RifleShot and others
            // use Gunshot. A suppressed firearm passes -14 instead of 0 as the third argument.
            Audio.Sfx.Play(_firearm?.ShotSound ?? (HoldingLongGun ? Audio.SfxCue.RifleShot : Audio.SfxCue.Gunshot),
                shot.From, _firearm?.Suppressed == true ? -14f : 0f);
            // Casings are ejected only when the held weapon model exists and the player is in the
            // scene tree; otherwise the else branch plays just the brass sound.
            if (_firearm?.UsesMagazine == true && _heldWeaponInstance != null && IsInsideTree())
            {
                var forward = (shot.To - shot.From).Normalized();
                // For a shot along -Z, forward (0,0,-1) crossed with up (0,1,0) gives lateral
                // (1,0,0). A shot straight up or down gives a near-zero cross product (length
                // squared at most 1e-4), so the body's X axis is used instead.
                var lateral = forward.Cross(Vector3.Up);
                lateral = lateral.LengthSquared() > 1e-4f ? lateral.Normalized() : GlobalTransform.Basis.X;
                // Columns are lateral as X, lateral×forward as Y, and -forward as Z. In the -Z
                // example, Y comes out as (0,1,0), so the basis faces the shot the way Godot's
                // -Z-forward convention expects.
                var basis = new Basis(lateral, lateral.Cross(forward).Normalized(), -forward);
                Actor.Equipment.CasingFx.Eject(_heldWeaponInstance, Velocity, _firearm.AmmoItem,
                    Audio.Sfx.BrassCue(SurfaceUnderfoot()), basis);
            }
            else if (_firearm?.UsesMagazine == true)
            {
                // The position and cue are captured now, so the delayed sound plays where the shot
                // was fired, 0.9 along the body's X axis, even if the player moves before it.
                var spentAt = GlobalPosition + GlobalTransform.Basis.X * 0.9f;
                var cue = Audio.Sfx.BrassCue(SurfaceUnderfoot());
                GetTree().CreateTimer(0.28).Timeout += () =>
                {
                    // The timer can outlive the player, so the callback checks that the node still
                    // exists and is in the tree 0.28 s later before playing.
                    if (GodotObject.IsInstanceValid(this) && IsInsideTree())
                        Audio.Sfx.Play(cue, spentAt);
                };
            }
            if (_heldWeaponInstance != null && _firearm != null && _firearm.Projectile == "")
            {
                var m = Actor.Equipment.WeaponModules.Muzzle(_heldWeaponInstance);
                if (m != null)
                {
                    var dir = (shot.To - shot.From).Normalized();
                    // If from and to coincide, the normalised direction is zero; the muzzle's own
                    // Y axis stands in so the sparks and smoke still have a heading.
                    if (dir.LengthSquared() < 1e-3f) dir = m.GlobalTransform.Basis.Y.Normalized();
                    var spray = _firearm.Pellets > 1;
                    var at = m.GlobalPosition;
                    if (_firearm.Flash)
                    {
                        // With more than one pellet and FlashScale 1, this gives a flash scale of
                        // 1.6, 14 sparks, 11 and 24. A single pellet gives 1, 6, 8 and 16.
                        // FlashScale 4 on a single pellet gives 24 sparks and a last argument of
                        // 16×2 = 32.
                        var scale = (spray ? 1.6f : 1f) * _firearm.FlashScale;
                        Actor.Equipment.GunFx.MuzzleFlash(m, scale);
                        Actor.Equipment.GunFx.MuzzleSparks(at + dir * 0.04f, dir,
                            Mathf.RoundToInt((spray ? 14 : 6) * _firearm.FlashScale), spray ? 11f : 8f,
                            (spray ? 24f : 16f) * Mathf.Sqrt(_firearm.FlashScale));
                    }
                    // Smoke plays even when Flash is off, because only the flash and sparks are
                    // gated.
                    Actor.Equipment.GunFx.MuzzleSmoke(at + dir * 0.14f, dir, spray);
                }
            }
            // A flare needs a from-to distance over 0.1 (squared 0.01), so its direction can be
            // normalised.
            if (_firearm?.Flare == true && (shot.To - shot.From).LengthSquared() > 0.01f)
                Combat.FlareFx.Launch(this, shot.From, (shot.To - shot.From).Normalized() * _firearm.MuzzleVelocity,
                    _firearm.FlareBurn, _firearm.FlareColour, BulletGravity, BulletMask, GetRid());
            if (shot.Impact != Impact.None) PlayImpactEffects(new ImpactRecord(shot.To, shot.Normal, shot.Impact));
        }

        private void PlayImpactEffects(ImpactRecord impact)
        {
            if (impact.Impact == Impact.None) return;
            // The burst is added under the player's parent, or under the player itself when there
            // is no parent.
            Actor.Equipment.GunFx.ImpactBurst(GetParent() ?? (Node)this, impact.At, impact.Normal, impact.Impact);
            // For a visible firearm on a recoverable surface, the arrow-hit sound replaces the
            // surface cue and no ricochet can follow.
            var arrow = _firearm != null && _firearm.Visible && Recoverable(impact.Impact);
            Audio.Sfx.Play(arrow ? Audio.SfxCue.ArrowHit : Audio.Sfx.ImpactCue(impact.Impact), impact.At);
            // Only stone or metal hits can ricochet, with a 35% chance rolled separately for each
            // impact.
            if (!arrow && impact.Impact is Impact.Stone or Impact.Metal && GD.Randf() < 0.35f)
                Audio.Sfx.Play(Audio.SfxCue.Ricochet, impact.At);
        }

        /// <summary>
        /// Walks up from the active camera through its ancestors to the first ThirdPersonCamera;
        /// with no such rig, nothing is kicked. With Recoil 1, aiming and a skill factor of 1, rise
        /// is 1×2.4×0.85 = 2.04, and the sideways kick falls within ±0.714.
        /// </summary>
        private void KickCamera(Items.FirearmSpec gun)
        {
            for (Node at = GetViewport()?.GetCamera3D(); at != null; at = at.GetParent())
            {
                if (at is ThirdPersonCamera rig)
                {
                    var rise = gun.Recoil * 2.4f * (IsAiming ? 0.85f : 1f) * HeldSkillFactor("recoil");
                    rig.Kick(rise, _spreadRng.RandfRange(-0.35f, 0.35f) * rise);
                    break;
                }
            }
        }

        /// <summary>
        /// Sounds are raised only where the animal field exists and holds authority. The
        /// disturbance scales with radius: 110 gives 0.04 and 220 gives 0.08.
        /// </summary>
        private void AlertListeners(float radius, long shooterPeer)
        {
            var field = World.Life.AnimalField.Current;
            if (field == null || !field.IsAuthority) return;
            field.MakeSound(GlobalPosition, radius, World.Life.SoundKind.Combat,
                Actor.Mind.Quarry.Player(shooterPeer), null);
            World.Life.PressureField.Disturb(GlobalPosition, 0.04f * (radius / 110f));
        }

        /// <summary>
        /// A non-empty blocker message cancels the reload and is reported without trailing periods.
        /// Stamina is checked only for guns that cost stamina to reload. The reload racks only when
        /// the selected stack has no rounds loaded.
        /// </summary>
        internal bool TryStartReload()
        {
            var gun = _firearm;
            if (gun == null || Bag == null || IsReloading) return false;
            var blocked = Bag.ReloadBlocker(Bag.SelectedStack);
            if (blocked.Length > 0)
            {
                ChargeCancelled?.Invoke(blocked.TrimEnd('.'));
                return false;
            }
            if (gun.ReloadStamina > 0f && Vitals != null && (Vitals.CurrentStamina < MinReloadStamina(gun)
                    || Vitals.IsJogExhausted))
            {
                ChargeCancelled?.Invoke("out of stamina");
                return false;
            }
            BeginReload(gun.ReloadTime * HeldSkillFactor("reloadTime"), Bag.SelectedStack.RoundsLoaded == 0);
            return true;
        }

        private void BeginReload(float seconds, bool racks)
        {
            // The reload is clamped to at least 0.2 s, so even a very small skill factor gives a
            // reload with real duration.
            _reloadDuration = Mathf.Max(0.2f, seconds);
            _reloadTimer = _reloadDuration;
            _reloadRacks = racks;
            // Resetting the cue stage and round ticks lets the staged sounds in UpdateReload play
            // again from the start.
            _reloadCue = 0;
            _roundTicks = 0;
            _hipReadyTimer = 0f;
            ReloadIndex++;
        }

        private void CancelReload()
        {
            if (!IsReloading) return;
            // Zeroing both timer and duration ends the reload; refreshing puts the magazine models
            // back into their non-reloading state.
            _reloadTimer = 0f;
            _reloadDuration = 0f;
            RefreshMagazineVisuals();
        }

        /// <summary>
        /// Runs each frame while reloading. The cue stage moves 0→1→2→3, at most one step per frame
        /// because of the else-if chain, so a large dt that crosses several thresholds fires them
        /// over successive frames. Stage 3 (racking) happens only when the reload was started with
        /// racks.
        /// </summary>
        private void UpdateReload(float dt, bool local)
        {
            if (!IsReloading) return;
            _reloadTimer = Mathf.Max(0f, _reloadTimer - dt);
            // Stamina drains at ReloadStamina per second, and only for the local player. Running
            // out cancels the reload only if time remains; a reload whose timer reached 0 this
            // frame still completes.
            if (local && _firearm is { ReloadStamina: > 0f } gun && Vitals != null)
            {
                Vitals.ConsumeStamina(gun.ReloadStamina * dt);
                if (_reloadTimer > 0f && Vitals.CurrentStamina <= 0f)
                {
                    CancelReload();
                    Audio.Sfx.Play(Audio.SfxCue.BreathOut, HandPosition());
                    ChargeCancelled?.Invoke("out of stamina");
                    return;
                }
            }
            var p = ReloadProgress;
            var at = HandPosition();
            // The timings travel with the hold and scale with the reload's length; a crossbow has its own.
            var hold = Hold;
            // A crossbow uses fixed progress fractions of 0.12, 0.76 and 0.9 instead of the hold's
            // timings.
            var magOut = HoldingCrossbow ? 0.12f : hold.MagOut;
            var magIn = HoldingCrossbow ? 0.76f : hold.MagIn;
            var rack = HoldingCrossbow ? 0.9f : hold.Rack;
            if (_reloadCue == 0 && p >= magOut)
            {
                _reloadCue = 1;
                TakeMagazineInHand();
                Audio.Sfx.Play(_firearm?.MagOutCue ?? Audio.SfxCue.MagOut, at);
            }
            else if (_reloadCue == 1 && p >= magIn)
            {
                _reloadCue = 2;
                Audio.Sfx.Play(_firearm?.MagInCue ?? Audio.SfxCue.MagIn, at);
            }
            else if (_reloadCue == 2 && _reloadRacks && p >= rack)
            {
                _reloadCue = 3;
                Audio.Sfx.Play(_firearm?.RackSound ?? Audio.SfxCue.SlideRack, at);
            }
            // While in stage 1, a firearm without a visible projectile plays up to two RoundIn
            // ticks, each at the hold's tick point for that count.
            if (_reloadCue == 1 && _firearm?.Visible != true && _roundTicks < 2
                    && p >= hold.RoundTickAt(_roundTicks))
            {
                _roundTicks++;
                Audio.Sfx.Play(Audio.SfxCue.RoundIn, at);
            }
            RefreshMagazineVisuals();
            // At completion, only the local owner performs the Reload inventory operation; remote
            // copies just finish the visuals.
            if (_reloadTimer > 0f) return;
            _reloadDuration = 0f;
            if (local && HoldingFirearm) Bag?.Perform(Items.InventoryOp.Reload, SelectedSlot);
            NotifyCrossbowReloaded();
            RefreshMagazineVisuals();
        }

        /// <summary>
        /// Impact values from the network are checked with Enum.IsDefined; unknown values become
        /// None, which plays nothing.
        /// </summary>
        public void PlayRemoteImpact(Vector3 at, Vector3 normal, int impact) => PlayImpactEffects(new ImpactRecord(at,
            normal, System.Enum.IsDefined(typeof(Impact), impact) ? (Impact)impact : Impact.None));

        /// <summary>
        /// The sender's start point is replaced with this copy's muzzle position, mounted gun
        /// first, so effects start at the gun as seen here. The shot is also recorded in LastShot
        /// and ShotIndex.
        /// </summary>
        public void PlayRemoteShot(Vector3 from, Vector3 to, Vector3 normal, int impact)
        {
            var shot = new ShotRecord(from, to, normal,
                System.Enum.IsDefined(typeof(Impact), impact) ? (Impact)impact : Impact.None);
            if (MountedGun != null) shot = shot with { From = MountedGun.Muzzle.GlobalPosition };
            else if (_heldWeaponInstance != null)
            {
                var muzzle = Actor.Equipment.WeaponModules.Muzzle(_heldWeaponInstance);
                if (muzzle != null) shot = shot with { From = muzzle.GlobalPosition };
            }
            _hipReadyTimer = HipReadySeconds;
            LastShot = shot;
            ShotIndex++;
            NotifyCrossbowShot();
            PlayShotEffects(shot);
        }

        public void PlayRemoteReload(bool racks)
        {
            // With no firearm held, the reload falls back to 2 s before the skill factor is
            // applied.
            BeginReload((_firearm?.ReloadTime ?? 2f) * HeldSkillFactor("reloadTime"), racks);
        }

        /// <summary>
        /// Loudness comes from the mounted gun's spec first, then the held firearm, then 110.
        /// </summary>
        public void AlertListenersToRemoteShot(long shooterPeer) => AlertListeners(MountedGun?.Spec.Loudness
            ?? _firearm?.Loudness ?? 110f, shooterPeer);

        public void ApplyRemoteAim(bool aiming, float pitch)
        {
            // Remote aiming counts only while a firearm is held.
            IsAiming = aiming && HoldingFirearm;
            AimPitch = pitch;
        }

        private void StepRemoteFirearm(float dt)
        {
            _hipReadyTimer = Mathf.Max(0f, _hipReadyTimer - dt);
            UpdateReload(dt, false);
        }

        private Vector3 MuzzlePosition()
        {
            if (_heldWeaponInstance != null && Actor.Equipment.WeaponModules.Muzzle(_heldWeaponInstance) is { } muzzle)
                return muzzle.GlobalPosition;
            // Falls back to a point 1.4 up and 0.6 along the model's facing; yaw 0 gives facing
            // (0,0,-1).
            var facing = new Vector3(-Mathf.Sin(_modelYaw), 0, -Mathf.Cos(_modelYaw));
            return GlobalPosition + Vector3.Up * 1.4f + facing * 0.6f;
        }

        private Vector3 HandPosition() => _weaponAttachment != null && _weaponAttachment.IsInsideTree()
            ? _weaponAttachment.GlobalPosition
            : GlobalPosition + Vector3.Up * 1.2f;

        /// <summary>
        /// Returns null for bows and when the weapon model is missing or outside the tree. The
        /// skeleton is updated first, so the sight marker reflects this frame's pose. The result
        /// undoes HeldClearanceShift, then adds eye relief along the camera's Z axis and the
        /// sight's eye lift along its Y axis.
        /// </summary>
        public Vector3? GetFirstPersonAimPosition(Basis cameraBasis)
        {
            if (!HoldingFirearm || HoldingBow || _heldWeaponInstance == null
                    || !_heldWeaponInstance.IsInsideTree()) return null;
            var relief = Actor.Equipment.AimPicture.EyeRelief(_firearm, Hold);
            var cheek = _firearm?.Sight.EyeLift ?? 0f;
            _skeleton?.Notification((int)Skeleton3D.NotificationUpdateSkeleton);
            var sight = Actor.Equipment.WeaponModules.SightMarker(_heldWeaponInstance);
            var point = sight != null ? sight.GlobalPosition
                : _heldWeaponInstance.GlobalTransform * Hold.SightOffset;
            // Back into the body's own rest space: the arm moves for the picture, the eye does not.
            point = HeldClearanceShift.AffineInverse() * point;
            return point + cameraBasis.Z * relief + cameraBasis.Y * cheek;
        }

        public float SightTilt { get; private set; }

        /// <summary>
        /// Every per-weapon state is reset on any change. The draw sound plays when a different
        /// firearm spec object arrives, and the holster sound when a firearm leaves the hand. While
        /// the player is not in the tree, previous equals the new value, so neither sound plays.
        /// </summary>
        private void OnHeldItemChanged(Items.ItemStack stack)
        {
            _heldStack = stack;
            DrawShare = 0f;
            AimFocus = 0f;
            _drawNeedsRelease = false;
            _concentratingCrossbow = false;
            var previous = _firearm;
            _firearm = stack is { IsEmpty: false } ? stack.Firearm : null;
            if (!IsInsideTree()) previous = _firearm; // still being built; do not announce a draw
            if (_firearm != null && !ReferenceEquals(previous, _firearm))
                Audio.Sfx.Play(Audio.SfxCue.GunDraw, HandPosition());
            else if (previous != null && _firearm == null)
                Audio.Sfx.Play(Audio.SfxCue.GunHolster, HandPosition());
            _gunMagazine = null;
            // The hand magazine hangs off the persistent left-hand attachment, so it is freed
            // here; the gun magazine sits under the weapon model's socket and is only forgotten.
            _handMagazine?.QueueFree();
            _handMagazine = null;
            _reloadTimer = 0f;
            _reloadDuration = 0f;
            _hipReadyTimer = 0f;
            _burstLeft = 0;
            IsAiming = false;
            IsSteadyingAim = false;
            SteadyAimStamina = 1f;
            ResetCrossbowVisuals();
            if (HoldingCrossbow) StepCrossbowVisuals(0f);
            if (_firearm != null && _heldWeaponInstance != null && stack != null)
            {
                Actor.Equipment.WeaponModules.Fit(_heldWeaponInstance, stack.Mods);
                Actor.Equipment.SightGlass.Dress(_heldWeaponInstance, _firearm.Sight);
            }
            // Tilt is computed only for sights with a positive eye lift and a held model; every
            // other case gives 0.
            SightTilt = _firearm is { Sight: { EyeLift: > 0f } sightSpec } && _heldWeaponInstance != null
                ? Actor.Equipment.AimPicture.Tilt(_heldWeaponInstance,
                    Actor.Equipment.AimPicture.SightPoint(_heldWeaponInstance, Hold), sightSpec.EyeLift)
                : 0f;
            // Magazine models are built only for magazine-fed firearms whose magazine item exists
            // in the database and has a loadable model path.
            if (_firearm is not { UsesMagazine: true } || _heldWeaponInstance == null) return;
            var magazinePath = Items.ItemDatabase.Has(_firearm.MagazineItem)
                ? Items.ItemDatabase.Get(_firearm.MagazineItem).ModelPath : string.Empty;
            if (magazinePath.Length == 0 || !ResourceLoader.Exists(magazinePath)) return;
            // Loading with cache reuse lets the gun copy and the hand copy come from one shared
            // PackedScene.
            var magazineScene = ResourceLoader.Load<PackedScene>(magazinePath, null, ResourceLoader.CacheMode.Reuse);
            // The gun copy appears only if the weapon model has a MagazineSocket somewhere beneath
            // it.
            if (_heldWeaponInstance.FindChild("MagazineSocket", true, false) is Node3D socket)
            {
                _gunMagazine = magazineScene.Instantiate<Node3D>();
                Items.ItemSkin.Apply(_gunMagazine);
                _gunMagazine.Name = "Magazine";
                socket.AddChild(_gunMagazine);
            }
            if (_skeleton != null && _skeleton.FindBone("LeftHand") >= 0)
            {
                // The left-hand attachment is created once and reused across weapon changes.
                if (_leftHandAttachment == null)
                {
                    _leftHandAttachment = new BoneAttachment3D { Name = "LeftHandAttachment", BoneName = "LeftHand" };
                    _skeleton.AddChild(_leftHandAttachment);
                }
                _handMagazine = magazineScene.Instantiate<Node3D>();
                Items.ItemSkin.Apply(_handMagazine);
                _handMagazine.Name = "HandMagazine";
                // The hand copy starts hidden at (0, 0.09, 0.03) from the bone;
                // RefreshMagazineVisuals reveals it during a reload.
                _handMagazine.Position = new Vector3(0, 0.09f, 0.03f);
                _handMagazine.Visible = false;
                _leftHandAttachment.AddChild(_handMagazine);
            }
            RefreshMagazineVisuals();
        }

        private void TakeMagazineInHand()
        {
            // Snapping the hand copy to the gun copy's world transform at mag-out makes it appear
            // lifted from the gun. This happens only for holds that grab the magazine, with both
            // nodes valid and in the tree.
            if (!Hold.GrabsMagazine || _handMagazine == null || _gunMagazine == null
                    || !GodotObject.IsInstanceValid(_handMagazine) || !GodotObject.IsInstanceValid(_gunMagazine)
                    || !_handMagazine.IsInsideTree() || !_gunMagazine.IsInsideTree()) return;
            _handMagazine.GlobalTransform = _gunMagazine.GlobalTransform;
        }

        private void RefreshMagazineVisuals()
        {
            var p = ReloadProgress;
            // With a hold of MagOut 0.2 and MagIn 0.7, the gun magazine is hidden for progress 0.2
            // up to 0.7. A simulated holder whose stack reports Loaded -1 also keeps it hidden
            // until progress reaches MagIn.
            var grabbed = IsReloading && p >= Hold.MagOut && p < Hold.MagIn;
            var loaded = !Simulated || _heldStack == null || _heldStack.Loaded != -1;
            if (_gunMagazine != null && GodotObject.IsInstanceValid(_gunMagazine))
                _gunMagazine.Visible = !grabbed && (loaded
                    || IsReloading && p >= Hold.MagIn);
            // The hand copy shows from the hold's HandMagFrom up to MagIn, then the gun copy takes
            // over.
            if (_handMagazine != null && GodotObject.IsInstanceValid(_handMagazine))
                _handMagazine.Visible = IsReloading && p >= Hold.HandMagFrom
                    && p < Hold.MagIn;
        }

        public void BotSetAim(bool aiming, float aimPitch)
        {
            IsAiming = aiming;
            // Bot pitch is clamped to ±1.2; unlike ApplyRemoteAim, aiming is not tied to holding a
            // firearm.
            AimPitch = Mathf.Clamp(aimPitch, -1.2f, 1.2f);
        }

        public void BotEmitShot(Vector3 from, Vector3 to, Vector3 normal,
            Actor.Equipment.GunFx.Impact impact)
        {
            // A bot's shot is replayed through the remote path and alerts listeners under the
            // bot's own PeerId.
            PlayRemoteShot(from, to, normal, (int)impact);
            AlertListenersToRemoteShot(PeerId);
        }

        public void BotEmitReload(bool racks) => PlayRemoteReload(racks);
        public void BotEmitSwing(int comboStep, float yaw) => PlayRemoteSwing(comboStep, yaw);

        // --- Off hand: the torch -------------------------------------------------------------

        /// <summary>True if this human carries a torch.</summary>
        public bool HasFlashlight => _flashlight != null;

        /// <summary>Whether the torch is lit.</summary>
        public bool FlashlightOn { get; private set; }

        public void SetFlashlightOn(bool on)
        {
            FlashlightOn = on;
            _flashlight?.SetLit(on);
        }

        // --- Deciding what is in the off hand --------------------------------------------------------
        private void DressOffHand(IEnumerable<string> itemIds)
        {
            // The first off-hand item in the list wins. If none is found, the id becomes empty and
            // any old lamp is removed.
            var offHand = string.Empty;
            foreach (var id in itemIds)
                if (Items.ItemDatabase.Has(id) && Items.ItemDatabase.Get(id).Slot == Items.EquipSlot.OffHand)
                { offHand = id; break; }
            // An unchanged off-hand id returns early, so the lamp is not rebuilt and keeps its
            // state.
            if (offHand == OffHandItemId) return;
            OffHandItemId = offHand;
            _flashlight?.QueueFree();
            _flashlight = null;
            var definition = offHand.Length > 0 ? Items.ItemDatabase.Get(offHand) : null;
            if (definition != null && definition.Tags.Contains("flashlight"))
            {
                _flashlight = Actor.Equipment.Flashlight.Create(definition, Simulated);
                if (_flashlight != null)
                {
                    // The model and skeleton are resolved here if not yet cached, preferring a
                    // GeneralSkeleton node over a Skeleton3D node.
                    _model ??= GetNodeOrNull<Node3D>(ModelPath);
                    _skeleton ??= _model?.FindChild("GeneralSkeleton", true, false) as Skeleton3D
                            ?? _model?.FindChild("Skeleton3D", true, false) as Skeleton3D;
                    // Under the skeleton when there is one; parented to the body only if the model has no skeleton.
                    (_skeleton as Node ?? this).AddChild(_flashlight);
                    // The lamp starts from the peer's choice.
                    _flashlight.SetLit(FlashlightOn);
                }
            }
        }

        public bool FlashlightStowed => _flashlight != null && HandsStowed;

        // --- The flashlight action toggles the beam ------------------------------------------------
        private void StepFlashlight()
        {
            // The lamp toggles only when a torch is carried, not stowed, and the action was
            // pressed this frame.
            if (_flashlight == null || FlashlightStowed || !JustPressed("flashlight")) return;
            SetFlashlightOn(!FlashlightOn);
            Audio.Sfx.Play(Audio.SfxCue.UiClick, GlobalPosition);
        }

        public bool GlanceRaised { get; set; }

        /// <summary>
        /// Besides being lit, the torch is raised only while the body is free, not in water, and
        /// not holding a long gun.
        /// </summary>
        public bool FlashlightRaised => _flashlight != null && FlashlightOn && !IsDead
                                        && !IsTripped && !IsSeated && !IsSleeping && !IsSittingDown
                                        && Medium != MovementMedium.Water && !HoldingLongGun;

        public Actor.Equipment.Flashlight OffHandFlashlight => _flashlight;

        // --- Off hand: the jerry-can --------------------------------------------------------------

        public bool HoldingFuelCan => _currentHeldItemId == FuelCanItemId;
        public bool HoldingMatches => _currentHeldItemId == MatchesItemId;
        public bool IsPouringFuel { get; private set; }

        /// <summary>
        /// Returns true whenever the fuel can or matches are held, even when blocked, and false
        /// otherwise. When neither is held, any leftover pour state and stream are cleared once.
        /// </summary>
        private bool StepFuelAndMatches(float dt, bool attackPressed, bool attackHeld)
        {
            _pourCooldown = Mathf.Max(0f, _pourCooldown - dt);
            _matchCooldown = Mathf.Max(0f, _matchCooldown - dt);
            if (!HoldingFuelCan && !HoldingMatches)
            {
                if (IsPouringFuel || _pourTilt > 0.001f)
                {
                    IsPouringFuel = false;
                    _pourTilt = 0f;
                    SetPourStreamActive(false);
                }
                return false;
            }
            // In air or water, without input, dead, seated or parachuting, pouring stops and the
            // can tilts back.
            if (Medium is MovementMedium.Air or MovementMedium.Water || !InputEnabled || IsDead
                || IsSeated || IsParachuting)
            {
                IsPouringFuel = false;
                UpdatePourTilt(dt, false);
                return true;
            }
            if (HoldingFuelCan)
            {
                StepJerryCanPour(dt, attackHeld);
                return true;
            }
            if (HoldingMatches)
            {
                IsPouringFuel = false;
                UpdatePourTilt(dt, false);
                if (attackPressed && _matchCooldown <= 0f)
                    TryStrikeMatch();
                return true;
            }
            return false;
        }

        private void StepJerryCanPour(float dt, bool attackHeld)
        {
            // Pouring needs attack held, a selected non-empty unbroken fuel can, and a resolved
            // ground target; otherwise the can tilts back.
            if (!(attackHeld && Bag is { } bag && bag.SelectedStack is { ItemId: FuelCanItemId } can
                                 && !can.IsEmpty && !can.IsBroken)
                || !TryResolveGroundTarget(out var tip, out var ground))
            {
                IsPouringFuel = false;
                UpdatePourTilt(dt, false);
                return;
            }
            IsPouringFuel = true;
            UpdatePourTilt(dt, true);
            // Fuel requests are throttled to one per PourIntervalSec while the pour is held.
            if (_pourCooldown <= 0f)
            {
                _pourCooldown = PourIntervalSec;
                World.Fx.FireField.Current?.RequestPourFuel(tip, ground);
                Audio.Sfx.Play(Audio.SfxCue.FuelPour, tip);
            }
        }

        private void TryStrikeMatch()
        {
            // Striking needs at least one match in the bag.
            if (Bag == null || Bag.CountOf(MatchesItemId) <= 0) return;
            if (!TryResolveGroundTarget(out var target, out _))
            {
                // Without a ground target, the match lands 1.1 along the camera's flattened Z
                // axis. A straight-down view flattens to near zero, so Vector3.Forward is used
                // instead.
                var flat = GetCameraBasis().Z;
                flat.Y = 0;
                flat = flat.LengthSquared() > 1e-3f ? flat.Normalized() : Vector3.Forward;
                target = GlobalPosition + flat * 1.1f;
            }
            _matchCooldown = MatchCooldownSec;
            World.Fx.FireField.Current?.RequestMatchStrike(target);
        }
    }
}
