/*
 * Shows a live, drag-rotatable 3D preview of a body inside a UI control. The constructor builds a
 * SubViewport with its own world, holding a stage, two directional lights, an ambient environment
 * and a camera. SetBody replaces the model on the stage, dresses it, starts a retargeted idle loop
 * and calls Frame, which caches the skeleton and head bone and aims the camera. Each _Process then
 * eases the camera toward the head bone. SetAppearance only repaints a model that an earlier
 * SetBody built.
 */
using System;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Actor.Rigging;
using Zalteno.Core.App;
using Zalteno.Core.Items;

namespace Zalteno.Core.Client.Menus;

/// <summary>Live 3D look of a body for the main menu — the same imported mesh, armour and idle
/// pose the map uses, lit by two key lights in its own world.</summary>
public sealed partial class CharacterPortrait : SubViewportContainer
{
    private const string IdleClip = "res://Assets/Animation/Mesh2Motion/Idle Subtle.glb";

    private readonly SubViewport _viewport;
    private readonly Node3D _stage;

    private readonly Camera3D _camera;

    private Node3D? _character;

    // The camera follows the head bone, eased, so the face stays framed while the idle plays.
    private Skeleton3D? _skeleton;
    /// <summary>
    /// -1 means no head bone was found, and _Process then stops following.
    /// </summary>
    private int _head = -1;
    /// <summary>
    /// Current camera target, which _Process eases toward the head.
    /// </summary>
    private Vector3 _aim;
    private BodyType? _body;
    private bool _drag;
    /// <summary>
    /// Stage yaw in radians, clamped by dragging and reapplied on every rebuild.
    /// </summary>
    private float _yaw = 0.12f;
    private Appearance _look = new();

