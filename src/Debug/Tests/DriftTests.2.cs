using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Tests;

using static SelfTest;

/// <summary>
/// Wind picking dust off the ground and dropping it as drifts (see
/// <c>WindborneDrift</c>).
/// </summary>
public static class DriftTests
{
	public static void Register(Suite suite)
	{
		suite.Test("calm air lifts nothing", CalmLiftsNothing);
		suite.Test("a gale lifts a dune and not a forest", SupplyFollowsGround);
		suite.Test("wet ground gives nothing up", RainHoldsItDown);
		suite.Test("lying snow buries the ground's own supply", SnowBuriesTheGround);
		suite.Test("a blizzard blows whatever the wind speed", BlizzardCarriesItself);
		suite.Test("load never leaves 0..1", LoadStaysInRange);
		suite.Test("the tint reads the ground and the air", TintFollowsConditions);
	}

	/// <summary>Temperate and dry, so no rain, snow or marine loading muddies the reading.</summary>
	private static WeatherSample Dry => new() { TemperatureC = 24f, Humidity = 0.2f };

	/// <summary>
	/// Every knob but the biome and the wind defaults to zero, so a test that names one argument
	/// changes exactly that condition against the dry baseline.
	/// </summary>
	private static float Load(BiomeTable.Biome biome, float wind, float wetness = 0f,
		float blizzard = 0f, float snowDepth = 0f, float coastal = 0f)
	{
		return WindborneDrift.At(Dry, biome, wind, blizzard, snowDepth, wetness, coastal).Load;
	}

	/// <summary>
	/// No wind, no blizzard and nothing going to be lost — must be exactly 0, not "small"
	/// — and a gust past the onset must already be doing something, so a zero can't be
	/// an artefact of starting too high up the ramp.
	/// </summary>
	private static void CalmLiftsNothing()
	{
		Assert.Identical(0f, Load(BiomeTable.Biome.Desert, wind: 0f),
			"desert, dead calm");

		// Right at the onset the ramp is still exactly zero, so an ordinary breeze is
		// allowed to lift nothing — but only up to there.
		Assert.Identical(0f, Load(BiomeTable.Biome.Desert, wind: 7f),
			"desert, right at the onset");
		// Eleven metres per second is four past the onset of seven, so a zero here would mean the
		// ramp begins higher than the calm test assumes.
		Assert.True(Load(BiomeTable.Biome.Desert, wind: 11f) > 0f,
			"desert, past the onset");
	}

	/// <summary>
	/// A gale over a dune lifts more material than the same gale over a plain, and a plain
	/// more than a forest — without the forest ever going negative.
	/// </summary>
	private static void SupplyFollowsGround()
	{
		const float windSpeed = 20f;

		float desert = Load(BiomeTable.Biome.Desert, windSpeed);
		float grass = Load(BiomeTable.Biome.Grassland, windSpeed);
		float forest = Load(BiomeTable.Biome.Forest, windSpeed);

		Assert.True(desert > grass,
			$"a dune gives up more than a plain ({desert:0.000} vs {grass:0.000})");
		Assert.True(grass > forest,
			$"a plain gives up more than a forest ({grass:0.000} vs {forest:0.000})");
		// Only non-negative is required of the forest; a zero still passes, so the forest may lift
		// nothing at twenty metres per second.
		Assert.True(forest >= 0f,
			"a forest still gives up something rather than going negative");
	}

	/// <summary>
	/// Wetness holds sand down: damp ground lifts less than dry, and soaked ground lifts
	/// nothing at all.
	/// </summary>
	private static void RainHoldsItDown()
	{
		const float windSpeed = 20f;

		float dry = Load(BiomeTable.Biome.Desert, windSpeed);
		float damp = Load(BiomeTable.Biome.Desert, windSpeed, wetness: 0.35f);
		float soaked = Load(BiomeTable.Biome.Desert, windSpeed, wetness: 1f);

		Assert.True(damp < dry,
			$"damp sand lifts less than dry ({damp:0.000} vs {dry:0.000})");
		// Identical rather than small: full wetness has to zero the load exactly, not merely damp
		// it.
		Assert.Identical(0f, soaked, "soaked ground lifts nothing at all");
	}

