using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.Actor;
using Zalteno.Core.Audio;
using Zalteno.Core.Client.Vitals;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Stats;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Claims;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Deposits;
using Zalteno.Core.World.Furniture;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Salvage;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Towns;
using Godot;

namespace Zalteno.Core.Actor.Player
{
	public partial class PlayerController : CharacterBody3D
	{
		/// <summary>Melee swing for Left-Click.</summary>
		private void StartAttack(int step)
		{
			// Each press restarts the combo.
			_comboTimer = 0f;
			_lastAttackComboStep = -1;
			BeginSwing(step);
			FaceCamera();   // a strike or a shove goes where they're looking, like every other action

			if (IsAuthority)
				CharacterStatsTracker.Current?.RecordMeleeSwing(step == 2);

			// Every step but the heavy costs stamina on the press.
			if (step != HeavyStep)
			{
				if (_vitals == null)
					_vitals = GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
				// Example: a jab with a weapon of stamina factor 1.5 and a swing factor of 1 costs
				// 8 × 1.5 × 1 = 12.
				float baseCost = step == 0 ? 8f : 12f;
				// Fists cost the base; a weapon scales it by its own stamina factor.
				float typeCost = IsBareHanded ? 1.0f : HeldMelee.Stamina;
				_vitals?.ConsumeStamina(baseCost * typeCost * SwingStaminaFactor());
			}
		}

		/// <summary>A remote player swung — play the same swing here, at the yaw they sent.</summary>
		public void PlayRemoteSwing(int step, float modelYaw)
		{
			// The sent yaw is applied directly; the local camera says nothing about where a remote
			// player aims.
			_modelYaw = modelYaw;
			if (_model != null)
			{
				var r = _model.Rotation;
				r.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
				_model.Rotation = r;
			}
			_remoteCharging = false;
			// The step comes from a remote player, so it is clamped to the known steps 0 to 3.
			BeginSwing(Mathf.Clamp(step, 0, 3));
		}

		private void BeginSwing(int step)
		{
			_attackComboStep = step;
			_attackElapsed = 0f;
			if (step == ShoveStep)
			{
				_attackDuration = ShoveDuration;
				_attackTimer = _attackDuration;
				_charge = 0f;
			}
			else if (IsBareHanded)
			{
				_attackDuration =
					  step == 0
					  ? 0.38f
					  : step == 1
					  ? 0.48f
					  : step == 2
					  ? ShoveDuration
					  : 0.4f;
				_attackTimer = _attackDuration;
				// A bare-handed heavy keeps its charge; every other bare-handed step starts
				// uncharged.
				if (step != HeavyStep)
					_charge = 0f;
			}
			else
			{
				_attackDuration = SwingDurationFor(HeldMelee, step, SlashDuration, ChopDuration);
				_attackTimer = _attackDuration;
				if (step == HeavyStep)
				{
					// The charge is the wind-up: the strike starts from the charged pose.
					_attackElapsed = ChargePoseTime;
					_attackDuration = HeavyEnd;
					// The heavy's clock starts at ChargePoseTime, so only HeavyEnd −
					// ChargePoseTime remains. HeavyHitStart and HeavyHitEnd are measured on this
					// shifted elapsed time.
					_attackTimer = _attackDuration - _attackElapsed;
				}
				else
				{
					_charge = 0f;    // light steps hit uncharged
				}
			}
			_attackComboQueued = false;
			_attackIndex++;     // a new swing (local or replicated) gets a fresh hit ledger
			_struckTargetsThisAttack.Clear();
			_rustledThisAttack.Clear();
			_wornThisAttack = false;   // wear is tallied once per swing
			// GlobalPosition is read only inside the tree; outside it, the local position stands
			// in.
			var pos = (IsInsideTree() ? GlobalPosition : Position) + Vector3.Up * 1.2f;
			Sfx.Play((step == HeavyStep || (!IsBareHanded && step != ShoveStep && HeldMelee.HeavySound) ? SfxCue.SwingHeavy : SfxCue.SwingLight), pos);
		}

		/// <summary>Turn the model to face where the player is LOOKING, not where they are walking:
		/// every strike leaves the blade toward the aim.</summary>
		private void FaceCamera()
		{
			if (IsSeated || IsSleeping || IsSittingDown)
				return;
			var cameraBasis = GetCameraBasis();
			var facing = Flatten(-cameraBasis.Z);
			// When the camera looks almost straight up or down, the flattened facing falls below a
			// length of 0.01. The last yaw is then kept rather than snapping to a noisy angle.
			if (facing.LengthSquared() > 1.0e-4f)
			{
				_modelYaw = (float)Mathf.Atan2(cameraBasis.Z.X, cameraBasis.Z.Z);
				if (_model != null)
				{
					var r = _model.Rotation;
					r.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
					_model.Rotation = r;
				}
			}
		}

		public void UpdateAttack(float dt)
		{
			// The combo window runs out even between swings.
			if (_comboTimer > 0f)
			{
				_comboTimer = Mathf.Max(0f, _comboTimer - dt);
				// Once the window lapses, the next press is not a continuation of the last step.
				if (_comboTimer <= 0f)
					_lastAttackComboStep = -1;
			}
			// The rest counts down every frame, even while no swing runs.
			_swingRest = Mathf.Max(0f, _swingRest - dt);   // the recovery before the next swing
			if (!IsAttacking)
				return;

			_attackElapsed += dt;
			_attackTimer = Mathf.Max(0f, _attackTimer - dt);
			float hitStart, hitEnd;
			if (_attackComboStep == ShoveStep)
			{
				(hitStart, hitEnd) = (ShoveHitStart, ShoveHitEnd);
			}
			else if (IsBareHanded)
			{
				hitStart = _attackComboStep == 0 ? 0.1f : _attackComboStep == 2 ? 0.16f : 0.14f;
				hitEnd = _attackComboStep == 0 ? 0.3f : _attackComboStep == 2 ? 0.45f : 0.38f;
			}
			else if (_attackComboStep == HeavyStep)
			{
				(hitStart, hitEnd) = (HeavyHitStart, HeavyHitEnd);
			}
			else
			{
				(hitStart, hitEnd) = SwingHitWindowFor(HeldMelee, _attackComboStep, SlashHitStart, SlashHitEnd, ChopHitStart, ChopHitEnd);
			}
			// Inside the hit window every frame tests for hits; the per-swing hit ledger keeps a
			// target from being struck twice by the same swing.
			if (_attackElapsed >= hitStart && _attackElapsed <= hitEnd)
				PerformMeleeHitTest();
			if (_attackTimer <= 0f)
			{
				// Recovery: a tired player waits longer before the next swing.
				float pace = _vitals?.StaminaPace ?? 1f;
				// Recovery scales with how far stamina pace has fallen below 1. Example: a 0.6 s
				// swing at pace 0.5 rests 0.6 × (2 − 1) = 0.6 s, and at pace 1 it rests nothing. A
				// pace above 1 gives a negative rest, which the clamp above turns into 0 on the
				// next frame.
				_swingRest = _attackDuration * (1f / pace - 1f);
				_attackComboQueued = false;
				switch (_attackComboStep)
				{
					case ShoveStep: // shove never chains - every shove is a single, deliberate strike
					case HeavyStep: // the heavy is a single swing, not a combo step
						_charge = 0f;
						// Clearing the last step and timer makes the next press start a fresh
						// combo.
						_lastAttackComboStep = -1;
						_comboTimer = 0f;
						break;
					default:    // a light step: the next light step may chain within half a second
						_lastAttackComboStep = _attackComboStep;
						_comboTimer = ComboResetWindow;
						break;
				}
			}
		}

		/// <summary>Whether the item in hand is a hammer.</summary>
		public bool HoldingHammer
		{
			get
			{
				var hand = GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"))?.HandStack;
				return hand is not null && !hand.IsEmpty && hand.Definition.IsHammer;
			}
		}

