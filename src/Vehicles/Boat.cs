using System;
using Godot;
using Zalteno.Core.World;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// A boat that is water.
///
/// Underneath it is the <see cref="BoatHull"/>: the model's own lines, conformed to
/// the water and asked how much of it lies under the surface. The pressure, the
/// wetted area that skin drag needs, the moment at the centre of that area - all
/// of it falls out of one measurement, and it falls out of the same waterline the
/// fenders are hung from.
/// </summary>
public sealed partial class Boat : Vehicle
{
    // State flags.
    public const int FlagEngineOn = 1 << 0;
    public const int FlagRunningLights = 1 << 1;
    public const int FlagSearchLight = 1 << 2;
    public const int FlagBoost = 1 << 3;
    public const int FlagStarting = 1 << 4;

    public const int FlagVentilating = 1 << 5;
    public const int FlagAnchored = 1 << 6;

    // Control bytes share the one state int with the flags, the way car throttle
    // and speed travel together (0-255 about a 128 centre).
    private const int SteerShift = 8;
    private const int LeverShift = 16;


    /// <remarks>
    /// Cosmetic FX on the bow-wave children. Not replicated, not simulation state.
    /// </remarks>
    private WaterSpray? _bowSprayL, _bowSprayR;

    private BoatHull? _hull;
    private float _draft, _restWetted;
    private BoatHull.Coefficients _water;
    private BoatHull.Load _load;
    private float _humpForce;
    private float _lever, _leverTarget, _steerInput, _motorYaw;
    private bool _engineOn;
    private float _startTimer, _rpm;
    private LightMode _lights = LightMode.Off;

    // ------------------------------------------------------------------- impact
    // How long it has been nearly still with the engine off and no way on.
    // Only ticks while the world can leave this boat asleep - grounded boats are
    // not driven.
    private float _restTimer;

    // One key per crash, including the side-swipe extras, the car's rule.
    private ulong _lastCrashMs;
    private Vector3 _lastVelocity;
    private int _lastContacts;
    private float _traceIn;

    /// <summary>
    /// The last fixed tick's measured immersion (m): how deep the keel sits below
    /// the water surface, positive when it is in the water. The naval code limit
    /// is <see cref="BoatPhysics.SlopeClearance"/>.
    /// </summary>
    private float _immersion;

    /// <summary>
    /// The last fixed tick's resolved gross thrust (kgf) across all jets. Trim is
    /// meted against this: the squat one feels in a long
    /// acceleration despite the squat curve. Mirrored to the views.
    /// </summary>
    private float _thrust;

    // ------------------------------------------------------------------- anchor
    // The legacy Anchor.gd logic, ported: simulation RPCs, the
    // authority is the simulating owner's process (RigidBody3D-body auth rule).
    // Fixed-tick state on the boat node.
    private const float AnchorMaxDepth = 25f;
    private const float AnchorDropSpeed = 2f;

    /// <summary>The legacy Hooke line's stiffness and damping, per kilo of hull.</summary>
    private const float AnchorStiffness = 1.5f, AnchorDamping = 1.5f;

    /// <summary>
    /// How long a drag must hold the cable steady before the wander settles about
    /// the dropped point instead of chasing it. A real anchor walks round as the
    /// boat slides; one whose line stays the same length has hooked something. The
    /// legacy script waited for the boat to slow down, which it never had to on
    /// magnetic mud - the hook bit and the cable went taut at once.
    /// </summary>
    private const float AnchorHold = 0.45f;

    private bool _anchored;
    private bool _wasSimulating;

    /// <summary>Where the rode is fast (simulation).</summary>
    private Vector3 _anchorAt;

    // ------------------------------------------------------------- visual state
    // Owned by the view; the fixed tick never reads these.
    // _rode exists only once the anchor has been out.
    private MeshInstance3D? _rode;
    private Node3D? _wheel, _lever3D;
    private SpotLight3D? _searchLamp;

    private CarAudio? _audio;
    private Vector3 _bob, _bobTilt;
    private float _depthIn;
    private float _slamWait, _slamLast; // the slam that woke, replayed with the measured DV
    // The body's last FixedUpdate xform, for the replayed-slam probe: a client never
    // advances the hull's auxiliary state, so it reconstructs the slam from the body's
    // observed motion instead.
    private Transform3D _probeFrom;          // body xform probe state
    private bool _probeHasFrom;
    private float _probeClock;
    private Vector2 _waterlineCentre; // x,z centre of the hull at the waterline
    // ------------------------------------------------------- the wash it lays out
    // The hull at the water it lays down, rather than an
    // invisible mask the wash is supposed to stand behind. The shader just stops
    // being transparent through it. There is no second measurement of where the
    // water is.
    private static Shader? _waterCapShader;
    // Unshaded and invisible, and cull_disabled on purpose: the pixel only wins the
    // depth test, whatever winding it was laid down with.
    private const string WaterCapShader =
        "shader_type spatial;\n" +
        "render_mode unshaded, cull_disabled, depth_draw_always, shadows_disabled, fog_disabled;\n" +
        "void fragment() {\n" +
        "\tALBEDO = vec3(0.0);\n" +
        "\tALPHA = 0.0;\n" +
        "}\n";

    private WaterHullMask.Hull? _dryHull;