	/// <summary>
	/// Snow lying over sand cuts the ground's own supply: the same gale lifts less.
	/// </summary>
	private static void SnowBuriesTheGround()
	{
		const float windSpeed = 20f;

		float bare = Load(BiomeTable.Biome.Desert, windSpeed);
		float buried = Load(BiomeTable.Biome.Desert, windSpeed, snowDepth: 0.12f);

		Assert.True(buried < bare,
			$"snow over sand lifts less sand ({buried:0.000} vs {bare:0.000})");
	}

	/// <summary>
	/// A full-strength blizzard has to be carrying something by itself, even with no wind
	/// to lift the ground's own dust.
	/// </summary>
	private static void BlizzardCarriesItself()
	{
		// Zero wind isolates the blizzard term; with a bare-ground onset of seven, any load here
		// comes from the blizzard alone.
		float carried = Load(BiomeTable.Biome.Snow, wind: 0f, blizzard: 0.8f, snowDepth: 0.3f);

		Assert.True(carried > 0.3f,
			$"a blizzard blows even below the bare-ground onset ({carried:0.000})");

		// And more snow to carry always carries more, not less (or exactly the same).
		float shallow = Load(BiomeTable.Biome.Snow, wind: 0f, blizzard: 0.8f, snowDepth: 0.03f);
		float deep = Load(BiomeTable.Biome.Snow, wind: 0f, blizzard: 0.8f, snowDepth: 0.5f);
		// Strictly greater, so a snow term that saturates between 0.03 and 0.5 depth would fail
		// this.
		Assert.True(deep > shallow,
			$"deep powder throws up more than a crust ({deep:0.000} vs {shallow:0.000})");
	}

	/// <summary>
	/// <c>WindborneDrift.Load</c>'s contract — kept separate from the behaviour
	/// assertions above so it holds for every biome across a sweep of wind and wetness,
	/// not just the cases they pick out by name.
	/// </summary>
	private static void LoadStaysInRange()
	{
		foreach (BiomeTable.Biome biome in System.Enum.GetValues<BiomeTable.Biome>())
		{
			// Steps of five from 0 to 45 give ten wind speeds; wetness 0, 0.5 and 1 give three, so
			// thirty samples per biome, all at a full blizzard and deep snow to push the load as
			// high as the inputs allow.
			for (float wind = 0f; wind <= 45f; wind += 5f)
			{
				for (float wetness = 0f; wetness <= 1f; wetness += 0.5f)
				{
					float load = Load(biome, wind, wetness, blizzard: 1f, snowDepth: 0.6f);

					Assert.InRange(load, 0f, 1f,
						$"load in {biome} at {wind:0} m/s, wetness {wetness:0.0}");
					// A NaN would compare false against both bounds, so finiteness is asserted on
					// its own as well.
					Assert.Finite(load, $"load in {biome} at {wind:0} m/s");
				}
			}
		}
	}

	/// <summary>
	/// The colour of what's carried — ground-coloured while the air is dry, pulled
	/// toward the snow when it's wintry, and cooler off the sea.
	/// </summary>
	private static void TintFollowsConditions()
	{
		// A cold, wet snapshot to set against `Dry`.
		WeatherSample wintry = new() { TemperatureC = 8f, Humidity = 0.85f };

		// Load and coastal both zero, so only the weather sample differs between inert and sand.
		Color inert = WindborneDrift.Tint(wintry, load: 0f, coastal: 0f);
		Color sand = WindborneDrift.Tint(Dry, load: 0f, coastal: 0f);
		Color snow = WindborneDrift.Tint(Dry, load: 1f, coastal: 0f);
		Color salt = WindborneDrift.Tint(Dry, load: 0f, coastal: 1f);

		// A dry spell raises a dust source, winter reads whiter, a brackish wind bluer.
		Assert.True(sand.R - sand.B > inert.R - inert.B,
			"dry heat makes the carried material sandier than cold damp air");
		Assert.True(snow.B > sand.B, "snow is the bluest-white of them");
		Assert.True(snow.V > sand.V, "snow is brighter than sand");
		Assert.True(salt.B > sand.B, "spray off the sea is cooler than sand");
	}
}
