using System;
using Godot;

namespace Zalteno.Core.World.Weather;

/// <summary>
/// One instant of the atmosphere: everything downstream (rendering, movement drag, temperature,
/// hostile events, AI perception) reads this and nothing else. Immutable.
///
/// The fields name what they are rather than how the sky looks: `PressureHpa` rather than
/// "Barometric", `FogDensity` rather than "Mist". Whatever draws the weather decides the look;
/// here a pressure is just a hectopascal reading.
/// </summary>
public record struct WeatherSample(
	float PressureHpa,
	/// <summary>Hectopascals gained over three simulated hours. >0 = rising = weather
	/// going, <0 = falling = weather coming: the player's commitment signal.</summary>
	float TendencyHpa3H,
	Vector2 Wind,             // m/s
	float TemperatureC,
	float Humidity,           // relative, 0..1
	float CloudCover,         // fraction, 0..1
	/// <summary>How thick the cloud is, 0..1 -- independent of its area.</summary>
	float CloudOpacity,
	/// <summary>High cirrus veil, 0..1, independent of CloudCover, so a hole in the low cloud
	/// can still leave the sun behind a thin ceiling.</summary>
	float CirrusAmount,
	float PrecipitationMmH,
	float SnowFraction,       // 0 = rain, 1 = snow, between = sleet; the same water either way
	float FogDensity,
	float LightningPerMinute,
	/// <summary>0..1: how readily convection organises.</summary>
	float Instability,
	/// <summary>Metres: height of the cloud base.</summary>
	float CloudBaseM,
	/// <summary>0..1: ground mist held in a valley by a cool, damp, windstill night. Kept apart
	/// from FogDensity.</summary>
	float ValleyMist = 0f)
{
	/// <summary>
	/// Length of the wind vector, in m/s.
	/// </summary>
	public float WindSpeed => Wind.Length();
	/// <summary>
	/// Radians from +X toward +Y, in -π..π. Compass takes this directly.
	/// </summary>
	public float WindAngle => MathF.Atan2(Wind.Y, Wind.X);
	/// <summary>
	/// RainMmH and SnowMmH always add back up to PrecipitationMmH.
	/// </summary>
	public float RainMmH => PrecipitationMmH * (1f - SnowFraction);
	public float SnowMmH => PrecipitationMmH * SnowFraction;
	/// <summary>
	/// Below 0.05 mm/h the sample counts as dry for both Classify and Describe.
	/// </summary>
	public bool IsPrecipitating => PrecipitationMmH > 0.05f;

	/// <summary>Feels-like temperature. Winter wind chill (Environment Canada formula) for
	/// cold+windy; summer heat index (NWS Rothfusz) for hot+humid. They never share
	/// range -- chill only at or below 10°C, index only from 26°C -- so this never mixes the two
	/// regimes.</summary>
	public float FeelsLikeC
	{
		get
		{
			var v = WindSpeed;
			// Wind chill needs more than 1.3 m/s of wind, and the formula takes km/h. At 0°C and
			// 10 m/s it is 36 km/h, 36^0.16 ≈ 1.77, giving about -7°C.
			if (TemperatureC <= 10f && v > 1.3f)
			{
				var v016 = MathF.Pow(v * 3.6f, 0.16f);
				return 13.12f + 0.6215f * TemperatureC - 11.37f * v016 + 0.3965f * TemperatureC * v016;
			}
			if (TemperatureC >= 26f)
			{
				var T = TemperatureC;
				// This regression takes °C and humidity in percent. At 30°C and 60% it gives about
				// 32.9°C.
				float rh = Humidity * 100f;
				// chained in float32: this is the *approximate* regression the NWS publishes
				// (rmse 1.3F).
				float f = -8.78469f + 1.61139f * T + 2.33854f * rh - 0.14611f * T * rh
					- 0.012308f * T * T - 0.016425f * rh * rh + 0.002212f * T * T * rh
					+ 0.00072546f * T * rh * rh - 0.000003582f * T * T * rh * rh;
				// This keeps the heat index from ever reading below the air temperature.
				return MathF.Max(f, T); // the regression is rmse 1.3F: it can only ever be dressed UP
			}
			// Between 10 and 26°C, or cold with calm air, the result is the plain air temperature.
			return TemperatureC;
		}
	}

	/// <summary>0..1 of how much the rain itself shows.</summary>
	public static float RainLook(float mmPerHour)
		=> Mathf.Clamp(MathF.Log(1f + MathF.Max(mmPerHour, 0f)) / MathF.Log(9f), 0f, 1f);

	public WeatherType Classify()
	{
		// Fog is tested first, so foggy drizzle under 1 mm/h reads Fog rather than Rain.
		if (FogDensity > 0.55f && PrecipitationMmH < 1f)
			return WeatherType.Fog;

		if (IsPrecipitating)
		{
			bool snow = SnowFraction > 0.5f;
			var w = WindSpeed;
			// Snow becomes Blizzard with wind over 11 m/s and more than 0.2 mm/h, or with over 2.5
			// mm/h at any wind.
			if (snow) return (w > 11f && PrecipitationMmH > 0.2f) || PrecipitationMmH > 2.5f ? WeatherType.Blizzard : WeatherType.Snow;
			if (LightningPerMinute > 1f || (w > 17f && PrecipitationMmH > 1.5f)) return WeatherType.Storm;
			return PrecipitationMmH <= 4f ? WeatherType.Rain : WeatherType.HeavyRain;
		}

		// Windy applies only when dry, and it outranks cloud, so a windy overcast day reads Windy.
		if (WindSpeed > 11f) return WeatherType.Windy;
		if (CloudCover > 0.82f) return WeatherType.Overcast;
		if (CloudCover > 0.52f) return WeatherType.Cloudy;
		if (CloudCover > 0.22f) return WeatherType.PartlyCloudy;
		return WeatherType.Clear;
	}

	public string Describe()
	{
		// Arms match in order, so below -1.6 never reaches "falling". Exactly ±0.5 reads steady.
		var tendency = TendencyHpa3H switch
		{
			< -1.6f => "falling fast",
			< -0.5f => "falling",
			> 1.6f => "rising fast",
			> 0.5f => "rising",
			_ => "steady",
		};
		var precip = IsPrecipitating
			? $"   {(SnowFraction > 0.5f ? "snow" : "rain")} {PrecipitationMmH:F1} mm/h"
			: string.Empty;
		var fl = FeelsLikeC;
		// Feels-like is shown only when it differs from the air by 1°C or more.
		var feels = MathF.Abs(fl - TemperatureC) < 1f ? string.Empty : $" (feels {fl:F0}°C)";
		return $"{Classify()}   {TemperatureC:F0}°C{feels}   " +
			   $"wind {WindSpeed:F1} m/s {Compass(WindAngle)}   {PressureHpa:F0} hPa {tendency}{precip}";
	}

	public static string Compass(float radians)
	{
		// 45° sectors around +X, rounded to the nearest.
		string[] points = ["E", "SE", "S", "SW", "W", "NW", "N", "NE"];
		// Fraction of a turn times 8 gives the sector, and & 7 wraps negatives and 8. π/2 gives 2
		// ("S"), and -π/2 gives -2, which becomes 6 ("N").
		var sector = (int)MathF.Round((float)(radians / Math.Tau) * 8f) & 7;
		return points[sector];
	}

	// ---- psychrometrics: static, so they need no sample to read them off -------------

	public static float DewPointC(float temperatureC, float relativeHumidity)
	{
		// Humidity is floored at 0.01 so the log stays finite. At 20°C and 50% the result is about
		// 9.3°C.
		var l = MathF.Log(Mathf.Clamp(relativeHumidity, 0.01f, 1f))
			  + 17.625f * temperatureC / (243.04f + temperatureC);
		// At humidity 1 this returns the temperature itself.
		return 243.04f * l / (17.625f - l);
	}

	/// <summary>The inverse: relative humidity, 0..1, of air at temperatureC whose dew point
	/// is dewPointC.</summary>
	public static float RelativeHumidity(float temperatureC, float dewPointC)
		=> MathF.Exp(17.625f * dewPointC / (243.04f + dewPointC)
				   - 17.625f * temperatureC / (243.04f + temperatureC));

	/// <summary>Wet-bulb from T and RH, Stull's 2011 fit (rmse 0.3°C over -20..50°C,
	/// 5..99% RH). The arguments are clamped to -25..50°C and 5..99% RH before the fit.</summary>
	public static float WetBulbC(float temperatureC, float relativeHumidity)
	{
		var T = Mathf.Clamp(temperatureC, -25f, 50f);
		var rh = Mathf.Clamp(relativeHumidity, 0.05f, 0.99f) * 100f;
		// Humidity enters the fit as a percent, 5..99.
		return T * MathF.Atan(0.151977f * MathF.Sqrt(rh + 8.313659f))
			 + MathF.Atan(T + rh) - MathF.Atan(rh - 1.676331f)
			 + 0.00391838f * MathF.Pow(rh, 1.5f) * MathF.Atan(0.023101f * rh) - 4.686035f;
	}

	/// Underground, or far enough inside that the sun can't reach: still air, fixed temperature.
	public static readonly WeatherSample Subterranean = new(
		PressureHpa: 1013.25f,
		TendencyHpa3H: 0f,
		Wind: Vector2.Zero,
		TemperatureC: 14f,
		Humidity: 0.45f,
		CloudCover: 0f,
		CloudOpacity: 0f,
		CirrusAmount: 0f,
		PrecipitationMmH: 0f,
		SnowFraction: 0f,
		FogDensity: 0f,
		LightningPerMinute: 0f,
		Instability: 0f,
		CloudBaseM: 1200f,
		ValleyMist: 0f);

	/// <summary>A mild, breezy, partly cloudy default.</summary>
	public static readonly WeatherSample Default = new(
		PressureHpa: 1015f,
		TendencyHpa3H: 0f,
		Wind: new Vector2(3.5f, 1.5f),
		TemperatureC: 15f,
		Humidity: 0.55f,
		CloudCover: 0.28f,
		CloudOpacity: 0.86f,
		CirrusAmount: 0.35f,
		PrecipitationMmH: 0f,
		SnowFraction: 0f,
		FogDensity: 0f,
		LightningPerMinute: 0f,
		Instability: 0.1f,
		CloudBaseM: 900f);
}
