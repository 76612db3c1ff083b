/*
 * Tests AtmosphereGrade as plain arithmetic, without a scene. WeightsFor splits an Input into
 * time-of-day weights (Night, Dawn, Day, Dusk) and season weights, and Evaluate turns an Input
 * into a grade with Sun, Ambient and Fog tints plus Saturation, Contrast, Exposure and FogSun.
 * Inputs are built through Clear, or directly when weather values are needed. Results are compared
 * through the Warmth and Lum helpers, or by the distance between tint vectors. The continuity test
 * walks the year and the sun's arc, comparing each grade with the one before it.
 */
using Godot;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// The atmosphere's grade is worth defending as arithmetic, headless: a dawn must
/// not be mistaken for a dusk, a clear summer day must leave the colour alone, and
/// crossing midnight or the new year must not jump.
/// </summary>
public static class AtmosphereGradeTests
{
    /// <summary>
    /// The last five Input arguments are weather values. Clear zeroes all of them, so only sun
    /// height, the morning flag and the year fraction vary.
    /// </summary>
    static AtmosphereGrade.Input Clear(float sunHeight, bool morning, float year) =>
        new(sunHeight, morning, year, 0f, 0f, 0f, 0f, 0f);

    /// <summary>Red-over-blue of a tint: positive is warmer.</summary>
    static float Warmth(Vector3 tint) => tint.X - tint.Z;

