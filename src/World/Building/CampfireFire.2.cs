/*
 * Builds a procedural campfire entirely in code: when the node enters the tree, _Ready creates an
 * orange omni light and several GPU particle layers as children. The layers are a flat glowing
 * coal quad with slow embers, a bright inner core, a larger turbulent main flame, and optional
 * sparks and smoke. Each layer pairs a ParticleProcessMaterial, which sets spawn box, direction,
 * speed and per-lifetime scale and colour, with an unshaded billboard material whose texture comes
 * from the static gradient helpers at the bottom. Export values are copied into the children
 * during _Ready, so editing them afterwards does not alter children already built.
 */
using Godot;

namespace Zalteno.Core.World.Building;

[GlobalClass]
public partial class CampfireFire : Node3D
{
    /// <summary>
    /// Used as the light's energy and as the starting value of _flickerEnergy.
    /// </summary>
    [Export] public float BaseEnergy { get; set; } = 3.8f;
    [Export] public float BaseRange { get; set; } = 16.0f;
    /// <summary>
    /// Read once in _Ready: false skips building the smoke or spark layer entirely, and the light's
    /// ShadowEnabled follows EnableShadows.
    /// </summary>
    [Export] public bool EnableSmoke { get; set; } = true;
    [Export] public bool EnableEmbers { get; set; } = true;
    [Export] public bool EnableShadows { get; set; } = true;

    /// <summary>
    /// Null until SetupLight has run inside _Ready, so callers of Light must handle null.
    /// </summary>
    private OmniLight3D? _light;
    public OmniLight3D? Light => _light;

    /// <summary>
    /// The light sits 0.42 above the node origin, higher than every particle emitter (0.04 to
    /// 0.28).
    /// </summary>
    private Vector3 _lightBasePos = new(0, 0.42f, 0);
    private float _flickerEnergy;
    private float _timeOffset;

    public override void _Ready()
    {
        // Randi() % 10000 gives 0 to 9999; multiplying by 0.1 yields a per-instance value from 0
        // to 999.9, e.g. 4217 becomes 421.7.
        _timeOffset = GD.Randi() % 10000 * 0.1f;
        _flickerEnergy = BaseEnergy;
        // Group membership lets other code find every campfire through the scene tree's group
        // lookup without holding references.
        AddToGroup("screenfx_fire");

        // Call order fixes child order: the light first, then the layers from the ground up, with
        // the two optional layers appended last.
        SetupLight();
        SetupCoalBed();
        SetupInnerCore();
        SetupMainFlame();
        if (EnableEmbers) SetupSparks();
        if (EnableSmoke) SetupSmoke();
    }

    private void SetupLight()
    {
        // Range and energy come from the exports, so a fire placed with BaseRange 16 lights 16
        // units around it.
        _light = new OmniLight3D
        {
            Name = "CampfireLight",
            Position = _lightBasePos,
            LightColor = new Color(1f, 0.58f, 0.20f, 1f),
            LightEnergy = BaseEnergy,
            OmniRange = BaseRange,
            OmniAttenuation = 1.35f,
            ShadowEnabled = EnableShadows,
            LightSpecular = 0.35f
        };

        AddChild(_light);
    }

    private void SetupCoalBed()
    {
        // All three colours are stops of a radial gradient; the outer one has zero alpha, so the
        // square quad's corners vanish.
        var gradient = CreateRadialBlob(
            new Color(1f, 0.38f, 0.06f, 0.85f),
            new Color(0.75f, 0.12f, 0.02f, 0.35f),
            new Color(0.25f, 0.02f, 0.01f, 0f)
        );

        // Unshaded additive blending adds the texture's colour onto what is behind, so its
        // transparent black rim contributes nothing; culling is disabled so the quad still draws
        // when seen from below.
        var coalMat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            DisableReceiveShadows = true,
            AlbedoTexture = gradient
        };

