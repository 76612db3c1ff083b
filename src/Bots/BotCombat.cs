using System;
using Godot;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Combat;

namespace Zalteno.Core.Bots;

/// <summary>Result of simulating one imperfect aimed shot.</summary>
public readonly record struct BotShotOutcome(
    bool Hit,
    HitZone Zone,
    float Damage,
    Vector3 AimDirection,
    Vector3 ImpactPoint);

/// <summary>Pure bot combat math: target selection, motion/recoil spread, hit quality, gunfight motion.</summary>
public static class BotCombat
{
    /// <summary>Horizontal range below which a peaceful bot starts a fight.</summary>
    public const float AggressiveRange = 46f;

    /// <summary>Horizontal range at which a cornered defensive bot turns to face its attacker.</summary>
    public const float DefensiveRange = 22f;

    /// <summary>Seconds a retaliation grudge stays active.</summary>
    public const double RetaliateMemorySeconds = 12d;

    /// <summary>Horizontal radius within which a hunting bot picks new targets.</summary>
    public const float HuntSearchRadius = 240f;

    /// <summary>Horizontal radius within which a bot searches for its target (last known position).</summary>
    public const float TrackSearchRadius = 30f;

    public const float PredatorAggression = 0.45f;

    public const float ChaseGainMetres = 1.5f;

    public const float UncatchableSeconds = 120f;

    /// <summary>Baseline aggression (0..1) for a stance.</summary>
    public static float AggressionBaseline(BotStance stance) => stance switch
    {
        BotStance.Aggressive => 0.6f,
        BotStance.Passive => 0.1f,
        _ => 0.35f,
    };

    /// <summary>Vision-scan multiplier from relaxed intake to obsessed staring (0.75x..1.25x).</summary>
    public static float ScanFactor(float aggression) => 0.75f + 0.5f * Aggression.Clamp(aggression);

    /// <summary>Chase walk-speed multiplier from patient loiter to full committed pursuit (0.7x..1.3x).</summary>
    public static float ChaseFactor(float aggression) => 0.7f + 0.6f * Aggression.Clamp(aggression);

    /// <summary>Seconds of continuous unreachability before giving up: a smart hunter cuts its losses,
    /// a dumb one keeps at it (22 s dumb .. 8 s brilliant).</summary>
    public static float ChaseGiveUpSeconds(float intelligence)
        => 8f + 14f * (1f - BotIntelligence.Clamp(intelligence));

    /// <summary>Whether a peaceful bot should opportunistically join a fight at the given distance.</summary>
    public static bool ShouldEngageOpportunistic(
        BotStance stance, bool isRecentAttacker, bool isHostile, float distance)
    {
        // Passive bots never engage here, not even against a recent attacker.
        if (stance == BotStance.Passive)
        {
            return false;
        }
        // Self-defence has a fixed radius regardless of stance.
        if (isRecentAttacker && distance <= AggressiveRange * 1.4f)
        {
            // Within 64.4 m (46 x 1.4), whether or not the attacker is hostile.
            return true;
        }
        // Deliberate aggression only against hostiles, within the stance's range.
        if (!isHostile)
        {
            return false;
        }
        float gate = stance == BotStance.Aggressive ? AggressiveRange : DefensiveRange;
        return distance <= gate;
    }

    /// <summary>
    /// Expected angular spread (degrees) for a shot: weapon baseline, target motion,
    /// distance estimate error, recoil bloom — each bounded.
    /// </summary>
    public static float SpreadDegrees(
        float baseWeaponSpreadDeg,
        float distance,
        float targetSpeed,
        float recoilBloom)
    {
        // Each term is capped. E.g. SpreadDegrees(0.5, 40, 5, 2) = 1.6 + 2.1 + 1.0 + 2.8 = 7.5
        // degrees.
        var weapon = Math.Max(1.2f, baseWeaponSpreadDeg + 1.1f);
        var motion = Math.Min(3.5f, targetSpeed * 0.42f);
        var estimate = Math.Min(2.2f, distance * 0.025f);
        var recoil = Math.Min(6f, recoilBloom * 1.4f);
        return weapon + motion + estimate + recoil;
    }

