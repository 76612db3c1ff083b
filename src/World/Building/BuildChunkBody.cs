using System.Collections.Generic;
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.World.Building;

/// <summary>
/// One chunk of build-piece collision on layer <c>64</c>; the world-static layer (1) joins
/// the mask. Each piece's <see cref="CollisionShape3D"/> children are added by
/// <see cref="BuildShapes"/> in chunk-local coordinates. Window pieces also get a glass slab
/// on a separate child body.
/// Predicted removal disables the pieces' collision AND the glass body's; a verified remove
/// frees them.
/// </summary>
[GlobalClass, ScriptPath("res://Core/World/Building/BuildChunkBody.cs")]
public sealed partial class BuildChunkBody : StaticBody3D
{
    private StaticBody3D? _glassBody;

    public Vector2I Chunk { get; init; }

    public int PieceCount => _shapesOfPiece.Count;

    // Both directions of the piece↔shape association: shape instance id → piece (the raycast's
    // collider exposes shape indices, not nodes — resolved via ShapeFindOwner), and
    // piece → its shapes (predict/remove act on ALL of a piece's shapes, not just the
    // one the raycast hit).
    private readonly Dictionary<ulong, int> _pieceOfShape = new();
    private readonly Dictionary<int, List<CollisionShape3D>> _shapesOfPiece = new();

    // The window glass slab per piece on its own glazing layer; disabled in lockstep with
    // a remove's shapes.
    private readonly Dictionary<int, CollisionShape3D> _glassOfPiece = new();

    public BuildChunkBody()
    {
        CollisionLayer = 64u;
        // 65 is this body's own layer (64) plus world-static (1).
        CollisionMask = 65u;
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;
    }

    public void AddPiece(int pieceId, ItemDefinition item, Transform3D localAt)
    {
        // A repeated add for the same id is ignored, and the first piece's shapes stay.
        if (_shapesOfPiece.ContainsKey(pieceId)) return;
        var kind = BuildKinds.Of(item);
        // Shapes are found as the children appended after this count, so Colliders must add its
        // CollisionShape3D nodes directly to this body. The glass is added only after this scan,
        // so it never joins the piece's shape list.
        int before = GetChildCount();
        BuildShapes.Colliders(this, kind, item.WorldSize, localAt);
        var shapes = new List<CollisionShape3D>(Mathf.Max(1, GetChildCount() - before));
        for (int i = before; i < GetChildCount(); i++)
            if (GetChild(i) is CollisionShape3D cs)
            {
                _pieceOfShape[cs.GetInstanceId()] = pieceId;
                shapes.Add(cs);
            }
        _shapesOfPiece[pieceId] = shapes;
        if (BuildKinds.IsWindow(kind))
            AddWindowGlass(pieceId, kind, item.WorldSize, localAt);
    }

    /// <summary>The window piece's glass slab — its own static body on the glazing
    /// layer (<c>4096</c>), the glazing band's box.</summary>
    private void AddWindowGlass(int pieceId, BuildKind kind, Vector3 size, Transform3D localAt)
    {
        // One glass body is created lazily and shared by every window in the chunk.
        if (_glassBody == null)
        {
            _glassBody = new StaticBody3D
            {
                Name = "Glass",
                CollisionLayer = 4096u,
                CollisionMask = 0,
                PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off,
            };
            AddChild(_glassBody);
        }
        var (thickness, bottom, height) = BuildShapes.GlazingOf(kind, size);
        var shape = new CollisionShape3D
        {
            Shape = new BoxShape3D { Size = new Vector3(thickness, height, size.Z) },
            Transform = localAt * new Transform3D(Basis.Identity,
                new Vector3(0f, bottom + height * 0.5f, 0f)),
        };
        _glassBody.AddChild(shape);
        _glassOfPiece[pieceId] = shape;
    }

    public bool RemovePiece(int pieceId)
    {
        bool had = false;
        if (_shapesOfPiece.Remove(pieceId, out var shapes))
        {
            had = true;
            foreach (var cs in shapes)
            {
                // Ids are unmapped before freeing, so a later lookup cannot resolve to a freed
                // shape.
                _pieceOfShape.Remove(cs.GetInstanceId());
                // Inside the tree the disable is deferred, because Godot can reject shape state
                // changes while physics queries flush. The node is then freed at frame end.
                if (IsInstanceValid(cs)) { if (IsInsideTree()) cs.SetDeferred(CollisionShape3D.PropertyName.Disabled, true); cs.QueueFree(); }
            }
        }
        // Glass dies with its piece — the same deferred two-step as the shapes above.
        if (_glassOfPiece.Remove(pieceId, out var glass) && IsInstanceValid(glass))
        { if (IsInsideTree()) glass.SetDeferred(CollisionShape3D.PropertyName.Disabled, true); glass.QueueFree(); }
        // True only when the piece had shapes; removing glass alone returns false.
        return had;
    }

    /// <summary>Ghost a piece: disable its shapes (they stay in the tree — raycasts won't
    /// hit them). Verified removal = <see cref="RemovePiece"/>.</summary>
    public void PredictDown(int pieceId)
    {
        // An unknown id does nothing. The shapes stay registered, so a later RemovePiece still
        // frees them and PieceOfShape still resolves them.
        if (_shapesOfPiece.TryGetValue(pieceId, out var shapes))
        {
            bool inTree = IsInsideTree();
            foreach (var cs in shapes)
                if (IsInstanceValid(cs))
                {
                    // Deferred inside the tree, a direct set outside it.
                    if (inTree) cs.SetDeferred(CollisionShape3D.PropertyName.Disabled, true);
                    else cs.Disabled = true;
                }
        }
        // The window's own hole: the glass ghosts with the pieces.
        if (_glassOfPiece.TryGetValue(pieceId, out var glass) && IsInstanceValid(glass))
        { if (IsInsideTree()) glass.SetDeferred(CollisionShape3D.PropertyName.Disabled, true); else glass.Disabled = true; }
    }

    public bool HasPiece(int pieceId) => _shapesOfPiece.ContainsKey(pieceId);

    /// <summary>Resolve a raycast's collider shape index to the piece that owns it.
    /// False when the ray hit some other owner on this body, or a stale index.</summary>
    public bool PieceOfShape(int shapeIndex, out int pieceId)
    {
        pieceId = 0;
        if (shapeIndex < 0) return false;
        uint owner = ShapeFindOwner(shapeIndex);
        var cs = ShapeOwnerGetOwner(owner) as CollisionShape3D;
        // Shapes not registered to a piece have no entry, so the lookup fails.
        return cs != null && _pieceOfShape.TryGetValue(cs.GetInstanceId(), out pieceId);
    }
}
