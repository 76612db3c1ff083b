using Godot;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// Handling profile for a rotorcraft; Wren6 and Hok16 are the stock profiles.
/// </summary>
public sealed record HelicopterProfile
{
    /// <summary>Airframe mass in kilograms.</summary>
    public required float Mass { get; init; }

    /// <summary>Centre-of-mass offset from the airframe origin, in cockpit space.</summary>
    public required Vector3 CentreOfMass { get; init; }

    /// <summary>Pitch, yaw and roll inertia in kilogram square metres.</summary>
    public required Vector3 Inertia { get; init; }

    /// <summary>Peak collective thrust as a multiple of weight.</summary>
    public required float MaxThrustRatio { get; init; }

    /// <summary>Maximum commanded pitch attitude in degrees.</summary>
    public required float MaxPitchDegrees { get; init; }

    /// <summary>Maximum commanded roll attitude in degrees.</summary>
    public required float MaxRollDegrees { get; init; }

    /// <summary>Attitude-hold angular frequency in radians per second.</summary>
    public required float AttitudeFrequency { get; init; }

    /// <summary>Maximum pedal-commanded yaw rate in degrees per second.</summary>
    public required float MaxYawRateDegrees { get; init; }

    /// <summary>Collective climb rate when fully up, metres per second.</summary>
    public required float ClimbRate { get; init; }

    /// <summary>Collective descent rate when fully down, metres per second.</summary>
    public required float SinkRate { get; init; }

    /// <summary>Collective slew in units per second.</summary>
    public required float CollectiveSlew { get; init; }

    /// <summary>Translational drag in local axes: lateral, vertical and along-track.</summary>
    public required Vector3 Drag { get; init; }

    /// <summary>Backward along-track drag.</summary>
    public required float DragBackward { get; init; }

    /// <summary>Main rotor blade count.</summary>
    public required int MainBlades { get; init; }

    /// <summary>Tail rotor blade count.</summary>
    public required int TailBlades { get; init; }

    /// <summary>Main rotor angular speed at idle, radians per second.</summary>
    public required float MainRotorRadPerSec { get; init; }

    /// <summary>Tail rotor angular speed, radians per second.</summary>
    public required float TailRotorRadPerSec { get; init; }

    /// <summary>Starter torque.</summary>
    public required float StartTorque { get; init; }

    /// <summary>Engine burn at idle, fuel units per second.</summary>
    public required float FuelIdle { get; init; }

    /// <summary>Engine burn at full collective, fuel units per second.</summary>
    public required float FuelCollective { get; init; }

    /// <summary>Chase-camera distance, metres.</summary>
    public required float CameraDistance { get; init; }

    /// <summary>Hull colour.</summary>
    public required Color HullColour { get; init; }

    /// <summary>Grip offset for the cyclic, metres.</summary>
    public required Vector3 CyclicGrip { get; init; }

    /// <summary>Grip offset for the collective, metres.</summary>
    public required Vector3 CollectiveGrip { get; init; }

    /// <summary>Pelvis offset for the seated pilot.</summary>
    public Vector3 SeatPelvisOffset { get; init; } = new Vector3(0f, 0.5f, -0.12f);

    /// <summary>Foot offset on the pedals; null when none is set.</summary>
    public Vector3? PedalFoot { get; init; }

    /// <summary>Chase-camera height, metres.</summary>
    public required float CameraHeight { get; init; }

    /// <summary>Centre of the impact box.</summary>
    public required Vector3 ImpactCentre { get; init; }

    /// <summary>Size of the impact box.</summary>
    public required Vector3 ImpactSize { get; init; }

    /// <summary>Maximum commanded pitch attitude while boost is held, in degrees.</summary>
    public float BoostPitchDegrees { get; init; } = 33.0f;

    /// <summary>Boost thrust as a fraction of weight.</summary>
    public float BoostThrust { get; init; } = 0.30f;

    /// <summary>Fuel drain multiplier while boost is held.</summary>
    public float BoostFuelFactor { get; init; } = 2.5f;

    /// <summary>Aerodynamic pitch rate in degrees per second.</summary>
    public float AeroPitchRateDegrees { get; init; } = 90.0f;

    /// <summary>Aerodynamic roll rate in degrees per second.</summary>
    public float AeroRollRateDegrees { get; init; } = 120.0f;

    /// <summary>Rotor audio unit size in metres.</summary>
    public required float AudioUnitSize { get; init; }

    /// <summary>Share of rotor thrust lost per m/s of climb (the climb's own induced flow).</summary>
    public float ClimbPowerLoss { get; init; } = 0.04f;

    /// <summary>Nose-up pitch per m/s of forward speed as the disc flaps back; small and positive.</summary>
    public float FlapBack { get; init; } = 0.004f;

