/*
 * Builds a small lit scene around a campfire and a torch, with an orbiting camera, for looking at
 * the flames. Command-line flags, read through Arg, can still the weather (--calm), brighten the
 * sky (--dusk) and run an automatic photo session (--shots, --burst, --out, --quit). The camera
 * sits on a pivot above the fire. _orbit, _distance and UpdateCamera drive it for both mouse input
 * and the scripted shots, so the two share the same state.
 */
using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Weather;
using System.Linq;

namespace Zalteno.Core.Debug.Labs;

/// <summary>
/// FireLab — the campfire (the 3D asset, the built <see cref="CampfireFire"/>) and the torch
/// (<see cref="TorchFlame"/>) in the open, lit, the camera orbiting about the flames.
/// </summary>
public partial class FireLab : Node3D
{
  /// <summary>
  /// X is pitch and Y is yaw, in radians. The start is 12° up, facing straight on.
  /// </summary>
  private Vector2 _orbit = new(Mathf.DegToRad(12f), 0f);
  private float _distance = 2.2f;
  private Node3D? _pivot;
  private Camera3D? _camera;
  private bool _drag;

  public override void _Ready()
  {
    // --calm stills the weather and zeroes the wind shader globals
    bool calm = Arg("--calm") != null;
    // This only acts when a WeatherManager instance exists. Otherwise the flag does nothing.
    if (calm)
    {
      WeatherManager? weather = WeatherManager.Instance;
      if (weather != null)
      {
        weather.ProcessMode = ProcessModeEnum.Disabled;
        RenderingServer.GlobalShaderParameterSet("wind_speed_ms", 0f);
        RenderingServer.GlobalShaderParameterSet("wind_gust", 0f);
        GD.Print($"FIRELAB calm (weather had {weather.WindEffectiveSpeed:0.0} m/s)");
      }
    }

    AddChild(new WorldEnvironment
    {
      Environment = new Godot.Environment
      {
        BackgroundMode = Godot.Environment.BGMode.Color,
        BackgroundColor = Arg("--dusk") != null ? new Color(0.10f, 0.12f, 0.18f) : new Color(0.008f, 0.010f, 0.018f),
        AmbientLightSource = Godot.Environment.AmbientSource.Color,
        AmbientLightColor = Arg("--dusk") != null ? new Color(0.30f, 0.34f, 0.45f) : new Color(0.04f, 0.05f, 0.08f),
        AmbientLightEnergy = 1.0f,
        TonemapMode = Godot.Environment.ToneMapper.Agx,
        TonemapWhite = 6.0f,
        GlowEnabled = true
      }
    });
    AddChild(new MeshInstance3D
    {
      Mesh = new PlaneMesh { Size = new Vector2(30f, 30f) },
      MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.22f, 0.20f, 0.17f), Roughness = 0.95f }
    });
    // the fire's own logs, the torch beside them and a player-height figure
    if (ResourceLoader.Load<PackedScene?>("res://Assets/Items/campfire/campfire.glb", null,
        ResourceLoader.CacheMode.Reuse) is { } logsScene)
      AddChild(logsScene.Instantiate<Node3D>());
    AddChild(new CampfireFire { Name = "CampfireFire", Position = new Vector3(0f, 0.02f, 0f), EnableAudio = false });
    AddChild(new TorchFlame { Name = "Torch", Position = new Vector3(-0.9f, 1.3f, 0.2f) });
    AddChild(new MeshInstance3D
    {
      Mesh = new CapsuleMesh { Radius = 0.22f, Height = 1.75f }, Position = new Vector3(1.3f, 0.875f, -0.6f),
      MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.45f, 0.42f, 0.4f) }
    });
    _pivot = new Node3D { Position = new Vector3(0f, 0.45f, 0f) };   // pivot 0.45 m over the campfire
    AddChild(_pivot);
    _camera = new Camera3D { Fov = 45f };
    _pivot.AddChild(_camera);
    // This places the camera right away at the default 12° pitch and 2.2 m distance.
    UpdateCamera();

    string? shots = Arg("--shots");
    if (!string.IsNullOrEmpty(shots))
      Callable.From(() => Photograph(shots)).CallDeferred();
  }

  /// <summary>
  /// Returns an empty string for a bare flag, the text after "=" with quotes trimmed for
  /// "name=value", and null when the flag is absent. The first matching argument wins.
  /// </summary>
  private static string? Arg(string name)
  {
    foreach (string a in OS.GetCmdlineUserArgs())
    {
      if (a == name) return string.Empty;
      if (a.StartsWith(name + "=")) return a[(name.Length + 1)..].Trim('"');
    }
    return null;
  }

  /// <summary>
  /// Saves framed PNGs per <c>--shots=az:el:dist,...</c> entry, <c>--burst</c> frames each (default 1),
  /// each frame after a short wait and the renderer's post-draw; <c>--quit</c> ends the run afterwards.
  /// </summary>
  private async void Photograph(string shots)
  {
    string output = Arg("--out") ?? "user://fire_lab";
    // A missing or unparsable value gives 1, and values below 1 are raised to 1.
    int burst = int.TryParse(Arg("--burst"), out int b) ? Mathf.Max(1, b) : 1;
    await ToSignal(GetTree().CreateTimer(1.5f), SceneTreeTimer.SignalName.Timeout);   // a few flicker frames
    foreach (string shot in shots.Split(','))
    {
      // Each entry needs at least two numbers. float.Parse throws on text that is not a number,
      // ending the session.
      float[] p = [.. shot.Split(':').Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture))];
      // p[0] is azimuth (yaw) and p[1] is elevation (pitch). For example, "30:15:3" gives 30° yaw,
      // 15° pitch and 3 m, and saves "<out>_30_15_3_0.png". These values skip the mouse pitch
      // clamp.
      _orbit = new Vector2(Mathf.DegToRad(p[1]), Mathf.DegToRad(p[0]));
      _distance = p.Length > 2 ? p[2] : _distance;
      UpdateCamera();
      for (int frame = 0; frame < burst; frame++)
      {
        await ToSignal(GetTree().CreateTimer(0.2f), SceneTreeTimer.SignalName.Timeout);
        // Waiting for the post-draw signal means the viewport texture holds a frame rendered with
        // the new camera placement.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        // Dots become "p" so "2.5" turns into "2p5" and the file name keeps a single extension
        // dot.
        string path = $"{output}_{shot.Replace(':', '_').Replace('.', 'p')}_{frame}.png";
        Error err = GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print($"FIRELAB shot {path} {err}");
      }
    }
    if (Arg("--quit") != null)
      GetTree().Quit();
  }

  public override void _UnhandledInput(InputEvent @event)
  {
    if (@event is InputEventMouseButton button)
    {
      if (button.ButtonIndex == MouseButton.Left)
        _drag = button.Pressed;
      else if (button.Pressed && button.ButtonIndex == MouseButton.WheelUp)
        _distance = Mathf.Max(0.6f, _distance * 0.9f);
      else if (button.Pressed && button.ButtonIndex == MouseButton.WheelDown)
        _distance = Mathf.Min(12f, _distance * 1.1f);
      // This runs for every mouse button event, including releases, which is harmless because the
      // state only changes on the cases above.
      UpdateCamera();
    }
    else if (@event is InputEventMouseMotion motion && _drag)
    {
      // Vertical motion tilts and horizontal motion turns, at 0.006 rad per pixel. Pitch is then
      // held between -0.3 and 1.4 rad (about -17° to 80°).
      _orbit += new Vector2(motion.Relative.Y, -motion.Relative.X) * 0.006f;
      _orbit.X = Mathf.Clamp(_orbit.X, -0.3f, 1.4f);
      UpdateCamera();
    }
  }

  private void UpdateCamera()
  {
    if (_pivot == null || _camera == null) return;
    // Negating the pitch swings the camera, which sits on the pivot's +Z axis, upward so it looks
    // down at the fire. The camera's default -Z view keeps it aimed at the pivot.
    _pivot.Rotation = new Vector3(-_orbit.X, _orbit.Y, 0f);
    _camera.Position = new Vector3(0f, 0f, _distance);
  }
}
