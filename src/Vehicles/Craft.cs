using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// A high-agility flier. Here are the physics, the field under the hull, the cockpit's instruments, the
/// seats, and the two specs that can fly it.
///
/// The body is driven by our own solver through central forces: one gravity read, no friction, and a
/// hard stop at the ceiling. On top of that come the parts that make it a craft: power states, the
/// field, the landing pad, crashes, the cloak and the cockpit lights.
///
/// SPEED. Cruise 60, boost 140, top 190. The field is weakest near its ceiling, so climb fades there.
///
/// PITCH IS POINTING. In easy flight the nose follows the camera up to +/-35 degrees; in 3D flight it
/// follows up to 85 degrees or rolls freely with the aim.
/// </summary>
public sealed partial class Craft : Vehicle
{
    // ---- flight model --------------------------------------------------------------------------------------

    // Kept at the mass it flew at while every other value below was tuned.
    const float AirframeMass = 2000f;
    public const float CruiseSpeed = 60f;
    public const float BoostSpeed = 140f;
    const float ClimbRate = 16f, DescentRate = 18f;
    const float Accel = 26f, BoostAccel = 42f, BrakeAccel = 28f;
    const float VerticalAccel = 24f, BoostVerticalAccel = 90f;
    const float BoostClimbRate = 60f, BoostDescentRate = 60f; // at full fuel

    // The Nattramn spec flies faster, higher and more nimbly than the base values.
    public float MaxCruiseSpeed => IsNattramn ? 75f : CruiseSpeed;
    public float MaxBoostSpeed => IsNattramn ? 175f : BoostSpeed;

    public const float CeilingMetres = 1500f;
    public float MaxCeilingMetres => IsNattramn ? 1800f : CeilingMetres;

    /// <summary>The field weakens over the last ~300 m: climb fades with it, so the stop at the top comes
    /// from the field weakening, not a scripted wall.</summary>
    public const float CeilingBand = 300f;
    public float FieldStrength => 1f - Mathf.SmoothStep(MaxCeilingMetres - CeilingBand, MaxCeilingMetres, GlobalPosition.Y);

    const float LiftOffHeight = 3f;
    public const float ParkHeight = 0.5f;

    const float MaxYawRate = 8f, MaxLead = 1.6f, YawResponse = 14f;
    const float MaxPitchDeg = 35f;
    const float AdvancedPitchDeg = 85f;
    public float BaseAgility => IsNattramn ? 1.3f : 1f;
    const float AdvancedLeanSeconds = 0.05f, AdvancedTurnGain = 18f, AdvancedTurnRate = 12f;
    const float AdvancedYawResponse = 24f, AdvancedMaxYawRate = 12f;
    const float AcroBankRate = 3.5f, AcroBankDeg = 70f;

    // How much snappier the hull is in 3D flight than in easy flight.
    const float AdvancedAgility = 1.7f;

    // The full-3D attitude: how hard the hull's facing is sent toward the aim, and the fastest it may turn.
    const float FreeAttitudeGain = 9f;
    const float FreeAttitudeRate = 9f;
    const float VerticalNodDeg = 7f, SlideBankDeg = 12f, TurnBankDeg = 14f;
    const float LeanSeconds = 0.14f;
    const float WakeSeconds = 2.5f, SleepSeconds = 1.6f;

    // ---- power and the field -------------------------------------------------------------------------------

    public enum PowerState { Off, Waking, Running }
    public PowerState Power { get; private set; } = PowerState.Off;

    public const int FlagPowered = 1;
    public const int FlagWaking = 2;
    public const int FlagBoost = 4;
    public const int FlagCeiling = 8;
    public const int FlagCloak = 16;

    // An engine that is on costs its idle trickle; speed, boost and the cloak cost more.
    const float ChargeIdle = 0.5f, ChargeFull = 1.6f, ChargeBoostFactor = 2.2f;
    const float ChargeCloak = 0.6f, CloakSeconds = 2.2f;
    public float HeightAboveGround { get; private set; } = 100f;
    public bool AdvancedFlight { get; private set; } = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--vehicle-advanced") >= 0;
    readonly CraftProximity _proximity = new();
    float _proximityTell;
    float _aimPitch;
    float _fwdIn, _strafeIn, _vertIn;
    float _traceClock;
    static readonly bool Trace = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--vehicle-trace") >= 0;
    float _aimYaw;
    bool _aimLive;
    Basis _aimBasis = Basis.Identity;

    /// <summary>True while the rider flies in 3D and the hull rolls with the camera.</summary>
    bool _freeAttitude;
    Basis _prevAim = Basis.Identity;
    bool _prevAimValid;
    float _aimYawRate;
    float _headingTarget; bool _headingCaptured;
    bool _airborne;
    float? _holdY;

    // Rest: a craft that is parked and unmanned asks to be parked, so idle craft cost nothing.
    float _restTimer;

    // Once a ride ends the altitude hold lets go.
    bool _wasPiloted;
    // The last frame's yaw rate.
    float _yawRate;

    /// <summary>
    /// The facing's eventual pitch and roll, which the lean eases toward.
    /// </summary>
    float _leanPitch, _leanRoll;

    // Warned at most every fifteen seconds, not on every frame above the line.
    float _ceilingWarn;

    // ---- crashes -------------------------------------------------------------------------------------------

    ulong _lastCrashMs;
    Vector3 _lastVelocity;
    int _lastContacts;

    // ---- parts ---------------------------------------------------------------------------------------------

    public float Boost { get; private set; }

    readonly PhysicsMaterial _feet = new() { Friction = 0.85f, Bounce = 0.02f };
    CraftWindows _windows;
    CraftField _field;
    CollisionShape3D _pad;
    CraftCloak _cloak;
    bool _cloakOn, _cloakWas;
    public bool Cloaked => (StateFlags & FlagCloak) != 0;
    public float CloakLevel => _cloak?.Level ?? 0f;
    Vector3 _modelRest;
    float _clock;
    CraftAudio _audio;
    OmniLight3D _cabinLight;
    SpotLight3D _underglow;
    readonly List<Node3D> _cabinMeshes = new();
    bool _cabinShown = true;

    /// <summary>
    /// Riders hidden for riding a CLOAKED hull, seen from the outside. Restored when the hull de-cloaks,
    /// when they change seats, and when the craft leaves the tree.
    /// </summary>
    readonly HashSet<PlayerController> _hiddenRiders = new();

    float _outsideFor;

    /// <summary>
    /// Set by the vehicle audit, whose rider is not the session's local player: the cabin then
    /// shows while the camera sits at any occupied seat's eye, as it would for that rider.
    /// </summary>
    public bool AuditCabinView { get; set; }

    const float CabinReach = 3.5f, CabinOutsideGrace = 0.4f;

    public bool IsNattramn => Record.SpecId == "nattramn";

