using System;
using Godot;
using Zalteno.Core.World;
using Zalteno.Core.World.Fx;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// A wheeled vehicle: a rigid body with one ray per wheel. Tyre forces, drive,
/// brakes and steer are resolved per wheel; lights, doors, dust and tyre marks
/// follow the driving state.
/// </summary>
public sealed partial class Car : Vehicle
{
	/// <summary>True when the given gear's wheel force carries the car at a
	/// road speed against drag and tarmac rolling resistance, with a small
	/// margin.</summary>
	internal bool GearCarries(int gear, float rpm, float speed)
	{
		// With no wheels, a 0.4 m radius stands in.
		float wheelRadius = _wheels.Length != 0 ? _wheels[0].Radius : 0.4f;
		// Drag uses the same 0.6 × DragArea × v² as ApplyResistance. For example, DragArea 0.8 at
		// 20 m/s gives 192 N before rolling resistance is added.
		float resistance = 0.6f * DragArea * speed * speed
			+ RollingCoefficient(GroundSurface.Of(SurfaceKind.Tarmac)) * ChassisMass * 9.81f;
		// Wheel force must beat resistance by 5%.
		return WheelForce(gear, rpm, wheelRadius) >= 1.05f * resistance;
	}

	/// <summary>True when an upshift from this gear lands the engine above the
	/// downshift threshold with some headroom.</summary>
	internal bool UpshiftLands(float rpm, int gear)
	{
		// Here gear is 1-based, so GearRatios[gear] is the next gear's ratio and gear must be
		// below the count. For example, 5000 rpm going from 3.0 to 2.0 lands at 3333 rpm, which
		// needs ShiftDownRpm ≤ 2898.
		return gear >= 1 && gear < GearRatios.Length &&
			rpm * GearRatios[gear] / GearRatios[gear - 1] >= ShiftDownRpm * 1.15f;
	}

	// --- wheel mounting -----------------------------------------------------

	private void SplitAxle(Wheel left, Wheel right,
		float axleTorque, float dt)
	{
		// One axle's drive: an even split plus the differential's locking
		// couple, limited-slip unless the lockers are engaged.
		float @lock = LockRate(_lockers ? DiffLockRate : DiffLockRate * Profile.LimitedSlip, dt);
		float locking = _lockers ? MaxDiffLockTorque : MaxDiffLockTorque * Profile.LimitedSlip;
		float even = axleTorque * 0.5f;
		// Positive when the right wheel spins faster: torque moves from it to the left wheel. The
		// two shares always add back to axleTorque, so the couple redistributes drive and never
		// adds any.
		float couple = Mathf.Clamp((right.Omega - left.Omega) * @lock,
			-locking, locking);
		left.DriveTorque = even + couple;
		right.DriveTorque = even - couple;
	}

	/// <summary>Setting off: the launch wheel force the first gear delivers at
	/// a given pedal — engine torque × converter × ratios ÷ radius, at the
	/// converter-capped rpm.</summary>
	public float LaunchForce(float pedal, float wheelRadius, bool lowRange = false)
	{
		// The pedal sweeps rpm from idle toward the converter's stall speed, never above redline.
		// At pedal 0 the force is 0 because the pedal also scales the torque.
		var rpm = Mathf.Clamp(Mathf.Lerp(IdleRpm, ConverterStallRpm, pedal),
			IdleRpm, RedlineRpm);
		return MaxTorqueNm * TorqueFraction(rpm) * pedal
			* ConverterMultiplier(rpm)
			* GearRatios[0]
			* (lowRange ? LowRange : 1f)
			* FinalDrive * DriveEfficiency
			/ wheelRadius;
	}

	internal bool HighFirstPulls(float rpm, float uphillDegrees, float wheelRadius)
	{
		// First gear only self-pulls when its wheel force clears the slope's
		// load (plus a rolling allowance) by a margin.
		var slope = (float)(Mass * 9.81f *
			(Mathf.Sin(Mathf.DegToRad(Mathf.Max(uphillDegrees, 0f))) + 0.03f));
		var push = HighFirstPush(rpm, wheelRadius);
		return push >= slope * 1.2f;
	}

	/// <summary>True when the driven wheels' average grip can bear the hill's
	/// uphill load with margin.</summary>
	private bool GripToSpare(float uphillDegrees)
	{
		float grip = 0f, rolling = 0f;
		int n = 0;
		foreach (var w in _wheels)
		{
			if (!w.Driven || !w.Grounded) continue;
			grip += GripOf(w);
			rolling += RollingCoefficient(w.Surface);
			n++;
		}
		// With no grounded driven wheel the answer is false, which also guards against dividing by
		// zero.
		return n > 0 && HillLeavesGrip(
			grip / n, rolling / n, uphillDegrees);
	}

	internal static bool HillLeavesGrip(
		float grip, float rolling, float uphillDegrees)
	{
		var rad = Mathf.DegToRad(Mathf.Max(uphillDegrees, 0f));
		// Uphill demand per unit load is sin θ + rolling·cos θ, while the grip available shrinks
		// with cos θ. For example, at 20° with rolling 0.02 the demand is 0.361 against grip ×
		// 0.940.
		var uphill = Mathf.Sin(rad) + rolling * Mathf.Cos(rad);
		return grip * Mathf.Cos(rad) >= uphill * LowRangeGripMargin;
	}

