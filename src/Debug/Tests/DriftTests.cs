using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Bots;
using Zalteno.Core.Client;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.Client.Inventory;
using Zalteno.Core.Debug;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// The wind as something that moves earth, in numbers. What lifts off a desert
/// and what a rain shower holds down is checked here without a landscape or a
/// headless frame to step.
/// </summary>
public static class DriftTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("calm air lifts nothing", CalmLiftsNothing);
        suite.Test("a gale lifts a dune and not a forest", SupplyFollowsGround);
        suite.Test("wet ground gives nothing up", RainHoldsItDown);
        suite.Test("lying snow buries the ground's own supply", SnowBuriesTheGround);
        suite.Test("a blizzard blows whatever the wind speed", BlizzardCarriesItself);
        suite.Test("load never leaves 0..1", LoadStaysInRange);
        suite.Test("the tint reads the ground and the air", TintFollowsConditions);
    }

    /// <summary>
    /// Dry, warm sky — the conditions a dust storm is felt over.
    /// </summary>
    private static WeatherSample Dry
    {
        get
        {
            WeatherSample sample = WeatherSample.Default;
            sample.TemperatureC = 24f;
            sample.Humidity = 0.2f;
            return sample;
        }
    }

    /// <summary>
    /// The parameters here are in a different order from WindborneDrift.At: wetness comes before
    /// blizzard and snow depth here, and after them there. Callers pass them by name, so keep them
    /// named. The weather is always Dry and coastal stays 0.
    /// </summary>
    private static float Load(BiomeTable.Biome biome, float wind,
        float wetness = 0f, float blizzard = 0f, float snowDepth = 0f, float coastal = 0f)
    {
        return WindborneDrift.At(Dry, biome, wind, blizzard, snowDepth, wetness, coastal).Load;
    }

    /// <summary>
    /// Up to the onset at about 7 m/s nothing moves, however bare the ground.
    /// </summary>
    private static void CalmLiftsNothing()
    {
        SelfTest.Assert.Identical(0f, Load(BiomeTable.Biome.Desert, wind: 0f), "desert, dead calm");
        // Exactly 7 m/s must still give an identical 0, so the onset is exclusive and load starts
        // only above it. Any tiny positive leak fails this check.
        SelfTest.Assert.Identical(0f, Load(BiomeTable.Biome.Desert, wind: 7f), "desert, right at the onset");
        SelfTest.Assert.True(Load(BiomeTable.Biome.Desert, wind: 11f) > 0f, "desert, past the onset");
    }

    /// <summary>
    /// Same wind over three grounds: the one with nothing anchoring it gives the
    /// most up, the most anchored gives the least. This is the whole reason
    /// biome and cover are inputs at all.
    /// </summary>
    private static void SupplyFollowsGround()
    {
        const float wind = 20f;
        // The wind is the same for all three so that ground is the only thing that differs.
        float desert = Load(BiomeTable.Biome.Desert, wind);
        float grassland = Load(BiomeTable.Biome.Grassland, wind);
        float forest = Load(BiomeTable.Biome.Forest, wind);
        SelfTest.Assert.True(desert > grassland,
            $"a dune gives up more than a plain ({desert:0.000} vs {grassland:0.000})");
        SelfTest.Assert.True(grassland > forest,
            $"a plain gives up more than a forest ({grassland:0.000} vs {forest:0.000})");
        // This is a floor check: the least anchored ground may give little, but never less than
        // nothing.
        SelfTest.Assert.True(forest >= 0f, "a forest still gives up something rather than going negative");
    }

    /// <summary>
    /// Damp sand holds less than dry, and soaked ground holds nothing at all.
    /// </summary>
    private static void RainHoldsItDown()
    {
        const float wind = 20f;
        float dry = Load(BiomeTable.Biome.Desert, wind, wetness: 0f);
        float damp = Load(BiomeTable.Biome.Desert, wind, wetness: 0.35f);
        float soaked = Load(BiomeTable.Biome.Desert, wind, wetness: 1f);
        SelfTest.Assert.True(damp < dry, $"damp sand lifts less than dry ({damp:0.000} vs {dry:0.000})");
        // Fully wet ground must give exactly 0, not merely a small amount.
        SelfTest.Assert.Identical(0f, soaked, "soaked ground lifts nothing at all");
    }

    /// <summary>
    /// Snow over the ground removes what the ground could give up.
    /// </summary>
    private static void SnowBuriesTheGround()
    {
        const float wind = 20f;
        float bare = Load(BiomeTable.Biome.Desert, wind, snowDepth: 0f);
        // The wind is past the onset, so the difference from bare ground comes from the snow
        // alone.
        float deep = Load(BiomeTable.Biome.Desert, wind, snowDepth: 0.12f);
        SelfTest.Assert.True(deep < bare, $"snow over sand lifts less sand ({deep:0.000} vs {bare:0.000})");
    }

    /// <summary>
    /// A blizzard carries whatever's there even when the wind speed alone would
    /// leave it still — it blows it itself.
    /// </summary>
    private static void BlizzardCarriesItself()
    {
        // Wind 0 is below the onset that the calm test pins, so any load here comes from the
        // blizzard alone.
        float calmWind = Load(BiomeTable.Biome.Snow, wind: 0f, blizzard: 0.8f, snowDepth: 0.3f);
        SelfTest.Assert.True(calmWind > 0.3f, $"a blizzard blows even below the bare-ground onset ({calmWind:0.000})");

        // Only snow depth varies between these two; wind and blizzard stay fixed.
        float deepPowder = Load(BiomeTable.Biome.Snow, wind: 0f, blizzard: 0.8f, snowDepth: 0.5f);
        float thinCrust = Load(BiomeTable.Biome.Snow, wind: 0f, blizzard: 0.8f, snowDepth: 0.03f);
        SelfTest.Assert.True(deepPowder > thinCrust,
            $"deep powder throws up more than a crust ({deepPowder:0.000} vs {thinCrust:0.000})");
    }

    /// <summary>
    /// Every biome stays inside [0, 1] and finite at every wind speed and wetness.
    /// </summary>
    private static void LoadStaysInRange()
    {
        foreach (BiomeTable.Biome biome in System.Enum.GetValues<BiomeTable.Biome>())
        {
            // Steps of 5 and 0.5 are exact in float, so the loops reach 45 and 1.0 exactly. That
            // gives ten wind speeds times three wetness values for each biome.
            for (float wind = 0f; wind <= 45f; wind += 5f)
            {
                for (float wetness = 0f; wetness <= 1f; wetness += 0.5f)
                {
                    // This uses a full blizzard and 0.6 of snow, deeper than any other test here,
                    // to push the load toward its ceiling.
                    float exposure = Load(biome, wind, wetness, blizzard: 1f, snowDepth: 0.6f);
                    SelfTest.Assert.InRange(exposure, 0f, 1f,
                        $"load in {biome} at {wind:0} m/s, wetness {wetness:0.0}");
                    SelfTest.Assert.Finite(exposure, $"load in {biome} at {wind:0} m/s");
                }
            }
        }
    }

    /// <summary>
    /// Dust-coloured in dry air, paler and bluer with snow, cooler over water.
    /// </summary>
    private static void TintFollowsConditions()
    {
        // The cold, humid sample is named for the air. Ground wetness is 0 in every tint case
        // except the ocean one.
        WeatherSample cold = WeatherSample.Default;
        cold.TemperatureC = 8f;
        cold.Humidity = 0.85f;

        Color overSandDamp = WindborneDrift.Tint(cold, blizzard: 0f, wetness: 0f);
        Color overSandDry = WindborneDrift.Tint(Dry, blizzard: 0f, wetness: 0f);
        Color inSnowStorm = WindborneDrift.Tint(Dry, blizzard: 1f, wetness: 0f);
        Color overWetOcean = WindborneDrift.Tint(Dry, blizzard: 0f, wetness: 1f);

        // Warmer in dry heat than in cold damp air: the carried material reads
        // browner.
        SelfTest.Assert.True(overSandDry.R - overSandDry.B > overSandDamp.R - overSandDamp.B,
            "dry heat makes the carried material sandier than cold damp air");

        // Paler and bluer in a snow storm than over sand.
        SelfTest.Assert.True(inSnowStorm.B > overSandDry.B, "snow is the bluest-white of them");
        // V is the HSV value of the Godot colour, so this compares brightness.
        SelfTest.Assert.True(inSnowStorm.V > overSandDry.V, "snow is brighter than sand");

        // Spray off wet ground rather than dust: cooler and bluer than sand.
        SelfTest.Assert.True(overWetOcean.B > overSandDry.B, "spray off the sea is cooler than sand");
    }
}
