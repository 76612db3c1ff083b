using Godot;
using System;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Salvage;
using Zalteno.Core.World.Terrain;
using DamageNumbers = Zalteno.Core.Client.Vitals.DamageNumbersView;

namespace Zalteno.Core.Actor
{
	public partial class PlayerController : CharacterBody3D
	{
		/// <summary>
		/// Shows the ghost at the aim point while a buildable is held, and tints it by how well the spot takes
		/// the piece. Hidden whenever nothing buildable is held or there is no placement point.
		/// </summary>
		private void UpdateBuildGhost()
		{
			// A null stack with a buildable result is treated the same as holding nothing.
			if (!SelectedItemIsBuildable(out var stack) || stack == null)
			{
				if (_buildGhost != null) _buildGhost.Visible = false;
				return;
			}

			var def = stack.Definition;
			if (_buildGhost == null)
			{
				_buildGhost = new MeshInstance3D
				{
					Name = "BuildGhost",
					MaterialOverride = new StandardMaterial3D
					{
						Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
						AlbedoColor = new Color(0.5f, 0.85f, 1f, 0.35f),
						ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
					},
				};
				GetTree().Root.CallDeferred(Node.MethodName.AddChild, _buildGhost);
			}
			// The ghost is added with a deferred call, so on the frame it is created it isn't in
			// the tree yet and nothing can be positioned until a later frame.
			if (!_buildGhost.IsInsideTree()) return;

			// The box mesh is rebuilt only when the held item changes, not every frame.
			if (def.Id != _buildGhostItemId)
			{
				_buildGhostItemId = def.Id;
				_buildGhost.Mesh = new BoxMesh { Size = def.WorldSize };
			}

			if (!TryGetPlacementPoint(out var at))
			{
				_buildGhost.Visible = false;
				return;
			}

			_buildGhost.Visible = true;
			// The placement point is the piece's base, so the box is raised by half its height to
			// rest on it; a size of 2 m high lifts it 1 m.
			_buildGhost.GlobalPosition = at + new Vector3(0f, def.WorldSize.Y * 0.5f, 0f);
			_buildGhost.Rotation = new Vector3(0f, _modelYaw, 0f);
			if (_buildGhost.MaterialOverride is StandardMaterial3D mat && BuildField.Current is { } field)
			{
				// fit is used as a lerp weight from amber to blue, so 0 reads as amber and 1 as
				// blue.
				var check = field.EvaluatePlacement(def, at, _modelYaw, out float fit);
				// Amber easing to blue as the piece fits better; red where it can't go at all.
				mat.AlbedoColor = check == BuildField.PlacementCheck.Allowed
					? new Color(1f, 0.62f, 0.2f, 0.35f).Lerp(new Color(0.5f, 0.85f, 1f, 0.35f), fit)
					: new Color(1f, 0.2f, 0.15f, 0.4f);
			}
		}

		/// <summary>The held item's damage, else the remembered weapon damage, else bare hands (5).</summary>
		private float GetMeleeDamage()
		{
			var stack = GetNodeOrNull<PlayerInventory>("Inventory")?.SelectedStack;
			// A held item with zero damage falls through to the remembered weapon damage, then to
			// 5.
			if (stack != null && !stack.IsEmpty && stack.Definition.Damage > 0f) return stack.Definition.Damage;
			return _heldWeaponDamage > 0f ? _heldWeaponDamage : 5f;
		}

		/// <summary>How hard the current swing lands: strength scaled by the combo step, the finisher by its charge.</summary>
		public float SwingPower => Strength * (_attackComboStep switch
		{
			0 => 0.8f,
			1 => 1f,
			_ => Mathf.Lerp(1.3f, 2.4f, _charge),
		});

		/// <summary>Damage multiplier of the current swing — only the charged finisher scales.</summary>
		private float SwingDamageFactor()
		{
			if (_attackComboStep != 2) return 1f;
			// Only the third combo step (2) scales; at no charge it deals 1.25x, at full charge
			// 2.2x.
			return Mathf.Lerp(1.25f, 2.2f, _charge);
		}

		/// <summary>Knockback of the held item; bare hands push with 2.</summary>
		private float HeldKnockback()
		{
			var stack = GetNodeOrNull<PlayerInventory>("Inventory")?.SelectedStack;
			if (stack == null || stack.IsEmpty) return 2f;
			return stack.Definition.Knockback;
		}