    /// <summary>
    /// This is relative luminance using the Rec. 709 coefficients, which weight green most heavily.
    /// </summary>
    static float Lum(Vector3 tint)
        => tint.X * 0.2126f + tint.Y * 0.7152f + tint.Z * 0.0722f;

    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("time and season weights each sum to one", WeightsSumToOne);
        suite.Test("dawn and dusk are told apart by the clock", DawnIsNotDusk);
        suite.Test("dusk sun is warmer than noon, night ambient bluer than day", TimeOfDayLooks);
        suite.Test("winter is colder and greyer than summer, autumn warmer than spring", SeasonLooks);
        suite.Test("snow light is bright and flat, storm light green-grey, fog flattens", WeatherLooks);
        suite.Test("the grade moves continuously through the year and the day", Continuous);
        suite.Test("a clear spring noon is close to ungraded", ClearNoonIsNearNeutral);
    }

    static void WeightsSumToOne()
    {
        // The loop steps sun height from -1 towards 1 by 0.05 and the year fraction from 0 to
        // 0.999 by 0.037 (28 values). The morning flag is true only above 0.3, so both flag values
        // are covered.
        for (float h = -1f; h <= 1f; h += 0.05f)
        for (float y = 0f; y < 1f; y += 0.037f)
        {
            var input = Clear(h, h > 0.3f, y);
            var w = AtmosphereGrade.WeightsFor(input);
            // Both weight families must sum to 1 within 1e-4 at every sampled point, not merely on
            // average.
            SelfTest.Assert.Near(1f, w.Night + w.Dawn + w.Day + w.Dusk, 1E-04f, $"time weights at h={h:0.00}");
            SelfTest.Assert.Near(1f, w.Winter + w.Spring + w.Summer + w.Autumn, 1E-04f, $"season weights at y={y:0.00}");
        }

        // and the names sit where the world's own language says they do
        var picked = Clear(0.8f, false, 0.54f);
        // A sun height of 0.8 at year 0.54 must land almost entirely in Day and Summer, within
        // 1e-3.
        var here = AtmosphereGrade.WeightsFor(picked);
        SelfTest.Assert.Near(1f, here.Summer, 1E-03f, "15 July is all summer");
        SelfTest.Assert.Near(1f, here.Day, 1E-03f, "a high sun is all day");
    }

    static void DawnIsNotDusk()
    {
        // Sun height and year are equal and only the morning flag differs. Requiring the opposite
        // weight to be exactly zero shows that the flag picks dawn or dusk outright instead of
        // blending them.
        var morning = AtmosphereGrade.WeightsFor(Clear(0.05f, morning: true, 0.4f));
        var evening = AtmosphereGrade.WeightsFor(Clear(0.05f, morning: false, 0.4f));

        SelfTest.Assert.True(morning.Dawn > 0.5f && morning.Dusk == 0f, $"low morning sun is dawn ({morning})");
        SelfTest.Assert.True(evening.Dusk > 0.5f && evening.Dawn == 0f, $"low evening sun is dusk ({evening})");

        // the two looks differ, even at the same sun height above the horizon
        var dawn = AtmosphereGrade.Evaluate(Clear(0.05f, morning: true, 0.4f));
        var dusk = AtmosphereGrade.Evaluate(Clear(0.05f, morning: false, 0.4f));
        // Distinct weights are not enough: the evaluated sun tints must also lie more than 0.05
        // apart.
        SelfTest.Assert.True(dawn.Sun.DistanceTo(dusk.Sun) > 0.05f,
            $"dawn sun {dawn.Sun} differs from dusk sun {dusk.Sun}");
    }

    static void TimeOfDayLooks()
    {
        // The year is fixed at 0.4, so only the sun height differs across these three grades. At
        // -0.5 the sun is below the horizon.
        var noon = AtmosphereGrade.Evaluate(Clear(0.8f, false, 0.4f));
        var dusk = AtmosphereGrade.Evaluate(Clear(0.05f, false, 0.4f));
        var night = AtmosphereGrade.Evaluate(Clear(-0.5f, false, 0.4f));

        // The 0.1 margin makes near-equal tints fail, so dusk must be clearly warmer and not just
        // marginally so.
        SelfTest.Assert.True(Warmth(dusk.Sun) > Warmth(noon.Sun) + 0.1f,
            $"dusk sun {dusk.Sun} warmer than noon {noon.Sun}");
        SelfTest.Assert.True(dusk.FogSun > noon.FogSun,
            "the haze glows more towards a low sun");

        SelfTest.Assert.True(Warmth(night.Ambient) < Warmth(noon.Ambient) - 0.1f,
            $"night ambient {night.Ambient} bluer than noon {noon.Ambient}");
        SelfTest.Assert.True(night.Saturation > noon.Saturation,
            "night keeps its blue: more saturated than day");
    }

    static void SeasonLooks()
    {
        // Sun height is held at 0.5 for all four seasons, so any difference between them comes
        // from the year fraction alone.
        var winter = AtmosphereGrade.Evaluate(Clear(0.5f, false, 0.04f));  // mid Jan
        var spring = AtmosphereGrade.Evaluate(Clear(0.5f, false, 0.29f));  // mid April
        var summer = AtmosphereGrade.Evaluate(Clear(0.5f, false, 0.54f));  // mid July
        var autumn = AtmosphereGrade.Evaluate(Clear(0.5f, false, 0.79f));  // mid Oct

        SelfTest.Assert.True(Warmth(winter.Sun) < Warmth(summer.Sun),
            $"winter sun {winter.Sun} colder than summer {summer.Sun}");
        SelfTest.Assert.True(Warmth(winter.Ambient) < Warmth(summer.Ambient), "winter ambient colder than summer");
        SelfTest.Assert.True(winter.Saturation < summer.Saturation, "winter greyer than summer");
        SelfTest.Assert.True(Warmth(autumn.Sun) > Warmth(spring.Sun),
            $"autumn sun {autumn.Sun} warmer than spring {spring.Sun}");
    }

    static void WeatherLooks()
    {
        // Snow is sampled at year 0.04 while rain is at 0.4, so the snow grade also carries the
        // winter season's influence.
        var rain = AtmosphereGrade.Evaluate(new AtmosphereGrade.Input(0.6f, false, 0.4f, 1f, 1f, 0f, 0f, 0f));
        var snow = AtmosphereGrade.Evaluate(new AtmosphereGrade.Input(0.6f, false, 0.04f, 1f, 0f, 1f, 0f, 0f));
        var storm = AtmosphereGrade.Evaluate(new AtmosphereGrade.Input(0.6f, false, 0.4f, 1f, 1f, 0f, 0f, 1f));
        var fog = AtmosphereGrade.Evaluate(new AtmosphereGrade.Input(0.6f, false, 0.4f, 0f, 0f, 0f, 1f, 0f));
        var plain = AtmosphereGrade.Evaluate(Clear(0.6f, false, 0.4f));

        SelfTest.Assert.True(Lum(snow.Fog) > Lum(rain.Fog),
            $"snow haze {snow.Fog} brighter than rain haze {rain.Fog}");
        SelfTest.Assert.True(snow.Contrast < rain.Contrast, "snow light flatter than rain");

        // Storm ambient must have more green than red, and its exposure must fall below 1, the
        // value a clear noon keeps.
        SelfTest.Assert.True(storm.Ambient.Y > storm.Ambient.X,
            $"storm ambient {storm.Ambient} leans green");
        SelfTest.Assert.True(storm.Exposure < 1f, "a storm darkens the frame");

        // Fog must lower both contrast and saturation compared with the same clear input.
        SelfTest.Assert.True(fog.Contrast < plain.Contrast && fog.Saturation < plain.Saturation,
            "fog flattens and greys the frame");
    }

    static void Continuous()
    {
        // through the year, at a fixed sun height
        var previous = AtmosphereGrade.Evaluate(Clear(0.5f, false, 0f));
        // This takes 365 steps of 1/365 of a year, ending at year 1.0. Each step may move the sun
        // tint by less than 0.02 and saturation by less than 0.01.
        for (int day = 1; day <= 365; day++)
        {
            var now = AtmosphereGrade.Evaluate(Clear(0.5f, false, day / 365f));
            SelfTest.Assert.True(now.Sun.DistanceTo(previous.Sun) < 0.02f && Mathf.Abs(now.Saturation - previous.Saturation) < 0.01f,
                $"day {day}: the sun tint jumped from {previous.Sun} to {now.Sun}");
            previous = now;
        }

        // and across the sun's whole arc
        previous = AtmosphereGrade.Evaluate(Clear(-0.6f, false, 0.4f));
        // The sweep starts one 0.01 step above the -0.6 baseline and runs to 0.9, about 150
        // evaluations. Sun and ambient may each move by less than 0.04 per step.
        for (float h = -0.59f; h <= 0.9f; h += 0.01f)
        {
            var now = AtmosphereGrade.Evaluate(Clear(h, false, 0.4f));
            SelfTest.Assert.True(now.Sun.DistanceTo(previous.Sun) < 0.04f && now.Ambient.DistanceTo(previous.Ambient) < 0.04f,
                $"sun height {h:0.00}: the grade jumped");
            previous = now;
        }
    }

    static void ClearNoonIsNearNeutral()
    {
        var noon = AtmosphereGrade.Evaluate(Clear(0.85f, false, 0.33f));
        // The sun tint must lie within 0.06 of white.
        SelfTest.Assert.True(noon.Sun.DistanceTo(Vector3.One) < 0.06f,
            $"clear spring noon sun tint {noon.Sun} is near white");
        // Saturation and contrast are tested against zero while exposure is tested against one, so
        // an ungraded frame has zero offsets and unit exposure.
        SelfTest.Assert.True(Mathf.Abs(noon.Saturation) < 0.1f && Mathf.Abs(noon.Contrast) < 0.05f,
            "and the frame near its own grade");
        SelfTest.Assert.Near(1f, noon.Exposure, 2E-02f, "and the exposure untouched");
    }
}
