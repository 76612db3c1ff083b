/*
 * Drives four world-space GPU particle layers (rain, snow, ground-level blowing snow and rain
 * splashes) from a weather sample passed to Drive on each update. _Ready builds each emitter, its
 * process and surface materials and its procedurally drawn textures, so Drive must not run before
 * the node is ready. Each Drive call first refreshes a shelter factor from an upward ray cast, and
 * every layer multiplies its intensity by it before deciding whether to emit, where to place its
 * emitter relative to the view, and how dense and opaque to draw. The blowing-snow layer also
 * bakes terrain heights, on its own timer, into a small float texture its shader reads.
 */
using System;
using System.Buffers.Binary;
using Godot;

namespace Zalteno.Core.World.Weather;

/// <summary>
/// The falling weather. Four GPU particle systems share this node: rain, snow, the
/// blowing snow resting on the ground, and the splashes where the rain lands.
///
/// Every one of them emits around the player rather than across the whole map, repositioned
/// with the view. That keeps the number of live particles fixed no matter how large the
/// world becomes.
/// </summary>
public sealed partial class Precipitation : Node3D
{
    /// <summary>
    /// Half-width of the rain and snow emission boxes, and the cap on the horizontal wind drift
    /// Drive passes on: a 30 m/s wind is shortened to 16.
    /// </summary>
    private const float Radius = 16f;

    /// <summary>
    /// Height of the rain column. With RainFallSpeed it fixes the drop lifetime at 18 / 9 = 2 s, so
    /// a drop from the top of the box reaches view height as it expires.
    /// </summary>
    private const float RainColumn = 18f;

    /// <summary>
    /// Compared against the snow lifetime as 12 / 1.1 ≈ 10.9 s, and used by Anchor as the longest
    /// upwind shift of any emitter.
    /// </summary>
    private const float SnowColumn = 12f;

    /// <summary>
    /// Vertical drop speed in m/s. DriveRain adds wind only sideways, so the vertical component
    /// stays at this value apart from the ±6% velocity spread.
    /// </summary>
    private const float RainFallSpeed = 9f;

    /// <summary>
    /// Used for the snow emitter's lift in Anchor and, scaled by the factors below, for the
    /// shader's fall speed range.
    /// </summary>
    private const float SnowFallSpeed = 1.1f;

    // fall speed range of the flakes, as multiples of SnowFallSpeed
    private const float SlowestFlake = 0.72f;
    private const float FastestFlake = 1.34f;

    /// <summary>
    /// The flake atlas is 4 × 2 cells of 128 px, a 512 × 256 texture. The snow material's animation
    /// frame counts use the same grid.
    /// </summary>
    private const int FlakeAtlasCols = 4;
    private const int FlakeAtlasRows = 2;
    private const int FlakeCellPixels = 128;

    /// <summary>
    /// Process shaders for the snow and blowing-snow layers, loaded in the Build methods.
    /// </summary>
    private const string SnowShaderPath = "res://Assets/Shaders/Snow.gdshader";
    private const string DriftShaderPath = "res://Assets/Shaders/BlowingSnow.gdshader";

    /// <summary>
    /// Height of the blowing-snow emitter above the surface. With DriftExtents.Y of 0.8 the slab
    /// runs from 5 cm below the ground to 1.55 m above it.
    /// </summary>
    private const float DriftBoxLift = 0.75f;

    /// <summary>
    /// Uniform names of the snow process shader, cached as StringName. They have to match the
    /// uniforms declared in Snow.gdshader.
    /// </summary>
    private static readonly StringName SnowEmissionExtents = "emission_extents";
    private static readonly StringName SnowWind = "wind";
    private static readonly StringName SnowFallMin = "fall_min";
    private static readonly StringName SnowFallMax = "fall_max";
    private static readonly StringName SnowSwaySpeed = "sway_speed";
    private static readonly StringName SnowEddySpeed = "eddy_speed";
    private static readonly StringName SnowSpinMax = "spin_max";
    private static readonly StringName SnowScaleMin = "scale_min";
    private static readonly StringName SnowScaleMax = "scale_max";
    private static readonly StringName SnowAtlasFrames = "atlas_frames";

    /// <summary>
    /// Uniform names for the blowing-snow shader. Some strings repeat the snow set but are applied
    /// to a different material.
    /// </summary>
    private static readonly StringName DriftEmissionExtents = "emission_extents";
    private static readonly StringName DriftWind = "wind";
    private static readonly StringName DriftEddySpeed = "eddy_speed";
    private static readonly StringName DriftLoftSpeed = "loft_speed";
    private static readonly StringName DriftSettle = "settle";
    private static readonly StringName DriftGroundHeight = "ground_height";
    private static readonly StringName DriftGhOrigin = "gh_origin";
    private static readonly StringName DriftGhSize = "gh_size";
    private static readonly StringName DriftSlabThickness = "slab_thickness";
    /// <summary>
    /// Half-extents of the blowing-snow slab, which is 44 × 1.6 × 44 m. X also bounds how far the
    /// emitter is pushed downwind: 0.3 × 22 = 6.6 m.
    /// </summary>
    private static readonly Vector3 DriftExtents = new(22f, 0.8f, 22f);

    /// <summary>
    /// Width in metres covered by the drift heightmap, centred on the emitter. It is passed to the
    /// shader once, as gh_size.
    /// </summary>
    private const float DriftHeightSpan = 72f;

    /// <summary>
    /// Ground heights under the blowing snow, sampled on a 24×24 grid across
    /// <see cref="DriftHeightSpan"/> metres (~3.1 m spacing).
    /// </summary>
    private const int DriftHeightRes = 24;

    /// <summary>
    /// 24×24 floats, reused on every update so there is no per-tick allocation on this path.
    /// </summary>
    private readonly byte[] _driftHeightBuf = new byte[DriftHeightRes * DriftHeightRes * sizeof(float)];

    /// <summary>
    /// Seconds between heightmap rebuilds, about six or seven per second while blowing snow is
    /// live.
    /// </summary>
    private const double DriftHeightInterval = 0.15;

