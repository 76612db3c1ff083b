using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Building;

/// <summary>One yawed box of structural material.</summary>
/// <param name="Base">Centre of the bottom face.</param>
/// <param name="Size">X wide, Y tall, Z deep (the BoxMesh layout).</param>
/// <param name="Yaw">Rotation about Y in radians.</param>
/// <param name="LossVertical">Support this box loses when it rests on top of
/// the box that holds it.</param>
/// <param name="LossHorizontal">Support this box loses when it only touches the
/// box that holds it from the side.</param>
public readonly record struct StructureBox(
    Vector3 Base, Vector3 Size, float Yaw, float LossVertical, float LossHorizontal)
{
    public float Top => Base.Y + Size.Y;
    public float Bottom => Base.Y;
}

/// <summary>Support for loaded structures.
///
/// Every element has an integrity ∈ (0,1]: 1 at the ground, falling along
/// contacts by a per-joint loss. An element's support is the best, over the
/// things it touches, of their integrity minus its loss. An element nothing
/// supports collapses.
///
/// The same bottleneck test ([method SupportFor]) judges a blueprint before
/// it is built, so a placement that would fail can be refused up front.</summary>
public static class StructureSolver
{
    /// <summary>Integrity below which a structure no longer counts as holding
    /// its span up, and collapses.</summary>
    public const float MinSupport = 0.001f;

    /// <summary>How close above the ground a box's bottom must be for it to
    /// count as standing on the ground.</summary>
    public const float GroundTolerance = 0.25f;

    /// <summary>Two boxes within this of touching still count as touching, so
    /// a floor laid exactly on top of a wall connects.</summary>
    public const float ContactTolerance = 0.1f;

    /// <summary>How far two boxes may interpenetrate without counting as
    /// overlapping. Grid-snapped placement can leave one a fraction of a
    /// centimetre into its neighbour — a float error, not a collision — and
    /// treating that as an overlap would reject every legal build ghost.</summary>
    public const float OverlapAllowance = 0.08f;

    private const float CellSize = 4f;

    /// <summary>Integrity of every box, solved as a max-bottleneck Dijkstra up
    /// from the ground: an edge carries support from an element to a box it
    /// touches, minus the held box's loss.</summary>
    public static float[] Solve(IReadOnlyList<StructureBox> boxes, Func<float, float, float> groundAt)
    {
        var count = boxes.Count;
        var supports = new float[count];
        var done = new bool[count];
        var neighbours = BuildNeighbours(boxes);
        var queue = new PriorityQueue<int, float>();

        for (var i = 0; i < count; i++)
            if (IsGrounded(boxes[i], groundAt))
            {
                supports[i] = 1f;
                // PriorityQueue dequeues the smallest priority first, so integrity is negated to
                // take the strongest box first. That is what makes this a max-bottleneck search
                // rather than a shortest-path one.
                queue.Enqueue(i, -1f);
            }

        while (queue.TryDequeue(out var at, out var priority))
        {
            // Once a box is dequeued at its best value, no later path can raise it, so it is never
            // expanded twice.
            if (done[at]) continue;
            // A box can be queued several times as its support rises. Entries whose value is below
            // the box's current support are outdated and are dropped here.
            if (-priority < supports[at]) continue; // stale
            done[at] = true;
            foreach (var next in neighbours[at])
            {
                if (done[next]) continue;
                // next is the held box and at is its holder, so the loss is next's own. Example: a
                // grounded footing at 1 holds a post with LossVertical 0.1, giving 0.9. A beam
                // beside the post with LossHorizontal 0.3 then gets 0.6.
                var candidate = supports[at] - Loss(boxes[next], boxes[at]);
                // Values at or below MinSupport are never stored. Such a box keeps 0 and counts as
                // collapsed.
                if (candidate <= supports[next] || candidate <= MinSupport) continue;
                supports[next] = candidate;
                queue.Enqueue(next, -candidate);
            }
        }
        // Boxes no path from the ground reached are still 0 here.
        return supports;
    }

