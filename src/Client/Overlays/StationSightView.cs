using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Client.Overlays;

/// <summary>
/// The station gun's own sight: a day sight and a thermal sight (white hot or black hot),
/// seen through a camera parented to the gun and aimed with the mouse.
/// </summary>
/// <remarks>
/// The camera is a child of <see cref="StationGun.Gun"/> and is posed each frame from
/// <see cref="StationGun.SightView"/>. Mouse motion slews <see cref="LineOfSight"/>, which is
/// handed to the station as its demand, and a laser range along the camera's forward axis
/// sets the convergence of <see cref="DemandPoint"/>.
/// </remarks>
public partial class StationSightView : ColorRect
{
	private static readonly StringName ActionSensor = "vehicle_flir";
	private static readonly StringName ActionNarrow = "aim";
	private ShaderMaterial _tv, _thermalPass;
	private ThermalScene _thermal;
	private StationSymbology _symbology;
	private StationGun _station;
	private ThirdPersonCamera _rig;
	private Camera3D _camera, _previous;
	private int _fov;
	private Sensor _sensor;
	private float _refresh;
	private Vector3 _los = Vector3.Forward;
	/// <summary>
	/// The field index <see cref="Narrowed"/> steps to: the thermal NFOV or the day NFOV.
	/// </summary>
	private int NarrowIndex => Thermal ? 1 : 2;
	private float _rangeTimer;

	public static StationSightView? Active { get; private set; }

	public PlayerController? Body { get; set; }
	public bool IsOpen => _station != null;
	public StationGun? Station => _station;
	public Camera3D? Camera => _camera;
	/// <summary>The sight's line of sight, a world direction slewed by the mouse.</summary>
	public Vector3 LineOfSight => _los;
	/// <summary>
	/// The point the sight demands: the muzzle plus the line of sight at the measured range,
	/// or at <see cref="DefaultConvergence"/> without one, never nearer than 25 m.
	/// </summary>
	public Vector3 DemandPoint { get; private set; }

	public enum Sensor { Day, ThermalWhiteHot, ThermalBlackHot }
	/// <summary>What the sight is showing.</summary>
	public Sensor CurrentSensor => _sensor;
	public bool Thermal => _sensor != Sensor.Day;

	public static readonly float[] DayFovs = { 45f, 15f, 4.5f, 1.5f };
	private static readonly string[] DayNames = { "WFOV", "MFOV", "NFOV", "VNFOV" };
	public static readonly float[] ThermalFovs = { 20f, 6f, 3f };
	private static readonly string[] ThermalNames = { "WFOV", "NFOV", "NFOV E2" };
	private float[] Fovs => Thermal ? ThermalFovs : DayFovs;
	/// <summary>
	/// True while the driver holds <c>aim</c> on a controlled seat and the chosen field is
	/// wider than <see cref="NarrowIndex"/>.
	/// </summary>
	private bool Narrowed =>
		Body is { InputEnabled: true } && Input.IsActionPressed(ActionNarrow)
		&& _fov < NarrowIndex;
	/// <summary>
	/// The field shown: the remembered step, or the narrow field while
	/// <see cref="Narrowed"/>. Releasing restores the remembered step.
	/// </summary>
	private int ShownIndex => Narrowed ? NarrowIndex : _fov;
	/// <summary>The current field's horizontal field of view, degrees.</summary>
	public float FovDegrees => Fovs[ShownIndex];
	/// <summary>The next narrower field's, degrees — 0 at the narrowest.</summary>
	public float NextFovDegrees => ShownIndex + 1 < Fovs.Length ? Fovs[ShownIndex + 1] : 0f;
	public string FovName => (Thermal ? ThermalNames : DayNames)[ShownIndex];
	/// <summary>The last laser range along the sight, or -1 without a hit.</summary>
	public float Range { get; private set; } = -1f;

	public override void _Ready()
	{
		this.Fill();
		MouseFilter = MouseFilterEnum.Ignore;
		Color = Colors.White; // the overlay texture's own tint; a grey canvas dims the sight's renders
		_tv = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/Ui/StationTv.gdshader") };
		_thermalPass = new ShaderMaterial
		{ Shader = GD.Load<Shader>("res://Assets/Shaders/Ui/Flir.gdshader") };
		Material = _tv;
		Visible = false;
		// Runs after nodes at the default priority of 0 within the same frame.
		ProcessPriority = 200;
		_thermal = new ThermalScene(this);
		_symbology = new StationSymbology { View = this };
		AddChild(_symbology); // drawn over the sight picture
	}

	public override void _ExitTree() => Close();