	/// <summary>Gear 1's wheel force at a given rpm: engine torque ×
	/// converter × ratio × final × efficiency ÷ radius.</summary>
	internal float HighFirstPush(float rpm, float wheelRadius)
	{
		return MaxTorqueNm * TorqueFraction(rpm) * ConverterMultiplier(rpm)
			* GearRatios[0] * FinalDrive * DriveEfficiency
			/ Mathf.Max(wheelRadius, 0.1f);
	}

	// Wheel force in a gear: engine torque × converter × ratio × final ×
	// efficiency ÷ radius.
	internal float WheelForce(int gear, float rpm, float wheelRadius)
	{
		// Gears are 1-based, and out-of-range gears clamp to the first or last ratio.
		float ratio = GearRatios[Mathf.Clamp(gear, 1, GearRatios.Length) - 1];
		return MaxTorqueNm * TorqueFraction(rpm) * ConverterMultiplier(rpm)
			* ratio * FinalDrive * DriveEfficiency / Mathf.Max(wheelRadius, 0.1f);
	}

	/// <summary>Road speed at an rpm in a gear: wheel angular speed × radius.</summary>
	internal float GearSpeed(int gear, float rpm, float wheelRadius)
	{
		float ratio = GearRatios[Mathf.Clamp(gear, 1, GearRatios.Length) - 1];
		// rpm × 2π / 60 gives engine rad/s, which is divided by the overall ratio and multiplied
		// by the radius. For example, 3000 rpm, ratio 1.0, final drive 3.5 and radius 0.35 give
		// about 31.4 m/s.
		return (float)(rpm * Mathf.Pi * 2.0 / 60.0 / (ratio * FinalDrive) * wheelRadius);
	}

	internal int GearCount => GearRatios.Length;

	internal float GearRatio(int gear) =>
		GearRatios[Mathf.Clamp(gear, 1, GearRatios.Length) - 1];

	/// <summary>Converter torque multiply: the stall ratio at idle, easing to
	/// 1.0 at the lock speed.</summary>
	private float ConverterMultiplier(float rpm)
	{
		// Multiplication falls linearly from the stall ratio at idle to 1.0 at ConverterLockRpm
		// and stays at 1.0 above it.
		return Mathf.Lerp(ConverterStallRatio, 1f,
			Mathf.Clamp(Mathf.InverseLerp(IdleRpm, ConverterLockRpm, rpm), 0f, 1f));
	}

	/// <summary>Normalised torque curve: the Profile's idle/redline fractions
	/// with a mid-range peak at PeakTorqueRpm.</summary>
	internal float TorqueFraction(float rpm)
	{
		// Piecewise linear: from TorqueAtIdle up to 1.0 at the peak, then down to TorqueAtRedline.
		if (rpm <= PeakTorqueRpm)
			return Mathf.Lerp(Profile.TorqueAtIdle, 1f,
				Mathf.InverseLerp(IdleRpm, PeakTorqueRpm, rpm));
		return Mathf.Lerp(1f, Profile.TorqueAtRedline,
			Mathf.InverseLerp(PeakTorqueRpm, RedlineRpm, rpm));
	}

