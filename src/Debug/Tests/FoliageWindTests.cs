using System;
using Godot;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Tests
{
    /// <summary>
    /// A gust is the wind, gently: bounded, mostly somewhere, and one patch at a time as
    /// it passes. This holds the gust field honest: it stays in range, is smooth, travels
    /// downwind, keeps its precision far from the origin and holds still in view when the
    /// wind veers.
    /// </summary>
    public static class FoliageWindTests
    {
        /// <summary>
        /// Unit wind direction along +x, so downwind is simply +x.
        /// </summary>
        static readonly Vector2 East = new Vector2(1f, 0f);

        public static void Register(SelfTest.Suite suite)
        {
            suite.Test("the gust field stays in 0..1 and actually gusts", StaysInRangeAndGusts);
            suite.Test("the gust field is smooth from metre to metre", IsSmooth);
            suite.Test("a gust front travels downwind with the pattern", TravelsDownwind);
            suite.Test("the noise is exact far from the origin", ExactFarAway);
            suite.Test("a veer far from the origin does not swing the grass in view", VeerHoldsAtCamera);
        }

        static void StaysInRangeAndGusts()
        {
            float lowest = 1f, highest = 0f;
            for (var i = 0; i < 4000; i++)
            {
                // An 80 x 50 grid: x from -300 to 276.7 and z from -250 to 293.9, with uneven
                // spacing in each axis.
                float x = (i % 80) * 7.3f - 300f, z = (i / 80) * 11.1f - 250f;
                float g = FoliageWind.GustAt(x, z, new Vector2(0.6f, 0.8f), new Vector2(123f, -45f), 37f);
                SelfTest.Assert.True(g >= 0f && g <= 1f, $"gust {g} at ({x}, {z}) is out of 0..1");
                lowest = MathF.Min(lowest, g);
                highest = MathF.Max(highest, g);
            }
            // Staying in range is not enough. Somewhere the gust must drop below 0.1 and somewhere
            // rise above 0.7.
            SelfTest.Assert.True(lowest < 0.1f && highest > 0.7f,
                $"over a few hundred metres there are lulls and real gusts (min {lowest:0.00}, max {highest:0.00})");
        }

        /// <summary>
        /// Ten centimetres along the ground never changes the gust by much.
        /// </summary>
        static void IsSmooth()
        {
            float worst = 0f;
            for (var i = 0; i < 2000; i++)
            {
                // Points 0.73 m apart across about 1.46 km, each compared with the point 0.1 m
                // further along. No pair may differ by 0.05 or more.
                float x = i * 0.73f;
                float a = FoliageWind.GustAt(x, 17f, East, Vector2.Zero, 0f);
                float b = FoliageWind.GustAt(x + 0.1f, 17f, East, Vector2.Zero, 0f);
                worst = MathF.Max(worst, MathF.Abs(a - b));
            }
            SelfTest.Assert.True(worst < 0.05f, $"ten centimetres never changes the gust by much (worst {worst:0.000})");
        }

        /// <summary>
        /// The pattern rides the wind, so a gust reaches downwind ground a moment after
        /// it; frozen gusting is no better than frozen calm.
        /// </summary>
        static void TravelsDownwind()
        {
            float carried = 0f, sameAt = 0f;
            var n = 0;
            for (var i = 0; i < 1500; i++)
            {
                // A 50 x 30 grid. Each point is compared with ground 20 m downwind at the same
                // moment and again 20 s later.
                float x = (i % 50) * 9f, z = (i / 50) * 13f;
                float now = FoliageWind.GustAt(x, z, East, Vector2.Zero, 40f);
                float aheadBefore = FoliageWind.GustAt(x + 20f, z, East, Vector2.Zero, 60f);
                float aheadSame = FoliageWind.GustAt(x + 20f, z, East, Vector2.Zero, 40f);
                carried += MathF.Abs(aheadBefore - now);
                sameAt += MathF.Abs(aheadSame - now);
                n++;
            }
            // The same-moment difference is the baseline for points 20 m apart. The time-shifted
            // difference must come in under 60% of it.
            SelfTest.Assert.True(carried < sameAt * 0.6f,
                $"the gust moves with the wind ({carried / n:0.000} carried vs {sameAt / n:0.000} left behind)");
        }

        /// <summary>
        /// When the wind veers, the field is rebased so that the gust around the camera
        /// stays where it was instead of jumping.
        /// </summary>
        static void VeerHoldsAtCamera()
        {
            // Heading is 0.4 rad. The veer is 0.2 degrees, which is 0.2 / 180 * π ≈ 0.00349 rad.
            const double heading = 0.4, veered = heading + 0.2 / 180.0 * System.Math.PI;
            var from = new Vector2((float)System.Math.Cos(heading), (float)System.Math.Sin(heading));
            var to = new Vector2((float)System.Math.Cos(veered), (float)System.Math.Sin(veered));
            (double anchorX, double anchorZ) = FoliageWind.Rebase((0.0, 0.0), 4800.0, -3100.0, heading, veered);
            var anchor = new Vector2((float)anchorX, (float)anchorZ);

            float dropped = 0f, undone = 0f;
            var n = 0;
            for (var i = 0; i < 400; i++)
            {
                // Around the camera, which is where the veer is about.
                float x = (float)4800.0 + (i % 20) * 4f - 40f, z = (float)-3100.0 + (i / 20) * 4f - 40f;
                float unmoved = FoliageWind.GustAt(x, z, from, Vector2.Zero, 2500f);
                float rebased = FoliageWind.GustAt(x, z, to, anchor, 2500f);
                float naive = FoliageWind.GustAt(x, z, to, Vector2.Zero, 2500f);
                dropped += MathF.Abs(rebased - unmoved);
                undone += MathF.Abs(naive - unmoved);
                n++;
            }
            // With the rebase the mean change must stay under 0.01. Without it, the change must be
            // at least five times that.
            SelfTest.Assert.True(dropped / n < 0.01f,
                $"after a 0.2 degree veer the gust in view is where it was (mean change {dropped / n:0.0000})");
            SelfTest.Assert.True(undone > dropped * 5f,
                $"and without the rebase it would have jumped ({undone / n:0.000} vs {dropped / n:0.0000})");

            (double ox, double oz) = FoliageWind.Rebase((0.0, 0.0), 0.0, 0.0, heading, veered);
            SelfTest.Assert.True(System.Math.Abs(ox) < 1e-9 && System.Math.Abs(oz) < 1e-9,
                "turning about the origin needs no rebase");
        }

        static void ExactFarAway()
        {
            float here = FoliageWind.Noise(0.5f, 0.5f);
            float far = FoliageWind.Noise(40000.5f, -70000.5f);
            SelfTest.Assert.True(here >= 0f && here <= 1f && far >= 0f && far <= 1f, "noise stays in 0..1 at any coordinate");
            // confirm relative precision actually survives the cast rather than rounding
            // together 40,000 metres out
            SelfTest.Assert.True(MathF.Abs(FoliageWind.Noise(40000.25f, 3f) - FoliageWind.Noise(40000.75f, 3f)) > 1e-6f,
                "and still varies within a cell forty kilometres out");
        }
    }
}