    // The lever the engines are driven from. Full ahead is less than the full pull:
    // a jet's push falls off with speed, so the top of the lever would be an empty
    // first notch, and a boat that never gets more handling from the wrist than the
    // notch below it (boats.json `fullAheadLever`).
    internal const float FullAheadLever = 0.95f;

    /// <summary>
    /// How far from centre would put the steering wheel's rim at full rudder: the
    /// rudder's deflection over the wheel's radius, on the geometry and with the
    /// per-class reduction gear (STEERING /2), nothing guessed and nothing pushed to
    /// its stop to make the travel come out pretty (boats.json wheelTravelDegrees).
    /// </summary>
    public const float MaxSteeringWheelDegrees = 85f;

    // --------------------------------------------------------------- rolling out
    /// <summary>
    /// The seat the gunner manned the ring gun from. One definition,
    /// not two: the boat's own seat table and the gun's doors must find the same seat.
    /// </summary>
    public const string RingGunSeat = "Seat_RingGun";

    /// <summary>
    /// The ring gun mounted on Gadda's foredeck, rolled out for this boat instance.
    /// Null on every other class, and while the model carries no
    /// gun at all.
    /// </summary>
    private RingGun? _ringGun;

    /// <summary>How many hanging fenders the loaded model carries (stern-line spacing).</summary>
    internal int HangingFenderCount => _fenders.Count;

    /// <summary>One hanging fender's current pitch and roll response, radians.</summary>
    internal (float pitch, float roll) HangingFenderAnglesAt(int index)
        => (_fenders[index].Pitch, _fenders[index].Roll);

    // ----------------------------------------------------------------- the grid
    // A regular sample of the hull over its footprint, each cell carrying the
    // water's own height from the sampler.
    private const int GridAcross = 3, GridAlong = 8;

    /// <summary>Poses the fenders once with the model at the body's transform (tests).</summary>
    internal void StepFendersForTest(float dt)
    {
        // The model is snapped to the body's pose first, so the fenders are posed from where the
        // body actually is.
        Model.GlobalTransform = GlobalTransform;
        PoseFenders(dt);
    }

    /// <summary>The seat table for this boat's class; anything unknown sits as the Lom 8.</summary>
    protected override System.Collections.Generic.IReadOnlyList<SeatSpec> SeatLayout => Record.SpecId switch
    {
        "gadda16" => Gadda16Layout,
        "skarv7" => Skarv7Layout,
        _ => Lom8Layout,
    };

    /// <summary>Far enough out to clear the hull's side from the seat's own station.</summary>
    public override float ExitReach(Seat seat)
        => (float)Mathf.Max(base.ExitReach(seat),
            Profile.ImpactSize.X * 0.5 + 0.6f - Mathf.Abs(seat.Local.Origin.X));

    /// <summary>
    /// The trace period (s) asked for on the command line: 0.5 for a bare
    /// <c>--boat-trace</c>, the given period (at least 0.02) for <c>--boat-trace=N</c>,
    /// and 0 when no trace is asked for.
    /// </summary>
    private static float TraceInterval()
    {
        foreach (string arg in OS.GetCmdlineUserArgs())
        {
            // The first matching argument wins. A period that parses below 0.02 is raised to 0.02.
            if (arg == "--boat-trace") return 0.5f;
            if (arg.StartsWith("--boat-trace=", StringComparison.Ordinal))
                return Mathf.Max(arg["--boat-trace=".Length..].ToFloat(), 0.02f);
        }
        return 0f;
    }

    /// <summary>How many slams this boat has thrown (tests and the trace export).</summary>
    public int SlamsThrown { get; private set; }

    private void ThrowSlamSpray(in BoatHull.Load load, float dt, Vector3 velocity)
    {
        // The crossing is a line; the spray sits at its middle.
        if (!HullSlam.Triggers(load.SlamSpeed, ref _slamWait, ref _slamLast, dt)) return;
        SlamsThrown++;
        // The count goes up before the headless and tree checks, so headless runs and tests still
        // see every slam.
        if (DisplayServer.GetName() == "headless" || !IsInsideTree()) return;
        int grade = HullSlam.Grade(load.SlamSpeed);
        WaterSplashFX.Spawn(load.SlamPoint, HullSlam.ScaleOf(grade),
            HullSlam.SprayVelocity(load.SlamSpeed, velocity), GetTree().Root);

        // A slam is a heave upward under the hull - its chop
        // belongs on the surface shared with the bow wave and the wash, not on the
        // boat as a body.
        var sampler = WaterSystem.Instance;
        if (sampler != null)
        {
            // The water's displacement is scaled from the slam speed, the hull's mass and the rest
            // waterline's half-width.
            var disp = WaterDisplacement.ForImpact(load.SlamSpeed, (float)Mass, (float)_waterlineHalf.X);
            sampler.RegisterSplash(load.SlamPoint, disp);
        }
    }

