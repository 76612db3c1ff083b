/*
 * Runs a debug scene that kills each game body (two player models plus every animal data file with
 * a model) the way a kill spawns a ragdoll, then judges whether the body kept its shape. _Ready
 * loads the subjects, builds the floor, light, camera and HUD, and spawns rigs; Kill resets a rig
 * and hands its skeleton to Ragdoll.Spawn with a blow-specific velocity, hit point and impulse.
 * Verdict turns the ragdoll's bend, joint-gap and stretch measurements into one line and a pass
 * flag, shared by the HUD and the automatic run. Command-line flags switch to a joint probe, an
 * unattended blow-by-blow test that exits with a status code, or a timed screenshot of all rigs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using Zalteno.Core.Actor.Rigging;

namespace Zalteno.Core.Debug.Labs;

/// <summary>
/// The same dead body on every rig, one button at a time for as long as it takes:
/// slow the world (T is 0.2x), pause it, rotate the camera, look at the joints.
/// Every body of the game — the players and every animal in the data — is killed
/// the way a kill spawns a ragdoll, while this scene writes down which of them
/// folded up into a ball instead of staying a body.
///
/// Numbers: 1 front · 2 back · 3 side · 4 uppercut · 5 running · 6 drop (lifted
/// two metres before it dies); space folds. R resets, M fades the mesh, C shows the
/// colliders, P pauses, . steps a paused world, L lines them all up at once, +/- the
/// strength. Left-drag rotates the camera, the wheel zooms.
/// </summary>
public partial class RagdollLab : Node3D
{
    private readonly List<Subject> _subjects = [];
    private readonly List<Rig> _rigs = [];
    private int _index;
    private bool _lineUp;
    private float _strength = 8f;
    private bool _slow;
    private bool _meshHidden;
    private Label _hud = null!;
    private float _time;
    private Node3D _camPivot = null!;
    private Camera3D _camera = null!;
    private float _camDistance = 5f;
    private Vector2 _camRot = new(0.6f, 0.35f);
    private bool _drag;
    private readonly Queue<(int index, Blow blow)> _auto = new();
    private float _autoNextAt = -1f;
    private (int index, Blow blow) _autoCurrent;
    private int _autoFailures;
    private bool _autoRunning;

    public override void _Ready()
    {
        // Always keeps input, the HUD and the single-step timer working while the tree is paused
        // with P.
        ProcessMode = ProcessModeEnum.Always;
        // The probe replaces the whole lab: returning here skips subjects, stage and HUD, which is
        // why RefreshHud and UpdateCamera check for null.
        if (OS.GetCmdlineUserArgs().Contains("--joint-probe"))
        {
            // The laboratory of one thing at a time: where does the spine connect.
            AddChild(new JointProbe());
            return;
        }
        LoadSubjects();
        BuildStage();
        BuildHud();
        var auto = OS.GetCmdlineUserArgs()
            .FirstOrDefault(a => a.StartsWith("--ragdoll-lab-auto", StringComparison.Ordinal));
        if (auto != null)
        {
            // --ragdoll-lab-auto=id1,id2,…: every blow of the listed subjects, measured
            // three seconds after each kill — printed in order, then quit.
            var ids = auto.Contains('=')
                ? auto[(auto.IndexOf('=') + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries)
                : [];
            for (var k = 0; k < _subjects.Count; k++)
            {
                // An empty id list (no '=' or nothing after it) selects every subject.
                if (ids.Length != 0 && !ids.Contains(_subjects[k].Id))
                {
                    continue;
                }
                // Every Blow value, Fold included, is queued per subject, so each subject gets
                // seven kills in enum order.
                foreach (var b in Enum.GetValues<Blow>())
                {
                    _auto.Enqueue((k, b));
                }
            }
            _autoRunning = true;
            // The first RunAuto step fires half a second in, giving the scene time to start.
            _autoNextAt = 0.5f;
        }
        var cmd = OS.GetCmdlineUserArgs()
            .FirstOrDefault(a => a.StartsWith("--ragdoll-lab-shot=", StringComparison.Ordinal));
        if (cmd != null)
        {
            var parts = cmd["--ragdoll-lab-shot=".Length..].Split(',');
            // A missing or unparsable blow name falls back to Side.
            var blow = parts.Length > 1 && Enum.TryParse<Blow>(parts[1], true, out var b) ? b : Blow.Side;
            if (parts.Length > 2)
            {
                // --ragdoll-lab-shot=file.png,blow,id1,id2,… : only those rigs.
                _subjects.RemoveAll(s => !parts[2..].Contains(s.Id));
            }
            _lineUp = true;
            // The camera backs off with the crowd: five rigs give 3 + 5 × 1.8 = 12 m.
            _camDistance = 3f + _subjects.Count * 1.8f;
            _camRot = new Vector2(0.35f, 0.75f);
            // The kill waits one second, and the capture comes four seconds after that, once the
            // bodies have fallen.
            GetTree().CreateTimer(1.0).Timeout += () => KillAll(blow);
            GetTree().CreateTimer(5.0).Timeout += () =>
            {
                var image = GetViewport().GetTexture().GetImage();
                // SavePng's Error result is printed next to the file name, so a failed write shows
                // in the log.
                GD.Print($"RAGDOLL-LAB shot {parts[0]} {image.SavePng(parts[0])}");
                GetTree().Quit();
            };
        }
        ShowSubjects();
        UpdateCamera();
    }

    private void LoadSubjects()
    {
        _subjects.Add(new("player_male", "res://Assets/Models/Characters/PlayerMale.glb", 1f, 75f, 1.8f));
        _subjects.Add(new("player_female", "res://Assets/Models/Characters/PlayerFemale.glb", 1f, 75f, 1.7f));
        foreach (var file in DirAccess.GetFilesAt("res://Data/Animals").Where(f => f.EndsWith(".json", StringComparison.Ordinal)).Order())
        {
            var d = Json.ParseString(FileAccess.GetFileAsString("res://Data/Animals/" + file)).AsGodotDictionary();
            if (d == null || !d.ContainsKey("model"))
            {
                continue;
            }
            // The height is the second entry of a two-element "body" array; any other shape gives
            // 1 m.
            var body = d.TryGetValue("body", out var b) && b.AsGodotArray() is { Count: 2 } a ? (float)a[1] : 1f;
            // A file without "scale" or "mass" gets 1 and 50 kg; files without "model" were
            // skipped above.
            _subjects.Add(new((string)d["id"], (string)d["model"], d.TryGetValue("scale", out var s) ? (float)s : 1f,
                d.TryGetValue("mass", out var m) ? (float)m : 50f, body));
        }
    }

    private void ShowSubjects()
    {
        foreach (var rig in _rigs)
        {
            // Each ragdoll is dismissed before its root is freed.
            rig.Ragdoll?.Dismiss();
            rig.Root.QueueFree();
        }
        _rigs.Clear();
        if (_lineUp)
        {
            // Rigs are 2.5 m apart and centred on the origin: three subjects stand at x = -2.5, 0
            // and 2.5.
            var x = -(_subjects.Count - 1) * 1.25f;
            foreach (var subject in _subjects)
            {
                SpawnRig(subject, new Vector3(x, 0f, 0f));
                x += 2.5f;
            }
        }
        else
        {
            SpawnRig(_subjects[_index], Vector3.Zero);
        }
        RefreshHud();
    }

    private void SpawnRig(Subject subject, Vector3 at)
    {
        var root = new Node3D { Name = subject.Id, Position = at };
        AddChild(root);
        var mesh = new Node3D { Name = "Model", Scale = Vector3.One * subject.Scale };
        root.AddChild(mesh);
        // When the model or its skeleton cannot be found, no Rig is recorded, so later kills and
        // the automatic run see no rig for this subject.
        if (ResourceLoader.Load<PackedScene>(subject.ModelPath)?.Instantiate() is not Node3D model)
        {
            GD.PrintErr($"RagdollLab: cannot load {subject.ModelPath}");
            return;
        }
        model.Name = "Rig";
        mesh.AddChild(model);
        if (FindDescendant<Skeleton3D>(model) is not { } skeleton)
        {
            GD.PrintErr($"RagdollLab: no skeleton in {subject.ModelPath}");
            return;
        }
        var rig = new Rig { Subject = subject, Root = root, Skeleton = skeleton, Home = at };
        rig.Player = FindDescendant<AnimationPlayer>(model);
        PlayIdle(rig);
        _rigs.Add(rig);
    }

    private const string IdlePath = "res://Assets/Animation/Mesh2Motion/Idle A.glb";
    private const float SettleSeconds = 3f;

    /// <summary>
    /// Idle is where the body is most often looked at and almost never folds — so the
    /// static residual has to be measured on a body that breathes, the way the game
    /// shows it. A humanoid rig without a clip of its own borrows the library clip
    /// through Zalteno.Core.Actor.Rigging.
    /// </summary>
    private static void PlayIdle(Rig rig)
    {
        var player = rig.Player;
        if (player != null)
        {
            // Prefers the first clip whose name holds "idle" but not "hit", and otherwise takes
            // the first clip of any kind.
            var name = player.GetAnimationList().FirstOrDefault(n =>
                n.Contains("idle", StringComparison.OrdinalIgnoreCase)
                && !n.Contains("hit", StringComparison.OrdinalIgnoreCase))
                ?? player.GetAnimationList().FirstOrDefault();
            if (name != null)
            {
                // Looping keeps the body moving through the whole settle time instead of freezing
                // on the last frame.
                player.GetAnimation(name).LoopMode = Animation.LoopModeEnum.Linear;
                player.Play(name);
                return;
            }
        }
        // A skeleton the humanoid clip does not fit stays in its rest pose.
        if (!HumanoidClip.IsHumanoid(rig.Skeleton))
        {
            return;
        }
        // A model without a player gets a new one placed beside the skeleton, and the Rig keeps it
        // so Kill and Reset can pause and resume it.
        player ??= new AnimationPlayer { Name = "LabAnim" };
        if (player.GetParent() == null)
        {
            rig.Skeleton.GetParent().AddChild(player);
            rig.Player = player;
        }
        var source = ResourceLoader.Load<PackedScene>(IdlePath).Instantiate();
        if (FindDescendant<AnimationPlayer>(source) is { } src && src.GetAnimationList().Length > 0)
        {
            var clip = (Animation)src.GetAnimation(src.GetAnimationList()[0]).Duplicate();
            // Track paths are rewritten relative to the player's parent, the root node
            // AnimationPlayer resolves them from.
            HumanoidClip.Retarget(clip, rig.Skeleton, player.GetParent().GetPathTo(rig.Skeleton).ToString());
            clip.LoopMode = Animation.LoopModeEnum.Linear;
            var library = new AnimationLibrary();
            library.AddAnimation("idle", clip);
            player.AddAnimationLibrary("lab", library);
            player.Play("lab/idle");
        }
        // Only the borrowed clip's duplicate is kept; the loaded source scene is freed.
        source.QueueFree();
    }

    private void Kill(Rig rig, Blow blow)
    {
        // Every kill starts from home position and rest pose, so repeated blows on the same rig do
        // not stack.
        Reset(rig);
        var h = rig.Subject.Height;
        // Forward is +Z; Front pushes toward -Z and strikes 0.2 m in front of the chest. At
        // strength 8 the body also gets 0.4 × 8 = 3.2 m/s of velocity along the blow.
        var forward = Vector3.Back;
        var chest = rig.Root.GlobalPosition + Vector3.Up * h * 0.65f;
        var velocity = Vector3.Zero;
        var pos = chest;
        var impulse = Vector3.Zero;
        switch (blow)
        {
            case Blow.Front: impulse = -forward * _strength; pos = chest + forward * 0.2f; velocity = impulse * 0.4f; break;
            case Blow.Back: impulse = forward * _strength; pos = chest - forward * 0.2f; velocity = impulse * 0.4f; break;
            case Blow.Side: impulse = Vector3.Right * _strength; pos = chest + Vector3.Left * 0.2f; velocity = impulse * 0.4f; break;
            // The uppercut strikes at 90% of height, tilted back by half a unit and normalised, so
            // its size is still the strength.
            case Blow.Uppercut: impulse = (Vector3.Up + -forward * 0.5f).Normalized() * _strength; pos = rig.Root.GlobalPosition + Vector3.Up * h * 0.9f; break;
            // Running carries only a 5 m/s body velocity, with no impulse.
            case Blow.Running: velocity = forward * 5f; break;
            // Drop only lifts the root 2 m; Fold leaves velocity and impulse at zero, so the body
            // collapses where it stands.
            case Blow.Drop: rig.Root.GlobalPosition = rig.Home + Vector3.Up * 2f; break;
        }
        // The clip is paused so it does not keep posing the skeleton; Reset resumes it with
        // Play().
        rig.Player?.Pause();
        rig.Ragdoll = Ragdoll.Spawn(rig.Skeleton, rig.Subject.Mass, velocity, pos, impulse, false);
        // The kill time lets _PhysicsProcess take its early measurement a fixed time after the
        // kill.
        rig.KilledAt = _time;
    }

    private static void Reset(Rig rig)
    {
        rig.Ragdoll?.Dismiss();
        rig.Ragdoll = null;
        rig.Root.GlobalPosition = rig.Home;
        rig.Skeleton.ResetBonePoses();
        rig.Player?.Play();
    }

    private void KillAll(Blow blow)
    {
        GetTree().DebugCollisionsHint = GetTree().DebugCollisionsHint;
        foreach (var rig in _rigs)
        {
            Kill(rig, blow);
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        // The clock is summed from physics deltas, so it follows Engine.TimeScale rather than wall
        // time.
        _time += (float)delta;
        // Note the bends a few physics ticks after the kill, not only at print time:
        // a spine that bends and then straightens still cost the body its shape.
        if (_autoRunning && _rigs.Count > 0 && _rigs[0].Ragdoll is { } live
            && Mathf.IsEqualApprox(_time - _rigs[0].KilledAt, SettleSeconds / Engine.PhysicsTicksPerSecond, 0.001f))
        {
            GD.Print($"RAGDOLL-LAB-EARLY {_subjects[_index].Id} {_autoCurrent.blow}: {live.MeasureBends().Item2}");
        }
        if (_autoRunning)
        {
            RunAuto();
        }
    }

    public override void _Process(double delta) => RefreshHud();

    private void RunAuto()
    {
        if (_time < _autoNextAt)
        {
            return;
        }
        // The rig killed by the previous step has now settled for SettleSeconds and is judged
        // before the next blow is dequeued.
        if (_rigs.Count > 0 && _rigs[0].Ragdoll != null)
        {
            var (text, ok) = Verdict(_rigs[0]);
            GD.Print($"RAGDOLL-LAB {_subjects[_autoCurrent.index].Id} {_autoCurrent.blow}: {(ok ? "OK" : "FAIL")} — {text}");
            if (!ok)
            {
                _autoFailures++;
            }
        }
        if (_auto.Count == 0)
        {
            GD.Print($"RAGDOLL-LAB done: {_autoFailures} failed");
            // The exit status is 1 when any blow failed. Clearing the flag stops RunAuto for the
            // frames left before the quit takes effect.
            GetTree().Quit(_autoFailures != 0 ? 1 : 0);
            _autoRunning = false;
            return;
        }
        _autoCurrent = _auto.Dequeue();
        // The rig is respawned only when the subject changes, or when none spawned. A model that
        // fails to load leaves _rigs empty, and the blow is then counted as a failure.
        if (_index != _autoCurrent.index || _rigs.Count == 0)
        {
            _index = _autoCurrent.index;
            ShowSubjects();
        }
        if (_rigs.Count == 0)
        {
            GD.Print($"RAGDOLL-LAB {_subjects[_autoCurrent.index].Id} {_autoCurrent.blow}: FAIL — no rig");
            _autoFailures++;
            return;
        }
        Kill(_rigs[0], _autoCurrent.blow);
        // Settle, measure, then the next body and the next blow.
        _autoNextAt = _time + SettleSeconds;
    }

    /// <summary>What the laboratory claims of a single rig, as one line and a verdict.</summary>
    private static (string text, bool ok) Verdict(Rig rig)
    {
        // Both callers check for a ragdoll before calling this.
        var r = rig.Ragdoll!;
        var (bad, badWhere) = r.MeasureBends();
        var (gap, gapWhere) = r.MeasureJointGaps();
        // Without a Poser both stretch values count as zero with an empty location.
        var (stretch, stretchWhere) = r.Poser?.MaxStretch ?? (0f, "");
        var (rest, restWhere) = r.Poser?.Stretch ?? (0f, "");
        var h = rig.Subject.Height;
        // The limits scale with height. At 1.8 m a pass needs no bends, a joint gap under 0.09 m,
        // a settled stretch under 0.18 m and a peak stretch under 0.45 m.
        var ok = bad == 0 && gap < h * 0.05f && rest < h * 0.1f && stretch < h * 0.25f;
        return ($"stretch {rest:0.00} m ({restWhere}), peak {stretch:0.00} m ({stretchWhere}), joint gap {gap:0.00} m "
            + $"({gapWhere}); {badWhere}", ok);
    }

    private void BuildStage()
    {
        AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0.13f, 0.14f, 0.16f),
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Color(0.42f, 0.44f, 0.5f),
                AmbientLightEnergy = 0.9f,
                TonemapMode = Godot.Environment.ToneMapper.Filmic,
            },
        });
        AddChild(new DirectionalLight3D { LightEnergy = 2.2f, ShadowEnabled = true, RotationDegrees = new Vector3(-50, 35, 0) });
        // The floor's box is 1 m thick and lowered by half, so its top sits at y = 0 under the
        // plane mesh. Its mask is 0, so it detects nothing itself.
        var floor = new StaticBody3D { Name = "Floor", CollisionLayer = 1, CollisionMask = 0 };
        floor.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(80, 1, 80) }, Position = Vector3.Down * 0.5f });
        floor.AddChild(new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(80, 80), Material = new StandardMaterial3D { AlbedoColor = new Color(0.2f, 0.22f, 0.25f), Roughness = 0.95f } } });
        AddChild(floor);
        // Something for the falls to land on and the rigs to lie against.
        var step = new StaticBody3D { Name = "Step", CollisionLayer = 1, Position = new Vector3(0, 0.2f, -3f) };
        step.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(60, 0.4f, 1.5f) } });
        step.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(60, 0.4f, 1.5f) } });
        AddChild(step);

        // The camera orbits this pivot at 0.8 m height; UpdateCamera sets its yaw, and the
        // camera's own offset sets pitch and distance.
        _camPivot = new Node3D { Position = new Vector3(0, 0.8f, 0) };
        AddChild(_camPivot);
        _camera = new Camera3D { Current = true, Fov = 50f };
        _camPivot.AddChild(_camera);
    }

    private void BuildHud()
    {
        var layer = new CanvasLayer();
        AddChild(layer);
        _hud = new Label { Position = new Vector2(16, 12) };
        _hud.AddThemeColorOverride("font_color", Colors.White);
        _hud.AddThemeColorOverride("font_outline_color", Colors.Black);
        _hud.AddThemeConstantOverride("outline_size", 4);
        _hud.AddThemeFontSizeOverride("font_size", 15);
        layer.AddChild(_hud);
    }

    private void RefreshHud()
    {
        // _Process runs in joint-probe mode too, where BuildHud is never called.
        if (_hud == null)
        {
            return;
        }
        var sb = new StringBuilder();
        sb.AppendLine(_lineUp ? $"ALL RIGS ({_subjects.Count})" : $"[{_index + 1}/{_subjects.Count}] {_subjects[_index].Id}   mass {_subjects[_index].Mass} kg   scale {_subjects[_index].Scale}");
        sb.AppendLine($"blow {_strength:0} m/s   {(_slow ? "SLOW " : "")}{(GetTree().Paused ? "PAUSED " : "")}{(GetTree().DebugCollisionsHint ? "SHAPES " : "")}");
        sb.AppendLine("←/→ rig  L line-up  Space fold  1 front  2 back  3 side  4 uppercut  5 running  6 drop");
        sb.AppendLine("R reset  T slow  P pause  . step  C shapes  M mesh  +/- strength");
        // The live verdict shows for a single rig only; in line-up it would describe just the
        // first one.
        if (!_lineUp && _rigs.Count > 0 && _rigs[0].Ragdoll != null)
        {
            var (text, ok) = Verdict(_rigs[0]);
            sb.AppendLine();
            // Each "; "-separated part of the verdict goes on its own HUD line.
            sb.AppendLine((ok ? "OK  " : "FAIL  ") + text.Replace("; ", "\n"));
        }
        _hud.Text = sb.ToString();
    }

    public override void _UnhandledInput(InputEvent ev)
    {
        if (ev is InputEventMouseButton mb)
        {
            if (mb.ButtonIndex == MouseButton.Left)
            {
                _drag = mb.Pressed;
            }
            else if (mb.Pressed && mb.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
            {
                _camDistance = Mathf.Clamp(_camDistance * (mb.ButtonIndex == MouseButton.WheelUp ? 0.9f : 1.1f), 0.8f, 60f);
                UpdateCamera();
            }
            return;
        }
        if (ev is InputEventMouseMotion mm && _drag)
        {
            _camRot.X -= mm.Relative.X * 0.01f;
            // Pitch is held between -0.2 and 1.5 rad so the camera can neither go far below the
            // floor nor flip over the top.
            _camRot.Y = Mathf.Clamp(_camRot.Y + mm.Relative.Y * 0.01f, -0.2f, 1.5f);
            UpdateCamera();
            return;
        }
        // Only key presses reach the switch; releases are ignored.
        if (ev is not InputEventKey { Pressed: true } k)
        {
            return;
        }
        switch (k.Keycode)
        {
            case Key.Right: _index = (_index + 1) % _subjects.Count; _lineUp = false; ShowSubjects(); break;
            // Adding Count − 1 before the modulo keeps the index from going negative: from 0 with
            // ten subjects it wraps to 9.
            case Key.Left: _index = (_index + _subjects.Count - 1) % _subjects.Count; _lineUp = false; ShowSubjects(); break;
            // Line-up pulls the camera back to 22 m and single view returns it to 5 m.
            case Key.L: _lineUp = !_lineUp; _camDistance = _lineUp ? 22f : 5f; ShowSubjects(); UpdateCamera(); break;
            case Key.Space: KillAll(Blow.Fold); break;
            case Key.Key1: KillAll(Blow.Front); break;
            case Key.Key2: KillAll(Blow.Back); break;
            case Key.Key3: KillAll(Blow.Side); break;
            case Key.Key4: KillAll(Blow.Uppercut); break;
            case Key.Key5: KillAll(Blow.Running); break;
            case Key.Key6: KillAll(Blow.Drop); break;
            case Key.R:
                foreach (var rig in _rigs)
                {
                    Reset(rig);
                }
                break;
            case Key.T: _slow = !_slow; Engine.TimeScale = _slow ? 0.2 : 1.0; break;
            case Key.P: GetTree().Paused = !GetTree().Paused; break;
            case Key.Period when GetTree().Paused:
                GetTree().Paused = false;
                // The timer runs through pause and in physics time, so the world advances one
                // physics tick and then pauses again.
                GetTree().CreateTimer(1.0 / Engine.PhysicsTicksPerSecond, true, true).Timeout += () => GetTree().Paused = true;
                break;
            case Key.C: GetTree().DebugCollisionsHint = !GetTree().DebugCollisionsHint; break;
            case Key.M:
                _meshHidden = !_meshHidden;
                foreach (var rig in _rigs)
                {
                    foreach (var m in rig.Root.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
                    {
                        // At 0.85 transparency the meshes stay faintly visible while the joints
                        // and colliders show through.
                        m.Transparency = _meshHidden ? 0.85f : 0f;
                    }
                }
                break;
            // Strength moves in steps of 2 m/s between 0 and 30.
            case Key.Equal or Key.KpAdd: _strength = Mathf.Min(_strength + 2f, 30f); break;
            case Key.Minus or Key.KpSubtract: _strength = Mathf.Max(_strength - 2f, 0f); break;
        }
    }

    private void UpdateCamera()
    {
        if (_camPivot == null || _camera == null)
        {
            return;
        }
        _camPivot.Rotation = new Vector3(0, _camRot.X, 0);
        // Turning (0, 0, d) about X by -pitch puts the camera at height d·sin(pitch) and depth
        // d·cos(pitch): at 5 m and 0.35 rad, about 1.71 m up and 4.70 m back.
        _camera.Position = new Basis(Vector3.Right, -_camRot.Y) * new Vector3(0, 0, _camDistance);
        _camera.LookAt(_camPivot.GlobalPosition, Vector3.Up);
    }

    /// <summary>
    /// Searches depth-first, parents before children, and returns the first match, which can be the
    /// root itself, or null.
    /// </summary>
    private static T? FindDescendant<T>(Node root) where T : Node
    {
        if (root is T t)
        {
            return t;
        }
        foreach (var child in root.GetChildren())
        {
            if (FindDescendant<T>(child) is { } found)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// The declaration order is the order in which the automatic run tries the blows.
    /// </summary>
    private enum Blow
    {
        Fold,
        Front,
        Back,
        Side,
        Uppercut,
        Running,
        Drop,
    }

    /// <summary>
    /// Height is the body height in metres, used for the hit point and for the verdict limits.
    /// </summary>
    private sealed record Subject(string Id, string ModelPath, float Scale, float Mass, float Height);

    /// <summary>
    /// Home is the spawn position that Reset returns to and that Drop lifts from; KilledAt is the
    /// lab clock at the last kill.
    /// </summary>
    private sealed class Rig
    {
        public required Subject Subject;
        public required Node3D Root;
        public required Skeleton3D Skeleton;
        public AnimationPlayer? Player;
        public Ragdoll? Ragdoll;
        public float KilledAt;
        public Vector3 Home;
    }
}
