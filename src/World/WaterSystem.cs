using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.World.Water;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.World;

/// <summary>
/// Endless FFT-ocean water system. A concentric GPU-clipmap mesh of
/// `Water.gdshader` follows the camera in snapped steps, so the surface
/// repeats forever as the camera moves. The surface is an FFT ocean — a
/// multi-cascade spectrum synthesized on the GPU (`OceanCompute`) every frame
/// and sampled in the vertex shader. `OceanSampler` evaluates the same spectrum
/// on the CPU for buoyancy/gameplay. Wind, ripples and boat wakes are pushed as
/// shader uniforms; `WaterShoreMask` damps the waves near shores.
/// </summary>
public partial class WaterSystem : WaterVolume
{
    [Export] public float WaterLevel = 0f;
    /// <summary>Interface override: `WaterVolume.SurfaceY`.</summary>
    public override float SurfaceY { get => WaterLevel; protected set => WaterLevel = value; }
    /// <summary>Interface override: local depth = wave height minus the point's
    /// height (negative = the point lies above the surface).</summary>
    public override float DepthAt(Vector3 globalPoint) => GetWaveHeight(globalPoint) - globalPoint.Y;

    // --- Water Mesh Settings ---
    /// <summary>Vertices per patch side.</summary>
    [Export] public int RingResolution = 96;
    /// <summary>Number of clipmap levels; each level doubles the cell size.</summary>
    [Export] public int LodLevels = 13;
    [Export] public float BaseCellSize = 1.0f;

    // --- Boat wake slots ---
    private readonly Vector4[] _wakePoints = new Vector4[16]; // xy=position, z=time, w=width
    private readonly Vector4[] _wakeDirs = new Vector4[16];   // xy=direction, z=speed, w=intensity
    private int _nextWake = 0;
    public const int WakeSlots = 16;

    // --- Runtime refs ---
    private MeshInstance3D _meshInstance;
    private ShaderMaterial _material;
    private WaterShoreMask _shore;

    // --- Ocean state ---
    [Export] public float Choppiness = 0.9f;   // horizontal displacement strength
    [Export] public float FoamRecovery = 0.35f; // foam erosion per second (compute)
    private readonly OceanSampler _sampler = new();
    private OceanCompute _gpu;
    private readonly Texture2DArrayRD _displacementTex = new();
    private readonly Texture2DArrayRD _derivativesTex = new();
    private bool _texturesBound;
    private System.Func<Vector2, float> _gateAt;
    private double _clock;   // FFT phase clock (wrapped at dispatch to keep f32 phases exact)
    private float _time;     // shader time (not wrapped — it drives ripples/wakes)
    private float _builtWind = -1f, _builtAngle;
    private double _lastSpectrumBuild = -10;
    private Task<float[]> _spectrumJob; // off-thread rebuild (keep it off the frame)

    // Response damping: wind changes reach the spectrum over seconds, not instants.
    private const float SpectrumWindTolerance = 0.005f; // scales with live wind magnitude
    private const float SpectrumAngleTolerance = 0.010f; // radians
    private const double SpectrumMinInterval = 0.25;    // seconds between rebuild starts
    private const float WindResponseSeconds = 15f;       // base-wind exponential time constant
    private float _smoothedWind = 5.5f;
    private float _smoothedWindAngle;
    private bool _firstSpectrumUpdate = true;

    private float[] _pendingGpuSpectrum; // uploaded by the next GPU dispatch
    private float _jobWind, _jobAngle;   // smoothed state captured with _spectrumJob

    // --- Interactivity ---
    private const int RippleSlots = 8;
    private readonly Vector4[] _ripples = new Vector4[8]; // xy=pos, z=start, w=strength
    private int _nextRipple = 0;
    private static readonly StringName[] RippleParams =
    {
        "ripple_0", "ripple_1", "ripple_2", "ripple_3",
        "ripple_4", "ripple_5", "ripple_6", "ripple_7"
    };
    private static readonly StringName ParamTime = "time";
    private static readonly StringName ParamDisplacement = "ocean_displacement";
    private static readonly StringName ParamDerivatives = "ocean_derivatives";
    private static readonly StringName ParamCascadeLengths = "cascade_lengths";
    private static readonly StringName ParamOceanReady = "ocean_ready";
    private static readonly StringName ParamFoamThreshold = "foam_threshold";

