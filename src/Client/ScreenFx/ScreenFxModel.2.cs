using System;
using Godot;

namespace Zalteno.Core.Client.ScreenFx;

/// <summary>
/// The screen effects' ONE OPINION about every number on them: the comfort bands, the
/// ramps and the rates, derived from world state and the body's needs.
///
/// Static and game-free on purpose, so a tuning change is made once. The state machines
/// ride on the CALLER's deltas, so a replay driver feeds this exactly what the live
/// client does.
///
/// Temperature is ONE axis: the effective temperature (feels-like, less the wet chill,
/// plus the fire's and the torch's warmth) is the single truth about being cold or hot.
/// </summary>
public static class ScreenFxModel
{
    // --- The comfort bands (the indicators read in C) ---

    /// <summary>Cold first felt here (onset).</summary>
    public const float ColdOnsetC = 4;

    /// <summary>Full cold.</summary>
    public const float ColdFullC = -18;

    /// <summary>The freezing band's hysteresis: ON below this…</summary>
    public const float FreezingOnC = -4;

    /// <summary>…OFF only after warming past this.</summary>
    public const float FreezingOffC = -1;

    /// <summary>Heat distress onset.</summary>
    public const float HeatOnsetC = 29;

    public const float HeatFullC = 44;

    /// <summary>Wind's vignette ramp, from a breeze to a full storm (m/s).</summary>
    public const float WindOnset = 8;

    public const float WindFull = 22;

    /// <summary>How cold wetness reads: this many °C, at wetness 1.</summary>
    public const float WetChillC = 8;

    /// <summary>Standing at full crackle of a campfire adds this many °C.</summary>
    public const float CampfireWarmthC = 26;

    /// <summary>A lit held torch — a personal halo, weaker than a committed fire but
    /// warmer than the air.</summary>
    public const float TorchWarmthC = 5;

    // --- The breathing cycle ---

    /// <summary>Inhale's share of one breath — deliberately short against the exhale.</summary>
    public const float InhaleShare = 0.4f;

    /// <summary>The heartbeat's lub-dub offset within its cycle.</summary>
    public const float DubPhase = 0.17f;

    /// <summary>
    /// The hysteresis latch: ON below the onset, OFF only after warming past the
    /// band's top.
    /// </summary>
    public static bool Freezing(float effectiveC, bool wasFreezing)
    {
        // Two thresholds make a dead band between -4 and -1 °C: a reading of -2 stays whatever it
        // was last, so the effect does not flicker on and off at a single edge.
        return wasFreezing ? effectiveC < FreezingOffC : effectiveC < FreezingOnC;
    }

    /// <summary>
    /// A clamped 0..1 ramp between two levels, eased (smoothstep) so a band's onset and
    /// full strength are soft — the ramp's slope vanishing at each edge.
    /// </summary>
    public static float Ramp(float from, float to, float value)
    {
        // A zero-width band would divide by zero; it becomes a step that reads 1 once the value
        // reaches the level.
        if (from == to) return value >= to ? 1 : 0;
        // Reversed bands (from above to) work unchanged: the negative denominator flips t, so
        // falling values ramp up, as Cold and Exhaustion rely on.
        float t = Mathf.Clamp((value - from) / (to - from), 0f, 1f);
        // Smoothstep 3t²−2t³: t=0.5 gives 0.5, t=0.25 gives about 0.16, and the slope is zero at
        // both ends.
        return t * t * (3f - 2f * t);
    }

    /// <summary>0 at warm or neutral, 1 at bitter cold (-18 °C), ramping in below 4 °C.</summary>
    public static float Cold(float effectiveC) => Ramp(ColdOnsetC, ColdFullC, effectiveC);

    /// <summary>0 at plain warmth, 1 at swelter (44 °C), ramping in over the long hot
    /// band (29–44 °C).</summary>
    public static float Heat(float effectiveC) => Ramp(HeatOnsetC, HeatFullC, effectiveC);

    /// <summary>How exposed the body is to the wind: 0 when calm, 1 in a full storm (22 m/s).</summary>
    public static float Wind(float windSpeed) => Ramp(WindOnset, WindFull, windSpeed);