    /// <summary>One tick behind, gated so sub-tick frames re-sample the held pose
    /// instead of inventing motion.</summary>
    private void ProbeReplayedSlam(float dt)
    {
        if (_hull == null || !IsInsideTree()) return;
        _probeClock += dt;
        // Poses are taken at least 0.05 s apart. Calls in between only add to the clock, and the
        // very first call always falls through to seed the pose.
        if (_probeHasFrom && _probeClock < 0.05f) return;
        var to = GlobalTransform;
        float span = _probeClock;
        _probeClock = 0;
        var from = _probeFrom;
        _probeFrom = to;
        bool had = _probeHasFrom;
        _probeHasFrom = true;
        // The first pose only seeds _probeFrom, because velocity needs two poses.
        if (!had) return;

        // span is at least 0.05 s here, since the first call returned above. The division
        // therefore never sees zero.
        Vector3 vel = (to.Origin - from.Origin) / span;
        Vector3 spin = HullSlam.SpinBetween(from.Basis.GetRotationQuaternion(),
                                            to.Basis.GetRotationQuaternion(), span);
        // Close-only: the replayed slam follows the camera.
        var camera = GetViewport()?.GetCamera3D();
        // With no camera the distance reads 0, so the boat counts as close.
        float close = camera == null ? 0f : (float)camera.GlobalPosition.DistanceTo(to.Origin);
        if (!HullSlam.WorthProbing((float)vel.Length(), (float)spin.Length(), close) || !SampleDepths(to))
        {
            // A skipped probe still counts the slam wait down by the elapsed span, floored at
            // zero, so a held-off slam keeps timing out.
            _slamWait = Mathf.Max(0f, _slamWait - span);
            return;
        }

        var load = HullSlam.Replay(_hull, in _water, _restWetted, (float)Mass,
                                    from, to, span, CenterOfMass, _depths!,
                                    WaterFlowAt(to.Origin), out var point);
        ThrowSlamSpray(in load, span, point);
    }

    /// <summary>One pose's per-vertex water depths, replaying the base sweep the
    /// vertex-grid queries would give; dry stations read negative.</summary>
    private bool SampleDepths(in Transform3D xf)
    {
        if (_hull == null) return false;
        // Cells once, then a gather.
        bool any = false;
        // Each of the 24 grid cells is sampled once per pose, and each vertex then gathers from
        // its four cells. This avoids sampling the water per vertex.
        for (int i = 0; i < _grid!.Length; i++)
            _gridWet[i] = SurfaceAt(xf * _grid[i], out _gridSurface![i]);
        for (int i = 0; i < _hull.Vertices.Length; i++)
        {
            var (g00, g01, g10, g11, fx, fz) = _vertexGrid![i];
            // When all four surrounding cells are dry, the vertex reads -1 and no blend is made.
            if (!_gridWet[g00] && !_gridWet[g01] && !_gridWet[g10] && !_gridWet[g11]) { _depths[i] = -1; continue; }
            // a dry cell reads far below, so it pulls the blend down rather than up
            float h00 = _gridWet[g00] ? _gridSurface![g00] : -10000f, h01 = _gridWet[g01] ? _gridSurface![g01] : -10000f;
            float h10 = _gridWet[g10] ? _gridSurface![g10] : -10000f, h11 = _gridWet[g11] ? _gridSurface![g11] : -10000f;
            float surface = Mathf.Lerp(Mathf.Lerp(h00, h01, fx), Mathf.Lerp(h10, h11, fx), fz);
            float y = (float)(xf * _hull.Vertices[i]).Y;
            // Depths are floored at -1 m, so "dry" has one bounded value however high a vertex
            // sits.
            _depths[i] = Mathf.Max(surface - y, -1f);
            any |= _depths[i] > 0;
        }
        return any;
    }

    public float ForwardSpeed { get; private set; }

    /// <summary>
    /// The wire's lever channel: the lever itself when simulating, else the signed
    /// byte mirrored in the state flags.
    /// </summary>
    public float Lever =>
        IsSimulating ? _lever : ((StateFlags >> LeverShift) & 0xFF) switch { 0 => 0, int b => (b - 128) / 127f };

    // ----------------------------------------------------- mirrored for the views

    /// <summary>The wire's steer channel: the rudder's share of its travel, from
    /// the applied yaw while simulating (one smoothing, here), else the stick
    /// share.</summary>
    public float SteerFraction =>
        IsSimulating
            ? _motorYaw / Mathf.DegToRad(Profile.MaxSteerDegrees)
            : ((StateFlags >> SteerShift) & 0xFF) switch { 0 => 0, int b => (b - 128) / 127f };

    public float EngineRpm => Rpm * Profile.MaxRpm;

    /// <summary>
    /// When both light flags are set, the search light outranks the running lights.
    /// </summary>
    public LightMode Lights => (StateFlags & FlagSearchLight) != 0 ? LightMode.Search
        : (StateFlags & FlagRunningLights) != 0 ? LightMode.Running : LightMode.Off;

    public bool Ventilating => (StateFlags & FlagVentilating) != 0;
    public bool Starting => (StateFlags & FlagStarting) != 0;

    // Simulation-owned on the host; the record's view while only mirroring,
    // the Dust/Hud idiom.
    public bool Anchored => IsSimulating ? _anchored : Record.Anchored;

    /// <summary>The steering wheel node, for the views' pose tick.</summary>
    public Node3D? SteeringWheelNode => _wheel;

