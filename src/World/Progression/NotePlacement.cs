using Godot;
using Zalteno.Core.World.Gen.Features;

namespace Zalteno.Core.World.Progression;

/// <summary>Where a landmark's journal note lies, and which note it is.</summary>
public readonly record struct NotePlacement(
    NoteId Id,
    string NoteIdString,
    Vector3 Position,
    float Yaw,
    LandmarkKind Kind,
    string Title);
