/*
 * Builds and drives a campfire node: on entering the tree it joins the FireWarmth registry,
 * samples the local wind once and builds a coal quad, a flame-core mesh, flame, spark and smoke
 * particles, an optional light and a looping sound; in headless mode only the registry join
 * happens. Each frame `_Process` eases intensity, dampness and snow load toward the targets that
 * `Create` seeds and `ApplyState` updates, then derives particle counts, wind gravity, shader
 * uniforms, light and audio from them. `FadeOutAndFree` leaves the registry at once and switches
 * `_Process` to a shrinking branch that frees the node when intensity and warmth scale fall under
 * 0.02. `SpawnSteamPuff` is a separate one-shot quench effect that frees itself after three
 * seconds.
 */
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;

namespace Zalteno.Core.World.Fx;

/// <summary>
/// A persistent campfire: flames, sparks, drifting smoke, a coal bed, an optional warmth light and
/// a looping crackle. Registers itself as a warmth source while alive.
///
/// Mechanically the flame is the warm disc radius (<see cref="ContactRadius"/>) plus a wider air
/// envelope (<see cref="WarmthReach"/>). Dampness and snow load are tracked alongside intensity.
/// </summary>
public sealed partial class FireSpotVisual : Node3D, FireWarmth.ISource
{
    /// <summary>
    /// Buoyancy factors handed to the wind reading's gravity helpers, one per particle kind, both
    /// when the particles are built and when they are retuned.
    /// </summary>
    private const float FlameBuoyancyY = 0.95f;
    private const float SparkBuoyancyY = 0.85f;
    private const float SmokeBuoyancyY = 0.62f;

    /// <summary>
    /// Current values that `_Process` eases toward their targets; `Create` sets current and target
    /// to the same clamped value so the first frame does not jump.
    /// </summary>
    public float Intensity { get; private set; } = 0.35f;
    public float VisualScale { get; private set; } = 1f;
    /// <summary>
    /// Changed only by the fade-out, which zeroes it at once and keeps lerping it to zero; the free
    /// test in `_Process` needs it below 0.02.
    /// </summary>
    public float LiveWarmthScale { get; private set; } = 0.4f;

    public float Dampness { get; private set; }
    public float SnowLoad { get; private set; }

    /// <summary>
    /// Example: VisualScale 1 gives 0.75 and 5.5; scale 2.4 gives 1.8 and 13.2 clamped to 10.5;
    /// scale 0.45 gives 0.34 raised to 0.55 and 2.48 raised to 4. While fading, VisualScale heads
    /// to zero, so both settle on their floors.
    /// </summary>
    public float ContactRadius => Mathf.Clamp(0.75f * VisualScale, 0.55f, 1.85f);
    public float WarmthReach => Mathf.Clamp(5.5f * VisualScale, 4f, 10.5f);

    /// <summary>
    /// Targets written by `Create` and `ApplyState`, always kept in 0..1.
    /// </summary>
    private float _targetIntensity = 0.35f;
    private float _targetDampness;
    private float _targetSnowLoad;
    private float _puffClock;
    /// <summary>
    /// Per-instance random phase of 0 to 999.9, set in `_Ready`, so neighbouring fires do not
    /// flicker or animate in lockstep.
    /// </summary>
    private float _timeOffset;

    private ShaderMaterial _coalMat;
    private ShaderMaterial _smokeMat;
    private ParticleProcessMaterial _flameProcess;
    private GpuParticles3D _flameParticles;
    private ParticleProcessMaterial _sparkProcess;
    private GpuParticles3D _sparkParticles;
    private ParticleProcessMaterial _smokeProcess;
    private GpuParticles3D _smokeParticles;
    private OmniLight3D _light;
    private AudioStreamPlayer3D _audio;
    private Gradient _smokeGradient;
    private bool _hasLight;
    private bool _coalBed = true;

    /// <summary>
    /// Clamps every input and returns an unparented node, so nothing is built until the caller adds
    /// it to the tree and `_Ready` runs. Example: scale 3 becomes 2.4 and the flame diameter is
    /// 0.65 × 2.4 = 1.56; scale 0.45 gives 0.29, which is raised to 0.35.
    /// </summary>
    public static FireSpotVisual Create(
        int fireId, Vector3 worldPos, MaterialKind material, float scale, float intensity,
        float dampness, float snowLoad, bool enableLight, bool coalBed = true)
    {
        float s = Mathf.Clamp(scale, 0.45f, 2.4f);
        float inten = Mathf.Clamp(intensity, 0f, 1f);
        float damp = Mathf.Clamp(dampness, 0f, 1f);
        float snow = Mathf.Clamp(snowLoad, 0f, 1f);
        return new FireSpotVisual
        {
            Name = $"FireSpot_{fireId}",
            VisualScale = s,
            Position = worldPos,
            Intensity = inten,
            _targetIntensity = inten,
            Dampness = damp,
            SnowLoad = snow,
            _targetDampness = damp,
            _targetSnowLoad = snow,
            _fireDiameter = Mathf.Clamp(0.65f * s, 0.35f, 2.2f),
            _hasLight = enableLight,
            _coalBed = coalBed,
        };
    }