    /// <summary>Foam threshold: fixed visual piecewise-linear arc over wind speed.
    /// Lowest 0.42 at 14 m/s, then it rises again toward stronger winds. It is a
    /// shader uniform — changing it does not rebuild the spectrum.</summary>
    private static readonly Vector2[] FoamCurve =
    {
        new(0f, 0.80f), new(5f, 0.770f), new(8f, 0.610f), new(10f, 0.520f),
        new(14f, 0.420f), new(20f, 0.550f), new(28f, 0.780f)
    };
    private static float FoamThreshold(float wind)
    {
        // Winds below the first point or above the last hold the end values.
        if (wind <= FoamCurve[0].X) return FoamCurve[0].Y;
        for (int i = 1; i < FoamCurve.Length; i++)
        {
            if (wind <= FoamCurve[i].X)
            {
                var a = FoamCurve[i - 1]; var b = FoamCurve[i];
                // Example: at 12 m/s, between (10, 0.52) and (14, 0.42), t = 0.5 gives 0.47.
                return Mathf.Lerp(a.Y, b.Y, (wind - a.X) / (b.X - a.X)); // piecewise-linear arc
            }
        }
        return FoamCurve[^1].Y;
    }
    private static readonly StringName ParamShoreMap = "shore_map";
    private static readonly StringName ParamShoreCenter = "shore_center";
    private static readonly StringName ParamShoreCoverage = "shore_coverage";
    private static readonly StringName ParamShoreValid = "shore_valid";
    private static readonly StringName ParamWaveFadeDepth = "wave_fade_depth";
    private static readonly StringName ParamSunDirection = "sun_direction";
    private static readonly StringName ParamSunColor = "sun_color";
    private static readonly StringName ParamHorizonColor = "horizon_color";
    private static readonly StringName ParamWindSpeedMs = "wind_speed_ms";
    private static readonly StringName ParamWindDirection = "wind_direction";
    private static readonly StringName ParamWindGust = "wind_gust";
    private static readonly StringName ParamMeshBaseCell = "mesh_base_cell";
    private static readonly StringName ParamMeshCellSlope = "mesh_cell_slope";
    private static readonly StringName ParamWakePoints = "wake_points";
    private static readonly StringName ParamWakeDirs = "wake_dirs";
    private static readonly StringName ParamWakeCount = "wake_count";
    private static readonly Vector3 DefaultSunDirection = new Vector3(0.5f, 0.75f, 0.4f).Normalized();
    private static readonly Vector3 DefaultSunColor = new Vector3(1f, 0.95f, 0.85f);
    private static readonly Vector3 DefaultHorizonColor = new Vector3(0.65f, 0.75f, 0.86f);

    public static WaterSystem Instance { get; private set; }

    public override void _Ready()
    {
        Instance = this;

        _shore = new WaterShoreMask(WaterLevel) { Name = "ShoreMask" };
        AddChild(_shore);

        var shader = ResourceLoader.Load<Shader>("res://Assets/Shaders/Water.gdshader", null, ResourceLoader.CacheMode.Reuse);
        _material = new ShaderMaterial { Shader = shader };

        // Concentric GPU clipmap: LodLevels squares of doubling cell size minus the
        // part already covered by the finer level. Flat in model space; the
        // shader displaces it.
        _meshInstance = new MeshInstance3D
        {
            Name = "WaterMesh",
            PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off,
            Mesh = BuildClipmapMesh(),
            MaterialOverride = _material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            GIMode = GeometryInstance3D.GIModeEnum.Disabled,
            // Displacement must never cull the surface.
            CustomAabb = new Aabb(new Vector3(-ClipmapExtent, -50f, -ClipmapExtent),
                                  new Vector3(ClipmapExtent * 2f, 100f, ClipmapExtent * 2f)),
        };
        AddChild(_meshInstance);

        var underwater = new UnderwaterEffect { Name = "UnderwaterEffect" };
        AddChild(underwater);

        _material.SetShaderParameter(ParamShoreCoverage, 3072.0f);
        _material.SetShaderParameter(ParamWaveFadeDepth, 5f);
        _material.SetShaderParameter(ParamShoreMap, _shore.Texture);
        _material.SetShaderParameter("mesh_base_cell", BaseCellSize);
        // Cell-size slope passed to the shader: with 96 vertices per side it is 2/96.
        _material.SetShaderParameter("mesh_cell_slope", 2f / RingResolution);
        Vector3 cascadeLengths = new(
            OceanSpectrum.Lengths[0], OceanSpectrum.Lengths[1], OceanSpectrum.Lengths[2]);
        _material.SetShaderParameter(ParamCascadeLengths, cascadeLengths);
        _material.SetShaderParameter(ParamOceanReady, 0f);

        // Outside the shore mask, or without one, waves are not damped (factor 1).
        _gateAt = p => _shore?.AttenuationAt(p) ?? 1f;

        // Build the spectrum synchronously ONCE. Every later rebuild runs on a
        // Task and is adopted in UpdateSpectrum once it has completed.
        float windSpeed0 = WeatherManager.Instance?.WindEffectiveSpeed ?? 5.5f;
        float windAngle0 = WeatherManager.Instance != null
            ? Mathf.DegToRad(WeatherManager.Instance.WindAngleDegrees) : 0f;
        _smoothedWind = windSpeed0;
        _smoothedWindAngle = windAngle0;
        // The filter is seeded here, so UpdateSpectrum must not seed it again on its first tick.
        _firstSpectrumUpdate = false;
        float[] h0Initial = OceanSpectrum.Build(windSpeed0, windAngle0);
        AdoptSpectrum(h0Initial, windSpeed0, windAngle0);
        _sampler.Choppiness = Choppiness;

        // Built before the first frame so buoyancy queries made during startup already see waves.
        _sampler.BuildNow(_clock); // CPU samples valid before the first frame
        if (OceanCompute.Supported)
        {
            _gpu = new OceanCompute();
            // The GPU receives the initial spectrum before Initialize so its first dispatch has
            // data.
            _gpu.SetSpectrum(_pendingGpuSpectrum);
            _gpu.Initialize();
        }
        GD.Print($"[WaterSystem] Endless ocean ready | {LodLevels} LOD levels, {ClipmapExtent:F0}m radius, " +
                 $"FFT 3x256² " +
                 $"(GPU {(_gpu != null ? "on" : "off")}), wind {windSpeed0:0.0} m/s.");
    }

