using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Actor.Player;

/// <summary>
/// Third-person camera with active collision, per-frame recovery and a first-person mode. The camera sits
/// on a spring arm anchored at the player's head; the arm shortens instantly when geometry is in the way and
/// the probe is re-cast every frame with the player's own body excluded, so the camera never ingests into
/// terrain, walls or vehicles and snaps back out when the line is clear.
/// </summary>
[GlobalClass]
public partial class ThirdPersonCamera : Node3D
{
    // ----- Inspector -----

    [ExportGroup("Perspective")]
    [Export] public bool IsFirstPerson { get; private set; }

    [Export] public NodePath TargetPath
    {
        get => _targetPath;
        // Outside the tree only the path is stored; _Ready resolves it later.
        set { _targetPath = value; if (IsInsideTree()) _target = value.IsEmpty ? null : GetNodeOrNull<Node3D>(value); }
    }
    /// <summary>The body the camera follows — normally set by <see cref="PlayerController"/> at spawn.</summary>
    public Node3D Target { get => _target; set { _target = value; _targetPath = value?.IsInsideTree() == true ? value.GetPath() : new NodePath(); } }
    /// <summary>Metres the camera pivot sits ahead of the body centre along the body's own forward axis
    /// (−Z). Drives even while running or sliding, so the lean follows the feet. Eye-level cameras set
    /// this around 0.25–0.4 so the player looks over their own collision capsule instead of into its
    /// leading face.</summary>
    [Export] public float ForwardOffset { get; set; }

    /// <summary>Lateral right, metres above and forward, metres of the camera pivot off the body centre.
    /// Aliases the three offset fields for callers that want them as one value; the inspector still
    /// edits each field on its own.</summary>
    [Export]
    public Vector3 PivotOffset
    {
        get => new(ShoulderOffset, HeightOffset, ForwardOffset);
        // The casts keep this compiling when Godot's real_t is double.
        set { ShoulderOffset = (float)value.X; HeightOffset = (float)value.Y; ForwardOffset = (float)value.Z; }
    }
    /// <summary>Invert the up/down mouse look; left/right are never affected.</summary>
    [Export] public bool InvertY { get; set; }

    /// <summary>Upper bound for the altitude-stretched far plane, in metres.</summary>
    public const float MaxFarPlane = 190000f;
    public const uint ViewBlockingMask = 4545u;
    public const uint GlassLayer = 4096u;

    /// <summary>A far plane that stretches with altitude, so flying high gives a view distance
    /// proportional to the height above ground rather than the fixed ground-level draw distance.</summary>
    public static float FarForAltitude(float baseFar, float altitude) =>
        Mathf.Clamp(1.15f * Mathf.Sqrt(2f * 6371000f * Mathf.Max(altitude, 0f)), baseFar, Mathf.Max(baseFar, MaxFarPlane));

    // ----- State -----

    private Node3D _target;
    private Node3D _pitchPivot;
    private SpringArm3D _arm;
    private Camera3D _camera;
    private float _targetYaw;
    private float _targetPitch;
    private float _yaw;
    private float _pitch;
    private float _targetDistance;
    private float _unaimedLength;
    private float _wallCeiling;
    private float _currentShoulderOffset;
    private float _currentForwardOffset;
    private float _aimBlend;
    private float _aimProgress;
    private float _focusBlend;
    private float _crouchBlend;
    private float _recoilRecoverablePitch;
    private float _recoilRecoverableYaw;
    private float _swayClock;
    private float _swayYaw;
    private float _swayPitch;
    private float _steadyFactor;
    private float _lastLoggedYaw;
    private float _lastLoggedPitch;
    private const float RideFrameLiftMax = 16f;
    private float _rideLift;
    private const float SpeedBoomMetres = 7f;
    private const float SpeedFovDegrees = 12f;
    private float _speedFeel;
    private float _fovSpeedFeel;
    private const float RideMinDistance = 5f;
    private const float RideMaxDistance = 34f;
    private const float BenchShoulderHeight = 0.95f;
    private const float StationSightZoom = 4f;
    private float _stationZoom;
    private float _manualLook;
    private float _attitudeBlend;
    private const float FreeAimRollRate = 2.6f;
    private bool _adsVisualsActive;
    private const float NearPlane = 0.05f;
    private Vehicle _cabinRide;
    private bool _cabinSwitched;
    private bool _lookDone;
    private bool _viewTurnSet;
    private float _cabinLock;
    private Vehicle _excludedRide;
    private bool _wasAimed;
    private float _microBlendTimer;
    private const float ActionSteadyIn = 0.06f;
    private const float ActionSteadyOut = 0.25f;
    private float _actionSteady;
    private Vector3 _actionEyeRest;
    private const float LeanRollDegrees = 11f;
    private Vector3? _lastGoal;
    private PhysicsShapeQueryParameters3D _pivotProbe;
    private PhysicsShapeQueryParameters3D _firstPersonProbe;
    private SphereShape3D _firstPersonProbeShape;
    private const float PivotClearance = 0.05f;
    private const float FirstPersonWallMargin = 0.03f;
    public const float SeaClearance = 0.35f;
    private float _seaLift;
    private bool _keptUnder;
    private PhysicsShapeQueryParameters3D _armProbe;
    public const float BodyClearance = 0.7f;
    public const float ReturnClearance = 0.95f;
    public const float ReturnDelay = 0.3f;
    private bool _autoFirstPerson;
    private float _clearFor;
    private ulong _returnedAt;
    private float _armDt;

