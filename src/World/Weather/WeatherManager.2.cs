using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Net;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Weather;

/// <summary>
/// Turns the weather field into the weather just over the player's head.
/// There is one of these in the world, and it does four things:
///
///   Samples the field every 0.25 s and eases toward the new sample over
///   1.6 s, so the weather changes like weather and not like the flip of a
///   switch.
///
///   Accumulates ground wetness and lying snow over in-game time, because
///   ground is the integral of rain minus the integral of evaporation, and
///   you can't get that from the instantaneous rate alone.
///
///   Advects the wind with a single scrolling offset and drifts the cloud
///   image along the wind.
///
///   Publishes everything as global shader parameters. Every outdoor
///   material that wants wind or wetness reads these by name, so the value
///   is written once here instead of every material keeping its own copy.
///
/// The overhead sky is sampled at the camera (<see cref="_viewPoint"/>), and
/// <see cref="PlayerRainIntensity"/>/<see cref="PlayerSnowIntensity"/> give a
/// second, separately eased sample at the player's body.
///
/// <para>
/// Without a world runtime there is no field to sample; the manager then
/// falls back to the default sample and absence is not an error.
/// </para>
/// </summary>
public sealed partial class WeatherManager : Node
{
	public static WeatherManager Instance { get; private set; }

	/// <summary>
	/// How often the field is re-sampled, in seconds of frame time.
	/// </summary>
	private const double SampleInterval = 0.25;
	private const float EaseSeconds = 1.6f;

	/// <summary>How long an operator override takes to blend fully in or out.</summary>
	private const float OverrideSeconds = 18f;

	/// <summary>Below this distance between camera and player the camera's
	/// sample is reused for the player.</summary>
	private const float PlayerSampleSplit = 12f;

	/// <summary>How much weather history <see cref="Prime"/> replays, and in
	/// what steps, in in-game seconds.</summary>
	private const double PrimeSeconds = 43200.0;
	private const double PrimeStep = 150.0;

	/// <summary>The global shader uniforms are named once here, because a
	/// misspelt name fails silently: the shader just reads zero. Keep the
	/// names identical to the shaders and this is the one place to check.</summary>
	private static readonly StringName ShaderWindAngle = "wind_angle";
	private static readonly StringName ShaderWindSpeedMs = "wind_speed_ms";
	private static readonly StringName ShaderWindDirection = "wind_direction";
	private static readonly StringName ShaderWindGust = "wind_gust";
	private static readonly StringName ShaderWindOffset = "wind_offset";
	private static readonly StringName ShaderSurfaceWetness = "surface_wetness";
	private static readonly StringName ShaderSnowCover = "snow_cover";
	private static readonly StringName ShaderPrecipRate = "precip_rate";
	private static readonly StringName ShaderLightningFlash = "lightning_flash";

	private WeatherField _field;
	private int _fieldSeed = int.MinValue;
	private double _sampleTimer;

	private WeatherSample _raw = WeatherSample.Default;
	private WeatherSample _eased = WeatherSample.Default;

	private double _lastInGameSeconds;
	private bool _clockStarted;
	private Vector3 _viewPoint;

	private bool _primed;
	private bool _launchApplied;
	private WeatherType _override;
	private float _overrideBlend;
	private bool _overrideActive;
	private Precipitation _precipitation;
	private WeatherAudio _audio;

	private double _windOffsetX;
	private double _windOffsetZ;
	private float _windAngle;
	private float _windSpeed = 3.5f;

	/// <summary>How much a full gust adds on top of the mean wind speed:
	/// 0.4 means a full gust blows 40% harder.</summary>
	private const float GustFactor = 0.4f;
	private float _gust;

	/// <summary>
	/// Where the player is standing, and the sample taken there.
	///
	/// <para>Falls back to the camera position when there is no local
	/// player body.</para>
	/// </summary>
	private Vector3 _groundPoint;
	private bool _hasView;
	private WeatherSample _rawPlayer = WeatherSample.Default;
	private WeatherSample _easedPlayer = WeatherSample.Default;