	// --- drive ----------------------------------------------------------------
	private void ApplyTyreForces(float dt, Vector3 up,
		Vector3 com, float axleTorque, int grounded)
	{
		// --- differentials --------------------------------------------------
		// Each driven axle gets an equal share of the drive plus a couple
		// pulling its mean speed toward the driven axles' mean; the axle's
		// own differential then splits that share between its wheels.
		float sum = 0f;
		int driven = 0;
		for (int axle = 0; axle < AxleCount; axle++)
			if (LeftOf(axle).Driven)
			{
				sum += (LeftOf(axle).Omega + RightOf(axle).Omega) * 0.5f;
				driven++;
			}
		// The floor of 1 keeps the mean finite when no axle is driven.
		sum /= Mathf.Max(driven, 1);
		for (int axle = 0; axle < AxleCount; axle++)
		{
			if (!LeftOf(axle).Driven)
			{
				LeftOf(axle).DriveTorque = 0f;
				RightOf(axle).DriveTorque = 0f;
				continue;
			}
			float mean = (LeftOf(axle).Omega + RightOf(axle).Omega) *
					0.5f;
			// Couple pulling this axle's mean speed toward the driven axles' mean, capped at twice
			// the per-axle locking torque. It is added to the axle's even share before SplitAxle
			// splits it.
			float total = Mathf.Clamp((sum - mean) *
				LockRate(DiffLockRate, dt) * 2f,
				-MaxDiffLockTorque * 2f,
				MaxDiffLockTorque * 2f);
			SplitAxle(LeftOf(axle), RightOf(axle),
				axleTorque / Mathf.Max(driven, 1) + total, dt);
		}

		// --- wheels: drive, brake, and the tyre's reaction ------------------
		float redlineOmega = (float)(RedlineRpm * Mathf.Pi * 2.0 / 60.0)
			/ Mathf.Max(_currentRatio * FinalDrive, 0.01f);
		var gravity = GetGravity();
		var tyres = Vector3.Zero;
		// Grounded load: the slope load is shared in proportion to it.
		float groundLoad = 0f;
		foreach (var w in _wheels) groundLoad += w.Grounded ? w.Load : 0f;

		foreach (var w in _wheels)
		{
			float brake = BrakeTorqueFor(w);
			// An airborne wheel only takes drive and brake, capped at the wheel speed that matches
			// redline in the current ratio. Its slip is zeroed so tyre marks stay light.
			if (!w.Grounded)
			{
				w.Omega += w.DriveTorque * dt / WheelInertia;
				w.Omega = Mathf.Clamp(ApplyBrakeTorque(w.Omega, brake, dt, WheelInertia), -redlineOmega,
					redlineOmega);
				w.SlipRatio = 0f;
				continue;
			}
			var axle = -(GlobalBasis * new Basis(Vector3.Up, w.Steer)).Z;
			var rollDir = axle.Slide(w.Normal); // direction of rolling (plane motion)
			// When the steered forward axis lies along the contact normal, no rolling direction
			// exists and the wheel gets no tyre force this tick.
			if (rollDir.LengthSquared() < 1e-4f)
				continue;
			rollDir = rollDir.Normalized();
			var lateral = rollDir.Cross(w.Normal).Normalized();
			// Contact-point velocity (body motion + spin lever).
			var across = LinearVelocity + AngularVelocity.Cross(w.Contact - com);
			float fwdSpeed = (float)across.Dot(rollDir);
			float latSpeed = (float)across.Dot(lateral);
			// The surface is refreshed before GripOf reads it.
			RefreshSurface(w, w.Contact);
			float gripF = GripOf(w) * w.Load;
			float maxF = gripF * w.Radius;
			// Rotational dynamics: motor torque → wheel alpha → traction.
			float omega = w.Omega + w.DriveTorque * dt / WheelInertia;
			omega = ApplyBrakeTorque(omega, brake, dt, WheelInertia);
			// Required longitudinal reaction to null wheel-linear mismatch;
			// magnitude clamped to the contact patch's force budget.
			float omegaNeeded = fwdSpeed / w.Radius;
			// Torque that would bring the wheel to exact rolling speed within one tick, capped by
			// the contact patch's budget of grip × radius. The clamp is where wheelspin and
			// lock-up come from.
			float tangent = Mathf.Clamp((omega - omegaNeeded) *
				WheelInertia / dt, -maxF, maxF);
			// The tyre's reaction is taken back off the wheel, so wheel spin and the force on the
			// body always stay equal and opposite.
			omega -= tangent * dt / WheelInertia;
			w.Omega = Mathf.Clamp(omega, -redlineOmega, redlineOmega);
			float wheelForce = tangent / w.Radius;
			// The denominator never drops below SlipReferenceSpeed, so the ratio stays bounded
			// near standstill.
			w.SlipRatio = (w.Omega * w.Radius - fwdSpeed) /
					Mathf.Max(Mathf.Abs(fwdSpeed),
						SlipReferenceSpeed);
			// Slip angle: lateral velocity over forward speed.
			float slipAngle = Mathf.Atan2(latSpeed,
				Mathf.Abs(fwdSpeed) + 1f);
			float latCap = Mathf.Sqrt(Mathf.Max(maxF * maxF -
				wheelForce * wheelForce, 0f));
			// The magnitude never exceeds gripF because sine is at most 1. The sign opposes the
			// sideways slip.
			float latForce = -Mathf.Sin(1.6f *
				Mathf.Atan(TyreStiffness *
					Tyre.Stiffness * slipAngle)) * gripF;
			// Low-speed blend: near standstill the lateral force is the one
			// that cancels this contact's sideways motion and its share of
			// the slope, bounded by grip.
			var threshold = Mathf.Max(LateralGripSpeed, 0.01f);
			// Blend weight: 0 at standstill, reaching 1 at LateralGripSpeed, where the plain tyre
			// curve takes over.
			float lowSpeed = Mathf.Clamp(Mathf.Abs(fwdSpeed) /
				threshold, 0f, 1f);
			if (lowSpeed < 1f)
			{
				int gnd = Mathf.Max(grounded, 1);
				// Force that cancels half of this contact's sideways velocity per tick, split over
				// the grounded wheels, plus this wheel's load-weighted share of gravity along the
				// lateral axis. It is bounded by the wheel's grip.
				var improvFloor = Mathf.Clamp(
					(float)(-(ContactMass(w.Contact - com, lateral) *
					  latSpeed * 0.5f / dt / gnd
					  + Mass * gravity.Dot(lateral)
					  * SlopeShare(w.Load, groundLoad, gnd))),
					-gripF, gripF);
				latForce = Mathf.Lerp(improvFloor, latForce, lowSpeed);
			}
			// The lever cuts rear grip to 45% only while driving at speed with a pilot aboard. A
			// parked or unpiloted car keeps full grip.
			if (_handbrake && !w.Front && lowSpeed >= 1f &&
				Pilot != null && !_parkingBrake)
			{
				latForce *= 0.45f;
			}
			// Friction-circle clamp: braking and steering share the budget.
			float latLimit = Mathf.Sqrt(Mathf.Max(gripF * gripF -
				wheelForce * wheelForce, 0f));
			// Braking and cornering share one friction circle. For example, gripF 4000 N with 3000
			// N of longitudinal force leaves √(16e6 − 9e6) ≈ 2646 N sideways.
			latForce = Mathf.Clamp(latForce, -latLimit, latLimit);
			_traceLong += wheelForce;
			_traceLat += latForce;
			tyres += rollDir * wheelForce + lateral * latForce;
			ApplyForce(rollDir * wheelForce, w.Contact - GlobalPosition);
			// The lateral push acts above the contact, so cornering rolls the body less than it
			// would from the patch. At standstill the lift is zero.
			ApplyForce(lateral * latForce, w.Contact +
				up * SideForceLift(w.Contact, com, up, lowSpeed) - GlobalPosition);
		}

		// Slow and off the pedal on enough wheels: hold the body against the
		// slope within the grounded grip.
		if (RecentlyShoved) return; // hits stay the shove's own
		// Hold only with three or more wheels down, below 1.5 m/s, and with the pedal released or
		// the engine off.
		if (grounded >= 3 && ((DrivePedal < 0.05f) || !_engineOn) && Mathf.Abs(ForwardSpeed) < 1.5f)
		{
			float groundFz = 0f;
			foreach (var w in _wheels) groundFz += w.Grounded
					? GripOf(w) * w.Load : 0f;
			ApplyCentralForce(HoldForce(LinearVelocity, GetGravity(),
				up, tyres, (float)Mass, dt, groundFz));
			// Angular damping proportional to mass keeps the held body from rocking.
			ApplyTorque(-AngularVelocity * Mass * 0.5f);
		}

		// Braked at near-zero speed on enough wheels: the body stops in the
		// ground plane.
		if ((_handbrake || FootBrake > 0.1f) && grounded >= 3 && (DrivePedal < 0.05f) &&
				Mathf.Abs(ForwardSpeed) < 1.5f)
		{
			// Only vertical velocity survives, so the body can still settle on its suspension.
			LinearVelocity = up * LinearVelocity.Dot(up);
			AngularVelocity = Vector3.Zero;
		}
	}

