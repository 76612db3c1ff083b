/*
 * Holds one frame of build-grid values that BuildGridOverlay computes and then applies.
 */
using Godot;

namespace Zalteno.Core.World.Building;

/// <summary>
/// The top-grid fields default to off, so floor-only frames can leave them out.
/// </summary>
public readonly record struct BuildGridFrame(
    Vector3 Center,
    float GridYaw,
    Vector2 GridOffset,
    float MajorStep,
    float MinorStep,
    Vector2 PieceHalfSize,
    float PieceRelativeYaw,
    bool HasTopGrid = false,
    float TopLocalY = 0f);
