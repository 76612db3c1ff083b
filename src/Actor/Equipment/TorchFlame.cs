/*
 * Builds a torch flame from one light, a fixed shader-driven mesh plume and three GPU particle
 * layers (flame, embers, smoke), then drives them every frame from local wind and weather. _Ready
 * creates the children once and keeps their materials in fields. _Process pushes per-frame values
 * into those fields. Each frame it smooths the node's velocity, samples water, rain, snow and
 * shelter into a dampness value, and feeds dampness, submersion and wind speed into a fire state
 * that scales flame, sparks, smoke and light. The node is registered with FireWarmth only while it
 * is in the scene tree.
 */
using Godot;
using Zalteno.Core.World;
using Zalteno.Core.World.Fx;

namespace Zalteno.Core.Actor.Equipment;

/// <summary>Burning torch flame — shared wind system with fire hazards.</summary>
[GlobalClass]
public partial class TorchFlame : Node3D
{
    /// <summary>
    /// Set once per frame in _Process to warmth scale times envelope. The steam check runs before
    /// that update, so it sees last frame's value; on the first frame it sees the initial 1.
    /// </summary>
    public float LiveLightScale { get; private set; } = 1f;
    /// <summary>
    /// Read only when _Ready creates the light; _Process never touches ShadowEnabled, so changing
    /// this afterwards has no effect on an existing light.
    /// </summary>
    public bool CastShadows { get; set; } = true;

    // Fixed bottom anchor (torch head local space).
    private static readonly Vector3 WispEmitterBasePos = new(0, 0.15f, 0);

    /// <summary>
    /// Light energy and range at full scale; BaseEnergy is also handed to the smoke material.
    /// </summary>
    private const float BaseEnergy = 2.6f;
    private const float BaseRange = 9.5f;
    private const float FlameBuoyancyY = 0.68f;
    /// <summary>
    /// Also used as the wrapper sheet width and the puff frequency input.
    /// </summary>
    private const float TorchHeadDiameter = 0.08f;
    // Tall flame: strong buoyancy + wide buoyancy ceiling so plume reads a flame.
    private const float EmberBuoyancyY = 0.58f;
    /// <summary>
    /// Flame, ember and smoke buoyancy decrease in that order; each is turned into particle gravity
    /// by the wind reading, both at build time and every frame.
    /// </summary>
    private const float SmokeBuoyancyY = 0.42f;
    /// <summary>
    /// Multiplied by the reading's spark turbulence for the ember layer, and also passed as the
    /// steam puff argument.
    /// </summary>
    private const float BaseEmberTurbulence = 0.45f;

    /// <summary>
    /// All of these are assigned in _Ready; _Process null-checks each one except _light, which it
    /// dereferences directly.
    /// </summary>
    private OmniLight3D? _light;
    private ShaderMaterial? _anchoredMat;
    private ParticleProcessMaterial? _flameProcess;
    private ShaderMaterial? _flameMat;
    private GpuParticles3D? _flameParticles;
    private ParticleProcessMaterial? _emberProcess;
    private GpuParticles3D? _emberParticles;
    private ParticleProcessMaterial? _smokeProcess;
    private GpuParticles3D? _smokeParticles;
    /// <summary>
    /// Zero means "not yet initialised", so the first flicker update snaps straight to its target
    /// instead of lerping up from zero.
    /// </summary>
    private float _flicker;
    /// <summary>
    /// Random offset in [0, 100) added to the clock so torches don't flicker in step; a hundredth
    /// of it also goes to the anchored material.
    /// </summary>
    private float _seed;
    /// <summary>
    /// Advanced at the puff rate and wrapped at 1000 to keep float precision in the shader input.
    /// </summary>
    private float _puffClock;
    private float _envelopeProgress;
    /// <summary>
    /// Previous position and a validity flag; the first frame only records the position and does
    /// not compute a velocity.
    /// </summary>
    private Vector3 _prevWorldPos;
    private bool _hasPrevPos;
    private Vector3 _smoothedVel;
    /// <summary>
    /// Ranges 0 to 1; forced to 1 while submerged and eased toward a weather target otherwise.
    /// </summary>
    private float _dampness;
    /// <summary>
    /// Used to detect the frame the torch enters water, so steam spawns once per dunk.
    /// </summary>
    private bool _wasSubmerged;
    /// <summary>
    /// Starts at 0, so the very first frame runs the environment queries.
    /// </summary>
    private float _envCheckTimer;
    /// <summary>
    /// Written by SampleEnvironment's out parameter every frame; between queries it is passed back
    /// in as the cached result.
    /// </summary>
    private bool _isSheltered;

