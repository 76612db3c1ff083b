/*
 * Drives boss actors one tick at a time through a move state machine whose whole state lives on
 * the AnimalRecord (BossMove, BossActionTimer, BossCooldown, BossTargetPos and related fields), so
 * it carries over between ticks. Tick first handles pending echoes and health-based phase shifts,
 * then either advances the active move or, when idle, builds a weighted table of moves that fit
 * the current range and lines of sight and picks one with a hash of actor id and tick. Every
 * windup either executes and passes through EnterRecover, which sets a recover timer and the next
 * cooldown, or cancels straight back to None with a cooldown. All damage, effects and terrain
 * queries go through IAnimalHabitat. A true return tells the caller this brain drove the actor
 * this tick.
 */
using System;
using Godot;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Life;

/// <summary>
/// <b>Hot-path brain for boss Wardens.</b> Replaces the regular cautious Stalk→Strike loop with a
/// deliberate, telegraphed, lumbering boss cadence:
///
///   ┌──────────┐   over time   ┌──────────┐    HP-threshold     ┌───────────────┐
///   │  roam /  │  ── Stalk ───▶│ pick     │ ──── crossed ─────▶│ phase shift:   │
///   │  passive │               │ move     │                    │ roar +         │
///   └──────────┘               │ (weighted│                    │ faster cycle   │
///        ▲                     │  table)  │                    └───────────────┘
///        │                     └────┬─────┘
///        │ Move finished             │
///        │                           ▼
///        │              ┌──────────────────────────┐
///        └────── ◀──── │ windup → execute → recover│
///                       └──────────────────────────┘
///
/// Archetype traits:
///   Ironclad    smash combo (phase 3)
///   Shatterback stomp + echo (phase 2)
///   Bilemaw     bile stomp (phase 2), acid trail while charging (phase 3)
///
/// Non-boss actors only reach <see cref="TickSpitterGuard"/>, which returns at once unless the actor is a
/// Bilemaw spitter, so ordinary actors do no boss-only allocation or math.
/// </summary>
public static class BossBrain
{
    // --- tunables ------------------------------------------------------------------------------
    public const float ChargeMinRange = 5f;
    /// <summary>
    /// Together with ChargeMinRange this bounds the flat XZ distance at which TryStartMove offers a
    /// charge; the charge windup later rechecks the line to the target but not this distance.
    /// </summary>
    public const float ChargeMaxRange = 26f;
    /// <summary>Maximum duration of a charge run (s).</summary>
    public const float MaxChargeSeconds = 2.15f;
    /// <summary>Grace seconds a windup may lose its line to the target before the move is cancelled.</summary>
    public const float ChargeLosAbortGrace = 0.25f;

    /// <summary>Per-tick boss update: phase shifts, the active move, or picking the next move. Returns true when the brain drove the actor.</summary>
    public static bool Tick(AnimalRecord record, IAnimalHabitat habitat, float delta, ulong tick)
    {
        // A dead actor returns before any field is touched, so its cooldown and echo timers stop
        // counting.
        if (record.IsDead) return false;
        if (!record.IsBoss)
            return TickSpitterGuard(record, habitat, delta, tick);

        // An unset archetype is treated as Ironclad, so the BossSpecs lookups below always get a
        // concrete archetype.
        if (record.BossArchetype == WardenArchetype.None)
            record.BossArchetype = WardenArchetype.Ironclad;
        // Phase is kept at 1 or higher because the phase-shift test below only ever raises it.
        if (record.BossPhase < 1) record.BossPhase = 1;
        // The cooldown drains on every boss tick, including during active moves. A cooldown set by
        // EnterRecover therefore runs alongside the recover timer and does not start after it.
        record.BossCooldown = Mathf.Max(0f, record.BossCooldown - delta);

        // Shatterback aftershock shortly after the stomp.
        if (record.BossEchoPending)
        {
            // The echo timer counts down whatever move is active and does not return early, so the
            // rest of the tick still runs. Radius is the current stomp radius plus 2.4, and damage
            // is 1.15 × Damage × the current damage scale, using the phase as it stands when the
            // echo fires.
            record.BossEchoTimer -= delta;
            if (record.BossEchoTimer <= 0f)
            {
                record.BossEchoPending = false;
                float echoR = BossSpecs.StompRadiusFor(record.BossArchetype, record.BossTier, record.BossPhase) + 2.4f;
                float echoD = record.Damage * 1.15f * BossSpecs.DamageScaleFor(record.BossTier, record.BossPhase);
                habitat.BossStomp(record, echoR, echoD, 9.5f, false);
            }
        }

        // --- phase transitions -----------------------------------------------------------------
        int phaseCount = BossSpecs.PhaseCountFor(record.BossTier);
        // A near-zero MaxHealth reads as 0 health fraction instead of dividing by it.
        float hp01 = record.MaxHealth > 0.01f ? record.Health / record.MaxHealth : 0f;
        int wantPhase = BossSpecs.PhaseForHealth(hp01, phaseCount);
        // Phases only ever go up and can skip straight to wantPhase. While a charge is running the
        // shift is deferred, and it fires on the first tick after the charge ends. Any other
        // active move, a windup included, is replaced by the roar without executing.
        if (wantPhase > record.BossPhase && record.BossMove != BossAction.Charging)
        {
            record.BossPhase = wantPhase;
            record.BossMove = BossAction.PhaseRoar;
            // The roar holds for 1.2 s. In StepActiveMove it only turns the boss, then returns to
            // None with a short cooldown.
            record.BossActionTimer = 1.2f;
            record.BossImpactDone = false;
            record.BossHitWall = false;
            record.Desired = Vector3.Zero;
            habitat.BossPhaseShift(record, wantPhase);
            return true; // consumed by the scripted move
        }

        // --- active move -----------------------------------------------------------------------
        if (record.BossMove != BossAction.None)
        {
            // True is returned even on the tick a move finishes, so the regular brain only regains
            // the actor on a later tick that picks nothing.
            StepActiveMove(record, habitat, delta, tick);
            return true;
        }

        // --- pick next move --------------------------------------------------------------------
        bool canPick = record.BossCooldown <= 0f && !record.IsStaggered &&
                       (record.State == AnimalState.Stalk || record.State == AnimalState.Attack);
        // Picking needs zero cooldown, no stagger and a Stalk or Attack state. Otherwise the
        // regular brain keeps the actor.
        if (canPick && !record.Target.IsNone && habitat.Locate(record.Target, out Presence prey))
        {
            // A false here means no move fit the range and line tests, and control falls through
            // to the regular brain.
            if (TryStartMove(record, habitat, prey, tick)) return true;
        }

        // False hands this tick to the regular brain, for example while the cooldown runs or the
        // actor is staggered.
        return false;
    }

