/*
 * Decides when the player trips into a ragdoll or only fumbles, runs the ragdoll until the player
 * stands back up, and applies hard-landing damage. Obstacle hits, slope slides and landings each
 * pick a hazard outcome through TripHazard, then call Trip or Fumble. Those two share the same
 * gate and the cooldown fields. Trip hands the skeleton to a ragdoll and clears the collision
 * layer. UpdateTripped then tracks the ragdoll until BeginStandUp restores the character, and
 * FinishStandUp ends the get-up. UpdateTripCooldown counts the cooldowns down between trips.
 */
using Godot;
using Zalteno.Core.Actor.Rigging;
using Zalteno.Core.Audio;
using Zalteno.Core.World;
using Zalteno.Core.World.Fx;

namespace Zalteno.Core.Actor.Player;

public partial class PlayerController : CharacterBody3D
{
	/// <summary>
	/// Dispatches a ragdoll trip.
	/// <paramref name="tumbleVelocity"/> is the world-space direction applied to the
	/// ragdoll body when it activates; <paramref name="contactPoint"/> is the
	/// world-space hit position (fed to <see cref="Ragdoll.Spawn"/> as the impulse
	/// origin). Returns true on a successful activation, false when the gates or
	/// cooldown short-circuit.
	/// </summary>
	public bool Trip(Vector3 tumbleVelocity, Vector3 contactPoint, TripHazard.HazardKind hazard, bool force = false)
	{
		// Steep-slope hazards use their own cooldown, so a recent obstacle trip does not block a
		// slope trip, and the reverse.
		float cooldownComparand = hazard == TripHazard.HazardKind.SteepSlope ? _slopeTripCooldown : _tripCooldown;
		// Force skips only the cooldown, water and submersion checks; dead, seated, sleeping or
		// already tripped players never trip.
		if (IsDead || IsSeated || IsSleeping || IsTripped ||
			(!force && (cooldownComparand > 0 || Medium == MovementMedium.Water || SubmersionDepth >= 0.4f)))
			return false;

		// The skeleton is looked up once by name, first "GeneralSkeleton" and then "Skeleton3D",
		// and cached for later trips.
		if (_skeleton == null && _model != null)
			_skeleton = (_model.FindChild("GeneralSkeleton", true, false) as Skeleton3D)
					 ?? (_model.FindChild("Skeleton3D", true, false) as Skeleton3D);

		if (_skeleton == null)
			return false;

		// An unforced trip also needs WorldRuntime to report collision at the player's position,
		// unless no world runtime exists.
		if (!force)
		{
			var world = WorldRuntime.Current;
			if (world != null && !world.HasCollisionAt(GlobalPosition)) return false;
		}

		CancelAttack("tripped");
		_pickupSlowdownTimer = 0;
		IsAiming = false;

		if (_isFirstPersonVisuals)
		{
			_wasFirstPersonBeforeTrip = true;
			SetFirstPersonVisuals(false);
		}

		var animTree = FindChild("AnimationTree", true, false) as AnimationTree;
		if (animTree != null) animTree.Active = false;

		// The saved layer is restored in the failure branch below and in BeginStandUp, so it must
		// be captured before it is cleared.
		_aliveCollisionLayer = CollisionLayer;
		CollisionLayer = 0;

		_ragdoll = Ragdoll.Spawn(_skeleton, totalMass: BodyMass, Velocity, contactPoint, tumbleVelocity);
		// If the ragdoll cannot spawn, every change made above is undone in reverse, and the
		// player fumbles instead.
		if (_ragdoll == null)
		{
			CollisionLayer = _aliveCollisionLayer;
			if (animTree != null) animTree.Active = true;
			if (_wasFirstPersonBeforeTrip)
			{
				SetFirstPersonVisuals(true);
				_wasFirstPersonBeforeTrip = false;
			}
			// The same force flag is passed on, so a forced trip still ends in a forced fumble.
			Fumble(hazard, force: force);
			return false;
		}

		// _tripTimer gives two seconds of ragdoll when no ragdoll exists to judge recovery from;
		// the cooldowns only start counting once the player is no longer tripped.
		_tripTimer = 2.0f;
		_tripElapsed = 0;
		_tripCooldown = TripSlidingMaxDuration;
		_slopeTripCooldown = 0.45f;
		_slopeSlideTimer = 0;
		Sfx.Play(TripHazard.GetSoundForHazard(hazard, TripHazard.TripOutcome.Trip), GlobalPosition, volumeDb: 2f);
		Sfx.Play(SfxCue.Land, GlobalPosition, volumeDb: 1f);
		ImpactFX.Shake(GlobalPosition, 0.35f, 15);
		GD.Print($"[player] {Name} tripped over {hazard}!");
		return true;
	}

