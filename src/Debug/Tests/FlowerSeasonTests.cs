using Godot;
using Zalteno.Core.World.Foliage;

namespace Zalteno.Core.Debug.Tests
{
    /// <summary>
    /// Season weights are passed as a Vector4 of spring, summer, autumn and winter. The second
    /// argument is a per-flower roll from 0 to 1, and it decides how early that flower turns.
    /// </summary>
    public static class FlowerSeasonTests
    {
        public static void Register(SelfTest.Suite suite)
        {
            suite.Test("wildflowers are fuller and brighter in spring, standard in summer", SpringAndSummer);
            suite.Test("wildflowers fade toward dry brown-beige across autumn staggered by roll", AutumnFading);
            suite.Test("a growing share of wildflowers shrinks away into the grass by late autumn", AutumnShrinking);
            suite.Test("wildflowers are gone in winter as lilies are", WinterGone);
        }

        private static void SpringAndSummer()
        {
            // Spring (1.0) and Summer (1.0)
            Vector4 spring = new Vector4(1.0f, 0, 0, 0);
            Vector4 summer = new Vector4(0, 1.0f, 0, 0);

            // i / 10 gives the eleven rolls 0.0, 0.1 … 1.0, so both ends of the roll range are
            // covered.
            for (int i = 0; i <= 10; i++)
            {
                float progress = i / 10f;

                // Spring: nothing shrunk, blooms 1.12x larger, no fading
                SelfTest.Assert.Equal(0.0f, PropMaterial.FlowerGone(spring, progress), "no flowers are shrunk in spring");
                SelfTest.Assert.True(PropMaterial.FlowerScale(spring, progress) > 1.0f, "blooms are a touch larger in spring");
                // Near with a 0.001 tolerance, because a 1.12 factor need not come back as the
                // exact float that Equal compares against.
                SelfTest.Assert.Near(1.12f, PropMaterial.FlowerScale(spring, progress), 0.001f, "spring scale boost is 1.12x");
                SelfTest.Assert.Equal(0.0f, PropMaterial.FlowerFade(spring, progress), "no petal fading in spring");

                // Summer: nothing shrunk, standard scale, no fading
                SelfTest.Assert.Equal(0.0f, PropMaterial.FlowerGone(summer, progress), "no flowers are shrunk in summer");
                SelfTest.Assert.Equal(1.0f, PropMaterial.FlowerScale(summer, progress), "summer scale is standard as today");
                SelfTest.Assert.Equal(0.0f, PropMaterial.FlowerFade(summer, progress), "summer petals do not fade");
            }

            // Brightness is 1.12f in spring, 1.0f in summer
            SelfTest.Assert.True(PropMaterial.FlowerBrightness(spring) > 1.0f, "spring blooms are a touch brighter");
            SelfTest.Assert.Near(1.12f, PropMaterial.FlowerBrightness(spring), 0.001f, "spring brightness boost is 1.12x");
            SelfTest.Assert.Equal(1.0f, PropMaterial.FlowerBrightness(summer), "summer brightness is standard as today");
        }

        private static void AutumnFading()
        {
            // With 0.3 of autumn, fading has only begun for the earliest turners. Roll 0 must
            // already show some fade while roll 1 shows none.
            Vector4 earlyTurner = new Vector4(0, 0.7f, 0.3f, 0); // summer = 0.7, autumn = 0.3
            Vector4 betweenTurner = new Vector4(0, 0, 1.0f, 0);  // autumn = 1.0

            // Early autumn: low rolls begin fading, high rolls stay fresh
            SelfTest.Assert.True(PropMaterial.FlowerFade(earlyTurner, 0.0f) > 0f, "early turners begin fading in early autumn");
            SelfTest.Assert.Equal(0.0f, PropMaterial.FlowerFade(earlyTurner, 1.0f), "late turners remain fresh in early autumn");

            // Mid autumn: every roll has faded
            for (int i = 0; i <= 10; i++)
            {
                float progress = i / 10f;
                // Full autumn is the point where fade reaches 1 for every roll, late turners
                // included.
                SelfTest.Assert.Near(1.0f, PropMaterial.FlowerFade(betweenTurner, progress), 0.001f, "all blooms have faded by mid-autumn");
            }
        }

