/*
 * Builds a wheeled rigid body from a per-model profile and simulates it each physics step. The
 * wheels hang on one downward ray each, are steered with Ackermann geometry, and receive spring
 * and damper forces at their contact points. Pilot input is read and smoothed, and the engine, its
 * start delay and its fuel burn are handled along the way. The result is packed into StateFlags.
 * ApplyProfile must run before BuildWheels because it creates the wheel array, which every later
 * step reads as left/right pairs per axle. Simulate fixes the order: input, steering, engine, one
 * ray per wheel, then the wheel forces only while the record still has wheels.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.World;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// A rigid chassis on one suspension ray per wheel. Each wheel is carried by
/// a spring and loses its load the moment it leaves the ground.
/// </summary>
public sealed partial class Car : Vehicle
{
    private const float DirectionChangePedal = 0.4f;
    private float TyreWidth => Profile.TyreWidth;
    /// <summary>
    /// These flags occupy bits 0 to 6 only, so the steering byte that Simulate shifts left by
    /// SteerShift (8) never overlaps them.
    /// </summary>
    public const int FlagEngineOn = 0x01, FlagLights = 0x02, FlagBraking = 0x04, FlagBoost = 0x08,
                     FlagHandbrake = 0x10, FlagParked = 0x20, FlagDaylight = 0x40;
    private const int SteerShift = 8;
    /// <summary>
    /// Wheels are stored in pairs, with the left wheel at the even index and the right wheel at the
    /// odd one. For example, axle 1 maps to indices 2 and 3. AxleCount therefore halves the length,
    /// and any odd wheel left over would be ignored.
    /// </summary>
    private int AxleCount => _wheels.Length / 2;
    private Wheel LeftOf(int axle) => _wheels[axle * 2];
    private Wheel RightOf(int axle) => _wheels[axle * 2 + 1];

    /// <summary>
    /// _steerInput is the raw key direction, and _rackAngle is the smoothed steering angle in
    /// radians that actually drives the wheels.
    /// </summary>
    private float _throttle, _brake, _steerInput, _rackAngle;
    private bool _handbrake, _boost;
    private bool _parkingBrake;
    /// <summary>
    /// Below this absolute forward speed, a jump tap toggles the park brake. At or above it,
    /// holding jump works as a handbrake.
    /// </summary>
    public const float ParkingBrakeSpeed = 1.4f;
    /// <summary>
    /// _startTimer counts down the cranking delay started by ToggleEngine, and the engine only
    /// counts as on once it reaches zero.
    /// </summary>
    private float _engineRpm, _shiftTimer, _holdGearTimer;
    private float _startTimer;
    private bool _engineOn;
    private LightMode _lights;
    private float _restTimer;

    private Vector3 _lastVelocity;
    private int _lastContacts;
    private ulong _lastCrashMs;
    /// <summary>
    /// Created once and reused for every suspension ray, with only its end points updated, so each
    /// wheel cast allocates no new query.
    /// </summary>
    private PhysicsRayQueryParameters3D _groundQuery;
    /// <summary>
    /// Countdown to the next trace line, so tracing prints at most twice a second.
    /// </summary>
    private float _traceIn;

    private Node3D _hood, _doorLeft, _doorRight, _steeringWheel;

    protected override IReadOnlyList<SeatSpec> SeatLayout => _layout;
    /// <summary>
    /// Copies every tuning value from the profile into the vehicle's fields, then rebuilds the
    /// wheel list with two wheels per axle, left first, tagging each with its axle index. It also
    /// sizes the axle node array and builds the seat layout. Because _wheels is replaced here, it
    /// has to run before BuildWheels or anything else that walks the wheels.
    /// </summary>
    private void ApplyProfile(CarProfile p)
    {
        Profile = p;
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
        ConverterStallRatio = p.ConverterStallRatio;
        ConverterLockRpm = p.ConverterLockRpm;
        ConverterStallRpm = p.ConverterStallRpm;
        DiffLockRate = p.DiffLockRate;
        MaxDiffLockTorque = p.MaxDiffLockTorque;
        ReverseMaxSpeed = p.ReverseMaxSpeed;
        MaxForwardSpeed = p.MaxForwardSpeed;
        BoostTorque = p.BoostTorque;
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

        var wheels = new List<Wheel>();
        for (var i = 0; i < p.Axles.Length; i++)
        {
            var a = p.Axles[i];
            wheels.Add(new Wheel { NodeName = a.Left, Steered = a.Steered, Front = a.Front, Axle = i });
            wheels.Add(new Wheel { NodeName = a.Right, Steered = a.Steered, Front = a.Front, Axle = i });
        }
        _wheels = wheels.ToArray();
        _axleNodes = new Node3D[p.Axles.Length];

        // A seat counts as heated when its first tuple item appears in the profile's HeatedSeats
        // list. The two false values are passed through unchanged.
        _layout = new List<SeatSpec>(p.Seats.Select(s => new SeatSpec(s.Item1, s.Item2, s.Item3, false, false,
            System.Array.IndexOf(p.HeatedSeats, s.Item1) >= 0))).ToArray();
    }

    public Node3D SteeringWheelNode => _steeringWheel;

    public float ForwardSpeed { get; private set; }
    public int Gear => _gear;
    public float EngineRpm => _engineRpm;
    public bool LightsOn => (StateFlags & FlagLights) != 0;
    /// <summary>
    /// Headlights take precedence over daylight running lights if both bits were ever set.
    /// </summary>
    public LightMode Lights => (StateFlags & FlagLights) != 0 ? LightMode.Headlights
                                 : (StateFlags & FlagDaylight) != 0 ? LightMode.Daylight : LightMode.Off;
    public bool HandbrakeOn => (StateFlags & FlagHandbrake) != 0;
    public bool Parked => (StateFlags & FlagParked) != 0;
    /// <summary>
    /// The simulating instance answers from its own field, and every other instance reads the
    /// engine bit back out of StateFlags.
    /// </summary>
    public override bool EngineOn => IsSimulating ? _engineOn : (StateFlags & FlagEngineOn) != 0;
    public override bool CameraChases => IsLocallyPiloted;
    public override bool ChaseAllowsOrbit => true;
    public override float CameraDistance => Profile.CameraDistance;
    public override float CameraHeight => Profile.CameraHeight;
    /// <summary>
    /// In reverse, the brake key is the drive pedal, so the two meters swap their sources whenever
    /// the gear is negative.
    /// </summary>
    public override float ThrottleMeter => _gear >= 0 ? _throttle : _brake;
    public override float BrakeMeter => _gear >= 0 ? _brake : _throttle;
    public override float RequestedTurn => -_steerInput;
    /// <summary>
    /// The rack angle is expressed as a fraction of full lock, clamped to ±1 and negated so the
    /// sign matches RequestedTurn.
    /// </summary>
    public override float NormalizedTurnRate => -Mathf.Clamp(_rackAngle / Mathf.DegToRad(MaxSteerAngle), -1f, 1f);
    public override float PitchDemand => _throttle - _brake;
    public override float RollDemand => -_steerInput;
    public override bool BoostActive => _boost;
    public override bool HandbrakeActive => HandbrakeOn;
    public override bool ParkingBrakeActive => Parked;
    public float SteerInput => _steerInput;
    public float RackAngle => _rackAngle;
    public float SteerAngleDegrees => -Mathf.RadToDeg(_rackAngle);

    /// <summary>Body slip in degrees: positive when the car has slid to one side.</summary>
    public float DriftSlipAngleDegrees
    {
        // Uses only the horizontal velocity and returns 0 below 2 m/s, since the length squared is
        // tested against 4. Taking the absolute value of the forward part keeps the result within
        // ±90° even while reversing. For example, 3 m/s forward plus 3 m/s to the right gives 45°.
        get
        {
            Vector3 v = LinearVelocity;
            var flat = new Vector3(v.X, 0f, v.Z);
            if (flat.LengthSquared() < 4f)
                return 0f;
            Vector3 nose = -GlobalBasis.Z, right = GlobalBasis.X;
            Vector3 forward = new Vector3(nose.X, 0f, nose.Z).Normalized();
            Vector3 side = new Vector3(right.X, 0f, right.Z).Normalized();
            return Mathf.RadToDeg(Mathf.Atan2(flat.Dot(side), Mathf.Abs(flat.Dot(forward))));
        }
    }

    protected override (Vector3 Half, Vector3 CenterLocal)? ImpactBox => Profile.ImpactBox;

    // ───────────────────────────────────────────────────────── setup ──

    public override void _Ready()
    {
        // The profile has to be applied first, because the mass, centre of mass and spring rate
        // set just below and used by BuildWheels all come from it.
        ApplyProfile(CarProfile.For(Record.SpecId));
        Mass = ChassisMass;
        CenterOfMassMode = CenterOfMassModeEnum.Custom;
        CenterOfMass = CentreOfMassLocal;
        LinearDamp = 0f;
        AngularDamp = 0.15f;
        ContactMonitor = true;
        // Contact monitoring is switched on so that up to six body contacts are reported for this
        // car.
        MaxContactsReported = 6;
        SeatPelvisOffset = Profile.SeatPelvisOffset;
        base._Ready();

        _hood = Part("Hood");
        _doorLeft = Part("Door_L");
        _doorRight = Part("Door_R");
        _steeringWheel = Part("SteeringWheel");
        // The wheel's rest orientation is kept so it can be posed later. Without a steering wheel
        // node this falls back to identity.
        _steeringRest = _steeringWheel?.Basis ?? Basis.Identity;
        for (var i = 0; i < Profile.Axles.Length; i++)
            _axleNodes[i] = Part(Profile.Axles[i].AxleNode);

        // The drawn model's resting origin is stored before ApplyRecord can lower it, so it can
        // always be put back.
        _modelRest = Drawn.Local.Origin;

        BuildWheels();
        BuildTailLift();
        // In headless runs there are no lights, dust or audio, so those fields stay null.
        if (!App.LaunchOptions.Headless)
        {
            BuildLights();
            BuildDust();
            _audio = new CarAudio
                { Name = "CarAudio", Position = Profile.AudioPosition,
                  RedlineRpm = RedlineRpm, UnitSize = Profile.AudioUnitSize };
            AddChild(_audio);
        }
        ApplyRecord();
    }

    /// <summary>
    /// Returns null when the named part is absent or is not a Node3D, so every caller has to
    /// tolerate a missing part.
    /// </summary>
    private Node3D Part(string name) => Model.FindChild(name, recursive: true, owned: false) as Node3D;

    protected override void BuildShapes()
    {
        // Each hull point set in the profile becomes its own convex collision shape, named Hull0,
        // Hull1 and so on.
        for (var i = 0; i < Profile.Hulls.Length; i++)
            AddChild(new CollisionShape3D { Name = $"Hull{i}",
                Shape = new ConvexPolygonShape3D { Points = Profile.Hulls[i] } });
    }

    private void BuildWheels()
    {
        // Static sag is the car's weight shared equally across the wheels, divided by the spring
        // rate, and clamped to between 0.01 and the travel minus 0.02. For example, 1200 kg on
        // four wheels at 35000 N/m gives 11772 / 140000 ≈ 0.084 m.
        _staticSag = Mathf.Clamp(Mass * 9.81f / (_wheels.Length * Mathf.Max(SpringRate, 1f)),
                                 0.01f, SuspensionTravel - 0.02f);
        foreach (var wheel in _wheels)
        {
            wheel.Node = Part(wheel.NodeName);
            // When a wheel node is missing, a default hub position is used instead. The side comes
            // from whether the node name ends in 'L', and front or rear comes from the axle's
            // Front flag.
            wheel.HubLocal = wheel.Node != null
                ? RelativeTransform(wheel.Node, this).Origin
                : new Vector3(wheel.NodeName.EndsWith('L') ? -0.86f : 0.86f, 0.42f,
                              wheel.Front ? -1.3f : 1.3f);
            wheel.RestBasis = wheel.Node?.Basis ?? Basis.Identity;
            // The hub's height in body space is taken as the tyre radius, with a floor of 0.05.
            wheel.Radius = Mathf.Max(wheel.HubLocal.Y, 0.05f);
            // The mount sits above the hub by the travel minus the sag, so at rest the spring
            // length starts out equal to that same distance.
            wheel.MountLocal = wheel.HubLocal + Vector3.Up * (SuspensionTravel - _staticSag);
            wheel.Length = SuspensionTravel - _staticSag;
            wheel.LastLength = wheel.Length;
        }
        // The wheelbase runs from the first axle to the mean Z of the left wheels on all the later
        // axles. With axles at -1.3 and 1.3 it comes to 2.6. With a single axle the loop adds
        // nothing, so z stays 0.
        float z = 0f;
        for (var i = 1; i < AxleCount; i++)
            z += LeftOf(i).HubLocal.Z;
        z /= Mathf.Max(AxleCount - 1, 1);
        _wheelbase = Mathf.Abs(z - LeftOf(0).HubLocal.Z);
        // The track width is measured on the first axle only.
        _track = Mathf.Abs(RightOf(0).HubLocal.X - LeftOf(0).HubLocal.X);
    }

    // ─────────────────────────────────────────────────────── lighting ──

    private SpotLight3D _lampLeft, _lampRight;
    private StandardMaterial3D _headLightMaterial, _tailLightMaterial;
    private StandardMaterial3D _lightBarMaterial;
    private SpotLight3D _lampBar;
    private GroundDust _dustLeft, _dustRight;
    private CarAudio _audio;
    private Vector3 _modelRest;

    private float _doorLeftOpen, _doorRightOpen;
    private float _doorLeftTimer, _doorRightTimer;

    public const int LiftFolded = 0, LiftLevel = 1, LiftGround = 2;
    private Node3D _liftPlatform, _liftArmLeft, _liftArmRight;
    private Transform3D _liftPlatformRest;
    private CollisionShape3D _liftShape;
    private Vector3 _hingeRest;
    private Vector3 _pivot;
    private float _armLength, _armUp, _armDown;
    private float _liftAt;
    private bool _liftPlaced;

    /// <summary>
    /// Places the lamp at the named part's position in the car's frame, or at the fallback if the
    /// part is missing. It is tilted 4° down and starts hidden.
    /// </summary>
    private SpotLight3D MakeLamp(string anchor, Vector3 fallback)
    {
        var part = Part(anchor);
        Vector3 mount = part != null ? RelativeTransform(part, this).Origin : fallback;
        var lamp = new SpotLight3D
        {
            Name = "Lamp_" + anchor,
            Position = mount,
            Rotation = new Vector3(Mathf.DegToRad(-4f), 0f, 0f),
            SpotRange = 65f, SpotAngle = 34f, SpotAngleAttenuation = 0.6f,
            LightEnergy = 5.0f, LightColor = new Color(1.0f, 0.96f, 0.86f),
            ShadowEnabled = false, Visible = false,
        };
        AddChild(lamp);
        return lamp;
    }

    /// <summary>
    /// Duplicates the first emissive StandardMaterial3D on the named mesh and installs the copy as
    /// that surface's override. It returns null if the mesh, or an emissive surface on it, is not
    /// found.
    /// </summary>
    private StandardMaterial3D OwnMaterial(string meshName)
    {
        if (Model.FindChild(meshName, recursive: true, owned: false) is not MeshInstance3D m || m.Mesh == null) return null;
        for (var s = 0; s < m.Mesh.GetSurfaceCount(); s++)
            if (m.Mesh.SurfaceGetMaterial(s) is StandardMaterial3D src && src.EmissionEnabled)
            {
                var own = (StandardMaterial3D)src.Duplicate();
                m.SetSurfaceOverrideMaterial(s, own);
                return own;
            }
        return null;
    }

    private void BuildDust()
    {
        // Dust is emitted only behind the two wheels of the last axle, at indices last*2 and
        // last*2+1.
        int last = AxleCount - 1;
        foreach (int i in new[] { last * 2, last * 2 + 1 })
        {
            var dust = GroundDust.Create(i == last * 2 ? "Dust_L" : "Dust_R", amount: 36, height: 2.4f, scale: 2f);
            // Just behind the hub and on the ground - behind the tyre,
            // not in the wheel arch.
            Vector3 hub = _wheels[i].HubLocal;
            dust.Position = new Vector3(hub.X, 0.12f, hub.Z + 0.35f);
            dust.EmissionShape = CpuParticles3D.EmissionShapeEnum.Box;
            dust.EmissionBoxExtents = new Vector3(0.18f, 0.05f, 0.15f);
            dust.Direction = new Vector3(0f, 0.45f, 1f);          // thrown back and up
            dust.Spread = 30f;
            dust.InitialVelocityMin = 0.6f;
            dust.InitialVelocityMax = 2.2f;
            // Lighter than the air around it, so it spills upward and then
            // carries on back the way the wheel was going.
            dust.Gravity = new Vector3(0f, 0.25f, 0f);
            dust.DampingMin = 1.2f;
            dust.DampingMax = 2.4f;
            AddChild(dust);
            if (i == last * 2) _dustLeft = dust; else _dustRight = dust;
        }
    }

    private void BuildLights()
    {
        Vector3 fallback = Profile.LampFallback;
        // The left lamp mirrors the fallback position across X.
        _lampLeft  = MakeLamp("Light_L", new Vector3(-fallback.X, fallback.Y, fallback.Z));
        _lampRight = MakeLamp("Light_R", fallback);
        // Each light owns its material, otherwise dimming the rear would
        // dim every light on the car.
        _headLightMaterial = OwnMaterial("Headlights");
        _tailLightMaterial = OwnMaterial("Taillights");

        // The light bar is optional, so its material and lamp stay null on models that have no
        // LightBar part.
        if (Part("LightBar") is { } bar)
        {
            _lightBarMaterial = OwnMaterial("LightBar");
            _lampBar = new SpotLight3D
            {
                Name = "Lamp_LightBar",
                Position = RelativeTransform(bar, this).Origin,
                Rotation = new Vector3(Mathf.DegToRad(-7f), 0f, 0f),
                SpotRange = 90f, SpotAngle = 48f, SpotAngleAttenuation = 0.8f,
                LightEnergy = 4.0f, LightColor = new Color(0.95f, 0.97f, 1.0f),
                ShadowEnabled = false, Visible = false,
            };
            AddChild(_lampBar);
        }
    }

    // ───────────────────────────────────────────────────── the book ──

    public override void ApplyRecord()
    {
        // The chassis and wheels parts hide or show their meshes according to whether the record
        // still holds them.
        bool chassis = Record.Has("chassis");
        bool wheels = Record.Has("wheels");

        // Bodywork falls off with the bodywork. Each model names its own
        // parts.
        foreach (var part in Profile.BodyParts)
            if (Part(part) is { } bode)
                bode.Visible = chassis;
        foreach (var w in _wheels.Select(w => w.NodeName).Concat(Profile.WheelExtras))
            if (Part(w) is { } wheel)
                wheel.Visible = wheels;

        // Without wheels, the drawn model drops 0.32. If the car is also unrepaired, it tilts 2.5°
        // in pitch and -4° in roll. Only the drawn model moves, not the physics body.
        bool limping = !Record.IsRepaired && !wheels;
        Vector3 tilt = limping
            ? new Vector3(Mathf.DegToRad(2.5f), 0f, Mathf.DegToRad(-4f))
            : Vector3.Zero;

        // The existing scale is reapplied so that tilting does not reset it.
        Drawn.Local = new Transform3D(Basis.FromEuler(tilt, EulerOrder.Yxz) * Basis.FromScale(Drawn.Local.Basis.Scale),
            wheels ? _modelRest : _modelRest + new Vector3(0f, -0.32f, 0f));

        // The book may say the engine is warm; the metal decides otherwise.
        if (!Record.IsRepaired)
            _engineOn = false;
    }

    /// <summary>
    /// Pressing the key while the engine is running or cranking cancels it. Otherwise a repaired,
    /// fuelled car with a clear intake starts a 0.8 s crank, and StepEngine finishes it.
    /// </summary>
    public override void ToggleEngine()
    {
        if (_engineOn || _startTimer > 0f)
        {
            _engineOn = false;
            _startTimer = 0f;
            return;
        }
        if (!Record.IsRepaired) { Field?.Tell(Pilot, "It will not start until it is repaired."); return; }
        if (Record.Fuel <= 0f)  { Field?.Tell(Pilot, "The tank is dry."); return; }
        if (!IntakeClear)       { Field?.Tell(Pilot, "The air intake is under water."); return; }
        _startTimer = 0.8f;
    }

    /// <summary>
    /// Both the forward speed and Motion are tested against 4, so either one going fast enough
    /// requires a held key.
    /// </summary>
    protected override bool MustHoldToLeave(Vehicle.Seat seat)
    {
        // Stepping out at speed is rare enough that the held key is small
        // insurance against doing it by accident, and no cost otherwise.
        return Mathf.Abs(ForwardSpeed) > 4f || Motion.Length() > 4f;
    }

    /// <summary>
    /// Only the helm seat handles these keys. The lights key cycles Off → Daylight → Headlights →
    /// Off.
    /// </summary>
    protected override void RiderKeys(Vehicle.Seat seat)
    {
        if (!seat.IsHelm) return;

        if (Input.IsActionJustPressed(Interned.Name("vehicle_engine")))
            ToggleEngine();

        // Any drive input starts it as well as the engine key.
        if (!_engineOn && _startTimer <= 0f && Record.IsRepaired && Record.Fuel > 0f &&
            (Input.IsActionJustPressed(Interned.Name("move_forward")) || Input.IsActionJustPressed(Interned.Name("move_back"))))
            ToggleEngine();

        if (Input.IsActionJustPressed(Interned.Name("vehicle_lights")) || Input.IsActionJustPressed(Interned.Name("flashlight")))
            _lights = _lights switch { LightMode.Off => LightMode.Daylight,
                                       LightMode.Daylight => LightMode.Headlights,
                                       _ => LightMode.Off };
    }

    // ────────────────────────────────────────────────────── input ──

    private void ReadInput(float dt)
    {
        var pilot = Pilot;
        // Input counts only when the pilot is this machine's local player and is alive with input
        // enabled. Every other case leaves all demands at zero.
        bool active = pilot != null && pilot == LocalPlayer &&
                      pilot.InputEnabled && !pilot.IsDead;

        float wantThrottle = 0f, wantBrake = 0f, wantSteer = 0f;
        bool handbrake = false;
        _boost = false;

        if (active)
        {
            _boost = Input.IsActionPressed(Interned.Name("sprint"));
            // Sprint forces a full pedal. Otherwise the pedal depth is the cruise setting, clamped
            // to the range 0 to 1.
            float pedal = _boost ? 1f : Mathf.Clamp(CruisePedal, 0f, 1f);
            if (Input.IsActionPressed(Interned.Name("move_forward"))) wantThrottle = pedal;
            if (Input.IsActionPressed(Interned.Name("move_back")))    wantBrake = pedal;
            // Left is +1 and right is -1, so holding both cancels out to 0.
            if (Input.IsActionPressed(Interned.Name("move_left")))    wantSteer += 1f;
            if (Input.IsActionPressed(Interned.Name("move_right")))   wantSteer -= 1f;

            // Tapped at rest, jump toggles the park brake. Held in motion,
            // it locks the wheels for as long as it is down.
            if (Input.IsActionJustPressed(Interned.Name("jump")) &&
                Mathf.Abs(ForwardSpeed) < ParkingBrakeSpeed)
                _parkingBrake = !_parkingBrake;

            // A tap of the throttle releases the park brake.
            if (_parkingBrake && wantThrottle > 0f &&
                Input.IsActionJustPressed(Interned.Name("move_forward")))
                _parkingBrake = false;

            // The park brake, or holding jump at or above ParkingBrakeSpeed, engages the
            // handbrake.
            handbrake = _parkingBrake || (Input.IsActionPressed(Interned.Name("jump")) &&
                                         Mathf.Abs(ForwardSpeed) >= ParkingBrakeSpeed);
        }

        // Pedals come up at the fast stamp rate and go down at the slower ease rate, unless
        // boosting, which always uses the stamp rate. For example, releasing the throttle at a
        // stamp rate of 5 takes 0.2 s.
        float rateT = (_boost || wantThrottle < _throttle) ? ThrottleStampRate : ThrottleEaseRate;
        float rateB = (_boost || wantBrake < _brake) ? BrakeStampRate : BrakeEaseRate;
        _throttle = Mathf.MoveToward(_throttle, wantThrottle, dt * rateT);
        _brake = Mathf.MoveToward(_brake, wantBrake, dt * rateB);
        // The handbrake is forced on whenever the seat has no pilot.
        _handbrake = handbrake || pilot == null;
        // Steering input is passed through unsmoothed. UpdateSteering rate-limits it on the rack
        // instead.
        _steerInput = wantSteer;
    }

    /// <summary>Pedal demand at the driven wheels: accelerator forward, brake reverse.</summary>
    private float DrivePedal => _gear >= 0 ? _throttle : _brake;
    /// <summary>
    /// FootBrake mirrors DrivePedal. In reverse, the throttle key is what brakes.
    /// </summary>
    private float FootBrake => _gear >= 0 ? _brake : _throttle;

    private void UpdateSteering(float dt)
    {
        float speed = Mathf.Abs(ForwardSpeed);
        // Maximum lock fades from MaxSteerAngle to HighSpeedSteerAngle as speed rises to
        // SteerFalloffSpeed. For example, with 35° and 10° and a falloff of 20 m/s, a car at 10
        // m/s gets 22.5°.
        float limit = Mathf.DegToRad(Mathf.Lerp(MaxSteerAngle, HighSpeedSteerAngle,
            Mathf.Clamp(speed / Mathf.Max(SteerFalloffSpeed, 0.001f), 0f, 1f)));
        // Positive input is left. A left turn runs the right wheel around
        // the larger circle: the outer wheel always sweeps further.
        float target = _steerInput * limit;
        float rate = Mathf.Abs(_steerInput) > 0.01f ? SteerRate : SteerReturnRate;
        // The rate is multiplied by the current limit, so sweeping to full lock takes the same
        // time at any speed.
        _rackAngle = Mathf.MoveToward(_rackAngle, target, rate * limit * dt);

        float inner = _rackAngle;
        float left = inner, right = inner;
        if (Mathf.Abs(inner) > 0.001f)
        {
            // The rack angle fixes a turning radius of wheelbase / tan(angle). The wheel on the
            // inside of the turn gets the steeper angle. With a wheelbase of 2.6, a track of 1.6
            // and a rack angle of 30°, R ≈ 4.50, which gives about 35.1° for the inside wheel and
            // 26.1° for the outside one. The 0.35 floor keeps the inside denominator positive on
            // tight turns.
            float radius = _wheelbase / Mathf.Tan(Mathf.Abs(inner));
            left  = Mathf.Atan(_wheelbase / Mathf.Max(radius - _track * 0.5f, 0.35f)) * Mathf.Sign(inner);
            right = Mathf.Atan(_wheelbase / (radius + _track * 0.5f)) * Mathf.Sign(inner);
        }
        // The left wheel's Steered flag decides for the whole axle. A negative rack angle swaps
        // which side gets the steeper angle.
        for (var i = 0; i < AxleCount; i++)
            if (LeftOf(i).Steered)
            {
                LeftOf(i).Steer  = inner >= 0f ? left : right;
                RightOf(i).Steer = inner >= 0f ? right : left;
            }
    }

    // ───────────────────────────────────────────────────── physics ──

    protected override void Simulate(float dt)
    {
        // A zero step would divide by zero in the damper speed, so the whole step is skipped.
        if (dt <= 0f) return;

        Vector3 up = GlobalBasis.Y;
        Vector3 nose = -GlobalBasis.Z;
        Vector3 centre = GlobalTransform * CenterOfMass;
        // Forward speed is positive along the nose, which is the body's -Z axis.
        ForwardSpeed = LinearVelocity.Dot(nose);

        // The order matters: steering reads the input just read, and the engine state must be
        // settled before the drivetrain uses it.
        ReadInput(dt);
        UpdateSteering(dt);
        StepEngine(dt);

        // The rays are cast even without wheels, so the grounded count still reaches
        // ApplyResistance.
        int grounded = 0;
        foreach (var wheel in _wheels)
            if (CastSuspension(wheel, up, dt))
                grounded++;

        // A car whose record has lost its wheels gets no spring, tyre or drive forces, only
        // resistance.
        if (Record.Has("wheels"))
        {
            ApplySuspension(dt, up);
            ApplyAntiRoll(up);
            float drive = UpdateDrivetrain(dt);
            ApplyTyreForces(dt, up, centre, drive, grounded);
            ApplyStabilityAssist(up, grounded);
        }
        ApplyResistance(grounded);
        PoseWheels();
        StepRest(dt);

        bool braking = FootBrake > 0.05f || (_handbrake && Pilot != null);
        // The engine speed is published as a fraction of redline.
        Rpm = _engineRpm / RedlineRpm;
        Throttle = DrivePedal;
        // The rack angle becomes a byte centred on 128. Full lock in one direction gives 255, full
        // lock in the other gives 1, and half lock gives 192.
        int steer = Mathf.Clamp(Mathf.RoundToInt(_rackAngle / Mathf.DegToRad(MaxSteerAngle) * 127f), -127, 127) + 128;

        // The trace reads loads for wheels 0 to 3 and the spin of wheel 2.
        if (Trace)
        {
            _traceIn -= dt;
            if (_traceIn <= 0f)
            {
                _traceIn = 0.5f;
                GD.Print($"[car] pos={GlobalPosition.Snapped(Vector3.One * 0.01f)} v={ForwardSpeed:0.0} eng={_engineOn} start={_startTimer:0.0} " +
                         $"rpm={_engineRpm:0} gear={_gear} thr={_throttle:0.00} brk={_brake:0.00} hb={_handbrake} grounded={grounded} " +
                         $"loads={_wheels[0].Load:0}/{_wheels[1].Load:0}/{_wheels[2].Load:0}/{_wheels[3].Load:0} omega={_wheels[2].Omega:0.0}");
            }
        }

        // The park bit is also set whenever the seat is empty, matching the forced handbrake. The
        // boost bit needs the engine on.
        StateFlags = (_engineOn ? FlagEngineOn : 0)
                   | (_lights == LightMode.Headlights ? FlagLights : 0)
                   | (_lights == LightMode.Daylight ? FlagDaylight : 0)
                   | (braking ? FlagBraking : 0)
                   | (_boost && _engineOn ? FlagBoost : 0)
                   | (_handbrake ? FlagHandbrake : 0)
                   | (_parkingBrake || Pilot == null ? FlagParked : 0)
                   | steer << SteerShift;
    }

    private void StepEngine(float dt)
    {
        // While cranking, the engine speed climbs toward 300 at 900 per second. When the timer
        // expires, the engine is on and jumps to idle.
        if (_startTimer > 0f)
        {
            _startTimer -= dt;
            _engineRpm = Mathf.MoveToward(_engineRpm, 300f, 900f * dt);
            if (_startTimer <= 0f)
            {
                _engineOn = true;
                _engineRpm = IdleRpm;
            }
        }

        // An engine that becomes unrepaired or runs dry dies at once and tells the pilot why.
        if (_engineOn && (!Record.IsRepaired || Record.Fuel <= 0f))
        {
            _engineOn = false;
            Field?.Tell(Pilot, Record.Fuel <= 0f ? "Out of fuel." : "The engine has died.");
        }

        if (Pilot == null && _engineOn)
            _engineOn = false;

        if (_engineOn)
        {
            // The burn is per minute, since it is multiplied by dt / 60. At idle with no pedal and
            // a scale of 1 it is 0.06. Full pedal at redline gives 0.81, and boost raises that to
            // 1.215.
            float burn = (0.06f + 0.75f * DrivePedal * (_engineRpm / RedlineRpm)) * (_boost ? 1.5f : 1f) * Profile.FuelBurnScale;
            Record.Fuel = Mathf.Max(0f, Record.Fuel - burn * dt / 60f);
        }
    }

    private PhysicsRayQueryParameters3D GroundQuery(Vector3 from, Vector3 to)
    {
        if (_groundQuery == null)
        {
            // The query uses collision mask 577u and excludes this car's own body, so the rays
            // never hit the chassis.
            _groundQuery = PhysicsRayQueryParameters3D.Create(from, to, 577u,
                new Godot.Collections.Array<Rid> { GetRid() });
        }
        else
        {
            _groundQuery.From = from;
            _groundQuery.To = to;
        }
        return _groundQuery;
    }

    private bool CastSuspension(Wheel wheel, Vector3 up, float dt)
    {
        wheel.LastLength = wheel.Length;
        Vector3 mount = GlobalTransform * wheel.MountLocal;
        // The ray reaches from the mount down by the full travel plus the tyre radius, the
        // farthest the tyre could touch.
        Vector3 end = mount - up * (SuspensionTravel + wheel.Radius);
        var hit = GetWorld3D().DirectSpaceState.IntersectRay(GroundQuery(mount, end));

        Vector3 contact, normal;
        if (hit.Count > 0)
        {
            contact = hit[Interned.Key("position")].AsVector3();
            normal = hit[Interned.Key("normal")].AsVector3().Normalized();
        }
        else
        {
            // Terrain whose collision has not streamed in yet is read from
            // the height field instead.
            var world = WorldRuntime.Current;
            // The height field is used only with a world present, the car fairly upright (up.Y
            // above 0.5), and no streamed collision at the mount. If collision is present and the
            // ray still missed, the wheel really is in the air.
            if (world == null || up.Y <= 0.5f || world.Streamer?.HasCollisionAt(mount) == true)
                return Airborne(wheel, dt);
            float height = world.HeightAt(mount.X, mount.Z);
            // The vertical gap is divided by up.Y to get a distance along the tilted suspension
            // axis. For example, a 0.8 m gap with up.Y at 0.8 gives 1.0 m.
            float reach = (mount.Y - height) / Mathf.Max(up.Y, 0.5f);
            if (reach > SuspensionTravel + wheel.Radius)
                return Airborne(wheel, dt);
            contact = mount - up * Mathf.Max(reach, 0f);
            // Height-field contacts assume flat ground with an upward normal.
            normal = Vector3.Up;
        }

        wheel.Grounded = true;
        wheel.Contact = contact;
        wheel.Normal = normal;
        // The spring length is the distance to the contact minus the radius, clamped to the range
        // 0 to travel.
        wheel.Length = Mathf.Clamp(mount.DistanceTo(contact) - wheel.Radius, 0f, SuspensionTravel);
        return true;
    }

    /// <summary>
    /// An airborne wheel droops toward full travel at DroopSpeed and carries no load, so
    /// ApplySuspension skips it.
    /// </summary>
    private bool Airborne(Wheel wheel, float dt)
    {
        wheel.Grounded = false;
        wheel.Length = Mathf.Min(SuspensionTravel, wheel.Length + DroopSpeed * dt);
        wheel.Load = 0f;
        return false;
    }

    private void ApplySuspension(float dt, Vector3 up)
    {
        foreach (var wheel in _wheels)
        {
            if (!wheel.Grounded) continue;
            // Compression is measured from full extension, so a wheel at rest is compressed by
            // exactly the static sag.
            float compression = SuspensionTravel - wheel.Length;
            float force = SpringRate * compression;
            // A positive speed means the spring shortened since last step, which is compression.
            // The speed is clamped to ±MaxDamperSpeed so a sudden jump in length cannot spike the
            // force.
            float speed = Mathf.Clamp((wheel.LastLength - wheel.Length) / dt, -MaxDamperSpeed, MaxDamperSpeed);
            force += speed > 0f ? speed * DamperCompression : speed * DamperRebound;
            // Bump stop: the last fifth of travel stiffens sharply.
            if (compression > SuspensionTravel * 0.8f)
                force += (compression - SuspensionTravel * 0.8f) * SpringRate * 6f;
            // The load is never negative, so a spring can push but not pull. It is capped at the
            // car's weight times MaxWheelLoadFactor.
            wheel.Load = Mathf.Clamp(force, 0f, Mass * 9.81f * MaxWheelLoadFactor);
            // The force is applied at the contact point as an offset from the body origin, so
            // uneven loads pitch and roll the chassis.
            ApplyForce(up * wheel.Load, wheel.Contact - GlobalPosition);
        }
    }
}
