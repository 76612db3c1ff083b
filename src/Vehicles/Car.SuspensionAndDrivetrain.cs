using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// The wheeled vehicle: suspension, engine and steering on each axle.
///
/// The wheels do not sit under the body; the body is lowered onto them. Each corner
/// is a <see cref="Wheel"/>, but it is a cylinder — the tyre at its radius and the
/// tread's width — swept between the body and the ground. So it goes over a kerb,
/// lifts off at a crest and tips its side on as readily as it rolls.
/// </summary>
public sealed partial class Car : Vehicle
{
	/// <summary>How far the nose points up, in degrees; negative when it points down.</summary>
	private float NosePitchDegrees =>
		(float)Mathf.RadToDeg(Mathf.Asin(Mathf.Clamp(-GlobalBasis.Z.Normalized().Y, -1d, 1d)));

	/// <summary>Whether the transfer case is in low range.</summary>
	public bool InLowRange => _lowRange;

	/// <summary>
	/// Whether the car is in two-wheel drive. While it is not simulated, the saved
	/// state flags are read instead.
	/// </summary>
	public bool TwoWheelDrive => IsSimulating ? _twoWheel : (StateFlags & FlagTwoWheel) != 0;

	/// <summary>Whether the lockers are in. While it is not simulated, the saved state flags are read instead.</summary>
	public bool LockersIn => IsSimulating ? _lockers : (StateFlags & FlagLockers) != 0;

	/// <summary>What the drive line is called, from the wheel count and the loadout.</summary>
	public string DriveLabel => DriveLabelFor(_wheels.Length, FrontAxles(), TwoWheelDrive, LockersIn);

	/// <summary>
	/// What a drive line is called, from its wheel count, how many front axles it has,
	/// whether it is in two-wheel drive and whether the lockers are in.
	/// </summary>
	internal static string DriveLabelFor(int wheels, int frontAxles, bool twoWheel, bool lockers)
	{
		// Four wheels with one front axle: 4 driven, or 2 in two-wheel drive. Six wheels: 6x6, or
		// 6x4.
		int driven = twoWheel ? wheels - (frontAxles * 2) : wheels;
		// Only a four-wheeler is named "nWD"; the rest are "wheels x driven".
		string label = wheels == 4 ? $"{driven}WD" : $"{wheels}x{driven}";
		return lockers ? label + " LOCK" : label;
	}

	/// <summary>The loadout the simulation is turning on.</summary>
	internal (bool TwoWheel, bool Lockers) Selected => (_twoWheel, _lockers);

	private int FrontAxles()
	{
		int count = 0;
		for (int i = 0; i < AxleCount; i++) if (LeftOf(i).Front) count++;
		return count;
	}

	/// <summary>
	/// Two-wheel drive. Only the bodies whose profile lets the drive be selected
	/// take it; the others are always in four-wheel drive.
	/// </summary>
	internal void SetTwoWheel(bool twoWheel)
	{
		if (twoWheel == _twoWheel) return;
		// Only turning two-wheel drive on can be refused; turning it off always goes through.
		if (twoWheel && !Profile.SelectableDrive)
		{
			Field?.Tell(Pilot, "This one is always in four-wheel drive.");
			return;
		}
		_twoWheel = twoWheel;
		// Two-wheel drive leaves low range and its latch, and low range does not engage while it
		// is on.
		if (_twoWheel) { _lowRange = false; _lowRangeLatched = false; }
		Field?.Tell(Pilot, _twoWheel
			? "Two-wheel drive: the front axle is out."
			: "Four-wheel drive.");
	}

	/// <summary>
	/// The lockers. Only on bodies that have them, and they go in only below
	/// <see cref="LockerSpeed"/>.
	/// </summary>
	internal void SetLockers(bool locked)
	{
		if (locked == _lockers) return;
		if (locked && !Profile.Lockers)
		{
			Field?.Tell(Pilot, "It has no lockers.");
			return;
		}
		// The speed is taken either way, so reversing fast blocks the lockers too.
		if (locked && Mathf.Abs(ForwardSpeed) > LockerSpeed)
		{
			Field?.Tell(Pilot, "Slow down: the lockers go in below 30 km/h.");
			return;
		}
		_lockers = locked;
		Field?.Tell(Pilot, _lockers
			? "Lockers in: both wheels on each axle turn together. It steers wide."
			: "Lockers out.");
	}

	/// <summary>Binds N to the drive mode and K to the lockers, where those actions are not mapped yet.</summary>
	public static void EnsureKeys()
	{
		foreach ((string name, Key key) in new[] {
			(DriveModeAction, Key.N), (DiffLockAction, Key.K)
		})
		{
			// An action already in the map is left, so a rebinding keeps its keys.
			if (InputMap.HasAction(Interned.Name(name))) continue;
			InputMap.AddAction(name, 0.2f);
			InputMap.ActionAddEvent(name, new InputEventKey { PhysicalKeycode = key });
		}
	}

	/// <summary>
	/// The pedal that makes the car go, which on reverse is the other one.
	/// </summary>
	private float DrivePedal => _gear >= 0 ? _throttle : _brake;

	/// <summary>
	/// The pedal that stops it, mirrored the same way.
	/// </summary>
	private float FootBrake => _gear >= 0 ? _brake : _throttle;

