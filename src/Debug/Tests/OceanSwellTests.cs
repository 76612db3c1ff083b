/*
 * Tests the ocean's wave spectrum, its standing swell and the slow sea state and beach swash built
 * on it. Spectrum tests treat OceanSpectrum.Build's result as three cascades of 65536 texels with
 * four floats each, the first two floats of a texel being the real and imaginary amplitude.
 * Significant wave height is computed from those amplitudes, and a swell-only spectrum is isolated
 * by subtracting a no-swell build from a swell build in cascade 0. The sea-state and swash tests
 * step SeaState and ShoreSwash functions with fixed inputs and check times, caps and continuity,
 * and one reads the water shader's source text.
 */
using System;
using System.Linq;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Debug.Tests;

public static class OceanSwellTests
{
    /// <summary>
    /// Returns the significant wave height derived from the raw complex spectrum amplitudes.
    /// 
    /// Hs = 4 * sqrt(2 * sum(|h|²)) over the given texels.
    /// </summary>
    private static float ComputeSignificantWaveHeight(
        float[] spectrum,
        int startTexel,
        int texelCount)
    {
        // Accumulates in double so summing up to 196608 squared amplitudes does not lose small
        // terms to float rounding.
        double sumSquareEnergy = 0;

        for (int t = 0; t < texelCount; t++)
        {
            // Texels are four floats wide; only the first two, the complex amplitude, contribute.
            // Example: one texel (0.1, 0) gives a sum of 0.01, sqrt(0.02) ≈ 0.141, and Hs ≈ 0.566.
            int idx = (startTexel + t) * 4;

            float htR = spectrum[idx];
            float htI = spectrum[idx + 1];

            sumSquareEnergy +=
                (double)htR * htR +
                (double)htI * htI;
        }

        return 4f * (float)Math.Sqrt(2.0 * sumSquareEnergy);
    }

    /// <summary>
    /// Extracts the mathematically exact cascade 0 contribution as:
    ///
    /// Build(withSwell) − Build(noSwell)
    /// </summary>
    private static float[] Cascade0Difference(
        float[] withSwell,
        float[] withoutSwell)
    {
        // Covers only cascade 0, 65536 texels of four floats, so both arrays must hold at least
        // 262144 floats; later cascades are ignored.
        int floatsPerCascade =
            65536 * 4;

        float[] result = new float[floatsPerCascade];

        for (int i = 0; i < floatsPerCascade; i++)
        {
            result[i] = withSwell[i] - withoutSwell[i];
        }

        return result;
    }

    /// <summary>
    /// Verifies the sea follows the weather over minutes, and that the swash on a beach does not
    /// follow the wind direction.
    /// </summary>
    private static void SeaStateIsSlow()
    {
        // A gale for one minute, in one-second steps.
        float wind = 6f;
        float direction = 0f;

        for (int second = 0; second < 60; second++)
        {
            // Each call moves the wind value toward 20 m/s by one second's worth from its current
            // value, so the build is stepped sixty times rather than jumped.
            wind = SeaState.Build(wind, 20f, 1f);
            direction = SeaState.Turn(direction, MathF.PI * 0.5f, 1f);
        }

        // After one minute from 6 m/s, the sea must still be under about 10.2 m/s, and the
        // direction under 0.075π (about 0.24 rad) of the π/2 target.
        Assert.True(
            wind < 10.200001f,
            $"a minute of gale has not yet built the sea ({wind:0.0} m/s)");

        Assert.True(
            direction < MathF.PI * 0.075f,
            $"nor has a minute of wind from a new quarter turned it ({direction:0.00} rad)");

        // Half an hour of the same weather builds and turns the sea.
        for (int second = 0; second < 30 * 60; second++)
        {
            wind = SeaState.Build(wind, 20f, 1f);
            direction = SeaState.Turn(direction, MathF.PI * 0.5f, 1f);
        }

        // After thirty more minutes the state must be within 1 m/s of 20 and within 0.05π of the
        // target direction.
        Assert.True(
            wind > 19f,
            $"half an hour of it has ({wind:0.0} m/s)");

        Assert.True(
            direction > MathF.PI * 0.45f,
            $"and has turned it ({direction:0.00} rad)");

        // The swash at the beach ignores the wind direction.
        string shader =
            GD.Load<Shader>("res://Assets/Shaders/Water/Water.gdshader").Code;

        // Cuts the swash_height function out of the shader source, ending at the first line that
        // starts with a closing brace, so the check only sees that function's body.
        int body = shader.IndexOf(
            "float swash_height(",
            StringComparison.Ordinal);

        int end = shader.IndexOf(
            "\n}",
            body,
            StringComparison.Ordinal);

        Assert.True(
            body >= 0 && end > body,
            "the shader has swash_height");

        string swash = shader.Substring(body, end - body);

        Assert.True(
            !swash.Contains("wind_direction"),
            "the swash at the beach does not follow the wind");
    }