    /// <summary>
    /// Position moves at once, but the three values only become targets that `_Process` eases
    /// toward. During fade-out the intensity target is ignored, while dampness and snow load still
    /// follow their targets at a faster rate.
    /// </summary>
    public void ApplyState(Vector3 worldPos, float intensity, float dampness, float snowLoad)
    {
        GlobalPosition = worldPos;
        _targetIntensity = Mathf.Clamp(intensity, 0f, 1f);
        _targetDampness = Mathf.Clamp(dampness, 0f, 1f);
        _targetSnowLoad = Mathf.Clamp(snowLoad, 0f, 1f);
    }

    /// <summary>
    /// Ignition envelope that rises from 0 toward 1 and is fed to every flame material; at rate 2.6
    /// it reaches about 0.93 after one second.
    /// </summary>
    private float _envelopeProgress;
    private bool _fadingOut;
    private float _fadeDuration = 0.45f;
    private float _flicker = 1f;
    private float _fireDiameter = 0.9f;
    /// <summary>
    /// Holds the core and rising-flame materials from `BuildAnchoredFlames` and
    /// `BuildRisingFlames`; it stays empty in headless mode, so the per-frame loop does nothing
    /// there.
    /// </summary>
    private readonly List<ShaderMaterial> _flameMaterials = [];

    /// <summary>
    /// Repeated calls return early. Warmth stops at once because the scale is zeroed and the spot
    /// leaves the registry, while the visuals keep shrinking in `_Process`. Headless nodes have no
    /// visuals and are freed right away.
    /// </summary>
    public void FadeOutAndFree(float duration = 0.45f)
    {
        if (_fadingOut)
            return;
        _fadingOut = true;
        _fadeDuration = Mathf.Clamp(duration, 0.05f, 0.5f);
        LiveWarmthScale = 0f;
        FireWarmth.Leave(this);
        if (LaunchOptions.Headless)
            QueueFree();
    }

    public override void _Ready()
    {
        // `Randi() % 10000` gives 0..9999, and scaling by 0.1 maps that to 0..999.9 seconds of
        // phase.
        _timeOffset = (GD.Randi() % 10000u) * 0.1f;
        // Joins before the headless return, so a headless fire still counts as a warmth source.
        FireWarmth.Join(this);
        if (LaunchOptions.Headless)
            return;

        // Wind is sampled only once here for the initial gravities; `_Process` retunes flames,
        // sparks and smoke from a fresh reading each frame.
        var wind0 = FireWind.CurrentAt(GlobalPosition);
        if (_coalBed)
            BuildCoalPatch();
        BuildAnchoredFlames();
        BuildRisingFlames(wind0);
        BuildSparks(wind0);
        BuildSmoke(wind0);
        if (_hasLight)
        {
            // Starts dark and gets its energy from the first `_Process`. Range example: scale 1
            // gives 11, and any scale at or below 0.73 gives the floor of 8.
            _light = new OmniLight3D
            {
                Name = "FireLight",
                Position = new Vector3(0f, 0.85f * VisualScale, 0f),
                LightColor = new Color(1.0f, 0.50f, 0.16f),
                LightEnergy = 0f,
                OmniRange = Mathf.Clamp(11f * VisualScale, 8f, 18f),
                OmniAttenuation = 1.25f,
                ShadowEnabled = false,
                LightSpecular = 0.25f,
            };
            AddChild(_light);
        }

        // Looping campfire audio.
        var fire = SampleBank.Loop("res://Assets/Audio/Ambience/campfire_loop.ogg");
        // Audio is built only if the loop loads. Pitch example: scale 1 gives 1.0 and scale 2.4
        // gives 0.83. The 6.5 dB volume lasts only until the first frame recomputes it.
        if (fire != null)
        {
            _audio = new AudioStreamPlayer3D
            {
                Name = "FireAudio",
                Stream = fire,
                VolumeDb = 6.5f,
                PitchScale = Mathf.Clamp(1.12f - VisualScale * 0.12f, 0.82f, 1.18f),
                MaxDistance = 28f,
                UnitSize = 4f,
                AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance,
                Bus = "Ambient",
                Autoplay = true,
            };
            AddChild(_audio);
            _audio.Play();
        }
    }

    /// <summary>
    /// Leaves the registry when the node is removed without a fade-out.
    /// </summary>
    public override void _ExitTree() => FireWarmth.Leave(this);