    /// <summary>The aiming camera. Projectiles can target this directly instead of rediscovering it.</summary>
    public Camera3D Camera => _camera;
    public float Yaw => _yaw;
    public float TargetYaw => _targetYaw;
    public float Pitch => _pitch;
    public float TargetPitch => _targetPitch;
    public Vector2 LookVelocity { get; private set; }
    public Vector2 MovementInertia { get; private set; }
    public float SwayYaw => _swayYaw;
    public float SwayPitch => _swayPitch;

    /// <summary>The vehicle whose seat the followed player currently occupies, or null on foot.</summary>
    public Vehicle Ride
    {
        get
        {
            Vehicle.Seat seat = (_target as PlayerController)?.CurrentSeat;
            return seat?.Vehicle;
        }
    }

    /// <summary>The aim blend while the player has the bench gun drawn; zero otherwise.</summary>
    private float BenchAimBlend => _target is PlayerController p && p.BenchGunDrawn ? _aimBlend : 0f;

    /// <summary>
    /// While _manualLook is positive, the player's own look keeps the chase from steering the view.
    /// </summary>
    private bool Chasing => Ride is { CameraChases: true } && _manualLook <= 0f && !OnStation;
    private bool OnStation => _target is PlayerController p && p.MountedGun?.SightPoint != null;
    private bool InStationSight => IsFirstPerson && OnStation;

    /// <summary>Sets the body-look from a yaw/pitch/roll (radians), eased into the camera each frame.
    /// No-op outside a free-aim cockpit.</summary>
    public void SetFreeAim(float yaw, float pitch, float roll)
    { if (_freeAimOn) _freeAim = new Basis(Vector3.Up, yaw) * new Basis(Vector3.Right, pitch) * new Basis(Vector3.Forward, roll); }
    /// <summary>True while free aim is on.</summary>
    public bool FreeAimActive => _freeAimOn;
    /// <summary>The body-look as a basis, for reading back that a camera input landed on it.</summary>
    public Basis FreeAim => _freeAim;

    private bool _freeAimOn;
    /// <summary>Cockpit look offsets in radians, set by the mouse while in a first-person cabin.</summary>
    private float _cockpitLookYaw, _cockpitLookPitch;

    /// <summary>The zoom the camera is holding, in metres — for restoring a saved view.</summary>
    public float ZoomDistance => _targetDistance;

    /// <summary>Restore a saved view as it was left, snapping the zoom and the mode. The distance is
    /// clamped to the zoom limits so zooming still works.</summary>
    public void RestoreView(float? distance, bool firstPerson)
    {
        if (distance is { } d)
        {
            // The zoom, unaimed length, wall ceiling, reach and spring length are set together so
            // nothing eases in from the old distance.
            _targetDistance = Mathf.Clamp(d, MinDistance, MaxDistance);
            _unaimedLength = _targetDistance;
            _wallCeiling = _targetDistance;
            ArmReach = _targetDistance;
            if (_arm != null) _arm.SpringLength = _targetDistance;
        }
        SetFirstPerson(firstPerson);
    }

    public void ToggleFirstPerson()
    {
        SetFirstPerson(!IsFirstPerson);
        // A manual toggle clears the automatic-first-person flag whichever way it went.
        _autoFirstPerson = false;
    }

