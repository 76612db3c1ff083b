/*
 * Turns a car profile into the physics, drivetrain and steering values of its Vehicle base, and
 * builds the car's wheels, collision hulls, lamps, dust and audio from the model. _Ready calls
 * ApplyProfile first, then looks up model parts, sizes each wheel's spring from its static corner
 * load, builds presentation nodes only when not headless, and lastly poses the model from the
 * saved record. Each physics step, ReadInput eases the pedals toward the demand of the local pilot
 * or a bot controller. RiderKeys handles engine, drive-mode, locker and light keys for the helm
 * seat. StateFlags packs engine, light, brake and steer bits that the properties read back when
 * the car is not simulated here.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Debug.Checks;
using Zalteno.Core.World;

namespace Zalteno.Core.Vehicles
{
	public sealed partial class Car : Vehicle
	{
		const float LowRangeGrade = 8f;
		const float LowRangeSpeed = 1.5f;

		/// <summary>Pedal travel per second when the reverse-ness of the demand changes.</summary>
		const float DirectionChangePedal = 0.4f;

		/// <summary>
		/// Bit flags packed into StateFlags. Lights, daylight, handbrake and parked are always read
		/// from StateFlags, while the engine bit is read only when the car is not simulating.
		/// </summary>
		public const int FlagEngineOn = 1 << 0;
		public const int FlagLights = 1 << 1;
		public const int FlagBraking = 1 << 2;
		public const int FlagHandbrake = 1 << 4;
		public const int FlagParked = 1 << 5;
		public const int FlagDaylight = 1 << 6;

		/// <summary>
		/// FlagLockers sits above the steer byte stored from bit SteerShift.
		/// </summary>
		public const int FlagTwoWheel = 1 << 7;
		/// <summary>
		/// Start of the 8-bit steer field in bits 8..15, so FlagTwoWheel at bit 7 and FlagLockers
		/// at bit 16 sit on either side of it without overlap.
		/// </summary>
		const int SteerShift = 8;
		public const int FlagLockers = 1 << 16;

		public const float RiderMass = 95f;
		public const float FuelDensity = 0.84f;
		public const float BeamRollShare = 0.55f;
		public const float RollLift = 0.5f;
		public const float LockerSpeed = 8.5f;
		/// <summary>
		/// Every ObstacleMask bit is also in GroundMask, which adds bit 0.
		/// </summary>
		public const uint ObstacleMask = (1u << 6) | (1u << 7) | (1u << 9) | (1u << 22);
		public const uint GroundMask = (1u << 0) | (1u << 6) | (1u << 7) | (1u << 9) | (1u << 22);

		public const float ClimbMinCos = 0.3f;
		public const float ClimbMinHubClearance = 0.25f;

		// Current driver inputs, eased toward the demanded pedal travel.
		float _throttle;
		float _brake;
		float _steerInput;
		bool _handbrake;
		/// <summary>
		/// Road-wheel steer angle in radians. NormalizedTurnRate and SteerFraction divide it by
		/// MaxSteerAngle converted to radians.
		/// </summary>
		float _rackAngle;

		/// <summary>
		/// Latched parking brake toggled in ReadInput and folded into _handbrake.
		/// </summary>
		bool _parkingBrake;

		/// <summary>
		/// Absolute ForwardSpeed below which jump toggles the parking brake and a bot's handbrake
		/// latches it. At or above it, a held jump acts only as a momentary handbrake.
		/// </summary>
		public const float ParkingBrakeSpeed = 1.4f;

		float _engineRpm;
		float _shiftTimer;
		float _holdGearTimer;

		bool _lowRange;
		float _lowRangeOutTimer;
		bool _lowRangeLatched;

		bool _twoWheel;
		bool _lockers;

		float _payloadIn;
		PlayerController _lastPilot;

		// Optimistic engine start: write the engine on, spin until this elapses, then settle.

		float _startTimer;
		/// <summary>
		/// Live engine state while simulating. EngineOn falls back to FlagEngineOn otherwise.
		/// </summary>
		bool _engineOn;
		LightMode _lights;

		// Sustained low speed and no driver demand: go to sleep.
		float _restTimer;

		Vector3 _lastVelocity;
		int _lastContacts;
		ulong _lastCrashMs;

		PhysicsRayQueryParameters3D _groundQuery;
		PhysicsShapeQueryParameters3D _wheelQuery;

		float _traceIn;
		float _traceAxle;
		float _traceLong;
		float _traceLat;

		Node3D _hood;
		Node3D _steeringWheel;
		SpotLight3D _lampLeft;
		SpotLight3D _lampRight;
		StandardMaterial3D _headLightMaterial;
		StandardMaterial3D _tailLightMaterial;
		StandardMaterial3D _lightBarMaterial;
		SpotLight3D _lampBar;
		GroundDust _dustLeft;
		GroundDust _dustRight;
		CarAudio _audio;

		Vector3 _modelRest;

		bool _swayBarOff;

		public const float MaxSteeringWheelDegrees = 105f;

		internal const float LowRangePedal = 0.75f;
		public const string DriveModeAction = "vehicle_drive_mode";
		public const string DiffLockAction = "vehicle_diff_lock";

		internal const float SwayBarOnSpeed = 8f;

		const float TipBackLoad = 0.4f;
		const float LowRangeRelatch = 5f;
		internal const float LowRangeGripMargin = 1.3f;

		public const int LiftFolded = 0;
		public const int LiftLevel = 1;
		public const int LiftGround = 2;

		Node3D _liftPlatform;
		Node3D _liftArmLeft;
		Node3D _liftArmRight;
		Transform3D _liftPlatformRest;
		CollisionShape3D _liftShape;
		Vector3 _hingeRest;
		Vector3 _pivot;
		float _armLength;
		float _armUp;
		float _armDown;
		float _liftAt;
		bool _liftPlaced;

		float TyreWidth => Profile.TyreWidth;
		/// <summary>
		/// Profile grip times the surface's grip, which is scaled by the tyre's factor for that
		/// surface kind and then loosened by LooseGrip using _looseGrip.
		/// </summary>
		float GripOf(Wheel wheel) => TyreGrip
			* LooseGrip(wheel.Surface.TyreGrip * Tyre.GripOn(wheel.Surface.Kind), _looseGrip);
		/// <summary>
		/// Ground grip at or above 1 passes through unchanged. Below 1 it is multiplied by the
		/// skill factor, floored at 1, and capped at 1. Example: ground 0.6 with skill 1.5 gives
		/// 0.9, skill 2 gives 1.0, and skill 0.5 leaves 0.6.
		/// </summary>
		internal static float LooseGrip(float ground, float skill) =>
			ground >= 1f ? ground : Mathf.Min(1f, ground * Mathf.Max(1f, skill));

		/// <summary>
		/// Bit 9 is tested first, so a layer holding both bit 9 and bit 7 reports Rock. Null means
		/// none of bits 9, 7 or 22 is set.
		/// </summary>
		internal static SurfaceKind? ObstacleSurfaceOfLayer(uint layer) =>
			(layer & (1u << 9)) != 0 ? SurfaceKind.Rock
				: (layer & ((1u << 7) | (1u << 22))) != 0 ? SurfaceKind.Dirt
				: (SurfaceKind?)null;

		/// <summary>
		/// Anything that is not a CollisionObject3D gives null.
		/// </summary>
		static SurfaceKind? ObstacleSurfaceOf(GodotObject collider) =>
			collider is CollisionObject3D body ? ObstacleSurfaceOfLayer(body.CollisionLayer) : null;
		/// <summary>
		/// Wheel 2a is the left and 2a+1 the right wheel of axle a, the order ApplyProfile adds
		/// them in.
		/// </summary>
		int AxleCount => _wheels.Length / 2;
		Wheel LeftOf(int axle) => _wheels[axle * 2];
		Wheel RightOf(int axle) => _wheels[axle * 2 + 1];

		protected override IReadOnlyList<SeatSpec> SeatLayout => _layout;
		/// <summary>
		/// Copies every tuning value from the profile into the base vehicle's fields, resets
		/// two-wheel drive and lockers, and rebuilds the wheel list and seat layout. _Ready calls
		/// it before BuildWheels, which depends on _wheels, ChassisMass, SpringRate and
		/// SuspensionTravel set here.
		/// </summary>
		internal void ApplyProfile(CarProfile p, string tyres = null)
		{
			Profile = p;
			Tyre = TyreSpec.Get(tyres);
			_twoWheel = false;
			_lockers = false;
			ChassisMass = p.Mass;
			CentreOfMassLocal = p.CentreOfMass;
			SuspensionTravel = p.SuspensionTravel;
			SpringRate = p.SpringRate;
			DamperCompression = p.DamperCompression;
			DamperRebound = p.DamperRebound;
			DroopSpeed = p.DroopSpeed;
			TyreGrip = p.TyreGrip;
			TyreStiffness = p.TyreStiffness;
			WheelInertia = p.WheelInertia;

			MaxTorqueNm = p.MaxTorqueNm;
			IdleRpm = p.IdleRpm;
			PeakTorqueRpm = p.PeakTorqueRpm;
			RedlineRpm = p.RedlineRpm;
			ShiftUpRpm = p.ShiftUpRpm;
			ShiftDownRpm = p.ShiftDownRpm;
			FinalDrive = p.FinalDrive;
			GearRatios = p.GearRatios;
			ReverseRatio = p.ReverseRatio;
			LowRange = p.LowRange;
			ConverterStallRatio = p.ConverterStallRatio;
			ConverterLockRpm = p.ConverterLockRpm;
			ConverterStallRpm = p.ConverterStallRpm;
			DiffLockRate = p.DiffLockRate;
			MaxDiffLockTorque = p.MaxDiffLockTorque;

			ReverseMaxSpeed = p.ReverseMaxSpeed;
			MaxForwardSpeed = p.MaxForwardSpeed;
			BrakeForce = p.BrakeForce;
			HandbrakeForce = p.HandbrakeForce;
			DragArea = p.DragArea;
			RollingResistance = p.RollingResistance;

			MaxSteerAngle = p.MaxSteerAngle;
			HighSpeedSteerAngle = p.HighSpeedSteerAngle;
			SteerFalloffSpeed = p.SteerFalloffSpeed;
			SteerRate = p.SteerRate;
			SteerReturnRate = p.SteerReturnRate;
			YawAssist = p.YawAssist;
			SteeringWheelRatio = p.SteeringWheelRatio;

			// Two Wheel entries per axle, left then right, each carrying the axle's index and its
			// steer, front and beam flags. The model node is found later in BuildWheels.
			var wheels = new List<Wheel>();
			for (int i = 0; i < p.Axles.Length; i++)
			{
				CarAxle axle = p.Axles[i];
				wheels.Add(new Wheel {
					NodeName = axle.Left, Steered = axle.Steered, Front = axle.Front,
					Axle = i, Beam = axle.Beam
				});
				wheels.Add(new Wheel {
					NodeName = axle.Right, Steered = axle.Steered, Front = axle.Front,
					Axle = i, Beam = axle.Beam
				});
			}
			_wheels = wheels.ToArray();
			_axleNodes = new Node3D[p.Axles.Length];

			// A seat is heated when its name appears in HeatedSeats. The two false arguments are
			// the same for every seat.
			_layout = p.Seats.Select(s => new SeatSpec(
				s.Name, s.Anchor, s.IsHelm, false, false,
				System.Array.IndexOf(p.HeatedSeats, s.Name) >= 0)).ToList().ToArray();
		}
		public Node3D SteeringWheelNode => _steeringWheel;
		/// <summary>
		/// Signed speed along the chassis forward axis (+ = forward).
		/// </summary>
		public float ForwardSpeed { get; private set; }

		public int Gear => _gear;
		public float EngineRpm => _engineRpm;

		public bool LightsOn => (StateFlags & FlagLights) != 0;

		/// <summary>
		/// Headlights take precedence when both the lights and daylight bits are set.
		/// </summary>
		public LightMode Lights =>
			(StateFlags & FlagLights) != 0   ? LightMode.Headlights
			: (StateFlags & FlagDaylight) != 0 ? LightMode.Daylight
			: LightMode.Off;

		public bool HandbrakeOn => (StateFlags & FlagHandbrake) != 0;
		public bool Parked => (StateFlags & FlagParked) != 0;

		public override bool EngineOn => IsSimulating
			? _engineOn
			: (StateFlags & FlagEngineOn) != 0;

		public override string SkillId => "driving";

		public override bool CameraChases => IsLocallyPiloted;
		public override bool ChaseAllowsOrbit => true;
		public override float CameraDistance => Profile.CameraDistance;
		public override float CameraHeight => Profile.CameraHeight;
		// Reverse flips the pedals.

		public override float ThrottleMeter => _gear >= 0 ? _throttle : _brake;
		public override float BrakeMeter => _gear >= 0 ? _brake : _throttle;
		public override float RequestedTurn => -_steerInput;

		/// <summary>
		/// Clamped to ±1 and negated, so the sign matches RequestedTurn's negated steer input.
		/// </summary>
		public override float NormalizedTurnRate =>
			-Mathf.Clamp(_rackAngle / Mathf.DegToRad(MaxSteerAngle), -1f, 1f);
		public override float PitchDemand => _throttle - _brake;
		public override float RollDemand => -_steerInput;
		public override bool HandbrakeActive => HandbrakeOn;
		public override bool ParkingBrakeActive => Parked;
		public float SteerInput => _steerInput;
		public float RackAngle => _rackAngle;
		public float SteerAngleDegrees => -Mathf.RadToDeg(_rackAngle);

		public float SteerFraction
		{
			get
			{
				// Uses the live rack angle over the maximum angle. The angle is floored at 1
				// degree, so a zero MaxSteerAngle cannot divide by zero.
				if (IsSimulating)
				{
					return Mathf.Clamp(_rackAngle / Mathf.DegToRad(Mathf.Max(MaxSteerAngle, 1f)),
						-1f, 1f);
				}
				int raw = (StateFlags >> SteerShift) & 0xFF;
				// Steer byte in bits 8..15, offset by 128. Raw 255
				// maps to 1, raw 1 maps to -1, and both 0 and 128 mean centred.
				return raw == 0 ? 0f : (raw - 128) / 127f;
			}
		}

		/// <summary>
		/// Example: fraction 0.5 gives 52.5 degrees of steering-wheel turn, in radians. Inputs
		/// beyond ±1 are held at 105 degrees.
		/// </summary>
		public static float SteeringWheelAngle(float steerFraction) =>
			Mathf.Clamp(steerFraction, -1f, 1f)
			* Mathf.DegToRad(MaxSteeringWheelDegrees);

		/// <summary>
		/// Angle between the horizontal velocity and the flattened chassis heading, signed by the
		/// sideways component. Below 2 m/s horizontally (squared length 4) it returns 0. The
		/// absolute forward component keeps the result within ±90 degrees when rolling backwards.
		/// Example: 10 forward and 10 to the right gives 45.
		/// </summary>
		public float DriftSlipAngleDegrees
		{
			get
			{
				Vector3 velocity = LinearVelocity;
				Vector3 flat = new(velocity.X, 0f, velocity.Z);
				if (flat.LengthSquared() < 4f)
				{
					return 0f;
				}
				Vector3 heading = -GlobalBasis.Z;
				Vector3 right = GlobalBasis.X;
				Vector3 headingFlat = new Vector3(heading.X, 0f, heading.Z).Normalized();
				Vector3 rightFlat = new Vector3(right.X, 0f, right.Z).Normalized();
				float forwardCos = (float)flat.Dot(headingFlat);
				return Mathf.RadToDeg(Mathf.Atan2((float)flat.Dot(rightFlat), Mathf.Abs(forwardCos)));
			}
		}

		protected override (Vector3 Centre, Vector3 Size)? ImpactBox => Profile.ImpactBox;

		/// <summary>
		/// The profile is applied first so Mass and CentreOfMass come from it. Contact monitoring
		/// with up to 6 reports is set before base._Ready. Model parts are then looked up, wheels
		/// and lift built, and ApplyRecord runs last so the pose reflects the saved record.
		/// </summary>
		public override void _Ready()
		{
			ApplyProfile(CarProfile.For(Record.SpecId),
				VehicleSpec.Has(Record.SpecId) ? VehicleSpec.Get(Record.SpecId).Tyres : null);
			EnsureKeys();
			Mass = ChassisMass;
			CenterOfMassMode = CenterOfMassModeEnum.Custom;
			CenterOfMass = CentreOfMassLocal;
			ConfigureDamping();
			ContactMonitor = true;
			MaxContactsReported = 6;

			SeatPelvisOffset = Profile.SeatPelvisOffset;
			base._Ready();

			_hood = Part("Hood");
			for (int i = 0; i < DoorNodes.Length; i++)
			{
				_doors[i] = Part(DoorNodes[i].Name);
			}
			_steeringWheel = Part("SteeringWheel");
			_steeringRest = _steeringWheel?.Basis ?? Basis.Identity;
			for (int i = 0; i < Profile.Axles.Length; i++)
			{
				_axleNodes[i] = Part(Profile.Axles[i].AxleNode);
			}
			// Captured before ApplyRecord moves the model, so every later ApplyRecord offsets from
			// the same origin.
			_modelRest = Drawn.Local.Origin;

			BuildWheels();
			BuildTailLift();
			// Audio and glow only make sense with someone watching or listening; a headless
			// server still needs the wheel colliders for the ride, and none of this.
			if (!LaunchOptions.Headless)
			{
				BuildLights();
				BuildDust();
				_audio = new CarAudio
				{
					Name = "CarAudio",
					Position = Profile.AudioPosition,
					RedlineRpm = RedlineRpm,
					UnitSize = Profile.AudioUnitSize
				};
				AddChild(_audio);
			}

			ApplyRecord();

			// Stands the machine on its climb test ramp instead of the seeded ground.
			// Deferred because the ground has to exist before physics drops the car onto it.
			if (ClimbPad.Wanted(out float climbAngle) && !Record.Seeded)
			{
				Callable.From(() => ClimbPad.Place(this, climbAngle)).CallDeferred();
			}
		}

		/// <summary>
		/// Replace mode overrides the project's default damping instead of adding to it: no linear
		/// damping and light angular damping.
		/// </summary>
		internal void ConfigureDamping()
		{
			LinearDampMode = DampMode.Replace;
			LinearDamp = 0.0f;
			AngularDampMode = DampMode.Replace;
			AngularDamp = 0.25f;
		}

		/// <summary>
		/// Recursive search of Model by name that also matches unowned nodes. It returns null when
		/// the node is absent or is not a Node3D.
		/// </summary>
		Node3D Part(string name) => Model.FindChild(name, true, false) as Node3D;
		/// <summary>
		/// One convex collision hull per point set in the profile, named Hull0, Hull1 and so on.
		/// </summary>
		protected override void BuildShapes()
		{
			for (int i = 0; i < Profile.Hulls.Length; i++)
			{
				AddChild(new CollisionShape3D
				{
					Name = $"Hull{i}",
					Shape = new ConvexPolygonShape3D { Points = Profile.Hulls[i] }
				});
			}
		}
		/// <summary>
		/// Static sag is the compression that carries the chassis weight on springs at the nominal
		/// rate, clamped between 0.01 and 0.02 short of full travel. Example: 1800 kg on 4 wheels
		/// at 30000 N/m gives 17658 / 120000, about 0.147 m.
		/// </summary>
		void BuildWheels()
		{
			_staticSag = Mathf.Clamp(ChassisMass * 9.81f / (_wheels.Length * Mathf.Max(SpringRate, 1f)),
				0.01f, SuspensionTravel - 0.02f);
			foreach (Wheel w in _wheels)
			{
				w.Node = Part(w.NodeName);
				// Without a model node, the hub falls back to a fixed position chosen by an 'L'
				// name suffix and the front flag. The radius is the hub's height above the car
				// origin, at least 0.05.
				w.HubLocal = w.Node != null
					? RelativeTransform(w.Node, this).Origin
					: new Vector3(w.NodeName.EndsWith('L') ? -0.86f : 0.86f, 0.42f, w.Front ? -1.3f : 1.3f);
				w.RestBasis = w.Node?.Basis ?? Basis.Identity;
				w.Radius = Mathf.Max((float)w.HubLocal.Y, 0.05f);
				// The mount sits travel minus sag above the hub, so each spring starts at its
				// static length instead of full extension.
				w.MountLocal = w.HubLocal + Vector3.Up * (SuspensionTravel - _staticSag);
				w.Length = SuspensionTravel - _staticSag;
				w.LastLength = w.Length;
				w.TyreShape = new CylinderShape3D { Radius = w.Radius, Height = TyreWidth };
			}
			SizeSprings();
			// Wheelbase runs from axle 0 to the mean Z of the other axles, and track is axle 0's
			// left-to-right spread. With a single axle the mean stays 0, giving axle 0's distance
			// from the origin.
			float frontZ = 0f;
			for (int i = 1; i < AxleCount; i++) frontZ += (float)LeftOf(i).HubLocal.Z;
			frontZ /= Mathf.Max(AxleCount - 1, 1);
			_wheelbase = Mathf.Abs(frontZ - (float)LeftOf(0).HubLocal.Z);
			_track = Mathf.Abs((float)RightOf(0).HubLocal.X - (float)LeftOf(0).HubLocal.X);
		}

		/// <summary>
		/// Gives each wheel its own spring rate so every wheel sags by the same _staticSag under
		/// its own corner load, and scales the dampers by that load relative to an even share.
		/// _staticSag must already be set, as BuildWheels does. Example: a corner carrying 1.2
		/// times the even share gets 1.2 times the profile damping.
		/// </summary>
		void SizeSprings()
		{
			float weight = ChassisMass * 9.81f;
			float[] load = CornerLoads(_wheels, CentreOfMassLocal, weight);
			float even = weight / Mathf.Max(_wheels.Length, 1);
			for (int i = 0; i < _wheels.Length; i++)
			{
				float ratio = load[i] / Mathf.Max(even, 1f);
				_wheels[i].StaticLoad = load[i];
				_wheels[i].SpringRate = load[i] / _staticSag;
				_wheels[i].DamperCompression = DamperCompression * ratio;
				_wheels[i].DamperRebound = DamperRebound * ratio;
			}
		}

		/// <summary>
		/// Unpacks hub positions, axle indices and front flags into plain arrays for the overload
		/// below.
		/// </summary>
		static float[] CornerLoads(Wheel[] wheels, Vector3 com, float weight)
		{
			var hubs = new Vector3[wheels.Length];
			var axleOf = new int[wheels.Length];
			var front = new bool[wheels.Length];
			for (int i = 0; i < wheels.Length; i++)
			{
				hubs[i] = wheels[i].HubLocal;
				axleOf[i] = wheels[i].Axle;
				front[i] = wheels[i].Front;
			}
			return CornerLoads(hubs, axleOf, front, com, weight);
		}

		/// <summary>
		/// Splits the weight front to rear by the lever rule between the mean front-axle Z and mean
		/// rear-axle Z, then side to side on each axle about com.X. An axle with any front wheel
		/// counts as front, and without both kinds each axle takes an equal share. Example: front
		/// at Z -1.3, rear at 1.3, centre of mass at Z -0.26 gives a front share of 1.56 / 2.6 =
		/// 0.6, so each front wheel gets 0.3 of the weight when com.X sits midway.
		/// </summary>
		internal static float[] CornerLoads(Vector3[] hubs, int[] axleOf, bool[] front,
			Vector3 com, float weight)
		{
			int n = hubs.Length;
			var load = new float[n];
			if (n == 0)
			{
				return load;
			}
			// Axle count is one more than the highest axle index.
			int axleCount = 0;
			foreach (int a in axleOf) axleCount = Mathf.Max(axleCount, a + 1);
			var axleZ = new float[axleCount];
			var axleFront = new bool[axleCount];
			var axleSize = new int[axleCount];
			for (int i = 0; i < n; i++)
			{
				axleZ[axleOf[i]] += (float)hubs[i].Z;
				axleSize[axleOf[i]]++;
				axleFront[axleOf[i]] |= front[i];
			}
			float frontZ = 0f;
			float rearZ = 0f;
			int frontN = 0;
			int rearN = 0;
			for (int a = 0; a < axleCount; a++)
			{
				axleZ[a] /= Mathf.Max(axleSize[a], 1);
				if (axleFront[a])
				{
					frontZ += axleZ[a];
					frontN++;
				}
				else
				{
					rearZ += axleZ[a];
					rearN++;
				}
			}
			bool haveBoth = frontN > 0 && rearN > 0;
			float frontWeight = 0.5f;
			if (haveBoth)
			{
				frontZ /= frontN;
				rearZ /= rearN;
				// The front share is clamped to 2..98 percent. The rear-minus-front spacing is
				// floored at 0.01 so it never divides by zero.
				frontWeight = (float)Mathf.Clamp((rearZ - com.Z) / Mathf.Max(rearZ - frontZ, 0.01f), 0.02, 0.98);
			}
			for (int i = 0; i < n; i++)
			{
				int a = axleOf[i];
				float axleLoad = haveBoth
					? weight * (axleFront[a] ? frontWeight / frontN : (1f - frontWeight) / rearN)
					: weight / axleCount;
				// outer and inner are the smallest and largest hub X on this axle. lateral is the
				// share for the smaller-X side about com.X, or half when the axle has no width.
				float outer = float.MaxValue;
				float inner = float.MinValue;
				for (int k = 0; k < n; k++)
				{
					if (axleOf[k] != a)
					{
						continue;
					}
					outer = Mathf.Min(outer, (float)hubs[k].X);
					inner = Mathf.Max(inner, (float)hubs[k].X);
				}
				float lateral = inner - outer > 0.01f
					? (float)Mathf.Clamp((inner - com.X) / (inner - outer), 0f, 1f)
					: 0.5f;
				// Wheels at or below the axle's mid X take the smaller-X share, and the others
				// take the rest.
				bool left = hubs[i].X <= (outer + inner) * 0.5f;
				load[i] = axleLoad * (left ? lateral : 1f - lateral);
			}
			return load;
		}

		/// <summary>
		/// The left lamp mirrors the fallback across X. The light-bar lamp and material exist only
		/// when the model has a LightBar node, so _lampBar and _lightBarMaterial can stay null.
		/// </summary>
		void BuildLights()
		{
			Vector3 fallback = Profile.LampFallback;
			_lampLeft = MakeLamp("Light_L", new Vector3(-fallback.X, fallback.Y, fallback.Z));
			_lampRight = MakeLamp("Light_R", fallback);
			_headLightMaterial = OwnMaterial("Headlights");
			_tailLightMaterial = OwnMaterial("Taillights");
			if (Part("LightBar") is Node3D bar)
			{
				_lightBarMaterial = OwnMaterial("LightBar");
				_lampBar = new SpotLight3D
				{
					Name = "Lamp_LightBar",
					Position = RelativeTransform(bar, this).Origin,
					Rotation = new Vector3(Mathf.DegToRad(-7f), 0f, 0f),
					SpotRange = 90f,
					SpotAngle = 48f,
					SpotAngleAttenuation = 0.8f,
					LightEnergy = 4f,
					LightColor = new Color(0.95f, 0.97f, 1f),
					ShadowEnabled = false,
					Visible = false
				};
				AddChild(_lampBar);
			}
		}
		/// <summary>
		/// Lamps start hidden. An anchor node's position relative to the car wins over the
		/// fallback.
		/// </summary>
		SpotLight3D MakeLamp(string anchor, Vector3 fallback)
		{
			Vector3 position = Part(anchor) is Node3D marker
				? RelativeTransform(marker, this).Origin
				: fallback;
			var lamp = new SpotLight3D
			{
				Name = "Lamp_" + anchor,
				Position = position,
				Rotation = new Vector3(Mathf.DegToRad(-4f), 0f, 0f),
				SpotRange = 65f,
				SpotAngle = 34f,
				SpotAngleAttenuation = 0.6f,
				LightEnergy = 5f,
				LightColor = new Color(1f, 0.96f, 0.86f),
				ShadowEnabled = false,
				Visible = false
			};
			AddChild(lamp);
			return lamp;
		}

		/// <summary>
		/// Duplicates the first emissive StandardMaterial3D surface and sets the copy as that
		/// surface's override, so edits to it leave the shared material untouched. Returns null
		/// when the mesh or such a surface is missing.
		/// </summary>
		StandardMaterial3D OwnMaterial(string meshName)
		{
			if (Model.FindChild(meshName, true, false) is not MeshInstance3D mesh || mesh.Mesh == null)
			{
				return null;
			}
			for (int i = 0; i < mesh.Mesh.GetSurfaceCount(); i++)
			{
				if (mesh.Mesh.SurfaceGetMaterial(i) is StandardMaterial3D shared && shared.EmissionEnabled)
				{
					var own = (StandardMaterial3D)shared.Duplicate();
					mesh.SetSurfaceOverrideMaterial(i, own);
					return own;
				}
			}
			return null;
		}

		/// <summary>
		/// Two emitters placed 0.35 along +Z from the last axle's hubs and 0.12 up. The conditional
		/// ref stores each one in the left or right field.
		/// </summary>
		void BuildDust()
		{
			int rearAxle = AxleCount - 1;
			foreach (int side in new[] { rearAxle * 2, rearAxle * 2 + 1 })
			{
				var dust = GroundDust.Create(side == rearAxle * 2 ? "Dust_L" : "Dust_R", 36, 2.4f, 2f);
				Vector3 hub = _wheels[side].HubLocal;
				dust.Position = new Vector3(hub.X, 0.12f, hub.Z + 0.35f);
				dust.EmissionShape = CpuParticles3D.EmissionShapeEnum.Box;
				dust.EmissionBoxExtents = new Vector3(0.18f, 0.05f, 0.15f);
				dust.Direction = new Vector3(0f, 0.45f, 1f);
				dust.Spread = 30f;
				dust.InitialVelocityMin = 0.6f;
				dust.InitialVelocityMax = 2.2f;
				dust.Gravity = new Vector3(0f, 0.25f, 0f);
				dust.DampingMin = 1.2f;
				dust.DampingMax = 2.4f;
				AddChild(dust);
				(side == rearAxle * 2 ? ref _dustLeft : ref _dustRight) = dust;
			}
		}
		/// <summary>
		/// Body parts show only when the record has a chassis, and wheel nodes and extras only when
		/// it has wheels. An unrepaired car without wheels is tipped 2.5 degrees about X and -4
		/// about Z. Any car without wheels is dropped 0.32, and the model's current scale is kept.
		/// An unrepaired record also clears the engine.
		/// </summary>
		public override void ApplyRecord()
		{
			ApplyMounts();
			bool chassisBolted = Record.Has("chassis");
			bool wheelsFitted = Record.Has("wheels");
			foreach (string name in Profile.BodyParts)
			{
				if (Part(name) is Node3D part)
				{
					part.Visible = chassisBolted;
				}
			}
			foreach (string name in _wheels.Select(w => w.NodeName).Concat(Profile.WheelExtras))
			{
				if (Part(name) is Node3D wheel)
				{
					wheel.Visible = wheelsFitted;
				}
			}
			Vector3 wreckRoll = Record.IsRepaired || wheelsFitted
				? Vector3.Zero
				: new Vector3(Mathf.DegToRad(2.5f), 0f, Mathf.DegToRad(-4f));
			// The wreck pose tips and drops the model by a fixed amount, so it is applied
			// under the same depth every time rather than accumulating with each replay.
			Drawn.Local = new Transform3D(
				Basis.FromEuler(wreckRoll, EulerOrder.Yxz) * Basis.FromScale(Drawn.Local.Basis.Scale),
				wheelsFitted
					? _modelRest
					: _modelRest + new Vector3(0f, -0.32f, 0f));
			if (!Record.IsRepaired)
			{
				_engineOn = false;
			}
		}
		/// <summary>
		/// A running or cranking engine stops at once. Otherwise the start is refused with a
		/// message when the car is unrepaired, the tank is dry or the intake is submerged, checked
		/// in that order. If none applies, it begins cranking by setting _startTimer to 0.8 instead
		/// of turning the engine on directly.
		/// </summary>
		public override void ToggleEngine()
		{
			if (_engineOn || _startTimer > 0f)
			{
				_engineOn = false;
				_startTimer = 0f;
				return;
			}
			if (!Record.IsRepaired)
			{
				Field?.Tell(Pilot, "It will not start until it is repaired.");
				return;
			}
			if (Record.Fuel <= 0f)
			{
				Field?.Tell(Pilot, "The tank is dry.");
				return;
			}
			if (!IntakeClear)
			{
				Field?.Tell(Pilot, "The air intake is under water.");
				return;
			}
			_startTimer = 0.8f;
		}
		/// <summary>
		/// Leaving needs a held key when absolute forward speed or motion magnitude exceeds 4.
		/// </summary>
		protected override bool MustHoldToLeave(Vehicle.Seat seat) =>
			Mathf.Abs(ForwardSpeed) > 4f || Motion.Length() > 4d;
		/// <summary>
		/// Only the helm seat's keys act. Either the lights key or the flashlight key cycles the
		/// light mode.
		/// </summary>
		protected override void RiderKeys(Vehicle.Seat seat)
		{
			if (!seat.IsHelm)
			{
				return;
			}
			if (Input.IsActionJustPressed(Interned.Name("vehicle_engine")))
			{
				ToggleEngine();
			}
			// A pedal press auto-starts a stopped engine. These checks keep the press silent on an
			// unrepaired or dry car, but a submerged intake still passes them, so ToggleEngine
			// reports it.
			if (!_engineOn && _startTimer <= 0f && Record.IsRepaired
				&& Record.Fuel > 0f
				&& (VehicleInput.ThrottleJustPressed || VehicleInput.BrakeJustPressed))
			{
				ToggleEngine();
			}
			if (Input.IsActionJustPressed(Interned.Name(DriveModeAction)))
			{
				SetTwoWheel(!_twoWheel);
			}
			if (Input.IsActionJustPressed(Interned.Name(DiffLockAction)))
			{
				SetLockers(!_lockers);
			}

			// Headlights: off, then daylight, then on.
			if (Input.IsActionJustPressed(Interned.Name("vehicle_lights"))
				|| Input.IsActionJustPressed(Interned.Name("flashlight")))
			{
				_lights = _lights switch
				{
					LightMode.Off      => LightMode.Daylight,
					LightMode.Daylight => LightMode.Headlights,
					_                  => LightMode.Off
				};
			}
		}
		/// <summary>
		/// Device input counts only for the local, enabled, living pilot. A bot controller supplies
		/// clamped values and may start the engine, and with neither all targets stay zero. Pedals
		/// ease toward their targets at ThrottleRate and BrakeRate per second, while steering is
		/// taken as commanded. An empty driver seat forces the handbrake.
		/// </summary>
		void ReadInput(float dt)
		{
			PlayerController pilot = Pilot;
			bool live = pilot != null && pilot == LocalPlayer && pilot.InputEnabled && !pilot.IsDead;
			float target = 0f;
			float targetBrake = 0f;
			float cmdSteer = 0f;
			bool handbrakeIn = false;

			if (live)
			{
				// In reverse the pedals swap roles, so low range scales the brake target instead
				// of the throttle.
				bool reversing = _gear < 0;
				target = reversing ? VehicleInput.Throttle : PedalTarget(VehicleInput.Throttle, _lowRange);
				targetBrake = reversing ? PedalTarget(VehicleInput.Brake, _lowRange) : VehicleInput.Brake;
				cmdSteer = VehicleInput.Steer;
				if (Input.IsActionJustPressed(Interned.Name("jump"))
					&& Mathf.Abs(ForwardSpeed) < ParkingBrakeSpeed)
				{
					_parkingBrake = !_parkingBrake;
				}
				// A fresh throttle press releases the latched parking brake.
				if (_parkingBrake && target > 0f && VehicleInput.ThrottleJustPressed) _parkingBrake = false;
				handbrakeIn = _parkingBrake || (Input.IsActionPressed(Interned.Name("jump")) && Mathf.Abs(ForwardSpeed) >= ParkingBrakeSpeed);
			}
			else if (IsBotPiloted && ControlSource is { } bot)
			{
				if (bot.WantEngineOn && !_engineOn && _startTimer <= 0f
					&& Record.IsRepaired && Record.Fuel > 0f)
				{
					ToggleEngine();
				}
				target = Mathf.Clamp(bot.Throttle, 0f, 1f);
				targetBrake = Mathf.Clamp(bot.Brake, 0f, 1f);
				cmdSteer = Mathf.Clamp(bot.Steer, -1f, 1f);
				// A bot's handbrake latches the parking brake only below ParkingBrakeSpeed. Any
				// pedal demand above 0.05 releases the latch.
				if (bot.Handbrake && Mathf.Abs(ForwardSpeed) < ParkingBrakeSpeed) _parkingBrake = true;
				else if (target > 0.05f || targetBrake > 0.05f) _parkingBrake = false;
				handbrakeIn = bot.Handbrake || _parkingBrake;
			}

			_throttle = Mathf.MoveToward(_throttle, target, dt * ThrottleRate);
			_brake = Mathf.MoveToward(_brake, targetBrake, dt * BrakeRate);
			_handbrake = handbrakeIn || pilot == null;
			_steerInput = cmdSteer;
		}

		/// <summary>
		/// Clamps to 0..1 and caps at LowRangePedal in low range. Example: full throttle 1.0 in low
		/// range gives 0.75.
		/// </summary>
		internal static float PedalTarget(float amount, bool lowRange) =>
			Mathf.Clamp(amount, 0f, 1f) * (lowRange ? LowRangePedal : 1f);

		/// <summary>
		/// Roll from the world-up component of the chassis right axis against that of its up axis,
		/// which is 0 when level.
		/// </summary>
		float RollDegrees => (float)Mathf.RadToDeg(Mathf.Atan2(-GlobalBasis.X.Y, GlobalBasis.Y.Y));
	}
}
