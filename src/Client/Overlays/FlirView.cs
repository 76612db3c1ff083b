using System;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Vehicles;
using Vehicle = Zalteno.Core.Vehicles.Vehicle;

namespace Zalteno.Core.Client.Overlays;

/// <summary>
/// Thermal view from the helicopter's chin FLIR — an aircrew system rather than a
/// weapon: the pilot flies with it as the landing light, the door gunner searches with
/// it. Toggled by <c>vehicle_flir</c>.
///
/// <para>Three layers, all in this package:</para>
/// <list type="bullet">
///   <item><c>flir.gdshader</c> maps the image to the greens and whites of a 1980
///   monochrome display — exposure, noise, scanlines.</item>
///   <item><see cref="ThermalScene"/> makes a scene that is monochrome on its own terms
///   worth looking at: exhausts burn white, and the ground can be refreshed around the
///   aircraft while it looks.</item>
///   <item><see cref="FlirSymbology"/> is the display itself: crosshair, boresight box,
///   ranges, and the measured distance to the thing under the crosshair.</item>
/// </list>
///
/// <para>No game logic is reimplemented: look direction comes from
/// <see cref="Helicopter.FlirTurret.AimAlong"/>, range from a laser-range probe.</para>
/// </summary>
public partial class FlirView : ColorRect
{
    private static readonly StringName ActionToggle = "vehicle_flir";

    /// <summary>
    /// Ordered from widest to narrowest, in step with FovNames; a higher index means more zoom.
    /// </summary>
    private static readonly float[] Fovs = { 40f, 16f, 6f, 2.4f, 1.0f };
    private static readonly string[] FovNames = { "WFOV", "MFOV", "NFOV", "NFOV x2", "NFOV x4" };

    public static FlirView Active { get; private set; }

    public Actor.Player.PlayerController Body { get; set; }
    public bool IsOpen => _heli != null;

    public float Range { get; private set; } = -1f;
    public Vector3 Target { get; private set; }

    public float FovDegrees => Fovs[_fov];
    /// <summary>
    /// Zero at the narrowest step, where there is no next field of view.
    /// </summary>
    public float NextFovDegrees => _fov + 1 < Fovs.Length ? Fovs[_fov + 1] : 0f;
    public string FovName => FovNames[_fov];
    public bool BlackHot => _blackHot;
    public Helicopter Heli => _heli;

    private ShaderMaterial _material;
    private ThermalScene _thermal;
    private FlirSymbology _symbology;

    private Helicopter _heli;
    private Camera3D _camera;
    private Camera3D _previous;

    private Vector3 _los = Vector3.Forward;
    private int _fov;
    private bool _blackHot;
    private float _refresh;
    private float _rangeTimer;

    public override void _Ready()
    {
        UiKit.Fill(this);
        MouseFilter = MouseFilterEnum.Ignore;
        Color = Colors.White;

        _material = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/Ui/Flir.gdshader") };
        Material = _material;
        Visible = false;
        ProcessPriority = 200;

        _thermal = new ThermalScene(this);
        _symbology = new FlirSymbology { View = this };
        AddChild(_symbology);
    }

    /// <summary>
    /// Leaving the tree still frees the camera and clears the helicopter's flag.
    /// </summary>
    public override void _ExitTree() => Close();

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        bool live = Body is { InputEnabled: true, IsDead: false };

        if (_heli == null)
        {
            if (live && Input.IsActionJustPressed(ActionToggle)
                && Body?.CurrentSeat is { Vehicle: Helicopter heli } seat && heli.CanUseFlir(seat))
                Open(heli);
            return;
        }

        // Closes when the seat leaves this helicopter, the seat loses FLIR use, the helicopter is
        // freed or the body dies, even with input disabled; the toggle closes only while live.
        if (Body?.CurrentSeat is not { } currentSeat || currentSeat.Vehicle != _heli
            || !GodotObject.IsInstanceValid(_heli) || !_heli.CanUseFlir(currentSeat) || Body.IsDead
            || (live && Input.IsActionJustPressed(ActionToggle)))
        {
            Close();
            return;
        }

        // The turret returns the line of sight each frame, and its result replaces the stored one.
        _los = _heli.Flir.AimAlong(_los, dt, true);

        _camera.Fov = Fovs[_fov];
        _material.SetShaderParameter("black_hot", _blackHot);
        _material.SetShaderParameter("time_s", Time.GetTicksMsec() / 1000f);
        // Gain rises 0.12 per zoom step, from 1.0 at WFOV to 1.48 at NFOV x4.
        _material.SetShaderParameter("gain", 1f + _fov * 0.12f);