    /// <summary>
    /// How warm a body FEELS: the feels-like temperature, chilled by wetness, with standing
    /// at the fire and holding a lit torch adding their own halos on top.
    /// </summary>
    public static float EffectiveTemperature(
        float feelsLikeC, float wetness, float fireWarmth, bool holdingFire)
        => feelsLikeC
         - WetChillC * Mathf.Clamp(wetness, 0f, 1f)
         + CampfireWarmthC * Mathf.Clamp(fireWarmth, 0f, 1f)
         + (holdingFire ? TorchWarmthC : 0f);

    // --- The shroud and the light ---

    /// <summary>How dark a body sits right now, 0 (clear day) … 1 (pitch black): the sun's
    /// height drives the night, the moon's lightens it, an overcast sky adds a grey floor,
    /// and local light takes most of it off.</summary>
    public static float Darkness(float sunHeight, float moonHeight, float skyDarken, float localLight)
    {
        // Reversed band: 0 while the sun is above 0.12, full night once it sinks to -0.1.
        float sunSky = Ramp(0.12f, -0.1f, sunHeight);
        // Overcast only adds where the sun has not already darkened the sky, so night plus cloud
        // cannot stack past the sun's own darkness.
        float overcast = Ramp(0.30f, 0.62f, skyDarken) * 0.3f * (1 - sunSky);
        // Even a high moon lifts at most a quarter of the night.
        float moonlit = Ramp(-0.05f, 0.35f, moonHeight) * 0.25f;
        // Moonlight only subtracts from the sun's darkness, never from the overcast; the 0.9 cap
        // means the sky alone never reaches pitch black.
        float sky = Mathf.Clamp(sunSky - moonlit * sunSky + overcast, 0f, 1f) * 0.9f;
        // Full local light removes 85% of the darkness, never all of it.
        return sky * (1 - 0.85f * Mathf.Clamp(localLight, 0f, 1f));
    }

    /// <summary>How afraid a body is, 0 steady … 1 gripped: a failing mind joined with the
    /// hunter's closeness, deepened by the dark.</summary>
    public static float Fear(float sanityFraction, float hunterCloseness, float darkness)
    {
        // Reversed band: no fear above 55% sanity, full at 8%.
        float mind = Ramp(0.55f, 0.08f, sanityFraction);
        // Composed so a SMALL proximity barely moves the shroud: only the amplitude is
        // damped until the closeness reads as a call.
        float prox = Mathf.Clamp(hunterCloseness, 0f, 1f);
        // prox·(0.55+0.45·prox): 0.2 becomes 0.128, 1 stays 1, so faint closeness is damped more
        // than strong.
        prox *= 0.55f + 0.45f * prox;
        // Combined as independent chances, 1−(1−a)(1−b), so either cause alone can reach 1;
        // darkness adds up to 25% before the clamp.
        return Mathf.Clamp((1 - (1 - mind) * (1 - prox)) * (1 + 0.25f * darkness),
                           0f, 1f);
    }

    /// <summary>How spent the body is, 0 fresh … 1 utterly exhausted, ramped in below a quarter of stamina.</summary>
    public static float Exhaustion(float staminaFraction) => Ramp(0.25f, 0f, staminaFraction);

    /// <summary>How hurt the body is, 0 unhurt … 1 barely standing, ramped in below half of life.</summary>
    public static float LowHealth(float healthFraction) => Ramp(0.5f, 0.1f, healthFraction);

    /// <summary>How much pain the body carries, 0 nothing … 1 searing, ramped in
    /// between 20 and 90.</summary>
    public static float Pain(float pain) => Ramp(20f, 90f, pain);

    // --- The heartbeat and the breath ---

    /// <summary>
    /// Beats per minute: a steady human resting pulse, elevated by how close the body is
    /// to panic — or by a fresh hit. <paramref name="fear"/> is the SAME grip read that
    /// gates the shroud: the body reacting to how near the danger is.
    /// </summary>
    public static float HeartRate(float fear, float lowHealth, float exhaustion, float hit)
        => 64f + 84f * MathF.Max(
            MathF.Max(fear, lowHealth * 0.9f),
            MathF.Max(exhaustion * 0.8f, hit * 0.5f));

