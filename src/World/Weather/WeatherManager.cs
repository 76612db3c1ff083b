using System;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Net;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Realms;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Weather;

public sealed partial class WeatherManager : Node
{
    // ---- Global shader parameters ---------------------------------------------

    static readonly StringName ShaderWindAngle = "wind_angle";       // radians

    static readonly StringName ShaderWindSpeedMs = "wind_speed_ms";  // metres per second

    static readonly StringName ShaderWindDirection = "wind_direction";

    static readonly StringName ShaderWindGust = "wind_gust";

    static readonly StringName ShaderWindAnchor = "wind_anchor";     // phase origin at the time of the last change

    static readonly StringName ShaderWindTravel = "wind_travel";     // integrated wind travel since the anchor

    static readonly StringName ShaderSurfaceWetness = "surface_wetness";

    static readonly StringName ShaderSnowCover = "snow_cover";

    static readonly StringName ShaderWeatherSnowCover = "weather_snow_cover";

    static readonly StringName ShaderSnowDepth = "snow_depth";

    static readonly StringName ShaderFrostCover = "frost_cover";

    static readonly StringName ShaderSeasonMix = "season_mix";

    static readonly StringName ShaderPrecipRate = "precip_rate";

    static readonly StringName ShaderRainRate = "rain_rate";

    static readonly StringName ShaderLightningFlash = "lightning_flash";

    // ---- Tuning ---------------------------------------------------------------

    private const double SampleInterval = 0.25;      // seconds between reads of the field
    private const float EaseSeconds = 1.6f;
    private const float OverrideSeconds = 24f;       // fade in/out of forced weather
    private const float PlayerSampleSplit = 12f;
    private const double PrimeSeconds = 43200d;      // half a day of history
    private const double PrimeStep = 150d;
    public const float BiomeBaseSnowDepth = 0.25f;
    private const float BiomeSnapDistance = 80f;
    private const double StrikeBucket = 24d;

    // ---- State ----------------------------------------------------------------

    private WeatherField? _field;
    private int _fieldSeed = int.MinValue;
    private int _fieldDays;
    private Season? _fieldLockedSeason;
    private double _sampleTimer;
    private double _lastInGameSeconds;
    private bool _clockStarted;
    private Vector3 _viewPoint;
    private Vector3 _groundPoint;
    private bool _hasView;
    private bool _primed;
    private bool _launchApplied;

    private WeatherSample _raw = WeatherSample.Default;
    private WeatherSample _eased = WeatherSample.Default;
    private WeatherSample _rawPlayer = WeatherSample.Default;
    private WeatherSample _easedPlayer = WeatherSample.Default;

    private WeatherType _override;
    private float _overrideBlend;
    private bool _overrideActive;
    private WeatherProfile _overrideFrom = WeatherProfile.For(WeatherType.Clear);
    private WeatherProfile _overrideTo = WeatherProfile.For(WeatherType.Clear);
    private float _overrideShift = 1f;

    private Precipitation? _precipitation;
    private WeatherAudio? _audio;

    private double _windTravel;
    private (double X, double Y) _windAnchor;
    /// <summary>
    /// NaN marks "no angle yet" for AdvectWind.
    /// </summary>
    private double _anchorAngle = double.NaN;
    private float _windAngle;
    private float _windSpeed = 3.5f;
    private float _gust;

    private float _surfaceWetness;
    private float _weatherSnowDepth;
    private float _frostCover;
    private float _lightningFlash;

    private float _rawBiomeSnow;
    private float _easedBiomeSnow;
    private Vector3 _lastBiomePoint;

    private long _lastBucket = long.MinValue;
    /// <summary>
    /// MaxValue means no thunder is queued.
    /// </summary>
    private double _thunderAt = double.MaxValue;
    private float _thunderDistance;

    public enum WeatherMode
    {
        Manual = 0,
        Auto = 1,
    }

    /// <remarks>
    /// Weather gate. No open-sky weather is simulated,
    /// drawn, wetted, snowed over, or played while the camera is
    /// underground — the dungeon keeps its own damp cave air. Safe before
    /// the world field exists (it reports "not a dungeon"), so any script
    /// may ask, including very early in the boot sequence.
    /// </remarks>
    public static bool IsInDungeon(float x, float z) =>
        WorldRuntime.Current?.RealmAt(x, z) is DungeonRealm;

    /// <inheritdoc cref="IsInDungeon(float,float)"/>
    public static bool IsInDungeon(Vector3 at) => IsInDungeon((float)at.X, (float)at.Z);

    /// <summary>Signals an electrical strike somewhere in the scene, with its distance from the view;
    /// listeners put the light in the world.</summary>
    public event Action<Vector3, float>? OnLightning;

    public static WeatherManager? Instance { get; private set; }

    public bool Primed => _primed;

    /// <summary>
    /// While a retarget is under way (shift &lt; 1), the profile is interpolated from the previous
    /// target toward the new one.
    /// </summary>
    private WeatherProfile OverrideProfile =>
        _overrideShift >= 1f ? _overrideTo : WeatherProfile.Toward(in _overrideFrom, in _overrideTo, _overrideShift);

    /// <summary>The forced weather, or null while the field runs on its own.</summary>
    public WeatherType? OverrideType => _overrideActive ? _override : null;

    public bool ViewInDungeon { get; private set; }

    public bool PlayerInDungeon { get; private set; }