    public override bool EngineOn => Power != PowerState.Off;
    public override float ThrottleMeter => Throttle;
    /// <summary>
    /// A barely started boost, 0.05 or less, does not count.
    /// </summary>
    public override bool BoostActive => Boost > 0.05f;

    // Layout is constant per type (seats are named Seat_Pilot/Seat_PassengerL/R/Commander).
    // Parsed from the model's node names, the pilot seat pinned first.
    List<SeatSpec> _layout;
    protected override IReadOnlyList<SeatSpec> SeatLayout => _layout ??= ReadSeats();

    List<SeatSpec> ReadSeats()
    {
        var names = new List<string>();
        void Collect(Node node, List<string> into)
        {
            foreach (Node c in node.GetChildren())
            {
                string n = c.Name.ToString();
                if (n.StartsWith("Seat_", StringComparison.Ordinal)) into.Add(n);
                Collect(c, into);
            }
        }
        Collect(Model, names);
        var ordered = new List<string>();
        ordered.AddRange(names.FindAll(n => n == "Seat_Pilot"));
        // The pilot seat goes first, and the rest keep the model's depth-first order.
        ordered.AddRange(names.FindAll(n => n != "Seat_Pilot"));
        return ordered.ConvertAll(n => new SeatSpec(n, SeatLabel(n), n == "Seat_Pilot", false, false, true));
    }

    static string SeatLabel(string node) => node switch
    {
        "Seat_Pilot" => "Pilot", "Seat_Commander" => "Commander",
        "Seat_PassengerL" => "Left seat", "Seat_PassengerR" => "Right seat", _ => "Seat",
    };

    public override float ExitReach(Seat seat) => IsNattramn ? 5.8f : 5f;
    public override float BoardReach => IsNattramn ? 6.6f : 5.8f;

    public override void _Ready()
    {
        Mass = AirframeMass;
        CenterOfMassMode = CenterOfMassModeEnum.Custom;
        CenterOfMass = new Vector3(0, 0.7f, 0);
        Inertia = new Vector3(15000, 30000, 15000);
        PhysicsMaterialOverride = _feet;
        ContactMonitor = true;
        MaxContactsReported = 6;
        LinearDamp = 0f;      // engine held at zero; the solver brakes on its own
        AngularDamp = 0f;     // the lean and the yaw both ease themselves, in the solver

        base._Ready();
        _modelRest = Drawn.Local.Origin;

        // Lights, field, audio, glass and cloak are only built where something is drawn.
        if (!App.LaunchOptions.Headless)
        {
            BuildLights();

            _field = new CraftField { Name = "CraftField" };
            AddChild(_field);
            _field.Build(Record.SpecId);

            // The skin goes on the craft's own render layer.
            SetLayer(Model, 524288u);

            _audio = new CraftAudio { Name = "CraftAudio", Position = new Vector3(0, 0.8f, 0) };
            AddChild(_audio);

            _windows = new CraftWindows();
            _windows.Build(Model);

            _cloak = new CraftCloak();
            _cloak.Build(Model);
        }

        ApplyRecord();
    }

    // Rendering layers are set by hand on every visual instance under the node, never inherited.
    static void SetLayer(Node node, uint layer)
    {
        if (node is VisualInstance3D v) v.Layers = layer;
        foreach (Node c in node.GetChildren()) SetLayer(c, layer);
    }

    protected override void BuildShapes()
    {
        // The pad disc under the hull's bottom; it is disabled while the craft is wrecked.
        _pad = new CollisionShape3D
        {
            Name = "FieldPad",
            Shape = new CylinderShape3D { Height = 0.35f, Radius = 1.6f },
            Position = new Vector3(0, -0.215f, 0),
        };
        AddChild(_pad);

        // The hull shapes come from the model's own collision children.
        if (BuildHullsFromModel()) return;

        // Fallback when the scene has no hull children yet.
        AddShape(new BoxShape3D { Size = new Vector3(12.6f, 1.4f, 14f) },
                 new Transform3D(Basis.Identity, new Vector3(0, 1.0f, -3.2f)));
    }

    // Wider, deeper and higher than the hull's own shapes, so tips and rotors count as well as the body.
    protected override (Vector3 Centre, Vector3 Size)? ImpactBox =>
        (new Vector3(0, 1.3f, -4f), new Vector3(14.8f, 2.6f, 17.2f));

    public override void ApplyRecord()
    {
        bool ok = Record.IsRepaired;
        _pad?.SetDeferred(CollisionShape3D.PropertyName.Disabled, !ok);

        // A wreck sits at a tilt, a little lower, with the engine dead.
        Vector3 tilt = ok ? Vector3.Zero
            : new Vector3(Mathf.DegToRad(-2f), Mathf.DegToRad(3f), Mathf.DegToRad(6f));
        Drawn.Local = new Transform3D(Basis.FromEuler(tilt, EulerOrder.Yxz)
                                          * Basis.FromScale(Drawn.Local.Basis.Scale),
                                      ok ? _modelRest : _modelRest + new Vector3(0, -0.1f, 0));
        // Wrecking cuts power and clears the hold. A repair does not restart the engine.
        if (!ok && Power != PowerState.Off) { Power = PowerState.Off; _holdY = null; }
    }

    // ---- input ---------------------------------------------------------------------------------------------

