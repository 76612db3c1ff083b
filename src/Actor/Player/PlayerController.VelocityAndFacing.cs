using System;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Actor.Player;

public partial class PlayerController : CharacterBody3D
{
	#region Movement helpers

	private void ApplySwim(ref Vector3 velocity, Vector3 wish, Basis cameraBasis, float dt)
	{
		IsSprinting =
			IsCrouching =
				IsJogging =
					IsWalking =
						false; // Stairs and bob are ground phenomena; a swimmer shows none.
		if (_vitals == null) _vitals = GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));

		// A missing vitals node does not forbid the swim sprint.
		IsSwimSprinting = Pressed("sprint") && wish.LengthSquared() > 0.01f && _vitals?.CanSprint != false;
		float speed = SwimSpeed * OwnSkillFactor("swim", "swimSpeed") * (IsSwimSprinting ? SwimSprintMultiplier : 1f);

		float dive = SwimDive((float)-MoveAxis().Y, (float)-cameraBasis.Z.Normalized().Y, IsSubmerged);
		// The horizontal share of the stroke shrinks as the dive steepens: a dive of 0.6 leaves
		// 0.8. The Max guards the root against rounding past 1.
		float alongSurface = Mathf.Sqrt(Mathf.Max(0f, 1f - (dive * dive)));

		var horizontal = new Vector3(velocity.X, 0, velocity.Z);
		horizontal = horizontal.MoveToward(WaterFlow + (wish * speed * alongSurface), SwimAcceleration * dt);
		velocity.X = horizontal.X;
		velocity.Z = horizontal.Z;

		// Vertical stroke from the jump and crouch keys.
		float stroke = 0f;
		if (Pressed("jump")) stroke += 1f;
		if (Pressed("crouch")) stroke -= 1f;

		// Holding the depth once up from it is just treading water, not a
		// dive: the model must not tip for it, or it pitches forward one
		// way only (the leap), never the other (re-surfacing).
		float lift = SubmersionDepth - FloatDepth;
		if (dive > 0f && lift <= 0.05f) dive = 0f;
		stroke = Mathf.Clamp(stroke + dive, -1f, 1f);
		IsSwimStrokingVertically = Mathf.Abs(stroke) > 0.001f;

		// What it would ride if it held by the surface and never strode off.
		float rideSlope = _water != null ? _water.SurfaceSlopeAt(GlobalPosition, horizontal) : 0f;
		rideSlope += OceanSurfaceRise(dt); // sea swell, where there is one; rivers have none

		// Diving latches on a downward stroke while submerged and holds after the stroke ends.
		// Only leaving submersion clears it.
		if (!IsSubmerged)
			_diving = false;
		else if (stroke < -0.001f)
			_diving = true;

		float target = IsSwimStrokingVertically
			               ? rideSlope + (stroke * SwimVerticalSpeed * (IsSwimSprinting ? SwimSprintMultiplier : 1f))
			               : SwimRiseTarget(lift, rideSlope, _diving, BuoyancyStiffness, SwimVerticalSpeed);
		velocity.Y = Mathf.MoveToward(velocity.Y, target, SwimAcceleration * dt);

		if (Simulated && _vitals != null)
		{
			// A sprint that also strokes vertically in place totals exactly 5, since the drain
			// added below cancels the one taken here.
			float cost = IsSwimSprinting ? SwimSprintStaminaDrain - _vitals.SwimStaminaDrain : 0f;
			var horizontalSpeed = horizontal - WaterFlow;
			if (IsSwimStrokingVertically && horizontalSpeed.LengthSquared() <= 9.0E-2f) cost += _vitals.SwimStaminaDrain;
			_vitals.ConsumeStamina(cost * OwnSkillFactor("swim", "swimStamina") * dt);
		}
	}

	private void ApplyWadeCurrent(ref Vector3 velocity, float dt)
	{
		if (!IsWading || WaterFlow.LengthSquared() < 0.0001f) return;

		float depthFactor = Mathf.Clamp(SubmersionDepth / WadeCurrentDepth, 0f, 1f);
		var push = WaterFlow * WadeCurrentFactor * depthFactor;
		var horizontal = new Vector3(velocity.X, 0, velocity.Z);
		var target = horizontal + push;
		// The target is rebuilt from the current velocity every frame, so the current keeps adding
		// up to SwimAcceleration * dt each frame rather than settling at a fixed speed.
		horizontal = horizontal.MoveToward(target, SwimAcceleration * dt);
		velocity.X = horizontal.X;
		velocity.Z = horizontal.Z;
	}

	internal void UpdateTimers(float dt, bool grounded)
	{
		_pickupSlowdownTimer = Mathf.Max(0f, _pickupSlowdownTimer - dt);
		// Coyote time refills on every grounded frame and only counts down in the air.
		_coyoteTimer = grounded ? CoyoteTime : Mathf.Max(0f, _coyoteTimer - dt);

		_jumpDoubleTapTimer = Mathf.Max(0f, _jumpDoubleTapTimer - dt);
		bool jetpack = FlyPermittedHere;
		if (Medium == MovementMedium.Fly && !jetpack)
			// Losing the jetpack mid-air is still a jump already off; a second
			// one must stay blocked until there is ground to leave from.
			Medium = AfterDoubleJump(Medium, grounded, false);

		if (JustPressed("jump"))
		{
			// A second press within 0.3 s is a double tap. It clears the jump buffer so the same
			// press does not also start a normal jump.
			if (_jumpDoubleTapTimer > 0f)
			{
				Medium = AfterDoubleJump(Medium, grounded, jetpack);
				_jumpDoubleTapTimer = 0f;
				_jumpBufferTimer = 0f;
			}
			else
			{
				_jumpDoubleTapTimer = DoubleTapThreshold;
				_jumpBufferTimer = JumpBufferTime;
			}
		}
		else
		{
			// The buffer decays only on frames without a fresh press.
			_jumpBufferTimer = Mathf.Max(0f, _jumpBufferTimer - dt);
		}
	}

	private Vector3 ReadWishDirection(Basis cameraBasis)
	{
		Vector2 move = MoveAxis();
		if (move.LengthSquared() < 0.0001f) return Vector3.Zero;

		if (EightWaySnap)
			move = Vector2.FromAngle(Mathf.Round(move.Angle() / (Mathf.Pi * 0.25f)) * (Mathf.Pi * 0.25f)) * Mathf.Min(move.Length(), 1f);
		else if (move.LengthSquared() > 1.0f)
			move = move.Normalized();

		Vector3 right = Flatten(cameraBasis.X);
		Vector3 forward = Flatten(-cameraBasis.Z);
		// When the camera looks straight down, its flattened forward vanishes; the flattened up
		// vector then points the way the view faces.
		if (forward.LengthSquared() < 0.0001f) forward = Flatten(cameraBasis.Y);

		// Forward input arrives as negative Y from the input vector, hence the sign flip.
		Vector3 wish = (right * move.X) + (forward * -move.Y);
		return wish.LimitLength(1f);
	}

	private static Vector3 Flatten(Vector3 v)
	{
		v.Y = 0;
		return v.LengthSquared() > 0.0001f ? v.Normalized() : Vector3.Zero;
	}

	private Basis GetCameraBasis()
	{
		var camera = GetViewport()?.GetCamera3D();
		if (camera != null) return camera.GlobalTransform.Basis;
		return IsInsideTree() ? GlobalTransform.Basis : Basis.Identity;
	}

	#endregion

	internal float ResolveTargetSpeed(Vector3 wish)
	{
		// Resolve state locally so speed queries outside the tree see correct pacing.
		if (_vitals == null)
			_vitals = GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
		bool canSprint = _vitals?.CanSprint ?? true;

		// Stamina can rule out the jog just like it rules out the sprint.
		bool canJog = _vitals?.CanJog ?? true;

		// Load leads the pace.
		if (_inventory == null) _inventory = GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
		bool overloaded = false, hugeLoad = false;
		float loadFactor = 1f;
		// The limit test keeps a zero or near-zero carry limit out of the division.
		if (_inventory != null && _inventory.CarryLimit > 0.001f && _inventory.TotalWeight > _inventory.CarryLimit)
		{
			overloaded = true;
			float over = (_inventory.TotalWeight - _inventory.CarryLimit) / _inventory.CarryLimit;
			float factor = OwnSkillFactor("conditioning", "loadPenalty");
			// Speed falls off with the share over the limit. At weight 60, limit 40 and skill
			// factor 1: over = 0.5, giving 1 / 1.375 ≈ 0.73. It never drops below 20% of full
			// pace.
			loadFactor = Mathf.Clamp(1f / (1f + (over * 0.75f * factor)), 0.20f, 1f);
			// Past 125% of the limit, jogging is ruled out too; at limit 40 that means above 50.
			hugeLoad = _inventory.TotalWeight > _inventory.CarryLimit * 1.25f;
		}

		LoadFactor = loadFactor;

		bool moving = wish.LengthSquared() > 0.0001f;

		// Attacking roots the feet and creeps in place: the swing is all.
		if (IsAttacking)
			return moving ? WalkSpeed * 0.35f * loadFactor : 0f;

		// Charging holds ground and creeps only while a direction is held.
		if (IsCharging)
		{
			IsSprinting = false;
			IsJogging = false;
			IsWalking = moving;
			return moving ? WalkSpeed * ChargeMoveFactor * loadFactor : 0f;
		}

		IsCrouching = Pressed("crouch");
		// Precedence is crouch, then sprint, then walk, then jog. While moving exactly one of the
		// last three is set unless crouching, and none is set when standing still.
		IsSprinting = !IsCrouching && !overloaded && canSprint && Pressed("sprint") && moving;
		bool cannotJog = !canJog || hugeLoad;
		// A stick tilted under 0.9 walks even without the walk key.
		bool walkOnly = Pressed("walk") || wish.Length() < 0.9f;
		IsWalking = !IsCrouching && !IsSprinting && moving && (cannotJog || walkOnly);
		IsJogging = !IsCrouching && !IsSprinting && !IsWalking && moving;

		// A raised gun rules out sprinting.
		if (GunRaised && IsSprinting)
		{
			IsSprinting = false;
			// Dropping the sprint falls back to a jog, unless a walk was already chosen.
			IsJogging = moving && !IsWalking;
		}

		if (IsAiming || DrawShare > 0f)
		{
			// Bracing holds the arm steady at a walk: no jogging while aiming down sights.
			if (IsJogging)
			{
				IsJogging = false;
				IsWalking = true;
			}
		}

		if (_pickupSlowdownTimer > 0f && moving)
		{
			IsSprinting = false;
			IsJogging = false;
			IsWalking = true;
		}

		float targetSpeed = IsCrouching
			                    ? CrouchSpeed * OwnSkillFactor("sneaking", "crouchSpeed")
			                    : IsSprinting
				                    ? SprintSpeed * OwnSkillFactor("run", "sprintSpeed")
				                    : IsWalking
					                    ? WalkSpeed
					                    : RunSpeed;

		// The pickup cap is applied before the load, pain, stamina, footing and wading
		// multipliers, so those can still push the speed below it.
		if (_pickupSlowdownTimer > 0f && moving)
			targetSpeed = Mathf.Min(targetSpeed, PickupSlowdownSpeed);

		// On stairs a jog is blended down toward the stair pace.
		if (!IsSprinting && targetSpeed > StairJogSpeed)
			targetSpeed = Mathf.Lerp(targetSpeed, StairJogSpeed, _stairBlend);

		targetSpeed *= loadFactor;
		targetSpeed *= _vitals?.PainSpeedFactor ?? 1f;
		targetSpeed *= _vitals?.StaminaPace ?? 1f;

		targetSpeed *= Pace.Speed;

		if (IsWading) targetSpeed *= WadeSpeedFactor;
		return targetSpeed;
	}

	/// <summary>Picking something up briefly slows a moving player to a walk.</summary>
	public void NotifyPickup()
	{
		if (IsDead || IsSeated || IsSleeping || IsSittingDown || Medium != MovementMedium.Ground)
			return;

		var horizontal = new Vector2(Velocity.X, Velocity.Z);
		float recentPlanarSpeed = (float)horizontal.Length();
		// The slowdown only starts if the player is moving faster than a walk (with a 5% margin)
		// or is already slowed. A pickup during an active slowdown restarts the full duration.
		if (_pickupSlowdownTimer <= 0f && !IsSprinting && !IsJogging && recentPlanarSpeed <= WalkSpeed * 1.05f && !(PlanarSpeed > WalkSpeed * 1.05f))
			return;

		_pickupSlowdownTimer = PickupSlowdownDuration;
	}

	/// <summary>Same as <see cref="NotifyPickup"/>.</summary>
	public void TriggerPickupSlowdown() => NotifyPickup();

	public FootPace Pace => new FootPace(Footing.FootSpeed, Footing.FootStamina) * FootingTable.Footwear(FootWear, Footing.Kind);

	/// <summary>Re-reads the ground surface and worn footwear (throttled).</summary>
	public void RefreshFootingNow() => RefreshFooting();
	private void RefreshFooting()
	{
		ulong now = Time.GetTicksMsec();
		var position = GlobalPosition;
		// Skips the re-read only while both hold: under 250 ms since the last one and under 1 m
		// moved.
		if (now - _footingMsec < 250 && _footingProbe.DistanceSquaredTo(position) < 1.0) return;

		_footingMsec = now;
		_footingProbe = position;

		Footing = GroundSurface.At(position, true);
		// The worn footwear from the feet slot.
		_inventory ??= GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
		if (_inventory != null)
		{
			var shoes = _inventory.Equipment[EquipmentLayout.IndexOf(EquipSlot.Feet)];
			// An empty feet slot means no footwear, given as an empty string.
			FootWear = shoes is { IsEmpty: false } ? ItemDatabase.Get(shoes.ItemId).Wear : string.Empty;
		}
	}