    /// <summary>The bump in pitch through translational lift, around 8 to 10 m/s.</summary>
    public float TransitionKick { get; init; } = 0.05f;

    /// <summary>How hard the main rotor's torque swings the nose away from hover collective.</summary>
    public float TorqueYaw { get; init; } = 0.9f;

    /// <summary>Convex collision hulls, body-local; null to take the model's own.</summary>
    public Vector3[][] Hulls { get; init; }

    /// <summary>Profile keyed by the spec id; the Wren-6 is the fallback.</summary>
    public static HelicopterProfile For(string specId) => specId == "hok16" ? Hok16 : Wren6;

    /// <summary>Six-blade light profile.</summary>
    public static readonly HelicopterProfile Wren6 = new()
    {
        Mass = 1100.0f,
        CentreOfMass = new Vector3(x: 0.0f, y: 1.15f, z: 0.1f),
        Inertia = new Vector3(x: 2100.0f, y: 2300.0f, z: 750.0f),
        MaxThrustRatio = 2.15f,
        MaxPitchDegrees = 26.0f,
        BoostPitchDegrees = 33.0f,
        BoostThrust = 0.30f,
        BoostFuelFactor = 2.5f,
        MaxRollDegrees = 33.0f,
        AttitudeFrequency = 3.4f,
        AeroPitchRateDegrees = 110.0f,
        AeroRollRateDegrees = 160.0f,
        MaxYawRateDegrees = 90.0f,
        ClimbRate = 7.8f,
        SinkRate = 6.0f,
        CollectiveSlew = 1.4f,
        Drag = new Vector3(x: 9.0f, y: 14.0f, z: 1.05f),
        DragBackward = 4.0f,
        MainBlades = 6,
        TailBlades = 4,
        MainRotorRadPerSec = 50.0f,
        TailRotorRadPerSec = 120.0f,
        StartTorque = 0.36f,
        FuelIdle = 0.45f,
        FuelCollective = 1.8f,
        CameraDistance = 13.0f,
        HullColour = new Color(r: 0.14f, g: 0.135f, b: 0.12f, a: 1.0f),
        CyclicGrip = new Vector3(x: 0.03f, y: 0.30f, z: -0.36f),
        CollectiveGrip = new Vector3(x: -0.27f, y: 0.17f, z: -0.20f),
        PedalFoot = new Vector3(x: 0.08f, y: -0.24f, z: -0.50f),
        SeatPelvisOffset = new Vector3(x: 0.0f, y: 0.43f, z: 0.22f),
        CameraHeight = 2.4f,
        ImpactCentre = new Vector3(x: 0.0f, y: 1.0f, z: -0.2f),
        ImpactSize = new Vector3(x: 2.4f, y: 2.0f, z: 3.4f),
        AudioUnitSize = 18.0f,
    };

    /// <summary>Four-blade heavy profile.</summary>
    public static readonly HelicopterProfile Hok16 = new()
    {
        Mass = 7800.0f,
        CentreOfMass = new Vector3(x: 0.0f, y: 1.5f, z: -0.4f),
        Inertia = new Vector3(x: 60000.0f, y: 75000.0f, z: 16000.0f),
        MaxThrustRatio = 1.75f,
        MaxPitchDegrees = 21.0f,
        BoostPitchDegrees = 24.5f,
        BoostThrust = 0.25f,
        BoostFuelFactor = 2.4f,
        MaxRollDegrees = 26.0f,
        AttitudeFrequency = 2.3f,
        AeroPitchRateDegrees = 55.0f,
        AeroRollRateDegrees = 80.0f,
        MaxYawRateDegrees = 52.0f,
        ClimbRate = 7.0f,
        SinkRate = 5.5f,
        CollectiveSlew = 0.85f,
        Drag = new Vector3(x: 45.0f, y: 80.0f, z: 4.8f),
        DragBackward = 20.0f,
        MainBlades = 4,
        TailBlades = 4,
        MainRotorRadPerSec = 27.0f,
        TailRotorRadPerSec = 125.0f,
        StartTorque = 0.26f,
        FuelIdle = 1.40f,
        FuelCollective = 4.80f,
        CameraDistance = 22.0f,
        HullColour = new Color(r: 0.17f, g: 0.19f, b: 0.17f, a: 1.0f),
        CyclicGrip = new Vector3(x: 0.0f, y: 0.13f, z: -0.50f),
        CollectiveGrip = new Vector3(x: -0.35f, y: -0.13f, z: -0.33f),
        CameraHeight = 3.8f,
        ImpactCentre = new Vector3(x: 0.0f, y: 1.4f, z: -0.9f),
        ImpactSize = new Vector3(x: 2.6f, y: 2.4f, z: 8.0f),
        AudioUnitSize = 28.0f,
        TorqueYaw = 0.5f,
    };
}