	private void UpdateSteering(float dt)
	{
		float absSpeed = Mathf.Abs(ForwardSpeed);

		// Max angle, interpolated from speed against the falloff speed.
		float t = Mathf.Clamp(absSpeed / Mathf.Max(SteerFalloffSpeed, 0.001f), 0f, 1f);
		float maxAngle = Mathf.DegToRad(Mathf.Lerp(MaxSteerAngle, HighSpeedSteerAngle, t));

		float target = _steerInput * maxAngle;
		float rate = Mathf.Abs(_steerInput) > 0.01f ? SteerRate : SteerReturnRate;
		// The rate is in full locks per second at the current speed's limit, so the time to full
		// lock stays the same as the lock narrows.
		_rackAngle = Mathf.MoveToward(_rackAngle, target, rate * maxAngle * dt);

		// Ackermann: the inner wheel turns more than the outer, because they
		// sit on different radii of the same circle. r = L / tan(delta).
		float mean = _rackAngle;
		float front = mean;
		float rear = mean;
		// Near centre both wheels take the rack angle, keeping tan out of a division by zero.
		if (Mathf.Abs(mean) > 0.001f)
		{
			float radius = _wheelbase / Mathf.Tan(Mathf.Abs(mean));
			// The inner wheel sits half the track inside the turn; the 0.35 floor keeps the
			// divisor positive when the turn is tighter than half the track. With wheelbase 2.5,
			// track 1.6 and rack 20°: radius 6.87, inner 22.4°, outer 18.1°.
			front = Mathf.Atan(_wheelbase / Mathf.Max(radius - (_track * 0.5f), 0.35f)) * Mathf.Sign(mean);
			rear = Mathf.Atan(_wheelbase / (radius + (_track * 0.5f))) * Mathf.Sign(mean);
		}

		for (int i = 0; i < AxleCount; i++)
		{
			if (!LeftOf(i).Steered) continue;
			// Front holds the inner wheel's angle and rear the outer's; a positive rack turns
			// about Up, toward the left, so the left wheel is then the inner one.
			LeftOf(i).Steer = mean >= 0f ? front : rear;
			RightOf(i).Steer = mean >= 0f ? rear : front;
		}
	}

	// ------------------------------------------------------------------
	// Suspension
	// ------------------------------------------------------------------

	protected override void Simulate(float dt)
	{
		// A zero step would divide by zero in the damper and bump forces.
		if (dt <= 0f) return;

		Vector3 up = GlobalBasis.Y;
		Vector3 forward = -GlobalBasis.Z;
		Vector3 com = GlobalTransform * CenterOfMass;

		ForwardSpeed = (float)LinearVelocity.Dot(forward);

		// Pilot change re-reads the loadout. Once, not every frame.
		if (!ReferenceEquals(Pilot, _lastPilot))
		{
			_lastPilot = Pilot;
			_twoWheel = (StateFlags & FlagTwoWheel) != 0 && Profile.SelectableDrive;
			_lockers = (StateFlags & FlagLockers) != 0 && Profile.Lockers;
		}

		_payloadIn -= dt;
		if (_payloadIn <= 0f)
		{
			_payloadIn = 0.25f;
			UpdatePayload();
			// UpdatePayload may move the centre of mass, and the forces below are applied about
			// it.
			com = GlobalTransform * CenterOfMass;
		}

		ReadInput(dt);
		// The steering must come before the casts, which pose each tyre by its Steer.
		UpdateSteering(dt);
		StepEngine(dt);

		int grounded = 0;
		foreach (Wheel w in _wheels)
		{
			// Every wheel is cast before any force, so both wheels of an axle are current when the
			// springs and sway bars couple them.
			if (CastSuspension(w, up, dt)) grounded++;
		}

		// Without wheels nothing is suspended or driven.
		if (Record.Has("wheels"))
		{
			ApplySuspension(dt, up, com);
			// After the springs: the bar adds to the Load the springs set.
			ApplyAntiRoll(up);
			float axleTorque = UpdateDrivetrain(dt);
			_traceAxle = axleTorque;
			_traceLong = 0f;
			_traceLat = 0f;
			ApplyTyreForces(dt, up, com, axleTorque, grounded);
			ApplyStabilityAssist(up, grounded);
		}
		ApplyResistance(grounded);
		PoseWheels();
		StepRest(dt);

		// The handbrake counts only with a pilot aboard.
		bool braking = FootBrake > 0.05f || (_handbrake && Pilot != null);

		Rpm = _engineRpm / RedlineRpm;
		Throttle = DrivePedal;

		// The steering, offset so that it fits an unsigned byte.
		int steerKey = Mathf.Clamp(
			Mathf.RoundToInt(_rackAngle / Mathf.DegToRad(MaxSteerAngle) * 127f),
			-127, 127) + 128;

		if (Trace)
		{
			_traceIn -= dt;
			if (_traceIn <= 0f)
			{
				_traceIn = TraceEvery;
				GD.Print($"[car] pos={GlobalPosition.Snapped(Vector3.One * 0.01f)} v={ForwardSpeed:0.0} " +
					$"eng={_engineOn} start={_startTimer:0.0} " +
					$"rpm={_engineRpm:0} gear={_gear}{(_lowRange ? "L" : "")} thr={_throttle:0.00} brk={_brake:0.00} " +
					$"hb={_handbrake} grounded={grounded} " +
					$"loads={_wheels[0].Load:0}/{_wheels[1].Load:0}/{_wheels[2].Load:0}/{_wheels[3].Load:0} " +
					$"omega={_wheels[2].Omega:0.0} " +
					$"axle={_traceAxle:0} long={_traceLong:0} lat={_traceLat:0} " +
					$"pitch={NosePitchDegrees:0.0} roll={RollDegrees:0.0} shift={_shiftTimer:0.00} " +
					$"drive={DriveLabel.Replace(' ', '_')} mass={Mass:0} com={CenterOfMass.Snapped(Vector3.One * 0.01f)}");
			}
		}

		// The steering byte takes bits 8 to 15, 1 to 255 with 128 straight ahead; a rack at half
		// lock gives 64 + 128 = 192. No flag may use those bits.
		StateFlags = (_engineOn ? FlagEngineOn : 0)
			| (_lights == LightMode.Headlights ? FlagLights : 0)
			| (_lights == LightMode.Daylight ? FlagDaylight : 0)
			| (braking ? FlagBraking : 0)
			| (_handbrake ? FlagHandbrake : 0)
			// Nobody aboard counts as parked.
			| ((_parkingBrake || Pilot == null) ? FlagParked : 0)
			| (steerKey << SteerShift)
			| (_twoWheel ? FlagTwoWheel : 0)
			| (_lockers ? FlagLockers : 0);
	}