    /// <summary>
    /// Seconds between shelter ray casts. The shelter value itself still eases on every call.
    /// </summary>
    private const double ShelterInterval = 0.2;

    /// <summary>
    /// Shared by every precipitation material, so the layers get one sorting priority among
    /// transparent objects.
    /// </summary>
    private const int PrecipRenderPriority = 2;

    /// <summary>
    /// The four emitters. They are created in _Ready, and Drive and _ExitTree assume they are set.
    /// </summary>
    private GpuParticles3D _rain;
    private GpuParticles3D _snow;
    private GpuParticles3D _drift;
    private GpuParticles3D _splash;

    /// <summary>
    /// Kept so Drive can retune them on each call. Rain and splash use the built-in particle
    /// material; snow and drift use custom shaders.
    /// </summary>
    private ParticleProcessMaterial _rainProcess;
    private ShaderMaterial _snowProcess;
    private ShaderMaterial _driftProcess;
    private ParticleProcessMaterial _splashProcess;

    /// <summary>
    /// Surface materials whose AlbedoColor Drive rewrites to fade each layer. The two drift
    /// materials share one puff texture.
    /// </summary>
    private StandardMaterial3D _rainSurface;
    private StandardMaterial3D _snowSurface;
    private StandardMaterial3D _driftSurface;
    private StandardMaterial3D _driftBodySurface;

    /// <summary>
    /// Heightmap texture and its image, both created over _driftHeightBuf in BuildDrift and
    /// refilled in place by UpdateDriftHeightmap.
    /// </summary>
    private ImageTexture _driftHeightTex;
    private Image _driftHeightImage;
    /// <summary>
    /// Both countdowns start at zero, so the first call runs the heightmap rebuild and the shelter
    /// cast at once.
    /// </summary>
    private double _driftHeightTimer;
    private double _shelterTimer;

    /// <summary>
    /// How much of the weather reaches the view: 1 in the open, 0 under cover. Eased toward
    /// its target rather than snapped.
    /// </summary>
    private float _shelter = 1f;
    /// <summary>
    /// Latest ray-cast result, 0 or 1. _shelter moves toward it at 2.5 per second, so a full change
    /// takes 0.4 s.
    /// </summary>
    private float _shelterTarget = 1f;

    /// <summary>
    /// Each Build method also fills the material fields that Drive writes to, so all four must run
    /// before the first Drive.
    /// </summary>
    public override void _Ready()
    {
        _rain = BuildRain();
        _snow = BuildSnow();
        _drift = BuildDrift();
        _splash = BuildSplash();

        AddChild(_rain);
        AddChild(_snow);
        AddChild(_drift);
        AddChild(_splash);
    }

    /// <summary>
    /// Clears the generated textures and the colour ramp from the materials as the node leaves the
    /// tree. The splash material has no field, so it is reached through the splash mesh's first
    /// draw pass.
    /// </summary>
    public override void _ExitTree()
    {
        _rainSurface.AlbedoTexture = null;
        _snowSurface.AlbedoTexture = null;
        _driftSurface.AlbedoTexture = null;
        _driftBodySurface.AlbedoTexture = null;
        _rainProcess.ColorRamp = null;
        if (_splash.DrawPass1 is QuadMesh sq && sq.Material is StandardMaterial3D sm)
            sm.AlbedoTexture = null;
    }

    /// <summary>
    /// Positions and tunes every layer for the given weather sample.
    /// </summary>
    public void Drive(WeatherSample weather, Vector3 viewPoint, Vector3 groundPoint, float flash)
    {
        // Shelter is refreshed first because each layer scales its intensity by _shelter. Wind.X
        // maps to world X and Wind.Y to world Z, and the result is capped to Radius.
        UpdateShelter(viewPoint);

        var wind = new Vector3(weather.Wind.X, 0f, weather.Wind.Y);
        var drift = wind.LimitLength(Radius);

        DriveRain(weather, viewPoint, drift, flash);
        DriveSnow(weather, viewPoint, drift, flash);
        DriveDrift(weather, viewPoint, groundPoint, drift, flash);
        DriveSplash(weather, viewPoint);
    }

    private void DriveRain(WeatherSample weather, Vector3 viewPoint, Vector3 drift, float flash)
    {
        // Below 0.04 mm/h after shelter, emission stops and the retuning is skipped. Drops already
        // emitted run out their lifetime.
        var mm = weather.RainMmH * _shelter;
        var live = mm > 0.04f;
        _rain.Emitting = live;
        if (!live) return;

        // Fall velocity is the capped drift plus the downward speed. Its magnitude is at least 9,
        // so the division is never by zero. Example: drift (12, 0, 0) gives fall (12, −9, 0),
        // magnitude 15, direction (0.8, −0.6, 0) and speeds of 14.1 to 15.9.
        var fall = drift + new Vector3(0f, -RainFallSpeed, 0f);
        var magnitude = fall.Length();
        const float lifetime = RainColumn / RainFallSpeed;

        _rainProcess.Direction = fall / magnitude;
        _rainProcess.InitialVelocityMin = magnitude * 0.94f;
        _rainProcess.InitialVelocityMax = magnitude * 1.06f;

        // Anchor lifts the emitter and shifts it upwind, so slanted drops cross the view. Density
        // example: 4.5 mm/h gives 0.1 + 0.5 = 0.6 of the 6500 particles, and from 8.1 mm/h on all
        // of them are used.
        _rain.Lifetime = lifetime;
        _rain.GlobalPosition = viewPoint + Anchor(drift, lifetime, RainFallSpeed);
        _rain.AmountRatio = Mathf.Clamp(0.1f + mm / 9f, 0f, 1f);

        // storm reaches 1 at 14 mm/h. It raises ScaleMin from 0.55 to 0.85, ScaleMax from 0.95 to
        // 1.35 and the base alpha from 0.16 to 0.34. A lightning flash adds half its value to
        // alpha before the clamp.
        var storm = Mathf.Clamp(mm / 14f, 0f, 1f);
        _rainProcess.ScaleMin = Mathf.Lerp(0.55f, 0.85f, storm);
        _rainProcess.ScaleMax = Mathf.Lerp(0.95f, 1.35f, storm);

        var alpha = Mathf.Lerp(0.16f, 0.34f, storm) + flash * 0.5f;
        _rainSurface.AlbedoColor = new Color(0.78f, 0.84f, 0.92f, Mathf.Clamp(alpha, 0f, 1f));
    }

