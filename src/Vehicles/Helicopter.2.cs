using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.World;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// The player's helicopter. Easy flight holds the machine level by itself; advanced flight puts the
/// cyclic on the mouse, the pedals on A/D and the collective on W/S, and nothing levels it. Door
/// guns, a chin sensor turret and a searchlight are fitted when the model carries them.
/// </summary>
public sealed partial class Helicopter : Vehicle
{
    public const int FlagEngineOn = 1;
    public const int FlagStarting = 2;
    public const int FlagVortexRing = 4;
    public const int FlagBoost = 8;
    public const int FlagSearchlight = 16;

    [Export] public float AeroMouseGain { get; set; } = 0.0045f;
    [Export] public float AeroRateGain { get; set; } = 8f;
    [Export] public float AirframeMass { get; set; } = 1100f;
    [Export] public float MaxThrustRatio { get; set; } = 2.1f;
    [Export] public float MaxPitchDegrees { get; set; } = 26f;
    [Export] public float MaxRollDegrees { get; set; } = 33f;
    [Export] public float AttitudeFrequency { get; set; } = 3.4f;
    [Export] public float AttitudeDamping { get; set; } = 0.95f;
    [Export] public float MaxYawRateDegrees { get; set; } = 90f;
    [Export] public float MouseYawGain { get; set; } = 0.0035f;
    [Export] public float ClimbRate { get; set; } = 7.5f;
    [Export] public float SinkRate { get; set; } = 6f;
    [Export] public float CollectiveSlew { get; set; } = 1.4f;
    [Export] public Vector3 DragForward { get; set; } = new Vector3(9f, 14f, 1.05f);
    [Export] public float DragBackward { get; set; } = 4f;
    [Export] public float BoostThrust { get; set; } = 0.3f;
    [Export] public float BoostPitchDegrees { get; set; } = 40f;
    [Export] public float BoostFuelFactor { get; set; } = 2.5f;

    public HelicopterProfile Profile { get; private set; } = HelicopterProfile.Wren6;
    public float RotorRadius { get; private set; } = 4.165f;
    public float TailRotorRadius { get; private set; } = 0.75f;
    public float HeightAboveGround { get; private set; } = 100f;

    /// <summary>The pilot's flight mode: easy or advanced.</summary>
    public bool AdvancedFlight => _advanced;

    /// <summary>True while the local pilot flies in advanced mode and is not free-looking.</summary>
    public bool ChasesAttitude => _advanced && IsLocallyPiloted && !FreeLook;

    private bool _advanced;
    private float _mousePitch, _mouseRoll;
    private float _pitchRate, _rollRate, _pedalIn;

    private static bool s_settingsRead;
    private static bool s_settingsHooked;
    private static bool s_wantAdvanced;
    private static bool s_invertPitch;

    private float _pitchIn;
    private float _rollIn;
    private float _collectiveIn;
    private float _mouseYaw;
    private float _yawLead;
    private float _headingTarget;
    private bool _headingCaptured;
    private float? _holdAltitude;
    private float _restTimer;
    private float _strikePhase;
    private float _vrsShake;
    private float _rotorAngle;
    private float _tailAngle;
    private bool _wasPiloted;
    private ulong _lastCrashMs;
    private float _traceIn;

    private Node3D _mainRotor;
    private Node3D _tailRotor;
    private Node3D _mainBlades;
    private Node3D _tailBlades;
    private Node3D _glass;
    private MeshInstance3D _mainDisc;
    private MeshInstance3D _tailDisc;
    private ShaderMaterial _mainDiscMat;
    private ShaderMaterial _tailDiscMat;
    private Vector3 _modelRest;
    private RotorAudio _audio;
    private RotorWash _wash;

    private Vector3 _hubLocal = new Vector3(0f, 2.62f, 0.1f);
    private Vector3 _tailHubLocal = new Vector3(-0.24f, 1.86f, 5.3f);
    private Basis _tailRest = Basis.Identity;
    private Basis _tailBody = Basis.Identity;
    private Basis _mainRotorRest = Basis.Identity;

    private const float SkidFriction = 0.9f;
    private const float ShovedSkidFriction = 0.12f;
    private readonly PhysicsMaterial _skids = new PhysicsMaterial { Friction = 0.9f, Bounce = 0.05f };
    private readonly List<DoorGun> _doorGuns = new List<DoorGun>();

    private Vector3 _lastVelocity;
    private int _lastContacts;
    private ulong _rotorStrikeMs;

    private static readonly bool Trace = Array.IndexOf(OS.GetCmdlineUserArgs(), "--heli-trace") >= 0;

    /// <summary>The controls-menu toggle, read once and re-read whenever the settings change.</summary>
    private static void ReadFlightSettings()
    {
        // s_settingsRead is cleared by the settings-changed handler, so the next WantAdvanced read
        // comes back here. The handler is hooked only once for the whole process, however many
        // helicopters are created.
        if (!s_settingsRead)
        {
            s_settingsRead = true;
            if (!s_settingsHooked)
            {
                s_settingsHooked = true;
                GameSettings.OnSettingsChanged += () => s_settingsRead = false;
            }
        }
        // Read on every call, including a call that finds the flag already set, so
        // ToggleFlightMode can force a fresh read straight after saving.
        s_wantAdvanced = GameSettings.HeliAdvancedFlight;
        s_invertPitch = GameSettings.HeliInvertPitch;
    }
    private static bool WantAdvanced { get { if (!s_settingsRead) ReadFlightSettings(); return s_wantAdvanced; } }
    private void ToggleFlightMode()
    {
        GameSettings.HeliAdvancedFlight = !WantAdvanced;
        GameSettings.Save();
        ReadFlightSettings();
        // Switching to easy while not upright only takes hold once the machine is the right way up.
        Field?.Tell(Pilot, s_wantAdvanced
            ? "Advanced flight: the mouse flies the cyclic, A/D the pedals, W/S the collective. Nothing levels it for you."
            : GlobalBasis.Y.Y > 0.8f ? "Easy flight: the aircraft holds itself level." : "Easy flight takes over once you are the right way up.");
    }

    /// <summary>Switch what this aircraft is doing. Advanced flight starts at once; easy flight only
    /// takes over once the machine is upright, or when nobody here is flying it.</summary>
    private void UpdateFlightMode(Basis b)
    {
        bool mine = IsLocallyPiloted;
        bool want = mine && WantAdvanced;
        // The toggle only counts for the local pilot. A machine flown by somebody else, or by
        // nobody, always tries to go back to easy flight.
        if (want == _advanced) return;
        if (want)
        {
            _advanced = true;
            _holdAltitude = null;
            // Inherit where it is going, so the handover is smooth.
            var w = b.Transposed() * AngularVelocity;
            // Body pitch rate is about X, and roll is about -Z in the sign advanced flight uses,
            // so the rates start from the turn the airframe already has.
            _pitchRate = w.X;
            _rollRate = -w.Z;
            _mousePitch = _mouseRoll = 0f;
            _pedalIn = 0f;
        }
        else if (!mine || b.Y.Y > 0.8f)
        {
            _advanced = false;
            _headingCaptured = false;
            _mousePitch = _mouseRoll = 0f;
        }
    }

    /// <summary>One mouse event's worth of cyclic, accumulated and spent by the next physics tick
    /// (see <see cref="ReadAdvancedInput"/>).</summary>
    private void AccumulateCyclic(Vector2 relative)
    {
        if (!s_settingsRead) ReadFlightSettings();
        float gain = AeroMouseGain * GameSettings.MouseSensitivity;
        _mousePitch += relative.Y * gain * (s_invertPitch ? -1f : 1f);
        _mouseRoll += relative.X * gain;
    }

    /// <summary>Advanced flight's inputs: accumulated mouse motion becomes pitch and roll rate
    /// demands, A/D the pedals, W/S the collective.</summary>
    private void ReadAdvancedInput(float dt, bool live)
    {
        float pitchMax = Mathf.DegToRad(Profile.AeroPitchRateDegrees), rollMax = Mathf.DegToRad(Profile.AeroRollRateDegrees);
        if (!live) _mousePitch = _mouseRoll = 0f;
        // The stored mouse motion is spent as a rate over this tick, clamped to the profile's
        // maximum rate. What is left over is kept but clamped to a tenth of a second's worth of
        // that rate, so a large flick cannot be paid out for long after the hand has stopped.
        float pitchDemand = Mathf.Clamp(_mousePitch / dt, -pitchMax, pitchMax);
        float rollDemand = Mathf.Clamp(_mouseRoll / dt, -rollMax, rollMax);
        _mousePitch = Mathf.Clamp(_mousePitch - pitchDemand * dt, -pitchMax * 0.1f, pitchMax * 0.1f);
        _mouseRoll = Mathf.Clamp(_mouseRoll - rollDemand * dt, -rollMax * 0.1f, rollMax * 0.1f);
        // First-order lag with a 50 ms time constant: at 60 Hz each tick moves the rate about 28%
        // of the way to the demand.
        float blend = 1f - Mathf.Exp(-dt / 0.05f);
        _pitchRate = Mathf.Lerp(_pitchRate, pitchDemand, blend);
        _rollRate = Mathf.Lerp(_rollRate, rollDemand, blend);
        // The rates are turned back into stick positions from -1 to 1 only for the meters and the
        // animated hands. The physics reads _pitchRate and _rollRate.
        _pitchIn = Mathf.Clamp(-_pitchRate / pitchMax, -1f, 1f);
        _rollIn = Mathf.Clamp(_rollRate / rollMax, -1f, 1f);
        // Pedals are the keyboard's alone.
        float pedal = live ? Input.GetAxis(Interned.Name("move_left"), Interned.Name("move_right")) : 0f;
        // The pedals slew at 4 per second, so going from full left to full right takes half a
        // second.
        _pedalIn = Mathf.MoveToward(_pedalIn, pedal, 4f * dt);
        // W/Jump climbs, S/Crouch descends.
        bool climb = live && (Input.IsActionPressed(Interned.Name("move_forward")) || Input.IsActionPressed(Interned.Name("jump")));
        bool descend = live && (Input.IsActionPressed(Interned.Name("move_back")) || Input.IsActionPressed(Interned.Name("crouch")));
        _collectiveIn = (climb ? 1f : 0f) - (descend ? 1f : 0f);
    }

