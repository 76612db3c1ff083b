/*
 * Keeps structure footprints as yawed rectangles padded by Margin, keyed by id, and answers
 * whether a point lies inside any of them. Each Add or Remove rebuilds a bucket index from
 * scratch: each footprint is listed in every 4 m cell its bounding square touches. The new index
 * then replaces the old one as a single snapshot. Covers reads that snapshot once, so one lookup
 * never mixes two indexes.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Foliage;

/// Rotated footprints of placed structures, bucketed on a coarse grid so that
/// foliage can tell whether a point lies inside one.
public static class FoliageClearings
{
    /// <summary>
    /// Padding added to each half-extent, so each footprint grows 0.35 m on every side.
    /// </summary>
    private const float Margin = 0.35f;
    private const float Bucket = 4f;

    private static readonly Dictionary<int, Footprint> Footprints = new();

    private static volatile Snapshot _snapshot = Snapshot.Empty;

    public static bool Covers(float x, float z)
    {
        var snapshot = _snapshot;
        // Finds the point's 4 m cell. A point in a cell with no listed footprint is uncovered
        // without any rectangle test.
        if (snapshot.Buckets.Count == 0
            || !snapshot.Buckets.TryGetValue((Cell(x), Cell(z)), out var held))
            return false;
        foreach (var footprint in held)
            if (footprint.Holds(x, z)) return true;
        return false;
    }

    public static Rect2 Add(int id, Vector3 position, Vector3 size, float yaw)
    {
        var footprint = new Footprint(
            new Vector2(position.X, position.Z),
            new Vector2(size.X * 0.5f + Margin, size.Z * 0.5f + Margin),
            MathF.Cos(yaw), MathF.Sin(yaw));
        // Adding an id that is already present replaces its footprint.
        Footprints[id] = footprint;
        Rebuild();
        return footprint.Bounds;
    }

    public static Rect2? Remove(int id)
    {
        // An unknown id returns null and skips the rebuild.
        if (!Footprints.Remove(id, out var footprint)) return null;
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
        var lists = new Dictionary<(int, int), List<Footprint>>();
        foreach (var footprint in Footprints.Values)
        {
            var bounds = footprint.Bounds;
            // The range is inclusive and Cell floors, so -0.5 m falls in cell -1, not 0.
            for (int cy = Cell(bounds.Position.Y); cy <= Cell(bounds.End.Y); cy++)
            for (int cx = Cell(bounds.Position.X); cx <= Cell(bounds.End.X); cx++)
            {
                if (!lists.TryGetValue((cx, cy), out var held))
                    lists[(cx, cy)] = held = new List<Footprint>();
                held.Add(footprint);
            }
        }
        // The lists are copied into arrays so the published snapshot is never mutated by a later
        // rebuild.
        var buckets = new Dictionary<(int, int), Footprint[]>(lists.Count);
        foreach (var (cell, held) in lists)
            buckets[cell] = held.ToArray();
        _snapshot = new Snapshot(buckets);
    }

    private static int Cell(float metres) => (int)MathF.Floor(metres / Bucket);

    private readonly record struct Footprint(Vector2 Centre, Vector2 Half, float Cos, float Sin)
    {
        public bool Holds(float x, float z)
        {
            float dx = x - Centre.X, dz = z - Centre.Y;
            // Rotates the point's offset into the footprint's own frame by the yaw, then tests it
            // against the half-extents.
            float lx = dx * Cos - dz * Sin, lz = dx * Sin + dz * Cos;
            return MathF.Abs(lx) <= Half.X && MathF.Abs(lz) <= Half.Y;
        }

        public Rect2 Bounds
        {
            get
            {
                // The half-diagonal bounds the rectangle at any yaw: half (2.35, 1.35) gives a
                // reach of about 2.71 m.
                float reach = Half.Length();
                return new Rect2(Centre.X - reach, Centre.Y - reach, reach * 2f, reach * 2f);
            }
        }
    }

    private sealed class Snapshot(Dictionary<(int, int), Footprint[]> buckets)
    {
        public readonly Dictionary<(int, int), Footprint[]> Buckets = buckets;
        public static readonly Snapshot Empty = new(new());
    }
}
