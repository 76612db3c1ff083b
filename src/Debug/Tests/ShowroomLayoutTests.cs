/*
 * Checks the two layout routines in ShowroomLayout: Shelf, which gives each item size a tier and
 * an X position along a shelf, and Grid, which packs 2D footprints into rows. Register adds seven
 * named cases to the suite. Each case builds deterministic input, runs the layout, and asserts on
 * the returned slots by re-deriving each item's edges from the input list through slot.Index. The
 * Shelf cases check coverage, board contact, spacing, tier balance, repeatability and empty input.
 * The Grid cases check coverage, row width, row spacing, pairwise overlap, repeatability and empty
 * input.
 */
using System;
using System.Linq;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.World.Showroom;

namespace Zalteno.Core.Debug.Tests;

public static class ShowroomLayoutTests
{
    public static void Register(Suite suite)
    {
        suite.Test("shelf positions 263 items into tiers without overlap and rests on board tops", Shelf263Items);
        suite.Test("shelf layout is deterministic for identical input", ShelfDeterministic);
        suite.Test("shelf tiers are balanced within maxFootprint plus gap", ShelfTiersBalanced);
        suite.Test("shelf handles empty input", ShelfEmptyInput);
        suite.Test("grid packs footprints into non-overlapping rows within maxRowWidth", Grid20Footprints);
        suite.Test("grid layout is deterministic", GridDeterministic);
        suite.Test("grid handles empty input", GridEmptyInput);
    }

    /// <summary>
    /// Builds count item sizes whose X, Y and Z cycle with periods 7, 5 and 3, so every call gives
    /// the same list. X runs from 0.05 to 0.53, Y from 0.10 to 0.58 and Z from 0.08 to 0.38; for
    /// example, i = 8 gives (0.13, 0.46, 0.38).
    /// </summary>
    private static System.Collections.Generic.List<Vector3> CreateTestItems(int count = 263) =>
        Enumerable.Range(0, count).Select(i =>
        {
            var x = 0.05f + (i % 7) * 0.08f;
            var y = 0.10f + (i % 5) * 0.12f;
            var z = 0.08f + (i % 3) * 0.15f;
            return new Vector3(x, y, z);
        }).ToList();

    // ---- Shelf Tests ----

    private static void Shelf263Items()
    {
        var dimensions = CreateTestItems(263);
        // The arguments are, in order, 4 tiers, tier height 0.9, board thickness 0.06, depth 0.7,
        // gap 0.12 and max footprint 0.60, as the named constants passed in the same positions in
        // ShowroomShelfBodyTests show.
        var plan = ShowroomLayout.Shelf(dimensions, 4, 0.9f, 0.06f, 0.7f, 0.12f, 0.60f);

        Assert.Equal(263, plan.Slots.Count, "every item gets a slot");
        Assert.Equal(4, plan.Tiers, "plan tier count matches requested tiers");
        Assert.True(plan.Length > 0, "shelf length is positive");

        // Check all indices are present (0..262)
        var indices = new System.Collections.Generic.HashSet<int>();
        var tierSeats = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<ShelfSlot>>();

        // Slots must come back in input order, so slot i must carry Index i. The HashSet catches
        // any duplicate, and the per-tier lists keep this order for the overlap pass below.
        for (var i = 0; i < plan.Slots.Count; i++)
        {
            var slot = plan.Slots[i];
            Assert.Equal(i, slot.Index, $"slot {i} Index matches input index");
            Assert.True(indices.Add(slot.Index), $"index {slot.Index} appears exactly once");
            Assert.True(slot.Tier >= 0 && slot.Tier < 4, $"slot {slot.Index} tier {slot.Tier} within [0, {4 - 1}]");

            var dim = dimensions[slot.Index];
            // Width is clamped to 0.60 and height to 0.79 before the edges are derived. With
            // CreateTestItems sizes (at most 0.53 wide and 0.58 tall) neither clamp changes a
            // value.
            var itemX = (float)Math.Min(dim.X, 0.60f);
            var itemY = (float)Math.Min(dim.Y, 0.79f);
            var itemLeft = (float)(slot.Position.X - itemX * 0.5f);
            var itemRight = (float)(slot.Position.X + itemX * 0.5f);

            Assert.True(itemLeft >= 0, $"slot {slot.Index} left edge ({itemLeft}) is inside shelf [0, {plan.Length}]");
            Assert.True(itemRight <= plan.Length, $"slot {slot.Index} right edge ({itemRight}) is inside shelf [0, {plan.Length}]");
            Assert.True(slot.Position.X >= 0 && slot.Position.X <= plan.Length, $"slot {slot.Index} centre inside [0, Length]");

            // Spatial check: item must rest on shelf board's top plane, not float above or sink into it
            var expectedRestingCenterY = slot.Tier * 0.9f + 0.06f;
            var actualRestingBaseY = slot.Position.Y - itemY * 0.5f;
            Assert.Near(expectedRestingCenterY, actualRestingBaseY, 0.00001, $"slot {slot.Index} rests on board top of tier {slot.Tier}");
            
            // Items are centred across the board's depth and carry no rotation.
            Assert.Equal(0, slot.Position.Z, "slot Z centred across depth (0 = middle)");
            Assert.Equal(0f, slot.Yaw, "slot Yaw is 0");

            if (!tierSeats.ContainsKey(slot.Tier))
            {
                tierSeats[slot.Tier] = new System.Collections.Generic.List<ShelfSlot>();
            }
            tierSeats[slot.Tier].Add(slot);
        }

        Assert.Equal(263, indices.Count, "all 263 indices present");
        Assert.True(tierSeats.Count <= 4, $"tier count never exceeds tiers");

        // Check no overlaps within any tier
        foreach (var (tier, seatsInTier) in tierSeats)
        {
            // Neighbours are compared in the order they were appended, which is ascending Index,
            // so within a tier the layout must place items left to right in index order. Each next
            // left edge must clear the current right edge by the 0.12 gap, less 0.0001 for float
            // rounding.
            for (var i = 0; i < seatsInTier.Count - 1; i++)
            {
                var currentSlot = seatsInTier[i];
                var nextSlot = seatsInTier[i + 1];

                var currentDim = dimensions[currentSlot.Index];
                var currentX = (float)Math.Min(currentDim.X, 0.60f);
                var currentRight = (float)(currentSlot.Position.X + currentX * 0.5f);

                var nextDim = dimensions[nextSlot.Index];
                var nextX = (float)Math.Min(nextDim.X, 0.60f);
                var nextLeft = (float)(nextSlot.Position.X - nextX * 0.5f);
                
                Assert.True(nextLeft >= currentRight + 0.12f - 0.0001f, $"tier {tier}: slot {currentSlot.Index} and {nextSlot.Index} do not overlap along X (nextLeft={nextLeft}, currentRight={currentRight})");
            }
        }
    }

