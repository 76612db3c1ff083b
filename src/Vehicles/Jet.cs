using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.World;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// The carrier-based twin-engine interceptor — like the helicopters, a vehicle the player can
/// take from the hangar deck and fly.
///
/// It is a <see cref="Vehicle"/> whose helm seat is the pilot; riding, the cockpit camera and
/// leaving/ejecting come from the base class.
///
/// <para>Lift, drag and thrust are computed from the aircraft's velocity in its own frame, with the
/// air density falling off exponentially and dying towards the service ceiling. A fly-by-wire rate
/// loop turns the pilot's stick demand into torque, limited by the airframe's g envelope and pushed
/// nose-down past the stall angle.</para>
///
/// <para>The <b>gear</b> is three sprung struts (nose + two main), with nose steering, grip-aware
/// side friction, rolling resistance and main-wheel brakes. Animation nodes are <b>optional</b>, so a
/// model rebuilt without one still flies.</para>
/// </summary>
public sealed partial class Jet : Vehicle
{
    public enum EngineState { Off, Starting, Running }

    /// <summary>Bits inside <see cref="Vehicle.StateFlags"/> for the replicated airframe state.</summary>
    public const int FlagEngineOn         = 1 << 0;
    public const int FlagStarting         = 1 << 1;
    public const int FlagAfterburner      = 1 << 2;
    public const int FlagGearDown         = 1 << 3;
    public const int FlagFlapsDown        = 1 << 4;
    public const int FlagAirbrake         = 1 << 5;
    public const int FlagStall            = 1 << 6;
    public const int FlagLightsOn         = 1 << 7;
    public const int FlagCanopyOpen       = 1 << 8;
    public const int FlagCanopyJettisoned = 1 << 9;

    /// <summary>
    /// Catapult speed when the pilot is blown out of this jet (see
    /// <see cref="ApplySeatExit"/>), added on top of the velocity inherited from the airframe.
    /// </summary>
    public const float EjectCatapultSpeed = 29f;

    /// <summary>
    /// Cap on the airframe velocity the pilot inherits on eject (half the jet's velocity,
    /// limited to this length).
    /// </summary>
    public const float EjectMaxInheritedSpeed = 55f;

    /// <summary>Sea-level standard air density, kg/m³.</summary>
    private const float AirDensitySeaLevel = 1.225f;

    /// <summary>Mouse counts to emulated stick, scaled by the mouse sensitivity setting.</summary>
    private const float AeroMouseGain = 0.0042f;

    /// <summary>Proportional gain of the fly-by-wire rate loop in the air.</summary>
    private const float RateLoopGain = 9.5f;

    private bool  _controlled;
    private float _mousePitch;      // rad, emulated
    private float _mouseRoll;       // rad
    private float _pitchRateCmd;    // rad/s, the demand the surfaces are being driven to realise
    private float _rollRateCmd;
    private float _pitchIn;
    private float _rollIn;
    private float _yawIn;
    private bool  _braking;
    private bool  _wasPiloted;
    private bool  _wStartEdge;
    private float _wheelSpin;

    public JetProfile Profile { get; private set; } = JetProfile.Falk39;

    private static readonly SeatSpec[] Layout =
    {
        new SeatSpec("Seat_Pilot", "Pilot", true, false, false, true),
    };

    protected override IReadOnlyList<SeatSpec> SeatLayout => Layout;

    /// <summary>Hinge axes of the animated control surfaces, in the rig's frame.</summary>
    public static readonly Vector3 RudderHinge = new Vector3(0f, 2.22f, 1.02f).Normalized();
    /// <summary>
    /// The right hinge is the left one with Y and Z negated. With this pairing both elevons get the
    /// same pitch sign and opposite roll signs.
    /// </summary>
    public static readonly Vector3 ElevonHingeL = new Vector3(3.12f, 0.06f, -0.8f).Normalized();
    public static readonly Vector3 ElevonHingeR = new Vector3(3.12f, -0.06f, 0.8f).Normalized();

    // ---------------------------------------------------------------- state --

    /// <summary>Engine state. Remote proxies decode it from <see cref="Vehicle.StateFlags"/>.</summary>
    public EngineState Engine { get; private set; } = EngineState.Off;
    public float ThrottleLever { get; private set; }
    public float Afterburner { get; private set; }

    /// <summary>Nose-steering deflection, degrees.</summary>
    private float _noseSteerDeg;

    // ------------------------------------------------------ landing gear --

    public bool GearDown { get; private set; } = true;

    /// <summary>
    /// True until the pilot commands the gear themselves (KEY_G). While auto-mode
    /// holds, <see cref="Simulate"/> drives <see cref="GearDown"/> off the
    /// height above ground (see <see cref="AutoGearDecision"/>); the moment the pilot presses G
    /// this flips to false and the auto-logic stops fighting the key.
    /// </summary>
    public bool AutoGear { get; private set; } = true;
    public float GearDeploy { get; private set; } = 1f;

    // ------------------------------------------------------------- flaps --

    public bool FlapsDown { get; private set; } = true;
    public float FlapsDeploy { get; private set; } = 1f;
    public float AirbrakeDeploy { get; private set; }

    // ----------------------------------------------------------- canopy --

    public float CanopyOpen { get; private set; } = 1f;
    public bool CanopyJettisoned { get; private set; }

    public bool LightsOn { get; private set; } = true;

    // ------------------------------------------------------- ground state --

    public bool WeightOnWheels { get; private set; } = true;

    /// <summary>Height above terrain or static structure, clamped at zero.</summary>
    public float HeightAboveGround { get; private set; }
    public float ForwardSpeed { get; private set; }
    public float AngleOfAttackDeg { get; private set; }

    // -------------------------------------------------- cockpit telemetry --

    /// <summary>Lift-to-weight load factor, in g (1 = level flight, and on the ground).</summary>
    public float CurrentG { get; private set; } = 1f;

    /// <summary>Speed as a fraction of sea-level standard speed of sound.</summary>
    public float Mach => Mathf.Max(0f, ForwardSpeed) / 340f;

    public bool IsStalling { get; private set; }
    public float PitchInput => _pitchIn;
    public float RollInput => _rollIn;
    public float YawInput => _yawIn;

    /// <summary>Auto-logic for the landing gear: lower it on final approach, raise
    /// it clear of the ground. Pure so the transition rule can be tested without
    /// a body in the tree.</summary>
    public static (bool down, bool auto) AutoGearDecision(
        bool gearDown, bool autoGear, float agl, float forwardSpeed, float verticalSpeed)
    {
        // Once down, the gear only retracts in auto-mode. A pilot who lowered it by hand keeps it
        // down until G is pressed again.
        if (gearDown)
        {
            // Retract once it's flying again — only in auto-mode, and only above
            // a safe height above terrain.
            if (autoGear && agl > 16f && forwardSpeed > 68f && verticalSpeed > -3f)
                return (false, true);
            return (true, autoGear);
        }
        // Close to the ground and not climbing away, the gear always comes down.
        if (agl < 14f && verticalSpeed < 2f)
            return (true, true);
        // In auto-mode a slow or descending arrival lowers it a little higher up;
        // above ~130 m/s is still climb-out/cruise and is left alone.
        if (autoGear && agl < 32f && (forwardSpeed < 130f || verticalSpeed < -1.5f))
            return (true, true);
        return (false, autoGear);
    }

    // -------------------------------------------------------- rig nodes --

    private Node3D _canopy, _glass;
    private Node3D _canardL, _canardR, _elevonL, _elevonR, _rudder;
    private Node3D _airbrakeL, _airbrakeR;
    private Node3D _gearNose, _gearLeft, _gearRight;
    private Node3D _wheelNose, _wheelLeft, _wheelRight;
    private Node3D _afterburnerAnchor;
    private Node3D _wingtipL, _wingtipR;
    private SpotLight3D _landingLight;
    private CollisionShape3D _gearWalkCollider;
    private JetAudio _audio;
    private JetFx _fx;

    public Node3D AfterburnerAnchor => _afterburnerAnchor;
    public Node3D WingtipLeft => _wingtipL;
    public Node3D WingtipRight => _wingtipR;

    /// <summary>
    /// The model's rest position, read off its drawn transform once in <see cref="_Ready"/>.
    /// </summary>
    private Vector3 _modelRest;
    private Basis _canopyRest = Basis.Identity,
                  _canardLRest = Basis.Identity, _canardRRest = Basis.Identity,
                  _elevonLRest = Basis.Identity, _elevonRRest = Basis.Identity,
                  _rudderRest = Basis.Identity, _airbrakeLRest = Basis.Identity,
                  _airbrakeRRest = Basis.Identity, _gearNoseRest = Basis.Identity,
                  _gearLeftRest = Basis.Identity, _gearRightRest = Basis.Identity;
    private Vector3 _gearNoseRestPos, _gearLeftRestPos, _gearRightRestPos;

    /// <summary>Main tyre radius, for the wheel-spin animation.</summary>
    private const float WheelRadius = 0.34f;

    // ----------------------------------------------------- gear physics ---

    /// <summary>One shock strut: nose or left/right main.</summary>
    private sealed class GearStrut
    {
        public required string Name;

        /// <summary>Hardpoint in the body frame (scene positions of the gear meshes).</summary>
        public required Vector3 MountLocal;

