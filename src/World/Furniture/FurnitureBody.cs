using Godot;

namespace Zalteno.Core.World.Furniture;

/// <summary>
/// A piece of furniture's solid body. Walkers collide with it and the look ray meets it. It carries
/// the key of the piece it belongs to.
/// </summary>
public partial class FurnitureBody : StaticBody3D
{
    /// <summary>The furniture's own physics layer bit (value 16384).</summary>
    public const uint FurnitureLayer = 16384u;

    /// <summary>
    /// The piece's key, from its building and index. It is set once, at placement.
    /// </summary>
    public long PieceKey { get; init; }
}
