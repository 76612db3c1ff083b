using System;
using Zalteno.Core.Audio;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Tests {
    /// <summary>
    /// <para>
    /// The flock's three cues: their ids are an append straight after the
    /// parachute cues, never a renumber. Every variant must render finite,
    /// audible, and inside its own length bound. The Lift-alarm gate is
    /// exercised through <see cref="Precipitation.ShouldAlarmOnLift"/>, and
    /// the Goose calls-per-spell roll through
    /// <see cref="Precipitation.GooseCallsFor"/>, so a test can verify that
    /// calls only happen in spring or autumn.
    /// </para>
    /// </summary>
    public static class BirdSoundTests {
        public static void Register(SelfTest.Suite suite) {
            suite.Test("bird flock cues are appended straight after the parachute cues, never renumbered", CuesFollowTheParachute);
            suite.Test("every bird cue variant renders finite, audible and within its designed length", VariantsRenderInRange);
            suite.Test("bird flush wingbeats last longer than an alarm chip sequence", FlushLongerThanAlarm);
            suite.Test("goose calls only sound in spring or autumn", GooseCallsOnlyInSpringAndAutumn);
            suite.Test("lift alarm plays at most every other startled lift", LiftAlarmAtMostEveryOtherLift);
        }

        private static void CuesFollowTheParachute() {
            // These are literal values. Inserting a cue anywhere before these three shifts them
            // and fails here.
            SelfTest.Assert.Equal(102, (int)SfxCue.BirdFlush, "BirdFlush comes straight after ParachuteClose");
            SelfTest.Assert.Equal(103, (int)SfxCue.BirdAlarm, "then BirdAlarm");
            SelfTest.Assert.Equal(104, (int)SfxCue.GooseCall, "then GooseCall");
        }

        private static void VariantsRenderInRange() {
            (SfxCue cue, float minSeconds, float maxSeconds)[] bounds = {
                (SfxCue.BirdFlush, 1.5f, 2.05f),
                (SfxCue.BirdAlarm, 0.15f, 0.75f),
                (SfxCue.GooseCall, 0.15f, 0.25f),
            };

            foreach ((SfxCue cue, float min, float max) in bounds) {
                // Exactly four variants per cue, and the loop renders every one.
                int takes = SfxSynth.VariantsOf(cue);
                SelfTest.Assert.Equal(4, takes, $"{cue} has 4 variants");

                for (int take = 0; take < takes; take++) {
                    float[] samples = SfxSynth.Render(cue, take);
                    // Length is converted at 32000 samples per second. BirdFlush's 1.5–2.05 s is
                    // 48000–65600 samples, BirdAlarm's 0.15–0.75 s is 4800–24000, and GooseCall's
                    // 0.15–0.25 s is 4800–8000.
                    float seconds = (float)samples.Length / 32000f;
                    SelfTest.Assert.InRange(seconds, min, max,
                        $"{cue} take {take} duration ({seconds:0.000} s)");

                    float peak = 0f;
                    for (int i = 0; i < samples.Length; i++) {
                        float s = samples[i];
                        if (float.IsNaN(s) || !float.IsFinite(s)) {
                            // One failure is raised per bad sample, so a take full of NaN reports
                            // many.
                            SelfTest.Assert.Fail($"{cue} take {take} sample {i} is non-finite ({s})");
                        }
                        peak = MathF.Max(peak, MathF.Abs(s));
                    }
                    // A take that is silent or nearly silent (peak at or below 0.05) fails.
                    SelfTest.Assert.True(peak > 0.05f,
                        $"{cue} take {take} peak {peak:0.000} > 0.05");
                }
            }
        }

        private static void FlushLongerThanAlarm() {
            int flushTakes = SfxSynth.VariantsOf(SfxCue.BirdFlush);
            int alarmTakes = SfxSynth.VariantsOf(SfxCue.BirdAlarm);
            // Every flush take must beat every alarm take, 4 × 4 pairs in all. Sample counts are
            // compared directly.
            for (int j = 0; j < flushTakes; j++) {
                int flushLength = SfxSynth.Render(SfxCue.BirdFlush, j).Length;
                for (int i = 0; i < alarmTakes; i++) {
                    int alarmLength = SfxSynth.Render(SfxCue.BirdAlarm, i).Length;
                    SelfTest.Assert.True(flushLength > alarmLength,
                        $"BirdFlush take {j} ({flushLength}) is longer than BirdAlarm take {i} ({alarmLength})");
                }
            }
        }

        private static void GooseCallsOnlyInSpringAndAutumn() {
            // The weights are a deterministic per-season gate, with no RNG,
            // exactly like the rain/snow split.
            Godot.Vector4 spring = new Godot.Vector4(1f, 0f, 0f, 0f);
            Godot.Vector4 summer = new Godot.Vector4(0f, 1f, 0f, 0f);
            Godot.Vector4 autumn = new Godot.Vector4(0f, 0f, 1f, 0f);
            Godot.Vector4 winter = new Godot.Vector4(0f, 0f, 0f, 1f);

            // No calls in summer or winter whatever the roll.
            foreach (float roll in new[] { 0f, 0.2f, 0.5f, 0.8f, 0.99f }) {
                SelfTest.Assert.Equal(0, Precipitation.GooseCallsFor(summer, roll), $"no goose calls in summer (roll {roll})");
                SelfTest.Assert.Equal(0, Precipitation.GooseCallsFor(winter, roll), $"no goose calls in winter (roll {roll})");

                int springCalls = Precipitation.GooseCallsFor(spring, roll);
                SelfTest.Assert.InRange(springCalls, 2, 4, $"2..4 goose calls in spring (roll {roll})");

                int autumnCalls = Precipitation.GooseCallsFor(autumn, roll);
                SelfTest.Assert.InRange(autumnCalls, 2, 4, $"2..4 goose calls in autumn (roll {roll})");
            }

            // Mid-season confirms the gate holds away from a boundary.
            SelfTest.Assert.InRange(Precipitation.GooseCallsFor(SeasonField.Weights(0.5f), 0.5f), 2, 4, "mid-spring calls");
            SelfTest.Assert.Equal(0, Precipitation.GooseCallsFor(SeasonField.Weights(1.5f), 0.5f), "mid-summer silent");
            SelfTest.Assert.InRange(Precipitation.GooseCallsFor(SeasonField.Weights(2.5f), 0.5f), 2, 4, "mid-autumn calls");
            SelfTest.Assert.Equal(0, Precipitation.GooseCallsFor(SeasonField.Weights(3.5f), 0.5f), "mid-winter silent");

            // And the per-spell count itself, pinned at the three thirds of the roll.
            SelfTest.Assert.Equal(2, Precipitation.GooseCallsFor(autumn, 0.0f), "low roll gives 2 calls");
            SelfTest.Assert.Equal(3, Precipitation.GooseCallsFor(autumn, 0.5f), "mid roll gives 3 calls");
            SelfTest.Assert.Equal(4, Precipitation.GooseCallsFor(autumn, 0.99f), "high roll gives 4 calls");
        }

        private static void LiftAlarmAtMostEveryOtherLift() {
            // After an alarm, no roll at all can make a second alarm follow the first.
            foreach (float roll in new[] { 0f, 0.1f, 0.49f, 0.50f, 0.99f }) {
                // With the previous-lift flag set, even a roll of 0 stays quiet.
                SelfTest.Assert.False(Precipitation.ShouldAlarmOnLift(true, roll),
                    $"never alarm on consecutive lifts (roll {roll})");
            }

            // And following a quiet lift it is the launch roll that decides.
            SelfTest.Assert.True(Precipitation.ShouldAlarmOnLift(false, 0.0f), "eligible lift can alarm on low roll");
            SelfTest.Assert.False(Precipitation.ShouldAlarmOnLift(false, 0.9f), "eligible lift stays quiet on high roll");
        }
    }
}