    /// <summary>
    /// One mesh built lazily and reused by every torch instance.
    /// </summary>
    private static ArrayMesh? _sharedTorchMesh;

    public override void _Ready()
    {
        _seed = GD.Randf() * 100f;

        // Sampled at spawn so the particle layers start with correct gravity before the first
        // _Process.
        var reading = FireWind.CurrentAt(GlobalPosition);

        // Energy starts at 0 and is first set by _Process, so the light does not pop on at full
        // strength before the fire state is known.
        _light = new OmniLight3D
        {
            Name = "FlameLight",
            LightColor = new Color(1f, 0.56f, 0.24f),
            LightEnergy = 0,
            OmniRange = BaseRange,
            OmniAttenuation = 1.6f,
            ShadowEnabled = CastShadows,
            // Keep flame light broad; torch should read as volumetric, not a spotlight.
            LightSpecular = 0.22f,
            Position = new Vector3(0, 0.04f, 0),
        };
        AddChild(_light);

        // Segmented plume anchored at torch head — same for every wind.
        BuildAnchoredPlume();
        // Each builder also stores its process material in a field that _Process later updates.
        _flameParticles = BuildFlame(reading);
        AddChild(_flameParticles);
        _emberParticles = BuildEmbers(reading);
        AddChild(_emberParticles);
        _smokeParticles = BuildSmoke(reading);
        AddChild(_smokeParticles);
    }

    /// <summary>
    /// Join and Leave are paired with tree entry and exit, so a torch that leaves the tree is
    /// removed and rejoins if re-added.
    /// </summary>
    public override void _EnterTree() => FireWarmth.Join(this);

    public override void _ExitTree() => FireWarmth.Leave(this);

