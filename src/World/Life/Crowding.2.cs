using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Life;

/// <summary>
/// Keeps one animal off the others, without their goals knowing about each other.
/// </summary>
/// <remarks>
/// Distance is measured on the horizontal plane only; height differences are ignored.
/// </remarks>
public static class Crowding
{
    /// <summary>
    /// The least urgency for animals closer than their touch distance; see <c>TouchDistance</c>.
    /// </summary>
    private const float TouchingUrgency = 0.6f;

    /// <summary>
    /// Adds to <paramref name="push"/> the way to move <paramref name="record"/> away from
    /// every living animal in <paramref name="neighbours"/> that is closer than the minimum
    /// gap between their species. The closer the pair, the stronger the push.
    /// </summary>
    public static void Accumulate(AnimalRecord record, IReadOnlyList<AnimalRecord> neighbours, ref Vector3 push)
    {
        foreach (AnimalRecord other in neighbours)
        {
            if (ReferenceEquals(other, record) || other.IsDead)
            {
                continue;
            }

            // The push only acts inside the minimum gap between the two species; touching is the
            // smaller, more urgent range.
            float reach = AnimalSpecies.MinimumGap(record.Species, other.Species);
            float touching = AnimalSpecies.TouchDistance(record.Species, other.Species);

            Vector3 away = record.Position - other.Position;
            // Height is dropped so an animal on a slope above another is still pushed sideways,
            // never up or down.
            away.Y = 0f;
            float squared = away.LengthSquared();
            if (squared >= reach * reach)
            {
                continue;
            }

            // Below 0.01 units apart the direction would divide by almost zero.
            if (squared < 0.0001f)
            {
                // Sitting on the same spot: there is no direction to push along, so pick one.
                push += Escape(record, other);
                continue;
            }

            float distance = Mathf.Sqrt(squared);
            // Falls off linearly: at a reach of 4 and a distance of 1, the strength is 0.75.
            float between = (reach - distance) / reach;

            // The ask getting more urgent as two close in past touching distance.
            if (distance < touching)
            {
                // With a touch distance of 2 and a distance of 1, the lerp gives 0.8, so the push
                // is never weaker than 0.6 once touching.
                between = Mathf.Max(between, Mathf.Lerp(TouchingUrgency, 1f, 1f - distance / touching));
            }

            // Unit direction times strength, so each neighbour adds at most about 1 to the push.
            push += away / distance * between;
        }
    }

    /// <summary>
    /// A direction for one of two animals that are sitting on the same place. Arbitrary on
    /// purpose: there is no better one to give. The angle comes from both animals' ids, not
    /// from which one is doing the moving, so the two of them are pushed opposite ways.
    /// </summary>
    private static Vector3 Escape(AnimalRecord record, AnimalRecord other)
    {
        // Ordering the ids makes the angle the same from both sides of the pair.
        int low = Mathf.Min(record.Id.Packed, other.Id.Packed);
        int high = Mathf.Max(record.Id.Packed, other.Id.Packed);
        float angle = WorldSeed.ToUnit(WorldSeed.Mix((uint)low, (uint)high)) * Mathf.Tau;
        Vector3 direction = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));

        // The other one of the pair goes exactly the other way.
        return record.Id.Packed == low ? direction : -direction;
    }
}