    public void SetFirstPerson(bool firstPerson)
    {
        // The early return means repeat calls with the same mode do not re-apply visuals or reset
        // the cockpit look.
        if (IsFirstPerson == firstPerson) return;
        IsFirstPerson = firstPerson;
        if (!firstPerson) _autoFirstPerson = false;
        // Arm the visual switch now so the body hides during the entry transition, well before the auto
        // zoom-in completes — the in-transition geometry check then declines to re-light it.
        _adsVisualsActive = firstPerson;
        // The target is resolved here too, in case this runs before _Ready has resolved it.
        if (_target == null)
            _target = TargetPath.IsEmpty || !IsInsideTree() ? null : GetNodeOrNull<Node3D>(TargetPath);
        if (_target is PlayerController p) p.SetFirstPersonVisuals(IsFirstPerson);
        if (IsFirstPerson)
        {
            // Entering first person recentres the cockpit look on the cabin's forward.
            _cockpitLookYaw = _cockpitLookPitch = 0;
            return;
        }

        // Leaving first person in a vehicle: pull the ride distance back out and face the seat's forward.
        if (Ride is { } vehicle)
        {
            // The floor is RideMinDistance, so leaving first person never lands
            // closer than the nearest ride zoom.
            RideDistance = Mathf.Max(RideDistance, RideMinDistance);
            var seatFrame = RideTransform(vehicle);
            var fwd = -seatFrame.Basis.Z;
            // Yaw 0 faces −Z. A seat facing −X gives atan2(1, 0) = +90°, matching Godot's rotation
            // about Y.
            _targetYaw = _yaw = (float)Mathf.Atan2(-fwd.X, -fwd.Z);
            _targetPitch = _pitch = Mathf.DegToRad(DefaultPitchDegrees);
        }
        else
        {
            // On foot: back out to at least the minimum zoom and restore the arm's reach.
            SetZoom(Mathf.Max(_targetDistance, MinDistance));
            // The shortest arm length restored on foot is 0.95.
            _unaimedLength = Mathf.Max(_unaimedLength, 0.95f);
            _wallCeiling = Mathf.Max(_wallCeiling, _targetDistance);
            ArmReach = Mathf.Max(ArmReach, 0.95f);
        }
    }

    // ----- Lifecycle -----

    public override void _Ready()
    {
        // Process after the body so the camera follows its final position for the frame.
        ProcessPriority = 100;
        // The camera is placed in _Process, so physics interpolation is turned off for it.
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;

        _target = TargetPath.IsEmpty ? _target : GetNodeOrNull<Node3D>(TargetPath);
        // An early look sample, ahead of the body's own processing, so movement reads this frame's aim.
        AddChild(new LookTick { Name = "LookTick", Camera = this, ProcessPriority = -100 });
        AddChild(new PlayerEars { Name = "Ears" });

        // The rig must exist before the spring length and shape below are set.
        BuildRig();
        _targetDistance = Mathf.Clamp(Distance, MinDistance, MaxDistance);
        _unaimedLength = _targetDistance;
        _wallCeiling = _targetDistance;
        ArmReach = _targetDistance;
        if (_arm != null)
        {
            _arm.SpringLength = _targetDistance;
            // An authored shape is kept; the 0.2 m sphere is only a default.
            _arm.Shape ??= new SphereShape3D { Radius = 0.2f };
        }

        // Start looking the way the node is facing.
        _yaw = (float)Rotation.Y;
        // Take the pitch the pivot was authored at when set, otherwise the default pitch.
        if (_pitchPivot != null && Mathf.Abs(_pitchPivot.Rotation.X) > 0.001f)
            _pitch = (float)_pitchPivot.Rotation.X;
        else if (Mathf.Abs(DefaultPitchDegrees) > 0.001f)
            _pitch = Mathf.DegToRad(DefaultPitchDegrees);
        // Targets start equal to the current angles so there is no ease-in on the first frame.
        _targetYaw = _yaw;
        _targetPitch = _pitch;

        if (_target != null)
        {
            // Snap to collision-checked geometry, bypassing the spring.
            var goal = BasePivot();
            // In a ride the pivot is not pushed off walls here.
            if (Ride == null)
                goal = IsFirstPerson ? ClearFirstPersonWalls(goal) : ClearOfWalls(BodyCentre(), goal);
            GlobalPosition = goal;
            _lastGoal = goal;
            _currentShoulderOffset = ShoulderOffset;
            _currentForwardOffset = ForwardOffset;
            // Forward is −Z in Godot, so the forward offset is negated.
            if (_pitchPivot != null) _pitchPivot.Position = new Vector3(_currentShoulderOffset, 0, -_currentForwardOffset);
        }

        if (CaptureMouseOnReady) Input.MouseMode = Input.MouseModeEnum.Captured;

        ApplySettings();
        GameSettings.OnSettingsChanged += ApplySettings;
    }

