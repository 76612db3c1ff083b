/*
 * Sets up a lit stage and an orbit camera, loads a character with a looping idle clip, and hangs a
 * torch from its right hand through a bone attachment and an adjustable socket node. A
 * TorchCarryPose modifier is placed under the skeleton, and key input edits either its arm aims,
 * hand angles and rolls, or the socket offset. `_sel` decides which group the I/K, J/L and U/O
 * keys change. After each edit the HUD is rebuilt, and P prints the current values as C#
 * initializers.
 */
using Godot;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Actor.Rigging;

namespace Zalteno.Core.Debug.Labs;

/// <summary>
/// Debug control room for the torch carry pose. A mannequin idles on a dark
/// stage with the torch socketed into her hand; number keys switch the debug
/// axis and step keys nudge it. Nothing is written to disk.
/// </summary>
public partial class TorchPoseLab : Node3D
{
    private const string CharacterPath = "res://Assets/Models/Characters/PlayerFemale.glb";
    private const string IdlePath = "res://Assets/Animation/Mesh2Motion/Idle A.glb";
    private const string TorchModelPath = "res://Assets/Items/torch/torch.glb";

    /// <summary>
    /// Only DumpArmRest reads this list, so it sets the order in which the right-arm bones are
    /// printed.
    /// </summary>
    private static readonly string[] BoneOrder =
    {
        "RightShoulder",
        "RightUpperArm",
        "RightLowerArm",
        "RightHand",
    };

    private Skeleton3D _skeleton;
    private TorchCarryPose _pose;
    /// <summary>
    /// Stays null, like `_socket`, when the skeleton has no RightHand bone; every use checks for
    /// that.
    /// </summary>
    private Node3D _torch;
    /// <summary>
    /// Parent of the torch; its position and rotation are the offset being tuned, mirrored from
    /// `_socketPos` and `_socketDeg`.
    /// </summary>
    private Node3D _socket;

    private Label _hud;
    private Node3D _camPivot;
    private Camera3D _camera;

    private Vector3 _socketPos = new(0.1f, 0.08f, 0.04f);
    /// <summary>
    /// SocketNudge snaps this but never wraps it, so components can stay outside -360..360.
    /// </summary>
    private Vector3 _socketDeg = new(105f, -60f, -495f);
    private float _camDistance = 2.6f;
    private Vector2 _camRot = new(0.15f, 0.1f); // yaw, pitch
    private bool _drag;
    private int _sel; // 0..4: aim upper, aim lower, hand, rolls, socket
    private bool _influenceOn = true;

    /// <summary>
    /// Order matters: BuildStage creates the camera pivot that UpdateCamera needs, and
    /// LoadCharacter creates `_pose`, without which RefreshHud and all input do nothing.
    /// </summary>
    public override void _Ready()
    {
        BuildStage();
        LoadCharacter();
        BuildHud();
        UpdateCamera();
        RefreshHud();
    }

