/*
 * Holds every performance number for one vehicle in a sealed record whose properties can only be
 * set in an object initializer or a with expression. All properties are required except PedalFoot,
 * SeatPelvisOffset and CockpitEyeOffset, so any new profile that leaves one of the others out
 * fails to compile. Falk39 is the one built-in instance and For returns it. Record value equality
 * compares every property, and a with expression copies Falk39 with only the changed fields
 * replaced.
 */
namespace Zalteno.Core.Vehicles;

using Godot;

/// <summary>
/// All performance numbers of one vehicle.
///
/// Units: metres, seconds, m/s, kg, Newtons, degrees, litres.
/// </summary>
public sealed record JetProfile
{
    // -- Mass (volume 1) ---------------------------------------------------
    public required float Mass { get; init; }
    /// <summary>
    /// Given in the same metre frame as the grip and impact vectors below; Falk39 puts it 1.48 up
    /// and 0.35 along z.
    /// </summary>
    public required Vector3 CentreOfMass { get; init; }
    /// <summary>
    /// Three separate inertia components packed into one Vector3 rather than a full tensor.
    /// </summary>
    public required Vector3 Inertia { get; init; }

    // -- Aerodynamics -------------------------------------------------------
    public required float WingArea { get; init; }
    public required float LiftSlope { get; init; }
    /// <summary>
    /// Clean and flap coefficients come in pairs; for Falk39 flaps raise the maximum lift
    /// coefficient from 1.45 to 2.05 and the zero value from 0.08 to 0.34.
    /// </summary>
    public required float ClMaxClean { get; init; }
    public required float ClMaxFlaps { get; init; }
    public required float ClZeroClean { get; init; }
    public required float ClZeroFlaps { get; init; }
    /// <summary>
    /// In degrees, unlike LiftSlope, whose angle unit the record does not state.
    /// </summary>
    public required float StallAoADegrees { get; init; }
    public required float Cd0Clean { get; init; }
    /// <summary>
    /// Gear, airbrake and flap drag are kept apart from Cd0Clean so each can be used for its own
    /// configuration.
    /// </summary>
    public required float CdGear { get; init; }
    public required float CdAirbrake { get; init; }
    public required float CdFlaps { get; init; }
    public required float InducedDragK { get; init; }

    // -- Power ---------------------------------------------------------------
    public required float DryThrustN { get; init; }
    public required float AfterburnerThrustN { get; init; }
    public required float DryCruiseSpeed { get; init; }
    public required float AfterburnerMaxSpeed { get; init; }

    // -- Flight-control law (volume 19) --------------------------------------
    public required float RotationSpeed { get; init; }
    public required float StallSpeed { get; init; }
    public required float MaxPitchRateDeg { get; init; }
    public required float MaxRollRateDeg { get; init; }
    public required float MaxYawRateDeg { get; init; }
    public required float MaxPositiveG { get; init; }
    /// <summary>
    /// Stored as a signed value: Falk39 holds -3, not 3.
    /// </summary>
    public required float MaxNegativeG { get; init; }

    // -- Systems (volumes 24-29) ------------------------------------------
    public required float StartSpoolSeconds { get; init; }
    public required float ThrottleSpoolRate { get; init; }
    /// <summary>
    /// Three fuel-use levels (idle, dry, afterburner); Falk39 burns 1.8, 14 and 38, so afterburner
    /// uses about 2.7 times dry.
    /// </summary>
    public required float FuelIdleLpm { get; init; }
    public required float FuelDryLpm { get; init; }
    public required float FuelAfterburnerLpm { get; init; }
    /// <summary>
    /// Falk39 pairs a spring rate of 180000 with a damper of 26000 and lets the gear travel 0.42 m.
    /// </summary>
    public required float GearSpringRate { get; init; }
    public required float GearDamper { get; init; }
    public required float GearMaxTravel { get; init; }
    public required float MaxWheelBrakeN { get; init; }
    public required float NoseSteerMaxDeg { get; init; }
    public required float ServiceCeiling { get; init; }

