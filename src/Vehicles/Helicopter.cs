/*
 * A helicopter vehicle: setup copies a per-spec profile over the exports, measures the rotors from
 * the model and finds the optional door guns, chin turret and searchlight. Each physics tick
 * Simulate hands over the helm if needed, reads input, spools the engine, moves the collective and
 * applies thrust, drag and attitude torques, then checks for rotor strikes and parking. Input
 * comes from the local player (mouse cyclic gathered in _UnhandledInput, keys and pad), from a bot
 * control source, or falls to neutral, and all three paths end in the same eased rates and lever
 * values. Thrust scales with rotor speed squared, ground effect, translational lift, air density
 * and vortex-ring loss. Present and PresentFrame drive only the mounts, blur discs, spinning
 * rotors, audio and wash.
 */
using Godot;
using System.Collections.Generic;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World;

namespace Zalteno.Core.Vehicles;

/// A single-rotor helicopter. At rest it sits on its skids at Godot's rest transform: nose -Z, rotor +Y.
/// Controls: forward/jump raise the collective, back/crouch lower it, the mouse or stick flies the
/// cyclic (pitch and roll), left/right work the pedals, and sprint boosts.
public sealed partial class Helicopter : Vehicle
{
    /// <summary>
    /// Starting spools the rotor until it reaches 0.97 of full speed, then becomes Running.
    /// </summary>
    public enum EngineState { Off, Starting, Running }

    /// <summary>
    /// Bits packed into StateFlags by StepEngine; SearchlightOn and the rotor audio read them back.
    /// </summary>
    public const int FlagEngineOn = 1;
    public const int FlagStarting = 2;
    public const int FlagVortexRing = 4;
    public const int FlagBoost = 8;
    public const int FlagSearchlight = 16;
    /// <summary>
    /// Yaw rate gain with the pedals centred; FlightAttitude eases it down to 6 at full pedal.
    /// </summary>
    public const float YawHoldGain = 20f;

    [Export] public float AirframeMass { get; set; } = 1100;
    [Export] public float MaxThrustRatio { get; set; } = 2.1f;
    [Export] public float MaxYawRateDegrees { get; set; } = 90;
    [Export] public float CollectiveSlew { get; set; } = 1.4f;
    /// <summary>
    /// Quadratic drag coefficients: X sideways, Y vertical, Z forward; DragBackward replaces Z when
    /// moving tail first.
    /// </summary>
    [Export] public Vector3 DragForward { get; set; } = new(9.0f, 14.0f, 1.05f);
    [Export] public float DragBackward { get; set; } = 4.0f;
    [Export] public float BoostThrust { get; set; } = 0.3f;
    /// <summary>
    /// Fuel burn multiplier at full boost.
    /// </summary>
    [Export] public float BoostFuelFactor { get; set; } = 2.5f;

    public HelicopterProfile Profile { get; private set; } = HelicopterProfile.Wren6;

    public Node3D GlassNode => _glass;
    public EngineState Engine { get; private set; } = EngineState.Off;
    public float Collective { get; private set; }
    /// <summary>
    /// Starts high so a new helicopter does not count as grounded before its first probe.
    /// </summary>
    public float HeightAboveGround { get; private set; } = 100;
    public bool VortexRing { get; private set; }
    public float Boost { get; private set; }
    /// <summary>
    /// Fallbacks, replaced by MeasureRotors when the model has blade nodes.
    /// </summary>
    public float RotorRadius { get; private set; } = 4.165f;
    public float TailRotorRadius { get; private set; } = 0.75f;

    /// <summary>
    /// Built on first read and cached in _layout.
    /// </summary>
    protected override IReadOnlyList<SeatSpec> SeatLayout => _layout ?? (_layout = ReadSeats());

    /// The model's seats: the pilot first, then the co-pilot, then the rest in tree order.
    private List<SeatSpec> ReadSeats()
    {
        var nodes = new List<string>();
        Collect(Model, nodes);

        var ordered = new List<string>();
        // Pilot first and co-pilot second make seat index 0 the helm and index 1 the co-pilot,
        // which CanUseFlir, PresentFlir, HandGrips and FootTargets rely on. FindAll keeps
        // duplicate names.
        ordered.AddRange(nodes.FindAll(n => n == "Seat_Pilot"));
        ordered.AddRange(nodes.FindAll(n => n == "Seat_Copilot"));
        ordered.AddRange(nodes.FindAll(n => n != "Seat_Pilot" && n != "Seat_Copilot"));
        return ordered.ConvertAll(n => new SeatSpec(n, SeatLabel(n), n == "Seat_Pilot",
            n.StartsWith("Seat_Bench", System.StringComparison.Ordinal),
            false, n.StartsWith("Seat_Bench", System.StringComparison.Ordinal) is false));

        // Depth first and pre-order, so a seat's own "Seat_" children follow it.
        static void Collect(Node node, List<string> into)
        {
            foreach (Node child in node.GetChildren())
            {
                string name = child.Name;
                if (name.StartsWith("Seat_", System.StringComparison.Ordinal)) into.Add(name);
                Collect(child, into);
            }
        }
    }

    private static string SeatLabel(string node)
    {
        return node switch
        {
            "Seat_Pilot" => "Pilot",
            "Seat_Copilot" => "Co-pilot",
            "Seat_GunnerL" => "Left door gun",
            "Seat_GunnerR" => "Right door gun",
            _ when node.StartsWith("Seat_BenchL", System.StringComparison.Ordinal) => "Left bench",
            _ when node.StartsWith("Seat_BenchR", System.StringComparison.Ordinal) => "Right bench",
            _ when node.StartsWith("Seat_Troop", System.StringComparison.Ordinal) => "Cabin",
            _ => "Seat",
        };
    }

    /// <summary>
    /// Read once per process; with --heli-trace among the user arguments Simulate prints flight
    /// state every half second.
    /// </summary>
    static readonly bool Trace = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--heli-trace") >= 0;