    /// <summary>
    /// Breaths per minute: a steady resting base raised by exhaustion, by panic and by cold.
    /// </summary>
    public static float BreathRate(float exhaustion, float fear, float cold)
        => 13f + 26f * exhaustion + 8f * fear + 3f * cold;

    /// <summary>
    /// The lub-dub heartbeat of one beat's course, <paramref name="phase"/> in [0,1]
    /// (undamped so a hard hit's spike can ride over it): a strong first beat and a weak
    /// second a breath after, 1 at a beat's peak, 0 between.
    /// </summary>
    public static float HeartPulse(float phase)
    {
        // Wraps any phase, including negative or past 1, into [0,1) so callers can keep
        // accumulating.
        phase -= MathF.Floor(phase);
        // Gaussian peaks: lub centred at 0.05, dub at 0.22, near DubPhase; at the lub peak the dub
        // adds little, and the Min caps any overlap at 1.
        float lub = MathF.Exp(-MathF.Pow((phase - 0.05f) / 0.045f, 2f));
        float dub = 0.6f * MathF.Exp(-MathF.Pow((phase - 0.22f) / 0.05f, 2f));
        return MathF.Min(1f, lub + dub);
    }

    /// <summary>The breath SHAPE over one cycle (undamped): rises across the faster
    /// inhale, falls back down the slower exhale.</summary>
    public static float Lungs(float phase)
    {
        phase -= MathF.Floor(phase);
        // Rising ramp over the inhale, then a reversed ramp from InhaleShare to 1 so the exhale
        // takes the remaining 60% of the cycle.
        return phase < InhaleShare
            ? Ramp(0f, InhaleShare, phase)
            : Ramp(1f, InhaleShare, phase);
    }

    /// <summary>
    /// The exhale's progress 0..1 across its own span, or negative while still inhaling.
    /// </summary>
    public static float ExhaleProgress(float phase)
    {
        phase -= MathF.Floor(phase);
        // Phase 0.7 gives (0.7−0.4)/0.6 = 0.5; -1 is the inhale sentinel, so callers test for a
        // negative value.
        return phase >= InhaleShare ? (phase - InhaleShare) / (1f - InhaleShare) : -1f;
    }

    // --- The heartbeat's own life channels (the audio's gate and urgency) ---

    /// <summary>How audible the heartbeat is — the same grip as the beat: near
    /// danger, low life, a fresh hit, deep exhaustion.</summary>
    public static float HeartAudibility(float fear, float lowHealth, float exhaustion, float hit)
    {
        // Fear and low health count at full weight; a hit and exhaustion only partly, so they
        // alone reach at most 0.7 and 0.55.
        float alive = MathF.Max(MathF.Max(fear, lowHealth), MathF.Max(hit * 0.7f, exhaustion * 0.55f));
        float ramp = Ramp(0.2f, 1f, alive);
        // Tiny values snap to exactly 0 so the audio can be gated off rather than left at a
        // near-silent level.
        return ramp < 0.02f ? 0 : ramp;
    }

    /// <summary>How audible the breathing is — labored only: exhaustion or fright.</summary>
    public static float BreathAudibility(float exhaustion, float fear)
    {
        // Fear is weighted at 0.45, so fright alone never passes 0.45 before the ramp and
        // breathing stays soft without exhaustion.
        float alive = Ramp(0.15f, 0.9f, MathF.Max(exhaustion, fear * 0.45f));
        return alive < 0.02f ? 0 : alive;
    }

    /// <summary>
    /// One smoothing step toward a target: rises at <paramref name="riseRate"/>, falls at
    /// <paramref name="fallRate"/>, over <paramref name="delta"/> — the heart and breath
    /// rates settle like a body's own rate rather than snapping.
    /// </summary>
    public static float Approach(
        float current, float target, float riseRate, float fallRate, float delta)
    {
        // The step is clamped to the target, so a large delta lands on the target rather than
        // overshooting and oscillating.
        float step = (target > current ? riseRate : fallRate) * delta;
        return target > current
            ? MathF.Min(target, current + step)
            : MathF.Max(target, current - step);
    }
}