		private Vector3 ShoveFor(AnimalRecord target, Vector3 forward)
		{
			float speed = Knockback.Speed(HeldKnockback(), SwingPower, target.Species.Mass);
			return Knockback.Impulse(GlobalPosition, target.Position, speed, forward);
		}

		private bool HoldingAChoppingTool() => HeldItemTagged("chopping");

		private bool HoldingAMiningTool() => HeldItemTagged("mining");

		/// <summary>Whether the held item carries the tag — read from the inventory when simulated, else from the held id.</summary>
		private bool HeldItemTagged(string tag)
		{
			ItemDefinition def;
			// When not simulated the inventory isn't read; the held item is known only by its id,
			// and an unknown id counts as holding nothing.
			if (Simulated)
			{
				var stack = GetNodeOrNull<PlayerInventory>("Inventory")?.SelectedStack;
				def = stack != null && !stack.IsEmpty ? stack.Definition : null;
			}
			else
			{
				def = ItemDatabase.Has(_currentHeldItemId) ? ItemDatabase.Get(_currentHeldItemId) : null;
			}
			if (def == null) return false;

			foreach (string t in def.Tags)
			{
				if (t == tag) return true;
			}
			return false;
		}

		/// <summary>Strikes salvage piles caught by the swing.</summary>
		private void StripWhatIsInFront(Shape3D shape, Transform3D shapeXform, float damage)
		{
			var query = new PhysicsShapeQueryParameters3D
			{
				Shape = shape,
				Transform = shapeXform,
				CollisionMask = 256,
				CollideWithBodies = true,
				CollideWithAreas = false,
				Exclude = new Godot.Collections.Array<Rid> { GetRid() },
			};
			foreach (var hit in GetWorld3D().DirectSpaceState.IntersectShape(query, 4))
			{
				if (!hit.TryGetValue("collider", out var collider)) continue;
				if (collider.AsGodotObject() is not SalvagePile pile) continue;
				// A pile already struck this attack is skipped, so one swing hits each pile once
				// even if the test runs again.
				if (!_struckTargetsThisAttack.Add(pile.GetInstanceId())) continue;

				Sfx.Play(SfxCue.HitDull, pile.GlobalPosition + Vector3.Up * 0.5f, 0f);
				ThrowChips(DebrisFX.Material.Stone, pile.GlobalPosition + Vector3.Up * 0.7f, damage);
				// Sound and debris play everywhere; only the simulating side shows numbers and
				// sends the strike.
				if (!Simulated) continue;

				ShowHit(pile.GlobalPosition + Vector3.Up * 0.9f, damage);
				if (damage > 0f)
				{
					SalvageField.Current?.RequestStrike(pile.Id, damage, GlobalPosition);
				}
			}
		}

		/// <summary>Strikes boulders caught by the swing — only a mining tool does damage.</summary>
		private void SmashWhatIsInFront(Vector3 center, Shape3D shape, Transform3D shapeXform, float damage, Vector3 forward)
		{
			var scatter = StoneScatter.Current;
			if (scatter == null) return;
			// Without a mining tool the swing still registers against boulders, with a dull sound
			// and light debris, but deals nothing.
			if (!HoldingAMiningTool()) damage = 0f;

			var query = new PhysicsShapeQueryParameters3D
			{
				Shape = shape,
				Transform = shapeXform,
				CollisionMask = 512,
				CollideWithBodies = true,
				CollideWithAreas = false,
				Exclude = new Godot.Collections.Array<Rid> { GetRid() },
			};
			foreach (var hit in GetWorld3D().DirectSpaceState.IntersectShape(query, 8))
			{
				if (!hit.TryGetValue("collider", out var collider)) continue;
				var obj = collider.AsGodotObject();
				// Objects that aren't part of the stone scatter are skipped, but only after being
				// added to the struck set.
				if (obj == null || !_struckTargetsThisAttack.Add(obj.GetInstanceId()) || !scatter.CellOf(obj, out long cell)) continue;

				Vector3 at = obj is Node3D node ? node.GlobalPosition + Vector3.Up * 0.4f : center;
				Sfx.Play(SfxCue.HitDull, at, damage > 0f ? 2f : 0f);
				ThrowChips(DebrisFX.Material.Stone, at, damage, -forward);
				if (!Simulated) continue;

				ShowHit(at, damage);
				if (damage > 0f && StoneField.Current is { } stones)
				{
					GD.Print($"[mining] strike boulder {cell:X} for {damage:0.#} damage");
					stones.RequestStrike(cell, damage, GlobalPosition);
				}
			}
		}