	/// <summary>Height above the contact at which a lateral reaction acts:
	/// half the centre of mass's height over the contact, scaled by the
	/// rolling blend.</summary>
	internal static float SideForceLift(Vector3 contact, Vector3 com,
		Vector3 up, float rolling)
	{
		// For example, a centre of mass 0.6 m above the contact at full rolling blend gives a lift
		// of 0.3 m. A centre of mass below the contact gives 0.
		return (float)(Mathf.Max((com - contact).Dot(up), 0d) * 0.5 *
			Mathf.Clamp(rolling, 0f, 1f));
	}

	/// <summary>A grounded wheel's share of the slope load: its share of the
	/// grounded load, or an even share while that total is negligible.</summary>
	internal static float SlopeShare(float load, float groundLoad, int grounded)
	{
		// Below 1 N of total grounded load each grounded wheel takes an even share.
		return groundLoad > 1f
			? load / groundLoad
			: 1f / Mathf.Max(grounded, 1);
	}

	/// <summary>At-rest hold force: opposes half the in-plane velocity per tick
	/// and the in-plane gravity, less the tyres' in-plane force, bounded by
	/// the grounded grip.</summary>
	internal static Vector3 HoldForce(Vector3 velocity, Vector3 gravity,
		Vector3 up, Vector3 tyres, float mass, float dt, float grip)
	{
		var vPlane = velocity - up * velocity.Dot(up);
		var gPlane = gravity - up * gravity.Dot(up);
		var hold = -mass * (vPlane * 0.5f / dt + gPlane) -
			(tyres - up * tyres.Dot(up));
		// The hold never asks more of the ground than the summed grip.
		return hold.LimitLength(grip);
	}

	/// <summary>The effective mass at a contact point along a force direction.</summary>
	private float ContactMass(Vector3 offset, Vector3 direction)
	{
		var leverCross = offset.Cross(direction);
		var inverseTransposed = GetInverseInertiaTensor();
		var rotational = inverseTransposed * leverCross;
		rotational = rotational.Cross(offset);
		float leverMass = (float)(rotational).Dot(direction);
		// Effective mass 1 / (1/m + ((I⁻¹(r×d))×r)·d). The mass floor of 1 and the non-negative
		// lever term keep the divisor positive.
		return (float)(1f / ((1.0 / Mathf.Max(Mass, 1f))
			+ Mathf.Max(leverMass, 0f)));
	}

	private float BrakeTorqueFor(Wheel wheel)
	{
		int fronts = 0;
		foreach (var w in _wheels)
			fronts += w.Front ? 1 : 0;
		int rears = Mathf.Max(_wheels.Length - fronts, 1);
		float torque = FootBrake > 0.01f ? FootBrake * BrakeForce : 0f;
		// Foot brake splits 60% across the front wheels and 40% across the rest. The count floors
		// keep an all-front or all-rear layout from dividing by zero.
		torque *= wheel.Front
			? 0.6f / Mathf.Max(fronts, 1)
			: 0.4f / rears;
		if (_handbrake)
		{
			if (Pilot == null || _parkingBrake)
			{
				// With no pilot, or with the parking brake set, the handbrake holds every wheel.
				torque += HandbrakeForce / _wheels.Length; // body-held
			}
			else if (!wheel.Front)
			{
				torque += HandbrakeForce / rears; // lever is rears-only
			}
		}
		return torque * wheel.Radius;
	}

	private static float ApplyBrakeTorque(float omega, float brakeTorque, float dt, float inertia)
	{
		if (brakeTorque <= 0f)
			return omega;
		float deceleration = brakeTorque * dt / inertia;
		// Braking can only stop a wheel. It never reverses the spin.
		if (Mathf.Abs(omega) <= deceleration)
			return 0f;
		return omega - Mathf.Sign(omega) * deceleration;
	}