	public bool Trip(bool force = true)
	{
		// The direction follows Velocity above 0.5 m/s, and otherwise the facing from _modelYaw.
		// For example, velocity (3,0,4) normalizes to (0.6,0,0.8), giving an impetus of
		// (2.1,-1,2.8) and a contact point 0.4 m ahead.
		Vector3 horizontal = Velocity.LengthSquared() > 0.25f
			? Velocity.Normalized()
			: new Vector3(-Mathf.Sin(_modelYaw), 0, -Mathf.Cos(_modelYaw));
		Vector3 impetus = horizontal * 3.5f + Vector3.Down * 1.0f;
		Vector3 contactPoint = GlobalPosition + horizontal * 0.4f;
		return Trip(impetus, contactPoint, TripHazard.HazardKind.Stone, force);
	}

	public bool Fumble(TripHazard.HazardKind hazard, Vector3? obstacleNormal = null, bool force = false)
	{
		// Uses the same gate as Trip, so the trip's failure fallback is refused in the same
		// states.
		float cooldownComparand = hazard == TripHazard.HazardKind.SteepSlope ? _slopeTripCooldown : _tripCooldown;
		if (IsDead || IsSeated || IsSleeping || IsTripped ||
			(!force && (cooldownComparand > 0 || Medium == MovementMedium.Water || SubmersionDepth >= 0.4f)))
			return false;

		// The stagger is only ever lengthened here. The fumble sets a short cooldown, 0.4 s for
		// slopes and 0.75 s otherwise.
		_staggerTimer = Mathf.Max(_staggerTimer, 0.4f);
		_fumbleTimer = 0.4f;
		if (hazard == TripHazard.HazardKind.SteepSlope)
			_slopeTripCooldown = 0.4f;
		else
			_tripCooldown = 0.75f;

		if (obstacleNormal != null && obstacleNormal.Value.LengthSquared() > 0.01f)
		{
			Vector3 normal = obstacleNormal.Value.Normalized();
			// Removes the velocity component into the obstacle, leaving the part that slides along
			// its surface.
			Vector3 slideProj = Velocity - normal * Velocity.Dot(normal);

			if (hazard == TripHazard.HazardKind.SteepSlope)
			{
				// If sliding is nearly stopped, gravity projected onto the surface gives the
				// downhill direction.
				Vector3 downslope = slideProj.LengthSquared() > 0.01f
					? slideProj.Normalized()
					: (Vector3.Down - normal * Vector3.Down.Dot(normal)).Normalized();
				Vector3 awayDir = downslope;
				float speed = (float)Mathf.Max(2.8, Velocity.Length() * 0.95f);
				Velocity = awayDir * speed;
			}
			else
			{
				float speed = (float)Mathf.Max(2.5, Velocity.Length() * 0.65f);
				Velocity = slideProj.Normalized() * speed + Vector3.Up * 0.4f;
			}
		}
		else
		{
			// With no usable normal, horizontal speed is cut to 65% and 0.3 is added upward:
			// (4,-2,0) becomes (2.6,-1.7,0).
			Velocity = new Vector3(Velocity.X * 0.65f, Velocity.Y + 0.3f, Velocity.Z * 0.65f);
		}

		// Outside the scene tree, Position and a Dirt footstep stand in for GlobalPosition and the
		// surface query.
		Vector3 reportPos = IsInsideTree() ? GlobalPosition : Position;
		ImpactFX.Shake(reportPos, 0.14f, 10f);
		Sfx.Play(TripHazard.GetSoundForHazard(hazard, TripHazard.TripOutcome.Fumble), reportPos, 1f);
		Sfx.Play(Sfx.Footstep(IsInsideTree() ? SurfaceUnderfoot() : Surface.Dirt), reportPos, 2f);
		GD.Print($"[player] {Name} countered fall on {hazard}!");
		return true;
	}