		/// <summary>Sprays debris from a struck surface, by default back toward the player.</summary>
		private void ThrowChips(DebrisFX.Material material, Vector3 at, float damage, Vector3 away = default)
		{
			// With no direction given, debris flies back toward the player along the ground plane.
			if (away.LengthSquared() < 0.0001f) away = Flatten(GlobalPosition - at);
			// A damaging finisher throws 1.8x debris, a normal damaging hit 1x, and a harmless
			// glance 0.4x.
			float amount = damage > 0f ? (_attackComboStep == 2 ? 1.8f : 1f) : 0.4f;
			DebrisFX.Spawn(material, at, away, amount);
		}

		/// <summary>Digs the ground at the aim point with a mining tool, once per swing.</summary>
		private void MineWhatIsInFront()
		{
			if (!Simulated || !HoldingAMiningTool() || MineField.Current is not { } mines) return;
			// MiningStrokeId sits in the same set as instance ids, so the ground is dug at most
			// once per attack however often the hit test runs.
			if (!_struckTargetsThisAttack.Add(MiningStrokeId)) return;
			if (!TryGetDigPoint(out var point)) return;

			Sfx.Play(SfxCue.HitDull, point, 0f);
			ThrowChips(DebrisFX.ForGround(WorldRuntime.Current?.BiomeAt(point.X, point.Z) ?? BiomeTable.Biome.Plains), point, 1f);
			// Sound and debris play even on protected ground; only the dig request is withheld.
			if (!MineField.CanMine(point.X, point.Z))
			{
				GD.Print("[mining] this ground is protected");
				return;
			}
			mines.RequestDig(point, GlobalPosition);
		}

		/// <summary>Where the camera ray meets the ground, if that's within 4.5 m of the player horizontally.</summary>
		private bool TryGetDigPoint(out Vector3 point)
		{
			point = default;
			var camera = GetViewport()?.GetCamera3D();
			var space = camera != null ? GetWorld3D()?.DirectSpaceState : null;
			if (space == null) return false;

			Vector3 from = camera.GlobalPosition;
			// The ray runs 100 m along the camera's forward (-Z of its basis); the 4.5 m check
			// below does the real limiting.
			Vector3 to = from - camera.GlobalTransform.Basis.Z * 100f;
			var ray = PhysicsRayQueryParameters3D.Create(from, to, 1, new Godot.Collections.Array<Rid> { GetRid() });
			var hit = space.IntersectRay(ray);
			if (hit.Count == 0 || !hit.TryGetValue("position", out var position)) return false;

			Vector3 at = position.AsVector3();
			float dx = at.X - GlobalPosition.X;
			float dz = at.Z - GlobalPosition.Z;
			// 20.25 is 4.5 squared, so this compares horizontal distance with 4.5 m without a
			// square root; height difference is ignored.
			if (dx * dx + dz * dz > 20.25f) return false;

			point = at;
			return true;
		}

		public static bool TraceShots { get; set; }

		/// <summary>True while the held item is a firearm.</summary>
		public bool HoldingFirearm => _firearm != null;

		/// <summary>True while aiming down the sights right now (<c>aim</c> held, not staggered).</summary>
		public bool IsAiming { get; private set; }

		/// <summary>True while a locally predicted reload is running.</summary>
		public bool IsReloading => _reloadTimer > 0f;

		/// <summary>Seconds left on the reload in flight — 0 outside one.</summary>
		public float ReloadSecondsRemaining => _reloadTimer;

		/// <summary>0 at the instant a reload starts, reaching 1 as it ends. 0 whenever <see cref="IsReloading"/> is false, so a bar needs no separate visibility check.</summary>
		public float ReloadProgress => !IsReloading || !(_reloadDuration > 0f) ? 0f : 1f - (_reloadTimer / _reloadDuration);

