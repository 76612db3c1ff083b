using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Footprints that trees and fallen logs must never be planted on.
/// </summary>
/// <remarks>
/// Each piece reports a box, turned by its yaw and widened by thirty-five
/// centimetres all round. The boxes are bucketed on a four-metre grid, so a
/// scatter asking about one point tests only the few that could hold it.
/// </remarks>
public static class FoliageClearings
{
    /// <summary>
    /// The yaw turns the box as a whole, so a point is tested by rotating it into the box's own
    /// axes rather than by turning the corners.
    /// </summary>
    private readonly record struct Footprint(Vector2 Centre, Vector2 Half, float Cos, float Sin)
    {
        public bool Holds(float x, float z)
        {
            float dx = (float)(x - Centre.X);
            float dz = (float)(z - Centre.Y);
            // X of Half is checked along the yaw and Y across it; both already include the margin.
            float along = dx * Cos - dz * Sin;
            float across = dx * Sin + dz * Cos;
            return Mathf.Abs(along) <= Half.X && Mathf.Abs(across) <= Half.Y;
        }

        public Rect2 Bounds
        {
            get
            {
                // A circle round the footprint, so the square holds it at any yaw.
                float reach = (float)Half.Length();
                return new Rect2(Centre.X - reach, Centre.Y - reach, reach * 2f, reach * 2f);
            }
        }
    }

    private const float Margin = 0.35f;

    /// <summary>Square on which footprints are bucketed before the scatter asks them anything.</summary>
    private const float Bucket = 4f;

    private sealed class Snapshot(Dictionary<(int, int), Footprint[]> buckets)
    {
        /// <summary>What the scatters test, replaced whole when a footprint moves.</summary>
        public readonly Dictionary<(int X, int Z), Footprint[]> Buckets = buckets;

        public static readonly Snapshot Empty = new(new Dictionary<(int, int), Footprint[]>());
    }

    private static readonly Dictionary<int, Footprint> Footprints = new();

    /// <summary>Replaced whole, so a reader never sees a half-built map.</summary>
    static volatile Snapshot _snapshot = Snapshot.Empty;

    /// <summary>true if the ground may not be planted on at (x, z).</summary>
    public static bool Covers(float x, float z)
    {
        // Read once, so a rebuild during the query cannot mix two maps.
        var snap = _snapshot;
        if (snap.Buckets.Count == 0)
        {
            return false;
        }

        // One bucket is enough: Rebuild files each footprint under every cell its bounds touch.
        if (!snap.Buckets.TryGetValue((Cell(x), Cell(z)), out var holds))
        {
            return false;
        }

        foreach (var footprint in holds)
        {
            if (footprint.Holds(x, z))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Sets a piece's footprint; returns the square of ground it covers.</summary>
    /// <remarks>
    /// <paramref name="size"/> is the piece's extent. The Y of the size is left
    /// out: the question is about trees and logs, not about what a foot is worth.
    /// </remarks>
    public static Rect2 Add(int id, Vector3 position, Vector3 size, float yaw)
    {
        var footprint = new Footprint(
            Centre: new Vector2(position.X, position.Z),
            Half: new Vector2(
                size.X * 0.5f + Margin,
                size.Z * 0.5f + Margin),
            Cos: Mathf.Cos(yaw),
            Sin: Mathf.Sin(yaw));

        // An id already present is overwritten, so adding again moves the piece.
        Footprints[id] = footprint;
        // Every change rebuilds the whole map, so the cost grows with the number of pieces.
        Rebuild();
        return footprint.Bounds;
    }

    /// <summary>Forgets a piece; returns what it covered, so the caller can say what to redraw.</summary>
    public static Rect2? Remove(int id)
    {
        if (!Footprints.Remove(id, out var footprint))
        {
            return null;
        }

        Rebuild();
        return footprint.Bounds;
    }

    public static void Clear()
    {
        Footprints.Clear();
        _snapshot = Snapshot.Empty;
    }

    private static void Rebuild()
    {
        var map = new Dictionary<(int, int), List<Footprint>>();
        foreach (var footprint in Footprints.Values)
        {
            var bounds = footprint.Bounds;
            // Both ends are inclusive: bounds from 3 to 9 metres fill cells 0, 1 and 2.
            for (int row = Cell((float)bounds.Position.Y); row <= Cell((float)bounds.End.Y); row++)
            {
                for (int col = Cell((float)bounds.Position.X); col <= Cell((float)bounds.End.X); col++)
                {
                    if (!map.TryGetValue((col, row), out var holds))
                    {
                        map[(col, row)] = holds = new List<Footprint>();
                    }
                    holds.Add(footprint);
                }
            }
        }
        var buckets = new Dictionary<(int, int), Footprint[]>(map.Count);
        foreach (var (cell, holds) in map)
        {
            buckets[cell] = holds.ToArray();
        }
        // Built off to the side and published in one write; the arrays are not touched again.
        _snapshot = new Snapshot(buckets);
    }

    /// <summary>
    /// Floor rather than a cast, so -0.5 lands in cell -1 and not in cell 0 beside 0.5.
    /// </summary>
    private static int Cell(float metres) => (int)Mathf.Floor(metres / Bucket);
}
