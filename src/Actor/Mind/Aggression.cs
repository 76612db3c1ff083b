using System;

namespace Zalteno.Core.Actor.Mind;

/// <summary>
/// How hungry a predator is for the thing it chases. It is one scalar per animal, clamped to
/// [0, 1], and it decides which of several creatures in sight the predator goes for.
/// <para>It moves on the clock. It settles back toward a baseline that is lifted at night, it
/// climbs while prey is in sight (<see cref="Step"/>), and being hurt jumps it hard
/// (<see cref="Hurt"/>).</para>
/// </summary>
public static class Aggression
{
    /// <summary>
    /// How fast, per second, the gauge moves back toward its settled value. <b>Tunable.</b>
    /// </summary>
    public const float SettleRate = 0.015f;

    /// <summary>
    /// How fast, per second, the gauge climbs while prey is in sight. <b>Tunable.</b>
    /// </summary>
    public const float SightRate = 0.035f;

    /// <summary>
    /// What being hurt adds to the gauge straight away. <b>Tunable.</b>
    /// </summary>
    public const float HurtJump = 0.3f;

    /// <summary>
    /// What night adds to the value the gauge settles to. <b>Tunable.</b>
    /// </summary>
    public const float NightLift = 0.12f;

    /// <summary>
    /// Clamps a temper to 0..1 rather than asserting, so a caller's bad arithmetic never becomes a
    /// crash. A non-finite value clamps to the settled 0: a broken reading counts as an absent one.
    /// </summary>
    public static float Clamp(float v)
    {
        // Math.Clamp passes NaN through unchanged, so non-finite input must be caught first.
        if (!float.IsFinite(v))
            return 0f;
        return Math.Clamp(v, 0f, 1f);
    }

    /// <summary>
    /// How attractive a thing is as something to kill, at a given temper. Bigger is more
    /// attractive. It only ranks candidates against each other. Animals score negative infinity
    /// unless <see cref="TakesAnimals"/> admits them.
    /// </summary>
    public static float PreyWeight(PreyKind kind, float aggression, float animalsFrom)
    {
        float t = Clamp(aggression);
        // The bands never overlap. A player scores 0.6 to 0.9, a bot 0.2 to 0.3 and an admitted
        // animal -0.6 to -0.2, so temper only reorders candidates within one kind.
        return kind switch
        {
            PreyKind.Player => 0.6f + HurtJump * t,
            PreyKind.Bot => 0.2f + 0.1f * t,
            _ => TakesAnimals(t, animalsFrom)
                ? -0.6f + 0.4f * t
                : float.NegativeInfinity,
        };
    }

    /// <summary>
    /// Whether an animal at <paramref name="aggression"/> hunts other animals at all. That is true
    /// once the temper reaches <paramref name="animalsFrom"/>. A threshold above 1 means never.
    /// </summary>
    public static bool TakesAnimals(float aggression, float animalsFrom) =>
        animalsFrom <= 1f && Clamp(aggression) >= animalsFrom;

    /// <summary>
    /// One tick of the gauge: <paramref name="current"/> after <paramref name="dt"/> seconds. It
    /// moves toward its settled value (the baseline, lifted at <paramref name="night"/>) and climbs
    /// extra while <paramref name="seesPrey"/>. The result is always clamped, so a bad
    /// <paramref name="dt"/> cannot walk it off the range.
    /// </summary>
    public static float Step(float current, float baseline, float dt, bool seesPrey, bool night)
    {
        // The night lift is clamped too, so a baseline of 0.95 at night settles at 1, not 1.07.
        float settled = Clamp(baseline + (night ? NightLift : 0f));
        // Settling stops at the settled value and never overshoots it. Sight is added afterwards,
        // so in sight the net climb is 0.02/s above settled. Example: current 0.5, settled 0.2, dt
        // 1 with prey in sight gives 0.485 + 0.035 = 0.52.
        return Clamp(
            (current > settled
                ? Math.Max(settled, current - SettleRate * dt)
                : Math.Min(settled, current + SettleRate * dt))
            + (seesPrey ? SightRate * dt : 0f));
    }

    /// <summary>
    /// Jumps the gauge for being hurt, immediately and by the same step at every temper. The
    /// result is clamped, as in <see cref="Step"/>.
    /// </summary>
    public static float Hurt(float current) => Clamp(current + HurtJump);

    /// <summary>
    /// How long, in seconds, an animal at this temper waits between re-evaluating its choice of
    /// prey. That is 7s when settled, down to 3s at full temper. <paramref name="jitter"/> is the
    /// caller's uniform random in 0..1 and scales the result by at most 20% either way, so two
    /// animals at the same temper do not re-evaluate in lockstep.
    /// </summary>
    public static float RethinkSeconds(float aggression, float jitter)
    {
        // The factor lies in 0.8 to 1.2. Example: temper 0.5 and jitter 0 give 5s * 0.8 = 4s.
        float factor = 0.8f + 0.4f * Math.Clamp(jitter, 0f, 1f);
        return (3f + 4f * (1f - Clamp(aggression))) * factor;
    }

    /// <summary>
    /// How much more attractive a new candidate must score than the one already being chased
    /// before the chase switches. That is 0.6 when settled, down to 0.2 at full temper.
    /// </summary>
    public static float SwitchMargin(float aggression) =>
        0.6f - 0.4f * Clamp(aggression);
}