	public WeatherSample Local => _eased;

	/// <summary>The eased weather at the player's position. This is what
	/// <see cref="PlayerRainIntensity"/> and the other player values derive
	/// from.</summary>
	public WeatherSample AtPlayer => _easedPlayer;

	/// <summary>Raised when lightning strikes, with the strike position and
	/// its distance from the view point.</summary>
	public event System.Action<Vector3, float> OnLightning;

	#region Node lifecycle

	public override void _Ready(
	)
	{
		// The last manager to become ready is the instance; _ExitTree clears it only if it is
		// still this one.
		Instance = this;

		_precipitation = new Precipitation { Name = "Precipitation" };
		AddChild(_precipitation);

		_audio = new WeatherAudio { Name = "WeatherAudio" };
		AddChild(_audio);

		AddChild(new CloudLayer { Name = "CloudLayer" });
	}

	public override void _ExitTree(
	)
	{
		if (Instance == this)
		{
			Instance = null;
		}
	}

	public override void _Process(
		double delta
	)
	{
		double clock = TimeManager.Instance?.TotalInGameSeconds ?? 0.0;
		// The first frame integrates nothing, so the whole clock since zero is not poured into the
		// ground at once. A clock that goes backwards counts as zero.
		double inGameDelta = _clockStarted ? System.Math.Max(clock - _lastInGameSeconds, 0.0) : 0.0;
		_clockStarted = true;
		_lastInGameSeconds = clock;

		EnsureField();
		UpdateViewPoint();

		// Runs once per field and before priming, so a forced type is already blended in at full
		// weight when the history is replayed.
		if (!_launchApplied && _field != null)
		{
			_launchApplied = true;
			ApplyLaunchOverride();
		}

		// Prime the instant there is both a field and a view point, so the
		// player arrives in weather with a history behind it.
		if (!_primed && _field != null && _hasView)
		{
			Prime();
		}

		// The timer starts at zero, so the first frame samples at once.
		_sampleTimer -= delta;
		if (_sampleTimer <= 0.0)
		{
			_sampleTimer = SampleInterval;
			_raw = ReadField(_viewPoint, clock);
			// 12 m matches PlayerSampleSplit; the squared distance is compared so no square root
			// is needed. Within that range the camera's sample is reused.
			_rawPlayer = _groundPoint.DistanceSquaredTo(_viewPoint) < 12f * 12f
				? _raw
				: ReadField(_groundPoint, clock);
		}

		// Ease runs first because the wind, lightning and publishing below all read the eased
		// sample. Ground accumulation reads the raw sample instead.
		Ease((float)delta);
		UpdateWind((float)delta);
		Accumulate(inGameDelta);
		UpdateLightning(clock, (float)delta);
		AdvectWind((float)delta);
		Publish();
	}

	#endregion

	#region Field and sampling

	private void EnsureField(
	)
	{
		var runtime = WorldRuntime.Current;
		if (runtime == null)
		{
			return;
		}

		// The field is rebuilt only when the world seed changes; the int.MinValue start forces the
		// first build.
		if (_field != null && _fieldSeed == runtime.Seed)
		{
			return;
		}

		int daysPerYear = TimeManager.Instance?.DaysPerYear ?? 120;
		_field = new WeatherField(runtime.Field, daysPerYear);
		_fieldSeed = runtime.Seed;
		// A new field starts a fresh history and re-applies the launch override.
		_primed = false;
		_launchApplied = false;

		GD.Print($"[weather] field for seed {runtime.Seed}; " +
				 $"steering {_field.Steering.Length():F1} m/s {WeatherSample.Compass(Mathf.Atan2(_field.Steering.Y, _field.Steering.X))}");
	}

