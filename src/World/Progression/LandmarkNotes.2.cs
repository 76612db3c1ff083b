using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.World.Progression;

/// <summary>
/// Deterministic placement of journal notes on landmarks. Score 3.8 added
/// notes but never anywhere a player would find one: no KeyNeedle anchored
/// to a Monolith, no SubTip on Ruin F, no Sim On the Sanctuary plateau —
/// only a 0.4% roll next to a wreck.
///
/// This answers two questions from one place:
/// <list type="bullet">
///   <item><c>NoteMarkers</c> asks which notes to raise tips for;</item>
///   <item><c>InteractionResolver</c> asks what is under the player's feet.</item>
/// </list>
/// Both are built every frame, so they must agree on where a note is.
///
/// A note is placed beside its landmark rather than on top of it, so that
/// standing inside a Monolith does not mean standing inside six prompts.
/// </summary>
public static class LandmarkNotes {
    /// <summary>Horizontal range within which <c>E</c> will open a note.</summary>
    public const float InteractionReach = 3.5f;

    private const int NoteSeed = 0x4E4F54; // "NOT"

    /// <summary>Places the note, if this landmark owes its presence one.</summary>
    public static bool TryPlace(LandmarkFeature landmark,
                                Func<float, float, float> heightAt,
                                out NotePlacement placement) {
        // The note, angle and yaw all come from the landmark centre rounded to whole units, so the
        // same landmark gives the same placement on every call. Two landmarks whose centres round
        // to the same point share all three.
        var (x, z) = landmark.Centre;
        uint h = WorldSeed.Hash(NoteSeed, Mathf.RoundToInt(x), Mathf.RoundToInt(z));

        JournalNote note;
        float setOffSm;
        // Checked before the Kind tests, so a Monolith site gets a Pillar note whatever its Kind.
        if (MonolithSites.StandsOn(landmark)) {
            // The two earlier Pillars mark where it all began. Which of them
            // depends on which site this is.
            note  = (h & 1) == 0 ? JournalCatalog.FirstSpire : JournalCatalog.ProtocolInit;
            // Set-off is the distance from the centre. A larger landmark needs the note further
            // out so the note lies beside it, not inside it.
            setOffSm = 12.8f;
        }
        else if (landmark.Kind == LandmarkKind.Ruin) {
            note  = (h & 1) == 0 ? JournalCatalog.ArchitectLedger : JournalCatalog.RhythmOfSurvival;
            setOffSm = 7.5f;
        }
        else if (landmark.Kind == LandmarkKind.Outpost) {
            note  = (h & 1) == 0 ? JournalCatalog.SanityErosion : JournalCatalog.HorizonSignal;
            setOffSm = 6f;
        }
        else {
            // Geometry has no story-level landmark yet.
            note  = (h & 1) == 0 ? JournalCatalog.Awakening : JournalCatalog.SanctuaryPlateau;
            setOffSm = 5f;
        }

        // Extra salts 1 and 2 keep the angle and the yaw independent of each other and of the note
        // choice, though all share one position.
        float ang = WorldSeed.ToUnit(WorldSeed.Hash(NoteSeed,
                    Mathf.RoundToInt(x), Mathf.RoundToInt(z), 1)) * Mathf.Tau;

        // With setOffSm 5 and an angle of a quarter turn, the note lands at (x, z + 5).
        float nx = x + Mathf.Cos(ang) * setOffSm;
        float nz = z + Mathf.Sin(ang) * setOffSm;
        // Height is sampled where the note lies, not at the centre, so it rests on the ground
        // beneath it.
        float ny = heightAt(nx, nz) + 0.05f;

        float yaw = WorldSeed.ToUnit(WorldSeed.Hash(NoteSeed,
                    Mathf.RoundToInt(x), Mathf.RoundToInt(z), 2)) * Mathf.Tau;

        placement = new NotePlacement(
            NoteId.From(x, z), note.Id, new Vector3(nx, ny, nz),
            yaw, landmark.Kind, note.Title);
        return true;
    }

    /// <summary>
    /// Every note whose landmark lies within <paramref name="radius"/> of
    /// the point. Features outside the column's ring are simply not asked.
    /// </summary>
    public static void Near(TerrainField field, float x, float z,
                            float radius, Func<float, float, float> heightAt,
                            List<NotePlacement> into) {
        float r2 = radius * radius;
        // Appends to into and never clears it, so the caller empties it between calls.
        foreach (var feature in field.Features.Enumerate(x, z, radius)) {
            if (feature is not LandmarkFeature lm) continue;
            if (!TryPlace(lm, heightAt, out var placement)) continue;

            float dx = placement.Position.X - x, dz = placement.Position.Z - z;
            // The radius test uses the note's position, not the landmark centre.
            if (dx * dx + dz * dz > r2) continue;

            into.Add(placement);
        }
    }

    /// <summary>The nearest note within reach of <c>E</c>, if any.</summary>
    public static NotePlacement? Nearest(TerrainField field, float x, float z,
                                         float radius, Func<float, float, float> heightAt) {
        // Starting at radius squared means nothing beyond radius is taken. Null comes back when no
        // note qualifies.
        float best = radius * radius;
        NotePlacement? nearest = null;
        foreach (var feature in field.Features.Enumerate(x, z, radius)) {
            if (feature is not LandmarkFeature lm) continue;
            if (!TryPlace(lm, heightAt, out var placement)) continue;

            float dx = placement.Position.X - x, dz = placement.Position.Z - z;
            float d2 = dx * dx + dz * dz;
            // Equal distances do not skip, so a later note at the same range replaces an earlier
            // one.
            if (d2 > best) continue;

            best = d2;
            nearest = placement;
        }
        return nearest;
    }
}