    public CharacterPortrait()
    {
        Stretch = true;
        CustomMinimumSize = new Vector2(260, 300);
        MouseFilter = MouseFilterEnum.Stop;

        // OwnWorld3D keeps these lights and the model out of the game world, and WhenVisible skips
        // rendering while the control is hidden.
        _viewport = new SubViewport
        {
            OwnWorld3D = true, TransparentBg = true,
            Msaa3D = Viewport.Msaa.Msaa4X, RenderTargetUpdateMode = SubViewport.UpdateMode.WhenVisible,
        };
        AddChild(_viewport);
        _stage = new Node3D { Name = "Stage" };
        _viewport.AddChild(_stage);

        _viewport.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-28, -35, 0), LightEnergy = 0.85f,
            LightColor = new Color(1f, 0.93f, 0.84f) });
        _viewport.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-10, 160, 0), LightEnergy = 0.45f,
            LightColor = new Color(0.7f, 0.82f, 1f) });
        _viewport.AddChild(new WorldEnvironment { Environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.ClearColor,
            AmbientLightSource = Godot.Environment.AmbientSource.Color, AmbientLightColor = new Color(0.3f, 0.3f, 0.32f),
            AmbientLightEnergy = 0.8f, TonemapMode = Godot.Environment.ToneMapper.Filmic,
        } });
        _camera = new Camera3D { Fov = 24f, Current = true,
            PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off };
        _viewport.AddChild(_camera);
    }

    public void SetBody(BodyType body)
    {
        // If instantiation failed, _character stays null, so a later call with the same body tries
        // again.
        if (_body == body && _character is not null)
            return;
        _body = body;
        _character?.QueueFree();
        // Cleared at once so that _Process stops following the outgoing skeleton while it waits to
        // be freed.
        _skeleton = null;
        _character = CharacterModel.Instantiate(body);
        if (_character is null)
            return;
        _stage.AddChild(_character);
        // Back items are left out of the preview.
        var worn = StartingKit.Worn(null).Where(id => ItemDatabase.Get(id).Slot
            is not EquipSlot.Back);
        CharacterModel.Present(_character, _look, worn);
        PlayIdle(_character);
        Frame();
    }

    /// <summary>Repaints the wearer without rebuilding the set — the maker's slider.</summary>
    public void SetAppearance(Appearance look)
    {
        _look = look;
        if (_character is not null)
            look.ApplyTo(_character);
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left } press)
        {
            // Pressing starts a drag and releasing ends it.
            _drag = press.Pressed;
            AcceptEvent();
        }
        else if (@event is InputEventMouseMotion { Relative: var delta } && _drag)
        {
            // Each pixel of horizontal motion turns 0.01 rad, so 50 px gives 0.5 rad, clamped to
            // ±1.4 rad (about 80 degrees).
            _yaw = Mathf.Clamp(_yaw + delta.X * 0.01f, -1.4f, 1.4f);
            _stage.Rotation = new Vector3(0f, _yaw, 0f);
            AcceptEvent();
        }
    }

    private void Frame()
    {
        _stage.Rotation = new Vector3(0f, _yaw, 0f);
        // The eyes' mesh gives the height, with a default per body when there is none.
        var height = _body == BodyType.Female ? 1.56f : 1.69f;
        if (_character is not null && Find(_character, "Eyes") is MeshInstance3D helmet)
            height = helmet.GetAabb().GetCenter().Y;
        _skeleton = _character is null ? null : Find<Skeleton3D>(_character);
        _head = _skeleton?.FindBone("Head") ?? -1;
        // The target starts 5 cm below the eye height until _Process follows a head bone.
        _aim = new Vector3(0f, height - 0.05f, 0f);
        Aim(_aim);
    }

    public override void _Process(double delta)
    {
        // The UI factor, clamped to 0.25–2, sets the 3D render scale and is written only when it
        // changes.
        var dpr = Mathf.Clamp(UiScaling.Factor, 0.25f, 2f);
        if (!Mathf.IsEqualApprox(_viewport.Scaling3DScale, dpr)) _viewport.Scaling3DScale = dpr;
        if (_skeleton is null || _head < 0 || !_skeleton.IsInsideTree())
            return;
        var world = _skeleton.GlobalTransform * _skeleton.GetBoneGlobalPose(_head);
        // The point sits 5 cm up and 9 cm forward in the stage's turned frame and then drops 3 cm,
        // so it ends 2 cm above the bone and in front of the face.
        var lookAt = world.Origin + _stage.Basis * new Vector3(0f, 0.05f, 0.09f) - new Vector3(0f, 0.03f, 0f);
        // Frame-rate independent easing closes 1 − e^(−6·dt) of the gap each frame, about 9.5% at
        // 60 fps.
        _aim = _aim.Lerp(lookAt, 1f - Mathf.Exp(-6f * (float)delta));
        Aim(_aim);
    }

    private void Aim(Vector3 target)
    {
        // The camera sits 0.95 m along +Z and 3 cm above the target, looking down at it, and
        // ignores stage yaw, so the model turns while the view stays put.
        var eye = target + new Vector3(0f, 0.03f, 0.95f);
        _camera.Transform = new Transform3D(
            Basis.LookingAt(target - eye, Vector3.Up), eye);
    }

    /// <summary>Retargets the shared idle clip onto the body's skeleton and loops it.</summary>
    private static void PlayIdle(Node3D character)
    {
        if (Find<Skeleton3D>(character) is not { } skeleton || ResourceLoader.Load<PackedScene>(IdleClip)?.Instantiate()
            is not { } model)
            return;
        var clip = Find<AnimationPlayer>(model);
        if (clip is not null && clip.GetAnimationList().Length > 0)
        {
            // Retargeting and the loop mode change this copy rather than the clip taken from the
            // loaded scene.
            var idle = (Animation)clip.GetAnimation(clip.GetAnimationList()[0]).Duplicate();
            // Track paths are relative to the character, which becomes the new player's parent.
            HumanoidClip.Retarget(idle, skeleton, (string)character.GetPathTo(skeleton), null);
            idle.LoopMode = Animation.LoopModeEnum.Linear;
            var library = new AnimationLibrary();
            library.AddAnimation("idle", idle);
            var player = new AnimationPlayer { Name = "PortraitAnim" };
            character.AddChild(player);
            player.AddAnimationLibrary("", library);
            player.Play("idle");
        }
        // The loaded instance is freed whether or not it had clips, and the copied clip lives on
        // in the library.
        model.Free();
    }

    /// <summary>
    /// Depth-first search that includes the root and returns the first match in child order, or
    /// null.
    /// </summary>
    private static T? Find<T>(Node root) where T : Node
    {
        if (root is T match)
            return match;
        foreach (var child in root.GetChildren())
            if (Find<T>(child) is { } inside)
                return inside;
        return null;
    }

    private static Node? Find(Node root, string suffix)
    {
        // Matches by name suffix, so the first node depth-first whose name ends with the suffix
        // wins.
        if (root.Name.ToString().EndsWith(suffix, StringComparison.Ordinal))
            return root;
        foreach (var child in root.GetChildren())
            if (Find(child, suffix) is { } inside)
                return inside;
        return null;
    }
}
