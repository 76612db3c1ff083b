using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.World.Progression;

/// <summary>
/// The journal notes that lie around the world, and where each one
/// sits.
///
/// A note is not stored anywhere. It is derived from the landmark it
/// belongs to: which note it is and where it lies both follow from the
/// landmark's kind and its centre. So every read of the world
/// reconstructs the same note in the same place, no matter when,
/// where, or how many times it is asked.
///
/// The note sits beside the cairn rather than on it, and at a
/// different angle each time. A scroll stacked on a pile of stones
/// reads as set dressing; a note lying with its edge showing from
/// under a stone reads as something that was left there and
/// forgotten.
/// </summary>
public static class LandmarkNotes
{
    /// <summary>
    /// How close the player must stand before the note accepts their
    /// interaction input.
    /// </summary>
    public const float InteractionReach = 3.5f;

    /// <summary>A stream the placement does not share with anything else.</summary>
    private const int NoteSeed = 0x4E4F54;

    /// <summary>
    /// Where the note for this landmark is.
    /// </summary>
    /// <param name="landmark">The landmark.</param>
    /// <param name="heightAt">
    /// World-space height at a world-space column, so the note can be
    /// set on the slope rather than floating above it.
    /// </param>
    /// <param name="placement">The placement when one is found.</param>
    public static bool TryPlace(
        LandmarkFeature landmark,
        System.Func<float, float, float> heightAt,
        out NotePlacement placement)
    {
        var (x, z) = landmark.Centre;

        // Rounding the centre to whole units means the same landmark always hashes the same, even
        // if its centre drifts by a fraction.
        uint noteHash = WorldSeed.Hash(NoteSeed,
            (int)Mathf.Round(x), (int)Mathf.Round(z));

        // The hash's parity picks one of the two notes, so each landmark always yields the same
        // note.
        JournalNote Pick(JournalNote awaitingCouplingKind, JournalNote otherKind)
            => noteHash % 2 == 0 ? awaitingCouplingKind : otherKind;

        JournalNote note;
        float reach;

        // A monolith site is checked before the kind, so it takes this branch whatever its kind.
        if (MonolithSites.StandsOn(landmark))
        {
            note = Pick(JournalCatalog.FirstSpire, JournalCatalog.ProtocolInit);
            reach = 12.8f;
        }
        else if (landmark.Kind == LandmarkKind.Altar)
        {
            note = Pick(JournalCatalog.ArchitectLedger, JournalCatalog.RhythmOfSurvival);
            reach = 7.5f;
        }
        else if (landmark.Kind == LandmarkKind.Outpost)
        {
            note = Pick(JournalCatalog.SanityErosion, JournalCatalog.HorizonSignal);
            reach = 6.0f;
        }
        else
        {
            note = Pick(JournalCatalog.Awakening, JournalCatalog.SanctuaryPlateau);
            reach = 5.0f;
        }

        // Salts 1 and 2 give the angle and the yaw their own draws, apart from the unsalted hash
        // that picks the note.
        float angle = (float)(WorldSeed.ToUnit(WorldSeed.Hash(NoteSeed,
            (int)Mathf.Round(x), (int)Mathf.Round(z), 1)) * Mathf.Tau);

        // This value is scaled to a full turn and used as the note's yaw, so it varies
        // independently of where the note sits around the landmark.
        float sateliteReach = (float)(WorldSeed.ToUnit(WorldSeed.Hash(NoteSeed,
            (int)Mathf.Round(x), (int)Mathf.Round(z), 2)) * Mathf.Tau);

        // With reach 5 and angle 0 the note lies at (x + 5, z), beside the cairn rather than on
        // it.
        float noteX = x + Mathf.Cos(angle) * reach;
        float noteZ = z + Mathf.Sin(angle) * reach;

        // The small lift keeps the note just above the sampled ground height.
        placement = new NotePlacement(
            Id: NoteId.From(x, z, 0),
            NoteIdString: note.Id,
            Position: new Vector3(noteX, heightAt(noteX, noteZ) + 0.05f, noteZ),
            Yaw: sateliteReach,
            Kind: landmark.Kind,
            Title: note.Title);
        return true;
    }

    /// <summary>
    /// Every note whose landmark centre lies within
    /// <paramref name="radius"/> of a column, in the world field.
    /// </summary>
    public static void Near(
        TerrainField field,
        float x,
        float z,
        float radius,
        System.Func<float, float, float> heightAt,
        List<NotePlacement> into)
    {
        float radiusSquared = radius * radius;

        foreach (TerrainFeature feature in field.Features.Enumerate(x, z, radius))
        {
            if (feature is not LandmarkFeature landmark) continue;
            if (!TryPlace(landmark, heightAt, out NotePlacement placement)) continue;

            float dx = (float)(placement.Position.X - x);
            float dz = (float)(placement.Position.Z - z);
            // The filter uses the note's own position, which lies up to its reach away from the
            // landmark centre.
            if (dx * dx + dz * dz > radiusSquared) continue;

            into.Add(placement);
        }
    }

    /// <summary>
    /// The nearest note to a column, or null if none lies within
    /// <paramref name="radius"/>.
    /// </summary>
    public static NotePlacement? Nearest(
        TerrainField field,
        float x,
        float z,
        float radius,
        System.Func<float, float, float> heightAt)
    {
        float radiusSquared = radius * radius;
        NotePlacement? best = null;

        foreach (TerrainFeature feature in field.Features.Enumerate(x, z, radius))
        {
            if (feature is not LandmarkFeature landmark) continue;
            if (!TryPlace(landmark, heightAt, out NotePlacement placement)) continue;

            float dx = (float)(placement.Position.X - x);
            float dz = (float)(placement.Position.Z - z);
            float distance = dx * dx + dz * dz;

            if (distance > radiusSquared) continue;

            // Shrinking the bound makes each later note beat the best only when it is no farther,
            // so on a tie the later one wins.
            radiusSquared = distance;
            best = placement;
        }

        return best;
    }
}
