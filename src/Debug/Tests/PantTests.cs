/*
 * Registers three self-test cases for the breathing-sound helper. Audibility turns a stamina
 * fraction into a 0..1 level: it is 0 at full stamina and at the 0.3 threshold, and 1 at empty or
 * below. VolumeDb and PeriodSeconds take that level and must get louder and shorter as it rises.
 */
using Zalteno.Core.Actor.Player;
using Assert = Zalteno.Core.Debug.SelfTest.Assert;

namespace Zalteno.Core.Debug.Tests
{
    /// <summary>Checks for the stamina-driven breathing sound.</summary>
    public static class PantTests
    {
        public static void Register(SelfTest.Suite suite)
        {
            suite.Test(
                "a rested character is silent and an empty one pants hardest",
                SilentWhenRested);
            suite.Test(
                "the breath gets louder and quicker as stamina falls",
                LouderAndQuicker);
            suite.Test(
                "garbage stamina does not pant",
                GarbageIsSilent);
        }

        private static void SilentWhenRested()
        {
            Assert.Equal(0f, Pant.Audibility(1f), "full stamina");
            // This pins the threshold point itself at zero, so a curve that has already started
            // rising by 0.3 fails here.
            Assert.Equal(0f, Pant.Audibility(0.3f), "right at the threshold");
            Assert.Equal(1f, Pant.Audibility(0f), "empty");
            Assert.Equal(1f, Pant.Audibility(-0.5f), "below empty is clamped");
        }

        private static void LouderAndQuicker()
        {
            // 0.25 is just under the threshold and 0.05 is near empty, so the two levels must be
            // strictly ordered and the first must be non-zero.
            float tired = Pant.Audibility(0.25f);
            float exhausted = Pant.Audibility(0.05f);
            Assert.True(tired > 0f && exhausted > tired, $"audibility grows ({tired:0.00} -> {exhausted:0.00})");
            Assert.True(Pant.VolumeDb(exhausted) > Pant.VolumeDb(tired), "and is louder");
            Assert.True(Pant.PeriodSeconds(exhausted) < Pant.PeriodSeconds(tired), "and quicker");
            // An audibility of 1 is the loudest input the clamp allows, so this puts a floor of
            // half a second on the breath period.
            Assert.True(Pant.PeriodSeconds(1f) > 0.5f, "never faster than a breath can be");
        }

        private static void GarbageIsSilent()
        {
            // NaN fails every comparison, so this catches range checks that would let it slip
            // through to a non-zero level.
            Assert.Equal(0f, Pant.Audibility(float.NaN), "NaN");
            Assert.Equal(0f, Pant.Audibility(float.PositiveInfinity), "infinity");
        }
    }
}
