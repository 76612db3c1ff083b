namespace Zalteno.Core.World.Life;

using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Actor;
using Zalteno.Core.Combat;
using Zalteno.Core.Stats;
using Zalteno.Core.World;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Gen;

/// <summary>
/// How an animal finds something, and what it makes of what it finds: sight, sound,
/// smell and touch, the sounds it hears, and who it judges prey or a threat.
/// </summary>
public static partial class AnimalBrain
{
    /// <summary>
    /// Picks the single best presence it senses, updates awareness and the last known spot for it,
    /// then lets React choose a state.
    /// </summary>
    static void Perceive(AnimalRecord record, IAnimalHabitat habitat, float delta, ulong tick)
    {
        AnimalSpecies species = record.Species;

        // A calm grazer that has nothing seeking it has no business scanning for one.
        bool canHunt = species.IsHunter || species.Temperament == Temperament.Skittish;
        // A calm grazer that has a target still scans, so it keeps tracking it.
        if (!canHunt && record.Target.IsNone) return;

        Ambience ambient = habitat.AmbientAt(record.Position);

        // Only hunters and skittish grazers take sounds.
        if (canHunt) ListenForSounds(record, habitat, ambient);

        // The candidate list is reused per thread, zero garbage per tick.
        var candidates = _candidates ??= new();
        candidates.Clear();
        // Sight 20, hearing 1 and smell 10 give 32, 30 and 15, so the gather reach is 32.
        float reach = Mathf.Max(species.SightRange * 1.6f,
                      Mathf.Max(TrailReach * species.Hearing, species.SmellRange * 1.5f));
        habitat.Gather(record, reach, candidates);

        bool any = false;
        Presence best = default;
        Relation relation = Relation.None;
        Sense how = Sense.None;
        float bestScore = float.MinValue;
        float threshold = 0f;      // how quickly awareness forms, per second
        bool sawLocked = false;    // and that it was the thing it already means to kill

        // Every several seconds the whole of him is asked again.
        bool dueToRethink = HasTemper(species) && record.Temper.RethinkDue
                            && IsCommitted(record.State);
        if (dueToRethink) record.Temper.Rethought(Unit(record, tick, 23));
        // The locked quarry's bonus: 1.5 usually, the temper's margin on a rethink.
        float switchMargin = dueToRethink ? record.Temper.SwitchMargin : 1.5f;

        int        lockedIdx = -1;
        for (int i = 0; i < candidates.Count && !record.Target.IsNone; i++)
        {
            if (candidates[i].Who == record.Target) { lockedIdx = i; break; }
        }

        // Pass -1 scores the locked quarry first, so it sets the bar the rest must beat. Later
        // passes skip its index.
        for (int pass = -1; pass < candidates.Count; pass++)
        {
            int idx = pass < 0 ? lockedIdx : pass;
            if (idx < 0 || (pass >= 0 && idx == lockedIdx)) continue;

            Presence presence = candidates[idx];
            Relation judged = Relate(record, presence);
            if (judged == Relation.None) continue;

            bool locked = presence.Who == record.Target;
            float distance = (float)record.Position.DistanceTo(presence.Position);

            // What there is to want in this one, and whether the want forbids it at all.
            float interest = HasTemper(species)
                ? record.Temper.PreyWeight(KindOf(presence.Who), species.AnimalsFromAggression)
                : presence.Who.IsPlayer ? 0.25f : 0f;
            if (float.IsNegativeInfinity(interest)) continue;   // done, does not count

            // Locked with a margin of 1.5, a player with interest 0.25, at 20 m: 1.5 + 0.25 - 0.2
            // = 1.55.
            float call = (locked ? switchMargin : 0f) + interest - distance * 0.01f;
            // 4 is the top sense weight. If even touch cannot win, the sense checks are skipped.
            if (4f + call <= bestScore) continue;   // whatever it felt like, it cannot win now

            var felt = Sense.None;
            float howWell = 0f;   // awareness per second while this is what he has

            if (Senses.CanSee(habitat, record, presence, ambient, out float visibility, out float angle))
            {
                // Close in reach and in height is touch; anything else it sees is sight.
                float rise = (float)Mathf.Abs(presence.Position.Y - record.Position.Y);
                // Within body radius plus 1.8 m flat and body height plus 1.8 m of height.
                bool atHand = distance <= species.BodyRadius + 1.8f
                              && rise <= species.BodyHeight + 1.8f;

                felt = atHand ? Sense.Touch : Sense.Sight;
                // Touch adds 100 awareness per second, so one scan of 0.01 s or more fills it.
                howWell = felt == Sense.Touch ? 100f
                    : Senses.SightGain(distance, angle, presence.IsMoving);
            }
            else if (Senses.CanHear(record, presence, ambient))
            {
                felt = Sense.Hearing;
            }
            else if (Senses.CanSmell(record, presence, ambient))
            {
                felt = Sense.Smell;
            }

            if (felt == Sense.None) continue;

            // Set if the locked quarry was felt at all, even when something else outscores it.
            sawLocked |= locked;

            // The surer the sense, the more it counts toward which one wins.
            float score = call + (felt switch
            {
                Sense.Touch => 4f, Sense.Sight => 3f, Sense.Hearing => 2f, _ => 1f,
            });
            // A tie keeps the earlier one, which is the locked quarry when it is present.
            if (score <= bestScore) continue;

            any = true;
            bestScore = score;
            best = presence;
            relation = judged;
            how = felt;
            threshold = howWell;
        }

        if (!any)
        {
            record.SeesTarget = false;
            // What it no longer feels fades, and once nothing is left it stops.
            if (record.SinceSensed > MemoryGrace)
                record.Awareness = Mathf.Max(0f, record.Awareness - AwarenessDecay * delta);

            // A committed beast keeps its target even at zero awareness.
            if (record.Awareness <= 0f && !IsCommitted(record.State))
            {
                record.Target = Quarry.None;
            }
            if (record.State == AnimalState.Flee)
                record.FleeHeading = PickEscape(record, habitat, record.LastKnown);
            return;
        }

        if (best.Who != record.Target)
        {
            // The locked one is still felt and no rethink is due: keep it, and leave this scan's
            // reading unapplied.
            if (sawLocked && IsCommitted(record.State) && !dueToRethink)
                return;   // his mind is back, but he has not let go of it

            record.Target = best.Who;
            record.Awareness = 0f;
            record.SinceSensed = float.MaxValue;
            // Already closing on someone and something better just turned up: he
            // has to read the new one before he commits again.
            if (record.State is AnimalState.Stalk or AnimalState.Attack)
                BeginInvestigate(record);
        }

        // Where it thought the quarry was before this reading.
        Vector3 previousKnown = record.LastKnown;

        // The quarry's flat velocity, so a chase can lead him.
        record.LastKnownVelocity = best.Velocity with { Y = 0f };

        bool seeing = how == Sense.Sight || how == Sense.Touch;
        if (seeing)
        {
            // A sight gain of 2 per second over a 0.2 s scan adds 0.4.
            record.Awareness = Mathf.Min(1f, record.Awareness + threshold * delta);
            record.LastKnown = best.Position;
            record.SeesTarget = true;
        }
        else
        {
            // Sound or scent say roughly where, but only roughly, and never lift
            // awareness past the cap.
            float floor = how == Sense.Hearing ? 0.5f : 0.4f;
            // Awareness already full from a sighting is not pulled down to the cap.
            if (record.Awareness < 1f)
                record.Awareness = Mathf.Min(SuspicionCap,
                    Mathf.Max(record.Awareness, floor) + 0.25f * delta);

            record.LastKnown = Fuzz(record, best.Position, tick);
            record.SeesTarget = false;
        }

        record.SinceSensed = 0f;
        record.LastSense = how;

        // Somewhere the quarry has actually been goes back to being somewhere worth
        // going, however long he had been standing there for it to appear from.
        if (record.State == AnimalState.Investigate
            && record.LastKnown.DistanceSquaredTo(previousKnown) > 9f)
        {
            record.Searching = false;
            record.StateTimer = Mathf.Max(record.StateTimer, InvestigatePatience);
        }

        React(record, habitat, best, relation, how);
    }

