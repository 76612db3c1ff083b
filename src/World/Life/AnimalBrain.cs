namespace Zalteno.Core.World.Life;

using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Combat;
using Zalteno.Core.Stats;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Gen;

/// <summary>
/// The beast mind. A species judges what it meets as prey, a threat, or nothing at
/// all, and picks its move on what it found: stalk, flee, wander, graze, or rest.
///
/// It decides nothing but the horizontal heading. The host owns the vertical motion
/// (step off a ledge and every creature falls the same way), so this hands back a
/// desired planar velocity and the body does the rest.
///
/// A <i>hunter</i> (wolf) fixes on its Quarry and comes at it. A <i>skittish</i>
/// grazer (deer) fixes on a Threat and goes. A <i>calm</i> grazer fixes on nothing:
/// it drifts, grazes, and bolts when something comes close. Same code, so a new
/// idea is a species config and not a new file.
/// </summary>
public static partial class AnimalBrain
{
    /// <summary>
    /// Base seconds between scans. Each beast's real wait is jittered to 0.75 to 1.25 of this, so
    /// with Unit in [0, 1) it lands between 0.15 s and 0.25 s.
    /// </summary>
    public const float SenseInterval = 0.2f;

    /// <summary>Old smell and rumour never seat more than this. Only something seen or heard does.</summary>
    public const float SuspicionCap = 0.9f;

    // Far enough that a beast meandering between these reads as choosing, close enough that it gets there.
    const float WanderRadius = 22f;
    // How far a wander goal is pulled from home toward the herd centre.
    const float HerdPull = 0.45f;
    /// <summary>
    /// Wander counts as arrived within 1.5 m on the flat. The test compares squared lengths, so the
    /// vertical gap is ignored.
    /// </summary>
    const float ArriveDistance = 1.5f;

    /// <summary>
    /// Awareness at which prey draws an investigation and a threat draws an alert. Investigate also
    /// reuses it as the seconds stuck before a detour is picked.
    /// </summary>
    const float InvestigateThreshold = 0.3f;
    /// <summary>
    /// Awareness lost per second once MemoryGrace has passed. From full awareness, about 8.3 s of
    /// sensing nothing brings it to zero.
    /// </summary>
    const float AwarenessDecay = 0.12f;
    /// <summary>
    /// Seconds after the last reading during which awareness holds. In this window a blind stalker
    /// may still strike and a fleeing beast still tracks the live position.
    /// </summary>
    const float MemoryGrace = 1.5f;

    /// <summary>
    /// Seconds an alert lasts. Watch renews it while something is still felt.
    /// </summary>
    const float AlertTime = 1.6f;

    /// <summary>
    /// Seconds a stalker may go without sensing its quarry before it turns to investigating the
    /// predicted spot.
    /// </summary>
    const float ChasePatience = 10f;
    /// <summary>
    /// Seconds of one flee leg. Flee renews it while the threat is still close and still felt.
    /// </summary>
    const float FleeTime = 4f;
    /// <summary>
    /// How long the animal keeps at a quarry it cannot reach before giving up on it.
    /// </summary>
    public const float UnreachablePatience = 7f;
    /// <summary>
    /// Seconds to reach the last known spot before giving up. GiveUp reuses it as the length of the
    /// wander home.
    /// </summary>
    const float InvestigatePatience = 25f;

    /// <summary>
    /// Seconds spent looking round once the spot is reached.
    /// </summary>
    const float SearchTime = 5f;

    /// <summary>
    /// Strike keeps attacking out to 1.6 times the attack range, while entering Attack needs the
    /// plain range. The gap stops a quarry that shuffles a little from flipping the beast between
    /// Stalk and Attack.
    /// </summary>
    const float AttackSlack = 1.6f;
    /// <summary>
    /// How far above its own body height a beast can still land a blow.
    /// </summary>
    const float LungeReach = 0.5f;

    /// <summary>How long a woken beast looks for its old quarry before it forgets it.</summary>
    public const float ResumeWait = 8f;
    /// <summary>
    /// Metres from the saved last known spot within which a sensed player is taken for the old
    /// quarry.
    /// </summary>
    public const float ResumeMatch = 10f;
    /// <summary>Running speed is scaled down during the day.</summary>
    public const float SunWeakness = 0.5f;

    /// <summary>
    /// How far below itself a beast can still reach a target.
    /// </summary>
    const float ReachBelow = 1.5f;

    /// <summary>
    /// Noise level that makes a feared presence that is only heard start a flee.
    /// </summary>
    const float StartleNoise = 14f;

