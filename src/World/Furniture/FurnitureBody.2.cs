using Godot;

namespace Zalteno.Core.World.Furniture;

/// <summary>
/// The blocking body of a piece of furniture, tagged with the key of its piece.
/// </summary>
public partial class FurnitureBody : StaticBody3D
{
    /// <summary>
    /// Layer bit 15 in Godot's one-based numbering; bodies carry this and layer 1.
    /// </summary>
    public const uint FurnitureLayer = 1u << 14;

    /// <summary>
    /// Packed from building id and piece index, identifying the piece this body blocks for.
    /// </summary>
    public long PieceKey { get; init; }
}
