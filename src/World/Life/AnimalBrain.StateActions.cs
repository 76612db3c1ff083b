/*
 * Holds the per-state behaviour that Tick dispatches on record.State, plus the Begin helpers that
 * enter a state. Each Begin sets State and a StateTimer and clears Searching; Tick counts the
 * timers down before dispatch, and a handler moves on once its timer is spent. Handlers write
 * record.Desired, a planar velocity that Tick then scales for fatigue, separates and steers. They
 * call FaceToward, which only sets Goal; Turn runs last and swings Yaw toward Desired, or toward
 * Goal when Desired is near zero. Random choices come from Roll and Unit, keyed on the beast's id,
 * the tick and a salt.
 */
namespace Zalteno.Core.World.Life;

using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Combat;
using Zalteno.Core.Stats;
using Zalteno.Core.World;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Gen;

public static partial class AnimalBrain
{
    static void BeginFlee(AnimalRecord record, IAnimalHabitat habitat)
    {
        record.State = AnimalState.Flee;
        record.StateTimer = FleeTime;
        record.Searching = false;
        // The heading is picked at once from the last known threat position, so the first Flee
        // tick already has a direction.
        record.FleeHeading = PickEscape(record, habitat, record.LastKnown);
    }

    static void BeginAlert(AnimalRecord record)
    {
        record.State = AnimalState.Alert;
        record.StateTimer = AlertTime;
        record.Searching = false;
    }

    static void BeginInvestigate(AnimalRecord record)
    {
        record.State = AnimalState.Investigate;
        record.StateTimer = InvestigatePatience;
        record.Searching = false;
    }

    static void GiveUp(AnimalRecord record)
    {
        // Drops the quarry and wanders home; the 25 s timer is the longest that walk runs before
        // Wander turns it to Idle.
        Forget(record);
        record.State = AnimalState.Wander;
        record.StateTimer = InvestigatePatience;
        record.Goal = record.Home;
    }

    static void Rest(AnimalRecord record, IAnimalHabitat habitat, ulong tick)
    {
        if (record.StateTimer > 0f) return;

        // The two low bits split evenly: 0 and 1 graze for 3 to 9 s, while 2 and 3 wander for 6 to
        // 14 s toward a fresh goal.
        if ((Roll(record, tick, 0) & 3u) < 2u)
        {
            record.State = AnimalState.Graze;
            record.StateTimer = 3f + Unit(record, tick, 1) * 6f;
        }
        else
        {
            record.State = AnimalState.Wander;
            record.StateTimer = 6f + Unit(record, tick, 1) * 8f;
            record.Goal = PickGoal(record, habitat, tick);
        }
    }

    static void Graze(AnimalRecord record, ulong tick)
    {
        // Grazing sets no velocity, so the beast stands still; afterwards it rests for 1.5 to 5.5
        // s.
        if (record.StateTimer <= 0f)
        {
            record.State = AnimalState.Idle;
            record.StateTimer = 1.5f + Unit(record, tick, 4) * 4f;
        }
    }

    static void Wander(AnimalRecord record, IAnimalHabitat habitat, ulong tick)
    {
        Vector3 toGoal = record.Goal - record.Position;
        toGoal.Y = 0f;

        // Arrival is tested flat, within 1.5 m, so a goal on a slope still counts as reached.
        if (record.StateTimer <= 0f || toGoal.LengthSquared() < ArriveDistance * ArriveDistance)
        {
            record.State = AnimalState.Idle;
            record.StateTimer = 2f + Unit(record, tick, 5) * 5f;
            record.StuckDuration = 0f;
            return;
        }

        // Stuck on the way: this may be a dead-end pocket, and stopping here for good was the
        // 'lions pinned at map edges' bug. Take a rest instead, then a Wander re-rolls the goal.
        if (record.StuckDuration > 0.8f)
        {
             record.State = AnimalState.Idle;
             record.StateTimer = 1.5f + Unit(record, tick, 6) * 3f;
             record.StuckDuration = 0f;
             return;
        }

        // A stall of over 0.25 s with no detour running picks one; while it lasts the beast walks
        // the detour heading instead of toward the goal.
        if (record.StuckDuration > 0.25f && record.DetourTimer <= 0f)
        {
            record.DetourHeading = PickDetourHeading(record, habitat, record.Goal, record.DetourSide);
            record.DetourTimer = 1.4f + Unit(record, tick, 8) * 0.8f;
        }

        if (record.DetourTimer > 0f && record.DetourHeading.LengthSquared() > 0.01f)
        {
            record.Desired = record.DetourHeading * record.WalkSpeed;
            FaceToward(record, record.Position + record.Desired);
            return;
        }

        // Wander calls no FaceToward on this path, so Turn follows Desired.
        record.Desired = toGoal.Normalized() * record.WalkSpeed;
    }

