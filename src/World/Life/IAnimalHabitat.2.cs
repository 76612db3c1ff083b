using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Core;

namespace Zalteno.Core.World.Life;

/// <summary>
/// What a creature needs from the world in order to live — a slant of ground to
/// stand on, a light to live by, the other beasts for company. Implementing this
/// is the whole of what a world has to provide to have creatures in it, which is
/// why the same population runs under the server and under the editor.
///
/// What a creature does not need: an avatar body, a tree, a terrain tile, the
/// file that wrote any of those down. It asks the habitat, and the habitat
/// knows.
/// </summary>
public interface IAnimalHabitat
{
    /// <summary>Ground level at (x, z).</summary>
    float Height(float x, float z);

    /// <summary>
    /// Ambience is looked up per position, so two animals in the same field can get different
    /// light.
    /// </summary>
    Ambience AmbientAt(Vector3 position);

    /// <summary>Every record worth considering within <paramref name="radius"/>
    /// of an animal of <paramref name="record"/>'s kind.</summary>
    void Gather(AnimalRecord record, float radius, List<Presence> into);

    /// <summary>Where an avatar is — or false if it is nowhere the field can be
    /// reached, in which case the animal never hears of it.</summary>
    bool Locate(Quarry who, out Presence presence);

    /// <summary>Whatever has been heard, fading.</summary>
    IReadOnlyList<SoundEvent> Sounds { get; }

    /// <summary>
    /// The sound names the animal that made it and the avatar it concerns, so listeners can tell
    /// who made it and what it is about.
    /// </summary>
    void MakeSound(Vector3 position, float radius, SoundKind kind, Quarry about, AnimalRecord madeBy);

    /// <summary>
    /// Both herd queries take the animal itself, so each answer can be worked out relative to that
    /// animal's own kind and field.
    /// </summary>
    Vector3 HerdCentre(AnimalRecord record);
    Vector3 Separation(AnimalRecord record);

    /// <summary>Visits every other animal of this one's own kind in the same
    /// field.</summary>
    void ForEachHerdMate(AnimalRecord record, System.Action<AnimalRecord> visit);

    /// <summary>Comes down on the target. False if there was nothing
    /// there to hit.</summary>
    bool Strike(AnimalRecord record, Quarry target);

    /// <summary>Nearest section piece within <paramref name="radius"/>, 0 for
    /// none.</summary>
    int NearestBuildPiece(Vector3 position, float radius) => 0;

    /// <summary>Damage to a section piece.</summary>
    void StrikeBuilding(AnimalRecord record, int pieceId) { }

    /// <summary>
    /// Has an empty default body, so a world that never calls it leaves its creatures unharmed by
    /// sun; an implementation that damages them has to override this.
    /// </summary>
    void ApplySunDamage(AnimalRecord record, float damage) { }
}