    /// <summary>
    /// Stores the spectrum both on the CPU sampler and for the GPU, and records the wind it was
    /// built from so the rebuild tolerances compare against it.
    /// </summary>
    private void AdoptSpectrum(float[] h0, float wind, float angle)
    {
        _builtWind = wind;
        _builtAngle = angle;
        // The rebuild interval counts from adoption, not from the start of the task.
        _lastSpectrumBuild = _clock;
        _sampler.SetSpectrum(h0);
        _pendingGpuSpectrum = h0;
        _gpu?.SetSpectrum(h0);
    }

    /// <summary>
    /// Radius of the outermost level. Example with defaults: 96 * 0.5 * 1 * 2^12 = 196,608 m.
    /// </summary>
    private float ClipmapExtent => RingResolution * 0.5f * BaseCellSize * (1 << (LodLevels - 1));
    private float SnapStep => BaseCellSize * 2f; // mesh snap step: two finest cells

    public override void _Process(double delta)
    {
        // Clamping the frame step to 0.1 s keeps a long hitch from jumping the smoothing filter,
        // foam erosion and ripple timers by a huge step.
        float dt = Mathf.Min((float)delta, 0.1f);
        _time += dt;
        _clock += dt;

        Camera3D cam = GetViewport()?.GetCamera3D();
        Vector3 camPos = cam != null ? cam.GlobalPosition : GlobalPosition;

        _shore.Update(camPos);

        float step = SnapStep;
        // Snapping to two finest cells keeps vertices on a fixed world grid, so waves don't swim
        // as the camera moves; Y stays at the water level because the shader supplies the
        // displacement.
        _meshInstance.GlobalPosition = new Vector3(
            Mathf.Round(camPos.X / step) * step, WaterLevel, Mathf.Round(camPos.Z / step) * step);

        UpdateSpectrum(dt);

        _sampler.Choppiness = Choppiness;
        _sampler.Update(_clock);

        if (_gpu != null)
        {
            // Dispatch every frame.
            _gpu.Dispatch((float)(_clock % 400.0),
                          dt, Choppiness, FoamRecovery);
            // Bind the textures once the GPU reports a composed surface; keep
            // `_gpu` alive until exit.
            if (!_texturesBound && _gpu.Ready)
            {
                _displacementTex.TextureRdRid = _gpu.DisplacementRid;
                _derivativesTex.TextureRdRid = _gpu.DerivativesRid;
                _material.SetShaderParameter(ParamDisplacement, _displacementTex);
                _material.SetShaderParameter(ParamDerivatives, _derivativesTex);
                _material.SetShaderParameter(ParamOceanReady, 1f);
                _texturesBound = true;
            }
        }

        PushUniforms();
    }