	private void UpdateViewPoint(
	)
	{
		var camera = GetViewport()?.GetCamera3D();
		// Without a camera the last view point is kept and _hasView stays false, which holds back
		// priming.
		if (camera != null && GodotObject.IsInstanceValid(camera))
		{
			_viewPoint = camera.GlobalPosition;
			_hasView = true;
		}

		var body = GameSession.Current?.LocalClient?.Body;
		_groundPoint = body != null && GodotObject.IsInstanceValid(body)
			? body.GlobalPosition
			: _viewPoint;
	}

	/// <summary>Where the player's weather is being taken from. Exposed so a
	/// HUD or a test can report the weather for the place the player is
	/// actually standing rather than for the camera.</summary>
	public Vector3 GroundPoint => _groundPoint;
	#endregion

	#region Easing and wind

	private WeatherSample ReadField(Vector3 at, double clock)
	{
		WeatherSample sample = _field?.Sample(at.X, at.Z, clock)
							   ?? WeatherSample.Default;

		// A blend below 0.001 is treated as none and the field sample is returned unchanged.
		if (_overrideBlend <= 0.001f)
		{
			return sample;
		}

		// Blend the forced type over what the field says, by the override's
		// current weight.
		return WeatherProfile.Blend(sample, _override, _overrideBlend);
	}

	/// <summary>What the weather is at one point in the world, right now.
	/// Other systems need to be able to ask about points other than the
	/// camera.</summary>
	public WeatherSample SampleAt(Vector3 position)
		=> SampleAt(position.X, position.Z);

	public WeatherSample SampleAt(float x, float z)
	{
		double clock = TimeManager.Instance?.TotalInGameSeconds ?? 0.0;
		return ReadField(new Vector3(x, 0f, z), clock);
	}

	/// <summary>Like the other overloads, but at a world clock the caller
	/// supplies.</summary>
	public WeatherSample SampleAt(
		float x,
		float z,
		double clock
	)
		=> ReadField(new Vector3(x, 0f, z), clock);

	private void Ease(float delta)
	{
		// Frame-rate independent exponential easing: at 60 fps t is about 0.0104, and after 1.6 s
		// a change is about 63% done.
		float t = 1f - Mathf.Exp(-delta / EaseSeconds);
		_eased = Toward(_eased, _raw, t);
		_easedPlayer = Toward(_easedPlayer, _rawPlayer, t);

		if (_overrideActive)
		{
			// An override takes 18 s to blend fully in, and 18 s to fade out after it is cleared.
			_overrideBlend = Mathf.Min(_overrideBlend + delta / OverrideSeconds, 1f);
		}
		else if (_overrideBlend > 0f)
		{
			_overrideBlend = Mathf.Max(_overrideBlend - delta / OverrideSeconds, 0f);
		}
	}

	private static WeatherSample Toward(
		in WeatherSample a,
		in WeatherSample b,
		float t
	)
	{
		return new WeatherSample(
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
			Mathf.Lerp(a.CloudBaseM, b.CloudBaseM, t)
		);
	}

	private void UpdateWind(
		float delta
	)
	{
		_windSpeed = _eased.WindSpeed;
		_windAngle = _eased.WindAngle;

		// gustNoise: 3 sines of unrelated periods so it never looks
		// periodic, scaled by speed so a still day doesn't gust at all.
		// This only drives visuals, so a frame clock is correct here.
		double t = Time.GetTicksMsec() / 1000.0;
		// The sine amplitudes sum to 1, so the raw noise spans -0.35 to 1.05 before clamping.
		float gustNoise = (Mathf.Sin((float)(t * 0.83)) * 0.5f
						   + Mathf.Sin((float)(t * 1.79) + 1.7f) * 0.32f
						   + Mathf.Sin((float)(t * 3.41) + 4.2f) * 0.18f)
						  * 0.70f
						  + 0.35f;
		gustNoise = Mathf.Clamp(gustNoise, 0f, 1f);

		float speedFactor = Mathf.Clamp(_windSpeed / 9f, 0f, 1f);
		// Squaring biases gusts toward calm; speedFactor reaches full strength at 9 m/s.
		float targetGust = gustNoise * gustNoise * speedFactor;
		// Gusts ease with a 0.9 s time constant so they swell instead of jumping.
		_gust = Mathf.Lerp(_gust, targetGust, 1f - Mathf.Exp(-delta / 0.9f));

		// The cloud image drifts along the wind, faster when the wind is.
		double driftRate = (WindEffectiveSpeed * 0.00015) * delta;
		// Wrapping at 2048 keeps the double bounded. C# % keeps the sign, so drift against an axis
		// stays in (-2048, 0].
		CloudWindDriftX = (CloudWindDriftX
						   + Mathf.Cos(_windAngle) * driftRate) %
						  2048.0;
		CloudWindDriftY = (CloudWindDriftY
						   + Mathf.Sin(_windAngle) * driftRate) %
						  2048.0;
	}