    /// <summary>How far ahead the flee line is projected.</summary>
    const float EscapeLookahead = 8f;
    /// <summary>
    /// Flee keeps renewing while the threat is within the larger of FleeRange and this.
    /// </summary>
    const float PanicDistance = 18f;

    /// <summary>
    /// The candidate list, reused per thread so a scan allocates nothing.
    /// </summary>
    [System.ThreadStatic]
    static List<Presence> _candidates;

    /// <summary>
    /// The herd push is scaled by walk speed and then by this. A unit push at a walk of 2 adds 6
    /// m/s.
    /// </summary>
    const float SeparationUrgency = 3f;

    /// <summary>
    /// Order matters. Timers run first, then temper, then the interval scan and camp dread, then
    /// the boss, then the state, then fatigue, separation, steering and turning. Each step reads
    /// what the one before left.
    /// </summary>
    public static void Tick(AnimalRecord record, IAnimalHabitat habitat,
                            float delta, ulong tick)
    {
        // Cleared every tick, so any early return leaves the beast standing still.
        record.Desired = Vector3.Zero;

        // Decay the forced velocity regardless of life state (dead or alive).
        record.ShoveVelocity = Knockback.Decay(record.ShoveVelocity, delta);
        // Floored at zero so the stagger check reads a plain positive or zero.
        record.StaggerTimer = Mathf.Max(0f, record.StaggerTimer - delta);

        // Knockback and stagger still run down on a corpse above this line.
        if (record.IsDead) return;

        // A beast coming through an instant stream has not materialised yet.
        // It stands until the chunk is reached, then rises and the brain resumes.
        if (record.IsRising)
        {
            // Rising returns before the brain timers, so no state timer runs down while it rises.
            record.RiseLeft = Mathf.Max(0f, record.RiseLeft - delta);
            return;
        }

        // A woken beast first looks for what it was doing before it was unloaded.
        if (record.PendingWake is { } wake)
        {
            // Resume returns before the state timers count, so they stay frozen until the wake is
            // settled.
            Resume(record, habitat, wake, delta);
            return;
        }

        // StateTimer and AttackTimer are not floored. They go negative, and every check reads them
        // as <= 0 or > 0.
        record.StateTimer -= delta;
        record.AttackTimer -= delta;
        record.DetourTimer = Mathf.Max(0f, record.DetourTimer - delta);
        // Floored at -1. Hunting checks SatedTimer <= 0, so the beast is hungry from zero down.
        record.SatedTimer = Mathf.Max(-1f, record.SatedTimer - delta);

        // SinceSensed is capped so it cannot grow without bound on a long-lived animal.
        record.SinceSensed = Mathf.Min(record.SinceSensed + delta, 1_000_000f);

        // Temper settles every tick and before the scan, so a rethink during Perceive reads the
        // settled level.
        StepAggression(record, habitat, delta);

        record.SenseTimer -= delta;
        record.SenseElapsed += delta;
        if (record.SenseTimer <= 0f)
        {
            // Senses only on an interval: it is a scan, not a per-frame cost.
            // SenseElapsed carries the time since the last scan, clipped. The jitter
            // stops an interval's worth of creatures waking on one frame.
            Perceive(record, habitat, Mathf.Min(record.SenseElapsed, 2f), tick);
            // Camp dread follows the scan, so a panic overrides whatever the reading just chose.
            // It rolls once per scan, so the chance builds up over time spent near a camp.
            CampDread(record, habitat, tick);
            record.SenseElapsed = 0f;
            record.SenseTimer = SenseInterval * (0.75f + 0.5f * Unit(record, tick, 9));
        }

        // A boss may take the tick over. Runs before the switch, because it can change
        // record.State.
        if (BossBrain.Tick(record, habitat, delta, tick))
        {
            return;
        }

        // Any state not listed here leaves Desired at zero.
        switch (record.State)
        {
            case AnimalState.Idle:     Rest(record, habitat, tick); break;
            case AnimalState.Graze:    Graze(record, tick);    break;
            case AnimalState.Wander:   Wander(record, habitat, tick);  break;
            case AnimalState.Alert:    Watch(record, habitat); break;
            case AnimalState.Flee:     Flee(record, habitat);  break;
            // Stalk and Investigate need delta too, for their trail timers.
            case AnimalState.Stalk:   Stalk(record, habitat, delta); break;
            case AnimalState.Attack:   Strike(record, habitat); break;
            case AnimalState.Investigate: Investigate(record, habitat, tick, delta); break;
        }

        // Reads Desired before the fatigue slowdown and separation, so it measures what the state
        // asked for.
        Tire(record, delta);

        // Stamina is the same meter the player has: what sprinting costs, and what
        // running hard on open ground costs before it costs anything else.
        // It never stops the legs, it slows them, so a tired wolf is still chasing.
        record.Desired *= Exertion.Pace(1f - record.Fatigue);

        // Added after the fatigue scaling, so tiredness never weakens the herd push.
        Separate(record, habitat);

        // A beast that has gone still has nothing to route around.
        if (record.Desired.LengthSquared() > 0.04f)
        {
            record.Desired = habitat.SteerAround(record, record.Desired, delta);
        }

        // Last, so the body turns toward the final steered velocity.
        Turn(record, delta);
    }