    /// <summary>Advanced-flight attitude: rate command against the measured body turn rates, with
    /// the pedals and a weathercock term on yaw.</summary>
    private Vector3 AdvancedAttitude(Vector3 w, Vector3 local)
    {
        float pitching = AeroRateGain * (_pitchRate - w.X);
        float rolling = AeroRateGain * (-_rollRate - w.Z);
        float rudder = -_pedalIn * Mathf.DegToRad(MaxYawRateDegrees);
        float hSpeed = new Vector2(local.X, local.Z).Length();
        // Weathercock: the fin meeting air.
        float weathercock = -Mathf.Clamp(hSpeed > 3f ? Mathf.Atan2(local.X, -local.Z) : 0f, -0.6f, 0.6f) *
                            Mathf.SmoothStep(10f, 40f, hSpeed) * 1.2f;
        // Yaw is a rate loop with gain 6 on the body's yaw rate, unlike pitch and roll, which use
        // AeroRateGain.
        float yaw = 6f * (rudder + weathercock - w.Y);
        return new Vector3(pitching, yaw, rolling);
    }

    /// <summary>Advanced flight's collective: nothing without a pilot, a governed fallback while the
    /// rotor cannot lift, otherwise the stick climbs or descends and releasing it asks for hover thrust.</summary>
    private void StepAdvancedCollective(float dt, bool grounded, float thrustAvailable, Vector3 up)
    {
        float target;
        bool lifting = Engine == EngineState.Running && Rpm > 0.8f;
        if (Pilot == null)
        {
            target = 0f;
        }
        else if (!lifting && !grounded)
        {
            // Without a lifting rotor in the air, W asks for 0.95, S for nothing, and released the
            // collective is governed on rotor speed: 0.45 at Rpm 1, falling 0.04 for every 0.01 of
            // overspeed, within 0.05 to 0.85. An overspeeding rotor is loaded to bring it back
            // down.
            target = _collectiveIn > 0f ? 0.95f : _collectiveIn < 0f ? 0f : Mathf.Clamp(0.45f + (Rpm - 1f) * 4f, 0.05f, 0.85f);
        }
        else
        {
            float gravity = (float)ProjectSettings.GetSetting("physics/3d/default_gravity", 9.8f);
            // Thrust runs along the rotor's up, so a tilted machine needs 1/up.Y of its weight to
            // hover: at 60 degrees of bank up.Y is 0.5 and the factor is 2. Below that it stops
            // growing without bound and falls back toward 1.
            float limit = up.Y >= 0.5f ? 1f / up.Y
                : (up.Y > 0f ? 1f + up.Y * 2f : 1f);
            // The hover share is weight times the tilt factor over the thrust on offer, within 0
            // to 1. A rotor offering a newton or less gives 0 rather than dividing by almost
            // nothing.
            float hover = thrustAvailable > 1f ? Mathf.Clamp(Mass * gravity * limit / thrustAvailable, 0f, 1f) : 0f;
            // On the ground with the stick released the collective goes to zero rather than hover,
            // so a parked machine does not lift off by itself.
            target = _collectiveIn > 0f ? 1f : _collectiveIn < 0f ? 0f : grounded ? 0f : hover;
        }
        float slewRate = CollectiveSlew * (1f + 1.2f * Boost);
        Collective = Mathf.MoveToward(Collective, target, slewRate * dt);
    }

    public Node3D GlassNode => _glass;

    public enum EngineState
    {
        Off,
        Starting,
        Running,
    }

    public EngineState Engine { get; private set; } = EngineState.Off;
    public float Collective { get; private set; }
    public bool VortexRing { get; private set; }
    /// <summary>Holding sprint: the engine is run past its governor for more thrust and a steeper
    /// nose, at the cost of fuel.</summary>
    public float Boost { get; private set; }
    /// <summary>
    /// The layout is read from the model once and cached.
    /// </summary>
    protected override IReadOnlyList<SeatSpec> SeatLayout => _layout ?? (_layout = ReadSeats());
    private List<SeatSpec> _layout;

    /// <summary>The seats authored on the model, by node name: pilot first, co-pilot second, then
    /// every other seat in model order.</summary>
    private List<SeatSpec> ReadSeats()
    {
        var names = new List<string>();
        Collect(Model, names);
        var ordered = new List<string>();
        ordered.AddRange(names.FindAll(n => n == "Seat_Pilot"));
        ordered.AddRange(names.FindAll(n => n == "Seat_Copilot"));
        // Pilot first, then co-pilot, then the rest in model order. The helm flag goes to the
        // pilot seat only, and bench seats are flagged differently from all others.
        ordered.AddRange(names.FindAll(n => n != "Seat_Pilot" && n != "Seat_Copilot"));
        return ordered.ConvertAll(n => new SeatSpec(n, SeatLabel(n), n == "Seat_Pilot",
            n.StartsWith("Seat_Bench", StringComparison.Ordinal), false,
            !n.StartsWith("Seat_Bench", StringComparison.Ordinal)));
        void Collect(Node node, List<string> into)
        {
            foreach (var child in node.GetChildren())
            {
                var name = (string)child.Name;
                if (name.StartsWith("Seat_", StringComparison.Ordinal)) into.Add(name);
                Collect(child, into);
            }
        }
    }

    private static string SeatLabel(string node) => node switch
    {
        "Seat_Pilot" => "Pilot",
        "Seat_Copilot" => "Co-pilot",
        "Seat_GunnerL" => "Left door gun",
        "Seat_GunnerR" => "Right door gun",
        _ when node.StartsWith("Seat_BenchL", StringComparison.Ordinal) => "Left bench",
        _ when node.StartsWith("Seat_BenchR", StringComparison.Ordinal) => "Right bench",
        _ => node.StartsWith("Seat_Troop", StringComparison.Ordinal) ? "Cabin" : "Seat",
    };

    public override void _Ready()
    {
        Profile = HelicopterProfile.For(Record.SpecId);
        AirframeMass = Profile.Mass;
        MaxThrustRatio = Profile.MaxThrustRatio;
        MaxPitchDegrees = Profile.MaxPitchDegrees;
        MaxRollDegrees = Profile.MaxRollDegrees;
        AttitudeFrequency = Profile.AttitudeFrequency;
        MaxYawRateDegrees = Profile.MaxYawRateDegrees;
        ClimbRate = Profile.ClimbRate;
        SinkRate = Profile.SinkRate;
        CollectiveSlew = Profile.CollectiveSlew;
        DragForward = Profile.Drag;
        DragBackward = Profile.DragBackward;
        BoostPitchDegrees = Profile.BoostPitchDegrees;
        BoostThrust = Profile.BoostThrust;
        BoostFuelFactor = Profile.BoostFuelFactor;
        SeatPelvisOffset = Profile.SeatPelvisOffset;
        Mass = AirframeMass;
        CenterOfMassMode = CenterOfMassModeEnum.Custom;
        CenterOfMass = Profile.CentreOfMass;
        Inertia = Profile.Inertia;
        PhysicsMaterialOverride = _skids;
        ContactMonitor = true;
        MaxContactsReported = 6;
        LinearDamp = 0f;
        AngularDamp = 0.6f;
        base._Ready();

        _mainRotor = Model.FindChild("MainRotor", true, false) as Node3D;
        _tailRotor = Model.FindChild("TailRotor", true, false) as Node3D;
        _mainBlades = Model.FindChild("MainRotorBlades", true, false) as Node3D;
        _tailBlades = Model.FindChild("TailRotorBlades", true, false) as Node3D;
        _glass = Model.FindChild("Glass", true, false) as Node3D;
        _mainRotorRest = _mainRotor?.Basis ?? Basis.Identity;
        _tailRest = _tailRotor?.Basis ?? Basis.Identity;
        _modelRest = Drawn.Local.Origin;

        MeasureRotors();
        FindDoorGuns();
        FindFlir();
        FindSearchlight();
        BuildDiscs();

        // Audio and the wash are views only, so a headless server has none.
        if (!App.LaunchOptions.Headless)
        {
            _audio = new RotorAudio
            {
                Name = "RotorAudio",
                Position = _hubLocal + new Vector3(0f, -0.6f, 0f),
                BladePassHz = Profile.MainRotorRadPerSec / Mathf.Tau * Profile.MainBlades,
                TailHz = Profile.TailRotorRadPerSec / Mathf.Tau * Profile.TailBlades,
                Reach = Profile.AudioUnitSize,
            };
            AddChild(_audio);
            _wash = new RotorWash { Name = "RotorWash", Reach = RotorRadius * 4f };
            AddChild(_wash);
        }

        ApplyRecord();
    }

    private void MeasureRotors()
    {
        if (_mainRotor != null) _hubLocal = RelativeTransform(_mainRotor, this).Origin;
        if (_tailRotor != null)
        {
            var t = RelativeTransform(_tailRotor, this);
            _tailHubLocal = t.Origin;
            _tailBody = t.Basis.Orthonormalized();
        }
        RotorRadius = BladeRadius(_mainBlades, RotorRadius);
        TailRotorRadius = BladeRadius(_tailBlades, TailRotorRadius);
    }

    /// <summary>Half the largest extent of the blades' bounds, or the fallback when they are not drawn geometry.</summary>
    internal static float BladeRadius(Node3D blades, float fallback)
    {
        if (blades is not VisualInstance3D visual) return fallback;
        var size = visual.GetAabb().Size;
        // Half the largest extent of the bounds. For a flat blade set that is the rotor radius.
        return Mathf.Max(size.X, Mathf.Max(size.Y, size.Z)) * 0.5f;
    }

    protected override void BuildShapes()
    {
        // The model's own hulls are the collider once they exist.
        if (BuildHullsFromModel()) return;
        // Fallback primitives: an egg-shaped cabin, the tail boom and fin, and the skids.
        var points = new List<Vector3>();
        for (int i = 0; i <= 6; i++)
        {
            float polar = Mathf.Pi * i / 6f;
            for (int j = 0; j < 10; j++)
            {
                float az = Mathf.Tau * j / 10f;
                float nx = Mathf.Sin(polar) * Mathf.Cos(az);
                float ny = Mathf.Sin(polar) * Mathf.Sin(az);
                float nz = Mathf.Cos(polar);
                points.Add(EggPoint(nx, ny, nz));
            }
        }
        AddShape(new ConvexPolygonShape3D { Points = points.ToArray() }, Transform3D.Identity);
        // Tail boom and fin.
        AddShape(new BoxShape3D { Size = new Vector3(0.34f, 0.34f, 4.4f) },
            new Transform3D(new Basis(Vector3.Right, Mathf.DegToRad(-3f)), new Vector3(0f, 1.74f, 3.05f)));
        AddShape(new BoxShape3D { Size = new Vector3(0.08f, 1.6f, 0.7f) },
            new Transform3D(Basis.Identity, new Vector3(0f, 2f, 5.35f)));
        // Landing skids.
        foreach (float side in new[] { -1f, 1f })
        {
            AddShape(new BoxShape3D { Size = new Vector3(0.11f, 0.4f, 2.75f) },
                new Transform3D(Basis.Identity, new Vector3(side * 1.0f, 0.205f, 0.1f)));
            AddShape(new BoxShape3D { Size = new Vector3(0.45f, 0.08f, 1.8f) },
                new Transform3D(Basis.Identity, new Vector3(side * 0.98f, 0.77f, 0.02f)));
        }
    }

