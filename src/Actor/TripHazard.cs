/*
 * Sorts a collider into a hazard kind and turns speeds plus an optional roll into a stumble
 * outcome for collisions, landings and slope slides, with a recovery check for a downed body and a
 * sound cue per hazard and outcome. The kind from IdentifyObstacle feeds EvaluateCollision and
 * GetSoundForHazard. The collision and landing checks share one pattern: below a threshold nothing
 * happens, and above it one roll in [0,1) decides first whether anything happens and then, against
 * a smaller product, whether it is a full trip rather than a fumble. Passing roll makes results
 * repeatable; otherwise Random.Shared draws it. No state is kept between calls.
 */
using System;
using Godot;
using Zalteno.Core.Audio;
using Zalteno.Core.World.Foliage;

namespace Zalteno.Core.Actor;

/// <summary>
/// Shared rules for stumbles on uneven ground: which obstacles count as
/// hazards, and whether a collision, landing or slope slide ends in a fumble
/// or a full trip.
/// </summary>
public static class TripHazard
{
    /// <summary>
    /// A slide shorter than the minimum duration or slower than the minimum speed is ignored, and
    /// one lasting the tumble duration is a trip.
    /// </summary>
    public const float SlopeSlideMinDuration = 0.35f;
    public const float SlopeSlideTumbleDuration = 0.75f;
    public const float SlopeSlideMinSpeed = 1.2f;

    public enum HazardKind
    {
        None,
        Stone,
        Tree,
        Stump,
        Bush,
        HighFall,
        SteepSlope,
    }

    public enum TripOutcome
    {
        None,
        Fumble,
        Trip,
    }

    /// <summary>
    /// Checks run in order and the first match wins: tree types or layer bit 7, then stump markers,
    /// then bush layer bit 16 or markers, then stone layer bit 9, then stone words in the
    /// collider's name and then its parent's; a collider named "RockStump" is a Stump, not a Stone.
    /// </summary>
    public static HazardKind IdentifyObstacle(CollisionObject3D collider)
    {
        if (collider == null)
            return HazardKind.None;
        // Trunks, falling trees and anything on the tree collision bit.
        if (collider is TreeTrunk or FallingTree || (collider.CollisionLayer & (1u << 7)) != 0)
            return HazardKind.Tree;
        if (collider.HasMeta(BushCuts.StumpKey) || collider.Name == "Deadwood"
            || collider.Name.ToString().Contains("Stump", StringComparison.OrdinalIgnoreCase))
            return HazardKind.Stump;
        if ((collider.CollisionLayer & (1u << 16)) != 0 || collider.Name == "Bush"
            || collider.HasMeta(BushCuts.MetaKey))
            return HazardKind.Bush;
        if ((collider.CollisionLayer & (1u << 9)) != 0)
            return HazardKind.Stone;

        string name = collider.Name.ToString();
        if (name.Contains("stone", StringComparison.OrdinalIgnoreCase)
            || name.Contains("boulder", StringComparison.OrdinalIgnoreCase)
            || name.Contains("rock", StringComparison.OrdinalIgnoreCase))
            return HazardKind.Stone;
        if (collider.GetParent() is { } parent)
        {
            string parentName = parent.Name.ToString();
            if (parentName.Contains("stone", StringComparison.OrdinalIgnoreCase)
                || parentName.Contains("boulder", StringComparison.OrdinalIgnoreCase)
                || parentName.Contains("rock", StringComparison.OrdinalIgnoreCase))
                return HazardKind.Stone;
        }
        return HazardKind.None;
    }

    public static TripOutcome EvaluateCollision(HazardKind hazard, float impactSpeed,
        float forwardSpeed, float? roll = null, float runSpeed = 7f)
    {
        if (hazard == HazardKind.None)
            return TripOutcome.None;

        // Thresholds are tuned at the default run speed; scale them by the
        // actual run speed.
        float speedScale = runSpeed / 7f;
        // With runSpeed 14, speedScale is 2, so contact needs forwardSpeed of at least 7.6 and
        // impactSpeed of at least 4.
        float fumbleSpeed = 3.8f * speedScale;
        float collisionSpeed = 2f * speedScale;
        if (forwardSpeed < fumbleSpeed || impactSpeed < collisionSpeed)
            return TripOutcome.None;

        // A glancing or slow contact is a fumble at most.
        if (forwardSpeed * impactSpeed < 20f * speedScale * speedScale
            || forwardSpeed < 5.4f * speedScale)
        {
            // At scale 1 with forwardSpeed 5, (5 - 3.8) / 2 = 0.6 is clamped to 0.55, so a roll at
            // or below 0.55 fumbles and this branch never trips.
            float chance = Mathf.Clamp((forwardSpeed - fumbleSpeed)
                / (2f * speedScale), 0.25f, 0.55f);
            return (roll ?? Random.Shared.NextSingle()) <= chance
                ? TripOutcome.Fumble : TripOutcome.None;
        }

        // Forward speed counts for 0.65 and impact for 0.35; at scale 1, forward 7 and impact 5.5
        // both reach severity 1.
        float forwardSeverity = Mathf.Clamp((forwardSpeed - 5.4f * speedScale)
            / (1.6f * speedScale), 0, 1);
        float impactSeverity = Mathf.Clamp((impactSpeed - 2.5f * speedScale)
            / (3f * speedScale), 0, 1);
        float severity = forwardSeverity * 0.65f + impactSeverity * 0.35f;
        float tripChance;
        float tripFraction;
        switch (hazard)
        {
            // At severity 1 and forwardSeverity 1, a stone gives tripChance 0.9 and tripFraction
            // 0.5.
            case HazardKind.Stone:
            case HazardKind.Stump:
                tripChance = Mathf.Lerp(0.6f, 0.9f, severity);
                tripFraction = Mathf.Lerp(0.25f, 0.5f, forwardSeverity);
                break;
            case HazardKind.Bush:
                tripChance = Mathf.Lerp(0.5f, 0.8f, severity);
                tripFraction = Mathf.Lerp(0.2f, 0.4f, forwardSeverity);
                break;
            default:
                tripChance = Mathf.Lerp(0.55f, 0.85f, severity);
                tripFraction = Mathf.Lerp(0.25f, 0.45f, forwardSeverity);
                break;
        }

        float value = roll ?? Random.Shared.NextSingle();
        if (value > tripChance)
            return TripOutcome.None;
        // Both decisions use the same roll, so with 0.9 and 0.5 a roll up to 0.45 trips, up to 0.9
        // fumbles, and above that nothing happens.
        float fullTripChance = tripChance * tripFraction;
        return value <= fullTripChance ? TripOutcome.Trip : TripOutcome.Fumble;
    }

