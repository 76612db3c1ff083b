/*
 * Self-tests that check the wind values GrassProfiles.Shape returns for each grass kind: whip,
 * flap and lag must fall in a range, reed and tussock must flap less than broad and wispy, and
 * wispy must lag longest. Register adds each check to a Suite under its description. The checks
 * keep no state, so their order does not matter.
 */
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.World.Foliage;

namespace Zalteno.Core.Debug.Tests;

public static class GrassWindTests
{
    public static void Register(Suite suite)
    {
        suite.Test("every kind's whip, flap and lag stay within 0.2..2.0", MultipliersInRange);
        suite.Test("reed and tussock flap less than broad and wispy", ReedAndTussockFlapLess);
        suite.Test("wispy lags longest", WispyLagsLongest);
    }

    private static void MultipliersInRange()
    {
        // Casts the integers 0 through 4 to GrassKind, so kinds with other underlying values are
        // not checked. The bounds are inclusive, so exactly 0.2 or 2.0 passes.
        for (int index = 0; index < 5; index++)
        {
            GrassKind kind = (GrassKind)index;
            GrassShape shape = GrassProfiles.Shape(kind);
            Assert.True(shape.Whip >= 0.2f && shape.Whip <= 2.0f, $"{kind} Whip {shape.Whip} out of 0.2..2.0");
            Assert.True(shape.Flap >= 0.2f && shape.Flap <= 2.0f, $"{kind} Flap {shape.Flap} out of 0.2..2.0");
            Assert.True(shape.Lag >= 0.2f && shape.Lag <= 2.0f, $"{kind} Lag {shape.Lag} out of 0.2..2.0");
        }
    }

    private static void ReedAndTussockFlapLess()
    {
        float reedFlap = GrassProfiles.Shape(GrassKind.Reed).Flap;
        float tussockFlap = GrassProfiles.Shape(GrassKind.Tussock).Flap;
        float broadFlap = GrassProfiles.Shape(GrassKind.Broad).Flap;
        float wispyFlap = GrassProfiles.Shape(GrassKind.Wispy).Flap;
        // The comparisons are strict, so a reed flap equal to Broad's fails.
        Assert.True(reedFlap < broadFlap && reedFlap < wispyFlap, $"Reed flap ({reedFlap}) should be less than Broad ({broadFlap}) and Wispy ({wispyFlap})");
        Assert.True(tussockFlap < broadFlap && tussockFlap < wispyFlap, $"Tussock flap ({tussockFlap}) should be less than Broad ({broadFlap}) and Wispy ({wispyFlap})");
    }

    private static void WispyLagsLongest()
    {
        float wispyLag = GrassProfiles.Shape(GrassKind.Wispy).Lag;
        for (int index = 0; index < 5; index++)
        {
            GrassKind kind = (GrassKind)index;
            // Skipping Wispy avoids comparing its lag with itself, which would fail the strict
            // greater-than check.
            if (kind != GrassKind.Wispy)
            {
                float otherLag = GrassProfiles.Shape(kind).Lag;
                Assert.True(wispyLag > otherLag, $"Wispy lag ({wispyLag}) should be longer than {kind} ({otherLag})");
            }
        }
    }
}