    /// <summary>
    /// Picks a wander goal around a point between home and the herd centre, so a herd
    /// wandering still wanders together. Tries several directions and keeps the first one
    /// with ground under it, so a goal over water is never spent on a beast that will
    /// refuse it; failing all of them, it heads home.
    /// </summary>
    static Vector3 PickGoal(AnimalRecord record, IAnimalHabitat habitat, ulong tick)
    {
        // HerdPull 0.45 with home at (0, 0) and herd centre at (10, 0) puts the anchor at (4.5,
        // 0).
        Vector3 anchor = record.Home.Lerp(habitat.HerdCentre(record), HerdPull);

        for (int a = 0; a < 4; a++)
        {
            float heading = (float)(Unit(record, tick, 2 + a * 16) * Mathf.Tau);
            // The square root spreads goals evenly over the disc: a roll of 0.25 lands 0.5 × 22 =
            // 11 m out. Each attempt has its own salts, so the four tries differ.
            float reach = Mathf.Sqrt(Unit(record, tick, 3 + a * 16)) * WanderRadius;
            float x = (float)(anchor.X + Mathf.Cos(heading) * reach);
            float z = (float)(anchor.Z + Mathf.Sin(heading) * reach);

            float down = habitat.Height(x, z);
            if (down >= 0.4f)
            {
                // The goal takes the sampled ground height as its Y.
                return new Vector3(x, down, z);
            }
        }

        return record.Home;
    }

    static void Watch(AnimalRecord record, IAnimalHabitat habitat)
    {
        // Facing toward LastKnown is refreshed every tick, even while the timer runs.
        FaceToward(record, record.LastKnown);
        if (record.StateTimer > 0f) return;

        // Something still sensed keeps it watching after the timer is up.
        if (record.SinceSensed < 1f
            && record.Awareness >= InvestigateThreshold)
        {
            // Sensed within the last second with awareness of at least 0.3 renews the watch for
            // another AlertTime.
            record.StateTimer = AlertTime;
            return;
        }

        // The target is left in place; Perceive clears it once awareness has decayed to zero with
        // nothing sensed.
        record.State = AnimalState.Idle;
        record.StateTimer = 2f;
    }