    // --- Spectrum rebuild: one off-thread build at a time ---------------------

    private void UpdateSpectrum(float delta)
    {
        float windSpeed = WeatherManager.Instance?.WindEffectiveSpeed ?? 5.5f;
        float windAngleRad = WeatherManager.Instance != null
            ? Mathf.DegToRad(WeatherManager.Instance.WindAngleDegrees) : 0f;

        // Seed the filter with the first reading on its first tick; afterwards
        // the exponential filter keeps `_smoothedWindAngle` continuous.
        if (_firstSpectrumUpdate)
        {
            _smoothedWind = windSpeed;
            _smoothedWindAngle = windAngleRad;
            _firstSpectrumUpdate = false;
        }
        else
        {
            // Wind therefore affects the swell over seconds, not one frame.
            float alpha = 1.0f - Mathf.Exp(-delta / WindResponseSeconds);
            _smoothedWind = Mathf.Lerp(_smoothedWind, windSpeed, alpha);
            // LerpAngle takes the short way around, so a heading crossing ±π does not swing
            // through the long arc.
            _smoothedWindAngle = Mathf.LerpAngle(_smoothedWindAngle, windAngleRad, alpha);
        }

        if (_spectrumJob != null)
        {
            // Only one build runs at a time; while it is pending no new rebuild starts, and the
            // smoothed wind keeps advancing so the next build picks up the latest value.
            if (!_spectrumJob.IsCompleted) return;
            if (_spectrumJob.IsCompletedSuccessfully)
                AdoptSpectrum(_spectrumJob.Result, _jobWind, _jobAngle);
            else
                GD.PrintErr("[WaterSystem] spectrum build failed: " + _spectrumJob.Exception?.GetBaseException().Message);
            // A failed build is dropped and the previous spectrum stays in use; the next frame may
            // start a new build if the wind still differs.
            _spectrumJob = null;
        }

        // Build tolerances and the resulting uniforms all share the SAME smoothed signal.
        bool windChanged = Mathf.Abs(_smoothedWind - _builtWind) > _builtWind * SpectrumWindTolerance + SpectrumAngleTolerance;
        bool angleChanged = Mathf.Abs(Mathf.AngleDifference(_builtAngle, _smoothedWindAngle)) > SpectrumAngleTolerance;
        bool responseDue = _clock - _lastSpectrumBuild >= SpectrumMinInterval;

        if ((windChanged || angleChanged) && responseDue)
        {
            // Capture the smoothed values into locals and fields before starting the task; the
            // lambda must not read fields that keep changing on the main thread, and adoption must
            // record the values the build actually used.
            float wind = _jobWind = _smoothedWind;
            float angle = _jobAngle = _smoothedWindAngle;
            _spectrumJob = Task.Run(() => OceanSpectrum.Build(wind, angle));
        }
    }

    private void PushUniforms()
    {
        _material.SetShaderParameter(ParamTime, _time);
        _material.SetShaderParameter(ParamShoreCenter, _shore.Center);
        _material.SetShaderParameter(ParamShoreValid, _shore.HasBake ? 1f : 0f);

        Vector3 sunDirection = DefaultSunDirection;
        Vector3 sunColor = DefaultSunColor;
        Vector3 horizonColor = DefaultHorizonColor;
        if (CelestialController.Instance != null)
        {
            if (CelestialController.Instance.SunLight != null)
            {
                Transform3D sunTransform = CelestialController.Instance.SunLight.GlobalTransform;
                // A light shines along its local -Z, so the direction toward the sun is the
                // negated basis Z.
                sunDirection = sunTransform.Basis.Z.Normalized() * -1f;
                Color sunTint = CelestialController.Instance.SunLight.LightColor * CelestialController.Instance.SunLight.LightEnergy;
                sunColor = new Vector3(sunTint.R, sunTint.G, sunTint.B);
            }

            if (CelestialController.Instance.EnvironmentRef?.Environment != null)
            {
                Color horizon = CelestialController.Instance.EnvironmentRef.Environment.FogLightColor;
                horizonColor = new Vector3(horizon.R, horizon.G, horizon.B);
            }
        }
        _material.SetShaderParameter(ParamSunDirection, sunDirection);
        _material.SetShaderParameter(ParamSunColor, sunColor);
        _material.SetShaderParameter(ParamHorizonColor, horizonColor);

        // Smoothed wind drives foam and wind-direction shading.
        _material.SetShaderParameter(ParamWindSpeedMs, _smoothedWind);
        // The foam threshold follows the same smoothed wind as the spectrum, so foam and wave
        // height change together.
        _material.SetShaderParameter(ParamFoamThreshold, FoamThreshold(_smoothedWind));
        _material.SetShaderParameter(ParamWindDirection,
            new Vector2(Mathf.Cos(_smoothedWindAngle), Mathf.Sin(_smoothedWindAngle)));
        _material.SetShaderParameter(ParamWindGust,
            WeatherManager.Instance?.LiveGust ?? 0f);

        for (int i = 0; i < 8; i++)
            _material.SetShaderParameter(RippleParams[i], _ripples[i]);

        _material.SetShaderParameter(ParamWakePoints, _wakePoints);
        _material.SetShaderParameter(ParamWakeDirs, _wakeDirs);
        // All slots are always sent; unused slots stay zeroed.
        _material.SetShaderParameter(ParamWakeCount, WakeSlots);

    }