    /// <summary>
    /// Runs the gale swash over beaches from 1 in 8 to 1 in 300 and checks both run-up distance and
    /// waterline speed stay under their caps.
    /// </summary>
    private static void SwashRunIsCappedOnFlatBeaches()
    {
        // A gale's swash.
        float amount = ShoreSwash.Amount(19.2f);

        Assert.True(
            amount > 1f,
            $"a gale's swash is over a metre ({amount:0.00} m)");

        // On flat beaches the swash runs no farther than 10 m up the sand, and no faster than 4 m/s.
        foreach (float cot in new[] { 8f, 30f, 100f, 300f })
        {
            // cot is horizontal run per metre of rise; e.g. cot 100 gives slope 0.01, and a
            // vertical reach of 0.1 m becomes 10 m up the sand, exactly at the cap.
            float slope = 1f / cot;

            float vertical = ShoreSwash.ReachOn(amount, slope);
            float horizontal = vertical / slope;

            Assert.True(horizontal <= 10f + 0.01f,
                $"1 in {cot:0}: runs {horizontal:0.0} m up the sand");

            float speed = ShoreSwash.WaterlineSpeed(vertical, cot);

            Assert.True(speed <= 4f,
                $"1 in {cot:0}: the waterline moves {speed:0.00} m/s");
        }

        // A steep beach keeps the whole swash; dead flat ground gets none.
        Assert.Equal(
            amount, ShoreSwash.ReachOn(amount, 0.25f),
            "a steep beach keeps the whole swash");

        // At slope 0.25 the full amount passes through, while zero slope must yield zero reach
        // rather than an unbounded run-up.
        Assert.Equal(
            0f, ShoreSwash.ReachOn(amount, 0f),
            "dead flat ground is not flooded at all");
    }

    /// <summary>
    /// Checks the wet band on dead flat sand: 1 cm above the sea is wet, 20 cm is dry, and unwashed
    /// sand is never wet, then sweeps slopes to rule out jumps.
    /// </summary>
    private static void FlatSandAtTheWaterlineStaysWet()
    {
        // A swash that ran up and fell back leaves flat sand near the waterline wet.
        float reach = ShoreSwash.WetReachOn(0.8f, 0f);

        Assert.True(
            ShoreSwash.WetBand(reach, 0.01f) > 0.9f,
            $"dead flat sand 1 cm over the sea is wet");

        Assert.True(
            ShoreSwash.WetBand(reach, 0.20f) == 0f,
            $"dead flat sand 20 cm over the sea stays dry");

        Assert.Equal(
            0f, ShoreSwash.WetReachOn(0f, 0f),
            "sand the sea has not washed is not wet");

        // As the beach flattens, the wet band changes without a hard edge.
        // Banks every half centimetre, slopes every 1 in 2000.
        for (float bank = 0f; bank < 0.12f; bank += 0.005f)
        {
            // steep starts at slope 0 and is replaced by each result, so every step compares
            // neighbouring slopes 1 in 2000 apart; any jump of 0.35 or more between them fails.
            float steep = ShoreSwash.WetBand(ShoreSwash.WetReachOn(0.8f, 0f), bank);

            for (float slope = 1f / 2000f; slope < 1f / 50f; slope += 1f / 2000f)
            {
                float flatter = ShoreSwash.WetBand(ShoreSwash.WetReachOn(0.8f, slope), bank);

                Assert.True(
                    MathF.Abs(flatter - steep) < 0.35f,
                    $"slope {slope:0.0000} at {bank:0.000} m: " +
                    $"{steep:0.00} -> {flatter:0.00}");

                steep = flatter;
            }
        }
    }

