/*
 * Checks how the 3D tree range, the billboard field and the tree streamer react to travel speed
 * and height, first through the pure TreeRange curve and then by simulating flight frame by frame.
 * Fly moves a shared x position at the asked speed, and every frame calls TravelDetail.Update and
 * then TreeMaterial.FollowTravel, so the range state eases and steps just as it would in play.
 * That state is reached through static members and carries from one case to the next, so each
 * stateful case calls Rest before and in its finally block to put back the 150 m range and a
 * settled, standing-still view. RangeCurve and RangeBounds call TreeRange directly and need no
 * simulation.
 */
using Godot;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Streaming;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// <para>The tree range under travel. How much of the range is kept depends on how
/// fast the player is travelling, and whether they are on the ground or up high —
/// but the near trees, the billboards beyond them and the segment streaming behind
/// them must all move to the same handover, or a gap opens between the two
/// forests.</para>
///
/// <para>Flight is simulated frame by frame, long enough between readings for the
/// per-frame ease to finish.</para>
/// </summary>
public static class TreeRangeTests
{
    /// <summary>
    /// A fixed 60 Hz step: Fly rounds its seconds up to whole frames, so 6 s is 360 frames, 0.5 s
    /// is 30, and Fly(..., Dt) is exactly one frame.
    /// </summary>
    private const float Dt = 1f / 60f;

