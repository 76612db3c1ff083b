/*
 * Runs a headless visual and stability audit of one vehicle when the `--vehicle-audit` argument is
 * present, then quits. TryStart adds the node, and _Ready builds an isolated world with lights,
 * ground, the vehicle and a seated player. _Process then walks a timed step sequence that moves
 * one camera and saves a PNG per view. _PhysicsProcess feeds the vehicle fixed telemetry each
 * physics tick, with different values during the steering steps. Skeleton-update callbacks print a
 * one-time seat probe and collect hand and body stability samples, which are printed as a summary
 * before exit.
 */
using System;
using System.IO;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// In-process headless audit harness (`--vehicle-audit=<dir>[,<spec_id>]`). The named vehicle is
/// rendered in its own SubViewport from first-person, cabin and exterior cameras and each view is
/// written as a PNG. It also reports the hand-grip reach error and frame jitter headlessly so
/// stability can be checked without a human.
/// </summary>
public sealed partial class VehicleAudit : Node
{
    /// <summary>
    /// Output folder for the PNGs, taken from the first comma-separated value of the argument.
    /// </summary>
    private string _dir = "";
    private string _specId = "mule4";

    private SubViewport _viewport;
    private Vehicle _vehicle;
    private PlayerController _player;
    private Camera3D _cam;
    /// <summary>
    /// Position in the capture sequence, from 0 up to 7; _Process advances it and _PhysicsProcess
    /// reads it to choose telemetry.
    /// </summary>
    private int _step;
    /// <summary>
    /// Seconds spent in the current step; it is reset to 0 on every step change so each wait is
    /// measured from the camera move.
    /// </summary>
    private float _elapsed;
    private int _sampleFrames;
    /// <summary>
    /// Running maxima reported in the final summary; they only grow while sampling is on.
    /// </summary>
    private float _maxLegYawDriftDeg;
    private float _maxHandErrMm;
    private float _maxHandFrameJitterMm;
    private Vector3 _prevLeftHand;
    private Vector3 _prevRightHand;
    /// <summary>
    /// False until the first hand sample, so jitter is never measured against the default zero
    /// vectors.
    /// </summary>
    private bool _havePrevHand;
    private bool _sampling;
    /// <summary>
    /// One-shot request for PrintSeatProbe, consumed on the next skeleton update.
    /// </summary>
    private bool _pendingProbe;
    private bool _hookedSkeleton;

    public static bool TryStart(Node host)
    {
        // Godot's user args are those after `--` on the command line; only the first matching
        // entry is used.
        string arg = OS.GetCmdlineUserArgs()
            .FirstOrDefault(a => a.StartsWith("--vehicle-audit=", StringComparison.Ordinal));
        // Without the argument nothing is created, and the caller sees false.
        if (arg is null) return false;
        // Empty entries are dropped and whitespace is trimmed, so `--vehicle-audit=out,boat` gives
        // dir "out" and spec "boat". A bare `--vehicle-audit=` yields no parts and falls back to
        // the defaults below.
        string[] parts = arg["--vehicle-audit=".Length..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var audit = new VehicleAudit
        {
            Name = "VehicleAudit",
            _dir = parts.Length > 0 ? parts[0] : ProjectSettings.GlobalizePath("user://vehicle_audit"),
            _specId = parts.Length > 1 ? parts[1] : "mule4",
        };
        host.AddChild(audit);
        return true;
    }

    public override void _Ready()
    {
        // Creates the output folder, including parents; an existing folder is not an error.
        Directory.CreateDirectory(_dir);
        // OwnWorld3D keeps the audit scene apart from the host's 3D world. UpdateMode Always keeps
        // the texture current for SaveShot.
        _viewport = new SubViewport
        {
            Size = new Vector2I(1280, 800),
            TransparentBg = false,
            OwnWorld3D = true,
            Msaa3D = Viewport.Msaa.Msaa4X,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
        };
        AddChild(_viewport);

        var env = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.62f, 0.70f, 0.8f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.82f, 0.85f, 0.9f),
            AmbientLightEnergy = 0.75f,
            TonemapMode = Godot.Environment.ToneMapper.Filmic,
        };
        _viewport.AddChild(new WorldEnvironment { Environment = env });
        _viewport.AddChild(new DirectionalLight3D
        {
            RotationDegrees = new Vector3(-42, 48, 0),
            LightEnergy = 1.4f,
            ShadowEnabled = true,
        });
        _viewport.AddChild(new DirectionalLight3D
        {
            RotationDegrees = new Vector3(-25, -135, 0),
            LightEnergy = 0.55f,
            LightColor = new Color(0.82f, 0.88f, 1.0f),
        });