	private void UpdatePayload()
	{
		(float mass, Vector3 centre) = Payload(ChassisMass, CentreOfMassLocal, Seats, Record.Fuel, Profile.FuelTank);
		// Changes under 0.5 kg, and centre shifts under 1 cm, leave the body as it is.
		if (Mathf.Abs(mass - Mass) <= 0.5 && centre.DistanceSquaredTo(CenterOfMass) <= 1f / 10000f) return;
		Mass = mass;
		CenterOfMass = centre;
	}

	/// <summary>
	/// Chassis, occupied seats and petrol, and the centre they put the car on. Only an
	/// occupied seat's share is counted.
	/// </summary>
	internal static (float Mass, Vector3 Centre) Payload(
		float chassis, Vector3 chassisCentre, System.Collections.Generic.IReadOnlyList<Vehicle.Seat> seats,
		float fuelLitres, Vector3 tank)
	{
		float total = chassis;
		Vector3 moment = chassisCentre * chassis;
		foreach (Vehicle.Seat seat in seats)
		{
			if (seat.IsFree) continue;
			total += RiderMass;
			// A rider's mass counts 0.25 above the seat origin.
			moment += (seat.Local.Origin + Vector3.Up * 0.25f) * RiderMass;
		}
		float fuel = Mathf.Max(fuelLitres, 0f) * FuelDensity;
		total += fuel;
		moment += tank * fuel;
		// Chassis 1500 kg centred at (0, 0.5, 0) with 50 kg of fuel at (0, 0.3, 1) gives (0,
		// 0.494, 0.032).
		return (total, moment / Mathf.Max(total, 1f));
	}

	private void StepEngine(float dt)
	{
		_looseGrip = HelmSkillFactor("looseGrip");

		if (_startTimer > 0f)
		{
			// Cranking: RPM climbs and the engine catches at idle.
			_startTimer -= dt;
			_engineRpm = Mathf.MoveToward(_engineRpm, 300f, 900f * dt);
			if (_startTimer <= 0f)
			{
				_engineOn = true;
				_engineRpm = IdleRpm;
			}
		}

		// A car out of fuel, or not repaired, stops.
		if (_engineOn)
		{
			if (!Record.IsRepaired || Record.Fuel <= 0f)
			{
				_engineOn = false;
				Field?.Tell(Pilot, Record.Fuel <= 0f ? "Out of fuel." : "The engine has died.");
			}
		}

		// The driver clambering out of a running car switches it off.
		if (Pilot == null && _engineOn) _engineOn = false;

		if (_engineOn)
		{
			// Litres a minute: an idle floor plus the pedal's share at the revs.
			float burn = (0.06f
				+ LowRangePedal * DrivePedal * (_engineRpm / RedlineRpm))
				* Profile.FuelBurnScale
				* (_twoWheel ? 0.94f : 1f)
				* HelmSkillFactor("fuelBurn");
			// Minutes to seconds. Fuel stops at zero, and the engine dies on the next step.
			Record.Fuel = Mathf.Max(0f, Record.Fuel - burn * dt / 60f);
		}
	}

	// ------------------------------------------------------------------
	// Wheels — a cylinder, swept from the body's wheel house to the ground
	// ------------------------------------------------------------------

	private PhysicsRayQueryParameters3D GroundQuery(Vector3 from, Vector3 to)
	{
		// The query is built once, with the car's own RID excluded so it does not strike its own
		// body; each call overwrites From and To on the shared object.
		_groundQuery ??= PhysicsRayQueryParameters3D.Create(
			from, to, GroundMask, new Godot.Collections.Array<Rid> { GetRid() });
		_groundQuery.From = from;
		_groundQuery.To = to;
		return _groundQuery;
	}