    /// <summary>CPU read-back: surface height, normal and horizontal water
    /// velocity at a world position.</summary>
    public new void SampleWater(Vector3 worldPos, out float height, out Vector3 normal, out Vector3 velocity)
    {
        var p = new Vector2(worldPos.X, worldPos.Z);
        // The final flag asks for the normal and velocity as well; GetWaveHeight passes false and
        // skips them.
        _sampler.Evaluate(p, _clock, _gateAt, out float offset, out normal, out velocity, true);
        height = WaterLevel + offset;
    }

    /// <summary>Surface height at a world position (height only).</summary>
    public float GetWaveHeight(Vector3 worldPos)
    {
        var p = new Vector2(worldPos.X, worldPos.Z);
        _sampler.Evaluate(p, _clock, _gateAt, out float offset, out _, out _, false);
        return WaterLevel + offset;
    }

    public float GetWaterDepth(Vector3 worldPos)
    {
        // Without a shore mask there is no bake to query; fall back to the flat level.
        if (_shore == null) return WaterLevel - worldPos.Y;
        return _shore.DepthAt(new Vector2(worldPos.X, worldPos.Z));
    }

    public bool HasWaterAt(Vector3 worldPos)
    {
        // Points at or above the baked ground surface count as dry, so ripples and wakes are never
        // placed on land.
        return GetWaterDepth(worldPos) > 0f;
    }

    /// <summary>True while the shore mask is available AND has actual baked
    /// coverage.</summary>
    public bool ShoreReady => _shore != null && _shore.HasBake;

    /// <summary>Register a ripple at world location.</summary>
    public void RegisterRipple(Vector3 worldPos, float strength)
    {
        if (strength <= 0f || !HasWaterAt(worldPos)) return;
        // Strength is capped at 2 so a single impact cannot dominate the shader.
        _ripples[_nextRipple] = new Vector4(worldPos.X, worldPos.Z, _time, Mathf.Clamp(strength, 0f, 2f));
        // A ring buffer: the ninth ripple overwrites the oldest.
        _nextRipple = (_nextRipple + 1) % 8;
    }

    /// <summary>Per-caller cooldown prevents a caller from generating a fresh
    /// ripple every physics step.</summary>
    public bool RegisterRippleWithCooldown(Vector3 worldPos, float strength,
                                           ref float cooldownTimer, float cooldownSec = 0.2f)
    {
        // The caller owns the timer and must count it down; a pending cooldown makes this call do
        // nothing.
        if (cooldownTimer > 0f) return false;
        if (strength <= 0f || !HasWaterAt(worldPos)) return false;
        RegisterRipple(worldPos, strength);
        // The timer is set only when a ripple was actually written.
        cooldownTimer = cooldownSec;
        return true;
    }

    /// <summary>Register a boat wake at world position with velocity direction.</summary>
    public void RegisterWake(Vector3 worldPos, Vector3 velocity, float width = 2.0f, float intensity = 1.0f)
    {
        if (!HasWaterAt(worldPos)) return;

        // Direction + speed come from the horizontal components only (a vertical
        // velocity doesn't change the wake's 2D footprint).
        var horiz = new Vector2(velocity.X, velocity.Z);
        float speed = horiz.Length();
        // Below 0.25 m/s no wake is made, which also avoids dividing by a near-zero length.
        if (speed < 0.25f) return;
        Vector2 dir = horiz / speed;

        _wakePoints[_nextWake] = new Vector4(worldPos.X, worldPos.Z, _time, width);
        _wakeDirs[_nextWake] = new Vector4(dir.X, dir.Y, speed, Mathf.Clamp(intensity, 0.1f, 2f));
        // Ring buffer of 16: the oldest wake is overwritten first.
        _nextWake = (_nextWake + 1) % WakeSlots;
    }

