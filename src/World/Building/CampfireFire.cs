/*
 * Builds a campfire from child nodes when it enters the tree: a flickering omni light, a glowing
 * coal-bed quad with drifting flecks, a shared anchored flame mesh, a GPU-particle flame and a
 * heat-haze quad, plus sparks, smoke and looping audio when their flags are set. A single FireWind
 * reading, taken at the fire's global position and wind exposure in _Ready, is passed to every
 * particle setup and built into its gravity and turbulence. Each frame, _Process changes only the
 * light's energy, range and position, using sums of sines offset by a random per-fire phase. The
 * fire also registers itself in the static Active list and in FireWarmth, and leaves both on exit.
 * ApplySuppression runs water and snow through FireSpreadModel, writes back burn strength,
 * dampness and snow load, and may spawn a steam puff.
 */
using System;
using Godot;
using Zalteno.Core.World.Fx;

namespace Zalteno.Core.World.Building;

/// <summary>
/// Shared campfire/hearth vivid fire visual + local light. It stays lightweight (a few fixed-slot particle
/// systems + a shared emitter-side wind reading + optional shadows) while supporting placed campfires.
/// </summary>
[GlobalClass]
public partial class CampfireFire : Node3D
{
    /// <summary>
    /// Upward lift values passed to wind.FlameGravity, SparkGravity and SmokeGravity in the setup
    /// methods below.
    /// </summary>
    private const float FlameBuoyancyY = 0.58f;
    private const float SparkBuoyancyY = 0.6f;
    private const float SmokeBuoyancyY = 0.36f;
    /// <summary>
    /// These bases are multiplied by the wind reading's SparkTurbulence. For example, a reading of
    /// 0.5 gives flame noise 0.15 and spark noise 0.29.
    /// </summary>
    private const float BaseFlameTurbulence = 0.3f;
    private const float BaseSparkTurbulence = 0.58f;
    private const float BaseHeatHazeStrength = 0.026f;
    /// <summary>
    /// Sets the coal-bed quad's side length: 0.5 × 1.16 = 0.58 units.
    /// </summary>
    private const float FireDiameter = 0.5f;

    /// <summary>
    /// Local anchor of the main flame emitter, 0.36 units above the fire's origin.
    /// </summary>
    private static readonly Vector3 WispEmitterBasePos = new(0f, 0.36f, 0f);
    /// <summary>
    /// Static, so one list is shared by all fires. _Ready adds to it with a Contains check, which
    /// keeps a single entry per fire, and _ExitTree removes from it.
    /// </summary>
    private static readonly System.Collections.Generic.List<CampfireFire> _active = [];
    public static System.Collections.Generic.IReadOnlyList<CampfireFire> Active => _active;

    /// <summary>
    /// Multiplied each frame by the smoothed flicker factor to give the light's actual energy.
    /// </summary>
    [Export] public float BaseEnergy { get; set; } = 4.6f;
    /// <summary>
    /// Each frame the light range becomes BaseRange × (0.92 + flicker × 0.10).
    /// </summary>
    [Export] public float BaseRange { get; set; } = 11.5f;
    [Export] public bool EnableSmoke { get; set; } = true;
    [Export] public bool EnableEmbers { get; set; } = true;
    [Export] public bool EnableShadows { get; set; } = true;
    [Export] public bool EnableAudio { get; set; } = true;
    /// <summary>
    /// Copied into _lightBasePos in _Ready, so it sets the height that the per-frame jitter moves
    /// around.
    /// </summary>
    [Export] public float LightHeight { get; set; } = 0.65f;
    /// <summary>
    /// Applied only to the coal-bed quad and the ember-bed emitter, both to their offsets and to
    /// their orientation.
    /// </summary>
    [Export] public Basis GroundLean { get; set; } = Basis.Identity; // site tilt, applied at setup
    /// <summary>
    /// Passed to FireWind.CurrentAt and to the coal, flame and haze material factories during
    /// setup.
    /// </summary>
    [Export] public float WindExposure { get; set; } = 1f;           // 0 sheltered/calm, 1 gusted/good draft
    /// <summary>
    /// Passed to the main flame material in SetupMainFlame. ApplySuppression rewrites it and sets
    /// it to 0 when the fire is put out.
    /// </summary>
    [Export] public float BurnStrength { get; set; } = 1f;
    /// <summary>
    /// Carried into and out of FireSpreadModel by ApplySuppression, along with SnowLoad below.
    /// </summary>
    [Export] public float Dampness { get; set; }
    [Export] public float SnowLoad { get; set; }
    [Export] public bool EnableWeatherSuppression { get; set; } = true;
    public float LiveWarmthScale { get; private set; } = 1f;
    public bool IsSheltered { get; private set; }
    public OmniLight3D? Light => _light;