    private void DriveSnow(WeatherSample weather, Vector3 viewPoint, Vector3 drift, float flash)
    {
        // Snow keeps emitting down to 0.02 mm/h after shelter.
        var mm = weather.SnowMmH * _shelter;
        var live = mm > 0.02f;
        _snow.Emitting = live;
        if (!live) return;

        // Snow moves sideways at a fifth of the drift, at most 3.2 m/s. wrap is the time a flake
        // takes to travel 32 m sideways; the 0.01 floor keeps still air from dividing by zero.
        var push = drift * 0.2f;
        var wrap = 32f / MathF.Max(push.Length(), 0.01f);

        // The lifetime is the shorter of the column fall time and wrap, held between 1.2 and 5 s.
        // Example: a push of length 3.2 gives wrap 10, min(10.9, 10) = 10, clamped to 5.
        float flakeLifetime = Mathf.Clamp(MathF.Min(SnowColumn / SnowFallSpeed, wrap), 1.2f, 5f);
        _snow.Lifetime = flakeLifetime;
        _snow.GlobalPosition = viewPoint + Anchor(push, flakeLifetime, SnowFallSpeed);

        // gale rises smoothly from 0 at 12 m/s to 1 at 26 m/s, and storm reaches 1 at 3.5 mm/h.
        // Example: 1.75 mm/h in a 19 m/s wind gives 0.12 + 0.36 + 0.15 = 0.63 of the 4400 flakes.
        var gale = Mathf.SmoothStep(12f, 26f, weather.WindSpeed);
        var storm = Mathf.Clamp(mm / 3.5f, 0f, 1f);
        _snow.AmountRatio = Mathf.Clamp(0.12f + storm * 0.72f + gale * 0.3f, 0f, 1f);

        // The shader takes the push as its wind. Sway, eddy and spin follow wind speed linearly up
        // to 22 m/s, and flake size follows gale. At gale 0 the sizes equal the BuildSnow
        // defaults.
        _snowProcess.SetShaderParameter(SnowWind, push);
        var speedStorm = Mathf.Clamp(weather.WindSpeed / 22f, 0f, 1f);
        _snowProcess.SetShaderParameter(SnowSwaySpeed,
            Mathf.Lerp(0.45f, 0.66f, speedStorm));
        _snowProcess.SetShaderParameter(SnowEddySpeed,
            Mathf.Lerp(0.18f, 0.55f, speedStorm));
        _snowProcess.SetShaderParameter(SnowSpinMax,
            Mathf.Lerp(0.9f, 4f, speedStorm));
        _snowProcess.SetShaderParameter(SnowScaleMin,
            Mathf.Lerp(0.5f, 0.8f, gale));
        _snowProcess.SetShaderParameter(SnowScaleMax,
            Mathf.Lerp(1.25f, 2.1f, gale));

        // Alpha starts at 0.55 and rises with snowfall, gale and flash, clamped to 1.
        var alpha = Mathf.Clamp(0.55f + mm * 0.1f + gale * 0.3f + flash * 0.3f, 0f, 1f);
        _snowSurface.AlbedoColor = new Color(1f, 1f, 1f, alpha);
    }

    private void DriveDrift(WeatherSample weather, Vector3 viewPoint, Vector3 groundPoint, Vector3 drift, float flash)
    {
        // This layer is driven by the weather manager's ground blizzard, not by the sample. With
        // no manager the value is 0 and the layer stays off.
        var blizzard = (WeatherManager.Instance?.GroundBlizzard ?? 0f) * _shelter;
        var live = blizzard > 0.03f;
        _drift.Emitting = live;
        if (!live) return;

        // surface height under the viewer's feet
        var groundY = WorldRuntime.Current?.Surface.Height(groundPoint.X, groundPoint.Z) ?? groundPoint.Y;

        // raised fades the resting snow as the view climbs, reaching zero at 22 m above the
        // surface. Example: blizzard 0.8 with the view 11 m up gives resting 0.4.
        var raised = Mathf.Clamp((viewPoint.Y - groundY) / 22f, 0f, 1f);
        var resting = blizzard * (1f - raised);

        // snow already on the ground gives the wind more to pick up
        var depth = WeatherManager.Instance?.SnowDepth ?? 0f;
        // catch_ scales density and alpha from 0.5 on bare ground up to 1.4, easing in as snow
        // depth goes from 0.03 to 0.40.
        var catch_ = Mathf.Lerp(0.5f, 1.4f, Mathf.SmoothStep(0.03f, 0.40f, depth));

        // The emitter is pushed downwind by 40% of half the drift over the current lifetime,
        // capped at 6.6 m. Example: drift (16, 0, 0) with the 2 s lifetime set in BuildDrift gives
        // reach (6.4, 0, 0).
        var sway = drift * 0.5f;
        var swayLife = (float)_drift.Lifetime;
        var reach = (sway * swayLife * 0.4f).LimitLength(DriftExtents.X * 0.3f);

        // The slab sits DriftBoxLift above the surface height, not above the ground point's own Y,
        // so it follows the terrain under the viewer.
        _drift.GlobalPosition = new Vector3(groundPoint.X + reach.X, groundY + DriftBoxLift, groundPoint.Z + reach.Z);
        _drift.AmountRatio = Mathf.Clamp((0.12f + resting * 1.6f) * catch_, 0f, 1f);

        // the heightmap is rebuilt on a timer, not every frame
        _driftHeightTimer -= GetProcessDeltaTime();
        // The heightmap is centred on the same shifted point as the emitter, so the texture covers
        // the slab. The timer only counts down while the layer is live.
        if (_driftHeightTimer <= 0)
        {
            _driftHeightTimer = DriftHeightInterval;
            UpdateDriftHeightmap(groundPoint.X + reach.X, groundPoint.Z + reach.Z);
        }

        _driftProcess.SetShaderParameter(DriftWind, sway);

        // Gust comes from the manager and is 0 without one. Stronger gusts lower settle from 0.28
        // to 0.18 and add up to 0.35 to the term that sets loft speed.
        var gust = WeatherManager.Instance?.LiveGust ?? 0f;

        _driftProcess.SetShaderParameter(DriftEddySpeed, Mathf.Lerp(0.9f, 2.4f, blizzard));
        _driftProcess.SetShaderParameter(DriftSettle, Mathf.Lerp(0.28f, 0.18f, gust));
        _driftProcess.SetShaderParameter(DriftLoftSpeed, Mathf.Lerp(0.35f, 0.95f, Mathf.Clamp(blizzard + gust * 0.35f, 0f, 1f)));

        // Alpha is capped at 0.92, and the larger body pass draws at 34% of it.
        var alpha = Mathf.Clamp((0.36f + resting * 0.60f) * catch_ + flash * 0.25f, 0f, 0.92f);
        _driftSurface.AlbedoColor = new Color(1f, 1f, 1f, alpha);
        _driftBodySurface.AlbedoColor = new Color(1f, 1f, 1f, alpha * 0.34f);
    }

