/*
 * Shows a 3D menu scene behind the menu UI and stops its rendering and processing while hidden.
 * The scene sits inside its own SubViewport. _Ready builds the container, viewport, scene, sky
 * node and compositor effect, then suspends them. ShowBackdrop and HideBackdrop fade the control
 * with tweens and call Resume or Suspend. While visible, _Process sends cloud parameters to the
 * sky shader each frame. _ExitTree releases the compositor effect on the render thread.
 */
using Godot;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Client;

public partial class MenuBackdrop : Control
{
    private SubViewportContainer? _viewportContainer;
    private SubViewport? _viewport;
    private Node3D? _scene3D;
    private ColorRect? _dimOverlay;
    private Tween? _dimTween;
    private Tween? _visibilityTween;
    private SkyTemporalEffect? _temporalEffect;
    /// <summary>
    /// Grows by (0.012, 0.007) per second of processed time, so after 10 visible seconds it is
    /// (0.12, 0.07); it does not advance while suspended.
    /// </summary>
    private Vector2 _cloudWindDrift = Vector2.Zero;

    public override void _Ready()
    {
        this.Fill();
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
        // Starting at alpha 0 lets ShowBackdrop's fade begin from fully transparent.
        Modulate = new Color(1, 1, 1, 0);

        _viewportContainer = new SubViewportContainer { Name = "Scenery3DContainer", Stretch = true, MouseFilter = MouseFilterEnum.Ignore };
        _viewportContainer.Fill();
        AddChild(_viewportContainer);

        // OwnWorld3D keeps this scene in a separate 3D world, and the input settings keep the
        // viewport from handling GUI input.
        _viewport = new SubViewport
        {
            Name = "Scenery3DViewport",
            HandleInputLocally = false,
            GuiDisableInput = true,
            OwnWorld3D = true
        };
        _viewportContainer.AddChild(_viewport);

        var scene = GD.Load<PackedScene>("res://Scenes/App/MenuBackdrop3D.tscn");
        // If the scene fails to load, _scene3D stays null, so _Process, CameraController and
        // Terrain do nothing.
        if (scene != null)
        {
            _scene3D = scene.Instantiate<Node3D>();
            _viewport.AddChild(_scene3D);
            _scene3D.AddChild(new MenuSky { Name = "MenuSky" });
            var worldEnv = _scene3D.GetNodeOrNull<WorldEnvironment>("WorldEnvironment");
            if (worldEnv != null)
            {
                var compositor = worldEnv.Compositor;
                if (compositor == null)
                {
                    compositor = worldEnv.Compositor = new Compositor();
                }
                _temporalEffect = new SkyTemporalEffect();
                // The effects array is read, appended to and assigned back so the compositor
                // receives the updated list.
                var effects = compositor.CompositorEffects;
                effects.Add(_temporalEffect);
                compositor.CompositorEffects = effects;
            }
        }

        _dimOverlay = new ColorRect
        {
            Name = "SubmenuDimOverlay",
            Color = new Color(0.04f, 0.05f, 0.07f, 0f),
            MouseFilter = MouseFilterEnum.Ignore
        };
        _dimOverlay.Fill();
        AddChild(_dimOverlay);
        // Suspend dereferences _viewportContainer and _viewport without checks, so it must run
        // after both are created.
        Suspend();
    }

    public override void _Process(double delta)
    {
        if (!Visible || _scene3D == null) return;
        var world = _scene3D.GetNodeOrNull<WorldEnvironment>("WorldEnvironment");
        var sky = world?.Environment?.Sky?.SkyMaterial as ShaderMaterial;
        if (sky != null)
        {
            sky.SetShaderParameter("cloud_temporal", 1.0f);
            // The frame count wraps at 4096, keeping the shader value within 0 to 4095.
            sky.SetShaderParameter("cloud_frame", (float)(Engine.GetFramesDrawn() % 4096));
            _cloudWindDrift += new Vector2(0.012f, 0.007f) * (float)delta;
            sky.SetShaderParameter("cloud_wind_drift", _cloudWindDrift);
        }
    }

    public override void _ExitTree()
    {
        if (_temporalEffect != null)
        {
            // The field is cleared before queueing, so a second pass through here cannot queue the
            // same effect again.
            var effect = _temporalEffect;
            _temporalEffect = null;
            RenderingServer.CallOnRenderThread(Callable.From(effect.Release));
        }
    }

    public void SetDim(float targetAlpha, float duration = 0.25f)
    {
        // Killing the running tween first means a new call fades from the current alpha without
        // two tweens competing.
        _dimTween?.Kill();
        _dimTween = CreateTween();
        _dimTween.TweenProperty(_dimOverlay, "color:a", targetAlpha, duration).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
    }

    /// <summary>
    /// Looked up on every access rather than cached.
    /// </summary>
    public MenuCameraController? CameraController => _scene3D?.GetNodeOrNull<MenuCameraController>("Camera3D");
    public MenuTerrain? Terrain => _scene3D?.GetNodeOrNull<MenuTerrain>("MenuTerrain");

    public void SetCameraView(MenuCameraView view, float duration = 1.0f) =>
        CameraController?.TransitionTo(view, duration);

    public void ShowBackdrop(float duration = 0.35f)
    {
        _visibilityTween?.Kill();
        Visible = true;
        Resume();
        // A zero or negative duration snaps to opaque with no tween.
        if (duration <= 0f)
        {
            Modulate = new Color(1, 1, 1, 1);
            return;
        }
        _visibilityTween = CreateTween();
        _visibilityTween.TweenProperty(this, "modulate:a", 1f, duration);
    }

    public void HideBackdrop(float duration = 0.35f)
    {
        _visibilityTween?.Kill();
        if (duration <= 0f)
        {
            Visible = false; Modulate = new Color(1, 1, 1, 0); Suspend(); return;
        }
        _visibilityTween = CreateTween();
        _visibilityTween.TweenProperty(this, "modulate:a", 0f, duration);
        // Chain runs the callback only after the fade completes, so the scene keeps rendering
        // while it fades out. A ShowBackdrop call before then kills this tween, so the callback
        // never runs.
        _visibilityTween.Chain().TweenCallback(Callable.From(() => { Visible = false; Suspend(); }));
    }

    private void Suspend()
    {
        ProcessMode = ProcessModeEnum.Disabled;
        _viewportContainer!.Visible = false;
        _viewport!.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
        if (_scene3D != null) _scene3D.ProcessMode = ProcessModeEnum.Disabled;
    }

    private void Resume()
    {
        ProcessMode = ProcessModeEnum.Inherit;
        _viewportContainer!.Visible = true;
        _viewport!.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
        if (_scene3D != null) _scene3D.ProcessMode = ProcessModeEnum.Inherit;
    }
}