	public bool Fumble(bool force = true) => Fumble(TripHazard.HazardKind.Stone, force: force);

	private void UpdateTripped(float dt)
	{
		if (_getUpTimer > 0.0f)
		{
			_getUpTimer -= dt;

			// Blend the ragdoll back into the animation over the last part of get-up.
			float blendTarget = Mathf.Clamp(_getUpTimer / GetUpDuration, 0.0f, 1.0f);
			// The weight falls from 1 toward 0 as the timer runs out; with a duration of 1 s and
			// 0.25 s left, the weight is 0.25.
			_ragdoll?.SetBlendWeight(blendTarget);

			if (_getUpTimer <= 0.0f)
			{
				FinishStandUp();
			}
			return;
		}

		_tripElapsed += dt;
		_tripTimer -= dt;

		var pelvisBody = _ragdoll?.PelvisBody;
		bool canRecover = false;
		if (_ragdoll != null)
		{
			// The controller follows the pelvis, or the ragdoll's centre of mass, at standing
			// height, so that stand-up starts where the body lies.
			Vector3 com = pelvisBody?.GlobalPosition ?? _ragdoll.GetCenterOfMass();
			GlobalPosition = new Vector3(com.X, StandingHeight(com), com.Z);

			float speed = _ragdoll.GetAverageLinearSpeed();
			// TripHazard decides recovery from the elapsed time, the fixed 1 s and 2 s arguments,
			// the sliding limit and the ragdoll's average speed.
			canRecover = TripHazard.ShouldAttemptRecovery(_tripElapsed, 1.0f, 2.0f, TripSlidingMaxDuration, speed);
		}
		else if (_tripTimer <= 0.0f)
		{
			canRecover = true;
		}

		if (canRecover)
			BeginStandUp();
	}

	/// <summary>
	/// Stand-up can put the capsule centre inside a vehicle. When a vehicle within 20 m
	/// encloses the hips and the stand point is either raised well above the hips or
	/// not clear of overlap, the player is moved to the vehicle's
	/// <see cref="Vehicles.Vehicle.WayOut">exit point</see>; otherwise the stand point
	/// is returned unchanged.</summary>
	private Vector3 ClearOfVehicles(Vector3 standPos, Vector3 hips)
	{
		var field = Vehicles.VehicleField.Current;
		if (field == null) return standPos;
		foreach (var v in field.Vehicles)
		{
			if (!v.IsInsideTree()) continue;
			Vector3 origin = v.GlobalPosition;
			// Compares squared distances, so 20 m is checked as 400 without a square root. The
			// first enclosing vehicle that qualifies decides the result.
			if (origin.DistanceSquaredTo(hips) > 20.0 * 20.0) continue;
			if (!v.Encloses(hips)) continue;
			// The stand point counts as planted when its overlap is under 0.006.
			bool planted = Overlap(standPos, out _) < 0.006f;

			if (standPos.Y - hips.Y > 0.6f || !planted)
			{
				Vector3 away = v.WayOut(hips);
				GD.Print($"[player] {Name} got up inside {v.Record.SpecId} at {standPos.Snapped(Vector3.One * 0.01f)}; stood beside it at {away.Snapped(Vector3.One * 0.01f)}");
				return away;
			}
		}
		return standPos;
	}