    /// <summary>The support a hypothetical build would rest on, without adding
    /// it (for deciding a ghost). <paramref name="supports"/> are the current
    /// integrities from [method Solve]. Returns 0 when the build would have no
    /// more than [constant MinSupport] and so collapse.</summary>
    public static float SupportFor(StructureBox candidate, IReadOnlyList<StructureBox> boxes,
        IReadOnlyList<float> supports, Func<float, float, float> groundAt)
    {
        // A grounded candidate scores full support whatever it touches, matching the seeds in
        // Solve.
        if (IsGrounded(candidate, groundAt)) return 1f;
        var from = 0f;
        for (var i = 0; i < boxes.Count; i++)
        {
            // Collapsed boxes cannot hold anything, so a candidate touching only them gets 0.
            if (supports[i] <= MinSupport || !Touches(candidate, boxes[i])) continue;
            from = Mathf.Max(from, supports[i] - Loss(candidate, boxes[i]));
        }
        return from > MinSupport ? from : 0f;
    }

    /// <summary>Whether two boxes occupy the same space by more than
    /// [constant OverlapAllowance], both in height and in horizontal footprint.
    /// Boxes that only touch along a face do not overlap.</summary>
    public static bool Overlaps(StructureBox a, StructureBox b)
    {
        // The allowance is applied on both sides. Boxes must interpenetrate by more than 0.16
        // vertically, and each footprint is shrunk by 0.08 (0.16 off the reach), before they
        // overlap.
        const float skin = -OverlapAllowance;
        if (a.Top + skin <= b.Bottom + OverlapAllowance) return false;
        if (b.Top + skin <= a.Bottom + OverlapAllowance) return false;
        return FootprintsOverlap(a, b, skin);
    }

    /// <summary>One part bearing on the other: vertically sharing a plane (a
    /// floor on its posts, a post on a footing), or standing flush against it
    /// from the side, within [constant ContactTolerance].</summary>
    public static bool Touches(StructureBox a, StructureBox b)
    {
        // This rejects boxes separated vertically by more than ContactTolerance. Side contact and
        // resting contact are told apart below.
        if (a.Bottom > b.Top + ContactTolerance) return false;
        if (b.Bottom > a.Top + ContactTolerance) return false;
        // A part resting on another must share some footprint area with it,
        // not just an edge, so the footprints are shrunk by 2 cm here.
        if (RestsOn(a, b) || RestsOn(b, a)) return FootprintsOverlap(a, b, -0.02f);
        // For side contact, each footprint grows by ContactTolerance, so a horizontal gap of up to
        // 0.2 still counts as touching.
        return FootprintsOverlap(a, b, ContactTolerance);
    }

    public static bool RestsOn(StructureBox upper, StructureBox lower)
        => Mathf.Abs(upper.Bottom - lower.Top) <= ContactTolerance;

    /// <summary>The support held loses on its way from holder: its vertical
    /// loss when it rests on top of holder, else its horizontal loss.</summary>
    private static float Loss(StructureBox held, StructureBox holder)
        => RestsOn(held, holder) ? held.LossVertical : held.LossHorizontal;

    /// <summary>Whether any part of the footing reaches the ground: a box wider
    /// than its plinth still stands on it. Its bottom may be up to
    /// [constant GroundTolerance] above the highest sampled ground.</summary>
    public static bool IsGrounded(StructureBox box, Func<float, float, float> groundAt)
    {
        // The search starts below any sample so the first ground height always wins.
        var ground = float.NegativeInfinity;
        // Corners at 90 % of the footprint plus the centre are sampled. The highest one decides,
        // so one corner on a plinth grounds the whole box. A null groundAt reads as ground at
        // height 0.
        foreach (var corner in Footprint(box, 0.9f))
            ground = Mathf.Max(ground, groundAt?.Invoke(corner.X, corner.Y) ?? 0f);
        ground = Mathf.Max(ground, groundAt?.Invoke(box.Base.X, box.Base.Z) ?? 0f);
        return box.Bottom <= ground + GroundTolerance;
    }