	public override void _Process(double delta)
	{
		if (_station == null)
		{
			// A mounted gun of any other type yields null, and the sight stays closed.
			var flownGun = Body is { IsDead: false, MountedGun: { } mg } ? mg as StationGun : null;
			var rig = flownGun != null ? FindRig() : null;
			if (rig is { IsFirstPerson: true }) Open(flownGun!, rig);
			return;
		}
		var body = Body;
		// Every condition the sight depends on is checked each frame; any failure closes it.
		if (body is null || body.IsDead || body.MountedGun != _station || !GodotObject.IsInstanceValid(_station.Vehicle)
			|| _camera is null || !GodotObject.IsInstanceValid(_camera) || _rig is null
			|| !GodotObject.IsInstanceValid(_rig)
			|| !_rig.IsFirstPerson) { Close(); return; }

		// The sensor switch cycles day, white hot and black hot, on a controlled seat only.
		if (body.InputEnabled && Input.IsActionJustPressed(ActionSensor)) SwitchSensor();

		_station.Demand = _los;
		_station.Draw(); // the sight drives the gun's tick while it is open

		// The demand point converges at the measured range, or the default without one.
		var conv = Mathf.Max(Range >= 0f ? Range : DefaultConvergence, 25f);
		DemandPoint = _station.Muzzle.GlobalPosition + _los * conv;

		_camera.Fov = FovDegrees;
		_camera.GlobalTransform = _station.SightView(conv);

		// The picture's gain rises a little with each narrower field.
		var gain = 1f + ShownIndex * 0.15f;
		var tvPass = Thermal ? _thermalPass : _tv;
		tvPass.SetShaderParameter("time_s", Time.GetTicksMsec() / 1000f);
		// The narrowest day field, index 3, gives a gain of 1.45.
		tvPass.SetShaderParameter("gain", gain);
		if (Thermal)
		{
			_thermalPass.SetShaderParameter("black_hot", _sensor == Sensor.ThermalBlackHot);
			_refresh -= (float)delta;
			// The thermal scene is rebuilt every 0.4 s, while exhausts move every frame.
			if (_refresh <= 0f) { _refresh = 0.4f; _thermal.Refresh(_camera.GlobalPosition); }
			_thermal.MoveExhausts();
		}

		_rangeTimer -= (float)delta;
		if (_rangeTimer <= 0f)
		{
			// About 6.7 measurements a second. Range holds its last value in between.
			_rangeTimer = 0.15f;
			Range = LaserRange.Measure(_camera.GetWorld3D()?.DirectSpaceState, _camera.GlobalPosition,
				-_camera.GlobalBasis.Z, _station.Vehicle.GetRid(), out _);
		}

		_symbology.QueueRedraw();
	}

