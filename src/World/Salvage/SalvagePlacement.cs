using Godot;
using Zalteno.Core.World.Gen.Features;

namespace Zalteno.Core.World.Salvage;

/// <summary>Where one salvage pile sits, which way it faces, and how much it gives up.</summary>
public readonly record struct SalvagePlacement(
    SalvageId Id,
    Vector3 Position,
    float Yaw,
    int Yield,
    LandmarkKind Kind
);
