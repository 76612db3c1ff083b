using System;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Vitals;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Actor.Player;

public partial class PlayerController : CharacterBody3D
	{

	/// <summary>Bank + pitch lean for the chute harness.</summary>
	public static Transform3D ComputeHarnessBodyLocal(float yaw, float bankRad, float pitchRad, float modelYawOffsetDeg)
	{
		// These 0.85 and 0.70 factors are repeated where UpdateParachuteVisual passes the body
		// lean to the visual; change them in all places together.
		float bankMag = bankRad * 0.85f;
		float pitchMag = pitchRad * 0.70f;
		var lean = new Basis(Vector3.Up, yaw)
			* new Basis(Vector3.Forward, bankMag)
			* new Basis(Vector3.Right, pitchMag);
		var withModel = lean * new Basis(Vector3.Up, Mathf.DegToRad(modelYawOffsetDeg));
		var pivot = new Vector3(0f, 1.44f, 0f);
		// The origin offset keeps the pivot 1.44 above the feet fixed while the body leans about
		// it. With no bank or pitch, lean is a pure yaw, which leaves the on-axis pivot where it
		// was, so the origin is zero. The model yaw offset also turns about Up, so it cannot move
		// the pivot and is left out here.
		var origin = pivot - lean * pivot;
		return new Transform3D(withModel, origin);
	}

	/// <summary>Poses the model in its harness lean: in world space while simulated, otherwise on the drawn model.</summary>
	private void ApplyHarnessBodyPose(float yaw, float bankRad, float pitchRad)
	{
		if (_model is null)
		{
			return;
		}
		var local = ComputeHarnessBodyLocal(yaw, bankRad, pitchRad, ModelYawOffsetDegrees);
		if (Simulated)
		{
			// A simulated body writes the world transform, so the local offset is added to the
			// body position.
			_model.GlobalTransform = new Transform3D(local.Basis, GlobalPosition + local.Origin);
			return;
		}
		if (_drawnModel is not null && GodotObject.IsInstanceValid(_drawnModel))
		{
			_drawnModel.Local = local;
			return;
		}
		_model.Transform = local;
	}

	/// <summary>Stands the model upright again, facing the body's heading.</summary>
	private void ResetHarnessBodyPose()
	{
		if (_model is null)
		{
			return;
		}
		var upright = new Transform3D(
			new Basis(Vector3.Up, _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees)), Vector3.Zero);
		if (_drawnModel is not null && GodotObject.IsInstanceValid(_drawnModel))
		{
			_drawnModel.Local = upright;
			return;
		}
		_model.Transform = upright;
	}

	// ---- parachute -------------------------------------------------------------------------

	private void EnsureParachuteVisual()
	{
		if (_parachuteVisual is not null && GodotObject.IsInstanceValid(_parachuteVisual))
		{
			_parachuteVisual.BindDrawnModel(_model);
			return;
		}
		_parachuteVisual = new ParachuteVisual { Name = "ParachuteVisual" };
		_parachuteVisual.BindDrawnModel(_model);
		AddChild(_parachuteVisual);
	}

	private void CheckParachuteTriggers(float dt, bool grounded)
	{
		if (_chuteRedeployCooldown > 0f)
		{
			_chuteRedeployCooldown = Mathf.Max(0f, _chuteRedeployCooldown - dt);
		}

		// "Standing" for canopy purposes = grounded, in water or submerged.
		if (grounded || Medium == MovementMedium.Water || SubmersionDepth >= 0.45f)
		{
			_chuteAgl = 0f;
			if (_parachuting)
			{
				CloseParachute(true, cutaway: false);
			}
			// Landing or reaching water uses up the eject chute; only a cutaway keeps it.
			_hasEjectChute = false;
			_sinceEject = 0f;
			// The jump state is kept fresh while standing, so a jump held through take-off does
			// not count as a new press and open the canopy in the air.
			_chuteJumpHeldLast = Pressed("jump");
			return;
		}
		if (Medium != MovementMedium.Air)
		{
			_chuteAgl = 0f;
			if (_parachuting)
			{
				CloseParachute(playSound: false);
			}
			return;
		}
		_chuteAgl = MeasureHeightAboveGround();
		if (_hasEjectChute)
		{
			_sinceEject += dt;
			if (ParachutePhysics.ShouldAutoDeployAfterEject(_hasEjectChute, _parachuting, _sinceEject, _chuteAgl, (float)Velocity.Y))
			{
				DeployParachute(autoAad: true);
				return;
			}
		}

		bool jumpDown = Pressed("jump");
		// This is a press edge: either the engine reports a just-press, or the key is down now and
		// was up on the last step.
		bool jumpPressed = JustPressed("jump") || (jumpDown && !_chuteJumpHeldLast);
		_chuteJumpHeldLast = jumpDown;
		if (!_parachuting && jumpPressed && CanDeployParachuteNow)
		{
			DeployParachute(autoAad: false);
		}
	}

	/// <summary>Cut the canopy. A cutaway keeps the eject chute, ready again after a short cooldown.</summary>
	public void CloseParachute(bool playSound = true, bool cutaway = false)
	{
		if (!_parachuting)
		{
			return;
		}
		_parachuting = false;
		_chuteState = default;
		if (cutaway)
		{
			// A cutaway keeps _hasEjectChute and starts the redeploy cooldown; a normal close
			// gives the chute up.
			_chuteRedeployCooldown = ParachutePhysics.RedeployCooldown;
		}
		else
		{
			_hasEjectChute = false;
		}
		ResetHarnessBodyPose();
		Bag?.RefreshHand();
		if (playSound && IsInsideTree())
		{
			Zalteno.Core.Audio.Sfx.Play(Zalteno.Core.Audio.SfxCue.ParachuteClose, GlobalPosition);
		}
	}

	/// <summary>Server pushes chute state to this body; drives wind-billow visual and harness lean.</summary>
	public void ApplyRemoteParachute(bool active, float bankNorm, float brakeNorm)
	{
		if (active && !_remoteParachuting && IsInsideTree())
		{
			Zalteno.Core.Audio.Sfx.Play(Zalteno.Core.Audio.SfxCue.ParachuteOpen, GlobalPosition);
		}
		else if (!active && _remoteParachuting)
		{
			ResetHarnessBodyPose();
			if (IsInsideTree())
			{
				Zalteno.Core.Audio.Sfx.Play(Zalteno.Core.Audio.SfxCue.ParachuteClose, GlobalPosition, volumeDb: -2f);
			}
		}
		_remoteParachuting = active;
		_remoteChuteBank = Mathf.Clamp(bankNorm, -1f, 1f);
		_remoteChuteBrake = Mathf.Clamp(brakeNorm, 0f, 1f);
	}

	/// <summary>World tips of the two shoulder (toggle) lines while the canopy is out.</summary>
	public bool ParachuteToggleTargets(out Vector3 leftWorld, out Vector3 rightWorld)
	{
		if (IsParachuting && _parachuteVisual is not null && GodotObject.IsInstanceValid(_parachuteVisual))
		{
			return _parachuteVisual.ToggleTargets(out leftWorld, out rightWorld);
		}
		leftWorld = rightWorld = Vector3.Zero;
		return false;
	}

	/// <summary>Measures height above terrain or solid ground.</summary>
	private float MeasureHeightAboveGround()
	{
		var origin = GlobalPosition;
		float terrainAgl = float.MaxValue;
		var world = WorldRuntime.Current;
		if (world is not null)
		{
			// Terrain heights below zero count as zero.
			float ty = Mathf.Max(world.HeightAt(origin.X, origin.Z), 0f);
			terrainAgl = (float)origin.Y - ty;
		}
		if (IsInsideTree())
		{
			var space = GetWorld3D()?.DirectSpaceState;
			if (space is not null)
			{
				float maxRay = Mathf.Min(600f, Mathf.Max(terrainAgl + 2f, 60f));
				// The ray starts 0.2 above the origin and skips this body's own RID.
				var hit = Rays.Cast(
					space,
					origin + Vector3.Up * 0.2f,
					origin + Vector3.Down * maxRay,
					CollisionMask,
					GetRid(),
					false);
				if (hit.Collided)
				{
					// The nearer of terrain and a physics hit wins, so a roof or deck under the
					// body counts as ground.
					terrainAgl = Mathf.Min(terrainAgl, (float)origin.Y - (float)hit.Position.Y);
				}
			}
		}
		// With neither a world nor a hit, the height reads 0; it is never negative.
		return terrainAgl == float.MaxValue ? 0f : Mathf.Max(0f, terrainAgl);
	}

	/// <summary>
	/// Canopy input: A/D steering, forward and back handling, crouch cuts away; wind from the
	/// weather feeds the glide, then model yaw so facing tracks the canopy heading.
	/// </summary>
	private void StepParachute(ref Vector3 velocity, float dt)
	{
		bool cutDown = Pressed("crouch");
		bool cutPressed = JustPressed("crouch") || (cutDown && !_chuteCutHeldLast);
		_chuteCutHeldLast = cutDown;
		// A crouch press before the canopy is past 0.35 inflation does nothing, but the press edge
		// is still consumed.
		if (cutPressed && _chuteState.Inflation > 0.35f)
		{
			CloseParachute(playSound: true, cutaway: true);
			return;
		}

		float lat = 0f;
		if (Pressed("move_left")) lat -= 1f;
		if (Pressed("move_right")) lat += 1f;
		float forward = Pressed("move_forward") ? 1f : 0f;
		float rearInput = Pressed("move_back") ? 1f : 0f;

		var wxBill = WeatherManager.Instance;
		var windVec = Vector3.Zero;
		if (wxBill is not null)
		{
			float a = Mathf.DegToRad(wxBill.WindAngleDegrees);
			float sp = wxBill.WindEffectiveSpeed;
			windVec = new Vector3(MathF.Cos(a) * sp, 0f, MathF.Sin(a) * sp);
		}
		var input = new ParachutePhysics.Input(lat, forward, rearInput);
		velocity = ParachutePhysics.Step(ref _chuteState, velocity, input, windVec, dt);
		_modelYaw = _chuteState.Yaw;
		ApplyHarnessBodyPose(_modelYaw, _chuteState.BankRad, _chuteState.PitchRad);
	}

	/// <summary>
	/// Simulated bodies drive the visual from their own chute state; others mirror the
	/// replicated state and ease the inflation toward open or closed.
	/// </summary>
	private void UpdateParachuteVisual(float dt)
	{
		if (Simulated)
		{
			if (_parachuting)
			{
				EnsureParachuteVisual();
			}
			_parachuteVisual?.UpdateState(_parachuting && !IsDead, _chuteState.Yaw,
				_chuteState.Inflation, _chuteState.BankRad, _chuteState.PitchRad,
				_chuteState.BankRad * 0.85f, _chuteState.PitchRad * 0.70f,
				_chuteState.LeftToggle, _chuteState.RightToggle, _chuteState.FrontRiser,
				_chuteState.Airspeed, dt);
			return;
		}
		if (_remoteParachuting)
		{
			EnsureParachuteVisual();
		}
		// Inflation moves by dt/0.85 per step, so a full open or close takes 0.85 s.
		_remoteChuteInflation = Mathf.MoveToward(_remoteChuteInflation, _remoteParachuting ? 1f : 0f, dt / 0.85f);
		// A full bank of 1 becomes 32° and a full brake of 1 becomes 16°.
		float bankRad = _remoteChuteBank * Mathf.DegToRad(32f);
		float pitchRad = _remoteChuteBrake * Mathf.DegToRad(16f);
		// Each toggle line is the brake plus the bank toward its side. For example, bank -0.5 and
		// brake 0.3 give left 0.8 and right 0.3.
		float left = Mathf.Clamp(_remoteChuteBrake + MathF.Max(0f, -_remoteChuteBank), 0f, 1f);
		float right = Mathf.Clamp(_remoteChuteBrake + MathF.Max(0f, _remoteChuteBank), 0f, 1f);
		if (_remoteParachuting && !IsDead)
		{
			ApplyHarnessBodyPose(_modelYaw, bankRad, pitchRad);
		}
		_parachuteVisual?.UpdateState(_remoteParachuting && !IsDead, _modelYaw, _remoteChuteInflation,
			bankRad, pitchRad, bankRad * 0.85f, pitchRad * 0.70f, left, right, 0f,
			(float)new Vector2(Velocity.X, Velocity.Z).Length(), dt);
	}

	// ---- PvP hit boxes -----------------------------------------------------------------

	public HitRig PlayerHitBoxes
	{
		get { return _hitRig; }
	}

	private void TickPlayerHitBoxes()
	{
		// Only a watching client builds hit zones; simulated bodies and the dedicated server don't.
		if (Simulated || LaunchOptions.Mode == AppMode.Server)
		{
			return;
		}
		if (_hitRig is null)
		{
			if (_hitRigTried || _model is null || PlayerHitField.Current is null)
			{
				return;
			}
			// This is set before the build, so only one build is ever tried per body.
			_hitRigTried = true;
			_hitRig = HitRig.BuildForPlayer(_model, SceneFilePath + "#player");
			AddChild(_hitRig);
		}
		bool mayHurtMe = PlayerHitField.Current?.MayHurt(this) ?? false;
		// Colliders are suspended whenever no one may hurt this body.
		_hitRig.Suspend(!mayHurtMe);
		if (mayHurtMe)
		{
			// Keep collider transforms in step while someone may hit this body.
			_hitRig.FollowIfDue();
		}
	}

	private void StrikePlayersInFront(Shape3D shape, Transform3D shapeXform, float damage,
		Vector3 forward, Vector3 aimOrigin, Vector3 aimDirection)
	{
		var field = PlayerHitField.Current;
		if (field is null)
		{
			return;
		}
		var space = GetWorld3D()?.DirectSpaceState;
		if (space is null)
		{
			return;
		}
		// Colliders near the swing are refreshed before the query so they match current poses.
		HitRig.FreshenAround(shapeXform.Origin, 4f);
		var query = new PhysicsShapeQueryParameters3D
		{
			Shape = shape,
			Transform = shapeXform,
			CollisionMask = 1024u,
			CollideWithBodies = false,
			CollideWithAreas = true
		};
		// At most 8 overlaps are read per swing.
		foreach (var hit in space.IntersectShape(query, 8))
		{
			var box = hit["collider"].AsGodotObject() as HitRig;
			var victim = box?.Player;
			// The HashSet Add returns false for a repeat, so each victim is struck at most once
			// per attack.
			if (victim is null || victim == this
				|| !_struckTargetsThisAttack.Add(victim.GetInstanceId()))
			{
				continue;
			}
			var chest = victim.GlobalPosition + Vector3.Up * 1.3f;
			var zone = HitZone.Body;
			var impact = chest;
			// Within 8 m the aim ray refines the zone and point; otherwise the hit defaults to the
			// body zone at chest height (1.3).
			if (box.Aim(aimOrigin, aimDirection, MeleeAimReach, out var refined, out var refinedPoint))
			{
				zone = refined;
				impact = refinedPoint;
			}
			if (!Simulated)
			{
				// A watcher without simulation only plays the sound.
				Zalteno.Core.Audio.Sfx.Play(Zalteno.Core.Audio.SfxCue.HitFlesh, impact);
				continue;
			}
			// Combo step 3 always uses a knockback of 4, whatever is held.
			float blow = _attackComboStep == ShoveStep ? ShoveKnockback : HeldKnockback();
			var knocked = Knockback.Impulse(GlobalPosition, victim.GlobalPosition,
				Knockback.Speed(blow, SwingPower, BodyMass), forward);
			// Unscaled damage goes to the request; feedback and stats only follow an accepted
			// request.
			if (field.Request(victim, damage, zone, knocked, PlayerHitKind.Melee))
			{
				// This zone-scaled value is for display and stats.
				float scaled = HitZones.Apply(damage, zone);
				ShowHit(impact, scaled, zone == HitZone.Head);
				Zalteno.Core.Audio.Sfx.Play(Zalteno.Core.Audio.SfxCue.HitFlesh, impact,
					_attackComboStep == 2 || zone == HitZone.Head ? 3f : 0f);
				Zalteno.Core.Stats.CharacterStatsTracker.Current?.RecordMeleeHit(
					zone == HitZone.Head, scaled);
				Godot.GD.Print($"[pvp] you hit {victim.Name} in the {HitZones.Label(zone)} for {scaled:0.#}");
			}
		}
	}

	private ImpactRecord ShootPlayer(Bullet bullet, PlayerController victim, HitRig rig,
		RayHit hit, float distance)
	{
		var impact = new ImpactRecord(hit.Position, hit.Normal, GunFx.Impact.Flesh);
		var field = PlayerHitField.Current;
		if (field is null)
		{
			return impact;
		}
		var gun = bullet.Gun;
		// Range falloff is applied before the request, so the field receives the reduced damage.
		float damage = bullet.Damage * Falloff(gun, distance);
		var zone = rig.ZoneOfShape(hit.Shape);
		var knocked = Knockback.Impulse(GlobalPosition, victim.GlobalPosition,
			Knockback.Speed(bullet.Knockback, Strength, BodyMass), bullet.Velocity.Normalized());
		if (!field.Request(victim, damage, zone, knocked, PlayerHitKind.Round))
		{
			return impact;
		}
		float scaled = HitZones.Apply(damage, zone);
		DamageNumbersView.Spawn(hit.Position + Vector3.Up * 0.2f, scaled,
			zone == HitZone.Head);
		// Only the authority records stats; others still show the damage number.
		if (IsAuthority)
		{
			Zalteno.Core.Stats.CharacterStatsTracker.Current?.RecordShotHit(
				zone == HitZone.Head, scaled);
		}
		Godot.GD.Print($"[pvp] you shot {victim.Name} in the {HitZones.Label(zone)} at {distance:0.0} m for {scaled:0.#}");
		return impact;
	}

	/// <summary>
	/// The local controlled body, as the session's local client holds it.
	/// </summary>
	public static PlayerController Local => GameSession.Current?.LocalClient?.Body;

	// ---- seating -------------------------------------------------------------------------

	/// <summary>The seat this body occupies, or null.</summary>
	public Vehicles.Vehicle.Seat CurrentSeat { get; private set; }

	public bool IsSeated => CurrentSeat != null;

	/// <summary>True in the seat that has the helm.</summary>
	public bool IsPiloting => CurrentSeat?.IsHelm == true;

	/// <summary>
	/// True when the seat takes the hands (drivers). Seats with free arms are not stowed.
	/// </summary>
	public bool HandsStowed => CurrentSeat is { ArmsFree: false };

	internal void EnterSeat(Vehicle.Seat seat)
	{
		CloseParachute(playSound: false);
		_hasEjectChute = false;
		// When the body is not in the tree, there is no start point and no glide.
		_enterFrom = IsInsideTree() ? GlobalPosition : null;
		CurrentSeat = seat;
		Velocity = Vector3.Zero;
		CancelAttack("seated");
		_pickupSlowdownTimer = 0f;
		if (IsCharging)
		{
			CancelCharge("seated");
		}
		Bag?.RefreshHand();
		if (_heldWeaponInstance is not null)
		{
			_heldWeaponInstance.Visible = false;
		}
		if (!seat.ArmsFree)
		{
			CancelReload();
		}
		_benchTurn = 0f;      // a seat starts facing where it faces
	}

	internal void LeaveSeat(Vector3 standAt)
	{
		if (CurrentSeat is null)
		{
			return;
		}
		var from = GlobalPosition;   // where it sat; the glide starts here
		CurrentSeat = null;
		Bag?.RefreshHand();
		if (_model is not null)
		{
			_model.Basis = new Basis(Vector3.Up, _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees));
		}
		if (_heldWeaponInstance is not null)
		{
			_heldWeaponInstance.Visible = true;
		}
		GlobalPosition = standAt;
		Velocity = Vector3.Zero;
		ResetPhysicsInterpolation();
		// The offset runs from the standing spot back to the seat; the model starts there and
		// eases in.
		StartGlide(from - standAt);
	}

	private void StartGlide(Vector3 offset)
	{
		// A jump longer than GlideReach snaps into place without gliding.
		if (_model is null || offset.Length() > GlideReach)
		{
			return;
		}
		_glideFrom = offset;
		_glideElapsed = 0f;
		_model.GlobalPosition = GlobalPosition + offset;
	}

	private void UpdateGlide(float dt)
	{
		if (_model is null || _glideElapsed >= 0.35f)
		{
			return;
		}
		_glideElapsed += dt;
		// keep falls from 1 to 0 over 0.35 s along a smoothstep; at 0.175 s it is 0.5.
		float keep = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp(_glideElapsed / 0.35f, 0f, 1f));
		_model.GlobalPosition = GlobalPosition + _glideFrom * keep;
	}

	/// <summary>
	/// Pinned to the seat for the vehicle's whole motion: position AND heading.
	/// </summary>
	internal void PinToSeat(Transform3D pose)
	{
		GlobalPosition = pose.Origin;
		Velocity = Vector3.Zero;
		// The first pin after entering starts the glide from where the body stood.
		if (_enterFrom is { } walkedFrom)
		{
			_enterFrom = null;
			StartGlide(walkedFrom - pose.Origin);
		}
		// With a bench gun drawn and raised, the body turns with the look within the swivel;
		// otherwise it faces the seat's way.
		float target = BenchGunDrawn && GunRaised
			? Mathf.Clamp(BenchLook(pose.Basis), -BenchSwivel, BenchSwivel) : 0f;
		// The body turns toward the target at 6 rad/s of physics time.
		_benchTurn = Mathf.MoveToward(_benchTurn, target, BenchSwivelRate * (float)GetPhysicsProcessDeltaTime());
		// The seat yaw comes from the seat's Z axis, with the bench turn added on top.
		_modelYaw = (float)Mathf.Atan2(pose.Basis.Z.X, pose.Basis.Z.Z) + _benchTurn;
		if (_model is not null)
		{
			_model.Basis = pose.Basis * new Basis(Vector3.Up,
				Mathf.DegToRad(ModelYawOffsetDegrees));
		}
		if (_heldWeaponInstance is not null)
		{
			// Only shown where a gun is actually drawn.
			_heldWeaponInstance.Visible = BenchGunDrawn;
		}
	}

	/// <summary>Turn of the body relative to its seat; zero when not seated.</summary>
	public float BenchTurn => IsSeated ? _benchTurn : 0f;

	/// <summary>
	/// True only when the seat draws the gun: arms free AND a weapon is in hand.
	/// </summary>
	public bool BenchGunDrawn => CurrentSeat is { ArmsFree: true } && HoldingFirearm;

	/// <summary>
	/// Yaw of the view direction measured in the seat's own frame; zero looks straight ahead.
	/// </summary>
	private float BenchLook(Basis seat) =>
		Mathf.Atan2(-(seat.Inverse() * ViewDirection).X, -(seat.Inverse() * ViewDirection).Z);

	public static float BenchArcRadians => BenchArc;

	/// <summary>
	/// Raw look angle inside the vehicle, unclamped; zero when not seated.
	/// </summary>
	public float BenchLookAngle
	{
		get
		{
			var seat = CurrentSeat;
			if (seat is null || !GodotObject.IsInstanceValid(seat.Vehicle))
			{
				return 0f;
			}
			// The basis is orthonormalized so any scale in the vehicle transform cannot skew the
			// inverse used by BenchLook.
			return BenchLook((seat.Vehicle.GlobalTransform.Basis * seat.Local.Basis).Orthonormalized());
		}
	}

	/// <summary>
	/// True while seated and the look lies within the bench arc of the seat's facing.
	/// </summary>
	public bool BenchAimClear
	{
		get
		{
			var seat = CurrentSeat;
			if (seat is null || !GodotObject.IsInstanceValid(seat.Vehicle))
			{
				return false;
			}
			var look = (seat.Vehicle.GlobalTransform.Basis * seat.Local.Basis).Orthonormalized();
			return Mathf.Abs(BenchLook(look)) <= BenchArc;
		}
	}

	/// <summary>Fires the hand-held gun from a seat, only while the aim is clear of the cabin.</summary>
	private void StepBenchGun(float dt)
	{
		bool triggerDown = Pressed("attack");
		bool triggerPressed = JustPressed("attack") || (triggerDown && !_attackHeldLastStep);
		_attackHeldLastStep = triggerDown;
		bool clear = BenchAimClear;
		if (!clear)
		{
			// A burst in progress is dropped as soon as the aim crosses the cabin.
			_burstLeft = 0;
		}
		if (TraceShots && triggerPressed)
		{
			Godot.GD.Print("[gun] bench trigger, aim " + (clear ? "clear" : "across the cabin"));
		}
		// Both the press and the hold are gated on a clear aim.
		StepFirearm(dt, triggerPressed && clear, triggerDown && clear);
	}

	/// <summary>Every half second while the unstick window lasts, moves the body out of any vehicle that encloses it.</summary>
	private void StepUnstick(float dt)
	{
		if (_unstickFor <= 0f || IsSeated)
		{
			return;
		}
		_unstickFor -= dt;
		_unstickTimer -= dt;
		if (_unstickTimer > 0f)
		{
			return;
		}
		var vehicles = VehicleField.Current;
		if (vehicles is null)
		{
			return;
		}
		// The timer is only rearmed once the field exists, so a missing field is retried on the
		// next step.
		_unstickTimer = 0.5f;
		var probe = GlobalPosition + Vector3.Up * 0.9f;
		foreach (var vehicle in vehicles.Vehicles)
		{
			if (!vehicle.IsInsideTree())
			{
				continue;
			}
			// A squared distance of 400 (20 m) is a cheap filter before the enclosure test.
			if (vehicle.GlobalPosition.DistanceSquaredTo(probe) < 400f && vehicle.Encloses(probe))
			{
				var wayOut = vehicle.WayOut(probe);
				Godot.GD.Print($"[vehicles] {Name} was inside {vehicle.Record.SpecId}; moved out to {wayOut.Snapped(Vector3.One * 0.01f)}");
				GlobalPosition = wayOut;
				Velocity = Vector3.Zero;
				ResetPhysicsInterpolation();
				// The window ends after the first move out.
				_unstickFor = 0f;
				return;
			}
		}
	}

	/// <summary>
	/// Seated step: the vehicle carries the body; only aim, the bench gun and the mounted gun run.
	/// </summary>
	private void StepSeated(float dt)
	{
		JumpedThisFrame = false;
		LandedThisFrame = false;
		Medium = MovementMedium.Ground;   // never falls or swims; the vehicle is the world
		_wasGrounded = true;
		TimeToLand = float.PositiveInfinity;
		Vector3 forward;
		// When a station gun reports a demand, that direction drives aim instead of the camera.
		if (MountedGun is StationGun fixedBay && fixedBay.Demand is { } demanded)
		{
			forward = demanded.Normalized();   // a station gun's demand overrides the camera
		}
		else
		{
			forward = -GetCameraBasis().Z;
		}
		// The clamp keeps Asin in its domain when rounding pushes Y past ±1.
		AimPitch = (float)Mathf.Asin(Mathf.Clamp(forward.Y, -1, 1));
		ViewDirection = forward;
		// With arms free the bench gun does its own work (aim, fire, reload); otherwise
		// the hands belong to the wheel.
		if (CurrentSeat is { ArmsFree: true })
		{
			StepBenchGun(dt);
		}
		else
		{
			IsAiming = false;
		}
		StepMountedGun(dt);
		PublishAnimationState();
	}

	// ---- AFK bed --------------------------------------------------------------------------

	public long SleepBedId { get; private set; }

	public bool IsSleeping => SleepBedId != 0;

	internal void EnterBed(long bedId, Transform3D pose)
	{
		SleepBedId = bedId;
		_liePose = pose;
		// Getting up is ignored until this grace runs out.
		_getUpGrace = GetUpGraceSeconds;
		_getUpAsked = false;
		CancelAttack("asleep");
		_pickupSlowdownTimer = 0f;
		if (IsCharging)
		{
			CancelCharge("asleep");
		}
		CancelReload();
		IsSprinting = false;
		IsCrouching = false;
		Lean = 0f;
		if (_heldWeaponInstance is not null)
		{
			_heldWeaponInstance.Visible = false;
		}
		PinToBed();
		ResetPhysicsInterpolation();
	}

	internal void LeaveBed(Vector3 standAt)
	{
		if (!IsSleeping)
		{
			return;
		}
		SleepBedId = 0;
		var fwd = _liePose.Basis.Z;
		// The body stands facing along the lie pose's -Z.
		_modelYaw = (float)Mathf.Atan2(-fwd.X, -fwd.Z);
		if (_model is not null)
		{
			_model.Basis = new Basis(Vector3.Up, _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees));
		}
		if (_heldWeaponInstance is not null)
		{
			_heldWeaponInstance.Visible = true;
		}
		GlobalPosition = standAt;
		Velocity = Vector3.Zero;
		ResetPhysicsInterpolation();
	}

	private void PinToBed()
	{
		GlobalPosition = _liePose.Origin;
		Velocity = Vector3.Zero;
		if (_model is not null)
		{
			_model.Basis = _liePose.Basis;
		}
	}

	private void StepSleeping(float dt)
	{
		JumpedThisFrame = false;
		LandedThisFrame = false;
		Medium = MovementMedium.Ground;
		_wasGrounded = true;
		TimeToLand = float.PositiveInfinity;
		IsAiming = false;
		// The body is re-pinned every step so nothing drifts it out of the bed.
		PinToBed();
		var basis = GetCameraBasis();
		AimPitch = (float)Mathf.Asin(Mathf.Clamp(-basis.Z.Y, -1, 1));
		ViewDirection = -basis.Z;
		_getUpGrace = Mathf.Max(0f, _getUpGrace - dt);
		if (_getUpGrace <= 0f && !_getUpAsked)
		{
			// 0.25 squared means a stick or key deflection above 0.5.
			if (JustPressed("jump") || MoveAxis().LengthSquared() > 0.25f)
			{
				// This is only asked once per sleep, so the wake request is sent only once.
				_getUpAsked = true;
				Zalteno.Core.World.Furniture.FurnitureField.Current?.RequestWake();
			}
		}
		PublishAnimationState();
	}

	/// <summary>Full bullet damage inside the close band; ramps down to half at the gun's range.</summary>
	private static float Falloff(FirearmSpec gun, float distance) => distance <= FalloffStart
		? 1f
		: Mathf.Lerp(1f, 0.5f, Mathf.Clamp((distance - FalloffStart) / (gun.Range - FalloffStart), 0f, 1f));
}