private void ApplyHorizontal(ref Vector3 velocity, Vector3 wish, float targetSpeed, bool grounded, float dt)
	{
		var current = new Vector3(velocity.X, 0, velocity.Z);

		// Directional speed: a flat cap lets you sprint sideways in circles, which
		// is the movement version of cheese. Strafing and backing are capped on
		// the *body*, so turning the camera around never breaks the rule.
		// The cap is the *mode's* limit, so a crouch or a walk stays slow sideways.
		var desired = ClampDirectional(wish * targetSpeed, targetSpeed);

		bool moving = wish.LengthSquared() > 0.0001f;
		float acceleration = moving ? Acceleration : Deceleration;

		if (!grounded)
		{
			// Less control in the air keeps the trajectory honest.
			acceleration *= AirControl;
		}
		else
		{
			// Footing: the ground's grip scales the acceleration.
			RefreshFooting();
			acceleration *= Footing.FootGrip;
		}

		// A staggered body has little control over its own push.
		if (_staggerTimer > 0f) acceleration *= 0.12f;

		current = current.MoveToward(desired, acceleration * dt);
		velocity.X = current.X;
		velocity.Z = current.Z;
	}

	/// <summary>
	/// Caps a world-space move direction at <paramref name="forwardLimit"/> along
	/// the body's nose, MaxStrafeSpeed either way, and MaxBackwardSpeed behind.
	/// </summary>
	private Vector3 ClampDirectional(Vector3 target, float forwardLimit)
	{
		if (target.LengthSquared() < 0.0001f) return target;

		// into the body's frame, limited there, and back out — so the cap
		// turns with the body and the velocity stays horizontal.
		var local = target.Rotated(Vector3.Up, -_modelYaw);
		float forward = (float)-local.Z;
		float strafe = (float)local.X;

		forward = Mathf.Clamp(forward, -MaxBackwardSpeed, forwardLimit);
		strafe = Mathf.Clamp(strafe, -MaxStrafeSpeed, MaxStrafeSpeed);

		return new Vector3(strafe, 0, -forward).Rotated(Vector3.Up, _modelYaw);
	}

	private void ApplyVertical(ref Vector3 velocity, bool grounded, float dt)
	{
		if (!grounded)
		{
			if (SubmersionDepth > 0f)
			{
				// Water resistance: gravity weakens with depth and the sink speed is capped.
				float drag = Mathf.Clamp(SubmersionDepth / Mathf.Max(SwimDepth, 0.1f), 0f, 1f);
				velocity.Y -= _gravity * (1f - (0.65f * drag)) * dt;
				if (velocity.Y < -3.5)
					velocity.Y = Mathf.MoveToward(
						velocity.Y,
						-3.5f,
						SwimAcceleration * drag * dt);
			}
			else
			{
				velocity.Y -= _gravity * dt;
			}
		}
		else if (velocity.Y < 0)
		{
			// Small stick-to-ground force; keeps is_on_floor() stable.
			velocity.Y = -0.1f;
		}

		if (_takeoffTimer > 0f)
		{
			_takeoffTimer -= dt;
			if (_takeoffTimer <= 0f)
			{
				_takeoffTimer = 0f;
				// v = √(2·g·h): gravity 9.8 and height 1.2 give about 4.85 m/s.
				velocity.Y = Mathf.Sqrt(2f * _gravity * JumpHeight * OwnSkillFactor("jumping", "jumpHeight"));
				JumpedThisFrame = true;
				Jumps++;
			}
		}
		else if (!IsAttacking && !IsCharging && _jumpBufferTimer > 0f && _coyoteTimer > 0f)
		{
			// One press, one jump: spend both the buffer and the coyote window.
			_jumpBufferTimer = 0f;
			_coyoteTimer = 0f;
			// No anticipation means the takeoff applies instantly.
			_takeoffTimer = Mathf.Max(JumpAnticipation, 0.0001f);
		}
	}

	private void UpdateLandingPrediction()
	{
		float falling = (float)-Velocity.Y;
		if (Medium != MovementMedium.Air || falling <= 0)
		{
			TimeToLand = float.PositiveInfinity;
			return;
		}

		// Count the fall already covered this step: without it the landing
		// time reads one frame late, so a buffered jump preloads the
		// anticipation at that boundary step instead of on the way down.
		float over = falling * 1f + 0.5f * _gravity;
		var probeFrom = GlobalPosition + new Vector3(0f, 0.1f, 0f);
		var hit = Rays.Cast(
			GetWorld3D().DirectSpaceState, probeFrom, probeFrom + new Vector3(0, -over, 0), CollisionMask, GetRid());
		if (!hit.Collided) // cannot land on a floor we cannot see
		{
			TimeToLand = float.PositiveInfinity;
			return;
		}

		float gap = Mathf.Max(0f, (float)(GlobalPosition.Y - hit.Position.Y));
		// Solves gap = v·t + ½·g·t² for t. Falling 2 m/s, gravity 10, gap 1.2 m: (√(4 + 24) − 2) /
		// 10 ≈ 0.33 s.
		TimeToLand = (Mathf.Sqrt(falling * falling + 2f * _gravity * gap) - falling) / _gravity;
	}

	private void UpdateFacing(Basis cameraBasis, Vector3 wish, float dt)
	{
		if (_model == null) return;

		// Exponential approach at a rate of 14/s. The target is cleared right after, so the lead
		// decays unless the standing look-chase sets it again later this frame. That new target is
		// only used on the next frame.
		TorsoLead = Mathf.Lerp(TorsoLead, _torsoLeadTarget, 1f - Mathf.Exp(-dt * 14f));
		_torsoLeadTarget = 0f;

		if (_isFirstPersonVisuals || (IsAiming && HoldingFirearm))
		{
			CancelLookTurn();
			// Snap instantly to camera facing in first person or while holding active sights.
			float targetYaw = (float)Mathf.Atan2(cameraBasis.Z.X, cameraBasis.Z.Z);
			_modelYaw = targetYaw;
			var rot = _model.Rotation;
			rot.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
			_model.Rotation = rot;
			return;
		}

		if (IsAttacking || IsCharging || GunRaised || Mathf.Abs(Lean) > 0.01f)
		{
			CancelLookTurn();
			float targetYaw = (float)Mathf.Atan2(cameraBasis.Z.X, cameraBasis.Z.Z);
			float maxStep = Mathf.DegToRad(TurnSpeed * 1.5f) * dt; // faster turn
			_modelYaw = RotateToward(_modelYaw, targetYaw, maxStep);
			var rot = _model.Rotation;
			rot.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
			_model.Rotation = rot;
			return;
		}

		float target;
		if (Facing is FacingMode.Strafe)
		{
			target = (float)Mathf.Atan2(cameraBasis.Z.X, cameraBasis.Z.Z);
		}
		else if (wish.LengthSquared() > 0.0001f)
		{
			target = (float)Mathf.Atan2(-wish.X, -wish.Z);
		}
		else
		{
			ChaseLookWhileStanding(cameraBasis, dt);
			return;
		}

		CancelLookTurn();
		// Full turn speed up to 2 m/s and 45% from 6 m/s on; at 4 m/s it is 72.5%.
		float maxStepDefault = Mathf.DegToRad(TurnSpeed) * RunTurnShare(PlanarSpeed) * dt;
		_modelYaw = RotateToward(_modelYaw, target, maxStepDefault);
		var referenceRot = _model.Rotation;
		referenceRot.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
		_model.Rotation = referenceRot;
	}

	/// <summary>
	/// Share of the turn speed kept at a planar speed: a run turns slower than a walk.
	/// </summary>
	internal static float RunTurnShare(float planarSpeed)
		=> Mathf.Lerp(1f, 0.45f, Mathf.SmoothStep(2f, 6f, planarSpeed));

	/// <summary>How far the torso has lagged the feet since the feet last turned, rad.</summary>
	public float TorsoLead { get; private set; }

	/// <summary>The torso lead target for a gap, by share, capped both ways.</summary>
	internal static float TorsoLeadFor(float gap, bool turning, float share, float max)
		=> turning ? Mathf.Clamp(gap * share, -max, max) : 0f;

	private void CancelLookTurn()
	{
		_lookChaseTimer = 0f;
		_lookTurnActive = false;
		_lookTurnSpeed = 0f;
		// The predictor's memory of the look, too: a speed left over from
		// before must not become the first measurement of the next turn.
		_lookViewTracked = false;
		_lookViewRate = 0f;
	}

	/// <summary>
	/// One frame of the look-turn's speed and distance: the velocity that
	/// can still stop inside the distance left, floored so a small remainder
	/// still lands, raised toward, capped at, and lowered to. Returns what
	/// the turn advances this frame.
	/// </summary>
	internal static float TurnStep(
		float remaining, ref float speed, float dt, float maxSpeed, float accel, float brake)
	{
		float floor = Mathf.DegToRad(10f);
		// The fastest speed that can still brake to a stop within what is left. With a brake of
		// 360°/s² and 20° left, that is √(2·360·20) ≈ 120°/s, never under 10°/s.
		float target = Mathf.Min(maxSpeed, Mathf.Max(Mathf.Sqrt(2f * brake * remaining), floor));
		speed = speed < target
			? Mathf.Min(target, speed + (accel * dt))
			: Mathf.Max(target, speed - (brake * dt));
		// Capping at the remaining distance means one step never carries past the target.
		return Mathf.Min(speed * dt, remaining);
	}

	/// <summary>
	/// The rate the look is carrying toward, pointed along `gap` (so it can
	/// never lead the turn backward), scaled in between ten and forty degrees
	/// a second of seen turning, and capped at twenty degrees.
	/// </summary>
	internal static float TurnLead(float viewRate, float gap, float seconds)
	{
		// No lead below 10°/s of seen turning, full lead above 40°/s.
		float confident = Mathf.SmoothStep(Mathf.DegToRad(10f), Mathf.DegToRad(40f), Mathf.Abs(viewRate));
		float rate = Mathf.Clamp(viewRate * seconds, -Mathf.DegToRad(20f), Mathf.DegToRad(20f)) * confident;
		// A lead pointing against the gap would drive the feet away from the view, so it is
		// dropped.
		return Mathf.Sign(rate) == Mathf.Sign(gap) ? rate : 0f;
	}

	private void ChaseLookWhileStanding(Basis cameraBasis, float dt)
	{
		float camYaw = (float)Mathf.Atan2(cameraBasis.Z.X, cameraBasis.Z.Z);
		float gap = (float)Mathf.Wrap(camYaw - _modelYaw, -Mathf.Pi, Mathf.Pi);
		float gapAmount = Mathf.Abs(gap);
		float hardLimit = Mathf.DegToRad(LookChaseHardLimit);

		// Measured every frame, turning or not — a predictor that only
		// watched the look while a turn was in progress would never see
		// the glance that starts one — and smoothed, because the input
		// moves no smoother than a hand does.
		if (_lookViewTracked && dt > 0.0001f)
		{
			var seen = (float)(Mathf.Wrap(camYaw - _lookViewYaw, -Mathf.Pi, Mathf.Pi) / dt);
			_lookViewRate = Mathf.Lerp(_lookViewRate, seen, 1f - Mathf.Exp(-dt * 25f)); // ~40ms lag
		}
		_lookViewYaw = camYaw;
		_lookViewTracked = true;

		// A quick look away is not a reason to turn; a sustained one is.
		if (!_lookTurnActive)
		{
			if (gapAmount > Mathf.DegToRad(LookChaseDeadzone))
				_lookChaseTimer += dt;
			else
				_lookChaseTimer = 0f;

			bool pastHardLimit = gapAmount > Mathf.DegToRad(LookChaseFollow);
			if (pastHardLimit || _lookChaseTimer >= LookChaseDelay)
			{
				_lookTurnActive = true;
				_lookChaseTimer = 0f;
			}
		}

		if (!_lookTurnActive) return;

		// The torso turns first; the feet follow.
		_torsoLeadTarget = TorsoLeadFor(gap, true, TorsoLeadShare, Mathf.DegToRad(TorsoLeadMax));

		// Aim past the eye by what it was just seen to turn, so the feet
		// arrive rather than lag.
		float lead = TurnLead(_lookViewRate, gap, LookChaseLead);
		float effectiveTarget = camYaw + lead;
		float remainingNow = (float)Mathf.Abs(Mathf.Wrap(effectiveTarget - _modelYaw, -Mathf.Pi, Mathf.Pi));
		if (remainingNow < Mathf.DegToRad(0.25f) && Mathf.Abs(_lookViewRate) < Mathf.DegToRad(10f))
		{
			_modelYaw = camYaw; // landed; nothing to turn, and a rest leads nothing
			_lookTurnActive = false;
			_lookTurnSpeed = 0f;
			var landedRot = _model.Rotation;
			landedRot.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
			_model.Rotation = landedRot;
			return;
		}

		float step = TurnStep(
			remainingNow,
			ref _lookTurnSpeed,
			dt,
			Mathf.DegToRad(LookChaseSpeed),
			Mathf.DegToRad(LookChaseAccel),
			Mathf.DegToRad(LookChaseBrake));

		// Never let the body fall further behind the view than the hard limit.
		float toDeadzone = gapAmount - hardLimit;
		// If the gap exceeds the hard limit by more than this frame's step, the step closes that
		// excess at once. The speed is raised to match so the next frame does not brake from a
		// stale value.
		if (toDeadzone > step)
		{
			step = toDeadzone;
			_lookTurnSpeed = Mathf.Max(_lookTurnSpeed, step / dt);
		}

		float turned = RotateToward(_modelYaw, effectiveTarget, step);
		// If the camera ends up on the other side of the turned yaw, the step overshot the view,
		// so the yaw snaps onto it and the turn speed is reset.
		if (gapAmount > 0.0001f
			&& Mathf.Sign(Mathf.Wrap(camYaw - turned, -Mathf.Pi, Mathf.Pi)) != Mathf.Sign(gap))
		{
			turned = camYaw; // the step reached the view and nowhere past it
			_lookTurnSpeed = 0f;
		}
		_modelYaw = turned;

		var modelRot = _model.Rotation;
		modelRot.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
		_model.Rotation = modelRot;
	}

	#region Hit simulation

	/// <summary>
	/// The impact point of a ray along the camera's view, or the end of the
	/// ray at <paramref name="maxDistance"/> if nothing is hit.
	/// </summary>
	public Vector3 GetAimPoint(float maxDistance = 500f, uint collisionMask = 1u)
	{
		var camera = GetViewport()?.GetCamera3D();
		// Without a camera, the point lies maxDistance along the body's forward (−Z).
		if (camera == null) return GlobalPosition - (GlobalTransform.Basis.Z * maxDistance);

		var from = camera.GlobalPosition;
		var direction = -camera.GlobalTransform.Basis.Z;
		var to = from + (direction * maxDistance);
		var space = GetWorld3D()?.DirectSpaceState;
		if (space == null) return to;

		// The player's own body is excluded so the ray cannot hit it.
		var hit = Rays.Cast(space, from, to, collisionMask, GetRid());
		return hit.Collided ? hit.Position : to;
	}

	#endregion

	/// <summary>
	/// Steps an angle toward a target by at most <paramref name="maxStep"/> radians,
	/// taking the short way around the circle.
	/// </summary>
	private static float RotateToward(float from, float to, float maxStep)
	{
		// Wrapping takes the short way round: going from 170° to −170° steps +20°, not −340°. The
		// result itself is not wrapped.
		float difference = (float)Mathf.Wrap(to - from, -Mathf.Pi, Mathf.Pi);
		return from + Mathf.Clamp(difference, -maxStep, maxStep);
	}

	private bool Pressed(string action) => InputEnabled && Input.IsActionPressed(Interned.Name(action));

	private bool JustPressed(string action) => InputEnabled && Input.IsActionJustPressed(Interned.Name(action));

	private Vector2 MoveAxis() => !InputEnabled ? Vector2.Zero
		: Input.GetVector(Interned.Name("move_left"), Interned.Name("move_right"), Interned.Name("move_forward"), Interned.Name("move_back"));

	/// <summary>
	/// Turn the *avatar* without moving the body, resolving the model node
	/// if it has not been found yet.
	/// </summary>
	public void SetFacing(float modelYaw)
	{
		_modelYaw = modelYaw;
		_model ??= GetNodeOrNull<Node3D>(ModelPath);
		if (_model == null) return;
		var rot = _model.Rotation;
		rot.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
		_model.Rotation = rot;
	}

	/// <summary>
	/// Drive a remote player's body from authoritative network state.
	/// Position, velocity and the mode flags are taken verbatim; only the
	/// owner's own body simulates.
	/// </summary>
	public void ApplyNetworkState(
		Vector3 position, float modelYaw, float viewYaw, Vector3 velocity, MovementMedium medium, bool grounded,
		bool sprinting = false, bool crouching = false, bool wading = false)
	{
		// Seat, bed and chair states return before the network position is written, so the seat,
		// bed or chair decides the body's position.
		if (IsSeated)
		{
			// A seated player's position follows the seat, but the view is
			// still theirs — take it from the network state.
			var seatedView = new Vector3((float)-Mathf.Sin(viewYaw), 0, (float)-Mathf.Cos(viewYaw));
			seatedView = seatedView.Rotated(new Vector3((float)Mathf.Cos(viewYaw), 0, (float)-Mathf.Sin(viewYaw)), AimPitch);
			ViewDirection = seatedView.Normalized();

			PublishAnimationState();
			StepRemoteFirearm((float)GetPhysicsProcessDeltaTime());
			return;
		}

		if (IsSleeping)
		{
			// A sleeper's body follows the bed.
			PinToBed();
			PublishAnimationState();
			return;
		}

		if (IsOnChair)
		{
			PinToChair();
			var chairView = new Vector3((float)-Mathf.Sin(viewYaw), 0, (float)-Mathf.Cos(viewYaw));
			chairView = chairView.Rotated(new Vector3((float)Mathf.Cos(viewYaw), 0, (float)-Mathf.Sin(viewYaw)), AimPitch);
			ViewDirection = chairView.Normalized();

			PublishAnimationState();
			return;
		}

		GlobalPosition = position;
		Velocity = velocity;
		Medium = medium;
		IsSprinting = sprinting;
		IsCrouching = crouching;
		IsWading = wading;
		// Walk vs jog from the planar speed, split midway between the walk
		// and run speeds.
		var planar = new Vector3(velocity.X, 0, velocity.Z);
		float planarLength = (float)planar.Length();
		// Walk and jog are split midway between the two speeds: with walk 2 and run 5 the split is
		// 3.5 m/s.
		IsWalking = !crouching && !sprinting && planarLength > 0.01f && planarLength < (RunSpeed + WalkSpeed) * 0.5f;
		IsJogging = !crouching && !sprinting && planarLength >= (RunSpeed + WalkSpeed) * 0.5f;
		// This reads the previous tick's grounded state, so it must run before _wasGrounded is
		// updated below.
		JumpedThisFrame = medium == MovementMedium.Air && _wasGrounded;

		// The takeoff happens on the owner's machine; here its first
		// airborne tick is recorded, and a vertical kick is its visible part.
		bool airborne = medium == MovementMedium.Air;
		// A jump counts once per airborne span and only with an upward kick above 1 m/s, so
		// stepping off a ledge is not counted.
		if (airborne && !_proxyAirborne && velocity.Y > 1.0f) Jumps++;
		_proxyAirborne = airborne;
		// Landings are noticed where the floor is decided: here.
		LandedThisFrame = grounded && !_wasGrounded && medium != MovementMedium.Water;
		_wasGrounded = grounded;

		// No landing prediction for a remote.
		TimeToLand = float.PositiveInfinity;

		_modelYaw = modelYaw;
		if (_model != null)
		{
			var rot = _model.Rotation;
			rot.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
			_model.Rotation = rot;
		}

		// The head direction from the view yaw and aim pitch.
		var viewVec = new Vector3((float)-Mathf.Sin(viewYaw), 0, (float)-Mathf.Cos(viewYaw));
		viewVec = viewVec.Rotated(new Vector3((float)Mathf.Cos(viewYaw), 0, (float)-Mathf.Sin(viewYaw)), AimPitch);
		ViewDirection = viewVec.Normalized();

		PublishAnimationState();

		float remoteDelta = (float)GetPhysicsProcessDeltaTime();

		// The owner's controller does all of this for itself; here a proxy
		// only listens — a swing and its aim must be heard and seen.
		UpdateAttack(remoteDelta);
		StepRemoteFirearm(remoteDelta);

		// The recorded fall speed, not only this frame's velocity, so a
		// landing still registers the fall that preceded it.
		float remoteFall = Mathf.Max(_proxyFallSpeed, -velocity.Y);
		UpdateFootsteps(remoteDelta, grounded, remoteFall);
		// The fall speed is kept at its largest while airborne and cleared only once the footsteps
		// have used it on landing.
		_proxyFallSpeed = grounded ? 0f : remoteFall;

		UpdateWaterFX(remoteDelta);
		UpdateFoliageFX(remoteDelta);
	}

	/// <summary>Publishes planar speed, locomotion blend and body turn rate for animation.</summary>
	private void PublishAnimationState()
	{
		var planar = new Vector3(Velocity.X, 0, Velocity.Z);
		PlanarSpeed = (float)planar.Length();
		var moving =
			Medium == MovementMedium.Water ? planar - WaterFlow : planar;
		var local = moving.Rotated(Vector3.Up, -_modelYaw); // into the body's frame
		LocomotionBlend = new Vector2(local.X, -local.Z);
		TrackBodyTurn((float)GetPhysicsProcessDeltaTime());
	}

	/// <summary>
	/// How fast the body is turning on its own, signed, rad/s. Smoothed at
	/// two rates, fast onto a turn and slow off it.
	/// </summary>
	public float TurnRate { get; private set; }

	private void TrackBodyTurn(float dt)
	{
		// The first sample, or a zero step, only records the yaw.
		if (!_turnTracked || dt <= 0.0001f)
		{
			_turnTrackedYaw = _modelYaw;
			_turnTracked = true;
			return;
		}

		// Signed and wrapped, so a turn across the seam is not read as a spin.
		float measured = (float)(Mathf.Wrap(_modelYaw - _turnTrackedYaw, -Mathf.Pi, Mathf.Pi) / dt);
		_turnTrackedYaw = _modelYaw;

		// The rate follows at 20/s when the turn is speeding up and at 8/s when it eases off.
		float rate = 1f - Mathf.Exp(-dt * (Mathf.Abs(measured) > Mathf.Abs(TurnRate) ? 20f : 8f));
		TurnRate = Mathf.Lerp(TurnRate, measured, rate);
	}

	/// <summary>
	/// Weapon socket on a skinned model: the right hand bone carries the
	/// weapon along the model's own motions. A model without a right hand
	/// bone gets no socket.
	/// </summary>
	public void SetupWeaponSocket()
	{
		// Once the socket exists, further calls do nothing.
		if (_socketOffset != null || _model == null) return;

		// The search is recursive and includes nodes without an owner; GeneralSkeleton is tried
		// first.
		_skeleton = _model.FindChild("GeneralSkeleton", true, false) as Skeleton3D
		            ?? _model.FindChild("Skeleton3D", true, false) as Skeleton3D;
		if (_skeleton == null) return;

		// Footsteps and the wrist link are bound even on a model that then gets no weapon socket.
		_footstepDetector.Bind(_skeleton);
		WristLink.Attach(_skeleton, this);
		if (_skeleton.FindBone("RightHand") < 0) return;

		_weaponAttachment = new BoneAttachment3D { Name = "WeaponAttachment", BoneName = "RightHand" };
		_skeleton.AddChild(_weaponAttachment);
		_socketOffset = new Node3D { Name = "SocketOffset" };
		_weaponAttachment.AddChild(_socketOffset);
		ApplySocketTransform();
	}
}