    static void Flee(AnimalRecord record, IAnimalHabitat habitat)
    {
        AnimalSpecies species = record.Species;
        Vector3 threat = record.LastKnown;

        // The threat's live position is used only while it is seen or was sensed within
        // MemoryGrace (1.5 s); after that the beast flees from the remembered spot.
        if ((record.SeesTarget || record.SinceSensed < MemoryGrace)
            && habitat.Locate(record.Target, out Presence found))
        {
            threat = found.Position;
            record.LastKnown = threat;
        }

        float distance = (float)record.Position.DistanceTo(threat);
        if (distance > species.LoseInterestRange)
        {
            GiveUp(record);
            return;
        }

        if (record.StateTimer <= 0f)
        {
            // Still close and still felt: keep running.
            if (record.SinceSensed < 1f && distance < Mathf.Max(species.FleeRange, PanicDistance))
            {
                // A renewal needs sensing within 1 s and a distance inside the larger of FleeRange
                // and 18 m; otherwise the beast stops and watches.
                record.StateTimer = FleeTime;
            }
            else
            {
                BeginAlert(record);
                return;
            }
        }

        // A new heading is chosen when none is set, or when stuck over 0.25 s once the timer is
        // below 3.7, which is at least 0.3 s into a fresh 4 s run.
        if (record.FleeHeading.LengthSquared() < 0.01f
            || (record.StuckDuration > 0.25f && record.StateTimer < 3.7f))
        {
            Vector3 heading = PickEscape(record, habitat, threat);

            // The same way out again would only stick it again: swing to the other side.
            if (record.FleeHeading.LengthSquared() > 0.01f && heading.Dot(record.FleeHeading) > 0.9f)
            {
                // A dot above 0.9 is within about 25° of the old heading. Flipping DetourSide and
                // rotating 80° sends it the other way, and the flip carries into later picks.
                record.DetourSide = -record.DetourSide;
                heading = heading.Rotated(Vector3.Up, Mathf.DegToRad(80f * record.DetourSide));
            }

            record.FleeHeading = heading;
            record.StuckDuration = 0f;
        }

        // Full run speed, halved by SunWeakness for sun-vulnerable species in daylight.
        record.Desired = record.FleeHeading * RunPace(record, habitat);
        FaceToward(record, record.Position + record.Desired);
    }

    /// <summary>
    /// The side sign comes from id parity and the jitter from the hashed id, so both are fixed per
    /// beast; habitat.Height is passed as the ground sampler.
    /// </summary>
    static Vector3 PickEscape(AnimalRecord record, IAnimalHabitat habitat, Vector3 threat)
        => Instincts.EscapeHeading(record.Position, threat, EscapeLookahead,
                                   (record.Id.Packed & 1) == 0 ? 1f : -1f,
                                   WorldSeed.ToUnit(WorldSeed.Mix((uint)record.Id.Packed)),
                                   habitat.Height, 0f);

