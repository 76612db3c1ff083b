/*
 * Runs the endless ocean. Each frame it slides a nested-ring mesh under the camera and smooths the
 * weather's wind into a sea state. When that state moves past tolerance, it rebuilds the wave
 * spectrum on a worker task and hands the same spectrum to a CPU sampler for gameplay queries and,
 * where compute is supported, to a GPU pass that draws the surface. A baked shore mask fades waves
 * near land and adds swash and surf on both the shader and the query paths, so height queries
 * agree with what is drawn. Gameplay code registers hulls, churn, wakes, splashes and ripples,
 * which are buffered as movers and passed to an interaction field once per frame. _Ready builds
 * the material, mask and first spectrum; _Process then runs its steps in a fixed order and ends by
 * pushing uniforms; _ExitTree clears global shader parameters and releases the compute resources.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.World.Water;

/// <summary>
/// The ocean: one physical wave world behind the sea. CPU mirror + GPU surface.
/// </summary>
public partial class WaterSystem : WaterVolume
{
    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only if it still points at this node, so a second
    /// ocean entering the tree replaces the first.
    /// </summary>
    public static WaterSystem Instance { get; private set; }

    /// <summary>
    /// Base height of the sea; wave, swash and surf offsets are added to it, and SurfaceY reads and
    /// writes this same field.
    /// </summary>
    [Export] public float WaterLevel = 0.0f;

    /// <summary>
    /// Cells per side of each clipmap ring; it also sets the mesh_cell_slope uniform (2 /
    /// RingResolution) and the width of the hole cut in the outer rings.
    /// </summary>
    [Export]
    public int RingResolution = 96;

    /// <summary>
    /// Ring count; each ring doubles the cell size of the one inside it, so the outer extent grows
    /// as 2^(LodLevels-1).
    /// </summary>
    [Export] public int LodLevels = 13;
    [Export]
    public float BaseCellSize = 1f;

    /// <summary>
    /// Copied into the sampler every frame and passed to the GPU dispatch, so the mirror and the
    /// drawn surface use the same horizontal displacement.
    /// </summary>
    [Export] public float Choppiness = 0.9f;
    [Export] public float FoamRecovery = 0.35f;

    // --- reactive interaction ---

    private static readonly StringName ParamFoamAdvect = "foam_advect";
    private static readonly StringName ParamSwashMaxRun = "swash_max_run";
    private static readonly StringName ParamSurfHeight = "surf_height";
    private static readonly StringName ParamSurfPeriod = "surf_period";
    private static readonly StringName ParamTime = "time";
    private static readonly StringName ParamDisplacement = "ocean_displacement";
    private static readonly StringName ParamDerivatives = "ocean_derivatives";
    private static readonly StringName ParamCascadeLengths = "cascade_lengths";
    private static readonly StringName ParamOceanReady = "ocean_ready";
    /// <summary>
    /// Metres per second that the foam offset slides along the smoothed wind direction in
    /// StepDrift; the offset keeps growing and is never wrapped.
    /// </summary>
    private const float FoamAdvectSpeed = 0.22f;
    private static readonly StringName ParamFoamThreshold = "foam_threshold";

    /// <summary>
    /// Wind speed (m/s) → whitecap threshold.
    /// </summary>
    private static float FoamThreshold(float wind)
    {
        // Piecewise-linear lookup into FoamCurve: winds at or below the first point return its
        // value, for example 0 m/s or less gives 0.80.
        if (wind <= FoamCurve[0].X)
        {
            return (float)FoamCurve[0].Y;
        }

        // Finds the first point at or above the wind; the curve's X values must stay ascending, or
        // an earlier segment is picked.
        for (int i = 1; i < FoamCurve.Length; i++)
        {
            if (wind <= FoamCurve[i].X)
            {
                Vector2 a = FoamCurve[i - 1];
                Vector2 b = FoamCurve[i];
                // Example: wind 12 falls between (10, 0.52) and (14, 0.42), t = 0.5, so the
                // threshold is 0.47.
                return (float)Mathf.Lerp(a.Y, b.Y, (wind - a.X) / (b.X - a.X));
            }
        }

        // Winds past the last point clamp to its value, so 30 m/s gives 0.78.
        Vector2[] last = FoamCurve;
        return (float)last[last.Length - 1].Y;
    }
    /// <summary>
    /// The threshold dips to its lowest value at 14 m/s and rises again on both sides, so moderate
    /// seas show the most whitecaps under this curve.
    /// </summary>
    private static readonly Vector2[] FoamCurve =
    {
        new Vector2(0, 0.80f), new Vector2(5, 0.77f), new Vector2(8, 0.61f),
        new Vector2(10, 0.52f), new Vector2(14, 0.42f), new Vector2(20, 0.55f),
        new Vector2(28, 0.78f),
    };

    private static readonly StringName ParamShoreMap = "shore_map";
    private static readonly StringName ParamShoreCenter = "shore_center";
    private static readonly StringName ParamShoreCoverage = "shore_coverage";
    private static readonly StringName ParamShoreValid = "shore_valid";
    private static readonly StringName ParamShoreNearMap = "shore_near_map";
    private static readonly StringName ParamShoreNearCenter = "shore_near_center";
    private static readonly StringName ParamShoreNearCoverage = "shore_near_coverage";
    private static readonly StringName ParamShoreNearValid = "shore_near_valid";
    private static readonly StringName ParamWaveFadeDepth = "wave_fade_depth";
    private static readonly StringName ParamSwashAmount = "swash_amount";
    private static readonly StringName ParamSwashPeriod = "swash_period";
    private static readonly StringName ParamSwashRise = "swash_rise";

    /// <summary>Furthest inland the ocean surface has stood for the current sea state.</summary>
    private float _washReach;
    /// <summary>
    /// Cached by UpdateShore each frame; HasWaterAt and the shore evaluations read these cached
    /// values rather than recomputing from the wind.
    /// </summary>
    private float _swashAmount = 0.06f;
    private float _surfHeight = 0.08f;

    private static readonly StringName ParamWaterWarmth = "water_warmth";
    private static readonly StringName GlobalWashReach = "shore_wash_reach";
    private static readonly StringName GlobalShoreMap = "shore_depth_map";
    private static readonly StringName GlobalShoreRect = "shore_depth_rect";

    /// <summary>
    /// With the default BaseCellSize of 1 the mesh snaps in 2 m steps.
    /// </summary>
    private float SnapStep => BaseCellSize * 2;

    /// <summary>
    /// Smoothed 0..1 warmth; the ready flag makes the first sample jump straight to its target
    /// instead of easing up from zero.
    /// </summary>
    private float _waterWarmth;
    private bool _waterWarmthReady;
    private static readonly StringName ParamSunDirection = "sun_direction";
    /// <summary>
    /// Fallback lighting used by PushUniforms when there is no CelestialController or it has no sun
    /// light or environment.
    /// </summary>
    private static readonly Vector3 DefaultSunDirection = new Vector3(0.5f, 0.75f, 0.4f).Normalized();
    private static readonly StringName ParamSunColor = "sun_color";
    private static readonly Vector3 DefaultSunColor = new Vector3(1.0f, 0.95f, 0.85f);
    private static readonly StringName ParamHorizonColor = "horizon_color";
    private static readonly Vector3 DefaultHorizonColor = new Vector3(0.65f, 0.75f, 0.86f);

    private static readonly StringName ParamWindSpeedMs = "wind_speed_ms";
    private static readonly StringName ParamWindDirection = "wind_direction";
    private static readonly StringName ParamWindGust = "wind_gust";
    private static readonly StringName ParamCameraSubmerged = "camera_submerged";
    private static readonly StringName ParamMeshBaseCell = "mesh_base_cell";
    private static readonly StringName ParamMeshCellSlope = "mesh_cell_slope";

    private MeshInstance3D _meshInstance;
    private ShaderMaterial _material;
    private WaterShoreMask _shore;
    private OceanCompute _gpu;
    private bool _texturesBound;
    /// <summary>
    /// CPU mirror of the wave field; every height, normal and velocity query in this class goes
    /// through it.
    /// </summary>
    private readonly OceanSampler _sampler = new();
    private readonly Texture2DArrayRD _displacementTex = new();
    private readonly Texture2DArrayRD _derivativesTex = new();
    /// <summary>
    /// Starts as a pass-through gate of 1 so the sampler can be built before the shore mask exists;
    /// _Ready swaps in FftGateAt.
    /// </summary>
    private Func<Vector2, float> _gateAt = _ => 1f;
    // _clock drives the wave phase (wrapped at 400 s for the GPU); _time drives
    // the shader's foam decay, turbulence and breakers.
    private double _clock;
    private float _time;
    private Vector2 _foamAdvect;
    /// <summary>
    /// Background spectrum build; at most one runs at a time, and UpdateSpectrum polls it each
    /// frame.
    /// </summary>
    private Task<float[]> _spectrumJob;
    /// <summary>
    /// A negative built wind guarantees the first comparison in UpdateSpectrum sees a change.
    /// </summary>
    private float _builtWind = -1f;
    private float _builtAngle;
    /// <summary>
    /// Starting at -10 s means the minimum-interval check passes on the very first frame.
    /// </summary>
    private double _lastSpectrumBuild = -10.0;
    private float _builtSwellHs;
    private float _builtSwellAngle;
    /// <summary>
    /// Wind is treated as changed when it moves more than 0.5% of the built wind plus
    /// SpectrumAngleTolerance; heading is treated as changed past 0.01 rad.
    /// </summary>
    private const float SpectrumWindTolerance = 0.005f;
    private const float SpectrumAngleTolerance = 0.01f;
    private const double SpectrumMinInterval = 0.25;
    /// <summary>
    /// Most recent adopted spectrum, kept so the GPU pass created later in _Ready can be seeded
    /// with it before Initialize.
    /// </summary>
    private float[] _pendingGpuSpectrum;
    /// <summary>
    /// Three reusable spectrum buffers, so a new build can write into one while the sampler and the
    /// GPU may still hold the previous ones.
    /// </summary>
    private readonly float[][] _spectrumRing = new float[3][];
    /// <summary>
    /// Wind and heading captured when a job starts, so the result is adopted with the values it was
    /// actually built from, not the current ones.
    /// </summary>
    private float _jobWind;
    private float _jobAngle;
    /// <summary>
    /// Weather wind after exponential smoothing; it drives foam drift, the wind uniforms and the
    /// interaction drift.
    /// </summary>
    private float _smoothedWind = 5.5f;
    private float _smoothedWindAngle;

    // ---- a moving storm lifts its own sea ----
    private const float WindResponseSeconds = 15f;

    /// <summary>
    /// Sea state built up from the smoothed wind and raised by storms; it drives the spectrum, the
    /// shore swash and surf, and the foam threshold.
    /// </summary>
    private float _seaWind = 5.5f;
    private float _seaAngle;
    /// <summary>
    /// While false, UpdateSpectrum snaps the sea straight to the weather instead of easing toward
    /// it.
    /// </summary>
    private bool _seaReady;
    /// <summary>
    /// Last frame's focus, used to detect a teleport; null until the first UpdateSpectrum call.
    /// </summary>
    private Vector3? _seaFocus;
    private WaterInteraction _interact;
    private bool _interactBound;
    private readonly Texture2DArrayRD _interactTex = new();
    /// <summary>
    /// Splashes are one-frame pulses; any beyond this count in a frame are dropped by Splash.
    /// </summary>
    private const int MaxSplashes = 16;
    /// <summary>
    /// Timed, optionally keyed sources such as hulls, churn and wakes; they are compacted in place
    /// as they expire.
    /// </summary>
    private readonly Source[] _sources = new Source[3 * 16];
    private readonly WaterMover[] _splashes = new WaterMover[MaxSplashes];
    /// <summary>
    /// Scratch list handed to the interaction step; its length caps how many movers reach the field
    /// in one frame, splashes first.
    /// </summary>
    private readonly WaterMover[] _stepMovers = new WaterMover[3 * 16];
    private int _sourceCount;
    private int _splashCount;
    /// <summary>
    /// Hulls and churn live only 0.12 s, so callers must re-register them every frame or two to
    /// keep them alive.
    /// </summary>
    private const float SourceLife = 0.12f;
    /// <summary>
    /// Countdown in seconds to the next debug probe, reset to 2 after each probe.
    /// </summary>
    private float _probeIn = 2f;
    private const float WakeLife = 0.2f;
    private static readonly StringName ParamInteractSurface = "interact_surface";
    private static readonly StringName ParamInteractOrigin = "interact_origin";
    private static readonly StringName ParamInteractExtent = "interact_extent";
    private static readonly StringName ParamInteractReady = "interact_ready";
    private static readonly StringName ParamFoamTexture = "foam_texture";

    /// <summary>
    /// Read once from the user command-line arguments when the class is first used.
    /// </summary>
    private static readonly bool ProbeInteraction =
        System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--interact-probe") >= 0;

    /// <summary>Test harness freeze: holds the interaction field so the A/B
    /// captures and their actors stop together.</summary>
    internal bool InteractionPaused { get; set; }

    /// <summary>
    /// Null until the GPU textures are bound, so callers can test for a live drawn surface.
    /// </summary>
    public Texture2DArrayRD DisplacementTexture => _texturesBound ? _displacementTex : null;
    /// <summary>
    /// The base water level stands in for the volume surface; waves are not included here, unlike
    /// DepthAt.
    /// </summary>
    public override float SurfaceY { get => WaterLevel; protected set => WaterLevel = value; }
    /// <summary>
    /// Positive when the point lies below the wave surface, including swash and surf near the
    /// shore.
    /// </summary>
    public override float DepthAt(Vector3 globalPoint) => (float)(GetWaveHeight(globalPoint) - globalPoint.Y);

    /// <summary>
    /// Swell height and heading come from the generated world's seed; without a running world both
    /// are zero.
    /// </summary>
    private static void SwellOfWorld(out float height, out float angle)
    {
        // Nullable seed, so a missing WorldRuntime gives no swell rather than failing.
        int? seed = WorldRuntime.Current?.Seed;
        height = seed.HasValue ? OceanSpectrum.SwellHeightFor(seed.Value) : 0f;
        angle = seed.HasValue ? OceanSpectrum.SwellAngleFor(seed.Value) : 0f;
    }

    /// <summary>
    /// How the ocean feels, 0 cold → 1 warm.
    /// </summary>
    public float WaterWarmth => _waterWarmth;

    /// <summary>
    /// Maps temperature to warmth with a smooth ramp: -0.15 or below gives 0, 0.55 or above gives
    /// 1, and 0.2 lands at the midpoint, 0.5.
    /// </summary>
    public static float WarmthForTemperature(float temperature) =>
        Mathf.SmoothStep(-0.15f, 0.55f, temperature);

    /// <summary>
    /// Builds everything this ocean needs; _Process depends on the mask, mesh and material created
    /// here.
    /// </summary>
    public override void _Ready()
    {
        Instance = this;

        // Headless runs create no mesh, material or mask and never process; query methods then see
        // a null _shore and fall back accordingly.
        if (LaunchOptions.Headless)
        {
            SetProcess(false);
            return;
        }

        // The shore mask is created first because the material parameters and the mirror's gate
        // below read its textures and bake.
        _shore = new WaterShoreMask(WaterLevel) { Name = "ShoreMask" };
        AddChild(_shore);

        _material = new ShaderMaterial
        {
            Shader = ResourceLoader.Load<Shader>("res://Assets/Shaders/Water/Water.gdshader")
        };
        _meshInstance = new MeshInstance3D
        {
            Name = "WaterMesh",
            // The GPU slides the surface under the camera every frame (and the
            // camera moves every physics tick): interpolate it like any mover,
            // or it steps in glass-sized jumps.
            PhysicsInterpolationMode = PhysicsInterpolationModeEnum.On,
            Mesh = BuildClipmapMesh(),
            MaterialOverride = _material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            // Open water, no light-map texels.
            GIMode = GeometryInstance3D.GIModeEnum.Disabled,
            // Displacement happens in the vertex shader, so the AABB has to
            // contain the tallest wave or the rings get frustum-culled away.
            CustomAabb = new Aabb(new Vector3(-ClipmapExtent, -50f, -ClipmapExtent),
                new Vector3(ClipmapExtent * 2f, 100f, ClipmapExtent * 2f))
        };
        AddChild(_meshInstance);

        var underwater = new UnderwaterEffect { Name = "UnderwaterEffect" };
        AddChild(underwater);

        // The sea is carved out under the hull, so the opaque hull closes
        // the hole itself.
        AddChild(new WaterHullMask(_material));

        // Wave fading sized from the shore, so the surface does not ripple
        // into the sand.
        _material.SetShaderParameter(ParamShoreCoverage, 3072f);
        _material.SetShaderParameter(ParamWaveFadeDepth, 5f);
        // The far and near shore maps have separate coverages, 3072 and 256; the near map starts
        // invalid until PushUniforms reports a near bake.
        _material.SetShaderParameter(ParamShoreMap, _shore.Texture);
        _material.SetShaderParameter(ParamShoreNearCoverage, 256f);
        _material.SetShaderParameter(ParamShoreNearMap, _shore.NearTexture);
        _material.SetShaderParameter(ParamShoreNearValid, 0f);

        // World-global shore texture for gameplay: wading gates, splashes and
        // whitecap audio must agree with this shader, not two different bakes.
        RenderingServer.GlobalShaderParameterSet(GlobalShoreMap, _shore.Texture);

        // Mesh uniforms come from the constants, not the scene file.
        _material.SetShaderParameter(ParamMeshBaseCell, BaseCellSize);
        // With 96 cells this is about 0.0208.
        _material.SetShaderParameter(ParamMeshCellSlope, 2f / RingResolution);

        // The shader reads the cascade scales from a uniform; the mirror must
        // filter against the same lengths.
        _material.SetShaderParameter(ParamCascadeLengths,
            new Vector3(OceanSpectrum.Lengths[0], OceanSpectrum.Lengths[1], OceanSpectrum.Lengths[2]));

        // The shader starts on its flat fallback until _Process binds the GPU textures and sets
        // this to 1.
        _material.SetShaderParameter(ParamOceanReady, 0f);

        _material.SetShaderParameter(ParamInteractReady, 0f);
        _material.SetShaderParameter(
            ParamInteractExtent,
            new Vector2(WaterInteraction.Extent(0), WaterInteraction.Extent(1)));
        // From here on, mirror queries attenuate waves with the shore bake, the same way the
        // surface shader does.
        _gateAt = FftGateAt;

        // Mirror and surface first, from this sea, in one go — the mirror must
        // never answer with one spectrum while the surface draws another.
        float wind = WeatherManager.Instance != null ? WeatherManager.Instance.WindEffectiveSpeed : 5.5f;
        float angle = WeatherManager.Instance != null ? Mathf.DegToRad(WeatherManager.Instance.WindAngleDegrees) : 0f;
        // Smoothed and sea wind both start at the weather value, so the first frame builds no sea
        // up from the 5.5 m/s default.
        _seaWind = _smoothedWind = wind;
        _seaAngle = _smoothedWindAngle = angle;
        // The sea is still not marked ready, so the first UpdateSpectrum call snaps to the weather
        // anyway.
        _firstSpectrumUpdate = false;
        SwellOfWorld(out float swellHs, out float swellAngle);
        _builtSwellHs = swellHs;
        _builtSwellAngle = swellAngle;
        // The first spectrum is built synchronously on this thread, so the mirror can answer
        // queries from the first frame.
        AdoptSpectrum(OceanSpectrum.Build(wind, angle, null, swellHs, swellAngle), wind, angle);

        _sampler.Choppiness = Choppiness;
        // Builds the sampler from the adopted spectrum at clock 0, before the first _Process call.
        _sampler.BuildNow(_clock);

        // GPU is optional: machines without compute support keep the
        // CPU twin and the flat shader fallback.
        if (OceanCompute.Supported)
        {
            // The GPU pass is seeded with the spectrum before Initialize, so its first frame
            // matches the CPU mirror.
            _gpu = new OceanCompute();
            _gpu.SetSpectrum(_pendingGpuSpectrum);
            _gpu.Initialize();

            // Reactive sources share the pass with the surface.
            _interact = new WaterInteraction();
            _interact.Initialize();

            _material.SetShaderParameter(ParamFoamTexture, FoamTexture.Get());
        }

        // Startup log with the ring count, the outer radius from ClipmapExtent, and whether the
        // GPU path is on.
        GD.Print(
            $"[WaterSystem] Endless ocean ready | {LodLevels} LOD levels, {ClipmapExtent:F0}m radius, " +
            $"FFT 3x256² " +
            $"(GPU {(_gpu != null ? "on" : "off")}), wind {wind:0.0} m/s.");
    }

    /// <summary>One sea for surface, sampler and interaction alike.</summary>
    private void AdoptSpectrum(float[] h0, float wind, float angle)
    {
        // Records what this spectrum was built from and when; UpdateSpectrum compares against
        // these values to decide on the next rebuild.
        _builtWind = wind;
        _builtAngle = angle;
        _lastSpectrumBuild = _clock;
        _sampler.SetSpectrum(h0);
        // Also kept in _pendingGpuSpectrum, which _Ready uses to seed a GPU pass created after the
        // first spectrum.
        _pendingGpuSpectrum = h0;
        _gpu?.SetSpectrum(h0);
    }

    // Outer ring spans BaseCellSize * RingResolution * 0.5 * 2^(LodLevels-1);
    // defaults give 196608m.
    private float ClipmapExtent =>
        RingResolution * 0.5f * BaseCellSize * (1 << (LodLevels - 1));

    /// <summary>
    /// Per-frame order matters: the spectrum is updated before the sampler, the sampler before the
    /// shore gate is used, and uniforms are pushed last.
    /// </summary>
    public override void _Process(double delta)
    {
        // Clamped to 0.1 s, so a 0.5 s hitch advances the waves, foam and sources by only 0.1 s.
        float dt = Mathf.Min((float)delta, 0.1f);
        _time += dt;
        _clock += dt;

        var cam = GetViewport()?.GetCamera3D();
        var focus = cam != null ? cam.GlobalPosition : GlobalPosition;

        // The shore mask follows the camera too: depths and gameplay can reach
        // beyond the visible rings, and the baked window needs to cover both.
        _shore.Update(focus);

        // Quantize to the coarsest snap (2m) so vertex drift stays small; the
        // clipmap rings only slide a few cells at a time.
        float snap = SnapStep;
        // Example with a 2 m snap: focus X 13.1 gives round(6.55) = 7, so the mesh sits at X 14;
        // the height stays at WaterLevel.
        _meshInstance.GlobalPosition = new Vector3(
            Mathf.Round(focus.X / snap) * snap,
            WaterLevel,
            Mathf.Round(focus.Z / snap) * snap
        );

        // May adopt a finished background spectrum, so it runs before the sampler update that
        // evaluates this frame.
        UpdateSpectrum(dt, focus);

        // Keep the mirror's choppiness in step with the surface (and with a
        // weather override), before Update bakes this frame's filtering.
        _sampler.Choppiness = Choppiness;
        _sampler.Update(_clock);

        UpdateShore(dt);

        if (_gpu != null)
        {
            // The GPU phase is wrapped at 400 s; dt, choppiness and foam recovery are passed each
            // frame.
            _gpu.Dispatch((float)(_clock % 400.0), dt, Choppiness, FoamRecovery);

            // The GPU textures become available only once the compute pass reports ready; they are
            // bound once, then left alone until _ExitTree.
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

        // Interaction, foam drift and warmth run before PushUniforms, so their values reach the
        // shader in the same frame.
        StepInteraction(focus, dt);
        StepDrift(focus, dt);
        UpdateWaterWarmth(focus, dt);
        PushUniforms();
    }

    /// <summary>Test harness: the material that draws this ocean.</summary>
    internal ShaderMaterial Material => _material;

    /// <summary>
    /// Collects this frame's movers near the focus, expires old sources, and steps the interaction
    /// field with them and the wind drift.
    /// </summary>
    private void StepInteraction(Vector3 focus, float dt)
    {
        if (_interact == null || InteractionPaused)
        {
            _splashCount = 0; // don't let a dropped pulse play back late on unpause
            return;
        }

        // Binds the interaction texture once, on the first frame the field reports ready.
        if (!_interactBound && _interact.Ready)
        {
            _interactTex.TextureRdRid = _interact.SurfaceRid;
            _material.SetShaderParameter(ParamInteractSurface, _interactTex);
            _material.SetShaderParameter(ParamInteractReady, 1f);

            if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--interact-debug") >= 0)
            {
                _material.SetShaderParameter("interact_debug", 1f);
            }

            _interactBound = true;
        }

        // Movers farther than the interaction field plus a margin are dropped.
        float keep = WaterInteraction.Extent(1) * 0.5f + 20f;
        var p = new Vector2(focus.X, focus.Z);
        int n = 0;
        // Example: if Extent(1) were 100, movers more than 70 m from the focus (a 50 + 20 m
        // radius) would be skipped.
        for (int i = 0; i < _splashCount && n < _stepMovers.Length; i++)
        {
            if (_splashes[i].Position.DistanceSquaredTo(p) < keep * keep)
            {
                _stepMovers[n++] = _splashes[i];
            }
        }

        // Splashes are one-shot: they are cleared after being copied in, whether or not they were
        // in range.
        _splashCount = 0;

        // Live sources are carried along their velocity since they were kept.
        int kept = 0;
        for (int i = 0; i < _sourceCount; i++)
        {
            Source source = _sources[i];
            // A source expires once _clock passes its Until; exactly at Until it still plays.
            if (source.Until < _clock)
            {
                continue;
            }

            // Compacts the surviving sources to the front, keeping their order, so _sourceCount
            // stays dense.
            _sources[kept++] = source;
            WaterMover moved = source.Mover;
            // Extrapolated along its velocity from Born to now, so a hull registered once keeps
            // travelling until it expires.
            moved.Position += moved.Velocity * (float)(_clock - source.Born);

            // Surviving sources beyond the scratch capacity, or out of range, stay stored but are
            // not sent this frame.
            if (n < _stepMovers.Length && moved.Position.DistanceSquaredTo(p) < keep * keep)
            {
                _stepMovers[n++] = moved;
            }
        }

        _sourceCount = kept;

        // The surface drifts with the wind and the swell.
        Vector2 drift = WaterInteraction.SurfaceDrift(
            _smoothedWind, _smoothedWindAngle, _builtSwellHs, _builtSwellAngle);
        // Only the first n entries are passed; older entries in the scratch array past n are
        // ignored.
        _interact.Step(focus, dt, new ReadOnlySpan<WaterMover>(_stepMovers, 0, n), drift);

        if (ProbeInteraction && _interact.Ready)
        {
            // Subtracts dt and fires a probe when the countdown reaches zero.
            if ((_probeIn -= dt) <= 0f)
            {
                _probeIn = 2f;
                Probe(n);
            }
        }
    }

    /// <summary>
    /// Debug report: for each of the two interaction levels, reads the surface back, logs peak
    /// height, slope and foam, and saves a preview image.
    /// </summary>
    private void Probe(int movers)
    {
        var report = new System.Text.StringBuilder($"[interact] movers={movers}");

        for (int level = 0; level < 2; level++)
        {
            float[] data = _interact.ReadSurface(level);
            float heightMax = 0f;
            float slopeMax = 0f;
            float foamMax = 0f;
            float foamed = 0f;

            // Each texel is four floats: height, two slope components, then foam.
            for (int i = 0; i < data.Length; i += 4)
            {
                heightMax = Mathf.Max(heightMax, Mathf.Abs(data[i]));
                slopeMax = (float)Mathf.Max(slopeMax, new Vector2(data[i + 1], data[i + 2]).Length());
                foamMax = Mathf.Max(foamMax, data[i + 3]);
                foamed += data[i + 3] > 0.1f ? 1f : 0f;
            }

            // Calibration stills: R/B = height up/down, G = foam, scaled.
            var image = Image.CreateEmpty(512, 512,
                false, Image.Format.Rgbaf);
            // The preview reads a 512 by 512 grid from the same data, with height scaled by 12
            // before clamping to 0..1.
            for (int y = 0; y < 512; y++)
            {
                for (int x = 0; x < 512; x++)
                {
                    int i = (y * 512 + x) * 4;
                    float h = data[i] * 12f;
                    image.SetPixel(x, y, new Color(
                        Mathf.Clamp(h, 0f, 1f),
                        Mathf.Clamp(data[i + 3], 0f, 1f),
                        Mathf.Clamp(-h, 0f, 1f)));
                }
            }
            // Written to the user data folder as interact_L0.png and interact_L1.png, overwritten
            // on each probe.
            image.SavePng($"user://interact_L{level}.png");

            float cell = WaterInteraction.Cells[level];
            // Foamed area is the count of texels with foam above 0.1 times the cell area; for
            // example, 400 such texels at 0.5 m cells make 100 m².
            report.Append($" | L{level}: |h|max={heightMax:0.000} m slope={slopeMax:0.000} foam={foamMax:0.00} foamed={foamed * cell * cell:0} m2");
        }

        GD.Print(report.ToString());
    }

    /// <summary>
    /// Stores a source for <paramref name="life"/> seconds, replacing the one with the
    /// same key; when full, the source expiring first gives way.
    /// </summary>
    private void Keep(ulong key, in WaterMover mover, float life)
    {
        // Nothing is stored without an interaction field, so registrations on machines without
        // compute are ignored.
        if (_interact == null)
        {
            return;
        }

        int slot = -1;
        // Key 0 never matches, so unkeyed sources such as wakes always take a new slot or evict
        // one.
        if (key != 0)
        {
            for (int i = 0; i < _sourceCount; i++)
            {
                if (_sources[i].Key == key)
                {
                    slot = i;
                    break;
                }
            }
        }

        if (slot < 0)
        {
            // Appends while there is room among the 48 slots.
            if (_sourceCount < _sources.Length)
            {
                slot = _sourceCount++;
            }
            else
            {
                // When full, the slot with the earliest Until is overwritten, which is the source
                // closest to expiring.
                slot = 0;
                for (int i = 1; i < _sourceCount; i++)
                {
                    if (_sources[i].Until < _sources[slot].Until)
                    {
                        slot = i;
                    }
                }
            }
        }

        // Born and Until are in _clock seconds; re-registering a key restarts its life and
        // replaces its mover.
        _sources[slot] = new Source { Key = key, Mover = mover, Born = _clock, Until = _clock + life };
    }

    /// <summary>One keyed carrier per hull.</summary>
    public void AddHull(
        ulong key,
        Vector3 centre,
        Vector3 forward,
        Vector3 velocity,
        float halfLength,
        float halfWidth,
        float depth,
        float foam,
        float push = 0f
    )
    {
        // Forward is flattened onto the horizontal plane; a vertical or zero forward falls back to
        // Vector2.Up.
        var fwd = new Vector2(forward.X, forward.Z);
        fwd = fwd.LengthSquared() > 1e-6f ? fwd.Normalized() : Vector2.Up;
        Keep(key, new WaterMover
        {
            Kind = WaterMover.Kinds.Hull,
            Position = new Vector2(centre.X, centre.Z),
            Forward = fwd,
            Velocity = new Vector2(velocity.X, velocity.Z),
            Half = new Vector2(Mathf.Max(halfLength, 0.2f), Mathf.Max(halfWidth, 0.2f)),
            Depth = depth,
            Foam = foam,
            Turbulence = Mathf.Max(push, 0f),
        }, SourceLife);
    }

    /// <summary>Keyed body churn, e.g. a swimmer.</summary>
    public void AddChurn(ulong key, Vector3 at, Vector3 velocity, float radius, float foam, float turbulence)
    {
        // Churn uses Half.X as its radius, kept at 0.2 m or more; it has no heading.
        Keep(key, new WaterMover
        {
            Kind = WaterMover.Kinds.Churn,
            Position = new Vector2(at.X, at.Z),
            Velocity = new Vector2(velocity.X, velocity.Z),
            Half = new Vector2(Mathf.Max(radius, 0.2f), 0f),
            Foam = foam,
            Turbulence = turbulence,
        }, SourceLife);
    }

    /// <summary>
    /// Queues a one-frame splash; it is silently dropped without an interaction field or once 16
    /// are already queued this frame.
    /// </summary>
    private void Splash(Vector3 at, float radius, float height, float foam, float impulse = 0f)
    {
        if (_interact == null || _splashCount >= _splashes.Length)
        {
            return;
        }

        // For splashes, Depth carries the height and Turbulence the impulse.
        _splashes[_splashCount++] = new WaterMover
        {
            Kind = WaterMover.Kinds.Splash,
            Position = new Vector2(at.X, at.Z),
            Half = new Vector2(Mathf.Max(radius, 0.2f), 0f),
            Depth = height,
            Foam = foam,
            Turbulence = impulse,
        };
    }

    // --- shore draft: depth map, coverage fading, breaker build-up ---

    private void UpdateShore(float delta)
    {
        // All shore quantities come from the built sea wind, so a storm that raises _seaWind also
        // raises swash and surf.
        float fadeDepth = ShoreSwash.FadeDepth(_seaWind);
        float swashAmount = ShoreSwash.Amount(_seaWind);
        float surfHeight = ShoreSurf.Height(_seaWind);
        _swashAmount = swashAmount;
        _surfHeight = surfHeight;
        // The wash reach is advanced from its previous value each frame rather than set outright.
        _washReach = ShoreSwash.Reach(_washReach, swashAmount, delta);
        // Static, so every WaterShoreMask reads this ocean's fade depth; _ExitTree resets it to 5.
        WaterShoreMask.FadeDepth = fadeDepth;

        _material.SetShaderParameter(ParamWaveFadeDepth, fadeDepth);
        _material.SetShaderParameter(ParamSwashAmount, swashAmount);
        // Swash period, rise and run-up, and surf period, are fixed constants re-sent each frame
        // alongside the wind-driven values.
        _material.SetShaderParameter(ParamSwashPeriod, 34f);
        _material.SetShaderParameter(ParamSwashRise, 0.44f);
        _material.SetShaderParameter(ParamSwashMaxRun, 10f);
        _material.SetShaderParameter(ParamSurfHeight, surfHeight);
        _material.SetShaderParameter(ParamSurfPeriod, 9f);

        RenderingServer.GlobalShaderParameterSet(GlobalWashReach, _washReach);
        // The global rect packs the far bake's centre, its 3072 coverage (the same as the
        // material's), and 1 or 0 for whether a bake exists.
        RenderingServer.GlobalShaderParameterSet(
            GlobalShoreRect,
            new Vector4(_shore.Center.X, _shore.Center.Y, 3072f, _shore.HasBake ? 1f : 0f)
        );
    }

    // --- wind → spectrum + foam threshold + weather working set ---

    /// <summary>
    /// Smooths the weather's wind into the sea state, lets a storm overhead
    /// raise it, and rebuilds the spectrum off-thread once it has moved past
    /// tolerance.
    /// </summary>
    private void UpdateSpectrum(float delta, Vector3 focus)
    {
        // Without a WeatherManager the sea settles on 5.5 m/s from heading 0, and is treated as
        // primed.
        float weatherWind = WeatherManager.Instance != null
            ? WeatherManager.Instance.WindEffectiveSpeed
            : 5.5f;
        float weatherAngle = WeatherManager.Instance != null
            ? Mathf.DegToRad(WeatherManager.Instance.WindAngleDegrees)
            : 0f;
        bool primed = WeatherManager.Instance?.Primed ?? true;

        // >400m between frames is a teleport: the sea snaps to the weather.
        bool landed = _seaFocus is Vector3 before
            && new Vector2(focus.X - before.X, focus.Z - before.Z).Length() > 400d;
        _seaFocus = focus;
        // Snaps instead of easing on the first call, while the weather is unprimed, before the sea
        // is ready, or after a teleport.
        if (_firstSpectrumUpdate || !primed || !_seaReady || landed)
        {
            _seaReady = primed;
            _smoothedWind = _seaWind = weatherWind;
            _smoothedWindAngle = _seaAngle = weatherAngle;
            _firstSpectrumUpdate = false;
        }
        else
        {
            // The smoothed wind follows the weather; the sea state builds
            // and turns toward it.
            float alpha = 1.0f - Mathf.Exp(-delta / WindResponseSeconds);
            // The alpha is frame-rate independent: at 60 fps, dt/15 gives about 0.0011 per frame,
            // and after 15 s about 63% of a step change is covered.
            _smoothedWind = Mathf.Lerp(_smoothedWind, weatherWind, alpha);
            _smoothedWindAngle = Mathf.LerpAngle(_smoothedWindAngle, weatherAngle, alpha);
            // SeaState builds and turns the sea from the smoothed wind; the sea values are what
            // the spectrum and shore use.
            _seaWind = SeaState.Build(_seaWind, _smoothedWind, delta);
            _seaAngle = SeaState.Turn(_seaAngle, _smoothedWindAngle, delta);
        }

        // A storm overhead is a storm at sea.
        if (WorldRuntime.Current is { } generated)
        {
            // Storm strength at the focus can only raise the sea wind, never lower it.
            float strength = WorldEdge.StormStrength(generated.Preset, focus);
            if (strength > 0f)
            {
                // Example: strength 0.5 sets a floor of 19 m/s, and the heading turns toward the
                // weather with a time constant of 10 s.
                _seaWind = Mathf.Max(_seaWind, 38f * strength);
                _seaAngle = Mathf.LerpAngle(
                    _seaAngle, weatherAngle, 1f - Mathf.Exp(-delta * strength / 5f));
            }
        }

        if (_spectrumJob != null)
        {
            if (!_spectrumJob.IsCompleted)
            {
                // While a build is running no new one starts, so at most one spectrum job is in
                // flight.
                return;
            }

            if (_spectrumJob.IsCompletedSuccessfully)
            {
                // Adopted with the wind and heading captured at launch, not the current ones.
                AdoptSpectrum(_spectrumJob.Result, _jobWind, _jobAngle);
            }
            else
            {
                // A failed build is logged and dropped; the old spectrum stays, and a new job can
                // start on this same call.
                GD.PrintErr("[WaterSystem] spectrum build failed: " + _spectrumJob.Exception?.GetBaseException().Message);
            }

            _spectrumJob = null;
        }

        // Rebuild when wind, heading or swell moved past tolerance, no more
        // often than SpectrumMinInterval.
        bool windChanged = Mathf.Abs(_seaWind - _builtWind)
            > _builtWind * SpectrumWindTolerance + SpectrumAngleTolerance;
        bool angleChanged = Mathf.Abs(Mathf.AngleDifference(_builtAngle, _seaAngle)) > SpectrumAngleTolerance;
        SwellOfWorld(out float currentSwell, out float currentSwellAngle);
        bool swellChanged = !Mathf.IsEqualApprox(currentSwell, _builtSwellHs);
        // Example: built at 10 m/s, a change is seen past 0.06 m/s; a swell change needs no
        // tolerance, and the interval limit still applies.
        if ((windChanged || angleChanged || swellChanged)
            && _clock - _lastSpectrumBuild >= SpectrumMinInterval)
        {
            float wind = _jobWind = _seaWind;
            float angle = _jobAngle = _seaAngle;
            _builtSwellHs = currentSwell;
            _builtSwellAngle = currentSwellAngle;
            // May be null when every ring buffer is still held; the build is still started with
            // that null buffer.
            float[] into = FreeSpectrumBuffer();
            // Copies into locals so the worker never reads fields that the main thread changes
            // meanwhile.
            _spectrumJob = Task.Run(() =>
                OceanSpectrum.Build(wind, angle, into, currentSwell, currentSwellAngle));
        }
    }

    /// <summary>
    /// A spectrum buffer neither the GPU nor the mirror still holds; null when
    /// all of the ring is in use.
    /// </summary>
    private float[] FreeSpectrumBuffer()
    {
        // Walks the three ring slots in order and returns the first buffer that is free.
        for (int i = 0; i < _spectrumRing.Length; i++)
        {
            float[] buffer = _spectrumRing[i];
            if (buffer == null)
            {
                // Empty slots are allocated on first use, so the ring grows to at most three
                // buffers.
                return _spectrumRing[i] = new float[786432];
            }

            // Reused only when neither the sampler nor the GPU reports holding it; a null GPU
            // counts as not holding.
            if (!_sampler.Holds(buffer) && _gpu?.Holds(buffer) != true)
            {
                return buffer;
            }
        }

        // All three buffers are still in use.
        return null;
    }

    /// <summary>
    /// Initially true; _Ready clears it, so only a path that skips _Ready reaches the snap branch
    /// because of it.
    /// </summary>
    private bool _firstSpectrumUpdate = true;

    /// <summary>Foam advection follows the smoothed wind direction.</summary>
    private void StepDrift(Vector3 focus, float dt)
    {
        // Unit direction from the smoothed wind angle, with X = cos and Y = sin.
        var direction = new Vector2(
            Mathf.Cos(_smoothedWindAngle),
            Mathf.Sin(_smoothedWindAngle)
        );
        // The offset accumulates: at 0.22 m/s, ten seconds of steady wind move the foam by 2.2
        // along that direction.
        _foamAdvect += direction * (FoamAdvectSpeed * dt);
        _material.SetShaderParameter(ParamFoamAdvect, _foamAdvect);
    }

    /// <summary>
    /// Eases the warmth uniform toward the temperature of the generated world at the focus.
    /// </summary>
    private void UpdateWaterWarmth(Vector3 focus, float dt)
    {
        // Temperature of the generated world's field here; 0 without one.
        var field = WorldRuntime.Current?.Field;
        // Without a world field, the target is 0, the cold end.
        float target = field != null
            ? WarmthForTemperature(field.Sample((float)focus.X, (float)focus.Z).Temperature)
            : 0f;

        // The first call takes the target directly, so the sea never fades in from cold on load.
        if (!_waterWarmthReady)
        {
            _waterWarmth = target;
            _waterWarmthReady = true;
        }
        else
        {
            const float warmthResponseSeconds = 3f;
            // With a 3 s response, one second covers about 28% of the remaining gap.
            float alpha = 1.0f - Mathf.Exp(-dt / warmthResponseSeconds);
            _waterWarmth = Mathf.Lerp(_waterWarmth, target, alpha);
        }
    }

    /// <summary>True when the camera is below the wave surface, with the
    /// hull's mask open — inside a hull there is no sea to submerge under.</summary>
    private bool CameraSubmerged()
    {
        // Used each frame for the camera_submerged uniform; false without a camera.
        var camera = GetViewport()?.GetCamera3D();
        if (camera == null)
        {
            return false;
        }

        Vector3 c = camera.GlobalPosition;
        // Points that are dry or inside a hull mask never count as submerged.
        if (!HasWaterAt(c) || WaterHullMask.InsideAny(c))
        {
            return false;
        }

        SampleWater(c, out float surface, out _, out _);
        // Exactly at the surface counts as submerged.
        return surface - c.Y >= 0.0;
    }

    /// <summary>
    /// Sends per-frame uniforms: time, shore bake state, warmth, lighting, wind, foam threshold,
    /// submersion and the interaction origin.
    /// </summary>
    private void PushUniforms()
    {
        _material.SetShaderParameter(ParamTime, _time);
        _material.SetShaderParameter(ParamShoreCenter, _shore.Center);
        _material.SetShaderParameter(ParamShoreValid, _shore.HasBake ? 1f : 0f);
        _material.SetShaderParameter(ParamShoreNearCenter, _shore.NearCenter);
        _material.SetShaderParameter(ParamShoreNearValid, _shore.HasNearBake ? 1f : 0f);
        _material.SetShaderParameter(ParamWaterWarmth, _waterWarmth);

        var sunDir = DefaultSunDirection;
        var sunColor = DefaultSunColor;
        var horizonColor = DefaultHorizonColor;

        // Each lighting value falls back to its default on its own, so a sun without an
        // environment still lights the water.
        if (CelestialController.Instance != null)
        {
            if (CelestialController.Instance.SunLight != null)
            {
                // The uniform points opposite to the controller's sun direction; the colour is
                // premultiplied by sun energy.
                sunDir = -CelestialController.Instance.SunDirection.Normalized();
                var sunCol = CelestialController.Instance.SunColor * CelestialController.Instance.SunEnergy;
                sunColor = new Vector3(sunCol.R, sunCol.G, sunCol.B);
            }
            if (CelestialController.Instance.EnvironmentRef?.Environment != null)
            {
                var hz = CelestialController.Instance.EnvironmentRef.Environment.FogLightColor;
                horizonColor = new Vector3(hz.R, hz.G, hz.B);
            }
        }

        _material.SetShaderParameter(ParamSunDirection, sunDir);
        _material.SetShaderParameter(ParamSunColor, sunColor);
        _material.SetShaderParameter(ParamHorizonColor, horizonColor);
        _material.SetShaderParameter(ParamWindSpeedMs, _smoothedWind);
        // The foam threshold follows the built sea state, while the wind uniforms follow the
        // smoothed weather wind.
        _material.SetShaderParameter(ParamFoamThreshold, FoamThreshold(_seaWind));
        _material.SetShaderParameter(
            ParamWindDirection,
            new Vector2(
                Mathf.Cos(_smoothedWindAngle),
                Mathf.Sin(_smoothedWindAngle)
            )
        );
        // Gust: live wind-speed variation.
        _material.SetShaderParameter(ParamWindGust, WeatherManager.Instance?.LiveGust ?? 0f);

        // Runs a full wave sample at the camera every frame.
        _material.SetShaderParameter(ParamCameraSubmerged, CameraSubmerged() ? 1f : 0f);

        // The interaction field moves with the camera: rebind its origin each frame.
        if (_interactBound && _interact != null)
        {
            // Sent only after the interaction texture has been bound in StepInteraction.
            _material.SetShaderParameter(ParamInteractOrigin, _interact.Origin);

            // The world's own water surface reacts too.
            var world = WorldRuntime.Current;
            // Also hands the same texture, origin and both extents to the world's own water, when
            // the world has one.
            world?.Water?.PushInteraction(
                _interactTex,
                _interact.Origin,
                new Vector2(WaterInteraction.Extent(0), WaterInteraction.Extent(1)),
                ready: true
            );
        }
    }

    /// <summary>
    /// Per-waveform gate for the CPU mirror: the same law as the surface
    /// shader, evaluated from the shore bake.
    /// </summary>
    private float FftGateAt(Vector2 xz)
    {
        // Gate for the CPU mirror; without a bake there is no attenuation.
        if (_shore == null || !_shore.HasBake)
        {
            return 1f;
        }

        var shoreSample = _shore.SampleAt(xz);
        float baked = shoreSample.Depth;
        float coverage = shoreSample.Open;

        // Deep water past both 9 m and the fade depth keeps full waves, scaled only by coverage.
        if (baked >= 9f && baked >= WaterShoreMask.FadeDepth)
        {
            return coverage;
        }

        // Same probe step as the shader.
        float probeStep = _shore.ProbeStepAt(xz);
        // Shallower points take the swash offset first, so the gate tracks the moving waterline.
        float swash = ShoreSwash.EvaluateAt(
            xz,
            baked,
            _time,
            _swashAmount,
            _surfHeight,
            _shore.SampleAt,
            probeStep
        );
        float effective = baked + swash;
        // Build is the share of surf taking over at this effective depth, damping the open-sea
        // waves by up to 65%.
        float build = ShoreSurf.Share(effective, coverage);
        // Example: attenuation 1, coverage 1, build 1 give 0.35; build 0 leaves 1.
        return WaterShoreMask.Attenuation(effective) * coverage * (1f - 0.65f * build);
    }

    /// <summary>
    /// Surface height, normal and velocity at a point: the CPU mirror plus the
    /// shore's swash and surf.
    /// </summary>
    public void SampleWater(Vector3 worldPos, out float height, out Vector3 normal, out Vector3 velocity)
    {
        // Full sample for physics: height, normal and velocity, with the shore terms added in
        // water shallower than 9 m.
        var horizontal = new Vector2(worldPos.X, worldPos.Z);

        // The mirror is gated by _gateAt, so open-sea waves are already faded near the shore
        // before swash and surf are added.
        _sampler.Evaluate(
            horizontal,
            _clock,
            _gateAt,
            out float fftHeight,
            out normal,
            out velocity,
            wantNormal: true
        );

        // Without a bake, only the gated mirror is used.
        if (_shore != null && _shore.HasBake)
        {
            var baked = _shore.SampleAt(horizontal);
            float baseDepth = baked.Depth;
            // Same 9 m cutoff as the gate's deep-water check; beyond it the shore adds nothing.
            if (baseDepth < 9f)
            {
                // Same method as the shader: bounded cell step, inland count.
                float probeStep = _shore.ProbeStepAt(horizontal);
                float swash = ShoreSwash.EvaluateAt(
                    horizontal,
                    baseDepth,
                    _time,
                    _swashAmount,
                    _surfHeight,
                    _shore.SampleAt,
                    probeStep
                );
                float effective = baseDepth + swash;
                float surfHeight = ShoreSurf.EvaluateAt(
                    horizontal,
                    effective,
                    _time,
                    _surfHeight,
                    BaseCellSize,
                    _shore.SampleAt,
                    probeStep,
                    out Vector2 surfSlope,
                    out Vector2 surfVelocity
                );
                // Swash and surf are added on top of the mirror height.
                fftHeight += surfHeight + swash;
                if (effective > 0f)
                {
                    // Troughs cannot dip deeper than 75% of the effective depth below the base
                    // level; at 2 m effective depth the floor is -1.5.
                    fftHeight = Mathf.Max(-effective * 0.75f, fftHeight);
                }

                // Tilt the normal by the surf slope.
                if (surfSlope.LengthSquared() > 1e-8f)
                {
                    // The normal is turned into a slope, the surf slope is added, and the result
                    // is turned back into a normal; ny is held at 0.1 or more so steep faces do
                    // not blow up the slope.
                    float ny = Mathf.Max((float)normal.Y, 0.1f);
                    var gerstSlope = new Vector2(-normal.X / ny, -normal.Z / ny) + surfSlope;
                    normal = new Vector3(-gerstSlope.X, 1f, -gerstSlope.Y).Normalized();
                }

                // Surf velocity is horizontal only.
                velocity += new Vector3(surfVelocity.X, 0f, surfVelocity.Y);
            }
        }

        // All offsets are relative to WaterLevel.
        height = WaterLevel + fftHeight;
    }

    /// <summary>
    /// Height only: the same path as SampleWater, without the normal or the velocity, so the two
    /// agree on height.
    /// </summary>
    public float GetWaveHeight(Vector3 worldPos)
    {
        var horizontal = new Vector2(worldPos.X, worldPos.Z);

        _sampler.Evaluate(
            horizontal,
            _clock,
            _gateAt,
            out float fftHeight,
            out _,
            out _,
            wantNormal: false
        );

        if (_shore != null && _shore.HasBake)
        {
            var baked = _shore.SampleAt(horizontal);
            float baseDepth = baked.Depth;
            if (baseDepth < 9f)
            {
                float probeStep = _shore.ProbeStepAt(horizontal);
                float swash = ShoreSwash.EvaluateAt(
                    horizontal,
                    baseDepth,
                    _time,
                    _swashAmount,
                    _surfHeight,
                    _shore.SampleAt,
                    probeStep
                );
                float effective = baseDepth + swash;
                float surfHeight = ShoreSurf.EvaluateAt(
                    horizontal,
                    effective,
                    _time,
                    _surfHeight,
                    BaseCellSize,
                    _shore.SampleAt,
                    probeStep,
                    out Vector2 _s,
                    out Vector2 _v);
                fftHeight += surfHeight + swash;
                if (effective > 0f)
                {
                    fftHeight = Mathf.Max(-effective * 0.75f, fftHeight);
                }
            }
        }

        return WaterLevel + fftHeight;
    }

    /// <summary>
    /// Prefers the shore mask; without one it uses the world's terrain height, and without a world
    /// the point's own height.
    /// </summary>
    public float GetWaterDepth(Vector3 worldPos)
    {
        if (_shore != null)
        {
            return _shore.DepthAt(new Vector2(worldPos.X, worldPos.Z));
        }

        return WorldRuntime.Current is { } generated
            ? (float)(WaterLevel - generated.HeightAt((float)worldPos.X, (float)worldPos.Z))
            : (float)(WaterLevel - worldPos.Y);
    }

    /// <summary>
    /// Uses baked depth first; a dry point can still be wet when the current swash covers it.
    /// </summary>
    public bool HasWaterAt(Vector3 worldPos)
    {
        float depth = GetWaterDepth(worldPos);
        if (depth > 0f)
        {
            return true;
        }

        // Dry by the bake, but the swash may still cover it.
        if (_shore == null || !_shore.HasBake || _swashAmount <= 0f || depth <= -(_swashAmount + 0.5f))
        {
            return false;
        }

        // Points more than swash plus 0.5 m above water skip the evaluation; with swash 0.06 that
        // is anything above 0.56 m.
        var horizontal = new Vector2(worldPos.X, worldPos.Z);
        float swash = ShoreSwash.EvaluateAt(
            horizontal, depth, _time, _swashAmount, _surfHeight, _shore.SampleAt, _shore.ProbeStepAt(horizontal));
        // Needs at least 2 cm of swash-covered water to count as wet.
        return depth + swash > 0.02f;
    }

    /// <summary>
    /// True once the shore mask exists and has a bake.
    /// </summary>
    public bool ShoreReady => _shore is { HasBake: true };

    /// <summary>
    /// Impact splash where there is water.
    /// </summary>
    public void RegisterSplash(Vector3 worldPos, WaterDisplacement.Impact impact)
    {
        // Zero-radius impacts, and impacts with neither depth nor impulse, are ignored, as are
        // those over dry ground.
        if (impact.Radius <= 0f
            || (impact.Depth == 0f && impact.Impulse == 0f)
            || !HasWaterAt(worldPos))
        {
            return;
        }

        Splash(worldPos, impact.Radius, impact.Depth, impact.Foam, impact.Impulse);
    }

    /// <summary>Impact splash without the water check.</summary>
    public void RegisterSplashOver(Vector3 worldPos, WaterDisplacement.Impact impact)
    {
        // Same filters as RegisterSplash, except the dry-ground check, for callers that have
        // already decided there is water.
        if (impact.Radius <= 0f
            || (impact.Depth == 0f && impact.Impulse == 0f))
        {
            return;
        }

        Splash(worldPos, impact.Radius, impact.Depth, impact.Foam, impact.Impulse);
    }

    /// <summary>
    /// Small impact on the same field. `strength` ~1 for modest foot
    /// contact, lower for wading, higher for plunge/impact.
    /// </summary>
    public void RegisterRipple(Vector3 worldPos, float strength)
    {
        // Skips zero or negative strength and dry points.
        if (strength <= 0f || !HasWaterAt(worldPos))
        {
            return;
        }

        strength = Mathf.Clamp(strength, 0f, 2f);
        // Strength 1 gives radius 0.6 m, height -0.09, foam 0.3 and impulse -0.22; the clamp caps
        // strength at 2, giving a 0.85 m radius.
        Splash(worldPos, 0.35f + 0.25f * strength, -0.09f * strength, 0.3f * strength, -0.22f * strength);
    }

    /// <summary>
    /// Ripple without the water check.
    /// </summary>
    public void RegisterRippleOver(Vector3 worldPos, float strength)
    {
        if (strength <= 0f)
        {
            return;
        }

        strength = Mathf.Clamp(strength, 0f, 2f);
        Splash(worldPos, 0.35f + 0.25f * strength, -0.09f * strength, 0.3f * strength, -0.22f * strength);
    }

    /// <summary>Ripple unless <paramref name="cooldownTimer"/> is still running; returns true if fired.</summary>
    public bool RegisterRippleWithCooldown(
        Vector3 worldPos,
        float strength,
        ref float cooldownTimer,
        float cooldownSec = 0.2f
    )
    {
        // The caller owns the timer and counts it down; the cooldown restarts only when a ripple
        // fires.
        if (cooldownTimer > 0f)
        {
            return false;
        }

        if (strength <= 0f || !HasWaterAt(worldPos))
        {
            return false;
        }

        // A timer that is running, zero strength or dry water all return false and leave the timer
        // as it was.
        RegisterRipple(worldPos, strength);
        cooldownTimer = cooldownSec;
        return true;
    }

    /// <summary>Heavy hull's ephemeral excitation of the one surface.</summary>
    public void RegisterWake(
        Vector3 worldPos,
        Vector3 velocity,
        float width = 2f,
        float intensity = 1f,
        float push = -1f)
    {
        // Dry ground and speeds under 0.25 m/s leave no wake.
        if (!HasWaterAt(worldPos))
        {
            return;
        }

        var v = new Vector2(velocity.X, velocity.Z);
        float speed = (float)v.Length();
        if (speed < 0.25f)
        {
            return;
        }

        // Intensity is held to 0.1..2, and the wash height grows with it.
        intensity = Mathf.Clamp(intensity, 0.1f, 2f);
        float wash = 0.18f * intensity;
        if (push < 0f)
        {
            // Example: intensity 1 at 5 m/s gives wash 0.18 and push 0.18 * 0.6 = 0.108.
            push = wash * (0.3f + speed * 0.06f);
        }

        // Unkeyed, so each call adds a separate 0.2 s source that travels with the velocity; width
        // 2 gives half-extents of 1.2 by 0.7 m.
        Keep(0u, new WaterMover
        {
            Kind = WaterMover.Kinds.Hull,
            Position = new Vector2(worldPos.X, worldPos.Z),
            Forward = v / speed,
            Velocity = v,
            Half = new Vector2(Mathf.Max(width * 0.6f, 0.25f), Mathf.Max(width * 0.35f, 0.2f)),
            Depth = wash,
            Foam = 0.8f * intensity,
            Turbulence = push,
        }, WakeLife);
    }

    /// <summary>
    /// Wake unless <paramref name="cooldownTimer"/> is still running; returns true if fired.
    /// </summary>
    public bool RegisterWakeWithCooldown(
        Vector3 worldPos,
        Vector3 velocity,
        float width,
        float intensity,
        ref float cooldownTimer,
        float cooldownSec = 0.18f,
        float push = -1f)
    {
        if (cooldownTimer > 0f)
        {
            return false;
        }

        if (!HasWaterAt(worldPos))
        {
            return false;
        }

        RegisterWake(worldPos, velocity, width, intensity, push);
        cooldownTimer = cooldownSec;
        return true;
    }

    // Nested clipmap rings; every ring past the first skips the centre the
    // finer one covers.
    private ArrayMesh BuildClipmapMesh()
    {
        // Builds every ring as a full (RingResolution + 1)² vertex grid centred on the origin; the
        // shader displaces the vertices.
        var verts = new System.Collections.Generic.List<Vector3>(65536);
        var custom = new System.Collections.Generic.List<Vector2>(65536);
        var indices = new System.Collections.Generic.List<int>(262144);

        int gridRes = RingResolution;
        // A quarter of the ring on each side; the skipped middle half spans exactly the next finer
        // ring, since that ring has twice as many cells at half the size.
        int halfRes = gridRes / 4;

        for (int lod = 0; lod < LodLevels; lod++)
        {
            // Example: ring 1 has 2 m cells, and its hole from cell 24 to 72 covers -48..48 m,
            // matching ring 0's 96 cells of 1 m.
            float cell = BaseCellSize * (1 << lod);
            float innerExtent = (gridRes * 0.5f) * cell;

            // Grid for ring (gridRes + 1) x (gridRes + 1)
            int n0 = verts.Count;
            for (int z = 0; z <= gridRes; z++)
            {
                for (int x = 0; x <= gridRes; x++)
                {
                    verts.Add(
                        new Vector3(
                            (x - gridRes * 0.5f) * cell,
                            0,
                            (z - gridRes * 0.5f) * cell
                        )
                    );
                    // Each vertex carries its ring's cell size and half-extent in UV, for the
                    // shader to use.
                    custom.Add(new Vector2(cell, innerExtent));
                }
            }

            // Indices
            // inner LOD has no hole, outer LODs have a hole
            for (int z = 0; z < gridRes; z++)
            {
                for (int x = 0; x < gridRes; x++)
                {
                    // Skip the center if this is an outer LOD
                    if (lod > 0)
                    {
                        // Cells inside the finer ring's footprint are skipped; their vertices stay
                        // in the array unused.
                        if (x >= halfRes &&
                            x < gridRes - halfRes &&
                            z >= halfRes &&
                            z < gridRes - halfRes)
                        {
                            continue;
                        }
                    }

                    // Row-major index into this ring's vertices, offset by where the ring starts.
                    int start = n0 + z * (gridRes + 1) + x;
                    int a = start;
                    int b = start + 1;
                    int c = start + (gridRes + 1);
                    int d = c + 1;

                    // Two triangles per cell over the diagonal from a to d.
                    indices.Add(a);
                    indices.Add(d);
                    indices.Add(c);
                    indices.Add(a);
                    indices.Add(b);
                    indices.Add(d);
                }
            }
        }

        var surfaceArray = new Godot.Collections.Array();
        surfaceArray.Resize((int)Mesh.ArrayType.Max);

        // The per-ring data goes in the TexUV slot.
        surfaceArray[(int)Mesh.ArrayType.Vertex] = verts.ToArray();
        surfaceArray[(int)Mesh.ArrayType.TexUV] = custom.ToArray();
        surfaceArray[(int)Mesh.ArrayType.Index] = indices.ToArray();

        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, surfaceArray);

        // With the defaults this gives 13 × 97² = 122317 vertices and 18432 + 12 × 13824 = 184320
        // triangles.
        GD.Print($"[WaterSystem] Clipmap mesh: {verts.Count} verts, {indices.Count / 3} tris.");
        return mesh;
    }

    public override void _ExitTree()
    {
        // Another ocean that has since taken the singleton is left alone.
        if (Instance == this)
        {
            Instance = null;
        }

        // Never let a retired sea keep the world's own height field fogged out.
        RenderingServer.GlobalShaderParameterSet(GlobalWashReach, 0f);
        // The globals and the static fade depth go back to neutral values, so other shaders see no
        // wash or shore rect after this ocean leaves.
        RenderingServer.GlobalShaderParameterSet(GlobalShoreRect, Vector4.Zero);
        WaterShoreMask.FadeDepth = 5f;

        // Texture references are cleared from the material before the GPU pass is disposed below.
        if (_texturesBound)
        {
            _material.SetShaderParameter(ParamOceanReady, 0f);
            _material.SetShaderParameter(ParamDisplacement, default(Variant));
            _material.SetShaderParameter(ParamDerivatives, default(Variant));

            _displacementTex.TextureRdRid = default;
            _derivativesTex.TextureRdRid = default;
            _texturesBound = false;
        }

        if (_interactBound)
        {
            _material.SetShaderParameter(ParamInteractReady, 0f);
            _material.SetShaderParameter(ParamInteractSurface, default(Variant));
            _interactTex.TextureRdRid = default;
            _interactBound = false;
        }

        // Compute resources are released last, after nothing in the material refers to them.
        _gpu?.Dispose();
        _gpu = null;
        _interact?.Dispose();
        _interact = null;
    }

    /// <summary>
    /// One timed interaction source: Key 0 means unkeyed, and Born and Until are _clock times in
    /// seconds.
    /// </summary>
    private struct Source
    {
        public ulong Key;
        public WaterMover Mover;
        public double Born;
        public double Until;
    }
}
