/*
 * Decides whether another creature counts as food, and keeps the fields that record the current
 * quarry. Fix and Forget write those target fields, BeginStalk puts the record into Stalk and can
 * rouse the herd, and StepAggression feeds each beast's spread of the species' base aggression
 * into its temper every tick.
 */
using Godot;
using Zalteno.Core.Actor.Mind;

namespace Zalteno.Core.World.Life;

/// <summary>
/// How one creature decides another is food, and how it fixes on a quarry and lets
/// go of one.
/// </summary>
public static partial class AnimalBrain
{
    public static bool HasTemper(AnimalSpecies species)
        => species.IsHunter && species.AggressionBase > 0f;

    static bool TurnsOnAnimals(AnimalRecord record, AnimalSpecies other)
        => HasTemper(record.Species) && !ReferenceEquals(other, record.Species)
           && record.Temper.TakesAnimals(record.Species.AnimalsFromAggression);

    static PreyKind KindOf(Quarry who) => who.Peer > 0 ? PreyKind.Player
        : who.Peer < 0 ? PreyKind.Bot : PreyKind.Animal;

    static void StepAggression(AnimalRecord record, IAnimalHabitat habitat, float delta)
    {
        AnimalSpecies species = record.Species;
        if (!HasTemper(species)) return;

        // Spread moves the base by up to 0.15 either way: base 0.6 with Spread 0.9 gives 0.6 + 0.4
        // × 0.3 = 0.72, then the result is clamped to [0, 1].
        float level = Godot.Mathf.Clamp(
            species.AggressionBase + (Spread(record) - 0.5f) * 0.3f,
            0f, 1f);
        record.Temper.Settle(level, delta, record.SeesTarget,
                             !habitat.IsDaytime(record.Position), Spread(record));
    }

    /// <summary>A per-beast value in [0, 1), keyed on its id.</summary>
    static float Spread(AnimalRecord record)
        => (unchecked((uint)(record.Id.Packed * -1640531535)) % 1000) / 1000f;

    static void Fix(AnimalRecord record, Quarry who, Vector3 at, float awareness, Sense sense)
    {
        // A different quarry starts its awareness from zero, so the Max below yields exactly the
        // new value; the same quarry keeps whichever awareness is higher.
        if (who != record.Target)
        {
            record.Awareness = 0f;
        }

        record.Target = who;
        record.LastKnown = at;
        record.LastKnownVelocity = Vector3.Zero;
        record.Awareness = Mathf.Max(record.Awareness, awareness);
        record.SinceSensed = 0f;
        record.LastSense = sense;
    }

    static void Forget(AnimalRecord record)
    {
        record.Target = Quarry.None;
        record.Awareness = 0f;
        record.SeesTarget = false;
        record.Searching = false;
        // MaxValue makes every "sensed recently" test fail until something is sensed again.
        record.SinceSensed = float.MaxValue;
        record.UnreachableTimer = 0f;
    }

    static void BeginStalk(AnimalRecord record, IAnimalHabitat habitat, bool call)
    {
        record.State = AnimalState.Stalk;
        record.StateTimer = 0f;
        record.Searching = false;

        if (!call) return;

        // Mates hear this as an alarm with no blow struck, so only hunters join the stalk;
        // skittish mates flee and the rest turn alert.
        habitat.ForEachHerdMate(record, mate =>
            OnAlarm(mate, habitat, record.Target, record.LastKnown, false));

        if (record.Species.CallRadius > 0f)
        {
            habitat.MakeSound(record.Position, record.Species.CallRadius,
                              SoundKind.Call, record.Target, record);
        }
    }
}