    public override void _Ready()
    {
        // The profile overrides the scene's exports before the base reads them.
        Profile = HelicopterProfile.For(Record.SpecId);
        // The profile wins over any value set on the scene, since each export is overwritten here.
        AirframeMass = Profile.Mass;
        MaxThrustRatio = Profile.MaxThrustRatio;
        MaxYawRateDegrees = Profile.MaxYawRateDegrees;
        CollectiveSlew = Profile.CollectiveSlew;
        DragForward = Profile.Drag;
        DragBackward = Profile.DragBackward;
        BoostThrust = Profile.BoostThrust;
        BoostFuelFactor = Profile.BoostFuelFactor;
        SeatPelvisOffset = Profile.SeatPelvisOffset;
        Mass = AirframeMass;
        // A custom centre of mass and inertia from the profile; the torques in Simulate are scaled
        // by this Inertia.
        CenterOfMassMode = CenterOfMassModeEnum.Custom;
        CenterOfMass = Profile.CentreOfMass;
        Inertia = Profile.Inertia;

        PhysicsMaterialOverride = _skids;
        // Contact monitoring must be on for _IntegrateForces to count and read contacts; at most
        // six are reported.
        ContactMonitor = true;
        MaxContactsReported = 6;
        // Drag is applied as forces in Simulate.
        LinearDamp = 0;
        // Linear drag is applied as forces in Simulate; angular damping still settles residual
        // spin.
        AngularDamp = 0.6f;
        base._Ready();

        _mainRotor = Model.FindChild("MainRotor", recursive: true, owned: false) as Node3D;
        _tailRotor = Model.FindChild("TailRotor", recursive: true, owned: false) as Node3D;
        _mainBlades = Model.FindChild("MainRotorBlades", recursive: true, owned: false) as Node3D;
        _tailBlades = Model.FindChild("TailRotorBlades", recursive: true, owned: false) as Node3D;
        _glass = Model.FindChild("Glass", recursive: true, owned: false) as Node3D;
        // The rotors' rest bases let PresentFrame spin them from their modelled orientation.
        _mainRotorRest = _mainRotor?.Basis ?? Basis.Identity;
        _tailRest = _tailRotor?.Basis ?? Basis.Identity;
        // ApplyRecord offsets the drawn model from this origin when wrecked.
        _modelRest = Drawn.Local.Origin;
        // Must run before BuildDiscs and the audio and wash, which are sized from RotorRadius and
        // placed at _hubLocal.
        MeasureRotors();
        FindDoorGuns();
        FindFlir();
        FindSearchlight();
        BuildDiscs();
        if (!App.LaunchOptions.Headless)
        {
            // Blade pass frequency is turns per second times blade count: 40 rad/s with two blades
            // gives 40 / 6.283 × 2 ≈ 12.7 Hz. None of this is built when headless.
            _audio = new RotorAudio
            {
                Name = "RotorAudio",
                Position = _hubLocal + new Vector3(0, -0.6f, 0),
                BladePassHz = (float)(Profile.MainRotorRadPerSec / Mathf.Tau * Profile.MainBlades),
                TailHz = (float)(Profile.TailRotorRadPerSec / Mathf.Tau * Profile.TailBlades),
                Reach = Profile.AudioUnitSize,
            };
            AddChild(_audio);
            // The wash reaches four rotor radii.
            _wash = new RotorWash { Name = "RotorWash", Reach = RotorRadius * 4f };
            AddChild(_wash);
        }
        // Runs last so blade, glass and engine state follow the record once every node is found.
        ApplyRecord();
    }

    /// Reads the rotor discs from the model, not from constants: the hub is wherever the rotor
    /// node sits and the reach is what its blades span.
    private void MeasureRotors()
    {
        // The hub is the rotor node's origin in body space; the field defaults stay when a rotor
        // node is missing.
        if (_mainRotor != null) _hubLocal = RelativeTransform(_mainRotor, this).Origin;
        if (_tailRotor != null)
        {
            Transform3D tail = RelativeTransform(_tailRotor, this);
            _tailHubLocal = tail.Origin;
            // Orthonormalized so CheckRotorStrike can use it as a pure rotation for the tail rays.
            _tailBody = tail.Basis.Orthonormalized();
        }
        RotorRadius = DiameterOf(_mainBlades, RotorRadius);
        TailRotorRadius = DiameterOf(_tailBlades, TailRotorRadius);
    }

    /// How far the blades reach: half the longest side of the assembly's bounds.
    internal static float DiameterOf(Node3D blades, float fallback)
    {
        // Null or any node that is not a VisualInstance3D keeps the fallback.
        if (blades is not VisualInstance3D v) return fallback;
        Vector3 size = v.GetAabb().Size;
        // An 8.3 × 0.2 × 8.3 bounding box gives 4.15.
        return (float)(Mathf.Max(size.X, Mathf.Max(size.Y, size.Z)) * 0.5f);
    }

    // Godot's rest transform puts the nose on -Z.
    protected override void BuildShapes()
    {
        // Three sources in order: the profile's hulls, then the model's hulls, then the fixed egg
        // and boxes below.
        Vector3[][] hulls = Profile.Hulls;
        if (hulls is { Length: > 0 })
        {
            // A profile with its own hulls replaces the model's.
            StripModelHulls(Model);
            // One convex shape per point set, named Hull0, Hull1 and so on.
            for (int i = 0; i < hulls.Length; i++)
                AddChild(new CollisionShape3D { Name = $"Hull{i}", Shape = new ConvexPolygonShape3D { Points = hulls[i] } });
            return;
        }
        // When the model supplies hulls the fixed shape is skipped.
        if (BuildHullsFromModel()) return;
        var points = new List<Vector3>();
        const int rings = 6, segs = 10;
        // Seven rings from pole to pole with ten points each give 70 points; the pole rings repeat
        // a single point ten times.
        for (int j = 0; j <= rings; j++)
        {
            float phi = (float)(Mathf.Pi * j / rings);
            for (int i = 0; i < segs; i++)
            {
                float ang = (float)(Mathf.Tau * i / segs);
                float nx = Mathf.Sin(phi) * Mathf.Cos(ang);
                float ny = Mathf.Sin(phi) * Mathf.Sin(ang);
                float nz = Mathf.Cos(phi);
                points.Add(EggPoint(nx, ny, nz));
            }
        }
        AddShape(new ConvexPolygonShape3D { Points = points.ToArray() });
        // Fixed boxes complete the fallback; positions assume the nose on -Z, so the long thin box
        // at z 3.05 runs aft and is tilted 3°.
        AddShape(new BoxShape3D { Size = new Vector3(1.4f, 0.8f, 2.9f) }, new Transform3D(Basis.Identity, new Vector3(0, 0.55f, -0.25f)));
        AddShape(new BoxShape3D { Size = new Vector3(0.34f, 0.34f, 4.4f) }, new Transform3D(new Basis(Vector3.Right, Mathf.DegToRad(-3.0f)), new Vector3(0, 1.74f, 3.05f)));
        AddShape(new BoxShape3D { Size = new Vector3(0.08f, 1.6f, 0.7f) }, new Transform3D(Basis.Identity, new Vector3(0, 2.0f, 5.35f)));
        foreach (float side in new[] { -1.0f, 1.0f })
        {
            AddShape(new BoxShape3D { Size = new Vector3(0.11f, 0.4f, 2.75f) }, new Transform3D(Basis.Identity, new Vector3(side * 1.0f, 0.205f, 0.1f)));
            AddShape(new BoxShape3D { Size = new Vector3(0.45f, 0.08f, 1.8f) }, new Transform3D(Basis.Identity, new Vector3(side * 0.98f, 0.77f, 0.02f)));
        }
    }

    /// Removes the model's own "Hull_" meshes, everywhere below the node.
    private static void StripModelHulls(Node node)
    {
        // Walks children backwards so removing one does not shift the indices still to visit; a
        // removed hull is not searched further.
        for (int i = node.GetChildCount() - 1; i >= 0; i--)
        {
            Node child = node.GetChild(i);
            if (child is MeshInstance3D && child.Name.ToString().StartsWith("Hull_", System.StringComparison.Ordinal))
            {
                // Removed from the tree at once; QueueFree frees it later.
                node.RemoveChild(child);
                child.QueueFree();
            }
            else StripModelHulls(child);
        }
    }