    /// <summary>The eased climate where the view is.</summary>
    public WeatherSample Local => ViewInDungeon ? WeatherSample.Subterranean : _eased;

    /// <summary>The eased climate where the player stands.</summary>
    public WeatherSample AtPlayer => PlayerInDungeon ? WeatherSample.Subterranean : _easedPlayer;

    public float PlayerRainIntensity => PlayerInDungeon ? 0f : RainIntensity(in _easedPlayer);

    public float PlayerSnowIntensity => PlayerInDungeon ? 0f : SnowIntensity(in _easedPlayer);

    public float PlayerWindEffectiveSpeed =>
        PlayerInDungeon ? 0f : _easedPlayer.WindSpeed * (1f + _gust * GustFactor);

    /// <summary>
    /// Drifting snow starts at 7 m/s and is full at 18 m/s effective wind.
    /// </summary>
    public float PlayerGroundBlizzard =>
        PlayerInDungeon ? 0f : SnowCover * Mathf.SmoothStep(7f, 18f, PlayerWindEffectiveSpeed);

    public static float RainIntensity(in WeatherSample sample) => WeatherSample.RainLook(sample.RainMmH);

    /// <summary>
    /// Full intensity at 1.2 mm/h of snow.
    /// </summary>
    public static float SnowIntensity(in WeatherSample sample) => Mathf.Clamp(sample.SnowMmH / 1.2f, 0f, 1f);

    public WeatherType CurrentWeather => Local.Classify();

    public WeatherMode Mode => _overrideActive ? WeatherMode.Manual : WeatherMode.Auto;

    public float SurfaceWetness => ViewInDungeon ? 0f : _surfaceWetness;

    public float WeatherSnowDepth => ViewInDungeon ? 0f : _weatherSnowDepth;

    public float WeatherSnowCover => ViewInDungeon ? 0f : Mathf.Clamp(_weatherSnowDepth / 0.1f, 0f, 1f);

    public float BiomeSnow => ViewInDungeon ? 0f : _easedBiomeSnow;

    public float SnowDepth => ViewInDungeon ? 0f : EffectiveSnow(_weatherSnowDepth, _easedBiomeSnow).Item2;

    public float SnowCover => ViewInDungeon ? 0f : EffectiveSnow(_weatherSnowDepth, _easedBiomeSnow).Item1;

    /// <summary>Cover (0..1) and depth (metres) of lying snow from fallen weather snow and the biome's own snow.</summary>
    public static (float, float) EffectiveSnow(float weatherSnowDepth, float biomeSnow)
    {
        float biome = Mathf.Clamp(biomeSnow, 0f, 1f);
        float weather = Mathf.Clamp(weatherSnowDepth, 0f, 0.6f);
        // Cover is the larger of fallen-snow cover (full at 10 cm) and biome snow. For example, 5
        // cm fallen on a 0.8 biome gives 0.8.
        float cover = Mathf.Clamp(MathF.Max(Mathf.Clamp(weather / 0.1f, 0f, 1f), biome), 0f, 1f);
        // Fully snowy biome ground adds 0.25 m of depth; the total is capped at 0.6 m.
        float depth = Mathf.Clamp(weather + biome * BiomeBaseSnowDepth, 0f, 0.6f);
        return (cover, depth);
    }

    public float FrostCover => ViewInDungeon ? 0f : _frostCover;

    public float LightningFlash => ViewInDungeon ? 0f : _lightningFlash;

    public float LiveCloudCoverage => Local.CloudCover;

    public float LiveCloudOpacity => Local.CloudOpacity;

    public float LiveCirrus => Local.CirrusAmount;

    public float LiveFogginess => Local.FogDensity;

    public float LiveValleyMist => Local.ValleyMist;

    public float LiveRainIntensity => RainIntensity(Local);

    public float LiveSnowIntensity => SnowIntensity(Local);

    /// <summary>
    /// Full storminess at 6 strikes per minute.
    /// </summary>
    public float LiveStorminess => Mathf.Clamp(Local.LightningPerMinute / 6f, 0f, 1f);

    public float GroundBlizzard =>
        ViewInDungeon ? 0f : SnowCover * Mathf.SmoothStep(7f, 18f, WindEffectiveSpeed);

    /// <summary>
    /// Darkening never exceeds 0.62.
    /// </summary>
    public float SkyDarken => ViewInDungeon
        ? 0f
        : Mathf.Clamp(_eased.CloudCover * 0.34f + WeatherSample.RainLook(_eased.PrecipitationMmH * 0.66f) * 0.26f, 0f, 0.62f);

    public float CloudTurbulence => ViewInDungeon
        ? 0f
        : Mathf.Clamp(_eased.CloudCover * 0.3f + _eased.Instability * 0.45f
                      + WeatherSample.RainLook(_eased.PrecipitationMmH * 0.8f) * 0.4f, 0f, 1.5f);

    public Color LiveAtmosphereTint
    {
        get
        {
            if (ViewInDungeon) return Colors.White;
            var clear = new Color(1f, 1f, 1f, 1f);
            var overcast = new Color(0.88f, 0.91f, 0.95f, 1f);
            var rain = new Color(0.72f, 0.78f, 0.88f, 1f);
            var storm = new Color(0.56f, 0.62f, 0.62f, 1f);
            var tint = clear.Lerp(overcast, Mathf.Clamp(_eased.CloudCover, 0f, 1f));
            tint = tint.Lerp(rain, WeatherSample.RainLook(_eased.PrecipitationMmH * 1.6f));
            return tint.Lerp(storm, Mathf.Clamp(_eased.LightningPerMinute / 6f, 0f, 1f));
        }
    }