	#endregion

	#region Accumulation

	private void Accumulate(
		double inGameDelta
	)
	{
		if (inGameDelta <= 0.0)
		{
			return;
		}

		// Wetness and snow are integrals over in-game time, so they follow
		// how much world time passed rather than how many frames. A large
		// jump is integrated in chunks of at most 300 in-game seconds.
		while (inGameDelta > 0.0)
		{
			// 300 s chunks keep each exponential step small when the world clock jumps far in one
			// frame.
			double chunk = System.Math.Min(inGameDelta, 300.0);
			AccumulateStep(_raw, (float)chunk);
			inGameDelta -= chunk;
		}
	}

	/// <summary>
	/// Advances ground wetness and lying snow by one step of in-game seconds.
	/// </summary>
	private void AccumulateStep(
		WeatherSample s,
		float seconds
	)
	{
		if (s.RainMmH > 0.02f)
		{
			float target = Mathf.Clamp(s.RainMmH / 1.6f, 0f, 1f);
			float k = 1f - Mathf.Exp(-seconds / 160f);
			// Taking the max means rain only ever raises wetness toward its target and never dries
			// it. 1.6 mm/h or more aims at full wetness; a 300 s chunk moves about 85% of the way.
			SurfaceWetness = Mathf.Lerp(SurfaceWetness, Mathf.Max(target, SurfaceWetness), k);
		}
		else if (SurfaceWetness > 0f)
		{
			// Drying is faster when it is warm, dry, windy and sunny.
			float heat = Mathf.Clamp((s.TemperatureC + 4f) / 22f, 0f, 1.2f);
			float drydness = Mathf.Clamp(1f - s.Humidity, 0f, 1f);
			float windy = Mathf.Clamp(0.35f + s.WindSpeed / 9f, 0f, EaseSeconds);
			float sunny = Mathf.Clamp(0.3f + (1f - s.CloudCover) * 0.9f, 0f, 1.2f);
			float evap = Mathf.Max(heat * drydness * windy * sunny, 0.02f);

			// A 90 min time constant at unit evaporation rate, exponential
			// decay from there.
			float halfLife = 5400f / evap;
			SurfaceWetness *= System.MathF.Exp(-seconds / halfLife);
			if (SurfaceWetness < 0.001f)
			{
				SurfaceWetness = 0f;
			}
		}

		// Snowfall builds depth in metres; warmth and rain melt it back.
		SnowDepth += s.SnowMmH * (seconds / 3600f) * 0.01f;
		if (s.TemperatureC > 0f && SnowDepth > 0f)
		{
			// At 5 °C this melts 7.5 mm per hour; 4 mm/h of rain adds another 3.6 mm.
			float melt = s.TemperatureC * 0.0015f; // m/(h*C), roughly 1.5 mm per degree per hour
			melt += s.RainMmH * 0.0009f;
			SnowDepth = System.MathF.Max(SnowDepth - melt * (seconds / 3600f), 0f);
		}

		// Lying snow is capped at 0.6 m after melting has been applied.
		SnowDepth = System.MathF.Min(SnowDepth, 0.6f);
		if (SnowCover > 0.5f)
		{
			// More than 5 cm of lying snow pulls wetness down with a 600 s time constant.
			SurfaceWetness *= System.MathF.Exp(-seconds / 600f);
		}
	}