	private PhysicsShapeQueryParameters3D WheelQuery(
		CylinderShape3D shape, Transform3D transform, Vector3 motion)
	{
		_wheelQuery ??= new PhysicsShapeQueryParameters3D
		{
			CollisionMask = ObstacleMask,
			CollideWithBodies = true,
			CollideWithAreas = false,
			Exclude = new Godot.Collections.Array<Rid> { GetRid() },
		};
		_wheelQuery.Shape = shape;
		_wheelQuery.Transform = transform;
		_wheelQuery.Motion = motion;
		return _wheelQuery;
	}

	/// <summary>
	/// Whether a surface with this normal can be driven on: a steeper one is a wall
	/// to drive into, not a slope to climb.
	/// </summary>
	internal static bool IsClimbableNormal(Vector3 normal, Vector3 up) => normal.Dot(up) >= ClimbMinCos;

	/// <summary>A contact that may carry a wheel: climbable, and the hub stands well above it.</summary>
	internal static bool IsClimbableContact(
		Vector3 contact, Vector3 normal, Vector3 currentHub, Vector3 up, float wheelRadius) =>
		IsClimbableNormal(normal, up) && (currentHub - contact).Dot(up) >= wheelRadius * ClimbMinHubClearance;

	/// <summary>
	/// How far up the contact normal a cylinder of this radius and width rests, with its axle at
	/// <paramref name="axleDir"/>.
	/// </summary>
	internal static float CylinderSupportDistance(float radius, float halfWidth, Vector3 axleDir, Vector3 normal)
	{
		float along = (float)Mathf.Abs(normal.Dot(axleDir));
		// A normal square to the axle, as on flat ground, gives the radius; one along the axle, as
		// a wall beside the tyre, gives the half width. At 45° it is 0.707 × (radius + half
		// width).
		return radius * Mathf.Sqrt(Mathf.Max(0f, 1f - along * along)) + halfWidth * along;
	}

	/// <summary>How steep it is along the way the car is going, not across it.</summary>
	internal static float ObstacleSlopeDegrees(Vector3 normal, Vector3 travelDir)
		=> Mathf.RadToDeg(Mathf.Asin((float)Mathf.Clamp((-normal).Dot(travelDir), 0d, 1d)));

	/// <summary>
	/// How steep is the thing the car is climbing, along the way it is going: the
	/// steepest obstacle a grounded wheel is pressing.
	/// </summary>
	private float ObstacleClimbDegrees(bool reversing)
	{
		// Forward is the basis's -Z, not the velocity's.
		Vector3 travel = reversing ? GlobalBasis.Z : -GlobalBasis.Z;
		float most = 0f;
		foreach (Wheel wheel in _wheels)
			if (wheel.Grounded && wheel.OnObstacle)
				most = Mathf.Max(most, ObstacleSlopeDegrees(wheel.Normal, travel));
		return most;
	}

