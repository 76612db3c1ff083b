/*
 * Pins the night menace curve and the two scales it drives. Menace is zero on day 0 and climbs an
 * eased, never-falling ramp to one by day 30, clamping outside that range. The notice and dread
 * scales start at 1, reach 1.65 and 1.8 at full menace, and clamp their input the same way.
 */
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// What the later nights do. Menace clamps to <c>[0,1]</c>, and the scales it
/// drives only ever come up from 1, never easing the world below its start.
/// </summary>
public static class MenaceTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("the first night is the gentlest", StartsAtNothing);
        suite.Test("menace tops out and stays there", ReachesOneAndStops);
        suite.Test("the ramp eases rather than jumping", RampIsEased);
        suite.Test("the scales only ever make things worse", ScalesNeverHelp);
    }

    private static void StartsAtNothing()
    {
        SelfTest.Assert.Near(0f, NightMenace.At(0d), 0.0001f, "night one already has menace in it");
        SelfTest.Assert.Near(1f, NightMenace.NoticeScale(NightMenace.At(0d)), 0.0001f, "night one already widens notice");
        SelfTest.Assert.Near(1f, NightMenace.DreadScale(NightMenace.At(0d)), 0.0001f, "night one already deepens dread");
    }

    private static void ReachesOneAndStops()
    {
        SelfTest.Assert.Near(1f, NightMenace.At(30d), 0.0001f, "the ramp does not reach its top");
        foreach (double day in new[] { 31d, 300d, 100000d })
        {
            SelfTest.Assert.Near(1f, NightMenace.At(day), 0.0001f, $"day {day:0} went past the top of the ramp");
        }
        // A clock before day 0 must read as zero menace rather than carry the curve below it.
        SelfTest.Assert.Near(0f, NightMenace.At(-5d), 0.0001f, "a clock before the start gave negative menace");
    }

    private static void RampIsEased()
    {
        // An eased ramp is slower at both ends than the middle.
        float early = NightMenace.At(7d);
        float mid = NightMenace.At(15d);
        // On a straight line, day 7 of 30 would read about 0.23, so this bound only catches a ramp
        // faster than linear at the start. The midpoint check allows anything from 0.48 to 0.52.
        SelfTest.Assert.True(early < 0.25f, $"a week in, menace is already {early:0.00} — the ramp starts too fast");
        SelfTest.Assert.Near(0.5f, mid, 0.02f, $"halfway through the ramp menace is {mid:0.00}, not about half");

        // Starting below any valid value lets the first sample pass. The walk then checks every
        // half day out to day 35, past the top of the ramp.
        float last = -1f;
        for (double day = 0d; day <= 35d; day += 0.5d)
        {
            float m = NightMenace.At(day);
            SelfTest.Assert.True(m >= last, $"day {day:0.0} is gentler than the night before it");
            last = m;
        }
    }

    private static void ScalesNeverHelp()
    {
        for (float menace = 0f; menace <= 1f; menace += 0.05f)
        {
            SelfTest.Assert.True(NightMenace.NoticeScale(menace) >= 1f, $"notice scale dips below 1 at {menace:0.00}");
            SelfTest.Assert.True(NightMenace.DreadScale(menace) >= 1f, $"dread scale dips below 1 at {menace:0.00}");
        }
        // Adding 0.05 twenty times in float need not land exactly on 1, so the loop above may stop
        // short of full menace. These checks test the end values directly.
        SelfTest.Assert.Near(1.65f, NightMenace.NoticeScale(1f), 0.0001f, "full menace does not reach the notice gain it claims");
        SelfTest.Assert.Near(1.8f, NightMenace.DreadScale(1f), 0.0001f, "full menace does not reach the dread gain it claims");
        SelfTest.Assert.Near(1f, NightMenace.NoticeScale(-2f), 0.0001f, "a negative menace helped the player");
        SelfTest.Assert.Near(1.65f, NightMenace.NoticeScale(9f), 0.0001f, "a menace past 1 kept scaling");
    }
}
