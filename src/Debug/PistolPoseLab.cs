/*
 * Runs a headless Godot scene that spawns a player holding a pistol and follows a timeline set by
 * command-line arguments. On that timeline it plays shots and a reload, solves or nudges the
 * pistol socket, logs hand-bone positions and saves PNG snapshots from a separate photo camera,
 * then quits. ParseArgs fills the schedule fields, BuildStage lays out the lights, floor, a target
 * pillar and the cameras, and _PhysicsProcess advances _elapsed and triggers each event its clock
 * reaches. Socket changes are written both to the scene node and to PlayerController's static
 * socket values.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Items;

namespace Zalteno.Core.Debug;

/// <summary>
/// Solves and verifies the first-person pistol pose. Run headless:
///   godot --headless --display-driver dummy --rendering-method dummy \
///         res://Core/Debug/PistolPoseLab.tscn -- --rot=x,y,z --out=user://pose.png
/// </summary>
public partial class PistolPoseLab : Node3D
{
    /// <summary>
    /// Snapshot schedule of (time in seconds, view name), sorted by time so _PhysicsProcess only
    /// ever inspects the front entry.
    /// </summary>
    private readonly List<(float at, string view)> _shots = new();
    /// <summary>
    /// Each time fires one remote shot, once, on the tick whose clock crosses it.
    /// </summary>
    private readonly List<float> _shootAt = new();
    /// <summary>
    /// -1 disables the reload, because the clock starts at 0 and only grows, so previous &lt; -1
    /// never holds.
    /// </summary>
    private float _reloadAt = -1f, _quitAt = 3f;
    private float _pitchDeg;
    private bool _aim, _female;
    private string _out = "user://pistol_lab";
    private float _elapsed;
    /// <summary>
    /// -1 disables both; _PhysicsProcess also requires a positive time.
    /// </summary>
    private float _solveAt = -1f, _measureAt = -1f;
    private PlayerController? _player;
    private SubViewport? _photo;
    private Camera3D? _photoCamera;
    private Camera3D? _aimCamera;
    /// <summary>
    /// Set while a snapshot awaits rendered frames; because _PhysicsProcess is async void, Godot
    /// keeps calling it meanwhile, and this flag freezes the clock and events until the capture
    /// finishes.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// _nudge is cleared once applied, while _gripShift is only read inside SolveSocket.
    /// </summary>
    private Vector3 _nudge, _gripShift;

    /// <summary>
    /// Arguments are parsed first: BuildStage reads _pitchDeg, _female picks the player scene, and
    /// --rot/--pos assign the static socket values before the player is instantiated.
    /// </summary>
    public override void _Ready()
    {
        ParseArgs();
        BuildStage();

        _player = GD.Load<PackedScene>(_female
            ? "res://Scenes/Player/PlayerFemale.tscn" : "res://Scenes/Player/Player.tscn")
            .Instantiate<PlayerController>();
        _player.Name = "Player";
        AddChild(_player);
        // 0.05 above the floor, whose collision top sits at y = 0.
        _player.GlobalPosition = new Vector3(0, 0.05f, 0);
        _player.UpdateHeldWeapon(new ItemStack("kloc7", 1, 1f, 17));
        // The aim action stays pressed for the whole run and is released just before quitting.
        if (_aim) Input.ActionPress("aim");
    }

    private void ParseArgs()
    {
        foreach (var arg in OS.GetCmdlineUserArgs())
        {
            // Value is everything after the first '='; "--shots=1.5:left,2" gives "1.5:left,2",
            // and bare flags get an empty string they never read.
            var val = arg.Contains('=') ? arg[(arg.IndexOf('=') + 1)..] : string.Empty;
            // The first matching branch wins, and unrecognised arguments are silently ignored.
            if (arg.StartsWith("--rot=")) PlayerController.PistolSocketDegrees = Vec(val);
            else if (arg.StartsWith("--pos=")) PlayerController.PistolSocketPosition = Vec(val);
            else if (arg == "--female") { _female = true; }
            else if (arg == "--aim") { _aim = true; }
            else if (arg.StartsWith("--pitch=")) _pitchDeg = F(val);
            else if (arg.StartsWith("--reload-at=")) _reloadAt = F(val);
            else if (arg.StartsWith("--shoot-at=")) foreach (var t in val.Split(',')) _shootAt.Add(F(t));
            else if (arg.StartsWith("--shots=")) foreach (var part in val.Split(','))
                {
                    // "1.5:left" becomes (1.5, "left"); "2" becomes (2, "right").
                    var sp = part.Split(':');
                    _shots.Add((F(sp[0]), sp.Length > 1 ? sp[1] : "right"));
                }
            else if (arg.StartsWith("--grip-shift=")) _gripShift = Vec(val);
            else if (arg.StartsWith("--solve-at=")) _solveAt = F(val);
            else if (arg.StartsWith("--nudge=")) _nudge = Vec(val);
            else if (arg.StartsWith("--measure-at=")) _measureAt = F(val);
            else if (arg.StartsWith("--quit=")) _quitAt = F(val);
            else if (arg.StartsWith("--out=")) _out = val;
        }
        _shots.Sort((a, b) => a.at.CompareTo(b.at));
    }

    private void BuildStage()
    {
        var environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.55f, 0.58f, 0.62f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.5f, 0.52f, 0.56f),
            AmbientLightEnergy = 1f,
            TonemapMode = Godot.Environment.ToneMapper.Filmic
        };
        AddChild(new WorldEnvironment { Environment = environment });

        var sun = new DirectionalLight3D { LightEnergy = 2f, ShadowEnabled = true };
        sun.RotationDegrees = new Vector3(-50, 30, 0);
        AddChild(sun);
        var fill = new DirectionalLight3D { LightEnergy = 0.6f };
        fill.RotationDegrees = new Vector3(-20, -150, 0);
        AddChild(fill);

        // Collision box is centred at y = -0.1 with height 0.2, so its top is flush with the
        // visual plane at y = 0.
        var floor = new StaticBody3D { CollisionLayer = 1 };
        floor.AddChild(new CollisionShape3D
        {
            Shape = new BoxShape3D { Size = new Vector3(20, 0.2f, 20) },
            Position = new Vector3(0, -0.1f, 0)
        });
        floor.AddChild(new MeshInstance3D
        {
            Mesh = new PlaneMesh
            {
                Size = new Vector2(20, 20),
                Material = new StandardMaterial3D { AlbedoColor = new Color(0.3f, 0.32f, 0.3f) }
            }
        });
        AddChild(floor);

        // Pillar at z = -8 matches the remote shot target (0, 1.4, -8), giving a distant reference
        // for where the gun points.
        var pillar = new MeshInstance3D
        {
            Mesh = new BoxMesh
            {
                Size = new Vector3(0.1f, 3, 0.1f),
                Material = new StandardMaterial3D { AlbedoColor = new Color(0.8f, 0.2f, 0.2f) }
            },
            Position = new Vector3(0, 1.5f, -8)
        };
        AddChild(pillar);

        // This camera drives the main window; snapshots come only from the subviewport camera.
        _aimCamera = new Camera3D { Current = true, Position = new Vector3(0.45f, 1.85f, 2.4f) };
        AddChild(_aimCamera);
        _aimCamera.RotationDegrees = new Vector3(_pitchDeg, 0f, 0f);

        // Always-update mode keeps the texture rendering so a saved image reflects the latest
        // camera placement.
        _photo = new SubViewport
        {
            Size = new Vector2I(900, 900),
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always
        };
        AddChild(_photo);
        _photoCamera = new Camera3D { Fov = 35 };
        _photo.AddChild(_photoCamera);
        // MakeCurrent here selects the camera within the subviewport only, leaving _aimCamera
        // current in the main viewport.
        _photoCamera.MakeCurrent();
    }

    public override async void _PhysicsProcess(double delta)
    {
        if (_player is null || _busy) return;
        var previous = _elapsed;
        // Events at time t fire when previous < t <= _elapsed, so each fires exactly once, on the
        // tick that crosses it.
        _elapsed += (float)delta;

        foreach (var shootAt in _shootAt)
            if (previous < shootAt && _elapsed >= shootAt)
                _player.PlayRemoteShot(Vector3.Zero, new Vector3(0, 1.4f, -8), Vector3.Back, 3);
        if (previous < _reloadAt && _elapsed >= _reloadAt) _player.PlayRemoteReload(true);
        // A positive time is required, so --solve-at=0 never triggers.
        if (_solveAt > 0f && previous < _solveAt && _elapsed >= _solveAt) SolveSocket();
        // If the socket node is not found yet, the nudge stays pending and is retried every tick.
        if (_nudge != Vector3.Zero)
        {
            var socket = _player.FindChild("SocketOffset", true, false) as Node3D;
            if (socket is not null)
            {
                // Rotating the nudge by the socket's basis moves it along the socket's own axes,
                // expressed in its parent's space.
                socket.Position += socket.Basis * _nudge;
                PlayerController.PistolSocketPosition = socket.Position;
                GD.Print($"LAB nudged socket pos = new({socket.Position.X:0.000}f, {socket.Position.Y:0.000}f, {socket.Position.Z:0.000}f)");
                _nudge = Vector3.Zero;
            }
        }
        if (_measureAt > 0f && previous < _measureAt && _elapsed >= _measureAt) MeasureFist();

        // Several due snapshots may be taken in one tick; a late tick still takes them all in time
        // order.
        while (_shots.Count > 0 && _elapsed >= _shots[0].at)
        {
            var (at, view) = _shots[0];
            _shots.RemoveAt(0);
            _busy = true;
            Aim(view);
            // Aim is re-applied across four post-draw frames so the subviewport has rendered from
            // the new camera pose before the image is read.
            for (var wait = 0; wait < 4; wait++)
            {
                Aim(view);
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            }
            var path = $"{_out}_{at.ToString("0.00", CultureInfo.InvariantCulture)}_{view}.png";
            var error = _photo!.GetTexture().GetImage().SavePng(path);
            var muzzle = _player.FindChild("Muzzle", true, false) as Node3D;
            // Arcsine of the world-up component of the muzzle's Y axis gives that axis's elevation
            // in degrees, 0 meaning level; clamping keeps rounding from pushing Asin out of range,
            // and NaN marks a missing muzzle.
            var barrelError = muzzle is null ? float.NaN
                : Mathf.RadToDeg(Mathf.Asin(Mathf.Clamp(muzzle.GlobalTransform.Basis.Y.Normalized().Y, -1f, 1f)));
            GD.Print($"LAB shot {path} {error} aiming={_player.IsAiming} raised={_player.GunRaised} "
                + $"reload={_player.ReloadProgress:0.00} pitch={Mathf.RadToDeg(_player.AimPitch):0.0} barrel={barrelError:0.0}");
            _busy = false;
        }

        // Snapshots scheduled after _quitAt are never taken.
        if (_elapsed >= _quitAt)
        {
            Input.ActionRelease("aim");
            GetTree().Quit();
        }
    }

    private void SolveSocket()
    {
        if (_player!.FindChild("WeaponAttachment", true, false) is not Node3D hand
            || _player.FindChild("SocketOffset", true, false) is not Node3D socket)
        {
            GD.PrintErr("LAB no hand socket");
            return;
        }
        // Desired socket axes in world space: X points down, Y points forward (-Z), and Z =
        // (0,-1,0)×(0,0,-1) = (1,0,0), pointing right, giving a right-handed basis.
        Vector3 forward = Vector3.Forward, up = -Vector3.Up;
        var right = up.Cross(forward);
        var desired = new Basis(up, forward, right);
        var parent = hand.GlobalTransform.Basis.Orthonormalized();
        // Pre-multiplying by the inverse hand basis gives the local rotation that, under the hand,
        // reproduces the desired world basis; it is read as YXZ Euler angles and converted to
        // degrees.
        var rot = (parent.Inverse() * desired).Orthonormalized()
            .GetEuler(EulerOrder.Yxz) * (180f / Mathf.Pi);
        PlayerController.PistolSocketDegrees = rot;
        socket.RotationDegrees = rot;
        GD.Print($"LAB solved socket rot = new({rot.X:0.0}f, {rot.Y:0.0}f, {rot.Z:0.0}f)");
        if (_gripShift != Vector3.Zero)
        {
            // Desired position in hand space, then the bone-local offset that
            // yields it under the post-solve rotation.
            var want = socket.GlobalPosition + _gripShift;
            // Maps the world target point into the hand's local space.
            var pos = hand.GlobalTransform.AffineInverse() * want;
            PlayerController.PistolSocketPosition = pos;
            socket.Position = pos;
            GD.Print($"LAB solved socket pos = new({pos.X:0.000}f, {pos.Y:0.000}f, {pos.Z:0.000}f)");
        }
    }

    private void MeasureFist()
    {
        // Requires the socket's grandparent to be the skeleton; otherwise nothing is logged beyond
        // the error.
        if (_player!.FindChild("SocketOffset", true, false) is not Node3D socket
            || socket.GetParent()?.GetParent() is not Skeleton3D skeleton)
        {
            GD.PrintErr("LAB nothing to measure");
            return;
        }
        // All logged positions are relative to the pistol socket, so finger placement can be
        // compared directly against the grip.
        var toSocket = socket.GlobalTransform.AffineInverse();
        for (var index = 0; index < skeleton.GetBoneCount(); index++)
        {
            var name = skeleton.GetBoneName(index);
            // Keeps only right-side bones whose names mention the hand or a finger.
            if (!name.StartsWith("Right")) continue;
            if (!(name.Contains("Hand") || name.Contains("Thumb") || name.Contains("Index")
                || name.Contains("Middle") || name.Contains("Ring") || name.Contains("Little"))) continue;
            // Bone global poses are in skeleton space, so the skeleton's transform lifts them to
            // world space before conversion to socket space.
            var world = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(index).Origin;
            GD.Print($"LAB bone {name,-28} {(toSocket * world).Snapped(Vector3.One * 0.001f)}");
        }
        foreach (var boneName in new[] { "Head", "Neck" })
        {
            var index = skeleton.FindBone(boneName);
            if (index < 0) continue;
            var pose = skeleton.GetBoneGlobalPose(index);
            // Orthonormalizing removes scale so the printed axes are unit directions.
            var basis = pose.Basis.Orthonormalized();
            GD.Print($"LAB {boneName} in skeleton space: X={basis.X.Snapped(Vector3.One * 0.01f)} Y={basis.Y.Snapped(Vector3.One * 0.01f)} Z={basis.Z.Snapped(Vector3.One * 0.01f)}");
        }
        foreach (var mesh in socket.FindChildren("*", "MeshInstance3D"))
        {
            // The mesh's local AABB is carried through world space into socket space; the result
            // is the axis-aligned box enclosing the transformed box.
            var aabb = toSocket * ((Node3D)mesh).GlobalTransform * ((VisualInstance3D)mesh).GetAabb();
            GD.Print($"LAB mesh {((Node3D)mesh).Name} from {aabb.Position.Snapped(Vector3.One * 0.001f)} to {aabb.End.Snapped(Vector3.One * 0.001f)}");
        }
    }

    private void Aim(string view)
    {
        // Pivot sits 1.35 up and 0.25 toward -Z from the player's origin, near the held gun.
        var pivot = ((Node3D)_player!).GlobalPosition + new Vector3(0, 1.35f, -0.25f);
        // Grip views orbit the socket at 0.5 distance, and any unrecognised "grip-" name falls
        // back to the right side.
        if (view.StartsWith("grip-") && _player.FindChild("SocketOffset", true, false) is Node3D socket)
        {
            // Close-ups straight at the pistol so the change is unmistakable.
            var grip = socket.GlobalPosition;
            var offset = view switch
            {
                "grip-left" => new Vector3(-0.5f, 0.05f, 0),
                "grip-top" => new Vector3(0, 0.5f, 0.02f),
                "grip-under" => new Vector3(0.02f, -0.5f, 0),
                "grip-back" => new Vector3(0, 0.05f, 0.5f),
                "grip-front" => new Vector3(0, 0.05f, -0.5f),
                _ => new Vector3(0.5f, 0.05f, 0)
            };
            _photoCamera!.GlobalPosition = grip + offset;
            // For top and under views the offset is mostly vertical, so Forward is used as the up
            // hint to avoid an up vector parallel to the view direction.
            _photoCamera.LookAt(grip, Mathf.Abs(offset.Y) > 0.3f ? Vector3.Forward : Vector3.Up);
            return;
        }
        // Unlisted names, including "right", get the default right-side view.
        var (away, aim) = view switch
        {
            "left" => (new Vector3(-2.4f, 0.1f, 0), pivot),
            "front" => (new Vector3(0.3f, 0.1f, -2.8f), pivot),
            "back" => (new Vector3(0.6f, 0.4f, 2.6f), pivot),
            "top" => (new Vector3(0.01f, 2.8f, 0), pivot),
            "hand" => (new Vector3(1f, 0.25f, -0.9f), pivot + new Vector3(0.15f, 0.05f, -0.35f)),
            "far" => (new Vector3(3.5f, 0.6f, 1.5f), pivot + new Vector3(0, -0.4f, -1.5f)),
            _ => (new Vector3(2.4f, 0.1f, 0), pivot),
        };
        _photoCamera!.GlobalPosition = pivot + away;
        // The top view looks almost straight down, so Forward serves as up; the small 0.01 X
        // offset also keeps the direction off pure vertical.
        var up = view == "top" ? Vector3.Forward : Vector3.Up;
        _photoCamera.LookAt(aim, up);
    }

    /// <summary>
    /// Invariant culture makes "1.5" parse the same in any locale; malformed text throws.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static Vector3 Vec(string s)
    {
        var parts = s.Split(',');
        // Expects at least three comma-separated numbers; fewer throws an index exception, and
        // extras are ignored.
        return new Vector3(F(parts[0]), F(parts[1]), F(parts[2]));
    }
}