    public override void _Ready()
    {
        Instance = this;
        // Headless keeps Instance but creates no children, so _precipitation and _audio stay null.
        if (LaunchOptions.Headless) return;    // no camera, no weather art, no audio

        _precipitation = new Precipitation { Name = "Precipitation" };
        AddChild(_precipitation);

        _audio = new WeatherAudio { Name = "WeatherAudio" };
        AddChild(_audio);

        AddChild(new CloudLayer { Name = "CloudLayer" });    // procedural cloud cover + shadows
    }

    public string SpawnBirds(bool lift) =>
        _precipitation?.SpawnBirds(lift) ?? "There are no birds here: this process draws nothing.";

    public override void _ExitTree()
    {
        // Only clears the instance if another manager has not already replaced it.
        if (ReferenceEquals(Instance, this)) Instance = null;
    }

    public override void _Process(double delta)
    {
        double clock = TimeManager.Instance?.TotalInGameSeconds ?? 0;
        // Zero on the first frame, so the whole clock is not accumulated as one interval. A clock
        // set backwards also gives zero rather than negative time.
        double clockDelta = _clockStarted ? Math.Max(clock - _lastInGameSeconds, 0) : 0;
        _clockStarted = true;
        _lastInGameSeconds = clock;
        EnsureField();
        UpdateViewPoint();
        if (!_launchApplied && _field != null)
        {
            _launchApplied = true;
            ApplyLaunchOverride();
        }

        // Headless, nothing is drawn: once primed, a frame is skipped while the
        // clock stands still and any forced weather has finished fading.
        if (LaunchOptions.Headless)
        {
            if (!_primed && _field != null)
            {
                _primed = true;
                // Headless skips the half-day catch-up. It primes with a single read, so wetness,
                // snow and frost start at zero.
                _raw = _eased = _rawPlayer = _easedPlayer = ReadField(_viewPoint, clock);
                _windSpeed = _eased.WindSpeed;
                _windAngle = _eased.WindAngle;
            }

            bool overrideSettled = (_overrideActive ? _overrideBlend >= 1f : _overrideBlend <= 0f)
                && _overrideShift >= 1f;
            // Returning here also skips Prime, sampling and easing, so an idle headless process
            // does no work.
            if (clockDelta <= 0 && overrideSettled) return;
        }

        // Prime waits for a camera, since _hasView is only set once one has been seen; headless
        // was primed above instead.
        if (!_primed && _field != null && _hasView) Prime();

        _sampleTimer -= delta;
        if (_sampleTimer <= 0)
        {
            _sampleTimer = SampleInterval;
            _raw = ReadField(_viewPoint, clock);
            _rawBiomeSnow = SampleBiomeSnow(_viewPoint);
            // A move of more than 80 m within one sample interval (a teleport, say) snaps the
            // biome snow instead of easing across the gap.
            if (_viewPoint.DistanceSquaredTo(_lastBiomePoint) > 80f * 80f)
                _easedBiomeSnow = _rawBiomeSnow;
            _lastBiomePoint = _viewPoint;
            // The player reuses the view's sample when the two points are under 12 m apart, saving
            // a second field read.
            _rawPlayer = _groundPoint.DistanceSquaredTo(_viewPoint) < 12f * 12f
                ? _raw : ReadField(_groundPoint, clock);
        }

        Ease((float)delta);
        UpdateWind((float)delta);
        Accumulate(clockDelta);
        UpdateLightning(clock, (float)delta);
        AdvectWind((float)delta);

        Publish();
    }

    /// <summary>
    ///     Build the planetary field on first use, once the world exists, and rebuild it when a new world,
    ///     a new length of year or a new locked season arrives.
    /// </summary>
    private void EnsureField()
    {
        var rt = WorldRuntime.Current;
        if (rt is null) return;
        // The world's own length of year, so its seasons run at any period.
        int daysPerYear = TimeManager.Instance?.DaysPerYear ?? 365;
        var lockedSeason = TimeManager.Instance?.LockedSeason;
        // The field is rebuilt on a new world seed, a new length of year, or a change of locked
        // season.
        if (_field != null && _fieldSeed == rt.Seed && _fieldDays == daysPerYear
            && _fieldLockedSeason == lockedSeason) return;

        _field = new WeatherField(rt.Field, daysPerYear, lockedSeason);
        _fieldDays = daysPerYear;
        _fieldLockedSeason = lockedSeason;
        _fieldSeed = rt.Seed;
        _primed = false;
        // A launch weather is applied again to the new field.
        _launchApplied = false;           // the launch weather is applied again to the new field

        GD.Print($"[weather] field for seed {rt.Seed}; " +
                 $"steering {_field.Steering.Length():F1} m/s {WeatherSample.Compass(MathF.Atan2((float)_field.Steering.Y, (float)_field.Steering.X))}");
    }

