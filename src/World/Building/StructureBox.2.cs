/*
 * Immutable box placed by base point, yaw and size, with vertical and horizontal loss values.
 */
using Godot;

namespace Zalteno.Core.World.Building;

public readonly record struct StructureBox(
    Vector3 Base,
    float Yaw,
    Vector3 Size,
    float LossVertical,
    float LossHorizontal)
{
    public float Bottom => Base.Y;
    /// <summary>
    /// Base Y 2 with size Y 3 gives a top of 5.
    /// </summary>
    public float Top => Base.Y + Size.Y;
}