    /// A point on the fuselage egg from a unit-sphere direction, with a tapered, narrower belly.
    private static Vector3 EggPoint(float nx, float ny, float nz)
    {
        // Semi-axes of 0.74 across, 1.55 along the length and 0.92 in height, before the taper.
        float x = nx * 0.74f;
        float y = ny * 1.55f;
        float z = nz * 0.92f;
        // Points with ny below zero end up toward +Z, narrowing in width and lifting by
        // 0.3·belly²; ny = −1 gives the point (0, 1.75, 1.25). The other half only drops by
        // 0.1·ny².
        if (ny < 0)
        {
            float belly = -ny;
            x *= 1.0f - 0.62f * Mathf.Pow(belly, 1.6f);
            z = z * (1.0f - 0.52f * Mathf.Pow(belly, 1.6f)) + 0.3f * belly * belly;
        }
        else z -= 0.1f * ny * ny;
        // A floor on height, so no point falls below 0.63 m above the origin.
        z = Mathf.Max(z, -0.82f);
        // The sphere's y becomes length along -Z and its z becomes height, raised 1.45 m and moved
        // 0.3 m forward.
        return new Vector3(x, z + 1.45f, -(y + 0.3f));
    }

    /// Shows the record's parts: blades and glass by what remains, the drawn model level when
    /// repaired and sunk and askew when wrecked.
    public override void ApplyRecord()
    {
        // Mounts are applied before the rotors and glass.
        ApplyMounts();
        bool intact = Record.IsRepaired;
        if (_mainBlades != null) _mainBlades.Visible = Record.Has("main_rotor");
        if (_tailBlades != null) _tailBlades.Visible = Record.Has("tail_rotor");
        if (_glass != null) _glass.Visible = Record.Has("airframe");
        // A wrecked airframe is tilted 3° nose down and rolled 7°, and sunk 0.12 m; the model's
        // scale is kept.
        Vector3 spine = intact ? Vector3.Zero : new Vector3(Mathf.DegToRad(-3.0f), 0, Mathf.DegToRad(7.0f));
        Drawn.Local = new Transform3D(Basis.FromEuler(spine, EulerOrder.Yxz) * Basis.FromScale(Drawn.Local.Basis.Scale),
            intact ? _modelRest : _modelRest + new Vector3(0, -0.12f, 0));
        // A record that is not repaired cannot keep the engine running.
        if (!intact && Engine != EngineState.Off) Engine = EngineState.Off;
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Mouse motion feeds the cyclic only while the mouse is captured, the helm is local and
        // the pilot is not free-looking.
        if (@event is InputEventMouseMotion motion && Input.MouseMode == Input.MouseModeEnum.Captured && IsLocallyPiloted && !FreeLook)
            AccumulateCyclic(motion.Relative);
    }

    /// <summary>
    /// Phase of the vortex-ring shake in FlightAttitude's torques.
    /// </summary>
    float _vrsShake;

    // ---- Control ----------------------------------------------------------------------

    float _pitchIn, _rollIn, _collectiveIn, _collectivePad, _restTimer;
    float _pitchRate, _rollRate;
    float _strikePhase;
    float _rotorAngle, _tailAngle, _discPhase;
    bool _wasPiloted;
    ulong _lastCrashMs;
    float _traceIn;
    Node3D _mainRotor, _tailRotor, _mainBlades, _tailBlades, _glass;
    MeshInstance3D _mainDisc, _tailDisc;
    ShaderMaterial _mainDiscMat, _tailDiscMat;
    Basis _mainRotorRest = Basis.Identity;
    Vector3 _hubLocal = new(0, 2.62f, 0.1f);
    Vector3 _tailHubLocal = new(-0.24f, 1.86f, 5.3f);
    Basis _tailRest = Basis.Identity, _tailBody = Basis.Identity;
    Vector3 _modelRest;
    List<SeatSpec> _layout;

    RotorAudio _audio;
    RotorWash _wash;
    const float SkidFriction = 0.9f, ShovedSkidFriction = 0.12f;
    /// <summary>
    /// One material instance; Simulate changes its friction in place rather than swapping
    /// materials.
    /// </summary>
    readonly PhysicsMaterial _skids = new() { Friction = SkidFriction, Bounce = 0.05f };

    public override bool FreeLook => IsLocallyPiloted && VehicleInput.LookHeld;
    /// The cyclic follows the mouse unless the player is looking around.
    public override bool StickFlies => IsLocallyPiloted && !FreeLook;
    public override bool CameraChases => IsLocallyPiloted && !FreeLook;
    public override string SkillId => "piloting";
    public override bool EngineOn => Engine != EngineState.Off;
    public override float CameraDistance => Profile.CameraDistance;
    public override float CameraHeight => Profile.CameraHeight;
    public override float RequestedTurn => _pedalIn;
    /// <summary>
    /// Yaw rate over the maximum, negated and clamped to ±1: 45°/s against a 90°/s limit gives
    /// −0.5.
    /// </summary>
    public override float NormalizedTurnRate => (float)-Mathf.Clamp(AngularVelocity.Y / Mathf.DegToRad(MaxYawRateDegrees), -1, 1);
    public override float ThrottleMeter => Collective;
    /// <summary>
    /// The stronger of the down key and the down pad input, as a positive amount.
    /// </summary>
    public override float BrakeMeter => Mathf.Max(_collectiveIn < 0 ? -_collectiveIn : 0, _collectivePad < 0 ? -_collectivePad : 0);
    public override float PitchDemand => _pitchIn;

    /// The pilot's hands: the right on the cyclic, tilted with the stick, the left on the
    /// collective lever, raised with it. Door gunners hold their gun.
    public override bool HandGrips(Seat seat, out ControlGrip left, out ControlGrip right)
    {
        left = right = default;
        DoorGun gun = DoorGunAt(seat);
        // Door gunners hold their gun rather than flight controls.
        if (gun != null) return gun.GripPoses(DrawnBody, out left, out right);
        // Seats past the co-pilot have no controls to hold.
        if (seat.Index > 1) return false;
        Transform3D body = DrawnBody * seat.Local;
        Basis basis = body.Basis.Orthonormalized();
        // The grip shifts 4 cm per full roll and 5 cm per full pitch, while the stick axis tilts
        // 0.28 per unit of each.
        Vector3 cyclic = Profile.CyclicGrip + new Vector3(_rollIn * 0.04f, 0, -_pitchIn * 0.05f);
        Vector3 stick = new Vector3(_rollIn * 0.28f, 1, -_pitchIn * 0.28f).Normalized();
        Vector3 cyclicAxis = (basis * stick).Normalized();
        Vector3 cyclicWrap = (basis * new Vector3(-0.96f, 0, 0.28f)).Normalized();
        right = ControlGrip.ForRightCylinder(body * cyclic, cyclicAxis, cyclicWrap, 0.075f, 0.026f);
        // The lever grip rises 7 cm and its axis tips upward across the collective's range.
        Vector3 lever = Profile.CollectiveGrip + new Vector3(0, Collective * 0.07f, 0);
        Vector3 leverAxis = (basis * new Vector3(0.45f, 0.22f + Collective * 0.2f, -0.86f)).Normalized();
        Vector3 leverWrap = (basis * new Vector3(-0.22f, -0.96f, -0.15f)).Normalized();
        left = ControlGrip.ForLeftCylinder(body * lever, leverAxis, leverWrap, 0.075f, 0.026f);
        return true;
    }