	private bool CastSuspension(Wheel wheel, Vector3 up, float dt)
	{
		// Taken before the cast changes the length; the damper speed is the difference.
		wheel.LastLength = wheel.Length;
		// Obstacle and bump state is cleared each step, so a wheel that has left a kerb keeps no
		// push from it.
		wheel.OnObstacle = false;
		wheel.ObstacleSurface = null;
		wheel.OverBump = 0f;
		wheel.BumpActive = false;
		PhysicsDirectSpaceState3D space = GetWorld3D().DirectSpaceState;
		Vector3 hub = GlobalTransform * wheel.MountLocal;
		// How far the suspension may lengthen: travel past the hub, plus the radius resting on it.
		Vector3 reach = hub - up * (SuspensionTravel + wheel.Radius);

		bool grounded = false;
		Vector3 contact = Vector3.Zero, normal = Vector3.Up;
		float length = SuspensionTravel;
		SurfaceKind? surface = null;
		float overBump = 0f;
		bool overObstacle = false;

		// The ground, straight down from the hub.
		Godot.Collections.Dictionary down = space.IntersectRay(GroundQuery(hub, reach));
		if (down.Count > 0)
		{
			Vector3 groundContact = down[Interned.Key("position")].AsVector3();
			Vector3 groundNormal = down[Interned.Key("normal")].AsVector3().Normalized();
			if (IsClimbableNormal(groundNormal, up))
			{
				grounded = true;
				contact = groundContact;
				normal = groundNormal;
				length = (float)Mathf.Clamp(hub.DistanceTo(groundContact) - wheel.Radius, 0d, SuspensionTravel);
				surface = ObstacleSurfaceOf(down[Interned.Key("collider")].AsGodotObject());
			}
		}
		else
		{
			// No collider below: where the terrain's collision has not been
			// streamed in yet, its height is asked directly.
			WorldRuntime terrainWorld = WorldRuntime.Current;
			// Only for a body more upright than 60°, and also when there is no streamer.
			if (terrainWorld != null && up.Y > 0.5f && terrainWorld.Streamer?.HasCollisionAt(hub) != true)
			{
				float height = terrainWorld.HeightAt((float)hub.X, (float)hub.Z);
				// The gap is measured along the tilted suspension axis: a 0.9 gap with up.Y at 0.9
				// is a length of 1.0.
				float axisLength = (float)((hub.Y - height) / Mathf.Max(up.Y, 0.5f));
				if (axisLength <= SuspensionTravel + wheel.Radius)
				{
					grounded = true;
					contact = hub - up * Mathf.Max(axisLength, 0f);
					normal = Vector3.Up;
					length = (float)Mathf.Clamp(hub.DistanceTo(contact) - wheel.Radius, 0d, SuspensionTravel);
				}
			}
		}

		// The tyre, in its own shape, swept from the body to the ground. A wheel
		// is a cylinder at its radius and the tread's width, upright with the
		// steering on it, so a kerb is struck by its edge and a crest lifts the
		// wheel off the ground.
		if (wheel.TyreShape != null)
		{
			Basis turned = GlobalBasis * new Basis(Vector3.Up, wheel.Steer);
			// A Godot cylinder's axis is its Y; a quarter turn about Back lays it along X, the
			// axle.
			Basis axised = new Basis(Vector3.Back, (float)(Mathf.Pi / 2));
			Basis pose = (turned * axised).Orthonormalized();
			// The tyre's own axle.
			Vector3 axleDir = turned.X.Normalized();
			float radius = wheel.Radius;
			float allowed = radius + SuspensionTravel;

			// The sweep starts one radius above the hub and ends at full travel below it, so a
			// kerb higher than the hub is still found.
			Vector3 originAt = hub + up * radius;
			Vector3 downward = -up * allowed;
			PhysicsShapeQueryParameters3D cast = WheelQuery(
				wheel.TyreShape, new Transform3D(pose, originAt), downward);

			// Cast, then rest with a whisker of allowance so there is a contact to read.
			float[] fractions = space.CastMotion(cast);
			// CastMotion gives [safe, unsafe]; a safe fraction of 1 means nothing was struck, and
			// 0 means the tyre already overlaps at its start.
			if (fractions.Length == 2)
			{
				float safe = fractions[0];
				float restFraction = fractions[1];

				bool useful = false;
				if (safe < 1f && safe > 0f)
				{
					// The rest pose goes 0.002 past the unsafe fraction, so the tyre touches and
					// GetRestInfo has a contact to report.
					float fraction = Mathf.Min(1f, restFraction + 0.002f);
					cast.Transform = new Transform3D(pose, originAt + downward * fraction);
					cast.Motion = Vector3.Zero;
					Godot.Collections.Dictionary info = space.GetRestInfo(cast);
					if (info.Count > 0)
					{
						Vector3 point = info[Interned.Key("point")].AsVector3();
						Vector3 normalOut = info[Interned.Key("normal")].AsVector3().Normalized();
						// How far the cylinder stands above it.
						float axis = allowed * safe - radius;

						// Climbability is judged from the ray's length when it found ground, else
						// from last step's.
						Vector3 centreBase = hub - up * (grounded ? length : wheel.Length);
						if (IsClimbableContact(point, normalOut, centreBase, up, radius)
							&& axis <= SuspensionTravel)
						{
							// A contact the wheel can climb carries it, which is what lifts it off a kerb.
							float liftLength = Mathf.Clamp(axis, 0f, SuspensionTravel);
							// Below the tyre's static point the tread stands in the surface; that is pushed back as an over-bump.
							float overCompression = Mathf.Clamp(-axis, 0f, SuspensionTravel * 0.5f);
							// The cylinder replaces the ray's ground only if the ray found none or
							// the tread meets something at least 5 mm higher.
							if (!grounded || axis < length - 0.005f)
							{
								grounded = true;
								contact = point;
								normal = normalOut;
								length = liftLength;
								overBump = overCompression;
								overObstacle = true;
								// The tread rests on it, so whatever it is made of is under the wheel.
								ulong id = info[Interned.Key("collider_id")].AsUInt64();
								surface = id == 0 ? null : ObstacleSurfaceOf(GodotObject.InstanceFromId(id));
							}
						}
						else
						{
							useful = true;
						}
					}
				}
				else if (safe <= 0f)
				{
					useful = true;
				}

				if (useful)
				{
					// A contact the wheel has not climbed pushes the body aside, by how far the
					// tread's support overlaps it at the wheel's current length.
					Vector3 at = hub - up * (grounded ? length : wheel.Length);
					cast.Transform = new Transform3D(pose, at);
					cast.Motion = Vector3.Zero;
					Godot.Collections.Dictionary override_ = space.GetRestInfo(cast);
					if (override_.Count > 0)
					{
						Vector3 point = override_[Interned.Key("point")].AsVector3();
						Vector3 normalOut = override_[Interned.Key("normal")].AsVector3().Normalized();
						if (!IsClimbableContact(point, normalOut, at, up, wheel.Radius))
						{
							// How far the support of the tread lies up the contact normal.
							float support = CylinderSupportDistance(wheel.Radius, TyreWidth * 0.5f, axleDir, normalOut);
							float overlap = (float)Mathf.Max(0d, support - (at - point).Dot(normalOut));
							if (overlap > 0.002f)
							{
								wheel.BumpActive = true;
								wheel.BumpPoint = point;
								wheel.BumpNormal = normalOut;
								wheel.BumpDepth = overlap;
							}
						}
					}
				}
			}
		}

		// A wheel that found nothing is not counted grounded.
		if (!grounded)
		{
			// Dropping: the suspension relaxes to its free length.
			return Airborne(wheel, dt);
		}

		wheel.Grounded = true;
		wheel.Contact = contact;
		wheel.Normal = normal;
		wheel.Length = length;
		wheel.OverBump = overBump;
		wheel.OnObstacle = overObstacle;
		wheel.ObstacleSurface = surface;
		return true;
	}

