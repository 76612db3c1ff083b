/*
 * Stages the player holding a pistol on a lit test floor, drives it on a simulated clock, and
 * saves photos and pose measurements to the log. _Ready reads the command-line user args into
 * fields, builds the stage and its two cameras, spawns the player, equips and dresses it, and
 * presses any requested inputs. Each physics tick advances the clock and fires every event whose
 * time was crossed since the previous tick: remote shots, reload, socket solve, fit and
 * measurements. Due photos are taken in time order, and _busy stops the clock while a capture
 * waits on rendered frames. At the quit time the held inputs are released and the tree quits.
 */
namespace Zalteno.Core.Debug.Labs;

using System.Collections.Generic;
using System.Globalization;
using Actor.Equipment;
using Actor.Player;
using Godot;
using Items;

/// <summary>Pose lab for a held pistol, one session: loads the player holding `--item=`
/// (optionally `--aim`, `--walk`, `--wear=`, `--offhand`), replays remote shots at
/// `--shoot-at=` sim seconds (one per shot) and a reload at `--reload-at=`;
/// `--shots=t:view,…` takes a photo at each time from the view (`right` default, also `left`,
/// `front`, `back`, `top`, `hand`, `far`, and `grip-`/`sup-`/`watch-` close-ups) in its own
/// `_{t}_{view}` file; `--pitch=` sets the aim camera's pitch. Files `{out}_{t}_{view}.png`.</summary>
public partial class PistolPoseLab : Node3D
{
    /// <summary>
    /// Sorted by time in ParseArgs, so the capture loop can always take the front entry.
    /// </summary>
    private readonly List<(float At, string View)> _shots = [];
    private readonly List<float> _shootAt = [];
    /// <summary>
    /// A time of -1 never fires, because an event needs prev &lt; t, and the clock starts at 0 and
    /// only grows; without --quit= the run ends at 3 s.
    /// </summary>
    private float _reloadAt = -1f, _quitAt = 3f, _pitchDeg;
    private bool _aim;
    private string[] _walk = [], _wear = [];
    /// <summary>
    /// Null when --offhand is absent, true for a bare --offhand, false for --offhand=off.
    /// </summary>
    private bool? _offHand;
    private bool _female;
    /// <summary>
    /// Null unless --rot= or --pos= is given, in which case it overrides the hold's socket.
    /// </summary>
    private Vector3? _rot, _pos;
    private string _out = "user://pistol_lab", _item = "kloc7";
    /// <summary>
    /// -1 disables fitting; the tick check also needs a value above 0, so --fit-at=0 never fits
    /// either.
    /// </summary>
    private float _fitAt = -1f, _elapsed;
    private PlayerController _player;
    private SubViewport _photo;
    private Camera3D _photoCamera, _aimCamera;
    /// <summary>
    /// Set for the whole of a photo capture, which spans several frames, so no tick runs meanwhile.
    /// </summary>
    private bool _busy;
    private float _solveAt = -1f;
    private Vector3 _nudge, _gripShift;
    private float _measureAt = -1f, _handsAt = -1f;

    public override void _Ready()
    {
        // Arguments must be parsed before the stage is built, because the aim camera reads
        // _pitchDeg.
        ParseArgs();
        BuildStage();
        // Turns on tracing in both hand pose solvers for the whole run.
        Actor.Poses.SupportHandPose.Trace = true;
        Actor.Poses.HandGripPose.Trace = true;
        _player = ResourceLoader.Load<PackedScene>(
            _female ? "res://Scenes/Player/PlayerFemale.tscn" : "res://Scenes/Player/Player.tscn")
            .Instantiate<PlayerController>();
        _player.Name = "Player";
        AddChild(_player);
        _player.GlobalPosition = new Vector3(0f, 0.05f, 0f);
        // The firearm spec is null when the item id is not in the database; the magazine below
        // then falls back to 17 rounds.
        var fs = Items.ItemDatabase.Has(_item) ? Items.ItemDatabase.Get(_item).Firearm : null;
        // Hand-tuned hold: the lab is where the values are found
        var g = GunHold.For(fs);
        // The command-line overrides are written onto the hold that GunHold.For returns.
        if (_rot is { } rot) g.SocketDegrees = rot;
        if (_pos is { } pos) g.SocketPosition = pos;
        // A fresh magazine, not the spec's spare: the lab shoots full below
        _player.UpdateHeldWeapon(_item == "none" ? null : new ItemStack(_item, 1, 1f,
            fs?.Capacity ?? 17, FireMode.Single, null));
        // Off-hand runs dress the flashlight too, on or off as asked
        if (_offHand.HasValue || _wear.Length > 0)
            _player.Dress(_offHand.HasValue ? [.. _wear, "flashlight"] : _wear);
        // Without --offhand the flashlight state is left as it is.
        if (_offHand is { } lit) _player.SetFlashlightOn(lit);
        // Simulated presses stay held until the quit tick releases them.
        if (_aim) Input.ActionPress("aim");
        foreach (var a in _walk) Input.ActionPress(a);
    }