    public override void _Process(double delta)
    {
        // Floor keeps the velocity division finite if a frame reports zero delta.
        float dt = Mathf.Max((float)delta, 0.0001f);

        Vector3 worldPos = GlobalPosition;

        // Smooth velocity from position delta — source of motion airflow.
        if (_hasPrevPos)
        {
            // Any speed of 30 units/s or more (squared length ≥ 900) is treated as a teleport and
            // resets the smoothed velocity to zero. Otherwise it eases toward the raw value with
            // weight dt·14, about 0.23 per frame at 60 fps.
            Vector3 rawVel = (worldPos - _prevWorldPos) / dt;
            _smoothedVel = rawVel.LengthSquared() < 30f * 30f
                ? _smoothedVel.Lerp(rawVel, Mathf.Clamp(dt * 14f, 0f, 1f))
                : Vector3.Zero;
        }
        else
        {
            _hasPrevPos = true;
            _smoothedVel = Vector3.Zero;
        }
        _prevWorldPos = worldPos;

        // Raycast-style environment queries run at most every 0.4 s. On those frames null is
        // passed so shelter is sampled again; otherwise the last shelter result is reused.
        _envCheckTimer -= dt;
        bool runEnvQueries = _envCheckTimer <= 0f;
        if (runEnvQueries) _envCheckTimer = 0.4f;

        // Null space when outside the tree; SampleEnvironment receives it as-is.
        var space = IsInsideTree() ? GetWorld3D()?.DirectSpaceState : null;
        var env = FireField.SampleEnvironment(space, worldPos, out _isSheltered,
            runEnvQueries ? null : _isSheltered);

        // Water deeper than 0.04 counts as submersion.
        bool immersed = env.WaterDepthM > 0.04f;

        // CPU handles dampness animation + steam spawn.
        if (immersed)
        {
            // Steam only on the transition into water, and only if last frame's light scale showed
            // a lit flame (above 0.2).
            if (!_wasSubmerged && LiveLightScale > 0.2f)
                FireSpotVisual.SpawnSteamPuff(
                    GetTree().CurrentScene ?? GetParent(), worldPos,
                    BaseEmberTurbulence);
            _dampness = 1f;
        }
        else
        {
            // Shelter removes the weather target entirely; snow counts at 85 % of rain, and the
            // sum is clamped to 1.
            float targetDamp = _isSheltered
                ? 0f
                : Mathf.Clamp(env.RainIntensity + env.SnowIntensity * 0.85f, 0f, 1f);

            // No kick at or below 0.25. For example, full rain (1) gives (1 − 0.2) × 0.72 = 0.576,
            // just under the 0.58 cap, and 0.5 gives 0.216.
            float kick = targetDamp > 0.25f
                ? Mathf.Clamp((targetDamp - 0.2f) * 0.72f, 0f, 0.58f)
                : 0f;
            // Dampness rises at 0.35/s and falls at 0.75/s. After leaving water it drops from 1 to
            // 0 in about 1.33 s with no rain.
            float kickTarget = kick > _dampness ? 0.35f : 0.75f;
            _dampness = Mathf.MoveToward(_dampness, kick, kickTarget * dt);
        }
        _wasSubmerged = immersed;

        float targetEnvelope = immersed ? 0f : 1f;
        var reading = FireWind.CurrentAt(worldPos);

        // Submersion zeroes the first input, and dampness and wind speed shape the rest; the four
        // outputs are then all multiplied by the envelope.
        var emitResult = FirePhysics.EvaluateState(
            immersed ? 0f : 1f,
            _dampness,
            0f,
            reading.Speed);
        // The envelope eases toward 0 underwater and toward 1 otherwise, so flame, sparks, smoke
        // and light fade together instead of cutting off.
        float envelope = FireWind.StepEnvelope(ref _envelopeProgress,
                                               targetEnvelope, dt);
        float flameScale   = emitResult.FlameScale * envelope;
        float sparkRate    = emitResult.SparkRate * envelope;
        float smokeDensity = emitResult.SmokeDensity * envelope;
        LiveLightScale = emitResult.WarmthScale * envelope;

        var gust = FirePhysics.SampleBlastGust(worldPos);
        Vector2 motionAir = FirePhysics.ComputeMotionAirflow(_smoothedVel, 0.22f);
        Vector2 blastPush = gust.ShaderPush + motionAir;

        // Puff rate is derived from the torch head diameter.
        _puffClock = (_puffClock + dt * FireWind.PuffHz(TorchHeadDiameter)) % 1000f;

        // Shader shake applies to both anchored and moving flame layers uniformly.
        if (_anchoredMat is not null)
        {
            // Both flame materials get the same clock, push and strength, so the anchored plume
            // and the particle layer shake together.
            _anchoredMat.SetShaderParameter(FireWind.ParamPuffClock, _puffClock);
            _anchoredMat.SetShaderParameter(
                FireWind.ParamBlastPush, blastPush);
            _anchoredMat.SetShaderParameter(
                FireWind.ParamBurnStrength, flameScale);
        }
        if (_flameMat is not null)
        {
            _flameMat.SetShaderParameter(FireWind.ParamPuffClock, _puffClock);
            _flameMat.SetShaderParameter(
                FireWind.ParamBlastPush, blastPush);
            _flameMat.SetShaderParameter(
                FireWind.ParamBurnStrength, flameScale);
        }

        if (_flameParticles is not null)
        {
            // Emission stops below 0.06; the amount ratio clamps to [0, 1] because the fire state
            // can exceed that range.
            _flameParticles.Emitting = flameScale > 0.06f;
            _flameParticles.AmountRatio = Mathf.Clamp(flameScale, 0f, 1f);

            // Follow anchored plume — small drift only on dense drafts.
            Vector3 driftOff = IsInsideTree()
                ? GlobalBasis.Inverse() * reading.LightShift
                : reading.LightShift;
            _flameParticles.Position = new Vector3(
                driftOff.X * 0.65f,
                Mathf.Lerp(0.06f, WispEmitterBasePos.Y, flameScale),
                driftOff.Z * 0.65f);
        }
        if (_emberParticles is not null)
        {
            // Embers need a spark rate above 0.08.
            _emberParticles.Emitting = sparkRate > 0.08f;
            _emberParticles.AmountRatio = Mathf.Clamp(sparkRate, 0f, 1f);
        }
        if (_smokeParticles is not null)
        {
            // Smoke emits above 0.05, a slightly lower threshold than flame (0.06) and embers
            // (0.08).
            _smokeParticles.Emitting = smokeDensity > 0.05f;
            _smokeParticles.AmountRatio = Mathf.Clamp(smokeDensity, 0f, 1f);
        }

        // Wind speed only scales turbulence — buoyancy + shader push define shape.
        if (_flameProcess is not null)
        {
            // Gravity is refreshed every frame from the current reading, overriding the values set
            // at build time.
            _flameProcess.Gravity = reading.FlameGravity(FlameBuoyancyY);
        }
        if (_emberProcess is not null)
        {
            _emberProcess.Gravity = reading.SparkGravity(EmberBuoyancyY);
            _emberProcess.TurbulenceNoiseStrength =
                BaseEmberTurbulence * reading.SparkTurbulence;
        }
        if (_smokeProcess is not null)
        {
            _smokeProcess.Gravity = reading.SmokeGravity(SmokeBuoyancyY);
        }

        // Wall-clock seconds, so flicker keeps running independent of the delta clamp above.
        float now = (float)Time.GetTicksMsec() / 1000f + _seed;
        float stormBoost = 1f + reading.FlickerBoost * 0.55f;
        // f1 spans ±0.75 and f2 spans ±0.25, so with no storm boost the target lands in 0.56–1.0
        // and neither clamp engages. The lower clamp bites once FlickerBoost exceeds about 0.33,
        // the upper about 1.49.
        float f1 = Mathf.Sin(now * 5.7f) * 0.5f + Mathf.Sin(now * 11.3f) * 0.25f;
        float f2 = Mathf.Sin(now * 27f + Mathf.Sin(now * 9f) * 2f) * 0.25f;
        float targetFlicker = Mathf.Clamp(0.78f + (f1 + f2) * 0.22f * stormBoost, 0.52f, 1.18f);
        // Lerp weight is delta × (18 + 8·FlickerBoost), so stormy wind makes the flicker follow
        // its target faster.
        _flicker = Mathf.Lerp(_flicker <= 0 ? targetFlicker : _flicker,
                              targetFlicker, (float)delta * (18f + reading.FlickerBoost * 8f));

        // Light is hidden below 0.02 scale rather than left at near-zero energy.
        _light!.Visible  = LiveLightScale > 0.02f;
        _light.LightColor = FireWind.FlickerLightColor(_flicker);
        _light.LightEnergy = BaseEnergy * _flicker * LiveLightScale;
        // Range shrinks to 0.35 × 9.5 ≈ 3.3 at zero scale; at full scale with flicker 1 it is 1.02
        // × 9.5 ≈ 9.7.
        _light.OmniRange = BaseRange * Mathf.Lerp(0.35f, 0.9f + _flicker * 0.12f,
                                                   LiveLightScale);
        // Small position wobble of about ±0.014 around the base offset, on three different
        // frequencies, so shadows and highlights shimmer.
        _light.Position = new Vector3(
            Mathf.Sin(now * 19f) * 0.014f,
            0.04f + Mathf.Sin(now * 23f) * 0.011f,
            Mathf.Cos(now * 17f) * 0.014f);
    }

