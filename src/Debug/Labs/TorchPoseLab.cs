/*
 * Builds a small lit stage with an orbit camera, loads a character playing a retargeted idle loop,
 * and hangs a torch from a socket that follows the RightHand bone. A TorchCarryPose node under the
 * skeleton is then adjusted from the keyboard. One of five value blocks is selected at a time, and
 * IJKL/UO step that block's components. The HUD mirrors the current values, and P prints them as
 * C# initialiser lines. The socket offset and rotation are kept in fields and pushed to the socket
 * node whenever they change.
 */
using Godot;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Actor.Rigging;

namespace Zalteno.Core.Debug.Labs;

/// <summary>
/// Offline tuning bench for the hand-carried torch. Loads the character, runs the
/// game's Idle A clip, attaches the torch under a socket on the RightHand bone,
/// and applies a TorchCarryPose whose knobs are live-tweaked.
/// </summary>
public partial class TorchPoseLab : Node3D
{
    private const string CharacterPath = "res://Assets/Models/Characters/PlayerFemale.glb";
    private const string IdlePath      = "res://Assets/Animation/Mesh2Motion/Idle A.glb";
    private const string TorchModelPath = "res://Assets/Items/torch/torch.glb";

    private Skeleton3D _skeleton;
    private TorchCarryPose _pose;
    private Node3D _torch;
    private Node3D _socket;
    private Label _hud;
    private Node3D _camPivot;
    private Camera3D _camera;
    /// <summary>
    /// Socket offset in metres in the RightHand attachment's space; block 5 edits it and it is
    /// copied to _socket.Position.
    /// </summary>
    private Vector3 _socketPos = new(0.10f, 0.08f, 0.04f);
    /// <summary>
    /// Socket Euler rotation in degrees, changed only by SocketNudge and copied to
    /// _socket.RotationDegrees.
    /// </summary>
    private Vector3 _socketDeg = new(105f, -60f, -495f);
    private float _camDistance = 2.6f;
    /// <summary>
    /// Both components are in radians; pitch is clamped to ±1.4 wherever it changes.
    /// </summary>
    private Vector2 _camRot = new(0.15f, 0.10f);            // yaw, pitch
    /// <summary>
    /// True while the left mouse button is held, so mouse motion orbits only during a drag.
    /// </summary>
    private bool _drag;

    private static readonly string[] BoneOrder =
    {
        "RightShoulder", "RightUpperArm", "RightLowerArm", "RightHand"
    };

    public override void _Ready()
    {
        // The order matters: UpdateCamera needs the camera from BuildStage, and RefreshHud needs
        // both _hud and the _pose created in LoadCharacter.
        BuildStage();
        LoadCharacter();
        BuildHud();
        UpdateCamera();
        RefreshHud();
    }

    // ───────────────────────────────── scene ─────────────────────────────────