    public override bool HandTargets(Seat seat, out Vector3 left, out Vector3 right)
    {
        if (HandGrips(seat, out ControlGrip leftGrip, out ControlGrip rightGrip))
        {
            left = leftGrip.Point;
            right = rightGrip.Point;
            return true;
        }
        left = right = Vector3.Zero;
        return false;
    }

    /// The feet on the pedals, pushed fore and aft with the pedal input.
    public override bool FootTargets(Seat seat, out Vector3 left, out Vector3 right)
    {
        left = right = Vector3.Zero;
        // Only the pilot and co-pilot, and only when the profile gives a pedal foot position.
        if (seat.Index > 1 || Profile.PedalFoot is not { } foot || DoorGunAt(seat) != null) return false;
        // Full pedal pushes one foot 3 cm forward and draws the other 3 cm back.
        float push = RequestedTurn * 0.03f;
        Transform3D body = DrawnBody * seat.Local;
        right = body * new Vector3(foot.X, foot.Y, foot.Z - push);
        left = body * new Vector3(-foot.X, foot.Y, foot.Z + push);
        return true;
    }

    public override float RollDemand => _rollIn;

    public override float RollAngle
    {
        get
        {
            Basis b = GlobalBasis.Orthonormalized();
            // Roll from how high the body's X axis lies against its up axis; level flight gives 0.
            return (float)Mathf.Atan2(-b.X.Y, b.Y.Y);
        }
    }

    public override bool BoostActive => Boost > 0.05f;
    public float PitchInput => _pitchIn;
    public float RollInput => _rollIn;
    /// <summary>
    /// The keys win over the pad triggers whenever they are pressed.
    /// </summary>
    public float CollectiveInput => _collectiveIn != 0 ? _collectiveIn : _collectivePad;

    protected override (Vector3, Vector3)? ImpactBox => (Profile.ImpactCentre, Profile.ImpactSize);

    void ReadInput(float dt)
    {
        PlayerController pilot = Pilot;
        if (pilot != null && pilot == LocalPlayer && pilot.InputEnabled && !pilot.IsDead)
        {
            // Boost needs sprint held, a running engine and fuel; it rises at 1.2 per second and
            // falls at 2.
            bool boosting = Input.IsActionPressed(Interned.Name("sprint")) && Engine == EngineState.Running && Record.Fuel > 0;
            Boost = Mathf.MoveToward(Boost, boosting ? 1 : 0, (boosting ? 1.2f : 2) * dt);
            ReadFlightInput(dt, true);
            return;
        }
        if (IsBotPiloted && ControlSource is { } ai)
        {
            // The bot starts the engine whenever it wants it and the engine can start, but stops
            // it only within 0.35 m of the ground.
            if (ai.WantEngineOn && Engine == EngineState.Off && Record.IsRepaired && Record.Fuel > 0) ToggleEngine();
            else if (!ai.WantEngineOn && Engine != EngineState.Off && HeightAboveGround < 0.35f) ToggleEngine();
            bool boosting = ai.Boost && Engine == EngineState.Running && Record.Fuel > 0;
            Boost = Mathf.MoveToward(Boost, boosting ? 1 : 0, (boosting ? 1.2f : 2) * dt);
            ReadBotFlightInput(dt, ai);
            return;
        }
        // With nobody at the helm, boost decays and ReadFlightInput is run with live false, which
        // neutralises every input.
        Boost = Mathf.MoveToward(Boost, 0, 2 * dt);
        ReadFlightInput(dt, false);
    }

    public override void ToggleEngine()
    {
        // Any running or starting engine stops at once; a start needs a repaired record and fuel,
        // and each refusal is told to the pilot.
        if (Engine != EngineState.Off)
        {
            Engine = EngineState.Off;
            return;
        }
        if (!Record.IsRepaired)
        {
            Field?.Tell(Pilot, "It will not start until it is repaired.");
            return;
        }
        if (Record.Fuel <= 0)
        {
            Field?.Tell(Pilot, "The tank is dry.");
            return;
        }
        Engine = EngineState.Starting;
    }