	/// <summary>
	/// Builds the ground history from scratch by replaying the last twelve
	/// in-game hours of weather at the view point, so the world starts with
	/// wetness and snow that fit the weather it has had.
	/// </summary>
	public void Prime(
	)
	{
		if (_field == null || _primed)
		{
			return;
		}

		_primed = true;

		double now = TimeManager.Instance?.TotalInGameSeconds ?? 0.0;

		// Start from nothing and let the replay build the ground up through
		// the same accumulation every live frame uses.
		SurfaceWetness = 0f;
		SnowDepth = 0f;

		// Restarting the clock here stops the next frame from integrating the replayed span a
		// second time.
		_lastInGameSeconds = now;
		_clockStarted = true;

		// Twelve hours in 150 s steps is 288 samples, each taken at the start of its step and
		// ending just before now.
		for (double t = now - PrimeSeconds; t < now; t += PrimeStep)
		{
			WeatherSample s = ReadField(_viewPoint, t);
			AccumulateStep(s, (float)PrimeStep);
		}

		// The eased values snap to the current sample, so the first frame does not ease in from
		// the default weather.
		_raw = ReadField(_viewPoint, now);
		_eased = _raw;
		_rawPlayer = ReadField(_groundPoint, now);
		_easedPlayer = _rawPlayer;

		GD.Print("[weather] " + _eased.Describe());
		GD.Print($"[weather] ground wetness {SurfaceWetness:F2}, lying snow {SnowDepth * 100f:F0} cm");
	}

	/// <summary>
	/// Applies a weather type forced from the command line.
	/// </summary>
	private void ApplyLaunchOverride(
	)
	{
		string forced = LaunchOptions.Weather;
		if (forced.Length == 0)
		{
			return;
		}

		// Case does not matter, and Enum.TryParse also accepts a numeric string.
		if (System.Enum.TryParse<WeatherType>(forced, ignoreCase: true, out var type))
		{
			SetWeatherType(type, snap: true);
			GD.Print($"[weather] forced to {type} by the command line");
		}
		else
		{
			GD.PushWarning("[weather] '" + forced + "' is not a weather; ignoring -weather.");
		}
	}

	#endregion

	#region Lightning

	/// <summary>
	/// Strikes are decided per 24-world-second bucket from a seeded hash, so
	/// the same storm flashes at the same moments for the same seed, and the
	/// strike lands at a seeded bearing and distance from the view point.
	/// </summary>
	private const double StrikeBucket = 24.0;

	private long _lastBucket = long.MinValue;
	private double _thunderAt = double.MaxValue;
	private float _thunderDistance;