    private void BuildStage()
    {
        var env = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.13f, 0.14f, 0.16f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.42f, 0.44f, 0.5f),
            AmbientLightEnergy = 0.9f,
            TonemapMode = Godot.Environment.ToneMapper.Filmic,
        };
        AddChild(new WorldEnvironment { Environment = env });

        var sun = new DirectionalLight3D { LightEnergy = 2.2f, ShadowEnabled = true };
        sun.RotationDegrees = new Vector3(-42, 35, 0);
        AddChild(sun);

        // fill light
        var fill = new DirectionalLight3D { LightEnergy = 0.7f };
        fill.RotationDegrees = new Vector3(20, -135, 0);
        AddChild(fill);

        AddChild(new MeshInstance3D
        {
            Mesh = new PlaneMesh
            {
                Size = new Vector2(12f, 12f),
                Material = new StandardMaterial3D { AlbedoColor = new Color(0.18f, 0.2f, 0.23f), Roughness = 0.9f },
            },
        });

        // The camera orbits this pivot, about chest height above the floor plane at the origin.
        _camPivot = new Node3D { Position = new Vector3(0f, 1.15f, 0f) };
        AddChild(_camPivot);
        _camera = new Camera3D { Current = true, Fov = 40f };
        _camPivot.AddChild(_camera);
    }

    private void LoadCharacter()
    {
        var character = ResourceLoader.Load<PackedScene>(CharacterPath).Instantiate<Node3D>();
        character.Name = "Character";
        AddChild(character);
        _skeleton = FindSkeleton(character);
        if (_skeleton == null)
        {
            GD.PrintErr("TorchPoseLab: no Skeleton3D under the character");
            return;
        }

        // Handed to HumanoidClip.Retarget together with the skeleton.
        string skelPath = (string)character.GetPathTo(_skeleton);

        var animPlayer = new AnimationPlayer { Name = "LabAnim" };
        character.AddChild(animPlayer);

        var lib = new AnimationLibrary();
        var idleRoot = ResourceLoader.Load<PackedScene>(IdlePath).Instantiate();
        var source = FindChildOfType<AnimationPlayer>(idleRoot);
        if (source != null && source.GetAnimationList().Length > 0)
        {
            var anim = source.GetAnimation((StringName)source.GetAnimationList()[0]);
            // Edits go to a copy so the loaded clip resource itself is left alone; if the cast
            // fails, the original is used.
            var owned = anim.Duplicate() as Animation ?? anim;
            HumanoidClip.Retarget(owned, _skeleton, skelPath);
            owned.LoopMode = Animation.LoopModeEnum.Linear;
            lib.AddAnimation("idle", owned);
        }
        // The idle scene is only a source for its first clip, so it is freed once that clip is
        // taken.
        idleRoot.QueueFree();
        // With an empty library name the clip is played as plain "idle", without a library prefix.
        animPlayer.AddAnimationLibrary(string.Empty, lib);
        if (lib.HasAnimation("idle"))
        {
            animPlayer.Play("idle");
        }

        // Without a RightHand bone no torch or socket is built, but the pose modifier is still
        // added.
        if (_skeleton.FindBone("RightHand") >= 0)
        {
            var attach = new BoneAttachment3D { Name = "Attach", BoneName = "RightHand" };
            _skeleton.AddChild(attach);
            _socket = new Node3D
            {
                Name = "Socket",
                Position = _socketPos,
                RotationDegrees = _socketDeg,
            };
            attach.AddChild(_socket);

            _torch = ResourceLoader.Load<PackedScene>(TorchModelPath).Instantiate<Node3D>();
            _torch.Name = "Torch";
            DisableShadows(_torch);
            _socket.AddChild(_torch);
            // Runs after the torch is parented, and it replaces the torch's local transform
            // relative to the socket.
            AlignToHandle(_torch);
        }

        // Pose modifier under the skeleton.
        _pose = new TorchCarryPose { Name = "TorchCarryPose", Influence = 1.0f };
        _skeleton.AddChild(_pose);

        DumpArmRest();
    }

    /// <summary>
    /// Accumulates the transforms from the model down to its "Handle" node and
    /// shifts the model by the inverse, so the handle sits on the socket origin.
    /// </summary>
    private static void AlignToHandle(Node3D model)
    {
        // With no node named Handle anywhere below, the model keeps its own origin on the socket.
        if (model.FindChild("Handle", recursive: true) is not Node3D handle)
        {
            return;
        }

        var toHandle = Transform3D.Identity;
        // Walks upward from the handle, multiplying each parent on the left, which builds
        // model-to-handle. The model's own transform is left out. For example, a Handle at (0,
        // 0.3, 0) in model space gives the model a shift of (0, -0.3, 0).
        for (Node n = handle; n != null && n != model; n = n.GetParent())
        {
            if (n is Node3D n3)
            {
                toHandle = n3.Transform * toHandle;
            }
        }

        model.Transform = toHandle.AffineInverse();
    }

    private void DumpArmRest()
    {
        if (_skeleton == null)
        {
            return;
        }

        GD.Print("=== right arm rest (local) ===");
        foreach (var name in BoneOrder)
        {
            int i = _skeleton.FindBone(name);
            if (i < 0)
            {
                GD.Print($"  {name}: MISSING");
                continue;
            }

            var rest = _skeleton.GetBoneRest(i);
            // The origin is printed to 0.0001 and the angles to 0.1 degree.
            var euler = rest.Basis.GetEuler() * Mathf.RadToDeg(1f);
            GD.Print($"  {name}: origin={rest.Origin.Snapped(Vector3.One * 0.0001f)} eulerXYZdeg={euler.Snapped(Vector3.One * 0.1f)}");
        }
    }

    public override void _Process(double delta)
    {
    }

    public override void _UnhandledInput(InputEvent ev)
    {
        // If LoadCharacter stopped early for lack of a skeleton, `_pose` is null and even camera
        // input is ignored.
        if (_pose == null)
        {
            return;
        }

        if (ev is InputEventMouseButton mb)
        {
            if (mb.ButtonIndex == MouseButton.Left)
            {
                _drag = mb.Pressed;
            }
            else if (mb.ButtonIndex == MouseButton.WheelUp && mb.Pressed)
            {
                // Each wheel notch changes the distance by 0.2, kept within 0.8 to 6.
                _camDistance = Mathf.Max(0.8f, _camDistance - 0.2f);
                UpdateCamera();
            }
            else if (mb.ButtonIndex == MouseButton.WheelDown && mb.Pressed)
            {
                _camDistance = Mathf.Min(6f, _camDistance + 0.2f);
                UpdateCamera();
            }
            return;
        }

        if (ev is InputEventMouseMotion mm && _drag)
        {
            _camRot.X += mm.Relative.X * 0.01f;
            // Yaw is unbounded, but pitch is held to ±1.4 radians, short of straight up or down.
            _camRot.Y = Mathf.Clamp(_camRot.Y + mm.Relative.Y * 0.01f, -1.4f, 1.4f);
            UpdateCamera();
            return;
        }

        // Only fresh presses count; held-key repeats are dropped, so one press is one step.
        if (ev is not InputEventKey key || !key.Pressed || key.Echo)
        {
            return;
        }

        bool fine = key.ShiftPressed;
        float stepDeg = fine ? 0.02f : 0.06f; // radians for the two aims
        float stepSockDeg = fine ? 5f : 15f;
        float stepSockPos = fine ? 0.002f : 0.005f;
        bool refresh = true;

        switch (key.Keycode)
        {
            case Key.Key1: _sel = 0; break;
            case Key.Key2: _sel = 1; break;
            case Key.Key3: _sel = 2; break;
            case Key.Key4: _sel = 3; break;
            case Key.Key5: _sel = 4; break;
            case Key.Tab: _sel = (_sel + 1) % 5; break;

            // The step depends on the group: radians for the aims (`_sel` 0–1), metres for the
            // socket position (4), degrees otherwise. For example, with `_sel` 2, Shift+J adds 5
            // to HandDeg.Y.
            case Key.I: Axis(0, _sel < 2 ? stepDeg : (_sel == 4 ? stepSockPos : stepSockDeg)); break;
            case Key.K: Axis(0, _sel < 2 ? -stepDeg : (_sel == 4 ? -stepSockPos : -stepSockDeg)); break;
            case Key.J: Axis(1, _sel < 2 ? stepDeg : (_sel == 4 ? stepSockPos : stepSockDeg)); break;
            case Key.L: Axis(1, _sel < 2 ? -stepDeg : (_sel == 4 ? -stepSockPos : -stepSockDeg)); break;
            case Key.U: Axis(2, _sel < 2 ? stepDeg : (_sel == 4 ? stepSockPos : stepSockDeg)); break;
            case Key.O: Axis(2, _sel < 2 ? -stepDeg : (_sel == 4 ? -stepSockPos : -stepSockDeg)); break;

            // Socket rotation always moves 15 degrees, whatever `_sel` is and whether or not Shift
            // is held.
            case Key.Bracketleft: SocketNudge(new Vector3(-15f, 0, 0)); break;
            case Key.Bracketright: SocketNudge(new Vector3(15f, 0, 0)); break;
            case Key.Semicolon: SocketNudge(new Vector3(0, -15f, 0)); break;
            case Key.Apostrophe: SocketNudge(new Vector3(0, 15f, 0)); break;
            case Key.Minus: SocketNudge(new Vector3(0, 0, -15f)); break;
            case Key.Equal: SocketNudge(new Vector3(0, 0, 15f)); break;

            // Camera moves leave the HUD alone, since it shows no camera values.
            case Key.Left: _camRot.X -= 0.35f; UpdateCamera(); refresh = false; break;
            case Key.Right: _camRot.X += 0.35f; UpdateCamera(); refresh = false; break;
            case Key.Up: _camRot.Y = Mathf.Clamp(_camRot.Y - 0.2f, -1.4f, 1.4f); UpdateCamera(); refresh = false; break;
            case Key.Down: _camRot.Y = Mathf.Clamp(_camRot.Y + 0.2f, -1.4f, 1.4f); UpdateCamera(); refresh = false; break;

            case Key.Key0:
                _influenceOn = !_influenceOn;
                // Influence is only ever 1 or 0 here, which matches the "0" format in the HUD.
                _pose.Influence = _influenceOn ? 1f : 0f;
                break;
            case Key.T:
                if (_torch != null)
                {
                    _torch.Visible = !_torch.Visible;
                }
                break;
            case Key.P:
                PrintValues();
                refresh = false;
                break;
            default:
                refresh = false;
                break;
        }

        if (refresh)
        {
            RefreshHud();
        }
    }

    /// <summary>
    /// `comp` picks x, y or z. Vector3 is a struct, so each property is read into a local, changed
    /// and assigned back; otherwise the pose would not see the change.
    /// </summary>
    private void Axis(int comp, float d)
    {
        switch (_sel)
        {
            case 0:
                var ua = _pose.AimUpperArm;
                ua[comp] += d;
                _pose.AimUpperArm = ua;
                break;
            case 1:
                var la = _pose.AimLowerArm;
                la[comp] += d;
                _pose.AimLowerArm = la;
                break;
            case 2:
                var hd = _pose.HandDeg;
                hd[comp] += d;
                // Hand angles are snapped to whole degrees, while the aim vectors are not snapped.
                _pose.HandDeg = hd.Snapped(Vector3.One);
                break;
            case 3:
                // U/O (comp 2) has no effect in the rolls group.
                if (comp == 0)
                {
                    _pose.UpperArmRollDeg = Mathf.Snapped(_pose.UpperArmRollDeg + d, 1f);
                }
                else if (comp == 1)
                {
                    _pose.LowerArmRollDeg = Mathf.Snapped(_pose.LowerArmRollDeg + d, 1f);
                }
                break;
            case 4:
                var sp = _socketPos;
                sp[comp] += d;
                // Snapped to millimetres: 0.1 plus one coarse step of 0.005 gives 0.105.
                _socketPos = sp.Snapped(Vector3.One * 0.001f);
                if (_socket != null)
                {
                    _socket.Position = _socketPos;
                }
                break;
        }
    }

    private void SocketNudge(Vector3 d)
    {
        // Example: a Z of -495 plus 15 becomes -480; there is no wrapping.
        _socketDeg = (_socketDeg + d).Snapped(Vector3.One);
        if (_socket != null)
        {
            _socket.RotationDegrees = _socketDeg;
        }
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

    private static string F(float v)
    {
        // Rounds to two decimals and adds the float suffix, so 0.1 prints as "0.10f" and
        // millimetre socket steps show rounded.
        return v.ToString("0.00") + "f";
    }

    private void BuildHud()
    {
        var layer = new CanvasLayer();
        AddChild(layer);
        // The label sits on its own CanvasLayer, so it is drawn over the 3D view no matter where
        // the camera is.
        _hud = new Label { Position = new Vector2(16, 12), Theme = null };
        _hud.AddThemeColorOverride("font_color", new Color(1f, 1f, 1f));
        _hud.AddThemeFontSizeOverride("font_size", 15);
        layer.AddChild(_hud);
    }

    private void RefreshHud()
    {
        if (_hud == null || _pose == null)
        {
            return;
        }

        // Puts an X next to the group that `_sel` currently edits.
        string mark(int i) { return _sel == i ? "X" : " "; }
        _hud.Text =
            $"[{mark(0)}] 1 AimUpperArm {_pose.AimUpperArm.Snapped(Vector3.One * 0.01f)}\n" +
            $"[{mark(1)}] 2 AimLowerArm {_pose.AimLowerArm.Snapped(Vector3.One * 0.01f)}\n" +
            $"[{mark(2)}] 3 HandDeg     {_pose.HandDeg}\n" +
            $"[{mark(3)}] 4 Rolls  up {_pose.UpperArmRollDeg}  lo {_pose.LowerArmRollDeg}  (I/K up, J/L lo)\n" +
            $"[{mark(4)}] 5 SocketPos {_socketPos.Snapped(Vector3.One * 0.001f)}  (I/K=x, J/L=y, U/O=z)\n" +
            $"influence {_pose.Influence:0}   socket rot {_socketDeg}   [ ] = x   ; ' = y   - = = z\n";
        _hud.Text += "0 influence  T torch  P print   (aim: +y up, +z toward camera)";
    }

    private void UpdateCamera()
    {
        if (_camPivot == null || _camera == null)
        {
            return;
        }

        // Yaw turns the pivot, and pitch tilts the offset about X. Pitch 0.1 at distance 2.6
        // rotates (0, 0, 2.6) to about (0, 0.26, 2.59), so positive pitch lifts the camera above
        // the pivot.
        _camPivot.Rotation = new Vector3(0f, _camRot.X, 0f);
        var offset = new Basis(Vector3.Right, -_camRot.Y) * new Vector3(0f, 0f, _camDistance);
        _camera.Position = offset;
        // The pitch clamp keeps the view direction from lining up with Up, which LookAt cannot
        // use.
        _camera.LookAt(_camPivot.GlobalPosition, Vector3.Up);
    }

    private static Skeleton3D FindSkeleton(Node root)
    {
        return FindChildOfType<Skeleton3D>(root);
    }

    /// <summary>
    /// Depth-first, testing each child before its descendants and returning the first match; `root`
    /// itself is never tested.
    /// </summary>
    private static T FindChildOfType<T>(Node root) where T : Node
    {
        foreach (var n in root.GetChildren())
        {
            if (n is T t)
            {
                return t;
            }

            var found = FindChildOfType<T>(n);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Turns off shadow casting on the root and on every GeometryInstance3D found below it, so the
    /// torch casts no shadow from the sun.
    /// </summary>
    private static void DisableShadows(Node root)
    {
        if (root is GeometryInstance3D gi)
        {
            gi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        }

        foreach (var n in root.FindChildren("*", "GeometryInstance3D"))
        {
            if (n is GeometryInstance3D g)
            {
                g.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            }
        }
    }
}
