using Godot;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Spin must be a function of time, not of the number of frames that time was cut into. Every
/// one of these was once the other way round: 6 rad of spin each frame is a different amount at
/// 30 fps and at 240, so the highest frame rate sets the pace. Probably nobody saw it, because
/// the faster machine did not read as wrong — it read as the pattern working. A disc now
/// carries its spin in a phase remembered between frames; a wheel carries its whole angle, kept
/// inside one turn so that a frame which runs for a second and a half cannot shove the mesh
/// three turns off centre and leave it there.
/// </summary>
public static class SpinTests
{
    /// <summary>
    /// From 30 to 240 frames a second, an eightfold spread in frame time.
    /// </summary>
    static readonly int[] Rates = { 30, 60, 120, 144, 240 };

    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("a second of spin is the same angle at every frame rate", SecondIsTheSameAtAnyRate);
        suite.Test("spin stays in range and never jumps where it wraps", SpinWrapsSeamlessly);
        suite.Test("the rotor disc's ghost pattern does not pop once a turn", DiscGhostIsSeamless);
        suite.Test("car wheels turn the same per second at any frame rate", CarWheelsAtAnyRate);
        suite.Test("helicopter rotors and disc turn the same per second at any frame rate", HelicopterAtAnyRate);
        suite.Test("boat propellers turn the same per second at any frame rate", BoatPropsAtAnyRate);
        suite.Test("boat hanging fenders swing individually within hull limits", BoatFendersSwingIndividuallyWithinLimits);
    }

    /// <summary> The gap between two angles, the way a cursor measures it. </summary>
    static float Gap(float a, float b, float period)
    {
        // Shortest distance round the circle, always between 0 and half the period. For a = 0.1
        // and b = 6.18 over a full turn: 0.1 - 6.18 + 3.1416 = -2.938, wrapped to 3.345, minus
        // 3.1416 gives 0.204, not the 6.08 a plain subtraction shows.
        return Mathf.Abs(Mathf.Wrap(a - b + period * 0.5f, 0f, period) - period * 0.5f);
    }

    static void SecondIsTheSameAtAnyRate()
    {
        // Forward and backward, slow and fast: after one second each must sit at omega, wrapped
        // into one turn.
        foreach (var omega in new[] { 3.0f, -3f, 50f, -120f })
        {
            // Wrapped in double so large rates keep their fraction. For example, 50 rad wraps to
            // 6.018 and -3 wraps to 3.283.
            var end = (float)Mathf.Wrap((double)omega, 0, Mathf.Tau);
            foreach (var rate in Rates)
            {
                var angle = 0f;
                for (var f = 0; f < rate; f++)
                    angle = Spin.Advance(angle, omega, 1f / rate, (float)Mathf.Tau);
                SelfTest.Assert.True(Gap(angle, end, (float)Mathf.Tau) < 0.002f,
                    $"{omega} rad/s for a second at {rate} Hz ended {angle:0.0000}, not {end:0.0000}");
            }
        }
    }

    static void SpinWrapsSeamlessly()
    {
        // No jump from the last frame of one period to the first of the next, on either side.
        foreach (var period in new[] { (double)Mathf.Tau, Mathf.Tau / 6.0 })
        {
            var p = (float)period;
            float angle = 0f, prev = 0f;
            for (var f = 0; f < 2000; f++)
            {
                angle = Spin.Advance(angle, 37f, 1f / 120f, p);
                SelfTest.Assert.InRange(angle, 0f, p, "spin stays inside its period");

                var moved = Gap(angle, prev, p);
                // Gap can see at most half the period, which is 0.52 rad for a sixth of a turn.
                // That is still more than the 0.308 rad one frame moves at 37 rad/s and 120 Hz, so
                // a step across the wrap is measured at its true size.
                SelfTest.Assert.True(moved <= 37f * (1f / 120f) + 1e-4f || p < 1f, $"frame {f} moved {moved:0.000} rad");
                prev = angle;
            }
        }

        // Starts 0.1 short of a full turn, so 0.2 forward must come out at 0.1 and not at a value
        // past the period.
        SelfTest.Assert.Near(0.1f, Spin.Advance(6.18318530f, rate: 1f, dt: 0.2f, period: (float)Mathf.Tau), 1e-4f, "forward over the top");
        // Going 0.2 backward from 0.1 reaches -0.1, which must come back as a full turn less 0.1.
        SelfTest.Assert.Near(0.1f - 0.2f + Mathf.Tau, Spin.Advance(0.1f, rate: -1f, dt: 0.2f, period: (float)Mathf.Tau), 1e-4f, "backward under zero");
    }

    /// <summary>
    /// The ghost pattern repeats every sixth of a turn, so a phase that wraps at that period must
    /// draw the same pattern on both sides of the wrap.
    /// </summary>
    static void DiscGhostIsSeamless()
    {
        // Shifting the phase by a sixth of a turn gives the same cosine, so a phase that wraps at
        // that period draws no seam.
        static float Ghost(float h, float phase) => Mathf.Cos(6f * (h - phase));

        // The two runs that bracket the wrap happen at different absolute times, so they carry
        // different leftover steps; the pattern drawn on the disc is the same.
        var period = (float)(Mathf.Pi / 3);
        var prev = period - 0.001f;
        // Starting 0.001 short of the period, a step of 0.002 crosses the wrap and lands near
        // 0.001.
        var next = Spin.Advance(prev, 1, 0.002f, period);
        // Without a wrap, the seam check below would compare two ordinary frames and prove
        // nothing.
        SelfTest.Assert.True(next < prev, "the phase wrapped");

        for (var h = 0f; h < Mathf.Tau; h += 0.1f)
            SelfTest.Assert.Near(Ghost(h, prev), Ghost(h, next), 0.05f, $"the ghost jumped across the wrap at {h:0.0} rad");

        // A phase that is off by an amount that is not a whole pattern period draws a visibly
        // different pattern; make sure the check above could see such a jump.
        const float Tilted = 0.18849556f, Level = 0f;
        // The 0.05 tolerance above only means something if a real offset shows up well past it,
        // here by more than 0.5.
        float worst = 0;
        for (float h = 0; h < Mathf.Tau; h += 0.1f)
            worst = Mathf.Max(worst, Mathf.Abs(Ghost(h, Tilted) - Ghost(h, Level)));
        SelfTest.Assert.True(worst > 0.5f, $"the old whole-turn wrap really did jump the pattern ({worst:0.00}); this test would have caught it");
    }

    static Node Host() => SelfTest.Host;

    static void Run(Node vehicle, int hz, int frames)
    {
        // Drive the node the way the scene loop does, one frame at a time.
        for (var i = 0; i < frames; i++)
            vehicle._Process(1.0 / hz);
    }

    static void CarWheelsAtAnyRate()
    {
        var car = new Car { Record = new VehicleRecord { Id = 9101, SpecId = "oxe14" } };
        car.Record.Stage = car.Record.Spec.Stages.Count;
        Host().AddChild(car);
        try
        {
            // A car with no wheels would pass the loop below with nothing checked.
            SelfTest.Assert.True(car.WheelCount >= 4, "the truck has its wheels");

            foreach (var hz in Rates)
            {
                // The angle is read again at each rate, so whatever earlier rates left behind is
                // not part of the expectation.
                car.SetWheelOmega(31f);
                var before = new float[car.WheelCount];
                for (var i = 0; i < before.Length; i++) before[i] = car.WheelSpinAt(i);

                // hz frames of 1/hz each make one second, for example 144 frames of 1/144 s at 144
                // Hz.
                Run(car, hz, hz);

                for (var i = 0; i < before.Length; i++)
                {
                    // A second at 31 rad/s turns each wheel back by 31 rad, wrapped into one turn.
                    var expected = (float)Mathf.Wrap(before[i] - 31f, 0, Mathf.Tau);
                    var actual = car.WheelSpinAt(i);
                    SelfTest.Assert.InRange(actual, 0f, (float)Mathf.Tau, "wheel angle in range");
                    SelfTest.Assert.True(Gap(actual, expected, (float)Mathf.Tau) < 0.01f, $"wheel {i} at {hz} Hz turned to {actual:0.000}, not {expected:0.000}");
                }
            }

            // And a physics tick turns them not at all: spin belongs to _process, where it can
            // run at the frame rate instead of the 60 Hz physics rate.
            var a = car.WheelSpinAt(0);
            car._PhysicsProcess(1.0 / 60.0);
            SelfTest.Assert.Near(a, car.WheelSpinAt(0), 1e-4f, "a physics tick does not turn the wheel as well");
        }
        finally { SelfTest.Discard(car); }
    }

    static void HelicopterAtAnyRate()
    {
        var heli = new Helicopter { Record = new VehicleRecord { Id = 9102, SpecId = "hok16" } };
        heli.Record.Stage = heli.Record.Spec.Stages.Count;
        Host().AddChild(heli);
        try
        {
            // Full throttle, so every rotor turns at the rate its profile gives.
            heli.ReceiveTelemetry(1, 1, 0);

            var main = heli.Profile.MainRotorRadPerSec;
            var tail = heli.Profile.TailRotorRadPerSec;
            // The floor of one keeps the blade period finite if a profile lists no blades. With 4
            // blades the period is a quarter turn, 1.571 rad.
            var blades = Mathf.Max(heli.Profile.MainBlades, 1);
            var bladePeriod = (float)(Mathf.Tau / blades);

            foreach (var hz in Rates)
            {
                var omMain = heli.MainRotorAngle;
                var omTail = heli.TailRotorAngle;
                var k0 = heli.DiscPhase;
                // The pattern value at disc angle zero, the point sampled after each frame.
                var prev = Mathf.Cos(blades * -k0);

                // Sampled per frame: the pattern the disc draws must never move further in one
                // frame than its phase rate allows.
                var maxStep = 0f;
                for (var f = 0; f < hz; f++)
                {
                    heli._Process(1.0 / hz);
                    var h = Mathf.Cos(blades * -heli.DiscPhase);
                    maxStep = Mathf.Max(maxStep, Mathf.Abs(h - prev));
                    prev = h;
                }

                // One second later, each rotor has turned by its own rate.
                SelfTest.Assert.True(Gap(heli.MainRotorAngle, (float)Mathf.Wrap(omMain + main, 0, Mathf.Tau), (float)Mathf.Tau) < 0.02f, $"main rotor at {hz} Hz ended {heli.MainRotorAngle:0.000}");
                SelfTest.Assert.True(Gap(heli.TailRotorAngle, (float)Mathf.Wrap(omTail + tail, 0, Mathf.Tau), (float)Mathf.Tau) < 0.02f, $"tail rotor at {hz} Hz ended {heli.TailRotorAngle:0.000}");

                // The disc ghost turns at 0.03 of the main rotor's rate, inside one blade's period.
                SelfTest.Assert.True(Gap(heli.DiscPhase, Mathf.Wrap(k0 + main * 0.03f, 0f, bladePeriod), bladePeriod) < 0.002f,
                    $"disc ghost at {hz} Hz ended {heli.DiscPhase:0.0000}");
                SelfTest.Assert.InRange(heli.DiscPhase, 0f, bladePeriod, "the disc phase stays inside one blade's period");

                // The pattern is cos(blades * -phase), so it moves at most blades times as fast as
                // the phase. The phase moves main * 0.03 / hz in a frame. With 4 blades at 30
                // rad/s and 60 Hz that allows 0.06, plus 0.02 of slack.
                var allowed = blades * main * 0.03f / hz + 0.02f;
                SelfTest.Assert.True(maxStep <= allowed, $"disc ghost jumped {maxStep:0.000} in a frame at {hz} Hz (allowed {allowed:0.000})");
            }

            // And a physics tick spins none of them.
            var spin = heli.MainRotorAngle;
            heli._PhysicsProcess(1.0 / 60.0);
            SelfTest.Assert.Near(spin, heli.MainRotorAngle, 1e-4f, "a physics tick does not turn the rotor as well");
        }
        finally { SelfTest.Discard(heli); }
    }

    static void BoatPropsAtAnyRate()
    {
        // lom8: two propellers.
        var boat = new Boat { Record = new VehicleRecord { Id = 9103, SpecId = "lom8" } };
        boat.Record.Stage = boat.Record.Spec.Stages.Count;
        Host().AddChild(boat);
        try
        {
            // Flags as a replayed boat with its engine running sends them.
            var flags = 0x00FF0001;
            boat.ReceiveTelemetry(1, 1, flags);
            SelfTest.Assert.True(boat.EngineOn, "a replayed boat takes its engine state from the flags");

            // Half of MaxRpm, turned into radians per second. For example, 1200 rpm is 20 turns a
            // second, halved to 10, which is 62.83 rad/s.
            var perProp = (float)(boat.Profile.MaxRpm / 60f / 2f * Mathf.Tau);

            foreach (var hz in Rates)
            {
                var before = boat.PropSpinAt(0);
                var beforeStbd = boat.PropSpinAt(1);

                Run(boat, hz, hz);

                SelfTest.Assert.True(Gap(boat.PropSpinAt(0), (float)Mathf.Wrap(before + perProp, 0, Mathf.Tau), (float)Mathf.Tau) < 0.05f, $"port propeller at {hz} Hz ended {boat.PropSpinAt(0):0.000}");
                SelfTest.Assert.True(Gap(boat.PropSpinAt(1), (float)Mathf.Wrap(beforeStbd + perProp, 0, Mathf.Tau), (float)Mathf.Tau) < 0.05f, $"starboard propeller at {hz} Hz ended {boat.PropSpinAt(1):0.000}");
            }

            // A physics tick turns none of them.
            var port = boat.PropSpinAt(0);
            boat._PhysicsProcess(1.0 / 60.0);
            SelfTest.Assert.Near(port, boat.PropSpinAt(0), 1e-4f, "a physics tick does not turn the propeller as well");
        }
        finally { SelfTest.Discard(boat); }
    }

    static void BoatFendersSwingIndividuallyWithinLimits()
    {
        var boat = new Boat { Record = new VehicleRecord { Id = 9104, SpecId = "lom8" } };
        boat.Record.Stage = boat.Record.Spec.Stages.Count;
        Host().AddChild(boat);
        try
        {
            // The loops below read fenders 0 to 2, so the count must be exactly three.
            SelfTest.Assert.True(boat.HangingFenderCount == 3, $"lom8 has 3 hanging fenders (got {boat.HangingFenderCount})");

            // Move the boat directly and step the fenders with a fixed frame time.
            boat.StepFendersForTest(1f / 60f); // initialise; first move sample
            for (var i = 0; i < 30; i++)
            {
                // 0.25 per frame at 1/60 s is 15 units a second, held for half a second.
                boat.Position += Vector3.Forward * 0.25f;
                boat.StepFendersForTest(1f / 60f);
            }

            // Moving forward swings every fender aft, each by its own amount.
            var (pitch0, _) = boat.HangingFenderAnglesAt(0);
            var (pitch1, _) = boat.HangingFenderAnglesAt(1);
            var (pitch2, _) = boat.HangingFenderAnglesAt(2);

            SelfTest.Assert.True(pitch0 < -0.02f && pitch1 < -0.02f && pitch2 < -0.02f,
                $"forward speed swings fenders aft ({pitch0:0.000}, {pitch1:0.000}, {pitch2:0.000})");
            // Passing needs only one neighbouring pair to differ, so fenders that all swing
            // identically fail it.
            SelfTest.Assert.True(Mathf.Abs(pitch0 - pitch1) > 0.0005f || Mathf.Abs(pitch1 - pitch2) > 0.0005f,
                $"fenders swing individually ({pitch0:0.000}, {pitch1:0.000}, {pitch2:0.000})");

            // Move the boat sideways: the fenders swing, but stay within limits.
            for (var i = 0; i < 20; i++)
            {
                // 0.2 per frame is 12 units a second sideways, held for a third of a second.
                boat.Position += Vector3.Right * 0.2f;
                boat.StepFendersForTest(1f / 60f);
            }
            for (var i = 0; i < 3; i++)
            {
                var (pitch, roll) = boat.HangingFenderAnglesAt(i);
                // Roll toward the hull is held against it.
                SelfTest.Assert.True(pitch >= -0.651f && pitch <= 0.551f, $"fender {i} pitch within limits ({pitch:0.000})");
                SelfTest.Assert.True(roll >= -0.651f && roll <= 0.041f, $"fender {i} roll clamped against hull ({roll:0.000})");
            }
        }
        finally { SelfTest.Discard(boat); }
    }
}
