/*
 * Checks the light-shaft and wind-debris curves against fixed cases by calling the pure functions
 * directly with literal inputs, so no scene is needed. Shafts need a low sun, a canopy and High or
 * Ultra shadows, and they fall to zero in rain or indoors and to near zero under full cloud. Petal
 * fall follows the season vector, and snow slide follows lying snow, thaw and wind.
 */
using Godot;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Tests;

/// <summary>The look of the wood in sun and storm, and what the weather leaves behind.</summary>
public static class LightShaftTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("light shafts need a low sun in a wood, and are strongest at a forest morning", ShaftsFollowSunAndForest);
        suite.Test("light shafts are off in cloud, rain, open ground, indoors and below High shadows", ShaftsSwitchOff);
        suite.Test("blossom petals fall through spring and not in winter, and snow slides only where it lies", PetalsAndSnow);
    }

    private static void ShaftsFollowSunAndForest()
    {
        // Both shaft tests start from the same call: a sun at 12, cloud 0.1, no rain, canopy 0.8,
        // outdoors and "high" shadows. Each other call changes one argument from it, so a failing
        // zero points at that one input.
        float morning = LightShafts.Strength(12f, 0.1f, 0f, 0.8f, 0f, "high");
        float noon = LightShafts.Strength(65f, 0.1f, 0f, 0.8f, 0f, "high");
        SelfTest.Assert.InRange(morning, 0.7f, 1f, "a low sun in a clear wood gives strong shafts");
        // Noon has to fall strictly between zero and half of morning, so with morning at 0.8 noon
        // must lie between 0 and 0.4.
        SelfTest.Assert.True(noon < morning * 0.5f, "a noon sun gives far fewer than a low one");
        SelfTest.Assert.True(noon > 0f, "but a few");
        SelfTest.Assert.Equal(0f, LightShafts.Strength(-3f, 0f, 0f, 1f, 0f, "ultra"), "no sun, no shafts");
        SelfTest.Assert.True(LightShafts.Strength(12f, 0.1f, 0f, 1f, 0f, "ultra") >= morning, "denser wood, at least as many");
    }

    private static void ShaftsSwitchOff()
    {
        SelfTest.Assert.Equal(0f, LightShafts.Strength(12f, 0.1f, 0f, 0.8f, 0f, "low"), "Low shadows have no leaf shadows to light");
        SelfTest.Assert.Equal(0f, LightShafts.Strength(12f, 0.1f, 0f, 0.8f, 0f, "medium"), "Medium leaves them off too");
        SelfTest.Assert.Equal(0f, LightShafts.Strength(12f, 0.1f, 0f, 0f, 0f, "high"), "open ground has no canopy to make beams");
        SelfTest.Assert.Equal(0f, LightShafts.Strength(12f, 0.1f, 0f, 0.8f, 1f, "high"), "indoors");
        SelfTest.Assert.Equal(0f, LightShafts.Strength(12f, 0.1f, 1f, 0.8f, 0f, "high"), "a downpour");
        // Full cloud only has to push shafts under 0.15, not to zero as the downpour on the line
        // above does.
        SelfTest.Assert.True(LightShafts.Strength(12f, 1f, 0f, 0.8f, 0f, "high") < 0.15f, "overcast sky casts no shadow to cut a beam");
    }

    private static void PetalsAndSnow()
    {
        var spring = new Vector4(1f, 0f, 0f, 0f);
        var winter = new Vector4(0f, 0f, 0f, 1f);
        var autumn = new Vector4(0f, 0f, 1f, 0f);
        // The season vector has a one in the first place for spring, the third for autumn and the
        // fourth for winter. The second argument runs from 1 for still air up to 8 or 9 for a
        // breeze.
        SelfTest.Assert.True(WindDebris.PetalFall(spring, 1f, 0f) > 0.15f, "a still spring day still drops petals");
        SelfTest.Assert.True(WindDebris.PetalFall(spring, 9f, 0f) > WindDebris.PetalFall(spring, 1f, 0f), "a breeze brings more down");
        SelfTest.Assert.Equal(0f, WindDebris.PetalFall(winter, 8f, 0f), "no petals in winter");
        SelfTest.Assert.Equal(0f, WindDebris.PetalFall(autumn, 8f, 0f), "none in autumn");
        SelfTest.Assert.Equal(0f, WindDebris.SnowSlide(0f, -2f, 15f), "no snow lying, none slides, however hard it blows");
        SelfTest.Assert.True(WindDebris.SnowSlide(0.8f, -3f, 14f) > 0.6f, "a gale shakes snow off laden boughs");
        SelfTest.Assert.True(WindDebris.SnowSlide(0.8f, 1.5f, 0f) > 0.2f, "a thaw loosens it with no wind");
        SelfTest.Assert.True(WindDebris.SnowSlide(0.8f, -10f, 0.5f) < 0.05f, "hard frost and still air, it stays put");
    }
}