    private OmniLight3D? _light;
    /// <summary>
    /// The default matches the default LightHeight; _Ready overwrites it from LightHeight.
    /// </summary>
    private Vector3 _lightBasePos = new(0f, 0.65f, 0f);
    /// <summary>
    /// Smoothed light multiplier. _Process pulls it toward a noisy target centred on 0.85.
    /// </summary>
    private float _flickerEnergy;
    /// <summary>
    /// Random phase added to the clock so that several fires do not flicker in step. It also seeds
    /// the core flame material.
    /// </summary>
    private float _timeOffset;
    /// <summary>
    /// Given a random value between 1.2 and 3.6 in _Ready.
    /// </summary>
    private float _popCooldown;
    private float _popFlare;
    private float _blastKickCooldown;
    private float _shelterCheckTimer;
    /// <summary>
    /// SetupSmoke fills it with the dry colours. The same instance feeds the smoke ramp texture.
    /// </summary>
    private Gradient? _smokeGradient;
    // Steaminess at the time the smoke gradient was last written; -1 forces the first write.
    private float _lastSmokeSteaminess = -1f;

    // --- cached sub-resources: allocated once in _Ready, never per frame ---
    private static ArrayMesh? _sharedPlumeMesh;
    /// <summary>
    /// Holds the core plume material and the main flame material added during setup.
    /// </summary>
    private readonly System.Collections.Generic.List<ShaderMaterial> _flameMaterials = [];
    private static GradientTexture1D? _sharedEmberBedRamp;   // static ramp suffices - animation comes from the particle velocity field
    /// <summary>
    /// Process materials are kept per fire because their gravity and turbulence carry this fire's
    /// wind reading. Only the plume mesh and the ember ramp are static.
    /// </summary>
    private ParticleProcessMaterial? _flameProcess;
    private GpuParticles3D? _flameParticles;
    private ParticleProcessMaterial? _sparkProcess;
    private GpuParticles3D? _sparkParticles;
    private ParticleProcessMaterial? _sparkPopProcess;
    private GpuParticles3D? _sparkPop;
    private ParticleProcessMaterial? _smokeProcess;
    private GpuParticles3D? _smokeParticles;
    private GpuParticles3D? _emberBedParticles;
    private ShaderMaterial? _coalMat;
    private ShaderMaterial? _smokeMat;
    private ShaderMaterial? _heatHazeMat;
    private MeshInstance3D? _heatHazeMesh;
    private AudioStreamPlayer3D? _fireAudio;
    private float _puffClock;
    private float _envelopeProgress;

    // Dry smoke is a dark, thin haze; weather-wetted smoke reads as a pale steam column.
    private static readonly Color DryCampSmoke1 = new(0.1f, 0.1f, 0.115f, 0.14f);
    private static readonly Color DryCampSmoke2 = new(0.13f, 0.14f, 0.16f, 0.21f);
    /// <summary>
    /// The steam colours are paler and more opaque than the dry pair (alpha 0.26/0.30 against
    /// 0.14/0.21).
    /// </summary>
    private static readonly Color SteamCampSmoke1 = new(0.68f, 0.72f, 0.76f, 0.26f);
    private static readonly Color SteamCampSmoke2 = new(0.76f, 0.8f, 0.84f, 0.3f);