	private bool Airborne(Wheel wheel, float dt)
	{
		wheel.Grounded = false;
		// Droops toward full travel at DroopSpeed; its load is zero while airborne.
		wheel.Length = Mathf.Min(SuspensionTravel, wheel.Length + DroopSpeed * dt);
		wheel.Load = 0f;
		return false;
	}

	private void ApplySuspension(float dt, Vector3 up, Vector3 com)
	{
		for (int i = 0; i < AxleCount; i++)
		{
			Wheel left = LeftOf(i);
			Wheel right = RightOf(i);
			// Compression per wheel: travel less what it rests at.
			float leftCompression = SuspensionTravel - left.Length;
			float rightCompression = SuspensionTravel - right.Length;
			// A beam axle shares an obstacle under one wheel with the other.
			float rest = (leftCompression + rightCompression) * 0.5f;
			bool coupled = left.Beam && left.Grounded && right.Grounded;
			// The bump stop still reads the raw compression, not the shared one.
			Spring(left, coupled ? rest + ((leftCompression - rest) * 0.55f) : leftCompression, leftCompression, dt, up);
			Spring(right, coupled ? rest + ((rightCompression - rest) * 0.55f) : rightCompression, rightCompression, dt, up);
			ApplyWheelBump(left, up, com, dt);
			ApplyWheelBump(right, up, com, dt);
		}
	}

	private void ApplyWheelBump(Wheel wheel, Vector3 up, Vector3 com, float dt)
	{
		if (!wheel.BumpActive) return;

		// A face looking upward pushes only across; its vertical part belongs to the spring. A
		// face looking down pushes along its whole normal.
		float vertical = (float)wheel.BumpNormal.Dot(up);
		Vector3 horizontal = vertical > 0f
			? wheel.BumpNormal - up * vertical
			: wheel.BumpNormal;
		if (horizontal.LengthSquared() < 0.001f) return;
		horizontal = horizontal.Normalized();

		Vector3 contactVelocity = LinearVelocity + AngularVelocity.Cross(wheel.BumpPoint - com);
		// Speed of the contact into the face; a contact moving away gives nothing.
		float outward = (float)-contactVelocity.Dot(horizontal);
		// The tread's own pressure, scaled to the spring's.
		float spring = wheel.SpringRate * 4f;
		// A force that would take out 40% of the closing speed in one step.
		float inertia = ContactMass(wheel.BumpPoint - com, horizontal) * 0.4f / Mathf.Max(dt, 0.0001f);
		// Capped at two and a half times the car's weight, so a deep overlap cannot throw it.
		float magnitude = (float)Mathf.Clamp(wheel.BumpDepth * spring + Mathf.Max(outward, 0f) * inertia,
			0d, Mass * 9.81f * 2.5);
		if (magnitude > 0f)
			ApplyForce(horizontal * magnitude, wheel.BumpPoint - GlobalPosition);
	}

	private void Spring(Wheel wheel, float sprung, float compression, float dt, Vector3 up)
	{
		if (!wheel.Grounded) return;

		// F = k·x + c·v. The relative speed of body and wheel along the axis.
		float force = wheel.SpringRate * sprung;
		// Positive while the wheel shortens, which is compression. The clamp keeps a length that
		// jumps onto a kerb in one step from giving a huge damper force.
		float velocity = Mathf.Clamp(
			(wheel.LastLength - wheel.Length) / dt, -MaxDamperSpeed, MaxDamperSpeed);
		force += velocity > 0f
			? velocity * wheel.DamperCompression
			: velocity * wheel.DamperRebound;

		// The bump stop. The spring is linear and there is nothing to stop it
		// running out of travel, so past the stop's point the rate steepens.
		if (compression > SuspensionTravel * 0.8f)
		{
			force += (compression - SuspensionTravel * 0.8f)
				* wheel.SpringRate * 6f;
		}

		// The tread pressed below its rest is pushed back harder.
		if (wheel.OverBump > 0f)
		{
			force += wheel.OverBump * wheel.SpringRate * 2.5f;
		}

		// Rebound damping can drive the force below zero; the floor keeps a spring from pulling
		// the body down. The cap is a multiple of the car's weight.
		wheel.Load = (float)Mathf.Clamp(force, 0d, Mass * 9.81f * MaxWheelLoadFactor);
		// On an obstacle the contact normal is what the wheel lies along.
		Vector3 along = wheel.OnObstacle ? wheel.Normal : up;
		ApplyForce(along * wheel.Load, wheel.Contact - GlobalPosition);
	}

	/// <summary>
	/// Whether the sway bars are disconnected: in low range at crawling speed. The
	/// thresholds differ going in and out, so it does not flutter across one.
	/// </summary>
	internal bool SwayBarOff => _swayBarOff;

	private void ApplyAntiRoll(Vector3 up)
	{
		// Disconnects below 7 and reconnects only at 8 or more, so speed hovering at one threshold
		// does not toggle the bars.
		_swayBarOff = _lowRange && Mathf.Abs(ForwardSpeed) < (_swayBarOff ? SwayBarOnSpeed : 7f);

		for (int axle = 0; axle < AxleCount; axle++)
		{
			bool severed = _swayBarOff && Profile.Axles[axle].Disconnects;
			AntiRollAxle(LeftOf(axle), RightOf(axle),
				severed ? 0f : Profile.Axles[axle].AntiRoll, up);
		}
	}