    // -- Camera --------------------------------------------------------------
    public required float CameraDistance { get; init; }
    /// <summary>
    /// Camera offsets in metres; Falk39 sits 17.5 back and 3.8 up.
    /// </summary>
    public required float CameraHeight { get; init; }

    // -- Appearance ----------------------------------------------------------
    public required Color HullColour { get; init; }

    // -- Grip geometry (ObjectHands.reference anchors) -------------------------
    public required Vector3 StickGrip { get; init; }
    /// <summary>
    /// Anchor points for placing hands on the stick and throttle.
    /// </summary>
    public required Vector3 ThrottleGrip { get; init; }

    /// <summary>Where the right foot rests on the pedals, relative to the
    /// origin. Null where the reality has no anatomy painted in (no feet).</summary>
    public Vector3? PedalFoot { get; init; } = new(0.18f, -0.15f, -0.5f);

    /// <summary>Where the pelvis sits relative to the aircraft origin (the
    /// cockpit floor edge).</summary>
    public Vector3 SeatPelvisOffset { get; init; } = new(0f, 0.48f, 0.16f);

    /// <summary>Eyes relative to the pelvis: you sit in a seat, you don't
    /// stand in one.</summary>
    public Vector3 CockpitEyeOffset { get; init; } = new(0f, 0.07f, -0.04f);

    /// <summary>
    /// A box centre and full size; Falk39's box is 8.8 by 3.2 by 15.2 m, centred 1.55 m up.
    /// </summary>
    public required Vector3 ImpactCentre { get; init; }
    public required Vector3 ImpactSize { get; init; }

    // -- Profiles (volume 11: specs are code) ---------------------------------
    public static JetProfile For(string specId) => Falk39;

    /// <summary>
    /// Static readonly, so For shares this single instance; Falk39 does not set the three defaulted
    /// cockpit offsets, so it takes the default values.
    /// </summary>
    public static readonly JetProfile Falk39 = new()
    {
        Mass = 8200f,
        CentreOfMass = new Vector3(0f, 1.48f, 0.35f),
        Inertia = new Vector3(46000f, 56000f, 18500f),

        WingArea = 30f,
        LiftSlope = 3.9f,
        ClMaxClean = 1.45f,
        ClMaxFlaps = 2.05f,
        ClZeroClean = 0.08f,
        ClZeroFlaps = 0.34f,
        StallAoADegrees = 24f,
        Cd0Clean = 0.078f,
        CdGear = 0.055f,
        CdAirbrake = 0.22f,
        CdFlaps = 0.042f,
        InducedDragK = 0.12f,

        DryThrustN = 46000f,
        AfterburnerThrustN = 112000f,
        DryCruiseSpeed = 165f,
        AfterburnerMaxSpeed = 245f,

        RotationSpeed = 62f,
        StallSpeed = 52f,
        MaxPitchRateDeg = 68f,
        MaxRollRateDeg = 165f,
        MaxYawRateDeg = 32f,
        MaxPositiveG = 9f,
        MaxNegativeG = -3f,

        StartSpoolSeconds = 2.5f,
        ThrottleSpoolRate = 0.65f,
        FuelIdleLpm = 1.8f,
        FuelDryLpm = 14f,
        FuelAfterburnerLpm = 38f,
        GearSpringRate = 180000f,
        GearDamper = 26000f,
        GearMaxTravel = 0.42f,
        MaxWheelBrakeN = 52000f,
        NoseSteerMaxDeg = 32f,
        ServiceCeiling = 2600f,

        CameraDistance = 17.5f, // head to behind the tailfin
        CameraHeight = 3.8f,

        HullColour = new Color(0.33f, 0.38f, 0.42f), // priority grey

        StickGrip = new Vector3(0f, 0.30f, -0.24f),
        ThrottleGrip = new Vector3(-0.32f, 0.34f, -0.18f),

        ImpactCentre = new Vector3(0f, 1.55f, 0f),
        ImpactSize = new Vector3(8.8f, 3.2f, 15.2f),
    };
}