    /// <summary>
    /// The hull's immersion (m): depth of the keel below the water surface, 0
    /// above it. Ground round the boat raises it naturally - the hull catches
    /// where it meets land inside the KCC bottom frame instead of tunnelling -
    /// no ride-height line that would cut the sea away.
    /// </summary>
    public float Immersion => _immersion;

    /// <summary>
    /// Resolved gross thrust (kgf) across all jets, mirrored for the trim cue.
    /// The cue meters squat soaped by the equilibrium
    /// (thrust) change rate, so the squat one feels in a long acceleration is
    /// surfaced even though the squat curve forgives it.
    /// </summary>
    public float Thrust => _thrust;

    // -------------------------------------------------------- the vehicle face

    public override string SkillId => "seamanship";
    public override bool EngineOn => IsSimulating ? _engineOn : (StateFlags & FlagEngineOn) != 0;
    public override bool CameraChases => IsLocallyPiloted;
    public override bool ChaseAllowsOrbit => true;
    // The model's own tuning numbers (boats.json), for when more than one class
    // has a camera to frame it.
    public override float CameraDistance => Profile.CameraDistance;
    public override float CameraHeight => Profile.CameraHeight;
    // Levers carry signed bytes (the gearbox idiom): the forward
    // lever and reverse are opposite wrist motions, so the meters split on sign.
    public override float ThrottleMeter => Mathf.Max(Lever, 0f);
    public override float BrakeMeter => Mathf.Max(-Lever, 0f);
    public override float RequestedTurn => -_steerInput;
    public override float NormalizedTurnRate => Mathf.Clamp(SteerFraction, -1f, 1f);
    public override float PitchDemand => Lever;
    public override float RollDemand => -_steerInput;
    public override bool BoostActive => (StateFlags & FlagBoost) != 0;

    protected override (Vector3 Centre, Vector3 Size)? ImpactBox => (Profile.ImpactCentre, Profile.ImpactSize);

    // --------------------------------------------------------------- the hull
    // A boat in the water floats because it is in the water (BoatHull): the
    // profile's ride height is gone with BoatHydro, which is what put the keel up
    // through the surface.
    protected override bool FloatsItself => true;

    protected override Vector3 AirIntake => Profile.AirIntake;
    protected override Color HullColour => Profile.HullColour;
    protected override bool Scorches => false;
    protected override float WreckReach => 3.2f;

    // A holed boat sinking in deep water lies flat and keeps going, spray and
    // smoke included; only ground close enough that the boat could be
    // resting on it stops the dressing.
    protected override bool DressesWreck
    {
        get
        {
            var p = GlobalPosition;
            var wr = WorldRuntime.Current;
            // With no world runtime, the wreck is always dressed. Otherwise it is dressed only
            // when the ground under the origin lies no more than 0.3 m below zero.
            return wr == null || wr.HeightAt((float)p.X, (float)p.Z) > -0.3f;
        }
    }

    public override void _Ready()
    {
        // Before the body exists - the dashboard reads it the same tick the
        // piloted snapshot lands - and before DisplayServer can tell us otherwise.
        // This was retired and half of GvBoat came back with the
        // stemmed hull.
        Profile = BoatProfile.For(Record.SpecId);

        // God Valley's boats.json, which is what the ported parameters were retuned
        // for. The lateral areas belong to the old yaw model
        // and are overridden by the stemmed hull's measured restoring moment below.
        Mass = Profile.Mass;
        // Driving keeps the profile's centre (boats.json).
        CenterOfMassMode = CenterOfMassModeEnum.Custom;
        CenterOfMass = Profile.CentreOfMass;
        Inertia = Profile.Inertia;

        LinearDampMode = DampMode.Replace;
        AngularDampMode = DampMode.Replace;
        // Body damping, reinstated: 5 % per second about the
        // centre of mass, two orders under the ceiling, and the
        // cheap settling for coast-down and slow-motion turns.
        LinearDamp = 0;
        // Replace mode with LinearDamp 0 means no linear damping at all. Only the 0.05 angular
        // damping acts.
        AngularDamp = 0.05f;

        ContactMonitor = true;
        // Contact monitoring is on, with up to six contacts reported per tick.
        MaxContactsReported = 6;
        PhysicsMaterialOverride = new PhysicsMaterial { Friction = 0.3f };

        SeatPelvisOffset = Profile.SeatPelvisOffset;

        // The hull's measured water-force coefficients -
        // the Froude and slope caps live in the hull now, where they act on its
        // mid-step state
        _water = new BoatHull.Coefficients(
            Profile.PressureLinear, Profile.PressureCross, Profile.Suction,
            Profile.SuctionFadeSpeed, Profile.SkinFriction, Profile.SlowDamping);

        base._Ready(); // Model, day one starter lights.

        // BuildWaterCap, which BuildHydro calls, converts into this rest frame, so it must be
        // captured first.
        _modelRest = Drawn.Local;
        // The model's own instances: the archive is the
        // source of truth, live scene nodes are never walked for moving parts.
        // Null where the model has no part of that name - the boat runs, and the
        // missing part stays missing.

        BuildHydro();

        // The model's own prop node is what gets driven, about the model's own axis
        // (boats.json); the prop pivot is derived from it here, the one
        // place both are in the boat's flat _Ready frame.
        foreach (var m in _motors)
        {
            m.Node = Part($"{Profile.MotorNode}_{m.Name}");
            m.Prop = Part($"Prop_{m.Name}");
            if (m.Node != null)
            {
                m.Rest = m.Node.Basis;
                m.Pivot = RelativeTransform(m.Node, this).Origin;
            }
            else
            {
                // A model without the node falls back to fixed stations either
                // side of the centreline.
                m.Pivot = new Vector3(m.Name == "L" ? -0.5f : 0.5f, 0.92f, 3.86f);
            }
            if (m.Prop != null)
            {
                m.PropRest = m.Prop.Basis;
                // Where the propeller sits relative to the pivot.
                m.PropOffset = RelativeTransform(m.Prop, this).Origin - m.Pivot;
            }
            else
            {
                m.PropOffset = new Vector3(0, -1.02f, 0.62f); // prop station
            }
            // The intake sits just above the hull's own keel line:
            // a jet drinks at the surface, so a boat running its model's ride height
            // keeps its jet in the water whatever the hull's own measured keel reads.
            float keelY = _hull?.Keel ?? 0;
            m.IntakeLocal = new Vector3(
                m.Pivot.X * Profile.JetIntakeLateralFactor,
                keelY + Profile.JetIntakeHeight,
                m.Pivot.Z - Profile.JetIntakeForward);
        }

        _wheel = Part("SteeringWheel");
        _wheelRest = _wheel?.Basis ?? Basis.Identity;
        _lever3D = Part("Throttle");
        _leverRest = _lever3D?.Basis ?? Basis.Identity;

        FindFenders();
        FindRingGun();

        // Headless runs skip lights, spray, rode and audio, so those fields stay null there.
        if (!Zalteno.Core.App.LaunchOptions.Headless)
        {
            BuildLights();
            BuildSpray();
            BuildRode();
            _audio = new CarAudio
            {
                Name = "MotorAudio",
                // About the engine room: amidship low, where the diesels are.
                Position = new Vector3(0, 1.2f, Length * 0.48f),
                RedlineRpm = Profile.MaxRpm,
                UnitSize = Profile.AudioUnitSize, // size matters, the car default is 10
            };
            AddChild(_audio);
        }

        // The record is applied only after every part and light it might switch exists.
        ApplyRecord();
    }