    public override void _ExitTree() => GameSettings.OnSettingsChanged -= ApplySettings;

    private void ApplySettings()
    {
        // The saved sensitivities are scaled here into per-pixel mouse and stick rates.
        MouseSensitivity = GameSettings.MouseSensitivity * 0.0032f;
        StickSensitivity = GameSettings.StickSensitivity * 3.2f;
        _mouseInvertY = GameSettings.MouseInvertY;
        _stickInvertY = GameSettings.StickInvertY;
        RotationLag = GameSettings.MouseSmoothing;
        // A setting of 0 or below keeps whatever FOV the camera already had as the base.
        if (_camera != null) _camera.Fov = _baseFov = (float)(GameSettings.Fov > 0 ? GameSettings.Fov : _camera.Fov);
    }

    /// <summary>How far the eye's baseline follows a recoil kick at once, as a fraction of the kick.</summary>
    public const float ActionEyeBaselineLag = 0.6f;

    /// <summary>Recoil: kick the aim upward / sideways; the player visibly fights it back. The vertical part
    /// is partly deferred through <see cref="_recoilRecoverablePitch"/> so a later recovery can hand back
    /// some of the climb.</summary>
    public void Kick(float pitchDegrees, float yawDegrees)
    {
        float p = Mathf.DegToRad(pitchDegrees), y = Mathf.DegToRad(yawDegrees);
        float minR = Mathf.DegToRad(MinPitchDegrees), maxR = Mathf.DegToRad(MaxPitchDegrees);
        _targetPitch = Mathf.Clamp(_targetPitch + p, minR, maxR);
        // The eye's baseline rises with the trigger's instead of jumping : one visible beat of
        // struggle against it, inside the frame rotation's own speed.
        _pitch = Mathf.Clamp(_pitch + p * ActionEyeBaselineLag, minR, maxR);
        // Yaw is wrapped into [−π, π) so repeated sideways kicks never grow without bound.
        _targetYaw = (float)Mathf.Wrap(_targetYaw + y, -Mathf.Pi, Mathf.Pi);

        // Aimed shots defer more of the kick to the recovery.
        float defer = _aimBlend > 0.25f ? 0.65f : 0.35f;
        _recoilRecoverablePitch += p * defer;
        _recoilRecoverableYaw += y * (defer * 0.6f);
    }

    // ----- Per-frame -----

    /// <summary>Ease the low-crouch view toward the target. Eased (not snapped) so the eye settles into the hunker rather
    /// than jolting; the offset and the body pose both ride this one value, so they stay in step.</summary>
    private void UpdateCrouch(float dt)
    {
        // A CrouchLag of zero or below snaps the crouch blend to 0 or 1.
        _crouchBlend = CrouchLag <= 0f
            ? (_target is PlayerController p0 && p0.IsCrouching ? 1f : 0f)
            : Mathf.Lerp(_crouchBlend, _target is PlayerController p && p.IsCrouching ? 1f : 0f, SmoothingWeight(CrouchLag, dt));
    }

    /// <summary>Swap the body/first-person visuals once the camera is in first person or more than half
    /// way down the sights of a held firearm, re-checked every frame.</summary>
    private void UpdateAimVisuals(PlayerController player)
    {
        bool want = IsFirstPerson || (_aimBlend > 0.5f && player.HoldingFirearm);
        // The visuals are only swapped when the wanted state changes, not every frame.
        if (want != _adsVisualsActive)
        {
            _adsVisualsActive = want;
            player.SetFirstPersonVisuals(want);
        }
    }

