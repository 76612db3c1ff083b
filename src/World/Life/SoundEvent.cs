using Godot;

namespace Zalteno.Core.World.Life;

/// <summary>
/// A sound made in the world: where, how far it carries, what kind it is, and what it is about. What a sound
/// is about is the same <see cref="Quarry"/> everything else hunts: a player, or one animal.
/// </summary>
public readonly record struct SoundEvent(
    long Serial,
    Vector3 Position,
    float Radius,
    SoundKind Kind,
    Quarry About,
    int MadeBy,
    AnimalSpecies Species);