		/// <summary>The piece of the active build plan, while a hammer is held; null otherwise.</summary>
		private ItemDefinition PlannedPiece =>
			BuildPlanId.Length > 0 && HoldingHammer && ItemDatabase.Has(BuildPlanId)
				? ItemDatabase.Get(BuildPlanId)
				: null;

		/// <summary>Left-click WITH the hammer: place your active build kit ahead if you're carrying
		/// one, otherwise repair the piece you aim at.</summary>
		private void TryHammer()
		{
			var inventory = GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
			if (inventory is null) return;

			var plan = PlannedPiece;
			if (plan is not null)
			{
				if (TryGetPlacementPoint(out var point))
				{
					var snap = SnapPlacement(plan, point);
					inventory.RequestBuild(BuildPlanId, snap.Position, snap.Yaw);   // take one, plant it ahead along where you're looking
					if (IsAuthority) CharacterStatsTracker.Current?.RecordBuildPiecePlaced();
				}
				return;
			}
			// Aim wins: the piece under the camera ray. Only when the ray finds neither a piece nor
			// a settlement piece does the nearest piece in reach count.
			var pointed = FindAimedBuildPieceId(6f, out long townStrike);
			// The nearest piece in reach counts only when the ray found neither kind. A settlement
			// hit blocks this fallback even when it yields no build piece id.
			if (pointed <= 0 && townStrike < 0)
				pointed = BuildField.Current?.PieceIdInReach(GlobalPosition, 6f) ?? 0;
			if (pointed > 0)
			{
				inventory.RequestRepair(pointed);
				if (IsAuthority) CharacterStatsTracker.Current?.RecordBuildPieceRepaired();
			}
			else if (townStrike >= 0)
			{
				TownDamageField.Current?.RequestRepair(townStrike);   // a settlement piece
			}
		}

		/// <summary>The build piece the camera ray rests on (0: none). A settlement piece hit
		/// instead is reported by its town key (-1: none); pieces already down are skipped.
		/// Both count only within reach of the player.</summary>
		private int FindAimedBuildPieceId(float reach, out long townKey)
		{
			townKey = -1;
			var camera = GetViewport()?.GetCamera3D();
			var space = (camera is null) ? null : GetWorld3D()?.DirectSpaceState;
			if (camera is null || space is null)
				return 0;
			var origin = camera.GlobalPosition;
			var direction = -camera.GlobalTransform.Basis.Z.Normalized();
			float ours = (float)origin.DistanceTo(GlobalPosition);    // camera-to-player distance
			var dist = reach * reach;   // squared reach, measured from the player
			// The ray is long enough to get past the player by the full reach plus 1. The reach
			// itself is checked afterwards from the player, not from the camera.
			var hit = Rays.Cast(space, origin, origin + direction * (ours + reach + 1f),
				41024u, GetRid());
			if (!hit.Collided) return 0;
			var bf = BuildField.Current;
			if (bf is not null && bf.TryResolveCollider(hit.Collider, hit.Shape, out var pid, out var rec))
			{
				// A piece hit beyond reach is not returned here. The settlement test below still
				// runs on the same hit.
				if (rec.Position.DistanceSquaredTo(GlobalPosition) <= dist)
					return pid;
			}
			if (TownDamageField.TryKeyOf(hit.Collider, hit.Shape, out long key)
				&& TownDamageField.Current?.IsDown(key) != true
				&& TownDamageField.TryPiece(key, out _, out var piece, out _)
				&& new Vector3(piece.X, piece.Y, piece.Z).DistanceSquaredTo(GlobalPosition) <= dist)
			{
				townKey = key;
			}
			return 0;
		}

		/// <summary>The world point the camera rests on, within placement reach: the ray's hit,
		/// else a snap point along the aim for a carried piece, else where the aim meets the
		/// terrain. False when none applies.</summary>
		private bool TryGetPlacementPoint(out Vector3 point)
		{
			var camera = GetViewport()?.GetCamera3D();
			if (camera is null)
			{
				point = default;
				return false;
			}
			var rayOrigin = camera.GlobalPosition;
			var rayDirection = -camera.GlobalTransform.Basis.Z.Normalized();
			// The first ray runs 100 units, but a hit counts only within 7.5 of the eye.
			var rayEnd = rayOrigin + rayDirection * 100f;
			var eye = GlobalPosition + Vector3.Up * 1.4f;   // reach is measured from here
			float placeReach = 7.5f;
			var reachSq = placeReach * placeReach;
			var space = GetWorld3D()?.DirectSpaceState;
			if (space is not null)
			{
				var hit = Rays.Cast(space, rayOrigin, rayEnd, 8257u, GetRid());
				if (hit.Collided)
				{
					var hitPosition = hit.Position;
					if (hitPosition.DistanceSquaredTo(eye) <= reachSq)
					{
						// Built pieces and settlement bodies: the point stays. Ground: lift to the
						// terrain's analytic height, so the point never sits below it.
						var runtime = WorldRuntime.Current;
						// Only plain ground is lifted. Built pieces, settlement bodies and doors
						// keep the exact hit point.
						if (runtime is not null && !BuildField.IsBuildCollider(hit.Collider)
							&& hit.Collider is not TownBody && hit.Collider is not SettlementDoor)
						{
							float g = runtime.HeightAt((float)hitPosition.X, (float)hitPosition.Z);
							hitPosition.Y = Mathf.Max(hitPosition.Y, g);
						}
						point = hitPosition;
						return true;
					}
				}
			}
			// A carried piece may snap to a point along the aim line.
			var plannedForCurve = PlannedPiece;
			// The aim-line snap is tried only when the direct ray gives no point within reach.
			if (plannedForCurve is not null)
			{
				var field = BuildField.Current;
				if (field is not null && field.TryFindAimedSnapPoint(rayOrigin, rayDirection, eye, placeReach, BuildKinds.Of(plannedForCurve), out var aimed))
				{
					point = aimed;
					return true;
				}
			}
			if (rayDirection.Y < -0.05f && WorldRuntime.Current is { } wrt)
			{
				// The first guess assumes the ground is at the player's feet height. Each pass
				// below re-solves the ray against the terrain height at the last sample. The check
				// for a downward slope of more than 0.05 keeps this division bounded.
				var t = (float)((rayOrigin.Y - GlobalPosition.Y) / -rayDirection.Y);
				Vector3 point2;
				for (int i = 0; i < 3; i++)
				{
					var sample = rayOrigin + rayDirection * t;
					var g = wrt.HeightAt((float)sample.X, (float)sample.Z);
					t = (float)((rayOrigin.Y - g) / -rayDirection.Y);
				}
				point2 = rayOrigin + rayDirection * t;
				// After three passes the point may not have converged, so its height is set onto
				// the terrain to keep it on the surface.
				point2.Y = wrt.HeightAt((float)point2.X, (float)point2.Z);
				if (point2.DistanceSquaredTo(eye) <= reachSq)
				{
					point = point2;
					return true;
				}
			}
			point = default;
			return false;
		}