    /// <summary>True when lines from chest and low body height reach the target and the floor between is clear.</summary>
    public static bool HasClearChargeLine(AnimalRecord record, Vector3 targetPos, IAnimalHabitat habitat)
    {
        // Ray origins scale with body height × size. For example, BodyHeight 2 and Size 1.5 give h
        // = 3, so the chest ray starts 1.95 up and the low ray 1.2 up, both aimed 1 unit above the
        // target's position.
        float h = record.Species.BodyHeight * record.Size;
        Vector3 chest = record.Position + Vector3.Up * (h * 0.65f);
        Vector3 low = record.Position + Vector3.Up * (h * 0.40f);
        Vector3 aim = targetPos + Vector3.Up * 1f;
        // Both rays must reach before the comparatively broader floor check is made.
        if (!habitat.CanReach(chest, aim) || !habitat.CanReach(low, aim)) return false;
        return habitat.IsFloorClear(record.Position, targetPos);
    }

    /// <summary>Single standing-height line for ranged volleys — only checks the boss can see the target.</summary>
    public static bool HasClearRangedLine(AnimalRecord record, Vector3 targetPos, IAnimalHabitat habitat)
    {
        // One ray from 0.72 of scaled body height, so a low wall that blocks the charge rays can
        // still leave this line open.
        float h = record.Species.BodyHeight * record.Size;
        Vector3 standing = record.Position + Vector3.Up * (h * 0.72f);
        Vector3 aim = targetPos + Vector3.Up * 1f;
        return habitat.CanReach(standing, aim);
    }