	private void UpdateLightning(
		double clock,
		float delta
	)
	{
		LightningFlash = System.MathF.Max(LightningFlash - delta * 4.5f, 0f);
		if (_field == null)
		{
			return;
		}

		// Thunder is timed on the frame clock, so the delay is in real seconds whatever the world
		// time scale. Only one thunder is pending at a time; a newer strike replaces it.
		double now = Time.GetTicksMsec() / 1000.0;
		if (now >= _thunderAt)
		{
			_thunderAt = double.MaxValue;
			_audio?.Thunder(_thunderDistance);
		}

		float perMinute = _eased.LightningPerMinute;
		if (perMinute <= 0.01f)
		{
			// Keeping the bucket current while calm marks it as already decided, so a storm that
			// starts mid-bucket can first strike at the next bucket boundary.
			_lastBucket = (long)(clock / StrikeBucket);
			return;
		}

		long bucket = (long)(clock / StrikeBucket);
		if (bucket == _lastBucket)
		{
			return;
		}

		_lastBucket = bucket;

		// The rate is per real minute, so scale by how many real seconds one
		// bucket of world time lasts.
		float realSecondsPerDay = TimeManager.Instance?.RealSecondsPerInGameDay ?? 1800f;
		// With the fallback 1800 real seconds per in-game day, one 24 s bucket lasts 24 × 1800 /
		// 86400 = 0.5 real seconds, so 6 strikes per minute gives a chance of 6 × 0.5 / 60 = 0.05
		// per bucket.
		float bucketRealSeconds = 24f * realSecondsPerDay / 86400f;
		float chance = perMinute * bucketRealSeconds / 60f;
		// A strike happens when the bucket's seeded hash, as a 0-1 value, falls below the chance.
		// The 64-bit bucket is split into low and high halves so both feed the hash.
		if (WorldSeed.ToUnit(WorldSeed.Hash(_fieldSeed ^ 1157573, (int)bucket, (int)(bucket >> 32))) >= chance)
		{
			return;
		}

		// Salts 1 and 2 give bearing and distance independent values from the same bucket.
		float bearing = WorldSeed.ToRange(WorldSeed.Hash(_fieldSeed, (int)bucket, 1), 0f, Mathf.Tau);
		float distance = WorldSeed.ToRange(WorldSeed.Hash(_fieldSeed, (int)bucket, 2), 180f, 5200f);
		Vector3 strike = new Vector3(
			_viewPoint.X + System.MathF.Cos(bearing) * distance,
			_eased.CloudBaseM,
			_viewPoint.Z + System.MathF.Sin(bearing) * distance
		);

		// Flash strength falls linearly with distance: about 0.98 at 180 m, down to 0.35 at 5200
		// m.
		LightningFlash = Mathf.Lerp(1f, 0.35f, Mathf.Clamp(distance / 5200f, 0f, 1f));
		_thunderDistance = distance;
		// Sound travels at 343 m/s, so a strike at 5200 m is heard about 15.2 s after the flash.
		_thunderAt = now + distance / 343.0;
		OnLightning?.Invoke(strike, distance);
	}

	public float SurfaceWetness { get; private set; }
	public float SnowDepth { get; private set; }

	/// <summary>
	/// <see cref="SnowDepth"/> as a 0-1 cover, full from 10 cm of lying snow.
	/// </summary>
	public float SnowCover => Mathf.Clamp(SnowDepth / 0.1f, 0f, 1f);

	/// <summary>
	/// 0-1 flash of the latest strike, brighter the closer it was, fading
	/// out quickly.
	/// </summary>
	public float LightningFlash { get; private set; }

	#endregion

	#region Live atmosphere and living wind

	/// <summary>
	/// Eased values of the overhead sample, so a change eases in over 1.6 s
	/// instead of arriving in one frame.
	/// </summary>
	public float LiveCloudCoverage => _eased.CloudCover;
	public float LiveCloudOpacity => _eased.CloudOpacity;
	public float LiveCirrus => _eased.CirrusAmount;
	public float LiveFogginess => _eased.FogDensity;
	public float LiveRainIntensity => RainIntensity(_eased);
	public float LiveSnowIntensity => SnowIntensity(_eased);

	/// <summary>
	/// <see cref="SnowCover"/> gated behind how hard the wind is actually
	/// blowing: snow on the ground <i>and</i> wind to move it. Smoothstepped
	/// between 7 and 18 m/s so it can't flip in a single frame.
	/// </summary>
	public float GroundBlizzard => SnowCover * Mathf.SmoothStep(7f, 18f, WindEffectiveSpeed);

	/// <summary>
	/// The weather type the eased sample classifies as.
	/// </summary>
	public WeatherType CurrentWeather => _eased.Classify();
	/// <summary>
	/// Manual while an override is active, even during its blend in.
	/// </summary>
	public WeatherMode Mode => _overrideActive ? WeatherMode.Manual : WeatherMode.Auto;

	public float WindAngleDegrees => Mathf.RadToDeg(_windAngle);