	private void AntiRollAxle(Wheel left, Wheel right, float rate, Vector3 up)
	{
		// The difference in compression across the axle, pushed back at the bar's rate.
		float push = (SuspensionTravel - left.Length - (SuspensionTravel - right.Length)) * rate;
		if (left.Grounded)
		{
			ApplyForce(up * push, left.Contact - GlobalPosition);
			left.Load = Mathf.Max(left.Load + push, 0f);
		}
		if (right.Grounded)
		{
			ApplyForce(up * -push, right.Contact - GlobalPosition);
			right.Load = Mathf.Max(right.Load - push, 0f);
		}
	}

	// ------------------------------------------------------------------
	// Drivetrain
	// ------------------------------------------------------------------

	/// <summary>Driving force per driven wheel, newtons, positive forward.</summary>
	private float UpdateDrivetrain(float dt)
	{
		if (!_engineOn)
		{
			// While off it runs down to 0, or toward 300 while cranking, at 2500 rpm a second, and
			// gives no drive.
			_engineRpm = Mathf.MoveToward(_engineRpm, _startTimer > 0f ? 300f : 0f, 2500f * dt);
			return 0f;
		}

		_shiftTimer = Mathf.Max(_shiftTimer - dt, 0f);

		bool reversing = _gear < 0;
		// Positive when the body climbs the way it is going.
		float aspect = reversing ? -NosePitchDegrees : NosePitchDegrees;
		// The climb is the steeper of the body's pitch and the obstacle a wheel is pressing.
		float climb = Mathf.Max(aspect, ObstacleClimbDegrees(reversing));

		_lowRangeOutTimer = Mathf.Max(_lowRangeOutTimer - dt, 0f);

		if (!_lowRange && !_twoWheel && (reversing || _gear == 1) && DrivePedal > 0.2f && climb >= LowRangeGrade
			&& Mathf.Abs(ForwardSpeed) < LowRangeSpeed && _shiftTimer <= 0f && _holdGearTimer <= 0f)
		{
			// Back in soon after leaving it, low range stays latched.
			_lowRangeLatched = _lowRangeOutTimer > 0f;
			_lowRange = true;
			// The shift timer is what the torque cut reads.
			_shiftTimer = 0.25f;
		}
		else if (_lowRange && climb < 4f && Mathf.Abs(ForwardSpeed) > LowRangeSpeed)
		{
			_lowRange = false;
			_lowRangeLatched = false;
			_shiftTimer = 0.25f;
		}

		// Low range multiplies the selected ratio.
		float ratio = (reversing ? ReverseRatio : GearRatios[Mathf.Clamp(_gear, 1, GearRatios.Length) - 1])
			* (_lowRange ? LowRange : 1f);
		_currentRatio = ratio;

		// The driven wheels carry the engine. In two-wheel drive they are the
		// rear ones.
		float driven = 0f;
		int drivenCount = 0;
		foreach (Wheel w in _wheels)
		{
			w.Driven = !_twoWheel || !w.Front;
			if (!w.Driven) continue;
			driven += w.Omega;
			drivenCount++;
		}
		driven = Mathf.Abs(driven / Mathf.Max(drivenCount, 1));
		// The revs the driven wheels ask of the engine through the gearing.
		float rawRpm = (float)(driven * ratio * FinalDrive * 60f / (2f * Mathf.Pi));

		// The converter holds the revs up near a standstill and lets them go as
		// the car picks up speed.
		float converter = Mathf.Lerp(IdleRpm, ConverterStallRpm, Mathf.Max(_throttle, _brake));
		// The converter floor fades out by a speed of 4, leaving the wheels to set the revs.
		converter *= 1f - Mathf.Clamp(Mathf.Abs(ForwardSpeed) / 4f, 0f, 1f);
		_engineRpm = Mathf.Clamp(Mathf.Max(rawRpm, converter), IdleRpm, RedlineRpm);

		// Brake held near a standstill selects reverse; throttle while
		// reversing slowly selects first.
		if (_brake > 0.4f && ForwardSpeed < 0.6f && !reversing)
		{
			// The gear changes but reversing keeps this step's value, so the new direction takes
			// effect next step.
			_gear = -1;
		}
		else if (reversing && _throttle > 0.4f && ForwardSpeed > -0.6f)
		{
			_gear = 1;
		}

		_holdGearTimer = Mathf.Max(_holdGearTimer - dt, 0f);
		// No shift going backward or while a shift is in progress.
		if (!reversing && _shiftTimer <= 0f)
		{
			// Low range is left against road speed, not driven-wheel rpm, so wheel
			// spin does not shift it out.
			float wheelMps = Mathf.Max(ForwardSpeed, 0f) / Mathf.Max(_wheels[0].Radius, 0.1f);
			float driveRpm = (float)(wheelMps * ratio * FinalDrive * 60f / (2f * Mathf.Pi));
			bool upshiftLands = UpshiftLands(rawRpm, _gear);
			if (_lowRange && driveRpm >= UpshiftRpm(_throttle) && _throttle > 0.05f
				&& HighFirstPulls(driveRpm / LowRange, aspect, _wheels[0].Radius)
				&& GripToSpare(aspect) && !_lowRangeLatched)
			{
				_lowRange = false;
				_lowRangeOutTimer = LowRangeRelatch;
				_shiftTimer = 0.35f;
				_holdGearTimer = 1.5f;
			}
			else if (!_lowRange && upshiftLands && _throttle > 0.05f && ForwardSpeed > 2f
				&& (rawRpm >= UpshiftRpm(_throttle) || (ForwardSpeed >= MaxForwardSpeed * 0.97f
					&& GearCarries(_gear + 1, rawRpm * GearRatios[_gear] / GearRatios[_gear - 1], ForwardSpeed)))
				&& NextGearHolds(rawRpm, aspect))
			{
				_gear++;
				_shiftTimer = 0.35f;
				_holdGearTimer = 1.5f;
			}
			else if (_gear > 1 && rawRpm <= ShiftDownRpm && (_holdGearTimer <= 0f || rawRpm < IdleRpm * 0.9f))
			{
				// Coasting: roll down into the gear the road speed asks for.
				_gear--;
				_shiftTimer = 0.3f;
			}
			else if (_gear > 1 && _throttle > 0.9f && _holdGearTimer <= 0f
				&& rawRpm < PeakTorqueRpm
				&& rawRpm * GearRatios[_gear - 2] / GearRatios[_gear - 1] < ShiftUpRpm * 0.85f)
			{
				// Hard acceleration in a gear the engine has laboured past: kick down one
				// so the next push is in fresh power. The landing test keeps it well under
				// the shift-up point, so it does not climb straight out again.
				_gear--;
				_shiftTimer = 0.3f;
				_holdGearTimer = 1.5f;
			}
		}

		// On reverse the brake pedal drives.
		float pedal = reversing ? _brake : _throttle;
		if (pedal <= 0.01f) return 0f;
		if (reversing && -ForwardSpeed > ReverseMaxSpeed) return 0f;

		// Forward drive tapers to zero at top speed; reverse does not.
		float taper = reversing ? 1f : Mathf.Clamp(MaxForwardSpeed - ForwardSpeed, 0f, 1f);

		float torque = MaxTorqueNm * TorqueFraction(_engineRpm) * pedal * taper * ConverterMultiplier(_engineRpm);
		// Torque falls to 15% while shifting.
		if (_shiftTimer > 0f)
		{
			// The cut while shifting.
			torque *= 0.15f;
		}

		// Nose well up and the front wheels unloaded: the drive is tempered so the
		// car does not rear over.
		if (!reversing && NosePitchDegrees > 12f)
		{
			float frontLoad = 0f, staticLoad = 0f;
			foreach (Wheel w in _wheels)
			{
				if (w.Front) { frontLoad += w.Load; staticLoad += w.StaticLoad; }
			}
			// With the fronts at 20% of static load, torque halves; the floor is a quarter.
			float load = staticLoad > 0f ? frontLoad / staticLoad : 1f;
			if (load < TipBackLoad)
				torque *= Mathf.Clamp(load / TipBackLoad, 0.25f, 1f);
		}

		float tyreForce = torque * ratio * FinalDrive * Efficiency;
		return reversing ? -tyreForce : tyreForce;
	}