    private void UpdateAim(float dt)
    {
        bool wantAim = _target is PlayerController p0 && p0.IsAiming && !p0.IsReloading;
        // The aim lag depends on what is held: bench weapons are quickest, scopes slowest.
        float lag = AimLag;
        if (AimLag > 0.0001f && _target is PlayerController ap && ap.HoldingFirearm)
        {
            // Lags are scaled off a 0.07 reference. With AimLag 0.14 the scale is 2, giving bench
            // 0.11, scope 0.19 and other firearms 0.144.
            float scale = AimLag / 0.07f;
            if (ap.BenchGunDrawn) lag = 0.055f * scale;
            else if (ap.Sight is { Kind: SightKind.Scope }) lag = 0.095f * scale;
            else lag = 0.072f * scale;
        }

        // A lag at or under 0.0001 snaps the aim fully in or out in one frame.
        if (lag <= 0.0001f) { _aimProgress = wantAim ? 1f : 0f; _aimBlend = _aimProgress; }
        else
        {
            // Linear progress at a lag-derived rate, shaped by a smooth-step.
            float speed = 1f / Mathf.Max(0.01f, lag * 2.8f);
            // Progress moves linearly and a full entry takes lag × 2.8 seconds: with lag 0.072
            // that is ≈ 0.2 s, a speed of ≈ 4.96 per second.
            _aimProgress = Mathf.MoveToward(_aimProgress, wantAim ? 1f : 0f, dt * speed);
            // Halfway through progress the blend is 0.5; at a quarter it is ≈ 0.156.
            _aimBlend = _aimProgress * _aimProgress * (3f - 2f * _aimProgress); // smooth-step on the way
        }

        // How far into the optic's focus the aim has come, eased separately from the entry itself:
        // faster on the way out than on the way in.
        float wantFocus = Ride == null && _target is PlayerController fp ? fp.AimFocus : 0f;
        // Focus eases in at 3.5 per second and out at 5.5 per second. With no lag it snaps like
        // the aim.
        _focusBlend = lag <= 0.0001f ? wantFocus : Mathf.MoveToward(_focusBlend, wantFocus,
            dt * (wantFocus >= _focusBlend ? 3.5f : 5.5f));
        if (_target is PlayerController mArm) UpdateAimVisuals(mArm);
        // Aim visuals are still updated when there is no camera; only the FOV and near-plane work
        // needs one.
        if (_camera == null) return;
        // A mounted weapon's sight zooms the view while the aim button is held; releasing it returns
        // the view to the base FOV.
        bool stationSight = InStationSight && InputEnabled && Input.IsActionPressed("aim");
        // At 5 per second a full zoom in or out takes 0.2 s.
        _stationZoom = Mathf.MoveToward(_stationZoom, stationSight ? 1f : 0f, dt * 5f);
        // The sight branch keeps control while _stationZoom eases back to zero after leaving the
        // gun, so the FOV unwinds instead of jumping.
        if (InStationSight || _stationZoom > 0f)
        {
            // Despite its name, tanHalf holds the half-angle in radians; the tangent is taken on
            // the next line.
            float tanHalf = Mathf.DegToRad(_baseFov) * 0.5f;
            // For a 75° base FOV: tan(37.5°) ≈ 0.767, / 4 ≈ 0.192, atan ≈ 10.9°, so the sight's
            // FOV is ≈ 21.7°.
            float stationFov = Mathf.RadToDeg(2f * Mathf.Atan(Mathf.Tan(tanHalf) / StationSightZoom));
            _camera.Fov = Mathf.Lerp(_baseFov, stationFov, Mathf.SmoothStep(0f, 1f, _stationZoom));
            _camera.Near = NearPlane;
            return;
        }

        if (Ride == null && _target is PlayerController p && p.Sight is { } sp)
        {
            // An optic : the sight's zoom applied against the captured base FOV, with the near clip
            // pulled in toward the optic's own minimum as the aim comes up.
            float tanHalf = Mathf.DegToRad(_baseFov) * 0.5f;
            float zoomFov = Mathf.RadToDeg(2f * Mathf.Atan(Mathf.Tan(tanHalf) / sp.Zoom));
            float nearTarget = 0.015f;
            // A sight's own Clip can raise the near plane above 0.015 but never lowers it.
            if (sp.Clip > 0) nearTarget = Mathf.Max(nearTarget, sp.Clip);
            // A scope follows its own settle curve; other sights use the linear aim blend.
            float fovProgress = sp.Kind == SightKind.Scope ? ScopeSettle(_aimBlend) : _aimBlend;
            // A sight Zoom of 1 leaves this at the base FOV.
            float fov = Mathf.Lerp(_baseFov, zoomFov, fovProgress);
            // The aim focus narrows the view further.
            if (_focusBlend > 0.001f)
            {
                float th = Mathf.DegToRad(fov) * 0.5f;
                // Full focus divides the half-angle tangent by 1.18 on top of the sight's zoom.
                fov = Mathf.RadToDeg(2f * Mathf.Atan(Mathf.Tan(th) / (1f + 0.18f * _focusBlend)));
            }
            _camera.Fov = fov;
            _camera.Near = Mathf.Lerp(NearPlane, nearTarget, fovProgress);
        }
        else
        {
            float near = Mathf.Lerp(NearPlane, 0.015f, _aimBlend);
            _camera.Near = near;
            // Speed widening is up to SpeedFovDegrees (12°) at full speed feel, and it fades out
            // as the aim comes up.
            _camera.Fov = _baseFov - AimFovReduction * _aimBlend + SpeedFovDegrees * _fovSpeedFeel * (1f - _aimBlend);
        }
    }