    protected override void Simulate(float dt)
    {
        // Friction drops while the airframe has recently been shoved, so it slides on its skids.
        float friction = RecentlyShoved ? ShovedSkidFriction : SkidFriction;
        if (_skids.Friction != friction) _skids.Friction = friction;
        Transform3D xf = GlobalTransform;
        Basis b = xf.Basis.Orthonormalized();
        // Handover runs before input, so reset rates and lever state apply on this tick.
        UpdateHandover(b);
        ReadInput(dt);
        Vector3 up = b.Y;
        Vector3 forward = -b.Z;
        Vector3 v = LinearVelocity;
        float gravity = (float)ProjectSettings.GetSetting("physics/3d/default_gravity", 9.8f);
        float weight = (float)(Mass * gravity);
        HeightAboveGround = ProbeGround(xf.Origin);
        // Grounded means within 0.25 m of the ground.
        bool grounded = HeightAboveGround < 0.25f;
        bool piloted = Pilot != null;
        // When the pilot leaves the engine cuts, and the light goes off too unless a co-pilot
        // remains.
        if (_wasPiloted && !piloted)
        {
            Engine = EngineState.Off;
            if (Seats.Count <= 1 || Seats[1].Occupant == null) _searchlightOn = false;
        }
        _wasPiloted = piloted;
        StepEngine(dt, v, up);

        float planar = (float)new Vector3(v.X, 0, v.Z).Length();
        float sink = (float)-v.Dot(up);
        float rpm2 = Rpm * Rpm;
        float diameter = RotorRadius * 2;
        // Ground effect adds up to 18% at the ground, fading quadratically to none at one rotor
        // diameter: diameter 8.33 m at 2 m height gives 1 − 0.24 = 0.76, squared 0.58, so about
        // 1.10.
        float groundEffect = 1 + 0.18f * Mathf.Pow(Mathf.Clamp(1 - HeightAboveGround / Mathf.Max(diameter, 1), 0, 1), 2);
        // Translational lift adds up to 10% between 5 and 13 m/s of planar speed.
        float translational = 1 + 0.1f * Mathf.SmoothStep(5, 13, planar);
        // Density falls by a factor of e every 9000 m above zero height.
        float density = (float)Mathf.Exp(-Mathf.Max(0, xf.Origin.Y) / 9000);
        // The vortex ring grows with sink between 4.5 and 9 m/s, is cancelled by planar speed
        // between 4 and 8 m/s, and costs at most 30% of thrust.
        float vrs = 0.3f * Mathf.SmoothStep(4.5f, 9, sink) * (1 - Mathf.SmoothStep(4, 8, planar));
        VortexRing = vrs > 0.08f && Collective > 0.3f;
        float efficiency = rpm2 * groundEffect * translational * density * (1 - vrs);
        // Full thrust is the thrust ratio times weight, raised by the BoostThrust fraction at full
        // boost.
        float maxThrust = MaxThrustRatio * weight * (1 + BoostThrust * Boost);
        // The collective step works out the hover setting from the thrust available before climb
        // loss.
        StepCollective(dt, grounded, maxThrust * efficiency);
        float climb = (float)Mathf.Max(0, v.Dot(up));
        // Climbing costs thrust in proportion to climb rate, capped at 65%.
        float climbLoss = 1 - Mathf.Min(0.65f, Profile.ClimbPowerLoss * climb);
        float thrust = Collective * maxThrust * efficiency * climbLoss;
        ApplyCentralForce(up * thrust);

        // Velocity in body axes; the transpose of a rotation is its inverse.
        Vector3 local = b.Transposed() * v;
        float forwardSpeed = (float)-local.Z;
        float vy = (float)v.Y;
        // Drag is −k·v·|v|, so it opposes motion in either direction and grows with the square of
        // speed.
        float verticalDrag = -DragForward.Y * vy * Mathf.Abs(vy);
        // Scaled by up.Y squared, so vertical drag fades as the rotor axis tilts away from
        // vertical.
        verticalDrag *= (float)(up.Y * up.Y);
        // Sideways and fore-and-aft drag act along body axes; moving tail first uses DragBackward.
        Vector3 drag = b.X * (-DragForward.X * local.X * Mathf.Abs(local.X))
            + b.Z * (-(forwardSpeed > 0 ? DragForward.Z : DragBackward) * local.Z * Mathf.Abs(local.Z))
            + Vector3.Up * verticalDrag;
        ApplyCentralForce(drag);

        // Thrust as a share of weight, clamped to 0–1.
        float lift = Mathf.Clamp(thrust / weight, 0, 1);
        // On the ground, pitch and roll authority grows as lift squared (half lift gives a
        // quarter); in the air it is full, both times rotor speed squared.
        float authority = rpm2 * (grounded ? lift * lift : 1);
        Vector3 w = b.Transposed() * AngularVelocity;
        // Heading and pitch only feed the trace.
        float heading = (float)Mathf.Atan2(-forward.X, -forward.Z);
        float pitch = (float)Mathf.Asin(Mathf.Clamp(forward.Y, -1, 1));
        // Flapping, transition kick and collective torque fade in as lift rises from 0.6 to 1.
        float airborne = Mathf.SmoothStep(0.6f, 1, lift);
        Vector3 attitude = FlightAttitude(w, local, airborne, rpm2);
        float pitchTorque = (float)attitude.X;
        float yawTorque = (float)attitude.Y;
        float rollTorque = (float)attitude.Z;
        // Without a tail rotor the yaw command is dropped before the torque reaction is added.
        yawTorque *= Record.Has("tail_rotor") ? 1 : 0;
        // Without a tail rotor the main rotor's torque spins the airframe.
        if (!Record.Has("tail_rotor")) yawTorque -= 2.5f * Collective * rpm2;
        _vrsShake += dt * 17;
        // Shake amplitude is three times the vortex loss, at different rates on pitch and roll.
        float shake = vrs * 3;
        pitchTorque += Mathf.Sin(_vrsShake * 1.3f) * shake;
        rollTorque += Mathf.Sin(_vrsShake * 1.7f + 1) * shake;
        // Torques are per unit inertia and scaled per axis, then turned into world space; yaw
        // keeps at least 0.15·Rpm authority so the pedals still answer on the ground.
        Vector3 torque = new(pitchTorque * Inertia.X * authority, yawTorque * Inertia.Y * Mathf.Max(authority, 0.15f * Rpm), rollTorque * Inertia.Z * authority);
        ApplyTorque(b * torque);
        CheckRotorStrike(dt, xf);
        StepRest(dt);

        if (Trace)
        {
            _traceIn -= dt;
            // Prints every half second of simulated time.
            if (_traceIn <= 0)
            {
                _traceIn = 0.5f;
                GD.Print($"[heli] pos={xf.Origin.Snapped(Vector3.One * 0.01f)} pitch={Mathf.RadToDeg(pitch):0.0} roll={Mathf.RadToDeg(RollAngle):0.0} up.y={up.Y:0.00} "
                    + $"hdg={Mathf.RadToDeg(heading):0} v={v.Snapped(Vector3.One * 0.01f)} w={AngularVelocity.Snapped(Vector3.One * 0.01f)} "
                    + $"agl={HeightAboveGround:0.00} gnd={grounded} rpm={Rpm:0.00} col={Collective:0.00} hov={HoverCollective:0.00} thrust/w={thrust / weight:0.00} "
                    + $"eng={Engine} torque={torque.Snapped(Vector3.One)} contacts={GetContactCount()}");
            }
        }
    }

    /// Spools the rotor: the engine drives it against the collective's load, a descent
    /// windmills it, and the tank burns while the engine runs.
    void StepEngine(float dt, Vector3 v, Vector3 up)
    {
        // An empty tank or an unrepaired record stops the engine, and the pilot is told which.
        bool fuelled = Record.Fuel > 0;
        if (Engine != EngineState.Off && (!fuelled || !Record.IsRepaired))
        {
            Engine = EngineState.Off;
            Field?.Tell(Pilot, fuelled ? "The engine has quit." : "Flame-out: the tank is dry.");
        }
        // The rotor's load grows with collective and speed squared: collective 0.5 at full speed
        // gives 0.03 + 0.15 = 0.18.
        float load = (0.03f + 0.3f * Collective) * Rpm * Rpm;
        float drive = 0;
        switch (Engine)
        {
            case EngineState.Starting:
                // While starting the net spin-up is StartTorque minus the load, per second.
                drive = Mathf.Min(Profile.StartTorque, load + Profile.StartTorque);
                if (Rpm >= 0.97f) Engine = EngineState.Running;
                break;
            case EngineState.Running:
                // Running drive covers the load plus four times the shortfall, capped at 0.9: at
                // Rpm 0.95 with load 0.18 it gives 0.38, a net gain of 0.2 per second.
                drive = Mathf.Clamp(load + 4 * (1 - Rpm), 0, 0.9f);
                break;
        }
        float descent = (float)Mathf.Max(0, -v.Dot(up));
        // A descent windmills the rotor, more so with the lever down; a missing main rotor gets
        // none.
        float windmill = Record.Has("main_rotor") ? 0.035f * descent * (1.2f - Collective) : 0;
        // Speed may reach 1.12 while unpowered; a running engine is held to 1.02 below.
        Rpm = Mathf.Clamp(Rpm + (drive + windmill - load) * dt, 0, 1.12f);
        // Unpowered on the ground with the lever down, the rotor also winds down at 0.08 per
        // second.
        if (Engine == EngineState.Off && HeightAboveGround < 0.3f && Collective < 0.05f) Rpm = Mathf.MoveToward(Rpm, 0, 0.08f * dt);
        if (Engine == EngineState.Running) Rpm = Mathf.Min(Rpm, 1.02f);
        // A lost main rotor winds down at 0.5 per second whatever the engine does.
        if (!Record.Has("main_rotor")) Rpm = Mathf.MoveToward(Rpm, 0, dt * 0.5f);
        if (Engine != EngineState.Off)
        {
            // Burn per minute is the idle rate plus a collective share, raised toward
            // BoostFuelFactor by boost and scaled by skill; dividing by 60 makes it per second.
            float burn = (Profile.FuelIdle + Profile.FuelCollective * Collective) * Mathf.Lerp(1, BoostFuelFactor, Boost) * HelmSkillFactor("fuelBurn");
            Record.Fuel = Mathf.Max(0, Record.Fuel - burn * dt / 60);
        }
        // Throttle mirrors the collective for the audio, the wash and ThrottleMeter.
        Throttle = Collective;
        StateFlags = (Engine == EngineState.Running ? FlagEngineOn : 0)
            | (Engine == EngineState.Starting ? FlagStarting : 0)
            | (VortexRing ? FlagVortexRing : 0)
            | (Boost > 0.5f ? FlagBoost : 0)
            | (SearchlightOn ? FlagSearchlight : 0);
    }