    private static ArrayMesh GetSharedTorchMesh()
    {
        // Cached after the first call; every later torch gets the same mesh object.
        if (_sharedTorchMesh is not null) return _sharedTorchMesh;

        // Core: slanted sheets only.
        // Shell: ~2× thicker petals, gravity/wind-aligned, shoots upward.
        var specs = new[]
        {
            new FireWind.FlameSheetSpec(Vector3.Zero, 0f, 0.13f, 0.25f, -0.02f, SubdivideY: 6,
                                      Seed: 0.14f, CoreBoost: 0.34f),
            new FireWind.FlameSheetSpec(Vector3.Zero, Mathf.Pi / 3f, 0.13f, 0.25f, -0.02f, SubdivideY: 6,
                                      Seed: 0.49f, CoreBoost: 0.34f),
            new FireWind.FlameSheetSpec(Vector3.Zero, 2f * Mathf.Pi / 3f, 0.13f, 0.25f, -0.02f, SubdivideY: 6,
                                      Seed: 0.83f, CoreBoost: 0.34f),

            // Swirl wrappers — same sheet family as core (no straight-column cylinders).
            new FireWind.FlameSheetSpec(Vector3.Zero, Mathf.Pi / 6f, TorchHeadDiameter, 0.13f, -0.01f, SubdivideY: 4,
                                      Seed: 0.29f, CoreBoost: 0.84f, WindBend: 0.58f, Gain: 1.08f),
            new FireWind.FlameSheetSpec(Vector3.Zero, 2f * Mathf.Pi / 3f, TorchHeadDiameter, 0.13f, -0.01f, SubdivideY: 4,
                                      Seed: 0.71f, CoreBoost: 0.84f, WindBend: 0.58f, Gain: 1.08f),
        };
        // Three core sheets at 0°, 60° and 120°, plus two wrapper sheets at 30° and 120° that
        // share the torch head diameter.
        _sharedTorchMesh = FireWind.BuildAnchoredFlameMesh(specs);
        return _sharedTorchMesh;
    }