    /// <summary>Where the model puts this part: the editor's
    /// named-node scan. Null where the model has no part of
    /// that name - the boat runs and the missing part stays missing, allocating nothing.</summary>
    private Node3D? Part(string name) => Model.FindChild(name, true, false) as Node3D;

    /// <summary>
    /// Without a hull the length and beam fall back to 8.4 m and 2.5 m.
    /// </summary>
    private float Length => (float)(_hull?.Footprint.Y ?? 8.4);
    private float Beam => (float)(_hull?.Footprint.X ?? 2.5);

    /// <summary>
    /// Use the model's own hull geometry for collision, one convex shape per
    /// hull. Falls back to a box when neither the profile nor
    /// the model has any.
    /// </summary>
    protected override void BuildShapes()
    {
        var hulls = Profile.Hulls;
        if (hulls != null && hulls.Length > 0)
        {
            // The model's bundled hulls vanish only after the collision
            // shapes exist to replace them.
            StripModelHulls(Model);
            // There is one convex shape per profile hull, named Hull0, Hull1 and so on.
            for (int i = 0; i < hulls.Length; i++)
            {
                AddChild(new CollisionShape3D
                {
                    Name = $"Hull{i}",
                    Shape = new ConvexPolygonShape3D { Points = hulls[i] },
                });
            }
            return;
        }

        // The bundled hulls: when the model carries its own
        // Hull_*-named convex shells and the profile gave none, they ARE the
        // collision fit - one convex each.
        if (BuildHullsFromModel())
            return;

        // Fallback.
        AddShape(new BoxShape3D { Size = new Vector3(2.4f, 1.1f, 8.0f) },
            new Transform3D(Basis.Identity, new Vector3(0, 0.55f, -0.2f)));
    }

    private static void StripModelHulls(Node node)
    {
        // The loop walks backwards because removing a child shifts the indices after it. A removed
        // Hull_ mesh is not recursed into, so its subtree goes with it.
        for (int i = node.GetChildCount() - 1; i >= 0; i--)
        {
            var child = node.GetChild(i);
            if (child is MeshInstance3D && child.Name.ToString().StartsWith("Hull_", StringComparison.Ordinal))
            {
                // The child is removed before QueueFree so it leaves the tree now, not at the end
                // of the frame.
                node.RemoveChild(child);
                child.QueueFree();
            }
            else
            {
                StripModelHulls(child);
            }
        }
    }

    public override void _EnterTree()
    {
        base._EnterTree();
        // _EnterTree runs before _Ready, so on first entry _dryHull is still null and
        // BuildWaterCap registers it. This path only re-registers a boat that leaves and re-enters
        // the tree.
        if (_dryHull != null) WaterHullMask.Register(_dryHull);
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        if (_dryHull != null) WaterHullMask.Unregister(_dryHull);
    }