    static void React(
        AnimalRecord record, IAnimalHabitat habitat,
        in Presence what, Relation relation, Sense sense)
    {
        AnimalSpecies species = record.Species;
        float distance = (float)record.Position.DistanceTo(what.Position);

        // Fleeing re-aims on every reading.
        if (record.State == AnimalState.Flee)
        {
            record.FleeHeading = PickEscape(record, habitat, record.LastKnown);
            return;
        }

        // Already committed: only feeling it properly matters now.
        if (record.State is AnimalState.Stalk or AnimalState.Attack) return;

        // Needs full awareness by sight or touch. Hearing and smell stop at 0.9, so they never
        // confirm.
        bool confirmed = record.Awareness >= 1f
                         && (sense == Sense.Sight || sense == Sense.Touch);

        if (relation == Relation.Prey)
        {
            // "Noticing" the quarry.
            float noticeRange = what.Who.IsPlayer
                ? Mathf.Max(species.AggroRange, 0.1f) : species.SightRange;

            // By night the menace scales how far it notices a player.
            if (what.Who.IsPlayer && !habitat.IsDaytime(record.Position))
            {
                noticeRange *= NightMenace.NoticeScale(habitat.Menace);
            }

            if (confirmed && distance <= noticeRange)
            {
                BeginStalk(record, habitat, true);
            }
            else if (record.Awareness >= InvestigateThreshold
                     && record.State != AnimalState.Investigate)
            {
                BeginInvestigate(record);
            }
        }
        else
        {
            // How far it still feels fear: a player who is hard to see scares it only
            // up close.
            float fearRange = what.Who.IsPlayer
                ? species.FleeRange * Mathf.Min(1f, what.Visibility)
                : Mathf.Max(species.FleeRange * 1.3f, 12f);

            if (confirmed && distance <= fearRange)
            {
                BeginFlee(record, habitat);
                habitat.ForEachHerdMate(record, mate =>
                    OnAlarm(mate, habitat, record.Target, record.LastKnown, false));
            }
            else if (sense == Sense.Hearing && what.Noise >= StartleNoise
                     && distance <= fearRange * 0.6f)
            {
                // Something loud close by makes it run without ever seeing why.
                BeginFlee(record, habitat);
            }
            else if (record.Awareness >= InvestigateThreshold && record.State != AnimalState.Alert)
            {
                BeginAlert(record);
            }
        }
    }
    /// <summary>
    /// Hunters and skittish grazers listen to the habitat's sounds. Each sound is taken
    /// once: <c>HeardUpTo</c> marks the last serial read.
    /// </summary>
    static void ListenForSounds(AnimalRecord record, IAnimalHabitat habitat, in Ambience ambient)
    {
        IReadOnlyList<SoundEvent> heard = habitat.Sounds;
        AnimalSpecies species = record.Species;

        for (int i = 0; i < heard.Count; i++)
        {
            SoundEvent sound = heard[i];
            // HeardUpTo moves past every sound, heard or not, so none is looked at twice.
            if (sound.Serial <= record.HeardUpTo) continue;

            record.HeardUpTo = sound.Serial;
            if (sound.MadeBy == record.Id.Packed || !Senses.CanHear(record, sound, ambient)) continue;

            // Already doing something: a sound does not pull it off.
            if (IsCommitted(record.State)) continue;

            if (species.IsHunter)
            {
                // A call only counts from its own kind.
                if (sound.Kind != SoundKind.Call || ReferenceEquals(sound.Species, species))
                {
                    Quarry about = sound.About;

                    if (about.IsAnimal)
                    {
                        // An animal subject counts only if the beast hunts that species and is not
                        // sated.
                        if (!habitat.Locate(about, out Presence wherever)
                            || wherever.Species == null || !species.Hunts(wherever.Species))
                        {
                            continue;
                        }

                        if (record.SatedTimer > 0f) continue;
                    }
                    else if (about.IsNone)
                    {
                        // With no subject, the sound is pinned on the current target, which may be
                        // none.
                        about = record.Target;
                    }

                    // Set to 0.6, above the investigate threshold, so it goes to look.
                    Fix(record, about, sound.Position, 0.6f, Sense.Hearing);
                    BeginInvestigate(record);
                }
            }
            else if (species.Temperament == Temperament.Skittish)
            {
                // Its own kind's cry for help: come and look, but not run or put your back up.
                if (sound.Kind == SoundKind.Call)
                {
                    if (sound.MadeBy >= 0 && record.State != AnimalState.Alert)
                    {
                        Fix(record, new Quarry(0, sound.MadeBy), sound.Position, 0.6f, Sense.Hearing);
                        BeginAlert(record);
                    }
                    continue;
                }

                float distance = (float)record.Position.DistanceTo(sound.Position);
                Fix(record, sound.About, sound.Position, SuspicionCap, Sense.Hearing);

                // Inside 60% of the sound's radius times its hearing it runs; farther out it
                // watches.
                if (distance <= sound.Radius * species.Hearing * 0.6f)
                {
                    BeginFlee(record, habitat);
                }
                else if (record.State != AnimalState.Alert)
                {
                    BeginAlert(record);
                }
            }
        }
    }


