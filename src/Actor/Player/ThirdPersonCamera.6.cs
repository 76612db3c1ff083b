using Godot;
using System;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;

namespace Zalteno.Core.Actor.Player;

/// <summary>
/// One camera that follows the player as a <b>camera rig</b>, never as the body.
/// In third person it rides on a SpringArm and pulls in ahead of geometry.
/// In first person it parks itself in the player's eyes. In a vehicle it
/// either chases the ride from behind or sits in its seat. It is never a child
/// of the character: it asks its subject (<see cref="PlayerController"/>)
/// where it is, which way it looks and how it stands, every frame.
/// </summary>
[GlobalClass]
public partial class ThirdPersonCamera : Node3D
{
	public const float MaxFarPlane = 190_000f;
	public const uint ViewBlockingMask = 4_545u;
	public const uint GlassLayer = 4_096u;

	private static readonly StringName ActionCameraZoomIn = "camera_zoom_in";
	private static readonly StringName ActionCameraZoomOut = "camera_zoom_out";
	private static readonly StringName ActionToggleCameraShoulder = "toggle_camera_shoulder";
	private static readonly StringName ActionToggleFirstPerson = "toggle_first_person";
	private static readonly StringName ActionToggleMouseCapture = "toggle_mouse_capture";

	[ExportGroup("Perspective")]
	[Export] public bool IsFirstPerson { get; private set; } = false;
	[Export] public float FirstPersonEyeHeight { get; set; } = 1.65f;
	[Export] public float FirstPersonCrouchEyeHeight { get; set; } = 1.15f;
	[Export] public float FirstPersonEyeForwardOffset { get; set; } = 0.22f;

	private NodePath _targetPath = new();

	[Export]
	public NodePath TargetPath
	{
		get => _targetPath;
		set
		{
			_targetPath = value;
			if (IsInsideTree())
				_target = value.IsEmpty ? null : GetNodeOrNull<Node3D>(value);
		}
	}

	public Node3D Target
	{
		get => _target;
		set { _target = value; _targetPath = value?.IsInsideTree() == true ? value.GetPath() : new NodePath(); }
	}

	[Export] public float HeightOffset { get; set; } = 1.92f;
	[Export] public float CrouchHeightOffset { get; set; } = 1.20f;
	[Export(PropertyHint.Range, "0,0.5,0.005")] public float CrouchLag { get; set; } = 0.12f;
	[Export] public float ShoulderOffset { get; set; } = 0.55f;
	[Export] public float ForwardOffset { get; set; } = 0f;

	[Export]
	public Vector3 PivotOffset
	{
		get => new(ShoulderOffset, HeightOffset, ForwardOffset);
		set
		{
			ShoulderOffset = value.X;
			HeightOffset = value.Y;
			ForwardOffset = value.Z;
		}
	}

	[Export(PropertyHint.Range, "0,1,0.005")] public float FollowLag { get; set; } = 0.08f;
	[Export(PropertyHint.Range, "0,0.5,0.005")] public float FollowLagY { get; set; } = 0.015f;
	[Export(PropertyHint.Range, "0,1,0.005")] public float SideOffsetLag { get; set; } = 0.10f;
	[Export] public bool ShoulderObstructionCheck { get; set; } = true;

	[ExportGroup("Look")]
	[Export(PropertyHint.Range, "0.0005,0.02,0.0005")] public float MouseSensitivity { get; set; } = 0.0032f;
	[Export] public float StickSensitivity { get; set; } = 3.2f;
	[Export(PropertyHint.Range, "0,0.1,0.002")] public float RotationLag { get; set; } = 0.020f;
	[Export] public bool SmoothMicroMovements { get; set; } = true;
	[Export(PropertyHint.Range, "0.1,1.0,0.05")] public float MicroSensitivityScale { get; set; } = 0.5f;
	[Export] public bool InvertY { get; set; } = false;
	[Export] public float DefaultPitchDegrees { get; set; } = -2.5f;
	[Export(PropertyHint.Range, "-89,0,1")] public float MinPitchDegrees { get; set; } = -70f;
	[Export(PropertyHint.Range, "0,89,1")] public float MaxPitchDegrees { get; set; } = 85f;

	[ExportGroup("Zoom")]
	[Export] public float Distance { get; set; } = 3.8f;
	[Export] public float MinDistance { get; set; } = 1.2f;
	[Export] public float MaxDistance { get; set; } = 8f;
	[Export] public float ZoomStep { get; set; } = 0.45f;
	[Export(PropertyHint.Range, "0,1,0.005")] public float ZoomLag { get; set; } = 0.12f;
	[Export] public float FarPlane { get; set; } = 32_000f;

	[ExportGroup("Aim")]
	[Export] public float AimDistance { get; set; } = 1.35f;
	[Export] public float AimFovReduction { get; set; } = 14f;
	[Export(PropertyHint.Range, "0,0.5,0.005")] public float AimLag { get; set; } = 0.07f;

	[ExportGroup("Collision")]
	[Export(PropertyHint.Layers3DPhysics)] public uint CollisionMask { get; set; } = ViewBlockingMask;
	[Export] public float ArmMargin { get; set; } = 0.25f;

	[ExportGroup("Mouse")]
	[Export] public bool CaptureMouseOnReady { get; set; } = true;

	private Node3D _target;
	private Node3D _pitchPivot;
	private SpringArm3D _arm;
	private Camera3D _camera;
	private float _targetYaw;
	private float _targetPitch;
	private float _yaw;
	private float _pitch;
	private float _targetDistance;
	private float _currentShoulderOffset;
	private float _currentForwardOffset;
	private float _aimBlend;
	private float _crouchBlend;
	private float _baseFov = 75f;

	[Export] public float RideDistance { get; set; } = 13f;
	[Export] public float RideHeight { get; set; } = 2.4f;
	[Export] public float RideFrameLift { get; set; } = 1.0f;
	private const float RideFrameLiftMax = 16f;
	private float _rideLift;
	const float SpeedBoomMetres = 7f;
	const float SpeedFovDegrees = 9f;
	[Export] public float ChaseLag { get; set; } = 0.35f;
	private float _speedFeel;

	private const float RideMinDistance = 5f;
	private const float RideMaxDistance = 34f;

	private const float BenchShoulderHeight = 0.95f;

	/// Far plane that reaches the horizon seen from the given altitude
	/// (1.2742e7 is twice the Earth's radius in metres).
	public static float FarForAltitude(float baseFar, float altitude) => Mathf.Clamp(
		1.15f * Mathf.Sqrt(1.2742e7f * Mathf.Max(altitude, 0f)),
		baseFar, Mathf.Max(baseFar, MaxFarPlane));

	private float _manualLook;
	private float _attitudeBlend;
	private Quaternion _attitude = Quaternion.Identity;
	private Basis _freeAim = Basis.Identity;
	private bool _freeAimOn;
	const float FreeAimRollRate = 2.6f;

	public Camera3D Camera => _camera;
	public float Yaw => _yaw;
	public float TargetYaw => _targetYaw;
	public float Pitch => _pitch;
	public float TargetPitch => _targetPitch;
	public bool InputEnabled { get; set; } = true;
	public Vehicle Ride => (_target as PlayerController)?.CurrentSeat?.Vehicle;

	private float BenchAimBlend => _target is PlayerController { BenchGunDrawn: true } ? _aimBlend : 0f;
	private bool Chasing => Ride is { CameraChases: true } && _manualLook <= 0f;
	public bool FreeAimActive => _freeAimOn;

	public void SetFreeAim(float yaw, float pitch, float roll)
	{
		if (_freeAimOn) _freeAim = new Basis(Vector3.Up, yaw) * new Basis(Vector3.Right, pitch) * new Basis(Vector3.Forward, roll);
	}

	public Basis FreeAim => _freeAim;

	private float _cockpitLookYaw;
	private float _cockpitLookPitch;