        /// <summary>Length of the fully extended strut.</summary>
        public required float RestLength;

        /// <summary>The nose wheel that deflects with the pilot's foot input.</summary>
        public required bool Steers;

        /// <summary>Takes the wheel-brake share of the brake ceiling.</summary>
        public required bool HasBrake;

        public float LastCompression;
        public bool Grounded;
    }

    private GearStrut[] _struts = System.Array.Empty<GearStrut>();

    private readonly PhysicsMaterial _bellyMat = new() { Friction = 0.55f, Bounce = 0.04f };

    public override void _Ready()
    {
        Profile = JetProfile.For(Record.SpecId);
        // The first-person seat reference point is owned by the airframe profile.
        SeatPelvisOffset = Profile.SeatPelvisOffset;
        // Mass, centre of mass and inertia all come from the profile.
        Mass             = Profile.Mass;
        CenterOfMassMode = CenterOfMassModeEnum.Custom;
        CenterOfMass     = Profile.CentreOfMass;
        Inertia          = Profile.Inertia;
        PhysicsMaterialOverride = _bellyMat;
        // Contacts feed the crash detection in _IntegrateForces.
        ContactMonitor = true;
        // The crash test compares contact counts, and the count it sees is capped here.
        MaxContactsReported = 6;
        LinearDampMode = DampMode.Replace;  // The simulation supplies drag and braking.
        AngularDampMode = DampMode.Replace;
        LinearDamp = 0f;
        AngularDamp = 0f;
        base._Ready();
        // Only the gear bit is set until the first Simulate step writes the full set.
        StateFlags = FlagGearDown;
        FindRigNodes();
        InitLandingGear();
        // The rest placement is the model's own, read off the transform it was built at.
        _modelRest = Drawn.Local.Origin;
        if (!App.LaunchOptions.Headless)
        {
            BuildLandingLight();
            _audio = new JetAudio { Name = "JetAudio", Position = _afterburnerAnchor?.Position
                ?? new Vector3(0, 1.35f, 7.2f) };
            AddChild(_audio);
            _fx = new JetFx { Name = "JetFx" };
            AddChild(_fx);
            _fx.Attach(this);
        }
        ApplyRecord();
    }

    private void FindRigNodes()
    {
        _canopy = Model.FindChild("Canopy", true, false) as Node3D;
        _glass = Model.FindChild("Glass", true, false) as Node3D;
        _canardL = Model.FindChild("Canard_L", true, false) as Node3D;
        _canardR = Model.FindChild("Canard_R", true, false) as Node3D;
        _elevonL = Model.FindChild("Elevon_L", true, false) as Node3D;
        _elevonR = Model.FindChild("Elevon_R", true, false) as Node3D;
        _rudder = Model.FindChild("Rudder", true, false) as Node3D;
        _airbrakeL = Model.FindChild("Airbrake_L", true, false) as Node3D;
        _airbrakeR = Model.FindChild("Airbrake_R", true, false) as Node3D;
        _gearNose = Model.FindChild("Gear_Nose", true, false) as Node3D;
        _gearLeft = Model.FindChild("Gear_Left", true, false) as Node3D;
        _gearRight = Model.FindChild("Gear_Right", true, false) as Node3D;
        _wheelNose = Model.FindChild("Wheel_Nose", true, false) as Node3D;
        _wheelLeft = Model.FindChild("Wheel_Left", true, false) as Node3D;
        _wheelRight = Model.FindChild("Wheel_Right", true, false) as Node3D;
        _afterburnerAnchor = Model.FindChild("Afterburner", true, false) as Node3D;
        _wingtipL = Model.FindChild("Wingtip_L", true, false) as Node3D;
        _wingtipR = Model.FindChild("Wingtip_R", true, false) as Node3D;

        // Rest poses are captured once, so Present sets each deflection onto the authored pose
        // every frame instead of adding to the last one. A missing node leaves identity.
        _canopyRest = _canopy?.Basis ?? Basis.Identity;
        _canardLRest = _canardL?.Basis ?? Basis.Identity;
        _canardRRest = _canardR?.Basis ?? Basis.Identity;
        _elevonLRest = _elevonL?.Basis ?? Basis.Identity;
        _elevonRRest = _elevonR?.Basis ?? Basis.Identity;
        _rudderRest = _rudder?.Basis ?? Basis.Identity;
        _airbrakeLRest = _airbrakeL?.Basis ?? Basis.Identity;
        _airbrakeRRest = _airbrakeR?.Basis ?? Basis.Identity;
        _gearNoseRest = _gearNose?.Basis ?? Basis.Identity;
        _gearLeftRest = _gearLeft?.Basis ?? Basis.Identity;
        _gearRightRest = _gearRight?.Basis ?? Basis.Identity;
        _gearNoseRestPos = _gearNose?.Position ?? Vector3.Zero;
        _gearLeftRestPos = _gearLeft?.Position ?? Vector3.Zero;
        _gearRightRestPos = _gearRight?.Position ?? Vector3.Zero;
    }

    /// <summary>
    /// Built in code rather than authored into the scene. Absent when the rig lacks
    /// the NoseLight anchor.
    /// </summary>
    private void BuildLandingLight()
    {
        if (Model.FindChild("NoseLight", true, false) is not Node3D anchor) return;
        _landingLight = new SpotLight3D
        {
            Name = "LandingLight",
            LightColor = new Color(1f, 0.96f, 0.88f),
            LightEnergy = 12f, SpotRange = 140f, SpotAngle = 28f, SpotAttenuation = 1.4f,
            ShadowEnabled = false,
            // Slightly nose-down so the cone lands ahead of the aircraft.
            Rotation = new Vector3(Mathf.DegToRad(-6f), 0f, 0f)
        };
        anchor.AddChild(_landingLight);
    }

    protected override void BuildShapes()
    {
        // Hull boxes from the model where it provides them, one fallback box otherwise.
        if (!BuildHullsFromModel())
            AddShape(new BoxShape3D { Size = new Vector3(1.8f, 1.3f, 14f) },
                     new Transform3D(Basis.Identity, new Vector3(0f, 1.55f, 0f)));
        _gearWalkCollider = new CollisionShape3D
        {
            Name = "UndercarriageBlocker",
            Shape = new BoxShape3D { Size = new Vector3(1.5f, 0.72f, 5.4f) },
            Transform = new Transform3D(Basis.Identity, new Vector3(0f, 0.6f, 0.4f)),
        };
        AddChild(_gearWalkCollider);
    }

    // ------------------------------------------------- crew display --

    /// <summary>
    /// Push the record into the rig: mounts, the canopy, and the visibility of the
    /// airframe, gear and control-surface stages. An unrepaired aircraft sits tilted
    /// and lowered, and its engine is shut down.
    /// </summary>
    public override void ApplyRecord()
    {
        ApplyMounts();
        bool repaired = Record.IsRepaired;
        // A fully repaired aircraft gets its canopy back.
        if (repaired && Record.Health >= 0.99f) CanopyJettisoned = false;

        if (_canopy != null) _canopy.Visible     = !CanopyJettisoned;
        if (_glass  != null) _glass.Visible      = Record.Has("airframe") && !CanopyJettisoned;
        bool gear = Record.Has("gear");
        if (_gearNose != null)  _gearNose.Visible  = gear;
        if (_gearLeft != null)  _gearLeft.Visible  = gear;
        if (_gearRight != null) _gearRight.Visible = gear;
        bool surfaces = Record.Has("surfaces");
        if (_canardL  != null) _canardL.Visible  = surfaces;
        if (_canardR  != null) _canardR.Visible  = surfaces;
        if (_elevonL  != null) _elevonL.Visible  = surfaces;
        if (_elevonR  != null) _elevonR.Visible  = surfaces;
        if (_rudder   != null) _rudder.Visible   = surfaces;

        // Crippled: the airframe tilts and settles — a little on its gear, onto its belly without it.
        Vector3 tilt = repaired ? Vector3.Zero
            : new Vector3(Mathf.DegToRad(-2f), 0f, Mathf.DegToRad(5f));
        // Crippled, the model sits 0.12 m lower on its gear, or 0.9 m without it.
        float drop = repaired ? 0f : gear ? -0.12f : -0.9f;
        Drawn.Local = new Transform3D(
            Basis.FromEuler(tilt, EulerOrder.Yxz) * Basis.FromScale(Drawn.Local.Basis.Scale),
            _modelRest + new Vector3(0f, drop, 0f));

        if (!repaired && Engine != EngineState.Off)
        {
            Engine = EngineState.Off;
            ThrottleLever = 0f;
            Afterburner = 0f;
        }
    }

    // ---------------------------------------------------------------- input --

    public override string SkillId => "piloting";
    public override bool EngineOn => Engine != EngineState.Off;

    /// <summary>Closed cockpit while the canopy is on and shut.</summary>
    public override bool SealedCabin => !CanopyJettisoned && CanopyOpen < 0.25f;