    static void Stalk(AnimalRecord record, IAnimalHabitat habitat, float delta)
    {
        AnimalSpecies species = record.Species;

        // A quarry the habitat can no longer locate ends the chase at once.
        if (!habitat.Locate(record.Target, out Presence prey))
        {
            GiveUp(record);
            return;
        }

        float gap = (float)record.Position.DistanceTo(prey.Position);
        if (gap > species.LoseInterestRange)
        {
            GiveUp(record);
            return;
        }

        Vector3 eye = record.Position + Vector3.Up * (species.BodyHeight * 0.7f);
        Vector3 next = prey.Position + Vector3.Up;

        // This is the same eye-to-target line test that InReach ends with.
        bool reachable = habitat.CanReach(eye, next);
        bool sheltered = prey.Sheltered || habitat.IsSheltered(prey.Position);
        bool over = prey.Position.Y - record.Position.Y > species.JumpHeight + species.BodyHeight + 0.5f;

        int wall = habitat.NearestBuildPiece(record.Position, species.AttackRange + 0.4f);
        // wall stays nonzero only when a build piece lies within strike range plus 0.4 m and the
        // line is blocked or the body has stalled over 0.5 s; a negative result means none was
        // found.
        if (wall < 0 || (reachable && record.StuckDuration <= 0.5f)) wall = 0;

        bool unreachable = false;
        // Three cases count as unreachable: sheltered prey behind a blocked line, a blocked line
        // after over 1 s stuck, or prey well overhead within 6 m flat.
        if (sheltered && !reachable) unreachable = true;
        else if (!reachable && record.StuckDuration > 1f) unreachable = true;
        else if (over && Senses.Flat(record.Position, prey.Position) < 6f) unreachable = true;

        // A trail waypoint overrides all of this while the body is not stuck for more than 1 s.
        if (record.OnTrail && record.StuckDuration <= 1f)
        {
            unreachable = false;
            wall = 0; 
        }

        // A build piece in reach is something to hit, so the chase does not count as blocked.
        if (wall != 0) unreachable = false;

        if (unreachable)
        {
            // Unreachable time builds up while blocked and drains at twice the rate otherwise: 4 s
            // blocked then 2 s clear returns it to 0, and 7 s in a row gives up.
            record.UnreachableTimer += delta;
            if (record.UnreachableTimer >= UnreachablePatience)
            {
                GiveUp(record);
                return;
            }
        }
        else
        {
            record.UnreachableTimer = Mathf.Max(0f, record.UnreachableTimer - delta * 2f);
        }

        Vector3 steerTo;
        if (record.SeesTarget)
        {
            steerTo = prey.Position;
            if (InReach(record, species, prey.Position, habitat)) { record.State = AnimalState.Attack; return; }
        }
        else
        {
            // Unseen, it aims where the quarry should be by now, projecting the last velocity for
            // at most 1.5 s: 4 m/s sensed 2 s ago puts the aim 6 m past LastKnown.
            steerTo = record.LastKnown + record.LastKnownVelocity * Mathf.Min(record.SinceSensed, 1.5f);

            // This reach test uses the prey's true position, but only within MemoryGrace of last
            // sensing it.
            if (InReach(record, species, prey.Position, habitat) && record.SinceSensed < MemoryGrace)
            {
                record.State = AnimalState.Attack;
                return;
            }

            // Within 2 m of the guess, or after 10 s without sensing, it searches from the guessed
            // spot instead.
            if (Senses.Flat(record.Position, steerTo) < 2f
                || record.SinceSensed > ChasePatience)
            {
                record.LastKnown = steerTo;
                BeginInvestigate(record);
                return;
            }
        }

        steerTo = TrailStep(record, habitat, steerTo, delta);

        // A route step around an obstacle counts as being on a trail, so the beast runs
        // all the way in instead of stopping short at strike range.
        bool onTrail = record.OnTrail;
        Vector3 corner = habitat.RouteStep(record.Position, steerTo);
        if (corner != steerTo)
        {
            steerTo = corner;
            onTrail = true;
        }

        // When unwedging has already set Desired, the tick ends here.
        if (TryUnwedgeOrPickDetour(record, habitat, steerTo, 0.25f)) return;

        Vector3 toward = steerTo - record.Position;
        toward.Y = 0f;

        if (record.DetourTimer > 0f && record.DetourHeading.LengthSquared() > 0.01f)
        {
            // A detour ends early when the prey is in sight, the detour already points within
            // about 32° of the aim, and the body is not stuck.
            if (record.SeesTarget && toward.Normalized().Dot(record.DetourHeading) > 0.85f
                && record.StuckDuration <= 0.05f)
            {
                record.DetourTimer = 0f;
                record.Desired = Approach(record, steerTo,
                    record.SeesTarget && !onTrail ? species.AttackRange * 0.6f : 0f,
                    RunPace(record, habitat), delta);
                FaceToward(record, steerTo);
            }
            else
            {
                float run = RunPace(record, habitat);
                record.Desired = record.DetourHeading * run;
                FaceToward(record, record.Position + record.Desired);
            }
        }
        else
        {
            record.Desired = Approach(record, steerTo,
                record.SeesTarget && !onTrail ? species.AttackRange * 0.6f : 0f,
                RunPace(record, habitat), delta);
            FaceToward(record, steerTo);
        }

        // A blocking build piece in reach is struck on the attack cooldown, jittered by ±5%, while
        // the body keeps moving.
        if (wall != 0 && record.AttackTimer <= 0f && !record.IsStaggered)
        {
            float jitter = 0.95f + Unit(record, Time.GetTicksMsec(), 19) * 0.1f;
            record.AttackTimer = record.AttackCooldown * jitter;
            habitat.StrikeBuilding(record, wall);
        }
    }

