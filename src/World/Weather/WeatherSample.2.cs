using System;
using Godot;

namespace Zalteno.Core.World.Weather;

/// <summary>
/// A named presentation condition, derived from a sample and therefore never
/// authored ahead of the state it describes. "Snow" is a snow fraction above
/// one half, not a scripted event: a sample tips over on the frame its own
/// snow fraction crosses that line (<see cref="WeatherSample.Classify"/>).
/// </summary>
public enum WeatherType
{
	/// <summary>
	/// Order matters: WeatherProfile's Table is indexed by these values, so a new or moved member
	/// needs its row placed to match.
	/// </summary>
	Clear,
	PartlyCloudy,
	Cloudy,
	Overcast,
	Fog,
	Rain,
	HeavyRain,
	Storm,
	Snow,
	Blizzard
}

/// <summary>
/// One instantaneous weather condition at a point.
///
/// An immutable value whose only behaviour is derived readings and naming:
/// a changed condition is a new sample, never an edit of an old one.
/// </summary>
public readonly record struct WeatherSample(
	float PressureHpa,
	float TendencyHpa3H,
	Vector2 Wind,
	float TemperatureC,
	float Humidity,
	float CloudCover,
	float CloudOpacity,
	float CirrusAmount,
	float PrecipitationMmH,
	float SnowFraction,
	float FogDensity,
	float LightningPerMinute,
	float Instability,
	float CloudBaseM)
{
	/// <summary>
	/// Speed of the lateral flow in metres per second.
	///
	/// <see cref="Wind"/> is kept as a vector (+x east, +y south) rather than
	/// an angle: averaging compass angles is the classic bug, because 359° and
	/// 1° are adjacent yet their plain mean is due south.
	/// </summary>
	public float WindSpeed => Wind.Length();

	/// <summary>Direction of the flow in radians from east, for display.</summary>
	public float WindAngle => MathF.Atan2(Wind.Y, Wind.X);

	/// <summary>Liquid part of <see cref="PrecipitationMmH"/>.</summary>
	public float RainMmH => PrecipitationMmH * (1.0f - SnowFraction);

	/// <summary>Frozen part of <see cref="PrecipitationMmH"/>.</summary>
	public float SnowMmH => PrecipitationMmH * SnowFraction;

	/// <summary>True while there is any liquid or frozen water falling.</summary>
	public bool IsPrecipitating => PrecipitationMmH > 0.05f;

	/// <summary>
	/// "Feels like" temperature in °C from the environmental temperature:
	/// the US NWS wind chill at or below 10 °C, or the heat index from 26 °C.
	/// It is an exposure estimate only.
	/// </summary>
	public float FeelsLikeC
	{
		get
		{
			float wind = WindSpeed;

			// US NWS / Environment Canada wind chill, valid only in its stated
			// domain (air at or below 10 °C, wind above 1.3 m/s).
			if (TemperatureC <= 10f && wind > 1.3f)
			{
				// The formula takes km/h while WindSpeed is m/s: 5 m/s becomes 18 km/h.
				float windKmh = wind * 3.6f;
				float gust    = MathF.Pow(windKmh, 0.16f);
				return 13.12f + 0.6215f * TemperatureC - 11.37f * gust + 0.3965f * TemperatureC * gust;
			}

			// Rothfusz heat index in its Celsius form, applied from 26 °C up;
			// the result is never allowed to fall below the air temperature.
			if (TemperatureC >= 26f)
			{
				// Holds Celsius; these coefficients are for °C with humidity in percent.
				float tf = TemperatureC;
				float h  = Humidity * 100.0f;
				float rothfusz = -8.78469f
					+ 1.61139f * tf
					+ 2.33854f * h
					- 0.14611f * tf * h
					- 0.012308f * tf * tf
					- 0.016425f * h * h
					+ 0.002212f * tf * tf * h
					+ 0.00072546f * tf * h * h
					- 0.000003582f * tf * tf * h * h;
				return MathF.Max(rothfusz, tf);
			}

			// Between 10 and 26 °C, and in calm air at or below 10 °C, the air temperature is
			// returned unchanged.
			return TemperatureC;
		}
	}

	/// <summary>
	/// Name this sample's condition. Pure and stateless: feed it the same
	/// variables and it always names the same condition.
	/// </summary>
	public WeatherType Classify()
	{
		// Checked before precipitation, so dense fog with light rain under 1 mm/h is named Fog,
		// not Rain.
		if (FogDensity > 0.55f && PrecipitationMmH < 1f)
		{
			return WeatherType.Fog;
		}

		if (IsPrecipitating)
		{
			bool frozen = SnowFraction > 0.5f;
			float wind  = WindSpeed;

			if (frozen)
			{
				// && binds tighter than ||, so any snow above 5 mm/h is a Blizzard whatever the
				// wind.
				return wind > 13f && PrecipitationMmH > 0.8f || PrecipitationMmH > 5f
					? WeatherType.Blizzard
					: WeatherType.Snow;
			}

			// Lightning above one strike a minute alone makes a Storm, even in light rain.
			if (LightningPerMinute > 1f || wind > 20f && PrecipitationMmH > 2.5f)
			{
				return WeatherType.Storm;
			}

			return PrecipitationMmH > 4f ? WeatherType.HeavyRain : WeatherType.Rain;
		}

		// Thresholds run from highest down, so each test only sees cover below the one before.
		if (CloudCover > 0.82f)
		{
			return WeatherType.Overcast;
		}

		if (CloudCover > 0.52f)
		{
			return WeatherType.Cloudy;
		}

		return CloudCover > 0.22f ? WeatherType.PartlyCloudy : WeatherType.Clear;
	}

	/// <summary>Compass word for an angle from east, eight points.</summary>
	public static string Compass(float radians)
	{
		string[] points = ["E", "SE", "S", "SW", "W", "NW", "N", "NE"];
		// Eighths of a turn, rounded; & 7 wraps 8 and negatives into 0..7: -π/2 gives -2, and -2 &
		// 7 = 6, "N".
		int index       = (int)MathF.Round(radians / (MathF.PI * 2f) * 8f) & 7;
		return points[index];
	}

	/// <summary>A one-line account of the sample.</summary>
	public string Describe()
	{
		float tendency   = TendencyHpa3H;

		string trend =
			tendency < -1.6f ? "falling fast" :
			tendency < -0.5f ? "falling" :
			tendency > 1.6f ? "rising fast" :
			tendency > 0.5f ? "rising" :
			"steady";

		string precipitation = IsPrecipitating
			? $"   {(SnowFraction > 0.5f ? "snow" : "rain")} {PrecipitationMmH:F1} mm/h"
			: string.Empty;

		float feels      = FeelsLikeC;
		// The feels-like figure appears only when it differs from the air by at least 1 °C.
		string chill      = MathF.Abs(feels - TemperatureC) >= 1f
			? $" (feels {feels:F0}°C)"
			: string.Empty;

		return $"{Classify()}   {TemperatureC:F0}°C{chill}   " +
			$"wind {WindSpeed:F1} m/s {Compass(WindAngle)}   {PressureHpa:F0} hPa {trend}{precipitation}";
	}

	/// <summary>
	/// Dew point (°C) by Magnus' formula -- the temperature at which air at
	/// this humidity would saturate.
	/// </summary>
	public static float DewPointC(float temperatureC, float relativeHumidity)
	{
		// Humidity is floored at 0.01 so the log never sees zero. Example: 20 °C at 0.5 gives
		// about 9.3 °C.
		float h = MathF.Log(Mathf.Clamp(relativeHumidity, 0.01f, 1.0f)) +
			17.625f * temperatureC / (243.04f + temperatureC);
		return 243.04f * h / (17.625f - h);
	}

	/// <summary>
	/// Wet-bulb (°C), Stull's psychrometric approximation -- the temperature
	/// evaporation can cool air down to, and therefore the floor under
	/// evaporative cooling.
	/// </summary>
	public static float WetBulbC(float temperatureC, float relativeHumidity)
	{
		// Inputs are clamped, so values outside -25..50 °C or 0.05..0.99 humidity give the edge
		// result; humidity enters as percent.
		float T  = Mathf.Clamp(temperatureC, -25f, 50f);
		float rh = Mathf.Clamp(relativeHumidity, 0.05f, 0.99f) * 100f;
		return T * MathF.Atan(0.151977f * MathF.Sqrt(rh + 8.313659f))
			+ MathF.Atan(T + rh)
			- MathF.Atan(rh - 1.676331f)
			+ 0.00391838f * MathF.Pow(rh, 1.5f) * MathF.Atan(0.023101f * rh)
			- 4.686035f;
	}

	/// <summary>The uniform weather every cell starts with: fair, with a light breeze.</summary>
	public static readonly WeatherSample Default = new(
		PressureHpa: 1015.0f,
		TendencyHpa3H: 0.0f,
		Wind: new Vector2(3.5f, 1.5f),
		TemperatureC: 15.0f,
		Humidity: 0.55f,
		CloudCover: 0.28f,
		CloudOpacity: 0.86f,
		CirrusAmount: 0.35f,
		PrecipitationMmH: 0.0f,
		SnowFraction: 0.0f,
		FogDensity: 0.0f,
		LightningPerMinute: 0.0f,
		Instability: 0.1f,
		CloudBaseM: 900.0f);
}
