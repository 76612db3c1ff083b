using System;
using Godot;

namespace Zalteno.Core.World.Weather;

/// <summary>
/// One presentation <see cref="WeatherType"/> reduced to the same quantities
/// a raw <see cref="WeatherSample"/> carries, plus a temperature bias.
///
/// A sample is lerped toward its type's profile by <see cref="Blend"/>, so a
/// change of type can fade in rather than switch on, and every quantity
/// receives the same fraction on the same frame.
///
/// The temperature bias is the one quantity with no sample counterpart: it
/// is added to the sample's temperature in proportion to the blend.
/// </summary>
public readonly record struct WeatherProfile(
	float CloudCover,
	float CloudOpacity,
	float CirrusAmount,
	float PrecipitationMmH,
	float SnowFraction,
	float WindSpeed,
	float FogDensity,
	float LightningPerMinute,
	float TemperatureBiasC)
{
	// Indexed by WeatherType: one row per member, in declaration order.
	static readonly WeatherProfile[] Table =
	[
		new(0.06f, 0.85f, 0.30f, 0.0f, 0.0f, 2.5f,  0.00f, 0f, 1.5f),
		new(0.35f, 0.86f, 0.45f, 0.0f, 0.0f, 4.0f,  0.00f, 0f, 0.5f),
		new(0.65f, 0.89f, 0.55f, 0.0f, 0.0f, 5.5f,  0.02f, 0f, 0.0f),
		new(0.92f, 0.93f, 0.65f, 0.0f, 0.0f, 6.0f,  0.06f, 0f, -0.5f),
		new(0.55f, 0.86f, 0.20f, 0.0f, 0.0f, 1.0f,  0.90f, 0f, -1.5f),
		new(0.95f, 0.95f, 0.40f, 2.2f, 0.0f, 7.5f,  0.14f, 0f, -1.0f),   // rain
		new(0.99f, 0.97f, 0.30f, 8.0f, 0.0f, 11f,   0.26f, 0f, -2.0f),
		new(1.00f, 0.98f, 0.25f, 14f,  0.0f, 22f,   0.32f, 9f, -2.5f),
		new(0.92f, 0.93f, 0.35f, 1.6f, 1.0f, 5.0f,  0.22f, 0f, -6.0f),
		new(1.00f, 0.97f, 0.25f, 5.0f, 1.0f, 20f,   0.55f, 0f, -9.0f),
	];

	/// <summary>The profile that stands for <paramref name="type"/>.</summary>
	public static WeatherProfile For(WeatherType type) => Table[(int)type];

	/// <summary>
	/// Blend the type's profile into a raw sample by <paramref name="blend"/>,
	/// clamped to 0..1. This is a rendering lerp, not a state transition.
	///
	/// The wind keeps the sample's direction and takes the lerped speed. The
	/// temperature bias is added in proportion to the blend. Humidity moves
	/// toward at least 0.9 when the type precipitates. Pressure, tendency,
	/// instability and cloud base are the sample's and are kept.
	/// </summary>
	public static WeatherSample Blend(WeatherSample sample, WeatherType type, float blend)
	{
		// Casts the enum to a row index, so Table must keep one row per WeatherType in declaration
		// order; a value outside the enum throws.
		var profile = For(type);
		// Clamped so a blend above 1 never overshoots the profile and a negative one never pushes
		// away from it.
		float rate   = Mathf.Clamp(blend, 0, 1);

		// A calm sample has no direction of its own, so it takes east.
		Vector2 wind = sample.Wind.LengthSquared() > 0.0001f
			? sample.Wind.Normalized()
			: Vector2.Right;
		// Direction stays the sample's and only the speed moves: 4 m/s toward Storm's 22 at rate
		// 0.5 gives 13 m/s.
		float windSpeed    = Mathf.Lerp(sample.WindSpeed, profile.WindSpeed, rate);
		// Scaled, not lerped: Blizzard's -9 at rate 0.5 lowers 10 °C to 5.5 °C.
		float temperature   = sample.TemperatureC + profile.TemperatureBiasC * rate;
		// A precipitating type raises the air to at least 0.9 relative humidity.
		float humidity  = profile.PrecipitationMmH > 0.05f
			? MathF.Max(sample.Humidity, 0.9f)
			: sample.Humidity;
		// At rate 0 humidity is unchanged; 0.6 toward a precipitating profile at rate 0.5 gives
		// 0.75.
		float humidityBlend = Mathf.Lerp(sample.Humidity, humidity, rate);
		return sample with
		{
			Wind = wind * windSpeed,
			CloudCover  = Mathf.Lerp(sample.CloudCover, profile.CloudCover, rate),
			CloudOpacity = Mathf.Lerp(sample.CloudOpacity, profile.CloudOpacity, rate),
			CirrusAmount = Mathf.Lerp(sample.CirrusAmount, profile.CirrusAmount, rate),
			PrecipitationMmH = Mathf.Lerp(sample.PrecipitationMmH, profile.PrecipitationMmH, rate),
			SnowFraction     = Mathf.Lerp(sample.SnowFraction, profile.SnowFraction, rate),
			Humidity = humidityBlend,
			FogDensity   = Mathf.Lerp(sample.FogDensity, profile.FogDensity, rate),
			LightningPerMinute = Mathf.Lerp(sample.LightningPerMinute, profile.LightningPerMinute, rate),
			TemperatureC = temperature,
		};
	}
}
