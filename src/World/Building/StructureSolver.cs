/*
 * Works out how well each placed building piece is held up, as a support value where 1 means it
 * stands on terrain. Pieces on the ground, or given external support, are seeded first. Support
 * then spreads through touching pieces, and each hop loses the held piece's vertical or horizontal
 * loss, unless an iron or stone holder passes on full support. Solve and SolveIsland recompute a
 * whole set of pieces. SupportFor, SupportForLocal and TransferSupport score one candidate,
 * PropagateIncrease pushes a rise through a shared dictionary using a BuildSpatialIndex, and
 * CollectComponents gathers connected pieces. Contact and clash tests treat footprints as rotated
 * rectangles in plan (X/Z), checked with separating axes plus a vertical band.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;

namespace Zalteno.Core.World.Building;

public static class StructureSolver
{
    /// <summary>
    /// Supports at or below this count as none: they are never queued or passed on, and
    /// single-piece queries return 0 for them.
    /// </summary>
    public const float MinSupport = 0.001f;

    /// <summary>
    /// A piece counts as grounded if its bottom is at most this far above the highest sampled
    /// ground height.
    /// </summary>
    public const float GroundTolerance = 0.25f;

    /// <summary>
    /// Vertical gap allowed for a resting contact; also the footprint growth used for side and
    /// diagonal contact.
    /// </summary>
    public const float ContactTolerance = 0.1f;

    /// <summary>
    /// Pieces must sink into each other by more than this, both vertically and in plan, before
    /// Overlaps treats them as clashing.
    /// </summary>
    public const float OverlapAllowance = 0.08f;

    /// <summary>
    /// The shared area must exceed this fraction of the smaller footprint; for a 4x4 piece that is
    /// 3.2 square units.
    /// </summary>
    public const float SharedFootprintAllowance = 0.2f;

    /// <summary>
    /// Grid cell edge for BuildNeighbours. Because it searches ±2 cells, every base within 8 units
    /// along each axis is inspected.
    /// </summary>
    private const float CellSize = 4f;

    /// <summary>
    /// Returns one support per box, index-aligned with boxes. Each piece ends with the best value
    /// it can reach over any path of touching pieces.
    /// </summary>
    public static float[] Solve(IReadOnlyList<StructureBox> boxes, Func<float, float, float> groundAt, Func<StructureBox, float>? externalSupport = null)
    {
        int count = boxes.Count;
        float[] supports = new float[count];
        bool[] settled = new bool[count];
        List<int>[] neighbours = BuildNeighbours(boxes);
        PriorityQueue<int, float> queue = new();

        for (int i = 0; i < count; ++i)
        {
            // External support is consulted only for pieces not already grounded.
            float seed = IsGrounded(boxes[i], groundAt) ? 1f : 0f;
            if (seed < 1f && externalSupport is not null)
                seed = Mathf.Max(seed, externalSupport(boxes[i]));
            if (seed > MinSupport)
            {
                supports[i] = seed;
                queue.Enqueue(i, -seed);
            }
        }

        // Max-first Dijkstra. The queue is a min-heap, so priorities are negated and the strongest
        // support is dequeued first. A settled piece is reopened if a full-support holder raises it.
        while (queue.TryDequeue(out int id, out float priority))
        {
            if (settled[id]) continue;
            float current = -priority;
            // A stronger offer replaced this entry after it was queued, so this queued value is
            // outdated.
            if (current < supports[id]) continue;
            settled[id] = true;
            foreach (int next in neighbours[id])
            {
                // A settled neighbour already at 1 or more cannot gain anything, so it is skipped.
                if (settled[next] && supports[next] >= 1f) continue;
                float offered = Offer(boxes[next], boxes[id], supports[id]);
                if (offered > supports[next] && offered > MinSupport)
                {
                    supports[next] = offered;
                    // Iron and stone holders pass on 1 whatever their own value, so a settled
                    // piece can still rise. Clearing the flag lets it spread the new value. For
                    // example, a wood beam settled at 0.4 can later receive 1 from a stone block
                    // reached at 0.3.
                    settled[next] = false;
                    queue.Enqueue(next, -offered);
                }
            }
        }

        return supports;
    }

    /// <summary>
    /// Scores a candidate that is not yet in boxes; supports must be index-aligned with boxes. The
    /// best offer from any touching supported piece wins.
    /// </summary>
    public static float SupportFor(StructureBox candidate, IReadOnlyList<StructureBox> boxes, IReadOnlyList<float> supports, Func<float, float, float> groundAt)
    {
        if (IsGrounded(candidate, groundAt)) return 1f;
        float best = 0f;
        for (int i = 0; i < boxes.Count; ++i)
            if (supports[i] > MinSupport && Touches(candidate, boxes[i]))
                best = Mathf.Max(best, Offer(candidate, boxes[i], supports[i]));
        return best > MinSupport ? best : 0f;
    }

    /// <summary>
    /// Same scoring as SupportFor, but only the listed ids are checked. Ids missing from either
    /// dictionary are skipped.
    /// </summary>
    public static float SupportForLocal(StructureBox candidate, IReadOnlyList<int> nearbyIds, IReadOnlyDictionary<int, StructureBox> boxes, IReadOnlyDictionary<int, float> supports, Func<float, float, float> groundAt)
    {
        if (IsGrounded(candidate, groundAt)) return 1f;
        float best = 0f;
        for (int i = 0; i < nearbyIds.Count; i++)
        {
            int id = nearbyIds[i];
            if (!supports.TryGetValue(id, out float support) || support <= MinSupport) continue;
            if (!boxes.TryGetValue(id, out StructureBox other)) continue;
            if (Touches(candidate, other))
                best = Mathf.Max(best, Offer(candidate, other, support));
        }
        return best > MinSupport ? best : 0f;
    }

    /// <summary>
    /// Spreads the effect of addedId gaining support to its neighbours. Values are only raised
    /// here, never lowered.
    /// </summary>
    public static void PropagateIncrease(int addedId, float initialSupport, BuildSpatialIndex spatial, IReadOnlyDictionary<int, StructureBox> boxes, Dictionary<int, float> supports)
    {
        // This is written before the early exit, so a weak or unknown piece still gets its entry.
        supports[addedId] = initialSupport;
        if (initialSupport <= MinSupport || !boxes.ContainsKey(addedId)) return;
        PriorityQueue<int, float> queue = new();
        List<int> buffer = new(32);
        queue.Enqueue(addedId, -initialSupport);

        while (queue.TryDequeue(out int id, out float priority))
        {
            float delivered = -priority;
            // Skips queue entries that a later, larger raise has superseded, allowing for tiny
            // float error.
            if (!supports.TryGetValue(id, out float current) || delivered < current - 1e-6f) continue;
            if (!boxes.TryGetValue(id, out StructureBox source)) continue;
            // The spatial index supplies candidates near the source base; each one must still pass
            // Touches before it receives an offer.
            spatial.QueryNeighborCells(source.Base, 2, buffer);
            for (int i = 0; i < buffer.Count; ++i)
            {
                int next = buffer[i];
                if (next == id || !boxes.TryGetValue(next, out StructureBox target) || !Touches(source, target)) continue;
                float offered = Offer(target, source, delivered);
                // Requiring a gain above 1e-5 stops rounding-sized gains from requeueing pieces
                // over and over.
                if (offered > supports.GetValueOrDefault(next) + 1e-5f && offered > MinSupport)
                {
                    supports[next] = offered;
                    queue.Enqueue(next, -offered);
                }
            }
        }
    }

    /// <summary>
    /// Breadth-first walk over touching pieces. The list is cleared and then filled in visit order.
    /// Seeds that are absent from boxes or repeated are dropped.
    /// </summary>
    public static void CollectComponents(IEnumerable<int> seedIds, BuildSpatialIndex spatial, IReadOnlyDictionary<int, StructureBox> boxes, List<int> into)
    {
        into.Clear();
        HashSet<int> seen = [];
        Queue<int> frontier = new();
        List<int> buffer = new(32);
        foreach (int id in seedIds)
            if (boxes.ContainsKey(id) && seen.Add(id)) frontier.Enqueue(id);

        while (frontier.Count > 0)
        {
            int id = frontier.Dequeue();
            into.Add(id);
            StructureBox source = boxes[id];
            spatial.QueryNeighborCells(source.Base, 2, buffer);
            for (int i = 0; i < buffer.Count; ++i)
            {
                int next = buffer[i];
                if (seen.Contains(next)) continue;
                if (!boxes.TryGetValue(next, out StructureBox target) || !Touches(source, target)) continue;
                // A piece is marked seen when it is enqueued, so each piece enters the queue only
                // once.
                seen.Add(next);
                frontier.Enqueue(next);
            }
        }
    }

    /// <summary>
    /// Support a single holder would give: 0 when the holder is too weak or the two pieces do not
    /// touch.
    /// </summary>
    public static float TransferSupport(StructureBox held, StructureBox holder, float holderSupport)
    {
        if (holderSupport <= MinSupport || !Touches(held, holder)) return 0f;
        return Offer(held, holder, holderSupport);
    }

    /// <summary>
    /// Copies the boxes named in ids into a local array so Solve's indices line up with positions
    /// in ids. The results overwrite those entries.
    /// </summary>
    public static void SolveIsland(IReadOnlyList<int> ids, IReadOnlyDictionary<int, StructureBox> boxes, Func<float, float, float> groundAt, Dictionary<int, float> supports, Func<StructureBox, float>? externalSupport = null)
    {
        int count = ids.Count;
        if (count == 0) return;
        StructureBox[] local = new StructureBox[count];
        for (int i = 0; i < count; ++i) local[i] = boxes[ids[i]];
        float[] solved = Solve(local, groundAt, externalSupport);
        for (int i = 0; i < count; ++i) supports[ids[i]] = solved[i];
    }

    public static bool Overlaps(StructureBox a, StructureBox b)
    {
        // Near-identical placement: bases within 0.2 (squared distance 0.04) and |sin| of the yaw
        // difference under 0.12, about 7 degrees. Because sine is used, a half-turned copy matches
        // as well.
        if (a.Kind == b.Kind)
        {
            float delta = Mathf.Abs(Mathf.Sin(a.Yaw - b.Yaw));
            if (a.Base.DistanceSquaredTo(b.Base) < 0.04f && delta < 0.12f)
                return true;
        }
        if (!SameOverlapFamily(a.Kind, b.Kind)) return false;
        // Roof pieces laid at clearly different angles are allowed to cross.
        if (BuildKinds.IsRoof(a.Kind) && BuildKinds.IsRoof(b.Kind) &&
            Mathf.Abs(Mathf.Sin(a.Yaw - b.Yaw)) >= 0.12f)
            return false;
        float tallAllowance = OverlapAllowance;
        // Each piece must reach more than 0.16 into the other. Example: a spans 0 to 3 and b
        // starts at 2.9, so 2.92 <= 2.98 and they do not clash.
        if (a.Top - tallAllowance <= b.Bottom + tallAllowance || b.Top - tallAllowance <= a.Bottom + tallAllowance)
            return false;
        // Shrinks each footprint by 0.08 per side, so pieces placed edge to edge pass.
        if (!FootprintsOverlap(a, b, -tallAllowance))
            return false;
        float shared = SharedFootprint(a, b);
        float smallerArea = (float)Mathf.Min(a.Size.X * a.Size.Z, b.Size.X * b.Size.Z);
        // Once the earlier tests pass, a zero-area footprint counts as overlapping.
        return smallerArea <= 0f || shared > SharedFootprintAllowance * smallerArea;
    }

    private static bool SameOverlapFamily(BuildKind a, BuildKind b)
    {
        if (a == b) return true;
        if (IsWallFamily(a) && IsWallFamily(b)) return true;
        if (IsDeckFamily(a) && IsDeckFamily(b)) return true;
        return false;
    }

    private static bool IsWallFamily(BuildKind kind)
    {
        return kind switch
        {
            BuildKind.Wall or BuildKind.Doorway or BuildKind.Palisade or BuildKind.Window or
                BuildKind.WideWindow or BuildKind.GateFrame or BuildKind.Arch => true,
            _ => false,
        };
    }

    private static bool IsDeckFamily(BuildKind kind)
    {
        return kind is BuildKind.Foundation or BuildKind.Floor;
    }

    /// <summary>
    /// Intersection area of the footprints in plan (X/Z), convex polygon∩polygon.
    /// </summary>
    public static float SharedFootprint(StructureBox a, StructureBox b)
    {
        // Clips a's rectangle against b's four edge half-planes, then measures the polygon left.
        // Each clip can add one vertex, so 8 slots cover a quad cut four times.
        Span<Vector2> a_poly = stackalloc Vector2[8];
        Span<Vector2> b_poly = stackalloc Vector2[8];
        Vector2[] corners = Footprint(a, 1f);
        a_poly[0] = corners[0];
        a_poly[1] = corners[1];
        // Footprint lists the corners crosswise, so the last two are swapped to walk around the
        // perimeter.
        a_poly[2] = corners[3];
        a_poly[3] = corners[2];
        int count = 4;
        Vector2 origin = new(b.Base.X, b.Base.Z);
        Span<Vector2> axes = stackalloc Vector2[4]
        {
            AxisX(b.Yaw), -AxisX(b.Yaw), AxisZ(b.Yaw), -AxisZ(b.Yaw),
        };
        Span<float> offsets = stackalloc float[4]
        {
            (float)(b.Size.X * 0.5f), (float)(b.Size.X * 0.5f), (float)(b.Size.Z * 0.5f), (float)(b.Size.Z * 0.5f),
        };
        for (int plane = 0; plane < 4 && count > 0; plane++)
        {
            Vector2 axis = axes[plane];
            float limit = offsets[plane];
            int produced = 0;
            for (int i = 0; i < count; i++)
            {
                Vector2 end = a_poly[i];
                Vector2 start = a_poly[(i + count - 1) % count];
                // Positive or zero means the point lies within b's half-extent along this axis.
                float start_side = (float)(limit - (start - origin).Dot(axis));
                float end_side = (float)(limit - (end - origin).Dot(axis));
                bool start_in = start_side >= 0f;
                bool end_in = end_side >= 0f;
                if (start_in != end_in && produced < b_poly.Length)
                    b_poly[produced++] = start.Lerp(end, start_side / (start_side - end_side));
                if (end_in && produced < b_poly.Length)
                    b_poly[produced++] = end;
            }
            count = produced;
            // The clipped polygon becomes the input for the next plane.
            b_poly[..produced].CopyTo(a_poly);
        }
        float area = 0f;
        for (int i = 0; i < count; i++)
        {
            Vector2 p = a_poly[i];
            Vector2 q = a_poly[(i + 1) % count];
            // Shoelace sum. Two axis-aligned 2x2 squares offset by 1 in X clip to a 1x2 polygon of
            // area 2.
            area += (float)(p.X * q.Y - q.X * p.Y);
        }
        return Mathf.Abs(area) * 0.5f;
    }

    public static bool Touches(StructureBox a, StructureBox b)
    {
        // Pieces separated vertically by more than ContactTolerance cannot touch.
        if (a.Bottom > b.Top + ContactTolerance || b.Bottom > a.Top + ContactTolerance) return false;
        bool resting = RestsOn(a, b) || RestsOn(b, a);
        if (resting)
        {
            bool diagonal = IsDiagonalContact(a.Kind) || IsDiagonalContact(b.Kind);
            // Stacked pieces must overlap by more than 0.02 per side, so meeting only at an edge
            // does not count. Roof and beam kinds sit at angles and get 0.1 of slack instead.
            return FootprintsOverlap(a, b, diagonal ? ContactTolerance : -0.02f);
        }
        return FootprintsOverlap(a, b, ContactTolerance);
    }

    private static bool IsDiagonalContact(BuildKind kind)
    {
        return kind switch
        {
            BuildKind.RoofSlope or BuildKind.RoofRidge or BuildKind.RoofOCorner or
                BuildKind.RoofICorner or BuildKind.RoofOverhang or BuildKind.RoofCrest or
                BuildKind.BeamAngle or BuildKind.Beam => true,
            _ => false,
        };
    }

    /// <summary>
    /// Example: upper bottom at 3.05 and lower top at 3.0 gives a 0.05 gap, which is within 0.1, so
    /// upper rests on lower.
    /// </summary>
    public static bool RestsOn(StructureBox upper, StructureBox lower)
    {
        return Mathf.Abs(upper.Bottom - lower.Top) <= ContactTolerance;
    }

    /// <summary>
    /// A holder with support passes on 1 when it is iron holding any non-iron piece, or stone
    /// holding wood or iron. Otherwise it passes on its own value minus the held piece's loss, e.g.
    /// 1 with a LossVertical of 0.2 gives 0.8, and another such hop gives 0.6.
    /// </summary>
    public static float Offer(StructureBox held, StructureBox holder, float holderSupport)
    {
        if (holderSupport <= MinSupport) return 0f;
        if (holder.Material == StructureMaterial.Iron && held.Material != StructureMaterial.Iron)
            return 1f;
        if (holder.Material == StructureMaterial.Stone && held.Material is StructureMaterial.Wood or StructureMaterial.Iron)
            return 1f;
        return holderSupport - Loss(held, holder);
    }

    private static float Loss(StructureBox held, StructureBox holder)
    {
        return RestsOn(held, holder) ? held.LossVertical : held.LossHorizontal;
    }

    public static bool IsGrounded(StructureBox box, Func<float, float, float> groundAt)
    {
        float required = float.NegativeInfinity;
        // Samples the ground at the corners of a 90% footprint and at the base, then compares
        // against the highest sample. A null groundAt counts as height 0.
        Vector2[] corners = Footprint(box, 0.9f);
        foreach (Vector2 corner in corners)
            required = Mathf.Max(required, groundAt?.Invoke((float)corner.X, (float)corner.Y) ?? 0f);
        required = Mathf.Max(required, groundAt?.Invoke((float)box.Base.X, (float)box.Base.Z) ?? 0f);
        return box.Bottom <= required + GroundTolerance;
    }

    /// <summary>
    /// Buckets bases by cell, then tests each piece only against buckets within ±2 cells. The j
    /// &lt;= i skip tests each pair once and adds it to both lists.
    /// </summary>
    private static List<int>[] BuildNeighbours(IReadOnlyList<StructureBox> boxes)
    {
        List<int>[] result = new List<int>[boxes.Count];
        Dictionary<(int X, int Z), List<int>> cells = [];
        for (int i = 0; i < boxes.Count; ++i)
        {
            result[i] = [];
            (int x, int z) cell = CellOf(boxes[i].Base);
            if (!cells.TryGetValue(cell, out var bucket))
                cells[cell] = bucket = [];
            bucket.Add(i);
        }
        for (int i = 0; i < boxes.Count; ++i)
        {
            (int x, int z) cell = CellOf(boxes[i].Base);
            for (int dx = -2; dx <= 2; ++dx)
            for (int dz = -2; dz <= 2; ++dz)
            {
                if (!cells.TryGetValue((cell.x + dx, cell.z + dz), out var bucket)) continue;
                foreach (int j in bucket)
                {
                    if (j <= i || !Touches(boxes[i], boxes[j])) continue;
                    result[i].Add(j);
                    result[j].Add(i);
                }
            }
        }
        return result;
    }

    private static (int X, int Z) CellOf(Vector3 at)
    {
        // Floor keeps negative coordinates in the lower cell: x = -0.5 gives cell -1, not 0.
        return (Mathf.FloorToInt(at.X / CellSize), Mathf.FloorToInt(at.Z / CellSize));
    }

    /// <summary>
    /// Separating-axis test on both rectangles' local axes. grow widens each half-extent (negative
    /// shrinks it), and a gap on any one axis means no overlap.
    /// </summary>
    private static bool FootprintsOverlap(StructureBox a, StructureBox b, float grow)
    {
        Span<Vector2> axes = stackalloc Vector2[4]
        {
            AxisX(a.Yaw), AxisZ(a.Yaw), AxisX(b.Yaw), AxisZ(b.Yaw),
        };
        Vector2 a_origin = new(a.Base.X, a.Base.Z);
        Vector2 b_origin = new(b.Base.X, b.Base.Z);
        foreach (Vector2 axis in axes)
        {
            float distance = (float)Mathf.Abs((b_origin - a_origin).Dot(axis));
            float radius = Radius(a, axis) + Radius(b, axis) + 2f * grow;
            // A distance exactly equal to the summed radii counts as apart.
            if (distance >= radius) return false;
        }
        return true;
    }

    private static float Radius(StructureBox box, Vector2 axis)
    {
        // Half-width of the rotated rectangle projected onto axis.
        return (float)(Mathf.Abs(AxisX(box.Yaw).Dot(axis)) * box.Size.X * 0.5f + Mathf.Abs(AxisZ(box.Yaw).Dot(axis)) * box.Size.Z * 0.5f);
    }

    /// <summary>
    /// Plan-space local axes: at yaw 0, AxisX is (1,0) and AxisZ is (0,1). They stay perpendicular
    /// unit vectors for any yaw.
    /// </summary>
    private static Vector2 AxisX(float yaw) { return new Vector2(Mathf.Cos(yaw), -Mathf.Sin(yaw)); }

    private static Vector2 AxisZ(float yaw) { return new Vector2(Mathf.Sin(yaw), Mathf.Cos(yaw)); }

    private static Vector2[] Footprint(StructureBox box, float scale)
    {
        Vector2 x = AxisX(box.Yaw) * box.Size.X * 0.5f * scale;
        Vector2 z = AxisZ(box.Yaw) * box.Size.Z * 0.5f * scale;
        Vector2 origin = new(box.Base.X, box.Base.Z);
        // Corner order is +x+z, +x-z, -x+z, -x-z; SharedFootprint relies on this order.
        return [origin + x + z, origin + x - z, origin - x + z, origin - x - z];
    }
}