    /// Parks the airframe once it has sat unpiloted, spun down and still for a moment.
    void StepRest(float dt)
    {
        // Parks after 1.5 seconds unpiloted, spun below 0.05, not settling afloat, and nearly
        // still in both velocity and spin.
        bool resting = Pilot == null && Rpm < 0.05f && !AfloatAndSettling
            && LinearVelocity.Length() < 0.15f && AngularVelocity.Length() < 0.1f;
        _restTimer = resting ? _restTimer + dt : 0;
        if (_restTimer > 1.5f)
        {
            // Negative infinity stays there while resting, so the park request is sent once until
            // resting breaks or control changes.
            _restTimer = float.NegativeInfinity;
            Field?.RequestPark(this);
        }
    }

    protected override Color HullColour => Profile.HullColour;
    protected override float WreckReach => RotorRadius;

    protected override void AddWreckPieces(Node3D dressing, RandomNumberGenerator rng, float reach)
    {
        for (int i = 0; i < 2; i++)
        {
            // Two blade pieces, each 35–60% of the rotor radius.
            float length = (float)(RotorRadius * rng.RandfRange(0.35f, 0.6f));
            var blade = new BoxMesh { Size = new Vector3(length, 0.05f, 0.26f) };
            AddWreckPiece(blade, DarkMetal(), rng, reach * 1.2f, 0.03f,
                new Vector3(rng.RandfRange(-0.05f, 0.05f), rng.RandfRange(0, Mathf.Tau), rng.RandfRange(-0.12f, 0.12f)));
        }
    }

    protected override Vector3 AirIntake => _hubLocal + new Vector3(0, -0.7f, 0.6f);
    protected override float FloodSeconds => 45;

    protected override void DrownEngine() => Engine = EngineState.Off;

    /// <summary>
    /// The searchlight mesh's glow is owned here, driven through SearchlightGimbal.SetLit.
    /// </summary>
    protected override bool OwnsGlow(MeshInstance3D mesh) => (string)mesh.Name == "SearchlightMesh";

    /// <summary>
    /// The helm above 1 m must be held to leave.
    /// </summary>
    protected override bool MustHoldToLeave(Seat seat) => seat.IsHelm && HeightAboveGround > 1;

    protected override void OnSeatChanged(Seat seat)
    {
        base.OnSeatChanged(seat);
        // The light goes off once both front seats are empty.
        if (Pilot == null && (Seats.Count <= 1 || Seats[1].Occupant == null)) _searchlightOn = false;
    }

    protected override void RiderKeys(Seat seat)
    {
        // The pilot can switch the light at any time; the co-pilot only while this machine
        // simulates.
        if (Searchlight != null && (seat.IsHelm || (seat.Index == 1 && IsSimulating))
            && (Input.IsActionJustPressed(Interned.Name("flashlight")) || Input.IsActionJustPressed(Interned.Name("vehicle_lights"))))
            ToggleSearchlight();
        if (!seat.IsHelm) return;
        // The engine key toggles at any time; jump only starts a stopped, repaired, fuelled engine
        // within 1 m of the ground.
        if (Input.IsActionJustPressed(Interned.Name("vehicle_engine"))
            || (Engine == EngineState.Off && HeightAboveGround < 1 && Record.IsRepaired && Record.Fuel > 0 && Input.IsActionJustPressed(Interned.Name("jump"))))
            ToggleEngine();
    }

    /// <summary>
    /// Any change of control restarts the parking count.
    /// </summary>
    internal override void OnControlChanged() => _restTimer = 0;

    protected override void Present(float dt)
    {
        // While not simulating, the height comes from terrain alone, with no ray.
        if (!IsSimulating && WorldRuntime.Current is { } world)
        {
            Vector3 at = GlobalPosition;
            HeightAboveGround = (float)Mathf.Max(0, at.Y - world.HeightAt((float)at.X, (float)at.Z));
        }
        PresentDoorGuns(dt);
        PresentFlir(dt);
        PresentSearchlight(dt);
        // The blades fade into the blur discs as the rotor spools up.
        float blur = Mathf.SmoothStep(0.25f, 0.65f, Rpm);
        // Blur runs from 0 at a quarter of full speed to 1 at 0.65; the blades hide once it
        // reaches 0.9.
        if (_mainBlades != null && Record.Has("main_rotor")) _mainBlades.Visible = blur < 0.9f;
        if (_tailBlades != null && Record.Has("tail_rotor")) _tailBlades.Visible = blur < 0.9f;
        // A missing rotor shows no disc.
        _mainDiscMat?.SetShaderParameter("strength", Record.Has("main_rotor") ? blur : 0);
        _tailDiscMat?.SetShaderParameter("strength", Record.Has("tail_rotor") ? blur : 0);
        // Engine sound plays while the flags show running or starting.
        _audio?.Drive(Rpm, Throttle, (StateFlags & (FlagEngineOn | FlagStarting)) != 0);
        _wash?.Drive(this, Rpm * Throttle, dt);
    }

    internal float MainRotorAngle => _rotorAngle;
    internal float TailRotorAngle => _tailAngle;
    internal float DiscPhase => _discPhase;

    /// The render frame: the rotors keep turning between physics ticks, and the main disc
    /// tilts with the cyclic.
    protected override void PresentFrame(float dt)
    {
        // The rotors turn on every render frame from Rpm, not from physics steps.
        float rotorRate = Rpm * Profile.MainRotorRadPerSec;
        _rotorAngle = Spin.Advance(_rotorAngle, rotorRate, dt, (float)Mathf.Tau);
        _tailAngle = Spin.Advance(_tailAngle, Rpm * Profile.TailRotorRadPerSec, dt, (float)Mathf.Tau);
        // The disc pattern drifts at 3% of the rotor rate, with a period of one blade spacing.
        _discPhase = Spin.Advance(_discPhase, rotorRate * 0.03f, dt, (float)(Mathf.Tau / Mathf.Max(Profile.MainBlades, 1)));
        // The disc tilts 0.06 rad per full unit of cyclic; the same tilt carries the spinning
        // rotor.
        Basis disc = _mainRotorRest * Basis.FromEuler(new Vector3(-_pitchIn * 0.06f, 0, -_rollIn * 0.06f));
        if (_mainRotor != null) _mainRotor.Basis = disc * new Basis(Vector3.Up, _rotorAngle);
        if (_tailRotor != null) _tailRotor.Basis = _tailRest * new Basis(Vector3.Right, _tailAngle);
        _mainDiscMat?.SetShaderParameter("spin", _discPhase);
        // The disc sits 2 cm above the hub along its tilted up axis.
        if (_mainDisc != null && _mainRotor != null)
            _mainDisc.Transform = new Transform3D(disc, _mainRotor.Position + disc.Y * 0.02f);
    }