	public override void _Input(InputEvent @event)
	{
		if (_station is null || Body is not { InputEnabled: true }) return;
		if (@event is InputEventMouseMotion motion && Input.MouseMode == Input.MouseModeEnum.Captured)
		{
			// The slew gain scales with the mouse sensitivity, the field of view and the
			// speed of the hand.
			var gain = 0.0032f * GameSettings.MouseSensitivity * (FovDegrees / 70f)
				* HandGain((float)motion.Velocity.Length());
			// At sensitivity 1, a 45° field and a hand gain of 1, each pixel turns 0.0032 × 45 /
			// 70 ≈ 0.00206 rad, so 100 px is about 11.8°. The negations turn right when the mouse
			// moves right and down when it moves down.
			_los = Slew(_los, (float)(-motion.Relative.X * gain), (float)(-motion.Relative.Y * gain));
			GetViewport().SetInputAsHandled();
		}
		else if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown } w)
		{
			// _fov indexes the fields widest-first: wheel up walks to a higher
			// index, which is narrower.
			_fov = Mathf.Clamp(_fov + (w.ButtonIndex == MouseButton.WheelUp ? 1 : -1), 0, Fovs.Length - 1);
			GetViewport().SetInputAsHandled();
		}
	}

	/// <summary>
	/// The hand-speed gain: a smooth ease from 0.33 at rest to 1 at 600 px/s, then a linear
	/// rise to 1.6 at 1200 px/s and above.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public static float HandGain(float pixelsPerSecond)
	{
		// At 300 px/s, t = 0.5 and the gain is 0.665. At 900 px/s, t = 1.5 and the gain is 1.3.
		float t = Mathf.Clamp(pixelsPerSecond / 600f, 0f, 2f);
		return t > 1f
			? Mathf.Lerp(1f, 1.6f, t - 1f)
			: Mathf.Lerp(0.33f, 1f, Mathf.SmoothStep(0f, 1f, t));
	}

	/// <summary>
	/// Turns `los` by `yaw` radians of azimuth and `pitch` radians of elevation and returns
	/// the new direction. Elevation clamps to ±89.5°, short of the vertical.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public static Vector3 Slew(Vector3 los, float yaw, float pitch)
	{
		// Azimuth and elevation of los, stepped, and turned back into a direction.
		var az = (float)(Mathf.Atan2(-los.X, -los.Z) + yaw);
		// Asin needs its argument within [-1, 1], and float drift in a unit vector can push Y just
		// past 1. The ±89.5° clamp keeps cos(el) above zero, so X and Z never both vanish and the
		// next slew can still recover the azimuth with Atan2.
		var el = (float)Mathf.Clamp(
			Mathf.Asin(Mathf.Clamp(los.Y, -1.0, 1.0)) + pitch,
			Mathf.DegToRad(-89.5f), Mathf.DegToRad(89.5f));
		// Since sin² + cos² = 1, the result is unit length without normalising.
		return new Vector3(-Mathf.Sin(az) * Mathf.Cos(el), Mathf.Sin(el), -Mathf.Cos(az) * Mathf.Cos(el));
	}

	/// <summary>
	/// Cycles the sensor from day to white hot to black hot and back to day. The field of
	/// view carries over by nearest match on log ratio, so a press keeps the framing close.
	/// </summary>
	private void SwitchSensor()
	{
		// Read the old field before the sensor changes, because Fovs switches arrays with Thermal
		// and _fov may not index the new one.
		var old = Fovs[_fov];
		_sensor = _sensor switch
		{
			Sensor.Day => Sensor.ThermalWhiteHot,
			Sensor.ThermalWhiteHot => Sensor.ThermalBlackHot,
			_ => Sensor.Day,
		};
		_fov = NearestField(Fovs, old);
		Material = Thermal ? _thermalPass : _tv;
		_camera.Environment = Thermal ? _thermal.Environment : null;
		// Leaving thermal drops the thermal scene's contents.
		if (!Thermal) _thermal.Clear();
		_refresh = 0f; // refresh the thermal scene on the next frame
	}

	/// <summary>
	/// The index of the field nearest to <paramref name="degrees"/> by log ratio.
	/// </summary>
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public static int NearestField(float[] fovs, float degrees)
	{
		// Log ratio treats twice as wide and half as wide as equally far. Day NFOV 4.5° maps to
		// thermal 6° (|ln 1.33| = 0.29 against |ln 0.67| = 0.41). Ties keep the wider, lower
		// index. Degrees must be positive.
		int best = 0;
		for (int i = 1; i < fovs.Length; i++)
			if (Mathf.Abs(Mathf.Log(fovs[i] / degrees)) < Mathf.Abs(Mathf.Log(fovs[best] / degrees)))
				best = i;
		return best;
	}

	private void Open(StationGun station, ThirdPersonCamera rig)
	{
		_station = station;
		_rig = rig;
		// Captured before MakeCurrent below, or the sight's own camera would be remembered.
		_previous = GetViewport().GetCamera3D();
		// The sight starts looking down the bore.
		station.Bore(out _, out var bore);
		_los = bore.Normalized();
		_camera = new Camera3D
		{
			Name = "StationCamera",
			KeepAspect = Camera3D.KeepAspectEnum.Width,
			Fov = FovDegrees,
			Near = 0.1f,
			Far = _rig.Camera?.Far ?? 32000f,
			CullMask = 786431u,
			Environment = Thermal ? _thermal.Environment : null,
		};
		// Parented under the gun so the camera follows the turret and the vehicle.
		station.Gun.AddChild(_camera);
		// Posed before it becomes current, so the first frame is not drawn from the default
		// transform.
		_camera.GlobalTransform = station.SightView(DefaultConvergence);
		_camera.MakeCurrent();
		// The gun has a demand before the first _Process runs.
		station.Demand = _los;
		Material = Thermal ? _thermalPass : _tv;
		Visible = true;
		Active = this;
		// Zeroed timers fire the thermal refresh and the laser on the first frame. A range left
		// from an earlier opening is discarded.
		_refresh = 0f;
		_rangeTimer = 0f;
		Range = -1f;
	}

	/// <summary>The convergence range used without a laser range, metres.</summary>
	private const float DefaultConvergence = 300f;

	private void Close()
	{
		// Every step is guarded, so Close can run from _ExitTree when already closed.
		if (_station != null) _station.Demand = null;
		if (_camera != null && GodotObject.IsInstanceValid(_camera)) _camera.QueueFree();
		// Hand the view back to the camera that was current when the sight opened.
		if (_previous != null && GodotObject.IsInstanceValid(_previous) && _previous.IsInsideTree())
			_previous.MakeCurrent();
		// A living driver's rig looks where the sight was looking.
		if (_station != null && _rig != null && GodotObject.IsInstanceValid(_rig) && _rig.IsInsideTree()
			&& Body is { IsDead: false })
			_rig.LookAtDirection(_los);
		_thermal?.Clear();
		// Fields are cleared only after the steps above have used them. A null _station is what
		// marks the sight closed.
		_station = null;
		_rig = null;
		_camera = null;
		_previous = null;
		Visible = false;
		// Clears Active only if another sight has not taken it since.
		if (Active == this) Active = null;
	}

	private ThirdPersonCamera? FindRig()
	{
		// Walks up from the current camera to the nearest ThirdPersonCamera ancestor. Null without
		// a viewport or a rig.
		for (Node? node = GetViewport()?.GetCamera3D(); node != null; node = node.GetParent())
			if (node is ThirdPersonCamera rig) return rig;
		return null;
	}
}
