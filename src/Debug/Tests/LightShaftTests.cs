using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// LightShafts: shafts come with a low sun in a wood and never come indoors
/// or in a downpour, open ground gets a thin haze instead, and the wind
/// carries petals in spring and shakes snow off laden crowns. Value-only:
/// what is rendered out of these numbers is not asserted here.
/// </summary>
public static class LightShaftTests
{
	public static void Register(SelfTest.Suite suite)
	{
		suite.Test("light shafts need a low sun in a wood, and are strongest at a forest morning",
			ShaftsFollowSunAndForest);

		suite.Test("light shafts are off in cloud, rain, open ground, indoors and below High shadows",
			ShaftsSwitchOff);

		suite.Test("open ground gets a thin haze: thickest at a clear golden hour, under the forest's beams",
			OpenGroundHaze);

		suite.Test("blossom petals fall through spring and not in winter, and snow slides only where it lies",
			PetalsAndSnow);
	}

	/// <summary>
	/// Strength takes sun height in degrees, cloud, rain, canopy density, indoors, shadow quality,
	/// then the switch, as the messages below name them.
	/// </summary>
	private static void ShaftsFollowSunAndForest()
	{
		// A low sun behind a wood is what makes shafts at all.
		float low = LightShafts.Strength(12f, 0.1f, 0f, 0.8f, 0f, "high", true);
		float noon = LightShafts.Strength(65f, 0.1f, 0f, 0.8f, 0f, "high", true);
		SelfTest.Assert.InRange(low, 0.7f, 1f, "a low sun in a clear wood gives strong shafts");
		// Noon must drop below half the low-sun value yet stay above zero: shafts fade with sun
		// height rather than cutting off.
		SelfTest.Assert.True(noon < low * 0.5f, "a noon sun gives far fewer than a low one");
		SelfTest.Assert.True(noon > 0f, "but a few");

		// Below the horizon there is no sun to shine in.
		SelfTest.Assert.Equal(0f,
			LightShafts.Strength(-3f, 0f, 0f, 1f, 0f, "ultra", true), "no sun, no shafts");

		// Denser wood makes at least as many.
		SelfTest.Assert.True(
			LightShafts.Strength(12f, 0.1f, 0f, 1f, 0f, "ultra", true) >= low,
			"denser wood, at least as many");
	}

	/// <summary>
	/// Quality is passed as a lowercase preset name. "high" is the lowest that gives shafts at all.
	/// </summary>
	private static void ShaftsSwitchOff()
	{
		// Below High the shafts are off.
		SelfTest.Assert.Equal(0f,
			LightShafts.Strength(12f, 0.1f, 0f, 0.8f, 0f, "low", true),
			"Low shadows have no leaf shadows to light");
		SelfTest.Assert.Equal(0f,
			LightShafts.Strength(12f, 0.1f, 0f, 0.8f, 0f, "medium", true),
			"Medium leaves them off too");

		// Open field: nothing to open a beam through.
		SelfTest.Assert.Equal(0f,
			LightShafts.Strength(12f, 0.1f, 0f, 0f, 0f, "high", true),
			"open ground has no canopy to make beams");

		// Indoors, a downpour, overcast: no beams.
		SelfTest.Assert.Equal(0f,
			LightShafts.Strength(12f, 0.1f, 0f, 0.8f, 1f, "high", true), "indoors");
		SelfTest.Assert.Equal(0f,
			LightShafts.Strength(12f, 0.1f, 1f, 0.8f, 0f, "high", true), "a downpour");
		// Only a bound here, not 0: cloud dims the beams but, unlike rain or indoors, is not
		// asserted to switch them off.
		SelfTest.Assert.True(
			LightShafts.Strength(12f, 1f, 0f, 0.8f, 0f, "high", true) < 0.15f,
			"overcast sky casts no shadow to cut a beam");

		// And the Graphics tab's switch turns it off on its own.
		SelfTest.Assert.Equal(0f,
			LightShafts.Strength(12f, 0.1f, 0f, 0.8f, 0f, "ultra", false),
			"the Graphics tab's switch turns them off");

		// Every preset leaves the switch on; the shadow quality decides.
		foreach (string preset in GraphicsSettings.Presets)
		{
			// Looping over Presets means a preset added later is checked too. With the switch on
			// in all of them, shadow quality alone decides.
			SelfTest.Assert.True(
				GraphicsSettings.PresetValues(preset).LightShafts,
				$"the {preset} preset leaves the switch on (shadows decide)");
		}
	}