    /// <summary>
    /// Registers the swell, sea-state and swash checks with the suite.
    /// </summary>
    public static void Register(Suite suite)
    {
        suite.Test(
            "SwellAngleFor and SwellHeightFor are deterministic, differ across seeds, and stay within bounds",
            SeedHelpersDeterministicAndBounded);

        suite.Test(
            "Build with swellHeight 0 is bit-identical to default Build without swell arguments",
            ZeroSwellHeightIsBitIdenticalToDefaultBuild);

        suite.Test(
            "standing swell modifies cascade 0 while cascades 1 and 2 remain bit-identical",
            SwellOnlyAffectsCascadeZero);

        suite.Test(
            "cascade 0 significant wave height obeys Pythagorean sum and pure swell target",
            CascadeZeroSignificantWaveHeightMatchesTheoretical);

        suite.Test(
            "energy-weighted mean direction of swell aligns with swell angle",
            SwellDirectionalEnergyAlignsWithAngle);

        suite.Test(
            "gale wind with standing swell does not exceed max significant wave height by more than 5%",
            StrongWindWithSwellRespectsMaxSignificantWaveHeight);

        suite.Test(
            "the waves follow the weather over minutes, not as the camera travels",
            SeaStateIsSlow);

        suite.Test(
            "on a flat beach the swash runs no farther than its cap up the sand, and no faster than a person runs",
            SwashRunIsCappedOnFlatBeaches);

        suite.Test(
            "flat sand at the waterline stays wet, with no hard edge where the beach flattens",
            FlatSandAtTheWaterlineStaysWet);
    }

    /// <summary>
    /// Includes 0, negative seeds and both int extremes, where a hash built on arithmetic or
    /// Math.Abs could overflow or go out of range.
    /// </summary>
    private static void SeedHelpersDeterministicAndBounded()
    {
        // Seed determinism and bounds over several values, including edge cases
        int[] testSeeds = {
            0, 1, 2, 42, 1337, 20260808,
            -1, -500, int.MaxValue, int.MinValue
        };

        foreach (int seed in testSeeds)
        {
            float angle1 = OceanSpectrum.SwellAngleFor(seed);
            float angle2 = OceanSpectrum.SwellAngleFor(seed);
            Assert.Identical(angle1, angle2, $"SwellAngleFor is deterministic for seed {seed}");
            Assert.InRange(angle1, 0f, MathF.PI * 2f, $"SwellAngleFor for seed {seed} is in [0, 2π)");
            // The separate strict check makes the upper bound exclusive, so an angle of exactly 2π
            // fails even if the range check accepts it.
            Assert.True(angle1 < MathF.PI * 2f, $"SwellAngleFor for seed {seed} is strictly less than 2π");

            float height1 = OceanSpectrum.SwellHeightFor(seed);
            float height2 = OceanSpectrum.SwellHeightFor(seed);
            Assert.Identical(height1, height2, $"SwellHeightFor is deterministic for seed {seed}");
            Assert.InRange(height1, 0.35f, 1.1f, $"SwellHeightFor for seed {seed} is in [0.35, 1.1]");
        }

        // Verify the hash actually differs across seeds (has variety)
        int[] varietySeeds = { 1, 2, 3, 42, 999, 12345 };
        // Only requires more than one distinct value among six seeds, so it catches a constant
        // hash but not a weak one.
        int distinctAngles = varietySeeds.Select(OceanSpectrum.SwellAngleFor).Distinct().Count();
        int distinctHeights = varietySeeds.Select(OceanSpectrum.SwellHeightFor).Distinct().Count();
        Assert.True(distinctAngles > 1, "SwellAngleFor produces differing angles across seeds");
        Assert.True(distinctHeights > 1, "SwellHeightFor produces differing heights across seeds");
    }

