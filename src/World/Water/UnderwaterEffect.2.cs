/*
 * Each frame, finds the water at the active camera and drives a full-screen shader pass and the
 * underwater audio muffling from the camera's depth below that water's surface. The open-sea
 * system is asked first; when it has no water there, a physics query picks a volume. The pass
 * turns off when there is no camera, when there is no water, inside a hull on the sea, or when the
 * camera is more than LensBand above the surface. Otherwise the pass receives the surface height
 * and normal, lighting, clarity for the water kind, optional ocean displacement and wind-driven
 * roof waves. Two static flags expose the state to other code, and both are cleared whenever the
 * pass turns off or the node leaves the tree.
 */
using Godot;
using Zalteno.Core.Audio;
using Zalteno.Core.Net;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.World.Water;

/// <summary>
/// Underwater screen pass, driven by the camera position.
/// <c>IsCameraSubmerged</c> means the camera is below the waterline.
/// </summary>
public partial class UnderwaterEffect : Node3D
{
    /// <summary>
    /// Static, so it reflects whichever instance ran last. SetActive forces it to false whenever
    /// the pass is off.
    /// </summary>
    public static bool IsCameraSubmerged { get; private set; }
    public static bool IsEffectActive { get; private set; }

    /// <summary>
    /// Assigned in _Ready, before any _Process call can reach it.
    /// </summary>
    private MeshInstance3D _quad = null!;
    private ShaderMaterial _material = null!;
    private float _time;

    /// <summary>
    /// Built once, so the per-frame SetShaderParameter calls reuse these names instead of
    /// converting strings every frame.
    /// </summary>
    private static readonly StringName ParamTime = "time";
    private static readonly StringName ParamCameraDepth = "camera_depth";
    private static readonly StringName ParamSurfaceY = "surface_y";
    private static readonly StringName ParamSurfaceNormal = "surface_normal";
    private static readonly StringName ParamSurfaceOrigin = "surface_origin";
    private static readonly StringName ParamSurfaceLight = "surface_light";
    private static readonly StringName ParamRoofWaves = "roof_waves";
    private static readonly StringName ParamAbsorption = "absorption";
    private static readonly StringName ParamWaterColor = "water_color";
    private static readonly StringName ParamMurkiness = "murkiness";
    private static readonly StringName ParamOceanReady = "ocean_ready";
    private static readonly StringName ParamDisplacement = "ocean_displacement";
    private static readonly StringName ParamCascadeLengths = "cascade_lengths";

    /// How far above the surface the camera may be and still run the pass,
    /// so the waterline can be drawn across the view.
    private const float LensBand = 0.5f;

    public override void _Ready()
    {
        _material = new ShaderMaterial
        {
            Shader = ResourceLoader.Load<Shader>(
                "res://Assets/Shaders/Water/UnderwaterPostProcess.gdshader",
                cacheMode: ResourceLoader.CacheMode.Reuse),
        };
        // The huge custom bounding box keeps frustum culling from hiding the quad wherever it is
        // moved. Interpolation is off because the quad is snapped to the camera position each
        // frame.
        _quad = new MeshInstance3D
        {
            Name = "UnderwaterQuad",
            PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off,
            Mesh = new QuadMesh { Size = new Vector2(2f, 2f) },
            MaterialOverride = _material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Visible = false,
            CustomAabb = new Aabb(new Vector3(-1e6f, -1e6f, -1e6f), new Vector3(2e6f, 2e6f, 2e6f)),
        };
        _material.RenderPriority = 100;
        AddChild(_quad);
    }

    public override void _ExitTree()
    {
        // Clears the static flags so that readers see no stale state once the node is gone, and
        // pushes one nominal frame of audio update so that the muffling releases.
        IsCameraSubmerged = IsEffectActive = false;
        AudioBuses.SetUnderwaterMuffled(false);
        AudioBuses.Update(0.016f);
    }

    public override void _Process(double delta)
    {
        _time += (float)delta;

        var camera = GetViewport()?.GetCamera3D();
        if (camera == null)
        {
            // Audio is still updated on this early exit, so a submerged pawn can keep the muffling
            // on, or the muffling can release.
            SetActive(false);
            UpdateAudioMuffling((float)delta);
            return;
        }

        var camPos = camera.GlobalPosition;

        WaterVolume? water = null;
        // The physics query runs only when the sea system is missing or reports no water at the
        // camera.
        if (WaterSystem.Instance is { } sys && sys.HasWaterAt(camPos)) water = sys;
        else water = FindWaterVolumeAt(camPos);

        // The camera may be inside a floating hull on the open sea; the pass
        // stays off there.
        if (water is null || water is WaterSystem && WaterHullMask.InsideAny(camPos))
        {
            SetActive(false);
            UpdateAudioMuffling((float)delta);
            return;
        }
        float surfaceY;
        Vector3 normal;
        // The sea supplies a wave-displaced height and normal. Other volumes are treated as flat,
        // with an upward normal.
        if (water is WaterSystem sea)
        {
            sea.SampleWater(camPos, out surfaceY, out normal, out _);
        }
        else
        {
            surfaceY = water.SurfaceAt(camPos);
            normal = Vector3.Up;
        }
        // Positive below the surface. With the surface at 10, a camera at 10.3 gives -0.3: the
        // pass stays on for the waterline, but the camera is not submerged. A camera at 10.6 gives
        // -0.6, which is below -LensBand, so the pass turns off.
        var depth = surfaceY - camPos.Y;
        if (depth < -LensBand)
        {
            SetActive(false);
            UpdateAudioMuffling((float)delta);
            return;
        }
        SetActive(true);

        IsCameraSubmerged = depth >= 0f;
        UpdateAudioMuffling((float)delta);

        _quad.GlobalPosition = camPos;
        _material.SetShaderParameter(ParamTime, _time);
        // Clamped so that the lens band above the surface reports zero depth rather than a
        // negative one.
        _material.SetShaderParameter(ParamCameraDepth, Mathf.Max(depth, 0f));
        _material.SetShaderParameter(ParamSurfaceY, surfaceY);
        _material.SetShaderParameter(ParamSurfaceNormal, normal);
        _material.SetShaderParameter(ParamSurfaceOrigin, new Vector2(camPos.X, camPos.Z));
        _material.SetShaderParameter(ParamSurfaceLight, SurfaceLight());
        ApplyClarity(water);

        // Displacement is sent only for the sea, and only once its texture exists. Otherwise
        // ocean_ready is 0 and the displacement parameters keep their previous values.
        var displacement = water is WaterSystem
            ? WaterSystem.Instance?.DisplacementTexture
            : null;
        _material.SetShaderParameter(ParamOceanReady, displacement is { } ? 1f : 0f);
        if (displacement is { })
        {
            _material.SetShaderParameter(ParamDisplacement, displacement);
            _material.SetShaderParameter(
                ParamCascadeLengths,
                new Vector3(OceanSpectrum.Lengths[0], OceanSpectrum.Lengths[1], OceanSpectrum.Lengths[2]));
        }

        // Roof wave strength grows with the wind, clamped between calm and gale.
        var wind = WeatherManager.Instance?.WindEffectiveSpeed ?? 4f;
        // At the default wind of 4 this gives 0.26. The upper bound of 0.7 is reached from a wind
        // of about 16.6 upward.
        _material.SetShaderParameter(ParamRoofWaves,
            Mathf.Clamp(0.12f + wind * 0.035f, 0.12f, 0.7f));
    }