	private static void OpenGroundHaze()
	{
		// Haze has no canopy argument: sun height, cloud, rain, indoors, quality, switch.
		float clear = LightShafts.Haze(4f, 0.1f, 0f, 0f, "high", true);    // just over the horizon
		float noon = LightShafts.Haze(55f, 0.1f, 0f, 0f, "high", true);    // high sun

		SelfTest.Assert.True(clear > 0.25f, $"a clear golden hour has haze ({clear:0.00})");
		// Noon haze is held in a band: above 0.03, so never gone, and under half the golden-hour
		// value.
		SelfTest.Assert.True(noon > 0.03f && noon < clear * 0.5f,
			$"noon keeps a thin haze ({noon:0.00})");

		// Haze is the open-field reading of the same sun: a wood's beams stay
		// stronger than open haze.
		SelfTest.Assert.True(
			clear < LightShafts.Strength(12f, 0.1f, 0f, 0.8f, 0f, "high", true),
			"a wood's beams stay stronger than open haze");

		// Below the horizon there is no sun to shine in.
		SelfTest.Assert.Equal(0f,
			LightShafts.Haze(-4f, 0f, 0f, 0f, "ultra", true), "no sun, no haze");

		// Same quality presets as the beams themselves.
		SelfTest.Assert.Equal(0f,
			LightShafts.Haze(4f, 0.1f, 0f, 0f, "medium", true),
			"below High it stays off, for the frame time");

		// Indoors, a downpour, overcast: away with the haze.
		SelfTest.Assert.Equal(0f,
			LightShafts.Haze(4f, 0.1f, 0f, 1f, "high", true), "indoors");
		SelfTest.Assert.Equal(0f,
			LightShafts.Haze(4f, 0.1f, 1f, 0f, "high", true), "a downpour washes it out");
		SelfTest.Assert.True(LightShafts.Haze(4f, 1f, 0f, 0f, "high", true) < clear,
			"cloud thins it");

		// And the Graphics tab's switch turns it off on its own, same as always.
		SelfTest.Assert.Equal(0f,
			LightShafts.Haze(4f, 0.1f, 0f, 0f, "ultra", false),
			"the Light Shafts switch turns it off too");
	}

	private static void PetalsAndSnow()
	{
		// Spring drops petals even in still air; a breeze brings more of them.
		var spring = new Vector4(1f, 0f, 0f, 0f);
		// Season weights as these names use them: X spring, Z autumn, W winter.
		var winter = new Vector4(0f, 0f, 0f, 1f);
		var autumn = new Vector4(0f, 0f, 1f, 0f);
		SelfTest.Assert.True(WindDebris.PetalFall(spring, 1f, 0f) > 0.15f,
			"a still spring day still drops petals");
		SelfTest.Assert.True(WindDebris.PetalFall(spring, 9f, 0f) > WindDebris.PetalFall(spring, 1f, 0f),
			"a breeze brings more down");
		SelfTest.Assert.Equal(0f, WindDebris.PetalFall(winter, 8f, 0f),
			"no petals in winter");
		SelfTest.Assert.Equal(0f, WindDebris.PetalFall(autumn, 8f, 0f),
			"none in autumn");

		// Snow slides off a laden crown in any wind or when it softens - and
		// nothing slides off where there is none.
		SelfTest.Assert.Equal(0f, WindDebris.SnowSlide(0f, -2f, 15f),
			"no snow lying, none slides, however hard it blows");
		// SnowSlide takes snow lying, temperature, then wind. 1.5 is the thaw case and -10 the
		// hard frost.
		SelfTest.Assert.True(WindDebris.SnowSlide(0.8f, -3f, 14f) > 0.6f,
			"a gale shakes snow off laden boughs");
		SelfTest.Assert.True(WindDebris.SnowSlide(0.8f, 1.5f, 0f) > 0.2f,
			"a thaw loosens it with no wind");
		SelfTest.Assert.True(WindDebris.SnowSlide(0.8f, -10f, 0.5f) < 0.05f,
			"hard frost and still air, it stays put");
	}
}
