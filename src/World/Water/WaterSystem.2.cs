/*
 * Runs the endless ocean each frame and answers gameplay queries about it. _Ready creates the
 * shore mask, the shader material and the clipmap mesh. It then builds a first spectrum
 * synchronously and hands it to the CPU sampler and, when compute is supported, to the GPU. Each
 * _Process snaps the mesh under the camera, smooths the weather wind and starts or adopts a
 * background spectrum rebuild. It also advances the sampler, dispatches the GPU, binds its output
 * textures once they are ready, feeds short-lived hull, churn, wake and splash movers to the
 * interaction step, and pushes all uniforms. Height, normal and depth queries go through the
 * sampler and the shore bake, and _ExitTree unbinds textures and resets the global parameters.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Weather;

//=========================================================================
// Endless ocean
//
// Open sea, swells, wind-dependent crest foam. The wave spectrum is built
// from the weather's wind (OceanSpectrum). OceanSampler evaluates it on the
// CPU for gameplay and buoyancy, and OceanCompute runs it on the GPU for the
// rendered displacement. This class does the scene management: the shore
// mask, the shader material and mesh, the uniform handshake, and surface
// interactions (hulls, churn, splashes, wakes).
//
// The surface is a finite LOD clipmap: {LodLevels} rings of a {RingResolution}²
// grid, each ring twice the last, centred on the camera and snapped to twice
// the finest cell size.
//
// Depth and shore queries use the bake held by WaterShoreMask, falling back
// to the terrain.
//
// Timestep: _Process(delta), clamped to 0.1 s per frame.
//=========================================================================

namespace Zalteno.Core.World.Water;

public partial class WaterSystem : WaterVolume
{
    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only while it still points at this node.
    /// </summary>
    public static WaterSystem Instance { get; private set; }

    /// <summary>
    /// Yields null until _Process has bound the GPU output RIDs, so callers can test for null
    /// before sampling.
    /// </summary>
    public Texture2DArrayRD DisplacementTexture => _texturesBound ? _displacementTex : null;

    // WaterVolume implementation. SurfaceY is an alias of the calm water level.
    [Export] public float WaterLevel;

    /// <summary>
    /// Each ring is a RingResolution-cell square grid. Outer rings skip a centre of res − 2·(res/4)
    /// cells, which is 48 cells at 96: at double cell size that matches the 96-cell width of the
    /// next finer ring.
    /// </summary>
    [Export] public int RingResolution = 96;
    [Export] public int LodLevels = 13;
    [Export] public float BaseCellSize = 1f;
    /// <summary>
    /// Copied into the sampler every frame and passed to each GPU dispatch, so the CPU and GPU
    /// surfaces share one horizontal displacement scale.
    /// </summary>
    [Export] public float Choppiness = 0.9f;
    /// <summary>
    /// Only the GPU dispatch consumes this.
    /// </summary>
    [Export] public float FoamRecovery = 0.35f;

    /// <summary>
    /// The setter writes WaterLevel, but the mesh only picks up the new height at the next
    /// _Process.
    /// </summary>
    public override float SurfaceY { get => WaterLevel; protected set => WaterLevel = value; }

    /// <summary>
    /// Measured from the displaced surface, not the calm level: surface at 0.4 and point at −1.6
    /// gives 2.0, and a negative result means the point is above the water.
    /// </summary>
    public override float DepthAt(Vector3 globalPoint) => GetWaveHeight(globalPoint) - globalPoint.Y;

    #region Wind response
    // Foam threshold at the crest as a function of wind speed (m/s). Lower
    // means more foam: it is lowest at 14 m/s and rises again towards 28.
    // Piecewise-linear, clamped to the end values outside the curve.
    static readonly Vector2[] FoamCurve =
    {
        new(0f, 0.8f), new(5f, 0.77f),
        new(8f, 0.61f), new(10f, 0.52f), new(14f, 0.42f),
        new(20f, 0.55f), new(28f, 0.78f),
    };

    /// <summary>
    /// Linear between the two bracketing keys. For example wind 12 falls between (10, 0.52) and
    /// (14, 0.42), giving t = 0.5 and a threshold of 0.47.
    /// </summary>
    static float FoamThreshold(float wind)
    {
        if (wind <= FoamCurve[0].X) return FoamCurve[0].Y;
        for (int i = 1; i < FoamCurve.Length; i++)
        {
            if (wind <= FoamCurve[i].X)
            {
                var a = FoamCurve[i - 1];
                var b = FoamCurve[i];
                return Mathf.Lerp(a.Y, b.Y, (wind - a.X) / (b.X - a.X));
            }
        }
        return FoamCurve[^1].Y;
    }
    #endregion

    #region Constants
    /// <summary>
    /// These strings must match uniform names in Water.gdshader, or SetShaderParameter has no
    /// effect.
    /// </summary>
    const string ParamTime = "time";
    const string ParamDisplacement = "ocean_displacement";
    const string ParamDerivatives = "ocean_derivatives";
    const string ParamCascadeLengths = "cascade_lengths";
    const string ParamOceanReady = "ocean_ready";
    const string ParamFoamThreshold = "foam_threshold";

    const string ParamShoreMap = "shore_map";
    const string ParamShoreCenter = "shore_center";
    const string ParamShoreCoverage = "shore_coverage";
    const string ParamShoreValid = "shore_valid";
    const string ParamWaveFadeDepth = "wave_fade_depth";
    const string ParamSwashAmount = "swash_amount";
    /// <summary>
    /// Set through RenderingServer rather than this material, so any shader using these global
    /// uniforms sees the same values.
    /// </summary>
    static readonly StringName GlobalWashReach = "shore_wash_reach";
    static readonly StringName GlobalShoreMap = "shore_depth_map";
    static readonly StringName GlobalShoreRect = "shore_depth_rect";

    const string ParamSunDirection = "sun_direction";
    const string ParamSunColor = "sun_color";
    const string ParamHorizonColor = "horizon_color";
    const string ParamWindSpeedMs = "wind_speed_ms";
    const string ParamWindDirection = "wind_direction";
    const string ParamWindGust = "wind_gust";
    const string ParamMeshBaseCell = "mesh_base_cell";
    const string ParamMeshCellSlope = "mesh_cell_slope";
    const string ParamInteractSurface = "interact_surface";
    const string ParamInteractOrigin = "interact_origin";
    const string ParamInteractExtent = "interact_extent";
    const string ParamInteractReady = "interact_ready";
    const string ParamFoamTexture = "foam_texture";
    /// <summary>
    /// Read once at type initialisation from the user arguments; when present, StepInteraction
    /// calls Probe every two seconds.
    /// </summary>
    static readonly bool ProbeInteraction = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--interact-probe") >= 0;

    /// <summary>
    /// Used whenever there is no CelestialController, no sun light or no environment to read from.
    /// </summary>
    static readonly Vector3 DefaultSunDirection = new Vector3(0.5f, 0.75f, 0.4f).Normalized();
    static readonly Vector3 DefaultSunColor = new Vector3(1.0f, 0.95f, 0.85f);
    static readonly Vector3 DefaultHorizonColor = new Vector3(0.65f, 0.75f, 0.86f);

    /// <summary>
    /// Rebuilds need a relative wind drift of 0.5 % plus 0.01 m/s, or 0.01 rad of turn, and at
    /// least 0.25 s since the last adoption. Weather wind is eased in with a 15 s time constant.
    /// </summary>
    const float SpectrumWindTolerance = 0.005f;
    const float SpectrumAngleTolerance = 0.01f;
    const double SpectrumMinInterval = 0.25;
    const float WindResponseSeconds = 15f;
    #endregion

    #region State
    // Shore attenuation of the swell; passes everything until _Ready wires
    // it to the shore mask.
    private Func<Vector2, float> _gateAt = _ => 1f;
    // Wind of the last adopted spectrum; rebuilds are gated against it.
    // Seeded to -1 purely as a defence: _Ready adopts a synchronously built
    // spectrum directly.
    private float _builtWind = -1f;
    private float _builtAngle;
    private readonly Texture2DArrayRD _interactTex = new();
    /// <summary>
    /// Persistent hull, churn and wake entries. When all 48 are in use, Keep overwrites the one
    /// that expires soonest.
    /// </summary>
    private readonly Source[] _sources = new Source[48];
    /// <summary>
    /// Splashes last one frame: they are queued here, consumed by the next StepInteraction, and
    /// dropped once 16 are queued.
    /// </summary>
    private readonly WaterMover[] _splashes = new WaterMover[16];
    private const int MaxSplashes = 16;
    private int _sourceCount;
    private int _splashCount;
    /// <summary>
    /// Scratch list reused every frame; at most 48 movers, splashes first, reach the interaction
    /// step.
    /// </summary>
    private readonly WaterMover[] _stepMovers = new WaterMover[48];
    /// <summary>
    /// A hull or churn source disappears unless its caller re-registers it within 0.12 s; a wake
    /// lasts 0.2 s.
    /// </summary>
    private const float SourceLife = 0.12f;
    private const float WakeLife = 0.2f;
    /// <summary>
    /// AdoptSpectrum overwrites this; the negative seed lets the interval gate pass if nothing has
    /// been adopted yet.
    /// </summary>
    private double _lastSpectrumBuild = -10d;
    private float _probeIn = 2f;
    /// <summary>
    /// _Ready clears this after seeding the smoothed wind, so UpdateSpectrum eases towards the
    /// weather from the first frame instead of snapping.
    /// </summary>
    private bool _firstSpectrumUpdate = true;
    private WaterInteraction _interact;
    private bool _interactBound;
    public bool ShoreReady => _shore is { HasBake: true };
    /// <summary>
    /// Three reusable spectrum buffers, so a background build can fill one while the sampler and
    /// GPU still hold others.
    /// </summary>
    private readonly float[][] _spectrumRing = new float[3][];

    private MeshInstance3D _meshInstance;
    private ShaderMaterial _material;
    private WaterShoreMask _shore;
    private OceanCompute _gpu;
    private readonly OceanSampler _sampler = new();
    private readonly Texture2DArrayRD _displacementTex = new();
    private readonly Texture2DArrayRD _derivativesTex = new();
    private bool _texturesBound;
    /// <summary>
    /// Both advance by the clamped dt. The double _clock drives the sampler, source ages and build
    /// intervals, while the float _time only feeds the shader.
    /// </summary>
    private double _clock;
    private float _time;
    /// <summary>
    /// At most one build is in flight. _jobWind and _jobAngle record its inputs so adoption stores
    /// what the spectrum was really built from.
    /// </summary>
    private Task<float[]> _spectrumJob;
    private float _washReach;
    /// <summary>
    /// Latest adopted spectrum, kept so _Ready can hand it to OceanCompute, which is created after
    /// the first adoption.
    /// </summary>
    private float[] _pendingGpuSpectrum;
    private float _jobWind;
    private float _jobAngle;
    private float _smoothedWind = 5.5f;
    private float _smoothedWindAngle;
    #endregion

    /// <summary>
    /// Key lets a caller refresh its own entry, and key 0 never matches. Born is the registration
    /// time used to move the mover forward along its velocity, and Until is its expiry on _clock.
    /// </summary>
    private struct Source
    {
        public ulong Key;
        public WaterMover Mover;
        public double Born;
        public double Until;
    }

    /// <summary>
    /// The mesh origin moves in 2 m steps by default. With focus X = 7.3, round(3.65) = 4 puts the
    /// origin at 8.
    /// </summary>
    private float SnapStep => BaseCellSize * 2f;

    /// <summary>
    /// Half-width of the coarsest ring: 96 · 0.5 · 1 · 4096 = 196608 m with the defaults. It sizes
    /// the custom AABB and the start-up log.
    /// </summary>
    private float ClipmapExtent => RingResolution * 0.5f * BaseCellSize * (1 << (LodLevels - 1));

    internal ShaderMaterial Material => _material;

    /// <summary>
    /// While set, queued splashes are discarded and nothing is stepped; sources stay in the array
    /// and are pruned by expiry once stepping resumes.
    /// </summary>
    internal bool InteractionPaused { get; set; }

    public override void _Ready()
    {
        Instance = this;
        // Nothing is built headless, so _shore stays null and GetWaterDepth uses its terrain
        // fallback.
        if (LaunchOptions.Headless)
        {
            SetProcess(false);
            return;
        }

        // Created first because its texture is handed to the material and the global shore map
        // just below.
        _shore = new WaterShoreMask(WaterLevel) { Name = "ShoreMask" };
        AddChild(_shore);

        _material = new ShaderMaterial
        {
            Shader = ResourceLoader.Load<Shader>("res://Assets/Shaders/Water/Water.gdshader"),
        };
        // Vertices are moved in the shader and the node jumps between snapped positions, so
        // culling uses a fixed box of the full clipmap ±50 m and physics interpolation is off.
        _meshInstance = new MeshInstance3D
        {
            Name = "WaterMesh",
            PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off,
            Mesh = BuildClipmapMesh(),
            MaterialOverride = _material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            GIMode = GeometryInstance3D.GIModeEnum.Disabled,
            CustomAabb = new Aabb(
                new Vector3(-ClipmapExtent, -50f, -ClipmapExtent),
                new Vector3(ClipmapExtent * 2f, 100f, ClipmapExtent * 2f)),
        };
        AddChild(_meshInstance);
        AddChild(new UnderwaterEffect { Name = "UnderwaterEffect" });
        AddChild(new WaterHullMask(_material));

        // 3072 is also the extent written into the global shore rect in UpdateShore; the two must
        // agree.
        _material.SetShaderParameter(ParamShoreCoverage, 3072f);
        _material.SetShaderParameter(ParamWaveFadeDepth, 5f);
        _material.SetShaderParameter(ParamShoreMap, _shore.Texture);
        RenderingServer.GlobalShaderParameterSet(GlobalShoreMap, _shore.Texture);
        _material.SetShaderParameter(ParamMeshBaseCell, BaseCellSize);
        _material.SetShaderParameter(ParamMeshCellSlope, 2f / RingResolution);
        var cascadeLengths = new Vector3(OceanSpectrum.Lengths[0], OceanSpectrum.Lengths[1], OceanSpectrum.Lengths[2]);
        _material.SetShaderParameter(ParamCascadeLengths, cascadeLengths);
        _material.SetShaderParameter(ParamOceanReady, 0f);
        _material.SetShaderParameter(ParamInteractReady, 0f);
        _material.SetShaderParameter(ParamInteractExtent, new Vector2(WaterInteraction.Extent(0), WaterInteraction.Extent(1)));

        // From here on sampler queries damp the swell by the shore mask's attenuation at each
        // point.
        _gateAt = p => _shore != null ? _shore.AttenuationAt(p) : 1f;

        // Seeding the smoothed wind from the current weather and building synchronously gives the
        // sampler a spectrum before the first query. A null target buffer is passed here, unlike
        // the background builds, which pass a ring buffer.
        var weather = WeatherManager.Instance;
        float wind = weather != null ? weather.WindEffectiveSpeed : 5.5f;
        float angle = weather != null ? Mathf.DegToRad(weather.WindAngleDegrees) : 0f;
        _smoothedWind = wind;
        _smoothedWindAngle = angle;
        _firstSpectrumUpdate = false;
        AdoptSpectrum(OceanSpectrum.Build(wind, angle, null), wind, angle);
        _sampler.Choppiness = Choppiness;
        _sampler.BuildNow(_clock);

        // Without compute support ocean_ready stays 0, and _interact stays null, so Keep and
        // Splash return early.
        if (OceanCompute.Supported)
        {
            _gpu = new OceanCompute();
            _gpu.SetSpectrum(_pendingGpuSpectrum);
            _gpu.Initialize();
            _interact = new WaterInteraction();
            _interact.Initialize();
            _material.SetShaderParameter(ParamFoamTexture, FoamTexture.Get());
        }

        GD.Print($"[WaterSystem] Endless ocean ready | {LodLevels} LOD levels, {ClipmapExtent:F0}m radius, FFT 3x256² " +
                 $"(GPU {(_gpu != null ? "on" : "off")}), wind {wind:0.0} m/s.");
    }

    /// <summary>
    /// Records the inputs so UpdateSpectrum measures drift from this spectrum, and restarts the
    /// 0.25 s interval.
    /// </summary>
    private void AdoptSpectrum(float[] h0, float wind, float angle)
    {
        _builtWind = wind;
        _builtAngle = angle;
        _lastSpectrumBuild = _clock;
        _sampler.SetSpectrum(h0);
        _pendingGpuSpectrum = h0;
        _gpu?.SetSpectrum(h0);
    }

    public override void _Process(double delta)
    {
        // A 0.5 s hitch advances time by only 0.1 s.
        float dt = Mathf.Min((float)delta, 0.1f);
        _time += dt;
        _clock += dt;

        Camera3D camera = GetViewport()?.GetCamera3D();
        Vector3 focus = camera != null ? camera.GlobalPosition : GlobalPosition;
        _shore.Update(focus);

        float step = SnapStep;
        _meshInstance.GlobalPosition = new Vector3(
            Mathf.Round(focus.X / step) * step,
            WaterLevel,
            Mathf.Round(focus.Z / step) * step);

        // Spectrum adoption runs before the sampler update so a newly adopted spectrum is used in
        // this same frame.
        UpdateSpectrum(dt);
        _sampler.Choppiness = Choppiness;
        _sampler.Update(_clock);
        UpdateShore(dt);

        if (_gpu != null)
        {
            // The GPU receives time wrapped at 400 s, while the CPU sampler is given the unwrapped
            // _clock.
            _gpu.Dispatch((float)(_clock % 400d), dt, Choppiness, FoamRecovery);
            // Binding happens once, on the first frame the GPU reports ready, and it also switches
            // ocean_ready to 1.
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

        StepInteraction(focus, dt);
        PushUniforms();
    }

    private void StepInteraction(Vector3 focus, float dt)
    {
        // Splashes queued while paused are dropped rather than replayed later.
        if (_interact == null || InteractionPaused)
        {
            _splashCount = 0;
            return;
        }

        if (!_interactBound && _interact.Ready)
        {
            _interactTex.TextureRdRid = _interact.SurfaceRid;
            _material.SetShaderParameter(ParamInteractSurface, _interactTex);
            _material.SetShaderParameter(ParamInteractReady, 1f);
            if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--interact-debug") >= 0)
                _material.SetShaderParameter("interact_debug", 1f);
            _interactBound = true;
        }

        // Movers count only within half the level-1 extent plus 20 m of the focus; distances are
        // compared squared.
        float range = WaterInteraction.Extent(1) * 0.5f + 20f;
        var centre = new Vector2(focus.X, focus.Z);
        int count = 0;

        for (int i = 0; i < _splashCount && count < _stepMovers.Length; i++)
        {
            if (_splashes[i].Position.DistanceSquaredTo(centre) < range * range)
                _stepMovers[count++] = _splashes[i];
        }
        _splashCount = 0;

        int alive = 0;
        for (int i = 0; i < _sourceCount; i++)
        {
            Source source = _sources[i];
            // Expired entries are compacted away in place: live ones slide down to index alive.
            if (source.Until < _clock) continue;

            _sources[alive++] = source;
            WaterMover mover = source.Mover;
            // WaterMover is a value type, so only the local copy moves and the stored entry keeps
            // its registration position. At 5 m/s and 0.1 s old, it is passed 0.5 m ahead.
            mover.Position += mover.Velocity * (float)(_clock - source.Born);
            if (count < _stepMovers.Length && mover.Position.DistanceSquaredTo(centre) < range * range)
                _stepMovers[count++] = mover;
        }
        _sourceCount = alive;

        _interact.Step(focus, dt, _stepMovers.AsSpan(0, count));

        if (ProbeInteraction && _interact.Ready)
        {
            if ((_probeIn -= dt) <= 0f)
            {
                _probeIn = 2f;
                Probe(count);
            }
        }
    }

    /// <summary>
    /// Reads each of the two levels as four floats per cell (height, slope x, slope z, foam) and
    /// writes a 512² PNG. Red is height·12 above zero, blue is height below zero and green is foam.
    /// The report gives maxima and the foamed area, counted as cells above 0.1 times the cell size
    /// squared.
    /// </summary>
    private void Probe(int movers)
    {
        var report = new StringBuilder($"[interact] movers={movers}");
        for (int level = 0; level < 2; level++)
        {
            float[] surface = _interact.ReadSurface(level);
            float maxHeight = 0f;
            float maxSlope = 0f;
            float maxFoam = 0f;
            float foamedCells = 0f;
            for (int k = 0; k < surface.Length; k += 4)
            {
                maxHeight = Mathf.Max(maxHeight, Mathf.Abs(surface[k]));
                maxSlope = Mathf.Max(maxSlope, new Vector2(surface[k + 1], surface[k + 2]).Length());
                maxFoam = Mathf.Max(maxFoam, surface[k + 3]);
                foamedCells += surface[k + 3] > 0.1f ? 1f : 0f;
            }

            Image image = Image.CreateEmpty(512, 512, false, Image.Format.Rgb8);
            for (int y = 0; y < 512; y++)
            {
                for (int x = 0; x < 512; x++)
                {
                    int index = (y * 512 + x) * 4;
                    float height = surface[index] * 12f;
                    image.SetPixel(x, y, new Color(
                        Mathf.Clamp(height, 0f, 1f),
                        Mathf.Clamp(surface[index + 3], 0f, 1f),
                        Mathf.Clamp(-height, 0f, 1f),
                        1f));
                }
            }
            image.SavePng($"user://interact_L{level}.png");

            float cell = WaterInteraction.Cells[level];
            report.Append($" | L{level}: |h|max={maxHeight:0.000} m slope={maxSlope:0.000} foam={maxFoam:0.00} foamed={foamedCells * cell * cell:0} m2");
        }
        GD.Print(report.ToString());
    }

    /// <summary>
    /// A matching non-zero key overwrites its entry and resets Born. Key 0, or an unknown key,
    /// takes a new slot, or the soonest-expiring slot once all 48 are used.
    /// </summary>
    private void Keep(ulong key, in WaterMover mover, float life)
    {
        if (_interact == null) return;

        int slot = -1;
        if (key != 0ul)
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
            if (_sourceCount < _sources.Length)
            {
                slot = _sourceCount++;
            }
            else
            {
                slot = 0;
                for (int i = 1; i < _sourceCount; i++)
                {
                    if (_sources[i].Until < _sources[slot].Until)
                        slot = i;
                }
            }
        }

        _sources[slot] = new Source { Key = key, Mover = mover, Born = _clock, Until = _clock + life };
    }

    /// <summary>
    /// A forward vector with no horizontal part falls back to Vector2.Up; half extents are floored
    /// at 0.2 m.
    /// </summary>
    public void AddHull(ulong key, Vector3 centre, Vector3 forward, Vector3 velocity, float halfLength, float halfWidth, float depth, float foam)
    {
        var heading = new Vector2(forward.X, forward.Z);
        heading = heading.LengthSquared() > 1e-06f ? heading.Normalized() : Vector2.Up;

        var mover = default(WaterMover);
        mover.Kind = WaterMover.Kinds.Hull;
        mover.Position = new Vector2(centre.X, centre.Z);
        mover.Forward = heading;
        mover.Velocity = new Vector2(velocity.X, velocity.Z);
        mover.Half = new Vector2(Mathf.Max(halfLength, 0.2f), Mathf.Max(halfWidth, 0.2f));
        mover.Depth = depth;
        mover.Foam = foam;
        Keep(key, in mover, SourceLife);
    }

    /// <summary>
    /// Half.X carries the radius and Half.Y is unused for churn.
    /// </summary>
    public void AddChurn(ulong key, Vector3 at, Vector3 velocity, float radius, float foam, float turbulence)
    {
        var mover = default(WaterMover);
        mover.Kind = WaterMover.Kinds.Churn;
        mover.Position = new Vector2(at.X, at.Z);
        mover.Velocity = new Vector2(velocity.X, velocity.Z);
        mover.Half = new Vector2(Mathf.Max(radius, 0.2f), 0f);
        mover.Foam = foam;
        mover.Turbulence = turbulence;
        Keep(key, in mover, SourceLife);
    }

    private void Splash(Vector3 at, float radius, float height, float foam)
    {
        if (_interact == null || _splashCount >= _splashes.Length) return;

        _splashes[_splashCount++] = new WaterMover
        {
            Kind = WaterMover.Kinds.Splash,
            Position = new Vector2(at.X, at.Z),
            Half = new Vector2(radius, 0f),
            Depth = height,
            Foam = foam,
        };
    }

    /// <summary>
    /// Shore fade and swash follow the smoothed wind, and wash reach is integrated over time
    /// through ShoreSwash.Reach. FadeDepth is a static on WaterShoreMask, and the w component of
    /// the rect flags whether a bake exists.
    /// </summary>
    private void UpdateShore(float delta)
    {
        float fadeDepth = ShoreSwash.FadeDepth(_smoothedWind);
        float swash = ShoreSwash.Amount(_smoothedWind);
        _washReach = ShoreSwash.Reach(_washReach, swash, delta);

        WaterShoreMask.FadeDepth = fadeDepth;
        _material.SetShaderParameter(ParamWaveFadeDepth, fadeDepth);
        _material.SetShaderParameter(ParamSwashAmount, swash);
        RenderingServer.GlobalShaderParameterSet(GlobalWashReach, _washReach);
        RenderingServer.GlobalShaderParameterSet(GlobalShoreRect,
            new Vector4(_shore.Center.X, _shore.Center.Y, 3072f, _shore.HasBake ? 1f : 0f));
    }

    /// <summary>
    /// Exponential easing: blend = 1 − e^(−dt/15), about 0.0011 at 60 fps. After 15 s a step change
    /// in wind is about 63 % absorbed.
    /// </summary>
    private void UpdateSpectrum(float delta)
    {
        var weather = WeatherManager.Instance;
        float targetWind = weather != null ? weather.WindEffectiveSpeed : 5.5f;
        float targetAngle = weather != null ? Mathf.DegToRad(weather.WindAngleDegrees) : 0f;

        if (_firstSpectrumUpdate)
        {
            _smoothedWind = targetWind;
            _smoothedWindAngle = targetAngle;
            _firstSpectrumUpdate = false;
        }
        else
        {
            float blend = 1f - Mathf.Exp(-delta / WindResponseSeconds);
            _smoothedWind = Mathf.Lerp(_smoothedWind, targetWind, blend);
            _smoothedWindAngle = Mathf.LerpAngle(_smoothedWindAngle, targetAngle, blend);
        }

        if (_spectrumJob != null)
        {
            // While a build runs, smoothing continues but no second build starts.
            if (!_spectrumJob.IsCompleted) return;

            if (_spectrumJob.IsCompletedSuccessfully)
                AdoptSpectrum(_spectrumJob.Result, _jobWind, _jobAngle);
            else
                GD.PrintErr("[WaterSystem] spectrum build failed: " + _spectrumJob.Exception?.GetBaseException().Message);
            _spectrumJob = null;
        }

        // With a built wind of 10 m/s, a rebuild needs a drift above 10·0.005 + 0.01 = 0.06 m/s.
        bool windChanged = Mathf.Abs(_smoothedWind - _builtWind) > _builtWind * SpectrumWindTolerance + 0.01f;
        bool angleChanged = Mathf.Abs(Mathf.AngleDifference(_builtAngle, _smoothedWindAngle)) > SpectrumAngleTolerance;
        if ((windChanged || angleChanged) && _clock - _lastSpectrumBuild >= SpectrumMinInterval)
        {
            float wind = _jobWind = _smoothedWind;
            float angle = _jobAngle = _smoothedWindAngle;
            // This may be null when all three ring buffers are still held.
            float[] into = FreeSpectrumBuffer();
            _spectrumJob = Task.Run(() => OceanSpectrum.Build(wind, angle, into));
        }
    }

    /// <summary>
    /// Buffers of 786432 floats are allocated lazily. One counts as free when neither the sampler
    /// nor the GPU holds it; since only one job runs at a time, no other owner needs checking.
    /// </summary>
    float[] FreeSpectrumBuffer()
    {
        for (int i = 0; i < _spectrumRing.Length; i++)
        {
            float[] buffer = _spectrumRing[i];
            if (buffer == null) return _spectrumRing[i] = new float[786432];
            if (!_sampler.Holds(buffer) && _gpu?.Holds(buffer) != true) return buffer;
        }
        return null; // all three still in use
    }

    /// <summary>
    /// Called every frame after the GPU and interaction steps, so the shader sees this frame's
    /// time, shore centre, lighting and interaction origin.
    /// </summary>
    private void PushUniforms()
    {
        _material.SetShaderParameter(ParamTime, _time);
        _material.SetShaderParameter(ParamShoreCenter, _shore.Center);
        _material.SetShaderParameter(ParamShoreValid, _shore.HasBake ? 1f : 0f);

        Vector3 sunDirection = DefaultSunDirection;
        Vector3 sunColor = DefaultSunColor;
        Vector3 horizonColor = DefaultHorizonColor;
        var celestial = CelestialController.Instance;
        if (celestial != null)
        {
            if (celestial.SunLight != null)
            {
                sunDirection = -celestial.SunDirection.Normalized();
                // Sun colour is scaled by energy, so the uniform can exceed 1.
                Color sun = celestial.SunColor * celestial.SunEnergy;
                sunColor = new Vector3(sun.R, sun.G, sun.B);
            }
            if (celestial.EnvironmentRef?.Environment != null)
            {
                Color fog = celestial.EnvironmentRef.Environment.FogLightColor;
                horizonColor = new Vector3(fog.R, fog.G, fog.B);
            }
        }

        _material.SetShaderParameter(ParamSunDirection, sunDirection);
        _material.SetShaderParameter(ParamSunColor, sunColor);
        _material.SetShaderParameter(ParamHorizonColor, horizonColor);
        _material.SetShaderParameter(ParamWindSpeedMs, _smoothedWind);
        _material.SetShaderParameter(ParamFoamThreshold, FoamThreshold(_smoothedWind));
        _material.SetShaderParameter(ParamWindDirection, new Vector2(Mathf.Cos(_smoothedWindAngle), Mathf.Sin(_smoothedWindAngle)));
        _material.SetShaderParameter(ParamWindGust, WeatherManager.Instance?.LiveGust ?? 0f);

        // The interaction origin follows the focus, so it is re-sent every frame to the material
        // and to the world's water.
        if (_interactBound && _interact != null)
        {
            _material.SetShaderParameter(ParamInteractOrigin, _interact.Origin);
            WorldRuntime.Current?.Water?.PushInteraction(_interactTex, _interact.Origin,
                new Vector2(WaterInteraction.Extent(0), WaterInteraction.Extent(1)), true);
        }
    }

    /// <summary>
    /// Full evaluation with normal and surface velocity. GetWaveHeight passes false and discards
    /// both.
    /// </summary>
    public void SampleWater(Vector3 worldPos, out float height, out Vector3 normal, out Vector3 velocity)
    {
        var point = new Vector2(worldPos.X, worldPos.Z);
        _sampler.Evaluate(point, _clock, _gateAt, out float offset, out normal, out velocity, true);
        height = WaterLevel + offset;
    }

    public float GetWaveHeight(Vector3 worldPos)
    {
        _sampler.Evaluate(new Vector2(worldPos.X, worldPos.Z), _clock, _gateAt, out float offset, out Vector3 _, out Vector3 _, false);
        return WaterLevel + offset;
    }

    /// <summary>
    /// Depth of the seabed below the calm level, ignoring waves. It uses the shore bake first, then
    /// the terrain height, and last the point's own Y.
    /// </summary>
    public float GetWaterDepth(Vector3 worldPos)
    {
        if (_shore != null)
            return _shore.DepthAt(new Vector2(worldPos.X, worldPos.Z));

        WorldRuntime world = WorldRuntime.Current;
        if (world == null)
            return WaterLevel - worldPos.Y;
        return WaterLevel - world.HeightAt(worldPos.X, worldPos.Z);
    }

    public bool HasWaterAt(Vector3 worldPos) => GetWaterDepth(worldPos) > 0f;

    /// <summary>
    /// Strength is clamped to [0, 2]. Strength 1 gives a 0.6 m radius, −0.09 m height and 0.3 foam.
    /// </summary>
    public void RegisterRipple(Vector3 worldPos, float strength)
    {
        if (strength <= 0f || !HasWaterAt(worldPos)) return;

        strength = Mathf.Clamp(strength, 0f, 2f);
        Splash(worldPos, 0.35f + 0.25f * strength, -0.09f * strength, 0.3f * strength);
    }

    /// <summary>
    /// The caller owns and counts down the timer; it is reset only when a ripple was actually
    /// registered.
    /// </summary>
    public bool RegisterRippleWithCooldown(Vector3 worldPos, float strength, ref float cooldownTimer, float cooldownSec = 0.2f)
    {
        if (cooldownTimer > 0f) return false;
        if (strength <= 0f || !HasWaterAt(worldPos)) return false;

        RegisterRipple(worldPos, strength);
        cooldownTimer = cooldownSec;
        return true;
    }

    /// <summary>
    /// Slower than 0.25 m/s is ignored. Width 2 gives half extents of 1.2 × 0.7 m, and key 0 makes
    /// every call a new source.
    /// </summary>
    public void RegisterWake(Vector3 worldPos, Vector3 velocity, float width = 2f, float intensity = 1f)
    {
        if (!HasWaterAt(worldPos)) return;

        var flat = new Vector2(velocity.X, velocity.Z);
        float speed = flat.Length();
        if (speed < 0.25f) return;

        intensity = Mathf.Clamp(intensity, 0.1f, 2f);
        var mover = default(WaterMover);
        mover.Kind = WaterMover.Kinds.Hull;
        mover.Position = new Vector2(worldPos.X, worldPos.Z);
        mover.Forward = flat / speed;
        mover.Velocity = flat;
        mover.Half = new Vector2(Mathf.Max(width * 0.6f, 0.3f), Mathf.Max(width * 0.35f, 0.25f));
        mover.Depth = 0.18f * intensity;
        mover.Foam = 0.8f * intensity;
        Keep(0ul, in mover, WakeLife);
    }

    public bool RegisterWakeWithCooldown(Vector3 worldPos, Vector3 velocity, float width, float intensity, ref float cooldownTimer, float cooldownSec = 0.18f)
    {
        if (cooldownTimer > 0f) return false;
        if (!HasWaterAt(worldPos)) return false;

        RegisterWake(worldPos, velocity, width, intensity);
        cooldownTimer = cooldownSec;
        return true;
    }

    /// <summary>
    /// Each level adds (res+1)² vertices, 122317 in total for 13 levels at 96. The level-0 ring is
    /// a full 9216-cell grid and each outer ring is 6912 cells, giving 184320 triangles with the
    /// defaults.
    /// </summary>
    private ArrayMesh BuildClipmapMesh()
    {
        var vertices = new List<Vector3>(65536);
        var uvs = new List<Vector2>(65536);
        var indices = new List<int>(262144);
        int res = RingResolution;
        int quarter = res / 4;

        for (int level = 0; level < LodLevels; level++)
        {
            float cell = BaseCellSize * (1 << level);
            float halfExtent = res * 0.5f * cell;
            int start = vertices.Count;

            for (int z = 0; z <= res; z++)
            {
                for (int x = 0; x <= res; x++)
                {
                    vertices.Add(new Vector3((x - res * 0.5f) * cell, 0f, (z - res * 0.5f) * cell));
                    // UV carries this level's cell size and half extent to every vertex rather
                    // than a texture coordinate.
                    uvs.Add(new Vector2(cell, halfExtent));
                }
            }

            for (int z = 0; z < res; z++)
            {
                for (int x = 0; x < res; x++)
                {
                    // Outer rings leave a hole where the finer ring sits.
                    if (level > 0 && x >= quarter && x < res - quarter && z >= quarter && z < res - quarter)
                        continue;

                    // Two triangles per cell, wound i00-i11-i01 and i00-i10-i11.
                    int i00 = start + z * (res + 1) + x;
                    int i10 = i00 + 1;
                    int i01 = i00 + (res + 1);
                    int i11 = i01 + 1;
                    indices.Add(i00);
                    indices.Add(i11);
                    indices.Add(i01);
                    indices.Add(i00);
                    indices.Add(i10);
                    indices.Add(i11);
                }
            }
        }

        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices.ToArray();
        arrays[(int)Mesh.ArrayType.TexUV] = uvs.ToArray();
        arrays[(int)Mesh.ArrayType.Index] = indices.ToArray();

        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        GD.Print($"[WaterSystem] Clipmap mesh: {vertices.Count} verts, {indices.Count / 3} tris.");
        return mesh;
    }

    /// <summary>
    /// Resets the globals and the static FadeDepth, and unbinds textures from the material before
    /// disposing the GPU and interaction resources that own their RIDs.
    /// </summary>
    public override void _ExitTree()
    {
        if (Instance == this)
            Instance = null;

        RenderingServer.GlobalShaderParameterSet(GlobalWashReach, 0f);
        RenderingServer.GlobalShaderParameterSet(GlobalShoreRect, Vector4.Zero);
        WaterShoreMask.FadeDepth = 5f;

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

        _gpu?.Dispose();
        _gpu = null;
        _interact?.Dispose();
        _interact = null;
    }
}
