/*
 * Builds an interactive preview scene of four character bodies standing in a row, each dressed in
 * its own outfit and driven by its own looping walk and idle clips. `_Ready` creates lighting,
 * ground, bodies and an orbit camera. For each body it records an outfit/player pair in `_cast`,
 * and `_UnhandledInput` later walks that list to re-dress or re-animate every body. Mouse input
 * changes `_orbit` and `_distance`, and `UpdateCamera` turns them into the pivot's rotation and
 * the camera's offset.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.Actor;
using Zalteno.Core.Rigging;

namespace Zalteno.Core.Debug;

/// <summary>Four wardrobe bodies × two animation clips, swapped in one scene.
///
/// Outfits are swapped at runtime: Space dresses every body as a random
/// stranger, 1 and 2 switch between the walk and idle clips.
///
/// Clips come from Mesh2Motion's animation-only exports and are retargeted
/// onto each body's own skeleton.
///
/// The two zombie bodies (`ZombieMale`, `ZombieFemale`) start grimy; the
/// player bodies start clean.</summary>
public partial class WardrobeLab : Node3D
{
    /// <summary>
    /// Each name is used as the asset file name, the holder node name, and the index into `Looks`,
    /// so the two arrays must stay the same length. A `Zombie` prefix selects the starting grime.
    /// </summary>
    private static readonly string[] Bodies = ["PlayerMale", "PlayerFemale", "ZombieMale", "ZombieFemale"];

    private static readonly string[][] Looks =
    [
        ["tshirt_red", "jeans_blue", "work_shoes_brown", "crew_socks_grey", "jacket", "cap"],
        ["blouse_teal", "long_skirt_brown", "heeled_boots_black", "wool_sweater_cream", "cloche_hat_wine"],
        ["longsleeve_charcoal", "overalls_denim", "boots", "work_gloves_tan", "army_helmet_olive"],
        ["tank_top_white", "leggings_black", "riding_boots_brown", "peacoat_camel", "hood_grey"],
    ];

    private Node3D? _pivot;
    private Camera3D? _camera;
    /// <summary>
    /// Filled once in `_Ready`, in the same order as `Bodies`.
    /// </summary>
    private readonly List<(Outfit Outfit, AnimationPlayer Player)> _cast = [];
    private readonly RandomNumberGenerator _rng = new();
    /// <summary>
    /// X is pitch and Y is yaw, in radians, applied to the pivot by `UpdateCamera`.
    /// </summary>
    private Vector2 _orbit = new(0.12f, 0.35f);
    /// <summary>
    /// The camera's distance along the pivot's local Z. Zooming in stops at 1; zooming out has no
    /// upper limit.
    /// </summary>
    private float _distance = 5.5f;
    private bool _drag;

    public override void _Ready()
    {
        AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-50, 30, 0), ShadowEnabled = true });
        AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0.22f, 0.24f, 0.27f),
                // Explicit, so the dark side of a dark jacket reads as shade
                // rather than sky.
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Color(0.55f, 0.57f, 0.6f),
            },
        });

        var ground = new StaticBody3D();
        ground.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(20, .2f, 20) }, Position = new Vector3(0, -.1f, 0) });
        ground.AddChild(new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(20, 20) } });
        AddChild(ground);

        for (int b = 0; b < Bodies.Length; b++)
        {
            // (b − 1.5) × 1.1 gives −1.65, −0.55, 0.55 and 1.65, centring the row on the origin.
            var holder = new Node3D { Name = Bodies[b], Position = new Vector3((b - 1.5f) * 1.1f, 0, 0) };
            AddChild(holder);
            // The cached scene is reused, but each `Instantiate` call yields a separate node tree
            // per body.
            var body = ResourceLoader.Load<PackedScene>($"res://Assets/Characters/{Bodies[b]}.glb", null, ResourceLoader.CacheMode.Reuse).Instantiate<Node3D>();
            holder.AddChild(body);
            var outfit = Outfit.For(holder);
            // Zombies arrive GRIMY — a clean-but-zombie body would read wrong.
            outfit.Grime = Bodies[b].StartsWith("Zombie") ? 0.7f : 0f;
            outfit.Wear(Looks[b]);
            _cast.Add((outfit, Animate(body)));
        }

        // The pivot sits at a height of 1, so orbiting turns around roughly chest height rather
        // than the feet.
        _pivot = new Node3D { Position = new Vector3(0, 1, 0) };
        AddChild(_pivot);
        _camera = new Camera3D { Fov = 40 };
        _pivot.AddChild(_camera);
        UpdateCamera();
    }

    private static AnimationPlayer Animate(Node3D character)
    {
        // This body's own skeleton — never paths authored against another
        // import.
        var skeleton = Find<Skeleton3D>(character)!;
        // The path is relative to the character, which becomes the player's parent and therefore
        // its default root node. This lets retargeted tracks resolve against this body.
        var skelPath = (string)character.GetPathTo(skeleton);
        var player = new AnimationPlayer { Name = "LabAnim" };
        character.AddChild(player);

        var lib = new AnimationLibrary();
        // Every clip becomes a LOOP before it goes in.
        foreach (var (name, source) in new[] { ("walk", "Walk"), ("idle", "Idle A") })
        {
            // The source scene is instantiated only to reach its player. It is never added to the
            // tree and is freed by hand below.
            var src = ResourceLoader.Load<PackedScene>($"res://Assets/Mesh2Motion/{source}.glb", null, ResourceLoader.CacheMode.Reuse).Instantiate();
            var srcPlayer = Find<AnimationPlayer>(src);
            // A source with no player or no clips is skipped, so a name can be missing from the
            // library; this is why `walk` is tested before `Play`.
            if (srcPlayer is not null && srcPlayer.GetAnimationList().Length > 0)
            {
                // Only the first clip is taken. It is duplicated so that retargeting and the loop
                // setting change the copy, not the animation held by the cached source.
                var anim = (Animation)srcPlayer.GetAnimation(srcPlayer.GetAnimationList()[0]).Duplicate();
                HumanoidClip.Retarget(anim, skeleton, skelPath);
                anim.LoopMode = Animation.LoopModeEnum.Linear;
                lib.AddAnimation(name, anim);
            }
            src.Free();
        }
        // Adding the library under an empty name lets clips be played as plain `walk` and `idle`,
        // with no prefix.
        player.AddAnimationLibrary("", lib);
        if (lib.HasAnimation("walk")) player.Play("walk");
        return player;
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event is InputEventKey { Pressed: true } key)
        {
            switch (key.Keycode)
            {
                case Key.Space:
                    foreach (var (outfit, _) in _cast)
                    {
                        // A WORN stranger per body, each from its own fresh seed.
                        uint seed = _rng.Randi();
                        // Every index gets a new generator seeded with seed + i × 7919, so one
                        // stranger returns the same value for the same index. For example, seed 5
                        // and index 2 give seed 15843.
                        outfit.Wear(Outfit.Stranger(i => new RandomNumberGenerator { Seed = seed + (ulong)i * 7919 }.Randf()));
                    }
                    break;
                case Key.Key1:
                case Key.Key2:
                    foreach (var (_, player) in _cast)
                    {
                        // Both keys switch every body at once: 1 plays `walk` and 2 plays `idle`.
                        player.Play(key.Keycode == Key.Key1 ? "walk" : "idle");
                    }
                    break;
            }
        }
        else if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left) _drag = mb.Pressed;
        else if (@event is InputEventMouseButton wheel && wheel.ButtonIndex == MouseButton.WheelUp && wheel.Pressed)
        {
            // Each wheel notch moves 0.3 units. Only presses are handled, so a release does not
            // step the zoom twice.
            _distance = Math.Max(1f, _distance - .3f);
            UpdateCamera();
        }
        else if (@event is InputEventMouseButton wheelDn && wheelDn.ButtonIndex == MouseButton.WheelDown && wheelDn.Pressed)
        {
            _distance += .3f;
            UpdateCamera();
        }
        else if (@event is InputEventMouseMotion { Relative: var rel } && _drag)
        {
            // Vertical motion changes pitch and horizontal motion changes yaw, at 0.01 radians per
            // pixel; a 100-pixel drag right changes yaw by −1.
            _orbit += new Vector2(-rel.Y, -rel.X) * .01f;
            UpdateCamera();
        }
    }

    private void UpdateCamera()
    {
        // The guard covers calls made before `_Ready` has created the pivot and camera.
        if (_pivot is null || _camera is null)
        {
            return;
        }
        _pivot.Rotation = new Vector3(-_orbit.X, _orbit.Y, 0);
        _camera.Position = new Vector3(0, 0, _distance);
    }

    // Search only the imported character.
    private static T? Find<T>(Node root) where T : Node
        => root is T hit ? hit : root.GetChildren().Select(Find<T>).FirstOrDefault(n => n is not null);
}
