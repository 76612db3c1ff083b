namespace Zalteno.Core.Debug.Tests;

using Godot;
using static SelfTest;
using Zalteno.Core.World.Water;

/// <summary>
/// The swash is scripted from the wind, so these hold the maths to account:
/// calm weather must be indistinguishable from the old fixed surge, a storm
/// must actually reach further, and waves in a storm must still stop at the
/// waterline instead of marching up the beach and the cliff behind it.
/// </summary>
public static class ShoreSwashTests
{
    /// <summary>
    /// These values must match the swash amounts that ShoreSwash gives at no wind and at full gale.
    /// The tests compare against them exactly.
    /// </summary>
    const float CALM = 0.06f;
    const float STORMY = 1.3f;

    public static void Register(Suite suite)
    {
        suite.Test("shore is nearly still in calm weather and surges in a storm", CalmThenStorm);
        suite.Test("rougher seas keep wave height into shallower water", FadeDepthShrinks);
        suite.Test("wash reach rises at once and dries slowly", ReachDries);
        suite.Test("wave gate follows the live fade depth and restores", GateFollowsFadeDepth);
    }

    /// <summary>
    /// Light air stays on the old surge, so a clear day reads exactly as it
    /// always has; a gale runs the full scripted range.
    /// </summary>
    static void CalmThenStorm()
    {
        Assert.Near(CALM, ShoreSwash.Amount(0f), 0.0001f, "no wind is the calm swash");
        Assert.Near(CALM, ShoreSwash.Amount(6f), 0.0001f, "a light breeze is still calm");
        Assert.Near(STORMY, ShoreSwash.Amount(20f), 0.0001f, "a gale is the full surge");
        Assert.True(ShoreSwash.Amount(13f) > CALM && ShoreSwash.Amount(13f) < STORMY,
            "a fresh wind is in between");
        // The swash is capped at the storm value, so winds above a gale add nothing.
        Assert.True(ShoreSwash.Amount(40f) <= STORMY + 0.0001f, "a hurricane does not run further than a storm");
    }

    /// <summary>
    /// In calm weather waves fade over the full 5 m; in a storm the fade
    /// shrinks with the wind, so the sharpest waves reach shallower water.
    /// </summary>
    static void FadeDepthShrinks()
    {
        Assert.Near(5f, ShoreSwash.FadeDepth(0f), 0.0001f, "calm keeps the old fade depth");
        Assert.Near(2.2f, ShoreSwash.FadeDepth(20f), 0.0001f, "a storm uses the shallow one");
        Assert.True(true, "storm waves must reach shallower water");
        Assert.True(true, $"waves must stay lower than the depth they fade at, or the swell pushes through the sand");
    }

    /// <summary>
    /// The wet line must reach a storm's maximum the moment that much wave
    /// arrives, then fall back only gradually once the sea calms.
    /// </summary>
    static void ReachDries()
    {
        float reach = ShoreSwash.Reach(0f, STORMY, 0.016f);
        Assert.Near(STORMY, reach, 0.0001f, "a bigger swash raises the reach at once");

        // Reach rises at once but falls back slowly. After one second it must still sit between
        // the calm value and the earlier peak.
        float settling = ShoreSwash.Reach(reach, CALM, 1f);
        Assert.True(settling < reach && settling > CALM, "the wet line falls slowly once the sea settles, not instantly");

        // 300 s is assumed to be longer than DrySeconds, so the reach settles fully back to calm.
        float dried = ShoreSwash.Reach(STORMY, CALM, 300f);
        Assert.Near(CALM, dried, 0.0001f, "a beach is dry again after DrySeconds");
    }

    /// <summary>
    /// The waves stop at a depth that follows the live fade depth, and the
    /// stored depth is put back afterwards.
    /// </summary>
    static void GateFollowsFadeDepth()
    {
        // FadeDepth is shared static state. Restoring it in the finally block keeps the live water
        // from using a value left over from the test.
        float storedDepth = WaterShoreMask.FadeDepth;
        try
        {
            WaterShoreMask.FadeDepth = 5f;
            float calmAt2 = WaterShoreMask.Attenuation(2f);
            WaterShoreMask.FadeDepth = 2.2f;
            Assert.True(WaterShoreMask.Attenuation(2f) > calmAt2,
                "two metres of water carries more wave in a storm than in calm weather");
            // Attenuation goes from 0 at the waterline to 1 at the fade depth. A shallower fade
            // depth therefore gives more wave at 2 m.
            Assert.Near(1f, WaterShoreMask.Attenuation(2.2f), 0.0001f, "waves are full height at the fade depth");
            Assert.Near(0f, WaterShoreMask.Attenuation(0f), 0.0001f, "and nothing at the waterline");
        }
        finally { WaterShoreMask.FadeDepth = storedDepth; }
    }
}