    /// <summary>
    /// The order matters. The light is created first because _Process does nothing until _light
    /// exists, and the wind is read once before any particle setup so that all of them share it.
    /// </summary>
    public override void _Ready()
    {
        _lightBasePos = new Vector3(0f, LightHeight, 0f);
        // Randi() % 10000 gives 0 to 9999, so the phase ranges from 0 to 999.9 seconds. For
        // example, 4321 gives 432.1.
        _timeOffset = (GD.Randi() % 10000) * 0.1f;
        _flickerEnergy = BaseEnergy;
        _popCooldown = (float)GD.RandRange(1.2, 3.6);
        // Paired with FireWarmth.Leave in _ExitTree.
        FireWarmth.Join(this);
        if (!_active.Contains(this))
        {
            _active.Add(this);
        }

        // Read once here and passed by value to the setups. The particle materials keep whatever
        // gravity it gives at this moment.
        var wind = FireWind.CurrentAt(GlobalPosition, WindExposure);

        SetupLight();
        SetupCoalBed();       // glowing bed of coals where the logs meet
        SetupAnchoredPlume(); // amber halo / mid glow / hot white core (additive quads with anchored flame geometry)
        SetupMainFlame(wind); // single GPU-particle flame
        SetupHeatHaze();
        // These flags are checked only here, so changing them after _Ready neither adds nor
        // removes the effects.
        if (EnableEmbers)
        {
            SetupSparks(wind);
        }
        if (EnableSmoke)
        {
            SetupSmoke(wind);
        }
        if (EnableAudio)
        {
            SetupAudio();
        }
    }

    /// <summary>
    /// Undoes the registrations made in _Ready. List.Remove does nothing if the fire is not in the
    /// list.
    /// </summary>
    public override void _ExitTree()
    {
        _active.Remove(this);
        FireWarmth.Leave(this);
    }

    public override void _Process(double delta)
    {
        // Skips frames before SetupLight has created the light.
        if (_light == null) return;

        // Seconds since engine start plus this fire's phase offset.
        var t = Time.GetTicksMsec() * 0.001f + _timeOffset;
        // f1 is a slow sway bounded by ±0.57. f2 is a faster flutter, bounded by ±0.28, whose
        // inner sine modulates the phase.
        var f1 = Mathf.Sin(t * 2.4f) * 0.35f + Mathf.Cos(t * 4.1f) * 0.22f;
        var f2 = Mathf.Sin(t * 16.3f + Mathf.Sin(t * 7.0f) * 2.0f) * 0.18f
               + Mathf.Sin(t * 27.5f) * 0.10f;
        // 0.85 ± (0.57 + 0.28) × 0.24 keeps the target between about 0.646 and 1.054.
        var target = 0.85f + (f1 + f2) * 0.24f;

        // Exponential smoothing with weight delta × 14. At 60 fps this is about 0.23 per frame, so
        // the light moves most of the way to the target within a handful of frames.
        _flickerEnergy = Mathf.Lerp(_flickerEnergy, target, (float)delta * 14.0f);
        // With the default 4.6 and a flicker of 0.85, the energy is 3.91.
        _light.LightEnergy = BaseEnergy * _flickerEnergy;
        // A flicker of 0.85 gives 11.5 × 1.005 ≈ 11.56, so the range breathes only a few percent.
        _light.OmniRange = BaseRange * (0.92f + _flickerEnergy * 0.10f);
        // Small wander around the base position: up to about ±0.047 on X and Z and ±0.02 on Y.
        _light.Position = _lightBasePos + new Vector3(
            Mathf.Sin(t * 7.3f) * 0.035f + Mathf.Sin(t * 18.2f) * 0.012f,
            Mathf.Sin(t * 9.5f) * 0.020f,
            Mathf.Cos(t * 5.7f) * 0.035f + Mathf.Cos(t * 15.6f) * 0.012f
        );
    }

    /// <summary>
    /// Builds a burn state from the current fields, lets FireSpreadModel apply the splash, and
    /// stores the resulting intensity, dampness and snow load.
    /// </summary>
    public void ApplySuppression(float waterAmount, float snowAmount = 0f)
    {
        var state = new FireSpreadModel.BurnState(1f, BurnStrength, Dampness, SnowLoad);
        var (result, steamScale, extinguished) = FireSpreadModel.ApplySplash(in state, waterAmount, snowAmount);
        // Being put out overrides the returned intensity and forces burn strength to 0.
        BurnStrength = extinguished ? 0f : result.Intensity;
        Dampness = result.Dampness;
        SnowLoad = result.SnowLoad;
        // Steam scales of 0.12 or below make no puff. The tree check is needed because GetTree is
        // used for the parent.
        if (steamScale > 0.12f && IsInsideTree())
        {
            // The puff goes under the current scene, or this fire's parent, instead of under the
            // fire itself. It spawns 0.25 units above the fire's origin.
            FireSpotVisual.SpawnSteamPuff(GetTree().CurrentScene ?? GetParent(), GlobalPosition + Vector3.Up * 0.25f, steamScale);
        }
    }