    public override void _Process(double delta)
    {
        float dt = (float)delta;

        // Smoothing factor that does not depend on frame rate; at 60 fps, dt ≈ 0.0167 gives k ≈
        // 0.095, so about 9.5% of the gap closes each frame.
        float k = 1f - Mathf.Exp(-6f * dt);
        _envelopeProgress = Mathf.Lerp(_envelopeProgress, 1f, 1f - Mathf.Exp(-2.6f * dt));

        // Fade branch. At rate 12, intensity drops from 1 below 0.02 in about ln(50)/12 ≈ 0.33 s.
        // The early return skips all per-frame tuning, so particles keep their last settings while
        // the node shrinks.
        if (_fadingOut)
        {
            float fadeK = 1f - Mathf.Exp(-12f * dt);
            Intensity = Mathf.Lerp(Intensity, 0f, fadeK);
            LiveWarmthScale = Mathf.Lerp(LiveWarmthScale, 0f, fadeK);
            VisualScale = Mathf.Lerp(VisualScale, 0f, fadeK);
            Dampness = Mathf.Lerp(Dampness, _targetDampness, 1f - Mathf.Exp(-14f * dt));
            SnowLoad = Mathf.Lerp(SnowLoad, _targetSnowLoad, 1f - Mathf.Exp(-14f * dt));
            // The children are built at VisualScale, so the node shrinks from 1 in step with it.
            Scale *= 1f - fadeK;
            if (_light != null)
            {
                _light.LightEnergy = Mathf.Lerp(_light.LightEnergy, 0f, 1f - Mathf.Exp(-8f * dt));
                // The target range follows the shrinking VisualScale but never drops under the
                // floor of 8, while the energy decays at its own rate of 8.
                _light.OmniRange = Mathf.Lerp(_light.OmniRange, Mathf.Clamp(11f * VisualScale, 8f, 18f), 1f - Mathf.Exp(-8f * dt));
            }
            if (Intensity < 0.02f && LiveWarmthScale < 0.02f)
                QueueFree();
            return;
        }

        // Each value eases at its own rate: intensity at 6, dampness at 4 and snow load at 3, so
        // wetting and snow cover respond more slowly than the flame.
        Intensity = Mathf.Lerp(Intensity, _targetIntensity, k);
        Dampness = Mathf.Lerp(Dampness, _targetDampness, 1f - Mathf.Exp(-4f * dt));
        SnowLoad = Mathf.Lerp(SnowLoad, _targetSnowLoad, 1f - Mathf.Exp(-3f * dt));

        var wind = FireWind.CurrentAt(GlobalPosition);
        // Particle and glow multiplier kept within 0.35..2.2 whatever VisualScale is.
        float fuelMult = Mathf.Clamp(VisualScale, 0.35f, 2.2f);
        float flameAlpha = FireSpotCampfireDecay.FlameAlpha(Intensity);
        float gustAmp = FireSpotCampfireDecay.GustAmplitude(Intensity);
        // Dampness and snow load together damp the flicker. Example: dampness 0.5 and snow 0.3
        // give 1 − 0.52 = 0.48; both at 1 give −0.3, raised to 0.12, so the flicker multiplier
        // ranges from about 0.52 to 1.
        float medium = Mathf.Clamp(1f - 0.65f * (Dampness + SnowLoad), 0.12f, 1f);
        float haloMix = FireSpotVisualMath.WarmthHaloBlend(Intensity);
        _flicker = FireSpotVisualMath.IntensityFlicker((float)Time.GetTicksMsec() * 0.001f, _timeOffset) * (0.45f + 0.55f * medium);

        // Visible falloff outside the warm disc — snow thermal pools read as faint grass melt rings.
        // Drive once per spot; per-tile writes in BakedSnow multiplied GPU-hostile repeat clears.
        float warmthReach = _fadingOut ? 0.01f : WarmthReach * (0.55f + 0.45f * Intensity);
        Vector3 warmthWorld = _fadingOut ? GlobalPosition + new Vector3(0f, -80f, 0f) : GlobalPosition;
        Zalteno.Core.World.Snow.SnowShaderDrive.PushFireWarmth(warmthWorld, warmthReach);

        // Every flame material is reconfigured each frame with the engine time in seconds, the
        // current state and the envelope, with flame alpha scaled to 96%.
        for (int i = 0; i < _flameMaterials.Count; i++)
        {
            ShaderMaterial fm = _flameMaterials[i];
            Shader fsh = fm.Shader;
            // The core is told apart by its shader's resource path. Only the core adds the
            // per-instance offset, scaled down to at most about 10 s, matching the offset it was
            // created with.
            bool isCore = fsh != null && fsh.ResourcePath != null && fsh.ResourcePath.EndsWith("fire_wildfire_flame_anchored.gdshader");
            FireWind.Configure(
                fm,
                isCore ? Time.GetTicksMsec() * 0.001f + _timeOffset * 0.01f : Time.GetTicksMsec() * 0.001f,
                Dampness,
                _fireDiameter,
                Intensity,
                _envelopeProgress,
                flameAlpha * 0.96f,
                gustAmp);
        }

        // Gravity is recomputed from the new wind reading each frame, so gusts and shifts steer
        // the flames and sparks while the fire burns.
        FireWind.TuneProcess(_flameProcess, wind.FlameGravity(FlameBuoyancyY), haloMix);
        FireWind.TuneProcess(_sparkProcess, wind.SparkGravity(SparkBuoyancyY), haloMix);

        if (_flameParticles != null)
        {
            float flameAmount01 = FireSpotCampfireDecay.FlameAmount01(Intensity);
            // Example: scale 1 and a full flame amount give 12 particles; the largest scale factor
            // of 2.2 gives 26.4, capped at 22.
            _flameParticles.Amount = Mathf.Clamp(Mathf.RoundToInt(fuelMult * 12f * flameAmount01), 0, 22);
            _flameParticles.SpeedScale = 0.7f + 1.1f * Intensity;
            // Emission stops once the node is almost gone, just before the free threshold.
            _flameParticles.Emitting = VisualScale > 0.04f;
        }

        if (_sparkParticles != null)
        {
            // Sparks fly only when drier than 0.55, hotter than 0.08 and not nearly shrunk. The
            // count runs from 6 at intensity 0 to 24 at intensity 1.
            _sparkParticles.Emitting = Dampness < 0.55f && Intensity > 0.08f && VisualScale > 0.05f;
            _sparkParticles.Amount = Mathf.Clamp(Mathf.RoundToInt(6f + 18f * Intensity), 3, 28);
            // Example: flameAlpha 1 and intensity 1 give springUp 1.55, a minimum of 1.7 × 1.55 ≈
            // 2.64 and a maximum of 4.6 × 1.55 ≈ 7.13.
            float springUp = Mathf.Lerp(1.28f, 1.55f, flameAlpha);
            _sparkProcess.InitialVelocityMin = (0.9f + 0.8f * flameAlpha) * springUp;
            _sparkProcess.InitialVelocityMax = (2.1f + 2.5f * Intensity) * springUp;
        }

        if (_smokeParticles != null)
        {
            // The gradient is retuned every frame in place, and the color ramp texture wraps this
            // same gradient object. The heavier reconfiguration runs only when steaminess changes,
            // or when the process direction and speed do not look like neutral wind. The −1 seed
            // in `_lastSmokeSteaminess` makes the first frame differ from any real value.
            float steaminess = FireSpotVisualMath.SmokeSteaminess(Dampness, SnowLoad);
            FireSpotVisualMath.TuneSmokeGradient(_smokeGradient, steaminess);
            if (!Mathf.IsEqualApprox(steaminess, _lastSmokeSteaminess) ||
                !FireWind.LooksLikeNeutralWind(_smokeProcess.Direction, _smokeProcess.InitialVelocityMax))
            {
                _lastSmokeSteaminess = steaminess;
                ConfigureSmokeParticles(wind, steaminess);
            }
            _smokeParticles.Emitting = VisualScale > 0.04f;
            // 5 plus up to 13 gives at most 18, capped at 14, so there are never fewer than 5
            // smoke particles while emitting.
            _smokeParticles.Amount = Mathf.Clamp(
                Mathf.RoundToInt(5f + 13f * FireSpotCampfireDecay.EmberAmount01(Intensity)), 5, 14);
        }

        if (_audio != null)
        {
            // Intensity is floored at 0.1 for the audible size (3 to 5.6). Pitch falls from 1.18
            // toward 0.90 as scale approaches 1.8; scale 1 gives about 1.02.
            _audio.UnitSize = Mathf.Lerp(3f, 5.6f, Mathf.Clamp(Intensity, 0.1f, 1f));
            _audio.PitchScale = Mathf.Lerp(1.18f, 0.90f, Mathf.Clamp(VisualScale / 1.8f, 0f, 1f));
            // Quiet base hearth loop: added volume through lit phase and eased out in decline,
            // so cooling ends with the wood rather than lingering crossfade silence.
            float litness = FireSpotCampfireDecay.CrossSectionIntensity(Intensity);
            float voice = FireSpotCampfireDecay.AudioVolume(Mathf.Clamp(VisualScale / 1.8f, 0.02f, 1f));
            const float hearthFloorDb = -28f;
            // Example: at full litness the final volume is −28 + voice + 2.4 dB; an unlit bed gets
            // +4.2 instead.
            _audio.VolumeDb = hearthFloorDb + voice + Mathf.Lerp(4.2f, 2.4f, litness);
        }

        if (_light != null)
        {
            // Halo on flame, then ashy bed cool. Low dampness deepens hearts.
            float glowK = Mathf.Clamp(VisualScale * fuelMult, 0.04f, 1.8f);
            _light.LightEnergy = FireSpotVisualMath.LightEnergy(glowK, Intensity, _flicker, Dampness);
            // Scale 1 gives a base of 10, cut to 8.2 when the halo blend is 0.
            _light.OmniRange = Mathf.Clamp(10f * VisualScale, 7f, 18f) * Mathf.Lerp(0.82f, 1f, haloMix);
            // The green channel moves between 0.44 and 0.50 with the flicker, shifting the tint
            // between red-orange and orange.
            _light.LightColor = new Color(1.0f, 0.44f + 0.06f * _flicker, 0.14f);
        }

        if (_coalMat != null)
        {
            // The coal bed gets the full per-instance offset, not the hundredth used for the flame
            // core.
            FireWind.ConfigureCoalBed(
                _coalMat, Time.GetTicksMsec() * 0.001f + _timeOffset, VisualScale, Intensity, Dampness);
        }
    }