    private static void ShelfDeterministic()
    {
        var dimensions = CreateTestItems(263);
        var plan1 = ShowroomLayout.Shelf(dimensions, 4, 0.9f, 0.06f, 0.7f, 0.12f, 0.60f);
        var plan2 = ShowroomLayout.Shelf(dimensions, 4, 0.9f, 0.06f, 0.7f, 0.12f, 0.60f);

        // Two runs on the same list are compared with Identical, which takes no tolerance
        // argument, so length and every field of every slot must repeat.
        Assert.Identical(plan1.Length, plan2.Length, "identical shelf length");
        Assert.Equal(plan1.Slots.Count, plan2.Slots.Count, "identical slot count");

        for (var i = 0; i < plan1.Slots.Count; i++)
        {
            var s1 = plan1.Slots[i];
            var s2 = plan2.Slots[i];
            Assert.Equal(s1.Index, s2.Index, $"slot {i} Index identical");
            Assert.Equal(s1.Tier, s2.Tier, $"slot {i} Tier identical");
            Assert.Identical((float)s1.Position.X, (float)s2.Position.X, $"slot {i} Position.X identical");
            Assert.Identical((float)s1.Position.Y, (float)s2.Position.Y, $"slot {i} Position.Y identical");
            Assert.Identical((float)s1.Position.Z, (float)s2.Position.Z, $"slot {i} Position.Z identical");
            Assert.Identical(s1.Yaw, s2.Yaw, $"slot {i} Yaw identical");
        }
    }