    /// <summary>
    /// Update is given only a position and Dt, never a speed, so the speed a case asks for exists
    /// only as _x advancing speed * Dt per frame. It is never reset; each Fly carries on from where
    /// the last one stopped, which keeps the motion free of jumps.
    /// </summary>
    private static float _x;

    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("the tree range is whole at walking pace and thins with speed and height",
            RangeCurve);
        suite.Test("the tree range never drops below its floor or rises above what was asked",
            RangeBounds);
        suite.Test("the near trees, the billboards and the streamer move to the same handover",
            HandoverMovesTogether);
        suite.Test("fast flight aloft holds impostors-only until slowing or descending",
            FastFlightImpostorsOnly);
        suite.Test("upgrading back to detailed 3D LOD waits until speed calms down",
            CalmDownHoldsLod);
        suite.Test("a speed that wobbles around a threshold does not move the handover",
            NoFlapping);
    }

    private static void Fly(float speed, float height, float seconds)
    {
        int frames = Mathf.CeilToInt(seconds / Dt);
        for (int i = 0; i < frames; i++)
        {
            _x += speed * Dt;
            // Ground is fixed at 0, so the height argument is also the height above ground.
            TravelDetail.Update(new Vector3(_x, height, 0), ground: 0f, Dt);
            // Runs after Update in the same frame, so the tree material follows the travel state
            // that frame has just set.
            TreeMaterial.FollowTravel();
        }
    }

    private static void Rest()
    {
        // The range is set first and then held still for 10 s, so any thinning or impostors-only
        // mode left by a case has time to clear.
        TreeMaterial.SetRange(150f);
        Fly(0f, 1f, seconds: 10f);
    }

    // ------------------------------------------------------------------ the pure curve

    private static void RangeCurve()
    {
        SelfTest.Assert.Near(180f, TravelDetail.TreeRange(180f, 0f, 0f),   0.001f, "standing still keeps the whole range");
        SelfTest.Assert.Near(180f, TravelDetail.TreeRange(180f, 25f, 0f),  0.001f, "a runner's pace keeps the whole range");
        // At 60 m/s on the ground, 180 m becomes about 108 m, within half a metre.
        SelfTest.Assert.Near(180f * 0.6f, TravelDetail.TreeRange(180f, 60f, 0f),  0.5f,   "60 m/s on the ground keeps 60%");
        SelfTest.Assert.True(TravelDetail.TreeRange(180f, 60f, 1f) <= TravelDetail.TreeRange(180f, 60f, 0f) + 0.001f,
            "the same speed high up never keeps more");
        SelfTest.Assert.True(TravelDetail.TreeRange(180f, 140f, 1f) < TravelDetail.TreeRange(180f, 60f, 1f),
            "a jet keeps less than a helicopter, aloft");
        // On the ground, 140 m/s gives the same as 60 m/s: speed thins ground travel no further
        // past that point.
        SelfTest.Assert.Near(TravelDetail.TreeRange(180f, 140f, 0f), TravelDetail.TreeRange(180f, 60f, 0f), 0.001f,
            "on the ground, speed past 60 m/s thins nothing more");

        // And it only ever thins, as the speed rises.
        float last = 181f;
        // Sweeps 0 to 200 m/s in 2 m/s steps fully aloft; last starts at 181, above any possible
        // reading, so the first step always passes.
        for (float v = 0f; v <= 200f; v += 2f)
        {
            float r = TravelDetail.TreeRange(180f, v, 1f);
            SelfTest.Assert.True(r <= last + 0.001f, $"the range only shrinks as speed rises ({v} m/s gave {r})");
            last = r;
        }
    }

    private static void RangeBounds()
    {
        foreach (float asked in new[] { 60f, 80f, 90f, 120f, 180f, 400f })
        {
            for (float v = 0f; v <= 300f; v += 10f)
            {
                foreach (float aloft in new[] { 0f, 0.5f, 1f })
                {
                    float r = TravelDetail.TreeRange(asked, v, aloft);
                    SelfTest.Assert.True(r <= asked + 0.001f,
                        $"{asked} m asked, {v} m/s, {aloft} aloft gave {r}: more than asked");
                    // The floor is the smaller of the asked range and 90 m: 60 m asked may never
                    // thin at all, while 180 m asked may thin to 90 m but no lower.
                    SelfTest.Assert.True(r >= Mathf.Min(asked, 90f) - 0.001f,
                        $"{asked} m asked, {v} m/s, {aloft} aloft gave {r}: under the floor");
                }
            }
        }
    }

    // -------------------------------------------------------- the whole field, together

    private static void HandoverMovesTogether()
    {
        Rest();
        // The field is created after Rest, so innerBefore is read at a settled state; it is freed
        // in the finally block.
        var y = new TreeImpostorField();
        try
        {
            SelfTest.Assert.Near(150f, TreeMaterial.FadeEnd, 0.001f, "at rest the range is the asked-for one");
            SelfTest.Assert.Near(TreeMaterial.FadeEnd, TreeMaterial.StreamRange, 0.001f,
                "the streamer reaches to the end of the fade");

            // Flat out over the open ground.
            float streamBefore = TreeMaterial.StreamRange;
            float innerBefore = y.InnerRadius;
            Fly(60f, 1f, seconds: 6f);

            // From 150 m at rest, the fade end must come in below 110 m.
            SelfTest.Assert.True(TreeMaterial.FadeEnd < streamBefore - 40f,
                $"at 60 m/s on the ground the handover came in ({TreeMaterial.FadeEnd})");
            SelfTest.Assert.Near(TreeMaterial.FadeEnd - 45f, TreeMaterial.FadeStart, 0.001f,
                "the fade band keeps its width");
            // The streamer moves in steps and may run up to 12 m past the fade end, but never
            // short of it.
            SelfTest.Assert.True(
                TreeMaterial.StreamRange >= TreeMaterial.FadeEnd - 0.001f &&
                TreeMaterial.StreamRange <= TreeMaterial.FadeEnd + 12f + 0.001f,
                $"the stepped streamer covers the smooth fade without flapping " +
                $"(stream {TreeMaterial.StreamRange}, fade {TreeMaterial.FadeEnd})");
            // The billboards start at least 5 m inside the fade start, so they overlap the whole
            // band where 3D trees fade out.
            SelfTest.Assert.True(y.InnerRadius <= TreeMaterial.FadeStart - 5f + 0.001f,
                "the billboards' inner edge covers the full fade band");
            SelfTest.Assert.True(y.InnerRadius < innerBefore,
                "so the billboards start nearer");
            SelfTest.Assert.True(y.InnerRadius < TreeMaterial.StreamRange,
                "and there is no gap between the two forests");
            // Thinning changes only the live range; the base asked for stays 150 m.
            SelfTest.Assert.Near(TreeMaterial.BaseFadeEnd, 150f, 0.001f,
                "what was asked for is untouched");

            // And back when the flight is over.
            Fly(0f, 1f, seconds: 10f);
            SelfTest.Assert.Near(150f, TreeMaterial.FadeEnd, 0.001f,
                "settled on the ground the range is exactly the asked-for one again");
            SelfTest.Assert.Near(innerBefore, y.InnerRadius, 0.001f,
                "and so is the billboards' inner edge");

            // And a change of viewing distance in the middle of it is what was asked for.
            TreeMaterial.SetRange(120f);
            // Checked with no Fly in between: at rest, a new range applies at once, without
            // easing.
            SelfTest.Assert.Near(120f, TreeMaterial.FadeEnd, 0.001f, "an asked-for range takes effect");
            Fly(60f, 1f, seconds: 6f);
            // Thinning now starts from 120 m, so the reading must lie between 90 m, the floor for
            // 120 m, and 120 m.
            SelfTest.Assert.True(TreeMaterial.FadeEnd >= 120f - 30.001f && TreeMaterial.FadeEnd < 120f,
                $"it thins from the new base, not the old one ({TreeMaterial.FadeEnd})");
            Fly(0f, 1f, seconds: 10f);
            SelfTest.Assert.Near(120f, TreeMaterial.FadeEnd, 0.001f, "and returns to the new base");
        }
        finally
        {
            y.Free();
            Rest();
        }
    }

    private static void FastFlightImpostorsOnly()
    {
        Rest();
        var y = new TreeImpostorField();
        try
        {
            // Fast and high: billboards only, right down to the ground below.
            Fly(65f, 80f, seconds: 6f);
            // 65 m/s at 80 m up is fast enough and high enough to switch to billboards only.
            SelfTest.Assert.True(TreeMaterial.ImpostorsOnlyFlight, "fast flight aloft enters impostors-only mode");
            SelfTest.Assert.Near(0f, TreeMaterial.FadeEnd, 0.001f, "3D fade glides to 0 in fast flight");
            SelfTest.Assert.Near(0f, TreeMaterial.StreamRange, 0.001f, "3D tree streamer drops to 0 in fast flight");
            // An inner radius of 0 means billboards fill in right below the aircraft, where no 3D
            // trees are left.
            SelfTest.Assert.Near(0f, y.InnerRadius, 0.001f, "impostors cover right underneath the aircraft");

            // Slower and lower, but still cruising aloft: held.
            Fly(46f, 30f, seconds: 3f);
            // 46 m/s at 30 m would not by itself enter the mode, but once in it, it stays.
            SelfTest.Assert.True(TreeMaterial.ImpostorsOnlyFlight, "hysteresis keeps impostors-only while still cruising aloft");
            SelfTest.Assert.Near(0f, TreeMaterial.FadeEnd, 0.001f, "3D trees stay off until slowing or descending");

            // Landed and settled.
            Fly(0f, 1f, seconds: 10f);
            // Ten seconds still at 1 m clears the mode, and the range eases back to the full 150
            // m.
            SelfTest.Assert.False(TreeMaterial.ImpostorsOnlyFlight, "landing exits impostors-only mode");
            SelfTest.Assert.Near(150f, TreeMaterial.FadeEnd, 0.001f, "settled view glides back to full 3D range");
        }
        finally
        {
            y.Free();
            Rest();
        }
    }

    private static void CalmDownHoldsLod()
    {
        Rest();
        try
        {
            // Fast over the ground thins the trees.
            Fly(60f, 1f, seconds: 5f);
            float thinned = TreeMaterial.FadeEnd;
            // Five seconds at 60 m/s must bring the fade end to 95 m or less.
            SelfTest.Assert.True(thinned <= 95f, $"fast ground travel pulls 3D range in ({thinned})");

            // Slower, but not calm: held.
            Fly(28f, 1f, seconds: 3f);
            // 28 m/s is slower but not calm: the thinned range must stay exactly where it was, not
            // ease back out.
            SelfTest.Assert.Near(thinned, TreeMaterial.FadeEnd, 0.001f, "cruising above calm threshold holds the thinned LOD");

            // A brief stop is not yet calm.
            Fly(0f, 1f, seconds: 0.5f);
            // Half a second stopped, 30 frames, is not yet calm, so 3D tiles are not brought back
            // in.
            SelfTest.Assert.Near(thinned, TreeMaterial.FadeEnd, 0.001f, "brief slowdown does not churn 3D tiles back in");

            // A proper stop is.
            Fly(0f, 1f, seconds: 6f);
            // Six seconds stopped counts as calm and brings back the full 150 m.
            SelfTest.Assert.Near(150f, TreeMaterial.FadeEnd, 0.001f, "calming down restores full 3D range");

            // The ground clutter follows the same schedule.
            Fly(55f, 1f, seconds: 4f);
            float clutter = TravelDetail.GroundClutterReach(110f);
            // After 4 s at 55 m/s the clutter reach asked at 110 m must fall under 50 m.
            SelfTest.Assert.True(clutter < 50f, $"fast ground travel pulls bush/prop clutter reach in ({clutter})");
            Fly(26f, 1f, seconds: 2f);
            // Holding at 26 m/s may move the clutter reach by no more than 0.1 m.
            SelfTest.Assert.Near(clutter, TravelDetail.GroundClutterReach(110f), 0.1f, "cruising above calm speed holds clutter pulled in");
            Fly(0f, 1f, seconds: 6f);
            // After 6 s still, the reach must come back to over 105 m of the 110 m asked.
            SelfTest.Assert.True(TravelDetail.GroundClutterReach(110f) > 105f, "calming down restores full bush/prop clutter reach");
        }
        finally
        {
            Rest();
        }
    }

    private static void NoFlapping()
    {
        Rest();
        int moves = 0;
        // Counts every RangeChanged raised, which stands for each move of the handover.
        void onMove() => moves++;
        // Subscribed only after Rest and unsubscribed in finally before Rest runs again, so Rest's
        // own moves are never counted.
        TreeMaterial.RangeChanged += onMove;
        try
        {
            // Into flight at 40 m/s and settled.
            Fly(40f, 1f, seconds: 8f);
            int movesAt40 = moves;

            // Speed wobbling back and forth across one metre per second — not a
            // single move.
            for (int i = 0; i < 600; i++)
            {
                // Alternates single frames at 40.5 and 39.5 m/s, 600 frames or 10 s in all, a
                // wobble of one metre per second that must not move the handover.
                Fly(40f + (i % 2 == 0 ? 0.5f : -0.5f), 1f, Dt);
            }
            SelfTest.Assert.Equal(movesAt40, moves, "a half-metre wobble in speed moved the handover");
            // Settling at 40 m/s itself may take at most four moves of the handover.
            SelfTest.Assert.True(movesAt40 <= 4, $"settling at 40 m/s took {movesAt40} moves of the handover; steps of {12f} m should need few");
        }
        finally
        {
            TreeMaterial.RangeChanged -= onMove;
            Rest();
        }
    }
}