        private static void AutumnShrinking()
        {
            // Shrinking lags fading. At 0.3 autumn no roll has shrunk, even though low rolls are
            // already fading.
            Vector4 earlyTurner = new Vector4(0, 0.7f, 0.3f, 0);  // early autumn
            Vector4 betweenTurner = new Vector4(0, 0, 1.0f, 0);   // mid autumn
            Vector4 lateTurner = new Vector4(0, 0, 0.5f, 0.5f);   // late autumn

            // Early autumn: No shrinking for any bloom
            SelfTest.Assert.Equal(0.0f, PropMaterial.FlowerGone(earlyTurner, 0.0f), "none shrunk in early autumn");
            SelfTest.Assert.Equal(0.0f, PropMaterial.FlowerGone(earlyTurner, 1.0f), "none shrunk in early autumn");

            // Mid autumn: Low rolls have started shrinking, high rolls have not
            SelfTest.Assert.True(PropMaterial.FlowerGone(betweenTurner, 0.0f) > 0.5f, "low-roll flower has begun shrinking in mid-autumn");
            SelfTest.Assert.Equal(0.0f, PropMaterial.FlowerGone(betweenTurner, 1.0f), "high-roll flower is still fully standing in mid-autumn");

            // Late autumn: Low rolls are fully shrunk away; mid rolls are mostly gone
            SelfTest.Assert.Equal(1.0f, PropMaterial.FlowerGone(lateTurner, 0.0f), "low roll fully shrunk away in late autumn");
            SelfTest.Assert.Equal(1.0f, PropMaterial.FlowerGone(lateTurner, 0.3f), "lower-mid roll fully shrunk away in late autumn");
            SelfTest.Assert.True(PropMaterial.FlowerGone(lateTurner, 0.6f) > 0.5f, "upper-mid roll mostly shrunk away in late autumn");

            // Shrunk flowers collapse to 0 scale
            SelfTest.Assert.Equal(0.0f, PropMaterial.FlowerScale(lateTurner, 0.0f), "shrunk flowers have collapsed to grass");

            // Distribution check: count shrunk rolls in late autumn across a range of rolls
            int goneCount = 0;
            // 101 rolls from 0.00 to 1.00. A flower counts as gone at 0.99 or more, which allows
            // for floats that stop just short of 1. At least 50 of the 101 must be gone.
            for (int i = 0; i <= 100; i++)
            {
                float roll = i / 100f;
                if (PropMaterial.FlowerGone(lateTurner, roll) >= 0.99f)
                    goneCount++;
            }
            SelfTest.Assert.True(goneCount >= 50, "a growing majority share of flowers have shrunk away by late autumn");
        }

        /// <summary>
        /// Winter overrides the roll. Every flower has gone 1, scale 0 and fade 1, so nothing is
        /// left drawn.
        /// </summary>
        private static void WinterGone()
        {
            // Winter (1.0)
            Vector4 winter = new Vector4(0, 0, 0, 1.0f);

            for (int i = 0; i <= 10; i++)
            {
                float progress = i / 10f;

                // Gone is 1.0 in winter
                SelfTest.Assert.Equal(1.0f, PropMaterial.FlowerGone(winter, progress), "every flower is completely gone in winter");

                // Scale is 0.0 in winter
                SelfTest.Assert.Equal(0.0f, PropMaterial.FlowerScale(winter, progress), "scale is zero in winter");

                // Fade is 1.0 in winter
                SelfTest.Assert.Equal(1.0f, PropMaterial.FlowerFade(winter, progress), "petals fully faded into winter");
            }
        }
    }
}