    /// <summary>Look-held frees the view; otherwise the stick flies and the camera chases.</summary>
    public override bool FreeLook => IsLocallyPiloted && VehicleInput.LookHeld;
    public override bool StickFlies => IsLocallyPiloted && !FreeLook;
    public override bool CameraChases => IsLocallyPiloted && !FreeLook;
    public bool ChasesAttitude => IsLocallyPiloted && !FreeLook && !WeightOnWheels;
    public override bool ViewRollsWithHull => IsLocallyPiloted && !FreeLook && !WeightOnWheels;
    public override bool ViewFreeAttitude => IsLocallyPiloted && !FreeLook && !WeightOnWheels;
    public override float CameraDistance => Profile.CameraDistance;
    public override float CameraHeight => Profile.CameraHeight;
    public override Vector3 CockpitEyeOffset => Profile.CockpitEyeOffset;
    public override bool StationaryCockpitCamera => true;  // rigid airframe
    public override float ExitReach(Seat seat) => 2.6f;

    /// <summary>Boarding reach sized for a 14 m fighter rather than a human-scale interaction point.</summary>
    public override float BoardReach => 4.2f;

    /// <summary>HUD envelope bars: ceilings that <see cref="SpeedFeel"/>'s fractions map onto.</summary>
    protected override float SpeedCeiling => 320f;
    protected override float SpinCeiling  => 12f;

    /// <summary>Impact box from the airframe profile.</summary>
    protected override (Vector3 Centre, Vector3 Size)? ImpactBox
        => (Profile.ImpactCentre, Profile.ImpactSize);

    /// <summary>
    /// This maps 45 m/s to 0 and 225 m/s to 1.
    /// </summary>
    public override float SpeedFeel => Mathf.Clamp((ForwardSpeed - 45f) / 180f, 0f, 1f);

    public bool ForwardSpeedPositive => ForwardSpeed > 0f;

    public override bool BoostActive => Afterburner > 0.08f;
    public override bool ParkingBrakeActive => WeightOnWheels && Engine == EngineState.Off;

    /// <summary>Bank, −π..π: read from the transform rather than the demand, because what drives the
    /// horizon gyro is what the aircraft is actually doing.</summary>
    public override float RollAngle
    {
        get
        {
            var up = GlobalBasis.Orthonormalized();
            // Level flight gives 0. Inverted gives ±π, because the up axis's own vertical
            // component goes negative.
            return (float)Mathf.Atan2(-up.X.Y, up.Y.Y);
        }
    }

    /// <summary>In the air or still rolling, leaving has to be held (and becomes an ejection).</summary>
    protected override bool MustHoldToLeave(Seat seat)
        => !WeightOnWheels || ForwardSpeed > 6f;

    /// <summary>
    /// This uses the same threshold as MustHoldToLeave, so every held exit while moving is an
    /// ejection.
    /// </summary>
    public override bool ShouldEjectOnLeave(Seat seat) => !WeightOnWheels || ForwardSpeed > 6f;

    /// <summary>
    /// The ejection path: the canopy is jettisoned on the way out, then the pilot is
    /// launched clear of the airframe. An ordinary exit uses the base behaviour.
    /// </summary>
    protected override void ApplySeatExit(Seat seat, PlayerController rider, bool eject)
    {
        if (!eject) { base.ApplySeatExit(seat, rider, false); return; }
        if (!CanopyJettisoned)
        {
            CanopyJettisoned = true;
            if (_canopy != null) _canopy.Visible = false;
            JetEjectFx.SpawnJettisonedCanopy(this);
        }
        (Vector3 position, Vector3 launch) = ComputeEjectionLaunch(GlobalTransform, seat.Local, Motion);
        Sfx.Play(SfxCue.JetEject, GlobalTransform * seat.Local.Origin, 3f);   // ejection-seat pyro
        rider.EjectFromSeat(position, launch, GlobalBasis.Orthonormalized());
    }

    /// <summary>
    /// Pure launch math for <see cref="ApplySeatExit"/>: half the airframe's velocity,
    /// capped at <see cref="EjectMaxInheritedSpeed"/>, plus the catapult along the
    /// aircraft's up axis tipped slightly aft. Static so it is testable without a body in the tree.
    /// </summary>
    public static (Vector3 position, Vector3 launch) ComputeEjectionLaunch(
        Transform3D jetTransform, Transform3D seatLocal, Vector3 jetVelocity)
    {
        var aircraft = jetTransform.Basis.Orthonormalized();
        // Body +Z is aft, so the seat goes up and about 9° back. The pilot starts 1.45 m along
        // this line.
        Vector3 ejectDir = (aircraft.Y + aircraft.Z * 0.16f).Normalized();
        Vector3 position = jetTransform * seatLocal.Origin + ejectDir * 1.45f;
        // At 200 m/s the inherited half is 100 m/s, capped to 55, plus 29 m/s along the ejection
        // line.
        Vector3 launch = (jetVelocity * 0.5f).LimitLength(EjectMaxInheritedSpeed) + ejectDir * EjectCatapultSpeed;
        return (position, launch);
    }


    public override bool HandGrips(Seat seat, out ControlGrip left, out ControlGrip right)
    {
        left = right = default;
        if (seat.Index != 0) return false;
        var board = DrawnBody * seat.Local;
        var basis = board.Basis.Orthonormalized();
        // Roll throws the stick sideways; pitch moves it fore and aft.
        Vector3 grip = Profile.StickGrip + new Vector3(_rollIn * 0.045f, -0.015f, -_pitchIn * 0.055f);
        Vector3 axisLocal = new Vector3(_rollIn * 0.30f, 1f, 0.17f - _pitchIn * 0.30f).Normalized();
        Vector3 axis = (basis * axisLocal).Normalized();
        Vector3 armLocal = (basis * new Vector3(-0.96f, 0f, 0.28f)).Normalized();
        right = ControlGrip.ForRightCylinder(board * grip, axis, armLocal, 0.075f, 0.028f);
        Vector3 throttle = Profile.ThrottleGrip + new Vector3(0f, 0f, -(ThrottleLever * 0.11f + Afterburner * 0.03f));
        Vector3 throttleAxisLocal = basis.X.Normalized();
        Vector3 throttleArmLocal = (basis * new Vector3(0f, -0.985f, -0.174f)).Normalized();
        left = ControlGrip.ForLeftCylinder(board * throttle, throttleAxisLocal, throttleArmLocal, 0.075f, 0.026f);
        return true;
    }

    public override bool HandTargets(Seat seat, out Vector3 left, out Vector3 right)
    {
        if (HandGrips(seat, out var l, out var r)) { left = l.Point; right = r.Point; return true; }
        left = right = default; return false;
    }

    public override bool FootTargets(Seat seat, out Vector3 left, out Vector3 right)
    {
        left = right = default;
        if (seat.Index != 0 || Profile.PedalFoot is not { } foot) return false;
        float drive = _yawIn * 0.030f;   // a couple of centimetres fore-aft; never crosses the midline
        var board = DrawnBody * seat.Local;
        right = board * new Vector3(foot.X, foot.Y, foot.Z - drive);
        left = board * new Vector3(-foot.X, foot.Y, foot.Z + drive);
        return true;
    }

    /// <summary>
    /// Power on and off. Shutting down is immediate; starting sits in
    /// <see cref="EngineState.Starting"/> until the shaft reaches idle, and is refused
    /// while the aircraft is unrepaired or out of fuel.
    /// </summary>
    public override void ToggleEngine()
    {
        if (Engine != EngineState.Off)
        {
            Engine = EngineState.Off;
            ThrottleLever = 0f;
            Afterburner = 0f;
            return;
        }
        if (!Record.IsRepaired) { Field?.Tell(Pilot, "It will not start until every stage is repaired."); return; }
        if (Record.Fuel <= 0f) { Field?.Tell(Pilot, "The fuel tanks are dry."); return; }
        Engine = EngineState.Starting;
    }

    protected override void RiderKeys(Seat seat)
    {
        if (!seat.IsHelm) return;
        if (Input.IsActionJustPressed(Interned.Name("vehicle_engine"))) ToggleEngine();
        if (Input.IsActionJustPressed(Interned.Name("flashlight")) ||
            Input.IsActionJustPressed(Interned.Name("vehicle_lights"))) LightsOn = !LightsOn;
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Mouse motion feeds the emulated stick while the mouse is captured.
        if (@event is InputEventMouseMotion motion
            && Input.MouseMode == Input.MouseModeEnum.Captured
            && IsLocallyPiloted && !FreeLook)
            AccumulateStick(motion.Relative);
        if (@event is InputEventKey key && key.Pressed && !key.Echo && IsLocallyPiloted)
        {
            var player = Pilot;
            if (player == null || !player.InputEnabled || player.IsDead) return;
            if (key.CtrlPressed && key.Keycode == Key.E)
            {
                Field?.RequestLeave(this, true);
                GetViewport()?.SetInputAsHandled();
                return;
            }
            switch (key.Keycode)
            {
                case Key.G: ToggleGear(); break;
                case Key.N: ToggleFlaps(); break;
            }
        }
    }

    public void ToggleGear()
    {
        // Lowering is always allowed; only raising is refused on the ground. Simulate re-arms
        // auto-mode once on the wheels.
        if (GearDown && WeightOnWheels)
        {
            Field?.Tell(Pilot, "Landing gear locked while on the ground.");
            return;
        }
        GearDown = !GearDown;
        AutoGear = false;
    }