    // ------------------------------------------------------------------ setup

    private void SetupAudio()
    {
        // If the loop cannot be loaded, no player is created and _fireAudio stays null.
        var stream = Core.Audio.SampleBank.Loop("res://Assets/Audio/Ambience/campfire_loop.ogg");
        if (stream is null)
        {
            return;
        }

        // Inverse-distance falloff with UnitSize 3 keeps the loop full near the fire. MaxDistance
        // cuts it off beyond 22 units.
        _fireAudio = new AudioStreamPlayer3D
        {
            Name = "CampfireAudio",
            Stream = stream,
            VolumeDb = 5f,
            MaxDistance = 22f,
            UnitSize = 3f,
            AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance,
            Bus = "Ambient",
            Autoplay = true
        };
        AddChild(_fireAudio);
        _fireAudio.Play();
    }

    /// <summary>
    /// Energy starts at 0, and the first _Process call sets the real value. Cube mode gives
    /// omnidirectional shadows when EnableShadows is on.
    /// </summary>
    private void SetupLight()
    {
        _light = new OmniLight3D
        {
            Name = "CampfireLight",
            Position = _lightBasePos,
            LightColor = new Color(1f, 0.54f, 0.2f, 1f),
            LightEnergy = 0f,
            OmniRange = BaseRange,
            OmniAttenuation = 1.0f,
            ShadowEnabled = EnableShadows,
            OmniShadowMode = OmniLight3D.ShadowMode.Cube,
            ShadowBias = 0.05f,
            ShadowNormalBias = 0.0f,
            ShadowBlur = 1.5f,
            LightSpecular = 0.35f
        };
        AddChild(_light);
    }

    // A dim, hotter ember disc under the logs - reads as the living glowing bed of coals and bridges
    // the gap between the logs and the flame base. A sparse spark field keeps the bed active.
    private void SetupCoalBed()
    {
        // The phase offset and wind exposure are passed to the coal shader so that it animates out
        // of step with other fires.
        _coalMat = FireWind.CreateCoalBedMaterial(_timeOffset, WindExposure, 1.42f, 0f);
        // The quad is first turned -90° about X to lie flat, then tilted by GroundLean. The lift
        // of 0.035 is also leaned, so it follows the slope normal.
        var bed = new MeshInstance3D
        {
            Name = "CoalBedGlow",
            Position = GroundLean * new Vector3(0f, 0.035f, 0f),
            Basis = GroundLean * Basis.FromEuler(new Vector3(-Mathf.Pi / 2f, 0f, 0f)), // horizontal, slope-aligned
            Mesh = new QuadMesh { Size = new Vector2(FireDiameter * 1.16f, FireDiameter * 1.16f) },
            MaterialOverride = _coalMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        AddChild(bed);

        // Small flecks drifting up off the coals - fewer, calmer, longer-lived and lighter than the
        // flame sparks, so the bed glows without a crackling-hearth look.
        _sharedEmberBedRamp ??= CreateGradientRamp(
            new Color(1.0f, 0.76f, 0.22f, 0.92f), // amber-hot
            new Color(1.0f, 0.34f, 0.04f, 0.82f), // deep orange
            new Color(0.68f, 0.08f, 0.01f, 0.35f), // cooled blood red
            new Color(0.2f, 0.02f, 0.005f, 0.0f)); // dark ash, gone
        // A thin 0.32 × 0.05 × 0.32 box with almost no lift (gravity +0.04 upward) and slow launch
        // speeds, so the flecks hover close to the bed.
        var emberBedProcess = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(0.16f, 0.025f, 0.16f),
            Direction = Vector3.Up,
            Spread = 22f,
            Gravity = new Vector3(0f, 0.04f, 0f),
            InitialVelocityMin = 0.01f,
            InitialVelocityMax = 0.06f,
            AnimOffsetMin = 0f, AnimOffsetMax = 1f,
            ScaleMin = 0.7f, ScaleMax = 1.3f,
            ScaleCurve = FireWind.SharedScaleCurve(0.65f, 1.2f, 0.45f), // small wisp-like flecks, not a fat blob
            ColorRamp = _sharedEmberBedRamp
        };
        var bedMat = FireWind.CreateSparkMaterial(2.2f, 8.5f); // no stretch/rotation
        // 14 particles over 1.6 s release about 8.75 per second. Preprocess equal to Lifetime
        // makes the bed appear already populated. LocalCoords keeps the flecks attached to the
        // fire if it moves, unlike the world-space flame, spark and smoke emitters.
        _emberBedParticles = new GpuParticles3D
        {
            Name = "EmberBed",
            Position = GroundLean * new Vector3(0f, 0.045f, 0f),
            Basis = GroundLean,
            Amount = 14,
            Lifetime = 1.6,
            Preprocess = 1.6,
            LocalCoords = true,
            Emitting = true,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ProcessMaterial = emberBedProcess,
            DrawPass1 = new QuadMesh { Size = new Vector2(0.08f, 0.08f), Material = bedMat },
            VisibilityAabb = new Aabb(new Vector3(-0.6f, -0.2f, -0.6f), new Vector3(1.2f, 0.8f, 1.2f))
        };
        AddChild(_emberBedParticles);
    }

