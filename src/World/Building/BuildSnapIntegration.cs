using Godot;

namespace Zalteno.Core.World.Building;

/// <summary>A named snap point with a local offset.</summary>
public readonly record struct BuildSnapPoint(string Label, Vector3 Local);

/// <summary>Alignment result for a build preview.</summary>
public readonly record struct BuildSnapResult(
    Vector3 Position,
    float Yaw,
    bool Snapped,
    Vector3 AnchorWorld,
    string PointLabel,
    Vector3 GridOrigin = default,
    float GridYaw = 0f,
    bool HasGridFrame = false);