    // ====================================================================================== pick
    private static bool TryStartMove(AnimalRecord record, IAnimalHabitat habitat, in Presence prey, ulong tick)
    {
        WardenArchetype arch = record.BossArchetype;
        int phase = record.BossPhase;
        int tier = record.BossTier;
        float cdScale = BossSpecs.CooldownScaleFor(tier, phase);
        // Distance is measured on the XZ plane only, and height is handled separately by the check
        // below.
        float dist = Senses.Flat(record.Position, prey.Position);
        if (Mathf.Abs(prey.Position.Y - record.Position.Y) > 4f) return false; // up high? wait for terrain

        // Six slots leave room for the at most five AddMove calls below, and AddMove also refuses
        // to write past the span.
        Span<(BossAction Action, int Weight)> costs = stackalloc (BossAction, int)[6];
        int n = 0;
        // Both line tests require SeesTarget first, so an unseen target never qualifies for any
        // move.
        bool clearCharge = record.SeesTarget && HasClearChargeLine(record, prey.Position, habitat);
        bool clearRanged = record.SeesTarget && HasClearRangedLine(record, prey.Position, habitat);

        // Smash is offered within 4.6 flat units, at weight 5 for Ironclad and 4 otherwise.
        if (dist <= 4.6f && clearRanged)
            AddMove(costs, ref n, record.BossLastMove, BossAction.SmashWindup, arch == WardenArchetype.Ironclad ? 5 : 4);

        float stompR = BossSpecs.StompRadiusFor(arch, tier, phase);
        // Stomp is offered inside 95% of the stomp radius. Weight is 6 for Shatterback, otherwise
        // 4 from phase 2 and 3 before it.
        if (dist <= stompR * 0.95f && clearRanged)
        {
            int w = arch == WardenArchetype.Shatterback ? 6 : (phase >= 2 ? 4 : 3);
            AddMove(costs, ref n, record.BossLastMove, BossAction.StompWindup, w);
        }

        // Charge needs both body-height lines AND a clear floor to the target.
        if (BossSpecs.UsesCharge(arch, phase) && dist >= ChargeMinRange && dist <= ChargeMaxRange && clearCharge)
        {
            // Charge weight is 5 for Ashen, 6 for Ironclad and 4 for any other archetype that
            // BossSpecs allows to charge.
            int w = arch switch { WardenArchetype.Ashen => 5, WardenArchetype.Ironclad => 6, _ => 4 };
            AddMove(costs, ref n, record.BossLastMove, BossAction.ChargeWindup, w);
        }

        // Acid needs a clear standing-height line and is not used point-blank.
        if (BossSpecs.UsesAcid(arch, phase) && dist >= 2.8f && dist <= 24f && clearRanged)
        {
            // Acid has a 2.8 to 24 unit band, so it overlaps both melee and charge ranges, with
            // Bilemaw weighting it highest.
            int w = arch == WardenArchetype.Bilemaw ? 6 : 4;
            AddMove(costs, ref n, record.BossLastMove, BossAction.AcidWindup, w);
        }

        // Leap smash covers the 4.5 to 13.5 band at a fixed weight of 5.
        if (BossSpecs.UsesLeapSmash(arch, phase) && dist >= 4.5f && dist <= 13.5f && clearRanged)
        {
            AddMove(costs, ref n, record.BossLastMove, BossAction.LeapSmash, 5);
        }

        // With no eligible move the cooldown is left as is, so the test repeats on the next tick.
        if (n == 0) return false;
        int total = 0;
        for (int i = 0; i < n; i++) total += costs[i].Weight;
        // The roll is a deterministic hash of actor id and tick reduced modulo the weight total.
        // For example, Smash 4 and Stomp 3 give total 7, and a roll of 5 skips Smash (5 ≥ 4),
        // leaves 1, and picks Stomp (1 < 3).
        int roll = (int)(WorldSeed.Mix((uint)record.Id.Packed, (uint)tick ^ 0x71E3u) % (uint)total);
        // Because the roll is always below total, the loop always breaks on some entry, and
        // costs[0] is only the initial value.
        var pick = costs[0].Action;
        for (int i = 0; i < n; i++)
        {
            if (roll < costs[i].Weight) { pick = costs[i].Action; break; }
            roll -= costs[i].Weight;
        }

        // The prey position at pick time becomes BossTargetPos, which moves fall back to whenever
        // the target cannot be located.
        StartMove(record, habitat, pick, prey.Position, cdScale);
        return true;
    }

    /// <summary>
    /// StartMove resets every per-move flag and timer, records the move as BossLastMove so AddMove
    /// can down-weight a repeat, and sets the move's first timer.
    /// </summary>
    internal static void StartMove(AnimalRecord record, IAnimalHabitat habitat, BossAction move, Vector3 targetPos, float cdScale)
    {
        record.BossMove = move;
        record.BossLastMove = move;
        record.BossImpactDone = false;
        record.BossHitWall = false;
        record.BossLosLostTimer = 0f;
        record.BossTargetPos = targetPos;
        record.BossComboLeft = 0;
        record.Desired = Vector3.Zero;

        Vector3 toward = targetPos - record.Position;
        toward.Y = 0f;
        // The charge direction is the flat direction to the target. When the target is almost
        // directly above or below (squared length ≤ 0.001), it falls back to the facing vector
        // (-sin yaw, 0, -cos yaw), the same convention that Atan2(-x, -z) inverts elsewhere.
        record.BossChargeDir = toward.LengthSquared() > 1e-3f ? toward.Normalized() : new Vector3(-Mathf.Sin(record.Yaw), 0f, -Mathf.Cos(record.Yaw));

        switch (move)
        {
            case BossAction.StompWindup:
                // Windups shorten with the phase cooldown scale but never by more than 28%. For
                // example, cdScale 0.6 clamps to 0.72, giving 0.9 × 0.72 = 0.648 s.
                record.BossActionTimer = 0.9f * Mathf.Clamp(cdScale, 0.72f, 1f);
                break;
            case BossAction.SmashWindup:
                record.BossActionTimer = 0.78f * Mathf.Clamp(cdScale, 0.72f, 1f);
                // Only a phase 3 Ironclad gets one extra smash, so a smash sequence has at most
                // two hits.
                if (record.BossArchetype == WardenArchetype.Ironclad && record.BossPhase >= 3) record.BossComboLeft = 1;
                break;
            case BossAction.ChargeWindup:
                record.BossActionTimer = 1.05f * Mathf.Clamp(cdScale, 0.74f, 1f);
                break;
            case BossAction.AcidWindup:
                record.BossActionTimer = 0.75f * Mathf.Clamp(cdScale, 0.74f, 1f);
                break;
            // The leap has no standing windup: lift and horizontal boost are applied at once. The
            // flat distance is clamped to 4 to 13 and the boost is 1.15 × that, clamped to 5.5 to
            // 13. For example, 10 units gives a boost of 11.5, and 13 gives 14.95, clamped to 13.
            case BossAction.LeapSmash:
                record.BossActionTimer = 0.95f;
                float leapDist = Mathf.Clamp((float)toward.Length(), 4f, 13f);
                record.JumpLift = 7.4f;
                record.JumpBoost = record.BossChargeDir * Mathf.Clamp(leapDist * 1.15f, 5.5f, 13f);
                habitat.BossFx(record, BossFxKind.LeapTakeoff, record.Position, record.BossChargeDir, 2.5f);
                break;
            default:
                // PhaseRoar, Recover and any other move value get a plain 0.6 s timer here.
                record.BossActionTimer = 0.6f;
                break;
        }
    }

