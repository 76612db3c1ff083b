using Godot;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// Surface-spray particles for watercraft running fast across the water. Two emitter kinds:
/// alpha-blended soft <b>mist</b> puffs (the wake plume) and lit <b>spray</b> droplets.
/// </summary>
/// <remarks>
/// Each mist emitter owns its own <see cref="ShaderMaterial"/> - <c>density</c> is
/// <i>per-emitter</i> state fed every frame through <see cref="Feed"/>.
/// The shader, noise texture, droplet material and droplet mesh are shared statics, released
/// through <see cref="Clear"/>.
/// </remarks>
public sealed partial class WaterSpray : CpuParticles3D
{
    private static Shader? _shader;
    private static NoiseTexture2D? _noise;
    private static StandardMaterial3D? _dropletMat;
    private static SphereMesh? _dropletMesh;

    private static readonly StringName ParamNoiseTex = "noise_tex";
    private static readonly StringName ParamDensity = "density";
    private static readonly StringName ParamOpacityCap = "opacity_cap";
    private static readonly StringName ParamSoftDistance = "soft_distance";

    private ShaderMaterial _material = null!;
    private float _density;
    private Color _tint = new(0.86f, 0.94f, 0.97f, 1f);

    /// <summary>Drops the shared resource statics.</summary>
    public static void Clear()
    {
        _shader = null;
        _noise = null;
        _dropletMat = null;
        _dropletMesh = null;
    }

    /// <summary>
    /// Builds a soft alpha-blend mist emitter (the wake plume). <paramref name="opacityCap"/>
    /// is the shader's opacity ceiling at full feed.
    /// </summary>
    public static WaterSpray CreateMist(string name, int amount, float lifetime, float size,
        float opacityCap = 0.34f)
    {
        EnsureMistResources();
        var material = new ShaderMaterial { Shader = _shader, RenderPriority = 2 };
        material.SetShaderParameter(ParamNoiseTex, _noise);
        // Density starts at 0 to match the field, so the first Feed eases up from nothing.
        material.SetShaderParameter(ParamDensity, 0f);
        material.SetShaderParameter(ParamOpacityCap, opacityCap);
        // Soft depth contact fades the face out where it meets other geometry.
        material.SetShaderParameter(ParamSoftDistance, Mathf.Max(size * 0.75f, 0.45f));

        // White ramp - fades in quickly, then out over the rest of the particle's life.
        var ramp = new Gradient();
        // The end stops are overwritten rather than added, so the ramp starts and ends fully
        // transparent.
        ramp.SetColor(0, new Color(1f, 1f, 1f, 0f));
        ramp.AddPoint(0.1f, new Color(1f, 1f, 1f, 0.85f));
        ramp.AddPoint(0.45f, new Color(1f, 1f, 1f, 0.55f));
        ramp.SetColor(ramp.GetPointCount() - 1, new Color(1f, 1f, 1f, 0f));

        // From a 40% start the patch swells past full size as it fades.
        var scaleCurve = new Curve();
        scaleCurve.AddPoint(new Vector2(0f, 0.4f));
        scaleCurve.AddPoint(new Vector2(0.35f, 0.85f));
        scaleCurve.AddPoint(new Vector2(1f, 1.25f));

        var spray = new WaterSpray
        {
            Name = name,
            Amount = amount,
            Lifetime = lifetime,
            LifetimeRandomness = 0.4f,
            Emitting = false,
            LocalCoords = false,
            CastShadow = ShadowCastingSetting.Off,
            DrawOrder = DrawOrderEnum.ViewDepth,
            ColorRamp = ramp,
            ScaleAmountCurve = scaleCurve,
            ScaleAmountMin = 0.65f,
            ScaleAmountMax = 1.25f,
            // Slow spin.
            AngleMin = -180f, AngleMax = 180f,
            AngularVelocityMin = -18f, AngularVelocityMax = 18f,
            AnimOffsetMin = 0f, AnimOffsetMax = 1f,
            Mesh = new QuadMesh { Size = new Vector2(size, size), Material = material },
        };
        // Feed writes through this field, so Feed is only valid on emitters built by CreateMist.
        spray._material = material;
        return spray;
    }