    /// <summary>
    /// A remote proxy shows the gear down when nobody controls the aircraft, or when the
    /// replicated flag says so. Pure so the gate is testable.
    /// </summary>
    public static bool ProxyGearDown(long controllerPeer, int flags) =>
        controllerPeer == 0 || (flags & FlagGearDown) != 0;

    public void ToggleFlaps() => FlapsDown = !FlapsDown;

    /// <summary>
    /// Per rendered frame: remote proxies decode the replicated state from
    /// <see cref="Vehicle.StateFlags"/>, then the gear, flaps, canopy, control surfaces,
    /// wheels, landing light, audio and effects are animated.
    /// </summary>
    protected override void Present(float dt)
    {
        if (!IsSimulating)
        {
            int f = StateFlags;
            Engine = (f & FlagEngineOn) != 0 ? EngineState.Running
                   : (f & FlagStarting) != 0 ? EngineState.Starting
                   : EngineState.Off;
            Afterburner = Mathf.MoveToward(Afterburner,
                (f & FlagAfterburner) != 0 ? 1f : 0f, 3.0f * dt);
            GearDown = ProxyGearDown(ControllerPeer, f);
            FlapsDown       = (f & FlagFlapsDown) != 0;
            // Afterburner, airbrake and canopy ease toward their flags so proxies animate; the
            // other states snap.
            bool brakesOn   = (f & FlagAirbrake) != 0;
            AirbrakeDeploy  = Mathf.MoveToward(AirbrakeDeploy, brakesOn ? 1f : 0f, 3.0f * dt);
            IsStalling      = (f & FlagStall) != 0;
            LightsOn        = (f & FlagLightsOn) != 0;
            bool open = (f & FlagCanopyOpen) != 0;
            CanopyOpen = Mathf.MoveToward(CanopyOpen, open ? 1f : 0f, 0.65f * dt);
            CanopyJettisoned = (f & FlagCanopyJettisoned) != 0;
            ThrottleLever = Throttle;
            // Proxies clamp forward speed at zero, while Simulate keeps the sign for reversing.
            ForwardSpeed = (float)Mathf.Max(0d, -(GlobalBasis.Orthonormalized().Transposed() * LinearVelocity).Z);
        }

        // Gear takes 1.8 s for full travel and flaps 1.4 s.
        GearDeploy   = Mathf.MoveToward(GearDeploy, GearDown ? 1f : 0f, dt / 1.8f);
        FlapsDeploy  = Mathf.MoveToward(FlapsDeploy, FlapsDown ? 1f : 0f, dt / 1.4f);
        // An unrepaired aircraft keeps the blocker whatever the gear position.
        if (_gearWalkCollider != null) _gearWalkCollider.Disabled = Record.IsRepaired && GearDeploy < 0.45f;

        if (_canopy != null)
        {
            _canopy.Visible = !CanopyJettisoned;
            if (!CanopyJettisoned)
                _canopy.Basis = _canopyRest * new Basis(Vector3.Right, Mathf.DegToRad(46f * CanopyOpen));
        }

        // Full airbrake adds 12°. The +24° clamp only bites when pitch input and airbrake add up,
        // for example −1 pitch with airbrake above half.
        float canardPitch = Mathf.DegToRad(Mathf.Clamp(-PitchInput * 18f + AirbrakeDeploy * 12f, -22f, 24f));
        if (_canardL != null) _canardL.Basis = _canardLRest * new Basis(Vector3.Right, canardPitch);
        if (_canardR != null) _canardR.Basis = _canardRRest * new Basis(Vector3.Right, canardPitch);

        float flapBias = FlapsDeploy * 14f;
        // Pitch, roll and flaps can sum to 48°; the clamp stops them at 28°.
        float elevonL = Mathf.DegToRad(Mathf.Clamp(PitchInput * 16f + RollInput * 18f + flapBias, -25f, 28f));
        float elevonR = Mathf.DegToRad(Mathf.Clamp(PitchInput * 16f - RollInput * 18f + flapBias, -25f, 28f));
        if (_elevonL != null) _elevonL.Basis = _elevonLRest * new Basis(ElevonHingeL, elevonL);
        if (_elevonR != null) _elevonR.Basis = _elevonRRest * new Basis(ElevonHingeR, elevonR);
        if (_rudder != null) _rudder.Basis = _rudderRest * new Basis(RudderHinge, Mathf.DegToRad(YawInput * 24f));

        float brakeOpen = Mathf.DegToRad(42f * AirbrakeDeploy);
        if (_airbrakeL != null) _airbrakeL.Basis = _airbrakeLRest * new Basis(Vector3.Up, -brakeOpen);
        if (_airbrakeR != null) _airbrakeR.Basis = _airbrakeRRest * new Basis(Vector3.Up, brakeOpen);

        // The legs fold with the deploy factor and telescope with the strut
        // compression from the last physics step.
        float extend = 1f - GearDeploy;
        bool gearVisible = Record.Has("gear") && GearDeploy > 0.04f;

        if (_gearNose != null)
        {
            _gearNose.Visible = gearVisible;
            float steer = Mathf.DegToRad(_noseSteerDeg);
            _gearNose.Basis = _gearNoseRest
                * new Basis(Vector3.Right, Mathf.DegToRad(-88f * extend))
                * new Basis(Vector3.Up, steer * GearDeploy);   // the leg tracks its own wheel
            // Each leg lifts by 65% of its strut's last compression, faded with deployment.
            _gearNose.Position = _gearNoseRestPos + new Vector3(0f, StrutCompression(0) * 0.65f * GearDeploy, 0f);
        }
        if (_gearLeft != null)
        {
            _gearLeft.Visible = gearVisible;
            _gearLeft.Basis = _gearLeftRest * new Basis(Vector3.Forward, Mathf.DegToRad(-85f * extend));
            _gearLeft.Position = _gearLeftRestPos + new Vector3(0f, StrutCompression(1) * 0.65f * GearDeploy, 0f);
        }
        if (_gearRight != null)
        {
            _gearRight.Visible = gearVisible;
            _gearRight.Basis = _gearRightRest * new Basis(Vector3.Forward, Mathf.DegToRad(85f * extend));
            _gearRight.Position = _gearRightRestPos + new Vector3(0f, StrutCompression(2) * 0.65f * GearDeploy, 0f);
        }

        // On the ground the wheels turn with the forward speed.
        if (WeightOnWheels && gearVisible)
        {
            // Spin in radians is distance over radius: at 70 m/s, about 206 rad/s. Airborne the
            // wheels keep their last angle.
            _wheelSpin += (ForwardSpeed / WheelRadius) * dt;
        }
        if (_wheelNose != null) _wheelNose.Rotation = new Vector3(-_wheelSpin * 1.35f, 0f, 0f);
        if (_wheelLeft != null) _wheelLeft.Rotation = new Vector3(-_wheelSpin, 0f, 0f);
        if (_wheelRight != null) _wheelRight.Rotation = new Vector3(-_wheelSpin, 0f, 0f);

        if (_landingLight != null)
            _landingLight.Visible = LightsOn && GearDeploy > 0.7f && Record.IsRepaired;

        _audio?.Drive(Rpm, ThrottleLever, Afterburner, ForwardSpeed, EngineOn);
        _fx?.UpdateFx(dt);
    }

    private Vector3 _lastVelocity;
    private int _lastContacts;

    // --- physics-level crash detection ---------------------------------------
    private ulong _lastCrashMs;

    public override void _IntegrateForces(PhysicsDirectBodyState3D state)
    {
        ClampRunaway(state);

        int contacts = state.GetContactCount();
        // The impact uses last step's velocity, from before this touch, so the speed reflects the
        // approach rather than the post-collision bounce.
        Vector3 previousVelocity = _lastVelocity;
        _lastVelocity = state.LinearVelocity;
        // Only a NEW touch can hurt; a settled aircraft sits in a standing contact,
        // so the crash test runs on the edge.
        bool newTouch = contacts > _lastContacts;
        _lastContacts = contacts;
        // The contact count and last velocity are updated before this gate, even when not
        // simulating, so contacts that already stand when simulation resumes are not taken as a
        // new touch.
        if (!IsSimulating || !newTouch) return;

        // Impact speed along the contact normal; characters walking into the jet don't count.
        float impact = 0f;
        for (int index = 0; index < contacts; index++)
        {
            if (state.GetContactColliderObject(index) is CharacterBody3D) continue;  // walked
            Vector3 contactVelocity = previousVelocity - state.GetContactColliderVelocityAtPosition(index);
            float impactSpeed = -(float)contactVelocity.Dot(state.GetContactLocalNormal(index));
            if (impactSpeed > impact) impact = impactSpeed;
        }
        // Below 9 m/s nothing happens, and a second report within 750 ms is dropped, so one crash
        // spread over several steps counts once.
        if (impact < 9f) return;
        ulong now = Time.GetTicksMsec();
        if (now - _lastCrashMs < 750) return;
        _lastCrashMs = now;

        // Harder impacts do more damage; above 22 m/s the airframe stage is hit too.
        float damage = Mathf.Clamp((impact - 8f) / 36f, 0.08f, 1f) * HelmSkillFactor("crashDamage");
        int stage = impact > 22f ? Record.Spec.StageIndex("airframe") : -1;
        Field?.ReportDamage(this, Mathf.Max(0f, Record.Health - damage), stage,
            impact > 22f ? "Hard impact! Airframe damaged." : "Hard landing!");
    }