    // ====================================================================================== steps
    private static void StepActiveMove(AnimalRecord record, IAnimalHabitat habitat, float delta, ulong tick)
    {
        // The timer is decremented before the switch, so every branch sees the time left after
        // this tick.
        record.BossActionTimer -= delta;
        float cdScale = BossSpecs.CooldownScaleFor(record.BossTier, record.BossPhase);
        float dmgScale = BossSpecs.DamageScaleFor(record.BossTier, record.BossPhase);

        Presence prey = default;
        bool hasTarget = !record.Target.IsNone && habitat.Locate(record.Target, out prey);
        // When the target cannot be located, moves keep aiming at the last stored position.
        Vector3 targetPos = hasTarget ? prey.Position : record.BossTargetPos;

        switch (record.BossMove)
        {
            case BossAction.PhaseRoar:
                record.Desired = Vector3.Zero;
                FaceSmooth(record, targetPos, delta, 2f);
                // Roar ends without Recover, leaving only a 0.7 × cdScale cooldown before the next
                // pick.
                if (record.BossActionTimer <= 0f) { record.BossMove = BossAction.None; record.BossCooldown = 0.7f * cdScale; }
                break;

            case BossAction.StompWindup:
                record.Desired = Vector3.Zero;
                FaceSmooth(record, targetPos, delta, 1.4f);
                // The stomp fires when its timer ends even if the target is gone, centred on the
                // boss.
                if (record.BossActionTimer <= 0f)
                {
                    float stompR = BossSpecs.StompRadiusFor(record.BossArchetype, record.BossTier, record.BossPhase);
                    float stompD = record.Damage * 1.65f * dmgScale;
                    bool bileStomp = record.BossArchetype == WardenArchetype.Bilemaw && record.BossPhase >= 2;
                    habitat.BossStomp(record, stompR, stompD, 11.5f, bileStomp);
                    // The echo is resolved at the top of Tick 0.45 s later, independent of which
                    // move is then active.
                    if (record.BossArchetype == WardenArchetype.Shatterback && record.BossPhase >= 2)
                    {
                        record.BossEchoPending = true;
                        record.BossEchoTimer = 0.45f;
                    }
                    EnterRecover(record, 0.68f * cdScale, 2.4f * cdScale);
                }
                break;

            case BossAction.SmashWindup:
                record.Desired = Vector3.Zero;
                // Turning stops for the final 0.22 s of the windup, so the hit lands along the yaw
                // held at that point.
                if (record.BossActionTimer > 0.22f && hasTarget) FaceSmooth(record, targetPos, delta, 1.8f);
                if (record.BossActionTimer <= 0f)
                {
                    // The hit sphere sits 2.2 × size in front along the current yaw, with radius
                    // 3.1.
                    var forward = new Vector3(-Mathf.Sin(record.Yaw), 0f, -Mathf.Cos(record.Yaw));
                    Vector3 hitCenter = record.Position + forward * (2.2f * record.Size);
                    float hitD = record.Damage * 2.15f * dmgScale;
                    habitat.BossSmash(record, hitCenter, 3.1f, hitD, 10.5f);
                    // A combo re-arms the same windup instead of recovering. The timer resets to
                    // 0.52 s and the boss snaps toward the target using a fixed 0.4 s of turn at
                    // 4× rate, so up to 1.6 × TurnRate radians in one call. The target must still
                    // be within 5.5 flat units.
                    if (record.BossComboLeft > 0 && hasTarget && Senses.Flat(record.Position, targetPos) <= 5.5f)
                    {
                        record.BossComboLeft--;
                        record.BossActionTimer = 0.52f;
                        FaceSmooth(record, targetPos, 0.4f, 4f);
                        break;
                    }
                    EnterRecover(record, 0.6f * cdScale, 2.1f * cdScale);
                }
                break;

            case BossAction.LeapSmash:
                Vector3 leapDir = record.BossChargeDir;
                // Leap speed is 72% of the charge speed clamped to 7 to 11.5, along the locked
                // direction, with yaw forced to match.
                record.Desired = leapDir * Mathf.Clamp(BossSpecs.ChargeSpeedFor(record.BossTier, record.BossPhase) * 0.72f, 7f, 11.5f);
                record.Yaw = (float)Mathf.Atan2(-leapDir.X, -leapDir.Z);
                // Impact triggers on timeout or, once at least 0.33 s have passed (0.95 − 0.62),
                // as soon as the body reports floor contact. With no Body only the timeout
                // applies.
                if (record.BossActionTimer <= 0f || (record.BossActionTimer < 0.62f && record.Body != null && record.Body.IsOnFloor()))
                {
                    // Impact lands 1.4 units ahead along the leap direction with a 4.4 radius.
                    Vector3 impact = record.Position + leapDir * 1.4f;
                    float impactD = record.Damage * 2.1f * dmgScale;
                    habitat.BossSmash(record, impact, 4.4f, impactD, 12f);
                    EnterRecover(record, 0.78f * cdScale, 2.6f * cdScale);
                }
                break;

            case BossAction.ChargeWindup:
                record.Desired = Vector3.Zero;
                // Hold the target line only while the charge line to the tracked target is open; a short
                // grace covers a brief break. A longer break cancels with no commit.
                if (hasTarget && HasClearChargeLine(record, targetPos, habitat))
                {
                    record.BossLosLostTimer = 0f;
                    record.BossTargetPos = targetPos;
                    // Aim and facing keep tracking until the last 0.14 s, after which the
                    // direction stays as it was.
                    if (record.BossActionTimer > 0.14f)
                    {
                        Vector3 aimDir = targetPos - record.Position;
                        aimDir.Y = 0f;
                        // A target almost straight above or below leaves the previous charge
                        // direction in place.
                        if (aimDir.LengthSquared() > 1e-2f) record.BossChargeDir = aimDir.Normalized();
                        FaceSmooth(record, targetPos, delta, 3f);
                    }
                }
                else
                {
                    record.BossLosLostTimer += delta;
                    // Losing the line for 0.25 s cancels the windup straight to None with a 0.9 ×
                    // cdScale cooldown and no Recover.
                    if (record.BossLosLostTimer >= ChargeLosAbortGrace)
                    {
                        record.BossMove = BossAction.None;
                        record.BossCooldown = 0.9f * cdScale;
                        break;
                    }
                }
                if (record.BossActionTimer <= 0f)
                {
                    // The line is checked again at commit, so a gap inside the grace window at the
                    // final tick still cancels.
                    if (!hasTarget || !HasClearChargeLine(record, targetPos, habitat))
                    {
                        record.BossMove = BossAction.None;
                        record.BossCooldown = 0.9f * cdScale;
                        break;
                    }
                    Vector3 lockDir = record.BossChargeDir;
                    // A degenerate stored direction falls back to the facing vector before it is
                    // normalised and locked.
                    if (lockDir.LengthSquared() < 1e-2f) lockDir = new Vector3(-Mathf.Sin(record.Yaw), 0f, -Mathf.Cos(record.Yaw));
                    record.BossChargeDir = lockDir.Normalized();
                    record.Yaw = (float)Mathf.Atan2(-record.BossChargeDir.X, -record.BossChargeDir.Z);
                    record.BossMove = BossAction.Charging;
                    // From here the charge runs until the hit check, the wall probe, or the
                    // MaxChargeSeconds timer ends it.
                    record.BossActionTimer = MaxChargeSeconds;
                    record.BossHitWall = false;
                    // The first Bilemaw acid pool drops 0.25 s into the charge.
                    record.BossBurstTimer = 0.25f;
                    habitat.BossFx(record, BossFxKind.ChargeLaunch, record.Position, record.BossChargeDir, 2.5f);
                }
                break;

            case BossAction.Charging:
            {
                // Direction is fixed for the whole charge, and only speed and acid laying vary per
                // tick.
                Vector3 dir = record.BossChargeDir;
                float spd = BossSpecs.ChargeSpeedFor(record.BossTier, record.BossPhase);
                record.Yaw = (float)Mathf.Atan2(-dir.X, -dir.Z);
                record.Desired = dir * spd;

                // Bilemaw P3 lays an acid stream behind the charge.
                if (record.BossArchetype == WardenArchetype.Bilemaw && record.BossPhase >= 3)
                {
                    // The burst timer is reset to 0.34 s rather than carried over. A full 2.15 s
                    // charge drops roughly six pools (0.25, 0.59, … 1.95 s), each 1.6 radius and
                    // lasting 70% of the tier's pool duration.
                    record.BossBurstTimer -= delta;
                    if (record.BossBurstTimer <= 0f)
                    {
                        record.BossBurstTimer = 0.34f;
                        habitat.BossSpawnAcidPool(record.Position, 1.6f, BossSpecs.AcidPoolDurationFor(record.BossTier) * 0.7f, record.BossTier);
                    }
                }

                float chargeD = record.Damage * 2.35f * dmgScale;
                // A target hit is tested before the wall probe and ends the charge into Recover
                // without a wall stun.
                if (habitat.BossCheckChargeHit(record, dir, chargeD, 14.5f))
                {
                    EnterRecover(record, 0.72f * cdScale, 2.7f * cdScale);
                    break;
                }

                float frontR = record.Species.BodyRadius * record.Size;
                // The probe reaches past the body front by at least 0.95 units, or by 1.4 frames
                // of travel when that is larger. For example, speed 20 at delta 1/60 gives 0.47,
                // so 0.95 is used; radius 1.2 at size 1.5 makes the probe 2.75.
                float probe = frontR + Mathf.Max(0.95f, spd * delta * 1.4f);
                Vector3 chest = record.Position + Vector3.Up * (record.Species.BodyHeight * record.Size * 0.45f);
                Vector3 ahead = record.Position + dir * probe;
                float aheadY = habitat.Height((float)ahead.X, (float)ahead.Z);
                bool blockedH = habitat.CanReach(chest, chest + dir * probe) == false;
                // Ground rising more than 2 units above the boss's current height at the probe
                // point counts as a wall, as does a blocked chest-height ray. BossHitWall is
                // honoured too, and within this file it is only ever cleared.
                bool blockedV = (aheadY - record.Position.Y) > 2f;
                if (record.BossHitWall || blockedV || blockedH)
                {
                    record.BossHitWall = false;
                    record.Desired = Vector3.Zero;
                    record.BossMove = BossAction.WallStun;
                    // StaggerTimer is set to the stun length, and the stun is shown at the body
                    // front along the charge direction.
                    record.BossActionTimer = BossSpecs.WallStunDurationFor(record.BossTier);
                    record.StaggerTimer = record.BossActionTimer;
                    habitat.BossWallCrash(record, record.Position + dir * frontR, dir);
                    break;
                }

                // A charge that simply runs out of time recovers normally.
                if (record.BossActionTimer <= 0f)
                {
                    EnterRecover(record, 0.65f * cdScale, 2.4f * cdScale);
                }
                break;
            }

            case BossAction.WallStun:
                record.Desired = Vector3.Zero;
                // StaggerTimer is held at 0.1 s or more so the stagger cannot lapse before the
                // stun ends, then it is cleared explicitly and a 1.0 × cdScale cooldown follows
                // without Recover.
                record.StaggerTimer = Mathf.Max(record.StaggerTimer, 0.1f);
                if (record.BossActionTimer <= 0f)
                {
                    record.StaggerTimer = 0f;
                    record.BossMove = BossAction.None;
                    record.BossCooldown = 1.0f * cdScale;
                }
                break;

            case BossAction.AcidWindup:
                // Acid windup follows the charge windup pattern, using the standing-height line
                // and a 0.85 × cdScale cancel cooldown.
                record.Desired = Vector3.Zero;
                // Hold the lock while the standing line stays clear; a brief loss of line is tolerated,
                // a longer one cancels the move.
                if (hasTarget && HasClearRangedLine(record, targetPos, habitat))
                {
                    record.BossLosLostTimer = 0f;
                    record.BossTargetPos = targetPos;
                    FaceSmooth(record, targetPos, delta, 2.5f);
                }
                else
                {
                    record.BossLosLostTimer += delta;
                    if (record.BossLosLostTimer >= ChargeLosAbortGrace)
                    {
                        record.BossMove = BossAction.None;
                        record.BossCooldown = 0.85f * cdScale;
                        break;
                    }
                }
                if (record.BossActionTimer <= 0f)
                {
                    if (!hasTarget || !HasClearRangedLine(record, targetPos, habitat))
                    {
                        record.BossMove = BossAction.None;
                        record.BossCooldown = 0.85f * cdScale;
                        break;
                    }
                    // Targets under 11.5 flat units get the fast vomit spray, and farther ones get
                    // slower single lobs.
                    bool vomit = Senses.Flat(record.Position, targetPos) < 11.5f;
                    record.BossMove = BossAction.AcidSpit;
                    record.BossSpitIsVomit = vomit;
                    // Vomit fires 4 + phase + min(tier, 3) shots, for example 7 at phase 2 tier 1.
                    // Lobs fire 1 at phase 1 tier 0, up to 3 at phase 3 or tier 2 and above with
                    // phase 2 or more.
                    record.BossBurstLeft = vomit
                        ? 4 + record.BossPhase + System.Math.Min(record.BossTier, 3)   // visible lingering vomit
                        : 1 + (record.BossPhase >= 2 ? 1 : 0) + (record.BossPhase >= 3 || record.BossTier >= 2 ? 1 : 0);
                    record.BossBurstTimer = 0f;
                    // The volley window is shots × interval plus 0.18 s, for example 7 × 0.11 +
                    // 0.18 = 0.95 s. With BossBurstTimer at 0 the first shot fires on the next
                    // tick.
                    record.BossActionTimer = record.BossBurstLeft * (vomit ? 0.11f : 0.22f) + 0.18f;
                    habitat.BossFx(record, vomit ? BossFxKind.AcidSpray : BossFxKind.AcidLob, record.Position + Vector3.Up * (record.Species.BodyHeight * record.Size * 0.78f), new Vector3(-Mathf.Sin(record.Yaw), 0, -Mathf.Cos(record.Yaw)), 2f);
                }
                break;

            case BossAction.AcidSpit:
                record.Desired = Vector3.Zero;
                FaceSmooth(record, targetPos, delta, 1.8f);
                record.BossBurstTimer -= delta;
                // A shot fires each time the burst timer runs out while shots remain, so vomit
                // fires about every 0.11 s and lobs about every 0.22 s.
                if (record.BossBurstLeft > 0 && record.BossBurstTimer <= 0f)
                {
                    Vector3 aim = hasTarget ? targetPos : record.BossTargetPos;
                    // A lost target or blocked line ends the whole volley at once, with a shorter
                    // recover than a finished one.
                    if (!hasTarget || !HasClearRangedLine(record, aim, habitat))
                    {
                        record.BossBurstLeft = 0;
                        EnterRecover(record, 0.45f * cdScale, 1.6f * cdScale);
                        break;
                    }
                    record.BossBurstLeft--;
                    bool vomit = record.BossSpitIsVomit;
                    record.BossBurstTimer = vomit ? 0.11f : 0.22f;
                    Vector3 muzzle = record.Position + Vector3.Up * (record.Species.BodyHeight * record.Size * 0.76f)
                                   + new Vector3(-Mathf.Sin(record.Yaw), 0, -Mathf.Cos(record.Yaw)) * (record.Species.BodyRadius * record.Size);
                    // single lobs land near the player; vomit fans out in a wider cone.
                    float spreadRaw = vomit ? 0.34f : 0.18f;
                    // Both offsets are hashes of id, tick and remaining shot count, so each shot
                    // in a volley gets a different cone angle and scatter while the result stays
                    // repeatable.
                    float cone = WorldSeed.ToSigned(WorldSeed.Mix((uint)record.Id.Packed, (uint)((long)tick + record.BossBurstLeft * 97)));
                    float scatter = WorldSeed.ToUnit(WorldSeed.Mix((uint)(record.Id.Packed ^ 0x41C1), (uint)((long)tick + record.BossBurstLeft * 53)));
                    Vector3 aimed = aim - muzzle;
                    aimed.Y = 0f;
                    // Distance is taken from the muzzle, clamped to 3 to 11.5 for vomit or 3 to 23
                    // for lobs, but the landing point below is laid out from the boss's position.
                    float aimedDist = Mathf.Clamp((float)aimed.Length(), 3f, vomit ? 11.5f : 23f);
                    // The aim is rotated about the vertical by cone × spread radians, with vomit's
                    // spread nearly double that of a lob.
                    Vector3 dir = aimed.LengthSquared() > 1e-2f ? aimed.Normalized().Rotated(Vector3.Up, cone * spreadRaw) : new Vector3(-Mathf.Sin(record.Yaw), 0, -Mathf.Cos(record.Yaw));
                    // With scatter 0.5, a vomit aimed 8 units lands 8 × 0.925 = 7.4 units out
                    // (clamped to 2.8 to 12.5), and a lob lands exactly at its aimed distance
                    // (clamped to 5 to 24).
                    float landD = vomit ? Mathf.Clamp(aimedDist * (0.65f + scatter * 0.55f), 2.8f, 12.5f)
                                        : Mathf.Clamp(aimedDist + (scatter - 0.5f) * 3.5f, 5f, 24f);
                    Vector3 landing = record.Position + dir * landD;
                    landing.Y = habitat.Height((float)landing.X, (float)landing.Z);
                    // When the scattered spot is not reachable from the muzzle, the shot falls
                    // back to the exact aim point on the ground.
                    if (!habitat.CanReach(muzzle, landing + Vector3.Up * 0.8f))
                    {
                        landing = aim;
                        landing.Y = habitat.Height((float)landing.X, (float)landing.Z);
                    }
                    // Lob splash grows 0.15 per phase, for example 2.8 at phase 3. Vomit splash
                    // stays at 1.85 with lower damage per shot.
                    float splashR = vomit ? 1.85f : (2.35f + record.BossPhase * 0.15f);
                    float splashD = record.Damage * (vomit ? 0.95f : 1.35f) * dmgScale;
                    habitat.BossLaunchAcid(record, muzzle, landing, splashR, splashD, vomit);
                }
                // The volley needs both its window elapsed and no shots left before recovering.
                if (record.BossActionTimer <= 0f && record.BossBurstLeft <= 0)
                    EnterRecover(record, 0.55f * cdScale, 2.3f * cdScale);
                break;

            case BossAction.Recover:
                record.Desired = Vector3.Zero;
                // Recover only waits out its timer, while the cooldown set alongside it keeps
                // draining in Tick.
                if (record.BossActionTimer <= 0f) record.BossMove = BossAction.None;
                break;
        }
    }

