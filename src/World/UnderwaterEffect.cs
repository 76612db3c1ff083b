using Godot;

namespace Zalteno.Core.World;

/// <summary>
/// Post-processing overlay shown only while the camera is underwater. A quad glued
/// to the camera runs a screen-space shader (heavy distance haze, caustics from the
/// actual wave surface, light/dark underwater grading). The surface it samples is the
/// same GPU-wave field the shader uses, so the distortion lines up with the sea instead
/// of floating free of it.
/// </summary>
public partial class UnderwaterEffect : Node3D
{
    private static readonly StringName ParamTime = "time";
    private static readonly StringName ParamCameraDepth = "camera_depth";
    private static readonly StringName ParamSurfaceY = "surface_y";
    private static readonly StringName ParamSurfaceNormal = "surface_normal";
    private static readonly StringName ParamSurfaceOrigin = "surface_origin";
    private static readonly StringName ParamSurfaceLight = "surface_light";

    // Just past the surface so the effect owns the submerged camera before the
    // camera visibly crosses.
    private const float LensBand = 0.5f;

    private MeshInstance3D _quad;
    private ShaderMaterial _material;
    private float _time;

    public override void _Ready()
    {
        _material = new ShaderMaterial
        {
            Shader = ResourceLoader.Load<Shader>("res://Assets/Shaders/UnderwaterPostProcess.gdshader")
        };

        _quad = new MeshInstance3D
        {
            Name = "UnderwaterQuad",
            PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off,
            Mesh = new QuadMesh { Size = new Vector2(2f, 2f) },
            MaterialOverride = _material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Visible = false,
            // The screen quad sits on the camera every frame; without an explicit
            // box it has no bounds of its own and frustum culling acts on stale
            // ones, so the overlay can vanish at angles. Cover any camera offset.
            CustomAabb = new Aabb(new Vector3(-1e6f, -1e6f, -1e6f), new Vector3(2e6f, 2e6f, 2e6f))
        };

        // A higher render priority draws this material after transparent materials with a lower
        // priority, so the haze lands over them.
        _material.RenderPriority = 100;

        AddChild(_quad);
    }

    public override void _Process(double delta)
    {
        // The clock advances even while the overlay is hidden, so shader time stays continuous
        // when the camera dives again.
        _time += (float)delta;

        Camera3D camera = GetViewport()?.GetCamera3D();
        WaterSystem water = WaterSystem.Instance;
        if (camera == null || water == null)
        {
            SetActive(false);
            return;
        }

        Vector3 cam = camera.GlobalPosition;
        if (!water.HasWaterAt(cam))
        {
            SetActive(false);
            return;
        }

        water.SampleWater(cam, out float surfaceY, out Vector3 normal, out _);
        float depth = surfaceY - cam.Y;

        // The overlay turns on up to LensBand above the surface. With the surface at 10 and the
        // camera at 10.3, depth is -0.3 and it stays on, while camera_depth is clamped to 0.
        if (depth < -LensBand)
        {
            SetActive(false);
            return;
        }

        SetActive(true);

        // Only the position follows the camera. Placement of the quad on screen is left to the
        // shader.
        _quad.GlobalPosition = cam;

        _material.SetShaderParameter(ParamTime, _time);
        _material.SetShaderParameter(ParamCameraDepth, Mathf.Max(depth, 0f));

        // Feed the shader the surface the GPU waves are actually displaced to, captured
        // at the exact column the camera is in, and its analytic normal. The shader then
        // works out which side of the surface the pixel is on itself — that is what keeps
        // caustics confined to the underside instead of smeared over the whole ocean floor.
        _material.SetShaderParameter(ParamSurfaceY, surfaceY);
        _material.SetShaderParameter(ParamSurfaceNormal, normal);
        _material.SetShaderParameter(ParamSurfaceOrigin, new Vector2(cam.X, cam.Z));

        _material.SetShaderParameter(ParamSurfaceLight, SurfaceLight());
    }

    /// <summary>How bright the sky is seen through the surface — night is dark glass.</summary>
    private static float SurfaceLight()
    {
        TimeManager time = TimeManager.Instance;
        if (time == null) return 1f;
        // Hours 6 through 18 inclusive count as day. Any other hour dims the surface light to 0.3.
        return time.Hour < 6 || time.Hour > 18 ? 0.3f : 1f;
    }

    private void SetActive(bool active)
    {
        // _quad exists only after _Ready, so calls made before that are ignored.
        if (_quad != null) _quad.Visible = active;
    }
}
