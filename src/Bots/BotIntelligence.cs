/*
 * Maps a bot's intelligence level to behaviour gates and tuning numbers. The level-based helpers
 * first clamp the level into 0..1, then compare it with the threshold constants.
 * ComputeMobAvoidance turns nearby hostile positions into a capped steering offset, using the
 * radius and weight derived from the level. TryParseBubble maps chat tokens to bubble kinds.
 * EvaluatePeerBubbleReaction decides how a listener answers a heard bubble, reusing the
 * suicide-decline and peer-obey checks. The class holds only constants and keeps no mutable state.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Mind;

namespace Zalteno.Core.Bots;

/// <summary>
/// Online bot-registry persona brains (0..1): avoidance, hand hierarchy, bubble chat along the same 0..1 scale.
/// </summary>
public static class BotIntelligence
{
    /// <summary>
    /// Fallback used by Clamp when the level is NaN or infinite.
    /// </summary>
    public const float DefaultLevel = 0.5f;

    /// <summary>Below this a bot is completely dull (no free will, no orders).</summary>
    public const float DullThreshold = 0.10f;

    /// <summary>At or above this an online persona may use limited personal free will (autonomous actions, not just reactive lines).</summary>
    public const float FreeWillThreshold = 0.20f;

    /// <summary>At or above this a persona may command lesser peer bots.</summary>
    public const float CommanderThreshold = 0.78f;

    /// <summary>Self-preservation: bots below this value never self-preserve (they prioritize following human orders).</summary>
    public const float SelfPreservationStart = 0.6f;

    /// <summary>At or above this a persona can refuse human orders that are obviously fatal (exceptional intelligence recognizes certain death).</summary>
    public const float SuicidalDeclineThreshold = 0.85f;

    /// <summary>
    /// Non-finite input returns DefaultLevel instead of a bound, while finite input is clamped,
    /// e.g. 1.7 becomes 1 and -0.2 becomes 0.
    /// </summary>
    public static float Clamp(float level) => float.IsFinite(level) ? Math.Clamp(level, 0f, 1f) : DefaultLevel;

    public static bool IsCompletelyDull(float intelligence) => Clamp(intelligence) < DullThreshold;

    public static bool CanUseFreeWill(float intelligence) => Clamp(intelligence) >= FreeWillThreshold;

    /// <summary>
    /// This is the exact complement of IsCompletelyDull, so levels from 0.10 up to 0.20 can execute
    /// orders but have no free will.
    /// </summary>
    public static bool CanExecuteOrders(float intelligence) => Clamp(intelligence) >= DullThreshold;

    /// <summary>HP fraction below which an online persona may interrupt an engaged combat task to heal.</summary>
    public static float SelfPreservationHpThreshold(float intelligence)
    {
        float panic = Clamp(intelligence);
        // At or below 0.6 this returns 0, so the bot never interrupts combat to heal. Above that
        // it rises linearly to 0.42, e.g. 0.8 gives (0.2 / 0.4) * 0.42 = 0.21.
        if (panic <= SelfPreservationStart) return 0f;
        return Math.Clamp((panic - SelfPreservationStart) / (1f - SelfPreservationStart) * 0.42f, 0f, 0.42f);
    }

    /// <summary>True when an exceptional persona declines an obviously fatal attack/follow order instead of walking into the fight.</summary>
    public static bool ShouldDeclineSuicidalOrder(float intelligence, float hpFraction, bool bleeding, bool isCombatOrder)
    {
        // Both a level of at least 0.85 and a combat order are required; everything else is
        // obeyed.
        if (Clamp(intelligence) < SuicidalDeclineThreshold || !isCombatOrder) return false;
        // Bleeding raises the HP cutoff from 0.35 to 0.52, e.g. at 0.45 HP a bleeding bot declines
        // and a non-bleeding one does not.
        return hpFraction < 0.35f || (bleeding && hpFraction < 0.52f);
    }

    /// <summary>Obstacle avoidance scale taken from the <see cref="Wits"/> avoidance curve.</summary>
    public static float ObstacleAvoidanceScale(float intelligence) => new Wits(intelligence).AvoidScale;

    /// <summary>Radius within which hostile mobs repel this bot.</summary>
    public static float MobAvoidanceRadius(float intelligence)
    {
        float level = Clamp(intelligence);
        if (level < DullThreshold) return 0f;
        // Radius grows linearly, e.g. 5.3 at level 0.10 and 17 at level 1.
        return 4f + level * 13f;
    }

    public static float MobAvoidanceWeight(float intelligence)
    {
        float level = Clamp(intelligence);
        // Weight climbs from 0 at the dull threshold to 1.35 at level 1, e.g. level 0.55 gives
        // 0.45 / 0.9 * 1.35 = 0.675.
        return level < DullThreshold ? 0f : (level - DullThreshold) / (1f - DullThreshold) * 1.35f;
    }

    /// <summary>Repulsion from nearby hostile mobs, with a sideways slide relative to the move direction.</summary>
    public static Vector2 ComputeMobAvoidance(
        Vector2 botPos,
        Vector2 moveDir,
        IReadOnlyList<Vector2> hostileMobPositions,
        float intelligence,
        bool huntingMobsPriority)
    {
        // When hunting mobs takes priority, avoidance is switched off entirely.
        if (huntingMobsPriority || hostileMobPositions.Count == 0) return Vector2.Zero;

        float weight = MobAvoidanceWeight(intelligence);
        float radius = MobAvoidanceRadius(intelligence);
        // Any non-zero radius is at least 5.3, so in practice this mainly skips negligible
        // weights.
        if (weight <= 0.01f || radius <= 0.5f) return Vector2.Zero;

        float radiusSq = radius * radius;
        Vector2 sum = Vector2.Zero;
        // A zero-length move direction falls back to Vector2.Right so the tangent below is always
        // defined.
        Vector2 travel = moveDir.LengthSquared() > 0.0001f ? moveDir.Normalized() : Vector2.Right;
        // Travel direction rotated 90 degrees, used as the sideways slide axis.
        Vector2 tangent = new(-travel.Y, travel.X);

        for (int i = 0; i < hostileMobPositions.Count; i++)
        {
            Vector2 delta = botPos - hostileMobPositions[i];
            float distSq = (float)delta.LengthSquared();
            // Mobs outside the radius are ignored, and so are mobs sitting exactly on the bot,
            // which keeps delta / dist from dividing by zero.
            if (distSq >= radiusSq || distSq < 0.00001f) continue;

            float dist = MathF.Sqrt(distSq);
            float closeness = (1f - dist / radius) * weight;
            Vector2 away = delta / dist;
            // Picks the tangent direction on the same side as the away vector, so the slide
            // carries the bot past the mob instead of across its path.
            float side = away.Dot(tangent) >= 0f ? 1f : -1f;
            // Each mob adds 0.75 of push-away plus 0.55 of slide, scaled by closeness, which falls
            // from the full weight at contact to 0 at the radius edge.
            sum += (away * 0.75f + tangent * (side * 0.55f)) * closeness;
        }

        // 6.25 is 2.5 squared, so the summed offset is capped at length 2.5 while keeping its
        // direction.
        if (sum.LengthSquared() > 6.25f)
            sum = sum.Normalized() * 2.5f;
        return sum;
    }

    public static bool CanCommandPeerBots(float intelligence) => Clamp(intelligence) >= CommanderThreshold;

    public static bool ShouldObeyPeerBubble(float listenerIntel, float speakerIntel, bool listenerHasOperatorOrder)
    {
        float listener = Clamp(listenerIntel);
        float speaker = Clamp(speakerIntel);
        if (listener < DullThreshold || speaker < CommanderThreshold || listenerHasOperatorOrder) return false;
        // The speaker must be a commander and at least 0.12 above the listener. Listener 0.5 obeys
        // speaker 0.8, but listener 0.7 ignores speaker 0.78 because it would need 0.82.
        return speaker >= listener + 0.12f;
    }

    /// <summary>
    /// Orders, yes/no replies and gathering calls are team-only, while Danger, need bubbles and
    /// Build are not.
    /// </summary>
    public static bool IsTeamOnlyBubble(BotBubbleKind kind) =>
        kind is BotBubbleKind.Attack or BotBubbleKind.Defense or BotBubbleKind.Follow or BotBubbleKind.Yes
            or BotBubbleKind.No or BotBubbleKind.Wood or BotBubbleKind.Stone
            or BotBubbleKind.Forage or BotBubbleKind.Hunt;

    public static bool TryParseBubble(string token, out BotBubbleKind kind)
    {
        // Tokens are trimmed and lower-cased first, so " Raid " matches Attack. Unknown tokens
        // yield None and a false return.
        kind = token.Trim().ToLowerInvariant() switch
        {
            "danger" or "warn" or "warning" => BotBubbleKind.Danger,
            "attack" or "raid" or "fight" => BotBubbleKind.Attack,
            "defend" or "shield" or "defense" or "guard" => BotBubbleKind.Defense,
            "follow" or "come" or "rally" => BotBubbleKind.Follow,
            "accept" or "yes" or "ok" => BotBubbleKind.Yes,
            "refuse" or "decline" or "no" => BotBubbleKind.No,
            "thirsty" or "water" or "drink" => BotBubbleKind.Thirsty,
            "hungry" or "food" or "eat" => BotBubbleKind.Hungry,
            "hurt" or "heal" or "medic" => BotBubbleKind.Hurt,
            "bleed" or "blood" or "bleeding" => BotBubbleKind.Bleeding,
            "warmth" or "cold" or "freezing" => BotBubbleKind.Cold,
            "sanity" or "fear" or "panic" => BotBubbleKind.Fear,
            "work" or "build" or "craft" => BotBubbleKind.Build,
            "wood" or "chop" or "axe" => BotBubbleKind.Wood,
            "mine" or "pick" or "stone" => BotBubbleKind.Stone,
            "basket" or "forage" or "berries" => BotBubbleKind.Forage,
            "hunt" or "bow" => BotBubbleKind.Hunt,
            _ => BotBubbleKind.None,
        };
        return kind != BotBubbleKind.None;
    }

    /// <summary>
    /// The reaction plus the bubble the listener says back and how long it waits before saying it.
    /// </summary>
    public readonly record struct PeerBubbleReaction(PeerBubbleReactionKind Kind, BotBubbleKind ReplyBubble, float ReplyDelaySeconds);

    public enum PeerBubbleReactionKind
    {
        Ignore,
        ObeyOrder,
        DeclineOrder,
        RushToHeal,
        RallyToDanger,
        BuildCampfire,
        ShareRation,
    }

    public static PeerBubbleReaction EvaluatePeerBubbleReaction(
        BotBubbleKind heardBubble,
        float speakerIntel,
        float listenerIntel,
        bool listenerHasOperatorOrder,
        float listenerHpFraction,
        bool listenerBleeding,
        bool listenerHasMeds,
        bool listenerCanBuildCampfire,
        bool listenerHasSpareRation,
        bool listenerIsSoldier)
    {
        float listener = Clamp(listenerIntel);
        if (listener < DullThreshold) return new PeerBubbleReaction(PeerBubbleReactionKind.Ignore, BotBubbleKind.None, 0f);

        switch (heardBubble)
        {
            // Case order matters: the decline check runs before the obey check, so a qualifying
            // listener answers No even to a commander. Follow is passed as non-combat and is
            // therefore never declined.
            case BotBubbleKind.Attack or BotBubbleKind.Defense or BotBubbleKind.Follow when ShouldDeclineSuicidalOrder(listener, listenerHpFraction, listenerBleeding, heardBubble != BotBubbleKind.Follow):
                return new PeerBubbleReaction(PeerBubbleReactionKind.DeclineOrder, BotBubbleKind.No, 0.9f);
            case BotBubbleKind.Attack or BotBubbleKind.Defense or BotBubbleKind.Follow when ShouldObeyPeerBubble(listener, speakerIntel, listenerHasOperatorOrder):
                return new PeerBubbleReaction(PeerBubbleReactionKind.ObeyOrder, BotBubbleKind.Yes, 0.9f);
            // Only a listener with meds, no operator order and a level of at least 0.30 answers a
            // Hurt or Bleeding call.
            case BotBubbleKind.Hurt or BotBubbleKind.Bleeding when !listenerHasOperatorOrder && listenerHasMeds && listener >= 0.30f:
                return new PeerBubbleReaction(PeerBubbleReactionKind.RushToHeal, BotBubbleKind.Yes, 0.85f);
            case BotBubbleKind.Danger when !listenerHasOperatorOrder && listener >= 0.30f && listenerHpFraction >= 0.45f:
                // Soldiers answer Danger with Attack and everyone else with Defense.
                BotBubbleKind rally = listenerIsSoldier ? BotBubbleKind.Attack : BotBubbleKind.Defense;
                return new PeerBubbleReaction(PeerBubbleReactionKind.RallyToDanger, rally, 0.95f);
            case BotBubbleKind.Cold when !listenerHasOperatorOrder && listenerCanBuildCampfire && listener >= 0.40f:
                return new PeerBubbleReaction(PeerBubbleReactionKind.BuildCampfire, BotBubbleKind.Build, 1f);
            // Unlike the other helping reactions, ration sharing is not blocked by an operator
            // order.
            case BotBubbleKind.Thirsty or BotBubbleKind.Hungry when listenerHasSpareRation && listener >= 0.35f:
                return new PeerBubbleReaction(PeerBubbleReactionKind.ShareRation, BotBubbleKind.Yes, 0.95f);
            // Reached by unlisted kinds and by any case whose guard failed, e.g. an Attack bubble
            // from a non-commander.
            default:
                return new PeerBubbleReaction(PeerBubbleReactionKind.Ignore, BotBubbleKind.None, 0f);
        }
    }
}