    private void BuildAnchoredPlume()
    {
        // Active shader elongates caps toward drift (GPU only — particles independent).
        _anchoredMat = FireWind.CreateFlameMaterial(
            0.58f, 3.3f,
            0.96f, 0.95f,
            FlameBuoyancyY,
            0.06f, 0.36f,
            false, false,
            _seed * 0.01f,
            0, TorchHeadDiameter, 0f,
            true);

        // The mesh is shared but the material is per instance, so shader parameters set by one
        // torch do not affect another.
        var anchoredFlame = new MeshInstance3D
        {
            Name = "CoreFlame",
            Mesh = GetSharedTorchMesh(),
            MaterialOverride = _anchoredMat,
            // Localized plume reads as one fire — including over snow.
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ExtraCullMargin = 0.35f,
        };
        AddChild(anchoredFlame);
    }

    /// <summary>
    /// Wind-driven flame motion layer above the anchored plume, hiding its top.
    /// Sits at the torch head; wind physics only shape motion/particles, never the
    /// emitted mesh shape.
    /// </summary>
    private GpuParticles3D BuildFlame(FireWind.Reading wind)
    {
        // Stored in a field so _Process can update its puff, push and burn parameters; the same
        // instance is used as the quad material.
        _flameMat = FireWind.CreateFlameMaterial(
            0.56f, 3.1f,
            1.15f, 1f,
            0.55f,
            TorchHeadDiameter, TorchHeadDiameter,
            true, true,
            0f,
            0, TorchHeadDiameter, 1f);

        var mat = _flameMat;

        _flameProcess = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.024f,
            Direction = Vector3.Up,
            Spread = 22,
            Gravity = wind.FlameGravity(FlameBuoyancyY),
            InitialVelocityMin = 0.16f,
            InitialVelocityMax = 0.36f,
            DampingMin = 1.0f,
            DampingMax = 1.8f,
            TurbulenceEnabled = true,
            TurbulenceNoiseStrength = 0.32f,
            TurbulenceNoiseScale = 2.2f,
            AngleMin = -45, AngleMax = 45,
            AngularVelocityMin = -85, AngularVelocityMax = 85,
            AnimOffsetMin = 0, AnimOffsetMax = 1,
            ScaleMin = 0.55f, ScaleMax = 1.05f,
            ScaleCurve = FireWind.SharedScaleCurve(
                0.45f, 1f, 0.22f),
        };

        // LocalCoords off keeps emitted particles in world space, so a swung torch leaves them
        // behind instead of dragging them along.
        var particles = new GpuParticles3D
        {
            Name = "Flame",
            // Deep inside the solid core so this layer never peeks over the anchored top.
            Position = WispEmitterBasePos,
            // Fewer overlapping ribbons — wind reads at flame scale, not as a pile-up.
            Amount = 12,
            Lifetime = 0.24f,
            LocalCoords = false,
            FixedFps = 0,
            Emitting = true,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ProcessMaterial = _flameProcess,
            DrawPass1 = new QuadMesh
            {
                // Long axis up the flame; quad dims are world-space, not Surfel radii.
                Size = new Vector2(0.09f, 0.11f),
                SubdivideDepth = 2,
                Material = mat,
            },
            // Ribbon length stays bounded by shader fade — tight cull = fewer wasted
            // ribbon fragments on tiny torch motions.
            VisibilityAabb = new Aabb(new Vector3(-2.5f, -0.5f, -2.5f),
                                       new Vector3(5f, 2.5f, 5f)),
        };