    private void ParseArgs()
    {
        foreach (var a in OS.GetCmdlineUserArgs())
        {
            // The value is everything after the first '=', so "--shots=1.5:top" gives "1.5:top";
            // flags without '=' get an empty value.
            var v = a.Contains('=') ? a[(a.IndexOf('=') + 1)..] : "";
            // Flags match by prefix and the first match wins. Bare --walk presses move_forward,
            // while --walk=move_forward+move_left presses both actions. Unknown flags are ignored.
            if (a.StartsWith("--rot=")) _rot = Vec(v);
            else if (a.StartsWith("--pos=")) _pos = Vec(v);
            else if (a.StartsWith("--item=")) _item = v;
            else if (a.StartsWith("--fit-at="))    _fitAt = F(v);
            else if (a == "--female") _female = true;
            else if (a == "--aim") _aim = true;
            else if (a.StartsWith("--walk")) _walk = v.Length > 0 ? v.Split('+') : ["move_forward"];
            else if (a.StartsWith("--wear=")) _wear = v.Split(',');
            else if (a.StartsWith("--offhand")) _offHand = v != "off";
            else if (a.StartsWith("--pitch=")) _pitchDeg = F(v);
            else if (a.StartsWith("--reload-at=")) _reloadAt = F(v);
            else if (a.StartsWith("--shoot-at="))
                foreach (var t in v.Split(',')) _shootAt.Add(F(t));
            else if (a.StartsWith("--shots="))
                foreach (var s in v.Split(','))
                { var kv = s.Split(':'); _shots.Add((F(kv[0]), kv.Length > 1 ? kv[1] : "right")); }
            else if (a.StartsWith("--grip-shift=")) _gripShift = Vec(v);   // metres, world
            else if (a.StartsWith("--solve-at=")) _solveAt = F(v);
            else if (a.StartsWith("--nudge=")) _nudge = Vec(v);
            else if (a.StartsWith("--measure-at=")) _measureAt = F(v);
            else if (a.StartsWith("--hands-at=")) _handsAt = F(v);
            else if (a.StartsWith("--quit=")) _quitAt = F(v);
            else if (a.StartsWith("--out=")) _out = v;
        }
        // Sorting lets shots be given in any order on the command line.
        _shots.Sort((a, b) => a.At.CompareTo(b.At));
    }