    static void Strike(AnimalRecord record, IAnimalHabitat habitat)
    {
        AnimalSpecies species = record.Species;
        // Losing the quarry mid-attack forgets it and rests for 2 s instead of wandering home.
        if (!habitat.Locate(record.Target, out Presence prey))
        {
            Forget(record);
            record.State = AnimalState.Idle;
            record.StateTimer = 2f;
            return;
        }

        FaceToward(record, prey.Position);

        // Leaving Attack is looser than entering it: Stalk enters at AttackRange, and the beast
        // drops back only past 1.6 × AttackRange.
        if (!InReach(record, species, prey.Position, habitat, AttackSlack))
        {
            record.State = AnimalState.Stalk;
            return;
        }

        if (record.AttackTimer > 0f)
        {
            return;
        }

        if (record.IsStaggered)
        {
            return;
        }

        float jitter = 0.95f + Unit(record, Time.GetTicksMsec(), 20) * 0.1f;
        // The cooldown restarts on every swing, hit or miss, at 95 to 105% of AttackCooldown.
        record.AttackTimer = record.AttackCooldown * jitter;

        Quarry fed = record.Target;
        bool connected = habitat.Strike(record, fed);

        if (!connected)
        {
            // A miss makes a combat sound of radius 18 at the prey, naming it, which listening
            // hunters and skittish grazers react to.
            habitat.MakeSound(
                prey.Position, 18f,
                SoundKind.Combat, fed, record);
        }
        else if (fed.IsAnimal)
        {
            // Only a hit on an animal feeds: the striker and each herd-mate become sated, forget
            // the chase and graze at the kill.
            OnFed(record, prey.Position);
            habitat.ForEachHerdMate(record, mate => OnFed(mate, prey.Position));
        }
    }

    static void Investigate(AnimalRecord record, IAnimalHabitat habitat, ulong tick, float delta)
    {
        if (!record.Searching)
        {
            // Phase one walks to LastKnown; Searching marks phase two, which looks around on the
            // spot.
            Vector3 toGoal = record.LastKnown - record.Position;
            toGoal.Y = 0f;
            // A sighting is precise, so the beast must come within 0.8 m; sound or scent counts as
            // arrived within 2 m.
            float arrive = record.LastSense == Sense.Sight ? 0.8f : 2f;
            if (toGoal.LengthSquared() > arrive * arrive)
            {
                Vector3 waypoint = TrailStep(record, habitat, record.LastKnown, delta);
                if (record.OnTrail) toGoal = (waypoint - record.Position) with { Y = 0f };

                // Usually a no-op: no obstacle, or the same spot as the goal.
                Vector3 corner = habitat.RouteStep(record.Position, record.OnTrail ? waypoint : record.LastKnown);
                if (corner != (record.OnTrail ? waypoint : record.LastKnown))
                {
                    toGoal = (corner - record.Position) with { Y = 0f };
                }

                // It gives up when patience runs out, or after over 3 s stuck with no clear line
                // at half-metre height.
                if (record.StateTimer <= 0f
                    || (record.StuckDuration > 3f
                        && !habitat.CanReach(record.Position + Vector3.Up * 0.5f,
                                             record.LastKnown + Vector3.Up * 0.5f)))
                {
                    GiveUp(record);
                    return;
                }

                // After 0.3 s stuck it takes a detour.
                if (TryUnwedgeOrPickDetour(record, habitat, record.LastKnown, 0.3f)) return;

                // A quarter of the way from walk to run: walk 2 and run 6 give 3.
                float pace = Mathf.Lerp(record.WalkSpeed, record.RunSpeed, 0.25f);
                if (record.DetourTimer > 0f && record.DetourHeading.LengthSquared() > 0.01f)
                {
                    record.Desired = record.DetourHeading * pace;
                    FaceToward(record, record.Position + record.Desired);
                }
                else
                {
                    record.Desired = toGoal.Normalized() * pace;
                    FaceToward(record, record.Position + toGoal);
                }
                return;
            }

            // Arrived where he was last seen: press on a little the way he was going.
            if (record.LastSense == Sense.Sight && !record.TrailPressedOn
                && record.TrailTarget == record.Target && record.TrailHeading.LengthSquared() > 0.5f)
            {
                // Pressing on happens once per sighting, since TrailStep clears TrailPressedOn
                // when the quarry is seen again. The new LastKnown 1.5 m ahead restarts phase one
                // on the next tick.
                record.TrailPressedOn = true;
                Vector3 onward = record.LastKnown + record.TrailHeading * PressOn;
                if (habitat.CanReach(record.Position + TrailKnee, onward + TrailKnee))
                {
                    record.LastKnown = onward;
                    return;
                }
            }

            // Arrived with nowhere further to go: it looks around for SearchTime and then gives
            // up.
            record.Searching = true;
            record.OnTrail = false;
            record.StateTimer = SearchTime;
        }

        if (record.StateTimer <= 0f) { GiveUp(record); return; }

        // It looks along the trail heading when there is one, else along a direction fixed per
        // beast (rolled with tick 0); the sine sweeps the gaze ±1.4 rad around it.
        float heading = (record.TrailTarget == record.Target && record.TrailHeading.LengthSquared() > 0.5f)
            ? (float)Mathf.Atan2(-record.TrailHeading.X, -record.TrailHeading.Z)
            : (float)(WorldSeed.ToUnit(Roll(record, 0, 7)) * Mathf.Tau);
        heading += Mathf.Sin(record.StateTimer * 1.6f) * 1.4f;
        FaceToward(record, record.Position + new Vector3(-Mathf.Sin(heading), 0f, -Mathf.Cos(heading)));
    }

