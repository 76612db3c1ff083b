/*
 * Static 3D physics body that carries a building id and a stove height.
 */
using Godot;

namespace Zalteno.Core.World.Towns;

[GlobalClass]
public sealed partial class StoveBody : StaticBody3D
{
    public int BuildingId { get; init; }
    /// <summary>
    /// Init-only, so it can't change after creation; defaults to 0.95 when unset.
    /// </summary>
    public float StoveHeight { get; init; } = 0.95f;
}