    /// The blur discs drawn over the spinning rotors.
    void BuildDiscs()
    {
        // Headless runs build no discs, so the disc fields stay null and Present skips them.
        if (App.LaunchOptions.Headless) return;
        var shader = GD.Load<Shader>("res://Assets/Vehicles/RotorDisc.gdshader");
        _mainDiscMat = new ShaderMaterial { Shader = shader, RenderPriority = 1 };
        // The tail disc below copies these settings, then changes its blade count and hub.
        _mainDiscMat.SetShaderParameter("blades", (float)Profile.MainBlades);
        _mainDiscMat.SetShaderParameter("hub", 0.1f);
        _mainDisc = new MeshInstance3D
        {
            Name = "MainRotorDisc",
            Mesh = new PlaneMesh { Size = new Vector2(RotorRadius * 2, RotorRadius * 2) },
            MaterialOverride = _mainDiscMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        (_mainRotor?.GetParent() ?? Model).AddChild(_mainDisc);
        // Duplicated so the tail's parameters can differ from the main disc's.
        _tailDiscMat = (ShaderMaterial)_mainDiscMat.Duplicate();
        _tailDiscMat.SetShaderParameter("blades", (float)Profile.TailBlades);
        _tailDiscMat.SetShaderParameter("hub", 0.12f);
        // The tail disc is turned 90° about the back axis to stand in the tail rotor's plane and
        // set 3 cm along the rest basis's -X.
        _tailDisc = new MeshInstance3D
        {
            Name = "TailRotorDisc",
            Mesh = new PlaneMesh { Size = new Vector2(TailRotorRadius * 2, TailRotorRadius * 2) },
            MaterialOverride = _tailDiscMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Transform = new Transform3D(_tailRest * new Basis(Vector3.Back, Mathf.Pi / 2), (_tailRotor?.Position ?? _tailHubLocal) + _tailRest.X * -0.03f),
        };
        (_tailRotor?.GetParent() ?? Model).AddChild(_tailDisc);
    }

    /// How much of the torque reaction the pedals carry.
    public static float TorqueShare(float pedal) => Mathf.Clamp(Mathf.Abs(pedal), 0, 1);

    [Export] public float AeroMouseGain { get; set; } = 0.0045f;
    [Export] public float AeroRateGain { get; set; } = 8.0f;
    public bool ChasesAttitude => IsLocallyPiloted && !FreeLook;
    public float PedalInput => _pedalIn;
    public float YawRate => (float)AngularVelocity.Y;

    /// <summary>
    /// Shared by every helicopter; a settings change clears s_settingsRead so the next read
    /// refreshes.
    /// </summary>
    static bool s_settingsRead, s_settingsHooked, s_invertPitch;

    /// <summary>
    /// The change handler is added only once per process; the invert setting is reread on every
    /// call.
    /// </summary>
    static void ReadFlightSettings()
    {
        if (!s_settingsRead)
        {
            s_settingsRead = true;
            if (!s_settingsHooked)
            {
                s_settingsHooked = true;
                App.GameSettings.OnSettingsChanged += () => s_settingsRead = false;
            }
        }
        s_invertPitch = App.GameSettings.HeliInvertPitch;
    }

    /// When the helm changes hands the inputs reset; a local pilot starts from the current rates.
    void UpdateHandover(Basis b)
    {
        bool onController = IsLocallyPiloted;
        // Runs only when local control starts or ends.
        if (onController == _controlled) return;
        _controlled = onController;
        _mousePitch = _mouseRoll = 0;
        _pedalIn = 0;
        _leverHeld = 0;
        if (onController)
        {
            Vector3 local = b.Transposed() * AngularVelocity;
            _pitchRate = (float)local.X;
            // Roll is stored with its sign flipped from body Z, matching FlightAttitude's
            // −_rollRate − w.Z.
            _rollRate = (float)-local.Z;
        }
        else _pitchRate = _rollRate = 0;
    }
    bool _controlled;
    float _mousePitch, _mouseRoll;
    float _pedalIn;       // eased towards the pedal state
    float _leverHeld;

    void AccumulateCyclic(Vector2 relative)
    {
        if (!s_settingsRead) ReadFlightSettings();
        float gain = AeroMouseGain * App.GameSettings.MouseSensitivity;
        // Motion is stored as an angle: mouse pixels times gain and sensitivity, flipped when
        // pitch is inverted.
        _mousePitch += (float)(relative.Y * gain * (s_invertPitch ? -1.0 : 1.0));
        _mouseRoll += (float)(relative.X * gain);
    }

    void ReadFlightInput(float dt, bool live)
    {
        float pitchRate = Mathf.DegToRad(Profile.AeroPitchRateDegrees);
        float rollRate = Mathf.DegToRad(Profile.AeroRollRateDegrees);
        // Without live input the stored mouse motion is thrown away.
        if (!live) _mousePitch = _mouseRoll = 0;
        // The stored angle over dt gives a rate capped at the limit: 0.01 rad stored over 0.02 s
        // gives 0.5 rad/s.
        float rawPitch = Mathf.Clamp(_mousePitch / dt, -pitchRate, pitchRate);
        float rawRoll = Mathf.Clamp(_mouseRoll / dt, -rollRate, rollRate);
        // What the cap held back carries over, but at most a tenth of a second's worth of the
        // limit.
        _mousePitch = Mathf.Clamp(_mousePitch - rawPitch * dt, -pitchRate * 0.1f, pitchRate * 0.1f);
        _mouseRoll = Mathf.Clamp(_mouseRoll - rawRoll * dt, -rollRate * 0.1f, rollRate * 0.1f);
        if (live && !FreeLook)
        {
            if (!s_settingsRead) ReadFlightSettings();
            Vector2 stick = VehicleInput.FlightStick;
            // Stick deflection adds to the mouse rate within the same limit.
            rawPitch = Mathf.Clamp(rawPitch + VehicleInput.StickRate((float)stick.Y) * pitchRate * (s_invertPitch ? -1 : 1), -pitchRate, pitchRate);
            rawRoll = Mathf.Clamp(rawRoll + VehicleInput.StickRate((float)stick.X) * rollRate, -rollRate, rollRate);
        }
        // Exponential easing with a 50 ms time constant; at dt 1/60 each step covers about 28% of
        // the gap.
        float rate = 1 - Mathf.Exp(-dt / 0.05f);
        _pitchRate = Mathf.Lerp(_pitchRate, rawPitch, rate);
        _rollRate = Mathf.Lerp(_rollRate, rawRoll, rate);
        // Inputs are the eased rates as a fraction of the limit; pitch is negated.
        _pitchIn = Mathf.Clamp(-_pitchRate / pitchRate, -1, 1);
        _rollIn = Mathf.Clamp(_rollRate / rollRate, -1, 1);
        float pedal = live ? Input.GetAxis(Interned.Name("move_left"), Interned.Name("move_right")) : 0;
        // The pedal eases at 4 units per second toward the key axis.
        _pedalIn = Mathf.MoveToward(_pedalIn, pedal, 4 * dt);
        bool up = live && (Input.IsActionPressed(Interned.Name("move_forward")) || Input.IsActionPressed(Interned.Name("jump")));
        bool down = live && (Input.IsActionPressed(Interned.Name("move_back")) || Input.IsActionPressed(Interned.Name("crouch")));
        // Keys give −1, 0 or 1.
        _collectiveIn = (up ? 1 : 0) - (down ? 1 : 0);
        _collectivePad = live ? VehicleInput.PadTriggers : 0;
    }

    /// The bot's helm: rates, pedal and a collective target, eased the same way as the player's.
    void ReadBotFlightInput(float dt, IVehicleControlSource ai)
    {
        float pitchRate = Mathf.DegToRad(Profile.AeroPitchRateDegrees);
        float rollRate = Mathf.DegToRad(Profile.AeroRollRateDegrees);
        _mousePitch = _mouseRoll = 0;
        // The bot gives rates as fractions of the limit, so they are scaled up before the same
        // easing.
        float rawPitch = Mathf.Clamp(ai.PitchRate, -1, 1) * pitchRate;
        float rawRoll = Mathf.Clamp(ai.RollRate, -1, 1) * rollRate;
        float rate = 1 - Mathf.Exp(-dt / 0.05f);
        _pitchRate = Mathf.Lerp(_pitchRate, rawPitch, rate);
        _rollRate = Mathf.Lerp(_rollRate, rawRoll, rate);
        _pitchIn = Mathf.Clamp(-_pitchRate / pitchRate, -1, 1);
        _rollIn = Mathf.Clamp(_rollRate / rollRate, -1, 1);

        float targetPedal = Mathf.Clamp(ai.YawRate, -1, 1);
        _pedalIn = Mathf.MoveToward(_pedalIn, targetPedal, 4 * dt);
        float want = Mathf.Clamp(ai.Collective, 0, 1);
        float err = want - Collective;
        _collectiveIn = 0;
        // The bot drives the lever through the pad channel at five times its error, with a 0.004
        // dead band: an error of 0.1 gives 0.5.
        _collectivePad = Mathf.Abs(err) > 0.004f ? Mathf.Clamp(err * 5, -1, 1) : 0;
    }

    /// <summary>Per-tick step of the lever: the keys at their held rate plus the pad.</summary>
    public static float LeverStep(float keys, float pad, float held)
        => Mathf.Clamp(keys * LeverRate(held) + pad, -1, 1);

    /// The rate the keyboard lever answers with after an unbroken hold: fine at first, full
    /// after 1.6 s. The hold resets when the key lets go, so each press starts fine.
    public static float LeverRate(float held) => Mathf.Lerp(0.12f, 1, Mathf.SmoothStep(0, 1.6f, held));

    /// The attitude torques per unit inertia. Pitch and roll chase the commanded rates; pitch
    /// also flaps back with forward speed and kicks through transition. Yaw holds the pedal
    /// rate, weathervanes into the airflow at speed, and answers collective changes with torque.
    Vector3 FlightAttitude(Vector3 w, Vector3 local, float airborne, float rpm2)
    {
        // Forward airspeed in body axes; negative when moving tail first.
        float nose = (float)-local.Z;
        // Pitch and roll torque in proportion to the gap between commanded and actual body rate.
        float pitchError = (float)(AeroRateGain * (_pitchRate - w.X));
        float rollError = (float)(AeroRateGain * (-_rollRate - w.Z));
        float planar = (float)new Vector2(local.X, local.Z).Length();
        // Flap-back pitches against forward speed, clamped from −30 to 90 m/s.
        float pitch = pitchError + Profile.FlapBack * Mathf.Clamp(nose, -30f, 90f) * rpm2 * airborne;
        // A bump that rises from 5 to 8 m/s and fades out from 10 to 14 m/s.
        float transition = Mathf.SmoothStep(5.0f, 8.0f, planar) * (1.0f - Mathf.SmoothStep(10.0f, 14.0f, planar));
        pitch += Profile.TransitionKick * transition * rpm2 * airborne * Mathf.Sign(nose);
        float pedalDemand = -_pedalIn * Mathf.DegToRad(MaxYawRateDegrees);
        float drift = (float)new Vector2(local.X, local.Z).Length();
        // Above 3 m/s of drift the nose turns toward the airflow, its angle clamped to ±0.6 rad
        // and faded in from 10 to 40 m/s, times 1.2.
        float weathervane = -Mathf.Clamp((float)(drift > 3 ? Mathf.Atan2(local.X, -local.Z) : 0), -0.6f, 0.6f) * Mathf.SmoothStep(10, 40, drift) * 1.2f;
        // Yaw chases the pedal rate plus weathervane with gain 20 centred, easing to 6 at full
        // pedal.
        float yaw = (float)(Mathf.Lerp(YawHoldGain, 6, Mathf.Abs(_pedalIn)) * (pedalDemand + weathervane - w.Y));
        // Collective above or below hover adds yaw torque in proportion to how far the pedals are
        // pushed.
        yaw -= Profile.TorqueYaw * TorqueShare(_pedalIn) * (Collective - HoverCollective) * rpm2 * airborne;
        return new Vector3(pitch, yaw, rollError);
    }

    /// The collective that would hold the weight with the thrust now available.
    public float HoverCollective { get; private set; } = 0.5f;

    /// Moves the collective lever: down when unpiloted or idling on the ground, towards an
    /// autorotation setting when unpowered in the air, and by the lever input otherwise.
    void StepCollective(float dt, bool grounded, float thrustAvailable)
    {
        float gravity = (float)ProjectSettings.GetSetting("physics/3d/default_gravity", 9.8f);
        // Hover collective is weight over available thrust: 1100 kg at 9.8 m/s² against 21 560 N
        // gives 0.5. With 1 N or less available it is 1.
        float hover = (float)(thrustAvailable > 1 ? Mass * gravity / thrustAvailable : 1);
        HoverCollective = Mathf.MoveToward(HoverCollective, Mathf.Clamp(hover, 0.05f, 1), 0.8f * dt);
        // The lever only answers while the engine runs above 0.8 of full speed.
        bool apply = Engine == EngineState.Running && Rpm > 0.8f;
        bool keyed = _collectiveIn != 0 || _collectivePad != 0;
        // Hold time grows only while a key is held and resets on release, so each press starts
        // fine.
        _leverHeld = _collectiveIn != 0 ? _leverHeld + dt : 0;
        float input = _collectiveIn != 0 ? _collectiveIn : _collectivePad;
        float slew = CollectiveSlew * (1f + 1.2f * Boost);
        // Unpiloted, or idling on the ground with no input, the lever goes down.
        if (Pilot == null || (!apply && grounded && !keyed))
        {
            Collective = Mathf.MoveToward(Collective, 0.0f, slew * dt);
            return;
        }
        if (!apply && !grounded)
        {
            // Unpowered in the air: up sends it to 0.95, down to 0, and no input to 0.45 + (Rpm −
            // 1)·4 clamped to 0.05–0.85; Rpm 1.05 gives 0.65.
            float fall = input > 0 ? 0.95f : input < 0 ? 0 : Mathf.Clamp(0.45f + (Rpm - 1.0f) * 4.0f, 0.05f, 0.85f);
            Collective = Mathf.MoveToward(Collective, fall, slew * dt);
            return;
        }
        // Otherwise the lever moves only on input and holds its place when released.
        if (keyed)
        {
            Collective = Mathf.Clamp(Collective + LeverStep(_collectiveIn, _collectivePad, _leverHeld) * slew * dt, 0, 1);
        }
    }
}