    /// <summary>
    /// From the measurement to everything downstream of it: the
    /// draft the hull floats at, the waterline, the sample grid and the wash's cap.
    /// </summary>
    private void BuildHydro()
    {
        // One mesh, converted from RasterVolume exactly.
        if (Model.FindChild("Hydro_Hull", true, false) is MeshInstance3D hull && hull.Mesh != null)
        {
            _hull = BoatHull.FromMesh(hull.Mesh, RelativeTransform(hull, this));
            // The measuring mesh is removed once the hull has been built from it, so it is never
            // drawn.
            hull.GetParent().RemoveChild(hull);
            hull.QueueFree();
        }

        if (_hull == null)
        {
            // Returning here leaves _hull null, and every later hull step checks for that.
            GD.PrintErr($"[boat] {Record.SpecId}: the model has no Hydro_Hull; it cannot float.");
            return;
        }

        _depths = new float[_hull.Vertices.Length];
        _gunwale = SheerLine(_hull);
        BuildGrid();
        // The draft and the waterline are MEASURED once, on the static hull,
        // never queried by the fixed tick.
        _draft = _hull.DraftFor((float)Mass);
        MeasureWaterline();

        FindStemHead();
        BuildWaterCap();

        _restWetted = _hull.WettedAt(_draft);
        GD.Print($"[boat] {Record.SpecId}: {_hull.Panels.Length} hull panels, " +
                 $"{_hull.Footprint.X:0.00} x {_hull.Footprint.Y:0.00} m, floats at " +
                 $"{_draft:0.000} m draft, {_restWetted:0.0} m2 wetted (profile says {Profile.Draft:0.000})");
    }

    /// <summary>
    /// The gunwale: the hull's sheer line, as the vertices on its open rim above
    /// the hull's middle. Lifted from the model once, in the model's own frame.
    /// </summary>
    private static int[] SheerLine(BoatHull hull)
    {
        // This is the midpoint between keel and sheer. For example, a keel at 0 and a sheer at 1.2
        // give 0.6. Rim vertices below it are discarded.
        float low = hull.Keel + (hull.Sheer - hull.Keel) * 0.5f;
        var vertices = new System.Collections.Generic.HashSet<int>();

        // The hull's own edges, and the ones that belong to exactly one panel:
        // the hull is an open shell over a hollow, so those are the rim - the
        // gunwale - and nothing in the middle of either deck turns up in it.
        // How many panels use each edge.
        var uses = new System.Collections.Generic.Dictionary<long, int>();
        void edge(int a, int b)
        {
            if (a > b) ( a, b ) = ( b, a );
            // Each edge is keyed with its smaller index in the high 32 bits, so (7,3) and (3,7)
            // share one key. For example, edge 3-7 becomes 3 << 32 | 7. The uint cast stops a sign
            // bit in b from spilling into the high half.
            long key = ( (long)a << 32 ) | (uint)b;
            uses.TryGetValue(key, out int c);
            uses[key] = c + 1;
        }
        foreach (var panel in hull.Panels)
        {
            edge(panel.A, panel.B);
            edge(panel.B, panel.C);
            edge(panel.C, panel.A);
        }
        foreach (var (key, count) in uses)
        {
            // An edge used by exactly one panel lies on the shell's open boundary, and that
            // boundary is the rim. Edges shared by two panels are interior and are dropped.
            if (count != 1) continue;
            // This unpacks the key built in edge(): the high half is the smaller vertex, the low
            // half the larger.
            vertices.Add((int)( key >> 32 ));
            vertices.Add((int)( key & 0xFFFFFFFF ));
        }

        // Keep only the rim above the middle, and nothing bundled hulls carry that
        // is not the rim at all: the flat front square and its raked edge, whose
        // vertices sit on the solid wall (GvBoat.json), closed
        // the loop in front of the points at the beam and warped the wash in the
        // bow picture.
        vertices.RemoveWhere(v => hull.Vertices[v].Y < low || hull.BowSquareAt(v));

        int[] ring = new int[vertices.Count];
        int n = 0;
        foreach (var v in vertices) ring[n++] = v;

        return ring;
    }

    private void FindStemHead()
    {
        // The head of the stem: the highest vertex at the bow's own forward end,
        // within a small tolerance of it.
        float forward = float.MaxValue;
        // The smallest Z is taken as the bow's forward end. Vertices within 5 cm of it compete for
        // the highest point.
        foreach (var v in _hull.Vertices) forward = (float)Mathf.Min(forward, v.Z);
        var head = new Vector3(0, float.MinValue, forward);
        foreach (var v in _hull.Vertices)
            if (v.Z < forward + 0.05f && v.Y > head.Y)
                head = new Vector3(0, v.Y, v.Z);
        _stemHead = head;
    }

    /// <summary>Where the hull crosses the water at rest. The draft and the
    /// waterline patch are measured once, never queried by the fixed tick.</summary>
    private void MeasureWaterline()
    {
        float wl = _hull.Keel + _draft;
        var min = new Vector2(float.MaxValue, float.MaxValue);
        var max = new Vector2(float.MinValue, float.MinValue);
        foreach (var v in _hull.Vertices)
        {
            // Vertices more than 8 cm above the rest waterline are left out of the patch.
            if (v.Y > wl + 0.08f) continue; // overhangs stay out of the patch
            min = min.Min(new Vector2(v.X, v.Z));
            max = max.Max(new Vector2(v.X, v.Z));
        }
        // A degenerate patch with no width or length leaves the centre and half-size as they were.
        if (min.X < max.X && min.Y < max.Y)
        {
            _waterlineCentre = ( min + max ) * 0.5f;
            _waterlineHalf = ( max - min ) * 0.5f;
        }
    }