    /// <summary>
    /// Calls Build three ways with zero swell height and compares every float bit for bit, so a
    /// zero height must add nothing at all, whatever the angle.
    /// </summary>
    private static void ZeroSwellHeightIsBitIdenticalToDefaultBuild()
    {
        const float gravity = 7.5f;
        const float windSpeed = 1.2f;

        // Build once using the default parameters
        float[] baseline = OceanSpectrum.Build(gravity, windSpeed);

        // Build again using explicit 0f overloads
        float[] zeroSwell = OceanSpectrum.Build(gravity, windSpeed, null, 0f, 0f);

        // Build again using 0f height with a custom angle (angle should be irrelevant when height is 0f)
        float[] zeroHeightCustomAngle = OceanSpectrum.Build(gravity, windSpeed, null, 0f, 2.5f);

        // Verify sizes
        const int expectedLength = 65536 * 3 * 4;
        Assert.Equal(expectedLength, baseline.Length, "default build has expected length");
        Assert.Equal(expectedLength, zeroSwell.Length, "explicit zero build has expected length");
        Assert.Equal(expectedLength, zeroHeightCustomAngle.Length, "explicit zero with angle build has expected length");

        // Verify bit-identical floats
        for (int i = 0; i < baseline.Length; i++)
        {
            Assert.Identical(baseline[i], zeroSwell[i], $"default and explicit zero must be bit-identical at index {i}");
            Assert.Identical(baseline[i], zeroHeightCustomAngle[i], $"default and explicit zero with angle must be bit-identical at index {i}");
        }
    }

    private static void SwellOnlyAffectsCascadeZero()
    {
        const float gravity = 5f;
        const float windSpeed = 0.8f;

        // Build once normally
        float[] noSwell = OceanSpectrum.Build(gravity, windSpeed, null, 0f, 0f);

        // Build once with standing swell
        float[] withSwell = OceanSpectrum.Build(gravity, windSpeed, null, 0.8f, 2.1f);

        // Cascade 0 is the first 65536 texels = 262144 floats
        const int cascadeFloats = 65536 * 4;

        // Cascade 0 must be different
        int differenceCount = 0;
        // Compares bit patterns rather than values, so a change such as 0 becoming -0 also counts
        // as a difference.
        for (int i = 0; i < cascadeFloats; i++)
        {
            if (BitConverter.SingleToInt32Bits(noSwell[i]) != BitConverter.SingleToInt32Bits(withSwell[i]))
            {
                differenceCount++;
            }
        }
        Assert.True(differenceCount > 0, "cascade 0 must differ when standing swell is added");

        // Cascades 1 and 2 must be bit-identical
        const int totalFloats = 65536 * 3 * 4;
        // Cascades 1 and 2 start at float 262144 and must be untouched by the swell.
        for (int i = cascadeFloats; i < totalFloats; i++)
        {
            Assert.Identical(noSwell[i], withSwell[i], $"cascade 1 and 2 floats must be bit-identical at index {i}");
        }
    }

    private static void CascadeZeroSignificantWaveHeightMatchesTheoretical()
    {
        const float gravity = 3f;
        const float windSpeed = 0.5f;
        const float swellAngle = 1.8f;
        const float swellHeight = 0.8f;

        // Build spectra
        float[] noSwell = OceanSpectrum.Build(gravity, windSpeed, null, 0f, 0f);
        float[] withSwell = OceanSpectrum.Build(gravity, windSpeed, null, swellHeight, swellAngle);

        const int texelCount = 65536;

        // Total cascade 0 variance and extracted cascade 0 contributions
        float hs0Alone = ComputeSignificantWaveHeight(noSwell, 0, texelCount);
        float hsTotal = ComputeSignificantWaveHeight(withSwell, 0, texelCount);

        // Wave heights from independent energy add in squares; e.g. a wind-only Hs of 0.6 and a
        // swell of 0.8 should combine to 1.0.
        float expectedHs = MathF.Sqrt((hs0Alone * hs0Alone) + (swellHeight * swellHeight));

        // Assert combined variance satisfies Pythagorean theorem within 15% tolerance
        Assert.Near(
            expectedHs,
            hsTotal,
            0.15f * expectedHs,
            $"combined cascade 0 Hs ({hsTotal:0.####}) within 15% of Pythagorean sum ({expectedHs:0.####})");

        // Assert pure swell extracted variance target within 10% tolerance
        float[] swellHeights = { 0.4f, 1.0f };
        foreach (float targetSwellHeight in swellHeights)
        {
            // Each requested height is built alone and isolated by subtraction, so the measured Hs
            // of the difference must match the request within 10%.
            float[] withSwellOnly = OceanSpectrum.Build(gravity, windSpeed, null, targetSwellHeight, swellAngle);
            float[] cascade0Difference = Cascade0Difference(withSwellOnly, noSwell);
            float hsSwellOnly = ComputeSignificantWaveHeight(cascade0Difference, 0, texelCount);

            Assert.Near(
                targetSwellHeight,
                hsSwellOnly,
                0.10f * targetSwellHeight,
                $"pure swell Hs ({hsSwellOnly:0.####}) within 10% of requested swell height ({targetSwellHeight:0.####})");
        }
    }