    /// <summary>
    /// A square quad 1.05 × scale on a side, turned −90° about X so it lies flat facing up, and
    /// lifted 0.04 to sit just above the node's origin.
    /// </summary>
    private void BuildCoalPatch()
    {
        float s = VisualScale;
        _coalMat = FireWind.CreateCoalBedMaterial(_timeOffset, 1f, 1.3f, 0f);

        AddChild(new MeshInstance3D
        {
            Name = "CharGlow",
            Mesh = new QuadMesh { Size = new Vector2(1.05f * s, 1.05f * s) },
            MaterialOverride = _coalMat,
            Basis = Basis.FromEuler(new Vector3(-Mathf.Pi * 0.5f, 0f, 0f)),
            Position = new Vector3(0f, 0.04f, 0f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });
    }

    /// <summary>
    /// Built lazily on first use and then shared by every fire; each instance sizes it through its
    /// own node Scale instead of rebuilding it.
    /// </summary>
    private static ArrayMesh _sharedWildfireMesh;

    private static ArrayMesh GetSharedWildfireMesh()
    {
        if (_sharedWildfireMesh != null)
            return _sharedWildfireMesh;

        // Four large sheets at 45° steps and two smaller sheets at π/8 and 5π/8 fill the gaps
        // between them.
        var sheets = new[]
        {
            new FireWind.FlameSheetSpec(Vector3.Zero, 0f, 0.86f, 1.32f, -0.08f, 8, 0.13f, 0.24f, 1.00f, 0.98f),
            new FireWind.FlameSheetSpec(Vector3.Zero, Mathf.Pi / 4f, 0.86f, 1.32f, -0.08f, 8, 0.39f, 0.24f, 1.00f, 0.98f),
            new FireWind.FlameSheetSpec(Vector3.Zero, Mathf.Pi / 2f, 0.86f, 1.32f, -0.08f, 8, 0.64f, 0.24f, 1.00f, 0.98f),
            new FireWind.FlameSheetSpec(Vector3.Zero, 3f * Mathf.Pi / 4f, 0.86f, 1.32f, -0.08f, 8, 0.87f, 0.24f, 1.00f, 0.98f),
            new FireWind.FlameSheetSpec(Vector3.Zero, Mathf.Pi / 8f, 0.50f, 0.78f, -0.05f, 6, 0.27f, 0.76f, 0.58f, 1.12f),
            new FireWind.FlameSheetSpec(Vector3.Zero, 5f * Mathf.Pi / 8f, 0.50f, 0.78f, -0.05f, 6, 0.73f, 0.76f, 0.58f, 1.12f),
        };
        _sharedWildfireMesh = FireWind.BuildAnchoredFlameMesh(sheets);
        return _sharedWildfireMesh;
    }

    /// <summary>
    /// The core shares the static mesh and is sized through node Scale; the cull margin grows with
    /// scale so tall flames are not culled early.
    /// </summary>
    private void BuildAnchoredFlames()
    {
        float s = VisualScale;
        var mat = FireWind.CreateFlameMaterial(
            0.56f, 2.08f, 1.08f,
            1f, 0.82f, 0.20f, 0.24f,
            false, false, _timeOffset * 0.01f,
            0, _fireDiameter, 0f, true);
        _flameMaterials.Add(mat);

        AddChild(new MeshInstance3D
        {
            Name = "FlameCore",
            Mesh = GetSharedWildfireMesh(),
            MaterialOverride = mat,
            Scale = Vector3.One * s,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ExtraCullMargin = 1.2f * s,
        });
    }

    /// <summary>
    /// The rising-flame material is created with the live intensity and no time offset, matching
    /// the global-time branch in `_Process`.
    /// </summary>
    private void BuildRisingFlames(FireWind.Reading wind)
    {
        var mat = FireWind.CreateFlameMaterial(
            0.56f, 2.55f, 1.18f,
            1f, 0.55f, 0.22f, 0.08f,
            true, true, 0f,
            0, _fireDiameter, Intensity, false);
        _flameMaterials.Add(mat);

        // The emission box and particle scale follow VisualScale, while the quad keeps a fixed
        // size.
        _flameProcess = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(0.22f * VisualScale, 0.12f * VisualScale, 0.22f * VisualScale),
            Direction = Vector3.Up,
            Spread = 24f,
            Gravity = wind.FlameGravity(FlameBuoyancyY),
            InitialVelocityMin = 0.35f,
            InitialVelocityMax = 0.85f,
            DampingMin = 0.9f,
            DampingMax = 1.65f,
            TurbulenceEnabled = true,
            TurbulenceNoiseStrength = 0.38f,
            TurbulenceNoiseScale = 1.9f,
            AngleMin = -45f,
            AngleMax = 45f,
            AngularVelocityMin = -55f,
            AngularVelocityMax = 55f,
            AnimOffsetMin = 0f,
            AnimOffsetMax = 1f,
            ScaleMin = 0.58f * VisualScale,
            ScaleMax = 1.08f * VisualScale,
            ScaleCurve = ScaleCurve(0.48f, 1.02f, 0.20f),
        };

        // `LocalCoords` off keeps particles in world space, so they trail behind if the fire
        // moves. The amount of 12 is overwritten from the first frame.
        _flameParticles = new GpuParticles3D
        {
            Name = "Flames",
            Position = new Vector3(0f, 0.68f * VisualScale, 0f),
            Amount = 12,
            Lifetime = 0.42,
            LocalCoords = false,
            Emitting = true,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ProcessMaterial = _flameProcess,
            DrawPass1 = new QuadMesh { Size = new Vector2(0.30f, 0.36f), SubdivideDepth = 2, Material = mat },
            VisibilityAabb = new Aabb(new Vector3(-5f, -0.5f, -5f), new Vector3(10f, 5.5f, 10f)),
        };
        AddChild(_flameParticles);
    }