    /// <summary>
    /// The wash's hull: the model's own sheer line, laid down as a mesh under the
    /// model. Its mask stops where the boat is no longer afloat - the legacy "only
    /// when pitched" rule, kept, because a sinking boat's cap would fly off with it -
    /// and it is never visible itself.
    ///
    /// The line is the strip the wash's cut marches along: forward down
    /// one side, then back down the other.
    /// </summary>
    private void BuildWaterCap()
    {
        // With fewer than four rim vertices there is no strip to build, so no cap and no dry hull
        // are made.
        if (_hull == null || _gunwale.Length < 4) return;

        var hull = _hull;

        // Each side of the rim from its forward end to its back: half of it sits
        // near x = 0, so it is split where it crosses, not by how far out its points are.
        var port = new System.Collections.Generic.List<Vector3>();
        var starboard = new System.Collections.Generic.List<Vector3>();
        foreach (int v in _gunwale)
        {
            var p = hull.Vertices[v];
            // Points within 2 mm of the centreline go into both lists, so the two sides share the
            // stem and transom points and the strip closes at each end.
            if (p.X <= 0.002f) port.Add(p);
            if (p.X >= -0.002f) starboard.Add(p);
        }
        port.Sort((a, b) => a.Z.CompareTo(b.Z));
        starboard.Sort((a, b) => a.Z.CompareTo(b.Z));
        if (port.Count < 2 || starboard.Count < 2) return;

        // ONE panel per consecutive pair along the rim, mixing both sides.
        // A strip of quads p0,s0,s1,p1 , p1,s1,s2,p2 ... makes every INTERIOR
        // point the tip of two isosceles triangles (drawn across) and lets their
        // normals cancel, which is why this mesh used to come out invisible.
        var pts = new System.Collections.Generic.List<Vector3>();
        int pi = 0, si = 0;
        // This merges the two sides in Z order, one triangle per step. Every port point and every
        // starboard point is consumed once, so the panel count is (port - 1) + (starboard - 1).
        // For example, 5 port and 4 starboard points give 7 triangles, or 21 vertices.
        while (pi < port.Count - 1 || si < starboard.Count - 1)
        {
            // Once starboard is exhausted only port can advance, and the reverse holds too. On
            // equal Z the port side moves first.
            bool advancePort = si >= starboard.Count - 1
                || ( pi < port.Count - 1 && port[pi + 1].Z <= starboard[si + 1].Z );
            if (advancePort)
            {
                pts.Add(port[pi]);
                pts.Add(port[pi + 1]);
                pts.Add(starboard[si]);
                pi++;
            }
            else
            {
                pts.Add(port[pi]);
                pts.Add(starboard[si + 1]);
                pts.Add(starboard[si]);
                si++;
            }
        }

        // The mesh is built in the model's own space and parented under the model,
        // so it rides every pitch and heave of the hull.
        var toModel = _modelRest.AffineInverse();
        var verts = new Vector3[pts.Count];
        for (int i = 0; i < pts.Count; i++)
            verts[i] = toModel * pts[i];

        // The dry hull, as the water's pipeline needs it: the
        // model's own sheer line for the transom, the boat's own measured keel for
        // the floor - and the boat's own afloatness for "is there a hull to mask",
        // which is what the legacy cap's visibility rule asked of itself.
        _dryHull = WaterHullMask.FromGunwale(Model,
            port.ConvertAll(v => toModel * v), starboard.ConvertAll(v => toModel * v),
            (float)(toModel * new Vector3(0, hull.Keel, 0)).Y, 0.05f, () => Flooded < 0.6f);
        if (_dryHull != null) WaterHullMask.Register(_dryHull);

        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = verts;
        // No NORMAL, no spelled-out UV/COLOR: the shader draws
        // nothing but depth, so vertices are all it needs.
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);