    /// <summary>
    /// Writes the water body's optical state for sea, river or other water.
    /// Wind stirs the sea; rain clouds every kind of water.
    /// </summary>
    private void ApplyClarity(WaterVolume water)
    {
        var w = WeatherManager.Instance;
        // Without a weather manager, the wind is taken as 4 and the rain as 0.
        var wind = w?.WindEffectiveSpeed ?? 4f;
        // Rain is normalised against 8 mm/h: 4 mm/h gives 0.5, and anything from 8 mm/h up gives
        // 1.
        var rain = Mathf.Clamp((w?.AtPlayer.RainMmH ?? 0f) / 8f, 0f, 1f);

        Vector3 absorption;
        Color color;
        float murky;
        switch (water)
        {
            case WaterSystem:
                absorption = new Vector3(0.42f, 0.075f, 0.04f);
                color = new Color(0.04f, 0.21f, 0.34f);
                // Ranges from 0.8 to 1.7. For example, wind 10 with rain 0.5 gives 0.8 + 0.35 +
                // 0.1 = 1.25.
                murky = 0.8f + Mathf.Clamp(wind / 20f, 0f, 1f) * 0.7f + rain * 0.2f;
                break;
            case RiverVolume:
                // Flowing fresh water carries sediment: a brownish colour
                // and a higher murkiness.
                absorption = new Vector3(0.4f, 0.17f, 0.24f);
                color = new Color(0.13f, 0.16f, 0.09f);
                // Ranges from 2.2 in dry weather to 4.2 in full rain.
                murky = 2.2f + rain * 2f;
                break;
            default:
                // Any volume that is neither the sea nor a river lands here, with murkiness
                // between 1.4 and 2.2.
                absorption = new Vector3(0.4f, 0.11f, 0.12f);
                color = new Color(0.05f, 0.17f, 0.12f);
                murky = 1.4f + rain * 0.8f;
                break;
        }

        _material.SetShaderParameter(ParamAbsorption, absorption);
        // Only RGB is sent; the alpha channel is dropped.
        _material.SetShaderParameter(ParamWaterColor, new Vector3(color.R, color.G, color.B));
        _material.SetShaderParameter(ParamMurkiness, murky);
    }

    private WaterVolume? FindWaterVolumeAt(Vector3 pos)
    {
        var space3d = GetWorld3D();
        // Returns null when the node has no 3D world to query.
        if (space3d == null) return null;
        var space = space3d.DirectSpaceState;

        // Of the volumes whose surface lies above the point, take the highest.
        WaterVolume? result = null;
        foreach (var entry in Rays.At(space, pos, 16u, true, 4))
        {
            // Skips colliders that are not water volumes, and volumes whose surface lies below the
            // camera point.
            if (entry[Interned.Key("collider")].As<GodotObject>() is not WaterVolume wv
                || wv.SurfaceAt(pos) < pos.Y)
                continue;
            // On equal heights, the first volume found is kept.
            if (result is null || wv.SurfaceAt(pos) > result.SurfaceAt(pos)) result = wv;
        }
        return result;
    }

    private void UpdateAudioMuffling(float dt)
    {
        // A submerged local pawn also muffles the sound.
        var pawnSubmerged = GameSession.Current?.LocalClient?.Body?.IsSubmerged == true;
        AudioBuses.SetUnderwaterMuffled(IsCameraSubmerged || pawnSubmerged);
        AudioBuses.Update(dt);
    }

    /// <summary>Light from the surface: full by day, dimmed at night.</summary>
    private static float SurfaceLight()
    {
        var time = TimeManager.Instance;
        if (time == null) return 1f;
        // Hours from 6 to 18 inclusive count as day. With no time manager, full light is used.
        return time.Hour is < 6 or > 18 ? 0.3f : 1f;
    }

    private void SetActive(bool active)
    {
        IsEffectActive = active;
        // A disabled effect is never submerged.
        if (!active) IsCameraSubmerged = false;
        // Guarded for a call that comes before _Ready has created the quad.
        if (_quad != null) _quad.Visible = active;
    }
}
