using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Poses;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Checks, at their single source, <see cref="FootPlacement"/> and the walk and turn model in
/// <see cref="PlayerController"/>.
/// </summary>
public static class FootTurnTests
{
    // A frame at 60 fps, which is what these functions are ticked at.
    private const float Frame = 1f / 60f;

    public static void Register(SelfTest.Suite suite)
    {
        // A step is led by the weight rather than chasing it: the weight is off the foot a beat
        // *before* that foot leaves the ground - the foot pushing off and a foot held behind a step by
        // stepping on the spot both do it, and one that does not is the feet marching in place.
        // A turn is dynamic rather than a fixed part of a circle a second: it speeds up to a rate,
        // never past the view that asked for it, and slows down smoothly before its heading.
        // The upper body aims ahead of the view, and only while the view is sweeping: a body that stops
        // sweeping turns back on to the new heading rather than keeping the lead it had.
        // A body that is running turns more slowly than one that is walking, since it has further to
        // turn in the strides it takes; its walking turn is untouched.
        // The pelvis turns as the whole body; the chest only a little, and only once the pelvis is
        // turning too.
        suite.Test("the weight is off a foot before it leaves the ground", WeightLeadsTheLift);
        suite.Test("the weight comes back as the stepping foot lands", WeightReturnsOnLanding);
        suite.Test("the weight shift is smooth over a whole step", WeightShiftIsSmooth);
        suite.Test("a requested turn stops on its heading and never runs past it", TurnStopsOnTheHeading);
        suite.Test("a requested turn speeds up and slows down smoothly", TurnIsDynamic);
        suite.Test("the body aims ahead of a sweeping view but never of a still one", LeadFollowsTheSweep);
        suite.Test("a running body turns slower than a walking one", RunningTurnsSlower);
        suite.Test("the chest leads the pelvis a little, only while the body turns",
            ChestLeadIsSmallAndLate);
    }

    private static void WeightLeadsTheLift()
    {
        SelfTest.Assert.Near(0f, FootPlacement.WeightOff(0f), 1e-3f,
            "the weight is already shifting before the step begins");

        SelfTest.Assert.Near(1f, FootPlacement.WeightOff(0.09f),
            1e-3f, "the foot leaves the ground before the weight is over the other one");

        // 0.045 s is midway to 0.09, where the shift must be partway through.
        float halfway = FootPlacement.WeightOff(0.045f);
        SelfTest.Assert.True(halfway > 0.1f && halfway < 0.9f,
            "the weight does not move gradually while the foot is loaded");
    }

    private static void WeightReturnsOnLanding()
    {
        // This is half of the 0.29000002 s by which the weight must be back, so the foot is
        // mid-air here.
        float peak = 0.14500001f;

        SelfTest.Assert.Near(1f, FootPlacement.WeightOff(peak),
            1e-3f, "the weight is not held over the standing foot while the other is in the air");

        SelfTest.Assert.Near(0f, FootPlacement.WeightOff(0.29000002f),
            1e-3f, "the weight is still off the foot that has just landed");
    }

    private static void WeightShiftIsSmooth()
    {
        float last = FootPlacement.WeightOff(0f);
        // The end sits just past 0.29, so float drift in the 5 ms steps still samples the landing;
        // 0.1 per step lets the full shift take no fewer than ten steps.
        for (float t = 0.005f; t <= 0.29500002f; t += 0.005f)
        {
            float weight = FootPlacement.WeightOff(t);
            SelfTest.Assert.True(Mathf.Abs(weight - last) < 0.1f,
                $"the weight jumped {last:0.00} -> {weight:0.00} at {t:0.000} s");
            last = weight;
        }
    }

    /// <summary>
    /// These limits are shared by both turn tests, so changing one moves both.
    /// </summary>
    private static readonly float MaxSpeed = Mathf.DegToRad(160f);
    private static readonly float Accel = Mathf.DegToRad(700f);
    private static readonly float Brake = Mathf.DegToRad(600f);

    private static void TurnStopsOnTheHeading()
    {
        foreach (float degrees in new[] { 3f, 12f, 30f, 61f, 120f, 179f })
        {
            float goal = Mathf.DegToRad(degrees);
            float turned = 0f;
            float rate = 0f;
            int ticks = 0;

            // 600 ticks is ten seconds at 60 fps and only guards against a turn that never
            // arrives.
            while (turned < goal && ticks < 600)
            {
                turned += PlayerController.TurnStep(goal - turned, ref rate, Frame,
                    MaxSpeed, Accel, Brake);

                // The 1e-5 rad slack absorbs float rounding and nothing more.
                SelfTest.Assert.True(turned <= goal + 1e-5f,
                    $"a {degrees} degree turn ran {Mathf.RadToDeg(turned - goal):0.00} degrees past its heading");

                ticks++;
            }

            SelfTest.Assert.True(ticks < 600, $"a {degrees} degree turn never arrived");
            // 1.5 s is 90 ticks.
            SelfTest.Assert.True(ticks * Frame < 1.5f, $"a {degrees} degree turn took {ticks * Frame:0.00} s");
        }
    }