        // One shader is shared by every boat's cap. It is compiled on first use and never rebuilt.
        _waterCapShader ??= new Shader { Code = WaterCapShader };
        Model.AddChild(new MeshInstance3D
        {
            Name = "WaterCap",
            Mesh = mesh,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            GIMode = GeometryInstance3D.GIModeEnum.Disabled,
            MaterialOverride = new ShaderMaterial { Shader = _waterCapShader, RenderPriority = -1 },
        });
    }

    private void BuildGrid()
    {
        // The box starts as a zero-size point at the first vertex and grows over all of them, so
        // the hull needs at least one vertex.
        var b = new Aabb(_hull.Vertices[0], Vector3.Zero);
        foreach (var v in _hull.Vertices) b = b.Expand(v);

        _grid = new Vector3[GridAcross * GridAlong];
        _gridSurface = new float[_grid.Length];
        _gridWet = new bool[_grid.Length];
        // The stations are spread evenly over the hull's bounding box, all at
        // keel height.
        for (int along = 0; along < GridAlong; along++)
        {
            for (int across = 0; across < GridAcross; across++)
            {
                // With 3 × 8 stations, the across fractions are 0, 0.5 and 1, and the along
                // fractions are steps of 1/7.
                float x = (float)Mathf.Lerp(b.Position.X, b.End.X, across / (float)(GridAcross - 1));
                float z = (float)Mathf.Lerp(b.Position.Z, b.End.Z, along / (float)(GridAlong - 1));
                _grid[along * GridAcross + across] = new Vector3(x, _hull.Keel, z);
            }
        }

        // Per hull vertex, the four cells its (x,z) interpolates between, and
        // how far across and along it sits in that cell - so a depth is gathered from four
        // mirroring the legacy score's corner interpolation.
        _vertexGrid = new (int, int, int, int, float, float)[_hull.Vertices.Length];
        for (int i = 0; i < _hull.Vertices.Length; i++)
        {
            var v = _hull.Vertices[i];
            float u = (float)( Mathf.Clamp(Mathf.InverseLerp(b.Position.X, b.End.X, v.X), 0, 1) * ( GridAcross - 1 ) );
            float w = (float)( Mathf.Clamp(Mathf.InverseLerp(b.Position.Z, b.End.Z, v.Z), 0, 1) * ( GridAlong - 1 ) );
            // This clamps to the last cell so a vertex on the far edge stays in range. For
            // example, u = 2.0 gives x0 = 1 and fx = 1.0, rather than x0 = 2 past the end.
            int x0 = Mathf.Min((int)u, GridAcross - 2), z0 = Mathf.Min((int)w, GridAlong - 2);
            // Corner order is (z0, x0), (z0, x0+1), (z0+1, x0), (z0+1, x0+1). SampleDepths lerps
            // the first pair and the second pair by fx, then blends the two by fz, so this order
            // must match.
            _vertexGrid[i] = (z0 * GridAcross + x0, z0 * GridAcross + x0 + 1,
                              ( z0 + 1 ) * GridAcross + x0, ( z0 + 1 ) * GridAcross + x0 + 1, u - x0, w - z0);
        }
    }

    private void BuildLights()
    {
        // Own the navigation lights: the materials are shared with every other
        // boat's surfaces, so toggling them would move all of them at once.
        _navMaterials = OwnGlow("NavLights");
        _mastMaterials = OwnGlow("MastLight");
        _searchMaterials = OwnGlow("SearchLight");

        // Where the model puts the search light, else a fixed station.
        Vector3 lampAt = Part("Light_Search") is Node3D anchor
            ? RelativeTransform(anchor, this).Origin
            : new Vector3(-0.32f, 2.6f, -0.5f);
        _searchLamp = new SpotLight3D
        {
            Name = "SearchLamp",
            Position = lampAt,
            Rotation = new Vector3(Mathf.DegToRad(-6f), 0, 0),
            SpotRange = 140,
            SpotAngle = 11,
            SpotAngleAttenuation = 0.8f,
            LightEnergy = 9f,
            LightColor = new Color(1.0f, 0.97f, 0.90f),
            ShadowEnabled = false,
            Visible = false,
        };
        AddChild(_searchLamp);

        // The cabin lamps: one or more `Light_Cabin`-prefixed empties, one lamp each -
        // this targets names as data instead of hardcoding a count.
        foreach (Node child in Model.FindChildren("Light_Cabin*", "", true, false))
        {
            // Matches that are not Node3D carry no position, so they get no lamp.
            if (child is not Node3D empty)
            {
                continue;
            }
            var lamp = new OmniLight3D
            {
                Name = $"CabinLamp{_cabinLamps.Count}",
                Position = RelativeTransform(empty, this).Origin,
                OmniRange = 4.5f,
                OmniAttenuation = 1.2f,
                LightEnergy = 0.9f,
                LightColor = new Color(1.0f, 0.88f, 0.70f), // warm interior light
                ShadowEnabled = false,
                Visible = false,
            };
            AddChild(lamp);
            _cabinLamps.Add(lamp);
        }
    }

    /// <summary>
    /// Give a boat its own copies of the lit surfaces' materials, and report
    /// which ones carried emission - the glow the legacy Lights script switched.
    /// Materials are shared between meshes, so a lamp off has to toggle its own copy.
    /// </summary>
    private StandardMaterial3D[] OwnGlow(string meshName)
    {
        if (Model.FindChild(meshName, true, false) is not MeshInstance3D mesh || mesh.Mesh == null)
        {
            // A missing mesh yields an empty array, so the light toggles have nothing to switch.
            return [];
        }

        var lit = new System.Collections.Generic.List<StandardMaterial3D>();
        for (int i = 0; i < mesh.Mesh.GetSurfaceCount(); i++)
        {
            if (mesh.Mesh.SurfaceGetMaterial(i) is StandardMaterial3D look && look.EmissionEnabled)
            {
                // The duplicate is set as this mesh's surface override, so the shared material is
                // left untouched for other boats.
                var own = (StandardMaterial3D)look.Duplicate();
                mesh.SetSurfaceOverrideMaterial(i, own);
                lit.Add(own);
            }
        }
        return [.. lit];
    }

    protected override bool OwnsGlow(MeshInstance3D mesh) =>
        mesh.Name == "NavLights" || mesh.Name == "MastLight" || mesh.Name == "SearchLight";
}
