using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Client.Overlays;

/// <summary>
/// The helicopter's FLIR display: a camera on the FlirTurret pivot rendering through the thermal
/// postprocess. Heat is baked per renderer (a thermal material as each mesh's overlay) rather
/// than sampled per pixel.
/// </summary>
public partial class FlirView : ColorRect
{
    private static readonly StringName ActionToggle = "vehicle_flir";
    private const float BodyHeat = 1f;
    private const float ZombieHeat = 0.55f;
    private const float FireHeat = 1f;
    private const float ExhaustHeat = 0.95f;
    private static readonly float[] Fovs = { 40f, 16f, 6f, 2.4f, 1f };
    private static readonly string[] FovNames = { "WFOV", "MFOV", "NFOV", "NFOV x2", "NFOV x4" };
    private const float HeatRange = 2500f;
    public static FlirView? Active { get; private set; }

    public PlayerController? Body { get; set; }
    public bool IsOpen => _heli is not null;
    /// <summary>Line of sight of the local view, slewed by the mouse.</summary>
    private Vector3 _los = Vector3.Forward;
    /// <summary>Slant range to the point of regard, m; -1 when nothing is within measuring range.</summary>
    public float Range { get; private set; } = -1f;
    /// <summary>World point the sensor is looking at (valid when Range is positive).</summary>
    public Vector3 Target { get; private set; }
    public float FovDegrees => Fovs[_fov];
    /// <summary>
    /// Returns 0 at the narrowest step, where there is no further zoom.
    /// </summary>
    public float NextFovDegrees => _fov + 1 < Fovs.Length ? Fovs[_fov + 1] : 0f;
    public string FovName => FovNames[_fov];
    public bool BlackHot => _blackHot;
    public Helicopter? Heli => _heli;

    private ShaderMaterial? _material;
    private Environment? _environment;
    private ShaderMaterial? _bodyHeat;
    private ShaderMaterial? _zombieHeat;
    private ShaderMaterial? _fireHeat;
    private FlirSymbology? _symbology;
    /// <summary>Overlay material each heated renderer had before, restored on rebake and close.</summary>
    private readonly Dictionary<GeometryInstance3D, Material?> _heated = new();
    /// <summary>Per running vehicle copy of the body heat material with its own hot point.</summary>
    private readonly Dictionary<Vehicle, ShaderMaterial> _exhausts = new();

    private Helicopter? _heli;
    private Camera3D? _camera;
    private Camera3D? _previous;
    private int _fov;
    private bool _blackHot;
    private float _refresh;
    private float _rangeTimer;

    public override void _Ready()
    {
        this.Fill();
        MouseFilter = MouseFilterEnum.Ignore;
        Color = Colors.White;
        _material = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/Ui/Flir.gdshader") };
        Material = _material;
        Visible = false;
        // Processes after nodes with lower priority in each frame.
        ProcessPriority = 200;
        Shader heat = GD.Load<Shader>("res://Assets/Shaders/Ui/FlirHeat.gdshader");
        _bodyHeat = HeatMaterial(heat, BodyHeat);
        _zombieHeat = HeatMaterial(heat, ZombieHeat);
        _fireHeat = HeatMaterial(heat, FireHeat);
        // Dark cold sky, a mid-grey ambient, no tonemap compression and no screen-space effects.
        _environment = new Environment
        {
            BackgroundMode = Environment.BGMode.Color,
            BackgroundColor = new Color(0.02f, 0.02f, 0.02f),
            AmbientLightSource = Environment.AmbientSource.Color,
            AmbientLightColor = new Color(ZombieHeat, ZombieHeat, ZombieHeat),
            AmbientLightEnergy = 1f,
            ReflectedLightSource = Environment.ReflectionSource.Disabled,
            TonemapMode = Environment.ToneMapper.Linear,
            TonemapExposure = 1f,
            FogEnabled = false,
            VolumetricFogEnabled = false,
            GlowEnabled = false,
            SsaoEnabled = false,
            SsilEnabled = false,
            SsrEnabled = false,
            SdfgiEnabled = false
        };
        _symbology = new FlirSymbology { View = this };
        AddChild(_symbology);
    }

    private static ShaderMaterial HeatMaterial(Shader shader, float heat)
    {
        ShaderMaterial material = new() { Shader = shader };
        material.SetShaderParameter("heat", heat);
        return material;
    }

