using System;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.Actor;
/// <summary>
/// Spring orbit camera.
/// This is NOT a child of the player. It follows the target itself every frame,
/// reading the target's interpolated position, and smooths yaw, pitch, zoom,
/// shoulder offset, aim and crouch blends in _Process. Pitch uses
/// separate asymmetric min/max limits. The SpringArm collides with Margin
/// and pulls the camera in, back up to arm length.
/// </summary>
[GlobalClass]
public partial class ThirdPersonCamera : Node3D
{
	// ===== Target & Offset =====

	[ExportGroup("Target & Offset")]
	[Export] public NodePath TargetPath { get; set; } = new();
	[Export] public float HeightOffset { get; set; } = 1.92f;
	[Export] public float CrouchHeightOffset { get; set; } = 1.2f;
	[Export(PropertyHint.Range, "0,0.5,0.005")] public float CrouchLag { get; set; } = 0.12f;
	[Export] public float ShoulderOffset { get; set; } = 0.55f;
	[Export] public float ForwardOffset { get; set; } = 0.0f;   // +back / -forward
	[Export] public Vector3 PivotOffset { get => new(ShoulderOffset, HeightOffset, ForwardOffset);
									set { ShoulderOffset = value.X; HeightOffset = value.Y; ForwardOffset = value.Z; } }
	[Export(PropertyHint.Range, "0,1,0.005")] public float FollowLag { get; set; } = 0.08f;
	[Export(PropertyHint.Range, "0,1,0.005")] public float SideOffsetLag { get; set; } = 0.1f; // independent so a shoulder swap doesn't yank the camera too

	[Export] public bool ShoulderObstructionCheck { get; set; } = true;

	// ===== Look =====

	[ExportGroup("Look")]
	[Export(PropertyHint.Range, "0.0005,0.02,0.0005")] public float MouseSensitivity { get; set; } = 0.0032f;
	[Export] public float StickSensitivity { get; set; } = 3.2f;
	[Export(PropertyHint.Range, "0,0.1,0.002")] public float RotationLag { get; set; } = 0.02f;
	[Export] public bool InvertY { get; set; } = false;
	[Export] public float DefaultPitchDegrees { get; set; } = -2.5f;
	[Export(PropertyHint.Range, "-89,0,1")] public float MinPitchDegrees { get; set; } = -70f;
	[Export(PropertyHint.Range, "0,89,1")] public float MaxPitchDegrees { get; set; } = 85f;

	// ===== Zoom =====

	[ExportGroup("Zoom")]
	[Export] public float Distance { get; set; } = 3.8f;
	[Export] public float MinDistance { get; set; } = 1.2f;
	[Export] public float MaxDistance { get; set; } = 8.0f;
	[Export] public float ZoomStep { get; set; } = 0.45f;
	[Export(PropertyHint.Range, "0,1,0.005")] public float ZoomLag { get; set; } = 0.12f;
	[Export] public float FarPlane { get; set; } = 32000f;

	// ===== Aim =====

	[ExportGroup("Aim")]
	[Export] public float AimDistance { get; set; } = 1.35f;   // SpringArm ceiling while aiming
	[Export] public float AimFovReduction { get; set; } = 14f;
	[Export(PropertyHint.Range, "0,0.5,0.005")] public float AimLag { get; set; } = 0.07f;

	// ===== Collision =====

	[ExportGroup("Collision")]
	[Export(PropertyHint.Layers3DPhysics)] public uint CollisionMask { get; set; } = 1;
	[Export] public float ArmMargin { get; set; } = 0.25f;

	// ===== Mouse =====

	[ExportGroup("Mouse")]
	[Export] public bool CaptureMouseOnReady { get; set; } = true;
	public Camera3D Camera => _camera;
	public float Yaw => _yaw;
	public float TargetYaw => _targetYaw;
	public float Pitch => _pitch;
	public float TargetPitch => _targetPitch;
	public bool InputEnabled { get; set; } = true;



	// ===== Runtime state =====

	private Node3D _target;
	private Node3D _pitchPivot;
	private SpringArm3D _arm;
	private Camera3D _camera;

	private float _targetYaw, _targetPitch;
	private float _yaw, _pitch;
	private float _targetDistance;
	private Vector3 _currentOffset;
	private float _aimBlend, _crouchBlend;
	private float _baseFov = 75f;

