using Godot;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.World.Life;

/// <summary>
/// What a blow, a herd-mate's alarm, a lure, a herding call, or a camp close by does to
/// a mind that was doing something else.
/// </summary>
public static partial class AnimalBrain
{
    /// <summary>
    /// Dread starts inside 45 m past the camp's inner 16 m.
    /// </summary>
    const float CampDreadReach = 45f;
    /// <summary>
    /// Within 8 m past the inner 16 m, a beast always bolts.
    /// </summary>
    const float CampPanicReach = 8f;

    /// <summary>
    /// Pain is an alarm: the attacker is known exactly, and the animal will run from it
    /// or answer it according to what it is.
    /// </summary>
    public static void OnDamaged(AnimalRecord record, IAnimalHabitat habitat,
                                 Quarry from, Vector3 fromPosition)
    {
        if (record.IsDead) return;

        // The attacker's spot is exact: full awareness, by touch.
        Fix(record, from, fromPosition, 1f, Sense.Touch);
        if (HasTemper(record.Species))
        {
            record.Temper.Provoke(float.NaN);
        }

        // Defensive or aggressive species turn on the attacker without calling for help. The rest
        // run.
        if (FightsBack(record.Species))
            BeginStalk(record, habitat, false);
        else
            BeginFlee(record, habitat);

        // The rest of the herd hears the hit and either goes or comes looking, by nature.
        habitat.ForEachHerdMate(record, mate =>
            OnAlarm(mate, habitat, from, fromPosition, true));
    }

    /// <summary>
    /// News from another animal of the same herd: something was hit, or seen, and where.
    /// A hunter comes, a skittish one runs, a calm one looks.
    /// </summary>
    public static void OnAlarm(AnimalRecord record, IAnimalHabitat habitat,
                               Quarry about, Vector3 at, bool attacked)
    {
        // A fleeing or striking mate ignores alarms.
        if (record.IsDead
            || record.State is AnimalState.Flee or AnimalState.Attack)
        {
            return;
        }

        // Already on that one: restarting would gain nothing.
        if (record.State == AnimalState.Stalk && record.Target == about) return;

        AnimalSpecies species = record.Species;

        // A hunter always comes. A defensive beast comes only when the herd was struck.
        if (species.IsHunter || (attacked && species.Temperament == Temperament.Defensive))
        {
            Fix(record, about, at, 1f, Sense.Alarm);
            BeginStalk(record, habitat, false);
            return;
        }

        // Skittish ones run. A calm one runs too if the herd was struck.
        if (species.Temperament == Temperament.Skittish || attacked)
        {
            Fix(record, about, at, SuspicionCap, Sense.Alarm);
            BeginFlee(record, habitat);
            return;
        }

        Fix(record, about, at, SuspicionCap, Sense.Alarm);
        BeginAlert(record);
    }

    /// <summary>
    /// A beast drawn to a sound. It does not yet know why, so it goes to look.
    /// </summary>
    public static void OnLured(AnimalRecord record, Quarry about, Vector3 at, float patience)
    {
        if (record.IsDead || record.State is AnimalState.Stalk or AnimalState.Attack or AnimalState.Flee)
        {
            return;
        }

        Fix(record, about, at, SuspicionCap, Sense.Hearing);
        BeginInvestigate(record);
        // How long it keeps looking has to outlast the lure.
        record.StateTimer = Mathf.Max(record.StateTimer, patience);
    }

    /// <summary>
    /// A call to move with the herd. It is not an order, it is somewhere to go: only a
    /// beast with no quarry that is resting, grazing, wandering or investigating takes it.
    /// </summary>
    public static void OnHerded(AnimalRecord record, Vector3 goal, float patience)
    {
        // Only a beast with no quarry that is idle, grazing, wandering or investigating takes the
        // call.
        if (record.IsDead || !record.Target.IsNone
            || record.State is not (AnimalState.Idle or AnimalState.Graze
                                    or AnimalState.Wander or AnimalState.Investigate))
        {
            return;
        }

        record.State = AnimalState.Wander;
        record.Goal = goal;
        // Keeps a longer remaining timer if it has one.
        record.StateTimer = Mathf.Max(record.StateTimer, patience);
        record.Searching = false;
    }

    /// <summary>
    /// Near a camp a beast may lose its nerve: it drops whatever it was after and runs
    /// from the camp's centre, the more likely the closer it is.
    /// </summary>
    static void CampDread(AnimalRecord record, IAnimalHabitat habitat, ulong tick)
    {
        if (record.State == AnimalState.Flee) return;

        WorldRuntime runtime = WorldRuntime.Current;
        if (runtime == null
            || !CampSites.TryAt(runtime.Field, (float)record.Position.X, (float)record.Position.Z,
                                CampDreadReach, out CampSite camp))
        {
            return;
        }

        // Distance from the camp centre less 16 m. A beast 30 m from the centre is 14 m past.
        float past = (float)(new Vector2(record.Position.X - camp.Centre.X,
                                         record.Position.Z - camp.Centre.Z).Length() - 16d);
        float chance = CampDreadChance(past);
        if (chance <= 0f || Unit(record, tick, 23) >= chance) return;

        // Drops its quarry and flees from the camp centre at its own height.
        record.Target = Quarry.None;
        record.SeesTarget = false;
        record.LastKnown = new Vector3(camp.Centre.X, record.Position.Y, camp.Centre.Z);
        BeginFlee(record, habitat);
    }

    /// <summary>
    /// How likely a beast this far out is to bolt: certain within
    /// <see cref="CampPanicReach"/>, fading to nothing at <see cref="CampDreadReach"/>.
    /// </summary>
    public static float CampDreadChance(float past)
    {
        if (past <= CampPanicReach) return 1f;
        if (past >= CampDreadReach) return 0f;

        // A quadratic fade: 26.5 m past gives a fade of 0.5 and a chance of 0.25.
        float fade = 1f - (past - CampPanicReach) / (CampDreadReach - CampPanicReach);
        return fade * fade;
    }
}