	private void ApplyStabilityAssist(Vector3 up, int grounded)
	{
		if (grounded < 3 || Mathf.Abs(ForwardSpeed) < 1.5f)
			return;
		float steer = (LeftOf(0).Steer + RightOf(0).Steer) * 0.5f;
		// Target yaw rate v·tan(steer) / wheelbase minus the current yaw rate, clamped to ±1.2
		// rad/s.
		float target = (float)Mathf.Clamp(ForwardSpeed *
			Mathf.Tan(steer) /
			Mathf.Max(_wheelbase, 0.1f) -
			AngularVelocity.Dot(up),
			-1.2, 1.2);
		// Assist scales with the share of four wheels that are grounded.
		ApplyTorque(up * (target * YawAssist * Mass *
			(grounded / 4f)));
	}

	private void ApplyResistance(int grounded)
	{
		// Air drag on the body, then per-wheel rolling resistance.
		var velocity = LinearVelocity;
		float speed = (float)velocity.Length();
		// Below 0.05 m/s no drag is applied, which also avoids normalising a near-zero vector.
		if (speed < 0.05f)
			return;
		ApplyCentralForce(-velocity.Normalized() *
			(0.6f * DragArea * speed * speed));
		if (grounded <= 0)
			return;
		// Per-wheel rolling resistance grows with load, summed over the
		// grounded wheels.
		float roll = 0f;
		foreach (var wheel in _wheels)
			if (wheel.Grounded)
				roll += RollingCoefficient(wheel.Surface) * wheel.Load;
		ApplyCentralForce(-velocity.Normalized() * roll);
	}

	/// <summary>Surface rolling coefficient: the tyre's own rolling
	/// resistance plus the surface's sinkage drag.</summary>
	internal float RollingCoefficient(GroundSurface surface)
	{
		return RollingResistance *
			Tyre.Rolling + surface.Rolling * Tyre.Sinkage;
	}

	protected override float SpeedCeiling => Profile.MaxForwardSpeed * 2f;

	public override void _IntegrateForces(PhysicsDirectBodyState3D state)
	{
		ClampRunaway(state);
		// Impact detection: the closing speed against a new contact, measured
		// with last tick's velocity, beyond the threshold is a crash.
		int contacts = state.GetContactCount();
		// The previous velocity is stored before any early return, so the next tick always
		// measures closing speed against this tick's velocity.
		var previousVelocity = _lastVelocity;
		_lastVelocity = state.LinearVelocity;
		// Only a growing contact set counts as a hit: a trigger this body
		// stands in keeps reporting for as long as the overlap lasts.
		bool changed = contacts > _lastContacts;
		_lastContacts = contacts;
		// Characters are not crash partners; any other collider is.
		if (!IsSimulating || !changed) return;
		float worst = 0f;
		int worstIndex = -1;
		for (var i = 0; i < contacts; i++)
		{
			var other = state.GetContactColliderObject(i) as CharacterBody3D;
			if (other is null)
			{
				var closeInterval = previousVelocity - state.GetContactColliderVelocityAtPosition(i);
				// Closing speed along the contact normal from last tick's velocity. Only the
				// largest positive value among non-character colliders is kept.
				var speed = (float)(-closeInterval.Dot(state.GetContactLocalNormal(i)));
				if (speed > worst)
				{
					worst = speed;
					worstIndex = i;
				}
			}
		}
		if (worst > Profile.CrashSpeed)
		{
			GD.Print($"[vehicles] {Record.Id} struck " +
				$"{(state.GetContactColliderObject(worstIndex) as Node)?.Name ?? "?"}: " +
				$"closing {worst:0.0} m/s, own " +
				$"{previousVelocity.Length():0.0}, its " +
				$"{state.GetContactColliderVelocityAtPosition(worstIndex).Length():0.0}");
			// Damage grows past the crash threshold. For example, closing at 26 m/s with
			// CrashSpeed 8 gives (26 − 8) / 18 = 1.0.
			CallDeferred(Car.MethodName.Crash, (worst - Profile.CrashSpeed) / 18f, worst);
		}
		// The strike marks the panel at its own point (deferred like the
		// crash itself).
		if (worstIndex >= 0 && worst > Profile.CrashSpeed * 0.5f)
		{
			var point = state.GetContactLocalPosition(worstIndex);
			var normal = state.GetContactLocalNormal(worstIndex);
			float hardness = worst / Profile.CrashSpeed;
			// Contact data is copied into locals now, because the deferred call runs after this
			// callback has returned.
			Callable.From(() => ShowStrike(point, normal, worst, hardness)).CallDeferred();
		}
	}

	private void Crash(float damage, float impact)
	{
		ulong now = Time.GetTicksMsec();
		// Hits within 600 ms of the last one are ignored, so a single impact reported by both
		// contact and ground paths counts once.
		if (now - _lastCrashMs < 600)
			return;
		_lastCrashMs = now;
		// Helmsman skill: a well-driven car takes fewer crash hits.
		float health = Record.Health - damage * HelmSkillFactor("crashDamage");
		GD.Print($"[vehicles] {Record.Id} hit at {impact:0.0} m/s -> health {health:0.00}");
		Field?.ReportDamage(this, health, -1,
			health <= 0f ? "It is a write-off." : "Crash!");
	}