	/// <summary>
	/// Wind speed with gust turbulence folded in.
	/// </summary>
	public float WindEffectiveSpeed => _windSpeed * (1f + _gust * GustFactor);
	public float LiveGust => _gust;

	/// <summary>How far the cloud image has drifted along the wind.</summary>
	public double CloudWindDriftX { get; private set; }
	public double CloudWindDriftY { get; private set; }
	#endregion

	#region Precipitation

	/// <summary>
	/// Rain and snow intensity at the player's position.
	/// </summary>
	public float PlayerRainIntensity => RainIntensity(_easedPlayer);
	public float PlayerSnowIntensity => SnowIntensity(_easedPlayer);

	/// <summary>
	/// Wind speed at the player's position with gust turbulence folded in.
	/// </summary>
	public float PlayerWindEffectiveSpeed => _easedPlayer.WindSpeed * (1f + _gust * GustFactor);
	public float PlayerGroundBlizzard =>
		SnowCover *
		Mathf.SmoothStep(7f, 18f, PlayerWindEffectiveSpeed);

	#endregion

	#region Visible consequences

	public static float RainIntensity(
		in WeatherSample sample
	)
		=> Mathf.Clamp(sample.RainMmH / 8f, 0f, 1f);

	/// <summary>
	/// 0-1 snowfall intensity of a sample: 0 without snowfall, 1 from
	/// 3 mm/h. Static so that other classes and diagnostics agree on the
	/// constant too.
	/// </summary>
	public static float SnowIntensity(
		in WeatherSample sample
	)
		=> Mathf.Clamp(sample.SnowMmH / 3f, 0f, 1f);

	/// <summary>
	/// 0 = drawn as it is, higher = darker sky. Driven off precipitation
	/// and cloud rather than wetness.
	/// </summary>
	public float SkyDarken => Mathf.Clamp(_eased.CloudCover * 0.34f + Mathf.Clamp(_eased.PrecipitationMmH / 12f, 0f, 1f) * 0.26f, 0f, 0.62f);

	public float CloudTurbulence => Mathf.Clamp(_eased.CloudCover * 0.3f + _eased.Instability * 0.45f + Mathf.Clamp(_eased.PrecipitationMmH / 10f, 0f, 1f) * GustFactor, 0f, 1.5f);

	/// <summary>
	/// Tint for the atmosphere: white on a clear day, paler blue with cloud,
	/// bluer with precipitation and greyer with lightning activity.
	/// </summary>
	public Color LiveAtmosphereTint
	{
		get
		{
			Color clear = new Color(1f, 1f, 1f, 1f);
			Color overcast = new Color(0.88f, 0.91f, 0.95f, 1f);
			Color rain = new Color(0.72f, 0.78f, 0.88f, 1f);
			Color storm = new Color(0.56f, 0.62f, 0.62f, 1f);

			// Each lerp starts from the previous result, so the lightning term can pull the tint
			// toward storm over cloud and rain alike.
			Color tint = clear.Lerp(overcast, Mathf.Clamp(_eased.CloudCover, 0f, 1f));
			tint = tint.Lerp(rain, Mathf.Clamp(_eased.PrecipitationMmH / 5f, 0f, 1f));
			return tint.Lerp(storm, Mathf.Clamp(_eased.LightningPerMinute / 6f, 0f, 1f));
		}
	}

	#endregion

	#region Advection and publishing

	private void AdvectWind(
		float delta
	)
	{
		// The 0.4 m/s floor keeps foliage scrolling even in still air.
		double speed = WindEffectiveSpeed * 0.8 + 0.4;
		_windOffsetX += Mathf.Cos(_windAngle) * speed * delta;
		_windOffsetZ += Mathf.Sin(_windAngle) * speed * delta;
	}