	public float ZoomDistance => _targetDistance;

	private bool _adsVisualsActive;

	public void RestoreView(float? distance, bool firstPerson)
	{
		if (distance is float d)
		{
			_targetDistance = Mathf.Clamp(d, MinDistance, MaxDistance);
			if (_arm != null)
				_arm.SpringLength = _targetDistance;
		}
		SetFirstPerson(firstPerson);
	}

	public void ToggleFirstPerson() => SetFirstPerson(!IsFirstPerson);

	public void SetFirstPerson(bool firstPerson)
	{
		if (IsFirstPerson == firstPerson) return;
		IsFirstPerson = firstPerson;
		_adsVisualsActive = firstPerson;
		if (_target == null && !TargetPath.IsEmpty && IsInsideTree())
			_target = GetNodeOrNull<Node3D>(TargetPath);
		if (_target is PlayerController player)
			player.SetFirstPersonVisuals(IsFirstPerson);
		if (IsFirstPerson)
		{
			_cockpitLookYaw = 0f;
			_cockpitLookPitch = 0f;
			return;
		}
		if (Ride is Vehicle ride)
		{
			RideDistance = Mathf.Max(RideDistance, RideMinDistance);
			var t = RideTransform(ride);
			var ahead = -t.Basis.Z;
			_targetYaw = _yaw = Mathf.Atan2(-ahead.X, -ahead.Z);
			_targetPitch = _pitch = Mathf.DegToRad(DefaultPitchDegrees);
			return;
		}
		SetZoom(Mathf.Max(_targetDistance, MinDistance));
	}

	public override void _Ready()
	{
		// A high priority makes this run after the player's own process, so the rig reads this
		// frame's body.
		ProcessPriority = 100;
		PhysicsInterpolationMode = PhysicsInterpolationModeEnum.On;
		_target = TargetPath.IsEmpty ? _target : GetNodeOrNull<Node3D>(TargetPath);
		BuildRig();
		_targetDistance = Mathf.Clamp(Distance, MinDistance, MaxDistance);
		if (_arm != null)
		{
			_arm.SpringLength = _targetDistance;
			// Without a probe shape the arm sweeps a point; a real radius pulls
			// the camera in before it touches geometry.
			_arm.Shape ??= new SphereShape3D { Radius = 0.2f };
		}
		_yaw = Rotation.Y;
		// A pitch already set in the scene wins over the default. A default of zero leaves the
		// pitch at zero.
		if (_pitchPivot != null && Mathf.Abs(_pitchPivot.Rotation.X) > 0.001f)
			_pitch = _pitchPivot.Rotation.X;
		else if (Mathf.Abs(DefaultPitchDegrees) > 0.001f)
			_pitch = Mathf.DegToRad(DefaultPitchDegrees);
		_targetYaw = _yaw;
		_targetPitch = _pitch;
		if (_target != null)
		{
			var pivot = BasePivot();
			// A body that starts out beside a wall must not leave the pivot
			// inside it.
			if (Ride == null && !IsFirstPerson) pivot = ClearOfWalls(BodyCentre(), pivot);
			GlobalPosition = pivot;
			_lastGoal = pivot;
			_currentShoulderOffset = ShoulderOffset;
			_currentForwardOffset = ForwardOffset;
			if (_pitchPivot != null)
				_pitchPivot.Position = new Vector3(_currentShoulderOffset, 0f, -_currentForwardOffset);
		}
		if (CaptureMouseOnReady)
			Input.MouseMode = Input.MouseModeEnum.Captured;
		ApplySettings();
		// The handler is removed again in _ExitTree so a freed camera is not called when settings
		// change.
		GameSettings.OnSettingsChanged += ApplySettings;
	}

	public override void _ExitTree()
	{
		GameSettings.OnSettingsChanged -= ApplySettings;
	}

	private void ApplySettings()
	{
		// 0.0032 is the base sensitivity at a setting of 1.
		MouseSensitivity = 0.0032f * GameSettings.MouseSensitivity;
		RotationLag = GameSettings.MouseSmoothing;

		if (_camera != null)
		{
			// A setting of zero or less keeps whatever FOV the camera already had.
			_baseFov = GameSettings.Fov > 0 ? GameSettings.Fov : _camera.Fov;
			_camera.Fov = _baseFov;
		}
	}

	public void Kick(float pitchDegrees, float yawDegrees)
	{
		var pitch = Mathf.DegToRad(pitchDegrees);
		var yaw = Mathf.DegToRad(yawDegrees);
		var min = Mathf.DegToRad(MinPitchDegrees);
		var max = Mathf.DegToRad(MaxPitchDegrees);
		_targetPitch = Mathf.Clamp(_targetPitch + pitch, min, max);
		// The view takes 60% of the kick at once and the rest eases in through the target pitch.
		// Yaw is changed only on the target.
		_pitch = Mathf.Clamp(_pitch + pitch * 0.6f, min, max);
		_targetYaw = Mathf.Wrap(_targetYaw + yaw, -Mathf.Pi, Mathf.Pi);
	}

	private void UpdateCrouch(float dt)
	{
		var wanted = _target is PlayerController { IsCrouching: true };
		_crouchBlend = CrouchLag <= 0f
			? (wanted ? 1f : 0f)
			: Mathf.Lerp(_crouchBlend, wanted ? 1f : 0f, SmoothingWeight(CrouchLag, dt));
	}

	private void UpdateAimVisuals(PlayerController player)
	{
		var wanted = IsFirstPerson || (_aimBlend > 0.5f && player.HoldingFirearm);
		if (wanted == _adsVisualsActive) return;
		_adsVisualsActive = wanted;
		player.SetFirstPersonVisuals(wanted);
	}

	private void UpdateAim(float dt)
	{
		var wanted = _target is PlayerController { IsAiming: true };
		_aimBlend = AimLag <= 0f
			? (wanted ? 1f : 0f)
			: Mathf.Lerp(_aimBlend, wanted ? 1f : 0f, SmoothingWeight(AimLag, dt));
		if (_target is PlayerController readyPlayer) UpdateAimVisuals(readyPlayer);
		if (_camera == null) return;
		// On foot a sight narrows the field of view to its own zoom; in a
		// vehicle only aiming and speed shape it.
		if (Ride == null && _target is PlayerController { Sight: { } sight })
		{
			var halfVertical = Mathf.DegToRad(_baseFov) * 0.5f;
			// Scope FOV for a magnification: 2·atan(tan(half base)/zoom). With a base of 75° and
			// zoom 4, tan 37.5° ≈ 0.767, divided by 4 gives 0.192, so the FOV is about 21.7°.
			var target = Mathf.RadToDeg(2f * Mathf.Atan(Mathf.Tan(halfVertical) / sight.Zoom));
			_camera.Fov = Mathf.Lerp(_baseFov, target,
				sight.Kind == SightKind.Scope ? ScopeSettle(_aimBlend) : _aimBlend);
			// A sight may ask for its own near clip while aimed.
			_camera.Near = Mathf.Lerp(NearPlane, Mathf.Max(NearPlane, sight.Clip), sight.Kind == SightKind.Scope ? ScopeSettle(_aimBlend) : _aimBlend);
			return;
		}
		_camera.Near = NearPlane;
		// Off sights, aiming narrows the FOV by up to AimFovReduction degrees and speed widens it
		// by up to SpeedFovDegrees. The near plane is reset in case a sight had raised it.
		_camera.Fov = _baseFov - AimFovReduction * _aimBlend + SpeedFovDegrees * _speedFeel;
	}