    /// <summary>
    ///     Sample the climate where the view is. Falls back to the player until a camera exists, and on the
    ///     dedicated host, which has no camera at all: there the player stands in for the view.
    /// </summary>
    private void UpdateViewPoint()
    {
        // Once a camera has been seen, _hasView stays true and the view point keeps its last
        // position.
        if (GetViewport()?.GetCamera3D() is { } cam && GodotObject.IsInstanceValid(cam))
        {
            _viewPoint = cam.GlobalPosition;
            _hasView = true;
        }
        // With no live player body, the ground point is the view point.
        _groundPoint = GameSession.Current?.LocalClient?.Body is { } body && GodotObject.IsInstanceValid(body)
            ? body.GlobalPosition
            : _viewPoint;
        ViewInDungeon = IsInDungeon(_viewPoint);
        PlayerInDungeon = IsInDungeon(_groundPoint);
    }

    /// <summary>Test seam: set both sample points without needing a camera or a player.</summary>
    internal void SetSamplePointsForTest(Vector3 viewPoint, Vector3 groundPoint)
    {
        _viewPoint = viewPoint;
        _groundPoint = groundPoint;
        ViewInDungeon = IsInDungeon(viewPoint);
        PlayerInDungeon = IsInDungeon(groundPoint);
    }

    /// <summary>
    ///     Where the player stands; the view point while there is no player.
    /// </summary>
    public Vector3 GroundPoint => _groundPoint;

    /// <summary>
    ///     The climate at a horizontal position: the planetary field, with the scripted override blended on
    ///     top and the edge-world storm wind layered in.
    /// </summary>
    private WeatherSample ReadField(Vector3 at, double clock)
    {
        var sample = _field?.Sample((float)at.X, (float)at.Z, clock) ?? WeatherSample.Default;
        // Below 0.001 the override is treated as faded out and skipped.
        if (_overrideBlend > 0.001f) sample = WeatherProfile.Blend(sample, OverrideProfile, _overrideBlend);
        return EdgeStorm(sample, at);
    }

    /// <summary>Also overlay the sphere-edge storm wind on the field wind (edge worlds only).</summary>
    private static WeatherSample EdgeStorm(WeatherSample sample, Vector3 at)
    {
        var world = WorldRuntime.Current;
        if (world is null) return sample;
        var wind = WorldEdge.StormWind(world.Preset, at, out float stormFactor);
        if (stormFactor <= 0.001f) return sample;
        var blended = WeatherProfile.Blend(sample, WeatherType.Storm, stormFactor);
        // The storm profile is blended in first, then the wind itself is pulled toward the edge
        // storm's wind by the same factor.
        blended.Wind = blended.Wind.Lerp(wind, stormFactor);
        return blended;
    }

    /// <summary>Climate at an arbitrary world position (no easing; this is a pure lookup for logic or tools).</summary>
    public WeatherSample SampleAt(Vector3 position) => SampleAt((float)position.X, (float)position.Z);

    /// <summary>Climate at an arbitrary horizontal position, now and as the world is right now.</summary>
    public WeatherSample SampleAt(float x, float z)
    {
        if (IsInDungeon(x, z)) return WeatherSample.Subterranean;
        double clock = TimeManager.Instance?.TotalInGameSeconds ?? 0;
        return ReadField(new Vector3(x, 0, z), clock);
    }

    /// <summary>Climate at a horizontal position and an instant on the world's clock, both exactly as
    /// given, without reading the clock or easing anything.
    ///
    /// Underground it answers <see cref="WeatherSample.Subterranean"/>, regardless of the clock.</summary>
    public WeatherSample SampleAt(float x, float z, double clock)
    {
        if (IsInDungeon(x, z)) return WeatherSample.Subterranean;
        return ReadField(new Vector3(x, 0, z), clock);
    }

    /// <summary>The biome's own accumulated-snow index here: 0 on bare ground, 1 where snow always lies.
    /// Zero on a world that does not exist yet.</summary>
    private static float SampleBiomeSnow(Vector3 at) =>
        WorldRuntime.Current?.Field.SnowBiomeWeight((float)at.X, (float)at.Z) ?? 0f;

    private void Ease(float delta)
    {
        // Frame-rate independent easing toward the latest read. At 60 fps (delta ≈ 0.0167 s) blend
        // ≈ 0.0104 per frame, and after 1.6 s about 63% of any step has been taken.
        float blend = 1f - MathF.Exp(-delta / EaseSeconds);
        _eased = Toward(_eased, _raw, blend);
        _easedPlayer = Toward(_easedPlayer, _rawPlayer, blend);
        _easedBiomeSnow = Mathf.Lerp(_easedBiomeSnow, _rawBiomeSnow, blend);
        // The shift advances whether or not an override is active, so a retarget still completes
        // while fading out.
        _overrideShift = Mathf.Min(_overrideShift + delta / OverrideSeconds, 1f);
        if (_overrideActive)
            _overrideBlend = Mathf.Min(_overrideBlend + delta / OverrideSeconds, 1f);
        else if (_overrideBlend > 0f)
            _overrideBlend = Mathf.Max(_overrideBlend - delta / OverrideSeconds, 0f);
    }