    /// <summary>
    /// Built on first use and cached in a static field, so every fire shares one mesh of ten flame
    /// sheets.
    /// </summary>
    private static ArrayMesh GetSharedPlumeMesh()
    {
        if (_sharedPlumeMesh is not null)
        {
            return _sharedPlumeMesh;
        }

        // The first four sheets are at 0°, 45°, 90° and 135°. The next three, shorter, are at 30°,
        // 90° and 150°. The last three sit 0.095 from the centre at angles 0.42 rad + 0°, 120° and
        // 240°, each turned a further 0.7 rad.
        FireWind.FlameSheetSpec[] sheetSpecs =
        [
            new(new Vector3(0f, 0.01f, 0f), 0f, 0.54f, 0.78f, BaseY: -0.05f, SubdivideY: 8, Seed: 0.11f, CoreBoost: 0.2f, WindBend: 1f, Gain: 0.96f),
            new(new Vector3(0f, 0.01f, 0f), MathF.PI / 4f, 0.54f, 0.78f, BaseY: -0.05f, SubdivideY: 8, Seed: 0.37f, CoreBoost: 0.2f, WindBend: 1f, Gain: 0.96f),
            new(new Vector3(0f, 0.01f, 0f), MathF.PI / 2f, 0.54f, 0.78f, BaseY: -0.05f, SubdivideY: 8, Seed: 0.63f, CoreBoost: 0.2f, WindBend: 1f, Gain: 0.96f),
            new(new Vector3(0f, 0.01f, 0f), MathF.PI * 0.75f, 0.54f, 0.78f, BaseY: -0.05f, SubdivideY: 8, Seed: 0.89f, CoreBoost: 0.2f, WindBend: 1f, Gain: 0.96f),
            // A second, shorter and offset layer gives the halo and mid plume more depth/structure without adding nodes.
            new(new Vector3(0f, 0.01f, 0f), MathF.PI / 6f, 0.32f, 0.46f, BaseY: -0.03f, SubdivideY: 6, Seed: 0.23f, CoreBoost: 0.86f, WindBend: 0.6f, Gain: 1.12f),
            new(new Vector3(0f, 0.01f, 0f), MathF.PI / 2f, 0.32f, 0.46f, BaseY: -0.03f, SubdivideY: 6, Seed: 0.57f, CoreBoost: 0.86f, WindBend: 0.6f, Gain: 1.12f),
            new(new Vector3(0f, 0.01f, 0f), MathF.PI * 5f / 6f, 0.32f, 0.46f, BaseY: -0.03f, SubdivideY: 6, Seed: 0.83f, CoreBoost: 0.86f, WindBend: 0.6f, Gain: 1.12f),
            // Three diagonal crown panels, offset off the cardinals, add volume.
            new(new Vector3(MathF.Cos(0.42f) * 0.095f, 0.01f, MathF.Sin(0.42f) * 0.095f), 0.42f + 0.7f, 0.3f, 0.50f, BaseY: -0.03f, SubdivideY: 5, Seed: 0.19f, CoreBoost: 0.26f, WindBend: 0.92f, Gain: 0.92f),
            new(new Vector3(MathF.Cos(0.42f + MathF.PI * 2f / 3f) * 0.095f, 0.01f, MathF.Sin(0.42f + MathF.PI * 2f / 3f) * 0.095f), 0.42f + 0.7f + MathF.PI * 2f / 3f, 0.3f, 0.50f, BaseY: -0.03f, SubdivideY: 5, Seed: 0.50f, CoreBoost: 0.26f, WindBend: 0.92f, Gain: 0.92f),
            new(new Vector3(MathF.Cos(0.42f + MathF.PI * 4f / 3f) * 0.095f, 0.01f, MathF.Sin(0.42f + MathF.PI * 4f / 3f) * 0.095f), 0.42f + 0.7f + MathF.PI * 4f / 3f, 0.3f, 0.50f, BaseY: -0.03f, SubdivideY: 5, Seed: 0.81f, CoreBoost: 0.26f, WindBend: 0.92f, Gain: 0.92f)
        ];
        _sharedPlumeMesh = FireWind.BuildAnchoredFlameMesh(sheetSpecs);
        return _sharedPlumeMesh;
    }