    /// <summary>
    /// <b>Lightweight spitter brain</b> for non-boss Bilemaw actors: while stalking a seen target at mid range
    /// with a clear standing line, wind up and lob a single acid gob, then wait out a long cooldown.
    /// Every other actor returns false before any target or geometry work is done.
    /// </summary>
    private static bool TickSpitterGuard(AnimalRecord record, IAnimalHabitat habitat, float delta, ulong tick)
    {
        // Only actors with the Bilemaw archetype get past this test, and for them the cooldown
        // below drains every tick.
        if (record.BossArchetype != WardenArchetype.Bilemaw) return false;
        record.BossCooldown = Mathf.Max(0f, record.BossCooldown - delta);

        // Spitter move: windup → single acid gob → cooldown.
        if (record.BossMove == BossAction.AcidWindup)
        {
            record.Desired = Vector3.Zero;
            record.BossActionTimer -= delta;
            Presence line = default;
            // During the windup the lock needs a located target and a clear standing line;
            // SeesTarget is checked only when starting.
            bool hasLock = !record.Target.IsNone && habitat.Locate(record.Target, out line) && HasClearRangedLine(record, line.Position, habitat);
            if (hasLock)
            {
                record.BossLosLostTimer = 0f;
                record.BossTargetPos = line.Position;
                FaceSmooth(record, line.Position, delta, 2.5f);
            }
            else
            {
                record.BossLosLostTimer += delta;
                // Cancelling after 0.25 s without a lock gives a fixed 1.5 s cooldown, with no
                // phase or tier scaling.
                if (record.BossLosLostTimer >= ChargeLosAbortGrace)
                {
                    record.BossMove = BossAction.None;
                    record.BossCooldown = 1.5f;
                    return true;
                }
            }
            if (record.BossActionTimer <= 0f)
            {
                if (!hasLock)
                {
                    record.BossMove = BossAction.None;
                    record.BossCooldown = 1.5f;
                    return true;
                }
                Vector3 muzzle = record.Position + Vector3.Up * (record.Species.BodyHeight * 0.78f);
                Vector3 aim = record.BossTargetPos;
                // The gob lands on the ground under the last locked position with a fixed 1.45
                // radius and 0.85 × Damage, fired once per windup.
                aim.Y = habitat.Height((float)aim.X, (float)aim.Z);
                habitat.BossLaunchAcid(record, muzzle, aim, 1.45f, record.Damage * 0.85f, false);
                record.BossMove = BossAction.None;
                record.BossCooldown = 5.5f; // rare: a few seconds before the next spit
            }
            // Returning true for the whole windup keeps the regular brain from moving the actor
            // while it aims.
            return true;
        }

        // Starting requires the Stalk state only, unlike bosses, which may also pick while in
        // Attack.
        if (record.BossCooldown <= 0f && !record.IsStaggered &&
            record.State == AnimalState.Stalk && record.SeesTarget &&
            !record.Target.IsNone && habitat.Locate(record.Target, out Presence prey))
        {
            float d = Senses.Flat(record.Position, prey.Position);
            // Spits start only between 4.5 and 14 flat units with an open standing line, and the
            // windup lasts 0.65 s.
            if (d >= 4.5f && d <= 14f &&
                HasClearRangedLine(record, prey.Position, habitat))
            {
                record.BossMove = BossAction.AcidWindup;
                record.BossActionTimer = 0.65f;
                record.BossLosLostTimer = 0f;
                record.BossTargetPos = prey.Position;
                record.Desired = Vector3.Zero;
                return true;
            }
        }
        // No spit this tick means the regular brain keeps the actor.
        return false;
    }