    private void BuildStage()
    {
        var env = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.13f, 0.14f, 0.16f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.42f, 0.44f, 0.50f),
            AmbientLightEnergy = 0.9f,
            TonemapMode = Godot.Environment.ToneMapper.Filmic,
        };
        AddChild(new WorldEnvironment { Environment = env });

        var sun = new DirectionalLight3D
        {
            LightEnergy = 2.2f,
            ShadowEnabled = true,
            RotationDegrees = new Vector3(-42f, 35f, 0f),
        };
        AddChild(sun);
        AddChild(new DirectionalLight3D { LightEnergy = 0.7f, RotationDegrees = new Vector3(20f, -135f, 0f) });

        var floor = new PlaneMesh { Size = new Vector2(12f, 12f) };
        floor.Material = new StandardMaterial3D { AlbedoColor = new Color(0.18f, 0.20f, 0.23f), Roughness = 0.9f };
        AddChild(new MeshInstance3D { Mesh = floor });

        // Orbit centre; yaw turns this pivot while pitch and distance place the camera inside it.
        _camPivot = new Node3D { Position = new Vector3(0f, 1.15f, 0f) }; // ~chest height
        AddChild(_camPivot);
        _camera = new Camera3D { Current = true, Fov = 40f };
        _camPivot.AddChild(_camera);
    }

    private void LoadCharacter()
    {
        var root = ResourceLoader.Load<PackedScene>(CharacterPath).Instantiate<Node3D>();
        root.Name = "Character";
        AddChild(root);

        _skeleton = FindSkeleton(root);
        if (_skeleton == null)
        {
            GD.PrintErr("TorchPoseLab: no Skeleton3D under the character");
            return;
        }
        // Path from the character root to its skeleton, handed to HumanoidClip.Retarget.
        string relRoot = (string)root.GetPathTo(_skeleton);

        // the game's Idle A clip, retargeted onto the character's skeleton
        var player = new AnimationPlayer { Name = "LabAnim" };
        // Added under the character root, which is the AnimationPlayer's default root node, so
        // track paths resolve from there.
        root.AddChild(player);
        var lib = new AnimationLibrary();
        // The clip scene is only instantiated to read its first animation and is freed once that
        // has been copied out.
        var clipScene = ResourceLoader.Load<PackedScene>(IdlePath).Instantiate();
        var clipPlayer = FindChildOfType<AnimationPlayer>(clipScene);
        if (clipPlayer != null && clipPlayer.GetAnimationList().Length > 0)
        {
            var src = clipPlayer.GetAnimation(clipPlayer.GetAnimationList()[0]);
            // The clip is duplicated so that retargeting edits a private copy rather than the
            // loaded resource.
            var anim = (src.Duplicate() as Animation) ?? src;
            HumanoidClip.Retarget(anim, _skeleton, relRoot);
            anim.LoopMode = Animation.LoopModeEnum.Linear;
            lib.AddAnimation("idle", anim);
        }
        clipScene.QueueFree();
        // An empty library name lets the clip be played as plain "idle".
        player.AddAnimationLibrary("", lib);
        if (lib.HasAnimation("idle")) player.Play("idle");

        // torch socket + torch under the RightHand bone
        if (_skeleton.FindBone("RightHand") >= 0)
        {
            var attach = new BoneAttachment3D { Name = "Attach", BoneName = "RightHand" };
            _skeleton.AddChild(attach);
            _socket = new Node3D { Name = "Socket", Position = _socketPos, RotationDegrees = _socketDeg };
            attach.AddChild(_socket);
            _torch = ResourceLoader.Load<PackedScene>(TorchModelPath).Instantiate<Node3D>();
            _torch.Name = "Torch";
            DisableShadows(_torch);
            _socket.AddChild(_torch);
            // Runs after parenting, but it only depends on transforms inside the torch model.
            AlignToHandle(_torch);
        }

        // The pose is created even without a hand socket, so arm tuning still works.
        _pose = new TorchCarryPose { Name = "TorchCarryPose", Influence = 1f };
        _skeleton.AddChild(_pose);

        DumpArmRest();
    }

    /// <summary>
    /// Moves the model so that its "Handle" node lands on the socket origin: the model's
    /// transform becomes the inverse of the Handle's transform relative to the model.
    /// Does nothing if the model has no Handle node.
    /// </summary>
    private static void AlignToHandle(Node3D model)
    {
        var handle = model.FindChild("Handle", true, false) as Node3D;
        if (handle == null) return;

        var global = Transform3D.Identity;
        // Walks from Handle up to, but not including, the model, prepending each parent so the
        // result is the Handle's transform in model space. For example, a Handle at (0, -0.3, 0)
        // moves the model to (0, 0.3, 0).
        for (Node n = handle; n != null && n != model; n = n.GetParent())
            if (n is Node3D n3) global = n3.Transform * global;
        model.Transform = global.AffineInverse();
    }

    /// <summary>
    /// Logs the rest transforms of the right arm bones, with Euler angles converted from radians to
    /// degrees. Missing bones are reported rather than skipped silently.
    /// </summary>
    private void DumpArmRest()
    {
        if (_skeleton == null) return;
        GD.Print("=== right arm rest (local) ===");
        foreach (string name in BoneOrder)
        {
            int i = _skeleton.FindBone(name);
            if (i < 0) { GD.Print($"  {name}: MISSING"); continue; }
            Transform3D rest = _skeleton.GetBoneRest(i);
            Vector3 euler = rest.Basis.GetEuler() * (180f / Mathf.Pi);
            GD.Print($"  {name}: origin={rest.Origin.Snapped(Vector3.One * 0.0001f)} eulerXYZdeg={euler.Snapped(Vector3.One * 0.1f)}");
        }
    }

    // ───────────────────────────────── input ─────────────────────────────────

    private int _sel;           // 0..4 : which block IJKL/UO address
    private bool _influenceOn = true;

    public override void _Process(double delta)
    {
    }

    public override void _UnhandledInput(InputEvent ev)
    {
        // With no pose, which happens when the skeleton was not found, every input is ignored,
        // camera controls included.
        if (_pose == null) return;

        // ---- camera ----------------------------------------------------
        if (ev is InputEventMouseButton mb)
        {
            // Each wheel notch moves the camera by 0.2 m, clamped to 0.8–6 m; for example, 2.6
            // becomes 2.4 on WheelUp.
            if (mb.ButtonIndex == MouseButton.Left) _drag = mb.Pressed;
            else if (mb.ButtonIndex == MouseButton.WheelUp && mb.Pressed) { _camDistance = Mathf.Max(0.8f, _camDistance - 0.2f); UpdateCamera(); }
            else if (mb.ButtonIndex == MouseButton.WheelDown && mb.Pressed) { _camDistance = Mathf.Min(6f, _camDistance + 0.2f); UpdateCamera(); }
            return;
        }
        if (ev is InputEventMouseMotion mm && _drag)
        {
            _camRot.X += mm.Relative.X * 0.01f;
            _camRot.Y = Mathf.Clamp(_camRot.Y + mm.Relative.Y * 0.01f, -1.4f, 1.4f);
            UpdateCamera();
            return;
        }
        // Only fresh key presses pass; releases and auto-repeat are dropped.
        if (ev is not InputEventKey k || !k.Pressed || k.Echo) return;

        float step = k.ShiftPressed ? 0.02f : 0.06f;   // aim targets
        float step2 = k.ShiftPressed ? 5f : 15f;        // degrees (hand, rolls)
        float step3 = k.ShiftPressed ? 0.002f : 0.005f; // metres (socket)
        bool handled = true;

        switch (k.Keycode)
        {
            // Tab cycles the blocks 0→4 and wraps back to 0.
            case Key.Tab: _sel = (_sel + 1) % 5; break;
            case Key.Key1: _sel = 0; break;
            case Key.Key2: _sel = 1; break;
            case Key.Key3: _sel = 2; break;
            case Key.Key4: _sel = 3; break;
            case Key.Key5: _sel = 4; break;

            case Key.I: Axis(0,  _sel < 2 ? step : _sel == 4 ? step3 : step2); break;
            case Key.K: Axis(0, _sel < 2 ? -step : _sel == 4 ? -step3 : -step2); break;
            case Key.J: Axis(1,  _sel < 2 ? step : _sel == 4 ? step3 : step2); break;
            case Key.L: Axis(1, _sel < 2 ? -step : _sel == 4 ? -step3 : -step2); break;
            case Key.U: Axis(2,  _sel < 2 ? step : _sel == 4 ? step3 : step2); break;
            case Key.O: Axis(2, _sel < 2 ? -step : _sel == 4 ? -step3 : -step2); break;

            // Camera keys clear handled because the HUD shows no camera values, so there is
            // nothing to refresh.
            case Key.Left:  _camRot.X -= 0.35f; UpdateCamera(); handled = false; break;
            case Key.Right: _camRot.X += 0.35f; UpdateCamera(); handled = false; break;
            case Key.Up:    _camRot.Y = Mathf.Clamp(_camRot.Y - 0.2f, -1.4f, 1.4f); UpdateCamera(); handled = false; break;
            case Key.Down:  _camRot.Y = Mathf.Clamp(_camRot.Y + 0.2f, -1.4f, 1.4f); UpdateCamera(); handled = false; break;

            // The bracket, semicolon/apostrophe and minus/equal key pairs rotate the socket by 15°
            // around X, Y and Z.
            case Key.Bracketleft:    SocketNudge(new Vector3(-15f, 0, 0)); break;
            case Key.Bracketright:   SocketNudge(new Vector3(15f, 0, 0)); break;
            case Key.Semicolon:      SocketNudge(new Vector3(0, -15f, 0)); break;
            case Key.Apostrophe:     SocketNudge(new Vector3(0, 15f, 0)); break;
            case Key.Minus:          SocketNudge(new Vector3(0, 0, -15f)); break;
            case Key.Equal:          SocketNudge(new Vector3(0, 0, 15f)); break;

            case Key.Key0:
                // Switches the pose between full influence and none, leaving the idle clip alone.
                _influenceOn = !_influenceOn;
                _pose.Influence = _influenceOn ? 1f : 0f;
                break;
            case Key.T:
                if (_torch != null) _torch.Visible = !_torch.Visible;
                break;
            case Key.P:
                PrintValues();
                handled = false;
                break;
            default:
                handled = false;
                break;
        }
        if (handled) RefreshHud();
    }

    /// <summary>
    /// Adds d to component comp of the selected block. Vector properties are read, changed and
    /// written back because Vector3 is a value type, so editing the returned copy alone would
    /// change nothing.
    /// </summary>
    private void Axis(int comp, float d)
    {
        switch (_sel)
        {
            case 0:
            {
                var v = _pose.AimUpperArm; v[comp] += d; _pose.AimUpperArm = v;
                break;
            }
            case 1:
            {
                var v = _pose.AimLowerArm; v[comp] += d; _pose.AimLowerArm = v;
                break;
            }
            case 2:
            {
                var v = _pose.HandDeg; v[comp] += d;
                // Hand angles are kept on whole degrees.
                _pose.HandDeg = v.Snapped(Vector3.One * 1f);
                break;
            }
            case 3:
                // Block 4 uses only I/K for the upper roll and J/L for the lower roll; U/O has no
                // effect here.
                if (comp == 0) _pose.UpperArmRollDeg = Mathf.Snapped(_pose.UpperArmRollDeg + d, 1f);
                else if (comp == 1) _pose.LowerArmRollDeg = Mathf.Snapped(_pose.LowerArmRollDeg + d, 1f);
                break;
            case 4:
            {
                var v = _socketPos; v[comp] += d;
                // Kept on millimetres, then copied to the socket node when one exists.
                _socketPos = v.Snapped(Vector3.One * 0.001f);
                if (_socket != null) _socket.Position = _socketPos;
                break;
            }
        }
    }

    private void SocketNudge(Vector3 d)
    {
        // There is no fine variant; every nudge is 15°, snapped to whole degrees.
        _socketDeg = (_socketDeg + d).Snapped(Vector3.One * 1f);
        if (_socket != null) _socket.RotationDegrees = _socketDeg;
    }

    private void PrintValues()
    {
        GD.Print($"socket pos = new({F(_socketPos.X)}, {F(_socketPos.Y)}, {F(_socketPos.Z)});");
        GD.Print($"socket rot = new({F(_socketDeg.X)}, {F(_socketDeg.Y)}, {F(_socketDeg.Z)});");
        GD.Print(
            $"AimUpperArm = new({F(_pose.AimUpperArm.X)}, {F(_pose.AimUpperArm.Y)}, {F(_pose.AimUpperArm.Z)});\n" +
            $"AimLowerArm = new({F(_pose.AimLowerArm.X)}, {F(_pose.AimLowerArm.Y)}, {F(_pose.AimLowerArm.Z)});\n" +
            $"HandDeg = new({F(_pose.HandDeg.X)}, {F(_pose.HandDeg.Y)}, {F(_pose.HandDeg.Z)});\n" +
            $"UpperArmRollDeg = {F(_pose.UpperArmRollDeg)};  LowerArmRollDeg = {F(_pose.LowerArmRollDeg)};");
    }

    /// <summary>
    /// Two decimals plus an "f" suffix, so the printed lines can be pasted back as C# float
    /// literals.
    /// </summary>
    private static string F(float v) => $"{v:0.00}f";

    // ───────────────────────────────── hud ──────────────────────────────────

    private void BuildHud()
    {
        var layer = new CanvasLayer();
        AddChild(layer);
        _hud = new Label
        {
            Position = new Vector2(16, 12),
            Theme = null, // Godot default theme
        };
        _hud.AddThemeColorOverride("font_color", new Color(1f, 1f, 1f));
        _hud.AddThemeFontSizeOverride("font_size", 15);
        layer.AddChild(_hud);
    }

    private void RefreshHud()
    {
        // Returns early until both the label and the pose exist, as happens when the skeleton
        // failed to load.
        if (_hud == null || _pose == null) return;
        // Marks the selected block with X in the HUD list.
        string Mark(int i) => _sel == i ? "X" : " ";
        _hud.Text =
            $"[{Mark(0)}] 1 AimUpperArm {_pose.AimUpperArm.Snapped(Vector3.One * 0.01f)}\n" +
            $"[{Mark(1)}] 2 AimLowerArm {_pose.AimLowerArm.Snapped(Vector3.One * 0.01f)}\n" +
            $"[{Mark(2)}] 3 HandDeg     {_pose.HandDeg}\n" +
            $"[{Mark(3)}] 4 Rolls  up {_pose.UpperArmRollDeg}  lo {_pose.LowerArmRollDeg}  (I/K up, J/L lo)\n" +
            $"[{Mark(4)}] 5 SocketPos {_socketPos.Snapped(Vector3.One * 0.001f)}  (I/K=x, J/L=y, U/O=z)\n" +
            $"influence {_pose.Influence:0}   socket rot {_socketDeg}   [ ] = x   ; ' = y   - = = z\n" +
            "0 influence  T torch  P print   (aim: +y up, +z toward camera)";
    }

    // ──────────────────────────────── camera ────────────────────────────────

    private void UpdateCamera()
    {
        if (_camPivot == null || _camera == null) return;
        // Yaw turns the pivot, and the camera is then placed at _camDistance along the pivot's +Z,
        // tilted by pitch. A positive pitch lifts the camera above the pivot, and at pitch 0 it
        // sits level at (0, 0, d).
        _camPivot.Rotation = new Vector3(0f, _camRot.X, 0f);
        var tilt = new Basis(Vector3.Right, -_camRot.Y);
        _camera.Position = tilt * new Vector3(0, 0, _camDistance);
        // Requires the pivot to be in the tree, which BuildStage ensures before any call.
        _camera.LookAt(_camPivot.GlobalPosition, Vector3.Up);
    }

    // ──────────────────────────────── helpers ───────────────────────────────

    private static Skeleton3D FindSkeleton(Node root) => FindChildOfType<Skeleton3D>(root);

    /// <summary>
    /// Depth-first search of the descendants that returns the first match; root itself is never
    /// tested, and null is returned when nothing matches.
    /// </summary>
    private static T FindChildOfType<T>(Node root) where T : Node
    {
        foreach (Node child in root.GetChildren())
        {
            if (child is T t) return t;
            var found = FindChildOfType<T>(child);
            if (found != null) return found;
        }
        return null;
    }

    private static void DisableShadows(Node root)
    {
        if (root is GeometryInstance3D gi) gi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        // Matches by class name across all descendants, including nodes not owned by the scene, so
        // meshes inside the instanced torch are covered.
        foreach (var node in root.FindChildren("*", "GeometryInstance3D", true, false))
            if (node is GeometryInstance3D g2) g2.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
    }
}