    /// <summary>Per-caller-cooldown wake registration, matching
    /// `RegisterRippleWithCooldown`: each caller writes wake slots at its own
    /// cadence instead of every frame.</summary>
    public bool RegisterWakeWithCooldown(Vector3 worldPos, Vector3 velocity,
                                         float width, float intensity,
                                         ref float cooldownTimer,
                                         float cooldownSec = 0.18f)
    {
        if (cooldownTimer > 0f) return false;
        if (!HasWaterAt(worldPos)) return false;
        RegisterWake(worldPos, velocity, width, intensity);
        cooldownTimer = cooldownSec;
        return true;
    }

    /// <summary>Nested GPU clipmaps: the LOD0 square, then for each coarser level
    /// the square minus the central part the finer level already covers. UV holds
    /// the level's cell size and half extent. The hole is excluded from the
    /// triangle list.</summary>
    private ArrayMesh BuildClipmapMesh()
    {
        var positions = new List<Vector3>(65536);
        var uvs = new List<Vector2>(65536);
        var indices = new List<int>(262144);
        int r = RingResolution;
        // The inner hole is half the patch width, which exactly matches the next finer level,
        // whose cells are half as large: r/2 coarse cells equal r fine cells.
        int h = r / 4; // half-extent of the inner hole

        for (int level = 0; level < LodLevels; level++)
        {
            float cell = BaseCellSize * (1 << level);
            float ext = r * 0.5f * cell; // half square extent of this patch
            int baseIdx = positions.Count;

            for (int j = 0; j <= r; j++)
            {
                for (int i = 0; i <= r; i++)
                {
                    positions.Add(new Vector3((i - r * 0.5f) * cell, 0f, (j - r * 0.5f) * cell));
                    // The shader reads the level's cell size and half extent from UV, since the
                    // flat mesh carries no other per-level data.
                    uvs.Add(new Vector2(cell, ext));
                }
            }

            for (int z = 0; z < r; z++)
            {
                for (int x = 0; x < r; x++)
                {
                    if (level > 0) // hole the part the finer level covers
                    {
                        // Cells inside the hole are skipped in the index list only; their vertices
                        // are still emitted, so index arithmetic per row stays uniform.
                        bool inHole = x >= h && x < r - h && z >= h && z < r - h;
                        if (inHole) continue;
                    }
                    // Each row holds r + 1 vertices, so the vertex below is r + 1 further on.
                    int i0 = baseIdx + z * (r + 1) + x;
                    int i1 = i0 + 1;
                    int i2 = i0 + (r + 1);
                    int i3 = i2 + 1;
                    // Two triangles per cell, wound in the same order, keep every face pointing
                    // the same way.
                    indices.Add(i0); indices.Add(i3); indices.Add(i2);
                    indices.Add(i0); indices.Add(i1); indices.Add(i3);
                }
            }
        }

        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = positions.ToArray();
        arrays[(int)Mesh.ArrayType.TexUV] = uvs.ToArray();
        arrays[(int)Mesh.ArrayType.Index] = indices.ToArray();

        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);

        GD.Print($"[WaterSystem] Clipmap mesh: {positions.Count} verts, {indices.Count / 3} tris.");
        return mesh;
    }

    /// <summary>Release the RD texture bindings and the GPU pipeline
    /// deterministically when leaving the tree. Idempotent.</summary>
    public override void _ExitTree()
    {
        // Only clear the singleton if it still points at this node, so a newer instance is not
        // unregistered.
        if (ReferenceEquals(Instance, this))
        {
            Instance = null;
        }
        if (_texturesBound)
        {
            _material.SetShaderParameter(ParamOceanReady, 0f);
            // Unbind the textures from the material before the GPU pipeline that owns their RIDs
            // is disposed.
            _material.SetShaderParameter(ParamDisplacement, default(Variant));
            _material.SetShaderParameter(ParamDerivatives, default(Variant));
            _displacementTex.TextureRdRid = default;
            _derivativesTex.TextureRdRid = default;
            _texturesBound = false;
        }
        // Safe to call more than once, because _gpu is cleared afterwards.
        _gpu?.Dispose();
        _gpu = null;
    }
}