    private static List<int>[] BuildNeighbours(IReadOnlyList<StructureBox> boxes)
    {
        var neighbours = new List<int>[boxes.Count];
        var grid = new Dictionary<(int, int), List<int>>();
        for (var i = 0; i < boxes.Count; i++)
        {
            neighbours[i] = new List<int>();
            // Cells are chosen by Base alone. Only boxes whose bases lie within two cells of each
            // other are ever tested for contact.
            var cell = CellOf(boxes[i].Base);
            if (!grid.TryGetValue(cell, out var inCell)) grid[cell] = inCell = new List<int>();
            inCell.Add(i);
        }
        for (var i = 0; i < boxes.Count; i++)
        {
            var cell = CellOf(boxes[i].Base);
            // Touching boxes are looked for within two cells of each other.
            for (var dx = -2; dx <= 2; dx++)
            for (var dz = -2; dz <= 2; dz++)
            {
                if (!grid.TryGetValue((cell.Item1 + dx, cell.Item2 + dz), out var near)) continue;
                foreach (var j in near)
                    if (j > i && Touches(boxes[i], boxes[j])) { neighbours[i].Add(j); neighbours[j].Add(i); }
            }
        }
        return neighbours;
    }

    /// <summary>
    /// FloorToInt keeps negative coordinates in the right cell, e.g. X = -0.5 maps to cell -1, not
    /// 0.
    /// </summary>
    private static (int, int) CellOf(Vector3 at)
        => (Mathf.FloorToInt(at.X / CellSize), Mathf.FloorToInt(at.Z / CellSize));

    /// <summary>Whether two yawed footprints overlap, by projecting both onto
    /// the four edge normals (SAT). Yaws are typically 0 or π/2, but nothing
    /// assumes it. Positive <paramref name="grow"/> grows each footprint by that
    /// much, so near misses count; negative shrinks it, so footprints that only
    /// meet at an edge do not.</summary>
    private static bool FootprintsOverlap(StructureBox a, StructureBox b, float grow)
    {
        Span<Vector2> axes = stackalloc Vector2[4];
        axes[0] = AxisX(a.Yaw);
        axes[1] = AxisZ(a.Yaw);
        axes[2] = AxisX(b.Yaw);
        axes[3] = AxisZ(b.Yaw);
        var centre = new Vector2(a.Base.X, a.Base.Z);
        var other = new Vector2(b.Base.X, b.Base.Z);
        foreach (var axis in axes)
        {
            var distance = Mathf.Abs((other - centre).Dot(axis));
            // Both footprints grow, so the combined reach changes by twice grow.
            var reach = Radius(a, axis) + Radius(b, axis) + 2f * grow;
            // Equality counts as separated, so footprints that meet exactly at an edge do not
            // overlap when grow is 0.
            if (distance >= reach) return false;
        }
        return true;
    }

    /// <summary>Half-extent of a yawed box along a unit footprint axis.</summary>
    private static float Radius(StructureBox box, Vector2 axis)
        => Mathf.Abs(AxisX(box.Yaw).Dot(axis)) * box.Size.X * 0.5f
         + Mathf.Abs(AxisZ(box.Yaw).Dot(axis)) * box.Size.Z * 0.5f;

    /// <summary>Unit vector a yaw turns the X axis to: the same rotation
    /// Node3D applies, about Y.</summary>
    private static Vector2 AxisX(float yaw) => new(Mathf.Cos(yaw), -Mathf.Sin(yaw));
    private static Vector2 AxisZ(float yaw) => new(Mathf.Sin(yaw), Mathf.Cos(yaw));

    /// <summary>The four footprint corners, the footprint scaled about its
    /// centre by <paramref name="scale"/>.</summary>
    private static Vector2[] Footprint(StructureBox box, float scale)
    {
        var along = AxisX(box.Yaw) * box.Size.X * 0.5f * scale;
        var across = AxisZ(box.Yaw) * box.Size.Z * 0.5f * scale;
        var centre = new Vector2(box.Base.X, box.Base.Z);
        return new[] { centre + along + across, centre + along - across,
                       centre - along + across, centre - along - across };
    }
}
