using System;
using Godot;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// The shore follows the weather. A storm throws the swash further up and gives it shallower water
/// to reach. The wet line has to rise at once and dry slowly.
///
/// Most of these are pure functions on plain numbers, so they do not need the renderer and can run
/// on the command line.
/// </summary>
public static class ShoreSwashTests
{
    /// <summary>
    /// Three tests read this path, so moving the shader breaks all of them.
    /// </summary>
    private const string ShaderPath = "res://Assets/Shaders/Water/Water.gdshader";

    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("shore is nearly still in calm weather and surges in a storm", CalmThenStorm);
        suite.Test("rougher seas keep wave height into shallower water", FadeDepthShrinks);
        suite.Test("wash reach rises at once and dries slowly", ReachDries);
        suite.Test("wave gate follows the live fade depth and restores", GateFollowsFadeDepth);
        suite.Test("the waterline walks up a gentle beach, it does not race", WaterlineIsSlow);
        suite.Test("the shore depth map does not wrap round at its edge", ShoreMapDoesNotWrap);
        suite.Test("a hollow below sea level cut off from the sea is a calm pool, not surf", EnclosedPoolIsCalm);
        suite.Test("surf runs in to the beach at the shallow-water speed, crests along the contours", SurfRunsIn);
        suite.Test("surf grows in the shallows, then breaks and is held to the depth", SurfShoalsAndBreaks);
        suite.Test("near-shore cascade seeds travel time smoothly across a shallow boundary", SeededTravelTimeBridgesShallowBoundary);
        suite.Test("water warmth stays Nordic in the cold north and turns turquoise in the warm south", WaterWarmthFollowsClimateLatitude);
        suite.Test("CPU buoyancy surf and swash lift crests, tilt slopes, and push floating bodies shoreward", CpuSurfAndSwashBuoyancy);
        suite.Test("near-shore cascade weight and probe step transition smoothly without LOD snaps", NearCascadeProbeBlendsSmoothly);
        suite.Test("shoreline and ocean foam stabilise against LOD transitions and bake a 512 equalised lace map",
            ShoreFoamStabilisesAgainstLodAndBakesEqualised);
    }

    private static void ShoreMapDoesNotWrap()
    {
        // This test and the other shader and texture checks load through Godot's resource system,
        // so unlike the pure-number tests they need the engine.
        var shader = GD.Load<Shader>(ShaderPath);
        SelfTest.Assert.True(shader != null, "Water.gdshader loaded");
        string code = shader.Code;

        // The check only looks at the text between the declaration and its first semicolon, so a
        // repeat_disable elsewhere in the file cannot satisfy it. If no semicolon follows, IndexOf
        // gives -1 and the range throws instead of failing the assertion.
        int declIndex = code.IndexOf("uniform sampler2D shore_map", StringComparison.Ordinal);
        SelfTest.Assert.True(declIndex >= 0, "the water shader declares the shore map");
        int semicolon = code.IndexOf(';', declIndex);
        SelfTest.Assert.True(code[declIndex..semicolon].Contains("repeat_disable"),
            "the shore map is declared repeat_disable");

        int nearIndex = code.IndexOf("uniform sampler2D shore_near_map", StringComparison.Ordinal);
        SelfTest.Assert.True(nearIndex >= 0, "the water shader declares the near-shore map");
        int nearSemicolon = code.IndexOf(';', nearIndex);
        SelfTest.Assert.True(code[nearIndex..nearSemicolon].Contains("repeat_disable"),
            "the near-shore map is declared repeat_disable");
    }

    /// <summary>
    /// The swash front must not run up a gentle beach faster than the waterline speed limit, even in
    /// a gale, and the closed-form peak speed has to match what the rush curve actually does.
    /// </summary>
    private static void WaterlineIsSlow()
    {
        // The steepest step of the rush curve over one front.
        float worstRate = 0f;
        // 0.44 is where the front peaks: Rush(0.44, 0.44) must be 1, with 0 at both ends.
        float previous = ShoreSwash.Rush(0f, 0.44f);
        for (int step = 1; step <= 4000; step++)
        {
            float at = step / 4000f;
            float now = ShoreSwash.Rush(at, 0.44f);
            // Each sample is 1/4000 of a front apart, and the difference is divided by 0.0085 to
            // give a rate. Changing that scale or the sample count moves stormRate and the
            // closed-form checks below.
            worstRate = Mathf.Max(worstRate, Mathf.Abs(now - previous) / 0.0085f);
            previous = now;
        }

        SelfTest.Assert.Near(0f, ShoreSwash.Rush(0f, 0.44f), 1e-4f, "a front starts at the still waterline");
        SelfTest.Assert.Near(1f, ShoreSwash.Rush(0.44f, 0.44f), 1e-4f, "and reaches its full height");
        SelfTest.Assert.Near(0f, ShoreSwash.Rush(1f, 0.44f), 1e-4f,
            "and is back at the still waterline when the next one starts");

        float amount = 1.3f;
        float depth = 30f;
        // Here depth is the beach ratio from the message (1:30), not a water depth. For example, a
        // worstRate of 0.1 gives 0.1 × 1.3 × 30 = 3.9 m/s, just inside the limit.
        float stormRate = worstRate * amount * depth;
        SelfTest.Assert.True(stormRate <= 4f,
            $"a storm's swash runs up a 1:{depth:0} beach at {stormRate:0.0} m/s, " +
            $"over the {4f:0.0} m/s limit");

        // And the closed form matches the curve it was derived from.
        SelfTest.Assert.True(ShoreSwash.WaterlineSpeed(amount, depth) >= stormRate * 0.99f,
            "the closed-form peak rate is never below what the curve actually does");
        // The sampled maximum can fall just short of the true peak between samples. So the closed
        // form may exceed it by up to 2%, but it must not fall more than 1% below it.
        SelfTest.Assert.True(ShoreSwash.WaterlineSpeed(amount, depth) <= stormRate * 1.02f,
            "and is not a loose bound either");
    }

    private static void CalmThenStorm()
    {
        // With no wind there is no swash at all beyond a faint ripple.
        SelfTest.Assert.Near(0.06f, ShoreSwash.Amount(0f), 1e-4f, "no wind is the calm swash");
        SelfTest.Assert.Near(0.06f, ShoreSwash.Amount(6f), 1e-4f, "a light breeze is still calm");

        // A gale or a storm pushes it up and towards the top of its range.
        SelfTest.Assert.Near(1.3f, ShoreSwash.Amount(20f), 1e-4f, "a gale is the full surge");
        SelfTest.Assert.True(ShoreSwash.Amount(13f) > 0.06f &&
            ShoreSwash.Amount(13f) < 1.3f, "a fresh wind is in between");
        SelfTest.Assert.True(ShoreSwash.Amount(40f) <= 1.3001f, "a hurricane does not run further than a storm");
    }

    private static void FadeDepthShrinks()
    {
        SelfTest.Assert.Near(5f, ShoreSwash.FadeDepth(0f), 1e-4f,
            "calm keeps the old fade depth");
        SelfTest.Assert.Near(2.2f, ShoreSwash.FadeDepth(20f), 1e-4f, "a storm uses the shallow one");
        SelfTest.Assert.True(ShoreSwash.StormFadeDepth < ShoreSwash.CalmFadeDepth, "storm waves must reach shallower water");

        // Waves must be able to fade out before the sand, or they show a hard edge where they meet it.
        SelfTest.Assert.True(ShoreSwash.StormAmount < ShoreSwash.StormFadeDepth,
            "waves must stay lower than the depth they fade at, or the swell pushes through the sand");
    }

    private static void ReachDries()
    {
        // A bigger swash raises the wet line at once.
        float risen = ShoreSwash.Reach(0f, 1.3f, 0.016f);
        SelfTest.Assert.Near(1.3f, risen, 1e-4f, "a bigger swash raises the reach at once");

        // With the sea back down, the reach relaxes towards what the shore can hold,
        // not snapping to it.
        float kept = ShoreSwash.Reach(risen, 0.06f, 1f);
        SelfTest.Assert.True(kept < risen && kept > 0.06f,
            "the wet line falls slowly once the sea settles, not instantly");

        // Given long enough the beach is dry again.
        float dried = ShoreSwash.Reach(1.3f, 0.06f, 300f);
        SelfTest.Assert.Near(0.06f, dried, 1e-4f, "a beach is dry again after DrySeconds");
    }

    private static void GateFollowsFadeDepth()
    {
        // The mask's fade depth is shared state, so it is set for the test and put back afterwards.
        float previousFade = WaterShoreMask.FadeDepth;
        float calm = 5f;
        float storm = 2.2f;
        // The try/finally puts the shared fade depth back even when an assertion throws, so later
        // tests start from the value they expect.
        try
        {
            WaterShoreMask.FadeDepth = calm;
            float atCalm = WaterShoreMask.Attenuation(2f);

            WaterShoreMask.FadeDepth = storm;
            SelfTest.Assert.True(WaterShoreMask.Attenuation(2f) > atCalm,
                "two metres of water carries more wave in a storm than in calm weather");
            // Attenuation is 1 at the fade depth and 0 at the waterline. A 2 m sample is therefore
            // nearer full under the 2.2 m storm fade than under the 5 m calm one.
            SelfTest.Assert.Near(1f, WaterShoreMask.Attenuation(storm), 1e-4f, "waves are full height at the fade depth");
            SelfTest.Assert.Near(0f, WaterShoreMask.Attenuation(0f), 1e-4f, "and nothing at the waterline");
        }
        finally
        {
            WaterShoreMask.FadeDepth = previousFade;
        }
    }

    /// <summary>
    /// The surf's travel time. It starts behind the open sea, grows by the time a wave takes to cross
    /// each texel at the shallow-water speed, and stays at its sentinel in a pool walled off from
    /// the sea.
    /// </summary>
    private static void SurfRunsIn()
    {
        // A straight beach running north to south: open sea to the west, sand to the east.
        const int mapSize = 32;
        float[] depth = new float[mapSize * mapSize];
        for(int z = 0; z < mapSize; z++)
        for(int x = 0; x < mapSize; x++)
        {
            bool pool = x is >= 26 and <= 28 && z is >= 10 and <= 14;
            // Depth is 20 − x, so the waterline is at x = 20 and everything east of it is sand.
            // The pool is 0.2 m deep but ringed by sand, so it has no wet path to the sea.
            depth[z * mapSize + x] = pool ? 0.2f : 20f - x;
        }

        float[] openSea = WaterShoreMask.OpenSea(depth, mapSize);
        // The texel size is 8 m, which sets the step times checked below. The fifth argument is
        // the seed map, and none is given here.
        float[] surf = ShoreSurf.TravelTime(depth, openSea, mapSize, 8f, null, null);

        // Row 20 lies outside the pool's rows 10–14, so the beach profile along it is unbroken.
        const int row = 20 * mapSize;
        // At x = 5 the water is 15 m deep, and its time must be exactly 0.
        SelfTest.Assert.Equal(0f, surf[row + 5], "water 15 m deep is the open sea's, the surf starts behind it");

        // In the shallows each step takes as long as the shallow-water speed says.
        for(int x = 13; x <= 19; x++)
        {
            SelfTest.Assert.True(surf[row + x] > surf[row + x - 1],
                $"the surf takes longer to reach texel {x} than the one before it");

            // The expected time uses the mean depth of the two texels. At x = 13 that mean is 7.5
            // m, and sqrt(9.81 × 7.5) ≈ 8.6 m/s over an 8 m texel takes about 0.93 s. The check
            // allows 15% slack.
            float seabed = (depth[row + x] + depth[row + x - 1]) * 0.5f;
            float expected = 8f / ShoreSurf.Speed(seabed);
            float step = surf[row + x] - surf[row + x - 1];
            SelfTest.Assert.Near(expected, step, expected * 0.15f,
                $"a {seabed:0.0} m deep step takes as long as sqrt(g d) says");
        }

        // Along a straight beach the time depends only on the distance from the sea: a crest lies
        // along a contour.
        for(int z = 2; z < 30; z++)
            SelfTest.Assert.Near(surf[row + 16], surf[z * mapSize + 16], 0.05f,
                $"row {z}: a crest lies straight along a straight beach");

        // A pool cut off from the sea gets no surf, and up the sand the time rises gently.
        SelfTest.Assert.Equal<float>(600f, surf[12 * mapSize + 27], "no surf reaches a pool cut off from the sea");
        for(int x = 20; x <= 24; x++)
        {
            float step = surf[row + x] - surf[row + x - 1];
            // The bound is one texel at Speed(0) plus 1%. So Speed(0) must be positive, and on the
            // sand, where depth goes negative, no step may be slower than that.
            SelfTest.Assert.True(step > 0f && step < 8f / ShoreSurf.Speed(0f) * 1.01f,
                $"texel {x}: the travel time rises gently up the sand, not by {step:0.0} s");
        }
    }

    /// <summary>
    /// A ripple in weather with no wind, breakers in a storm, and a height that depends on the depth
    /// as well as the weather.
    /// </summary>
    private static void SurfShoalsAndBreaks()
    {
        SelfTest.Assert.True(ShoreSurf.Height(0f) < ShoreSurf.Height(30f) * 0.2f,
            "calm weather has a ripple of surf, a storm has breakers");

        float amplitude = 1f;
        SelfTest.Assert.Near(amplitude, ShoreSurf.Shoal(amplitude, ShoreSurf.SeedDepth), 1e-4f,
            "the surf starts at its own height");
        SelfTest.Assert.True(ShoreSurf.Shoal(amplitude, 4f) > amplitude, "it grows as the water shallows");
        SelfTest.Assert.Near(ShoreSurf.BreakRatio, ShoreSurf.Shoal(amplitude, 1f), 1e-4f,
            "once broken it is held to the depth");
        SelfTest.Assert.Equal(0f, ShoreSurf.Shoal(amplitude, 0f), "and is gone at the waterline");

        // The shader carries the same clamping, with the same numbers written out.
        string code = GD.Load<Shader>(ShaderPath).Code;
        // These are exact substring matches, so reformatting the shader expression fails them even
        // if the maths is the same. With the shader's formula, 1 m of surf at 1 m depth grows by
        // 8^0.25 ≈ 1.68, which is over 0.7 × 1. The cap then gives the 0.7 asserted above.
        SelfTest.Assert.True(code.Contains("min(grown, 0.7 * depth)"), "the shader breaks the surf at ShoreSurf.BreakRatio");
        SelfTest.Assert.Near(0.7f, ShoreSurf.BreakRatio, 1e-4f, "the ratio the shader has written in");
        SelfTest.Assert.True(code.Contains("pow(8.0 / max(depth, 0.3), 0.25)"),
            "the shader shoals from ShoreSurf.SeedDepth like ShoreSurf.Shoal");
    }

    private static void EnclosedPoolIsCalm()
    {
        // 12x12: the sea is at x <= 2; a pool behind a bar, walled off from it.
        const int mapSize = 12;
        float[] depth = new float[mapSize * mapSize];
        for(int z = 0; z < mapSize; z++)
        for(int x = 0; x < mapSize; x++)
        {
            bool sea = x <= 2;
            bool pool = x is >= 7 and <= 9 && z is >= 4 and <= 7;
            // The sea is 3, 2 and 1 m deep at x = 0–2, the pool is 0.1 m deep, and the bar and all
            // other land are −1 m.
            depth[z * mapSize + x] = sea ? 3f - x : pool ? 0.1f : -1f;
        }

        float[] openSea = WaterShoreMask.OpenSea(depth, mapSize);
        SelfTest.Assert.Equal<float>(1f, openSea[5 * mapSize + 0], "the sea at the map's edge is open");
        SelfTest.Assert.Equal<float>(1f, openSea[5 * mapSize + 2], "and so are its shallows");
        SelfTest.Assert.Equal<float>(0f, openSea[5 * mapSize + 8], "the pool behind the bar is not");
        SelfTest.Assert.Equal<float>(0f, openSea[5 * mapSize + 10], "nor the sand round it");
        // x = 3 is dry sand yet counts as open because it borders the sea. x = 10 borders only the
        // pool, so it does not.
        SelfTest.Assert.Equal<float>(1f, openSea[5 * mapSize + 3], "the beach beside the sea stays open");

        // Cut a channel through the bar and the pool is part of the sea.
        depth[5 * mapSize + 3] = 0.2f;
        depth[5 * mapSize + 4] = 0.2f;
        depth[5 * mapSize + 5] = 0.2f;
        depth[5 * mapSize + 6] = 0.2f;
        openSea = WaterShoreMask.OpenSea(depth, mapSize);
        SelfTest.Assert.Equal<float>(1f, openSea[5 * mapSize + 8],
            "cut a channel through the bar and the pool joins the sea");
    }

    private static void SeededTravelTimeBridgesShallowBoundary()
    {
        const int mapSize = 16;
        float[] totalDepth = new float[mapSize * mapSize];
        float[] seed = new float[mapSize * mapSize];
        for(int z = 0; z < mapSize; z++)
        for(int x = 0; x < mapSize; x++)
        {
            int index = z * mapSize + x;
            // Depth 3 − 0.25x reaches zero at x = 12, so x = 13 is beach. Only column 0 carries a
            // real seed (12 s), and 600 marks the unseeded texels.
            totalDepth[index] = 3f - x * 0.25f;
            seed[index] = x == 0 ? 12f : 600f;
        }

        float[] openSea = WaterShoreMask.OpenSea(totalDepth, mapSize);
        // The texel size here is 1 m.
        float[] surf = ShoreSurf.TravelTime(totalDepth, openSea, mapSize, 1f, seed, null);
        const int row = 8 * mapSize;
        const int boundary = row;

        SelfTest.Assert.Near(12f, surf[boundary], 1e-3f, "boundary keeps the coarse map's travel time");
        SelfTest.Assert.True(surf[row + 6] > 12f && surf[row + 6] < 30f,
            "shallow interior propagates smoothly from the boundary");
        SelfTest.Assert.True(surf[row + 10] > surf[row + 6],
            "travel time increases toward the waterline");
        SelfTest.Assert.True(surf[row + 13] > surf[row + 12] && surf[row + 13] < 600f,
            "and carries smoothly across the waterline onto the beach");
    }

    private static void WaterWarmthFollowsClimateLatitude()
    {
        // Warmth is 0 at or below −0.15 and 1 at or above 0.55. The values at 0 and 0.35 must land
        // strictly between those and in order.
        SelfTest.Assert.Near(0f, WaterSystem.WarmthForTemperature(-0.8f), 1e-4f,
            "far north stays fully Nordic");
        SelfTest.Assert.Near(0f, WaterSystem.WarmthForTemperature(-0.15f), 1e-4f,
            "cold north stays Nordic");
        SelfTest.Assert.Near(1f, WaterSystem.WarmthForTemperature(0.55f), 1e-4f,
            "warm south reaches full turquoise");
        SelfTest.Assert.Near(1f, WaterSystem.WarmthForTemperature(1f), 1e-4f,
            "equatorial south stays clamped to 1");

        float coldMid = WaterSystem.WarmthForTemperature(0f);
        float warmMid = WaterSystem.WarmthForTemperature(0.35f);
        SelfTest.Assert.True(coldMid > 0f && coldMid < warmMid && warmMid < 1f,
            "palette transitions smoothly from north to south");
    }

    /// <summary>
    /// Floating bodies are lifted and pushed by the same surf and swash the water draws. Both are
    /// sampled through <see cref="ShoreSurf.EvaluateAt"/> and <see cref="ShoreSwash.EvaluateAt"/>
    /// on the test ramp.
    /// </summary>
    private static void CpuSurfAndSwashBuoyancy()
    {
        // A point in the surf zone of the linear test ramp; the trough is sampled further along the arc.
        var coastal = new Vector2(68f, 0f);
        (float depth, float _, float zeroArc) = RampDepth(coastal);
        // At x = 68 the ramp gives a depth of 20 − 68 × 0.25 = 3 m and a zero arc of (68 − 48) ×
        // 0.18 = 3.6. So the trough is sampled at arc 8.1.
        float surfArc = zeroArc + 4.5f;

        Vector2 slopeShore;
        Vector2 surfForce;
        float surfCrest = ShoreSurf.EvaluateAt(coastal, depth, zeroArc, 1f, 1f,
            RampDepth, 1.5f, out slopeShore, out surfForce);
        Vector2 slopeTrough;
        Vector2 troughForce;
        float surfTrough = ShoreSurf.EvaluateAt(coastal, depth, surfArc, 1f, 1f,
            RampDepth, 1.5f, out slopeTrough, out troughForce);

        SelfTest.Assert.True(surfCrest > 0.25f, $"a storm surf crest at 3 m depth lifts floating bodies ({surfCrest:0.00} m)");
        SelfTest.Assert.True(surfTrough < surfCrest - 0.35f, $"and the trough sits well below the crest ({surfTrough:0.00} m vs {surfCrest:0.00} m)");

        // The crest carries floating bodies shoreward.
        SelfTest.Assert.True(surfForce.X > 0.1f, $"a passing surf crest pushes floating bodies shoreward (+X, got {surfForce.X:0.00} m/s)");

        SelfTest.Assert.Finite(slopeShore.Length(), "surf slope is finite");

        // Open water beyond the surf zone is flat.
        Vector2 offshore = new(20f, 0f);
        // Offshore x = 20 is 15 m deep and reuses the coastal zero arc. Both calls must return
        // exactly zero, not just a small value.
        SelfTest.Assert.Equal(0f, ShoreSurf.EvaluateAt(offshore, RampDepth(offshore).Depth, zeroArc, 1f, 1f,
            RampDepth, 6f, out _, out _),
            "surf is zero in deep offshore water");

        // Swash crosses the beach: sample it over a run of phases and keep the highest lift.
        Vector2 beach = new(80f, 0f);
        float peak = 0f;
        for(int sample = 0; sample < 64; ++sample)
        {
            float phase = sample * 0.6f;
            peak = Mathf.Max(peak, ShoreSwash.EvaluateAt(beach, 0f, phase, 1.3f, 1f, RampDepth, 1.5f));
        }
        SelfTest.Assert.True(peak > 0.2f, $"storm swash lifts floating objects at the waterline (peak {peak:0.00} m)");

        SelfTest.Assert.Equal(0f, ShoreSwash.EvaluateAt(offshore, RampDepth(offshore).Depth, 0f, 1.3f, 1f, RampDepth, 6f),
            "swash is zero offshore");
    }

    /// <summary>
    /// Weight must step with near-shore texels, probe step must interpolate between 6 m and 1.5 m,
    /// and both edges must match the coarse shore solve (zero weight, full 6 m step).
    /// </summary>
    private static void NearCascadeProbeBlendsSmoothly()
    {
        const float fade = 0.5f;

        // The weight is 0 at or below 0 and reaches 1 at the fade width.
        SelfTest.Assert.Equal(0f, WaterShoreMask.NearBlendWeight(-0.01f, fade), "outside near map has zero weight");
        SelfTest.Assert.Equal(0f, WaterShoreMask.NearBlendWeight(0f, fade), "exact edge starts at zero");
        SelfTest.Assert.Near(1f, WaterShoreMask.NearBlendWeight(0.5f, fade), 1e-4f, "interior reaches full near weight");

        SelfTest.Assert.Near(6f, WaterShoreMask.ProbeStepForWeight(0f), 1e-4f, "coarse probe step is 6 m");
        SelfTest.Assert.Near(1.5f, WaterShoreMask.ProbeStepForWeight(1f), 1e-4f, "near probe step is 1.5 m");

        float previousWeight = 0f;
        float previousStep = WaterShoreMask.ProbeStepForWeight(0f);
        for(int sample = 1; sample <= 40; ++sample)
        {
            // Only the first 40% of the fade is walked, from 0 to 0.2 in steps of 0.005. Each step
            // may change the probe step by less than 0.35 m of the 4.5 m span between 6 and 1.5.
            float normalizedDistance = sample / 40f * (fade * 0.4f);
            float weight = WaterShoreMask.NearBlendWeight(normalizedDistance, fade);
            float step = WaterShoreMask.ProbeStepForWeight(weight);

            SelfTest.Assert.True(weight >= previousWeight - 1e-5f,
                $"near blend weight increases monotonically at nu={normalizedDistance:0.000}");
            SelfTest.Assert.True(MathF.Abs(step - previousStep) < 0.35f,
                $"probe step changes smoothly without snapping (delta {MathF.Abs(step - previousStep):0.00} m)");

            previousWeight = weight;
            previousStep = step;
        }
    }

    /// <summary>
    /// Foam must not pulse when the terrain or water LOD changes: the shaders sample the foam texture
    /// with anisotropic mips, the probe step blends across the near-shore cascade, shoreline foam
    /// blends into the analytic shore depth, and breaking surf foam is evaluated per fragment. The
    /// foam texture must be 512 square with mipmaps and an equalised value spread.
    /// </summary>
    private static void ShoreFoamStabilisesAgainstLodAndBakesEqualised()
    {
        string shaderCode = GD.Load<Shader>(ShaderPath).Code;
        SelfTest.Assert.True(shaderCode.Contains("uniform sampler2D foam_texture : filter_linear_mipmap_anisotropic"),
            "Water.gdshader uses anisotropic mip filtering for grazing beach and sea foam");
        // mix(6.0, 1.5, w) has the same end values as ProbeStepForWeight, so the shader and the C#
        // must change together.
        SelfTest.Assert.True(shaderCode.Contains("mix(6.0, 1.5, shore_near_weight(world_xz))"),
            "shore_probe_step blends continuously across the near-shore cascade border");
        SelfTest.Assert.True(shaderCode.Contains("mix(film, analytic_depth, foam_analytic_w)"),
            "shoreline foam blends into analytic shore depth at mid/far range to stay immune to terrain LOD");
        SelfTest.Assert.True(shaderCode.Contains("surf_foam_fragment("),
            "breaking surf foam evaluates per-fragment so water clipmap ring shifts do not pulse it");
        SelfTest.Assert.True(FileAccess.GetFileAsString("res://Assets/Shaders/Water/InlandWater.gdshaderinc")
            .Contains("uniform sampler2D foam_texture : filter_linear_mipmap_anisotropic"),
            "InlandWater.gdshaderinc uses anisotropic mip filtering for bank foam");

        ImageTexture texture = FoamTexture.Get();
        SelfTest.Assert.Equal(512, texture.GetWidth(), "foam texture width matches FoamTexture.Size");
        SelfTest.Assert.Equal(512, texture.GetHeight(), "foam texture height matches FoamTexture.Size");
        SelfTest.Assert.True(FoamTexture.Size >= 512, "foam texture is at least 512x512 for crisp close-up lace");

        Image image = texture.GetImage();
        SelfTest.Assert.True(image.HasMipmaps(), "foam texture ships mipmaps for clean distance filtering");

        int bright = 0;
        int dark = 0;
        int total = 0;
        // Every fourth pixel is taken in each direction, giving 128 × 128 = 16384 samples of the
        // red channel.
        for(int y = 0; y < image.GetHeight(); y += 4)
        for(int x = 0; x < image.GetWidth(); x += 4)
        {
            float value = image.GetPixel(x, y).R;
            if(value > 0.75f)
                bright++;
            if(value < 0.25f)
                dark++;
            total++;
        }

        // An equalised texture has a flat histogram, so about a quarter of the samples lie above
        // 0.75 and a quarter below 0.25. The check allows four percentage points either way.
        SelfTest.Assert.Near(0.25f, (float)bright / total, 0.04f, "top quartile of equalised foam texture");
        SelfTest.Assert.Near(0.25f, (float)dark / total, 0.04f, "bottom quartile of equalised foam texture");
    }

    /// <summary>
    /// The ramp's still waterline is at x = 80, and the zero arc is clamped to 0 for x ≤ 48.
    /// SignedArc is always 1. This serves as the depth callback passed to both EvaluateAt methods.
    /// </summary>
    internal static (float Depth, float SignedArc, float ZeroArc) RampDepth(Vector2 horizontalPosition)
    {
        // Depth falls by a quarter metre per metre along +X; the zero arc starts at x = 48.
        float depth = 20f - (float)horizontalPosition.X * 0.25f;
        float zeroArc = MathF.Max(0f, ((float)horizontalPosition.X - 48f) * 0.18f);
        return (depth, 1f, zeroArc);
    }
}