    // ------------------------------------------------------------ HUD meters --

    /// <summary>This step's stick demand, for the HUD. Negative = nose down.</summary>
    public override float PitchDemand => PitchInput;
    public override float RollDemand => RollInput;

    public override float RequestedTurn => _yawIn;

    /// <summary>Negated so a clockwise (right) yaw reads as positive — matching
    /// <see cref="Helicopter"/>'s own yaw display convention.</summary>
    public override float NormalizedTurnRate
        => -(float)Mathf.Clamp(AngularVelocity.Y / Mathf.DegToRad(Profile.MaxYawRateDeg), -1d, 1d);

    public override float ThrottleMeter => ThrottleLever;

    /// <summary>Full while the brake is held, otherwise the airbrake's deployment.</summary>
    public override float BrakeMeter => _braking ? 1f : AirbrakeDeploy;

    // ---------------------------------------------------------------- control --

    /// <summary>
    /// On a change of local control the emulated stick, yaw and brake are cleared. Taking
    /// control seeds the rate commands from the current body rates so the aircraft doesn't
    /// jerk; releasing it zeroes them.
    /// </summary>
    private void UpdateHandover(Basis b)
    {
        bool controlled = IsLocallyPiloted;
        if (controlled == _controlled) return;
        _controlled = controlled;
        _mousePitch = _mouseRoll = 0f;
        _yawIn = 0f;
        _braking = false;
        if (controlled)
        {
            // Body-frame X is pitch rate and −Z roll rate, matching the error terms in
            // StepFlyByWire, so taking control holds the current rotation.
            Vector3 localRate = b.Transposed() * AngularVelocity;
            _pitchRateCmd = (float)localRate.X;
            _rollRateCmd = (float)(-localRate.Z);
            return;
        }
        _pitchRateCmd = _rollRateCmd = 0f;
    }

    private void AccumulateStick(Vector2 relative)
    {
        if (!s_settingsRead) ReadFlightSettings();
        // For example, 100 counts at sensitivity 1 add 0.42 rad to the emulated stick.
        float gain = AeroMouseGain * GameSettings.MouseSensitivity;
        _mousePitch += (float)(relative.Y * gain * (s_invertPitch ? -1f : 1f));
        _mouseRoll += (float)(relative.X * gain);
    }

    /// <summary>
    /// Reads this step's commands: a bot through its control source, the local human
    /// through throttle, steer, brake, mouse and flight stick. Without either, the
    /// commands relax to zero.
    /// </summary>
    private void ReadInput(float dt)
    {
        bool human = Pilot is { } p && p == Vehicle.LocalPlayer
            && p.InputEnabled && !p.IsDead;
        float maxPitch = Mathf.DegToRad(Profile.MaxPitchRateDeg);
        float maxRoll  = Mathf.DegToRad(Profile.MaxRollRateDeg);
        if (!human)
        {
            if (IsBotPiloted && ControlSource is { } autopilot)
            {
                // The bot flies this jet through the same rate commands the stick feeds.
                if (autopilot.WantEngineOn && Engine == EngineState.Off && Record.IsRepaired && Record.Fuel > 0f)
                    ToggleEngine();
                else if (!autopilot.WantEngineOn && Engine != EngineState.Off
                    && WeightOnWheels && ForwardSpeed < 3f)
                    ToggleEngine();   // taxi-in done

                _mousePitch = 0f; _mouseRoll = 0f;
                ThrottleLever = Mathf.MoveToward(ThrottleLever,
                    Mathf.Clamp(autopilot.Throttle, 0f, 1f), Profile.ThrottleSpoolRate * dt);
                bool boost = autopilot.Boost && Engine == EngineState.Running
                    && Record.Fuel > 0f && ThrottleLever >= 0.85f;
                Afterburner = Mathf.MoveToward(Afterburner, boost ? 1f : 0f, (boost ? 1.8f : 3.0f) * dt);
                _yawIn = Mathf.MoveToward(_yawIn, Mathf.Clamp(autopilot.YawRate, -1f, 1f), 5f * dt);
                _braking = autopilot.Airbrake || autopilot.Handbrake;
                AirbrakeDeploy = Mathf.MoveToward(AirbrakeDeploy, _braking ? 1f : 0f, 3.2f * dt);
                FlapsDown = autopilot.FlapsDown;
                // This is a first-order lag with a 55 ms time constant that holds for any frame
                // rate. At dt = 1/60 about 26% of the remaining gap closes per step.
                float lag = 1f - Mathf.Exp(-dt / 0.055f);
                _pitchRateCmd = Mathf.Lerp(_pitchRateCmd,
                    Mathf.Clamp(autopilot.PitchRate, -1f, 1f) * maxPitch, lag);
                _rollRateCmd = Mathf.Lerp(_rollRateCmd,
                    Mathf.Clamp(autopilot.RollRate, -1f, 1f) * maxRoll, lag);
                // Stick deflection for the HUD and the animations: the rate command as a −1..1
                // fraction of the profile's maximum pitch rate, with the opposite sign.
                _pitchIn = Mathf.Clamp(-_pitchRateCmd / maxPitch, -1f, 1f);
                _rollIn = Mathf.Clamp(_rollRateCmd / maxRoll, -1f, 1f);
                return;
            }
            // Nobody at the controls: clear the commands and let the rates relax.
            _mousePitch = 0; _mouseRoll = 0; _yawIn = 0; _braking = false;
            // Unattended, rate commands decay at 4 rad/s per second, not instantly.
            _pitchRateCmd = Mathf.MoveToward(_pitchRateCmd, 0f, 4.0f * dt);
            _rollRateCmd = Mathf.MoveToward(_rollRateCmd, 0f, 4.0f * dt);
            _pitchIn = 0f; _rollIn = 0f;
            Afterburner = Mathf.MoveToward(Afterburner, 0, 2.5f * dt);
            return;
        }

        float pitch = VehicleInput.Throttle - VehicleInput.Brake;
        bool startHeld = VehicleInput.Throttle > 0.5f || Input.IsActionPressed(Interned.Name("sprint"));
        // This fires on the rising edge and only from Off, so holding the key can start the engine
        // but never shut it down.
        if (startHeld && !_wStartEdge && Engine == EngineState.Off) ToggleEngine();
        _wStartEdge = startHeld;

        ThrottleLever = Mathf.Clamp(ThrottleLever + pitch * Profile.ThrottleSpoolRate * dt, 0f, 1f);
        // Sprint drives the lever to full and lights the afterburner.
        bool milOverride = Input.IsActionPressed(Interned.Name("sprint"))
            && Engine == EngineState.Running && Record.Fuel > 0f;
        if (milOverride && ThrottleLever < 1f)
            ThrottleLever = Mathf.MoveToward(ThrottleLever, 1f, 1.4f * dt);
        // Sprint pulls the lever at 1.4 per second, so from idle the afterburner lights after
        // about 0.6 s. It then lights at 1.8 per second and dies at 3 per second.
        bool boostOn = milOverride && ThrottleLever >= 0.85f;
        Afterburner = Mathf.MoveToward(Afterburner, boostOn ? 1f : 0f, (boostOn ? 1.8f : 3.0f) * dt);

        float yawDemand = -VehicleInput.Steer;
        _yawIn = Mathf.MoveToward(_yawIn, yawDemand, 5f * dt);

        _braking = Input.IsActionPressed(Interned.Name("jump"));
        AirbrakeDeploy = Mathf.MoveToward(AirbrakeDeploy, _braking ? 1f : 0f, 3.2f * dt);

        // The accumulated mouse angle is drained as a rate, capped at the profile's maximum.
        // Whatever is left is clamped to a tenth of that maximum, so a large flick doesn't keep
        // flying the aircraft after the mouse stops.
        float expVel = Mathf.Clamp(_mousePitch / dt, -maxPitch, maxPitch);
        float erolVel = Mathf.Clamp(_mouseRoll / dt, -maxRoll, maxRoll);
        _mousePitch = Mathf.Clamp(_mousePitch - expVel * dt, -maxPitch * 0.1f, maxPitch * 0.1f);
        _mouseRoll = Mathf.Clamp(_mouseRoll - erolVel * dt, -maxRoll * 0.1f, maxRoll * 0.1f);

        var stick = VehicleInput.FlightStick;
        if (!FreeLook)
        {
            if (!s_settingsRead) ReadFlightSettings();
            // Stick rate adds to the mouse rate under the same cap. Both are ignored in free-look;
            // mouse motion is already gated in _UnhandledInput.
            expVel = Mathf.Clamp(expVel + VehicleInput.StickRate((float)stick.Y) * maxPitch
                                        * (s_invertPitch ? -1f : 1f), -maxPitch, maxPitch);
            erolVel = Mathf.Clamp(erolVel + VehicleInput.StickRate((float)stick.X) * maxRoll,
                                  -maxRoll, maxRoll);
        }

        float follow = 1f - Mathf.Exp(-dt / 0.055f);
        _pitchRateCmd = Mathf.Lerp(_pitchRateCmd, expVel, follow);
        _rollRateCmd = Mathf.Lerp(_rollRateCmd, erolVel, follow);
        _pitchIn = Mathf.Clamp(-_pitchRateCmd / maxPitch, -1f, 1f);
        _rollIn = Mathf.Clamp(_rollRateCmd / maxRoll, -1f, 1f);
    }