        _refresh -= dt;
        if (_refresh <= 0f)
        {
            _refresh = 0.4f;
            _thermal.Refresh(_camera.GlobalPosition);
        }
        _thermal.MoveExhausts();

        _rangeTimer -= dt;
        if (_rangeTimer <= 0f)
        {
            _rangeTimer = 0.15f;
            MeasureRange();
        }

        _symbology.QueueRedraw();
    }

    /// <summary>
    /// Mouse steers while the view is up. The wheel steps through the fields of view,
    /// a left click swaps white-hot and black-hot.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        if (_heli == null || Body is not { InputEnabled: true })
            return;

        if (@event is InputEventMouseMotion motion && Input.MouseMode == Input.MouseModeEnum.Captured)
        {
            // Sensitivity scales with the field of view, so narrow zooms steer finer: the factor
            // is 40/60 ≈ 0.67 at WFOV and 1/60 ≈ 0.017 at NFOV x4.
            float scale = 0.0032f * GameSettings.MouseSensitivity * (Fovs[_fov] / 60f);
            // Yaw is zero along -Z, matching the default forward line of sight.
            float yaw = (float)(Mathf.Atan2(-_los.X, -_los.Z) - motion.Relative.X * scale);
            // Pitch stays within ±89.5° so the line of sight never points straight up or down,
            // where X and Z would both be zero and the yaw would be lost.
            float pitch = (float)Mathf.Clamp(
                Mathf.Asin(Mathf.Clamp(_los.Y, -1.0, 1.0)) - motion.Relative.Y * scale,
                Mathf.DegToRad(-89.5f), Mathf.DegToRad(89.5f));

            // Sin² + cos² keeps the rebuilt line of sight at unit length.
            _los = new Vector3(
                -Mathf.Sin(yaw) * Mathf.Cos(pitch),
                Mathf.Sin(pitch),
                -Mathf.Cos(yaw) * Mathf.Cos(pitch));

            GetViewport().SetInputAsHandled();
            return;
        }

        if (@event is InputEventMouseButton { Pressed: true } button)
        {
            switch (button.ButtonIndex)
            {
                case MouseButton.WheelUp:
                    _fov = Mathf.Min(_fov + 1, Fovs.Length - 1);
                    break;

                case MouseButton.WheelDown:
                    _fov = Mathf.Max(_fov - 1, 0);
                    break;

                case MouseButton.Left:
                    _blackHot = !_blackHot;
                    break;

                // Other buttons are left unhandled and pass on.
                default:
                    return;
            }
            GetViewport().SetInputAsHandled();
        }
    }

    // ---- open / close ----------------------------------------------------------------

    private void Open(Helicopter heli)
    {
        var turret = heli.Flir;
        if (turret == null)
            return;

        _heli = heli;
        // Kept so Close can hand the view back to this camera.
        _previous = GetViewport().GetCamera3D();

        _camera = new Camera3D
        {
            Name = "FlirCamera",
            Fov = Fovs[_fov],
            Near = 0.2f,
            Far = 32000f,
            Environment = _thermal.Environment
        };
        turret.Pivot.AddChild(_camera);
        _camera.MakeCurrent();

        // Starting from the turret's own line of sight keeps the view from jumping on open.
        _los = turret.LineOfSight;
        heli.FlirViewedLocally = true;

        Visible = true;
        Active = this;
        // Zeroed timers make the first open frame refresh the thermal scene and measure range at
        // once.
        _refresh = 0f;
        _rangeTimer = 0f;
        // -1 marks that no range has been measured since opening.
        Range = -1f;
    }

    private void Close()
    {
        if (_heli != null && GodotObject.IsInstanceValid(_heli))
            _heli.FlirViewedLocally = false;

        if (_camera != null && GodotObject.IsInstanceValid(_camera))
        {
            _camera.QueueFree();
            if (_previous != null && GodotObject.IsInstanceValid(_previous))
                _previous.MakeCurrent();
        }

        _thermal.Clear();
        _heli = null;
        _camera = null;
        _previous = null;
        Visible = false;

        if (Active == this)
            Active = null;
    }

    private void MeasureRange()
    {
        Range = LaserRange.Measure(_camera.GetWorld3D()?.DirectSpaceState, _camera.GlobalPosition, _los,
            _heli.GetRid(), out Vector3 target);
        Target = target;
    }
}
