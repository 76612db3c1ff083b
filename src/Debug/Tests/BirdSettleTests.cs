using System;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Tests {
    /// <summary>
    /// <para>
    /// Birds flushed from a tree settle back only in their own time, when
    /// nobody stands near the roost, and when the wind lets them.
    /// </para>
    /// <para>
    /// <see cref="SettleDelayRangeAndDeterminism"/> pins delay deterministic in [20, 60] and
    /// distributed sensibly. <see cref="HoldsBirdsDistribution"/> pins holder fraction.
    /// <see cref="SettleRequiresTimeElapsed"/>, <see cref="SettleRequiresDistance"/>, and
    /// <see cref="SettleRequiresCalmWinds"/> pin each gate independently.
    /// <see cref="SettleBearingProperties"/> pins the bearing from
    /// <see cref="Precipitation.SettleBearing"/> as deterministic and in range.
    /// All six tests call pure static functions.
    /// </para>
    /// </summary>
    public static class BirdSettleTests {
        public static void Register(SelfTest.Suite suite) {
            suite.Test("one tree in seven holds birds, seeded deterministically", HoldsBirdsDistribution);
            suite.Test("settle cooldown is 20 to 60 seconds, seeded per tree", SettleDelayRangeAndDeterminism);
            suite.Test("birds do not settle until their cooldown has elapsed", SettleRequiresTimeElapsed);
            suite.Test("birds do not settle if anyone is within 15 m of the roost", SettleRequiresDistance);
            suite.Test("birds do not settle during a gale", SettleRequiresCalmWinds);
            suite.Test("settle bearing is deterministic and within full circle", SettleBearingProperties);
        }

        private static void HoldsBirdsDistribution() {
            int holders = 0;
            // 1400 trees at a 1/7 chance should give about 200 holders. The 0.12–0.16 band allows
            // 168 to 224.
            for (int i = 0; i < 1400; i++) {
                long id = i * 104729L;
                if (Precipitation.HoldsBirds(id)) {
                    holders++;
                    // A second call on the same id must give the same answer as the first.
                    SelfTest.Assert.True(Precipitation.HoldsBirds(id), "HoldsBirds must be deterministic for the same tree ID");
                }
                else {
                    SelfTest.Assert.False(Precipitation.HoldsBirds(id), "HoldsBirds must be deterministic for the same tree ID");
                }
            }
            // Chance is 1/7 ≈ 0.1428, so roughly one in seven trees should hold birds.
            SelfTest.Assert.InRange((float)holders / 1400, 0.12f, 0.16f, "roughly one in seven trees should hold birds");
        }

        private static void SettleDelayRangeAndDeterminism() {
            // We use a varied set of IDs to view the distribution of delays across the [20, 60] range.
            float min = float.MaxValue;
            float max = float.MinValue;

            for (int i = 1; i <= 200; i++) {
                // Ids are multiples of 7919, giving 200 distinct trees.
                long id = i * 7919L;
                float delay = Precipitation.SettleDelay(id);
                
                SelfTest.Assert.InRange(delay, 20f, 60f, $"settle delay {delay} must be in [20, 60] seconds");
                
                // Repeated calls must return exact same value
                float again = Precipitation.SettleDelay(id);
                // Exact equality, not Near: the delay may not drift between calls.
                SelfTest.Assert.Equal(delay, again, "settle delay must be strictly deterministic per tree");
                
                if (delay < min) min = delay;
                if (delay > max) max = delay;
            }
            
            // Both ends of the range should be reached by the sampled trees
            SelfTest.Assert.InRange(min, 20f, 25f, "minimum sampled delay should be near 20s");
            SelfTest.Assert.InRange(max, 55f, 60f, "maximum sampled delay should be near 60s");
        }

        private static void SettleRequiresTimeElapsed() {
            // The last two arguments stay fixed in all four calls, so only elapsed time differs.
            float delay = Precipitation.SettleDelay(42L);

            // At exactly flush, elapsed = 0 and is not >= delay
            SelfTest.Assert.False(Precipitation.CanSettleTree(42L, 0.0, 25f, 5f), "cannot settle immediately after flush");
            
            // Elapsed time is just 0.5 s short of delay
            SelfTest.Assert.False(Precipitation.CanSettleTree(42L, delay - 0.5f, 25f, 5f), "cannot settle before delay expires");
            
            // Elapsed time matches delay
            SelfTest.Assert.True(Precipitation.CanSettleTree(42L, delay, 25f, 5f), "can settle once cooldown expires");
            
            // Elapsed time is past the delay window
            SelfTest.Assert.True(Precipitation.CanSettleTree(42L, delay + 10.0, 25f, 5f), "can settle after cooldown has passed");
        }

        private static void SettleRequiresDistance() {
            // At tree or very close range: fail
            SelfTest.Assert.False(Precipitation.CanSettle(45.0, 30f, 0f, 4f), "cannot settle if player is at tree");
            SelfTest.Assert.False(Precipitation.CanSettle(45.0, 30f, 8f, 4f), "cannot settle if player is at 8 m");

            // Just under 15 m: fail
            SelfTest.Assert.False(Precipitation.CanSettle(45.0, 30f, 14.5f, 4f), "cannot settle if player is within 15 m");

            // Exactly 15 m or further: pass
            SelfTest.Assert.True(Precipitation.CanSettle(45.0, 30f, 15f, 4f), "can settle at 15 m distance");
            SelfTest.Assert.True(Precipitation.CanSettle(45.0, 30f, 20f, 4f), "can settle beyond 15 m");
            SelfTest.Assert.True(Precipitation.CanSettle(45.0, 30f, 50f, 4f), "can settle far away");
        }

        private static void SettleRequiresCalmWinds() {
            // Gale (gust > 15 m/s): fail
            SelfTest.Assert.False(Precipitation.CanSettle(40.0, 25f, 30f, 15.1f), "cannot settle in a gale (> 15 m/s)");
            SelfTest.Assert.False(Precipitation.CanSettle(40.0, 25f, 30f, 25f), "cannot settle in heavy gale");

            // Calm or breeze (gust <= 15 m/s): pass
            SelfTest.Assert.True(Precipitation.CanSettle(40.0, 25f, 30f, 0f), "can settle in dead calm");
            SelfTest.Assert.True(Precipitation.CanSettle(40.0, 25f, 30f, 8f), "can settle in a breeze");
            SelfTest.Assert.True(Precipitation.CanSettle(40.0, 25f, 30f, 15f), "can settle up to gale threshold");
        }

        private static void SettleBearingProperties() {
            for (int i = 0; i < 50; i++) {
                long id = i * 1234567L;
                float angle = Precipitation.SettleBearing(id);
                // 2π itself is accepted by this check.
                SelfTest.Assert.InRange(angle, 0f, 2f * (float)Math.PI, "bearing should be in [0, 2pi]");
                SelfTest.Assert.Equal(angle, Precipitation.SettleBearing(id), "bearing must be deterministic");
            }
        }
    }
}
