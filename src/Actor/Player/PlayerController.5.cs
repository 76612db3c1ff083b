using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.Actor;
using Zalteno.Core.Audio;
using Zalteno.Core.Combat;
using Zalteno.Core.Dev;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Net.Sessions;
using Zalteno.Core.Net.World;
using Zalteno.Core.Stats;
using Zalteno.Core.Wellbeing;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Claims;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Towns;
using Godot;
using static Zalteno.Core.World.Gen.Structure.CrossroadsNetworkGenerator;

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
			if (step != HeavySwingIndex)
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
			if (step == SHOVE_STEP)
			{
				_attackDuration = ShoveDuration;
				_attackTimer = _attackDuration;
				_charge = 0f;
			}
			else if (IsBareHanded)
			{
				_attackDuration =
					  step == 0
					  ? CrossbowSpanRoll
					  : step == 1
					  ? 0.48f
					  : step == 2
					  ? ShoveDuration
					  : 0.4f;
				_attackTimer = _attackDuration;
				// A bare-handed heavy keeps its charge; every other bare-handed step starts
				// uncharged.
				if (step != HeavySwingIndex)
					_charge = 0f;
			}
			else
			{
				_attackDuration = SwingDurationFor(HeldMelee, step, SlashDuration, ChopDuration);
				_attackTimer = _attackDuration;
				if (step == HeavySwingIndex)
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
			Sfx.Play((step == HeavySwingIndex || (!IsBareHanded && step != SHOVE_STEP && HeldMelee.HeavySound) ? SfxCue.AttackHeavy : SfxCue.AttackLight), pos);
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
			if (_attackComboStep == SHOVE_STEP)
			{
				(hitStart, hitEnd) = (0.12f, 0.3f);
			}
			else if (IsBareHanded)
			{
				hitStart = _attackComboStep == 0 ? EmbedDepth : _attackComboStep == 2 ? 0.16f : 0.14f;
				hitEnd = _attackComboStep == 0 ? PourIntervalSec : _attackComboStep == 2 ? 0.45f : CrossbowSpanRoll;
			}
			else if (_attackComboStep == HeavySwingIndex)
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
					case SHOVE_STEP: // shove never chains - every shove is a single, deliberate strike
					case HeavySwingIndex: // the heavy is a single swing, not a combo step
						_charge = 0f;
						// Clearing the last step and timer makes the next press start a fresh
						// combo.
						_lastAttackComboStep = -1;
						_comboTimer = 0f;
						break;
					default:    // a light step: the next light step may chain within half a second
						_lastAttackComboStep = _attackComboStep;
						_comboTimer = 0.5f;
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
			var rayEnd = rayOrigin + rayDirection * 100.0;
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
					AlbedoColor = new Color(0.35f, 0.72f, 1f, CrossbowSpanRoll),
					EmissionEnabled = true,
					Emission = new Color(0.35f, 0.72f, 1f, CrossbowSpanRoll) * 0.4f,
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
					AlbedoColor = new Color(ShoveDuration, 0.95f, 1f, HipReadySeconds),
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
					BuildShapes.Build(_buildGhost, BuildKinds.Of(plan), plan.WorldSize, _ghostMaterial);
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
							mat.AlbedoColor = new Color(1f, 0.18f, 0.14f, MaxStepUp);   // red: forbidden
							BuildGhostWarning = claimWarning;
						}
						else
						{
							mat.AlbedoColor = StabilityGhostColor(support);
						}
					}
					else
					{
						mat.AlbedoColor = new Color(1f, 0.18f, 0.14f, MaxStepUp);       // red: will not place here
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
				return new Color(0.32f, 0.72f, 1f, CrossbowSpanRoll);
			if (support >= FULL_SUPPORT_NEAR)
			{
				// 0.34 is FULL_SUPPORT_LIMIT − FULL_SUPPORT_NEAR, and the two must change
				// together. Example: support 0.82 gives near = 0.17 / 0.34 = 0.5, halfway from
				// yellow to green.
				float near = (support - FULL_SUPPORT_NEAR) / 0.34f;      // 0.65..0.99: yellow to green
				return new Color(0.95f, 0.88f, 0.24f, CrossbowSpanRoll).Lerp(new Color(0.32f, 0.92f, 0.45f, CrossbowSpanRoll), near);
			}
			if (support >= PARTIAL_SUPPORT_LIMIT)
			{
				// 0.3 is FULL_SUPPORT_NEAR − PARTIAL_SUPPORT_LIMIT. Example: support 0.5 gives u =
				// 0.5, halfway from orange to yellow.
				float u = (support - 0.35f) / 0.3f;
				return new Color(1f, 0.48f, 0.14f, 0.4f).Lerp(new Color(0.95f, 0.88f, 0.24f, CrossbowSpanRoll), u);
			}
			return new Color(1f, CrossbowSpanRoll, 0.12f, MaxStepUp);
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
					BuildKinds.Of(item) != BuildKind.Flat);
				return new BuildSnapResult(gp, gy, false, gp, "GRID", default, 0f, false);
			}
			// Automatic snapping applies only in grid mode, with no snap point picked and no
			// manual turn (under 1e-3 rad).
			bool auto = BuildMode == BuildSnapMode.Grid && BuildSnapPointIndex < 0 && Mathf.Abs(_buildTurn) < 1e-3f;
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
					0 => GetUpGraceSeconds,   // jab
					1 => 1f,    // the combo step
					SHOVE_STEP => 1.6f,      // shove
					_ => Mathf.Lerp(1.3f, 2.4f, _charge),   // heavy: 1.3..2.4x, by how charged
				};
				return strength * swing;
			}
		}

		/// <summary>The swing's own contribution to what the strike does: how charged the heavy
		/// was; every other step counts as 1.</summary>
		private float SwingDamageFactor() => _attackComboStep == HeavySwingIndex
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
			if (rig is not null && rig.Aim(origin, direction, 8f, out var zone, out var point))
				return (zone, point);
			var fallback = HitZones.ImpactPoint(record, origin, direction);
			return (HitZones.Classify(record, fallback), fallback);
		}

		/// <summary>The shove's impulse toward exactly what this strike resolved.</summary>
		private Vector3 ShoveFor(AnimalRecord target, Vector3 forward)
		{
			// A shove always uses a base of 4, whatever is held. Other steps use the held item's
			// knockback, or 2 for fists.
			float speed = Knockback.Speed((_attackComboStep == SHOVE_STEP) ? 4f : HeldKnockback(), SwingPower, target.Species.Mass);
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
	}
}