    /// <summary>
    /// ListenForSounds ignores sounds in these states, and Perceive keeps a locked quarry in them
    /// unless a rethink is due.
    /// </summary>
    static bool IsCommitted(AnimalState state) => state is AnimalState.Stalk
                                                              or AnimalState.Attack
                                                              or AnimalState.Flee;

    static bool FightsBack(AnimalSpecies species)
        => species.Temperament is Temperament.Defensive or Temperament.Aggressive;

    static Vector3 Approach(AnimalRecord record, Vector3 goal, float stopAt, float speed, float delta)
    {
        Vector3 toward = goal - record.Position;
        toward.Y = 0f;
        float gap = (float)toward.Length();
        // Standing on the goal gives no velocity and avoids dividing by zero.
        if (gap < 0.001f) return Vector3.Zero;

        // Ease off as it reaches its reach instead of overshooting the spot.
        float pace = Mathf.Min(speed, Mathf.Max(0f, gap - stopAt) / Mathf.Max(delta, 0.05f));
        // The pace tapers so one tick covers what is left before stopAt: gap 1.5, stopAt 1.2 and
        // delta 0.1 give 3 m/s, and delta is floored at 0.05 before the division.
        return toward / gap * pace;
    }

    static void FaceToward(AnimalRecord record, Vector3 point)
    {
        Vector3 toward = point - record.Position;
        toward.Y = 0f;
        // Goal moves only for a point off the beast's own spot; Turn faces Goal when Desired is
        // near zero.
        if (toward.LengthSquared() > 1e-4f)
        {
            record.Goal = point;
        }
    }

    /// <summary>The body takes time to swing round, as anything heavy does.</summary>
    static void Turn(AnimalRecord record, float delta)
    {
        // A moving beast turns toward where it moves, a still one toward Goal.
        Vector3 toward = record.Desired.LengthSquared() > 1e-4 ? record.Desired
                         : record.Goal - record.Position;
        toward.Y = 0f;
        if (toward.LengthSquared() < 1e-4) return;

        float wanted = (float)Mathf.Atan2(-toward.X, -toward.Z);
        // fast is 0 at rest and 1 at RunSpeed or above, and the rate shrinks to 65% at full run:
        // TurnRate 4 with delta 0.1 at full run allows 0.26 rad this tick.
        float fast = Mathf.Clamp(record.Speed / Mathf.Max(record.RunSpeed, 0.1f), 0f, 1f);

        // A run turns less well, as anything heavy at speed does.
        float rate = record.Species.TurnRate * Mathf.Lerp(1f, 0.65f, fast) * delta;

        // The difference is wrapped to [−π, π] so the turn goes the short way round, then clamped
        // to the rate, and yaw is wrapped again afterwards.
        record.Yaw += (float)Mathf.Clamp(Mathf.Wrap(wanted - record.Yaw, -Mathf.Pi, Mathf.Pi), -rate, rate);
        record.Yaw = (float)Mathf.Wrap(record.Yaw, -Mathf.Pi, Mathf.Pi);
    }
}