        // QuadMesh faces +Z; rotating by -π/2 about X turns that normal to +Y, so the 0.70 square
        // lies flat just above the ground.
        var coalMesh = new MeshInstance3D
        {
            Name = "CoalBedGlow",
            Position = new Vector3(0f, 0.035f, 0f),
            Rotation = new Vector3(-Mathf.Pi / 2f, 0, 0),
            Mesh = new QuadMesh { Size = new Vector2(0.70f, 0.70f) },
            MaterialOverride = coalMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        AddChild(coalMesh);

        // Box extents are half-sizes, so embers spawn in a 0.44 by 0.04 by 0.44 box; low speed and
        // slight upward gravity keep them hovering over the coals.
        var coalProc = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(0.22f, 0.02f, 0.22f),
            Direction = Vector3.Up,
            Spread = 20f,
            Gravity = new Vector3(0f, 0.05f, 0f),
            InitialVelocityMin = 0.02f,
            InitialVelocityMax = 0.08f,
            ScaleMin = 0.75f,
            ScaleMax = 1.35f,
            ScaleCurve = CreateScaleCurve(0.7f, 1.2f, 0.5f),
            ColorRamp = CreateGradientRamp(
                new Color(1f, 0.75f, 0.22f, 0.95f),
                new Color(1f, 0.35f, 0.06f, 0.85f),
                new Color(0.65f, 0.10f, 0.02f, 0.40f),
                new Color(0.20f, 0.03f, 0.01f, 0f)
            )
        };

