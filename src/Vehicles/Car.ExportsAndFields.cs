using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// A four wheel vehicle with its powertrain, suspension and surface response inside
/// the game.
/// </summary>
public sealed partial class Car : Vehicle
{
    [Export] public float ChassisMass { get; set; } = 1750f;
    [Export] public Vector3 CentreOfMassLocal { get; set; } = new(0f, 0.52f, 0.05f);

    // Suspension
    [Export] public float SuspensionTravel { get; set; } = 0.28f;
    [Export] public float SpringRate { get; set; } = 38_000f;
    [Export] public float DamperCompression { get; set; } = 3_600f;
    [Export] public float DamperRebound { get; set; } = 4_800f;
    [Export] public float MaxDamperSpeed { get; set; } = 3f;
    /// <summary>
    /// Scales the cap on a single wheel's load, so 1750 kg spread over four wheels can rise to 1.4
    /// times its static share.
    /// </summary>
    [Export] public float MaxWheelLoadFactor { get; set; } = 1.4f;
    [Export] public float DroopSpeed { get; set; } = 2.2f;

    // Tyres
    [Export] public float TyreGrip { get; set; } = 1.35f;
    [Export] public float TyreStiffness { get; set; } = 8f;
    [Export] public float LateralGripSpeed { get; set; } = 3f;
    /// <summary>
    /// Lowest fraction of lateral grip kept at low speed, so the tyres still hold the car when it
    /// is nearly stopped.
    /// </summary>
    [Export] public float LateralGripFloor { get; set; } = 0.4f;

    // Flywheel
    [Export] public float MaxTorqueNm { get; set; } = 420f;
    [Export] public float IdleRpm { get; set; } = 800f;
    [Export] public float PeakTorqueRpm { get; set; } = 2800f;
    [Export] public float RedlineRpm { get; set; } = 5200f;
    [Export] public float ShiftUpRpm { get; set; } = 4600f;
    [Export] public float ShiftDownRpm { get; set; } = 1700f;
    [Export] public float FinalDrive { get; set; } = 4.1f;
    /// <summary>
    /// Indexed from first gear upward; an index of zero here is the first forward gear.
    /// </summary>
    float[] GearRatios = {3.4f, 2.1f, 1.45f, 1.0f, 0.78f};
    float ReverseRatio = 3.8f;
    [Export] public float ConverterStallRatio { get; set; } = 1.9f;
    [Export] public float ConverterLockRpm { get; set; } = 2200f;
    /// <summary>
    /// Above ConverterLockRpm, so the converter passes from stall multiplication to lock over 2200
    /// to 2400 rpm.
    /// </summary>
    [Export] public float ConverterStallRpm { get; set; } = 2400f;
    [Export] public float DriveEfficiency { get; set; } = 0.88f;
    [Export] public float WheelInertia { get; set; } = 8f;
    [Export] public float SlipReferenceSpeed { get; set; } = 2f;
    [Export] public float DiffLockRate { get; set; } = 220f;
    [Export] public float MaxDiffLockTorque { get; set; } = 900f;

    // Braking
    [Export] public float ReverseMaxSpeed { get; set; } = 8f;
    [Export] public float MaxForwardSpeed { get; set; } = 36f;
    [Export] public float BrakeForce { get; set; } = 12_000f;
    [Export] public float HandbrakeForce { get; set; } = 7_000f;

    // Throttle stamp
    [Export] public float CruisePedal { get; set; } = 0.6f;
    [Export] public float BoostTorque { get; set; } = 0.25f;
    [Export] public float ThrottleEaseRate { get; set; } = 0.3f;
    [Export] public float ThrottleStampRate { get; set; } = 4f;
    [Export] public float BrakeEaseRate { get; set; } = 0.5f;
    [Export] public float BrakeStampRate { get; set; } = 6f;

    // Aerodynamic drag
    [Export] public float DragArea { get; set; } = 2.45f;
    [Export] public float RollingResistance { get; set; } = 0.017f;

    // Steering
    [Export] public float MaxSteerAngle { get; set; } = 36f;
    [Export] public float HighSpeedSteerAngle { get; set; } = 10f;
    [Export] public float SteerFalloffSpeed { get; set; } = 26f;
    [Export] public float SteerRate { get; set; } = 3.4f;
    [Export] public float SteerReturnRate { get; set; } = 5f;
    [Export] public float YawAssist { get; set; } = 0.55f;

    // Visuals
    [Export] public float DoorOpenAngle { get; set; } = 62f;
    [Export] public float SteeringWheelRatio { get; set; } = 12f;

    public CarProfile Profile { get; private set; } = CarProfile.Mule4;

    /// <summary>
    /// Empty rather than null so loops over the wheels run zero times before setup fills them.
    /// </summary>
    Wheel[] _wheels = new Wheel[0];
    SeatSpec[] _layout = new SeatSpec[0];
    /// <summary>
    /// Starts at 1 so any division or multiplication by the ratio before the first gear update
    /// gives an unscaled value.
    /// </summary>
    float _currentRatio = 1f;
    /// <summary>
    /// Starts in first gear rather than neutral or reverse.
    /// </summary>
    int _gear = 1;
    float _wheelbase = 2.6f;
    float _track = 1.72f;
    float _staticSag = 0.09f;
    Basis _steeringRest = Basis.Identity;
    Node3D[] _axleNodes = new Node3D[0];