	public override void _Ready()
	{
		// A higher priority runs later in _Process, so the target has already moved this frame.
		ProcessPriority = 100;  // after the player controller; not physics
		PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;  // smoothed manually in _Process

		_target = TargetPath.IsEmpty ? null : GetNodeOrNull<Node3D>(TargetPath);
		BuildRig();

		// Apply zoom
		_targetDistance = Mathf.Clamp(Distance, MinDistance, MaxDistance);
		// With no shape, SpringArm3D casts a thin ray, so a 0.2 sphere is supplied to keep the
		// lens away from walls.
		if (_arm != null) { _arm.SpringLength = _targetDistance; if (_arm.Shape == null) _arm.Shape = new SphereShape3D { Radius = 0.2f }; }

		// Initial look angle, sources ordered
		_yaw = Rotation.Y;
		// Source order is a pitch already authored on the Pitch node, then DefaultPitchDegrees,
		// then 0. Values under 0.001 rad count as unset. This initial pitch is not clamped.
		if (_pitchPivot != null && Mathf.Abs(_pitchPivot.Rotation.X) > 0.001f)
			_pitch = _pitchPivot.Rotation.X;
		else if (Mathf.Abs(DefaultPitchDegrees) > 0.001f)
			_pitch = Mathf.DegToRad(DefaultPitchDegrees);
		_targetYaw = _yaw;
		_targetPitch = _pitch;

		// Place the rig at the target right away
		if (_target != null)
		{
			var basePivot0 = BasePivot();
			var desired0 = ComputeDesiredOffset();
			// Placing the rig directly, with no lag, stops the first frames from gliding in from
			// the scene origin.
			_currentOffset = ResolveLateralOffset(basePivot0, desired0);
			GlobalPosition = basePivot0 + _currentOffset;
		}

		if (CaptureMouseOnReady) Input.MouseMode = Input.MouseModeEnum.Captured;

		ApplySettings();
		GameSettings.OnSettingsChanged += ApplySettings;
	}

	public override void _ExitTree() => GameSettings.OnSettingsChanged -= ApplySettings;

	private void ApplySettings()
	{
		// This overwrites the exported value with a fixed base times the user multiplier. A
		// multiplier of 1.5 gives 0.0048 rad per pixel.
		MouseSensitivity = 0.0032f * GameSettings.MouseSensitivity;
		RotationLag = GameSettings.MouseSmoothing;
		if (_camera != null)
		{
			// A settings FOV of 0 or less keeps the camera's own FOV as the base.
			_baseFov = GameSettings.Fov > 0f ? GameSettings.Fov : _camera.Fov;
			_camera.Fov = _baseFov;
		}
	}

	/// <summary>
	/// Recoil: adds pitch and yaw (degrees) to the look angles, keeping pitch inside the
	/// pitch clamp so a kick near the top limit cannot push past it. The current pitch
	/// takes part of the kick at once.
	/// </summary>
	public void Kick(float pitchDegrees, float yawDegrees)
	{
		var pitch = Mathf.DegToRad(pitchDegrees);
		var yaw = Mathf.DegToRad(yawDegrees);
		var minPitch = Mathf.DegToRad(MinPitchDegrees);
		var maxPitch = Mathf.DegToRad(MaxPitchDegrees);
		_targetPitch = Mathf.Clamp(_targetPitch + pitch, minPitch, maxPitch);
		// The view takes 60% of the kick this frame and UpdateRotation eases in the rest. Both
		// values share one clamp, so a kick at the limit is dropped rather than stored.
		_pitch = Mathf.Clamp(_pitch + pitch * 0.6f, minPitch, maxPitch);
		_targetYaw = Mathf.Wrap(_targetYaw + yaw, -Mathf.Pi, Mathf.Pi);
	}

	// ===== Crouch & Aim blends =====
	private void UpdateCrouch(float dt)
	{
		// Only a PlayerController target drives crouch and aim. Any other target leaves both
		// blends easing to 0.
		var crouching = _target is PlayerController p && p.IsCrouching;

		if (CrouchLag <= 0f) _crouchBlend = crouching ? 1f : 0f;
		else _crouchBlend = Mathf.Lerp(_crouchBlend, crouching ? 1f : 0f, SmoothingWeight(CrouchLag, dt));
	}

