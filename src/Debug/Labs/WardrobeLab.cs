/*
 * Builds a test scene of four character models in a row, each dressed through an Outfit and
 * animated with clips retargeted onto its own skeleton. _Ready assembles lighting, floor, bodies,
 * outfits and animation players, keeping each Outfit and AnimationPlayer pair in _cast in body
 * order; Photograph and the input handler later walk that list. Command-line user arguments are
 * read on demand through Arg. The camera state in _orbit, _distance and _pivot is shared by input
 * handling and Photograph, and is applied only through UpdateCamera.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;

namespace Zalteno.Core.Debug.Labs;

using Zalteno.Core.Actor.Body;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Actor.Rigging;

/// Clothing fit, seen rather than asserted: four archetype bodies side by side,
/// skinned through their own armatures, playing a movement clip.
///
///  - Left-drag orbits, wheel zooms. Space dresses everyone as a random stranger.
///  - --shots=yaw:pitch:dist[:height[:col]] writes one png per shot under --out (default user://wardrobe_lab), --quit quits after
///  - --xray hides every garment, --seek=0.4 pauses the animation mid-stride
///
/// Run:  godot --path . res://Core/Debug/Labs/WardrobeLab.tscn
/// Run:  godot --path . res://Core/Debug/Labs/WardrobeLab.tscn -- --shots=-18:9:3.4,0:14:3.4 --seek=0.4 --xray --quit
public partial class WardrobeLab : Node3D
{
    /// <summary>
    /// Each name is both the plot node's name and the glb file name; its index sets the x position
    /// and picks from Looks and Armour, and a "Zombie" prefix turns on grime.
    /// </summary>
    private static readonly string[] Bodies = ["PlayerMale", "PlayerFemale", "ZombieMale", "ZombieFemale"];

    /// Each body wears its own look; --look=N puts all four in Looks[N % 4].
    static readonly string[][] Looks =
    [
        ["tshirt_red", "jeans_blue", "work_shoes_brown", "crew_socks_grey", "jacket", "cap"],
        ["blouse_teal", "long_skirt_brown", "heeled_boots_black", "wool_sweater_cream", "cloche_hat_wine"],
        ["longsleeve_charcoal", "overalls_denim", "boots", "work_gloves_tan", "army_helmet_olive"],
        ["tank_top_white", "leggings_black", "riding_boots_brown", "peacoat_camel", "hood_grey"],
    ];

    /// Tactical kit: undersuit, vest, trousers, boots, gloves and helmet, one colour per body.
    /// --armour hangs these on the four bodies side by side.
    static readonly string[] ArmourColours = ["slate", "black", "olive", "desert"];

    /// <summary>
    /// Colour wraps by modulo and the undersuit alternates, so index 2 gives olive pieces over a
    /// black undersuit and index 5 gives black pieces over a slate one.
    /// </summary>
    static string[] Armour(int index)
    {
        string colour = ArmourColours[index % ArmourColours.Length];
        return
        [
            index % 2 == 0 ? "tac_undersuit_black" : "tac_undersuit_slate",
            $"tac_vest_{colour}", $"tac_trousers_{colour}",
            $"tac_boots_{colour}", $"tac_gloves_{colour}", $"tac_helmet_{colour}",
        ];
    }

    /// <summary>
    /// Entries follow Bodies order, so a list index is also the body index that the T key passes to
    /// Armour.
    /// </summary>
    private readonly List<(Outfit Fit, AnimationPlayer Player)> _cast = [];
    private readonly RandomNumberGenerator _rng = new();
    private Node3D _pivot;
    private Camera3D _camera;
    /// <summary>
    /// X holds pitch and Y holds yaw, in radians; 0.12 and 0.35 are roughly 7 and 20 degrees.
    /// </summary>
    private Vector2 _orbit = new(0.12f, .35f);
    private float _distance = 5.5f;
    private bool _drag;

    public override void _Ready()
    {
        AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-50, 30, 0), ShadowEnabled = true });
        AddChild(new WorldEnvironment { Environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.22f, .24f, .27f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.55f, .57f, .60f),
        } });
        // So the feet cast something instead of floating over empty grey.
        var floor = new StaticBody3D();
        // The 0.2 m box is lowered by 0.1 m so its top sits at y = 0, flush with the plane mesh.
        floor.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(20, 0.2f, 20) }, Position = new Vector3(0, -0.1f, 0) });
        floor.AddChild(new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(20, 20) } });
        AddChild(floor);

        for (int i = 0; i < Bodies.Length; i++)
        {
            // Spacing (i - 1.5) * 1.1 places the bodies at x = -1.65, -0.55, 0.55 and 1.65,
            // centred on the origin.
            var plot = new Node3D { Name = Bodies[i], Position = new Vector3((i - 1.5f) * 1.1f, 0, 0) };
            AddChild(plot);
            var rig = ResourceLoader.Load<PackedScene>($"res://Assets/Models/Characters/{Bodies[i]}.glb").Instantiate<Node3D>();
            plot.AddChild(rig);
            var outfit = Outfit.For(plot);
            outfit.Grime = Bodies[i].StartsWith("Zombie") ? .7f : 0f;
            // Precedence is --armour, then a comma-separated --wear list, then --look taken modulo
            // the number of looks, and otherwise each body's own look.
            var frames = Arg("--armour") is not null ? Armour(i)
                : Arg("--wear") is { } wear ? wear.Split(',')
                : Int32.TryParse(Arg("--look"), out int look) ? Looks[look % Looks.Length] : Looks[i];
            outfit.Wear(frames);
            _cast.Add((outfit, Animate(rig, Arg("--clip"))));
            // --lap puts hands in the lap.
            if (Arg("--lap") is not null && Find<Skeleton3D>(rig) is { } lapSkeleton)
            {
                var lap = new LapHandsPose { Influence = 1f };
                // The pose is fitted to this outfit's lap standoff before it is attached to the
                // skeleton.
                lap.Fit(outfit.LapStandoff);
                lapSkeleton.AddChild(lap);
                GD.Print($"WARDROBE {Bodies[i]} lap standoff {outfit.LapStandoff:0.000} m");
                lapSkeleton.AddChild(new HandGripPose { Right = 1, Left = 1, RightGrip = HandGripPose.Grip.Rest });
            }
        }
        _pivot = new Node3D { Position = new Vector3(0, 1, 0) };
        AddChild(_pivot);
        _camera = new Camera3D { Fov = 40 };
        _pivot.AddChild(_camera);
        UpdateCamera();
        string shots = Arg("--shots");
        // Deferring the call lets _Ready return and the scene finish entering the tree before the
        // shots begin.
        if (!string.IsNullOrEmpty(shots))
            Callable.From(() => Photograph(shots)).CallDeferred();
    }

    /// <summary>
    /// A bare flag returns an empty string, so "is not null" tests for presence; "name=value"
    /// returns the value with surrounding quotes trimmed; the first matching argument wins, and
    /// null means absent.
    /// </summary>
    static string Arg(string name)
    {
        foreach (string a in OS.GetCmdlineUserArgs())
        {
            if (a == name) return string.Empty;
            if (a.StartsWith(name + "=")) return a[(name.Length + 1)..].Trim('"');
        }
        return null;
    }

    async void Photograph(string shots)
    {
        // Invariant culture makes "0.4" parse the same under every locale; with no valid --seek
        // the clips are frozen at 0.5 s.
        float seek = float.TryParse(Arg("--seek"), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 0.5f;
        string output = Arg("--out") ?? "user://wardrobe_lab";
        // Every player is seeked with an immediate update and paused, so all shots show the same
        // frame.
        foreach ((_, AnimationPlayer player) in _cast) { player.Seek(seek, true); player.Pause(); }
        if (Arg("--xray") is not null)
            foreach ((Outfit outfit, _) in _cast)
                foreach (var garment in outfit.Garments) garment.Visible = false;
        foreach (string shot in shots.Split(','))
        {
            // A shot such as "-18:9:3.4" becomes yaw -18 and pitch 9 degrees at 3.4 m; pitch goes
            // into X and yaw into Y of _orbit.
            float[] p = Array.ConvertAll(shot.Split(':'), q => float.Parse(q, CultureInfo.InvariantCulture));
            _orbit = new Vector2(Mathf.DegToRad(p[1]), Mathf.DegToRad(p[0]));
            // When distance, height or column are omitted, the values from the previous shot, or
            // the starting ones, carry over.
            _distance = p.Length > 2 ? p[2] : _distance;
            // Column uses the same spacing as the plots, so column 0 centres the pivot on the
            // first body at x = -1.65; a height without a column centres it at x = 0.
            if (p.Length > 3)
                _pivot.Position = new Vector3(p.Length > 4 ? (p[4] - 1.5f) * 1.1f : 0f, p[3], 0f);
            UpdateCamera();
            // Waiting four drawn frames lets the new camera transform and the paused pose reach
            // the viewport before its texture is read.
            for (int wait = 0; wait < 4; wait++) await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            string path = $"{output}_{shot.Replace(':', '_').Replace('.', 'p')}.png";
            // The printed value is the Error result returned by SavePng.
            GD.Print($"WARDROBE shot {path} {GetViewport().GetTexture().GetImage().SavePng(path)}");
        }
        if (Arg("--quit") is not null) GetTree().Quit();
    }

    /// <summary>
    /// Loads the walk and idle clips, plus an optional extra clip stored under "pose", takes the
    /// first animation from each donor scene, retargets it onto the character's first skeleton
    /// using the path from the character to that skeleton, loops it and plays "pose" if it loaded,
    /// otherwise "walk".
    /// </summary>
    static AnimationPlayer Animate(Node3D character, string extra = null)
    {
        var skeleton = Find<Skeleton3D>(character);
        string toRig = (string)character.GetPathTo(skeleton);
        var player = new AnimationPlayer { Name = "LabAnim" };
        character.AddChild(player);
        var library = new AnimationLibrary();
        var sources = new List<(string, string)> { ("walk", "Walk"), ("idle", "Idle A") };   // a res:// path, or a Mesh2Motion clip name
        // Inserting at the front makes the extra clip load first; it is stored under the key
        // "pose".
        if (!string.IsNullOrEmpty(extra)) sources.Insert(0, ("pose", extra));
        foreach ((string key, string source) in sources)
        {
            string path = source.StartsWith("res://") ? source : $"res://Assets/Animation/Mesh2Motion/{source}.glb";
            var donor = ResourceLoader.Load<PackedScene>(path).Instantiate();
            var anim = Find<AnimationPlayer>(donor);
            if (anim is not null && anim.GetAnimationList().Length > 0)
            {
                // Retargeting and the loop setting are applied to a duplicate rather than to the
                // loaded animation resource.
                var clip = (Animation)anim.GetAnimation(anim.GetAnimationList()[0]).Duplicate(false);
                HumanoidClip.Retarget(clip, skeleton, toRig);
                clip.LoopMode = Animation.LoopModeEnum.Linear;
                library.AddAnimation(key, clip);
            }
            // The donor scene is needed only to read its clip, so it is freed once the clip has
            // been taken.
            donor.Free();
        }
        // The empty library name lets clips be played by their bare keys, such as "walk".
        player.AddAnimationLibrary("", library);
        if (library.HasAnimation("pose")) player.Play("pose");
        else if (library.HasAnimation("walk")) player.Play("walk");
        return player;
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event is InputEventKey key && key.Pressed)
        {
            switch (key.Keycode)
            {
                case Key.Space:
                    foreach ((Outfit outfit, _) in _cast)
                    {
                        // Each outfit draws its own seed; Stranger's callback builds a fresh
                        // generator from seed + i * 7919, so the same i always yields the same
                        // value within one outfit, and seed 10 with i = 2 uses 15848.
                        uint seed = _rng.Randi();
                        outfit.Wear(Outfit.Stranger(i => new RandomNumberGenerator { Seed = seed + (ulong)i * 7919ul }.Randf()));
                    }
                    break;
                case Key.T:
                    // Re-dresses every body in its armour by cast index, as --armour does at
                    // startup.
                    for (int i = 0; i < _cast.Count; i++) _cast[i].Fit.Wear(Armour(i));
                    break;
                case Key.Key1 or Key.Key2:
                    // Key 1 switches every body to walk and key 2 to idle.
                    foreach ((_, AnimationPlayer player) in _cast) player.Play(key.Keycode == Key.Key1 ? "walk" : "idle");
                    break;
            }
        }
        else if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left } button) _drag = button.Pressed;
        else if (@event is InputEventMouseButton { ButtonIndex: MouseButton.WheelUp, Pressed: true })
        { _distance = Mathf.Max(1f, _distance - 0.3f); UpdateCamera(); }
        else if (@event is InputEventMouseButton { ButtonIndex: MouseButton.WheelDown, Pressed: true })
        { _distance += 0.3f; UpdateCamera(); }
        else if (@event is InputEventMouseMotion motion && _drag)
        { _orbit += new Vector2(-motion.Relative.Y, -motion.Relative.X) * 0.01f; UpdateCamera(); }
    }

    /// <summary>
    /// The pivot rotates and the camera sits at +Z inside it, facing the pivot; with pitch negated,
    /// a positive _orbit.X raises the camera above the pivot so it looks down, and the guard skips
    /// calls made before _Ready has built both nodes.
    /// </summary>
    private void UpdateCamera()
    {
        if (_pivot is null || _camera is null) return;
        _pivot.Rotation = new Vector3(-_orbit.X, _orbit.Y, 0);
        _camera.Position = new Vector3(0, 0, _distance);
    }

    /// <summary>
    /// Depth-first pre-order search that checks the root itself first and returns the first node of
    /// type T, or null if none is found.
    /// </summary>
    private static T Find<T>(Node root) where T : Node
    {
        if (root is T found) return found;
        foreach (Node child in root.GetChildren())
        {
            T hit = Find<T>(child);
            if (hit is not null) return hit;
        }
        return null;
    }
}