	private void BeginStandUp()
	{
		Vector3 hips = GlobalPosition;
		Vector3 standPos = hips;
		_standUpCarryVelocity = Vector3.Zero;
		var pelvisBody = _ragdoll?.PelvisBody;
		if (pelvisBody != null)
		{
			hips = pelvisBody.GlobalPosition;
			standPos = hips;
			Vector3 carryVelocity = pelvisBody.LinearVelocity;
			// Only a pelvis faster than 0.5 m/s carries over. At 6 m/s, 45% is 2.7, which is then
			// limited to 2.2 m/s.
			if (carryVelocity.LengthSquared() > 0.25f)
				_standUpCarryVelocity = (carryVelocity * 0.45f).LimitLength(2.2f);
		}
		standPos.Y = StandingHeight(standPos);
		standPos = ClearOfVehicles(standPos, hips);
		GlobalPosition = standPos;

		Velocity = Vector3.Zero;
		// The move to standPos is a teleport, so physics interpolation is reset to stop the model
		// from gliding there.
		ResetPhysicsInterpolation();

		if (_ragdoll != null)
		{
			// The pose is frozen before simulation stops, so the blend in UpdateTripped starts
			// from where the body lay.
			_ragdoll.FreezePose();
			_ragdoll.PhysicalBonesStopSimulation();
		}

		// Gives back the layer saved in Trip.
		CollisionLayer = _aliveCollisionLayer;

		var animTree = FindChild("AnimationTree", true, false) as AnimationTree;
		if (animTree != null) animTree.Active = true;

		var animator = GetNodeOrNull<PlayerAnimator>("Animator");
		animator?.PlayGetUp();

		_getUpTimer = GetUpDuration;
		_tripTimer = 0;
		Sfx.Play(Sfx.Footstep(SurfaceUnderfoot()), GlobalPosition, volumeDb: 1.5f);
	}

	private void FinishStandUp()
	{
		_getUpTimer = 0f;
		_tripTimer = 0f;
		_tripElapsed = 0f;
		// After a full trip, ordinary trips are blocked for 3 s but slope trips only for 0.2 s.
		_tripCooldown = 3.0f;
		_slopeTripCooldown = 0.2f;

		_staggerTimer = 0.25f;
		// The velocity carried from the pelvis in BeginStandUp is applied only now, once get-up
		// has finished.
		Velocity = _standUpCarryVelocity;
		_standUpCarryVelocity = Vector3.Zero;

		if (_ragdoll != null)
		{
			_ragdoll.Dismiss();
			_ragdoll = null;
		}

		if (_wasFirstPersonBeforeTrip)
		{
			SetFirstPersonVisuals(true);
			_wasFirstPersonBeforeTrip = false;
		}

		GD.Print($"[player] {Name} stood up naturally from trip.");
	}

	private void CheckObstacleCollisionsForTrip(Vector3 velocityBeforeMove)
	{
		if (!Simulated || IsDead || IsTripped || _tripCooldown > 0f || Medium != MovementMedium.Ground || SubmersionDepth >= 0.4f)
			return;

		// Only the horizontal speed from before the move counts; it must be at least 3.8 m/s.
		float horizSpeed = (float)new Vector2(velocityBeforeMove.X, velocityBeforeMove.Z).Length();
		if (horizSpeed < 3.8f) return;

		for (int i = 0, count = GetSlideCollisionCount(); i < count; i++)
		{
			var c = GetSlideCollision(i);
			Vector3 normal = c.GetNormal();

			if (normal.Y > 0.6f) continue; // Skip floors

			// The speed into the wall: running at 5 m/s straight into a wall with normal (-1,0,0)
			// gives 5, and a glancing hit gives less. Below 1.6, the contact is ignored.
			float worldPenetration = (float)-velocityBeforeMove.Dot(normal);
			if (worldPenetration < 1.6f) continue;

			var hazard = TripHazard.IdentifyObstacle(c.GetCollider() as CollisionObject3D);
			if (hazard == TripHazard.HazardKind.None) continue;

			// The first contact with a hazard that gives a trip or a fumble ends the scan.
			var outcome = TripHazard.EvaluateCollision(hazard, worldPenetration, horizSpeed);
			if (outcome == TripHazard.TripOutcome.Trip)
			{
				// At 6 m/s the tumble speed is max(3, 4.2) = 4.2 along the old velocity, plus 1.5
				// m/s downward.
				Vector3 tumbleVelocity = velocityBeforeMove.Normalized() * Mathf.Max(3.0f, horizSpeed * 0.7f) + Vector3.Down * 1.5f;
				Vector3 contactPoint = c.GetPosition();
				Trip(tumbleVelocity, contactPoint, hazard);
				return;
			}
			else if (outcome == TripHazard.TripOutcome.Fumble)
			{
				Fumble(hazard, obstacleNormal: normal);
				return;
			}
		}
	}