	/// <summary>
	/// How far one drag travels on screen, against what it did at normal
	/// field of view. Mouse and stick both turn by angle, so a lens that
	/// magnifies must slow them by the same amount.
	/// </summary>
	private float ZoomLookScale()
	{
		if (_camera == null || _baseFov <= 0f) return 1f;
		// Ratio of the tangents of the half angles. At a 21.7° view against 75° it is about 0.25,
		// so the look turns at a quarter of its normal rate.
		return Mathf.Tan(Mathf.DegToRad(_camera.Fov) * 0.5f)
			/ Mathf.Tan(Mathf.DegToRad(_baseFov) * 0.5f);
	}

	/// <summary>
	/// How settled a scope is: its zoom only comes in over the last part of
	/// the aim blend.
	/// </summary>
	public static float ScopeSettle(float aimBlend) => Mathf.SmoothStep(0.7f, 1f, aimBlend);

	/// How far aiming has blended in, from 0 to 1.
	public float AimBlend => _aimBlend;
	/// The resting field of view.
	public float BaseFov => _baseFov;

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
		// The arm is swept by hand in SweepArm, not by its own physics step.
		_arm.SetPhysicsProcessInternal(false);
		_camera = _arm.GetNodeOrNull<Camera3D>("Camera3D");
		if (_camera == null)
		{
			_camera = new Camera3D { Name = "Camera3D", Current = true };
			_arm.AddChild(_camera);
		}
		_camera.Far = FarPlane;
		_camera.Near = NearPlane;
	}

	public override void _UnhandledInput(InputEvent @event)
	{
		if (!InputEnabled)
			return;

		if (@event is InputEventMouseMotion motion && Input.MouseMode == Input.MouseModeEnum.Captured)
		{
			var relative = motion.Relative;
			var speed = relative.Length();
			var scale = 1f;
			// Drags under 5 pixels are scaled on a quadratic curve. At 2.5 pixels t = 0.5 and with
			// the default 0.5 the scale is 0.625, while at 5 or more it is 1.
			if (SmoothMicroMovements && speed < 5f)
			{
				var t = speed / 5f;
				// Blend from the tiny scale back to 1.0
				scale = Mathf.Lerp(MicroSensitivityScale, 1f, t * t); // Quadratic curve for natural acceleration
				_microBlendTimer = 0.05f; // Keep blending active briefly after mouse stops
			}
			var effective = MouseSensitivity * ZoomLookScale() * scale;
			// Free aim: the drag turns the aim basis itself.
			if (_freeAimOn && Ride is Vehicle freeRide && freeRide.ViewAimed && freeRide.ViewFreeAttitude)
			{
				var pitchDelta = -relative.Y * effective;
				_freeAim = (_freeAim * new Basis(Vector3.Up, -relative.X * effective)
					* new Basis(Vector3.Right, InvertY ? -pitchDelta : pitchDelta)).Orthonormalized();
				return;
			}
			// An aimed seat in first person orbits the view as on foot.
			if (IsFirstPerson && Ride is { ViewAimed: true })
			{
				Orbit(-relative.X * effective, -relative.Y * effective);
				return;
			}
			if (IsFirstPerson && Ride is Vehicle cockpitRide)
			{
				if (!cockpitRide.IsLocallyPiloted || cockpitRide.FreeLook || cockpitRide.ChaseAllowsOrbit)
				{
					// Head look in the cockpit is limited to ±120° of yaw, 55° down and 70° up.
					// These look angles are relative to the seat.
					_cockpitLookYaw = Mathf.Clamp(_cockpitLookYaw - relative.X * effective, -Mathf.DegToRad(120f), Mathf.DegToRad(120f));
					_cockpitLookPitch = Mathf.Clamp(_cockpitLookPitch - relative.Y * effective, -Mathf.DegToRad(55f), Mathf.DegToRad(70f));
					// The timer holds off the return to centre that _Process applies in cars and
					// boats for 2 seconds after the last drag.
					_manualLook = 2f;
				}
				return;
			}
			var rideLocks = Ride is { CameraChases: true, ChaseAllowsOrbit: false };
			// A sideways drag on a ride that lets the chase be orbited suspends the chase for 1.8
			// seconds (Chasing needs _manualLook at or below zero).
			if (Ride is { ChaseAllowsOrbit: true } && Mathf.Abs(motion.Relative.X) > 0.5f) _manualLook = 1.8f;
			// A helicopter whose camera chases its attitude is not orbited by
			// the mouse.
			if (Ride is Helicopter { ChasesAttitude: true }) return;
			Orbit(rideLocks ? 0f : -relative.X * effective, -relative.Y * effective);
			return;
		}

		if (IsFirstPerson)
		{
			if (@event.IsActionPressed(ActionCameraZoomOut))
			{
				SetFirstPerson(false);
				return;
			}
		}
		else if (Ride != null) // zooming in past the closest ride distance reaches the eyes
		{
			// Within 0.6 m of the closest ride distance, zooming in goes to first person instead.
			if (@event.IsActionPressed(ActionCameraZoomIn) && RideDistance <= RideMinDistance + 0.6f)
			{
				SetFirstPerson(true);
				return;
			}
		}
		else if (@event.IsActionPressed(ActionCameraZoomIn) && _targetDistance <= MinDistance + 0.15f)
		{
			SetFirstPerson(true);
			return;
		}
		if (Ride != null
			&& (@event.IsActionPressed(ActionCameraZoomIn) || @event.IsActionPressed(ActionCameraZoomOut)))
		{
			// Ride zoom steps by 12% of the current distance, so steps grow as the camera moves
			// out.
			var ride = RideDistance * 0.12f;
			RideDistance = Mathf.Clamp(RideDistance + (@event.IsActionPressed(ActionCameraZoomIn) ? -ride : ride),
				RideMinDistance, RideMaxDistance);
			return;
		}
		if (@event.IsActionPressed(ActionCameraZoomIn))
		{
			SetZoom(_targetDistance - ZoomStep);
			return;
		}
		if (@event.IsActionPressed(ActionCameraZoomOut))
		{
			SetZoom(_targetDistance + ZoomStep);
			return;
		}
		if (@event.IsActionPressed(ActionToggleMouseCapture))
		{
			Input.MouseMode = Input.MouseMode == Input.MouseModeEnum.Captured
				? Input.MouseModeEnum.Visible
				: Input.MouseModeEnum.Captured;
			return;
		}

		// A click while the cursor is free captures it again.
		if (@event is InputEventMouseButton {Pressed: true} && Input.MouseMode == Input.MouseModeEnum.Visible)
			Input.MouseMode = Input.MouseModeEnum.Captured;
	}

	private void UpdateFarPlane()
	{
		if (_camera == null) return;
		var far = FarForAltitude(FarPlane, _camera.GlobalPosition.Y);
		// Draw distance caps the plane at 1.25 times its value, but never below 300. Changes under
		// 250 m are ignored, so the projection is not rebuilt every frame as altitude drifts.
		far = Mathf.Min(far, Mathf.Max(GraphicsSettings.DrawDistance * 1.25f, 300f));
		if (Mathf.Abs(far - _camera.Far) > 250f) _camera.Far = far;
	}

	private Vehicle _cabinRide;
	private bool _cabinSwitched;
	private bool _viewTurnSet;
	float _cabinLock;
	private Vehicle _excludedRide;
	private bool _wasAimed;
	private float _microBlendTimer;
	private const float LeanRollDegrees = 8f;
	private Vector3? _lastGoal;
	private PhysicsShapeQueryParameters3D _pivotProbe;
	private const float PivotClearance = 0.05f;
	private PhysicsShapeQueryParameters3D _armProbe;
	private Basis _viewTurn = Basis.Identity;

	private void UpdateCabinView()
	{
		var ride = Ride;
		// This runs only when the ride changes, so a player can still leave first person inside a
		// sealed cabin afterwards.
		if (ride == _cabinRide) return;
		// First person is dropped only if the cabin itself forced it, so a player who chose first
		// person keeps it on leaving.
		if (_cabinSwitched && ride == null && IsFirstPerson) SetFirstPerson(false);
		_cabinSwitched = false;
		_cabinRide = ride;
		if (ride is { SealedCabin: true } && !IsFirstPerson)
		{
			SetFirstPerson(true);
			_cabinSwitched = true;
		}
	}

	/// <summary>
	/// The order matters. Chase, attitude and free aim set the targets before rotation, rotation
	/// comes before the pivot is placed, because BasePivot reads the yaw and pitch, and the arm is
	/// swept last from the placed pivot.
	/// </summary>
	public override void _Process(double delta)
	{
		UpdateFarPlane();
		var dt = (float)delta;
		UpdateCabinView();
		if (InputEnabled)
		{
			var stick = Input.GetVector("look_left", "look_right", "look_up", "look_down");
			if (stick.LengthSquared() > 0.0001f)
			{
				var amount = StickSensitivity * dt;
				// In a cockpit that is not aimed, the stick turns the head the
				// way the mouse does.
				if (IsFirstPerson && Ride is { ViewAimed: false })
				{
					_cockpitLookYaw = Mathf.Clamp(_cockpitLookYaw - stick.X * amount, -Mathf.DegToRad(120f), Mathf.DegToRad(120f));
					_cockpitLookPitch = Mathf.Clamp(_cockpitLookPitch - stick.Y * amount, -Mathf.DegToRad(55f), Mathf.DegToRad(70f));
					_manualLook = 2f;
				}
				else
					Orbit(-stick.X * amount, -stick.Y * amount);
			}
			// The toggle swaps between first and third person; with Ctrl held
			// it swaps the shoulder instead.
			if ((InputMap.HasAction(ActionToggleFirstPerson) && Input.IsActionJustPressed(ActionToggleFirstPerson))
				|| Input.IsActionJustPressed(ActionToggleCameraShoulder))
			{
				// Ctrl changes either toggle into a shoulder swap.
				if (Input.IsKeyPressed(Key.Ctrl)) ToggleShoulder();
				else ToggleFirstPerson();
			}
		}
		_manualLook = Mathf.Max(0f, _manualLook - dt);
		// In our own helicopter cockpit the look drifts home to dead ahead
		// unless free look is on; in cars and boats it eases back once the
		// manual look has run out.
		if (IsFirstPerson && Ride is Helicopter heli && !heli.FreeLook && heli.IsLocallyPiloted)
		{
			// Head look returns at 5 rad/s, so a full 120° yaw takes about 0.4 s.
			_cockpitLookYaw = Mathf.MoveToward(_cockpitLookYaw, 0f, dt * 5f);
			_cockpitLookPitch = Mathf.MoveToward(_cockpitLookPitch, 0f, dt * 5f);
		}
		else if (IsFirstPerson && (Ride is Car or Boat) && _manualLook <= 0f)
		{
			_cockpitLookYaw = Mathf.MoveToward(_cockpitLookYaw, 0f, dt * 3f);
			_cockpitLookPitch = Mathf.MoveToward(_cockpitLookPitch, 0f, dt * 3f);
		}
		UpdateRideExclusion();
		UpdateChase(dt);
		UpdateAttitudeChase(dt);
		UpdateFreeAim(dt);
		UpdateRotation(dt);
		UpdateAim(dt);
		UpdateCrouch(dt);
		FollowTarget(dt);
		ApplyZoom(dt);
		ApplyRideLift(dt);
		LockCabinToView(dt);
	}

	/// <summary>
	/// Hands the view's own turn, eased in and out, to the vehicle while an
	/// aimed first-person seat is in use, so the drawn cabin turns with the view.
	/// </summary>
	private void LockCabinToView(float dt)
	{
		var wanted = _viewTurnSet && IsFirstPerson && Ride is { ViewAimed: true, FreeLook: false };
		_cabinLock = Mathf.MoveToward(_cabinLock, wanted ? 1f : 0f, dt * 6f);
		// The lock eases at 6 per second, about 0.17 s from off to full, and goes through a
		// smoothstep before the slerp.
		if (_cabinLock > 0f && _viewTurnSet && Ride is { ViewAimed: true } vehicle)
		{
			var turn = Quaternion.Identity.Slerp(_viewTurn.Orthonormalized().GetRotationQuaternion(),
				Mathf.SmoothStep(0f, 1f, _cabinLock));
			vehicle.TurnDrawn(GlobalPosition, new Basis(turn.Normalized()));
		}
		_viewTurnSet = false;
	}

	private void ApplyRideLift(float dt)
	{
		if (_camera == null) return;
		// Behind a vehicle the lens tilts down toward it, by the angle the
		// ride height makes over the arm's reach, capped.
		var lift = 0f;
		if (!IsFirstPerson && Ride != null && ArmReach > 0.5f)
			lift = Mathf.Min(Mathf.Atan2(RideHeight * RideFrameLift, ArmReach),
				Mathf.DegToRad(RideFrameLiftMax)) * (1f - BenchAimBlend);
		// The lift angle is atan(height·lift/reach), capped at 16°. A 2.4 m height over a 13 m arm
		// gives about 10.5°, and a drawn bench gun fades it out.
		_rideLift = Mathf.Lerp(_rideLift, lift, SmoothingWeight(0.2f, dt));
		// Snaps tiny leftovers to zero so the lens ends level rather than approaching it forever.
		if (Mathf.Abs(_rideLift) < 0.0001f && lift == 0f) _rideLift = 0f;
		// A first-person seat has its camera transform set by ApplyRotation, so it is not touched
		// here.
		if (!(IsFirstPerson && Ride != null))
			_camera.Rotation = new Vector3(_rideLift, 0f,
				IsFirstPerson && Ride == null ? -(_target is PlayerController lp ? lp.Lean : 0f) * Mathf.DegToRad(LeanRollDegrees) : 0f);
	}

	/// <summary>
	/// Keeps the arm from colliding with the ride the player sits in, and takes
	/// over the ride's camera distance and height when a ride begins.
	/// </summary>
	private void UpdateRideExclusion()
	{
		if (_arm == null) return;
		// Layer 2048 is always added to the arm's mask, on every frame.
		_arm.CollisionMask |= 2048u;
		var ride = Ride;
		var aimed = ride is { ViewAimed: true };
		// This runs only on the frame an aimed seat is entered; the flag below records the state
		// for the next frame.
		if (aimed && !_wasAimed && ride != null)
		{
			var t = RideTransform(ride);
			// Taking over an aimed seat starts the view level along the hull's heading.
			var ahead = -t.Basis.Z;
			SetAngles(Mathf.Atan2(-ahead.X, -ahead.Z), 0f);
		}
		_wasAimed = aimed;
		if (ride == _excludedRide) return;
		// The previous ride may already have been freed, so its Rid is only removed from the
		// exclusions while it is still valid.
		if (_excludedRide != null && GodotObject.IsInstanceValid(_excludedRide))
			_arm.RemoveExcludedObject(_excludedRide.GetRid());
		// Dropping the cached probe makes SweepArm rebuild its exclude list for the new ride.
		_armProbe = null;
		if (ride != null)
		{
			_arm.AddExcludedObject(ride.GetRid());
			// Entering a ride resets the zoom to that ride's own camera distance and height,
			// discarding any zoom used on the previous one.
			RideDistance = ride.CameraDistance;
			RideHeight = ride.CameraHeight;
		}
		_excludedRide = ride;
	}

	/// <summary>
	/// Eases the yaw toward directly behind a vehicle whose camera chases it.
	/// </summary>
	private void UpdateChase(float dt)
	{
		if (IsFirstPerson || !Chasing || Ride is not { } ride) return;
		var transform = RideTransform(ride);
		var ahead = -transform.Basis.Z;
		// A nose pointing almost straight up or down has no usable heading, so the yaw is left
		// alone.
		if (new Vector2(ahead.X, ahead.Z).LengthSquared() < 0.01f) return;
		// The wrap takes the short way round, so a heading just across ±π turns a few degrees
		// rather than nearly a full circle.
		var delta = Mathf.Wrap(Mathf.Atan2(-ahead.X, -ahead.Z) - _targetYaw, -Mathf.Pi, Mathf.Pi);
		_targetYaw = Mathf.Wrap(_targetYaw + delta * SmoothingWeight(ChaseLag, dt), -Mathf.Pi, Mathf.Pi);
	}

	private void UpdateAttitudeChase(float dt)
	{
		var chase = !IsFirstPerson && Chasing && Ride is Helicopter { ChasesAttitude: true };
		// Without a ride the attitude blend drops at once rather than easing out, since there is
		// no hull left to blend toward.
		if (Ride is not { } ride) { _attitudeBlend = 0f; return; }
		if (chase || _attitudeBlend > 0f)
		{
			var transform = RideTransform(ride);
			var hull = transform.Basis.Orthonormalized().GetRotationQuaternion().Normalized();
			// Once the chase is under way the attitude eases toward the hull
			// instead of snapping to it.
			if (_attitudeBlend > 0f && _attitude.LengthSquared() >= 0.5f)
				hull = _attitude.Normalized().Slerp(hull, SmoothingWeight(ChaseLag * 0.5f, dt)).Normalized();
			_attitude = hull;
		}
		_attitudeBlend = Mathf.MoveToward(_attitudeBlend, chase ? 1f : 0f, dt * 2.5f);
	}

	private void UpdateFreeAim(float dt)
	{
		var wanted = Ride is { ViewAimed: true, ViewFreeAttitude: true };
		if (wanted && !_freeAimOn)
		{
			// Free aim starts from the current yaw and pitch, so turning it on does not jump the
			// view.
			_freeAim = new Basis(Vector3.Up, _yaw) * new Basis(Vector3.Right, _pitch);
			_freeAimOn = true;
		}
		else if (!wanted && _freeAimOn)
		{
			_freeAimOn = false;
			// The view stands where the aim was: the angles are read back off
			// it, so leaving free aim does not jump the view.
			var forward = -_freeAim.Z;
			// The pitch is read back with Asin, and SetAngles then clamps it to the pitch limits,
			// so a free aim steeper than the limits comes back clamped.
			SetAngles(Mathf.Atan2(-forward.X, -forward.Z), Mathf.Asin(Mathf.Clamp(forward.Y, -1f, 1f)));
		}
		if (_freeAimOn && InputEnabled && Input.MouseMode == Input.MouseModeEnum.Captured)
		{
			var roll = Input.GetAxis("lean_left", "lean_right") * FreeAimRollRate * dt;
			// Roll is applied about the aim's own forward axis and reorthonormalized each time so
			// drift does not build up.
			if (roll != 0f) _freeAim = (_freeAim * new Basis(Vector3.Forward, roll)).Orthonormalized();
		}
	}

	private static Transform3D RideTransform(Node3D ride) => ride.IsPhysicsInterpolatedAndEnabled() ? ride.GetGlobalTransformInterpolated() : ride.GlobalTransform;
	private const float NearPlane = 0.05f;
	private float _armDt;

	private void Orbit(float yawDelta, float pitchDelta)
	{
		_targetYaw = Mathf.Wrap(_targetYaw + yawDelta, -Mathf.Pi, Mathf.Pi);
		_targetPitch = Mathf.Clamp(_targetPitch + (InvertY ? -pitchDelta : pitchDelta),
			Mathf.DegToRad(MinPitchDegrees), Mathf.DegToRad(MaxPitchDegrees));
		// While the micro blend is running, the view is not snapped even with no lag set, so
		// UpdateRotation can still smooth tiny drags.
		var blending = SmoothMicroMovements && _microBlendTimer > 0f;
		if (RotationLag <= 0.0001f && !blending)
		{
			_yaw = _targetYaw;
			_pitch = _targetPitch;
		}
	}

	private void UpdateRotation(float dt)
	{
		_microBlendTimer = Mathf.Max(0f, _microBlendTimer - dt);
		var lag = RotationLag;
		// Small mouse movements get a touch of smoothing even with none set.
		if (lag <= 0.0001f && _microBlendTimer > 0f && SmoothMicroMovements)
			lag = 0.012f;
		if (lag <= 0.0001f)
		{
			_yaw = _targetYaw;
			_pitch = _targetPitch;
		}
		else
		{
			var weight = SmoothingWeight(lag, dt);
			// The yaw is eased along the wrapped difference so it never spins the long way round
			// the ±π seam.
			var yawDelta = Mathf.Wrap(_targetYaw - _yaw, -Mathf.Pi, Mathf.Pi);
			_yaw = Mathf.Abs(yawDelta) < 1e-5f
				? _targetYaw
				: Mathf.Wrap(_yaw + yawDelta * weight, -Mathf.Pi, Mathf.Pi);
			_pitch = Mathf.Abs(_targetPitch - _pitch) < 1e-5f
				? _targetPitch
				: Mathf.Lerp(_pitch, _targetPitch, weight);
		}
		// On foot in first person the body is turned to match the view, except while it sleeps.
		if (IsFirstPerson && Ride == null && _target is PlayerController { IsSleeping: false } player)
			player.SyncFirstPersonFacing(_yaw, _pitch);
		ApplyRotation();
	}

	public void LookAtDirection(Vector3 dir)
	{
		var direction = dir.Normalized();
		_pitch = _targetPitch = Mathf.Clamp(Mathf.Asin(direction.Y),
			Mathf.DegToRad(MinPitchDegrees), Mathf.DegToRad(MaxPitchDegrees));
		_yaw = _targetYaw = Mathf.Atan2(-direction.X, -direction.Z);
		ApplyRotation();
	}

	public void SetAngles(float yaw, float pitch)
	{
		_yaw = _targetYaw = Mathf.Wrap(yaw, -Mathf.Pi, Mathf.Pi);
		_pitch = _targetPitch = Mathf.Clamp(pitch, Mathf.DegToRad(MinPitchDegrees), Mathf.DegToRad(MaxPitchDegrees));
		ApplyRotation();
	}

	public void SnapRotation()
	{
		_yaw = _targetYaw;
		_pitch = _targetPitch;
		ApplyRotation();
	}

	/// <summary>
	/// Where the rig's pivot should stand this frame: the eyes in first person,
	/// above the ride behind a vehicle, or over the shoulder on foot.
	/// </summary>
	private Vector3 BasePivot()
	{
		if (_target == null) return GlobalPosition;
		var ride = Ride;
		if (ride != null)
		{
			if (IsFirstPerson)
			{
				var seat = (_target as PlayerController)?.CurrentSeat;
				var rideTransform = RideTransform(ride);
				var eyes = seat != null ? rideTransform * seat.Local : rideTransform;
				// A seated eye without a standing seat sits 0.72 m up the seat's axis and 0.08 m
				// forward.
				var seatedEyeHeight = seat != null && seat.Standing ? FirstPersonEyeHeight : 0.72f;
				var seatedEye = eyes.Origin + eyes.Basis.Y * seatedEyeHeight - eyes.Basis.Z * 0.08f;
				var seatedLook = ride.ViewAimed
					? (_freeAimOn ? _freeAim : new Basis(Vector3.Up, _yaw) * new Basis(Vector3.Right, _pitch))
					: eyes.Basis.Orthonormalized()
						* new Basis(Vector3.Up, _cockpitLookYaw) * new Basis(Vector3.Right, _cockpitLookPitch);
				return _target is PlayerController seated
					? seated.KeepEyeOutOfHead(seatedEye, -seatedLook.Z, _aimBlend)
					: seatedEye;
			}
			// The ride's height offset follows the aim or the hull's up once those take over,
			// otherwise world up.
			var up = _freeAimOn ? _freeAim.Y : _attitudeBlend > 0f ? Basis.Y : Vector3.Up;
			var ridePivot = RideTransform(ride).Origin + up * RideHeight;
			var bench = BenchAimBlend;
			if (bench > 0.001f && (_target as PlayerController)?.CurrentSeat is { } benchSeat)
			{
				var benchTransform = RideTransform(ride) * benchSeat.Local;
				return ridePivot.Lerp(benchTransform.Origin + benchTransform.Basis.Y * BenchShoulderHeight, bench);
			}
			return ridePivot;
		}
		if (IsFirstPerson)
		{
			var look = new Basis(Vector3.Up, _yaw) * new Basis(Vector3.Right, _pitch);
			// With no eye offset set, 0.14 m forward is used; otherwise 65% of it.
			var eyeForward = FirstPersonEyeForwardOffset > 0.0001f ? FirstPersonEyeForwardOffset * 0.65f : 0.14f;
			Vector3 eye;
			if (_target is PlayerController player && player.GetFirstPersonEyePosition(look, eyeForward) is Vector3 bodyEye)
				eye = bodyEye;
			else
			{
				var eyeHeight = Mathf.Lerp(FirstPersonEyeHeight, FirstPersonCrouchEyeHeight, _crouchBlend);
				var ahead = new Vector3(-Mathf.Sin(_yaw), 0f, -Mathf.Cos(_yaw));
				eye = TargetPosition() + new Vector3(0f, eyeHeight, 0f) + ahead * FirstPersonEyeForwardOffset;
			}
			eye += LeanShift();
			if (_aimBlend > 0.001f && _target is PlayerController { HoldingFirearm: true } aimer
				&& aimer.GetFirstPersonAimPosition(look) is Vector3 sightEye)
				eye = eye.Lerp(sightEye, _aimBlend);
			return _target is PlayerController viewer ? viewer.KeepEyeOutOfHead(eye, -look.Z, _aimBlend) : eye;
		}
		var height = Mathf.Lerp(HeightOffset, CrouchHeightOffset, _crouchBlend);
		var shoulder = TargetPosition() + new Vector3(0f, height, 0f) + LeanShift();
		if (_aimBlend > 0.001f && _target is PlayerController { HoldingFirearm: true } holder
			&& holder.GetFirstPersonAimPosition(new Basis(Vector3.Up, _yaw) * new Basis(Vector3.Right, _pitch)) is Vector3 aimEye)
			return shoulder.Lerp(aimEye, _aimBlend);
		return shoulder;
	}

	private Vector3 LeanShift() => _target is PlayerController player ? player.LeanEyeShift : Vector3.Zero;

	private Vector3 TargetPosition()
	{
		var position = _target.IsPhysicsInterpolatedAndEnabled()
			? _target.GetGlobalTransformInterpolated().Origin
			: _target.GlobalPosition;
		return _target is PlayerController player
			? position + new Vector3(0f, player.StepVisualOffset, 0f)
			: position;
	}

	/// <summary>
	/// Shortens the shoulder offset when a wall stands beside the pivot on
	/// that side.
	/// </summary>
	private float ResolveLateralShoulder(float desiredShoulder)
	{
		if (!ShoulderObstructionCheck || Mathf.Abs(desiredShoulder) < 0.0001f || !IsInsideTree())
			return desiredShoulder;
		var space = GetWorld3D()?.DirectSpaceState;
		if (space == null) return desiredShoulder;
		var bodyRid = _target is CollisionObject3D body ? body.GetRid() : default;
		// The ray runs sideways from the pivot by the offset plus ArmMargin and stops ArmMargin
		// short of any hit, never below zero, keeping the sign of the side.
		float side = Mathf.Sign(desiredShoulder);
		var reach = Mathf.Abs(desiredShoulder);
		var direction = GlobalTransform.Basis.X * side;
		var from = GlobalPosition;
		var to = from + direction * (reach + ArmMargin);
		var hit = Rays.Cast(space, from, to, CollisionMask, bodyRid);
		if (hit.Collided)
			return Mathf.Max(0f, from.DistanceTo(hit.Position) - ArmMargin) * side;
		return desiredShoulder;
	}

	private void UpdatePitchPivotOffset(float dt)
	{
		if (_pitchPivot == null) return;
		if (IsFirstPerson)
		{
			_pitchPivot.Position = Vector3.Zero;
			_currentShoulderOffset = 0f;
			_currentForwardOffset = 0f;
			return;
		}
		// In a vehicle the shoulder offset only comes in with a drawn bench gun,
		// and a short arm shrinks it unless aiming.
		var ride = Ride == null ? 1f : BenchAimBlend;
		// A short arm scales the shoulder offset down to as little as 35%, reaching full at 2.5 m
		// or more; aiming restores the full offset.
		var rideScale = Mathf.Lerp(Mathf.Clamp(ArmReach / 2.5f, 0.35f, 1f), 1f, _aimBlend);
		float heldAim = _target is PlayerController { HoldingFirearm: true } ? _aimBlend : 0f;
		float settledSide = 1f - heldAim;
		float shoulder = ShoulderOffset * ride * rideScale * settledSide;
		float forward = ForwardOffset * ride * settledSide;
		// Aiming a firearm centres the pivot; a wall at the shoulder pulls it in.
		var goal = ResolveLateralShoulder(shoulder);
		_currentShoulderOffset = SideOffsetLag <= 0f ? goal
			: Mathf.Lerp(_currentShoulderOffset, goal, SmoothingWeight(SideOffsetLag, dt));
		_currentForwardOffset = SideOffsetLag <= 0f ? forward
			: Mathf.Lerp(_currentForwardOffset, forward, SmoothingWeight(SideOffsetLag, dt));
		_pitchPivot.Position = new Vector3(_currentShoulderOffset, 0f, -_currentForwardOffset);
	}

	private void FollowTarget(float dt)
	{
		if (_target == null) return;
		var goal = BasePivot();
		// A body that walks up to a wall must not pull the pivot into it,
		// except while a firearm is aimed.
		if (Ride == null && !IsFirstPerson && (_aimBlend <= 0.001f || _target is not PlayerController { HoldingFirearm: true }))
			goal = ClearOfWalls(BodyCentre(), goal);
		// Aiming a firearm takes the follow lag out, so the aim stays put.
		var lag = _target is PlayerController { HoldingFirearm: true } && _aimBlend > 0.001f
			? Mathf.Lerp(FollowLag, 0f, _aimBlend) : FollowLag;
		// On foot the pivot trails its goal; in vehicles and first person it sits on it.
		Vector3 position = lag <= 0.0001f || Ride != null || IsFirstPerson || _lastGoal is not Vector3 lastGoal
			? goal : Trail(goal, lastGoal, dt);
		GlobalPosition = position;
		// The unclamped goal is stored so Trail measures the goal's own motion, not the clamped
		// pivot's.
		_lastGoal = goal;
		UpdatePitchPivotOffset(dt);
	}

	/// Returns where the pivot should stand this frame when it trails the goal
	/// with an exponential lag, integrated over the frame's own interval:
	/// the gap left last frame decays, and the goal's movement this frame is
	/// followed by the average of the decay over the frame.
	private Vector3 Trail(Vector3 goal, Vector3 lastGoal, float dt)
	{
		// With no time passed there is nothing to decay: the pivot keeps last frame's gap and only
		// shifts by how far the goal moved.
		if (dt <= 0f) return goal - (lastGoal - GlobalPosition);
		// Horizontal and vertical trail with separate lags.
		var halfH = Mathf.Max(FollowLag, 0.0001f);
		var catchH = Mathf.Exp(-dt / halfH);
		// The wake is the average of the decay over the frame, (lag/dt)(1 - e^(-dt/lag)). With lag
		// 0.08 and dt 0.016 it is about 0.906, so most of this frame's goal motion is followed at
		// once rather than after a frame's delay.
		var wakeH = halfH / dt * (1f - catchH);
		var halfV = Mathf.Max(FollowLagY, 0.0001f);
		var catchV = Mathf.Exp(-dt / halfV);
		var wakeV = halfV / dt * (1f - catchV);
		// The seen gap is how far the pivot stood behind last frame's goal. It decays by the catch
		// factor, while this frame's movement is weighted by the wake.
		var seen = lastGoal - GlobalPosition;
		var moved = goal - lastGoal;
		var dx = seen.X * catchH + moved.X * wakeH;
		var dz = seen.Z * catchH + moved.Z * wakeH;
		var dy = seen.Y * catchV + moved.Y * wakeV;
		return new Vector3(goal.X - dx, goal.Y - dy, goal.Z - dz);
	}

	private Vector3 BodyCentre() => TargetPosition()
		+ new Vector3(0f, Mathf.Lerp(0.90f, 0.60f, _crouchBlend), 0f);

	/// <summary>
	/// Pulls the pivot back along the line from the body to the pivot so that it stays a sphere's
	/// radius clear of the view-blocking layers. It returns the pivot unchanged when it coincides
	/// with the body, when there is no arm, or when the node is out of the tree.
	/// </summary>
	private Vector3 ClearOfWalls(Vector3 head, Vector3 pivot)
	{
		var offset = pivot - head;
		if (_arm == null || offset.LengthSquared() < 1e-6f || !IsInsideTree())
			return pivot;
		var geometry = GetWorld3D()?.DirectSpaceState;
		if (geometry == null) return pivot;
		// A ray first, then the arm's own radius swept along what is left,
		// so a corner that blocks only part of the way still stops the pivot.
		var radius = (_arm.Shape as SphereShape3D)?.Radius ?? 0.2f;
		var hit = geometry.IntersectRay(PhysicsRayQueryParameters3D.Create(
			head, pivot, _arm.CollisionMask, new Godot.Collections.Array<Rid> {
				(_target as CollisionObject3D)?.GetRid() ?? new Rid()}));
		if (hit.Count > 0)
		{
			var point = hit["position"].AsVector3();
			var distance = head.DistanceTo(point);
			// The pivot stops short of the hit by the probe radius plus PivotClearance, so the
			// later sweep does not begin already touching the wall.
			var allowed = Mathf.Max(0f, distance - (radius + PivotClearance));
			pivot = head + offset.Normalized() * allowed;
			offset = pivot - head;
			// If the ray left no room, the sweep is skipped, because a zero-length motion gives
			// nothing to test.
			if (offset.LengthSquared() < 1e-6f) return pivot;
		}
		if (_pivotProbe == null)
		{
			_pivotProbe = new PhysicsShapeQueryParameters3D {
				Shape = new SphereShape3D { Radius = radius + PivotClearance }
			};
			if (_target is CollisionObject3D body)
				_pivotProbe.Exclude = new Godot.Collections.Array<Rid> { body.GetRid() };
		}
		_pivotProbe.CollisionMask = _arm.CollisionMask;
		_pivotProbe.Transform = new Transform3D(Basis.Identity, head);
		_pivotProbe.Motion = offset;
		var cast = geometry.CastMotion(_pivotProbe);
		// The sweep runs from the body centre toward the pivot and stops the pivot at the first
		// contact. An empty result means the path is clear.
		return head + offset * (cast.Length == 0 ? 1f : cast[0]);
	}
	public void ToggleShoulder() => ShoulderOffset = -ShoulderOffset;

	/// <summary>
	/// Where the rifle should be pointed to put the crosshair on whatever
	/// the camera sees: a ray fired from the screen centre, so it lands
	/// dead centre whichever shoulder is up.
	/// </summary>
	public Vector3 GetAimPoint(float maxDistance = 500f, uint? mask = null)
		=> GetAimHit(maxDistance, mask).Point;

	public readonly record struct AimHit(bool HasHit, Vector3 Point, Vector3 Normal, GodotObject Collider, Rid Rid);

	public AimHit GetAimHit(float maxDistance = 500f, uint? mask = null)
	{
		if (_camera == null || !IsInsideTree())
		{
			// Without a camera or scene tree, the aim point is straight ahead of the rig at the
			// full distance.
			var fallback = GlobalPosition - Transform.Basis.Z * maxDistance;
			return new AimHit(false, fallback, Vector3.Up, null, default);
		}

		var origin = _camera.GlobalPosition;
		var direction = -_camera.GlobalTransform.Basis.Z;
		var end = origin + direction * maxDistance;
		var space = GetWorld3D()?.DirectSpaceState;
		if (space == null) return new AimHit(false, end, Vector3.Up, null, default);
		var bodyRid = _target is CollisionObject3D body ? body.GetRid() : new Rid();
		// By default the aim passes through the glass layer.
		var hit = Rays.Cast(space, origin, end, mask ?? (CollisionMask & ~GlassLayer), bodyRid);
		if (hit.Collided) return new AimHit(true, hit.Position, hit.Normal, hit.Collider, hit.Rid);
		return new AimHit(false, end, Vector3.Up, null, default);
	}

	private void ApplyRotation()
	{
		if (IsFirstPerson
			&& Ride is Vehicle firstPersonRide)
		{
			var seat = (_target as PlayerController)?.CurrentSeat;
			var seatTransform = RideTransform(firstPersonRide);
			var eyeTransform = seat != null ? seatTransform * seat.Local : seatTransform;
			var hullBasis = eyeTransform.Basis.Orthonormalized();
			var look = firstPersonRide.ViewAimed
				? (_freeAimOn ? _freeAim : new Basis(Vector3.Up, _yaw) * new Basis(Vector3.Right, _pitch))
				: eyeTransform.Basis.Orthonormalized()
					* new Basis(Vector3.Up, _cockpitLookYaw) * new Basis(Vector3.Right, _cockpitLookPitch);
			// Free aim in a seat that rolls with the hull: the view is rolled
			// about its own axis until its sideways axis matches the hull's.
			if (_freeAimOn && firstPersonRide is { ViewAimed: true, ViewRollsWithHull: true })
			{
				var axis = (-look.Z).Normalized();
				var lookRoll = (look.X - axis * look.X.Dot(axis)).Normalized();
				var hullRoll = hullBasis.X - axis * hullBasis.X.Dot(axis);
				if (hullRoll.LengthSquared() > 0.001f)
				{
					// The turn about the view axis that brings the view's sideways axis, flattened
					// onto the plane across the view, onto the hull's. The check above skips it
					// when the hull's side axis lies nearly along the view.
					var carry = lookRoll.SignedAngleTo(hullRoll.Normalized(), axis);
					look = new Basis(axis, carry) * look;
				}
			}
			// Otherwise an aimed seat that rolls with the hull takes the hull's
			// bank about the view axis, keeping yaw and pitch.
			else if (firstPersonRide is { ViewAimed: true, ViewRollsWithHull: true })
			{
				var hullAhead = -hullBasis.Z;
				// The hull's level sideways axis. It vanishes when the nose points straight up or
				// down, and then no bank is carried over.
				var flat = hullAhead.Cross(Vector3.Up);
				if (flat.LengthSquared() > 0.001f)
				{
					var carry = flat.Normalized().SignedAngleTo(hullBasis.X, hullAhead);
					look = new Basis(((Vector3)(-look.Z)).Normalized(), carry) * look;
				}
			}
			GlobalTransform = new Transform3D(look, GlobalPosition);
			// The view's turn relative to the hull, handed to the cabin in
			// LockCabinToView.
			_viewTurn = look * hullBasis.Inverse();
			_viewTurnSet = true;
			// In a seat the whole rig carries the one look.
			if (_pitchPivot != null) _pitchPivot.Transform = Transform3D.Identity;
			if (_arm != null) _arm.Transform = Transform3D.Identity;
			if (_camera != null) _camera.Transform = Transform3D.Identity;
			return;
		}
		// Free aim from an aimed seat in third person: the rig takes the aim basis.
		if (_freeAimOn && Ride is Vehicle freeAimRide && freeAimRide.ViewAimed)
		{
			GlobalTransform = new Transform3D(_freeAim, GlobalPosition);
			if (_pitchPivot != null) _pitchPivot.Rotation = Vector3.Zero;
			return;
		}
		if (_attitudeBlend > 0f && Ride != null && _attitude.LengthSquared() > 0.5f)
		{
			// Blend from a yaw-only heading toward the hull's full attitude.
			var level = new Quaternion(Vector3.Up, _yaw);
			// The blend uses a smoothstep so the roll and pitch of the hull ease in and out
			// instead of starting at a constant rate.
			var tracked = level.Slerp(_attitude.Normalized(), Mathf.SmoothStep(0f, 1f, _attitudeBlend));
			Quaternion = tracked.Normalized();
		}
		else Rotation = new Vector3(0f, _yaw, 0f);
		if (_pitchPivot != null)
			_pitchPivot.Rotation = new Vector3(_pitch, 0f, 0f);
	}

	public void SetDistance(float distance)
	{
		if (Ride != null) { RideDistance = Mathf.Clamp(distance, RideMinDistance, RideMaxDistance); return; }
		// An explicit distance may go below MinDistance, and MinDistance is lowered to match it.
		// It is not clamped against MaxDistance.
		MinDistance = Mathf.Min(MinDistance, distance);
		_targetDistance = distance;
		if (_arm != null)
			_arm.SpringLength = distance;
	}

	private void SetZoom(float distance)
	{
		_targetDistance = Mathf.Clamp(distance, MinDistance, MaxDistance);
	}

	private void ApplyZoom(float dt)
	{
		_speedFeel = Mathf.Lerp(_speedFeel, IsFirstPerson ? 0f : Ride?.SpeedFeel ?? 0f, SmoothingWeight(0.35f, dt));
		if (_arm == null || _camera == null) return;
		if (IsFirstPerson)
		{
			// In first person the arm length and reach are held at zero, which keeps zoom checks
			// and the ride lift off.
			_arm.SpringLength = 0f;
			ArmReach = 0f;
			_camera.Position = Vector3.Zero;
			return;
		}
		// Aim-in is confirmed by the character HOLDING a firearm, not just by the
		// aim button, so aiming with bare hands does not pull the arm in fully.
		var held = _target is PlayerController { HoldingFirearm: true } ? _aimBlend : 0f;
		// A bare-handed aim pulls the arm in only to AimDistance; a held firearm takes it to zero.
		var aimForward = Mathf.Lerp(Mathf.Min(_targetDistance, AimDistance), 0f, held);
		// In a vehicle only a drawn bench gun pulls the arm in; speed pushes it out.
		var arm = Ride != null
			? Mathf.Lerp(RideDistance, Mathf.Min(RideDistance, AimDistance), BenchAimBlend) + SpeedBoomMetres * _speedFeel
			: Mathf.Lerp(_targetDistance, aimForward, _aimBlend);
		_arm.SpringLength = ZoomLag <= 0f ? arm : Mathf.Lerp(_arm.SpringLength, arm, SmoothingWeight(ZoomLag, dt));
		_armDt = dt;
		SweepArm();
	}

	/// <summary>
	/// How far the camera actually sits from its pivot right now, in metres,
	/// after the arm has been swept against the world. Zero in first person.
	/// </summary>
	public float ArmReach { get; private set; }

	[Export(PropertyHint.Range, "0,0.2,0.005")] public float ArmSnapInLag { get; set; } = 0.035f;
	[Export(PropertyHint.Range, "0,1,0.01")] public float ArmReturnLag { get; set; } = 0.25f;

	/// <summary>
	/// Sweeps the arm's shape along it, so the camera pulls in before it
	/// reaches geometry instead of only once it has clipped through.
	/// </summary>
	private void SweepArm()
	{
		if (_arm == null || _camera == null || !IsInsideTree()) return;
		var space = GetWorld3D()?.DirectSpaceState;
		if (space == null) return;
		// The probe is built once and cached. UpdateRideExclusion sets it back to null whenever
		// the ride changes, so its exclude list always holds the body and the current ride.
		if (_armProbe == null)
		{
			_armProbe = new PhysicsShapeQueryParameters3D
			{
				Shape = _arm.Shape ?? new SphereShape3D { Radius = 0.2f }
			};
			var exclude = new Godot.Collections.Array<Rid>();
			if (_target is CollisionObject3D body)
				exclude.Add(body.GetRid());
			if (_excludedRide != null && GodotObject.IsInstanceValid(_excludedRide))
				exclude.Add(_excludedRide.GetRid());
			_armProbe.Exclude = exclude;
		}
		var pose = _arm.GlobalTransform;
		// The arm's local +Z points back from the pivot toward the camera, which is why the camera
		// sits at positive Z.
		var travel = pose.Basis.Z.Normalized() * _arm.SpringLength;
		_armProbe.CollisionMask = _arm.CollisionMask;
		// The probe's own margin is zeroed because ArmMargin is taken off separately by the rays.
		_armProbe.Margin = 0f;
		_armProbe.Transform = new Transform3D(Basis.Identity, pose.Origin);
		_armProbe.Motion = travel;
		var swept = space.CastMotion(_armProbe);
		// CastMotion returns the safe fraction first; an empty result is taken to mean the whole
		// travel is free.
		var reach = _arm.SpringLength * (swept.Length == 0 ? 1f : swept[0]);
		// A ray along the arm, in case the shape sweep missed thin geometry.
		var ray = Rays.Cast(space, pose.Origin, pose.Origin + travel,
			_arm.CollisionMask, _armProbe.Exclude);
		if (ray.Collided)
		{
			var point = ray.Position;
			var back = pose.Origin.DistanceTo(point);
			reach = Mathf.Min(reach, Mathf.Max(0f, back - ArmMargin));
		}
		// And a ray from the body itself to the camera: the sweep runs from the
		// pivot, so a wall between the body and the camera would be missed.
		var centre = BodyCentre();
		var cap = Rays.Cast(space, centre,
			pose.Origin + pose.Basis.Z.Normalized() * reach,
			_arm.CollisionMask, _armProbe.Exclude);
		if (cap.Collided)
		{
			var wall = cap.Position + cap.Normal * ArmMargin;
			// The wall point is pushed out by ArmMargin along the hit normal and then projected
			// onto the arm axis. The clamp keeps the result between zero and the reach already
			// found.
			reach = Mathf.Clamp((wall - pose.Origin).Dot(pose.Basis.Z.Normalized()), 0f, reach);
		}
		// Pulling in uses the short snap lag so the camera leaves a wall quickly. Pushing back out
		// uses the longer return lag so it does not pop when geometry clears.
		if (reach <= ArmReach) ArmReach = ArmSnapInLag <= 0.0001f ? reach : Mathf.Lerp(ArmReach, reach, SmoothingWeight(ArmSnapInLag, _armDt));
		else ArmReach = ArmReturnLag <= 0f ? reach : Mathf.Lerp(ArmReach, reach, SmoothingWeight(ArmReturnLag, _armDt));
		_camera.Position = new Vector3(0f, 0f, ArmReach);
	}

	/// <summary>
	/// Exponential smoothing weight for one frame: 1 - e^(-dt/lag). With lag 0.1 and dt 0.016 it
	/// gives about 0.148, so the gap shrinks by the same fraction per second whatever the frame
	/// rate. A lag at or below zero is floored to 0.0001, which makes the weight almost exactly 1.
	/// </summary>
	private static float SmoothingWeight(float lag, float dt)
		=> 1f - Mathf.Exp(-dt / Mathf.Max(lag, 0.0001f));
}
