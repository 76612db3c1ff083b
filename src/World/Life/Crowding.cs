using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Life;

/// <summary>
/// One step of spreading animals apart. Each animal looks at its neighbours and adds a push
/// away from every one that stands closer than the preferred gap of the two species. The push
/// grows as the gap shrinks, and it grows further once the two are touching.
/// </summary>
public static class Crowding
{
    /// <summary>
    /// The lowest weight of the push once two animals are touching. The weight is taken from
    /// this value up to 1 as the distance between them shrinks towards zero.
    /// </summary>
    private const float TouchingUrgency = 0.6f;
    /// <summary>
    /// Adds to push without resetting it, so the caller decides when the sum starts from zero.
    /// </summary>
    public static void Accumulate(AnimalRecord record, IReadOnlyList<AnimalRecord> neighbours, ref Vector3 push)
    {
        foreach (AnimalRecord other in neighbours)
        {
            // The neighbour list may contain this animal and may contain the dead, so both are checked here.
            if (ReferenceEquals(other, record) || other.IsDead)
            {
                continue;
            }

            float wanted = AnimalSpecies.MinimumGap(record.Species, other.Species);
            float touching = AnimalSpecies.TouchDistance(record.Species, other.Species);
            Vector3 delta = record.Position - other.Position;
            delta.Y = 0f;
            // This is the squared distance, checked against the squared gap so far neighbours skip
            // the square root.
            float gap = (float)delta.LengthSquared();
            if (gap >= wanted * wanted)
            {
                continue;
            }

            // A squared distance under 0.0001 means the two are within 0.01 of each other.
            if (gap < 0.0001f)
            {
                // The two share a position and `delta` has no direction to offer. The answer has
                // to be one direction for the *pair* -- not something each side invents on its own --
                // or the two pushes would not lead them apart.
                push += Escape(record, other);
                continue;
            }

            float actual = Mathf.Sqrt(gap);
            float weight = (wanted - actual) / wanted;
            if (actual < touching)
            {
                // With touching 1 and actual 0.5 this gives Lerp(0.6, 1, 0.5) = 0.8, kept only if
                // above the linear weight.
                weight = Mathf.Max(weight, Mathf.Lerp(TouchingUrgency, 1f, 1f - actual / touching));
            }
            push += delta / actual * weight;
        }
    }

    /// <summary>
    /// A fixed angle for the pair, read off their ids, and the two answers are opposites:
    /// the animal with the lower id goes one way and the other goes the opposite way.
    /// </summary>
    private static Vector3 Escape(AnimalRecord record, AnimalRecord other)
    {
        // Ordering the ids makes both animals of the pair compute the same angle.
        int low = Mathf.Min(record.Id.Packed, other.Id.Packed);
        int high = Mathf.Max(record.Id.Packed, other.Id.Packed);
        float angle = (float)(WorldSeed.ToUnit(WorldSeed.Mix((uint)low, (uint)high)) * System.Math.PI * 2.0);
        Vector3 away = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        return record.Id.Packed == low ? away : -away;
    }
}
