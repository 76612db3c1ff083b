/*
 * Player weapon handling: it traces hitscan shots from the camera, plays shot effects, kicks the
 * camera, alerts animals, and runs the reload timeline with its sound cues and magazine models. A
 * local shot goes through TraceShot and then PlayShotEffects. Remote peers replay shots, reloads
 * and aim through the PlayRemote and ApplyRemote methods. UpdateReload and RefreshMagazineVisuals
 * share one timer: reload progress both times the sounds and decides which magazine model is
 * visible. OnHeldItemChanged rebuilds the magazine models and clears reload state on every
 * held-item change.
 */
using System;
using Godot;

using Zalteno.Core.Audio;
using Zalteno.Core.World.Building;
using Zalteno.Core.Client.Ui;
using Zalteno.Core.Client.Vitals;
using Zalteno.Core.Items;
using Zalteno.Core.Wardrobe;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Actor
{
	public partial class PlayerController : CharacterBody3D
	{
		private ShotRecord TraceShot(FirearmSpec gun, ItemDefinition item)
		{
			var origin = MuzzlePosition();
			var camera = GetViewport()?.GetCamera3D();
			// With no camera, the aim basis falls back to the model's yaw, using the same forward
			// vector as the MuzzlePosition fallback.
			var play = camera != null ? camera.GlobalTransform.Basis : Basis.LookingAt(
					new Vector3(-Mathf.Sin(_modelYaw), 0, -Mathf.Cos(_modelYaw)), Vector3.Up);
			var forward = -play.Z;

			var cone = IsAiming ? gun.AimSpread : gun.HipSpread;
			// Movement widens the cone by up to 2.5 times. For example, at half of RunSpeed the
			// factor is 1 + 0.5 × 1.5 = 1.75.
			cone *= 1f + Mathf.Clamp(PlanarSpeed / RunSpeed, 0f, 1f) * 1.5f;
			var direction = Scatter(forward, Mathf.DegToRad(cone));

			var from = camera?.GlobalPosition ?? origin;
			var eye = GlobalPosition + Vector3.Up * 1.4f;
			// The ray starts at the camera but is pushed forward to the plane through the eye
			// point, so geometry between the camera and the player is not hit. Max(0) keeps the
			// start from moving backwards when the camera is already past that plane.
			from += forward * Mathf.Max(0f, (eye - from).Dot(forward));
			var to = from + direction * gun.Range;
			// The player's own RID is excluded so the ray cannot hit the shooter.
			var query = PhysicsRayQueryParameters3D.Create(from, to, BulletMask, new Godot.Collections.Array<Rid> { GetRid() });
			var hit = GetWorld3D().DirectSpaceState.IntersectRay(query);
			if (TraceShots)
			{
				GD.Print($"[gun] shot from {from.Snapped(Vector3.One * 0.01f)} dir {direction.Snapped(Vector3.One * 0.001f)} -> "
						+ (hit.Count > 0 ? $"{(hit["collider"].AsGodotObject() as Node)?.Name} at {hit["position"].AsVector3().Snapped(Vector3.One * 0.01f)}" : "nothing"));
			}
			if (hit.Count == 0)
			{
				// A miss still returns the range endpoint so a tracer can be drawn. The Up normal
				// is only a placeholder because Impact.None draws no puff.
				return new ShotRecord(origin, to, Vector3.Up, GunFx.Impact.None);
			}
			var point = hit["position"].AsVector3();
			var normal = hit["normal"].AsVector3();

			var collider = hit.TryGetValue("collider", out var target) ? target.AsGodotObject() : null;
			// The collider may be an Animal itself or a child node of one, which is resolved
			// through its owner.
			var animal = collider as Animal ?? (collider as Node)?.GetOwnerOrNull<Animal>();
			if (animal != null && !animal.Record.IsDead)
			{
				var distance = from.DistanceTo(point);
				// Damage is full up to FalloffStart and then falls linearly to half at gun.Range.
				// For example, a hit halfway between FalloffStart and Range gets a factor of 0.75.
				var falloff = distance <= FalloffStart ? 1f
						: Mathf.Lerp(1f, 0.5f, Mathf.Clamp((distance - FalloffStart) / (gun.Range - FalloffStart), 0f, 1f));
				// Items with no positive Damage use a fallback of 20.
				var damage = (item.Damage > 0f ? item.Damage : 20f) * falloff;
				var zone = HitZones.Classify(animal.Record, point);
				var dealt = HitZones.Apply(damage, zone);
				var push = Knockback.Speed(item.Knockback, Strength, animal.Record.Species.Mass);
				var impulse = Knockback.Impulse(GlobalPosition, animal.Record.Position, push, direction);
				GD.Print($"[combat] shot {animal.Record.Species.DisplayName} in the {HitZones.Label(zone)} "
						+ $"at {distance:0.0} m for {dealt:0.#} "
						+ $"(HP: {animal.Record.Health:0.#}/{animal.Record.Species.MaxHealth:0.#})");
				DamageNumbersView.Spawn(point + Vector3.Up * 0.2f, dealt, zone == HitZone.Head);
				// The damage request carries the pre-zone damage together with the zone, while the
				// number shown and printed is the zone-applied value.
				AnimalField.Current?.RequestDamage(animal.Record.Id, damage, impulse, zone);
				return new ShotRecord(origin, point, normal, GunFx.Impact.Flesh);
			}
			// Dead animals reach this line too and count as an Earth impact.
			var kind = collider is TreeTrunk or FallingTree or BuildPiece ? GunFx.Impact.Wood : GunFx.Impact.Earth;
			return new ShotRecord(origin, point, normal, kind);
		}

		/// <summary>Cone scatter, not a box: a crisp circular bloom reads as deliberate.</summary>
		private Vector3 Scatter(Vector3 axis, float halfAngle)
		{
			if (halfAngle <= 0f)
			{
				return axis.Normalized();
			}
			// Up is swapped for Right when the axis is nearly vertical, because the cross product
			// with a parallel vector would be near zero.
			var reference = Mathf.Abs(axis.Dot(Vector3.Up)) > 0.95f ? Vector3.Right : Vector3.Up;
			var right = axis.Cross(reference).Normalized();
			var up = axis.Cross(right).Normalized();
			// The deflection angle runs from 0 to halfAngle. A tangent offset of that size in the
			// perpendicular plane tilts a unit axis by exactly that angle.
			var cone = halfAngle * Mathf.Sqrt(_spreadRng.Randf()) * _spreadRng.Randf();
			var around = _spreadRng.Randf() * Mathf.Tau;
			return (axis + right * Mathf.Tan(cone) * Mathf.Cos(around) + up * Mathf.Tan(cone) * Mathf.Sin(around)).Normalized();
		}

		/// <summary>Muzzle flash at the barrel, tracer along the shot, a puff and sound at the target: described everywhere identically.</summary>
		private void PlayShotEffects(ShotRecord shot)
		{
			Sfx.Play(SfxCue.Gunshot, shot.From);
			// The muzzle flash plays only when the held weapon model has a child named Muzzle.
			if ((_heldWeaponInstance as Node)?.FindChild("Muzzle", true, false) is Node3D muzzle)
			{
				GunFx.MuzzleFlash(muzzle);
			}
			// Effects are added to the player's parent so they do not move with the player. The
			// player itself is used when there is no parent.
			Node scene = GetParent() ?? (Node)this;
			GunFx.Tracer(scene, shot.From, shot.To);
			if (shot.Impact != GunFx.Impact.None)
			{
				GunFx.ImpactPuff(scene, shot.To, shot.Normal, shot.Impact);
				Sfx.Play(shot.Impact == GunFx.Impact.Flesh ? SfxCue.HitFlesh : SfxCue.HitSolid, shot.To);
			}
		}

		private void KickCamera(FirearmSpec gun)
		{
			// The method walks up from the active camera to the first ThirdPersonCamera ancestor.
			// If there is none, no kick happens.
			for (Node at = GetViewport()?.GetCamera3D(); at != null; at = at.GetParent())
			{
				if (at is ThirdPersonCamera rig)
				{
					// Aiming cuts the kick to 70%, and the sideways part is a random ±25% of that
					// scale.
					var scale = gun.Recoil * (IsAiming ? 0.7f : 1f);
					rig.Kick(scale, _spreadRng.RandfRange(-0.25f, 0.25f) * scale);
					return;
				}
			}
		}

		/// <summary>Asleep animals ignore scent and faint sound, so a report must carry that far.</summary>
		private void AlertListeners(float radius, long shooterPeer)
		{
			var field = AnimalField.Current;
			// Only the authoritative animal field emits the sound.
			if (field is { IsAuthority: true })
			{
				field.MakeSound(GlobalPosition, radius, SoundKind.Combat, Quarry.Player(shooterPeer));
			}
		}

		private void TryStartReload()
		{
			if (_firearm == null || IsReloading || Bag is not { } inventory)
			{
				return;
			}

			// A non-empty blocker string is the reason the reload is refused. Its trailing periods
			// are trimmed before it is raised through ChargeCancelled.
			var blocker = inventory.ReloadBlocker(inventory.SelectedStack);
			if (blocker.Length > 0)
			{
				ChargeCancelled?.Invoke(blocker.TrimEnd('.'));
				return;
			}
			// The slide is racked only when the magazine is fully empty.
			BeginReload(_firearm.ReloadTime, inventory.SelectedStack.RoundsLoaded == 0);
		}

		private void BeginReload(float seconds, bool racks)
		{
			// Durations are floored at 0.2 s, and the cue index restarts so every reload replays
			// its sounds.
			_reloadDuration = Mathf.Max(0.2f, seconds);
			_reloadTimer = _reloadDuration;
			_reloadRacks = racks;
			_reloadCue = 0;
			_hipReadyTimer = 0f;
			ReloadIndex++;
		}

		private void CancelReload()
		{
			if (!IsReloading)
			{
				return;
			}
			_reloadTimer = 0f;
			_reloadDuration = 0f;
			RefreshMagazineVisuals();
		}

		private void UpdateReload(float dt, bool local)
		{
			if (!IsReloading)
			{
				return;
			}
			// Cues fire at 18%, 62% and 84% of progress. Because of the else-if chain, at most one
			// cue advances per update. The rack cue fires only when _reloadRacks is set.
			_reloadTimer = Mathf.Max(0f, _reloadTimer - dt);
			var progress = ReloadProgress;
			var hand = HandPosition();
			if (_reloadCue == 0 && progress >= 0.18f)
			{
				_reloadCue = 1;
				Sfx.Play(SfxCue.MagOut, hand);
			}
			else if (_reloadCue == 1 && progress >= 0.62f)
			{
				_reloadCue = 2;
				Sfx.Play(SfxCue.MagIn, hand);
			}
			else if (_reloadCue == 2 && _reloadRacks && progress >= 0.84f)
			{
				_reloadCue = 3;
				Sfx.Play(SfxCue.SlideRack, hand);
			}
			RefreshMagazineVisuals();
			if (_reloadTimer > 0f)
			{
				return;
			}
			// Finishing clears the duration, as CancelReload does. Only the local player performs
			// the inventory reload; remote copies just update visuals.
			_reloadDuration = 0f;
			if (local && HoldingFirearm)
			{
				Bag?.Perform(InventoryOp.Reload, SelectedSlot, default, 0);
			}
			RefreshMagazineVisuals();
		}

		public void PlayRemoteShot(Vector3 from, Vector3 to, Vector3 normal, int impact)
		{
			// Impact codes outside the enum become None.
			var shot = new ShotRecord(from, to, normal, Enum.IsDefined(typeof(GunFx.Impact), impact) ? (GunFx.Impact)impact : GunFx.Impact.None);
			if ((_heldWeaponInstance as Node)?.FindChild("Muzzle", true, false) is Node3D muzzle)
			{
				// The tracer starts from this copy's own muzzle, when it has one, rather than the
				// sender's origin.
				shot = shot with { From = muzzle.GlobalPosition };
			}
			_hipReadyTimer = HipReadySeconds;
			LastShot = shot;
			ShotIndex++;
			PlayShotEffects(shot);
		}

		public void PlayRemoteReload(bool racks) => BeginReload(_firearm?.ReloadTime ?? 2f, racks);

		/// <summary>
		/// Without a firearm the alert radius defaults to 110.
		/// </summary>
		public void AlertListenersToRemoteShot(long shooterPeer) => AlertListeners(_firearm?.Loudness ?? 110f, shooterPeer);

		public void ApplyRemoteAim(bool aiming, float pitch)
		{
			// Aiming is accepted only while a firearm is held.
			IsAiming = aiming && HoldingFirearm;
			AimPitch = pitch;
		}

		private void StepRemoteFirearm(float dt)
		{
			_hipReadyTimer = Mathf.Max(0f, _hipReadyTimer - dt);
			// Remote copies pass local=false, so finishing a reload never touches their inventory.
			UpdateReload(dt, false);
		}

		private Vector3 MuzzlePosition()
		{
			if ((_heldWeaponInstance as Node)?.FindChild("Muzzle", true, false) is Node3D muzzle)
			{
				return muzzle.GlobalPosition;
			}
			var forward = new Vector3(-Mathf.Sin(_modelYaw), 0, -Mathf.Cos(_modelYaw));
			// With no Muzzle node, the muzzle is estimated at 1.4 up and 0.6 forward along the
			// model's yaw.
			return GlobalPosition + Vector3.Up * 1.4f + forward * 0.6f;
		}

		private Vector3 HandPosition()
		{
			if (_weaponAttachment == null || !_weaponAttachment.IsInsideTree())
			{
				return GlobalPosition + Vector3.Up * 1.2f;
			}
			return _weaponAttachment.GlobalPosition;
		}

		private void OnHeldItemChanged(ItemStack stack)
		{
			_heldStack = stack;
			// Any change of held item drops the reload timers and aiming, so swapping away
			// mid-reload cancels the reload without an inventory operation.
			_firearm = stack is { IsEmpty: false } held ? held.Definition.Firearm : null;
			_gunMagazine = null;
			_handMagazine?.QueueFree();
			_handMagazine = null;
			_reloadTimer = 0f;
			_reloadDuration = 0f;
			_hipReadyTimer = 0f;
			IsAiming = false;

			var gun = _firearm;
			if (gun is not { UsesMagazine: true } || _heldWeaponInstance == null)
			{
				return;
			}
			// Magazine models come from the magazine item's ModelPath. If the item or its file is
			// missing, the gun gets no magazine visuals.
			var path = ItemDatabase.Has(gun.MagazineItem) ? ItemDatabase.Get(gun.MagazineItem).ModelPath : string.Empty;
			if (path.Length == 0 || !ResourceLoader.Exists(path))
			{
				return;
			}

			var scene = ResourceLoader.Load<PackedScene>(path, cacheMode: ResourceLoader.CacheMode.Reuse);
			if (_heldWeaponInstance.FindChild("MagazineSocket", true, false) is Node3D socket)
			{
				_gunMagazine = scene.Instantiate<Node3D>();
				_gunMagazine.Name = "Magazine";
				socket.AddChild(_gunMagazine);
			}

			if (_skeleton != null && _skeleton.FindBone("LeftHand") >= 0)
			{
				if (_leftHandAttachment == null)
				{
					// The left-hand bone attachment is created once and reused on later item
					// changes.
					_leftHandAttachment = new BoneAttachment3D { Name = "LeftHandAttachment", BoneName = "LeftHand" };
					_skeleton.AddChild(_leftHandAttachment);
				}
				_handMagazine = scene.Instantiate<Node3D>();
				_handMagazine.Name = "HandMagazine";
				_handMagazine.Position = new Vector3(0f, 0.09f, 0.03f);
				_handMagazine.Visible = false;
				_leftHandAttachment.AddChild(_handMagazine);
			}
			RefreshMagazineVisuals();
		}

		/// <summary>The body's magazine leaves with the old one and arrives with the new one; the vacated pocket stays visibly empty.</summary>
		private void RefreshMagazineVisuals()
		{
			var progress = ReloadProgress;
			var swappingIn = IsReloading && progress >= 0.18f && progress < 0.62f;
			// A simulated player whose stack reports Loaded as -1 shows the gun magazine only from
			// 62% of a reload onward.
			var local = !Simulated || _heldStack == null || _heldStack.Loaded != -1;
			if (_gunMagazine != null && GodotObject.IsInstanceValid(_gunMagazine))
			{
				// The gun magazine is hidden between 18% and 62%. For example, at 0.4 progress it
				// is hidden, while the hand magazine shows if DoubleTapThreshold is at most 0.4.
				_gunMagazine.Visible = !swappingIn && (local || (IsReloading && progress >= 0.62f));
			}
			if (_handMagazine != null && GodotObject.IsInstanceValid(_handMagazine))
			{
				_handMagazine.Visible = IsReloading && progress >= DoubleTapThreshold && progress < 0.62f;
			}
		}
	}
}