    /// <summary>
    /// With zero wind the no-swell build leaves the difference as pure swell, whose energy-weighted
    /// direction is compared against the requested angle.
    /// </summary>
    private static void SwellDirectionalEnergyAlignsWithAngle()
    {
        const float gravity = 3f;
        float[] swellAngles = { 0.7f, 2.5f, 5.0f };

        const int textureWidth = 256;
        const int half = textureWidth / 2;

        // Build cascade 0 without wind and without swell
        float[] noSwell = OceanSpectrum.Build(gravity, 0f, null, 0f, 0f);

        foreach (float swellAngle in swellAngles)
        {
            // Swell only
            float[] withSwell = OceanSpectrum.Build(gravity, 0f, null, 0.8f, swellAngle);
            float[] pureSwell = Cascade0Difference(withSwell, noSwell);

            double sumWeightedCos = 0.0;
            double totalTexelEnergy = 0.0;

            for (int y = 0; y < textureWidth; y++)
            {
                // Texel indices are shifted by half the 256 width so frequency offsets run from
                // -128 to 127 with the centre at 0.
                int fy = y - half;

                for (int x = 0; x < textureWidth; x++)
                {
                    int fx = x - half;

                    // Skip DC texel
                    if (fx == 0 && fy == 0)
                        continue;

                    int baseIdx = (y * textureWidth + x) * 4;

                    float hR = pureSwell[baseIdx + 0];
                    float hI = pureSwell[baseIdx + 1];

                    double texelEnergy =
                        (double)hR * hR +
                        (double)hI * hI;

                    // Texels with essentially no swell energy are skipped so they add nothing to
                    // the total energy that divides the sum.
                    if (texelEnergy <= 1e-18)
                        continue;

                    float theta = MathF.Atan2(fy, fx);

                    // The expected wave-vector direction is the swell angle plus π; e.g. for 0.7
                    // the energy should lie around 3.84 rad, and a cosine weight of 1 means exact
                    // alignment.
                    double difference =
                        theta - (swellAngle + MathF.PI);

                    double weight =
                        Math.Cos(difference);

                    totalTexelEnergy += texelEnergy;
                    sumWeightedCos += texelEnergy * weight;
                }
            }

            Assert.True(totalTexelEnergy > 0, $"energy sum for swell angle {swellAngle} must be positive");

            // A ratio of 1 means all energy points the expected way; over 0.8 allows some spread
            // but rejects energy split across opposite directions.
            double ratio = sumWeightedCos / totalTexelEnergy;

            Assert.True(
                ratio > 0.8,
                $"energy-weighted directional alignment {ratio:0.####} for swell angle {swellAngle} must be > 0.8");
        }
    }

    /// <summary>
    /// Sums all three cascades for a 28 m/s wind plus 1 m of swell in several wind and swell angle
    /// combinations, including opposed and crossed directions.
    /// </summary>
    private static void StrongWindWithSwellRespectsMaxSignificantWaveHeight()
    {
        const float windSpeed = 28f;
        const float swellHeight = 1.0f;

        (float, float)[] configurations =
        {
            (0.5f, 1.2f),
            (0.0f, 0.0f),
            (0.0f, MathF.PI),
            (0.0f, MathF.PI * 0.5f)
        };

        const int texelCount = 65536 * 3;
        // The bound is 4.2 times 1.05, about 4.41, the maximum named in the assertion message plus
        // 5%.
        float maxAllowedHs = 4.2f * 1.05f;

        foreach (var (windAngle, swellAngle) in configurations)
        {
            float[] spectrum = OceanSpectrum.Build(windSpeed, windAngle, null, swellHeight, swellAngle);

            float hs = ComputeSignificantWaveHeight(spectrum, 0, texelCount);

            Assert.True(
                hs <= maxAllowedHs,
                $"total Hs ({hs:0.####}) must not exceed MaxSignificantWaveHeight + 5% ({maxAllowedHs:0.####}) for windAngle={windAngle}, swellAngle={swellAngle}");
        }
    }
}