		/// <summary>Shows the planned piece as a ghost at the placement point, tinted by whether and
		/// how well it would stand, together with its snap anchor and the build grid.</summary>
		private void UpdateBuildGhost()
		{
			var plan = PlannedPiece;
			if (plan is null)
			{
				BuildGhostWarning = string.Empty;
				if (_buildGhost is not null)
				{
					_buildGhost.Visible = false;
					// Hidden and parked far below, so a stale preview is never left where the last
					// aim was.
					_buildGhost.GlobalPosition = new Vector3(0f, -10000f, 0f);
				}
				if (_snapAnchorDot is not null)
					_snapAnchorDot.Visible = false;
				if (_buildGrid is not null)
					_buildGrid.Visible = false;
				return;
			}
			if (_buildGhost is null)
			{
				_buildGhost = new Node3D { Name = "BuildGhost" };
				const float surfaceClearance = 1.004f;
				_buildGhost.Scale = new Vector3(surfaceClearance, surfaceClearance, surfaceClearance);
				_ghostMaterial = new StandardMaterial3D
				{
					// Alpha blend over a grown shell.
					Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
					DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled,
					RenderPriority = 2,   // drawn after the terrain and props
					Grow = true,
					GrowAmount = 0.004f,  // fixed world width
					AlbedoColor = new Color(0.35f, 0.72f, 1f, 0.38f),
					EmissionEnabled = true,
					Emission = new Color(0.35f, 0.72f, 1f, 0.38f) * 0.4f,
					ShadingMode = BaseMaterial3D.ShadingModeEnum.PerPixel,
					DiffuseMode = BaseMaterial3D.DiffuseModeEnum.Toon,
					Roughness = 0.5f,
					CullMode = BaseMaterial3D.CullModeEnum.Back,
					DisableReceiveShadows = true,
				};
				// Adding to the root is deferred, so the ghost enters the tree only on a later
				// frame. The IsInsideTree check below skips the frames until then.
				GetTree().Root.CallDeferred(Node.MethodName.AddChild, [_buildGhost]);
				_snapAnchorDot = new MeshInstance3D
				{
					Name = "BuildSnapAnchor",
					Mesh = new SphereMesh { Radius = 0.06f, Height = 0.12f, RadialSegments = 10, Rings = 6 },
				};
				_snapAnchorDot.MaterialOverride = new StandardMaterial3D
				{
					ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
					AlbedoColor = new Color(0.55f, 0.95f, 1f, 0.9f),
					Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
					NoDepthTest = true,
				};
				_snapAnchorDot.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
				_snapAnchorDot.Visible = false;
				GetTree().Root.CallDeferred(Node.MethodName.AddChild, [_snapAnchorDot]);
				_buildGrid = BuildGridOverlay.Create();
				GetTree().Root.CallDeferred(Node.MethodName.AddChild, [_buildGrid]);
			}
			// Until the deferred add lands, the ghost is not in the tree and its global transform
			// cannot be set.
			if (!_buildGhost.IsInsideTree()) return;
			// The preview is rebuilt only when the planned piece changes, not every frame.
			if (plan.Id != _buildGhostItemId && _ghostMaterial is not null)
			{
				_buildGhostItemId = plan.Id;
				ResetBuildSnapPoint();   // a new piece starts with fresh snap anchors
				// Free runs at once, not deferred, so the old model never shows beside the new one
				// in the same frame.
				foreach (var child in _buildGhost.GetChildren(false))
					child.Free();
				Node3D ghostModel = null;
				if (Hedge.Is(plan))
				{
					// The preview is the piece itself.
					ghostModel = Hedge.Build(plan, 0, Vector3.Zero, 0f);
				}
				else
				{
					// The kit's own model, with the campfire's model as a fallback.
					var ghostPath = plan.ModelPath.Length > 0
						? plan.ModelPath
						: plan.Id == "campfire" ? "res://Assets/Items/campfire/campfire.glb" : string.Empty;
					if (ghostPath.Length > 0 && ResourceLoader.Exists(ghostPath))
					{
						ghostModel = GD.Load<PackedScene>(ghostPath)?.Instantiate() as Node3D;
					}
				}
				if (ghostModel is not null)
				{
					_buildGhost.AddChild(ghostModel);
					// Kits ship with collision baked into their .tscn; the ghost is preview-only.
					ApplyGhostVisuals(ghostModel, _ghostMaterial);
				}
				else
				{
					// Without a loadable model, the preview is built from the piece's kind and
					// world size.
					BuildShapes.Build(_buildGhost, BuildKinds.Of(plan), plan.WorldSize, _ghostMaterial, null);
					foreach (var child in _buildGhost.GetChildren(false))
					{
						if (child is GeometryInstance3D geometryInstance)
						{
							geometryInstance.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
							geometryInstance.GIMode = GeometryInstance3D.GIModeEnum.Disabled;
						}
					}
				}
			}

			if (TryGetPlacementPoint(out var aim))
			{
				var snap = SnapPlacement(plan, aim);
				var point = snap.Position;
				float yaw = snap.Yaw;
				_buildGhost.Visible = true;
				_buildGhost.GlobalPosition = point;
				// The campfire leans with the ground under it.
				if (plan.Id == "campfire")
				{
					var lean = BuildPiece.GroundLean(point, yaw);
					// Setting the whole transform replaces the scale, so the clearance is folded
					// into the basis here.
					_buildGhost.Transform = new Transform3D((new Basis(Vector3.Up, yaw) * lean)
						.Scaled(new Vector3(1.004f, 1.004f, 1.004f)), point);
				}
				else
				{
					_buildGhost.Rotation = new Vector3(0f, yaw, 0f);
					_buildGhost.Scale = new Vector3(1.004f, 1.004f, 1.004f);
				}
				if (_snapAnchorDot is not null && _snapAnchorDot.IsInsideTree())
				{
					_snapAnchorDot.Visible = snap.Snapped;
					if (snap.Snapped)
						_snapAnchorDot.GlobalPosition = snap.AnchorWorld;
				}
				BuildGhostPosition = point;
				BuildGhostWarning = string.Empty;
				var wire = new Color(0.32f, 0.72f, 1f, 1f);
				if (_ghostMaterial is { } mat && BuildField.Current is { } spot)
				{
					var check = spot.EvaluatePlacement(plan, point, yaw, out float support);
					// Order of precedence: a failed placement check first, then a claim, then the
					// stability tint.
					if (check == BuildField.PlacementCheck.Ok)
					{
						// A claim that forbids building here wins over stability.
						if (ClaimField.Current is { } itsClaims
							&& !itsClaims.CanLocalPlace(point, plan.Id, out string claimWarning))
						{
							mat.AlbedoColor = new Color(1f, 0.18f, 0.14f, 0.42f);   // red: forbidden
							BuildGhostWarning = claimWarning;
						}
						else
						{
							mat.AlbedoColor = StabilityGhostColor(support);
						}
					}
					else
					{
						mat.AlbedoColor = new Color(1f, 0.18f, 0.14f, 0.42f);       // red: will not place here
						BuildGhostWarning = BuildField.PlacementReason(check, plan);
					}
					// The emission follows the tint, and the grid wire takes the same colour.
					mat.Emission = mat.AlbedoColor * 0.45f;
					wire = mat.AlbedoColor;
				}
				if (_buildGrid is not null && _buildGrid.IsInsideTree())
				{
					if (BuildGridEnabled)
					{
						BuildGridFrame frame = BuildGridOverlay.ResolveFrame(plan, snap, BuildMode);
						_buildGrid.Apply(in frame, wire);
					}
					else
					{
						_buildGrid.Visible = false;
					}
				}
			}
			else
			{
				BuildGhostWarning = string.Empty;
				_buildGhost.Visible = false;
				_buildGhost.GlobalPosition = new Vector3(0f, -10000f, 0f);
				if (_snapAnchorDot is not null)
					_snapAnchorDot.Visible = false;
				if (_buildGrid is not null)
					_buildGrid.Visible = false;
			}
		}

		public static Color StabilityGhostColor(float support)
		{
			const float PARTIAL_SUPPORT_LIMIT = 0.35f;      // below this the ghost is red
			const float FULL_SUPPORT_NEAR = 0.65f;
			const float FULL_SUPPORT_LIMIT = 0.99f;
			if (support >= FULL_SUPPORT_LIMIT)
				return new Color(0.32f, 0.72f, 1f, 0.38f);
			if (support >= FULL_SUPPORT_NEAR)
			{
				// 0.34 is FULL_SUPPORT_LIMIT − FULL_SUPPORT_NEAR, and the two must change
				// together. Example: support 0.82 gives near = 0.17 / 0.34 = 0.5, halfway from
				// yellow to green.
				float near = (support - FULL_SUPPORT_NEAR) / 0.34f;      // 0.65..0.99: yellow to green
				return new Color(0.95f, 0.88f, 0.24f, 0.38f).Lerp(new Color(0.32f, 0.92f, 0.45f, 0.38f), near);
			}
			if (support >= PARTIAL_SUPPORT_LIMIT)
			{
				// 0.3 is FULL_SUPPORT_NEAR − PARTIAL_SUPPORT_LIMIT. Example: support 0.5 gives u =
				// 0.5, halfway from orange to yellow.
				float u = (support - PARTIAL_SUPPORT_LIMIT) / 0.3f;
				return new Color(1f, 0.48f, 0.14f, 0.4f).Lerp(new Color(0.95f, 0.88f, 0.24f, 0.38f), u);
			}
			return new Color(1f, 0.38f, 0.12f, 0.42f);
		}

