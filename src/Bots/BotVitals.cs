/*
 * Turns a per-tick snapshot of a bot's vitals into a reaction: psych state, shiver, freeze and
 * flee flags, extra aim spread, a speed multiplier and a pace cap. BotPsychTracker keeps state
 * across ticks: the psych state, the adrenaline timer, the snap cooldown and the shiver phase.
 * Evaluate must run every tick with the elapsed time so these timers count down. TriggerTraumaSnap
 * can start an adrenaline snap, which overrides the sanity-driven states until its timer runs out.
 * CurrentShiverYawOffset reads the phase that Evaluate advances, and ClampPace applies the
 * reaction's pace cap.
 */
using System;
using System.Linq;

namespace Zalteno.Core.Bots
{
    /// <summary>
    /// Psyche, adrenaline snaps, and exhaustion layer.
    /// </summary>
    public readonly record struct BotVitalsSnapshot(
        float HealthFraction,
        float StaminaFraction,
        bool CanRun,
        bool CanJog,
        float StaminaPace,
        float Sanity,
        float MaxSanity,
        float Comfort,
        float FeltTempC,
        bool IsFreezing,
        bool IsWarmed,
        float Pain,
        float PainSpeedFactor,
        float Bleeding,
        float Hunger,
        float Thirst,
        float NearestThreatDist,
        bool NearFirelight,
        bool NearTeammate,
        bool IsDaylight);

    public readonly record struct BotVitalsReaction(
        BotPsychState State,
        bool Shivering,
        bool FrozenInPlace,
        bool MustFlee,
        bool SeekWarmth,
        bool SeekCalm,
        float ExtraAimSpreadDeg,
        float SpeedMultiplier,
        BotPace MaxAllowedPace)
    {
        /// <summary>
        /// Neutral reaction with no flags, no extra spread, unchanged speed and sprint allowed.
        /// </summary>
        public static readonly BotVitalsReaction ComposedDefault = new(
            BotPsychState.Composed, false, false, false, false, false, 0f, 1f, BotPace.Sprint);
    }

    /// <summary>
    /// Per-bot trauma reactions. Deterministic from snapshots; adrenaline timers tick in <see cref="Evaluate"/>.
    /// </summary>
    public sealed class BotPsychTracker
    {
        /// <summary>
        /// Evaluate compares these thresholds against sanity as a percentage of MaxSanity.
        /// </summary>
        public const float ShakenSanityThreshold = 36f;
        public const float BreakdownSanityThreshold = 20f;
        /// <summary>Sanity needed, together with a calming surrounding, before a panicked/frozen bot can recover.</summary>
        public const float RecoverSanityThreshold = 30f;
        public const float PanicThreatDistance = 20f;

        public const float AdrenalineDurationSeconds = 8.5f;
        public const float SnapCooldownSeconds = 22f;
        public const float TraumaSanityJolt = 18f;
        public const float TraumaSanityCap = 44f;

        public BotPsychState State { get; private set; } = BotPsychState.Composed;
        public float AdrenalineRemaining { get; private set; }
        public float SnapCooldown { get; private set; }
        public float ShiverPhase { get; private set; }

        /// <summary>0.15 reckless … 0.95 skittish.</summary>
        public float PanicBias { get; set; } = 0.45f;

        /// <summary>
        /// Clears the per-bot timers and state; PanicBias is left as set.
        /// </summary>
        public void Reset()
        {
            State = BotPsychState.Composed;
            AdrenalineRemaining = 0f;
            SnapCooldown = 0f;
            ShiverPhase = 0f;
        }

        /// <summary>
        /// Refuses while the cooldown runs, when intensity is below 0.25, or when the bot is not
        /// already afraid and sanity is at or above 36. Otherwise it enters AdrenalineSnap and
        /// reports how much sanity the caller should add. For example, intensity 1 at sanity 30
        /// gives min(44, 48) = 44, so the boost is 14. The boost is zero when sanity is already
        /// above the cap.
        /// </summary>
        public bool TriggerTraumaSnap(float currentSanity, float intensity, out float sanityBoost)
        {
            sanityBoost = 0f;
            if (SnapCooldown > 0f || intensity < 0.25f)
                return false;

            bool fearPipe = State is BotPsychState.Shaken
                or BotPsychState.Panicked
                or BotPsychState.FrozenShiver;
            if (!fearPipe && currentSanity >= ShakenSanityThreshold)
                return false;

            State = BotPsychState.AdrenalineSnap;
            // Intensity is clamped to 0.65–1.35, so the snap lasts between 5.525 and 11.475
            // seconds.
            AdrenalineRemaining = AdrenalineDurationSeconds * Math.Clamp(intensity, 0.65f, 1.35f);
            SnapCooldown = SnapCooldownSeconds;

            float boosted = Math.Min(TraumaSanityCap, currentSanity + TraumaSanityJolt * Math.Clamp(intensity, 0.5f, 1.25f));
            sanityBoost = Math.Max(0f, boosted - currentSanity);
            return true;
        }