    /// <summary>
    /// Wakes a beast that was unloaded mid-chase. It looks for a player near where it
    /// last knew its quarry to be and, if one is sensed, picks up what it was doing.
    /// After <see cref="ResumeWait"/> without one it gives up: a chase, an attack or a
    /// search becomes a search of that spot, anything else goes back to rest.
    /// </summary>
    static void Resume(
        AnimalRecord record, IAnimalHabitat habitat, SavedWake wake, float delta)
    {
        // A quarry fixed while waiting, by a blow or an alarm, replaces the saved wake.
        if (!record.Target.IsNone)
        {
            record.PendingWake = null;
            return;
        }

        record.PendingWakeWaited += delta;
        // Scans only on the sense interval, except the last look, which is forced once ResumeWait
        // has passed.
        record.SenseTimer -= delta;
        if (record.SenseTimer > 0f && record.PendingWakeWaited < ResumeWait) return;
        record.SenseTimer = SenseInterval;

        if (FindResumed(record, habitat, wake,
                        out Presence quarry, out Sense sense))
        {
            record.PendingWake = null;
            Fix(record, quarry.Who, quarry.Position,
                sense == Sense.Sight || sense == Sense.Touch ? 1f : SuspicionCap, sense);
            record.SeesTarget = sense == Sense.Sight || sense == Sense.Touch;

            switch (wake.State)
            {
                case AnimalState.Stalk:
                case AnimalState.Attack:
                    // A chase is taken up again only on sight. Anything weaker turns it into a
                    // search.
                    if (record.SeesTarget) BeginStalk(record, habitat, false);
                    else BeginInvestigate(record);
                    break;
                case AnimalState.Flee:
                    BeginFlee(record, habitat);
                    break;
                case AnimalState.Alert:
                    BeginAlert(record);
                    break;
                default:
                    BeginInvestigate(record);
                    break;
            }

            return;
        }

        // Nothing sensed yet and time remains, so it waits.
        if (record.PendingWakeWaited < ResumeWait) return;

        record.PendingWake = null;

        // Only a beast that was hunting or searching keeps the spot and searches it.
        if (wake.State is AnimalState.Stalk or AnimalState.Attack or AnimalState.Investigate)
        {
            record.LastKnown = wake.LastKnown;
            record.LastSense = Sense.None;
            BeginInvestigate(record);
        }
        else
        {
            record.State = AnimalState.Idle;
            record.StateTimer = AlertTime;
        }
    }

    /// <summary>
    /// Looks for the player nearest to where the woken beast last knew its quarry to
    /// be, within <see cref="ResumeMatch"/>, that it can see, hear or smell now.
    /// </summary>
    static bool FindResumed(
        AnimalRecord record, IAnimalHabitat habitat, SavedWake wake,
        out Presence quarry, out Sense sense)
    {
        quarry = default;
        sense = Sense.None;

        AnimalSpecies species = record.Species;
        Ambience ambient = habitat.AmbientAt(record.Position);

        // The same per-thread list Perceive fills. Each user clears it before gathering.
        var candidates = _candidates ??= new List<Presence>();
        candidates.Clear();
        // Same reach as Perceive: the largest of sight, trail-scaled hearing and smell reach.
        habitat.Gather(record,
            Mathf.Max(species.SightRange * 1.6f,
                      Mathf.Max(TrailReach * species.Hearing,
                                species.SmellRange * 1.5f)), candidates);

        float best = float.MaxValue;
        foreach (Presence presence in candidates)
        {
            if (!presence.Who.IsPlayer) continue;

            float nearness = (float)presence.Position.DistanceTo(wake.LastKnown);
            // Keeps the player nearest the saved spot. On a tie the earlier candidate stays.
            if (nearness > ResumeMatch || nearness >= best) continue;

            // The first sense that works wins, in the order sight, hearing, smell.
            Sense how = Senses.CanSee(habitat, record, presence, ambient,
                                      out _, out _) ? Sense.Sight
                : Senses.CanHear(record, presence, ambient) ? Sense.Hearing
                : Senses.CanSmell(record, presence, ambient) ? Sense.Smell
                : Sense.None;

            if (how == Sense.None) continue;

            best = nearness;
            quarry = presence;
            sense = how;
        }

        return sense != Sense.None;
    }