    /// <summary>How much the camera's current zoom scales raw look input relative to the base FOV — the
    /// ratio of the half-angle tangents, so an unzoomed camera (_baseFov) is a no-op.</summary>
    private float ZoomLookScale() => (float)(_camera == null || _baseFov <= 0
        ? 1.0
        : Mathf.Tan(Mathf.DegToRad(_camera.Fov) * 0.5f) / Mathf.Tan(Mathf.DegToRad(_baseFov) * 0.5f));

    /// <summary>The entry's progress routed through the scope's timing : nothing until 0.7 of the
    /// aim blend, then a smooth-step to full.</summary>
    public static float ScopeSettle(float aimBlend) =>
        Mathf.SmoothStep(0.7f, 1f, aimBlend);

    /// <summary>The entry curve's current progress, what the zoom and focus are eased off : the same
    /// smooth-step the camera translation rides, exposed for the sight's effects to meet it. Zero at
    /// hip, one once the aim has arrived.</summary>
    public float AimBlend => _aimBlend;
    public float BaseFov => _baseFov;

    // ----- Rig -----

    private void BuildRig()
    {
        _pitchPivot = GetNodeOrNull<Node3D>("Pitch");
        if (_pitchPivot == null)
        {
            _pitchPivot = new Node3D { Name = "Pitch" };
            AddChild(_pitchPivot);
        }
        _arm = _pitchPivot.GetNodeOrNull<SpringArm3D>("SpringArm3D");
        if (_arm == null)
        {
            _arm = new SpringArm3D { Name = "SpringArm3D" };
            _pitchPivot.AddChild(_arm);
        }
        _arm.CollisionMask = CollisionMask;
        _arm.Margin = ArmMargin;
        // The arm's own physics update is stopped; it is driven manually in _Process.
        _arm.SetPhysicsProcessInternal(false); // Driven manually in _process; no per-tick probe.

        _camera = _arm.GetNodeOrNull<Camera3D>("Camera3D");
        if (_camera == null)
        {
            // The camera is only made current when it is created here; an authored one keeps its
            // own setting.
            _camera = new Camera3D { Name = "Camera3D", Current = true };
            _arm.AddChild(_camera);
        }
        _camera.Far = FarPlane;
        _camera.Near = NearPlane;
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (!InputEnabled) return;
        // Mouse motion only steers while the cursor is captured.
        if (@event is InputEventMouseMotion motion && Input.MouseMode == Input.MouseModeEnum.Captured)
        {
            var delta = motion.Relative;
            if (_mouseInvertY) delta.Y = -delta.Y;
            float delta_len = (float)delta.Length();
            float microScale = 1f;

            // Movements under 5px get reduced sensitivity so small corrections ease in; anything
            // larger is full sensitivity.
            if (SmoothMicroMovements && delta_len < 5f)
            {
                // A 2.5 px move gives k = 0.5 and k² = 0.25, so the scale sits a quarter of the
                // way from MicroSensitivityScale to 1.
                float k = delta_len / 5f;
                // Ease-in (square) toward full sensitivity rather than linear: linear damping
                // bleeds into the upper range and reads as if all movement is being slowed.
                microScale = Mathf.Lerp(MicroSensitivityScale, 1f, k * k);
                _microBlendTimer = 0.05f;
            }

            // ZoomLookScale is the ratio of half-angle tangents. In the 21.7° vs 75° example it is
            // ≈ 0.25, so a zoomed view turns at a quarter of the rate per pixel.
            float sens = MouseSensitivity * ZoomLookScale() * microScale;

            // Free-aim cockpit: the whole body yaws/pitches by the look instead of orbiting the camera
            // (handled before the IsFirstPerson/Chasing orbit paths).
            if (_freeAimOn && Ride is { ViewAimed: true, ViewFreeAttitude: true })
            {
                float fv = (InvertY ? -1f : 1f) * (float)-delta.Y * sens;
                // Re-orthonormalising stops the basis drifting into skew after many small
                // rotations are multiplied in.
                _freeAim = (_freeAim * new Basis(Vector3.Up, (float)-delta.X * sens) * new Basis(Vector3.Right, fv)).Orthonormalized();
            }
            else if (IsFirstPerson && Ride is { ViewAimed: true } || InStationSight)
            // An aimed first-person ride or a mounted gun's sight orbits the look directly.
                Orbit((float)-delta.X * sens, (float)-delta.Y * sens);
            else if (IsFirstPerson && Ride is { } cockpit)
            {
                // In a first-person cockpit the mouse moves a look offset off the cabin's forward.
                if (!cockpit.IsLocallyPiloted || cockpit.FreeLook || cockpit.ChaseAllowsOrbit)
                {
                    // Clamped to 120 degrees either way horizontally, 55 down and 70 up.
                    _cockpitLookYaw = (float)Mathf.Clamp(_cockpitLookYaw - delta.X * sens,
                        -Mathf.DegToRad(120), Mathf.DegToRad(120));
                    // Yaw is clamped to ±120°, pitch to 55° down and 70° up, all relative to the
                    // cabin's forward.
                    _cockpitLookPitch = (float)Mathf.Clamp(_cockpitLookPitch - delta.Y * sens,
                        -Mathf.DegToRad(55), Mathf.DegToRad(70));
                    _manualLook = 2.0f; // leaves the chase yaw alone while the crew looks
                }
            }
            else
            {
                // A chase camera steers rather than orbits, so horizontal mouse input is dropped
                // unless the ride allows orbiting.
                bool chasing = Ride is { CameraChases: true } && !Ride.ChaseAllowsOrbit;
                bool freeChute = Ride == null && _target is PlayerController cp && cp.IsParachuting;
                // This tests the raw horizontal motion before inversion or scaling. Under half a
                // pixel it does not count as a deliberate yank.
                if ((Ride?.ChaseAllowsOrbit == true || freeChute) && Mathf.Abs(motion.Relative.X) > 0.5f)
                    _manualLook = 1.8f; // yanking the view off the hull's own bearing holds the chase off
                if (Ride is Helicopter { ChasesAttitude: true } || Ride is Jet { CameraChases: true })
                    return; // These rides drive the camera from their own attitude.
                // While chasing, horizontal motion is zeroed, but vertical motion still pitches
                // the view.
                Orbit(chasing ? 0f : (float)-delta.X * sens, (float)-delta.Y * sens);
            }
        }
        else if (IsFirstPerson)
        {
            // Zooming out while in first person drops back to third person and consumes the event.
            if (@event.IsActionPressed(ActionCameraZoomOut))
            {
                SetFirstPerson(false);
                return;
            }
        }
        // In a vehicle, zooming in at the nearest ride distance switches to first person.
        else if (Ride != null)
        {
            // With RideMinDistance at 5, zooming in at 5.6 m or closer enters first person instead
            // of stepping.
            if (@event.IsActionPressed(ActionCameraZoomIn) && RideDistance <= RideMinDistance + 0.6f)
                { SetFirstPerson(true); return; }
        }
        else if (@event.IsActionPressed(ActionCameraZoomIn) && _targetDistance <= MinDistance + 0.15f)
        {
            // The 0.15 m tolerance lets a zoom that stopped just short of MinDistance still switch
            // to first person.
            SetFirstPerson(true);
            return;
        }

        // In a vehicle, zoom steps the ride distance proportionally instead of the on-foot zoom.
        if (Ride != null && (@event.IsActionPressed(ActionCameraZoomIn) || @event.IsActionPressed(ActionCameraZoomOut)))
        {
            // The step is proportional: at 20 m, zooming in goes to 17.6 m and zooming out to 22.4
            // m. The result is always clamped to 5–34 m.
            float step = RideDistance * 0.12f;
            RideDistance = Mathf.Clamp(RideDistance + (@event.IsActionPressed(ActionCameraZoomIn) ? -step : step), RideMinDistance, RideMaxDistance);
            return;
        }
        // On foot the zoom changes by a fixed ZoomStep, unlike the proportional ride step.
        if (@event.IsActionPressed(ActionCameraZoomIn))
            SetZoom(_targetDistance - ZoomStep);
        else if (@event.IsActionPressed(ActionCameraZoomOut))
            SetZoom(_targetDistance + ZoomStep);
        else if (@event.IsActionPressed(ActionToggleMouseCapture))
            Input.MouseMode = Input.MouseMode == Input.MouseModeEnum.Captured
                ? Input.MouseModeEnum.Visible : Input.MouseModeEnum.Captured;
        else if (@event is InputEventMouseButton click && click.Pressed && Input.MouseMode == Input.MouseModeEnum.Visible)
            Input.MouseMode = Input.MouseModeEnum.Captured;
    }