    /// <summary>Settings are read once and re-read only after they change.</summary>
    private static bool s_settingsRead, s_settingsHooked;

    /// <summary>Inverted pitch for the flight stick and mouse.</summary>
    private static bool s_invertPitch;

    private static void ReadFlightSettings()
    {
        if (!s_settingsRead)
        {
            s_settingsRead = true;
            // One listener for the class lifetime, so restarts don't pile up closures.
            if (!s_settingsHooked)
            {
                s_settingsHooked = true;
                // Changing the settings only clears the flag; the next read picks up the new
                // values.
                GameSettings.OnSettingsChanged += () => s_settingsRead = false;
            }
        }
        s_invertPitch = GameSettings.HeliInvertPitch;
    }

    // --- simulation -------------------------------------------------------------

    protected override void Simulate(float dt)
    {
        Transform3D xf = GlobalTransform;
        Basis b = xf.Basis.Orthonormalized();
        // The handover runs before ReadInput, so seeded rate commands are what this step's lag
        // eases from.
        UpdateHandover(b);
        ReadInput(dt);

        // The engine shuts down when the last pilot leaves.
        bool piloted = Pilot != null;
        if (_wasPiloted && !piloted)
        {
            Engine = EngineState.Off;
            ThrottleLever = 0f;
            Afterburner = 0f;
        }
        _wasPiloted = piloted;

        // Flaps blow up at speed.
        if (FlapsDown && !WeightOnWheels && ForwardSpeed > 115f)
            FlapsDown = false;

        if (WeightOnWheels)
        {
            AutoGear = true;
            GearDown = true;
        }
        else
        {
            (bool down, bool auto) = AutoGearDecision(GearDown, AutoGear, HeightAboveGround,
                ForwardSpeed, (float)LinearVelocity.Y);
            GearDown = down;
            AutoGear = auto;
        }

        // The canopy opens when parked with the engine off.
        bool parked = WeightOnWheels && Engine == EngineState.Off && ForwardSpeed < 2f && Record.Has("airframe");
        CanopyOpen = Mathf.MoveToward(CanopyOpen, parked ? 1f : 0f, 0.65f * dt);
        StepEngine(dt);

        Vector3 forward = -b.Z;
        Vector3 up = b.Y;
        Vector3 right = b.X;
        Vector3 velocity = LinearVelocity;
        Vector3 localVel = b.Transposed() * velocity;
        float speed = (float)velocity.Length();
        ForwardSpeed = (float)(-localVel.Z);
        // Gravity is read from project settings every step, so the weight follows a changed
        // setting.
        float density = AirDensity((float)xf.Origin.Y, Profile.ServiceCeiling);
        float gravity = (float)ProjectSettings.GetSetting("physics/3d/default_gravity", 9.8f);
        float weight = (float)(Mass * gravity);
        // The gear step sets WeightOnWheels for the lift, g, stall and rate-loop code below it.
        // The flap, auto-gear and canopy logic above still sees last step's value.
        HeightAboveGround = ProbeGroundHeight(xf.Origin);
        StepLandingGear(dt, xf, b, localVel, gravity);

        float thrust = ThrustNewtons(Rpm, ThrottleLever, Afterburner, density, Profile);
        ApplyCentralForce(forward * thrust);

        float airspeed = MathF.Max(0f, ForwardSpeed);
        // Below 4 m/s AoA is zero, so taxiing and crosswinds at rest can't raise the stall flag.
        // At 100 m/s forward and 5 m/s sinking in the body frame, AoA = atan2(5, 100) ≈ 2.9°.
        float aoa = airspeed > 4f ? MathF.Atan2((float)(-localVel.Y), MathF.Max(airspeed, 4f)) : 0f;
        AngleOfAttackDeg = Mathf.RadToDeg(aoa);
        float cl = LiftCoefficient(AngleOfAttackDeg, FlapsDeploy, Profile);
        // This uses the total speed, not the forward component. At sea level and 100 m/s it is
        // 0.5·1.225·100² = 6125 Pa.
        float dynamicPressure = 0.5f * density * speed * speed;
        // Ground effect: up to 14% more lift close to the ground.
        float groundEffect = 1f + 0.14f * Mathf.Pow(Mathf.Clamp(1f - HeightAboveGround / 9f, 0f, 1f), 2f);
        float lift = dynamicPressure * Profile.WingArea * cl * groundEffect;
        // Lift acts perpendicular to the airflow, in the plane of the wing's up axis.
        Vector3 liftDir = speed > 5f
            ? (up - velocity.Normalized() * (float)up.Dot(velocity.Normalized())).Normalized()
            : up;
        if (liftDir.LengthSquared() < 0.01f) liftDir = up;
        ApplyCentralForce(liftDir * lift);
        // Only lift counts toward the g reading, not gravity's share along the up axis.
        CurrentG = WeightOnWheels ? 1f : Mathf.Clamp(lift / MathF.Max(weight, 1f), -4.5f, 11f);

        float cd = DragCoefficient(cl, speed, GearDeploy, FlapsDeploy, AirbrakeDeploy, Profile);
        float drag = dynamicPressure * Profile.WingArea * cd;
        // Drag is skipped when nearly still, where the velocity can't be normalised.
        if (speed > 0.2f)
            ApplyCentralForce(-velocity.Normalized() * drag);

        // Side force resisting sideslip.
        float sideForce = (float)(-localVel.X * MathF.Abs((float)localVel.X) * 0.5 * density * 14.0)
            + (float)(-localVel.X * airspeed * 0.5 * density * 8.0);
        ApplyCentralForce(right * sideForce);

        // Full flaps lower the stall speed by 18%. The flag starts 2° short of the stall angle and
        // only above 2.5 m.
        float stallSpeed = Profile.StallSpeed * Mathf.Lerp(1f, 0.82f, FlapsDeploy);
        IsStalling = !WeightOnWheels && HeightAboveGround > 2.5f
            && (MathF.Abs(AngleOfAttackDeg) > Profile.StallAoADegrees - 2f || airspeed < stallSpeed);

        StepFlyByWire(dt, b, localVel, airspeed, density, weight, lift);

        // These bits are what proxies decode in Present. An encode here and its decode there have
        // to change together.
        Throttle = ThrottleLever;
        StateFlags = (Engine == EngineState.Running ? FlagEngineOn : 0)
            | (Engine == EngineState.Starting ? FlagStarting : 0)
            | (Afterburner > 0.25f ? FlagAfterburner : 0)
            | (GearDown ? FlagGearDown : 0)
            | (FlapsDown ? FlagFlapsDown : 0)
            | (_braking ? FlagAirbrake : 0)
            | (IsStalling ? FlagStall : 0)
            | (LightsOn ? FlagLightsOn : 0)
            | (CanopyOpen > 0.5f ? FlagCanopyOpen : 0)
            | (CanopyJettisoned ? FlagCanopyJettisoned : 0);
    }

    /// <summary>Spool-up, shaft speed following the lever, and fuel burn.</summary>
    private void StepEngine(float dt)
    {
        // Running dry shuts the engine down. Shaft speed then decays at a quarter per second, so 1
        // to 0 takes four seconds.
        if (Engine == EngineState.Off || Record.Fuel <= 0f)
        {
            if (Record.Fuel <= 0f && Engine != EngineState.Off)
            {
                Engine = EngineState.Off;
                Afterburner = 0f;
            }
            Rpm = Mathf.MoveToward(Rpm, 0f, dt / 4f);
            return;
        }

        if (Engine == EngineState.Starting)
        {
            // The start spools at 1/StartSpoolSeconds per second, with a floor of 1 s, toward idle
            // at 0.45. With 10 s idle is reached after 4.5 s. The switch to Running triggers just
            // short of 0.45 so the last step always trips it.
            Rpm = Mathf.MoveToward(Rpm, 0.45f, dt / MathF.Max(Profile.StartSpoolSeconds, 1f));
            if (Rpm >= 0.445f) Engine = EngineState.Running;
        }
        else
        {
            float targetRpm = 0.45f + LeaveHoldSeconds * ThrottleLever;
            Rpm = Mathf.MoveToward(Rpm, targetRpm, 0.45f * dt);
        }

        // The afterburner adds the difference between its burn and full dry burn. For example,
        // idle 20, dry 80, afterburner 300 L/min, lever 0.5 and full afterburner give 50 + 220 =
        // 270 per minute, 4.5 per second.
        float burnLpm = (Mathf.Lerp(Profile.FuelIdleLpm, Profile.FuelDryLpm, ThrottleLever)
            + (Profile.FuelAfterburnerLpm - Profile.FuelDryLpm) * Afterburner) * HelmSkillFactor("fuelBurn");
        Record.Fuel = Mathf.Max(0f, Record.Fuel - burnLpm / 60f * dt);
    }

