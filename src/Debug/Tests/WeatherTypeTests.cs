/*
 * Self-tests for naming a weather sample with one word and for the profile functions that move a
 * sample toward a forced weather. Register adds six named tests to a suite. Each test builds
 * samples from WeatherSample.Default, or from a fair baseline set up once in the static
 * constructor. It then runs them through WeatherProfile.Blend, WeatherProfile.Toward or Classify
 * and checks the result with the suite's Assert. The front and clearing tests check timing:
 * partway through a change, cloud must lead rain, and lightning must come last.
 */
using Godot;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

/// <summary>One-word weathers (<see cref="WeatherType"/>).</summary>
public static class WeatherTypeTests
{
    /// <summary>
    /// Assigned only by the static constructor. FrontArrivesInOrder measures how far a blend has
    /// moved from this baseline's own cloud and cirrus values.
    /// </summary>
    private static readonly WeatherSample Fair;

    static WeatherTypeTests()
    {
        // Nearly clear, dry, no lightning and thin cirrus, so a blend toward Storm has room to
        // raise each of these.
        var fair = WeatherSample.Default;
        fair.CloudCover = 0.05f;
        fair.PrecipitationMmH = 0f;
        fair.LightningPerMinute = 0f;
        fair.CirrusAmount = 0.1f;
        Fair = fair;
    }

    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("every named weather has a profile that reads back as itself", ProfilesRoundTrip);
        suite.Test("a dry strong breeze is windy, a breeze is not", DryGaleIsWindy);
        suite.Test("rain and fog in a gale keep their own names", WetGaleIsNotWindy);
        suite.Test("a forced front brings its cloud before its rain, and lightning last", FrontArrivesInOrder);
        suite.Test("one forced weather turns into another: rain stops before the sky clears", StormClearsInOrder);
        suite.Test("a change between forced weathers starts and ends exactly on them", TowardHitsBothEnds);
    }

    /// <summary>A front forced onto fair weather brings its cloud first, its rain after,
    /// and its lightning last.</summary>
    private static void FrontArrivesInOrder()
    {
        // Two points on the same blend toward Storm: 0.35 for the leading edge and 0.55 for past
        // half way.
        var third = WeatherProfile.Blend(Fair, WeatherType.Storm, 0.35f);
        var almost = WeatherProfile.Blend(Fair, WeatherType.Storm, 0.55f);

        // Cloud gain as a share of the sky Fair left open. With Fair at 0.05, a CloudCover of 0.62
        // gives (0.62 - 0.05) / 0.95 = 0.6, just over the 0.55 bar.
        var cloud = (third.CloudCover - Fair.CloudCover) / (1f - Fair.CloudCover);
        Assert.True(cloud > 0.55f, $"a third of the way in, the deck is mostly down ({cloud:P0})");
        Assert.True(third.PrecipitationMmH < 0.1f, $"and nothing is falling yet ({third.PrecipitationMmH:F2} mm/h)");

        // The same kind of share, taken against Storm's own cirrus rather than full cover, so it
        // relies on Storm's cirrus differing from Fair's 0.1.
        var cirrus = (third.CirrusAmount - Fair.CirrusAmount)
            / (WeatherProfile.For(WeatherType.Storm).CirrusAmount - Fair.CirrusAmount);
        Assert.True(cirrus > 0.9f, $"cirrus runs ahead of the deck ({cirrus:P0})");

        Assert.True(almost.PrecipitationMmH > 0.5f, $"past half way it rains ({almost.PrecipitationMmH:F2} mm/h)");
        Assert.True(almost.LightningPerMinute < 0.01f, $"but the lightning waits for the end ({almost.LightningPerMinute:F2}/min)");
        Assert.True(almost.CloudCover > 0.95f, $"half way out of a storm the deck is still down ({almost.CloudCover:P0})");
    }

    /// <summary>The other half of a change: a storm does not end with a clear sky overhead
    /// and then rain, because the rain leaves long before the deck does.</summary>
    private static void StormClearsInOrder()
    {
        var storm = WeatherProfile.For(WeatherType.Storm);
        var clear = WeatherProfile.For(WeatherType.Clear);

        // Half way from storm to clear, rain must be under 15% of the storm's rate and lightning
        // gone, while cloud stays above 0.85.
        var half = WeatherProfile.Toward(storm, clear, 0.5f);
        Assert.True(half.PrecipitationMmH < storm.PrecipitationMmH * 0.15f, $"rain mostly stopped ({half.PrecipitationMmH:F1} mm/h)");
        Assert.True(half.LightningPerMinute < 0.01f, "lightning gone");
        Assert.True(half.CloudCover > 0.85f, $"the deck still down ({half.CloudCover:P0})");

        // The reverse direction at 0.35: cloud is already above 0.6 while rain is still under 0.1
        // mm/h.
        var later = WeatherProfile.Toward(clear, storm, 0.35f);
        Assert.True(later.CloudCover > 0.6f && later.PrecipitationMmH < 0.1f, "clear to storm: cloud first, rain after");
    }

    private static void TowardHitsBothEnds()
    {
        // Every ordered pair of types, including each type paired with itself.
        foreach (WeatherType from in System.Enum.GetValues<WeatherType>())
        {
            foreach (WeatherType to in System.Enum.GetValues<WeatherType>())
            {
                var start = WeatherProfile.For(from);
                var mid = WeatherProfile.For(from);
                var target = WeatherProfile.For(to);

                // At t = 0 the result must match the starting profile, and at t = 1 the target,
                // within Close's tolerance. Fresh profiles are fetched for the second check.
                var t0 = WeatherProfile.Toward(mid, target, 0f);
                Assert.True(Close(start, t0), $"{from}->{to} starts on {from}");

                start = WeatherProfile.For(to);
                mid = WeatherProfile.For(from);
                target = WeatherProfile.For(to);
                var t1 = WeatherProfile.Toward(mid, target, 1f);
                Assert.True(Close(start, t1), $"{from}->{to} ends on {to}");
            }
        }
    }

    private static void ProfilesRoundTrip()
    {
        foreach (WeatherType type in System.Enum.GetValues<WeatherType>())
        {
            // At weight 1 the forced type replaces the default sample fully, so Classify must name
            // that same type.
            var blended = WeatherProfile.Blend(WeatherSample.Default, type, 1f);
            Assert.Equal(type, blended.Classify(), $"forcing {type} gives {type}");
        }
    }

    private static void DryGaleIsWindy()
    {
        var breeze = WeatherSample.Default;
        // Wind strength is the vector's length: 6 m/s here, while (9, 9) gives √162 ≈ 12.7 m/s,
        // the "13 m/s" of the message.
        breeze.Wind = new Vector2(6f, 0f);

        var gale = WeatherSample.Default;
        gale.Wind = new Vector2(9f, 9f);
        // Overcast, so the test shows that dry wind outranks a cloud-based name.
        gale.CloudCover = 0.9f;

        Assert.True(breeze.Classify() != WeatherType.Windy, "6 m/s is a breeze, named by its cloud");
        Assert.Equal(WeatherType.Windy, gale.Classify(), "13 m/s under overcast is windy: the wind is what you notice");
    }

    private static void WetGaleIsNotWindy()
    {
        // Stronger than the gale in DryGaleIsWindy, so rain and fog must still win over the wind.
        var stormy = new Vector2(13f, 0f);

        var rainy = WeatherSample.Default;
        rainy.Wind = stormy;
        rainy.PrecipitationMmH = 2f;
        rainy.Humidity = 0.95f;

        var foggy = WeatherSample.Default;
        foggy.Wind = stormy;
        foggy.FogDensity = 0.8f;

        Assert.Equal(WeatherType.Rain, rainy.Classify(), "rain on a strong wind is still rain");
        Assert.Equal(WeatherType.Fog, foggy.Classify(), "and fog is still fog");
    }

    /// <summary>Whether the two profiles agree on every field, to within a hair.</summary>
    private static bool Close(in WeatherProfile a, in WeatherProfile b)
    {
        // Nine fields in matching order in both arrays. A field left out of either array is never
        // compared.
        float[] left =
        {
            a.CloudCover, a.CloudOpacity, a.CirrusAmount, a.PrecipitationMmH, a.SnowFraction,
            a.WindSpeed, a.FogDensity, a.LightningPerMinute, a.TemperatureBiasC,
        };
        float[] right =
        {
            b.CloudCover, b.CloudOpacity, b.CirrusAmount, b.PrecipitationMmH, b.SnowFraction,
            b.WindSpeed, b.FogDensity, b.LightningPerMinute, b.TemperatureBiasC,
        };

        for (var i = 0; i < left.Length; i++)
        {
            // Absolute tolerance per field; one field off by more than 0.0001 makes the profiles
            // differ.
            if (System.MathF.Abs(left[i] - right[i]) > 0.0001f)
            {
                return false;
            }
        }

        return true;
    }
}