    /// <summary>
    /// Keeps the far plane proportional to altitude: at ground level it stays at the configured
    /// draw distance; as the camera rises the far plane stretches out so the horizon stays well
    /// past the clip region. Only publishes a new value when it moves by more than 250 m, to avoid
    /// spamming the renderer with tiny updates.
    /// </summary>
    private void UpdateFarPlane()
    {
        if (_camera == null) return;
        // World Y is used as the altitude, not height above the ground under the camera. At 1000
        // m, sqrt(2 × 6371000 × 1000) ≈ 112880, × 1.15 ≈ 129800 m. At or below zero the stretch is
        // 0, so FarForAltitude returns baseFar. The upper clamp takes max(baseFar, MaxFarPlane) so
        // the range never inverts when baseFar is already above 190000.
        float target = FarForAltitude(FarPlane, (float)_camera.GlobalPosition.Y);
        // Never reach further than a quarter past the configured draw distance (at least 300 m).
        target = Mathf.Min(target, Mathf.Max(GraphicsSettings.DrawDistance * 1.25f, 300f));
        // The 250 m dead band keeps small altitude changes from rewriting Far every frame. A drop
        // in the draw-distance cap is only published once it passes 250 m too.
        if (Mathf.Abs(target - _camera.Far) > 250f)
            _camera.Far = target;
    }