    /// <summary>
    /// Rate loop: drives body rates towards the commanded pitch/roll/yaw rates, with authority
    /// growing with airspeed and air density. Pitch demand is faded out near the g limits,
    /// the nose is pushed down past the stall angle, and sideslip weathervanes the nose.
    /// </summary>
    private void StepFlyByWire(float dt, Basis b, Vector3 localVel, float airspeed,
        float density, float weight, float liftMag)
    {
        Vector3 localRate = b.Transposed() * AngularVelocity;
        float densityRatio = Math.Clamp(density / AirDensitySeaLevel, 0.15f, 1f);
        // Authority is zero below 22 m/s and full from 65 m/s, scaled by density but never below
        // 15% of sea level. At zero authority the commanded rates vanish, but the errors still
        // hold the body rates, so the loop keeps damping rotation rather than letting it run free.
        float authority = Mathf.SmoothStep(22f, 65f, airspeed) * densityRatio;

        float pitchCmd = _pitchRateCmd;
        if (!WeightOnWheels)
        {
            float loadFactor = liftMag / MathF.Max(weight, 1f);
            if (pitchCmd > 0f && loadFactor > Profile.MaxPositiveG * 0.85f)
            {
                // Positive demand fades out between 85% and 100% of the positive g limit. With a
                // limit of 9 the cut starts at 7.65 g and is total at 9 g.
                pitchCmd *= 1f - Mathf.SmoothStep(Profile.MaxPositiveG * 0.85f, Profile.MaxPositiveG, loadFactor);
            }
            else if (pitchCmd < 0f && loadFactor < Profile.MaxNegativeG * 0.85f)
            {
                // MaxNegativeG is taken as a negative number here. With −3 the nose-down demand
                // starts fading below −2.55 g and is gone at −3 g.
                pitchCmd *= 1f - Mathf.SmoothStep(-Profile.MaxNegativeG * 0.85f, -Profile.MaxNegativeG, -loadFactor);
            }
        }
        else
        {
            pitchCmd = Mathf.Clamp(pitchCmd, -0.15f, LeaveHoldSeconds);
        }

        // On the ground roll and yaw demands are dropped; steering comes from the nose wheel, and
        // the rate loop only resists body rotation with the fixed ground gain.
        float rollCmd = WeightOnWheels ? 0f : _rollRateCmd;
        float maxYaw = Mathf.DegToRad(Profile.MaxYawRateDeg);
        float yawCmd = WeightOnWheels ? 0f : -_yawIn * maxYaw;

        float pitchError = pitchCmd * authority - (float)localRate.X;
        float rollError = -rollCmd * authority - (float)localRate.Z;
        float yawError = yawCmd * authority - (float)localRate.Y;

        float stallPitch = 0f;
        if (!WeightOnWheels && AngleOfAttackDeg > Profile.StallAoADegrees)
            stallPitch = -Mathf.Clamp((AngleOfAttackDeg - Profile.StallAoADegrees) * 0.03f, 0f, 0.65f);

        // Sideslip angle times authority yaws the nose into the relative wind. Below 10 m/s there
        // is no weathervane term.
        float weathervane = -(airspeed > 10f ? MathF.Atan2((float)localVel.X, airspeed) : 0f) * authority * 2.2f;
        float gain = WeightOnWheels ? 4.5f : RateLoopGain * MathF.Max(0.25f, authority);

        // Scaling by the profile's inertia, which _Ready also gives the body, turns the loop into
        // a target angular acceleration: a rate error in rad/s times the gain comes out as rad/s²
        // whatever the airframe's mass distribution.
        var torque = new Vector3(
            (float)(Profile.Inertia.X * (pitchError * gain + stallPitch)),
            (float)(Profile.Inertia.Y * (yawError * gain * 0.75f + weathervane)),
            (float)(Profile.Inertia.Z * (rollError * gain * 1.15f)));
        // The torque is built in body axes and rotated into world space by the orthonormal basis,
        // because ApplyTorque takes a world-space torque.
        ApplyTorque(b * torque);
    }

    /// <summary>Height above ground: a ray down from just above the origin, capped by the terrain height.</summary>
    private float ProbeGroundHeight(Vector3 origin)
    {
        // The ray starts 1 m up and reaches 17 m below the origin. A miss gives float.MaxValue, so
        // the terrain height decides; with no world either, the height is reported as 18.
        Vector3 from = origin + Vector3.Up * 1f;
        var query = PhysicsRayQueryParameters3D.Create(from, from + Vector3.Down * 18f, 65u);
        query.Exclude = new Godot.Collections.Array<Rid> { GetRid() };
        var hit = GetWorld3D().DirectSpaceState.IntersectRay(query);
        float height = hit.Count > 0
            ? (float)(from.DistanceTo(hit[Interned.Key("position")].AsVector3()) - 1d)
            : float.MaxValue;
        var world = WorldRuntime.Current;
        // With a world, the ray result can only lower the height, so a hit further down than the
        // terrain doesn't read as extra clearance.
        if (world != null)
            height = (float)Mathf.Min((double)height, origin.Y - world.HeightAt((float)origin.X, (float)origin.Z));
        else if (hit.Count == 0)
            height = 18f;
        return Mathf.Max(0f, height);
    }

    private void InitLandingGear()
    {
        Vector3 nose = MeasureMount(_gearNose, new Vector3(0f, 1.06f, -4.45f));
        Vector3 left = MeasureMount(_gearLeft, new Vector3(-1.48f, 1.06f, 1.25f));
        Vector3 right = MeasureMount(_gearRight, new Vector3(1.48f, 1.06f, 1.25f));
        // The main gear stays at least this far out, for a stable track.
        left.X = MathF.Min((float)left.X, -1.45f);
        right.X = MathF.Max((float)right.X, 1.45f);
        _struts = new[]
        {
            new GearStrut { Name = "Nose", MountLocal = nose,
                RestLength = MathF.Max(1.05f, (float)nose.Y + 0.18f), Steers = true, HasBrake = false },
            new GearStrut { Name = "Left", MountLocal = left,
                RestLength = MathF.Max(1.05f, (float)left.Y + 0.18f), Steers = false, HasBrake = true },
            new GearStrut { Name = "Right", MountLocal = right,
                RestLength = MathF.Max(1.05f, (float)right.Y + 0.18f), Steers = false, HasBrake = true },
        };
    }

    private float StrutCompression(int index)
    {
        if (index < 0 || index >= _struts.Length) return 0f;
        return _struts[index].LastCompression;
    }

    private Vector3 MeasureMount(Node3D node, Vector3 fallback)
    {
        if (node == null) return fallback;
        return RelativeTransform(node, this).Origin;
    }