    private static WeatherSample Toward(in WeatherSample a, in WeatherSample b, float t) => new(
        Mathf.Lerp(a.PressureHpa, b.PressureHpa, t),
        Mathf.Lerp(a.TendencyHpa3H, b.TendencyHpa3H, t),
        a.Wind.Lerp(b.Wind, t),
        Mathf.Lerp(a.TemperatureC, b.TemperatureC, t),
        Mathf.Lerp(a.Humidity, b.Humidity, t),
        Mathf.Lerp(a.CloudCover, b.CloudCover, t),
        Mathf.Lerp(a.CloudOpacity, b.CloudOpacity, t),
        Mathf.Lerp(a.CirrusAmount, b.CirrusAmount, t),
        Mathf.Lerp(a.PrecipitationMmH, b.PrecipitationMmH, t),
        Mathf.Lerp(a.SnowFraction, b.SnowFraction, t),
        Mathf.Lerp(a.FogDensity, b.FogDensity, t),
        Mathf.Lerp(a.LightningPerMinute, b.LightningPerMinute, t),
        Mathf.Lerp(a.Instability, b.Instability, t),
        Mathf.Lerp(a.CloudBaseM, b.CloudBaseM, t),
        Mathf.Lerp(a.ValleyMist, b.ValleyMist, t));

    // ---- Wind: direction and speed, and the gust the foliage feels ------------

    /// <summary>The live wind direction on the ground, in degrees.</summary>
    public float WindAngleDegrees => Mathf.RadToDeg(_windAngle);

    /// <summary>The wind's effective ground speed including the gust, m/s, as the foliage and audio read it.</summary>
    public float WindEffectiveSpeed => ViewInDungeon ? 0f : _windSpeed * (1f + _gust * GustFactor);

    /// <summary>The current gust envelope, 0..1, as the foliage and the audio make of it.</summary>
    public float LiveGust => ViewInDungeon ? 0f : _gust;

    /// <summary>The integrated drift of the cloud deck, integrated from the live wind each frame and
    /// wrapped at 2 048.</summary>
    public double CloudWindDriftX { get; private set; }

    public double CloudWindDriftY { get; private set; }

    /// <summary>How much a full gust adds to the wind speed.</summary>
    internal const float GustFactor = 0.4f;

    private void UpdateWind(float delta)
    {
        _windSpeed = _eased.WindSpeed;
        _windAngle = _eased.WindAngle;
        // The gust grows with wind speed and reaches full strength at 9 m/s.
        float gl = Mathf.Clamp(_windSpeed / 9f, 0f, 1f);

        float gust;
        if (_hasView)
        {
            var dir = new Vector2(MathF.Cos(_windAngle), MathF.Sin(_windAngle));
            var anchor = new Vector2((float)_windAnchor.X, (float)_windAnchor.Y);
            gust = FoliageWind.GustAt((float)_viewPoint.X, (float)_viewPoint.Z, dir, anchor, (float)_windTravel) * gl;
        }
        else
        {
            // Without a view, three incommensurate sines on real time stand in for the foliage
            // gust field. Squaring the result keeps calm stretches longer than peaks.
            double t = Time.GetTicksMsec() / 1000.0;
            float g = Mathf.Clamp((MathF.Sin((float)(t * 0.83)) * 0.50f
                                 + MathF.Sin((float)(t * 1.79) + 1.7f) * 0.32f
                                 + MathF.Sin((float)(t * 3.41) + 4.2f) * 0.18f) * 0.7f + 0.35f, 0f, 1f);
            gust = g * g * gl;
        }

        // The gust follows its target with a 0.9 s time constant.
        _gust = Mathf.Lerp(_gust, gust, 1f - MathF.Exp(-delta / 0.9f));

        // The cloud deck drifts with the live wind, gust included; frame-rate independent.
        double drift = WindEffectiveSpeed * 0.00015 * delta;
        // C# % keeps the sign, so the drift stays within -2048..2048 rather than 0..2048.
        CloudWindDriftX = (CloudWindDriftX + MathF.Cos(_windAngle) * drift) % 2048d;
        CloudWindDriftY = (CloudWindDriftY + MathF.Sin(_windAngle) * drift) % 2048d;
    }

    // ---- Accumulated surface state --------------------------------------------

    /// <summary>Bring water down off the air over an in-game interval, a rain gauge in miniature, and dry the ground over it as it passes.</summary>
    private void Accumulate(double inGameDelta)
    {
        // Nothing accumulates or dries while the camera is underground; wetness, snow and frost
        // hold their values until it comes back out.
        if (inGameDelta <= 0 || ViewInDungeon) return;
        while (inGameDelta > 0)
        {
            // A long in-game jump is split into strides of at most 300 s, all at the same _raw
            // climate. For example, 1000 s runs as 300, 300, 300 and 100.
            double seconds = Math.Min(inGameDelta, 300.0);
            AccumulateStep(_raw, (float)seconds);
            inGameDelta -= seconds;
        }
    }