    private static void ShelfTiersBalanced()
    {
        var dimensions = CreateTestItems(263);
        var plan = ShowroomLayout.Shelf(dimensions, 4, 0.9f, 0.06f, 0.7f, 0.12f, 0.60f);

        // Every tier's rightmost edge starts at 0, so a tier that gets no slot counts as length 0
        // and widens the spread measured below.
        var tierMaxX = new System.Collections.Generic.Dictionary<int, float>();
        for (var t = 0; t < plan.Tiers; t++)
        {
            tierMaxX[t] = 0f;
        }

        foreach (var slot in plan.Slots)
        {
            var dim = dimensions[slot.Index];
            var itemX = (float)Math.Min(dim.X, 0.60f);
            var tierRight = (float)(slot.Position.X + itemX * 0.5f);
            if (tierRight > tierMaxX[slot.Tier])
            {
                tierMaxX[slot.Tier] = tierRight;
            }
        }

        float minTierRight = float.MaxValue;
        float maxTierRight = float.MinValue;

        for (var t = 0; t < plan.Tiers; t++)
        {
            var val = tierMaxX[t];
            if (val < minTierRight) minTierRight = val;
            if (val > maxTierRight) maxTierRight = val;
        }

        var diff = maxTierRight - minTierRight;
        // 0.72 is the max footprint 0.60 plus the 0.12 gap, the most one extra item can add to a
        // tier. For example, tiers ending at 10.40 and 11.00 differ by 0.60 and pass.
        const float maxDiff = 0.72f;
        Assert.True(diff < maxDiff, $"longest ({maxTierRight:F2}) and shortest ({minTierRight:F2}) tier lengths differ by {diff:F4}, expected < {maxDiff:F4}");
    }

    private static void ShelfEmptyInput()
    {
        // With no items, the plan still reports the requested tier count, along with zero slots
        // and zero length.
        var plan = ShowroomLayout.Shelf(Array.Empty<Vector3>(), 4, 0.9f, 0.06f, 0.7f, 0.12f, 0.60f);
        Assert.Equal(0, plan.Slots.Count, "empty input gives 0 slots");
        Assert.Identical(0f, plan.Length, "empty input gives Length 0");
        Assert.Equal(4, plan.Tiers, "tiers preserved");
    }

    // ---- Grid Tests ----

    private static void Grid20Footprints()
    {
        // Widths and depths each take values from 2 to 6, because i × 37 mod 5 and i × 23 mod 5
        // visit all five residues in every five items; i = 2 gives width 6 and depth 3. The widths
        // add up to 80 before any gaps.
        var footprints = new System.Collections.Generic.List<Vector2>();
        for (var i = 0; i < 20; i++)
        {
            var width = 2.0f + (i * 37 % 5) * 1.0f;
            var depth = 2.0f + (i * 23 % 5) * 1.0f;
            footprints.Add(new Vector2(width, depth));
        }

        var slots = ShowroomLayout.Grid(footprints, gap: 1.0f, maxRowWidth: 14.0f);
        Assert.Equal(20, slots.Count, "all 20 footprints placed");

        var indices = new System.Collections.Generic.HashSet<int>();
        var rows = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<GridSlot>>();

        for (var i = 0; i < slots.Count; i++)
        {
            var slot = slots[i];
            Assert.Equal(i, slot.Index, $"slot {i} Index matches input index");
            Assert.True(indices.Add(slot.Index), $"index {slot.Index} present once");

            if (!rows.ContainsKey(slot.Row))
            {
                rows[slot.Row] = new System.Collections.Generic.List<GridSlot>();
            }
            rows[slot.Row].Add(slot);
        }

        Assert.Equal(20, indices.Count, "indices all present once");
        // A total width of 80 spread over rows at most 14 wide needs at least six rows, so three
        // is a loose lower bound.
        Assert.True(rows.Count >= 3, $"maxRowWidth forces 3+ rows (got {rows.Count})");

        // These variables carry state across rows: prevRowMaxZ holds the previous row's centre Z
        // and prevRowEffectiveZ its farthest +Z edge. Rows must be numbered 0, 1, 2 and so on
        // without gaps, because each r below rows.Count is looked up.
        float prevRowMaxZ = -1.0f;
        float prevRowEffectiveZ = -1.0f;
        for (var r = 0; r < rows.Count; r++)
        {
            Assert.True(rows.ContainsKey(r), $"row {r} exists");
            var rowSlots = rows[r];
            Assert.NotEmpty(rowSlots, $"row {r} is not empty");

            // A grid slot's Centre.Y is its Z coordinate on the floor. Every slot in a row must
            // share the first slot's centre line.
            var centerZ = (float)rowSlots[0].Centre.Y;
            var minX = float.MaxValue;
            var maxX = float.MinValue;
            var maxZ = float.MinValue;

            for (var s = 0; s < rowSlots.Count; s++)
            {
                var gridSlot = rowSlots[s];
                Assert.Identical(centerZ, (float)gridSlot.Centre.Y, $"row {r} slot {gridSlot.Index} centred on row centre line in Z");

                var dim = footprints[gridSlot.Index];
                var left = (float)(gridSlot.Centre.X - dim.X * 0.5f);
                var right = (float)(gridSlot.Centre.X + dim.X * 0.5f);
                var front = (float)(gridSlot.Centre.Y + dim.Y * 0.5f);

                if (left < minX) minX = left;
                if (right > maxX) maxX = right;
                if (front > maxZ) maxZ = front;
            }

            // Row width runs from the leftmost left edge to the rightmost right edge, so the gaps
            // between slots count toward the 14 limit. Each row must also start flush at X = 0.
            var rowWidth = maxX - minX;
            Assert.True(rowWidth <= 14.0f + 0.0001f, $"row {r} width {rowWidth} does not exceed maxRowWidth {14.0f}");
            Assert.Near(0f, minX, 0.0001, $"row {r} starts at X = 0");

            if (r > 0)
            {
                Assert.True(centerZ > prevRowMaxZ, $"row {r} centre Z ({centerZ}) ascends past row {r - 1} ({prevRowMaxZ})");
                var firstSlot = rowSlots[0];
                var firstDim = footprints[firstSlot.Index];
                var firstBack = (float)(firstSlot.Centre.Y - firstDim.Y * 0.5f);
                // The first slot's -Z edge must sit at least the 1.0 gap beyond the previous row's
                // farthest +Z edge. For example, if the previous row reaches Z = 6, this edge must
                // be at 7 or more.
                Assert.True(firstBack >= prevRowEffectiveZ + 1.0f - 0.0001f, $"row {r} is spaced along +Z by previous deepest footprint plus gap");
            }

            prevRowMaxZ = centerZ;
            prevRowEffectiveZ = maxZ;
        }

        // Check intra-row and inter-row overlaps
        for (var i = 0; i < slots.Count; i++)
        {
            var s1 = slots[i];
            var dim1 = footprints[s1.Index];
            var left1 = (float)(s1.Centre.X - dim1.X * 0.5f);
            var right1 = (float)(s1.Centre.X + dim1.X * 0.5f);
            var front1 = (float)(s1.Centre.Y - dim1.Y * 0.5f);
            var back1 = (float)(s1.Centre.Y + dim1.Y * 0.5f);

            for (var j = i + 1; j < slots.Count; j++)
            {
                var s2 = slots[j];
                var dim2 = footprints[s2.Index];
                var left2 = (float)(s2.Centre.X - dim2.X * 0.5f);
                var right2 = (float)(s2.Centre.X + dim2.X * 0.5f);
                var front2 = (float)(s2.Centre.Y - dim2.Y * 0.5f);
                var back2 = (float)(s2.Centre.Y + dim2.Y * 0.5f);

                // All 190 pairs of the 20 slots are compared. Two rectangles overlap only if their
                // X and Z spans both overlap by more than 0.0001, so edges that merely touch pass.
                var xOverlap = left1 < right2 - 0.0001f && right1 > left2 + 0.0001f;
                var zOverlap = front1 < back2 - 0.0001f && back1 > front2 + 0.0001f;

                Assert.False(xOverlap && zOverlap, $"footprint {s1.Index} and {s2.Index} must not overlap");
            }
        }
    }