	private void Publish(
	)
	{
		Vector2 dir = new Vector2(Mathf.Cos(_windAngle), Mathf.Sin(_windAngle));

		RenderingServer.GlobalShaderParameterSet(
			ShaderWindOffset, new Vector2((float)_windOffsetX, (float)_windOffsetZ)
		);
		RenderingServer.GlobalShaderParameterSet(ShaderWindAngle, _windAngle);
		RenderingServer.GlobalShaderParameterSet(ShaderWindSpeedMs, WindEffectiveSpeed);
		RenderingServer.GlobalShaderParameterSet(ShaderWindDirection, dir);
		RenderingServer.GlobalShaderParameterSet(ShaderWindGust, _gust);
		RenderingServer.GlobalShaderParameterSet(ShaderSurfaceWetness, SurfaceWetness);
		RenderingServer.GlobalShaderParameterSet(ShaderSnowCover, SnowCover);
		RenderingServer.GlobalShaderParameterSet(ShaderPrecipRate, _eased.PrecipitationMmH);
		RenderingServer.GlobalShaderParameterSet(ShaderLightningFlash, LightningFlash);

		_precipitation?.Drive(_eased, _viewPoint, _groundPoint, LightningFlash);
		_audio?.Drive(_eased, _gust, WorldRuntime.Current != null);
	}

	public string Describe()
	{
		string forced = _overrideActive ? $"   [forced {_override}]" : string.Empty;
		return _eased.Describe() + forced;
	}

	#endregion

	#region Operator overrides

	// Host-authoritative: the host owns the override and sends it to the
	// clients. Single-player counts as the host, so the override works
	// there without either caller knowing which it is.

	public void SetWeatherType(WeatherType type, bool snap = false)
	{
		_override = type;
		_overrideActive = true;

		if (snap)
		{
			_overrideBlend = 1f;

			double clock = TimeManager.Instance?.TotalInGameSeconds ?? 0.0;
			// Snapping re-reads both points so the forced type shows this frame rather than after
			// the next sample and the ease.
			_raw = ReadField(_viewPoint, clock);
			_eased = _raw;
			_rawPlayer = ReadField(_groundPoint, clock);
			_easedPlayer = _rawPlayer;
		}

		if (IsHost())
		{
			Broadcast();
		}
	}

	public void ClearOverride()
	{
		// _override is kept so the fade-out still blends the same type until the weight reaches
		// zero.
		_overrideActive = false;

		if (IsHost())
		{
			Broadcast();
		}
	}

	/// <summary>
	/// No peer or a disconnected peer counts as host, so single-player overrides need no special
	/// case.
	/// </summary>
	private bool IsHost() {
		return Multiplayer.MultiplayerPeer == null ||
			   Multiplayer.MultiplayerPeer.GetConnectionStatus() == MultiplayerPeer.ConnectionStatus.Disconnected || Multiplayer.IsServer();
	}

	private bool IsNetworked()
	{
		return Multiplayer.MultiplayerPeer != null &&
			   Multiplayer.MultiplayerPeer.GetConnectionStatus() != MultiplayerPeer.ConnectionStatus.Disconnected;
	}

	/// <summary>
	/// Sends the current override to every client, but only when there is a
	/// network peer to send to.
	/// </summary>
	private void Broadcast()
	{
		if (IsNetworked())
		{
			// CallLocal is false because the host has already set its own state.
			Rpc(MethodName.ApplyOverride, (int)_override, _overrideActive);
		}
	}

	/// <summary>
	/// Sends an active override to a client that has just joined.
	/// </summary>
	public void SyncToClient(long peerId)
	{
		if (IsHost() && IsNetworked() && _overrideActive)
		{
			RpcId(peerId, MethodName.ApplyOverride, (int)_override, true);
		}
	}

	/// <summary>
	/// Only the multiplayer authority's calls are accepted. Clients get no snap; their blend eases
	/// in over 18 s.
	/// </summary>
	[Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void ApplyOverride(int type, bool active)
	{
		_override = (WeatherType)type;
		_overrideActive = active;
	}
	#endregion

	public enum WeatherMode
	{
		Manual = 0,
		Auto = 1,
	}
}
