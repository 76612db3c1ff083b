using Godot;
using Zalteno.Core.World.Gen.Features;

namespace Zalteno.Core.World.Progression;

/// <summary>
/// A <see cref="JournalNote"/> placed in the world: where it lies, which way
/// it is turned, and the landmark it marks. Pure data, so the terrain can
/// mark the ground and the HUD can answer <c>E</c> from the same answer.
/// </summary>
public readonly record struct NotePlacement(
    NoteId Id, string NoteIdString, Vector3 Position,
    float Yaw, LandmarkKind Kind, string Title);
