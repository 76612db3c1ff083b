using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Towns;

/// <summary>
/// One building of a town.
///
/// It is a single <see cref="StaticBody3D"/> with a child
/// <see cref="CollisionShape3D"/> per piece: the main body is one shape, every
/// extension block another. Each piece can be told apart by walking up from a
/// shape to its owner, which is a <b>stable</b> handle - a shape index is not.
///
/// A piece that is not standing is kept out of the physics world by
/// disabling its shapes (<see cref="SetStanding"/>), not by deactivating the
/// body.
/// </summary>
public sealed partial class TownBody : StaticBody3D
{
    /// <summary>Which building this is.</summary>
    public int BuildingId { get; init; }

    /// <summary>
    /// Keyed by the shape node's instance id, which stays the same while shape indices shift as
    /// shapes are added or removed.
    /// </summary>
    private readonly Dictionary<ulong, int> _pieceOfShape = new();
    private readonly Dictionary<int, List<CollisionShape3D>> _shapesOfPiece = new();

    /// <summary>
    /// Tags every shape child from <paramref name="firstChild"/> on with its
    /// piece, so a hit shape can be put back together later.
    /// </summary>
    public void Tag(int piece, int firstChild)
    {
        // Children before firstChild are left alone, so earlier pieces keep their tags.
        for (int i = firstChild; i < GetChildCount(); i++)
        {
            if (GetChild(i) is not CollisionShape3D shape) continue;

            _pieceOfShape[shape.GetInstanceId()] = piece;

            if (!_shapesOfPiece.TryGetValue(piece, out var onPiece))
            {
                onPiece = new List<CollisionShape3D>();
                _shapesOfPiece[piece] = onPiece;
            }
            onPiece.Add(shape);
        }
    }

    /// <summary>
    /// Which piece a shape of this body belongs to, if any.
    /// </summary>
    /// <remarks>
    /// Reached from a shape index. Godot hands a shape as an index into
    /// <b>this</b> body's shape table, so <see cref="CollisionObject3D.ShapeFindOwner"/> can turn
    /// it into a shape owner id - and
    /// <see cref="CollisionObject3D.ShapeOwnerGetOwner"/> brings back the
    /// <see cref="CollisionShape3D"/> node, the stable thing we tagged. The
    /// detour exists because this API doesn't hand over the shape <b>node</b>,
    /// or anything that reaches it directly.
    /// </remarks>
    public bool PieceOfShape(int shapeIndex, out int piece)
    {
        piece = -1;
        if (shapeIndex < 0) return false;

        uint owner = ShapeFindOwner(shapeIndex);
        // An owner that is not a CollisionShape3D was never tagged, so it belongs to no piece.
        if (ShapeOwnerGetOwner(owner) is not CollisionShape3D shape) return false;

        // On a miss, TryGetValue sets piece to 0, not -1, so only the return value tells whether a
        // piece was found.
        return _pieceOfShape.TryGetValue(shape.GetInstanceId(), out piece);
    }

    /// <summary>
    /// Turns a piece's shapes on or off - whether the physics world can see it
    /// at all.
    /// </summary>
    /// <remarks>
    /// Inside the tree it is changed with <see cref="GodotObject.SetDeferred"/>: the body
    /// belongs to a physics world, and those may not be touched while a
    /// physics query is running.
    /// </remarks>
    public void SetStanding(int piece, bool standing)
    {
        // A piece that was never tagged has nothing to switch.
        if (!_shapesOfPiece.TryGetValue(piece, out var shapes))
        {
            return;
        }

        // Already out of the tree, there is no physics world to upset.
        bool deferred = IsInsideTree();

        foreach (CollisionShape3D shape in shapes)
        {
            // A shape freed since it was tagged is skipped rather than touched.
            if (!GodotObject.IsInstanceValid(shape)) continue;

            if (deferred)
            {
                // A standing piece has its shapes enabled, hence the negation.
                shape.SetDeferred(CollisionShape3D.PropertyName.Disabled, !standing);
            }
            else
            {
                shape.Disabled = !standing;
            }
        }
    }
}