    private static void TurnIsDynamic()
    {
        float goal = Mathf.DegToRad(90f);
        float turned = 0f;
        float rate = 0f;
        float previous = 0f;
        float peak = 0f;
        // This starts true and only a fast tick near the heading clears it, so a turn with no tick
        // inside the last two degrees passes.
        bool ended = true;

        for (int i = 0; i < 600 && turned < goal; i++)
        {
            turned += PlayerController.TurnStep(goal - turned, ref rate, Frame, MaxSpeed, Accel, Brake);

            peak = Mathf.Max(peak, rate);

            // A tick may change the rate by at most the larger of the two limits times a frame:
            // 700 degrees a second squared over 1/60 s, about 11.7 degrees a second.
            SelfTest.Assert.True(Mathf.Abs(rate - previous) <= Mathf.Max(Accel, Brake) * Frame + 1e-4f,
                $"the turn rate jumped {Mathf.RadToDeg(previous):0} -> {Mathf.RadToDeg(rate):0} degrees a second");

            previous = rate;

            float gap = goal - turned;
            // 0.0349 rad is two degrees; any tick inside that gap still going over 80 degrees a
            // second marks the turn as not braking in time.
            if (gap > 0f && gap < 0.0349f && rate > Mathf.DegToRad(80f))
            {
                ended = false;
            }
        }

        SelfTest.Assert.True(peak <= MaxSpeed + 1e-4f,
            $"the turn went at {Mathf.RadToDeg(peak):0} degrees a second");

        // A quarter turn has room to reach full speed: getting to 160 degrees a second at 700
        // takes about 18 degrees and braking at 600 about 21, well under 90.
        SelfTest.Assert.True(peak > MaxSpeed * 0.9f, "a quarter turn never got up to speed");

        SelfTest.Assert.True(ended, "the turn was still going fast in its last two degrees");
    }

    private static void LeadFollowsTheSweep()
    {
        float standingTurn = 0.12f;

        SelfTest.Assert.Near(0f, PlayerController.TurnLead(0f, 0.5f, standingTurn),
            1e-6f, "a still view is led");

        SelfTest.Assert.Near(0f, PlayerController.TurnLead(Mathf.DegToRad(5f), 0.5f, standingTurn),
            1e-6f, "a drifting view is led");

        float lead = PlayerController.TurnLead(Mathf.DegToRad(200f), 0.5f, standingTurn);

        SelfTest.Assert.True(lead > Mathf.DegToRad(5f),
            $"a sweep at 200 degrees a second is led by only {Mathf.RadToDeg(lead):0.0} degrees");

        SelfTest.Assert.True(lead <= Mathf.DegToRad(20f) + 1e-5f,
            $"the lead is {Mathf.RadToDeg(lead):0.0} degrees, past its cap");

        SelfTest.Assert.Near(-lead, PlayerController.TurnLead(Mathf.DegToRad(-200f), -0.5f, standingTurn),
            1e-6f, "the lead is not symmetric");

        // A sweep and a second argument of opposite signs must give no lead at all.
        SelfTest.Assert.Near(0f, PlayerController.TurnLead(Mathf.DegToRad(200f), -0.5f, standingTurn),
            1e-6f, "a view coming back was led");

        float previous = lead;
        // Stepping down 5 degrees a second at a time, each drop must stay under 2.5 degrees, so
        // the lead fades out rather than snapping off.
        for (float speed = 200f; speed >= 0f; speed -= 5f)
        {
            float current = PlayerController.TurnLead(Mathf.DegToRad(speed), 0.5f, standingTurn);

            SelfTest.Assert.True(previous - current < Mathf.DegToRad(2.5f),
                $"the lead dropped {Mathf.RadToDeg(previous - current):0.0} degrees at {speed} degrees a second");

            previous = current;
        }
    }

    private static void RunningTurnsSlower()
    {
        SelfTest.Assert.Near(1f, PlayerController.RunTurnShare(0f), 1e-5f,
            "a body at rest is slowed in its turn");

        // 1.4 m/s is a walking pace, which must keep its full turn rate.
        SelfTest.Assert.Near(1f, PlayerController.RunTurnShare(1.4f), 1e-5f,
            "a walking body is slowed in its turn");

        SelfTest.Assert.True(PlayerController.RunTurnShare(7f) <= 0.5f,
            "a sprinting body turns at more than half its turn rate");

        float last = 1f;
        // The 1e-6 slack only tolerates rounding; the share must never rise with speed.
        for (float speed = 0f; speed <= 8f; speed += 0.25f)
        {
            float share = PlayerController.RunTurnShare(speed);

            SelfTest.Assert.True(share <= last + 1e-6f,
                $"the turn rate share rose from {last:0.00} to {share:0.00} at {speed} m/s");

            last = share;
        }
    }

    private static void ChestLeadIsSmallAndLate()
    {
        float standingTurn = Mathf.DegToRad(8f);

        // The chest does not turn ahead of the pelvis: a view sweeping while the body is still leads
        // nothing in the chest.
        SelfTest.Assert.Near(0f,
            PlayerController.TorsoLeadFor(Mathf.DegToRad(30f), false, 0.5f, standingTurn),
            1e-6f, "the chest turned before the body had begun to");

        // Once the pelvis is turning towards the view, the chest takes half the gap - small, and
        // capped.
        SelfTest.Assert.Near(Mathf.DegToRad(5f),
            PlayerController.TorsoLeadFor(Mathf.DegToRad(10f), true, 0.5f, standingTurn),
            1e-5f, "the chest does not take half the gap");

        // Half of a 90 degree gap is 45, well past the 8 degree cap, so the result must be exactly
        // the cap.
        SelfTest.Assert.Near(standingTurn,
            PlayerController.TorsoLeadFor(Mathf.DegToRad(90f), true, 0.5f, standingTurn),
            1e-5f, "the chest lead is not capped");

        SelfTest.Assert.Near(-standingTurn,
            PlayerController.TorsoLeadFor(Mathf.DegToRad(-90f), true, 0.5f, standingTurn),
            1e-5f, "the chest lead is not symmetric");
    }
}