		private static void ApplyGhostVisuals(Node root, Material material)
		{
			if (root is CollisionShape3D collider)
			{
				// Collision baked into a kit is switched off so the preview never blocks bodies or
				// the placement ray.
				collider.Disabled = true;
			}
			if (root is GeometryInstance3D geometryInstance)
			{
				geometryInstance.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
				geometryInstance.GIMode = GeometryInstance3D.GIModeEnum.Disabled;
				// Every mesh shares the one ghost material.
				geometryInstance.MaterialOverride = material;
			}
			foreach (var child in root.GetChildren(false))
			{
				ApplyGhostVisuals(child, material);
			}
		}

		private BuildSnapResult SnapPlacement(ItemDefinition item, Vector3 aim)
		{
			// The yaw is wrapped to [−π, π] before the snap, since _buildTurn can accumulate past
			// a full turn.
			float hold = (float)Mathf.Wrap((double)(_modelYaw + _buildTurn),
				-Math.PI, Math.PI);   // the snap works on this angle
			bool free = BuildFreePlaceModifier;     // free placement: the aim lands exactly where pointed
			// Without a build field the snap is resolved here; otherwise the field resolves it.
			var field = BuildField.Current;
			if (field is null)
			{
				if (free)
					return new BuildSnapResult(aim, BuildSnap.SnapYaw(hold, BuildMode), false, aim, "FREE", default, 0f, false);
				Func<float, float, float> terrainAt = WorldRuntime.Current is { } terrainForSnap ? terrainForSnap.HeightAt : null;
				var (gp, gy) = BuildSnap.OnGrid(aim, hold, BuildMode, (float)item.WorldSize.Y, terrainAt,
					BuildKinds.Of(item) != BuildKind.Block);
				return new BuildSnapResult(gp, gy, false, gp, "GRID", default, 0f, false);
			}
			// Automatic snapping applies only in grid mode, with no snap point picked and no
			// manual turn (under 1e-3 rad).
			bool auto = BuildMode == BuildMode.Simple && BuildSnapPointIndex < 0 && Mathf.Abs(_buildTurn) < 1e-3f;
			return field.ResolveSnap(item, aim, hold, BuildMode, BuildSnapPointIndex, free, auto);
		}

		private float GetMeleeDamage()
		{
			var held = GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
			var selected = held?.SelectedStack ?? null;
			// Precedence: a selected, unbroken weapon with damage, then the cached held damage,
			// then 5 for fists.
			if (selected is { IsEmpty: false, IsBroken: false } && selected.Definition.Damage > 0f)
				return selected.Definition.Damage;   // the selected weapon's own damage
			return _heldWeaponDamage > 0f ? _heldWeaponDamage : 5.0f;
		}

		/// <summary>Power multiplier = strength × the swing's own power (jab / combo step / shove /
		/// charged heavy).</summary>
		public float SwingPower
		{
			get
			{
				var strength = Strength;
				float swing = _attackComboStep switch
				{
					0 => 0.8f,   // jab
					1 => 1f,    // the combo step
					ShoveStep => 1.6f,      // shove
					_ => Mathf.Lerp(1.3f, 2.4f, _charge),   // heavy: 1.3..2.4x, by how charged
				};
				return strength * swing;
			}
		}

		/// <summary>The swing's own contribution to what the strike does: how charged the heavy
		/// was; every other step counts as 1.</summary>
		private float SwingDamageFactor() => _attackComboStep == HeavyStep
			? Mathf.Lerp(1.25f, 2.2f, _charge)
			: 1f;

		private float HeldKnockback() =>
			GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"))?.SelectedStack is { IsEmpty: false, IsBroken: false } held
				? held.Definition.Knockback
				: 2f;   // whatever the selected weapon says, everything else is fists
		/// <summary>The zone the aim hits on the rig within strike reach; without a rig hit, the
		/// impact point on the animal is classified instead.</summary>
		private static (HitZone Zone, Vector3 Point) AimedZone(HitRig rig, AnimalRecord record, Vector3 origin, Vector3 direction)
		{
			if (rig is not null && rig.Aim(origin, direction, MeleeAimReach, out var zone, out var point))
				return (zone, point);
			var fallback = HitZones.ImpactPoint(record, origin, direction);
			return (HitZones.Classify(record, fallback), fallback);
		}

		/// <summary>The shove's impulse toward exactly what this strike resolved.</summary>
		private Vector3 ShoveFor(AnimalRecord target, Vector3 forward)
		{
			// A shove always uses a base of 4, whatever is held. Other steps use the held item's
			// knockback, or 2 for fists.
			float speed = Knockback.Speed((_attackComboStep == ShoveStep) ? ShoveKnockback : HeldKnockback(), SwingPower, target.Species.Mass);
			var from = GlobalPosition;
			return Knockback.Impulse(from, target.Position, speed, forward);
		}

		/// <summary>The held tool's tier; 1 when nothing usable is held.</summary>
		private int GetHeldToolTier()
		{
			// Simulated players read their inventory; others go by the held item id.
			ItemDefinition held = null;
			if (Simulated)
			{
				var inv = GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
				var stack = inv?.SelectedStack ?? null;
				held = stack is not null && !stack.IsEmpty && !stack.IsBroken ? stack.Definition : null;
			}
			else
			{
				// Non-simulated players have no inventory to read here, so an unknown held id
				// falls back to tier 1.
				held = ItemDatabase.Has(_currentHeldItemId) ? ItemDatabase.Get(_currentHeldItemId) : null;
			}
			return held?.Tier ?? 1;
		}

		/// <summary>Work tags, not spelled item names: an axe is anything tagged "chopping".</summary>
		private bool HoldingAChoppingTool() => HeldItemTagged("chopping");

		/// <summary>A pick is anything tagged "mining".</summary>
		private bool HoldingAMiningTool() => HeldItemTagged("mining");

		/// <summary>Whether the held item carries a given work tag.</summary>
		public bool HeldItemTagged(string tag) => HeldTags()?.Contains(tag) == true;

		/// <summary>Whether the held item cuts woody or soft growth, by its tags.</summary>
		public bool HeldItemCuts(bool woody)
		{
			var tags = HeldTags();
			return tags is not null && BushCuts.Cuts(tags, woody);
		}

		private System.Collections.Generic.IEnumerable<string> HeldTags()
		{
			ItemDefinition held = null;
			ItemStack stack = null;
			if (Simulated)
			{
				stack = GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"))?.SelectedStack;
				held = stack is not null && !stack.IsEmpty ? stack.Definition : null;
			}
			else
			{
				held = ItemDatabase.Has(_currentHeldItemId) ? ItemDatabase.Get(_currentHeldItemId) : null;
			}
			// Non-simulated players have no stack, so the broken check applies only when reading
			// the inventory.
			return held is not null && (stack is null || !stack.IsBroken) ? held.Tags : null;
		}

		/// <summary>What the blow leaves on your tool, by its tags and tier against the material -
		/// see <see cref="Zalteno.Core.Items.Breakage"/>.</summary>
		private float LandedOn(float damage, MaterialKind material, int? materialTier = null) =>
			Breakage.Melee(damage, HeldTags(), GetHeldToolTier(), material, materialTier);

		/// <summary>Whether the held tool is the wrong one for this material.</summary>
		private bool WrongToolFor(MaterialKind material) => Breakage.IsWrongTool(HeldTags(), material);