    /// <summary>
    /// The cooldown runs concurrently with the recover time. For example, a stomp at cdScale 1
    /// recovers for 0.68 s and leaves 1.72 s of its 2.4 s cooldown afterwards.
    /// </summary>
    private static void EnterRecover(AnimalRecord record, float recoverTime, float nextCooldown)
    {
        record.Desired = Vector3.Zero;
        record.BossMove = BossAction.Recover;
        record.BossActionTimer = recoverTime;
        record.BossCooldown = nextCooldown;
    }

    /// <summary>Smoothly turn toward <paramref name="point"/> on the XZ plane at boss turn rate × <paramref name="rateFactor"/>.</summary>
    private static void FaceSmooth(AnimalRecord record, Vector3 point, float delta, float rateFactor)
    {
        Vector3 toward = point - record.Position;
        toward.Y = 0f;
        // Points within about 0.03 flat units leave yaw unchanged, avoiding an undefined heading.
        if (toward.LengthSquared() < 1e-3f) return;
        float desiredYaw = (float)Mathf.Atan2(-toward.X, -toward.Z);
        float maxTurn = record.Species.TurnRate * rateFactor * delta;
        // The difference is wrapped into [-π, π] so the turn takes the short way. Yaw 3.0 toward
        // -3.0 gives -6.0, which wraps to about +0.28. It is then capped at TurnRate × factor ×
        // delta, for example 2 × 1.4 / 60 ≈ 0.047 rad per tick.
        double diff = Mathf.Wrap((double)(desiredYaw - record.Yaw), -Math.PI, Math.PI);
        diff = Mathf.Clamp(diff, -maxTurn, maxTurn);
        record.Yaw = (float)Mathf.Wrap(record.Yaw + diff, -Math.PI, Math.PI);
    }

    internal static void AddMove(Span<(BossAction Action, int Weight)> list, ref int n, BossAction lastMove, BossAction action, int weight)
    {
        // Non-positive weights and a full span are ignored without error.
        if (weight <= 0 || n >= list.Length) return;
        // A repeat of the last move keeps a third of its weight, floored and at least 1, so 6
        // becomes 2 and 4 or 3 become 1. The first entry added (n = 0) is never reduced.
        if (action == lastMove && n > 0) weight = Math.Max(1, weight / 3); // don't repeat the same move forever
        list[n++] = (action, weight);
    }
}