    // Z toggles the cloak; the flight-mode action swaps easy and 3D flight. Movement keys are read in ReadInput.
    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event is InputEventKey cloakKey && cloakKey.Pressed && !cloakKey.Echo
            && cloakKey.PhysicalKeycode == Key.Z
            && IsLocallyPiloted
            && Input.MouseMode == Input.MouseModeEnum.Captured
            && Vehicle.LocalPlayer is { InputEnabled: true })
        {
            ToggleCloak();
            GetViewport().SetInputAsHandled();
            return;
        }

        if (@event.IsActionPressed(Interned.Name("vehicle_flight_mode"), false, true)
            && IsLocallyPiloted
            && Input.MouseMode == Input.MouseModeEnum.Captured
            && Vehicle.LocalPlayer is { InputEnabled: true })
        {
            AdvancedFlight = !AdvancedFlight;
            Field?.Tell(Pilot, AdvancedFlight
                ? "3D acro: it goes where you look, over the top and upside down. Q / E roll it."
                : "Easy flight: it stays level.");
            GetViewport().SetInputAsHandled();
        }
    }

    // ========================================================================================================
    // Cloak command edge
    // ========================================================================================================

    public bool ToggleCloak()
    {
        if (_cloakOn) { _cloakOn = false; return false; }
        // The cloak only starts with the engine fully Running. The tick also turns it off whenever
        // power drops.
        if (Power != PowerState.Running) { Field?.Tell(Pilot, "The cloak needs the field up."); return false; }
        _cloakOn = true;
        return true;
    }

    // ========================================================================================================
    // View
    // ========================================================================================================

    public override bool FreeLook => IsLocallyPiloted && Input.IsActionPressed(Interned.Name("aim"), false);
    public override bool ViewAimed => IsLocallyPiloted;

    // A banked hull lets one aim point carry turns.
    public override bool ViewRollsWithHull => true;

    public override bool ViewFreeAttitude => IsLocallyPiloted && AdvancedFlight;

    // The airframe is one sealed sheet.
    public override bool SealedCabin => true;
    public override float CameraDistance => 22f;
    public override float CameraHeight => 3.4f;
    public override float SpeedFeel => Mathf.Clamp(Throttle / 1.5f, 0f, 1f);
    protected override float SpeedCeiling => 190f;
    /// <summary>
    /// Heading error over MaxLead (1.6 rad), clamped to plus or minus 1. It reads zero until a
    /// heading target has been set.
    /// </summary>
    public override float RequestedTurn => _headingCaptured ? -Mathf.Clamp(Mathf.Wrap(_headingTarget - Yaw, -Mathf.Pi, Mathf.Pi) / MaxLead, -1f, 1f) : 0f;

    float Yaw { get { Vector3 f = -GlobalBasis.Z; return Mathf.Atan2(-f.X, -f.Z); } }

    /// <summary>
    /// The cockpit hands grip the two side-sticks the pilot seat carries; any other seat keeps its arms
    /// still. The grips move a little with the stick inputs.
    /// </summary>
    public override bool HandTargets(Seat seat, out Vector3 left, out Vector3 right)
    {
        left = right = Vector3.Zero;
        if (!seat.IsHelm) return false;

        Transform3D world = DrawnBody * seat.Local;
        Vector3 grip = new(-_strafeIn, _vertIn, -_fwdIn);
        right = world * (new Vector3(0.10f, 0.16f, -0.62f) + grip * 0.03f);
        left = world * (new Vector3(-0.10f, 0.16f, -0.62f) + grip * 0.03f);
        return true;
    }

    void ReadInput(float dt)
    {
        var pilot = Pilot;
        bool at_controls = pilot is { } && pilot == Vehicle.LocalPlayer && pilot.InputEnabled && !pilot.IsDead;

        // Boost only while driving its own engine.
        bool want_boost = at_controls && Input.IsActionPressed(Interned.Name("sprint"), false) && Power == PowerState.Running && Record.Fuel > 0f;
        Boost = Mathf.MoveToward(Boost, want_boost ? 1f : 0f, (want_boost ? 2f : 3f) * dt);

        // Stick requests. Forward/back and strafe ease toward full deflection; vertical does not ease.
        float fwd = at_controls ? Input.GetAxis(Interned.Name("move_back"), Interned.Name("move_forward")) : 0f;
        float side = at_controls ? Input.GetAxis(Interned.Name("move_left"), Interned.Name("move_right")) : 0f;
        float vert = at_controls
            ? (Input.IsActionPressed(Interned.Name("jump"), false) ? 1f : 0f) - (Input.IsActionPressed(Interned.Name("crouch"), false) ? 1f : 0f)
            : 0f;
        float ease = AdvancedFlight ? 16f : 8f;
        _fwdIn = Mathf.MoveToward(_fwdIn, fwd, ease * dt);
        _strafeIn = Mathf.MoveToward(_strafeIn, side, ease * dt);
        _vertIn = vert;

        // The aim, while there is one to fly by: the pilot's own camera. Free look freezes it, and the
        // hull keeps its own heading.
        _aimLive = false;
        _freeAttitude = false;
        if (at_controls && !FreeLook && GetViewport().GetCamera3D() is { } eye)
        {
            // In 3D flight the third-person rig's free aim is the attitude to fly by.
            if (AdvancedFlight
                && CameraRig(eye) is { FreeAimActive: true } third)
            {
                _aimBasis = third.FreeAim;
                Vector3 pointed = -_aimBasis.Z;
                // Near straight up or down the horizontal part vanishes, so the last yaw is kept
                // instead of a noisy atan2.
                if (new Vector2(pointed.X, pointed.Z).LengthSquared() > 0.0004f) _aimYaw = Mathf.Atan2(-pointed.X, -pointed.Z);
                _aimPitch = Mathf.Asin(Mathf.Clamp(pointed.Y, -1f, 1f));
                _aimLive = true;
                _freeAttitude = true;
            }
            else
            {
                Vector3 f = -eye.GlobalBasis.Z;
                // In easy flight the aim is ignored within about 78 degrees of vertical, since its
                // horizontal part is under 0.2 there.
                if (new Vector2(f.X, f.Z).LengthSquared() > 0.04f)
                {
                    _aimYaw = Mathf.Atan2(-f.X, -f.Z);
                    _aimPitch = Mathf.Asin(Mathf.Clamp(f.Y, -1f, 1f));
                    _aimBasis = new Basis(Vector3.Up, _aimYaw) * new Basis(Vector3.Right, _aimPitch);
                    _aimLive = true;
                }
            }
        }
    }

    // The third-person rig the eye hangs under, if any.
    static ThirdPersonCamera CameraRig(Camera3D eye)
    {
        for (Node node = eye; node != null; node = node.GetParent())
            if (node is ThirdPersonCamera rig) return rig;
        return null;
    }

    // ========================================================================================================
    // Engine toggle
    // ========================================================================================================

    public override void ToggleEngine()
    {
        if (Power != PowerState.Off) { Power = PowerState.Off; _holdY = null; return; }
        if (!Record.IsRepaired) { Field?.Tell(Pilot, "It will not wake until it is repaired."); return; }
        if (Record.Fuel <= 0f) { Field?.Tell(Pilot, "The cells are spent."); return; }
        Power = PowerState.Waking;
    }

    // ========================================================================================================
    // The tick
    // ========================================================================================================

    protected override void Simulate(float dt)
    {
        _clock += dt;
        Transform3D t = GlobalTransform;
        Basis b = t.Basis.Orthonormalized();
        Vector3 v = LinearVelocity;
        float gravity = (float)ProjectSettings.GetSetting("physics/3d/default_gravity", 9.8f);

        // Trace (always compiled, enabled only by --vehicle-trace): twice a second.
        if (Trace && IsLocallyPiloted && (_traceClock += dt) >= 0.5f)
        {
            _traceClock = 0f;
            GD.Print($"[craft] yaw={Mathf.RadToDeg(Yaw):0.0} target={Mathf.RadToDeg(_headingTarget):0.0} w.y={AngularVelocity.Y:0.00} " +
                     $"v={LinearVelocity.Length():0.0} agl={HeightAboveGround:0.0} in=({_fwdIn:0.0},{_strafeIn:0.0},{_vertIn:0.0}) " +
                     $"pitch={Mathf.RadToDeg(Mathf.Asin(-GlobalBasis.Z.Y)):0.0} lean={Mathf.RadToDeg(_leanPitch):0.0} aim={Mathf.RadToDeg(_aimPitch):0.0} " +
                     $"roll={Mathf.RadToDeg(GlobalBasis.GetEuler(EulerOrder.Yxz).Z):0.0} up={GlobalBasis.Y.Y:0.00} vy={LinearVelocity.Y:0.0} adv={AdvancedFlight} free={_freeAttitude}");
        }

        ReadInput(dt);

        // The ground under the hull, from a ray under the centre and the height field under its corners.
        HeightAboveGround = ProbeGround(t.Origin);
        bool onGround = HeightAboveGround < 0.85f;

        // When the pilot leaves a running craft, the altitude hold lets go.
        bool pilotPresent = Pilot is not null;
        // The hold is dropped on the frame the pilot leaves. Otherwise the unmanned descent below
        // would start by fighting back up to the old hold height.
        if (_wasPiloted && !pilotPresent && Power == PowerState.Running) _holdY = null;
        _wasPiloted = pilotPresent;

        StepPower(dt, v);

        // A running craft without a pilot settles and shuts down.
        bool flying = Power == PowerState.Running && Rpm > 0.9f;
        if (Power != PowerState.Running) _cloakOn = false;
        float y = t.Origin.Y;
        float field = FieldStrength;

        if (flying && !pilotPresent)
        {
            _vertIn = 0f; _holdY = null;
            // An airborne unmanned craft keeps running until it touches down, then powers off. One
            // already on the ground powers off at once.
            if (_airborne) { if (onGround) { _airborne = false; Power = PowerState.Off; } }
            else Power = PowerState.Off;
        }
        else if (flying && !_airborne && !onGround) { _airborne = true; _holdY = null; }
        else if (flying && onGround && !_airborne)
        {
            // Liftoff sets a hold three metres above the current height, so a tap of climb on the
            // pad leaves the craft hovering clear of the ground.
            if (_vertIn > 0f) { _airborne = true; _holdY = y + LiftOffHeight; }
        }
        else if (flying && _airborne && _vertIn < 0f && HeightAboveGround < 0.7f) { _airborne = false; _holdY = null; }

        // ---- the workload --------------------------------------------------------------------------------
        float climbWanted = Mathf.Lerp(ClimbRate, BoostClimbRate, Boost) * BaseAgility * field;
        // Descent is capped by height above ground. At 2 m the cap is 0.8 + 2.2 = 3 m/s, so the
        // craft slows as it nears the ground and sets down softly.
        float descentWanted = Mathf.Min(Mathf.Lerp(DescentRate, BoostDescentRate, Boost) * BaseAgility, 0.8f + HeightAboveGround * 1.1f);
        float agility = (AdvancedFlight && pilotPresent ? AdvancedAgility : 1f) * BaseAgility;
        float vAccel = Mathf.Lerp(VerticalAccel, BoostVerticalAccel, Boost) * agility;
        float speedCap = Mathf.Lerp(MaxCruiseSpeed, MaxBoostSpeed, Boost);

        float wantVertical = 0f, thrust = 0f;
        bool airControl = flying && _airborne;

        // In 3D flight the stick asks for a direction along the aim itself.
        Vector3 wantedDir = Vector3.Zero;
        if (airControl && pilotPresent && AdvancedFlight && _aimLive)
        {
            wantedDir = (-_aimBasis.Z) * _fwdIn + _aimBasis.X * _strafeIn;
            if (wantedDir.LengthSquared() > 1f) wantedDir = wantedDir.Normalized();
        }
        bool aimed = wantedDir.LengthSquared() > 0.0025f;

        // The aimed climb or descent is capped by what the engine gives, and the whole request scales with it.
        float proportion = 1f, speedAlongAim = 0f;
        if (aimed)
        {
            float wantedClimb = wantedDir.Y * speedCap;
            if (wantedClimb > 0f && climbWanted > 1f)
            {
                // The aimed climb is scaled down to what the engine gives. With a 60 m/s cap, an
                // aim at 30 degrees asks for 30 m/s of climb. A 16 m/s climb gives proportion
                // 0.53, and the horizontal request is then scaled by the same factor in the
                // horizontal block, so the flight path keeps its angle.
                proportion = Mathf.Min(1f, climbWanted / wantedClimb);
                speedAlongAim = wantedClimb * proportion;
            }
            else if (wantedClimb < 0f)
            {
                // Descent along the aim uses the same ground-scaled cap as a stick descent, so a
                // steep dive slows near the terrain.
                float maxDescent = Mathf.Min(speedCap, 0.8f + HeightAboveGround * 1.1f);
                proportion = Mathf.Min(1f, maxDescent / -wantedClimb);
                speedAlongAim = wantedClimb * proportion;
            }
        }

        // Terrain proximity may shape the request and ask for a climb.
        if (airControl && pilotPresent)
        {
            _proximity.Scan(dt, GetWorld3D().DirectSpaceState, GetRid(), t.Origin, v, -new Basis(Vector3.Up, Yaw).Z, climbWanted);
            _proximityTell -= dt;
            if (_proximity.Engaged && _proximityTell <= 0f)
            {
                _proximityTell = 4f;
                Field?.Tell(Pilot, "Proximity field: " + _proximity.Action.ToLowerInvariant() + ".");
            }
        }
        else _proximity.Reset();

        if (airControl)
        {
            if (_vertIn > 0f) { _holdY = null; wantVertical = climbWanted; }
            else if (_vertIn < 0f) { _holdY = null; wantVertical = -descentWanted; }
            else if (!pilotPresent) wantVertical = -Mathf.Min(3f, 0.6f + HeightAboveGround * 0.8f);
            else if (aimed && Mathf.Abs(speedAlongAim) > 0.1f)
            {
                _holdY = null;
                wantVertical = speedAlongAim;
            }
            else
            {
                // With no vertical request, the current height is latched once and held with a
                // proportional pull of 1.6 per metre, limited to 3 m/s.
                _holdY ??= y;
                wantVertical = Mathf.Clamp((_holdY.Value - y) * 1.6f, -3f, 3f);
            }

            // Proximity can override any weaker vertical request, including a descent or the hold.
            // The NegativeInfinity check keeps the override from firing when the scan set no
            // climb.
            if (_proximity.ClimbWanted > wantVertical && _proximity.ClimbWanted > float.NegativeInfinity)
            {
                _holdY = null;
                wantVertical = _proximity.ClimbWanted;
            }

            // ---- the ceiling -----------------------------------------------------------------------------
            // Within the band the climb follows the field down; above the ceiling the craft sinks.
            float overshoot = y - MaxCeilingMetres;
            // Climb is scaled by the field a second time here, after climbWanted already included
            // it. Inside the band the effective climb falls off faster than the field does.
            if (overshoot > -CeilingBand && wantVertical > 0f)
                wantVertical *= field;

            if (overshoot > 0f)
                wantVertical = Mathf.Min(wantVertical, -2f - overshoot * 0.25f);

            // _ceilingWarn only counts down while the pilot climbs near the top, so a warning
            // fires on the first climb there and then at most every 15 seconds.
            if (y > MaxCeilingMetres - 60f && _vertIn > 0f && (_ceilingWarn -= dt) <= 0f)
            {
                _ceilingWarn = 15f;
                Field?.Tell(Pilot, "The field thins here. It will not carry you higher.");
            }

            // ---- the solver ----------------------------------------------------------------------------
            float proposedVertical = Mathf.Clamp(3f * agility * (wantVertical - v.Y), -vAccel, vAccel);
            // Thrust cancels gravity and adds the clamped correction, because the body flies with
            // no damping and full gravity. Gravity is read once per tick from the project setting.
            thrust = Mass * (gravity + proposedVertical);
        }
        else if (flying && onGround) thrust = 0f;

        // ---- horizontal ----------------------------------------------------------------------------------
        float yaw = Yaw;
        Basis heading = new(Vector3.Up, yaw);
        Basis nose = _aimLive ? new Basis(Vector3.Up, _aimYaw) : heading;
        Vector3 fwd = -nose.Z, right = nose.X;
        Vector3 vH2 = new(v.X, 0, v.Z);
        Vector3 a = Vector3.Zero;

        if (airControl)
        {
            // In 3D flight only the horizontal part of the aimed direction drives this force.
            // Vertical motion comes from wantVertical.
            Vector3 wanted = aimed ? new Vector3(wantedDir.X, 0, wantedDir.Z) : fwd * _fwdIn + right * _strafeIn;
            if (wanted.LengthSquared() > 1f) wanted = wanted.Normalized();
            Vector3 target = _proximity.Shape(wanted * speedCap * proportion);
            bool commanding = wanted.LengthSquared() > 0.01f;
            float accelLimit = commanding ? Mathf.Lerp(Accel, BoostAccel, Boost) : BrakeAccel;
            accelLimit *= agility;
            // While proximity is engaged the horizontal limit is raised to at least 60, so an
            // avoidance turn is not held back by brake or cruise limits.
            if (_proximity.Engaged) accelLimit = Mathf.Max(accelLimit, 60f);
            // The velocity error is multiplied by a gain: 2.5 while commanding and 1.8 while
            // braking, times agility. The result is then limited to accelLimit, so the limit sets the
            // hardest push.
            a = ((target - vH2) * ((commanding ? 2.5f : 1.8f) * agility)).LimitLength(accelLimit);
            ApplyCentralForce(a * Mass);
        }

        if (thrust > 0f) ApplyCentralForce(Vector3.Up * thrust);

        // Yaw: turn the nose to where the player points, then BANK into the turn.
        float yawWanted = HeadingRate(yaw);

        if (airControl && pilotPresent && AdvancedFlight && _freeAttitude)
        {
            StepFreeAttitude(dt, b);
        }
        else
        {
            // Clearing the previous aim here means the aim yaw rate starts from zero when free
            // attitude resumes. This avoids a bank spike from a stale aim.
            _prevAimValid = false;   // aimed yaw only steers (heading rate) while not rolling with the aim

            // The lean's eventual resting angle, as TARGETS, in the hull's own heading.
            StepLean(dt, airControl, vH2, a, -heading.Z, heading.X, yawWanted);
            StepAttitude(b, airControl, yawWanted);
        }

        StepRest(dt);
        // Throttle is horizontal speed over cruise, capped at 1.5. The cap can be reached above
        // about 1.5 times cruise, for example 90 m/s on the base spec.
        Throttle = Mathf.Clamp(vH2.Length() / MaxCruiseSpeed, 0f, 1.5f);
        StateFlags = (Power == PowerState.Running ? FlagPowered : 0)
                   | (Power == PowerState.Waking ? FlagWaking : 0)
                   | (Boost > 0.5f ? FlagBoost : 0)
                   | (_cloakOn ? FlagCloak : 0)
                   | (y > MaxCeilingMetres - 150f ? FlagCeiling : 0);
    }

    void StepLean(float dt, bool flying, Vector3 vH, Vector3 aH, Vector3 fwd, Vector3 right, float yawCmd)
    {
        float pitchWanted = 0f, rollWanted = 0f;

        if (flying)
        {
            // The nose follows the climb (or the aim in 3D flight) as far as the pitch limit allows.
            float climbRate = LinearVelocity.Y;
            float speed = vH.Length();
            float pitchLimit = Mathf.DegToRad(AdvancedFlight ? AdvancedPitchDeg : MaxPitchDeg);
            // Speed is floored at 6 so the flight-path angle does not swing to plus or minus 90
            // degrees on a near-vertical move at low speed.
            float tangent = Mathf.Atan2(climbRate, Mathf.Max(speed, 6f));

            pitchWanted = Mathf.Lerp(Mathf.Clamp(climbRate / ClimbRate, -1f, 1f) * Mathf.DegToRad(VerticalNodDeg),
                                     tangent, Mathf.SmoothStep(3f, ClimbRate, speed));
            if (AdvancedFlight && _aimLive)
                pitchWanted = _aimPitch;
            pitchWanted = Mathf.Clamp(pitchWanted, -pitchLimit, pitchLimit);

            float slip = Mathf.Clamp(0.5f * vH.Dot(right) / CruiseSpeed + 0.5f * aH.Dot(right) / Accel, -1f, 1f);
            float turning = Mathf.Clamp(AngularVelocity.Y / MaxYawRate, -1f, 1f);
            float speedCatch = Mathf.Clamp(speed / CruiseSpeed, 0f, 1f);

            rollWanted = Mathf.DegToRad(-slip * SlideBankDeg + turning * TurnBankDeg * Mathf.Lerp(0.3f, 1f, speedCatch));

            if (AdvancedFlight && _aimLive)
                rollWanted = Mathf.DegToRad(Mathf.Clamp(yawCmd / AcroBankRate, -1f, 1f) * AcroBankDeg);

            // Near the ground the lean fades out, between one and five metres.
            const float settleLow = 1f, settleHigh = 5f;
            // Below 1 m no lean is asked for and above 5 m the full lean is. This keeps the pad
            // flat while landing.
            float groundBlend = Mathf.SmoothStep(settleLow, settleHigh, HeightAboveGround);
            pitchWanted *= groundBlend;
            rollWanted *= groundBlend;
        }

        // `c` is one frame's worth of easing, never a rate.
        float c = 1f - Mathf.Exp(-dt / (AdvancedFlight ? AdvancedLeanSeconds : LeanSeconds));
        // The lean only eases its targets. StepAttitude turns them into angular velocity.
        _leanPitch = Mathf.Lerp(_leanPitch, pitchWanted, c);
        _leanRoll = Mathf.Lerp(_leanRoll, rollWanted, c);
    }

    /// <summary>
    /// The yaw rate that turns the hull toward the aim, or holds its own heading, capped per flight mode.
    /// </summary>
    float HeadingRate(float yaw)
    {
        _headingTarget = _aimLive ? _aimYaw : yaw;
        _headingCaptured = true;

        float error = Mathf.Wrap(_headingTarget - yaw, -Mathf.Pi, Mathf.Pi);
        // Checking _airborne as well keeps a craft that lost power this tick still steering while
        // it comes down.
        bool moving = Pilot is { } && (Power == PowerState.Running || _airborne);   // the engine may have just cut this tick

        // Only a piloted hull turns; an unmanned one gets no yaw command.
        float ceiling = (AdvancedFlight ? AdvancedMaxYawRate : MaxYawRate) * BaseAgility;
        _yawRate = AngularVelocity.Y;
        return moving ? Mathf.Clamp(error * (AdvancedFlight ? AdvancedYawResponse : YawResponse) * BaseAgility, -ceiling, ceiling) : 0f;
    }

    void StepAttitude(Basis b, bool flying, float yawWanted)
    {
        if (!flying)
        {
            bool moving = Pilot is { } && (Power == PowerState.Running || _airborne);
            AngularVelocity = new Vector3(AngularVelocity.X,
                                          moving ? yawWanted : AngularVelocity.Y * 0.9f,
                                          AngularVelocity.Z);
            return;
        }

        Vector3 np = b.Orthonormalized().GetEuler(EulerOrder.Yxz);
        float gain = (AdvancedFlight ? AdvancedTurnGain : 7f) * BaseAgility;
        float rateCap = (AdvancedFlight ? AdvancedTurnRate : 5f) * BaseAgility;
        // Angles are wrapped to plus or minus pi before the gain is applied, so the hull turns the
        // short way across the Euler seam.
        float rp = Mathf.Clamp(Mathf.Wrap(_leanPitch - np.X, -Mathf.Pi, Mathf.Pi) * gain, -rateCap, rateCap);
        float rr = Mathf.Clamp(Mathf.Wrap(_leanRoll - np.Z, -Mathf.Pi, Mathf.Pi) * gain, -rateCap, rateCap);

        Basis heading = new(Vector3.Up, np.Y);
        Vector3 ax = heading * Vector3.Right;                // the hull's own wing, flat around Y
        // Roll is applied about the pitched tail axis, not world Z, so a pitched nose can roll
        // without adding yaw.
        Vector3 az = heading * new Basis(Vector3.Right, np.X) * Vector3.Back;   // its pitched tail
        AngularVelocity = Vector3.Up * yawWanted + ax * rp + az * rr;
    }

    /// <summary>
    /// The full-3D attitude: the hull is sent toward the aim's own orientation, banked by how fast the aim
    /// turns, and blended toward a level heading near the ground. The angular velocity is the shortest arc
    /// from the current attitude onto that target, capped.
    /// </summary>
    void StepFreeAttitude(float dt, Basis b)
    {
        // The aim's yaw rate, smoothed; it becomes the bank.
        Basis p = _aimBasis.Orthonormalized();
        if (_prevAimValid && dt > 0f)
        {
            // This is the yaw of the aim change between frames, divided by dt. It is eased over
            // 0.08 s so mouse jitter does not shake the bank.
            float raw = (_prevAim.Inverse() * p).GetEuler(EulerOrder.Yxz).Y / dt;
            _aimYawRate = Mathf.Lerp(_aimYawRate, raw, 1f - Mathf.Exp(-dt / 0.08f));
        }
        else _aimYawRate = 0f;
        _prevAim = p;
        _prevAimValid = true;
        float bankWanted = Mathf.Clamp(-_aimYawRate / AcroBankRate, -1f, 1f) * Mathf.DegToRad(AcroBankDeg);
        // The hull banks into the aim's turn up to 70 degrees. The bank is full at the acro bank
        // rate of 3.5 rad/s.
        Basis rolled = p * new Basis(Vector3.Forward, bankWanted);

        float blend = Mathf.SmoothStep(1f, 5f, HeightAboveGround);
        Quaternion qt = rolled.GetRotationQuaternion();
        if (blend < 0.999f)
        {
            Quaternion qh = new Basis(Vector3.Up, _aimYaw).GetRotationQuaternion();
            // Near the ground the target is slerped toward a level attitude at the aim's heading.
            // It is fully level under 1 m.
            qt = qh.Slerp(qt, blend);
        }

        // The short arc between where the hull is and where it should point.
        Quaternion q = b.Orthonormalized().GetRotationQuaternion();
        Quaternion d = (qt * q.Inverse()).Normalized();
        // A quaternion and its negation are the same rotation. Flipping to positive W picks the
        // short arc, so the hull never spins the long way round.
        if (d.W < 0f) d = new Quaternion(-d.X, -d.Y, -d.Z, -d.W);
        float angle = d.GetAngle();
        Vector3 cmd = Vector3.Zero;
        if (angle > 0.0005f)
            cmd = d.GetAxis() * Mathf.Min(angle * FreeAttitudeGain * BaseAgility, FreeAttitudeRate * BaseAgility);
        // Angular velocity is eased over about 0.03 s, not set directly, which smooths the step
        // when the aim jumps.
        AngularVelocity = AngularVelocity.Lerp(cmd, 1f - Mathf.Exp(-dt / 0.03f));

        Vector3 ep = b.Orthonormalized().GetEuler(EulerOrder.Yxz);
        // The lean state is resynced to the actual attitude, so switching back to easy flight
        // eases from where the hull is, without a snap.
        _leanPitch = ep.X; _leanRoll = ep.Z;
    }

    void StepPower(float dt, Vector3 v)
    {
        bool fuelled = Record.Fuel > 0f;

        // Running out of fuel or losing repair cuts power on any state, even mid-air. The message
        // tells the two causes apart.
        if (Power != PowerState.Off && (!fuelled || !Record.IsRepaired))
        {
            Power = PowerState.Off; _holdY = null;
            Field?.Tell(Pilot, fuelled ? "The field has collapsed." : "The cells are spent.");
        }

        switch (Power)
        {
            case PowerState.Waking:
                Rpm = Mathf.MoveToward(Rpm, 1f, dt / WakeSeconds);
                // Waking lasts WakeSeconds, 2.5 s from zero RPM. Flight only starts above 0.9 RPM,
                // reached about 2.25 s in.
                if (Rpm >= 1f) Power = PowerState.Running;
                break;
            case PowerState.Running:
                Rpm = Mathf.MoveToward(Rpm, 1f, dt / WakeSeconds);
                break;
            default:
                Rpm = Mathf.MoveToward(Rpm, 0f, dt / SleepSeconds);
                // Below 0.02 RPM the craft is treated as landed and its hold is cleared, so the
                // next wake starts clean.
                if (Rpm < 0.02f) { _airborne = false; _holdY = null; }
                break;
        }

        // The cells bite with speed: a stationary hull costs its idle trickle.
        if (Power != PowerState.Off)
        {
            float speed = new Vector3(v.X, 0, v.Z).Length();
            // The speed cost rises with the 1.5 power of speed over boost speed. At 70 m/s that is
            // about 0.35 of the full cost. Fuel is drained per minute, hence dt/60.
            float charge = (ChargeIdle + ChargeFull * Mathf.Pow(Mathf.Clamp(speed / BoostSpeed, 0f, 1f), 1.5f))
                         * Mathf.Lerp(1f, ChargeBoostFactor, Boost);
            charge += _cloakOn ? ChargeCloak : 0f;
            Record.Fuel = Mathf.Max(0f, Record.Fuel - charge * dt / 60f);
        }
    }

    /// <summary>
    /// Where the ground is under the hull. A ray under the centre finds colliders on the hull mask; the
    /// height field is read under the centre, both sides and the nose, and the nearer of the two counts.
    /// </summary>
    float ProbeGround(Vector3 origin)
    {
        Vector3 from = origin + Vector3.Up * 0.5f;
        var probe = PhysicsRayQueryParameters3D.Create(from, from + Vector3.Down * 40f, HullMask);
        probe.Exclude = new Godot.Collections.Array<Rid> { GetRid() };
        var pierce = GetWorld3D().DirectSpaceState.IntersectRay(probe);

        // The ray starts 0.5 m above the origin, so 0.5 is subtracted back off. No hit gives
        // MaxValue, so the height field wins.
        float fromHull = pierce.Count > 0 ? from.DistanceTo(pierce["position"].AsVector3()) - 0.5f : float.MaxValue;

        if (WorldRuntime.Current is { } world)
        {
            Basis cb = GlobalTransform.Basis;
            Vector3 lat = cb.X * (12f * 0.55f);   // a little past the hull's side
            Vector3 lon = -cb.Z * 8f;             // a little more than half its length
            float height = world.HeightAt(origin.X, origin.Z);
            height = Mathf.Max(height, world.HeightAt(origin.X + lat.X, origin.Z + lat.Z));   // starboard edge
            height = Mathf.Max(height, world.HeightAt(origin.X - lat.X, origin.Z - lat.Z));   // port edge
            height = Mathf.Max(height, world.HeightAt(origin.X + lon.X, origin.Z + lon.Z));   // nose
            // The highest height-field sample counts, so a slope under a wingtip or the nose reads
            // as near ground.
            fromHull = Mathf.Min(fromHull, origin.Y - height);
        }
        else if (pierce.Count == 0)
            fromHull = 40f;   // no world and nothing under the ray: treat it as high up

        // Clamped to zero, so a hull sunk into terrain reads as on the ground, not as a negative
        // height.
        return Mathf.Max(0f, fromHull);
    }

    void StepRest(float dt)
    {
        bool asleep = Pilot == null && Power == PowerState.Off && Rpm < 0.05f && !AfloatAndSettling
                    && LinearVelocity.Length() < 0.15f && AngularVelocity.Length() < 0.1f;
        _restTimer = asleep ? _restTimer + dt : 0f;

        if (_restTimer > 1.5f)
        {
            // NegativeInfinity keeps the timer from ever passing 1.5 again, so park is asked once
            // until the rest conditions break and reset it.
            _restTimer = float.NegativeInfinity;
            Field?.RequestPark(this);
        }
    }

    // ---- impacts -------------------------------------------------------------------------------------------

    public override void _IntegrateForces(PhysicsDirectBodyState3D state)
    {
        ClampRunaway(state);

        int n = state.GetContactCount();
        Vector3 before = _lastVelocity;
        _lastVelocity = state.LinearVelocity;
        // Only a rise in contact count is a new impact. Sliding or resting contacts do not repeat
        // damage every step.
        bool fresh = n > _lastContacts;
        _lastContacts = n;

        if (!IsSimulating || !fresh) return;

        // The approach speed along each contact normal, against what the collider reported.
        float approach = 0f;
        for (int i = 0; i < n; i++)
        {
            // The previous step's velocity is used because the solver has already changed this
            // step's velocity on contact.
            Vector3 rel = before - state.GetContactColliderVelocityAtPosition(i);
            approach = Mathf.Max(approach, -rel.Dot(state.GetContactLocalNormal(i)));
        }

        // Only new contacts count, not every grinding frame.
        if (approach > 7f)
            CallDeferred(MethodName.Crash, (approach - 7f) / 14f, approach);
    }

    protected override void OnGroundImpact(float speed)
    {
        if (speed > 7f) Crash((speed - 7f) / 14f, speed);
    }

    void Crash(float damage, float impact)
    {
        var now = Time.GetTicksMsec();
        // Impacts within 600 ms are merged, so the contact path and the ground-impact path do not
        // both charge one hit.
        if (now - _lastCrashMs < 600) return;
        _lastCrashMs = now;

        float hp = Record.Health - damage;
        GD.Print($"[vehicles] {Record.Id} hit at {impact:0.0} m/s -> health {hp:0.00}");
        Field?.ReportDamage(this, hp, -1, hp <= 0 ? "The hull has failed." : "Hard contact!");
    }

    // ---- the shared wreck and flood behaviour, the craft's own parameters ---------------------------------

    protected override float WreckReach => 5f;
    protected override Color HullColour => new(0.045f, 0.047f, 0.055f, 1f);

    protected override float FloodSeconds => 60f;
    protected override void DrownEngine() => Power = PowerState.Off;

    protected override bool OwnsGlow(MeshInstance3D mesh) => mesh.Name.ToString().StartsWith("Screen_", StringComparison.Ordinal);

    // Leaving the helm in the air has to be held.
    protected override bool MustHoldToLeave(Seat seat) => seat.IsHelm && HeightAboveGround > 1.0f;

    protected override void RiderKeys(Seat seat)
    {
        if (!seat.IsHelm) return;
        // Jump also wakes a parked, repaired, fuelled craft near the ground. The engine key
        // toggles it in any state.
        if (Input.IsActionJustPressed(Interned.Name("vehicle_engine"), false)
            || (Power == PowerState.Off && HeightAboveGround < 1f && Record.IsRepaired && Record.Fuel > 0f
                && Input.IsActionJustPressed(Interned.Name("jump"), false)))
            ToggleEngine();
    }

    /// <summary>
    /// Taking control clears the rest timer, including a NegativeInfinity left by a park request,
    /// and drops the old heading target.
    /// </summary>
    internal override void OnControlChanged() { _restTimer = 0f; _headingCaptured = false; }

    // ---- presentation --------------------------------------------------------------------------------------

    protected override void Present(float dt)
    {
        // A sleeping hull is not simulated, so its height above the ground is read here instead.
        if (!IsSimulating && WorldRuntime.Current is { } world)
            HeightAboveGround = Mathf.Max(0f, GlobalPosition.Y - world.HeightAt(GlobalPosition.X, GlobalPosition.Z));

        _audio?.Drive(Rpm, Mathf.Clamp(Throttle, 0f, 1f), (StateFlags & FlagBoost) != 0);
    }

    protected override void PresentFrame(float dt)
    {
        _clock += dt;

        // A craft you are in still turns, slowly.
        float rotation = Pilot != null ? Mathf.Max(Rpm, 0.22f) : Rpm;

        // ---- cloak ---------------------------------------------------------------------------------------
        bool wantCloak = Cloaked;
        _cloak?.Step(dt, wantCloak, Mathf.Clamp(Throttle * 0.8f + Boost * 0.3f, 0f, 1f), DrawnBody, CloakSeconds);
        if (wantCloak != _cloakWas) { _cloakWas = wantCloak; _audio?.Cloak(wantCloak); }

        // ---- the field dims as the cloak comes up --------------------------------------------------------
        float cloakRotation = 1f - 0.95f * CloakLevel;
        rotation *= cloakRotation;

        // The cabin is lit only while someone pilots it.
        if (_cabinLight is not null) _cabinLight.LightEnergy = Pilot is not null ? 0.9f : 0f;

        // The cabin shows while the local rider's own seated eye is inside it.
        if (_windows is not null)
        {
            Camera3D eye = GetViewport().GetCamera3D();
            Transform3D pose = IsPhysicsInterpolatedAndEnabled() ? GetGlobalTransformInterpolated() : GlobalTransform;
            // The reach grows with speed times dt, so a fast hull's eye is not lost for a frame to
            // interpolation lag.
            float reach = CabinReach + LinearVelocity.Length() * 2f * dt;
            bool riding = Vehicle.LocalPlayer is { } focus && focus.CurrentSeat is { } seat
                && seat.Vehicle == this && eye != null
                && eye.GlobalPosition.DistanceTo(pose * (seat.Local.Origin + new Vector3(0, 0.6f, 0))) < reach;
            // The audit's rider is not the session's player, so there any seated rider's eye counts.
            if (!riding && AuditCabinView && eye != null)
                foreach (Vehicle.Seat audited in Seats)
                    riding |= audited.Occupant != null
                        && eye.GlobalPosition.DistanceTo(pose * (audited.Local.Origin + new Vector3(0, 0.6f, 0))) < reach;
            _windows.Step(dt, Rpm);

            // A short grace before the cabin hides, so one stray frame does not blink it.
            _outsideFor = riding ? 0f : _outsideFor + Mathf.Min(dt, 0.02f);
            ShowCabin(riding || (_cabinShown && _outsideFor < CabinOutsideGrace));
        }

        // Fade with height rather than snapping off.
        float sheet = Record.IsRepaired ? 1f - Mathf.SmoothStep(2f, 14f, HeightAboveGround) : 0f;
        float fieldOn = sheet * Mathf.Lerp(0.5f, 1f, rotation) * (1f - CloakLevel);
        _field?.Step(dt, GlobalPosition, GlobalPosition.Y - HeightAboveGround, Yaw, fieldOn, _clock);

        if (_underglow is not null)
        {
            float alive = Mathf.Max(Rpm, 0.5f * sheet);
            _underglow.LightEnergy = alive * 3f * (1f - Mathf.SmoothStep(8f, 40f, HeightAboveGround)) * (1f - CloakLevel);
        }

        // A gentle hover bob on the drawn model.
        if (Record.IsRepaired)
        {
            float hover = Mathf.Sin(_clock * 0.9f) * 0.03f * Mathf.Lerp(0.5f, 1f, Rpm);
            Transform3D md = Drawn.Local;
            md.Origin = _modelRest + new Vector3(0, hover, 0);
            Drawn.Local = md;
        }
    }

    // Interior cutaway: the cabin meshes show only from inside.
    void ShowCabin(bool inside)
    {
        // Found once, on first use.
        if (_cabinMeshes.Count == 0)
            foreach (string node in new[] { "Cabin", "CabinTrim", "Interior" })
                if (Model.FindChild(node, true, false) is Node3D mesh) _cabinMeshes.Add(mesh);

        if (inside != _cabinShown)
        {
            _cabinShown = inside;
            foreach (Node3D mesh in _cabinMeshes) mesh.Visible = inside;
        }

        CraftCloak cloak = _cloak;
        if (cloak is not null)
        {
            // From inside the skin casts its shadow only; from outside it is drawn and casts normally.
            GeometryInstance3D.ShadowCastingSetting want = inside
                ? (cloak.ShadowsOff ? GeometryInstance3D.ShadowCastingSetting.Off : GeometryInstance3D.ShadowCastingSetting.ShadowsOnly)
                : (cloak.ShadowsOff ? GeometryInstance3D.ShadowCastingSetting.Off : GeometryInstance3D.ShadowCastingSetting.On);
            foreach (MeshInstance3D skin in cloak.Skins)
                if (skin.CastShadow != want) skin.CastShadow = want;
        }

        // Outside a cloaked hull its riders stop drawing, or they would float.
        bool hide = !inside && CloakLevel > 0.05f;
        foreach (Vehicle.Seat seat in Seats)
        {
            PlayerController rider = seat.Occupant;
            if (rider is { Model: { } model })
            {
                // Add returns false for a rider already hidden, so each rider's model is hidden
                // only once.
                if (hide && _hiddenRiders.Add(rider)) model.Visible = false;
            }
        }
        // When not hiding, every hidden rider is restored. When hiding, only riders no longer
        // seated here are restored.
        RestoreRiders(!hide);
    }

    void RestoreRiders(bool all)
    {
        if (_hiddenRiders.Count == 0) return;
        _hiddenRiders.RemoveWhere(rider =>
        {
            // Freed riders are simply dropped from the set.
            if (!GodotObject.IsInstanceValid(rider)) return true;
            if (!all && rider.CurrentSeat is { } seat && seat.Vehicle == this) return false;
            if (rider.Model is { } model) model.Visible = true;
            return true;
        });
    }

    // A rider who leaves a seat is shown again.
    protected override void OnSeatChanged(Vehicle.Seat seat) => RestoreRiders(false);

    // Leaving the tree restores every hidden rider.
    public override void _ExitTree()
    {
        RestoreRiders(true);
        // Riders are restored before the base exit runs, while the seats still name them.
        base._ExitTree();
    }

    // ---- lights --------------------------------------------------------------------------------------------

    void BuildLights()
    {
        // The cabin light, off until someone pilots.
        if (Model.FindChild("Light_Cabin", true, false) is Node3D cabin)
            cabin.AddChild(_cabinLight = new OmniLight3D
            {
                Name = "CabinLight", LightColor = new Color(0.65f, 0.85f, 1f),
                OmniRange = 3.6f, LightEnergy = 0f, ShadowEnabled = false,
            });

        // The underglow points straight down from the exhaust and casts no shadow.
        if (Model.FindChild("Exhaust", true, false) is Node3D exhaust)
            exhaust.AddChild(_underglow = new SpotLight3D
            {
                Name = "Underglow", LightColor = new Color(0.62f, 0.82f, 1f),
                SpotRange = 45f, SpotAngle = 50f, SpotAngleAttenuation = 0.6f,
                LightEnergy = 0f, ShadowEnabled = false,
                Rotation = new Vector3(-Mathf.Pi / 2, 0, 0),
            });
    }
}