	private void UpdateAim(float dt)
	{
		var aiming = _target is PlayerController p && p.IsAiming;

		if (AimLag <= 0f) _aimBlend = aiming ? 1f : 0f;
		else _aimBlend = Mathf.Lerp(_aimBlend, aiming ? 1f : 0f, SmoothingWeight(AimLag, dt));

		if (_camera != null)
		{
			// FOV is rebuilt from _baseFov every frame, so Camera.Fov set from outside is
			// overwritten. Full aim gives 75 - 14 = 61.
			_camera.Fov = _baseFov - AimFovReduction * _aimBlend;
		}
	}

	// ===== Rig construction =====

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

		_camera = _arm.GetNodeOrNull<Camera3D>("Camera3D");
		if (_camera == null)
		{
			_camera = new Camera3D { Name = "Camera3D", Current = true };
			_arm.AddChild(_camera);
		}
		_camera.Far = FarPlane;
	}

	// ===== Input =====

	public override void _UnhandledInput(InputEvent @event)
	{
		if (!InputEnabled) return;
		// Motion turns the view only while captured, so moving a visible cursor does not orbit.
		if (@event is InputEventMouseMotion motion && Input.MouseMode == Input.MouseModeEnum.Captured)
			Orbit(-motion.Relative.X * MouseSensitivity, -motion.Relative.Y * MouseSensitivity);
		else if (@event.IsActionPressed("camera_zoom_in")) SetZoom(_targetDistance - ZoomStep);
		else if (@event.IsActionPressed("camera_zoom_out")) SetZoom(_targetDistance + ZoomStep);
		else if (@event.IsActionPressed("toggle_mouse_capture"))
			Input.MouseMode = Input.MouseMode == Input.MouseModeEnum.Captured
				? Input.MouseModeEnum.Visible : Input.MouseModeEnum.Captured;
		else if (@event is InputEventMouseButton mb && mb.Pressed
			&& Input.MouseMode == Input.MouseModeEnum.Visible)
			Input.MouseMode = Input.MouseModeEnum.Captured;
	}

	// ===== Per-frame =====

	public override void _Process(double delta)
	{
		var dt = (float)delta;

		if (InputEnabled)
		{
			var stick = Input.GetVector("look_left", "look_right", "look_up", "look_down");
			// This dead zone is a stick length of 0.01.
			if (stick.LengthSquared() > 0.0001f)
			{
				// The stick is a rate, scaled by dt: full deflection turns 3.2 rad/s. Mouse
				// Relative is already a per-event distance and is not scaled.
				var s = StickSensitivity * dt;
				Orbit(-stick.X * s, -stick.Y * s);
			}
			if (Input.IsActionJustPressed("toggle_camera_shoulder")) ToggleShoulder();
		}

		// Rotation must run before FollowTarget because ComputeDesiredOffset reads _yaw. Aim and
		// crouch must run before follow and zoom because those read the blends.
		UpdateRotation(dt);
		UpdateAim(dt);
		UpdateCrouch(dt);
		FollowTarget(dt);
		ApplyZoom(dt);
	}

	private void Orbit(float yawDelta, float pitchDelta)
	{
		_targetYaw = Mathf.Wrap(_targetYaw + yawDelta, -Mathf.Pi, Mathf.Pi);
		_targetPitch = Mathf.Clamp(_targetPitch + (InvertY ? -pitchDelta : pitchDelta),
			Mathf.DegToRad(MinPitchDegrees), Mathf.DegToRad(MaxPitchDegrees));
		if (RotationLag <= 0.0001f) { _yaw = _targetYaw; _pitch = _targetPitch; }
	}

	private void UpdateRotation(float dt)
	{
		if (RotationLag <= 0.0001f) { _yaw = _targetYaw; _pitch = _targetPitch; }
		else
		{
			var a = SmoothingWeight(RotationLag, dt);
			// Wrapping the difference makes yaw turn the short way across ±π. From 3.1 to -3.1 the
			// raw gap is -6.2, and it wraps to about +0.08.
			var wrapped = Mathf.Wrap(_targetYaw - _yaw, -Mathf.Pi, Mathf.Pi);
			// Snap exactly once within 0.00001 rad
			if (Mathf.Abs(wrapped) < 0.00001f)
				_yaw = _targetYaw;
			else
				_yaw = Mathf.Wrap(_yaw + wrapped * a, -Mathf.Pi, Mathf.Pi);
			if (Mathf.Abs(_targetPitch - _pitch) < 0.00001f)
				_pitch = _targetPitch;
			else
				_pitch = Mathf.Lerp(_pitch, _targetPitch, a);
		}
		ApplyRotation();
	}

	/// <summary>
	/// Snaps the camera so it faces the given direction instantly.
	/// </summary>
	public void LookAtDirection(Vector3 dir)
	{
		// Normalize direction and compute angles
		var d = dir.Normalized();
		
		// Pitch: asin(d.y) gives angle from horizontal plane
		_pitch = _targetPitch = Mathf.Clamp(
			Mathf.Asin(d.Y),
			Mathf.DegToRad(MinPitchDegrees),
			Mathf.DegToRad(MaxPitchDegrees)
		);
		
		// Yaw: atan2(-d.x, -d.z) converts world direction to yaw angle
		_yaw = _targetYaw = Mathf.Atan2(-d.X, -d.Z);
		
		ApplyRotation();
	}

	/// <summary>
	/// Sets yaw and pitch directly (in radians), snapping to the target.
	/// </summary>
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

	// ===== Follow & pivot =====

	private Vector3 BasePivot()
	{
		if (_target == null) return GlobalPosition;
		// Crouch height blends between the two heights. Blend 0.5 gives 1.56.
		var height = Mathf.Lerp(HeightOffset, CrouchHeightOffset, _crouchBlend);
		return TargetPosition() + new Vector3(0f, height, 0f);
	}

	private Vector3 TargetPosition()
	{
		// If the target is interpolated between physics ticks, take its interpolated
		// transform instead of its raw physics position.
		return _target.IsPhysicsInterpolatedAndEnabled()
			? _target.GetGlobalTransformInterpolated().Origin
			: _target.GlobalPosition;
	}

	private Vector3 ComputeDesiredOffset()
	{
		// These are the rig's local -Z and +X after turning by _yaw, so both offsets follow the
		// camera heading.
		var back = new Vector3(-Mathf.Sin(_yaw), 0f, -Mathf.Cos(_yaw));
		var right = new Vector3(Mathf.Cos(_yaw), 0f, -Mathf.Sin(_yaw));
		return right * ShoulderOffset + back * ForwardOffset;
	}

	private Vector3 ResolveLateralOffset(Vector3 basePivot, Vector3 desiredOffset)
	{
		// Being in the tree is needed for GetWorld3D. A zero offset needs no check.
		if (!ShoulderObstructionCheck || desiredOffset.LengthSquared() < 0.0001f || !IsInsideTree())
			return desiredOffset;

		// The offset moves the whole rig, so the spring arm can't see walls beside the pivot; check with a ray
		var space = GetWorld3D()?.DirectSpaceState;
		if (space == null)
			return desiredOffset;

		var exclude = new Godot.Collections.Array<Rid>();
		// The ray starts inside the player, so the target's own body is excluded.
		if (_target is CollisionObject3D collider)
			exclude.Add(collider.GetRid());

		var amount = desiredOffset.Length();
		// amount is at least 0.01 here, because of the LengthSquared check above, so this division
		// cannot divide by zero.
		var direction = desiredOffset / amount;
		// Ray from the pivot toward the offset, extended by the margin
		var query = PhysicsRayQueryParameters3D.Create(
			basePivot,
			basePivot + direction * (amount + ArmMargin),
			CollisionMask,
			exclude);
		var hit = space.IntersectRay(query);
		if (hit.Count > 0)
		{
			var hitPoint = hit["position"].AsVector3();
			var hitDistance = basePivot.DistanceTo(hitPoint);
			// The camera stops a margin short of the hit and never goes past the pivot. A wall 0.5
			// away with margin 0.25 leaves an offset of 0.25.
			var allowed = Mathf.Max(0f, hitDistance - ArmMargin);
			return direction * allowed;
		}

		return desiredOffset;
	}

	private Vector3 PivotTarget()
	{
		if (_target == null) return GlobalPosition;
		var basePivot = BasePivot();
		var desiredOffset = ComputeDesiredOffset();
		return basePivot + ResolveLateralOffset(basePivot, desiredOffset);
	}

	private void FollowTarget(float dt)
	{
		if (_target == null) return;

		var basePivot = BasePivot();
		var desiredOffset = ComputeDesiredOffset();
		var effectiveOffset = ResolveLateralOffset(basePivot, desiredOffset);
		// The lateral offset eases on its own lag, so a shoulder swap or a wall pull-in blends
		// smoothly while position follow keeps FollowLag.
		_currentOffset = SideOffsetLag <= 0f
			? effectiveOffset
			: _currentOffset.Lerp(effectiveOffset, SmoothingWeight(SideOffsetLag, dt));

		var desired = basePivot + _currentOffset;

		GlobalPosition = FollowLag <= 0f ? desired : GlobalPosition.Lerp(desired, SmoothingWeight(FollowLag, dt));
	}

	/// <summary>
	/// Flip the shoulder side.
	/// </summary>
	public void ToggleShoulder()
	{
		// PivotOffset.X flips with this. The swap is eased by SideOffsetLag in FollowTarget.
		ShoulderOffset = -ShoulderOffset;
	}

	/// <summary>
	/// Ray from the camera through the crosshair. Returns the world point where
	/// the crosshair aims: the collider under the ray, or the ray end at max distance.
	/// Excludes the follow target so the player can't shoot himself.
	/// </summary>
	public Vector3 GetAimPoint(float maxDistance = 500f, uint? mask = null)
		=> GetAimHit(maxDistance, mask).Point;

	public readonly record struct AimHit(
		bool HasHit,
		Vector3 Point,
		Vector3 Normal,
		GodotObject Collider,
		Rid Rid);

	/// <summary>
	/// Same forward ray used for shooting: first physics hit (camera origin), or ray end if nothing hit.
	/// </summary>
	public AimHit GetAimHit(float maxDistance = 500f, uint? mask = null)
	{
        if (_camera == null || !IsInsideTree())
        {
            var p = GlobalPosition;
            var fallbackEnd = p - Transform.Basis.Z * maxDistance;
            return new AimHit(false, fallbackEnd, Vector3.Up, null, default);
        }

        var from = _camera.GlobalPosition;
		// Shoot along the camera's forward axis
		var dir = -_camera.GlobalTransform.Basis.Z;
        var to = from + dir * maxDistance;
		var space = GetWorld3D()?.DirectSpaceState;
		if (space == null)
			return new AimHit(false, to, Vector3.Up, null, default);
        var exclude = new Godot.Collections.Array<Rid>();
        if (_target is CollisionObject3D collider)
            exclude.Add(collider.GetRid());

        // A null mask falls back to the camera's CollisionMask.
        var query = PhysicsRayQueryParameters3D.Create(from, to, mask ?? CollisionMask, exclude);
        var hit = space.IntersectRay(query);

        if (hit.Count > 0)
        {
            var pos = hit["position"].AsVector3();
            var normal = hit["normal"].AsVector3();
            // Missing keys give a null collider and a default Rid instead of throwing.
            GodotObject col = hit.TryGetValue("collider", out var c) ? c.AsGodotObject() : null;
            Rid rid = hit.TryGetValue("rid", out var r) ? r.AsRid() : default;
            return new AimHit(true, pos, normal, col, rid);
        }

        // On a miss, Point is the ray end, Normal is Up and HasHit is false.
        return new AimHit(false, to, Vector3.Up, null, default);
    }

	private void ApplyRotation()
	{
		Rotation = new Vector3(0f, _yaw, 0f);
		if (_pitchPivot != null) _pitchPivot.Rotation = new Vector3(_pitch, 0f, 0f);
	}

	// ===== Zoom =====

	public void SetDistance(float distance)
	{
		// Keep the clamp range containing the value
		MinDistance = Mathf.Min(MinDistance, distance);
		_targetDistance = distance;
		if (_arm != null) _arm.SpringLength = distance;
	}

	private void SetZoom(float distance) => _targetDistance = Mathf.Clamp(distance, MinDistance, MaxDistance);

	private void ApplyZoom(float dt)
	{
		if (_arm == null) return;
		// Aiming can only pull the arm in, never push it out past a closer zoom. With distance
		// 3.8, AimDistance 1.35 and blend 0.5, the goal is 2.575.
		var goal = Mathf.Lerp(_targetDistance, Mathf.Min(_targetDistance, AimDistance), _aimBlend);
		_arm.SpringLength = ZoomLag <= 0f
			? goal
			: Mathf.Lerp(_arm.SpringLength, goal, SmoothingWeight(ZoomLag, dt));
	}

	/// <summary>
	/// Exponential smoothing that does not depend on frame rate: lag is a time constant in seconds,
	/// after which about 63% of the gap is closed. Lag 0.08 at 60 fps gives 1 - e^(-0.0167/0.08) ≈
	/// 0.19 per frame. The Max keeps a zero lag from dividing by zero.
	/// </summary>
	private static float SmoothingWeight(float lag, float dt) => 1f - Mathf.Exp(-dt / Mathf.Max(lag, 0.0001f));
}