    public static TripOutcome EvaluateLanding(float fallSpeed, float? roll = null)
    {
        if (fallSpeed < 8.5f)
            return TripOutcome.None;
        if (fallSpeed >= 17.5f)
            return TripOutcome.Trip;

        // A fall of 10 gives 1.5 / 5 = 0.3, which is clamped up to 0.4.
        if (fallSpeed < 13.5f)
        {
            float chance = Mathf.Clamp((fallSpeed - 8.5f) / 5f, 0.4f, 0.85f);
            return (roll ?? Random.Shared.NextSingle()) <= chance
                ? TripOutcome.Fumble : TripOutcome.None;
        }
        // A fall of 15.5 gives severity 0.5, tripChance 0.915 and tripFraction 0.55, so rolls up
        // to about 0.503 trip.
        float severity = (fallSpeed - 13.5f) / 4f;
        float tripChance = Mathf.Lerp(0.85f, 0.98f, severity);
        float tripFraction = Mathf.Lerp(0.35f, 0.75f, severity);
        float value = roll ?? Random.Shared.NextSingle();
        if (value > tripChance)
            return TripOutcome.None;
        float fullTripChance = tripChance * tripFraction;
        return value <= fullTripChance ? TripOutcome.Trip : TripOutcome.Fumble;
    }

    /// <summary>
    /// The outcome comes from duration and speed alone; a slide at 6 or faster trips even when
    /// short.
    /// </summary>
    public static TripOutcome EvaluateSlopeSlide(float slideDuration, float slideSpeed,
        float slopeNormalY, float? roll = null)
    {
        if (slideDuration < SlopeSlideMinDuration || slideSpeed < SlopeSlideMinSpeed)
            return TripOutcome.None;
        if (slideDuration >= SlopeSlideTumbleDuration || slideSpeed >= 6f)
            return TripOutcome.Trip;
        return TripOutcome.Fumble;
    }

    /// <summary>
    /// Whether a downed body may try to recover: never before
    /// <paramref name="minDuration"/>; at once when nearly still; otherwise
    /// after <paramref name="baseDuration"/> once slow enough, or after
    /// <paramref name="maxFastTumbleDuration"/>.
    /// </summary>
    public static bool ShouldAttemptRecovery(float elapsed, float minDuration,
        float baseDuration, float maxFastTumbleDuration, float ragdollSpeed)
    {
        // With min 0.5, base 1.5, max 4 and speed 5, elapsed 2 returns false, because the body is
        // still fast and the fast-tumble limit has not been reached.
        if (elapsed < minDuration)
            return false;
        if (ragdollSpeed < 0.85f)
            return true;
        return elapsed >= baseDuration
            && (ragdollSpeed < 3.2f || elapsed >= maxFastTumbleDuration);
    }

    public static SfxCue GetSoundForHazard(HazardKind hazard, TripOutcome outcome)
    {
        // Bush always brushes, whatever the outcome; None and any other kind fall through to a
        // dull hit.
        return hazard switch
        {
            HazardKind.Stone => outcome == TripOutcome.Trip
                ? SfxCue.HitDull : SfxCue.StoneCrumble,
            HazardKind.Tree or HazardKind.Stump => outcome == TripOutcome.Trip
                ? SfxCue.HitWood : SfxCue.HitDull,
            HazardKind.Bush => SfxCue.FoliageBrush,
            HazardKind.HighFall => SfxCue.Land,
            HazardKind.SteepSlope => outcome == TripOutcome.Trip
                ? SfxCue.HitDull : SfxCue.StoneCrumble,
            _ => SfxCue.HitDull,
        };
    }
}