	protected override void OnGroundImpact(float speed)
	{
		if (speed > Profile.CrashSpeed)
			Crash((speed - Profile.CrashSpeed) / 18f, speed);
	}

	private void StepRest(float dt)
	{
		bool atRest = Pilot == null && !_engineOn && !AfloatAndSettling &&
				LinearVelocity.Length() < 0.15f &&
				AngularVelocity.Length() < 0.1f;
		_restTimer = atRest ? _restTimer + dt : 0f;
		if (_restTimer > 1.5f)
		{
			// Negative infinity stays there under further additions, so the park request fires
			// only once until the car moves or control changes and the timer resets to 0.
			_restTimer = float.NegativeInfinity;
			Field?.RequestPark(this);
		}
	}

	internal override void OnControlChanged()
	{
		_restTimer = 0f;
		// Wheels spin up from rest again on the next tick.
		foreach (var wheel in _wheels)
			wheel.Omega = 0f;
	}

	// --- Descriptor-driven wheels --------------------------------------------

	/// <summary>Wheel count and each wheel's accumulated spin angle.</summary>
	internal int WheelCount => _wheels.Length;
	internal float WheelSpinAt(int index) => _wheels[index].Spin;

	/// <summary>Sets every wheel's angular speed.</summary>
	internal void SetWheelOmega(float omega)
	{
		foreach (var wheel in _wheels)
			wheel.Omega = omega;
	}

	private void PoseWheels()
	{
		foreach (var wheel in _wheels)
		{
			if (wheel.Node is null) continue;
			wheel.Node.Position = wheel.MountLocal + Vector3.Down *
				wheel.Length;
			wheel.Node.Basis = new Basis(Vector3.Up, wheel.Steer) *
				new Basis(Vector3.Right, wheel.Spin) * wheel.RestBasis;
		}
		for (int a = 0; a < AxleCount; a++)
			PoseAxle(_axleNodes[a], LeftOf(a), RightOf(a));
	}

	private void PoseAxle(Node3D axle, Wheel left, Wheel right)
	{
		// The axle node follows the pair's centre height and its roll.
		if (axle is null) return;
		float l = (float)(left.MountLocal.Y - left.Length);
		float r = (float)(right.MountLocal.Y - right.Length);
		axle.Position = new Vector3(axle.Position.X, (l + r) * 0.5f, axle.Position.Z);
		// The axle rolls by the angle between the two wheel heights across the track. The floor of
		// 0.1 keeps the angle defined when the track is zero.
		axle.Rotation = new Vector3(0.0f, 0.0f, Mathf.Atan2(r - l, Mathf.Max(_track, 0.1f)));
	}

	/// <summary>Per-frame wheel spin from each wheel's angular speed.</summary>
	protected override void PresentFrame(float dt)
	{
		foreach (var wheel in _wheels)
		{
			wheel.Spin = Spin.Advance(wheel.Spin, -wheel.Omega, dt, Mathf.Tau);
			if (wheel.Node is not null)
				wheel.Node.Basis = new Basis(Vector3.Up, wheel.Steer) *
					new Basis(Vector3.Right, wheel.Spin) * wheel.RestBasis;
		}
	}