    /// <summary>A point on the cabin's egg-shaped hull for a unit direction: an ellipsoid with the
    /// belly pinched in and a floor below which it is flattened.</summary>
    private static Vector3 EggPoint(float nx, float ny, float nz)
    {
        const float radialXY = 0.74f, vertical = 1.55f, depth = 0.92f;
        float sx = nx * radialXY, sy = ny * vertical, sz = nz * depth;
        if (ny < 0f)
        {
            float belly = -ny;
            sx *= 1f - 0.62f * Mathf.Pow(belly, 1.6f);
            sz = sz * (1f - 0.52f * Mathf.Pow(belly, 1.6f)) + 0.30f * belly * belly;
        }
        else
        {
            sz -= 0.10f * ny * ny;
        }
        // The floor flattens the egg at -0.82 before it is lifted by 1.45. Sphere Y is mapped to
        // model -Z, so the egg's long axis runs fore and aft.
        sz = Mathf.Max(sz, -0.82f);
        return new Vector3(sx, sz + 1.45f, -(sy + 0.30f));
    }

    public override void ApplyRecord()
    {
        bool alive = Record.IsRepaired;
        if (_mainBlades != null) _mainBlades.Visible = Record.Has("main_rotor");
        if (_tailBlades != null) _tailBlades.Visible = Record.Has("tail_rotor");
        if (_glass != null) _glass.Visible = Record.Has("airframe");
        // A broken machine sits a little lower and leans over onto one skid.
        var lean = alive ? Vector3.Zero : new Vector3(Mathf.DegToRad(-3f), 0f, Mathf.DegToRad(7f));
        // The existing scale of the model is kept while the lean and the drop are applied.
        Drawn.Local = new Transform3D(Basis.FromEuler(lean, EulerOrder.Yxz) * Basis.FromScale(Drawn.Local.Basis.Scale),
            alive ? _modelRest : _modelRest + new Vector3(0f, -0.12f, 0f));
        // A broken machine does not keep its engine running.
        if (!alive && Engine != EngineState.Off) { Engine = EngineState.Off; _holdAltitude = null; }
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event is InputEventMouseMotion motion && Input.MouseMode == Input.MouseModeEnum.Captured
            && IsLocallyPiloted && !FreeLook)
        {
            if (_advanced) AccumulateCyclic(motion.Relative);
            else _mouseYaw -= motion.Relative.X * MouseYawGain * GameSettings.MouseSensitivity;
        }
    }

    public override bool FreeLook => IsLocallyPiloted && Input.IsActionPressed(Interned.Name("aim"));
    public override bool CameraChases => IsLocallyPiloted && !FreeLook;
    public override bool EngineOn => Engine != EngineState.Off;
    public override float CameraDistance => Profile.CameraDistance;
    public override float CameraHeight => Profile.CameraHeight;
    public float YawLead => _yawLead;
    /// <summary>Mouse yaw not yet taken up by the heading controller.</summary>
    public float PendingMouseYaw => _mouseYaw;
    public float EffectiveYawLead => Mathf.Clamp(_yawLead + _mouseYaw, -0.8f, 0.8f);
    /// <summary>Easy flight's heading lead or advanced flight's pedal command.</summary>
    public override float RequestedTurn =>
        _advanced ? _pedalIn : -Mathf.Clamp((_yawLead + _mouseYaw) / 0.8f, -1f, 1f);
    public float RequestedTurnDegrees => -Mathf.RadToDeg(EffectiveYawLead);
    public override float NormalizedTurnRate =>
        -Mathf.Clamp(AngularVelocity.Y / Mathf.DegToRad(MaxYawRateDegrees), -1f, 1f);
    public override float ThrottleMeter => Collective;
    public override float BrakeMeter => _collectiveIn < 0f ? -_collectiveIn : 0f;
    public override float PitchDemand => _pitchIn;
    /// <summary>Right hand on the cyclic grip, left hand on the collective grip, offset by the
    /// current stick positions. A door gunner's hands stay on his gun's grips.</summary>
    public override bool HandTargets(Seat seat, out Vector3 left, out Vector3 right)
    {
        left = right = Vector3.Zero;
        if (DoorGunAt(seat) is { } gun) return gun.Grips(DrawnBody, out left, out right);
        // Only seats 0 and 1 have flight controls for the hands.
        if (seat.Index > 1) return false;
        var cyclicGrip = Profile.CyclicGrip + new Vector3(-_rollIn * 0.04f, 0f, -_pitchIn * 0.05f);
        var collectiveGrip = Profile.CollectiveGrip + new Vector3(0f, Collective * 0.07f, 0f);
        var body = DrawnBody * seat.Local;
        right = body * cyclicGrip;
        left = body * collectiveGrip;
        return true;
    }
    /// <summary>Feet on the pedals, pushed by the requested turn: only the two front seats have them.</summary>
    public override bool FootTargets(Seat seat, out Vector3 left, out Vector3 right)
    {
        left = right = Vector3.Zero;
        if (seat.Index > 1 || Profile.PedalFoot is not { } pedal || DoorGunAt(seat) != null) return false;
        float rudder = RequestedTurn * 0.03f;
        var body = DrawnBody * seat.Local;
        right = body * new Vector3(pedal.X, pedal.Y, pedal.Z - rudder);
        left = body * new Vector3(-pedal.X, pedal.Y, pedal.Z + rudder);
        return true;
    }
    public override float RollDemand => _rollIn;
    /// <summary>Body bank, read off where world-up has gone in the cabin.</summary>
    public override float RollAngle
    {
        // Bank from where the body's X axis sits in world up, against its Y axis. This stays valid
        // when inverted.
        get { var b = GlobalBasis.Orthonormalized(); return Mathf.Atan2(-b.X.Y, b.Y.Y); }
    }
    public override bool BoostActive => Boost > 0.05f;
    public float PitchInput => _pitchIn;
    public float RollInput => _rollIn;
    public float CollectiveInput => _collectiveIn;
    protected override (Vector3 Centre, Vector3 Size)? ImpactBox => (Profile.ImpactCentre, Profile.ImpactSize);
    private void ReadInput(float dt)
    {
        var occupant = Pilot;
        bool piloting = occupant != null && occupant == LocalPlayer && occupant.InputEnabled && !occupant.IsDead;
        // Boost needs a running engine and fuel in the tank.
        bool demanded = piloting && Input.IsActionPressed(Interned.Name("sprint")) && Engine == EngineState.Running && Record.Fuel > 0f;
        // Boost rises at 1.2 per second and falls at 2 per second.
        Boost = Mathf.MoveToward(Boost, demanded ? 1f : 0f, (demanded ? 1.2f : 2f) * dt);
        // Advanced mode reads its own mapping.
        if (_advanced) { ReadAdvancedInput(dt, piloting); return; }
        float fwd = piloting ? Input.GetAxis(Interned.Name("move_back"), Interned.Name("move_forward")) : 0f;
        float strafe = piloting ? Input.GetAxis(Interned.Name("move_left"), Interned.Name("move_right")) : 0f;
        float up = piloting ? (Input.IsActionPressed(Interned.Name("jump")) ? 1f : 0f)
            - (Input.IsActionPressed(Interned.Name("crouch")) ? 1f : 0f) : 0f;
        _pitchIn = Mathf.MoveToward(_pitchIn, fwd, 3.5f * dt);
        _rollIn = Mathf.MoveToward(_rollIn, strafe, 4f * dt);
        _collectiveIn = up;
    }

    public override void ToggleEngine()
    {
        if (Engine != EngineState.Off) { Engine = EngineState.Off; _holdAltitude = null; return; }
        if (!Record.IsRepaired) { Field?.Tell(Pilot, "It will not start until it is repaired."); return; }
        if (Record.Fuel <= 0f) { Field?.Tell(Pilot, "The tank is dry."); return; }
        Engine = EngineState.Starting;
    }
    protected override void Simulate(float dt)
    {
        // Mid-shove the skids lose nearly all friction so the airframe slides cleanly.
        float wantedFriction = RecentlyShoved ? ShovedSkidFriction : SkidFriction;
        // The skid material is shared by every contact, so the friction is written only when it
        // changes.
        if (_skids.Friction != wantedFriction) _skids.Friction = wantedFriction;
        var xf = GlobalTransform;
        var basis = xf.Basis.Orthonormalized();
        UpdateFlightMode(basis);
        ReadInput(dt);
        var up = basis.Y;
        var forward = -basis.Z;
        var right = basis.X;
        var v = LinearVelocity;
        float gravity = (float)ProjectSettings.GetSetting("physics/3d/default_gravity", 9.8f);
        float weight = Mass * gravity;
        HeightAboveGround = ProbeGround(xf.Origin);
        bool grounded = HeightAboveGround < 0.25f;

        // A pilot who has left gets the machine shut down behind him.
        bool hasPilot = Pilot != null;
        // Only on the tick the pilot's seat empties: the engine stops, the hold altitude and yaw
        // lead are dropped, and the searchlight goes off unless the second seat is still occupied.
        if (_wasPiloted && !hasPilot)
        {
            Engine = EngineState.Off;
            _holdAltitude = null;
            _yawLead = 0f;
            if (Seats.Count <= 1 || Seats[1].Occupant == null) _searchlightOn = false;
        }
        _wasPiloted = hasPilot;

        StepEngine(dt, v, up);
        var horizontal = new Vector3(v.X, 0f, v.Z);
        float hSpeed = horizontal.Length();

        float forwardAirspeed = -v.Dot(up);
        // Available lift goes as rotor speed squared, so at Rpm 0.8 the rotor gives 64% of its
        // full lift.
        float disc = Rpm * Rpm;
        // Ground effect near the ground, a little extra lift from forward speed, thinning with altitude.
        float diskMargin = RotorRadius * 2f;
        // Ground effect: up to 18% more lift at the ground, falling off with the square of the
        // height up to a rotor diameter (at least 1 m). With radius 4.165, at 4.165 m up the gain
        // is 0.18 × 0.25, or 4.5%.
        float groundEffect = 1f + 0.18f * Mathf.Pow(Mathf.Clamp(1f - HeightAboveGround / Mathf.Max(diskMargin, 1f), 0f, 1f), 2f);
        float ram = 1f + 0.10f * Mathf.SmoothStep(5f, 13f, hSpeed);
        // Lift thins exponentially with height above Y = 0, with a 9000 m scale, so at 900 m it is
        // about 90%.
        float altitudeFactor = Mathf.Exp(-Mathf.Max(0f, GlobalPosition.Y) / 9000f);
        // Vortex ring: descending fast through its own wash at low forward speed costs lift.
        float vrs = 0.3f * Mathf.SmoothStep(4.5f, 9f, forwardAirspeed) * (1f - Mathf.SmoothStep(4f, 8f, hSpeed));
        VortexRing = vrs > 0.08f && Collective > 0.3f;
        float thrustAvailable = disc * groundEffect * ram * altitudeFactor * (1f - vrs);
        // Full thrust is MaxThrustRatio times the weight, 2.1 × by default, raised by up to
        // BoostThrust (30%) while boosting.
        float maxThrust = MaxThrustRatio * weight * (1f + BoostThrust * Boost);
        if (_advanced) StepAdvancedCollective(dt, grounded, maxThrust * thrustAvailable, up);
        else StepCollective(dt, grounded, v, up, maxThrust * thrustAvailable, xf.Origin.Y);

        Vector3 torque;
        // Lift: collective scaled by what the rotor can give right now, along the rotor's up.
        float thrust = Collective * maxThrust * thrustAvailable;
        ApplyCentralForce(up * thrust);

        // Drag: squared and signed in the airframe's own axes, different forward and backward.
        var local = basis.Transposed() * v;
        float inflowSide = -local.Z, descent = v.Y;
        // Drag is quadratic and signed on each axis. The vertical term acts on world-vertical
        // speed, and in advanced flight it is scaled by up.Y², so a machine on its side or upside
        // down does not get the level-flight brake on its vertical speed.
        float vertical = -DragForward.Y * descent * Mathf.Abs(descent);
        if (_advanced) vertical *= up.Y * up.Y;
        Vector3 aero = basis.X * (-DragForward.X * local.X * Mathf.Abs(local.X))
            + basis.Z * (-(inflowSide > 0f ? DragForward.Z : DragBackward) * local.Z * Mathf.Abs(local.Z))
            + Vector3.Up * vertical;
        ApplyCentralForce(aero);

        // Attitude: control authority follows the rotor, and on the ground how much of the weight it carries.
        float attitude = Mathf.Clamp(thrust / weight, 0f, 1f);
        float damper = disc * (grounded ? attitude * attitude : 1f);
        var bodyW = basis.Transposed() * AngularVelocity;
        float pitch = Mathf.Asin(Mathf.Clamp(forward.Y, -1f, 1f));
        float roll = Mathf.Asin(Mathf.Clamp(-right.Y, -1f, 1f));
        float heading = Mathf.Atan2(-forward.X, -forward.Z);
        float pitchErr, yawErr, rollErr;
        if (_advanced)
        {
            var stick = AdvancedAttitude(bodyW, local);
            pitchErr = stick.X; yawErr = stick.Y; rollErr = stick.Z;
            // No tail rotor, no yaw authority.
            yawErr *= Record.Has("tail_rotor") ? 1f : 0f;
        }
        else (pitchErr, yawErr, rollErr) = EasyAttitude(dt, gravity, v, hSpeed, forward, right,
            attitude, pitch, roll, heading, bodyW, grounded);

        // With no tail rotor, main rotor torque is left unopposed and grows with collective and
        // rotor speed, so the airframe spins.
        if (!Record.Has("tail_rotor")) yawErr += 2.5f * Collective * disc; // main rotor torque, unopposed
        // The vortex ring shakes the airframe.
        _vrsShake += dt * 17f;
        float shake = vrs * 3f;
        pitchErr += Mathf.Sin(_vrsShake * 1.3f) * shake;
        rollErr += Mathf.Sin(_vrsShake * 1.7f + 1f) * shake;
        torque = new Vector3(
            pitchErr * Inertia.X * damper,
            yawErr * Inertia.Y * Mathf.Max(damper, 0.15f * Rpm),
            rollErr * Inertia.Z * damper);
        ApplyTorque(basis * torque);
        CheckRotorStrike(dt, xf);
        StepRest(dt);
        if (Trace)
        {
            _traceIn -= dt;
            if (_traceIn <= 0f)
            {
                _traceIn = 0.5f;
                GD.Print($"[heli] {(_advanced ? "adv" : "easy")} pos={xf.Origin.Snapped(Vector3.One * 0.01f)} " +
                    $"pitch={Mathf.RadToDeg(pitch):0.0} roll={Mathf.RadToDeg(RollAngle):0.0} up.y={up.Y:0.00} " +
                    $"hdg={Mathf.RadToDeg(heading):0} v={v.Snapped(Vector3.One * 0.01f)} " +
                    $"w={AngularVelocity.Snapped(Vector3.One * 0.01f)} agl={HeightAboveGround:0.00} " +
                    $"gnd={grounded} rpm={Rpm:0.00} col={Collective:0.00} thrust/w={thrust / weight:0.00} " +
                    $"eng={Engine} torque={torque.Snapped(Vector3.One)} contacts={GetContactCount()}");
            }
        }
    }

    /// <summary>Easy flight's attitude controller: a pitch/roll command-attitude loop that levels
    /// the machine near the ground, plus a heading controller with a yaw lead that coordinates turns
    /// and a weathercock term.</summary>
    private (float Pitch, float Yaw, float Roll) EasyAttitude(float dt, float g, Vector3 v, float hSpeed,
        Vector3 forward, Vector3 right, float lift, float pitch, float roll, float heading, Vector3 w, bool grounded)
    {
        var horizontalForward = new Vector3(forward.X, 0f, forward.Z).Normalized();
        var horizontalRight = new Vector3(right.X, 0f, right.Z).Normalized();
        float longSpeed = v.Dot(horizontalForward);
        float latSpeed = v.Dot(horizontalRight);
        // Agility fades from 1 to 0 between 12 and 22 m/s. With the stick released, the attitude
        // leans against its own drift, up to 0.21 rad (about 12 degrees), so a slow machine brakes
        // itself to a hover.
        float agi = 1f - Mathf.SmoothStep(12f, 22f, hSpeed);
        float pitchDemand = -_pitchIn * Mathf.DegToRad(Mathf.Lerp(MaxPitchDegrees, BoostPitchDegrees, Boost))
            + (1f - Mathf.Abs(_pitchIn)) * agi * Mathf.Clamp(longSpeed * 0.016f, -0.21f, 0.21f);
        float rollDemand = _rollIn * Mathf.DegToRad(MaxRollDegrees)
            + (1f - Mathf.Abs(_rollIn)) * agi * Mathf.Clamp(-latSpeed * 0.02f, -0.21f, 0.21f);
        // Near the ground and lightly loaded, the machine is not asked to change its attitude.
        float askLevel = 1f - Mathf.SmoothStep(0.5f, 2f, HeightAboveGround);
        float askHover = 1f - askLevel * (1f - Mathf.SmoothStep(0.6f, 1f, lift));
        pitchDemand = Mathf.Lerp(pitch, pitchDemand, askHover);
        rollDemand = Mathf.Lerp(roll, rollDemand, askHover);
        // Second-order attitude loop: natural frequency wn and damping ratio AttitudeDamping. With
        // the defaults, 3.4 rad/s and 0.95, the proportional gain is 11.56 and the rate gain 6.46.
        float wn = AttitudeFrequency;
        float inertial = 2f * AttitudeDamping * wn;
        float pitchErr = wn * wn * (pitchDemand - pitch) - inertial * w.X;
        // Roll error is negated because positive roll demand maps to negative torque about body Z.
        float rollErr = -(wn * wn * (rollDemand - roll)) - inertial * w.Z;
        // Heading governance: recaptured when the controller starts, or when resting on the ground spun down.
        if (!_headingCaptured || (grounded && Rpm < 0.5f))
        {
            _headingTarget = heading;
            _headingCaptured = true;
            _yawLead = 0f;
        }
        // A banked machine in forward flight turns with its bank.
        float targetRate = hSpeed > 1f
            ? g * Mathf.Tan(Mathf.Clamp(roll, -0.8f, 0.8f)) / Mathf.Max(hSpeed, 12f)
                * Mathf.SmoothStep(8f, 25f, hSpeed) : 0f;
        _headingTarget += _mouseYaw - targetRate * dt;
        _mouseYaw = 0f;
        // Mouse yaw is spent into the target once. The lead is wrapped to ±π and then clamped to
        // ±0.8 rad, and the target is pulled back with it, so the target never runs more than 0.8
        // rad ahead of the nose.
        float lead = Mathf.Wrap(_headingTarget - heading, -Mathf.Pi, Mathf.Pi);
        lead = Mathf.Clamp(lead, -0.8f, 0.8f);
        _headingTarget = heading + lead;
        _yawLead = lead;
        float maxYaw = Mathf.DegToRad(MaxYawRateDegrees);
        // The commanded yaw rate is 3.5 times the lead, limited to MaxYawRateDegrees. At 90°/s
        // that limit is reached at a lead of about 0.45 rad.
        float commandedYawRate = Mathf.Clamp(lead * 3.5f, -maxYaw, maxYaw);
        float weathercock = Mathf.Clamp(hSpeed > 3f ? Mathf.Wrap(Mathf.Atan2(-v.X, -v.Z) - heading, -Mathf.Pi, Mathf.Pi) : 0f, -0.6f, 0.6f)
            * Mathf.SmoothStep(10f, 40f, hSpeed) * 1.2f;
        // Easy-flight yaw is zeroed without a tail rotor. Only the unopposed-torque term added by
        // the caller is left.
        float yawErr = 6f * (commandedYawRate + weathercock - w.Y) * (Record.Has("tail_rotor") ? 1f : 0f);
        return (pitchErr, yawErr, rollErr);
    }

    /// <summary>Engine and rotor: start-up, the governed rotor speed, windmilling in a descent, fuel
    /// burn and the replicated state flags.</summary>
    private void StepEngine(float dt, Vector3 v, Vector3 up)
    {
        bool hasFuel = Record.Fuel > 0f;
        // Out of fuel or not repaired, a running or starting engine quits on this tick before any
        // drive is worked out.
        if (Engine != EngineState.Off && (!hasFuel || !Record.IsRepaired))
        {
            Engine = EngineState.Off;
            Field?.Tell(Pilot, hasFuel ? "The engine has quit." : "Flame-out: the tank is dry.");
        }
        // Rotor load grows with collective and with rotor speed squared. At Rpm 1 and collective
        // 0.5 it is 0.18 per second.
        float rotorLoad = (0.03f + 0.3f * Collective) * Rpm * Rpm;
        float drive = 0f;
        switch (Engine)
        {
            case EngineState.Starting:
                // Starting drive is the profile's start torque, at most, since load plus start
                // torque can only be larger.
                drive = Mathf.Min(Profile.StartTorque, rotorLoad + Profile.StartTorque);
                // The state switches to Running at Rpm 0.97. Drive for this tick has already been
                // worked out at starting torque.
                if (Rpm >= 0.97f) Engine = EngineState.Running;
                break;
            case EngineState.Running:
                // Running drive covers the load and adds 4 per unit of Rpm below 1, capped at 0.9
                // per second. At Rpm 0.9 and collective 0.5: 0.146 + 0.4, or about 0.55.
                drive = Mathf.Clamp(rotorLoad + 4f * (1f - Rpm), 0f, 0.9f);
                break;
        }
        // Air rising through the disc in a descent spins the rotor up.
        float wind = Mathf.Max(0f, -v.Dot(up));
        // Windmilling needs the blades on. It spins the rotor up by 0.035 per m/s of air rising
        // along the rotor axis, less as collective rises, so a low-collective autorotation keeps
        // rotor speed.
        float windmill = Record.Has("main_rotor") ? 0.035f * wind * (1.2f - Collective) : 0f;
        // Rotor speed never goes below 0 or above 1.12, and a running engine is held at 1.02 on
        // the line after next.
        Rpm = Mathf.Clamp(Rpm + (drive + windmill - rotorLoad) * dt, 0f, 1.12f);
        // Switched off on the ground with the collective down, the rotor spins down.
        if (Engine == EngineState.Off && HeightAboveGround < 0.3f && Collective < 0.05f)
            Rpm = Mathf.MoveToward(Rpm, 0f, 0.08f * dt);
        if (Engine == EngineState.Running) Rpm = Mathf.Min(Rpm, 1.02f);
        if (!Record.Has("main_rotor")) Rpm = Mathf.MoveToward(Rpm, 0f, dt * 0.5f);
        if (Engine != EngineState.Off)
        {
            float burn = (Profile.FuelIdle + Profile.FuelCollective * Collective) * Mathf.Lerp(1f, BoostFuelFactor, Boost);
            // Burn is per minute: the rate is divided by 60 before multiplying by dt, and the tank
            // never goes below 0.
            Record.Fuel = Mathf.Max(0f, Record.Fuel - burn * dt / 60f);
        }
        Throttle = Collective;
        // The flags are what other machines see. The engine, vortex ring, boost above half and
        // searchlight are packed as bits.
        StateFlags = (Engine == EngineState.Running ? FlagEngineOn : 0)
            | (Engine == EngineState.Starting ? FlagStarting : 0)
            | (VortexRing ? FlagVortexRing : 0)
            | (Boost > 0.5f ? FlagBoost : 0)
            | (SearchlightOn ? FlagSearchlight : 0);
    }

    /// <summary>Height above the ground below the machine: a ray down, and the terrain height where
    /// a world is loaded.</summary>
    private float ProbeGround(Vector3 origin)
    {
        const float Reach = 12f;
        var center = origin + Vector3.Up * 0.5f;
        var query = PhysicsRayQueryParameters3D.Create(center, center + Vector3.Down * Reach, 65u);
        query.Exclude = new Godot.Collections.Array<Rid> { GetRid() };
        var hit = GetWorld3D().DirectSpaceState.IntersectRay(query);
        // The ray starts 0.5 m above the origin and reaches 12 m down, and that 0.5 m is taken
        // back off the hit distance. With no hit the gap is treated as unbounded until the terrain
        // height is checked.
        float gap = hit.Count > 0 ? center.DistanceTo(hit[Interned.Key("position")].AsVector3()) - 0.5f : float.MaxValue;
        var world = WorldRuntime.Current;
        // The terrain height wins where it is lower than the ray result. With no world loaded and
        // no hit, the gap is the ray's reach of 12 m. Below the terrain the height is clamped to
        // 0.
        if (world != null) gap = Mathf.Min(gap, origin.Y - world.HeightAt(origin.X, origin.Z));
        else if (hit.Count == 0) gap = Reach;
        return Mathf.Max(0f, gap);
    }

    /// <summary>Easy flight's collective: nothing without a pilot, a governed fallback while the
    /// rotor cannot lift, down on the ground; otherwise W climbs, S descends (gently near the
    /// ground) and releasing holds the altitude, with the thrust worked out from the acceleration
    /// the wanted climb rate needs.</summary>
    private void StepCollective(float dt, bool grounded, Vector3 v, Vector3 up, float thrustAvailable, float currentY)
    {
        float target;
        bool lifting = Engine == EngineState.Running && Rpm > 0.8f;
        if (Pilot == null)
        {
            _holdAltitude = null;
            target = 0f;
        }
        else if (!lifting && !grounded)
        {
            _holdAltitude = null;
            // Without a lifting rotor in the air, W asks for 0.95, S for nothing, and released the
            // collective is governed on rotor speed: 0.45 at Rpm 1, falling 0.04 for every 0.01 of
            // overspeed, within 0.05 to 0.85. At Rpm 1.05 that is 0.25.
            target = _collectiveIn > 0f ? 0.95f : _collectiveIn < 0f ? 0f : Mathf.Clamp(0.45f + (Rpm - 1f) * 4f, 0.05f, 0.85f);
        }
        else if (grounded && _collectiveIn <= 0f)
        {
            _holdAltitude = null;
            target = 0f;
        }
        else
        {
            // Descending within 4 m of the ground, the sink rate is limited to 0.7 + 0.9 m/s per
            // metre of height, so at 1 m up it is 1.6 m/s, which eases the touchdown. Boost speeds
            // the descent only above 4 m.
            float sink = _collectiveIn < 0f && HeightAboveGround < 4f ? Mathf.Min(SinkRate, 0.7f + HeightAboveGround * 0.9f) : SinkRate;
            float descendRate = HeightAboveGround < 4f ? sink : sink * (1f + 0.4f * Boost);
            float climb = ClimbRate * (1f + 0.6f * Boost) * _collectiveIn;
            float wantedRate;
            if (_collectiveIn > 0f) { _holdAltitude = null; wantedRate = climb; }
            else if (_collectiveIn < 0f) { _holdAltitude = null; wantedRate = -descendRate; }
            else
            {
                // The hold altitude is captured on the first tick the stick is released and kept
                // until W or S is pressed, so a release holds the height at which it happened.
                _holdAltitude ??= currentY;
                // The hold is a proportional climb of 1.5 per second on the height error, up to
                // ±2.5 m/s.
                wantedRate = Mathf.Clamp((_holdAltitude.Value - currentY) * 1.5f, -2.5f, 2.5f);
            }
            float maxAccel = Mathf.Lerp(5f, 8.5f, Boost);
            // Climb-rate error becomes a vertical acceleration with gain 2.5, limited to -4 and up
            // to between 5 and 8.5 with boost.
            float accel = Mathf.Clamp(2.5f * (wantedRate - v.Y), -4f, maxAccel);
            float gravity = (float)ProjectSettings.GetSetting("physics/3d/default_gravity", 9.8f);
            float verticalDrag = -DragForward.Y * v.Y * Mathf.Abs(v.Y);
            float liftNeeded = Mass * (gravity + accel) - verticalDrag;
            // The needed lift is divided by up.Y because thrust runs along the rotor. up.Y is
            // floored at 0.45, so a hard bank asks for at most about 2.2 times the vertical lift.
            float thrustNeeded = Mathf.Max(0f, liftNeeded) / Mathf.Max(up.Y, 0.45f);
            target = thrustAvailable > 1f ? Mathf.Clamp(thrustNeeded / thrustAvailable, 0f, 1f) : 0f;
        }
        float slewRate = CollectiveSlew * (1f + 1.2f * Boost);
        // A tilted machine (up.Y below 0.95) raises collective 1.5 times faster, so it can catch a
        // banked descent.
        if (target > Collective && up.Y < 0.95f) slewRate *= 1.5f;
        Collective = Mathf.MoveToward(Collective, target, slewRate * dt);
    }
    private void CheckRotorStrike(float dt, Transform3D xf)
    {
        // Below Rpm 0.25 the blades cannot strike anything.
        if (Rpm < 0.25f) return;
        var space = GetWorld3D().DirectSpaceState;
        var mask = HullMask;
        // Each tick casts 6 main-rotor rays and 4 tail-rotor rays, rotated by a phase advancing at
        // 7 rad/s, so over successive ticks the rays sweep the whole disc.
        _strikePhase += dt * 7f;
        if (Record.Has("main_rotor"))
        {
            var hub = xf * _hubLocal;
            for (int i = 0; i < 6; i++)
            {
                float a = _strikePhase + i * Mathf.Tau / 6f;
                var dir = xf.Basis * new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Main-rotor rays start 0.6 m out from the hub so the mast and head do not hit the
                // airframe.
                if (Ray(space, hub + dir * 0.6f, hub + dir * RotorRadius, mask))
                {
                    Field?.ReportDamage(this, Record.Health - 0.25f, Record.Spec.StageIndex("main_rotor"), "Rotor strike! The blades have gone.");
                    return;
                }
            }
        }
        if (Record.Has("tail_rotor"))
        {
            var hub = xf * _tailHubLocal;
            for (int i = 0; i < 4; i++)
            {
                float a = _strikePhase * 1.7f + i * Mathf.Tau / 4f;
                // Tail rays sweep a circle in the tail rotor's own plane, read from its authored
                // orientation.
                var dir = xf.Basis * (_tailBody * new Vector3(0f, Mathf.Cos(a), Mathf.Sin(a)));
                if (Ray(space, hub, hub + dir * TailRotorRadius, mask))
                {
                    Field?.ReportDamage(this, Record.Health - 0.15f, Record.Spec.StageIndex("tail_rotor"), "Tail rotor strike!");
                    return;
                }
            }
        }
    }
    private bool Ray(PhysicsDirectSpaceState3D space, Vector3 from, Vector3 to, uint mask)
    {
        var query = PhysicsRayQueryParameters3D.Create(from, to, mask);
        query.Exclude = new Godot.Collections.Array<Rid> { GetRid() };
        var hit = space.IntersectRay(query);
        if (hit.Count == 0) return false;
        GD.Print($"[vehicles] {Record.Id} rotor struck {hit[Interned.Key("collider")].As<Node>()?.GetPath()} " +
            $"at {hit[Interned.Key("position")].AsVector3().Snapped(Vector3.One * 0.01f)} (ray {from.Snapped(Vector3.One * 0.01f)} -> {to.Snapped(Vector3.One * 0.01f)})");
        return true;
    }
    public override void _IntegrateForces(PhysicsDirectBodyState3D state)
    {
        ClampRunaway(state);
        int contacts = state.GetContactCount();
        // Closing speed is measured with the last tick's velocity, since this tick's velocity has
        // already been changed by the contact.
        var predictVelocity = _lastVelocity;
        _lastVelocity = state.LinearVelocity;
        // Impact damage is checked only on a tick where the contact count has gone up, which is a
        // fresh touch. Resting contacts do not keep reporting.
        bool fresh = contacts > _lastContacts;
        _lastContacts = contacts;
        if (!IsSimulating || !fresh) return;
        float worst = 0f;
        int worstId = -1;
        for (int i = 0; i < contacts; i++)
        {
            var into = predictVelocity - state.GetContactColliderVelocityAtPosition(i);
            // Closing speed along the contact normal. Only the worst contact counts.
            float along = -into.Dot(state.GetContactLocalNormal(i));
            if (along > worst) { worst = along; worstId = i; }
        }
        // Above 6 m/s closing speed, damage is (speed - 6)/12, so 18 m/s costs one whole unit of
        // health. The crash is deferred out of the physics callback.
        if (worst > 6f)
        {
            float damage = (worst - 6f) / 12f;
            CallDeferred(MethodName.Crash, damage, worst);
        }
        // Above 4.5 m/s a strike effect is shown at the worst contact, with hardness 1 at 6 m/s.
        if (worstId >= 0 && worst > 4.5f)
        {
            var point = state.GetContactLocalPosition(worstId);
            var normal = state.GetContactLocalNormal(worstId);
            float hardness = worst / 6f;
            Callable.From(() => ShowStrike(point, normal, worst, hardness)).CallDeferred();
        }
    }
    protected override void OnGroundImpact(float speed)
    {
        if (speed > 6f) Crash((speed - 6f) / 12f, speed);
    }
    private void Crash(float damage, float impact)
    {
        ulong now = Time.GetTicksMsec();
        // Reports within 600 ms of the last are dropped, so a ground impact and a contact impact
        // from the same hit do not both count.
        if (now - _lastCrashMs < 600) return;
        _lastCrashMs = now;
        float health = Record.Health - damage;
        GD.Print($"[vehicles] {Record.Id} hit at {impact:0.0} m/s -> health {health:0.00}");
        Field?.ReportDamage(this, health, -1, health <= 0f ? "The airframe has broken up." : "Hard landing!");
    }

    protected override Color HullColour => Profile.HullColour;
    protected override float WreckReach => RotorRadius;

    protected override void AddWreckPieces(Node3D dressing, RandomNumberGenerator rng, float reach)
    {
        // Broken blade stumps.
        for (int i = 0; i < 2; i++)
        {
            float len = RotorRadius * rng.RandfRange(0.35f, 0.6f);
            var stump = new BoxMesh { Size = new Vector3(len, 0.05f, 0.26f) };
            AddWreckPiece(stump, DarkMetal(), rng, reach * 1.2f, 0.03f,
                new Godot.Vector3(rng.RandfRange(-0.05f, 0.05f), rng.RandfRange(0f, Mathf.Tau), rng.RandfRange(-0.12f, 0.12f)));
        }
    }

    protected override Vector3 AirIntake => _hubLocal + new Vector3(0f, -0.7f, 0.6f);
    protected override float FloodSeconds => 45f;

    protected override void DrownEngine()
    {
        Engine = EngineState.Off;
    }

    protected override void InWaterStep(float dt, float surfaceAtCentre)
    {
        // A spinning rotor hitting the water stops the engine and damages the airframe, at most
        // once every twenty seconds.
        var hub = GlobalTransform * _hubLocal;
        // The check runs only while the rotor turns at Rpm 0.3 or more and the water surface
        // reaches within 0.35 m below the hub.
        if (Rpm < 0.3f || !SurfaceAt(hub, out float surface) || surface < hub.Y - 0.35f) return;
        ulong now = Time.GetTicksMsec();
        // At most one water strike every 20 seconds, each costing 0.4 health and stopping the
        // engine.
        if (now - _rotorStrikeMs < 20_000) return;
        _rotorStrikeMs = now;
        Engine = EngineState.Off;
        float health = Record.Health - 0.4f;
        GD.Print($"[vehicles] {Record.Id} rotor struck the water -> health {health:0.00}");
        Field?.ReportDamage(this, health, -1, health <= 0f ? "The airframe has broken up." : "The rotor hit the water!");
    }

    private void StepRest(float dt)
    {
        // A machine sitting still with nobody in it and the rotor stopped is parked after a beat.
        bool settled = Pilot == null && Rpm < 0.05f && !AfloatAndSettling
            && LinearVelocity.Length() < 0.15f && AngularVelocity.Length() < 0.1f;
        _restTimer = settled ? _restTimer + dt : 0f;
        // Negative infinity stops the timer firing again until something resets it. The timer
        // resets when the machine stops being settled, or when control changes hands.
        if (_restTimer > 1.5f) { _restTimer = float.NegativeInfinity; Field?.RequestPark(this); }
    }

    // ---- Presentation ---------------------------------------------------------

    protected override bool OwnsGlow(MeshInstance3D mesh) => mesh.Name == "SearchlightMesh";

    protected override bool MustHoldToLeave(Seat seat)
        => seat.IsHelm && HeightAboveGround > 1f;

    protected override void OnSeatChanged(Seat seat)
    {
        base.OnSeatChanged(seat);
        if (Pilot == null && (Seats.Count <= 1 || Seats[1].Occupant == null)) _searchlightOn = false;
    }

    /// <summary>The pilot, or the second seat on the simulating machine, switches the searchlight;
    /// the pilot also switches the flight mode and the engine.</summary>
    protected override void RiderKeys(Seat seat)
    {
        // The second seat can switch the light only on the machine simulated here, since the lit
        // state is local there and replicated through the flags elsewhere.
        if (Searchlight != null && (seat.IsHelm || seat.Index == 1 && IsSimulating)
            && (Input.IsActionJustPressed(Interned.Name("flashlight")) || Input.IsActionJustPressed(Interned.Name("vehicle_lights"))))
            ToggleSearchlight();
        if (!seat.IsHelm) return;
        if (Input.IsActionJustPressed(Interned.Name("vehicle_flight_mode"))) ToggleFlightMode();
        // With the engine off, near the ground, repaired and fuelled, jump starts the engine as
        // well.
        if (Input.IsActionJustPressed(Interned.Name("vehicle_engine"))
            || (Engine == EngineState.Off && HeightAboveGround < 1f && Record.IsRepaired && Record.Fuel > 0f && Input.IsActionJustPressed(Interned.Name("jump"))))
            ToggleEngine();
    }

    /// <summary>Controls changed hands: the heading is captured afresh.</summary>
    internal override void OnControlChanged() { _restTimer = 0f; _headingCaptured = false; }
    protected override void Present(float dt)
    {
        // Height for a body somebody else simulates, read off the terrain.
        if (!IsSimulating && WorldRuntime.Current is { } world)
        {
            var at = GlobalPosition;
            HeightAboveGround = Mathf.Max(0f, at.Y - world.HeightAt(at.X, at.Z));
        }
        PresentDoorGuns(dt);
        PresentFlir(dt);
        PresentSearchlight(dt);
        // The discs fade in as rotor speed goes from 0.25 to 0.65. The real blades are hidden once
        // the fade passes 0.9.
        float transition = Mathf.SmoothStep(0.25f, 0.65f, Rpm);
        if (_mainBlades != null && Record.Has("main_rotor"))
            _mainBlades.Visible = transition < 0.9f;
        if (_tailBlades != null && Record.Has("tail_rotor"))
            _tailBlades.Visible = transition < 0.9f;
        _mainDiscMat?.SetShaderParameter("strength", Record.Has("main_rotor") ? transition : 0f);
        _tailDiscMat?.SetShaderParameter("strength", Record.Has("tail_rotor") ? transition : 0f);
        _audio?.Drive(Rpm, Throttle, (StateFlags & (FlagEngineOn | FlagStarting)) != 0);
        _wash?.Drive(this, Rpm * Throttle, dt);
    }

    protected override void PresentFrame(float dt)
    {
        // Rotor angles wrap to one turn so the float keeps its precision over long flights.
        _rotorAngle = Mathf.Wrap(_rotorAngle + Rpm * Profile.MainRotorRadPerSec * dt, 0f, Mathf.Tau);
        _tailAngle = Mathf.Wrap(_tailAngle + Rpm * Profile.TailRotorRadPerSec * dt, 0f, Mathf.Tau);
        // The main rotor head tilts a little with the stick.
        var forearm = _mainRotorRest * Basis.FromEuler(new Vector3(
            -_pitchIn * 0.06f, 0f,
            -_rollIn * 0.06f), EulerOrder.Yxz);
        if (_mainRotor != null)
            _mainRotor.Basis = forearm * new Basis(Vector3.Up, _rotorAngle);
        if (_tailRotor != null)
            _tailRotor.Basis = _tailRest * new Basis(Vector3.Right, _tailAngle);
        _mainDiscMat?.SetShaderParameter("spin", _rotorAngle * 0.03f);
        // The disc follows the same tilt as the blades.
        if (_mainDisc != null && _mainRotor != null)
            _mainDisc.Transform = new Transform3D(forearm, _mainRotor.Position + forearm.Y * 0.02f);
    }

    // ---- The rotor discs ----------------------------------------------------
    /// <summary>
    /// A flat shaded disc beside each rotor head, fading in with RPM as the real blades are hidden.
    /// </summary>
    private void BuildDiscs()
    {
        if (App.LaunchOptions.Headless) return;
        var shader = GD.Load<Shader>("res://Assets/Vehicles/RotorDisc.gdshader");
        _mainDiscMat = new ShaderMaterial { Shader = shader };
        // Render priority 1 draws the disc over the body where they overlap.
        _mainDiscMat.RenderPriority = 1; // over the body where they overlap
        _mainDiscMat.SetShaderParameter("blades", (float)Profile.MainBlades);
        _mainDiscMat.SetShaderParameter("hub", 0.1f);
        _mainDisc = new MeshInstance3D
        {
            Name = "MainRotorDisc",
            Mesh = new PlaneMesh { Size = new Vector2(RotorRadius * 2f, RotorRadius * 2f) },
            MaterialOverride = _mainDiscMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        (_mainRotor?.GetParent() ?? Model).AddChild(_mainDisc);

        // The tail disc takes a copy of the material, so its blade count and hub do not change the
        // main disc.
        _tailDiscMat = (ShaderMaterial)_mainDiscMat.Duplicate();
        _tailDiscMat.SetShaderParameter("blades", (float)Profile.TailBlades);
        _tailDiscMat.SetShaderParameter("hub", 0.12f);
        _tailDisc = new MeshInstance3D
        {
            Name = "TailRotorDisc",
            Mesh = new PlaneMesh { Size = new Vector2(TailRotorRadius * 2f, TailRotorRadius * 2f) },
            MaterialOverride = _tailDiscMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            // Side-facing around the boom axis, a few centimetres clear of the head.
            Transform = new Transform3D(_tailRest * new Basis(Vector3.Back, Mathf.Pi / 2f),
                (_tailRotor?.Position ?? _tailHubLocal) + _tailRest.X * -0.03f),
        };
        (_tailRotor?.GetParent() ?? Model).AddChild(_tailDisc);
    }

    // ---- Door gunners ---------------------------------------------------------
    /// <summary>
    /// A cabin door gun, swung by whoever sits in its seat.
    /// </summary>
    public sealed class DoorGun
    {
        public required Helicopter Vehicle { get; init; }
        /// <summary>The seat node this gun belongs to, e.g. <c>"Seat_GunnerL"</c> — keyed by name,
        /// not index, so the gun finds the right seat whatever the layout.</summary>
        public required string SeatNode { get; init; }
        public required Node3D Pivot { get; init; }
        public required Node3D Muzzle { get; init; }
        public required Transform3D Rest { get; init; }
        public required float Side { get; init; }
        public required Vector3 MuzzleLocal { get; init; }
        /// <summary>The gun's authored grip point, where the gunner's hands go.</summary>
        public required Vector3 GripLocal { get; init; }

        public float Yaw { get; private set; }
        public float Pitch { get; private set; }
        public float Heat { get; private set; }
        public bool Overheated { get; private set; }
        public float Cooldown { get; set; }
        /// <summary>True while the gun is asked to point past a stop.</summary>
        public bool AtLimit { get; private set; }

        private static readonly float MaxYaw = Mathf.DegToRad(75f);
        private static readonly float MinPitch = Mathf.DegToRad(-55f);
        private static readonly float MaxPitch = Mathf.DegToRad(25f);
        private const float SlewRate = 5f;
        private const float HeatPerShot = 0.03f;
        private const float CoolRate = 0.22f;
        private const float CoolTo = 0.35f;

        private Transform3D ParentInBody =>
            Vehicle.RelativeTransform((Node3D)Pivot.GetParent(), Vehicle);

        /// <summary>The swivel's local rotation: rest, then yaw about up, then the barrel tilt,
        /// mirrored per side.</summary>
        private Basis Aimed => Rest.Basis * new Basis(Vector3.Up, Yaw) * new Basis(Vector3.Back, Side * Pitch);

        /// <summary>Swing toward a world direction, slewed rather than snapped.</summary>
        public void AimAlong(Vector3 worldDirection, float dt)
        {
            var hull = (Vehicle.GlobalTransform.Basis * ParentInBody.Basis * Rest.Basis).Orthonormalized();
            // Back into the mount's own frame, where the bore points outboard along X.
            var local = (hull.Inverse() * worldDirection).Normalized();
            // The bore points outboard along the mount's X. Multiplying by Side mirrors yaw for
            // the left gun, so both guns share one set of stops.
            float wantYaw = Mathf.Atan2(-local.Z * Side, local.X * Side);
            float wantPitch = Mathf.Asin(Mathf.Clamp(local.Y, -1f, 1f));
            float targetYaw = Mathf.Clamp(wantYaw, -MaxYaw, MaxYaw);
            float targetPitch = Mathf.Clamp(wantPitch, MinPitch, MaxPitch);
            // AtLimit is true while the asked-for aim is clamped by a stop.
            AtLimit = !Mathf.IsEqualApprox(targetYaw, wantYaw) || !Mathf.IsEqualApprox(targetPitch, wantPitch);
            Yaw = Mathf.MoveToward(Yaw, targetYaw, SlewRate * dt);
            Pitch = Mathf.MoveToward(Pitch, targetPitch, SlewRate * dt);
            Pose();
        }

        /// <summary>With nobody on the gun it drifts back to rest.</summary>
        public void Settle(float dt)
        {
            AtLimit = false;
            Yaw = Mathf.MoveToward(Yaw, 0f, dt);
            Pitch = Mathf.MoveToward(Pitch, 0f, dt);
            Pose();
        }

        private void Pose() => Pivot.Basis = Aimed;

        /// <summary>Where the bore is, and where it points.</summary>
        public void Bore(out Vector3 muzzle, out Vector3 direction)
        {
            var xf = Vehicle.GlobalTransform * ParentInBody *
                new Transform3D(Aimed, Rest.Origin);
            muzzle = xf * MuzzleLocal;
            // The bore runs outboard along the mount's X axis.
            direction = (xf.Basis * new Vector3(Side, 0f, 0f)).Normalized();
        }

        /// <summary>Where the gunner's hands are: both on the grip, braced apart, riding the swivel.</summary>
        public bool Grips(Transform3D drawnBody, out Vector3 left, out Vector3 right)
        {
            var xf = drawnBody * ParentInBody * new Transform3D(Aimed, Rest.Origin);
            var brace = new Vector3(0f, 0f, 0.07f * Side);
            right = xf * (GripLocal + brace);
            left = xf * (GripLocal - brace);
            return true;
        }

        public void Tick(float dt)
        {
            Cooldown = Mathf.Max(0f, Cooldown - dt);
            Heat = Mathf.Max(0f, Heat - CoolRate * dt);
            if (Overheated && Heat <= CoolTo) Overheated = false;
        }

        /// <summary>Book one round and build up heat. Returns true exactly once, when the barrel
        /// overheats.</summary>
        public bool Fired(float interval)
        {
            Cooldown = interval;
            Heat = Mathf.Min(1f, Heat + HeatPerShot);
            // Heat is capped at 1. Overheat reports only on the shot that reaches it, and it
            // clears only when Tick cools the gun to 0.35.
            if (Heat >= 1f && !Overheated) { Overheated = true; return true; }
            return false;
        }
    }

    /// <summary>The door gun belonging to a seat of this helicopter, or null.</summary>
    public DoorGun? DoorGunAt(Seat seat)
        => _doorGuns.Count == 0 || seat.Vehicle != this || seat.Index >= SeatLayout.Count
            ? null
            : _doorGuns.Find(gun => gun.SeatNode == SeatLayout[seat.Index].Node);

    /// <summary>The seat a door gun belongs to, or null.</summary>
    private Seat? SeatOf(DoorGun gun)
    {
        // Seats are matched to guns by node name through SeatLayout. The loop stops at the shorter
        // of the layout and the live seats.
        for (int i = 0; i < SeatLayout.Count && i < Seats.Count; i++)
            if (SeatLayout[i].Node == gun.SeatNode) return Seats[i];
        return null;
    }

    private void FindDoorGuns()
    {
        foreach (var (name, seatName) in new[] { ("DoorGunL", "Seat_GunnerL"), ("DoorGunR", "Seat_GunnerR") })
        {
            if (Model.FindChild(name, true, false) is not Node3D pivot) continue;
            Node3D? muzzle = null, grip = null;
            foreach (var child in pivot.GetChildren())
            {
                string childName = (string)child.Name;
                // The first Grip-named child is kept and any later one is ignored. A Muzzle-named
                // child always wins over a Grip-named one, and with no Grip the hands go to the
                // mount's origin.
                if (child is Node3D n && childName.StartsWith("Muzzle", StringComparison.Ordinal)) muzzle = n;
                else if (child is Node3D g && childName.StartsWith("Grip", StringComparison.Ordinal)) grip = g;
            }
            if (muzzle == null) { GD.PrintErr($"[{GetType().Name}] {name} has no Muzzle."); continue; }
            _doorGuns.Add(new DoorGun
            {
                Vehicle = this,
                SeatNode = seatName,
                Pivot = pivot,
                Muzzle = muzzle,
                Rest = pivot.Transform,
                Side = muzzle.Position.X >= 0f ? 1f : -1f,
                MuzzleLocal = muzzle.Position,
                GripLocal = grip?.Position ?? Vector3.Zero,
            });
        }
    }

    /// <summary>Point each door gun along its gunner's view, or settle it if unmanned. A gunner
    /// simulated here aims his gun himself.</summary>
    private void PresentDoorGuns(float dt)
    {
        foreach (var gun in _doorGuns)
        {
            gun.Tick(dt);
            if (SeatOf(gun)?.Occupant is not { } gunner
                || !GodotObject.IsInstanceValid(gunner) || gunner.IsDead)
            {
                gun.Settle(dt);
                continue;
            }
            // A gunner simulated on this machine aims his own gun, so only the guns of remote
            // gunners are steered here.
            if (!gunner.Simulated)
                gun.AimAlong(gunner.ViewDirection, dt);
        }
    }

    // ---- Sensor turret --------------------------------------------------------
    /// <summary>The chin sensor turret, or null when the model carries none.</summary>
    public FlirTurret Flir { get; private set; }

    /// <summary>True while the turret is being looked through here; it is then aimed elsewhere.</summary>
    public bool FlirViewedLocally { get; set; }

    /// <summary>Only the two front seats can use the turret.</summary>
    public bool CanUseFlir(Seat seat) => Flir != null && seat.Vehicle == this && seat.Index <= 1;

    private void FindFlir()
    {
        if (Model.FindChild("Flir", true, false) is Node3D pivot)
            Flir = new FlirTurret { Vehicle = this, Pivot = pivot, Rest = pivot.Transform };
    }

    /// <summary>The second seat's view steers the turret; with nobody there it stows.</summary>
    private void PresentFlir(float dt)
    {
        // While the turret is viewed here it is aimed from elsewhere, so presentation leaves it
        // alone.
        if (Flir == null || FlirViewedLocally) return;
        var sensorOperator = Seats.Count > 1 ? Seats[1].Occupant : null;
        if (sensorOperator == null || !GodotObject.IsInstanceValid(sensorOperator) || sensorOperator.IsDead)
        {
            Flir.Stow(dt);
            return;
        }
        Flir.AimAlong(sensorOperator.ViewDirection, dt, false);
    }

    public sealed class FlirTurret
    {
        private const float SlewRate = 3f;
        public static readonly float MaxYaw = Mathf.DegToRad(165f);
        public static readonly float MinPitch = Mathf.DegToRad(-90f);
        public static readonly float MaxPitch = Mathf.DegToRad(25f);
        private static readonly float StowPitch = Mathf.DegToRad(-12f);

        public required Helicopter Vehicle { get; init; }
        public required Node3D Pivot { get; init; }
        public required Transform3D Rest { get; init; }
        public float Yaw { get; private set; }
        public float Pitch { get; private set; } = StowPitch;
        public bool AtLimit { get; private set; }

        private Basis RestWorld =>
            (((Node3D)Pivot.GetParent()).GlobalBasis * Rest.Basis).Orthonormalized();

        public Vector3 LineOfSight => RestWorld * Aimed * Vector3.Forward;

        private Basis Aimed => new Basis(Vector3.Up, Yaw) * new Basis(Vector3.Right, Pitch);

        /// <summary>Swing toward a world direction, slewed or at once.</summary>
        public Vector3 AimAlong(Vector3 worldDirection, float dt, bool instant)
        {
            var local = (RestWorld.Inverse() * worldDirection).Normalized();
            // Yaw is measured from the rest frame's forward (-Z). It is clamped to ±165 degrees,
            // so the turret cannot look straight back.
            float wantYaw = Mathf.Atan2(-local.X, -local.Z);
            float wantPitch = Mathf.Asin(Mathf.Clamp(local.Y, -1f, 1f));
            float targetYaw = Mathf.Clamp(wantYaw, -MaxYaw, MaxYaw);
            float targetPitch = Mathf.Clamp(wantPitch, MinPitch, MaxPitch);
            AtLimit = !Mathf.IsEqualApprox(targetYaw, wantYaw) || !Mathf.IsEqualApprox(targetPitch, wantPitch);
            if (instant) { Yaw = targetYaw; Pitch = targetPitch; }
            else
            {
                Yaw = Mathf.MoveToward(Yaw, targetYaw, SlewRate * dt);
                Pitch = Mathf.MoveToward(Pitch, targetPitch, SlewRate * dt);
            }
            Pose();
            return LineOfSight;
        }

        public void Stow(float dt)
        {
            AtLimit = false;
            Yaw = Mathf.MoveToward(Yaw, 0f, dt);
            Pitch = Mathf.MoveToward(Pitch, StowPitch, dt);
            Pose();
        }

        private void Pose() => Pivot.Transform = new Transform3D(Rest.Basis * Aimed, Rest.Origin);
    }
    #region Searchlight
    /// <summary>Whether the searchlight is lit: local state where simulated, the replicated flag elsewhere.</summary>
    public bool SearchlightOn => IsSimulating ? _searchlightOn : (StateFlags & FlagSearchlight) != 0;
    private bool _searchlightOn;
    private const float BeamAhead = 0.2f;
    private const uint SearchlightAimMask = 2241u;

    /// <summary>The searchlight gimbal, or null when the model carries no searchlight.</summary>
    public SearchlightGimbal? Searchlight { get; private set; }

    public void ToggleSearchlight()
    {
        _searchlightOn = !_searchlightOn;
        Sfx.Play(SfxCue.UiClick, GlobalPosition, 0f);
        GD.Print($"[vehicles] {Record.SpecId} searchlight {(_searchlightOn ? "on" : "off")} (simulating {IsSimulating})");
    }

    /// <summary>Fits the beam to the model's searchlight node and takes over its lamp material.
    /// A model without one simply has no searchlight.</summary>
    private void FindSearchlight()
    {
        if (Searchlight != null) return;
        if (Model.FindChild("Searchlight", true, false) is not Node3D pivot) return;
        var beam = new SpotLight3D
        {
            Name = "SearchlightBeam",
            SpotRange = 250f,
            SpotAngle = 20f,
            SpotAttenuation = 0.7f,
            SpotAngleAttenuation = 0.8f,
            LightColor = new Color(0.98f, 0.96f, 0.9f),
            LightEnergy = 10f,
            ShadowEnabled = false,
            Visible = false,
            Position = new Vector3(0f, 0f, -BeamAhead),
        };
        pivot.AddChild(beam);
        StandardMaterial3D? lamp = null;
        if (Model.FindChild("SearchlightMesh", true, false) is MeshInstance3D seen && seen.Mesh != null)
        {
            seen.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            // The first emissive or lamp-named surface gets its own copy of the material.
            for (int i = 0; i < seen.Mesh.GetSurfaceCount(); i++)
                if ((seen.Mesh.SurfaceGetMaterial(i) ?? seen.GetActiveMaterial(i)) is StandardMaterial3D surfaceMat
                    && (surfaceMat.EmissionEnabled || surfaceMat.ResourceName.Contains("Lamp", StringComparison.OrdinalIgnoreCase)))
                {
                    // The material is copied before the emission is changed, so other meshes using
                    // the same material do not light up with the lamp.
                    lamp = (StandardMaterial3D)surfaceMat.Duplicate();
                    seen.SetSurfaceOverrideMaterial(i, lamp);
                    lamp.EmissionEnergyMultiplier = 0f; // presentation owns it, lit or not
                    break;
                }
        }
        Searchlight = new SearchlightGimbal { Vehicle = this, Pivot = pivot, Light = beam, LampMaterial = lamp, Rest = pivot.Transform };
    }

    /// <summary>A local pilot or light operator aims the beam where his camera looks; anyone else's
    /// view steers it; with nobody to aim it, or switched off, it stows.</summary>
    private void PresentSearchlight(float dt)
    {
        if (Searchlight == null) return;
        bool viewed = SearchlightOn;
        Searchlight.SetLit(viewed);
        if (!viewed) { Searchlight.Stow(dt); return; }
        var viewer = Pilot ?? (Seats.Count > 1 ? Seats[1].Occupant : null);
        if (viewer != null && viewer == LocalPlayer)
        {
            var camera = GetViewport()?.GetCamera3D();
            if (camera != null)
            {
                var eye = camera.GlobalPosition;
                var aim = -camera.GlobalTransform.Basis.Z;
                // The beam aims at what the camera's centre hits within 350 m. With no hit it aims
                // at a point 250 m along the view, so the beam and the camera converge.
                var hit = Rays.Cast(GetWorld3D()?.DirectSpaceState, eye, eye + aim * 350f,
                    SearchlightAimMask, GetRid(), false);
                var target = hit.Collided ? hit.Position : eye + aim * 250f;
                var toward = target - Searchlight.Pivot.GlobalPosition;
                // With the target within 2 m of the pivot the direction would be unsteady, so the
                // camera's own direction is used.
                var direction = toward.LengthSquared() > 4f ? toward.Normalized() : aim;
                Searchlight.AimAlong(direction, dt, instant: false);
            }
        }
        else if (viewer != null && GodotObject.IsInstanceValid(viewer) && !viewer.IsDead)
            Searchlight.AimAlong(viewer.ViewDirection, dt, instant: false);
        else Searchlight.Stow(dt);
    }

    /// <summary>
    /// The searchlight's two-hinge gimbal: yaw about the holder's up, pitch about its side axis.
    /// </summary>
    public sealed class SearchlightGimbal
    {
        private const float SlewRate = 9f;

        public required Helicopter Vehicle { get; init; }
        public required Node3D Pivot { get; init; }
        public required SpotLight3D Light { get; init; }
        public StandardMaterial3D? LampMaterial { get; set; }
        public required Transform3D Rest { get; init; }
        public float Yaw { get; private set; }
        public float Pitch { get; private set; } = StowPitch;
        public static readonly float MaxYaw = Mathf.DegToRad(140f);
        public static readonly float MinPitch = Mathf.DegToRad(-85f);
        public static readonly float MaxPitch = Mathf.DegToRad(15f);
        private static readonly float StowPitch = Mathf.DegToRad(-15f);

        /// <summary>The gimbal's rest frame in world space.</summary>
        public Basis RestWorld => (((Node3D)Pivot.GetParent()).GlobalBasis * Rest.Basis).Orthonormalized();
        /// <summary>The gimbal's line of sight in world space.</summary>
        public Vector3 LineOfSight => RestWorld * Aimed * Vector3.Forward;

        private Basis Aimed => new Basis(Vector3.Up, Yaw) * new Basis(Vector3.Right, Pitch);

        public void AimAlong(Vector3 worldDirection, float dt, bool instant)
        {
            var local = (RestWorld.Inverse() * worldDirection).Normalized();
            float wantYaw = Mathf.Atan2(-local.X, -local.Z);
            float wantPitch = Mathf.Asin(Mathf.Clamp(local.Y, -1f, 1f));
            float targetYaw = Mathf.Clamp(wantYaw, -MaxYaw, MaxYaw);
            float targetPitch = Mathf.Clamp(wantPitch, MinPitch, MaxPitch);
            if (instant) { Yaw = targetYaw; Pitch = targetPitch; }
            else
            {
                Yaw = Mathf.MoveToward(Yaw, targetYaw, SlewRate * dt);
                Pitch = Mathf.MoveToward(Pitch, targetPitch, SlewRate * dt);
            }
            Pose();
        }

        public void Stow(float dt)
        {
            // Stowing runs at 4 rad/s, slower than the 9 rad/s aim slew.
            Yaw = Mathf.MoveToward(Yaw, 0f, 4f * dt);
            Pitch = Mathf.MoveToward(Pitch, StowPitch, 4f * dt);
            Pose();
        }

        public void SetLit(bool lit)
        {
            Light.Visible = lit;
            if (LampMaterial != null) LampMaterial.EmissionEnergyMultiplier = lit ? 8f : 0f;
        }

        private void Pose()
        {
            Pivot.Transform = new Transform3D(Rest.Basis * Aimed, Rest.Origin);
        }
    }
    #endregion
}
