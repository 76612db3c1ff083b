using Godot;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Weather;

/// <summary>
/// The ground's own wind riding up into the sky.
///
/// A strong blow lifts whatever's loose — dust off flats and banks, spray off a windward
/// coast, snow already lying — and the air reads full of it no matter what the precipitation
/// says. This is that, and nothing more: a 0..1 load with a tint for what was picked up. It has
/// no state of its own.
///
/// What it deliberately is NOT: any erosion at all. Only the load leaves; the ground is never
/// reshaped by it.
/// </summary>
public static partial class WindborneDrift
{
	// Lift ramps in over this band rather than switching on at Onset.
	public const float LiftOnset = 7f, LiftFull = 20f;

	// What the lifted load looks like.
	static readonly Color Dust = new(0.72f, 0.69f, 0.63f), Sand = new(0.86f, 0.72f, 0.50f),
						  Flakes = new(0.93f, 0.95f, 1.00f), Spray = new(0.80f, 0.85f, 0.87f);

	/// <summary>
	/// This is how much loose material a biome offers to the wind, 0..1. Unlisted biomes give 0.07.
	/// </summary>
	public static float Supply(BiomeTable.Biome biome) => biome switch
	{
		BiomeTable.Biome.Desert => 1.00f,
		BiomeTable.Biome.Beach => 1.00f,
		BiomeTable.Biome.Volcanic => 0.55f,
		BiomeTable.Biome.Rock => 0.40f,
		BiomeTable.Biome.Tundra => 0.40f,
		BiomeTable.Biome.Plains => 0.28f,
		BiomeTable.Biome.Grassland => 0.28f,
		BiomeTable.Biome.Savanna => 0.28f,
		BiomeTable.Biome.Snow => 0.20f,
		BiomeTable.Biome.Glacier => 0.20f,
		_ => 0.07f,
	};

	/// <summary>
	/// The colour of what the wind carries: dust in cold damp air, sand in dry heat, pulled toward
	/// the flakes by the snow share <paramref name="blizzard"/> (0..1) and toward the spray by how
	/// much of it comes off wet ground or the sea, <paramref name="wetness"/> (0..1).
	/// </summary>
	public static Color Tint(WeatherSample air, float blizzard, float wetness)
	{
		// Dry heat: warm (10 °C to 25 °C) and dry (humidity 0.7 down to 0.3).
		var heat = Godot.Mathf.SmoothStep(10f, 25f, air.TemperatureC)
			* (1f - Godot.Mathf.SmoothStep(0.3f, 0.7f, air.Humidity));
		var ground = Dust.Lerp(Sand, heat);
		var wet = ground.Lerp(Spray, Godot.Mathf.Clamp(wetness, 0f, 1f));
		return wet.Lerp(Flakes, Godot.Mathf.Clamp(blizzard, 0f, 1f));
	}

	/// <summary>
	/// Load runs 0..1. Tint is the colour of what was lifted.
	/// </summary>
	public readonly record struct Reading(float Load, Color Tint);

	/// <summary>
	/// The wind-lifted load at one spot, from what its own ground is made of: wind blowing over
	/// something loose, and a ground blizzard that takes up snow already lying, stronger the
	/// deeper the snow.
	///
	/// Wet ground doesn't lift, and snow cover hides the loose ground beneath it.
	///
	/// Only the load leaves. No erosion: see the class summary.
	/// </summary>
	public static Reading At(WeatherSample air, BiomeTable.Biome biome, float windSpeed, float groundBlizzard,
		float snowDepth, float wetness, float coastal)
	{
		// Wetness locks things down: a damp bed doesn't lift.
		var dryness = 1f - Godot.Mathf.SmoothStep(0.15f, 0.55f, wetness);

		// Wind over whatever the biome has loose, ramped in from LiftOnset to LiftFull.
		var lifted = Godot.Mathf.SmoothStep(LiftOnset, LiftFull, windSpeed)
			* Supply(biome) * dryness;

		// The ground blizzard is scaled from 0.5× at 0.03 snow depth up to 1.4× from 0.4, so g can
		// exceed 1 here.
		var g = groundBlizzard * Godot.Mathf.Lerp(0.5f, 1.4f, Godot.Mathf.SmoothStep(0.03f, 0.4f, snowDepth));
		// The snow share of the tint reaches full at 0.1 depth, the same depth at which snow fully
		// covers the ground.
		var tint = Tint(air, Godot.Mathf.Clamp(snowDepth / 0.1f, 0f, 1f), coastal);

		// Snow cover hides loose ground: lift fades out as the cover deepens, while the ground
		// blizzard takes over.
		var covered = Mathf.Clamp(snowDepth / 0.10f, 0f, 1f);
		// The stronger source wins rather than adding. For example, 13.5 m/s over dry desert lifts
		// 0.5. The clamp catches g above 1.
		var load = Mathf.Clamp(Mathf.Max(g, lifted * (1f - covered)), 0f, 1f);

		return new Reading(load, tint);
	}
}