	protected override void Present(float dt)
	{
		StepTailLift(dt);
		float steerFraction = SteerFraction;

		// Off the integrator the wheels follow the body's own motion.
		if (!IsSimulating)
		{
			var forward = -GlobalBasis.Z;
			float forwardSpeed = (float)Motion.Dot(forward);
			float steer = steerFraction * Mathf.DegToRad(MaxSteerAngle);
			foreach (var wheel in _wheels)
			{
				wheel.Omega = forwardSpeed / wheel.Radius;
				wheel.Steer = wheel.Steered ? steer : 0f;
				// Off the integrator the suspension sits at static sag.
				wheel.Length = SuspensionTravel - _staticSag;
			}
			PoseWheels();
			ForwardSpeed = forwardSpeed;
		}

		// Helm.
		if (_steeringWheel is not null)
		{
			float rake = Mathf.DegToRad(Profile.SteeringRakeDegrees);
			var rakeAxis = new Vector3(0f, Mathf.Sin(rake), Mathf.Cos(rake));
			_steeringWheel.Basis = _steeringRest *
				new Basis(rakeAxis, SteeringWheelAngle(steerFraction));
		}

		// Lights and panel emission need a pilot aboard.
		bool piloted = Pilot is not null;
		var lights = piloted ? Lights : LightMode.Off;
		bool beam = lights == LightMode.Headlights;
		bool brakeLit = piloted && (StateFlags & FlagBraking) != 0;

		if (_lampLeft is not null && _lampRight is not null)
		{
			bool lampsOn = lights != LightMode.Off;
			float lampEnergy = beam ? 5f : 0.6f;
			float lampRange = beam ? 65f : 16f;
			foreach (var lamp in new[] { _lampLeft, _lampRight })
			{
				lamp.Visible = lampsOn;
				lamp.LightEnergy = lampEnergy;
				lamp.SpotRange = lampRange;
			}
		}
		if (_lampBar is not null)
			_lampBar.Visible = beam;
		if (_headLightMaterial is not null)
			_headLightMaterial.EmissionEnergyMultiplier = lights switch
			{
				LightMode.Headlights => 6.0f,
				LightMode.Daylight => 2.2f,
				_ => 0f,
			};
		if (_lightBarMaterial is not null)
			_lightBarMaterial.EmissionEnergyMultiplier = beam ? 7f : 0f;
		if (_tailLightMaterial is not null)
			_tailLightMaterial.EmissionEnergyMultiplier = brakeLit ? 4f
				: lights == LightMode.Off ? 0f : beam ? 1.2f : 0.6f;

		// Doors animate toward their timed-open state at a fixed rate.
		for (int i = 0; i < _doors.Length; i++)
		{
			_doorTimer[i] = Mathf.Max(0f, _doorTimer[i] - dt);
			// At 4.5 per second a door swings fully in about 0.22 s.
			_doorOpen[i] = Mathf.MoveToward(_doorOpen[i], _doorTimer[i] > 0f ? 1f : 0f,
				4.5f * dt);
			var doorNode = _doors[i];
			if (doorNode is not null)
				doorNode.Rotation = new Vector3(0f, DoorNodes[i].Item2 *
					Mathf.DegToRad(DoorOpenAngle) *
					_doorOpen[i], 0f);
		}

		// Ground dust from the rear wheels' surface.
		if (_dustLeft is not null && _dustRight is not null)
		{
			float speed = Mathf.Abs(ForwardSpeed);
			var world = WorldRuntime.Current;
			// Dust only rises within 0.6 m of the terrain height below the body.
			bool onGround = world is not null &&
				GlobalPosition.Y - world.HeightAt((float)GlobalPosition.X,
					(float)GlobalPosition.Z) < 0.6f;
			// At a standstill a running engine still kicks up a little dust
			// with throttle.
			float creep = speed < 6f && EngineOn ? Throttle * 0.6f : 0f;
			float rate = onGround
				? Mathf.Max(Mathf.SmoothStep(2f, 16f, speed), creep)
				: 0f;
			// Below the water line the dust comes from what lies at the
			// body's position rather than from the wheel's surface.
			var onWater = world is not null &&
				world.HeightAt((float)GlobalPosition.X, (float)GlobalPosition.Z) < 0f;
			// The last axle's left wheel supplies the surface for both dust emitters.
			var reference = LeftOf(AxleCount - 1).Surface;
			var (tint, dusty) = onWater
				? GroundDust.SurfaceAt(GlobalPosition)
				: (reference.DustTint, reference.Dustiness);
			_dustLeft.Feed(rate, tint, dusty, dt);
			_dustRight.Feed(rate, tint, dusty, dt);
		}
		LayMarks(dt);

		// Engine sound follows RPM, throttle and engine state.
		_audio?.Drive(EngineOn ? Mathf.Max(Rpm, IdleRpm / RedlineRpm) : Rpm, 
			Throttle, EngineOn);
	}

	// --- Found-object view ----------------------------------------------------

	/// <summary>Hand grips on the steering wheel rim for the helm seat: two
	/// points on the raked rim, with each hand's cylinder axis and facing.</summary>
	public override bool HandGrips(Vehicle.Seat seat,
		out Vehicle.ControlGrip left, out Vehicle.ControlGrip right)
	{
		left = right = default;
		if (!seat.IsHelm || _steeringWheel is null ||
			!_steeringWheel.IsInsideTree()) return false;

		// The rim plane is the wheel face, its normal from the rake alone.
		float rake = Mathf.DegToRad(Profile.SteeringRakeDegrees);
		var baseNormal = new Vector3(0f, Mathf.Sin(rake), Mathf.Cos(rake));
		var axle = Vector3.Right;
		var rim = baseNormal.Cross(axle).Normalized();
		// The rim's up direction is flipped when needed so the grips never end up below the hub.
		if (rim.Y < 0f) rim = -rim; // the rim's top stays up at any rake

		float radius = Profile.SteeringRimRadius;
		// Each grip sits 80° from the rim's top toward its side.
		float grip = Mathf.Sin(Mathf.DegToRad(80f));
		float deep = Mathf.Cos(Mathf.DegToRad(80f));
		// Grip points are given relative to the rest pose and carried into
		// the wheel's current transform.
		var tidy = _steeringRest.Inverse();
		var wheelTransform = _steeringWheel.GlobalTransform;
		var lastWheelBasis = wheelTransform.Basis.Orthonormalized() * tidy;
		var offLeft = -axle * grip + rim * deep;
		var offRight = axle * grip + rim * deep;
		// Offsets are posed in the rest frame, and undoing the rest basis applies only the
		// steering turn.
		var leftPoint = wheelTransform * (tidy * (offLeft * radius));
		var rightPoint = wheelTransform * (tidy * (offRight * radius));

		var twistAxis = (lastWheelBasis * baseNormal).Normalized();
		var normalLeft = (lastWheelBasis * offLeft).Normalized();
		var normalRight = (lastWheelBasis * offRight).Normalized();

		// Cylinder axes run along the rim; the hands face inward and
		// slightly along the wheel's axis.
		var twistLeftAxis = normalLeft.Cross(twistAxis).Normalized();
		var twistRightAxis = twistAxis.Cross(normalRight).Normalized();
		// Hands face the hub, tipped a quarter along the wheel axis.
		var facingLeft = (-normalLeft + twistAxis * 0.25f).Normalized();
		var facingRight = (-normalRight + twistAxis * 0.25f).Normalized();
		left = Vehicle.ControlGrip.ForLeftCylinder(
			leftPoint, twistLeftAxis, facingLeft,
			0.08f, 0.03f);
		right = Vehicle.ControlGrip.ForRightCylinder(
			rightPoint, twistRightAxis, facingRight, 0.08f, 0.03f);
		return true;
	}