        var emberMat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            BillboardKeepScale = true,
            DisableReceiveShadows = true,
            VertexColorUseAsAlbedo = true,
            AlbedoTexture = CreateRadialBlob(
                new Color(1f, 0.85f, 0.4f, 1f),
                new Color(1f, 0.3f, 0.05f, 0.8f),
                new Color(0.4f, 0.05f, 0f, 0f)
            )
        };

        // Preprocess equal to Lifetime simulates one full particle life before the first frame, so
        // the bed appears already populated; VisibilityAabb is the local culling box, here
        // spanning y from -0.2 to 0.6, and particles outside it can be culled.
        var emberBed = new GpuParticles3D
        {
            Name = "EmberBed",
            Position = new Vector3(0f, 0.04f, 0f),
            Amount = 14,
            Lifetime = 1.5,
            Preprocess = 1.5,
            LocalCoords = true,
            Emitting = true,
            ProcessMaterial = coalProc,
            DrawPass1 = new QuadMesh { Size = new Vector2(0.18f, 0.18f), Material = emberMat },
            VisibilityAabb = new Aabb(new Vector3(-0.6f, -0.2f, -0.6f), new Vector3(1.2f, 0.8f, 1.2f))
        };
        AddChild(emberBed);
    }

    private void SetupInnerCore()
    {
        // A narrow 8° spread keeps the core tight; upward gravity lifts the particles while
        // negative linear acceleration slows them along their motion.
        var proc = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(0.12f, 0.03f, 0.12f),
            Direction = Vector3.Up,
            Spread = 8f,
            Gravity = new Vector3(0f, 0.35f, 0f),
            InitialVelocityMin = 0.55f,
            InitialVelocityMax = 0.95f,
            LinearAccelMin = -0.40f,
            LinearAccelMax = -0.15f,
            ScaleMin = 0.8f,
            ScaleMax = 1.3f,
            ScaleCurve = CreateScaleCurve(0.55f, 1.15f, 0.08f),
            ColorRamp = CreateGradientRamp(
                new Color(1f, 0.98f, 0.80f, 1f),
                new Color(1f, 0.80f, 0.30f, 0.95f),
                new Color(1f, 0.45f, 0.10f, 0.6f),
                new Color(0.7f, 0.12f, 0.02f, 0f)
            )
        };

        var mat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            BillboardKeepScale = true,
            DisableReceiveShadows = true,
            VertexColorUseAsAlbedo = true,
            AlbedoTexture = CreateRadialBlob(
                new Color(1f, 1f, 0.9f, 1f),
                new Color(1f, 0.75f, 0.25f, 0.9f),
                new Color(1f, 0.35f, 0.05f, 0f)
            )
        };

        // 22 particles over 0.48 s means about 46 spawns per second, the fastest-cycling layer.
        var core = new GpuParticles3D
        {
            Name = "FlameCore",
            Position = new Vector3(0f, 0.07f, 0f),
            Amount = 22,
            Lifetime = 0.48,
            Preprocess = 0.48,
            LocalCoords = true,
            Emitting = true,
            ProcessMaterial = proc,
            DrawPass1 = new QuadMesh { Size = new Vector2(0.24f, 0.32f), Material = mat },
            VisibilityAabb = new Aabb(new Vector3(-0.6f, -0.2f, -0.6f), new Vector3(1.2f, 1.2f, 1.2f))
        };
        AddChild(core);
    }

    private void SetupMainFlame()
    {
        // Wider box and spread than the core, plus turbulence noise, give the outer flame its
        // wavering shape.
        var proc = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(0.2f, 0.04f, 0.2f),
            Direction = Vector3.Up,
            Spread = 12f,
            Gravity = new Vector3(0f, 0.42f, 0f),
            InitialVelocityMin = 0.42f,
            InitialVelocityMax = 0.88f,
            LinearAccelMin = -0.55f,
            LinearAccelMax = -0.25f,
            TurbulenceEnabled = true,
            TurbulenceNoiseStrength = 0.45f,
            TurbulenceNoiseScale = 1.7f,
            ScaleMin = 0.85f,
            ScaleMax = 1.35f,
            ScaleCurve = CreateScaleCurve(0.45f, 1.15f, 0.12f),
            ColorRamp = CreateGradientRamp(
                new Color(1f, 0.92f, 0.52f, 1f),
                new Color(1f, 0.58f, 0.14f, 0.92f),
                new Color(0.85f, 0.18f, 0.04f, 0.55f),
                new Color(0.30f, 0.05f, 0.02f, 0f)
            )
        };

        var mat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            BillboardKeepScale = true,
            DisableReceiveShadows = true,
            VertexColorUseAsAlbedo = true,
            AlbedoTexture = CreateRadialBlob(
                new Color(1f, 0.94f, 0.65f, 1f),
                new Color(1f, 0.52f, 0.12f, 0.88f),
                new Color(0.8f, 0.15f, 0.03f, 0f)
            )
        };

        // With Lifetime 0.72 the colour ramp stops fall at about 0.20 s, 0.49 s and 0.72 s of each
        // particle's life.
        var main = new GpuParticles3D
        {
            Name = "MainFlame",
            Position = new Vector3(0f, 0.10f, 0f),
            Amount = 32,
            Lifetime = 0.72,
            Preprocess = 0.72,
            LocalCoords = true,
            Emitting = true,
            ProcessMaterial = proc,
            DrawPass1 = new QuadMesh { Size = new Vector2(0.36f, 0.48f), Material = mat },
            VisibilityAabb = new Aabb(new Vector3(-0.8f, -0.3f, -0.8f), new Vector3(1.6f, 1.8f, 1.6f))
        };
        AddChild(main);
    }

    private void SetupSparks()
    {
        // Highest launch speed and strongest turbulence of all layers, so sparks travel furthest
        // from the fire.
        var proc = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(0.24f, 0.04f, 0.24f),
            Direction = Vector3.Up,
            Spread = 22f,
            Gravity = new Vector3(0f, 0.55f, 0f),
            InitialVelocityMin = 0.65f,
            InitialVelocityMax = 1.65f,
            TurbulenceEnabled = true,
            TurbulenceNoiseStrength = 0.65f,
            TurbulenceNoiseScale = 2.2f,
            ScaleMin = 0.4f,
            ScaleMax = 1.0f,
            ScaleCurve = CreateScaleCurve(0.9f, 1.0f, 0.1f),
            ColorRamp = CreateGradientRamp(
                new Color(1f, 0.95f, 0.65f, 1f),
                new Color(1f, 0.68f, 0.2f, 0.95f),
                new Color(0.95f, 0.28f, 0.05f, 0.75f),
                new Color(0.45f, 0.08f, 0.02f, 0f)
            )
        };

        var mat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            BillboardKeepScale = true,
            DisableReceiveShadows = true,
            VertexColorUseAsAlbedo = true,
            AlbedoTexture = CreateRadialBlob(
                new Color(1f, 0.95f, 0.7f, 1f),
                new Color(1f, 0.55f, 0.15f, 0.9f),
                new Color(0.8f, 0.15f, 0.02f, 0f)
            )
        };

        // LocalCoords false leaves sparks in world space, so moving the fire leaves them behind as
        // a trail; the 0.035 quad and a tall culling box spanning y -0.5 to 3.0 suit small,
        // far-flying particles.
        var sparks = new GpuParticles3D
        {
            Name = "Sparks",
            Position = new Vector3(0f, 0.14f, 0f),
            Amount = 26,
            Lifetime = 1.8,
            Preprocess = 1.8,
            LocalCoords = false,
            Emitting = true,
            ProcessMaterial = proc,
            DrawPass1 = new QuadMesh { Size = new Vector2(0.035f, 0.035f), Material = mat },
            VisibilityAabb = new Aabb(new Vector3(-1.2f, -0.5f, -1.2f), new Vector3(2.4f, 3.5f, 2.4f))
        };
        AddChild(sparks);
    }

    private void SetupSmoke()
    {
        // The colour ramp starts and ends at zero alpha, so each puff fades in and out; linear
        // acceleration ranges from -0.08 to 0.04, so puffs may slow slightly or speed up.
        var proc = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(0.16f, 0.04f, 0.16f),
            Direction = Vector3.Up,
            Spread = 15f,
            Gravity = new Vector3(0f, 0.22f, 0f),
            InitialVelocityMin = 0.30f,
            InitialVelocityMax = 0.62f,
            LinearAccelMin = -0.08f,
            LinearAccelMax = 0.04f,
            TurbulenceEnabled = true,
            TurbulenceNoiseStrength = 0.32f,
            TurbulenceNoiseScale = 1.3f,
            ScaleMin = 0.7f,
            ScaleMax = 1.25f,
            ScaleCurve = CreateScaleCurve(0.35f, 0.95f, 1.85f),
            ColorRamp = CreateGradientRamp(
                new Color(0.24f, 0.20f, 0.18f, 0f),
                new Color(0.22f, 0.19f, 0.18f, 0.28f),
                new Color(0.14f, 0.14f, 0.16f, 0.18f),
                new Color(0.10f, 0.10f, 0.12f, 0f)
            )
        };

        // Mix blending, unlike the additive flame layers, lets grey smoke cover what is behind
        // instead of brightening it; the white texture lets the ramp alone set the colour.
        var mat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Mix,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            BillboardKeepScale = true,
            DisableReceiveShadows = true,
            VertexColorUseAsAlbedo = true,
            AlbedoTexture = CreateSmokeBlob()
        };

        // The highest emitter and longest life (2.8 s) give the largest culling box, reaching 4.0
        // above the emitter.
        var smoke = new GpuParticles3D
        {
            Name = "Smoke",
            Position = new Vector3(0f, 0.28f, 0f),
            Amount = 18,
            Lifetime = 2.8,
            Preprocess = 2.8,
            LocalCoords = false,
            Emitting = true,
            ProcessMaterial = proc,
            DrawPass1 = new QuadMesh { Size = new Vector2(0.42f, 0.42f), Material = mat },
            VisibilityAabb = new Aabb(new Vector3(-1.5f, -0.5f, -1.5f), new Vector3(3.0f, 4.5f, 3.0f))
        };
        AddChild(smoke);
    }

    /// <summary>
    /// FillFrom at the centre and FillTo at the right edge give a radius of half the texture width;
    /// with offsets 0, 0.45 and 1, mid sits 0.225 of the width, about 14.4 of 64 pixels, from the
    /// centre, and corners past the radius take the outer colour.
    /// </summary>
    private static GradientTexture2D CreateRadialBlob(Color center, Color mid, Color outer)
    {
        return new GradientTexture2D
        {
            Width = 64,
            Height = 64,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(1f, 0.5f),
            Gradient = new Gradient
            {
                Offsets = new[] { 0f, 0.45f, 1f },
                Colors = new[] { center, mid, outer }
            }
        };
    }

    /// <summary>
    /// White at every stop, with alpha stepping from 0.9 at the centre to 0.65, 0.2 and 0 at the
    /// edge, gives a soft round mask for smoke.
    /// </summary>
    private static GradientTexture2D CreateSmokeBlob()
    {
        return new GradientTexture2D
        {
            Width = 64,
            Height = 64,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(1f, 0.5f),
            Gradient = new Gradient
            {
                Offsets = new[] { 0f, 0.35f, 0.75f, 1f },
                Colors = new[]
                {
                    new Color(1f, 1f, 1f, 0.9f),
                    new Color(1f, 1f, 1f, 0.65f),
                    new Color(1f, 1f, 1f, 0.2f),
                    new Color(1f, 1f, 1f, 0f)
                }
            }
        };
    }

    /// <summary>
    /// Maps particle age to colour: c0 at birth, c1 at 28% of the lifetime, c2 at 68%, c3 at death,
    /// blended linearly between stops.
    /// </summary>
    private static GradientTexture1D CreateGradientRamp(Color c0, Color c1, Color c2, Color c3)
    {
        return new GradientTexture1D
        {
            Width = 64,
            Gradient = new Gradient
            {
                Offsets = new[] { 0f, 0.28f, 0.68f, 1f },
                Colors = new[] { c0, c1, c2, c3 }
            }
        };
    }

    /// <summary>
    /// The three values are placed at the start, 35% and end of a particle's life and interpolated
    /// between, so for smoke the end value is the largest of the three and puffs widen as they
    /// rise.
    /// </summary>
    private static CurveTexture CreateScaleCurve(float start, float mid, float end)
    {
        var curve = new Curve();
        curve.AddPoint(new Vector2(0f, start));
        curve.AddPoint(new Vector2(0.35f, mid));
        curve.AddPoint(new Vector2(1f, end));
        // Wrapping the curve in a CurveTexture lets the particle process material sample it on the
        // GPU.
        return new CurveTexture { Curve = curve };
    }
}