    /// <summary>Switches to first person on entering a sealed-cabin vehicle, and back to third person
    /// on leaving it when the switch was made here.</summary>
    private void UpdateCabinView()
    {
        var ride = Ride;
        if (ride == _cabinRide) return;
        // The revert runs before _cabinSwitched is cleared, and only undoes a switch this method
        // made.
        if (_cabinSwitched && ride == null && IsFirstPerson) SetFirstPerson(false);
        _cabinSwitched = false;
        _cabinRide = ride;
        if (ride is { SealedCabin: true } && !IsFirstPerson)
        { SetFirstPerson(true); _cabinSwitched = true; }
    }

    public override void _Process(double delta)
    {
        UpdateFarPlane();
        GraphicsSettings.UpdateTemporalAa(GetViewport(), delta);
        float dt = (float)delta;

        // EarlyLook sets _lookDone when it has already run the look this frame. Clearing it here
        // makes the next frame look again, and a frame where EarlyLook returned early (in a ride)
        // still gets its look update.
        if (!_lookDone) UpdateLook(dt);
        _lookDone = false;
        UpdateAim(dt);
        UpdateCrouch(dt);

        // On foot, turn the drawn weapon to the camera's facing.
        if (Ride == null && _target is PlayerController player && _camera != null)
        {
            var basis = _camera.GlobalTransform.Basis;
            // Camera basis Z points backward; its atan2 is the yaw handed to the drawn weapon.
            player.FaceDrawnToView((float)Mathf.Atan2(basis.Z.X, basis.Z.Z));
        }
        FollowTarget(dt);
        ApplyZoom(dt);
        ApplyRideLift(dt);
        LockCabinToView(dt);
    }

    private bool _mouseInvertY, _stickInvertY;

    /// <summary>Runs the look update early in the frame so the player's turn samples this frame's aim.
    /// The rest of the frame (zoom, follow, cab placement) waits for <see cref="_Process"/>.</summary>
    private void EarlyLook(double delta)
    {
        // Leaving _lookDone false hands the ride's look to _Process, so it runs exactly once per
        // frame either way.
        if (Ride != null) return; // Vehicle frames are handled in _Process proper.
        UpdateLook((float)delta);
        _lookDone = true;
    }
}