		/// <summary>The wrong-tool notice, at most one per 6 s.</summary>
		private void NoticeWrongTool(string what, MaterialKind material)
		{
			var now = Time.GetTicksMsec();
			// Notices are shown only for the simulated player, with more than 6000 ms between
			// them.
			if (!Simulated || now - _lastToolNoticeAt <= 6000)
				return;
			if (GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory")) is { } inventory)
			{
				// The timestamp is set only once a notice is actually sent, so a missing inventory
				// does not use up the cooldown.
				_lastToolNoticeAt = now;
				inventory.SendNotice($"{what} barely gives to this. It wants {Breakage.HintFor(material)}.");
			}
		}

    /// <summary>True when the held item may break saplings: a bare hand, a broken
    /// tool, or anything that is not consumable.</summary>
    private bool CanBreakSaplings()
    {
        ItemDefinition? item;
        ItemStack? stack = null;
        if (Simulated)
        {
            stack = GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"))?.SelectedStack;
            item = stack is { IsEmpty: false } held ? held.Definition : null;
        }
        else
        {
            item = ItemDatabase.Has(_currentHeldItemId) ? ItemDatabase.Get(_currentHeldItemId) : null;
        }

        // Breakage is only known on the simulated path. There stack stays null, so a broken tool
        // cannot be detected.
        if (item is null || stack is { IsBroken: true })
            return true;

        return !item.IsConsumable;
    }

    /// Strikes the salvage piles in the attack volume.
    private void StripWhatIsInFront(Shape3D shape, Transform3D shapeXform, float damage)
    {
        PhysicsShapeQueryParameters3D query = new()
        {
            Shape = shape,
            Transform = shapeXform,
            CollisionMask = 256,
            CollideWithBodies = true,
            CollideWithAreas = false,
            Exclude = [GetRid()],
        };
        foreach (Godot.Collections.Dictionary result in GetWorld3D().DirectSpaceState.IntersectShape(query, 4))
        {
            if (result.TryGetValue(Interned.Key("collider"), out Variant c)
                && c.AsGodotObject() is SalvagePile pile
                && _struckTargetsThisAttack.Add(pile.GetInstanceId()))            // only one strike per swing
            {
                Sfx.Play(SfxCue.HitDull, pile.GlobalPosition + Vector3.Up * 0.5f);
                ThrowChips(DebrisFX.Material.Stone, pile.GlobalPosition + Vector3.Up * 0.7f, damage);
                // Sounds and chips play for every copy. Only the simulated player shows the hit
                // and asks the field to apply it.
                if (Simulated)
                {
                    ShowHit(pile.GlobalPosition + Vector3.Up * 0.9f, damage, lethal: false);
                    if (damage > 0f)
                        SalvageField.Current?.RequestStrike(pile.Id, damage, GlobalPosition);
                }
            }
        }
    }

    /// Strikes player-built pieces and town buildings in the attack volume.
    /// A tool below the piece's tier lands a tenth of the blow per tier short.
    private void BatterWhatIsInFront(Vector3 center, Shape3D shape, Transform3D shapeXform, float damage)
    {
        PhysicsShapeQueryParameters3D query = new()
        {
            Shape = shape,
            Transform = shapeXform,
            CollisionMask = 41024,
            CollideWithBodies = true,
            CollideWithAreas = false,
            Exclude = [GetRid()],
        };
        foreach (Godot.Collections.Dictionary result in GetWorld3D().DirectSpaceState.IntersectShape(query, 4))
        {
            if (!result.TryGetValue(Interned.Key("collider"), out Variant c))
                continue;

            // The shape index tells which piece of a town collider was struck. It is -1 when the
            // result carries none.
            int shapeIndex = result.TryGetValue(Interned.Key("shape"), out Variant s) ? s.AsInt32() : -1;
            // Town pieces get their own tier rules and a separate guard against being struck
            // twice.
            if (TownDamageField.TryKeyOf(c.AsGodotObject(), shapeIndex, out long townKey))
            {
                BatterTownPiece(townKey, damage);
                continue;
            }

            if (c.AsGodotObject() is not BuildPiece piece
                || !_struckTargetsThisAttack.Add(piece.GetInstanceId()))
                continue;

            int toolTier = GetHeldToolTier();
            int pieceTier = piece.Tier;
            // One tier short lands a tenth and two short a hundredth. For example, a tier 1 tool
            // on a tier 3 piece lands damage x 0.01.
            float applied = toolTier >= pieceTier ? 1f : Mathf.Pow(0.1f, pieceTier - toolTier);
            float landed = damage * applied;
            Vector3 at = piece.GlobalPosition + Vector3.Up * 0.5f;

            Sfx.Play(SfxCue.HitWood, at);
            ThrowChips(DebrisFX.Material.Wood, at, landed);

            if (Simulated)
            {
                ShowHit(at, landed, lethal: false);
                if (landed > 0f)
                    BuildField.Current?.RequestDamagePiece(piece.PieceId, landed);
            }
        }
    }

    /// Strikes the settlement furniture in the attack volume.
    private void SplinterWhatIsInFront(Shape3D shape, Transform3D shapeXform, float damage)
    {
        PhysicsShapeQueryParameters3D query = new()
        {
            Shape = shape,
            Transform = shapeXform,
            CollisionMask = 16384,
            CollideWithBodies = true,
            CollideWithAreas = false,
            Exclude = [GetRid()],
        };
        foreach (Godot.Collections.Dictionary result in GetWorld3D().DirectSpaceState.IntersectShape(query, 8))
        {
            if (!result.TryGetValue(Interned.Key("collider"), out Variant c)
                || c.AsGodotObject() is not Node3D node
                || !FurnitureField.TryKeyOf(node, out long key)
                || !_struckTargetsThisAttack.Add((ulong)(key | -0x4000000000000000L)))
                continue;

            Vector3 at = node.GlobalPosition + Vector3.Up * 0.4f;
            Sfx.Play(SfxCue.HitWood, at);
            ThrowChips(DebrisFX.Material.Wood, at, damage);

            if (Simulated)
            {
                ShowHit(at, damage, lethal: false);
                if (damage > 0f)
                    FurnitureField.Current?.RequestDamage(key, damage);
            }
        }
    }

    private void BatterTownPiece(long key, float damage)
    {
        // The town key sets the top bit before it goes into the same struck set. One town piece is
        // struck once per attack.
        if (!_struckTargetsThisAttack.Add((ulong)(key | long.MinValue))
            || !TownDamageField.TryPiece(key, out SettlementBuilding building,
                out PiecePlacement placement, out ItemDefinition item))
            return;

        // This uses the same tier rule as built pieces.
        float landed = damage * TierPenalty(GetHeldToolTier(), item.Tier);
        Vector3 at = new Vector3(placement.X, placement.Y, placement.Z) + Vector3.Up * 1f;
        // Tier 2 and above sounds and chips like stone, and lower tiers like wood.
        Sfx.Play(item.Tier >= 2 ? SfxCue.HitDull : SfxCue.HitWood, at);
        ThrowChips(item.Tier >= 2 ? DebrisFX.Material.Stone : DebrisFX.Material.Wood,
            at, landed);
        if (!Simulated)
            return;

        ShowHit(at, landed, lethal: false);
        if (landed > 0f)
            TownDamageField.Current?.RequestDamage(key, landed);
    }

    /// Strikes the boulders and ore deposits in the swing. Only a mining tool
    /// does damage; any other blow chips the face and frees nothing.
    private void SmashWhatIsInFront(Vector3 center, Shape3D shape, Transform3D shapeXform,
        float damage, Vector3 forward)
    {
        StoneScatter? stones = StoneScatter.Current;
        DepositScatter? deposits = DepositScatter.Current;
        if (stones is null && deposits is null)
            return;

        int toolTier = GetHeldToolTier();
        // Only a pick puts a blow into the rock.
        bool mining = HoldingAMiningTool();
        // The raw swing is kept for deposits, which apply their own ore tier in place of tier 1.
        float swing = damage;
        // Without a pick, damage becomes 0, so boulders only chip and nothing is freed.
        damage = mining ? swing * TierPenalty(toolTier, 1) : 0f;

        PhysicsShapeQueryParameters3D query = new()
        {
            Shape = shape,
            Transform = shapeXform,
            CollisionMask = 512,
            CollideWithBodies = true,
            CollideWithAreas = false,
            Exclude = [GetRid()],
        };

        foreach (Godot.Collections.Dictionary result in GetWorld3D().DirectSpaceState.IntersectShape(query, 8))
        {
            if (!result.TryGetValue(Interned.Key("collider"), out Variant c))
                continue;
            Godot.GodotObject? struck = c.AsGodotObject();
            // The instance id guard stops a body overlapping both scatters from being struck
            // twice.
            if (struck is null || !_struckTargetsThisAttack.Add(struck.GetInstanceId()))
                // only one strike per swing, whichever kind of stone this overlaps
                continue;

            // Deposits are checked first, so a piece both scatters claim is treated as ore.
            if (deposits is not null
                && deposits.PieceOf(struck!, out long ofCell, out int ofPiece))
            {
                StrikeDeposit(deposits, struck!, ofCell, ofPiece, swing, toolTier, mining,
                    center, forward);
                continue;
            }

            if (stones is null || !stones.PieceOf(struck!, out long cell, out int piece))
                continue;

            Vector3 at = struck is Node3D node
                ? node.GlobalPosition + Vector3.Up * 0.4f
                : center;
            // The third argument differs by whether the blow landed any damage.
            Sfx.Play(SfxCue.HitDull, at, damage > 0f ? 2.0f : 0f);
            // Chips fly back toward the striker, opposite the swing.
            ThrowChips(DebrisFX.Material.Stone, at, damage, away: -forward);
            if (Simulated)
            {
                ShowHit(at, damage, lethal: false);
                if (damage > 0f)
                {
                    StoneField? field = StoneField.Current;
                    if (field is not null)
                    {
                        GD.Print($"[mining] strike boulder {cell:X} piece {piece} for {damage:0.#} damage");
                        field.RequestStrike(cell, piece, damage, GlobalPosition);
                    }
                }
            }
        }
    }

    /// <summary>Scales a blow by how far the striker's tool falls short of the
    /// work it met: one tier short is a tenth, two a hundredth. A tool at or
    /// above the work's tier hits it square on.</summary>
    private static float TierPenalty(int toolTier, int targetTier) =>
        toolTier >= targetTier ? 1f : Mathf.Pow(0.1f, targetTier - toolTier);

    /// <summary>
    /// Strikes a piece of an ore deposit. Without a pick, or with one below the
    /// ore's tier, the player is told why, at most once every six seconds.
    /// </summary>
    private void StrikeDeposit(DepositScatter deposits, Godot.GodotObject struck,
        long cell, int piece, float swing, int toolTier, bool mining,
        Vector3 center, Vector3 forward)
    {
        if (!deposits.KindOf(cell, out DepositKind kind, out var ring))
            return;

        // A pick below the ore's tier still lands a reduced share. For example, tier 2 on tier 3
        // ore lands a tenth.
        float landed = mining ? swing * TierPenalty(toolTier, kind.ToolTier) : 0f;
        Vector3 at = struck is Node3D node
            ? node.GlobalPosition + Vector3.Up * 0.4f
            : center;
        Sfx.Play(SfxCue.HitDull, at, landed > 0f ? 2.0f : 0f);
        ThrowChips(DebrisFX.Material.Stone, at, landed, away: -forward);
        if (!Simulated)
            return;

        ShowHit(at, landed, lethal: false);
        // This notice runs even when a reduced blow still lands.
        if (!mining || toolTier < kind.ToolTier)
        {
            ulong now = Time.GetTicksMsec();
            // The stamp only advances when a notice is actually sent, so a missing inventory does
            // not start the six second wait.
            if (now - _lastToolNoticeAt > 6000)
            {
                if (GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory")) is { } notices)
                {
                    _lastToolNoticeAt = now;
                    notices.SendNotice(mining
                        ? $"{kind.Name} is too hard for this pick. It needs {DepositKind.PickFor(kind.ToolTier)} or better."
                        : $"{kind.Name} needs a pickaxe.");
                }
            }
        }

        if (landed > 0f)
            DepositField.Current?.RequestStrike(cell, piece, landed, GlobalPosition);
    }

    /// Throws chips off a struck surface, away from the body unless a direction is given.
    private void ThrowChips(DebrisFX.Material material, Vector3 at, float damage, Vector3 away = default)
    {
        // A zero or near-zero direction counts as none. Chips then fly flat toward the body.
        if (away.LengthSquared() < 0.0001f)
            away = Flatten(GlobalPosition - at);
        // A charged hit throws at 1.8, any other damaging hit at 1, and a blow that lands nothing
        // at 0.4.
        float power = damage > 0f ? _attackComboStep == 2 ? 1.8f : 1f : 0.4f;
        DebrisFX.Spawn(material, at, away, power);
    }

    /// Digs the ground where the swing lands, when a mining tool is held.
    private bool MineWhatIsInFront()
    {
        if (!Simulated || !HoldingAMiningTool() || MineField.Current is not { } field)
            return false;
        // One dig per stroke.
        if (!_struckTargetsThisAttack.Add(MiningStrokeId))
            return false;
        if (!TryGetDigPoint(out Vector3 point))
            return false;

        // A charged blow digs by how full the charge was held.
        float depth = _attackComboStep == 2 ? Mathf.Clamp(_charge, 0f, 1f) : 0f;
        if (MiningMode == MiningMode.Restore)
        {
            Sfx.Play(SfxCue.Place, point, 1f);
            ThrowChips(DebrisFX.Material.Dirt, point, Mathf.Lerp(0.8f, 1.5f, depth));
        }
        else if (MiningMode == MiningMode.Raise)
        {
            Sfx.Play(SfxCue.HitDull, point, depth > 0f ? 1f : -1f);
            ThrowChips(DebrisFX.Material.Dirt, point, Mathf.Lerp(1f, 2f, depth));
        }
        else
        {
            Sfx.Play(SfxCue.HitDull, point, depth > 0f ? 2.0f : 0f);
            // Plains is used when there is no world runtime.
            BiomeTable.Biome on = WorldRuntime.Current?.BiomeAt(point.X, point.Z) ?? BiomeTable.Biome.Plains;
            ThrowChips(DebrisFX.ForGround(on), point, Mathf.Lerp(1f, 2f, depth));
        }

        // Protected ground is refused, with a note in the log.
        if (!MineField.CanMine(point.X, point.Z))
        {
            GD.Print("[mining] this ground is protected");
            return false;
        }

        field.RequestDig(point, GlobalPosition, depth, MiningMode);
        // Only the authority records the stat, so the count is not raised once for each peer.
        if (IsMultiplayerAuthority())
        {
            CharacterStatsTracker.Current?.RecordOreMined();
        }
        return true;
    }

    /// Where the camera's view meets the world within reach, and whether what
    /// it met is a stone or ore piece, with that piece's rough radius.
    private bool TryGetMiningHit(out Vector3 point, out Vector3 normal,
        out bool isStoneObject, out float objectRadius, out GodotObject? hitObject)
    {
        point = default;
        normal = Vector3.Up;
        isStoneObject = false;
        objectRadius = 0.6f;
        hitObject = null;

        Camera3D? aiming = GetViewport()?.GetCamera3D();
        if (aiming is null || GetWorld3D()?.DirectSpaceState is not { } space)
            return false;

        Vector3 from = aiming.GlobalPosition;
        // The ray reaches 100 units, but the reach is checked afterward.
        Vector3 to = from + -aiming.GlobalTransform.Basis.Z * 100f;
        // The mask covers the ground and the stone layer, so stones and ore are hit as well as
        // ground.
        RayHit hit = Rays.Cast(space, from, to, 513u, GetRid());
        if (!hit.Collided)
            return false;

        Vector3 at = hit.Position;
        float dx = at.X - GlobalPosition.X, dz = at.Z - GlobalPosition.Z;
        // 20.25 is 4.5 squared, so anything more than 4.5 units away across the ground is out of
        // reach. Height is ignored.
        if (dx * dx + dz * dz > 20.25f)
            return false;

        point = at;
        // A degenerate normal falls back to straight up.
        normal = hit.Normal.LengthSquared() > 0.001f ? hit.Normal.Normalized() : Vector3.Up;

        hitObject = hit.Collider;
        GodotObject? st = hit.Collider;
        if (st is not null
            && StoneScatter.Current?.PieceOf(st, out _, out _) == true)
        {
            isStoneObject = true;
            objectRadius = ApproximateTargetRadius(st);
        }
        else if (st is not null
            && DepositScatter.Current?.PieceOf(st, out _, out _) == true)
        {
            isStoneObject = true;
            objectRadius = ApproximateTargetRadius(st);
        }
        else if (hit.Collider is CollisionObject3D col
            && (col.CollisionLayer & 512u) != 0)
        {
            isStoneObject = true;
            objectRadius = ApproximateTargetRadius(col);
        }

        return true;
    }

    /// <summary>The struck body's rough radius, read from its collider and scale.</summary>
    private static float ApproximateTargetRadius(GodotObject struck)
    {
        if (struck is not Node node)
            return 0.6f;
        // The shape is searched for first on the node itself, then on a child named
        // CollisionShape3D, then on any child shape.
        CollisionShape3D? shape = node as CollisionShape3D
            ?? node.GetNodeOrNull<CollisionShape3D>("CollisionShape3D");
        if (shape is null)
        {
            foreach (Node child in node.GetChildren())
            {
                if (child is CollisionShape3D available)
                {
                    shape = available;
                    break;
                }
            }
        }

        if (shape?.Shape is SphereShape3D sphere)
        {
            // Only the X scale is read, so the scale is assumed to be uniform.
            float scale = (node as Node3D)?.Scale.X ?? 1f;
            // Radii are kept at 0.3 or above. An unknown shape answers 0.6.
            return Mathf.Max(0.3f, sphere.Radius * scale);
        }

        // A box answers with half its wider side.
        if (shape?.Shape is BoxShape3D box)
        {
            float scale = (node as Node3D)?.Scale.X ?? 1f;
            return Mathf.Max(0.3f, Mathf.Max(box.Size.X, box.Size.Z) * 0.5f * scale);
        }
        return 0.6f;
    }

    /// A mark turned to lie on the struck surface, its flat side flush with the
    /// face and lined up with the camera's view where the surface allows.
    private static Basis OrientDecal(Vector3 normal, Basis cameraBasis)
    {
        Vector3 n = normal.LengthSquared() > 0.001f ? normal.Normalized() : Vector3.Up;
        // The camera's view direction projected onto the surface.
        Vector3 toward = -cameraBasis.Z;
        // This takes out the part of the view along the normal and leaves its projection on the
        // surface.
        Vector3 u = toward - n * toward.Dot(n);
        if (u.LengthSquared() < 0.001f)
        {
            // Struck head-on: the camera's own up serves, and failing that
            // a fixed axis.
            Vector3 up = cameraBasis.Y;
            u = up - n * up.Dot(n);
            if (u.LengthSquared() < 0.001f)
            {
                // On a near-level face, forward replaces up, which would lie almost along the
                // normal.
                Vector3 axis = Mathf.Abs(n.Y) > 0.9f ? Vector3.Forward : Vector3.Up;
                u = axis - n * axis.Dot(n);
            }
        }

        Vector3 xAxis = u.Normalized();
        // Crossing twice rebuilds a right-handed axis set at right angles to the normal.
        Vector3 zAxis = n.Cross(xAxis).Normalized();
        xAxis = zAxis.Cross(n).Normalized();
        // The columns put the normal on Y, so the mark's flat side lies flush with the face.
        return new Basis(zAxis, n, xAxis);
    }

    /// Where a dig lands: the ground the view meets within reach, never a
    /// stone or ore piece.
    private bool TryGetDigPoint(out Vector3 point)
    {
        // A stone or ore hit is refused, so digging never goes through a boulder to the ground
        // behind it.
        if (TryGetMiningHit(out point, out _, out bool isStoneObject, out float _, out _) && !isStoneObject)
            return true;

        point = default;
        return false;
    }

		private void ShowHit(Vector3 at, float damage, bool lethal = false)
		{
			DamageNumbersView.Spawn(at, damage, lethal || _attackComboStep == 2);
		}

		/// <summary>
		/// Sweeps a capsule along the facing and applies the swing to animals, trees, boulders, salvage, built pieces,
		/// furniture and other players in it; with nothing struck, falls back to the nearest animal in reach, then to
		/// digging the ground.
		/// </summary>
		private void PerformMeleeHitTest()
		{
			if (!IsInsideTree()) return;
			var space = GetWorld3D()?.DirectSpaceState;
			if (space == null) return;

			Vector3 forward = new Vector3(-Mathf.Sin(_modelYaw), 0f, -Mathf.Cos(_modelYaw));
			Vector3 center = GlobalPosition + Vector3.Up * 0.85f + forward * 1.35f;
			float radius = MeleeRadius * (_attackComboStep == 2 ? 1.3f : 1f);
			float reach = 1.35f + radius;
			// The height is never less than the diameter, since a capsule can't be shorter than
			// its two end caps.
			var shape = new CapsuleShape3D { Radius = radius, Height = Mathf.Max(reach - 0.15f, 2f * radius) };
			Vector3 mid = GlobalPosition + Vector3.Up * 0.85f + forward * ((0.15f + reach) * 0.5f);
			// Lay the capsule along the facing.
			var xform = new Transform3D(new Basis(Vector3.Up.Cross(forward).Normalized(), -Mathf.Pi / 2f), mid);
			var query = new PhysicsShapeQueryParameters3D
			{
				Shape = shape,
				Transform = xform,
				CollisionMask = 8,
				CollideWithBodies = true,
				CollideWithAreas = false,
				Exclude = new Godot.Collections.Array<Rid> { GetRid() },
			};
			float damage = GetMeleeDamage() * SwingDamageFactor();
			var (aimFrom, aimDir) = AimLine();

			foreach (var hit in space.IntersectShape(query, 16))
			{
				if (!hit.TryGetValue("collider", out var collider) || collider.AsGodotObject() is not { } obj) continue;
				if (!_struckTargetsThisAttack.Add(obj.GetInstanceId())) continue;

				// A collider may be a child shape of the animal, so its owner is checked too;
				// anything that isn't an animal is still kept in the struck set, which blocks the
				// proximity fallback below.
				var animal = obj as Animal ?? (obj as Node)?.GetOwnerOrNull<Animal>();
				if (animal == null || animal.Record.IsDead) continue;

				var record = animal.Record;
				if (!Simulated)
				{
					Sfx.Play(SfxCue.HitFlesh, record.Position + Vector3.Up * record.Species.BodyHeight * 0.6f, 0f);
					continue;
				}

				Vector3 impact = HitZones.ImpactPoint(record, aimFrom, aimDir);
				HitZone zone = HitZones.Classify(record, impact);
				float dealt = HitZones.Apply(damage, zone);
				Vector3 shove = ShoveFor(record, forward);
				GD.Print($"[combat] Melee hit {record.Species.DisplayName} in the {HitZones.Label(zone)} "
					+ $"for {dealt:0.#} damage, "
					+ $"knockback {shove.Length():0.0} m/s (HP: {record.Health:0.#}/{record.Species.MaxHealth:0.#})");
				ShowHit(impact, dealt, zone == HitZone.Head);
				Sfx.Play(SfxCue.HitFlesh, impact, _attackComboStep == 2 || zone == HitZone.Head ? 3f : 0f);
				// The unscaled damage is sent with the zone; the zone-scaled value is only shown
				// locally, so the zone multiplier is applied wherever the request is handled.
				AnimalField.Current?.RequestDamage(record.Id, damage, shove, zone);
			}

			ChopWhatIsInFront(center, shape, xform, damage);
			SmashWhatIsInFront(center, shape, xform, damage, forward);
			StripWhatIsInFront(shape, xform, damage);
			BatterWhatIsInFront(center, shape, xform, damage);
			SplinterWhatIsInFront(shape, xform, damage);
			StrikePlayersInFront(shape, xform, damage, forward, aimFrom, aimDir);

			// The fallback runs only when the sweep struck nothing at all, trees, boulders and
			// salvage included, so a swing that clips a trunk never also lands on a nearby animal.
			if (_struckTargetsThisAttack.Count == 0 && AnimalField.Current is { } animals)
			{
				var near = animals.Nearest(center, MeleeRadius, true);
				// The fallback keys the struck set on the record's packed id rather than an
				// instance id, so a second call in the same attack won't strike it again.
				if (near != null && !near.IsDead && _struckTargetsThisAttack.Add((ulong)near.Id.Packed))
				{
					if (!Simulated)
					{
						Sfx.Play(SfxCue.HitFlesh, near.Position + Vector3.Up * near.Species.BodyHeight * 0.6f, 0f);
						return;
					}

					Vector3 impact = HitZones.ImpactPoint(near, aimFrom, aimDir);
					HitZone zone = HitZones.Classify(near, impact);
					float dealt = HitZones.Apply(damage, zone);
					Vector3 shove = ShoveFor(near, forward);
					GD.Print($"[combat] Proximity hit {near.Species.DisplayName} in the {HitZones.Label(zone)} "
						+ $"for {dealt:0.#} damage, "
						+ $"knockback {shove.Length():0.0} m/s (HP: {near.Health:0.#}/{near.Species.MaxHealth:0.#})");
					ShowHit(impact, dealt, zone == HitZone.Head);
					Sfx.Play(SfxCue.HitFlesh, impact, 0f);
					AnimalField.Current.RequestDamage(near.Id, damage, shove, zone);
				}
			}

			// Digging is the last resort: only when no animal, tree, boulder or salvage was struck
			// by this swing.
			if (_struckTargetsThisAttack.Count == 0) MineWhatIsInFront();
		}
	

		/// <summary>The swing's charge, shown on the glow of what a mining tool is aimed at.</summary>
		public float MiningGlowCharge => _hold == HoldPhase.Charging ? Mathf.Clamp(_charge, 0f, 1f) : 0f;

		/// <summary>True while the aimed stone is above the held tool's tier, so a blow barely lands.</summary>
		public bool MiningGlowBlocked { get; private set; }

		/// <summary>Steps the mining mode on to the next one, back to the first after the last.</summary>
		private void CycleMiningMode()
		{
			var modes = Enum.GetValues<MiningMode>();
			MiningMode = modes[(Array.IndexOf(modes, MiningMode) + 1) % modes.Length];
		}

		/// <summary>
		/// What a held mining tool is aimed at: a stone or ore piece glows (<see cref="MiningGlowTarget"/>),
		/// and bare ground shows a mark where the dig would land.
		/// </summary>
		private void UpdateMiningSplat()
		{
			MiningGlowTarget = null;
			MiningGlowBlocked = false;
			Vector3 point = default, normal = Vector3.Up;
			bool ground = false;
			if (Simulated && !IsDead && HoldingAMiningTool()
				&& TryGetMiningHit(out point, out normal, out bool isStoneObject, out _, out GodotObject? hitObject))
			{
				if (isStoneObject)
				{
					MiningGlowTarget = hitObject as Node3D;
					// Stones are tier 1 work (see MineWhatIsInFront).
					MiningGlowBlocked = TierPenalty(GetHeldToolTier(), 1) < 1f;
				}
				else
				{
					ground = true;
				}
			}
			if (!ground)
			{
				if (_miningSplat != null && GodotObject.IsInstanceValid(_miningSplat)) _miningSplat.Visible = false;
				return;
			}
			if (_miningSplat == null || !GodotObject.IsInstanceValid(_miningSplat))
			{
				_miningSplat = new Decal { Name = "MiningSplat", Size = new Vector3(0.8f, 0.5f, 0.8f) };
				AddChild(_miningSplat);
			}
			_miningSplat.Visible = true;
			Basis view = GetViewport()?.GetCamera3D()?.GlobalBasis ?? Basis.Identity;
			_miningSplat.GlobalTransform = new Transform3D(OrientDecal(normal, view), point);
		}

		/// <summary>Strikes standing trunks and felled trees caught by the swing — only a chopping tool does damage.</summary>
		private void ChopWhatIsInFront(Vector3 center, Shape3D shape, Transform3D shapeXform, float damage)
		{
			// Without a chopping tool trunks still react with a glancing sound but take no damage;
			// a sapling breaks under whatever CanBreakSaplings allows.
			float saplingDamage = CanBreakSaplings() ? damage : 0f;
			if (!HoldingAChoppingTool()) damage = 0f;

			var query = new PhysicsShapeQueryParameters3D
			{
				Shape = shape,
				Transform = shapeXform,
				CollisionMask = TreeColliders.AnyTreeLayer,
				CollideWithBodies = true,
				CollideWithAreas = false,
				Exclude = new Godot.Collections.Array<Rid> { GetRid() },
			};
			foreach (var hit in GetWorld3D().DirectSpaceState.IntersectShape(query, 8))
			{
				if (!hit.TryGetValue("collider", out var collider)) continue;
				var obj = collider.AsGodotObject();
				if (obj is not TreeTrunk and not FallingTree) continue;
				if (!_struckTargetsThisAttack.Add(obj.GetInstanceId())) continue;
				float dealt = obj is TreeTrunk { Placement.Stage: TreeStage.Sapling } ? saplingDamage : damage;

				Sfx.Play(dealt > 0f ? SfxCue.HitWood : SfxCue.HitDull, center, 0f);
				ThrowChips(DebrisFX.Material.Wood, center, dealt);
				if (!Simulated) continue;

				ShowHit(center, dealt);
				// !(damage > 0f) also stops a NaN damage from being sent.
				if (!(dealt > 0f) || FellField.Current is not { } fell) continue;

				if (obj is TreeTrunk trunk)
				{
					GD.Print($"[trees] chop {trunk.Id} for {dealt:0.#} damage");
					fell.RequestChop(trunk.Id, dealt, GlobalPosition);
				}
				else if (obj is FallingTree falling)
				{
					GD.Print($"[trees] cut trunk {falling.Id} for {damage:0.#} damage");
					fell.RequestCutTrunk(falling.Id, damage, GlobalPosition);
				}
			}
		}

		/// <summary>The aim ray: the camera's forward (or the body's facing without a camera), started level with the chest.</summary>
		private (Vector3 Origin, Vector3 Direction) AimLine()
		{
			var camera = GetViewport()?.GetCamera3D();
			Vector3 dir = camera != null
				? -camera.GlobalTransform.Basis.Z
				: new Vector3(-Mathf.Sin(_modelYaw), 0f, -Mathf.Cos(_modelYaw));
			Vector3 chest = GlobalPosition + Vector3.Up * 1.4f;
			Vector3 origin = camera?.GlobalPosition ?? chest;
			// Slide the origin forward along the aim ray until it is level with the chest, so a
			// third-person camera behind the player can't start the ray on something behind the
			// body. Max with 0 keeps an origin already past the chest where it is.
			origin += dir * Mathf.Max(0f, (chest - origin).Dot(dir));
			return (origin, dir);
		}

		/// <summary>
		/// Where a standing trunk takes a swing: on the tree's axis at the swinger's height, kept
		/// between 0.3 m and 2.2 m above the tree's foot.
		/// </summary>
		public static Vector3 StandingTrunkChopAxis(Vector3 attacker, TreePlacement tree)
		{
			float foot = (float)tree.Position.Y;
			return new Vector3(tree.Position.X, Mathf.Clamp((float)attacker.Y, foot + 0.3f, foot + 2.2f), tree.Position.Z);
		}
}
}