    private void BuildStage()
    {
        // Colour background and colour ambient light give an even grey surround with no sky.
        var env = new Godot.Environment                          // flat grey ambient
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.55f, 0.58f, 0.62f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.5f, 0.52f, 0.56f),
            AmbientLightEnergy = 1f,
            TonemapMode = Godot.Environment.ToneMapper.Filmic,
        };
        AddChild(new WorldEnvironment { Environment = env });
        // Shadowed key light from above, plus a weaker unshadowed fill from the opposite side.
        var sun = new DirectionalLight3D { LightEnergy = 2f, ShadowEnabled = true,
            RotationDegrees = new Vector3(-50f, 30f, 0f) };
        AddChild(sun);
        var fill = new DirectionalLight3D { LightEnergy = 0.6f,
            RotationDegrees = new Vector3(-20f, -150f, 0f) };
        AddChild(fill);
        // The 0.2 m box centred at -0.1 puts its top at y = 0, level with the visual plane; the
        // player is spawned 0.05 m above it.
        var floor = new StaticBody3D { CollisionLayer = 1 };
        floor.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(20f, 0.2f, 20f) },
            Position = new Vector3(0f, -0.1f, 0f) });
        floor.AddChild(new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(20f, 20f),
            Material = new StandardMaterial3D { AlbedoColor = new Color(0.3f, 0.32f, 0.3f) } } });
        AddChild(floor);
        // The post stands at z = -8, the same distance as the remote shots' target point.
        AddChild(new MeshInstance3D     // the target: a red post 8 m out
        {
            Mesh = new BoxMesh { Size = new Vector3(0.1f, 3f, 0.1f),
                Material = new StandardMaterial3D { AlbedoColor = new Color(0.8f, 0.2f, 0.2f) } },
            Position = new Vector3(0f, 1.5f, -8f),
        });
        // Current on the main viewport; its pitch comes from --pitch= and is set after the camera
        // joins the tree.
        _aimCamera = new Camera3D           // the pitch is a parameter
        {
            Current = true, Position = new Vector3(0.45f, 1.85f, 2.4f),
        };
        AddChild(_aimCamera);
        _aimCamera.RotationDegrees = new Vector3(_pitchDeg, 0f, 0f);
        // Always updating, so the texture holds the latest frame when it is saved.
        _photo = new SubViewport { Size = new Vector2I(900, 900),
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        AddChild(_photo);
        _photoCamera = new Camera3D { Fov = 35f };
        _photo.AddChild(_photoCamera);
        // MakeCurrent needs the camera in the tree, so it runs after AddChild, and it only takes
        // effect inside _photo; the aim camera stays on the main view.
        _photoCamera.MakeCurrent();
    }

    /// <summary>
    /// Async void: an await hands control back to the engine mid-loop, and later ticks then return
    /// early on _busy until the capture finishes.
    /// </summary>
    public override async void _PhysicsProcess(double delta)
    {
        if (_player == null || _busy) return;                  // a photo is being taken
        // A ticked event fires once. For example, with --shoot-at=1.0 and 1/60 s ticks, it fires
        // on the tick where prev is just below 1 and _elapsed reaches 1; every later tick has prev
        // ≥ 1. A repeated time fires that many shots in the same tick.
        var prev = _elapsed; _elapsed += (float)delta;
        foreach (var t in _shootAt)
            if (prev < t && _elapsed >= t)
                _player.PlayRemoteShot(Vector3.Zero, new Vector3(0f, 1.4f, -8f), Vector3.Back, 3);
        if (prev < _reloadAt && _elapsed >= _reloadAt)
            _player.PlayRemoteReload(true);
        // The solve runs once, before any fit, measurement or photo due in the same tick.
        if (_solveAt > 0f && prev < _solveAt && _elapsed >= _solveAt) SolveSocket();
        if (_fitAt > 0f && prev < _fitAt && _elapsed >= _fitAt) FitToFist();
        // The nudge is applied in the socket's own axes (Basis * _nudge) on the first tick the
        // socket is found, then cleared.
        if (_nudge != Vector3.Zero && _player.FindChild("SocketOffset", true, false) is Node3D so)
        {                                               // keep the Player in sync: assigning the
            so.Position += so.Basis * _nudge;           //  socket mesh does NOT write the pose back
            _player.Hold.SocketPosition = so.Position;
            GD.Print($"LAB nudged socket pos = new({so.Position.X:0.000}f, " +
                $"{so.Position.Y:0.000}f, {so.Position.Z:0.000}f)");
            _nudge = Vector3.Zero;
        }
        if (_measureAt > 0f && prev < _measureAt && _elapsed >= _measureAt) MeasureFist();
        if (_handsAt > 0f && prev < _handsAt && _elapsed >= _handsAt) MeasureHands();
        // A while loop so every photo already due is taken, one after another.
        while (_shots.Count > 0 && _elapsed >= _shots[0].At)
        {
            var (at, view) = _shots[0];
            _shots.RemoveAt(0);
            _busy = true;
            Aim(view);
            // let a few frames render before the photo is taken
            for (var wait = 0; wait < 4; wait++) { Aim(view); await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw); }
            var file = $"{_out}_{at.ToString("0.00", CultureInfo.InvariantCulture)}_{view}.png";
            var err = _photo.GetTexture().GetImage().SavePng(file);
            // The barrel angle is the asin of the world Y component of the muzzle's local Y axis;
            // an axis of (0, 0.5, 0.866) gives 30°. The clamp guards rounding past ±1, and the
            // angle is NaN when there is no Muzzle node.
            var mz = _player.FindChild("Muzzle", true, false) as Node3D;
            // the barrel's world angle from horizontal (+ up, - down)
            var barrel = mz == null ? float.NaN
                : Mathf.RadToDeg(Mathf.Asin(Mathf.Clamp(mz.GlobalTransform.Basis.Y.Normalized().Y, -1f, 1f)));
            GD.Print($"LAB shot {file} {err} aiming={_player.IsAiming} raised={_player.GunRaised} " +
                $"reload={_player.ReloadProgress:0.00} " +
                $"pitch={Mathf.RadToDeg(_player.AimPitch):0.0} barrel={barrel:0.0}" + SupportReport());
            _busy = false;
        }
        // Checked after captures, so a photo due by this tick is saved first; photos timed later
        // than that are never taken.
        if (_elapsed >= _quitAt)
        {
            Input.ActionRelease("aim");
            foreach (var a in _walk) Input.ActionRelease(a);
            GetTree().Quit();
        }
    }

    private string SupportReport()
    {   // is the support hand at its marker, and is the solve applied
        // Returns an empty string unless the marker and the pose are found and the pose sits
        // directly under a Skeleton3D.
        if (_player.FindChild("SupportWrist", true, false) is not Node3D marker
            || _player.FindChild("SupportHandPose", true, false) is not Actor.Poses.SupportHandPose pose
            || pose.GetParent() is not Skeleton3D skel) return "";
        // Bone poses are in skeleton space, so the skeleton's global transform lifts the hand into
        // world space; a 0.012 m gap prints as 12 mm.
        var wrist = skel.GlobalTransform * skel.GetBoneGlobalPose(skel.FindBone("LeftHand")).Origin;
        return $" support: influence={pose.Influence:0.00} goal={(pose.WristInHand == null ? "none" : "set")} " +
            $"wrist-to-marker={wrist.DistanceTo(marker.GlobalPosition) * 1000f:0} mm";
    }

    /// <summary>Solves the socket rotation that turns the WeaponAttachment's current frame into
    /// the builders' axes, installs it on the hold and the socket, and prints it; with
    /// `--grip-shift=` the socket position moves too.</summary>
    private void SolveSocket()
    {
        // Both nodes are searched recursively by name under the player; without either, nothing
        // changes.
        if (_player.FindChild("WeaponAttachment", true, false) is not Node3D wa
            || _player.FindChild("SocketOffset", true, false) is not Node3D so)
        { GD.PrintErr("LAB no hand socket"); return; }
        // The target frame's X column points down, its Y column points forward, and its Z column
        // is their cross product.
        Vector3 fwd = Vector3.Forward, up = (-Vector3.Up), back = fwd;   // the builders' axes
        var target = new Basis(up, back, up.Cross(back));
        var wag = wa.GlobalTransform.Basis.Orthonormalized();
        // rel satisfies wag * rel = target: it is the local rotation that brings the attachment's
        // current world frame onto the target. Orthonormalizing drops scale and drift.
        var rel = (wag.Inverse() * target).Orthonormalized();
        // YXZ matches Node3D's default rotation order, so the degrees can be used directly as
        // RotationDegrees.
        var euler = rel.GetEuler(EulerOrder.Yxz), deg = euler * Mathf.RadToDeg(1f);
        _player.Hold.SocketDegrees = deg;
        // The rotation is set on the live socket too, so photos taken after the solve show it.
        so.RotationDegrees = deg;                                        // and paint the lab
        GD.Print($"LAB solved socket rot = new({deg.X:0.0}f, {deg.Y:0.0}f, {deg.Z:0.0}f)");
        if (_gripShift != Vector3.Zero)    // the grip repositions too
        {
            // The world-space shift is added to the socket's current world position, then
            // converted into WeaponAttachment's local frame.
            var m = so.GlobalPosition + _gripShift;
            var w2l = wa.GlobalTransform.AffineInverse() * m;
            _player.Hold.SocketPosition = w2l;
            so.Position = w2l;
            GD.Print($"LAB solved socket pos = new({w2l.X:0.000}f, {w2l.Y:0.000}f, {w2l.Z:0.000}f)");
        }
    }

    /// <summary>Where the grip bones of both hands sit, relative to the right hand's
    /// global pose.</summary>
    private void MeasureHands()
    {
        // Does nothing when the player has no skeleton.
        if (_player.Skeleton is not { } sk) return;
        // Both poses are in skeleton space, so multiplying by the inverse right-hand pose gives
        // each bone in the right hand's frame; bones not found are skipped.
        var hand = sk.GetBoneGlobalPose(sk.FindBone("RightHand")).AffineInverse();
        foreach (var n in new[] { "LeftHand", "LeftMiddleProximal", "LeftMiddleDistal",
            "LeftThumbDistal", "RightMiddleProximal", "RightLittleProximal", "RightIndexProximal",
            "RightThumbDistal" })
        {
            var i = sk.FindBone(n);
            if (i < 0) continue;
            var v = hand * sk.GetBoneGlobalPose(i).Origin;
            // Snapped to the millimetre.
            GD.Print($"LAB hands {n,-22} {v.Snapped(Vector3.One * 0.001f)}");
        }
    }

    /// <summary>Prints the right hand's bones and the socket's meshes in the socket's own
    /// frame, and the head and neck axes in skeleton space.</summary>
    private void MeasureFist()
    {
        // The socket's grandparent must be the skeleton, or nothing is printed except the error.
        if (_player.FindChild("SocketOffset", true, false) is not Node3D so ||
            so.GetParent()?.GetParent() is not Skeleton3D sk)
        { GD.PrintErr("LAB nothing to measure"); return; }
        // Maps world positions into the socket's frame.
        var inv = so.GlobalTransform.AffineInverse();
        for (var i = 0; i < sk.GetBoneCount(); i++)
        {
            var n = sk.GetBoneName(i);
            // Keeps only right-side bones whose names mention the hand or a finger.
            if (!n.StartsWith("Right") || (!n.Contains("Hand") && !n.Contains("Thumb") &&
                !n.Contains("Index") && !n.Contains("Middle") && !n.Contains("Ring") &&
                !n.Contains("Little"))) continue;
            var v = sk.GlobalTransform * sk.GetBoneGlobalPose(i).Origin;
            GD.Print($"LAB bone {n,-28} {(inv * v).Snapped(Vector3.One * 0.001f)}");
        }
        foreach (var bn in new[] { "Head", "Neck" })
        {
            var bi = sk.FindBone(bn);
            if (bi < 0) continue;
            var b = sk.GetBoneGlobalPose(bi);
            // Orthonormalized so the printed axes are unit directions without scale.
            var bo = b.Basis.Orthonormalized();
            GD.Print($"LAB {bn} in skeleton space: X={bo.X.Snapped(Vector3.One * 0.01f)} " +
                $"Y={bo.Y.Snapped(Vector3.One * 0.01f)} Z={bo.Z.Snapped(Vector3.One * 0.01f)}");
        }
        foreach (MeshInstance3D mi in so.FindChildren("*", "MeshInstance3D", true, false))
        {
            // The mesh box is carried into the socket frame; a rotated box is re-enclosed
            // axis-aligned, so it can be larger than the mesh.
            var aabb = inv * mi.GlobalTransform * mi.GetAabb();
            GD.Print($"LAB mesh {mi.Name} from {aabb.Position.Snapped(Vector3.One * 0.001f)} " +
                $"to {aabb.End.Snapped(Vector3.One * 0.001f)}");
        }
    }

    /// <param name="view"><c>right</c> (default), <c>left</c>, <c>front</c>, <c>back</c>,
    /// <c>top</c>, <c>hand</c> or <c>far</c>; <c>grip-</c>, <c>sup-</c> and <c>watch-</c> with a
    /// side take a close-up of that node.</param>
    private void Aim(string view)
    {
        // A point about chest height, 0.25 m ahead of the player's origin, that the full-body
        // views look at.
        var chest = _player.GlobalPosition + new Vector3(0f, 1.35f, -0.25f);
        // Prefixed views frame a node. If that node is missing, the view falls through to the
        // full-body switch, where a name such as "grip-left" matches no case and takes the
        // right-side default.
        var bone = (view.StartsWith("sup-") ? _player.FindChild("SupportWrist", true, false)
            : view.StartsWith("grip-") ? _player.FindChild("SocketOffset", true, false)
            : view.StartsWith("watch-") ? _player.FindChild("Watch", true, false) : null) as Node3D;
        if (bone != null)
        {
            // The side is the text after the first '-', so "sup-top" places the camera 0.5 m above
            // the support wrist.
            var offset = view[(view.IndexOf('-') + 1)..] switch
            {
                "left"  => new Vector3(-0.5f, 0.05f, 0f),
                "top"   => new Vector3(0f, 0.5f, 0.02f),
                "under" => new Vector3(0.02f, -0.5f, 0f),
                "back"  => new Vector3(0f, 0.05f, 0.5f),
                "front" => new Vector3(0f, 0.05f, -0.5f),
                _       => new Vector3(0.5f, 0.05f, 0f),                 // "right"
            };
            var at = bone.GlobalPosition;
            _photoCamera.GlobalPosition = at + offset;
            // For mostly vertical offsets (top, under), Up would be near-parallel to the view
            // direction, so Forward is used as the up vector.
            _photoCamera.LookAt(at, Mathf.Abs(offset.Y) > 0.3f ? Vector3.Forward : Vector3.Up);
            return;
        }
        var (pos, look) = view switch
        {
            "left"  => (new Vector3(-2.4f, 0.1f, 0f), chest),
            "front" => (new Vector3(0.3f, 0.1f, -2.8f), chest),
            "back"  => (new Vector3(0.6f, 0.4f, 2.6f), chest),
            "top"   => (new Vector3(0.01f, 2.8f, 0f), chest),         // just off the vertical
            "hand"  => (new Vector3(1.0f, 0.25f, -0.90f), chest + new Vector3(0.15f, 0.05f, -0.35f)),
            "far"   => (new Vector3(3.5f, 0.6f, 1.5f), chest + new Vector3(0f, -0.4f, -1.5f)),
            _       => (new Vector3(2.4f, 0.1f, 0f), chest),          // "right"
        };
        // The camera position is relative to the chest point, but the look targets are absolute.
        _photoCamera.GlobalPosition = chest + pos;
        var up = view == "top" ? Vector3.Forward : Vector3.Up;        // no singular look-elevation
        _photoCamera.LookAt(look, up);
    }

    /// <summary>
    /// Invariant parsing, so "1.5" reads the same under any locale; malformed text throws.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static readonly Transform3D RifleInFist = new(
        new Basis(new Vector3(0.94210f, 0.33528f, 0.00582f),
                  new Vector3(0.02118f, -0.04218f, -0.99889f),
                  new Vector3(-0.33466f, 0.94118f, -0.04684f)),
        new Vector3(0.01350f, 0.10879f, -0.01032f));
    static readonly Basis BuilderToModel =
        new Basis(new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, -1f), new Vector3(-1f, 0f, 0f));

    /// <summary>
    /// Expects at least three comma-separated numbers; extra values are ignored and fewer throw.
    /// </summary>
    private static Vector3 Vec(string s)
    {
        var xyz = s.Split(',');
        return new Vector3(F(xyz[0]), F(xyz[1]), F(xyz[2]));
    }
}