	/// <summary>The hand grip points alone.</summary>
	public override bool HandTargets(Vehicle.Seat seat,
		out Vector3 left, out Vector3 right)
	{
		if (HandGrips(seat, out var l, out var r))
		{
			left = l.Point;
			right = r.Point;
			return true;
		}
		left = right = Vector3.Zero;
		return false;
	}

	protected override Color HullColour => Profile.HullColour;

	protected override void AddWreckPieces(Node3D dressing,
		RandomNumberGenerator rng, float reach)
	{
		// A loose tyre: the wheel radius and the profile's tyre width, in
		// rubber.
		float radius = _wheels.Length > 0 ? _wheels[0].Radius : 0.42f;
		var tyre = new CylinderMesh
		{
			TopRadius = radius, BottomRadius = radius,
			Height = Profile.TyreWidth, RadialSegments = 18,
		};
		AddWreckPiece(tyre, Rubber(), rng, reach,
			Profile.TyreWidth * 0.5f,
			new Vector3(rng.RandfRange(-0.08f, 0.08f),
				rng.RandfRange(0f, Mathf.Pi * 2f),
				rng.RandfRange(-0.08f, 0.08f)));
	}

	protected override Vector3 AirIntake => Profile.AirIntake;
	protected override float FloodSeconds => Profile.FloodSeconds;

	protected override void DrownEngine()
	{
		_engineOn = false;
		_startTimer = 0f;
	}

	/// <summary>The three light surfaces whose emission this script drives.</summary>
	protected override bool OwnsGlow(MeshInstance3D mesh) =>
		mesh.Name == "Headlights" || mesh.Name == "Taillights" ||
		mesh.Name == "LightBar";

	/// <summary>Tyre marks: one trail per wheel at its contact, darkened by
	/// slip.</summary>
	private void LayMarks(float dt)
	{
		var field = SkidMarks.Current;
		var world = WorldRuntime.Current;
		if (field is null || world is null || dt <= 0f) return;

		var upAxis = GlobalBasis.Y;
		for (var i = 0; i < _wheels.Length; i++)
		{
			var wheel = _wheels[i];
			long key = SkidMarks.KeyOf(this, i);

			Vector3 contact;
			Vector3 normal;
			bool ground;
			if (IsSimulating)
			{
				contact = wheel.Contact;
				normal = wheel.Normal;
				ground = wheel.Grounded;
			}
			else
			{
				// Off the integrator the contact is the hub dropped one radius along body-up, then
				// snapped to the terrain.
				contact = GlobalTransform * wheel.HubLocal - upAxis * wheel.Radius;
				float h = world.HeightAt((float)contact.X, (float)contact.Z);
				// The wheel counts as grounded only when the body is upright and within 0.3 m of
				// the terrain.
				ground = upAxis.Y > 0.5f && contact.Y - h < 0.3f;
				contact.Y = h;
				normal = Vector3.Up;
				RefreshSurface(wheel, contact);
			}

			// The first sample has no previous point, so its velocity is zero and no mark starts.
			var wheelVelocity = wheel.MarkPrimed
				? (contact - wheel.MarkFrom) / dt : Vector3.Zero;
			wheel.MarkFrom = contact;
			wheel.MarkPrimed = true;

			float speed = (float)wheelVelocity.Length();
			// Slow, airborne, underwater or jumping points above 80 m/s break the trail.
			if (!ground || speed < 0.6f || speed > 80f ||
				world.HeightAt((float)contact.X, (float)contact.Z) < 0f)
			{
				field.Stop(key, contact); // a gap, not a bridged reach
				continue;
			}

			// Slip angle: sideways speed through the steered contact plane.
			var axle = -(GlobalBasis * new Basis(Vector3.Up, wheel.Steer)).Z;
			var rolling = axle.Cross(normal).Normalized();
			// Marks start above 1.2 m/s of sideways speed and reach full darkness at 4.2 m/s.
			float slip = Mathf.Clamp(((float)Mathf.Abs(wheelVelocity.Dot(rolling)) - 1.2f) / 3f,
				0f, 1f);

			if (IsSimulating)
			{
				// Longitudinal slip and the power slide darken live physics
				// marks.
				slip = Mathf.Max(slip, Mathf.Clamp(
					(Mathf.Abs(wheel.SlipRatio) - 0.2f) / 0.6f, 0f, 1f));
				// A handbraked rear wheel above 2 m/s always lays a full-dark mark.
				if (_handbrake && !wheel.Front && speed > 2f) slip = 1f;
			}

			// Surfaces that take ruts lay a trace while rolling, even with no
			// slip.
			var surface = wheel.Surface;
			// On rutting surfaces the trace reaches 0.7 at 3 m/s.
			float rut = surface.Ruts
				? 0.7f * Mathf.Clamp(speed / 3f, 0f, 1f)
				: 0f;
			float intensity = MathF.Max(slip, rut);
			if (intensity < 0.05f)
				field.Stop(key, contact);
			else
				field.Lay(key, contact, normal, TyreWidth, surface, intensity);
		}
	}
}