    /// <summary>
    /// The geometry is shared, but each fire gets its own core material, seeded with _timeOffset ×
    /// 0.01 (0 to about 10).
    /// </summary>
    private void SetupAnchoredPlume()
    {
        var coreMat = FireWind.CreateFlameMaterial(0.52f, 1.88f, 1.08f, WindExposure, 0.74f, 0.12f, 0.24f, false, false, seedOffset: _timeOffset * 0.01f, 0, 0.5f, 0f, true);
        _flameMaterials.Add(coreMat);
        AddChild(new MeshInstance3D
        {
            Name = "FlameCore",
            Mesh = GetSharedPlumeMesh(),
            MaterialOverride = coreMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ExtraCullMargin = 0.8f
        });
    }

    /// <summary>
    /// The emitter stays fixed at WispEmitterBasePos. LocalCoords is false, so wisps already
    /// emitted stay in world space instead of moving with the node.
    /// </summary>
    private void SetupMainFlame(Zalteno.Core.World.Fx.FireWind.Reading wind)
    {
        // Every wisp starts at a fixed anchor (no moving emitter). Gravity comes from the shared
        // FireWind reading, so the live tip bends with the same wind the sparks follow.
        _flameProcess = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(0.11f, 0.06f, 0.11f),
            Direction = Vector3.Up,
            Spread = 22f,
            Gravity = wind.FlameGravity(FlameBuoyancyY),
            InitialVelocityMin = 0.24f,
            InitialVelocityMax = 0.54f,
            DampingMin = 0.85f,
            DampingMax = 1.6f,
            TurbulenceEnabled = true,
            TurbulenceNoiseStrength = BaseFlameTurbulence * wind.SparkTurbulence, // light extra wobble here
            TurbulenceNoiseScale = 2f,
            AngleMin = -45f, AngleMax = 45f,
            AngularVelocityMin = -65f, AngularVelocityMax = 65f,
            AnimOffsetMin = 0f, AnimOffsetMax = 1f,
            ScaleMin = 0.6f, ScaleMax = 1.12f,
            ScaleCurve = FireWind.SharedScaleCurve(0.5f, 1.05f, 0.24f)
        };
        // Takes BurnStrength as it is at setup. Later changes made by ApplySuppression are not
        // passed to this material here.
        var flameMat = FireWind.CreateFlameMaterial(0.58f, 2.35f, 1.15f, WindExposure, 0.55f, 0.16f, 0.08f, true, true, 0f, 0, 0.5f, BurnStrength, false);
        _flameMaterials.Add(flameMat);
        // 16 wisps with a 0.42 s life release about 38 per second. The 7 × 3 × 7 visibility box
        // leaves room for tips bent by the wind.
        _flameParticles = new GpuParticles3D
        {
            Name = "MainFlame",
            Position = WispEmitterBasePos,
            Amount = 16,
            Lifetime = 0.42,
            Preprocess = 0.42,
            LocalCoords = false,
            Emitting = true,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ProcessMaterial = _flameProcess,
            DrawPass1 = new QuadMesh { Size = new Vector2(0.23f, 0.27f), SubdivideDepth = 2, Material = flameMat },
            VisibilityAabb = new Aabb(new Vector3(-3.5f, -0.3f, -3.5f), new Vector3(7f, 3f, 7f))
        };
        AddChild(_flameParticles);
    }

    /// <summary>
    /// A vertical quad placed at y 0.55 with a centre offset of 0.85 and a height of 1.7. Its
    /// bottom edge is therefore at local y 0.55 and its top at 2.25.
    /// </summary>
    private void SetupHeatHaze()
    {
        _heatHazeMat = FireWind.CreateHeatHazeMaterial(BaseHeatHazeStrength, 1.4f, WindExposure);
        _heatHazeMesh = new MeshInstance3D
        {
            Name = "HeatHaze",
            Position = new Vector3(0f, 0.55f, 0f),
            Mesh = new QuadMesh
            {
                Size = new Vector2(0.95f, 1.7f),
                CenterOffset = new Vector3(0f, 0.85f, 0f)
            },
            MaterialOverride = _heatHazeMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ExtraCullMargin = 1f
        };
        AddChild(_heatHazeMesh);
    }

    /// <summary>
    /// The steady spark emitter and the pop burst share one spark material and read the same wind.
    /// </summary>
    private void SetupSparks(Zalteno.Core.World.Fx.FireWind.Reading wind)
    {
        var sparkMat = FireWind.CreateSparkMaterial(3.4f, 19f, 0, 0f, false);
        _sparkProcess = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(0.18f, 0.05f, 0.18f),
            Direction = Vector3.Up,
            Spread = 28f,
            Gravity = wind.SparkGravity(SparkBuoyancyY),
            InitialVelocityMin = 0.65f,
            InitialVelocityMax = 1.95f,
            DampingMin = 0.35f,
            DampingMax = 0.85f,
            TurbulenceEnabled = true,
            TurbulenceNoiseStrength = BaseSparkTurbulence * wind.SparkTurbulence,
            TurbulenceNoiseScale = 2.2f,
            AnimOffsetMin = 0f, AnimOffsetMax = 1f,
            ScaleMin = 0.4f, ScaleMax = 1.15f,
            ScaleCurve = FireWind.SharedScaleCurve(0.95f, 1f, 0.15f)
        };
        // 36 sparks over 2.2 s release about 16 per second. The 24 × 8 × 24 visibility box covers
        // sparks carried far downwind.
        _sparkParticles = new GpuParticles3D
        {
            Name = "Sparks",
            Position = new Vector3(0f, 0.18f, 0f),
            Amount = 36,
            Lifetime = 2.2,
            Preprocess = 2.2,
            LocalCoords = false,
            Emitting = true,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ProcessMaterial = _sparkProcess,
            DrawPass1 = new QuadMesh { Size = new Vector2(0.021f, 0.021f), Material = sparkMat },
            VisibilityAabb = new Aabb(new Vector3(-12f, -0.5f, -12f), new Vector3(24f, 8f, 24f))
        };
        AddChild(_sparkParticles);

        // The pop burst is faster, spreads wider and has more turbulence than the steady sparks,
        // with less lift.
        _sparkPopProcess = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.14f,
            Direction = Vector3.Up,
            Spread = 45f,
            Gravity = wind.SparkGravity(0.45000002f),
            InitialVelocityMin = 1.7f,
            InitialVelocityMax = 3.6f,
            DampingMin = 0.65f,
            DampingMax = 1.4f,
            TurbulenceEnabled = true,
            TurbulenceNoiseStrength = 0.92999995f * wind.SparkTurbulence,
            TurbulenceNoiseScale = 2.5f,
            AnimOffsetMin = 0f, AnimOffsetMax = 1f,
            ScaleMin = 0.5f, ScaleMax = 1.25f,
            ScaleCurve = FireWind.SharedScaleCurve(1f, 0.9f, 0.1f)
        };
        // Created idle, since it is one-shot with Emitting false. Once triggered, Explosiveness
        // 0.9 releases nearly all nine sparks at once.
        _sparkPop = new GpuParticles3D
        {
            Name = "SparkPop",
            Position = new Vector3(0f, 0.14f, 0f),
            Amount = 9,
            Lifetime = 1.6,
            OneShot = true,
            Explosiveness = 0.9f,
            LocalCoords = false,
            Emitting = false,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ProcessMaterial = _sparkPopProcess,
            DrawPass1 = new QuadMesh { Size = new Vector2(0.024f, 0.024f), Material = sparkMat },
            VisibilityAabb = new Aabb(new Vector3(-12f, -0.5f, -12f), new Vector3(24f, 8f, 24f))
        };
        AddChild(_sparkPop);
    }

    /// <summary>
    /// Alpha is zero at both ends of the ramp, so each puff fades in over the first 20% of its life
    /// and out after 56%.
    /// </summary>
    private void SetupSmoke(Zalteno.Core.World.Fx.FireWind.Reading wind)
    {
        _smokeGradient = new Gradient
        {
            Offsets = new float[] { 0f, 0.2f, 0.56f, 1f },
            Colors = new Color[]
            {
                new Color(0.075f, 0.075f, 0.085f, 0f),
                DryCampSmoke1,
                DryCampSmoke2,
                new Color(0.12f, 0.13f, 0.15f, 0f)
            }
        };

        // Smoke rises more slowly and with less spread than the sparks, and its lifetime ramp is
        // baked into a 64-pixel texture.
        _smokeProcess = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(0.14f, 0.14f, 0.14f),
            Direction = Vector3.Up,
            Spread = 16f,
            Gravity = wind.SmokeGravity(SmokeBuoyancyY),
            InitialVelocityMin = 0.32f,
            InitialVelocityMax = 0.68f,
            DampingMin = 0.22f,
            DampingMax = 0.42f,
            TurbulenceEnabled = true,
            // Atmospheric swirl for the expanding blob; lateral carry comes from the wind gravity.
            TurbulenceNoiseStrength = 0.4f,
            TurbulenceNoiseScale = 1.3f,
            AngleMin = 0f, AngleMax = 360f,
            AngularVelocityMin = -24f, AngularVelocityMax = 24f,
            AnimOffsetMin = 0f, AnimOffsetMax = 1f,
            ScaleMin = 0.78f, ScaleMax = 1.38f,
            ScaleCurve = FireWind.SharedScaleCurve(0.24f, 0.92f, 2.25f),
            ColorRamp = new GradientTexture1D { Width = 64, Gradient = _smokeGradient }
        };
        _smokeMat = FireWind.CreateFireSmokeMaterial(1f, 0.76f, 0.35f, 0.5f, 2.3f, 0.28f, new Color(1f, 0.4f, 0.06f, 1f), 0.48f, -1, 0.84f);
        // Fixed-particle smoke: 30 lifetime-length slots replace a spawn/orphan stream.
        _smokeParticles = new GpuParticles3D
        {
            Name = "Smoke",
            Position = new Vector3(0f, 0.2f, 0f),
            Amount = 30,
            Lifetime = 4.4,
            // Start mid-cycle rather than bursting in at zero lifetime.
            Preprocess = 4.4,
            LocalCoords = false,
            Emitting = true,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ProcessMaterial = _smokeProcess,
            DrawPass1 = new QuadMesh { Size = new Vector2(0.72f, 0.72f), Material = _smokeMat },
            VisibilityAabb = new Aabb(new Vector3(-14f, -0.5f, -14f), new Vector3(28f, 10.5f, 28f))
        };
        AddChild(_smokeParticles);
    }

    /// <summary>
    /// Bakes four colours at offsets 0, 0.28, 0.68 and 1 into a 64-pixel ramp. The ember bed is its
    /// only caller here.
    /// </summary>
    private static GradientTexture1D CreateGradientRamp(Color c0, Color c1, Color c2, Color c3)
    {
        return new GradientTexture1D
        {
            Width = 64,
            Gradient = new Gradient
            {
                Offsets = new float[] { 0f, 0.28f, 0.68f, 1f },
                Colors = new Color[] { c0, c1, c2, c3 }
            }
        };
    }
}