    /// <summary>
    /// Read once per process from the user arguments after the Godot "--" separator, so toggling
    /// tracing needs a restart.
    /// </summary>
    static readonly bool Trace = Array.IndexOf(OS.GetCmdlineUserArgs(), "--vehicle-trace") >= 0;

    sealed class Wheel
    {
        public required string NodeName;
        public bool Steered;
        public bool Front;
        public int Axle;
        public Node3D Node;
        public Vector3 HubLocal;
        public Vector3 MountLocal;
        public float Radius = 0.42f;

        public bool Grounded;
        public Vector3 Normal = Vector3.Up;
        public Vector3 Contact;
        public float Length;
        /// <summary>
        /// Kept from the previous step so the difference over the step gives damper velocity;
        /// compression and rebound use different rates.
        /// </summary>
        public float LastLength;
        public float Load;
        public float Steer;
        public float Spin;
        public float Omega;
        public float SlipRatio;
        public float DriveTorque;
        public Basis RestBasis = Basis.Identity;

        /// <summary>
        /// Dirt stands in until the first probe resolves the real surface under this wheel.
        /// </summary>
        public GroundSurface Surface = GroundSurface.Of(SurfaceKind.Dirt);
        public ulong SurfaceMsec;
        /// <summary>
        /// Starts far from any real position so the first distance check against the contact point
        /// forces a fresh surface lookup.
        /// </summary>
        public Vector3 SurfaceProbe = new(float.MaxValue, 0f, 0f);

        public Vector3 MarkFrom;
        /// <summary>
        /// False until the first mark point is stored, so no trail segment is drawn from an unset
        /// origin.
        /// </summary>
        public bool MarkPrimed;

        /// <summary>True while the engine drives this wheel (all of them but the front in two-wheel drive).</summary>
        public bool Driven = true;
        /// <summary>True on a solid (beam) axle, whose two wheels move together.</summary>
        public bool Beam;
        /// <summary>The tyre's own cylinder, for the suspension's shape cast.</summary>
        public CylinderShape3D TyreShape;
        /// <summary>The weight this corner carries at rest, in newtons.</summary>
        public float StaticLoad;
        /// <summary>This corner's spring and damper rates, sized to its share of the weight.</summary>
        public float SpringRate;
        public float DamperCompression;
        public float DamperRebound;
        /// <summary>True while the tyre stands on an obstacle (a kerb, a log) rather than the ground.</summary>
        public bool OnObstacle;
        /// <summary>The surface of the obstacle under the tyre, if it has one.</summary>
        public SurfaceKind? ObstacleSurface;
        /// <summary>How far the tyre rides over a bump this step, in metres.</summary>
        public float OverBump;
        /// <summary>A bump pressing the tyre's side this step: where, which way and how deep.</summary>
        public bool BumpActive;
        public Vector3 BumpPoint;
        public Vector3 BumpNormal = Vector3.Up;
        public float BumpDepth;
    }

    Basis _liftArmLeftRest = Basis.Identity;
    Basis _liftArmRightRest = Basis.Identity;
    Basis _liftParentBasis = Basis.Identity;

    readonly List<LiftControl> _liftControls = new();

    private static void RefreshSurface(Wheel wheel, Vector3 contact)
    {
        // The contact point barely moves between ticks while the car is
        // settled. Re-resolve when we have moved a metre, or once three
        // tenths of a second have passed, whichever first.
        ulong now = Time.GetTicksMsec();
        // Both the time and the distance limit must still hold to skip the lookup. The unsigned
        // subtraction depends on Time.GetTicksMsec never running backwards.
        if (now - wheel.SurfaceMsec < 300 && wheel.SurfaceProbe.DistanceSquaredTo(contact) < 1f)
            return;
        wheel.SurfaceMsec = now;
        wheel.SurfaceProbe = contact;
        wheel.Surface = GroundSurface.At(contact, true);
    }

    /// <summary>The gear reduction of the low range, on top of the gearbox.</summary>
    [Export] public float LowRange { get; set; } = 2.6f;

    /// <summary>How fast the pedals follow their demand, per second: the stamp rates.</summary>
    float ThrottleRate => ThrottleStampRate;
    float BrakeRate => BrakeStampRate;

    /// <summary>The tyres fitted, from the spec: their grip per surface and their stiffness.</summary>
    public TyreSpec Tyre { get; private set; } = TyreSpec.Neutral;

    /// <summary>The helm's skill on loose ground, refreshed while driving; 1 untrained.</summary>
    float _looseGrip = 1f;

    /// <summary>Seconds between trace lines with --vehicle-trace.</summary>
    const float TraceEvery = 0.5f;

    /// <summary>
    /// The door nodes and the way each swings (-1 to the left, +1 to the right): front left,
    /// front right, then the rear doors of a model that has them.
    /// </summary>
    static readonly (string Name, float)[] DoorNodes =
        { ("Door_L", -1f), ("Door_R", 1f), ("Door_RL", -1f), ("Door_RR", 1f) };
    readonly Node3D[] _doors = new Node3D[4];
    readonly float[] _doorOpen = new float[4];
    readonly float[] _doorTimer = new float[4];
}