        return particles;
    }

    // Small in-flame sparks: start inside the fire and barely rise above it — not
    // launched off the wick.
    private GpuParticles3D BuildEmbers(FireWind.Reading wind)
    {
        // Spark material for the ember quads; unlike the flame material it is not kept, since
        // _Process never updates it.
        var mat = FireWind.CreateSparkMaterial(
            3.4f, 20f, 0, 0,
            false);

        // Stored so _Process can refresh gravity and turbulence; its starting turbulence uses the
        // spawn reading the same way.
        _emberProcess = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.024f,
            Direction = Vector3.Up,
            Spread = 28,
            Gravity = wind.SparkGravity(EmberBuoyancyY),
            // Spark starts above the node origin by inset + CPU spawn stratify; it should
            // peak slightly above that, not punch far up past the melt line.
            InitialVelocityMin = 0.35f,
            InitialVelocityMax = 0.88f,
            DampingMin = 0.35f,
            DampingMax = 0.75f,
            TurbulenceEnabled = true,
            TurbulenceNoiseStrength = BaseEmberTurbulence * wind.SparkTurbulence,
            TurbulenceNoiseScale = 1.8f,
            AnimOffsetMin = 0f, AnimOffsetMax = 1f,
            ScaleMin = 0.35f, ScaleMax = 0.85f,
            ScaleCurve = FireWind.SharedScaleCurve(
                0.95f, 1.0f, 0.15f),
        };

        // No Position is set, so embers emit from the node origin, below the flame and smoke
        // emitters.
        return new GpuParticles3D
        {
            Name = "Embers",
            Amount = 16,
            Lifetime = 1.35f,
            LocalCoords = false,
            FixedFps = 0,
            Emitting = true,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ProcessMaterial = _emberProcess,
            DrawPass1 = new QuadMesh
            {
                // World-space quad (sharpness comes from math in the fragment shader).
                Size = new Vector2(0.018f, 0.018f),
                Material = mat,
            },
            VisibilityAabb = new Aabb(new Vector3(-8, -1, -8), new Vector3(16, 5, 16)),
        };
    }

    private GpuParticles3D BuildSmoke(FireWind.Reading wind)
    {
        // Voronoi diameters are world metres; peak ~0.24 m.
        var mat = FireWind.CreateFireSmokeMaterial(
            0.85f, 0.8f, 0.14f, 0.52f,
            BaseEnergy, 0.22f,
            new Color(1f, 0.42f, 0.06f), 0.42f,
            -1, 0.88f);

        // The color ramp's alpha is 0 at birth and death and peaks at 0.12 around 58 % of
        // lifetime, so smoke fades in and out.
        var procMat = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.032f,
            Direction = Vector3.Up,
            Spread = 16,
            Gravity = wind.SmokeGravity(SmokeBuoyancyY),
            InitialVelocityMin = 0.20f,
            InitialVelocityMax = 0.42f,
            DampingMin = 0.35f,
            DampingMax = 0.65f,
            TurbulenceEnabled = true,
            TurbulenceNoiseStrength = 0.28f,
            TurbulenceNoiseScale = 1.6f,
            AngleMin = 0, AngleMax = 360,
            AngularVelocityMin = -28, AngularVelocityMax = 28,
            AnimOffsetMin = 0, AnimOffsetMax = 1,
            ScaleMin = 0.55f, ScaleMax = 1.15f,
            ScaleCurve = FireWind.SharedScaleCurve(
                0.24f, 0.95f, 2.05f),
            ColorRamp = new GradientTexture1D
            {
                Width = 32,
                Gradient = new Gradient
                {
                    Offsets = [0f, 0.2f, 0.58f, 1f],
                    Colors = [
                        new Color(0.08f, 0.08f, 0.09f, 0f),
                        new Color(0.11f, 0.11f, 0.125f, 0.1f),
                        new Color(0.13f, 0.14f, 0.16f, 0.12f),
                        new Color(0.12f, 0.13f, 0.15f, 0f)],
                },
            },
        };
        // Kept so _Process can refresh smoke gravity from the wind each frame.
        _smokeProcess = procMat;

        // The emitter sits 0.06 above the origin, and the 1.8 s lifetime is the longest of the
        // three layers.
        return new GpuParticles3D
        {
            Name = "TorchSmoke",
            Position = new Vector3(0, 0.06f, 0),
            Amount = 16,
            Lifetime = 1.8f,
            LocalCoords = false,
            FixedFps = 0,
            Emitting = true,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ProcessMaterial = procMat,
            DrawPass1 = new QuadMesh
            {
                // Hovers above the flame; soft cross-blast keeps smoke volumetric.
                Size = new Vector2(0.24f, 0.24f),
                Material = mat,
            },
            VisibilityAabb = new Aabb(new Vector3(-4, -0.5f, -4), new Vector3(8, 4, 8)),
        };
    }
}