    /// <summary>Builds a lit ballistic droplet emitter.</summary>
    public static CpuParticles3D CreateDroplets(string name, int amount, float lifetime)
    {
        EnsureDropletResources();
        var scaleCurve = new Curve();
        scaleCurve.AddPoint(new Vector2(0f, 0.85f));
        scaleCurve.AddPoint(new Vector2(0.4f, 1f));
        scaleCurve.AddPoint(new Vector2(1f, 0.25f));
        return new CpuParticles3D
        {
            Name = name,
            Amount = amount,
            Lifetime = lifetime,
            LifetimeRandomness = 0.35f,
            Emitting = false,
            LocalCoords = false,
            CastShadow = ShadowCastingSetting.Off,
            Mesh = _dropletMesh,
            ScaleAmountCurve = scaleCurve,
            ScaleAmountMin = 0.65f,
            ScaleAmountMax = 1.45f,
            Gravity = new Vector3(0f, -9.81f, 0f),
        };
    }

    /// <summary>Per-frame feed: <paramref name="strength"/> density in [0,1] and the wake tint.</summary>
    public void Feed(float strength, Color tint, float dt)
    {
        // The clamp keeps density within [0,1] whatever strength is passed in.
        var level = Mathf.Clamp(strength, 0f, 1f);
        // Below the gate, or while not visible, the emitter stops instead of recycling an
        // invisible plume; the shader density eases toward the fed level.
        Emitting = level > 0.03f && IsVisibleInTree();
        // Density moves at most 3.5 per second, so going from 0 to full takes about 0.29 s
        // whatever the frame rate.
        _density = Mathf.MoveToward(_density, level, dt * 3.5f);
        // The blend factor is capped at 1 so a long frame lands on the new tint instead of
        // overshooting it. At 60 fps it moves about 5% of the way each frame.
        _tint = _tint.Lerp(tint, Mathf.Min(1f, dt * 3f));
        _material.SetShaderParameter(ParamDensity, _density);
        Color = _tint.SrgbToLinear();
    }

    /// <summary>Blends the shared droplet material toward the given sea hue.</summary>
    public static void TintDroplets(Color seaHue)
    {
        // Before any droplet emitter has been built, this does nothing.
        if (_dropletMat is null) return;
        _dropletMat.AlbedoColor = new Color(
            Mathf.Lerp(0.88f, seaHue.R, 0.28f),
            Mathf.Lerp(0.95f, seaHue.G, 0.28f),
            Mathf.Lerp(0.99f, seaHue.B, 0.28f), 0.78f);
    }

    private static void EnsureMistResources()
    {
        // The shader loads once and loads again after Clear.
        _shader ??= GD.Load<Shader>("res://Assets/Shaders/Water/WaterSpray.gdshader");
        _noise ??= new NoiseTexture2D
        {
            Width = 256, Height = 256,
            Seamless = true, GenerateMipmaps = true,
            Noise = new FastNoiseLite
            {
                NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
                Frequency = 0.048f,
                FractalType = FastNoiseLite.FractalTypeEnum.Fbm,
                FractalOctaves = 4,
                FractalGain = 0.58f,
            },
        };
    }

    private static void EnsureDropletResources()
    {
        // The material and mesh are always created together, so checking the mesh covers both.
        // After Clear, both are rebuilt.
        if (_dropletMesh is not null) return;
        _dropletMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.86f, 0.95f, 0.99f, 0.78f),
            Roughness = 0.06f,
            Metallic = 0.05f,
            MetallicSpecular = 0.85f,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.PerPixel,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            RenderPriority = 2,
        };
        _dropletMesh = new SphereMesh
        {
            Radius = 0.032f,
            Height = 0.064f,
            RadialSegments = 6,
            Rings = 4,
            Material = _dropletMat,
        };
    }
}