    /// <summary>One stretch of in-game time at a constant climate; split out so a stride and a whole frame step identically.</summary>
    internal void AccumulateStep(WeatherSample s, float seconds)
    {
        if (s.RainMmH > 0.02f)
        {
            float onGround = Mathf.Clamp(s.RainMmH / 1.6f, 0f, 1f);
            float blend = 1f - MathF.Exp(-seconds / 160f);
            // Rain reaches full wetness at 1.6 mm/h with a 160 s time constant. The Max means
            // light rain never dries ground that is already wetter.
            _surfaceWetness = Mathf.Lerp(_surfaceWetness, MathF.Max(onGround, _surfaceWetness), blend);
        }
        else if (_surfaceWetness > 0f)
        {
            // Evaporation runs faster when it is warm, dry, windy and clear.
            float heat = Mathf.Clamp((s.TemperatureC + 4f) / 22f, 0f, 1.2f);
            float dryAir = Mathf.Clamp(1f - s.Humidity, 0f, 1f);
            float windLeverage = Mathf.Clamp(0.35f + s.WindSpeed / 9f, 0f, 1.6f);
            float sheltered = Mathf.Clamp(0.3f + (1f - s.CloudCover) * 0.9f, 0f, 1.2f);
            float rate = Mathf.Max(heat * dryAir * windLeverage * sheltered, 0.02f);
            float halfLife = 5400f / rate;
            // halfLife is used as the time constant of an exponential. At rate 1, wetness falls to
            // 1/e in 5400 s; at the 0.02 floor it takes 270000 s.
            _surfaceWetness *= MathF.Exp(-seconds / halfLife);
            if (_surfaceWetness < 0.001f) _surfaceWetness = 0f;
        }

        // Snow builds up from falling snow and melts above freezing, faster in rain.
        _weatherSnowDepth += s.SnowMmH * (seconds / 3600f) * 0.01f;
        if (s.TemperatureC > 0f && _weatherSnowDepth > 0f)
        {
            // Melt is in metres per hour. At 5 °C with 1 mm/h of rain: 0.0075 + 0.0009 = 0.0084 m
            // per hour.
            float melt = s.TemperatureC * 0.0015f;
            melt += s.RainMmH * 0.0009f;
            _weatherSnowDepth = MathF.Max(_weatherSnowDepth - melt * (seconds / 3600f), 0f);
        }
        _weatherSnowDepth = MathF.Min(_weatherSnowDepth, 0.6f);

        // Cover is full at 10 cm of depth. Ground more than half covered loses its wetness with a
        // 600 s time constant.
        float snowCover = Mathf.Clamp(_weatherSnowDepth / 0.1f, 0f, 1f);
        if (snowCover > 0.5f) _surfaceWetness *= MathF.Exp(-seconds / 600f);

        // Frost: rain washes it off, cold ground grows it (faster under a clear
        // sky), and above freezing it thaws, the melt wetting bare ground.
        if (s.RainMmH > 0.02f)
            _frostCover = MathF.Max(0f, _frostCover - s.RainMmH * 0.2f * (seconds / 60f));
        else if (s.TemperatureC <= 2f)
        {
            // 2 °C gives 0 and -2 °C gives 1. This branch only runs without rain.
            float coldness = Mathf.Clamp((2f - s.TemperatureC) / 4f, 0f, 1f);
            // Clear skies cool the ground by radiating warmth away;
            // overcast holds the warmth in.
            float cooling = Mathf.Clamp(1f - s.CloudCover * 0.65f, 0.35f, 1f);
            float bite = coldness * cooling;
            float blend = 1f - MathF.Exp(-seconds / 1800f);
            // Frost only grows in this branch, with a 1800 s time constant, toward the larger of
            // bite and the current cover.
            _frostCover = Mathf.Lerp(_frostCover, MathF.Max(bite, _frostCover), blend);
        }
        else if (_frostCover > 0f)
        {
            // Ground above freezing thaws, fastest where the air is warm and
            // the sky clear. Thawed frost becomes standing water on bare ground.
            float heat = (s.TemperatureC - 1f) * 0.25f;
            float sunlight = 0.4f + 0.6f * (1f - s.CloudCover);
            float thaw = heat * sunlight * (seconds / 1200f);
            float before = _frostCover;
            _frostCover = MathF.Max(0f, _frostCover - thaw);
            float frozen = before - _frostCover;
            // Meltwater adds a fifth of the thawed frost to wetness, but only where less than 20%
            // of the ground is snow-covered.
            if (frozen > 0f && snowCover < 0.2f)
                _surfaceWetness = Mathf.Clamp(_surfaceWetness + frozen * 0.2f, 0f, 0.6f);
        }
        // A heavy fall covers the frost over.
        if (snowCover > 0.6f) _frostCover *= MathF.Exp(-seconds / 300f);
        if (_frostCover < 0.001f) _frostCover = 0f;
    }

    /// <summary>Catch up across the last half day of climate, so the surface starts in balance with the
    /// recent weather rather than from a fresh, dry start. Every stride is a pure evaluation of the field
    /// at a recorded instant — no clock is advanced and no override is touched.</summary>
    public void Prime()
    {
        // Runs once per field. EnsureField clears _primed when it builds a new field, which allows
        // another catch-up.
        if (_field == null || _primed) return;
        _primed = true;

        double now = TimeManager.Instance?.TotalInGameSeconds ?? 0;
        _surfaceWetness = 0f;
        _weatherSnowDepth = 0f;
        _frostCover = 0f;
        _rawBiomeSnow = _easedBiomeSnow = SampleBiomeSnow(_viewPoint);
        _lastBiomePoint = _viewPoint;
        // Resetting the clock bookkeeping stops the next frame from counting the primed stretch a
        // second time.
        _lastInGameSeconds = now;
        _clockStarted = true;

        // 43200 / 150 = 288 strides at past instants. Each ReadField applies the override blend as
        // it stands now.
        for (double t = now - PrimeSeconds; t < now; t += PrimeStep)
            AccumulateStep(ReadField(_viewPoint, t), (float)PrimeStep);

        _raw = ReadField(_viewPoint, now);
        _eased = _raw;
        _rawPlayer = ReadField(_groundPoint, now);
        _easedPlayer = _rawPlayer;
        GD.Print("[weather] " + _eased.Describe());
        GD.Print($"[weather] ground wetness {SurfaceWetness:F2}, lying snow {SnowDepth * 100:F0} cm, frost {FrostCover:F2}");
    }