    /// <summary>
    /// Bakes the terrain height around (centreX, centreZ) into the 24×24 R32F texture that
    /// the drift shader samples. The texture covers <see cref="DriftHeightSpan"/> metres across.
    /// </summary>
    private void UpdateDriftHeightmap(float centreX, float centreZ)
    {
        // Without a world runtime, the texture and gh_origin keep their last values.
        var runtime = WorldRuntime.Current;
        if (runtime is null) return;

        // The first sample sits at the origin and the last at origin + 72 m, so 23 steps of 72 /
        // 23 ≈ 3.13 m include both edges. Rows advance in Z and columns in X.
        var ox = centreX - DriftHeightSpan * 0.5f;
        var oz = centreZ - DriftHeightSpan * 0.5f;
        var step = DriftHeightSpan / (DriftHeightRes - 1);

        // R32F is 4 bytes a texel
        for (var row = 0; row < DriftHeightRes; row++)
        {
            var wz = oz + row * step;
            // Each row takes 24 × 4 = 96 bytes, so texel (row, col) starts at row × 96 + col × 4
            // and holds one little-endian float.
            var offset = row * DriftHeightRes * sizeof(float);
            for (var col = 0; col < DriftHeightRes; col++)
            {
                var wx = ox + col * step;
                var h = runtime.Surface.Height(wx, wz);
                BinaryPrimitives.WriteSingleLittleEndian(
                    _driftHeightBuf.AsSpan(offset + col * sizeof(float)), h);
            }
        }

        // ImageTexture.Update needs the image to keep the size and format the texture was created
        // with, which BuildDrift set to 24 × 24 Rf.
        _driftHeightImage.SetData(DriftHeightRes, DriftHeightRes, false,
            Image.Format.Rf, _driftHeightBuf);
        _driftHeightTex.Update(_driftHeightImage);

        // The shader needs the new grid origin to map world X and Z onto the texture. gh_size
        // stays at the 72 m set in BuildDrift.
        _driftProcess.SetShaderParameter(DriftGhOrigin, new Vector2(ox, oz));
    }

    private void DriveSplash(WeatherSample weather, Vector3 viewPoint)
    {
        // where the rain lands
        var mm = weather.RainMmH * _shelter;
        // Splashes need heavier rain than the streaks: 0.6 mm/h after shelter.
        var live = mm > 0.6f;
        _splash.Emitting = live;
        if (!live) return;

        // Splashes use the surface directly under the view point and thin out as the view rises,
        // reaching zero at 14 m. Example: 5 mm/h seen from 7 m up gives 0.5 × 0.5 = 0.25 of the
        // 700 particles.
        var groundY = WorldRuntime.Current?.Surface.Height(viewPoint.X, viewPoint.Z) ?? viewPoint.Y;
        var raised = Mathf.Clamp((viewPoint.Y - groundY) / 14f, 0f, 1f);

        _splash.GlobalPosition = new Vector3(viewPoint.X, groundY + 0.05f, viewPoint.Z);
        _splash.AmountRatio = Mathf.Clamp(mm / 10f * (1f - raised), 0f, 1f);
    }

    /// <summary>
    /// Offset of the emitter from the view point: raised by half the fall over the lifetime and
    /// moved upwind by half the drift, capped at <see cref="SnowColumn"/>.
    /// </summary>
    private static Vector3 Anchor(Vector3 drift, float lifetime, float fallSpeed)
    {
        // Rain example: lifetime 2 s and speed 9 lift the emitter 9 m. Drift (12, 0, 0) gives
        // lifted (12, 0, 0), which is within the 12 m cap, so the offset is (−12, 9, 0). Drift 16
        // would be capped to 12.
        var lifted = drift * lifetime * 0.5f;
        return new Vector3(0f, fallSpeed * lifetime * 0.5f, 0f) - lifted.LimitLength(SnowColumn);
    }

    /// <summary>
    /// Casts a ray straight up from the view point every <see cref="ShelterInterval"/> seconds;
    /// anything overhead shelters the view from the precipitation.
    /// </summary>
    private void UpdateShelter(Vector3 viewPoint)
    {
        // The cast runs only when the timer lapses. If there is no physics space, the target keeps
        // its last value.
        _shelterTimer -= GetProcessDeltaTime();
        if (_shelterTimer <= 0)
        {
            _shelterTimer = ShelterInterval;

            var space = GetWorld3D()?.DirectSpaceState;
            if (space is not null)
            {
                // The ray runs from 0.4 m to 26 m above the view point. The mask given to Create
                // is replaced just after.
                var query = PhysicsRayQueryParameters3D.Create(
                    viewPoint + new Vector3(0f, 0.4f, 0f),
                    viewPoint + new Vector3(0f, 26f, 0f),
                    uint.MaxValue);

                // Layer 1 only
                query.CollisionMask = 1;

                // Any hit overhead sets the target to 0; a clear ray sets it to 1.
                _shelterTarget = space.IntersectRay(query).Count > 0 ? 0f : 1f;
            }
        }

        // Easing runs on every call, at 2.5 per second of process delta.
        _shelter = Mathf.MoveToward(_shelter, _shelterTarget, (float)GetProcessDeltaTime() * 2.5f);
    }