    /// <summary>
    /// One imperfect aimed shot: perturb the true direction by Gaussian spread (may miss),
    /// then resolve body zone by how centrally the round lands, damage falling off with range.
    /// </summary>
    public static BotShotOutcome EvaluateShot(
        Vector3 muzzle,
        Vector3 targetCenter,
        float targetRadius,
        float targetSpeed,
        float baseDamage,
        float weaponRange,
        float baseSpreadDeg,
        float recoilBloom,
        Random rng)
    {
        var toTarget = targetCenter - muzzle;
        var trueDistance = (float)toTarget.Length();
        // Muzzle inside the target: count a full-damage body hit rather than divide by a near-zero
        // length.
        if (trueDistance < 0.05f)
        {
            return new BotShotOutcome(true, HitZone.Body, baseDamage, Vector3.Forward, targetCenter);
        }

        var trueDir = toTarget / trueDistance;
        var spreadRad = Mathf.DegToRad(SpreadDegrees(baseSpreadDeg, trueDistance, targetSpeed, recoilBloom));

        // Floored above zero so Log stays finite; sqrt(-2 ln u1) is the Box-Muller radius, scaled
        // to 0.45 of the spread.
        var u1 = Math.Max(1e-6, rng.NextDouble());
        var u2 = rng.NextDouble();
        var gauss = (float)(Math.Sqrt(-2.0 * Math.Log(u1)) * 0.45) * spreadRad;
        // Caps the worst stray at 2.2x spread so one roll cannot fly arbitrarily wide.
        gauss = Math.Min(gauss, spreadRad * 2.2f);
        var phi = (float)(u2 * Math.PI * 2.0);

        // Swap the reference axis when aim is near vertical, or the cross product degenerates
        // toward zero.
        var reference = Math.Abs(trueDir.Y) > 0.92f ? Vector3.Right : Vector3.Up;
        var perp1 = trueDir.Cross(reference).Normalized();
        var perp2 = perp1.Cross(trueDir).Normalized();
        var offset = (perp1 * Mathf.Cos(phi) + perp2 * Mathf.Sin(phi)) * Mathf.Sin(gauss);
        var aimDir = (trueDir * Mathf.Cos(gauss) + offset).Normalized();

        // Sideways miss distance at the target. E.g. 20 m at 1 degree is about 0.35 m.
        var lateral = trueDistance * Mathf.Tan(gauss);
        // Floor keeps very thin targets hittable.
        var effectiveRadius = Math.Max(0.28f, targetRadius);
        if (trueDistance <= weaponRange && lateral <= effectiveRadius)
        {
            var normalized = lateral / effectiveRadius;
            HitZone zone;
            // Head needs a central landing and a 45% roll; a failed roll still lands as Body.
            if (normalized < 0.28f && rng.NextDouble() < 0.45)
            {
                zone = HitZone.Head;
            }
            else if (normalized < 0.72f)
            {
                zone = HitZone.Body;
            }
            else
            {
                zone = HitZone.Limb;
            }

            var falloffStart = weaponRange * 0.5f;
            // Full damage up to half range, then linear to 0.45x at weapon range. E.g. range 100,
            // distance 75 gives 0.725x.
            var falloff = trueDistance <= falloffStart
                ? 1f
                : Mathf.Lerp(1f, 0.45f, Mathf.Clamp((trueDistance - falloffStart) / Math.Max(1f, weaponRange - falloffStart), 0f, 1f));
            var impact = muzzle + aimDir * trueDistance;
            return new BotShotOutcome(true, zone, baseDamage * falloff, aimDir, impact);
        }

        // Miss ray ends 4 m past the target, never beyond weapon range.
        var limit = Math.Min(weaponRange, trueDistance + 4f);
        var missPoint = muzzle + aimDir * limit;
        return new BotShotOutcome(false, HitZone.Body, 0f, aimDir, missPoint);
    }

    /// <summary>
    /// Distance hold: close in when out of range or sight, back off when too close,
    /// otherwise strafe.
    /// </summary>
    public static (Vector2 Direction, BotPace Pace) ComputeCombatMove(
        Vector2 selfPos,
        Vector2 targetPos,
        BotWeaponChoice weapon,
        bool hasLineOfSight,
        int strafeSign)
    {
        var toTarget = targetPos - selfPos;
        var distance = (float)toTarget.Length();
        // Coincident positions leave no direction to move in.
        if (distance < 0.05f)
        {
            return (Vector2.Zero, BotPace.Idle);
        }

        var forward = toTarget / distance;
        // Sprint beyond 20 m, jog beyond 5 m, otherwise walk.
        if (!hasLineOfSight || distance > weapon.IdealMaxRange)
        {
            // Pushing back into contact: run straight in, don't stall at max range.
            var pace = distance > 20f ? BotPace.Sprint : distance > 5f ? BotPace.Jog : BotPace.Walk;
            return (forward, pace);
        }

        if (!weapon.IsFirearm)
        {
            if (distance > weapon.IdealMaxRange)
            {
                return (forward, distance > 8f ? BotPace.Sprint : BotPace.Jog);
            }

            // In reach: hold.
            return (Vector2.Zero, BotPace.Idle);
        }

        if (distance < weapon.IdealMinRange)
        {
            // Too close: back off while strafing.
            var side = new Vector2(-forward.Y * strafeSign, forward.X * strafeSign);
            // Mostly backing away with some sideways drift, renormalised to unit length.
            var retreat = (-forward * 0.75f + side * 0.55f).Normalized();
            return (retreat, BotPace.Walk);
        }

        // Perpendicular to the target line. The sign of strafeSign picks the side, and its size
        // scales the vector, which is not normalised.
        return (new Vector2(-forward.Y * strafeSign, forward.X * strafeSign), BotPace.Walk);
    }
}