    /// <summary>
    /// Leaving the tree also closes the view, so overlays are never left baked on the world.
    /// </summary>
    public override void _ExitTree() => Close();

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        bool ready = Body is { InputEnabled: true, IsDead: false };
        if (_heli is null)
        {
            if (ready && Input.IsActionJustPressed(ActionToggle)
                      && Body?.CurrentSeat is { Vehicle: Helicopter heli } seat && heli.CanUseFlir(seat))
                Open(heli);
            return;
        }

        Vehicle.Seat? bodySeat = Body?.CurrentSeat;
        // Closes when the player leaves the seat, switches vehicles, loses FLIR access, dies, the
        // helicopter is freed, or the toggle is pressed again.
        if (bodySeat is null || bodySeat.Vehicle != _heli || !GodotObject.IsInstanceValid(_heli)
            || !_heli.CanUseFlir(bodySeat) || Body!.IsDead
            || ready && Input.IsActionJustPressed(ActionToggle))
        {
            Close();
            return;
        }

        _los = _heli.Flir!.AimAlong(_los, dt, true);
        _camera!.Fov = Fovs[_fov];
        _material!.SetShaderParameter("black_hot", _blackHot);
        _material.SetShaderParameter("time_s", (float)Time.GetTicksMsec() / 1000f);
        // Gain grows with each zoom step: 1.0 at WFOV and 1.48 at NFOV x4.
        _material.SetShaderParameter("gain", 1f + _fov * 0.12f);
        _refresh -= dt;
        // Rebaking walks whole subtrees, so it only runs every 0.4 s. MoveExhausts still runs
        // every frame so hot points follow moving vehicles.
        if (_refresh <= 0f)
        {
            _refresh = 0.4f;
            RefreshHeat();
        }
        MoveExhausts();
        _rangeTimer -= dt;
        if (_rangeTimer <= 0f)
        {
            // The range march is costly: only a few of these per second.
            _rangeTimer = 0.15f;
            MeasureRange();
        }
        _symbology!.QueueRedraw();
    }

    /// <summary>Mouse motion slews the line of sight while the cursor is captured, the wheel steps
    /// the zoom and the left button toggles white-hot and black-hot; all consumed so nothing
    /// reaches the rest of the game.</summary>
    public override void _Input(InputEvent @event)
    {
        // Input is only taken while the view is open and the player has input enabled.
        if (_heli is null || Body is not { InputEnabled: true })
            return;

        if (@event is InputEventMouseMotion drag && Input.MouseMode == Input.MouseModeEnum.Captured)
        {
            // The shared look sensitivity, narrowed with the zoom.
            float rate = 0.0032f * GameSettings.MouseSensitivity * (Fovs[_fov] / 60f);
            // Yaw is measured from -Z, Godot's forward, so a line of sight of (0,0,-1) gives yaw
            // 0. The vector built below is the exact inverse.
            float yaw = Mathf.Atan2(-_los.X, -_los.Z) - drag.Relative.X * rate;
            // Pitch is clamped to ±89.5° so the line of sight never reaches straight up or down,
            // where the Atan2 yaw above stops being defined.
            float pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(_los.Y, -1f, 1f)) - drag.Relative.Y * rate,
                Mathf.DegToRad(-89.5f), Mathf.DegToRad(89.5f));
            _los = new Vector3(-Mathf.Sin(yaw) * Mathf.Cos(pitch), Mathf.Sin(pitch), -Mathf.Cos(yaw) * Mathf.Cos(pitch));
            GetViewport().SetInputAsHandled();
            return;
        }
        if (@event is not InputEventMouseButton button || !button.Pressed)
            return;
        switch (button.ButtonIndex)
        {
            case MouseButton.WheelUp:
                // Zoom clamps at both ends, so extra wheel steps past WFOV or NFOV x4 do nothing.
                _fov = Mathf.Min(_fov + 1, Fovs.Length - 1);
                break;
            case MouseButton.WheelDown:
                _fov = Mathf.Max(_fov - 1, 0);
                break;
            case MouseButton.Left:
                _blackHot = !_blackHot;
                break;
            default:
                // Other buttons return before being marked handled, so they still reach the game.
                return;
        }
        GetViewport().SetInputAsHandled();
    }

    private void Open(Helicopter heli)
    {
        var flir = heli.Flir;
        if (flir is null)
            return;
        _heli = heli;
        // The current camera is saved here so Close can make it current again.
        _previous = GetViewport().GetCamera3D();
        _camera = new Camera3D
        {
            Name = "FlirCamera",
            Fov = Fovs[_fov],
            Near = 0.2f,
            Far = 32000f,
            Environment = _environment
        };
        flir.Pivot.AddChild(_camera);
        _camera.MakeCurrent();
        _los = flir.LineOfSight;
        heli.FlirViewedLocally = true;
        Visible = true;
        // Active points to this view only while it is open, and Close clears it only if it still
        // refers to this instance.
        Active = this;
        _refresh = 0f;
        _rangeTimer = 0f;
        Range = -1f;
    }

    private void Close()
    {
        if (_heli is not null && GodotObject.IsInstanceValid(_heli))
            _heli.FlirViewedLocally = false;
        if (_camera is not null && GodotObject.IsInstanceValid(_camera))
        {
            // The FLIR camera is freed first, then the saved camera is restored, and only if it
            // still exists.
            _camera.QueueFree();
            if (_previous is not null && GodotObject.IsInstanceValid(_previous))
                _previous.MakeCurrent();
        }
        // Null keep restores every heated renderer.
        RestoreHeat(null);
        _exhausts.Clear();
        _heli = null;
        _camera = null;
        _previous = null;
        Visible = false;
        if (Active == this)
            Active = null;
    }

    /// <summary>Bakes thermal material onto every mesh within heat range of the camera: living
    /// bodies and animals hot, zombies cooler, fires and running engines as sources of their own.</summary>
    private void RefreshHeat()
    {
        Vector3 origin = _camera!.GlobalPosition;
        // Squared 2500 m, the same radius as HeatRange, so the per-node checks can use
        // DistanceSquaredTo without a square root.
        const float reach = 2500f * 2500f;
        Dictionary<GeometryInstance3D, Material?> keep = new();
        GameSession? session = GameSession.Current;
        if (session is not null)
            foreach (Node3D body in session.Bodies.Values)
            {
                if (!GodotObject.IsInstanceValid(body) || !body.IsInsideTree()
                    || body.GlobalPosition.DistanceSquaredTo(origin) >= reach)
                    continue;
                // A dead player gives off no body heat.
                if (body is PlayerController corpse && corpse.IsDead)
                    continue;
                Collect(body, _bodyHeat!, keep, true);
            }
        AnimalField? field = AnimalField.Current;
        if (field is not null)
            foreach (Node node in field.GetChildren())
            {
                // Dead animals give off no heat.
                if (node is not Animal animal || animal.Record.IsDead
                    || animal.GlobalPosition.DistanceSquaredTo(origin) >= reach)
                    continue;
                // Zombies bake the cooler material; every other species bakes full body heat.
                Collect(animal, animal.Record.Species.Id == "zombie" ? _zombieHeat! : _bodyHeat!, keep, true);
            }
        // Anything burning in the world is a heat source of its own.
        foreach (Node node in GetTree().GetNodesInGroup(Interned.Name("screenfx_fire")))
            if (node is Node3D fire && fire.GlobalPosition.DistanceSquaredTo(origin) < reach)
                Collect(fire, _fireHeat!, keep, false);
        // A running engine is a heat source too: each running vehicle gets a copy of the body
        // material aimed at its exhaust.
        HashSet<Vehicle> running = new();
        foreach (Node node in GetTree().GetNodesInGroup(Interned.Name("vehicles")))
            if (node is Vehicle vehicle && vehicle.EngineOn
                && vehicle.GlobalPosition.DistanceSquaredTo(origin) < reach)
            {
                running.Add(vehicle);
                if (!_exhausts.TryGetValue(vehicle, out ShaderMaterial? exhaust))
                {
                    // Each running vehicle gets its own duplicate because hot_point is set per
                    // vehicle. A shared material would put every exhaust at one point.
                    exhaust = (ShaderMaterial)_bodyHeat!.Duplicate();
                    exhaust.SetShaderParameter("heat", ExhaustHeat);
                    exhaust.SetShaderParameter("hot_radius", 1.4f);
                    _exhausts[vehicle] = exhaust;
                }
                Collect(vehicle, exhaust, keep, true);
            }
        // Runs before the new overlays go on, and before stopped engines leave _exhausts so IsHeat
        // still knows their material. Renderers that were heated last bake but are missing from
        // keep get their saved overlay back, and they leave _heated.
        RestoreHeat(keep);
        // Iterates over a copy of the keys because entries are removed from _exhausts inside the
        // loop.
        foreach (Vehicle gone in new List<Vehicle>(_exhausts.Keys))
            if (!running.Contains(gone))
                _exhausts.Remove(gone);
        foreach (KeyValuePair<GeometryInstance3D, Material?> mesh in keep)
        {
            (GeometryInstance3D instance, Material? material) = mesh;
            if (instance.MaterialOverlay == material)
                continue;
            // Only the first bake records the original. A later rebake would otherwise save a heat
            // material as the "original" and never undo it.
            if (!_heated.ContainsKey(instance))
                _heated[instance] = instance.MaterialOverlay;
            instance.MaterialOverlay = material;
        }
    }

    private static void Collect(Node node, Material material, Dictionary<GeometryInstance3D, Material?> into,
        bool meshesOnly)
    {
        // With meshesOnly false, fires also heat non-mesh geometry such as particles. Bodies,
        // animals and vehicles only heat MeshInstance3D nodes.
        if (node is GeometryInstance3D instance && instance.Visible && (!meshesOnly || instance is MeshInstance3D))
            into[instance] = material;
        foreach (Node child in node.GetChildren())
            Collect(child, material, into, meshesOnly);
    }

    private void RestoreHeat(Dictionary<GeometryInstance3D, Material?>? keep)
    {
        List<GeometryInstance3D> gone = new();
        foreach (var entry in _heated)
        {
            (GeometryInstance3D instance, Material? original) = entry;
            if (keep is null || !keep.ContainsKey(instance) || !GodotObject.IsInstanceValid(instance))
            {
                gone.Add(instance);
                // The overlay is only put back while it is still one of our heat materials, so an
                // overlay something else assigned since then is left alone.
                if (GodotObject.IsInstanceValid(instance) && instance.MaterialOverlay is ShaderMaterial material
                    && IsHeat(material))
                    instance.MaterialOverlay = original;
            }
        }
        foreach (GeometryInstance3D instance in gone)
            _heated.Remove(instance);
    }

    /// <summary>
    /// ContainsValue is a linear scan, once per heated renderer on each restore.
    /// </summary>
    private bool IsHeat(ShaderMaterial material) =>
        material == _bodyHeat || material == _zombieHeat || material == _fireHeat || _exhausts.ContainsValue(material);

    private void MoveExhausts()
    {
        foreach (var entry in _exhausts)
        {
            (Vehicle vehicle, ShaderMaterial material) = entry;
            if (!GodotObject.IsInstanceValid(vehicle))
                continue;
            // Uses an "Exhaust" marker when the model has one. Otherwise it uses a point 0.9 m up
            // in the model's own frame.
            Vector3 point = vehicle.Model.FindChild("Exhaust", true, false) is Node3D marker
                ? marker.GlobalPosition
                : vehicle.Model.GlobalTransform * new Vector3(0f, 0.9f, 0f);
            material.SetShaderParameter("hot_point", point);
        }
    }

    private void MeasureRange()
    {
        Vector3 origin = _camera!.GlobalPosition;
        RayHit hit = Rays.Cast(_camera.GetWorld3D()?.DirectSpaceState, origin, origin + _los * 400f,
            36289u, _heli!.GetRid());
        if (hit.Collided)
        {
            Range = origin.DistanceTo(hit.Position);
            Target = hit.Position;
            return;
        }
        WorldRuntime? world = WorldRuntime.Current;
        // Lines of sight more than slightly above the horizon are not marched, so they report no
        // range once the 400 m ray misses.
        if (world is null || _los.Y > 0.05f)
        {
            Range = -1f;
            return;
        }
        // March on from the end of the ray until the sample drops under the terrain, then
        // bisect the crossing.
        float step = 10f;
        float t = 400f;
        while (t < 10000f)
        {
            Vector3 p = origin + _los * t;
            if (p.Y <= world.HeightAt(p.X, p.Z))
            {
                // The bracket is the last sample above the terrain and the first at or below it.
                // On the first sample, low is 390 m, which the ray has already covered.
                float low = t - step;
                float high = t;
                // Ten halvings shrink the bracket by 1024: a 60 m step narrows to about 6 cm.
                for (int i = 0; i < 10; i++)
                {
                    float mid = (low + high) * 0.5f;
                    Vector3 m = origin + _los * mid;
                    if (m.Y <= world.HeightAt(m.X, m.Z))
                        high = mid;
                    else
                        low = mid;
                }
                // High is always at or under the terrain, so the reported range never falls short
                // of the crossing.
                Range = high;
                Target = origin + _los * high;
                return;
            }
            step = Mathf.Min(step * 1.04f, 60f);
            t += step;
        }
        Range = -1f;
    }
}
