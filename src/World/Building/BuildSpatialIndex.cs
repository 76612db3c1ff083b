using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Building;

/// <summary>
/// A coarse XZ grid over the builder's pieces, so a re-weld near one wall does not walk all of them.
/// </summary>
/// <remarks>
/// Snapping and weld both looked at every realized piece: fine at a dozen, not at several hundred.
/// Cells, not a tree: the index is rebuilt piece by piece on restore and never rebalanced, and a
/// fixed grid keeps that O(1) per piece where a quadtree would need the whole set to start.
/// Sits under the builder as plain data so the walk is testable without the scene.
/// </remarks>
public sealed class BuildSpatialIndex
{
    /// <summary>
    /// Cells are 4 units on X and Z, found with floor: x = 9.5 lands in cell 2, and x = -0.5 lands
    /// in cell -1, not 0.
    /// </summary>
    public const float CellSize = 4f;

    private readonly Dictionary<long, List<int>> _cells = new();
    /// <summary>
    /// This reverse map finds a piece's cell without scanning every cell. Each id sits in exactly
    /// one cell list.
    /// </summary>
    private readonly Dictionary<int, long> _cellOfPiece = new();

    public int Count => _cellOfPiece.Count;

    public void Add(int pieceId, Vector3 position)
    {
        long key = KeyOf(position);
        if (_cellOfPiece.TryGetValue(pieceId, out long old))
        {
            // Same cell means nothing to move, and adding it again would list the id twice.
            if (old == key) return;
            Remove(pieceId);
        }
        if (!_cells.TryGetValue(key, out List<int> list))
        {
            list = new List<int>();
            _cells[key] = list;
        }
        list.Add(pieceId);
        _cellOfPiece[pieceId] = key;
    }

    public bool Remove(int pieceId)
    {
        if (!_cellOfPiece.Remove(pieceId, out long key)) return false;
        if (_cells.TryGetValue(key, out List<int> list))
        {
            int at = list.IndexOf(pieceId);
            if (at >= 0)
            {
                // Swap-remove keeps this O(1) but reorders the cell, so query results come in no
                // fixed order.
                int last = list.Count - 1;
                list[at] = list[last];
                list.RemoveAt(last);
            }
            // Empty cells are dropped so the Count == 0 shortcut in the queries holds for an empty
            // index.
            if (list.Count == 0) _cells.Remove(key);
        }
        return true;
    }

    public void Clear()
    {
        _cells.Clear();
        _cellOfPiece.Clear();
    }

    /// <summary>
    /// This walks the square around the circle, so results are candidates that callers still need
    /// to distance-check.
    /// </summary>
    public void QueryRadius(Vector3 center, float radius, List<int> into)
    {
        into.Clear();
        if (_cells.Count == 0) return;
        // Example: X = 5 with radius 3 covers cells floor(0.5) = 0 through floor(2) = 2.
        int cx0 = Mathf.FloorToInt((center.X - radius) / CellSize);
        int cx1 = Mathf.FloorToInt((center.X + radius) / CellSize);
        int cz0 = Mathf.FloorToInt((center.Z - radius) / CellSize);
        int cz1 = Mathf.FloorToInt((center.Z + radius) / CellSize);
        for (int cx = cx0; cx <= cx1; cx++)
        {
            for (int cz = cz0; cz <= cz1; cz++)
            {
                // Pack keeps cz in the low 32 bits as unsigned, so a negative cz cannot spill into
                // cx's half.
                if (_cells.TryGetValue(Pack(cx, cz), out List<int> list)) into.AddRange(list);
            }
        }
    }

    /// <summary>
    /// A cellRadius of 1 covers a 3 by 3 block, and a negative radius returns nothing.
    /// </summary>
    public void QueryNeighborCells(Vector3 center, int cellRadius, List<int> into)
    {
        into.Clear();
        if (_cells.Count == 0) return;
        int cx = Mathf.FloorToInt(center.X / CellSize);
        int cz = Mathf.FloorToInt(center.Z / CellSize);
        for (int dx = -cellRadius; dx <= cellRadius; dx++)
        {
            for (int dz = -cellRadius; dz <= cellRadius; dz++)
            {
                if (_cells.TryGetValue(Pack(cx + dx, cz + dz), out List<int> list)) into.AddRange(list);
            }
        }
    }

    public void QueryRect(Rect2 area, float margin, List<int> into)
    {
        into.Clear();
        if (_cells.Count == 0) return;
        // Rect2's Y is world Z here, and Grow widens each side by margin.
        Rect2 r = area.Grow(margin);
        int cx0 = Mathf.FloorToInt(r.Position.X / CellSize);
        int cx1 = Mathf.FloorToInt((r.Position.X + r.Size.X) / CellSize);
        int cz0 = Mathf.FloorToInt(r.Position.Y / CellSize);
        int cz1 = Mathf.FloorToInt((r.Position.Y + r.Size.Y) / CellSize);
        for (int cx = cx0; cx <= cx1; cx++)
        {
            for (int cz = cz0; cz <= cz1; cz++)
            {
                if (_cells.TryGetValue(Pack(cx, cz), out List<int> list)) into.AddRange(list);
            }
        }
    }

    /// <remarks>
    /// XZ only, on purpose: pieces stacked on different floors share a cell, so a lookup finds them all.
    /// </remarks>
    public static long KeyOf(Vector3 position)
        => Pack(Mathf.FloorToInt(position.X / CellSize), Mathf.FloorToInt(position.Z / CellSize));

    /// <remarks>Exposed for the tests; a long beats allocating a struct key per lookup.</remarks>
    public static long Pack(int cx, int cz) => ((long)cx << 32) | (uint)cz;
}