    // ---- Forced weather: testing, and the host's console over the network ------

    private void ApplyLaunchOverride()
    {
        string value = LaunchOptions.Weather;
        // An empty option means no forced weather and no message.
        if (value.Length == 0) return;
        if (Enum.TryParse(value, ignoreCase: true, out WeatherType type))
        {
            // Snapped, so the session starts already in that weather instead of easing in over 24
            // s.
            SetWeatherType(type, snap: true);
            GD.Print($"[weather] forced to {type} by the command line");
        }
        else
            GD.PrintErr($"[weather] '{value}' is not a weather; ignoring -weather.");
    }

    // ---- Lightning and thunder --------------------------------------------------

    private void UpdateLightning(double clock, float delta)
    {
        // Decays at 4.5 per second, so a full flash is gone in about 0.22 s.
        _lightningFlash = MathF.Max(_lightningFlash - delta * 4.5f, 0f);

        if (ViewInDungeon)
        {
            // Underground the sky is silent the moment the camera is under it.
            // Kill everything already queued, keep the strike bookkeeping
            // current so stepping back out draws no stale burst.
            _lightningFlash = 0f;
            _thunderAt = double.MaxValue;
            // Keeps the bucket current underground, so stepping back outside does not roll for the
            // time spent below.
            _lastBucket = (long)(clock / StrikeBucket);
            return;
        }

        if (_field == null) return;
        // Thunder is timed on real engine ticks, not the in-game clock, so the delay after the
        // flash follows the speed of sound. At 5200 m that is about 15.2 s.
        double now = Time.GetTicksMsec() / 1000.0;
        if (now >= _thunderAt)
        {
            _thunderAt = double.MaxValue;      // one thunder per strike
            _audio?.Thunder(_thunderDistance);
        }

        float rate = _eased.LightningPerMinute;
        if (rate <= 0.01f)
        {
            // Keeping the bucket current means a storm that arrives starts rolling from now, not
            // across the calm buckets before it.
            _lastBucket = (long)(clock / StrikeBucket);    // no backlog of buckets when a storm arrives
            return;
        }

        // Strikes are rolled once per 24 in-game-second bucket. Buckets the clock skips over are
        // not rolled.
        long bucket = (long)(clock / StrikeBucket);
        if (bucket == _lastBucket) return;
        _lastBucket = bucket;

        float secondsPerInGameDay = TimeManager.Instance?.RealSecondsPerInGameDay ?? 1800f;
        float realSecondsPerBucket = (float)StrikeBucket * secondsPerInGameDay / 86400f;
        // With the default 1800 real seconds per day, a bucket is 0.5 real s. At 6 strikes per
        // minute the chance is 6 × 0.5 / 60 = 0.05.
        float chance = rate * realSecondsPerBucket / 60f;     // strikes per minute → per bucket

        // The roll hashes the field seed and the bucket (both halves of the long). The same seed
        // and clock therefore give the same strike, bearing and range on every run, measured from
        // each view.
        if (WorldSeed.ToUnit(WorldSeed.Hash(_fieldSeed ^ 0x11A9C5, (int)bucket, (int)(bucket >> 32))) >= chance) return;

        // A random bearing and distance from the view, at the cloud base.
        float angle = WorldSeed.ToRange(WorldSeed.Hash(_fieldSeed, (int)bucket, 1), 0f, Mathf.Tau);
        float range = WorldSeed.ToRange(WorldSeed.Hash(_fieldSeed, (int)bucket, 2), 180f, 5200f);
        var point = new Vector3(_viewPoint.X + MathF.Cos(angle) * range, _eased.CloudBaseM,
                                _viewPoint.Z + MathF.Sin(angle) * range);

        // The flash is 1 at the view, fading linearly with range to 0.35 at 5200 m.
        _lightningFlash = Mathf.Lerp(1f, 0.35f, Mathf.Clamp(range / 5200f, 0f, 1f));
        _thunderDistance = range;
        _thunderAt = now + range / 343.0;
        OnLightning?.Invoke(point, range);
    }

    /// <summary>Impose a weather, easing to it. <c>snap</c> jumps there.</summary>
    public void SetWeatherType(WeatherType type, bool snap = false)
    {
        BeginOverride(type, active: true);
        if (snap)
        {
            _overrideBlend = 1f;
            _overrideShift = 1f;
            // From equal to To makes OverrideProfile the target itself. The re-reads below stop
            // the eased values from fading in.
            _overrideFrom = _overrideTo;
            double clock = TimeManager.Instance?.TotalInGameSeconds ?? 0;
            _raw = ReadField(_viewPoint, clock);
            _eased = _raw;
            _rawPlayer = ReadField(_groundPoint, clock);
            _easedPlayer = _rawPlayer;
        }

        // A client that forces weather changes only its own view. IsHost is also true offline,
        // where Broadcast does nothing.
        if (IsHost())
        {
            Broadcast();
        }
    }

    public void ClearOverride()
    {
        _overrideActive = false;

        if (IsHost())
        {
            Broadcast();
        }
    }