        /// <summary>
        /// The cooldown and adrenaline timers tick before the state logic. When adrenaline runs
        /// out, the state falls to Composed and is re-evaluated in the same tick.
        /// </summary>
        public BotVitalsReaction Evaluate(BotVitalsSnapshot snap, float dt)
        {
            if (SnapCooldown > 0f)
                SnapCooldown = Math.Max(0f, SnapCooldown - dt);

            // && binds tighter than ||, so IsFreezing alone is enough for deep cold.
            bool deepCold = snap.IsFreezing || snap.FeltTempC < 7f && snap.Comfort < 38f && !snap.IsWarmed;
            bool seekWarmth = (snap.IsFreezing || snap.FeltTempC < 9f && snap.Comfort < 34f) && !snap.IsWarmed;

            // A MaxSanity of zero or below counts as full sanity. For example, 15 of 50 gives 30.
            float sanityFraction = snap.MaxSanity > 0f ? snap.Sanity / snap.MaxSanity * 100f : 100f;

            if (AdrenalineRemaining > 0f)
            {
                AdrenalineRemaining = Math.Max(0f, AdrenalineRemaining - dt);
                State = AdrenalineRemaining > 0f ? BotPsychState.AdrenalineSnap : BotPsychState.Composed;
            }

            bool adrenalineActive = State == BotPsychState.AdrenalineSnap;
            bool calm = (snap.NearFirelight || (snap.IsDaylight && snap.NearestThreatDist > 35f))
                && sanityFraction >= RecoverSanityThreshold;

            if (!adrenalineActive)
            {
                if (sanityFraction < BreakdownSanityThreshold)
                {
                    bool threatClose = snap.NearestThreatDist < PanicThreatDistance;
                    // A threat within 20 panics a bot that is already panicked or has PanicBias of
                    // at least 0.35. Any other bot below 20 sanity freezes instead.
                    if (threatClose && (State == BotPsychState.Panicked || PanicBias >= 0.35f))
                        State = BotPsychState.Panicked;
                    else if (State != BotPsychState.Panicked || !threatClose)
                        State = BotPsychState.FrozenShiver;
                }
                else if (State is BotPsychState.FrozenShiver or BotPsychState.Panicked)
                {
                    // Hysteresis: breakdown starts below 20, but recovery needs calm surroundings
                    // (which require at least 30) or sanity of at least 34. A bot still below 36
                    // lands in Shaken.
                    if (calm || sanityFraction >= 34f)
                        State = sanityFraction < ShakenSanityThreshold ? BotPsychState.Shaken : BotPsychState.Composed;
                }
                else if (sanityFraction < ShakenSanityThreshold)
                {
                    State = BotPsychState.Shaken;
                }
                else
                {
                    State = BotPsychState.Composed;
                }
            }

            bool frozenInPlace = State == BotPsychState.FrozenShiver;
            bool mustFlee = State == BotPsychState.Panicked;
            bool shiver = frozenInPlace || deepCold;

            // Only a Shaken bot with neither firelight nor a teammate nearby looks for calm.
            bool seekCalm = !mustFlee
                && !frozenInPlace
                && State == BotPsychState.Shaken
                && !snap.NearFirelight
                && !snap.NearTeammate;

            float spread = 0f;
            // At sanity 30 this gives (36 − 30) × 0.16 = 0.96; at 34 the raw 0.32 rises to the 0.8
            // floor.
            if (State == BotPsychState.Shaken)
                spread += Math.Clamp((ShakenSanityThreshold - sanityFraction) * 0.16f, 0.8f, 3.8f);
            else if (frozenInPlace || mustFlee)
                spread += 5.5f;
            else if (State == BotPsychState.AdrenalineSnap)
                spread += 0.9f;

            if (deepCold)
                spread += snap.IsFreezing ? 2.4f : 1.3f;
            // For example, pain 75 adds 60 × 0.035 = 2.1, and the addition is capped at 3.
            if (snap.Pain > 15f)
                spread += Math.Clamp((snap.Pain - 15f) * 0.035f, 0f, 3f);

            // Being unable to jog caps the pace at Walk. Otherwise, being unable to run, heavy
            // pain or freezing caps it at Jog.
            BotPace maxPace = BotPace.Sprint;
            if (!snap.CanJog)
                maxPace = BotPace.Walk;
            else if (!snap.CanRun || snap.Pain > 68f || snap.IsFreezing)
                maxPace = BotPace.Jog;

            // Adrenaline restores Sprint over pain and freezing, but only if the bot can still
            // run.
            if (State == BotPsychState.AdrenalineSnap && snap.CanRun)
                maxPace = BotPace.Sprint;

            float speedMul = snap.IsFreezing
                ? 0.84f
                : deepCold ? 0.92f : 1f;

            // For example, pace 0.8 × pain factor 0.9 × freezing 0.84 gives 0.6048. During a snap
            // the result is raised to at least 0.98.
            float speedMultiplier = Math.Clamp(snap.StaminaPace * snap.PainSpeedFactor * speedMul, 0.45f, 1.05f);
            if (State == BotPsychState.AdrenalineSnap)
                speedMultiplier = Math.Max(speedMultiplier, 0.98f);

            // The phase advances 28 radians per second while shivering and wraps into [0, 2π).
            if (shiver)
                ShiverPhase = (ShiverPhase + dt * 28f) % (MathF.PI * 2f);

            return new BotVitalsReaction(
                State,
                shiver,
                frozenInPlace,
                mustFlee,
                seekWarmth,
                seekCalm,
                spread,
                speedMultiplier,
                maxPace);
        }

        public float CurrentShiverYawOffset(bool shivering)
        {
            if (!shivering)
                return 0f;
            // A sine of the phase scaled to ±0.075, applied only while shivering.
            return MathF.Sin(ShiverPhase) * 0.075f;
        }

        public static BotPace ClampPace(BotPace desired, BotPace maxAllowed)
        {
            // Idle and Swim pass through unchanged. Other paces are compared by their enum values,
            // and the lower of the two is returned.
            if (desired is BotPace.Idle or BotPace.Swim)
                return desired;
            return desired <= maxAllowed ? desired : maxAllowed;
        }
    }
}