    /// <summary>
    /// Vital exertion. Walking is free; only running hard wears him down. The species'
    /// <c>Endurance</c> sets how long he keeps up.
    /// </summary>
    static void Tire(AnimalRecord record, float delta)
    {
        float endurance = record.Species.Endurance;

        if (endurance <= 0f)
        {
            // Never tires, and nothing downstream reads fatigue as motion.
            record.Fatigue = 0f;
            return;
        }

        // The moving threshold follows the species' actual walk speed, so a beast
        // whose walking is close to its running is not counted as loafing while it
        // runs.
        bool exerted = record.Desired.LengthSquared()
            > record.WalkSpeed * 1.8f * (record.WalkSpeed * 1.8f);

        // GroundStamina scales how fast running drains him where he stands.
        record.Fatigue = exerted
            ? Mathf.Min(1f, record.Fatigue + delta * record.GroundStamina / endurance)
            : Mathf.Max(0f, record.Fatigue - delta / (endurance * 1.5f));
    }

    /// <summary>
    /// Whether a species that suffers in sunlight is out in the day.
    /// </summary>
    public static bool SunWeakened(AnimalRecord record, IAnimalHabitat habitat)
        => record.Species.SunVulnerable && habitat.IsDaytime(record.Position);

    /// <summary>
    /// Running speed, halved by day for a sun-vulnerable species.
    /// </summary>
    static float RunPace(AnimalRecord record, IAnimalHabitat habitat)
    {
        float pace = record.RunSpeed;
        if (SunWeakened(record, habitat)) pace *= SunWeakness;
        return pace;
    }

    /// <summary>
    /// Adds the push away from nearby herd-mates, so members spread out instead of
    /// stacking on one spot.
    /// </summary>
    static void Separate(AnimalRecord record, IAnimalHabitat habitat)
    {
        Vector3 push = habitat.Separation(record);
        // A push this small is dropped.
        if (push.LengthSquared() < 1e-6f) return;

        record.Desired += push * record.WalkSpeed * SeparationUrgency;
    }

    /// <summary>
    /// A kill eaten: the beast is sated for the species' time, forgets the chase, and
    /// grazes by the carcass.
    /// </summary>
    public static void OnFed(AnimalRecord record, Vector3 kill)
    {
        if (record.IsDead) return;

        // Hunting checks SatedTimer <= 0, so the beast ignores prey until this runs out.
        record.SatedTimer = record.Species.SatedSeconds;
        Forget(record);
        record.State = AnimalState.Graze;
        // Grazes by the kill for 20 s before Graze hands over to rest.
        record.StateTimer = 20f;
        record.Goal = kill;
    }

    /// <summary>
    /// Whether a beast notices another on its own, rather than only when something makes
    /// a noise about it: its current quarry, something it fears, or, while hungry,
    /// something it hunts or its temper turns it on.
    /// </summary>
    public static bool Notices(AnimalRecord record, AnimalRecord other)
    {
        if (ReferenceEquals(record, other) || other.IsDead)
        {
            return false;
        }

        // The current quarry is noticed even when the beast is sated and does not fear it.
        if (record.Target.IsAnimal && record.Target.Animal == other.Id.Packed)
        {
            return true;
        }

        AnimalSpecies species = record.Species;

        return species.Fears(other.Species)
            || (species.IsHunter && record.SatedTimer <= 0f
                && (species.Hunts(other.Species) || TurnsOnAnimals(record, other.Species)));
    }

    /// <summary>
    /// Deterministic in id, tick and salt. The salt keeps separate draws made on the same tick
    /// apart.
    /// </summary>
    static uint Roll(AnimalRecord record, ulong tick, int salt)
        => WorldSeed.Mix(WorldSeed.Mix((uint)record.Id.Packed, (uint)tick),
                         unchecked((uint)(salt * -1640531535)));

    /// <summary>
    /// Same draw as Roll, as a unit value.
    /// </summary>
    static float Unit(AnimalRecord record, ulong tick, int salt)
        => WorldSeed.ToUnit(Roll(record, tick, salt));

    /// <summary>
    /// What Relate judges a presence to be. None means it is passed over.
    /// </summary>
    enum Relation
    {
        None = 0,
        Threat = 1,
        Prey = 2,
    }
}