        var ground = new StaticBody3D { Name = "Ground" };
        // The 1 m thick box is lowered by half its height, so its top face sits at y=0, level with
        // the visual plane.
        ground.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(60, 1, 60) }, Position = new Vector3(0, -0.5f, 0) });
        ground.AddChild(new MeshInstance3D
        {
            Mesh = new PlaneMesh { Size = new Vector2(60, 60) },
            MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.28f, 0.30f, 0.32f), Roughness = 0.9f },
        });
        _viewport.AddChild(ground);

        VehicleSpec spec = VehicleSpec.Get(_specId);
        // Builds a record with full fuel and health, with Stage equal to the stage count, so the
        // spec's fully built form is rendered.
        var record = new VehicleRecord
        {
            Id = 1,
            SpecId = _specId,
            Fuel = spec.FuelCapacity,
            Health = 1,
            Stage = spec.Stages.Count, // fully integrated
        };
        // Unknown or missing kinds fall through to Car.
        _vehicle = spec.Kind switch
        {
            "helicopter" => new Helicopter { Record = record },
            "boat" => new Boat { Record = record },
            "jet" => new Jet { Record = record },
            "craft" => new Craft { Record = record },
            _ => new Car { Record = record },
        };
        _vehicle.Name = "AuditVehicle";
        // With the vehicle at identity, the exterior cameras' bounds line up with world space.
        _vehicle.Transform = Transform3D.Identity;
        _viewport.AddChild(_vehicle);
        // Freeze stops the physics body from moving, so every capture frames the same pose.
        _vehicle.Freeze = true;

        var playerScene = ResourceLoader.Load<PackedScene>("res://Scenes/Player/Player.tscn");
        _player = playerScene.Instantiate<PlayerController>();
        _player.Name = "AuditPlayer";
        // The player is simulated with input disabled; its facing is driven only by
        // SyncFirstPersonFacing in step 1.
        _player.Simulated = true;
        _player.InputEnabled = false;
        _viewport.AddChild(_player);
        _vehicle.AssignSeat(0, 1, _player);
        _player.SetFirstPersonVisuals(true);

        _cam = new Camera3D { Fov = 72f, Near = 0.03f, Far = 200f };
        _viewport.AddChild(_cam);
        _cam.Current = true;
    }

    public override void _PhysicsProcess(double delta)
    {
        // The steering-step checks must come before the general Car and Boat branches. Otherwise
        // those branches would return first and steps 6 and 7 would never get their own telemetry.
        if (_vehicle is Car car && (_step == 6 || _step == 7))
        {
            car.ReceiveTelemetry(0.3f, 0f, 0xFF00);
            return;
        }
        if (_vehicle is Car carAmb)
        {
            carAmb.ReceiveTelemetry(0.2f, 0f, 0x8000);
            return;
        }
        if (_vehicle is Boat boat && (_step == 6 || _step == 7))
        {
            boat.ReceiveTelemetry(0.4f, 0.4f, 0xB40101);
            return;
        }
        if (_vehicle is Boat boatAmb)
        {
            boatAmb.ReceiveTelemetry(0.2f, 0f, 0x808001);
            return;
        }
        // A Craft gets the cabin-view flag and the same telemetry on every tick, whatever the
        // step.
        if (_vehicle is Craft craft)
        {
            craft.AuditCabinView = true;
            craft.ReceiveTelemetry(1f, 0f, 1);
        }
    }

    public override void _Process(double delta)
    {
        _elapsed += (float)delta;
        // The skeleton may not exist on the first frames, so the handler is hooked lazily and only
        // once.
        if (!_hookedSkeleton && _player.Skeleton is { } sk)
        {
            sk.SkeletonUpdated += OnSkeletonUpdated;
            _hookedSkeleton = true;
        }

        switch (_step)
        {
            // Waits 3.2 s for the scene to settle. It then arms the seat probe, starts stability
            // sampling and moves the camera to the first-person view.
            case 0 when _elapsed >= 3.2f:
                _pendingProbe = true;
                _step = 1;
                _elapsed = 0;
                _sampleFrames = 0;
                _sampling = true;
                PlaceFpsCamera(0f, -8f);
                break;
            case 0:
                break;
            case 1:
                _sampleFrames++;
                // The yaw sweeps back and forth as a sine of the frame count. At frame 5,
                // sin(1.75)≈0.984 gives about 138°. Forty frames cover a little over two full
                // swings.
                float wiggle = Mathf.Sin(_sampleFrames * 0.35f) * 140f; // drifting mouse, up to ±140°
                _player.SyncFirstPersonFacing(Mathf.DegToRad(wiggle), Mathf.DegToRad(-15f));
                if (_sampleFrames >= 40)
                {
                    _sampling = false;
                    SaveShot("godot_fps_fwd.png");
                    _step = 2;
                    _elapsed = 0;
                    PlaceFpsCamera(0f, -42f); // look down
                }
                break;
            // Each view waits 0.15 s after its camera move, so the viewport has rendered the new
            // pose before the image is read.
            case 2 when _elapsed >= 0.15f:
                SaveShot("godot_fps_down.png");
                _step = 3;
                _elapsed = 0;
                PlaceFpsCamera(110f, -20f);
                break;
            case 2:
                break;
            case 3 when _elapsed >= 0.15f:
                SaveShot("godot_fps_left.png");
                _step = 4;
                _elapsed = 0;
                _player.SetFirstPersonVisuals(false);
                PlaceCabinInspectCamera();
                break;
            case 3:
                break;
            case 4 when _elapsed >= 0.15f:
                SaveShot("godot_seated_profile.png");
                _step = 5;
                _elapsed = 0;
                PlaceExteriorCamera(new Vector3(0.65f, 0.34f, -0.78f), 1f);
                break;
            case 4:
                break;
            case 5 when _elapsed >= 0.15f:
                SaveShot("godot_ext_front_q.png");
                _step = 6;
                _elapsed = 0;
                PlaceWheelCloseUpCamera();
                break;
            case 5:
                break;
            // The steering steps wait longer, 0.25 s, while _PhysicsProcess applies the steering
            // telemetry.
            case 6 when _elapsed >= 0.25f:
                SaveShot("godot_ext_steer_l.png");
                _step = 7;
                _elapsed = 0;
                _player.SetFirstPersonVisuals(true);
                PlaceFpsCamera(0f, -35f);
                break;
            case 6:
                break;
            case 7 when _elapsed >= 0.25f:
                SaveShot("godot_fps_steer_l.png");
                GD.Print($"[vehaudit] {_specId} summary: maxLegYawDrift={_maxLegYawDriftDeg:F2} deg, "
                    + $"maxHandToGripErr={_maxHandErrMm:F1} mm, maxHandJitter={_maxHandFrameJitterMm:F2} mm");
                // Exits with code 0 after the last shot. The summary line is the only stability
                // output.
                GetTree().Quit(0);
                break;
        }
    }

    /// <summary>
    /// Runs after the skeleton finishes its pose update, so samples read the final bone poses for
    /// that frame.
    /// </summary>
    private void OnSkeletonUpdated()
    {
        if (_pendingProbe)
        {
            _pendingProbe = false;
            PrintSeatProbe();
        }
        if (_sampling)
            SampleStability();
    }

    /// <summary>Samples, every FPS frame, how far the body's facing drifts from the cockpit's forward,
    /// how far each hand lies from its grip reach, and how far each hand moves between frames.</summary>
    private void SampleStability()
    {
        if (_player.Skeleton is not { } skel || _player.CurrentSeat is not { } seatA) return;
        // Seat frame in world space: the drawn body transform composed with the seat's local
        // transform.
        Transform3D drawn = _vehicle.DrawnBody * seatA.Local;
        Basis cockpit = drawn.Basis.Orthonormalized();
        int root = skel.FindBone("Hips");
        if (root >= 0)
        {
            Transform3D m = _player.Model.GlobalTransform;
            // The model's +Z is compared with the cockpit's -Z. The angle is unsigned, from 0 to
            // 180°, and includes any tilt as well as yaw. The Hips lookup only gates the
            // measurement.
            Vector3 upF = m.Basis.Z.Normalized();
            Vector3 want = (-cockpit.Z).Normalized();
            float yDrift = Mathf.RadToDeg(upF.AngleTo(want));
            _maxLegYawDriftDeg = MathF.Max(_maxLegYawDriftDeg, yDrift);
        }
        if (_vehicle.HandGrips(seatA, out Vehicle.ControlGrip lg, out Vehicle.ControlGrip rg)
            && skel.FindBone("LeftHand") is var lh && lh >= 0
            && skel.FindBone("RightHand") is var rh && rh >= 0)
        {
            Vector3 la = skel.GlobalTransform * skel.GetBoneGlobalPose(lh).Origin;
            Vector3 ra = skel.GlobalTransform * skel.GetBoneGlobalPose(rh).Origin;
            // Expected hand-to-grip distance. An oriented grip uses the length of its along and
            // palm offsets, so 0.03 m and 0.04 m give 0.05 m. Otherwise it is a fixed 0.06 m.
            float tol = lg.Oriented ? MathF.Sqrt(lg.AlongOffset * lg.AlongOffset + lg.PalmOffset * lg.PalmOffset) : 0.06f;
            float tol2 = rg.Oriented ? MathF.Sqrt(rg.AlongOffset * rg.AlongOffset + rg.PalmOffset * rg.PalmOffset) : 0.06f;
            // The error is how far the actual distance misses that reach, in mm. A hand 0.062 m
            // from a 0.05 m-reach grip gives 12 mm.
            float errL = MathF.Abs((float)la.DistanceTo(lg.Point) - tol) * 1000f;
            float errR = MathF.Abs((float)ra.DistanceTo(rg.Point) - tol2) * 1000f;
            _maxHandErrMm = MathF.Max(_maxHandErrMm, MathF.Max(errL, errR));
            if (_havePrevHand)
            {
                // Jitter is the world-space distance each hand moved since the last sample, in mm.
                float jL = (float)la.DistanceTo(_prevLeftHand) * 1000f;
                float jR = (float)ra.DistanceTo(_prevRightHand) * 1000f;
                _maxHandFrameJitterMm = MathF.Max(_maxHandFrameJitterMm, MathF.Max(jL, jR));
            }
            _prevLeftHand = la;
            _prevRightHand = ra;
            _havePrevHand = true;
        }
    }

    /// <summary>Prints seat 0's local position and pelvis offset, then the hips, head, feet and hands
    /// and the hand targets in seat-local coordinates.</summary>
    private void PrintSeatProbe()
    {
        if (_player.Skeleton is not { } skel || _player.CurrentSeat is not { } seatA) return;
        Transform3D drawn = _vehicle.DrawnBody * seatA.Local;
        // The inverse maps world points into the seat frame, so printed positions are relative to
        // the seat.
        Transform3D seat = drawn.AffineInverse();
        GD.Print($"[vehaudit] {_specId} seat 0 ({seatA.Label}) local={seatA.Local.Origin.Snapped(Vector3.One * 0.01f)} pelvisOff={_vehicle.SeatPelvisOffset}");
        foreach (string bone in new[] { "Hips", "Head", "LeftFoot", "RightFoot", "LeftHand", "RightHand" })
        {
            int idx = skel.FindBone(bone);
            // Bones missing from the skeleton are skipped silently.
            if (idx < 0) continue;
            Vector3 world = skel.GlobalTransform * skel.GetBoneGlobalPose(idx).Origin;
            GD.Print($"[vehaudit]   {bone,-12} {(seat * world).Snapped(Vector3.One * 0.01f)}");
        }
        if (_vehicle.HandTargets(seatA, out Vector3 gl, out Vector3 gr))
        {
            GD.Print($"[vehaudit]   grip L       {(seat * gl).Snapped(Vector3.One * 0.01f)}");
            GD.Print($"[vehaudit]   grip R       {(seat * gr).Snapped(Vector3.One * 0.01f)}");
        }
    }

    private void PlaceFpsCamera(float yawDeg, float pitchDeg)
    {
        Vehicle.Seat seat = _player.CurrentSeat;
        Transform3D drawn = _vehicle.DrawnBody * seat.Local;
        // Eye height above the seat origin is 1.62 m standing and 0.72 m seated. It is then moved
        // 0.08 m along the seat's -Z and shifted by the vehicle's cockpit offset, which is
        // expressed in the seat basis.
        float eye = seat.Standing ? 1.62f : 0.72f;
        Vector3 origin = drawn.Origin + drawn.Basis.Y * eye
            - drawn.Basis.Z * 0.08f
            + drawn.Basis * _vehicle.CockpitEyeOffset;
        // Yaw about the seat's up axis is applied before pitch, so the pitch tilts about the
        // already-yawed right axis.
        Basis basis = drawn.Basis.Orthonormalized()
            * new Basis(Vector3.Up, Mathf.DegToRad(yawDeg))
            * new Basis(Vector3.Right, Mathf.DegToRad(pitchDeg));
        // A stationary cockpit camera hides the head instead of moving the eye. Otherwise the eye
        // is pushed out of the head along the view direction.
        if (_vehicle.StationaryCockpitCamera)
        {
            _player.SetHeadHiddenForWall(true);
        }
        else
        {
            origin = _player.KeepEyeOutOfHead(origin, -basis.Z);
        }
        _cam.Fov = 78f;
        _cam.GlobalTransform = new Transform3D(basis, origin);
    }

    private void PlaceCabinInspectCamera()
    {
        Vehicle.Seat seat = _player.CurrentSeat;
        Transform3D drawn = _vehicle.DrawnBody * seat.Local;
        // Standing seats use a wider, higher offset than seated ones. The camera sits to the
        // seat's +X side and looks back at a point above the seat.
        float lift = seat.Standing ? 0.85f : 0.30f;
        float back = seat.Standing ? 1.0f : 0.45f;
        float side = seat.Standing ? 1.55f : 1.10f;
        Vector3 toward = drawn.Origin + drawn.Basis.Y * lift - drawn.Basis.Z * 0.2f;
        Vector3 from = drawn.Origin + drawn.Basis.X * side + drawn.Basis.Y * back - drawn.Basis.Z * 0.25f;
        _cam.Fov = 60f;
        _cam.LookAtFromPosition(from, toward, Vector3.Up);
    }

    private void PlaceExteriorCamera(Vector3 dir, float scale)
    {
        Aabb bounds = Bounds(_vehicle.Model, Transform3D.Identity);
        Vector3 center = bounds.GetCenter();
        // The distance scales with the box diagonal. A 4.5×2×1.8 m box has a diagonal of about
        // 5.24 m, so the camera sits about 5.5 m from the center. Only the direction of `dir`
        // matters, since it is normalized.
        float dist = (float)bounds.Size.Length() * 1.05f * scale;
        _cam.Fov = 45f;
        _cam.LookAtFromPosition(center + dir.Normalized() * dist, center, Vector3.Up);
    }

    private void PlaceWheelCloseUpCamera()
    {
        // Searches the whole model for a node named Wheel_FL, including nodes without an owner. If
        // none is found, it falls back to an exterior view from the opposite quarter.
        if (_vehicle.Model.FindChild("Wheel_FL", recursive: true, owned: false) is Node3D w)
        {
            Vector3 c = w.GlobalPosition;
            _cam.Fov = 45f;
            _cam.LookAtFromPosition(c + new Vector3(-1.35f, 0.25f, -0.95f), c + new Vector3(0.15f, 0.05f, 0), Vector3.Up);
            return;
        }
        PlaceExteriorCamera(new Vector3(-0.75f, 0.30f, 0.65f), 1f);
    }

    private void SaveShot(string filename)
    {
        // Reads whatever frame the viewport last rendered, which is why every capture follows a
        // wait.
        Image img = _viewport.GetTexture().GetImage();
        string path = Path.Combine(_dir, filename);
        img.SavePng(path);
        GD.Print("[vehaudit] saved " + path);
    }

    /// <summary>
    /// Recursively merges the visible mesh boxes under `node` into the space of the starting parent
    /// transform. A hidden Node3D prunes its whole subtree.
    /// </summary>
    private static Aabb Bounds(Node node, Transform3D parent)
    {
        if (node is Node3D v && !v.Visible) return new Aabb();
        Transform3D local = node is Node3D n3d ? parent * n3d.Transform : parent;
        var box = new Aabb();
        bool have = false;
        if (node is MeshInstance3D mi && mi.Visible && mi.Mesh is not null)
        {
            box = local * mi.GetAabb();
            have = true;
        }
        foreach (Node child in node.GetChildren())
        {
            Aabb sub = Bounds(child, local);
            // A zero-size result means the subtree had no visible mesh, and it is left out of the
            // merge. If nothing is found, the result is an empty box at the origin.
            if (sub.Size != Vector3.Zero)
            {
                box = have ? box.Merge(sub) : sub;
                have = true;
            }
        }
        return box;
    }
}