    /// <summary>
    /// Per strut: a ray (or the terrain height) finds the ground, the spring and damper push
    /// along the surface normal, and the tyre adds side grip, rolling resistance and brakes.
    /// A parked or braked aircraft that has nearly stopped is brought to rest.
    /// </summary>
    private void StepLandingGear(float dt, Transform3D xf, Basis b, Vector3 localVel, float gravity)
    {
        // Under 70% deployment, or with the gear stage missing, the wheels make no contact and the
        // hull shapes with the belly material take the ground.
        if (GearDeploy < 0.7f || !Record.Has("gear") || _struts.Length == 0)
        {
            WeightOnWheels = false;
            _noseSteerDeg = Mathf.MoveToward(_noseSteerDeg, 0f, 60f * dt);
            for (int index = 0; index < _struts.Length; index++)
            {
                _struts[index].Grounded = false;
                _struts[index].LastCompression = 0f;
            }
            return;
        }

        // Nose steering narrows with ground speed.
        float groundSpeed = MathF.Abs(ForwardSpeed);
        // The steer limit is the profile maximum up to 8 m/s, narrowing to 5.5° from 55 m/s.
        float steerLimit = Mathf.Lerp(Profile.NoseSteerMaxDeg, 5.5f, Mathf.SmoothStep(8f, 55f, groundSpeed));
        float steerTarget = -_yawIn * steerLimit;
        _noseSteerDeg = Mathf.MoveToward(_noseSteerDeg, steerTarget, 90f * dt);

        var space = GetWorld3D().DirectSpaceState;
        uint mask = 65u;
        Vector3 down = -b.Y;
        // CenterOfMass is the body-local custom centre set in _Ready.
        Vector3 centreOfMass = xf * CenterOfMass;
        // A parked aircraft brakes every wheel, the nose included, without any input.
        bool parked = Engine == EngineState.Off && Pilot == null;
        bool braking = _braking | parked;
        int groundedCount = 0;

        for (int index = 0; index < _struts.Length; index++)
        {
            GearStrut strut = _struts[index];
            Vector3 mount = xf * strut.MountLocal;
            float reach = strut.RestLength + 0.08f;
            var query = PhysicsRayQueryParameters3D.Create(mount, mount + down * reach, mask);
            query.Exclude = new Godot.Collections.Array<Rid> { GetRid() };
            var hit = space.IntersectRay(query);

            // This starts beyond reach, so a miss with no terrain fallback counts as airborne.
            float distance = reach + 1f;
            Vector3 contact = mount + down * strut.RestLength;
            Vector3 normal = Vector3.Up;
            if (hit.Count > 0)
            {
                contact = hit[Interned.Key("position")].AsVector3();
                normal = hit[Interned.Key("normal")].AsVector3();
                distance = (float)mount.DistanceTo(contact);
            }
            else
            {
                var world = WorldRuntime.Current;
                if (world != null)
                {
                    float terrain = world.HeightAt((float)mount.X, (float)mount.Z);
                    float drop = (float)(mount.Y - terrain);
                    // The terrain fallback only applies while the aircraft is within 60° of level.
                    // The vertical drop becomes a distance along the strut: banked 30°, a 1 m drop
                    // reads 1.15 m.
                    if (drop <= reach && down.Y < -0.5)
                    {
                        distance = drop / MathF.Max(0.5f, (float)(-down.Y));
                        contact = new Vector3(mount.X, terrain, mount.Z);
                    }
                }
            }

            if (distance > strut.RestLength)
            {
                strut.Grounded = false;
                strut.LastCompression = 0f;
            }
            else
            {
                strut.Grounded = true;
                groundedCount++;

                float compression = Math.Clamp(strut.RestLength - distance, 0f, Profile.GearMaxTravel);
                // LastCompression is zeroed while airborne. The touchdown step therefore sees its
                // whole compression as rate, and the damper bites hardest then. The 1 ms floor
                // keeps a zero dt from dividing by zero.
                float compressionRate = (compression - strut.LastCompression) / MathF.Max(dt, 0.001f);
                strut.LastCompression = compression;
                float share = strut.Steers ? LeaveHoldSeconds : 1f;
                // A strut only pushes; a damper pulling the aircraft down while it rebounds is
                // clipped to zero.
                float load = MathF.Max(0f, compression * Profile.GearSpringRate * share
                    + compressionRate * Profile.GearDamper * share);
                // Each strut is capped at 3.5 times the aircraft's weight.
                load = MathF.Min(load, (float)(Mass * gravity * 3.5));
                Vector3 arm = contact - centreOfMass;
                ApplyForce(normal * load, arm);

                var surface = GroundSurface.At(contact, false);
                float grip = MathF.Max(0.35f, surface.TyreGrip);
                float rolling = 0.015f + surface.Rolling * 1.4f;

                Vector3 wheelForward = -b.Z;
                Vector3 wheelSide = b.X;
                if (strut.Steers && MathF.Abs(_noseSteerDeg) > 0.05f)
                {
                    var steer = new Basis(b.Y, Mathf.DegToRad(_noseSteerDeg));
                    wheelForward = steer * wheelForward;
                    wheelSide = steer * wheelSide;
                }
                // Wheel axes are flattened onto the contact surface, so slopes don't feed tyre
                // force into the ground.
                wheelForward = (wheelForward - normal * (float)wheelForward.Dot(normal)).Normalized();
                wheelSide = (wheelSide - normal * (float)wheelSide.Dot(normal)).Normalized();

                Vector3 pointVelocity = LinearVelocity + AngularVelocity.Cross(arm);
                float rollSpeed = (float)pointVelocity.Dot(wheelForward);
                float slipSpeed = (float)pointVelocity.Dot(wheelSide);
                float maxSide = load * grip * 1.25f;
                // The side-force cap scales with load and grip. With 8000 kg, 1 m/s of slip asks
                // for 15.2 kN before the cap.
                float sideForce = Mathf.Clamp(-slipSpeed * (float)Mass * 1.9f, -maxSide, maxSide);
                // Rolling resistance fades in over the first 0.5 m/s, so its sign doesn't flip
                // back and forth at standstill.
                float rollResistance = -MathF.Sign(rollSpeed) * load * rolling
                    * Math.Clamp(MathF.Abs(rollSpeed) * 2f, 0f, 1f);
                float brakeForce = 0f;
                if (braking && (strut.HasBrake || parked))
                {
                    // Each braked main takes half the brake ceiling. When parked the nose wheel
                    // adds a quarter. Each is also limited by what the tyre's grip can hold.
                    float maxBrake = MathF.Min(Profile.MaxWheelBrakeN * (strut.HasBrake ? 0.5f : 0.25f),
                        load * grip * 1.15f);
                    brakeForce = Mathf.Clamp(-rollSpeed * (float)Mass * 2.4f, -maxBrake, maxBrake);
                }
                Vector3 tyreForce = wheelSide * sideForce + wheelForward * (rollResistance + brakeForce);
                // Tyre forces act at 55% of the lever arm, which reduces the pitch and roll moment
                // that ground friction puts into the airframe.
                ApplyForce(tyreForce, arm * 0.55f);
            }
        }

        WeightOnWheels = groundedCount > 0;
        // && binds tighter than ||: parked, or brake held with the lever under 5%. Below 0.6 m/s,
        // velocities bleed at 4 per second to stop a slow creep.
        if (WeightOnWheels && (parked || _braking && ThrottleLever < 0.05f)
            && LinearVelocity.Length() < 0.6f)
        {
            LinearVelocity = LinearVelocity.MoveToward(Vector3.Zero, 4f * dt);
            AngularVelocity = AngularVelocity.MoveToward(Vector3.Zero, 4f * dt);
        }
    }

    // --- flight model -----------------------------------------------------------
    // Pure functions below (static, no instance state) so the aerodynamic envelope can be
    // checked without a body in the tree.

    /// <summary>
    /// Density falls off exponentially with altitude and fades out between 72% of the
    /// service ceiling and the ceiling itself, taking lift with it.
    /// </summary>
    public static float AirDensity(float altitudeM, float serviceCeiling)
    {
        float h = Mathf.Max(0f, altitudeM);
        // At 8500 m density is 1.225/e ≈ 0.45 kg/m³. With a 15000 m ceiling the extra fade runs
        // from 10800 m to zero at 15000 m.
        float exponential = AirDensitySeaLevel * Mathf.Exp(-h / 8500f);
        float ceiling = 1f - Mathf.SmoothStep(serviceCeiling * 0.72f, serviceCeiling, h);
        return exponential * ceiling;
    }

    /// <summary>
    /// Linear up to the stall angle (negative side capped at 75% of the maximum); past it the
    /// coefficient falls to 35% of its limit and fades to nothing in deep stall.
    /// </summary>
    public static float LiftCoefficient(float aoaDeg, float flapsDeploy, JetProfile profile)
    {
        float clZero = Mathf.Lerp(profile.ClZeroClean, profile.ClZeroFlaps, flapsDeploy);
        float clMax = Mathf.Lerp(profile.ClMaxClean, profile.ClMaxFlaps, flapsDeploy);
        float stallAoA = profile.StallAoADegrees;
        float mag = Mathf.Abs(aoaDeg);
        float sign = aoaDeg >= 0f ? 1f : -1f;
        // For example, CL0 0.1 and a slope of 5 per radian give 0.97 at 10° AoA.
        if (mag <= stallAoA)
            return Mathf.Clamp(clZero + profile.LiftSlope * Mathf.DegToRad(aoaDeg),
                -clMax * 0.75f, clMax);
        float stalledLimit = sign > 0f ? clMax : -clMax * 0.75f;
        // At 24° past the stall angle the coefficient is down to 35% of the limit. From 48° it
        // fades to zero at 90°, keeping the sign of the AoA.
        float stallBand = Mathf.Clamp((mag - stallAoA) / 24f, 0f, 1f);
        float deepStall = Mathf.Clamp((mag - 48f) / 42f, 0f, 1f);
        return stalledLimit * Mathf.Lerp(1f, 0.35f, stallBand) * (1f - deepStall);
    }

    /// <summary>Parasite drag plus induced drag, plus a wave-drag rise above 185 m/s.</summary>
    public static float DragCoefficient(float cl, float speedMs, float gearDeploy,
        float flapsDeploy, float airbrakeDeploy, JetProfile profile)
    {
        float cd0 = profile.Cd0Clean + gearDeploy * profile.CdGear
            + flapsDeploy * profile.CdFlaps + airbrakeDeploy * profile.CdAirbrake;
        float induced = profile.InducedDragK * cl * cl;
        float wave = 0f;
        if (speedMs > 185f)
        {
            // At 250 m/s this adds 0.032, and at 315 m/s it adds 0.128.
            float over = (speedMs - 185f) / 65f;
            wave = 0.032f * over * over;
        }
        return cd0 + induced + wave;
    }

    /// <summary>Dry thrust rises with the lever and the square of shaft speed; the afterburner
    /// adds on top. Air density scales the whole sum.</summary>
    public static float ThrustNewtons(float rpm, float throttle, float afterburner,
        float density, JetProfile profile)
    {
        // Below 5% shaft speed there is no thrust at all.
        if (rpm <= 0.05f) return 0f;
        float densityRatio = Mathf.Clamp(density / AirDensitySeaLevel, 0f, 1.1f);
        // With the lever at zero, thrust at full shaft speed is 4% of dry. At idle shaft speed
        // 0.45 that is 0.04·0.2025 ≈ 0.8% of dry.
        float spoolBaseline = Mathf.Lerp(0.04f, 1.0f, throttle);
        float baseThrust = profile.DryThrustN * spoolBaseline * (rpm * rpm);
        // Afterburner thrust is linear in shaft speed, while dry thrust goes with its square.
        float afterburnerThrust = (profile.AfterburnerThrustN - profile.DryThrustN)
            * afterburner * rpm;
        return (baseThrust + afterburnerThrust) * densityRatio;
    }
}