	private void CheckSlopeSlideForTrip(float dt)
	{
		if (!Simulated || IsDead || IsTripped || IsSeated || IsSleeping || IsOnChair || _parachuting || Medium == MovementMedium.Fly || Medium == MovementMedium.Water || SubmersionDepth >= 0.4f)
		{
			// Leaving these states clears the slide time completely, so a slide must build up
			// again from zero.
			_slopeSlideTimer = 0f;
			return;
		}

		if (IsOnFloor())
		{
			_slopeSlideTimer = 0f;
			return;
		}

		// Normals at or above this count as walkable, and 0.006 leaves a margin below the
		// floor limit.
		float terrainWallThreshold = Mathf.Cos(FloorMaxAngle) - 0.006f;
		bool steepContact = false;
		float bestSlope = 0f;
		Vector3 bestNormal = Vector3.Up;
		Vector3 bestDownslope = Vector3.Down;

		// Slope contacts count only while descending faster than 0.4 m/s.
		if (Velocity.Y < -0.4f)
		{
			for (int i = 0, count = GetSlideCollisionCount(); i < count; i++)
			{
				var contact = GetSlideCollision(i);
				if (contact.GetCollider() is Vehicles.Vehicle) continue;

				Vector3 normal = contact.GetNormal();
				float nY = (float)normal.Y;
				// Keeps normals too steep to walk on but not steeper than SlopeMinNormalY;
				// vehicles were skipped above.
				if (nY < SlopeMinNormalY || nY >= terrainWallThreshold) continue;

				Vector3 gravProj = Vector3.Down - normal * Vector3.Down.Dot(normal);
				if (gravProj.LengthSquared() < 0.0001f) continue;

				Vector3 downslope = gravProj.Normalized();
				float slopeHVel = (float)Velocity.Dot(downslope);

				// Among the contacts with at least 1.2 m/s of downhill velocity, the fastest one
				// is chosen.
				if (slopeHVel >= 1.2f && slopeHVel > bestSlope)
				{
					steepContact = true;
					bestSlope = slopeHVel;
					bestNormal = normal;
					bestDownslope = downslope;
				}
			}
		}

		if (!steepContact)
		{
			// Without a steep contact, slide time drains three times faster than it builds up.
			_slopeSlideTimer = Mathf.Max(0f, _slopeSlideTimer - dt * 3.0f);
			return;
		}

		_slopeSlideTimer += dt;

		// Slide time keeps building during the cooldown; only the evaluation waits.
		if (_slopeTripCooldown > 0f) return;

		var outcome = TripHazard.EvaluateSlopeSlide(_slopeSlideTimer, bestSlope, (float)bestNormal.Y);
		if (outcome == TripHazard.TripOutcome.Trip)
		{
			Vector3 slideProj = Velocity - bestNormal * Velocity.Dot(bestNormal);
			Vector3 slideDir = slideProj.LengthSquared() > 0.01f ? slideProj.Normalized() : bestDownslope;

			// The tumble speed is at least 3.5 m/s, or 105% of the speed along the slope.
			float speed = Mathf.Max(3.5f, (float)slideProj.Length() * 1.05f);
			Vector3 tumbleVelocity = slideDir * speed;

			// The impulse origin sits 1.15 m up and 0.25 m along the slide, so the body pitches
			// forward downhill.
			Vector3 contactPoint = GlobalPosition + Vector3.Up * 1.15f + slideDir * 0.25f;
			Trip(tumbleVelocity, contactPoint, TripHazard.HazardKind.SteepSlope);
		}
		else if (outcome == TripHazard.TripOutcome.Fumble)
		{
			Fumble(TripHazard.HazardKind.SteepSlope, obstacleNormal: bestNormal);
		}
	}