	/// <summary>The share of the drive that reaches the tyres; two-wheel drive loses a little less.</summary>
	private float Efficiency =>
		DriveEfficiency + (_twoWheel ? 0.03f : 0f);

	/// <summary>
	/// The revs an upshift waits for: part way up from the shift-down point on a light
	/// pedal, the full shift-up point on a heavy one.
	/// </summary>
	internal float UpshiftRpm(float pedal) =>
		Mathf.Lerp(ShiftDownRpm + ((ShiftUpRpm - ShiftDownRpm) * 0.45f), ShiftUpRpm,
			Mathf.Clamp((pedal - 0.25f) / 0.7f, 0f, 1f));

	/// <summary>
	/// Whether next gear up will carry the thrust the road asks of. On a climb, the
	/// tyre force in that gear must beat the grade and the rolling drag with a margin.
	/// </summary>
	private bool NextGearHolds(float rpm, float uphill)
	{
		// On the level, or already in top gear, there is nothing to check.
		if (uphill < 3f || _gear >= GearRatios.Length) return true;

		// A tyre cannot push the car along a slope harder than the slope resists.
		float rpmIn = rpm * GearRatios[_gear] / GearRatios[_gear - 1];
		// A light pedal is counted as at least 0.3.
		float force = WheelForce(_gear + 1, rpmIn, _wheels[0].Radius) * Mathf.Max(_throttle, 0.3f);
		float slope = Mathf.DegToRad(uphill);
		// Rolling drag is read from the first wheel's surface.
		float pull = (float)(Mass * 9.81f * (Mathf.Sin(slope) + RollingCoefficient(_wheels[0].Surface) * Mathf.Cos(slope)));
		// Needs 25% over the grade and rolling drag: 2000 kg on 20° with rolling 0.02 asks about
		// 7080 N, so 8850 N.
		return force >= pull * 1.25f;
	}

	/// <summary>
	/// The rate the locker takes the differential speed up at, capped so the solver
	/// does not overshoot and jitter the wagon.
	/// </summary>
	internal float LockRate(float rate, float dt) =>
		Mathf.Min(rate, StableLockRate(WheelInertia, dt));

	/// <summary>The small-angle cap, separated for the test suite.</summary>
	internal static float StableLockRate(float inertia, float dt) => 0.5f * inertia / Mathf.Max(dt, 0.0001f);
}