    private void BuildSparks(FireWind.Reading wind)
    {
        var mat = FireWind.CreateSparkMaterial(3.4f, 18.0f, 0, 0f);
        // The emission height of 0.14 stays unscaled while the footprint scales. Turbulence
        // strength is taken from the wind only at build time.
        _sparkProcess = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(0.35f * VisualScale, 0.14f, 0.35f * VisualScale),
            Direction = Vector3.Up,
            Spread = 32f,
            Gravity = wind.SparkGravity(SparkBuoyancyY),
            InitialVelocityMin = 0.9f,
            InitialVelocityMax = 2.6f,
            DampingMin = 0.35f,
            DampingMax = 0.85f,
            TurbulenceEnabled = true,
            TurbulenceNoiseStrength = 0.62f * wind.SparkTurbulence,
            TurbulenceNoiseScale = 2.1f,
            AnimOffsetMin = 0f,
            AnimOffsetMax = 1f,
            ScaleMin = 0.5f,
            ScaleMax = 1.15f,
            ScaleCurve = ScaleCurve(0.95f, 1f, 0.12f),
        };

        // Tiny 0.025 quads with a 2.1 s lifetime; the wide 24 × 9 × 24 visibility box covers
        // sparks that drift far from the fire.
        _sparkParticles = new GpuParticles3D
        {
            Name = "Sparks",
            Position = new Vector3(0f, 0.35f * VisualScale, 0f),
            Amount = 18,
            Lifetime = 2.1,
            LocalCoords = false,
            Emitting = true,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ProcessMaterial = _sparkProcess,
            DrawPass1 = new QuadMesh { Size = new Vector2(0.025f, 0.025f), Material = mat },
            VisibilityAabb = new Aabb(new Vector3(-12f, -0.5f, -12f), new Vector3(24f, 9f, 24f)),
        };
        AddChild(_sparkParticles);
    }

    private float _lastSmokeSteaminess = -1f;

    private static readonly Color DrySmoke0 = new(0.08f, 0.075f, 0.085f, 0f);
    private static readonly Color DrySmoke1 = new(0.11f, 0.11f, 0.125f, 0.16f);
    private static readonly Color DrySmoke2 = new(0.14f, 0.15f, 0.17f, 0.24f);
    private static readonly Color SteamSmoke1 = new(0.68f, 0.72f, 0.76f, 0.28f);
    private static readonly Color SteamSmoke2 = new(0.76f, 0.80f, 0.84f, 0.32f);

    private void BuildSmoke(FireWind.Reading wind)
    {
        // Alpha is 0 at both ends, so each puff fades in and out. `_Process` later retunes this
        // same gradient object for steam.
        _smokeGradient = new Gradient
        {
            Offsets = [0f, 0.22f, 0.58f, 1f],
            Colors = [DrySmoke0, DrySmoke1, DrySmoke2, new Color(0.14f, 0.15f, 0.17f, 0f)],
        };

        _smokeProcess = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(0.28f * VisualScale, 0.22f * VisualScale, 0.28f * VisualScale),
            Direction = Vector3.Up,
            Spread = 18f,
            Gravity = wind.SmokeGravity(SmokeBuoyancyY),
            InitialVelocityMin = 0.5f,
            InitialVelocityMax = 1.15f,
            DampingMin = 0.22f,
            DampingMax = 0.46f,
            TurbulenceEnabled = true,
            TurbulenceNoiseStrength = 0.44f,
            TurbulenceNoiseScale = 1.3f,
            AngleMin = 0f,
            AngleMax = 360f,
            AngularVelocityMin = -22f,
            AngularVelocityMax = 22f,
            AnimOffsetMin = 0f,
            AnimOffsetMax = 1f,
            ScaleMin = 0.85f * VisualScale,
            ScaleMax = 1.55f * VisualScale,
            ScaleCurve = ScaleCurve(0.26f, 0.95f, 2.35f),
            ColorRamp = new GradientTexture1D { Gradient = _smokeGradient, Width = 32 },
        };

        // The initial look; `ConfigureSmokeParticles` rewrites this material with named arguments
        // on the first frame it runs.
        _smokeMat = FireWind.CreateFireSmokeMaterial(
            1.05f,
            0.74f,
            0.38f,
            0.52f,
            2.20f,
            0.30f,
            new Color(1f, 0.38f, 0.06f, 1f),
            0.46f,
            -1,
            0.78f);

        // The longest-lived layer at 4.4 s, with the largest visibility box, 32 × 13 × 32, so
        // smoke far above the fire is not culled.
        _smokeParticles = new GpuParticles3D
        {
            Name = "Smoke",
            Position = new Vector3(0f, 0.30f * VisualScale, 0f),
            Amount = 18,
            Lifetime = 4.4,
            LocalCoords = false,
            Emitting = true,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ProcessMaterial = _smokeProcess,
            DrawPass1 = new QuadMesh { Size = new Vector2(0.95f, 0.95f), Material = _smokeMat },
            VisibilityAabb = new Aabb(new Vector3(-16f, -0.5f, -16f), new Vector3(32f, 13f, 32f)),
        };
        AddChild(_smokeParticles);
    }

    private void ConfigureSmokeParticles(FireWind.Reading wind, float steaminess)
    {
        // Drift never falls below 0.55 and reaches 0.8 at steaminess 1. Example: wind speed 5 and
        // steaminess 0 give velocity minimum 0.12 + 0.11 = 0.23 and maximum 1.15 + 0.165 ≈ 1.32.
        float drift = Mathf.Max(0.55f, steaminess * 0.72f + 0.08f);
        _smokeProcess.Gravity = wind.SmokeGravity(SmokeBuoyancyY);

        // Uniform wind plays in shader Voronoi motion — skip TS_GUST so loops stay seamless.
        _smokeProcess.Direction = Vector3.Up;
        // In neutral wind the spread widens from 18° to 32° as steaminess rises; otherwise the
        // wind helper picks it.
        _smokeProcess.Spread = FireWind.LooksLikeNeutralWind(wind.Direction, gustSpeed: 0f)
            ? 18f + Mathf.Lerp(0f, 14f, steaminess)
            : FireWind.SmokeSpreadDegrees(wind, steaminess);
        // Steam damps harder than dry smoke: the minimum rises up to 0.40 and the maximum up to
        // 0.72.
        _smokeProcess.DampingMin = 0.22f + Mathf.Lerp(0f, 0.18f, steaminess);
        _smokeProcess.DampingMax = 0.46f + Mathf.Lerp(0f, 0.26f, steaminess);
        _smokeProcess.InitialVelocityMin = 0.12f + Mathf.Lerp(0f, 0.38f, steaminess) + wind.Speed * 0.04f * drift;
        _smokeProcess.InitialVelocityMax = 1.15f + Mathf.Lerp(0f, 0.85f, steaminess) + wind.Speed * 0.06f * drift;

        FireWind.ConfigureFireSmokeMaterial(
            _smokeMat,
            speed: 1.05f,
            throughNoise: 0.40f,
            translucency: Mathf.Lerp(0.52f, 0.22f, steaminess),
            waviness: Mathf.Lerp(2.20f, 2.50f, steaminess),
            height: Mathf.Lerp(0.30f, 0.38f, steaminess),
            steaminess: steaminess,
            tint: new Color(1f, 0.38f, 0.06f, 1f),
            emberGlow: 0.48f);
    }

    /// <summary>
    /// Thin wrapper over the shared curve factory used by all three particle kinds.
    /// </summary>
    private static CurveTexture ScaleCurve(float start, float mid, float end)
        => FireWind.SharedScaleCurve(start, mid, end);

    public static void SpawnSteamPuff(Node hostParent, Vector3 worldPos, float strength = 0.8f)
    {
        // Static and independent of any fire. It does nothing headless or without a parent in the
        // tree, because the puff's global position can only be set once it is parented in the
        // tree.
        if (LaunchOptions.Headless || hostParent == null || !hostParent.IsInsideTree())
            return;

        // Strength sets size, count and loudness. Example: 0.8 gives 11 particles, 1.3 gives 18,
        // and 0.15 gives 2, raised to the floor of 6.
        float s = Mathf.Clamp(strength, 0.15f, 1.3f);
        var smoke = new Node3D { Name = "QuenchSteam" };
        // Parented before `GlobalPosition` is set, since the global transform needs the node
        // inside the tree.
        hostParent.AddChild(smoke);
        smoke.GlobalPosition = worldPos;

        var puffMat = FireWind.CreateFireSmokeMaterial(
            0.92f * s,
            0.72f,
            0.42f,
            0.68f,
            2.4f,
            0f,
            Colors.White,
            0f,
            2,
            0.72f);

        var steamGradient = new Gradient
        {
            Offsets = [0f, 0.18f, 0.65f, 1f],
            Colors =
            [
                new Color(0.86f, 0.90f, 0.94f, 0f),
                new Color(0.82f, 0.86f, 0.90f, 0.42f * Mathf.Min(s, 1f)),
                new Color(0.78f, 0.82f, 0.86f, 0.20f * Mathf.Min(s, 1f)),
                new Color(0.75f, 0.80f, 0.85f, 0f),
            ],
        };

        // Puffs start at 0.4 of their size and swell to 2.25 by the end of their life.
        var steamScaleCurve = new Curve();
        steamScaleCurve.AddPoint(new Vector2(0f, 0.4f));
        steamScaleCurve.AddPoint(new Vector2(0.35f, 1.1f));
        steamScaleCurve.AddPoint(new Vector2(1f, 2.25f));

        var env = FireWind.CurrentAt(worldPos);
        // A one-shot CPU emitter whose 0.76 explosiveness releases most of the burst together.
        var plume = new CpuParticles3D
        {
            Name = "SteamPlume",
            Mesh = new QuadMesh { Size = new Vector2(0.85f * s, 0.85f * s) },
            MaterialOverride = puffMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            LocalCoords = false,
            OneShot = true,
            Explosiveness = 0.76f,
            Amount = Mathf.Clamp(Mathf.RoundToInt(14f * s), 6, 20),
            Lifetime = 2.4f,
            Randomness = 0.35f,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.32f * s,
            Direction = Vector3.Up,
            Spread = 42f,
            InitialVelocityMin = 0.75f,
            InitialVelocityMax = 1.95f * s,
            Gravity = env.SmokeGravity(0.55f),
            DampingMin = 0.55f,
            DampingMax = 1.10f,
            AngleMin = 0,
            AngleMax = 360,
            AngularVelocityMin = -35,
            AngularVelocityMax = 35,
            AnimOffsetMin = 0,
            AnimOffsetMax = 1,
            ScaleAmountMin = 0.75f,
            ScaleAmountMax = 1.35f,
            ScaleAmountCurve = steamScaleCurve,
            ColorRamp = steamGradient,
            Emitting = true,
        };
        smoke.AddChild(plume);

        // The campfire loop pitched up 2.55 times serves as the hiss. Volume example: strength 0.8
        // gives −6 − 1.94 ≈ −7.9 dB, and 0.2 or less gives about −20 dB.
        var hiss = SampleBank.Loop("res://Assets/Audio/Ambience/campfire_loop.ogg");
        if (hiss != null)
        {
            var player = new AudioStreamPlayer3D
            {
                Name = "SteamHiss",
                Stream = hiss,
                PitchScale = 2.55f,
                VolumeDb = -6f + Mathf.LinearToDb(Mathf.Clamp(s, 0.2f, 1f)),
                MaxDistance = 24f,
                UnitSize = 3.5f,
                AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance,
                Bus = "SFX",
            };
            smoke.AddChild(player);
            player.Play();
            // The tween belongs to the puff node: it eases the hiss down to −42 dB over 1.35 s,
            // then stops the player.
            var tw = smoke.CreateTween();
            tw.TweenProperty(player, "volume_db", -42f, 1.35f)
                .SetTrans(Tween.TransitionType.Quad)
                .SetEase(Tween.EaseType.In);
            tw.TweenCallback(Callable.From(player.Stop));
        }

        // Frees the whole puff after 3 s, longer than the 2.4 s particle lifetime, so the burst
        // has time to fade first.
        var life = smoke.CreateTween();
        life.TweenInterval(3f);
        life.TweenCallback(Callable.From(smoke.QueueFree));
    }
}