    /// <summary>
    /// What one species thinks of what it meets: prey, a threat, or nothing. Something
    /// without a species (a player) is prey to a hunter, a threat to a skittish grazer,
    /// and nothing to anything else.
    /// </summary>
    static Relation Relate(AnimalRecord record, in Presence presence)
    {
        AnimalSpecies species = record.Species;

        // Singled out is what singled out means in either direction, whatever the species
        // would have decided about it in the abstract.
        if (!record.Target.IsNone && presence.Who == record.Target)
        {
            // A beast that is alerting, fleeing, or neither a hunter nor a fighter treats its
            // target as a threat. Otherwise the target is prey, so a defensive grazer turns on
            // what it singled out.
            return record.State is AnimalState.Alert or AnimalState.Flee
                   || !(species.IsHunter || FightsBack(species))
                ? Relation.Threat : Relation.Prey;
        }

        if (presence.Species == null)
        {
            // A presence with no species: prey to a hunter, a threat to a skittish grazer, nothing
            // to a calm one.
            return species.IsHunter ? Relation.Prey
                : species.Temperament == Temperament.Skittish ? Relation.Threat : Relation.None;
        }

        if (presence.Who.Animal == record.Id.Packed) return Relation.None;

        // Fear is checked before hunger, so a feared species is never prey.
        if (species.Fears(presence.Species)) return Relation.Threat;

        if (species.IsHunter && record.SatedTimer <= 0f
            && (species.Hunts(presence.Species) || TurnsOnAnimals(record, presence.Species)))
        {
            return Relation.Prey;
        }

        return Relation.None;
    }

    /// <summary>
    /// Moves the spot up to a sixth of the flat distance in a direction that holds for 30 ticks. At
    /// 30 m that is up to 5 m.
    /// </summary>
    static Vector3 Fuzz(AnimalRecord record, Vector3 source, ulong tick)
    {
        float distance = Senses.Flat(record.Position, source);
        float heading = (float)(Unit(record, tick / 30, 11) * Mathf.Tau);
        float reach = Unit(record, tick / 30, 12) * (distance / 6f);
        return source + new Vector3(Mathf.Cos(heading), 0f, Mathf.Sin(heading)) * reach;
    }
}