		/// <summary>
		/// True while the held gun is raised on screen — aiming, held at the hip after a shot, or reloading.
		/// </summary>
		public bool GunRaised => HoldingFirearm && (IsAiming || _hipReadyTimer > 0f || IsReloading);

	/// <summary>The muzzle's current pitch.</summary>
	public float AimPitch { get; private set; }

		/// <summary>Count of shots this client has fired locally.</summary>
		public int ShotIndex { get; private set; }

	/// <summary>Count of reloads this client has started locally.</summary>
	public int ReloadIndex { get; private set; }

		/// <summary>The most recent locally traced shot — null until the first shot.</summary>
		public ShotRecord LastShot { get; private set; }

		/// <summary>Whether the reload in flight ends in a rack.</summary>
		public bool ReloadRacks => _reloadRacks;

		/// <summary>Ticks the firearm presentation state: firing cadence clock, hip-ready timer, aim, reload and firing. Returns false when no firearm is held.</summary>
		private bool StepFirearm(float dt, bool attackPressed)
		{
			// Both clocks run down even with no firearm held, so a cooldown doesn't carry over
			// when one is drawn again.
			_fireCooldown = Mathf.Max(0f, _fireCooldown - dt);
			_hipReadyTimer = Mathf.Max(0f, _hipReadyTimer - dt);

			if (_firearm == null)
			{
				IsAiming = false;
				return false;
			}

			// Aiming, reloading and firing only while the player is in control and on dry ground or in shallow water.
			bool liveControl = InputEnabled && !IsDead && (Medium == MovementMedium.Dry || Medium == MovementMedium.Shallow);
			IsAiming = liveControl && Pressed("aim") && _staggerTimer <= 0f;
			// The reload is advanced before it can be cancelled, so a reload ending this frame
			// completes rather than being cut off.
			UpdateReload(dt, true);
			if (!liveControl) CancelReload(); // a reload can't keep running once control drops

			if (liveControl)
			{
				if (JustPressed("reload")) TryStartReload();
				if (attackPressed) TryFire();
			}
			return true;
		}

		/// <summary>
		/// The player's <see cref="PlayerInventory"/>, cached on first use. Null while the node doesn't exist.
		/// </summary>
		private PlayerInventory Bag => _inventory ??= GetNodeOrNull<PlayerInventory>("Inventory");

		/// <summary>The main slot currently selected in the inventory.</summary>
		private SlotRef SelectedSlot => SlotRef.Main(Bag?.Selected ?? 0);

		/// <summary>Fires the held firearm if it's ready: dry-fires on an empty gun, otherwise traces the shot, spends the round and plays the effects.</summary>
		private void TryFire()
		{
			if (_firearm == null || IsReloading || _fireCooldown > 0f || Bag?.SelectedStack is not { } fire) return;

			// Facing first (no movement) — so the shot is traced along the direction the avatar actually shows.
			FaceCamera();
			if (fire.RoundsLoaded <= 0)
			{
				// Dry fire: no magazine seated (loaded == -1) or an empty one.
				_fireCooldown = DoubleTapThreshold;
				// Max keeps a longer hip-ready time already running from being shortened by a dry
				// fire.
				_hipReadyTimer = Mathf.Max(_hipReadyTimer, HeavyChargeFrom);
				Sfx.Play(SfxCue.DryFire, HandPosition(), 0f);
				ChargeCancelled?.Invoke(fire.Loaded == -1 ? "no magazine — press R" : "empty — press R to reload");
				return;
			}
			_fireCooldown = _firearm.FireInterval;
			// Hip firing holds the gun raised for HipReadySeconds; when aiming, IsAiming already
			// keeps it up.
			if (!IsAiming) _hipReadyTimer = HipReadySeconds;
			var shot = TraceShot(_firearm, fire.Definition);
			// The round is spent only after the shot is traced, so the trace still sees the loaded
			// state.
			Bag.Perform(InventoryOp.Fire, SelectedSlot, default, 0);
			LastShot = shot;
			ShotIndex++;
			PlayShotEffects(shot);
			KickCamera(_firearm);
			AlertListeners(_firearm.Loudness, NetworkService.Instance.LocalPeerId);
		}
	}
}