    private GpuParticles3D BuildRain()
    {
        // Unshaded and alpha-blended. With PixelAlpha distance fade the streak is invisible within
        // 0.9 m of the camera and fully drawn from 3.5 m. Vertex colour from the fade ramp
        // multiplies the tint.
        _rainSurface = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Mix,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Disabled,
            VertexColorUseAsAlbedo = true,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            DisableReceiveShadows = true,
            RenderPriority = PrecipRenderPriority,
            DistanceFadeMode = BaseMaterial3D.DistanceFadeModeEnum.PixelAlpha,
            DistanceFadeMinDistance = 0.9f,
            DistanceFadeMaxDistance = 3.50f,
            AlbedoTexture = BuildStreakTexture(),
            AlbedoColor = new Color(0.78f, 0.84f, 0.92f, 0.22f),
        };

        // The box is 32 × 18 × 32 m. With the emitter lifted 9 m it spans from view height to 18 m
        // above, matching RainColumn. Zero gravity keeps the velocity DriveRain sets, and AlignY
        // turns each streak along its velocity.
        _rainProcess = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(Radius, 9f, Radius),
            Direction = Vector3.Down,
            Spread = 0f,
            Gravity = Vector3.Zero,
            InitialVelocityMin = RainFallSpeed,
            InitialVelocityMax = RainFallSpeed,
            ScaleMin = .7f,
            ScaleMax = 1.3f,
            ParticleFlagAlignY = true,
            ColorRamp = BuildFadeRamp(),
        };

        // With LocalCoords off, drops stay in world space, so moving the emitter does not drag
        // drops that are already falling. The 1.8 s lifetime becomes 2 s on the first live
        // DriveRain.
        var p = new GpuParticles3D
        {
            Name = "Rain",
            PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off,
            Amount = 6500,
            Lifetime = 1.8,
            LocalCoords = false,
            Explosiveness = 0f,
            FixedFps = 0,
            Emitting = false,
            ProcessMaterial = _rainProcess,
            DrawPasses = 2,
        };

        // Two crossed quads, one facing Z and one facing X, share the material, so a streak shows
        // from any side without billboarding.
        p.DrawPass1 = new QuadMesh
        {
            Size = new Vector2(0.024f, 0.4f),
            Orientation = PlaneMesh.OrientationEnum.Z,
            Material = _rainSurface,
        };
        p.DrawPass2 = new QuadMesh
        {
            Size = new Vector2(0.024f, 0.4f),
            Orientation = PlaneMesh.OrientationEnum.X,
            Material = _rainSurface,
        };
        // Culling uses a fixed 120 m cube around the emitter, well beyond the emission box.
        p.VisibilityAabb = new Aabb(new Vector3(-60f, -60f, -60f), new Vector3(120f, 120f, 120f));

        return p;
    }

    private GpuParticles3D BuildSnow()
    {
        // Flakes billboard and keep their particle scale. The animation frame counts have to match
        // the 4 × 2 atlas. They fade in between 0.45 and 1.8 m from the camera.
        _snowSurface = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Mix,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            BillboardKeepScale = true,
            ParticlesAnimHFrames = Precipitation.FlakeAtlasCols,
            ParticlesAnimVFrames = Precipitation.FlakeAtlasRows,
            ParticlesAnimLoop = false,
            VertexColorUseAsAlbedo = true,
            DisableReceiveShadows = true,
            RenderPriority = PrecipRenderPriority,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic,
            DistanceFadeMode = BaseMaterial3D.DistanceFadeModeEnum.PixelAlpha,
            DistanceFadeMinDistance = 0.45f,
            DistanceFadeMaxDistance = 1.8f,
            AlbedoTexture = BuildFlakeAtlas(),
            AlbedoColor = new Color(1f, 1f, 1f, 0.75f),
        };

        // Loaded with CacheMode.Reuse, so later loads of the path share one shader resource.
        _snowProcess = new ShaderMaterial
        {
            Shader = ResourceLoader.Load<Shader>(Precipitation.SnowShaderPath,
                null, ResourceLoader.CacheMode.Reuse),
        };

        // The emission box is 32 × 12 × 32 m. Fall speeds run from 0.792 to 1.474 m/s, and the
        // frame count is passed as a float, 8.
        _snowProcess.SetShaderParameter(Precipitation.SnowEmissionExtents,
            new Vector3(Radius, 6f, Radius));
        _snowProcess.SetShaderParameter(Precipitation.SnowFallMin,
            Precipitation.SlowestFlake * Precipitation.SnowFallSpeed);
        _snowProcess.SetShaderParameter(Precipitation.SnowFallMax,
            Precipitation.FastestFlake * Precipitation.SnowFallSpeed);
        _snowProcess.SetShaderParameter(Precipitation.SnowAtlasFrames,
            (float)(Precipitation.FlakeAtlasCols * Precipitation.FlakeAtlasRows));
        // defaults until the first Drive
        _snowProcess.SetShaderParameter(Precipitation.SnowScaleMin, 0.5f);
        _snowProcess.SetShaderParameter(Precipitation.SnowScaleMax, 1.25f);

        // The 5 s lifetime is rewritten by DriveSnow on each live call.
        var p = new GpuParticles3D
        {
            Name = "Snow",
            PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off,
            Amount = 4400,
            Lifetime = 5.0,
            LocalCoords = false,
            FixedFps = 0,
            Emitting = false,
            ProcessMaterial = _snowProcess,
        };

        p.DrawPass1 = new QuadMesh
        {
            Size = new Vector2(0.085f, 0.085f),
            Material = _snowSurface,
        };
        p.VisibilityAabb = new Aabb(new Vector3(-60f, -60f, -60f), new Vector3(120f, 120f, 120f));

        return p;
    }

    private GpuParticles3D BuildDrift()
    {
        // One puff texture serves both draw passes.
        var puff = BuildPuffTexture();

        // Proximity fade softens puffs within 1 m of geometry behind them. Distance fade hides
        // them within 1 m of the camera and draws them fully from 4 m.
        _driftSurface = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Mix,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            BillboardKeepScale = true,
            VertexColorUseAsAlbedo = true,
            DisableReceiveShadows = true,
            RenderPriority = PrecipRenderPriority,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic,
            ProximityFadeEnabled = true,
            ProximityFadeDistance = 1.0f,
            DistanceFadeMode = BaseMaterial3D.DistanceFadeModeEnum.PixelAlpha,
            DistanceFadeMinDistance = 1f,
            DistanceFadeMaxDistance = 4f,
            AlbedoTexture = puff,
            AlbedoColor = new Color(1f, 1f, 1f, 0.12f),
        };

        // the body pass shares the puff texture on a larger, fainter quad
        _driftBodySurface = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Mix,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            BillboardKeepScale = true,
            VertexColorUseAsAlbedo = true,
            DisableReceiveShadows = true,
            RenderPriority = PrecipRenderPriority,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic,
            ProximityFadeEnabled = true,
            ProximityFadeDistance = 1.5f,
            DistanceFadeMode = BaseMaterial3D.DistanceFadeModeEnum.PixelAlpha,
            DistanceFadeMinDistance = 1.8f,
            DistanceFadeMaxDistance = 5f,
            AlbedoTexture = puff,
            AlbedoColor = new Color(1f, 1f, 1f, 0.03f),
        };

        _driftProcess = new ShaderMaterial
        {
            Shader = ResourceLoader.Load<Shader>(Precipitation.DriftShaderPath,
                null, ResourceLoader.CacheMode.Reuse),
        };
        // The image is created over the fresh, zeroed buffer, so the shader reads a flat height of
        // 0 until the first rebuild. Later rebuilds refill this same image.
        _driftHeightImage = Image.CreateFromData(DriftHeightRes, DriftHeightRes, false,
            Image.Format.Rf, _driftHeightBuf);
        _driftHeightTex = ImageTexture.CreateFromImage(_driftHeightImage);

        _driftProcess.SetShaderParameter(Precipitation.DriftEmissionExtents, Precipitation.DriftExtents);

        _driftProcess.SetShaderParameter(Precipitation.DriftSettle, 0.22f);
        _driftProcess.SetShaderParameter(Precipitation.DriftGroundHeight, _driftHeightTex);
        _driftProcess.SetShaderParameter(Precipitation.DriftGhSize, DriftHeightSpan);

        // The slab thickness is the full slab height, 2 × 0.8 = 1.6 m.
        _driftProcess.SetShaderParameter(Precipitation.DriftSlabThickness,
            Precipitation.DriftExtents.Y * 2f);

        // DriveDrift reads this 2 s lifetime to size the downwind shift.
        var p = new GpuParticles3D
        {
            Name = "BlowingSnow",
            PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off,
            Amount = 1800,
            Lifetime = 2.0,
            LocalCoords = false,
            FixedFps = 0,
            Emitting = false,
            ProcessMaterial = _driftProcess,
            DrawPasses = 2,
        };

        // Each particle draws a 2 m puff and a fainter 4.5 m body around it.
        p.DrawPass1 = new QuadMesh
        {
            Size = new Vector2(2f, 2f),
            Material = _driftSurface,
        };

        p.DrawPass2 = new QuadMesh
        {
            Size = new Vector2(4.5f, 4.5f),
            Material = _driftBodySurface,
        };
        // The culling box is 100 × 40 × 100 m, centred on the emitter.
        p.VisibilityAabb = new Aabb(new Vector3(-50f, -20f, -50f), new Vector3(100f, 40f, 100f));

        return p;
    }

    private GpuParticles3D BuildSplash()
    {
        // Additive blending with a low base alpha, so overlapping splashes brighten. The texture
        // is the soft dot from BuildFlakeTexture.
        var surface = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
            DisableReceiveShadows = true,
            RenderPriority = PrecipRenderPriority,
            AlbedoTexture = BuildFlakeTexture(),
            AlbedoColor = new Color(0.70f, 0.78f, 0.86f, 0.10f),
        };

        // Droplets leave a 22 × 0.1 × 22 m box, heading upward within 26°, at 0.5 to 1.1 m/s under
        // −9.8 gravity. The fastest rises about 0.06 m and peaks after about 0.11 s of its 0.35 s
        // life.
        _splashProcess = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(11f, 0.05f, 11f),
            Direction = Vector3.Up,
            Spread = 26f,
            Gravity = new Vector3(0f, -9.8f, 0f),
            InitialVelocityMin = 0.5f,
            InitialVelocityMax = 1.1f,
            ScaleMin = .15f,
            ScaleMax = .45f
        };

        var p = new GpuParticles3D
        {
            Name = "Splash",
            PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off,
            Amount = 700,
            Lifetime = 0.35,
            LocalCoords = false,
            FixedFps = 0,
            Emitting = false,
            ProcessMaterial = _splashProcess,
        };

        p.DrawPass1 = new QuadMesh
        {
            Size = new Vector2(0.035f, 0.035f),
            Material = surface,
        };

        // A 40 × 12 × 40 m culling box, shallow because splashes stay near the ground.
        p.VisibilityAabb = new Aabb(new Vector3(-20f, -4f, -20f), new Vector3(40f, 12f, 40f));

        return p;
    }

    /// <summary>
    /// Rain drop texture: an 8 × 48 streak, brightest along its centre line and fading in at
    /// the top and out at the bottom. No mips.
    /// </summary>
    private static ImageTexture BuildStreakTexture()
    {
        // The pixels are white, and the streak shape lives only in alpha.
        var image = Image.CreateEmpty(8, 48, false, Image.Format.Rgba8);

        for (var y = 0; y < 48; y++)
        {
            // fade ramps in over the top 6 rows and out over the bottom 10. y = 3 gives 0.5, and y
            // = 42 gives (47 − 42) / 10 = 0.5.
            var fade = Mathf.Clamp(y / 6f, 0f, 1f) * Mathf.Clamp(((48 - 1) - y) / 10f, 0f, 1f);
            for (var x = 0; x < 8; x++)
            {
                // edge is a tent across the width, squared to narrow it. x = 3 gives 0.875,
                // squared ≈ 0.77; x = 0 gives 0.125, squared ≈ 0.016.
                var edge = 1f - MathF.Abs(((x + .5f) / 8f) * 2f - 1f);
                edge *= edge;
                image.SetPixel(x, y, new Color(1f, 1f, 1f, edge * fade));
            }
        }

        return ImageTexture.CreateFromImage(image);
    }

    private static GradientTexture1D BuildFadeRamp()
    {
        // Alpha over particle life fades in over the first 10%, holds until 78%, then fades out.
        // The colour stays white, so the material sets the tint.
        var gradient = new Gradient
        {
            Offsets = [0f, 0.1f, 0.78f, 1f],
            Colors =
            [
                new Color(1f, 1f, 1f, 0f), new Color(1f, 1f, 1f, 1f),
                new Color(1f, 1f, 1f, 1f), new Color(1f, 1f, 1f, 0f)
            ],
        };

        return new GradientTexture1D { Gradient = gradient, Width = 64 };
    }

    /// <summary>
    /// 4 × 2 atlas of ice-crystal shapes, one per cell, drawn from signed distance fields.
    /// </summary>
    private static ImageTexture BuildFlakeAtlas()
    {
        // The atlas is 512 × 256, and cells fill row by row: cell 5 sits at column 1, row 1, with
        // origin (128, 128).
        var image = Image.CreateEmpty(FlakeCellPixels * FlakeAtlasCols,
            FlakeCellPixels * FlakeAtlasRows, false, Image.Format.Rgba8);

        for (var cell = 0; cell < FlakeAtlasCols * FlakeAtlasRows; cell++)
        {
            var ox = (cell % FlakeAtlasCols) * FlakeCellPixels;
            var oy = (cell / FlakeAtlasCols) * FlakeCellPixels;

            DrawCrystal(image, ox, oy, cell);
        }

        // Mipmaps are built on the finished atlas before the texture is created from it.
        image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// One cell of the atlas. Each variant has its own seed, so the shapes are the same every
    /// run; variant 3 is a ringed plate, the others are branched dendrites.
    /// </summary>
    private static void DrawCrystal(Image image, int originX, int originY, int variant)
    {
        // The seed is fixed per variant, and the random calls below run in argument order.
        // Reordering them changes every shape.
        var rng = new RandomNumberGenerator { Seed = 1579092558UL + (ulong)variant * 2654435761UL };
        Crystal crystal;

        if (variant == 3)
        {
            // The ring radius is 0.46 to 0.58. Six spokes reach 98% of it, with no branches or
            // tips.
            var radius = rng.RandfRange(0.46f, 0.58f);
            crystal = new Crystal(radius * .98f, rng.RandfRange(.014f, .022f), rng.RandfRange(.09f, .13f),
                0, 0f, 0f, 0f, radius);
        }
        else
        {
            // Dendrite arms are 0.62 to 0.84 long with 2 to 5 branches each. Branch width is 50 to
            // 80% of arm width. When Randf falls below 0.55, the arms get rounded tips 2 to 3.4
            // times the arm width.
            var armWidth = rng.RandfRange(.026f, .05f);
            crystal = new Crystal(rng.RandfRange(.62f, .84f), armWidth, rng.RandfRange(.06f, .15f),
                rng.RandiRange(2, 5), rng.RandfRange(.13f, .26f), armWidth * rng.RandfRange(.5f, .8f),
                rng.Randf() < .55f ? armWidth * rng.RandfRange(2f, 3.4f) : 0f, 0f);
        }

        // Cell space runs from −1 to 1, so one pixel is 2 / 128 ≈ 0.0156. The antialias band of
        // ±0.01875 therefore spans 2.4 pixels.
        const float pixel = 2.4f / FlakeCellPixels;
        for (var row = 0; row < FlakeCellPixels; row++)
        {
            var y = (row + .5f) / FlakeCellPixels * 2f - 1f;
            for (var column = 0; column < FlakeCellPixels; column++)
            {
                var x = (column + .5f) / FlakeCellPixels * 2f - 1f;
                Vector2 p = new(x, y);
                // coverage is 1 inside the outline and 0 outside. fill is 0 more than 0.055 inside
                // the outline and 1 at its edge, so interiors draw at 58% and outlines at full
                // strength.
                var distance = CrystalDistance(p, crystal);
                var coverage = 1f - Mathf.SmoothStep(-pixel, pixel, distance);
                var fill = Mathf.SmoothStep(-.055f, -.004f, distance);
                var intensity = coverage * Mathf.Lerp(.58f, 1f, fill);

                // a soft glow around the centre
                var dist = p.Length();
                // The glow peaks at 0.3 at the centre and is gone at radius 0.62.
                var glow = MathF.Pow(Mathf.Clamp(1f - dist / 0.62f, 0f, 1f), 3f) * 0.3f;

                // The glow only fills what the crystal leaves uncovered. Alpha then fades out
                // between radius 0.86 and 1, which also clears the cell's corners.
                var alpha = Mathf.Clamp(intensity + glow * (1f - intensity), 0f, 1f);
                // keep the cell edge clear
                alpha *= 1f - Mathf.SmoothStep(.86f, 1f, dist);

                image.SetPixel(originX + column, originY + row,
                    new Color(1f, 1f, 1f, alpha));
            }
        }
    }

    /// <summary>
    /// Signed distance to a crystal's outline, negative inside: a hexagonal core, optional
    /// rings, and six arms with their side branches and rounded tips.
    /// </summary>
    private static float CrystalDistance(Vector2 p, Crystal shape)
    {
        // raw is the largest projection of p onto six directions 60° apart, so it is constant
        // along each side of a hexagon. Subtracting CoreRadius makes it negative inside a core
        // whose flat sides sit CoreRadius from the centre.
        var raw = float.NegativeInfinity;
        for (var v = 0; v < 6; v++)
        {
            var angle = v * (MathF.PI / 3f);
            raw = MathF.Max(raw, p.X * MathF.Cos(angle) + p.Y * MathF.Sin(angle));
        }

        var d = raw - shape.CoreRadius;

        // Each ring is a hollow hexagonal band where |raw − R| is within the width. Bands sit at R
        // and 0.58 R, the inner one 75% as thick, and min joins them to the core.
        if (shape.RingRadius > 0f)
        {
            d = MathF.Min(d, MathF.Abs(raw - shape.RingRadius) - shape.ArmWidth);
            d = MathF.Min(d, MathF.Abs(raw - shape.RingRadius * .58f) - shape.ArmWidth * .75f);
        }

        // With zero arm length, only the core and rings are drawn.
        if (shape.ArmLength <= 0f)
            return d;

        // side branches leave the arm at 60°
        var spokeVec = new Vector2(.5f, .8660254f);
        for (var arm = 0; arm < 6; arm++)
        {
            // Rotating by −60° per arm brings each arm onto +X. Folding Y to its absolute value
            // lets one branch test cover both sides of the arm.
            var angle = -arm * (MathF.PI / 3f);
            var cos = MathF.Cos(angle);
            var sin = MathF.Sin(angle);
            var q = new Vector2(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos);
            q.Y = MathF.Abs(q.Y);

            var armVec = new Vector2(shape.ArmLength, 0f);
            // the arm thins toward its tip
            var along = Mathf.Clamp(q.X / shape.ArmLength, 0f, 1f);
            // The arm's half-width tapers from ArmWidth at the centre to 42% of it at the tip.
            // Tips add a disc of half TipRadius at the arm's end.
            d = MathF.Min(d, SegmentDistance(q, Vector2.Zero, armVec) - Mathf.Lerp(shape.ArmWidth, shape.ArmWidth * .42f, along));
            if (shape.TipRadius > 0f)
                d = MathF.Min(d, (q - armVec).Length() - shape.TipRadius * .5f);

            for (var i = 1; i <= shape.Branches; i++)
            {
                // Branches are evenly spaced along the arm. With 3 branches, t is 0.25, 0.5 and
                // 0.75, giving lengths of 0.9, 0.65 and 0.4 times BranchLength; widths shrink by
                // up to 30%.
                var t = (float)i / (shape.Branches + 1);
                var anchor = new Vector2(t * shape.ArmLength, 0f);
                var branchEnd = anchor + spokeVec * shape.BranchLength * (1.15f - t);
                d = MathF.Min(d, SegmentDistance(q, anchor, branchEnd) - shape.BranchWidth * (1f - t * .3f));
                if (shape.TipRadius > 0f)
                    d = MathF.Min(d, (q - branchEnd).Length() - shape.TipRadius * .28f);
            }
        }

        return d;
    }

    // distance from a point to the segment a–b
    private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
    {
        // p is projected onto the segment, and the parameter is clamped to 0–1 so the nearest
        // point stays between a and b. A zero-length segment measures to a.
        var boundary = b - a;
        var span = boundary.LengthSquared();
        var clip = span > 0f ? Mathf.Clamp((p - a).Dot(boundary) / span, 0f, 1f) : 0f;

        return (p - (a + boundary * clip)).Length();
    }

    /// <summary>
    /// A soft round dot for the splash.
    /// </summary>
    private static ImageTexture BuildFlakeTexture()
    {
        // A 16 × 16 dot with alpha (1 − d²)². It is near 1 at the centre and 0 from radius 1
        // outward, so the corners are clear.
        const int size = 16;
        var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var dx = ((x + .5f) / size) * 2f - 1f;
                var dy = ((y + .5f) / size) * 2f - 1f;
                var distance = MathF.Sqrt(dx * dx + dy * dy);
                var falloff = Mathf.Clamp(1f - distance * distance, 0f, 1f);
                var alpha = falloff * falloff;

                image.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }

        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Blowing snow puff: opaque in the centre, fading toward a lobed, irregular outline.
    /// Mipmapped.
    /// </summary>
    private static ImageTexture BuildPuffTexture()
    {
        // A 48 × 48 puff with alpha (1 − (r + boundary))² × 0.85. The clamp holds the centre at
        // 0.85.
        const int size = 48;
        var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var dx = ((x + .5f) / size) * 2f - 1f;
                var dy = ((y + .5f) / size) * 2f - 1f;

                // polar radius and angle
                var radius = MathF.Sqrt(dx * dx + dy * dy);
                var angle = MathF.Atan2(dy, dx);

                // lobed outer boundary
                var boundary = 0.12f * (MathF.Sin(angle * 3f + 1.3f) + MathF.Sin(angle * 2f - 0.7f));
                // boundary sums two sines, so it stays within ±0.24. Depending on the angle, alpha
                // reaches zero anywhere from radius 0.76 to 1.24.
                var falloff = Mathf.Clamp(1f - (radius + boundary), 0f, 1f);
                var alpha = falloff * falloff * .85f;

                image.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            }
        }

        // Mipmaps are built on the image before the texture is created from it.
        image.GenerateMipmaps();

        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Crystal parameters in cell units, from −1 to 1. A RingRadius above 0 adds the rings, an
    /// ArmLength of 0 or less leaves only the core, and a TipRadius of 0 leaves out the tips.
    /// </summary>
    private readonly record struct Crystal(float ArmLength, float ArmWidth, float CoreRadius,
        int Branches, float BranchLength, float BranchWidth, float TipRadius, float RingRadius);
}