    /// <summary>
    /// True outside the tree, without a peer, when disconnected, or on the server, so single-player
    /// counts as host.
    /// </summary>
    private bool IsHost() => !IsInsideTree()
                             || Multiplayer?.MultiplayerPeer == null
                             || Multiplayer.MultiplayerPeer.GetConnectionStatus() ==
                             MultiplayerPeer.ConnectionStatus.Disconnected
                             || Multiplayer.IsServer();

    /// <summary>True while inside the tree with a multiplayer peer that is not disconnected.</summary>
    private bool IsNetworked() =>
        IsInsideTree() &&
        Multiplayer?.MultiplayerPeer != null &&
        Multiplayer.MultiplayerPeer.GetConnectionStatus() !=
        MultiplayerPeer.ConnectionStatus.Disconnected;

    private void Broadcast()
    {
        if (!IsNetworked()) return;
        Rpc(MethodName.ApplyOverride, (int)_override, _overrideActive);
    }

    public void SyncToClient(long peerId)
    {
        // An inactive override is not sent, since a joining client starts without one.
        if (!IsHost() || !IsNetworked() || !_overrideActive) return;
        RpcId(peerId, MethodName.ApplyOverride, (int)_override, true);
    }

    /// <summary>
    /// Authority mode accepts calls only from the multiplayer authority. CallLocal false keeps the
    /// host from applying its own broadcast twice.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false,
        TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ApplyOverride(int type, bool active)
    {
        if (active)
            BeginOverride((WeatherType)type, active: true);
        else
            _overrideActive = false;
    }

    private void BeginOverride(WeatherType type, bool active)
    {
        var to = WeatherProfile.For(type);

        // Retarget from wherever the air is mid-way there
        if (_overrideBlend > 0.001f)
        {
            // The same target again keeps its progress. A new target starts a 24 s shift from the
            // profile currently blended in.
            if (to != _overrideTo)
            {
                _overrideFrom = OverrideProfile;
                _overrideShift = 0f;
            }
        }
        else
        {
            // With nothing blended in there is nothing to shift from; the blend fade carries the
            // change instead.
            _overrideFrom = to;
            _overrideShift = 1f;
        }

        _overrideTo = to;
        _override = type;
        _overrideActive = active;
    }

    private void AdvectWind(float delta)
    {
        // Travel integrates the wind speed; when the wind turns, the phase anchor is
        // rebased so the gust pattern does not jump.
        double speed = _windSpeed * 0.8 + 0.4;
        _windTravel += speed * delta;
        // The NaN start skips a rebase on the first frame, when there is no previous angle.
        if (!double.IsNaN(_anchorAngle) && _anchorAngle != _windAngle)
            _windAnchor = FoliageWind.Rebase(_windAnchor, _viewPoint.X, _viewPoint.Z, _anchorAngle, _windAngle);
        _anchorAngle = _windAngle;
    }

    private void Publish()
    {
        // Headless publishes nothing: it has no renderer, precipitation or audio.
        if (LaunchOptions.Headless) return;

        var s = Local;
        float windSpeed = ViewInDungeon ? 0f : _windSpeed;
        float gust = LiveGust;
        var wind = new Vector2(MathF.Cos(_windAngle), MathF.Sin(_windAngle));
        RenderingServer.GlobalShaderParameterSet(ShaderWindAnchor, new Vector2((float)_windAnchor.X, (float)_windAnchor.Y));
        RenderingServer.GlobalShaderParameterSet(ShaderWindTravel, (float)_windTravel);
        RenderingServer.GlobalShaderParameterSet(ShaderWindAngle, _windAngle);
        RenderingServer.GlobalShaderParameterSet(ShaderWindSpeedMs, windSpeed);
        RenderingServer.GlobalShaderParameterSet(ShaderWindDirection, wind);
        RenderingServer.GlobalShaderParameterSet(ShaderWindGust, gust);
        RenderingServer.GlobalShaderParameterSet(ShaderSurfaceWetness, SurfaceWetness);
        WorldWetLook.Step(SurfaceWetness);
        RenderingServer.GlobalShaderParameterSet(ShaderSnowCover, SnowCover);
        RenderingServer.GlobalShaderParameterSet(ShaderWeatherSnowCover, WeatherSnowCover);
        RenderingServer.GlobalShaderParameterSet(ShaderSnowDepth, SnowDepth);
        RenderingServer.GlobalShaderParameterSet(ShaderFrostCover, FrostCover);
        RenderingServer.GlobalShaderParameterSet(ShaderSeasonMix, SeasonField.Weights(TimeManager.Instance));
        RenderingServer.GlobalShaderParameterSet(ShaderPrecipRate, s.PrecipitationMmH);
        RenderingServer.GlobalShaderParameterSet(ShaderRainRate, s.RainMmH);
        RenderingServer.GlobalShaderParameterSet(ShaderLightningFlash, LightningFlash);

        _precipitation?.Drive(s, _viewPoint, _groundPoint, LightningFlash);
        _audio?.Drive(s, gust, WorldRuntime.Current != null && !ViewInDungeon, _viewPoint);
    }

    /// <summary>One line for an operator's console.</summary>
    public string Describe()
    {
        if (ViewInDungeon) return "Subterranean (isolated from outside weather)";
        string forced = _overrideActive ? $"   [forced {_override}]" : string.Empty;
        return _eased.Describe() + forced;
    }

}