    private static void GridDeterministic()
    {
        var footprints = new System.Collections.Generic.List<Vector2>();
        for (var i = 0; i < 20; i++)
        {
            // Widths are 2.5 + i mod 4 and depths 3 + i mod 3, repeating with periods 4 and 3. A
            // second run on the same list must give the same rows and centres.
            footprints.Add(new Vector2(2.5f + i % 4, 3.0f + i % 3));
        }

        var slots1 = ShowroomLayout.Grid(footprints, gap: 1.0f, maxRowWidth: 15.0f);
        var slots2 = ShowroomLayout.Grid(footprints, gap: 1.0f, maxRowWidth: 15.0f);

        Assert.Equal(slots1.Count, slots2.Count, "grid slot counts identical");
        for (var i = 0; i < slots1.Count; i++)
        {
            Assert.Equal(slots1[i].Index, slots2[i].Index, $"slot {i} Index identical");
            Assert.Equal(slots1[i].Row, slots2[i].Row, $"slot {i} Row identical");
            Assert.Identical((float)slots1[i].Centre.X, (float)slots2[i].Centre.X, $"slot {i} Centre.X identical");
            Assert.Identical((float)slots1[i].Centre.Y, (float)slots2[i].Centre.Y, $"slot {i} Centre.Y identical");
        }
    }

    private static void GridEmptyInput()
    {
        // Grid must return an empty list when given no footprints.
        var slots = ShowroomLayout.Grid(Array.Empty<Vector2>(), gap: 1.0f, maxRowWidth: 10.0f);
        Assert.Equal(0, slots.Count, "empty footprints give 0 slots");
    }
}
