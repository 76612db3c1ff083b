/*
 * Runs a scripted, self-timed look at the player holding a weapon, and takes all of its settings
 * from command-line user arguments. ParseArgs fills the fields first, because BuildStage reads the
 * wall, chair and pitch settings, and _Ready then spawns, arms and dresses the player from them.
 * Each physics tick advances a clock and fires every timed event whose time that tick crossed. It
 * then photographs any due shots through a separate SubViewport camera that Aim places, and prints
 * measurements with each photo. While a photo waits on rendered frames, _busy freezes the clock,
 * and the scene quits once the clock reaches _quitAt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Items;
using Zalteno.Core.World.Furniture;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.Debug.Labs;

public partial class PistolPoseLab : Node3D
{
    /// <summary>
    /// Scheduled photos as (time in seconds, view name). ParseArgs sorts them by time so
    /// _PhysicsProcess can take due ones from the front; --shots entries with no view name get
    /// "right".
    /// </summary>
    private readonly List<(float at, string view)> _shots = new();
    /// <summary>
    /// Times at which a remote shot is played; --trace-trigger also reports in a window around each
    /// of them.
    /// </summary>
    private readonly List<float> _shootAt = new();
    private float _pitchDeg;
    /// <summary>
    /// -1 means no reload: the crossing test needs the previous clock value below the time, and the
    /// clock starts at 0.
    /// </summary>
    private float _reloadAt = -1f;
    /// <summary>
    /// --fp recomputes this and --quit sets it outright, so whichever of the two comes later on the
    /// command line wins.
    /// </summary>
    private float _quitAt = 3f;
    private bool _aim;
    /// <summary>
    /// Input actions pressed in _Ready and released at quit.
    /// </summary>
    private string[] _walk = System.Array.Empty<string>();
    private string[] _wear = System.Array.Empty<string>();
    /// <summary>
    /// null leaves the flashlight out; true or false adds it to the outfit and switches it on or
    /// off.
    /// </summary>
    private bool? _offHand;
    /// <summary>
    /// Photo path prefix; each photo appends its time and view name.
    /// </summary>
    private string _out = "user://pistol_lab";
    private bool _female;
    /// <summary>
    /// Optional overrides for the hold's socket rotation in degrees and its position, written
    /// before the weapon is equipped.
    /// </summary>
    private Vector3? _rot;
    private Vector3? _pos;
    /// <summary>
    /// "none" equips nothing.
    /// </summary>
    private string _item = "kloc7";
    private float _fitAt = -1f;
    /// <summary>
    /// Seconds of lab time, advanced only by physics ticks that are not waiting on a photo.
    /// </summary>
    private float _elapsed;
    private PlayerController? _player;
    /// <summary>
    /// Off-screen viewport whose own camera takes the photos, whatever camera the screen shows.
    /// </summary>
    private SubViewport? _photo;
    private Camera3D? _photoCamera;
    private Camera3D? _aimCamera;
    /// <summary>
    /// Set while a shot waits on frames; physics ticks in that span return at once.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Seconds each first-person pitch is held; a pitch's photos are taken at the end of its hold.
    /// </summary>
    private const float FpHold = 0.8f;
    private readonly List<float> _fpPitches = new();
    /// <summary>
    /// Picks the pitch of the current hold. The 1 ms taken off puts a boundary time into the hold
    /// that ends there, so the photo at that time sees its own pitch: with 0.8 s holds, 0.8 s gives
    /// (0.799 / 0.8) → index 0 and 1.6 s gives index 1. The clamp keeps later times on the last
    /// pitch. Callers only reach it once _fpPitches has entries.
    /// </summary>
    private float FpPitchNow()
    {
        var k = Mathf.Clamp((int)((_elapsed - 0.001f) / FpHold), 0, _fpPitches.Count - 1);
        return _fpPitches[k];
    }
    /// <summary>
    /// Reports the muzzle and the WeaponAttachment node in the first-person camera's space (x
    /// right, y up, -z ahead), and the angle between the muzzle's local Y axis and the view
    /// direction. Returns an empty string without a first-person camera or a muzzle, so plain runs
    /// add nothing to the shot line.
    /// </summary>
    private string FpReport()
    {
        var cam = _fpCamera?.Camera; var muzzle = _player?.FindChild("Muzzle", true, false) as Node3D;
        if (cam is null || muzzle is null) return string.Empty;
        var fromCam = cam.GlobalTransform.AffineInverse();
        var front = fromCam * muzzle.GlobalPosition;
        var hand = _player?.FindChild("WeaponAttachment", true, false) as Node3D;
        // A missing hand node reports the zero vector.
        var handCam = hand is null ? Vector3.Zero : fromCam * hand.GlobalPosition;
        // Treats the muzzle's Y axis as the barrel; 0 means the barrel points straight along the
        // view.
        var off = Mathf.RadToDeg(muzzle.GlobalTransform.Basis.Y.Normalized().AngleTo(-cam.GlobalTransform.Basis.Z));
        return $" fp: viewPitch={FpPitchNow():0} muzzleCam=({front.X:0.000},{front.Y:0.000},{front.Z:0.000}) " +
               $"handCam=({handCam.X:0.000},{handCam.Y:0.000},{handCam.Z:0.000}) barrelOffView={off:0.0}";
    }
    /// <summary>
    /// Created only when --fp gives pitches.
    /// </summary>
    private Zalteno.Core.Actor.Player.ThirdPersonCamera? _fpCamera;
    /// <summary>
    /// (time, value) pairs from --draw; at each time the value goes to the player's DrawOverride.
    /// </summary>
    private readonly List<(float at, float start)> _draws = new();
    /// <summary>
    /// Pose number for --sit; 0 schedules no sit.
    /// </summary>
    private int _sitPose;
    private bool _traceTrigger;
    /// <summary>
    /// Assigned only when a chair is built; EnterChair takes its sit pose from it.
    /// </summary>
    private FurniturePlacement _chair;
    /// <summary>
    /// -1 leaves the chair out and the sit unscheduled.
    /// </summary>
    private float _chairAt = -1f, _sitAt = -1f;
    /// <summary>
    /// Distance ahead of the player to the wall's near face; 0 builds no wall.
    /// </summary>
    private float _wallAt;
    /// <summary>
    /// Time to press aim; 0 with --aim presses it in _Ready.
    /// </summary>
    private float _aimAt;
    private bool _glue;
    /// <summary>
    /// These fire only for times above 0.
    /// </summary>
    private float _solveAt = -1f, _measureAt = -1f, _handsAt = -1f;
    /// <summary>
    /// Offset applied to the socket once, in the socket's own axes.
    /// </summary>
    private Vector3 _nudge;

    public override void _Ready()
    {
        // Must come first: BuildStage reads _wallAt, _chairAt and _pitchDeg.
        ParseArgs();
        BuildStage();

        // These are static switches, so they hold for every instance of those pose classes in this
        // run.
        SupportHandPose.Trace = true;
        HandGripPose.Trace = true;
        FlashlightPose.Trace = true;
        _player = ResourceLoader.Load<PackedScene>(_female
            ? "res://Scenes/Player/PlayerFemale.tscn" : "res://Scenes/Player/Player.tscn",
            cacheMode: ResourceLoader.CacheMode.Reuse)
            .Instantiate<PlayerController>();
        _player.Name = "Player";
        AddChild(_player);
        // 5 cm above the floor's top face, which sits at y = 0.
        _player.GlobalPosition = new Vector3(0, 0.05f, 0);

        // Unknown ids, "none" among them, give no firearm, and GunHold.For gets null.
        var firearm = ItemDatabase.Has(_item) ? ItemDatabase.Get(_item).Firearm : null;
        var hold = GunHold.For(firearm);
        if (_rot is { } r) hold.SocketDegrees = r;
        if (_pos is { } p) hold.SocketPosition = p;
        // The magazine fill falls back to 17 rounds when the item has no firearm data.
        _player.UpdateHeldWeapon(_item == "none" ? null
            : new ItemStack(_item, 1, 1f, firearm?.Capacity ?? 17, FireMode.Single));
        // The flashlight joins the outfit whenever --offhand is given, on or off: "--wear=a,b
        // --offhand" dresses a, b and flashlight. With neither flag Dress is not called.
        if (_offHand is not null || _wear.Length > 0)
            _player.Dress(_offHand is not null
                ? [.._wear, "flashlight"] : _wear);
        if (_offHand is { } light) _player.SetFlashlightOn(light);
        // With --aim-at the press waits for that time in _PhysicsProcess instead.
        if (_aim && _aimAt <= 0) Input.ActionPress("aim");
        // Deferred, so the skeleton lookup runs after this setup has finished.
        if (_glue) CallDeferred(nameof(WatchGlue));
        if (_fpPitches.Count > 0)
        {
            _fpCamera = ResourceLoader.Load<PackedScene>("res://Scenes/Player/PlayerCamera.tscn",
                cacheMode: ResourceLoader.CacheMode.Reuse).Instantiate<Zalteno.Core.Actor.Player.ThirdPersonCamera>();
            // Turns off mouse capture and sets AimLag to 0 before the camera enters the tree.
            _fpCamera.CaptureMouseOnReady = false; _fpCamera.AimLag = 0f;
            AddChild(_fpCamera);
            // Follows the player; MakeCurrent takes the screen from _aimCamera.
            _fpCamera.TargetPath = _player!.GetPath();
            _fpCamera.SetFirstPerson(firstPerson: true);
            _fpCamera.Camera?.MakeCurrent();
        }
        foreach (var action in _walk) Input.ActionPress(action);
    }

    // ------------------------------------------------------------ arguments

    private void ParseArgs()
    {
        // Each argument goes through the tests below in order and takes the first that matches, so
        // "--aim" is checked exactly before "--aim-at=" and prefix tests such as "--walk" also
        // match longer flags.
        foreach (var arg in OS.GetCmdlineUserArgs())
        {
            // Everything after the first '=', or empty for bare flags such as "--walk", "--chair"
            // or "--offhand".
            var value = arg.Contains('=') ? arg[(arg.IndexOf('=') + 1)..] : string.Empty;
            if (arg.StartsWith("--rot=")) _rot = Vec(value);
            else if (arg.StartsWith("--pos=")) _pos = Vec(value);
            else if (arg.StartsWith("--item=")) _item = value;
            else if (arg.StartsWith("--fit-at=")) _fitAt = F(value);
            else if (arg == "--female") _female = true;
            else if (arg == "--aim") _aim = true;
            else if (arg.StartsWith("--aim-at=")) { _aim = true; _aimAt = F(value); }
            else if (arg == "--glue") _glue = true;
            else if (arg.StartsWith("--walk")) _walk = value.Length > 0 ? value.Split('+') : new[] { "move_forward" };
            else if (arg.StartsWith("--wear=")) _wear = value.Split(',');
            else if (arg.StartsWith("--offhand")) _offHand = value != "off";
            else if (arg.StartsWith("--pitch=")) _pitchDeg = F(value);
            else if (arg.StartsWith("--reload-at=")) _reloadAt = F(value);
            else if (arg.StartsWith("--shoot-at="))
                foreach (var part in value.Split(',')) _shootAt.Add(F(part));
            else if (arg.StartsWith("--shots="))
                foreach (var part in value.Split(','))
                {
                    // "--shots=1.5:left,2" adds (1.5, "left") and (2, "right").
                    var bits = part.Split(':');
                    _shots.Add((F(bits[0]), bits.Length > 1 ? bits[1] : "right"));
                }
            else if (arg.StartsWith("--grip-angles="))
            {
                // "--grip-angles=Pistol:10,20" names the grip, case ignored; without a colon the
                // whole value is the list for the pistol grip.
                var (grip, list) = GripAndList(value);
                HandGripPose.SetAngles(grip,
                    Array.ConvertAll(list.Split(','), F));
            }
            else if (arg.StartsWith("--thumb="))
            {
                var (grip, list) = GripAndList(value);
                var t = Array.ConvertAll(list.Split(','), F);
                // Needs at least two numbers.
                HandGripPose.SetThumbLay(grip, t[0], t[1]);
            }
            else if (arg.StartsWith("--cup-") || arg.StartsWith("--torch-"))
            {
                var which = arg.StartsWith("--cup-")
                    ? GunHold.Pistol.Cupped : GunHold.Pistol.Torch;
                // Takes the text between the hyphen that ends the prefix word and '=':
                // "--cup-wrist=…" gives "wrist", "--torch-palm=…" gives "palm". Other part names
                // fall through the switch unused.
                var part = arg[(arg.IndexOf('-', 2) + 1)..arg.IndexOf('=')];
                // A null preset is left alone.
                if (which is null) continue;
                switch (part)
                {
                    case "wrist":   which.Wrist = Vec(value); break;
                    case "fingers": which.Fingers = Vec(value); break;
                    case "palm":    which.Palm = Vec(value); break;
                }
            }
            else if (arg.StartsWith("--fist="))
            {
                var a = Array.ConvertAll(value.Split(','), F);
                // Three values in the order along, in, across.
                FlashlightPose.FistAlong = a[0]; FlashlightPose.FistIn = a[1]; FlashlightPose.FistAcross = a[2];
            }
            else if (arg.StartsWith("--grip-shift=")) _gripShift = Vec(value);
            else if (arg.StartsWith("--solve-at=")) _solveAt = F(value);
            else if (arg.StartsWith("--nudge=")) _nudge = Vec(value);
            else if (arg.StartsWith("--measure-at=")) _measureAt = F(value);
            else if (arg.StartsWith("--hands-at=")) _handsAt = F(value);
            else if (arg.StartsWith("--fp="))
            {
                // "--fp=0,30" holds 0° then 30°, photographs eye and right views at 0.8 s and 1.6
                // s, and moves the quit to 0.8 × 3 + 0.1 = 2.5 s.
                foreach (var part in value.Split(',')) _fpPitches.Add(F(part));
                for (var h = 0; h < _fpPitches.Count; h++)
                {
                    var at = FpHold * (h + 1);
                    _shots.Add((at, "eye"));
                    _shots.Add((at, "right"));
                }
                _quitAt = FpHold * (_fpPitches.Count + 1) + 0.1f;
            }
            else if (arg.StartsWith("--wall=")) _wallAt = F(value);
            else if (arg.StartsWith("--draw="))
                foreach (var part in value.Split(','))
                {
                    var bits = part.Split(':');
                    // Entries without exactly one colon are skipped.
                    if (bits.Length == 2) _draws.Add((F(bits[0]), F(bits[1])));
                }
            else if (arg.StartsWith("--bow="))
            {
                // Up to six values in fixed order; positions left off keep their current values.
                var v = Array.ConvertAll(value.Split(','), F);
                if (v.Length > 0) BowPose.HipsTurnDegrees = v[0];
                if (v.Length > 1) BowPose.SpineTurnDegrees = v[1];
                if (v.Length > 2) BowPose.ArrowBelowEye = v[2];
                if (v.Length > 3) BowPose.ArrowRight = v[3];
                if (v.Length > 4) BowPose.BowReach = v[4];
                if (v.Length > 5) BowPose.CantDegrees = v[5];
            }
            else if (arg.StartsWith("--bow-grip="))
            {
                var v = Array.ConvertAll(value.Split(','), F);
                // The first value is required, the second optional.
                BowPose.GripAlong = v[0];
                BowPose.GripIntoPalm = v.Length > 1 ? v[1] : BowPose.GripIntoPalm;
            }
            else if (arg == "--trace-trigger") _traceTrigger = true;
            else if (arg.StartsWith("--chair")) _chairAt = value.Length > 0 ? F(value) : 0.5f;
            else if (arg.StartsWith("--sit="))
            {
                var bits = value.Split('@');
                _sitPose = int.Parse(bits[0], CultureInfo.InvariantCulture);
                _sitAt = bits.Length > 1 ? F(bits[1]) : 0.5f;
            }
            else if (arg.StartsWith("--quit=")) _quitAt = F(value);
            else if (arg.StartsWith("--out=")) _out = value;
        }
        // --fp and --shots entries interleave here, so the physics loop can pull due shots from
        // the front.
        _shots.Sort((a, b) => a.at.CompareTo(b.at));
    }

    /// <summary>
    /// Invariant culture reads "0.5" the same in any locale; unparsable text throws.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Splits an optional case-insensitive grip name off the front of a list.
    /// </summary>
    private static (HandGripPose.Grip grip, string list) GripAndList(string value)
    {
        var colon = value.IndexOf(':');
        return colon >= 0
            ? (Enum.Parse<HandGripPose.Grip>(value[..colon], true), value[(colon + 1)..])
            : (HandGripPose.Grip.Pistol, value);
    }

    /// <summary>
    /// Reads the first three comma-separated numbers; fewer throws.
    /// </summary>
    private static Vector3 Vec(string s)
    {
        var parts = s.Split(',');
        return new Vector3(F(parts[0]), F(parts[1]), F(parts[2]));
    }

    // ---------------------------------------------------------------- stage

    private void BuildStage()
    {
        // Flat colour background and colour ambient light, with no sky.
        var environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.55f, 0.58f, 0.62f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.5f, 0.52f, 0.56f),
            AmbientLightEnergy = 1f,
            TonemapMode = Godot.Environment.ToneMapper.Filmic,
        };
        AddChild(new WorldEnvironment { Environment = environment });

        // A shadowed key light and a weaker unshadowed fill turned 180° from it in yaw.
        var key = new DirectionalLight3D
        {
            LightEnergy = 2f,
            ShadowEnabled = true,
            RotationDegrees = new Vector3(-50, 30, 0),
        };
        AddChild(key);
        var fill = new DirectionalLight3D
        {
            LightEnergy = 0.6f,
            RotationDegrees = new Vector3(-20, -150, 0),
        };
        AddChild(fill);

        // physics floor
        var body = new StaticBody3D { CollisionLayer = 1 };
        // The 0.2 m box is lowered by 0.1 m so its top meets the visible plane at y = 0.
        body.AddChild(new CollisionShape3D
        {
            Shape = new BoxShape3D { Size = new Vector3(20, 0.2f, 20) },
            Position = new Vector3(0, -0.1f, 0),
        });
        body.AddChild(new MeshInstance3D
        {
            Mesh = new PlaneMesh
            {
                Size = new Vector2(20, 20),
                Material = new StandardMaterial3D { AlbedoColor = new Color(0.3f, 0.32f, 0.3f) },
            },
        });
        AddChild(body);

        if (_wallAt > 0)
        {
            // a wall for the player to press against
            var wall = new StaticBody3D { CollisionLayer = 64, Position = new Vector3(0, 1.5f, -_wallAt - 0.05f) };
            wall.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(3, 3, 0.1f) } });
            wall.AddChild(new MeshInstance3D
            {
                Mesh = new BoxMesh
                {
                    Size = new Vector3(3, 3, 0.1f),
                    Material = new StandardMaterial3D { AlbedoColor = new Color(0.55f, 0.42f, 0.3f) },
                },
            });
            AddChild(wall);
        }

        if (_chairAt >= 0)
        {
            // a chair and a table, built the way the worldgen builds furniture
            _chair = new FurniturePlacement(0, FurnitureKind.Chair, "kitchen",
                0.3f, 0f, -0.7f, 0f, -1f);
            var table = new FurniturePlacement(1, FurnitureKind.Table, "kitchen",
                0.65f, 0f, -1.38f, 0f, 1f);
            foreach (var placement in new[] { _chair, table })
                AddChild(FurnitureArt.Build(1, placement, true, _ => false,
                    new List<FurnitureCompartment>()));
        }

        // a red post on the centre line, down range
        AddChild(new MeshInstance3D
        {
            Mesh = new BoxMesh
            {
                Size = new Vector3(0.1f, 3, 0.1f),
                Material = new StandardMaterial3D { AlbedoColor = new Color(0.8f, 0.2f, 0.2f) },
            },
            Position = new Vector3(0, 1.5f, -8),
        });

        // On-screen camera 2.4 m behind the player, raised and to the right; --pitch tilts it.
        _aimCamera = new Camera3D { Current = true, Position = new Vector3(0.45f, 1.85f, 2.4f) };
        AddChild(_aimCamera);
        _aimCamera.RotationDegrees = new Vector3(_pitchDeg, 0, 0);

        // Always-updating render target, so the texture holds the latest drawn frame when a photo
        // is saved.
        _photo = new SubViewport { Size = new Vector2I(900, 900), RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        AddChild(_photo);
        _photoCamera = new Camera3D { Fov = 35 };
        _photo.AddChild(_photoCamera);
        // Current only inside the SubViewport, which draws the same world as its parent unless
        // given its own.
        _photoCamera.MakeCurrent();
    }

    /// <summary>
    /// async void: each await hands control back to the engine, and ticks arriving meanwhile leave
    /// at the _busy test.
    /// </summary>
    public override async void _PhysicsProcess(double delta)
    {
        if (_player is null || _busy) return;
        // Every timed event below fires once, on the tick whose step crosses its time (was < at ≤
        // _elapsed): with 1/60 s ticks, an event at 0.8 s fires on the tick that moves the clock
        // from about 0.783 to 0.8.
        var was = _elapsed;
        _elapsed += (float)delta;
        if (_fpCamera is not null) _fpCamera.SetAngles(0, Mathf.DegToRad(FpPitchNow()));
        foreach (var (at, start) in _draws)
            if (was < at && _elapsed >= at) _player.DrawOverride = start;
        foreach (var at in _shootAt)
            if (was < at && _elapsed >= at) _player.PlayRemoteShot(Vector3.Zero, new Vector3(0, 1.4f, -8), Vector3.Back, 3);

        // how far the trigger has moved and how far the fingertip is from it
        if (_traceTrigger && _shootAt.Exists(at => _elapsed >= at - 0.02f && _elapsed <= at + 0.4f))
            if (_player.HeldTrigger is { } trig
                && _player.FindChild("GeneralSkeleton", true, false) is Skeleton3D rig)
            {
                var bone = rig.FindBone("RightIndexDistal");
                var tip = rig.GlobalTransform * rig.GetBoneGlobalPose(bone).Origin;
                var travel = (_player.HeldTriggerRest - trig.Position).Length() * 1000f;
                GD.Print($"[poselab] t={_elapsed:0.000} trigger back {travel:0.0} mm, " +
                         $"fingertip-trigger {(tip - trig.GlobalPosition).Length() * 1000:0} mm " +
                         $"trig={trig.GetInstanceId()} at {trig.GlobalPosition:0.000} tip {tip:0.000} vis {trig.IsVisibleInTree()}");
            }
        if (_chairAt >= 0 && was < _chairAt && _elapsed >= _chairAt)
        {
            _player.EnterChair(1, FurnitureChair.SitPose(_chair));
            GD.Print($"[poselab] on the chair at {_player.GlobalPosition}");
        }
        // One dump at 1.9 s whenever a chair was built: bone positions, furniture part sizes, and
        // the model's forward as the -Z of its basis.
        if (_chairAt >= 0 && was < 1.9f && _elapsed >= 1.9f
            && _player.FindChild("GeneralSkeleton", true, false) is Skeleton3D bones)
        {
            foreach (var name in new[] { "Hips", "Head", "LeftLowerLeg", "LeftFoot" })
                GD.Print($"[poselab] {name} at {bones.GlobalTransform * bones.GetBoneGlobalPose(bones.FindBone(name)).Origin}");
            foreach (var node in FindChildren("Furniture*"))
                foreach (var child in node.GetChildren())
                    if (child is MeshInstance3D m)
                        GD.Print($"[poselab] {node.Name} part {m.GetAabb().Size} at {m.GlobalPosition}");
            GD.Print($"[poselab] model forward {-((_player.FindChild("Model", true, false) as Node3D)?.GlobalBasis.Z)}");
        }
        if (_sitPose > 0 && was < _sitAt && _elapsed >= _sitAt)
            GD.Print($"[poselab] sit pose {_sitPose}: {(_player.SitOnGroundInPose(_sitPose) ? "sat" : "could not sit")}");
        if (was < _reloadAt && _elapsed >= _reloadAt)
            _player.PlayRemoteReload(racks: true);
        if (_solveAt > 0 && was < _solveAt && _elapsed >= _solveAt) SolveSocket();
        if (_fitAt > 0 && was < _fitAt && _elapsed >= _fitAt) FitToFist();
        // Retried every tick until SocketOffset exists, then cleared so it applies once. The
        // offset is turned by the socket's basis, so it moves along the socket's own axes; a
        // female run writes the female position when the hold has one.
        if (_nudge != Vector3.Zero)
        {
            if (_player.FindChild("SocketOffset", true, false) is Node3D off)
            {
                off.Position += off.Basis * _nudge;
                if (_female && _player.Hold.FemaleSocketPosition is not null)
                    _player.Hold.FemaleSocketPosition = off.Position;
                else
                    _player.Hold.SocketPosition = off.Position;
                GD.Print($"LAB nudged socket pos = new({off.Position.X:0.000}f, {off.Position.Y:0.000}f, {off.Position.Z:0.000}f)");
                _nudge = Vector3.Zero;
            }
        }
        if (_aimAt > 0 && was < _aimAt && _elapsed >= _aimAt) Input.ActionPress("aim");
        if (_measureAt > 0 && was < _measureAt && _elapsed >= _measureAt) MeasureFist();
        if (_handsAt > 0 && was < _handsAt && _elapsed >= _handsAt) MeasureHands();

        // Takes every due shot; shots due at the same time are photographed one after another with
        // the clock held.
        while (_shots.Count > 0 && _elapsed >= _shots[0].at)
        {
            (float at, string view) shot = _shots[0];
            _shots.RemoveAt(0);
            _busy = true;
            Aim(shot.view);
            // several frames, so the aim has been drawn before the picture is taken
            for (var settle = 0; settle < 4; settle++)
            {
                Aim(shot.view);
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            }
            var path = $"{_out}_{shot.at.ToString("0.00", CultureInfo.InvariantCulture)}_{shot.view}.png";
            var result = _photo!.GetTexture().GetImage().SavePng(path);
            var muzzle = _player.FindChild("Muzzle", true, false) as Node3D;
            // Barrel elevation in degrees from the Y component of the muzzle's Y axis: an axis of
            // (0, 0.5, -0.866) gives 30°. The clamp keeps asin in its domain against rounding; no
            // muzzle gives NaN.
            var barrelOffView = muzzle is null ? double.NaN
                : Mathf.RadToDeg(Mathf.Asin(Mathf.Clamp(muzzle.GlobalTransform.Basis.Y.Normalized().Y, -1d, 1d)));
            GD.Print($"LAB shot {path} {result} aiming={_player.IsAiming} " +
                     $"raised={_player.GunRaised} " +
                     $"reload={_player.ReloadProgress:0.00} " +
                     $"pitch={Mathf.RadToDeg(_player.AimPitch):0.0} " +
                     $"barrel={barrelOffView:0.0}" + SupportReport() + FpReport());
            // The next tick resumes the clock.
            _busy = false;
        }

        // Also reached after the photo continuation, so a run can quit right after its last shot.
        if (_elapsed >= _quitAt)
        {
            // Releases every action pressed earlier.
            Input.ActionRelease("aim");
            foreach (var action in _walk) Input.ActionRelease(action);
            GetTree().Quit();
        }
    }

    // Points the photo camera for the named view: the first-person eye, a close look at a marked
    // part of the held kit, the feet, or one of the fixed angles around the chest.
    private void Aim(string view)
    {
        // "eye" only copies the first-person camera when one exists; otherwise it falls through to
        // the default right-side chest view.
        if (view == "eye" && _fpCamera?.Camera is { } eye)
        {
            _photoCamera!.GlobalTransform = eye.GlobalTransform;
            _photoCamera.Fov = eye.Fov;
            return;
        }
        _photoCamera!.Fov = 35;
        // The chest point uses world axes and does not turn with the player.
        var chest = _player!.GlobalPosition + new Vector3(0, 1.35f, -0.25f);
        var marker = view.StartsWith("sup-") ? _player.FindChild("SupportWrist", true, false) as Node3D
            : view.StartsWith("grip-") ? _player.FindChild("SocketOffset", true, false) as Node3D
            : view.StartsWith("watch-") ? _player.FindChild("Watch", true, false) as Node3D
            : view.StartsWith("off-") ? _player.FindChild("OffHandFlashlight", true, false) as Node3D
            : null;
        if (marker is not null)
        {
            var at = marker.GlobalPosition;
            // The suffix after the first hyphen picks a side 0.5 m from the marker; unknown
            // suffixes give the right side (+X).
            var side = view[(view.IndexOf('-') + 1)..] switch
            {
                "left" => new Vector3(-0.5f, 0.05f, 0),
                "top" => new Vector3(0, 0.5f, 0.02f),
                "under" => new Vector3(0.02f, -0.5f, 0),
                "back" => new Vector3(0, 0.05f, 0.5f),
                "front" => new Vector3(0, 0.05f, -0.5f),
                _ => new Vector3(0.5f, 0.05f, 0),
            };
            _photoCamera.GlobalPosition = at + side;
            // For top and under the camera looks almost straight down or up, where Up would nearly
            // parallel the view direction, so Forward serves as the up vector.
            _photoCamera.LookAt(at, Mathf.Abs(side.Y) > 0.3f ? Vector3.Forward : Vector3.Up);
            return;
        }
        if (view.StartsWith("floor-"))
        {
            // Aims lower at a standing player (0.35 m) than at one on a chair (0.6 m).
            var low = _player.GlobalPosition + new Vector3(0, _chairAt >= 0 ? 0.6f : 0.35f, -0.1f);
            // Drops the "floor-" prefix; unknown names view from the right.
            var from = view[6..] switch
            {
                "front" => new Vector3(0, 0.5f, -2.6f),
                "left" => new Vector3(-2.6f, 0.4f, 0),
                "three" => new Vector3(1.8f, 1.4f, -1.8f),
                _ => new Vector3(2.6f, 0.4f, 0),
            };
            _photoCamera.GlobalPosition = low + from;
            _photoCamera.LookAt(low, Vector3.Up);
            return;
        }
        // Fixed views around the chest; any other name, "right" included, views from 2.4 m to the
        // right.
        var (offset, target) = view switch
        {
            "left" => (new Vector3(-2.4f, 0.1f, 0), chest),
            "front" => (new Vector3(0.3f, 0.1f, -2.8f), chest),
            "back" => (new Vector3(0.6f, 0.4f, 2.6f), chest),
            "top" => (new Vector3(0.01f, 2.8f, 0), chest),
            "hand" => (new Vector3(1, 0.25f, -0.9f), chest + new Vector3(0.15f, 0.05f, -0.35f)),
            "far" => (new Vector3(3.5f, 0.6f, 1.5f), chest + new Vector3(0, -0.4f, -1.5f)),
            _ => (new Vector3(2.4f, 0.1f, 0), chest),
        };
        _photoCamera.GlobalPosition = chest + offset;
        _photoCamera.LookAt(target, view == "top" ? Vector3.Forward : Vector3.Up);
    }

    // The left hand's position in the right hand's space at the last skeleton update.
    private Vector3? _lastGlue;

    /// <summary>
    /// Subscribes once to SkeletonUpdated; if the skeleton is not found when this deferred call
    /// runs, nothing subscribes and it is not retried. Both bone poses are in skeleton space, so
    /// the inverse of the right-hand pose times the left-hand origin gives the left hand in the
    /// right hand's frame, and drift is its movement between updates in millimetres.
    /// </summary>
    private void WatchGlue()
    {
        // The left hand, in the right hand's space, every skeleton update, and how far it moved.
        if (_player?.FindChild("GeneralSkeleton", true, false) is not Skeleton3D skeleton)
            return;
        var left = skeleton.FindBone("LeftHand");
        var right = skeleton.FindBone("RightHand");
        skeleton.SkeletonUpdated += () =>
        {
            var pose = skeleton.GetBoneGlobalPose(right);
            var leftArm = pose.AffineInverse() * skeleton.GetBoneGlobalPose(left).Origin;
            var drift = _lastGlue is { } last ? (leftArm - last).Length() * 1000f : 0f;
            _lastGlue = leftArm;
            GD.Print($"GLUE t={_elapsed:0.000} raised={_player.GunRaised} " +
                     $"leftInRight={leftArm.Snapped(Vector3.One * 0.001f)} moved={drift:0.0}mm " +
                     $"rightWorld={(skeleton.GlobalTransform * pose.Origin).Snapped(Vector3.One * 0.001f)}");
        };
    }

    // The support hand pose's influence, whether it has a goal, and how far the left wrist is
    // from its marker.
    private string SupportReport()
    {
        // Empty string unless the marker, the pose node and its parent skeleton all exist.
        if (_player!.FindChild("SupportWrist", true, false) is not Node3D marker
            || _player.FindChild("SupportHandPose", true, false) is not SupportHandPose pose
            || pose.GetParent() is not Skeleton3D bones)
            return string.Empty;
        var wrist = bones.GlobalTransform * bones.GetBoneGlobalPose(bones.FindBone("LeftHand")).Origin;
        return $" support: influence={pose.Influence:0.00} " +
               $"goal={(pose.WristInHand is null ? "none" : "set")} " +
               $"wrist-to-marker={wrist.DistanceTo(marker.GlobalPosition) * 1000:0} mm";
    }

    // Solves the socket rotation that turns the hand onto a fixed basis, applies it and prints it;
    // with a grip shift, also moves the socket by that world offset.
    private void SolveSocket()
    {
        // Needs both WeaponAttachment and SocketOffset; prints an error and changes nothing
        // otherwise.
        if (_player!.FindChild("WeaponAttachment", true, false) is not Node3D hand
            || _player.FindChild("SocketOffset", true, false) is not Node3D socket)
        {
            GD.PrintErr("LAB no hand socket");
            return;
        }
        var elbowToHand = Vector3.Forward;
        var top = -Vector3.Up;
        // Basis columns X = (0,-1,0), Y = (0,0,-1) and Z = top × forward = (1,0,0): a right-handed
        // rotation with the hand's X pointing down and Y pointing ahead.
        var want = new Basis(top, elbowToHand, top.Cross(elbowToHand));
        var current = hand.GlobalTransform.Basis.Orthonormalized();
        // current⁻¹ · want is the rotation that, applied after the hand's current world basis,
        // gives want. The result depends on the pose at the call, which is why --solve-at picks
        // the time.
        var local = (current.Inverse() * want).Orthonormalized();
        // YXZ is the order Node3D rotations use by default, so writing these degrees reproduces
        // the rotation.
        var degrees = local.GetEuler(EulerOrder.Yxz) * (180 / Mathf.Pi);
        _player.Hold.SocketDegrees = degrees;
        socket.RotationDegrees = degrees;
        GD.Print($"LAB solved socket rot = new({degrees.X:0.0}f, {degrees.Y:0.0}f, {degrees.Z:0.0}f)");
        if (_gripShift != Vector3.Zero)
        {
            // shift the grip by a world offset without rotating anything
            var world = socket.GlobalPosition + _gripShift;
            // The shifted world point expressed in the hand node's local space, written as the
            // socket position.
            var offset = hand.GlobalTransform.AffineInverse() * world;
            _player.Hold.SocketPosition = offset;
            socket.Position = offset;
            GD.Print($"LAB solved socket pos = new({offset.X:0.000}f, {offset.Y:0.000}f, {offset.Z:0.000}f)");
        }
    }

    /// <summary>
    /// Set by --grip-shift; zero skips the shift in SolveSocket.
    /// </summary>
    private Vector3 _gripShift;

    // Where the hands' bones sit, in the right hand's space.
    private void MeasureHands()
    {
        // fromHand is the inverse of the RightHand bone's skeleton-space pose; bones not found are
        // skipped.
        if (_player!.Skeleton is not { } skeleton) return;
        var fromHand = skeleton.GetBoneGlobalPose(skeleton.FindBone("RightHand")).AffineInverse();
        foreach (var name in new[] { "LeftHand", "LeftMiddleProximal", "LeftMiddleDistal",
            "LeftThumbDistal", "RightMiddleProximal", "RightLittleProximal", "RightIndexProximal",
            "RightThumbDistal" })
        {
            var bone = skeleton.FindBone(name);
            if (bone < 0) continue;
            var at = fromHand * skeleton.GetBoneGlobalPose(bone).Origin;
            GD.Print($"LAB hands {name,-22} {at.Snapped(Vector3.One * 0.001f)}");
        }
    }

    // The right hand's bones in the socket's space, the head and neck axes, and the held meshes'
    // extents.
    private void MeasureFist()
    {
        // Needs SocketOffset to have the skeleton as its grandparent.
        if (_player!.FindChild("SocketOffset", true, false) is not Node3D socket
            || socket.GetParent()?.GetParent() is not Skeleton3D skeleton)
        {
            GD.PrintErr("LAB nothing to measure");
            return;
        }
        var handLocal = socket.GlobalTransform.AffineInverse();
        for (var i = 0; i < skeleton.GetBoneCount(); i++)
        {
            var name = skeleton.GetBoneName(i);
            // Keeps bones named Right… that also name the hand or a finger.
            if (!name.StartsWith("Right") || !(name.Contains("Hand") || name.Contains("Thumb")
                || name.Contains("Index") || name.Contains("Middle") || name.Contains("Ring")
                || name.Contains("Little"))) continue;
            var world = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(i).Origin;
            GD.Print($"LAB bone {name,-28} {(handLocal * world).Snapped(Vector3.One * 0.001f)}");
        }
        // the head and neck axes in skeleton space
        foreach (var name in new[] { "Head", "Neck" })
        {
            var bone = skeleton.FindBone(name);
            if (bone < 0) continue;
            // Orthonormalized so scale does not skew the printed axes.
            var basis = skeleton.GetBoneGlobalPose(bone).Basis.Orthonormalized();
            GD.Print($"LAB {name} in skeleton space: X={basis.X.Snapped(Vector3.One * 0.01f)} " +
                     $"Y={basis.Y.Snapped(Vector3.One * 0.01f)} Z={basis.Z.Snapped(Vector3.One * 0.01f)}");
        }
        // the held meshes' extent in the socket's space
        foreach (var mesh in socket.FindChildren("*", nameof(MeshInstance3D), true, false).Cast<MeshInstance3D>())
        {
            // Transforming the AABB gives a box that encloses the mesh in socket space.
            var aabb = handLocal * mesh.GlobalTransform * mesh.GetAabb();
            GD.Print($"LAB mesh {mesh.Name} from {aabb.Position.Snapped(Vector3.One * 0.001f)} " +
                     $"to {aabb.End.Snapped(Vector3.One * 0.001f)}");
        }
    }

    // ----------------------------------------------------------- fist fit

    // Sets the socket to the rifle's measured place in the fist, turned from the builder's axes
    // into the model's, and prints the socket it gives.
    private void FitToFist()
    {
        if (_player!.FindChild("SocketOffset", true, false) is not Node3D socket)
        {
            GD.PrintErr("LAB no hand socket");
            return;
        }
        // BuilderToModel is multiplied on the right, so it turns the socket's own axes before
        // RifleInFist's basis applies.
        socket.Transform = new Transform3D(RifleInFist.Basis * BuilderToModel, RifleInFist.Origin);
        // Copied into the hold so it carries the fitted values.
        _player.Hold.SocketPosition = socket.Position;
        _player.Hold.SocketDegrees = socket.RotationDegrees;
        GD.Print($"LAB fitted socket pos = new({socket.Position.X:0.000}f, {socket.Position.Y:0.000}f, {socket.Position.Z:0.000}f) " +
                 $"rot = new({socket.RotationDegrees.X:0.0}f, {socket.RotationDegrees.Y:0.0}f, {socket.RotationDegrees.Z:0.0}f)");
    }

    /// <summary>
    /// Fixed transform for FitToFist: its basis is combined with BuilderToModel and its origin
    /// becomes the socket position.
    /// </summary>
    private static readonly Transform3D RifleInFist = new(
        new Basis(new Vector3(0.94210f, 0.33528f, 0.00582f), new Vector3(0.02118f, -0.04218f, -0.99889f),
            new Vector3(-0.33466f, 0.94118f, -0.04684f)),
        new Vector3(0.0135f, 0.10879f, -0.01032f));

    /// <summary>
    /// Columns (0,1,0), (0,0,-1) and (-1,0,0): a pure rotation with determinant 1, so (1,0,0)
    /// becomes (0,1,0) and there is no scaling.
    /// </summary>
    private static readonly Basis BuilderToModel = new(new Vector3(0, 1, 0), new Vector3(0, 0, -1),
        new Vector3(-1, 0, 0));
}