	private void ApplyLandingDamage(float fallSpeed, bool intoDeepWater = false)
	{
		if (!Simulated || IsDead || Medium == MovementMedium.Fly)
			return;

		Surface landingSurface = IsInsideTree() ? SurfaceUnderfoot() : Surface.Dirt;
		// When landing in deep water, the water depth is passed as 0.
		float damage = Combat.FallDamage.ForPlayer(fallSpeed, landingSurface, intoDeepWater, intoDeepWater ? 0f : WaterDepth);
		if (damage <= 0)
			return;

		Vector3 reportPos = IsInsideTree() ? GlobalPosition : Position;
		Vitals?.TakeFallDamage(damage, fallSpeed, reportPos);

		// Shake strength is damage/70, kept between 0.14 and 0.75; 35 damage gives 0.5.
		float strength = Mathf.Clamp(damage / 70f, 0.14f, 0.75f);
		ImpactFX.Shake(reportPos, strength, 16f);
		// Dust is a dry-land impact effect; water landings only shake.
		if (!intoDeepWater && IsInsideTree())
		{
			Color dustColor = landingSurface switch
			{
				Surface.Snow or Surface.Ice => new Color(0.88f, 0.91f, 0.95f, 1f),
				Surface.Sand => new Color(0.76f, 0.69f, 0.54f, 1f),
				Surface.Rock or Surface.Gravel => new Color(0.56f, 0.56f, 0.54f, 1f),
				_ => new Color(0.46f, 0.42f, 0.36f, 1f),
			};
			// The scaled arguments grow with damage within fixed limits. For 35 damage they are
			// 0.8, 8 and 2.25.
			ImpactFX.Dust(reportPos + Vector3.Up * 0.08f, Vector3.Up, dustColor,
				Mathf.Clamp(0.45f + damage * 0.01f, 0.45f, 1.15f),
				Mathf.Clamp(4 + (int)(damage * 0.12f), 4, 12),
				0.9f,
				Mathf.Clamp(1.2f + damage * 0.03f, 1.2f, 3.2f),
				-0.6f,
				0.55f);
		}

		GD.Print($"[player] {Name} hard landing ({fallSpeed:0.0} m/s{(intoDeepWater ? ", water" : "")}): {damage:0.0} dmg");
	}

	private void CheckLandingForTrip(float fallSpeed)
	{
		// The submersion limit here is 0.25, stricter than the 0.4 used by the other checks.
		if (!Simulated || IsDead || IsTripped || _tripCooldown > 0f || Medium == MovementMedium.Water || SubmersionDepth >= 0.25f )
			return;

		// Falls slower than this can neither trip nor fumble.
		if (fallSpeed < 8.5f) return;

		var outcome = TripHazard.EvaluateLanding(fallSpeed);
		if (outcome == TripHazard.TripOutcome.Trip)
		{
			// The tumble keeps half the horizontal velocity, with a fixed 1.5 m/s downward, and
			// the contact point is the player's own position.
			Vector3 tumbleVelocity = new Vector3(Velocity.X * 0.5f, -1.5f, Velocity.Z * 0.5f);
			Trip(tumbleVelocity, GlobalPosition, TripHazard.HazardKind.HighFall);
		}
		else if (outcome == TripHazard.TripOutcome.Fumble)
		{
			Fumble(TripHazard.HazardKind.HighFall);
		}
	}

	private void UpdateTripCooldown(float dt)
	{
		if (_fumbleTimer > 0)
		{
			_fumbleTimer = Mathf.Max(0, _fumbleTimer - dt);
		}

		// Both cooldowns are held while tripped and count down only afterwards, never below zero.
		// The fumble timer counts down in every state.
		if (!IsTripped && _tripCooldown > 0f)
		{
			_tripCooldown = Mathf.Max(0f, _tripCooldown - dt);
		}

		if (!IsTripped && _slopeTripCooldown > 0f)
		{
			_slopeTripCooldown = Mathf.Max(0f, _slopeTripCooldown - dt);
		}
	}
}
